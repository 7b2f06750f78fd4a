/*
 * Keeps a TextMeshPro label in step with one player resource and shows each change as a count from
 * the old value to the new one. Start binds to the resource chosen by type, or to one assigned
 * from code, and subscribes to its AmountChanged event, which OnDestroy removes. A change that
 * arrives while the label is inactive is only stored in pendingAmount, and OnEnable animates it
 * when the label is shown again.
 */
using System.Collections;

using UnityEngine;
using TMPro;


public class ResourceAmountText : MonoBehaviour
{
    // TMP formatting string.
    const string format = "n0";
    public Resource type;
    [HideInInspector]
    public ResourceAmount resource;
    private TextMeshProUGUI text;

    // For detecting and triggering deferred changes.
    private int displayedAmount;
    private int pendingAmount;
    private void Awake()
    {
        text = GetComponent<TextMeshProUGUI>();
    }

    void Start()
    {
        // A set type replaces any resource assigned from code.
        if (type != null)
        {
            resource = PlayerInfo.Instance.GetResource(type);
        }
        if (text != null && resource != null)
        {
            displayedAmount = pendingAmount = resource.Amount;
            text.text = resource.Amount.ToString(format);
            resource.AmountChanged += ResourceAmountChanged;
        }
    }

    private void OnDestroy()
    {
        if (resource != null)
        {
            resource.AmountChanged -= ResourceAmountChanged;
        }
    }

    /// <summary>
    /// Public so other code can drive an animation directly without a resource change. Increases
    /// wait one second before counting, and decreases start at once.
    /// </summary>
    public void ResourceAmountChanged(int oldAmount, int newAmount)
    {
        if (text != null)
        {
            if (text.gameObject.activeInHierarchy)
            {
                pendingAmount = displayedAmount = newAmount;
                if (newAmount > oldAmount)
                {
                    StartCoroutine(AnimateAmount(text, 1f, oldAmount, newAmount));
                }
                else
                {
                    StartCoroutine(AnimateAmount(text, 0f, oldAmount, newAmount));
                }
            }
            else
            {
                pendingAmount = newAmount;
            }
        }
    }

    private void OnEnable()
    {
        // This fires when our parent is enabled
        // If we changed while disabled, trigger the visual change now.
        if (pendingAmount != displayedAmount)
        {
            StartCoroutine(AnimateAmount(text, 0f, displayedAmount, pendingAmount));
            displayedAmount = pendingAmount;
        }
        else
        {
            text.text = pendingAmount.ToString(format);
        }
    }

    /// <summary>
    /// Counts the label from startAmount to endAmount over one second after startDelay. Mathf.Lerp
    /// clamps t to 1 and the loop runs one frame past endTime, so the last frame shows endAmount
    /// exactly. Example: going from 100 to 251 at t = 0.5 gives 175.5 + 0.5, which is shown as 176.
    /// </summary>
    public IEnumerator AnimateAmount(TextMeshProUGUI text, float startDelay, int startAmount, int endAmount)
    {
        float startWaitTimer = 0f;
        while (startWaitTimer < startDelay)
        {
            startWaitTimer += Time.deltaTime;
            yield return null;
        }

        float duration = 1f;
        float startTime = Time.time;
        float endTime = startTime + duration;
        float time;
        do
        {
            time = Time.time;
            float t = (time - startTime) / duration;
            int amount = (int)(Mathf.Lerp(startAmount, endAmount, t) + 0.5f);
            text.text = amount.ToString(format);
            yield return null;
        }
        while (time <= endTime);
    }
}
