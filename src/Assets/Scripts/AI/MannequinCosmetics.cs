/*
 * Builds the clothing geometry for a mannequin one body segment at a time. Dress reads the look's
 * shirt, jacket, pants, gloves and shoes, queues each piece through Add with a key, a tint slot
 * and a builder lambda, and returns a flag for how far the worn layer covers that segment. The
 * torso builders share one analytic body shell, an abdomen ellipsoid and a rib ellipsoid each
 * grown by an offset d, and place every rim, patch, seam and dot on it, so a layer with a larger
 * offset sits outside a smaller one. Builders choose a colour channel by setting k.ch before a
 * primitive, so where those assignments fall decides the colours.
 */
using System;
using System.Collections.Generic;
using Graphite.Game;
using UnityEngine;
using UnityEngine.Rendering;

namespace Graphite.AI
{
    public static partial class MannequinCosmetics
    {
        // ---------------------------------------------------------- look kits

        private const float ShirtD = 0.009f, JacketD = 0.021f;
        // The face, on a sphere the neck would hide: eyes toward the brow, mouth low on
        // the oval below the jaw (0 = forward, 90 down).
        private const float EyeAz = 21f, EyeEl = -4f, MouthEl = -31f;
        private const float Line = 0.0052f;
        private const int SegCount = 13;
        /// <summary>
        /// Channel indices the builders assign to k.ch; Channels is one past Lens, the count of the
        /// nine slots.
        /// </summary>
        private const int Main = 0, Accent = 1, Skin = 2, Dark = 3, Light = 4, FaceInk = 5, Mark = 6, Shine = 7, Lens = 8, Channels = 9;
        private const int KindCloth = 0, KindSkin = 1, KindGloss = 2;
        private static Mannequin _prewarm;

        /// <summary>
        /// Jacket kinds missing from this list, such as Vest, Rig, PlateCarrier and Cape, leave the
        /// arms to the shirt's sleeves.
        /// </summary>
        private static bool HasSleeves(CharacterLook.Jacket j) => j is CharacterLook.Jacket.Bomber or CharacterLook.Jacket.Hoodie
            or CharacterLook.Jacket.Trench or CharacterLook.Jacket.Puffer or CharacterLook.Jacket.Blazer or CharacterLook.Jacket.Leather or CharacterLook.Jacket.Parka;
        /// <summary>
        /// Any jacket except None and the open kinds Rig, PlateCarrier and Cape counts as closed,
        /// so the chest then draws no shirt body.
        /// </summary>
        private static bool ClosedJacket(CharacterLook.Jacket j) => j != CharacterLook.Jacket.None && j != CharacterLook.Jacket.Rig && j != CharacterLook.Jacket.PlateCarrier && j != CharacterLook.Jacket.Cape;
        private static bool LongSleeves(CharacterLook.Shirt s) => s is CharacterLook.Shirt.LongSleeve or CharacterLook.Shirt.Turtleneck or CharacterLook.Shirt.ButtonUp or CharacterLook.Shirt.Sweater;
        private static bool ShortSleeves(CharacterLook.Shirt s) => s is CharacterLook.Shirt.Tee or CharacterLook.Shirt.Striped or CharacterLook.Shirt.Polo or CharacterLook.Shirt.Hawaiian or CharacterLook.Shirt.Jersey;
        /// <summary>
        /// Every pants kind except None, Shorts and Kilt reaches the shin.
        /// </summary>
        private static bool LongPants(CharacterLook.Pants p) => p is not (CharacterLook.Pants.None or CharacterLook.Pants.Shorts or CharacterLook.Pants.Kilt);
        private static bool HandCovered(CharacterLook.Gloves g) => g is CharacterLook.Gloves.Tactical or CharacterLook.Gloves.Mittens or CharacterLook.Gloves.Boxing or CharacterLook.Gloves.Rubber;
        private static bool HasTails(CharacterLook.Jacket j) => j == CharacterLook.Jacket.Trench || j == CharacterLook.Jacket.Parka;
        private static bool HasSkirt(CharacterLook.Jacket j) => j is CharacterLook.Jacket.Trench or CharacterLook.Jacket.Parka or CharacterLook.Jacket.Blazer;

        // One place every worn look is drawn, segment by segment.
        private static bool Dress(Seg seg, CharacterLook look, Fit fit, List<Piece> pieces)
        {
            // A negative side sign means left: it picks the "L" key suffix and sets k.mirror in
            // every sided builder, so one builder serves both limbs.
            float side = SideOf(seg);
            string tag = side < 0 ? "L" : "R";
            switch (seg)
            {
                // The head goes whole to DressHead and this case always returns true.
                case Seg.Head: DressHead(look, pieces); return true;
                case Seg.Chest:
                {
                    // The worn top layer wins - a closed jacket hides the shirt
                    // beneath it, bar a turtleneck's collar.
                    bool closed = ClosedJacket(look.jacket);
                    if (look.shirt != CharacterLook.Shirt.None)
                    {
                        // Keys join the enum names, fit.key wherever the builder reads the fit,
                        // and the side tag on limbs. The overalls bib key gains an "s" when a
                        // shirt is worn, because the bib then sits at 0.017 instead of 0.008,
                        // outside the shirt's 0.009 offset.
                        if (!closed) Add(pieces, "shirt:" + look.shirt + ":" + fit.key, CharacterLook.Tint.Shirt, k => ShirtTorso(k, look.shirt, fit.W));
                        else if (look.shirt == CharacterLook.Shirt.Turtleneck) Add(pieces, "shirt:neck", CharacterLook.Tint.Shirt, TurtleNeck);
                    }
                    // Overalls hang their bib over the chest, drawn only where no
                    // closed jacket hides it.
                    if (look.pants == CharacterLook.Pants.Overalls && !closed) Add(pieces, "overalls:bib:" + fit.key + (look.shirt != CharacterLook.Shirt.None ? "s" : ""),
                        CharacterLook.Tint.Pants, k => Bib(k, fit.W, look.shirt == CharacterLook.Shirt.None ? 0.008f : 0.017f));
                    if (look.jacket != CharacterLook.Jacket.None)
                    {
                        // The jacket body is drawn whether open or closed; only the shirt
                        // underneath depends on closure.
                        Add(pieces, "jacket:" + look.jacket + ":" + fit.key, CharacterLook.Tint.Jacket, k => JacketTorso(k, look.jacket, fit.W));
                        // Vest and Blazer add a vee, tinted Accent over a shirt and with the Shirt
                        // tint slot when no shirt is worn.
                        if (look.jacket == CharacterLook.Jacket.Vest || look.jacket == CharacterLook.Jacket.Blazer)
                            Add(pieces, "vee:" + look.jacket + ":" + fit.key, look.shirt != CharacterLook.Shirt.None ? CharacterLook.Tint.Accent : CharacterLook.Tint.Shirt,
                                k => Vee(k, look.jacket, fit.W));
                    }
                    // The chest returns false whatever is worn over it.
                    return false;
                }
                case Seg.UpperArmL: case Seg.UpperArmR:
                {
                    // A jacket sleeve wins over a shirt sleeve; a shirt that is neither short- nor
                    // long-sleeved, such as a tank, adds nothing here.
                    bool jSleeve = HasSleeves(look.jacket);
                    if (jSleeve) Add(pieces, "jsleeve:" + look.jacket + ":" + fit.key + tag, CharacterLook.Tint.Jacket, k =>
                    { k.mirror = side < 0; JacketSleeve(k, look.jacket, fit, true); });
                    else if (look.shirt != CharacterLook.Shirt.None && (ShortSleeves(look.shirt) || LongSleeves(look.shirt)))
                        Add(pieces, "ssleeve:" + look.shirt + ":" + fit.key + tag, CharacterLook.Tint.Shirt, k =>
                        { k.mirror = side < 0; ShirtSleeve(k, look.shirt, fit, true); });
                    // True only for a jacket sleeve or a long shirt sleeve; a short sleeve is
                    // drawn but still returns false.
                    return jSleeve || LongSleeves(look.shirt);
                }
                case Seg.ForeArmL: case Seg.ForeArmR:
                {
                    // Forearms get a cuff only from a sleeved jacket or a long-sleeved shirt,
                    // since short sleeves end on the upper arm.
                    bool sleeve = HasSleeves(look.jacket) || LongSleeves(look.shirt);
                    if (HasSleeves(look.jacket)) Add(pieces, "jcuff:" + look.jacket + ":" + fit.key + tag, CharacterLook.Tint.Jacket, k =>
                    { k.mirror = side < 0; JacketSleeve(k, look.jacket, fit, false); });
                    else if (LongSleeves(look.shirt)) Add(pieces, "scuff:" + look.shirt + ":" + fit.key + tag, CharacterLook.Tint.Shirt, k =>
                    { k.mirror = side < 0; ShirtSleeve(k, look.shirt, fit, false); });
                    // Gloves are added whatever the sleeves, but they only set the flag when a
                    // sleeve covers the forearm too.
                    if (look.gloves != CharacterLook.Gloves.None) Add(pieces, "gloves:" + look.gloves + ":" + fit.key + tag, CharacterLook.Tint.Gloves, k =>
                    { k.mirror = side < 0; Glove(k, look.gloves, fit.L); });
                    // A glove over the grippers leaves the hand floating at the wrist,
                    // so the claw hides behind it (a brute's cladding always stays).
                    return sleeve && HandCovered(look.gloves) && !fit.brute;
                }
                case Seg.Hips:
                {
                    // PantsHips reads only the pants kind, so this key carries no fit.key.
                    if (look.pants != CharacterLook.Pants.None) Add(pieces, "pants:" + look.pants, CharacterLook.Tint.Pants, k => PantsHips(k, look.pants));
                    // Either skirt covers the whole pelvis - the swell included.
                    if (HasSkirt(look.jacket)) Add(pieces, "skirt:" + look.jacket, CharacterLook.Tint.Jacket, k => CoatSkirt(k, look.jacket));
                    // True for any pants, shorts and kilt included.
                    return look.pants != CharacterLook.Pants.None;
                }
                case Seg.ThighL: case Seg.ThighR:
                {
                    if (look.pants != CharacterLook.Pants.None) Add(pieces, "pthigh:" + look.pants + tag, CharacterLook.Tint.Pants, k =>
                    { k.mirror = side < 0; PantsThigh(k, look.pants); });
                    // Only Trench and Parka grow tails on the thighs; HasSkirt adds Blazer for the
                    // hip skirt.
                    if (HasTails(look.jacket)) Add(pieces, "tails:" + look.jacket + tag, CharacterLook.Tint.Jacket, k =>
                    { k.mirror = side < 0; CoatTail(k, look.jacket); });
                    // Shorts and the kilt are drawn on the thigh but leave the flag false.
                    return LongPants(look.pants);
                }
                case Seg.ShinL: case Seg.ShinR:
                {
                    bool longPants = LongPants(look.pants);
                    if (longPants) Add(pieces, "pshin:" + look.pants + tag, CharacterLook.Tint.Pants, k =>
                    { k.mirror = side < 0; PantsShin(k, look.pants); });
                    // Boots, HighTops and Wellies add a shaft on the shin whatever the pants, yet
                    // the flag follows the pants alone.
                    if (look.shoes == CharacterLook.Shoes.Boots || look.shoes == CharacterLook.Shoes.HighTops || look.shoes == CharacterLook.Shoes.Wellies)
                        Add(pieces, "shaft:" + look.shoes + tag, CharacterLook.Tint.Shoes, k =>
                        { k.mirror = side < 0; ShoeShaft(k, look.shoes); });
                    return longPants;
                }
                // Every segment not matched above gets the shoe piece.
                default:
                    if (look.shoes != CharacterLook.Shoes.None) Add(pieces, "shoes:" + look.shoes + tag, CharacterLook.Tint.Shoes, k =>
                    { k.mirror = side < 0; Shoe(k, look.shoes); });
                    // Sandals are drawn but return false.
                    return look.shoes != CharacterLook.Shoes.None && look.shoes != CharacterLook.Shoes.Sandals;
            }
        }

        // --- torso surface maths: the carved shell's cross-section at a height -
        private static Vector3 AbR(float W, float d) => new Vector3(0.12f * W + d, 0.095f + d, 0.085f + d);
        /// <summary>
        /// Semi-axes of the abdomen (AbR) and rib (RibR) ellipsoids, each grown by d on all axes;
        /// only the width scales with W. With W=1 and d=ShirtD the rib is (0.199, 0.179, 0.129).
        /// </summary>
        private static Vector3 RibR(float W, float d) => new Vector3(0.19f * W + d, 0.17f + d, 0.12f + d);

        /// <summary>Front (+1) or back (-1) surface depth of the measured torso shell at
        /// (x,y): below the chest it is the abdomen's smaller ellipse.</summary>
        private static float TorsoZ(float W, float d, float x, float y, bool front)
        {
            float z = 0f;
            Vector3 ab = AbR(W, d), rib = RibR(W, d);
            // we and wc are each ellipsoid's implicit value in the x/y plane, 1 on its centre line
            // and positive inside its outline. Their square root scales that ellipsoid's depth
            // semi-axis to the surface height above z=0; the larger wins, and a point outside both
            // gets 0. x and z are measured from 0, so this matches the shells only while their
            // centres lie at x=0, z=0. Example: x=0, y=RibC.y gives wc=1 and z=0.129 for W=1,
            // d=ShirtD.
            float we = 1f - Sq(x / ab.x) - Sq((y - AbC.y) / ab.y);
            float wc = 1f - Sq(x / rib.x) - Sq((y - RibC.y) / rib.y);
            if (we > 0f) z = Mathf.Max(z, ab.z * Mathf.Sqrt(we));
            if (wc > 0f) z = Mathf.Max(z, rib.z * Mathf.Sqrt(wc));
            return front ? z : -z;
        }
        private static Vector3 OnTorso(float W, float d, float x, float y, bool front = true)
            => new Vector3(x, y, TorsoZ(W, d, x, y, front));

        /// <summary>The measured shell's cross-section half-widths at a height: x and z
        /// semi-axes, either ellipse taking over where it is the wider - exactly the
        /// carve's own bounds.</summary>
        private static Vector2 TorsoSection(float W, float d, float y)
        {
            Vector3 ab = AbR(W, d), rib = RibR(W, d);
            // Each ellipsoid's slice at height y is its x/z ellipse shrunk by
            // sqrt(1-((y-c)/ry)^2). Width and depth take their maxima separately, so where both
            // slices exist the width may come from one ellipsoid and the depth from the other.
            float we = 1f - Sq((y - AbC.y) / ab.y), wc = 1f - Sq((y - RibC.y) / rib.y);
            float sa = we > 0f ? Mathf.Sqrt(we) : 0f, sr = wc > 0f ? Mathf.Sqrt(wc) : 0f;
            return new Vector2(Mathf.Max(ab.x * sa, rib.x * sr), Mathf.Max(ab.z * sa, rib.z * sr));
        }

        /// <summary>A full ring round the torso at a height, on its x/z section - the
        /// carve's own axial loop, so trim added there nests bedded against the shell.</summary>
        private static List<Vector3> TorsoRing(float W, float d, float y, int n = 28)
        {
            Vector2 r = TorsoSection(W, d, y);
            var pts = new List<Vector3>(n);
            for (int i = 0; i < n; i++)
            {
                // Angle 0 lies on +x, with cos feeding x and sin feeding z; points are spaced
                // evenly by angle and r.y holds the z semi-axis.
                float a = i / (float)n * Mathf.PI * 2f;
                pts.Add(new Vector3(Mathf.Cos(a) * r.x, y, Mathf.Sin(a) * r.y));
            }
            return pts;
        }

        /// <summary>A closed ring in the horizontal plane, e.g. a neckline opening.</summary>
        private static List<Vector3> OvalRing(Vector3 c, float rx, float rz, int n = 24)
        {
            var pts = new List<Vector3>(n);
            for (int i = 0; i < n; i++)
            {
                float a = i / (float)n * Mathf.PI * 2f;
                pts.Add(c + new Vector3(Mathf.Cos(a) * rx, 0f, Mathf.Sin(a) * rz));
            }
            return pts;
        }

        /// <summary>A curve over the torso's front (or back) surface, draped so it
        /// hugs the shell's own curvature and is never buried in it.</summary>
        private static List<Vector3> TorsoPath(float W, float d, bool front, params Vector2[] xy)
        {
            // The control points go through Smooth first, then each resulting point gets the
            // surface depth, so a point outside both outlines lands at z=0.
            var s = Smooth(xy, 4);
            var pts = new List<Vector3>(s.Count);
            foreach (var p in s) pts.Add(OnTorso(W, d, p.x, p.y, front));
            return pts;
        }

        /// <summary>The torso shell: the abdomen's and the ribs' ellipsoids, each grown
        /// by <paramref name="d"/>.</summary>
        private static void TorsoShell(Kit k, float W, float d)
        {
            // Built from the same AbR/RibR that TorsoZ reads, so curves made with the same d lie
            // on this shell.
            k.Ellipsoid(AbC, AbR(W, d), 16, 9);
            k.Ellipsoid(RibC, RibR(W, d), 20, 12);
        }

        /// <summary>A flat patch bedded into a shell: its corners are dropped onto the
        /// surface and lifted along their outward horizontal normals, from just under
        /// the surface to <paramref name="thick"/> above it.</summary>
        private static void TorsoPatch(Kit k, float W, float d, bool front, float thick,
            Vector2 a, Vector2 b, Vector2 c, Vector2 e)
        {
            Vector3 P(Vector2 q, float lift)
            {
                Vector3 s = OnTorso(W, d, q.x, q.y, front);
                // The lift runs along (s.x, 0, s.z), away from the vertical axis rather than along
                // the true surface normal, and a negative lift sinks the point.
                return s + new Vector3(s.x, 0f, s.z).normalized * lift;
            }
            // The inner four corners sit 0.002 under the surface so the slab shows no gap; the
            // outer four follow in the same a, b, c, e order.
            k.Hexa(new[] {
                P(a, -0.0020f), P(b, -0.0020f), P(c, -0.0020f), P(e, -0.0020f),
                P(a, thick), P(b, thick), P(c, thick), P(e, thick) });
        }

        /// <summary>A thin lens or disc bedded in the surface at a point, facing along
        /// its normal.</summary>
        private static void SurfDot(Kit k, Vector3 p, Vector3 n, float rx, float ry, float depth)
        {
            // t is world up flattened onto the dot's plane, used as LookRotation's up so the ry
            // axis stays as upright as the surface allows; for a normal pointing straight up or
            // down t is near zero and forward is used.
            Vector3 t = Vector3.ProjectOnPlane(Vector3.up, n);
            if (t.sqrMagnitude < 1e-6f) t = Vector3.forward;
            // The centre sinks 0.4·depth along n with depth as the z radius, so the lens rises
            // 0.6·depth above p and reaches 1.4·depth below it; for TorsoDot's 0.005 it stands 3
            // mm proud.
            k.Ellipsoid(p - n * depth * 0.4f, new Vector3(rx, ry, depth), Quaternion.LookRotation(n, t.normalized), 8, 5);
        }
        /// <summary>
        /// The normal keeps only 0.6 of x, so dots on the chest's flanks face more forward than the
        /// radial direction.
        /// </summary>
        private static void TorsoDot(Kit k, float W, float d, float x, float y, float r, bool front = true)
            => SurfDot(k, OnTorso(W, d, x, y, front), new Vector3(OnTorso(W, d, x, y, front).x * 0.6f, 0f, OnTorso(W, d, x, y, front).z).normalized, r, r, 0.005f);

        private static void ShirtTorso(Kit k, CharacterLook.Shirt shirt, float W)
        {
            // A sweater stands 0.013 off the body against 0.009 for other shirts, and its neck rim
            // and sleeves grow to match.
            float shellD = shirt == CharacterLook.Shirt.Sweater ? ShirtD + 0.004f : ShirtD;
            k.ch = Main;
            if (shirt == CharacterLook.Shirt.Tank)
            {
                // The belly shell whole, the chest cut low at the neck, and two straps
                // over the shoulders.
                k.Ellipsoid(AbC, AbR(W, shellD), 16, 9);
                // The rib band keeps the part from 0.23 downward; the neck trim sits at polar
                // angle 0.23π to match. cos(0.23π)≈0.75 and sin≈0.66, so for W=1 the trim ring
                // sits 0.134 above RibC.y with radii about 0.131 by 0.085.
                k.EllipsoidBand(RibC, RibR(W, shellD), 0.23f, 1f, 20, 10);
                Vector3 rib = RibR(W, shellD);
                float cut = 0.23f * Mathf.PI;
                float neckY = RibC.y + rib.y * Mathf.Cos(cut);
                k.Tube(OvalRing(new Vector3(0f, neckY, 0f), rib.x * Mathf.Sin(cut), rib.z * Mathf.Sin(cut), 28), 0.0055f, 5, true);
                foreach (float side in new[] { -1f, 1f })
                {
                    var strap = new List<Vector3>();
                    for (int s = 0; s <= 8; s++)
                    {
                        // a runs from -π/2 to π/2, so each strap starts at 0.95 of the cut's depth
                        // on the back, peaks 0.045 above the neckline at a=0 and ends on the front
                        // at the same depth, at x=±0.088W.
                        float a = Mathf.Lerp(-1f, 1f, s / 8f) * 0.5f * Mathf.PI;
                        float depth = rib.z * Mathf.Sin(cut);
                        strap.Add(new Vector3(side * 0.088f * W, neckY + Mathf.Cos(a) * 0.045f, Mathf.Sin(a) * depth * 0.95f));
                    }
                    k.Tube(strap, ShirtD, 5, false);
                }
                return;
            }
            TorsoShell(k, W, shellD);
            // The neck opening's trim is thicker on a sweater.
            float openR = shirt == CharacterLook.Shirt.Sweater ? 0.012f : 0.0085f;
            // A turtleneck gets no open neck rim here.
            if (shirt != CharacterLook.Shirt.Turtleneck)
                k.Tube(OvalRing(new Vector3(0f, 0.414f, 0.004f), 0.052f, 0.050f, 20), openR, 6, true);
            // The lower hem runs the torso's own axial section.
            k.Tube(TorsoRing(W, shellD - 0.002f, -0.005f, 28), 0.0055f, 5, true);

            switch (shirt)
            {
                case CharacterLook.Shirt.Striped:
                {
                    k.ch = Accent;
                    // Stripes are bands on the shirt's own ellipsoids, lifted a further 0.0018 so
                    // they sit on top of the Main shell.
                    foreach (var b in new[] { new Vector2(0.30f, 0.36f), new Vector2(0.45f, 0.51f), new Vector2(0.60f, 0.66f), new Vector2(0.75f, 0.81f) })
                        k.EllipsoidBand(RibC, RibR(W, shellD + 0.0018f), b.x, b.y, 20);
                    foreach (var b in new[] { new Vector2(0.42f, 0.50f), new Vector2(0.60f, 0.68f) })
                        k.EllipsoidBand(AbC, AbR(W, shellD + 0.0018f), b.x, b.y, 16);
                    break;
                }
                case CharacterLook.Shirt.Polo:
                case CharacterLook.Shirt.ButtonUp:
                case CharacterLook.Shirt.Hawaiian:
                {
                    // Collar patches in the Main channel, one per side, mirrored on x and 6 mm
                    // thick.
                    foreach (float side in new[] { -1f, 1f })
                        TorsoPatch(k, W, shellD, true, 0.006f,
                            new Vector2(side * 0.012f, 0.418f), new Vector2(side * 0.066f, 0.404f),
                            new Vector2(side * 0.050f, 0.370f), new Vector2(side * 0.010f, 0.386f));
                    k.ch = Mark;
                    // A polo's placket stops at 0.32, the others at 0.02. Buttons start at 0.360
                    // and step down 0.070 while above that bottom: a polo gets one button, while
                    // the button-up and Hawaiian get five, at 0.36, 0.29, 0.22, 0.15 and 0.08.
                    float bottom = shirt == CharacterLook.Shirt.Polo ? 0.32f : 0.020f;
                    k.Tube(TorsoPath(W, shellD + 0.0005f, true, new Vector2(0.007f, 0.385f), new Vector2(0.007f, (0.385f + bottom) * 0.5f), new Vector2(0.007f, bottom)), 0.0016f, 4, false);
                    for (float b = 0.360f; b > bottom; b -= 0.070f) TorsoDot(k, W, shellD, 0f, b, 0.0058f);
                    // The button-up adds a closed rectangle outline on the negative-x chest, from
                    // x -0.10 to -0.05 and y 0.27 to 0.33.
                    if (shirt == CharacterLook.Shirt.ButtonUp)
                        k.Tube(TorsoPath(W, shellD + 0.0005f, true, new Vector2(-0.10f, 0.330f), new Vector2(-0.05f, 0.330f), new Vector2(-0.05f, 0.270f), new Vector2(-0.10f, 0.270f), new Vector2(-0.10f, 0.330f)), 0.0016f, 4, false);
                    if (shirt == CharacterLook.Shirt.Hawaiian)
                    {
                        // Scattered blooms, all wrapped bedded on the shell.
                        k.ch = Accent;
                        // A fixed seed gives every Hawaiian shirt the same bloom layout; each
                        // bloom draws x then y, so changing that order moves every bloom.
                        var rnd = new System.Random(7);
                        for (int b = 0; b < 18; b++)
                        {
                            bool front = b % 2 == 0;
                            // Blooms alternate front and back, x within ±0.15W and y from 0.04 to
                            // 0.37; a front bloom moved by the button rule can reach x=0.075.
                            float x = (float)(rnd.NextDouble() * 2 - 1) * 0.15f * W;
                            float y = 0.04f + (float)rnd.NextDouble() * 0.33f;
                            if (front && Mathf.Abs(x) < 0.025f) x += 0.05f; // spared for the buttons
                            var c = OnTorso(W, shellD, x, y, front);
                            Vector3 n = new Vector3(c.x * 0.5f, 0f, c.z).normalized;
                            for (int p = 0; p < 4; p++)
                            { // four petals on the surface
                                // Petals sit 90° apart, turned by the bloom index in radians so
                                // each bloom faces differently, and are placed 0.011 from the
                                // centre in the plane of up and Cross(n, up).
                                float a = p * Mathf.PI * 0.5f + b;
                                SurfDot(k, c + (Vector3.up * Mathf.Cos(a) + Vector3.Cross(n, Vector3.up) * Mathf.Sin(a)) * 0.011f, n, ShirtD, ShirtD, 0.004f);
                            }
                        }
                    }
                    break;
                }
                case CharacterLook.Shirt.Sweater:
                {
                    // A ribbed band at the lower torso, and three cable ribs down the front.
                    k.EllipsoidBand(AbC, AbR(W, shellD + 0.004f), 0.74f, 0.9f, 16, 2);
                    // Three cables at x -0.06, 0 and 0.06, each of 11 points stepping down 0.034
                    // from 0.370 to 0.030 and wiggling ±0.008 in x.
                    for (int i = -1; i <= 1; i++)
                    {
                        var ls = new List<Vector2>();
                        int segs = 10;
                        for (int s = 0; s <= segs; s++)
                        {
                            float t = i * 0.06f + Mathf.Sin(s * 1.6f) * 0.008f;
                            ls.Add(new Vector2(t, 0.370f - s * 0.034f)); // down the front
                        }
                        // Bedded on the torso's own surface.
                        k.Tube(TorsoPath(W, shellD, true, ls.ToArray()), 0.0042f, 5, false);
                    }
                    break;
                }
                case CharacterLook.Shirt.Jersey:
                {
                    k.ch = Accent;
                    // The accent collar is 0.0012 thicker than the Main neck rim at the same
                    // place, so it covers it.
                    k.Tube(OvalRing(new Vector3(0, 0.414f, 0.004f), 0.052f, 0.050f, 20), openR + 0.0012f, 6, true);
                    // On the back, a stroke across at y≈0.33 joins a diagonal down to (0.01,
                    // 0.14); on the front, two short strokes meet at (0.09, 0.31).
                    k.Tube(TorsoPath(W, shellD + 0.0010f, false, new Vector2(0.06f, 0.330f), new Vector2(0f, 0.335f), new Vector2(-0.06f, 0.330f)), 0.0075f, 5, false);
                    k.Tube(TorsoPath(W, shellD + 0.0010f, false, new Vector2(-0.06f, 0.330f), new Vector2(-0.03f, 0.25f), new Vector2(0.01f, 0.14f)), 0.0075f, 5, false);
                    k.Tube(TorsoPath(W, shellD + 0.0010f, true, new Vector2(0.05f, 0.31f), new Vector2(0.09f, 0.31f)), 0.0045f, 5, false);
                    k.Tube(TorsoPath(W, shellD + 0.0010f, true, new Vector2(0.09f, 0.31f), new Vector2(0.07f, 0.24f)), 0.0045f, 5, false);
                    break;
                }
            }
        }

        /// <summary>A tube of fabric straight up the neck, rolled at its top.</summary>
        private static void TurtleNeck(Kit k)
        {
            // The cylinder tapers from radius 0.057 at y 0.380 to 0.053 at 0.462, leaning 0.008
            // forward at the top.
            k.ch = Main;
            // The tube runs wider at the collar than at its top.
            k.Cyl(new Vector3(0, 0.380f, 0), new Vector3(0, 0.462f, 0.008f), 0.057f, 0.053f, 16, true, true, 1f);
            // The roll ring sits 0.012 below the tube's top.
            k.Tube(OvalRing(new Vector3(0f, 0.450f, 0.007f), 0.056f, 0.056f, 18), 0.0085f, 6, true);
        }

        private static void ShirtSleeve(Kit k, CharacterLook.Shirt shirt, Fit fit, bool upper)
        {
            float W = fit.W, L = fit.L;
            // The sweater's extra 0.004 is added to every sleeve radius, upper and lower.
            float swell = shirt == CharacterLook.Shirt.Sweater ? 0.004f : 0f;
            k.ch = Main;
            if (upper)
            {
                k.Ellipsoid(new Vector3(0, -0.006f, 0), Vector3.one * (0.068f + swell), 14, 9); // mends the join with the chest
                if (ShortSleeves(shirt))
                {
                    // The short sleeve tapers from 0.066W to 0.061 down to -0.13L, with its hem
                    // ring just above that end.
                    k.Cyl(new Vector3(0, -0.02f, 0), new Vector3(0, -0.13f * L, 0), 0.066f * W + swell, 0.061f, 14, true, true, 1f);
                    k.Tube(OvalRing(new Vector3(0, -0.128f * L, 0), 0.061f, 0.061f, 16), 0.0045f, 5, true);
                    // The stripe radii sit just outside the sleeve: with W=1 and L=1 the sleeve is
                    // about 0.0630 wide at -0.085 and 0.0621 at -0.105, under the stripe's 0.0635
                    // and 0.063.
                    if (shirt == CharacterLook.Shirt.Striped || shirt == CharacterLook.Shirt.Jersey)
                    { k.ch = Accent; k.Cyl(new Vector3(0, -0.085f * L, 0), new Vector3(0, -0.105f * L, 0), 0.0635f, 0.063f, 14, false, false, 1f); return; }
                }
                else
                {
                    // The long sleeve ends at -0.275L with radius 0.052, and the cap there has the
                    // same radius, so the two meet flush.
                    k.Cyl(new Vector3(0, -0.02f, 0), new Vector3(0, -0.275f * L, 0), 0.062f * W + swell, 0.052f + swell, 14, false, false, 1f);
                    k.Ellipsoid(new Vector3(0, -0.275f * L, 0), Vector3.one * (0.052f + swell), 12, 7);
                    return;
                }
            }
            else
            {
                // The elbow ball matches the upper sleeve's 0.052 end cap.
                k.Ellipsoid(Vector3.zero, Vector3.one * (0.052f + swell), 12, 7);
                k.Cyl(new Vector3(0, -0.010f, 0), new Vector3(0, -0.235f * L, 0), (0.050f + swell), (0.043f + swell), 12, false, false, 1f);
                // The cuff overlaps the forearm sleeve by 0.02L and is slightly wider than its
                // 0.043 end.
                k.Cyl(new Vector3(0, -0.215f * L, 0), new Vector3(0, -0.250f * L, 0), (0.046f + swell), (0.045f + swell), 12, false, true, 1f);
                // The cuff button sits at x=0.046, the cuff's own radius there, facing +x.
                if (shirt == CharacterLook.Shirt.ButtonUp)
                { k.ch = Mark; SurfDot(k, new Vector3(0.046f, -0.232f * L, 0), Vector3.right, 0.004f, 0.004f, 0.004f); }
            }
        }
    }
}
