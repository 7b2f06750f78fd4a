/*
 * Static coroutine helpers for animating Unity objects and UI; each is passed to StartCoroutine
 * and advances one frame per yield. Some loop forever (ping-pong or cosine rotation, bouncing) and
 * run until their owner stops them. Others move a scale, fill, colour or position to a target over
 * a fixed time, most of them shaped by EaseOutBack so the value overshoots before it settles. The
 * list helpers animate a RectTransform entering or leaving a layout-driven parent, and
 * RemoveFromList also destroys the item when done.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class Animate {
    // easeoutback needs to return a value greater than
    // 1, so we can't use time > 1 as a stop condition
    public static float EaseOutBack(float time) {
        // Shifting the input to time-1 makes the cubic pass through 0 at input 0 and 1 at input 1,
        // with s setting the overshoot: input 0.6 gives about 1.099, and input 2 gives about 5.4,
        // so callers clamp the input or snap to the end value.
        float s = 1.70158f;
        time = time - 1;
        return (time * time * ((s + 1) * time + s) + 1);
    }

    /// <summary>
    /// Swings linearly between startRotation - angle and startRotation + angle; phase covers 2
    /// units per half swing, so a full cycle takes 4/speed seconds. It never ends on its own.
    /// </summary>
    public static IEnumerator RotateLoopLin(GameObject obj, Vector3 angle, float speed) {
        Vector3 startRotation = obj.transform.rotation.eulerAngles;

        bool up = true;
        float phase = 0.0f;
        while (true) {
            // Clamping makes phase land exactly on ±1, which is what lets the equality checks
            // below flip the direction.
            phase = Mathf.Clamp(phase + ((up?1.0f:-1.0f) * Time.deltaTime * speed), -1.0f, 1.0f);
            if (phase == 1.0f) up = false;
            if (phase == -1.0f) up = true;
            obj.transform.rotation = Quaternion.Euler(startRotation + phase * angle);
            yield return null;
        }
    }

    /// <summary>
    /// Phased on absolute Time.time, so the first frame starts wherever the cosine is at that
    /// moment rather than at the start rotation; the period is 2π/speed seconds.
    /// </summary>
    public static IEnumerator RotateLoopCos(GameObject obj, Vector3 angle, float speed) {
        Vector3 startRotation = obj.transform.rotation.eulerAngles;
        while (true) {
            obj.transform.rotation = Quaternion.Euler(startRotation + Mathf.Cos(Time.time * speed) * angle);
            yield return null;
        }
    }

    public static IEnumerator ScaleBy(GameObject o, float scale, float duration, bool easeOut = true) {
        Vector3 startScale = o.transform.localScale;
        Vector3 endScale = startScale * scale;
        float startTime = Time.time;
        float endTime = startTime + duration;
        float time = Time.time;
        // The test uses the time read on the previous pass, so the last pass can compute t past 1;
        // the assignment after the loop snaps to the exact endScale.
        while (time < endTime) {
            time = Time.time;
            float t;
            if (easeOut) {
                t = Animate.EaseOutBack((time - startTime) / duration);
            } else {
                t = ((time - startTime) / duration);
            }
            o.transform.localScale = (1-t) * startScale + t * endScale;
            yield return null;
        }
        o.transform.localScale = endScale;
    }

    /// <summary>
    /// Cosine oscillation about the start position along vector, phased on Time.time like
    /// RotateLoopCos; with speed 8 one cycle lasts about 0.79 s.
    /// </summary>
    public static IEnumerator Bounce(GameObject obj, Vector3 vector, float speed) {
        Vector3 startPosition = obj.transform.position;
        while (true) {
            obj.transform.position = startPosition + Mathf.Cos(Time.time * speed) * vector;
            yield return null;
        }
    }

    /// <summary>
    /// Moves fillAmount from its current value to fill, then calls endSfx if one is given. The
    /// do-while runs at least one frame, and LerpUnclamped lets the eased value pass fill, so the
    /// final assignment sets the exact amount before the callback.
    /// </summary>
    public static IEnumerator ImageFill(
        Image image, float fill, float duration = 0.5f, bool easeOut = true, UISfx.EndSfx endSfx = null) {
        float startFill = image.fillAmount;
        float startTime = Time.time;
        float endTime = startTime + duration;
        float time;
        do {
            time = Time.time;
            float t;
            if (easeOut) {
                t = Animate.EaseOutBack((time - startTime) / duration);
            } else {
                t = ((time - startTime) / duration);
            }
            image.fillAmount = Mathf.LerpUnclamped(startFill, fill, t);
            yield return null;
        } while (time <= endTime);
        image.fillAmount = fill;

        if (endSfx != null)
            endSfx();
    }

    /// <summary>
    /// The delay uses scaled time, while the fade itself ignores time scale; the coroutine ends as
    /// soon as the fade starts.
    /// </summary>
    public static IEnumerator FadeOutTextAfter(TextMeshProUGUI text, float delay, float duration) {
        yield return new WaitForSeconds(delay);
        text.CrossFadeAlpha(0.0f, duration, true);
    }

    /// <summary>
    /// Fades from zero up to the starting colour over 0.5 s; multiplying the whole Color scales
    /// alpha as well.
    /// </summary>
    public static IEnumerator FadeIn(Material material, bool unscaledTime) {
        Color startColor = material.color;
        float timer = 0.5f;
        do {
            float maxDelta = Time.maximumDeltaTime;
            // Capping dt at maximumDeltaTime keeps one long frame from ending the fade at once;
            // e.g. dt 0.1 leaves timer 0.4 and t 0.2.
            float dt = Mathf.Min(unscaledTime?Time.unscaledDeltaTime:Time.deltaTime, maxDelta);
            timer -= dt;
            float t = Mathf.Clamp01(1f - (timer/0.5f));
            material.color = startColor * t;
            yield return null;
        } while(timer > 0);
    }

    /// <summary>
    /// Grows from zero to the starting scale over 0.5 s. On the last pass timer is at most 0, so t
    /// clamps to 1 and EaseOutBack(1) lands exactly on startScale.
    /// </summary>
    public static IEnumerator PopupOpen(Transform transform, bool unscaledTime) {
        Vector3 startScale = transform.localScale;
        float timer = 0.5f;
        do {
            float maxDelta = Time.maximumDeltaTime;
            float dt = Mathf.Min(unscaledTime?Time.unscaledDeltaTime:Time.deltaTime, maxDelta);
            timer -= dt;
            float t = Mathf.Clamp01(1f - (timer/0.5f));
            t = EaseOutBack(t);
            transform.localScale = startScale * t;
            yield return null;
        } while(timer > 0);
    }

    /// <summary>
    /// Slides a newly added item into place over 0.3 s of scaled time: its y scale grows from 0
    /// while it moves from one own-height above its laid-out y.
    /// </summary>
    public static IEnumerator AddToList(Transform transform) {
        // Runs the parent layout now so the position and height read next are the laid-out values.
        LayoutRebuilder.ForceRebuildLayoutImmediate(transform.parent as RectTransform);
        float startScale = transform.localScale.y;
        float startY = transform.localPosition.y;
        float startHeight = (transform as RectTransform).rect.height;

        float startTime = Time.time;
        float endTime = startTime + 0.3f;
        float time;
        do {
            time = Time.time;
            // Clamping before easing makes the final pass, with time past endTime, give exactly 1.
            float t = EaseOutBack(Mathf.Clamp01((time - startTime)/0.3f));

            transform.localScale = new Vector3(
                transform.localScale.x, Mathf.LerpUnclamped(startScale * 0.0f, startScale, t), transform.localScale.z);
            transform.localPosition = new Vector2(
                transform.localPosition.x, startY + startHeight * (1 - t));
            yield return null;
        } while (time <= endTime);
    }

    /// <summary>
    /// Collapses the item over 0.3 s while every sibling after it moves up by its height, then
    /// destroys it. Each child from this index on must have a LayoutElement.
    /// </summary>
    public static IEnumerator RemoveFromList(Transform transform)
    {
        float startScale = transform.localScale.y;

        float startTime = Time.time;
        float endTime = startTime + 0.3f;
        float time;
        float startHeight = (transform as RectTransform).rect.height;
        int index = transform.GetSiblingIndex();
        float[] starty = new float[transform.parent.childCount - index];
        for (int c = index; c < transform.parent.childCount; c++) {
            Transform sibling = transform.parent.GetChild(c);
            // ignoreLayout keeps the layout group from moving these children while their y is set
            // by hand; starty holds each start value so offsets don't build up.
            sibling.GetComponent<LayoutElement>().ignoreLayout = true;
            starty[c - index] = sibling.transform.localPosition.y;
        }
        do {
            time = Time.time;
            float t = Animate.EaseOutBack((time - startTime) / 0.3f);
            transform.localScale = new Vector3(
                transform.localScale.x, Mathf.LerpUnclamped(startScale, 0.0f, t), transform.localScale.z
            );

            for (int c = index; c < transform.parent.childCount; c++) {
                Transform sibling = transform.parent.GetChild(c);
                // The removed item only shrinks in place; only the siblings after it move.
                float t_o = (c == index ? t * 0.0f : t);
                sibling.localPosition = new Vector3(
                    sibling.localPosition.x, starty[c - index] + startHeight * t_o, sibling.localPosition.z
                );
            }

            yield return null;
        } while (time <= endTime);

        // Layout is handed back from index + 1 on, since the item at index is destroyed next.
        for (int c = index + 1; c < transform.parent.childCount; c++) {
            transform.parent.GetChild(c).GetComponent<LayoutElement>().ignoreLayout = false;
        }

        GameObject.Destroy(transform.gameObject);
    }


}
