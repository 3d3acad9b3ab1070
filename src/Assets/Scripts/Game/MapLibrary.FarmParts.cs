/*
 * Builds the farm area of a map out of MapKit primitives: a farmhouse, a windmill with its water
 * tank and trough, a randomised cornfield, and reusable props such as bales, tractor, wagon, well,
 * fence runs and trees. Each builder either makes a named group with k.Group or places pieces
 * under a parent it is given, then adds blocks, cylinders, balls and MeshBuilder shapes to it.
 * Random jitter comes from k.R and k.Chance, so the layout depends on the shared generator and on
 * the order these calls are made. Several pieces are boxes made with the trailing true flag whose
 * MeshRenderer is then turned off, leaving an invisible volume around round or detailed visuals.
 */
using UnityEngine;

namespace Graphite.Game
{
    public static partial class MapLibrary
    {
        // ---------------- farmhouse ----------------
        private static void Farmhouse(MapKit k)
        {
            // Every farmhouse piece is parented under this group, so moving or removing the group
            // affects the whole house.
            Transform h = k.Group("Farmhouse");
            Material p = k.paper;
            // shell: x -26..-17, z -18..-10, height 3.2
            k.Wall(h, new Vector3(-17f, 0, -18f), new Vector3(-17f, 0, -10f), 0, 3.2f, 0.25f, p,
                new MapKit.Opening(3.4f, 4.6f, 0f, 2.3f), new MapKit.Opening(1f, 2.4f, 0.9f, 2.1f), new MapKit.Opening(5.6f, 7f, 0.9f, 2.1f));
            // Opening values are measured along the wall from its start point, followed by bottom
            // and top heights. This north wall starts at x -26, so the door at 6.2..7.4 spans x
            // -19.8..-18.6. Openings with a zero bottom reach the floor, and those starting at 0.9
            // sit above it.
            k.Wall(h, new Vector3(-26f, 0, -10f), new Vector3(-17f, 0, -10f), 0, 3.2f, 0.25f, p,
                new MapKit.Opening(1.8f, 3.2f, 0.9f, 2.1f), new MapKit.Opening(6.2f, 7.4f, 0f, 2.3f));
            // The south wall runs the same way as the north wall, so its two openings at 1.8..3.2
            // and 5.6..7 line up in x with the north wall's first opening and the east wall's
            // third.
            k.Wall(h, new Vector3(-26f, 0, -18f), new Vector3(-17f, 0, -18f), 0, 3.2f, 0.25f, p,
                new MapKit.Opening(1.8f, 3.2f, 0.9f, 2.1f), new MapKit.Opening(5.6f, 7f, 0.9f, 2.1f));
            // The single west-wall opening at 3.2..4.7 from z -18 spans z -14.8..-13.3.
            k.Wall(h, new Vector3(-26f, 0, -18f), new Vector3(-26f, 0, -10f), 0, 3.2f, 0.25f, p,
                new MapKit.Opening(3.2f, 4.7f, 0.9f, 2.1f));
            // interior partition (light) with a doorway: x=-22 from z -18..-10, opening z -14.6..-13.4
            k.Wall(h, new Vector3(-22f, 0, -18f), new Vector3(-22f, 0, -10f), 0, 3.2f, 0.18f, k.light,
                new MapKit.Opening(3.4f, 4.6f, 0f, 2.25f));

            // clapboards for visual depth
            for (float y = 0.4f; y < 3.2f; y += 0.4f)
            {
                k.Block("Clap", h, new Vector3(-16.865f, y, -14f), new Vector3(0.02f, 0.03f, 8f), k.mid);
                k.Block("Clap", h, new Vector3(-21.5f, y, -18.135f), new Vector3(9f, 0.03f, 0.02f), k.mid);
                k.Block("Clap", h, new Vector3(-21.5f, y, -9.865f), new Vector3(9f, 0.03f, 0.02f), k.mid);
            }

            // floor + ceiling
            k.Block("Floor", h, new Vector3(-21.5f, 0.02f, -14f), new Vector3(8.7f, 0.04f, 7.7f), k.wood);
            // At 9.3 by 8.3 the ceiling is 0.3 larger than the 9 by 8 shell, which gives a 0.15
            // overhang on each side.
            k.Block("Ceiling", h, new Vector3(-21.5f, 3.2f, -14f), new Vector3(9.3f, 0.18f, 8.3f), k.mid);

            // gable roof (slopes along X)
            for (int s = 0; s < 2; s++)
            {
                // This makes one triangular end piece for each of the two long walls, at z -18 and
                // z -10.
                float z = s == 0 ? -18f : -10f;
                var b = new MeshBuilder();
                b.Taper(Vector3.zero, new Vector2(9.25f, 0.25f), new Vector3(0, 2.4f, 0), new Vector2(0.1f, 0.25f), Quaternion.identity);
                k.Shape("Gable", h, b, p, new Vector3(-21.5f, 3.2f, z));
            }
            k.Gable(h, new Vector3(-21.5f, 3.2f, -14f), 9f, 8f, 2.4f, 0f, k.dark);

            // chimney
            k.Block("Chimney", h, new Vector3(-24.6f, 4.8f, -11.2f), new Vector3(0.8f, 3.6f, 0.8f), k.concrete);
            // The chimney spans y 3.0..6.6, which puts its top about a metre above the 5.6 ridge.
            // The cap is centred just above that top.
            k.Block("ChimneyCap", h, new Vector3(-24.6f, 6.65f, -11.2f), new Vector3(1.0f, 0.15f, 1.0f), k.dark);

            // porch: deck + roof + posts
            k.Block("Deck", h, new Vector3(-15.7f, 0.1f, -14f), new Vector3(2.6f, 0.2f, 8.4f), k.wood, default, true);
            // The porch roof is tilted -8 degrees about Z, so it slopes along X away from the
            // wall.
            k.Block("PorchRoof", h, new Vector3(-15.6f, 3.05f, -14f), new Vector3(3.0f, 0.12f, 8.8f), k.dark, new Vector3(0, 0, -8));
            // Posts are spaced 2.47 apart, at z -17.7, -15.23, -12.76 and -10.29.
            for (int i = 0; i < 4; i++)
                k.Block("PorchPost", h, new Vector3(-14.55f, 1.6f, -17.7f + i * 2.47f), new Vector3(0.14f, 3.0f, 0.14f), k.light, default, true);
            // The two 2.4-long rails cover z -17.6..-15.2 and -12.8..-10.4. This leaves the middle
            // clear in front of the east door at z -14.6..-13.4.
            for (int i = 0; i < 2; i++)
                k.Block("PorchRail", h, new Vector3(-14.55f, 0.85f, i == 0 ? -16.4f : -11.6f), new Vector3(0.08f, 0.08f, 2.4f), k.light);

            // interior furnishings — left room
            k.Block("Rocker", h, new Vector3(-15.6f, 0.65f, -11.4f), new Vector3(0.55f, 0.9f, 0.55f), k.wood, default, true);
            k.Block("Table", h, new Vector3(-19.6f, 0.76f, -15.6f), new Vector3(1.6f, 0.07f, 0.9f), k.wood, default, true);
            // i % 2 picks the x side and i < 2 picks the z side, so i = 0..3 reach the four table
            // corners at ±0.7 and ±0.38. Legs pass false, unlike the table top.
            for (int i = 0; i < 4; i++)
                k.Block("Leg", h, new Vector3(-19.6f + (i % 2 == 0 ? -0.7f : 0.7f), 0.37f, -15.6f + (i < 2 ? -0.38f : 0.38f)),
                    new Vector3(0.06f, 0.74f, 0.06f), k.wood, default, false);
            k.Block("Chair", h, new Vector3(-20.6f, 0.45f, -15.5f), new Vector3(0.42f, 0.9f, 0.42f), k.wood, default, true);
            k.Block("Chair", h, new Vector3(-18.6f, 0.45f, -16.2f), new Vector3(0.42f, 0.9f, 0.42f), k.wood, default, true);
            k.Block("Stove", h, new Vector3(-21.3f, 0.5f, -10.7f), new Vector3(1.0f, 1.0f, 0.7f), k.ink, default, true);
            // Centred at 2.1 with length 2.2, the flue runs from the stove top at 1.0 up to the
            // ceiling at 3.2.
            k.Cyl("Flue", h, new Vector3(-21.3f, 2.1f, -10.6f), 0.1f, 2.2f, k.dark);
            k.Block("Dresser", h, new Vector3(-17.5f, 1.0f, -11.0f), new Vector3(0.45f, 2.0f, 1.2f), k.wood, default, true);
            // bedroom
            k.Block("Bed", h, new Vector3(-24.6f, 0.3f, -16.5f), new Vector3(2.0f, 0.6f, 1.4f), k.light, default, true);
            k.Block("Wardrobe", h, new Vector3(-25.4f, 1.0f, -11.2f), new Vector3(0.6f, 2.0f, 1.4f), k.wood, default, true);
            // rug
            k.Block("Rug", h, new Vector3(-19.5f, 0.045f, -13.3f), new Vector3(2.6f, 0.02f, 1.8f), k.mid);
            // hanging lamps
            k.HangingLight(h, new Vector3(-19.5f, 3.2f - 0.1f, -14f), 0.5f, 2.2f, 7f);
            k.HangingLight(h, new Vector3(-24f, 3.2f - 0.1f, -14f), 0.5f, 1.9f, 6f);

            // firewood pile by the porch
            for (int i = 0; i < 12; i++)
                k.Cyl("Log", h, new Vector3(-24.6f + (i % 6) * 0.3f, 0.15f + (i / 6) * 0.27f, -9.45f), 0.14f, 1.0f,
                    k.wood, new Vector3(90, 0, 0));
            // This box spans x -24.8..-22.9, which covers both log layers with one invisible
            // volume.
            k.Block("Woodpile", h, new Vector3(-23.85f, 0.3f, -9.45f), new Vector3(1.9f, 0.6f, 0.95f), k.wood, default, true).GetComponent<MeshRenderer>().enabled = false;
        }

        // ---------------- windmill + tank ----------------
        private static void Windmill(MapKit k)
        {
            Transform w = k.Group("Windmill");
            // bc is the ground centre of the tower, and every leg and brace is offset from it.
            Vector3 bc = new Vector3(24f, 0, 14f);
            // 4 angular legs inclined inward
            for (int i = 0; i < 4; i++)
            {
                // The two signs pick a corner: i = 0..3 give (-1,-1), (1,-1), (-1,1) and (1,1).
                float dx = i % 2 == 0 ? -1f : 1f, dz = i < 2 ? -1f : 1f;
                Vector3 bottom = bc + new Vector3(dx * 1.5f, 0, dz * 1.5f);
                // Each leg leans inward from a 1.5 offset at the ground to 0.35 at 10 m.
                Vector3 top = bc + new Vector3(dx * 0.35f, 10f, dz * 0.35f);
                var b = new MeshBuilder();
                b.Cylinder(bottom, top, 0.08f, 0.06f, 8, true);
                k.Shape("Leg", w, b, k.dark);
                k.Block("Foot", w, bottom + Vector3.up * 0.2f, new Vector3(0.4f, 0.4f, 0.4f), k.concrete, default, true);
            }
            // X-braces every 2.2m up to 10
            for (int h = 0; h < 4; h++)
            {
                // Brace levels are at y 1.6, 3.8, 6.0 and 8.2.
                float y = 1.6f + h * 2.2f;
                float f = y / 10f;
                // This uses the same linear taper as the legs, so r is the leg offset at height y.
                // For example, at y 3.8 the fraction is 0.38 and r = 1.5 - 1.15 × 0.38 ≈ 1.06.
                float r = Mathf.Lerp(1.5f, 0.35f, f); // half spread
                for (int s = 0; s < 4; s++)
                {
                    // Rotating one local layout by 0, 90, 180 and 270 degrees produces all four
                    // faces of the tower.
                    Quaternion rotS = Quaternion.Euler(0, s * 90f, 0);
                    // ring bar and one diagonal per side
                    k.Block("Ring", w, bc + rotS * new Vector3(0, y, r), new Vector3(r * 2f, 0.05f, 0.05f), k.dark, new Vector3(0, s * 90, 0));
                    float y2 = y + 2.2f;
                    // On the top level y2 is 10.4. It is clamped so the brace ends at 10 m, where
                    // r2 is 0.35.
                    float f2 = Mathf.Min(1f, y2 / 10f);
                    float r2 = Mathf.Lerp(1.5f, 0.35f, f2);
                    // Each diagonal runs from one corner of a face at y to the opposite corner one
                    // level up.
                    Vector3 a1 = bc + rotS * new Vector3(-r, y, r), a2 = bc + rotS * new Vector3(r2, Mathf.Min(y2, 10f), r2);
                    var b = new MeshBuilder();
                    b.Cylinder(a1, a2, 0.025f, 0.025f, 6, true);
                    k.Shape("Brace", w, b, k.ink);
                }
            }
            // platform + pump rod
            k.Block("Platform", w, bc + Vector3.up * 9.95f, new Vector3(1.6f, 0.1f, 1.6f), k.wood);
            // Centred at 5 with length 10, the rod spans the full tower height.
            k.Cyl("PumpRod", w, bc + Vector3.up * 5f, 0.03f, 10f, k.ink);
            // well casing stub
            k.Block("Wellhead", w, bc + Vector3.up * 0.5f, new Vector3(0.5f, 1f, 0.5f), k.dark, default, true);

            // water tank on stand
            k.Cyl("Tank", w, new Vector3(27.5f, 1.1f, 18.5f), 1.7f, 2.2f, k.metal);
            // The 3.1 box sits inside the 3.4-diameter tank, giving a square invisible volume for
            // the round shape.
            k.Block("TankCore", w, new Vector3(27.5f, 1.1f, 18.5f), new Vector3(3.1f, 2.2f, 3.1f), k.metal, default, true).GetComponent<MeshRenderer>().enabled = false;
            k.Cyl("TankRim", w, new Vector3(27.5f, 2.2f, 18.5f), 1.74f, 0.08f, k.dark);
            // The 40 degree yaw angles the pipe from the tower toward the tank.
            k.Block("Pipe", w, new Vector3(25.8f, 0.6f, 16.3f), new Vector3(0.08f, 0.08f, 4.4f), k.dark, new Vector3(0, 40, 0));
            // trough
            k.Block("Trough", w, new Vector3(22f, 0.4f, 9.6f), new Vector3(3.2f, 0.8f, 0.9f), k.metal, default, true);
            k.Block("Water", w, new Vector3(22f, 0.75f, 9.6f), new Vector3(3.0f, 0.02f, 0.7f), k.ink);
        }

        // ---------------- cornfield ----------------
        private static void Cornfield(MapKit k)
        {
            // Randomness drives this whole layout: k.R sets jitter, lengths and gaps, and k.Chance
            // decides which stalks get tassels.
            Transform g = k.Group("Corn");
            // Ten rows sit 2.3 apart, from x 7 to 27.7.
            for (int row = 0; row < 10; row++)
            {
                float x = 7f + row * 2.3f;
                // Each row starts at a randomly jittered z, so row ends do not line up.
                float z = -26f + k.R(0, 1.5f);
                while (z < -4f)
                {
                    // The segment length is clamped to the room left before z -4. A segment
                    // shorter than 1.2 ends the row. For example, at z -6 at most 2 remains.
                    float len = Mathf.Min(k.R(2.5f, 6.5f), -4f - z);
                    if (len < 1.2f) break;
                    // leave a gap in one row
                    if (Mathf.Abs(x - 17.6f) < 1.5f && z < -12.5f && z + len > -16.5f) { z = -12.5f; continue; }
                    float top = k.R(1.9f, 2.3f);
                    // visible low-poly row body behind/around the stalk detail
                    k.Block("Row", g, new Vector3(x, top * 0.5f, z + len * 0.5f), new Vector3(0.42f, top, len), k.light, default, true);
                    var stalks = new MeshBuilder(); var leaves = new MeshBuilder(); var tassel = new MeshBuilder();
                    // Stalks are spaced about 0.45 apart and centred in equal slots. For example,
                    // len 3 gives ceil(6.67) = 7 stalks, each 3/7 apart.
                    int sc = Mathf.CeilToInt(len / 0.45f);
                    for (int i = 0; i < sc; i++)
                    {
                        float sz = z + (i + 0.5f) * len / sc;
                        float h = top + k.R(0.35f, 0.75f);
                        float sx = x + k.R(-0.16f, 0.16f);
                        stalks.Box(new Vector3(sx, h * 0.5f, sz), new Vector3(0.045f, h, 0.045f), Quaternion.Euler(k.R(-4, 4), 0, k.R(-4, 4)));
                        // leaves alternate sides
                        for (int l = 0; l < 3; l++)
                        {
                            // Adding l to i flips the side for each leaf and for each neighbouring
                            // stalk.
                            int side = (i + l) % 2 == 0 ? 1 : -1;
                            // The two lower leaves use the bands 0.4..1.1 and 1.1..1.8. The third
                            // leaf sits near the top of the row body.
                            float lh = l == 2 ? k.R(top - 0.2f, h - 0.2f) : k.R(0.4f + l * 0.7f, 1.1f + l * 0.7f);
                            leaves.Box(new Vector3(sx + side * 0.36f, lh, sz + k.R(-0.1f, 0.1f)), new Vector3(0.75f, 0.025f, 0.09f),
                                Quaternion.Euler(k.R(-10, 10), k.R(-35, 35), side * k.R(18, 42)));
                        }
                        // husks + tassels on some
                        if (k.Chance(0.6f))
                            for (int t = -1; t <= 1; t++)
                                tassel.Box(new Vector3(sx + t * 0.04f, h + 0.12f, sz), new Vector3(0.02f, 0.26f, 0.02f), Quaternion.Euler(k.R(-8, 8), 0, t * 22f));
                        if (k.Chance(0.25f)) tassel.Box(new Vector3(sx + 0.12f, top * 0.55f, sz), new Vector3(0.08f, 0.22f, 0.08f), Quaternion.Euler(0, 0, -25f));
                    }
                    // Each segment becomes at most three meshes instead of one object per stalk or
                    // leaf.
                    k.Shape("Stalks", g, stalks, k.dark);
                    k.Shape("Leaves", g, leaves, k.foliage);
                    // The tassel builder stays empty if no stalk passed either chance, so it is
                    // only turned into a shape when it has vertices.
                    if (tassel.VertexCount > 0) k.Shape("Tassels", g, tassel, k.light);
                    // A random 1.3..2.2 gap separates segments within the row.
                    z += len + k.R(1.3f, 2.2f);
                }
            }
        }

        // ---------------- farm props ----------------
        private static void RoundBale(MapKit k, Transform parent, Vector3 pos, float yaw)
        {
            // The group is posed locally under parent, so pos is in the parent's space.
            Transform b = k.Group("RoundBale", parent);
            // Raising the bale by its 0.78 radius rests it on the ground.
            b.localPosition = pos + Vector3.up * 0.78f;
            b.localRotation = Quaternion.Euler(0, yaw, 0);
            // The 90 degree Z rotation lays the cylinder's length along local X.
            k.Cyl("Bale", b, Vector3.zero, 0.78f, 1.3f, k.light, new Vector3(0, 0, 90));
            k.Block("BaleCore", b, Vector3.zero, new Vector3(1.3f, 1.4f, 1.4f), k.light, default, true).GetComponent<MeshRenderer>().enabled = false;
            // The three wraps sit at x -0.4, 0 and 0.4 along the 1.3 length.
            for (int i = 0; i < 3; i++)
                k.Cyl("Wrap", b, new Vector3(-0.4f + i * 0.4f, 0, 0), 0.8f, 0.04f, k.mid, new Vector3(0, 0, 90));
            // cross swirl
            k.Cyl("Swirl", b, new Vector3(0.66f, 0, 0), 0.4f, 0.01f, k.mid, new Vector3(0, 0, 90));
            // Placed at ±0.66, just past the 0.65 half length, these discs mark the two flat ends.
            k.Cyl("Swirl", b, new Vector3(-0.66f, 0, 0), 0.4f, 0.01f, k.mid, new Vector3(0, 0, 90));
        }
        private static void BaleStack(MapKit k, Transform parent, Vector3 pos, float yaw, int len, int rows)
        {
            // q turns the stack's local X layout toward yaw.
            Quaternion q = Quaternion.Euler(0, yaw, 0);
            for (int r = 0; r < rows; r++)
            {
                // The loop bound is re-evaluated before every bale, so k.Chance is drawn on each
                // pass of an upper row. A row can only come out one bale short when the draw made
                // at i = len - 1 succeeds.
                for (int i = 0; i < len - (r > 0 && k.Chance(0.4f) ? 1 : 0); i++)
                {
                    // Bales are centred along local X, 1.12 apart. With len 3 they sit at -1.12, 0
                    // and 1.12. Odd rows shift 0.3 to stagger the joints, and each row rises 0.5.
                    Vector3 w = pos + q * new Vector3((i - (len - 1) * 0.5f) * 1.12f + (r % 2) * 0.3f, 0.26f + r * 0.5f, 0f);
                    k.Block("SquareBale", parent, w, new Vector3(1.1f, 0.5f, 0.6f), k.light, new Vector3(0, yaw + k.R(-5, 5), 0), true);
                    // band marks
                    k.Block("Twine", parent, w + q * new Vector3(-0.3f, 0, 0), new Vector3(0.03f, 0.52f, 0.62f), k.dark, new Vector3(0, yaw, 0));
                    // Twine pieces sit 0.3 either side of the bale centre, rotated by q to follow
                    // the stack.
                    k.Block("Twine", parent, w + q * new Vector3(0.3f, 0, 0), new Vector3(0.03f, 0.52f, 0.62f), k.dark, new Vector3(0, yaw, 0));
                }
            }
        }
        private static void Tractor(MapKit k, Transform parent, Vector3 pos, float yaw)
        {
            // Parts are laid out in local space with the nose toward +Z, so yaw alone aims the
            // whole tractor.
            Transform t = k.Group("Tractor", parent);
            t.localPosition = pos;
            t.localRotation = Quaternion.Euler(0, yaw, 0);
            // body built along +Z
            k.Block("Hood", t, new Vector3(0, 1.05f, 0.9f), new Vector3(0.9f, 0.8f, 2.0f), k.mid, default, true);
            k.Block("Grille", t, new Vector3(0, 1.0f, 1.92f), new Vector3(0.8f, 0.7f, 0.05f), k.dark);
            k.Block("Chassis", t, new Vector3(0, 0.55f, 0.3f), new Vector3(0.7f, 0.4f, 3.0f), k.dark, default, true);
            k.Block("Seat", t, new Vector3(0, 1.45f, -0.85f), new Vector3(0.6f, 0.12f, 0.5f), k.ink);
            k.Block("SeatBack", t, new Vector3(0, 1.7f, -1.1f), new Vector3(0.6f, 0.5f, 0.1f), k.ink);
            // The -50 degree X tilt angles the steering column back toward the seat.
            k.Cyl("Wheel", t, new Vector3(0, 1.45f, -0.25f), 0.06f, 0.5f, k.ink, new Vector3(-50, 0, 0));
            k.Block("Fender", t, new Vector3(0.95f, 1.6f, -0.85f), new Vector3(0.55f, 0.08f, 1.5f), k.mid);
            k.Block("Fender", t, new Vector3(-0.95f, 1.6f, -0.85f), new Vector3(0.55f, 0.08f, 1.5f), k.mid);
            k.Cyl("Stack", t, new Vector3(0.25f, 2.0f, 1.5f), 0.06f, 1.2f, k.ink);
            // wheels
            for (int s = -1; s <= 1; s += 2)
            {
                // s = -1 and s = 1 mirror each wheel set. Wheel centres equal their radii of 0.8
                // and 0.42, so both sets touch the ground.
                k.Cyl("BigWheel", t, new Vector3(s * 0.95f, 0.8f, -0.85f), 0.8f, 0.48f, k.ink, new Vector3(0, 0, 90), true);
                k.Cyl("Hub", t, new Vector3(s * 1.2f, 0.8f, -0.85f), 0.3f, 0.04f, k.light, new Vector3(0, 0, 90));
                k.Cyl("FrontWheel", t, new Vector3(s * 0.6f, 0.42f, 1.5f), 0.42f, 0.26f, k.ink, new Vector3(0, 0, 90), true);
            }
        }
        private static void Wagon(MapKit k, Transform parent, Vector3 pos, float yaw)
        {
            Transform w = k.Group("Wagon", parent);
            w.localPosition = pos;
            w.localRotation = Quaternion.Euler(0, yaw, 0);
            k.Block("Bed", w, new Vector3(0, 0.95f, 0), new Vector3(1.6f, 0.12f, 3.0f), k.wood, default, true);
            k.Block("Side", w, new Vector3(0.78f, 1.25f, 0), new Vector3(0.06f, 0.5f, 3.0f), k.wood);
            k.Block("Side", w, new Vector3(-0.78f, 1.25f, 0), new Vector3(0.06f, 0.5f, 3.0f), k.wood);
            k.Block("Load", w, new Vector3(0, 1.35f, 0), new Vector3(1.5f, 0.75f, 2.9f), k.light, default, true);
            k.Block("Tongue", w, new Vector3(0, 0.6f, 2.3f), new Vector3(0.1f, 0.1f, 1.8f), k.wood, new Vector3(14, 0, 0));
            // The two nested sign loops place one wheel at each corner, at ±0.9 in x and ±1.05 in
            // z.
            for (int s = -1; s <= 1; s += 2)
                for (int e = -1; e <= 1; e += 2)
                {
                    k.Cyl("Wheel", w, new Vector3(s * 0.9f, 0.5f, e * 1.05f), 0.5f, 0.08f, k.dark, new Vector3(0, 0, 90), true);
                    // Four spokes rotated 0, 45, 90 and 135 degrees about X give eight spoke ends
                    // around each wheel.
                    for (int sp = 0; sp < 4; sp++)
                        k.Block("Spoke", w, new Vector3(s * 0.95f, 0.5f, e * 1.05f), new Vector3(0.03f, 0.92f, 0.04f), k.ink, new Vector3(sp * 45, 0, 0));
                }
        }
        private static void Well(MapKit k, Transform parent, Vector3 pos)
        {
            Transform w = k.Group("Well", parent);
            w.localPosition = pos;
            k.Cyl("Ring", w, new Vector3(0, 0.4f, 0), 0.9f, 0.8f, k.concrete);
            // A 1.6 square invisible box stands in for the 0.9-radius ring.
            k.Block("RingCore", w, new Vector3(0, 0.4f, 0), new Vector3(1.6f, 0.8f, 1.6f), k.concrete, default, true).GetComponent<MeshRenderer>().enabled = false;
            k.Cyl("Dark", w, new Vector3(0, 0.79f, 0), 0.7f, 0.02f, k.ink);
            for (int s = -1; s <= 1; s += 2)
                k.Block("Post", w, new Vector3(s * 0.85f, 1.15f, 0), new Vector3(0.12f, 1.5f, 0.12f), k.wood);
            k.Cyl("Winch", w, new Vector3(0, 1.6f, 0), 0.08f, 1.7f, k.wood, new Vector3(0, 0, 90));
            k.Block("Roof", w, new Vector3(-0.42f, 2.1f, 0), new Vector3(1.1f, 0.06f, 1.4f), k.dark, new Vector3(0, 0, 32));
            // The two slabs are tilted ±32 degrees about Z and offset ±0.42, so they meet in a
            // peak over the winch.
            k.Block("Roof", w, new Vector3(0.42f, 2.1f, 0), new Vector3(1.1f, 0.06f, 1.4f), k.dark, new Vector3(0, 0, -32));
            k.Cyl("Rope", w, new Vector3(0.1f, 1.2f, 0), 0.01f, 0.8f, k.ink);
            k.Cyl("Bucket", w, new Vector3(0.1f, 0.95f, 0), 0.13f, 0.22f, k.metal);
        }

        // ---------------- fence lines ----------------
        private static void Fence(MapKit k, Transform parent, Vector3 a, Vector3 b)
        {
            // len is the full span from a to b, and the rails and collision box are stretched to
            // match it.
            Vector3 d = b - a; float len = d.magnitude;
            // Atan2(d.x, d.z) turns local Z toward b. For example, a run along +X gives 90
            // degrees.
            float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            // Posts sit roughly 2.4 apart, with at least two. For example, len 10 gives
            // round(4.17) + 1 = 5 posts 2.5 apart. A zero-length run still makes two posts at a.
            int posts = Mathf.Max(2, Mathf.RoundToInt(len / 2.4f) + 1);
            for (int i = 0; i < posts; i++)
                k.Block("Post", parent, Vector3.Lerp(a, b, i / (float)(posts - 1)) + Vector3.up * 0.6f,
                    new Vector3(0.12f, 1.2f, 0.12f), k.wood, new Vector3(0, yaw + k.R(-3, 3), k.R(-3, 3)));
            // The rails are centred at the midpoint because their length is the whole span.
            Vector3 mid = (a + b) * 0.5f;
            k.Block("Rail", parent, mid + Vector3.up * 0.95f, new Vector3(0.06f, 0.1f, len), k.wood, new Vector3(0, yaw, 0));
            k.Block("Rail", parent, mid + Vector3.up * 0.5f, new Vector3(0.06f, 0.1f, len), k.wood, new Vector3(0, yaw, 0));
            // collider block
            k.Block("FenceCore", parent, mid + Vector3.up * 0.55f, new Vector3(0.12f, 1.1f, len), k.wood, new Vector3(0, yaw, 0), true).GetComponent<MeshRenderer>().enabled = false;
        }

        // ---------------- trees ----------------
        private static void Tree(MapKit k, Transform parent, Vector3 pos, float scale)
        {
            // Trunk height scales with scale, and centring the trunk at h/2 puts its base at pos.
            float h = 4.2f * scale;
            k.Cyl("Trunk", parent, pos + Vector3.up * h * 0.5f, 0.3f * scale, h, k.dark, default, true);
            // a few dark branches sticking out
            for (int i = 0; i < 3; i++)
            {
                // Boughs start between 65% and 90% up the trunk with random tilts. Their x and z
                // jitter is not scaled.
                k.Block("Bough", parent, pos + new Vector3(k.R(-0.5f, 0.5f), h * k.R(0.65f, 0.9f), k.R(-0.5f, 0.5f)),
                    new Vector3(0.12f * scale, 1.8f * scale, 0.12f * scale), k.dark, new Vector3(k.R(-50, 50), k.R(0, 180), k.R(-50, 50)));
            }
            // clusters of soft spheres
            for (int i = 0; i < 5; i++)
                k.Ball("Crown", parent, pos + new Vector3(k.R(-1.6f, 1.6f) * scale, h + k.R(0.4f, 2.2f) * scale, k.R(-1.6f, 1.6f) * scale),
                    new Vector3(k.R(2.4f, 3.6f), k.R(2.0f, 3.0f), k.R(2.4f, 3.6f)) * scale,
                    k.foliage);
        }
    }
}
