/*
 * Forwards the enter events from Unity's 2D and 3D trigger and collision callbacks to four public
 * delegate fields, one per kind of event. This lets another script react to contacts on this
 * object's collider. An event is dropped when its delegate has no subscriber, and stay and exit
 * events are not forwarded.
 */
using UnityEngine;

public class CollisionTrigger : MonoBehaviour
{
    public delegate void CollisionTriggerEvent2D(Collider2D collision);

    public CollisionTriggerEvent2D collisionTriggerEvent2D;

    public delegate void CollisionEvent2D(Collision2D collision);

    public CollisionEvent2D collisionEvent2D;

    public delegate void CollisionTriggerEvent(Collider collider);

    public CollisionTriggerEvent collisionTriggerEvent;

    public delegate void CollisionEvent(Collision collision);

    public CollisionEvent collisionEvent;

    public void OnTriggerEnter2D(Collider2D collision)
    {
        if (collisionTriggerEvent2D != null)
        {
            collisionTriggerEvent2D(collision);
        }
    }

    public void OnCollisionEnter2D(Collision2D collision)
    {
        if (collisionEvent2D != null)
        {
            collisionEvent2D(collision);
        }
    }

    public void OnTriggerEnter(Collider collider)
    {
        if (collisionTriggerEvent != null)
        {
            collisionTriggerEvent(collider);
        }
    }

    public void OnCollisionEnter(Collision collision)
    {
        if (collisionEvent != null)
        {
            collisionEvent(collision);
        }
    }
}
