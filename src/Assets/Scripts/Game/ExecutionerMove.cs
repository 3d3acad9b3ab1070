/*
 * A scripted takedown in which the actor grabs the victim's collar with the left hand, draws a
 * pistol from the hip, presses it to the victim's head, fires at Shot and then lowers it. The
 * constructor fixes the timing, camera and keyframed body curves for both figures, and Begin adds
 * the gun's own curves and shows the pistol. Each frame the layer, prop and hand overrides adjust
 * poses, place the pistol and drive both figures' arms toward targets, while Events fires sounds
 * and effects at set times. Once the victim stops being live, the head frame and collar point are
 * frozen, so the gun and left hand keep the positions captured before death.
 */
namespace Graphite.Game
{
    using UnityEngine;

    internal sealed class ExecutionerMove : TakedownMove
    {
        public override string Id { get { return "executioner"; } }

        /// <summary>
        /// Timeline marks on the same clock as the t passed to every override: the draw begins at
        /// Draw, the muzzle is pressed home by Press, and the kill lands at Shot.
        /// </summary>
        const float Draw = 0.44f;
        const float Press = 0.84f;
        const float Shot = 1.27f;
        const float Drop = 0.5f;

        /// <summary>
        /// Gun curves for the draw (_g) and the lowered hold (_low), read in the actor's chest
        /// space; they are built in Begin.
        /// </summary>
        Curve _gPos; Curve _gRot;
        Curve _lowPos; Curve _lowRot;
        Vector3 _muzzleOnHead;
        Vector3 _muzzleDir;
        Matrix4x4 _headAtShot;
        bool _headKnown;
        Vector3 _collarAtShot;

        public ExecutionerMove()
        {
            Duration = 2.6f;
            KillTime = Shot;
            // The slowed window, 1.22 to 1.5, brackets Shot at 1.27, so the shot itself plays
            // slowed.
            SlowFrom = 1.22f; SlowTo = 1.5f; SlowScale = 0.2f;
            Arrive = 0.28f;
            DropTime = 0.5f;
            dropRest = new Vector3(0.42f, 0f, 0.38f);
            dropYaw = 35f;
            cam = new CamProfile { az = 124f, el = 7f, dist = 2.15f, push = 0.3f, orbit = 10f, fov = 54f };

            // Each Curve lists groups of four numbers: a key time followed by a three-component
            // value.
            actor.root = new Curve(
                0f, 0f, 0f, -0.95f,
                0.28f, -0.02f, 0f, -0.58f,
                0.45f, -0.02f, 0f, -0.66f,
                0.9f, 0f, 0f, -0.64f,
                1.3f, 0f, 0f, -0.64f,
                1.9f, 0f, 0f, -0.68f);
            actor.yaw = new Curve(
                0f, 0f, 0f, 0f,
                0.45f, -6f, 0f, 0f,
                0.9f, 4f, 0f, 0f,
                1.9f, 0f, 0f, 0f);
            actor.hips = new Curve(
                0f, 0f, -0.08f, 0.03f,
                0.45f, 0f, -0.1f, -0.01f,
                0.9f, 0f, -0.07f, 0f,
                1.3f, 0f, -0.06f, 0f,
                2f, 0f, -0.03f, 0f);
            actor.hipRot = new Curve(
                0f, 6f, 0f, 0f,
                0.45f, -4f, -6f, 0f,
                0.9f, 2f, 8f, 0f,
                1.6f, 4f, 4f, 0f,
                2.6f, 0f, 0f, 0f);
            actor.chest = new Curve(
                0f, 16f, 0f, 0f,
                0.28f, 10f, -4f, 0f,
                0.45f, -6f, -10f, 0f,
                0.75f, 2f, 6f, 0f,
                1.2f, 6f, 10f, 0f,
                Shot, 4f, 10f, 0f,
                1.36f, -2f, 12f, 0f,
                1.75f, 10f, 4f, 0f,
                2.6f, 4f, 0f, 0f);
            actor.head = new Curve(
                0f, -8f, 0f, 0f,
                0.5f, 0f, -6f, 0f,
                0.9f, 10f, 4f, 0f,
                Shot, 8f, 4f, 0f,
                1.75f, 26f, 0f, 0f,
                2.6f, 12f, 0f, 0f);
            actor.footL = new Curve(
                0f, -0.12f, 0f, -0.85f,
                0.12f, -0.13f, 0.07f, -0.68f,
                0.24f, -0.15f, 0f, -0.52f);
            actor.footR = new Curve(
                0f, 0.13f, 0f, -1.06f,
                0.2f, 0.13f, 0f, -1.04f,
                0.32f, 0.15f, 0.06f, -0.94f,
                Draw, 0.16f, 0f, -0.86f);
            actor.footRotL = Curve.Const(0f, -4f, 0f);
            actor.footRotR = Curve.Const(0f, 22f, 0f);

            vic.root = new Curve(
                0f, 0f, 0f, 0f,
                0.45f, 0f, 0f, -0.1f,
                Shot, 0f, 0f, -0.08f);
            vic.hips = new Curve(
                0f, 0f, -0.02f, 0f,
                0.42f, 0f, -0.04f, -0.06f,
                0.9f, 0f, -0.08f, -0.01f,
                Shot, 0f, -0.09f, 0f);
            vic.hipRot = new Curve(
                0f, 0f, 0f, 0f,
                0.42f, -8f, 0f, 0f,
                0.9f, 6f, 0f, 0f);
            vic.chest = new Curve(
                0f, 4f, 0f, 0f,
                0.4f, -14f, 0f, 0f,
                0.6f, -6f, -6f, 4f,
                0.92f, 6f, 0f, 0f,
                Shot, 8f, 2f, 0f);
            vic.head = new Curve(
                0f, 0f, 0f, 0f,
                0.38f, -22f, 0f, 0f,
                0.55f, -8f, 10f, 0f,
                0.75f, 2f, 18f, 0f,
                Press, 6f, 4f, 0f,
                0.98f, 14f, 0f, 0f,
                Shot, 16f, 2f, 0f);
            vic.footL = new Curve(
                0f, -0.11f, 0f, 0f,
                0.36f, -0.11f, 0f, 0f,
                0.46f, -0.12f, 0.04f, -0.03f,
                0.54f, -0.12f, 0f, -0.05f);
            vic.footR = new Curve(
                0f, 0.11f, 0f, 0f,
                0.3f, 0.11f, 0f, 0f,
                0.4f, 0.12f, 0.06f, -0.1f,
                0.48f, 0.14f, 0f, -0.18f);
        }

        public override void Begin(TakedownScene s)
        {
            base.Begin(s);
            var brute = s.V.m.brute;
            // Where the muzzle touches, as a point in the victim's head frame; the brute build
            // uses a slightly lower, shallower offset.
            _muzzleOnHead = brute
                ? new Vector3(0.01f, 0.11f, -0.11f)
                : new Vector3(0.01f, 0.13f, -0.135f);
            // Barrel direction in the move's frame, turned into world space by S.frame in Props;
            // it tilts a little downward.
            _muzzleDir = new Vector3(0.03f, -0.2f, 1f).normalized;
            // The gun holds still until Draw, then swings forward and up by 0.7, while its
            // rotation eases from 90 degrees of pitch to 0.
            _gPos = new Curve(
                0f, 0.22f, -0.1f, 0.06f,
                Draw, 0.22f, -0.1f, 0.06f,
                0.56f, 0.24f, -0.06f, 0.22f,
                0.7f, 0.18f, 0.12f, 0.32f);
            _gRot = new Curve(
                0f, 90f, 0f, 0f,
                Draw, 90f, 0f, 0f,
                0.56f, 30f, -6f, 0f,
                0.7f, 0f, -10f, 0f);
            _lowPos = new Curve(
                0f, 0.2f, -0.02f, 0.38f,
                1.9f, 0.19f, -0.06f, 0.36f,
                2.6f, 0.2f, -0.08f, 0.34f);
            _lowRot = new Curve(
                0f, 34f, -4f, 0f,
                2.6f, 40f, -4f, 0f);
            s.props.pistol.gameObject.SetActive(true);
            // Cleared so HeadFrame captures a new frame after this victim dies.
            _headKnown = false;
        }

        protected override void VictimLayers(float t, ref BodyPose p)
        {
            // Weight set by the four times from 0.6 to Shot; it scales the tremor noise on the
            // victim's chest and head.
            float shock = Tween.Bump(t, 0.6f, 0.8f, 1.25f, Shot);
            p.chest += Tween.N3(t * 9f, 2.2f, new Vector3(1.5f, 2f, 1.5f)) * shock;
            p.head += Tween.N3(t * 10f, 6.1f, new Vector3(2f, 3f, 2f)) * shock;
            // Tips the head 6 degrees as the muzzle is pressed in, between Press and 0.96.
            p.head.x += 6f * Tween.S(t, Press, 0.96f);
        }

        protected override void ActorLayers(float t, ref BodyPose p)
        {
            // A recoil jolt at Shot that rocks the actor's chest back.
            float kick = Tween.Jolt(t, Shot, 0.01f, 0.12f);
            p.chest += new Vector3(-4f, 2f, 0f) * kick;
        }

        // The victim's head frame while alive; once dead, the frame first seen after death is kept.
        Matrix4x4 HeadFrame()
        {
            if (S.victimLive)
            {
                // Clearing the flag on every live frame ensures the frozen frame is the first one
                // read after death.
                _headKnown = false;
                return S.V.m.head.localToWorldMatrix;
            }
            if (!_headKnown)
            {
                _headAtShot = S.V.m.head.localToWorldMatrix;
                _headKnown = true;
            }
            return _headAtShot;
        }

        protected override void Props(float t)
        {
            var pistol = S.props.pistol;
            var A = S.A;
            // The holster grip sits at the right hip, with the barrel pointing down along the
            // hips.
            Vector3 hipsGrip = A.Hips(0.2f, -0.06f, 0.02f);
            Quaternion hipsGun = A.m.hips.rotation * Quaternion.LookRotation(Vector3.down, Vector3.forward);
            float up = Tween.S(t, Draw, 0.52f);
            // Between Draw and 0.52 the hand lifts up to 0.1 along the hips' up axis.
            Vector3 handUp = hipsGrip + A.HipsDir(Vector3.up) * 0.1f * up;
            float arr = Tween.S(t, 0.48f, 0.6f);
            // Between 0.48 and 0.6 the gun moves from the hip to the chest-space draw curve.
            Vector3 pos = Vector3.Lerp(handUp, A.Chest(_gPos[t]), arr);
            Quaternion rot = Quaternion.Slerp(hipsGun, A.m.chest.rotation * Quaternion.Euler(_gRot[t]), arr);
            // From Draw on, a second target is built that puts the muzzle on the victim's head.
            if (t >= Draw)
            {
                Matrix4x4 headFrame = HeadFrame();
                Vector3 muzzle = headFrame.MultiplyPoint3x4(_muzzleOnHead);
                Vector3 dW = S.frame * _muzzleDir;
                // The up vector is kept perpendicular to both the barrel and the actor's chest
                // right, and is flipped whenever it points down so the gun never rolls upside
                // down.
                Vector3 cross = Vector3.Cross(dW, A.m.chest.right).normalized;
                if (Vector3.Dot(cross, Vector3.up) < 0f)
                {
                    cross = -cross;
                }
                Quaternion head = Quaternion.LookRotation(dW, cross);
                float kick = Tween.Jolt(t, Shot, 0.012f, 0.09f);
                // A negative pitch about the local x axis lifts the muzzle for recoil.
                head *= Quaternion.Euler(-28f * kick, 0f, 0f);
                // The grip goes where the rotated grip-to-muzzle offset puts the muzzle on the
                // contact point, backed off along the barrel by 0.004, plus up to 0.06 with kick,
                // plus 0.006 once pressed; at a kick of 1 after 0.94 that is 0.07 back.
                Vector3 gripAt = muzzle - head * (S.props.pistolMuzzle - S.props.pistolGrip) - dW * (0.004f + 0.06f * kick) - dW * 0.006f * Tween.S(t, Press, 0.94f);
                // The head-aimed pose takes over between 0.68 and Press.
                float press = Tween.S(t, 0.68f, Press);
                pos = Vector3.Lerp(pos, gripAt, press);
                rot = Quaternion.Slerp(rot, head, press);
                // Between 1.49 and 1.87, after the shot, the gun is lowered to the chest-space low
                // curves.
                float low = Tween.S(t, 1.49f, 1.87f);
                pos = Vector3.Lerp(pos, A.Chest(_lowPos[t]), low);
                rot = Quaternion.Slerp(rot, A.m.chest.rotation * Quaternion.Euler(_lowRot[t]), low);
            }
            TakedownScene.PlaceGrip(pistol, S.props.pistolGrip, pos, rot);
        }

        protected override void ActorHands(float t)
        {
            var A = S.A;
            var V = S.V;
            // Left-hand target: the victim's collar while live, and after death the last collar
            // point stored below, so the hand does not follow the falling body.
            Vector3 live = S.victimLive ? V.Chest(-0.01f, 0.43f, -0.1f) : _collarAtShot;
            if (S.victimLive)
            {
                _collarAtShot = live;
            }
            Vector3 rest = TakedownMove.RestHand(A, -1);
            // Reaches the collar between 0.04 and 0.28, pulls back to the actor's chest from 1.29
            // to 1.57, then returns to rest by 2.07.
            Vector3 L = Vector3.Lerp(rest, live, Tween.S(t, 0.04f, 0.28f));
            L = Vector3.Lerp(L, A.Chest(-0.3f, 0.05f, 0.3f), Tween.S(t, 1.29f, 1.5699999f));
            L = Vector3.Lerp(L, rest, Tween.S(t, 1.5699999f, 2.07f));
            // Rises from 0.05 to 0.3 and falls away from Shot to 1.67; it bends the elbow hints
            // toward the neck grip.
            float neckElbow = Tween.S(t, 0.05f, 0.3f) * (1f - Tween.S(t, Shot, 1.67f));
            Vector3 poleL = Vector3.Lerp(TakedownMove.RestPole(A, -1), A.ChestVec(-0.7f, 0.5f, -0.4f), neckElbow);
            A.Arm(-1, L, poleL, Vector3.Lerp(A.ChestVec(0, 0, 1), A.ChestVec(1, 0, 0), neckElbow));
            var pistol = S.props.pistol;
            // Reads the pistol's current transform, so the right hand follows wherever the pistol
            // was last placed.
            Vector3 grip = pistol.TransformPoint(S.props.pistolGrip);
            // The hand travels from rest to the grip between 0.2 and Draw; its direction hints
            // then follow the pistol's own axes.
            Vector3 R = Vector3.Lerp(TakedownMove.RestHand(A, 1), grip, Tween.S(t, 0.2f, Draw));
            Vector3 poleR = Vector3.Lerp(A.ChestVec(0, 0, 1), pistol.TransformDirection(new Vector3(0f, 1, -0.25f)), Tween.S(t, 0.3f, Draw));
            Vector3 poleRH = Vector3.Lerp(TakedownMove.RestPole(A, 1), A.ChestVec(0.9f, -0.5f, -0.6f), Tween.S(t, Draw, 0.8f));
            A.Arm(1, R, poleRH, poleR);
        }

        protected override void VictimHands(float t)
        {
            var V = S.V;
            // The hands start at the scene's stored start points in chest space, clamp out to the
            // sides between 0.3 and 0.46, then rise toward the top targets from 0.56 to 0.86.
            Vector3 onNeck = V.Chest(S.startHandR);
            Vector3 onNeckL = V.Chest(S.startHandL);
            Vector3 clamp = V.Chest(0.45f, 0.02f, 0.16f);
            Vector3 clampL = V.Chest(-0.44f, 0.06f, 0.12f);
            Vector3 top = V.Chest(0.27f, 0.6f, 0.13f);
            Vector3 topL = V.Chest(-0.27f, 0.62f, 0.13f);
            float seize = Tween.S(t, 0.3f, 0.46f);
            float go = Tween.S(t, 0.56f, 0.86f);
            // Noise fading in from 0.8, added to one hand and subtracted from the other so the two
            // shake in opposite directions.
            Vector3 jolt = Tween.N3(t * 9f, 9.9f, new Vector3(0.01f, 0.012f, 0.01f)) * Tween.S(t, 0.8f, 0.9f);
            Vector3 R = Vector3.Lerp(Vector3.Lerp(onNeck, clamp, seize), top, go) + jolt;
            Vector3 L = Vector3.Lerp(Vector3.Lerp(onNeckL, clampL, seize), topL, go) - jolt;
            V.Arm(1, R, V.ChestVec(0.9f, -1f, -0.1f), Vector3.Lerp(V.ChestVec(0, 0, 1), V.ChestVec(-1, 0, 0), go));
            V.Arm(-1, L, V.ChestVec(-0.9f, -1f, -0.1f), Vector3.Lerp(V.ChestVec(0, 0, 1), V.ChestVec(1, 0, 0), go));
        }

        public override void Events(float t0, float t1)
        {
            var V = S.V;
            // Each cue plays once, in the frame whose step from t0 to t1 reaches its time.
            if (TakedownMove.At(t0, t1, 0.03f))
            {
                GameAudio.Play3D("swing", S.M(0f, 1.3f, -0.6f), 0.45f, 2f, 30f, 0.05f);
            }
            if (TakedownMove.At(t0, t1, 0.27f))
            {
                GameAudio.Play3D("step", S.M(-0.13f, 0f, -0.44f), 0.5f, 2f, 25f, 0.05f);
                GameAudio.Play3D("hit", V.Chest(0f, 0.43f, -0.1f), 0.25f, 2f, 25f, 0.05f);
            }
            if (TakedownMove.At(t0, t1, 0.46f))
            {
                GameAudio.Play3D("step", S.M(0.14f, 0f, -0.18f), 0.45f, 2f, 25f, 0.05f);
            }
            if (TakedownMove.At(t0, t1, Draw))
            {
                GameAudio.Play3D("draw", S.A.Hips(0.2f, 0f, 0f), 0.7f, 2f, 25f, 0.05f);
            }
            if (TakedownMove.At(t0, t1, Press))
            {
                GameAudio.Play3D("slide", V.Head(0f, 0.12f, -0.12f), 0.35f, 2f, 20f, 0.05f);
            }
            if (TakedownMove.At(t0, t1, Shot))
            {
                var pistol = S.props.pistol;
                Vector3 muzzle = pistol.TransformPoint(S.props.pistolMuzzle);
                Vector3 axis = pistol.forward;
                GameAudio.Play3D("pistol", muzzle, 1f, 3f, 70f, 0.05f);
                var cam = Camera.main;
                // The flash faces the main camera, or points back along the barrel when there is
                // none.
                FX.SketchFX.WorldFlash(muzzle, cam != null ? (cam.transform.position - muzzle).normalized : -axis, 0.55f);
                FX.SketchFX.MuzzleSmoke(muzzle, axis, 6);
                FX.SketchFX.InkHit(V.Head(0f, 0.07f, 0.13f), V.HeadDir(Vector3.forward), V.HeadDir(new Vector3(0f, -0.2f, 1f)).normalized, true);
                // A casing is ejected only when the pistol has an eject point.
                if (S.props.pistolEject != null)
                {
                    FX.SketchFX.EjectCasing(S.props.pistolEject.position, S.props.pistolEject.rotation, S.props.pistolEject.forward, Vector3.zero, Weapons.CasingKind.Pistol);
                }
            }
        }

        public override TakedownHit Hit()
        {
            // The kill hit lands on the victim's head, driven forward and slightly down with a
            // force of 3.5.
            return new TakedownHit { point = S.V.Head(0f, 0.11f, -0.1f), dir = S.V.HeadDir(new Vector3(0f, -0.35f, 1f)).normalized, force = 3.5f, head = true };
        }
    }
}
