/*
 * Adds moving, non-colliding scenery to a map. Create attaches a MapLife under the parent and
 * calls Build. Build looks up the Level_* materials by name, caches cube and sphere meshes once
 * for all instances, and seeds a System.Random from the map number so the layout of birds, smoke
 * and ripples repeats for a given map. It then fills the bird, hen, puff, flag and rain lists and
 * sets up the windmill and ripple transforms for that map. Update animates every list from
 * Time.time each frame, moving rain around the main camera and raycasting against Layers.WorldMask
 * to keep drops out from under roofs. Start subscribes to GraphicsQuality.Changed, and SyncQuality
 * turns the children and Update on or off.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Graphite.Game
{
    /// <summary>
    /// Alive-ness for a map: birds overhead, a windmill head, hens in a yard, smoke puffs, rain and
    /// a flag. Pure scenery without colliders, built once when its map loads and parented under the
    /// given transform; hidden at the lowest graphics quality.
    /// </summary>
    public partial class MapLife : MonoBehaviour
    {
        /// <summary>
        /// Rain or ash drops. Respawn deactivates a drop when it cannot find open sky, and Update
        /// retries it later.
        /// </summary>
        private readonly List<Drop> _rain = new List<Drop>();
        /// <summary>
        /// Per-second world-space drift for every drop. Case 3 replaces it before building its
        /// slow-falling ash.
        /// </summary>
        private Vector3 _fallVel = new Vector3(2.2f, -15f, 0.9f);
        private readonly List<Bird> _birds = new List<Bird>();
        private readonly List<Hen> _hens = new List<Hen>();
        private readonly List<Puff> _puffs = new List<Puff>();
        private readonly List<Transform> _flag = new List<Transform>();
        /// <summary>
        /// When above zero, drops tumble and wobble sideways instead of falling as aligned streaks.
        /// Respawn also spawns them lower.
        /// </summary>
        private float _flutter;
        private Transform _rotor;          // the windmill's rotor hub
        private Transform _windHead;       // the turbine head
        private Transform _ripples;
        private Material _ink, _paper, _mid, _dark, _light;
        /// <summary>
        /// Static, so the meshes taken from the primitives are made once and shared by all MapLife
        /// instances.
        /// </summary>
        private static Mesh _cube, _sphere;

        /// <summary>Builds the living-world layer for <paramref name="map"/> under <paramref name="parent"/>; none for map 0 or below.</summary>
        public static MapLife Create(Transform parent, int map)
        {
            // Map 0 and below get no scenery, and callers receive null.
            if (map <= 0) return null;
            var life = new GameObject("MapLife").transform;
            life.SetParent(parent, false);
            var comp = life.gameObject.AddComponent<MapLife>();
            // Build runs before Start, so all the children exist by the time SyncQuality first
            // toggles them.
            comp.Build(map);
            return comp;
        }

        // --- Shared pieces --------------------------------------------------------------------------

        /// <summary>One non-colliding mesh piece, parented to <paramref name="parent"/>.</summary>
        private Transform Piece(Transform parent, Mesh mesh, Vector3 pos, Vector3 scale,
            Quaternion rot, Material mat)
        {
            var go = new GameObject("Piece");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            // Shadows are off for every scenery piece.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform; // no collider: pure scenery
        }

        // --- Birds: two inked wings either side of a small body ------------------------------------
        private void AddBird(Vector3 center, float radius, float height, float speed, float size, float phase)
        {
            var b = new Bird
            {
                center = center, radius = radius, height = height,
                speed = speed, phase = phase, flap = UnityEngine.Random.Range(0f, 6f)
            };
            b.t = new GameObject("Bird").transform;
            b.t.SetParent(transform, false);
            b.t.localScale = Vector3.one * size;
            Piece(b.t, _cube, new Vector3(0, 0, 0), new Vector3(.12f, .08f, .4f), Quaternion.identity, _ink);
            // Each wing is its own transform at the body's centre, so rotating it in Update hinges
            // the wing at the body.
            b.wingL = new GameObject("WingL").transform;
            b.wingL.SetParent(b.t, false);
            b.wingR = new GameObject("WingR").transform;
            b.wingR.SetParent(b.t, false);
            // A wing is 0.7 wide and centred 0.35 out, so its inner edge lies on the hinge.
            Piece(b.wingL, _cube, new Vector3(-0.35f, 0, .02f), new Vector3(.7f, .02f, .16f), Quaternion.identity, _ink);
            Piece(b.wingR, _cube, new Vector3(0.35f, 0, .02f), new Vector3(.7f, .02f, .16f), Quaternion.identity, _ink);
            _birds.Add(b);
        }

        // --- Windmill: a turbine head with a tail vane and a bladed rotor on the hub. Never collides.
        private void BuildWindmillHead(Vector3 at)
        {
            // The yaw assembly: everything on this head turns together. Only the rotor hub spins around its axle.
            _windHead = new GameObject("WindmillHead").transform;
            _windHead.SetParent(transform, false);
            _windHead.localPosition = at;
            // This starting yaw of 215° is the same base that Update sways around.
            _windHead.localRotation = Quaternion.Euler(0, 215f, 0);
            // nacelle and tail boom ------------------------------------------------------------------
            Piece(_windHead, _cube, new Vector3(0, 0, -0.4f), new Vector3(.30f, .30f, 1.2f), Quaternion.identity, _dark);
            // The nacelle spans z -1.0..0.2. The tail boom runs back from -0.9 to -3.1, where the
            // vane is centred.
            Piece(_windHead, _cube, new Vector3(0f, 0.05f, -2f), new Vector3(.06f, .06f, 2.2f), Quaternion.identity, _ink);
            // vane: a thin paper panel with an ink line ----------------------------------------------
            Piece(_windHead, _cube, new Vector3(0f, 0.25f, -3.10f), new Vector3(.030f, 1.1f, 1.3f), Quaternion.identity, _paper);
            Piece(_windHead, _cube, new Vector3(0f, 0.25f, -3.10f), new Vector3(.040f, 1.14f, .04f), Quaternion.identity, _ink);
            // hub: a sphere ----------------------------------------------------------------------------
            _rotor = new GameObject("Rotor").transform;
            _rotor.SetParent(_windHead, false);
            // The hub sits 0.35 ahead of the head's origin, and only this transform spins.
            _rotor.localPosition = new Vector3(0, 0, .35f);
            Piece(_rotor, _sphere, Vector3.zero, Vector3.one * .32f, Quaternion.identity, _dark);
            // sixteen blades pitched 24°, alternating tones, each with an ink spine
            for (int i = 0; i < 16; i++)
            {
                Quaternion spokeA = Quaternion.Euler(0, 0, i * 22.5f);
                // 16 × 22.5° = 360°. Each blade is centred 1.05 out with length 1.5, so it spans
                // 0.3..1.8 from the axle and is pitched 24° about its own length.
                Piece(_rotor, _cube, spokeA * new Vector3(0, 1.05f, 0), new Vector3(.26f, 1.5f, .02f), spokeA * Quaternion.Euler(0, 24f, 0), i % 2 == 0 ? _paper : _light);
                Piece(_rotor, _cube, spokeA * new Vector3(0, .50f, .02f), new Vector3(.03f, .9f, .03f), spokeA, _ink);
            }
            // an inked rim around the blade tips
            for (int i = 0; i < 24; i++)
            {
                Quaternion ring = Quaternion.Euler(0, 0, i * 15f);
                // 24 × 15° covers the circle. At radius 1.78 each arc is about 0.47 long, so the
                // 0.48 segments overlap slightly into a closed rim.
                Piece(_rotor, _cube, ring * new Vector3(0, 1.78f, .03f), new Vector3(.48f, .04f, .04f), ring, _ink);
            }
        }

        // --- Rain: droplets placed around the camera, away from roofs --------------------------------
        private void BuildRain(int n, Vector3 size, Material mat)
        {
            // Turns a drop's up axis toward -_fallVel, so each streak lines up with its direction
            // of travel.
            Quaternion lean = Quaternion.FromToRotation(Vector3.up, -_fallVel.normalized);
            for (int i = 0; i < n; i++)
            {
                var d = new Drop { t = Piece(transform, _cube, Vector3.zero, size, _flutter > 0 ? UnityEngine.Random.rotation : lean, mat) };
                _rain.Add(d);
                // The first placement uses the full height band, so drops start spread through the
                // column instead of all at the top.
                Respawn(d, true);
            }
        }
        private void Respawn(Drop d, bool anywhere)
        {
            Camera cam = Camera.main;
            Vector3 c = cam != null ? cam.transform.position : Vector3.up * 2f;
            for (int tries = 0; tries < 3; tries++) // a few goes to land somewhere not under a roof
            {
                // Drops land within 15 of the camera horizontally. Update sends them back once
                // they pass 20.
                Vector2 o = UnityEngine.Random.insideUnitCircle * 15f;
                float t0 = _flutter > 0 ? 6f : 12f;
                // With anywhere set, the height is camera y -2..t0. Otherwise it is t0-3..t0+1
                // above, which gives 9..13 for rain and 3..7 for ash.
                Vector3 p = new Vector3(c.x + o.x, c.y + (anywhere ? UnityEngine.Random.Range(-2f, t0) : UnityEngine.Random.Range(t0 - 3f, t0 + 1f)), c.z + o.y);
                // A hit straight up within 40 means the spot is under cover, so another spot is
                // tried.
                if (Physics.Raycast(p, Vector3.up, 40f, Layers.WorldMask, QueryTriggerInteraction.Ignore)) continue;
                // Floor is the ground height below the drop, or 4 below the camera when nothing is
                // hit within 40. Update respawns the drop once it falls past this.
                d.floor = Physics.Raycast(p, Vector3.down, out RaycastHit h, 40f, Layers.WorldMask, QueryTriggerInteraction.Ignore) ? h.point.y : c.y - 4;
                d.t.position = p;
                if (!d.t.gameObject.activeSelf) d.t.gameObject.SetActive(true);
                return;
            }
            // If all three tries land under cover, the drop is hidden. Update will try it again
            // later.
            d.t.gameObject.SetActive(false);
        }


        private void AddHen(Vector3 at)
        {
            // The starting wait makes each hen peck first. Target equals the start point until
            // that wait runs out.
            var h = new Hen { speed = UnityEngine.Random.Range(0.5f, 0.9f), wait = UnityEngine.Random.Range(0f, 2f) };
            h.t = new GameObject("Hen").transform;
            h.t.SetParent(transform, false);
            h.t.localPosition = at;
            h.target = at;
            // Colour comes from the unseeded UnityEngine.Random, so it changes from run to run.
            Material body = UnityEngine.Random.value < 0.5f ? _paper : _light;
            Piece(h.t, _sphere, new Vector3(0, 0.22f, 0), new Vector3(.24f, .22f, .32f), Quaternion.identity, body); // body
            Piece(h.t, _sphere, new Vector3(0, 0.30f, -0.17f), new Vector3(.12f, .20f, .10f), Quaternion.Euler(-30, 0, 0), body); // tail pouf
            Piece(h.t, _cube, new Vector3(0.04f, 0.060f, 0), new Vector3(.02f, .12f, .02f), Quaternion.identity, _ink); // legs
            Piece(h.t, _cube, new Vector3(-0.04f, 0.060f, 0), new Vector3(.02f, .12f, .02f), Quaternion.identity, _ink);
            // The head is a separate transform so Update can dip it for pecking and bob it while
            // walking.
            h.head = new GameObject("Head").transform;
            h.head.SetParent(h.t, false);
            h.head.localPosition = new Vector3(0, 0.36f, 0.13f);
            Piece(h.head, _sphere, Vector3.zero, new Vector3(.11f, .12f, .12f), Quaternion.identity, body);
            Piece(h.head, _cube, new Vector3(0, 0.075f, 0), new Vector3(.02f, .05f, .07f), Quaternion.identity, _dark); // comb
            Piece(h.head, _cube, new Vector3(0, -0.01f, 0.07f), new Vector3(.025f, .02f, .05f), Quaternion.identity, _ink); // beak
            _hens.Add(h);
        }


        // --- Flag: six paper panels hinged one after another off a short pole -----------------------
        private void BuildFlag(Vector3 top)
        {
            // pole: a short dark mast to anchor the flag
            Piece(transform, _cube, top + new Vector3(0, -0.9f, 0), new Vector3(.06f, 1.8f, .06f), Quaternion.identity, _dark);

            // the first panel hangs just off the pole; each next one is parented to the one before
            Vector3 anchor = top + new Vector3(0.03f, -0.45f, 0);
            // Each segment after the first is parented to the one before, so the sway angles
            // Update sets add up along the flag.
            for (int i = 0; i < 6; i++)
            {
                var seg = new GameObject("FlagSeg" + i).transform;
                seg.SetParent(i == 0 ? transform : _flag[i - 1], false);
                // Panels are 0.22 wide, centred 0.11 into their segment. The next hinge at 0.22 is
                // therefore the panel's far edge. The first anchor sits 0.03 from the pole's
                // centre, which is the pole's surface.
                seg.localPosition = i == 0 ? anchor : new Vector3(0.22f, 0, 0);
                Piece(seg, _cube, new Vector3(0.11f, 0, 0), new Vector3(.22f, .60f, .015f), Quaternion.identity, i % 2 == 0 ? _paper : _mid);
                _flag.Add(seg);
            }
        }


        // --- Build: each map's own life ------------------------------------------------------------

        private void Build(int map)
        {
            // A material whose name is not found leaves its field null.
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null) continue;
                if (m.name == "Level_Ink") _ink = m;
                else if (m.name == "Level_Paper") _paper = m;
                else if (m.name == "Level_Mid") _mid = m;
                else if (m.name == "Level_Dark") _dark = m;
                else if (m.name == "Level_Light") _light = m;
            }
            if (_cube == null)
            {
                var c = GameObject.CreatePrimitive(PrimitiveType.Cube);
                var s = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                _cube = c.GetComponent<MeshFilter>().sharedMesh;
                _sphere = s.GetComponent<MeshFilter>().sharedMesh;
                // Destroy takes effect at the end of the frame. The primitive GameObjects are
                // removed and the meshes read from them stay cached.
                Destroy(c); Destroy(s); // only the meshes are kept
            }

            // The seed is map × 131, so map 5 gives 655, and placements drawn through R repeat
            // each time that map is built.
            var seeded = new SeededRng { rng = new System.Random(map * 131) };
            float R(float a, float b) => SeededRange(a, b, ref seeded);
            void Birds(int n, Vector3 c, float r0, float r1, float h0, float h1, float size)
            {
                // Each bird gets an orbit radius r0..r1, height h0..h1, speed 3..5.5 and a start
                // angle of 0..6.28, which is about one full turn.
                for (int i = 0; i < n; i++) AddBird(c, R(r0, r1), R(h0, h1), R(3f, 5.5f), size, R(0f, 6.28f));
            }
            void Smoke(Vector3 at, int n, float size, float top)
            {
                for (int i = 0; i < n; i++)
                    _puffs.Add(new Puff
                    {
                        t = Piece(transform, _sphere, at, Vector3.one * size, Quaternion.identity, i % 2 == 0 ? _light : _mid),
                        basePos = at, size = size * R(0.8f, 1.2f), rise = R(0.7f, 1.1f), top = top, offset = (float)i / n
                    });
            }

            // Numbers with no case get no scenery beyond the empty MapLife object.
            switch (map)
            {
                case 1: // Harbor 9: gulls over the water, funnel smoke, a flag on the mast, rain and rings in the puddles
                    Birds(5, new Vector3(-8f, 0f, -42f), 10f, 22f, 12f, 18f, 1.1f);
                    Smoke(new Vector3(-30f, 12.9f, -36.4f), 10, 1.2f, 9f);
                    BuildFlag(new Vector3(-26f, 16.6f, -36.4f));
                    BuildRain(320, new Vector3(.012f, .45f, .012f), _mid);
                    _ripples = new GameObject("Ripples").transform;
                    _ripples.SetParent(transform, false);
                    for (int i = 0; i < 24; i++)
                        Piece(_ripples, _sphere, new Vector3(R(-30f, 30f), 0.015f, R(-26f, 8f)), Vector3.zero, Quaternion.identity, _ink);
                    break;
                case 2: // Old Town: pigeons round the church tower, a flag over the arch
                    Birds(7, new Vector3(-5.7f, 0f, 2.2f), 5f, 12f, 16f, 23f, 0.8f);
                    BuildFlag(new Vector3(0f, 10.6f, -22f));
                    break;
                case 3: // The Ruins: smoke off the wrecks, crows, ash drifting down
                    Smoke(new Vector3(14f, 1.2f, -5f), 8, 0.9f, 7f);
                    Smoke(new Vector3(-5f, 2.4f, -9f), 8, 1.1f, 9f);
                    Birds(3, Vector3.zero, 14f, 24f, 20f, 26f, 1.2f);
                    // These two must be set before BuildRain, because building reads _flutter for
                    // the drops' rotation and Respawn reads it for spawn height.
                    _flutter = 1.2f;
                    _fallVel = new Vector3(0.5f, -1.2f, 0.2f);
                    BuildRain(140, new Vector3(.05f, .005f, .05f), _dark);
                    break;
                case 4: // The Station: pigeons under the roof trusses
                    Birds(6, Vector3.zero, 6f, 16f, 8.4f, 9.4f, 0.6f);
                    break;
                case 5: // Hollow Farm: the windmill, hens in their run, chimney smoke, crows over the corn
                    BuildWindmillHead(new Vector3(24f, 10.45f, 14f));
                    // Hens start at seeded points inside HenRun. Later targets in Update come from
                    // UnityEngine.Random within the same rectangle.
                    for (int i = 0; i < 6; i++) AddHen(new Vector3(R(HenRun.xMin, HenRun.xMax), 0f, R(HenRun.yMin, HenRun.yMax)));
                    Smoke(new Vector3(-24.6f, 6.9f, -11.2f), 8, 0.7f, 6f);
                    Birds(5, new Vector3(17f, 0f, -15f), 6f, 14f, 9f, 15f, 1f);
                    break;
                case 6: // The Range: a wind flag on the west wall, birds over the berm
                    BuildFlag(new Vector3(-19.8f, 4.8f, 50f));
                    Birds(3, new Vector3(0f, 0f, 90f), 8f, 18f, 14f, 20f, 1f);
                    break;
            }
        }

        private void Update()
        {
            float t = Time.time, dt = Time.deltaTime;
            foreach (var b in _birds)
            {
                // Circle the centre; bursts of flapping between glides.
                float a = b.phase + t * b.speed / b.radius;
                // The angle advances at speed / radius radians per second, so the ground speed is
                // about speed. At speed 4 and radius 16 that is 0.25 rad/s, or a lap in about 25
                // s. The height bobs ±0.3 three times per lap.
                b.t.localPosition = b.center + new Vector3(Mathf.Cos(a) * b.radius, b.height + Mathf.Sin(a * 3f) * 0.3f, Mathf.Sin(a) * b.radius);
                // (-sin a, cos a) is the tangent of the circle as a grows, so the bird faces where
                // it is heading.
                b.t.localRotation = Quaternion.LookRotation(new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a)));
                // While the slow sine is positive, the wings beat at 11 rad/s. Otherwise they hold
                // a 0.15 glide tilt, which is about 4.5° once scaled by 30°.
                float beat = Mathf.Sin(t * 0.7f + b.flap) > 0f ? Mathf.Sin(t * 11f + b.flap) : 0.15f;
                b.wingL.localRotation = Quaternion.Euler(0f, 0f, -beat * 30f);
                b.wingR.localRotation = Quaternion.Euler(0f, 0f, beat * 30f);
            }
            if (_windHead != null)
            {
                // The head sways ±30° around 215°, taking about 90 s for one full swing (2π /
                // 0.07).
                _windHead.localRotation = Quaternion.Euler(0f, 215f + Mathf.Sin(t * 0.07f) * 30f, 0f);
                // The rotor turns at 75° per second about its axle.
                _rotor.localRotation = Quaternion.Euler(0f, 0f, -t * 75f);
            }
            foreach (var h in _hens)
            {
                if (h.wait > 0f)
                {
                    // Peck about, then pick another spot in the run.
                    h.wait -= dt;
                    // Only the positive half of the peck sine dips the head, by up to 0.18 down
                    // and 0.07 forward, so there is a pause between pecks.
                    h.peck += dt * 7f;
                    float dip = Mathf.Max(0f, Mathf.Sin(h.peck));
                    h.head.localPosition = new Vector3(0f, 0.36f - dip * 0.18f, 0.13f + dip * 0.07f);
                    // A new target is picked only on the frame the wait runs out. It keeps the
                    // hen's current height.
                    if (h.wait <= 0f)
                        h.target = new Vector3(UnityEngine.Random.Range(HenRun.xMin, HenRun.xMax), h.t.localPosition.y,
                            UnityEngine.Random.Range(HenRun.yMin, HenRun.yMax));
                    continue;
                }
                Vector3 to = h.target - h.t.localPosition;
                // 0.0025 is 0.05², so arriving within 5 cm counts as reached and starts another
                // wait of 0.8..3.5 s.
                if (to.sqrMagnitude < 0.0025f) { h.wait = UnityEngine.Random.Range(0.8f, 3.5f); continue; }
                h.t.localRotation = Quaternion.Slerp(h.t.localRotation, Quaternion.LookRotation(to), dt * 8f);
                // MoveTowards never passes the target, so the arrival check above is eventually
                // met.
                h.t.localPosition = Vector3.MoveTowards(h.t.localPosition, h.target, h.speed * dt);
                h.head.localPosition = new Vector3(0f, 0.36f, 0.13f + Mathf.Sin(t * 14f) * 0.03f);
            }
            foreach (var p in _puffs)
            {
                // Rise, swell and drift downwind, then start again at the stack.
                float life = Mathf.Repeat(t * p.rise / p.top + p.offset, 1f);
                // Height grows linearly to top, while drift grows with life², so the path bends
                // downwind. At life 0.5 a puff with top 9 is 4.5 up and 0.625 across.
                p.t.localPosition = p.basePos + new Vector3(life * life * 2.5f, life * p.top, life * 0.8f);
                // Puffs swell from 0.35 to 1.8 times their size over one cycle.
                p.t.localScale = Vector3.one * (p.size * Mathf.Lerp(0.35f, 1.8f, life));
            }
            for (int i = 0; i < _flag.Count; i++)
                _flag[i].localRotation = Quaternion.Euler(0f, Mathf.Sin(t * 5f - i * 0.8f) * (6f + i * 4f), Mathf.Sin(t * 3.1f - i) * 2f);
            if (_ripples != null)
                for (int i = 0; i < _ripples.childCount; i++)
                {
                    // Each ring grows from 0 to 0.8 over about 1.1 s and then snaps back. The 0.37
                    // offsets keep neighbouring rings out of step.
                    float s = Mathf.Repeat(t * 0.9f + i * 0.37f, 1f) * 0.8f;
                    _ripples.GetChild(i).localScale = new Vector3(s, 0.004f, s);
                }
            // Maps without rain stop here and skip the camera lookup.
            if (_rain.Count == 0) return;
            Camera cam = Camera.main;
            Vector3 eye = cam != null ? cam.transform.position : Vector3.up * 2f;
            Vector3 fall = _fallVel * dt;
            for (int i = 0; i < _rain.Count; i++)
            {
                var d = _rain[i];
                if (!d.t.gameObject.activeSelf)
                {
                    // Hidden drops retry once every 30 frames, offset by index, so only about a
                    // thirtieth of them raycast on any one frame.
                    if ((i + Time.frameCount) % 30 == 0) Respawn(d, false);
                    continue;
                }
                Vector3 p = d.t.position + fall;
                if (_flutter > 0f)
                {
                    // Ash drifts by a per-drop sine wobble scaled by _flutter, on top of the
                    // steady fall.
                    p += new Vector3(Mathf.Sin(t * 2.3f + i), 0f, Mathf.Cos(t * 1.9f + i * 0.7f)) * (_flutter * dt);
                    d.t.localRotation = Quaternion.Euler(t * 90f + i * 37f, i * 53f, t * 70f);
                }
                d.t.position = p;
                float dx = p.x - eye.x, dz = p.z - eye.z;
                // 400 is 20², so a drop respawns once it falls below its floor or ends up more
                // than 20 from the camera horizontally.
                if (p.y < d.floor || dx * dx + dz * dz > 400f) Respawn(d, false);
            }
        }

        // --- Lifecycle --------------------------------------------------------------------------

        private void Start()
        {
            GraphicsQuality.Changed += SyncQuality;
            // Applies the current setting straight away, since Changed only fires on later
            // changes.
            SyncQuality();
        }
        private void OnDestroy() 
        { 
            // Without this, the handler would stay registered after this object is destroyed.
            GraphicsQuality.Changed -= SyncQuality; 
        }
        private void SyncQuality()
        {
            bool live = !GraphicsQuality.Potato;
            // Every direct child is toggled, including birds, hens, rain drops, flag, ripples and
            // the windmill head, and disabling the component stops Update.
            foreach (Transform c in transform) c.gameObject.SetActive(live);
            enabled = live;
        }

        /// <summary>
        /// x and y here map to world x and z, giving a 5.8 × 3.2 pen.
        /// </summary>
        private static readonly Rect HenRun = Rect.MinMaxRect(-14.4f, -22.4f, -8.6f, -19.2f);

        private static float SeededRange(float min, float max, ref SeededRng seeded)
        {
            // NextDouble is in [0, 1), so the result lies in [min, max). For example, R(3, 5.5)
            // with a draw of 0.4 gives 4.
            return min + (float)seeded.rng.NextDouble() * (max - min);
        }

        /// <summary>
        /// An orbit for one bird: t circles center at radius and height, while wingL and wingR
        /// hinge on t.
        /// </summary>
        private class Bird
        {
            public Transform t;
            public Transform wingL;
            public Transform wingR;
            public Vector3 center;
            public float radius;
            public float height;
            public float speed;
            public float phase;
            public float flap;
        }

        /// <summary>
        /// A smoke puff that rises top above basePos, sized by size. Its cycle rate is rise / top
        /// and offset is its share of the cycle.
        /// </summary>
        private class Puff
        {
            public Transform t;
            public Vector3 basePos;
            public float size;
            public float rise;
            public float top;
            public float offset;
        }

        /// <summary>
        /// Walks toward target at speed. While wait is above zero it stands still and pecks, with
        /// peck as the head's phase.
        /// </summary>
        private class Hen
        {
            public Transform t;
            public Transform head;
            public Vector3 target;
            public float wait;
            public float peck;
            public float speed;
        }

        /// <summary>
        /// A drop respawns once its world y goes below floor.
        /// </summary>
        private class Drop
        {
            public Transform t;
            public float floor;
        }

        /// <summary>
        /// Wraps the Random so R can pass it by ref into SeededRange.
        /// </summary>
        [StructLayout(LayoutKind.Auto)] private struct SeededRng { public System.Random rng; }
    }
}
