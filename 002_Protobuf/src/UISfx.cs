/*
 * Plays the game's UI sounds through two audio sources: uiSfx for one-shot effects and uiSfxLoop
 * for the coin loop. Each static method forwards to the instance registered in Awake and does
 * nothing if none exists, so callers need no reference to it. The coin loop stops itself after
 * three seconds, or fades out in Update after FadeOutCoinLoop is called.
 */
using UnityEngine;

public class UISfx : MonoBehaviour
{
    public AudioClip coinLoop;
    public AudioClip buttonPress;
    public AudioClip buttonRace;
    public AudioClip uiSwitch;
    public AudioClip craft;
    public AudioClip claimReward;
    public AudioClip offerPurchased;

    public AudioSource uiSfx;
    public AudioSource uiSfxLoop;

    static UISfx instance;

    public delegate void EndSfx();

    /// <summary>
    /// A call while the loop is already playing is ignored, so overlapping particle bursts share
    /// one loop and one three-second stop timer.
    /// </summary>
    public static void StartCoinLoop() { if (instance == null) return; instance.StartCoinLoop_(); }
    public void StartCoinLoop_()
    {
        if (uiSfxLoop.isPlaying)
        {
            return;
        }

        uiSfxLoop.clip = coinLoop;
        uiSfxLoop.Play();
        // Invoke looks up the method by name, so renaming StopCoinLoop_ breaks this timed stop.
        Invoke("StopCoinLoop_", 3f);
    }

    /// <summary>
    /// A non-null fadeout marks a fade in progress, and fadeOutDelay is the time left before the
    /// volume starts dropping.
    /// </summary>
    AudioSource fadeout;
    float fadeOutDelay;

    public static void FadeOutCoinLoop(float delay = 0f) { if (instance == null) return; instance.FadeOutCoinLoop_(delay); }
    public void FadeOutCoinLoop_(float delay)
    {
        fadeOutDelay = delay;
        fadeout = uiSfxLoop;
    }

    public static void StopCoinLoop() { if (instance == null) return; instance.StopCoinLoop_(); }
    public void StopCoinLoop_()
    {
        uiSfxLoop.Stop();
    }

    public static void PlayButtonPress() { if (instance == null) return; instance.PlayButtonPress_(); }
    public void PlayButtonPress_()
    {
        uiSfx.PlayOneShot(buttonPress, 0.5f);
    }

    public static void PlayButtonRace() { if (instance == null) return; instance.PlayButtonRace_(); }
    public void PlayButtonRace_()
    {
        uiSfx.PlayOneShot(buttonRace, 0.7f);
    }

    public static void PlayCraftCar() { if (instance == null) return; instance.PlayCraftCar_(); }
    public void PlayCraftCar_()
    {
        uiSfx.PlayOneShot(craft);
    }

    public static void PlayUpgradeCar() { if (instance == null) return; instance.PlayUpgradeCar_(); }
    public void PlayUpgradeCar_()
    {
        uiSfx.PlayOneShot(craft);
    }

    public static void PlayClaimReward() { if (instance == null) return; instance.PlayClaimReward_(); }
    public void PlayClaimReward_()
    {
        uiSfx.PlayOneShot(claimReward, 0.5f);
    }

    public static void PlayOfferPurchased() { if (instance == null) return; instance.PlayOfferPurchased_(); }
    public void PlayOfferPurchased_()
    {
        uiSfx.PlayOneShot(offerPurchased, 0.5f);
    }

    void Awake()
    {
        // The last UISfx to wake becomes the instance used by all the static calls.
        instance = this;
    }

    void Update()
    {
        if (fadeout != null)
        {
            if (fadeOutDelay > 0f)
            {
                fadeOutDelay -= Time.deltaTime;
                return;
            }

            // Volume drops by 2 per second, so from full volume the fade takes half a second after
            // the delay, and the volume is then reset to 1 for the next play.
            uiSfxLoop.volume = Mathf.Clamp01(uiSfxLoop.volume - Time.deltaTime * 2f);
            if (uiSfxLoop.volume == 0f)
            {
                uiSfxLoop.Stop();
                uiSfxLoop.volume = 1f;
                fadeout = null;
            }
        }
    }
}
