/*
 * Reports any 2D or 3D trigger entry by an object under a NetworkPlayer through one delegate,
 * passing that player's owner byte and the entering object. Nothing is raised when there is no
 * subscriber.
 */
using UnityEngine;

public class PlayerTrigger : MonoBehaviour
{
	public delegate void PlayerEnterTrigger(byte playerId, GameObject playerObject);

    public PlayerEnterTrigger playerEnterTrigger;

    public void OnTriggerEnter2D(Collider2D collision)
	{
        NetworkPlayer player = collision.gameObject.GetComponentInParent<NetworkPlayer>();
        if(player != null && playerEnterTrigger != null)
		{
            playerEnterTrigger(player.owner, collision.gameObject);
        }
	}

    private void OnTriggerEnter(Collider other)
    {
        NetworkPlayer player = other.gameObject.GetComponentInParent<NetworkPlayer>();
        if (player != null && playerEnterTrigger != null)
        {
            playerEnterTrigger(player.owner, other.gameObject);
        }
    }
}
