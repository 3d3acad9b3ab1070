/*
 * Builds the jacket pieces for a mannequin as a sequence of calls on a Kit, steered by a
 * CharacterLook.Jacket value. JacketTorso switches on the jacket and emits the body pieces. Most
 * of their positions come from the torso helpers TorsoShell, TorsoPatch, TorsoPath, TorsoRing,
 * TorsoDot, OnTorso and TorsoZ, all fed the same W and depth so the pieces line up. Vee,
 * JacketSleeve, CoatSkirt and CoatTail each emit one further piece from the same jacket value.
 * Each method assigns k.ch before its first Kit call and reassigns it between groups, so every
 * group picks up the last value set.
 */
using System.Collections.Generic;
using Graphite.Game;
using UnityEngine;
namespace Graphite.AI
{
    public static partial class MannequinCosmetics
    {
        /// <summary>
        /// Several jacket values share one case and branch inside it on booleans such as leather,
        /// parka and blazer. W only ever multiplies x offsets and is passed on to the torso
        /// helpers.
        /// </summary>
        private static void JacketTorso(MannequinCosmetics.Kit k, CharacterLook.Jacket j, float W)
        {
            // This is assigned before the switch, so even the default branch leaves k.ch at 0.
            k.ch = 0;
            switch (j)
            {
                // Any jacket value with no case here, including an out-of-range cast, adds
                // nothing.
                default:
                    {
                        return;
                    }
                case CharacterLook.Jacket.Rig:
                    {
                        // Unlike the other cases, the Rig boxes use fixed coordinates and do not
                        // scale x by W.
                        k.Box(new Vector3(0f, 0.25f, 0.115f), new Vector3(0.26f, 0.15f, 0.05f), 0.012f);
                        k.Box(new Vector3(-0.07f, 0.17f, 0.14f), new Vector3(0.07f, 0.06f, 0.035f), 0.008f);
                        k.Box(new Vector3(0.07f, 0.17f, 0.14f), new Vector3(0.07f, 0.06f, 0.035f), 0.008f);
                        k.Box(new Vector3(0f, 0.26f, -0.13f), new Vector3(0.24f, 0.26f, 0.08f), 0.02f);
                        return;
                    }
                case CharacterLook.Jacket.PlateCarrier:
                    {
                        // pf and pb differ only in the final bool. They anchor the front plate at
                        // pf + 0.012 and the back plate at pb - 0.012, tilted -4° and +4° about x.
                        // The pouches at pf + 0.045 and the back tube points hang off the same two
                        // anchors.
                        float pf = TorsoZ(W, MannequinCosmetics.ShirtD, 0f, 0.26f, true);
                        float pb = TorsoZ(W, MannequinCosmetics.ShirtD, 0f, 0.26f, false);
                        k.Box(new Vector3(0f, 0.255f, pf + 0.012f), new Vector3(0.27f * W, 0.25f, 0.034f), Quaternion.Euler(-4f, 0f, 0f), 0.012f);
                        k.Box(new Vector3(0f, 0.26f, pb - 0.012f), new Vector3(0.27f * W, 0.26f, 0.034f), Quaternion.Euler(4f, 0f, 0f), 0.012f);
                        for (int li = 0; li < 2; li++)
                        {
                            // s is -1 for li = 0 and +1 for li = 1. It mirrors both the x offset
                            // and the z roll, so li = 0 sits at x = -0.095·W with roll +14° and li
                            // = 1 at +0.095·W with roll -14°.
                            float s = (li != 0) ? 1f : -1f;
                            k.Box(new Vector3(s * 0.095f * W, 0.398f, 0.005f), new Vector3(0.06f, 0.026f, 0.24f), Quaternion.Euler(0f, 0f, s * -14f), 0.008f);
                        }
                        // This band takes JacketD, while the plates above were placed from ShirtD.
                        k.EllipsoidBand(RibC, RibR(W, MannequinCosmetics.JacketD), 0.66f, 0.84f, 20, 2, 0f, 1f);
                        // i runs over -1, 0 and 1, giving three pouches. With W = 1 they sit at x
                        // = -0.072, 0 and 0.072.
                        for (int i = -1; i <= 1; i++)
                        {
                            k.Box(new Vector3((float)i * 0.072f * W, 0.19f, pf + 0.045f), new Vector3(0.062f, 0.085f, 0.034f), 0.008f);
                        }
                        k.ch = 1;
                        k.Box(new Vector3(0.06f * W, 0.33f, pf + 0.028f), new Vector3(0.07f, 0.04f, 0.006f), Quaternion.Euler(-12f, 0f, 0f), 0.004f);
                        k.ch = 3;
                        // The four points are symmetric about x = 0 and are offset from pb, so
                        // they follow the back plate when W changes its depth.
                        k.Tube(new Vector3[]
                        {
                            new Vector3(-0.04f, 0.37f, pb - 0.03f), new Vector3(-0.03f, 0.4f, pb - 0.045f), new Vector3(0.03f, 0.4f, pb - 0.045f), new Vector3(0.04f, 0.37f, pb - 0.03f)
                        }, 0.007f, 5, false, true);
                        return;
                    }
                case CharacterLook.Jacket.Vest:
                    {
                        // The same r feeds the shell, the patches, the ring and the paths, so
                        // every piece is placed relative to one surface. The stitch paths below
                        // use r + 0.0125 and r + 0.0105, which are 0.0005 above the patch
                        // arguments 0.012 and 0.01.
                        float r = 0.016999999f;
                        MannequinCosmetics.TorsoShell(k, W, r);
                        for (int face = 0; face < 2; face++)
                        {
                            float s = (face != 0) ? 1f : -1f;
                            // The inner x of each patch (0.035, 0.045) is fixed, while the outer x
                            // is scaled by W. s = -1 mirrors the corners to the other side.
                            MannequinCosmetics.TorsoPatch(k, W, r, true, 0.012f, new Vector2(s * 0.035f, 0.13f), new Vector2(s * 0.12f * W, 0.13f), new Vector2(s * 0.12f * W, 0.04f), new Vector2(s * 0.035f, 0.04f));
                            MannequinCosmetics.TorsoPatch(k, W, r, true, 0.01f, new Vector2(s * 0.045f, 0.3f), new Vector2(s * 0.115f * W, 0.3f), new Vector2(s * 0.115f * W, 0.24f), new Vector2(s * 0.045f, 0.24f));
                        }
                        k.Tube(MannequinCosmetics.TorsoRing(W, r, -0.01f, 28), 0.007f, 5, true);
                        for (int face = 0; face < 2; face++)
                        {
                            float s = (face != 0) ? 1f : -1f;
                            k.Tube(MannequinCosmetics.TorsoPath(W, r, true, new Vector2(s * 0.05f, 0.415f), new Vector2(s * 0.035f, 0.3f), new Vector2(s * 0.006f, 0.2f), new Vector2(s * 0.006f, -0.01f)), 0.0055f, 5, false);
                        }
                        k.ch = 6;
                        for (int face = 0; face < 2; face++)
                        {
                            float s = (face != 0) ? 1f : -1f;
                            k.Tube(MannequinCosmetics.TorsoPath(W, r + 0.0125f, true, new Vector2(s * 0.036f, 0.13f), new Vector2(s * 0.12f * W, 0.13f)), 0.0015f, 4, false);
                            k.Tube(MannequinCosmetics.TorsoPath(W, r + 0.0105f, true, new Vector2(s * 0.046f, 0.3f), new Vector2(s * 0.115f * W, 0.3f)), 0.0015f, 4, false);
                        }
                        return;
                    }
                case CharacterLook.Jacket.PufferVest:
                case CharacterLook.Jacket.Puffer:
                    {
                        // Ribs are centred at cy = 0, 0.072, … 0.36. For the last rib only, the
                        // section is sampled at 0.345 instead of 0.36, although the ellipsoid
                        // stays centred at 0.36. Each radius is the section value plus 0.026 on x
                        // and z.
                        for (int rib = 0; rib < 6; rib++)
                        {
                            float cy = 0f + (float)rib * 0.072f;
                            Vector2 rad = MannequinCosmetics.TorsoSection(W, MannequinCosmetics.ShirtD, cy);
                            if (rib == 5)
                            {
                                rad = MannequinCosmetics.TorsoSection(W, MannequinCosmetics.ShirtD, 0.345f);
                            }
                            k.Ellipsoid(new Vector3(0f, cy, 0f), new Vector3(rad.x + 0.026f, 0.046f, rad.y + 0.026f), 20, 7);
                        }
                        k.Cyl(new Vector3(0f, 0.37f, 0f), new Vector3(0f, 0.455f, 0.008f), 0.068f, 0.064f, 16, false, true, 1f);
                        k.ch = 6;
                        List<Vector3> seam = new List<Vector3>();
                        // The seam has 13 points from y = 0.45 down to -0.03 in steps of 0.04. The
                        // section height is clamped to [0, 0.36]. Points above 0.38 (i = 0 and 1,
                        // at y = 0.45 and 0.41) take the fixed z of 0.072. At i = 2, y = 0.37
                        // fails that test, so its z is the section at 0.36 plus 0.042.
                        for (int i = 0; i <= 12; i++)
                        {
                            float y = Mathf.Lerp(0.45f, -0.03f, (float)i / 12f);
                            Vector2 rad2 = MannequinCosmetics.TorsoSection(W, MannequinCosmetics.ShirtD, Mathf.Clamp(y, 0f, 0.36f));
                            seam.Add(new Vector3(0f, y, (y > 0.38f) ? 0.072f : (rad2.y + 0.042f)));
                        }
                        k.Tube(seam, 0.0035f, 4, false);
                        return;
                    }
                case CharacterLook.Jacket.Bomber:
                case CharacterLook.Jacket.Leather:
                    {
                        // Bomber and Leather share the shell and the band. Only the k.ch values
                        // differ there: 7 then 3 for leather, 0 then 1 for bomber.
                        bool leather = j == CharacterLook.Jacket.Leather;
                        k.ch = (leather ? 7 : 0);
                        MannequinCosmetics.TorsoShell(k, W, MannequinCosmetics.JacketD);
                        k.ch = (leather ? 3 : 1);
                        k.EllipsoidBand(MannequinCosmetics.AbC, MannequinCosmetics.AbR(W, 0.026f), 0.7f, 0.86f, 18, 2, 0f, 1f);
                        if (leather)
                        {
                            k.ch = 7;
                            Vector3 pos = MannequinCosmetics.OnTorso(W, 0.026999999f, 0.03f, -0.005f, true);
                            k.Box(pos + Vector3.forward * 0.004f, new Vector3(0.04f, 0.03f, 0.008f), 0.003f);
                            k.ch = 7;
                            for (int i = 0; i < 2; i++)
                            {
                                float s = (i != 0) ? 1f : -1f;
                                // The lapel corners here are not scaled by W, unlike the Vest
                                // patches. The stitch paths below reuse the first three corners at
                                // depth 0.028.
                                MannequinCosmetics.TorsoPatch(k, W, MannequinCosmetics.JacketD, true, 0.007f, new Vector2(s * 0.03f, 0.43f), new Vector2(s * 0.12f, 0.385f), new Vector2(s * 0.075f, 0.3f), new Vector2(s * 0.03f, 0.37f));
                            }
                            k.ch = 6;
                            k.Tube(MannequinCosmetics.TorsoPath(W, 0.022f, true, new Vector2(-0.07f, 0.36f), new Vector2(-0.02f, 0.25f), new Vector2(0.03f, 0.13f), new Vector2(0.035f, 0f)), 0.0026f, 4, false);
                            for (int i = 0; i < 2; i++)
                            {
                                float s = (i != 0) ? 1f : -1f;
                                k.Tube(MannequinCosmetics.TorsoPath(W, 0.028f, true, new Vector2(s * 0.03f, 0.43f), new Vector2(s * 0.12f, 0.385f), new Vector2(s * 0.075f, 0.3f)), 0.0016f, 4, false);
                            }
                        }
                        else
                        {
                            k.Tube(MannequinCosmetics.OvalRing(new Vector3(0f, 0.418f, 0.004f), 0.062f, 0.06f, 20), 0.013f, 6, true);
                            k.ch = 6;
                            k.Tube(MannequinCosmetics.TorsoPath(W, 0.022f, true, new Vector2(0f, 0.405f), new Vector2(0f, 0.2f), new Vector2(0f, -0.02f)), 0.0024f, 4, false);
                            // The loop variable is named j2 because j is already the jacket
                            // parameter.
                            for (int j2 = 0; j2 < 2; j2++)
                            {
                                float s = (j2 != 0) ? 1f : -1f;
                                k.Tube(MannequinCosmetics.TorsoPath(W, 0.0218f, true, new Vector2(s * 0.06f, 0.1f), new Vector2(s * 0.085f, 0.04f)), 0.0018f, 4, false);
                            }
                        }
                        return;
                    }
                case CharacterLook.Jacket.Hoodie:
                    {
                        float r = 0.024f;
                        MannequinCosmetics.TorsoShell(k, W, r);
                        k.EllipsoidBand(MannequinCosmetics.AbC, MannequinCosmetics.AbR(W, r + 0.004f), 0.72f, 0.88f, 18, 2, 0f, 1f);
                        List<Vector3> p;
                        p = new List<Vector3>();
                        // The path has 11 points, with t stepping 0.25 from -1.25 to 1.25. At t =
                        // 0 the point is (0, 0.425, -0.067). At t = ±1.25, x ≈ ±0.081, y drops by
                        // about 0.0114, and z ≈ -0.0157.
                        for (int i2 = 0; i2 <= 10; i2++)
                        {
                            float t = Mathf.Lerp(-1.25f, 1.25f, (float)i2 / 10f);
                            p.Add(new Vector3(Mathf.Sin(t) * 0.085f, 0.425f - Mathf.Abs(Mathf.Sin(t)) * 0.012f, -Mathf.Cos(t) * 0.075f + 0.008f));
                        }
                        // The radius lambda gives 0.016 at t = 0 and t = 1 and peaks at 0.034 at t
                        // = 0.5.
                        k.Tube(p, (float t) => 0.016f + 0.018f * Mathf.Sin(t * 3.1415927f), 8, false);
                        k.Tube(MannequinCosmetics.OvalRing(new Vector3(0f, 0.418f, 0.006f), 0.058f, 0.056f, 20), 0.01f, 6, true);
                        MannequinCosmetics.TorsoPatch(k, W, r, true, 0.008f, new Vector2(-0.075f, 0.12f), new Vector2(0.075f, 0.12f), new Vector2(0.1f, 0f), new Vector2(-0.1f, 0f));
                        k.ch = 6;
                        k.Tube(MannequinCosmetics.TorsoPath(W, r + 0.0085f, true, new Vector2(-0.1f, 0.003f), new Vector2(-0.075f, 0.117f), new Vector2(0f, 0.12f), new Vector2(0.075f, 0.117f), new Vector2(0.1f, 0.003f)), 0.0016f, 4, false);
                        // s is an int here, so the side sign is computed as s*2 - 1, which gives
                        // -1 and then +1.
                        for (int s = 0; s < 2; s++)
                        {
                            k.ch = 4;
                            List<Vector3> c = MannequinCosmetics.TorsoPath(W, r + 0.005f, true, new Vector2((float)(s * 2 - 1) * 0.026f, 0.395f), new Vector2((float)(s * 2 - 1) * 0.03f, 0.345f), new Vector2((float)(s * 2 - 1) * 0.033f, 0.3f));
                            k.Tube(c, 0.0032f, 4, false);
                            k.ch = 3;
                            // The indexing assumes c holds at least two points. The Cyl continues
                            // 0.016 beyond the path's last point, along the direction of its final
                            // segment.
                            Vector3 a = c[c.Count - 1];
                            Vector3 u = (a - c[c.Count - 2]).normalized;
                            k.Cyl(a, a + u * 0.016f, 0.0042f, 0.0038f, 5, true, true, 1f);
                        }
                        return;
                    }
                case CharacterLook.Jacket.Trench:
                case CharacterLook.Jacket.Blazer:
                case CharacterLook.Jacket.Parka:
                    {
                        bool parka = j == CharacterLook.Jacket.Parka;
                        bool blazer = j == CharacterLook.Jacket.Blazer;
                        // r is 0.028 for a parka, JacketD - 0.003 for a blazer, and JacketD for a
                        // trench.
                        float r = (parka ? 0.028f : (MannequinCosmetics.JacketD - (blazer ? 0.003f : 0f)));
                        MannequinCosmetics.TorsoShell(k, W, r);
                        if (!parka)
                        {
                            for (int face = 0; face < 2; face++)
                            {
                                float s = (face != 0) ? 1f : -1f;
                                // The blazer lapel reaches lower than the trench one: its inner
                                // corners end at y = 0.18/0.17 versus 0.24/0.235. The matching
                                // stitch path below ends at 0.185 versus 0.245.
                                MannequinCosmetics.TorsoPatch(k, W, r, true, 0.006f, new Vector2(s * 0.035f, 0.425f), new Vector2(s * 0.105f, 0.37f), new Vector2(s * 0.035f, blazer ? 0.18f : 0.24f), new Vector2(s * 0.012f, blazer ? 0.17f : 0.235f));
                            }
                            k.Tube(MannequinCosmetics.OvalRing(new Vector3(0f, 0.425f, -0.004f), 0.06f, 0.056f, 20), MannequinCosmetics.ShirtD, 6, true);
                            k.ch = 6;
                            for (int face = 0; face < 2; face++)
                            {
                                float s = (face != 0) ? 1f : -1f;
                                k.Tube(MannequinCosmetics.TorsoPath(W, r + 0.0065f, true, new Vector2(s * 0.04f, 0.42f), new Vector2(s * 0.1f, 0.37f), new Vector2(s * 0.04f, blazer ? 0.185f : 0.245f)), 0.0016f, 4, false);
                            }
                            k.ch = 0;
                        }
                        if (j == CharacterLook.Jacket.Trench)
                        {
                            k.ch = 1;
                            k.Tube(MannequinCosmetics.TorsoRing(W, r + 0.003f, 0.12f, 28), 0.011f, 6, true);
                            k.ch = 7;
                            k.Box(MannequinCosmetics.OnTorso(W, r + 0.012f, 0f, 0.12f, true), new Vector3(0.036f, 0.03f, 0.008f), 0.003f);
                            k.ch = 6;
                            for (int face = 0; face < 2; face++)
                            {
                                float s = (face != 0) ? 1f : -1f;
                                for (int b = 0; b < 3; b++)
                                {
                                    // The button heights are 0.33 for b = 0 and 0.265 for b = 1.
                                    // For b = 2 an extra 0.04 drop gives 0.33 - 0.13 - 0.04 =
                                    // 0.16.
                                    MannequinCosmetics.TorsoDot(k, W, r, s * 0.05f, 0.33f - (float)b * 0.065f - ((b == 2) ? 0.04f : 0f), 0.0062f, true);
                                }
                            }
                            k.ch = 0;
                            for (int side = 0; side < 2; side++)
                            {
                                float s = (side != 0) ? 1f : -1f;
                                k.Box(new Vector3(s * 0.15f * W, 0.385f, 0f), new Vector3(0.09f, 0.012f, 0.045f), Quaternion.Euler(0f, 0f, s * -22f), 0.004f);
                            }
                        }
                        else if (parka)
                        {
                            k.ch = 4;
                            List<Vector3> bh = new List<Vector3>();
                            // The 24 points run over a full turn, u from 0 up to just below 2π. y
                            // rises by 0.012·sin(u), but every point with sin(u) ≤ 0 (including u
                            // = 0) drops a further 0.008, which leaves a step between the two
                            // halves.
                            for (int i = 0; i < 24; i++)
                            {
                                float u = (float)i / 24f * 3.1415927f * 2f;
                                bh.Add(new Vector3(Mathf.Cos(u) * 0.072f, 0.43f + 0.012f * Mathf.Sin(u) - ((Mathf.Sin(u) > 0f) ? 0f : 0.008f), Mathf.Sin(u) * 0.07f - 0.004f));
                            }
                            // The radius oscillates between 0.015 and 0.023 as 0.019 +
                            // 0.004·sin(53t).
                            k.Tube(bh, (float t) => 0.019f + 0.004f * Mathf.Sin(t * 53f), 7, true);
                            k.ch = 6;
                            k.Tube(MannequinCosmetics.TorsoPath(W, r + 0.001f, true, new Vector2(0f, 0.4f), new Vector2(0f, 0.2f), new Vector2(0f, -0.03f)), 0.0026f, 4, false);
                            k.ch = 0;
                            for (int face = 0; face < 2; face++)
                            {
                                float s = (face != 0) ? 1f : -1f;
                                MannequinCosmetics.TorsoPatch(k, W, r, true, 0.014f, new Vector2(s * 0.03f, 0.12f), new Vector2(s * 0.12f * W, 0.12f), new Vector2(s * 0.12f * W, 0.02f), new Vector2(s * 0.03f, 0.02f));
                                MannequinCosmetics.TorsoPatch(k, W, r, true, 0.011f, new Vector2(s * 0.035f, 0.31f), new Vector2(s * 0.11f * W, 0.31f), new Vector2(s * 0.11f * W, 0.25f), new Vector2(s * 0.035f, 0.25f));
                            }
                        }
                        else
                        {
                            k.ch = 6;
                            MannequinCosmetics.TorsoDot(k, W, r, 0.012f, 0.14f, 0.0065f, true);
                            MannequinCosmetics.TorsoDot(k, W, r, 0.012f, 0.075f, 0.0065f, true);
                            k.ch = 0;
                            for (int face = 0; face < 2; face++)
                            {
                                float s = (face != 0) ? 1f : -1f;
                                MannequinCosmetics.TorsoPatch(k, W, r, true, 0.005f, new Vector2(s * 0.06f, 0.06f), new Vector2(s * 0.125f * W, 0.06f), new Vector2(s * 0.125f * W, 0.045f), new Vector2(s * 0.06f, 0.045f));
                            }
                            // This patch and the one at 249 are placed on positive x only, with no
                            // mirrored copy.
                            MannequinCosmetics.TorsoPatch(k, W, r, true, 0.004f, new Vector2(0.06f, 0.295f), new Vector2(0.115f, 0.295f), new Vector2(0.115f, 0.285f), new Vector2(0.06f, 0.285f));
                            k.ch = 1;
                            MannequinCosmetics.TorsoPatch(k, W, r, true, 0.007f, new Vector2(0.07f, 0.315f), new Vector2(0.083f, 0.33f), new Vector2(0.1f, 0.312f), new Vector2(0.105f, 0.296f));
                        }
                        return;
                    }
                case CharacterLook.Jacket.Cape:
                    {
                        // The sheet's x spread grows with v: ±0.2·W at v = 0 and ±0.28·W at v = 1.
                        // y runs from 0.41 to -0.44. z starts from the back torso surface, with x
                        // and y clamped to the torso's range. It is then pushed back by 0.012 plus
                        // 0.15·v^1.4 and rippled by 0.014·sin(6πu)·v, which is zero along the top
                        // edge.
                        k.Sheet(14, 10, (float u, float v) =>
                        {
                            float cx = Mathf.Lerp(-0.2f, 0.2f, u) * W * (1f + 0.4f * v);
                            float cy = Mathf.Lerp(0.41f, -0.44f, v);
                            float cz = MannequinCosmetics.TorsoZ(W, MannequinCosmetics.JacketD, Mathf.Clamp(cx, -0.18f * W, 0.18f * W), Mathf.Clamp(cy, 0.05f, 0.4f), false) - 0.012f - 0.15f * Mathf.Pow(v, 1.4f) + 0.014f * Mathf.Sin(u * 3.1415927f * 6f) * v;
                            // The extra y lift applies only while v < 0.125, since Clamp01(1 - 8v)
                            // reaches zero there. The second lambda returns Vector3.back for every
                            // u and v.
                            return new Vector3(cx, cy + Mathf.Clamp01(1f - v * 8f) * 0.015f * (1f - MannequinCosmetics.Sq(u * 2f - 1f)), cz);
                        }, (float u, float v) => Vector3.back, 0.007f, false);
                        k.Tube(MannequinCosmetics.OvalRing(new Vector3(0f, 0.415f, -0.006f), 0.068f, 0.064f, 20), 0.011f, 6, true);
                        for (int i = 0; i < 2; i++)
                        {
                            float s = (i != 0) ? 1f : -1f;
                            // The two ellipsoids mirror each other in x and in their ±22° z roll.
                            k.Ellipsoid(new Vector3(s * 0.15f * W, 0.39f, -0.015f), new Vector3(0.07f, 0.03f, 0.1f), Quaternion.Euler(0f, 0f, s * -22f), 12, 6);
                        }
                        k.ch = 1;
                        k.Ellipsoid(new Vector3(0f, 0.405f, 0.068f), new Vector3(0.016f, 0.016f, 0.01f), 10, 6);
                        return;
                    }
            }
        }
        /// <summary>
        /// d is 0.0198 for a blazer and 0.0188 otherwise. The grid's rows climb from bottom to
        /// 0.43, while the half width widens from 0.008 to 0.058 (blazer) or 0.05. For example, u =
        /// 0, v = 1 on a blazer gives x = -0.058 at y = 0.43. The second lambda returns the axis
        /// point (0, y, 0) at the same height.
        /// </summary>
        private static void Vee(MannequinCosmetics.Kit k, CharacterLook.Jacket j, float W)
        {
            bool blazer = j == CharacterLook.Jacket.Blazer;
            float d = ((!blazer) ? 0.016999999f : 0.018f) + 0.0018f;
            float bottom = blazer ? 0.17f : 0.2f;
            k.ch = 0;
            k.Grid(6, 6, delegate (float u, float v)
            {
                float y = Mathf.Lerp(bottom, 0.43f, v);
                float half = Mathf.Lerp(0.008f, blazer ? 0.058f : 0.05f, v);
                return MannequinCosmetics.OnTorso(W, d, Mathf.Lerp(-half, half, u), y, true);
            }, (float u, float v) => new Vector3(0f, Mathf.Lerp(bottom, 0.43f, v), 0f), null, null);
            if (blazer)
            {
                k.ch = 1;
                float faceD = d + 0.003f;
                // The eight corners form two quads: four at y = 0.405 with x = ±0.009 and four at
                // y = 0.2 with x = ±0.014. Each quad takes depths faceD and faceD + 0.006.
                k.Hexa(new Vector3[] { MannequinCosmetics.OnTorso(W, faceD, -0.009f, 0.405f, true), MannequinCosmetics.OnTorso(W, faceD, 0.009f, 0.405f, true), MannequinCosmetics.OnTorso(W, faceD + 0.006f, 0.009f, 0.405f, true), MannequinCosmetics.OnTorso(W, faceD + 0.006f, -0.009f, 0.405f, true), MannequinCosmetics.OnTorso(W, faceD, -0.014f, 0.2f, true), MannequinCosmetics.OnTorso(W, faceD, 0.014f, 0.2f, true), MannequinCosmetics.OnTorso(W, faceD + 0.006f, 0.014f, 0.2f, true), MannequinCosmetics.OnTorso(W, faceD + 0.006f, -0.014f, 0.2f, true) });
                k.Ellipsoid(MannequinCosmetics.OnTorso(W, faceD + 0.004f, 0f, 0.405f, true), new Vector3(0.013f, 0.011f, 0.008f), 8, 5);
            }
        }
        /// <summary>
        /// upper selects the first or second branch. l scales only y positions, w scales only the
        /// upper Cyl's start radius, and b adds 0.006 to radii for a parka only. The puffer test
        /// matches Jacket.Puffer alone, so PufferVest takes the regular sleeve path. Each puffer
        /// branch returns early, skipping everything after it.
        /// </summary>
        private static void JacketSleeve(MannequinCosmetics.Kit k, CharacterLook.Jacket j, MannequinCosmetics.Fit fit, bool upper)
        {
            float w = fit.W;
            float l = fit.L;
            bool leather = j == CharacterLook.Jacket.Leather;
            bool puffer = j == CharacterLook.Jacket.Puffer;
            float b = (j == CharacterLook.Jacket.Parka) ? 0.006f : 0f;
            k.ch = ((!leather) ? 0 : 7);
            if (upper)
            {
                if (puffer)
                {
                    k.Ellipsoid(new Vector3(0f, -0.01f, 0f), Vector3.one * 0.088f, 14, 9);
                    for (int i = 0; i < 3; i++)
                    {
                        // The three ellipsoids sit at y = -0.085·l, -0.16·l and -0.235·l.
                        k.Ellipsoid(new Vector3(0f, (-0.085f - (float)i * 0.075f) * l, 0f), new Vector3(0.08f, 0.05f, 0.08f), 14, 7);
                    }
                    return;
                }
                k.Ellipsoid(new Vector3(0f, -0.01f, 0f), Vector3.one * (0.076f + b), 14, 9);
                k.Cyl(new Vector3(0f, -0.02f, 0f), new Vector3(0f, -0.28f * l, 0f), 0.071f * w + b, 0.063f + b, 14, false, false, 1f);
                // This ellipsoid sits at the Cyl's end point, with a radius equal to the Cyl's end
                // radius (0.063 + b).
                k.Ellipsoid(new Vector3(0f, -0.28f * l, 0f), Vector3.one * (0.063f + b), 12, 7);
                if (j == CharacterLook.Jacket.Bomber)
                {
                    k.Box(new Vector3(0.072f, -0.11f * l, 0.005f), new Vector3(0.012f, 0.06f, 0.045f), 0.004f);
                    k.ch = 7;
                    k.Tube(new Vector3[] { new Vector3(0.079f, -0.083f * l, -0.012f), new Vector3(0.079f, -0.083f * l, 0.022f) }, 0.0022f, 4, false);
                    return;
                }
            }
            else
            {
                if (puffer)
                {
                    k.Ellipsoid(Vector3.zero, Vector3.one * 0.07f, 12, 7);
                    for (int i = 0; i < 3; i++)
                    {
                        // Each step shrinks the radius: 0.067, 0.063 and 0.059 at y = -0.06·l,
                        // -0.125·l and -0.19·l.
                        float r = 0.067f - (float)i * 0.004f;
                        k.Ellipsoid(new Vector3(0f, (-0.06f - (float)i * 0.065f) * l, 0f), new Vector3(r, 0.045f, r), 14, 7);
                    }
                    k.ch = 3;
                    k.Cyl(new Vector3(0f, -0.2f * l, 0f), new Vector3(0f, -0.25f * l, 0f), 0.05f, 0.048f, 12, false, true, 1f);
                    return;
                }
                k.Ellipsoid(Vector3.zero, Vector3.one * (0.063f + b), 12, 7);
                k.Cyl(new Vector3(0f, -0.01f, 0f), new Vector3(0f, -0.235f * l, 0f), 0.06f + b, 0.052f + b, 12, false, false, 1f);
                // The band's k.ch is 1 for a bomber, 7 for leather and 0 otherwise.
                k.ch = ((j != CharacterLook.Jacket.Bomber) ? (leather ? 7 : 0) : 1);
                // This band overlaps the main Cyl from -0.212·l to its end at -0.235·l and extends
                // on to -0.252·l.
                k.Cyl(new Vector3(0f, -0.212f * l, 0f), new Vector3(0f, -0.252f * l, 0f), 0.0565f + b, 0.055f + b, 12, false, true, 1f);
                if (j == CharacterLook.Jacket.Trench)
                {
                    k.ch = 1;
                    // No b is added here, since b is non-zero only for a parka.
                    k.Cyl(new Vector3(0f, -0.19f * l, 0f), new Vector3(0f, -0.203f * l, 0f), 0.0575f, 0.0565f, 12, false, false, 1f);
                }
                if (leather)
                {
                    k.ch = 3;
                    k.Tube(new Vector3[] { new Vector3(0.056f, -0.17f * l, 0.004f), new Vector3(0.0565f, -0.25f * l, 0.004f) }, 0.0024f, 4, false);
                }
            }
        }
        /// <summary>
        /// The sheet's angle sweeps from wrap to 360 - wrap degrees. This leaves a gap of 2·wrap
        /// centred on angle 0, where the point lies on +z. The gap is 8° for a parka, 52° for a
        /// blazer and 36° otherwise. Because rise = √v, the flare comes early: at v = 0.25, rise is
        /// 0.5 and rx is 0.162. The second lambda returns the horizontal radial direction for the
        /// same angle.
        /// </summary>
        private static void CoatSkirt(MannequinCosmetics.Kit k, CharacterLook.Jacket j)
        {
            bool blazer = j == CharacterLook.Jacket.Blazer;
            bool parka = j == CharacterLook.Jacket.Parka;
            float bottom = blazer ? -0.075f : -0.11f;
            float wrap = parka ? 4f : (blazer ? 26f : 18f);
            k.ch = 0;
            k.Sheet(30, 5, delegate (float u, float v)
            {
                float a = Mathf.Lerp(wrap, 360f - wrap, u) * 0.017453292f;
                float y = Mathf.Lerp(0.105f, bottom, v);
                float rise = Mathf.Sqrt(v);
                float rx = Mathf.Lerp(0.112f, 0.212f, rise) + ((!parka) ? 0f : 0.01f);
                float rz = Mathf.Lerp(0.084f, 0.158f, rise) + ((!parka) ? 0f : 0.01f);
                return new Vector3(Mathf.Sin(a) * rx, y, Mathf.Cos(a) * rz);
            }, delegate (float u, float v)
            {
                float a = Mathf.Lerp(wrap, 360f - wrap, u) * 0.017453292f;
                return new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
            }, 0.006f, false);
        }
        /// <summary>
        /// The sheet spans -34° to 214°, leaving the 214°–326° span open around 270°, where x is
        /// most negative. rz grows from 0.106 to 0.136, z is scaled by 0.92, and every x is shifted
        /// by 0.012. y runs from -0.035 down to -0.435, or to -0.295 for a parka.
        /// </summary>
        private static void CoatTail(MannequinCosmetics.Kit k, CharacterLook.Jacket j)
        {
            bool parka = j == CharacterLook.Jacket.Parka;
            float len = parka ? 0.26f : 0.4f;
            k.ch = 0;
            k.Sheet(14, 5, delegate (float u, float v)
            {
                float a = Mathf.Lerp(-34f, 214f, u) * 0.017453292f;
                float rz = Mathf.Lerp(0.106f, 0.136f, v) + ((!parka) ? 0f : 0.008f);
                return new Vector3(0.012f + Mathf.Sin(a) * rz, Mathf.Lerp(-0.035f, -0.035f - len, v), Mathf.Cos(a) * rz * 0.92f);
            }, delegate (float u, float v)
            {
                float a = Mathf.Lerp(-34f, 214f, u) * 0.017453292f;
                return new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
            }, 0.006f, false);
            if (!parka)
            {
                k.ch = 1;
                List<Vector3> edge = new List<Vector3>();
                for (int i = 0; i <= 14; i++)
                {
                    // The trim uses the same angles, at a fixed rz of 0.1375. That is 0.0015
                    // beyond the sheet's largest rz for non-parka jackets, the only ones that
                    // reach this branch. Its y sits 0.018 above the sheet's bottom.
                    float a = Mathf.Lerp(-34f, 214f, (float)i / 14f) * 0.017453292f;
                    float rz = 0.1375f;
                    edge.Add(new Vector3(0.012f + Mathf.Sin(a) * rz, -0.035f - len + 0.018f, Mathf.Cos(a) * rz * 0.92f));
                }
                k.Tube(edge, 0.0016f, 4, false, false);
            }
        }
    }
}
