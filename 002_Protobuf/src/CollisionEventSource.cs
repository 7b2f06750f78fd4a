/*
 * Re-raises Unity's 3D collision enter, stay and exit callbacks through public delegate fields, so
 * other components can react to this collider without a script of their own. A callback does
 * nothing when no handler is attached.
 */
using UnityEngine;

public class CollisionEventSource : MonoBehaviour
{
    public delegate void CollisionDelegate(Collision collision);

    public CollisionDelegate EventCollisionEnter;
    public CollisionDelegate EventCollisionStay;
    public CollisionDelegate EventCollisionExit;

    private void OnCollisionEnter(Collision collision)
    {
        if (EventCollisionEnter == null)
            return;

        EventCollisionEnter(collision);
    }

    private void OnCollisionStay(Collision collision)
    {
        if (EventCollisionStay == null)
            return;

        EventCollisionStay(collision);
    }

    private void OnCollisionExit(Collision collision)
    {
        if (EventCollisionExit == null)
            return;

        EventCollisionExit(collision);
    }
}
