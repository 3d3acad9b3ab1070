/*
 * Builds the face markings and hat shapes drawn onto mannequin heads through a `Kit`. `Face` picks
 * one drawing recipe per `Game.CharacterLook.Face` value and gates the eye and mouth parts on the
 * two flags, so either part can be left off alone. The remaining helpers make hat geometry on the
 * same head: a domed shell with an optional rim, a brim band, and a crown skinned upward from a
 * ring of head points, plus a pompom. `BandRing` returns a ring together with its centroid, which
 * is the shape of input `Crown` takes. `Tilt` builds the frame rotations the hat helpers accept.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Graphite.AI
{
    public static partial class MannequinCosmetics
    {
        /// <summary>
        /// Emits the strokes for one face style. An enum value with no case draws nothing, since
        /// there is no default branch.
        /// </summary>
        private static void Face(Kit k, HeadDef h, Game.CharacterLook.Face face, bool eyes, bool mouth)
        {
            // Identity rotation, passed wherever a face part takes a frame argument.
            Quaternion none = Quaternion.identity;
            switch (face)
            {
                case Game.CharacterLook.Face.Slits:
                    // Slits has no mouth, so with eyes off this style draws nothing.
                    if (!eyes) break;
                    Iris(k, h, EyeAz, -1f, 10f, 0.026f, 0.011f);
                    break;
                case Game.CharacterLook.Face.Dots:
                    if (eyes) Rim(k, h, EyeAz, -1f, none);
                    if (mouth) Lines(k, h, Line, false, V(-7, MouthEl), V(7, MouthEl));
                    break;
                case Game.CharacterLook.Face.Smile:
                    if (eyes) Rim(k, h, EyeAz, -1f, none);
                    if (mouth) Stroke(k, h, Line, false, 0f, -29f, 22f, 9f);
                    break;
                case Game.CharacterLook.Face.Angry:
                    if (eyes)
                    {
                        Iris(k, h, EyeAz, -1f, -16f, 0.022f, ShirtD);
                        Lines(k, h, Line * 1.15f, false, V(-7, 5), V(-33, 15));
                        Lines(k, h, Line * 1.15f, false, V(7, 5), V(33, 15));
                    }
                    if (mouth) Stroke(k, h, Line, false, 0f, -34f, 13f, -5f);
                    break;
                case Game.CharacterLook.Face.XEyes:
                    if (eyes)
                        for (int side = -1; side <= 1; side += 2)
                        {
                            Lines(k, h, Line, false, V(side * EyeAz - 7, 3), V(side * EyeAz + 7, -11));
                            Lines(k, h, Line, false, V(side * EyeAz - 7, -11), V(side * EyeAz + 7, 3));
                        }
                    // Five points symmetric about zero give a wavy mouth whose lowest point is at
                    // the centre, -32.
                    if (mouth) Lines(k, h, Line, false, V(-15, MouthEl), V(-8, -28), V(0, -32), V(8, -28), V(15, MouthEl));
                    break;
                case Game.CharacterLook.Face.Sleepy:
                    if (eyes)
                        foreach (float side in new[] { -1f, 1f })
                        {
                            Lines(k, h, Line, true, V(side * EyeAz - 9, -3), V(side * EyeAz, -4.5f), V(side * EyeAz + 9, -3));
                            Dot(k, h, side * EyeAz, -7.5f, ShirtD, 0.006f, 0.008f, 0f);
                        }
                    if (mouth) Ring(k, h, 0.00468f, Ellipse(5, -32, 4, 4.5f, 12));
                    break;
                case Game.CharacterLook.Face.Wide:
                    if (eyes)
                        foreach (float side in new[] { -1f, 1f })
                        {
                            Ring(k, h, 0.00468f, Ellipse(side * EyeAz, -1, 9.5f, 11, 16));
                            // The pupil offset is the fixed value 19.5 rather than EyeAz, so it
                            // does not follow changes to EyeAz.
                            Dot(k, h, side * 19.5f, -2, 0.008f, ShirtD, 0.01f, 0f);
                        }
                    if (mouth) Lines(k, h, Line, false, V(-6, MouthEl), V(6, MouthEl));
                    break;
                case Game.CharacterLook.Face.Grin:
                    if (eyes) Rim(k, h, EyeAz, -1f, none);
                    if (mouth)
                    {
                        // The open mouth is one outline: the flat upper lip first, then the
                        // smoothed lower curve back to the start.
                        var teeth = new List<Vector2>() { V(-24, -25), V(-8, -25), V(8, -25), V(24, -25) };
                        // GetRange(1, 15) skips the smoothed curve's first point, which repeats
                        // the upper lip's last point V(24, -25). It also requires Smooth to return
                        // at least 16 points, or GetRange throws.
                        teeth.AddRange(Smooth(new[] { V(24, -25), V(14, -36), V(0, -40), V(-14, -36), V(-24, -25) }, 4).GetRange(1, 15));
                        Ring(k, h, Line, teeth);
                        foreach (float x in new[] { -12f, -4f, 4f, 12f })
                            Lines(k, h, Line * 0.8f, false, V(x, -25.5f), V(x, -31.5f + Mathf.Abs(x) * 0.15f));
                    }
                    break;
                case Game.CharacterLook.Face.Frown:
                    if (eyes)
                    {
                        Rim(k, h, EyeAz, -1f, none);
                        Lines(k, h, Line, false, V(-7, 12), V(-29, 7));
                        Lines(k, h, Line, false, V(7, 12), V(29, 7));
                    }
                    if (mouth) Stroke(k, h, Line, false, 0f, -35f, 14f, -6f);
                    break;
                case Game.CharacterLook.Face.Stitched:
                    if (eyes) Iris(k, h, EyeAz, -1f, 0f, 0.024f, ShirtD);
                    if (mouth)
                    {
                        Lines(k, h, Line, false, V(-19, MouthEl), V(19, MouthEl));
                        foreach (float x in new[] { -14f, -7f, 0f, 7f, 14f })
                            Lines(k, h, Line * 0.85f, false, V(x - 1, -26.5f), V(x + 1, -35.5f));
                    }
                    break;
                case Game.CharacterLook.Face.Mustache:
                    if (eyes) Rim(k, h, EyeAz, -1f, none);
                    if (mouth)
                    {
                        var moustache = Smooth(new[] { V(-30, -15), V(-26, -24), V(-14, -26), V(-4, -23), V(0, -21.5f), V(4, -23), V(14, -26), V(26, -24), V(30, -15) }, 4);
                        // The radius follows a sine arch along the tube: 0.0035 at both ends (t =
                        // 0 and t = 1) and 0.0105 at the middle (t = 0.5), giving thick centre and
                        // thin tips.
                        k.Tube(HeadPath(in h, moustache, 0.001f, none, false, 11f),
                            t => Mathf.Lerp(0.0035f, 0.0105f, Mathf.Sin(t * Mathf.PI)), 7, false, true);
                    }
                    break;
                case Game.CharacterLook.Face.Cyclops:
                    if (eyes)
                    {
                        Ring(k, h, Line, Ellipse(0, -1, 17, 15, 20));
                        Dot(k, h, 0f, -2, 0.016f, 0.018f, 0.012f, 0f);
                        Lines(k, h, Line, true, V(-16, 19), V(0, 22), V(16, 19));
                    }
                    if (mouth) Lines(k, h, Line, false, V(-9, -34), V(9, -34));
                    break;
                case Game.CharacterLook.Face.Scrawl:
                    // Scrawl ignores both the eyes and mouth flags and always draws its zigzag.
                    Lines(k, h, 0.0032f, false, V(-20, 12), V(18, 8), V(-22, 0), V(14, -7), V(-17, -15), V(20, -22), V(-11, MouthEl), V(9, -38));
                    break;
                case Game.CharacterLook.Face.Buttons:
                    if (eyes)
                        foreach (float side in new[] { -1f, 1f })
                        {
                            Ring(k, h, 0.00468f, Ellipse(side * EyeAz, -3, 7.5f, 8.5f, 14));
                            Dot(k, h, side * EyeAz - 2.6f, -1.5f, 0.0045f, 0.0045f, 0.007f, 0f);
                            Dot(k, h, side * EyeAz + 2.6f, -4.5f, 0.0045f, 0.0045f, 0.007f, 0f);
                        }
                    if (mouth)
                    {
                        Stroke(k, h, Line, false, 0f, -30f, 17f, 6f);
                        foreach (float x in new[] { -11f, -4f, 4f, 11f })
                            Lines(k, h, Line * 0.8f, false,
                                V(x, -30 + x * x * 0.02f + 4f), V(x, -30 + x * x * 0.02f - 4f));
                    }
                    break;
                case Game.CharacterLook.Face.Smirk:
                    if (eyes)
                    {
                        Rim(k, h, EyeAz, -1f, none);
                        Lines(k, h, Line, false, V(MouthEl, 9), V(-11, 9));
                        Lines(k, h, Line, true, V(11, 12), V(EyeAz, 16), V(31, 14));
                    }
                    if (mouth) Lines(k, h, Line, true, V(-14, MouthEl), V(2, MouthEl), V(11, -29), V(16, -25));
                    break;
                case Game.CharacterLook.Face.Shocked:
                    if (eyes)
                        foreach (float side in new[] { -1f, 1f })
                        {
                            Ring(k, h, 0.00468f, Ellipse(side * EyeAz, -1, 7, 8.5f, 14));
                            Dot(k, h, side * EyeAz, -1, 0.006f, 0.006f, ShirtD, 0f);
                            Lines(k, h, Line, true, V(side * EyeAz - 9, 13), V(side * EyeAz, 17), V(side * EyeAz + 9, 13));
                        }
                    if (mouth) Ring(k, h, Line, Ellipse(0, -35, 7, 9, 16));
                    break;
                case Game.CharacterLook.Face.Happy:
                    if (eyes)
                        foreach (float side in new[] { -1f, 1f })
                            Lines(k, h, Line, true, V(side * EyeAz - 9, -6.5f), V(side * EyeAz, -0.5f), V(side * EyeAz + 9, -6.5f));
                    if (mouth)
                    {
                        var shut = new List<Vector2>() { V(-20, -26), V(0, -26), V(20, -26) };
                        shut.AddRange(Smooth(new[] { V(20, -26), V(11, -36), V(0, -39), V(-11, -36), V(-20, -26) }, 4).GetRange(1, 15));
                        Ring(k, h, Line, shut);
                    }
                    break;
                case Game.CharacterLook.Face.Fangs:
                    if (eyes) Iris(k, h, EyeAz, -1f, -14f, 0.024f, 0.01f);
                    if (mouth)
                    {
                        Stroke(k, h, Line, false, 0f, -30f, 17f, -2.5f);
                        foreach (float side in new[] { -1f, 1f })
                        {
                            // The root sits on the head surface with zero lift, and the tip is 7
                            // lower with a lift of 0.002.
                            var root = OnHead(in h, Dir(side * 7f, -30.5f), 0f);
                            var tip = OnHead(in h, Dir(side * 7f, -37.5f), 0.002f);
                            k.Cone(root, tip, 0.0062f, 0.0005f, 6);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Unity applies the right-hand rotation first, so pitch and roll act before the yaw about
        /// the vertical axis. For example, Tilt(20, 0, 90) tips by 20° and then turns the result
        /// 90° around up.
        /// </summary>
        private static Quaternion Tilt(float pitch, float roll = 0f, float yaw = 0f)
            => Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(pitch, 0f, roll);

        /// <summary>
        /// Covers the full azimuth range from the rim elevation up to 89.5°.
        /// </summary>
        private static void Dome(Kit k, HeadDef h, float lift, float rimEl,
            Quaternion frame, float rimR = 0f, int nu = 30, int nv = 9)
        {
            Shell(k, h, lift, -180f, 180f, rimEl, 89.5f, nu, nv, frame);
            // The rim tube is added only for a positive radius. Its path uses the same `nu` as the
            // shell, so its samples line up with the shell's columns, and it sits rimR × 0.35
            // below the shell's lift.
            if (rimR > 0f)
                k.Tube(HeadPath(in h, Around(rimEl, nu, -180f, 180f, true), lift - rimR * 0.35f, frame, false, 11f), rimR, 6, true, true);
        }

        // A brim band around a belt on the head; width and rise vary along the ring.
        private static void Brim(Kit k, HeadDef h, float bandEl, float bandLift, Quaternion frame,
            float az0, float az1, Func<float, float> width, Func<float, float, float> rise, float thick, int nu = 36, int nv = 4)
        {
            // A span of at least 359.9° is treated as a full circle, absorbing float error in 360°
            // spans so the sheet closes.
            bool closed = az1 - az0 >= 359.9f;
            k.Sheet(nu, nv,
                (float u, float v) =>
                {
                    // `u` runs along the arc between az0 and az1, and `v` runs outward across the
                    // brim's width.
                    float az = Mathf.Lerp(az0, az1, u);
                    var belt = OnHead(in h, frame * Dir(az, bandEl), bandLift);
                    var radial = belt - h.c;
                    // Flattening the offset to the horizontal makes the brim spread level
                    // regardless of band elevation. A belt point straight above the centre would
                    // leave a zero vector, which Unity's Normalize keeps at zero, so width would
                    // have no effect there.
                    radial.y = 0f;
                    radial.Normalize();
                    // The -0.004 term tucks the inner edge (v = 0) slightly inside the belt.
                    // `rise` then adds height per azimuth and per position across the width.
                    return belt + radial * (width(az) * v - 0.004f) + Vector3.up * rise(az, v);
                },
                (float u, float v) => Vector3.up, thick, closed);
        }

        // A ring of points around the head at one elevation, with their centre.
        private static Vector3[] BandRing(in HeadDef h, float el, float lift, Quaternion frame, int n, out Vector3 centre)
        {
            // Samples are evenly spaced and exclude +180°, so the first point is not repeated. For
            // n = 4 the azimuths are -180, -90, 0 and 90. `n` must be positive, because the
            // centroid divides by it.
            var ring = new Vector3[n];
            centre = Vector3.zero;
            for (int j = 0; j < n; j++)
            {
                ring[j] = OnHead(in h, frame * Dir(-180f + 360f * j / n, el), lift);
                centre += ring[j];
            }
            centre /= n;
            return ring;
        }

        // Samples a closed ring of points at parameter u, wrapping around.
        private static Vector3 RingAt(Vector3[] ring, float u)
        {
            // `u` wraps into [0, 1). For a 4-point ring, u = 1.3 gives s = 1.2, so segment 1 at
            // fraction 0.2. The modulo on `k` covers s rounding up to Length, and the last segment
            // wraps to ring[0].
            float s = Mathf.Repeat(u, 1f) * ring.Length;
            int k = Mathf.FloorToInt(s) % ring.Length;
            return Vector3.Lerp(ring[k], ring[(k + 1) % ring.Length], s - Mathf.Floor(s));
        }

        // Skin from a ring toward a point above its centre, capped by a fan when `lid` is set.
        private static void Crown(Kit k, Vector3[] ring, Vector3 centre, float height, float topScale, bool lid, int nu = 32)
        {
            var s = new CrownSkin { ring = ring, centre = centre, topScale = topScale, height = height };
            // The side skin uses two rows along the height, with `nu` columns around the ring.
            k.Grid(nu, 2, s.Surface, s.Inner);
            // The lid is a fan around the point `height` above the ring's centre, with an upward
            // normal.
            if (lid) k.Fan(centre + Vector3.up * height, nu, s.LidRim, Vector3.up);
        }

        // A fluffy ball: a slightly irregular sphere.
        private static void Pompom(Kit k, Vector3 at, float r)
        {
            k.Grid(12, 8, (float u, float v) => {
                Vector3 sphere = Kit.Sph(u, v);
                // The radius wobbles between 0.88 and 1.12 times `r`, with the pattern set by the
                // sine frequencies 37 and 23.
                float wobble = 1f + 0.12f * Mathf.Sin(u * 37f) * Mathf.Sin(v * 23f);
                return at + sphere * r * wobble;
            }, (float u, float v) => at, null, null);

        }
    }
}
