/*
 * Shows the post-race reward screen: it reads the rewards for a finishing position, credits them
 * to the player and animates the XP bar, reward tiles, rank counter and resource particles. Awake
 * caches the scene objects and shows the player's pre-race XP and level, so it must run before
 * InitRewards, the entry point, which starts DoInitRewards. XP rewards only move the bar and may
 * schedule LevelUp, while every other reward gets a tile under rewardsRoot. Rank tiles depend on
 * the game mode's rank result, which may arrive after the screen opens, so they are filled either
 * at once or from its rankUpdated event.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using TMPro;

public class RaceRewardScreen : MonoBehaviour
{
    /// <summary>
    /// Parent under which a tile is created for each non-XP reward.
    /// </summary>
    public RectTransform rewardsRoot;

    private RacingGameMode racingGame;
    private List<GameObject> rewardObjects = new List<GameObject>();
    private Image xpBar;
    private TextMeshProUGUI playerLevelText;
    private GameObject levelUpText;
    private GameObject nextButton;
    private GameObject resourceHeader;

    const string rewardTextFormat = "n0";

    void Awake()
    {
        // Awake needs an object named GameMode carrying a RacingGameMode, because its Canvas
        // children are looked up on the next lines.
        racingGame = GameObject.Find("GameMode")?.GetComponent<RacingGameMode>();
        nextButton = racingGame.transform.Find("Canvas/NextButton").gameObject;
        resourceHeader = racingGame.transform.Find("Canvas/Header").gameObject;
        xpBar = transform.Find("PlayerXP/XPBar").GetComponent<Image>();
        // The bar and label show the state before this race's XP is added, so the animations in
        // DoInitRewards start from the pre-race values.
        xpBar.fillAmount = PlayerInfo.Instance.GetPlayerLevelProgress();
        playerLevelText = transform.Find("PlayerXP/PlayerLevel").GetComponent<TextMeshProUGUI>();
        playerLevelText.text = "LEVEL " + PlayerInfo.Instance.PlayerDisplayLevel;
        levelUpText = transform.Find("PlayerXP/LevelUp").gameObject;
    }

    public void InitRewards(int finishPosition)
    {
        resourceHeader.SetActive(true);
        StartCoroutine(DoInitRewards(finishPosition));
    }

    private IEnumerator DoInitRewards(int finishPosition)
    {
        // HACK: Wait for the coin header to come in front of all other menu elements,
        // but this leads to popping in rewards, so the header is deactivated until then.
        yield return new WaitForSeconds(0.1f);

        // One ResourceAmount per reward for this finishPosition; the loop below treats XP, rank,
        // coins and the remaining types differently.
        var rewards = GameInfo.Instance.GetRaceRewards(finishPosition);

        foreach (var r in rewards)
        {
            if (r.Definition.type == Resource.ResourceType.XP)
            {
                // Add XP, update XP bar and check for level up
                PlayerInfo.Instance.AddResource(r);
                StartCoroutine(Animate.ImageFill(xpBar, PlayerInfo.Instance.GetPlayerLevelProgress(),
                    1f, false));
                // Checked after AddResource so the new XP counts toward the level; the level-up
                // sequence starts 1.2 seconds later.
                if (PlayerInfo.Instance.CheckPlayerLevelUp())
                {
                    StartCoroutine(LevelUp(1.2f));
                }
            }
            else
            {
                // These resources will be added manually
                var rewardItem = r.CreateRaceRewardItem(rewardsRoot.transform);
                var amountText = rewardItem.transform.Find("Text").GetComponent<TextMeshProUGUI>();

                if (r.Definition.type == Resource.ResourceType.RANK)
                {
                    // If the rank result has not arrived, the tile shows "..." and is filled when
                    // rankUpdated fires; the rank argument is ignored there because UpdateRank
                    // reads raceRankDiff.
                    if (racingGame.isRankUpdateReceived)
                    {
                        UpdateRank(rewardItem, amountText);
                    }
                    else
                    {
                        amountText.text = "...";
                        racingGame.rankUpdated += (int rank) => UpdateRank(rewardItem, amountText);
                    }
                }
                else
                {
                    amountText.text = r.Amount.ToString(rewardTextFormat);
                    // Add coins to PlayerInfo.CurrentDayRaceCoins before adding to total amount,
                    // because AddResource fires a resource change event.
                    if (r.Definition.type == Resource.ResourceType.COINS)
                    {
                        PlayerInfo.Instance.CurrentDayRaceCoins += r.Amount;
                    }
                    PlayerInfo.Instance.AddResource(r);
                    // Particles start 0.1 seconds later from the tile's position.
                    StartCoroutine(AddResourceParticles(rewardItem, r));
                }

                rewardObjects.Add(rewardItem);
            }
        }
    }

    private IEnumerator AddResourceParticles(GameObject source, ResourceAmount amount)
    {
        // Wait for a small amount of time to make sure the next button and rewards are in front of the other stuff.
        yield return new WaitForSeconds(0.1f);
        ResourceParticles.CreateObject(source.transform.position, amount);
    }

    /// <summary>
    /// Writes the rank change into the tile and, for a gain, animates the header rank counter up to
    /// the current rank. Example: Rank.Amount 120 and raceRankDiff 8 give startRank 112 and endRank
    /// 120, the header text is set to 112 and counts up, and particles are spawned for 8 / 2 = 4
    /// rank. A zero or negative change only updates the tile text.
    /// </summary>
    private void UpdateRank(GameObject rewardItem, TextMeshProUGUI rankText)
    {
        rankText.text = racingGame.raceRankDiff.ToString(rewardTextFormat);
        if (racingGame.raceRankDiff > 0)
        {
            // Rank.Amount is treated as already including this race's change, so subtracting the
            // diff gives the rank before the race.
            int startRank = PlayerInfo.Instance.Rank.Amount - racingGame.raceRankDiff;
            int endRank = PlayerInfo.Instance.Rank.Amount;
            // Integer division halves the particle amount, so a diff of 1 gives an amount of 0.
            var rankAmount = ResourceAmount.Create(GameInfo.Instance.GetResourceDefinition("Rank"),
                    (racingGame.raceRankDiff / 2));
            var rankResourceText = resourceHeader.transform.Find("Left/Panel/Rank/Text")
                .GetComponent<TextMeshProUGUI>();
            rankResourceText.text = startRank.ToString(rewardTextFormat);
            // Calling ResourceAmountChanged directly drives the counter animation; because this is
            // an increase, it waits one second before counting while the header is active.
            rankResourceText.GetComponent<ResourceAmountText>()
                .ResourceAmountChanged(startRank, endRank);

            // Add rank particles.
            StartCoroutine(AddResourceParticles(rewardItem, rankAmount));
        }
    }

    /// <summary>
    /// After startDelay, grants each level-up reward with its own tile and particles, pops in the
    /// level-up text, refreshes the level label and refills the XP bar from empty.
    /// </summary>
    public IEnumerator LevelUp(float startDelay)
    {
        yield return new WaitForSeconds(startDelay);

        var levelUpRewardRoot = levelUpText.transform.Find("Rewards");
        foreach (var reward in GameInfo.Instance.playerLevelupReward)
        {
            var rewardItem = reward.CreateRaceRewardItem(levelUpRewardRoot);
            var amountText = rewardItem.transform.Find("Text").GetComponent<TextMeshProUGUI>();
            amountText.text = reward.Amount.ToString(rewardTextFormat);
            PlayerInfo.Instance.AddResource(reward);
            ResourceParticles.CreateObject(rewardItem.transform.position, reward);
        }

        // The text starts ten times enlarged before it is shown and is then passed to ScaleBy with
        // 0.1, and 10 × 0.1 = 1.
        levelUpText.transform.localScale *= 10f;
        levelUpText.SetActive(true);
        StartCoroutine(Animate.ScaleBy(levelUpText, 0.1f, 0.25f, false));
        playerLevelText.text = "LEVEL " + PlayerInfo.Instance.PlayerDisplayLevel;

        // Update xpBar
        xpBar.fillAmount = 0f;
        StartCoroutine(Animate.ImageFill(xpBar, PlayerInfo.Instance.GetPlayerLevelProgress(), 1f, false));
    }

}
