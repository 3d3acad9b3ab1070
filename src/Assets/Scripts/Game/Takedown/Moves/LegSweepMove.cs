/*
 * Plays one hiding takedown, a leg sweep from behind, as keyframed poses for both bodies plus
 * per-frame code layered on top. The constructor fixes the timing, the slow-motion window, the
 * camera and every body curve. Begin builds the knife's path in the victim's chest space and shows
 * the knife. Each frame, the layer overrides add noise and jolts, the hand overrides drive both
 * characters' arms through target, pole and aim vectors, and Props places the knife. Events fires
 * sounds and ink hits as the frame window crosses fixed times, and Hit gives the final blow.
 */
using Graphite.FX;
using UnityEngine;

namespace Graphite.Game
{
    // Hiding kill 2: from behind, a hard sweep that takes his legs out (right knee,
    // then left knee), both hands on his head, then the knife into his back.
    internal sealed class LegSweepMove : TakedownMove
    {
        /// <summary>
        /// Times in seconds on the move's clock. They are reused as curve keys, tween windows and
        /// event triggers, so changing one moves every pose, envelope and sound tied to it.
        /// </summary>
        const float Kick   = 0.26f;
        const float KneeR  = 0.46f;                    // right knee
        const float KneeL  = 0.62f;                    // left knee
        const float Slash0 = 0.84f, Slash1 = 0.98f;    // the two slashes
        /// <summary>
        /// Drop is also used as a Y offset in the victim's chest space, for a foot key, a hand
        /// target, a sound position and the hit point, so changing it moves positions as well as
        /// the drop time.
        /// </summary>
        const float Drop   = 0.4f;                     // he goes down on the knee

        /// <summary>
        /// Knife path curves, rebuilt on every Begin and sampled by time in Props.
        /// </summary>
        Curve _kPos, _kDir, _kSpine;
        /// <summary>
        /// Last values computed while the victim was live. Once he is not, Props and ActorHands
        /// reuse them, so the knife's high pose and the left hand freeze where they were instead of
        /// tracking his body.
        /// </summary>
        Vector3 _lastHi, _lastL; Quaternion _lastHiRot;

        public override string Id { get { return "legsweep"; } }
        public LegSweepMove()
        {
            Duration = 2.5f; KillTime = 1.34f;
            // SlowTo is 0.98 + 0.06 = 1.04, so the quarter-speed window runs from 0.84 to 1.04 and
            // covers both slash keys.
            SlowFrom = Slash0; SlowTo = Slash1 + 0.06f; SlowScale = 0.25f;   // both slashes in slow motion
            Arrive = Kick; DropTime = Drop;
            dropRest = new Vector3(-0.45f, 0f, 0.50f); dropYaw = -30f;
            // az is 90 + 36 = 126 degrees.
            cam = new CamProfile { az = 90f+36f, el = 11f, dist = 2.3f, push = 0.2f, fov = 55f, orbit = 8f };   // rear three-quarter, pulls around

            // Each Curve is read in groups of four, a key time followed by x, y and z. The root
            // keys keep the actor about half a metre behind the victim on z.
            actor.root = new Curve(0f, 0f, 0f,   -0.95f, Kick, 0.02f, 0f, -0.60f,
                                   0.45f,        0.02f, 0f, -0.55f,  0.8f, 0.02f, 0f, -0.52f,
                                   1.34f,        0.02f, 0f, -0.55f,  1.9f, 0.00f, 0f, -0.66f);   // stepped forward behind him
            actor.yaw = new Curve(0f, 0f, 0f, 0f,
                                  Kick, 6f, 0f, 0f, 0.8f, -4f, 0f, 0f, 1.9f, 0f, 0f, 0f);       // turns into the sweep
            actor.hips = new Curve(0f, 0f, -0.07f, 0.02f, 0.18f, 0f, -0.05f, -0.06f,
                                  Kick, 0f, -0.06f, -0.05f,  0.45f, 0f, -0.20f, 0.02f,
                                  0.8f, 0f, -0.26f, 0.04f,   1.34f, 0f, -0.24f, 0.02f,
                                  1.9f, 0f, -0.05f, 0f,      2.5f, 0f, -0.03f, 0f);
            actor.hipRot = new Curve(0f, 4f, 0f, 0f,
                                     Kick, -10f, 8f, 0f, 0.45f, 6f, 0f, 0f,
                                     0.9f, 10f, -6f, 0f, 1.90f, 0f, 0f, 0f);
            actor.chest = new Curve(0f, 14f, 0f, 0f, 0.16f, 2f, 6f, 0f,
                                   Kick, -6f, 10f, -4f,   0.45f, 18f, 0f, 0f,
                                   0.8f, 16f, 12f, 0f,    -0.98f, 14f, -16f, 0f,
                                   1.30f, 16f, -8f, 0f,   1.9f, 4f, 0f, 0f, 2.5f, 2f, 0f, 0f);
            actor.head = new Curve(0f, -6f, 0f, 0f, Kick, 8f, 0f, 0f,
                                  0.80f, 16f, -4f, 0f,   1.30f, 22f, 0f, 0f,
                                  2.0f, 8f, 0f, 0f);
            // Legs: the back foot holds its stance, the front foot swings out for the kick
            // and stays planted through the knee pops.
            actor.footL = new Curve(0f, -0.12f, 0f,   -0.85f, 0.10f, -0.16f, 0.06f, -0.72f,
                                    0.18f, -0.22f, 0f, -0.64f,   1.5f, -0.22f, 0f, -0.64f,
                                    1.75f, -0.18f, 0.04f, -0.70f,   1.9f, -0.16f, 0f, -0.72f);
            // The right foot uses Kick as its x value from 0.44 to 1.5, so its x rides on the kick
            // time constant.
            actor.footR = new Curve(0f, 0.13f, 0f,    -1.06f, 0.12f, 0.13f, 0.18f, -0.78f,
                                    0.2f, 0.12f, 0.42f, -0.4f,   -0.26f, 0.11f, Drop, -0.17f,
                                    0.36f, 0.2f, 0.08f, -0.34f,  0.44f, Kick, 0f, -0.44f,     // the kick
                                    1.5f, Kick, 0f, -0.44f, 1.7f, 0.2f, 0.05f, -0.56f,        // planted again
                                    1.85f, 0.15f, 0f, -0.6f);
            actor.footRotL = Curve.Const(0f, -8f, 0f);   // planted foot slewed into the turn
            actor.footRotR = new Curve(0f, 0f, 10f,      0f, 0.2f, -30f, 10f, 0f,
                                       Kick, -10f, 10f, 0f,   0.44f, 0f, 14f, 0f);
            // Only the right knee gets an explicit curve, keyed to follow the right foot's lift
            // around 0.2.
            actor.kneeR = new Curve(0f, 0.15f, 0f, 1f, 0.2f, 0.1f, Drop, 1f, 0.44f, 0.15f, 0f, 1f);

            vic.root = Curve.Const(0f, 0f, 0f);   // never yaws
            // He buckles onto the right knee, then the left, and folds forward under the slashes.
            vic.hips = new Curve(0f, 0f, 0f, 0f,   Kick, 0f, -0.02f, -0.04f,
                                 KneeR, -0.03f, -0.32f, 0.02f,   KneeL, 0f, -0.45f, 0.03f,
                                 0.8f, 0f, -0.44f, -0.02f,   1.1f, 0f, -0.44f, 0f,
                                 1.34f, 0f, -0.47f, 0.06f);
            vic.hipRot = new Curve(0f, 0f, 0f, 0f,   KneeR, 6f, 0f, -10f,
                                   KneeL, 2f, 0f, 0f,   0.8f, -10f, 0f, 0f,
                                   1.1f, -4f, 0f, 0f,   1.34f, 14f, 0f, 0f);
            vic.chest = new Curve(0f, 4f, 0f, 0f,   Kick, -8f, 0f, 4f,
                                  KneeR, 14f, -6f, -8f,   KneeL, 8f, 0f, 0f,
                                  0.8f, -14f, 0f, 0f,   Slash1, -18f, 6f, 0f,
                                  1.15f, 6f, 0f, 0f,   1.34f, 20f, 0f, 0f);
            vic.head = new Curve(0f, 0f, 0f, 0f,   Kick, -14f, 0f, 0f,
                                 KneeR, 12f, 0f, 6f,   KneeL, 0f, 0f, 0f,
                                 0.8f, -36f, 0f, 0f,   Slash1, -38f, -8f, 0f,
                                 1.15f, -10f, 0f, 0f,   1.34f, 18f, 0f, 0f);
            // Each victim foot holds still until its knee time, then slides back and pitches down
            // to -62 degrees, so the feet fold under the knees in the order KneeR, then KneeL.
            vic.footL = new Curve(0f, -0.11f, 0f, 0f,   0.48f, -0.11f, 0f, 0f,
                                  KneeL, -0.12f, 0.08f, -0.38f);
            vic.footR = new Curve(0f, 0.11f, 0f, 0f,   Kick, 0.11f, 0f, -0.02f,
                                  KneeR, 0.12f, 0.08f, -0.4f);
            vic.footRotL = new Curve(0f, 0f, 0f, 0f,   0.48f, 0f, 0f, 0f,
                                     KneeL, -62f, 0f, 0f);
            vic.footRotR = new Curve(0f, 0f, 0f, 0f,   Kick, 0f, 0f, 0f,
                                     KneeR, -62f, 0f, 0f);
        }

        public override void Begin(TakedownScene s)
        {
            base.Begin(s);
            // Positions are in the victim's chest space. Keys start at 0.5, the same time the
            // knife's lift blend in Props begins, so the path is already valid when it gains
            // weight.
            _kPos = new Curve(0.5f, 0.30f, 0.10f, -0.30f,   0.7f, 0.20f, 0.36f, 0.06f,
                              Slash0, 0.02f, 0.41f, 0.13f,  0.9f, 0.06f, 0.41f, 0.10f,
                              -0.98f, 0.20f, 0.38f, -0.04f,  1.12f, 0.30f, 0.30f, -0.22f,
                              1.40f, 0.30f, 0.16f, -0.36f);
            // _kDir gives the knife's forward direction and _kSpine its up vector. Both are
            // normalized before LookRotation, so their magnitudes don't matter.
            _kDir = new Curve(0.5f, 0f, -0.2f,  1f,   0.7f, -0.3f, 0f, 1f,
                              Slash0, -1f, 0.05f, 0.15f, 0.9f, -1f, 0.05f, 0f,
                              Slash1, -0.8f, 0.1f, -0.5f, 1.12f, -0.2f, 0.2f, -1f,
                              1.40f, 0f, 0f, 1f);
            _kSpine = new Curve(0.5f, 0f, 1f, 0f,   0.7f, 0f, 1f, 0f,
                                Slash0, 0f, 0.3f, 1f,   1.12f, 0f, 1f, 0f);
            // The knife is hidden outside this move, so Begin must show it before Props places it.
            s.props.knife.gameObject.SetActive(true);
        }

        protected override void VictimLayers(float t, ref BodyPose p)
        {
            // The chest shudders under each slash and settles between them.
            float cut1 = Tween.Bump(t, KneeL, 0.70f, Slash0, 0.90f);
            // The slower noise is gated by a bump that rises from KneeL to 0.70, holds to Slash0
            // and fades by 0.90. The faster, stronger shake below covers the second slash through
            // the kill time.
            p.chest += Tween.N3(t * 5.0f, 2.7f, new Vector3(4f, 6f, 4f)) * cut1;
            float cut = Tween.Bump(t, Slash1, 1.03f, 1.20f, 1.34f);
            p.chest += Tween.N3(t * 13, 8.3f, new Vector3(3, 3, 2)) * cut;
            p.head += Tween.N3(t * 12, 1.9f, new Vector3(3, 4, 3)) * cut;
            // A jolt at KneeR pulls the hips down by up to 3 cm on top of the hips curve.
            p.hips.y -= 0.03f * Tween.Jolt(t, KneeR, 0.01f, 0.06f);   // the knee pop folds the hips under
        }
        protected override void ActorLayers(float t, ref BodyPose p)
        {
            // A brief -6 degree pitch jolt on the actor's chest lands at the kick impact.
            p.chest += new Vector3(-6f, 0f, 0f) * Tween.Jolt(t, Kick, 0.01f, 0.08f);
        }

        protected override void Props(float t)
        {
            Transform k = S.props.knife;
            Vector3 rest = S.A.Chest(0.27f, -0.12f, 0.2f);
            Quaternion restR = S.A.m.chest.rotation * Quaternion.Euler(20, -10, 90);
            // The weight toward the lift pose rises from 0.5 to 0.70 and falls from 1.30 to 1.60.
            // Between 0.70 and 1.30 the knife follows the lift path alone.
            float up = Tween.S(t, 0.5f, 0.70f) * (1f - Tween.S(t, 1.30f, 1.60f));
            // Before KillTime the knife still reads his chest even when he is not live, but the
            // cache is only written while he is live.
            Vector3 lift = S.victimLive || t < KillTime ? S.V.Chest(_kPos[t]) : _lastHi;
            if (S.victimLive) _lastHi = lift;
            // The rotation is built from the path's forward and up vectors, both mapped from his
            // chest frame, with the same cached fallback as the position.
            Quaternion hiR = S.victimLive ? Quaternion.LookRotation(S.V.ChestDir(_kDir[t].normalized), S.V.ChestDir(_kSpine[t].normalized)) : _lastHiRot;
            if (S.victimLive) _lastHiRot = hiR;
            // A small follow-through spin once the knife is back at rest.
            float spin = Tween.Kick(t, 1.78f, 2.20f, 7f) * (1f - up);
            TakedownScene.PlaceGrip(k, Vector3.zero, Vector3.Lerp(rest, lift, up), Quaternion.Slerp(restR, hiR, up) * Quaternion.Euler(0, spin * 35f, 0));
        }
        protected override void ActorHands(float t)
        {
            TakedownBody A = S.A, V = S.V;
            Vector3 rest = RestHand(A, -1);

            // Both targets fall back to the same cached point, so once he is not live the hand
            // stays put regardless of the blend.
            Vector3 hA = S.victimLive ? V.Chest(-0.12f, 0.42f, -0.02f) : _lastL;
            Vector3 hB = S.victimLive ? V.Head(-0.02f, 0.22f, 0.04f) : _lastL;
            Vector3 lTouch = Vector3.Lerp(hA, hB, Tween.S(t, 0.5f, 0.68f));   // left arm across his collarbone, then his head
            if (S.victimLive) _lastL = lTouch;
            // The chain of lerps sets the left hand's phases: reach in 0.1 to 0.3, pull to the
            // actor's own chest 1.10 to 1.35, return to rest 1.35 to 1.90. Later lerps override
            // earlier ones once their windows complete.
            Vector3 sIn = Vector3.Lerp(rest, lTouch, Tween.S(t, 0.1f, 0.3f));
            sIn = Vector3.Lerp(sIn, A.Chest(-0.32f, 0f, 0.25f), Tween.S(t, 1.10f, 1.35f));
            sIn = Vector3.Lerp(sIn, rest, Tween.S(t, 1.35f, 1.90f));
            // The same weight swings the elbow pole and aim toward the victim while the hand is on
            // him and releases them as the hand pulls back.
            float poleBlend = Tween.S(t, 0.1f, 0.3f) * (1f - Tween.S(t, 1.10f, 1.40f));
            A.Arm(-1, sIn, Vector3.Lerp(RestPole(A, -1), A.ChestVec(-0.8f, 0.3f, -0.3f), poleBlend),
                  Vector3.Lerp(A.ChestVec(0, 0, 1f), V.HeadDir(Vector3.right), poleBlend));

            Transform knLL = S.props.knife;
            float kU = Tween.S(t, 0.5f, 0.7f) * (1f - Tween.S(t, 1.25f, 1.50f));
            // The right hand is pinned to the knife transform as Props placed it, aiming along its
            // forward, so the hand follows the knife and not the other way round.
            A.Arm(1, knLL.position, Vector3.Lerp(RestPole(A, 1), A.ChestVec(1f, -0.6f, -0.2f), kU), knLL.forward);
        }
        protected override void VictimHands(float t)
        {
            TakedownBody V = S.V;
            // Between the kick and the slashes his hands reach up toward his head,
            // then drop forward as he goes down.
            Vector3 startR = V.Chest(S.startHandR), startL = V.Chest(S.startHandL);
            Vector3 gripHi = V.Chest(0.44f, -0.05f, 0.25f);
            Vector3 gripLo = V.Chest(-0.46f, 0f, 0.22f);
            // This target replaces the left hand's low grip during the held phase.
            Vector3 jumpR = ClawAt(-1, t, 2.9f);
            Vector3 grip = V.Chest(0.32f, 0.1f, 0.12f);
            Vector3 down = V.Chest(0.06f, Drop, 0.14f);
            Vector3 eyeGrip = V.Chest(-0.06f, 0.38f, 0.15f);
            // Each hand runs through four blend windows: out to its grip after the kick, then the
            // held pose, then the drop, then back to the chest.
            float gOut = Tween.S(t, Kick, 0.42f), heldT = Tween.S(t, 0.56f, 0.76f), toBack = Tween.S(t, 1.0f, 1.14f), beat2 = Tween.S(t, 1.22f, 1.34f);
            Vector3 rC = Vector3.Lerp(Vector3.Lerp(Vector3.Lerp(startR, gripHi, gOut), grip, heldT), down, toBack);
            Vector3 lC = Vector3.Lerp(Vector3.Lerp(Vector3.Lerp(startL, gripLo, gOut), jumpR, heldT), eyeGrip, toBack);
            // Both hands fall back to his chest at the end.
            rC = Vector3.Lerp(rC, V.Chest(0.3f, -0.1f, 0.25f), beat2);
            lC = Vector3.Lerp(lC, V.Chest(-0.30f, -0.1f, 0.25f), beat2);
            V.Arm(1, rC, V.ChestVec(0.8f, -1f, 0f), V.ChestVec(-0.3f, 1f, 0.5f));
            V.Arm(-1, lC, V.ChestVec(-0.8f, -1f, 0f), V.ChestVec(0.3f, 1f, 0.5f));
        }

        public override void Events(float t0, float t1)
        {
            TakedownBody V = S.V;
            // At fires when the frame's window from t0 to t1 crosses the given time, so each cue
            // plays once per pass.
            if (At(t0, t1, 0.03f)) GameAudio.Play3D("swing", S.M(0f, 1f, -0.6f), 0.45f, 2f, 30f, 0.05f);
            if (At(t0, t1, Kick)) { GameAudio.Play3D("hit", S.M(0.11f, 0.45f, -0.1f), 0.8f, 2f, 30f, 0.05f); GameAudio.Play3D("melee", S.M(0.11f, 0.45f, -0.1f), 0.5f, 2f, 30f, 0.05f); }
            if (At(t0, t1, KneeR)) GameAudio.Play3D("land", S.M(0.10f, 0f, 0f), 0.6f, 2f, 25f, 0.05f);   // right knee hits the floor
            if (At(t0, t1, KneeL)) GameAudio.Play3D("step", S.M(-0.10f, 0f, 0f), 0.6f, 2f, 25f, 0.05f);
            if (At(t0, t1, Slash0)) GameAudio.Play3D("swing", V.Chest(0f, Drop, 0.12f), 0.7f, 2f, 25f, 0.05f);
            // Three ink hits land inside the slow-motion window, at a point 60% of the way to the
            // knife tip. The last two, after 0.9, pass true as the final flag.
            foreach (float f in new float[] { 0.88f, 0.92f, 0.96f })
                if (At(t0, t1, f)) SketchFX.InkHit(S.props.knife.TransformPoint(0, 0, S.knifeTip * 0.6f), V.ChestDir(Vector3.forward), V.ChestDir(new Vector3(0.6f, 0.1f, 1f)).normalized, f > 0.9f);
            // The knife goes into his back.
            if (At(t0, t1, 0.9f)) GameAudio.Play3D("stab", V.Chest(0f, Drop, 0.1f), 0.9f, 2f, 25f, 0.05f);
        }

        /// <summary>
        /// The blow lands at his chest at Drop height, pushing forward and slightly down in his
        /// chest frame with a force of 3.
        /// </summary>
        public override TakedownHit Hit()
        {
            return new TakedownHit
            {
                point = S.V.Chest(0f, Drop, 0.08f),
                dir   = S.V.ChestDir(new Vector3(0f, -0.3f, 1f)).normalized,
                force = 3f
            };
        }
    }
}
