/*
 * Holds the static map catalog and the builders for props shared across maps. Maps lists six
 * MapInfo entries and Range holds one more, each giving a spawn point and yaw, a rectangular play
 * area and sun and ambient lighting. Each private builder takes a MapKit and assembles a prop from
 * k.Block and k.Cyl pieces, placing them relative to a position and yaw. Material choices and
 * small jitters come from k.Chance and k.R. Sandbags, CrateStack, Barrels, Car and Lamp parent
 * their pieces under a caller-given transform, while Skyline makes its own group. ContainerStack
 * and Prop first gather their arguments into a YardScope value.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Graphite.Game
{
    /// <summary>
    /// The map catalog: each map's name, spawn, play bounds and lighting, plus the shared dressing
    /// its build uses.
    /// </summary>
    public static partial class MapLibrary
    {
        /// <summary>
        /// Bounds come from Rect.MinMaxRect(xMin, yMin, xMax, yMax), and each start's x and z lie
        /// inside them. For example, The Yard's start (-6, -24) falls within x -34..34 and -34..28.
        /// The Station starts on its own xMin edge (-30) at a raised height of 1.15. MapLife's
        /// switch uses the same positions: its case 1 comment names Harbor 9, which is Maps[1], up
        /// to Hollow Farm at case 5.
        /// </summary>
        public static readonly MapInfo[] Maps =
        {
            new MapInfo { name = "The Yard", blurb = "industrial lot · mill, containers, water tower",
                playerStart = new Vector3(-6f, 0.05f, -24f), playerYaw = 18f, bounds = Rect.MinMaxRect(-34f, -34f, 34f, 28f),
                sunEuler = new Vector3(42f, -32f, 0f), sunIntensity = 1.35f, ambient = 0.43f },
            new MapInfo { name = "Harbor 9", blurb = "rainy container docks · gantry crane, a ship to board",
                playerStart = new Vector3(-3f, 0.05f, -23f), playerYaw = 10f, bounds = Rect.MinMaxRect(-34f, -26f, 34f, 10f),
                sunEuler = new Vector3(34f, 128f, 0f), sunIntensity = 1.15f, ambient = 0.53f },
            new MapInfo { name = "Old Town", blurb = "cobbled streets · a plaza, a church tower, a balcony",
                playerStart = new Vector3(0f, 0.05f, -32f), playerYaw = 0f, bounds = Rect.MinMaxRect(-33f, -33f, 33f, 10f),
                sunEuler = new Vector3(33f, 62f, 0f), sunIntensity = 1.45f, ambient = 0.42f },
            new MapInfo { name = "The Ruins", blurb = "a shelled city block · broken floors, craters, rubble",
                playerStart = new Vector3(0f, 0.05f, -28f), playerYaw = 0f, bounds = Rect.MinMaxRect(-29f, -29f, 29f, 29f),
                sunEuler = new Vector3(52f, -118f, 0f), sunIntensity = 1.0f, ambient = 0.50f },
            new MapInfo { name = "The Station", blurb = "a rail hall · run through the train, hold the mezzanine",
                playerStart = new Vector3(-30f, 1.15f, 0f), playerYaw = 90f, bounds = Rect.MinMaxRect(-30f, -15f, 32f, 15f),
                sunEuler = new Vector3(62f, 28f, 0f), sunIntensity = 1.5f, ambient = 0.46f },
            new MapInfo { name = "Hollow Farm", blurb = "a farmyard · barn hayloft, a cornfield maze, hay bales",
                playerStart = new Vector3(0f, 0.05f, -26f), playerYaw = 0f, bounds = Rect.MinMaxRect(-30f, -28f, 30f, 28f),
                sunEuler = new Vector3(24f, 38f, 0f), sunIntensity = 1.4f, ambient = 0.47f },
        };

        /// <summary>The solo practice range.</summary>
        public static readonly MapInfo Range = new MapInfo { name = "The Range", blurb = "a firing line, lanes out to 100 m, dummies that stand back up",
            playerStart = new Vector3(0f, 0.2f, -2.2f), playerYaw = 0f, bounds = Rect.MinMaxRect(-20f, -8f, 20f, 105f),
            sunEuler = new Vector3(48f, -150f, 0f), sunIntensity = 1.4f, ambient = 0.47f };

        // Shared dressing --------------------------------------------------------------------------

        private static void Sandbags(MapKit k, Transform g, Vector3 pos, float yaw, int len, int rows)
        {
            // Turning by q lays the whole wall along the yaw, so the offsets below are measured
            // along the wall.
            Quaternion q = Quaternion.Euler(0, yaw, 0);
            for (int r = 0; r < rows; r++) for (int i = 0; i < len; i++)
            {
                // Bags are spaced 0.62 apart for a 0.6 width, and every odd row shifts by 0.3 so
                // the bags stagger like brickwork. With len 4, row 0 sits at -1.24, -0.62, 0 and
                // 0.62 at height 0.15, and row 1 sits at -0.94..0.92 at height 0.41.
                Vector3 p = pos + q * new Vector3((i - len * .5f) * .62f + (r % 2) * .3f, .15f + r * .26f, 0);
                // Each bag picks one of two materials and gets a small tilt added to the wall's
                // yaw, so no two bags line up exactly.
                k.Block("Bag", g, p, new Vector3(.6f, .26f, .4f), k.Chance(.5f) ? k.light : k.concrete, new Vector3(k.R(-4, 4), yaw + k.R(-6, 6), k.R(-4, 4)), true);
            }
        }

        private static void CrateStack(MapKit k, Transform g, Vector3 pos, float yaw)
        {
            // The second crate stands 1.2 along the yaw from the first. When k.Chance(.6f) is
            // true, a third crate sits 1.1 up at 0.55, straddling the two.
            Crate(k, g, pos, 1.1f, yaw);
            Crate(k, g, pos + Quaternion.Euler(0, yaw, 0) * new Vector3(1.2f, 0, 0), 1.1f, yaw + k.R(-6, 6));
            if (k.Chance(.6f)) Crate(k, g, pos + Quaternion.Euler(0, yaw, 0) * new Vector3(.55f, 1.1f, 0), 1, yaw + k.R(-10, 10));
        }
        private static void Barrels(MapKit k, Transform g, Vector3 pos, int n)
        {
            for (int i = 0; i < n; i++)
            {
                // Barrels fill rows of three, 0.65 apart. With n = 5 they stand at x 0, 0.65, 1.3
                // in the first row and at 0, 0.65 one row back in z.
                Vector3 p = pos + new Vector3((i % 3) * .65f + k.R(-.05f, .05f), 0, (i / 3) * .65f);
                k.Cyl("Barrel", g, p + Vector3.up * .45f, .3f, .9f, k.Chance(.5f) ? k.metal : k.mid, default, true);
                // Hoops use radius 0.31 against the barrel's 0.3 so they show outside it; they sit
                // at 0.3 and 0.62 up the 0.9-tall body.
                k.Cyl("Hoop", g, p + Vector3.up * .3f, .31f, .04f, k.dark, default, false);
                k.Cyl("Hoop", g, p + Vector3.up * .62f, .31f, .04f, k.dark, default, false);
            }
        }
        private static void Car(MapKit k, Transform g, Vector3 pos, float yaw, Material body, bool wreck = false)
        {
            // Every car part is placed in the local space of this group, so pos and yaw apply once
            // to the whole car.
            Transform c = k.Group("Car", g); c.localPosition = pos; c.localRotation = Quaternion.Euler(0, yaw, 0);
            Material glass = wreck ? k.ink : k.dark;
            // The body is centred at 0.62 with height 0.7, so its top is at 0.97. The scorch mark
            // at 0.99 rests just above that.
            k.Block("Body", c, new Vector3(0, .62f, 0), new Vector3(1.8f, .7f, 4.2f), body, default, true);
            k.Block("Cabin", c, new Vector3(0, 1.2f, -.2f), new Vector3(1.6f, .55f, 2.1f), body, default, true);
            // The cabin spans z -1.25..0.85, so the windscreen at 0.87 and the rear glass at -1.27
            // sit just outside its faces, tilted -30° and 28°.
            k.Block("Wind", c, new Vector3(0, 1.2f, .87f), new Vector3(1.45f, .45f, .05f), glass, new Vector3(-30, 0, 0), false);
            k.Block("Rear", c, new Vector3(0, 1.2f, -1.27f), new Vector3(1.45f, .45f, .05f), glass, new Vector3(28, 0, 0), false);
            // Side glass at ±0.805 sits just past the cabin's 0.8 half-width.
            k.Block("SideL", c, new Vector3(.805f, 1.2f, -.2f), new Vector3(.02f, .38f, 1.9f), glass, default, false);
            k.Block("SideR", c, new Vector3(-.805f, 1.2f, -.2f), new Vector3(.02f, .38f, 1.9f), glass, default, false);
            k.Block("Bumper", c, new Vector3(0, .42f, 2.12f), new Vector3(1.85f, .2f, .1f), k.dark, default, false);
            k.Block("Bumper", c, new Vector3(0, .42f, -2.12f), new Vector3(1.85f, .2f, .1f), k.dark, default, false);
            // Both loops step -1 and 1, giving four wheels at (±0.82, ±1.35), each turned 90°
            // about z.
            for (int sx = -1; sx <= 1; sx += 2) for (int sz = -1; sz <= 1; sz += 2)
                    k.Cyl("Wheel", c, new Vector3(sx * .82f, .34f, sz * 1.35f), .34f, .24f, k.ink, new Vector3(0, 0, 90), false);
            if (wreck)
            {
                k.Block("Scorch", c, new Vector3(0, .99f, 1.3f), new Vector3(1.6f, .04f, 1.3f), k.ink, new Vector3(0, 0, 4), false);
            }
        }
        private static void Lamp(MapKit k, Transform g, Vector3 pos, float yaw)
        {
            // The pole is centred at 2.4 with a length argument of 4.8. The arm and head are
            // offset along the yaw so the lamp reaches out over that direction.
            k.Cyl("Pole", g, pos + Vector3.up * 2.4f, .09f, 4.8f, k.dark, default, true);
            k.Block("Arm", g, pos + Quaternion.Euler(0, yaw, 0) * new Vector3(0, 4.7f, .5f), new Vector3(.08f, .08f, 1.1f), k.dark, new Vector3(0, yaw, 0), false);
            k.Block("Head", g, pos + Quaternion.Euler(0, yaw, 0) * new Vector3(0, 4.6f, 1), new Vector3(.36f, .16f, .5f), k.mid, new Vector3(0, yaw, 0), false);
        }
        private static void Skyline(MapKit k, Vector3 center, float r0, float r1, int n, float hMin, float hMax, float arcFrom = 0, float arcTo = 360)
        {
            // Passes null as the parent, unlike the other builders, which hang their pieces under
            // a caller's transform.
            Transform sk = k.Group("Skyline", null);
            for (int i = 0; i < n; i++)
            {
                // Each building takes slot i of n across the arc, pushed forward by up to 0.8 of a
                // slot. With n = 12 over 0..360, slot 3 falls between 90° and about 114°.
                float a = Mathf.Lerp(arcFrom, arcTo, (i + k.R(0, .8f)) / n) * Mathf.Deg2Rad;
                float r = k.R(r0, r1);
                Vector3 p = center + new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r);
                float h = k.R(hMin, hMax), w = k.R(8, 18);
                // Lifting the centre by half the height puts the base at center.y. Width w is kept
                // so the roof box can scale from it.
                k.Block("Building", sk, p + Vector3.up * h * .5f, new Vector3(w, h, k.R(8, 16)), k.Chance(.5f) ? k.light : k.paper, new Vector3(0, k.R(0, 90), 0), false);
                // The roof box is 2.2 tall and centred 1.1 above the roof, so it stands on top.
                if (k.Chance(.35f)) k.Block("Roofbox", sk, p + Vector3.up * (h + 1.1f), new Vector3(w * .3f, 2.2f, w * .3f), k.mid, new Vector3(0, k.R(0, 90), 0), false);
            }
        }

        // Map builds -------------------------------------------------------------------------------

        // A stack of containers, each slightly askew above the first, in one of the yard's tones.
        private static void ContainerStack(MapKit k, Transform boxes, Material[] tones, Vector3 p, float yaw, int high, bool openTop)
        {
            var yard = new YardScope { k = k, boxes = boxes, tones = tones };
            for (int h = 0; h < high; h++)
            {
                // Level h sits 2.6·h above the base. Only the bottom level keeps the exact yaw,
                // and only it can be open-topped.
                Container(yard.k, yard.boxes, p + Vector3.up * (2.6f * h), yaw + (h > 0 ? yard.k.R(-1.5f, 1.5f) : 0), yard.tones[yard.k.R(0, 4) < 1 ? 0 : Mathf.FloorToInt(yard.k.R(0, 3.99f))], openTop && h == 0 && yard.k.Chance(.5f), true);
            }
        }
        // A forklift: fork-carriage mast at the front, cage over the driver, big rear counterweight.
        private static void Prop(MapKit k, Transform props, Vector3 p, float yaw)
        {
            var yard = new YardScope { k = k, props = props };
            // The forklift parts are placed in this group's local space; +z is the fork end.
            Transform f = yard.k.Group("Forklift", yard.props); f.localPosition = p; f.localRotation = Quaternion.Euler(0, yaw, 0);
            yard.k.Block("Body", f, new Vector3(0, .75f, 0), new Vector3(1.3f, 1.1f, 2.2f), yard.k.light, default, true);
            yard.k.Block("Counterweight", f, new Vector3(0, .7f, -1.15f), new Vector3(1.3f, 1, .4f), yard.k.dark, default, true);
            yard.k.Block("Seat", f, new Vector3(0, 1.45f, -.3f), new Vector3(.6f, .35f, .6f), yard.k.dark, default, false);
            yard.k.Block("Roof", f, new Vector3(0, 2.25f, -.1f), new Vector3(1.2f, .08f, 1.5f), yard.k.mid, default, false);
            // One pass per side places the x = ±0.55 pillars at the front and rear, the mast at
            // ±0.33 and a fork at ±0.275. Each pillar spans 1.25..2.25, meeting the roof at 2.25.
            foreach (float x in new[] { -.55f, .55f })
            {
                yard.k.Block("Pillar", f, new Vector3(x, 1.75f, .55f), new Vector3(.08f, 1, .08f), yard.k.dark, default, false);
                yard.k.Block("Pillar", f, new Vector3(x, 1.75f, -.75f), new Vector3(.08f, 1, .08f), yard.k.dark, default, false);
                yard.k.Block("Mast", f, new Vector3(x * .6f, 1.3f, 1.2f), new Vector3(.12f, 2.4f, .12f), yard.k.dark, default, false);
                yard.k.Block("Fork", f, new Vector3(x * .5f, .15f, 1.75f), new Vector3(.12f, .06f, 1.1f), yard.k.dark, default, false);
            }
            for (int sx = -1; sx <= 1; sx += 2) for (int sz = -1; sz <= 1; sz += 2)
                    yard.k.Cyl("Wheel", f, new Vector3(sx * .62f, .3f, sz * .7f), .3f, .24f, yard.k.ink, new Vector3(0, 0, 90), false);
        }
        /// <summary>
        /// Bundles a builder's kit, parent transforms and tones into one value that ContainerStack
        /// and Prop read through.
        /// </summary>
        [StructLayout(LayoutKind.Auto)] private struct YardScope { public MapKit k; public Transform boxes; public Material[] tones; public Transform props; }
    }
}
