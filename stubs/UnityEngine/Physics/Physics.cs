// Stand-in for UnityEngine.Physics (with RaycastHit, Collision): the colliders, the layer matrix and the scene queries.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        static readonly List<Collider> s_Colliders = new List<Collider>();
        static readonly List<Collider> s_Near = new List<Collider>();
        static readonly List<RaycastHit> s_Hits = new List<RaycastHit>();
        static readonly int[] s_Ignored = new int[32];
        /// <summary>
        /// Gravity is fixed at Unity's default value; Unity also exposes a settable
        /// Physics.gravity, which this stub does not have.
        /// </summary>
        internal static readonly Vector3 s_Gravity = new Vector3(0f, -9.81f, 0f);
        // Bumped when a collider or rigidbody comes or goes (attachedRigidbody caches against it).
        internal static int s_Version;

        internal static void Add(Collider c)
        {
            s_Colliders.Add(c);
            s_Version++;
        }

        internal static void Remove(Collider c)
        {
            s_Colliders.Remove(c);
            s_Version++;
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore)
        {
            if (ignore)
            {
                s_Ignored[layer1] |= 1 << layer2;
                s_Ignored[layer2] |= 1 << layer1;
            }
            else
            {
                s_Ignored[layer1] &= ~(1 << layer2);
                s_Ignored[layer2] &= ~(1 << layer1);
            }
        }

        // The layers that collide with a layer.
        internal static int CollidesWith(int layer) => ~s_Ignored[layer];

        static long s_Syncs;

        // Changes each frame and on SyncTransforms: static colliders are looked over again when it changes.
        internal static long Stamp => ((long)Time.frameCount << 32) + s_Syncs;

        // World shapes follow the transforms (static ones once a frame); this has every one rebuilt on its next use.
        public static void SyncTransforms()
        {
            s_Syncs++;
            foreach (var c in s_Colliders) c.m_Dirty = true;
        }

        // The colliders that count, in the mask, whose world box meets lo-hi.
        internal static List<Collider> Near(Vector3 lo, Vector3 hi, int mask, List<Collider> into)
        {
            into.Clear();
            long stamp = Stamp;
            foreach (var c in s_Colliders)
            {
                if (!c.m_Enabled || (mask & (1 << c.m_GameObject.layer)) == 0) continue;
                if (!(c.m_Checked == stamp && !c.m_Dirty ? c.m_Active : c.Live())) continue;
                if (c.m_Min.x > hi.x || c.m_Min.y > hi.y || c.m_Min.z > hi.z || c.m_Max.x < lo.x || c.m_Max.y < lo.y || c.m_Max.z < lo.z) continue;
                into.Add(c);
            }
            return into;
        }

        // No collider here is a trigger, so every QueryTriggerInteraction hits the same colliders.
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            float len = direction.magnitude;
            if (len < 1e-9f || !(maxDistance > 0f)) return false;
            var d = direction / len;
            // Ray and sweep distances are capped at 1e6 here, so a ray given Mathf.Infinity stops
            // there; Unity casts such a ray with no limit.
            float max = Mathf.Min(maxDistance, 1e6f), best = float.MaxValue;
            var end = origin + d * max;
            foreach (var c in Near(Vector3.Min(origin, end), Vector3.Max(origin, end), layerMask, s_Near))
            {
                if (!MeetsBox(origin, d, max, c.m_Min, c.m_Max)) continue;
                if (c.Ray(origin, d, max, out var t, out var n) && t < best)
                {
                    best = t;
                    hitInfo = new RaycastHit(c, origin + d * t, n, t);
                }
            }
            return hitInfo.collider != null;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        // As in Unity, colliders the sphere touches at its start are not reported.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            float best = float.MaxValue;
            foreach (var h in Cast(origin, radius, direction, maxDistance, layerMask))
                if (h.distance > 0f && h.distance < best)
                {
                    best = h.distance;
                    hitInfo = h;
                }
            return hitInfo.collider != null;
        }

        // Every collider the sweep meets, unordered; those touched at the start come at distance 0 with point zero.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => Cast(origin, radius, direction, maxDistance, layerMask).ToArray();

        static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask)
        {
            s_Hits.Clear();
            float len = direction.magnitude;
            if (len < 1e-9f || !(maxDistance >= 0f)) return s_Hits;
            var d = direction / len;
            float max = Mathf.Min(maxDistance, 1e6f);
            var end = origin + d * max;
            var e = new Vector3(radius, radius, radius);
            foreach (var c in Near(Vector3.Min(origin, end) - e, Vector3.Max(origin, end) + e, layerMask, s_Near))
            {
                if (!MeetsBox(origin, d, max, c.m_Min - e, c.m_Max + e)) continue;
                if (!c.Sweep(origin, radius, d, max, out var t, out var point, out var n, out bool overlap)) continue;
                s_Hits.Add(overlap ? new RaycastHit(c, Vector3.zero, -d, 0f) : new RaycastHit(c, point, n, t));
            }
            return s_Hits;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var found = new List<Collider>();
            var e = new Vector3(radius, radius, radius);
            foreach (var c in Near(position - e, position + e, layerMask, s_Near))
                if (c.Distance(position, out _, out _) <= radius) found.Add(c);
            return found.ToArray();
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => CheckCapsule(position, position, radius, layerMask, queryTriggerInteraction);

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var e = new Vector3(radius, radius, radius);
            foreach (var c in Near(Vector3.Min(start, end) - e, Vector3.Max(start, end) + e, layerMask, s_Near))
                if (c.Contact(start, end, radius, out _) >= 0f) return true;
            return false;
        }

        // Does the ray (unit d, up to max) meet the box lo-hi? A start inside counts.
        static bool MeetsBox(Vector3 o, Vector3 d, float max, Vector3 lo, Vector3 hi)
        {
            float tin = 0f, tout = max;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                tin = Mathf.Max(tin, t1);
                tout = Mathf.Min(tout, t2);
                if (tin > tout) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Holds only collider, point, normal, distance and rigidbody; Unity's RaycastHit also gives
    /// transform, triangleIndex and textureCoord, among others.
    /// </summary>
    public struct RaycastHit
    {
        internal RaycastHit(Collider c, Vector3 point, Vector3 normal, float distance)
        {
            collider = c;
            this.point = point;
            this.normal = normal;
            this.distance = distance;
        }

        public Collider collider { get; }
        public Vector3 point { get; }
        public Vector3 normal { get; }
        public float distance { get; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    /// <summary>
    /// Carries only relativeVelocity; Unity's Collision also gives the other collider, the contact
    /// points, the impulse and more.
    /// </summary>
    public class Collision
    {
        internal Collision(Vector3 relativeVelocity) { this.relativeVelocity = relativeVelocity; }

        public Vector3 relativeVelocity { get; }
    }

    /// <summary>
    /// Only Ignore is defined here; Unity's enum also has UseGlobal (0) and Collide (2).
    /// </summary>
    public enum QueryTriggerInteraction { Ignore = 1 }

    [System.Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
}
