/*
 * Displays one active quest as a list row, with its description, reward items, a progress bar with
 * a count text, and a claim state. Assigning Quest rebinds the row to that status's completion
 * event and refreshes it. UpdateState then picks between two views: the in-progress view animates
 * the fill, and the completed view pulses the claim button until the row is disabled or destroyed.
 * Clicking claim plays effects and hands the status to the quest manager.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class QuestItemUI : MonoBehaviour
{
    public GameObject completedRoot;
    public GameObject inProgressRoot;
    public GameObject rewards;

    public Image progress;

    public Button claimButton;

    private QuestStatus quest;
    private bool initialAnimation = true;

    public QuestStatus Quest
    {
        get => quest;
        set
        {
            // Unsubscribe from the previous status so a reused row no longer reacts to its
            // completion.
            if (quest != null)
                quest.QuestCompleted.RemoveListener(UpdateState);

            quest = value;
            // The first fill after a rebind jumps straight to its value instead of animating.
            initialAnimation = true;

            GetComponentInChildren<TMPro.TextMeshProUGUI>().text = quest.Quest.description;
            foreach (var reward in quest.Quest.Rewards)
                reward.CreateRewardItem(rewards.transform);

            quest.QuestCompleted.AddListener(UpdateState);
            UpdateState();
        }
    }

    private void Awake()
    {
        claimButton.onClick.AddListener(() =>
        {
            if (quest != null)
            {
                UISfx.PlayClaimReward();
                foreach (var reward in quest.Quest.Rewards)
                    ResourceParticles.CreateObject(claimButton.transform.position, reward);
                GameInfo.QuestManager.ClaimQuest(quest);
            }
        });
    }

    private void OnEnable()
    {
        UpdateState();
    }

    private void OnDestroy()
    {
        if (quest != null)
            quest.QuestCompleted.RemoveListener(UpdateState);
    }

    private void UpdateState()
    {
        // Coroutines cannot start on an inactive object, so the update is skipped; OnEnable runs
        // it again once the row becomes active.
        if (!gameObject.activeInHierarchy)
            return;

        if (quest == null || !quest.Completed)
        {
            completedRoot.SetActive(false);
            inProgressRoot.SetActive(true);

            if (quest != null)
                StartCoroutine(AnimateProgress());
        }
        else
        {
            // The completion sequence starts only once, because afterwards completedRoot is active
            // and later calls do nothing.
            if (!completedRoot.activeSelf)
                StartCoroutine(AnimateCompleted());
        }
    }

    private IEnumerator AnimateProgress()
    {
        int progressSteps = quest.Progress;
        int progressMaxSteps = quest.ProgressStepsRequired;

        inProgressRoot.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = $"{progressSteps}/{progressMaxSteps}";

        // Example: 2 of 5 steps gives a fill of 0.4.
        float fill = (float) progressSteps / (float) progressMaxSteps;
        if (initialAnimation)
        {
            progress.fillAmount = fill;
        }
        else
        {
            yield return Animate.ImageFill(progress, fill, 0.5f);
        }

        initialAnimation = false;
    }

    private IEnumerator AnimateCompleted()
    {
        // Shows the final count before switching to the completed view.
        yield return AnimateProgress();

        completedRoot.SetActive(true);
        inProgressRoot.SetActive(false);

        Vector3 scale = claimButton.transform.localScale;

        float t0 = Time.time;
        while (true)
        {
            float time = (Time.time - t0) * 6.28f;

            // Multiplying time by 6.28 gives one sine period per second. Only the positive half is
            // used, so the button swells by up to 10% for half a second and then rests at its
            // original scale for half a second.
            claimButton.transform.localScale = scale * (1f + Mathf.Max(Mathf.Sin(time), 0f) * 0.1f);

            yield return null;
        }
    }
}
