using UnityEngine;

namespace Graphite.Game
{
    /// <summary>
    /// A keyed Vector3 track, given as groups of (time, x, y, z), interpolated
    /// with a monotone cubic. A negative key time marks a key whose outgoing
    /// slope is flat.
    /// </summary>
    public sealed class Curve
    {
        readonly float[] _t;
        readonly Vector3[] _v;
        readonly Vector3[] _in, _out;
        public Curve(params float[] d)
        {
            // Values past the last full group of four are ignored. Eval's scan assumes keys are
            // given in ascending time.
            int n = d.Length / 4;
            _t = new float[n]; _v = new Vector3[n]; _in = new Vector3[n]; _out = new Vector3[n];
            var step = new bool[n];
            for (int k = 0; k < n; k++)
            {
                float tk = d[k * 4];
                step[k] = tk < 0f;
                // The sign only marks a flat-out key. A key at time 0 can never be marked, because
                // -0 is not below zero.
                _t[k] = Mathf.Abs(tk);
                _v[k] = new Vector3(d[k * 4 + 1], d[k * 4 + 2], d[k * 4 + 3]);
            }
            // Fritsch–Carlson monotone cubic: slopes are limited so the spline
            // never overshoots the keys. End keys and local extrema are flat.
            for (int axis = 0; axis < 3; axis++)
            {
                for (int k = 0; k < n; k++)
                {
                    // The 1e-4 floor keeps duplicate key times from dividing by zero.
                    float d0 = k > 0 ? (_v[k][axis] - _v[k - 1][axis]) / Mathf.Max(1e-4f, _t[k] - _t[k - 1]) : 0f;
                    float d1 = k < n - 1 ? (_v[k + 1][axis] - _v[k][axis]) / Mathf.Max(1e-4f, _t[k + 1] - _t[k]) : 0f;
                    float m;
                    if (k == 0 || k == n - 1 || d0 * d1 <= 0f) m = 0f;
                    else
                    {
                        float h0 = _t[k] - _t[k - 1], h1 = _t[k + 1] - _t[k];
                        // Weighted average of the neighbouring secants. For d0=1, d1=3 and h0=h1=1
                        // this gives m=2, under the limit 3·min=3, so it is not clamped.
                        m = (d0 * h1 + d1 * h0) / (h0 + h1);
                        float lim = 3f * Mathf.Min(Mathf.Abs(d0), Mathf.Abs(d1));
                        m = Mathf.Clamp(m, -lim, lim);
                    }
                    float sin = m, sout = m;
                    // A marked key takes the incoming secant on arrival and leaves with zero
                    // slope.
                    if (step[k]) { sin = d0; sout = (k < n - 1) ? 0f : 0f; }
                    var mi = _in[k]; mi[axis] = sin; _in[k] = mi;
                    var mo = _out[k]; mo[axis] = sout; _out[k] = mo;
                }
            }
        }

        /// <summary>A single-key curve holding one value.</summary>
        public static Curve Const(float x, float y, float z) { return new Curve(0f, x, y, z); }

        public Vector3 Eval(float t)
        {
            int n = _t.Length;
            if (n == 1 || t <= _t[0]) return _v[0];
            if (t >= _t[n - 1]) return _v[n - 1];
            int i = 0;
            while (i < n - 2 && t > _t[i + 1]) i++;
            float h = _t[i + 1] - _t[i];
            float u = (t - _t[i]) / h, u2 = u * u, u3 = u2 * u;
            float h00 = 2 * u3 - 3 * u2 + 1, h10 = u3 - 2 * u2 + u, h01 = -2 * u3 + 3 * u2, h11 = u3 - u2;
            // Cubic Hermite basis. Slopes are per unit time, so they are scaled by the segment
            // length h.
            return h00 * _v[i] + h10 * h * _out[i] + h01 * _v[i + 1] + h11 * h * _in[i + 1];
        }

        public Vector3 this[float t] => Eval(t);
        public float X(float t) => Eval(t).x;
    }
}
