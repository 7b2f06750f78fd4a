using System.Linq;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

/***
 * 3D body networking. Will synchronize position, rotation, velocity and angularVelocity
 * Unbelievably ugly implementation details:
 * Velocity, angularVelocity and position is applied in a slightly weird manner:
 * first, velocity and angularVelocity is applied to the body,
 * Then, the velocities are ignored, and the position of the body is moved linearly towards
 *   position + velocity * delta, stopping at the first obstacle found by a sweep test.
 * Clearly this is inaccurate, but it makes for smooth movement of the object.
 *
 * The reasoning is: A spaceship may be pushed around by an explosion (which can be networked, somehow, somewhere else)
 * - this means the physics subsystem is problably more accurate than what can be synchronized in synchronized time, and predicted bodies do not collide
 *    (A body being pushed into a wall should be locally computed, and not interpolated, to minimize effects of wall-clipping)
 **/
[RequireComponent(typeof(Rigidbody))]
public class NetworkBody : NetworkComponent {
    /// <summary>
    /// The countdown in FixedUpdate recomputes dirty bits at most once every 20 fixed steps while
    /// this node owns the body. At a 0.02 s fixed step, that is every 0.4 s.
    /// </summary>
    private const int sendDelay = 20;

    /// <summary>
    /// On the owner, this is the state last written. On receivers, it is the state last accepted.
    /// Fields missing from a packet are filled from it on both sides, so both sides start from the
    /// same defaults.
    /// </summary>
    private BodyState lastNetworkState = new BodyState();
    private int framesUntilSend;
    private uint lastAppliedFrame;
    private SyncTransform[] smoothTransforms;
    private Rigidbody myBody;

    public override void Serialize(NetDataWriter writer) {
        // The dirty bits are truncated to a byte, and only the low four bits are meaningful. A
        // full mask of ~0u becomes 0xFF, which writes all four fields. The write order here must
        // match the read order in Deserialize.
        lastNetworkState.dirtyBits = (byte)networkBitsDirty;
        writer.Put(lastNetworkState.dirtyBits);
        if ((networkBitsDirty & (uint)BodyDirtyBits.Position) != 0) {
            NetworkUtils.PutCompressed(writer, myBody.position);
            lastNetworkState.position = myBody.position;
        }
        if ((networkBitsDirty & (uint)BodyDirtyBits.Rotation) != 0) {
            NetworkUtils.PutNormalized(writer, myBody.rotation);
            lastNetworkState.rotation = myBody.rotation;
        }
        if ((networkBitsDirty & (uint)BodyDirtyBits.Velocity) != 0) {
            NetworkUtils.PutCompressed(writer, myBody.velocity);
            lastNetworkState.velocity = myBody.velocity;
        }
        if ((networkBitsDirty & (uint)BodyDirtyBits.AngularVelocity) != 0) {
            NetworkUtils.PutCompressed(writer, myBody.angularVelocity);
            lastNetworkState.angularVelocity = myBody.angularVelocity;
        }
        // Stamps our own frame. Incoming packets whose sender frame is not newer than this are
        // then ignored in Deserialize.
        lastAppliedFrame = Network.Scene.Frame;
    }

    public override void Deserialize(NetDataReader reader, byte sender) {
        PlayerNetworkInfo sendInfo = Network.Scene.GetPlayerNetworkInfo(sender);

        // Deserialize first, to minimize time spent deserializing
        var recState = new BodyState();
        // Every flagged field is read even if the state is later discarded. The same reader
        // continues with the next component in the packet, so skipping a read would misalign it.
        recState.dirtyBits = reader.GetByte();
        recState.position = ((recState.dirtyBits & (int)BodyDirtyBits.Position) != 0) ? NetworkUtils.GetCompressedVector3(reader) : lastNetworkState.position;
        recState.rotation = ((recState.dirtyBits & (int) BodyDirtyBits.Rotation) != 0) ? NetworkUtils.GetNormalizedQuaternion(reader) : lastNetworkState.rotation;
        recState.velocity = ((recState.dirtyBits & (int) BodyDirtyBits.Velocity) != 0) ? NetworkUtils.GetCompressedVector3(reader) : lastNetworkState.velocity;
        recState.angularVelocity = ((recState.dirtyBits & (int) BodyDirtyBits.AngularVelocity) != 0) ? NetworkUtils.GetCompressedVector3(reader) : lastNetworkState.angularVelocity;

        // Ownership follows the sender. Resetting the frame lets the new owner's first packet
        // through, because its frame numbers were being compared against our own frame counter.
        if (owner != sender && allowOwnershipTransfer) {
            owner = sender;
            lastAppliedFrame = 0;
        }

        // NetworkInfo looks up the owner, which was just updated above. This check must therefore
        // stay after the ownership change.
        if (NetworkInfo.LastReceivedFrame > lastAppliedFrame) {
            lastAppliedFrame = NetworkInfo.LastReceivedFrame;
            lastNetworkState = recState;
            ApplyNetworkState();
        }
    }

    void Awake() {
        myBody = GetComponent<Rigidbody>();
    }

    private void Start() {
        if (Network.EnableSmoothing) {
            // Includes inactive children under the root, but only those whose target is this
            // body's transform.
            smoothTransforms = transform.root.GetComponentsInChildren<SyncTransform>(true).Where(arg => arg.target == myBody.transform).ToArray();
        }
    }

    public void FixedUpdate() {
        // Decrements even when not the owner, so after taking ownership a send is due immediately
        // unless the counter was reset.
        framesUntilSend--;
        if (IsLocalPlayer) {
            if (framesUntilSend <= 0) {
                framesUntilSend = sendDelay;
                // The scene clears networkBitsDirty after serializing. An empty result means
                // nothing is sent this round.
                networkBitsDirty = GetDirtyBits(lastNetworkState, myBody);
            }
        }
    }

    void Update() {
    }

    public void OnCollisionEnter(Collision collision) {
        if (allowOwnershipTransfer) {
            NetworkBody body = collision.gameObject.GetComponentInParent<NetworkBody>();
            if (body != null) {
                // Only claims this body when the other body is owned locally. It marks everything
                // dirty and zeroes the countdown, so the dirty bits are recomputed on the next
                // fixed step.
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
        // The pre-correction pose is added here and the post-correction pose is subtracted below,
        // so the error holds old minus new. Example: moving from (0,0,0) to (1,0,0) adds (-1,0,0).
        if (smoothTransforms != null) {
            for (int i = 0; i < smoothTransforms.Length; i++) {
                var smoothTransform = smoothTransforms[i];
                if ((lastNetworkState.dirtyBits & (int)BodyDirtyBits.Position) != 0) {
                    smoothTransform.positionError += myBody.position;
                }
                if ((lastNetworkState.dirtyBits & (int)BodyDirtyBits.Rotation) != 0) {
                    smoothTransform.rotationError3D = myBody.rotation * smoothTransform.rotationError3D;
                }
            }
        }

        //Negative estimated packet age means old packets arrived the same time as new,
        //which implies jitter, which is evil
        float packetAge = NetworkInfo.EstimatedLastPacketAge;
        // Only the upper bound is clamped. A negative age passes through unchanged and
        // extrapolates backwards.
        packetAge = Mathf.Min(packetAge, Network.MaxPredictionTime);
        var predictedState = new BodyState();
        // Fields not flagged in this packet keep the body's own simulated value, not the stored
        // network value.
        predictedState.position = ((lastNetworkState.dirtyBits & (int)BodyDirtyBits.Position) != 0) ? lastNetworkState.position : myBody.position;
        predictedState.rotation = ((lastNetworkState.dirtyBits & (int)BodyDirtyBits.Rotation) != 0) ? lastNetworkState.rotation : myBody.rotation;
        predictedState.velocity = ((lastNetworkState.dirtyBits & (int)BodyDirtyBits.Velocity) != 0) ? lastNetworkState.velocity : myBody.velocity;
        predictedState.angularVelocity = ((lastNetworkState.dirtyBits & (int)BodyDirtyBits.AngularVelocity) != 0) ? lastNetworkState.angularVelocity : myBody.angularVelocity;

        Vector3 effectiveVelocity = predictedState.velocity;
        // Z is dropped only for the extrapolated move. The body still receives the full velocity
        // below.
        effectiveVelocity.z = 0;

		myBody.rotation = predictedState.rotation;
        myBody.velocity = predictedState.velocity;
        myBody.angularVelocity = predictedState.angularVelocity;

        //Move linearly towards the predicted position during the packet age
        //This is not completely accurate and will move us through walls, so we need to tread lightly
        //One technique is to only interpolate one way: We do not want to be behind the prediction
        Vector3 delta = predictedState.position + effectiveVelocity * packetAge - myBody.position;
        float mag = delta.magnitude;
        RaycastHit hit;
        Vector3 dir = delta / mag;
        // The sweep stops the move at the first obstacle along the path. A zero-length move skips
        // the sweep.
        if (mag > 0f && myBody.SweepTest(dir, out hit, mag)) {
            myBody.position += hit.distance * dir;
        } else {
            myBody.position += delta;
        }

        if (smoothTransforms != null) {
            foreach (var smoothTransform in smoothTransforms) {
                if ((lastNetworkState.dirtyBits & (int)BodyDirtyBits.Position) != 0) {
                    smoothTransform.positionError -= myBody.position;
                }
                if ((lastNetworkState.dirtyBits & (int)BodyDirtyBits.Rotation) != 0) {
                    // Mirrors the step above. The error becomes inverse(new) * old * previous
                    // error.
                    smoothTransform.rotationError3D = Quaternion.Inverse(myBody.rotation) * smoothTransform.rotationError3D;
                }
            }
        }
    }

    /// <summary>
    /// These values are the wire format and must be identical on every node.
    /// </summary>
    enum BodyDirtyBits : byte {
        Position = 1 << 0,
        Rotation = 1 << 1,
        Velocity = 1 << 2,
        AngularVelocity = 1 << 3,
    }

    private byte GetDirtyBits(BodyState state, Rigidbody body) {
        byte bits = 0;
        // A squared threshold of 0.04 means a 0.2 unit distance or a 0.2 unit/s velocity change.
        // The angle threshold is 0.5 degrees. For angular velocity, 0.5 squared means about 0.71
        // rad/s.
        if ((state.position - body.position).sqrMagnitude > 0.04f) {
            bits |= (byte)BodyDirtyBits.Position;
        }
        if (Quaternion.Angle(state.rotation, body.rotation) > 0.5f) {
            bits |= (byte)BodyDirtyBits.Rotation;
        }
        if ((state.velocity - body.velocity).sqrMagnitude > 0.04f) {
            bits |= (byte)BodyDirtyBits.Velocity;
        }
        if ((state.angularVelocity - body.angularVelocity).sqrMagnitude > 0.5f) {
            bits |= (byte)BodyDirtyBits.AngularVelocity;
        }
        return bits;
    }

    /// <summary>
    /// This is a reference type. Accepting a packet replaces the whole stored object rather than
    /// copying its fields.
    /// </summary>
    class BodyState {
        public byte dirtyBits;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 velocity;
        public Vector3 angularVelocity;
    }
}
