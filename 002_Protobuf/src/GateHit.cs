/*
 * When a Player-tagged collider hits this 2D body, sums each contact normal times its impulse and
 * doubles the result. It then adds a random Z push between -10 and 10 and releases the kinematic
 * 3D animation body with that impulse.
 */
using UnityEngine;

public class GateHit : MonoBehaviour
{
    public Rigidbody animationbody;
    private void OnCollisionEnter2D(Collision2D col)
    {
        
        if (col.collider.tag == "Player")
        {

            Vector2 force = Vector2.zero;

            foreach (var point in col.contacts)
            {
                force += 2 * point.normal * point.normalImpulse;
            }


            Vector3 force3D = new Vector3(force.x, force.y, Random.Range(-10f, 10f));

            animationbody.isKinematic = false;
            animationbody.AddForce(force3D, ForceMode.Impulse);
        }
    }
}
