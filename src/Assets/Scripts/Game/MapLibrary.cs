/*
 * Builds two playable maps, a train station and a shooting range, from boxes, cylinders, walls and
 * lights placed through a MapKit, and records where players may spawn. Build picks a builder by
 * index, runs it on a fresh kit, calls Finish and returns the kit's spawn list; Get and
 * ApplyLighting look up per-map data and push its sun and ambient fill into the scene. Smaller
 * helpers (Carriage, Side, Container, Crate) each make a Group under a given parent and lay their
 * parts in that group's local space, so one call can be moved or turned as a unit. Heights are
 * chained by hand: ground at y 0, platforms and concourse topping out at 1.1, the mezzanine deck
 * at 5.2, and spawn heights sit just above those surfaces.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.AI.Navigation;

namespace Graphite.Game
{
    public static partial class MapLibrary
    {
        /// <summary>
        /// Lays out a station hall 72 by 36 inside its walls, with two tracks in a sunken strip
        /// between raised platforms, a mezzanine catwalk on the south side and a ticket hall at the
        /// west end. Positions read as box centres: the floor at y -0.5 with height 1 has its top
        /// at 0.
        /// </summary>
        static void BuildStation(MapKit k)
        {
            // ---- Concourse shell: 76 long (x), 40 wide (z), 11 high -------------
            var hall = k.Group("Hall");
            k.Block("Floor", hall, new Vector3(0, -0.5f, 0), new Vector3(76, 1, 40), k.concrete);
            // Each platform spans z 3.5 to 18 (centre 10.75, depth 14.5), leaving a 7 m track bed
            // between z -3.5 and 3.5; its top is at 1.1, the floorY later given to the carriages.
            k.Block("PlatformN", hall, new Vector3(5, 0.55f, 10.75f), new Vector3(62, 1.1f, 14.5f), k.light);
            k.Block("PlatformS", hall, new Vector3(5, 0.55f, -10.75f), new Vector3(62, 1.1f, 14.5f), k.light);
            foreach (float zz in new[] { 3.5f, -3.5f })           // platform edges & nosing
            {
                // dir points away from the track, so the painted edge stripe sits 0.45 onto the
                // platform and the nosing hugs the drop.
                float dir = zz > 0 ? 1f : -1f;
                // Thin decorative strips are built with collider false so they do not catch
                // players' feet at the platform lip.
                k.Block("Edge", hall, new Vector3(5, 1.105f, zz + dir * 0.45f), new Vector3(62, 0.01f, 0.18f), k.paper, collider: false);
                k.Block("Nosing", hall, new Vector3(5, 1.060f, zz + dir * 0.02f),
                        new Vector3(62, 0.10f, 0.06f), k.dark, collider: false);
            }
            k.Block("Ballast", hall, new Vector3(0, 0.02f, 0), new Vector3(72, 0.04f, 7f), k.mid, collider: false);
            // Track centres at z ±1.6 match the z given to the carriages, so the train sits on the
            // near track.
            foreach (float zz in new[] { -1.6f, 1.6f })       // two tracks between platforms
            {
                // 46 sleepers spaced 1.55 from x -35 end at -35 + 45 × 1.55 = 34.75, inside the 72
                // m ballast.
                for (int i = 0; i < 46; i++)
                    k.Block("Sleeper", hall, new Vector3(-35 + i * 1.55f, 0.07f, zz),
                            new Vector3(0.24f, 0.10f, 2.4f), k.wood, collider: false);
                k.Block("Rail", hall, new Vector3(0, 0.18f, zz - 0.72f), new Vector3(72, 0.14f, 0.08f), k.metal, collider: false);
                k.Block("Rail", hall, new Vector3(0, 0.18f, zz + 0.72f), new Vector3(72, 0.14f, 0.08f), k.metal, collider: false);
            }
            // A walk-up flight at the east end (x 32.3) climbs from the track bed to each platform
            // so players can leave the tracks.
            for (int side = -1; side <= 1; side += 2)             // steps from the track up to each platform
                for (int i = 0; i < 6; i++)
                {
                    // Step i is a solid block of height 1.1·(i+1)/6, so the sixth step (i = 5)
                    // reaches exactly the 1.1 platform top; the first is about 0.18 high.
                    float h = 1.1f * (i + 1) / 6f;
                    // Step centres run from 0.29 to 3.21 away from the track centre, covering the
                    // 3.5 m to the platform edge in six treads of 3.5/6.
                    float z = side * (i + 0.5f) * 3.5f / 6f;
                    // Each tread is 0.01 wider than its spacing so neighbouring blocks overlap and
                    // leave no gap.
                    k.Block("Step", hall, new Vector3(32.3f, h * 0.5f, z), new Vector3(7.4f, h, 3.5f / 6f + 0.01f), k.concrete);
                    k.Block("Nose", hall, new Vector3(32.3f, h - 0.02f, z - side * (3.5f / 12f)), new Vector3(7.4f, 0.04f, 0.05f), k.dark, collider: false);
                }
            foreach (float zz in new[] { -1.6f, 1.6f })
            {
                // Buffer stops at x 28.35 end both tracks just short of the steps at 32.3.
                k.Block("BufferBeam", hall, new Vector3(28.35f, 0.55f, zz), new Vector3(0.3f, 0.3f, 2.2f), k.dark, collider: false);
                for (int s = -1; s <= 1; s += 2)
                    k.Cyl("Buffer", hall, new Vector3(28.05f, 0.55f, zz + s * 0.75f), 0.12f, 0.5f, k.metal, new Vector3(0, 0, 90));
            }
            // Long walls with a row of high openings each.
            var wallN = k.paper;
            // k.Wall runs from the first point to the second; each Opening appears to give a start
            // and end distance along the wall and a bottom and top height, so 8..12 on this wall
            // is x -28..-24 between 5.5 and 8.5 high.
            k.Wall(hall, new Vector3(-36, 0, 18), new Vector3(36, 0, 18), 0f, 11f, 0.6f, wallN,
                new MapKit.Opening(8f, 12f, 5.5f, 8.5f),
                new MapKit.Opening(24f, 28f, 5.5f, 8.5f),
                new MapKit.Opening(40f, 44f, 5.5f, 8.5f),
                new MapKit.Opening(56f, 60f, 5.5f, 8.5f));
            // The south wall's openings sit higher (7.5 to 9.8) than the north ones.
            k.Wall(hall, new Vector3(-36, 0, -18), new Vector3(36, 0, -18), 0f, 11f, 0.6f, wallN,
                new MapKit.Opening(10f, 14f, 7.5f, 9.8f),
                new MapKit.Opening(30f, 34f, 7.5f, 9.8f),
                new MapKit.Opening(50f, 54f, 7.5f, 9.8f));
            // East end wall has the tunnel portal in the middle; the west end
            // wall is solid.
            k.Wall(hall, new Vector3(36, 0, -18), new Vector3(36, 0, 18), 0f, 11f, 0.6f, k.light,
                new MapKit.Opening(14.5f, 21.5f, 0f, 5.5f));          // tunnel portal, east
            // The portal opening at 14.5..21.5 along a wall starting at z -18 spans z -3.5..3.5
            // and 0..5.5 high; this dark panel, 7 wide and 5.4 tall centred at 2.7, fills it just
            // outside the wall.
            k.Block("TunnelDark", hall, new Vector3(36.5f, 2.7f, 0), new Vector3(0.1f, 5.4f, 7f), k.ink, collider: false);
            // The west end wall is passed no openings.
            k.Wall(hall, new Vector3(-36, 0, -18), new Vector3(-36, 0, 18), 0f, 11f, 0.6f, k.light);
            // Roof: a visible row of trusses spanning the width, steel panels
            // between, and angled struts down to the walls.
            for (int i = 0; i < 9; i++)
            {
                // Nine trusses from x -32 to 32 in steps of 8; each roof panel is offset 2.2 so
                // panels fall between trusses.
                float x = -32 + i * 8f;
                // Roof parts have no collider; the separate Barrier at y 12 is what closes the
                // top.
                k.Block("Truss", hall, new Vector3(x, 10.6f, 0), new Vector3(0.35f, 0.8f, 36), k.dark, collider: false);
                k.Block("RoofPanel", hall, new Vector3(x + 2.2f, 11.1f, 0), new Vector3(4.2f, 0.25f, 36.8f), k.mid, collider: false);
                for (int s = -1; s <= 1; s += 2)
                    k.Block("Strut", hall, new Vector3(x, 9.0f, s * 16.5f), new Vector3(0.25f, 3.2f, 0.25f), k.dark, new Vector3(s * 35f, 0, 0), collider: false);
            }
            // A barrier slightly larger (8 wide, 6 high) than the 7 by 5.5 portal is set just
            // beyond it at x 36.6.
            k.Barrier(new Vector3(36.6f, 3.0f, 0), new Vector3(0.5f, 6f, 8f), 0f);

            // ---- Platform fixtures ------------------------------------------------
            var fix = k.Group("Fittings");
            // Six column pairs from x -24 to 26 at 10 m spacing, one on each platform at z ±9.
            for (int i = 0; i < 6; i++)                          // columns + gantry signs
            {
                float x = -24 + i * 10f;
                foreach (float zz in new[] { 9f, -9f })
                {
                    k.Block("Pillar", fix, new Vector3(x, 6.05f, zz), new Vector3(0.7f, 9.9f, 0.7f), k.concrete, collider: true);
                    k.Block("PillarBase", fix, new Vector3(x, 1.4f, zz), new Vector3(0.9f, 0.6f, 0.9f), k.mid, collider: true);
                    // Even columns carry a sign and odd columns a clock, both turned to the
                    // track-facing side by the zz sign.
                    if (i % 2 == 0)
                        k.Block("Sign", fix, new Vector3(x, 4.1f, zz + (zz > 0 ? -0.4f : 0.4f)), new Vector3(2.4f, 0.55f, 0.08f), k.ink, collider: false);
                    if (i % 2 == 1)
                        k.Cyl("Clock", fix, new Vector3(x, 4.5f, zz + (zz > 0 ? -0.42f : 0.42f)), 0.4f, 0.06f, k.paper, new Vector3(90, 0, 0));
                    // Lights hang midway between columns (x + 5) and pulled 30% toward the track
                    // (zz × 0.7).
                    k.HangingLight(fix, new Vector3(x + 5, 10.2f, zz * 0.7f), 2.2f, 1.6f, 10);
                }
            }
            // Benches at z ±13.5 lie at the back half of each platform, with a bin 1.6 along x
            // from each.
            for (int i = 0; i < 5; i++)                          // benches & bins
            {
                float x = -19 + i * 10f;
                foreach (float zz in new[] { 13.5f, -13.5f })
                {
                    k.Block("Bench", fix, new Vector3(x, 1.55f, zz), new Vector3(2.2f, 0.1f, 0.55f), k.wood, collider: true);
                    k.Block("BenchBack", fix, new Vector3(x, 1.95f, zz + (zz > 0 ? 0.25f : -0.25f)), new Vector3(2.2f, 0.6f, 0.06f), k.wood, collider: false);
                    k.Cyl("Bin", fix, new Vector3(x + 1.6f, 1.55f, zz), 0.28f, 0.9f, k.dark, collider: true);
                }
            }
            // Three vending machines against the north wall at x -6, 10 and 26, each taking its
            // material from k.Pick over light and mid.
            for (int i = 0; i < 3; i++)
                k.Block("Vending", fix, new Vector3(-6 + i * 16f, 2.1f, 17.2f), new Vector3(1.1f, 2.0f, 0.9f), k.Pick(k.light, k.mid));

            // ---- The train (three carriages on the track) -------------------------
            // Two doors a side.
            var train = k.Group("Train");
            // Carriages at x -16, -0.6 and 14.8 are 15.4 apart; being 14.6 long, they leave 0.8
            // gaps. Only the westmost, c == 0, gets the cab.
            for (int c = 0; c < 3; c++)
                Carriage(k, train, new Vector3(-16 + c * 15.4f, 0, 1.6f), 1.1f, c == 0);

            // ---- Mezzanine: catwalk with a staircase each end, plus a kiosk -------
            var meza = k.Group("Mezzanine");
            // The deck spans x -28..28 with its top at 5.2 (5.05 + 0.15), the height the stairs
            // climb to and the mezzanine spawns stand on.
            k.Block("Deck", meza, new Vector3(0, 5.05f, -15.6f), new Vector3(56, 0.3f, 4f), k.light);
            // 29 balusters from x -28 to 28 at 2 m spacing along the deck's open edge.
            for (int i = 0; i < 29; i++)             // spindle balusters
                k.Block("Baluster", meza, new Vector3(-28 + i * 2f, 5.7f, -13.65f), new Vector3(0.06f, 1.0f, 0.06f), k.metal, collider: false);
            k.Block("Handrail", meza, new Vector3(0, 6.2f, -13.65f), new Vector3(56f, 0.08f, 0.08f), k.metal, collider: false);
            // The balusters and handrail have no collider, so this full-length sheet is the only
            // thing stopping players from walking off the catwalk edge.
            var guard = k.Block("Guard", meza, new Vector3(0, 5.75f, -13.63f), new Vector3(56, 1.1f, 0.05f), k.metal);
            // Hides the sheet's mesh but keeps its collider, leaving the balusters as what the eye
            // sees.
            guard.GetComponent<MeshRenderer>().enabled = false;   // collider kept
            // Seven hangers from x -27 to 27, centred at 8.1 and 5.8 tall, fill the gap between
            // deck and trusses.
            for (int i = 0; i < 7; i++)              // suspenders down to the roof beams
                k.Block("Hanger", meza, new Vector3(-27 + i * 9, 8.1f, -14f), new Vector3(0.12f, 5.8f, 0.12f), k.dark, collider: false);
            // Two staircases, one at each end of the deck, built from solid
            // steps with a sloped handrail alongside.
            foreach (float px in new[] { -28f, 28f })
            {
                // dir pushes each flight outward from its end of the deck, westward at -28 and
                // eastward at 28.
                float dir = px < 0 ? -1f : 1f;
                const float rise = 4.1f, run = 0.32f, step = 0.28f;   // 15 steps
                // 4.1 / 0.28 ≈ 14.64, so CeilToInt gives 15 steps.
                int steps = Mathf.CeilToInt(rise / step);
                for (int i = 0; i < steps; i++)
                {
                    // The last step's 0.28 × 15 = 4.2 is clamped to 4.1; stacked on the 1.1
                    // platform that tops out at 5.2, level with the deck.
                    float h = Mathf.Min(rise, step * (i + 1));
                    k.Block("Stair", meza,
                            new Vector3(px + dir * ((steps - i - 0.5f) * run), 1.1f + h * 0.5f, -15.6f),
                            new Vector3(run + 0.01f, h, 2.6f), k.concrete);
                }
                // Step i is centred at (steps − i − 0.5) × run outward from px, so the tallest (i
                // = 14) sits against the deck end and the lowest lies 4.64 out. The rail tilts by
                // atan2(4.1, 15 × 0.32 = 4.8), about 40.5°, signed by dir to slope downward away
                // from the deck.
                k.Block("StairRail", meza, new Vector3(px + dir * steps * run * 0.5f, rise + 0.05f, -14.25f),
                        new Vector3(steps * run + 0.4f, 0.06f, 0.06f), k.metal,
                        new Vector3(0, 0, -dir * Mathf.Atan2(rise, steps * run) * Mathf.Rad2Deg), collider: false);
            }
            // The kiosk sits on the deck (bottom at 5.2), and its window is on the face toward the
            // handrail.
            k.Block("Kiosk", meza, new Vector3(6, 6.4f, -16.2f), new Vector3(3.0f, 2.4f, 2.0f), k.wood);
            k.Block("KioskWindow", meza, new Vector3(6, 6.6f, -15.18f), new Vector3(2.2f, 0.9f, 0.05f), k.dark, collider: false);

            // ---- Ticket hall at the west: concourse, turnstiles, office, kiosk
            var hals = k.Group("TicketHall");
            // A raised floor 10 by 36 at x -36..-26, level with the platforms.
            k.Block("Concourse", hals, new Vector3(-31f, 0.55f, 0), new Vector3(10, 1.1f, 36f), k.light);
            for (int i = 0; i < 6; i++)                          // waist barriers to the platforms
            {
                // Six turnstiles spaced 2.4 from z -6 to 6 across the hall, with arms offset 0.6
                // in z.
                float zz = -6 + i * 2.4f;
                k.Block("Turnstile", hals, new Vector3(-26.8f, 1.6f, zz), new Vector3(0.9f, 1.0f, 0.3f), k.metal);
                k.Block("Arm", hals, new Vector3(-26.8f, 1.9f, zz + 0.6f), new Vector3(0.05f, 0.05f, 0.9f), k.dark, collider: false);
            }
            k.Block("TicketOffice", hals, new Vector3(-33f, 2.7f, 15f), new Vector3(5f, 3.2f, 5f), k.wood);
            k.Block("OfficeWindow", hals, new Vector3(-33f, 3.0f, 12.48f), new Vector3(3.4f, 1.2f, 0.05f), k.dark, collider: false);
            // Departures screen: a dark panel with light lines, so the hall reads
            // as a working station rather than a box.
            k.Block("Departures", hals, new Vector3(-35.55f, 5.3f, 0), new Vector3(0.1f, 2.2f, 7f),
                    k.ink, collider: false);
            // Five light lines stepping down 0.38 from y 6.1, set 0.07 in front of the departures
            // panel.
            for (int l = 0; l < 5; l++)
                k.Block("Line", hals, new Vector3(-35.48f, 6.1f - l * 0.38f, 0), new Vector3(0.02f, 0.08f, 6f),
                        k.paper, collider: false);
            k.Block("Kiosk", hals, new Vector3(-31f, 2.2f, -15f), new Vector3(2.6f, 2.2f, 2.6f), k.mid);   // drinks kiosk
            CrateStack(k, hals, new Vector3(-30f, 1.1f, -12f), 15f);
            Barrels(k, hals, new Vector3(-34f, 1.1f, -2f), 3);

            // Cover on the platforms: crates, barrels and a cart.
            CrateStack(k, fix, new Vector3(10f, 1.1f, 12f), 5f);
            // The last CrateStack argument varies per call (15, 5, -10, 80) and reads like a yaw
            // for turning each stack.
            CrateStack(k, fix, new Vector3(-12f, 1.1f, -12.5f), -10f);
            CrateStack(k, fix, new Vector3(24f, 1.1f, -7f), 80f);
            Barrels(k, fix, new Vector3(30f, 1.1f, 13f), 4);
            k.Block("Cart", fix, new Vector3(-2f, 1.6f, -7.5f), new Vector3(2.4f, 0.12f, 1.2f), k.metal);
            Crate(k, fix, new Vector3(-2.5f, 1.66f, -7.5f), 0.9f, 8f);

            // Barrier over the whole roof.
            k.Barrier(new Vector3(0, 12f, 0), new Vector3(76, 0.5f, 40), 0f);

            // ---- Setting --------------------------------------------------------
            Skyline(k, new Vector3(0, 0, 0), 70f, 130f, 30, 14f, 40f, 0f, 360f);

            // ---- Spawns: platforms, track, mezzanine, hall ----------------------
            var spawns = new[]
            {
                new Vector3(-28, 1.2f,  0), new Vector3(-20, 1.2f,  13), new Vector3(0, 1.2f, 14),
                new Vector3( 22, 1.2f,  13), new Vector3(31, 1.2f,  8), new Vector3(31, 1.2f, -8),
                new Vector3( 20, 1.2f, -13), new Vector3(0, 1.2f, -12), new Vector3(-20, 1.2f, -13),
                new Vector3( 10, 0.1f, -1.6f), new Vector3(-10, 5.3f, -15.6f), new Vector3(14, 5.3f, -15.6f),
            };
            // Spawns use y 1.2 on the platforms and concourse, 0.1 on the track and 5.3 on the
            // mezzanine deck, each just above its walking surface.
            foreach (var s in spawns) k.Spawn(s);
        }

        /// <summary>
        /// Builds one carriage in a group at c, with the floor at floorY and parts placed in local
        /// space so x runs along the car (length 14.6, x ±7.3) and z across it (width about 3).
        /// When cab is true a driver's cab is added at the local −x end.
        /// </summary>
        static void Carriage(MapKit k, Transform g, Vector3 c, float floorY, bool cab)
        {
            var car = k.Group("Carriage", g);
            // Everything below is relative to this group, so moving c moves the whole carriage.
            car.localPosition = c;
            float y0 = floorY;
            // Two bogies under each end.
            k.Block("Bogie", car, new Vector3(-4.6f, 0.5f, 0), new Vector3(2.4f, 0.8f, 2.4f), k.ink, collider: false);
            k.Block("Bogie", car, new Vector3( 4.6f, 0.5f, 0), new Vector3(2.4f, 0.8f, 2.4f), k.ink, collider: false);
            k.Block("Underframe", car, new Vector3(0, y0 - 0.2f, 0), new Vector3(14.6f, 0.4f, 3), k.dark);
            k.Block("Floor", car, new Vector3(0, y0 - 0.02f, 0), new Vector3(14.6f, 0.04f, 2.8f), k.wood, collider: false);
            // Roof and clerestory.
            k.Block("Roof", car, new Vector3(0, y0 + 3.2f, 0), new Vector3(14.7f, 0.25f, 3.1f), k.mid);
            k.Block("RoofCurve", car, new Vector3(0, y0 + 3.2f + 0.2f, 0), new Vector3(14.6f, 0.2f, 2.4f), k.mid, collider: false);

            // Bodysides with a wide opening either side; door panel hangs open.
            foreach (float s in new[] { -1f, 1f })
            {
                // Bodysides stand at local z ±1.5, half the car's width.
                float z = s * 1.5f;
                float[] doors = { -4.5f, 2.5f };
                // a tracks where the next wall section starts, walking from the car's −x end
                // through each door gap.
                float a = -7.3f;
                foreach (float dx in doors)
                {
                    // With doors at -4.5 and 2.5 and gaps 1.5 wide, sections run -7.3..-5.25 and
                    // -3.75..1.75, and the call after the loop adds 3.25..7.3.
                    Side(k, car, a, dx - 0.75f, z, y0, 3.2f);
                    k.Block("DoorFrame", car, new Vector3(dx - 0.78f, y0 + 1.6f, z), new Vector3(0.08f, 3.2f, 0.16f), k.dark, collider: false);
                    k.Block("DoorFrame", car, new Vector3(dx + 0.78f, y0 + 1.6f, z), new Vector3(0.08f, 3.2f, 0.16f), k.dark, collider: false);
                    k.Block("DoorLeaf", car, new Vector3(dx - 1.2f, y0 + 1.1f, z + s * 0.06f), new Vector3(0.7f, 2.1f, 0.04f), k.light, collider: false);
                    if (s > 0) k.Block("Threshold", car, new Vector3(dx, y0 - 0.04f, z + 0.25f), new Vector3(1.5f, 0.08f, 0.6f), k.metal);
                    // Moves the next section's start to the far side of the door just passed.
                    a = dx + 0.75f;
                }
                // Closes the side from the last door to the +x end.
                Side(k, car, a, 7.3f, z, y0, 3.2f);
            }
            // End walls and the driver's cab in the first carriage.
            foreach (float sgn in new[] { -1f, 1f })
            {
                // End walls at x ±7.3 leave a 0.8 gap down the middle (blocks at z ±0.95, 1.1
                // wide), and EndTop bridges it at the top.
                float x = sgn * 14.6f * 0.5f;
                k.Block("End", car, new Vector3(x, y0 + 1.6f, -0.95f), new Vector3(0.12f, 3.2f, 1.1f), k.light);
                k.Block("End", car, new Vector3(x, y0 + 1.6f,  0.95f), new Vector3(0.12f, 3.2f, 1.1f), k.light);
                // Putting EndTop at 3.2 − 0.45 makes its 0.9 height end flush with the roof line
                // at y0 + 3.2.
                k.Block("EndTop", car, new Vector3(x, y0 + 3.2f - 0.45f, 0), new Vector3(0.12f, 0.9f, 0.8f), k.light);
            }
            // The cab block reaches from -9.1 to -7.3, outside the end wall, so the first carriage
            // is longer at its −x end.
            if (cab)
            {
                k.Block("Cab", car, new Vector3(-8.2f, y0 + 1.4f, 0), new Vector3(1.8f, 3.4f, 3f), k.light);
                k.Block("CabGlass", car, new Vector3(-9.11f, y0 + 2.2f, 0), new Vector3(0.05f, 1.0f, 2.4f), k.dark, collider: false);
                k.Cyl("Headlamp", car, new Vector3(-9.12f, y0 + 0.9f, -0.9f), 0.18f, 0.05f, k.paper, new Vector3(0, 0, 90));
                k.Cyl("Headlamp", car, new Vector3(-9.12f, y0 + 0.9f,  0.9f), 0.18f, 0.05f, k.paper, new Vector3(0, 0, 90));
            }

            // Seats: four bays of seating per side, with stanchions.
            for (int bay = 0; bay < 4; bay++)
            {
                float x = -6.5f + bay * 3.4f;
                // A bay whose x lies within 1.2 of either door centre is shifted 1.6 along the car
                // so seats do not block the doorway.
                if (Mathf.Abs(x - (-4.5f)) < 1.2f || Mathf.Abs(x - 2.5f) < 1.2f) x += 1.6f;
                foreach (float s in new[] { -1f, 1f })
                {
                    k.Block("Seat", car, new Vector3(x, y0 + 0.45f, s * 1.05f), new Vector3(1.6f, 0.12f, 0.6f), k.mid);
                    k.Block("SeatBack", car, new Vector3(x, y0 + 0.85f, s * 1.32f), new Vector3(1.6f, 0.7f, 0.08f), k.mid, collider: false);
                }
                // One pole per bay, at 0.9 past the seat centre and z 0.4.
                k.Cyl("Pole", car, new Vector3(x + 0.9f, y0 + 1.6f, 0.4f), 0.03f, 3.2f, k.metal, collider: false);
            }
            // Overhead luggage rail on both sides.
            k.Block("Rail", car, new Vector3(0, y0 + 2.3f, 0.6f), new Vector3(13.6f, 0.04f, 0.04f), k.metal, collider: false);
            k.Block("Rail", car, new Vector3(0, y0 + 2.3f, -0.6f), new Vector3(13.6f, 0.04f, 0.04f), k.metal, collider: false);
        }

        /// Thin wall section of height h from a to b along X at fixed z.
        static void Side(MapKit k, Transform t, float a, float b, float z, float y0, float h)
        {
            // Skips sections narrower than 0.05, so touching or reversed ranges (b ≤ a) add
            // nothing.
            if (b - a < 0.05f) return;
            // The section is centred between a and b; with a = -3.75 and b = 1.75, cx is -1 and dw
            // is 5.5.
            float cx = (a + b) * 0.5f, dw = b - a;
            // Solid panel below the window (0..1.1) and above it (h − 0.7..h); the 1.2 window band
            // at 1.75 fills 1.15..2.35.
            k.Block("Panel", t, new Vector3(cx, y0 + 0.55f, z), new Vector3(dw, 1.1f, 0.1f), k.light);
            k.Block("Panel", t, new Vector3(cx, y0 + h - 0.35f, z), new Vector3(dw, 0.7f, 0.1f), k.light);
            k.Block("Window", t, new Vector3(cx, y0 + 1.75f, z), new Vector3(dw, 1.2f, 0.04f), k.dark, collider: false);
            // An invisible collider in the window band makes the glass solid although the visible
            // window has no collider.
            k.Block("Glass", t, new Vector3(cx, y0 + 1.75f, z), new Vector3(dw, 1.2f, 0.04f), k.dark,
                collider: true).GetComponent<MeshRenderer>().enabled = false;
            // Mullions every 1.6 from a, skipping both ends: for dw 5.5, FloorToInt(3.44) = 3
            // gives i = 1 and 2, two mullions.
            for (int i = 1; i < Mathf.FloorToInt(dw / 1.6f); i++)
                k.Block("Mullion", t, new Vector3(a + i * 1.6f, y0 + 1.75f, z), new Vector3(0.06f, 1.2f, 0.06f), k.mid, collider: false);
        }

        /// The shooting range (Range): a covered firing line at z -1..-6, lanes 5 m wide centred on
        /// x = -7.5, -2.5, 2.5, 7.5 with a target stand at 10, 25, 50 and 100 m, the walker's crossing
        /// at z 35.5 kept clear, the takedown pen at the west end and a berm behind the last stand.
        static void BuildRange(MapKit k)
        {
            // The floor spans z -8..105 (centre 48.5, length 113) and x -20..20; Outer is a 300 m
            // apron just below it, with no collider.
            var ground = k.Group("Ground");
            k.Block("Floor", ground, new Vector3(0, -0.5f, 48.5f), new Vector3(40, 1, 113), k.ground);
            k.Block("Outer", ground, new Vector3(0, -0.52f, 48.5f), new Vector3(300, 1, 300), k.ground, collider: false, castShadow: false);
            // Five lines at x -10..10 mark out four 5 m lanes.
            for (int i = 0; i <= 4; i++)                                 // painted lane lines
                k.Block("LaneLine", ground, new Vector3(-10 + i * 5f, 0.006f, 50.5f), new Vector3(0.08f, 0.01f, 101), k.paper, collider: false);
            // Distance marks sit at the bare distances; each stand below is pushed 1 m beyond its
            // mark.
            foreach (float d in new[] { 10f, 25f, 50f, 100f })           // distance marks across the lanes
                k.Block("Mark", ground, new Vector3(0, 0.007f, d), new Vector3(20, 0.01f, 0.12f), k.paper, collider: false);

            // ---- Firing line: a raised pad under a roof, one long bench --------
            var line = k.Group("FiringLine");
            // The pad covers z -6..-1 under the roof, with the bench front at z -0.62 just forward
            // of it.
            k.Block("Pad", line, new Vector3(0, 0.075f, -3.5f), new Vector3(26, 0.15f, 5), k.concrete);
            k.Block("BenchFront", line, new Vector3(0, 0.575f, -0.62f), new Vector3(25, 0.85f, 0.06f), k.wood);
            k.Block("BenchTop", line, new Vector3(0, 1.0f, -0.9f), new Vector3(25.4f, 0.08f, 0.75f), k.wood);
            k.Block("BackWall", line, new Vector3(0, 1.6f, -7.8f), new Vector3(40, 3.2f, 0.4f), k.light);
            foreach (float x in new[] { -12.8f, -4.3f, 4.3f, 12.8f })
                foreach (float z in new[] { -6f, -1.2f })
                    k.Block("Post", line, new Vector3(x, 1.6f, z), new Vector3(0.2f, 3.2f, 0.2f), k.dark);
            k.Block("Roof", line, new Vector3(0, 3.25f, -3.6f), new Vector3(27, 0.15f, 6), k.mid);
            // Three lights at x -8, 0 and 8 under the roof.
            for (int i = -1; i <= 1; i++) k.HangingLight(line, new Vector3(i * 8f, 3.17f, -3.2f), 0.4f, 1.4f, 8);

            // ---- Lanes: low dividers off the bench, a stand per distance -------
            var lanes = k.Group("Lanes");
            // Dividers start at the bench and run to z 9.5 on the lane lines.
            for (int i = 0; i <= 4; i++)
                k.Block("Divider", lanes, new Vector3(-10 + i * 5f, 0.45f, 5), new Vector3(0.12f, 0.9f, 9), k.concrete);
            float[] dist = { 10f, 25f, 50f, 100f };
            for (int i = 0; i < 4; i++)
            {
                // The dummy stands at (x, 0, d + 1) between two posts, a steel backer behind it.
                var st = k.Group("Stand " + dist[i], lanes);
                // Stand i goes in lane i (x -7.5, -2.5, 2.5, 7.5) at distance dist[i], so each
                // lane holds one stand and distance grows from west to east.
                st.localPosition = new Vector3(-7.5f + i * 5f, 0, dist[i] + 1f);
                k.Block("Mat", st, new Vector3(0, 0.01f, 0), new Vector3(1.4f, 0.02f, 1.2f), k.dark, collider: false);
                k.Block("PostL", st, new Vector3(-0.8f, 1.1f, 0.3f), new Vector3(0.12f, 2.2f, 0.12f), k.wood);
                k.Block("PostR", st, new Vector3(0.8f, 1.1f, 0.3f), new Vector3(0.12f, 2.2f, 0.12f), k.wood);
                k.Block("Beam", st, new Vector3(0, 2.25f, 0.3f), new Vector3(1.8f, 0.12f, 0.12f), k.wood, collider: false);
                k.Block("Backer", st, new Vector3(0, 1.0f, 0.8f), new Vector3(1.6f, 2f, 0.08f), k.metal);
                // Post under the lane's distance board (the board itself is ShootingRange's).
                k.Block("BoardPost", lanes, new Vector3(-9.8f + i * 5f, 0.56f, dist[i] + 0.05f), new Vector3(0.1f, 1.12f, 0.1f), k.dark);
            }

            // ---- Walls and the berm -------------------------------------------
            var walls = k.Group("Walls");
            // Side walls at x ±19.8 run the floor's full 113 m length.
            foreach (float x in new[] { -19.8f, 19.8f })
                k.Block("SideWall", walls, new Vector3(x, 1.5f, 48.5f), new Vector3(0.4f, 3, 113), k.light);
            // The berm covers z 102.2..105, the far end of the floor, behind the 100 m stand at z
            // 101.
            k.Block("Berm", walls, new Vector3(0, 2.5f, 103.6f), new Vector3(39.2f, 5, 2.8f), k.ground);
            // BermFace is tilted -55° about x to form a slope in front of the berm and has no
            // collider.
            k.Block("BermFace", walls, new Vector3(0, 1.5f, 102.1f), new Vector3(39.2f, 0.4f, 3.6f), k.ground, new Vector3(-55, 0, 0), collider: false);
            Sandbags(k, walls, new Vector3(-14f, 0, 101.6f), 0, 8, 3);
            Sandbags(k, walls, new Vector3(14f, 0, 101.6f), 0, 8, 3);

            // ---- Takedown pen west of the line, open towards it ---------------
            var pen = k.Group("Pen");
            k.Block("Straw", pen, new Vector3(-16.9f, 0.01f, 2.8f), new Vector3(5.2f, 0.02f, 6.6f), k.light, collider: false);
            k.Block("Rail", pen, new Vector3(-16.9f, 0.55f, 6.2f), new Vector3(5.4f, 1.1f, 0.12f), k.wood);
            k.Block("Rail", pen, new Vector3(-14.2f, 0.55f, 2.8f), new Vector3(0.12f, 1.1f, 6.8f), k.wood);
            k.Block("Rail", pen, new Vector3(-19.1f, 0.55f, -0.6f), new Vector3(1f, 1.1f, 0.12f), k.wood);
            k.Block("Rail", pen, new Vector3(-14.8f, 0.55f, -0.6f), new Vector3(1.2f, 1.1f, 0.12f), k.wood);
            CrateStack(k, pen, new Vector3(-13f, 0, 8f), 10f);
            Barrels(k, line, new Vector3(15f, 0, -6.6f), 3);

            // This call passes fewer arguments than the station's Skyline call.
            Skyline(k, new Vector3(0, 0, 48), 80f, 140f, 18, 6f, 18f);
            foreach (var s in new[] { new Vector3(-8, 0.25f, -4), new Vector3(-4, 0.25f, -4), new Vector3(4, 0.25f, -4),
                                      new Vector3(8, 0.25f, -4), new Vector3(-16, 0.1f, -4), new Vector3(16, 0.1f, -4) })
                k.Spawn(s);
        }

        /// <summary>
        /// Count covers the regular Maps only; the range is not included.
        /// </summary>
        public static int Count => Maps.Length;
        /// <summary>
        /// RangeIndex equals Maps.Length, the first index past the last regular map.
        /// </summary>
        public static int RangeIndex => Maps.Length;     // one past the regular maps

        /// <summary>
        /// Returns the MapInfo for an index: RangeIndex gives Range, anything else is clamped into
        /// Maps, so -1 gives Maps[0] and large values give the last entry.
        /// </summary>
        public static MapInfo Get(int index)
        {
            // Checked before clamping, since the clamp would otherwise turn RangeIndex into the
            // last regular map.
            if (index == RangeIndex) return Range;
            return Maps[Mathf.Clamp(index, 0, Maps.Length - 1)];
        }

        /// <summary>
        /// Creates a kit with a name and number per index, runs that map's builder, finalises it
        /// and returns its spawn points. Indices outside 1..6 return null and build nothing.
        /// </summary>
        public static List<Vector3> Build(int index)
        {
            MapKit k;
            switch (index)
            {
                case 1:  k = new MapKit("Harbor 9", 909);  BuildHarbor(k);  break;
                case 2:  k = new MapKit("Old Town", 1212); BuildOldTown(k); break;
                case 3:  k = new MapKit("The Ruins", 4404); BuildRuins(k);  break;
                case 4:  k = new MapKit("The Station", 7070); BuildStation(k); break;
                case 5:  k = new MapKit("Hollow Farm", 5150); BuildFarm(k);  break;
                case 6:  k = new MapKit("The Range", 6060); BuildRange(k);  break;
                default: return null;
            }
            // Finish runs after the builder has placed everything and before the spawns are handed
            // back.
            k.Finish();
            return k.spawns;
        }

        /// Sun direction and fill colour per map, pushed into the scene's
        /// directional light and ambient setup.
        public static void ApplyLighting(int index)
        {
            // Get clamps the index, so any int yields some map's lighting.
            var m = Get(index);
            var sun = RenderSettings.sun;
            // When RenderSettings has no sun assigned, the first directional light found is used
            // instead; if there is none, only the ambient is changed.
            if (sun == null)
                foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                    if (l.type == LightType.Directional) { sun = l; break; }
            if (sun != null)
            {
                sun.transform.rotation = Quaternion.Euler(m.sunEuler);
                sun.intensity = m.sunIntensity;
            }
            // Flat fill light, also written straight into the ambient probe.
            var ambient = new Color(m.ambient, m.ambient, m.ambient);
            // Flat mode uses the single ambient colour with no sky or gradient; m.ambient is one
            // value used for r, g and b, giving a grey.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = ambient;
            // The ambient probe is rebuilt from the linear-space colour so probe-lit objects get
            // the same fill as ambientLight.
            var sh = new UnityEngine.Rendering.SphericalHarmonicsL2();
            sh.AddAmbientLight(ambient.linear);
            RenderSettings.ambientProbe = sh;
            // Hand the same fill to AmbientSetup.
            var amb = Object.FindAnyObjectByType<AmbientSetup>();
            // If no AmbientSetup exists in the scene, this step is skipped.
            if (amb != null) amb.ambient = ambient;
        }

        /// A shipping container: box body, corrugation ribs, top and bottom
        /// rails, corner posts and cargo doors, shut or standing open.
        static void Container(MapKit k, Transform g, Vector3 pos, float yaw, Material mat, bool doorsOpen = false, bool collider = true)
        {
            // Parts go in a group placed at pos and turned by yaw, so the body runs along local x
            // with doors at +x.
            var ct = k.Group("Container", g);
            ct.localPosition = pos;
            ct.localRotation = Quaternion.Euler(0, yaw, 0);
            // The body is 12.1 × 2.6 × 2.44, resting on the group origin (centre y 1.3); collider
            // is passed through so the caller can make the whole container walk-through.
            k.Block("Box", ct, new Vector3(0, 1.3f, 0), new Vector3(12.1f, 2.6f, 2.44f), mat, collider: collider);
            // Corrugation ribs on both long sides.
            for (int i = 0; i < 16; i++)
            {
                // 16 ribs from x -5.6 to 5.65 at 0.75 spacing, flush with the 1.22 half-width.
                float x = -5.6f + i * 0.75f;
                k.Block("Rib", ct, new Vector3(x, 1.3f, 1.235f), new Vector3(0.22f, 2.30f, 0.04f), mat, collider: false);
                k.Block("Rib", ct, new Vector3(x, 1.3f, -1.235f), new Vector3(0.22f, 2.30f, 0.04f), mat, collider: false);
            }
            k.Block("Rail", ct, new Vector3(0, 2.56f, 0), new Vector3(12.15f, 0.10f, 2.5f), k.mid, collider: false);
            k.Block("Rail", ct, new Vector3(0, 0.05f, 0), new Vector3(12.15f, 0.10f, 2.5f), k.mid, collider: false);
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                    k.Block("Post", ct, new Vector3(sx * 6.02f, 1.3f, sz * 1.18f), new Vector3(0.14f, 2.62f, 0.14f), k.dark, collider: false);
            // Closed doors are a flat panel just beyond the +x end (6.05) with two locking bars,
            // all without a collider, relying on the box.
            if (!doorsOpen)
            {
                k.Block("Door", ct, new Vector3(6.07f, 1.3f, 0), new Vector3(0.04f, 2.4f, 2.30f), k.mid, collider: false);
                k.Block("Bar", ct, new Vector3(6.10f, 1.3f, 0.5f), new Vector3(0.04f, 2.3f, 0.06f), k.dark, collider: false);
                k.Block("Bar", ct, new Vector3(6.10f, 1.3f, -0.5f), new Vector3(0.04f, 2.3f, 0.06f), k.dark, collider: false);
            }
            else
            {
                // Hinged leaves standing open at the cargo end.
                k.Block("DoorL", ct, new Vector3(6.60f, 1.3f, 1.75f), new Vector3(1.15f, 2.40f, 0.05f), k.mid, new Vector3(0, -12, 0), collider: collider);
                // Open leaves splay ±12° out past the sides at z ±1.75; a dark panel just inside
                // the end suggests the interior.
                k.Block("DoorR", ct, new Vector3(6.60f, 1.3f, -1.75f), new Vector3(1.15f, 2.40f, 0.05f), k.mid, new Vector3(0, 12, 0), collider: collider);
                k.Block("Inside", ct, new Vector3(5.9f, 1.3f, 0), new Vector3(0.05f, 2.30f, 2.2f), k.dark, collider: false);
            }
        }

        /// A wooden crate with dark edge posts and a cross-brace on front and back.
        static void Crate(MapKit k, Transform g, Vector3 pos, float size, float yaw)
        {
            // pos is the crate's bottom centre: the group is raised by half its size, so the box
            // at the local origin rests on pos.
            var cr = k.Group("Crate", g);
            cr.localPosition = pos + Vector3.up * size * 0.5f;
            cr.localRotation = Quaternion.Euler(0, yaw, 0);
            k.Block("Box", cr, Vector3.zero, Vector3.one * size, k.wood, collider: true);
            // Trim width is 8% of the crate size; for 0.9 that is 0.072.
            float e = size * 0.08f;
            // Edge posts on the front and back faces, then one brace across each.
            for (int s = -1; s <= 1; s += 2)
            {
                // Edge strips stand 0.01 proud of the front and back faces at both x ends so they
                // draw over the box surface.
                k.Block("Edge", cr, new Vector3(s * size * 0.5f, 0, size * 0.5f + 0.01f), new Vector3(e, size, 0.02f), k.dark, collider: false);
                k.Block("Edge", cr, new Vector3(s * size * 0.5f, 0, -size * 0.5f - 0.01f), new Vector3(e, size, 0.02f), k.dark, collider: false);
            }
            // Each brace is 1.3 × size long and turned ±45° about z, about the crate's diagonal
            // (√2 ≈ 1.41) and sitting slightly further out than the edge strips.
            k.Block("Brace", cr, new Vector3(0, 0, size * 0.5f + 0.012f), new Vector3(size * 1.3f, e, 0.02f), k.dark, new Vector3(0, 0, 45), collider: false);
            k.Block("Brace", cr, new Vector3(0, 0, -size * 0.5f - 0.012f), new Vector3(size * 1.3f, e, 0.02f), k.dark, new Vector3(0, 0, -45), collider: false);
        }
    }
}
