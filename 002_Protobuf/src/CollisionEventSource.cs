using UnityEngine;

/// <summary>
/// Relays this object's 3D collision callbacks to whoever subscribes; a null delegate means the
/// event is ignored.
/// </summary>
public class CollisionEventSource : MonoBehaviour
{
    public delegate void CollisionDelegate(Collision collision);

    public CollisionDelegate EventCollsionEnter;
    public CollisionDelegate EventCollsionStay;
    public CollisionDelegate EventCollsionExit;

    private void OnCollisionEnter(Collision collision)
    {
        if (EventCollsionEnter == null)
            return;

        EventCollsionEnter(collision);
    }

    private void OnCollisionStay(Collision collision)
    {
        if (EventCollsionStay == null)
            return;

        EventCollsionStay(collision);
    }

    private void OnCollisionExit(Collision collision)
    {
        if (EventCollsionExit == null)
            return;

        EventCollsionExit(collision);
    }
}
