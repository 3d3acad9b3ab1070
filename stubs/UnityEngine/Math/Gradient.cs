// Stand-in for UnityEngine.Gradient and its keys: colour and alpha keys over [0, 1], kept in time order.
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

        /// <summary>
        /// Only stores the sorted keys; unlike Unity's Gradient, this stub has no Evaluate or key
        /// getters.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colors = (GradientColorKey[])colorKeys.Clone();
            _alphas = (GradientAlphaKey[])alphaKeys.Clone();
            System.Array.Sort(_colors, (p, q) => p.time.CompareTo(q.time));
            System.Array.Sort(_alphas, (p, q) => p.time.CompareTo(q.time));
        }
    }
}
