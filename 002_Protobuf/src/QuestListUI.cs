/*
 * Keeps a panel of quest rows in step with the quest manager's active list. Each change
 * notification runs a coroutine with four steps. It first adds and animates rows for new statuses,
 * then animates out rows whose status is no longer active, and then rebuilds the layout. Last, it
 * shows a countdown row while free slots remain, or removes it when the list is full.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

public class QuestListUI : MonoBehaviour
{
    public QuestItemUI prefab;
    public QuestTimerItemUI timerPrefab;

    public GameObject panel;

    private void Start()
    {
        GameInfo.QuestManager.activeQuestsChanged.AddListener(QuestsChanged);
        // Called once directly so rows exist for quests that are already active at start.
        QuestsChanged();
    }

    private void OnDestroy()
    {
        GameInfo.QuestManager.activeQuestsChanged.RemoveListener(QuestsChanged);
    }

    private void QuestsChanged()
    {
        StartCoroutine(AnimateQuestsChanged());
    }

    private IEnumerator AnimateQuestsChanged()
    {
        yield return SpawnQuests();

        var questItems = panel.GetComponentsInChildren<QuestItemUI>();
        foreach (var item in questItems)
        {
            bool keep = GameInfo.QuestManager.activeQuests.Contains(item.Quest);

            if (!keep)
                yield return Animate.RemoveFromList(item.transform);
        }

        // Recomputes the panel layout right after removals instead of waiting for the next layout
        // pass.
        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(panel.transform as RectTransform);

        if (GameInfo.QuestManager.activeQuests.Count < GameInfo.QuestManager.maxQuests)
        {
            var timer = panel.GetComponentInChildren<QuestTimerItemUI>();
            if (timer == null)
                timer = Instantiate(timerPrefab, panel.transform);
            // Points the countdown at the manager's next refill time; the timer row itself
            // triggers the refill once that time passes.
            timer.timestamp = GameInfo.QuestManager.nextQuestTimestamp;
        }
        else
        {
            var timers = panel.GetComponentsInChildren<QuestTimerItemUI>();
            foreach (var timer in timers)
                Destroy(timer.gameObject);
        }
    }

    private IEnumerator SpawnQuests()
    {
        var questItems = panel.GetComponentsInChildren<QuestItemUI>();
        foreach (var quest in GameInfo.QuestManager.activeQuests)
        {
            // Rows are matched to statuses by reference, so each active status gets at most one
            // row.
            bool exists = System.Array.Find(questItems, item => item.Quest == quest) != null;

            if (exists)
                continue;

            QuestItemUI instance = Instantiate(prefab, panel.transform);
            instance.Quest = quest;

            // Moves the timer row back to the end, below the newly added quest.
            var timer = panel.GetComponentInChildren<QuestTimerItemUI>();
            if (timer != null)
                timer.transform.SetAsLastSibling();

            yield return Animate.AddToList(instance.transform);
        }

        yield return null;
    }
}
