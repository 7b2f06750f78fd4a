using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

/// <summary>
/// Serialize and Deserialize of each subclass must write and read exactly the same fields in the
/// same order. Components share one packet with no length prefix.
/// </summary>
public abstract class NetworkComponent : MonoBehaviour {
    //For internal use and debugging only, not to be touched!
    [HideInInspector]
    public int id;
    //Identification of the object's owner!
    public byte owner;

    public bool allowOwnershipTransfer = true;
    [HideInInspector]
    public DeliveryMethod preferredNetworkChannel = DeliveryMethod.Unreliable;
    [HideInInspector]
    public uint networkBitsDirty;

    public abstract void Serialize(NetDataWriter writer);

    //Sender has the HostPlayerId on a client 
    public abstract void Deserialize(NetDataReader reader, byte sender);

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor. This registers the
    /// component with the first NetworkScene found, which assigns its id.
    /// </summary>
    public void Reset() {
        if (enabled) {
            NetworkScene scene = FindObjectOfType<NetworkScene>();
            scene.RegisterComponent(this);
        }
    }

    public virtual void SerializeCreate(NetDataWriter writer) {
    }

    public virtual void DeserializeCreate(NetDataReader reader) {
    }

    public bool IsLocalPlayer {
        // True when the owner matches this node's player id. Only such components are sent by the
        // scene.
        get { return Network.playerId == owner; }
    }

    public PlayerNetworkInfo NetworkInfo {
        // Looks up the owner's info, creating an empty entry on first access.
        get { return Network.Scene.GetPlayerNetworkInfo(owner); }
    }
}
