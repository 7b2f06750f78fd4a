using UnityEngine;

public class FadeOut : MonoBehaviour
{
    public float fadeOutTime;

    private float timer;
    private Color color;

    SpriteRenderer spriteRenderer;

    // Start is called before the first frame update
    void Start()
    {
        spriteRenderer = GetComponent<SpriteRenderer>();
        // Captured once, so colour changes made elsewhere after Start are overwritten each frame.
        color = spriteRenderer.color;
    }

    // Update is called once per frame
    void Update()
    {
        // Alpha runs from 1 down to 0 over fadeOutTime seconds; at 2 seconds, half a second in,
        // alpha is 0.75.
        timer += Time.deltaTime;

        if (timer >= fadeOutTime)
        {
            Destroy(this.gameObject);
        } else
        {
            spriteRenderer.color = new Color(color.r, color.g, color.b, 1 - (timer / fadeOutTime));
        }
    }
}
