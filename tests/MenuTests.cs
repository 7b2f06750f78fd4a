using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using LiteNetLib;
using TMPro;
using UnityEngine;
using Xunit;

// Jobs 6, 7, 8, 13 and 14 on the in-process game's main menu, driven as a player drives the example.
public class MenuTests
{
    const string Canvas = "MainMenu/Canvas/", Content = Canvas + "Content/", DebugButtons = Canvas + "DebugButtons/";

    static MainMenu Menu()
    {
        TestGame.Start();
        if (Find("MainMenu/Canvas") == null) GameState.LoadMainMenu();
        if (Find(Canvas + "ShopPopup") != null) Press(Canvas + "ShopPopup/CloseButton");
        Assert.True(TestGame.RunUntil(() => Find(Content + "TrackTimer") != null, 10));
        return Find("MainMenu/Canvas").GetComponent<MainMenu>();
    }

    static PlayerInfo Player => PlayerInfo.Instance;
    static GameInfo Info => GameInfo.Instance;
    static GameObject Find(string path) => GameObject.Find(path);
    static string Text(string path) => Find(path).GetComponent<TMP_Text>().text;
    static ResourceAmount Res(string name) => Player.GetResource(Info.GetResourceDefinition(name));
    static string Price(IapItem item) => IAPStoreListener.Instance.GetProduct(item.iapId).metadata.localizedPriceString;
    // Frames of game time (1/60 s each), however slowly the machine runs them.
    static void Frames(int n = 1) { for (int i = 0; i < n; i++) Program.Run(1f / 60f); }

    static void Press(string path)
    {
        Assert.NotNull(Find(path));
        Program.Command("press " + path);
        Frames();
    }

    static IEnumerable<TMP_Text> InfoTexts() => Object.FindObjectsOfType<TMP_Text>().Where(t => t.name == "InfoText(Clone)");

    static string[] Shown(string path)
    {
        var before = InfoTexts().ToList();
        Press(path);
        return InfoTexts().Except(before).Select(t => t.text).ToArray();
    }

    static GameStatus Saved()
    {
        Program.Command("pause");
        using (var stream = File.OpenRead(Path.Combine(Engine.DataPath, "gamestatus.dat")))
            return GameStatus.Parser.ParseFrom(stream);
    }

    [Fact]
    public void MenuRotatesTracksUntilPicked_ShowsPingAndPassingInfoTexts()
    {
        var menu = Menu();
        string[] tracks = { "Track_Canyon", "Track_Forest" };  // the example's Track_ scenes
        int window = Info.trackWindowDuration, index = 0;
        Assert.True(TestGame.RunUntil(() => Find(Content + "Ping") != null  // the window's track and seconds left
            && Text(Content + "TrackTimer") == window - Network.Time % window + " s"
            && Text(Content + "Track") == tracks[index = Network.Time / window % 2].Substring(6), 10));
        Assert.Matches(@"^\d+ms$", Text(Content + "Ping"));

        Press(Content + (index == 0 ? "NextTrackButton" : "PreviousTrackButton"));
        Frames(90);  // the rotation has stopped on the picked track
        Assert.Equal((tracks[1 - index], ""), (Text(Content + "Track"), Text(Content + "TrackTimer")));

        menu.ShowInfoText("Hello");
        var info = InfoTexts().Single(t => t.text == "Hello");
        float y = info.transform.localPosition.y;
        Frames(60);
        Assert.True(info.transform.localPosition.y > y);
        Frames(70);  // gone after 2 s
        Assert.True(info == null);
    }

    [Fact]
    public void DailyOffersAreBoughtWithCoinsOrFree_StoreOffersFailUnpaid_PurchasesAreSaved()
    {
        var menu = Menu();
        Press(DebugButtons + "ResetDailyOffers");
        var offers = Player.CurrentOffers.Select(s => Info.GetDailyOfferDefinition(s.Id)).ToArray();
        Offer paid = offers.First(o => o.price.Definition == Info.GetResourceDefinition("Coins"));
        Offer free = offers.First(o => o.price.Definition == null && o.iapItem == null);
        Offer store = offers.First(o => o.iapItem != null);
        string Item(Offer o) => Content + "DailyOffers/Items/" + o.name + "(Clone)";
        int Reward(Offer o) => Res(o.resource.Definition.name).Amount;
        Assert.Equal("FREE", Text(Item(free) + "/Button/Info"));
        Assert.Equal(Price(store.iapItem), Text(Item(store) + "/Button/Info"));

        Res("Coins").Amount = paid.price.Amount - 1;
        Assert.Equal(new[] { "Not enough resources" }, Shown(Item(paid)));
        Assert.Equal(paid.price.Amount - 1, Res("Coins").Amount);
        Res("Coins").Amount = paid.price.Amount;
        int reward = Reward(paid);
        Assert.Empty(Shown(Item(paid)));
        Assert.Equal((0, reward + paid.resource.Amount), (Res("Coins").Amount, Reward(paid)));
        Assert.Equal("PURCHASED", Text(Item(paid) + "/Button/Info"));
        Assert.Equal(new[] { "Already purchased" }, Shown(Item(paid)));

        reward = Reward(free);
        Press(Item(free));
        Assert.Equal(reward + free.resource.Amount, Reward(free));

        reward = Reward(store);
        Assert.Equal(new[] { "PaymentDeclined" }, Shown(Item(store)));
        Assert.Equal(reward, Reward(store));
        Assert.Equal(new[] { free.name, paid.name }.OrderBy(x => x), Saved().CurrentOffers.Where(o => o.Purchased).Select(o => o.Id).OrderBy(x => x));

        var loadedStore = IAPStoreListener.Instance;
        IAPStoreListener.Instance = new IAPStoreListener();  // a store that has loaded no products yet
        menu.RefreshDailyOffers();
        Frames();
        IAPStoreListener.Instance = loadedStore;
        Assert.Equal("...", Text(Item(store) + "/Button/Info"));
        menu.RefreshDailyOffers();
    }

    [Fact]
    public void ShopListsIapItemsWithStorePrices_APurchaseFailsUnpaidWithTheReasonShown()
    {
        Menu();
        Press(Canvas + "Header/Right/ShopButton");
        Assert.Null(Find(Canvas + "Content"));
        var shop = Find(Canvas + "ShopPopup").GetComponent<ShopPopup>();
        Assert.Equal(Info.shopIapItems, shop.shopItems.Keys);
        foreach (var (item, obj) in shop.shopItems)
        {
            Assert.Equal("+" + item.resource.Amount, obj.transform.Find("ResourceAmount").GetComponent<TMP_Text>().text);
            Assert.Equal(Price(item), obj.transform.Find("Button/Price").GetComponent<TMP_Text>().text);
        }
        int coins = Res("Coins").Amount;
        Assert.Equal(new[] { "PaymentDeclined" }, Shown(Canvas + "ShopPopup/Items/ShopItem(Clone)"));
        Assert.Equal(coins, Res("Coins").Amount);
        Press(Canvas + "ShopPopup/CloseButton");
        Assert.True(Find(Canvas + "ShopPopup") == null && Find(Canvas + "Content") != null);
    }

    [Fact]
    public void ACompletedStorePurchaseAddsTheItemsResourceThroughPurchaseIAP()
    {
        Menu();
        int coins = Res("Coins").Amount;
        IAPStoreListener.Instance.CompletePurchase("coins_small");  // a shop item: 1000 coins
        Assert.Equal(coins + 1000, Res("Coins").Amount);
        IAPStoreListener.Instance.CompletePurchase("offer_coinpack");  // an offer's item: the offer's 5000 coins
        Assert.Equal(coins + 6000, Res("Coins").Amount);
    }

    [Fact]
    public void TypedPlayerNameIsSetShownAndSaved()
    {
        Menu();
        int changed = 0;
        UnityEngine.Events.UnityAction count = () => changed++;
        Player.PlayerNameChanged.AddListener(count);
        Program.Command("type " + Content + "PlayerNameInput Speedy Joe");
        Frames();
        Player.PlayerNameChanged.RemoveListener(count);
        Assert.Equal(("Speedy Joe", 1), (Player.PlayerName, changed));
        Assert.Equal("Speedy Joe", Text(Canvas + "Header/Left/PlayerName"));
        Assert.Equal("Speedy Joe", Saved().PlayerName);
    }

    [Fact]
    public void DebugButtonsCheatAndReset()
    {
        Menu();
        Player.PlayerLevel = 0;
        Res("XP").Amount = 50;  // level 0 needs 100: the cheat's 50 reach it
        Press(DebugButtons + "CheatXP");
        Assert.Equal((1, 0), (Player.PlayerLevel, Res("XP").Amount));
        Assert.Equal("Level 2", Text(Canvas + "Header/Left/Level"));

        int coins = Res("Coins").Amount, parts = Res("Parts").Amount, rank = Res("Rank").Amount;
        Press(DebugButtons + "CheatResources");
        Assert.Equal((coins + 10000, parts + 1000, rank + 13), (Res("Coins").Amount, Res("Parts").Amount, Res("Rank").Amount));

        Player.PurchaseDailyOffer(Info.GetDailyOfferDefinition(Player.CurrentOffers[0].Id));
        Press(DebugButtons + "ResetDailyOffers");
        Assert.DoesNotContain(Player.CurrentOffers, o => o.Purchased);

        var quests = GameInfo.QuestManager;
        quests.activeQuests.Clear();
        Press(DebugButtons + "ResetQuests");  // free slots: refilled
        Assert.NotEmpty(quests.activeQuests);
        while (quests.activeQuests.Count < quests.maxQuests) Press(DebugButtons + "ResetQuests");
        Press(DebugButtons + "ResetQuests");  // full: completed
        Assert.All(quests.activeQuests, q => Assert.True(q.Completed));

        var view = Find("MainMenu/VehicleView").transform;
        var car = view.GetChild(0).gameObject;
        Press(DebugButtons + "ResetProgress");
        Assert.All(Player.Resources, r => Assert.Equal(0, r.Amount));
        Assert.Equal("Level 1", Text(Canvas + "Header/Left/Level"));
        Assert.True(car == null && view.childCount == 1);  // the car shown again
    }

    [Fact]
    public void NetworkDebuggerIsLiteNetLibsLogger_TabShowsTheOverlayWithTheLog()
    {
        Menu();
        var debugger = Object.FindObjectOfType<NetworkDebugger>();
        Assert.Same(debugger, NetDebug.Logger);
        Debug.Log("menu test marker");
        using (var taken = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            var manager = new NetManager(new EventBasedNetListener());  // LiteNetLib logs a port it cannot bind
            manager.Start(IPAddress.Loopback, IPAddress.IPv6None, ((IPEndPoint)taken.Client.LocalEndPoint).Port);
            manager.Stop();
        }
        T Field<T>(string name) => (T)typeof(NetworkDebugger).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(debugger);
        Assert.Contains("menu test marker", Field<string>("log"));
        Assert.Contains("Bind", Field<string>("log"));

        if (Engine.GUIText != null) Program.Command("key Tab 0.05");
        Program.Command("key Tab 0.05");
        Assert.Contains("menu test marker", Engine.GUIText);  // what `show` prints after "GUI: "
        Program.Command("key Tab 0.05");
        Assert.Null(Engine.GUIText);
    }

    [Fact]
    public void VehicleOption_NewProfileSelectsJeep2_MenuListsThe3DTracksAndItsPreviewThrowsNothing()
    {
        TestGame.Start();
        using (var game = new ExampleProcess("--server 127.0.0.1:" + TestGame.Server.BackendPort + " --data " + TestGame.NewFolder() + " --vehicle jeep2"))
        {
            Assert.True(game.WaitFor("Handshake response", 30));
            game.Send("wait 2");
            game.Send("show");
            Assert.True(game.WaitFor(Content + "Track: Desert", 10));
            Assert.Contains("MainMenu/VehicleView/jeep2(Clone)", game.Output);
            Assert.DoesNotContain("Exception", game.Output);
        }
    }

    [Fact]
    public void UseResourceTakesOnlyWhatThePlayerHas_AddResourceAdds()
    {
        TestGame.Start();
        ResourceAmount Coins(int n) => ResourceAmount.Create(Info.GetResourceDefinition("Coins"), n);
        Res("Coins").Amount = 100;
        Assert.True(Player.HasResource(Coins(100)));
        Assert.False(Player.HasResource(Coins(101)) || Player.UseResource(Coins(101)));
        Assert.Equal(100, Res("Coins").Amount);
        Assert.True(Player.UseResource(Coins(100)));
        Player.AddResource(Coins(30));
        Player.AddResource(null);
        Assert.Equal(30, Res("Coins").Amount);
        var unknown = ResourceAmount.Create(ScriptableObject.CreateInstance<Resource>(), 0);  // none held
        Assert.False(Player.HasResource(unknown) || Player.UseResource(unknown));
    }

    [Fact]
    public void LevelProgressIsXPOverTheLevelsNeed_EachCheckLevelsUpOnce()
    {
        TestGame.Start();
        var player = Player;
        player.PlayerLevel = 0;
        Res("XP").Amount = 50;
        Assert.Equal(0.5f, player.GetPlayerLevelProgress());  // level 0 needs 100, level 1 (100+50)*1.1 = 165
        Res("XP").Amount = 100 + 165 + 10;
        Assert.True(player.CheckPlayerLevelUp());
        Assert.Equal((1, 175), (player.PlayerLevel, Res("XP").Amount));
        Assert.True(player.CheckPlayerLevelUp());
        Assert.False(player.CheckPlayerLevelUp());
        Assert.Equal((2, 10), (player.PlayerLevel, Res("XP").Amount));
    }

    [Fact]
    public void DailyOffersFillEachSlotInGroupOrder_SpecialOffersCapped()
    {
        TestGame.Start();
        var info = Info;
        var coinPack = info.GetDailyOfferDefinition("CoinPack");  // P2's only offer
        coinPack.tagLine = "HOT";  // now special: with a cap of 1 the P3/C slot may not take PartsPack
        try
        {
            for (int i = 0; i < 30; i++)
            {
                var offers = info.GenerateDailyOffers();
                Assert.Equal(info.offerSlots.Length, offers.Length);
                Assert.Equal(offers.OrderBy(o => o.group), offers);
                Assert.Equal(new[] { coinPack }, offers.Where(o => o.tagLine.Length > 0));
            }
        }
        finally
        {
            coinPack.tagLine = "";
        }
    }

    [Fact]
    public void RankUpdatesAddTheDeltaButStopAtZero()
    {
        TestGame.Start();
        void Update(int delta) => Player.OnRankUpdateReceived(new Network.RankUpdatePacket { rankDelta = delta }, DeliveryMethod.ReliableOrdered);
        Player.Rank.Amount = 3;
        Update(-5);
        Assert.Equal(0, Player.Rank.Amount);
        Update(4);
        Assert.Equal(4, Player.Rank.Amount);
    }
}
