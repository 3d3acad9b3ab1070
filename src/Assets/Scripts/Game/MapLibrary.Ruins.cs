/*
 * Builds the ruins map by placing boxes, cylinders and two custom meshes through the MapKit passed
 * in. BuildRuins lays the ground, then calls the helper builders with fixed positions and yaws,
 * and fills the map with scattered detail, a walled perimeter, a distant skyline and spawn points.
 * Shell, Hedgehog, Tank and ClockTower each make their own group, then place, turn and fill it, so
 * their coordinates are local to that group. Rubble is also called from inside Shell and
 * ClockTower, and Sandbags from Shell. The only state the builders share is the kit they pass
 * along.
 */
using UnityEngine;

namespace Graphite.Game
{
    public static partial class MapLibrary
    {
        private static void BuildRuins(MapKit k)
        {
            Transform ground = k.Group("Ground");
            // Centred at y -0.5 with a height of 1, so the top face is at y 0, the level
            // everything else stands on. It covers x and z from -40 to 40.
            k.Block("Dirt", ground, new Vector3(0f, -0.5f, 0f), new Vector3(80f, 1f, 80f), k.ground);
            // Ground fill that runs well past the perimeter ruins.
            k.Block("Outer", ground, new Vector3(0f, -0.52f, 0f), new Vector3(320f, 1f, 320f), k.ground, castShadow: false);

            // The road is a strip of tarmac running east-west.
            k.Block("Road", ground, new Vector3(0f, 0.01f, -4f), new Vector3(64f, 0.02f, 7f), k.mid, castShadow: false);

            // Broken paving, plus the cracking in the ground.
            for (int i = 0; i < 40; i++)
            {
                // Each slab's centre is 0.015 to 0.055 up, against the road's top at 0.02. Each
                // slab is tilted by up to 4 degrees on x and z and scattered over the 60 by 60
                // square around the centre.
                k.Block("Paving", ground, new Vector3(k.R(-30f, 30f), 0.015f + k.R(0f, 0.04f), k.R(-30f, 30f)),
                    new Vector3(k.R(0.8f, 2.4f), 0.06f, k.R(0.8f, 2.4f)),
                    k.Pick<Material>(k.concrete, k.light), new Vector3(k.R(-4f, 4f), k.R(0f, 90f), k.R(-4f, 4f)), castShadow: false);
            }
            for (int i = 0; i < 50; i++)
            {
                // Cracks are thin strips 5 cm wide, turned only about y so they lie flat.
                k.Block("Crack", ground, new Vector3(k.R(-30f, 30f), 0.006f, k.R(-30f, 30f)),
                    new Vector3(k.R(0.6f, 3f), 0.01f, 0.05f), k.dark, new Vector3(0f, k.R(0f, 180f), 0f), castShadow: false);
            }

            // Each shell sits near a corner of the play area, about 18 out on x and z. Only the
            // two on the west side, at x -18, get an upper floor. Their centres are repeated in
            // the spawn list at the end.
            Transform shells = k.Group("Shells");
            Shell(k, shells, new Vector3(-18f, 0f, -16f), 12f, 10f, 7.5f, 8f, upper: true);
            Shell(k, shells, new Vector3(17f, 0f, -18f), 14f, 9f, 5f, -6f, upper: false);
            Shell(k, shells, new Vector3(-18f, 0f, 17f), 10f, 12f, 8.5f, -12f, upper: true);
            Shell(k, shells, new Vector3(18f, 0f, 16f), 12f, 12f, 6f, 4f, upper: false);
            ClockTower(k, shells, new Vector3(0f, 0f, 4f));

            Transform junk = k.Group("Debris");
            foreach (Vector3 p in new[] { new Vector3(-6f, 0, -18f), new Vector3(8f, 0, 22f), new Vector3(26f, 0, 0f),
                new Vector3(-27f, 0, 2f), new Vector3(6f, 0, -26f) })
            {
                // Each of the five heaps has a radius between 2.4 and 3.6 and is made of 26
                // pieces.
                Rubble(k, junk, p, k.R(2.4f, 3.6f), 26);
            }
            foreach (Vector3 p in new[] { new Vector3(9f, 0, -9f), new Vector3(-9f, 0, 9f), new Vector3(-24f, 0, -27f) })
            {
                Crater(k, junk, p, k.R(2.6f, 3.6f));
            }
            Tank(k, junk, new Vector3(-5f, 0f, -9f), 32f);
            Car(k, junk, new Vector3(14f, 0, -5f), 75f, k.dark, wreck: true);
            Car(k, junk, new Vector3(-22f, 0, -4f), -100f, k.mid, wreck: true);
            Car(k, junk, new Vector3(4f, 0, 14f), 160f, k.dark, wreck: true);

            for (int i = 0; i < 5; i++)
            {
                // A row along the north edge: x steps 3.4 from -26 to -12.4, and i % 2 moves every
                // other one back, so z alternates between 26 and 27.2.
                Hedgehog(k, junk, new Vector3(-26f + i * 3.4f, 0f, 26f + (i % 2) * 1.2f), k.R(0f, 90f));
            }
            for (int i = 0; i < 4; i++)
            {
                // A column on the east edge at x 27, with z at -27, -23.4, -19.8 and -16.2.
                Hedgehog(k, junk, new Vector3(27f, 0f, -27f + i * 3.6f), k.R(0f, 90f));
            }

            Sandbags(k, junk, new Vector3(4f, 0f, -16f), 10f, 7, 3);
            Sandbags(k, junk, new Vector3(-10f, 0f, 24f), -20f, 6, 3);
            Sandbags(k, junk, new Vector3(25f, 0f, 8f), 80f, 6, 2);
            Sandbags(k, junk, new Vector3(-27f, 0f, -9f), 95f, 5, 3);

            for (int i = 0; i < 8; i++)
            {
                // Eight posts 1.6 apart, from x -14 to -2.8 at z 28.4. Each wire is turned about
                // 90 degrees on z to lie roughly level, with up to 18 degrees of tilt so the wire
                // sags unevenly.
                Vector3 at = new Vector3(-14f + i * 1.6f, 0f, 28.4f);
                k.Cyl("Wire", junk, at + Vector3.up * 0.45f, 0.012f, 1.7f, k.ink, new Vector3(0f, 0f, 90f + k.R(-18f, 18f)), castShadow: false);
                k.Cyl("Stake", junk, at + Vector3.up * 0.5f, 0.03f, 1f, k.dark, castShadow: false);
            }

            // Trees scorched to bare sticks.
            foreach (Vector3 p in new[] { new Vector3(-8f, 0, -27f), new Vector3(24f, 0, 26f), new Vector3(-28f, 0, 24f), new Vector3(10f, 0, 2f) })
            {
                k.Cyl("Trunk", junk, p + Vector3.up * 2f, 0.22f, 4f, k.dark);
                for (int i = 0; i < 5; i++)
                {
                    // Five branches stacked 0.45 apart, at 2.6, 3.05, 3.5, 3.95 and 4.4 above the
                    // foot. Each has a random lean of up to 55 degrees.
                    k.Block("Branch", junk, p + new Vector3(k.R(-0.4f, 0.4f), 2.6f + i * 0.45f, k.R(-0.4f, 0.4f)),
                        new Vector3(0.07f, k.R(1f, 1.8f), 0.07f), k.dark,
                        new Vector3(k.R(-55f, 55f), k.R(0f, 180f), k.R(-55f, 55f)), castShadow: false);
                }
            }

            // A roll of 84 or 86 degrees on z lays these poles almost flat, as if felled.
            k.Cyl("Pole", junk, new Vector3(-2f, 0.3f, -24f), 0.16f, 9f, k.wood, new Vector3(0f, 30f, 84f));
            k.Cyl("Pole", junk, new Vector3(22f, 0.3f, -6f), 0.16f, 9f, k.wood, new Vector3(0f, -50f, 86f));

            CrateStack(k, junk, new Vector3(12f, 0f, 6f), 30f);
            Barrels(k, junk, new Vector3(-12f, 0f, -2f), 4);

            for (int i = 0; i < 70; i++)
            {
                k.Block("Brick", junk, new Vector3(k.R(-30f, 30f), 0.06f, k.R(-30f, 30f)),
                    new Vector3(0.24f, 0.08f, 0.11f), k.Pick<Material>(k.concrete, k.mid),
                    new Vector3(k.R(-15f, 15f), k.R(0f, 180f), k.R(-15f, 15f)), castShadow: false);
            }

            // The outer ring is a line of blind facades, with a barrier behind each side.
            Transform perimeter = k.Group("Perimeter");
            for (int side = 0; side < 4; side++)
            {
                // Each side builds its facades along local x at z 31.5, then turns them by side *
                // 90 degrees. The same loop therefore lines the south, west, north and east edges
                // in turn.
                Quaternion rot = Quaternion.Euler(0f, side * 90f, 0f);
                // x moves on by each piece's width and the loop stops once x reaches 31. The last
                // facade starts before 31 but can reach up to 2.2 past it, where it overlaps the
                // next side's corner.
                for (float x = -31f; x < 31f; )
                {
                    // Adding 0.02 to each facade's width makes neighbouring pieces overlap
                    // slightly, so no seams show between them.
                    float width = k.R(1f, 2.2f);
                    float h = k.R(4.5f, 11f);
                    k.Block("Facade", perimeter, rot * new Vector3(x + width * 0.5f, h * 0.5f, 31.5f),
                        new Vector3(width + 0.02f, h, 0.6f), k.Pick<Material>(k.concrete, k.light, k.paper), new Vector3(0f, side * 90f, 0f));
                    // Some of it shot through, but never all of it.
                    if (h > 6f && k.Chance(0.5f))
                    {
                        // The facade is 0.6 deep, centred at 31.5, so its inner face is at 31.2.
                        // The hole sits 0.02 inside that face. The check h > 6 keeps the height
                        // range valid: its top, h - 1.5, is then above 4.5, which is higher than
                        // its bottom of 2.5.
                        k.Block("Hole", perimeter, rot * new Vector3(x + width * 0.5f, k.R(2.5f, h - 1.5f), 31.18f),
                            new Vector3(width * 0.6f, 1.2f, 0.04f), k.ink, new Vector3(0f, side * 90f, 0f), castShadow: false);
                    }
                    x += width;
                }
                // One barrier per side spans x from -32 to 32 and y from 0 to 12. That is taller
                // than the tallest facade (11), and it lies along the facades' inner face.
                k.Barrier(rot * new Vector3(0f, 6f, 31.2f), new Vector3(64f, 12f, 0.5f), side * 90f);
            }

            // Silhouette on the horizon so nothing reads as a false hard edge.
            Transform far = k.Group("Far");
            for (int i = 0; i < 40; i++)
            {
                // Forty angles 9 degrees apart, each nudged by up to 0.05 radians, spread the
                // ruins evenly around the horizon.
                float a = i / 40f * Mathf.PI * 2f + k.R(-0.05f, 0.05f);
                // 55 to 120 units out, which is beyond the 80 by 80 dirt but still inside the 320
                // by 320 outer ground.
                float dist = k.R(55f, 120f);
                Vector3 p = new Vector3(Mathf.Cos(a) * dist, 0f, Mathf.Sin(a) * dist);
                float h = k.R(8f, 30f);
                float w = k.R(8f, 16f);
                k.Block("Ruin", far, p + Vector3.up * h * 0.5f, new Vector3(w, h, k.R(6f, 12f)),
                    k.Pick<Material>(k.light, k.concrete), new Vector3(0f, k.R(0f, 90f), 0f), castShadow: false);
                // Jag sits on top of its ruin: centred at h + 2 with a height of 4, it spans h to
                // h + 4.
                k.Block("Jag", far, p + new Vector3(k.R(-3f, 3f), h + 2f, 0f), new Vector3(w * 0.4f, 4f, 3f), k.light,
                    new Vector3(0f, k.R(0f, 90f), k.R(-25f, 25f)), castShadow: false);
            }

            // Spawn points around the edge of the play area and at the four shells.
            foreach (Vector3 p in new[] { new Vector3(-27, .1f, -27), new Vector3(0, .1f, -28), new Vector3(27, .1f, -24),
                new Vector3(28, .1f, 4),
                new Vector3(27, .1f, 27), new Vector3(0, .1f, 28), new Vector3(-27, .1f, 28), new Vector3(-28, .1f, 6),
                new Vector3(-18, .1f, -16), new Vector3(18, .1f, 16), new Vector3(17, .1f, -18), new Vector3(-18, .1f, 17) })
            {
                // The eight points near the edge are followed by the four shell centres from the
                // Shell calls above. All are raised 0.1 off the ground.
                k.Spawn(p);
            }
        }

        /// <summary>
        /// One ruined walled block, optionally with a surviving upper floor reached by a rubble ramp.
        /// </summary>
        private static void Shell(MapKit k, Transform parent, Vector3 c, float w, float d, float h, float yaw, bool upper)
        {
            // Every wall, heap and floor below is placed relative to this group, so c and yaw move
            // and turn the whole shell at once.
            Transform root = k.Group("Shell", parent);
            root.localPosition = c;
            root.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // The material is picked once, so all four walls of a shell match.
            Material wall = k.Pick<Material>(k.light, k.concrete, k.paper);

            for (int i = 0; i < 4; i++)
            {
                // Even sides run along w at distance d/2, odd sides along d at distance w/2,
                // turned by i * 90. For w 12 and d 10, side 0 is 12 long at z 5, and side 1 is 10
                // long at x 6.
                float span = i % 2 == 0 ? w : d;
                float depth = i % 2 == 0 ? d * 0.5f : w * 0.5f;
                Quaternion o = Quaternion.Euler(0f, i * 90f, 0f);
                // Each facade knocks out a different stretch, with one hole carried right through.
                float holeAt = k.R(span * 0.25f, span * 0.7f);

                // u runs from one end of the side to the other. The 0.01 margin keeps a hair-thin
                // final piece from being built.
                for (float u = -span * 0.5f; u < span * 0.5f - 0.01f; )
                {
                    // The last piece is clamped to the space that is left, so the side ends
                    // exactly at its corner. With 0.5 left, that piece is 0.5 wide.
                    float width = Mathf.Min(k.R(0.8f, 1.5f), span * 0.5f - u);
                    float mid = u + width * 0.5f;
                    // Pieces vary between 35 percent and the full wall height h, which gives a
                    // jagged top.
                    float top = h * k.R(0.35f, 1f);
                    // The odd stretch is knocked down to a stub.
                    if (k.Chance(0.12f)) top = k.R(0.4f, 1.4f);

                    // A piece is part of the breach when its centre is within 1.1 of holeAt.
                    bool breach = Mathf.Abs(mid - holeAt) < 1.1f;
                    bool lintel = !breach && top > 3f && k.Chance(0.45f);

                    Vector3 at = o * new Vector3(mid, 0f, depth);
                    if (breach)
                    {
                        // A breach piece leaves the ground to 2.4 open. It keeps a lintel from 2.4
                        // up to top only when top is above 2.6, so the lintel is at least 0.2
                        // thick. With top 5, the lintel is centred at 3.7 and is 2.6 tall.
                        if (top > 2.6f)
                        {
                            k.Block("Lintel", root, at + Vector3.up * ((2.4f + top) * 0.5f),
                                new Vector3(width + 0.02f, top - 2.4f, 0.45f), wall, new Vector3(0f, i * 90f, 0f));
                        }
                    }
                    else if (lintel)
                    {
                        // A window opening: a sill below and wall above.
                        k.Block("Wall", root, at + Vector3.up * 0.5f, new Vector3(width + 0.02f, 1f, 0.45f), wall, new Vector3(0f, i * 90f, 0f));
                        // The opening runs from 1 to 2.3. The condition top > 3 keeps the piece
                        // above the opening at least 0.7 tall.
                        k.Block("Wall", root, at + Vector3.up * ((2.3f + top) * 0.5f), new Vector3(width + 0.02f, top - 2.3f, 0.45f), wall, new Vector3(0f, i * 90f, 0f));
                    }
                    else
                    {
                        // A solid piece from the ground up to top, since its centre is at top/2.
                        k.Block("Wall", root, at + Vector3.up * top * 0.5f, new Vector3(width + 0.02f, top, 0.45f), wall, new Vector3(0f, i * 90f, 0f));
                    }

                    // The wall is 0.45 deep, so its outer face is 0.225 from the centre line.
                    // Offsetting the scorch mark by 0.235 along the side's own direction puts it
                    // 0.01 outside that face.
                    if (!breach && k.Chance(0.3f))
                    {
                        // A scorch mark on the outer face of the wall.
                        k.Block("Scorch", root, at + o * new Vector3(0f, k.R(1f, top), 0.235f),
                            new Vector3(width * 0.9f, k.R(0.6f, 2f), 0.02f), k.dark, new Vector3(0f, i * 90f, 0f), castShadow: false);
                    }
                    u += width;
                }
            }

            // Two heaps of rubble and a fallen beam.
            Rubble(k, root, new Vector3(-w * 0.3f, 0f, d * 0.25f), 1.8f, 14);
            // Both heaps use Rubble in the shell's local space, placed in opposite quarters of its
            // floor.
            Rubble(k, root, new Vector3(w * 0.25f, 0f, -d * 0.3f), 1.4f, 10);
            // Pitching the beam 8 to 14 degrees drops one end toward the floor. Its length is 0.8
            // d, which keeps it inside the walls.
            k.Block("Beam", root, new Vector3(0.5f, 0.9f, 0f), new Vector3(0.35f, 0.35f, d * 0.8f), k.wood, new Vector3(k.R(-14f, -8f), k.R(-25f, 25f), 0f));

            // Shells without an upper floor end here, after the walls, rubble and beam.
            if (!upper)
            {
                return;
            }

            // Upper storey: what little floor slab survived along the west wall, rebar sticking
            // out of its broken edge, and a ramp of rubble heaped up to it.
            float slab = w * 0.55f;
            // The slab's west edge sits 0.2 inside the wall line and its top is at 3.2. For w 12
            // the slab is 6.6 wide and spans x from -5.8 to 0.8, and its depth of d - 0.5 keeps it
            // inside the walls.
            k.Block("Floor", root, new Vector3(-w * 0.5f + slab * 0.5f + 0.2f, 3.05f, 0f),
                new Vector3(slab, 0.3f, d - 0.5f), k.concrete);
            for (int i = 0; i < 5; i++)
            {
                // Five bars are spaced 0.2 d apart from -0.4 d to 0.4 d along the slab's broken
                // east edge, at x = eaveX.
                k.Cyl("Rebar", root, new Vector3(-w * 0.5f + slab + 0.2f, 3.05f + 0.05f, -d * 0.4f + i * d * 0.2f),
                    0.025f, 0.9f, k.ink, new Vector3(k.R(-30f, 30f), 0f, 90f + k.R(-30f, 30f)), castShadow: false);
            }

            MeshBuilder b = new MeshBuilder(1);
            // This works out to 0.05 w + 0.2, the x of the slab's east edge; for w 12 it is 0.8.
            float eaveX = -w * 0.5f + slab + 0.2f;
            const float half = 1.4f;
            // The ramp is at most 5.2 long, and it stops 1.1 short of the east wall at w/2. For w
            // 12 the run is 6 - 0.8 - 1.1 = 4.1, so the toe is at x 4.9.
            float rampRun = Mathf.Min(5.2f, w * 0.5f - eaveX - 1.1f);
            // The first four corners are the footprint at y 0. Of the top four, the high edge is
            // at eaveX - 0.4 and y 3.2, under the slab and level with its top. The low edge is at
            // the toe, 0.05 up. The ramp is 2.8 wide along z.
            b.Hexa(
                new Vector3(eaveX, 0f, -half), new Vector3(eaveX + rampRun, 0f, -half),
                new Vector3(eaveX + rampRun, 0f, half), new Vector3(eaveX, 0f, half),
                new Vector3(eaveX - 0.4f, 3.2f, -half), new Vector3(eaveX + rampRun, 0.05f, -half),
                new Vector3(eaveX + rampRun, 0.05f, half), new Vector3(eaveX - 0.4f, 3.2f, half));
            k.Shape("RubbleRamp", root, b, k.concrete);
            for (int i = 0; i < 12; i++)
            {
                float alongPct = k.R(0.1f, 0.9f);
                // Each chunk is placed on the ramp's slope by the same fraction along both x and
                // y. With a fraction of 0.5 and a run of 4.1, the chunk is at x 2.65 and y 1.68.
                k.Block("Chunk", root, new Vector3(eaveX - 0.4f + (rampRun + 0.4f) * alongPct, 3.2f * (1f - alongPct) + 0.08f, k.R(-half, half)),
                    new Vector3(k.R(0.2f, 0.5f), 0.14f, k.R(0.2f, 0.5f)), k.mid, new Vector3(k.R(-20f, 20f), k.R(0f, 90f), k.R(-20f, 20f)), castShadow: false);
            }
            // Sandbags sit on the slab top at y 3.2, 0.6 back from its edge, facing along x.
            Sandbags(k, root, new Vector3(-w * 0.5f + slab - 0.4f, 3.2f, d * 0.3f), 90f, 4, 2);
        }

        /// <summary>Loose rubble, piled higher toward the middle.</summary>
        private static void Rubble(MapKit k, Transform parent, Vector3 c, float radius, int n)
        {
            for (int i = 0; i < n; i++)
            {
                float a = k.R(0f, Mathf.PI * 2f);
                // The square root raises values below 1 (0.25 becomes 0.5), which pushes pieces
                // out from the centre instead of bunching them there.
                float dist = radius * Mathf.Sqrt(k.R(0f, 1f));
                // bias falls from 1.1 at the centre to 0.2 at the rim. Pieces are lifted bias *
                // 0.4 (0.44 at the centre, 0.08 at the edge) and made taller by it too, which
                // forms the mound. Only pieces within 70 percent of the radius cast shadows.
                float bias = Mathf.Lerp(1.1f, 0.2f, dist / radius);
                Vector3 p = c + new Vector3(Mathf.Cos(a) * dist, bias * 0.4f, Mathf.Sin(a) * dist);
                k.Block("Rubble", parent, p, new Vector3(k.R(0.4f, 1.3f), k.R(0.3f, 0.8f) * bias + 0.15f, k.R(0.4f, 1.2f)),
                    k.Pick<Material>(k.concrete, k.light, k.mid), new Vector3(k.R(-25f, 25f), k.R(0f, 360f), k.R(-25f, 25f)), castShadow: dist < radius * 0.7f);
            }
        }

        private static void Crater(MapKit k, Transform parent, Vector3 c, float r)
        {
            // A scorch disc with a darker pit inside and a ring of thrown-up lip.
            k.Cyl("Scorch", parent, c + Vector3.up * 0.01f, r * 0.85f, 0.02f, k.dark, castShadow: false);
            // The pit is 0.005 above the scorch disc, so it draws on top of it.
            k.Cyl("Pit", parent, c + Vector3.up * 0.015f, r * 0.45f, 0.02f, k.ink, castShadow: false);
            for (int i = 0; i < 14; i++)
            {
                // There are 14 lip blocks about 25.7 degrees apart, each nudged by up to 0.1
                // radians.
                float a = i / 14f * Mathf.PI * 2f + k.R(-0.1f, 0.1f);
                Vector3 p = c + new Vector3(Mathf.Cos(a) * r, 0.18f, Mathf.Sin(a) * r);
                // A yaw of 90 minus the angle turns each block's long x side along the tangent of
                // the ring, so the lip reads as a continuous rim.
                k.Block("Lip", parent, p, new Vector3(k.R(0.6f, 1.1f), k.R(0.25f, 0.5f), 0.5f),
                    k.Pick<Material>(k.ground, k.concrete), new Vector3(k.R(-15f, 15f), -a * Mathf.Rad2Deg + 90f, k.R(-10f, 10f)), castShadow: false);
            }
        }

        private static void Hedgehog(MapKit k, Transform parent, Vector3 p, float yaw)
        {
            Transform root = k.Group("Hedgehog", parent);
            // The 0.6 lift puts the crossing point at mid height. A 1.7-long beam leaning 55
            // degrees reaches 0.85 × cos 55 ≈ 0.49 downward, so its ends stop about 0.11 above the
            // ground.
            root.localPosition = p + Vector3.up * 0.6f;
            root.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // Three beams crossed through at the middle.
            k.Block("Beam", root, Vector3.zero, new Vector3(0.14f, 1.7f, 0.14f), k.dark, new Vector3(0f, 0f, 55f));
            k.Block("Beam", root, Vector3.zero, new Vector3(0.14f, 1.7f, 0.14f), k.dark, new Vector3(0f, 0f, -55f));
            // The third beam leans about x instead of z, so the three beams cross in two planes.
            k.Block("Beam", root, Vector3.zero, new Vector3(0.14f, 1.7f, 0.14f), k.dark, new Vector3(55f, 0f, 0f));
        }

        private static void Tank(MapKit k, Transform parent, Vector3 p, float yaw)
        {
            Transform root = k.Group("Tank", parent);
            root.localPosition = p;
            root.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // The hull spans y from 0.45 to 1.55 and z from -3.2 to 3.2. The glacis at z 3.3 leans
            // forward off its front edge.
            k.Block("Hull", root, new Vector3(0f, 1f, 0f), new Vector3(3.2f, 1.1f, 6.4f), k.dark);
            k.Block("Glacis", root, new Vector3(0f, 1.25f, 3.3f), new Vector3(3.1f, 0.12f, 1.3f), k.dark, new Vector3(-35f, 0f, 0f), castShadow: false);
            // side takes only -1 and 1, mirroring the tracks, wheels and fenders on both flanks.
            for (int side = -1; side <= 1; side += 2)
            {
                k.Block("Track", root, new Vector3(side * 1.75f, 0.55f, 0f), new Vector3(0.6f, 1.1f, 6.8f), k.ink);
                for (int i = 0; i < 6; i++)
                {
                    // Six wheels from z -2.6 to 2.6, 1.04 apart, just outside the track's outer
                    // face at 2.05.
                    k.Cyl("Wheel", root, new Vector3(side * 2.06f, 0.5f, -2.6f + i * 1.04f), 0.4f, 0.06f, k.mid, new Vector3(0f, 0f, 90f), castShadow: false);
                }
                k.Block("Fender", root, new Vector3(side * 1.75f, 1.15f, 0f), new Vector3(0.7f, 0.06f, 6.9f), k.mid, castShadow: false);
            }
            k.Block("Turret", root, new Vector3(0.2f, 1.95f, -0.4f), new Vector3(2.3f, 0.8f, 2.6f), k.mid, new Vector3(0f, 24f, 6f));
            // The gun shares the turret's 24 degree yaw, so it points where the turret does,
            // pitched to 75 degrees.
            k.Cyl("Gun", root, new Vector3(1.6f, 1.75f, 2.1f), 0.12f, 3.8f, k.dark, new Vector3(75f, 24f, 0f), castShadow: false);
            k.Cyl("Hatch", root, new Vector3(0.4f, 2.42f, -0.8f), 0.4f, 0.1f, k.ink, new Vector3(0f, 0f, 70f), castShadow: false);
            // 0.02 above the hull top at 1.55, so the scorch mark shows on it.
            k.Block("Scorch", root, new Vector3(0f, 1.57f, 0f), new Vector3(3f, 0.02f, 4f), k.ink, castShadow: false);
        }

        private static void ClockTower(MapKit k, Transform parent, Vector3 c)
        {
            // The tower stands on a 6 by 6 square centred on c, with corners at ±3.
            Transform root = k.Group("ClockTower", parent);
            root.localPosition = c;
            Material paper = k.paper;

            // Two full-height walls and two broken ones, each with openings.
            k.Wall(root, new Vector3(-3f, 0f, -3f), new Vector3(3f, 0f, -3f), 0f, 13f, 0.5f, paper,
                new MapKit.Opening(2.2f, 3.8f, 0f, 2.5f), new MapKit.Opening(1.4f, 4.6f, 6.5f, 9.5f));
            // Of the two broken walls, the north one stops at x 0.8 and 10.4 up, and the east one,
            // built below, stops at z 0.6 and 7.15 up. The gaps they leave open two corners.
            k.Wall(root, new Vector3(-3f, 0f, 3f), new Vector3(0.8f, 0f, 3f), 0f, 10.4f, 0.5f, paper,
                new MapKit.Opening(1f, 2.6f, 4.2f, 5.8f));
            k.Wall(root, new Vector3(-3f, 0f, -3f), new Vector3(-3f, 0f, 3f), 0f, 13f, 0.5f, paper,
                new MapKit.Opening(2.3f, 3.7f, 4.3f, 5.8f));
            k.Wall(root, new Vector3(3f, 0f, -3f), new Vector3(3f, 0f, 0.6f), 0f, 7.15f, 0.5f, paper,
                new MapKit.Opening(1f, 2.6f, 0f, 2.6f));

            // The heap lies just outside the tower's northeast corner.
            Rubble(k, root, new Vector3(4f, 0f, 4f), 2.2f, 18);

            // The clock face, with one hand snapped off.
            k.Cyl("Clock", root, new Vector3(0f, 10.6f, -3.27f), 1.3f, 0.06f, k.light, new Vector3(90f, 0f, 8f), castShadow: false);
            // The south wall is centred at z -3 and 0.5 thick, so its face is at -3.25. The clock
            // sits 0.02 proud of it, and the hand sits in front of the clock.
            k.Block("Hand", root, new Vector3(0.2f, 10.8f, -3.32f), new Vector3(0.08f, 0.9f, 0.03f), k.ink, new Vector3(0f, 0f, -40f), castShadow: false);

            // A landing inside the tower with a stair run down to the floor.
            k.Block("Platform", root, new Vector3(-0.6f, 3.25f, 0.4f), new Vector3(4.6f, 0.3f, 4.6f), k.concrete);
            // The stair's footprint runs along x 1.6 to 2.7. Its high edge is at z -1.6 and 3.4
            // up, which meets the platform top (3.25 + 0.15). Its foot is at z 2.4 and 0.05 up.
            MeshBuilder b = new MeshBuilder(1);
            b.Hexa(new Vector3(1.6f, 0f, -2.6f), new Vector3(2.7f, 0f, -2.6f), new Vector3(2.7f, 0f, 2.4f), new Vector3(1.6f, 0f, 2.4f),
                new Vector3(1.6f, 3.4f, -1.6f), new Vector3(2.7f, 3.4f, -1.6f), new Vector3(2.7f, 0.05f, 2.4f), new Vector3(1.6f, 0.05f, 2.4f));
            k.Shape("Stairs", root, b, k.concrete);
            for (int i = 0; i < 9; i++)
            {
                // Nine treads 0.45 apart from z -1.6 to 2.0, stepping down from 3.44 to 0.42. The
                // slope falls 3.4 over 4 units of z, so each tread drops 1/9 of the height while
                // the slope drops 0.1125 per step, keeping the treads close to the surface.
                k.Block("Tread", root, new Vector3(2.15f, 3.4f * (1f - i / 9f) + 0.04f, -1.6f + i * 0.45f), new Vector3(1.05f, 0.08f, 0.3f), k.mid, castShadow: false);
            }

            // The bell that went with it, tipped over by the blast.
            k.Block("Bell", root, new Vector3(-1.2f, 0.6f, -1.2f), new Vector3(1.2f, 1.2f, 1.2f), k.dark, new Vector3(30f, 20f, 40f));
        }
    }
}
