/*
 * Defines quest assets and the data they carry. A quest holds success and fail conditions, each
 * tied to a ScriptableEvent and a required event count. Rewards falls back to the quest manager's
 * per-difficulty table when the asset has no rewards of its own.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

[Serializable]
public class QuestDifficultyRewards
{
    public Quest.Difficulty difficulty;
    public ResourceAmount[] rewards;
}

[Serializable]
public class QuestCondition
{
    public ScriptableEvent Event;
    public int RequiredEventCount = 1;
    public bool CountsAsProgress = true;
}

[CreateAssetMenu(menuName = "Game/Quest")]
public class Quest : ScriptableObject
{
    public enum Difficulty
    {
        Easy,
        Medimum,
        Hard,
        VeryHard
    }

    public string id;

    public string description;

    public Difficulty difficulty;

    public QuestCondition[] successConditions;
    
    public QuestCondition[] failConditions;
    
    [SerializeField] 
    private ResourceAmount[] rewards;

    public ResourceAmount[] Rewards => (rewards == null || rewards.Length == 0) ? GameInfo.Instance.questManager.GetRewardsForDifficulty(difficulty) : rewards;

    public bool includeInQuestPool = true;

    private void OnEnable()
    {
        // A null or empty id is replaced with a new GUID string when the asset is enabled, giving
        // QuestManager.GetQuest a key to match.
        if (id == null || id.Length == 0)
            id = Guid.NewGuid().ToString();
    }
}
