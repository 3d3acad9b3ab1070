/*
 * Builds the harbor map through MapKit by placing blocks, cylinders, balls and a few hand-built
 * MeshBuilder solids at fixed world coordinates, plus random scatter drawn from k.R and k.Chance.
 * BuildHarbor runs one helper per area in a fixed order. Ground, Stack and Yellow return their
 * group Transform, so later helpers can attach extra pieces to those groups. Ship and Shed add
 * k.Barrier volumes that enclose the quay and the ship deck, leaving a gap only at the gangway,
 * and Spawns registers the player start points last.
 */
namespace Graphite.Game
{
    using Unity.AI.Navigation;
    using UnityEngine;

    public static partial class MapLibrary
    {
        /// <summary>
        /// The order matters only through the returned groups: Yard puts the crane tracks under the
        /// ground group, Stairs attaches to the container group, and Bays and Shed both add pieces
        /// to the props group.
        /// </summary>
        static void BuildHarbor(MapKit k)
        {
            var ground = Ground(k);
            Ship(k);
            Yard(k, ground);
            var boxes = Stack(k);
            Stairs(k, boxes);
            var props = Yellow(k);
            Bays(k, props);
            Shed(k, props);
            Yards(k);
            Far(k);
            Spawns(k);
        }

        static Transform Ground(MapKit k)
        {
            var g = k.Group("Ground");
            // The quay slab spans x -40..40 and z -31..27, and its top face sits at y = 0. Most
            // other pieces are placed relative to that surface.
            k.Block("Quay", g, new Vector3(0, -0.5f, -2), new Vector3(80, 1, 58), k.concrete, default, true);
            k.Block("Apron", g, new Vector3(0, -0.52f, 60), new Vector3(300, 1, 60), k.concrete);
            // i runs from -4 to 4, giving nine seams from x = -34 to 34 spaced 8.5 apart. Each
            // seam is raised a few millimetres so it does not z-fight with the slab.
            for (var i = -4; i <= 4; i++) k.Block("Seam", g, new Vector3(i * 8.5f, 0.006f, -2), new Vector3(0.07f, 0.01f, 56), k.mid);
            for (var i = 0; i < 10; i++) k.Block("Mark", g, new Vector3(-36 + i * 8, 0.008f, -23), new Vector3(3.6f, 0.01f, 0.18f), k.paper);
            for (var i = 0; i < 30; i++) k.Block("Stain", g, new Vector3(k.R(-36, 36), 0.005f, k.R(-28, 24)), new Vector3(k.R(0.6f, 2.4f), 0.008f, k.R(0.05f, 0.6f)), k.mid, new Vector3(0, k.R(0, 180), 0));
            k.Block("Water", g, new Vector3(0, -1.5f, -90), new Vector3(400, 0.2f, 120), k.mid);
            // The quay face and kerb line the water edge at about z = -30. The ship's gangway and
            // the gap in the quay barriers are lined up with this edge.
            k.Block("QuayFace", g, new Vector3(0, -0.8f, -30.2f), new Vector3(80, 1.6f, 0.4f), k.concrete, default, true);
            k.Block("Kerb", g, new Vector3(0, 0.12f, -29.82f), new Vector3(80, 0.24f, 0.36f), k.mid, default, true);
            for (var i = 0; i < 12; i++)
            {
                var x = -36 + i * 6.6f;
                if (Mathf.Abs(x + 6) < 2) continue;
                k.Cyl("Bollard", g, new Vector3(x, 0.35f, -29.3f), 0.2f, 0.7f, k.dark, default, true);
                k.Ball("Cap", g, new Vector3(x, 0.72f, -29.3f), new Vector3(0.5f, 0.2f, 0.5f), k.dark);
                // Each fender is offset by 3.3, half the 6.6 bollard spacing, so it hangs between
                // two bollards. It is turned 90 degrees about X and sits below the kerb on the
                // quay face.
                k.Cyl("Fender", g, new Vector3(x + 3.3f, -0.55f, -30.5f), 0.42f, 0.28f, k.ink, new Vector3(90, 0, 0), false);
            }
            return g;
        }

        static void Ship(MapKit k)
        {
            var s = k.Group("Ship");
            // The hull is centred at x = -9 and is 46 wide, so it spans x -32..14. The bow solid
            // starts at x = 14 so that it closes that end.
            k.Block("Hull", s, new Vector3(-9, -0.35f, -36.4f), new Vector3(46, 3.4f, 7.4f), k.dark, default, true);
            k.Block("Boot", s, new Vector3(-9, -1.2f, -36.4f), new Vector3(46.2f, 0.5f, 7.5f), k.ink);
            var bow = new MeshBuilder();
            // The eight corners describe the bow. The bottom and top faces both start at the
            // hull's full width, z -40.1..-32.7. They taper to a 0.6-wide edge at x 21 (bottom)
            // and 22.5 (top), and the top rises from 1.4 to 2.2 to give the bow its sheer.
            bow.Hexa(
                new Vector3(14, -2, -40.1f), new Vector3(14, -2, -32.7f),
                new Vector3(21, -2, -36.1f), new Vector3(21, -2, -36.7f),
                new Vector3(14, 1.4f, -40.1f), new Vector3(14, 1.4f, -32.7f),
                new Vector3(22.5f, 2.2f, -36.1f), new Vector3(22.5f, 2.2f, -36.7f));
            k.Shape("Bow", s, bow, k.dark, default, default, true);
            k.Block("Deck", s, new Vector3(-9, 1.35f, -36.4f), new Vector3(46, 0.3f, 7.4f), k.light, default, true);
            for (var i = 0; i < 8; i++) k.Block("Plank", s, new Vector3(-9, 1.503f, -39.6f + i * 0.9f), new Vector3(45.6f, 0.01f, 0.04f), k.mid);
            for (var i = 0; i < 24; i++)
            {
                var x = -31.5f + i * 2f;
                k.Block("Stanchion", s, new Vector3(x, 2, -40), new Vector3(0.06f, 1, 0.06f), k.metal);
                // The inboard row skips posts within 1.4 of x = -6, the gangway line. With x =
                // -31.5 + 2i, only the post at x = -5.5 is dropped.
                if (Mathf.Abs(x + 6) > 1.4f) k.Block("Stanchion", s, new Vector3(x, 2, -32.8f), new Vector3(0.06f, 1, 0.06f), k.metal);
            }
            k.Block("Rail", s, new Vector3(-9, 2.5f, -40), new Vector3(46, 0.06f, 0.06f), k.metal);
            // The inboard rail is split into x -32..-9 and x -5..14, which leaves a 4-unit opening
            // at the gangway.
            k.Block("Rail", s, new Vector3(-20.5f, 2.5f, -32.8f), new Vector3(23, 0.06f, 0.06f), k.metal);
            k.Block("Rail", s, new Vector3(4.5f, 2.5f, -32.8f), new Vector3(19, 0.06f, 0.06f), k.metal);
            k.Block("Hatch", s, new Vector3(-12, 1.85f, -36.4f), new Vector3(7, 0.7f, 4.6f), k.mid, default, true);
            k.Block("Hatch", s, new Vector3(-2, 1.85f, -36.4f), new Vector3(7, 0.7f, 4.6f), k.mid, default, true);
            Container(k, s, new Vector3(8.5f, 1.5f, -35.6f), 0, k.light, false, true);
            k.Block("Winch", s, new Vector3(-17, 2.1f, -38.4f), new Vector3(1.2f, 1.2f, 1.6f), k.metal, default, true);
            Barrels(k, s, new Vector3(3, 1.5f, -39.4f), 4);
            k.Block("Bridge", s, new Vector3(-28.5f, 5, -36.4f), new Vector3(6.5f, 7, 6.6f), k.paper, default, true);
            for (var i = 0; i < 3; i++) for (var j = 0; j < 4; j++) k.Block("Window", s, new Vector3(-25.22f, 3.1f + i * 2.1f, -38.7f + j * 1.5f), new Vector3(0.05f, 0.9f, 1), k.dark);
            k.Block("Wing", s, new Vector3(-27, 7.7f, -36.4f), new Vector3(3, 0.25f, 9.5f), k.light);
            k.Cyl("Funnel", s, new Vector3(-30, 10.5f, -36.4f), 1.3f, 4.5f, k.mid);
            k.Cyl("FunnelBand", s, new Vector3(-30, 11.9f, -36.4f), 1.34f, 0.6f, k.ink);
            k.Block("Mast", s, new Vector3(-26, 12, -36.4f), new Vector3(0.2f, 6, 0.2f), k.dark);
            const float gx = -6f;
            Vector3 foot = new Vector3(gx, 0.02f, -29.2f), top = new Vector3(gx, 1.5f, -32.9f);
            Vector3 d = top - foot;
            float len = d.magnitude;
            // The gangway runs from the quay edge at (z -29.2, y 0.02) to the deck rail at (z
            // -32.9, y 1.5). That gives d = (0, 1.48, -3.7), a length of about 3.99 and a tilt of
            // about 21.8 degrees. Pitching by -tilt and then yawing 180 degrees aligns the block's
            // long axis from foot to top.
            float tilt = Mathf.Atan2(d.y, -d.z) * Mathf.Rad2Deg;
            k.Block("Gangway", s, (foot + top) * 0.5f, new Vector3(1.3f, 0.12f, len), k.metal, new Vector3(-tilt, 180, 0), true);
            for (var sd = -1; sd <= 1; sd += 2)
                k.Block("GangRail", s, (foot + top) * 0.5f + new Vector3(sd * 0.66f, 0.9f, 0), new Vector3(0.05f, 0.05f, len), k.metal, new Vector3(-tilt, 180, 0));
            // The two quay-edge barriers cover x -41.25..-6.75 and x -5.0..40.2. The 1.75 gap
            // between them lets players walk the 1.3-wide gangway centred at x = -6.
            k.Barrier(new Vector3(-24, 2, -29.6f), new Vector3(34.5f, 4, 0.4f));
            k.Barrier(new Vector3(17.6f, 2, -29.6f), new Vector3(45.2f, 4, 0.4f));
            // These five boxes enclose the deck. They are the outer side, two inboard pieces split
            // at x -8.7..-4.5 around the gangway, and the two ends at x -32.4 and 14.6.
            k.Barrier(new Vector3(-9, 4, -40.3f), new Vector3(48, 5, 0.4f));
            k.Barrier(new Vector3(-20.5f, 4, -32.5f), new Vector3(23.6f, 5, 0.4f));
            k.Barrier(new Vector3(5.1f, 4, -32.5f), new Vector3(19.2f, 5, 0.4f));
            k.Barrier(new Vector3(-32.4f, 4, -36.4f), new Vector3(0.4f, 5, 8));
            k.Barrier(new Vector3(14.6f, 4, -36.4f), new Vector3(0.4f, 5, 8));
            // The pair of thin walls along both sides of the gangway runs from z -32.9 to -29.5,
            // so the only way between quay and deck is along the ramp itself.
            k.Barrier(new Vector3(gx - 0.85f, 2, -31.2f), new Vector3(0.2f, 4, 3.4f));
            k.Barrier(new Vector3(gx + 0.85f, 2, -31.2f), new Vector3(0.2f, 4, 3.4f));
        }

        static void Yard(MapKit k, Transform ground)
        {
            var c = k.Group("Crane");
            for (var i = 0; i < 2; i++)
            {
                // The crane straddles two rails at z -27.5 and -18.5, each with legs at x -13 and
                // 1. The girder is centred at -6 and 15.5 long, so it spans x -13.75..1.75 and
                // joins each pair of legs.
                var z = i == 0 ? -27.5f : -18.5f;
                // The tracks go under the ground group rather than the crane group. That is why
                // Yard takes the Transform returned by Ground.
                k.Block("Track", ground, new Vector3(0, 0.01f, z), new Vector3(78, 0.02f, 0.25f), k.dark);
                foreach (var x in new[] { -13f, 1f })
                {
                    k.Block("Bogie", c, new Vector3(x, 0.6f, z), new Vector3(1.6f, 1.2f, 3.2f), k.mid, default, true);
                    k.Block("Leg", c, new Vector3(x, 8.1f, z), new Vector3(1.1f, 15, 1.1f), k.light, default, true);
                    // The braces alternate between +45 and -45 degrees about X, stepping up 3.4
                    // per brace, which gives each leg a zigzag lattice.
                    for (var j = 0; j < 4; j++) k.Block("Brace", c, new Vector3(x, 2.5f + j * 3.4f, z), new Vector3(0.16f, 4.4f, 0.16f), k.mid, new Vector3(45 * (j % 2 == 0 ? 1 : -1), 90, 0));
                }
                k.Block("Girder", c, new Vector3(-6, 16, z), new Vector3(15.5f, 1.4f, 1.2f), k.light);
            }
            // The boom is 52 long and centred at z = -40, so it spans z -66..-14 and reaches out
            // over the ship and water. The backreach continues landward from -14 to -2.
            k.Block("Boom", c, new Vector3(-3, 17, -40), new Vector3(2, 1.4f, 52), k.light);
            k.Block("Backreach", c, new Vector3(-3, 17, -8), new Vector3(2, 1.2f, 12), k.light);
            k.Block("Cab", c, new Vector3(-3, 15, -24), new Vector3(2.4f, 2.2f, 2.6f), k.paper);
            k.Block("CabGlass", c, new Vector3(-3, 14.9f, -25.32f), new Vector3(2, 1.2f, 0.05f), k.dark);
            k.Block("Trolley", c, new Vector3(-3, 15.9f, -34), new Vector3(2.6f, 1, 2.4f), k.mid);
            for (var s = -1; s <= 1; s += 2) k.Cyl("Cable", c, new Vector3(-3 + s * 0.6f, 11.6f, -34), 0.03f, 8.4f, k.ink);
            k.Block("Spreader", c, new Vector3(-3, 7.3f, -34), new Vector3(2.4f, 0.4f, 12), k.mid, new Vector3(0, 90, 0));
            // The trolley, the two cables, the spreader and this container all share x = -3 and z
            // = -34, so the load hangs below the trolley above the ship.
            Container(k, c, new Vector3(-3, 4.4f, -34), 90, k.paper, false, false);
            k.Block("Machinery", c, new Vector3(-3, 18.2f, -10), new Vector3(3, 2, 4), k.mid);
        }

        static Transform Stack(MapKit k)
        {
            var boxes = k.Group("Containers");
            var tones = new[] { k.light, k.mid, k.paper, k.concrete };
            ContainerStack(k, boxes, tones, new Vector3(-29, 0, -13.5f), 0, 2, false);
            ContainerStack(k, boxes, tones, new Vector3(-16.4f, 0, -13.5f), 0, 1, true);
            ContainerStack(k, boxes, tones, new Vector3(-31, 0, -8), 0, 3, false);
            ContainerStack(k, boxes, tones, new Vector3(-18, 0, -8), 0, 2, false);
            ContainerStack(k, boxes, tones, new Vector3(-29, 0, -2.5f), 0, 1, true);
            ContainerStack(k, boxes, tones, new Vector3(-16, 0, -2.5f), 0, 2, false);
            ContainerStack(k, boxes, tones, new Vector3(-31, 0, 3.5f), 0, 2, false);
            ContainerStack(k, boxes, tones, new Vector3(10, 0, -12), 0, 1, true);
            ContainerStack(k, boxes, tones, new Vector3(23, 0, -12), 0, 2, false);
            ContainerStack(k, boxes, tones, new Vector3(12, 0, -6.5f), 0, 2, false);
            ContainerStack(k, boxes, tones, new Vector3(25, 0, -6.5f), 0, 3, false);
            ContainerStack(k, boxes, tones, new Vector3(10.5f, 0, -1), 0, 1, false);
            ContainerStack(k, boxes, tones, new Vector3(23.5f, 0, -1), 0, 1, true);
            ContainerStack(k, boxes, tones, new Vector3(17, 0, 4.5f), 90, 2, false);
            // Each side edge of the yard gets four stacks turned 90 degrees, at z = -20, -7.6, 4.8
            // and 17.2. On the east side, the stack with i == 1 gets 2 instead of 3.
            for (var i = 0; i < 4; i++) ContainerStack(k, boxes, tones, new Vector3(-37.5f, 0, -20 + i * 12.4f), 90, 3, false);
            for (var i = 0; i < 4; i++) ContainerStack(k, boxes, tones, new Vector3(36.5f, 0, -20 + i * 12.4f), 90, i == 1 ? 2 : 3, false);
            return boxes;
        }

        static void Stairs(MapKit k, Transform boxes)
        {
            // Each step is a solid column 0.29 × (i + 1) tall, centred at half its height so it
            // stands on y = 0. The nine tops rise from 0.29 to 2.61 while x moves from -8.6 to
            // -11.24.
            for (var i = 0; i < 9; i++)
                k.Block("Step", boxes, new Vector3(-8.6f - i * 0.33f, 0.145f * (i + 1), -15.32f), new Vector3(0.34f, 0.29f * (i + 1), 1.2f), k.metal, default, true);
            // The -41 degree roll matches the stair pitch. The flight rises 2.61 over a run of
            // about 9 × 0.33 = 2.97, and atan(2.61 / 2.97) is about 41 degrees.
            k.Block("StairRail", boxes, new Vector3(-9.9f, 2.2f, -15.95f), new Vector3(3.6f, 0.05f, 0.05f), k.metal, new Vector3(0, 0, -41));
            // The landing is centred at y 2.57 and is 0.08 thick, so its top is at 2.61, level
            // with the last step.
            k.Block("Landing", boxes, new Vector3(-12.35f, 2.57f, -15.32f), new Vector3(2.2f, 0.08f, 1.2f), k.metal, default, true);
            for (var i = 0; i < 2; i++)
                k.Block("LandingLeg", boxes, new Vector3(-13.35f + i * 1, 1.27f, -15.86f), new Vector3(0.08f, 2.54f, 0.08f), k.metal);
        }

        static Transform Yellow(MapKit k)
        {
            var p = k.Group("Props");
            Prop(k, p, new Vector3(-4, 0, -10), 25);
            Prop(k, p, new Vector3(30, 0, -21), -70);
            CrateStack(k, p, new Vector3(-8, 0, -4), 10);
            CrateStack(k, p, new Vector3(2, 0, -14), -20);
            CrateStack(k, p, new Vector3(-22, 0, -22), 5);
            CrateStack(k, p, new Vector3(20, 0, -25), 80);
            CrateStack(k, p, new Vector3(4, 0, 7), 40);
            Barrels(k, p, new Vector3(-12, 0, -24.5f), 5);
            Barrels(k, p, new Vector3(28, 0, 6), 6);
            Barrels(k, p, new Vector3(-1, 0, 2), 3);
            for (var i = 0; i < 5; i++)
                k.Block("Barrier", p, new Vector3(-3 + i * 2.1f, 0.42f, -18 + i % 2 * 0.4f), new Vector3(2, 0.84f, 0.6f), k.concrete, new Vector3(0, k.R(-6, 6), 0), true);
            Lamp(k, p, new Vector3(-20, 0, -26.5f), 180);
            Lamp(k, p, new Vector3(14, 0, -26.5f), 180);
            Lamp(k, p, new Vector3(-2, 0, 8), 0);
            for (var i = 0; i < 6; i++)
            {
                // Each pass places one rope coil near the quay edge (z -28..-24) and one pallet
                // further inland (z -17..8). Their positions are drawn independently of each
                // other.
                var at = new Vector3(k.R(-30, 30), 0, k.R(-28, -24));
                k.Cyl("Rope", p, at + Vector3.up * 0.12f, 0.45f, 0.24f, k.wood);
                k.Block("Pallet", p, new Vector3(k.R(-30, 30), 0.08f, k.R(-17, 8)), new Vector3(1.2f, 0.16f, 1), k.wood, new Vector3(0, k.R(0, 90), 0));
            }
            return p;
        }

        static void Bays(MapKit k, Transform props)
        {
            var w = k.Group("Warehouse");
            // The openings in the front and back walls come in two height bands: 0 to 5 for the
            // first two front openings and the side-wall opening (which runs 0 to 3), and 5.6 to
            // 6.6 for the rest.
            k.Wall(w, new Vector3(6, 0, 12), new Vector3(34, 0, 12), 0, 7, 0.4f, k.paper,
                new MapKit.Opening(3, 9, 0, 5), new MapKit.Opening(17, 23, 0, 5),
                new MapKit.Opening(11, 15, 5.6f, 6.6f), new MapKit.Opening(24.5f, 27, 5.6f, 6.6f));
            k.Wall(w, new Vector3(6, 0, 26), new Vector3(34, 0, 26), 0, 7, 0.4f, k.paper,
                new MapKit.Opening(5, 9, 5.6f, 6.6f), new MapKit.Opening(17, 21, 5.6f, 6.6f));
            k.Wall(w, new Vector3(6, 0, 12), new Vector3(6, 0, 26), 0, 7, 0.4f, k.light, new MapKit.Opening(5, 7.5f, 0, 3));
            k.Wall(w, new Vector3(34, 0, 12), new Vector3(34, 0, 26), 0, 7, 0.4f, k.light);
            for (var i = 0; i < 5; i++)
                k.Block("RoofPanel", w, new Vector3(8.8f + i * 5.6f, 7.15f, 19), new Vector3(4.4f, 0.3f, 14.6f), k.mid);
            k.Block("Sign", w, new Vector3(20, 6.2f, 11.75f), new Vector3(6, 1.1f, 0.08f), k.ink);
            k.Block("Floor", w, new Vector3(20, 0.02f, 19), new Vector3(27.6f, 0.04f, 13.6f), k.light);
            for (var i = 0; i < 3; i++)
            {
                // There are three rack rows at z 15.5, 19.1 and 22.7. Each has four pairs of
                // uprights at x 10, 13, 16 and 19 and three shelves 1.25 apart.
                var z = 15.5f + i * 3.6f;
                var rack = k.Group("Rack", w);
                for (var j = 0; j < 4; j++)
                {
                    var x = 10 + j * 3;
                    k.Block("Upright", rack, new Vector3(x, 1.6f, z - 0.55f), new Vector3(0.1f, 3.2f, 0.1f), k.dark, default, true);
                    k.Block("Upright", rack, new Vector3(x, 1.6f, z + 0.55f), new Vector3(0.1f, 3.2f, 0.1f), k.dark, default, true);
                }
                for (var j = 0; j < 3; j++)
                {
                    k.Block("Shelf", rack, new Vector3(14.5f, 0.15f + j * 1.25f, z), new Vector3(9.2f, 0.08f, 1.2f), k.mid, default, true);
                    for (var n = 0; n < 4; n++)
                        if (k.Chance(0.7f)) Crate(k, rack, new Vector3(10.8f + n * 2.3f + k.R(-0.3f, 0.3f), 0.2f + j * 1.25f, z), k.R(0.7f, 0.95f), k.R(-8, 8));
                }
            }
            k.Block("Catwalk", w, new Vector3(25, 3.2f, 24.4f), new Vector3(17, 0.2f, 2.8f), k.metal, default, true);
            for (var i = 0; i < 9; i++) k.Block("Post", w, new Vector3(17 + i * 2, 3.75f, 23), new Vector3(0.06f, 1, 0.06f), k.metal);
            k.Block("Handrail", w, new Vector3(25, 4.25f, 23), new Vector3(17, 0.06f, 0.06f), k.metal);
            // This block sits behind the handrail and is given the same name as the other
            // collision pieces. Its MeshRenderer is then switched off, so it still occupies the
            // catwalk edge but is not drawn.
            var lowRail = k.Block("Barrier", w, new Vector3(25, 4, 22.95f), new Vector3(17, 1.4f, 0.05f), k.metal, default, true);
            lowRail.GetComponent<MeshRenderer>().enabled = false;
            // These eleven steps use the same column scheme as Stairs. Their tops climb to 0.29 ×
            // 11 = 3.19 at x = 16.2, just short of the catwalk, which starts at x = 16.5 with its
            // top at 3.3.
            for (var i = 0; i < 11; i++) k.Block("Step", w, new Vector3(12.9f + i * 0.33f, 0.145f * (i + 1), 24.4f), new Vector3(0.34f, 0.29f * (i + 1), 1.3f), k.metal, default, true);
            // This prop stands inside the warehouse but is parented to the shared props group
            // rather than to the warehouse group.
            Prop(k, props, new Vector3(28, 0, 16), 100);
            for (var i = 0; i < 4; i++) k.HangingLight(w, new Vector3(10 + i * 6.5f, 7, 18.5f + i % 2 * 2), 1.6f, 1.8f, 9f);
            Barrels(k, w, new Vector3(31.5f, 0, 13.4f), 6);
        }

        static void Shed(MapKit k, Transform props)
        {
            var o = k.Group("Office");
            k.Block("Office", o, new Vector3(-24, 4, 21), new Vector3(20, 8, 8), k.light, default, true);
            for (var i = 0; i < 2; i++)
                for (var j = 0; j < 7; j++)
                    k.Block("Window", o, new Vector3(-32 + j * 2.7f, 2 + i * 3.4f, 16.97f), new Vector3(1.4f, 1.3f, 0.05f), k.dark);
            k.Block("RoofEdge", o, new Vector3(-24, 8.15f, 21), new Vector3(20.4f, 0.3f, 8.4f), k.mid);
            // The dock is centred at y 0.55 and is 1.1 tall, so its top is at 1.1. The crate stack
            // and crate below are placed at that height.
            k.Block("Dock", o, new Vector3(-24, 0.55f, 15), new Vector3(16, 1.1f, 4), k.concrete, default, true);
            k.Block("DockEdge", o, new Vector3(-24, 1.12f, 13.05f), new Vector3(16, 0.06f, 0.12f), k.paper);
            var ramp = new MeshBuilder();
            // The ramp's bottom face is flat at y = 0 from z 9.5 to 13. Its top face goes from
            // 0.02 at z 9.5 up to 1.1 at z 13, which is the dock's front edge and top.
            ramp.Hexa(
                new Vector3(-31.9f, 0, 9.5f), new Vector3(-29.5f, 0, 9.5f), new Vector3(-29.5f, 0, 13), new Vector3(-31.9f, 0, 13),
                new Vector3(-31.9f, 0.02f, 9.5f), new Vector3(-29.5f, 0.02f, 9.5f), new Vector3(-29.5f, 1.1f, 13), new Vector3(-31.9f, 1.1f, 13));
            k.Shape("DockRamp", o, ramp, k.concrete, default, default, true);
            for (var i = 0; i < 3; i++)
                k.Block("DockDoor", o, new Vector3(-30 + i * 6, 2.6f, 16.97f), new Vector3(3.4f, 3, 0.06f), k.mid);
            CrateStack(k, o, new Vector3(-26, 1.1f, 14.5f), 0);
            Crate(k, o, new Vector3(-19, 1.1f, 15), 1.1f, 20);
            for (var i = 0; i < 7; i++)
                k.Block("Fence", props, new Vector3(-36 + i * 4.5f + 0.25f, 1.5f, 27.6f), new Vector3(4.2f, 3, 0.3f), k.concrete, default, true);
            // These three barriers close the north side (z = 27.8) and the west and east sides (x
            // = -39 and 38, z -32..28). Together with the ship barriers they enclose the play
            // area.
            k.Barrier(new Vector3(0, 3, 27.8f), new Vector3(80, 6, 0.5f));
            k.Barrier(new Vector3(-39, 3, -2), new Vector3(0.5f, 6, 60));
            k.Barrier(new Vector3(38, 3, -2), new Vector3(0.5f, 6, 60));
        }

        static void Yards(MapKit k)
        {
            // The first skyline is centred seaward at z = -40 and the second landward at z = 20,
            // each with its own set of numeric arguments.
            Skyline(k, new Vector3(0, 0, -40), 150, 230, 34, 12, 46, 200, 340);
            Skyline(k, new Vector3(0, 0, 20), 90, 160, 30, 10, 34, 20, 160);
        }

        static void Far(MapKit k)
        {
            var fa = k.Group("Far");
            k.Cyl("Lighthouse", fa, new Vector3(70, 9, -120), 2.6f, 18, k.paper);
            k.Cyl("Lantern", fa, new Vector3(70, 19, -120), 1.8f, 2.2f, k.dark);
            k.Block("Spit", fa, new Vector3(70, -1, -118), new Vector3(30, 1.4f, 8), k.concrete, new Vector3(0, 20, 0));
            for (var i = 0; i < 3; i++)
            {
                // The three distant cranes stand at x = 60, 82 and 104, all outside the east
                // barrier at x = 38.
                var x = 60 + i * 22;
                k.Block("FarCraneLeg", fa, new Vector3(x, 10, -20), new Vector3(1, 20, 1), k.light);
                k.Block("FarCraneLeg", fa, new Vector3(x, 10, -10), new Vector3(1, 20, 1), k.light);
                k.Block("FarCraneBoom", fa, new Vector3(x, 21, -24), new Vector3(1.6f, 1.2f, 34), k.light);
            }
        }

        static void Spawns(MapKit k)
        {
            // Eleven points are set 0.1 above the quay at y = 0. The last point is on the ship.
            // The deck block is centred at 1.35 and is 0.3 thick, so its top is at 1.5, and y =
            // 1.6 keeps the same 0.1 clearance.
            foreach (var p in new[] { new Vector3(-33, 0.1f, -24), new Vector3(-20, 0.1f, -26), new Vector3(3, 0.1f, -25), new Vector3(22, 0.1f, -22), new Vector3(32, 0.1f, -8), new Vector3(30, 0.1f, 8), new Vector3(20, 0.1f, 18), new Vector3(0, 0.1f, 10), new Vector3(-14, 0.1f, 10), new Vector3(-34, 0.1f, 8), new Vector3(-24, 0.1f, -18), new Vector3(-20, 1.6f, -36.4f) })
                k.Spawn(p);
        }
    }
}
