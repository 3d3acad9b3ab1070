/*
 * Builds a hat's geometry for a mannequin by switching on the requested hat and sending a fixed
 * recipe of primitive calls (domes, shells, brims, tubes, grids, cones, ellipsoids) to the kit.
 * Each recipe first gets an orientation from Tilt, then places its parts relative to the head with
 * OnHead, HeadPath, BandRing or HeadNormal. The kit's ch value is shared state: each assignment
 * stays in effect for every later call on k until the next assignment, so the order of assignments
 * and calls decides which parts get which ch value. Some recipes delegate whole surfaces to small
 * helper structs (CowboyCrownTop, BeretTop, BowlerDome), whose Surface and Inner methods are
 * handed to k.Grid.
 */
using System.Collections.Generic;
using UnityEngine;
using Graphite.Game;

namespace Graphite.AI
{
    public static partial class MannequinCosmetics
    {
        /// <summary>Adds the chosen hat's geometry to the kit, fitted to the
        /// head.</summary>
        private static void BuildHat(Kit k, HeadDef h, CharacterLook.Hat hat)
        {
            // The reset runs before the switch because several cases leave k.ch at a non-zero
            // value when they finish (Beanie ends at 1, Viking at 4). Without it, a later call
            // would start with the previous hat's value.
            k.ch = 0;
            switch (hat)
            {
                // Any hat value without a case of its own adds no geometry and leaves k.ch at 0.
                default:
                    return;

                case CharacterLook.Hat.Helmet:
                {
                    // A low dome over the head with a short visor at the front.
                    Quaternion f = Tilt(-7f, 0f, 0f);
                    k.ch = 0;
                    Dome(k, h, JacketD, 1f, f, 0.0085f, 30, 9);
                    // The visor spans azimuth -58 to 58 and its width follows an ellipse of
                    // half-span 60: 0.042 at az 0, about 0.036 at az 30 and about 0.011 at az 58.
                    // Max(0, …) keeps the square-root argument from going negative if az passes
                    // 60.
                    Brim(k, h, 1f, 0.016f, f, -58f, 58f,
                        az => 0.042f * Mathf.Sqrt(Mathf.Max(0f, 1f - Sq(az / 60f))),
                        (az, v) => -0.006f * v, ShirtD, 16, 3);
                    break;
                }

                case CharacterLook.Hat.Beanie:
                {
                    // A dome with a folded cuff round its rim and a pompom on top.
                    Quaternion f = Tilt(-11f, 0f, 0f);
                    Dome(k, h, 0.011f, -6f, f);
                    // The cuff is a shell band from elevation -9 to 9 all the way round, and the
                    // two tubes that follow trace its lower and upper edges at those same
                    // elevations.
                    Shell(k, h, JacketD, -180f, 180f, -9f, 9f, 30, 2, f);
                    k.Tube(HeadPath(h, Around(-9f, 30, -180f, 180f), 0.015f, f, false), 0.0085f, 6);
                    k.Tube(HeadPath(h, Around(9f, 30, -180f, 180f), 0.015f, f, false), 0.0085f, 6);
                    k.ch = 1;
                    // The pompom sits 0.036 out from the head along the tilted up direction, so it
                    // follows the beanie's backward tilt.
                    Pompom(k, OnHead(h, f * Vector3.up, 0.036f), 0.03f);
                    break;
                }

                case CharacterLook.Hat.Cap:
                case CharacterLook.Hat.BackwardsCap:
                {
                    // A crown tipped back with a stiff peak pointing out the
                    // front (or the back), a button on top and seams down the
                    // panels.
                    bool back = hat == CharacterLook.Hat.BackwardsCap;
                    // The backwards cap swaps the -14 tilt for -6 and passes 180 as Tilt's third
                    // angle. The same later calls then place the peak, seams and strap for both
                    // variants.
                    Quaternion f = back ? Tilt(-6f, 0f, 180f) : Tilt(-14f, 0f, 0f);
                    Dome(k, h, ShirtD, 6f, f, 0.0065f, 30, 9);
                    k.Ellipsoid(OnHead(h, f * Vector3.up, 0.011f),
                        new Vector3(0.011f, 0.006f, 0.011f), f);
                    // Peak width is 0.012 plus an ellipse of half-span 66: 0.080 at az 0 and about
                    // 0.029 at az 64. The droop term gives -0.016 at the outer edge in front (v 1,
                    // az 0) and -0.028 at the outer edge at az 64.
                    Brim(k, h, 6f, 0.008f, f, -64f, 64f,
                        az => 0.012f + 0.068f * Mathf.Sqrt(Mathf.Max(0f, 1f - Sq(az / 66f))),
                        (az, v) => -0.016f * v * v - 0.012f * Sq(az / 64f) * v,
                        0.0065f, 18, 4);
                    k.ch = 6;
                    // Three seams run at azimuths -60, 60 and 180, from elevation 84 down to 10,
                    // smoothed through a midpoint at 50.
                    foreach (float az in new[] { -60f, 60f, 180f })
                        k.Tube(HeadPath(h, Smooth(new[] { V(az, 84f), V(az, 50f), V(az, 10f) }), 0.0095f, f, false),
                            0.0016f, 4, false);
                    if (back)
                    {
                        k.ch = 1;
                        // A strap across the opening at the back.
                        k.Tube(HeadPath(h, Around(10f, 8, 155f, 205f, false), 0.012f, f, false), 0.0045f, 5, false);
                    }
                    break;
                }

                case CharacterLook.Hat.Cowboy:
                {
                    // A tall flat-topped crown on a wide brim that curls up at
                    // the sides, with a hatband.
                    Quaternion f = Tilt(-8f, 0f, 0f);
                    Vector3 c;
                    // BandRing returns the ring of points and hands back the ring's center through
                    // c. The crown, the top grid, the brim and the hatband are all built from that
                    // one ring and center.
                    Vector3[] ring = BandRing(h, 22f, 0.006f, f, 36, out c);
                    float rx = 0f;
                    // rx becomes the largest horizontal x-distance of any ring point from c.
                    // CowboyCrownTop receives it together with the ring.
                    foreach (Vector3 p in ring) rx = Mathf.Max(rx, Mathf.Abs(p.x - c.x));
                    Crown(k, ring, c, 0.088f, 0.86f, false, 32);
                    // The grid's top point is 0.088 above c, the same number passed to Crown just
                    // above.
                    Vector3 top = c + Vector3.up * 0.088f;
                    var crownTop = new CowboyCrownTop { ring = ring, c = c, top = top, rx = rx };
                    k.Grid(32, 5, crownTop.Surface, crownTop.Inner);
                    // The brim has a constant width of 0.088. Its lift at the outer edge (v 1) is
                    // 0.05 at az ±90, where sin² is 1, and -0.012 at az 0 and 180, where cos² is
                    // 1, so the sides curl up and the front and back dip.
                    Brim(k, h, 22f, 0.006f, f, -180f, 180f,
                        az => 0.088f,
                        (az, v) => 0.05f * v * v * Sq(Mathf.Sin(az * Mathf.Deg2Rad)) -
                                   0.012f * v * Sq(Mathf.Cos(az * Mathf.Deg2Rad)),
                        0.006f, 40, 4);
                    k.ch = 1;
                    var lace = new List<Vector3>();
                    foreach (Vector3 p in ring)
                        lace.Add(p + (p - c).normalized * 0.002f + Vector3.up * 0.014f);
                    k.Tube(lace, ShirtD, 6);
                    break;
                }

                case CharacterLook.Hat.TopHat:
                {
                    // A stovepipe: a tall crown on a brim, with a band round
                    // its base.
                    Quaternion f = Tilt(-5f, 0f, 0f);
                    Vector3 c;
                    Vector3[] ring = BandRing(h, 30f, 0.005f, f, 32, out c);
                    Crown(k, ring, c, 0.17f, 1.06f, true, 32);
                    Brim(k, h, 30f, 0.005f, f, -180f, 180f,
                        az => 0.048f,
                        (az, v) => 0.018f * v * v * Sq(Mathf.Sin(az * Mathf.Deg2Rad)),
                        0.006f, 36, 3);
                    k.ch = 1;
                    var band = new Vector3[ring.Length];
                    // The band ring is the crown's base ring pushed 0.0035 outward from c. It is
                    // then passed to Crown with 0.036 and 1.005 in place of the main crown's 0.17
                    // and 1.06.
                    for (int i = 0; i < ring.Length; i++)
                        band[i] = ring[i] + (ring[i] - c).normalized * 0.0035f;
                    Crown(k, band, c, 0.036f, 1.005f, false, 32);
                    break;
                }

                case CharacterLook.Hat.Bucket:
                {
                    // A flared bell with a sloping brim, ridged all round.
                    Quaternion f = Tilt(-6f, 0f, 0f);
                    Vector3 c;
                    Vector3[] ring = BandRing(h, 12f, 0.012f, f, 32, out c);
                    Crown(k, ring, c, 0.075f, 0.82f, true, 32);
                    Brim(k, h, 12f, 0.012f, f, -180f, 180f,
                        az => 0.056f, (az, v) => -0.036f * v, 0.006f, 36, 3);
                    k.ch = 6;
                    // Two ridges are traced over the brim at t 0.3 and 0.6. The constants 0.056
                    // and -0.036 are the brim's width and droop, so each ridge follows the brim's
                    // slope.
                    for (int rib = 1; rib <= 2; rib++)
                    {
                        var el = new List<Vector3>();
                        for (int i = 0; i < 36; i++)
                        {
                            float az = -180f + i * 10f;
                            Vector3 p = OnHead(h, f * Dir(az, 12f), 0.012f);
                            Vector3 o = p - h.c; o.y = 0f;
                            float t = rib * 0.3f;
                            // For rib 1 (t 0.3) a point moves 0.0128 outward and 0.0098 down; for
                            // rib 2 (t 0.6) it moves 0.0296 outward and 0.0206 down. The
                            // horizontal direction o comes from p minus h.c with y cleared. The 36
                            // samples step by 10°, from -180 up to 170.
                            el.Add(p + o.normalized * (0.056f * t - 0.004f) + Vector3.up * (-0.036f * t + 0.001f));
                        }
                        k.Tube(el, 0.0013f, 4);
                    }
                    break;
                }

                case CharacterLook.Hat.Beret:
                {
                    // A cap on one side and a soft flattened disc on top, with a
                    // nub right at its center.
                    Quaternion f = Tilt(-8f, -15f, 0f);
                    Vector3 c;
                    Vector3[] ring = BandRing(h, 20f, 0.007f, f, 32, out c);
                    k.Tube(ring, 0.0072f, 6);
                    Vector3 up = f * Vector3.up;
                    Vector3 disc = OnHead(h, up, 0.004f) + f * new Vector3(-0.022f, 0f, -0.01f);
                    // L is the first ring point's offset from c projected on the tilted right
                    // axis. The outline loop below uses 95% of it as its radius.
                    float L = Vector3.Dot(ring[0] - c, f * Vector3.right);
                    var soft = new BeretTop { disc = disc, f = f, up = up, ring = ring, c = c };
                    k.Grid(32, 6, soft.Disc, soft.DiscInner);
                    k.Grid(32, 4, soft.Side, soft.SideInner);
                    var sl = new List<Vector3>();
                    for (int i = 0; i < 32; i++)
                    {
                        float t = i / 32f;
                        // Each of the 32 samples turns that radius about up and adds a lift of
                        // 0.010·sin(πt). The lift is 0 at t 0, peaks at 0.010 at t 0.5 and falls
                        // toward 0 as t nears 1.
                        sl.Add(disc + Quaternion.AngleAxis(-360f * t, up) * (f * Vector3.right * (L * 0.95f)) +
                               up * (0.010f * Mathf.Sin(t * Mathf.PI)));
                    }
                    k.Tube(sl, 0.0062f, 6);
                    // The nub is a short cone 0.004 to 0.022 above the disc center, narrowing from
                    // 0.0055 to 0.0035.
                    k.Cone(disc + up * 0.004f, disc + up * 0.022f, 0.0055f, 0.0035f, 6);
                    break;
                }

                case CharacterLook.Hat.Headband:
                {
                    // A low band hugged around the forehead with a knot and two
                    // hanging tails.
                    Quaternion f = Tilt(-18f, 0f, 0f);
                    k.Tube(HeadPath(h, Around(22f, 36, -180f, 180f), 0.004f, f, false), 0.0115f, 7);
                    // The knot sits at azimuth 180, elevation 22, the band's own elevation, 0.012
                    // off the head.
                    Vector3 knot = OnHead(h, f * Dir(180f, 22f), 0.012f);
                    k.Ellipsoid(knot, new Vector3(0.017f, 0.015f, 0.013f), 8, 6);
                    foreach (float side in new[] { -1f, 1f })
                        k.Tube(new[] { knot, knot + new Vector3(side * 0.020f, -0.035f, -0.014f),
                            knot + new Vector3(side * 0.028f, -0.070f, -0.010f),
                            knot + new Vector3(side * 0.034f, -0.100f, -0.020f) },
                            t => Mathf.Lerp(ShirtD, 0.006f, t), 6, false);
                    break;
                }

                case CharacterLook.Hat.Hood:
                {
                    // A shell drawn over the head with the face opening cut out.
                    Quaternion f = Tilt(-8f, 0f, 0f);
                    // Elevation stops at 89.5 rather than 90. The predicate keeps only the cells
                    // where InsideHole is false, which leaves the face opening empty.
                    Shell(k, h, 0.024f, -180f, 180f, -70f, 89.5f, 36, 16, f,
                        (az, el) => !InsideHole(az, el));
                    // Drawstrings.
                    var el2 = new List<Vector2>();
                    for (int i = 0; i < 28; i++)
                    {
                        float a = i / 28f * Mathf.PI * 2f;
                        // The 28 drawstring samples trace a closed loop centered on elevation -14,
                        // reaching ±62 in azimuth and from -66 to 38 in elevation.
                        el2.Add(V(Mathf.Cos(a) * 62f, -14f + Mathf.Sin(a) * 52f));
                    }
                    k.Tube(HeadPath(h, el2, 0.02f, f, false), 0.0125f, 6);
                    // The part that drapes down the back of the neck.
                    k.Sheet(14, 3,
                        (u, v) =>
                        {
                            // The drape spans azimuth 96 to 264, the 168° centered on 180,
                            // opposite the azimuth 0 that the Viking nose guard uses. At v 1 an
                            // edge point has moved 0.045 outward horizontally and 0.070 down from
                            // its start at elevation -66.
                            float az = Mathf.Lerp(96f, 264f, u);
                            Vector3 p = OnHead(h, f * Dir(az, -66f), 0.024f);
                            Vector3 o = p - h.c; o.y = 0f;
                            return p + o.normalized * (0.045f * v) + Vector3.down * (0.070f * v);
                        },
                        (u, v) => OnHead(h, f * Dir(Mathf.Lerp(96f, 264f, u), -60f), 0.030f) - h.c,
                        0.008f, false);
                    break;
                }

                case CharacterLook.Hat.Headphones:
                {
                    // An arc over the crown joined to padded ear cups that sit
                    // just off the sides of the head.
                    var path = new List<Vector3>();
                    for (int i = 0; i <= 20; i++)
                    {
                        float a = Mathf.Lerp(-96f, 96f, i / 20f) * Mathf.Deg2Rad;
                        // The 21 arc samples sweep from -96° to 96° in the x–y plane, with a fixed
                        // z of 0.06 before normalizing, so the band ends just below horizontal on
                        // each side.
                        path.Add(OnHead(h, new Vector3(Mathf.Sin(a), Mathf.Cos(a), 0.06f).normalized, 0.017f));
                    }
                    k.Tube(path, 0.0085f, 7, false);
                    foreach (float side in new[] { -1f, 1f })
                    {
                        Vector3 g = Dir(side * 90f, -7f);
                        Vector3 ear = OnHead(h, g, 0.003f);
                        Vector3 hhn = HeadNormal(h, g);
                        k.ch = 3;
                        // The pad runs from 0.004 inside to 0.012 outside the ear point along the
                        // head normal. The cup starts at 0.010, so the two overlap by 0.002, and
                        // it narrows from radius 0.039 to 0.034.
                        k.Cyl(ear - hhn * 0.004f, ear + hhn * 0.012f, 0.041f, 0.041f, 16, true, true, 1f);
                        k.ch = 0;
                        k.Cyl(ear + hhn * 0.010f, ear + hhn * 0.036f, 0.039f, 0.034f, 16, true, true, 1f);
                        k.ch = 1;
                        var el = new List<Vector3>();
                        // side2 and up2 are both perpendicular to hhn, so the 16-point trim ring
                        // lies in the plane facing away from the head, 0.037 out and with radius
                        // JacketD.
                        Vector3 side2 = Vector3.Cross(hhn, Vector3.up).normalized;
                        Vector3 up2 = Vector3.Cross(hhn, side2);
                        for (int i = 0; i < 16; i++)
                        {
                            float a = i / 16f * Mathf.PI * 2f;
                            el.Add(ear + hhn * 0.037f + (side2 * Mathf.Cos(a) + up2 * Mathf.Sin(a)) * JacketD);
                        }
                        k.Tube(el, 0.004f, 5);
                        // Resetting to 0 means the band arc and both cups start from the same ch
                        // value, and the case ends at 0.
                        k.ch = 0;
                    }
                    break;
                }

                case CharacterLook.Hat.Bowler:
                {
                    // A hard round crown, narrower near the top, with a brim
                    // curled up at the sides and a band.
                    Quaternion f = Tilt(-6f, 0f, 0f);
                    Vector3 c;
                    Vector3[] ring = BandRing(h, 26f, 0.006f, f, 32, out c);
                    var dome = new BowlerDome { ring = ring, c = c };
                    k.Grid(32, 9, dome.Surface, dome.Inner);
                    Brim(k, h, 26f, 0.006f, f, -180f, 180f,
                        az => 0.034f,
                        (az, v) => 0.02f * v * v * Sq(Mathf.Sin(az * Mathf.Deg2Rad)),
                        0.0055f, 36, 3);
                    k.ch = 1;
                    var lace = new List<Vector3>();
                    // Same band construction as the cowboy hat, but raised 0.010 instead of 0.014
                    // and drawn thicker.
                    foreach (Vector3 p in ring) lace.Add(p + (p - c).normalized * 0.002f + Vector3.up * 0.010f);
                    k.Tube(lace, 0.0075f, 6);
                    break;
                }

                case CharacterLook.Hat.Party:
                {
                    // A cone that points up and a little back, with a stack of
                    // colored bands and a pompom at the tip.
                    Quaternion f = Tilt(-4f, 12f, 0f);
                    Vector3 tip = f * Dir(0f, 78f);
                    // The negative offset puts the cone's base 0.012 inside the head surface.
                    Vector3 basePt = OnHead(h, tip, -0.012f);
                    // The axis is the average of the head normal at that point and the tilted up
                    // direction, so the cone leans between them.
                    Vector3 axis = (HeadNormal(h, tip) + f * Vector3.up).normalized;
                    k.Cone(basePt, basePt + axis * 0.18f, 0.064f, 0f, 18);
                    k.ch = 1;
                    for (int i = 0; i < 3; i++)
                    {
                        // Bands cover f 0.16–0.25, 0.42–0.51 and 0.68–0.77 of the 0.18 cone
                        // height. Their radii follow the cone's linear taper, 0.064·(1−f), plus
                        // 0.0018; at f 0.16 this gives about 0.0556.
                        float f0 = 0.16f + i * 0.26f, f1 = f0 + 0.09f;
                        k.Cyl(basePt + axis * 0.18f * f0, basePt + axis * 0.18f * f1,
                            0.064f * (1f - f0) + 0.0018f, 0.064f * (1f - f1) + 0.0018f, 18, false, false);
                    }
                    // The pompom center sits at 0.185 along the axis, just past the cone tip at
                    // 0.18.
                    Pompom(k, basePt + axis * 0.185f, 0.022f);
                    break;
                }

                case CharacterLook.Hat.Crown:
                {
                    // A band with seven points standing above it, each topped by a ball, and a
                    // bead on the band below each point.
                    Quaternion f = Tilt(-4f, 0f, 0f);
                    Vector3 c;
                    Vector3[] ring = BandRing(h, 34f, 0.004f, f, 28, out c);
                    k.ch = 7;
                    Crown(k, ring, c, 0.04f, 1.04f, false, 28);
                    for (int i = 0; i < 7; i++)
                    {
                        float u = i / 7f;
                        Vector3 Wall(float u2) { Vector3 o = RingAt(ring, u2) - c; o.y = 0f; return c + o * 1.04f + Vector3.up * 0.036f; }
                        // Wall maps a ring parameter to the band's outer surface: the horizontal
                        // offset from c is scaled by 1.04 and raised 0.036. a and b lie 0.065 on
                        // either side of the point's center u.
                        Vector3 a = Wall(u - 0.065f), b = Wall(u + 0.065f), m = Wall(u);
                        Vector3 oo = m - c; oo.y = 0f; oo = oo.normalized;
                        // tw is 6% of the base width, so the top of each point is much narrower
                        // than its base.
                        Vector3 tw = (b - a) * 0.06f;
                        Vector3 tip = m + Vector3.up * 0.050f + oo * 0.010f;
                        // The eight corners form a slab: the base quad is 0.006 thick across the
                        // radial direction, and the tip quad is 0.005 thick, 2·tw wide, 0.050
                        // higher and 0.010 further out.
                        k.Hexa(new[] { a - oo * 0.003f, b - oo * 0.003f, b + oo * 0.003f, a + oo * 0.003f,
                            tip - oo * 0.0025f - tw, tip - oo * 0.0025f + tw, tip + oo * 0.0025f + tw, tip + oo * 0.0025f - tw });
                        k.Ellipsoid(tip + Vector3.up * 0.005f, Vector3.one * 0.0075f);
                        k.ch = 1;
                        Vector3 RadialAt(Vector3[] rr, float u2) { Vector3 o = RingAt(rr, u2) - c; o.y = 0f; return o; }
                        Vector3 g = RadialAt(ring, u);
                        // Each bead sits at 1.06 of the ring's horizontal radius and 0.018 up,
                        // directly below its point. It is drawn with ch 1, and ch goes back to 7
                        // so the next point starts the same way.
                        k.Ellipsoid(c + g * 1.06f + Vector3.up * 0.018f, new Vector3(0.0085f, 0.0085f, 0.0085f));
                        k.ch = 7;
                    }
                    break;
                }

                case CharacterLook.Hat.Viking:
                {
                    // A domed helmet with a rim, a ridge over the top, a nose
                    // guard down the front and two curved horns.
                    Quaternion f = Tilt(-6f, 0f, 0f);
                    k.ch = 7;
                    Dome(k, h, 0.019f, 3f, f);
                    k.ch = 0;
                    k.Tube(HeadPath(h, Around(4f, 32, -180f, 180f), 0.019f, f, false), 0.0105f, 7);
                    // The ridge runs at azimuth 0 from the rim elevation 4 over the top to 89.
                    k.Tube(HeadPath(h, Smooth(new[] { V(0f, 4f), V(0f, 40f), V(0f, 89f) }), 0.019f, f, false), 0.007f, 6, false);
                    Vector3 top = OnHead(h, Dir(0f, 2f), 0.020f);
                    Vector3 bottom = OnHead(h, Dir(0f, -24f), 0.017f);
                    // The nose guard tapers from a 0.024 by 0.008 section at elevation 2 to 0.014
                    // by 0.007 at elevation -24. It is turned so its local up points along bottom
                    // minus top.
                    k.Taper(top, new Vector2(0.024f, 0.008f),
                        bottom, new Vector2(0.014f, 0.007f), Quaternion.FromToRotation(Vector3.up, bottom - top));
                    k.ch = 4;
                    foreach (float side in new[] { -1f, 1f })
                    {
                        Vector3 start = OnHead(h, f * Dir(side * 78f, 30f), 0.010f);
                        var el = Smooth(new[] { V(0f, 0f), V(0.050f, 0.025f), V(0.085f, 0.070f), V(0.088f, 0.125f) }, 4);
                        var chain = new List<Vector3>();
                        // The horn bends in z by 0.35·y²/0.125: about 0.014 at y 0.07 and about
                        // 0.044 at its top, y 0.125. Its x is mirrored by side.
                        foreach (Vector2 p in el) chain.Add(start + new Vector3(side * p.x, p.y, 0.35f * p.y * p.y / 0.125f));
                        // Thickness narrows from JacketD at the head to 0.003 at the horn tip.
                        k.Tube(chain, t => Mathf.Lerp(JacketD, 0.003f, t), 10, false, false);
                    }
                    break;
                }

                case CharacterLook.Hat.Mohawk:
                {
                    // One crest over the top from brow to nape, with a row of
                    // quills leaning back.
                    var el = new List<Vector3>();
                    for (int i = 0; i <= 16; i++)
                    {
                        // The crest's 17 samples lie in the x = 0 plane, from 28° to 172° measured
                        // from +z, so it runs from one side of the top to the other.
                        float a = Mathf.Lerp(28f, 172f, i / 16f) * Mathf.Deg2Rad;
                        el.Add(OnHead(h, new Vector3(0f, Mathf.Sin(a), Mathf.Cos(a)), 0.003f));
                    }
                    k.Tube(el, 0.016f, 6, false);
                    for (int i = 0; i < 9; i++)
                    {
                        float a = Mathf.Lerp(34f, 165f, i / 8f) * Mathf.Deg2Rad;
                        Vector3 n = new Vector3(0f, Mathf.Sin(a), Mathf.Cos(a));
                        Vector3 baseP = OnHead(h, n, -0.004f);
                        Vector3 hn = HeadNormal(h, n);
                        // Adding (0, 0.15, -0.45) to the head normal leans every quill toward -z,
                        // the direction in which the crest's angle grows.
                        Vector3 dir = (hn + new Vector3(0f, 0.15f, -0.45f)).normalized;
                        // Quill length follows a sine: 0.060 at both ends and 0.082 at the middle
                        // quill (i 4).
                        float len = 0.060f + 0.022f * Mathf.Sin(i / 8f * Mathf.PI);
                        k.Cone(baseP, baseP + dir * len, JacketD, 0f, 8);
                    }
                    break;
                }

                case CharacterLook.Hat.Afro:
                {
                    // A thick, lumpy shell of curls that swells out above the
                    // hairline, with a band round its base.
                    Quaternion f = Tilt(-30f, 0f, 0f);
                    Shell(k, h,
                        (az, el) =>
                        {
                            // rise is 0 at elevation -12 or lower and 1 at 14 or higher, with a
                            // smooth blend between.
                            float rise = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-12f, 14f, el));
                            float curl = ShirtD * Mathf.Sin(az * 0.21f) * Mathf.Sin(el * 0.27f + 1f) +
                                         0.006f * Mathf.Sin(az * 0.43f + el * 0.31f);
                            // Below the hairline the shell sits 0.012 off the head. Above it, it
                            // swells to 0.064 plus the curl term, whose two sine waves add up to
                            // at most ShirtD + 0.006.
                            return 0.012f + (0.052f + curl) * rise;
                        },
                        -180f, 180f, -12f, 89.5f, 34, 12, f, null, false);
                    // The base band runs along elevation -12, the shell's own lower edge.
                    k.Tube(HeadPath(h, Around(-12f, 34, -180f, 180f), 0.006f, f, false), 0.011f, 6);
                    break;
                }

                case CharacterLook.Hat.Propeller:
                {
                    // A cap in four alternating panels with a peak, and a
                    // propeller on a short stem at the top.
                    Quaternion f = Tilt(-10f, 0f, 0f);
                    for (int s = 0; s < 4; s++)
                    {
                        // Four 90° shells cover the full circle, starting at -180, -90, 0 and 90.
                        // Their ch values alternate 0, 1, 0, 1.
                        k.ch = s % 2 == 1 ? 1 : 0;
                        Shell(k, h, 0.010f,
                            -180f + s * 90f, -90f + s * 90f, 4f, 89.5f, 8, 9, f);
                    }
                    k.ch = 0;
                    k.Tube(HeadPath(h, Around(4f, 32, -180f, 180f), 0.007f, f, false), 0.0065f, 6);
                    // The peak width is 0.010 plus an ellipse of half-span 57, giving 0.060 at az
                    // 0.
                    Brim(k, h, 4f, ShirtD, f, -55f, 55f,
                        az => 0.010f + 0.050f * Mathf.Sqrt(Mathf.Max(0f, 1f - Sq(az / 57f))),
                        (az, v) => -0.012f * v * v, 0.006f, 16, 3);
                    Vector3 top = OnHead(h, f * Vector3.up, 0.010f);
                    Vector3 normal = f * Vector3.up;
                    k.ch = 3;
                    // The stem runs from 0.004 below the cap top to 0.026 above it. The hub sits
                    // at 0.028, just past the stem's end.
                    k.Cyl(top - normal * 0.004f,
                        top + normal * 0.026f,
                        0.0045f, 0.0045f, 6);
                    k.ch = 1;
                    Vector3 hub = top + normal * 0.028f;
                    k.Ellipsoid(hub, Vector3.one * 0.008f, 8, 5);
                    // The two blades sit at opposite offsets from the hub and are flattened to
                    // 0.0035 thick. They share the -22° turn but have opposite ±8° tilts.
                    k.Ellipsoid(hub + f * new Vector3(0.030f, 0f, 0.012f),
                        new Vector3(0.032f, 0.0035f, 0.011f), f * Quaternion.Euler(0f, -22f, 8f), 10, 5);
                    k.Ellipsoid(hub + f * new Vector3(-0.030f, 0f, -0.012f),
                        new Vector3(0.032f, 0.0035f, 0.011f), f * Quaternion.Euler(0f, -22f, -8f), 10, 5);
                    break;
                }
            }
        }
    }
}
