using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.Protobuf;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

// Job 9: quests filled by QuestManager, moved by the race's ScriptableEvents, claimed, listed and saved.
public class QuestTests
{
    const string Panel = "MainMenu/Canvas/Content/Quests/Panel/";

    static QuestManager Manager()
    {
        TestGame.Start();
        if (GameObject.Find("MainMenu/Canvas") == null) GameState.LoadMainMenu();
        Assert.True(TestGame.RunUntil(() => GameObject.Find(Panel) != null, 10));
        return GameInfo.QuestManager;
    }

    static ScriptableEvent NewEvent()
    {
        var e = ScriptableObject.CreateInstance<ScriptableEvent>();
        e.Event = new ScriptableEvent.ScriptableUnityEvent();
        return e;
    }

    static QuestCondition Cond(ScriptableEvent e, int count, bool progress = true) =>
        new QuestCondition { Event = e, RequiredEventCount = count, CountsAsProgress = progress };

    static Quest NewQuest(Quest.Difficulty difficulty, QuestCondition[] success, params QuestCondition[] fail)
    {
        var q = ScriptableObject.CreateInstance<Quest>();
        q.difficulty = difficulty; q.successConditions = success; q.failConditions = fail;
        return q;
    }

    static int Amount(string resource) => PlayerInfo.Instance.GetResource(GameInfo.Instance.GetResourceDefinition(resource)).Amount;
    static (string, int)[] Amounts(ResourceAmount[] rewards) => rewards.Select(r => (r.Definition.name, r.Amount)).ToArray();

    [Fact]
    public void MenuListsTheForcedQuest_RaceEventCompletesIt_ClaimPaysAndFreesTheSlot()
    {
        var qm = Manager();
        var quest = qm.GetQuest("tutorial_race");
        qm.activeQuests.Clear();
        qm.forcedQuests = new List<string> { quest.id };
        qm.nextQuestTimestamp = Network.Time + 3600;
        qm.AddNewQuests();
        QuestItemUI Item() => Object.FindObjectsOfType<QuestItemUI>().FirstOrDefault(i => i.Quest?.Quest == quest);
        string Text(string path) => GameObject.Find(Panel + path)?.GetComponent<TMPro.TMP_Text>().text;
        Assert.True(TestGame.RunUntil(() => Object.FindObjectsOfType<QuestItemUI>().Length == 1 && Item() != null
            && Text("QuestItem(Clone)/Description") == "Finish a race" && Text("QuestItem(Clone)/InProgress/Progress") == "0/1"
            && Text("QuestTimer(Clone)/Text")?.StartsWith("Next in: ") == true, 10));

        quest.successConditions[0].Event.Invoke();  // RaceFinished, as RacingGameMode raises it at the finish
        Assert.True(TestGame.RunUntil(() => Item().claimButton.gameObject.activeInHierarchy, 5));

        int coins = Amount("Coins");
        var claim = Item().claimButton;
        Program.Command("press " + Panel + "QuestItem(Clone)/Completed/ClaimButton");
        Assert.Equal(coins + 200, Amount("Coins"));  // GameInfo's Easy reward
        claim.onClick.Invoke();  // a second press while the item is still shown pays nothing more
        Assert.Equal(coins + 200, Amount("Coins"));
        Assert.Empty(qm.activeQuests);
        Assert.DoesNotContain(quest.id, qm.forcedQuests);
        Assert.True(TestGame.RunUntil(() => Item() == null, 5));
    }

    [Fact]
    public void SuccessConditionsCountEvents_AFailConditionResetsProgress_EventsAfterCompletionAreIgnored()
    {
        ScriptableEvent a = NewEvent(), b = NewEvent(), fail = NewEvent();
        var status = new QuestStatus { Quest = NewQuest(Quest.Difficulty.Easy, new[] { Cond(a, 3), Cond(b, 1, false) }, Cond(fail, 2)) };
        int completions = 0;
        status.QuestCompleted.AddListener(() => completions++);

        a.Invoke(2);
        fail.Invoke();
        Assert.Equal((2, 3, false), (status.Progress, status.ProgressStepsRequired, status.Completed));
        fail.Invoke();
        Assert.Equal(0, status.Progress);

        a.Invoke(3);
        Assert.False(status.Completed);  // b still gates it, though it is left out of the progress
        b.Invoke();
        Assert.Equal((3, true, 1), (status.Progress, status.Completed, completions));
        fail.Invoke(2);
        a.Invoke();
        Assert.Equal((3, true, 1), (status.Progress, status.Completed, completions));
    }

    [Fact]
    public void RewardsAreTheQuestsOwnOrGameInfosForItsDifficulty_ClaimAddsThemOnce()
    {
        var qm = Manager();
        var hard = NewQuest(Quest.Difficulty.Hard, new[] { Cond(NewEvent(), 1) });
        var own = NewQuest(Quest.Difficulty.Hard, new[] { Cond(NewEvent(), 1) });
        typeof(Quest).GetField("rewards", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .SetValue(own, new[] { ResourceAmount.Create(GameInfo.Instance.GetResourceDefinition("XP"), 7) });
        Assert.Equal(new[] { ("Coins", 800), ("Parts", 10) }, Amounts(hard.Rewards));
        Assert.Equal(new[] { ("Coins", 200) }, Amounts(NewQuest(Quest.Difficulty.Easy, new QuestCondition[0]).Rewards));
        Assert.Equal(new[] { ("XP", 7) }, Amounts(own.Rewards));

        var status = new QuestStatus { Quest = hard };
        qm.activeQuests.Add(status);
        int coins = Amount("Coins"), parts = Amount("Parts");
        qm.ClaimQuest(status);
        qm.ClaimQuest(status);  // no longer active: nothing more
        Assert.Equal((coins + 800, parts + 10), (Amount("Coins"), Amount("Parts")));
        Assert.DoesNotContain(status, qm.activeQuests);
    }

    [Fact]
    public void SaveDataKeepsCountsAndCompletion_UnknownIdOrChangedConditionsGiveNull()
    {
        var quest = Manager().GetQuest("finish_3_win_1");  // success RaceFinished 3, RaceWon 1; fail RaceInLastPlace 3
        var status = new QuestStatus { Quest = quest };
        quest.successConditions[0].Event.Invoke(2);
        quest.failConditions[0].Event.Invoke();

        var restored = QuestStatus.FromSaveData(QuestData.Parser.ParseFrom(status.ToSaveData().ToByteArray()));
        Assert.Equal((2, false), (restored.Progress, restored.Completed));
        quest.successConditions[0].Event.Invoke();
        quest.successConditions[1].Event.Invoke();
        Assert.True(restored.Completed);
        Assert.True(QuestStatus.FromSaveData(new QuestData { Id = quest.id, SuccessConditions = { 3, 1 }, FailConditions = { 0 } }).Completed);

        Assert.Null(QuestStatus.FromSaveData(new QuestData { Id = "no_such_quest" }));
        Assert.Null(QuestStatus.FromSaveData(new QuestData { Id = quest.id, SuccessConditions = { 3 }, FailConditions = { 0 } }));
    }

    [Fact]
    public void ProfileKeepsQuestsProgressForcedListAndTimerOverARestart_DroppingUnknownQuests()
    {
        TestGame.Start();
        string folder = TestGame.NewFolder(), file = Path.Combine(folder, "gamestatus.dat");
        var status = new GameStatus { NextQuestTimestamp = Network.Time + 3000, ForcedQuests = { "tutorial_boost" } };
        status.Quests.Add(new QuestData { Id = "tutorial_boost", SuccessConditions = { 2 } });
        status.Quests.Add(new QuestData { Id = "removed_quest", SuccessConditions = { 1 } });
        File.WriteAllBytes(file, status.ToByteArray());

        using (var game = new ExampleProcess($"--mode Local --server 127.0.0.1:{TestGame.Server.BackendPort} --data {folder}"))
        {
            game.Send("wait 3");
            game.Send("show");
            Assert.True(game.WaitFor(Panel + "QuestTimer(Clone)/Text: Next in: 49 min", 20), game.Output);
            Assert.Contains(Panel + "QuestItem(Clone)/Description: Use boost 3 times\n" + Panel + "QuestItem(Clone)/InProgress/Progress: 2/3", game.Output);
            Assert.Single(game.Output.Split('\n'), l => l.Contains("QuestItem(Clone)/Description"));
        }
        GameStatus saved;
        using (var stream = File.OpenRead(file))
            saved = GameStatus.Parser.ParseFrom(stream);
        Assert.Equal(status.NextQuestTimestamp, saved.NextQuestTimestamp);
        Assert.Equal(status.ForcedQuests, saved.ForcedQuests);
        Assert.Equal(status.Quests[0], saved.Quests.Single());
    }

    [Fact]
    public void RefillAddsForcedQuestsFirst_ThenOneRandomQuestPerLapsedTimer_CappedBySlots()
    {
        var pool = Enumerable.Range(0, 6).Select(_ => NewQuest(Quest.Difficulty.Easy, new[] { Cond(NewEvent(), 1) })).ToList();
        var tutorial = NewQuest(Quest.Difficulty.Easy, new[] { Cond(NewEvent(), 1) });
        var qm = new QuestManager
        {
            quests = pool.Append(tutorial).ToArray(), tutorialQuests = new[] { tutorial }, questPool = pool,
            maxQuests = 6, questTimer = 100, activeQuestsChanged = new UnityEvent(),
        };
        qm.Init();

        int now = Network.Time;
        qm.ForceRefillQuests();
        Assert.Equal(2, qm.activeQuests.Count);
        Assert.Same(tutorial, qm.activeQuests[0].Quest);
        Assert.InRange(qm.nextQuestTimestamp, now + 100, Network.Time + 100);  // the timer restarts
        qm.AddNewQuests();
        Assert.Equal(2, qm.activeQuests.Count);

        qm.nextQuestTimestamp = Network.Time - 250;  // lapsed, and two whole timers since: 3 of the 4 free slots
        qm.AddNewQuests();
        Assert.Equal(5, qm.activeQuests.Count);
        Assert.Equal(5, qm.activeQuests.Select(s => s.Quest).Distinct().Count());

        qm.nextQuestTimestamp = Network.Time - 1000;  // more lapsed timers than free slots
        qm.AddNewQuests();
        Assert.Equal(6, qm.activeQuests.Count);
    }
}
