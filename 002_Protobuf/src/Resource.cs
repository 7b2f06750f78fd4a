using UnityEngine;

/// <summary>
/// A kind of resource the player can own (coins, XP, rank, parts); its name is the id used in saves.
/// </summary>
[CreateAssetMenu(menuName = "Game/Resource")]
public class Resource : ScriptableObject
{
    public enum ResourceType
    {
        XP,
        RANK,
        COINS,
        PART
    }

    public ResourceType type;
    public Sprite icon;
    public GameObject rewardItem;
    public GameObject raceRewardItem;
    public GameObject particles;
    public Texture particleTexture;
}
