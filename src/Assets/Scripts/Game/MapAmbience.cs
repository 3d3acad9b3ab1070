/*
 * Generates each map's ambient sound in code: a looping non-spatial background clip plus randomly
 * timed one-shot sounds played through a small pool of 3D sources. Create adds the component for a
 * positive map id. Build then makes or fetches clips through a static cache, registers the map's
 * events, starts the background loop and seeds the first firing times. Update fires each due
 * event, placing the next pooled voice at a fixed point or at a random spot around the main
 * camera. Every generator writes raw mono samples at 44.1 kHz and hands them to Clip, which
 * normalizes them to a peak level.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Graphite.Game
{
    /// <summary>Procedural world sound: a bed of wind/water/air tone plus scheduled one-shot events spawned at random points around the camera or at fixed points.</summary>
    public class MapAmbience : MonoBehaviour
    {
        /// <summary>
        /// Used both to turn seconds into sample counts and as the clip rate, e.g. 1.2 s becomes
        /// 52920 samples.
        /// </summary>
        const int SR = 44100;
        AudioSource _bed;
        /// <summary>
        /// Four spatial sources reused in turn; calling Play on one that is still sounding restarts
        /// it with the new clip, so a fifth overlapping event cuts off the oldest.
        /// </summary>
        readonly List<AudioSource> _voices = new List<AudioSource>();
        /// <summary>
        /// Per event: candidate clips, min and max seconds between firings, volume, min and max
        /// distance (used for both random placement and rolloff), and an optional fixed world
        /// position; Update reads these as Item1 to Item7 in this order.
        /// </summary>
        readonly List<(AudioClip[] clips, float minT, float maxT, float vol, float minDist, float maxDist, Vector3?)> _events = new List<(AudioClip[], float, float, float, float, float, Vector3?)>();
        /// <summary>
        /// Next firing time for each event, same index as _events; allocated only after Build has
        /// registered every event.
        /// </summary>
        float[] _next;
        int _voice;
        /// <summary>
        /// Shared by every instance and outlives any one component, so a key names one sound for
        /// all maps that use it.
        /// </summary>
        static readonly Dictionary<string, AudioClip> _cache = new Dictionary<string, AudioClip>();

        /// <summary>
        /// Returns null without creating anything for map 0 or below; a map id with no case below
        /// still gets an object, with a background source that has no clip and no events.
        /// </summary>
        public static MapAmbience Create(Transform parent, int map)
        {
            if (map <= 0) return null;
            var go = new GameObject("MapAmbience");
            go.transform.SetParent(parent, false);
            var a = go.AddComponent<MapAmbience>();
            a.Build(map);
            return a;
        }

        static AudioClip Cached(string key, Func<AudioClip> make)
        {
            // The null test uses Unity's equality, so a destroyed clip left in the cache counts as
            // missing and is synthesized again.
            if (_cache.TryGetValue(key, out var c) && c != null) return c;
            c = make();
            _cache[key] = c;
            return c;
        }

        void Build(int map)
        {
            _bed = gameObject.AddComponent<AudioSource>();
            _bed.loop = true; _bed.spatialBlend = 0f;
            for (int i = 0; i < 4; i++)
            {
                var v = new GameObject("Voice" + i).AddComponent<AudioSource>();
                v.transform.SetParent(transform, false);
                // Linear rolloff runs between the per-event min and max distance set in Update;
                // Doppler is off so camera movement does not bend pitch.
                v.spatialBlend = 1f; v.rolloffMode = AudioRolloffMode.Linear; v.dopplerLevel = 0f;
                _voices.Add(v);
            }
            // A null position means the event is placed around the camera each time it fires.
            void Ev(AudioClip[] cs, float a, float b, float vol, float dmin, float dmax, Vector3? at = null)
                => _events.Add((cs, a, b, vol, dmin, dmax, at));
            switch (map)
            {
                case 1:
                    // Some keys (Bird0-3, Creak0-1) are used by more than one map, so whichever
                    // map builds first defines those clips for the others too.
                    _bed.clip = Cached("BedHarborBed9fLapping", () => Bed("HarborBed", 9f, Lapping)); _bed.volume = 0.32f;
                    Ev(new[] { Cached("Gull0", () => Gull(0)), Cached("Gull1", () => Gull(1)), Cached("Gull2", () => Gull(2)) }, 5f, 14f, 0.32f, 10f, 70f, null);
                    Ev(new[] { Cached("Horn", () => Horn()) }, 35f, 70f, 0.4f, 60f, 400f, null);
                    Ev(new[] { Cached("Creak0", () => Creak(0)), Cached("Creak1", () => Creak(1)) }, 8f, 20f, 0.25f, 4f, 30f, null);
                    break;
                case 2:
                    _bed.clip = Cached("BedTownBed8fSoftWind", () => Bed("TownBed", 8f, SoftWind)); _bed.volume = 0.22f;
                    // A fixed position skips random placement, but its distance range still drives
                    // the voice's rolloff.
                    Ev(new[] { Cached("Bell", () => Bell()) }, 28f, 55f, 0.55f, 15f, 160f, new Vector3(0, 18f, 16f));
                    Ev(new[] { Cached("Bird0", () => Bird(0)), Cached("Bird1", () => Bird(1)), Cached("Bird2", () => Bird(2)), Cached("Bird3", () => Bird(3)) }, 3f, 9f, 0.18f, 5f, 40f, null);
                    break;
                case 3:
                    _bed.clip = Cached("BedRuinsBed9fGustyWind", () => Bed("RuinsBed", 9f, GustyWind)); _bed.volume = 0.3f;
                    Ev(new[] { Cached("Boom0", () => Boom(0)), Cached("Boom1", () => Boom(1)), Cached("Boom2", () => Boom(2)) }, 9f, 24f, 0.6f, 80f, 500f, null);
                    Ev(new[] { Cached("Crackle0", () => Crackle(0)), Cached("Crackle1", () => Crackle(1)) }, 4f, 10f, 0.2f, 3f, 25f, null);
                    break;
                case 4:
                    _bed.clip = Cached("StationBed", () => Bed("StationBed", 8f, HallHum)); _bed.volume = 0.26f;
                    Ev(new[] { Cached("Chime", () => Chime()) }, 30f, 60f, 0.4f, 20f, 120f, new Vector3(0, 8f, 0));
                    Ev(new[] { Cached("TrainPass", () => TrainPass()) }, 40f, 80f, 0.45f, 40f, 300f, null);
                    Ev(new[] { Cached("Flutter0", () => Flutter(0)), Cached("Flutter1", () => Flutter(1)) }, 6f, 14f, 0.22f, 3f, 25f, null);
                    break;
                case 5:
                    _bed.clip = Cached("FarmBed", () => Bed("FarmBed", 9f, FieldWind)); _bed.volume = 0.26f;
                    Ev(new[] { Cached("Bird0", () => Bird(0)), Cached("Bird1", () => Bird(1)), Cached("Bird2", () => Bird(2)), Cached("Bird3", () => Bird(3)) }, 3f, 8f, 0.18f, 5f, 40f, null);
                    Ev(new[] { Cached("Caw0", () => Caw(0)), Cached("Caw1", () => Caw(1)) }, 9f, 22f, 0.3f, 10f, 80f, null);
                    Ev(new[] { Cached("Moo0", () => Moo(0)), Cached("Moo1", () => Moo(1)) }, 25f, 55f, 0.4f, 40f, 260f, null);
                    Ev(new[] { Cached("Creak0", () => Creak(0)), Cached("Creak1", () => Creak(1)) }, 6f, 14f, 0.3f, 4f, 40f, new Vector3(24, 10.5f, 14));
                    Ev(new[] { Cached("Cluck0", () => Cluck(0)), Cached("Cluck1", () => Cluck(1)) }, 4f, 10f, 0.25f, 2f, 22f, new Vector3(-11.5f, 0.4f, -21));
                    break;
            }
            // Runs even when no case matched and the clip is null.
            _bed.Play();
            _next = new float[_events.Count];
            // First firing falls between 1 s and 60% of the event's longest interval, e.g. the
            // horn (max 70 s) first sounds between 1 and 42 s after Build, so long-interval events
            // are not all delayed by a full cycle.
            for (int i = 0; i < _next.Length; i++) _next[i] = Time.time + UnityEngine.Random.Range(1f, _events[i].Item3 * 0.6f);
        }

        void Update()
        {
            // Falls back to this object's own position when no camera is tagged main.
            var cam = Camera.main != null ? Camera.main.transform : transform;
            for (int i = 0; i < _events.Count; i++)
            {
                // At most one firing per event per frame; the next time is taken from now, so
                // firings missed during a long frame are dropped rather than queued.
                if (Time.time < _next[i]) continue;
                var e = _events[i];
                _next[i] = Time.time + UnityEngine.Random.Range(e.Item2, e.Item3);
                var src = _voices[_voice]; _voice = (_voice + 1) % _voices.Count;
                // Random placement picks a random heading, a horizontal distance from minDist to
                // half of maxDist and a height 1 to 12 above the camera; for gulls that is 10 to
                // 35 units away.
                Vector3 at = e.Item7 is Vector3 fixedAt ? fixedAt
                    : cam.position + Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) * Vector3.forward * UnityEngine.Random.Range(e.Item5, e.Item6 * 0.5f) + Vector3.up * UnityEngine.Random.Range(1f, 12f);
                src.transform.position = at;
                // Reassigned on every firing because each voice is shared by all events.
                src.minDistance = e.Item5; src.maxDistance = e.Item6;
                // Integer Random.Range excludes the upper bound, so every clip in the set is
                // equally likely.
                src.clip = e.Item1[UnityEngine.Random.Range(0, e.Item1.Length)];
                // Up to 5% pitch variation either way keeps repeats of the same clip from sounding
                // identical.
                src.volume = e.Item4; src.pitch = 1f + UnityEngine.Random.Range(-0.05f, 0.05f);
                src.Play();
            }
        }

        /// <summary>
        /// Scales the buffer in place so its largest absolute sample equals peak; the 1e-6 floor
        /// avoids dividing by zero, leaving a silent buffer at zero.
        /// </summary>
        AudioClip Clip(string name, float[] d, float peak = 0.9f)
        {
            float m = 1e-6f; for (int i = 0; i < d.Length; i++) m = Mathf.Max(m, Mathf.Abs(d[i]));
            for (int i = 0; i < d.Length; i++) d[i] *= peak / m;
            var c = AudioClip.Create(name, d.Length, 1, SR, false); c.SetData(d, 0); return c;
        }
        /// <summary>
        /// Fixed seed per instance; every generator draws from this one stream, so a clip's exact
        /// content depends on how many draws came before it in this instance, and cached clips are
        /// not regenerated.
        /// </summary>
        System.Random _rng = new System.Random(77);
        /// <summary>
        /// Rand is uniform in [-1, 1), R01 in [0, 1).
        /// </summary>
        float Rand() => (float)_rng.NextDouble() * 2f - 1f;
        float R01() => (float)_rng.NextDouble();

        /// <summary>
        /// Synthesizes one extra second, blends that tail into the head, then trims it; e.g. 9 s
        /// gives 396900 + 44100 samples, trimmed back to 396900, and sample 0 becomes the tail's
        /// first sample, which directly follows the last kept sample.
        /// </summary>
        AudioClip Bed(string name, float seconds, Action<float[]> synth)
        {
            int fade = SR; // 1s
            var data = new float[Mathf.CeilToInt(seconds * SR) + fade];
            synth(data);
            for (int i = 0; i < fade; i++) // linear crossfade so the loop is seamless
            {
                float t = i / (float)fade;
                data[i] = data[i] * t + data[data.Length - fade + i] * (1f - t);
            }
            Array.Resize(ref data, data.Length - fade);
            return Clip(name, data, 0.8f);
        }
        /// <summary>
        /// Low-passed noise swells with a half-wave sine of about 2.3 s period, cubed to sharpen
        /// each swell; a splash envelope jumps to 1 near each crest and decays by 0.9996 per
        /// sample; h1 and h2 add a band-limited hiss.
        /// </summary>
        void Lapping(float[] d)
        {
            float w = 0, lp = 0, env = 0;
            float h1 = 0, h2 = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)SR;
                float wave = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * Mathf.PI * 2f / 2.3f + Mathf.Sin(t * 0.37f) * 0.8f)), 3f);
                w += (Rand() - w) * (0.02f + 0.06f * wave); lp += (w - lp) * 0.05f;
                env = Mathf.Max(env * 0.9996f, wave > 0.95f ? 1f : 0f);
                float n = Rand();
                h1 += (n - h1) * 0.25f; h2 += ((n - h1) - h2) * 0.6f;
                // At 0.04% of samples this gives about 18 single-sample clicks per second, each of
                // random size up to 0.5.
                float gull = R01() < 0.0004f ? 0.5f : 0f; // rare click
                d[i] = lp * (0.35f + wave) + Rand() * 0.04f * env
                       + h2 * (0.05f + 0.015f * Mathf.Sin(t * 0.7f)) + gull * Rand();
            }
        }
        /// <summary>
        /// Two cascaded one-pole low-passes on noise; breeze swings between 0.2 and 1.0 and scales
        /// both the first filter's coefficient and the output, so stronger breeze is both brighter
        /// and louder.
        /// </summary>
        void SoftWind(float[] d)
        {
            float w = 0, lp = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)SR;
                float breeze = 0.6f + 0.25f * Mathf.Sin(t * 0.6f) + 0.15f * Mathf.Sin(t * 1.7f + 1f);
                w += (Rand() - w) * 0.012f * breeze; lp += (w - lp) * 0.012f;
                d[i] = lp * breeze;
            }
        }
        /// <summary>
        /// dc follows the slow average of the filtered noise and is subtracted, removing drift so
        /// that the 2x gain does not amplify an offset.
        /// </summary>
        void GustyWind(float[] d)
        {
            float w = 0, lp = 0, dc = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)SR;
                // Gust strength spans about 0.3 to 1.0, with the squared product term adding
                // occasional stronger peaks.
                float gust = 0.45f + 0.4f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * 0.9f) * Mathf.Sin(t * 0.31f + 2f)), 2f) + 0.15f * Mathf.Sin(t * 2.3f);
                w += (Rand() - w) * (0.008f + 0.03f * gust); lp += (w - lp) * 0.03f;
                dc += (lp - dc) * 0.002f;
                d[i] = (lp - dc) * gust * 2f;
            }
        }
        /// <summary>
        /// Very dark noise with a slow level sway plus steady sines at 50 and 100 Hz.
        /// </summary>
        void HallHum(float[] d)
        {
            float w = 0, lp = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)SR;
                w += (Rand() - w) * 0.006f; lp += (w - lp) * 0.01f;
                float mains = Mathf.Sin(2 * Mathf.PI * 50f * t) * 0.05f + Mathf.Sin(2 * Mathf.PI * 100f * t) * 0.025f;
                d[i] = lp * (0.8f + 0.2f * Mathf.Sin(t * 0.4f)) + mains;
            }
        }

        // ---- one-shots ----
        AudioClip Chime()
        {
            // Three notes begin 0.55 s apart and each rings to the end of the 3.2 s buffer,
            // overlapping the next.
            var d = new float[(int)(SR * 3.2f)];
            float[] parts = { 659.3f, 523.3f, 392f }; // E5 C5 G4
            for (int n = 0; n < parts.Length; n++)
                for (int i = (int)(SR * n * 0.55f), j = 0; i + j < d.Length; j++)
                {
                    float t = j / (float)SR;
                    // A 4 ms linear ramp at onset avoids a click; the ring decays with a 0.9 s
                    // time constant.
                    float env = Mathf.Exp(-t / 0.9f) * Mathf.Clamp01(t / 0.004f);
                    d[i + j] += (Mathf.Sin(2 * Mathf.PI * parts[n] * t) + 0.3f * Mathf.Sin(2 * Mathf.PI * parts[n] * 2.01f * t) * Mathf.Exp(-t / 0.3f)) * env * 0.4f;
                }
            return Clip("Chime", d, 0.7f);
        }
        /// <summary>
        /// Noise rises and falls under a sine-squared envelope that is zero at both ends of the 7 s
        /// buffer.
        /// </summary>
        AudioClip TrainPass()
        {
            var d = new float[(int)(SR * 7f)];
            float w = 0, lp = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)SR;
                float env = Mathf.Pow(Mathf.Sin(Mathf.Clamp01(t / 7f) * Mathf.PI), 2f);
                w += (Rand() - w) * 0.02f; lp += (w - lp) * 0.03f;
                // 3.1 times a second two short noise bursts fire, each lasting 3% of the cycle
                // (about 10 ms), the second 0.12 cycle after the first.
                float clatter = (Mathf.Repeat(t * 3.1f, 1f) < 0.03f || Mathf.Repeat(t * 3.1f + 0.12f, 1f) < 0.03f) ? Rand() * 0.4f : 0f;
                d[i] = (lp * 1.4f + clatter) * env;
            }
            return Clip("TrainPass", d, 0.7f);
        }
        /// <summary>
        /// Variant 0 gives 6 bursts, variant 1 gives 9, spaced 75 ms apart, each 50 ms of lightly
        /// filtered noise under a sine window; later bursts fade toward half level.
        /// </summary>
        AudioClip Flutter(int variant)
        {
            var d = new float[(int)(SR * 1.2f)];
            int n = 6 + variant * 3;
            for (int k = 0; k < n; k++)
            {
                int at = (int)(SR * (0.02f + k * 0.075f));
                float lp = 0; int len = (int)(SR * 0.05f);
                for (int i = 0; i < len && at + i < d.Length; i++)
                {
                    lp += (Rand() - lp) * 0.3f;
                    d[at + i] += lp * Mathf.Sin(i / (float)len * Mathf.PI) * (1f - (float)k / n * 0.5f);
                }
            }
            return Clip("Flutter" + variant, d, 0.5f);
        }
        AudioClip Gull(int variant)
        {
            var d = new float[(int)(SR * 1.4f)];
            // Variant 0 gives 2 calls, variant 2 gives 4; calls start 0.32 s apart and last 0.26
            // s, so the last call of variant 2 ends near 1.27 s, inside the 1.4 s buffer.
            int n = 2 + variant;
            for (int k = 0; k < n; k++)
            {
                int at = (int)(SR * (0.05f + k * 0.32f));
                float f = 1700f + variant * 140f + R01() * 120f;
                double ph = 0; float len = 0.26f;
                for (int i = 0; i < (int)(SR * len) && at + i < d.Length; i++)
                {
                    float t = i / (float)SR;
                    float env = Mathf.Sin(Mathf.Clamp01(t / len) * Mathf.PI);
                    // Pitch starts 15% above f and glides down to 80% of f, with a wobble of about
                    // 11 Hz and 60 Hz depth.
                    float freq = f * (1.15f - 0.35f * t / len) + Mathf.Sin(t * 70f) * 60f; // call shape, warbling
                    // Phase is accumulated sample by sample in double so the gliding frequency
                    // stays continuous without jumps.
                    ph += 2 * Math.PI * freq / SR;
                    float tone = (float)(Math.Sin(ph) + 0.4 * Math.Sin(ph * 2) + 0.2 * Math.Sin(ph * 3));
                    d[at + i] += tone * env * 0.5f + Rand() * env * 0.06f;
                }
            }
            return Clip("Gull" + variant, d, 0.6f);
        }
        AudioClip Horn()
        {
            var d = new float[(int)(SR * 4.5f)];
            double p1 = 0, p2 = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)SR;
                // Ramps in over 0.25 s, holds until 2.7 s and reaches zero at 3.6 s; Clamp01 keeps
                // the remaining 0.9 s silent apart from the filter tail.
                float env = Mathf.Clamp01(t / 0.25f) * Mathf.Clamp01((3.6f - t) / 0.9f);
                // two steady foghorn tones, roughly a fifth apart
                p1 += 2 * Math.PI * 92.0 / SR;
                p2 += 2 * Math.PI * 138.5 / SR;
                float tone = (float)(Math.Sin(p1) + 0.5 * Math.Sin(p1 * 2) + 0.33 * Math.Sin(p1 * 3) + 0.25 * Math.Sin(p1 * 4));
                float low = (float)(Math.Sin(p2) + 0.5 * Math.Sin(p2 * 2) + 0.3 * Math.Sin(p2 * 3));
                d[i] = (tone + low * 0.6f) * env * 0.3f;
            }
            float lp = 0;
            // This pass runs on the finished buffer, so it also smooths the envelope edges.
            for (int i = 0; i < d.Length; i++) { lp += (d[i] - lp) * 0.08f; d[i] = lp; } // dampened, foggy
            return Clip("Horn", d, 0.7f);
        }
        AudioClip Creak(int variant)
        {
            var d = new float[(int)(SR * 1.2f)];
            double p = 0;
            // Variant 0 sits near 140 Hz and variant 1 near 200 Hz, each swaying by 40 Hz.
            float baseF = 140f + variant * 60f;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)SR;
                float env = Mathf.Sin(Mathf.Clamp01(t / 1.1f) * Mathf.PI);
                float f = baseF + Mathf.Sin(t * 3f) * 40f + Rand() * 6f;
                p += 2 * Math.PI * f / SR;
                float s = Mathf.Sign((float)Math.Sin(p)) * (0.6f + 0.4f * Mathf.Abs(Rand())); // gritty edged waveform
                d[i] = s * env * 0.25f;
            }
            float lp = 0;
            // Softens the square wave's edges after synthesis.
            for (int i = 0; i < d.Length; i++) { lp += (d[i] - lp) * 0.2f; d[i] = lp; }
            return Clip("Creak" + variant, d, 0.5f);
        }
        AudioClip Bell()
        {
            var d = new float[(int)(SR * 9f)];
            // Partial frequency ratios to f0, with a matching level and decay time constant
            // (seconds) at each index in the two arrays below.
            float[] ratios = { 0.5f, 1f, 1.183f, 1.506f, 2f, 2.514f, 3.011f };
            float[] amps =   { 0.6f, 1.0f, 0.55f, 0.35f, 0.45f, 0.2f,  0.15f };
            float[] decays = { 5.5f, 4f,   3.4f,  2.6f,  2.2f,  1.6f,  1.2f };
            float f0 = 392f; // G4 bell
            // Three strikes 2.4 s apart; each rings to the end of the 9 s buffer and adds onto the
            // earlier ones.
            for (int strike = 0; strike < 3; strike++)
                for (int i = (int)(SR * strike * 2.4f), j = 0; i + j < d.Length; j++)
                {
                    float t = j / (float)SR;
                    float sum = 0;
                    for (int k = 0; k < ratios.Length; k++)
                        sum += Mathf.Sin(2 * Mathf.PI * f0 * ratios[k] * t) * amps[k] * Mathf.Exp(-t / decays[k]);
                    // A 10 ms noise burst at each strike gives the attack.
                    sum += Rand() * Mathf.Exp(-t / 0.01f) * 0.4f; // strike transient
                    d[i + j] += sum * 0.25f;
                }
            return Clip("Bell", d, 0.8f);
        }
        AudioClip Bird(int variant)
        {
            var d = new float[(int)(SR * 1.1f)];
            // Variant v gives 3 + v chirps; higher variants also space them further apart and
            // pitch them higher.
            int chirps = 3 + variant;
            for (int c = 0; c < chirps; c++)
            {
                int at = (int)(SR * (0.02f + c * (0.09f + variant * 0.03f)));
                float f = 3200f + variant * 500f + R01() * 600f;
                double ph = 0; float len = 0.05f + R01() * 0.04f;
                for (int i = 0; i < SR * len && at + i < d.Length; i++)
                {
                    float t = i / (float)SR;
                    float env = Mathf.Sin(Mathf.Clamp01(t / len) * Mathf.PI);
                    // Even variants sweep up by 40% over the chirp, odd variants sweep down by
                    // 30%.
                    float freq = f * (1f + (variant % 2 == 0 ? 0.4f : -0.3f) * t / len);
                    ph += 2 * Math.PI * freq / SR;
                    d[at + i] += (float)Math.Sin(ph) * env * 0.5f;
                }
            }
            return Clip("Bird" + variant, d, 0.5f);
        }
        void FieldWind(float[] d)
        {
            float w = 0, lp = 0, h1 = 0, h2 = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)SR;
                // Breeze spans about 0.1 to 1.0.
                float breeze = 0.55f + 0.3f * Mathf.Sin(t * 0.5f) + 0.15f * Mathf.Sin(t * 1.3f + 2f);
                w += (Rand() - w) * 0.012f * breeze; lp += (w - lp) * 0.012f;
                float n = Rand();
                h1 += (n - h1) * 0.35f; h2 += ((n - h1) - h2) * 0.5f; // high hush for rustle
                // Rustle is heard only while breeze exceeds 0.6; at full breeze 1.0 the gain is
                // (0.4 x 2.2)^2 x 0.25, about 0.19.
                float rustle = h2 * Mathf.Pow(Mathf.Max(0f, breeze - 0.6f) * 2.2f, 2f) * 0.25f;
                d[i] = lp * breeze + rustle;
            }
        }
        AudioClip Caw(int variant)
        {
            var d = new float[(int)(SR * 1.4f)];
            // 2 + variant calls, 0.36 s apart, each 0.22 s with a 20 ms attack and an 80 ms
            // release.
            int n = 2 + variant;
            for (int k = 0; k < n; k++)
            {
                int at = (int)(SR * k * 0.36f);
                double ph = 0;
                float len = 0.22f, lp = 0;
                for (int i = 0; i < (int)(SR * len) && at + i < d.Length; i++)
                {
                    float t = i / (float)SR;
                    float env = Mathf.Clamp01(t / 0.02f) * Mathf.Clamp01((len - t) / 0.08f);
                    // Pitch falls from 620 to 440 Hz over each call, raised 40 Hz per variant.
                    float f = 620f - 180f * t / len + variant * 40f;
                    ph += 2 * Math.PI * f / SR;
                    float buzz = Mathf.Sign((float)Math.Sin(ph)) * 0.6f + (float)Math.Sin(ph * 2) * 0.3f + Rand() * 0.35f;
                    lp += (buzz - lp) * 0.35f;
                    d[at + i] += lp * env;
                }
            }
            return Clip("Caw" + variant, d, 0.5f);
        }
        AudioClip Moo(int variant)
        {
            // Variant 0 lasts 1.6 s and variant 1 lasts 2.1 s; the buffer keeps 0.3 s extra for
            // the low-pass tail.
            float len = 1.6f + variant * 0.5f;
            var d = new float[(int)(SR * (len + 0.3f))];
            double ph = 0;
            float f0 = 118f + variant * 16f;
            for (int i = 0; i < (int)(SR * len); i++)
            {
                float t = i / (float)SR; float u = t / len;
                float env = Mathf.Clamp01(t / 0.25f) * Mathf.Clamp01((len - t) / 0.4f);
                // Pitch rises up to 22% mid-call and ends 10% below f0.
                float f = f0 * (1f + 0.22f * Mathf.Sin(u * Mathf.PI) - 0.1f * u); // swell up then sigh down
                ph += 2 * Math.PI * f / SR;
                // Upper harmonics fade in from 8% to about 33% of the call.
                float nasal = Mathf.Clamp01((u - 0.08f) * 4f);
                float tone = (float)(Math.Sin(ph) + (0.5 + 0.3 * nasal) * Math.Sin(ph * 2) + 0.4 * nasal * Math.Sin(ph * 3) + 0.25 * nasal * Math.Sin(ph * 4));
                d[i] = tone * env * 0.3f;
            }
            float lp = 0;
            for (int i = 0; i < d.Length; i++) { lp += (d[i] - lp) * 0.06f; d[i] = lp; }
            return Clip("Moo" + variant, d, 0.6f);
        }
        AudioClip Cluck(int variant)
        {
            var d = new float[(int)(SR * 1.2f)];
            // Variant 0 gives 3 clucks; variant 1 gives 5, the last a longer tone that rises 50%
            // instead of falling.
            int n = 3 + variant * 2;
            for (int k = 0; k < n; k++)
            {
                // Spacing is random, 0.11 to 0.16 s per step.
                int at = (int)(SR * (0.03f + k * (0.11f + R01() * 0.05f)));
                bool rooster = variant == 1 && k == n - 1;
                float len = rooster ? 0.18f : 0.05f;
                float f = (rooster ? 900f : 560f) + R01() * 120f;
                double ph = 0;
                for (int i = 0; i < (int)(SR * len) && at + i < d.Length; i++)
                {
                    float t = i / (float)SR;
                    float env = Mathf.Sin(Mathf.Clamp01(t / len) * Mathf.PI);
                    float freq = f * (rooster ? 1f + 0.5f * t / len : 1f - 0.25f * t / len);
                    ph += 2 * Math.PI * freq / SR;
                    d[at + i] += ((float)Math.Sin(ph) + 0.4f * (float)Math.Sin(ph * 3) + Rand() * 0.15f) * env;
                }
            }
            return Clip("Cluck" + variant, d, 0.45f);
        }
        AudioClip Boom(int variant)
        {
            var d = new float[(int)(SR * 4f)];
            float fs = 0, fl = 0;                          // noise through a slow low-pass
            float attack = 0.02f + variant * 0.03f;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)SR;
                // The envelope is zero until attack, then ramps up over 30 ms and decays with a
                // time constant of 0.5 s plus 0.2 s per variant.
                float env = Mathf.Exp(-Mathf.Max(0f, t - attack) / (0.5f + variant * 0.2f)) * Mathf.Clamp01((t - attack) / 0.03f);
                // A separate, slower 2.2 s decay keeps a low rumble after the main hit has faded.
                float rubble = Mathf.Exp(-t / 2.2f) * 0.3f;
                fs += (Rand() - fs) * 0.015f; fl += (fs - fl) * 0.02f;
                // A sine at 38 Hz (plus 6 Hz per variant) under the same envelope adds the low
                // thump.
                d[i] = fl * (env * 3f + rubble) + Mathf.Sin(2 * Mathf.PI * (38f + variant * 6f) * t) * env * 0.4f;
            }
            return Clip("Boom" + variant, d, 0.9f);
        }
        /// <summary>
        /// The variant only changes the clip name; the two clips differ because they use different
        /// stretches of the shared random stream.
        /// </summary>
        AudioClip Crackle(int variant)
        {
            var d = new float[(int)(SR * 3f)];
            for (int i = 0; i < d.Length; i++)
            {
                // Each sample starts a pop with a 0.16% chance, about 70 pops per second; pops may
                // overlap.
                if (R01() > 0.0016f) continue;
                float amp = 0.3f + 0.7f * R01();
                // Pops last 40 to 339 samples and fade out linearly.
                int len = 40 + _rng.Next(300);
                float lp = 0;
                for (int k = 0; k < len && i + k < d.Length; k++)
                {
                    lp += (Rand() - lp) * 0.6f;
                    d[i + k] += lp * amp * (1f - (float)k / len);
                }
            }
            // Adds a faint, heavily low-passed noise floor under the pops.
            float f = 0; for (int i = 0; i < d.Length; i++) { f += (Rand() - f) * 0.01f; d[i] += f * 0.3f; }
            return Clip("Crackle" + variant, d, 0.5f);
        }
    }
}
