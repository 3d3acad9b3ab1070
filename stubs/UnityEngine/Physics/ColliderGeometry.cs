// Stand-in for the collision maths of Unity's colliders: rays, distances and sweeps against a collider's world shape.
namespace UnityEngine
{
    public abstract partial class Collider
    {
        Vector3 Axis(int i) => i == 0 ? m_U0 : i == 1 ? m_U1 : m_U2;

        // Signed distance from p to the solid (negative inside), the nearest surface point and the outward normal there.
        // A hull's is its box's or its farthest plane's, whichever is farther: exact inside and off its faces, a little
        // short off the edges its planes make.
        internal float Distance(Vector3 p, out Vector3 q, out Vector3 n)
        {
            float f = Solid(p, out q, out n);
            foreach (var (h, d) in m_Hull)
            {
                float s = Vector3.Dot(h, p) - d;
                if (s > f) { f = s; n = h; q = p - h * s; }
            }
            return f;
        }

        float Solid(Vector3 p, out Vector3 q, out Vector3 n)
        {
            if (m_Kind != Box)
            {
                var core = m_Kind == Ball ? m_P0 : OnSegment(m_P0, m_P1, p);
                var o = p - core;
                float l = o.magnitude;
                n = l > 1e-6f ? o / l : Vector3.up;
                q = core + n * m_R;
                return l - m_R;
            }
            var d = p - m_C;
            float x = Vector3.Dot(d, m_U0), y = Vector3.Dot(d, m_U1), z = Vector3.Dot(d, m_U2);
            float cx = Mathf.Clamp(x, -m_E.x, m_E.x), cy = Mathf.Clamp(y, -m_E.y, m_E.y), cz = Mathf.Clamp(z, -m_E.z, m_E.z);
            if (cx != x || cy != y || cz != z)
            {
                q = m_C + m_U0 * cx + m_U1 * cy + m_U2 * cz;
                var off = p - q;
                float len = off.magnitude;
                n = len > 0f ? off / len : m_U1;
                return len;
            }
            // inside: out through the nearest face
            float fx = m_E.x - Mathf.Abs(x), fy = m_E.y - Mathf.Abs(y), fz = m_E.z - Mathf.Abs(z);
            int i = fx <= fy && fx <= fz ? 0 : fy <= fz ? 1 : 2;
            float f = i == 0 ? fx : i == 1 ? fy : fz, c = i == 0 ? x : i == 1 ? y : z;
            n = Axis(i) * (c >= 0f ? 1f : -1f);
            q = p + n * f;
            return -f;
        }

        float DistanceAt(Vector3 a, Vector3 b, float t) => Distance(a + (b - a) * t, out _, out _);

        // The point of segment a-b nearest the solid (deepest inside it): its signed distance, the nearest surface
        // point q and the way out n.
        internal float SegmentDistance(Vector3 a, Vector3 b, out Vector3 q, out Vector3 n)
        {
            Vector3 at;
            if (m_Kind == Ball) at = OnSegment(a, b, m_P0);
            else if (m_Kind == Pill) at = SegmentPoint(a, b, m_P0, m_P1);
            else at = m_Hull.Length == 0 && AlongAxis(a, b, out var found) ? found : a + (b - a) * Lowest(a, b);
            return Distance(at, out q, out n);
        }

        // A segment along one of the box's axes (a column against an upright box): its point nearest the box's
        // middle along that axis (inside the box's span when they overlap, else the end nearest it).
        bool AlongAxis(Vector3 a, Vector3 b, out Vector3 at)
        {
            at = a;
            var ab = b - a;
            float len = ab.magnitude;
            if (len < 1e-6f) return true;
            for (int i = 0; i < 3; i++)
            {
                float c = Vector3.Dot(ab, Axis(i)) / len;
                if (Mathf.Abs(c) < 0.99999f) continue;
                float sa = Vector3.Dot(a - m_C, Axis(i)), sb = Vector3.Dot(b - m_C, Axis(i));
                float s = Mathf.Clamp(0f, Mathf.Min(sa, sb), Mathf.Max(sa, sb));
                at = a + ab * Mathf.Clamp01((s - sa) / (sb - sa));
                return true;
            }
            return false;
        }

        // How deep a capsule a-b of radius r sinks into the solid (<= 0: apart) and the way out.
        internal float Contact(Vector3 a, Vector3 b, float r, out Vector3 n) => r - SegmentDistance(a, b, out _, out n);

        // How upward the surface at q faces: for a box (or hull) the most upward face through q (an edge stands on its top).
        internal float Upness(Vector3 q, Vector3 n)
        {
            if (m_Kind != Box) return n.y;
            float up = n.y;
            foreach (var (h, hd) in m_Hull)
                if (Mathf.Abs(Vector3.Dot(h, q) - hd) < 1e-3f) up = Mathf.Max(up, h.y);
            var d = q - m_C;
            for (int i = 0; i < 3; i++)
            {
                float c = Vector3.Dot(d, Axis(i));
                if (Mathf.Abs(c) >= m_E[i] - 1e-3f) up = Mathf.Max(up, Axis(i).y * (c >= 0f ? 1f : -1f));
            }
            return up;
        }

        // Where t in [0, 1] along a-b the signed distance to the box is least: it is convex, so golden-section search.
        float Lowest(Vector3 a, Vector3 b)
        {
            const float g = 0.618034f;
            float lo = 0f, hi = 1f, x1 = 1f - g, x2 = g;
            float f1 = DistanceAt(a, b, x1), f2 = DistanceAt(a, b, x2);
            for (int i = 0; i < 40; i++)
            {
                if (f1 <= f2)
                {
                    hi = x2; x2 = x1; f2 = f1;
                    x1 = hi - g * (hi - lo);
                    f1 = DistanceAt(a, b, x1);
                }
                else
                {
                    lo = x1; x1 = x2; f1 = f2;
                    x2 = lo + g * (hi - lo);
                    f2 = DistanceAt(a, b, x2);
                }
            }
            float t = (lo + hi) * 0.5f, end = DistanceAt(a, b, 0f) <= DistanceAt(a, b, 1f) ? 0f : 1f;
            return DistanceAt(a, b, end) <= DistanceAt(a, b, t) ? end : t;
        }

        // Where a ray (unit d) from outside first meets the solid; a ray starting inside misses it, as in Unity.
        internal bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            n = default;
            if (m_Kind != Box)
            {
                var b = m_Kind == Ball ? m_P0 : m_P1;
                t = 0f;
                if ((o - OnSegment(m_P0, b, o)).sqrMagnitude <= m_R * m_R) return false;
                if (!RayCapsule(o, d, m_P0, b, m_R, out t) || t > max) return false;
                var p = o + d * t;
                n = (p - OnSegment(m_P0, b, p)).normalized;
                return true;
            }
            var rel = o - m_C;
            float tin = float.NegativeInfinity, tout = float.PositiveInfinity;
            int face = -1;
            for (int i = 0; i < 3; i++)
            {
                var u = Axis(i);
                float e = m_E[i], po = Vector3.Dot(rel, u), dd = Vector3.Dot(d, u);
                if (Mathf.Abs(dd) < 1e-9f)
                {
                    if (po < -e || po > e) { t = 0f; return false; }
                    continue;
                }
                float t1 = (-e - po) / dd, t2 = (e - po) / dd;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tin) { tin = t1; face = i; }
                tout = Mathf.Min(tout, t2);
            }
            // a hull's planes: the ray enters where it crosses one it heads into, leaves where it crosses one it heads out of
            var hn = Vector3.zero;
            foreach (var (h, hd) in m_Hull)
            {
                float po = Vector3.Dot(h, o) - hd, dd = Vector3.Dot(h, d);
                if (Mathf.Abs(dd) < 1e-9f)
                {
                    if (po > 0f) { t = 0f; return false; }
                    continue;
                }
                if (dd > 0f) tout = Mathf.Min(tout, -po / dd);
                else if (-po / dd > tin) { tin = -po / dd; face = 3; hn = h; }
            }
            t = tin;
            if (face < 0 || tin > tout || tin < 0f || tin > max) return false;
            n = face == 3 ? hn : Axis(face) * (Vector3.Dot(d, Axis(face)) > 0f ? -1f : 1f);
            return true;
        }

        // A ball of radius r swept from o along unit d: where it first touches the solid (point, normal, distance),
        // or overlap when it touches already at o.
        internal bool Sweep(Vector3 o, float r, Vector3 d, float max, out float t, out Vector3 point, out Vector3 n, out bool overlap)
        {
            t = 0f;
            point = n = default;
            // A start already within r of the solid counts as a hit with overlap set and t 0.
            // Unity's Physics.SphereCast instead skips colliders the sphere starts inside.
            overlap = Distance(o, out _, out _) <= r;
            if (overlap) return true;
            if (m_Kind != Box)
            {
                var b = m_Kind == Ball ? m_P0 : m_P1;
                if (!RayCapsule(o, d, m_P0, b, m_R + r, out t) || t > max) return false;
                var p = o + d * t;
                Distance(p, out point, out n);
                return true;
            }
            var end = o + d * max;
            float lo = 0f, hi = Lowest(o, end);
            if (DistanceAt(o, end, hi) > r) return false;
            for (int i = 0; i < 32; i++)
            {
                float mid = (lo + hi) * 0.5f;
                if (DistanceAt(o, end, mid) > r) lo = mid;
                else hi = mid;
            }
            t = hi * max;
            Distance(o + d * t, out point, out n);
            return true;
        }

        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float l2 = ab.sqrMagnitude;
            return l2 < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
        }

        // The point of segment a-b nearest segment c-d.
        static Vector3 SegmentPoint(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            Vector3 u = b - a, v = d - c, w = a - c;
            float uu = Vector3.Dot(u, u), uv = Vector3.Dot(u, v), vv = Vector3.Dot(v, v), uw = Vector3.Dot(u, w), vw = Vector3.Dot(v, w);
            if (uu < 1e-12f) return a;
            if (vv < 1e-12f) return OnSegment(a, b, c);
            float den = uu * vv - uv * uv;
            float s = den > 1e-9f ? Mathf.Clamp01((uv * vw - vv * uw) / den) : 0f;
            float t = (uv * s + vw) / vv;
            if (t < 0f) s = Mathf.Clamp01(-uw / uu);
            else if (t > 1f) s = Mathf.Clamp01((uv - uw) / uu);
            return a + u * s;
        }

        static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            var m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f || b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            return true;
        }

        // A ray from outside a capsule a-b of radius r: where it enters.
        static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            t = float.MaxValue;
            bool hit = false;
            var ab = b - a;
            float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector3 ax = ab / len, m = o - a;
                Vector3 dp = d - ax * Vector3.Dot(d, ax), mp = m - ax * Vector3.Dot(m, ax);
                float qa = dp.sqrMagnitude, qb = Vector3.Dot(mp, dp), qc = mp.sqrMagnitude - r * r, disc = qb * qb - qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - Mathf.Sqrt(disc)) / qa, s = Vector3.Dot(m + d * tc, ax);
                    if (tc >= 0f && s >= 0f && s <= len) { t = tc; hit = true; }
                }
            }
            if (RaySphere(o, d, a, r, out var ta) && ta < t) { t = ta; hit = true; }
            if (RaySphere(o, d, b, r, out var tb) && tb < t) { t = tb; hit = true; }
            return hit;
        }
    }
}
