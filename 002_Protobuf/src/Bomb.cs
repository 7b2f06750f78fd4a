/*
 * Explodes once on any 2D collision. It spawns the explosion prefab, then pushes up and spins
 * every car whose chassis lies within 4 units in the XY plane, and finally destroys itself.
 */
using UnityEngine;

public class Bomb : MonoBehaviour
{
    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }

    public GameObject explosionPrefab;

    void OnCollisionEnter2D(Collision2D col)
    {
        Explode();
    }

    private bool exploded = false;

    void Explode()
    {
        // The flag stops a second contact in the same frame from exploding again, because Destroy
        // only takes effect at the end of the frame.
        if (!exploded)
        {
            exploded = true;

            Instantiate(explosionPrefab, transform.position, Quaternion.identity);
            RacingGameMode gm = GameObject.Find("GameMode").GetComponent<RacingGameMode>();

            foreach (CarControllerBase player in gm.sortedPlayers)
            {
                Vector3 diff = player.Position - transform.position; // the chassis: the car's root stays at the grid
                diff.z = 0;
                float distance = diff.magnitude;

                if (distance < 4f)
                {
                    // Closer cars get a stronger push. At distance 0, mod is 7, giving an upward
                    // force of 175 and a torque of 700. At distance 3.9, mod is 3.1, giving a
                    // force of 77.5 and a torque of 310.
                    float mod = (7f - distance);
                    player.GetComponent<CarController>().chassis.Sleep();
                    player.GetComponent<CarController>().chassis.AddForce(new Vector2(1f, mod * 25f));
                    player.GetComponent<CarController>().chassis.AddTorque(mod * 100f);
                }
            }

            Destroy(gameObject);
        }
    }
}
