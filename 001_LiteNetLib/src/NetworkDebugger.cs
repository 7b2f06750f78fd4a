/*
 * Shows an on-screen debug console. Messages from the networking library's logger, and in debug
 * builds also Unity log messages, are prepended to a single string capped at 5000 characters. In
 * debug builds, Tab or a multi-tap touch toggles a fullscreen box that shows the scene's debug
 * text above that log.
 */
using System;
using LiteNetLib;
using UnityEngine;

public class NetworkDebugger : MonoBehaviour, INetLogger {
    private bool visible;
    private string log = string.Empty;

    void OnEnable() {
        // The network logger is installed in every build; only the Unity log hook depends on a
        // debug build.
        NetDebug.Logger = this;
        if (Debug.isDebugBuild) {
            Application.logMessageReceived += Log;
        }
    }

    void OnDisable() {
        if (Debug.isDebugBuild) {
            Application.logMessageReceived -= Log;
        }
    }

    public void WriteNet(NetLogLevel level, string str, params object[] args) {
        log = string.Format(str, args) + '\n' + log;
        // Lines are prepended, so cutting to the first 5000 characters keeps the newest messages.
        if (log.Length > 5000) {
            log = log.Substring(0, 5000);
        }
    }

    public void Log(string logString, string stackTrace, LogType type) {
        log = logString + '\n' + log;
        if (log.Length > 5000) {
            log = log.Substring(0, 5000);
        }
    }

    void OnGUI() {
        if (visible) {
            GUI.skin.box.normal.background = Texture2D.whiteTexture;
            GUI.skin.box.normal.textColor = Color.white;
            GUI.skin.box.alignment = TextAnchor.UpperLeft;
            GUI.skin.box.fontSize = 40;
            GUI.backgroundColor = Color.black;
            Rect desc = new Rect(0.0f, 0.0f, Screen.width, Screen.height);
            GUI.Box(desc, Network.DebugText() + "\n\n" + log);
        }
    }

    void Update() {
        if (Debug.isDebugBuild) {
            if (Input.GetKeyDown(KeyCode.Tab)) {
                visible = !visible;
            }
            // Toggles when a single touch ends after three or more taps.
            if (Input.touchCount == 1 && Input.GetTouch(0).phase == TouchPhase.Ended && Input.GetTouch(0).tapCount > 2) {
                visible = !visible;
            }
        }
    }
}
