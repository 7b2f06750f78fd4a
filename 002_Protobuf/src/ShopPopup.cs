/*
 * Fills the shop popup with one tile per in-app purchase item and shows their store prices. Start
 * builds the tiles, then sets the prices and listens for store initialisation to set them again.
 * shopItems maps each item to its tile, and PurchaseCompleted uses that map to start reward
 * particles from the purchased item's tile.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;

using TMPro;

public class ShopPopup : MonoBehaviour
{
    public MainMenu mainMenu;
    public Dictionary<IapItem, GameObject> shopItems = new Dictionary<IapItem, GameObject>();
    public GameObject shopItemRoot;
    public GameObject shopItemPrefab;

    void Start()
    {
        RefreshShopItems();
        RefreshPrices();
        // Prices may not exist before the store initialises, so they are refreshed again then.
        IAPStoreListener.StoreInitialized += RefreshPrices;
    }

    void OnDestroy()
    {
        IAPStoreListener.StoreInitialized -= RefreshPrices;
    }

    void RefreshShopItems()
    {
        // Destroy takes effect at the end of the frame, so old tiles still exist while new ones
        // are added; shopItems is cleared so that it holds only the new tiles.
        foreach (Transform child in shopItemRoot.transform)
        {
            Destroy(child.gameObject);
        }
        shopItems.Clear();

        foreach (IapItem item in GameInfo.Instance.shopIapItems)
        {
            var itemObj = Instantiate(shopItemPrefab, shopItemRoot.transform);
            itemObj.transform.Find("ResourceAmount").GetComponent<TextMeshProUGUI>().text = "+" + item.resource.Amount;
            if (item.icon != null)
            {
                var ri = itemObj.transform.Find("Icon").GetComponent<Image>();
                ri.sprite = item.icon;
                ri.SetNativeSize();
            }

            var iapButton = itemObj.GetComponent<IAPButton>();
            iapButton.productId = item.iapId;
            // Dictionary.Add throws if shopIapItems contains the same IapItem twice.
            shopItems.Add(item, itemObj);
        }
    }

    public void PurchaseCompleted(Product product)
    {
        Debug.Log("ShopPopup - OnPurchaseCompleted: " + product.definition.id);
        var item = GameInfo.Instance.GetIapItem(product.definition.id);
        // An unknown product id gives no particles, and a known item without a tile uses the
        // root's position instead.
        if (item && shopItems.ContainsKey(item))
        {
            ResourceParticles.CreateObject( shopItems[item].transform.position,
                item.resource);
        }
        else if (item)
        {
            ResourceParticles.CreateObject( shopItemRoot.transform.position,
                item.resource);
        }
    }

    public void RefreshPrices()
    {
        foreach (var pair in shopItems)
        {
            var product = IAPStoreListener.Instance.GetProduct(pair.Key.iapId);
            // Products the store does not yet know keep the tile's existing price text.
            if (product != null)
            {
                pair.Value.transform.Find("Button/Price").GetComponent<TextMeshProUGUI>().text =
		                product.metadata.localizedPriceString;
            }
        }
    }
}
