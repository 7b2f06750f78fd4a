/*
 * Lane-change input: a press sends LANE_CHANGE to the local car only during the RACE state, and
 * first-time players get a bouncing tutorial arrow that closes after three presses.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class LaneButton : MonoBehaviour, IPointerDownHandler {
    public GameObject laneTutorial;
    public GameObject laneTutorialArrow;

    private RacingGameMode racingGame;

    private int touchCount;

    private void Start() {
        racingGame = GameObject.Find("GameMode")?.GetComponent<RacingGameMode>();
    }


    private void OnEnable() {
        if (PlayerInfo.Instance.TutorialStatus == 0) {
            Analytics.Instance.TutorialStarted("laneButton");
            laneTutorial.SetActive(true);
            StartCoroutine(Animate.Bounce(laneTutorialArrow, 0.2f * laneTutorialArrow.transform.up, 8.0f));
        }

    }

    public void OnPointerDown(PointerEventData eventData) {
        // Looked up on each press, so a player spawned after enable is still found.
        CarController3D player = Network.Scene.LocalPlayer?.GetComponent<CarController3D>();
        if (player != null) {
            // Outside RACE the press sends no control but still counts toward closing the
            // tutorial.
            if(racingGame.GetGameState() == RacingGameMode.State.RACE)
                player.SetControl((uint) InputFlags.LANE_CHANGE, true);

            if (laneTutorial.activeSelf) {
                touchCount++;
                if (touchCount > 2) {
                    laneTutorial.SetActive(false);
                    PlayerInfo.Instance.TutorialStatus = 1;
                    Analytics.Instance.TutorialComplete("laneButton");
                }
            }
        }
    }
}
