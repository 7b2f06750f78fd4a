/*
 * Defines a daily-shop offer asset: the resource it grants, its cost (another resource, an in-app
 * product, or nothing for free) and a weight for random selection. CreateItem builds a UI slot
 * from a prefab, fills in the icon, amount, price label and ribbon, and wires the click handler. A
 * resource-priced or free click pays through PlayerInfo, and OfferPurchased then credits the
 * resource and marks the offer bought. In-app offers only start the store purchase here.
 * PickRandom chooses one offer from an array using each offer's weight.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Purchasing;

[CreateAssetMenu(menuName = "Game/Offer")]
public class Offer : ScriptableObject 
{
    public enum OfferGroup
    {
        P0,
        P1,
        P2,
        P3,
        C
    }

    public ResourceAmount resource;
    public ResourceAmount price;
    public IapItem iapItem;
    public OfferGroup group;
    /// <summary>
    /// Passed as this offer's entry in the weight array that PickRandom builds.
    /// </summary>
    public float weight;
    public string tagLine;
    public Sprite offerBackground;

    public GameObject slotObject;

	/// <summary>
	/// Runs after payment has succeeded. PurchaseDailyOffer credits the resource only if this
	/// offer's name is in the player's current offers, but the slot switches to the purchased label
	/// either way.
	/// </summary>
	void OfferPurchased(GameObject slot)
    {
        UISfx.PlayOfferPurchased();

        ResourceParticles.CreateObject(slot.transform.position, resource);

        PlayerInfo.Instance.PurchaseDailyOffer(this);
        slot.transform.Find("Button/Cost").gameObject.SetActive(false);
        GameObject info = slot.transform.Find("Button/Info").gameObject;
        info.SetActive(true);
        info.GetComponent<TextMeshProUGUI>().text = "PURCHASED";
    }

    public GameObject CreateItem(Transform parent, MainMenu mainMenu)
    {
        // Without a slot prefab, no UI is built and null is returned.
        if (slotObject != null)
        {
            GameObject slot = Instantiate(slotObject, parent);
            GameObject info = slot.transform.Find("Button/Info").gameObject;            
            GameObject ribbon = slot.transform.Find("Ribbon").gameObject; 

            TextMeshProUGUI amountText = slot.transform.Find("ResourceAmount").GetComponent<TextMeshProUGUI>();

            slot.transform.Find("Icon").GetComponent<Image>().sprite = resource.Definition.icon;
            amountText.text = "+" + resource.Amount;

            // The label is chosen in this order: already purchased, then a resource price, then an
            // in-app product, otherwise free. The click handler follows the same order.
            if (PlayerInfo.Instance.IsDailyOfferPurchased(name))
            {
                info.SetActive(true);
                info.GetComponent<TextMeshProUGUI>().text = "Purchased";
            }
            else if (price.Definition != null)
            {
                Transform cost = slot.transform.Find("Button/Cost");
                price.CreateRewardItem(cost);                
            }
            else if (iapItem != null)
            {
                info.SetActive(true);

                Product product = IAPStoreListener.Instance.GetProduct(iapItem.iapId);
                // When the store returns no product for the id, "..." is shown instead of a
                // localized price.
                if (product != null)
                {
                    info.GetComponent<TextMeshProUGUI>().text = product.metadata.localizedPriceString;
                }
                else 
                { 
                    info.GetComponent<TextMeshProUGUI>().text = "...";
                }                    
            }
            else
            {
                info.SetActive(true);
                info.GetComponent<TextMeshProUGUI>().text = "FREE";
            }

            if (offerBackground != null)
            {
                slot.GetComponent<Image>().sprite = offerBackground;
            }

            // tagLine must not be null here. An empty string hides the ribbon.
            if (tagLine.Length > 0)
            {
                ribbon.transform.Find("TagLine").GetComponent<TextMeshProUGUI>().text = tagLine;
            }
            else 
            {
                ribbon.SetActive(false);
            }

            Button button = slot.GetComponent<Button>();            

            // The purchased check is repeated at click time because the offer can be bought after
            // the slot was built.
            button.onClick.AddListener(delegate 
            {
                if (PlayerInfo.Instance.IsDailyOfferPurchased(name))
                {
                    mainMenu.ShowInfoText("Already purchased");
                }
                else
                {
                    if (price.Definition != null)
                    {
                        if (PlayerInfo.Instance.UseResource(price))
                        {
                            OfferPurchased(slot);
                            // Spending is logged only after UseResource has actually deducted the
                            // price.
                            Analytics.Instance.ResourceSpent(price, "offer");
                        }
                        else
                        {
                            mainMenu.ShowInfoText("Not enough resources");
                        }
                    }
                    else if (iapItem != null)
                    {
                        // This only starts the store purchase. Nothing is credited or marked
                        // purchased in this handler.
                        IAPStoreListener.Instance.InitiatePurchase(iapItem.iapId);
                    }
                    else
                    {
                        // Free offers skip payment and go straight to crediting.
                        OfferPurchased(slot);
                        Analytics.Instance.ResourceSpent(price, "offer");
                    }
                }
            });

            return slot;
        }

        return null;
    }    

    /// <summary>
    /// Returns null for an empty array. Otherwise the weights are collected in array order, so the
    /// returned index maps straight back into offers.
    /// </summary>
    public static Offer PickRandom(Offer[] offers)
    {
        if (offers.Length == 0)
            return null;

        List<float> weights = new List<float>();

        foreach (Offer offer in offers)
        {
            weights.Add(offer.weight);
        }

        int index = WeightedRandom.GetRandomWeightedIndex(weights.ToArray());
        return offers[index];
    }
}
