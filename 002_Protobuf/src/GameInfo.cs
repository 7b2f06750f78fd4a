/*
 * Holds the game's tuning data in one scene object and answers lookups against it: race rewards,
 * daily offer picks, resource, offer, blueprint and store item definitions. Awake publishes the
 * instance through the static accessors and caches the Coins, XP and Rank resources that
 * GetRaceRewards uses, so reward calls only work after Awake has run. Daily offers come from
 * GenerateDailyOffers, which calls GetDailyOffersByGroup once per slot.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class GameInfo : MonoBehaviour, ISerializationCallbackReceiver
{
	[System.Serializable]
	public class OfferSlot
	{
		public Offer.OfferGroup[] groups;
	}

	[System.Serializable]
	public class ProgressValue
	{
		public float bas;
		public float lin;
		public float exp;

		public int GetIntValue(int level)
        {
			return Mathf.FloorToInt(GetValue(level));
        }

		/// <summary>
		/// Base plus linear growth, compounded by exp per level; bas 100, lin 10, exp 0.1 at level
		/// 2 gives 120 * 1.21 = 145.2, which GetIntValue floors to 145.
		/// </summary>
		public float GetValue(int level)
        {
			return (bas + level * lin) * Mathf.Pow(1 + exp, level);
        }
    }

	private static GameInfo instance = null;
	public static GameInfo Instance { get { return instance; } }

	[Header("Definitions")]

	public OfferSlot[] offerSlots;

	public float laneWidth;


	public int trackWindowDuration;
	public ProgressValue playerXPLevels;
	public ResourceAmount[] playerLevelupReward;
	public int[] raceRewardCoins;
	public int[] raceRewardXP;
	public int maxDailyRaceCoins;

	public QuestManager questManager;
	/// <summary>
	/// Reads the instance field, so it fails if called before Awake has set it.
	/// </summary>
	public static QuestManager QuestManager { get { return instance.questManager; } }


	public Resource[] resourceDefinitions;
	public int maxSpecialDailyOffers;
	public Offer[] dailyOffers;
	public IapItem[] offerIapItems;
	public IapItem[] shopIapItems;

	public CarBlueprint[] blueprints;
	public CarBlueprint GetBlueprint(string id)
    {
		// Null if no blueprint has this id.
		return blueprints.FirstOrDefault(blueprint => blueprint.id == id);
    }

	public void OnBeforeSerialize()
	{

	}

	public void OnAfterDeserialize()
	{
	}

	

	private Resource coinResource;
	private Resource xpResource;
	private Resource rankResource;

	// Use this for initialization
	void Awake()
	{
		instance = this;
		coinResource = GetResourceDefinition("Coins");
		xpResource = GetResourceDefinition("XP");
		rankResource = GetResourceDefinition("Rank");

		questManager.Init();
	}

	void Start()
    {
        
    }

	public ResourceAmount[] GetRaceRewards(int position)
    {
		List<ResourceAmount> rewards = new List<ResourceAmount>();
		// Rank is always the first entry, with amount 0.
		rewards.Add(ResourceAmount.Create(rankResource, 0));
		// A position beyond a table's length gets no reward of that kind, so positions past both
		// tables get only the rank entry.
		if (raceRewardCoins.Length > position)
        {
			// Caps coins at what is left of today's allowance: max 100, already earned 80 and
			// table value 50 gives 20; zero or less adds no coin entry.
			int rewardCoins = Mathf.Min(maxDailyRaceCoins - PlayerInfo.Instance.CurrentDayRaceCoins, raceRewardCoins[position]);
			if (rewardCoins > 0)
				rewards.Add(ResourceAmount.Create(coinResource, rewardCoins));
        }
		if (raceRewardXP.Length > position)
			rewards.Add(ResourceAmount.Create(xpResource, raceRewardXP[position]));
		return rewards.ToArray();
    }


	public Resource GetResourceDefinition(string name)
    {
		foreach (Resource resource in resourceDefinitions)
			if (resource.name == name)
				return resource;
		return null;
    }

	public Offer[] GenerateDailyOffers()
    {
		int numSpecialGenerated = 0;
		List<Offer> offers = new List<Offer>();
		foreach (var offerSlot in offerSlots)
        {
			// An offer with a non-empty tagLine counts as special; once the count reaches the
			// limit, later slots only see offers without one.
			bool allowSpecial = numSpecialGenerated < maxSpecialDailyOffers;
			// Passing the offers already chosen keeps one offer from filling two slots; a null
			// pick leaves the slot empty.
			var newOffer = Offer.PickRandom(GetDailyOffersByGroup(offerSlot.groups, offers, allowSpecial));
			if(newOffer != null)
            {
				offers.Add(newOffer);
				if (newOffer.tagLine.Length > 0)
					numSpecialGenerated++;
			}
			
        }
		offers.Sort((a, b) => { return a.group.CompareTo(b.group); });
		return offers.ToArray();

	}

	public Offer GetDailyOfferDefinition(string name)
    {
		foreach (Offer offer in dailyOffers)
			if (offer.name == name)
				return offer;
		return null;
    }

	public Offer[] GetDailyOffersByGroup(Offer.OfferGroup[] groups, List<Offer> ignoreList, bool allowSpecial)
	{
		List<Offer> matches = new List<Offer>();
		if (groups.Length > 0)
		{
			foreach(Offer offer in dailyOffers)
				foreach (Offer.OfferGroup group in groups)
				{

					// If a group is listed twice, a matching offer is added twice, which weights
					// the pick toward it.
					if (offer.group == group)
					{
						if (ignoreList == null || !ignoreList.Contains(offer))
						{
							if(offer.tagLine.Length == 0 || allowSpecial)
								matches.Add(offer);
						}
					}
				}
		}
		
		return matches.ToArray();
	} 

	public IapItem GetIapItem(string iapId)
    {
		// Shop items are searched first, so they win over an offer item with the same id.
		foreach(IapItem item in shopIapItems)
        {
			if (item.iapId == iapId)
				return item;
        }
		foreach (IapItem item in offerIapItems)
		{
			if (item.iapId == iapId)
				return item;
		}
		Debug.LogError("IapItem not found: " + iapId);
		return null;
    }
}
