using System.Collections.Generic;
using UnityEngine;

namespace Graphite.Game
{
    /// <summary>
    /// Shared construction kit for the hand-authored maps: the "Level_" material set,
    /// primitive blocks, cylinders and balls, mesh shapes, walls with openings, roofs,
    /// lights, spawn points and the final navigation/batching pass.
    /// </summary>
    public class MapKit
    {
        /// <summary>Surfaces resolved by name from the loaded materials prefixed "Level_";
        /// any that are missing fall back to one of the others.</summary>
        public Material paper, light, concrete, mid, dark, ground, wood, metal, foliage, ink;
        public readonly Transform root;
        public readonly List<Vector3> spawns = new List<Vector3>();

        private System.Random _rng;

        public MapKit(string name, int seed)
        {
            _rng = new System.Random(seed);
            root = new GameObject(name).transform;
            var mats = new System.Collections.Generic.Dictionary<string, Material>();
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && m.name.StartsWith("Level_") && !mats.ContainsKey(m.name)) mats[m.name] = m;
            // Missing surfaces fall back to ones that were found.
            paper = Surface("Paper"); light = Surface("Light"); concrete = Surface("Concrete"); mid = Surface("Mid");
            dark = Surface("Dark"); ground = Surface("Ground"); wood = Surface("Wood"); metal = Surface("Metal");
            foliage = Surface("Foliage"); ink = Surface("Ink");
            // If none of these four is loaded, def is null and every surface stays null.
            var def = paper ?? light ?? concrete ?? mid;
            paper    ??= def; light   ??= def; concrete ??= def; mid ??= def;
            dark     ??= mid; ground  ??= concrete; wood ??= mid; metal ??= mid;
            foliage  ??= mid; ink     ??= dark;

            // A local function may be declared after its use. This one is called above.
            Material Surface(string n) => mats.TryGetValue("Level_" + n, out var m) ? m : null;
            // The cache is static, so the first MapKit fills it and later ones reuse it.
            if (_cube == null)
            {
                foreach (var (t, a) in new (PrimitiveType, System.Action<Mesh>)[]
                    {
                        (PrimitiveType.Cube, m => _cube = m),
                        (PrimitiveType.Cylinder, m => _cyl = m),
                        (PrimitiveType.Sphere, m => _sphere = m),
                    })
                {
                    var g = GameObject.CreatePrimitive(t);
                    a(g.GetComponent<MeshFilter>().sharedMesh);
                    // The built-in mesh is an asset, not owned by the object, so it outlives the
                    // destroyed primitive.
                    Object.Destroy(g); // only the mesh is kept
                }
            }
        }

        public float R(float a, float b) => a + (float)_rng.NextDouble() * (b - a);
        public bool Chance(float p) => _rng.NextDouble() < p;
        /// <summary>
        /// An empty list makes Next(0) return 0, and the index then throws.
        /// </summary>
        public T Pick<T>(params T[] items) => items[_rng.Next(items.Length)];

        public Transform Group(string name, Transform parent = null)
        {
            var t = new GameObject(name).transform;
            // A null parent puts the group under the map root.
            t.SetParent(parent != null ? parent : root, false);
            return t;
        }

        static GameObject Renderable(string name, Transform parent, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        // Shared primitive meshes: cached once, every block/cyl/ball instances the same mesh.
        static Mesh _cube, _cyl, _sphere;

        /// <summary>Local-space box; box collider on by default.</summary>
        public GameObject Block(string name, Transform parent, Vector3 pos, Vector3 size, Material mat,
                                Vector3 euler = default, bool collider = true, bool castShadow = true)
        {
            var go = Renderable(name, parent, _cube, mat);
            if (!castShadow) go.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(euler);
            go.transform.localScale = size;
            if (collider) go.AddComponent<BoxCollider>();
            return go;
        }

        /// <summary>Cylinder of the given radius and height; capsule collider on by
        /// default.</summary>
        public GameObject Cyl(string name, Transform parent, Vector3 pos, float radius, float height,
                              Material mat, Vector3 euler = default, bool collider = true, bool castShadow = true)
        {
            var go = Renderable(name, parent, _cyl, mat);
            if (!castShadow) go.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(euler);
            // Unity's built-in cylinder is 2 units tall and 1 unit across. Radius 0.22 and height
            // 0.16 give scale (0.44, 0.08, 0.44).
            go.transform.localScale = new Vector3(radius * 2f, height * 0.5f, radius * 2f);
            if (collider) go.AddComponent<CapsuleCollider>();
            return go;
        }

        /// <summary>Randomly tilted so spheres never read as primitive balls.</summary>
        public GameObject Ball(string name, Transform parent, Vector3 pos, Vector3 scale, Material mat,
                               bool collider = false)
        {
            var go = Renderable(name, parent, _sphere, mat);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            // This draws three values from the seeded generator. The same seed rebuilds the same
            // map only if every R/Chance/Pick/Ball call happens in the same order.
            go.transform.localRotation = Quaternion.Euler(R(-20f, 20f), R(0f, 360f), R(-20f, 20f));
            if (collider) go.AddComponent<SphereCollider>();
            return go;
        }

        /// <summary>Mesh-built solid with an optional convex mesh collider, for shapes a
        /// row of boxes can't make.</summary>
        public GameObject Shape(string name, Transform parent, MeshBuilder b, Material mat,
                                Vector3 pos = default, Vector3 euler = default, bool collider = true)
        {
            var mesh = b.ToMesh(name);
            var go = Renderable(name, parent, mesh, mat);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(euler);
            if (collider)
            {
                var mc = go.AddComponent<MeshCollider>();
                mc.sharedMesh = mesh;
                // A convex collider uses the hull, so a concave shape collides as its hull.
                mc.convex = true;
            }
            return go;
        }

        /// <summary>Invisible box collider on the map's root (outer fence / out-of-bounds
        /// guards).</summary>
        public void Barrier(Vector3 pos, Vector3 size, float yaw = 0f)
        {
            var go = new GameObject("Barrier");
            go.transform.SetParent(root, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            go.transform.localScale = size;
            go.AddComponent<BoxCollider>();
            go.isStatic = true;
        }

        /// <summary>A wall from a to b; each of <paramref name="openings"/> leaves a gap
        /// between its bottom and top over its span along the wall.</summary>
        public void Wall(Transform g, Vector3 a, Vector3 b, float baseY, float height, float thickness,
                         Material mat, params Opening[] openings)
        {
            // a and b must be different points, or len is zero and the direction becomes NaN. From
            // here on d is the unit direction from a to b.
            var d = b - a; float len = d.magnitude; d /= len;
            // Atan2(x, z) is the heading from +Z. Subtracting 90° lays each block's local X, its
            // length axis, along the wall: a wall along +X gives atan2(1, 0) = 90°, so yaw = 0.
            float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg - 90f;
            var spans = new List<Opening>(openings);
            // Sorting by start lets one pass fill the solid runs between openings. Openings are
            // expected not to overlap.
            spans.Sort((x, y) => x.from.CompareTo(y.from));
            void Piece(float from, float to, float y0, float y1)
            {
                // Skips slivers under 1 cm and empty or negative spans. An opening with bottom 0
                // (a door) therefore gets no sill.
                if (to - from < 0.01f || y1 - y0 < 0.01f) return;
                // from/to are distances from a along the wall, and y0/y1 are heights above baseY.
                // The block sits at the middle of both ranges.
                var pos = a + d * ((from + to) * 0.5f) + Vector3.up * (baseY + (y0 + y1) * 0.5f);
                Block("Wall", g, pos, new Vector3(to - from, y1 - y0, thickness), mat,
                    new Vector3(0f, yaw, 0f));
            }
            float along = 0f;
            foreach (var op in spans)
            {
                // The opening gets solid wall before it, a sill below and a lintel above. Then the
                // cursor moves past it.
                Piece(along, op.from, 0f, height);
                Piece(op.from, op.to, 0f, op.bottom);
                Piece(op.from, op.to, op.top, height);
                along = op.to;
            }
            // Closes the wall from the last opening to b.
            Piece(along, len, 0f, height);
        }

        /// <summary>Pitched roof over a w×d footprint (across w), ridge rise above the
        /// eaves: two sloped slabs with a small overhang and a dark ridge beam, no
        /// colliders.</summary>
        public void Gable(Transform g, Vector3 c, float w, float d, float rise, float yaw, Material mat)
        {
            // a is the half-width plus a 0.25 eave overhang, and s is the slope length. For
            // example, w = 4 and rise = 1.5 give a = 2.25, s ≈ 2.70 and ang ≈ 33.7°.
            float a = w * 0.5f + 0.25f, s = Mathf.Sqrt(a * a + rise * rise);
            float ang = Mathf.Atan2(rise, a) * Mathf.Rad2Deg;
            var r = Quaternion.Euler(0f, yaw, 0f);
            // Each slab is centred halfway between its eave (±a, 0) and the ridge (0, rise). Euler
            // applies the Z tilt before the yaw, so the tilt stays across the roof. d + 0.5
            // overhangs each gable end by 0.25.
            Block("Roof", g, c + r * new Vector3(-a * 0.5f, rise * 0.5f, 0f), new Vector3(s, 0.18f, d + 0.5f), mat,
                new Vector3(0f, yaw, ang), false);
            Block("Roof", g, c + r * new Vector3(a * 0.5f, rise * 0.5f, 0f), new Vector3(s, 0.18f, d + 0.5f), mat,
                new Vector3(0f, yaw, -ang), false);
            Block("Ridge", g, c + r * new Vector3(0f, rise + 0.05f, 0f), new Vector3(0.3f, 0.25f, d + 0.6f), dark,
                new Vector3(0f, yaw, 0f), false);
        }

        public void Spawn(Vector3 p) => spawns.Add(p);

        /// <summary>Corded single-bulb light: cord, shade, bulb and a point light without
        /// shadows.</summary>
        public void HangingLight(Transform g, Vector3 at, float drop, float intensity = 1.6f, float range = 7f)
        {
            // The cord is centred at half the drop, so it hangs from at down to the shade's top.
            Cyl("Cord", g, at + Vector3.down * drop * 0.5f, 0.012f, drop, ink, collider: false);
            Cyl("Shade", g, at + Vector3.down * (drop + 0.08f), 0.22f, 0.16f, dark, collider: false);
            Ball("Bulb", g, at + Vector3.down * (drop + 0.18f), Vector3.one * 0.12f, paper);
            var lg = new GameObject("Lamp");
            lg.transform.SetParent(g, false);
            lg.transform.localPosition = at + Vector3.down * (drop + 0.3f);
            var l = lg.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = range;
            l.intensity = intensity;
            l.color = Color.white;
            l.shadows = LightShadows.None;
        }

        /// <summary>
        /// from/to are measured along the wall from a, and bottom/top are heights above the wall's
        /// baseY.
        /// </summary>
        public struct Opening { public float from, to, bottom, top;
            public Opening(float from, float to, float bottom, float top)
            { this.from = from; this.to = to; this.bottom = bottom; this.top = top; }
        }

        /// <summary>Adds a NavMeshSurface over the colliders under the root, marks the map
        /// static, turns off shadows on small pieces and static-batches everything. Call once
        /// at the end of a map's Build.</summary>
        public void Finish()
        {
            var ns = root.gameObject.AddComponent<Unity.AI.Navigation.NavMeshSurface>();
            ns.collectObjects = Unity.AI.Navigation.CollectObjects.Children;
            ns.useGeometry = UnityEngine.AI.NavMeshCollectGeometry.PhysicsColliders;
            // The mask is a bitmask, and 1 selects only layer 0. Colliders on other layers are not
            // collected.
            ns.layerMask = 1;
            foreach (var tr in root.GetComponentsInChildren<Transform>(true)) tr.gameObject.isStatic = true;
            // Small pieces, and flat ones without a collider, cast no shadows.
            foreach (var mr in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                // These are world-space bounds. The thresholds drop shadows for pieces under 0.45
                // on every side or under 0.004 cubic units, for example a 0.15 cube.
                var sz = mr.bounds.size;
                float longest = Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z));
                float vol = sz.x * sz.y * sz.z;
                bool showcase = sz.y < 0.4f && mr.GetComponent<Collider>() == null;
                if (longest < 0.45f || vol < 0.004f || showcase)
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // This runs last because combined renderers must not move afterwards. Calling Finish
            // again adds a second NavMeshSurface.
            StaticBatchingUtility.Combine(root.gameObject);
        }
    }
}
