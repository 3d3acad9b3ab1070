/*
 * Builds the parametric surfaces used for cosmetic meshes. Each shape class maps parameters, where
 * u runs around a loop and v runs across a strip, to a point, and pairs it with an inner or centre
 * function that returns a fixed point per strip. Shapes read geometry (rings, centres, heights,
 * rotations) held in their own fields, so those fields must be set before any surface method is
 * called. Small data types here describe head parameters, body segments and pieces pairing a key
 * with data and a tint.
 */
using System.Buffers;
using Unity.Collections;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UI = UnityEngine.UI;
using Graphite.Game;
using Graphite.Online;
using Graphite.AI;

namespace Graphite.AI
{
    public static partial class MannequinCosmetics
    {
        struct HeadDef
        {
            public Vector3 c, r;
            public float n, egg, bean, lump, point, inflate;
            public string key;
        }
        enum Seg { Hips, Chest, Head, UpperArmL, UpperArmR, ForeArmL, ForeArmR, ThighL, ThighR, ShinL, ShinR, FootL, FootR }
        struct Piece { public string key; public PieceData data; public Graphite.Game.CharacterLook.Tint tint; }
        sealed partial class SoleShape
        {
            /// <summary>
            /// Traces a squared-off loop by raising cos and sin to the 0.75 power while keeping
            /// their signs. Width scales from 0.84 to 1.0 of halfW as c goes from -1 to 1, so the
            /// +z end is wider. For u=0: e=1, c=0, x=0.92*halfW, z=cz. For u=0.25: x=0, z=cz+hz.
            /// </summary>
            internal Vector3 Outline(float u, float yy)
            {
                float d = u * Mathf.PI * 2f, a = Mathf.Cos(d), b = Mathf.Sin(d);
                float e = Mathf.Sign(a) * Mathf.Pow(Mathf.Abs(a), 0.75f);
                float c = Mathf.Sign(b) * Mathf.Pow(Mathf.Abs(b), 0.75f);
                return new Vector3(e * halfW * (0.84f + 0.16f * (c * 0.5f + 0.5f)), yy, cz + c * hz);
            }
            /// <summary>
            /// v maps linearly from height y0 at v=0 to y1 at v=1.
            /// </summary>
            internal Vector3 SidePoint(float u, float v) { return Outline(u, Mathf.Lerp(y0, y1, v)); }
            /// <summary>
            /// Returns one axis point for every u and v, so all side triangles meet at the same
            /// inner point.
            /// </summary>
            internal Vector3 SideCenter(float u, float v) { return new Vector3(0f, y, cz); }
            internal Vector3 BottomRim(float u) { return Outline(u, y0); }
            internal Vector3 TopRim(float u) { return Outline(u, y1); }
        }
        sealed class CrownSkin { public Vector3[] ring; public Vector3 centre; public float topScale, height;
            /// <summary>
            /// At v=0 this returns the ring point itself. At v=1 the horizontal offset is scaled by
            /// topScale and y becomes centre.y+height for every u, so the lid rim is flat even when
            /// ring heights vary.
            /// </summary>
            internal Vector3 Surface(float u, float v) { Vector3 p = MannequinCosmetics.RingAt(ring, u), d = p - centre; d.y = 0f; return new Vector3(centre.x, p.y, centre.z) + d * Mathf.Lerp(1f, topScale, v) + Vector3.up * (height * v + (centre.y - p.y) * v); }
            internal Vector3 Inner(float u, float v) { return centre + Vector3.up * height * v; }
            internal Vector3 LidRim(float u) { return Surface(u, 1f); }
        }
        sealed class CowboyCrownTop { public Vector3[] ring; public Vector3 c, top; public float rx;
            /// <summary>
            /// Pulls the ring offset in to 86% at v=1. Adds a dip of 0.03 along x, centred where
            /// p.x is zero, plus 0.006 near v=0. Both dip terms fall to zero at v=1, so the rim
            /// sits at top height.
            /// </summary>
            internal Vector3 Surface(float u, float v) { Vector3 d = MannequinCosmetics.RingAt(ring, u) - c; d.y = 0f; Vector3 p = top + d * 0.86f * v; p.y -= 0.03f * Mathf.Exp(-MannequinCosmetics.Sq(p.x / (0.38f * rx))) * (1f - v * v * v * v) + 0.006f * (1f - v * v); return p; }
            internal Vector3 Inner(float u, float v) { return top - Vector3.up * 0.05f; }
        }
        sealed class BeretTop { public Vector3 disc; public Quaternion f; public Vector3 up; public Vector3[] ring; public Vector3 c;
            /// <summary>
            /// Rotates a 0.134-radius ellipse (0.95 on z) by f and lowers it 0.024 below disc.
            /// </summary>
            internal Vector3 DiscRim(float u) { Vector3 a = MannequinCosmetics.Dir(-180f + 360f * u, 0f); return disc + f * new Vector3(a.x * 0.134f, -0.024f, a.z * 0.134f * 0.95f); }
            /// <summary>
            /// At v=1 this equals DiscRim, so disc and side share a seam. At v=0 it is 0.006 above
            /// disc.
            /// </summary>
            internal Vector3 Disc(float u, float v) { Vector3 a = MannequinCosmetics.Dir(-180f + 360f * u, 0f); return disc + f * new Vector3(a.x * 0.134f * v, (0.006f * (1f - v * v) - 0.024f * v * v * v * v), a.z * 0.134f * 0.95f * v); }
            internal Vector3 DiscInner(float u, float v) { return disc - up * 0.08f; }
            /// <summary>
            /// Blends from the disc rim to the ring, bulging 6% outward and 0.01 down, with the
            /// peak at v=0.5.
            /// </summary>
            internal Vector3 Side(float u, float v) { Vector3 a = DiscRim(u), b = MannequinCosmetics.RingAt(ring, u); return Vector3.Lerp(a, b, v) + (a - disc) * 0.06f * Mathf.Sin(v * Mathf.PI) - up * 0.01f * Mathf.Sin(v * Mathf.PI); }
            internal Vector3 SideInner(float u, float v) { return c; }
        }
        sealed class BowlerDome { public Vector3[] ring; public Vector3 c;
            /// <summary>
            /// The first quarter of v moves the height from the ring's dy to 0.02. The rest sweeps
            /// an angle from 0 to 90 degrees, shrinking the offset by cos and raising by 0.066*sin.
            /// At v=1 the apex is c+0.086 up.
            /// </summary>
            internal Vector3 Surface(float u, float v) { Vector3 d = MannequinCosmetics.RingAt(ring, u) - c; float dy = d.y; d.y = 0f; float n = Mathf.Clamp01(v / 0.25f), a = Mathf.Clamp01((v - 0.25f) / 0.75f) * Mathf.PI * 0.5f; return c + d * Mathf.Cos(a) + Vector3.up * (Mathf.Lerp(dy, 0.02f, n) + 0.066f * Mathf.Sin(a)); }
            internal Vector3 Inner(float u, float v) { return c + Vector3.up * 0.02f; }
        }
        /// <summary>
        /// Blends a to b by u, then toward c by v. The v weight is 1 at u=0.5 and 0.85 at the
        /// edges, so the corners stop short of c. A forward sine bulge of 0.006 is added.
        /// </summary>
        static Vector3 BandanaFlap(Vector3 a, Vector3 b, Vector3 c, float u, float v) { return Vector3.Lerp(Vector3.Lerp(a, b, u), c, v * (1f - Mathf.Abs(u - 0.5f) * 0.3f)) + Vector3.forward * 0.006f * Mathf.Sin(u * Mathf.PI); }
    }
}
