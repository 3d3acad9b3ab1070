/*
 * Draws the game's sketch-style combat effects through one lazily created singleton component:
 * particle sprays, surface decals, tracers, world flashes, casings, gibs and one shared explosion
 * light. Static entry points reach the instance through I, which builds it on first use, and Awake
 * creates seven world-space particle systems that every effect feeds one particle at a time
 * through Emit. Decals, tracers, flashes and casings live in capped pools that are reused
 * round-robin or by first free slot. Update advances tracers, hides flashes and fades the boom
 * light. With gore enabled, InkHit and InkBurst hand over to blood versions whose materials are
 * recoloured to the current art style, and coroutines grow pools, pulse a neck spurt and shrink
 * gibs away.
 */
using System.Collections;
using System.Collections.Generic;
using Graphite.AI;
using Graphite.Game;
using Graphite.Weapons;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering;

namespace Graphite.FX
{
    public class SketchFX : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances and created lazily by the BloodDecal and Flesh properties. Both
        /// are new Material copies of asset materials, so recolouring them leaves the originals
        /// alone.
        /// </summary>
        private static Material _bloodDecal, _flesh;
        /// <summary>
        /// The art style the blood and flesh colours were last set for. BloodDecal compares it with
        /// Pastel to decide when to recolour.
        /// </summary>
        private static bool _bloodPastel;
        /// <summary>
        /// Three gib shapes, built once by EnsureGoreMeshes together with the stump mesh and kept
        /// from then on.
        /// </summary>
        private static Mesh[] _gibMeshes;
        private static Mesh _stumpMesh;

        private static SketchFX _instance;
        /// <summary>
        /// Tile indices into the 2x2 sheet. QuadMesh maps tile t to column t % 2 and row t / 2, so
        /// Splat and Dash take the upper half of the UV square.
        /// </summary>
        const int TileScribble = 0, TileBlob = 1, TileSplat = 2, TileDash = 3;

        /// <summary>
        /// Made in Awake, one per look. Their emission rate is zero, so they only ever produce
        /// particles through Emit.
        /// </summary>
        ParticleSystem _debris, _dust, _ink, _streaks, _smoke, _crumbs, _graphite;
        /// <summary>
        /// Tracer slots. An entry is free when its active flag is false, and the list grows to at
        /// most 64.
        /// </summary>
        readonly List<TracerFx> _tracers = new List<TracerFx>();
        /// <summary>
        /// Decal pool, filled up to the cap in PlaceDecal and then recycled through _decalNext.
        /// </summary>
        readonly List<Transform> _decals = new List<Transform>();
        readonly List<Casing> _casings = new List<Casing>();
        /// <summary>
        /// Round-robin cursors, used only once the decal and casing pools are full.
        /// </summary>
        int _decalNext, _casingNext;
        /// <summary>
        /// One quad per sheet tile, indexed by PlaceDecal's tile argument.
        /// </summary>
        Mesh[] _decalMeshes;
        /// <summary>
        /// Four ink and four paper star meshes. WorldFlash takes the same index from both arrays,
        /// so each ink star has a matching paper star.
        /// </summary>
        Mesh[] _flashInk, _flashPaper;
        readonly List<FlashFx> _flashes = new List<FlashFx>();
        /// <summary>
        /// The next flash to recycle once the pool holds ten.
        /// </summary>
        int _flashNext;
        /// <summary>
        /// Static, so the warm-up runs once per run rather than once per instance. It is cleared
        /// again if no main camera was found.
        /// </summary>
        static bool _shadersWarmed;

        // one boom light shared by all explosions
        Light _boomLight;
        /// <summary>
        /// Current light strength. Update drains it at 60 per second, so the 16 that BoomLight sets
        /// lasts about 0.27 s.
        /// </summary>
        float _boomIntensity;

        /// <summary>
        /// Reads the gore option on every call, so a change applies to the next effect.
        /// </summary>
        public static bool GoreOn => GameSettings.Gore;

        static bool Pastel => ArtStyle.IsPastel;

        /// <summary>
        /// Spray, deep and mist colours are reds in the pastel style and greys otherwise. Mist has
        /// lower alpha so the puff stays see-through.
        /// </summary>
        static Color BloodSpray => Pastel ? new Color(0.72f, 0.05f, 0.06f, 1f) : new Color(0.05f, 0.05f, 0.05f, 1f);
        static Color BloodDeep => Pastel ? new Color(0.55f, 0.03f, 0.04f, 1f) : new Color(0.03f, 0.03f, 0.03f, 1f);
        static Color BloodMist => Pastel ? new Color(0.78f, 0.22f, 0.22f, 0.4f) : new Color(0.4f, 0.4f, 0.4f, 0.45f);

        static Material BloodDecal
        {
            get
            {
                // On first use, the stored style is set to the opposite of the current one so the
                // recolour block below runs and sets the colour straight away.
                if (_bloodDecal == null)
                {
                    _bloodDecal = new Material(GraphiteAssets.I.decal) { name = "Gore_BloodDecal" };
                    _bloodPastel = !Pastel;
                }
                // Recolours when the style has changed since the last read. Flesh is updated here
                // as well, so both materials follow a single style check.
                if (_bloodPastel != Pastel)
                {
                    _bloodPastel = Pastel;
                    // pastel: dry red. ink: near black
                    _bloodDecal.SetColor("_BaseColor",
                        Pastel ? new Color(0.64f, 0.045f, 0.055f, 1f) : new Color(0.06f, 0.06f, 0.06f, 1f));
                    if (_flesh != null) _flesh.SetColor("_BaseColor", FleshColour);
                }
                return _bloodDecal;
            }
        }

        static Color FleshColour => Pastel ? new Color(0.7f, 0.14f, 0.13f, 1f) : new Color(0.3f, 0.3f, 0.3f, 1f);

        /// <summary>
        /// Cloned once from the sleeve material. The optional shader properties are only set when
        /// the shader actually has them.
        /// </summary>
        static Material Flesh
        {
            get
            {
                if (_flesh == null)
                {
                    // sleeve shader gives edge shading and the ragged contour without
                    // us needing textures for every gib
                    _flesh = new Material(GraphiteAssets.I.sleeve) { name = "Gore_Flesh" };
                    _flesh.SetColor("_BaseColor", FleshColour);
                    if (_flesh.HasProperty("_Ink")) _flesh.SetFloat("_Ink", 0.45f);
                    if (_flesh.HasProperty("_HatchDensity")) _flesh.SetFloat("_HatchDensity", 0.6f);
                    if (_flesh.HasProperty("_Specular")) _flesh.SetFloat("_Specular", 0.35f);
                }
                // Reading BloodDecal runs its style check, which is what recolours an existing
                // flesh material after a style switch.
                _ = BloodDecal;
                return _flesh;
            }
        }

        /// <summary>
        /// Multiplies all four channels by a random factor from 0.75 to 1.15, then adds 1 - a to
        /// alpha. For opaque pastel spray (0.72, 0.05, 0.06, 1) and a factor of 0.9 this gives
        /// (0.648, 0.045, 0.054, 0.9).
        /// </summary>
        static Color Shade(Color c) => c * Random.Range(0.75f, 1.15f) + new Color(0, 0, 0, 1f - c.a);

        // ---------------------------------------------------------------
        public static void BloodHit(Vector3 point, Vector3 normal, Vector3 dir, bool kill)
        {
            var fx = I;
            // A kill throws 34 droplets instead of 18, and they may grow up to 0.09 instead of
            // 0.065.
            int ink = kill ? 34 : 18;
            for (int i = 0; i < ink; i++)
            {
                // mostly along the shot, every third one back off the surface
                var v = (i % 3 != 0 ? dir * Random.Range(2.5f, 7f) : normal * Random.Range(1f, 2.5f))
                        + Random.insideUnitSphere * 2f + Vector3.up * 0.7f;
                // Droplets go through the ink system with a shaded spray colour, so blood uses the
                // same sprite tile as ink hits.
                Emit(fx._ink, point, v, Random.Range(0.02f, kill ? 0.09f : 0.065f), Random.Range(0.4f, 1f),
                    Shade(BloodSpray));
            }
            // a plain misty spray gives it some weight
            for (int i = 0; i < (kill ? 4 : 2); i++)
                Emit(fx._dust, point + dir * 0.1f, dir * Random.Range(0.4f, 1.4f) + Random.insideUnitSphere * 0.3f,
                    Random.Range(0.25f, 0.5f), Random.Range(0.35f, 0.7f), BloodMist);
            // Five fast streaks at 10 to 18 units per second, which the stretched streak system
            // draws as dashes along their velocity.
            for (int i = 0; i < 5; i++)
            {
                var v = (dir + Random.insideUnitSphere * 0.7f).normalized * Random.Range(10f, 18f);
                Emit(fx._streaks, point, v, 0.02f, 0.07f, BloodDeep);
            }

            // decals do the real work: they stay
            int decals = (kill ? 3 : 2);
            for (int i = 0; i < decals; i++)
            {
                // Each stain ray leans along the shot with some spread and a slight downward bias.
                // It starts 0.15 past the hit so it does not catch the surface that was hit.
                var nv = (dir + Random.insideUnitSphere * 0.28f + Vector3.down * 0.12f).normalized;
                if (Physics.Raycast(point + dir * 0.15f, nv, out var hh, 5.5f, Layers.WorldMask,
                        QueryTriggerInteraction.Ignore))
                {
                    // Nearer surfaces get bigger stains. The factor is 1.25 at distance 0, 0.7 at
                    // the full 5.5, and about 0.975 at 2.75.
                    float shrink = Mathf.Lerp(1.25f, 0.7f, hh.distance / 5.5f);
                    // Random.Range with int bounds excludes the upper bound, so TileBlob + 1 picks
                    // Scribble or Blob.
                    fx.PlaceDecal(hh.point, hh.normal, Random.Range(0.35f, kill ? 0.95f : 0.65f) * shrink, null,
                        Random.Range(TileScribble, TileBlob + 1), BloodDecal);
                }
            }
            // A small stain on the floor straight below. It is jittered up to 0.25 sideways only,
            // because WithY flattens the random offset.
            if (Physics.Raycast(point, Vector3.down, out var floor, 2.5f, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                fx.PlaceDecal(floor.point + GoreVec.WithY(Random.insideUnitSphere, 0f) * 0.25f,
                    floor.normal, Random.Range(0.18f, 0.38f), null, Random.Range(TileScribble, TileBlob + 1), BloodDecal);
        }

        /// <summary>
        /// Gore version of InkBurst. It throws a larger spray scaled by size, adds mist and up to
        /// four stains, then starts the spreading pool.
        /// </summary>
        public static void BloodBurst(Vector3 point, float size)
        {
            var fx = I;
            for (int i = 0; i < 44; i++)
            {
                var v = Random.insideUnitSphere * 4.2f * size + Vector3.up * 2.3f;
                Emit(fx._ink, point + Random.insideUnitSphere * 0.1f, v, Random.Range(0.03f, 0.11f) * size,
                    Random.Range(0.5f, 1.1f), Shade(BloodSpray));
            }
            for (int i = 0; i < 3; i++)
                Emit(fx._dust, point + Random.insideUnitSphere * 0.15f, Random.insideUnitSphere * 0.5f,
                    Random.Range(0.4f, 0.7f) * size, Random.Range(0.5f, 0.9f), BloodMist);
            for (int i = 0; i < 4; i++)
            {
                // The random part has length at most 1, so adding 1.4 down makes every ray point
                // downward, tilted by varying amounts.
                var nv = (Random.insideUnitSphere + Vector3.down * 1.4f).normalized;
                if (Physics.Raycast(point, nv, out var hh, 4f, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                    fx.PlaceDecal(hh.point, hh.normal, Random.Range(0.45f, 1f) * size, null,
                        Random.Range(TileScribble, TileBlob + 1), BloodDecal);
            }
            // The pool runs on the singleton, so it keeps going whatever happens to the caller.
            fx.StartCoroutine(fx.Pool(point, size));
        }

        // the little dark pool that spreads out under the body over a few seconds
        IEnumerator Pool(Vector3 near, float size)
        {
            yield return new WaitForSeconds(Random.Range(0.7f, 1.1f));
            // The ray starts 0.3 above the point so a point resting on the floor still finds it.
            if (!Physics.Raycast(near + Vector3.up * 0.3f, Vector3.down, out var hit, 3f, Layers.WorldMask,
                    QueryTriggerInteraction.Ignore))
                yield break;
            // Normals with y below 0.7, steeper than about 45 degrees, don't count as floor, so no
            // pool forms on walls or steep slopes.
            if (hit.normal.y < 0.7f) yield break;

            // Lifted 0.002 on top of PlaceDecal's own 0.006 offset.
            var d = PlaceDecal(hit.point + Vector3.up * 0.002f, hit.normal, 0.2f, null, Random.Range(TileScribble, TileBlob + 1),
                BloodDecal);
            // The position is stored so the loop can tell if the pool hands this decal to another
            // stain.
            var at = d.position;
            // The target is 1 to 1.45 times size, with size floored at 0.8. A size of 0.5
            // therefore gives 0.8 to 1.16.
            float target = Random.Range(1f, 1.45f) * Mathf.Max(0.8f, size);
            float t = 0;
            while (t < 1f)
            {
                if (d == null || (d.position - at).sqrMagnitude > 1e-4f) yield break; // decal was reused
                // t reaches 1 after 3.2 s. Only x and y are scaled, because the quad is flat and z
                // keeps the world-size depth.
                t += Time.deltaTime / 3.2f;
                float s = Mathf.Lerp(0.2f, target, Ease.OutCubic(t));
                d.localScale = new Vector3(s, s, 1f);
                yield return null;
            }
        }

        // ---------------------------------------------------------------
        public static void PopHead(Mannequin m, Vector3 dir, float power = 1f)
        {
            // Does nothing without a mannequin that has a head.
            if (m == null || m.head == null) return;
            var fx = I;
            var head = m.head;
            // The burst point is a fixed offset in head space, so it follows the head's pose and
            // scale.
            var at = head.TransformPoint(new Vector3(0f, 0.11f, 0.01f));

            // hide every renderer on the head, remembering its ink for the gibs
            var renderers = head.GetComponentsInChildren<Renderer>();
            Material ink = null;
            foreach (var r in renderers)
            {
                // The first material found on any head renderer colours most of the gibs. The
                // enemy ink asset is the fallback when none has one.
                if (ink == null && r.sharedMaterials.Length > 0) ink = r.sharedMaterials[0];
                r.enabled = false;
            }
            if (ink == null) ink = GraphiteAssets.I.enemyInk;

            // The gib and stump meshes are built on the first head pop only.
            EnsureGoreMeshes();
            // too few and it reads as confetti off the neck, too many and they stack
            int gibs = Random.Range(9, 14);
            for (int i = 0; i < gibs; i++)
            {
                var g = new GameObject("Gib");
                g.layer = 8;
                g.transform.SetPositionAndRotation(at + Random.insideUnitSphere * 0.08f, Random.rotation);
                // The sphere collider's 0.5 radius is in local space, so it shrinks with the gib
                // exactly as the mesh does.
                g.transform.localScale = Vector3.one * Random.Range(0.035f, 0.075f);
                g.AddComponent<MeshFilter>().sharedMesh = _gibMeshes[Random.Range(0, _gibMeshes.Length)];
                var mr = g.AddComponent<MeshRenderer>();
                // Gibs 0, 3, 6, 9 and 12 use flesh, and the rest use the head's material.
                mr.sharedMaterial = (i % 3 == 0) ? Flesh : ink;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                var sc = g.AddComponent<SphereCollider>();
                sc.radius = 0.5f;
                var rb = g.AddComponent<Rigidbody>();
                rb.mass = 0.15f;
                rb.linearDamping = 0.4f;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
                // Velocity mixes a push along the shot, random scatter and lift, all scaled by
                // power. A power of 2 doubles every part.
                rb.linearVelocity = (dir * Random.Range(2.5f, 8f) + Random.insideUnitSphere * Random.Range(1.5f, 4.5f)
                                     + Vector3.up * Random.Range(1f, 3.5f)) * power;
                rb.angularVelocity = Random.insideUnitSphere * 18f;
                // Each gib gets its own timer of 5 to 8 s before it shrinks and is destroyed.
                fx.StartCoroutine(fx.FadeGib(g.transform, Random.Range(5f, 8f)));
            }

            // blood spray, mostly along the shot
            for (int i = 0; i < 70; i++)
            {
                var v = dir * Random.Range(2f, 9f) * power + Random.insideUnitSphere * 3.2f
                        + Vector3.up * Random.Range(0.5f, 2.5f);
                Emit(fx._ink, at + Random.insideUnitSphere * 0.08f, v, Random.Range(0.025f, 0.12f),
                    Random.Range(0.5f, 1.2f), Shade(BloodSpray));
            }
            for (int i = 0; i < 9; i++)
                Emit(fx._dust, at + Random.insideUnitSphere * 0.12f, dir * Random.Range(0.6f, 2.2f) + Random.insideUnitSphere * 0.6f,
                    Random.Range(0.35f, 0.8f), Random.Range(0.6f, 1.2f), BloodMist);
            for (int i = 0; i < 14; i++)
            {
                // These streaks leave at 12 to 22 units per second, faster and more numerous than
                // on a plain hit.
                var nv = (dir + Random.insideUnitSphere * 0.9f).normalized * Random.Range(12f, 22f);
                Emit(fx._streaks, at, nv, Random.Range(0.02f, 0.04f), Random.Range(0.06f, 0.1f), BloodDeep);
            }

            // more decal drips flying out, a few little pools on whatever you hit
            for (int i = 0; i < 7; i++)
            {
                var nv = (dir + Random.insideUnitSphere * 0.45f + Vector3.down * 0.1f).normalized;
                if (Physics.Raycast(at + dir * 0.2f, nv, out var hh, 9f, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                {
                    // The factor runs from 1.5 at the head to 0.75 at the 9-unit limit, so a wall
                    // 3 units away gets 1.25.
                    float shrink = Mathf.Lerp(1.5f, 0.75f, hh.distance / 9f);
                    fx.PlaceDecal(hh.point, hh.normal, Random.Range(0.6f, 1.4f) * shrink, null,
                        Random.Range(TileScribble, TileBlob + 1), BloodDecal);
                }
            }
            for (int i = 0; i < 3; i++)
            {
                // Down plus part of the shot direction drips stains just ahead of and below the
                // head.
                var nv = (Vector3.down + dir * 0.6f + Random.insideUnitSphere * 0.6f).normalized;
                if (Physics.Raycast(at, nv, out var hh, 4f, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                    fx.PlaceDecal(hh.point, hh.normal, Random.Range(0.4f, 0.9f), null,
                        Random.Range(TileScribble, TileBlob + 1), BloodDecal);
            }

            // the neck still bleeds a little for a while
            var chest = m.chest != null ? m.chest : head.parent;
            if (chest != null)
            {
                // Parented to the chest so it moves with the body. The fixed local offset and flat
                // scale make a thin disc at one point in chest space.
                var stump = new GameObject("Stump");
                stump.transform.SetParent(chest, false);
                stump.transform.localPosition = new Vector3(0f, 0.465f, 0.005f);
                stump.transform.localRotation = Quaternion.identity;
                stump.transform.localScale = new Vector3(0.088f, 0.014f, 0.088f);
                stump.AddComponent<MeshFilter>().sharedMesh = _stumpMesh;
                var smr = stump.AddComponent<MeshRenderer>();
                smr.sharedMaterial = Flesh;
                smr.shadowCastingMode = ShadowCastingMode.Off;
                // Registered with the mannequin alongside its own renderers.
                m.AddRenderer(smr);
                // The spurt checks chest every frame and stops if it is destroyed.
                fx.StartCoroutine(fx.Spurt(chest));
            }

            GameAudio.Play3D("splat", at, 1f, 3f, 40f, 0.12f);
        }

        /// <summary>
        /// For 2.2 s, emits two droplets at most every 0.025 s from a chest-space point along the
        /// chest's up axis. Strength pulses and fades to zero, and one stain is dropped below at
        /// the end.
        /// </summary>
        IEnumerator Spurt(Transform chest)
        {
            float t = 0;
            float next = 0;
            while (t < 2.2f && chest != null)
            {
                t += Time.deltaTime;
                if (t >= next)
                {
                    next = t + 0.025f;
                    // Squared sine with negatives clipped pulses about every 0.7 s and fades
                    // linearly. At t = 0.17, sin(1.53) is about 1 and the fade is about 0.92, so
                    // strength is about 0.92.
                    float strength = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * 9f)), 2f) * (1f - t / 2.2f);
                    // Moments weaker than 0.05 emit nothing, which leaves gaps between pulses.
                    if (strength > 0.05f)
                    {
                        var p = chest.TransformPoint(new Vector3(0f, 0.47f, 0.01f));
                        var up = chest.up;
                        for (int i = 0; i < 2; i++)
                            Emit(_ink, p, (up + Random.insideUnitSphere * 0.35f).normalized * Random.Range(1.5f, 3.6f) * strength,
                                Random.Range(0.02f, 0.05f), Random.Range(0.4f, 0.8f), Shade(BloodSpray));
                    }
                }
                yield return null;
            }
            // The final stain is placed only after the loop ends, and is skipped if the chest is
            // gone.
            if (chest != null && Physics.Raycast(chest.position + Vector3.up * 0.4f, Vector3.down, out var hh, 3f,
                    Layers.WorldMask, QueryTriggerInteraction.Ignore))
                PlaceDecal(hh.point, hh.normal, Random.Range(0.6f, 1f), null, Random.Range(TileScribble, TileBlob + 1), BloodDecal);
        }

        /// <summary>
        /// Waits out the gib's life, shrinks it to zero over 0.5 s, then destroys it. If the gib is
        /// destroyed meanwhile, the coroutine just ends.
        /// </summary>
        IEnumerator FadeGib(Transform g, float life)
        {
            yield return new WaitForSeconds(life);
            if (g == null) yield break;
            var s0 = g.localScale;
            float t = 0;
            while (t < 1f && g != null)
            {
                t += Time.deltaTime / 0.5f;
                g.localScale = s0 * (1f - t);
                yield return null;
            }
            if (g != null) Destroy(g.gameObject);
        }

        /// <summary>
        /// Only the gib array is null-checked, so all three gib meshes and the stump are always
        /// made together in one pass.
        /// </summary>
        static void EnsureGoreMeshes()
        {
            if (_gibMeshes != null) return;
            _gibMeshes = new Mesh[3];
            // a blob, a slab and a little cluster
            var m = new MeshBuilder();
            m.Sphere(Vector3.zero, new Vector3(0.5f, 0.35f, 0.42f), Quaternion.Euler(10, 20, 0), 6, 4);
            _gibMeshes[0] = m.ToMesh("Gib0");

            m = new MeshBuilder();
            m.Box(Vector3.zero, new Vector3(0.8f, 0.3f, 0.55f), Quaternion.Euler(0, 0, 12), 0.05f);
            _gibMeshes[1] = m.ToMesh("Gib1");

            m = new MeshBuilder();
            m.Sphere(Vector3.zero, new Vector3(0.45f, 0.45f, 0.3f), Quaternion.identity, 5, 3);
            m.Sphere(new Vector3(0.25f, 0.1f, 0f), new Vector3(0.25f, 0.2f, 0.2f), Quaternion.identity, 5, 3);
            _gibMeshes[2] = m.ToMesh("Gib2");

            // neck stump: a short disc of flesh over the socket
            m = new MeshBuilder();
            m.Cylinder(new Vector3(0f, -1f, 0f), new Vector3(0f, 1f, 0f), 1f, 0.92f, 14, true);
            _stumpMesh = m.ToMesh("Stump");
        }

        /// <summary>
        /// Creates a host object with this component when none exists. AddComponent runs Awake at
        /// once, and Awake registers the instance and builds the systems.
        /// </summary>
        static SketchFX I
        {
            get
            {
                if (_instance == null)
                    _instance = new GameObject("SketchFX").AddComponent<SketchFX>();
                return _instance;
            }
        }

        void Awake()
        {
            // A duplicate removes its whole GameObject and skips setup, so the first instance's
            // systems stay in use.
            if (_instance != null && _instance != this) { Destroy(gameObject); return; }
            _instance = this;
            // Arguments are name, tile, gravity modifier, stretched, drag and grow. Negative
            // gravity lets dust, smoke and graphite drift upward while they swell and spin.
            _debris = MakeSystem("Debris", TileBlob, 1.6f, false, 0.4f);
            _dust = MakeSystem("Dust", TileScribble, -0.03f, false, 2.5f, true);
            _ink = MakeSystem("Ink", TileBlob, 1.2f, false, 0.3f);
            _streaks = MakeSystem("Streaks", TileDash, 0f, true, 0f);
            _smoke = MakeSystem("Smoke", TileScribble, -0.05f, false, 3f, true);
            _crumbs = MakeSystem("Crumbs", TileBlob, 0.9f, false, 0.8f);
            _graphite = MakeSystem("Graphite", TileScribble, -0.1f, false, 1.5f, true);
            // The decal meshes must exist before any PlaceDecal call, because it indexes them by
            // tile.
            _decalMeshes = new Mesh[4];
            for (int i = 0; i < 4; i++) _decalMeshes[i] = QuadMesh(i);

            // dark and light variants of the burst, picked per shot so muzzle
            // flashes don't all stack into one shape
            _flashInk = new Mesh[4];
            _flashPaper = new Mesh[4];
            for (int i = 0; i < 4; i++)
            {
                _flashInk[i] = WeaponModels.StarMesh(900 + i * 17, 0.12f, true);
                _flashPaper[i] = WeaponModels.StarMesh(900 + i * 17, 0.12f, false);
            }
        }
        void OnDestroy() { if (_instance == this) _instance = null; }

        // ---------------------------------------------------------------
        ParticleSystem MakeSystem(string name, int tile, float gravity, bool stretched, float drag, bool grow = false)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared first, because some main-module settings such as duration can
            // only be changed while the system is not playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.duration = 1f;
            // World space leaves emitted particles where they spawned, even though the system sits
            // under this object.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Caps each system at 2000 live particles.
            main.maxParticles = 2000;
            main.startSpeed = 0f;
            main.startLifetime = 1f;
            main.startSize = 0.1f;
            main.gravityModifier = gravity;

            var em = ps.emission;
            em.rateOverTime = 0f;

            var shape = ps.shape;
            shape.enabled = false;

            var cols = ps.colorOverLifetime;
            cols.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.55f), new GradientAlphaKey(0f, 1f) });
            cols.color = grad;

            if (grow)
            {
                var size = ps.sizeOverLifetime;
                size.enabled = true;
                // Size runs from 0.45 to 1.4 times the start size over each particle's life.
                size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.45f, 1f, 1.4f));
                var rot = ps.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-1.2f, 1.2f);
            }
            // Drag works through the limit-velocity module. The 100 limit is well above any speed
            // this class emits, so only the drag has an effect.
            if (drag > 0f)
            {
                var lim = ps.limitVelocityOverLifetime;
                lim.enabled = true;
                lim.limit = 100f;
                lim.drag = drag;
                lim.multiplyDragByParticleSize = false;
            }

            var tex = ps.textureSheetAnimation;
            tex.enabled = true;
            tex.numTilesX = 2;
            tex.numTilesY = 2;
            tex.animation = ParticleSystemAnimationType.WholeSheet;
            // A constant frame pins each system to one tile. (tile + 0.5) / 4 lands in the middle
            // of that tile's range, so TileSplat gives 0.625, inside 0.5 to 0.75.
            tex.frameOverTime = new ParticleSystem.MinMaxCurve((tile + 0.5f) / 4f);
            tex.cycleCount = 1;

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = GraphiteAssets.I.particles;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            if (stretched)
            {
                r.renderMode = ParticleSystemRenderMode.Stretch;
                // Stretched length grows with speed, so the fastest streaks draw the longest
                // dashes.
                r.velocityScale = 0.035f;
                r.lengthScale = 1.5f;
            }
            else
            {
                r.renderMode = ParticleSystemRenderMode.Billboard;
            }
            // Playing with a zero rate leaves the system idle but ready for Emit.
            ps.Play();
            return ps;
        }

        /// <summary>Quad mesh with UVs for one tile of the 2x2 sheet.</summary>
        static Mesh QuadMesh(int tile)
        {
            // Tile 3, for example, gives column 1 and row 1, so its UVs span 0.5 to 1 on both
            // axes.
            int tx = tile % 2, ty = tile / 2;
            float u = tx * 0.5f, v = ty * 0.5f;
            var m = new Mesh { name = "Decal" + tile };
            m.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
                new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0)
            };
            m.uv = new[] { new Vector2(u, v), new Vector2(u + 0.5f, v), new Vector2(u + 0.5f, v + 0.5f), new Vector2(u, v + 0.5f) };
            // Normals face -Z, the side that PlaceDecal's LookRotation turns outward along the
            // surface normal.
            m.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            var white = new Color32(255, 255, 255, 255);
            m.colors32 = new[] { white, white, white, white };
            // The winding makes the quad front-facing when seen from -Z.
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Emits exactly one particle with its own position, velocity, size, life, colour and
        /// random spin. Turning off applyShapeToPosition keeps the exact position given.
        /// </summary>
        static void Emit(ParticleSystem ps, Vector3 pos, Vector3 vel, float size, float life, Color color)
        {
            var p = new ParticleSystem.EmitParams
            {
                position = pos,
                velocity = vel,
                startSize = size,
                startLifetime = life,
                startColor = color,
                rotation = Random.Range(0f, 360f),
                applyShapeToPosition = false
            };
            ps.Emit(p, 1);
        }

        void Update()
        {
            float dt = Time.deltaTime;

            // The light is only touched while lit, and is switched off once it has faded.
            if (_boomLight != null && _boomLight.enabled)
            {
                _boomIntensity = Mathf.MoveTowards(_boomIntensity, 0f, dt * 60f);
                _boomLight.intensity = _boomIntensity;
                if (_boomIntensity <= 0.01f) _boomLight.enabled = false;
            }

            for (int i = 0; i < _tracers.Count; i++)
            {
                var t = _tracers[i];
                if (!t.active) continue;
                // The head moves along the line at the tracer's speed, and the tail trails it by
                // length.
                t.head += t.speed * dt;
                float tail = t.head - t.length;
                // Once the tail passes the end, the slot is freed for the next Tracer call.
                if (tail >= t.dist)
                {
                    t.active = false;
                    t.lr.enabled = false;
                    continue;
                }
                // Head and tail are clamped into the line. The tail never starts within 1.2 of the
                // origin, or within half the line if that is shorter, so a 2-unit line keeps its
                // first unit clear.
                float headD = Mathf.Min(t.head, t.dist);
                // not drawn hugging the muzzle either
                float tailD = Mathf.Clamp(tail, Mathf.Min(1.2f, t.dist * 0.5f), t.dist);
                if (headD <= tailD) { t.lr.enabled = false; continue; }
                t.lr.enabled = true;
                t.lr.SetPosition(0, t.from + t.dir * tailD);
                t.lr.SetPosition(1, t.from + t.dir * headD);
                // fade as the tail reaches the wall so it doesn't snap off
                float fade = 1f - Mathf.Clamp01((t.head - t.dist) / t.length);
                var col = new Color(1, 1, 1, fade);
                t.lr.startColor = col;
                t.lr.endColor = col;
            }

            for (int i = 0; i < _flashes.Count; i++)
            {
                var f = _flashes[i];
                // A flash is hidden on the first frame at or after its hideAt time.
                if (f.root.gameObject.activeSelf && Time.time >= f.hideAt) f.root.gameObject.SetActive(false);
            }
        }

        // ---------------------------------------------------------------
        // Public API

        /// <summary>Run one throwaway set of effects off camera so the ink sprite and
        /// particle shaders get their first variant compile away from whoever is
        /// looking. Cheap to call; it does nothing once warm.</summary>
        public static void Prewarm()
        {
            var fx = I;
            // Only one warm-up starts, because the flag is set as soon as the coroutine begins.
            if (!_shadersWarmed) fx.StartCoroutine(fx.WarmShaders());
        }

        IEnumerator WarmShaders()
        {
            // Set before the first yield, so another Prewarm in the same frame won't start a
            // second run.
            _shadersWarmed = true;
            // a frame out, so this doesn't land in the startup stutter
            yield return null;
            var main = Camera.main;
            if (main == null)
            {
                // With no main camera to copy, the flag is cleared so a later Prewarm can try
                // again.
                _shadersWarmed = false;
                yield break;
            }
            // far off in a corner rather than near the player
            var origin = new Vector3(0f, -900f, 0f);
            var at = origin + Vector3.forward * 2.5f;
            // tiny view in that corner so the instances actually go to screen and compile
            var warmCam = new GameObject("ShaderWarmCam");
            var cam = warmCam.AddComponent<Camera>();
            // Copies the main camera's settings, renders into a 1% corner rect, and draws just
            // before the main camera.
            cam.CopyFrom(main);
            cam.rect = new Rect(0, 0, 0.01f, 0.01f);
            cam.depth = main.depth - 1;
            cam.transform.SetPositionAndRotation(origin, Quaternion.identity);
            warmCam.AddComponent<UniversalAdditionalCameraData>().renderShadows = true;

            // Three particles from every system, then a tracer, a flash, two decals and one casing
            // of each kind, all at the warm-up spot 900 units below the origin.
            foreach (var ps in new[] { _debris, _dust, _ink, _streaks, _smoke, _crumbs, _graphite })
                for (int i = 0; i < 3; i++)
                    Emit(ps, at + Random.insideUnitSphere * 0.4f, Vector3.zero, 0.25f, 1.2f,
                        new Color(0.3f, 0.3f, 0.3f, 0.8f));
            Tracer(origin + Vector3.forward * 0.2f, origin + Vector3.forward * 30f + Vector3.up * 0.3f);
            WorldFlash(at, Vector3.back, 1f);
            // Tiles 2 and 1 with the default decal material; no gore material is used here.
            PlaceDecal(at + Vector3.forward * 0.5f, Vector3.back, 0.6f, null, 2);
            PlaceDecal(at + Vector3.forward * 0.5f + Vector3.right * 0.4f, Vector3.back, 0.4f, null, 1);
            // These go through the shared casing pool and so take up some of its 40 slots.
            foreach (CasingKind kind in System.Enum.GetValues(typeof(CasingKind)))
                DropCasing(at + Random.insideUnitSphere * 0.3f, Quaternion.identity, Vector3.zero, kind);

            // weapon meshes and materials, so the first shot doesn't pay for them
            var a = GraphiteAssets.I;
            var parent = new GameObject("WarmStuff");
            parent.transform.position = at;
            var mats = new[] { a.weaponMetal, a.weaponPolymer, a.weaponDark, a.weaponWood };
            void Spawn(Mesh mesh, Material[] m, Vector3 offset)
            {
                var g = new GameObject("w");
                g.transform.SetParent(parent.transform, false);
                g.transform.localPosition = offset;
                g.AddComponent<MeshFilter>().sharedMesh = mesh;
                g.AddComponent<MeshRenderer>().sharedMaterials = m;
            }
            Spawn(KnifeModels.GrenadeMesh(), mats, new Vector3(-0.4f, 0, 0));
            Spawn(WeaponModels.CasingMesh(CasingKind.Shell), new[] { a.brass, a.weaponDark }, new Vector3(0.4f, 0, 0));
            Spawn(WeaponModels.StarMesh(5, 0.2f, true), new[] { a.flashInk }, new Vector3(0, 0.4f, 0));
            Spawn(WeaponModels.StarMesh(5, 0.2f, false), new[] { a.flashPaper }, new Vector3(0, 0.4f, -0.01f));

            // an enemy too, built off down here and warmed the same way as the rest
            var warmEnemy = new GameObject("WarmMannequin");
            warmEnemy.transform.position = at + Vector3.forward * 1.5f + Vector3.down * 0.9f;
            warmEnemy.transform.rotation = Quaternion.Euler(0, 180, 0);
            var m = Mannequin.Build(warmEnemy, false, a.enemyInk, a.enemyEyes, a.weaponDark);
            // Colliders are turned off so the warm-up body can't be hit or block physics.
            foreach (var c in warmEnemy.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            m.CollectParts();
            // partly erased so the erase path gets drawn as well
            m.SetErase(0.4f);
            // Uses the real shared light, which is switched off again at the end.
            BoomLight(at, 3f);

            // a few frames with all of them in view before cleaning up
            yield return null;
            yield return null;
            m.SetErase(0f);
            yield return null;
            // Camera, props and mannequin are destroyed after three frames. Particles, tracer,
            // flash, decals and casings stay in their pools and expire or get reused as usual.
            foreach (var go in new GameObject[] { parent, warmEnemy, warmCam })
                if (go != null) Destroy(go);
            // Switches the light off at once instead of letting Update fade it.
            if (_boomLight != null) { _boomIntensity = 0f; _boomLight.enabled = false; }
        }

        /// <summary>
        /// Reuses the first inactive tracer, else adds a new one up to 64, else takes slot 0. Lines
        /// shorter than 0.5 are not drawn.
        /// </summary>
        public static void Tracer(Vector3 from, Vector3 to, float widthScale = 1f)
        {
            var fx = I;
            TracerFx t = null;
            for (int i = 0; i < fx._tracers.Count; i++)
                if (!fx._tracers[i].active) { t = fx._tracers[i]; break; }
            if (t == null)
            {
                if (fx._tracers.Count >= 64) t = fx._tracers[0]; // steal the oldest
                else
                {
                    var go = new GameObject("Tracer");
                    go.transform.SetParent(fx.transform, false);
                    var lr = go.AddComponent<LineRenderer>();
                    lr.sharedMaterial = GraphiteAssets.I.tracer;
                    lr.positionCount = 2;
                    lr.useWorldSpace = true;
                    lr.shadowCastingMode = ShadowCastingMode.Off;
                    lr.receiveShadows = false;
                    lr.numCapVertices = 0;
                    lr.alignment = LineAlignment.View;
                    lr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.25f), new Keyframe(1f, 1f));
                    t = new TracerFx { lr = lr };
                    fx._tracers.Add(t);
                }
            }
            var delta = to - from;
            t.from = from;
            t.to = to;
            t.dist = delta.magnitude;
            // Short lines stop here, before the slot is marked active.
            if (t.dist < 0.5f) return;
            t.dir = delta / t.dist;
            // long and slow, so the pellet of ink is actually watchable in flight
            t.speed = 330f;
            // The trail is at most 9 long, so a 6-unit shot has a 6-unit trail.
            t.length = Mathf.Min(9f, t.dist);
            // already part way down its own line by the time it draws
            t.head = Mathf.Min(3.5f, t.dist);
            // The width curve goes from 0.25 at the tail to 1 at the head, times 0.011 and
            // widthScale.
            t.lr.widthMultiplier = 0.011f * widthScale;
            t.active = true;
            t.lr.enabled = true;
            t.lr.SetPosition(0, from);
            t.lr.SetPosition(1, from + t.dir * t.head);
        }

        /// <summary>
        /// Per-tracer state: the line renderer, its endpoints, direction, progress and speed.
        /// active marks the slot as in use.
        /// </summary>
        class TracerFx
        {
            public LineRenderer lr;
            public Vector3 from, to, dir;
            public float dist, head, speed, length, width;
            public bool active;
        }

        /// <summary>
        /// Bullet impact: debris kicked along the normal and the reflected shot, a little dust,
        /// fast streaks, a small scuff decal and a sound.
        /// </summary>
        public static void Impact(Vector3 point, Vector3 normal, Vector3 dir, Collider hit)
        {
            var fx = I;
            var reflect = Vector3.Reflect(dir, normal);
            for (int i = 0; i < 8; i++)
            {
                var v = normal * Random.Range(1.5f, 3.5f) + Random.insideUnitSphere * 2.2f + reflect * 1.2f;
                Emit(fx._debris, point + normal * 0.02f, v, Random.Range(0.012f, 0.035f), Random.Range(0.4f, 0.9f), new Color(0.12f, 0.12f, 0.12f, 1f));
            }
            for (int i = 0; i < 2; i++)
            {
                var v = normal * Random.Range(0.25f, 0.6f) + Random.insideUnitSphere * 0.2f;
                Emit(fx._dust, point + normal * 0.05f, v, Random.Range(0.18f, 0.3f), Random.Range(0.7f, 1.2f), new Color(0.45f, 0.45f, 0.45f, 0.6f));
            }
            for (int i = 0; i < 5; i++)
            {
                var v = (normal + Random.insideUnitSphere * 0.9f).normalized * Random.Range(9f, 16f);
                Emit(fx._streaks, point + normal * 0.02f, v, Random.Range(0.012f, 0.02f), Random.Range(0.05f, 0.09f), new Color(0.08f, 0.08f, 0.08f, 1f));
            }
            // a scuff mark on whatever was hit
            fx.PlaceDecal(point, normal, Random.Range(0.07f, 0.13f), hit != null ? hit.transform : null,
                Random.Range(0, 2) == 0 ? TileSplat : TileDash);
            GameAudio.Play3D("step", point, 0.45f, 1.5f, 30f, 0.15f);
        }

        /// <summary>Ink spray on a hit; blood instead when gore is on.</summary>
        public static void InkHit(Vector3 point, Vector3 normal, Vector3 dir, bool kill)
        {
            if (GoreOn) { BloodHit(point, normal, dir, kill); return; }

            var fx = I;
            // A kill throws 26 bits instead of 12 and allows larger ones.
            int n = kill ? 26 : 12;
            var bitCol = new Color(0.03f, 0.03f, 0.03f, 1f);
            for (int i = 0; i < n; i++)
            {
                var v = dir * Random.Range(1.5f, 4.5f) + normal * Random.Range(0.5f, 2f)
                        + Random.insideUnitSphere * 2.2f + Vector3.up * 0.8f;
                Emit(fx._ink, point, v, Random.Range(0.025f, kill ? 0.1f : 0.07f), Random.Range(0.35f, 0.9f), bitCol);
            }
            for (int i = 0; i < 4; i++)
            {
                // These streaks fly back along the shot's line, against the direction of travel.
                var v = (-dir + Random.insideUnitSphere * 1.1f).normalized * Random.Range(10f, 18f);
                Emit(fx._streaks, point, v, 0.018f, 0.06f, new Color(0.02f, 0.02f, 0.02f, 1f));
            }
            // One stain from a ray past the hit, angled slightly down, within 3.5 units.
            if (Physics.Raycast(point + dir * 0.1f, (dir + Vector3.down * 0.35f).normalized, out var hit, 3.5f,
                    Layers.WorldMask, QueryTriggerInteraction.Ignore))
                fx.PlaceDecal(hit.point, hit.normal, Random.Range(0.3f, kill ? 0.8f : 0.5f), null,
                    Random.Range(TileScribble, TileBlob + 1));
        }

        public static void Explosion(Vector3 pos, float radius)
        {
            var fx = I;
            var cam = Camera.main;
            // Flashes face the main camera when there is one, and face straight up otherwise.
            var towards = cam != null ? (cam.transform.position - pos).normalized : Vector3.up;
            // Two flashes at different heights, offsets and scales, so the burst doesn't read as
            // one flat star.
            WorldFlash(pos + Vector3.up * 0.5f, towards, 8f);
            WorldFlash(pos + Vector3.up * 0.9f + Random.insideUnitSphere * 0.3f, towards, 5f);

            for (int i = 0; i < 70; i++)
            {
                var v = (Random.insideUnitSphere + Vector3.up * 0.9f).normalized * Random.Range(4f, 15f);
                Emit(fx._debris, pos + Vector3.up * 0.2f, v, Random.Range(0.02f, 0.07f), Random.Range(0.7f, 1.6f), new Color(0.08f, 0.08f, 0.08f, 1f));
            }
            for (int i = 0; i < 26; i++)
            {
                var v = Random.onUnitSphere;
                // Keeps streaks in the upper half and flattens their climb, so the spray fans out
                // low and wide.
                v.y = Mathf.Abs(v.y) * 0.6f;
                Emit(fx._streaks, pos + Vector3.up * 0.3f, v.normalized * Random.Range(18f, 34f), Random.Range(0.05f, 0.1f), Random.Range(0.12f, 0.22f), new Color(0.05f, 0.05f, 0.05f, 1f));
            }
            for (int i = 0; i < 16; i++)
            {
                var v = Random.insideUnitSphere * 1.6f + Vector3.up * Random.Range(1f, 3.2f);
                Emit(fx._smoke, pos + Random.insideUnitSphere * radius * 0.15f + Vector3.up * 0.5f, v, Random.Range(1.2f, 2.6f), Random.Range(2.2f, 4.5f), new Color(0.3f, 0.3f, 0.3f, 0.75f));
            }
            for (int i = 0; i < 18; i++)
            {
                // Dust rolls out mostly sideways along the ground.
                var v = new Vector3(Random.Range(-1f, 1f), 0.2f, Random.Range(-1f, 1f)).normalized * Random.Range(2f, 5f);
                Emit(fx._dust, pos + Vector3.up * 0.2f, v, Random.Range(0.6f, 1.4f), Random.Range(1.2f, 2.4f), new Color(0.45f, 0.45f, 0.45f, 0.6f));
            }
            for (int i = 0; i < 10; i++)
            {
                Emit(fx._graphite, pos + Vector3.up * Random.Range(0.4f, 1.6f), Random.insideUnitSphere * 1.5f + Vector3.up,
                    Random.Range(0.6f, 1.2f), Random.Range(1.4f, 2.6f), new Color(0.12f, 0.12f, 0.12f, 0.8f));
            }
            if (Physics.Raycast(pos + Vector3.up * 0.4f, Vector3.down, out var hit, 2f, Layers.WorldMask, QueryTriggerInteraction.Ignore))
            {
                // Scorch marks scale with radius. A radius of 4 gives a 2-unit splat and a
                // 1.28-unit blob.
                fx.PlaceDecal(hit.point, hit.normal, radius * 0.5f, null, TileSplat);
                fx.PlaceDecal(hit.point + Random.insideUnitSphere * 0.4f, hit.normal, radius * 0.32f, null, TileBlob);
            }

            fx.BoomLight(pos + Vector3.up * 0.8f, radius);
        }

        // one short punch of light that fades out quickly in Update
        void BoomLight(Vector3 pos, float radius)
        {
            if (_boomLight == null)
            {
                var go = new GameObject("BoomLight");
                go.transform.SetParent(transform, false);
                _boomLight = go.AddComponent<Light>();
                _boomLight.type = LightType.Point;
                _boomLight.shadows = LightShadows.None;
                _boomLight.color = Color.white;
            }
            _boomLight.transform.position = pos;
            // range scales with the blast
            _boomLight.range = radius * 3f;
            _boomIntensity = 16f;
            _boomLight.intensity = _boomIntensity;
            _boomLight.enabled = true;
        }

        /// <summary>Burst of ink where a body goes down.</summary>
        public static void InkBurst(Vector3 point, float size)
        {
            if (GoreOn) { BloodBurst(point, size); return; }

            var fx = I;
            // Same pattern as BloodBurst without mist or pool: 40 dark particles and up to three
            // downward stains, all scaled by size.
            for (int i = 0; i < 40; i++)
            {
                var v = Random.insideUnitSphere * 4.5f * size + Vector3.up * 2.5f;
                Emit(fx._ink, point + Random.insideUnitSphere * 0.1f, v, Random.Range(0.03f, 0.12f) * size, Random.Range(0.5f, 1.1f), new Color(0.03f, 0.03f, 0.03f, 1f));
            }
            for (int i = 0; i < 3; i++)
            {
                var nv = (Random.insideUnitSphere + Vector3.down * 1.5f).normalized;
                if (Physics.Raycast(point, nv, out var hit, 4f, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                    fx.PlaceDecal(hit.point, hit.normal, Random.Range(0.4f, 0.9f) * size, null, Random.Range(TileScribble, TileBlob + 1));
            }
        }

        public static void MuzzleSmoke(Vector3 point, Vector3 forward, int count)
        {
            var fx = I;
            for (int i = 0; i < count; i++)
            {
                // Pale smoke drifts forward and slightly up from just ahead of the point.
                var v = forward * Random.Range(0.4f, 1.2f) + Vector3.up * 0.35f + Random.insideUnitSphere * 0.2f;
                Emit(fx._smoke, point + forward * 0.04f, v, Random.Range(0.05f, 0.09f), Random.Range(0.5f, 0.9f), new Color(0.55f, 0.55f, 0.55f, 0.5f));
            }
        }

        /// <summary>Paper flecks off where the ink just went.</summary>
        public static void EraseCrumbs(Vector3 center, float radius, int count)
        {
            var fx = I;
            for (int i = 0; i < count; i++)
            {
                var pos = center + Random.insideUnitSphere * radius;
                Emit(fx._crumbs, pos, Random.insideUnitSphere * 0.8f + Vector3.up * 0.6f, Random.Range(0.015f, 0.04f),
                    Random.Range(0.6f, 1.3f), new Color(0.78f, 0.78f, 0.76f, 1f));
            }
            // a dry dust puff behind the crumbs
            for (int i = 0; i < count / 6; i++)
            {
                var pos = center + Random.insideUnitSphere * radius;
                Emit(fx._dust, pos, Vector3.up * 0.3f, Random.Range(0.2f, 0.35f), Random.Range(0.8f, 1.4f), new Color(0.6f, 0.6f, 0.6f, 0.45f));
            }
        }

        /// <summary>Graphite dust drifting off a body as it is sketched in.</summary>
        public static void SketchIn(Vector3 center, float height)
        {
            var fx = I;
            for (int i = 0; i < 26; i++)
            {
                // Spread over a 0.8 by 0.8 footprint, from center up to the given height.
                var pos = center + new Vector3(Random.Range(-0.4f, 0.4f), Random.Range(0f, height), Random.Range(-0.4f, 0.4f));
                Emit(fx._graphite, pos, Random.insideUnitSphere * 0.4f, Random.Range(0.15f, 0.3f), Random.Range(0.6f, 1.2f),
                    new Color(0.25f, 0.25f, 0.25f, 0.55f));
            }
        }

        /// <summary>A flash burst in the world, not stuck to the camera: an ink and a
        /// paper star mesh facing the given direction, shown for a moment. Pooled.</summary>
        public static void WorldFlash(Vector3 position, Vector3 towards, float scale)
        {
            var fx = I;
            FlashFx f;
            // The first ten calls each build a new flash. After that they are recycled in order,
            // so the eleventh reuses the first.
            if (fx._flashes.Count < 10)
            {
                var go = new GameObject("WorldFlash").transform;
                go.SetParent(fx.transform, false);
                var a = GraphiteAssets.I;
                f = new FlashFx { root = go };
                var inkObj = new GameObject("Ink");
                inkObj.transform.SetParent(go, false);
                f.ink = inkObj.AddComponent<MeshFilter>();
                var irn = inkObj.AddComponent<MeshRenderer>();
                irn.sharedMaterial = a.flashInk;
                irn.shadowCastingMode = ShadowCastingMode.Off;
                var paperObj = new GameObject("Paper");
                paperObj.transform.SetParent(go, false);
                // Offset 0.01 along local -Z, which is the side turned toward the viewer by the
                // rotation below.
                paperObj.transform.localPosition = new Vector3(0f, 0f, -0.01f);
                f.paper = paperObj.AddComponent<MeshFilter>();
                var prn = paperObj.AddComponent<MeshRenderer>();
                prn.sharedMaterial = a.flashPaper;
                prn.shadowCastingMode = ShadowCastingMode.Off;
                fx._flashes.Add(f);
            }
            else
            {
                f = fx._flashes[fx._flashNext];
                fx._flashNext = (fx._flashNext + 1) % fx._flashes.Count;
            }

            int v = Random.Range(0, fx._flashInk.Length);
            f.ink.sharedMesh = fx._flashInk[v];
            f.paper.sharedMesh = fx._flashPaper[v];
            f.root.position = position;
            // Looking along -towards turns local -Z toward the viewer, and a random roll varies
            // the outline.
            f.root.rotation = Quaternion.LookRotation(-towards) * Quaternion.Euler(0, 0, Random.Range(0f, 360f));
            f.root.localScale = Vector3.one * scale * Random.Range(0.8f, 1.2f);
            f.root.gameObject.SetActive(true);
            // Shown for 0.06 s. Update hides it, and it stays in the pool.
            f.hideAt = Time.time + 0.06f;
        }

        class FlashFx { public Transform root; public MeshFilter ink, paper; public float hideAt; }

        /// <summary>Drop a spent cartridge from the gun's ejection port.</summary>
        public static void EjectCasing(Vector3 position, Quaternion rotation, Vector3 direction, Vector3 inherit, bool shell)
        {
            // true selects a shell casing and false a rifle casing.
            EjectCasing(position, rotation, direction, inherit, shell ? CasingKind.Shell : CasingKind.Rifle);
        }

        public static void EjectCasing(Vector3 position, Quaternion rotation, Vector3 direction, Vector3 inherit, CasingKind kind)
        {
            var fx = I;
            Casing c;
            // Up to 40 casings shared with DropCasing. Once full, slots are relaunched in order.
            int cap = 40;
            if (fx._casings.Count < cap)
            {
                c = Casing.Create(fx.transform);
                fx._casings.Add(c);
            }
            else
            {
                c = fx._casings[fx._casingNext];
                fx._casingNext = (fx._casingNext + 1) % cap;
            }
            // Ejection speed is 1.8 to 2.8 along direction plus 0.6 to 1.2 upward, on top of the
            // inherited gun velocity.
            var velocity = direction * Random.Range(1.8f, 2.8f) + Vector3.up * Random.Range(0.6f, 1.2f) + inherit;
            // The casing is turned 90 degrees about X relative to the given rotation before
            // launch.
            c.Launch(position, rotation * Quaternion.Euler(90f, 0f, 0f), velocity, kind);
        }

        /// <summary>Launch a casing with exactly the given rotation and velocity,
        /// no ejection kick added.</summary>
        public static void DropCasing(Vector3 position, Quaternion rotation, Vector3 velocity, CasingKind kind)
        {
            var fx = I;
            Casing c;
            if (fx._casings.Count < 40)
            {
                c = Casing.Create(fx.transform);
                fx._casings.Add(c);
            }
            else
            {
                c = fx._casings[fx._casingNext];
                fx._casingNext = (fx._casingNext + 1) % 40;
            }
            c.Launch(position, rotation, velocity, kind);
        }

        /// <summary>Release a detached magazine as a physics prop.</summary>
        public static void DropMagazine(Vector3 position, Quaternion rotation, Mesh mesh, Vector3 velocity)
        {
            // Not pooled: each magazine is its own object and is destroyed after 12 s.
            var go = new GameObject("DroppedMag");
            go.layer = 8;
            go.transform.SetPositionAndRotation(position, rotation);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            var a = GraphiteAssets.I;
            mr.sharedMaterials = new[] { a.weaponMetal, a.weaponPolymer, a.weaponDark, a.weaponWood };
            var col = go.AddComponent<BoxCollider>();
            // The box matches the mesh's local bounds, so an off-centre mesh still collides where
            // it is drawn.
            col.center = mesh.bounds.center;
            col.size = mesh.bounds.size;
            var rb = go.AddComponent<Rigidbody>();
            rb.mass = 0.4f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.linearVelocity = velocity;
            rb.angularVelocity = Random.insideUnitSphere * 6f;
            Destroy(go, 12f);
        }

        /// <summary>
        /// Places one decal quad on a surface and returns its transform. The pool grows to 150 with
        /// gore on or 90 without, then recycles in order.
        /// </summary>
        Transform PlaceDecal(Vector3 point, Vector3 normal, float size, Transform parent, int tile, Material material = null)
        {
            Transform NewDecal()
            {
                var go = new GameObject("Decal");
                go.AddComponent<MeshFilter>();
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = GraphiteAssets.I.decal;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                return go.transform;
            }

            Transform t;
            int cap = GoreOn ? 150 : 90;
            if (_decals.Count < cap)
            {
                t = NewDecal();
                _decals.Add(t);
            }
            else
            {
                // Keeps the cursor inside the list. The list never shrinks, so turning gore off
                // just keeps recycling every entry made so far.
                _decalNext %= _decals.Count;
                // A slot whose decal was destroyed, for example along with a moving parent, is
                // rebuilt in place.
                if (_decals[_decalNext] == null) _decals[_decalNext] = NewDecal();
                t = _decals[_decalNext];
                _decalNext = (_decalNext + 1) % _decals.Count;
            }
            t.GetComponent<MeshFilter>().sharedMesh = _decalMeshes[tile];
            t.GetComponent<MeshRenderer>().sharedMaterial = material != null ? material : GraphiteAssets.I.decal;
            // only follow surfaces that can move; everything else stays under us
            t.SetParent(parent != null && parent.GetComponentInParent<Rigidbody>() != null ? parent : transform, true);
            // Lifted 0.006 off the surface so it doesn't fight the surface for depth.
            t.position = point + normal * 0.006f;
            // The quad's -Z faces out of the surface, and a random roll varies each stain.
            t.rotation = Quaternion.LookRotation(-normal) * Quaternion.Euler(0, 0, Random.Range(0f, 360f));
            // World size, not local scale: a surface under a scaled parent
            // would otherwise change the size of its decals.
            t.localScale = Vector3.one;
            // Under a parent scaled 2, the lossy scale is 2 after the reset, so size 0.5 gets
            // local 0.25 and ends up 0.5 in the world. z is set to a world scale of 1.
            var ls = t.lossyScale;
            t.localScale = new Vector3(size / Mathf.Max(ls.x, 1e-4f), size / Mathf.Max(ls.y, 1e-4f), 1f / Mathf.Max(ls.z, 1e-4f));
            t.gameObject.SetActive(true);
            return t;
        }
    }

    // Vector helpers for the gore placement.
    static class GoreVec
    {
        /// <summary>
        /// Returns v with its y replaced. Vector3 is a struct, so the caller's vector is unchanged.
        /// </summary>
        public static Vector3 WithY(Vector3 v, float y)
        {
            v.y = y;
            return v;
        }
    }
}
