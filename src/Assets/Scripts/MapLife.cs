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
        private readonly List<Drop> _rain = new List<Drop>();
        private Vector3 _fallVel = new Vector3(2.2f, -15f, 0.9f);
        private readonly List<Bird> _birds = new List<Bird>();
        private readonly List<Hen> _hens = new List<Hen>();
        private readonly List<Puff> _puffs = new List<Puff>();
        private readonly List<Transform> _flag = new List<Transform>();
        private float _flutter;
        private Transform _rotor;          // the windmill's rotor hub
        private Transform _windHead;       // the turbine head
        private Transform _ripples;
        private Material _ink, _paper, _mid, _dark, _light;
        private static Mesh _cube, _sphere;

        /// <summary>Builds the living-world layer for <paramref name="map"/> under <paramref name="parent"/>; none for map 0 or below.</summary>
        public static MapLife Create(Transform parent, int map)
        {
            if (map <= 0) return null;
            var life = new GameObject("MapLife").transform;
            life.SetParent(parent, false);
            var comp = life.gameObject.AddComponent<MapLife>();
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
            b.wingL = new GameObject("WingL").transform;
            b.wingL.SetParent(b.t, false);
            b.wingR = new GameObject("WingR").transform;
            b.wingR.SetParent(b.t, false);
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
            _windHead.localRotation = Quaternion.Euler(0, 215f, 0);
            // nacelle and tail boom ------------------------------------------------------------------
            Piece(_windHead, _cube, new Vector3(0, 0, -0.4f), new Vector3(.30f, .30f, 1.2f), Quaternion.identity, _dark);
            Piece(_windHead, _cube, new Vector3(0f, 0.05f, -2f), new Vector3(.06f, .06f, 2.2f), Quaternion.identity, _ink);
            // vane: a thin paper panel with an ink line ----------------------------------------------
            Piece(_windHead, _cube, new Vector3(0f, 0.25f, -3.10f), new Vector3(.030f, 1.1f, 1.3f), Quaternion.identity, _paper);
            Piece(_windHead, _cube, new Vector3(0f, 0.25f, -3.10f), new Vector3(.040f, 1.14f, .04f), Quaternion.identity, _ink);
            // hub: a sphere ----------------------------------------------------------------------------
            _rotor = new GameObject("Rotor").transform;
            _rotor.SetParent(_windHead, false);
            _rotor.localPosition = new Vector3(0, 0, .35f);
            Piece(_rotor, _sphere, Vector3.zero, Vector3.one * .32f, Quaternion.identity, _dark);
            // sixteen blades pitched 24°, alternating tones, each with an ink spine
            for (int i = 0; i < 16; i++)
            {
                Quaternion spokeA = Quaternion.Euler(0, 0, i * 22.5f);
                Piece(_rotor, _cube, spokeA * new Vector3(0, 1.05f, 0), new Vector3(.26f, 1.5f, .02f), spokeA * Quaternion.Euler(0, 24f, 0), i % 2 == 0 ? _paper : _light);
                Piece(_rotor, _cube, spokeA * new Vector3(0, .50f, .02f), new Vector3(.03f, .9f, .03f), spokeA, _ink);
            }
            // an inked rim around the blade tips
            for (int i = 0; i < 24; i++)
            {
                Quaternion ring = Quaternion.Euler(0, 0, i * 15f);
                Piece(_rotor, _cube, ring * new Vector3(0, 1.78f, .03f), new Vector3(.48f, .04f, .04f), ring, _ink);
            }
        }

        // --- Rain: droplets placed around the camera, away from roofs --------------------------------
        private void BuildRain(int n, Vector3 size, Material mat)
        {
            Quaternion lean = Quaternion.FromToRotation(Vector3.up, -_fallVel.normalized);
            for (int i = 0; i < n; i++)
            {
                var d = new Drop { t = Piece(transform, _cube, Vector3.zero, size, _flutter > 0 ? UnityEngine.Random.rotation : lean, mat) };
                _rain.Add(d);
                Respawn(d, true);
            }
        }
        private void Respawn(Drop d, bool anywhere)
        {
            Camera cam = Camera.main;
            Vector3 c = cam != null ? cam.transform.position : Vector3.up * 2f;
            for (int tries = 0; tries < 3; tries++) // a few goes to land somewhere not under a roof
            {
                Vector2 o = UnityEngine.Random.insideUnitCircle * 15f;
                float t0 = _flutter > 0 ? 6f : 12f;
                Vector3 p = new Vector3(c.x + o.x, c.y + (anywhere ? UnityEngine.Random.Range(-2f, t0) : UnityEngine.Random.Range(t0 - 3f, t0 + 1f)), c.z + o.y);
                if (Physics.Raycast(p, Vector3.up, 40f, Layers.WorldMask, QueryTriggerInteraction.Ignore)) continue;
                d.floor = Physics.Raycast(p, Vector3.down, out RaycastHit h, 40f, Layers.WorldMask, QueryTriggerInteraction.Ignore) ? h.point.y : c.y - 4;
                d.t.position = p;
                if (!d.t.gameObject.activeSelf) d.t.gameObject.SetActive(true);
                return;
            }
            d.t.gameObject.SetActive(false);
        }


        private void AddHen(Vector3 at)
        {
            var h = new Hen { speed = UnityEngine.Random.Range(0.5f, 0.9f), wait = UnityEngine.Random.Range(0f, 2f) };
            h.t = new GameObject("Hen").transform;
            h.t.SetParent(transform, false);
            h.t.localPosition = at;
            h.target = at;
            Material body = UnityEngine.Random.value < 0.5f ? _paper : _light;
            Piece(h.t, _sphere, new Vector3(0, 0.22f, 0), new Vector3(.24f, .22f, .32f), Quaternion.identity, body); // body
            Piece(h.t, _sphere, new Vector3(0, 0.30f, -0.17f), new Vector3(.12f, .20f, .10f), Quaternion.Euler(-30, 0, 0), body); // tail pouf
            Piece(h.t, _cube, new Vector3(0.04f, 0.060f, 0), new Vector3(.02f, .12f, .02f), Quaternion.identity, _ink); // legs
            Piece(h.t, _cube, new Vector3(-0.04f, 0.060f, 0), new Vector3(.02f, .12f, .02f), Quaternion.identity, _ink);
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
            for (int i = 0; i < 6; i++)
            {
                var seg = new GameObject("FlagSeg" + i).transform;
                seg.SetParent(i == 0 ? transform : _flag[i - 1], false);
                seg.localPosition = i == 0 ? anchor : new Vector3(0.22f, 0, 0);
                Piece(seg, _cube, new Vector3(0.11f, 0, 0), new Vector3(.22f, .60f, .015f), Quaternion.identity, i % 2 == 0 ? _paper : _mid);
                _flag.Add(seg);
            }
        }


        // --- Lifecycle --------------------------------------------------------------------------

        private void Start()
        {
            GraphicsQuality.Changed += SyncQuality;
            SyncQuality();
        }
        private void OnDestroy() 
        { 
            GraphicsQuality.Changed -= SyncQuality; 
        }
        private void SyncQuality()
        {
            bool live = !GraphicsQuality.Potato;
            foreach (Transform c in transform) c.gameObject.SetActive(live);
            enabled = live;
        }

        private static readonly Rect HenRun = Rect.MinMaxRect(-14.4f, -22.4f, -8.6f, -19.2f);

        private static float SeededRange(float min, float max, ref SeededRng seeded)
        {
            return min + (float)seeded.rng.NextDouble() * (max - min);
        }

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

        private class Puff
        {
            public Transform t;
            public Vector3 basePos;
            public float size;
            public float rise;
            public float top;
            public float offset;
        }

        private class Hen
        {
            public Transform t;
            public Transform head;
            public Vector3 target;
            public float wait;
            public float peck;
            public float speed;
        }

        private class Drop
        {
            public Transform t;
            public float floor;
        }

        [StructLayout(LayoutKind.Auto)] private struct SeededRng { public System.Random rng; }
    }
}
