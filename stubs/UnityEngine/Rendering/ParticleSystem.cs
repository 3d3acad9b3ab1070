// Stand-in for UnityEngine.ParticleSystem, its modules and ParticleSystemRenderer: the settings the game writes
// through the module structs, and live particles counted down by their lifetime in game time (nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemAnimationType { WholeSheet }
    public enum ParticleSystemRenderMode { Billboard, Stretch }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        static readonly List<ParticleSystem> s_Live = new List<ParticleSystem>();
        static readonly System.Random s_Rng = new System.Random();

        static ParticleSystem() => EngineLoop.Updated += TickAll;

        // main
        internal float m_Duration = 5f;
        internal bool m_Loop = true, m_PlayOnAwake = true;
        internal int m_MaxParticles = 1000;
        internal ParticleSystemSimulationSpace m_Space;
        /// <summary>
        /// Gravity, start size and start speed are only stored here, because no particle has a
        /// position or a velocity, unlike Unity, which moves and scales each particle by these
        /// values.
        /// </summary>
        internal MinMaxCurve m_Gravity, m_StartLifetime = 5f, m_StartSize = 1f, m_StartSpeed = 5f;
        // the other modules
        internal MinMaxCurve m_Rate = 10f, m_Size = 1f, m_RotZ, m_Limit = 1f, m_Drag, m_Frame;
        /// <summary>
        /// These module switches and settings are only stored here, and nothing reads them while
        /// ticking, unlike Unity, where shape, colour, size, rotation, velocity limit and texture
        /// sheet change each particle.
        /// </summary>
        internal bool m_ShapeOn = true, m_ColorOn, m_SizeOn, m_RotOn, m_LimitOn, m_DragBySize = true, m_SheetOn;
        internal MinMaxGradient m_Color;
        internal ParticleSystemAnimationType m_SheetAnim;
        internal int m_TilesX = 1, m_TilesY = 1, m_Cycles = 1;

        // state: each live particle's time of death, game time
        List<float> m_Deaths = new List<float>();
        bool m_Playing;
        float m_PlayTime, m_EmitDebt;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        internal override void OnAdded()
        {
            s_Live.Add(this);
            m_Playing = false;
            if (m_PlayOnAwake && gameObject.activeInHierarchy) Play();
        }

        internal override void OnRemoved() => s_Live.Remove(this);

        internal override void OnActiveChanged(bool nowActive)
        {
            if (nowActive && m_PlayOnAwake) Play();
        }

        internal override void OnCloned(Component original) => m_Deaths = new List<float>();

        // Plays this system and the ones under it.
        public void Play()
        {
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps.m_Playing) continue;
                ps.m_Playing = true;
                ps.m_PlayTime = ps.m_EmitDebt = 0f;
            }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                ps.m_Playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.m_Deaths.Clear();
            }
        }

        public void Emit(EmitParams emitParams, int count)
        {
            // Only startLifetime is taken from the parameters here; position, velocity, size,
            // colour and rotation are dropped, unlike Unity, which gives each emitted particle
            // those values.
            for (int i = 0; i < count; i++)
                Spawn(emitParams.m_HasLifetime ? emitParams.startLifetime : m_StartLifetime.Sample(s_Rng));
        }

        void Spawn(float lifetime)
        {
            if (m_Deaths.Count < m_MaxParticles && lifetime > 0f) m_Deaths.Add(Time.time + lifetime);
        }

        static void TickAll()
        {
            foreach (var ps in s_Live.ToArray())
                if (ps.gameObject != null && ps.gameObject.activeInHierarchy) ps.Tick(Time.deltaTime);
        }

        void Tick(float dt)
        {
            float now = Time.time;
            m_Deaths.RemoveAll(t => t <= now);
            if (!m_Playing) return;
            m_PlayTime += dt;
            bool emitting = m_Loop || m_PlayTime < m_Duration;
            if (emitting)
            {
                m_EmitDebt += m_Rate.Sample(s_Rng) * dt;
                for (; m_EmitDebt >= 1f; m_EmitDebt -= 1f) Spawn(m_StartLifetime.Sample(s_Rng));
            }
            else if (m_Deaths.Count == 0) m_Playing = false;
        }

        public struct MinMaxCurve
        {
            readonly int m_Mode;            // 0 constant, 1 between two constants, 2 a curve times a multiplier
            readonly float m_Min, m_Max;
            readonly AnimationCurve m_Curve;

            public MinMaxCurve(float constant) : this(0, constant, constant, null) { }
            public MinMaxCurve(float min, float max) : this(1, min, max, null) { }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this(2, multiplier, multiplier, curve) { }

            MinMaxCurve(int mode, float min, float max, AnimationCurve curve)
            {
                m_Mode = mode;
                m_Min = min;
                m_Max = max;
                m_Curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            // A start value: a curve is read at its first key (the start of the system's cycle).
            internal float Sample(System.Random rng) => m_Mode switch
            {
                1 => m_Min + (float)rng.NextDouble() * (m_Max - m_Min),
                2 => m_Curve != null && m_Curve.keys.Length > 0 ? m_Min * m_Curve.keys[0].value : m_Min,
                _ => m_Min,
            };
        }

        public struct MinMaxGradient
        {
            internal Gradient gradient;
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }

        public struct EmitParams
        {
            float m_Lifetime;
            internal bool m_HasLifetime;

            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public bool applyShapeToPosition { get; set; }

            public float startLifetime
            {
                get => m_Lifetime;
                set
                {
                    m_Lifetime = value;
                    m_HasLifetime = true;
                }
            }
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            public float duration { get => s.m_Duration; set => s.m_Duration = Mathf.Max(0.05f, value); }
            public bool loop { get => s.m_Loop; set => s.m_Loop = value; }
            public bool playOnAwake { get => s.m_PlayOnAwake; set => s.m_PlayOnAwake = value; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = Mathf.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_Space; set => s.m_Space = value; }
            public MinMaxCurve gravityModifier { get => s.m_Gravity; set => s.m_Gravity = value; }
            public MinMaxCurve startLifetime { get => s.m_StartLifetime; set => s.m_StartLifetime = value; }
            public MinMaxCurve startSize { get => s.m_StartSize; set => s.m_StartSize = value; }
            public MinMaxCurve startSpeed { get => s.m_StartSpeed; set => s.m_StartSpeed = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }
            public MinMaxCurve rateOverTime { get => s.m_Rate; set => s.m_Rate = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_ShapeOn; set => s.m_ShapeOn = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_ColorOn; set => s.m_ColorOn = value; }
            public MinMaxGradient color { get => s.m_Color; set => s.m_Color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_SizeOn; set => s.m_SizeOn = value; }
            public MinMaxCurve size { get => s.m_Size; set => s.m_Size = value; }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal RotationOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_RotOn; set => s.m_RotOn = value; }
            public MinMaxCurve z { get => s.m_RotZ; set => s.m_RotZ = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_LimitOn; set => s.m_LimitOn = value; }
            public MinMaxCurve limit { get => s.m_Limit; set => s.m_Limit = value; }
            public MinMaxCurve drag { get => s.m_Drag; set => s.m_Drag = value; }
            public bool multiplyDragByParticleSize { get => s.m_DragBySize; set => s.m_DragBySize = value; }
        }

        public struct TextureSheetAnimationModule
        {
            readonly ParticleSystem s;
            internal TextureSheetAnimationModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_SheetOn; set => s.m_SheetOn = value; }
            public int numTilesX { get => s.m_TilesX; set => s.m_TilesX = Mathf.Max(1, value); }
            public int numTilesY { get => s.m_TilesY; set => s.m_TilesY = Mathf.Max(1, value); }
            public ParticleSystemAnimationType animation { get => s.m_SheetAnim; set => s.m_SheetAnim = value; }
            public MinMaxCurve frameOverTime { get => s.m_Frame; set => s.m_Frame = value; }
            public int cycleCount { get => s.m_Cycles; set => s.m_Cycles = Mathf.Max(1, value); }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }
}
