// Stand-ins for the game's service wrappers and the platform services they sit on:
// - IAPStoreListener: the game's Unity IAP store wrapper. The catalogue is listed by the host
//   (AddProduct, then Initialize); billing is not rebuilt, so every purchase fails unpaid with a
//   PurchaseFailureReason, told to the matching IAPButtons and to every IAPListener. Only a test's
//   own call may complete one (CompletePurchase).
// - Analytics: the game's analytics wrapper; each event is written to the log.
// - UnityEngine.Social / UnityEngine.SocialPlatforms: the sign-in service is not rebuilt: no active
//   platform, and the local user's Authenticate answers false.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.SocialPlatforms;

public class IAPStoreListener
{
    public static IAPStoreListener Instance { get; set; } = new IAPStoreListener();
    public static event Action StoreInitialized;

    private readonly Dictionary<string, Product> products = new Dictionary<string, Product>();
    public bool IsInitialized { get; private set; }

    public Product AddProduct(string id, string localizedPriceString)
    {
        decimal.TryParse(new string((localizedPriceString ?? "").Where(c => char.IsDigit(c) || c == '.').ToArray()),
            NumberStyles.Number, CultureInfo.InvariantCulture, out var price);
        var product = new Product(new ProductDefinition(id, ProductType.Consumable),
            new ProductMetadata(localizedPriceString, id, "", "USD", price));
        products[id] = product;
        return product;
    }

    public void Initialize()
    {
        IsInitialized = true;
        Debug.Log("IAPStoreListener: store initialized with " + products.Count + " products");
        StoreInitialized?.Invoke();
    }

    public Product GetProduct(string id) =>
        IsInitialized && id != null && products.TryGetValue(id, out var p) ? p : null;

    // The billing stand-in answers unpaid.
    public void InitiatePurchase(string id)
    {
        Product product = GetProduct(id);
        var reason = !IsInitialized ? PurchaseFailureReason.PurchasingUnavailable
            : product == null ? PurchaseFailureReason.ProductUnavailable
            : PurchaseFailureReason.PaymentDeclined;
        Debug.Log("IAPStoreListener: purchase of " + id + " failed: " + reason);
        foreach (var button in ActiveButtons(id)) button.onPurchaseFailed.Invoke(product, reason);
        foreach (var listener in ActiveListeners()) listener.onPurchaseFailed.Invoke(product, reason);
    }

    // For tests only: completes a purchase as a paid store would.
    public void CompletePurchase(string id)
    {
        Product product = GetProduct(id) ?? throw new InvalidOperationException("No product " + id + " in an initialized store");
        product.transactionID = Guid.NewGuid().ToString("N");
        product.receipt = "{\"Store\":\"fake\",\"TransactionID\":\"" + product.transactionID + "\"}";
        Debug.Log("IAPStoreListener: purchase of " + id + " completed");
        foreach (var button in ActiveButtons(id)) button.onPurchaseComplete.Invoke(product);
        foreach (var listener in ActiveListeners()) listener.onPurchaseComplete.Invoke(product);
    }

    private static List<IAPButton> ActiveButtons(string id) =>
        UnityEngine.Object.FindObjectsOfType<IAPButton>()
            .Where(b => b.productId == id && b.enabled && b.gameObject.activeInHierarchy).ToList();

    private static List<IAPListener> ActiveListeners() =>
        UnityEngine.Object.FindObjectsOfType<IAPListener>()
            .Where(l => l.enabled && l.gameObject.activeInHierarchy).ToList();
}

public class Analytics
{
    public static Analytics Instance { get; } = new Analytics();

    private static void Log(string eventName, params object[] args) =>
        Debug.Log("Analytics: " + eventName + (args.Length > 0 ? " " + string.Join(" ", args) : ""));

    public void ScreenVisit(string screenName) => Log("ScreenVisit", screenName);
    public void TutorialStarted(string tutorialId) => Log("TutorialStarted", tutorialId);
    public void TutorialComplete(string tutorialId) => Log("TutorialComplete", tutorialId);
    public void ExitLevel(string levelName) => Log("ExitLevel", levelName);
    public void PlayerLevelUp(int level) => Log("PlayerLevelUp", level);

    // state is the game's RacingGameMode.State.
    public void GameStateChanged(string levelName, object state, Dictionary<string, object> parameters) =>
        Log("GameStateChanged", levelName, state,
            string.Join(" ", (parameters ?? new Dictionary<string, object>()).Select(kv => kv.Key + "=" + kv.Value)));

    // resource is the game's ResourceAmount (Definition, Amount), read by name.
    public void ResourceSpent(object resource, string itemType)
    {
        var type = resource?.GetType();
        object definition = type?.GetField("Definition")?.GetValue(resource);
        object amount = type?.GetProperty("Amount")?.GetValue(resource);
        string what = definition is UnityEngine.Object o && o != null ? o.name : "none";
        Log("ResourceSpent", what, amount, itemType);
    }
}

namespace UnityEngine.SocialPlatforms
{
    public interface ILocalUser
    {
        string userName { get; }
        bool authenticated { get; }
        void Authenticate(Action<bool> callback);
    }

    public interface ISocialPlatform
    {
        ILocalUser localUser { get; }
    }
}

namespace UnityEngine
{
    using UnityEngine.SocialPlatforms;

    public static class Social
    {
        private sealed class LocalUser : ILocalUser
        {
            public string userName => "";
            public bool authenticated => false;
            public void Authenticate(Action<bool> callback) => callback?.Invoke(false);
        }

        private static readonly ILocalUser noUser = new LocalUser();

        // No platform: the sign-in service is not rebuilt.
        public static ISocialPlatform Active { get; set; }
        public static ILocalUser localUser => Active?.localUser ?? noUser;
    }
}
