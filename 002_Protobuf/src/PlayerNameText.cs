/*
 * Shows the player's name in a TextMeshPro label or input field on the same object; when both are
 * present, the input field wins. For an input field, edits are written back to PlayerInfo when
 * editing ends. It listens for name changes until it is destroyed.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public class PlayerNameText : MonoBehaviour {
    private TextMeshProUGUI text;
    private TMP_InputField inputField;
    
    void Start ()
    {
        text = GetComponent<TextMeshProUGUI>();
        inputField = GetComponent<TMP_InputField>();
        if (inputField != null)
        {            
            inputField.onEndEdit.AddListener(delegate(string input) { PlayerInfo.Instance.PlayerName = input;  });
        }

        PlayerInfo.Instance.PlayerNameChanged.AddListener(PlayerNameChanged);
        // Called once directly so the current name shows before any change event arrives.
        PlayerNameChanged();
    }

    void OnDestroy()
    {
        PlayerInfo.Instance.PlayerNameChanged.RemoveListener(PlayerNameChanged);
    }

    void PlayerNameChanged()
    {
        if (inputField != null)
        {
            inputField.text = PlayerInfo.Instance.PlayerName;
        }
        else if (text != null)
        {
            text.text = PlayerInfo.Instance.PlayerName;
        }
    }
}
