// ════════════════════════════════════════════════════════════════════════════════
//  MANNEQUIN COSMETICS — player / enemy look geometry
//
//  Caches:
//    · pieces      — PieceData, local space
//    · merged      — baked meshes
//    · mats        — one material per palette colour and kind (cloth, skin, gloss)
// ════════════════════════════════════════════════════════════════════════════════
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Graphite.Game;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using HeadShape = Graphite.Game.CharacterLook.HeadShape;

namespace Graphite.AI
{
    public static partial class MannequinCosmetics
    {
        /// <summary>
        /// Returns the material for one triangle channel of a piece. Channel 0 uses the palette
        /// index that the look gives for this tint, and switches to the skin kind only when the
        /// tint is Body. Channels 5 and 6 choose between the two enemy eye materials from the
        /// brightness of the body colour or of the tint colour, taking the first when brightness is
        /// below 0.5. Any channel outside 0–7 falls back to the same material as channel 3.
        /// </summary>
        static Material Resolve(CharacterLook look, CharacterLook.Tint tint, int channel)
        {
            // One lookup serves channels 0, 6 and 7, so all three follow the same tint colour.
            int a = look.Get(tint);
            return channel switch
            {
                0 => Mat(a, tint is CharacterLook.Tint.Body ? 1 : 0),
                1 => Mat(look.accent, 0),
                2 => Mat(look.body, 1),
                3 => Mat(0, 0),
                4 => Mat(4, 0),
                5 => CharacterLook.Brightness(look.body) < 0.5f ? A.enemyEyes : A.enemyEyesDark,
                6 => CharacterLook.Brightness(a) < 0.5f ? A.enemyEyes : A.enemyEyesDark,
                7 => Mat(a, 2),                      // glossy
                _ => Mat(0, 0),
            };
        }

        /// <summary>Cached palette material: kind 0 cloth, 1 skin, 2 gloss.</summary>
        static Material Mat(int colour, int kind)
        {
            // Clamping makes an out-of-range palette index reuse the first or last entry instead
            // of throwing on the array read below.
            colour = Mathf.Clamp(colour, 0, CharacterLook.PaletteCount - 1);
            // Kinds 0–2 fit inside a stride of 4, so each (colour, kind) pair gets its own key.
            // For example, colour 3 with gloss kind 2 gives key 14, and colour 3 with cloth gives
            // 12.
            int key = colour * 4 + kind;
            // The null check matters because a destroyed Unity material compares equal to null. A
            // cached entry that has been destroyed is rebuilt and overwrites the old key.
            if (_mats.TryGetValue(key, out Material m) && m != null) return m;

            // A palette entry is a tuple: Item1 is the display name used in the material name,
            // Item2 is the base colour, and Item3 is the ink value.
            var entry = CharacterLook.Palette[colour];
            // Every look material is a copy of the enemy ink material, so these calls only
            // override its properties.
            m = new Material(A.enemyInk)
            {
                name = "Look_" + (kind == 2 ? "Gloss_" : kind == 1 ? "Skin_" : "Cloth_") + entry.Item1.Replace(' ', '_')
            };
            m.SetColor("_BaseColor", entry.Item2);
            // Cloth gets 80% of the palette ink, so an ink of 0.5 becomes 0.4. Skin and gloss take
            // the value unchanged.
            m.SetFloat("_Ink", kind == 0 ? entry.Item3 * 0.8f : entry.Item3);
            // Rim, specular, gloss and shade softness all rise in the order cloth, skin, gloss.
            // The one exception is shade softness, where skin and gloss share 0.3.
            m.SetFloat("_Rim", kind == 1 ? 0.4f : kind == 0 ? 0.22f : 0.5f);
            m.SetFloat("_Specular", kind == 1 ? 0.25f : kind == 0 ? 0.05f : 0.55f);
            m.SetFloat("_Gloss", kind == 2 ? 48f : kind == 1 ? 26f : 10f);
            m.SetFloat("_ShadeSoft", kind == 0 ? 0.42f : 0.3f);
            // Instancing lets many characters that share a palette material render in fewer draw
            // calls.
            m.enableInstancing = true;
            _mats[key] = m;
            return m;
        }

        static readonly Vector3 AbC = new Vector3(0f, 0.05f, 0f), RibC = new Vector3(0f, 0.25f, 0f);

        /// <summary>
        /// The table holds nine named head shapes. The bag shape below is kept outside it, so it
        /// cannot be reached by index into this array.
        /// </summary>
        static readonly HeadDef[] Heads =
        {
            H("round", 0.110f, 0.010f, 0.100f, 0.125f, 0.112f, 2f, 0f, 0f, 0f, 0f),
            H("tall", 0.136f, 0.010f, 0.086f, 0.156f, 0.100f, 2f, 0f, 0f, 0f, 0f),
            H("wide", 0.100f, 0.012f, 0.132f, 0.102f, 0.112f, 2f, 0f, 0f, 0f, 0f),
            H("egg", 0.118f, 0.010f, 0.094f, 0.134f, 0.106f, 2f, 0.22f, 0f, 0f, 0f),
            H("pear", 0.102f, 0.018f, 0.100f, 0.118f, 0.108f, 2f, -0.24f, 0f, 0f, 0f),
            H("bean", 0.118f, 0.004f, 0.092f, 0.136f, 0.098f, 2f, 0f, 0.34f, 0f, 0f),
            H("block", 0.112f, 0.010f, 0.100f, 0.122f, 0.108f, 5f, 0f, 0f, 0f, 0f),
            H("potato", 0.110f, 0.010f, 0.106f, 0.120f, 0.112f, 2f, -0.06f, 0f, 0.09f, 0f),
            H("pointy", 0.124f, 0.010f, 0.096f, 0.140f, 0.106f, 2f, 0f, 0f, 0f, 0.55f)
        };
        static readonly HeadDef Bag = H("bag", 0.128f, 0.012f, 0.130f, 0.158f, 0.136f, 7f, 0f, 0f, 0.012f, 0f);

        /// <summary>
        /// Thirteen segment names, with limbs listed as left/right pairs next to each other.
        /// </summary>
        static readonly string[] SegNames =
        {
            "Hips", "Chest", "Head", "UpperArmL", "UpperArmR", "ForeArmL", "ForeArmR",
            "ThighL", "ThighR", "ShinL", "ShinR", "FootL", "FootR"
        };

        /// <summary>
        /// Caches of built piece data keyed by string; the piece data is in local space.
        /// </summary>
        static readonly Dictionary<string, PieceData> _pieces = new();
        static readonly Dictionary<string, Mesh> _merged = new();
        static readonly HashSet<Mesh> _mine = new();
        /// <summary>
        /// Material cache filled by Mat, keyed by colour * 4 + kind.
        /// </summary>
        static readonly Dictionary<int, Material> _mats = new();
        static readonly StringBuilder _sb = new(256);

        /// <summary>
        /// Maps a string key to a duration in milliseconds.
        /// </summary>
        internal static readonly Dictionary<string, double> BuildMs = new();

        // ═════════════════════════════════════════════════════════════════════════

        static void Lines(Kit k, HeadDef h, float r, bool smooth, params Vector2[] c)
            => k.Tube(HeadPath(h, smooth ? Smooth(c, 5) : new List<Vector2>(c), -0.0008f, Quaternion.identity, false, 3f), r, 5, false, true);

        /// <summary>
        /// Same tube settings as Lines, but closed into a loop. The points are passed without
        /// smoothing.
        /// </summary>
        static void Ring(Kit k, HeadDef h, float r, List<Vector2> c)
            => k.Tube(HeadPath(h, c, -0.0008f, Quaternion.identity, true, 3f), r, 5, true, true);

        /// <summary>
        /// The Optional and DefaultParameterValue attributes let callers omit depth (0.011) and
        /// roll (0). Every dot shares the fixed 0.45 value passed to SurfaceDot.
        /// </summary>
        static void Dot(Kit k, HeadDef h, float az, float el, float rx, float ry, [Optional, DefaultParameterValue(0.011f)] float depth, [Optional, DefaultParameterValue(0f)] float roll)
            => SurfaceDot(k, h, az, el, rx, ry, depth, roll, 0.45f);

        static void Rim(Kit k, HeadDef h, float az, float el, Quaternion frame)
        {
            Dot(k, h, -20f, -2f, 0.013f, 0.016f, 0.011f, 0f);
            Dot(k, h, 20f, -2f, 0.013f, 0.016f, 0.011f, 0f);
        }

        /// <summary>
        /// The two dots sit at mirrored azimuths and get opposite roll, so the pair is symmetric
        /// about the face centre line.
        /// </summary>
        static void Iris(Kit k, HeadDef h, float az, float el, [Optional, DefaultParameterValue(10f)] float roll, [Optional, DefaultParameterValue(0.026f)] float rx, [Optional, DefaultParameterValue(0.011f)] float ry)
        {
            Dot(k, h, -21f, -5f, rx, ry, 0.012f, -roll);
            Dot(k, h, 21f, -5f, rx, ry, 0.012f, roll);
        }

        /// <summary>
        /// Builds five control points that run from az−halfW to az+halfW. The ends are offset by
        /// the full bend, the quarter points by a quarter of it, and the centre sits at el. For
        /// example, az 0, el 10, halfW 20, bend 4 gives (−20,14), (−10,11), (0,10), (10,11),
        /// (20,14).
        /// </summary>
        static void Stroke(Kit k, HeadDef h, float r, bool smooth, float az, float el, float halfW, float bend)
            => Lines(k, h, r, smooth: true, new[] { V(az - halfW, el + bend), V(az - halfW * 0.5f, el + bend * 0.25f), V(az, el), V(az + halfW * 0.5f, el + bend * 0.25f), V(az + halfW, el + bend) });

        /// <summary>
        /// Elliptical test centred at az 0, el −14, with half-axes 62 and 52. For example, az 31,
        /// el 12 gives ex 0.5 and ey 0.5, a sum of 0.5, so the point is inside.
        /// </summary>
        internal static bool InsideHole(float az, float el) { float ex = az / 62f, ey = (el + 14f) / 52f; return ex * ex + ey * ey < 1f; }
        /// <summary>
        /// Hem height is −11 at az 0 and rises linearly with |az|, reaching −4 at ±180.
        /// </summary>
        internal static float BandanaHem(float az) => -11f + 7f * Mathf.Abs(az) / 180f;
        /// <summary>
        /// Union of an ellipse centred at el −4 (half-axes 42 and 12.5) and a band with |az| &lt;
        /// 36 and −13 &lt; el &lt; 5. A point only needs to fall inside one of them.
        /// </summary>
        internal static bool FaceOpening(float az, float el) { float ex = az / 42f, ey = (el + 4f) / 12.5f; return ex * ex + ey * ey < 1f || (Mathf.Abs(az) < 36f && el > -13f && el < 5f); }

        /// <summary>
        /// Uses |az|, so one ellipse test covers both eyes, centred at ±EyeAz and el −4 with
        /// half-axes 10.5 and 7.5.
        /// </summary>
        internal static bool DominoEye(float az,float el){float ex=(Mathf.Abs(az)-EyeAz)/10.5f,ey=(el+4f)/7.5f;return ex*ex+ey*ey<1f;}

        /// <summary>
        /// The half-height around el −4 is 9 plus a sine bulge that peaks at |az| 27, minus 0.4 per
        /// unit beyond |az| 42. For example, az 27 gives 12, and az 48 gives about 9 + 1.03 − 2.4 =
        /// 7.63.
        /// </summary>
        internal static bool DominoPlate(float az, float el) => Mathf.Abs(az) < 54f && Mathf.Abs(el + 4f) < 9f + 3f * Mathf.Sin(Mathf.Abs(az) / 54f * Mathf.PI) - Mathf.Max(0f, Mathf.Abs(az) - 42f) * 0.4f;

        /// <summary>
        /// v and n are parallel per-vertex arrays. tris holds one index list per channel, and Has
        /// reports whether a channel has any triangles.
        /// </summary>
        sealed class PieceData { public Vector3[] v; public Vector3[] n; public int[][] tris; public bool Has(int ch) => tris[ch].Length > 0; }

        sealed partial class SoleShape { public float halfW; public float cz; public float hz; public float y0; public float y1; public float y; }

        /// <summary>Local-space mesh builder: per-vertex normals, one triangle list per
        /// channel (9 channels).</summary>
        sealed class Kit
        {
            /// <summary>
            /// Created lazily on first use by a wrapper primitive. ToData folds its output into the
            /// piece.
            /// </summary>
            MeshBuilder _mb;
            /// <summary>
            /// Positions and normals must stay the same length, because triangle indices address
            /// both lists.
            /// </summary>
            readonly List<Vector3> _v = new(512), _n = new(512);
            readonly List<int>[] _t = new List<int>[9];
            /// <summary>
            /// The current channel. Every primitive appends its triangles to this channel, so set
            /// it before building each part.
            /// </summary>
            public int ch;
            /// <summary>
            /// When set, ToData reflects the finished piece across X.
            /// </summary>
            public bool mirror;
            public Kit() { for (int i = 0; i < 9; i++) _t[i] = new List<int>(); }
            /// <summary>
            /// Writes Sub on every access, so each MeshBuilder primitive lands in whatever channel
            /// is current when it is called.
            /// </summary>
            MeshBuilder MB { get { if (_mb == null) _mb = new MeshBuilder(9); _mb.Sub = ch; return _mb; } }

            // ── MeshBuilder wrappers ──
            public void Box(Vector3 c, Vector3 size, Quaternion rot, float bevel) => MB.Box(c, size, rot, bevel);
            /// <summary>
            /// These wrappers go through MeshBuilder rather than the Kit lists, so their geometry
            /// joins the piece only when ToData runs.
            /// </summary>
            public void Box(Vector3 c, Vector3 size, float bevel) => MB.Box(c, size, bevel);
            public void Hexa(Vector3[] corners) => MB.Hexa(corners);
            public void Taper(Vector3 bottom, Vector2 bottomSize, Vector3 top, Vector2 topSize, Quaternion rot) => MB.Taper(bottom, bottomSize, top, topSize, rot);
            public void Cone(Vector3 a, Vector3 b, float ra, float rb, int seg) => MB.Cylinder(a, b, ra, rb, seg, true);

            // ── parametric surfaces. Position comes from a surface function `f`.
            // Normals come from `normal` when given, otherwise from finite differences
            // of `f`, oriented away from `inner`.
            // Grid quads are wound per-quad to match those outward normals. ──
            public void Grid(int nu, int nv, Func<float, float, Vector3> f,
                Func<float, float, Vector3> inner,
                Func<float, float, bool> keep = null, Func<float, float, Vector3> normal = null)
            {
                // Vertices are appended row by row, (nu+1) per row and (nv+1) rows, starting at
                // this base index. Positions where u = 0 and u = 1 meet (as on a sphere) are
                // stored twice.
                int b0 = _v.Count;
                int vn = nu + 1;
                for (int row = 0; row <= nv; row++)
                    for (int col = 0; col <= nu; col++)
                    {
                        // u and v both run from 0 to 1 inclusive.
                        float u = col / (float)nu, v = row / (float)nv;
                        Vector3 p = f(u, v);
                        _v.Add(p);
                        _n.Add(normal != null ? normal(u, v) : GridNormal(f, inner, u, v, p));
                    }

                // Triangles go into the channel that is current when Grid is called.
                List<int> tris = _t[ch];
                for (int row = 0; row < nv; row++)
                    for (int col = 0; col < nu; col++)
                    {
                        // keep is tested at the centre of each quad. A rejected quad drops its
                        // triangles, but its vertices remain as unused entries.
                        if (keep != null && !keep((col + 0.5f) / nu, (row + 0.5f) / nv)) continue;
                        int i0 = b0 + row * vn + col, i1 = i0 + 1, i2 = i0 + vn + 1, i3 = i0 + vn;
                        // The first triangle's edge vectors give the quad's facing. At a pole,
                        // where i0 and i1 coincide, the cross product is zero, so the other
                        // triangle is used instead.
                        Vector3 geo = Vector3.Cross(_v[i1] - _v[i0], _v[i2] - _v[i0]);
                        if (geo.sqrMagnitude < 1e-16f) geo = Vector3.Cross(_v[i2] - _v[i0], _v[i3] - _v[i0]);
                        // Reverses the winding when the geometric normal disagrees with the sum of
                        // the four vertex normals. This keeps front faces on the outward side
                        // whichever way u and v run.
                        if (Vector3.Dot(geo, _n[i0] + _n[i1] + _n[i2] + _n[i3]) >= 0f)
                        { tris.Add(i0); tris.Add(i1); tris.Add(i2); tris.Add(i0); tris.Add(i2); tris.Add(i3); }
                        else
                        { tris.Add(i0); tris.Add(i2); tris.Add(i1); tris.Add(i0); tris.Add(i3); tris.Add(i2); }
                    }
            }

            /// <summary>Pick an outward normal at a grid point: the cross product of the
            /// finite-difference tangents, oriented away from `inner`; falls back to the radial
            /// direction (or up) where the surface is degenerate.</summary>
            static Vector3 GridNormal(Func<float, float, Vector3> f, Func<float, float, Vector3> inner, float u, float v, Vector3 p)
            {
                // Central difference in u with a step of 0.001. u is not clamped, so f is sampled
                // slightly outside [0,1]; this is harmless for periodic surfaces such as Sph.
                Vector3 du = f(u + 0.001f, v) - f(u - 0.001f, v);          // d/du of the surface
                // v is clamped to [0,1], which turns this into a one-sided difference at the first
                // and last rows.
                Vector3 dv = f(u, Mathf.Min(1f, v + 0.001f)) - f(u, Mathf.Max(0f, v - 0.001f));  // d/dv of the surface
                Vector3 cross = Vector3.Cross(Unit(du), Unit(dv));
                Vector3 radial = p - inner(u, v);
                // Tangents that are parallel or zero leave no usable cross product, so the
                // direction from inner to the point is used instead. If that is also near zero,
                // the result is world up.
                if (cross.sqrMagnitude < 1e-10f)
                    return radial.sqrMagnitude > 1e-14f ? Unit(radial) : Vector3.up;
                cross = Unit(cross);
                return Vector3.Dot(cross, radial) < 0f ? -cross : cross;     // orient outward (away from inner(u,v))
            }

            /// <summary>Unit latitude-longitude coordinates (u,v)∈[0,1]² around +Y: u = longitude
            /// fraction, v = latitude fraction (0 = +Y pole, 1 = -Y pole).</summary>
            public static Vector3 Sph(float u, float v)
            {
                // Latitude stops 0.0005 rad short of each pole, so sin(th) never becomes exactly
                // zero and the u tangent keeps a tiny nonzero length there.
                float th = Mathf.Lerp(0.0005f, Mathf.PI - 0.0005f, v);
                float ph = u * Mathf.PI * 2f;
                return new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph));
            }

            /// <summary>An ellipsoid (or sphere) with optional rotation.</summary>
            public void Ellipsoid(Vector3 c, Vector3 r, Quaternion rot, int nu = 14, int nv = 9) =>
                Grid(nu, nv, (u, v) => c + rot * Vector3.Scale(Sph(u, v), r), (u, v) => c);
            /// <summary>
            /// The inner point is the centre, so the finite-difference normals point away from the
            /// centre.
            /// </summary>
            public void Ellipsoid(Vector3 c, Vector3 r, int nu = 14, int nv = 9) =>
                Ellipsoid(c, r, Quaternion.identity, nu, nv);

            /// <summary>An ellipsoidal band (latitude and longitude range).</summary>
            public void EllipsoidBand(Vector3 c, Vector3 r, float v0, float v1, int nu = 16, int nv = 3, float u0 = 0f, float u1 = 1f) =>
                Grid(nu, nv, (u, v) => c + Vector3.Scale(Sph(Mathf.Lerp(u0, u1, u), Mathf.Lerp(v0, v1, v)), r), (u, v) => c);

            /// <summary>A tube along the a→b axis with radius ra→rb, optionally oval, with
            /// optional flat caps at either end.</summary>
            public void Cyl(Vector3 a, Vector3 b, float ra, float rb, int seg = 12, bool capA = true, bool capB = true, float oval = 1f)
            {
                // A zero-length axis has no direction, so nothing is emitted.
                Vector3 ax = b - a;
                if (ax.sqrMagnitude < 1e-12f) return;
                Vector3 w = ax.normalized;
                // Crossing with world up would vanish for a nearly vertical axis, so right is used
                // when |w.y| ≥ 0.95. e1 and e2 then span the cross-section plane.
                Vector3 e1 = Vector3.Cross(w, Mathf.Abs(w.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
                Vector3 e2 = Vector3.Cross(w, e1);
                // oval scales only the e1 component. For example, 0.5 halves the width along e1
                // and leaves e2 at full radius.
                Vector3 Diam(float u, float r) => (e1 * Mathf.Cos(u * Mathf.PI * 2f) * oval + e2 * Mathf.Sin(u * Mathf.PI * 2f)) * r;
                // nv = 1 gives a single band of quads between the two end circles. The inner point
                // lies on the axis, so the normals point radially outward.
                Grid(seg, 1, (u, v) => Vector3.Lerp(a, b, v) + Diam(u, Mathf.Lerp(ra, rb, v)), (u, v) => Vector3.Lerp(a, b, v));
                // A cap is skipped when its radius is about zero, because a cone tip needs none.
                if (capA && ra > 1e-5f) Fan(a, seg, u => a + Diam(u, ra), -w);
                if (capB && rb > 1e-5f) Fan(b, seg, u => b + Diam(u, rb), w);
            }

            /// <summary>
            /// Emits a centre vertex and seg+1 ring vertices, all sharing the flat normal n, so the
            /// cap has a hard edge. For a closed ring, the first and last ring points coincide.
            /// </summary>
            public void Fan(Vector3 centre, int seg, Func<float, Vector3> ring, Vector3 n)
            {
                int b = _v.Count;
                _v.Add(centre); _n.Add(n);
                for (int i = 0; i <= seg; i++) { _v.Add(ring(i / (float)seg)); _n.Add(n); }

                List<int> tris = _t[ch];
                for (int i = 0; i < seg; i++)
                {
                    int a = b + 1 + i, p = a + 1;
                    // Each triangle is wound so its face normal agrees with n, whatever direction
                    // ring runs.
                    if (Vector3.Dot(Vector3.Cross(_v[a] - centre, _v[p] - centre), n) >= 0f)
                    { tris.Add(b); tris.Add(a); tris.Add(p); }
                    else
                    { tris.Add(b); tris.Add(p); tris.Add(a); }
                }
            }

            /// <summary>An open or closed tube — with a constant or varying radius.</summary>
            public void Tube(IList<Vector3> pts, Func<float, float> radius, int sides = 6, bool loop = false, bool roundEnds = true)
            {
                int n = pts.Count;
                // A path needs at least two points to define a direction.
                if (n < 2) return;

                Vector3[] tan = new Vector3[n];
                for (int i = 0; i < n; i++)
                {
                    // At the ends of an open path the point itself stands in for the missing
                    // neighbour, giving a one-sided tangent. A loop wraps to the opposite end
                    // instead.
                    Vector3 prev = i > 0 ? pts[i - 1] : (loop ? pts[n - 1] : pts[i]);
                    Vector3 next = i < n - 1 ? pts[i + 1] : (loop ? pts[0] : pts[i]);
                    tan[i] = (next - prev).normalized;
                }

                Vector3[] right = new Vector3[n];
                // The first frame vector comes from crossing the tangent with up, or with right
                // when the tangent is nearly vertical. This avoids a degenerate cross product.
                Vector3 r0 = Vector3.Cross(tan[0], Mathf.Abs(tan[0].y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                right[0] = r0;
                for (int i = 1; i < n; i++)
                {
                    // Each frame is carried by the smallest rotation between successive tangents.
                    // This keeps the tube from twisting the way a fixed up vector would at bends.
                    r0 = Quaternion.FromToRotation(tan[i - 1], tan[i]) * r0;     // parallel transport
                    // Removing the tangential component and renormalising keeps right
                    // perpendicular to the tangent despite rounding drift.
                    r0 = (r0 - tan[i] * Vector3.Dot(r0, tan[i])).normalized;
                    right[i] = r0;
                }

                if (loop)
                {
                    // close the ring without a twist seam: rotate each frame about its tangent
                    // by its share of the closing twist (from the last ring back to the first).
                    Vector3 close = Quaternion.FromToRotation(tan[n - 1], tan[0]) * right[n - 1];
                    // The angle between the first frame and the last frame carried around the loop
                    // is the accumulated twist. Frame i is counter-rotated by i/n of it, so the
                    // error is spread evenly along the loop.
                    float twist = Vector3.SignedAngle(right[0], close, tan[0]);
                    for (int i = 1; i < n; i++)
                        right[i] = Quaternion.AngleAxis(-twist * i / n, tan[i]) * right[i];
                }

                int b = _v.Count;
                for (int i = 0; i < n; i++)
                {
                    Vector3 up = Vector3.Cross(tan[i], right[i]);
                    // An open tube samples radius over [0,1] inclusive. A loop uses i/n, so it
                    // never reaches 1 and the start value also serves the closing segment.
                    float rad = radius(loop ? i / (float)n : i / (float)(n - 1));
                    // sides+1 vertices per ring duplicate the seam position, so ring indexing
                    // never has to wrap.
                    for (int s = 0; s <= sides; s++)
                    {
                        float a = s / (float)sides * Mathf.PI * 2f;
                        Vector3 dir = right[i] * Mathf.Cos(a) + up * Mathf.Sin(a);
                        _v.Add(pts[i] + dir * rad);
                        // Normals are the unit radial direction, which is correct for a constant
                        // radius.
                        _n.Add(dir);
                    }
                }

                List<int> tris = _t[ch];
                int stride = sides + 1;
                int rings = loop ? n : n - 1;
                for (int i = 0; i < rings; i++)
                {
                    // The modulo joins the last ring back to ring 0 only for loops. An open tube
                    // stops one ring earlier, so it never wraps.
                    int ring0 = b + i * stride, ring1 = b + ((i + 1) % n) * stride;
                    for (int s = 0; s < sides; s++)
                    {
                        int v0 = ring0 + s, v1 = ring0 + s + 1, v2 = ring1 + s + 1, v3 = ring1 + s;
                        // Winding is chosen per quad, using the two vertex normals on ring0, so
                        // faces point outward.
                        if (Vector3.Dot(Vector3.Cross(_v[v1] - _v[v0], _v[v2] - _v[v0]), _n[v0] + _n[v1]) >= 0f)
                        { tris.Add(v0); tris.Add(v1); tris.Add(v2); tris.Add(v0); tris.Add(v2); tris.Add(v3); }
                        else
                        { tris.Add(v0); tris.Add(v2); tris.Add(v1); tris.Add(v0); tris.Add(v3); tris.Add(v2); }
                    }
                }

                if (!loop && roundEnds)
                {
                    // Small spheres at the ends use radius(0) and radius(1) and round off the open
                    // tube ends.
                    Ellipsoid(pts[0], Vector3.one * radius(0f), 6, 4);
                    Ellipsoid(pts[n - 1], Vector3.one * radius(1f), 6, 4);
                }
            }

            /// <summary>
            /// Constant-radius overload that wraps the radius in a lambda.
            /// </summary>
            public void Tube(IList<Vector3> pts, float radius, int sides = 6, bool loop = false, bool roundEnds = true)
                => Tube(pts, _ => radius, sides, loop, roundEnds);

            /// <summary>
            /// A thin shell over a surface. `f(u,v)` is the surface; `up(u,v)` is the outward
            /// direction used to orient the normals; the second face is `f−normal·thick`
            /// (inward offset, topology preserved), closed at the cut edges (v=0,1) and along
            /// any open u edge (`wrapU` off).
            /// </summary>
            public void Sheet(int nu, int nv, Func<float, float, Vector3> f, Func<float, float, Vector3> up, float thick, bool wrapU = false)
            {
                // The surface grid is built first in local arrays, because the back face and the
                // edge strips all reuse the same points and normals.
                int vn = nu + 1;
                Vector3[] top = new Vector3[vn * (nv + 1)], nrm = new Vector3[vn * (nv + 1)];
                for (int row = 0; row <= nv; row++)
                    for (int col = 0; col <= nu; col++)
                    {
                        float u = col / (float)nu, v = row / (float)nv;
                        Vector3 p = f(u, v);
                        top[row * vn + col] = p;
                        // Using f − up as the inner point makes GridNormal orient each normal
                        // along up.
                        nrm[row * vn + col] = GridNormal(f, (uu, vv) => f(uu, vv) - up(uu, vv), u, v, p);
                    }
                int top0 = _v.Count;
                for (int k = 0; k < top.Length; k++) { _v.Add(top[k]); _n.Add(nrm[k]); }
                int bot0 = _v.Count;
                // The back face is each surface point pushed thick units against its normal, with
                // the normal reversed. It has the same vertex order as the front.
                for (int k = 0; k < top.Length; k++) { _v.Add(top[k] - nrm[k] * thick); _n.Add(-nrm[k]); }   // bottom face normal = -outward

                List<int> t = _t[ch];
                for (int row = 0; row < nv; row++)
                    for (int col = 0; col < nu; col++)
                    {
                        int i0 = row * vn + col, i1 = i0 + 1, i2 = i0 + vn + 1, i3 = i0 + vn;
                        Quad(t, top0 + i0, top0 + i1, top0 + i2, top0 + i3);
                        // Back quads are passed in reversed order. Quad still picks the winding
                        // from the flipped normals.
                        Quad(t, bot0 + i0, bot0 + i3, bot0 + i2, bot0 + i1);
                    }
                // Each edge strip gets four new vertices sharing one flat outward normal, so the
                // rim shades with a hard edge instead of blending with the faces.
                void Strip(int k0, int k1, Vector3 outward)
                {
                    int s = _v.Count;
                    _v.Add(top[k0]); _v.Add(top[k1]); _v.Add(top[k1] - nrm[k1] * thick); _v.Add(top[k0] - nrm[k0] * thick);
                    for (int k = 0; k < 4; k++) _n.Add(outward);
                    Quad(t, s, s + 1, s + 2, s + 3);
                }
                // The first and last rows (v = 0 and v = 1) are always closed. Each strip's
                // outward direction points away from the neighbouring row.
                for (int col = 0; col < nu; col++)
                {
                    Strip(col, col + 1, (top[col] - top[col + vn]).normalized);
                    int k1 = nv * vn + col;
                    Strip(k1, k1 + 1, (top[k1] - top[k1 - vn]).normalized);
                }
                // With wrapU on, the u = 0 and u = 1 columns are treated as joined, so no side
                // strips are added there.
                if (!wrapU)
                    for (int row = 0; row < nv; row++)
                    {
                        int k0 = row * vn, k1 = k0 + vn;
                        Strip(k0, k1, (top[k0] - top[k0 + 1]).normalized);
                        int j0 = row * vn + nu, j1 = j0 + vn;
                        Strip(j0, j1, (top[j0] - top[j0 - 1]).normalized);
                    }
            }

            /// <summary>One quad (a,b,c,d), wound so that its geometric normal agrees with
            /// the summed vertex normals.</summary>
            void Quad(List<int> t, int a, int b, int c, int d)
            {
                // Same winding rule as Grid: take the first triangle's normal, fall back to the
                // second when it is degenerate, then match the summed vertex normals.
                Vector3 geo = Vector3.Cross(_v[b] - _v[a], _v[c] - _v[a]);
                if (geo.sqrMagnitude < 1e-16f) geo = Vector3.Cross(_v[c] - _v[a], _v[d] - _v[a]);
                if (Vector3.Dot(geo, _n[a] + _n[b] + _n[c] + _n[d]) >= 0f)
                { t.Add(a); t.Add(b); t.Add(c); t.Add(a); t.Add(c); t.Add(d); }
                else
                { t.Add(a); t.Add(c); t.Add(b); t.Add(a); t.Add(d); t.Add(c); }
            }

            public PieceData ToData()
            {
                // Lists are copied, so the Kit's own buffers stay unchanged.
                var v = new List<Vector3>(_v);
                var n = new List<Vector3>(_n);
                var t = new List<int>[9];
                for (int i = 0; i < 9; i++) t[i] = new List<int>(_t[i]);

                if (_mb != null && _mb.VertexCount > 0)
                {
                    // MeshBuilder output is baked to a temporary mesh and appended after the Kit's
                    // own vertices. Its indices are shifted by the current vertex count.
                    Mesh m = _mb.ToMesh("kit");
                    int off = v.Count;
                    v.AddRange(m.vertices);
                    n.AddRange(m.normals);
                    // Only the first nine submeshes are read, matching the Kit's nine channels.
                    for (int ch = 0; ch < 9 && ch < m.subMeshCount; ch++)
                        foreach (int i in m.GetTriangles(ch)) t[ch].Add(i + off);
                    // The temporary mesh exists only to read back data, so it is destroyed here.
                    UnityEngine.Object.Destroy(m);
                }

                var d = new PieceData { v = v.ToArray(), n = n.ToArray(), tris = new int[9][] };
                for (int i = 0; i < 9; i++) d.tris[i] = t[i].ToArray();

                if (mirror)
                {
                    // Negating X in both position and normal mirrors the piece. The mirroring acts
                    // on the new arrays, so the Kit's buffers are untouched.
                    for (int i = 0; i < d.v.Length; i++) { d.v[i].x = -d.v[i].x; d.n[i].x = -d.n[i].x; }
                    foreach (int[] tris in d.tris)
                        for (int i = 0; i < tris.Length; i += 3) { int swap = tris[i + 1]; tris[i + 1] = tris[i + 2]; tris[i + 2] = swap; }
                }
                return d;
            }
        }
    }
}
