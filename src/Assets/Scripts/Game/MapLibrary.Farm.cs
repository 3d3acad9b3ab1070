/*
 * Builds the farm map out of boxes, cylinders, ellipsoids and merged meshes through the shared
 * MapKit helper. BuildFarm lays out the ground, the yard props, a mown field, a hen run, fences, a
 * scarecrow, trees, a hedge border, boundary barriers, a distant backdrop and spawn points, and it
 * calls Barn and the other builders for the larger structures. Every piece is parented under a
 * named group transform made by k.Group, and its material is taken from the kit. Many sizes,
 * offsets and counts come from k.R, k.Chance and k.Pick, so they vary with whatever those calls
 * return.
 */
using UnityEngine;

namespace Graphite.Game
{
    public static partial class MapLibrary
    {
        private static void BuildFarm(MapKit k)
        {
            Transform ground = k.Group("Ground");
            // The field is 1 unit thick and centred at y -0.5, so its walkable top lies at y 0.
            // The larger outer plane sits 0.02 lower so that its top face does not share a plane
            // with the field.
            k.Block("Field", ground, new Vector3(0, -0.5f, 0), new Vector3(80, 1, 80), k.ground, collider: true);
            k.Block("Outer", ground, new Vector3(0, -0.52f, 0), new Vector3(360, 1, 360), k.ground);
            // The flat strips sit at slightly different heights (0.01, 0.012, 0.011) so that
            // overlapping strips never share a plane. The main track is centred at z -12 and is 36
            // long, so it runs from z -30 to 6.
            k.Block("Track", ground, new Vector3(0, 0.01f, -12), new Vector3(4.2f, 0.02f, 36), k.light);
            k.Block("Track", ground, new Vector3(-8.5f, 0.012f, -14), new Vector3(13, 0.02f, 3.2f), k.light);
            k.Block("Yard", ground, new Vector3(0, 0.011f, 4), new Vector3(16, 0.02f, 6), k.light);
            for (int i = 0; i < 26; i++)
            {
                // Even i falls on the left wheel line at x -0.9 and odd i on the right at 0.9, and
                // i / 2 pairs them. The 13 pairs step 2.6 along z from -29 to 2.2. For example, i
                // = 5 gives x = 0.9 ± 0.08 and z = -29 + 2 * 2.6 = -23.8.
                k.Block("Rut", ground, new Vector3((i % 2 == 0 ? -0.9f : 0.9f) + k.R(-0.08f, 0.08f), 0.024f, -29 + (i / 2) * 2.6f),
                    new Vector3(0.12f, 0.01f, 2.4f), k.mid, new Vector3(0, k.R(-3, 3), 0));
            }
            // All 160 grass tufts go into one MeshBuilder and are added as a single shape, not as
            // 160 separate objects.
            MeshBuilder tufts = new MeshBuilder(1);
            for (int i = 0; i < 160; i++)
            {
                tufts.Box(new Vector3(k.R(-31, 31), 0.08f, k.R(-29, 29)), new Vector3(0.05f, k.R(0.12f, 0.3f), 0.05f),
                    Quaternion.Euler(k.R(-25, 25), k.R(0, 180), k.R(-25, 25)));
            }
            k.Shape("Tufts", ground, tufts, k.foliage);
            Barn(k);
            Farmhouse(k);
            Windmill(k);
            Cornfield(k);
            Transform yard = k.Group("Yard");
            k.Cyl("Silo", yard, new Vector3(11, 6, 18), 2.6f, 12f, k.light, collider: true);
            k.Ball("Dome", yard, new Vector3(11, 12, 18), new Vector3(5.3f, 3.2f, 5.3f), k.mid);
            for (int i = 0; i < 6; i++)
            {
                // The bands use 2.63 against the silo's 2.6, so they sit just outside its surface.
                // The six rings rise in steps of 1.9, from 1.2 to 10.7.
                k.Cyl("Band", yard, new Vector3(11, 1.2f + i * 1.9f, 18), 2.63f, 0.08f, k.dark);
            }
            for (int i = 0; i < 22; i++)
            {
                // The ladder's x of 13.64 is the silo centre plus 2.64, which puts it just outside
                // the wall. Its 22 rungs climb from 0.5 to 11 in steps of 0.5.
                k.Block("Rung", yard, new Vector3(13.64f, 0.5f + i * 0.5f, 18), new Vector3(0.05f, 0.04f, 0.5f), k.dark);
            }
            // The two rails straddle the 0.5-deep rungs at z 18 ± 0.26. Each rail is 11 tall and
            // centred at 5.8, so it spans y 0.3 to 11.3.
            k.Block("Rail", yard, new Vector3(13.66f, 5.8f, 17.74f), new Vector3(0.04f, 11, 0.04f), k.dark);
            k.Block("Rail", yard, new Vector3(13.66f, 5.8f, 18.26f), new Vector3(0.04f, 11, 0.04f), k.dark);
            Tractor(k, yard, new Vector3(-4.6f, 0, 1.6f), 24);
            Well(k, yard, new Vector3(-9, 0, -4));
            Wagon(k, yard, new Vector3(9.5f, 0, 3.5f), -70);
            BaleStack(k, yard, new Vector3(4.6f, 0, 3.2f), 10, 3, 2);
            BaleStack(k, yard, new Vector3(-3.4f, 0, -9), -80, 2, 2);
            BaleStack(k, yard, new Vector3(3.6f, 0, -18), 95, 3, 1);
            BaleStack(k, yard, new Vector3(-15, 0, 4), 30, 2, 3);
            Barrels(k, yard, new Vector3(7.6f, 0, 6.6f), 3);
            CrateStack(k, yard, new Vector3(-11.6f, 0, 9.5f), 12);
            Transform field = k.Group("MownField");
            var bales = new (Vector3 pos, float rot)[]
            {
                (new Vector3(-24, 0, 2), 20), (new Vector3(-19, 0, 11), 75), (new Vector3(-26, 0, 17), -10),
                (new Vector3(-13.5f, 0, 19), 50), (new Vector3(-21.5f, 0, 24.5f), 100),
                (new Vector3(-28, 0, 9), 140), (new Vector3(-16, 0, -2), 5), (new Vector3(-27.5f, 0, -4.5f), 60)
            };
            foreach (var b in bales)
            {
                RoundBale(k, field, b.pos, b.rot);
            }
            // This bale is placed next to the field bale at (-19, 0, 11), which has the same 75°
            // yaw. The next call sets a further bale 1.35 higher so that it rests on the pair.
            RoundBale(k, field, new Vector3(-20.51f, 0, 10.59f), 75);
            RoundBale(k, field, new Vector3(-19.75f, 1.35f, 10.8f), 75);
            MeshBuilder swaths = new MeshBuilder(1);
            for (int i = 0; i < 90; i++)
            {
                // The 90 swaths form 9 columns by 10 rows: x runs from -30 to -9.2 in steps of
                // 2.6, and z runs from -7 to 23.6 in steps of 3.4.
                swaths.Box(new Vector3(-30 + (i % 9) * 2.6f + k.R(-0.2f, 0.2f), 0.03f, -7 + (i / 9) * 3.4f),
                    new Vector3(0.6f, 0.05f, k.R(1.5f, 3f)), Quaternion.Euler(0, k.R(-6, 6), 0));
            }
            k.Shape("Swaths", field, swaths, k.light);
            Transform pen = k.Group("HenRun");
            // The posts fall at x -15, -13.25, -11.5, -9.75 and -8. The limit -7.99 instead of -8
            // lets the last post through despite float drift from the repeated additions.
            for (float x = -15; x <= -7.99f; x += 1.75f)
            {
                k.Block("Post", pen, new Vector3(x, 0.5f, -24.6f), new Vector3(0.1f, 1, 0.1f), k.wood);
                // On the north side at z -18.6, the post at x -8 fails both tests and is skipped.
                // That side's wire panel ends at x -9.6, which leaves a gate gap up to the corner.
                if (x < -9 || x > -7.5f) k.Block("Post", pen, new Vector3(x, 0.5f, -18.6f), new Vector3(0.1f, 1, 0.1f), k.wood);
            }
            // The side posts fall at z -24.6, -23.1, -21.6, -20.1 and -18.6. The -18.59 limit
            // again allows for float drift.
            for (float z = -24.6f; z <= -18.59f; z += 1.5f)
            {
                k.Block("Post", pen, new Vector3(-15, 0.5f, z), new Vector3(0.1f, 1, 0.1f), k.wood);
                k.Block("Post", pen, new Vector3(-8, 0.5f, z), new Vector3(0.1f, 1, 0.1f), k.wood);
            }
            var wires = new (Vector3 pos, Vector3 scale)[]
            {
                (new Vector3(-11.5f, 0.45f, -24.6f), new Vector3(7, 0.9f, 0.04f)),
                (new Vector3(-15, 0.45f, -21.6f), new Vector3(0.04f, 0.9f, 6)),
                (new Vector3(-8, 0.45f, -21.6f), new Vector3(0.04f, 0.9f, 6)),
                (new Vector3(-12.3f, 0.45f, -18.6f), new Vector3(5.4f, 0.9f, 0.04f))
            };
            foreach (var w in wires)
            {
                // Each panel is a collider box with its renderer turned off, so it blocks movement
                // while the strands and mesh below supply the visible fence.
                k.Block("Wire", pen, w.pos, w.scale, k.paper, collider: true).GetComponent<MeshRenderer>().enabled = false;
                // A panel wider in x than in z runs along x. Otherwise it runs along z, and the
                // strand boxes, which are built along x, are yawed 90°.
                bool wide = w.scale.x > w.scale.z;
                float across = wide ? w.scale.x : w.scale.z;
                Vector3 along = wide ? Vector3.right : Vector3.forward;
                float yaw = wide ? 0 : 90;
                for (int s = 0; s < 3; s++)
                {
                    // With the panel centred at y 0.45, the three strands land at heights of about
                    // 0.03, 0.46 and 0.89.
                    k.Block("Strand", pen, w.pos + Vector3.up * (-0.42f + s * 0.43f), new Vector3(across, 0.015f, 0.015f), k.dark, new Vector3(0, yaw, 0));
                }
                MeshBuilder mesh = new MeshBuilder(1);
                // The diagonals start 0.2 in from one end and stop before 0.1 from the other, in
                // steps of 0.32. Each position gets two boxes leaning ±24° in the panel's plane,
                // which forms crossing wires. A 7-wide panel gets 21 positions, d = -3.3 to 3.1,
                // for 42 boxes.
                for (float d = -across * 0.5f + 0.2f; d < across * 0.5f - 0.1f; d += 0.32f)
                {
                    for (int tilt = -1; tilt <= 1; tilt += 2)
                    {
                        mesh.Box(w.pos + along * d, new Vector3(0.012f, 1, 0.012f),
                            Quaternion.Euler(new Vector3(0, yaw, 0) + (wide ? new Vector3(0, 0, 24 * tilt) : new Vector3(24 * tilt, 0, 0))));
                    }
                }
                k.Shape("WireMesh", pen, mesh, k.mid);
            }
            k.Block("Coop", pen, new Vector3(-13.8f, 0.75f, -23.6f), new Vector3(1.9f, 1.3f, 1.4f), k.wood, collider: true);
            k.Block("CoopRoof", pen, new Vector3(-13.8f, 1.5f, -23.6f), new Vector3(2.2f, 0.12f, 1.7f), k.dark, new Vector3(8, 0, 0));
            // The coop's front face is at z -23.6 + 0.7 = -22.9. The hatch sits 0.01 in front of
            // that face, and the ramp below it is tilted 22°.
            k.Block("Hatch", pen, new Vector3(-13.8f, 0.35f, -22.89f), new Vector3(0.4f, 0.45f, 0.02f), k.ink);
            k.Block("Ramp", pen, new Vector3(-13.8f, 0.18f, -22.45f), new Vector3(0.36f, 0.04f, 0.9f), k.wood, new Vector3(22, 0, 0));
            Transform fences = k.Group("Fences");
            // The two southern fence runs stop at x ±3.2, which leaves an opening where the
            // 4.2-wide track crosses z -28.5.
            Fence(k, fences, new Vector3(-30, 0, -28.5f), new Vector3(-3.2f, 0, -28.5f));
            Fence(k, fences, new Vector3(3.2f, 0, -28.5f), new Vector3(30, 0, -28.5f));
            Fence(k, fences, new Vector3(-7, 0, -1.5f), new Vector3(-7, 0, -8));
            Fence(k, fences, new Vector3(17, 0, 6), new Vector3(17, 0, 11));
            Fence(k, fences, new Vector3(17, 0, 17), new Vector3(17, 0, 26));
            Fence(k, fences, new Vector3(17, 0, 6), new Vector3(23, 0, 6));
            Transform scare = k.Group("Scarecrow");
            k.Cyl("Pole", scare, new Vector3(17.6f, 1.2f, -14.5f), 0.05f, 2.4f, k.wood);
            k.Block("Arms", scare, new Vector3(17.6f, 1.75f, -14.5f), new Vector3(1.6f, 0.06f, 0.06f), k.wood);
            k.Block("Coat", scare, new Vector3(17.6f, 1.45f, -14.5f), new Vector3(0.62f, 0.75f, 0.3f), k.dark, new Vector3(0, 0, 3));
            k.Block("Sleeves", scare, new Vector3(17.6f, 1.72f, -14.5f), new Vector3(1.3f, 0.16f, 0.2f), k.dark, new Vector3(0, 0, -4));
            k.Ball("Head", scare, new Vector3(17.6f, 2.12f, -14.5f), new Vector3(0.32f, 0.36f, 0.3f), k.light);
            k.Cyl("Hat", scare, new Vector3(17.6f, 2.32f, -14.5f), 0.3f, 0.04f, k.ink);
            k.Cyl("Crown", scare, new Vector3(17.6f, 2.42f, -14.5f), 0.16f, 0.18f, k.ink);
            Transform trees = k.Group("Trees");
            Tree(k, trees, new Vector3(-13.5f, 0, -8), 1.25f);
            Tree(k, trees, new Vector3(-28, 0, -24), 1.05f);
            // Odd-numbered trees in each row are set back 0.8 in z, so the row does not form a
            // straight line.
            for (int i = 0; i < 5; i++)
            {
                Tree(k, trees, new Vector3(-29f + i * 4.2f, 0, 27.5f + (i % 2) * 0.8f), k.R(0.8f, 1f));
            }
            for (int i = 0; i < 4; i++)
            {
                Tree(k, trees, new Vector3(20f + i * 3.5f, 0, -27f + (i % 2) * 0.8f), k.R(0.65f, 0.8f));
            }
            Tree(k, trees, new Vector3(28.5f, 0, 1), 0.95f);
            Transform border = k.Group("Perimeter");
            // Each side rotates a local row by side * 90° around y. Side 0 lies along +z, side 1
            // along +x, side 2 along -z and side 3 along -x. The north and south rows sit 32 out
            // and the east and west rows 34 out, plus a random 0.6 to 3.
            for (int side = 0; side < 4; side++)
            {
                Quaternion rot = Quaternion.Euler(0, side * 90, 0);
                float offset = side % 2 == 0 ? 32 : 34;
                // The step along each row is random, from 2.6 to 4.2, so the number of hedges on a
                // side varies from one build to another.
                for (float s = -34; s < 34; s += k.R(2.6f, 4.2f))
                {
                    Vector3 pos = rot * new Vector3(s, 0, offset + k.R(0.6f, 3f));
                    k.Ball("Hedge", border, pos + Vector3.up * k.R(0.8f, 1.3f),
                        new Vector3(k.R(2.6f, 4), k.R(2, 3), k.R(2.2f, 3.2f)), k.foliage);
                    if (k.Chance(0.35f))
                    {
                        // A tree of height h gets a trunk h * 0.7 long, centred at h * 0.35, with
                        // its crown at h. Both are pushed 1.5 further out, behind the hedge.
                        float h = k.R(5, 8);
                        k.Cyl("Trunk", border, pos + rot * new Vector3(0, h * 0.35f, 1.5f), 0.25f, h * 0.7f, k.dark);
                        k.Ball("Crown", border, pos + rot * new Vector3(0, h, 1.5f),
                            new Vector3(k.R(4, 6), k.R(3.5f, 5), k.R(4, 6)), k.foliage);
                    }
                }
            }
            // Four 10-high barriers centred at y 5 box in the play area at z 31.2 and -30.4 and at
            // x ±32.4, inside the hedge rows.
            k.Barrier(new Vector3(0, 5, 31.2f), new Vector3(66, 10, 0.5f));
            k.Barrier(new Vector3(0, 5, -30.4f), new Vector3(66, 10, 0.5f));
            k.Barrier(new Vector3(32.4f, 5, 0), new Vector3(0.5f, 10, 64));
            k.Barrier(new Vector3(-32.4f, 5, 0), new Vector3(0.5f, 10, 64));
            Transform far = k.Group("Far");
            for (int i = 0; i < 18; i++)
            {
                // The 18 hills are spread evenly around a circle with ±0.1 rad of jitter. Each
                // lies 90 to 150 out and is sunk 4 to 9 below ground.
                float a = i / 18f * Mathf.PI * 2f + k.R(-0.1f, 0.1f);
                float d = k.R(90, 150);
                Vector3 pos = new Vector3(Mathf.Cos(a) * d, -k.R(4, 9), Mathf.Sin(a) * d);
                k.Ball("Hill", far, pos, new Vector3(k.R(70, 120), k.R(26, 40), k.R(50, 80)),
                    k.Pick(k.light, k.paper, k.ground));
            }
            for (int i = 0; i < 26; i++)
            {
                // The 26 clumps of woods sit at exactly even angles, closer in than the hills, 48
                // to 70 out.
                float a = i / 26f * Mathf.PI * 2f;
                float d = k.R(48, 70);
                Vector3 pos = new Vector3(Mathf.Cos(a) * d, 0, Mathf.Sin(a) * d);
                k.Ball("Woods", far, pos + Vector3.up * k.R(3, 5), new Vector3(k.R(8, 14), k.R(6, 10), k.R(8, 14)), k.foliage);
            }
            Vector3 nb = new Vector3(-70f, 0f, 80f);
            // The neighbour's barn and its roof share the same 30° yaw, so they stay aligned with
            // each other.
            k.Block("NeighbourBarn", far, nb + new Vector3(0, 3.5f, 0), new Vector3(10f, 7f, 14f), k.light, new Vector3(0, 30, 0));
            k.Block("NeighbourRoof", far, nb + new Vector3(0, 8.2f, 0), new Vector3(8f, 2.6f, 14.4f), k.dark, new Vector3(0, 30, 0));
            k.Cyl("NeighbourSilo", far, nb + new Vector3(9f, 6f, 4f), 2.4f, 12f, k.paper);
            for (int i = 0; i < 9; i++)
            {
                // The poles are 22 apart in x and rise 1.5 in z per pole. Each wire is centred
                // halfway to the next pole at (11, 0.75). It is yawed -3.9°, which matches
                // atan(1.5 / 22), so it points along that slope. The last pole has no wire.
                Vector3 pos = new Vector3(-90 + i * 22f, 0, -62 + i * 1.5f);
                k.Cyl("TelePole", far, pos + Vector3.up * 4, 0.12f, 8, k.dark);
                k.Block("Cross", far, pos + Vector3.up * 7.4f, new Vector3(1.6f, 0.1f, 0.1f), k.dark);
                if (i < 8) k.Block("Wire", far, pos + new Vector3(11, 7.3f, 0.75f), new Vector3(22, 0.03f, 0.03f), k.ink, new Vector3(0, -3.9f, 2));
            }
            foreach (Vector3 spot in new Vector3[]
            {
                new Vector3(-28, 0.1f, -26), new Vector3(0, 0.1f, -26.5f), new Vector3(27, 0.1f, -26), new Vector3(29, 0.1f, -2),
                new Vector3(28, 0.1f, 26), new Vector3(10, 0.1f, 27), new Vector3(-10, 0.1f, 27), new Vector3(-28, 0.1f, 25),
                new Vector3(-29, 0.1f, 5), new Vector3(-14, 0.1f, -3), new Vector3(2.5f, 0.1f, 11), new Vector3(14f, 0.1f, 0)
            })
            {
                // The twelve spawn points sit 0.1 above the ground, spread around the edges and
                // the middle of the field.
                k.Spawn(spot);
            }
        }

        /// <summary>
        /// Builds the barn on the footprint x -7 to 7 and z 6 to 22: walls with openings, open
        /// front doors, gable ends and a roof, a cupola, a loft with stairs and a parapet, stalls,
        /// a workbench, props and three hanging lights.
        /// </summary>
        private static void Barn(MapKit k)
        {
            Transform barn = k.Group("Barn");
            Material wood = k.wood;
            k.Wall(barn, new Vector3(-7, 0, 6), new Vector3(7, 0, 6), 0, 6, 0.3f, wood, new MapKit.Opening(4.8f, 9.2f, 0, 4.6f));
            k.Wall(barn, new Vector3(-7, 0, 22), new Vector3(7, 0, 22), 0, 6, 0.3f, wood, new MapKit.Opening(5.5f, 8.5f, 0, 5.7f));
            k.Block("DoorBeam", barn, new Vector3(0, 3.35f, 22), new Vector3(3.02f, 0.7f, 0.3f), wood, collider: true);
            k.Wall(barn, new Vector3(7, 0, 6), new Vector3(7, 0, 22), 0, 6, 0.3f, wood,
                new MapKit.Opening(10, 12, 0, 2.6f), new MapKit.Opening(2.6f, 3.8f, 1.4f, 2.3f));
            k.Wall(barn, new Vector3(-7, 0, 6), new Vector3(-7, 0, 22), 0, 6, 0.3f, wood,
                new MapKit.Opening(3, 5, 0, 2.6f), new MapKit.Opening(10.5f, 12, 1.1f, 2.1f), new MapKit.Opening(7.5f, 9.5f, 4.2f, 5.2f));
            for (int s = 0; s < 2; s++)
            {
                // The boards are set 0.17 out from the front and back wall lines, just beyond the
                // 0.15 half-thickness of the 0.3 walls. Each face gets 14 boards, from x -6.5 to
                // 6.5.
                float z = s == 0 ? 6 - 0.17f : 22 + 0.17f;
                for (float x = -6.5f; x < 7; x++)
                {
                    k.Block("Board", barn, new Vector3(x, 3, z), new Vector3(0.04f, 6, 0.02f), k.dark);
                }
            }
            for (int side = -1; side <= 1; side += 2)
            {
                // Each door is built in the local space of its own hinge group at x ±3.3 in front
                // of the wall. Yawing the group ±72° swings the leaf, its X bracing and its frame
                // open together.
                Transform hinge = k.Group("Door", barn);
                hinge.localPosition = new Vector3(side * 3.3f, 0, 4.95f);
                hinge.localRotation = Quaternion.Euler(0, side * 72, 0);
                k.Block("Leaf", hinge, new Vector3(0, 2.25f, 0), new Vector3(2.2f, 4.5f, 0.12f), k.light, collider: true);
                k.Block("X", hinge, new Vector3(0, 2.25f, -0.08f), new Vector3(0.14f, 4.9f, 0.04f), k.dark, new Vector3(0, 0, 26));
                k.Block("X", hinge, new Vector3(0, 2.25f, -0.08f), new Vector3(0.14f, 4.9f, 0.04f), k.dark, new Vector3(0, 0, -26));
                k.Block("Frame", hinge, new Vector3(0, 2.25f, -0.08f), new Vector3(2.2f, 0.14f, 0.04f), k.dark);
            }
            k.Block("Track", barn, new Vector3(0, 4.85f, 5.8f), new Vector3(9, 0.12f, 0.1f), k.dark);
            for (int s = 0; s < 2; s++)
            {
                float z = s == 0 ? 6 : 22;
                MeshBuilder roof = new MeshBuilder(1);
                // The gable tapers from 14.3 wide at the base to 0.1 at a peak 4.5 up. It is
                // placed at y 6 on top of each end wall, which puts the peak at 10.5.
                roof.Taper(Vector3.zero, new Vector2(14.3f, 0.3f), new Vector3(0, 4.5f, 0), new Vector2(0.1f, 0.3f), Quaternion.identity);
                k.Shape("Gable", barn, roof, wood, new Vector3(0, 6, z), collider: true);
            }
            k.Block("Hayhood", barn, new Vector3(0, 8.2f, 22.9f), new Vector3(1.6f, 0.5f, 2), k.dark, new Vector3(-8, 0, 0));
            k.Block("Pulley", barn, new Vector3(0, 7.7f, 23.7f), new Vector3(0.12f, 0.3f, 0.12f), k.ink);
            k.Cyl("Rope", barn, new Vector3(0, 5.6f, 23.7f), 0.015f, 4, k.ink);
            k.Gable(barn, new Vector3(0, 6, 14), 14, 16, 4.5f, 0, k.dark);
            // The cupola is centred at 10.9 and is 1.1 tall, so it starts below the 10.5 roof
            // peak. The cap, vane and arrow are stacked above it.
            k.Block("Cupola", barn, new Vector3(0, 10.9f, 14), new Vector3(1.4f, 1.1f, 1.4f), k.light);
            k.Block("CupolaCap", barn, new Vector3(0, 11.6f, 14), new Vector3(1.8f, 0.2f, 1.8f), k.dark);
            k.Cyl("Vane", barn, new Vector3(0, 12.3f, 14), 0.025f, 1.2f, k.ink);
            k.Block("Arrow", barn, new Vector3(0, 12.7f, 14), new Vector3(0.05f, 0.08f, 0.9f), k.ink, new Vector3(0, 35, 0));
            k.Block("Floor", barn, new Vector3(0, 0.02f, 14), new Vector3(13.7f, 0.04f, 15.7f), k.mid);
            // The loft is centred at z 17.425 and is 8.85 deep, so it spans z 13.0 to 21.85, and
            // its top lies at y 3.4. The loft bales are placed at 3.4 and the loose hay at 3.45 so
            // they rest on it.
            k.Block("Loft", barn, new Vector3(0, 3.3f, 17.425f), new Vector3(13.7f, 0.2f, 8.85f), wood, collider: true);
            // Five beams are placed, at x -5.8, -3.4, -1, 1.4 and 3.8. Their tops at 3.21 meet the
            // loft's underside at 3.2.
            for (float x = -5.8f; x < 6; x += 2.4f)
            {
                k.Block("Beam", barn, new Vector3(x, 3.08f, 17.5f), new Vector3(0.22f, 0.26f, 8.7f), k.dark);
            }
            // Three posts are placed, at x -4.6, 0.2 and 5.0. Each runs from the ground to 3.2
            // under the loft's front edge.
            for (float x = -4.6f; x < 6; x += 4.8f)
            {
                k.Block("Post", barn, new Vector3(x, 1.6f, 13.15f), new Vector3(0.24f, 3.2f, 0.24f), wood, collider: true);
            }
            for (int s = 0; s < 12; s++)
            {
                // Each step is a solid block from the ground up. Step s has height 0.28 * (s + 1),
                // centred at half that. The twelfth step tops out at 3.36 and ends at z 12.96,
                // right where the loft, at 3.4 high, begins.
                k.Block("Step", barn, new Vector3(6.22f, 0.14f * (s + 1), 9 + s * 0.33f + 0.165f),
                    new Vector3(1.2f, 0.28f * (s + 1), 0.34f), wood, collider: true);
            }
            // The rise is 0.28 per 0.33 of run, a slope of about 40°, and the rail is tilted close
            // to that.
            k.Block("StairRail", barn, new Vector3(5.6f, 2.4f, 11), new Vector3(0.05f, 0.05f, 4.4f), k.dark, new Vector3(-38, 0, 0));
            // The parapet spans x -6.85 to 5.65 along the loft edge. It stops short of the stairs
            // at x 5.62 to 6.82, so the top step stays open onto the loft.
            k.Block("Parapet", barn, new Vector3(-0.6f, 3.85f, 13.1f), new Vector3(12.5f, 0.9f, 0.1f), wood, collider: true);
            k.Block("ParapetCap", barn, new Vector3(-0.6f, 4.32f, 13.1f), new Vector3(12.6f, 0.06f, 0.16f), k.dark);
            BaleStack(k, barn, new Vector3(-4.5f, 3.4f, 19.5f), 0, 4, 3);
            BaleStack(k, barn, new Vector3(3.2f, 3.4f, 20.6f), 90, 2, 2);
            BaleStack(k, barn, new Vector3(-1f, 3.4f, 15.6f), 15, 2, 1);
            for (int i = 0; i < 9; i++)
            {
                k.Block("Loose", barn, new Vector3(k.R(-6, 4), 3.45f, k.R(14f, 21.5f)),
                    new Vector3(k.R(0.4f, 1.2f), 0.08f, k.R(0.3f, 0.9f)), k.light, new Vector3(0, k.R(0, 180), 0));
            }
            for (int i = 0; i < 3; i++)
            {
                // The stalls are spaced 2.6 apart at z 15, 17.6 and 20.2. The trough runs along
                // the wall beside them.
                float z = 15 + i * 2.6f;
                k.Block("Stall", barn, new Vector3(-5.4f, 0.65f, z), new Vector3(3, 1.3f, 0.12f), wood, collider: true);
                k.Block("StallCap", barn, new Vector3(-5.4f, 1.33f, z), new Vector3(3.05f, 0.06f, 0.18f), k.dark);
            }
            k.Block("Trough", barn, new Vector3(-6.4f, 0.35f, 17.4f), new Vector3(0.5f, 0.5f, 6), wood, collider: true);
            for (int i = 0; i < 14; i++)
            {
                k.Block("Straw", barn, new Vector3(k.R(-6.6f, 3), 0.05f, k.R(14f, 21.6f)),
                    new Vector3(k.R(0.4f, 1.3f), 0.06f, k.R(0.3f, 0.8f)), k.light, new Vector3(0, k.R(0, 180), 0));
            }
            k.Block("Bench", barn, new Vector3(-6.3f, 0.85f, 12.7f), new Vector3(0.8f, 0.1f, 2.4f), wood, collider: true);
            k.Block("BenchBody", barn, new Vector3(-6.3f, 0.42f, 12.7f), new Vector3(0.7f, 0.8f, 2.2f), wood, collider: true);
            for (int i = 0; i < 4; i++)
            {
                k.Block("Tool", barn, new Vector3(-6.82f, 1.8f, 11.8f + i * 0.5f),
                    new Vector3(0.04f, k.R(0.9f, 1.4f), 0.06f), k.dark, new Vector3(k.R(-8, 8), 0, 0));
            }
            Wagon(k, barn, new Vector3(-1.6f, 0, 9.8f), 80);
            k.HangingLight(barn, new Vector3(0, 10.3f, 10), 4.4f, 1.6f, 9);
            k.HangingLight(barn, new Vector3(-2f, 2.98f, 17.5f), 0.4f, 1.3f, 7);
            k.HangingLight(barn, new Vector3(0, 10.3f, 18), 4.6f, 1.4f, 8);
        }
    }
}
