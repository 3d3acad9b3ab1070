namespace Graphite.Game {
    using Graphite.FX;
    using UnityEngine;

    // The ambusher rises from cover, clamps one hand over the victim's mouth and drives the blade up
    // under the ribs with the other, then drags it back out. One steady side-on camera holds the pair.
    sealed class KnifeMove : TakedownMove {
        /// <summary>
        /// Many curves mix these times with literal key times. Grab must stay below 0.5, Stab
        /// between 0.78 and 0.89, and Pull between 1.06 and 1.3, or keys fall out of time order.
        /// </summary>
        const float Grab = .28f, Stab = .84f, Pull = 1.14f;

        // The blade's path into the ribs and out again - rebuilt in Begin() from the scene.
        Curve _kPos, _kRot, _aPos, _aDir;
        Vector3 _tipLocal, _dirLocal;

        public override string Id => "knife";
        public KnifeMove() {
            // KillTime 1.32 matches the last victim keys, where the body folds back. SlowFrom 0.81
            // starts the slow-down just before Stab at 0.84.
            Duration = 2.3f; KillTime = 1.32f; SlowFrom = .81f; SlowTo = 1; SlowScale = .25f; Arrive = Grab; DropTime = .36f;
            dropRest = new Vector3(.36f, 0, .4f); dropYaw = 40;
            cam = new CamProfile { az = 128, el = 9, dist = 2.2f, push = .25f, orbit = 8, fov = 55 };
            // Grab from cover, stand in, drive hand and blade up to the sternum, drag back out.
            actor.root = new Curve(0, 0, 0, -.95f, Grab, -.08f, 0, -.64f, .5f, -.08f, 0, -.66f, Stab, -.08f, 0, -.63f,
                1.32f, -.07f, 0, -.6f, 1.9f, -.05f, 0, -.66f);
            actor.yaw = new Curve(0, 0, 0, 0, Grab, 4, 0, 0, .7f, 10, 0, 0, Stab, 0, 0, 0, 1.6f, 2, 0, 0);
            actor.hips = new Curve(0, 0, -.07f, .03f, Grab, 0, -.07f, .03f, .6f, 0, -.05f, -.02f, Stab, 0, -.1f, .03f,
                1.32f, 0, -.13f, .05f, 1.9f, 0, -.04f, 0, 2.3f, 0, -.03f, 0);
            actor.hipRot = new Curve(0, 6, 0, 0, Grab, 4, 0, 0, .7f, 0, 10, 0, Stab, 6, -8, 0, 1.32f, 8, -2, 0, 2, 5, 0, 0);
            actor.chest = new Curve(0, 14, 0, 0, Grab, 4, -4, 4, .5f, 0, 6, 4, .72f, -6, 20, 8, -.84f, 8, -14, 0,
                1.1f, 6, -10, 0, 1.3f, 14, -2, 0, 1.9f, 6, 2, 0, 2.3f, 4, 0, 0);
            actor.head = new Curve(0, -8, 0, 0, Grab, 2, 10, 6, .72f, 0, 16, 8, Stab, 8, 14, 10, 1.32f, 20, 4, 0, 1.9f, 14, -6, 0, 2.3f, 8, 0, 0);
            actor.footL = new Curve(0, -.12f, 0, -.85f, .13f, -.16f, .07f, -.66f, .25f, -.21f, 0, -.5f, 1.55f, -.21f, 0, -.5f, 1.7f, -.19f, .05f, -.56f, 1.82f, -.18f, 0, -.58f);
            actor.footR = new Curve(0, .13f, 0, -1.06f, .12f, .13f, 0, -1.05f, .27f, .08f, .05f, -.9f, .38f, .06f, 0, -.84f, 1.6f, .06f, 0, -.84f, 1.75f, .07f, .04f, -.8f, 1.86f, .07f, 0, -.78f);
            actor.footRotL = Curve.Const(0, -2, 0);
            actor.footRotR = Curve.Const(0, 24, 0);
            // The victim stands, is stabbed, then sags and folds back at the kill.
            vic.root = new Curve(0, 0, 0, 0, .45f, 0, 0, -.03f, Stab, 0, 0, -.05f, 1.15f, 0, 0, -.04f, 1.32f, 0, 0, .06f);
            vic.hips = new Curve(0, 0, -.025f, 0, .42f, 0, -.01f, -.03f, .78f, 0, -.035f, -.02f, Stab, 0, -.04f, -.05f, 1, 0, -.06f, -.02f, 1.15f, 0, -.15f, 0, 1.32f, 0, -.22f, .1f);
            vic.hipRot = new Curve(0, 0, 0, 0, .42f, -5, 0, 0, Stab, -10, 4, 0, 1.1f, 0, 0, 0, 1.32f, 12, 0, 0);
            vic.chest = new Curve(0, 4, 0, 0, .36f, -8, -6, 2, .6f, -4, -10, 4, .78f, -2, -6, 0, .92f, -10, 4, -6, 1.04f, -2, 0, 0, 1.15f, 10, 0, 2, 1.32f, 34, 0, 4);
            vic.head = new Curve(0, 0, 0, 0, .36f, -10, -38, 0, .6f, 4, -30, 0, .78f, 0, -20, 0, .94f, -12, -14, 10, 1.06f, 4, -4, 4, 1.18f, 24, 0, -6, 1.32f, 34, 6, -8);
            vic.footL = new Curve(0, -.11f, 0, 0, 1, -.11f, 0, 0, 1.12f, -.12f, .04f, .06f, 1.22f, -.13f, 0, .1f);
            vic.footR = new Curve(0, .11f, 0, 0, .32f, .11f, 0, 0, .42f, .13f, .05f, -.06f, .5f, .14f, 0, -.1f);
            vic.kneeL = new Curve(0, -.12f, 0, 1, 1, -.12f, 0, 1, 1.32f, -.3f, 0, 1f);
            vic.kneeR = new Curve(0, .12f, 0, 1, 1, .12f, 0, 1, 1.32f, .35f, 0, 1f);
        }

        public override void Begin(TakedownScene s) {
            base.Begin(s);
            // The tip sits at the victim's sternum; the blade points down and slightly forward from it.
            _tipLocal = new Vector3(.10f, .37f, 0f);
            _dirLocal = new Vector3(0f, -.95f, .30f).normalized;
            float back = .09f, lift = .03f, pullOut = .06f;
            // The grip sits at bury and the point lies knifeTip further along the blade, so the
            // tip ends 0.09 past _tipLocal along _dirLocal. The blade is sunk that far beyond the
            // sternum mark rather than just touching it.
            Vector3 bury = _tipLocal - _dirLocal * (s.knifeTip - back), bloodSeat = bury + new Vector3(0f, lift, -.01f);
            // This backs the grip out by back + pullOut = 0.15, leaving the tip 0.06 short of
            // _tipLocal and clear of the chest.
            Vector3 pulled = bury - _dirLocal * (back + pullOut);
            // The blade buries itself, works in the wound and is dragged back out.
            _kPos = new Curve(Stab, bury.x, bury.y, bury.z, .96f, bloodSeat.x, bloodSeat.y, bloodSeat.z,
                1.06f, bury.x, bury.y + .01f, bury.z, Pull, pulled.x, pulled.y, pulled.z, 1.3f, pulled.x + .06f, pulled.y + .06f, pulled.z - .12f);
            // Euler x = 72 turns forward into (0, -0.951, 0.309), the same direction as _dirLocal.
            // Change one and the other must follow, or the blade no longer lines up with its own
            // bury path. The z keys roll the blade in the wound without moving the tip.
            _kRot = new Curve(Stab, 72, 0, 0, .96f, 72, 0, 8, 1.06f, 72, 0, 26, Pull, 66, 0, 18, 1.3f, 50, 0, 10);

            _aPos = new Curve(0, .25f, -.24f, .07f, .42f, .25f, -.22f, .09f, .58f, .3f, .42f, .02f, .7f, .26f, .66f, -.02f,
                .74f, .25f, .67f, 0, 1.3f, .3f, .3f, .3f, 1.55f, .26f, -.16f, .14f, 1.7f, .25f, -.22f, .12f, 2.3f, .25f, -.24f, .1f);
            _aDir = new Curve(0, .1f, -.55f, -.85f, .42f, .1f, -.55f, -.85f, .58f, 0, -.2f, 1, .72f, 0, -.7f, .7f,
                1.3f, 0, -.6f, .8f, 1.55f, .1f, -.5f, -.85f, 2.3f, .1f, -.55f, -.85f);
            // From here Props places the knife every frame.
            s.props.knife.gameObject.SetActive(true);
        }

        // The victim absorbs it: struggles against the grip, seizes as the blade goes in, then shudders out.
        protected override void VictimLayers(float t, ref BodyPose p) {
            float heave = Tween.Bump(t, .4f, .5f, .78f, Stab);           // struggling against the grip
            p.chest += Tween.N3(t * 4f, 3.1f, new Vector3(4, 6, 4)) * heave;
            p.head += Tween.N3(t * 4.5f, 7.7f, new Vector3(5, 8, 5)) * heave;

            float jolt = Tween.Jolt(t, Stab, .015f, .12f);               // the body seizes as it's stuck
            p.chest += new Vector3(-10, 0, -4) * jolt;
            p.head += new Vector3(-8, -6, 8) * jolt;
            p.hips.y += .02f * jolt;

            float deflate = Tween.Bump(t, Stab, .89f, 1.1f, 1.3f);       // the shudder after the stab
            p.chest += Tween.N3(t * 14f, 1.3f, new Vector3(3, 3, 3)) * deflate;
            p.hips.y += Tween.N(t * 11f, 5.5f) * .012f * deflate;
        }

        // The chest snaps forward into the thrust and the hips drop behind it.
        protected override void ActorLayers(float t, ref BodyPose p) {
            float drive = Tween.Jolt(t, Stab, .015f, .1f);                       // snap forward into the stab
            p.chest += new Vector3(4, 0, 0) * drive;
            p.hips.y -= .015f * drive;                                           // lowering into the thrust
        }

        protected override void Props(float t) {
            Transform knife = S.props.knife;
            TakedownBody A = S.A;
            // Armed, tracked on the killer's chest.
            Vector3 armedDir = A.ChestDir(_aDir[t].normalized);
            Vector3 armedAnchor = A.Chest(_aPos[t]);
            Quaternion armedRot = Quaternion.LookRotation(armedDir, A.ChestDir(Vector3.back));
            // While buried, the blade rides the victim's chest.
            float grip = Tween.In(t, .74f, Stab) * (1f - Tween.S(t, 1.12f, 1.36f));
            // _kPos and _kRot start at Stab. Before Stab they are sampled at their first key, so
            // grip blends toward the final stab pose from 0.74 on.
            Vector3 stabAnchor = S.V.Chest(_kPos[Mathf.Max(t, Stab)]);
            Quaternion stabRot = S.V.ChestRot * Quaternion.Euler(_kRot[Mathf.Max(t, Stab)]);
            Vector3 anchor = Vector3.Lerp(armedAnchor, stabAnchor, grip);
            Quaternion rot = Quaternion.Slerp(armedRot, stabRot, grip);
            // A sharp shake once the blade is free again.
            float click = Tween.Kick(t, 1.66f, 2.2f, 7) * (1 - grip);
            rot *= Quaternion.Euler(click * 35, 0, 0);
            TakedownScene.PlaceGrip(knife, Vector3.zero, anchor, rot);
        }

        protected override void ActorHands(float t) {
            TakedownBody A = S.A, V = S.V;
            // One hand clamps over the victim's mouth while the other drives the blade.
            Vector3 mouth = V.Chest(-.115f, .415f, -.02f);
            Vector3 rest = RestHand(A, -1);
            // The hand reaches the mouth by Grab. From 1.12 to 1.3 it is drawn back toward the
            // actor's chest, and the next line returns it to rest from 1.4 to 1.9.
            Vector3 clamp = Vector3.Lerp(Vector3.Lerp(rest, mouth, Tween.S(t, .04f, Grab)), A.Chest(-.22f, .14f, .46f), Tween.S(t, 1.12f, 1.3f));
            clamp = Vector3.Lerp(clamp, rest, Tween.S(t, 1.4f, 1.9f));
            clamp += Vector3.down * .02f * Tween.Jolt(t, Grab, .02f, .1f);           // grips, then holds on

            // The guard elbow rises from 0.05 to 0.3 and releases from 1.15 to 1.45. That release
            // window matches the knife arm's reach, so both arms let go together.
            float offer = Tween.S(t, .05f, .3f) * (1f - Tween.S(t, 1.15f, 1.45f));
            Vector3 guard = Vector3.Lerp(RestPole(A, -1), A.ChestVec(-.8f, .45f, -.3f), offer);
            A.Arm(-1, clamp, guard, Vector3.Lerp(A.ChestVec(0, 0, 1), V.ChestDir(Vector3.right), offer));

            Transform knife = S.props.knife;
            // The knife hand follows the blade, its elbow swinging up for the stab and back down after.
            float reach = Tween.S(t, .45f, .62f) * (1f - Tween.S(t, 1.15f, 1.45f));
            Vector3 idlePole = A.ChestVec(.6f, -1, -.3f), armedPole = A.ChestVec(.7f, .6f, -.5f);
            Vector3 pole = Vector3.Lerp(idlePole, armedPole, reach);
            A.Arm(1, knife.position, pole, -knife.forward);
        }

        protected override void VictimHands(float t) {
            TakedownBody V = S.V;
            Vector3 vi = V.Chest(S.startHandR), vo = V.Chest(S.startHandL);
            Vector3 outR = S.A.ForeArm(-1, .92f, .03f) + Tween.N3(t * 3f, 4.4f, new Vector3(.02f, .02f, .02f));
            Vector3 outL = S.A.ForeArm(-1, .5f, .04f) + Tween.N3(t * 3f, 1.2f, new Vector3(.02f, .02f, .02f));
            Vector3 shield = V.Chest(.48f, .2f, .12f), over = V.Chest(-.5f, .16f, .14f), fallenR = V.Chest(.24f, -.3f, .12f), fallenL = V.Chest(-.24f, -.3f, .12f);
            float grab = Tween.S(t, .34f, .6f), panic = Tween.S(t, Stab, .91f), endG = Tween.S(t, 1, 1.3f);
            // Her hands go up to the arm clamped over her mouth, fly out at the stab, and then fall limp.
            Vector3 tgtR = Vector3.Lerp(Vector3.Lerp(Vector3.Lerp(vi, outR, grab), shield, panic), fallenR, endG);
            Vector3 tgtL = Vector3.Lerp(Vector3.Lerp(Vector3.Lerp(vo, outL, grab), over, panic), fallenL, endG);
            // The elbows brace only while the victim grips the arm. Panic cancels the brace as the
            // stab lands.
            float brace = grab * (1f - panic);
            V.Arm(1, tgtR, Vector3.Lerp(V.ChestVec(.7f, -1, -.3f), V.ChestVec(.6f, -.6f, .5f), brace), V.ChestVec(0, 1, .3f));
            V.Arm(-1, tgtL, Vector3.Lerp(V.ChestVec(-.7f, -1, -.3f), V.ChestVec(-1f, -.2f, .2f), brace), V.ChestVec(0, 1, .3f));
        }

        public override void Events(float t0, float t1) {
            TakedownBody V = S.V;
            if (At(t0, t1, .03f)) GameAudio.Play3D("swing", S.M(0, 1.3f, -.6f), .45f, 2, 30, .05f);   // rising from cover
            if (At(t0, t1, .27f)) {                                                               // the free hand clamps the mouth
                GameAudio.Play3D("step", S.M(-.17f, 0, -.5f), .5f, 2, 25, .05f);
                GameAudio.Play3D("hit", V.Chest(-.1f, .4f, 0), .25f, 2, 25, .05f);                // muffled off the skin
            }
            if (At(t0, t1, .48f)) GameAudio.Play3D("step", S.M(.14f, 0, -.1f), .4f, 2, 25, .05f);      // setting his feet
            if (At(t0, t1, .7f)) GameAudio.Play3D("swing", V.Chest(.2f, .7f, -.2f), .35f, 2, 25, .05f); // the arm coming round
            if (At(t0, t1, Stab)) {
                // Effects and the hit use the sternum mark, not the deeper buried tip.
                Vector3 strike = V.Chest(_tipLocal);
                GameAudio.Play3D("stab", strike, 1f, 2, 30, .05f);
                GameAudio.Play3D("hit", strike, .6f, 2, 30, .05f);
                SketchFX.InkHit(strike, V.ChestDir(new Vector3(.3f, .6f, .5f)).normalized, V.ChestDir(new Vector3(.2f, .4f, 1f)).normalized, false);
            }
            // This matches the _kPos key at 1.06, where the blade re-seats after working in the
            // wound.
            if (At(t0, t1, 1.06f)) SketchFX.InkHit(V.Chest(_tipLocal), V.ChestDir(Vector3.up), V.ChestDir(new Vector3(.3f, .2f, 1f)).normalized, false);
            // The blade tearing the wound open again on the way out.
            if (At(t0, t1, Pull)) {
                GameAudio.Play3D("swing", V.Chest(_tipLocal), .3f, 2, 25, .05f);
                SketchFX.InkHit(V.Chest(_tipLocal), V.ChestDir(Vector3.up), V.ChestDir(new Vector3(.2f, 1, -.3f)).normalized, false);
            }
            // A flick off the blade near its tip.
            if (At(t0, t1, 1.68f) && S.props.knife != null)
                SketchFX.InkHit(S.props.knife.TransformPoint(0, 0, S.knifeTip * .8f), Vector3.up, S.A.ChestDir(new Vector3(.6f, -.4f, .5f)).normalized, false);
        }

        // The hit lands at the blade's tip in the victim's chest.
        public override TakedownHit Hit() => new TakedownHit
        {
            point = S.V.Chest(_tipLocal),
            dir = S.V.ChestDir(new Vector3(0, -.4f, 1)).normalized,
            force = 2f
        };
    }
}
