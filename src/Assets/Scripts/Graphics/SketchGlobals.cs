using UnityEngine;

namespace Graphite.Rendering
{
    /// <summary>The sketch look's shared values. Health, damage, takedowns, the settings and the motor set
    /// them; Tick decays the hits, advances the drawn frame and pushes them all to the shader globals the
    /// sketch materials read.</summary>
    public static class SketchGlobals
    {
        // Lines are redrawn on twos: twelve drawings a second at film rate.
        const float DrawingsPerSecond = 12f;

        static readonly int BoilId = Shader.PropertyToID("_SketchBoil");
        static readonly int FrameId = Shader.PropertyToID("_SketchFrame");
        static readonly int DamageId = Shader.PropertyToID("_SketchDamage");
        static readonly int LowHealthId = Shader.PropertyToID("_SketchLowHealth");
        static readonly int FlashId = Shader.PropertyToID("_SketchImpactFlash");
        static readonly int SpeedId = Shader.PropertyToID("_SketchSpeed");

        static float _clock;

        /// <summary>How far the lines wander from drawing to drawing (the "line boil" setting, 0 = still).</summary>
        public static float BoilSetting { get; set; } = 1f;
        /// <summary>Red flash of a hit taken, 0..1; fades out.</summary>
        public static float Damage { get; set; }
        /// <summary>Heartbeat pulse at low health, 0..1.</summary>
        public static float LowHealth { get; set; }
        /// <summary>One-frame ink flash of a landed hit; fades out fast.</summary>
        public static float ImpactFlash { get; set; }
        /// <summary>Speed lines while sprinting or sliding, 0..1.</summary>
        public static float Speed { get; set; }
        /// <summary>Which drawing the boiling lines are on; anything animated on twos poses once per drawing.</summary>
        public static int DrawnFrame { get; private set; }

        public static void Tick(float dt)
        {
            _clock += dt;
            DrawnFrame = Mathf.FloorToInt(_clock * DrawingsPerSecond);
            Damage = Mathf.MoveTowards(Damage, 0f, dt * 1.6f);
            ImpactFlash = Mathf.MoveTowards(ImpactFlash, 0f, dt * 8f);

            Shader.SetGlobalFloat(BoilId, BoilSetting);
            Shader.SetGlobalFloat(FrameId, DrawnFrame);
            Shader.SetGlobalFloat(DamageId, Damage);
            Shader.SetGlobalFloat(LowHealthId, LowHealth);
            Shader.SetGlobalFloat(FlashId, ImpactFlash);
            Shader.SetGlobalFloat(SpeedId, Speed);
        }
    }
}
