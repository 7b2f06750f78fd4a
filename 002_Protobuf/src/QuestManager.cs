/*
 * Tracks quest progress at runtime and manages the set of active quests. QuestStatus binds to a
 * Quest asset by subscribing a handler to each condition's event. Success events add to
 * per-condition counters and complete the quest once all of them reach their required counts,
 * while a fail condition reaching its count resets all counters. QuestManager fills free slots
 * first from forced quest ids and then, on a timer, with random picks from the pool. Claiming a
 * status removes it, grants its rewards and notifies listeners through activeQuestsChanged;
 * statuses are saved and restored as an id plus counter lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using Random = UnityEngine.Random;

public class QuestStatus
{
    private Quest quest;
    public bool Completed;

    private int[] successConditions;
    private int[] failConditions;

    public UnityEvent QuestCompleted = new UnityEvent();

    /// <summary>
    /// Maps each condition to its subscribed handler so the handler can be removed when Quest
    /// changes. Because it is keyed by condition object, a condition listed twice across the
    /// success and fail arrays makes Add throw.
    /// </summary>
    private Dictionary<QuestCondition, UnityAction<int>> eventHandlers = new Dictionary<QuestCondition, UnityAction<int>>();

    public Quest Quest
    {
        get => quest;
        set
        {
            // clear eventHandlers
            foreach (var handler in eventHandlers)
                handler.Key.Event.Event.RemoveListener(handler.Value);
            eventHandlers.Clear();

            quest = value;

            if (quest != null)
            {
                // Gives fresh zeroed counters sized to the new quest's condition arrays.
                ResetProgress();

                // register new event handlers
                for (int i = 0; i < quest.successConditions.Length; ++i)
                {
                    // Copies the loop index so each closure reports its own condition rather than
                    // the final value of i.
                    int index = i;
                    UnityAction<int> handler = count => OnQuestConditionSuccess(index, count);
                    quest.successConditions[i].Event.Event.AddListener(handler);
                    eventHandlers.Add(quest.successConditions[i], handler);
                }

                for (int i = 0; i < quest.failConditions.Length; ++i)
                {
                    int index = i;
                    UnityAction<int> handler = count => OnQuestConditionFail(index, count);
                    quest.failConditions[i].Event.Event.AddListener(handler);
                    eventHandlers.Add(quest.failConditions[i], handler);
                }
            }
        }
    }

    ~QuestStatus()
    {
        foreach (var handler in eventHandlers)
            handler.Key.Event.Event.RemoveListener(handler.Value);
        eventHandlers.Clear();
    }

    private void OnQuestConditionSuccess(int index, int count)
    {
        // Events that arrive after completion are ignored, so the counters keep their completing
        // values.
        if (Completed)
            return;

        successConditions[index] += count;

        CheckSuccess();
    }

    private void OnQuestConditionFail(int index, int count)
    {
        if (Completed)
            return;

        failConditions[index] += count;

        // Example: a fail condition with RequiredEventCount 1 resets every success and fail
        // counter on its first event, and progress starts over from zero.
        if (failConditions[index] >= quest.failConditions[index].RequiredEventCount)
            ResetProgress();
    }

    private void ResetProgress()
    {
        Completed = false;

        if (quest != null)
        {
            successConditions = new int[quest.successConditions.Length];
            failConditions = new int[quest.failConditions.Length];
        }
    }

    private void CheckSuccess()
    {
        for (int i = 0; i < successConditions.Length; ++i)
        {
            // Every condition must reach its count, including ones that do not count as progress.
            // With no success conditions the loop passes and the quest completes whenever this
            // runs.
            if (successConditions[i] < quest.successConditions[i].RequiredEventCount)
                return;
        }

        Completed = true;

        QuestCompleted.Invoke();
    }

    public int Progress
    {
        get
        {
            // Example: counted conditions that require 3 and 2 give 5 required steps, and counters
            // of 3 and 1 give progress 4. Counters are not capped, so this sum can exceed
            // ProgressStepsRequired.
            int progress = 0;
            for (int i = 0; i < quest.successConditions.Length; ++i)
            {
                if (quest.successConditions[i].CountsAsProgress)
                    progress += successConditions[i];
            }
            return progress;
        }
    }

    public int ProgressStepsRequired
    {
        get
        {
            int steps = 0;
            foreach (var condition in quest.successConditions)
            {
                if (condition.CountsAsProgress)
                    steps += condition.RequiredEventCount;
            }
            return steps;
        }
    }

    public QuestData ToSaveData()
    {
        QuestData data = new QuestData();

        data.Id = quest.id;
        // Counters are stored in condition order; FromSaveData depends on the same order and
        // length.
        data.SuccessConditions.AddRange(successConditions);
        data.FailConditions.AddRange(failConditions);

        return data;
    }

    public static QuestStatus FromSaveData(QuestData data)
    {
        Quest quest = GameInfo.QuestManager.GetQuest(data.Id);
        if (quest == null)
            return null; // Quest may have been removed, in which case it cannot be restored

        // Sanity check
        // The conditions count can change if quest definition has been modified
        if (data.SuccessConditions.Count != quest.successConditions.Length)
            return null;
        if (data.FailConditions.Count != quest.failConditions.Length)
            return null;

        QuestStatus instance = new QuestStatus();
        // Setting Quest subscribes handlers and zeroes the counters, so the saved counters must be
        // assigned after it.
        instance.Quest = quest;
        instance.successConditions = data.SuccessConditions.ToArray();
        instance.failConditions = data.FailConditions.ToArray();
        // Re-derives Completed from the restored counters; QuestCompleted fires before any
        // listener can be attached to this new instance.
        instance.CheckSuccess();
        return instance;
    }
}

[Serializable]
public class QuestManager : ISerializationCallbackReceiver
{
    public Quest[] quests;

    public Quest[] tutorialQuests;

    public List<Quest> questPool;

    public int maxQuests = 3;

    public int questTimer = 8 * 3600; // Quest refill timer in seconds

    [HideInInspector] public List<QuestStatus> activeQuests = new List<QuestStatus>();

    [HideInInspector] public int nextQuestTimestamp;

    [HideInInspector] public UnityEvent activeQuestsChanged;

    [HideInInspector] public List<string> forcedQuests;

    public QuestDifficultyRewards[] rewardsForDifficulty;

    public ResourceAmount[] GetRewardsForDifficulty(Quest.Difficulty difficulty)
    {
        // First throws if no entry matches the difficulty; when several match, the earliest one
        // wins.
        return rewardsForDifficulty.First(x => x.difficulty == difficulty).rewards;
    }

    public void OnBeforeSerialize() { }
    public void OnAfterDeserialize() { }

    public void Init()
    {
        // Forced quests start as the tutorial quest ids in array order; ClaimQuest removes each id
        // once its quest is claimed.
        forcedQuests = tutorialQuests.Select(x => x.id).ToList();
    }

    public void ForceRefillQuests()
    {
        // Moving the timestamp to now makes the timed branch of AddNewQuests add at least one
        // quest when a slot is free.
        nextQuestTimestamp = Network.Time;
        AddNewQuests();
    }

    public void CheatCompleteQuests()
    {
        foreach (var quest in activeQuests)
        {
            quest.Completed = true;
            quest.QuestCompleted.Invoke();
        }
    }

    public void AddNewQuests()
    {
        bool questListChanged = false;

        // Add forced quests first
        // We do not use a for loop here, since this function can be called before
        // quests are exhausted.
        // Make sure to call this function when quest completes when refactoring.
        int i = 0;
        while ((i < forcedQuests.Count) && (activeQuests.Count < maxQuests))
        {
            // i advances before the checks, so ids that are missing or already active are skipped.
            // The loop ends when the ids run out or the slots fill.
            Quest quest = GetQuest(forcedQuests[i++]);

            if (quest == null)
                continue;
            
            // Do not add duplicates
            if (activeQuests.FindIndex(x => x.Quest == quest) >= 0)
                continue;

            activeQuests.Add(new QuestStatus() { Quest = quest });
            questListChanged = true;
        }
        
        // Add regular quests if timestamp passed
        if (Network.Time >= nextQuestTimestamp)
        {
            // One quest for the lapsed timestamp and one more per whole questTimer since, capped by
            // free slots.
            int n = Math.Min(1 + (Network.Time - nextQuestTimestamp) / questTimer, maxQuests - activeQuests.Count);

            // Example: with questTimer 28800, 60000 s past the timestamp and one of 3 slots used,
            // 1 + 60000/28800 = 3, capped to the 2 free slots. n is 0 or less when the slots are
            // full.
            if (n > 0)
            {
                // Removes quests that are already active from a copy of the pool to avoid repeats,
                // but stops once a single entry is left.
                var pool = new List<Quest>(questPool);
                foreach (var quest in activeQuests)
                {
                    if (pool.Count <= 1)
                        break;
                    pool.Remove(quest.Quest);
                }

                Debug.Log("Adding " + n + " new quests");

                for (int j = 0; j < n; ++j)
                {
                    int index = UnityEngine.Random.Range(0, pool.Count);
                    var newQuestData = pool[index];
                    // The last remaining entry is kept, so when the pool runs short the same quest
                    // can be added more than once.
                    if (pool.Count > 1)
                        pool.RemoveAt(index);

                    var newQuest = new QuestStatus();
                    newQuest.Quest = newQuestData;
                    activeQuests.Add(newQuest);
                }
            }
            
            // Restarts the countdown only when it has lapsed and slots remain. With all slots full
            // the old timestamp stays, and ClaimQuest restarts it on the next claim.
            if (nextQuestTimestamp <= Network.Time && activeQuests.Count < maxQuests)
                nextQuestTimestamp = Network.Time + questTimer;

            // Set even when no quest was added, so the list UI refreshes its timer row.
            questListChanged = true;
        }

        if (questListChanged)
            activeQuestsChanged.Invoke();
    }

    public void ClaimQuest(QuestStatus quest)
    {
        if (activeQuests.Contains(quest))
        {
            activeQuests.Remove(quest);
            // Dropping the id keeps the forced-quest loop from offering this quest again.
            if (forcedQuests.Contains(quest.Quest.id))
                forcedQuests.Remove(quest.Quest.id);

            foreach (var reward in quest.Quest.Rewards)
                PlayerInfo.Instance.AddResource(reward);

            if (nextQuestTimestamp < Network.Time && activeQuests.Count < maxQuests)
                nextQuestTimestamp = Network.Time + questTimer;

            activeQuestsChanged.Invoke();
        }
    }

    public Quest GetQuest(string id)
    {
        // Linear search by id. It returns null when nothing in quests matches, which FromSaveData
        // treats as a removed quest.
        foreach (var quest in quests)
        {
            if (quest.id == id)
                return quest;
        }

        return null;
    }
}
