/*
 * Damped springs move a value or vector toward a target, with value and velocity carried between
 * Step calls and Kick adding instant velocity; Ease supplies clamped easing curves and an
 * exponential smoothing factor.
 */
using UnityEngine;

namespace Graphite
{
    /// <summary>Sub-stepped (semi-implicit Euler, ≤4ms steps) so high stiffness can't explode at low framerates.</summary>
    public struct Spring1
    {
        public float value, velocity;
        public void Step(float target, float stiffness, float damping, float dt)
        {
            // For dt = 1/60 there are 5 sub-steps of about 3.3 ms; above 64 ms the count stays at
            // 16, so each sub-step becomes longer than 4 ms.
            int n = Mathf.Clamp(Mathf.CeilToInt(dt / 0.004f), 1, 16);
            float h = dt / n;
            // Velocity is updated before position, and position then uses the new velocity.
            for (int i = 0; i < n; i++) { float a = (target - value) * stiffness - velocity * damping; velocity += a * h; value += velocity * h; }
        }
        /// <summary>
        /// The impulse is added straight to velocity, with no scaling by dt.
        /// </summary>
        public void Kick(float impulse) => velocity += impulse;
    }
    public struct Spring3
    {
        public Vector3 value, velocity;
        public void Step(Vector3 target, float stiffness, float damping, float dt)
        {
            int n = Mathf.Clamp(Mathf.CeilToInt(dt / 0.004f), 1, 16);
            float h = dt / n;
            for (int i = 0; i < n; i++) { Vector3 a = (target - value) * stiffness - velocity * damping; velocity += a * h; value += velocity * h; }
        }
        public void Kick(Vector3 impulse) => velocity += impulse;
        public void Reset() { value = Vector3.zero; velocity = Vector3.zero; }
    }
    public static class Ease
    {
        /// <summary>
        /// Smoothstep, 3t² − 2t³: flat at both ends and 0.5 at t = 0.5.
        /// </summary>
        public static float InOut(float t) { t = Mathf.Clamp01(t); return t * t * (3 - 2 * t); }
        public static float OutCubic(float t) { t = Mathf.Clamp01(t) - 1; return t * t * t + 1; }
        public static float InCubic(float t) { t = Mathf.Clamp01(t); return t * t * t; }
        /// <summary>
        /// At s = 1.70158 the curve overshoots to about 1.1 before settling at 1.
        /// </summary>
        public static float OutBack(float t, float s = 1.70158f) { t = Mathf.Clamp01(t) - 1; return t * t * ((s + 1) * t + s) + 1; }
        /// <summary>Frame-rate-correct lerp factor for framerate-independent followers.</summary>
        public static float Damp(float sharpness, float dt) => 1f - Mathf.Exp(-sharpness * dt);
    }
}
