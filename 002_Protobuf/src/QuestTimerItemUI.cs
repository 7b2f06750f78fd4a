/*
 * Shows a countdown to the next quest refill, and every frame after the target time asks the quest
 * manager to add quests. The quest list UI then sets a new timestamp or removes this row.
 */
using System;
using TMPro;
using UnityEngine;

public class QuestTimerItemUI : MonoBehaviour
{
    public int timestamp;
    public TextMeshProUGUI timerText;

    private int timerTextSeconds;

    private void Update()
    {
        UpdateTime();

        if (Network.Time >= timestamp)
            GameInfo.QuestManager.AddNewQuests();
    }

    private void UpdateTime()
    {
        int seconds = Math.Max(timestamp - Network.Time, 0);
        // The text is rebuilt only when the whole-second value changes.
        if (timerTextSeconds == seconds)
            return;
        timerTextSeconds = seconds;

        TimeSpan ts = TimeSpan.FromSeconds(seconds);
        if (ts.TotalHours >= 1)
        {
            // Example: 5400 s shows "1h 30 min", and 90 s falls through to "1 min 30 s".
            timerText.text = $"Next in: {(int)ts.TotalHours}h {ts.Minutes} min";
        }
        else if (ts.Minutes > 0)
        {
            timerText.text = $"Next in: {ts.Minutes} min {ts.Seconds} s";
        }
        else
        {
            timerText.text = $"Next in: {ts.Seconds} s";
        }
    }

    public void OnClickDebugButton()
    {
        if (Debug.isDebugBuild)
            timestamp = GameInfo.QuestManager.nextQuestTimestamp = Network.Time + 5;
    }
}
