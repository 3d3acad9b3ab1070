// Stand-in for UnityEngine.Gradient and its keys: colour and alpha keys blended linearly over [0, 1].
namespace UnityEngine
{
    public struct GradientColorKey
    {
        internal Color color;
        internal float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        internal float alpha;
        internal float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        GradientColorKey[] _colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] _alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colors = (GradientColorKey[])colorKeys.Clone();
            _alphas = (GradientAlphaKey[])alphaKeys.Clone();
            System.Array.Sort(_colors, (p, q) => p.time.CompareTo(q.time));
            System.Array.Sort(_alphas, (p, q) => p.time.CompareTo(q.time));
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (_colors.Length > 0)
            {
                int i = Find(_colors.Length, k => _colors[k].time, time, out float f);
                c = Color.Lerp(_colors[i].color, _colors[System.Math.Min(i + 1, _colors.Length - 1)].color, f);
            }
            c.a = 1f;
            if (_alphas.Length > 0)
            {
                int i = Find(_alphas.Length, k => _alphas[k].time, time, out float f);
                c.a = Mathf.Lerp(_alphas[i].alpha, _alphas[System.Math.Min(i + 1, _alphas.Length - 1)].alpha, f);
            }
            return c;
        }

        // The key at or before time and the fraction towards the next key, clamped at both ends.
        static int Find(int n, System.Func<int, float> timeAt, float time, out float f)
        {
            int i = 0;
            while (i < n - 2 && timeAt(i + 1) <= time)
            {
                i++;
            }
            f = n < 2 ? 0f : Mathf.InverseLerp(timeAt(i), timeAt(i + 1), time);
            return i;
        }
    }
}
