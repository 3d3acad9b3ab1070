/*
 * Plays one scripted takedown. The actor lifts a pencil prop, tosses it and catches it, then
 * scrubs it over the victim while the victim's renderers fade out bone by bone from head to feet.
 * The constructor fixes every keyed pose and the timing, and Begin gathers the victim's renderers
 * with a fade window for each. The per-frame overrides then layer noise on the victim, place the
 * pencil, solve both characters' arms and feed the fade value to the shader. Contact is the one
 * path the eraser follows: Props uses it to aim the pencil and Events uses it to drop crumbs, so
 * both land on the same spot.
 */
using UnityEngine;
using Graphite.FX;

namespace Graphite.Game
{
    /// <summary>
    /// Pencil Eraser: the actor flips the big pencil out, catches it and rubs the victim out
    /// from the head down to the feet, then puts the pencil back.
    /// </summary>
    internal sealed class EraserMove : TakedownMove
    {
        /// <summary>
        /// Matches the "eraser" id that TakedownMoves.Create switches on to build this class.
        /// </summary>
        public override string Id => "eraser";

        // ---------------------------------------------------------------
        // Timeline (s)
        // ---------------------------------------------------------------
        private const float Grab = 0.46f, Toss = 0.64f,
                            Catch = 0.9f, Rub0 = 0.96f, Rub1 = 2.24f, Drop = 0.42f;

        /// <summary>
        /// Looked up once as an integer ID, so SetErase does not hash the property name on every
        /// call of every frame.
        /// </summary>
        private static readonly int EraseId = Shader.PropertyToID("_Erase");

        /// <summary>
        /// Victim renderers to fade. _from[i] and _to[i] hold the start and end time of _parts[i]'s
        /// fade, so Begin builds the three arrays together and they always share a length.
        /// </summary>
        private Renderer[] _parts;
        private float[] _from, _to;
        /// <summary>
        /// Rifle renderers, faded on their own window in Extra. This is an empty array rather than
        /// null when the scene has no rifle, so the loop there needs no check.
        /// </summary>
        private Renderer[] _rifleParts;
        /// <summary>
        /// One block reused for every SetErase call instead of a new one per renderer per frame.
        /// </summary>
        private MaterialPropertyBlock _mpb;
        /// <summary>
        /// Advanced in fixed 0.035 s steps in Events, so crumb spacing does not depend on frame
        /// rate.
        /// </summary>
        private float _nextCrumb;   // when the next crumb drops out along Rub0–Rub1

        public EraserMove()
        {
            // Matches the last key time of the hip, hip-rotation, chest and head curves below.
            Duration = 3.05f;
            // The rifle fade in Extra and the victim's shake weight in VictimLayers both end at
            // this time.
            KillTime = 2.3f;
            // The slowed span 0.68–0.84 lies inside the pencil's flight from Toss (0.64) to Catch
            // (0.9).
            SlowFrom = 0.68f;
            SlowTo = 0.84f;
            SlowScale = 0.45f;
            Arrive = 0.28f;
            DropTime = Drop;
            dropRest = new Vector3(0.38f, 0f, Drop);
            dropYaw = 50f;
            cam = new CamProfile { az = 122f, el = 9f, dist = 2.4f, push = 0.15f, orbit = 6f, fov = 56f };

            // Each key is four floats, and the first is a time on this move's timeline, rising
            // through the array. That is why the phase constants Grab, Toss, Catch, Rub0 and Drop
            // appear only in that slot.
            actor.root = new Curve(new[] {
                0f, 0f, 0f, -0.95f,  0.28f, 0.02f, 0f, -0.5f,
                0.5f, 0.03f, 0f, -0.56f,  1f, 0.03f, 0f, -0.55f,
                2.3f, 0.02f, 0f, -0.6f,  2.6f, 0.02f, 0f, -0.62f });
            actor.yaw = new Curve(new[] {
                0f, 0f, 0f, 0f,  0.5f, -4f, 0f, 0f,  Catch, 4f, 0f, 0f,  2.3f, 0f, 0f, 0f });
            actor.hips = new Curve(new[] {
                0f, 0f, -0.08f, 0.03f,  0.5f, 0f, -0.08f, -0.02f,
                Catch, 0f, -0.06f, 0f,  1.25f, 0f, -0.08f, 0.02f,
                1.6f, 0f, -0.2f, 0.04f,  1.9f, 0f, -0.36f, 0.02f,
                2.2f, 0f, -0.44f, 0f,  2.4f, 0f, -0.3f, 0f,
                2.7f, 0f, -0.06f, 0f,  3.05f, 0f, -0.03f, 0f });
            actor.hipRot = new Curve(new[] {
                0f, 6f, 0f, 0f,  0.5f, -2f, -8f, 0f,  Catch, 0f, 6f, 0f,
                1.6f, 12f, 6f, 0f,  2.2f, 22f, 4f, 0f,  2.6f, 4f, 0f, 0f,  3.05f, 0f, 0f, 0f });
            actor.chest = new Curve(new[] {
                0f, 16f, 0f, 0f,  0.28f, 10f, -4f, 0f,  Grab, -6f, 26f, 4f,
                Toss, -12f, 10f, 0f,  Catch, 6f, 8f, 0f,  1.3f, 14f, 8f, 0f,
                1.7f, 26f, 6f, 0f,  2.2f, 30f, 6f, 0f,  2.45f, 10f, -6f, 0f,
                2.7f, 2f, 20f, 0f,  3.05f, 2f, 0f, 0f });
            actor.head = new Curve(new[] {
                0f, -8f, 0f, 0f,  Grab, -10f, 20f, 0f,  0.7f, -32f, 0f, 0f,
                Catch, 6f, 0f, 0f,  1.6f, 22f, 0f, 0f,  2.2f, 24f, 0f, 0f,
                2.45f, 14f, 30f, 10f,  2.62f, 4f, 24f, 6f,  3.05f, 6f, 0f, 0f });
            actor.footL = new Curve(new[] {
                0f, -0.12f, 0f, -0.85f,  0.14f, -0.12f, 0.07f, -0.6f,
                0.26f, -0.15f, 0f, -0.42f,  1.5f, -0.15f, 0f, -0.42f,
                1.62f, -0.2f, 0.05f, -0.5f,  1.72f, -0.22f, 0f, -0.52f });
            actor.footR = new Curve(new[] {
                0f, 0.13f, 0f, -1.06f,  0.14f, 0.13f, 0f, -1.04f,  0.3f, 0.17f, 0.06f, -0.8f,
                Drop, 0.2f, 0f, -0.74f,  1.55f, 0.2f, 0f, -0.74f,
                1.68f, 0.24f, 0.05f, -0.66f,  1.78f, 0.25f, 0f, -0.64f });
            actor.footRotL = Curve.Const(0f, -10f, 0f);
            actor.footRotR = Curve.Const(0f, 18f, 0f);
            actor.kneeL = new Curve(new[] {
                0f, -0.12f, 0f, 1f,  1.6f, -0.12f, 0f, 1f,  2f, -0.45f, 0f, 1f,  2.6f, -0.12f, 0f, 1f });
            actor.kneeR = new Curve(new[] {
                0f, 0.12f, 0f, 1f,  1.6f, 0.12f, 0f, 1f,  2f, 0.45f, 0f, 1f,  2.6f, 0.12f, 0f, 1f });

            vic.root = new Curve(new[] { 0f, 0f, 0f, 0f,  Drop, 0f, 0f, -0.05f,  1.5f, 0f, 0f, -0.03f });
            vic.hips = new Curve(new[] {
                0f, 0f, 0f, 0f,  Drop, 0f, -0.03f, -0.05f,  1f, 0f, -0.04f, -0.02f,
                1.6f, 0f, -0.08f, 0f,  2.2f, 0f, -0.1f, 0f });
            vic.hipRot = new Curve(new[] { 0f, 0f, 0f, 0f,  Drop, -8f, 0f, 0f,  1f, -2f, 0f, 0f });
            vic.chest = new Curve(new[] {
                0f, 4f, 0f, 0f,  Drop, -10f, -4f, 0f,  Toss, -6f, 0f, 0f,
                Rub0, -14f, 0f, 0f,  1.4f, -4f, 0f, 0f,  2.2f, 6f, 0f, 0f });
            vic.head = new Curve(new[] {
                0f, 0f, 0f, 0f,  Drop, -18f, 0f, 0f,  Toss, 6f, -40f, 0f,
                0.82f, -28f, 0f, 0f,  Rub0, -10f, 0f, 0f });
            vic.footL = Curve.Const(-0.11f, 0f, 0f);
            vic.footR = new Curve(new[] {
                0f, 0.11f, 0f, 0f,  0.3f, 0.11f, 0f, 0f,
                Drop, 0.13f, 0.05f, -0.06f,  0.52f, 0.13f, 0f, -0.1f });
        }

        public override void Begin(TakedownScene s)
        {
            base.Begin(s);
            // Shows the pencil prop, which Props then places on every frame.
            s.props.pencil.gameObject.SetActive(true);
            _mpb = new MaterialPropertyBlock();
            var V = s.V.m;
            var dest = new System.Collections.Generic.List<Renderer>();
            var dFrom = new System.Collections.Generic.List<float>();
            var dTo = new System.Collections.Generic.List<float>();
            // Collects only the bone's direct children that carry a Renderer, not the bone's own
            // renderer and not deeper descendants. Each one gets the window [a, b]. A missing bone
            // is skipped, so a rig without it just fades fewer parts.
            void AddBone(Transform bone, float a, float b)
            {
                if (bone == null) return;
                foreach (Transform t in bone)
                {
                    var r = t.GetComponent<Renderer>();
                    if (r != null) { dest.Add(r); dFrom.Add(a); dTo.Add(b); }
                }
            }
            // Head first, feet last.
            AddBone(V.head, Rub0, 1.24f);
            // Windows overlap and start later further down the body: the head runs from Rub0 to
            // 1.24, the chest from 1.18 to 1.58 and the feet from 2.04 to Rub1, so the fade moves
            // as a wave from the head down.
            AddBone(V.chest, 1.18f, 1.58f);
            AddBone(V.upperArmL, 1.3f, 1.58f);
            AddBone(V.upperArmR, 1.3f, 1.58f);
            AddBone(V.foreArmL, 1.44f, 1.72f);
            AddBone(V.foreArmR, 1.44f, 1.72f);
            AddBone(V.hips, 1.58f, 1.84f);
            AddBone(V.thighL, 1.72f, 1.98f);
            AddBone(V.thighR, 1.72f, 1.98f);
            AddBone(V.shinL, 1.9f, 2.14f);
            AddBone(V.shinR, 1.9f, 2.14f);
            AddBone(V.footL, 2.04f, Rub1);
            AddBone(V.footR, 2.04f, Rub1);
            _parts = dest.ToArray(); _from = dFrom.ToArray(); _to = dTo.ToArray();
            // Passing true includes inactive renderers, so hidden rifle parts still receive the
            // erase value.
            _rifleParts = s.rifle != null ? s.rifle.GetComponentsInChildren<Renderer>(true)
                                          : new Renderer[0];
        }

        protected override void VictimLayers(float t, ref BodyPose p)
        {
            // shake scales the noise on the chest, head and hips, and its times run from the Drop
            // impact to KillTime. The hip amplitudes are around a centimetre because hip keys are
            // small offsets, while chest and head keys run into the tens.
            float shake = Tween.Bump(t, Drop, 0.5f, 2.2f, 2.3f);
            p.chest += Tween.N3(t * 5f, 3.3f, new Vector3(5f, 8f, 5f)) * shake;
            p.head += Tween.N3(t * 6f, 5.3f, new Vector3(8f, 12f, 6f)) * shake;
            p.hips += Tween.N3(t * 7f, 9.1f, new Vector3(0.015f, 0.01f, 0.01f)) * shake;
            // Rocks the chest at 6.5 cycles per second with the same sine that Contact uses for
            // the eraser's scrub, so the body sways in step with the stroke. At t = 1.0 the sine
            // is sin(13π) = 0.
            float rub = Tween.Bump(t, Rub0, 1.01f, 2.14f, Rub1);
            p.chest.z += Mathf.Sin(t * 6.5f * Mathf.PI * 2f) * 2.5f * rub;
        }

        // Where the eraser touches the victim at time t: down the back of the head, the back,
        // the hips and the legs, with a side-to-side scrub on top.
        private void Contact(float t, out Vector3 point, out Vector3 normal)
        {
            var V = S.V;
            Vector3 p0, p1, n0, n1;
            float u;
            // Four strokes follow in turn: the back of the head until 1.2 s, the back until 1.58,
            // the hips until 1.9, then down the legs until Rub1. Each stroke is given as start and
            // end points and normals in the victim's bone space, and u weights start against end.
            if (t < 1.2f)
            {
                u = Tween.S(t, Rub0, 1.2f);
                p0 = V.Head(0f, 0.21f, -0.11f);
                n0 = V.HeadDir(new Vector3(0f, 0.8f, -0.6f));
                p1 = V.Head(0f, 0.08f, -0.15f);
                n1 = V.HeadDir(new Vector3(0f, 0.2f, -1f));
            }
            else if (t < 1.58f)
            {
                u = Tween.S(t, 1.2f, 1.58f);
                p0 = V.Chest(0f, 0.36f, -0.19f);
                n0 = V.ChestDir(new Vector3(0f, 0.6f, -1f));
                p1 = V.Chest(0f, 0.08f, -0.19f);
                n1 = V.ChestDir(Vector3.back);
            }
            else if (t < 1.9f)
            {
                u = Tween.S(t, 1.58f, 1.9f);
                p0 = V.Hips(0f, 0.02f, -0.12f);
                n0 = V.HipsDir(Vector3.back);
                p1 = V.Hips(0f, -0.38f, -0.1f);
                n1 = V.HipsDir(Vector3.back);
            }
            else
            {
                // The leg stroke is still measured from the hips, running from 0.48 to 0.74 below
                // them.
                u = Tween.S(t, 1.9f, Rub1);
                p0 = V.Hips(0f, -0.48f, -0.1f);
                n0 = V.HipsDir(Vector3.back);
                p1 = V.Hips(0f, -0.74f, -0.09f);
                n1 = V.HipsDir(Vector3.back);
            }
            point = Vector3.Lerp(p0, p1, u);
            // Both normals are normalized first, so non-unit inputs such as (0, 0.6, -1) still
            // yield a unit normal.
            normal = Vector3.Slerp(n0.normalized, n1.normalized, u);
            // Adds the scrub: up to 0.085 sideways along the victim's chest right, plus a lift of
            // up to 0.02 from |w|, which peaks twice per cycle. At t ≈ 1.0385 the phase is 6.75
            // cycles, so w = -1: a full 0.085 to the left and the full lift.
            float w = Mathf.Sin(t * 6.5f * Mathf.PI * 2f);
            point += V.ChestDir(Vector3.right) * (w * 0.085f) + Vector3.up * (Mathf.Abs(w) * 0.02f);
        }

        protected override void Props(float t)
        {
            var pencil = S.props.pencil;
            var A = S.A;

            // At rest the pencil hangs tip-down at the chest.
            Vector3 elle = A.Chest(0f, 0.24f, -0.26f);
            Quaternion RElle = A.m.chest.rotation * Quaternion.LookRotation(new Vector3(-0.45f, -0.89f, 0f),
                                                                            Vector3.back);
            // This is the grip point, 0.16 back along the rest rotation's z, the same grip offset
            // later passed to PlaceGrip.
            Vector3 gElle = elle + RElle * new Vector3(0f, 0f, -0.16f);
            Vector3 ram = A.Chest(0.2f, 0.62f, 0.15f);
            Quaternion RTop = A.m.chest.rotation * Quaternion.LookRotation(new Vector3(0f, 0.2f, 1f),
                                                                           Vector3.up);
            // h weights the grip from gElle toward ram and the rotation from RElle toward RTop.
            // The sin(hπ) term lifts the grip by up to 0.12 at h = 0.5 and is zero at both ends,
            // so the arc meets both endpoints.
            float h = Tween.S(t, Grab, Toss);
            Vector3 g = Vector3.Lerp(gElle, ram, h);
            g += A.ChestDir(Vector3.up) * Mathf.Sin(h * Mathf.PI) * 0.12f;
            Quaternion Q = Quaternion.Slerp(RElle, RTop, h);
            // From Toss the flight replaces g and Q. u reaches 1 at Toss + 0.26 = 0.9 = Catch. The
            // term 4u(1 − u) peaks at 1 when u = 0.5, lifting the pencil 0.32, and -540° is a turn
            // and a half about chest right.
            if (t >= Toss)
            {
                // Tossed up and rolled end over end until the catch.
                float u = Mathf.Clamp01((t - Toss) / 0.26f);
                Vector3 a = A.Chest(0.22f, 0.5f, 0.3f);
                Vector3 arc = Vector3.Lerp(ram, a, u) + A.ChestDir(Vector3.up) * (4f * u * (1f - u)) * 0.32f;
                Q = Quaternion.AngleAxis(-540f * Ease.InOut(u), A.ChestDir(Vector3.right)) * RTop;
                g = arc;
            }
            // From Catch on, this block replaces everything above through three chained blends. u
            // (Catch to 1.0) moves the grip from the flight's end point to the stroke, f (Rub1 to
            // 2.42) moves it to the lowered pose gDown, and v (2.62 to 2.92) returns it to rest
            // with a 0.1 hop.
            if (t >= Catch)
            {
                // Tip on the contact point, butt toward the actor.
                Contact(Mathf.Max(t, Rub0), out Vector3 contact, out Vector3 normal);
                Vector3 butt = (A.Chest(0f, 0.2f, 0f) - contact).normalized;
                // aim mixes 0.5 of the surface normal, 0.25 toward the actor's chest and 0.75 of
                // up, so the pencil leans back and up from the victim. The grip sits 0.28 out
                // along it.
                Vector3 aim = (normal * 0.5f + butt * 0.25f + Vector3.up * 0.75f).normalized;
                Quaternion axis = Quaternion.LookRotation(aim, A.ChestDir(Vector3.up));
                Vector3 tipAt = contact + aim * 0.28f;
                // Repeats the flight's full -540° roll, so the hand-off starts from the rotation
                // the flight ends on.
                Quaternion grabbing = Quaternion.AngleAxis(-540f, A.ChestDir(Vector3.right)) * RTop;
                float u = Tween.S(t, Catch, 1f), f = Tween.S(t, Rub1, 2.42f);
                Vector3 gDown = A.Chest(0.18f, 0.42f, 0.36f);
                Quaternion RDown = A.m.chest.rotation * Quaternion.LookRotation(new Vector3(-0.2f, 0.95f, 0.25f),
                                                                                Vector3.back);
                Vector3 at = Vector3.Lerp(Vector3.Lerp(A.Chest(0.22f, 0.5f, 0.3f), tipAt, u), gDown, f);
                Quaternion spun = Quaternion.Slerp(Quaternion.Slerp(grabbing, axis, u), RDown, f);
                float v = Tween.S(t, 2.62f, 2.92f);
                // Adds a half turn about chest forward, weighted by Tween.Bump over 2.55–2.8 s,
                // while the pencil heads back to rest.
                spun = Quaternion.AngleAxis(Tween.Bump(t, 2.55f, 2.62f, 2.7f, 2.8f) * 180f,
                                            A.ChestDir(Vector3.forward)) * spun;
                g = Vector3.Lerp(at, gElle, v) + A.ChestDir(Vector3.up) * Mathf.Sin(v * Mathf.PI) * 0.1f;
                Q = Quaternion.Slerp(spun, RElle, v);
            }
            // Positions the pencil by its grip point, so g is where the hand holds it rather than
            // where the pivot lands.
            TakedownScene.PlaceGrip(pencil, new Vector3(0f, 0f, -0.16f), g, Q);
        }

        protected override void ActorHands(float t)
        {
            var A = S.A;
            var V = S.V;
            var p = S.props.pencil;

            // Left hand: holds the victim, then rests on the knee, then goes back to rest.
            Vector3 restL = TakedownMove.RestHand(A, -1);
            // With victimLive false the hold target is the rest position, so the first blend
            // leaves the hand at rest.
            Vector3 hold = S.victimLive ? V.Chest(-0.115f, 0.415f, -0.015f) : restL;
            Vector3 knee = A.m.shinL.position + A.m.thighL.TransformDirection(new Vector3(0.03f, 0.04f, 0.1f));
            // Three blends run in sequence, each later one taking over: onto the victim by 0.28,
            // to just above the left knee over 1.5–1.75, and back to rest over 2.3–2.6.
            Vector3 l = Vector3.Lerp(restL, hold, Tween.S(t, 0.04f, 0.28f));
            l = Vector3.Lerp(l, knee + Vector3.up * 0.04f, Tween.S(t, 1.5f, 1.75f));
            l = Vector3.Lerp(l, restL, Tween.S(t, 2.3f, 2.6f));
            // grip is a rise over 0.05–0.3 times a fall over 1.45–1.7. It swings the elbow pole
            // and hand direction from rest toward holding the victim's chest, and it is fading out
            // as the hand moves to the knee.
            float grip = Tween.S(t, 0.05f, 0.3f) * (1f - Tween.S(t, 1.45f, 1.7f));
            A.Arm(-1, l, Vector3.Lerp(TakedownMove.RestPole(A, -1), A.ChestVec(-0.8f, 0.45f, -0.3f), grip),
                  Vector3.Lerp(A.ChestVec(0f, 0f, 1f), V.ChestDir(Vector3.right), grip));

            // Right hand: on the pencil's butt end, chasing it through the toss.
            Vector3 gRight = p.TransformPoint(0f, 0f, -0.16f);
            // gRight is the pencil's grip point wherever Props last placed it, using the same (0,
            // 0, -0.16) offset, so after Grab the hand sits on the grip.
            Vector3 r = Vector3.Lerp(TakedownMove.RestHand(A, 1), gRight, Tween.S(t, 0.3f, Grab));
            // During the flight, u runs from 0 to 1 across the 0.26 s and moves the hand along a
            // short path near the pencil's start and end points. Over 0.84–Catch it blends back
            // onto gRight to meet the pencil at the catch.
            if (t > Toss && t < Catch)
            {
                float u = (t - Toss) / 0.26f;
                r = Vector3.Lerp(Vector3.Lerp(A.Chest(0.2f, 0.56f, 0.18f), A.Chest(0.22f, 0.48f, 0.3f), u),
                                 gRight, Tween.S(t, 0.84f, Catch));
            }
            // The bump lifts the elbow pole toward its peak at Grab and ends at Toss; from Toss to
            // Catch the pole then moves to a lower, outward target.
            float reach = Tween.Bump(t, 0.3f, Grab, Grab, Toss);
            Vector3 pole = Vector3.Lerp(TakedownMove.RestPole(A, 1), A.ChestVec(0.7f, 1f, -0.2f), reach);
            pole = Vector3.Lerp(pole, A.ChestVec(1f, -0.5f, -0.4f), Tween.S(t, Toss, Catch));
            A.Arm(1, r, pole, p.TransformDirection(Vector3.back));
        }

        protected override void VictimHands(float t)
        {
            var V = S.V;
            Vector3 startR = V.Chest(S.startHandR);
            Vector3 startL = V.Chest(S.startHandL);
            // Right hand: out in front over 0.3–0.5, clutching the actor's right forearm with
            // noise over 0.6–0.85, then flailing from 1.15. Left hand: to the ClawAt target over
            // 0.36–0.6, then flailing over the same span.
            Vector3 claw = ClawAt(-1, t, 6.1f);
            Vector3 onArm = S.A.ForeArm(1, 0.7f, 0f) + Tween.N3(t * 3f, 1.1f, new Vector3(0.04f, 0.04f, 0.04f));
            Vector3 flailR = V.Chest(0.42f, 0.1f, 0.1f) + Tween.N3(t * 5f, 3.4f, new Vector3(0.1f, 0.12f, 0.08f));
            Vector3 flailL = V.Chest(-0.42f, 0.12f, 0.12f) + Tween.N3(t * 5f, 8.4f, new Vector3(0.1f, 0.12f, 0.08f));
            Vector3 r = Vector3.Lerp(startR, V.Chest(0.3f, 0f, 0.2f), Tween.S(t, 0.3f, 0.5f));
            r = Vector3.Lerp(r, onArm, Tween.S(t, 0.6f, 0.85f));
            r = Vector3.Lerp(r, flailR, Tween.S(t, 1.15f, 1.3f));
            Vector3 l = Vector3.Lerp(startL, claw, Tween.S(t, 0.36f, 0.6f));
            l = Vector3.Lerp(l, flailL, Tween.S(t, 1.15f, 1.3f));
            V.Arm(1, r, V.ChestVec(0.8f, -1f, -0.2f), V.ChestVec(0f, 1f, 0.3f));
            V.Arm(-1, l, V.ChestVec(-0.8f, -1f, -0.2f), V.ChestVec(0f, 1f, 0.3f));
        }

        protected override void Extra(float t)
        {
            // Null until Begin has run.
            if (_parts == null) return;
            // Mathf.InverseLerp clamps to 0..1, so each part reads 0 before its window and 1 after
            // it. The chest at t = 1.38 gives (1.38 − 1.18) / (1.58 − 1.18) = 0.5 before easing.
            for (int i = 0; i < _parts.Length; i++)
                SetErase(_parts[i], Ease.InOut(Mathf.InverseLerp(_from[i], _to[i], t)));
            // The rifle fades over 2.0–2.3 and finishes at KillTime.
            float rifle = Ease.InOut(Mathf.InverseLerp(2f, 2.3f, t));
            foreach (var r in _rifleParts) SetErase(r, rifle);
        }

        private void SetErase(Renderer r, float v)
        {
            if (r == null) return;
            // Refills the shared block with this renderer's current values first, so its other
            // per-renderer properties survive and only _Erase changes.
            r.GetPropertyBlock(_mpb);
            _mpb.SetFloat(EraseId, v);
            r.SetPropertyBlock(_mpb);
        }

        public override void Events(float t0, float t1)
        {
            var V = S.V;
            if (At(t0, t1, 0.03f))
                GameAudio.Play3D("swing", S.M(0f, 1.3f, -0.6f), 0.45f, 2f, 30f, 0.05f);
            if (At(t0, t1, 0.27f))
            {
                GameAudio.Play3D("step", S.M(-0.15f, 0f, -0.42f), 0.5f, 2f, 25f, 0.05f);
                GameAudio.Play3D("hit", V.Chest(-0.1f, 0.4f, 0f), 0.25f, 2f, 25f, 0.05f);
            }
            if (At(t0, t1, Grab))
                GameAudio.Play3D("draw", S.A.Chest(0.15f, 0.5f, -0.2f), 0.6f, 2f, 25f, 0.05f);
            if (At(t0, t1, Toss))
                GameAudio.Play3D("swing", S.A.Chest(0.2f, 0.6f, 0.2f), 0.5f, 2f, 25f, 0.05f);
            if (At(t0, t1, Catch))
                GameAudio.Play3D("pickup", S.A.Chest(0.2f, 0.5f, 0.3f), 0.45f, 2f, 25f, 0.05f);
            // True for any step that overlaps the rub window.
            if (t1 >= Rub0 && t0 < Rub1)
            {
                // On the step that enters the window, the crumb cursor restarts at Rub0.
                if (t0 < Rub0) _nextCrumb = Rub0;
                // Catches up every crumb due in this step. With t0 = 0.95 and t1 = 1.0, crumbs
                // fall at 0.96 and 0.995, and the cursor stops at 1.03 for a later step.
                for (; _nextCrumb <= t1 && _nextCrumb < Rub1; _nextCrumb += 0.035f)
                {
                    Contact(_nextCrumb, out Vector3 point, out Vector3 normal);
                    // Crumbs start 0.03 out along the surface normal, off the body.
                    SketchFX.EraseCrumbs(point + normal * 0.03f, 0.07f, 5);
                }
                // Four erase sounds inside the rub window, the first at Rub0.
                foreach (float f in new[] { Rub0, 1.3f, 1.65f, 1.98f })
                    if (At(t0, t1, f))
                        GameAudio.Play3D("erase", V.Chest(0f, 0.2f, 0f), 0.8f, 2f, 30f, 0.05f);
            }
            // A 40-crumb burst 0.9 above the origin, just before KillTime.
            if (At(t0, t1, 2.2f))
                SketchFX.EraseCrumbs(S.M(0f, 0.9f, 0f), 0.5f, 40);
            // A small puff at a point 0.44 back along the pencil's local z.
            if (At(t0, t1, 2.46f))
                SketchFX.EraseCrumbs(S.props.pencil.TransformPoint(0f, 0f, -0.44f), 0.05f, 14);
        }

        public override TakedownHit Hit() => new TakedownHit
        {
            point = S.origin + Vector3.up * 0.3f, dir = S.frame * Vector3.forward, force = 0.5f
        };

        public override void AfterKill()
        {
            if (S.victim != null)
            {
                // Leaves the mannequin fully erased before it is destroyed. The rifle is destroyed
                // only when there is a victim.
                S.victim.GetComponent<Graphite.AI.Mannequin>()?.SetErase(1f);
                if (S.rifle != null) Object.Destroy(S.rifle.gameObject);
                Object.Destroy(S.victim.gameObject);
            }
        }
    }
}
