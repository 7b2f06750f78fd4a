using UnityEngine;

public class Collectible : MonoBehaviour
{
    public RacingGameMode racingGame;
    // Start is called before the first frame update
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
    }

    /// <summary>
    /// Only objects tagged "Player" that have a CarController in a parent collect; the pickup is
    /// destroyed only then.
    /// </summary>
    void OnTriggerEnter2D(Collider2D col)
    {       
        if (col.gameObject.tag == "Player") {
            CarController player = col.gameObject.GetComponentInParent<CarController>();
            if (player != null)
            {
                player.OnCollected(player.throwablePrefab);
                Destroy(gameObject);
            }
        }
    }
}
