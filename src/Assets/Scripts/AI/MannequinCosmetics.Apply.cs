/*
 * Dresses a built Mannequin in a CharacterLook by rebuilding the mesh of each body segment. Apply
 * reads a fit from the right arm's bone offsets. For each segment with a usable mesh node, it
 * gathers pieces: the cosmetic kits from Dress, or the segment's own body through AddBody when
 * Dress reports nothing. Merge then joins those pieces into one mesh with a submesh per resolved
 * material. Piece triangle data is cached by string key in _pieces, and merged meshes are cached
 * in _merged. _mine records every mesh made here, so a dressed mesh is never read back as a body.
 * BuildMask writes mask geometry into a Kit, switching k.ch to choose the material channel of each
 * part.
 */
using System.Collections.Generic;
using Graphite.Game;
using UnityEngine;

// Apply <see cref="CharacterLook"/> onto a built <see cref="Mannequin"/>.
//
// Each body segment's pieces (generated kits or the built body mesh) are cached as
// per-channel triangle data and merged into one mesh per segment, with one submesh per
// resolved material.

namespace Graphite.AI
{
    public static partial class MannequinCosmetics
    {
        /// <summary>
        /// Shorthand for the asset singleton; Prewarm takes its materials from it.
        /// </summary>
        private static GraphiteAssets A => GraphiteAssets.I;

        // ------------------------------------------------------------ the entry

        public static void Apply(Mannequin m, CharacterLook look)
        {
            // A null mannequin, or one without hips, is left untouched.
            if (m == null || m.hips == null)
                return;
            // A null look falls back to the default look rather than stripping the figure.
            look = look ?? CharacterLook.Default;
            // W and L are bone offsets divided by the stock build and rounded to hundredths. For
            // example, an upper-arm x of 0.2365 gives 1.1 and a fore-arm y of -0.27 gives 0.9. A
            // missing bone counts as 1.
            var fit = new Fit
            {
                W = m.upperArmR != null ? Mathf.Round(Mathf.Abs(m.upperArmR.localPosition.x) / 0.215f * 100f) / 100f : 1f,
                L = m.foreArmR != null ? Mathf.Round(Mathf.Abs(m.foreArmR.localPosition.y) / 0.3f * 100f) / 100f : 1f,
            };
            fit.brute = m.brute;
            // With the example above the key is "W1.10L0.90". Rounding lets nearly identical
            // builds share cached body pieces.
            fit.key = "W" + fit.W.ToString("0.00") + "L" + fit.L.ToString("0.00");

            // One list is reused for every segment and cleared before each segment is dressed.
            var pieces = new System.Collections.Generic.List<Piece>(12);
            for (int i = 0; i < SegCount; i++)
            {
                var s = (Seg)i;
                var bone = Bone(m, s);
                if (bone == null) continue;
                // The segment's mesh lives on a child named after the segment plus "Mesh". A
                // segment without that child, or without both a filter and a renderer, keeps its
                // current mesh.
                var node = bone.Find(SegNames[i] + "Mesh");
                if (node == null) continue;
                var mf = node.GetComponent<MeshFilter>();
                var mr = node.GetComponent<MeshRenderer>();
                if (mf == null || mr == null) continue;

                pieces.Clear();
                // Dress returning false means no cosmetic replaced this segment, so the segment's
                // own body becomes its piece.
                if (!Dress(s, look, fit, pieces))
                    AddBody(s, m, mf.sharedMesh, fit, pieces);
                // The merged mesh may come from the cache and be shared by every figure wearing
                // the same look, so it is assigned as a shared mesh and must not be edited per
                // figure.
                Merge(s, look, pieces, out var mesh, out var mats);
                mf.sharedMesh = mesh;
                mr.sharedMaterials = mats;
            }
        }

        // Lets the online layer send the local look and dress remote mannequins.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void WireOnline()
        {
            // Running before the first scene loads means both hooks are set before any online code
            // can call them. One hook encodes the current look; the other decodes a received
            // string and dresses the given mannequin.
            Graphite.Online.OnlineCosmetics.LocalLook = () => CharacterLook.Current.Encode();
            Graphite.Online.OnlineCosmetics.ApplyLook = (m, s) => Apply(m, CharacterLook.Decode(s));
        }

        // The fit as read from the built bones: upper-arm offset and fore-arm length against the
        // stock 0.215/0.30 build, rounded to hundredths; key tags the cached body pieces.
        private struct Fit { public float W, L; public bool brute; public string key; }

        // Adds the segment's own body (every segment but the head) as a cached piece: a non-plain
        // grunt's chest is generated from the fit width, everything else is taken from the
        // built mesh.
        private static void AddBody(Seg seg, Mannequin m, Mesh current, Fit fit, System.Collections.Generic.List<Piece> pieces)
        {
            // The head has no body piece. If Dress also gives nothing for it, Merge builds an
            // empty mesh for the head.
            if (seg == Seg.Head) return;
            // Only the chest of a figure that is neither plain nor brute is generated; every other
            // body piece is copied from the built mesh.
            bool generate = seg == Seg.Chest && !m.plain && !m.brute;
            // An example key is "body:<segment name>:gruntW1.10L0.90:gen". The build type and the
            // fit key are joined without a separator.
            var key = "body:" + SegNames[(int)seg] + ":" +
                      (m.brute ? "brute" : "grunt") + fit.key + (generate ? ":gen" : "");
            if (!_pieces.TryGetValue(key, out var d))
            {
                if (generate)
                {
                    // Channel 2 is the body channel, the same channel FromMesh gives submesh 0, so
                    // generated and copied bodies resolve to the same material.
                    var k = new Kit { ch = 2 };
                    float w = fit.W;
                    // Only the widths scale with W and the heights stay fixed; at W = 1.1 the
                    // upper ellipsoid's half-width becomes 0.209.
                    k.Ellipsoid(new(0f, 0.050f, 0f), new(0.120f * w, 0.095f, 0.085f), 14, 9);
                    k.Ellipsoid(new(0f, 0.250f, 0f), new(0.190f * w, 0.170f, 0.120f), 18, 12);
                    k.Cyl(new(0f, 0.380f, 0f), new(0f, 0.470f, 0.010f), 0.042f, 0.038f, 12, true, true, 1f);
                    d = k.ToData();
                }
                else
                {
                    // A mesh in _mine was made by Merge and already holds cosmetics, and it is no
                    // longer readable after upload. Such a mesh is skipped, as is a missing one,
                    // and then no body piece is added.
                    if (current == null || _mine.Contains(current)) return;
                    d = FromMesh(current, 2);
                }
                _pieces[key] = d;
            }
            pieces.Add(new Piece { key = key, data = d, tint = CharacterLook.Tint.Body });
        }

        /// <summary>
        /// Packs a mesh into the nine-channel layout that Merge walks. Submesh 0 goes to the given
        /// channel and submesh 1 to channel 5. Every other channel gets an empty index array, and
        /// any further submeshes are dropped.
        /// </summary>
        private static PieceData FromMesh(Mesh mesh, int channel)
        {
            var d = new PieceData
            {
                v = mesh.vertices, n = mesh.normals,
                tris = new int[9][],
            };
            for (int i = 0; i < d.tris.Length; i++) d.tris[i] = System.Array.Empty<int>();
            d.tris[channel] = mesh.GetTriangles(0);
            if (mesh.subMeshCount > 1) d.tris[5] = mesh.GetTriangles(1);
            return d;
        }

        /// <summary>
        /// Returns the cached piece for a key, running the build callback only on a cache miss.
        /// Time spent building is added to BuildMs under the key's text before its first ':'. For
        /// "a:b" that section is "a"; a key without ':' makes IndexOf return -1, which is clamped
        /// to 0, giving an empty section name.
        /// </summary>
        private static void Add(System.Collections.Generic.List<Piece> pieces,
            string key, CharacterLook.Tint tint, System.Action<Kit> build)
        {
            if (!_pieces.TryGetValue(key, out var d))
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var k = new Kit();
                build(k);
                d = k.ToData();
                _pieces[key] = d;
                var section = key.Substring(0, System.Math.Max(0, key.IndexOf(':')));
                BuildMs.TryGetValue(section, out double a);
                BuildMs[section] = a + sw.Elapsed.TotalMilliseconds;
            }
            pieces.Add(new Piece { key = key, data = d, tint = tint });
        }

        // ------------------------------------------------------ masks

        private static void BuildMask(Kit k, HeadDef h, CharacterLook.Mask mask)
        {
            // Each mask starts on channel 0 whatever channel the kit was left on. Each part then
            // switches k.ch, and Merge later turns each channel into a material through Resolve
            // with the piece's tint.
            var flat = Quaternion.identity;
            k.ch = 0;
            switch (mask)
            {
                case CharacterLook.Mask.Bandana:
                {
                    // The filter keeps only shell points below the wavy hem curve. The hem loop
                    // then samples that same curve 36 times, 10 degrees apart from -180 to 170, so
                    // the closed tube goes round once without a repeated point.
                    Shell(k, h, 0.012f, -180f, 180f, -88f, -4f, 36, 9, flat, (az, el) => el < BandanaHem(az));
                    var hem = new List<Vector2>();
                    for (int i = 0; i < 36; i++)
                    {
                        float az = -180f + 10f * i;
                        hem.Add(V(az, BandanaHem(az)));
                    }
                    k.Tube(HeadPath(in h, hem, ShirtD, flat, false, 11f), 0.006f, 5, true, true);
                    var flapL = OnHead(in h, Dir(-30f, -50f), 0.012f);
                    var flapR = OnHead(in h, Dir(30f, -50f), 0.012f);
                    // The flap tip sits lower and further forward than the head surface so the
                    // sheet hangs off the face.
                    var flapTip = OnHead(in h, Dir(0f, -78f), 0.016f) + new Vector3(0f, -0.03f, 0.03f);
                    k.Sheet(6, 2, (u, v) => BandanaFlap(flapL, flapR, flapTip, u, v),
                        (u, v) => Vector3.forward + Vector3.down * 0.4f, 0.005f, false);
                    // The knot sits at azimuth 180, opposite the azimuth-0 side where the mouth
                    // and eyes are placed, and both tails hang down from it.
                    var knot = OnHead(in h, Dir(180f, -2f), 0.014f);
                    k.Ellipsoid(knot, new Vector3(0.015f, 0.013f, 0.012f), 8, 6);
                    k.Tube(new[] { knot, knot + new Vector3(0.012f, -0.03f, -0.012f), knot + new Vector3(0.018f, -0.06f, -0.006f) }, 0.0065f, 5, false, true);
                    k.Tube(new[] { knot, knot + new Vector3(-0.01f, -0.032f, -0.01f), knot + new Vector3(-0.02f, -0.055f, -0.016f) }, 0.0065f, 5, false, true);
                    return;
                }
                case CharacterLook.Mask.Balaclava:
                {
                    // The shell covers the whole head except the points that FaceOpening accepts.
                    // The rim tube traces an ellipse centred at azimuth 0, elevation -4, around
                    // that opening.
                    Shell(k, h, ShirtD, -180f, 180f, -89.5f, 89.5f, 44, 22, flat, (az, el) => !FaceOpening(az, el));
                    k.Tube(HeadPath(in h, Ellipse(0f, -4f, 41f, 12f, 30), 0.007f, flat, false, 11f), 0.006f, 5, true, true);
                    return;
                }
                case CharacterLook.Mask.GasMask:
                {
                    // The Out patch is an ellipse with azimuth radius 66, centred at elevation -22
                    // with radius 50. The rim ellipse uses 65 by 49.5 at the same centre, so it
                    // sits just inside the patch edge.
                    Shell(k, h, 0.014f, -70f, 70f, -74f, 30f, 22, 16, flat, Out);
                    k.Tube(HeadPath(in h, Ellipse(0f, -22f, 65f, 49.5f, 32), 0.012f, flat, false, 11f), 0.007f, 5, true, true);
                    foreach (float side in new[] { -1f, 1f })
                    {
                        var dir = Dir(side * EyeAz, -3f);
                        var normal = HeadNormal(in h, dir);
                        var lens = HeadAt(in h, dir) + normal * 0.016f;
                        // Each lens gets a rim on channel 3 and glass on channel 8. Resetting to
                        // channel 0 after the loop keeps the filter body that follows on the
                        // mask's main channel.
                        k.ch = 3;
                        var rim = HeadPath(in h, Ellipse(side * EyeAz, -3f, 12.5f, 12.5f, 16), JacketD, flat, false, 11f);
                        k.Tube(rim, 0.0062f, 6, true, true);
                        k.ch = 8;
                        k.Ellipsoid(lens + normal * 0.003f, new Vector3(0.024f, 0.024f, 0.008f), Quaternion.LookRotation(normal), 12, 6);
                        k.ch = 0;
                    }
                    var mouth = Dir(0f, -40f);
                    // The filter axis is the mouth normal bent downward by a 0.35 down component
                    // and renormalised, so the canister points down and out.
                    var axis = (HeadNormal(in h, mouth) + Vector3.down * 0.35f).normalized;
                    var root = HeadAt(in h, mouth) + HeadNormal(in h, mouth) * 0.01f;
                    k.Cyl(root, root + axis * 0.03f, 0.024f, 0.024f, 14, true, true, 1f);
                    k.ch = 1;
                    k.Cyl(root + axis * 0.028f, root + axis * 0.058f, 0.031f, 0.031f, 16, true, true, 1f);
                    k.ch = 3;
                    // Three uncapped rings, each 0.003 long, start 0.035 along the axis and are
                    // spaced 0.008 apart. Their radius of 0.0325 is just over the canister's
                    // 0.031, so they stand proud of it.
                    for (int r = 0; r < 3; r++)
                        k.Cyl(root + axis * (0.035f + r * 0.008f), root + axis * (0.038f + r * 0.008f), 0.0325f, 0.0325f, 16, false, false, 1f);
                    foreach (float band in new[] { -4f, 32f })
                        k.Tube(HeadPath(in h, Around(band, 20, 62f, 298f, false), 0.006f, flat, false, 11f), 0.0055f, 5, false, true);
                    return;
                }
                case CharacterLook.Mask.Hockey:
                {
                    // Plate accepts an ellipse with azimuth radius 60, centred at elevation -14
                    // with radius 58. The rim's 59.5 by 57.5 keeps it just inside the cut edge.
                    Shell(k, h, 0.013f, -62f, 62f, -74f, 46f, 22, 20, flat, Plate);
                    k.Tube(HeadPath(in h, Ellipse(0f, -14f, 59.5f, 57.5f, 32), 0.011f, flat, false, 11f), 0.005f, 5, true, true);
                    k.ch = 6;
                    // Lifting the surface by 0.0145, just past the shell's 0.013, puts the vent
                    // dots on the plate.
                    var face = Lifted(h, 0.0145f);
                    foreach (float side in new[] { -1f, 1f })
                    {
                        SurfaceDot(k, in face, side * EyeAz, -3f, JacketD, 0.012f, 0.006f, side * 8f, 0.2f, null);
                        // On each side, vents sit at azimuths 10, 18 and 26 (times the side) and
                        // elevations -36, -40 and -44. Three more run down the centre at
                        // elevations -40, -47 and -54.
                        for (int i = 0; i < 3; i++)
                            SurfaceDot(k, in face, side * (10f + i * 8f), -36f - i * 4f, 0.0045f, 0.0045f, 0.004f, 0f, 0.25f, null);
                        SurfaceDot(k, in face, side * 30f, -18f, 0.0045f, 0.0045f, 0.004f, 0f, 0.25f, null);
                    }
                    for (int i = 0; i < 3; i++)
                        SurfaceDot(k, in face, 0f, -40f - i * 7f, 0.0045f, 0.0045f, 0.004f, 0f, 0.25f, null);
                    k.ch = 1;
                    foreach (float side in new[] { -1f, 1f })
                        k.Tube(HeadPath(in h, new[] { V(side * 5f, 30f), V(side * 13f, 22f), V(side * EyeAz, 30f) }, 0.0135f, flat, false, 11f), 0.0035f, 4, false, true);
                    k.Tube(HeadPath(in h, new[] { V(-9f, 40f), V(0f, 33f), V(9f, 40f) }, 0.0135f, flat, false, 11f), 0.0035f, 4, false, true);
                    k.ch = 3;
                    foreach (float band in new[] { -8f, 26f })
                        k.Tube(HeadPath(in h, Around(band, 20, 58f, 302f, false), 0.006f, flat, false, 11f), 0.005f, 5, false, true);
                    return;
                }
                case CharacterLook.Mask.Goggles:
                {
                    // The band is a full-circle strip from elevation -12 to 6 with no filter, so
                    // nothing is cut out of it.
                    Shell(k, h, 0.007f, -180f, 180f, -12f, 6f, 36, 2, flat, null);
                    foreach (float side in new[] { -1f, 1f })
                    {
                        var dir = Dir(side * 20f, -3f);
                        var normal = HeadNormal(in h, dir);
                        var at = HeadAt(in h, dir);
                        k.ch = 7;
                        k.Cyl(at - normal * 0.004f, at + normal * 0.026f, 0.031f, 0.029f, 16, true, true, 1f);
                        k.ch = 8;
                        k.Ellipsoid(at + normal * 0.026f, new Vector3(0.025f, 0.025f, 0.006f), Quaternion.LookRotation(normal), 12, 6);
                        k.ch = 0;
                    }
                    k.ch = 7;
                    k.Tube(HeadPath(in h, new[] { V(-6f, 0f), V(0f, 2f), V(6f, 0f) }, 0.02f, flat, false, 11f), 0.006f, 5, false, true);
                    return;
                }
                case CharacterLook.Mask.Shades:
                {
                    k.ch = 8;
                    foreach (float side in new[] { -1f, 1f })
                    {
                        var dir = Dir(side * 20f, -4f);
                        var normal = HeadNormal(in h, dir);
                        var centre = HeadAt(in h, dir) + normal * 0.017f;
                        // Projecting world up onto the lens plane gives an up vector square to the
                        // normal, which keeps each lens level as LookRotation turns it to face
                        // out.
                        var up = Vector3.ProjectOnPlane(Vector3.up, normal).normalized;
                        k.Box(centre, new Vector3(0.046f, 0.03f, 0.006f), Quaternion.LookRotation(normal, up), 0.0045f);
                    }
                    k.ch = 3;
                    k.Tube(HeadPath(in h, new[] { V(-7f, 0f), V(0f, 1.5f), V(7f, 0f) }, 0.018f, flat, false, 11f), 0.0035f, 4, false, true);
                    foreach (float side in new[] { -1f, 1f })
                        k.Tube(HeadPath(in h, Smooth(new[] { V(side * 31f, 1f), V(side * 50f, 2f), V(side * 75f, 0f), V(side * 98f, -6f) }, 5), 0.004f, flat, false, 11f), 0.0032f, 4, false, true);
                    return;
                }
                case CharacterLook.Mask.PaperBag:
                {
                    // The paper bag is built on the Bag head shape instead of h, with zero offset.
                    var bag = Bag;
                    Shell(k, bag, 0f, -180f, 180f, -64f, 89.5f, 36, 16, flat, null);
                    var hem = new List<Vector3>();
                    for (int i = 0; i < 36; i++)
                    {
                        float az = -180f + 10f * i;
                        // The hem wobbles three units around elevation -64; at azimuth 0 it is
                        // exactly -64. The -0.002 offset tucks the hem just inside the bag.
                        hem.Add(OnHead(in bag, Dir(az, -64f + 3f * Mathf.Sin(az * 0.21f)), -0.002f));
                    }
                    k.Tube(hem, 0.006f, 5, true, true);
                    k.ch = 6;
                    // Lifting by 0 just reuses the bag surface for the drawn features.
                    var drawn = Lifted(bag, 0f);
                    SurfaceDot(k, in drawn, -19f, 2f, 0.019f, 0.022f, 0.006f, -6f, 0.3f, null);
                    SurfaceDot(k, in drawn, 19f, 1f, 0.017f, JacketD, 0.006f, 9f, 0.3f, null);
                    k.Tube(HeadPath(in bag, Smooth(new[] { V(-20f, -24f), V(-8f, -29f), V(4f, -27f), V(18f, -22f) }, 5), -0.0005f, flat, false, 11f), 0.0045f, 5, false, true);
                    k.Tube(HeadPath(in bag, Smooth(new[] { V(-34f, 40f), V(-20f, 46f), V(-30f, 30f) }, 5), 0.0005f, flat, false, 11f), 0.0016f, 4, false, true);
                    k.Tube(HeadPath(in bag, Smooth(new[] { V(44f, -42f), V(56f, -20f), V(48f, 10f) }, 5), 0.0005f, flat, false, 11f), 0.0016f, 4, false, true);
                    return;
                }
                case CharacterLook.Mask.Surgical:
                {
                    // Patch narrows the mask below elevation -50; at elevation -60 the azimuth
                    // limit drops from 56 to 56 - 10 × 1.2 = 44.
                    Shell(k, h, 0.012f, -58f, 58f, -66f, -10f, 20, 10, flat, Patch);
                    k.ch = 6;
                    // Each pleat dips 3 units at the centre compared with its ends, giving a
                    // slight sag.
                    foreach (float pleat in new[] { -24f, -34f, -44f })
                        k.Tube(HeadPath(in h, Smooth(new[] { V(-48f, pleat + 2f), V(0f, pleat - 1f), V(48f, pleat + 2f) }, 5), 0.0125f, flat, false, 11f), 0.0016f, 4, false, true);
                    k.ch = 0;
                    foreach (float side in new[] { -1f, 1f })
                        k.Tube(HeadPath(in h, Smooth(new[] { V(side * 54f, -16f), V(side * 78f, -10f), V(side * 92f, -18f), V(side * 78f, -40f), V(side * 54f, -54f) }, 5), 0.006f, flat, false, 11f), 0.0025f, 4, false, true);
                    return;
                }
                case CharacterLook.Mask.Domino:
                {
                    // The shell keeps points inside the domino plate and outside the eye holes;
                    // the loop then rims each eye hole.
                    Shell(k, h, 0.0085f, -56f, 56f, -18f, 10f, 56, 14, flat, (az, el) => DominoPlate(az, el) && !DominoEye(az, el));
                    foreach (float side in new[] { -1f, 1f })
                        k.Tube(HeadPath(in h, Ellipse(side * EyeAz, -4f, 10.5f, 7.5f, 16), 0.007f, flat, false, 11f), 0.0035f, 4, true, true);
                    k.ch = 3;
                    k.Tube(HeadPath(in h, Around(-3f, 20, 52f, 308f, false), 0.004f, flat, false, 11f), 0.0035f, 4, false, true);
                    return;
                }
                case CharacterLook.Mask.Eyepatch:
                {
                    // The patch goes on the +EyeAz side. Its strap runs from azimuth 7 to -325,
                    // wrapping nearly the whole head.
                    SurfaceDot(k, in h, EyeAz, -4f, 0.03f, 0.026f, ShirtD, 0f, 0.1f, null);
                    k.ch = 3;
                    k.Tube(HeadPath(in h, Smooth(new[] { V(7f, 9f), V(0f, 22f), V(-60f, 22f), V(-120f, 12f), V(-180f, 4f), V(-240f, -2f), V(-300f, -6f), V(-325f, -8f) }, 5), 0.003f, flat, false, 11f), 0.0035f, 4, false, true);
                    return;
                }
                case CharacterLook.Mask.Monocle:
                {
                    k.ch = 7;
                    var rim = HeadPath(in h, Ellipse(-21f, -3f, 11f, 11f, 18), 0.012f, flat, false, 11f);
                    k.Tube(rim, 0.0042f, 6, true, true);
                    k.ch = 1;
                    var chain = new List<Vector3>();
                    // The hook position is passed MouthEl as its first, azimuth, argument, unlike
                    // the other features.
                    var hook = OnHead(in h, Dir(MouthEl, -11f), 0.012f);
                    // Eleven points, at t = 0 to 1 in steps of 0.1, drop the chain 0.11. It bows
                    // forward by 0.02 × sin(πt), most at t = 0.5.
                    for (int i = 0; i <= 10; i++)
                    {
                        float t = i / 10f;
                        chain.Add(hook + new Vector3(-0.025f * t, -0.11f * t, -0.01f * t) + Vector3.forward * 0.02f * Mathf.Sin(t * Mathf.PI));
                    }
                    k.Tube(chain, 0.0022f, 4, false, true);
                    return;
                }
                // Any other mask value, including none, leaves the kit empty.
                default:
                    return;
            }

            // For example, azimuth 30 and elevation 0 give 0.25 + 0.058 < 1, which is inside the
            // plate.
            static bool Plate(float az, float el) => Sq(az / 60f) + Sq((el + 14f) / 58f) < 1f;

            static bool Patch(float az, float el) =>
                Mathf.Abs(az) < 56f - Mathf.Max(0f, -el - 50f) * 1.2f && el < -12f && el > -64f;

            static bool Out(float az, float el) => Sq(az / 66f) + Sq((el + 22f) / 50f) < 1f;
        }

        /// <summary>
        /// Returns h with its inflate raised by the given amount, so surface helpers work at that
        /// height above the head.
        /// </summary>
        private static HeadDef Lifted(HeadDef h, float by)
        {
            h.inflate += by;
            return h;
        }

        // ------------------------------------------------------ merge machinery

        // Merges the pieces into one mesh with a submesh per distinct resolved material; meshes are
        // cached by segment, piece keys and channel-to-material layout.
        private static void Merge(Seg seg, CharacterLook look, List<Piece> pieces, out Mesh mesh, out Material[] mats)
        {
            // Works in two passes. The first pass resolves materials and builds the cache key. The
            // second pass builds vertex and index data only when that key misses the cache.
            var materials = new List<Material>(6);
            // slotOf[piece, channel] holds the submesh index for that channel, or -1 when the
            // piece has no triangles on it.
            var slotOf = new int[pieces.Count, 9];
            _sb.Clear();
            _sb.Append(SegNames[(int)seg]);
            for (int p = 0; p < pieces.Count; p++)
            {
                // The key is the segment name, then for each piece "|key:" followed by a letter
                // and slot for each present channel; channel 2 in slot 0 writes "c0". Two looks
                // that put the same pieces on the same submesh layout therefore share a mesh.
                _sb.Append('|').Append(pieces[p].key).Append(':');
                for (int ch = 0; ch < 9; ch++)
                {
                    slotOf[p, ch] = -1;
                    if (!pieces[p].data.Has(ch)) continue;
                    var mat = Resolve(look, pieces[p].tint, ch);
                    // Channels that resolve to the same material share one submesh, so the submesh
                    // count is the number of distinct materials.
                    int slot = materials.IndexOf(mat);
                    if (slot < 0)
                    {
                        slot = materials.Count;
                        materials.Add(mat);
                    }
                    slotOf[p, ch] = slot;
                    _sb.Append((char)('a' + ch)).Append(slot);
                }
            }
            mats = materials.ToArray();
            var key = _sb.ToString();
            // A cached mesh that has since been destroyed compares equal to null in Unity, so it
            // is rebuilt instead of reused.
            if (_merged.TryGetValue(key, out mesh) && mesh != null)
                return;

            int count = 0;
            foreach (var piece in pieces) count += piece.data.v.Length;
            var verts = new List<Vector3>(count);
            var normals = new List<Vector3>(count);
            var tris = new List<int>[mats.Length];
            for (int i = 0; i < tris.Length; i++) tris[i] = new List<int>();
            for (int p = 0; p < pieces.Count; p++)
            {
                var d = pieces[p].data;
                // Each piece's indices are moved up by the vertices already added; if the first
                // piece had 100 vertices, index 0 of the second becomes 100.
                int offset = verts.Count;
                verts.AddRange(d.v);
                normals.AddRange(d.n);
                for (int ch = 0; ch < 9; ch++)
                {
                    int slot = slotOf[p, ch];
                    if (slot < 0) continue;
                    var src = d.tris[ch];
                    var dst = tris[slot];
                    for (int i = 0; i < src.Length; i++) dst.Add(src[i] + offset);
                }
            }

            mesh = new Mesh { name = SegNames[(int)seg] + " (dressed)" };
            // 16-bit indices cannot address more than 65535 vertices, so larger merges switch to
            // 32-bit indices.
            if (verts.Count > 65000)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            // Every vertex gets opaque white colour and a zero UV, so these channels always match
            // the vertex count.
            var colours = new Color32[verts.Count];
            for (int i = 0; i < colours.Length; i++) colours[i] = new Color32(255, 255, 255, 255);
            mesh.SetColors(colours);
            mesh.SetUVs(0, new Vector2[verts.Count]);
            mesh.subMeshCount = mats.Length;
            for (int s = 0; s < mats.Length; s++)
                mesh.SetTriangles(tris[s], s, false);
            mesh.RecalculateBounds();
            // Uploading with true drops the CPU-side copy, which makes the mesh unreadable. This
            // is why AddBody must never pass one of these meshes to FromMesh.
            mesh.UploadMeshData(true);
            _merged[key] = mesh;
            _mine.Add(mesh);
        }

        /// <summary>Apply each look once to a hidden, persistent mannequin so the piece and merge
        /// caches are filled before the looks are shown.</summary>
        public static void Prewarm(System.Collections.Generic.IEnumerable<CharacterLook> looks)
        {
            // The hidden mannequin is made once, kept inactive and survives scene loads, so later
            // calls reuse it.
            if (_prewarm == null)
            {
                var inv = new GameObject("MannequinCosmetics (prewarm)");
                inv.SetActive(false);
                Object.DontDestroyOnLoad(inv);
                var assets = A;
                _prewarm = Mannequin.Build(inv, false, assets.enemyInk, assets.enemyEyes, assets.weaponDark, true);
            }
            foreach (var l in looks)
                Apply(_prewarm, l);
        }

        /// <summary>Destroy the merged meshes and drop every cached piece except the "body:"
        /// pieces.</summary>
        public static void ClearCache()
        {
            // Destroying the merged meshes leaves any figure still using them without a mesh until
            // Apply runs again.
            foreach (var m in _merged.Values)
                if (m != null) Object.Destroy(m);
            _merged.Clear();
            _mine.Clear();
            var bodies = new System.Collections.Generic.List<KeyValuePair<string, PieceData>>();
            // Body pieces are kept because, once those meshes are destroyed, AddBody gets no
            // readable mesh and could not rebuild copied bodies. The pieces are collected first so
            // they can be put back after the dictionary is cleared.
            foreach (var kv in _pieces) if (kv.Key.StartsWith("body:")) bodies.Add(kv);
            _pieces.Clear();
            foreach (var kv in bodies) _pieces[kv.Key] = kv.Value;
        }

        // ------------------------------------------------------ diagnostics

        /// <summary>Triangle count of one figure's dressed meshes.</summary>
        public static int TriangleCount(Mannequin m)
        {
            // Counts triangles as index count divided by 3 for every submesh of every filter,
            // including inactive children.
            int t = 0;
            foreach (var mf in m.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh != null)
                    for (int s = 0; s < mf.sharedMesh.subMeshCount; s++)
                        t += (int)mf.sharedMesh.GetIndexCount(s) / 3;
            return t;
        }

        // ------------------------------------------------------ helpers

        private static Vector3 Unit(Vector3 v)
        {
            // A near-zero vector returns zero instead of dividing by a tiny length.
            float m = v.magnitude;
            return m > 1e-20f ? v / m : Vector3.zero;
        }

        /// <summary>The fabric material for a cosmetic colour.</summary>
        public static Material ClothMaterial(int colour) => Mat(colour, 0);

        /// <summary>
        /// The default arm returns footR, so any Seg not listed above maps to the right foot.
        /// </summary>
        private static Transform Bone(Mannequin m, Seg s) => s switch
        {
            Seg.Hips => m.hips, Seg.Chest => m.chest, Seg.Head => m.head,
            Seg.UpperArmL => m.upperArmL, Seg.UpperArmR => m.upperArmR,
            Seg.ForeArmL => m.foreArmL, Seg.ForeArmR => m.foreArmR,
            Seg.ThighL => m.thighL, Seg.ThighR => m.thighR,
            Seg.ShinL => m.shinL, Seg.ShinR => m.shinR,
            Seg.FootL => m.footL, _ => m.footR,
        };

        /// <summary>
        /// Left-side segments give -1; every other segment, centre ones included, gives +1.
        /// </summary>
        private static float SideOf(Seg s) => s is Seg.UpperArmL or Seg.ForeArmL or Seg.ThighL or Seg.ShinL or Seg.FootL ? -1f : 1f;
    }
}
