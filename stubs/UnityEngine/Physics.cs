// Part of the stand-in for the Unity engine: plain 3D and 2D physics.
// Bodies integrate forces and velocity each fixed step (no gravity, no contact response); a body's pose is
// its transform's pose. Colliders are tested as axis-aligned world boxes to send trigger and collision
// messages. Wheels (WheelCollider, WheelJoint2D) are always grounded: a motor pushes its body along the
// wheel's heading (force = torque / radius), and the ground holds a wheeled body level (no vertical speed,
// no pitch or roll). Raycast and SweepTest use the colliders' boxes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum ForceMode2D { Force = 0, Impulse = 1 }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
        FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }
    [Flags]
    public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezePosition = 3, FreezeRotation = 4, FreezeAll = 7 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum RigidbodyInterpolation2D { None, Interpolate, Extrapolate }
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CapsuleDirection2D { Vertical, Horizontal }

    // ---------- 3D ----------

    public class Rigidbody : Component
    {
        Vector3? m_inertia;
        [NonSerialized] Vector3 m_velocity, m_angularVelocity;
        [NonSerialized] internal Vector3 acc, dv, angAcc, dw;
        [NonSerialized] internal Vector3? movePosition;
        [NonSerialized] internal Quaternion? moveRotation;
        [NonSerialized] internal bool sleeping;
        public float mass = 1f, drag = 0f, angularDrag = 0.05f, maxAngularVelocity = 7f;
        public bool isKinematic, useGravity = true, detectCollisions = true;
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;
        public Vector3 centerOfMass;
        public Quaternion inertiaTensorRotation = Quaternion.identity;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 velocity { get => m_velocity; set { m_velocity = value; sleeping = false; } }
        public Vector3 angularVelocity { get => m_angularVelocity; set { m_angularVelocity = value; sleeping = false; } }
        public Vector3 worldCenterOfMass => position + rotation * centerOfMass;
        public Vector3 inertiaTensor { get => m_inertia ?? DefaultInertia(); set => m_inertia = value; }

        Vector3 DefaultInertia()
        {
            var b = new Bounds(position, Vector3.zero); bool any = false;
            foreach (var c in GetComponentsInChildren<Collider>())
                if (!(c is WheelCollider) && ReferenceEquals(c.attachedRigidbody, this)) { if (any) b.Encapsulate(c.bounds); else b = c.bounds; any = true; }
            var s = any ? b.size : Vector3.one;
            return mass / 12f * new Vector3(s.y * s.y + s.z * s.z, s.x * s.x + s.z * s.z, s.x * s.x + s.y * s.y);
        }
        Vector3 InverseInertia(Vector3 torque)
        {
            var r = rotation * inertiaTensorRotation; var i = inertiaTensor;
            var l = Quaternion.Inverse(r) * torque;
            return r * new Vector3(i.x > 0f ? l.x / i.x : 0f, i.y > 0f ? l.y / i.y : 0f, i.z > 0f ? l.z / i.z : 0f);
        }
        float InvMass => mass > 0f ? 1f / mass : 0f;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: acc += force * InvMass; break;
                case ForceMode.Acceleration: acc += force; break;
                case ForceMode.Impulse: dv += force * InvMass; break;
                default: dv += force; break;
            }
            sleeping = false;
        }
        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);
        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) => AddForce(rotation * force, mode);
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: angAcc += InverseInertia(torque); break;
                case ForceMode.Acceleration: angAcc += torque; break;
                case ForceMode.Impulse: dw += InverseInertia(torque); break;
                default: dw += torque; break;
            }
            sleeping = false;
        }
        public void AddTorque(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddTorque(new Vector3(x, y, z), mode);
        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => AddTorque(rotation * torque, mode);
        public void AddForceAtPosition(Vector3 force, Vector3 point, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(point - worldCenterOfMass, force), mode);
        }
        public void MovePosition(Vector3 p) { movePosition = p; }
        public void MoveRotation(Quaternion r) { moveRotation = r; }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => m_velocity + Vector3.Cross(m_angularVelocity, worldPoint - worldCenterOfMass);
        public Vector3 GetRelativePointVelocity(Vector3 localPoint) => GetPointVelocity(transform.TransformPoint(localPoint));
        public bool IsSleeping() => sleeping;
        public void Sleep() { sleeping = true; m_velocity = m_angularVelocity = Vector3.zero; }
        public void WakeUp() { sleeping = false; }

        // Moves the body's boxes along the direction; boxes it already overlaps are not obstacles.
        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            if (!Physics.Finite(direction) || direction.sqrMagnitude < 1e-12f || float.IsNaN(maxDistance)) return false;
            var dir = direction.normalized;
            var mine = new List<Collider>();
            var all = Physics.LiveColliders();
            foreach (var c in all) if (!c.isTrigger && ReferenceEquals(c.attachedRigidbody, this)) mine.Add(c);
            bool found = false; float best = maxDistance;
            foreach (var o in all)
            {
                if (ReferenceEquals(o.attachedRigidbody, this) || (o.isTrigger && !Physics.HitsTriggers(queryTriggerInteraction))) continue;
                var ob = o.bounds;
                foreach (var m in mine)
                {
                    var mb = m.bounds;
                    var grown = new Bounds(ob.center, ob.size + mb.size);
                    if (grown.Contains(mb.center) || !grown.IntersectRay(mb.center, dir, out float d) || d > best) continue;
                    best = d; found = true;
                    hitInfo = new RaycastHit { distance = d, point = mb.center + dir * d, normal = -dir, collider = o };
                }
            }
            return found;
        }

        internal void Step(float dt, bool grounded)
        {
            if (movePosition.HasValue) { position = movePosition.Value; movePosition = null; }
            if (moveRotation.HasValue) { rotation = moveRotation.Value; moveRotation = null; }
            if (isKinematic || sleeping) { acc = dv = angAcc = dw = Vector3.zero; return; }
            var v = m_velocity + acc * dt + dv;
            var w = m_angularVelocity + angAcc * dt + dw;
            acc = dv = angAcc = dw = Vector3.zero;
            v *= Mathf.Clamp01(1f - drag * dt);
            w *= Mathf.Clamp01(1f - angularDrag * dt);
            if (grounded) { v.y = 0f; w = new Vector3(0f, w.y, 0f); }
            var c = constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
            if (!Physics.Finite(v)) v = Vector3.zero;
            if (!Physics.Finite(w)) w = Vector3.zero;
            m_velocity = v; m_angularVelocity = w;
            if (v.sqrMagnitude > 0f) position += v * dt;
            float speed = w.magnitude;
            if (speed > 0f) rotation = (Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, w / speed) * rotation).normalized;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger;
        public float contactOffset = 0.01f;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => Physics.WorldBox(transform, LocalBox());
        internal virtual Bounds LocalBox() => new Bounds(Vector3.zero, Vector3.one);
        internal bool Live => this && enabled && gameObject.activeInHierarchy;
        public Vector3 ClosestPointOnBounds(Vector3 p) => bounds.ClosestPoint(p);
    }
    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds LocalBox() => new Bounds(center, size);
    }
    public class SphereCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f;
        internal override Bounds LocalBox() => new Bounds(center, Vector3.one * (2f * radius));
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f, height = 2f; public int direction = 1;
        internal override Bounds LocalBox()
        {
            var s = Vector3.one * (2f * radius); s[Mathf.Clamp(direction, 0, 2)] = Math.Max(height, 2f * radius);
            return new Bounds(center, s);
        }
    }
    // Without a mesh the collider is the unit cube of its transform.
    public class MeshCollider : Collider { public bool convex; }

    [Serializable] public struct JointSpring { public float spring, damper, targetPosition; }
    [Serializable] public struct WheelFrictionCurve { public float extremumSlip, extremumValue, asymptoteSlip, asymptoteValue, stiffness; }

    public class WheelCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, mass = 20f, suspensionDistance = 0.3f, forceAppPointDistance, wheelDampingRate = 0.25f;
        public float motorTorque, brakeTorque, steerAngle;
        public JointSpring suspensionSpring = new JointSpring { spring = 35000f, damper = 4500f, targetPosition = 0.5f };
        public WheelFrictionCurve forwardFriction = new WheelFrictionCurve { extremumSlip = 0.4f, extremumValue = 1f, asymptoteSlip = 0.8f, asymptoteValue = 0.5f, stiffness = 1f };
        public WheelFrictionCurve sidewaysFriction = new WheelFrictionCurve { extremumSlip = 0.2f, extremumValue = 1f, asymptoteSlip = 0.5f, asymptoteValue = 0.75f, stiffness = 1f };
        [NonSerialized] internal float m_rpm, spin;
        public float rpm => m_rpm;
        public bool isGrounded => Live;
        public float sprungMass
        {
            get
            {
                var body = attachedRigidbody; if (body == null) return 0f;
                int n = 0; foreach (var w in body.GetComponentsInChildren<WheelCollider>()) if (ReferenceEquals(w.attachedRigidbody, body)) n++;
                return body.mass / Math.Max(1, n);
            }
        }
        internal override Bounds LocalBox() => new Bounds(center, Vector3.one * (2f * radius));
        public void ConfigureVehicleSubsteps(float speedThreshold, int stepsBelowThreshold, int stepsAboveThreshold) { }
        public void GetWorldPose(out Vector3 pos, out Quaternion quat)
        {
            pos = transform.TransformPoint(center);
            quat = transform.rotation * Quaternion.Euler(0f, steerAngle, 0f) * Quaternion.Euler(spin, 0f, 0f);
        }
        internal Vector3 Heading => transform.rotation * (Quaternion.Euler(0f, steerAngle, 0f) * Vector3.forward);
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform { get { var b = rigidbody; return b != null ? b.transform : collider != null ? collider.transform : null; } }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float separation { get; internal set; }
        public Collider thisCollider { get; internal set; }
        public Collider otherCollider { get; internal set; }
    }

    public class Collision
    {
        internal ContactPoint[] m_contacts = new ContactPoint[0];
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        public Vector3 impulse { get; internal set; }
        public GameObject gameObject => rigidbody != null ? rigidbody.gameObject : collider != null ? collider.gameObject : null;
        public Transform transform => rigidbody != null ? rigidbody.transform : collider != null ? collider.transform : null;
        public ContactPoint[] contacts => (ContactPoint[])m_contacts.Clone();
        public int contactCount => m_contacts.Length;
        public ContactPoint GetContact(int index) => m_contacts[index];
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers = true;
        public static bool autoSimulation = true;
        public static bool autoSyncTransforms;
        static readonly uint[] ignored = new uint[32];
        static readonly PairTracker tracker = new PairTracker();

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) => PairTracker.SetIgnore(ignored, layer1, layer2, ignore);
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => PairTracker.GetIgnore(ignored, layer1, layer2);
        public static void SyncTransforms() { }

        internal static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
        internal static bool HitsTriggers(QueryTriggerInteraction q) => q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            Vector3 c = local.center, e = local.extents, min = Vector3.one * float.PositiveInfinity, max = -min;
            for (int i = 0; i < 8; i++)
            {
                var p = t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                min = Vector3.Min(min, p); max = Vector3.Max(max, p);
            }
            var b = new Bounds(); b.SetMinMax(min, max); return b;
        }
        // Enabled colliders on active objects; wheel colliders only touch the ground, which is not modelled.
        internal static List<Collider> LiveColliders()
        {
            var list = new List<Collider>();
            foreach (var c in Object.FindObjectsOfType<Collider>()) if (!(c is WheelCollider) && c.Live) list.Add(c);
            return list;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        // Colliders that contain the origin are not hit, as in Unity.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            if (!Finite(origin) || !Finite(direction) || direction.sqrMagnitude < 1e-12f) return false;
            var dir = direction.normalized; bool found = false; float best = maxDistance;
            foreach (var c in LiveColliders())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && !HitsTriggers(queryTriggerInteraction))) continue;
                var b = c.bounds;
                if (b.Contains(origin) || !b.IntersectRay(origin, dir, out float d) || d > best) continue;
                best = d; found = true;
                var p = origin + dir * d;
                hitInfo = new RaycastHit { point = p, distance = d, normal = FaceNormal(b, p), collider = c };
            }
            return found;
        }
        internal static Vector3 FaceNormal(Bounds b, Vector3 p)
        {
            Vector3 rel = p - b.center, e = b.extents; int axis = 0; float best = -1f;
            for (int i = 0; i < 3; i++) { float f = e[i] > 0f ? Math.Abs(rel[i]) / e[i] : 0f; if (f > best) { best = f; axis = i; } }
            var n = Vector3.zero; n[axis] = rel[axis] >= 0f ? 1f : -1f; return n;
        }

        public static void Simulate(float step)
        {
            if (step <= 0f) return;
            var wheeled = new HashSet<Rigidbody>(ReferenceEqualityComparer.Instance);
            var wheels = new List<WheelCollider>();
            foreach (var w in Object.FindObjectsOfType<WheelCollider>())
            {
                var body = w.Live ? w.attachedRigidbody : null;
                if (body == null) continue;
                wheels.Add(w); wheeled.Add(body);
                if (body.isKinematic) continue;
                float r = Math.Max(w.radius, 0.01f);
                var heading = w.Heading;
                if (w.motorTorque != 0f) body.AddForce(heading * (w.motorTorque / r * Math.Max(0f, w.forwardFriction.stiffness)));
                if (w.brakeTorque > 0f)
                {
                    float vf = Vector3.Dot(body.velocity + body.dv + body.acc * step, heading);
                    float dvBrake = Math.Min(Math.Abs(vf), w.brakeTorque / r / Math.Max(body.mass, 1e-6f) * step);
                    body.AddForce(-Math.Sign(vf) * dvBrake * heading, ForceMode.VelocityChange);
                }
            }
            foreach (var b in Object.FindObjectsOfType<Rigidbody>()) b.Step(step, wheeled.Contains(b));
            foreach (var w in wheels)
            {
                var body = w.attachedRigidbody;
                float vf = Vector3.Dot(body.GetPointVelocity(w.transform.position), w.Heading);
                w.m_rpm = vf / (2f * Mathf.PI * Math.Max(w.radius, 0.01f)) * 60f;
                w.spin = (w.spin + w.m_rpm * 6f * step) % 360f;
            }
            DetectContacts();
        }

        static readonly string[] triggerMsg = { "OnTriggerEnter", "OnTriggerStay", "OnTriggerExit" };
        static readonly string[] collisionMsg = { "OnCollisionEnter", "OnCollisionStay", "OnCollisionExit" };

        static void DetectContacts()
        {
            var entries = new List<PairTracker.Entry>();
            foreach (var c in LiveColliders())
            {
                var body = c.attachedRigidbody;
                entries.Add(new PairTracker.Entry { col = c, body = body, dynamic = body != null && !body.isKinematic, trigger = c.isTrigger, layer = c.gameObject.layer, box = c.bounds });
            }
            tracker.Update(entries, ignored, false, null, (a, b, trigger, phase) =>
            {
                var ca = (Collider)a; var cb = (Collider)b;
                if (trigger) { PairTracker.Deliver(ca, ca.attachedRigidbody, triggerMsg[phase], cb); PairTracker.Deliver(cb, cb.attachedRigidbody, triggerMsg[phase], ca); }
                else { PairTracker.Deliver(ca, ca.attachedRigidbody, collisionMsg[phase], MakeCollision(ca, cb, phase)); PairTracker.Deliver(cb, cb.attachedRigidbody, collisionMsg[phase], MakeCollision(cb, ca, phase)); }
            });
        }

        static Collision MakeCollision(Collider self, Collider other, int phase)
        {
            Rigidbody sb = self ? self.attachedRigidbody : null, ob = other ? other.attachedRigidbody : null;
            var col = new Collision { collider = other, rigidbody = ob };
            Vector3 sv = sb != null ? sb.velocity : Vector3.zero, ov = ob != null ? ob.velocity : Vector3.zero;
            col.relativeVelocity = ov - sv;
            if (phase == 2 || !self || !other) return col;
            PairTracker.Contact(self.bounds, other.bounds, false, out var point, out var normal, out float sep);
            float ms = sb != null && !sb.isKinematic ? sb.mass : float.PositiveInfinity, mo = ob != null && !ob.isKinematic ? ob.mass : float.PositiveInfinity;
            float meff = float.IsInfinity(ms) ? mo : float.IsInfinity(mo) ? ms : ms * mo / (ms + mo);
            if (float.IsInfinity(meff)) meff = 0f;
            col.impulse = normal * (meff * Math.Abs(Vector3.Dot(col.relativeVelocity, normal)));
            col.m_contacts = new[] { new ContactPoint { point = point, normal = normal, separation = sep, thisCollider = self, otherCollider = other } };
            return col;
        }
    }

    // ---------- 2D ----------

    public class PhysicsMaterial2D : Object
    {
        public float friction = 0.4f, bounciness = 0f;
        public PhysicsMaterial2D() { }
        public PhysicsMaterial2D(string name) { this.name = name; }
    }

    public class Rigidbody2D : Component
    {
        float m_rotation; float? m_inertia;
        [NonSerialized] Quaternion m_lastRotation;
        [NonSerialized] Vector2 m_velocity; [NonSerialized] float m_angularVelocity;
        [NonSerialized] internal Vector2 acc, dv; [NonSerialized] internal float angAcc, dw;
        [NonSerialized] internal Vector2? movePosition; [NonSerialized] internal float? moveRotation;
        [NonSerialized] internal bool sleeping, grounded;
        public float mass = 1f, drag = 0f, angularDrag = 0.05f, gravityScale = 1f;
        public Vector2 centerOfMass;
        public RigidbodyConstraints2D constraints;
        public RigidbodyInterpolation2D interpolation;
        public RigidbodyType2D bodyType = RigidbodyType2D.Dynamic;
        public bool simulated = true, useAutoMass, freezeRotation;
        public PhysicsMaterial2D sharedMaterial;

        public bool isKinematic { get => bodyType == RigidbodyType2D.Kinematic; set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic; }
        public Vector2 position
        {
            get => transform.position;
            set { var p = transform.position; transform.position = new Vector3(value.x, value.y, p.z); }
        }
        public float rotation
        {
            get
            {
                var q = transform.rotation;
                if (!q.Equals(m_lastRotation)) { m_rotation += Mathf.DeltaAngle(m_rotation, q.eulerAngles.z); m_lastRotation = q; }
                return m_rotation;
            }
            set { m_rotation = value; transform.rotation = Quaternion.Euler(0f, 0f, value); m_lastRotation = transform.rotation; }
        }
        public Vector2 velocity { get => m_velocity; set { m_velocity = value; sleeping = false; } }
        public float angularVelocity { get => m_angularVelocity; set { m_angularVelocity = value; sleeping = false; } }
        public float inertia
        {
            get
            {
                if (m_inertia.HasValue) return m_inertia.Value;
                var b = new Bounds(); bool any = false;
                foreach (var c in GetComponentsInChildren<Collider2D>())
                    if (ReferenceEquals(c.attachedRigidbody, this)) { if (any) b.Encapsulate(c.bounds); else b = c.bounds; any = true; }
                var s = any ? b.size : Vector3.one;
                return mass * (s.x * s.x + s.y * s.y) / 12f;
            }
            set => m_inertia = value;
        }
        public Vector2 worldCenterOfMass => GetRelativePoint(centerOfMass);
        float InvMass => mass > 0f ? 1f / mass : 0f;
        static Vector2 Rotate(Vector2 v, float deg)
        {
            float r = deg * Mathf.Deg2Rad, c = (float)Math.Cos(r), s = (float)Math.Sin(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }
        public Vector2 GetVector(Vector2 worldVector) => Rotate(worldVector, -rotation);
        public Vector2 GetRelativeVector(Vector2 localVector) => Rotate(localVector, rotation);
        public Vector2 GetPoint(Vector2 worldPoint) => Rotate(worldPoint - position, -rotation);
        public Vector2 GetRelativePoint(Vector2 localPoint) => position + Rotate(localPoint, rotation);
        public Vector2 GetPointVelocity(Vector2 worldPoint)
        {
            var r = worldPoint - worldCenterOfMass;
            return m_velocity + new Vector2(-r.y, r.x) * (m_angularVelocity * Mathf.Deg2Rad);
        }

        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
        {
            if (bodyType != RigidbodyType2D.Dynamic) return;
            if (mode == ForceMode2D.Force) acc += force * InvMass; else dv += force * InvMass;
            sleeping = false;
        }
        public void AddRelativeForce(Vector2 relativeForce, ForceMode2D mode = ForceMode2D.Force) => AddForce(GetRelativeVector(relativeForce), mode);
        public void AddForceAtPosition(Vector2 force, Vector2 position, ForceMode2D mode = ForceMode2D.Force)
        {
            AddForce(force, mode);
            var r = position - worldCenterOfMass;
            AddTorque(r.x * force.y - r.y * force.x, mode);
        }
        public void AddTorque(float torque, ForceMode2D mode = ForceMode2D.Force)
        {
            if (bodyType != RigidbodyType2D.Dynamic) return;
            float i = inertia, a = i > 0f ? torque / i * Mathf.Rad2Deg : 0f;
            if (mode == ForceMode2D.Force) angAcc += a; else dw += a;
            sleeping = false;
        }
        public void MovePosition(Vector2 p) { movePosition = p; }
        public void MoveRotation(float angle) { moveRotation = angle; }
        public bool IsAwake() => !sleeping;
        public bool IsSleeping() => sleeping;
        public void Sleep() { sleeping = true; m_velocity = Vector2.zero; m_angularVelocity = 0f; acc = dv = Vector2.zero; angAcc = dw = 0f; }
        public void WakeUp() { sleeping = false; }
        // A wheel (the connected body of a WheelJoint2D) is always on the ground.
        public bool IsTouchingLayers(int layerMask = Physics2D.AllLayers) => grounded || Physics2D.Touching(this, null, layerMask);
        public bool IsTouching(Collider2D collider) => Physics2D.Touching(this, collider, Physics2D.AllLayers);

        internal bool Active => this && simulated && gameObject.activeInHierarchy;
        internal void Step(float dt, bool level)
        {
            if (movePosition.HasValue) { position = movePosition.Value; movePosition = null; }
            if (moveRotation.HasValue) { rotation = moveRotation.Value; moveRotation = null; }
            if (bodyType == RigidbodyType2D.Static || sleeping) { acc = dv = Vector2.zero; angAcc = dw = 0f; return; }
            var v = m_velocity; float w = m_angularVelocity;
            if (bodyType == RigidbodyType2D.Dynamic)
            {
                v += acc * dt + dv; w += angAcc * dt + dw;
                v *= 1f / (1f + dt * drag); w *= 1f / (1f + dt * angularDrag);
            }
            acc = dv = Vector2.zero; angAcc = dw = 0f;
            if (level) { v.y = 0f; w = 0f; }
            if ((constraints & RigidbodyConstraints2D.FreezePositionX) != 0) v.x = 0f;
            if ((constraints & RigidbodyConstraints2D.FreezePositionY) != 0) v.y = 0f;
            if ((constraints & RigidbodyConstraints2D.FreezeRotation) != 0 || freezeRotation) w = 0f;
            if (!float.IsFinite(v.x) || !float.IsFinite(v.y)) v = Vector2.zero;
            if (!float.IsFinite(w)) w = 0f;
            m_velocity = v; m_angularVelocity = w;
            if (v.sqrMagnitude > 0f) position += v * dt;
            if (w != 0f) rotation += w * dt;
        }
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger, usedByEffector;
        public Vector2 offset;
        public float density = 1f;
        public PhysicsMaterial2D sharedMaterial;
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
        public Bounds bounds
        {
            get
            {
                var r = LocalRect(); var t = transform;
                Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity), max = -min;
                for (int i = 0; i < 4; i++)
                {
                    Vector2 p = t.TransformPoint(new Vector3((i & 1) == 0 ? r.xMin : r.xMax, (i & 2) == 0 ? r.yMin : r.yMax, 0f));
                    min = Vector2.Min(min, p); max = Vector2.Max(max, p);
                }
                var b = new Bounds(); b.SetMinMax(new Vector3(min.x, min.y, t.position.z), new Vector3(max.x, max.y, t.position.z)); return b;
            }
        }
        internal virtual Rect LocalRect() => new Rect(offset.x - 0.5f, offset.y - 0.5f, 1f, 1f);
        internal static Rect Around(Vector2 c, Vector2 size) => new Rect(c.x - size.x / 2f, c.y - size.y / 2f, size.x, size.y);
        internal bool Live { get { if (!this || !enabled || !gameObject.activeInHierarchy) return false; var b = attachedRigidbody; return b == null || b.simulated; } }

        public int OverlapCollider(ContactFilter2D contactFilter, Collider2D[] results)
        {
            int n = 0; var box = bounds; var body = attachedRigidbody;
            foreach (var c in Physics2D.LiveColliders())
            {
                if (ReferenceEquals(c, this) || (body != null && ReferenceEquals(c.attachedRigidbody, body)) || !contactFilter.Accepts(c)) continue;
                if (!PairTracker.Overlap(box, c.bounds, true)) continue;
                if (n < results.Length) results[n++] = c; else break;
            }
            return n;
        }
        public int OverlapCollider(ContactFilter2D contactFilter, List<Collider2D> results)
        {
            results.Clear(); var buf = new Collider2D[256]; int n = OverlapCollider(contactFilter, buf);
            for (int i = 0; i < n; i++) results.Add(buf[i]);
            return n;
        }
        public bool IsTouching(Collider2D collider) => Physics2D.Touching(this, collider, Physics2D.AllLayers);
        public bool IsTouchingLayers(int layerMask = Physics2D.AllLayers) => Physics2D.Touching(this, null, layerMask);
    }
    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one; public float edgeRadius;
        internal override Rect LocalRect() => Around(offset, size + Vector2.one * (2f * edgeRadius));
    }
    public class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;
        internal override Rect LocalRect() => Around(offset, Vector2.one * (2f * radius));
    }
    public class CapsuleCollider2D : Collider2D
    {
        public Vector2 size = new Vector2(0.5f, 1f); public CapsuleDirection2D direction;
        internal override Rect LocalRect() => Around(offset, size);
    }
    public class PolygonCollider2D : Collider2D
    {
        public Vector2[] points = { new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(0.5f, 0.5f), new Vector2(-0.5f, 0.5f) };
        internal override Rect LocalRect() => PointsRect(points, offset, 0f);
        internal static Rect PointsRect(Vector2[] pts, Vector2 offset, float pad)
        {
            if (pts == null || pts.Length == 0) return Around(offset, Vector2.zero);
            Vector2 min = pts[0], max = pts[0];
            foreach (var p in pts) { min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
            return Rect.MinMaxRect(min.x + offset.x - pad, min.y + offset.y - pad, max.x + offset.x + pad, max.y + offset.y + pad);
        }
    }
    public class EdgeCollider2D : Collider2D
    {
        public Vector2[] points = { new Vector2(-0.5f, 0f), new Vector2(0.5f, 0f) };
        public float edgeRadius;
        public int pointCount => points?.Length ?? 0;
        internal override Rect LocalRect() => PolygonCollider2D.PointsRect(points, offset, edgeRadius);
    }

    public struct ContactFilter2D
    {
        public bool useTriggers, useLayerMask;
        public int layerMask;
        public static ContactFilter2D noFilter => new ContactFilter2D().NoFilter();
        public ContactFilter2D NoFilter() { useTriggers = true; useLayerMask = false; layerMask = Physics2D.AllLayers; return this; }
        public void SetLayerMask(int mask) { layerMask = mask; useLayerMask = true; }
        public void ClearLayerMask() { useLayerMask = false; }
        internal bool Accepts(Collider2D c) => (useTriggers || !c.isTrigger) && (!useLayerMask || (layerMask & (1 << c.gameObject.layer)) != 0);
    }

    [Serializable] public struct JointMotor2D { public float motorSpeed, maxMotorTorque; }

    public class Joint2D : Behaviour
    {
        public Rigidbody2D connectedBody;
        public bool enableCollision;
        public float breakForce = float.PositiveInfinity, breakTorque = float.PositiveInfinity;
        public Rigidbody2D attachedRigidbody => GetComponent<Rigidbody2D>();
    }
    public class AnchoredJoint2D : Joint2D
    {
        Vector2 m_anchor;
        internal bool configured;
        public Vector2 anchor { get => m_anchor; set { m_anchor = value; configured = false; } }
        public Vector2 connectedAnchor;
        public bool autoConfigureConnectedAnchor = true;
    }
    // Holds the connected body (the wheel) at the anchor; the motor pushes this joint's body (the chassis).
    public class WheelJoint2D : AnchoredJoint2D
    {
        public JointMotor2D motor;
        public bool useMotor;
        public float jointSpeed => connectedBody != null && attachedRigidbody != null ? connectedBody.angularVelocity - attachedRigidbody.angularVelocity : 0f;
    }
    public class SpringJoint2D : AnchoredJoint2D
    {
        public float distance = 1f, frequency = 1f, dampingRatio;
        public bool autoConfigureDistance = true;
        internal bool distanceConfigured;
    }

    public struct ContactPoint2D
    {
        public Vector2 point { get; internal set; }
        public Vector2 normal { get; internal set; }
        public Vector2 relativeVelocity { get; internal set; }
        public float normalImpulse { get; internal set; }
        public float tangentImpulse { get; internal set; }
        public float separation { get; internal set; }
        public Collider2D collider { get; internal set; }
        public Collider2D otherCollider { get; internal set; }
        public Rigidbody2D rigidbody { get; internal set; }
        public Rigidbody2D otherRigidbody { get; internal set; }
    }

    public class Collision2D
    {
        internal ContactPoint2D[] m_contacts = new ContactPoint2D[0];
        public Collider2D collider { get; internal set; }
        public Collider2D otherCollider { get; internal set; }
        public Rigidbody2D rigidbody { get; internal set; }
        public Rigidbody2D otherRigidbody { get; internal set; }
        public Vector2 relativeVelocity { get; internal set; }
        public bool enabled { get; internal set; } = true;
        public GameObject gameObject => rigidbody != null ? rigidbody.gameObject : collider != null ? collider.gameObject : null;
        public Transform transform => rigidbody != null ? rigidbody.transform : collider != null ? collider.transform : null;
        public ContactPoint2D[] contacts => (ContactPoint2D[])m_contacts.Clone();
        public int contactCount => m_contacts.Length;
        public ContactPoint2D GetContact(int index) => m_contacts[index];
    }

    public static class Physics2D
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector2 gravity = new Vector2(0f, -9.81f);
        public static bool queriesHitTriggers = true;
        public static bool autoSyncTransforms;
        static readonly uint[] ignored = new uint[32];
        static readonly PairTracker tracker = new PairTracker();

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) => PairTracker.SetIgnore(ignored, layer1, layer2, ignore);
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => PairTracker.GetIgnore(ignored, layer1, layer2);
        public static void SyncTransforms() { }

        internal static List<Collider2D> LiveColliders()
        {
            var list = new List<Collider2D>();
            foreach (var c in Object.FindObjectsOfType<Collider2D>()) if (c.Live) list.Add(c);
            return list;
        }

        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers)
        {
            float r = angle * Mathf.Deg2Rad, c = Math.Abs((float)Math.Cos(r)), s = Math.Abs((float)Math.Sin(r));
            var half = new Vector2(c * size.x / 2f + s * size.y / 2f, s * size.x / 2f + c * size.y / 2f);
            var box = new Bounds(); box.SetMinMax(point - half, point + half);
            var hits = new List<Collider2D>();
            foreach (var col in LiveColliders())
                if ((layerMask & (1 << col.gameObject.layer)) != 0 && (!col.isTrigger || queriesHitTriggers) && PairTracker.Overlap(box, col.bounds, true)) hits.Add(col);
            return hits.ToArray();
        }

        // Whether the body (or the collider) has a current contact, with the given collider or with any collider on the layers.
        internal static bool Touching(Component self, Collider2D other, int layerMask)
        {
            foreach (var (a, b) in tracker.Current)
            {
                foreach (var (x, y) in new[] { ((Collider2D)a, (Collider2D)b), ((Collider2D)b, (Collider2D)a) })
                {
                    bool mine = ReferenceEquals(x, self) || (self is Rigidbody2D && x && ReferenceEquals(x.attachedRigidbody, self));
                    if (!mine || !y) continue;
                    if (other != null ? ReferenceEquals(y, other) : (layerMask & (1 << y.gameObject.layer)) != 0) return true;
                }
            }
            return false;
        }

        public static bool Simulate(float step)
        {
            if (step <= 0f) return false;
            var bodies = Object.FindObjectsOfType<Rigidbody2D>();
            foreach (var b in bodies) b.grounded = false;
            var slaved = new Dictionary<Rigidbody2D, AnchoredJoint2D>(ReferenceEqualityComparer.Instance);
            var levelled = new HashSet<Rigidbody2D>(ReferenceEqualityComparer.Instance);
            var noCollide = new HashSet<(object, object)>();
            var joints = new List<Joint2D>();
            foreach (var j in Object.FindObjectsOfType<Joint2D>())
            {
                if (!j.enabled) continue;
                var a = j.attachedRigidbody; var b = j.connectedBody;
                if (a == null || !a.Active || (b != null && !b.Active)) continue;
                joints.Add(j);
                if (b != null && !j.enableCollision) { noCollide.Add((a, b)); noCollide.Add((b, a)); }
                if (j is WheelJoint2D wj && b != null && !slaved.ContainsKey(b))
                {
                    slaved[b] = wj; b.grounded = true; levelled.Add(a);
                    if (!wj.configured && wj.autoConfigureConnectedAnchor) { wj.connectedAnchor = b.transform.InverseTransformPoint(a.transform.TransformPoint(wj.anchor)); }
                    wj.configured = true;
                }
            }
            // Forces on a wheel go to its chassis, which carries it.
            foreach (var kv in slaved)
            {
                var wheel = kv.Key; var chassis = kv.Value.attachedRigidbody;
                float ratio = chassis.mass > 0f ? wheel.mass / chassis.mass : 0f;
                chassis.acc += wheel.acc * ratio; chassis.dv += wheel.dv * ratio;
                wheel.acc = wheel.dv = Vector2.zero; wheel.angAcc = wheel.dw = 0f;
            }
            foreach (var j in joints)
            {
                var a = j.attachedRigidbody; var b = j.connectedBody;
                if (j is SpringJoint2D sj) Spring(sj, a, b);
                else if (j is WheelJoint2D wj && wj.useMotor && b != null && a.bodyType == RigidbodyType2D.Dynamic && !a.sleeping)
                {
                    float r = WheelRadius(b);
                    float mass = a.mass; foreach (var kv in slaved) if (ReferenceEquals(kv.Value.attachedRigidbody, a)) mass += kv.Key.mass;
                    var right = (Vector2)a.transform.right;
                    float current = Vector2.Dot(a.velocity + a.dv + a.acc * step, right);
                    float target = -wj.motor.motorSpeed * Mathf.Deg2Rad * r;
                    float maxChange = Math.Abs(wj.motor.maxMotorTorque) / r / Math.Max(mass, 1e-6f) * step;
                    a.dv += right * (Mathf.MoveTowards(current, target, maxChange) - current);
                }
            }
            foreach (var b in bodies) if (b.Active && !slaved.ContainsKey(b)) b.Step(step, levelled.Contains(b));
            foreach (var kv in slaved)
            {
                var wheel = kv.Key; var j = kv.Value; var chassis = j.attachedRigidbody;
                Vector2 offset = wheel.transform.TransformPoint(j.connectedAnchor) - wheel.transform.position;
                wheel.position = (Vector2)chassis.transform.TransformPoint(j.anchor) - offset;
                wheel.velocity = chassis.velocity;
                wheel.angularVelocity = -Vector2.Dot(chassis.velocity, chassis.transform.right) / WheelRadius(wheel) * Mathf.Rad2Deg;
                wheel.rotation += wheel.angularVelocity * step;
            }
            DetectContacts(noCollide);
            return true;
        }

        static float WheelRadius(Rigidbody2D wheel)
        {
            var c = wheel.GetComponent<CircleCollider2D>();
            if (c == null) return 0.5f;
            var t = c.transform;
            return Math.Max(0.01f, (t.TransformPoint(c.offset + new Vector2(c.radius, 0f)) - t.TransformPoint(c.offset)).magnitude);
        }

        static void Spring(SpringJoint2D j, Rigidbody2D a, Rigidbody2D b)
        {
            Vector2 pa = a.transform.TransformPoint(j.anchor);
            Vector2 pb = b != null ? (Vector2)b.transform.TransformPoint(j.connectedAnchor) : j.connectedAnchor;
            var d = pb - pa; float len = d.magnitude;
            if (j.autoConfigureDistance && !j.distanceConfigured) { j.distance = len; j.distanceConfigured = true; }
            if (len < 1e-5f) return;
            var n = d / len;
            float ma = a.bodyType == RigidbodyType2D.Dynamic ? a.mass : 0f, mb = b != null && b.bodyType == RigidbodyType2D.Dynamic ? b.mass : 0f;
            float m = ma > 0f && mb > 0f ? ma * mb / (ma + mb) : Math.Max(ma, mb);
            if (m <= 0f) return;
            float omega = 2f * Mathf.PI * (j.frequency > 0f ? j.frequency : 10f);
            float vrel = Vector2.Dot((b != null ? b.GetPointVelocity(pb) : Vector2.zero) - a.GetPointVelocity(pa), n);
            float f = m * omega * omega * (len - j.distance) + 2f * m * j.dampingRatio * omega * vrel;
            a.AddForceAtPosition(n * f, pa);
            if (b != null) b.AddForceAtPosition(-n * f, pb);
        }

        static readonly string[] triggerMsg = { "OnTriggerEnter2D", "OnTriggerStay2D", "OnTriggerExit2D" };
        static readonly string[] collisionMsg = { "OnCollisionEnter2D", "OnCollisionStay2D", "OnCollisionExit2D" };

        static void DetectContacts(HashSet<(object, object)> noCollide)
        {
            var entries = new List<PairTracker.Entry>();
            foreach (var c in LiveColliders())
            {
                var body = c.attachedRigidbody;
                entries.Add(new PairTracker.Entry { col = c, body = body, dynamic = body != null && body.bodyType == RigidbodyType2D.Dynamic, trigger = c.isTrigger, layer = c.gameObject.layer, box = c.bounds });
            }
            tracker.Update(entries, ignored, true, noCollide, (a, b, trigger, phase) =>
            {
                var ca = (Collider2D)a; var cb = (Collider2D)b;
                if (trigger) { PairTracker.Deliver(ca, ca.attachedRigidbody, triggerMsg[phase], cb); PairTracker.Deliver(cb, cb.attachedRigidbody, triggerMsg[phase], ca); }
                else { PairTracker.Deliver(ca, ca.attachedRigidbody, collisionMsg[phase], MakeCollision(ca, cb, phase)); PairTracker.Deliver(cb, cb.attachedRigidbody, collisionMsg[phase], MakeCollision(cb, ca, phase)); }
            });
        }

        static Collision2D MakeCollision(Collider2D self, Collider2D other, int phase)
        {
            Rigidbody2D sb = self ? self.attachedRigidbody : null, ob = other ? other.attachedRigidbody : null;
            var col = new Collision2D { collider = other, otherCollider = self, rigidbody = ob, otherRigidbody = sb };
            Vector2 sv = sb != null ? sb.velocity : Vector2.zero, ov = ob != null ? ob.velocity : Vector2.zero;
            col.relativeVelocity = ov - sv;
            if (phase == 2 || !self || !other) return col;
            PairTracker.Contact(self.bounds, other.bounds, true, out var point, out var normal, out float sep);
            float ms = sb != null && sb.bodyType == RigidbodyType2D.Dynamic ? sb.mass : float.PositiveInfinity;
            float mo = ob != null && ob.bodyType == RigidbodyType2D.Dynamic ? ob.mass : float.PositiveInfinity;
            float meff = float.IsInfinity(ms) ? mo : float.IsInfinity(mo) ? ms : ms * mo / (ms + mo);
            if (float.IsInfinity(meff)) meff = 0f;
            col.m_contacts = new[] { new ContactPoint2D {
                point = point, normal = normal, separation = sep, relativeVelocity = col.relativeVelocity,
                normalImpulse = meff * Math.Abs(Vector2.Dot(col.relativeVelocity, normal)),
                collider = other, otherCollider = self, rigidbody = ob, otherRigidbody = sb } };
            return col;
        }
    }

    // Finds overlapping collider boxes and turns the change since the last step into enter/stay/exit messages.
    internal sealed class PairTracker
    {
        internal struct Entry { public Component col, body; public bool dynamic, trigger; public int layer; public Bounds box; }
        sealed class IdBox { public long id; }
        static readonly ConditionalWeakTable<object, IdBox> ids = new ConditionalWeakTable<object, IdBox>();
        static long nextId;
        static long Id(object o) => ids.GetValue(o, _ => new IdBox { id = ++nextId }).id;

        Dictionary<(object, object), bool> current = new Dictionary<(object, object), bool>(new PairComparer());
        internal IEnumerable<(object, object)> Current => current.Keys;

        sealed class PairComparer : IEqualityComparer<(object, object)>
        {
            public bool Equals((object, object) x, (object, object) y) => ReferenceEquals(x.Item1, y.Item1) && ReferenceEquals(x.Item2, y.Item2);
            public int GetHashCode((object, object) p) => RuntimeHelpers.GetHashCode(p.Item1) * 397 ^ RuntimeHelpers.GetHashCode(p.Item2);
        }

        internal static void SetIgnore(uint[] m, int a, int b, bool ignore)
        {
            if (a < 0 || a > 31 || b < 0 || b > 31) throw new ArgumentException("Layer numbers must be between 0 and 31.");
            if (ignore) { m[a] |= 1u << b; m[b] |= 1u << a; } else { m[a] &= ~(1u << b); m[b] &= ~(1u << a); }
        }
        internal static bool GetIgnore(uint[] m, int a, int b) => a >= 0 && a < 32 && b >= 0 && b < 32 && (m[a] & (1u << b)) != 0;

        internal static bool Overlap(Bounds a, Bounds b, bool flat)
        {
            Vector3 amin = a.min, amax = a.max, bmin = b.min, bmax = b.max;
            return amin.x <= bmax.x && amax.x >= bmin.x && amin.y <= bmax.y && amax.y >= bmin.y && (flat || (amin.z <= bmax.z && amax.z >= bmin.z));
        }

        // Contact at the middle of the boxes' overlap; the normal points from the other box towards this one.
        internal static void Contact(Bounds self, Bounds other, bool flat, out Vector3 point, out Vector3 normal, out float separation)
        {
            Vector3 lo = Vector3.Max(self.min, other.min), hi = Vector3.Min(self.max, other.max);
            point = (lo + hi) * 0.5f;
            if (flat) point.z = self.center.z;
            int axis = 0; float depth = float.PositiveInfinity;
            for (int i = 0; i < (flat ? 2 : 3); i++) { float d = hi[i] - lo[i]; if (d < depth) { depth = d; axis = i; } }
            normal = Vector3.zero; normal[axis] = self.center[axis] >= other.center[axis] ? 1f : -1f;
            separation = -Math.Max(depth, 0f);
        }

        internal static void Deliver(Component self, Component body, string message, object arg)
        {
            if (!self || !self.gameObject.activeInHierarchy) return;
            var go = self.gameObject;
            go.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
            if (body && !ReferenceEquals(body.gameObject, go) && body.gameObject.activeInHierarchy) body.gameObject.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
        }

        // Pairs need a body on one side; collisions need a dynamic body; colliders of one body never meet.
        internal void Update(List<Entry> entries, uint[] ignored, bool flat, HashSet<(object, object)> noCollide, Action<Component, Component, bool, int> send)
        {
            entries.Sort((p, q) => p.box.min.x.CompareTo(q.box.min.x));
            var next = new Dictionary<(object, object), bool>(new PairComparer());
            var events = new List<(object, object, bool, int)>();
            for (int i = 0; i < entries.Count; i++)
            {
                var a = entries[i]; float maxX = a.box.max.x;
                for (int k = i + 1; k < entries.Count && entries[k].box.min.x <= maxX; k++)
                {
                    var b = entries[k];
                    if ((a.body == null && b.body == null) || (a.body != null && ReferenceEquals(a.body, b.body))) continue;
                    bool trigger = a.trigger || b.trigger;
                    if (!trigger && !a.dynamic && !b.dynamic) continue;
                    if (GetIgnore(ignored, a.layer, b.layer)) continue;
                    if (noCollide != null && a.body != null && b.body != null && noCollide.Contains((a.body, b.body))) continue;
                    if (!Overlap(a.box, b.box, flat)) continue;
                    var key = Id(a.col) < Id(b.col) ? ((object)a.col, (object)b.col) : (b.col, a.col);
                    if (next.ContainsKey(key)) continue;
                    bool was = current.TryGetValue(key, out bool wasTrigger);
                    if (was && wasTrigger != trigger) { events.Add((key.Item1, key.Item2, wasTrigger, 2)); was = false; }
                    next[key] = trigger;
                    events.Add((key.Item1, key.Item2, trigger, was ? 1 : 0));
                }
            }
            foreach (var kv in current) if (!next.ContainsKey(kv.Key)) events.Add((kv.Key.Item1, kv.Key.Item2, kv.Value, 2));
            current = next;
            foreach (var e in events) send((Component)e.Item1, (Component)e.Item2, e.Item3, e.Item4);
        }
    }
}
