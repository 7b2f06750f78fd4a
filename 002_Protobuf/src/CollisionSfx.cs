/*
 * Plays a crash sound whenever either the bumper's or this object's CollisionEventSource reports a
 * collision enter. The clip is chosen by the other object's layer, and the volume follows how hard
 * the impact was.
 */
using UnityEngine;

public class CollisionSfx : MonoBehaviour
{
    public AudioSource sfx;
    public AudioClip crashRoad;
    public AudioClip crashDefault;
    public CarControllerBase carController;
    public CollisionEventSource bumperSource;

    private bool local;

    // Start is called before the first frame update
    void Start()
    {
        bumperSource.EventCollisionEnter += OnCollision;

        var source = GetComponent<CollisionEventSource>();
        source.EventCollisionEnter += OnCollision;
        local = carController.IsLocalPlayer;
    }

    void OnCollision(Collision col)
    {
        // Road volume grows with relative speed and with how head-on the hit is. At speed 10
        // straight along the contact normal it is 10 × 0.2 × 1 = 2, and a glancing hit gives close
        // to 0. The default volume ignores the angle, so the same speed gives 10 × 0.05 = 0.5.
        float crashRoadVolume = col.relativeVelocity.magnitude * 0.2f * Mathf.Abs(Vector3.Dot(col.relativeVelocity.normalized, col.contacts[0].normal));
        float crashDefaultVolume = col.relativeVelocity.magnitude * 0.05f;

        switch (col.gameObject.layer)
        {
            case 12:
            case 23:
                sfx.PlayOneShot(crashRoad, crashRoadVolume);
                break;
            default:
                sfx.PlayOneShot(crashDefault, crashDefaultVolume);
                Debug.Log("Default crash sfx! Colliding with layer " + col.gameObject.layer);
                break;
        }
    }
}
