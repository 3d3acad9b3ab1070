// Stand-in for UnityEngine.CharacterController: an upright capsule that Move slides along what it meets, stepping up.
using System.Collections.Generic;

namespace UnityEngine
{
    // Move goes in three passes as PhysX's controller does: up by stepOffset, across, then down.
    public class CharacterController : Collider
    {
        readonly List<Collider> m_Near = new List<Collider>();
        Vector3 m_Center, m_A, m_B;
        float m_Height = 2f, m_Radius = 0.5f;

        public Vector3 center { get => m_Center; set { m_Center = value; m_Dirty = true; } }
        public float height { get => m_Height; set { m_Height = value; m_Dirty = true; } }
        public float radius { get => m_Radius; set { m_Radius = value; m_Dirty = true; } }
        public float skinWidth { get; set; } = 0.08f;
        public float stepOffset { get; set; } = 0.3f;
        public float slopeLimit { get; set; } = 45f;
        public float minMoveDistance { get; set; } = 0.001f;
        public bool isGrounded { get; private set; }

        // Always upright, whatever the rotation.
        internal override void Build(Matrix4x4 m, Quaternion rot)
        {
            var s = Scales(m);
            float r = Mathf.Abs(m_Radius) * Mathf.Max(s.x, s.z), half = Mathf.Max(Mathf.Abs(m_Height) * 0.5f * s.y, r);
            var c = m.MultiplyPoint3x4(m_Center);
            SetCapsule(c + Vector3.down * (half - r), c + Vector3.up * (half - r), r);
        }

        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy || motion.magnitude < minMoveDistance) return CollisionFlags.None;
            Sync();
            var pos = transform.position;
            m_A = m_P0 - pos;
            m_B = m_P1 - pos;
            var horizontal = new Vector3(motion.x, 0f, motion.z);
            float step = isGrounded && motion.y <= 0f && horizontal.sqrMagnitude > 0f ? Mathf.Max(0f, stepOffset) : 0f;

            var reach = Vector3.one * (m_R + motion.magnitude + step + 0.1f);
            Physics.Near(Vector3.Min(m_P0, m_P1) - reach, Vector3.Max(m_P0, m_P1) + reach, Physics.CollidesWith(gameObject.layer), m_Near);
            m_Near.Remove(this);

            var flags = CollisionFlags.None;
            var stepFlags = CollisionFlags.None;
            pos = Slide(pos, Vector3.up * step, ref stepFlags);
            pos = Slide(pos, horizontal, ref flags);
            pos = Slide(pos, Vector3.up * (motion.y - step), ref flags);
            transform.position = pos;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }

        // Moves in steps of half the radius; once pushed back, the rest of the move keeps only its part along
        // what it met (it slides, and stops on what it lands on).
        Vector3 Slide(Vector3 pos, Vector3 delta, ref CollisionFlags flags)
        {
            int n = Mathf.Clamp(Mathf.CeilToInt(delta.magnitude / Mathf.Max(m_R * 0.5f, 0.01f)), 0, 64);
            var step = n > 0 ? delta / n : Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                var moved = pos + step;
                pos = Resolve(moved, ref flags);
                var push = pos - moved;
                if (Vector3.Dot(push, step) >= 0f) continue;
                var dir = push.normalized;
                step -= dir * Vector3.Dot(step, dir);
            }
            return pos;
        }

        // Pushes the capsule out of what it sinks into: up off what it stands on (so it does not slide down walkable
        // slopes), sideways off slopes steeper than slopeLimit, straight out of the rest.
        Vector3 Resolve(Vector3 pos, ref CollisionFlags flags)
        {
            float walkable = Mathf.Cos(slopeLimit * Mathf.Deg2Rad);
            for (int iter = 0; iter < 4; iter++)
            {
                bool moved = false;
                foreach (var c in m_Near)
                {
                    float depth = m_R - c.SegmentDistance(pos + m_A, pos + m_B, out var q, out var n);
                    if (depth <= 1e-5f) continue;
                    moved = true;
                    if (n.y < -0.3f) flags |= CollisionFlags.Above;
                    if (n.y <= 0.3f)
                    {
                        if (n.y >= -0.3f) flags |= CollisionFlags.Sides;
                        pos += n * depth;
                        continue;
                    }
                    flags |= CollisionFlags.Below;
                    var side = new Vector3(n.x, 0f, n.z);
                    float s = side.magnitude;
                    if (c.Upness(q, n) >= walkable || s < 1e-4f) pos.y += depth / n.y;
                    else pos += side / s * (depth / s);
                }
                if (!moved) break;
            }
            return pos;
        }
    }
}
