/*
 * Builds first-person weapon rigs and arm meshes procedurally from boxes, cylinders and other
 * primitives. Build wraps a WeaponDef and the chosen attachments in a Kit and hands it to one
 * family builder. That builder writes fixed geometry into the shared four-sub body builder and
 * creates child transforms under root for moving parts, magazines, attachments and named anchors,
 * storing them in the WeaponParts it returns. Attachment lookups go through Kit's indexer, which
 * falls back to the weapon's default when a choice is missing or not offered. After the builder
 * returns, Build finishes the body mesh, sets the pivot and hand rests, hangs the carried reload
 * item under the left hand and turns shadows off. Separate static helpers build cached casing
 * meshes, fists and arm sleeves, and seeded muzzle-flash stars.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Graphite.Weapons
{
    // ═══════════════════════════════════════════════════════════════════════════
    // Procedural weapon rigs. Every gun is built from clean geometric pieces —
    // one MeshBuilder per moving part, 1-2 draw calls each.
    //
    // Coordinate contract: All pieces live in `root`'s local space, whose +Z is
    // forward (the muzzle direction).
    //
    // The actions are real moving pieces: the pump slides back, the revolver's
    // crane swings out and its cylinder spins, the break-open shotgun's barrels
    // tip down on their hinge, and bolts, levers and charging handles carry their
    // own grab points.
    // ═══════════════════════════════════════════════════════════════════════════
    public static class WeaponModels
    {
        /// <summary>
        /// Names for the sub-mesh slots; the values match the order of materials in Mats, so Sub =
        /// 2 below draws with weaponDark and Sub = 3 with weaponWood.
        /// </summary>
        const int Metal = 0, Poly = 1, Dark = 2, Wood = 3;
        /// <summary>
        /// Shorthand for the asset holder that supplies the weapon, casing and arm materials used
        /// here.
        /// </summary>
        static GraphiteAssets A => GraphiteAssets.I;
        /// <summary>
        /// Each read builds a new four-element array in sub order: metal, polymer, dark, wood. The
        /// four-sub builders pass this to Build, so a builder's Sub value picks its material by
        /// index.
        /// </summary>
        static Material[] Mats => new[] { A.weaponMetal, A.weaponPolymer, A.weaponDark, A.weaponWood };

        // Opens the hand to curl shut OVER the slide from the side.
        static readonly Quaternion OverSlide =
            Quaternion.LookRotation(Vector3.right, Vector3.back);

        // Speedloader pose while it sits in the left hand.
        static readonly Vector3 LoaderInHand = new Vector3(0f, 0.047f, 0.012f);
        /// <summary>
        /// A −90° pitch about X; it turns the loader's +Z, along which its rounds point, to root
        /// +Y. BuildRevolver inverts this rotation to work out where the hand must be for the
        /// loader to seat on the cylinder.
        /// </summary>
        static readonly Quaternion LoaderInHandRot = Quaternion.Euler(-90f, 0f, 0f);

        // Two shells held side by side in the left hand.
        static readonly Vector3 TwinHeldPos = new Vector3(0.006f, 0.044f, 0.016f);

        // Hand laid over the top of the receiver.
        static readonly Quaternion OverTop =
            Quaternion.LookRotation(Vector3.forward, Vector3.right);

        /// <summary>
        /// Entry point: returns the finished WeaponParts for def under parent. The family builder
        /// runs first and must assign rightHand, because that hand's local pose is copied as its
        /// rest pose straight afterwards. Pieces made by the builder are separate objects; the
        /// shared body mesh is added last, once all the builder's writes to k.body are done.
        /// </summary>
        public static WeaponParts Build(WeaponDef def,
                                        IDictionary<AttachmentSlot, string> attachments, Transform parent)
        {
            // Kit carries the shared build state: the attachment choices, the parts being filled,
            // and one four-sub body builder that collects every non-moving chunk so the receiver
            // ends up as a single mesh.
            var k = new Kit { def = def, att = attachments, p = new WeaponParts(), body = new MeshBuilder(4) };
            // The root is named after the weapon id and sits at the parent's origin with identity
            // rotation; the coordinates in the builders are local to it, with +Z toward the
            // muzzle.
            k.p.root = Anchor(def.id, parent, Vector3.zero);

            // One builder per action family. Each writes its receiver chunks as
            // whole pieces (sub 0 steel, 1 polymer, 2 dark, 3 wood) and every
            // moving part as its own piece — a pump is a block that physically
            // slides back, a revolver's crane physically swings out and its
            // cylinder can spin, a shotgun's barrel group breaks open.
            switch (def.kind)
            {
                // The flag chooses the variant that shares a builder: DMR on the carbine, SMG on
                // the roller receiver, machine pistol on the pistol frame. A kind with no case
                // here runs no builder.
                case WeaponKind.Carbine:        BuildCarbine(k, false); break;
                case WeaponKind.DMR:            BuildCarbine(k, true);  break;
                case WeaponKind.BattleRifle:    BuildRoller(k, false);  break;
                case WeaponKind.SMG:            BuildRoller(k, true);   break;
                case WeaponKind.Sniper:         BuildSniper(k);         break;
                case WeaponKind.PumpShotgun:    BuildPump(k);           break;
                case WeaponKind.DoubleBarrel:   BuildDouble(k);         break;
                case WeaponKind.Pistol:         BuildPistol(k, false);  break;
                case WeaponKind.MachinePistol:  BuildPistol(k, true);   break;
                case WeaponKind.Revolver:       BuildRevolver(k);       break;
            }

            // Built after the family builder so that everything it appended, including stock, grip
            // and sights, lands in one mesh; a builder that wrote nothing leaves no Body object.
            if (k.body.VertexCount > 0) k.body.Build("Body", k.p.root, Mats);

            // The pivot point is chosen per kind after the geometry, so it does not depend on
            // attachments; e.g. a Pistol pivots 3 cm up and 3 cm forward of root.
            switch (def.kind)
            {
                case WeaponKind.Sniper:       k.p.pivot = V(0f, 0.070f, 0.170f); break;
                case WeaponKind.PumpShotgun:  k.p.pivot = V(0f, 0.060f, 0.200f); break;
                case WeaponKind.DoubleBarrel: k.p.pivot = V(0f, 0.060f, 0.120f); break;
                case WeaponKind.Pistol:
                case WeaponKind.MachinePistol: k.p.pivot = V(0f, 0.030f, 0.030f); break;
                case WeaponKind.Revolver:      k.p.pivot = V(0f, 0.045f, 0.030f); break;
                // Carbine, DMR, BattleRifle and SMG all take this shared pivot.
                default:                      k.p.pivot = V(0f, 0.070f, 0.140f); break;
            }

            // Hold anchors. A builder may leave the left rest unset, so it
            // resolves here; the left hand starts on the rest's own pose.
            var p = k.p;
            // Fallback rest at the root origin, so the next line always has a pose to copy.
            if (p.leftAnchor == null) p.leftAnchor = Anchor("LeftRest", p.root, Vector3.zero);
            // LeftHand is a new transform under root that copies the rest's local position and
            // rotation; because it is a separate object, moving the hand during reloads never
            // drags the rest anchor with it.
            p.leftHand = Anchor("LeftHand", p.root, p.leftAnchor.localPosition, p.leftAnchor.localRotation);
            // The right hand's starting local pose is saved so it can be returned to after the
            // hand has been moved.
            p.rightHandRest    = p.rightHand.localPosition;
            p.rightHandRestRot = p.rightHand.localRotation;

            // Whatever the left hand carries for a reload hangs under the
            // left hand, keeping its local pose, and starts hidden.
            if (p.shellInHand != null)
            {
                // The pose is read before reparenting: builders place the carried item relative to
                // root (LoaderInHand, TwinHeldPos, the pump's single shell offset), and those same
                // numbers become its offset from the left hand.
                var keep  = p.shellInHand.transform.localPosition;
                var keepR = p.shellInHand.transform.localRotation;
                // Passing false keeps local values rather than world position, and the next two
                // lines write the captured pose back explicitly.
                p.shellInHand.transform.SetParent(p.leftHand, false);
                p.shellInHand.transform.localPosition = keep;
                p.shellInHand.transform.localRotation = keepR;
                // Hidden until a reload shows it; the renderer sweep below still finds it because
                // it asks for inactive children.
                p.shellInHand.SetActive(false);
            }

            // The true argument includes inactive objects, so the hidden reload item's renderers
            // are listed too.
            p.root.GetComponentsInChildren(true, p.renderers);
            // Shadows are turned off for every collected renderer, body, pieces and carried rounds
            // alike.
            foreach (var r in p.renderers) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return p;
        }

        /// <summary>Left-hand cup pose, rolled about the forward axis.</summary>
        public static Quaternion Cup(float roll) =>
            Quaternion.AngleAxis(roll, Vector3.forward) * Quaternion.LookRotation(Vector3.right, Vector3.forward);

        // ═══════════════════════════════ Sidearms ═══════════════════════════════

        static void BuildPistol(Kit k, bool machine)
        {
            // Pistol frame: grip, frame, trigger parts and barrel lip go into the shared body; the
            // slide is its own piece and doubles as the bolt; magazine, muzzle device, optic and
            // laser follow the attachment choices. machine adds details to the slide and lengthens
            // the magazine.
            var p = k.p;
            var b = k.body;
            var root = p.root;

            // Frame and grip.
            b.Sub = 1;
            // A tapered grip from a 30×47 mm section at the bottom to 30×52 mm at the top, leaning
            // forward as it rises.
            b.Taper(V(0f, -0.062f, -0.014f), new Vector2(0.030f, 0.047f),
                    V(0f, 0.038f, 0.008f), new Vector2(0.030f, 0.052f), Quaternion.identity);
            b.Box(V(0f, 0.050f, 0.068f), V(0.029f, 0.022f, 0.160f), 0.003f);
            b.Box(V(0f, 0.062f, -0.028f), V(0.029f, 0.016f, 0.022f), 0.003f);
            b.Sub = 2; // trigger guard and trigger
            b.Box(V(0f, 0.028f, 0.065f), V(0.010f, 0.005f, 0.055f), 0f);
            b.Box(V(0f, 0.037f, 0.093f), V(0.010f, 0.022f, 0.005f), 0f);
            b.Box(V(0f, 0.035f, 0.058f), V(0.005f, 0.018f, 0.006f), 0f);
            // Five ribs climbing 17 mm and moving 4 mm forward per step, each pitched 12°; the
            // same 12° is used for the magazine pivot and both hand poses, so grip, magazine and
            // hands share one rake.
            for (int i = 0; i < 5; i++) // grip texture
                b.Box(V(0.0152f, -0.045f + i * 0.017f, -0.006f + i * 0.004f), V(0.002f, 0.004f, 0.034f),
                      Quaternion.Euler(12f, 0f, 0f), 0f);
            // Two grooves 20 mm apart under the front of the frame, at z 0.115 and 0.135.
            for (int i = 0; i < 2; i++) // dust-cover rail slots
                b.Box(V(0f, 0.0385f, 0.115f + i * 0.02f), V(0.030f, 0.003f, 0.005f), 0f);
            b.Box(V(-0.0155f, 0.061f, 0.045f), V(0.003f, 0.005f, 0.030f), 0.0008f);
            b.Box(V(-0.0155f, 0.042f, 0.028f), V(0.003f, 0.009f, 0.009f), 0.0008f);
            b.Box(V(-0.0152f, 0.050f, 0.100f), V(0.002f, 0.004f, 0.010f), 0f);
            b.Sub = 0; // barrel lip
            // The slide below spans z −0.025 to 0.165 (centre 0.070, length 0.190), so this lip at
            // 0.160–0.168 pokes just past its front face and stays in place while the slide moves
            // back.
            b.Cylinder(V(0f, 0.074f, 0.160f), V(0f, 0.074f, 0.168f), 0.0072f, 0.0072f, 12, true);

            // The slide is built around its own origin at y 0.074, z 0.070, so moving this
            // transform by boltTravel carries its serrations, sights and the slide grab with it.
            var slide = Piece("Slide", root, V(0f, 0.074f, 0.070f), Quaternion.identity, sb =>
            {
                sb.Sub = 0;
                sb.Box(Vector3.zero, V(0.031f, 0.032f, 0.190f), 0.004f);
                sb.Sub = 2;
                // Six pairs 8 mm apart, mirrored on both flanks at x ±0.0158, from z −0.080 to
                // −0.040 in slide space.
                for (int i = 0; i < 6; i++) // rear serrations
                {
                    sb.Box(V(0.0158f, 0f, -0.080f + i * 0.008f), V(0.0025f, 0.024f, 0.003f), 0f);
                    sb.Box(V(-0.0158f, 0f, -0.080f + i * 0.008f), V(0.0025f, 0.024f, 0.003f), 0f);
                }
                // These offsets are slide-local; the slide's top face is at +0.016 because the
                // slide is 32 mm tall.
                sb.Box(V(0f, 0.0165f, 0.020f), V(0.018f, 0.002f, 0.032f), 0f);   // ejection port
                sb.Box(V(0f, 0.020f, 0.088f), V(0.005f, 0.008f, 0.006f), 0f);    // front sight
                sb.Box(V(-0.008f, 0.020f, -0.087f), V(0.007f, 0.008f, 0.006f), 0f); // rear sight
                sb.Box(V(0.008f, 0.020f, -0.087f), V(0.007f, 0.008f, 0.006f), 0f);
                // Extra slide details for the machine pistol variant only.
                if (machine)
                {
                    for (int j = 0; j < 3; j++)
                        sb.Box(V(0f, 0.0162f, 0.055f + j * 0.01f), V(0.008f, 0.002f, 0.005f), 0f);
                    sb.Box(V(-0.0165f, -0.006f, -0.092f), V(0.004f, 0.008f, 0.008f), 0.001f);
                    sb.Box(V(0.0158f, -0.010f, 0.060f), V(0.002f, 0.006f, 0.050f), 0f);
                }
            });
            // The slide is the pistol's bolt: it is the part that recoils and that the hand racks.
            p.bolt = slide;
            // Forty-two millimetres straight back along −Z.
            p.boltTravel = V(0f, 0f, -0.042f);
            // Parented to the slide so the grab point rides back with it; OverSlide orients the
            // hand to close over the slide from the side.
            p.slideGrab = Anchor("SlideGrab", slide, V(-0.002f, 0.019f, -0.066f), OverSlide);

            // Only the minidot goes on the slide. Optic builds it in slide space on the slide's
            // top (0.016), then the slide's local position is added to express the eye point in
            // root space, which holds because the slide has identity rotation. The minidot returns
            // (0, 0.0295, −0.041), giving a sight at (0, 0.1035, 0.029). The Sight anchor itself
            // is under root, so it does not recoil with the slide.
            if (k[AttachmentSlot.Optic] == "minidot")
                p.sight = Anchor("Sight", root, Optic("minidot", slide, 0.016f, -0.045f) + slide.localPosition);
            else
                p.sight = Anchor("Sight", root, V(0f, 0.100f, 0f));

            // The muzzle choice is read once here to pick the branch; MuzzleDevice reads the same
            // slot again itself.
            string muzzle = k[AttachmentSlot.Muzzle];
            // A suppressor first gets a 15 mm threaded extension in the body, then the can is
            // built from z 0.180. The bare fallback "none" has no case in MuzzleDevice, but it
            // applies only when the slot reads null or "nomuzzle", which this branch has ruled
            // out.
            if (muzzle == "suppressor")
            {
                b.Sub = 0; // threaded extension
                b.Cylinder(V(0f, 0.074f, 0.165f), V(0f, 0.074f, 0.180f), 0.0066f, 0.0066f, 12, true);
                // The anchor goes 4 mm past the point MuzzleDevice returns; for a sidearm
                // suppressor that is 0.180 + 0.133 + 0.004 = 0.317.
                p.muzzle = Anchor("Muzzle", root, MuzzleDevice(k, root, V(0f, 0.074f, 0.180f), 0.0066f, "none") + V(0f, 0f, 0.004f));
            }
            else if (muzzle == "compensator")
            {
                // The compensator sits on the bare lip at 0.166, with the lip's 7.2 mm radius.
                p.muzzle = Anchor("Muzzle", root, MuzzleDevice(k, root, V(0f, 0.074f, 0.166f), 0.0072f, "none") + V(0f, 0f, 0.004f));
            }
            else
            {
                // No device: the muzzle anchor is 4 mm past the lip face at 0.168.
                p.muzzle = Anchor("Muzzle", root, V(0f, 0.074f, 0.172f));
            }

            // The pistol builds its own laser instead of calling Underbarrel, so its left rest is
            // set explicitly at the end of this method.
            if (k[AttachmentSlot.Underbarrel] == "laser")
            {
                Piece("Laser", root, lb =>
                {
                    lb.Sub = 2;
                    lb.Box(V(0f, 0.027f, 0.128f), V(0.026f, 0.022f, 0.045f), 0.004f);
                    lb.Sub = 0;
                    lb.Cylinder(V(0.005f, 0.024f, 0.150f), V(0.005f, 0.024f, 0.154f), 0.0038f, 0.0038f, 10, true);
                    lb.Box(V(-0.0135f, 0.030f, 0.112f), V(0.003f, 0.006f, 0.010f), 0.001f);
                });
                // The emitter sits 2 mm ahead of the lens cylinder, which ends at z 0.154.
                p.laser = Anchor("LaserEmitter", root, V(0.005f, 0.024f, 0.156f));
            }

            string mag = k[AttachmentSlot.Magazine];
            // Extra magazine length below the grip: 24 mm for the machine pistol, plus 30 mm for
            // the "ext" magazine. A machine pistol with "ext" gets 0.054.
            float extra = machine ? 0.024f : 0f;
            if (mag == "ext") extra += 0.03f;
            // The grab point follows the base plate down: for extra 0.054 it is at y −0.070 in
            // magazine space. A drum uses a fixed grab regardless of extra.
            Vector3 grab = mag == "drum" ? V(0f, -0.045f, 0.030f) : V(0f, -0.016f - extra, 0.006f);
            // The well sits at the bottom of the grip, tilted 12° to match the grip rake.
            MagPivot(k, V(0f, -0.060f, -0.013f), Quaternion.Euler(12f, 0f, 0f), grab, Quaternion.identity, mb =>
            {
                mb.Sub = 2;
                // Centre and height both depend on extra so the top stays at y 0.090 while only
                // the bottom grows: with extra 0.054 the box runs from −0.054 to 0.090.
                mb.Box(V(0f, 0.045f - extra * 0.5f, 0.004f), V(0.022f, 0.090f + extra, 0.032f), 0.002f);
                // The drum branch returns early, so no sleeve or base plate is drawn for it.
                if (mag == "drum")
                {
                    mb.Box(V(0f, -0.012f, 0.004f), V(0.022f, 0.030f, 0.032f), 0.002f);
                    mb.Sub = 1;
                    mb.Cylinder(V(-0.020f, -0.055f, 0.022f), V(0.020f, -0.055f, 0.022f), 0.044f, 0.044f, 22, true);
                    mb.Sub = 2;
                    mb.Cylinder(V(0.020f, -0.055f, 0.022f), V(0.024f, -0.055f, 0.022f), 0.016f, 0.016f, 12, true);
                    return;
                }
                mb.Sub = 1;
                // A polymer sleeve over the added length, drawn only when extra is above zero.
                if (extra > 0f)
                    mb.Box(V(0f, -extra * 0.5f + 0.001f, 0.003f), V(0.031f, extra + 0.002f, 0.049f), 0.003f);
                // The base plate hangs just below the bottom, centred at −0.006 − extra.
                mb.Box(V(0f, -0.006f - extra, 0.002f), V(0.031f, 0.011f, 0.050f), 0.003f); // base plate
            });

            // Casings leave to the right, upward and slightly back.
            p.eject = Anchor("Eject", root, V(0.020f, 0.090f, 0.090f), Quaternion.LookRotation(V(1f, 0.8f, -0.2f)));
            // The right hand rests at the grip, pitched 12° like the grip; Build saves this pose
            // as the rest pose.
            p.rightHand = Anchor("RightHand", root, V(0f, -0.008f, -0.002f), Quaternion.Euler(12f, 0f, 0f));
            // A left support hand just beside the right one, since this builder has no fore-end
            // for Underbarrel to use.
            p.leftAnchor = Anchor("LeftRest", root, V(-0.030f, -0.014f, 0.008f), Quaternion.Euler(12f, -4f, 0f));
            p.casing = CasingKind.Pistol;
        }

        /// <summary>
        /// Revolver: fixed frame, barrel and grip go into the body; hammer, crane, cylinder and
        /// ejector are nested pieces, so the crane carries the cylinder, which carries the ejector,
        /// which carries the six chambered rounds. A speedloader is built as the left-hand reload
        /// item, with a seat anchor computed so it lines up with the chambers.
        /// </summary>
        static void BuildRevolver(Kit k)
        {
            var p = k.p;
            var b = k.body;
            var root = p.root;
            // Barrel length with its barrel attachment: 0.25 by default, 0.30 for "long", 0.17 for
            // "short" or "sawn".
            float barrelEnd = 0.25f + BarrelDelta(k, 0.05f, 0.08f);

            // Wooden grip.
            b.Sub = 3;
            b.Taper(V(0f, -0.064f, -0.026f), new Vector2(0.032f, 0.040f),
                    V(0f, 0.018f, -0.004f), new Vector2(0.033f, 0.047f), Quaternion.identity);
            // A flattened sphere rounds off the bottom of the grip.
            b.Sphere(V(0f, -0.064f, -0.026f), V(0.016f, 0.007f, 0.020f), Quaternion.identity, 12, 6);
            b.Sub = 2;
            for (int i = 0; i < 4; i++) // checkering
                b.Box(V(0.0168f, -0.045f + i * 0.016f, -0.016f + i * 0.004f), V(0.0015f, 0.003f, 0.028f),
                      Quaternion.Euler(14f, 0f, 0f), 0f);
            // Matching discs on both grip panels at the same height and depth.
            b.Cylinder(V(0.0166f, -0.018f, -0.012f), V(0.0172f, -0.018f, -0.012f), 0.004f, 0.004f, 10, true);
            b.Cylinder(V(-0.0172f, -0.018f, -0.012f), V(-0.0166f, -0.018f, -0.012f), 0.004f, 0.004f, 10, true);

            // Frame around the cylinder window.
            b.Sub = 0;
            // These steel boxes surround the space the cylinder occupies, so the cylinder piece
            // fills a visible window in the frame.
            b.Box(V(0f, 0.036f, -0.009f), V(0.028f, 0.048f, 0.030f), 0.004f);
            b.Box(V(0f, 0.087f, 0.032f), V(0.024f, 0.012f, 0.080f), 0.003f);
            b.Box(V(0f, 0.022f, 0.040f), V(0.024f, 0.016f, 0.066f), 0.003f);
            b.Box(V(0f, 0.060f, 0.074f), V(0.026f, 0.060f, 0.014f), 0.003f);
            b.Box(V(0f, 0.072f, -0.013f), V(0.026f, 0.026f, 0.020f), 0.004f);
            // Sub 2 covers the release, guard and trigger; the trigger leans back 15°.
            b.Sub = 2; // cylinder release, trigger guard, trigger
            b.Box(V(-0.0155f, 0.052f, -0.008f), V(0.004f, 0.008f, 0.014f), 0.0015f);
            b.Box(V(0f, -0.012f, 0.020f), V(0.010f, 0.005f, 0.050f), 0f);
            b.Box(V(0f, 0.002f, 0.045f), V(0.010f, 0.028f, 0.005f), 0f);
            b.Box(V(0f, 0.004f, 0.014f), V(0.005f, 0.022f, 0.006f), Quaternion.Euler(-15f, 0f, 0f), 0f);

            // Barrel, rib and ejector shroud.
            b.Sub = 0;
            // The barrel runs from the frame front at 0.070 to barrelEnd; the rib above it is
            // centred between the same two ends and takes their difference as its length.
            b.Cylinder(V(0f, 0.072f, 0.070f), V(0f, 0.072f, barrelEnd), 0.0105f, 0.0105f, 16, true);
            b.Box(V(0f, 0.083f, (0.070f + barrelEnd) * 0.5f), V(0.014f, 0.006f, barrelEnd - 0.070f), 0.0015f);
            // The shroud under the barrel spans about 0.085 to barrelEnd − 0.008: for the 0.25
            // barrel its centre is 0.1635 and its length 0.157.
            b.Box(V(0f, 0.052f, (0.085f + barrelEnd) * 0.5f - 0.004f), V(0.016f, 0.024f, barrelEnd - 0.093f), 0.004f);
            b.Sub = 2;
            // Six vents spaced (barrelEnd − 0.12)/6 apart from 0.095; at 0.25 that is about 21.7
            // mm.
            for (int i = 0; i < 6; i++) // rib vents
                b.Box(V(0f, 0.0862f, 0.095f + i * (barrelEnd - 0.12f) / 6f), V(0.0145f, 0.0012f, 0.006f), 0f);
            b.Box(V(0f, 0.0905f, barrelEnd - 0.012f), V(0.004f, 0.012f, 0.014f), 0f); // front sight
            b.Box(V(-0.0048f, 0.0955f, -0.004f), V(0.004f, 0.007f, 0.008f), 0f);      // rear notch
            b.Box(V(0.0048f, 0.0955f, -0.004f), V(0.004f, 0.007f, 0.008f), 0f);
            // The sight point is the top of the rear notch, 1 mm above the notch boxes' centre.
            p.sight = Anchor("Sight", root, V(0f, 0.0965f, -0.004f));

            // A revolver falls back to no device, so with nothing fitted the returned point equals
            // the barrel end.
            var muzzleAt = MuzzleDevice(k, root, V(0f, 0.072f, barrelEnd), 0.0105f, "none");
            p.muzzle = Anchor("Muzzle", root, muzzleAt + V(0f, 0f, 0.004f));

            // Like the pistol, the laser is built inline, and it is placed relative to barrelEnd,
            // so it follows barrel length.
            if (k[AttachmentSlot.Underbarrel] == "laser")
            {
                Piece("Laser", root, lb =>
                {
                    lb.Sub = 2;
                    lb.Box(V(0f, 0.032f, barrelEnd - 0.050f), V(0.022f, 0.020f, 0.045f), 0.004f);
                    lb.Sub = 0;
                    lb.Cylinder(V(0.004f, 0.030f, barrelEnd - 0.027f), V(0.004f, 0.030f, barrelEnd - 0.023f), 0.0036f, 0.0036f, 10, true);
                });
                p.laser = Anchor("LaserEmitter", root, V(0.004f, 0.030f, barrelEnd - 0.021f));
            }

            // The hammer is a piece at the rear of the frame; hammerCocked is the rotation used to
            // cock it, 42° back about X.
            p.hammer = Piece("Hammer", root, V(0f, 0.070f, -0.020f), Quaternion.identity, hb =>
            {
                hb.Sub = 0;
                hb.Box(V(0f, 0.008f, -0.004f), V(0.008f, 0.020f, 0.010f), 0.0015f);
                hb.Sub = 2; // spur with grip lines
                hb.Box(V(0f, 0.019f, -0.014f), V(0.010f, 0.006f, 0.016f), 0.002f);
                for (int i = 0; i < 3; i++)
                    hb.Box(V(0f, 0.0222f, -0.020f + i * 0.005f), V(0.0105f, 0.001f, 0.0015f), 0f);
            });
            p.hammerCocked = V(-42f, 0f, 0f);

            // The crane pivots on an axis along Z, to the left of and below the bore; craneOpen
            // swings it 80° about Z, carrying everything parented to it out of the frame.
            p.crane = Piece("Crane", root, V(-0.007f, 0.034f, 0.040f), Quaternion.identity, cb =>
            {
                cb.Sub = 0;
                cb.Cylinder(V(0f, 0f, -0.026f), V(0f, 0f, 0.030f), 0.0042f, 0.0042f, 10, true);
                cb.Box(V(0.0035f, 0.012f, 0.033f), V(0.009f, 0.026f, 0.006f), 0.0015f);
            });
            p.craneOpen = V(0f, 0f, 80f);

            // Cylinder centre relative to the crane: with the crane at (−0.007, 0.034), this puts
            // the cylinder axis at x 0, y ≈ 0.0585 in root.
            var cylPos = V(0.007f, 0.024499997f, 0f);
            // Parented to the crane so it swings out with it, and free to spin about its own Z.
            p.cylinder = Piece("Cylinder", p.crane, cylPos, Quaternion.identity, cyl =>
            {
                cyl.Sub = 0;
                cyl.Cylinder(V(0f, 0f, -0.030f), V(0f, 0f, 0.030f), 0.0215f, 0.0215f, 30, true);
                cyl.Sub = 2;
                for (int i = 0; i < 6; i++)
                {
                    // Flutes at 120° + i·60° and chamber mouths at 90° + i·60°, so each flute lies
                    // 30° from its neighbouring chambers, between two of them.
                    float flute = (i * 60f + 120f) * Mathf.Deg2Rad;
                    cyl.Box(V(Mathf.Cos(flute) * 0.0208f, Mathf.Sin(flute) * 0.0208f, 0.006f), V(0.0042f, 0.0042f, 0.032f),
                            Quaternion.Euler(0f, 0f, flute * Mathf.Rad2Deg), 0f);
                    float bore = (i * 60f + 90f) * Mathf.Deg2Rad;
                    // Thin discs flush with the rear face (0.0298–0.0305) mark the six chamber
                    // mouths at radius 13.5 mm.
                    cyl.Cylinder(V(Mathf.Cos(bore) * 0.0135f, Mathf.Sin(bore) * 0.0135f, 0.0298f),
                                 V(Mathf.Cos(bore) * 0.0135f, Mathf.Sin(bore) * 0.0135f, 0.0305f), 0.0056f, 0.0056f, 10, true);
                }
            });

            // The ejector shares the cylinder's origin and is its child, so it turns with the
            // cylinder; ejectorTravel shifts it 24 mm back, and the rounds parented to it go with
            // it.
            p.ejector = Piece("Ejector", p.cylinder, Vector3.zero, Quaternion.identity, eb =>
            {
                eb.Sub = 0; // rod
                // The rod runs from the cylinder front to 0.098 with its head beyond; the star
                // disc sits on the rear face.
                eb.Cylinder(V(0f, 0f, 0.030f), V(0f, 0f, 0.098f), 0.0036f, 0.0036f, 10, true);
                eb.Sub = 2; // head and star
                eb.Cylinder(V(0f, 0f, 0.098f), V(0f, 0f, 0.108f), 0.0046f, 0.0046f, 10, true);
                eb.Cylinder(V(0f, 0f, -0.0305f), V(0f, 0f, -0.0296f), 0.0105f, 0.0105f, 12, true);
            });
            p.ejectorTravel = V(0f, 0f, -0.024f);

            // Six chambered rounds, parented to the ejector at the same radius and angles as the
            // chamber mouths. Euler(90, 0, 0) turns the casing mesh's +Y axis to +Z, so each round
            // points toward the muzzle with its base at the rear face.
            p.chambers = new GameObject[6];
            for (int i = 0; i < 6; i++)
            {
                float a = (i * 60f + 90f) * Mathf.Deg2Rad;
                p.chambers[i] = Round("Chamber" + i, p.ejector, CasingKind.Revolver,
                                      V(Mathf.Cos(a) * 0.0135f, Mathf.Sin(a) * 0.0135f, -0.0296f), Quaternion.Euler(90f, 0f, 0f));
            }

            // Speedloader, carried by the left hand.
            var loader = new GameObject("Speedloader");
            // The loader is placed under root at its in-hand pose; Build later reparents it under
            // the left hand keeping these local values.
            loader.transform.SetParent(root, false);
            loader.transform.localPosition = LoaderInHand;
            loader.transform.localRotation = LoaderInHandRot;
            // A separate four-sub builder, so the loader is its own mesh and not part of the body.
            var lm = new MeshBuilder(4);
            lm.Sub = 2;
            lm.Cylinder(V(0f, 0f, -0.007f), V(0f, 0f, 0f), 0.0205f, 0.0205f, 20, true);
            lm.Sub = 0; // knob
            lm.Cylinder(V(0f, 0f, -0.021f), V(0f, 0f, -0.007f), 0.0085f, 0.0095f, 14, true);
            lm.Sub = 2;
            // Eight grain ribs at 45° steps around the knob, 9.2 mm out from its axis.
            for (int i = 0; i < 8; i++) // knob grain
            {
                float a = i * Mathf.PI / 4f;
                lm.Box(V(Mathf.Cos(a) * 0.0092f, Mathf.Sin(a) * 0.0092f, -0.014f), V(0.0018f, 0.0018f, 0.012f), 0f);
            }
            // The loader's body mesh is kept as heldMesh; its rounds are separate objects.
            var loaderBody = lm.Build("SpeedloaderBody", loader.transform, Mats);
            p.heldMesh = loaderBody.GetComponent<MeshFilter>().sharedMesh;
            // Six loaded rounds in loader space at the chamber radius and angles, pointing along
            // loader +Z, which LoaderInHandRot turns to root +Y.
            p.heldRounds = new GameObject[6];
            for (int i = 0; i < 6; i++)
            {
                float a = (i * 60f + 90f) * Mathf.Deg2Rad;
                p.heldRounds[i] = Round("Loaded" + i, loader.transform, CasingKind.Revolver,
                                        V(Mathf.Cos(a) * 0.0135f, Mathf.Sin(a) * 0.0135f, 0.0012f), Quaternion.Euler(90f, 0f, 0f));
            }
            // The loader becomes the left hand's reload item and is hidden by Build.
            p.shellInHand = loader;

            // Where the loader sits when its rounds line up with the chambers.
            var rear = Anchor("CylinderRear", p.crane, cylPos + V(0f, 0f, -0.0305f), Quaternion.identity);
            // The seat is the pose a hand transform must take under CylinderRear so that the
            // loader, held at LoaderInHand with LoaderInHandRot, lands on the cylinder: the
            // rotation undoes LoaderInHandRot and the next line's position cancels the rotated
            // offset. Loader position = seat.pos + seat.rot·LoaderInHand = 0, and its rotation =
            // seat.rot·LoaderInHandRot = identity, so the loaded rounds meet the chamber mouths at
            // the same radius and angles.
            var seat = Anchor("LoaderSeat", rear, Vector3.zero, Quaternion.Inverse(LoaderInHandRot));
            seat.localPosition = -(seat.localRotation * LoaderInHand);
            p.loaderSeat = seat;

            // Both grab points are on the crane, so they swing out with it.
            p.craneGrab = Anchor("CraneGrab", p.crane, V(-0.006f, -0.008f, 0f), Cup(-55f));
            p.ejectorGrab = Anchor("EjectorGrab", p.crane, cylPos + V(-0.018f, -0.030f, 0.130f), Quaternion.Euler(-80f, 0f, 20f));
            // No detachable magazine. The loading point and the casing ejection point are both the
            // rear face of the cylinder, which moves with the crane.
            p.mag = null;
            p.magWell = rear;
            p.eject = rear;
            // Right hand on the grip, pitched 14° like the grip checkering.
            p.rightHand = Anchor("RightHand", root, V(0f, -0.012f, -0.008f), Quaternion.Euler(14f, 0f, 0f));
            p.leftAnchor = Anchor("LeftRest", root, V(-0.030f, -0.018f, 0.002f), Quaternion.Euler(14f, -4f, 0f));
            // Ejected casings use the revolver case.
            p.casing = CasingKind.Revolver;
        }

        /// <summary>Barrel length change for the barrel attachment.</summary>
        static float BarrelDelta(Kit k, float longer, float shorter)
        {
            // Maps the barrel slot to a length change: "long" adds longer, "short" and "sawn" both
            // subtract shorter, and any other value, including a weapon's default, gives 0.
            switch (k[AttachmentSlot.Barrel])
            {
                case "long":  return longer;
                case "short": return -shorter;
                case "sawn":  return -shorter;
                default:      return 0f;
            }
        }

        // ═══════════════════════════════ Rifles ═══════════════════════════════

        static void BuildCarbine(Kit k, bool dmr)
        {
            // Carbine receiver with a flat top rail: dmr switches to a longer eight-sided guard, a
            // brake, a wider magwell, a folded bipod, a cheek rest and the marksman magazine. The
            // bolt and charging handle are separate pieces; the left rest comes from Underbarrel.
            var p = k.p;
            var b = k.body;
            var root = p.root;
            // End of the handguard along Z; barrel, front sight, rail and bipod positions are
            // derived from it.
            float guardEnd = dmr ? 0.53f : 0.42f;

            // Lower, upper and magwell.
            b.Sub = 0;
            b.Box(V(0f, 0.064f, 0.060f), V(0.046f, 0.050f, 0.220f), 0.004f);
            b.Box(V(0f, 0.104f, 0.075f), V(0.044f, 0.034f, 0.280f), 0.004f);
            // The magwell is wider and longer for the DMR.
            b.Box(V(0f, 0.034f, 0.118f), dmr ? V(0.054f, 0.030f, 0.088f) : V(0.050f, 0.030f, 0.075f), 0.004f);
            b.Sub = 2;
            // The ejection port is on the +X face, where the bolt piece and Eject anchor also sit.
            b.Box(V(0.0225f, 0.100f, 0.085f), V(0.003f, 0.017f, 0.050f), 0f); // ejection port
            b.Box(V(0.026f, 0.077f, 0.085f), V(0.003f, 0.016f, 0.050f), Quaternion.Euler(0f, 0f, -38f), 0f);
            b.Box(V(0.026f, 0.108f, 0.012f), V(0.012f, 0.012f, 0.020f), 0.002f);
            b.Box(V(-0.0245f, 0.072f, 0.092f), V(0.004f, 0.014f, 0.022f), 0.0015f);
            b.Box(V(-0.0245f, 0.066f, 0.022f), V(0.004f, 0.006f, 0.024f), Quaternion.Euler(-30f, 0f, 0f), 0.001f);
            b.Box(V(0.0255f, 0.057f, 0.092f), V(0.004f, 0.011f, 0.011f), 0.001f);
            b.Box(V(-0.023f, 0.104f, -0.050f), V(0.003f, 0.012f, 0.014f), 0f);
            // Trigger guard and trigger, centred at y 0.04, z 0.045; the roller build uses the
            // same values.
            TriggerGroup(b, 0.04f, 0.045f);
            PistolGrip(b, 1);
            // Rail along the top, ending 12 mm short of the guard end. From −0.06 to 0.408 on the
            // carbine that is 0.468 long, giving 24 cross-ribs; the DMR's 0.578 gives 30.
            Rail(b, 0.1345f, -0.06f, guardEnd - 0.012f);

            if (!dmr)
            {
                b.Sub = 1; // handguard with vents
                // Centred between 0.19 and guardEnd with their difference as length: 0.305 and
                // 0.23 on the carbine.
                b.Box(V(0f, 0.097f, (0.19f + guardEnd) * 0.5f), V(0.056f, 0.060f, guardEnd - 0.19f), 0.011f);
                b.Sub = 2;
                // Five vent pairs, 36 mm apart, from z 0.225 to 0.369.
                for (int i = 0; i < 5; i++)
                {
                    float vz = 0.225f + i * 0.036f;
                    b.Box(V(0.0285f, 0.097f, vz), V(0.003f, 0.020f, 0.024f), 0f);
                    b.Box(V(-0.0285f, 0.097f, vz), V(0.003f, 0.020f, 0.024f), 0f);
                }
                b.Sub = 0;
                b.Cylinder(V(0f, 0.098f, 0.190f), V(0f, 0.098f, 0.200f), 0.031f, 0.031f, 16, true);
            }
            else
            {
                b.Sub = 1; // octagonal free-float guard with slots
                // Eight-sided guard from 0.200 to guardEnd with radius 34 mm.
                b.Prism(V(0f, 0.098f, 0.200f), V(0f, 0.098f, guardEnd), 0.034f, 8);
                b.Sub = 0;
                b.Cylinder(V(0f, 0.098f, 0.190f), V(0f, 0.098f, 0.205f), 0.030f, 0.030f, 16, true);
                // Six slot groups 45 mm apart from z 0.25, each with slots on the left, right and
                // underside.
                for (int i = 0; i < 6; i++)
                {
                    float sz = 0.25f + i * 0.045f;
                    b.Sub = 2;
                    b.Box(V(0.0318f, 0.098f, sz), V(0.003f, 0.007f, 0.026f), 0f);
                    b.Box(V(-0.0318f, 0.098f, sz), V(0.003f, 0.007f, 0.026f), 0f);
                    b.Box(V(0f, 0.066199996f, sz), V(0.007f, 0.003f, 0.026f), 0f);
                }
            }

            // Barrel end = guard end + exposed length + barrel attachment. Carbine default: 0.42 +
            // 0.115 = 0.535, "long" 0.61, "short" 0.475. DMR default: 0.53 + 0.17 = 0.70.
            float barrelEnd = guardEnd + (dmr ? 0.17f : 0.115f) + BarrelDelta(k, 0.075f, dmr ? 0.08f : 0.06f);
            b.Sub = 2;
            // It starts 1 cm inside the guard so no gap shows; the DMR barrel tapers from 11.5 to
            // 10.5 mm.
            b.Cylinder(V(0f, 0.098f, guardEnd - 0.01f), V(0f, 0.098f, barrelEnd),
                       dmr ? 0.0115f : 0.0095f, dmr ? 0.0105f : 0.0095f, 14, true);
            if (!dmr)
            {
                b.Sub = 0; // gas block
                // Gas block 22 mm beyond the carbine's guard end.
                b.Box(V(0f, 0.103f, guardEnd + 0.022f), V(0.022f, 0.024f, 0.022f), 0.003f);
                b.Sub = 2;
                b.Box(V(0f, 0.100f, guardEnd + 0.034f), V(0.012f, 0.006f, 0.006f), 0f);
            }
            // The last argument is the fallback device used when the muzzle slot reads null or
            // "nomuzzle": a brake on the DMR, a birdcage on the carbine. The radius passed matches
            // the barrel's end radius.
            var muzzleAt = MuzzleDevice(k, root, V(0f, 0.098f, barrelEnd), dmr ? 0.0105f : 0.0095f, dmr ? "brake" : "birdcage");
            p.muzzle = Anchor("Muzzle", root, muzzleAt + V(0f, 0f, 0.004f));

            string optic = k[AttachmentSlot.Optic];
            // Both sight bases sit on the rail: the rear at z −0.04 and the front 24 mm inside the
            // guard end.
            float rearZ = -0.04f;
            float frontZ = guardEnd - 0.024f;
            b.Sub = 2;
            // Iron sights: a rear aperture and a front post built into the body, with the sight
            // point at the aperture centre.
            if (optic == "iron")
            {
                float apertureY = 0.15799999f;
                // Rear aperture.
                b.Box(V(0f, 0.13949999f, rearZ), V(0.024f, 0.010f, 0.022f), 0.002f);
                b.Box(V(-0.0095f, 0.1505f, rearZ), V(0.004f, 0.026f, 0.010f), 0.001f);
                b.Box(V(0.0095f, 0.1505f, rearZ), V(0.004f, 0.026f, 0.010f), 0.001f);
                b.Box(V(0f, 0.147f, rearZ), V(0.015f, 0.009f, 0.004f), 0f);
                // A ring 4 mm thick along Z, outer radius 7.6 mm and hole 3.8 mm, centred on the
                // sight line.
                b.Tube(V(0f, apertureY, rearZ - 0.002f), V(0f, apertureY, rearZ + 0.002f), 0.0076f, 0.0038f, 20);
                // Front post.
                b.Box(V(0f, 0.13949999f, frontZ), V(0.024f, 0.010f, 0.020f), 0.002f);
                b.Box(V(-0.0105f, 0.15349999f, frontZ), V(0.004f, 0.030f, 0.010f), 0.001f);
                b.Box(V(0.0105f, 0.15349999f, frontZ), V(0.004f, 0.030f, 0.010f), 0.001f);
                b.Box(V(0f, 0.146f, frontZ), V(0.017f, 0.004f, 0.006f), 0f);
                // The post tip reaches apertureY, so the rear aperture centre and the post tip
                // share one height.
                b.Box(V(0f, apertureY - 0.007f, frontZ), V(0.0026f, 0.014f, 0.0026f), 0f);
                p.sight = Anchor("Sight", root, V(0f, apertureY, rearZ));
            }
            else
            {
                // With any other optic the irons are drawn folded flat at the same two positions.
                foreach (float mz in new[] { rearZ, frontZ }) // folded irons
                {
                    b.Box(V(0f, 0.13949999f, mz), V(0.024f, 0.010f, 0.024f), 0.002f);
                    b.Box(V(0f, 0.146f, mz + 0.004f), V(0.017f, 0.0035f, 0.026f), 0.001f);
                }
                // The optic sits on the rail top at 0.1345; Optic returns its eye point, or a bare
                // point 20 mm above the rail for an id it has no case for.
                p.sight = Anchor("Sight", root, Optic(optic, root, 0.1345f, dmr ? 0.07f : 0.075f));
            }

            string stock = k[AttachmentSlot.Stock];
            // Every stock except "heavy" hangs on a buffer tube; the heavy stock is a solid shape
            // that takes its place.
            if (stock != "heavy")
            {
                b.Sub = 0; // buffer tube
                b.Cylinder(V(0f, 0.100f, -0.065f), V(0f, 0.100f, -0.300f), 0.016f, 0.016f, 14, true);
                b.Sub = 2;
                b.Cylinder(V(0f, 0.100f, -0.068f), V(0f, 0.100f, -0.078f), 0.0195f, 0.0195f, 14, true);
                b.Box(V(0f, 0.081f, -0.072f), V(0.026f, 0.010f, 0.012f), 0.002f);
            }
            switch (stock)
            {
                case "heavy":
                    b.Sub = 1;
                    // Eight corners: lower four then upper four, each front pair then rear pair,
                    // forming a solid stock from the receiver back to z −0.350.
                    b.Hexa(new[]
                    {
                        V(-0.021f, 0.050f, -0.065f), V(0.021f, 0.050f, -0.065f),
                        V(0.022f, -0.005f, -0.350f), V(-0.022f, -0.005f, -0.350f),
                        V(-0.021f, 0.122f, -0.065f), V(0.021f, 0.122f, -0.065f),
                        V(0.022f, 0.135f, -0.350f), V(-0.022f, 0.135f, -0.350f),
                    });
                    b.Box(V(0f, 0.147f, -0.25f), V(0.022f, 0.020f, 0.140f), 0.006f); // cheek rest
                    b.Sub = 0;
                    b.Box(V(0f, 0.065f, -0.355f), V(0.046f, 0.142f, 0.012f), 0.003f);
                    b.Sub = 2;
                    b.Box(V(0f, 0.065f, -0.357f), V(0.004f, 0.110f, 0.012f), 0f);
                    break;
                // Skeleton stock: a top strut, an angled lower strut and a butt plate.
                case "skeleton":
                    b.Sub = 2;
                    b.Box(V(0f, 0.122f, -0.200f), V(0.012f, 0.008f, 0.200f), 0.002f);
                    b.Box(V(0f, 0.058f, -0.235f), V(0.012f, 0.008f, 0.170f), Quaternion.Euler(-14f, 0f, 0f), 0.002f);
                    b.Sub = 1;
                    b.Box(V(0f, 0.075f, -0.305f), V(0.030f, 0.105f, 0.012f), 0.004f);
                    break;
                // The default stock covers any value other than "heavy" and "skeleton".
                default:
                    b.Sub = 1;
                    b.Hexa(new[]
                    {
                        V(-0.020f, 0.030f, -0.330f), V(0.020f, 0.030f, -0.330f),
                        V(0.020f, 0.080f, -0.170f), V(-0.020f, 0.080f, -0.170f),
                        V(-0.020f, 0.130f, -0.330f), V(0.020f, 0.130f, -0.330f),
                        V(0.020f, 0.122f, -0.170f), V(-0.020f, 0.122f, -0.170f),
                    });
                    // Only the DMR's default stock gets a cheek rest.
                    if (dmr) b.Box(V(0f, 0.142f, -0.25f), V(0.024f, 0.018f, 0.130f), 0.006f);
                    b.Sub = 2;
                    b.Box(V(0f, 0.080f, -0.337f), V(0.042f, 0.104f, 0.012f), 0.003f);
                    b.Box(V(0f, 0.084f, -0.200f), V(0.008f, 0.006f, 0.030f), 0f);
                    break;
            }

            // The folded bipod is drawn only when the underbarrel is not a laser, since the laser
            // occupies the same spot under the fore-end.
            if (dmr && k[AttachmentSlot.Underbarrel] != "laser")
            {
                b.Sub = 2; // folded bipod
                b.Box(V(0f, 0.058f, guardEnd - 0.03f), V(0.028f, 0.012f, 0.030f), 0.003f);
                b.Cylinder(V(0.011f, 0.052999996f, guardEnd - 0.04f), V(0.011f, 0.054999996f, guardEnd - 0.19f), 0.0045f, 0.004f, 8, true);
                b.Cylinder(V(-0.011f, 0.052999996f, guardEnd - 0.04f), V(-0.011f, 0.054999996f, guardEnd - 0.19f), 0.0045f, 0.004f, 8, true);
            }
            // Places the grip, laser or bare cup under the fore-end and sets leftAnchor; the DMR's
            // accessory sits further forward (0.39 against 0.32).
            Underbarrel(k, root, dmr ? 0.063999996f : 0.067f, dmr ? 0.39f : 0.32f, dmr ? 0.098f : 0.097f, -28f);

            // A small plate in the ejection port on the +X side; it travels 34 mm back when the
            // action cycles.
            p.bolt = Piece("Bolt", root, V(0.021f, 0.100f, 0.085f), Quaternion.identity, bb =>
            {
                bb.Sub = 0;
                bb.Box(Vector3.zero, V(0.004f, 0.012f, 0.034f), 0.001f);
                bb.Sub = 2;
                bb.Box(V(0.002f, 0f, -0.012f), V(0.003f, 0.004f, 0.004f), 0f);
            });
            p.boltTravel = V(0f, 0f, -0.034f);

            // The magazine choice picks the shape; both variants use a well at y 0.040, z 0.118.
            string mag = k[AttachmentSlot.Magazine];
            if (!dmr) CarbineMag(k, mag);
            else MarksmanMag(k, mag);

            // The charging handle sits behind the rail at the top rear. chargeLift points at this
            // same transform, so any lift rotation applies to the handle itself; this builder sets
            // no liftEuler.
            p.charge = Piece("ChargingHandle", root, V(0f, 0.114f, -0.072f), Quaternion.identity, cb =>
            {
                cb.Sub = 2;
                cb.Box(Vector3.zero, V(0.050f, 0.008f, 0.014f), 0.002f);
                cb.Box(V(0f, 0f, 0.030f), V(0.012f, 0.006f, 0.050f), 0.0015f);
                cb.Box(V(-0.022f, 0.002f, -0.002f), V(0.008f, 0.010f, 0.016f), 0.002f); // latch
            });
            p.chargeLift = p.charge;
            // Pulled 70 mm straight back.
            p.chargeTravel = V(0f, 0f, -0.07f);
            // Grab point on the handle, so it moves with it; OverTop lays the hand over the
            // receiver.
            p.chargeGrab = Anchor("ChargeGrab", p.charge, V(-0.006f, 0.011f, 0.004f), OverTop);
            // Ejection from the port on the +X side, up and back.
            p.eject = Anchor("Eject", root, V(0.030f, 0.102f, 0.085f), Quaternion.LookRotation(V(1f, 0.5f, -0.25f)));
            p.rightHand = Anchor("RightHand", root, V(0f, -0.005f, -0.003f), Quaternion.Euler(16f, 0f, 0f));
            p.casing = CasingKind.Rifle;
        }

        /// <summary>
        /// Carbine magazine: the shape follows the magazine id, all sharing one well pose; "fast"
        /// is drawn as the standard shape with a pull loop.
        /// </summary>
        static void CarbineMag(Kit k, string mag)
        {
            var grab = V(0f, -0.072f, 0.008f);
            // The drum's grab point is higher than the stick magazines' (−0.050 against −0.072).
            MagPivot(k, V(0f, 0.040f, 0.118f), Quaternion.identity, mag == "drum" ? V(0f, -0.050f, 0.004f) : grab,
                     Quaternion.Euler(8f, 0f, 0f), mb =>
            {
                mb.Sub = 1;
                switch (mag)
                {
                    // Drum: a short feed tower with two large cylinders on either side of the
                    // centre.
                    case "drum":
                        mb.Box(V(0f, -0.035f, 0.002f), V(0.025f, 0.070f, 0.062f), 0.003f);
                        mb.Sub = 2;
                        mb.Cylinder(V(-0.055f, -0.100f, 0.010f), V(-0.013f, -0.100f, 0.010f), 0.050f, 0.050f, 22, true);
                        mb.Cylinder(V(0.013f, -0.100f, 0.010f), V(0.055f, -0.100f, 0.010f), 0.050f, 0.050f, 22, true);
                        mb.Sub = 1;
                        mb.Box(V(0f, -0.100f, 0.010f), V(0.028f, 0.070f, 0.060f), 0.004f);
                        mb.Cylinder(V(-0.058f, -0.100f, 0.010f), V(-0.062f, -0.100f, 0.010f), 0.030f, 0.030f, 16, true);
                        mb.Cylinder(V(0.058f, -0.100f, 0.010f), V(0.062f, -0.100f, 0.010f), 0.030f, 0.030f, 16, true);
                        break;
                    // Extended: three stacked segments pitched 6°, 16° and 26°, with the base
                    // plate at 28°, so the magazine curves.
                    case "ext":
                        mb.Box(V(0f, -0.045f, 0.002f), V(0.025f, 0.095f, 0.062f), Quaternion.Euler(6f, 0f, 0f), 0.003f);
                        mb.Box(V(0f, -0.125f, 0.017f), V(0.025f, 0.075f, 0.060f), Quaternion.Euler(16f, 0f, 0f), 0.003f);
                        mb.Box(V(0f, -0.188f, 0.040f), V(0.025f, 0.060f, 0.058f), Quaternion.Euler(26f, 0f, 0f), 0.003f);
                        mb.Sub = 2;
                        mb.Box(V(0f, -0.222f, 0.058f), V(0.030f, 0.012f, 0.066f), Quaternion.Euler(28f, 0f, 0f), 0.003f);
                        // Five side ribs following the segments, each step 5° steeper.
                        for (int i = 0; i < 5; i++)
                            mb.Box(V(0.0128f, -0.03f - i * 0.035f, 0.004f + i * 0.007f), V(0.002f, 0.012f, 0.040f),
                                   Quaternion.Euler(6f + i * 5f, 0f, 0f), 0f);
                        break;
                    // Light: one short segment and a base plate.
                    case "light":
                        mb.Box(V(0f, -0.045f, 0.004f), V(0.025f, 0.090f, 0.062f), Quaternion.Euler(5f, 0f, 0f), 0.003f);
                        mb.Sub = 2;
                        mb.Box(V(0f, -0.093f, 0.008f), V(0.030f, 0.012f, 0.068f), Quaternion.Euler(6f, 0f, 0f), 0.003f);
                        for (int i = 0; i < 2; i++)
                            mb.Box(V(0.0128f, -0.03f - i * 0.03f, 0.004f), V(0.002f, 0.012f, 0.040f),
                                   Quaternion.Euler(5f, 0f, 0f), 0f);
                        break;
                    // Standard and any other id, "fast" included: two segments and a base plate at
                    // 18°.
                    default:
                        mb.Box(V(0f, -0.040f, 0.002f), V(0.025f, 0.085f, 0.062f), Quaternion.Euler(6f, 0f, 0f), 0.003f);
                        mb.Box(V(0f, -0.110f, 0.015f), V(0.025f, 0.070f, 0.060f), Quaternion.Euler(16f, 0f, 0f), 0.003f);
                        mb.Sub = 2;
                        mb.Box(V(0f, -0.148f, 0.027f), V(0.030f, 0.012f, 0.068f), Quaternion.Euler(18f, 0f, 0f), 0.003f);
                        for (int i = 0; i < 3; i++)
                            mb.Box(V(0.0128f, -0.03f - i * 0.03f, 0.004f + i * 0.004f), V(0.002f, 0.012f, 0.040f),
                                   Quaternion.Euler(6f + i * 5f, 0f, 0f), 0f);
                        // The pull loop is three thin boxes under the base plate, drawn for "fast"
                        // only.
                        if (mag == "fast") // pull loop
                        {
                            mb.Box(V(0f, -0.166f, 0.030f), V(0.006f, 0.028f, 0.004f), Quaternion.Euler(18f, 0f, 0f), 0f);
                            mb.Box(V(0f, -0.176f, 0.022f), V(0.006f, 0.004f, 0.026f), Quaternion.Euler(18f, 0f, 0f), 0f);
                            mb.Box(V(0f, -0.168f, 0.008f), V(0.006f, 0.024f, 0.004f), Quaternion.Euler(18f, 0f, 0f), 0f);
                        }
                        break;
                }
            });
        }

        static void MarksmanMag(Kit k, string mag)
        {
            // Straight box magazine height: 130 mm for "ext", 85 mm otherwise.
            float h = mag == "ext" ? 0.13f : 0.085f;
            // Grab point 55% of the way down: y −0.04675 for the standard magazine.
            MagPivot(k, V(0f, 0.040f, 0.118f), Quaternion.identity, V(0f, -h * 0.55f, 0.006f),
                     Quaternion.Euler(4f, 0f, 0f), mb =>
            {
                mb.Sub = 1;
                // The body hangs from the well down to −h; the base plate's centre sits 4 mm below
                // that.
                mb.Box(V(0f, -h * 0.5f, 0.004f), V(0.030f, h, 0.074f), Quaternion.Euler(3f, 0f, 0f), 0.003f);
                mb.Sub = 2;
                mb.Box(V(0f, -h - 0.004f, 0.007f), V(0.034f, 0.010f, 0.080f), Quaternion.Euler(3f, 0f, 0f), 0.003f);
                // Two side ribs, or four on the extended magazine, 30 mm apart.
                int ribs = mag == "ext" ? 4 : 2;
                for (int i = 0; i < ribs; i++)
                    mb.Box(V(0.0152f, -0.025f - i * 0.03f, 0.005f), V(0.002f, 0.014f, 0.048f), Quaternion.Euler(3f, 0f, 0f), 0f);
                // The pull loop hangs 20–30 mm under the base plate.
                if (mag == "fast")
                {
                    mb.Box(V(0f, -h - 0.02f, 0.030f), V(0.006f, 0.024f, 0.004f), 0f);
                    mb.Box(V(0f, -h - 0.03f, 0.008f), V(0.006f, 0.004f, 0.046f), 0f);
                    mb.Box(V(0f, -h - 0.02f, -0.015f), V(0.006f, 0.024f, 0.004f), 0f);
                }
            });
        }

        static void BuildRoller(Kit k, bool smg)
        {
            // Receiver with a cocking tube above the barrel, shared by the battle rifle and the
            // SMG. Every dimension comes from the block of values below, chosen by smg; the
            // cocking lever rides the tube.
            var p = k.p;
            var c = k.body;
            var root = p.root;
            float boreY = smg ? 0.082f : 0.093f;
            float recvY = smg ? 0.084f : 0.09f;
            float recvH = smg ? 0.046f : 0.052f;
            float recvW = smg ? 0.038f : 0.042f;
            float recvBack = smg ? -0.065f : -0.075f;
            float recvFront = smg ? 0.185f : 0.235f;
            // Receiver top and bottom from centre and height: battle rifle 0.116 and 0.064, SMG
            // 0.107 and 0.061.
            float recvTop = recvY + recvH * 0.5f;
            float recvBottom = recvY - recvH * 0.5f;
            float tubeY = smg ? 0.109f : 0.124f;
            float tubeR = smg ? 0.0095f : 0.0105f;
            float tubeEnd = smg ? 0.36f : 0.52f;
            // The handguard starts 4 mm inside the receiver front so the two overlap.
            float guardStart = recvFront - 0.004f;
            float guardEnd = smg ? 0.345f : 0.43f;
            // Sight-line height, shared by the front hood ring and the rear aperture: 0.148 on the
            // rifle, 0.131 on the SMG.
            float sightY = tubeY + (smg ? 0.022f : 0.024f);
            // The lever's forward resting point and how far it slides back: rifle 0.33 and 90 mm,
            // SMG 0.27 and 70 mm.
            float leverZ = smg ? 0.27f : 0.33f;
            float leverTravel = smg ? 0.07f : 0.09f;

            // Receiver and cocking tube.
            c.Sub = 0;
            // Receiver box spanning recvBack to recvFront.
            c.Box(V(0f, recvY, (recvBack + recvFront) * 0.5f), V(recvW, recvH, recvFront - recvBack), 0.004f);
            // The tube begins 3 cm inside the receiver front and runs to tubeEnd.
            c.Cylinder(V(0f, tubeY, recvFront - 0.03f), V(0f, tubeY, tubeEnd), tubeR, tubeR, 16, true);
            c.Sub = 2;
            // side takes −1 and +1, mirroring a long groove and a small notch onto both flanks.
            for (int side = -1; side <= 1; side += 2)
            {
                c.Box(V(side * (recvW * 0.5f + 0.001f), recvY + 0.006f, (recvBack + recvFront) * 0.5f + 0.01f),
                      V(0.002f, 0.005f, (recvFront - recvBack) * 0.78f), 0f);
                c.Box(V(side * (recvW * 0.5f + 0.001f), recvY - 0.012f, recvBack + 0.04f), V(0.002f, 0.006f, 0.006f), 0f);
            }
            // Lever slot and its notch.
            c.Box(V(-tubeR - 0.0004f, tubeY, leverZ - leverTravel * 0.5f), V(0.002f, 0.005f, leverTravel + 0.02f), 0f);
            // A notch 4 mm beyond the rear end of the lever's travel: z 0.236 on the rifle.
            c.Box(V(-tubeR - 0.0006f, tubeY + 0.006f, leverZ - leverTravel - 0.004f), V(0.002f, 0.008f, 0.006f), 0f);
            // Ejection port on the +X face at bore height, where the bolt piece sits.
            c.Box(V(recvW * 0.5f + 0.0005f, boreY + 0.003f, 0.125f), V(0.002f, 0.018f, 0.050f), 0f); // ejection port

            // Hooded front sight at the end of the tube.
            float frontSightZ = tubeEnd - 0.014f;
            c.Sub = 0;
            c.Box(V(0f, tubeY + 0.012f, frontSightZ), V(0.012f, 0.012f, 0.022f), 0.002f);
            // Hood ring around the sight line, 16 mm long.
            c.Tube(V(0f, sightY, frontSightZ - 0.008f), V(0f, sightY, frontSightZ + 0.008f), 0.0118f, 0.0092f, 18);
            c.Sub = 2;
            c.Box(V(0f, sightY - 0.0045f, frontSightZ), V(0.0026f, 0.009f, 0.003f), 0f);
            // End cap on the tube at 80% of its radius.
            c.Cylinder(V(0f, tubeY, tubeEnd), V(0f, tubeY, tubeEnd + 0.004f), tubeR * 0.8f, tubeR * 0.8f, 12, true);

            // Drum rear sight.
            float rearSightZ = recvBack + 0.03f;
            // The drum's axle is 4 mm under the sight line.
            float drumY = sightY - 0.004f;
            c.Sub = 0;
            // A base filling the gap from the receiver top to just under the drum: on the rifle
            // from 0.116 to 0.138, 22 mm tall.
            c.Box(V(0f, (recvTop + drumY - 0.006f) * 0.5f, rearSightZ), V(0.030f, drumY - 0.006f - recvTop, 0.030f), 0.002f);
            c.Sub = 2;
            c.Cylinder(V(-0.013f, drumY, rearSightZ), V(0.013f, drumY, rearSightZ), 0.0105f, 0.0105f, 16, true);
            c.Sub = 0;
            // The rear aperture is centred on sightY, so it lines up with the front hood ring.
            c.Tube(V(0f, sightY, rearSightZ - 0.004f), V(0f, sightY, rearSightZ + 0.002f), 0.0066f, 0.0034f, 18);

            // Handguard.
            c.Sub = smg ? 1 : 0;
            // The SMG gets a thicker, rounder polymer guard; the rifle a flatter steel one.
            if (smg)
                c.Box(V(0f, boreY - 0.002f, (guardStart + guardEnd) * 0.5f), V(0.052f, 0.052f, guardEnd - guardStart), 0.016f);
            else
                c.Box(V(0f, boreY - 0.004f, (guardStart + guardEnd) * 0.5f), V(0.052f, 0.042f, guardEnd - guardStart), 0.012f);
            c.Sub = 2;
            int vents = smg ? 4 : 6;
            for (int i = 0; i < vents; i++)
            {
                // Vents are evenly spread from 25 mm past guardStart to 25 mm short of guardEnd;
                // vents is 4 or 6, so the divisor is never zero. Rifle: start 0.231, step ≈
                // 0.0298.
                float vz = guardStart + 0.025f + i * (guardEnd - guardStart - 0.05f) / (vents - 1);
                float vx = smg ? 0.0272f : 0.0292f;
                c.Box(V(vx, boreY - 0.006f, vz), V(0.002f, 0.014f, 0.012f), 0f);
                c.Box(V(-vx, boreY - 0.006f, vz), V(0.002f, 0.014f, 0.012f), 0f);
            }

            // Barrel end with its barrel attachment: rifle 0.6 (0.67 long, 0.53 short), SMG 0.385
            // (0.43 long, 0.36 short).
            float barrelEnd = (smg ? 0.385f : 0.6f) + BarrelDelta(k, smg ? 0.045f : 0.07f, smg ? 0.025f : 0.07f);
            c.Sub = 2;
            c.Cylinder(V(0f, boreY, guardEnd - 0.01f), V(0f, boreY, barrelEnd),
                       smg ? 0.0085f : 0.0095f, smg ? 0.0085f : 0.0095f, 14, true);
            // Fallback device: three lugs on the SMG, a birdcage on the rifle.
            var muzzleAt = MuzzleDevice(k, root, V(0f, boreY, barrelEnd), smg ? 0.0085f : 0.0095f, smg ? "lugs" : "birdcage");
            p.muzzle = Anchor("Muzzle", root, muzzleAt + V(0f, 0f, 0.004f));

            string optic = k[AttachmentSlot.Optic];
            if (optic == "iron")
            {
                // With irons the sight point is 1 mm behind the rear aperture's centre.
                p.sight = Anchor("Sight", root, V(0f, sightY, rearSightZ - 0.001f));
            }
            else
            {
                // Claw mount with its own rail.
                float mountZ = smg ? 0.065f : 0.075f;
                // A claw mount on the receiver carries its own rail; the rail top is 21 mm above
                // the receiver top.
                float railTop = recvTop + 0.021f;
                c.Sub = 0;
                c.Box(V(0f, recvTop + 0.006f, mountZ), V(0.030f, 0.012f, 0.150f), 0.003f);
                c.Box(V(-0.016f, recvTop + 0.004f, mountZ - 0.04f), V(0.006f, 0.010f, 0.014f), 0.002f);
                c.Box(V(-0.016f, recvTop + 0.004f, mountZ + 0.04f), V(0.006f, 0.010f, 0.014f), 0.002f);
                // The mount's rail is 0.14 long, which yields 7 cross-ribs.
                Rail(c, railTop, mountZ - 0.07f, mountZ + 0.07f);
                // The optic sits on that raised rail, centred on the mount.
                p.sight = Anchor("Sight", root, Optic(optic, root, railTop, mountZ));
            }

            // Grip frame.
            c.Sub = 1;
            // Grip frame under the receiver, carrying the trigger group and grip.
            c.Box(V(0f, 0.045f, 0.020f), V(0.036f, 0.034f, 0.100f), 0.005f);
            c.Sub = 2;
            c.Box(V(-0.0185f, 0.054f, -0.004f), V(0.004f, 0.006f, 0.022f), Quaternion.Euler(-25f, 0f, 0f), 0.001f);
            TriggerGroup(c, 0.04f, 0.045f);
            PistolGrip(c, 1);
            c.Sub = 2;
            c.Box(V(0f, recvBottom - 0.006f, (smg ? 0.1f : 0.11f) - 0.044f), V(0.014f, 0.004f, 0.022f), 0.001f);

            string stock = k[AttachmentSlot.Stock];
            // Skeleton: two steel struts from the receiver back to the butt, a butt pad, and a cap
            // closing the receiver's rear.
            if (stock == "skeleton")
            {
                float buttZ = smg ? -0.26f : -0.3f;
                c.Sub = 0; // two struts
                for (int side = -1; side <= 1; side += 2)
                    c.Cylinder(V(side * 0.0185f, recvY + 0.008f, recvBack + 0.02f), V(side * 0.0185f, recvY + 0.008f, buttZ),
                               0.0042f, 0.0042f, 10, true);
                c.Sub = 2;
                c.Box(V(0f, recvY - 0.008f, buttZ - 0.004f), V(0.046f, 0.088f, 0.014f), 0.004f);
                c.Sub = 1;
                c.Box(V(0f, recvY - 0.008f, buttZ - 0.016f), V(0.044f, 0.092f, 0.010f), 0.004f);
                c.Box(V(0f, recvY - 0.002f, recvBack - 0.006f), V(recvW - 0.004f, recvH - 0.006f, 0.012f), 0.003f);
            }
            else
            {
                float buttZ = smg ? -0.33f : -0.37f;
                c.Sub = 1;
                // Solid stock tapering from the receiver's outline at recvBack to 46 mm wide at
                // buttZ.
                c.Hexa(new[]
                {
                    V(-recvW * 0.5f, recvBottom - 0.008f, recvBack), V(recvW * 0.5f, recvBottom - 0.008f, recvBack),
                    V(0.023f, -0.005f, buttZ), V(-0.023f, -0.005f, buttZ),
                    V(-recvW * 0.5f, recvTop - 0.002f, recvBack), V(recvW * 0.5f, recvTop - 0.002f, recvBack),
                    V(0.023f, recvTop + 0.004f, buttZ), V(-0.023f, recvTop + 0.004f, buttZ),
                });
                // The heavy stock adds a cheek rest 10 cm ahead of the butt.
                if (stock == "heavy")
                    c.Box(V(0f, recvTop + 0.014f, buttZ + 0.1f), V(0.024f, 0.020f, 0.140f), 0.006f);
                c.Sub = 2;
                // Butt pad reaching from below the stock to 7 mm above the receiver top; its
                // thickness is 22 mm for "heavy", 12 mm otherwise.
                c.Box(V(0f, (recvTop - 0.005f) * 0.5f, buttZ - 0.006f), V(0.048f, recvTop + 0.012f, stock == "heavy" ? 0.022f : 0.012f), 0.004f);
                c.Box(V(0f, recvBottom - 0.01f, recvBack - 0.05f), V(0.030f, 0.010f, 0.020f), 0.002f);
            }

            // The underbarrel accessory hangs under the guard; its default rest is measured from
            // boreY − 0.004, the guard's centre line.
            Underbarrel(k, root, boreY - (smg ? 0.029f : 0.026f), smg ? 0.285f : 0.345f, boreY - 0.004f, -28f);

            // A small plate in the ejection port. It travels 55% of the lever's travel: about 49.5
            // mm on the rifle, 38.5 mm on the SMG.
            p.bolt = Piece("Bolt", root, V(recvW * 0.5f - 0.002f, boreY + 0.003f, 0.13f), Quaternion.identity, bb =>
            {
                bb.Sub = 0;
                bb.Box(Vector3.zero, V(0.004f, 0.012f, 0.030f), 0.001f);
                bb.Sub = 2;
                bb.Box(V(0.002f, 0f, 0.010f), V(0.003f, 0.005f, 0.006f), 0f);
            });
            p.boltTravel = V(0f, 0f, -leverTravel * 0.55f);

            string mag = k[AttachmentSlot.Magazine];
            // The magazine well sits 2 mm above the receiver bottom, at z 0.1 (SMG) or 0.11
            // (rifle).
            if (smg) StingerMag(k, mag, V(0f, recvBottom + 0.002f, 0.1f));
            else VektorMag(k, mag, V(0f, recvBottom + 0.002f, 0.11f));

            // Cocking lever: slides back along the tube and flips up to be pulled.
            p.charge = Anchor("Lever", root, V(0f, tubeY, leverZ));
            // The lever is two transforms: the Lever anchor slides by chargeTravel along the tube,
            // and this LeverLift child rotates by liftEuler (−55° about Z) to raise the handle
            // before the pull. The handle is built on the −X side of the tube, along the slot.
            p.chargeLift = Piece("LeverLift", p.charge, Vector3.zero, Quaternion.identity, lb =>
            {
                lb.Sub = 0;
                lb.Box(V(-(tubeR + 0.011f), 0f, 0f), V(0.022f, 0.006f, 0.008f), 0.0015f);
                lb.Sub = 2;
                lb.Box(V(-(tubeR + 0.025f), 0f, 0f), V(0.010f, 0.013f, 0.013f), 0.003f);
            });
            // The pull uses the lever's full travel, the same length the slot allows for.
            p.chargeTravel = V(0f, 0f, -leverTravel);
            p.liftEuler = V(0f, 0f, -55f);
            // The grab point is on LeverLift, so it follows both the lift and the slide.
            p.chargeGrab = Anchor("LeverGrab", p.chargeLift, V(-(tubeR + 0.033f), -0.006f, -0.004f), Quaternion.Euler(0f, 15f, 0f));
            p.eject = Anchor("Eject", root, V(recvW * 0.5f + 0.004f, boreY + 0.004f, 0.125f), Quaternion.LookRotation(V(1f, 0.4f, -0.2f)));
            p.rightHand = Anchor("RightHand", root, V(0f, -0.005f, -0.003f), Quaternion.Euler(16f, 0f, 0f));
            // The SMG ejects pistol cases, the rifle rifle cases.
            p.casing = smg ? CasingKind.Pistol : CasingKind.Rifle;
        }

        /// <summary>Curved rifle magazine built from tilted segments.</summary>
        static void VektorMag(Kit k, string mag, Vector3 well)
        {
            // Segment count: 3 for "ext", 1 for "light", otherwise 2.
            int segs = mag == "ext" ? 3 : mag == "light" ? 1 : 2;
            MagPivot(k, well, Quaternion.identity, V(0f, -0.06f, 0.008f), Quaternion.Euler(6f, 0f, 0f), mb =>
            {
                // Segments are chained: each starts where the last ended, and its end is that
                // start plus its length along its own tilted down axis. The tilt grows 6° per
                // segment (3°, 9°, 15°), bending the magazine. The first segment, 60 mm at 3°,
                // drops y by 0.06·cos 3° ≈ 0.0599.
                float y = 0f;
                float z = 0.004f;
                float tilt = 3f;
                for (int i = 0; i < segs; i++)
                {
                    float len = i == 0 ? 0.06f : 0.055f;
                    var rot = Quaternion.Euler(tilt, 0f, 0f);
                    var mid = V(0f, y, z) + rot * V(0f, -len * 0.5f, 0f);
                    mb.Sub = 2;
                    // A dark shell with two steel side strips 70% of the segment's length.
                    mb.Box(mid, V(0.026f, len, 0.068f), rot, 0.003f);
                    mb.Sub = 0;
                    mb.Box(mid + V(0.0135f, 0f, 0f), V(0.0015f, len * 0.7f, 0.012f), rot, 0f);
                    mb.Box(mid + V(-0.0135f, 0f, 0f), V(0.0015f, len * 0.7f, 0.012f), rot, 0f);
                    var end = V(0f, y, z) + rot * V(0f, -len, 0f);
                    y = end.y;
                    z = end.z;
                    tilt += 6f;
                }
                mb.Sub = 0; // floor plate
                // The floor plate uses tilt − 6, the last segment's tilt, because the loop has
                // already added 6 after it.
                mb.Box(V(0f, y - 0.004f, z + 0.003f), V(0.030f, 0.008f, 0.072f), Quaternion.Euler(tilt - 6f, 0f, 0f), 0.002f);
                // Pull loop below the floor plate, for "fast" only.
                if (mag == "fast")
                {
                    mb.Sub = 2;
                    mb.Box(V(0f, y - 0.018f, z + 0.024f), V(0.006f, 0.024f, 0.004f), 0f);
                    mb.Box(V(0f, y - 0.028f, z + 0.004f), V(0.006f, 0.004f, 0.044f), 0f);
                    mb.Box(V(0f, y - 0.018f, z - 0.016f), V(0.006f, 0.024f, 0.004f), 0f);
                }
            });
        }

        /// <summary>Curved SMG magazine, or a drum.</summary>
        static void StingerMag(Kit k, string mag, Vector3 well)
        {
            // Drum and stick magazines have different grab points; both share the 10° grab
            // rotation.
            MagPivot(k, well, Quaternion.identity, mag == "drum" ? V(0f, -0.035f, 0.006f) : V(0f, -0.06f, 0.01f),
                     Quaternion.Euler(10f, 0f, 0f), mb =>
            {
                // The drum returns early, so the segment chain and floor plate are skipped.
                if (mag == "drum")
                {
                    mb.Sub = 2;
                    mb.Box(V(0f, -0.02f, 0.004f), V(0.021f, 0.040f, 0.042f), 0.002f);
                    mb.Sub = 1;
                    mb.Cylinder(V(-0.022f, -0.08f, 0.025f), V(0.022f, -0.08f, 0.025f), 0.052f, 0.052f, 24, true);
                    mb.Sub = 2;
                    mb.Cylinder(V(0.022f, -0.08f, 0.025f), V(0.026f, -0.08f, 0.025f), 0.020f, 0.020f, 14, true);
                    mb.Box(V(0.025f, -0.08f, 0.025f), V(0.004f, 0.030f, 0.006f), 0f);
                    return;
                }
                // Two segments, or three for "ext", each 65 mm; tilt starts at 7° and grows 14°
                // per segment (7°, 21°, 35°), a tighter curve than the rifle magazine.
                int segs = mag == "ext" ? 3 : 2;
                float y = 0f;
                float z = 0.003f;
                float tilt = 7f;
                for (int i = 0; i < segs; i++)
                {
                    float len = 0.065f;
                    var rot = Quaternion.Euler(tilt, 0f, 0f);
                    var mid = V(0f, y, z) + rot * V(0f, -len * 0.5f, 0f);
                    mb.Sub = 2;
                    mb.Box(mid, V(0.021f, len, 0.042f), rot, 0.0025f);
                    mb.Sub = 0;
                    mb.Box(mid + V(0.011f, 0f, 0f), V(0.0015f, len * 0.65f, 0.010f), rot, 0f);
                    var end = V(0f, y, z) + rot * V(0f, -len, 0f);
                    y = end.y;
                    z = end.z;
                    tilt += 14f;
                }
                mb.Sub = 0; // floor plate
                // Floor plate at tilt − 14, the last segment's tilt.
                mb.Box(V(0f, y - 0.003f, z + 0.002f), V(0.025f, 0.007f, 0.046f), Quaternion.Euler(tilt - 14f, 0f, 0f), 0.002f);
                if (mag == "fast")
                {
                    mb.Sub = 2;
                    mb.Box(V(0f, y - 0.014f, z + 0.012f), V(0.005f, 0.004f, 0.034f), Quaternion.Euler(tilt - 14f, 0f, 0f), 0f);
                    mb.Box(V(0f, y - 0.006f, z + 0.026f), V(0.005f, 0.018f, 0.004f), Quaternion.Euler(tilt - 14f, 0f, 0f), 0f);
                }
            });
        }

        /// <summary>
        /// Bolt-action rifle on a polymer chassis. There is no bolt piece: the bolt is the charge
        /// pair, an anchor that slides back and a BoltLift child that rotates up first. The optic
        /// always comes from Optic, bipod and monopod depend on attachments, and Underbarrel sets
        /// the left rest.
        /// </summary>
        static void BuildSniper(Kit k)
        {
            var p = k.p;
            var c = k.body;
            var root = p.root;

            // Chassis with a vented fore-end.
            c.Sub = 1;
            // Chassis under the action and a wide vented fore-end reaching z 0.59.
            c.Box(V(0f, 0.060f, 0.080f), V(0.050f, 0.042f, 0.300f), 0.006f);
            c.Box(V(0f, 0.070f, 0.410f), V(0.058f, 0.052f, 0.360f), 0.012f);
            c.Sub = 2;
            // Six vent pairs 5 cm apart from z 0.27.
            for (int i = 0; i < 6; i++)
            {
                float vz = 0.27f + i * 0.05f;
                c.Box(V(0.0292f, 0.072f, vz), V(0.002f, 0.016f, 0.030f), 0f);
                c.Box(V(-0.0292f, 0.072f, vz), V(0.002f, 0.016f, 0.030f), 0f);
            }
            c.Box(V(0.0255f, 0.068f, -0.045f), V(0.003f, 0.014f, 0.030f), 0f);

            // Round action.
            c.Sub = 0;
            // Round action from z −0.075 to 0.205, with a wider ring on its front end.
            c.Cylinder(V(0f, 0.095f, -0.075f), V(0f, 0.095f, 0.205f), 0.0185f, 0.0185f, 20, true);
            c.Cylinder(V(0f, 0.095f, 0.205f), V(0f, 0.095f, 0.228f), 0.0205f, 0.0205f, 20, true);
            c.Sub = 2;
            c.Box(V(0.0178f, 0.099f, 0.065f), V(0.003f, 0.016f, 0.075f), 0f);
            c.Box(V(-0.0188f, 0.091f, -0.050f), V(0.004f, 0.006f, 0.016f), 0.0015f);
            c.Box(V(0.019f, 0.087f, -0.070f), V(0.004f, 0.006f, 0.012f), 0.0015f);
            // Rail on the action top from −0.07 to 0.215.
            Rail(c, 0.1255f, -0.07f, 0.215f);

            // Tapered, fluted barrel.
            float barrelEnd = 0.86f + BarrelDelta(k, 0.08f, 0.11f);
            // Barrel from the action ring to barrelEnd: 0.86 by default, 0.94 for "long", 0.75 for
            // "short" or "sawn", tapering from 13.8 mm to 10.8 mm.
            c.Sub = 2;
            c.Cylinder(V(0f, 0.095f, 0.228f), V(0f, 0.095f, barrelEnd), 0.0138f, 0.0108f, 18, true);
            c.Sub = 0;
            // Six flutes at 60° steps on a radius 45% of the way along the taper: 0.0136 −
            // 0.45·0.0028 ≈ 0.0123. They run from z 0.33 to 7 cm before the muzzle, 0.46 long on
            // the default barrel.
            for (int i = 0; i < 6; i++)
            {
                float a = i * Mathf.PI / 3f;
                float z0 = 0.33f;
                float z1 = barrelEnd - 0.07f;
                float fr = Mathf.Lerp(0.0136f, 0.0108f, 0.45f);
                c.Box(V(Mathf.Cos(a) * fr, 0.095f + Mathf.Sin(a) * fr, (z0 + z1) * 0.5f), V(0.0022f, 0.0022f, z1 - z0),
                      Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg), 0f);
            }
            // The fallback device is a crown.
            var muzzleAt = MuzzleDevice(k, root, V(0f, 0.095f, barrelEnd), 0.0108f, "crown");
            p.muzzle = Anchor("Muzzle", root, muzzleAt + V(0f, 0f, 0.004f));

            string optic = k[AttachmentSlot.Optic];
            // No iron branch: an id Optic has no case for ("iron" among them) gets no geometry and
            // an eye point 20 mm above the rail.
            p.sight = Anchor("Sight", root, Optic(optic, root, 0.1255f, 0.075f));

            // Trigger group 1 cm further back than on the carbine and roller builds.
            TriggerGroup(c, 0.04f, 0.035f);
            PistolGrip(c, 1);
            c.Sub = 2;
            c.Box(V(0f, 0.034f, 0.078f), V(0.016f, 0.006f, 0.012f), 0.0015f);

            string stock = k[AttachmentSlot.Stock];
            c.Sub = 2;
            c.Box(V(0f, 0.070f, -0.080f), V(0.040f, 0.050f, 0.030f), 0.004f);
            c.Sub = 1;
            c.Box(V(0f, 0.103f, -0.220f), V(0.032f, 0.026f, 0.250f), 0.006f);
            // The lower stock strut is left out for "skeleton".
            if (stock != "skeleton")
                c.Box(V(0f, 0.032f, -0.225f), V(0.026f, 0.014f, 0.245f), Quaternion.Euler(-12f, 0f, 0f), 0.004f);
            // The cheek rest is taller for "heavy".
            c.Box(V(0f, 0.132f, -0.230f), V(0.026f, stock == "heavy" ? 0.026f : 0.018f, 0.150f), 0.007f); // cheek rest
            c.Sub = 2;
            c.Box(V(0f, 0.060f, -0.350f), V(0.046f, 0.140f, 0.020f), 0.004f);
            c.Sub = 1;
            c.Box(V(0f, 0.060f, -0.364f), V(0.044f, 0.144f, 0.012f), 0.004f);
            // The heavy stock adds a monopod under the stock.
            if (stock == "heavy")
            {
                c.Sub = 2; // rear monopod
                c.Cylinder(V(0f, -0.006f, -0.29f), V(0f, -0.070f, -0.29f), 0.007f, 0.007f, 10, true);
                c.Cylinder(V(0f, -0.070f, -0.29f), V(0f, -0.076f, -0.29f), 0.012f, 0.012f, 12, true);
            }

            // Folded bipod under the fore-end, except when a laser takes that place.
            if (k[AttachmentSlot.Underbarrel] != "laser")
            {
                c.Sub = 2; // folded bipod
                c.Box(V(0f, 0.038f, 0.565f), V(0.030f, 0.012f, 0.030f), 0.003f);
                c.Cylinder(V(0.011f, 0.034f, 0.555f), V(0.011f, 0.036f, 0.400f), 0.005f, 0.0045f, 8, true);
                c.Cylinder(V(-0.011f, 0.034f, 0.555f), V(-0.011f, 0.036f, 0.400f), 0.005f, 0.0045f, 8, true);
            }
            // Underbarrel accessory and left rest; the cup roll here is −24° instead of −28°.
            Underbarrel(k, root, 0.044f, 0.33f, 0.07f, -24f);

            string mag = k[AttachmentSlot.Magazine];
            // Magazine height: 85 mm for "ext", 56 mm otherwise; the grab point sits 60% of the
            // way down.
            float h = mag == "ext" ? 0.085f : 0.056f;
            MagPivot(k, V(0f, 0.040f, 0.120f), Quaternion.identity, V(0f, -h * 0.6f, 0.006f), Quaternion.Euler(4f, 0f, 0f), mb =>
            {
                mb.Sub = 2;
                mb.Box(V(0f, -h * 0.5f + 0.004f, 0f), V(0.030f, h, 0.080f), 0.003f);
                mb.Sub = 0;
                mb.Box(V(0f, -h - 0.002f, 0.002f), V(0.033f, 0.010f, 0.085f), 0.003f);
                mb.Box(V(0.0152f, -h * 0.5f, -0.010f), V(0.0015f, h * 0.6f, 0.040f), 0f);
                if (mag == "fast")
                {
                    mb.Sub = 2;
                    mb.Box(V(0f, -h - 0.018f, 0.030f), V(0.006f, 0.022f, 0.004f), 0f);
                    mb.Box(V(0f, -h - 0.028f, 0.010f), V(0.006f, 0.004f, 0.044f), 0f);
                    mb.Box(V(0f, -h - 0.018f, -0.012f), V(0.006f, 0.022f, 0.004f), 0f);
                }
            });

            // Bolt: lifts, then slides back.
            p.charge = Anchor("Bolt", root, V(0f, 0.095f, 0f));
            // BoltLift is the whole bolt: body, shroud, handle and knob. Rotating it by liftEuler
            // (62° about Z) raises the handle on the +X side; then the parent Bolt anchor slides
            // it 105 mm back by chargeTravel.
            p.chargeLift = Piece("BoltLift", p.charge, Vector3.zero, Quaternion.identity, bb =>
            {
                bb.Sub = 0;
                bb.Cylinder(V(0f, 0f, -0.072f), V(0f, 0f, 0.060f), 0.0128f, 0.0128f, 16, true);
                bb.Sub = 2; // shroud
                bb.Cylinder(V(0f, 0f, -0.098f), V(0f, 0f, -0.074f), 0.0162f, 0.0152f, 16, true);
                bb.Box(V(0f, 0f, -0.100f), V(0.006f, 0.020f, 0.006f), 0.001f);
                bb.Sub = 0; // handle
                bb.Cylinder(V(0.012f, -0.002f, -0.058f), V(0.046f, -0.022f, -0.066f), 0.0046f, 0.0038f, 10, true);
                bb.Sub = 2; // knob
                bb.Sphere(V(0.051f, -0.025f, -0.067f), V(0.011f, 0.011f, 0.012f), Quaternion.identity, 14, 10);
            });
            p.chargeTravel = V(0f, 0f, -0.105f);
            p.liftEuler = V(0f, 0f, 62f);
            // Grab point at the knob, on BoltLift, so it follows both the lift and the slide.
            p.chargeGrab = Anchor("BoltGrab", p.chargeLift, V(0.058f, -0.031f, -0.074f), Quaternion.Euler(12f, -10f, 0f));
            // No separate bolt piece; the charge pair plays that role.
            p.bolt = null;
            p.eject = Anchor("Eject", root, V(0.022f, 0.100999996f, 0.070f), Quaternion.LookRotation(V(1f, 0.6f, -0.2f)));
            p.rightHand = Anchor("RightHand", root, V(0f, -0.005f, -0.003f), Quaternion.Euler(16f, 0f, 0f));
            // Ejects the long bottleneck Magnum case.
            p.casing = CasingKind.Magnum;
        }

        // ═══════════════════════════════ Shotguns ═══════════════════════════════

        /// <summary>Wooden wrist behind the receiver, with checkering.</summary>
        static void ShotgunWrist(MeshBuilder b, float dz)
        {
            // dz moves the whole wrist along Z: the pump passes 0, the double −0.03.
            b.Sub = 3;
            b.Hexa(new[]
            {
                V(-0.019f, -0.050f, -0.060f + dz), V(0.019f, -0.050f, -0.060f + dz),
                V(0.022f, 0.035f, 0.005f + dz), V(-0.022f, 0.035f, 0.005f + dz),
                V(-0.019f, 0f, -0.080f + dz), V(0.019f, 0f, -0.080f + dz),
                V(0.023f, 0.100f, 0f + dz), V(-0.023f, 0.100f, 0f + dz),
            });
            b.Sub = 2;
            // Four checkering lines on the +X side only, each 16 mm up and 12 mm back from the
            // last, pitched −50°.
            for (int i = 0; i < 4; i++)
                b.Box(V(0.0212f, -0.01f + i * 0.016f, -0.04f + dz + i * 0.012f), V(0.002f, 0.003f, 0.030f),
                      Quaternion.Euler(-50f, 0f, 0f), 0f);
        }

        /// <summary>
        /// Three shapes by stock choice: "skeleton" on the pump is a folding wire stock; "skeleton"
        /// on any other kind is a bird's-head grip; everything else is a full wooden stock with a
        /// butt pad. dz shifts them all along Z, as in ShotgunWrist.
        /// </summary>
        static void ShotgunStock(Kit k, MeshBuilder b, float dz)
        {
            string stock = k[AttachmentSlot.Stock];
            if (stock == "skeleton" && k.def.kind == WeaponKind.PumpShotgun)
            {
                b.Sub = 0; // folding wire stock
                b.Box(V(0.019f, 0.090f, -0.200f + dz), V(0.006f, 0.010f, 0.260f), 0.002f);
                b.Box(V(-0.019f, 0.090f, -0.200f + dz), V(0.006f, 0.010f, 0.260f), 0.002f);
                b.Box(V(0f, 0.090f, -0.075f + dz), V(0.044f, 0.012f, 0.012f), 0.002f);
                b.Sub = 2;
                b.Box(V(0f, 0.050f, -0.335f + dz), V(0.046f, 0.120f, 0.016f), 0.004f);
                return;
            }
            if (stock == "skeleton")
            {
                b.Sub = 3; // bird's-head grip
                b.Hexa(new[]
                {
                    V(-0.020f, -0.050f, -0.060f + dz), V(0.020f, -0.050f, -0.060f + dz),
                    V(0.021f, -0.085f, -0.100f + dz), V(-0.021f, -0.085f, -0.100f + dz),
                    V(-0.020f, 0f, -0.080f + dz), V(0.020f, 0f, -0.080f + dz),
                    V(0.021f, -0.030f, -0.125f + dz), V(-0.021f, -0.030f, -0.125f + dz),
                });
                b.Sub = 0;
                b.Box(V(0f, -0.058f, -0.118f + dz), V(0.044f, 0.066f, 0.008f), Quaternion.Euler(-38f, 0f, 0f), 0.003f);
                return;
            }
            b.Sub = 3;
            b.Hexa(new[]
            {
                V(-0.020f, -0.050f, -0.060f + dz), V(0.020f, -0.050f, -0.060f + dz),
                V(0.022f, -0.060f, -0.340f + dz), V(-0.022f, -0.060f, -0.340f + dz),
                V(-0.020f, 0f, -0.080f + dz), V(0.020f, 0f, -0.080f + dz),
                V(0.022f, 0.070f, -0.340f + dz), V(-0.022f, 0.070f, -0.340f + dz),
            });
            b.Sub = 2; // butt pad
            float pad = stock == "heavy" ? 0.028f : 0.012f;
            // Centring at −0.34 − pad/2 keeps the pad's front face on the stock's end at −0.34
            // whatever its thickness: the heavy 28 mm pad spans −0.34 to −0.368.
            b.Box(V(0f, 0.005f, -0.34f - pad * 0.5f + dz), V(0.046f, 0.135f, pad), 0.004f);
            if (stock == "heavy")
            {
                b.Sub = 1;
                // The heavy stock also gets a polymer cheek rest.
                b.Box(V(0f, 0.082f, -0.25f + dz), V(0.024f, 0.022f, 0.150f), 0.006f);
            }
        }

        static void BuildPump(Kit k)
        {
            var p = k.p;
            var b = k.body;
            var root = p.root;
            // The pump reads the barrel slot itself instead of BarrelDelta: 0.725 by default,
            // 0.805 for "long", 0.615 for "short"; "sawn" or any other value leaves 0.725.
            string barrel = k[AttachmentSlot.Barrel];
            float barrelEnd = 0.725f + (barrel == "long" ? 0.08f : barrel == "short" ? -0.11f : 0f);
            bool tube = k[AttachmentSlot.Magazine] == "tube";
            // With the tube magazine the magazine runs almost to the muzzle (barrelEnd − 0.012);
            // otherwise it ends at barrelEnd − 0.07, capped at 0.655. Default barrel: tube 0.713,
            // no tube 0.655; "short": tube 0.603, no tube 0.545.
            float magEnd = tube ? barrelEnd - 0.012f : Mathf.Min(0.655f, barrelEnd - 0.07f);

            // Receiver, barrel and magazine tube.
            b.Sub = 0;
            b.Box(V(0f, 0.070f, 0.100f), V(0.048f, 0.070f, 0.200f), 0.006f);
            b.Cylinder(V(0f, 0.090f, 0.200f), V(0f, 0.090f, barrelEnd), 0.0125f, 0.0125f, 16, true);
            b.Cylinder(V(0f, 0.058f, 0.200f), V(0f, 0.058f, magEnd), 0.011f, 0.011f, 14, true);
            // An eight-sided cap on the tube end, and just behind it a clamp joining tube and
            // barrel.
            b.Prism(V(0f, 0.058f, magEnd), V(0f, 0.058f, magEnd + 0.02f), 0.0125f, 8);
            b.Box(V(0f, 0.074f, magEnd - 0.015f), V(0.030f, 0.050f, 0.020f), 0.004f);
            // The tube extension adds a second clamp and a joint ring near z 0.60–0.62.
            if (tube)
            {
                b.Sub = 2;
                b.Box(V(0f, 0.074f, 0.620f), V(0.032f, 0.054f, 0.016f), 0.003f);
                b.Cylinder(V(0f, 0.058f, 0.600f), V(0f, 0.058f, 0.604f), 0.0125f, 0.0125f, 14, false);
            }
            b.Sub = 2;
            // Sight rib from the receiver front to the muzzle.
            b.Box(V(0f, 0.1045f, (0.2f + barrelEnd) * 0.5f), V(0.008f, 0.004f, barrelEnd - 0.2f), 0f); // sight rib
            // The loading port is under the receiver, where the LoadingPort anchor below points.
            b.Box(V(0f, 0.0345f, 0.120f), V(0.026f, 0.003f, 0.070f), 0f);   // loading port
            b.Box(V(0.0245f, 0.080f, 0.120f), V(0.003f, 0.030f, 0.065f), 0f); // ejection port
            b.Box(V(0f, 0.026f, 0.045f), V(0.012f, 0.005f, 0.060f), 0f);      // trigger guard
            b.Box(V(0f, 0.036f, 0.073f), V(0.012f, 0.022f, 0.005f), 0f);
            b.Box(V(0f, 0.032f, 0.050f), V(0.005f, 0.018f, 0.006f), 0f);      // trigger
            b.Cylinder(V(-0.009f, 0.030f, 0.020f), V(0.009f, 0.030f, 0.020f), 0.0035f, 0.0035f, 10, true);
            b.Box(V(-0.0255f, 0.050f, 0.055f), V(0.003f, 0.006f, 0.016f), 0.001f);
            // Bead front sight 1 cm short of the muzzle.
            b.Sphere(V(0f, 0.109f, barrelEnd - 0.01f), 0.0032f, 8, 6); // bead

            var muzzleAt = MuzzleDevice(k, root, V(0f, 0.090f, barrelEnd), 0.0125f, "none");
            // The muzzle anchor is 1 cm past the device, not the 4 mm used on the other builds.
            p.muzzle = Anchor("Muzzle", root, muzzleAt + V(0f, 0f, 0.01f));

            string optic = k[AttachmentSlot.Optic];
            // Irons: a sight point over the rib. Otherwise a short rail (0.14 long, 7 ribs) is
            // added and the optic is centred at z 0.1.
            if (optic == "iron")
            {
                p.sight = Anchor("Sight", root, V(0f, 0.112f, 0.1f));
            }
            else
            {
                Rail(b, 0.115f, 0.03f, 0.17f);
                p.sight = Anchor("Sight", root, Optic(optic, root, 0.115f, 0.1f));
            }

            // Wrist and stock at their unshifted positions.
            ShotgunWrist(b, 0f);
            ShotgunStock(k, b, 0f);

            // The pump's laser clamps to the magazine tube 5 cm behind its end, so it follows the
            // tube's length; Underbarrel is not called here, and the left rest is set on the pump
            // below.
            if (k[AttachmentSlot.Underbarrel] == "laser")
            {
                float lz = magEnd - 0.05f;
                Piece("Laser", root, lb =>
                {
                    lb.Sub = 2;
                    lb.Box(V(0f, 0.058f, lz), V(0.030f, 0.030f, 0.016f), 0.003f);
                    lb.Box(V(0.022f, 0.052f, lz), V(0.018f, 0.020f, 0.040f), 0.003f);
                    lb.Sub = 0;
                    lb.Cylinder(V(0.022f, 0.052f, lz + 0.02f), V(0.022f, 0.052f, lz + 0.024f), 0.0042f, 0.0042f, 12, true);
                });
                p.laser = Anchor("LaserEmitter", root, V(0.022f, 0.052f, lz + 0.026f));
            }

            // The fore-end is one piece centred on the magazine tube at z 0.39, spanning 0.305 to
            // 0.475, so it can slide back as a whole.
            var pump = Piece("Pump", root, V(0f, 0.058f, 0.39f), Quaternion.identity, pb =>
            {
                pb.Sub = 3;
                pb.Cylinder(V(0f, 0f, -0.085f), V(0f, 0f, 0.085f), 0.025f, 0.025f, 18, true);
                pb.Sub = 2; // grip rings
                // Seven grip rings 2 cm apart, from −0.06 to 0.06 in pump space.
                for (int i = 0; i < 7; i++)
                {
                    float rz = -0.06f + i * 0.02f;
                    pb.Cylinder(V(0f, 0f, rz - 0.002f), V(0f, 0f, rz + 0.002f), 0.0262f, 0.0262f, 18, false);
                }
                pb.Sub = 0; // action bars
                pb.Box(V(0.012f, 0.012f, -0.1f), V(0.004f, 0.006f, 0.040f), 0f);
                pb.Box(V(-0.012f, 0.012f, -0.1f), V(0.004f, 0.006f, 0.040f), 0f);
            });
            // The pump acts as the bolt: sliding it 85 mm back is the stroke.
            p.bolt = pump;
            p.boltTravel = V(0f, 0f, -0.085f);
            // The left rest is a child of the pump, so the rest moves when the pump does.
            p.leftAnchor = Anchor("LeftRest", pump, V(-0.004f, -0.007f, -0.008f), Cup(-32f));
            // Shells go in through the loading port under the receiver.
            p.magWell = Anchor("LoadingPort", root, V(0f, 0.03f, 0.12f));
            p.eject = Anchor("Eject", root, V(0.030f, 0.080f, 0.120f), Quaternion.LookRotation(V(1f, 0.6f, -0.1f)));
            // The right hand is pitched 38° to sit on the wooden wrist.
            p.rightHand = Anchor("RightHand", root, V(0f, -0.012f, -0.030f), Quaternion.Euler(38f, 0f, 0f));

            // One shell, carried in the left hand for single loads.
            var shell = new GameObject("ShellInHand");
            // The single shell sits under root here and is moved under the left hand by Build,
            // keeping this offset.
            shell.transform.SetParent(root, false);
            shell.transform.localPosition = V(0.014f, 0.006f, 0.02f);
            // Shares the cached shell mesh; the two materials follow the casing mesh's two subs,
            // body then base.
            shell.AddComponent<MeshFilter>().sharedMesh = CasingMesh(CasingKind.Shell);
            shell.AddComponent<MeshRenderer>().sharedMaterials = new[] { A.brass, A.weaponDark };
            p.shellInHand = shell;
            // Ejects shells.
            p.casing = CasingKind.Shell;
        }

        static void BuildDouble(Kit k)
        {
            var p = k.p;
            var c = k.body;
            var root = p.root;
            // Hinge pin location; the barrels rotate about it.
            var hinge = V(0f, 0.033f, 0.076f);
            // Only "sawn" changes the length here: 0.38 instead of 0.6.
            bool sawn = k[AttachmentSlot.Barrel] == "sawn";
            float barrelEnd = sawn ? 0.38f : 0.6f;

            // Position relative to the hinge, for pieces that break open.
            Vector3 H(float x, float y, float z) => V(x, y, z) - hinge;

            // Action body with engraving lines.
            c.Sub = 0;
            // Action body; the barrel-side geometry further down goes through H so it can hang
            // from the hinge.
            c.Box(V(0f, 0.060f, 0.025f), V(0.050f, 0.070f, 0.110f), 0.006f);
            c.Box(V(0f, 0.094f, -0.045f), V(0.022f, 0.006f, 0.050f), 0.002f);
            c.Box(V(0f, 0.022f, -0.035f), V(0.016f, 0.006f, 0.050f), 0.002f);
            c.Sub = 2;
            // Engraving frames mirrored on both sides at x ±0.0252.
            foreach (int side in new[] { -1, 1 })
            {
                float sx = side * 0.0252f;
                c.Box(V(sx, 0.085f, 0.022f), V(0.001f, 0.0015f, 0.080f), 0f);
                c.Box(V(sx, 0.036f, 0.022f), V(0.001f, 0.0015f, 0.080f), 0f);
                c.Box(V(sx, 0.060f, -0.017f), V(0.001f, 0.050f, 0.0015f), 0f);
                c.Box(V(sx, 0.060f, 0.061f), V(0.001f, 0.050f, 0.0015f), 0f);
                c.Box(V(sx, 0.064f, 0.022f), V(0.001f, 0.012f, 0.012f), Quaternion.Euler(45f, 0f, 0f), 0f);
            }
            c.Box(V(0f, 0.098f, -0.058f), V(0.008f, 0.004f, 0.012f), 0.001f); // safety
            c.Sub = 0; // hinge pin
            // A pin across the full width of the action at the hinge.
            c.Cylinder(V(-0.026f, hinge.y, hinge.z), V(0.026f, hinge.y, hinge.z), 0.0062f, 0.0062f, 12, true);
            c.Sub = 2; // trigger guard and twin triggers
            // Guard and two triggers, one behind the other, both pitched −12°.
            c.Box(V(0f, 0.006f, 0.028f), V(0.012f, 0.005f, 0.062f), 0.0015f);
            c.Box(V(0f, 0.018f, 0.059f), V(0.012f, 0.022f, 0.005f), 0f);
            c.Box(V(0f, 0.018f, -0.003f), V(0.012f, 0.022f, 0.005f), 0f);
            c.Box(V(0f, 0.016f, 0.042f), V(0.005f, 0.020f, 0.005f), Quaternion.Euler(-12f, 0f, 0f), 0f);
            c.Box(V(0f, 0.016f, 0.024f), V(0.005f, 0.020f, 0.005f), Quaternion.Euler(-12f, 0f, 0f), 0f);

            // Wrist and stock shifted 3 cm back.
            ShotgunWrist(c, -0.03f);
            ShotgunStock(k, c, -0.03f);

            // Shell holder on the left side of the stock, only with the "speed" magazine choice
            // and a stock other than "skeleton"; four spare shells 22 mm apart are grouped under
            // one anchor and not stored in the parts.
            if (k[AttachmentSlot.Magazine] == "speed" && k[AttachmentSlot.Stock] != "skeleton")
            {
                c.Sub = 1; // shell holder on the stock
                c.Box(V(-0.026f, 0.025f, -0.2f), V(0.008f, 0.040f, 0.090f), 0.003f);
                var spares = Anchor("SpareShells", root, V(-0.031f, 0.025f, -0.2f));
                for (int i = 0; i < 4; i++)
                    Round("Spare" + i, spares, CasingKind.Shell, V(0f, -0.012f, -0.033f + i * 0.022f), Quaternion.identity);
            }

            // Top lever piece on the action top, behind the hinge.
            p.topLever = Piece("TopLever", root, V(0f, 0.0985f, -0.022f), Quaternion.identity, lb =>
            {
                lb.Sub = 0;
                lb.Box(V(0.003f, 0f, -0.016f), V(0.010f, 0.005f, 0.034f), 0.0015f);
                lb.Box(V(0.012f, 0.001f, -0.031f), V(0.016f, 0.006f, 0.010f), 0.002f);
            });

            // breakPivot sits at the hinge with identity rotation; everything built under it with
            // H lands at its design position in root space until a rotation of up to breakAngle
            // (34°) tilts it open.
            p.breakPivot = Anchor("Barrels", root, hinge);
            p.breakAngle = 34f;
            // H subtracts the hinge from a root-space position, so H(0.0125, 0.082, 0.6) is
            // (0.0125, 0.049, 0.524) under the pivot. Sizes go through V, since only positions
            // shift.
            Piece("BarrelSet", p.breakPivot, bb =>
            {
                bb.Sub = 0;
                for (int side = -1; side <= 1; side += 2)
                {
                    bb.Cylinder(H(side * 0.0125f, 0.082f, 0.080f), H(side * 0.0125f, 0.082f, barrelEnd), 0.0119f, 0.0108f, 18, true);
                    // A ring at each breech face marks the chamber mouth.
                    bb.Tube(H(side * 0.0125f, 0.082f, 0.0795f), H(side * 0.0125f, 0.082f, 0.081f), 0.0119f, 0.0098f, 18);
                }
                bb.Sub = 2; // top and bottom ribs, bead
                bb.Box(H(0f, 0.094500005f, (0.085f + barrelEnd) * 0.5f), V(0.008f, 0.004f, barrelEnd - 0.085f), 0f);
                bb.Box(H(0f, 0.0695f, (0.085f + barrelEnd) * 0.5f), V(0.008f, 0.005f, barrelEnd - 0.085f), 0f);
                bb.Sphere(H(0f, 0.0988f, barrelEnd - 0.012f), 0.0026f, 8, 6);
                bb.Sub = 0; // lump and extractor
                bb.Box(H(0f, 0.056f, 0.104f), V(0.026f, 0.026f, 0.050f), 0.003f);
                bb.Box(H(-0.0185f, 0.080000006f, 0.086f), V(0.006f, 0.012f, 0.012f), 0.002f);
                bb.Sub = 3; // fore-end
                bb.Box(H(0f, 0.061f, 0.225f), V(0.046f, 0.034f, 0.170f), 0.01f);
                bb.Sub = 0;
                bb.Box(H(0f, 0.050f, 0.145f), V(0.030f, 0.012f, 0.024f), 0.003f);
                bb.Sub = 2;
                bb.Box(H(0f, 0.046f, 0.302f), V(0.012f, 0.006f, 0.012f), 0.002f);
            });

            // One device per barrel, both under breakPivot so they tip with the barrels; muzzle is
            // the +X barrel and muzzle2 the −X one.
            var muzzleRight = MuzzleDevice(k, p.breakPivot, H(0.0125f, 0.082f, barrelEnd), 0.0108f, "none");
            var muzzleLeft = MuzzleDevice(k, p.breakPivot, H(-0.0125f, 0.082f, barrelEnd), 0.0108f, "none");
            p.muzzle = Anchor("Muzzle", p.breakPivot, muzzleRight + V(0f, 0f, 0.008f));
            p.muzzle2 = Anchor("Muzzle2", p.breakPivot, muzzleLeft + V(0f, 0f, 0.008f));

            // Two chambered shells under breakPivot at chamber depth, pointing forward; they lift
            // out of the frame with the barrels.
            p.chambers = new GameObject[2];
            for (int i = 0; i < 2; i++)
                p.chambers[i] = Round("Chamber" + i, p.breakPivot, CasingKind.Shell,
                                      H(i == 0 ? 0.0125f : -0.0125f, 0.082f, 0.0965f), Quaternion.Euler(90f, 0f, 0f));

            // Two shells carried in the left hand.
            var held = new GameObject("ShellsInHand");
            // The two held shells sit under root at TwinHeldPos, 12.5 mm either side like the
            // barrels, until Build moves the group under the left hand.
            held.transform.SetParent(root, false);
            held.transform.localPosition = TwinHeldPos;
            p.heldRounds = new GameObject[2];
            for (int i = 0; i < 2; i++)
                p.heldRounds[i] = Round("Held" + i, held.transform, CasingKind.Shell,
                                        V(i == 0 ? 0.0125f : -0.0125f, 0f, 0f), Quaternion.identity);
            p.shellInHand = held;

            // BreechSeat shares the chambers' depth and rotation. BreechHand is offset by
            // −TwinHeldPos, so a left hand placed there puts the held group's origin on the seat
            // and each held shell, at x ±0.0125, on its chamber with the chambers' rotation.
            var breechSeat = Anchor("BreechSeat", p.breakPivot, H(0f, 0.082f, 0.0965f), Quaternion.Euler(90f, 0f, 0f));
            p.breechSeat = Anchor("BreechHand", breechSeat, -TwinHeldPos, Quaternion.identity);
            // The left rest cups the fore-end and is under breakPivot, so it tips with the
            // barrels.
            p.leftAnchor = Anchor("LeftRest", p.breakPivot, H(-0.003f, 0.054f, 0.225f), Cup(-30f));
            // Loading and ejection both happen at the breech under breakPivot; casings leave
            // backward and up.
            p.magWell = Anchor("Breech", p.breakPivot, H(0f, 0.082f, 0.08f));
            p.eject = Anchor("Eject", p.breakPivot, H(0f, 0.082f, 0.075f), Quaternion.LookRotation(V(0f, 0.5f, -1f)));
            // Sight point fixed under root, above the rib.
            p.sight = Anchor("Sight", root, V(0f, 0.1014f, 0f));
            // Right hand pitched 38° on the wrist, 28 mm further back than the pump's, close to
            // the 3 cm stock shift.
            p.rightHand = Anchor("RightHand", root, V(0f, -0.014f, -0.058f), Quaternion.Euler(38f, 0f, 0f));
            p.casing = CasingKind.Shell;
        }

        /// <summary>
        /// A Picatinny-style rail: a flat base with raised cross-ribs every
        /// 19 mm along it.
        /// </summary>
        static void Rail(MeshBuilder b, float top, float z0, float z1)
        {
            // Dark base 9 mm tall under the rail top, then one rib per full 19 mm: slots =
            // floor(len / 0.019), so 0.14 gives 7. A length under 19 mm draws no ribs. Each rib is
            // centred in its 19 mm cell, the first at z0 + 0.0095.
            b.Sub = 2;
            float len = z1 - z0;
            b.Box(V(0f, top - 0.0065f, (z0 + z1) * 0.5f), V(0.021f, 0.009f, len), 0f);
            int slots = Mathf.FloorToInt(len / 0.019f);
            for (int i = 0; i < slots; i++)
                b.Box(V(0f, top - 0.002f, z0 + 0.0095f + i * 0.019f),
                      V(0.024f, 0.004f, 0.008f), 0f);
        }

        // ───────────────────── Optics (mounted on the rail) ─────────────────────

        /// <summary>
        /// Builds the optic <paramref name="id"/> sitting on a rail whose top is
        /// at <paramref name="y"/>, centred at <paramref name="z"/>. Returns the
        /// sight point the eye lines up with.
        /// </summary>
        static Vector3 Optic(string id, Transform parent, float y, float z)
        {
            // Each case builds the optic as a piece at the parent's origin, with its geometry
            // written in the parent's coordinates, centred at z on a rail top at y, and returns
            // the eye point on its axis at height cy. A red dot on the carbine rail (y 0.1345) has
            // cy 0.1635.
            switch (id)
            {
                case "reddot":
                    {
                        float cy = y + 0.029f;
                        Piece("RedDot", parent, b =>
                        {
                            b.Sub = 0;
                            b.Box(V(0f, y + 0.007f, z), V(0.026f, 0.014f, 0.050f), 0.003f);
                            b.Box(V(0f, y + 0.0015f, z), V(0.030f, 0.004f, 0.040f), 0f);
                            b.Box(V(-0.017f, y + 0.004f, z + 0.004f), V(0.006f, 0.008f, 0.014f), 0.0015f);
                            b.Sub = 2;
                            b.Tube(V(0f, cy, z - 0.036f), V(0f, cy, z + 0.034f), 0.0225f, 0.0185f, 22);
                            b.Tube(V(0f, cy, z + 0.034f), V(0f, cy, z + 0.046f), 0.0245f, 0.0198f, 22);
                            b.Box(V(0.0245f, cy, z - 0.004f), V(0.009f, 0.015f, 0.018f), 0.002f);
                            b.Cylinder(V(0f, cy + 0.0215f, z - 0.004f), V(0f, cy + 0.028f, z - 0.004f), 0.0075f, 0.0075f, 12, true);
                            b.Sphere(V(0f, cy, z + 0.032f), 0.0011f, 8, 6);
                        });
                        // Red dot: the eye point is at the tube's centre.
                        return V(0f, cy, z);
                    }
                case "holo":
                    {
                        float cy = y + 0.029f;
                        Piece("Holo", parent, b =>
                        {
                            b.Sub = 0;
                            b.Box(V(0f, y + 0.006f, z), V(0.034f, 0.012f, 0.092f), 0.003f);
                            b.Box(V(0f, y + 0.0135f, z - 0.030f), V(0.034f, 0.006f, 0.032f), 0.002f);
                            b.Sub = 2; // window hood
                            b.Box(V(-0.0195f, cy + 0.002f, z + 0.012f), V(0.005f, 0.042f, 0.056f), 0.0015f);
                            b.Box(V(0.0195f, cy + 0.002f, z + 0.012f), V(0.005f, 0.042f, 0.056f), 0.0015f);
                            b.Box(V(0f, cy + 0.0215f, z + 0.012f), V(0.044f, 0.005f, 0.056f), 0.0015f);
                            b.Box(V(0.0225f, y + 0.012f, z - 0.034f), V(0.004f, 0.006f, 0.008f), 0f);
                            b.Box(V(0.0225f, y + 0.012f, z - 0.022f), V(0.004f, 0.006f, 0.008f), 0f);
                            b.Tube(V(0f, cy, z + 0.030f), V(0f, cy, z + 0.031f), 0.0047f, 0.0039f, 28);
                            b.Sphere(V(0f, cy, z + 0.0305f), 0.0008f, 8, 6);
                        });
                        // Holo: the eye point is at the window centre, 12 mm forward of z.
                        return V(0f, cy, z + 0.012f);
                    }
                case "acog":
                    {
                        float cy = y + 0.032f;
                        Piece("Acog", parent, b =>
                        {
                            b.Sub = 0;
                            b.Box(V(0f, y + 0.005f, z), V(0.028f, 0.010f, 0.070f), 0.003f);
                            b.Box(V(0f, y + 0.013f, z + 0.004f), V(0.020f, 0.012f, 0.050f), 0.003f);
                            b.Box(V(0.017f, y + 0.005f, z - 0.018f), V(0.008f, 0.012f, 0.012f), 0.002f);
                            b.Box(V(0.017f, y + 0.005f, z + 0.018f), V(0.008f, 0.012f, 0.012f), 0.002f);
                            b.Sub = 2;
                            b.Tube(V(0f, cy, z - 0.035f), V(0f, cy, z + 0.035f), 0.019f, 0.0168f, 24);
                            b.Tube(V(0f, cy, z + 0.035f), V(0f, cy, z + 0.060f), 0.0238f, 0.0212f, 24);
                            b.Tube(V(0f, cy, z - 0.060f), V(0f, cy, z - 0.035f), 0.0212f, 0.0185f, 24);
                            b.Tube(V(0f, cy, z - 0.066f), V(0f, cy, z - 0.060f), 0.0228f, 0.0185f, 24);
                            b.Box(V(0f, cy + 0.0225f, z + 0.004f), V(0.012f, 0.008f, 0.062f), 0.002f);
                            b.Box(V(0.0205f, cy, z - 0.004f), V(0.007f, 0.012f, 0.014f), 0.0015f);
                            b.Box(V(0f, cy - 0.0205f, z - 0.004f), V(0.012f, 0.007f, 0.014f), 0.0015f);
                            // Chevron reticle.
                            b.Box(V(-0.0011f, cy - 0.0016f, z + 0.030f), V(0.0006f, 0.0036f, 0.0004f), Quaternion.Euler(0f, 0f, -35f), 0f);
                            b.Box(V(0.0011f, cy - 0.0016f, z + 0.030f), V(0.0006f, 0.0036f, 0.0004f), Quaternion.Euler(0f, 0f, 35f), 0f);
                            b.Box(V(0f, cy - 0.0085f, z + 0.030f), V(0.0005f, 0.010f, 0.0004f), 0f);
                        });
                        // ACOG: the eye point is at the rear end of the eyepiece, 66 mm behind z.
                        return V(0f, cy, z - 0.066f);
                    }
                case "sniper8":
                    {
                        float cy = y + 0.036f;
                        Piece("Scope", parent, b =>
                        {
                            b.Sub = 0; // two ring mounts
                            // Two ring mounts 11 cm apart.
                            foreach (float mz in new[] { z - 0.055f, z + 0.055f })
                            {
                                b.Box(V(0f, y + 0.009f, mz), V(0.026f, 0.018f, 0.020f), 0.002f);
                                b.Tube(V(0f, cy, mz - 0.010f), V(0f, cy, mz + 0.010f), 0.0205f, 0.0163f, 20);
                                b.Box(V(0f, cy + 0.0195f, mz), V(0.018f, 0.006f, 0.016f), 0.002f);
                                b.Box(V(0.016f, y + 0.012f, mz), V(0.006f, 0.008f, 0.010f), 0.0015f);
                            }
                            b.Sub = 2; // main tube, objective bell and eyepiece
                            b.Cylinder(V(0f, cy, z - 0.110f), V(0f, cy, z + 0.100f), 0.0165f, 0.0165f, 22, true);
                            b.Cylinder(V(0f, cy, z + 0.100f), V(0f, cy, z + 0.135f), 0.0165f, 0.0262f, 22, true);
                            b.Tube(V(0f, cy, z + 0.135f), V(0f, cy, z + 0.200f), 0.0272f, 0.0238f, 24);
                            b.Cylinder(V(0f, cy, z - 0.110f), V(0f, cy, z - 0.135f), 0.0165f, 0.0212f, 22, true);
                            b.Cylinder(V(0f, cy, z - 0.135f), V(0f, cy, z - 0.190f), 0.0212f, 0.0218f, 22, true);
                            for (int i = 0; i < 5; i++) // eyepiece grip rings
                                b.Cylinder(V(0f, cy, z - 0.142f - i * 0.009f), V(0f, cy, z - 0.138f - i * 0.009f), 0.0226f, 0.0226f, 22, false);
                            b.Box(V(0f, cy + 0.016f, z), V(0.030f, 0.012f, 0.030f), 0.003f); // turret housing
                            b.Sub = 0; // elevation, windage and parallax knobs
                            b.Cylinder(V(0f, cy + 0.020f, z), V(0f, cy + 0.040f, z), 0.0128f, 0.0128f, 18, true);
                            b.Cylinder(V(0.016f, cy, z), V(0.034f, cy, z), 0.0112f, 0.0112f, 18, true);
                            b.Cylinder(V(-0.016f, cy, z - 0.004f), V(-0.031f, cy, z - 0.004f), 0.0135f, 0.0135f, 18, true);
                            b.Sub = 2;
                            for (int i = 0; i < 8; i++) // knob grain
                            {
                                float th = i * Mathf.PI / 4f;
                                b.Box(V(Mathf.Cos(th) * 0.0128f, cy + 0.033f, z + Mathf.Sin(th) * 0.0128f), V(0.0018f, 0.012f, 0.0018f), 0f);
                            }
                        });
                        // Scope: the eye point is at the eyepiece's rear, 19 cm behind z.
                        return V(0f, cy, z - 0.19f);
                    }
                case "minidot":
                    {
                        float cy = y + 0.0135f;
                        Piece("MiniDot", parent, b =>
                        {
                            b.Sub = 0;
                            b.Box(V(0f, y + 0.003f, z - 0.004f), V(0.024f, 0.006f, 0.034f), 0.002f);
                            b.Sub = 2;
                            b.Box(V(-0.0115f, cy + 0.0015f, z + 0.004f), V(0.0035f, 0.019f, 0.022f), 0.001f);
                            b.Box(V(0.0115f, cy + 0.0015f, z + 0.004f), V(0.0035f, 0.019f, 0.022f), 0.001f);
                            b.Box(V(0f, cy + 0.0105f, z + 0.004f), V(0.0265f, 0.0035f, 0.022f), 0.001f);
                            b.Box(V(0f, y + 0.0085f, z - 0.017f), V(0.024f, 0.006f, 0.010f), 0.0015f);
                            b.Sphere(V(0f, cy, z + 0.012f), 0.0009f, 8, 6);
                        });
                        // Minidot: the eye point is inside the window frame, 13.5 mm above the
                        // rail top.
                        return V(0f, cy, z + 0.004f);
                    }
            }
            // Any other id, "iron" among them, builds nothing and returns a point 20 mm above the
            // rail.
            return V(0f, y + 0.020f, z);
        }

        /// <summary>
        /// The device screwed onto the end of the barrel, built along +Z from
        /// the bare muzzle. Returns the muzzle point of the FINISHED thing.
        /// </summary>
        static Vector3 MuzzleDevice(Kit k, Transform parent, Vector3 at, float r, string bare)
        {
            // The device is read from the muzzle slot; null or "nomuzzle" falls back to the
            // caller's bare device. An id with no case below, such as "none", builds nothing.
            string id = k[AttachmentSlot.Muzzle];
            if (id == null || id == "nomuzzle") id = bare;
            float x = at.x, y = at.y, z = at.z;
            // A separate builder, so the device is its own object under parent; the double barrel
            // passes breakPivot so its devices tip with the barrels.
            var b = new MeshBuilder(4);
            // Starts as the bare muzzle point, so with no device that same point is returned.
            Vector3 muzzle = at;
            switch (id)
            {
                case "birdcage": // prongs to the sides and on top
                    b.Sub = 0;
                    // Eight-sided sleeve 46 mm long and 4.2 mm wider than the barrel, with prongs
                    // on both sides and the top from 17 to 39 mm out.
                    b.Prism(at, at + V(0f, 0f, 0.046f), r + 0.0042f, 8);
                    b.Sub = 2;
                    b.Box(V(x + r + 0.0043f, y, z + 0.028f), V(0.002f, 0.0045f, 0.022f), 0f);
                    b.Box(V(x - r - 0.0043f, y, z + 0.028f), V(0.002f, 0.0045f, 0.022f), 0f);
                    b.Box(V(x, y + r + 0.0043f, z + 0.028f), V(0.0045f, 0.002f, 0.022f), 0f);
                    muzzle = at + V(0f, 0f, 0.046f);
                    break;

                case "crown":
                    b.Sub = 0;
                    // A 6 mm lip flaring 6% past the barrel radius at its base.
                    b.Cylinder(at, at + V(0f, 0f, 0.006f), r * 1.06f, r, 14, true);
                    muzzle = at + V(0f, 0f, 0.006f);
                    break;

                case "lugs": // three lugs around a short collar
                    b.Sub = 0;
                    b.Cylinder(at, at + V(0f, 0f, 0.022f), r + 0.002f, r + 0.002f, 14, true);
                    b.Sub = 2;
                    for (int i = 0; i < 3; i++)
                    {
                        // Three lugs 120° apart, offset by 0.5 rad, 3 mm beyond the barrel radius
                        // at the collar's mid-length.
                        float a = i * Mathf.PI * 2f / 3f + 0.5f;
                        b.Box(V(x + Mathf.Cos(a) * (r + 0.003f), y + Mathf.Sin(a) * (r + 0.003f), z + 0.012f),
                              V(0.005f, 0.005f, 0.012f), 0f);
                    }
                    muzzle = at + V(0f, 0f, 0.022f);
                    break;

                case "suppressor":
                    {
                        // Sidearms get a smaller, shorter can.
                        bool small = k.def.sidearm;
                        // Sidearms get a 14.5 mm radius and a 125 mm length, others 18.5 mm and
                        // 170 mm.
                        float rr = small ? 0.0145f : 0.0185f;
                        float len = small ? 0.125f : 0.17f;
                        b.Sub = 0; // cap, with a taper into the tube
                        // The cap starts 4 mm behind the muzzle, tapering from just over the
                        // barrel radius to just under the can's.
                        b.Cylinder(at - V(0f, 0f, 0.004f), at + V(0f, 0f, 0.022f), r + 0.003f, rr - 0.002f, 16, true);
                        b.Sub = 2; // tube
                        b.Cylinder(at + V(0f, 0f, 0.022f), at + V(0f, 0f, len), rr, rr, 20, true);
                        b.Sub = 0; // front plate
                        b.Cylinder(at + V(0f, 0f, len), at + V(0f, 0f, len + 0.008f), rr * 0.97f, rr * 0.82f, 20, true);
                        for (int i = 0; i < 3; i++) // seam rings
                        {
                            // Three seam rings from 4 cm in, spaced (len − 0.06)/2: for a sidearm
                            // 0.0325 apart, at 0.04, 0.0725 and 0.105.
                            float sz = z + 0.04f + i * (len - 0.06f) * 0.5f;
                            b.Cylinder(V(x, y, sz), V(x, y, sz + 0.004f), rr + 0.0008f, rr + 0.0008f, 20, false);
                        }
                        // The returned point is the front plate's face, len + 8 mm: 0.133 for a
                        // sidearm, 0.178 otherwise.
                        muzzle = at + V(0f, 0f, len + 0.008f);
                        break;
                    }

                case "compensator": // ports in the top of a block
                    {
                        // Sidearm: a block 30 mm wide and 38 mm long; others: an eight-sided body
                        // 52 mm long, 6 mm over the barrel radius.
                        float h = k.def.sidearm ? 0.030f : r * 2f + 0.012f;
                        b.Sub = 0;
                        if (k.def.sidearm)
                            b.Box(V(x, y + 0.002f, z + 0.019f), V(h, 0.032f, 0.038f), 0.004f);
                        else
                            b.Prism(at, at + V(0f, 0f, 0.052f), r + 0.006f, 8);
                        b.Sub = 2;
                        // Three ports on the top, 12 mm apart from 10 mm in.
                        float topY = k.def.sidearm ? y + 0.018f : y + r + 0.0055f;
                        for (int i = 0; i < 3; i++)
                            b.Box(V(x, topY, z + 0.010f + i * 0.012f), V(0.009f, 0.002f, 0.006f), 0f);
                        muzzle = at + V(0f, 0f, k.def.sidearm ? 0.038f : 0.052f);
                        break;
                    }

                case "brake":
                    {
                        // Width and height follow the barrel radius: for the DMR's 10.5 mm, w =
                        // 0.039 and hgt = 0.030.
                        float w = r * 2f + 0.018f, hgt = r * 2f + 0.009f;
                        b.Sub = 0;
                        // Three blocks along the 78 mm length, with a smaller dark core running
                        // through them.
                        b.Box(V(x, y, z + 0.013f), V(w, hgt, 0.026f), 0.003f);
                        b.Box(V(x, y, z + 0.045f), V(w, hgt, 0.018f), 0.003f);
                        b.Box(V(x, y, z + 0.070f), V(w, hgt, 0.016f), 0.003f);
                        b.Sub = 2;
                        b.Box(V(x, y, z + 0.045f), V(w * 0.62f, hgt * 0.7f, 0.07f), 0f); // baffles
                        muzzle = at + V(0f, 0f, 0.078f);
                        break;
                    }

                case "choke":
                    b.Sub = 0;
                    // The choke tube starts 4 mm behind the muzzle, overlapping the barrel end,
                    // and runs 38 mm; four rings 7 mm apart.
                    b.Tube(at - V(0f, 0f, 0.004f), at + V(0f, 0f, 0.034f), r + 0.003f, r - 0.0015f, 18);
                    b.Sub = 2;
                    for (int i = 0; i < 4; i++)
                        b.Cylinder(V(x, y, z + 0.006f + i * 0.007f), V(x, y, z + 0.009f + i * 0.007f), r + 0.0038f, r + 0.0038f, 18, false);
                    muzzle = at + V(0f, 0f, 0.034f);
                    break;
            }
            // Only a device with geometry gets an object, named after its id.
            if (b.VertexCount > 0) b.Build("Muzzle_" + id, parent, Mats);
            return muzzle;
        }

        /// <summary>
        /// Whatever's bolted under the fore-end, as its own piece, plus the
        /// left hand's rest for it. y/z place the accessory; guardCenterY is the
        /// handguard's centre line, which the default hand rest hangs from.
        /// </summary>
        static void Underbarrel(Kit k, Transform parent, float y, float z, float guardCenterY,
                                float cupRoll = -28f)
        {
            // No underbarrel choice is treated as "nounder", which has no case, so the bare cup
            // rest is used.
            string id = k[AttachmentSlot.Underbarrel] ?? "nounder";
            // With nothing fitted the hand cups the handguard, rolled by cupRoll;
            // a vertical grip puts the hand on the grip itself.
            var rest = V(-0.002f, guardCenterY - 0.012f, z);
            // Default: the hand cups the guard 12 mm under its centre line at z, rolled by the
            // caller's angle.
            var roll  = Cup(cupRoll);

            switch (id)
            {
                // Vertical grip from 6 mm to 10 cm below y, with three rings and an end cap.
                case "vgrip":
                    {
                        Piece("VerticalGrip", parent, b =>
                        {
                            b.Sub = 2;
                            b.Box(V(0f, y - 0.004f, z), V(0.026f, 0.009f, 0.042f), 0.002f); // rail clamp
                            b.Sub = 1;
                            b.Cylinder(V(0f, y - 0.006f, z), V(0f, y - 0.100f, z - 0.006f), 0.0152f, 0.0172f, 14, true);
                            b.Sub = 2;
                            for (int i = 0; i < 3; i++)
                                b.Cylinder(V(0f, y - 0.032f - i * 0.022f, z - 0.002f), V(0f, y - 0.036f - i * 0.022f, z - 0.002f),
                                           0.0172f, 0.0172f, 14, false);
                            b.Cylinder(V(0f, y - 0.100f, z - 0.006f), V(0f, y - 0.105f, z - 0.006f), 0.019f, 0.019f, 14, true);
                        });
                        // The hand moves onto the grip, 5 cm down, held nearly upright (−3° pitch)
                        // instead of the cup roll.
                        rest = V(0f, y - 0.050f, z - 0.003f);
                        roll = Quaternion.Euler(-3f, 0f, 0f);
                        break;
                    }
                // Angled grip: a wedge from 4 cm behind z to 5 cm ahead.
                case "agrip":
                    {
                        Piece("AngledGrip", parent, b =>
                        {
                            b.Sub = 1;
                            b.Hexa(new[]
                            {
                                V(-0.012f, y - 0.006f, z - 0.035f), V(0.012f, y - 0.006f, z - 0.035f),
                                V(0.012f, y - 0.040f, z + 0.045f), V(-0.012f, y - 0.040f, z + 0.045f),
                                V(-0.012f, y + 0.001f, z - 0.040f), V(0.012f, y + 0.001f, z - 0.040f),
                                V(0.012f, y + 0.001f, z + 0.052f), V(-0.012f, y + 0.001f, z + 0.052f),
                            });
                            b.Sub = 2;
                            b.Box(V(0f, y - 0.030f, z + 0.030f), V(0.0255f, 0.004f, 0.020f), Quaternion.Euler(-23f, 0f, 0f), 0f);
                        });
                        // The hand cups the guard 65 mm behind z, just behind the angled grip,
                        // keeping the cup roll.
                        rest = V(-0.002f, guardCenterY - 0.013f, z - 0.065f);
                        break;
                    }
                // Laser box 6 cm forward of z with its lens at the front.
                case "laser":
                    {
                        Piece("Laser", parent, b =>
                        {
                            b.Sub = 2;
                            b.Box(V(0f, y - 0.004f, z + 0.060f), V(0.026f, 0.008f, 0.040f), 0.002f); // clamp
                            b.Box(V(0f, y - 0.016f, z + 0.060f), V(0.024f, 0.020f, 0.052f), 0.004f); // body
                            b.Sub = 0;
                            b.Cylinder(V(0.005f, y - 0.017f, z + 0.086f), V(0.005f, y - 0.017f, z + 0.090f), 0.0042f, 0.0042f, 12, true);
                            b.Cylinder(V(-0.006f, y - 0.017f, z + 0.086f), V(-0.006f, y - 0.017f, z + 0.089f), 0.0032f, 0.0032f, 10, true);
                            b.Box(V(-0.013f, y - 0.012f, z + 0.045f), V(0.003f, 0.008f, 0.012f), 0.001f); // power switch
                        });
                        // The emitter anchor is 2 mm ahead of the lens, which ends at z + 0.090.
                        k.p.laser = Anchor("LaserEmitter", parent, V(0.005f, y - 0.017f, z + 0.092f));
                        // The hand cups the guard 1 cm behind z, keeping the cup roll.
                        rest = V(-0.002f, guardCenterY - 0.012f, z - 0.010f);
                        break;
                    }
            }
            // Every path through the switch ends here, so any caller of Underbarrel gets its
            // leftAnchor set, replacing one set earlier.
            k.p.leftAnchor = Anchor("LeftRest", parent, rest, roll);
        }

        /// <summary>A row of raised slot ribs along one side.</summary>
        static void Slots(MeshBuilder b, float x, float y, float z0, float z1, int n, float h = 0.012f)
        {
            b.Sub = 2;
            // Divides z0..z1 into n equal cells and centres one rib in each, 55% of a cell long;
            // 0..0.1 with n = 4 gives ribs 13.75 mm long at 0.0125, 0.0375, 0.0625 and 0.0875. An
            // n of zero draws nothing.
            float step = (z1 - z0) / n;
            for (int i = 0; i < n; i++)
                b.Box(V(x, y, z0 + step * (i + 0.5f)), V(0.003f, h, step * 0.55f), 0f);
        }

        /// <summary>A magazine as its own piece, pivoting at its well, with a
        /// magwell anchor at the same pose and a grab point on the magazine.
        /// </summary>
        static Transform MagPivot(Kit k, Vector3 well, Quaternion rot, Vector3 grab, Quaternion grabRot, Action<MeshBuilder> draw)
        {
            var p = k.p;
            // MagWell and Mag start at the same pose under root, so the magazine can be moved away
            // and later returned to the magWell pose.
            p.magWell = Anchor("MagWell", p.root, well, rot);
            var pivot = Anchor("Mag", p.root, well, rot);
            var b = new MeshBuilder(4);
            // The caller's draw runs against a fresh builder, so the magazine is its own mesh.
            draw(b);
            var go = b.Build("MagMesh", pivot, Mats);
            // magMesh keeps the built magazine mesh; the grab point is a child of the pivot, so it
            // moves with the magazine.
            p.mag = pivot; p.magMesh = go.GetComponent<MeshFilter>().sharedMesh;
            p.magGrab = Anchor("MagGrab", pivot, grab, grabRot);
            return pivot;
        }

        /// <summary>The rifle / SMG pistol grip with finger grooves.</summary>
        static void PistolGrip(MeshBuilder b, int sub = 1)
        {
            // Grip body in the given sub, polymer by default; the grooves and bottom rib are
            // always dark.
            b.Sub = sub;
            b.Taper(V(0f, -0.066f, -0.020f), new Vector2(0.031f, 0.046f),
                    V(0f, 0.040f, 0.011f), new Vector2(0.033f, 0.052f), Quaternion.identity);
            b.Sub = 2;
            // Four grooves 21 mm apart, each step 5.5 mm forward to follow the grip's lean,
            // pitched 16°.
            for (int i = 0; i < 4; i++) // finger grooves
                b.Box(V(0f, -0.045f + i * 0.021f, 0.013f + i * 0.0055f), V(0.0335f, 0.003f, 0.012f), Quaternion.Euler(16f, 0f, 0f), 0f);
            b.Box(V(0f, -0.068f, -0.021f), V(0.034f, 0.006f, 0.050f), 0.002f); // bottom rib
        }

        /// <summary>Trigger guard and trigger in the dark colour.</summary>
        static void TriggerGroup(MeshBuilder b, float y, float z)
        {
            // A guard bar 19 mm below y, a front loop 33 mm ahead of z, and a trigger pitched
            // −12°.
            b.Sub = 2;
            b.Box(V(0f, y - 0.019f, z), V(0.012f, 0.005f, 0.075f), 0f);
            b.Box(V(0f, y - 0.006f, z + 0.033f), V(0.012f, 0.028f, 0.005f), 0f);
            b.Box(V(0f, y - 0.010f, z + 0.005f), V(0.005f, 0.020f, 0.006f), Quaternion.Euler(-12f, 0f, 0f), 0f);
        }

        // Case body + base. One mesh per kind, cached for the run.
        static readonly Dictionary<CasingKind, Mesh> _casings = new Dictionary<CasingKind, Mesh>();

        /// <summary>
        /// Boolean form: true gives a shell, false a spent rifle case.
        /// </summary>
        public static Mesh CasingMesh(bool shell) =>
            CasingMesh(shell ? CasingKind.Shell : CasingKind.Rifle);

        /// <summary>One caliber's case: the body is one sub-mesh and the base
        /// another. Cached for the run, so every ejected case of a kind shares
        /// one mesh. The live kinds add the bullet past the mouth.</summary>
        public static Mesh CasingMesh(CasingKind kind)
        {
            // Returns the cached mesh unless there is none or Unity reports it destroyed; in those
            // cases it is rebuilt and replaces the entry.
            if (_casings.TryGetValue(kind, out var m) && m != null) return m;
            // Two subs: 0 is the case body, 1 its base.
            var b = new MeshBuilder(2);
            switch (kind)
            {
                case CasingKind.Shell: // 12 gauge hull with its head
                    // Hull 50 mm up from the origin; the head below it is a 10.1 mm step and then
                    // a 1.5 mm rim at 11 mm.
                    b.Sub = 0; b.Cylinder(V(0, 0, 0), V(0, 0.050f, 0), 0.0095f, 0.0095f, 12, true);
                    b.Sub = 1; b.Cylinder(V(0, -0.016f, 0), V(0, 0, 0), 0.0101f, 0.0101f, 12, true);
                    b.Cylinder(V(0, -0.0175f, 0), V(0, -0.016f, 0), 0.011f, 0.011f, 12, true); break;
                case CasingKind.Pistol:       // 9mm
                // Live pistol rounds share the case and add a bullet.
                case CasingKind.LivePistol:
                    b.Sub = 0;
                    b.Cylinder(V(0, 0, 0), V(0, 0.0190f, 0), 0.0049f, 0.0047f, 10, true);
                    b.Sub = 1; b.Cylinder(V(0, -0.0015f, 0), V(0, 0, 0), 0.0050f, 0.0050f, 10, true);
                    // The bullet, 10 mm past the mouth and narrowing to 2.2 mm, is drawn while Sub
                    // is still 1, so it takes the base material.
                    if (kind == CasingKind.LivePistol) // the bullet carries past the mouth
                        b.Cylinder(V(0, 0.0190f, 0), V(0, 0.0290f, 0), 0.0046f, 0.0022f, 10, true);
                    break;
                case CasingKind.Revolver:     // longer than it is wide
                    b.Sub = 0;
                    // A 29 mm case with a 6.7 mm rim; the revolver's chambered and speedloader
                    // rounds use it.
                    b.Cylinder(V(0, 0, 0), V(0, 0.0290f, 0), 0.0058f, 0.0057f, 10, true);
                    b.Sub = 1; b.Cylinder(V(0, -0.0016f, 0), V(0, 0, 0), 0.0067f, 0.0067f, 10, true);
                    break;
                case CasingKind.Magnum:       // long bottleneck
                    b.Sub = 0;
                    // Body, shoulder and neck stacked along +Y to 68 mm.
                    b.Cylinder(V(0, 0, 0), V(0, 0.0500f, 0), 0.0074f, 0.0072f, 12, true);
                    b.Cylinder(V(0, 0.0500f, 0), V(0, 0.0580f, 0), 0.0072f, 0.0047f, 12, true);
                    b.Cylinder(V(0, 0.0580f, 0), V(0, 0.0680f, 0), 0.0047f, 0.0047f, 12, true);
                    b.Sub = 1; b.Cylinder(V(0, -0.0020f, 0), V(0, 0, 0), 0.0075f, 0.0075f, 12, true);
                    break;
                // Rifle, LiveRifle and any kind without its own case land here.
                default: // rifle bottleneck
                    b.Sub = 0;
                    b.Cylinder(V(0, 0, 0), V(0, 0.0320f, 0), 0.0048f, 0.0046f, 10, true);
                    b.Cylinder(V(0, 0.0320f, 0), V(0, 0.0360f, 0), 0.0046f, 0.0033f, 10, true);
                    b.Cylinder(V(0, 0.0360f, 0), V(0, 0.0410f, 0), 0.0033f, 0.0033f, 10, true);
                    b.Sub = 1; b.Cylinder(V(0, -0.0020f, 0), V(0, 0, 0), 0.0049f, 0.0049f, 10, true);
                    // The live rifle bullet also goes into Sub 1.
                    if (kind == CasingKind.LiveRifle) // the bullet
                        b.Cylinder(V(0, 0.0410f, 0), V(0, 0.0580f, 0), 0.0029f, 0.0006f, 10, true);
                    break;
            }
            m = b.ToMesh("Casing" + kind);
            // Stored under its kind, so later calls for that kind return this same mesh.
            _casings[kind] = m;
            return m;
        }

        static GameObject Round(string name, Transform parent, CasingKind kind, Vector3 pos, Quaternion rot)
        {
            // A casing object at a given pose under parent; the casing is built along +Y, so the
            // chambered rounds pass Euler(90, 0, 0) to point it along +Z.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.AddComponent<MeshFilter>().sharedMesh = CasingMesh(kind);
            // Brass for the case body and dark for the base, in casing sub order.
            go.AddComponent<MeshRenderer>().sharedMaterials = new[] { A.brass, A.weaponDark };
            return go;
        }

        // ═══════════════════════════ Hands and arms ═══════════════════════════

        /// <summary>A gloved fist with fingers and thumb curled, plus the cuff.</summary>
        public static GameObject BuildFist(string name, Transform parent, bool left)
        {
            // side mirrors x offsets and yaw for the left hand.
            float side = left ? -1f : 1f;
            var b = new MeshBuilder(2);
            b.Sub = 0;
            // Palm as a flattened sphere yawed 15°, mirrored for the left hand.
            b.Sphere(V(0.016f * side, 0.002f, -0.010f), V(0.026f, 0.050f, 0.040f), Quaternion.Euler(0f, 15f * side, 0f), 14, 10);
            // Four fingers stacked 21 mm apart from y 0.033 down; the last one is thinner, 8.5 mm
            // against 10.5 mm.
            for (int i = 0; i < 4; i++) // fingers with knuckles
            {
                float fy = 0.033f - i * 0.021f;
                float fr = i == 3 ? 0.0085f : 0.0105f;
                // Each finger is a limb running from the palm's outer edge across and forward,
                // with a sphere 15% wider than the finger at its knuckle.
                b.Limb(V(0.026f * side, fy, 0.012f), V(-0.012f * side, fy - 0.002f, 0.032f), fr, fr * 0.92f, 10);
                b.Sphere(V(0.030f * side, fy, -0.004f), fr * 1.15f, 10, 6);
            }
            b.Limb(V(-0.006f * side, 0.038f, -0.026f), V(-0.022f * side, 0.050f, 0.016f), 0.012f, 0.0095f, 10); // thumb
            // Two cylinders running back from the wrist form the cuff; Sub is still 0 here, so
            // they take the glove material.
            b.Cylinder(V(0.012f * side, -0.018f, -0.035f), V(0.020f * side, -0.045f, -0.075f), 0.029f, 0.031f, 14, true);
            b.Cylinder(V(0.019f * side, -0.040f, -0.067f), V(0.022f * side, -0.050f, -0.085f), 0.033f, 0.034f, 14, true);
            // Glove and sleeve materials for subs 0 and 1; shadows are off, as on the weapon.
            var go = b.Build(name, parent, new[] { A.glove, A.sleeve });
            go.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        /// <summary>Forearm: glove cuff, then a sleeve of length <paramref name="len"/> with folds.</summary>
        public static GameObject BuildForearm(string name, Transform parent, float len)
        {
            var b = new MeshBuilder(2);
            b.Sub = 0; // glove cuff
            // The glove cuff flares from 28 to 36 mm over the first 10 cm, ending in a 38 mm band.
            b.Cylinder(V(0f, 0f, 0f), V(0f, 0f, 0.100f), 0.028f, 0.036f, 16, true);
            b.Cylinder(V(0f, 0f, 0.100f), V(0f, 0f, 0.115f), 0.038f, 0.038f, 16, true);
            b.Box(V(0f, 0.036f, 0.060f), V(0.030f, 0.006f, 0.018f), 0.002f);
            b.Sub = 1; // sleeve
            // The sleeve starts at 0.10, overlapping the cuff.
            b.Cylinder(V(0f, 0f, 0.100f), V(0f, 0f, 0.145f), 0.043f, 0.045f, 18, true);
            b.Cylinder(V(0f, 0f, 0.145f), V(0f, 0f, 0.150f), 0.045f, 0.041f, 18, false);
            // The sleeve swells from 41 mm at 0.14 to 50 mm at 55% of len, then eases to 46 mm 3
            // cm past len.
            float mid = len * 0.55f;
            b.Cylinder(V(0f, 0f, 0.140f), V(0f, 0f, mid), 0.041f, 0.050f, 18, true);
            b.Cylinder(V(0f, 0f, mid), V(0f, 0f, len + 0.03f), 0.049f, 0.046f, 18, true);
            for (int i = 0; i < 4; i++) // folds
            {
                // Four folds from 0.18, spaced (len − 0.2)/4. Each fold's radius follows the
                // sleeve profile at its z plus 3.2 mm so it stands proud: before mid it
                // interpolates 41–50 mm by fz/mid, after it uses 49 mm. With len 0.3: mid 0.165,
                // folds at 0.18, 0.205, 0.23 and 0.255, all past mid, radius 52.2 mm.
                float fz = 0.18f + i * (len - 0.2f) / 4f;
                float fr = (fz < mid ? Mathf.Lerp(0.041f, 0.050f, fz / mid) : 0.049f) + 0.0032f;
                // Odd folds shift 3 mm in x so they do not line up.
                b.Cylinder(V(0.003f * (i % 2), -0.002f, fz), V(0f, -0.002f, fz + 0.022f), fr, fr - 0.001f, 18, false);
            }
            var go = b.Build(name, parent, new[] { A.glove, A.sleeve });
            go.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        /// <summary>Upper arm: a sleeve of length <paramref name="len"/> with folds.</summary>
        public static GameObject BuildUpperArm(string name, Transform parent, float len)
        {
            // One sub, for the sleeve material.
            var b = new MeshBuilder(1);
            // Sleeve tapering from 60 to 50 mm, from 6 cm behind the origin to len.
            b.Cylinder(V(0f, 0f, -0.06f), V(0f, 0f, len), 0.060f, 0.050f, 18, true);
            for (int i = 0; i < 3; i++)
            {
                // Three folds at 45%, 62% and 79% of len, each 2 mm slimmer than the last.
                float fz = len * (0.45f + i * 0.17f);
                b.Cylinder(V(0f, 0f, fz), V(0f, 0f, fz + 0.03f), 0.057f - i * 0.002f, 0.056f - i * 0.002f, 18, false);
            }
            var go = b.Build(name, parent, new[] { A.sleeve });
            go.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        /// <summary>
        /// A 50 mm sphere, slightly longer along Z, in the sleeve material with shadows off.
        /// </summary>
        public static GameObject BuildElbow(string name, Transform parent)
        {
            var b = new MeshBuilder(1);
            b.Sphere(V(0f, 0f, 0f), V(0.050f, 0.050f, 0.052f), Quaternion.identity, 16, 10);
            var go = b.Build(name, parent, new[] { A.sleeve });
            go.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        /// <summary>
        /// A jagged star for the muzzle flash, shaped by <paramref name="seed"/>.
        /// The ink version is the same outline, slightly larger.
        /// </summary>
        public static Mesh StarMesh(int seed, float scale, bool ink)
        {
            // Seeded generator: the same seed always yields the same star, so a paper and an ink
            // mesh from one seed and scale share an outline.
            var rng = new System.Random(seed);
            float R() => (float)rng.NextDouble();
            // Next(4) is 0 to 3, so a star has 7 to 10 points.
            int points = 7 + rng.Next(4);
            // Twice as many vertices as points: even indices are tips, odd ones valleys.
            var ring = new Vector2[points * 2];
            float start = R() * Mathf.PI * 2f;
            for (int i = 0; i < points * 2; i++)
            {
                // Evenly spaced from a random start angle, each jittered by up to ±0.125 rad.
                float ang = start + (float)i / (points * 2) * Mathf.PI * 2f + (R() - 0.5f) * 0.25f;
                // Tips reach 55–100% of scale, valleys 18–30%.
                float rad = i % 2 == 0 ? Mathf.Lerp(0.55f, 1f, R()) : Mathf.Lerp(0.18f, 0.3f, R());
                ring[i] = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * rad * scale;
            }
            // Ink enlarges the finished ring by 18% after all random draws are made, so the draws,
            // and with them the outline, match the paper version.
            if (ink)
            {
                for (int i = 0; i < ring.Length; i++)
                    ring[i] *= 1.18f;
            }
            var b = new MeshBuilder(1);
            // A flat polygon at the origin with no rotation.
            b.Polygon(Vector3.zero, ring, Quaternion.identity, 0f);
            return b.ToMesh(ink ? "FlashInk" : "FlashPaper");
        }

        // ═══════════════════════════════ Helpers ═══════════════════════════════

        static Transform Anchor(string name, Transform parent, Vector3 pos, Quaternion rot)
        {
            // An empty transform used as a named point or pivot.
            var t = new GameObject(name).transform;
            // false keeps the values set on the next two lines as local, not world.
            t.SetParent(parent, false);
            t.localPosition = pos;
            t.localRotation = rot;
            return t;
        }
        /// <summary>
        /// Same, with no rotation.
        /// </summary>
        static Transform Anchor(string name, Transform parent, Vector3 pos) => Anchor(name, parent, pos, Quaternion.identity);

        /// <summary>Creates a named piece and runs <paramref name="draw"/> against its mesh builder.</summary>
        static Transform Piece(string name, Transform parent, Vector3 pos, Quaternion rot, Action<MeshBuilder> draw)
        {
            // The transform exists even if draw writes nothing; a mesh is built under it only when
            // there are vertices.
            var t = Anchor(name, parent, pos, rot);
            var b = new MeshBuilder(4);
            draw(b);
            // The mesh object takes the piece's name plus "Mesh" and sits under the piece, so
            // moving the piece moves the mesh.
            if (b.VertexCount > 0) b.Build(name + "Mesh", t, Mats);
            return t;
        }
        static Transform Piece(string name, Transform parent, Action<MeshBuilder> draw) =>
            Piece(name, parent, Vector3.zero, Quaternion.identity, draw);

        /// <summary>
        /// Short constructor used for the positions and sizes throughout this class.
        /// </summary>
        static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

        /// <summary>Build state: the weapon, its chosen attachments and the parts being filled in.</summary>
        class Kit
        {
            /// <summary>
            /// def and att are read through the indexer below; p collects the results; body is the
            /// shared receiver builder.
            /// </summary>
            public WeaponDef def;
            public IDictionary<AttachmentSlot, string> att;
            public WeaponParts p;
            public MeshBuilder body;

            /// <summary>The chosen attachment for a slot, or the weapon's default
            /// when nothing valid is chosen.</summary>
            public string this[AttachmentSlot s]
            {
                // Falls back to def.Default(s) when there is no choice map, no entry, an empty
                // entry, a slot the weapon lacks, or an id outside def.options[s]. Has(s) is
                // tested before options[s] is indexed, so that lookup is reached only for slots
                // the weapon has.
                get
                {
                    if (att == null || !att.TryGetValue(s, out var id) || string.IsNullOrEmpty(id)
                        || !def.Has(s) || Array.IndexOf(def.options[s], id) < 0)
                        return def.Default(s);
                    // Only ids listed in the weapon's options reach callers this way; everything
                    // else has been replaced by the default above.
                    return id;
                }
            }
        }
    }
}
