/*
 * Time-shaping helpers for takedown keys: eases between two times, a rise-and-fall bump, a damped
 * sine, a rise-then-decay jolt and Perlin noise, each computed from time alone.
 */
using UnityEngine;

namespace Graphite.Game
{
    public static class Tween
    {
        public static float S(float t, float a, float b) => Ease.InOut(Mathf.InverseLerp(a, b, t));
        public static float In(float t, float a, float b) { float u = Mathf.Clamp01(Mathf.InverseLerp(a, b, t)); return u * u; }
        public static float Out(float t, float a, float b) { float u = Mathf.Clamp01(Mathf.InverseLerp(a, b, t)); return 1f - (1f - u) * (1f - u); }
        /// <summary>
        /// Product of a rising S over a..b and a falling S over c..d.
        /// </summary>
        public static float Bump(float t, float a, float b, float c, float d) => S(t, a, b) * (1f - S(t, c, d));
        /// <summary>
        /// Damped sine from t0, at freq cycles per second with amplitude exp(-decay·u); zero before
        /// t0.
        /// </summary>
        public static float Kick(float t, float t0, float freq, float decay)
        {
            if (t < t0) return 0f;
            float u = t - t0;
            return Mathf.Sin(u * freq * Mathf.PI * 2f) * Mathf.Exp(-u * decay);
        }
        /// <summary>A jolt from <paramref name="t0"/>: rises with time constant <paramref name="rise"/>, decays with <paramref name="fall"/>.</summary>
        public static float Jolt(float t, float t0, float rise, float fall)
        {
            if (t < t0) return 0f;
            float u = t - t0;
            // Max keeps a zero time constant from dividing by zero.
            return (1f - Mathf.Exp(-u / Mathf.Max(1e-3f, rise))) * Mathf.Exp(-u / Mathf.Max(1e-3f, fall));
        }
        /// <summary>
        /// Maps Perlin output from about 0..1 to about -1..1.
        /// </summary>
        public static float N(float t, float seed) => Mathf.PerlinNoise(seed, t) * 2f - 1f;
        /// <summary>
        /// The per-axis seed offsets make the three components vary independently.
        /// </summary>
        public static Vector3 N3(float t, float seed, Vector3 amp)
            => new Vector3(N(t, seed) * amp.x, N(t, seed + 17.3f) * amp.y, N(t, seed + 41.9f) * amp.z);
    }
}
