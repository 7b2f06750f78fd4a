// Unity's part for the menus: the build settings, the "MainMenu" and "Shared" scenes, and the data
// assets (resources, offers, IAP items, quests, events) as blank placeholders carrying the game's
// components, with the object and child names the scripts look up. No game logic lives here.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Purchasing;
using UnityEngine.UI;
using Group = Offer.OfferGroup;

static partial class Scenes
{
    public static void RegisterAll()
    {
        Engine.RegisterScene("MainMenu", BuildMainMenu);
        Engine.RegisterScene("Shared", BuildShared);
        RegisterRaceScenes();
    }

    // ---- helpers: blank objects, prefabs, texts, buttons ----

    // A blank object with the given components; under a UI parent it gets a RectTransform.
    // Children are parented before their components are added (as prefabs need).
    static GameObject Obj(string name, Transform parent, params Type[] components)
    {
        var go = new GameObject(name);
        if (parent != null)
        {
            if (parent is RectTransform) go.AddComponent<RectTransform>();
            go.transform.SetParent(parent, false);
        }
        foreach (var t in components) go.AddComponent(t);
        return go;
    }

    static GameObject Prefab(string name, params Type[] components)
    {
        var go = Engine.CreatePrefab(name);
        go.AddComponent<RectTransform>();
        foreach (var t in components) go.AddComponent(t);
        return go;
    }

    static TextMeshProUGUI Text(string name, Transform parent, string text = "")
    {
        var t = Obj(name, parent, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    // A button wired as the scene would (onClick → a script method), with a "Text" label.
    static Button Btn(string name, Transform parent, UnityAction onClick, string label = null)
    {
        var b = Obj(name, parent, typeof(Image), typeof(Button)).GetComponent<Button>();
        if (onClick != null) b.onClick.AddListener(onClick);
        if (label != null) Text("Text", b.transform, label);
        return b;
    }

    // A header counter ("Coins", with "Text" showing the player's amount of the resource).
    static void Counter(Transform parent, Resource resource)
    {
        var icon = Obj(resource.name, parent, typeof(Image));
        icon.GetComponent<Image>().sprite = resource.icon;
        Text("Text", icon.transform).gameObject.AddComponent<ResourceAmountText>().type = resource;
    }

    static Transform Path(Transform parent, string path)
    {
        foreach (var part in path.Split('/')) parent = (parent.Find(part) ?? Obj(part, parent).transform);
        return parent;
    }

    // ---- MainMenu scene ----

    static void BuildMainMenu()
    {
        LoadAssets();
        var root = Obj("MainMenu", null);
        var canvas = Obj("Canvas", root.transform, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(MainMenu)).transform;
        var menu = canvas.GetComponent<MainMenu>();

        var header = Obj("Header", canvas).transform;
        Counter(Path(header, "Left/Panel"), rank);
        menu.playerLevel = Text("Level", Path(header, "Left"));
        Obj("PlayerName", Path(header, "Left"), typeof(TextMeshProUGUI), typeof(PlayerNameText));
        Counter(Path(header, "Right/Panel"), coins);
        Counter(Path(header, "Right/Panel"), parts);
        Btn("ShopButton", Path(header, "Right"), menu.ToggleShopPopup, "SHOP");

        var content = Obj("Content", canvas).transform;
        menu.contentRoot = content.gameObject;
        menu.currentTrack = Text("Track", content);
        menu.currentTrackTimer = Text("TrackTimer", content);
        Btn("PreviousTrackButton", content, menu.OnPreviousTrackClicked, "<");
        Btn("NextTrackButton", content, menu.OnNextTrackClicked, ">");
        menu.raceButton = Btn("RaceButton", content, menu.OnRaceClicked);
        menu.raceButtonText = Text("Text", menu.raceButton.transform, "RACE ONLINE");
        menu.pingText = Text("Ping", content);
        menu.playersOnline = Text("PlayersOnline", content);
        Obj("PlayerNameInput", content, typeof(Image), typeof(TMP_InputField), typeof(PlayerNameText));
        var offers = Obj("DailyOffers", content).transform;
        menu.dailyOffersTimeLeft = Text("TimeLeft", offers);
        menu.dailyOffersRoot = Obj("Items", offers);
        var quests = Obj("Quests", content, typeof(QuestListUI)).GetComponent<QuestListUI>();
        quests.panel = Obj("Panel", quests.transform);
        quests.prefab = QuestItemPrefab();
        quests.timerPrefab = QuestTimerPrefab();

        var shopObj = Obj("ShopPopup", canvas, typeof(ShopPopup));
        var shop = shopObj.GetComponent<ShopPopup>();
        shop.mainMenu = menu;
        shop.shopItemRoot = Obj("Items", shopObj.transform);
        shop.shopItemPrefab = ShopItemPrefab();
        Btn("CloseButton", shopObj.transform, menu.ToggleShopPopup, "CLOSE");
        shopObj.SetActive(false);
        menu.shopPopup = shopObj;

        menu.particlesRoot = Obj("ParticlesRoot", canvas);
        menu.connectingPopupPrefab = ConnectingPopupPrefab();
        menu.infoTextPrefab = Prefab("InfoText", typeof(TextMeshProUGUI));

        var vehicleView = Obj("VehicleView", root.transform, typeof(VehicleView)).GetComponent<VehicleView>();

        var debugObj = Obj("DebugButtons", canvas, typeof(DebugMenu));
        var debug = debugObj.GetComponent<DebugMenu>();
        debug.mainMenu = menu;
        debug.vehicleView = vehicleView;
        debug.dailyOffersRoot = menu.dailyOffersRoot;
        Btn("CheatXP", debugObj.transform, debug.CheatXP, "+XP");
        Btn("CheatResources", debugObj.transform, debug.CheatResources, "+RESOURCES");
        Btn("ResetProgress", debugObj.transform, debug.ResetProgress, "RESET PROGRESS");
        Btn("ResetDailyOffers", debugObj.transform, debug.ResetDailyOffers, "RESET OFFERS");
        Btn("ResetQuests", debugObj.transform, debug.ResetQuests, "RESET QUESTS");
        debugObj.SetActive(false);
        menu.debugButtons = debugObj;

        var iap = Obj("IAP", root.transform, typeof(IapHandler), typeof(IAPListener));
        iap.GetComponent<IAPListener>().onPurchaseComplete.AddListener(iap.GetComponent<IapHandler>().OnPurchaseComplete);
        iap.GetComponent<IAPListener>().onPurchaseFailed.AddListener(iap.GetComponent<IapHandler>().OnPurchaseFailed);

        var state = Obj("GameState", root.transform, typeof(GameState)).GetComponent<GameState>();
        state.gameMode = "";
        state.supportedGameModes = GameModePrefabs();
    }

    static GameObject ConnectingPopupPrefab()
    {
        var go = Prefab("ConnectingPopup", typeof(ConnectingPopup));
        var popup = go.GetComponent<ConnectingPopup>();
        popup.background = Obj("Background", go.transform, typeof(Image)).GetComponent<Image>();
        popup.root = Obj("Root", go.transform);
        popup.spinner = Obj("Spinner", popup.root.transform, typeof(SpriteRenderer));
        popup.message = Text("Message", popup.root.transform);
        popup.goToStoreButton = Btn("GoToStoreButton", popup.root.transform, popup.GoToStoreClicked, "GO TO STORE").gameObject;
        return go;
    }

    static GameObject ShopItemPrefab()
    {
        var go = Prefab("ShopItem", typeof(Image), typeof(Button), typeof(IAPButton));
        Text("ResourceAmount", go.transform);
        Obj("Icon", go.transform, typeof(Image));
        Text("Price", Obj("Button", go.transform).transform, "...");
        return go;
    }

    static QuestItemUI QuestItemPrefab()
    {
        var go = Prefab("QuestItem", typeof(LayoutElement), typeof(QuestItemUI));
        var item = go.GetComponent<QuestItemUI>();
        Text("Description", go.transform);  // the first text: the quest's description
        item.inProgressRoot = Obj("InProgress", go.transform);
        item.progress = Obj("ProgressBar", item.inProgressRoot.transform, typeof(Image)).GetComponent<Image>();
        Text("Progress", item.inProgressRoot.transform);
        item.completedRoot = Obj("Completed", go.transform);
        item.claimButton = Btn("ClaimButton", item.completedRoot.transform, null, "CLAIM");
        item.rewards = Obj("Rewards", go.transform);
        return item;
    }

    static QuestTimerItemUI QuestTimerPrefab()
    {
        var go = Prefab("QuestTimer", typeof(LayoutElement), typeof(QuestTimerItemUI));
        var timer = go.GetComponent<QuestTimerItemUI>();
        timer.timerText = Text("Text", go.transform);
        Btn("DebugButton", go.transform, timer.OnClickDebugButton);
        return timer;
    }

    // ---- Shared scene ----

    static void BuildShared()
    {
        LoadAssets();
        var network = Obj("Network", null, typeof(Network)).GetComponent<Network>();
        network.mode = Settings.Mode;
        network.enableSmoothing = true;  // remote bodies ease their models (SyncTransform) to each update
        var api = Obj("ServerAPI", null, typeof(ServerAPI)).GetComponent<ServerAPI>();
        api.host = Settings.ServerHost;
        api.port = Settings.ServerPort;

        var info = Obj("GameInfo", null, typeof(GameInfo)).GetComponent<GameInfo>();
        info.resourceDefinitions = new[] { coins, xp, rank, parts };
        info.laneWidth = 1f;
        info.trackWindowDuration = 300;
        info.playerXPLevels = new GameInfo.ProgressValue { bas = 100, lin = 50, exp = 0.1f };
        info.playerLevelupReward = new[] { Amount(coins, 500), Amount(parts, 5) };
        info.raceRewardCoins = new[] { 300, 200, 100, 50 };
        info.raceRewardXP = new[] { 100, 70, 50, 30 };
        info.maxDailyRaceCoins = 1000;
        info.dailyOffers = dailyOffers;
        info.offerSlots = new[] { Slot(Group.P0), Slot(Group.P1), Slot(Group.P2), Slot(Group.P3, Group.C) };
        info.maxSpecialDailyOffers = 1;
        info.offerIapItems = offerIapItems;
        info.shopIapItems = shopIapItems;
        info.questManager = questManager;
        info.blueprints = Blueprints();

        var player = Obj("PlayerInfo", null, typeof(PlayerInfo)).GetComponent<PlayerInfo>();
        player.PlayerNameChanged = new UnityEvent();
        if (Settings.Vehicle != null) player.DefaultVehicleIds = new[] { Settings.Vehicle };
        Obj("NetworkDebugger", null, typeof(NetworkDebugger));
        var sfx = Obj("UISfx", null, typeof(AudioSource), typeof(AudioSource), typeof(UISfx)).GetComponent<UISfx>();
        sfx.uiSfx = sfx.GetComponents<AudioSource>()[0];
        sfx.uiSfxLoop = sfx.GetComponents<AudioSource>()[1];
        sfx.coinLoop = Clip("coinLoop"); sfx.buttonPress = Clip("buttonPress"); sfx.buttonRace = Clip("buttonRace");
        sfx.uiSwitch = Clip("uiSwitch"); sfx.craft = Clip("craft"); sfx.claimReward = Clip("claimReward");
        sfx.offerPurchased = Clip("offerPurchased");

        // The store's catalogue (what the store console lists), then the store starts.
        foreach (var (item, price) in storePrices) IAPStoreListener.Instance.AddProduct(item.iapId, price);
        IAPStoreListener.Instance.Initialize();
    }

    static GameInfo.OfferSlot Slot(params Group[] groups) => new GameInfo.OfferSlot { groups = groups };
    static AudioClip Clip(string name) { var c = AudioClip.Create(name, 4410, 1, 44100, false); c.name = name; return c; }
    static ResourceAmount Amount(Resource r, int amount) => ResourceAmount.Create(r, amount);
    static Texture2D Tex(string name) => new Texture2D(4, 4) { name = name };

    // ---- assets (built once; they outlive scenes) ----

    static Resource coins, xp, rank, parts;
    static Offer[] dailyOffers;
    static IapItem[] offerIapItems, shopIapItems;
    static (IapItem, string)[] storePrices;
    static QuestManager questManager;
    static readonly Dictionary<string, ScriptableEvent> events = new Dictionary<string, ScriptableEvent>();

    /// <summary>
    /// The one ScriptableEvent asset of this name (created on first use). Names are the raisers'
    /// field names without "event": RaceFinished, RaceWon, RaceNotWon, RaceLost, RaceInLastPlace,
    /// RaceInFirstPlace, RaceOvertake, DriveDistanceMeters (RacingGameMode, CarController),
    /// BoostUse, ChangeLane (CarController, CarController3D).
    /// </summary>
    public static ScriptableEvent Event(string name)
    {
        if (!events.TryGetValue(name, out var e))
        {
            e = ScriptableObject.CreateInstance<ScriptableEvent>();
            e.name = name;
            e.Event = new ScriptableEvent.ScriptableUnityEvent();
            events[name] = e;
        }
        return e;
    }

    static void LoadAssets()
    {
        if (coins != null) return;
        // One set of resource prefabs, with the children their users find.
        var rewardItem = Prefab("RewardItem");
        Obj("Icon", rewardItem.transform, typeof(Image), typeof(ResourceIconSprite));
        Obj("Amount", rewardItem.transform, typeof(TextMeshProUGUI), typeof(ResourceAmountText));
        var raceRewardItem = Prefab("RaceRewardItem");
        Obj("Icon", raceRewardItem.transform, typeof(Image));
        Text("Text", raceRewardItem.transform);
        var particles = Prefab("ResourceParticles", typeof(ParticleSystem), typeof(ParticleSystemRenderer), typeof(ResourceParticles));
        var main = particles.GetComponent<ParticleSystem>().main;
        main.loop = false; main.duration = 1f; main.startLifetime = 1f;
        particles.GetComponent<ResourceParticles>().xCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
        particles.GetComponent<ResourceParticles>().yCurve = AnimationCurve.Linear(0, 0, 1, 1);

        Resource Res(string name, Resource.ResourceType type)
        {
            var r = ScriptableObject.CreateInstance<Resource>();
            r.name = name; r.type = type;
            r.icon = Sprite.Create(Tex(name), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            r.rewardItem = rewardItem; r.raceRewardItem = raceRewardItem; r.particles = particles;
            r.particleTexture = Tex(name);
            return r;
        }
        coins = Res("Coins", Resource.ResourceType.COINS);
        xp = Res("XP", Resource.ResourceType.XP);
        rank = Res("Rank", Resource.ResourceType.RANK);
        parts = Res("Parts", Resource.ResourceType.PART);

        IapItem Iap(string id, ResourceAmount resource)
        {
            var i = ScriptableObject.CreateInstance<IapItem>();
            i.name = i.iapId = id; i.resource = resource ?? new ResourceAmount(); i.tagLine = "";
            return i;
        }
        // Each offer has its own slot prefab (named as the offer) so its item has its own path.
        Offer NewOffer(string name, Group group, float weight, ResourceAmount resource, ResourceAmount price = null, IapItem iap = null, string tagLine = "")
        {
            var o = ScriptableObject.CreateInstance<Offer>();
            o.name = name; o.group = group; o.weight = weight; o.resource = resource;
            o.price = price ?? new ResourceAmount(); o.iapItem = iap; o.tagLine = tagLine;
            if (iap != null) iap.offer = o;
            var slot = Prefab(name, typeof(Image), typeof(Button));
            Obj("Icon", slot.transform, typeof(Image));
            Text("ResourceAmount", slot.transform);
            var button = Obj("Button", slot.transform).transform;
            Obj("Cost", button);
            Text("Info", button).gameObject.SetActive(false);
            Text("TagLine", Obj("Ribbon", slot.transform).transform);
            o.slotObject = slot;
            return o;
        }
        var coinPack = Iap("offer_coinpack", null);
        var partsPack = Iap("offer_partspack", null);
        offerIapItems = new[] { coinPack, partsPack };
        dailyOffers = new[]
        {
            NewOffer("FreeCoins", Group.P0, 2, Amount(coins, 100)),
            NewOffer("FreeParts", Group.P0, 1, Amount(parts, 5)),
            NewOffer("PartsForCoins", Group.P1, 1, Amount(parts, 20), price: Amount(coins, 200)),
            NewOffer("XPForCoins", Group.P1, 1, Amount(xp, 50), price: Amount(coins, 100)),
            NewOffer("CoinPack", Group.P2, 1, Amount(coins, 5000), iap: coinPack),
            NewOffer("PartsPack", Group.P3, 1, Amount(parts, 200), iap: partsPack, tagLine: "SPECIAL OFFER"),
            NewOffer("CoinsForParts", Group.C, 1, Amount(coins, 300), price: Amount(parts, 10)),
        };
        shopIapItems = new[]
        {
            Iap("coins_small", Amount(coins, 1000)), Iap("coins_large", Amount(coins, 10000)), Iap("parts_pack", Amount(parts, 100)),
        };
        storePrices = new[]
        {
            (coinPack, "$1.99"), (partsPack, "$2.99"),
            (shopIapItems[0], "$0.99"), (shopIapItems[1], "$4.99"), (shopIapItems[2], "$2.99"),
        };

        QuestCondition Cond(string ev, int count, bool progress = true) =>
            new QuestCondition { Event = Event(ev), RequiredEventCount = count, CountsAsProgress = progress };
        Quest NewQuest(string id, string description, Quest.Difficulty difficulty, bool pool, QuestCondition[] success, params QuestCondition[] fail)
        {
            var q = ScriptableObject.CreateInstance<Quest>();
            q.name = q.id = id; q.description = description; q.difficulty = difficulty; q.includeInQuestPool = pool;
            q.successConditions = success; q.failConditions = fail;
            return q;
        }
        var tutorial = new[]
        {
            NewQuest("tutorial_race", "Finish a race", Quest.Difficulty.Easy, false, new[] { Cond("RaceFinished", 1) }),
            NewQuest("tutorial_boost", "Use boost 3 times", Quest.Difficulty.Easy, false, new[] { Cond("BoostUse", 3) }),
        };
        var pool = new List<Quest>
        {
            NewQuest("win_race", "Win a race", Quest.Difficulty.Medimum, true, new[] { Cond("RaceWon", 1) }),
            NewQuest("win_no_boost", "Win a race without boosting", Quest.Difficulty.Hard, true, new[] { Cond("RaceWon", 1) }, Cond("BoostUse", 1)),
            NewQuest("drive_2000", "Drive 2000 m", Quest.Difficulty.Easy, true, new[] { Cond("DriveDistanceMeters", 2000) }),
            NewQuest("overtake_5", "Overtake 5 cars", Quest.Difficulty.Medimum, true, new[] { Cond("RaceOvertake", 5) }),
            NewQuest("change_lane_10", "Change lane 10 times", Quest.Difficulty.Easy, true, new[] { Cond("ChangeLane", 10) }),
            NewQuest("finish_3_win_1", "Finish 3 races and win one", Quest.Difficulty.VeryHard, true,
                new[] { Cond("RaceFinished", 3), Cond("RaceWon", 1, false) }, Cond("RaceInLastPlace", 3)),
        };
        var all = new List<Quest>(tutorial);
        all.AddRange(pool);
        QuestDifficultyRewards Rewards(Quest.Difficulty d, params ResourceAmount[] r) => new QuestDifficultyRewards { difficulty = d, rewards = r };
        questManager = new QuestManager
        {
            quests = all.ToArray(),
            tutorialQuests = tutorial,
            questPool = pool,
            maxQuests = 3,
            questTimer = 8 * 3600,
            activeQuestsChanged = new UnityEvent(),
            rewardsForDifficulty = new[]
            {
                Rewards(Quest.Difficulty.Easy, Amount(coins, 200)),
                Rewards(Quest.Difficulty.Medimum, Amount(coins, 400), Amount(xp, 50)),
                Rewards(Quest.Difficulty.Hard, Amount(coins, 800), Amount(parts, 10)),
                Rewards(Quest.Difficulty.VeryHard, Amount(coins, 1500), Amount(parts, 25)),
            },
        };
    }
}
