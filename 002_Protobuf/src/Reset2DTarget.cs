/*
 * When a 3D collider enters this trigger, the 2D target is activated at the parent's position. Its
 * Rigidbody2D is put to sleep and it is moved to the track's back or front object layer. Leaving
 * the trigger deactivates the target.
 */
using UnityEngine;

public class Reset2DTarget : MonoBehaviour
{
    public GameObject target;
    public bool back;

    private Track track;

    private void Awake()
    {
        track = GameObject.Find("Track")?.GetComponent<Track>();
        // Without a Track object this component deactivates its own GameObject, so the trigger
        // handlers that read track do not run.
        gameObject.SetActive(track != null);
    }

    private void OnTriggerEnter(Collider col)
    {
        Debug.Log("Resetting 2D target.");

        target.SetActive(true);
        target.transform.position = transform.parent.position;
        target.GetComponent<Rigidbody2D>().Sleep();
        target.layer = back ? track.objectBackLayer : track.objectFrontLayer;
    }

    private void OnTriggerExit(Collider col)
    {
        Debug.Log("Deactivating 2D target.");

        target.SetActive(false);
    }
}
