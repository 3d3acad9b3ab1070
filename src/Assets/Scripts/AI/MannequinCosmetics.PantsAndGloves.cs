/*
 * Builds the pants and glove pieces of the mannequin's cosmetic geometry as a series of Kit
 * primitive calls at fixed local offsets, changing k.ch between groups of calls. PantsHips,
 * PantsThigh and PantsShin each build one leg segment for a pants kind; Kilt takes its own
 * early-return branch in the hip and thigh. CamoDots and LimbDots scatter seeded pseudo-random
 * dots for Camo. Bib builds a front panel and straps through the torso helpers, and Glove builds
 * one style per gloves kind. Each method sets k.ch before its first primitive, so none relies on
 * the value an earlier call left behind.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PN = Graphite.Game.CharacterLook.Pants;
using GV = Graphite.Game.CharacterLook.Gloves;

namespace Graphite.AI
{
    /// <summary>
    /// Cosmetic mesh geometry for the mannequin layers, built from <see cref="Kit"/>
    /// ellipsoids, cylinders, boxes and extrusion tubes in sub-materials selected by submesh index.
    /// </summary>
    public static partial class MannequinCosmetics
    {
        /// <summary>
        /// Kilt gets a pleated skirt and its own waistband, then returns. Every other kind gets a
        /// hip ellipsoid and a waistband tube, then the extras from the switch, then camo dots. A
        /// kind the switch does not name, such as Shorts, gets only the base ellipsoid and band.
        /// </summary>
        static void PantsHips(Kit k, PN p)
        {
            k.ch = 0;
            if (p == PN.Kilt)
            {
                k.Ellipsoid(new Vector3(0, -0.005f, 0), new Vector3(0.163f, 0.11f, 0.11f), 18, 10);
                // The 40 by 3 sheet wraps once round the waist (a = u·2π), and v runs down from y
                // 0.07 to −0.15 while the radii flare from 0.13/0.092 to 0.21/0.158. The pleat
                // term pl = 0.006·sin(40πu)·v makes 20 cycles round the hem and is zero at the
                // waist, where v = 0. For example, u = 0.0125 and v = 1 give sin(π/2) = 1, so pl =
                // 0.006 and rx = 0.216.
                k.Sheet(40, 3, (u, v) =>
                {
                    float a = u * Mathf.PI * 2f;
                    float pl = 0.006f * Mathf.Sin(u * Mathf.PI * 40) * v;
                    float rx = Mathf.Lerp(0.13f, 0.21f, v) + pl, rz = Mathf.Lerp(0.092f, 0.158f, v) + pl;
                    return new Vector3(Mathf.Sin(a) * rx, Mathf.Lerp(0.07f, -0.15f, v), Mathf.Cos(a) * rz);
                }, (u, v) => new Vector3(Mathf.Sin(u * Mathf.PI * 2), 0, Mathf.Cos(u * Mathf.PI * 2)), 0.005f, true);
                k.ch = 1;
                k.Tube(OvalRing(new Vector3(0, 0.068f, 0), 0.133f, 0.095f, 28), ShirtD, 6, true, true);
                return;
            }
            // These four kinds get a hip ellipsoid 0.004 larger on each axis: 0.170 × 0.116 ×
            // 0.116 instead of 0.166 × 0.112 × 0.112.
            bool elastic = p == PN.Joggers || p == PN.Cargo || p == PN.Camo || p == PN.Overalls;
            k.Ellipsoid(new Vector3(0, -0.005f, 0), new Vector3(0.166f, 0.112f, 0.112f)
                + (elastic ? Vector3.one * 0.004f : Vector3.zero), 18, 10);
            k.Tube(OvalRing(new Vector3(0, 0.07f, 0), 0.127f, 0.087f, 28), 0.0095f, 6, true, true);
            switch (p)
            {
                // The overlay band is slightly larger than the base band (0.130 × 0.090 against
                // 0.127 × 0.087) and thicker (0.0105 against 0.0095), so it sits outside it. Jeans
                // use ch 1 for it, while Cargo and Camo use ch 3.
                case PN.Cargo: case PN.Jeans: case PN.Camo:
                    k.ch = p == PN.Jeans ? 1 : 3;
                    k.Tube(OvalRing(new Vector3(0, 0.07f, 0), 0.130f, 0.090f, 28), 0.0105f, 6, true, true);
                    k.ch = 7;
                    k.Box(new Vector3(0, 0.07f, 0.1f), new Vector3(0.038f, 0.028f, 0.01f), 0.003f);
                    if (p == PN.Jeans)
                    {
                        k.ch = 0;
                        // Two back pockets, mirrored by s, sit at z −0.098 and are turned ±22°
                        // about y so they follow the curve of the seat.
                        foreach (float s in new[] { -1f, 1f })
                            k.Box(new Vector3(s * 0.07f, -0.025f, -0.098f), new Vector3(0.06f, 0.065f, 0.008f),
                                Quaternion.Euler(10, s * 22f, 0), 0.003f);
                        k.ch = 6;
                        foreach (float s in new[] { -1f, 1f })
                        {
                            // Each front stitch curve has 7 points. x eases out from 0.07 to 0.135
                            // along sin(t·π/2), and y eases from 0.055 to −0.010. z comes from sq
                            // as 0.116·√max(0, sq) + 0.001; the Max keeps Sqrt from getting a
                            // negative argument, so a point beyond the limit drops to z 0.001.
                            var path = new List<Vector3>();
                            for (int i = 0; i <= 6; i++)
                            {
                                float t = i / 6f;
                                float x = s * Mathf.Lerp(0.07f, 0.135f, Mathf.Sin(t * Mathf.PI * 0.5f));
                                float y = Mathf.Lerp(0.055f, -0.010f, 1f - Mathf.Cos(t * Mathf.PI * 0.5f));
                                float sq = 1f - Sq(x / 0.17f) - Sq((y + 0.005f) / 0.116f);
                                path.Add(new Vector3(x, y, 0.116f * Mathf.Sqrt(Mathf.Max(0, sq)) + 0.001f));
                            }
                            k.Tube(path, 0.0016f, 4, false, true);
                        }
                    }
                    break;
                case PN.Joggers: case PN.Track:
                    k.ch = 4;
                    // Two three-point front tubes, mirrored in x about ±0.015 to ±0.02, run down
                    // from y 0.07 to −0.01 with z growing from 0.098 to 0.108.
                    foreach (float s in new[] { -1f, 1f })
                        k.Tube(new[] { new Vector3(s * 0.015f, 0.07f, 0.098f), new Vector3(s * 0.02f, 0.03f, 0.106f), new Vector3(s * 0.017f, -0.01f, 0.108f) }, 0.0032f, 4, false, true);
                    break;
                case PN.Overalls:
                    k.ch = 1;
                    // LookRotation(s, 0, 1) yaws each small ellipsoid 45° outward from the front,
                    // at x ±0.12.
                    foreach (float s in new[] { -1f, 1f })
                        k.Ellipsoid(new Vector3(s * 0.12f, 0.06f, 0.06f), new Vector3(0.008f, 0.008f, 0.005f),
                            Quaternion.LookRotation(new Vector3(s, 0, 1)), 8, 5);
                    break;
            }
            // The dot volume's x and y semi-axes plus the 0.002 lift in CamoDots equal the elastic
            // hip ellipsoid's: 0.168 + 0.002 = 0.170 and 0.114 + 0.002 = 0.116.
            if (p == PN.Camo) CamoDots(k, new Vector3(0, -0.005f, 0), 0.168f, 0.114f, 6, 3);
        }

        /// <summary>Small darker dots in a camo pattern, wrapped onto an ellipsoid torso volume.</summary>
        static void CamoDots(Kit k, Vector3 c, float rx, float ry, int count, int seed)
        {
            k.ch = 1;
            // A fixed seed gives the same dot layout on every call.
            var rnd = new System.Random(seed);
            for (int i = 0; i < count; i++)
            {
                float u = (float)rnd.NextDouble() * Mathf.PI * 2f;
                // v acts as the sine of latitude, limited to [−0.7, 0.5], so no dot lands near the
                // poles. r = √(1 − v²) keeps nrm unit length; for example, v = 0.5 gives r ≈
                // 0.866.
                float v = Mathf.Lerp(-0.7f, 0.5f, (float)rnd.NextDouble());
                float r = Mathf.Sqrt(1f - v * v);
                var nrm = new Vector3(Mathf.Sin(u) * r, v, Mathf.Cos(u) * r);
                // The z axis uses rx·0.7, so the volume is flattened front to back. The 0.002
                // added on every axis lifts each dot off the surface.
                var p = c + new Vector3(nrm.x * (rx + 0.002f), nrm.y * (ry + 0.002f), nrm.z * (rx * 0.7f + 0.002f));
                SurfDot(k, p, nrm, 0.020f + 0.012f * (float)rnd.NextDouble(),
                    0.013f + 0.008f * (float)rnd.NextDouble(), 0.004f);
            }
        }

        /// <summary>Small darker ellipse dots around a cylindrical limb segment (radius = sampled r(y)).</summary>
        static void LimbDots(Kit k, float y0, float y1, float r0, float r1, int count, int seed)
        {
            k.ch = 1;
            var rnd = new System.Random(seed);
            for (int i = 0; i < count; i++)
            {
                // The same t picks both the height and the lerped radius, so dots follow the taper
                // from r0 to r1 between y0 and y1.
                float t = (float)rnd.NextDouble();
                float u = (float)rnd.NextDouble() * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Sin(u), 0, Mathf.Cos(u));
                var pos = new Vector3(0, Mathf.Lerp(y0, y1, t), 0) + dir * (Mathf.Lerp(r0, r1, t) + 0.001f);
                // LookRotation points the ellipsoid's local z outward along dir, and the extra
                // roll of −25° to +25° about that axis varies each dot's slant.
                var look = Quaternion.LookRotation(dir, Vector3.up) * Quaternion.Euler(0, 0, (float)rnd.NextDouble() * 50f - 25f);
                // The position is at radius + 0.001 − 0.0015, which is radius − 0.0005. With a
                // 0.004 z half-depth, each dot therefore pokes partly through the limb surface.
                k.Ellipsoid(pos - dir * 0.0015f, new Vector3(0.016f + 0.010f * (float)rnd.NextDouble(),
                    0.024f + 0.012f * (float)rnd.NextDouble(), 0.004f), look, 8, 5);
            }
        }

        /// <summary>
        /// Kilt builds a wrap panel with trim bands and returns. Shorts get a short cylinder and a
        /// hem band and return. Every other kind gets a full tapered thigh down to y −0.425, capped
        /// by an ellipsoid, plus its extras.
        /// </summary>
        static void PantsThigh(Kit k, PN p)
        {
            k.ch = 0;
            if (p == PN.Kilt)
            {
                k.Sheet(20, 4, (u, v) =>
                {
                    // The angle sweeps from −100° to 276°, a 376° span, so the two ends overlap by
                    // 16° like a wrapped skirt.
                    float a = Mathf.Lerp(-100f, 276f, u) * Mathf.Deg2Rad; // wrap kilt, overlapping round the leg
                    // There are ten pleat cycles. The factor (0.4 + v) keeps some pleat depth at
                    // the top edge.
                    float pl = 0.006f * Mathf.Sin(u * Mathf.PI * 20) * (0.4f + v);
                    float rx = Mathf.Lerp(0.098f, 0.120f, v) + pl;
                    return new Vector3(0.012f + Mathf.Sin(a) * rx, Mathf.Lerp(-0.06f, -0.36f, v), Mathf.Cos(a) * rx * 0.95f);
                }, (u, v) => { float a = Mathf.Lerp(-100f, 276f, u) * Mathf.Deg2Rad; return new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)); }, 0.005f, false);
                k.ch = 1;
                // Two trim bands follow the same 376° sweep at fixed heights. For yy = −0.16, s =
                // 0.333 and rx = 0.098 + 0.022·0.333 + 0.0075 ≈ 0.1128. The 0.0075 offset clears
                // the pleat amplitude there, 0.006·0.733 ≈ 0.0044.
                foreach (float yy in new[] { -0.16f, -0.30f })
                {
                    var path = new List<Vector3>();
                    for (int i = 0; i <= 20; i++)
                    {
                        float a = Mathf.Lerp(-100f, 276f, i / 20f) * Mathf.Deg2Rad;
                        float s = Mathf.InverseLerp(-0.06f, -0.36f, yy);
                        float rx = Mathf.Lerp(0.098f, 0.120f, s) + 0.0075f;
                        path.Add(new Vector3(0.012f + Mathf.Sin(a) * rx, yy, Mathf.Cos(a) * rx * 0.95f));
                    }
                    k.Tube(path, 0.004f, 4, false, false);
                }
                return;
            }
            bool shorts = p == PN.Shorts;
            bool wide = p == PN.Cargo || p == PN.Joggers || p == PN.Camo || p == PN.Overalls;
            // a0 and b0 are the thigh radius at the top and at the knee. They are also reused by
            // the seam, stripes and dots below, so those sit on the cylinder's surface.
            float a0 = wide ? 0.090f : 0.086f;
            float b0 = wide ? 0.068f : 0.064f;
            k.Ellipsoid(new Vector3(0, -0.030f, 0), Vector3.one * a0, 14, 8);
            if (shorts)
            {
                k.Cyl(new Vector3(0, -0.030f, 0), new Vector3(0, -0.25f, 0), 0.091f, 0.084f, 14, false, false, 1f);
                // The hem band overlaps the lower end of the short leg (from −0.23 to −0.27
                // against an end at −0.25).
                k.Cyl(new Vector3(0, -0.23f, 0), new Vector3(0, -0.27f, 0), 0.087f, 0.087f, 14, false, true, 1f);
                return;
            }
            k.Cyl(new Vector3(0, -0.030f, 0), new Vector3(0, -0.425f, 0), a0, b0, 14, false, false, 1f);
            k.Ellipsoid(new Vector3(0, -0.425f, 0), Vector3.one * b0, 12, 7);
            switch (p)
            {
                case PN.Cargo: case PN.Camo:
                    k.Box(new Vector3(0.081f, -0.200f, 0.004f), new Vector3(0.024f, 0.100f, 0.075f), Quaternion.Euler(0, 0, 4), 0.006f);
                    k.Box(new Vector3(0.091f, -0.153f, 0.004f), new Vector3(0.012f, 0.026f, 0.08f), Quaternion.Euler(0, 0, 4), 0.004f);
                    if (p == PN.Camo) LimbDots(k, -0.05f, -0.400f, a0, b0, 9, 11);
                    break;
                case PN.Jeans:
                    k.ch = 6;
                    // The side seam runs at radius + 0.0005, with its middle point at the average
                    // radius. For Jeans this is 0.086 + 0.0005 at the top, 0.0755 in the middle
                    // and 0.0645 at the knee.
                    k.Tube(new[] { new Vector3(a0 + 0.0005f, -0.06f, 0), new Vector3((a0 + b0) * 0.5f + 0.0005f, -0.23f, 0), new Vector3(b0 + 0.0005f, -0.42f, 0) }, 0.0016f, 4, false, true);
                    break;
                case PN.Track:
                    k.ch = 1;
                    // Two stripes sit at z ±0.011, on either side of the outer seam line.
                    foreach (float sx in new[] { -0.011f, 0.011f })
                        k.Tube(new[] { new Vector3(a0 + 0.0005f, -0.04f, sx), new Vector3((a0 + b0) * 0.5f + 0.0005f, -0.23f, sx), new Vector3(b0 + 0.0005f, -0.43f, sx) }, 0.0048f, 4, false, true);
                    break;
                case PN.Overalls:
                    k.Box(new Vector3(0.040f, -0.13f, -0.072f), new Vector3(0.05f, 0.05f, 0.012f), Quaternion.Euler(0, 30, 0), 0.003f);
                    break;
            }
        }

        static void PantsShin(Kit k, PN p)
        {
            k.ch = 0;
            bool wide = p == PN.Cargo || p == PN.Camo || p == PN.Overalls;
            // r is the knee radius and ar is the ankle radius. Joggers get the narrowest ankle
            // (0.049); unlike in PantsThigh, Joggers are not counted as wide here.
            float r = wide ? 0.068f : 0.066f, ar = p == PN.Joggers ? 0.049f : (wide ? 0.056f : 0.054f);
            k.Ellipsoid(Vector3.zero, Vector3.one * r, 12, 7);
            k.Cyl(Vector3.zero, new Vector3(0, -0.395f, 0), r, ar, 14, false, false, 1f);
            if (p == PN.Jeans)
            {
                // For Jeans, a hem band flares slightly past ar. A second band with ch 4 sits
                // 0.0065 out, and a seam with ch 6 runs down the outer side.
                k.Cyl(new Vector3(0, -0.390f, 0), new Vector3(0, -0.425f, 0), ar + 0.002f, ar + 0.003f, 14, false, true, 1f);
                k.ch = 4;
                k.Cyl(new Vector3(0, -0.385f, 0), new Vector3(0, -0.408f, 0), ar + 0.0065f, ar + 0.0065f, 14, true, true, 1f);
                k.ch = 6;
                k.Tube(new[] { new Vector3(r + 0.0005f, -0.020f, 0), new Vector3(ar + 0.0015f, -0.38f, 0) }, 0.0016f, 4, false, true);
            }
            else if (p == PN.Joggers)
            {
                // The joggers cuff narrows to 0.051–0.050 and overlaps the leg's last 0.020.
                k.Cyl(new Vector3(0, -0.375f, 0), new Vector3(0, -0.425f, 0), 0.051f, 0.050f, 14, false, true, 1f);
            }
            else k.Cyl(new Vector3(0, -0.390f, 0), new Vector3(0, -0.428f, 0), ar + 0.001f, ar + 0.004f, 14, false, true, 1f);
            if (p == PN.Track)
            {
                k.ch = 1;
                foreach (float sx in new[] { -0.011f, 0.011f })
                    k.Tube(new[] { new Vector3(r + 0.0005f, -0.010f, sx), new Vector3(ar + 0.0015f, -0.41f, sx) }, 0.0048f, 4, false, true);
            }
            // The cargo pocket ellipsoid is centred 0.012 inside the knee radius at the front, so
            // it bulges out of the leg.
            if (p == PN.Cargo) k.Ellipsoid(new Vector3(0, -0.012f, r - 0.012f), new Vector3(0.046f, 0.054f, 0.020f), 12, 7);
            if (p == PN.Camo) LimbDots(k, -0.030f, -0.380f, r, ar, 7, 23);
        }

        /// <summary>Bib panel over the chest, shoulder straps with buttons, and a pocket outline.</summary>
        static void Bib(Kit k, float W, float d)
        {
            k.ch = 0;
            // An 8 by 8 grid spans x from −0.085·W to 0.085·W and height from 0 to 0.30 on the
            // front of the torso. The second function gives each vertex a point on the y axis at
            // the same height.
            k.Grid(8, 8, (u, v) => OnTorso(W, d, Mathf.Lerp(-0.085f, 0.085f, u) * W, Mathf.Lerp(0f, 0.30f, v), true),
                (u, v) => new Vector3(0, Mathf.Lerp(0f, 0.30f, v), 0));
            k.Tube(TorsoPath(W, d, true, new Vector2(-0.085f * W, 0.30f), new Vector2(0, 0.300f), new Vector2(0.085f * W, 0.300f)), 0.004f, 4, false, true);
            foreach (float sg in new[] { -1f, 1f })
            {
                var path = new List<Vector3>();
                // Each strap has 13 points. The first half rises over the shoulder along sin(tπ)
                // to y 0.415 and x 0.11·W. The second half runs linearly down the back to y 0.05
                // and crosses to x −0.02·W. Both halves meet at t = 0.5.
                for (int i = 0; i <= 12; i++)
                {
                    float t = i / 12f;
                    float y = t < 0.5f ? Mathf.Lerp(0.30f, 0.415f, Mathf.Sin(t * Mathf.PI)) : Mathf.Lerp(0.415f, 0.05f, (t - 0.5f) * 2f);
                    float x = t < 0.5f ? sg * Mathf.Lerp(0.075f, 0.11f, Mathf.Sin(t * Mathf.PI)) * W : sg * Mathf.Lerp(0.11f, -0.02f, (t - 0.5f) * 2f) * W;
                    bool front = t < 0.5f;
                    // The height passed to TorsoZ is capped at 0.405, while the strap itself still
                    // peaks at 0.415. The front half is pushed 0.003 out, and the back half 0.003
                    // in the opposite direction.
                    float z = TorsoZ(W, d, x, Mathf.Min(y, 0.405f), front);
                    path.Add(new Vector3(x, y, z + (front ? 0.003f : -0.003f)));
                }
                k.Tube(path, 0.007f, 5, false, true);
                k.ch = 1; k.Ellipsoid(OnTorso(W, d + 0.005f, sg * 0.072f * W, 0.29f, true), new Vector3(0.008f, 0.008f, 0.005f), 8, 5); k.ch = 0;
            }
            // The pocket outline repeats its first corner to close a 0.08 by 0.07 rectangle.
            // Unlike the panel, its x values are not scaled by W.
            k.ch = 6; k.Tube(TorsoPath(W, d + 0.0005f, true, new Vector2(-0.040f, 0.24f), new Vector2(0.040f, 0.24f), new Vector2(0.040f, 0.17f), new Vector2(-0.040f, 0.17f), new Vector2(-0.040f, 0.24f)), 0.0016f, 4, false, true);
        }

        /// <summary>Glove cuff / fist; <paramref name="L"/> scales the distances along the arm.</summary>
        static void Glove(Kit k, GV g, float L)
        {
            // L scales only the positions along the arm; every radius stays fixed. The fist centre
            // sits at −0.345·L.
            var fist = new Vector3(0, -0.345f * L, 0.005f);
            k.ch = g == GV.Rubber ? 7 : 0;
            switch (g)
            {
                case GV.Fingerless:
                    k.EllipsoidBand(fist, new Vector3(0.031f, 0.075f, 0.053f), 0f, 0.6f, 14, 6);
                    // The ring sits at polar angle 1.885 rad on the fist ellipsoid. Its centre
                    // moves by 0.075·cos(1.885) ≈ −0.023, and its radii are 0.031·sin ≈ 0.0295 and
                    // 0.053·sin ≈ 0.050, which is that ellipsoid's horizontal cross-section at
                    // that angle.
                    k.Tube(OvalRing(fist + Vector3.up * (0.075f * Mathf.Cos(1.885f)), 0.031f * Mathf.Sin(1.885f), 0.053f * Mathf.Sin(1.885f), 16), 0.0045f, 5, true, true);
                    k.Cyl(new Vector3(0, -0.255f * L, 0), new Vector3(0, -0.300f * L, 0), 0.036f, 0.034f, 12, true); // cuff
                    k.ch = 3; k.Box(fist + new Vector3(0.030f, 0.012f, 0), new Vector3(0.008f, 0.024f, 0.060f), 0.003f); // back strap
                    break;
                case GV.Tactical:
                    k.Ellipsoid(fist + new Vector3(0, -0.002f, 0), new Vector3(0.032f, 0.076f, 0.054f), 14, 8);
                    k.Cyl(new Vector3(0, -0.250f * L, 0), new Vector3(0, -0.300f * L, 0), 0.037f, 0.035f, 12, true);
                    k.ch = 1; k.Box(fist + new Vector3(0.031f, -0.018f, 0.002f), new Vector3(0.008f, 0.030f, 0.064f), 0.003f);
                    // A band of radius 0.0385 sits just outside the 0.037–0.035 cuff.
                    k.ch = 3; k.Cyl(new Vector3(0, -0.258f * L, 0), new Vector3(0, -0.272f * L, 0), 0.0385f, 0.0385f, 12);
                    break;
                case GV.Mittens:
                    k.Ellipsoid(fist + new Vector3(0, -0.004f, 0.002f), new Vector3(0.040f, 0.083f, 0.060f), 14, 8);
                    // The thumb is a smaller ellipsoid placed forward at z +0.058 and tilted −18°
                    // about x.
                    k.Ellipsoid(fist + new Vector3(0, 0.006f, 0.058f), new Vector3(0.022f, 0.036f, 0.020f), Quaternion.Euler(-18, 0, 0), 10, 6);
                    k.ch = 1;
                    k.Cyl(new Vector3(0, -0.235f * L, 0), new Vector3(0, -0.290f * L, 0), 0.044f, 0.043f, 12, true);
                    break;
                case GV.Boxing:
                    k.Ellipsoid(fist + new Vector3(0, -0.004f, 0.012f), new Vector3(0.056f, 0.076f, 0.068f), 16, 10);
                    k.Ellipsoid(fist + new Vector3(0, 0.020f, 0.064f), new Vector3(0.030f, 0.042f, 0.026f), Quaternion.Euler(-14, 0, 0), 10, 6);
                    k.ch = 1; k.Cyl(new Vector3(0, -0.200f * L, 0), new Vector3(0, -0.290f * L, 0), 0.047f, 0.045f, 14, true);
                    // The lace tube runs down the front of the cuff at z 0.047–0.046, matching the
                    // cuff radius.
                    k.ch = 4; k.Tube(new[] { new Vector3(0, -0.210f * L, 0.047f), new Vector3(0, -0.280f * L, 0.046f) }, 0.0026f, 4, false, true);
                    break;
                case GV.Rubber:
                    k.Ellipsoid(fist + new Vector3(0, -0.002f, 0), new Vector3(0.032f, 0.076f, 0.054f), 14, 8);
                    // The cuff widens from 0.036 at the fist end to 0.053 at −0.110·L, and the lip
                    // ring at that height uses the same 0.053 radius.
                    k.Cyl(new Vector3(0, -0.110f * L, 0), new Vector3(0, -0.300f * L, 0), 0.053f, 0.036f, 14, true);// wrist opening
                    k.Tube(OvalRing(new Vector3(0, -0.110f * L, 0), 0.053f, 0.053f, 16), 0.004f, 5, true, true);// finished wrist lip
                    break;
                case GV.Wristbands:
                    k.Cyl(new Vector3(0, -0.215f * L, 0), new Vector3(0, -0.268f * L, 0), 0.042f, 0.040f, 12, true, true);
                    // The stripe radii of 0.0428 and 0.0425 sit just outside the band's
                    // 0.042–0.040.
                    k.ch = 1; k.Cyl(new Vector3(0, -0.235f * L, 0), new Vector3(0, -0.248f * L, 0), 0.0428f, 0.0425f, 12);
                    break;
            }
        }
    }
}
