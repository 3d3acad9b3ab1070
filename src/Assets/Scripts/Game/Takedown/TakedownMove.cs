using Graphite.AI;
using Graphite.Weapons;
using UnityEngine;

namespace Graphite.Game
{
    /// <summary>
    /// A close-range takedown played by two keyed bodies, the actor and the
    /// victim. Subclasses key bones, drive hands and place props.
    /// </summary>
    public abstract class TakedownMove
    {
        public abstract string Id { get; }
        /// <summary>
        /// Looked up by Id on every read; nothing is cached here.
        /// </summary>
        public MoveInfo Info => TakedownMoves.Get(Id);

        // ---- tuning
        public float Duration = 2.4f;
        public float KillTime = 1.4f;
        public float SlowFrom = 0.8f;       // slow-motion window start
        public float SlowTo = 1f;
        public float SlowScale = 0.3f;
        /// <summary>
        /// Also times the brute victim's crouch in Pose, which ramps from 0.05 s before Arrive to
        /// 0.3 s after it.
        /// </summary>
        public float Arrive = 0.28f;           // seconds over which the approach offset fades out

        /// <summary>
        /// Set only by Begin; Pose, GroundAt, RifleFall and CommonEvents all read it, so Begin must
        /// run before any of them.
        /// </summary>
        protected TakedownScene S;
        protected readonly BodyKeys actor = new BodyKeys();
        protected readonly BodyKeys vic = new BodyKeys();
        /// <summary>Camera framing for the move.</summary>
        public CamProfile cam = new CamProfile();
        protected bool rifleDropped;
        /// <summary>Time at which the victim's rifle leaves the hand.</summary>
        public float DropTime = 0.38f;
        /// <summary>
        /// A point in the move frame; RifleFall maps it through S.M and then drops it to the
        /// ground.
        /// </summary>
        protected Vector3 dropRest = new Vector3(0.38f, 0f, 0.42f);
        protected float dropYaw = 40f;
        protected virtual void RifleFollow(float t)
        {
            if (S.rifle == null) return;
            // Clears the latched start whenever t is before the drop, so scrubbing back and
            // replaying starts the fall from the hand again.
            ResetDrop(t, DropTime);
            if (t >= DropTime) { RifleFall(t, DropTime, dropRest, dropYaw); return; }
            Transform h = S.V.m.foreArmR;
            S.rifle.SetPositionAndRotation(h.TransformPoint(S.rifleInHandPos),
                h.rotation * S.rifleInHand);
        }

        /// <summary>
        /// The rifle leaves the victim's right hand at <paramref name="tDrop"/>
        /// and falls to the ground below <paramref name="restMove"/> (a point in
        /// the move frame), with a quadratic drop and a small bounce, turning
        /// toward a lying rotation set by <paramref name="restYaw"/>.
        /// </summary>
        protected void RifleFall(float t, float tDrop, Vector3 restMove, float restYaw)
        {
            if (S.rifle == null) return;
            if (t < tDrop) { rifleDropped = false; return; }
            rifleDropped = true;
            Transform h = S.V.m.foreArmR;
            Vector3 p0; Quaternion r0;
            // The start is latched on the first sample at or after tDrop, so later samples fall
            // from where the hand was then rather than following the moving arm.
            if (_dropKnown) { p0 = _dropPos; r0 = _dropRot; }
            else
            {
                p0 = h.TransformPoint(S.rifleInHandPos);
                r0 = h.rotation * S.rifleInHand;
                _dropPos = p0; _dropRot = r0; _dropKnown = true;
            }
            // The fall takes 0.42 s. CommonEvents plays the landing sound at DropTime + 0.42, so
            // the two must change together.
            float f = Mathf.Clamp01((t - tDrop) / 0.42f);
            Vector3 end = S.M(restMove);
            // Held 5 cm above the ground hit so the rifle lies on it, not in it.
            end.y = GroundAt(end) + 0.05f;
            Vector3 pos = Vector3.Lerp(p0, end, f);
            // Horizontal travel is linear in f but height uses f², so the drop speeds up like a
            // fall. Halfway through, the rifle has covered half the distance but only a quarter of
            // the height. The kick adds a small bounce around the landing time.
            pos.y = Mathf.Lerp(p0.y, end.y, f * f) + Tween.Kick(t, tDrop + 0.42f, 3f, 9f) * 0.03f;
            // The lying rotation is rolled 90° onto its side and yawed by restYaw within the move
            // frame.
            Quaternion start = S.frame * Quaternion.Euler(0f, restYaw, 90f);
            S.rifle.SetPositionAndRotation(pos, Quaternion.Slerp(r0, start, Ease.InOut(f)));
        }

        private bool _dropKnown;
        private Vector3 _dropPos;
        private Quaternion _dropRot;

        /// <summary>
        /// Forgets the latched drop start when sampling before the drop, so the
        /// fall starts again from the hand.
        /// </summary>
        protected void ResetDrop(float t, float tDrop)
        {
            if (t < tDrop) _dropKnown = false;
        }

        protected float GroundAt(Vector3 p)
        {
            // Casts from 1.2 m above over 3 m, so it finds ground from 1.2 m above p down to 1.8 m
            // below; triggers are skipped, and a miss falls back to the scene origin height.
            if (Physics.Raycast(p + Vector3.up * 1.2f, Vector3.down, out var h, 3f, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                return h.point.y;
            return S.origin.y;
        }

        /// <summary>Rest position for a free hand, relative to the chest.</summary>
        protected static Vector3 RestHand(TakedownBody b, int side)
        {
            // side flips the lateral offset, so +1 and -1 give mirrored hands 24 cm either side.
            return b.Chest(0.24f * side, -0.18f, 0.06f);
        }
        protected static Vector3 RestPole(TakedownBody b, int side)
        {
            return b.ChestVec(0.7f * side, -1f, -0.5f);
        }

        /// <summary>A point on the actor's forearm with a little noise, for a
        /// grabbing hand.</summary>
        protected Vector3 ClawAt(int actorSide, float t, float seed)
        {
            // Noise of up to 3 cm per axis, running three times as fast as t; different seeds keep
            // two hands from moving in step.
            return S.A.ForeArm(actorSide, 0.55f, 0.05f)
                + Tween.N3(t * 3f, seed, new Vector3(0.03f, 0.03f, 0.03f));
        }

        /// <summary>Samples and applies both bodies, the props and the hands at
        /// time <paramref name="t"/>.</summary>
        public void Pose(float t)
        {
            S.A.LastMiss = 0; S.V.LastMiss = 0;
            BodyPose vp = default;
            // Order matters. The victim is posed first, then the actor's core, then props and
            // actor hands on the finished actor body. Victim hands come after because ClawAt reads
            // the actor's forearm, and the rifle follows last since it reads the victim's right
            // forearm.
            if (S.victimLive)
            {
                vp = vic.Sample(t);
                VictimLayers(t, ref vp);
                // Brute victims sink 13 cm at the hips and pitch the chest 8° as the actor
                // arrives.
                if (S.V.m.brute) { float b = Tween.S(t, Arrive - 0.05f, Arrive + 0.3f); vp.hips.y -= 0.13f * b; vp.chest.x += 8f * b; }
                S.V.ApplyCore(vp, S.origin, S.frame, 0f);
                // The body blends from its pre-take pose, with weight 1 at t = 0 and gone by 0.26
                // s; the arms use their own 0.2 s blend once the hands are placed.
                S.V.BlendFromStart(1f - Tween.S(t, 0f, 0.26f), true, false);
            }
            BodyPose ap = actor.Sample(t);
            ActorLayers(t, ref ap);
            ApplyApproach(t, ref ap);
            // Only the actor gets the ground offset; the victim is applied with 0.
            S.A.ApplyCore(ap, S.origin, S.frame, S.actorGround);
            Props(t);
            ActorHands(t);
            if (S.victimLive)
            {
                VictimHands(t);
                // The victim's arms ease in from their pre-take pose.
                S.V.BlendFromStart(1f - Tween.S(t, 0f, 0.2f), false, true);
                // The rifle stays in the victim's hand until it drops.
                RifleFollow(t);
            }
            Extra(t);
        }

        /// <summary>Walk-in only: offset the actor's pose by the approach
        /// offset and yaw, faded to zero by Arrive, with the feet stepping in.</summary>
        void ApplyApproach(float t, ref BodyPose p)
        {
            Vector3 a = S.approach;
            // With less than 1 mm of offset and under 0.1° of yaw there is nothing to fade.
            if (a.sqrMagnitude < 1e-6f && Mathf.Abs(S.approachYaw) < 0.1f) return;
            float f = 1f - Tween.S(t, 0f, Arrive);
            p.root += a * f; p.yaw += S.approachYaw * f;
            // The feet step one after the other. The left foot lands within the first 70% of
            // Arrive, and the right starts at 35% and lands at Arrive, while the root fades over
            // the whole span.
            float g = 1f - Tween.S(t, 0f, Arrive * 0.7f), h = 1f - Tween.S(t, Arrive * 0.35f, Arrive);
            // Each foot lifts on a half sine peaking at 8 cm mid-step, scaled down for short
            // approaches: an approach of 0.1 m lifts 0.1 × 3 × 8 = 2.4 cm.
            p.footL += a * g + Vector3.up * (Mathf.Sin(Mathf.PI * (1f - g)) * 0.08f * Mathf.Min(1f, a.magnitude * 3f));
            p.footR += a * h + Vector3.up * (Mathf.Sin(Mathf.PI * (1f - h)) * 0.08f * Mathf.Min(1f, a.magnitude * 3f));
        }

        protected virtual void VictimLayers(float t, ref BodyPose p) { }
        protected virtual void ActorLayers(float t, ref BodyPose p) { }
        protected virtual void Extra(float t) { }
        public virtual void Events(float t0, float t1) { }
        /// <summary>Events shared by every move: the sound of the dropped
        /// rifle landing.</summary>
        public void CommonEvents(float t0, float t1)
        {
            // At fires once for a time in (t0, t1], so a landing exactly on a frame boundary is
            // not played twice.
            if (S.rifle != null && At(t0, t1, DropTime + 0.42f))
                GameAudio.Play3D("tink", S.rifle.position, 0.6f, 2f, 25f, 0.05f);
        }

        protected static bool At(float t0, float t1, float t) => t0 < t && t <= t1;

        /// <summary>Props are driven from here rather than key tables.</summary>
        protected abstract void Props(float t);
        protected abstract void ActorHands(float t);
        protected abstract void VictimHands(float t);

        public float Speed(float t)
        {
            // Eases into slow motion over the 0.05 s before SlowFrom and out over the 0.14 s after
            // SlowTo. With the defaults, time runs at 0.3 from 0.8 s to 1 s and is back to full
            // speed by 1.14 s.
            float r = Tween.S(t, SlowFrom - 0.05f, SlowFrom) * (1f - Tween.S(t, SlowTo, SlowTo + 0.14f));
            return Mathf.Lerp(1f, SlowScale, r);
        }

        public abstract TakedownHit Hit();

        public virtual void Begin(TakedownScene s) => S = s;
        public virtual void AfterKill() { }
    }

    /// <summary>Weapon props the actor holds during takedowns: knife and
    /// sidearm built from the active loadout, and a pencil.</summary>
    public sealed class TakedownProps
    {
        public Transform knife;
        public Transform pistol;
        public float knifeTip;
        string _knifeId;
        string _pistolKey;

        public const float PencilGrip = -0.16f;
        /// <summary>
        /// Matches the eraser end: the cap sphere at -0.428 with a 0.012 depth ends at -0.44.
        /// </summary>
        public const float PencilEraser = -0.44f;
        /// <summary>
        /// The end of the lead cone in BuildPencil.
        /// </summary>
        public const float PencilTip = 0.47f;

        public Transform pencil;
        // Grip and muzzle points of the sidearm in its own space.
        public Vector3 pistolGrip, pistolMuzzle;
        public Transform pistolEject;

        public void Refresh(Transform actorRoot, Mannequin m)
        {
            // Knife and sidearm are rebuilt only when the loadout's variant changes.
            _ = GraphiteAssets.I;
            var def = Loadout.Knife;
            // Unity's == null is also true for a destroyed object, so a destroyed knife is rebuilt
            // too.
            if (knife == null || _knifeId != def.id)
            {
                if (knife != null) Object.Destroy(knife.gameObject);
                knife = KnifeModels.Build(def, actorRoot);
                _knifeId = def.id;
                // Tip reach from the blade mesh bounds.
                knifeTip = 0.2f;
                foreach (var mf in knife.GetComponentsInChildren<MeshFilter>(true))
                    if (mf.sharedMesh != null) knifeTip = Mathf.Max(0.12f, mf.sharedMesh.bounds.max.z);
                foreach (var r in knife.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            }
            // Same rebuild rule for the sidearm: its variant plus attachments.
            var pd = Loadout.Def(2);
            var attach = Loadout.Attachments(pd);
            // Rebuild key: a changed attachment rebuilds the sidearm even when its id is
            // unchanged.
            string pk = pd.id + string.Join(",", attach.Values);
            if (pistol == null || _pistolKey != pk)
            {
                if (pistol != null) Object.Destroy(pistol.gameObject);
                var pt = new GameObject("Sidearm").transform; pt.SetParent(actorRoot, false);
                var pp = WeaponModels.Build(pd, attach, pt);
                pistol = pt;
                // The grip sits 1 cm below and 4 mm behind the right-hand marker; without a marker
                // it is the origin.
                pistolGrip = pp.rightHand != null ? pp.rightHand.localPosition + new Vector3(0f, -0.01f, -0.004f) : Vector3.zero;
                // Muzzle in the model root's space. Without a muzzle marker, a default point 7 cm
                // up and 17 cm forward is used.
                pistolMuzzle = pp.muzzle != null ? pp.root.InverseTransformPoint(pp.muzzle.position) : new Vector3(0f, 0.07f, 0.17f);
                pistolEject = pp.eject;
                foreach (var r in pt.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                _pistolKey = pk;
            }
            // The pencil does not depend on the loadout, so it is built once and kept.
            if (pencil == null) pencil = BuildPencil(actorRoot);
            // Runs on every refresh so freshly built props join the actor's layer.
            Layers.SetLayerRecursive(actorRoot.gameObject, 6);
        }

        public void HideAll()
        {
            if (knife != null) knife.gameObject.SetActive(false);
            if (pistol != null) pistol.gameObject.SetActive(false);
            if (pencil != null) pencil.gameObject.SetActive(false);
        }

        /// <summary>A pencil prop along +Z: hex body, sharpened cone and lead,
        /// ridges, metal ferrule bands and an eraser, one mesh with four
        /// materials. Built hidden.</summary>
        static Transform BuildPencil(Transform parent)
        {
            var a = GraphiteAssets.I;
            var root = new GameObject("Pencil").transform;
            root.SetParent(parent, false);
            var mb = new MeshBuilder(4);
            // Sub picks the material by its position in Build's list: 0 polymer, 1 paper, 2 dark,
            // 3 metal.
            mb.Sub = 0; mb.Prism(new Vector3(0f, 0f, -0.37f), new Vector3(0f, 0f, 0.35f), 0.03f, 6);
            mb.Sub = 1; mb.Cylinder(new Vector3(0f, 0f, 0.35f), new Vector3(0f, 0f, 0.44f), 0.028f, 0.009f, 12, true);
            mb.Sub = 2; mb.Cylinder(new Vector3(0f, 0f, 0.44f), new Vector3(0f, 0f, PencilTip), 0.009f, 0f, 10, true);
            // Six ridge boxes 3 cm apart on the body surface, at radius 0.0262 just under the
            // prism's 0.03, in the dark material.
            for (int j = 0; j < 6; j++) mb.Box(new Vector3(0.0262f, 0f, 0.05f + j * 0.03f), new Vector3(0.002f, 0.012f, 0.018f), 0f);
            mb.Sub = 3; mb.Cylinder(new Vector3(0f, 0f, -0.415f), new Vector3(0f, 0f, -0.365f), 0.031f, 0.031f, 16, true);
            mb.Cylinder(new Vector3(0f, 0f, -0.405f), new Vector3(0f, 0f, -0.398f), 0.0325f, 0.0325f, 16, true);
            mb.Cylinder(new Vector3(0f, 0f, -0.382f), new Vector3(0f, 0f, -0.375f), 0.0325f, 0.0325f, 16, true); // ferrule
            mb.Sub = 1; mb.Cylinder(new Vector3(0f, 0f, -0.415f), new Vector3(0f, 0f, -0.428f), 0.029f, 0.029f, 16, true);
            mb.Sphere(new Vector3(0f, 0f, -0.428f), new Vector3(0.029f, 0.029f, 0.012f), Quaternion.identity, 16, 6); // eraser
            var go = mb.Build("PencilMesh", root, a.weaponPolymer, a.enemyPaper, a.weaponDark, a.weaponMetal);
            go.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            root.gameObject.SetActive(false);
            return root;
        }
    }
}
