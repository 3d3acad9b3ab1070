// Stand-in for UnityEngine.Rigidbody: a body under gravity each physics step, stopping or bouncing on what it meets.
using System.Collections.Generic;

namespace UnityEngine
{
    // Each of its colliders meets the world as a ball or a capsule (a box: the capsule along its longest side);
    // moving bodies do not meet each other. OnCollisionEnter goes out once per new contact.
    public class Rigidbody : Component
    {
        static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        static readonly List<Rigidbody> s_Moving = new List<Rigidbody>();
        static readonly List<Collider> s_Near = new List<Collider>();
        static readonly List<(Collider col, Vector3 a, Vector3 b, float r)> s_Proxies = new List<(Collider, Vector3, Vector3, float)>();
        static readonly List<(Rigidbody body, Collider other, Vector3 velocity)> s_Contacts = new List<(Rigidbody, Collider, Vector3)>();
        const float BounceThreshold = 2f, MaxSpin = 50f;

        internal Vector3 m_Pos;
        internal Quaternion m_Rot;
        internal bool m_Moving;
        bool m_Placed;
        HashSet<Collider> m_Touching = new HashSet<Collider>(), m_Touched = new HashSet<Collider>();

        static Rigidbody() { EngineLoop.FixedStep += Step; }

        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        /// <summary>
        /// The stub only stores interpolation, collisionDetectionMode and solverIterations, and
        /// nothing in this class reads them; Unity uses them when it steps the body.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public int solverIterations { get; set; } = 6;
        /// <summary>
        /// Read-only here and always the transform's position; Unity's Rigidbody.position can also
        /// be set to move the body.
        /// </summary>
        public Vector3 position => transform.position;

        internal override void OnAdded()
        {
            m_Placed = false;
            m_Touching = new HashSet<Collider>();
            m_Touched = new HashSet<Collider>();
            s_Bodies.Add(this);
            Physics.s_Version++;
        }

        internal override void OnRemoved()
        {
            s_Bodies.Remove(this);
            Physics.s_Version++;
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            if (isKinematic) return;
            var dv = mode == ForceMode.Impulse ? force / mass : force;
            linearVelocity += dv;
            // the spin of a ball the size of the body's colliders
            var b = Extent(out var centre);
            angularVelocity += Vector3.Cross(position - centre, dv) / (0.4f * Mathf.Max(b * b, 1e-4f));
        }

        // The push falls off to nothing at the radius; it comes from upwardsModifier below the centre, as in Unity.
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier, ForceMode mode)
        {
            if (isKinematic) return;
            Extent(out var centre);
            float dist = Vector3.Distance(centre, explosionPosition);
            if (explosionRadius > 0f && dist > explosionRadius) return;
            var dir = (centre - (explosionPosition + Vector3.down * upwardsModifier)).normalized;
            var f = dir * explosionForce * (explosionRadius > 0f ? 1f - dist / explosionRadius : 1f);
            linearVelocity += mode == ForceMode.Impulse ? f / mass : f;
        }

        // Half the size of the body's colliders, and their centre.
        float Extent(out Vector3 centre)
        {
            bool any = false;
            var all = new Bounds();
            foreach (var c in Own())
            {
                if (!any) all = c.bounds;
                else all.Encapsulate(c.bounds);
                any = true;
            }
            centre = any ? all.center : transform.position;
            return any ? all.extents.magnitude : 0.1f;
        }

        // The colliders this body carries: on its object and below it, down to the next body.
        List<Collider> Own()
        {
            var list = new List<Collider>();
            Collect(transform, list);
            return list;
        }

        static void Collect(Transform t, List<Collider> into)
        {
            into.AddRange(t.GetComponents<Collider>());
            foreach (Transform child in t)
                if (child.GetComponent<Rigidbody>() == null) Collect(child, into);
        }

        static void Step()
        {
            float dt = Time.fixedDeltaTime;
            s_Moving.Clear();
            foreach (var b in s_Bodies)
            {
                b.m_Moving = !b.isKinematic && b.gameObject.activeInHierarchy;
                if (!b.m_Moving) { b.m_Placed = false; continue; }
                // take the transform's pose when something else moved it
                var t = b.transform;
                var rot = t.rotation;
                if (!b.m_Placed || (t.position - b.m_Pos).sqrMagnitude > 1e-8f
                    || Mathf.Abs(rot.x * b.m_Rot.x + rot.y * b.m_Rot.y + rot.z * b.m_Rot.z + rot.w * b.m_Rot.w) < 0.99999f)
                {
                    b.m_Pos = t.position;
                    b.m_Rot = rot;
                    b.m_Placed = true;
                }
                s_Moving.Add(b);
            }
            foreach (var b in s_Moving) b.Advance(dt);
            Joint.Hold(dt);
            // parents first, so each body ends at its own pose
            s_Moving.Sort((a, b) => Depth(a.transform).CompareTo(Depth(b.transform)));
            foreach (var b in s_Moving)
            {
                var t = b.transform;
                t.SetPositionAndRotation(b.m_Pos, b.m_Rot);
                b.m_Pos = t.position;
                b.m_Rot = t.rotation;
            }
            var contacts = s_Contacts.ToArray();
            s_Contacts.Clear();
            // Each new contact sends one Collision object to both sides, holding this body's
            // velocity just before the contact, and only OnCollisionEnter is sent; Unity builds a
            // separate Collision for each side and also sends OnCollisionStay and OnCollisionExit.
            foreach (var (body, other, v) in contacts)
            {
                if (body == null || other == null) continue;
                var hit = new Collision(v);
                Send(body.gameObject, hit);
                var ob = other.attachedRigidbody;
                Send(ob != null ? ob.gameObject : other.gameObject, hit);
            }
        }

        static int Depth(Transform t)
        {
            int d = 0;
            for (; t != null; t = t.parent) d++;
            return d;
        }

        static void Send(GameObject go, Collision c)
        {
            foreach (var mb in go.GetComponents<MonoBehaviour>()) mb.SendMessageInternal("OnCollisionEnter", c);
        }

        void Advance(float dt)
        {
            linearVelocity = (linearVelocity + Physics.s_Gravity * dt) / (1f + linearDamping * dt);
            angularVelocity = Vector3.ClampMagnitude(angularVelocity / (1f + angularDamping * dt), MaxSpin);
            (m_Touched, m_Touching) = (m_Touching, m_Touched);
            m_Touching.Clear();

            // its colliders as balls or capsules around the body's position; a box is the capsule along its longest side
            s_Proxies.Clear();
            var lo = Vector3.one * float.MaxValue;
            var hi = -lo;
            float thinnest = float.MaxValue;
            if (detectCollisions)
                foreach (var c in Own())
                {
                    if (!c.Live()) continue;
                    Vector3 a = c.m_P0, b = c.m_P1;
                    float r = c.m_R;
                    if (c.m_Kind == Collider.Box)
                    {
                        var e = c.m_E;
                        int i = e.x >= e.y && e.x >= e.z ? 0 : e.y >= e.z ? 1 : 2;
                        r = Mathf.Min(e[(i + 1) % 3], e[(i + 2) % 3]);
                        var ax = (i == 0 ? c.m_U0 : i == 1 ? c.m_U1 : c.m_U2) * (e[i] - r);
                        a = c.m_C - ax;
                        b = c.m_C + ax;
                    }
                    s_Proxies.Add((c, a - m_Pos, b - m_Pos, r));
                    thinnest = Mathf.Min(thinnest, Mathf.Max(r, 0.005f));
                    lo = Vector3.Min(lo, c.m_Min);
                    hi = Vector3.Max(hi, c.m_Max);
                }
            int steps = 1;
            if (s_Proxies.Count > 0)
            {
                var reach = Vector3.one * (linearVelocity.magnitude * dt + 0.05f);
                Physics.Near(lo - reach, hi + reach, ~0, s_Near);
                // other moving bodies are not met; bodies at rest (kinematic) are
                s_Near.RemoveAll(o => o.attachedRigidbody == this || o.attachedRigidbody != null
                    && !o.attachedRigidbody.isKinematic && o.attachedRigidbody.detectCollisions);
                steps = Mathf.Clamp(Mathf.CeilToInt(linearVelocity.magnitude * dt / (0.5f * thinnest)), 1, 16);
            }
            float h = dt / steps, spin = angularVelocity.magnitude;
            var turn = Quaternion.AngleAxis(spin * h * Mathf.Rad2Deg, spin > 1e-6f ? angularVelocity / spin : Vector3.up);
            for (int s = 0; s < steps; s++)
            {
                m_Pos += linearVelocity * h;
                m_Rot = Quaternion.Normalize(turn * m_Rot);
                for (int p = 0; p < s_Proxies.Count; p++)
                {
                    var (col, a, b, r) = s_Proxies[p];
                    a = turn * a;
                    b = turn * b;
                    s_Proxies[p] = (col, a, b, r);
                    int layers = Physics.CollidesWith(col.gameObject.layer);
                    foreach (var o in s_Near)
                    {
                        if ((layers & (1 << o.gameObject.layer)) == 0) continue;
                        float depth = o.Contact(m_Pos + a, m_Pos + b, r, out var n);
                        if (depth <= 0f) continue;
                        m_Pos += n * depth;
                        var before = linearVelocity;
                        Bounce(col.sharedMaterial, o.sharedMaterial, n);
                        if (m_Touching.Add(o) && !m_Touched.Contains(o)) s_Contacts.Add((this, o, before));
                    }
                }
            }
        }

        // Takes the velocity into the surface away, bouncing above the threshold, with Coulomb friction along it.
        void Bounce(PhysicsMaterial mine, PhysicsMaterial other, Vector3 n)
        {
            var v = linearVelocity;
            float vn = Vector3.Dot(v, n);
            if (vn >= 0f) return;
            // Here only Maximum on either material changes how bounciness combines, and Minimum
            // and Multiply fall back to the average; Unity honours all four modes, picking by
            // priority Average, Minimum, Multiply, Maximum.
            bool max = mine != null && mine.bounceCombine == PhysicsMaterialCombine.Maximum
                || other != null && other.bounceCombine == PhysicsMaterialCombine.Maximum;
            float e = -vn < BounceThreshold ? 0f : Combine(mine != null ? mine.bounciness : 0f, other != null ? other.bounciness : 0f, max);
            float push = -vn * (1f + e);
            float still = Combine(mine != null ? mine.staticFriction : 0.6f, other != null ? other.staticFriction : 0.6f, false);
            float slide = Combine(mine != null ? mine.dynamicFriction : 0.6f, other != null ? other.dynamicFriction : 0.6f, false);
            var vt = v - n * vn;
            float vtl = vt.magnitude;
            vt = vtl <= still * push || vtl <= slide * push ? Vector3.zero : vt * (1f - slide * push / vtl);
            linearVelocity = vt - n * (vn * e);
            angularVelocity *= Mathf.Clamp01(1f - slide * 0.5f);
        }

        // Two materials' value: the larger by Maximum, else their average (friction always averages here).
        static float Combine(float a, float b, bool max) => max ? Mathf.Max(a, b) : (a + b) * 0.5f;
    }

    /// <summary>
    /// Only Impulse and VelocityChange are defined; Unity's ForceMode also has Force (0) and
    /// Acceleration (5).
    /// </summary>
    public enum ForceMode { Impulse = 1, VelocityChange = 2 }
    /// <summary>
    /// Unity's enum also has Extrapolate (2), which this stub does not define.
    /// </summary>
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1 }
    /// <summary>
    /// Unity's enum also has ContinuousSpeculative (3), which this stub does not define.
    /// </summary>
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2 }
}
