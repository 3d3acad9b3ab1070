/*
 * Builds an articulated humanoid out of procedural meshes, poses it every frame from a
 * caller-supplied Pose, tints its renderers through one shared property block, and turns it into a
 * physics ragdoll on death. Build stores the flags and calls Construct, which creates each segment
 * through Segment; Segment registers renderers, kinematic bodies and child-to-parent body links in
 * lists shared by the rest of the class. Animate computes target rotations into cached quaternion
 * fields, and ApplyPose copies them onto the transforms, possibly only once per drawn frame.
 * LateUpdate pushes erase and hit-flash values to every registered renderer when they change, and
 * Ragdoll reuses the body lists to make the segments dynamic and joint them together.
 */
using System.Collections.Generic;
using UnityEngine;
using Graphite.Rendering;

namespace Graphite.AI
{
    // Articulated enemy body built at runtime from primitive meshes. Every
    // massive segment carries a kinematic Rigidbody and a Hitbox; the walk
    // cycle is driven by real speed, and on death the segments are joined
    // with CharacterJoints and handed to physics as a ragdoll.
    public class Mannequin : MonoBehaviour
    {
        public Transform hips, chest, head;
        public Transform upperArmL, upperArmR, foreArmL, foreArmR;
        public Transform thighL, thighR, shinL, shinR, footL, footR;
        public Transform weaponSocket, muzzle;
        public bool brute;                 // bigger body, fists and a melee swing, no rifle
        public bool plain;                 // feature-less body without chest and face details

        /// <summary>
        /// Shared by every mannequin: when true, Animate writes transforms only when
        /// SketchGlobals.DrawnFrame changes or a strong flinch is running, giving a stepped look.
        /// </summary>
        public static bool AnimateOnTwos = true;

        public IReadOnlyList<Hitbox> Hitboxes => _hitboxes;
        public bool IsRagdoll => _ragdoll;
        /// <summary>
        /// Shader property IDs are looked up once per type and reused for every property-block
        /// write in LateUpdate.
        /// </summary>
        static readonly int EraseId = Shader.PropertyToID("_Erase");
        static readonly int HitFlashId = Shader.PropertyToID("_HitFlash");

        /// <summary>
        /// Per-frame input to Animate. localVelocity is read in the mannequin's own space, with x
        /// and z as the ground plane. Animate clamps crouch and reload to 0..1 and aimPitch to ±35
        /// degrees, and reads attack only on brutes and only when it is above 0.
        /// </summary>
        public struct Pose
        {
            public Vector3 localVelocity;
            public bool aiming;
            public float aimPitch;      // + = up
            public float headYaw, headPitch;
            public float attack;        // 0..1 melee swing
            public float crouch;        // 0 standing, 1 crouched
            public bool reloading;
            public float reload;        // 0..1 phase
        }

        MaterialPropertyBlock _mpb;
        float _phase;
        /// <summary>
        /// Standing hip height, set by Construct; the walk bob and the crouch drop are both
        /// measured from it.
        /// </summary>
        [SerializeField] float _hipsY;
        float _crouchS;
        /// <summary>
        /// Index of the last half-cycle of the walk phase; a change of index marks a foot landing.
        /// </summary>
        int _stride;
        /// <summary>
        /// _socketCur is the rifle socket's current position in chest space. Animate writes it, and
        /// ApplyPose and ReloadHand read it.
        /// </summary>
        Vector3 _socketPos, _socketCur;
        float _aimS;
        Vector3 _hipsPos;
        /// <summary>
        /// Target rotations that Animate fills and ApplyPose writes. Because they persist between
        /// calls, a frame whose write is skipped keeps showing the last applied pose.
        /// </summary>
        Quaternion _qHips, _qChest, _qHead;
        Quaternion _qUAL, _qUAR, _qFAL, _qFAR;
        Quaternion _qThL, _qThR, _qShL, _qShR, _qFtL, _qFtR;

        /// <summary>
        /// The flags are set before Construct because it reads brute and plain to choose shapes,
        /// sizes and whether a rifle is made.
        /// </summary>
        public static Mannequin Build(GameObject root, bool brute, Material body, Material eyes, Material weaponMat, bool plain = false)
        {
            var m = root.AddComponent<Mannequin>();
            m.brute = brute;
            m.plain = plain;
            m._mpb = new MaterialPropertyBlock();
            m.Construct(body, eyes, weaponMat);
            return m;
        }

        /// <summary>
        /// Creates an empty child at localPos relative to parent. If a builder is given it adds a
        /// mesh child and registers its renderer. A positive mass adds a kinematic Rigidbody and
        /// links it to the nearest Rigidbody found from parent upward, for example Shin to Thigh.
        /// With no such ancestor the body gets no link and, later, no joint.
        /// </summary>
        Transform Segment(string name, Transform parent, Vector3 localPos, MeshBuilder mb, Material[] mats, float mass)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = localPos;
            if (mb != null)
            {
                var go = mb.Build(name + "Mesh", t, mats);
                var mr = go.GetComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                _renderers.Add(mr);
            }
            if (mass > 0f)
            {
                var rb = t.gameObject.AddComponent<Rigidbody>();
                rb.isKinematic = true;
                rb.mass = mass;
                // Raised solver iterations apply once the body turns dynamic in Ragdoll, where
                // chains of joints need them to stay together.
                rb.solverIterations = 12;
                _bodies.Add(rb);
                var par = parent != null ? parent.GetComponentInParent<Rigidbody>() : null;
                if (par != null && par != rb) _parentBody[rb] = par;
            }
            return t;
        }

        /// <summary>
        /// Puts the segment on layer 7 and adds a Hitbox with its damage multiplier and head flag.
        /// Registering it in _hitboxes is what makes it visible to SetOwner and the Hitboxes
        /// property.
        /// </summary>
        void AddHitbox(Transform t, Collider c, float mult, bool isHead)
        {
            t.gameObject.layer = 7;   // enemy layer
            var hb = t.gameObject.AddComponent<Hitbox>();
            hb.multiplier = mult;
            hb.isHead = isHead;
            _hitboxes.Add(hb);
        }

        /// <summary>
        /// The capsule hangs below the pivot along -y. Example: length 0.3 and radius 0.055 give
        /// center y -0.15 and height 0.41, so it spans from +0.055 down to -0.355, a radius past
        /// both joint ends.
        /// </summary>
        static CapsuleCollider Capsule(Transform t, float length, float radius)
        {
            var c = t.gameObject.AddComponent<CapsuleCollider>();
            c.direction = 1;                       // pivot -> +y extent
            c.center = new Vector3(0f, -length * 0.5f, 0f);
            c.radius = radius;
            c.height = length + radius * 2f;
            return c;
        }

        /// <summary>
        /// Builds top-down, so every segment's parent exists before the segment and all offsets are
        /// local to that parent. Each two-slot builder matches the two-material sub array, and the
        /// rifle's one-slot builder matches its single material.
        /// </summary>
        void Construct(Material bodyMat, Material eyeMat, Material weaponMat)
        {
            var sub = new[] { bodyMat, eyeMat };
            float thick = brute ? 1.3f : 1f;
            float armLen = brute ? 1.12f : 1f;
            // Kept for ArmIK so the IK bone lengths (0.3 and 0.345 times this value) match the
            // built upper arm and the hand position on the forearm.
            _armL = armLen;
            _hipsY = brute ? 1.08f : 1.03f;
            var root = new GameObject("Body").transform;
            root.SetParent(transform, false);
            // The 1.1 scale on the Body root enlarges every segment of a brute. ArmIK works in
            // chest local space, so its lengths need no change for this scale.
            if (brute) root.localScale = Vector3.one * 1.1f;

            // Hips
            var mb = new MeshBuilder(2);
            mb.Sphere(Vector3.zero, new Vector3(0.155f, 0.1f, 0.1f), Quaternion.identity, 16, 10);
            mb.Sphere(new Vector3(0f, 0.11f, 0f), 0.055f, 12, 8);
            // The hips are placed at standing height here, but ApplyPose overwrites this position
            // with _hipsPos on every write.
            hips = Segment("Hips", root, new Vector3(0f, _hipsY, 0f), mb, sub, 8f);
            var hipCol = hips.gameObject.AddComponent<BoxCollider>();
            hipCol.size = new Vector3(0.32f, 0.2f, 0.2f);
            AddHitbox(hips, hipCol, 1f, false);

            // Chest
            mb = new MeshBuilder(2);
            mb.Sphere(new Vector3(0f, 0.05f, 0f), new Vector3(0.12f * thick, 0.095f, 0.085f), Quaternion.identity, 14, 9);
            mb.Sphere(new Vector3(0f, 0.25f, 0f), new Vector3(0.19f * thick, 0.17f, 0.12f), Quaternion.identity, 18, 12);
            mb.Cylinder(new Vector3(0f, 0.38f, 0f), new Vector3(0f, 0.47f, 0.01f), 0.042f, 0.038f, 12, true);
            if (!brute && !plain)
            {
                mb.Box(new Vector3(0f, 0.25f, 0.115f), new Vector3(0.26f, 0.15f, 0.05f), 0.012f);
                mb.Box(new Vector3(-0.07f, 0.17f, 0.14f), new Vector3(0.07f, 0.06f, 0.035f), 0.008f);
                mb.Box(new Vector3(0.07f, 0.17f, 0.14f), new Vector3(0.07f, 0.06f, 0.035f), 0.008f);
                mb.Box(new Vector3(0f, 0.26f, -0.13f), new Vector3(0.24f, 0.26f, 0.08f), 0.02f);
            }
            chest = Segment("Chest", hips, new Vector3(0f, 0.12f, 0f), mb, sub, 10f);
            var chestCol = chest.gameObject.AddComponent<BoxCollider>();
            chestCol.center = new Vector3(0f, 0.22f, 0f);
            chestCol.size = new Vector3(0.4f * thick, 0.42f, 0.26f);
            AddHitbox(chest, chestCol, 1f, false);

            // Head
            mb = new MeshBuilder(2);
            // Sub selects which material slot the following shapes go into. The visor shapes after
            // the switch to 1 use the eye material.
            mb.Sub = 0;
            mb.Sphere(new Vector3(0f, 0.11f, 0.01f), new Vector3(0.1f, 0.125f, 0.112f), Quaternion.identity, 18, 12);
            if (!brute && !plain)
            {
                mb.Sphere(new Vector3(0f, 0.15f, 0f), new Vector3(0.118f, 0.1f, 0.13f), Quaternion.identity, 18, 10);
                mb.Box(new Vector3(0f, 0.13f, 0.11f), new Vector3(0.2f, 0.012f, 0.06f), 0.004f);
            }
            mb.Sub = 1;
            float visorZ = brute ? 0.112f : 0.106f;
            if (brute)
            {
                mb.Sphere(new Vector3(-0.04f, 0.115f, visorZ), new Vector3(0.026f, 0.03f, 0.012f), Quaternion.Euler(0f, 0f, -20f), 10, 6);
                mb.Sphere(new Vector3(0.04f, 0.115f, visorZ), new Vector3(0.026f, 0.03f, 0.012f), Quaternion.Euler(0f, 0f, 20f), 10, 6);
                mb.Box(new Vector3(0f, 0.045f, 0.105f), new Vector3(0.09f, 0.012f, 0.02f), Quaternion.Euler(0f, 0f, 4f), 0.003f);
            }
            else
            {
                mb.Sphere(new Vector3(-0.038f, 0.1f, visorZ), new Vector3(0.026f, 0.011f, 0.012f), Quaternion.Euler(0f, 0f, -10f), 10, 6);
                mb.Sphere(new Vector3(0.038f, 0.1f, visorZ), new Vector3(0.026f, 0.011f, 0.012f), Quaternion.Euler(0f, 0f, 10f), 10, 6);
            }
            // The head hitbox doubles damage and is flagged as the head. The hips and chest use 1,
            // and the limbs use 0.75.
            head = Segment("Head", chest, new Vector3(0f, 0.45f, 0f), mb, sub, 4f);
            var headCol = head.gameObject.AddComponent<SphereCollider>();
            headCol.center = new Vector3(0f, 0.11f, 0.01f);
            headCol.radius = 0.13f;
            AddHitbox(head, headCol, 2f, true);

            // Arms
            for (int s = -1; s <= 1; s += 2)
            {
                string side = s < 0 ? "L" : "R";
                mb = new MeshBuilder(2);
                mb.Sphere(Vector3.zero, 0.062f, 12, 8);
                mb.Limb(new Vector3(0f, -0.035f, 0f), new Vector3(0f, (-0.27f * armLen), 0f), 0.052f * thick, 0.042f, 12);
                var ua = Segment("UpperArm" + side, chest, new Vector3(0.215f * thick * s, 0.34f, 0f), mb, sub, 2.5f);
                AddHitbox(ua, Capsule(ua, 0.3f * armLen, 0.055f), 0.75f, false);
                mb = new MeshBuilder(2);
                mb.Sphere(Vector3.zero, 0.043f, 12, 8);
                mb.Limb(new Vector3(0f, -0.025f, 0f), new Vector3(0f, (-0.25f * armLen), 0f), 0.04f, 0.032f, 12);
                mb.Sphere(new Vector3(0f, (-0.275f * armLen), 0f), 0.03f, 10, 6);
                mb.Sphere(new Vector3(0f, (-0.345f * armLen), 0.005f), new Vector3(0.026f, 0.07f, 0.048f), Quaternion.identity, 12, 8);
                if (brute)
                {
                    // knuckle ridges on the fist
                    for (int k = -1; k <= 1; k++)
                    {
                        mb.Cylinder(new Vector3(k * 0.017f, (-0.4f * armLen), 0.02f),
                            new Vector3(k * 0.024f, (-0.5f * armLen), 0.05f), 0.011f, 0f, 8, true);
                    }
                }
                // The forearm pivot sits at the end of the upper arm, 0.3 × armLen, which is the
                // same upper length ArmIK uses.
                var fa = Segment("ForeArm" + side, ua, new Vector3(0f, (-0.3f * armLen), 0f), mb, sub, 1.8f);
                AddHitbox(fa, Capsule(fa, 0.36f * armLen, 0.045f), 0.75f, false);
                if (s < 0) { upperArmL = ua; foreArmL = fa; } else { upperArmR = ua; foreArmR = fa; }
            }

            // Legs
            for (int s = -1; s <= 1; s += 2)
            {
                string side = s < 0 ? "L" : "R";
                mb = new MeshBuilder(2);
                mb.Sphere(Vector3.zero, 0.07f, 12, 8);
                mb.Limb(new Vector3(0f, -0.04f, 0f), new Vector3(0f, -0.42f, 0f), 0.075f, 0.055f, 14);
                var th = Segment("Thigh" + side, hips, new Vector3(0.1f * s, -0.06f, 0f), mb, sub, 6f);
                AddHitbox(th, Capsule(th, 0.45f, 0.075f), 0.75f, false);
                mb = new MeshBuilder(2);
                mb.Sphere(Vector3.zero, 0.056f, 12, 8);
                mb.Limb(new Vector3(0f, -0.03f, 0f), new Vector3(0f, -0.41f, 0f), 0.055f, 0.04f, 12);
                var sh = Segment("Shin" + side, th, new Vector3(0f, -0.45f, 0f), mb, sub, 4f);
                AddHitbox(sh, Capsule(sh, 0.48f, 0.055f), 0.75f, false);
                mb = new MeshBuilder(2);
                mb.Sphere(Vector3.zero, 0.04f, 10, 6);                       // ankle stub over the shin's open end
                mb.Sphere(new Vector3(0f, -0.035f, 0.055f), new Vector3(0.05f, 0.035f, 0.115f), Quaternion.identity, 12, 8);
                // Mass 0 gives the foot no Rigidbody or hitbox. It is posed by Animate but simply
                // rides along on the shin once ragdolled.
                var ft = Segment("Foot" + side, sh, new Vector3(0f, -0.45f, 0f), mb, sub, 0f);
                if (s < 0) { thighL = th; shinL = sh; footL = ft; } else { thighR = th; shinR = sh; footR = ft; }
            }

            // Rifle socket on the chest, long axis +z
            if (!brute)
            {
                // Only non-brutes get a rifle, so weaponSocket and muzzle stay null on brutes.
                // Code that reads them must allow for that.
                weaponSocket = new GameObject("Rifle").transform;
                weaponSocket.SetParent(chest, false);
                weaponSocket.localPosition = new Vector3(0.11f, 0.24f, 0.30f);
                _socketPos = _socketCur = weaponSocket.localPosition;
                mb = new MeshBuilder(1);
                mb.Box(new Vector3(0f, 0f, 0.05f), new Vector3(0.05f, 0.08f, 0.42f), 0.008f);     // stock
                mb.Box(new Vector3(0f, -0.08f, 0.12f), new Vector3(0.03f, 0.12f, 0.06f),
                    Quaternion.Euler(12f, 0f, 0f), 0.006f);                                        // magazine (some tilt)
                mb.Box(new Vector3(0f, -0.06f, -0.04f), new Vector3(0.035f, 0.1f, 0.045f),
                    Quaternion.Euler(-14f, 0f, 0f), 0.006f);                                       // angle grip
                mb.Box(new Vector3(0f, 0f, -0.24f), new Vector3(0.045f, 0.09f, 0.2f), 0.01f);    // box receiver
                mb.Cylinder(new Vector3(0f, 0.015f, 0.26f), new Vector3(0f, 0.015f, 0.50f), 0.012f, 0.012f, 10, true); // barrel
                mb.Box(new Vector3(0f, 0.055f, 0.06f), new Vector3(0.02f, 0.03f, 0.08f), 0.004f);  // sight face
                var rifleGo = mb.Build("RifleMesh", weaponSocket, new[] { weaponMat });
                _renderers.Add(rifleGo.GetComponent<MeshRenderer>());
                muzzle = new GameObject("Muzzle").transform;
                muzzle.SetParent(weaponSocket, false);
                // The muzzle point sits just past the barrel's far end at z 0.50.
                muzzle.localPosition = new Vector3(0f, 0.015f, 0.52f);
            }

            foreach (var hb in _hitboxes) hb.gameObject.layer = 7;   // enemy layer
            // Identity rotations and standing hips mean that an ApplyPose before the first
            // Animate, for example from Ragdoll, gives a neutral pose.
            _qHips = _qChest = _qHead = _qUAL = _qUAR = _qFAL = _qFAR = _qThL = _qThR = _qShL = _qShR = _qFtL = _qFtR = Quaternion.identity;
            _hipsPos = new Vector3(0f, _hipsY, 0f);
        }

        /// <summary>
        /// Rejects null and duplicates. Resetting the applied values to -1 makes LateUpdate's
        /// change test fail, because erase and flash are never negative, so the new renderer gets
        /// the current values on the next write.
        /// </summary>
        public void AddRenderer(Renderer r)
        {
            if (r == null || _renderers.Contains(r)) return;
            _renderers.Add(r);
            _appliedErase = _appliedFlash = -1f;      // counted into the next write
        }
        public void RemoveRenderer(Renderer r) => _renderers.Remove(r);

        /// <summary>
        /// Reaches only the hitboxes registered at call time, so after CollectParts it has to be
        /// called again.
        /// </summary>
        public void SetOwner(EnemyAI owner) { foreach (var hb in _hitboxes) hb.owner = owner; }

        /// <summary>
        /// Rebuild the renderer, body and hitbox collections from the current hierarchy.
        /// </summary>
        public void CollectParts()
        {
            // Rebuilds the lists from whatever hierarchy exists, with inactive children included.
            // The parent links follow the same nearest-ancestor rule as Segment, and the -1 values
            // force a property-block write.
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            _renderers.Clear();
            _bodies.Clear();
            _parentBody.Clear();
            _hitboxes.Clear();
            _renderers.AddRange(GetComponentsInChildren<Renderer>(true));
            _bodies.AddRange(GetComponentsInChildren<Rigidbody>(true));
            _hitboxes.AddRange(GetComponentsInChildren<Hitbox>(true));
            foreach (var rb in _bodies)
            {
                var par = rb.transform.parent != null ? rb.transform.parent.GetComponentInParent<Rigidbody>() : null;
                if (par != null && par != rb) _parentBody[rb] = par;
            }
            _appliedErase = -1f;
            _appliedFlash = -1f;                      // counted on next LateUpdate
        }

        // Computes the pose for this frame: a speed-driven walk cycle, crouch,
        // flinch spring, aim blend, brute melee swing and rifle arm IK. The
        // transforms are written only once per drawn frame when animating on twos.
        public void Animate(in Pose p, float dt)
        {
            // After Ragdoll, physics owns the transforms, so no pose is computed.
            if (_ragdoll) return;
            Vector3 vel = p.localVelocity;
            // Only ground-plane speed drives the cycle; vertical motion adds nothing.
            float speed = new Vector2(vel.x, vel.z).magnitude;
            float strideLen = brute ? 2.5f : 1.75f;
            // The phase advances 2π per stride length. Example: a non-brute at 1.75 m/s for dt 0.1
            // adds 0.2π, so a full cycle takes 1 s.
            _phase += speed * dt / strideLen * Mathf.PI * 2f;
            // The stride index steps every π, once per foot. Below 0.6 m/s no footfall is flagged,
            // and a flag stays set until ConsumeFootfall reads it.
            int stride = Mathf.FloorToInt(_phase / Mathf.PI);
            if (stride != _stride)
            {
                _stride = stride;
                if (speed > 0.6f) _footfall = true;
            }
            // Example: a non-brute at 1.8 m/s gives run 0.5, which sets the amplitudes of swing,
            // knee, bob and lean below.
            float run = Mathf.Clamp01(speed / (brute ? 5.5f : 3.6f));
            Vector3 dir = speed > 0.05f ? new Vector3(vel.x, 0f, vel.z) / speed : Vector3.forward;
            // Backward travel is folded onto the forward half so the swing axis keeps its
            // orientation. back then reverses the swing and knee timing. Example: velocity
            // (0,0,-2) gives dir (0,0,1) and back -1.
            if (dir.z < -0.2f) dir = -dir;
            float back = vel.z < -0.2f * speed ? -1f : 1f;
            // A horizontal axis at right angles to travel, so the thighs swing in the direction of
            // motion, including sideways steps.
            Vector3 swingAxis = Vector3.Cross(dir, Vector3.up);
            float swing = Mathf.Lerp(2f, brute ? 50f : 36f, run) * back;
            float knee = Mathf.Lerp(6f, brute ? 90f : 62f, run);
            float ph = _phase;
            float sinL = Mathf.Sin(ph);
            // Offsetting the right leg by π keeps the legs in opposite phase.
            float sinR = Mathf.Sin(ph + Mathf.PI);
            float cosL = Mathf.Cos(ph) * back;
            float cosR = Mathf.Cos(ph + Mathf.PI) * back;
            _qThL = Quaternion.AngleAxis(sinL * swing, swingAxis);
            _qThR = Quaternion.AngleAxis(sinR * swing, swingAxis);
            // The knee bends only while cos is positive, adding to a constant 6 degrees. The foot
            // counter-rotates by 30% of the knee and a quarter of the thigh swing.
            _qShL = Quaternion.Euler(Mathf.Max(0f, cosL) * knee + 6f, 0f, 0f);
            _qShR = Quaternion.Euler(Mathf.Max(0f, cosR) * knee + 6f, 0f, 0f);
            _qFtL = Quaternion.Euler(-Mathf.Max(0f, cosL) * knee * 0.3f - sinL * swing * 0.25f, 0f, 0f);
            _qFtR = Quaternion.Euler(-Mathf.Max(0f, cosR) * knee * 0.3f - sinR * swing * 0.25f, 0f, 0f);
            // |cos| runs from 0 to 1, so the bob ranges from -0.6 to +0.4 times the amplitude
            // times run, and is zero when standing. Example: a non-brute at run 1 peaks at +0.02.
            float bob = (Mathf.Abs(Mathf.Cos(ph)) - 0.6f) * (brute ? 0.08f : 0.05f) * run;
            _hipsPos = new Vector3(0f, _hipsY + bob - (brute ? 0.06f * run : 0f), 0f);
            _qHips = Quaternion.Euler(0f, sinL * 8f * run, sinL * 3.5f * run);

            // Crouch
            _crouchS = Mathf.MoveTowards(_crouchS, brute ? 0f : Mathf.Clamp01(p.crouch), dt * 3.6f);
            float crouch = Ease.InOut(_crouchS);
            if (crouch > 0.001f)
            {
                _qThL = Quaternion.Slerp(_qThL, Quaternion.Euler(-86f, -25f, -5f), crouch);
                _qShL = Quaternion.Slerp(_qShL, Quaternion.Euler(84f, 0f, 0f), crouch);
                _qFtL = Quaternion.Slerp(_qFtL, Quaternion.Euler(2f, 0f, 0f), crouch);
                _qThR = Quaternion.Slerp(_qThR, Quaternion.Euler(8f, -45f, 3f), crouch);
                _qShR = Quaternion.Slerp(_qShR, Quaternion.Euler(85f, 0f, 0f), crouch);
                _qFtR = Quaternion.Slerp(_qFtR, Quaternion.Euler(-43f, 0f, 0f), crouch);
                // A full crouch lowers the hips by 0.43 from standing height.
                _hipsPos.y = Mathf.Lerp(_hipsPos.y, _hipsY - 0.43f, crouch);
                _qHips = Quaternion.Slerp(_qHips, Quaternion.Euler(0f, 20f, 0f), crouch);
            }

            // Torso, head and aim
            _flinch.Step(Vector3.zero, 130f, 9f, dt);
            Vector3 fl = _flinch.value;
            // Brutes keep a constant 10 degree forward hunch and add up to 24 degrees when
            // running; others lean at most 6 degrees.
            float lean = (brute ? 24f : 6f) * run + (brute ? 10f : 0f);
            float pitch = p.aiming ? Mathf.Clamp(p.aimPitch, -35f, 35f) : 0f;
            // The aim blend moves at 5 per second, about 0.2 s, and stays at 0 for brutes.
            _aimS = Mathf.MoveTowards(_aimS, p.aiming && !brute ? 1f : 0f, dt * 5f);
            float aim = Ease.InOut(_aimS);
            // Aiming turns the chest by Blade; the head yaw subtracts the same amount so the gaze
            // stays on target.
            float blade = Blade * aim;
            // Subtracting pitch tilts the chest back to aim upward. The walking yaw sway fades out
            // as aim approaches 1.
            _qChest = Quaternion.Euler(lean - pitch + fl.x + 10f * crouch,
                -sinL * 10f * run * (1f - aim) + fl.y - 20f * crouch + blade, fl.z);
            _qHead = Quaternion.Euler(Mathf.Clamp(-p.headPitch + pitch, -40f, 40f) - lean * 0.7f + fl.x * 0.5f + 6f * aim,
                Mathf.Clamp(p.headYaw - blade, -60f, 60f), -fl.z * 0.5f);

            // Arms
            float armSwing = swing * (brute ? 1.25f : 0.85f);
            // Each arm swings against the leg on its own side, with a small outward roll of 9
            // degrees.
            Quaternion armL = Quaternion.AngleAxis(-sinL * armSwing, swingAxis) * Quaternion.Euler(0f, 0f, -9f);
            Quaternion armR = Quaternion.AngleAxis(-sinR * armSwing, swingAxis) * Quaternion.Euler(0f, 0f, 9f);
            Quaternion elbow = Quaternion.Euler(-(Blade + (brute ? 60f : 40f) * run), 0f, 0f);
            // Brute slam phases over attack 0..1: raise until 0.42 with OutCubic, strike until
            // 0.56 with InCubic, then ease back to the walking arms. Example: t 0.49 gives k =
            // InCubic(0.5) in the strike.
            if (brute && p.attack > 0f)
            {
                // Overhead two-fisted slam: raise, strike, recover
                float t = p.attack;
                Quaternion raiseL = Quaternion.Euler(-165f, 0f, -28f);
                Quaternion raiseR = Quaternion.Euler(-165f, 0f, 28f);
                Quaternion strikeL = Quaternion.Euler(-35f, 0f, -6f);
                Quaternion strikeR = Quaternion.Euler(-35f, 0f, 6f);
                Quaternion elbowRaise = Quaternion.Euler(-55f, 0f, 0f);
                Quaternion elbowStrike = Quaternion.Euler(-8f, 0f, 0f);
                if (t < 0.42f)
                {
                    float k = Ease.OutCubic(t / 0.42f);
                    _qUAL = Quaternion.Slerp(armL, raiseL, k);
                    _qUAR = Quaternion.Slerp(armR, raiseR, k);
                    _qFAL = _qFAR = Quaternion.Slerp(elbow, elbowRaise, k);
                    // Post-multiplying tilts the chest about its own x axis on top of the lean and
                    // aim already set.
                    _qChest *= Quaternion.Euler(-18f * k, 0f, 0f);
                }
                else if (t < 0.56f)
                {
                    float k = Ease.InCubic((t - 0.42f) / 0.14f);
                    _qUAL = Quaternion.Slerp(raiseL, strikeL, k);
                    _qUAR = Quaternion.Slerp(raiseR, strikeR, k);
                    _qFAL = _qFAR = Quaternion.Slerp(elbowRaise, elbowStrike, k);
                    _qChest *= Quaternion.Euler(Mathf.Lerp(-18f, 22f, k), 0f, 0f);
                }
                else
                {
                    float k = Ease.InOut((t - 0.56f) / 0.44f);
                    _qUAL = Quaternion.Slerp(strikeL, armL, k);
                    _qUAR = Quaternion.Slerp(strikeR, armR, k);
                    _qFAL = _qFAR = Quaternion.Slerp(elbowStrike, elbow, k);
                    _qChest *= Quaternion.Euler(Mathf.Lerp(22f, 0f, k), 0f, 0f);
                }
            }
            else
            {
                _qUAL = armL;
                _qUAR = armR;
                _qFAL = elbow;
                _qFAR = elbow;
            }

            // Rifle carriage: blend low and aimed poses, hands follow by IK
            if (!brute && weaponSocket != null)
            {
                // The socket blends from the low carry to the aimed hold; the bob applies only
                // while not aiming.
                Vector3 pos = Vector3.Lerp(LowPos, AimPos, aim);
                Quaternion rot = Quaternion.Slerp(LowRot, AimRot, aim);
                pos.y += (Mathf.Abs(Mathf.Cos(ph)) - 0.6f) * 0.035f * run * (1f - aim);
                float r = Mathf.Clamp01(p.reload);
                float handOff = 0f;
                if (p.reloading)
                {
                    // The rifle tilt ramps in over the first 10% of the reload and out over the
                    // last 14%. The left hand leaves the grip within 7% at each end, so the reload
                    // path covers the middle.
                    float tilt = Ease.InOut(Mathf.Clamp01(r / 0.1f)) * Ease.InOut(Mathf.Clamp01((1f - r) / 0.14f));
                    rot *= Quaternion.Euler(-9f * tilt, 0f, -24f * tilt);
                    handOff = Ease.InOut(Mathf.Clamp01(r / 0.07f)) * Ease.InOut(Mathf.Clamp01((1f - r) / 0.07f));
                }
                // Must be stored before ReloadHand runs, since it builds its path from _socketCur
                // and _qSocket.
                _socketCur = pos;
                _qSocket = rot;
                // Socket and shoulders both live in chest space, so the targets can be fed
                // straight to ArmIK. The side sign mirrors the elbow pole for each arm.
                ArmIK(upperArmR.localPosition, pos + rot * RightGrip, 1f, out _qUAR, out _qFAR);
                Vector3 leftTarget = pos + rot * LeftGrip;
                if (handOff > 0f) leftTarget = Vector3.Lerp(leftTarget, ReloadHand(r), handOff);
                ArmIK(upperArmL.localPosition, leftTarget, -1f, out _qUAL, out _qFAL);
            }

            int frame = SketchGlobals.DrawnFrame;
            // Even when the write is skipped, the fields above are updated, so the next write uses
            // the latest pose. A squared flinch magnitude above 4 forces an immediate write.
            if (!AnimateOnTwos || frame != _lastDrawn || _flinch.value.sqrMagnitude > 4f)
            {
                _lastDrawn = frame;
                ApplyPose();
            }
        }

        /// <summary>
        /// Chest-space socket poses for the aimed and low carry positions that Animate blends
        /// between.
        /// </summary>
        static readonly Vector3 AimPos = new Vector3(0.025f, 0.42f, 0.423f), LowPos = new Vector3(0.05f, 0.2f, 0.3f);
        static readonly Quaternion AimRot = Quaternion.Euler(0f, -18f, 0f), LowRot = Quaternion.Euler(40f, -25f, 10f);
        static readonly Vector3 RightGrip = new Vector3(0.01f, -0.07f, -0.03f);        // right palm on the pistol grip
        static readonly Vector3 LeftGrip = new Vector3(-0.01f, -0.04f, 0.17f);         // left hand on the handguard
        /// <summary>
        /// Eleven time keys match the eleven path points. The path array is reused on each call
        /// instead of being reallocated.
        /// </summary>
        static readonly float[] ReloadKeys = { 0.0f, 0.12f, 0.2f, 0.34f, 0.46f, 0.58f, 0.68f, 0.76f, 0.82f, 0.9f, 1.0f };
        readonly Vector3[] _reloadPath = new Vector3[11];
        [SerializeField] float _armL = 1f;
        Quaternion _qSocket = Quaternion.identity;

        // Left-hand path during a reload: off the handguard, down to the
        // magazine, out to a pouch and back, then a tug at the charging handle.
        Vector3 ReloadHand(float r)
        {
            Vector3 S(Vector3 local) => _socketCur + _qSocket * local;
            Vector3 guard = S(new Vector3(-0.01f, -0.04f, 0.22f));
            Vector3 mag = S(new Vector3(-0.025f, -0.15f, 0.12f));
            Vector3 magOut = mag + new Vector3(-0.03f, -0.12f, -0.02f);
            Vector3 pouch = new Vector3(-0.08f, 0.16f, 0.2f);
            Vector3 handle = S(new Vector3(-0.06f, 0.04f, -0.1f));
            Vector3 handlePulled = handle + _qSocket * new Vector3(0f, 0f, -0.08f);
            var path = _reloadPath;
            path[0] = guard;
            path[1] = mag;
            path[2] = magOut;
            path[3] = pouch;
            path[4] = pouch + new Vector3(0f, -0.02f, 0.01f);
            path[5] = magOut;
            path[6] = mag;
            path[7] = handle;
            path[8] = handlePulled;
            path[9] = handle;
            path[10] = guard;
            for (int i = 1; i < ReloadKeys.Length; i++)
            {
                if (r > ReloadKeys[i]) continue;
                float t = Mathf.InverseLerp(ReloadKeys[i - 1], ReloadKeys[i], r);
                return Vector3.Lerp(path[i - 1], path[i], Ease.InOut(t));
            }
            return guard;
        }

        // Two-bone IK in chest space; the elbow bends out to the side and back.
        void ArmIK(Vector3 shoulder, Vector3 target, float side, out Quaternion ua, out Quaternion fa)
        {
            float upper = 0.3f * _armL;
            float lower = 0.345f * _armL;
            Vector3 toTarget = target - shoulder;
            float dist = Mathf.Clamp(toTarget.magnitude, 0.1f, upper + lower - 0.002f);
            Vector3 dir = toTarget.sqrMagnitude > 1e-06f ? toTarget.normalized : Vector3.down;
            Vector3 pole = new Vector3(side * 0.8f, -1f, -0.35f);
            // The pole is projected off the target direction to get the bend plane, with a
            // straight-down direction used when they are parallel.
            Vector3 bend = pole - dir * Vector3.Dot(pole, dir);
            bend = bend.sqrMagnitude > 1e-06f ? bend.normalized : Vector3.down;
            float cos = Mathf.Clamp((upper * upper + dist * dist - lower * lower) / (2f * upper * dist), -1f, 1f);
            Vector3 upperDir = dir * cos + bend * Mathf.Sqrt(1f - cos * cos);
            Vector3 lowerDir = (shoulder + dir * dist - (shoulder + upperDir * upper)).normalized;
            Vector3 fwd = lowerDir - upperDir * Vector3.Dot(lowerDir, upperDir);
            fwd = fwd.sqrMagnitude > 1e-06f ? fwd.normalized : Vector3.forward;
            // Up set to -upperDir makes the segment's -y, along which its mesh hangs, point down
            // the bone. The forearm then bends about its own x by the angle between the bones,
            // with the same sign as the elbow bend in Animate.
            ua = Quaternion.LookRotation(fwd, -upperDir);
            fa = Quaternion.Euler(-Vector3.Angle(upperDir, lowerDir), 0f, 0f);
        }

        void ApplyPose()
        {
            // The socket is written only while it is still a child of the chest, so a rifle moved
            // elsewhere is left alone.
            if (weaponSocket != null && weaponSocket.parent == chest)
                weaponSocket.SetLocalPositionAndRotation(_socketCur, _qSocket);
            hips.localPosition = _hipsPos;
            hips.localRotation = _qHips;
            chest.localRotation = _qChest;
            head.localRotation = _qHead;
            upperArmL.localRotation = _qUAL;
            upperArmR.localRotation = _qUAR;
            foreArmL.localRotation = _qFAL;
            foreArmR.localRotation = _qFAR;
            thighL.localRotation = _qThL;
            thighR.localRotation = _qThR;
            shinL.localRotation = _qShL;
            shinR.localRotation = _qShR;
            footL.localRotation = _qFtL;
            footR.localRotation = _qFtR;
        }

        /// <summary>
        /// Read-and-clear: several footfalls between calls collapse into one.
        /// </summary>
        public bool ConsumeFootfall()
        {
            bool f = _footfall;
            _footfall = false;
            return f;
        }

        /// <summary>
        /// The hit direction is converted to local space. The forward part pitches the chest, and
        /// the sideways part yaws and rolls it, all scaled by amount. A flash decays at 14 per
        /// second and shows while above 0.5, about 36 ms.
        /// </summary>
        public void Flinch(Vector3 worldDir, float amount, bool flash = true)
        {
            Vector3 local = transform.InverseTransformDirection(worldDir);
            _flinch.Kick(new Vector3(local.z * 320f, local.x * 160f, -local.x * 260f) * amount);
            if (flash) _hitFlash = 1f;
        }

        /// <summary>
        /// Stored only; the value reaches the renderers on the next LateUpdate.
        /// </summary>
        public void SetErase(float v) => _erase = Mathf.Clamp01(v);

        bool _footfall;
        const float Blade = 18f;
        Spring3 _flinch;
        float _hitFlash, _erase, _appliedErase = -1f, _appliedFlash = -1f;
        bool _ragdoll;

        readonly List<Renderer> _renderers = new List<Renderer>();
        readonly List<Rigidbody> _bodies = new List<Rigidbody>();
        /// <summary>
        /// Maps each body to its nearest ancestor body. Ragdoll makes one CharacterJoint per entry.
        /// </summary>
        readonly Dictionary<Rigidbody, Rigidbody> _parentBody = new Dictionary<Rigidbody, Rigidbody>();
        readonly List<Hitbox> _hitboxes = new List<Hitbox>();
        /// <summary>
        /// Starting at -1 means the first Animate always writes the pose.
        /// </summary>
        int _lastDrawn = -1;

        void LateUpdate()
        {
            // Hit flash decays each frame; property blocks are written only when erase or flash changed.
            _hitFlash = Mathf.MoveTowards(_hitFlash, 0f, Time.deltaTime * 14f);
            // While the flash decays, its value changes every frame, so blocks are rewritten each
            // frame until it reaches 0.
            if (Mathf.Abs(_appliedErase - _erase) < 0.0001f && Mathf.Abs(_appliedFlash - _hitFlash) < 0.0001f) return;
            _appliedErase = _erase;
            _appliedFlash = _hitFlash;
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            foreach (var r in _renderers)
            {
                if (r == null) continue;
                // Reading the existing block first keeps any other properties already set on that
                // renderer.
                r.GetPropertyBlock(_mpb);
                _mpb.SetFloat(EraseId, _erase);
                _mpb.SetFloat(HitFlashId, _hitFlash > 0.5f ? 1f : 0f);
                r.SetPropertyBlock(_mpb);
            }
        }

        /// <summary>
        /// Runs once. ApplyPose first puts the transforms at the latest computed pose, even if an
        /// on-twos frame skipped the write. The bodies then move to layer 9, become dynamic and
        /// inherit the given velocity. The impulse is applied last, after the bodies are no longer
        /// kinematic.
        /// </summary>
        public void Ragdoll(Vector3 inheritVelocity, Rigidbody hitBody, Vector3 impulse, Vector3 point)
        {
            if (_ragdoll) return;
            _ragdoll = true;
            ApplyPose();
            foreach (var rb in _bodies)
            {
                rb.gameObject.layer = 9;  // corpse layer
                rb.isKinematic = false;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
                rb.linearDamping = 0.15f;
                rb.angularDamping = 0.8f;
                rb.linearVelocity = inheritVelocity;
            }
            // Limb-to-parent CharacterJoints; the head gets tighter swing limits.
            foreach (var kv in _parentBody)
            {
                var body = kv.Key;
                var joint = body.gameObject.AddComponent<CharacterJoint>();
                joint.connectedBody = kv.Value;
                // Segments extend along local y, so twist about y is limited to ±25 degrees, with
                // swing measured from x.
                joint.axis = Vector3.up;
                joint.swingAxis = Vector3.right;
                joint.lowTwistLimit = new SoftJointLimit { limit = -25f };
                joint.highTwistLimit = new SoftJointLimit { limit = 25f };
                bool headBody = body.transform == head;
                joint.swing1Limit = new SoftJointLimit { limit = headBody ? 35f : 70f };
                joint.swing2Limit = new SoftJointLimit { limit = headBody ? 30f : 45f };
                joint.enableProjection = true;
                joint.enablePreprocessing = false;
            }
            if (hitBody != null) hitBody.AddForceAtPosition(impulse, point, ForceMode.Impulse);
        }

        /// <summary>
        /// Looks only on the collider's own object. Segment colliders share that object with the
        /// segment's Rigidbody, so this finds the body to push in Ragdoll.
        /// </summary>
        public Rigidbody BodyFor(Collider c) => c == null ? null : c.GetComponent<Rigidbody>();
        /// <summary>
        /// A point 0.2 above the hips, or 1 unit above the root if hips is unset.
        /// </summary>
        public Vector3 CenterOfMass => hips != null ? hips.position + Vector3.up * 0.2f : transform.position + Vector3.up;
    }
}
