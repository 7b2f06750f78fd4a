/*
 * Cheat and reset actions for debug buttons; each changes PlayerInfo or the quest manager and then
 * calls the matching MainMenu or VehicleView refresh.
 */
using UnityEngine;
using UnityEngine.UI;

public class DebugMenu : MonoBehaviour {
    public MainMenu mainMenu;
    public VehicleView vehicleView;
    public GameObject dailyOffersRoot;

    public void ResetDailyOffers() {
        PlayerInfo.Instance.RefreshDailyOffers();
        mainMenu.RefreshDailyOffers();
    }

    public void CheatXP() {
        PlayerInfo.Instance.AddResource(new ResourceAmount() {
            Definition = GameInfo.Instance.GetResourceDefinition("XP"), Amount = 50
        });
        // The level label is redrawn only when the added 50 XP causes a level-up.
        if (PlayerInfo.Instance.CheckPlayerLevelUp()) {
            mainMenu.UpdatePlayerLevel();
        }
    }

    public void CheatResources() {
        PlayerInfo.Instance.AddResource(new ResourceAmount() {
            Definition = GameInfo.Instance.GetResourceDefinition("Coins"), Amount = 10000
        });
        PlayerInfo.Instance.AddResource(new ResourceAmount() {
            Definition = GameInfo.Instance.GetResourceDefinition("Parts"), Amount = 1000
        });
        PlayerInfo.Instance.AddResource(new ResourceAmount() {
            Definition = GameInfo.Instance.GetResourceDefinition("Rank"), Amount = 13
        });
    }

    public void ResetProgress()
    {
        PlayerInfo.Instance.ResetProgress();
        vehicleView.UpdateVehicle();
        mainMenu.UpdatePlayerLevel();
        mainMenu.RefreshDailyOffers();
    }

    public void ResetQuests()
    {
        // Below the quest limit the active list is refilled; at or above it the current quests are
        // completed instead.
        if (GameInfo.QuestManager.activeQuests.Count < GameInfo.QuestManager.maxQuests)
        {
            GameInfo.QuestManager.ForceRefillQuests();
        }
        else
        {
            GameInfo.QuestManager.CheatCompleteQuests();
        }
    }

}
