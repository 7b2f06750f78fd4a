/*
 * On a hit from a Player-tagged collider, releases a separate 3D rigidbody to physics, flings it
 * with the summed 2D contact impulses and a random spin, then deactivates the parent object three
 * seconds later.
 */
using UnityEngine;

public class BarrelHit : MonoBehaviour
{
    public Rigidbody animationbody;


    void OnCollisionEnter2D(Collision2D col)
    {
        if (col.collider.tag == "Player")
        {
			Vector2 force = Vector2.zero;
			foreach( ContactPoint2D c in col.contacts )
			{
				// Each contact adds twice its normal impulse along its normal.
				force += 2f * c.normal * c.normalImpulse;
			}
			Vector3 collisiondirection = new Vector3(force.x, force.y, Random.Range(-10f, 10f));
			
			animationbody.isKinematic = false;
			animationbody.AddTorque( Random.insideUnitSphere * 2f, ForceMode.Impulse);
			animationbody.AddForce( collisiondirection, ForceMode.Impulse );
			Invoke("DelayedDisable", 3f);
		}
    }

    // called on invoke
    private void DelayedDisable()
    {
        transform.parent.gameObject.SetActive(false);
    }
}
