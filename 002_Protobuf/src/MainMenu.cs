/*
 * Main menu controller. It builds the track list from build scenes by selected vehicle, and a
 * once-per-second loop picks the current track from synced network time so it rotates on a fixed
 * window, shows the time left, rechecks time sync, and rebuilds daily offers on a new day or a
 * deferred refresh. Connection changes open or close the connecting popup and freeze or restore
 * Time.timeScale, and another loop shows ping. It also owns floating info texts, the shop popup
 * toggle and a map from offer id to created item.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using System.IO;
using UnityEngine.Purchasing;
using UnityEngine.SceneManagement;


public class MainMenu : MonoBehaviour {
    public TextMeshProUGUI currentTrack;
    public TextMeshProUGUI currentTrackTimer;
    public TextMeshProUGUI playerLevel;
    public TextMeshProUGUI dailyOffersTimeLeft;
    public TextMeshProUGUI pingText;
    public TextMeshProUGUI playersOnline;
    public GameObject dailyOffersRoot;
    public GameObject connectingPopupPrefab;
    public GameObject shopPopup;
    public GameObject contentRoot;
    public GameObject infoTextPrefab;
    public GameObject particlesRoot;

    public GameObject debugButtons;

    // Buttons
    public Button raceButton;
    public TextMeshProUGUI raceButtonText;

    public enum MainMenuState : int {
        MAIN_MENU = 0,
        SHOP_POPUP = 1
    }


    // Own state
    private List<GameObject> infoTextList = new List<GameObject>();
    /// <summary>
    /// Cleared by the track arrows so a manual choice sticks; nothing here sets it back.
    /// </summary>
    private bool enableTrackRotation = true;
    private int currentTrackIndex;
    private string[] trackList;
    private bool offerRefreshPending;
    /// <summary>
    /// Offer id to created item, rebuilt in full by RefreshDailyOffers.
    /// </summary>
    private Dictionary<string, GameObject> dailyOfferItems = new Dictionary<string, GameObject>();
    private GameObject connectingPopup;

    private void Awake() {
        Application.targetFrameRate = 60;
    }

    private void OnDestroy() {
        Network.ConnectionStatusChanged -= ConnectionStatusChanged;
        IAPStoreListener.StoreInitialized -= RefreshPrices;
    }

    /// <summary>
    /// At most one popup exists while disconnected, and scaled time stays frozen with it;
    /// reconnecting destroys it and sets timeScale back to 1.
    /// </summary>
    private void ConnectionStatusChanged(Network.NetworkConnectionStatus connectionStatus) {
        if (connectionStatus == Network.NetworkConnectionStatus.Connected) {
            if (connectingPopup != null) {
                Object.Destroy(connectingPopup);
                connectingPopup = null;
            }
            Time.timeScale = 1.0f;
        } else {
            if (connectingPopup == null) {
                connectingPopup = Object.Instantiate(connectingPopupPrefab, transform);

                Time.timeScale = 0.0f;

                Analytics.Instance.ScreenVisit(connectingPopup.name);
            }
        }
    }

    public void Start() {
        if(Debug.isDebugBuild)
            debugButtons.SetActive(true);

        // Fills trackList before LazyUpdate starts reading it.
        PopulateTrackList();

        StartCoroutine(LazyUpdate());

        Network.ConnectionStatusChanged += ConnectionStatusChanged;
        // Applies the current status right after subscribing, so the popup matches it before any
        // change event.
        ConnectionStatusChanged(Network.ConnectionStatus);

        UpdatePlayerLevel();
        RefreshDailyOffers();

        IAPStoreListener.StoreInitialized += RefreshPrices;
    }

    public void OnEnable() {
        raceButtonText.text = "RACE ONLINE";

        // On re-entry, leftover info texts and particles are destroyed and the loops are started
        // again.
        if (PlayerInfo.Instance != null) {
            foreach (GameObject textObject in infoTextList) {
                Object.Destroy(textObject);
            }

            foreach (Transform child in particlesRoot.transform) {
                Object.Destroy(child.gameObject);
            }

            infoTextList.Clear();

            StartCoroutine(LazyUpdate());

            UpdatePlayerLevel();
            RefreshDailyOffers();
        }
        StartCoroutine(UpdatePing(2.0f));
    }

    /// <summary>
    /// Starts at -10 so the first click always passes the one-second debounce, which uses scaled
    /// time.
    /// </summary>
    float lastRaceButtonClickTime = -10.0f;

    // Button event handlers
    public void OnRaceClicked() {
        if (Time.time - lastRaceButtonClickTime > 1.0f) {
            UISfx.PlayButtonRace();
            raceButtonText.text = "LOADING";
            GameState.LoadLevel(trackList[currentTrackIndex], "RacingGameMode");
            lastRaceButtonClickTime = Time.time;
        }
    }

    public void OnNextTrackClicked() {
        UISfx.PlayButtonPress();
        // Stops at the list ends rather than wrapping, and turns off time-based rotation.
        if (currentTrackIndex < trackList.Length - 1) {
            currentTrackIndex++;
            enableTrackRotation = false;
            UpdateCurrentTrackLabel();
        }
    }

    public void OnPreviousTrackClicked() {
        UISfx.PlayButtonPress();
        if (currentTrackIndex > 0) {
            currentTrackIndex--;
            enableTrackRotation = false;
            UpdateCurrentTrackLabel();
        }
    }

    private void Update() {
        if (Input.GetKeyDown(KeyCode.Space)) OnRaceClicked();
    }
    public void PopulateTrackList() {
        currentTrackIndex = 0;
        List<string> tracks = new List<string>();
        // Vehicle "jeep2" gets the scenes prefixed "3D_Track_", every other vehicle the "Track_"
        // ones; "3D_Track_" names do not start with "Track_", so the lists never overlap. Order
        // follows build index.
        if (PlayerInfo.Instance.SelectedVehicle.Id == "jeep2") {
            for (int i = 0; i < SceneManager.sceneCountInBuildSettings; i++) {
                string name = Path.GetFileNameWithoutExtension(SceneUtility.GetScenePathByBuildIndex(i));
                if (name.StartsWith("3D_Track_")) {
                    tracks.Add(name);
                }
            }
        } else {
            for (int i = 0; i < SceneManager.sceneCountInBuildSettings; i++) {
                string name = Path.GetFileNameWithoutExtension(SceneUtility.GetScenePathByBuildIndex(i));
                if (name.StartsWith("Track_")) {
                    tracks.Add(name);
                }
            }
        }
        trackList = tracks.ToArray();
        UpdateCurrentTrackLabel();
    }

    private void UpdateCurrentTrackLabel(int timeLeft = -1) {
        // Also covers an empty list, where index 0 is out of range.
        if (currentTrackIndex >= trackList.Length)
            return;
        if (timeLeft >= 0) {
            // Cuts the scene name's "Track_" or "3D_Track_" prefix.
            currentTrack.text = trackList[currentTrackIndex].Substring(trackList[currentTrackIndex].IndexOf("Track_") + 6);
            currentTrackTimer.text = timeLeft + " s";
        } else {
            currentTrack.text = trackList[currentTrackIndex];
            currentTrackTimer.text = string.Empty;
        }
    }
    public void UpdatePlayerLevel() {
        playerLevel.text = "Level " + PlayerInfo.Instance.PlayerDisplayLevel;
    }

    public void RefreshDailyOffers() {
        // Offers are built only after time sync; otherwise the flag makes LazyUpdate retry on its
        // next tick.
        if (Network.IsTimeSyncDone) {
            foreach (Transform child in dailyOffersRoot.transform) {
                GameObject.Destroy(child.gameObject);
            }
            dailyOfferItems.Clear();

            foreach(OfferStatus status in PlayerInfo.Instance.CurrentOffers) {
                Offer offer = GameInfo.Instance.GetDailyOfferDefinition(status.Id);
                if (offer) {
                    GameObject obj = offer.CreateItem(dailyOffersRoot.transform, this);
                    // Dictionary.Add throws if two statuses share an id.
                    dailyOfferItems.Add(status.Id, obj);
                }
            }

            offerRefreshPending = false;
        } else {
            offerRefreshPending = true;
        }
    }

    MainMenuState state;

    public void ToggleShopPopup() {
        UISfx.PlayButtonPress();
        if (state == MainMenuState.SHOP_POPUP) {
            state = MainMenuState.MAIN_MENU;
            contentRoot.SetActive(true);
            shopPopup.SetActive(false);
        } else {
            state = MainMenuState.SHOP_POPUP;
            contentRoot.SetActive(false);
            shopPopup.SetActive(true);

            Analytics.Instance.ScreenVisit(shopPopup.name);
        }
    }

    IEnumerator LazyUpdate() {
        int previousUpdateTime = Network.Time;

        while (true) {
            // A gap over 60 between one-second ticks means network time jumped, so sync is reset
            // and requested again.
            if (Network.Time - previousUpdateTime > 60) {
                ServerAPI.SetTimeSyncDone(false);
                ServerAPI.TimeSync();
            }
            previousUpdateTime = Network.Time;

            if (Network.IsTimeSyncDone) {
                raceButton.interactable = true;
                currentTrackTimer.gameObject.SetActive(true);
                if(enableTrackRotation && trackList != null && trackList.Length > 0)
                {
                    // E.g. duration 300 and time 1000 give window 3 and timeLeft 300 - 100 = 200;
                    // with 2 tracks the index is 3 % 2 = 1, so every client with the same time
                    // shows the same track.
                    int timeWindow = Network.Time / GameInfo.Instance.trackWindowDuration;
                    int timeLeft = GameInfo.Instance.trackWindowDuration - (Network.Time - timeWindow * GameInfo.Instance.trackWindowDuration);

                    currentTrackIndex = timeWindow % trackList.Length;
                    UpdateCurrentTrackLabel(timeLeft);
                }
                // UpdateDay is called on every tick; a new day or a deferred refresh rebuilds the
                // offers.
                if (PlayerInfo.Instance.UpdateDay() || offerRefreshPending) {
                    RefreshDailyOffers();
                }
                dailyOffersTimeLeft.text = TimeUtils.FormatTimeLeft(Network.DayTimeLeft);
            } else {
                raceButton.interactable = false;
                currentTrackTimer.gameObject.SetActive(false);
                currentTrack.text = "Connecting...";
            }

            yield return new WaitForSeconds(1.0f);
        }
    }

    public void ShowInfoText(string text) {
        GameObject infoText = Object.Instantiate(infoTextPrefab, gameObject.transform);
        TextMeshProUGUI displayText = infoText.GetComponent<TextMeshProUGUI>();
        displayText.text = text;
        infoTextList.Add(infoText);
        StartCoroutine(AnimateText(displayText, new Vector3(0.0f, 30.0f, 0.0f), 2.0f));
    }

    private IEnumerator AnimateText(TextMeshProUGUI textObject, Vector3 offset, float time) {
        Vector3 startPosition = textObject.transform.localPosition;
        float elapsed = 0.0f;
        bool fadeStarted = false;

        // Rises 30 units over 2 s of scaled time; past 80% a single fade starts over the time that
        // remains, then the text is removed and destroyed.
        while (elapsed < time) {
            elapsed += Time.deltaTime;
            float phase = elapsed / time;
            textObject.transform.localPosition = startPosition + phase * offset;
            if (phase > 0.8f && !fadeStarted) {
                textObject.CrossFadeAlpha(0.0f, time - elapsed, false);
                fadeStarted = true;
            }
            yield return null;
        }
        infoTextList.Remove(textObject.gameObject);
        Object.Destroy(textObject.gameObject);
    }

    public void RefreshPrices(){
        RefreshDailyOffers();
    }

    public GameObject GetDailyOfferItem(string offerId){
        if(dailyOfferItems.ContainsKey(offerId)){
            return dailyOfferItems[offerId];
        }
        // Unknown ids give null.
        return null;
    }

    private IEnumerator UpdatePing(float interval){
        while(true){
            // Refreshed every interval seconds of scaled time and hidden while not connected.
            if (Network.ConnectionStatus == Network.NetworkConnectionStatus.Connected) {
                pingText.gameObject.SetActive(true);
                pingText.text = Network.Ping + "ms";
            } else {
                pingText.gameObject.SetActive(false);
            }
            yield return new WaitForSeconds(interval);
        }
    }
}
