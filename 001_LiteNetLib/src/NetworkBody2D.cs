/*
 * Keeps a Rigidbody2D in step across peers. On the owning peer, FixedUpdate checks every sendDelay
 * fixed steps which fields have drifted from lastNetworkState and stores them in networkBitsDirty.
 * Serialize then writes a flag byte followed by only those fields and records them as the new
 * baseline. On other peers, Deserialize reads the same layout, fills omitted fields from the last
 * applied state, and applies only frames newer than the last one. ApplyNetworkState sets
 * velocities, extrapolates position and rotation by the capped packet age, and pushes the
 * resulting jump into SyncTransform error offsets. Serialize and Deserialize must keep the field
 * order Position, Rotation, Velocity, AngularVelocity.
 */
using System.Linq;
using LiteNetLib.Utils;
using UnityEngine;

/***
 * 2D body networking. Will synchronize position, rotation, velocity and angularVelocity
 * Same restrictions and prediction behaviour applies as with NetworkBody.cs
 **/
[RequireComponent(typeof(Rigidbody2D))]
public class NetworkBody2D : NetworkComponent {
    /// <summary>
    /// Holds the last values written on the owner and the last applied state on receivers; it is
    /// the baseline for both the dirty check and for filling omitted fields.
    /// </summary>
    private BodyState lastNetworkState = new BodyState();
    /// <summary>
    /// Decremented on every fixed step, even on non-owners, but only an owner acts on it reaching
    /// zero or below.
    /// </summary>
    private int framesUntilSend;
    /// <summary>
    /// Serialize sets this to the local frame; Deserialize accepts only a strictly larger frame
    /// from the owner's info, and resets it to 0 on ownership change because each player's frames
    /// are counted separately.
    /// </summary>
    private uint lastAppliedFrame;
    /// <summary>
    /// Number of fixed steps between dirty checks; with a 0.02 s fixed step that is about 0.24 s.
    /// </summary>
    private const int sendDelay = 12;
    private Rigidbody2D myBody;
    /// <summary>
    /// Stays null when smoothing is disabled, and every smoothing step below is skipped.
    /// </summary>
    private SyncTransform[] smoothTransforms;

    public override void Serialize(NetDataWriter writer) {
        // The uint flags are truncated to a byte. A full send sets UInt32.MaxValue, which becomes
        // 0xFF here, so all four tests below pass and the complete state is written.
        lastNetworkState.dirtyBits = (byte)networkBitsDirty;
        writer.Put(lastNetworkState.dirtyBits);
        if ((networkBitsDirty & (uint)BodyDirtyBits.Position) != 0) {
            NetworkUtils.Put(writer, myBody.position);
            lastNetworkState.position = myBody.position;
        }
        if ((networkBitsDirty & (uint)BodyDirtyBits.Rotation) != 0) {
            // Rigidbody2D rotation is a single float in degrees, written uncompressed.
            writer.Put(myBody.rotation);
            lastNetworkState.rotation = myBody.rotation;
        }
        if ((networkBitsDirty & (uint)BodyDirtyBits.Velocity) != 0) {
            NetworkUtils.Put(writer, myBody.velocity);
            lastNetworkState.velocity = myBody.velocity;
        }
        if ((networkBitsDirty & (uint)BodyDirtyBits.AngularVelocity) != 0) {
            writer.Put(myBody.angularVelocity);
            lastNetworkState.angularVelocity = myBody.angularVelocity;
        }
        // Stamps the local frame so a later incoming update for this component is applied only if
        // its frame is newer.
        lastAppliedFrame = Network.Scene.Frame;
    }

    public override void Deserialize(NetDataReader reader, byte sender) {
        // Deserialize first, to attempt to minimize time spent deserializing
        var recState = new BodyState();
        recState.dirtyBits = reader.GetByte();
        // Each omitted field falls back to the last applied value, so recState is always a
        // complete state.
        recState.position = ((recState.dirtyBits & (int)BodyDirtyBits.Position) != 0) ? NetworkUtils.GetVector2(reader) : lastNetworkState.position;
        recState.rotation = ((recState.dirtyBits & (int)BodyDirtyBits.Rotation) != 0) ? reader.GetFloat() : lastNetworkState.rotation;
        recState.velocity = ((recState.dirtyBits & (int)BodyDirtyBits.Velocity) != 0) ? NetworkUtils.GetVector2(reader) : lastNetworkState.velocity;
        recState.angularVelocity = ((recState.dirtyBits & (int)BodyDirtyBits.AngularVelocity) != 0) ? reader.GetFloat() : lastNetworkState.angularVelocity;

        // A packet from a different sender takes ownership. lastAppliedFrame goes to 0 so the new
        // owner's first frame passes the check below whatever its number.
        if (owner != sender && allowOwnershipTransfer) {
            owner = sender;
            lastAppliedFrame = 0;
        }

        // NetworkInfo resolves through owner, which is now the sender. An equal frame is skipped:
        // with lastAppliedFrame 40, a packet at frame 40 is ignored and one at 41 is applied.
        if (NetworkInfo.LastReceivedFrame > lastAppliedFrame) {
            lastAppliedFrame = NetworkInfo.LastReceivedFrame;
            lastNetworkState = recState;
            ApplyNetworkState();
        }
    }

    /// <summary>
    /// networkBitsDirty is overwritten rather than combined here; SendUpdateForChannel clears it
    /// after Serialize runs.
    /// </summary>
    public void FixedUpdate() {
        framesUntilSend--;
        if (IsLocalPlayer) {
            if (framesUntilSend <= 0) {
                framesUntilSend = sendDelay;
                networkBitsDirty = GetDirtyBits(lastNetworkState, myBody);
            }
        }
    }

    /// <summary>
    /// Cached in Awake because Start and the physics callbacks all read myBody.
    /// </summary>
    void Awake() {
        myBody = GetComponent<Rigidbody2D>();
    }

    private void Start() {
        if (Network.EnableSmoothing) {
            // Searches the whole hierarchy from the root, inactive objects included, for
            // SyncTransforms that target this exact body.
            smoothTransforms = transform.root.GetComponentsInChildren<SyncTransform>(true).Where(arg => arg.targetBody == myBody).ToArray();
        }
    }

    /// <summary>
    /// When a body owned by the local player touches this one and we do not own it yet, we take it.
    /// Marking every bit dirty and zeroing framesUntilSend makes the next FixedUpdate run a dirty
    /// check.
    /// </summary>
    public void OnCollisionEnter2D(Collision2D collision) {
        if (allowOwnershipTransfer) {
            NetworkBody2D body = collision.gameObject.GetComponentInParent<NetworkBody2D>();
            if (body != null) {
                if (body.owner == Network.playerId && body.owner != owner) { //Own another object
                    owner = body.owner;
                    networkBitsDirty = ~0u;
                    framesUntilSend = 0;
                }
            }
        }
    }

    //Smooth our predicted movement between updates so movements do not show any sudden jerk
    private void ApplyNetworkState() {
        // Only an upper cap is applied. For example, an estimated age of 0.12 s becomes 0.05 s.
        float packetAge = Mathf.Min(NetworkInfo.EstimatedLastPacketAge, 0.05f);

        // The old position and rotation are added here and the new ones subtracted after the move.
        // Each error therefore gains old minus new: a body moved from (1,0) to (1.5,0) adds
        // (-0.5,0).
        if (smoothTransforms != null) {
            for (int i = 0; i < smoothTransforms.Length; i++) {
                var smoothTransform = smoothTransforms[i];
                if ((lastNetworkState.dirtyBits & (int)BodyDirtyBits.Position) != 0) {
                    smoothTransform.positionError += new Vector3(smoothTransform.targetBody.position.x, smoothTransform.targetBody.position.y, 0);
                }
                if ((lastNetworkState.dirtyBits & (int)BodyDirtyBits.Rotation) != 0) {
                    smoothTransform.rotationError += smoothTransform.targetBody.rotation;
                }
            }
        }

        // Velocities are set before position so the extrapolation below uses the received velocity
        // when one arrived, or the current one otherwise.
        if ((lastNetworkState.dirtyBits & (int)BodyDirtyBits.Velocity) != 0) {
            myBody.velocity = lastNetworkState.velocity;
        }
        if ((lastNetworkState.dirtyBits & (int)BodyDirtyBits.AngularVelocity) != 0) {
            myBody.angularVelocity = lastNetworkState.angularVelocity;
        }
        if ((lastNetworkState.dirtyBits & (int)BodyDirtyBits.Position) != 0) {
            // For example, received position (2,3), velocity (4,0) and age 0.05 give (2.2,3).
            myBody.position = lastNetworkState.position + myBody.velocity * packetAge;
        }
        if ((lastNetworkState.dirtyBits & (int)BodyDirtyBits.Rotation) != 0) {
            // Rotation is extrapolated in degrees. For example, 90 plus 30 deg/s times 0.05 s
            // gives 91.5.
            myBody.rotation = lastNetworkState.rotation + myBody.angularVelocity * packetAge;
        }
        // Copies the body position into the transform now, keeping the transform's own z, so the
        // visual reflects the correction immediately.
        transform.position = new Vector3(myBody.position.x, myBody.position.y, transform.position.z);

        if (smoothTransforms != null) {
            foreach (var smoothTransform in smoothTransforms) {
                if ((lastNetworkState.dirtyBits & (int)BodyDirtyBits.Position) != 0) {
                    smoothTransform.positionError -= new Vector3(myBody.position.x, myBody.position.y, 0);
                }
                if ((lastNetworkState.dirtyBits & (int)BodyDirtyBits.Rotation) != 0) {
                    smoothTransform.rotationError -= myBody.rotation;
                }
            }
        }
    }

    /// <summary>
    /// Bit positions are part of the wire format and must match on sender and receiver.
    /// </summary>
    enum BodyDirtyBits : byte {
        Position = 1 << 0,
        Rotation = 1 << 1,
        Velocity = 1 << 2,
        AngularVelocity = 1 << 3,
    }

    //We will not transmit anything if the Rigidbody2D is sleeping
    private byte GetDirtyBits(BodyState state, Rigidbody2D body) {
        // Returning 0 leaves networkBitsDirty empty, so SendUpdateForChannel writes nothing for
        // this component.
        if (!body.IsAwake()) {
            return 0;
        }
        byte bits = 0;
        // A squared threshold of 0.04 means a 0.2-unit move. Rotation and angular velocity use 0.5
        // degrees and 0.5 degrees per second, and velocity uses a 0.2 difference.
        if ((state.position - body.position).sqrMagnitude > 0.04f) {
            bits |= (byte)BodyDirtyBits.Position;
        }
        if (Mathf.Abs(state.rotation - body.rotation) > 0.5f) {
            bits |= (byte)BodyDirtyBits.Rotation;
        }
        if ((state.velocity - body.velocity).sqrMagnitude > 0.04f) {
            bits |= (byte)BodyDirtyBits.Velocity;
        }
        if (Mathf.Abs(state.angularVelocity - body.angularVelocity) > 0.5f) {
            bits |= (byte)BodyDirtyBits.AngularVelocity;
        }
        return bits;
    }

    /// <summary>
    /// One snapshot of the synchronized fields, plus the flags that say which ones came from the
    /// wire.
    /// </summary>
    class BodyState {
        public byte dirtyBits;
        public Vector2 position;
        public float rotation;
        public Vector2 velocity;
        public float angularVelocity;
    }
}
