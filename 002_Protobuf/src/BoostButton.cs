/*
 * Hold-to-boost input for the local car: pointer down and up switch the NITROUS control on and
 * off. Each frame the fill image follows the car's boost amount, and the perfect-start area is
 * tinted by whether a perfect start is currently possible. A game-state subscription hides that
 * area once the race begins, and first-time players get a bouncing tutorial arrow that closes
 * after three presses.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class BoostButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler {
    public GameObject boostTutorial;
    public GameObject boostTutorialArrow;
    public Image boostFill;
    public Image perfectStartArea;
    public Image perfectStartAreaTop;

    /// <summary>
    /// Set only in OnEnable; if the local player is absent then, presses and display do nothing
    /// until the component is enabled again.
    /// </summary>
    private CarController3D player;
    private Color perfectStartColor;
    private Color normalStartColor;
    private Color perfectStartColorTop;
    private Color normalStartColorTop;
    private int touchCount;

    public void Start() {
        // GameMode is found by name; without it the perfect-start area is never hidden by a state
        // change.
        RacingGameMode racingGame = GameObject.Find("GameMode")?.GetComponent<RacingGameMode>();
        if(racingGame)
            racingGame.stateChanged += OnGameStateChanged;
    }
    private void OnDestroy() {
        RacingGameMode racingGame = GameObject.Find("GameMode")?.GetComponent<RacingGameMode>();
        if(racingGame)
            racingGame.stateChanged -= OnGameStateChanged;
    }
    public void OnEnable() {
        player = Network.Scene.LocalPlayer?.GetComponent<CarController3D>();

        ColorUtility.TryParseHtmlString("#2FFF00", out perfectStartColor);
        ColorUtility.TryParseHtmlString("#26CF00", out normalStartColor);
        // The base area uses 0.3 alpha and the top strip 0.6, for both colours.
        perfectStartColor.a = 0.3f;
        normalStartColor.a = 0.3f;

        perfectStartColorTop = perfectStartColor;
        perfectStartColorTop.a = 0.6f;

        normalStartColorTop = normalStartColor;
        normalStartColorTop.a = 0.6f;

        if (PlayerInfo.Instance.TutorialStatus == 0) {
            boostTutorial.SetActive(true);
            StartCoroutine(Animate.Bounce(boostTutorialArrow, 0.2f * boostTutorialArrow.transform.up, 8.0f));
            Analytics.Instance.TutorialStarted("boostButton");
        }
    }
    public void OnPointerDown(PointerEventData eventData) {
        if (player != null) {
            player.SetControl((uint)InputFlags.NITROUS, true);
            if (boostTutorial.activeSelf) {
                touchCount++;
                // The third press while the tutorial shows closes it; TutorialStatus 1 also keeps
                // LaneButton's tutorial from opening on its next enable, since both test for 0.
                if (touchCount > 2) {
                    boostTutorial.SetActive(false);
                    PlayerInfo.Instance.TutorialStatus = 1;
                    Analytics.Instance.TutorialComplete("boostButton");
                }
            }
        }
    }
    public void OnPointerUp(PointerEventData eventData) {
        if (player != null) player.SetControl((uint)InputFlags.NITROUS, false);
    }
    private void Update() {
        if (player != null) {
            boostFill.fillAmount = player.BoostAmount;
            // Tinting stops once OnGameStateChanged deactivates the area at RACE.
            if (perfectStartArea.IsActive()) {
                if (player.IsPerfectStart()) {
                    perfectStartArea.color = perfectStartColor;
                    perfectStartAreaTop.color = perfectStartColorTop;
                } else {
                    perfectStartArea.color = normalStartColor;
                    perfectStartAreaTop.color = normalStartColorTop;
                }
            }
        }
    }

    private void OnGameStateChanged(RacingGameMode.State state) {
        if (state == RacingGameMode.State.RACE) {
            perfectStartArea.gameObject.SetActive(false);
            perfectStartAreaTop.gameObject.SetActive(false);
        }
    }
}
