/*
 * Holds the local player's persistent state as a scene singleton: id, name, level, day counters,
 * resources keyed by definition, owned vehicles with a selected index, and the current daily
 * offers. Awake loads the saved protobuf file and then InitCareer fills only the missing values,
 * so loaded data wins over defaults. Start registers the network spawn factory that rebuilds a car
 * from name, rank, blueprint id, seed and level, which SpawnVehicle writes in the same order.
 * Resources change through AddResource and UseResource, and the whole state is written back to
 * disk on quit or pause.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;

public class PlayerInfo : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake; the most recently awakened instance is the one returned.
    /// </summary>
    private static PlayerInfo instance;
    public static PlayerInfo Instance => instance;

    private ResourceAmount rank;
    private string playerId = string.Empty;

    private string playerName = string.Empty; 
    public UnityEvent PlayerNameChanged;

    /// <summary>
    /// This holds the Network.Time value recorded at first launch. Zero means it was never
    /// recorded, and InitCareer fills it in.
    /// </summary>
    public int FirstLaunchTimestamp = 0;
    /// <summary>
    /// This is the last Network.Day seen. UpdateDay compares against it to reset the daily coin
    /// count and the offers.
    /// </summary>
    public int CurrentDay = 0;
    public int CurrentDayRaceCoins = 0;
    public int PlayerLevel = 0;
    public int TutorialStatus = 0;

    /// <summary>
    /// Holds one entry per resource definition. After loading, InitCareer adds a zero amount for
    /// every definition still missing, so GetResource finds every known definition.
    /// </summary>
    private Dictionary<Resource, ResourceAmount> resources = new Dictionary<Resource, ResourceAmount>();

    /// <summary>
    /// Null until loaded or generated. HasDailyOffer, IsDailyOfferPurchased and PurchaseDailyOffer
    /// iterate it, so InitCareer must have run first.
    /// </summary>
    private OfferStatus[] currentOffers = null;

    public string[] DefaultVehicleIds = { "jeep" };
    
    private VehicleData[] vehicles = null;
    /// <summary>
    /// -1 means no vehicle is selected; SelectedVehicle and SelectedBlueprint then return null.
    /// </summary>
    private int selectedVehicleIndex = -1;

    public string PlayerId
    {
        get
        {
            return playerId;
        }

        set
        {
            playerId = value;
        }
    }

    public string PlayerName
    {
        get
        {
            return playerName;
        }

        set
        {
            playerName = value;
            // Fires on every assignment, even when the value is unchanged, including the
            // assignment made by Load.
            PlayerNameChanged.Invoke();
        }
    }

    public int PlayerDisplayLevel => PlayerLevel + 1; // player level is zero based, add 1 for user showing

    public OfferStatus[] CurrentOffers => currentOffers;

    public ResourceAmount Rank => rank;

    public Dictionary<Resource, ResourceAmount>.ValueCollection Resources => resources.Values;

    public VehicleData[] Vehicles
    { 
        get 
        { 
            return vehicles;
        } 
        private set
        {
            vehicles = value;
        }
    }

    public int SelectedVehicleIndex
    {
         get
        {
            return selectedVehicleIndex;
        }

        set
        {
            selectedVehicleIndex = value;
        }
    }

    public VehicleData SelectedVehicle
    { 
        get
        {
            // A non-negative index must lie within Vehicles for this lookup to succeed.
            return selectedVehicleIndex >= 0 ? Vehicles[selectedVehicleIndex] : null;
        }

        set
        {
            // Array.IndexOf returns -1 for a vehicle not in the array, which clears the selection.
            selectedVehicleIndex = Array.IndexOf(Vehicles, value);
        }
    }

    public CarBlueprint SelectedBlueprint
    {
        get
        {
            return selectedVehicleIndex >= 0 ? GameInfo.Instance.GetBlueprint(Vehicles[selectedVehicleIndex].Id) : null;
        }
    }

    void Awake()
    {
        // Order matters: Load restores saved values, then InitCareer fills only the gaps. Rank is
        // fetched after resources exist, so it is the dictionary's own ResourceAmount, and later
        // rank changes are saved with the rest.
        instance = this;
        Load();

        InitCareer();

        rank = GetResource(GameInfo.Instance.GetResourceDefinition("Rank"));

        GameInfo.QuestManager.AddNewQuests();
    }

    private void Start()
    {
        Network.SubscribePacket<Network.RankUpdatePacket>(OnRankUpdateReceived);

        // The reads must mirror the writes in SpawnVehicle: name, rank, blueprint id, seed, then
        // level.
        Network.PlayerPrefabId = Network.Prefabs.RegisterPrefab("Player",
        (position, rotation, reader) =>
        {
            string name = reader.GetString();
            int rank = reader.GetInt();
            string carBlueprintId = reader.GetString();
            int carSeed = reader.GetInt();
            int carLevel = reader.GetInt();

            CarBlueprint blueprint = GameInfo.Instance.GetBlueprint(carBlueprintId);
            // An unknown blueprint id yields null, and no car is spawned for that player.
            GameObject player = blueprint?.GenerateCar(carSeed, carLevel, position, rotation); 

            if(player != null)
            {               
                player.name = name;
                player.GetComponent<CarControllerBase>().Rank = rank;
            }

            return player;
        });        
    }

    public GameObject SpawnVehicle(Vector3 position)
    {
        return Network.SpawnLocalPlayer(position,
        (writer) =>
        {
            writer.Put(PlayerInfo.Instance.PlayerName);
            writer.Put(PlayerInfo.Instance.Rank.Amount);
            writer.Put(PlayerInfo.Instance.SelectedVehicle.Id);
            writer.Put(PlayerInfo.Instance.SelectedVehicle.Seed);
            writer.Put(PlayerInfo.Instance.SelectedVehicle.Level);
        });
    }

    /// <summary>
    /// Returns true when the server day has changed, after clearing the day's race coins and
    /// generating new offers. For example, with CurrentDay 12 and Network.Day 13, both are reset
    /// and 13 is stored.
    /// </summary>
    public bool UpdateDay()
    {
        if (CurrentDay != Network.Day)
        {            
            CurrentDayRaceCoins = 0;
            CurrentDay = Network.Day;
            RefreshDailyOffers();
            return true;
        }
        return false;
    }

    public void OnRankUpdateReceived(object packetObj, LiteNetLib.DeliveryMethod deliveryMethod)
    {
        Network.RankUpdatePacket packet = (Network.RankUpdatePacket)packetObj;
        Debug.Log("Rank update: " + packet.rankDelta);
        // The clamp keeps rank from going below zero: a rank of 5 with a delta of -8 becomes 0.
        Rank.Amount = Math.Max(Rank.Amount + packet.rankDelta, 0);
    }

    /// <summary>
    /// Zeroes every resource by adding its negated amount, which keeps the same ResourceAmount
    /// objects and fires their change callbacks. UpdateDay then regenerates the offers unless the
    /// server day is also 0.
    /// </summary>
    public void ResetProgress()
    {
        foreach (var resource in Resources)
        {
            AddResource(new ResourceAmount { Definition = resource.Definition, Amount = -resource.Amount });
        }

        // Requires a selected vehicle; SelectedVehicle is null when the index is -1.
        SelectedVehicle.Level = 1;

        PlayerLevel = 0;
        CurrentDay = 0;
        TutorialStatus = 0;

        UpdateDay();
    }

    private void InitCareer()
    {        
        if (FirstLaunchTimestamp == 0)
        {
            FirstLaunchTimestamp = Network.Time;
        }

        // A zero day is treated as never set, so the current server day is taken.
        if (CurrentDay == 0)
        {            
            CurrentDayRaceCoins = 0;
            CurrentDay = Network.Day;
        }

        if (currentOffers == null || currentOffers.Length == 0)
        {
            RefreshDailyOffers();
        }

        // Runs after the checks above, so a save from an earlier day still gets fresh offers and a
        // reset coin count.
        UpdateDay();

        // A missing id marks a fresh profile: a new GUID is made, and level and tutorial status
        // start at zero.
        if (PlayerId.Length == 0)
        {
            PlayerId = Guid.NewGuid().ToString();
            PlayerLevel = 0;
            TutorialStatus = 0;            
        }

        if (playerName.Length == 0)
        {   
            if (Social.Active != null)
            {
                // The name is set inside the callback, whenever authentication completes. A failed
                // login, an empty name or the one rejected name all fall back to "New Player".
                Social.localUser.Authenticate(delegate(bool success)
                {
                    if (success && Social.localUser.userName != null && Social.localUser.userName.Length > 0 && Social.localUser.userName != "Lerpz")
                        PlayerName = Social.localUser.userName;
                    else
                        PlayerName = "New Player";
                });
            }
            else
            {
                PlayerName = "New Player";
            }      
        }
            
        foreach (Resource resource in GameInfo.Instance.resourceDefinitions)
        {
            if (resources.ContainsKey(resource) == false)
            {
                resources.Add(resource, new ResourceAmount { Definition = resource });
            }
        }

        // Runs only when no vehicles were loaded. Each default id becomes a level-1 vehicle seeded
        // from the current millisecond (0 to 999), and the first one is selected.
        if (vehicles == null || vehicles.Length == 0)
        {
            Debug.Log("new vehicles");
            selectedVehicleIndex = 0;
            foreach (string vehicleId in DefaultVehicleIds)
            {
                // Grows the array by one slot per id; vehicles is null on the first pass.
                Array.Resize(ref vehicles, (vehicles != null ? vehicles.Length : 0) + 1);
                vehicles[vehicles.Length - 1] = new VehicleData { Id = vehicleId, Seed = DateTime.UtcNow.Millisecond, Level = 1 };
            }
        }
    }

    /// <summary>
    /// Adds to the existing entry in place, so anything holding that ResourceAmount (such as rank)
    /// sees the change. For an unknown definition, the passed object itself is stored. Negative
    /// amounts subtract with no floor.
    /// </summary>
    public void AddResource(ResourceAmount resource)
    {
        if (resource == null)
            return;

        ResourceAmount resourceType;
        if (PlayerInfo.Instance.resources.TryGetValue(resource.Definition, out resourceType))
        {
            resourceType.Amount += resource.Amount;
        }
        else
        {
            PlayerInfo.Instance.resources.Add(resource.Definition, resource);
        }
    }

    /// <summary>
    /// Deducts only when the balance covers the amount. With 50 held and 30 asked, 20 remains and
    /// the method returns true. With 10 held and 20 asked, it returns false and nothing changes. An
    /// unknown definition also returns false.
    /// </summary>
    public bool UseResource(ResourceAmount resource)
    {
        ResourceAmount resourceType;
        if (PlayerInfo.Instance.resources.TryGetValue(resource.Definition, out resourceType))
        {
            if (resourceType.Amount < resource.Amount)
                return false;

            resourceType.Amount -= resource.Amount;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Uses the same balance check as UseResource but deducts nothing.
    /// </summary>
    public bool HasResource(ResourceAmount resource)
    {
        ResourceAmount resourceType;
        if (PlayerInfo.Instance.resources.TryGetValue(resource.Definition, out resourceType))
        {
            if (resourceType.Amount >= resource.Amount)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the fraction of the current level's XP requirement. For example, 150 XP against 200
    /// required gives 0.75, and XP beyond the requirement clamps to 1. The float divisor prevents
    /// integer truncation.
    /// </summary>
    public float GetPlayerLevelProgress()
    {        
        Resource xpResource = GameInfo.Instance.GetResourceDefinition("XP");
        if (xpResource != null)
        {
            ResourceAmount playerXP = GetResource(xpResource);
            float requiredXP = GameInfo.Instance.playerXPLevels.GetIntValue(PlayerLevel);
            return Mathf.Clamp01(playerXP.Amount / requiredXP);
        }

        return 0;
    }

    /// <summary>
    /// On reaching the requirement, subtracts exactly that much XP so the surplus carries over (230
    /// XP at 200 required leaves 30), and raises the level by one. A single call levels up at most
    /// once.
    /// </summary>
    public bool CheckPlayerLevelUp()
    {        
        Resource xpResource = GameInfo.Instance.GetResourceDefinition("XP");
        if (xpResource != null)
        {
            ResourceAmount playerXP = GetResource(xpResource);
            int xpRequired = GameInfo.Instance.playerXPLevels.GetIntValue(PlayerLevel);
            if (playerXP.Amount >= xpRequired)
            {
                UseResource(new ResourceAmount { Definition = xpResource, Amount = xpRequired });
                ++PlayerLevel;
                Debug.Log("Level up: " + PlayerLevel);

                Analytics.Instance.PlayerLevelUp(PlayerLevel);

                return true;
            }
            else
            {
                Debug.Log("Level progress: " + 100f * playerXP.Amount / xpRequired + "%");
            }
        }

        return false;
    }

    /// <summary>
    /// Returns null for a definition with no entry.
    /// </summary>
    public ResourceAmount GetResource(Resource definition)
    {
        ResourceAmount resource;
        PlayerInfo.Instance.resources.TryGetValue(definition, out resource);
        return resource;
    }

    /// <summary>
    /// Matches by offer name and also requires that GameInfo still knows the definition.
    /// currentOffers must be set.
    /// </summary>
    public bool HasDailyOffer(string name)
    {
        foreach (OfferStatus stat in currentOffers)
        {
            if (stat.Id == name)
            {
                Offer offer = GameInfo.Instance.GetDailyOfferDefinition(stat.Id);
                if (offer)
                {
                    return true;
                }
            }
        }
        return false;
    }


    public bool IsDailyOfferPurchased(string name)
    {
        foreach (OfferStatus stat in currentOffers)
        {
            if (stat.Id == name)
            {
                Offer offer = GameInfo.Instance.GetDailyOfferDefinition(stat.Id);
                if (offer && stat.Purchased)
                {
                    return true;
                }
            }
        }
        return false;
    }
       
    public void PurchaseIAP(IapItem iapItem)
    {
        if (iapItem != null)
        {
            Debug.Log("Purchased IAP: " + iapItem.iapId);
            PlayerInfo.Instance.AddResource(iapItem.GetResource());
        }
    }

    /// <summary>
    /// Credits the offer's resource and sets its flag, and ignores an offer not in the current
    /// list. It does not check Purchased, so the caller must.
    /// </summary>
    public void PurchaseDailyOffer(Offer offer)
    {
        foreach (OfferStatus stat in currentOffers)
        {
            if (stat.Id == offer.name)
            {
                Debug.Log("Purchased offer: " + offer.name);
                PlayerInfo.Instance.AddResource(offer.resource);
                stat.Purchased = true;                
                return;
            }
        }
    }

    /// <summary>
    /// Replaces the whole list with unpurchased entries for freshly generated offers, discarding
    /// any earlier purchase flags.
    /// </summary>
    public void RefreshDailyOffers()
    {
        Offer[] offers = GameInfo.Instance.GenerateDailyOffers();
        List<OfferStatus> stats = new List<OfferStatus>();
        foreach (var offer in offers)
        {
            stats.Add(new OfferStatus { Id = offer.name, Purchased = false });
        }

        currentOffers = stats.ToArray();
    }

    /// <summary>
    /// Serializes the state into a GameStatus protobuf message and writes it to gamestatus.dat in
    /// the persistent data path. Any exception is only logged.
    /// </summary>
    void Save()
    {
        try
        {
            GameStatus status = new GameStatus();

            // Dictionary keys are not stored, because Load rebuilds them from each entry's
            // Definition.
            status.Resources.AddRange(resources.Values.ToList().ConvertAll(input => input.ToSaveData()));
            status.Quests.AddRange(GameInfo.QuestManager.activeQuests.ConvertAll(input => input.ToSaveData()));
            status.NextQuestTimestamp = GameInfo.QuestManager.nextQuestTimestamp;
            status.ForcedQuests.AddRange(GameInfo.QuestManager.forcedQuests);
            status.PlayerName = PlayerName;
            status.PlayerId = PlayerId;
            status.PlayerLevel = PlayerLevel;
            status.FirstLaunchTimestamp = FirstLaunchTimestamp;
            status.OwnedVehicles.AddRange(Vehicles);
            status.SelectedVehicle = selectedVehicleIndex;
            status.CurrentDay = CurrentDay;
            status.CurrentDayRaceCoins = CurrentDayRaceCoins;
            status.CurrentOffers.AddRange(currentOffers);
            status.TutorialStatus = TutorialStatus;

            string path = Application.persistentDataPath + "/gamestatus.dat";
            using (FileStream stream = File.Create(path))
            {
                status.WriteTo(stream);
            }            
        }
        catch (Exception e)
        {
            Debug.Log(e.Message);
        }
    }

    /// <summary>
    /// A missing or unreadable file throws inside the try block and is logged, which leaves the
    /// defaults for InitCareer to fill.
    /// </summary>
    void Load()
    {
		try
		{			
            string path = Application.persistentDataPath + "/gamestatus.dat";
            using (FileStream stream = File.OpenRead(path))
            {                
                GameStatus status = GameStatus.Parser.ParseFrom(stream);
                
                // Keys come from the looked-up definitions. Two saved entries that resolve to the
                // same definition make ToDictionary throw, which skips the rest of the load.
                resources = status.Resources.ToList().ConvertAll(ResourceAmount.FromSaveData).ToDictionary(input => input.Definition);
                // Saved quests that come back null are dropped.
                GameInfo.QuestManager.activeQuests = status.Quests.ToList().ConvertAll(QuestStatus.FromSaveData).Where(input => input != null).ToList();
                GameInfo.QuestManager.nextQuestTimestamp = status.NextQuestTimestamp;
                GameInfo.QuestManager.forcedQuests = status.ForcedQuests.ToList();
                // Empty saved strings keep the current values, so InitCareer can generate new
                // ones.
                if (status.PlayerName.Length > 0)
                    PlayerName = status.PlayerName;
                if (status.PlayerId.Length > 0)
                    PlayerId = status.PlayerId;               
                
                PlayerLevel = status.PlayerLevel;                
                if (status.FirstLaunchTimestamp > 0)
                    FirstLaunchTimestamp = status.FirstLaunchTimestamp;

                CurrentDay = status.CurrentDay;
                CurrentDayRaceCoins = status.CurrentDayRaceCoins;

                vehicles = status.OwnedVehicles.ToArray();
                selectedVehicleIndex = status.SelectedVehicle;

                currentOffers = status.CurrentOffers.ToArray();
                TutorialStatus = status.TutorialStatus;
            }
		}
		catch(Exception e)
		{
			Debug.Log(e.Message);
		}
    }

    void OnApplicationQuit()
    {
        Save();
    }

    /// <summary>
    /// Saves when the app is paused, not when it resumes.
    /// </summary>
    void OnApplicationPause(bool pause)
    {
        if (pause == true)
        {
            Save();
        }
    }
}
