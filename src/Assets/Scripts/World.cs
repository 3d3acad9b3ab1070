/*
 * Three pieces live here: a plain per-participant match record, a sound-effect singleton, and a
 * registry of editor-authored assets. GameAudio builds every effect from code at startup and never
 * loads audio files. Awake creates 32 pooled voices and runs BuildLibrary, which sums primitive
 * generators (Noise, Sweep, Ring, Scribble, Crackle) into float buffers; Add then normalises each
 * buffer into a mono clip stored under a name. Play2D and Play3D pick one stored variation at
 * random, take a voice from the pool, and play it. Synthesis draws only from a fixed-seed
 * System.Random, so the generated buffers repeat across runs; playback variation comes from
 * UnityEngine.Random.
 */
using Graphite.AI;
using UnityEngine;

namespace Graphite
{
    /// <summary>
    /// Plain data with no behaviour of its own. Unlike the other numbers, respawnAt and team
    /// default to -1 rather than 0.
    /// </summary>
    public class MatchEntry
    {
        public string name;
        public bool isPlayer;
        public int kills;
        public int deaths;
        public EnemyType type;
        public ICombatant current;
        public float respawnAt = -1f;
        public int team = -1;
    }

    /// Procedural SFX library. Every sound is synthesised once at startup and
    /// played through a pool of AudioSources.
    public class GameAudio : MonoBehaviour
    {
        static GameAudio _instance;
        /// <summary>
        /// If no instance exists, the getter makes one on a new GameObject. AddComponent runs Awake
        /// synchronously, so the pool and the sound library are already built when the getter
        /// returns. Any static Play call can therefore be the first use.
        /// </summary>
        public static GameAudio I
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("GameAudio");
                    _instance = go.AddComponent<GameAudio>();
                }
                return _instance;
            }
        }

        const int SR = 44100;

        /// <summary>
        /// Filled only by Add. Get chooses one array element at random on each request.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, AudioClip[]> _clips = new(); // variations per name
        readonly System.Collections.Generic.List<AudioSource> _pool = new();
        /// <summary>
        /// Rotating cursor into _pool, shared by the free-voice search and voice stealing.
        /// </summary>
        int _next;
        /// <summary>
        /// Used only while synthesising. With the fixed seed and a fixed call order in
        /// BuildLibrary, every run produces identical buffers.
        /// </summary>
        System.Random _rng = new(1234);
        /// <summary>
        /// Kept apart from _pool, so voice stealing can never cut off the looping wind.
        /// </summary>
        AudioSource _ambience;

        void Awake()
        {
            // Returning early here means a duplicate component builds no pool and no clips before
            // it is destroyed.
            if (_instance != null && _instance != this) { Destroy(gameObject); return; }
            _instance = this;
            // Voices are child objects so Play3D can move each one on its own. Doppler is off, so
            // moving listeners or voices never shift pitch.
            for (int i = 0; i < 32; i++)
            {
                var go = new GameObject("Voice" + i);
                go.transform.SetParent(transform, false);
                var a = go.AddComponent<AudioSource>();
                a.playOnAwake = false;
                a.rolloffMode = AudioRolloffMode.Logarithmic;
                a.dopplerLevel = 0f;
                _pool.Add(a);
            }
            // Must run before Get("wind") below, or the ambience clip would be null.
            BuildLibrary();
            _ambience = gameObject.AddComponent<AudioSource>();
            _ambience.clip = Get("wind");
            _ambience.loop = true;
            _ambience.volume = 0.18f;
            // A spatialBlend of 0 makes the ambience play 2D, at the same level wherever the
            // listener is.
            _ambience.spatialBlend = 0f;
            _ambience.Play();
        }

        void OnDestroy() { if (_instance == this) _instance = null; }

        AudioClip Get(string name)
        {
            // Unknown names and empty variation arrays both yield null. The Play methods treat
            // null as "do nothing".
            if (!_clips.TryGetValue(name, out var list) || list.Length == 0) return null;
            // The integer overload of Random.Range excludes its upper bound, so any index from 0
            // to Length-1 can be chosen.
            return list[Random.Range(0, list.Length)];
        }

        /// <summary>
        /// The scan starts at the cursor and wraps around the pool. Example: with 32 voices, _next
        /// = 5, voices 5 and 6 playing and voice 7 free, i = 2 returns voice 7 and moves _next to
        /// 8. When every voice is busy, the voice at the cursor is taken. That is the one handed
        /// out least recently in rotation order.
        /// </summary>
        AudioSource NextVoice()
        {
            // Prefer a free voice; otherwise steal the oldest.
            for (int i = 0; i < _pool.Count; i++)
            {
                var a = _pool[(_next + i) % _pool.Count];
                if (!a.isPlaying) { _next = (_next + i + 1) % _pool.Count; return a; }
            }
            var v = _pool[_next];
            _next = (_next + 1) % _pool.Count;
            return v;
        }

        public static void Play2D(string name, float volume = 1f, float pitchJitter = 0.04f, float pitch = 1f)
        {
            var I2 = I;
            var clip = I2.Get(name);
            if (clip == null) return;
            var v = I2.NextVoice();
            // The position is reset because a stolen voice may still hold a world position from an
            // earlier Play3D.
            v.transform.localPosition = Vector3.zero;
            v.spatialBlend = 0f;
            // The base pitch is scaled by a random factor. With the defaults (pitch 1, jitter
            // 0.04), the result falls between 0.96 and 1.04.
            v.pitch = pitch * (1f + Random.Range(-pitchJitter, pitchJitter));
            v.volume = volume;
            v.clip = clip;
            v.Play();
        }

        /// <summary>
        /// Unlike Play2D, this method has no base-pitch parameter; pitch only jitters around 1.
        /// Distances apply through the logarithmic rolloff set on every voice in Awake.
        /// </summary>
        public static void Play3D(string name, Vector3 position, float volume = 1f, float minDistance = 2f, float maxDistance = 60f, float pitchJitter = 0.05f)
        {
            var I2 = I;
            var clip = I2.Get(name);
            if (clip == null) return;
            var v = I2.NextVoice();
            v.transform.position = position;
            // Setting spatialBlend to 1 makes the voice fully 3D. This overrides the 0 that Play2D
            // may have left on a reused voice.
            v.spatialBlend = 1f;
            v.minDistance = minDistance;
            v.maxDistance = maxDistance;
            v.pitch = 1f + Random.Range(-pitchJitter, pitchJitter);
            v.volume = volume;
            v.clip = clip;
            v.Play();
        }

        // ---------------------------------------------------------------- primitives

        float Rand() => (float)_rng.NextDouble() * 2f - 1f;

        /// <summary>
        /// Each buffer is normalised in place, then turned into a mono 44.1 kHz clip named with its
        /// index, e.g. "rifle0". Adding a name again replaces its earlier clips. Passing no
        /// variations stores an empty array, which Get treats as missing.
        /// </summary>
        void Add(string name, params float[][] variations)
        {
            var arr = new AudioClip[variations.Length];
            for (int i = 0; i < variations.Length; i++)
            {
                var d = variations[i];
                Normalize(d, 0.92f);
                var clip = AudioClip.Create(name + i, d.Length, 1, SR, false);
                clip.SetData(d, 0);
                arr[i] = clip;
            }
            _clips[name] = arr;
        }

        /// <summary>
        /// The sample count is rounded up. For example, 0.25 s gives 11025 samples.
        /// </summary>
        float[] Buf(float seconds) => new float[Mathf.CeilToInt(seconds * SR)];

        /// <summary>
        /// The 1e-6 floor stops a division by zero. An all-silent buffer stays silent rather than
        /// becoming NaN.
        /// </summary>
        static void Normalize(float[] d, float peak)
        {
            float max = 1e-6f;
            for (int i = 0; i < d.Length; i++) max = Mathf.Max(max, Mathf.Abs(d[i]));
            // The gain makes the loudest absolute sample equal the peak. A peak of 0.92 leaves
            // headroom below full scale.
            float g = peak / max;
            for (int i = 0; i < d.Length; i++) d[i] *= g;
        }

        /// Exponentially decaying low-passed noise burst. The basic crack/puff.
        void Noise(float[] d, float start, float decay, float gain, float lowpass, float highpass = 0f, float attack = 0.0005f)
        {
            // The start time is truncated to a sample index. Each layer is added onto whatever the
            // buffer already holds.
            int s = (int)(start * SR);
            // This is the coefficient of a one-pole low-pass, 1 - exp(-2π·fc/SR). For fc = 12000
            // it is about 1 - exp(-1.71), roughly 0.82. Very high cutoffs are clamped to 1, where
            // the filter passes the noise unchanged.
            float lpA = Mathf.Clamp01(1f - Mathf.Exp(-2f * Mathf.PI * lowpass / SR));
            // A highpass of 0 disables the high-pass stage entirely.
            float hpA = highpass > 0f ? Mathf.Clamp01(1f - Mathf.Exp(-2f * Mathf.PI * highpass / SR)) : 0f;
            float lp = 0, hp = 0;
            for (int i = s; i < d.Length; i++)
            {
                float t = (i - s) / (float)SR;
                // The envelope is a linear rise over the attack time multiplied by the exponential
                // decay.
                float env = Mathf.Exp(-t / decay) * Mathf.Clamp01(t / attack);
                // The loop ends once the envelope drops below 1e-4 after the attack. For decay
                // 0.006 that happens at about 0.006·ln(10000), roughly 55 ms.
                if (env < 1e-4f && t > attack) break;
                float n = Rand();
                lp += (n - lp) * lpA;
                float band = lp;
                // High-passing works by subtracting a low-passed copy, which leaves a band between
                // the two cutoffs.
                if (hpA > 0) { hp += (band - hp) * hpA; band -= hp; }
                d[i] += band * env * gain;
            }
        }

        /// Falling sine body.
        void Sweep(float[] d, float start, float f0, float f1, float decay, float gain)
        {
            // Like the other generators, this adds from the start sample up to the buffer end or
            // until the sound decays.
            int s = (int)(start * SR);
            double phase = 0;
            for (int i = s; i < d.Length; i++)
            {
                float t = (i - s) / (float)SR;
                float env = Mathf.Exp(-t / decay);
                if (env < 1e-4f) break;
                // The pitch starts at f0 and glides toward f1 with a time constant of 0.6·decay.
                // Example: f0 95, f1 42, decay 0.09 gives, at t = 0.054 s, 42 + 0.368·53, about
                // 61.5 Hz.
                float f = Mathf.Lerp(f1, f0, Mathf.Exp(-t / (decay * 0.6f)));
                // The phase accumulates rather than being computed from t, so the changing
                // frequency causes no waveform jumps.
                phase += 2 * System.Math.PI * f / SR;
                // The Clamp01(t·2000) term fades the sound in over 0.5 ms to avoid a click at
                // onset.
                d[i] += (float)System.Math.Sin(phase) * env * gain * Mathf.Clamp01(t * 2000f);
            }
        }

        /// Inharmonic metallic ring (bell-ish partials), used for bolt clacks and pins.
        void Ring(float[] d, float start, float freq, float decay, float gain)
        {
            int s = (int)(start * SR);
            // Partial frequencies are multiples of freq. Each partial has a matching amplitude in
            // amps below.
            float[] ratios = { 1.0f, 2.76f, 5.40f, 8.93f };
            float[] amps = { 1f, 0.55f, 0.3f, 0.15f };
            for (int i = s; i < d.Length; i++)
            {
                float t = (i - s) / (float)SR;
                float env = Mathf.Exp(-t / decay);
                if (env < 1e-4f) break;
                // Partial p decays faster by an extra exp(-8·p·t), so the tail settles onto the
                // fundamental.
                float v = 0;
                for (int p = 0; p < ratios.Length; p++)
                    v += Mathf.Sin(2 * Mathf.PI * freq * ratios[p] * t) * amps[p] * Mathf.Exp(-t * p * 8f);
                d[i] += v * env * gain;
            }
        }

        /// Scribble: the marker rubbing over paper. Modulated high-passed noise.
        void Scribble(float[] d, float start, float length, float strokeRate, float gain, float lowpass = 5000f, float highpass = 900f)
        {
            int s = (int)(start * SR);
            // The end sample is clamped to the buffer length. A stroke running past the buffer is
            // simply cut off.
            int e = Mathf.Min(d.Length, (int)((start + length) * SR));
            float lpA = 1f - Mathf.Exp(-2f * Mathf.PI * lowpass / SR);
            float hpA = 1f - Mathf.Exp(-2f * Mathf.PI * highpass / SR);
            float lp = 0, hp = 0, phase = 0;
            float rate = strokeRate;
            for (int i = s; i < e; i++)
            {
                float t = (i - s) / (float)SR;
                // The phase tracks position within one stroke, from 0 to 1. Each wrap picks a new
                // rate between 0.7 and 1.3 times strokeRate, so strokes vary in length.
                phase += rate / SR;
                if (phase >= 1f) { phase -= 1f; rate = strokeRate * (0.7f + 0.6f * (float)_rng.NextDouble()); }
                float pr = Mathf.Sin(phase * Mathf.PI);
                // Raising the pressure curve to the power 0.6 flattens its peak. Strokes stay loud
                // for longer before dropping at each reversal.
                pr = Mathf.Pow(Mathf.Abs(pr), 0.6f);
                float jitter = (float)_rng.NextDouble() < 0.02f ? 2.5f : 1f;  // marker pops
                lp += (Rand() * jitter - lp) * lpA;
                // The output is lp minus hp, a band-passed noise.
                hp += (lp - hp) * hpA;
                // The envelope rises over 20 ms and falls to zero over the last 60 ms. For length
                // 0.12 at t = 0.09 it is (0.03 / 0.06) = 0.5.
                float env = Mathf.Clamp01(t / 0.02f) * Mathf.Clamp01((length - t) / 0.06f);
                d[i] += (lp - hp) * pr * env * gain;
            }
        }

        /// Dry-cracked marker: scattered ticks that fade with age.
        void Crackle(float[] d, float start, float length, float density, float gain)
        {
            int s = (int)(start * SR);
            int e = Mathf.Min(d.Length, (int)((start + length) * SR));
            for (int i = s; i < e; i++)
            {
                float t = (i - s) / (float)SR;
                // The fade falls linearly from 1 to 0 across the window, so later ticks are
                // quieter.
                float fade = 1f - t / length;
                // The chance per sample is density/SR, which gives on average about `density`
                // ticks per second. For example, 260 over 1.6 s is about 416 ticks.
                if ((float)_rng.NextDouble() < density / SR)
                {
                    float amp = (0.3f + 0.7f * (float)_rng.NextDouble()) * fade * gain;
                    // Each tick lasts 30 to 229 samples. Its ramp-down loop may run past the
                    // window end but stops at the buffer end.
                    int len = 30 + _rng.Next(200);
                    float v = 0;
                    for (int k = 0; k < len && i + k < d.Length; k++)
                    {
                        v += (Rand() - v) * 0.5f;
                        d[i + k] += v * amp * (1f - k / (float)len);
                    }
                }
            }
        }

        /// <summary>
        /// Tanh saturation keeps samples inside (-1, 1). With drive 2, a sample of 0.5 becomes
        /// tanh(1), about 0.76. Add's Normalize later restores the level.
        /// </summary>
        static void SoftClip(float[] d, float drive)
        {
            for (int i = 0; i < d.Length; i++) d[i] = (float)System.Math.Tanh(d[i] * drive);
        }

        // ---------------------------------------------------------------- gunshot

        /// The base of every gun: detonation crack + boom + body + decaying tail.
        float[] Gun(float crackGain, float bodyDecay, float bodyLp, float thumpF0, float thumpF1, float thumpDecay,
                    float tailDecay, float tailLp, float length, float drive)
        {
            // Layers in order: a short bright crack, a filtered noise body, a falling sine thump,
            // two delayed darker tails, and a metallic click between 2600 and 3200 Hz. The soft
            // clip runs last and glues the layers together.
            var d = Buf(length);
            Noise(d, 0, 0.006f, crackGain, 12000, 2500);              // initial crack
            Noise(d, 0, bodyDecay, 1f, bodyLp, 120);                   // body
            Sweep(d, 0, thumpF0, thumpF1, thumpDecay, 1.1f);           // low thump
            Noise(d, 0.012f, tailDecay, 0.28f, tailLp, 60, 0.02f);     // tail
            Noise(d, 0.09f, tailDecay * 1.3f, 0.12f, tailLp * 0.7f, 40, 0.05f);
            Ring(d, 0.001f, 2900f + Rand() * 300f, 0.02f, 0.12f);      // metallic click
            SoftClip(d, drive);
            return d;
        }

        /// <summary>
        /// A short ring plus a noise tick in a 0.25 s buffer. This serves both the hammer and the
        /// dry-fire sound.
        /// </summary>
        float[] Click(float freq, float decay, float noiseGain)
        {
            var d = Buf(0.25f);
            Ring(d, 0, freq, decay, 0.8f);
            Noise(d, 0, 0.004f, noiseGain, 9000, 1500, 0.0005f);
            return d;
        }

        /// <summary>
        /// Every call draws from the shared _rng. Reordering or adding sounds here changes the
        /// exact samples of every sound built afterward, though each run stays repeatable.
        /// </summary>
        void BuildLibrary()
        {
            // ---- weapons: several variations each so repeated fire isn't identical ----
            Add("rifle",
                Gun(1.1f, 0.055f, 3200, 95, 42, 0.09f, 0.32f, 1100, 0.95f, 1.8f),
                Gun(1.0f, 0.060f, 3000, 90, 40, 0.09f, 0.34f, 1000, 0.95f, 1.8f),
                Gun(1.2f, 0.050f, 3400, 100, 44, 0.085f, 0.30f, 1200, 0.95f, 1.8f));
            // The Gun arguments are crackGain, bodyDecay, bodyLp, thumpF0, thumpF1, thumpDecay,
            // tailDecay, tailLp, length and drive. The pistol's 0.7 s length gives 30870 samples
            // per variation.
            Add("pistol",
                Gun(1.3f, 0.035f, 4200, 140, 60, 0.06f, 0.22f, 1500, 0.7f, 1.6f),
                Gun(1.2f, 0.040f, 4000, 130, 58, 0.06f, 0.24f, 1400, 0.7f, 1.6f));
            Add("shotgun",
                Gun(1.0f, 0.11f, 2400, 70, 32, 0.16f, 0.55f, 800, 1.4f, 2.2f),
                Gun(1.0f, 0.12f, 2200, 66, 30, 0.17f, 0.60f, 760, 1.4f, 2.2f));
            Add("battle",
                Gun(1.2f, 0.07f, 2800, 85, 36, 0.11f, 0.42f, 950, 1.1f, 2.0f),
                Gun(1.1f, 0.075f, 2600, 82, 35, 0.11f, 0.45f, 900, 1.1f, 2.0f));
            Add("smg",
                Gun(1.2f, 0.035f, 3800, 120, 55, 0.05f, 0.22f, 1300, 0.7f, 1.6f),
                Gun(1.1f, 0.038f, 3600, 115, 52, 0.05f, 0.24f, 1250, 0.7f, 1.6f),
                Gun(1.3f, 0.033f, 4000, 125, 56, 0.05f, 0.20f, 1350, 0.7f, 1.6f));
            Add("dmr",
                Gun(1.3f, 0.08f, 2700, 80, 34, 0.12f, 0.60f, 900, 1.3f, 2.1f),
                Gun(1.2f, 0.085f, 2600, 78, 33, 0.12f, 0.62f, 860, 1.3f, 2.1f));
            Add("sniper",
                Gun(1.5f, 0.11f, 2400, 62, 26, 0.20f, 1.10f, 700, 2.2f, 2.6f),
                Gun(1.4f, 0.12f, 2300, 60, 25, 0.21f, 1.15f, 680, 2.2f, 2.6f));
            Add("revolver",
                Gun(1.4f, 0.06f, 3000, 95, 40, 0.11f, 0.50f, 1000, 1.2f, 2.2f),
                Gun(1.3f, 0.065f, 2900, 92, 38, 0.11f, 0.52f, 960, 1.2f, 2.2f));

            // suppressed: no crack, muffled, no tail
            float[] Supp(float lp, float f0)
            {
                // A local function: a short noise body, a sweep falling to half of f0, a ring and
                // a quiet late noise layer, then a mild soft clip.
                var d = Buf(0.45f);
                Noise(d, 0, 0.030f, 0.9f, lp, 200, 0.001f);
                Sweep(d, 0, f0, f0 * 0.5f, 0.04f, 0.7f);
                Ring(d, 0.008f, 2300f, 0.018f, 0.25f);
                Noise(d, 0.020f, 0.08f, 0.12f, 900, 80, 0.02f);
                SoftClip(d, 1.3f);
                return d;
            }
            Add("suppressed", Supp(1700, 160), Supp(1550, 150), Supp(1850, 170));

            // ---- weapon handling ----
            var boltUp = Buf(0.25f);
            Ring(boltUp, 0, 2500, 0.020f, 0.7f);
            Noise(boltUp, 0, 0.025f, 0.45f, 5000, 900, 0.005f);
            Ring(boltUp, 0.035f, 1800, 0.020f, 0.35f);
            Add("boltUp", boltUp);

            var boltDown = Buf(0.25f);
            Noise(boltDown, 0, 0.020f, 0.45f, 4500, 800, 0.004f);
            Ring(boltDown, 0.012f, 2000f, 0.030f, 0.8f);
            Sweep(boltDown, 0.012f, 320, 200, 0.03f, 0.4f);
            Add("boltDown", boltDown);

            var cylOpen = Buf(0.35f);
            Ring(cylOpen, 0, 2900, 0.015f, 0.5f);
            Noise(cylOpen, 0.01f, 0.07f, 0.35f, 3500, 700, 0.03f);
            Ring(cylOpen, 0.08f, 2200, 0.03f, 0.55f);
            Add("cylinderOpen", cylOpen);

            var cylClose = Buf(0.35f);
            Noise(cylClose, 0, 0.020f, 0.5f, 4000, 600, 0.004f);
            Ring(cylClose, 0.006f, 1900f, 0.045f, 0.9f);
            Sweep(cylClose, 0.006f, 380, 220, 0.04f, 0.5f);
            Add("cylinderClose", cylClose);

            var casings = Buf(0.4f);
            // Six rings spaced 8 ms apart, each shifted by up to 2 ms and tuned between 3200 and
            // 4400 Hz, give a rattle of separate impacts.
            for (int i = 0; i < 6; i++)
                Ring(casings, 0.008f * i + Mathf.Abs(Rand()) * 0.002f, 3800f + Rand() * 600f, 0.03f, 0.35f);
            Noise(casings, 0, 0.05f, 0.25f, 4000, 900, 0.01f);
            Add("ejectCasings", casings);

            var speedloader = Buf(0.35f);
            Noise(speedloader, 0, 0.040f, 0.4f, 3000, 500, 0.01f);
            Ring(speedloader, 0.030f, 2100, 0.035f, 0.7f);
            Ring(speedloader, 0.045f, 2700, 0.025f, 0.4f);
            Add("speedloader", speedloader);

            var breakOpen = Buf(0.4f);
            Ring(breakOpen, 0, 1600, 0.03f, 0.6f);
            Noise(breakOpen, 0, 0.05f, 0.5f, 2500, 300, 0.01f);
            Sweep(breakOpen, 0.02f, 300, 160, 0.06f, 0.5f);
            Add("breakOpen", breakOpen);

            var breakClose = Buf(0.4f);
            Noise(breakClose, 0, 0.015f, 0.6f, 5000, 500, 0.002f);
            Ring(breakClose, 0.004f, 1450f, 0.06f, 1f);
            Sweep(breakClose, 0.004f, 240, 130, 0.06f, 0.8f);
            Add("breakClose", breakClose);

            Add("hammer", Click(2600, 0.020f, 0.5f));

            var leverLock = Buf(0.3f);
            Noise(leverLock, 0, 0.04f, 0.5f, 3500, 600, 0.02f);
            Ring(leverLock, 0.035f, 2800, 0.02f, 0.8f);
            Add("leverLock", leverLock);

            var leverSlap = Buf(0.45f);
            Noise(leverSlap, 0, 0.012f, 0.8f, 6000, 400, 0.001f);
            Ring(leverSlap, 0.004f, 1500f, 0.07f, 1f);
            Sweep(leverSlap, 0.004f, 280, 150, 0.07f, 0.9f);
            Add("leverSlap", leverSlap);

            // ---- explosion ----
            float[] Boom(float f0, float tail)
            {
                // A local function. The 2.6 s buffer holds the sub sweep falling toward 28 Hz, and
                // debris crackle from 0.15 s to 1.75 s.
                var d = Buf(2.6f);
                Noise(d, 0, 0.012f, 1.2f, 9000, 1500);           // crack
                Sweep(d, 0, f0, 28, 0.35f, 1.6f);                // sub
                Noise(d, 0, 0.25f, 1.1f, 900, 30, 0.004f);       // body
                Noise(d, 0.040f, tail, 0.5f, 420, 20, 0.06f);    // rolling tail
                Crackle(d, 0.15f, 1.6f, 260, 0.35f);             // debris
                SoftClip(d, 2.4f);
                return d;
            }
            // Two explosion variants that differ in sub start pitch and tail length.
            Add("explosion", Boom(70, 0.9f), Boom(62, 1.1f));

            // ---- misc ----
            var pin = Buf(0.3f);
            Ring(pin, 0, 3100f, 0.020f, 0.5f);
            Noise(pin, 0, 0.010f, 0.4f, 7000, 2000, 0.0005f);
            Ring(pin, 0.07f, 2400f, 0.06f, 0.35f);
            Add("pin", pin);

            var bounce = Buf(0.25f);
            Ring(bounce, 0, 1500, 0.03f, 0.6f);
            Noise(bounce, 0, 0.012f, 0.5f, 2500, 300, 0.0005f);
            Sweep(bounce, 0, 200, 120, 0.03f, 0.4f);
            Add("grenadeBounce", bounce);

            var stab = Buf(0.35f);
            Sweep(stab, 0, 120, 60, 0.06f, 0.9f);
            Noise(stab, 0, 0.05f, 0.6f, 1800, 150, 0.003f);
            Scribble(stab, 0.01f, 0.12f, 30, 0.25f, 5000, 900);
            Add("stab", stab);

            var splat = Buf(0.65f);
            Sweep(splat, 0, 150, 45, 0.1f, 1f);
            Noise(splat, 0, 0.16f, 0.85f, 1300, 200, 0.008f);
            Crackle(splat, 0.07f, 0.5f, 650, 0.45f);
            SoftClip(splat, 1.6f);
            Add("splat", splat);

            Add("enemyShot",
                Gun(0.6f, 0.06f, 1400, 80, 40, 0.08f, 0.40f, 600, 1f, 1.5f),
                Gun(0.6f, 0.065f, 1300, 76, 38, 0.08f, 0.42f, 560, 1f, 1.5f));
            Add("dryfire", Click(3400, 0.015f, 0.4f));

            var magOut = Buf(0.35f);
            Ring(magOut, 0, 2100, 0.02f, 0.7f);
            Noise(magOut, 0.01f, 0.06f, 0.35f, 3000, 600, 0.02f);
            Ring(magOut, 0.09f, 1500, 0.02f, 0.4f);
            Add("magOut", magOut);

            var magIn = Buf(0.35f);
            Noise(magIn, 0, 0.05f, 0.4f, 2500, 300, 0.015f);
            Sweep(magIn, 0.05f, 420, 260, 0.04f, 0.6f);
            Ring(magIn, 0.052f, 1900, 0.03f, 0.8f);
            Add("magIn", magIn);

            var boltBack = Buf(0.3f);
            Noise(boltBack, 0, 0.05f, 0.5f, 4000, 800, 0.03f);
            Ring(boltBack, 0.045f, 2600, 0.025f, 0.7f);
            Add("boltBack", boltBack);

            var boltForward = Buf(0.35f);
            Ring(boltForward, 0, 1700, 0.05f, 0.9f);
            Sweep(boltForward, 0, 300, 180, 0.05f, 0.5f);
            Noise(boltForward, 0, 0.02f, 0.4f, 6000, 1000, 0.0005f);
            Add("boltForward", boltForward);

            var pumpBack = Buf(0.3f);
            Noise(pumpBack, 0, 0.07f, 0.7f, 3000, 400, 0.02f);
            Ring(pumpBack, 0.06f, 1300, 0.03f, 0.6f);
            Add("pumpBack", pumpBack);

            var pumpForward = Buf(0.3f);
            Noise(pumpForward, 0, 0.05f, 0.6f, 3500, 500, 0.01f);
            Ring(pumpForward, 0.045f, 1600, 0.04f, 0.9f);
            Sweep(pumpForward, 0.045f, 260, 160, 0.05f, 0.6f);
            Add("pumpForward", pumpForward);

            var shellIn = Buf(0.25f);
            Noise(shellIn, 0, 0.03f, 0.4f, 3000, 500, 0.01f);
            Ring(shellIn, 0.03f, 2300, 0.02f, 0.6f);
            Add("shellIn", shellIn);

            var draw = Buf(0.25f);
            Noise(draw, 0, 0.05f, 0.5f, 2000, 200, 0.02f);
            Ring(draw, 0.02f, 1200, 0.03f, 0.3f);
            Add("draw", draw);

            // Five step variants. The Rand calls inside give each one its own heel pitch and
            // scrape cutoff.
            var st = new float[5][];
            for (int i = 0; i < st.Length; i++)
            {
                var d = Buf(0.22f);
                Sweep(d, 0, 85 + Rand() * 15, 55, 0.025f, 0.8f);          // heel
                Noise(d, 0, 0.035f, 0.35f, 1400 + Rand() * 300, 150, 0.004f);   // scrape
                Crackle(d, 0.005f, 0.06f, 300, 0.25f);
                st[i] = d;
            }
            Add("step", st);

            var land = Buf(0.4f);
            Sweep(land, 0, 75, 40, 0.07f, 1f);
            Noise(land, 0, 0.07f, 0.5f, 1200, 80, 0.004f);
            Crackle(land, 0, 0.12f, 500, 0.3f);
            Add("land", land);

            var jump = Buf(0.35f);
            Noise(jump, 0, 0.12f, 0.6f, 900, 200, 0.06f);
            Add("jump", jump);

            var slide = Buf(0.6f);
            Noise(slide, 0, 0.25f, 0.5f, 700, 120, 0.08f);
            Scribble(slide, 0, 0.5f, 6, 0.15f, 1800, 300);
            Add("slide", slide);

            // hit confirm: bright metallic tick
            var hit = Buf(0.12f);
            Ring(hit, 0, 3600, 0.012f, 0.6f);
            Noise(hit, 0, 0.006f, 0.8f, 10000, 3000, 0.0005f);
            Add("hit", hit);

            var head = Buf(0.6f);
            Ring(head, 0, 3600, 0.012f, 0.5f);
            Noise(head, 0, 0.006f, 0.7f, 10000, 3000, 0.0005f);
            Ring(head, 0.010f, 1760, 0.18f, 0.45f);  // lower partial = "ding"
            Add("headshot", head);

            // Two kill variants with slightly different length and stroke rate.
            Add("kill", MakeScribble(0.32f, 22, 0.9f), MakeScribble(0.30f, 26, 0.9f));

            var die = Buf(0.7f);
            Crackle(die, 0, 0.6f, 900, 0.8f);
            Noise(die, 0, 0.2f, 0.25f, 3000, 400, 0.05f);
            Add("crumple", die);

            var spawn = MakeScribble(1.0f, 11, 0.7f);
            Add("spawn", spawn);
            var erase = Buf(0.9f);
            Scribble(erase, 0, 0.85f, 7, 0.6f, 2200, 250);
            Add("erase", erase);

            var hurt = Buf(0.5f);
            Sweep(hurt, 0, 70, 38, 0.12f, 1f);
            Noise(hurt, 0, 0.09f, 0.4f, 800, 60, 0.005f);
            Add("hurt", hurt);

            // bullet whizz past ear: sine sweep with noise wash
            var whiz = Buf(0.25f);
            // The envelope is a half sine peaking at 0.11 s. After 0.22 s it is zero, so the last
            // 30 ms of the buffer stay silent. The noise is scaled by env², which keeps it near
            // the middle of the pass.
            double ph = 0;
            for (int i = 0; i < whiz.Length; i++)
            {
                float t = i / (float)SR;
                float env = Mathf.Sin(Mathf.Clamp01(t / 0.22f) * Mathf.PI);
                // Mathf.Lerp clamps its fraction, so the tone glides from 2600 Hz to 900 Hz and
                // then holds at 900 Hz.
                float f = Mathf.Lerp(2600, 900, t / 0.22f);
                ph += 2 * System.Math.PI * f / SR;
                whiz[i] = (float)System.Math.Sin(ph) * 0.15f * env + Rand() * 0.5f * env * env;
            }
            Add("whizz", whiz);

            // Three variants, each a pair of high rings tuned differently.
            Add("tink", MakeTink(4700f, 6900f), MakeTink(5200f, 7600f), MakeTink(4300f, 6100f));

            var page = Buf(0.7f);
            Noise(page, 0, 0.18f, 0.6f, 5000, 700, 0.12f);
            Crackle(page, 0.05f, 0.4f, 400, 0.3f);
            Add("page", page);

            var ui = Buf(0.12f);
            Ring(ui, 0, 2400, 0.010f, 0.5f);
            Noise(ui, 0, 0.004f, 0.4f, 8000, 2000, 0.0005f);
            Add("ui", ui);

            var swing = Buf(0.4f);
            Noise(swing, 0, 0.09f, 0.9f, 1800, 250, 0.07f);
            Add("swing", swing);

            // Two rings, the second starting 90 ms later.
            var pickup = Buf(0.6f);
            Ring(pickup, 0, 1320, 0.12f, 0.5f);
            Ring(pickup, 0.09f, 1980, 0.18f, 0.5f);
            Add("pickup", pickup);

            var melee = Buf(0.5f);
            Sweep(melee, 0, 140, 60, 0.09f, 1f);
            Noise(melee, 0, 0.05f, 0.7f, 2400, 100, 0.0005f);
            Crackle(melee, 0, 0.2f, 600, 0.4f);
            Add("melee", melee);

            // ambience: low wind
            Add("wind", MakeWind(8f));
        }

        /// <summary>
        /// The buffer is 50 ms longer than the stroke. Scribble's envelope ends at `length`, so the
        /// clip ends on silence.
        /// </summary>
        float[] MakeScribble(float length, float rate, float gain)
        {
            var d = Buf(length + 0.05f);
            Scribble(d, 0, length, rate, gain, 5000, 900);
            return d;
        }
        float[] MakeTink(float f1, float f2)
        {
            var d = Buf(0.25f);
            Ring(d, 0, f1, 0.05f, 0.5f);
            Ring(d, 0, f2, 0.03f, 0.3f);
            return d;
        }
        /// <summary>
        /// Two cascaded one-pole low-passes on noise. Their cutoff tracks the swell, so louder
        /// moments are also brighter.
        /// </summary>
        float[] MakeWind(float seconds)
        {
            var d = Buf(seconds);
            float lp = 0, drift = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)SR;
                // slow swell: two incommensurate LFOs
                float swell = 0.55f + 0.25f * Mathf.Sin(t * 0.7f) + 0.2f * Mathf.Sin(t * 1.9f + 1.3f);
                // Swell ranges from about 0.1 to 1.0, so the filter rate ranges from about 0.005
                // to 0.014.
                float rate = 0.004f + 0.010f * swell;
                lp += (Rand() - lp) * rate;
                drift += (lp - drift) * rate;
                d[i] = drift * swell;
            }
            // loop-friendly: crossfade the tail into the head so the loop point is seamless
            int fade = SR / 2;
            // fade is 22050 samples. After the crossfade, d[0] equals the sample that originally
            // followed the new last sample. The wrap from the end back to the start is therefore
            // continuous.
            for (int i = 0; i < fade; i++)
            {
                float t = i / (float)fade;
                d[i] = d[i] * t + d[d.Length - fade + i] * (1 - t);
            }
            // Dropping the last half-second leaves 7.5 s, which is 330750 samples.
            System.Array.Resize(ref d, d.Length - fade);
            return d;
        }
    }

    /// Assets authored in the editor: shaders, materials, textures and sprites.
    [CreateAssetMenu(menuName = "Graphite/Assets Registry", fileName = "GraphiteAssets")]
    public class GraphiteAssets : ScriptableObject
    {
        static GraphiteAssets _instance;
        /// <summary>
        /// Loads an asset named GraphiteAssets from a Resources folder. If none is found the result
        /// is null, and the next access tries to load again.
        /// </summary>
        public static GraphiteAssets I
        {
            get
            {
                if (_instance == null) _instance = Resources.Load<GraphiteAssets>("GraphiteAssets");
                return _instance;
            }
        }

        /// <summary>
        /// Every field is assigned in the inspector. Any slot left empty is null at runtime.
        /// </summary>
        [Header("Shaders")]
        public Shader sketchLit;
        public Shader sketchUnlit;
        public Shader sketchParticle;
        public Shader uiSketch;

        [Header("Weapon & arms")]
        public Material weaponMetal, weaponPolymer, weaponDark, weaponWood, glove, sleeve, lens, brass;

        [Header("Enemies")]
        public Material enemyInk, enemyPaper, enemyEyes, enemyEyesDark;

        [Header("FX")]
        public Material flashPaper, flashInk, tracer, decal, particles, pickup;

        [Header("Textures")]
        public Texture2D particleAtlas;
        public Texture2D splatAtlas;

        [Header("UI")]
        public Material uiMaterial;
        public Sprite stroke, scrap, hatchFill, ring, dot;
    }
}
