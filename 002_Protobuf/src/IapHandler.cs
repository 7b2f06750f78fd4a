/*
 * Reacts to store purchase results by granting the bought item and showing feedback on the main
 * menu. The menu is located lazily by scene path, at Start and again on each successful purchase,
 * because it may not exist yet when this object starts. A successful purchase maps the product id
 * to an IapItem, grants it through PlayerInfo, then either plays resource particles or hands the
 * product to an open shop popup.
 */
using UnityEngine;
using UnityEngine.Purchasing;

public class IapHandler : MonoBehaviour
{
    /// <summary>
    /// Cached main menu; filled by InitializeIfNeeded and left null while no object exists at
    /// MainMenu/Canvas.
    /// </summary>
    private MainMenu mainMenu;

    void Start()
    {
        InitializeIfNeeded();
    }

    private ShopPopup GetShopPopup()
    {
        var popup = mainMenu.transform.Find("ShopPopup");

        // Only an active popup counts, so a closed shop leaves the feedback to the particle
        // fallback.
        if (popup != null && popup.gameObject.activeSelf)
        {
            var shopPopup = popup.GetComponent<ShopPopup>();

            if (shopPopup)
            {
                return shopPopup;
            }
        }

        return null;
    }

    public void OnPurchaseComplete(Product product)
    {
        Debug.Log("IapHandler - OnPurchaseCompleted: " + product.definition.id);

        InitializeIfNeeded();

        var item = GameInfo.Instance.GetIapItem(product.definition.id);

        // Unity's bool conversion treats a missing item as false, so an unknown product id grants
        // nothing.
        if (item)
        {
            PlayerInfo.Instance.PurchaseIAP(item);

            if (mainMenu.gameObject.activeSelf) // The main menu is the only place we really need to handle this for now
            {
                if (item.offer != null)
                {
                    var rewardItem = mainMenu.GetDailyOfferItem(item.offer.name);

                    if (rewardItem != null)
                    {
                        ResourceParticles.CreateObject(rewardItem.transform.position, item.GetResource());
                    }
                    else
                    {
                        ResourceParticles.CreateObject(Vector3.zero, item.GetResource());
                    }
                }
                else
                {
                    var shopPopup = GetShopPopup();

                    if (shopPopup != null)
                    {
                        shopPopup.PurchaseCompleted(product);
                    }
                    else
                    {
                        ResourceParticles.CreateObject(Vector3.zero, item.GetResource());
                    }
                }
            }
        }
    }

    public void OnPurchaseFailed(Product product, PurchaseFailureReason reason)
    {
        if (mainMenu.gameObject.activeSelf)
        {
            mainMenu.ShowInfoText(reason.ToString());
        }
    }

    public void InitializeIfNeeded()
    {
        if (mainMenu == null)
        {
            var mainMenuObj = GameObject.Find("MainMenu/Canvas");

            if (mainMenuObj != null)
            {
                mainMenu = mainMenuObj.GetComponent<MainMenu>();
            }
        }
    }
}
