/*
 * Makes the parent mesh semi-transparent while the local player's car is inside this object's 2D
 * trigger, and restores it on exit. Start caches the parent material and its two shader colors. It
 * then subscribes to the game mode's state changes, so the tracked player is captured once the
 * countdown begins.
 */
using UnityEngine;

public class FadeParentIfBehind : MonoBehaviour
{
    private Material parentMaterial;
    private Color surfaceColor;
    private Color sideColor;

    private GameObject triggerObject;

    // Start is called before the first frame update
    void Start()
    {
        parentMaterial = transform.parent.GetComponent<MeshRenderer>().material;
        surfaceColor = parentMaterial.GetColor("_ColorSurface");
        sideColor = parentMaterial.GetColor("_ColorSide");

        RacingGameMode racingGame = GameObject.Find("GameMode").GetComponent<RacingGameMode>();
        // triggerObject stays null until COUNTDOWN fires, so trigger events before then match
        // nothing.
        racingGame.stateChanged += (state) =>
        {
            if (state == RacingGameMode.State.COUNTDOWN)
            {
                triggerObject = racingGame.GetLocalPlayer().gameObject;
            }
        };
    }

    // Update is called once per frame
    void Update()
    {
    }

    void OnTriggerEnter2D(Collider2D col)
    {
        if (col.gameObject == triggerObject)
        {
            // Alpha is always built from the cached original colors, so repeated enters do not
            // compound. It is set to 0.6 on entry and back to 1 on exit.
            parentMaterial.SetColor("_ColorSurface", new Color(surfaceColor.r, surfaceColor.g, surfaceColor.b, 0.6f));
            parentMaterial.SetColor("_ColorSide", new Color(sideColor.r, sideColor.g, sideColor.b, 0.6f));
        }
    }

    void OnTriggerExit2D(Collider2D col)
    {
        if (col.gameObject == triggerObject)
        {
            parentMaterial.SetColor("_ColorSurface", new Color(surfaceColor.r, surfaceColor.g, surfaceColor.b, 1f));
            parentMaterial.SetColor("_ColorSide", new Color(sideColor.r, sideColor.g, sideColor.b, 1f));
        }
    }
}
