using UnityEngine;

namespace Graphite.Game
{
    /// <summary>
    /// Hand-authored, enterable maps. The old town has irregularly
    /// proportioned buildings around a central church: doors,
    /// interior rooms with staircases, balconies, courtyards and alleys.
    /// Variation comes from seeded jitter so every match rolls a different layout.
    /// </summary>
    public static partial class MapLibrary
    {
        private static void BuildOldTown(MapKit k)
        {
            var ground = k.Group("Ground", null);
            // Broad cobbled piazza, slabs slightly offset per seed.
            k.Block("Cobbles", ground, new Vector3(0, -0.5f, 0), new Vector3(84, 1, 84), k.ground, default, true);
            // Joints lie along x or z, give or take 8°, anywhere within ±36.
            for (var i = 0; i < 160; i++)
            {
                k.Block("Joint", ground, new Vector3(k.R(-36, 36), 0.004f, k.R(-36, 36)),
                    new Vector3(k.R(0.3f, 1.0f), 0.008f, 0.04f), k.mid, new Vector3(0, k.Pick(0f, 90f) + k.R(-8, 8), 0));
            }
            // This is a 10 × 10 grid of 2.2 slabs over -11 to 11, and 2.12 leaves a 0.08 joint.
            // (gx + gz) % 2 is -1 for odd negative sums, so testing only == 0 keeps the
            // checkerboard across the origin.
            for (var gx = -5; gx < 5; gx++)
                for (var gz = -5; gz < 5; gz++)
                    k.Block("Slab", ground, new Vector3(gx * 2.2f + 1.1f, 0.012f, gz * 2.2f + 1.1f),
                        new Vector3(2.12f, 0.024f, 2.12f), (gx + gz) % 2 == 0 ? k.light : k.concrete, new Vector3(0, k.R(-1f, 1), 0));
            // Kerbs around the piazza.
            foreach (var (cpos, csz) in new[] {
                (new Vector3(-24, 0.07f, 4.6f), new Vector3(26, 0.14f, 0.3f)),
                (new Vector3(-24, 0.07f, -4.6f), new Vector3(26, 0.14f, 0.3f)),
                (new Vector3(24, 0.07f, 4.6f), new Vector3(26, 0.14f, 0.3f)),
                (new Vector3(24, 0.07f, -4.6f), new Vector3(26, 0.14f, 0.3f)),
                (new Vector3(4.6f, 0.07f, -24), new Vector3(0.3f, 0.14f, 26)),
                (new Vector3(-4.6f, 0.07f, -24), new Vector3(0.3f, 0.14f, 26)),
            })
                k.Block("Kerb", ground, cpos, csz, k.concrete, default, true);

            var houses = k.Group("Houses", null);
            // Fronts face the piazza; each street is its own row along one axis
            // with width-jittered plots separated by gaps (the alleys).
            var walls = new[] { k.paper, k.light, k.concrete, k.light };
            // Rows are built with cumulative jitter so houses never collide,
            // and a few are interrupted by a walled courtyard instead.
            void Row(Vector3 start, Vector3 along, float length, float yaw, int gapAt)
            {
                // offset is the length already used along the row. Building stops once 4 or less
                // remains.
                var offset = 0f;
                var index = 0;
                while (offset < length - 4f)
                {
                    // w is capped so the last house ends exactly at length. It is drawn even on
                    // the gap step, where it goes unused.
                    var w = Mathf.Min(k.R(5.5f, 8.5f), length - offset);
                    // The gap advances 2.6, the courtyard passage's clear width. It still uses an
                    // index, so the wall tones skip one.
                    if (index == gapAt)
                    {
                        Courtyard(k, houses, start + along * (offset + 1.3f), yaw);
                        offset += 2.6f;
                        index++;
                        continue;
                    }
                    var pos = start + along * (offset + w * 0.5f);
                    // pos is the centre of the house front. Depth is always 7, which the
                    // courtyard's 7-deep passage walls match.
                    House(k, houses, pos, w, 7, k.Pick(6.2f, 6.2f, 9.2f, 9.2f, 11.8f), yaw, walls[index % walls.Length]);
                    offset += w + k.R(0f, 0.15f);
                    index++;
                }
            }
            // The rows meet the hand-placed houses exactly: this one ends at x -18.2, where the
            // 6-wide house at -15.2 begins. The third starts at 18.8, where the 6.6-wide house at
            // 15.5 ends. Yaw 180 turns the z +5.3 rows to face the piazza.
            Row(new Vector3(-36.5f, 0, 5.3f), Vector3.right, 18.3f, 180f, 1);
            Row(new Vector3(-36.5f, 0, -5.3f), Vector3.right, 18.3f, 0, 2);
            Row(new Vector3(18.8f, 0, 5.3f), Vector3.right, 17.7f, 180f, 1);
            Row(new Vector3(12.2f, 0, -5.3f), Vector3.right, 24.3f, 0, 1);
            Row(new Vector3(-5.3f, 0, -36.5f), Vector3.forward, 24.3f, 90f, 1);
            Row(new Vector3(5.3f, 0, -36.5f), Vector3.forward, 24.3f, -90f, 2);
            // Two houses placed by hand near the centre, beside the church.
            House(k, houses, new Vector3(15.5f, 0, 5.3f), 6.6f, 7, 9.2f, 180f, k.paper, true);
            House(k, houses, new Vector3(-15.2f, 0, 5.3f), 6.0f, 7, 9.2f, 180f, k.light);
            // The corner house spans x -18.2 to -12.2, so the second row, which ends at -18.2,
            // runs up to it.
            CornerHouse(k, houses);
            // Arch into the alleyway behind the church — a different route the
            // player can take as an escape from the direct front path.
            k.Block("Arch", houses, new Vector3(0f, 6.6f, -22f), new Vector3(10.6f, 2.2f, 3f), k.light);
            k.Block("ArchEdge", houses, new Vector3(0f, 5.45f, -22f), new Vector3(9.2f, 0.12f, 3.04f), k.mid);
            k.Gable(houses, new Vector3(0f, 7.7f, -22f), 3f, 10.6f, 1.2f, 90f, k.mid);

            BuildChurch(k);
            BuildPlaza(k);

            var street = k.Group("Street", null);
            Car(k, street, new Vector3(-24, 0, -2.4f), 92, k.light);
            Car(k, street, new Vector3(-31, 0, 2.4f), -88, k.mid);
            Car(k, street, new Vector3(23, 0, 2.5f), -90, k.paper);
            Car(k, street, new Vector3(2.4f, 0, -27), 2, k.mid);
            Car(k, street, new Vector3(-2.5f, 0, -17), 178, k.light);
            foreach (var l in new[] { new Vector3(-20, 0, 4.2f), new Vector3(-30, 0, -4.2f), new Vector3(20, 0, -4.2f), new Vector3(30, 0, 4.2f), new Vector3(4.2f, 0, -18), new Vector3(-4.2f, 0, -30) })
                Lamp(k, street, l, l.z > 0 ? 180f : l.z < -10 ? (l.x > 0 ? -90f : 90f) : 0);
            Barrels(k, street, new Vector3(-35, 0, 2.5f), 3);
            CrateStack(k, street, new Vector3(34, 0, -3.5f), 90);
            // Barricades block the open gaps at the ends of three streets.
            foreach (var (bpos, byaw) in new[] {
                (new Vector3(-37.5f, 0, 0), 90f), (new Vector3(37.5f, 0, 0), 90f), (new Vector3(0, 0, -37.5f), 0f)})
            {
                // The barrier's width runs along local x, so yaw 90 turns the two x-end barriers
                // across their street. The three barricade blocks stand 2.6 apart on the same
                // line.
                k.Barrier(bpos + Vector3.up * 3f, new Vector3(9.5f, 6, 0.5f), byaw);
                var bq = Quaternion.Euler(0, byaw, 0);
                for (var bb = -1; bb <= 1; bb++)
                    k.Block("Barricade", street, bpos + bq * new Vector3(bb * 2.6f, 0.55f, 0), new Vector3(2.4f, 1.1f, 0.3f), k.wood, new Vector3(0, byaw + k.R(-5f, 5f), 0), true);
            }

            // Distant skyline and a hill for scale beyond the walls.
            var far = k.Group("Far", null);
            for (var i = 0; i < 70; i++)
            {
                var ang = k.R(0, Mathf.PI * 2);
                var dist = k.R(46f, 95f);
                var center = new Vector3(Mathf.Cos(ang) * dist, 0, Mathf.Sin(ang) * dist);
                var h = k.R(7, 15);
                var w = k.R(6, 11);
                var d = k.R(6, 10);
                var yaw = k.R(0, 90f);
                k.Block("FarHouse", far, center + Vector3.up * h * 0.5f, new Vector3(w, h, d), k.Pick(k.paper, k.light, k.concrete), new Vector3(0, yaw, 0));
                // Gable gets w, d and yaw + 90, as House passes for its roofs, so each ridge
                // follows its block's turn.
                k.Gable(far, center + Vector3.up * h, w, d, k.R(2f, 3.5f), yaw + 90f, k.mid);
            }
            k.Ball("Hill", far, new Vector3(-60, -30, 160), new Vector3(220, 90, 90), k.paper);
            // A small keep silhouette on the hill.
            k.Block("Keep", far, new Vector3(-50, 24, 150), new Vector3(14, 22, 14), k.light);
            // The turrets stand at x -66, -52 and -38, and the middle one rises 6 higher.
            for (var t = 0; t < 3; t++)
                k.Cyl("Turret", far, new Vector3(-66 + t * 14, 22 + (t == 1 ? 6 : 0), 152), 3f, 18, k.light);

            // Spawns wander the streets, never in front of a doorway.
            foreach (var p in new[] {
                new Vector3(-33, 0.1f, 0), new Vector3(33, 0.1f, 0), new Vector3(0, 0.1f, -33),
                new Vector3(-22, 0.1f, -1.5f), new Vector3(24, 0.1f, 1.5f), new Vector3(1.5f, 0.1f, -24),
                new Vector3(-8, 0.1f, -8), new Vector3(6.5f, 0.1f, 6.5f),
            })
                k.Spawn(p);
        }

        /// <summary>One plot house. front.z faces the piazza; the doorway
        /// is on that side.</summary>
        private static void House(MapKit k, Transform g, Vector3 front, float w, float d, float h, float yaw, Material wall, bool cafe = false)
        {
            var house = k.Group("House", g);
            house.localPosition = front;
            house.localRotation = Quaternion.Euler(0, yaw, 0);
            // The group origin is the middle of the front face. The body extends back to -d, and
            // the trims sit 0.03-0.08 proud of the front.
            k.Block("Body", house, new Vector3(0, h * 0.5f, -d * 0.5f), new Vector3(w, h, d), wall, default, true);
            k.Block("Plinth", house, new Vector3(0, 0.3f, 0.03f), new Vector3(w + 0.02f, 0.6f, 0.06f), k.mid);
            k.Block("Cornice", house, new Vector3(0, h - 0.15f, 0.08f), new Vector3(w + 0.1f, 0.3f, 0.18f), k.mid);

            // Window grid: floors*columns. The ground floor has the doorway in
            // one column; some fronts have shop windows on the ground floor.
            var floors = Mathf.Max(2, Mathf.RoundToInt(h / 3f));
            var columns = Mathf.Max(1, Mathf.FloorToInt((w - 0.8f) / 2.1f));
            var span = (columns - 1) * 2.1f;
            var doorColumn = k.Chance(0.5f) ? 0 : columns - 1;
            var shopFront = cafe || k.Chance(0.3f);
            for (var f = 0; f < floors; f++)
            {
                // Floors divide h - 0.6 evenly, and windows are centred 1.4 above each floor's
                // base. For h 9.2 with 3 floors that puts them at about 1.6, 4.47 and 7.33.
                var baseY = 0.2f + f * (h - 0.6f) / floors;
                for (var c = 0; c < columns; c++)
                {
                    var x = -span * 0.5f + c * 2.1f;
                    // On the ground floor the door column always gets the doorway. On a shop front
                    // every other ground column gets a shop window.
                    if (f == 0 && c == doorColumn)
                    {
                        k.Block("Door", house, new Vector3(x, 1.1f, 0.03f), new Vector3(1.1f, 2.2f, 0.05f), k.dark);
                        k.Block("Lintel", house, new Vector3(x, 2.3f, 0.06f), new Vector3(1.4f, 0.16f, 0.1f), k.mid);
                        continue;
                    }
                    if (f == 0 && shopFront)
                    {
                        k.Block("Shopfront", house, new Vector3(x, 1.4f, 0.03f), new Vector3(1.8f, 1.9f, 0.05f), k.dark);
                        continue;
                    }
                    var y = baseY + 1.4f;
                    k.Block("Window", house, new Vector3(x, y, 0.03f), new Vector3(0.9f, 1.3f, 0.05f), k.dark);
                    k.Block("Sill", house, new Vector3(x, y - 0.72f, 0.1f), new Vector3(1.1f, 0.08f, 0.18f), k.mid);
                    k.Block("Mullion", house, new Vector3(x, y, 0.06f), new Vector3(0.05f, 1.3f, 0.02f), wall);
                    if (k.Chance(0.45f))
                    {
                        k.Block("Shutter", house, new Vector3(x - 0.72f, y, 0.05f), new Vector3(0.5f, 1.35f, 0.04f), k.mid, new Vector3(0, -12, 0));
                        k.Block("Shutter", house, new Vector3(x + 0.72f, y, 0.05f), new Vector3(0.5f, 1.35f, 0.04f), k.mid, new Vector3(0, 12, 0));
                    }
                }
            }

            // Shop fronts get an awning and a sign board; other houses may get a balcony.
            if (shopFront)
            {
                var aw = Mathf.Min(w - 0.6f, 5f);
                k.Block("Awning", house, new Vector3(0, 2.7f, 0.65f), new Vector3(aw, 0.06f, 1.4f), cafe ? k.mid : k.light, new Vector3(18, 0, 0));
                // Six equal slices, each striped across its middle half. With aw 5 the stripes are
                // about 0.42 wide and 0.83 apart.
                for (var s = 0; s < 6; s++)
                    k.Block("Stripe", house, new Vector3(-aw * 0.5f + (s + 0.5f) * aw / 6f, 2.72f, 0.65f), new Vector3(aw / 12f, 0.07f, 1.42f), k.dark, new Vector3(18, 0, 0));
                k.Block("SignBoard", house, new Vector3(0, 3.15f, 0.06f), new Vector3(aw * 0.7f, 0.45f, 0.06f), k.ink);
            }
            else if (floors >= 3 && k.Chance(0.55f))
            {
                // The slab sits at the base of the second floor. Row keeps w above 4 and the
                // hand-placed houses are 6 or 6.6 wide, so bw is over 3 and the baluster row,
                // fixed at ±1.4, stays on it. floors >= 3 needs h of at least 7.5.
                var by = (h - 0.6f) / floors + 0.2f;
                var bw = Mathf.Min(w - 1f, 3.2f);
                k.Block("Balcony", house, new Vector3(0, by, 0.55f), new Vector3(bw, 0.14f, 1.1f), k.mid);
                for (var b = 0; b < 9; b++)
                    k.Block("Baluster", house, new Vector3(-1.4f + b * 0.35f, by + 0.5f, 1.05f), new Vector3(0.04f, 0.9f, 0.04f), k.dark);
                k.Block("BalconyRail", house, new Vector3(0, by + 0.95f, 1.05f), new Vector3(bw, 0.05f, 0.05f), k.dark);
            }

            k.Gable(house, new Vector3(0, h, -d * 0.5f), d, w, k.R(1.8f, 2.8f), 90f, k.Chance(0.5f) ? k.mid : k.dark);
            if (k.Chance(0.7f))
                k.Block("Chimney", house, new Vector3(k.R(-w * 0.3f, w * 0.3f), h + 2.2f, -d * 0.6f), new Vector3(0.6f, 1.8f, 0.6f), k.light);
            if (k.Chance(0.5f))
                k.Block("Drainpipe", house, new Vector3(w * 0.5f - 0.12f, h * 0.5f, 0.06f), new Vector3(0.08f, h, 0.08f), k.dark);
        }

        /// <summary>Entrance through a passage at the row's gap;
        /// inner courtyard with a washing line and a small tree.</summary>
        private static void Courtyard(MapKit k, Transform g, Vector3 entrance, float yaw)
        {
            var yard = k.Group("Courtyard", g);
            // entrance is the middle of the passage mouth on the row's front line, and local -z
            // runs back into the block.
            yard.localPosition = entrance;
            yard.localRotation = Quaternion.Euler(0, yaw, 0);
            // Passage: side walls and a beam over the open entrance.
            k.Block("PassageWall", yard, new Vector3(-1.45f, 2.6f, -3.5f), new Vector3(0.3f, 5.2f, 7), k.concrete, default, true);
            k.Block("PassageWall", yard, new Vector3(1.45f, 2.6f, -3.5f), new Vector3(0.3f, 5.2f, 7), k.concrete, default, true);
            k.Block("Beam", yard, new Vector3(0, 4.2f, -0.2f), new Vector3(3.2f, 0.4f, 0.4f), k.wood);
            // Courtyard walls so it is enclosed, with a coping on the back wall.
            k.Block("YardWall", yard, new Vector3(0, 1.6f, -13.2f), new Vector3(9, 3.2f, 0.4f), k.light, default, true);
            k.Block("YardWall", yard, new Vector3(-4.5f, 1.6f, -10.1f), new Vector3(0.4f, 3.2f, 6.6f), k.light, default, true);
            k.Block("YardWall", yard, new Vector3(4.5f, 1.6f, -10.1f), new Vector3(0.4f, 3.2f, 6.6f), k.light, default, true);
            k.Block("Coping", yard, new Vector3(0, 3.25f, -13.2f), new Vector3(9.2f, 0.12f, 0.55f), k.mid);
            // Barrier takes no parent, so the local point is moved to world space here and the
            // yard's yaw is passed alongside it.
            k.Barrier(yard.TransformPoint(new Vector3(0, 4f, -13.4f)), new Vector3(9.5f, 4, 0.4f), yaw);
            CrateStack(k, yard, new Vector3(-3, 0, -11.5f), 8f);
            Barrels(k, yard, new Vector3(2.4f, 0, -12.2f), 3);
            k.Cyl("Trunk", yard, new Vector3(2.6f, 1.6f, -8.6f), 0.18f, 3.2f, k.wood, default, true);
            k.Ball("Leaves", yard, new Vector3(2.6f, 3.8f, -8.6f), new Vector3(2.6f, 2.2f, 2.6f), k.foliage);
            k.Block("Line", yard, new Vector3(-0.8f, 2.6f, -10f), new Vector3(0.02f, 0.02f, 6.4f), k.dark, new Vector3(0, 90, 0));
            for (var s = 0; s < 3; s++)
                k.Block("Sheet", yard, new Vector3(-2.6f + s * 1.3f, 2.1f, -10f), new Vector3(0.9f, 0.9f, 0.02f), k.paper, new Vector3(0, k.R(-6f, 6f), 0));
        }

        /// <summary>
        /// An open corner house off the plaza: freestanding walls with
        /// openings, an exposed two-storey interior with a flight of steps
        /// climbing to an upper floor, a balcony with a handrail, and
        /// room props. Entered through an open doorway on the plaza side.
        /// </summary>
        private static void CornerHouse(MapKit k, Transform g)
        {
            var ch = k.Group("CornerHouse", g);
            var wall = k.paper;
            // Freestanding walls with real doorways onto the plaza (+z side),
            // the lane under the balcony, and the inner edges — enter anywhere.
            k.Wall(ch, new Vector3(-12.2f, 0, -5.4f), new Vector3(-12.2f, 0, -12.4f), 0, 6.4f, 0.3f, wall, new[] {
                new MapKit.Opening(1.2f, 2.4f, 0, 2.3f),          // door to the plaza
                new MapKit.Opening(3.8f, 5.4f, 0.9f, 2.2f),       // shopfront
                new MapKit.Opening(1.4f, 2.6f, 3.1f, 5.4f),       // inner doorway
                new MapKit.Opening(3.9f, 5.2f, 4f, 5.4f),         // window
            });
            k.Wall(ch, new Vector3(-18.2f, 0, -5.4f), new Vector3(-12.2f, 0, -5.4f), 0, 6.4f, 0.3f, wall, new[] {
                new MapKit.Opening(3.8f, 5.0f, 0, 2.3f),          // lane passage
                new MapKit.Opening(1.0f, 2.3f, 0.9f, 2.2f),       // window
                new MapKit.Opening(2.4f, 3.7f, 4f, 5.3f),         // stairwell entry
            });
            k.Wall(ch, new Vector3(-18.2f, 0, -12.4f), new Vector3(-12.2f, 0, -12.4f), 0, 6.4f, 0.3f, wall, new[] {
                new MapKit.Opening(2.4f, 3.6f, 4f, 5.3f),         // upper-floor door
            });
            k.Wall(ch, new Vector3(-18.2f, 0, -12.4f), new Vector3(-18.2f, 0, -5.4f), 0, 6.4f, 0.3f, wall);
            // Lower floor over almost all of the plan.
            k.Block("Floor", ch, new Vector3(-15.2f, 0.02f, -8.9f), new Vector3(5.7f, 0.04f, 6.7f), k.wood);
            // Upper floor stops at a stairwell hole near the doorway — exposed.
            k.Block("Upper", ch, new Vector3(-15.2f, 3.0f, -8.15f), new Vector3(5.7f, 0.2f, 5.35f), k.wood, default, true);
            k.Block("Upper", ch, new Vector3(-17.175f, 3.0f, -11.575f), new Vector3(1.75f, 0.2f, 1.35f), k.wood, default, true);
            // Straight flight climbing to the upper floor. Every step is a collider.
            for (var s = 0; s < 11; s++)
                k.Block("Step", ch, new Vector3(-12.7f - s * 0.33f, 0.14f * (s + 1), -11.62f),
                    new Vector3(0.34f, 0.28f * (s + 1), 1.15f), k.wood, default, true);
            k.Block("StairRail", ch, new Vector3(-14.5f, 4.05f, -10.95f), new Vector3(3.8f, 0.05f, 0.05f), k.dark);
            // An invisible collider along the stair; the rail above stays visual-only.
            k.Block("Barrier", ch, new Vector3(-14.4f, 3.7f, -10.92f), new Vector3(3.9f, 1.2f, 0.05f), k.dark, default, true)
                .GetComponent<MeshRenderer>().enabled = false;
            // Balcony along the inner wall next to the stairwell.
            k.Block("Balcony", ch, new Vector3(-11.45f, 3.02f, -9.4f),
                new Vector3(1.5f, 0.16f, 4.2f), k.mid, default, true);
            // Open railing where the balcony overlooks the two-storey space.
            for (var s = 0; s < 12; s++)
                k.Block("Baluster", ch, new Vector3(-10.75f, 3.55f, -11.3f + s * 0.35f), new Vector3(0.04f, 0.9f, 0.04f), k.dark);
            k.Block("Rail", ch, new Vector3(-10.75f, 4.02f, -9.4f), new Vector3(0.06f, 0.06f, 4.2f), k.dark);
            // An invisible collider behind the railing; the rail itself is decoration.
            k.Block("RailBlock", ch, new Vector3(-10.73f, 3.6f, -9.4f), new Vector3(0.05f, 1, 4.2f), k.dark, default, true)
                .GetComponent<MeshRenderer>().enabled = false;

            // Room props: a table with four legs and a chair.
            k.Block("Table", ch, new Vector3(-17.3f, 0.75f, -7.6f), new Vector3(0.9f, 0.08f, 1.6f), k.wood, default, true);
            for (var s = 0; s < 4; s++)
                k.Block("Leg", ch, new Vector3(-17.3f + (s % 2 == 0 ? -0.35f : 0.35f), 0.37f, -7.6f + (s < 2 ? -0.7f : 0.7f)),
                    new Vector3(0.06f, 0.74f, 0.06f), k.wood);
            k.Block("Chair", ch, new Vector3(-16.5f, 0.45f, -7.2f), new Vector3(0.42f, 0.9f, 0.42f), k.wood, default, true);
            // Upstairs: a wardrobe and a bed.
            k.Block("Wardrobe", ch, new Vector3(-17.6f, 4.1f, -7f), new Vector3(0.6f, 2f, 1.4f), k.wood, default, true);
            k.Block("Bed", ch, new Vector3(-16.9f, 3.35f, -9.6f), new Vector3(1.9f, 0.5f, 1.2f), k.light, default, true);
            // Ceiling and hanging lamps.
            k.Block("Ceiling", ch, new Vector3(-15.2f, 6.4f, -8.9f), new Vector3(6.2f, 0.2f, 7.2f), k.mid);
            k.HangingLight(ch, new Vector3(-15, 2.9f, -7.5f), 0.5f, 1.4f, 6);    // downstairs
            k.HangingLight(ch, new Vector3(-15.5f, 6.3f, -8f), 0.4f, 1.3f, 6);  // upstairs
            // Gable shell closes the attic and reads as a steep pitched roof.
            k.Gable(ch, new Vector3(-15.2f, 6.4f, -8.9f), 6.2f, 7.2f, 2.2f, 0f, k.dark);
        }

        /// <summary>The church at the head of the plaza, between the two hand-placed houses:
        /// an enterable nave (x -4..4, z 0.5..9.8) with its door onto the plaza, and a bell
        /// tower at its west front with a belfry, a clock and a spire.</summary>
        private static void BuildChurch(MapKit k)
        {
            var church = k.Group("Church", null);
            const float h = 7f;
            // The end walls are 0.5 thick at z 0.75 and 9.55, so the inside runs from z 1.0 to
            // 9.3. The side walls at x ±3.75 run between them, and the 7 × 8.3 floor fills x ±3.5
            // exactly.
            k.Wall(church, new Vector3(-4, 0, 0.75f), new Vector3(4, 0, 0.75f), 0, h, 0.5f, k.light,
                new MapKit.Opening(3.1f, 4.9f, 0, 3.2f));             // door
            k.Cyl("RoseWindow", church, new Vector3(0, 5f, 0.48f), 0.75f, 0.04f, k.dark, new Vector3(90, 0, 0), collider: false);
            k.Wall(church, new Vector3(-4, 0, 9.55f), new Vector3(4, 0, 9.55f), 0, h, 0.5f, k.light,
                new MapKit.Opening(3.5f, 4.5f, 3f, 5.8f));
            foreach (var x in new[] { -3.75f, 3.75f })
            {
                k.Wall(church, new Vector3(x, 0, 1f), new Vector3(x, 0, 9.3f), 0, h, 0.5f, k.light,
                    new MapKit.Opening(3.4f, 4.3f, 2.4f, 5.4f), new MapKit.Opening(6f, 6.9f, 2.4f, 5.4f));
                foreach (var z in new[] { 6.45f, 8.9f })
                    k.Block("Buttress", church, new Vector3(x + Mathf.Sign(x) * 0.4f, 2f, z), new Vector3(0.3f, 4f, 0.6f), k.concrete);
            }
            k.Block("Ceiling", church, new Vector3(0, h + 0.1f, 5.15f), new Vector3(8, 0.2f, 9.3f), k.mid);
            k.Gable(church, new Vector3(0, h + 0.2f, 5.15f), 8f, 9.3f, 3f, 0f, k.dark);
            // Door leaves standing open, steps up from the plaza.
            k.Block("Door", church, new Vector3(-0.95f, 1.6f, 0.2f), new Vector3(0.08f, 3.1f, 0.9f), k.wood, new Vector3(0, 20, 0), collider: false);
            k.Block("Door", church, new Vector3(0.95f, 1.6f, 0.2f), new Vector3(0.08f, 3.1f, 0.9f), k.wood, new Vector3(0, -20, 0), collider: false);
            k.Block("Step", church, new Vector3(0, 0.08f, 0.25f), new Vector3(3.2f, 0.16f, 0.5f), k.concrete);
            k.Block("Threshold", church, new Vector3(0, 0.08f, 0.75f), new Vector3(1.8f, 0.16f, 0.5f), k.concrete);
            // Inside: floor, two rows of pews either side of the aisle, an altar and lamps.
            k.Block("Floor", church, new Vector3(0, 0.08f, 5.15f), new Vector3(7, 0.16f, 8.3f), k.wood);
            // Pews at x ±2.05 and 2.3 long leave a 1.8 aisle from -0.9 to 0.9, matching the
            // threshold. There are five rows, 1.2 apart from z 2.6.
            for (int r = 0; r < 5; r++)
                foreach (var x in new[] { -2.05f, 2.05f })
                {
                    k.Block("Pew", church, new Vector3(x, 0.6f, 2.6f + r * 1.2f), new Vector3(2.3f, 0.1f, 0.45f), k.wood);
                    k.Block("PewBack", church, new Vector3(x, 0.95f, 2.38f + r * 1.2f), new Vector3(2.3f, 0.7f, 0.06f), k.wood, collider: false);
                }
            k.Block("Altar", church, new Vector3(0, 0.65f, 8.6f), new Vector3(2.4f, 1f, 0.9f), k.paper);
            k.Block("AltarCloth", church, new Vector3(0, 1.16f, 8.6f), new Vector3(2.5f, 0.04f, 1f), k.mid, collider: false);
            k.HangingLight(church, new Vector3(0, h, 3.5f), 1.2f, 1.4f, 7);
            k.HangingLight(church, new Vector3(0, h, 6.8f), 1.2f, 1.4f, 7);

            // Tower (x -7.4..-4, z 0.5..3.9): shaft, clock, open belfry with its bell, spire and cross.
            var tc = new Vector3(-5.7f, 0, 2.2f);
            // The tower is 13 tall on a 3.4 square at tc, covering x -7.4 to -4.0 and z 0.5 to
            // 3.9. The belfry pieces stack from 13.1 to 16.55, where the 5.5-tall spire starts,
            // and its 22.05 tip sits inside the cross at 22.0-23.2.
            k.Block("Tower", church, tc + new Vector3(0, 6.5f, 0), new Vector3(3.4f, 13, 3.4f), k.light);
            k.Block("TowerPlinth", church, tc + new Vector3(0, 0.4f, 0), new Vector3(3.5f, 0.8f, 3.5f), k.concrete);
            // The clock sits 0.02 proud of the tower's -z face at -1.7, and the hands sit 0.04
            // further out.
            k.Cyl("Clock", church, tc + new Vector3(0, 10.6f, -1.72f), 0.75f, 0.06f, k.paper, new Vector3(90, 0, 0), collider: false);
            k.Block("Hand", church, tc + new Vector3(0, 10.85f, -1.76f), new Vector3(0.06f, 0.5f, 0.02f), k.ink, collider: false);
            k.Block("Hand", church, tc + new Vector3(0.2f, 10.6f, -1.76f), new Vector3(0.4f, 0.06f, 0.02f), k.ink, collider: false);
            k.Block("BelfryFloor", church, tc + new Vector3(0, 13.1f, 0), new Vector3(3.7f, 0.3f, 3.7f), k.mid);
            foreach (var sx in new[] { -1.45f, 1.45f })
                foreach (var sz in new[] { -1.45f, 1.45f })
                    k.Block("Pier", church, tc + new Vector3(sx, 14.75f, sz), new Vector3(0.5f, 3f, 0.5f), k.light);
            k.Block("BelfryTop", church, tc + new Vector3(0, 16.4f, 0), new Vector3(3.7f, 0.3f, 3.7f), k.mid);
            k.Cyl("Bell", church, tc + new Vector3(0, 15.1f, 0), 0.5f, 0.9f, k.metal, collider: false);
            k.Block("Yoke", church, tc + new Vector3(0, 15.7f, 0), new Vector3(2.9f, 0.14f, 0.14f), k.wood, collider: false);
            var spire = new MeshBuilder();
            spire.Taper(Vector3.zero, new Vector2(3.5f, 3.5f), new Vector3(0, 5.5f, 0), new Vector2(0.08f, 0.08f), Quaternion.identity);
            k.Shape("Spire", church, spire, k.dark, tc + new Vector3(0, 16.55f, 0), default, false);
            k.Block("Cross", church, tc + new Vector3(0, 22.6f, 0), new Vector3(0.08f, 1.2f, 0.08f), k.ink, collider: false);
            k.Block("Cross", church, tc + new Vector3(0, 22.8f, 0), new Vector3(0.6f, 0.08f, 0.08f), k.ink, collider: false);
        }

        /// <summary>The plaza in front of the church: a paved ring round a fountain at its
        /// middle, benches facing the water, lamps at the church steps and market stalls.</summary>
        private static void BuildPlaza(MapKit k)
        {
            var plaza = k.Group("Plaza", null);
            // c is the fountain's centre, and every piece below is placed by turning an offset
            // around it.
            var c = new Vector3(0, 0, -5f);
            for (int i = 0; i < 24; i++)                                  // paving ring
                k.Block("Paving", plaza, c + Quaternion.Euler(0, i * 15f, 0) * new Vector3(0, 0.03f, 3.1f),
                    new Vector3(0.85f, 0.02f, 1.2f), i % 2 == 0 ? k.concrete : k.mid, new Vector3(0, i * 15f, 0), false);
            // Eight blocks 2.1 out make the octagon. An exact side there would be 2 × 2.1 × tan
            // 22.5° ≈ 1.74, so 1.84 overlaps at the corners.
            for (int i = 0; i < 8; i++)                                   // octagonal basin rim
                k.Block("Rim", plaza, c + Quaternion.Euler(0, i * 45f, 0) * new Vector3(0, 0.3f, 2.1f),
                    new Vector3(1.84f, 0.6f, 0.35f), k.light, new Vector3(0, i * 45f, 0));
            // Radius 2 reaches under the rim, whose inner face is at 1.925.
            k.Cyl("Water", plaza, c + new Vector3(0, 0.42f, 0), 2f, 0.04f, k.mid, collider: false);
            k.Cyl("Column", plaza, c + new Vector3(0, 1f, 0), 0.25f, 2f, k.light);
            k.Cyl("Bowl", plaza, c + new Vector3(0, 1.75f, 0), 0.9f, 0.16f, k.light, collider: false);
            k.Ball("Finial", plaza, c + new Vector3(0, 2.1f, 0), new Vector3(0.35f, 0.45f, 0.35f), k.paper);
            for (int i = 0; i < 4; i++)                                   // benches facing the fountain
            {
                // Benches sit 4.4 out on the diagonals, outside the paving ring that reaches 3.7.
                // Their backs are 0.25 further out, so they face the water.
                var yaw = 45f + i * 90f;
                var q = Quaternion.Euler(0, yaw, 0);
                k.Block("Bench", plaza, c + q * new Vector3(0, 0.45f, 4.4f), new Vector3(1.8f, 0.1f, 0.5f), k.wood, new Vector3(0, yaw, 0));
                k.Block("BenchBack", plaza, c + q * new Vector3(0, 0.8f, 4.65f), new Vector3(1.8f, 0.5f, 0.06f), k.wood, new Vector3(0, yaw, 0), false);
                foreach (var s in new[] { -0.75f, 0.75f })
                    k.Block("Leg", plaza, c + q * new Vector3(s, 0.2f, 4.4f), new Vector3(0.08f, 0.4f, 0.45f), k.dark, new Vector3(0, yaw, 0), false);
            }
            Lamp(k, plaza, new Vector3(-2.6f, 0, -0.6f), 180f);
            Lamp(k, plaza, new Vector3(2.6f, 0, -0.6f), 180f);
            // Market stalls: counter, four poles, a striped canopy, produce and a crate.
            foreach (var (pos, yaw) in new[] { (new Vector3(-8.5f, 0, -1.5f), 90f), (new Vector3(8.5f, 0, -2f), -90f), (new Vector3(7.5f, 0, -9f), -45f) })
            {
                var st = k.Group("Stall", plaza);
                st.localPosition = pos;
                st.localRotation = Quaternion.Euler(0, yaw, 0);
                k.Block("Counter", st, new Vector3(0, 0.45f, 0), new Vector3(2.4f, 0.9f, 0.8f), k.wood);
                foreach (var sx in new[] { -1.15f, 1.15f })
                    foreach (var sz in new[] { -0.7f, 0.35f })
                        k.Cyl("Pole", st, new Vector3(sx, 1.2f, sz), 0.04f, 2.4f, k.dark, collider: false);
                k.Block("Canopy", st, new Vector3(0, 2.45f, -0.15f), new Vector3(2.7f, 0.06f, 1.7f), k.light, new Vector3(-12, 0, 0), false);
                for (int s = 0; s < 4; s++)
                    k.Block("Stripe", st, new Vector3(-1.0f + s * 0.67f, 2.47f, -0.15f), new Vector3(0.3f, 0.07f, 1.72f), k.mid, new Vector3(-12, 0, 0), false);
                for (int s = 0; s < 4; s++)
                    k.Ball("Produce", st, new Vector3(-0.8f + s * 0.55f, 1.0f, 0), new Vector3(0.4f, 0.22f, 0.35f), k.Pick(k.foliage, k.light, k.paper));
                Crate(k, st, new Vector3(0.6f, 0, -0.9f), 0.6f, k.R(-10f, 10f));
            }
        }
    }
}
