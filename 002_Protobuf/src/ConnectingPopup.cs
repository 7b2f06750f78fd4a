/*
 * Popup shown while the client is not connected: after a short real-time delay it fades in its
 * backdrop and scales open. It shows a spinner and connecting message, or a store button when the
 * status says an update is required. Its timing uses unscaled time because the main menu sets
 * Time.timeScale to 0 while this popup exists.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;

public class ConnectingPopup : MonoBehaviour {
    public GameObject root;
    public Image background;
    public GameObject spinner;
    public TextMeshProUGUI message;
    public GameObject goToStoreButton;

    private Material backgroundMat;
    private Material spinnerMat;

    private void Start() {
        // A per-instance copy so fading its colour leaves the shared material alone; OnDestroy
        // destroys it.
        backgroundMat = new Material(background.material);
        background.material = backgroundMat;
        spinnerMat = spinner.GetComponent<SpriteRenderer>().material;

        StartCoroutine(Show());

        Network.ConnectionStatusChanged += OnConnectionStatusChanged;
        // Applies the current status at once, so the popup is correct before any change event
        // arrives.
        OnConnectionStatusChanged(Network.ConnectionStatus);

    }
    private void OnDestroy() {
        Network.ConnectionStatusChanged -= OnConnectionStatusChanged;
        Destroy(backgroundMat);
    }

    private IEnumerator Show() {
        Color finalBgColor = backgroundMat.color;
        // Keeps the popup invisible for the first 0.3 real seconds.
        backgroundMat.color = Color.clear;
        root.transform.localScale = Vector3.zero;

        yield return new WaitForSecondsRealtime(0.3f);

        // The final colour and scale are restored first because FadeIn and PopupOpen read their
        // start values as targets and animate up from zero.
        backgroundMat.color = finalBgColor;
        root.transform.localScale = Vector3.one;

        StartCoroutine(Animate.FadeIn(backgroundMat, true));
        StartCoroutine(Animate.PopupOpen(root.transform, true));
    }

    public string MessageText { get { return message.text; } set { message.text = value; } }
    public bool ShowSpinner { get { return spinner.activeSelf; } set { spinner.SetActive(value); } }

    private void OnConnectionStatusChanged(Network.NetworkConnectionStatus connectionStatus) {
        if (connectionStatus == Network.NetworkConnectionStatus.UpdateRequired) {
            MessageText = "New Update Available";
            ShowSpinner = false;
            goToStoreButton.SetActive(true);
        } else {
            MessageText = "Connecting to server";
            ShowSpinner = true;
            goToStoreButton.SetActive(false);
        }
    }

    public void GoToStoreClicked() {
        Application.OpenURL("https://play.google.com/store/apps/details?id=" + Application.identifier);
    }

    private void Update() {
        // The spinner shader gets unscaled time ×4, since scaled time is frozen while the popup is
        // up.
        spinnerMat.SetFloat("_UnscaledTime", Time.unscaledTime * 4.0f);
    }
}
