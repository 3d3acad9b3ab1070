/*
 * Builds procedural geometry for mannequin shoes and heads by calling primitive builders on a Kit,
 * setting k.ch to a number before each group of primitives. Shoe draws the foot part of each style
 * and ShoeShaft adds a leg-height shaft for boots, high tops and wellies, with Sole making a flat
 * slab described by a SoleShape. Heads are built from a HeadDef: HeadAt maps a unit direction onto
 * the deformed superellipsoid surface, HeadNormal differentiates that surface numerically, and
 * Shell, HeadPath and SurfaceDot place geometry on or above it in azimuth/elevation degrees.
 * DressHead chooses the head and adds skull, face, mask and hat pieces, each under a key built
 * from the style and the head key.
 */
using System;
using System.Collections.Generic;
using Graphite.Game;
using UnityEngine;

namespace Graphite.AI
{
    public static partial class MannequinCosmetics
    {
        static void Shoe(Kit k, CharacterLook.Shoes s)
        {

            // k.ch is reset at the start so a style that never assigns it before its first
            // primitive starts from 0 rather than a value left over from an earlier call.
            k.ch = 0;
            // There is no default branch, so a Shoes value not listed here adds no geometry.
            switch (s)
            {
                case CharacterLook.Shoes.Boots:
                    // rounded toe, short ankle collar, sole and laces
                    k.Ellipsoid(new Vector3(0, -0.03f, .058f), new Vector3(.059f, .043f, .126f), 16, 9);
                    k.Cyl(new Vector3(0, -.040f, 0), new Vector3(0, .06f, 0), .058f, .059f, 14, false, false, 1f);
                    k.ch = 3;
                    Sole(k, -.064f, .020f, .062f, -.072f, .188f);
                    k.ch = 6;
                    for (int l = 0; l < 3; l++)
                    {
                        // Each lace sits .026 further forward and .012 lower than the last: l=0
                        // gives z=.045, y=0, and l=2 gives z=.097, y=-.024.
                        float z = .045f + l * .026f, y = -l * .012f;
                        k.Tube(new[] { new Vector3(-.022f, y, z + .008f), new Vector3(0, y + .008f, z + .012f), new Vector3(.022f, y, z + .008f) }, .0022f, 4);
                    }
                    break;
                case CharacterLook.Shoes.Sneakers:
                case CharacterLook.Shoes.HighTops:
                    // low or high collar, sole, toecap, laces and a side
                    // stripe; high tops also get an ankle patch.
                    k.Ellipsoid(new Vector3(0, -0.03f, .056f), new Vector3(.056f, .040f, .123f), 16, 9);
                    // The collar cylinder rises to y .060 for high tops and only .012 for
                    // sneakers. The second boolean is true only for sneakers.
                    k.Cyl(new Vector3(0, -.040f, 0), new Vector3(0, s == CharacterLook.Shoes.HighTops ? .060f : .012f, 0), .055f, .055f, 14, false, s != CharacterLook.Shoes.HighTops, 1f);
                    k.ch = 4;
                    k.Ellipsoid(new Vector3(0, -.062f, .056f), new Vector3(.061f, .015f, .130f), 16, 7);
                    k.Ellipsoid(new Vector3(0, -.047f, .140f), new Vector3(.046f, .024f, .042f), 12, 7);
                    for (int l = 0; l < 3; l++)
                    {
                        // The laces step down by .011 per row, so y runs 0, -.011, -.022.
                        float z = .050f + l * .026f, y = -0f - l * .011f;
                        k.Tube(new[] { new Vector3(-.020f, y, z + .006f), new Vector3(0, y + .007f, z + .011f), new Vector3(.020f, y, z + .006f) }, .0024f, 4);
                    }
                    k.ch = 1;
                    k.Tube(new[] { new Vector3(.056f, -.045f, 0), new Vector3(.058f, -.030f, .060f), new Vector3(.050f, -.012f, .120f) }, .0045f, 5);
                    if (s == CharacterLook.Shoes.HighTops)
                        k.Ellipsoid(new Vector3(.056f, .025f, 0), new Vector3(.016f, .016f, .004f), Quaternion.LookRotation(Vector3.right), 10, 5);
                    break;
                case CharacterLook.Shoes.Sandals:
                    // thin sole with two arched straps across the foot, the
                    // rear one taller.
                    Sole(k, -.067f, .013f, .056f, -.070f, .184f);
                    k.ch = 1;
                    // The strap at z .100 is the front one and the strap at .020 is the rear one.
                    // The x > .05 tests below tell them apart.
                    foreach (float x in new[] { .100f, .020f })
                    {
                        var p = new List<Vector3>();
                        for (int l = 0; l <= 8; l++)
                        {
                            // a sweeps from -π/2 to π/2 over nine samples, so cos(a) rises from 0
                            // to 1 and back, forming an arch. The front strap peaks at .033 and
                            // the rear one at .045 + .004, so the rear top sits at y -.011 and the
                            // front top at -.027.
                            float a = Mathf.Lerp(-1, 1, l / 8f) * Mathf.PI * .5f, y = Mathf.Cos(a) * (x > .05f ? .033f : .045f) + (x > .05f ? 0f : .004f);
                            // Sin(a)·.053 spreads the strap from x -.053 to .053 across the foot
                            // at a constant z.
                            p.Add(new Vector3(Mathf.Sin(a) * .053f, -.060f + y, x));
                        }
                        k.Tube(p, .006f, 5);
                    }
                    break;
                case CharacterLook.Shoes.Wellies:
                    // like boots but wider and without laces.
                    k.ch = 7;
                    k.Ellipsoid(new Vector3(0, -0.03f, .058f), new Vector3(.062f, .045f, .128f), 16, 9);
                    k.Cyl(new Vector3(0, -.040f, 0), new Vector3(0, .060f, 0), .064f, .065f, 14, false, false, 1f);
                    k.ch = 3;
                    Sole(k, -.065f, .018f, .064f, -.074f, .190f);
                    break;
                case CharacterLook.Shoes.Clown:
                    // comedy shoes: a huge bulbous toe, a long sole and a knot
                    // on top
                    k.Ellipsoid(new Vector3(0, -0.034f, .085f), new Vector3(.066f, .046f, .15f), 16, 9);
                    k.Ellipsoid(new Vector3(0, -0.028f, .20f), new Vector3(.078f, .056f, .072f), 14, 9);
                    k.Cyl(new Vector3(0, -.040f, 0), new Vector3(0, .030f, 0), .056f, .056f, 14, false, true, 1f);
                    k.ch = 3;
                    k.Ellipsoid(new Vector3(0, -.068f, .11f), new Vector3(.074f, .012f, .20f), 16, 6); // sole the full length
                    k.ch = 1;
                    k.Ellipsoid(new Vector3(0, .020f, .070f), new Vector3(.030f, .014f, .020f), Quaternion.Euler(-30, 0, 0), 10, 6);
                    break;
                case CharacterLook.Shoes.Slippers:
                    // soft puffed upper with a fluffy trim ring
                    k.Ellipsoid(new Vector3(0, -0.032f, .060f), new Vector3(.064f, .046f, .132f), 16, 9);
                    k.ch = 4;
                    var ring = new List<Vector3>();
                    // The 18 samples trace an ellipse .05 wide and .055 long, centred at z .02.
                    // The y value wobbles by ±.006 so the ring undulates slightly.
                    for (int l = 0; l < 18; l++)
                    {
                        float a = (float)l / 18 * Mathf.PI * 2;
                        ring.Add(new Vector3(Mathf.Cos(a) * .05f, .004f + 0.006f * Mathf.Sin(a), .02f + Mathf.Sin(a) * .055f));
                    }
                    // The radius lambda ripples between .009 and .015 as its argument changes,
                    // which gives the trim a tufted look.
                    k.Tube(ring, t => .012f + .003f * Mathf.Sin(t * 41f), 6, true);
                    k.ch = 3;
                    Sole(k, -.070f, .010f, .062f, -.072f, .194f);
                    break;
            }
        }

        /// <summary>
        /// z0 and z1 are the back and front ends of the slab, y is its vertical centre and thick
        /// its full height.
        /// </summary>
        static void Sole(Kit k, float y, float thick, float halfW, float z0, float z1)
        {
            // slab: a side band plus a bottom cap facing down and a top cap
            // facing up.
            var shape = new SoleShape { halfW = halfW, y = y, cz = (z0 + z1) * .5f, hz = (z1 - z0) * .5f, y0 = y - thick * .5f, y1 = y + thick * .5f };
            // All three calls use 28 segments around the outline.
            k.Grid(28, 1, shape.SidePoint, shape.SideCenter);
            k.Fan(new Vector3(0, shape.y0, shape.cz), 28, shape.BottomRim, Vector3.down);
            k.Fan(new Vector3(0, shape.y1, shape.cz), 28, shape.TopRim, Vector3.up);
        }

        /// <summary>
        /// Only Boots, HighTops and Wellies have a shaft; every other style adds nothing here.
        /// Every shaft ends at y -.430, so the styles differ only in top height: boots -.270, high
        /// tops -.355, wellies -.120.
        /// </summary>
        static void ShoeShaft(Kit k, CharacterLook.Shoes s)
        {
            switch (s)
            {
                case CharacterLook.Shoes.Boots:
                    k.ch = 0; k.Cyl(new Vector3(0, -.270f, 0), new Vector3(0, -.430f, 0), .064f, .060f, 14, true);
                    // collar band at the top of the shaft
                    k.Tube(OvalRing(new Vector3(0, -.272f, 0), .064f, .064f), .005f, 5, true);
                    // laces up the shaft
                    k.ch = 6;
                    for (int l = 0; l < 4; l++)
                    {
                        // Four laces run down the shaft front from y -.300 to -.390, each V-shaped
                        // with its tips .006 below the centre.
                        float y = -.300f - l * .030f;
                        k.Tube(new[] { new Vector3(-.022f, y - .006f, .060f), new Vector3(0, y, .065f), new Vector3(.022f, y - .006f, .060f) }, .0022f, 4);
                    }
                    break;
                case CharacterLook.Shoes.HighTops:
                    k.ch = 0; k.Cyl(new Vector3(0, -.355f, 0), new Vector3(0, -.430f, 0), .062f, .060f, 14, true);
                    k.ch = 4; k.Tube(OvalRing(new Vector3(0, -.357f, 0), .062f, .062f), .0055f, 5, true);
                    break;
                case CharacterLook.Shoes.Wellies:
                    k.ch = 7; k.Cyl(new Vector3(0, -.120f, 0), new Vector3(0, -.430f, 0), .072f, .066f, 14, true);
                    k.ch = 1; k.Tube(OvalRing(new Vector3(0, -.122f, 0), .072f, .072f), .0065f, 5, true);
                    break;
            }
        }

        // ---------- head, face, mask, hat --------------------------------
        // Each head is a deformed superellipsoid: squareness, egg taper,
        // bean bend, lumps and a crown point.

        static HeadDef H(string key, float cy, float cz, float rx, float ry, float rz,
            float n = 2, float egg = 0, float bean = 0, float lump = 0, float point = 0)
        {
            // The centre always has x = 0. The default n = 2 selects the closed-form ellipsoid
            // branch in HeadAt.
            return new HeadDef { key = key, c = new Vector3(0, cy, cz), r = new Vector3(rx, ry, rz), n = n, egg = egg, bean = bean, lump = lump, point = point };
        }

        static float Sq(float x) { return x * x; }

        /// <summary>
        /// The head's outer surface along direction d. Larger
        /// <see cref="HeadDef.n"/> squares it toward a box; n=2 is the
        /// ellipsoid.
        /// </summary>
        static Vector3 HeadAt(in HeadDef h, Vector3 d)
        {
            // Scale the direction straight onto the superellipsoid surface.
            float radial = h.n == 2
                ? 1f / Mathf.Sqrt(Sq(d.x / h.r.x) + Sq(d.y / h.r.y) + Sq(d.z / h.r.z))
                : Mathf.Pow(
                    Mathf.Pow(Mathf.Abs(d.x / h.r.x), h.n)
                    + Mathf.Pow(Mathf.Abs(d.y / h.r.y), h.n)
                    + Mathf.Pow(Mathf.Abs(d.z / h.r.z), h.n), -1f / h.n);
            // d is assumed to be unit length. For n=2, d=(0,1,0) and r.y=.1, radial=.1, so
            // p=(0,.1,0), the top of the undeformed head.
            Vector3 p = d * radial;

            // height runs from -1 at the bottom to 1 at the top and drives the egg, point and bean
            // deformations that follow.
            float height = Mathf.Clamp(p.y / h.r.y, -1f, 1f);
            // A positive egg widens the upper half and narrows the lower half: with egg=.2, the
            // top cross-section is 1.2× and the bottom 0.8×.
            float taper = 1f + h.egg * height;
            // The crown point acts only on the upper half, pinching x and z by (1 - point·height²)
            // toward the top.
            if (h.point > 0f && height > 0f)
            {
                taper *= 1f - h.point * height * height;
                p.y *= 1f + h.point * 0.35f * height; // real crown point, not cross-section only
            }
            p.x *= taper;
            p.z *= taper;
            // The bean offset moves the equator back by .4·bean·r.z and the poles forward by
            // .6·bean·r.z, curving the profile.
            p.z += h.bean * h.r.z * (height * height - .4f);

            // Lumps scale the whole point by a sinusoidal pattern of the direction. The pattern is
            // fixed per direction, so every build of the same head gives the same lumps.
            if (h.lump > 0f)
                p *= 1f + h.lump * (
                    Mathf.Sin(d.x * 6.3f + 1.3f) * Mathf.Sin(d.y * 4.7f + 0.4f)
                    + 0.6f * Mathf.Sin(d.z * 5.9f + d.x * 2f + 2.1f));
            // inflate pushes the surface outward along d after every other deformation; DressHead
            // uses it to lift a hat above a balaclava.
            return h.c + p + d * h.inflate;
        }

        /// <summary>Outward normal of the deformed surface, by finite differences.</summary>
        static Vector3 HeadNormal(in HeadDef h, Vector3 d)
        {
            // The reference axis switches to right when d is nearly vertical, because a cross
            // product with up would then be close to zero.
            Vector3 u = Vector3.Cross(d, Mathf.Abs(d.y) < .99f ? Vector3.up : Vector3.right).normalized;
            Vector3 v = Vector3.Cross(d, u);
            // Central differences of HeadAt across ±.01 along two tangent directions approximate
            // the surface tangents, so every deformation in HeadAt is reflected in the normal.
            Vector3 tu = Unit(HeadAt(in h, (d + u * .01f).normalized) - HeadAt(in h, (d - u * .01f).normalized));
            Vector3 tv = Unit(HeadAt(in h, (d + v * .01f).normalized) - HeadAt(in h, (d - v * .01f).normalized));
            Vector3 n = Unit(Vector3.Cross(tu, tv));
            // The cross product's sign depends on the tangent order, so the normal is flipped to
            // point away from the head along d.
            return Vector3.Dot(n, d) < 0 ? -n : n;
        }

        /// <summary>
        /// Angles are in degrees: (0,0) is +z, azimuth 90 is +x and elevation 90 is +y.
        /// </summary>
        static Vector3 Dir(float az, float el)
        {
            float a = az * Mathf.Deg2Rad, e = el * Mathf.Deg2Rad;
            return new Vector3(
                Mathf.Sin(a) * Mathf.Cos(e),
                Mathf.Sin(e),
                Mathf.Cos(a) * Mathf.Cos(e));
        }

        static Vector3 OnHead(in HeadDef h, Vector3 d, float lift)
        { return HeadAt(in h, d) + HeadNormal(in h, d) * lift; }

        /// <summary>Shell lifted off the head's actual surface over an
        /// azimuth/elevation patch.</summary>
        static void Shell(Kit k, HeadDef h, Func<float, float, float> lift,
            float az0, float az1, float el0, float el1, int nu, int nv,
            Quaternion frame, Func<float, float, bool> keep = null,
            bool evenLift = false)
        {
            // Grid parameters are mapped through Lerp onto the azimuth/elevation patch, then
            // rotated by frame before they are projected onto the head.
            k.Grid(nu, nv, (u, v) =>
            {
                float az = Mathf.Lerp(az0, az1, u), el = Mathf.Lerp(el0, el1, v);
                Vector3 d = frame * Dir(az, el);
                // lift is evaluated per azimuth/elevation, so a shell can thicken or thin across
                // its patch.
                return HeadAt(in h, d) + HeadNormal(in h, d) * lift(az, el);
            }, (u, v) => h.c, keep == null ? (Func<float, float, bool>)null : (u, v) => keep(Mathf.Lerp(az0, az1, u), Mathf.Lerp(el0, el1, v)),
            evenLift ? (u, v) => {
                Vector3 d = frame * Dir(Mathf.Lerp(az0, az1, u), Mathf.Lerp(el0, el1, v));
                return HeadNormal(in h, d);
            } : (Func<float, float, Vector3>)null);
        }

        static void Shell(Kit k, HeadDef h, float lift, float az0, float az1,
            float el0, float el1, int nu, int nv, Quaternion frame,
            Func<float, float, bool> keep = null)
        { Shell(k, h, (a, e) => lift, az0, az1, el0, el1, nu, nv, frame, keep, true); }

        /// <summary>
        /// step is measured in azimuth/elevation degrees. A segment from (0,0) to (30,0) with step
        /// 11 splits into 3 parts, sampled at 0, 10 and 20. The next segment, or the final add,
        /// supplies the end point.
        /// </summary>
        static List<Vector3> HeadPath(in HeadDef h, IList<Vector2> azEl,
            float lift, Quaternion frame, bool loop = false, float step = 11)
        {
            var pts = new List<Vector3>(azEl.Count * 2);
            // A loop also walks from the last point back to the first, and does not repeat the
            // first point at the end.
            int count = azEl.Count, n = loop ? count : count - 1;
            for (int i = 0; i < n; i++)
            {
                Vector2 a = azEl[i], b = azEl[(i + 1) % count];
                // At least one part is taken, so two identical consecutive points still produce
                // one sample.
                int parts = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / step));
                for (int p = 0; p < parts; p++)
                    pts.Add(OnHead(in h, frame * Dir(
                        Mathf.Lerp(a.x, b.x, p / (float)parts),
                        Mathf.Lerp(a.y, b.y, p / (float)parts)), lift));
            }
            if (!loop)
                pts.Add(OnHead(in h, frame * Dir(azEl[count - 1].x, azEl[count - 1].y), lift));
            return pts;
        }

        static List<Vector2> Around(float el, int n = 36, float az0 = -180,
            float az1 = 180, bool closed = true)
        {
            var pts = new List<Vector2>(n);
            // A closed ring omits az1, because -180 and 180 are the same direction. With n=36 that
            // gives 36 points 10° apart. An open arc includes both ends, giving n+1 points.
            int count = closed ? n : n + 1;
            for (int i = 0; i < count; i++) pts.Add(new Vector2(Mathf.Lerp(az0, az1, i / (float)n), el));
            return pts;
        }

        static List<Vector2> Smooth(IList<Vector2> c, int perSpan = 5)
        {
            // Fewer than three points are returned as a copy without smoothing.
            if (c.Count < 3) return new List<Vector2>(c);
            var r = new List<Vector2>();
            for (int i = 0; i < c.Count - 1; i++)
            {
                // This is a Catmull-Rom spline. At the ends the missing neighbour is replaced by
                // the end point itself, so the curve passes through every input point. The list is
                // treated as open, not closed.
                Vector2 p0 = c[Mathf.Max(0, i - 1)], p1 = c[i], p2 = c[i + 1], p3 = c[Mathf.Min(c.Count - 1, i + 2)];
                for (int s = 0; s < perSpan; s++)
                {
                    float t = s / (float)perSpan, t2 = t * t, t3 = t2 * t;
                    r.Add(.5f * (2 * p1 + (-p0 + p2) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2 + (-p0 + 3 * p1 - 3 * p2 + p3) * t3));
                }
            }
            // The output holds (Count-1)·perSpan + 1 points: 4 inputs with perSpan 5 give 16.
            r.Add(c[c.Count - 1]);
            return r;
        }

        static List<Vector2> Ellipse(float az, float el, float raz, float rel, int n = 16)
        {
            var ring = new List<Vector2>(n);
            // The n points run around the ellipse without repeating the first, which suits
            // HeadPath with loop set.
            for (int i = 0; i < n; i++)
            { float a = i / (float)n * Mathf.PI * 2; ring.Add(new Vector2(az + Mathf.Cos(a) * raz, el + Mathf.Sin(a) * rel)); }
            return ring;
        }

        static Vector2 V(float az, float el) { return new Vector2(az, el); }

        /// <summary>A little dished dot sunk into the skin to act as an eye or
        /// mouth, aligned to its own surface normal.</summary>
        static void SurfaceDot(Kit k, in HeadDef h, float az, float el,
            float rx, float ry, float depth, float roll, float sink = .45f,
            Quaternion? frame = null)
        {
            Vector3 c = (frame ?? Quaternion.identity) * Dir(az, el),
                    n = HeadNormal(in h, c), p = HeadAt(in h, c) - n * depth * sink;
            Vector3 up = Vector3.ProjectOnPlane(Vector3.up, n);
            // When the normal is nearly vertical the projected up vector vanishes, so forward is
            // used to keep LookRotation defined.
            if (up.sqrMagnitude < 1e-6f) up = Vector3.forward;
            // roll turns the dot about its own normal after the dot's z axis has been aimed along
            // that normal.
            var rot = Quaternion.AngleAxis(roll, n) * Quaternion.LookRotation(n, up.normalized);
            k.Ellipsoid(p, new Vector3(rx, ry, depth), rot, 10, 6);
        }

        /// <summary>
        /// GasMask, Hockey and PaperBag appear in both lists, so with them neither eyes nor mouth
        /// are drawn.
        /// </summary>
        static bool MaskHidesEyes(CharacterLook.Mask m)
        { return m == CharacterLook.Mask.GasMask || m == CharacterLook.Mask.Hockey || m == CharacterLook.Mask.Goggles || m == CharacterLook.Mask.Shades || m == CharacterLook.Mask.PaperBag; }

        static bool MaskHidesMouth(CharacterLook.Mask m)
        { return m == CharacterLook.Mask.Bandana || m == CharacterLook.Mask.Balaclava || m == CharacterLook.Mask.GasMask || m == CharacterLook.Mask.Hockey || m == CharacterLook.Mask.PaperBag || m == CharacterLook.Mask.Surgical; }

        static void DressHead(CharacterLook look, List<Piece> pieces)
        {
            // Clamping sends out-of-range head values to the first or last entry instead of
            // throwing.
            var h = Heads[Mathf.Clamp((int)look.head, 0, Heads.Length - 1)];
            // A paper bag replaces the whole visible head, so skull and face are skipped and the
            // hat uses the Bag surface instead.
            bool bagHold = look.mask == CharacterLook.Mask.PaperBag;

            if (!bagHold)
            {
                // skull, without seam
                Add(pieces, "head:" + h.key, CharacterLook.Tint.Body, k =>
                {
                    k.ch = 2;
                    k.Grid(20, SegCount,
                        (u, v) => HeadAt(in h, Kit.Sph(u, v)),
                        (u, v) => h.c);
                });

                bool eyes = !MaskHidesEyes(look.mask), mouth = !MaskHidesMouth(look.mask);
                // A face piece needs a non-Blank face and at least one visible feature. Its key
                // gains "e" and/or "m", so each combination of visible features gets a distinct
                // key.
                if (look.face != CharacterLook.Face.Blank && (eyes || mouth))
                    Add(pieces, "face:" + look.face + ":" + h.key + (eyes ? "e" : "") + (mouth ? "m" : ""), CharacterLook.Tint.Body, k =>
                    {
                        k.ch = 5;
                        Face(k, h, look.face, eyes, mouth);
                    });
            }

            if (look.mask != CharacterLook.Mask.None)
                Add(pieces, "mask:" + look.mask + ":" + h.key, CharacterLook.Tint.Mask, k => BuildMask(k, h, look.mask));

            if (look.hat != CharacterLook.Hat.None)
            {
                // Over a balaclava the head is puffed out slightly so the hat
                // sits clear of the fabric. Over a paper bag the hat follows
                // the bag's own surface.
                var hatHead = bagHold ? Bag : h;
                // The "+bala" suffix keeps the inflated hat's key different from the key for the
                // same hat on a bare head.
                if (look.mask == CharacterLook.Mask.Balaclava) { hatHead.inflate = 0.012f; hatHead.key += "+bala"; }
                Add(pieces, "hat:" + look.hat + ":" + hatHead.key, CharacterLook.Tint.Hat, k => BuildHat(k, hatHead, look.hat));
            }
        }
    }
}
