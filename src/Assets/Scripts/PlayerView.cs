using UnityEngine;

namespace Graphite
{
    /// <summary>
    /// Low-poly player body: a figure built from meshes once at start and posed every frame from
    /// the motor (crouch, slide, air, stride) with two-bone leg IK. A shadow-only head and arms
    /// complete its shadow.
    /// </summary>
    [DefaultExecutionOrder(40)]
    public class PlayerBody : MonoBehaviour
    {
        /// <summary>
        /// Each read runs Ensure and returns a new array whose order matches the Jacket, Pants,
        /// Boots and Gear slot indices.
        /// </summary>
        private static GraphiteAssets A => GraphiteAssets.I;
        private static Material[] Mats
        {
            get { PlayerOutfit.Ensure(); return new[] { PlayerOutfit.Torso, PlayerOutfit.Pants, PlayerOutfit.Boots, A.weaponDark }; }
        }

        private PlayerMotor _motor;
        private PlayerHealth _health;
        private PlayerCamera _pcam;

        // Built once under the root; LateUpdate poses them every frame.
        private Transform _root, _pelvis, _torso;
        private Transform[] _thigh = new Transform[2], _shin = new Transform[2], _foot = new Transform[2];
        private Transform _shadowHead, _shadowArmL, _shadowArmR;

        // joint chain straight down: hips → knee → ankle.
        private const float ThighLen = 0.45f, ShinLen = 0.44f, AnkleH = 0.09f, HipHalf = 0.1f, BodyBack = 0.17f;
        /// <summary>
        /// SolveLeg repeats ThighLen and ShinLen, whose sum, 0.89, also sets the 0.886 reach clamp.
        /// HipHalf and BodyBack double as mesh sizes, so changing them also reshapes parts. 0.99 is
        /// the standing hip height.
        /// </summary>
        private float _hipY = 0.99f;
        private float _lean;
        private Renderer[] _renderers;
        private bool _shown = true;

        // Material slots, in the order of Mats.
        private const int Jacket = 0, Pants = 1, Boots = 2, Gear = 3;
        /// <summary>
        /// Each part gets its own mesh built with all four materials; b.Sub picks which slot a
        /// shape uses.
        /// </summary>
        private Transform Part(string name, Transform parent, System.Action<MeshBuilder> draw, bool shadowOnly = false)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            var mb = new MeshBuilder(4);
            draw(mb);
            var go = mb.Build(name + "Mesh", t, Mats);
            go.GetComponent<MeshRenderer>().shadowCastingMode = shadowOnly
                ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : UnityEngine.Rendering.ShadowCastingMode.On;
            go.layer = 6;
            return t;
        }

        private static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

        private void Start()
        {
            _motor = GetComponent<PlayerMotor>();
            _health = GetComponent<PlayerHealth>();
            _pcam = GetComponent<PlayerCamera>();
            Build();
            if (GetComponent<ThirdPersonView>() == null) gameObject.AddComponent<ThirdPersonView>();
        }

        private void Build()
        {
            _root = new GameObject("Body").transform;
            _root.SetParent(transform, false);
            // This is only the standing start; LateUpdate rewrites the position every frame.
            _root.localPosition = new Vector3(0, 0f, -BodyBack);
            _root.gameObject.layer = 6;

            _pelvis = Part("Pelvis", _root, b =>
            {
                b.Sub = Pants;
                b.Box(V(0, -0.05f, 0), V(0.33f, BodyBack, 0.21f), 0.035f); // hips
                b.Sub = Gear;
                b.Box(V(0, 0.02f, 0), V(0.36f, 0.05f, 0.235f), 0.012f);    // belt
                b.Sub = Pants;
                b.Box(V(0, 0.02f, 0.12f), V(0.055f, 0.036f, 0.012f), 0.004f);
                b.Sub = Gear;
                b.Box(V(0.2f, -0.08f, 0.01f), V(0.045f, 0.16f, HipHalf), 0.012f);
                b.Box(V(0.2f, 0.02f, 0.005f), V(0.03f, 0.04f, 0.04f), 0.006f);
                b.Sub = Pants;
                b.Box(V(-0.2f, -0.03f, -0.02f), V(0.05f, 0.11f, 0.11f), 0.02f);
            });

            _torso = Part("Torso", _pelvis, b =>
            {
                b.Sub = Jacket;
                b.Box(V(0, 0.12f, 0), V(0.3f, 0.22f, 0.19f), 0.06f); // vest torso
                b.Sphere(V(0, 0.26f, 0), V(BodyBack, 0.11f, 0.11f), Quaternion.identity, 18, 12);
                b.Sub = Pants;
                b.Box(V(0, 0.235f, 0.11f), V(0.27f, 0.2f, 0.034f), 0.016f);
                b.Box(V(0, 0.235f, -0.11f), V(0.27f, 0.2f, 0.034f), 0.016f);
                b.Box(V(0.16f, BodyBack, 0), V(0.03f, HipHalf, 0.2f), 0.01f);
                b.Box(V(-0.16f, BodyBack, 0), V(0.03f, HipHalf, 0.2f), 0.01f);
                for (int s = -1; s <= 1; s++)
                {
                    b.Sub = Jacket;
                    b.Box(V(s * 0.082f, 0.19f, 0.145f), V(0.068f, 0.11f, 0.04f), 0.01f); // chest pouch
                    b.Sub = Gear;
                    b.Box(V(s * 0.082f, 0.25f, 0.143f), V(0.05f, 0.016f, 0.028f), 0.004f);
                    b.Box(V(s * 0.082f, 0.205f, 0.166f), V(0.05f, 0.006f, 0.004f), 0);
                }
                b.Sub = Gear;
                b.Box(V(0, 0.33f, 0.128f), V(0.2f, 0.012f, 0.006f), 0.003f); // collar edge
            });
            _torso.localPosition = V(0, 0.03f, 0);

            for (int i = 0; i < 2; i++)
            {
                float side = i == 0 ? -1f : 1f;

                // The legs hang from the root, not the pelvis, because the IK places them in world
                // space each frame.
                _thigh[i] = Part(i == 0 ? "ThighL" : "ThighR", _root, b =>
                {
                    b.Sub = Pants;
                    b.Cylinder(V(0, 0, -0.03f), V(0, 0, ThighLen), 0.074f, 0.056f, 14, true); // taper continues into cuff
                    b.Box(V(side * 0.07f, 0, 0.22f), V(0.03f, HipHalf, 0.12f), 0.01f); // thigh pocket
                });

                _shin[i] = Part(i == 0 ? "ShinL" : "ShinR", _root, b =>
                {
                    b.Sub = Pants;
                    b.Cylinder(V(0, 0, -0.02f), V(0, 0, 0.32f), 0.058f, 0.048f, 14, true);
                    b.Sub = Gear;
                    b.Box(V(0, 0.05f, 0.05f), V(0.08f, 0.026f, 0.11f), 0.012f); // knee guard, forward
                    b.Sub = Boots;
                    b.Cylinder(V(0, 0, 0.29f), V(0, 0, ThighLen), 0.054f, 0.056f, 14, true); // pants into boot
                    b.Sub = Gear;
                    b.Cylinder(V(0, 0, 0.29f), V(0, 0, 0.305f), 0.057f, 0.057f, 14, false);
                });

                _foot[i] = Part(i == 0 ? "FootL" : "FootR", _root, b =>
                {
                    b.Sub = Pants; // tapered boot with a thicker toecap — no flat slab spanning the joints
                    Vector3[] boot =
                    {
                        V(-0.045f, -0.075f, -0.07f), V(0.045f, -0.075f, -0.07f), V(0.055f, -0.075f, BodyBack), V(-0.055f, -0.075f, BodyBack),
                        V(-0.044f, 0.02f, -0.065f), V(0.044f, 0.02f, -0.065f), V(0.05f, -0.035f, 0.165f), V(-0.05f, -0.035f, 0.165f),
                    };
                    // Eight corners: the four sole corners first, then the four top corners in the
                    // same order.
                    b.Hexa(boot);
                    b.Sub = Boots;
                    b.Sphere(V(0, -0.052f, 0.165f), V(0.054f, 0.026f, 0.04f), Quaternion.identity, 12, 6); // toecap
                    b.Sub = Pants;
                    b.Cylinder(V(0, -0.02f, -0.02f), V(0, 0.06f, -0.025f), 0.05f, 0.053f, 14, true); // ankle cylinder
                    // sole and tread: gear slot.
                    b.Sub = Gear;
                    b.Box(V(0, -0.086f, 0.05f), V(0.116f, 0.024f, 0.27f), 0.008f); // boot sole
                    b.Box(V(0, -0.086f, -0.06f), V(HipHalf, 0.03f, 0.06f), 0.006f); // heel
                    for (int k = 0; k < 5; k++)
                        b.Box(V(0, 0.022f - k * 0.0115f, -0.01f + k * 0.032f), V(0.052f, 0.006f, 0.007f), Quaternion.Euler(-24, 0, 0), 0);
                });
            }

            // --- shadow-only head and arms on the torso ---
            _shadowHead = Part("ShadowHead", _torso, b =>
            {
                b.Sphere(V(0, 0, 0), 0.11f, 12, 8);
                b.Cylinder(V(0, -0.14f, 0), V(0, -0.05f, 0), 0.055f, 0.05f, 10, true); // neck down to shoulders
            }, shadowOnly: true);
            _shadowHead.localPosition = V(0, 0.62f, 0.02f);

            _shadowArmL = Part("ShadowArmL", _torso, b => b.Cylinder(V(0, 0, 0), V(0, 0, 0.6f), 0.055f, 0.04f, 10, true), shadowOnly: true);
            _shadowArmR = Part("ShadowArmR", _torso, b => b.Cylinder(V(0, 0, 0), V(0, 0, 0.55f), 0.055f, 0.04f, 10, true), shadowOnly: true);
            _shadowArmL.localPosition = V(-0.2f, 0.42f, 0.02f);
            _shadowArmR.localPosition = V(0.2f, 0.42f, 0.02f);
            _shadowArmL.localRotation = Quaternion.Euler(28, 12, 0);
            _shadowArmR.localRotation = Quaternion.Euler(38, -18, 0);

            // every mesh in the rig, re-dressed when the outfit changes
            _renderers = _root.GetComponentsInChildren<Renderer>(true);
            // Collected once after the build, so it includes the shadow-only parts. OnDestroy
            // removes the handler from the static event.
            PlayerOutfit.Changed += Redress;
        }

        private void OnDestroy() => PlayerOutfit.Changed -= Redress;

        private void Redress()
        {
            if (_renderers == null) return;
            var mats = Mats;
            // Every renderer gets the same four-slot array, so submesh indices keep pointing at
            // the same roles.
            foreach (var r in _renderers) if (r != null) r.sharedMaterials = mats; // same 4 slots, new colour
        }

        private float _slideK, _airK; // 0..1, smoothed posture blends
        public bool HiddenByView;

        private void LateUpdate()
        {
            if (_root == null || _motor == null) return;
            var gd = Graphite.Game.GameDirector.I;
            bool show = !HiddenByView && (_health == null || _health.IsAlive) && (gd == null || gd.CurrentPhase != Graphite.Game.GameDirector.Phase.GameOver);
            if (show != _shown)
            {
                _shown = show;
                // Renderers are toggled only when visibility changes, not every frame.
                foreach (var r in _renderers) r.enabled = show;
            }
            if (!show) return;

            // The floor keeps dt positive for the MoveTowards and damping steps below.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            var localVel = transform.InverseTransformDirection(_motor.HorizontalVelocity);
            float speed = new Vector2(localVel.x, localVel.z).magnitude;
            // Below 0.1 m/s the direction falls back to forward, so a near-zero velocity is never
            // normalised.
            var dir = speed > 0.1f ? new Vector3(localVel.x, 0, localVel.z) / speed : Vector3.forward;

            float crouch = _motor.CrouchAmount;
            // The slide blend fills in about 1/6 s and the air blend in 0.2 s.
            _slideK = Mathf.MoveTowards(_slideK, _motor.Sliding ? 1f : 0f, dt * 6f);
            _airK = Mathf.MoveTowards(_airK, _motor.Grounded ? 0f : 1f, dt * 5f);

            float phase = _motor.StepPhase;

            // looking down past 25° sets the hips back
            float pitch = _pcam != null ? _pcam.Pitch : 0f;
            // For example, 25° gives 0, 52.5° gives 0.5, and 80° or more gives 1.
            float crouchPitch = Mathf.Clamp01((pitch - 25f) / 55f);

            // The root sits 0.17 m back when standing and up to 0.17 + 0.14 + 0.06 + 0.18 = 0.55 m
            // back.
            _root.localPosition = new Vector3(0, 0f,
                -(BodyBack + 0.14f * crouch + 0.06f * _slideK + 0.18f * crouchPitch));

            float hipTarget = Mathf.Lerp(0.99f, 0.38f, crouch); // standing 0.99 / crouched 0.38
            hipTarget = Mathf.Lerp(hipTarget, 0.36f, _slideK); // slide: low crouch
            // The bounce is at most 0.03 m, reached from 4 m/s, and it is off while sliding.
            hipTarget -= Mathf.Abs(Mathf.Sin(phase)) * Mathf.Clamp01(speed / 4f) * 0.03f * (1f - _slideK); // bounce at speed
            _hipY = Mathf.Lerp(_hipY, hipTarget, Ease.Damp(14f, dt));

            // forward lean: crouch and sprint add to it, looking down adds a little, sliding leans back
            float pitchNow = _pcam != null ? _pcam.Pitch : 0f;
            // Standing level gives 3°, sprinting level 12°, and a slide with no crouch 3 − 20 =
            // −17°.
            float leanTarget = 3f + crouch * 8f + (_motor.Sprinting ? 9f : 0f) + Mathf.Clamp(pitchNow, -10f, 60f) * 0.1f - _slideK * 20f;
            _lean = Mathf.Lerp(_lean, leanTarget, Ease.Damp(8f, dt));

            // hips carry the figure; the torso tops up the lean and rolls a little with the stride.
            _pelvis.localPosition = new Vector3(0, _hipY, 0.02f * crouch);
            _pelvis.localRotation = Quaternion.Euler(0, Mathf.Sin(phase) * 4f * Mathf.Clamp01(speed / 4f), 0);
            _torso.localRotation = Quaternion.Euler(_lean, 0,
                -Mathf.Sin(phase) * 2f * Mathf.Clamp01(speed / 4f));

            // --- feet: stride along the move direction, lifted while the foot swings forward ---
            float strideLen = Mathf.Clamp(speed * 0.13f, 0f, 0.55f);
            // Stride is 0.13 × speed, capped at 0.55 m from about 4.2 m/s. Lift is 0.035 × speed,
            // capped at 0.16 m from about 4.6 m/s.
            float lift = Mathf.Clamp(speed * 0.035f, 0f, 0.16f);
            for (int i = 0; i < 2; i++)
            {
                float side = i == 0 ? -1f : 1f;
                // The right leg runs half a cycle behind the left.
                float pp = phase + (i == 0 ? 0f : Mathf.PI);
                // At rest the left foot stands 0.14 m forward and the right 0.04 m back. The
                // stagger is gone by 1.5 m/s.
                float work = 1f - Mathf.Clamp01(speed / 1.5f);
                var target = new Vector3(side * (0.13f + crouch * 0.05f), AnkleH,
                    0.16f + crouch * HipHalf + (i == 0 ? 0.14f : -0.04f) * work);
                target += dir * (Mathf.Sin(pp) * strideLen * 0.5f);
                target.y += Mathf.Max(0, Mathf.Cos(pp)) * lift;
                var slid = i == 1 ? new Vector3(0.12f, 0.13f, 0.72f) : new Vector3(-0.14f, AnkleH, 0.18f);
                // The slide pose is blended in first and the air tuck last, so the airborne pose
                // wins over the slide.
                target = Vector3.Lerp(target, slid, _slideK);
                target = Vector3.Lerp(target, new Vector3(side * 0.12f, 0.36f + (i == 0 ? 0.05f : 0f), 0.06f + (i == 0 ? -0.06f : 0.04f)), _airK);

                var hipW = _pelvis.TransformPoint(new Vector3(side * HipHalf, -0.08f, 0));
                var footW = _root.TransformPoint(target);
                var reach = footW - hipW;
                // The limit is kept under the 0.89 leg length so the knee never fully straightens.
                if (reach.magnitude > 0.886f) footW = hipW + reach.normalized * 0.886f;
                // The pole points forward and slightly outward, so the knees bend forward and a
                // little apart.
                var poleW = _root.TransformDirection(new Vector3(side * 0.2f, 0, 1f).normalized);

                var kneeW = SolveLeg(hipW, footW, poleW);
                _thigh[i].position = hipW;
                // The root's forward is the up hint, so thigh and shin keep their roll while they
                // swing.
                _thigh[i].rotation = Quaternion.LookRotation(kneeW - hipW, _root.forward);
                _shin[i].position = kneeW;
                _shin[i].rotation = Quaternion.LookRotation(footW - kneeW, _root.forward);
                _foot[i].position = footW;
                // the swinging foot rolls toward the heel before touching down; in the air the toes point down.
                float roll = (Mathf.Cos(pp) > 0 ? -Mathf.Sin(pp) * 18f : 0) * Mathf.Clamp01(speed / 3f) * (1f - _airK);
                // When moving backward (dir.z < −0.3) the foot keeps facing forward instead of
                // turning round.
                _foot[i].rotation = _root.rotation * Quaternion.LookRotation(dir.z < -0.3f ? Vector3.forward : Vector3.Lerp(Vector3.forward, dir, 0.4f))
                    * Quaternion.Euler(roll - _airK * 25f + _slideK * (i == 1 ? -30f : 0f), 0, 0);
            }
        }

        /// <summary>Two-bone IK: hip -&gt; ankle target, knee bent toward pole.</summary>
        private static Vector3 SolveLeg(Vector3 hip, Vector3 ankle, Vector3 pole)
        {
            // These must match ThighLen and ShinLen.
            float c1 = 0.45f, c2 = 0.44f; // thigh and shin lengths
            var toT = ankle - hip;
            // The minimum avoids a divide by zero, and the maximum keeps cos inside the valid
            // range.
            float d = Mathf.Clamp(toT.magnitude, 0.05f, c1 + c2 - 0.002f);
            var e = toT.normalized;
            // Law of cosines at the hip. For d = 0.6, cos ≈ 0.683, putting the knee 0.307 m along
            // the leg and 0.329 m toward the pole.
            float cos = Mathf.Clamp((c1 * c1 + d * d - c2 * c2) / (2 * c1 * d), -1f, 1f);
            var planeAxis = (pole - Vector3.Dot(pole, e) * e).normalized;
            return hip + e * (c1 * cos) + planeAxis * (c1 * Mathf.Sqrt(1 - cos * cos));
        }

    }

    /// <summary>
    /// First-person camera rig: yaw on body, pitch on head pivot. Look input also
    /// drives the controller's facing so mouse always steers the soldier.
    /// FOV, trauma roll and weapon-kick compose here on top of the values PlayerMotor eases.
    /// </summary>
    [DefaultExecutionOrder(-50)] // read input, THEN drive the head
    public class PlayerCamera : MonoBehaviour
    {
        [Header("Look")]
        public float degreesPerPixel = 0.085f; // degrees per unit of look input
        /// <summary>
        /// The ADS scale is further reduced by the sight's zoom in Update; see the tanHalf step
        /// there.
        /// </summary>
        public float adsSensitivity = 0.72f; // aiming is CALMER: look moves this fraction of normal

        [Header("Field of view")]
        public float baseFov = 72f;
        public float sprintFovBoost = 5f;
        public float slideFovBoost = 9f;

        [Header("Motion")]
        public float bobAmount = 1f;
        [HideInInspector] public float aimFov = 52f; // field of view while aiming

        public float Yaw { get; private set; }
        public float Pitch { get; private set; }
        public Vector2 LookDelta { get; private set; } // this frame's look, for the barrel to wag
        [HideInInspector] public float aimAmount; // 0 hip .. 1 ADS (used by physics aim spread)
        [HideInInspector] public Vector3 actionLook; // cockpit action (reload/clear) wag, stowed while aiming

        private Vector3 _actionLook;

        // recoil: kicks land PENDING and ease into the view a share at a time; after a pause
        // with no fresh recoil most of the climb settles back.
        private Vector2 _recoilPending;
        private Vector2 _recoilAccum; // the visible buildup the recovery undoes
        private const float ViewDampingHz = 32f; // pending kick → view rate
        private const float RecoveryAfter = 0.11f; // gap with no fresh recoil before the view settles
        private const float RecoveryHz = 7f; // settle rate: slow, so the climb reads as held
        private const float RecoveryBack = 0.82f; // share of the climb that comes back
        private const float RecoveryYawBack = 0.6f; // share of the sideways kick that comes back
        private float _lastRecoilTime = -10f;

        private Spring3 _kick;
        private Spring3 _land;
        private Spring1 _fovPunch;
        private float _trauma;
        private float _roll;

        public void AddRecoil(float pitchUp, float yaw, Vector3 kick, float fovPunch = 0f)
        {
            // The kick is queued, not applied. Update moves a damped share of the queue into the
            // view each frame.
            _recoilPending += new Vector2(pitchUp, yaw);
            _kick.Kick(kick);
            _fovPunch.Kick(fovPunch);
            // Every new shot restarts the 0.11 s wait, so settling begins only after the burst
            // ends.
            _lastRecoilTime = Time.time; // the settle waits out the BURST, not each shot
        }

        public bool LookEnabled = true;
        private float _slideRoll;
        private float _fov;

        private void Start()
        {
            Yaw = transform.eulerAngles.y;
            Pitch = 0;
            _fov = baseFov;
            if (motor != null)
            {
                motor.Landed += OnLanded;
                motor.Jumped += () => _land.Kick(new Vector3(-12f, -0.25f, 0)); // stand the camera up
                motor.SlideCancelled += () => _land.Kick(new Vector3(-7f, -0.12f, 0)); // the snap back up
                motor.MantleStarted += h => { _land.Kick(new Vector3(26 + h * 10f, 0.25f, 0)); _kick.Kick(new Vector3(0, 0, 8)); };
                motor.WallJumped += () => _kick.Kick(new Vector3(-14f, 0, motor.WallRunSide * -10f));
            }
        }

        /// <summary>Sets facing and clears any pending recoil.</summary>
        public void SetYawPitch(float yaw, float pitch)
        {
            Yaw = yaw;
            Pitch = pitch;
            // Both queues are cleared, so leftover recoil cannot move or settle the freshly set
            // facing.
            _recoilPending = Vector2.zero;
            _recoilAccum = Vector2.zero;
            Apply();
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // a cinematic owns the transform — reading input here would fight it.
            if (dt <= 0f || InCinematic) return;
            float fovSet = FovSetting > 0f ? FovSetting : baseFov;
            // aiming slows the look by the sight's zoom relative to the hip field of view
            float tanHalf = Mathf.Clamp(Mathf.Tan(aimFov * 0.5f * Mathf.Deg2Rad) / Mathf.Tan(fovSet * 0.5f * Mathf.Deg2Rad), 0.08f, 1f);
            float ads = adsSensitivity * Mathf.Pow(Mathf.Min(1f, tanHalf / 0.8f), 0.85f);
            var look = LookEnabled ? GInput.Look * degreesPerPixel * Mathf.Lerp(1f, ads, aimAmount) : Vector2.zero;
            LookDelta = look;
            // yaw ACCUMULATES (no wrap that could fight transform.rotation)
            Yaw += look.x;
            // Yaw has no wrap and keeps accumulating, while Pitch is clamped below.
            Pitch -= look.y;

            // pulling the mouse down against the climb uses up the part that would settle back
            if (_recoilAccum.x > 0f && look.y < 0f)
                _recoilAccum.x = Mathf.Max(0f, _recoilAccum.x + look.y);
            // The queue drains by a damped share per frame, so one kick spreads over several
            // frames.
            var consume = _recoilPending * Ease.Damp(ViewDampingHz, dt);
            _recoilPending -= consume;
            Pitch -= consume.x;
            Yaw += consume.y;
            _recoilAccum += consume;
            if (Time.time - _lastRecoilTime > RecoveryAfter)
            {
                var settle = _recoilAccum * Ease.Damp(RecoveryHz, dt);
                _recoilAccum -= settle;
                // Only 82% of the pitch climb and 60% of the sideways kick return; the rest stays
                // in the view.
                Pitch += settle.x * RecoveryBack;
                Yaw -= settle.y * RecoveryYawBack;
            }
            Pitch = Mathf.Clamp(Pitch, -87f, 87f);
            Apply();
        }

        /// <summary>One application path, so there can never be two different rotations
        /// fighting for `transform.rotation`.</summary>
        private void Apply()
        {
            // scopeSway is added here and never stored into Yaw or Pitch, so it cannot accumulate.
            transform.rotation = Quaternion.Euler(0, Yaw + scopeSway.y, 0);
            if (pitchPivot != null) pitchPivot.localRotation = Quaternion.Euler(Pitch + scopeSway.x, 0, 0);
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (dt <= 0 || motor == null || InCinematic) return;

            // springs + bob + roll COMPOSE into fxPivot so the head keeps looking exactly where the
            // mouse sends it. Aiming damps the head-bob.
            float motion = Mathf.Lerp(1f, 0.22f, aimAmount);
            float phase = motor.StepPhase;
            float amp = Mathf.Clamp01(motor.MoveAmount) * bobAmount * motion;
            float sprintMul = motor.Sprinting ? 1.7f : 1f;
            var bob = new Vector3(
                Mathf.Sin(phase) * 0.016f,
                -Mathf.Abs(Mathf.Sin(phase)) * 0.034f + 0.017f,
                0f) * amp * sprintMul;

            float swayRoll = Mathf.Sin(phase) * 0.45f * amp * sprintMul;
            float bobYaw = Mathf.Sin(phase * 2f) * 0.35f * amp * sprintMul;

            // lateral movement leans the head into your strafe
            var localVel = transform.InverseTransformDirection(motor.HorizontalVelocity);
            // Strafing at sprintSpeed gives 1.8° of roll. The floor of 1 keeps the divisor
            // positive.
            float strafe = -localVel.x / Mathf.Max(motor.sprintSpeed, 1f) * 1.8f;
            _roll = Mathf.Lerp(_roll, strafe, Ease.Damp(8f, dt));
            // Sliding rolls 7°, and wall-running rolls 13° toward WallRunSide.
            _slideRoll = Mathf.Lerp(_slideRoll, motor.Sliding ? 7f : motor.WallRunSide * 13f, Ease.Damp(motor.WallRunning ? 7f : 9f, dt));

            _kick.Step(Vector3.zero, 160f, 17f, dt);
            _land.Step(Vector3.zero, 90f, 11f, dt);
            _fovPunch.Step(0, 220f, 18f, dt);

            _trauma = Mathf.MoveTowards(_trauma, 0f, dt * 1.5f);
            // Squaring makes small trauma almost still: 0.5 shakes at 0.25. Trauma drains at 1.5
            // per second.
            float shake = _trauma * _trauma;
            float n = Time.time * 26f;
            var shakeOffset = new Vector3(
                (Mathf.PerlinNoise(n, 0.1f) - 0.5f) * 5f,
                (Mathf.PerlinNoise(0.7f, n) - 0.5f) * 5f,
                (Mathf.PerlinNoise(n, 3.3f) - 0.5f) * 6f) * shake;

            _actionLook = Vector3.Lerp(_actionLook, actionLook * (1f - aimAmount), Ease.Damp(9f, dt));
            // Q/E LEAN: a sideways shift composed into fxPivot ONLY (never into the yaw input),
            // so the head still looks exactly where the mouse sends it.
            int dir = LookEnabled && !motor.Sprinting && !motor.Sliding && !motor.Frozen
                ? (GInput.LeanRight ? 1 : 0) - (GInput.LeanLeft ? 1 : 0) : 0;
            // CLEARANCE FIRST: cast from the eye so the drive below already knows how far it may go
            if (dir != 0 || Mathf.Abs(_leanSpring.value) > 0.01f) UpdateLeanLimits();
            // Each side's target is its clearance fraction from UpdateLeanLimits, 0..1. Limits are
            // refreshed only while leaning or while the spring is still out.
            float target = dir > 0 ? _leanLimitR : dir < 0 ? -_leanLimitL : 0f;
            _leanSpring.Step(target, 170f, 24f, dt);
            // A full lean shifts the head 0.36 m sideways and drops it 0.07 m.
            var leanOffset = transform.right * (Lean * LeanDistance) + Vector3.down * (Mathf.Abs(Lean) * 0.07f);
            // The offset is turned into pitchPivot's space before it is added to fxPivot's local
            // position.
            var localLean = pitchPivot != null ? pitchPivot.InverseTransformDirection(leanOffset) : leanOffset;

            if (fxPivot != null)
            {
                fxPivot.localPosition = bob + new Vector3(0f, -_land.value.y, 0f); // dip on land same frame as thud
                var fxRot = _kick.value + shakeOffset + _actionLook // action wag is stowed during the aim actions
                    + new Vector3(bobYaw + _land.value.x, 0f, swayRoll + _roll + _slideRoll - Lean * 13f);
                fxPivot.localRotation = Quaternion.Euler(fxRot);
                fxPivot.localPosition += localLean;
            }

            float targetFov = FovSetting > 0f ? FovSetting : baseFov;
            if (motor.Sprinting) targetFov += sprintFovBoost;
            if (motor.Sliding) targetFov += slideFovBoost;
            // Full aim replaces the sprint and slide boosts with aimFov.
            targetFov = Mathf.Lerp(targetFov, aimFov, aimAmount);
            _fov = Mathf.Lerp(_fov, targetFov, Ease.Damp(11f, dt));
            // The punch is added after smoothing, so it shows at once.
            if (cam != null) cam.fieldOfView = _fov + _fovPunch.value;
        }

        private void UpdateLeanLimits()
        {
            // Without pitchPivot, the cast starts 1.6 m above the body.
            var head = (pitchPivot != null ? pitchPivot.position : transform.position + Vector3.up * 1.6f) + Vector3.down * 0.03f;
            float Limit(Vector3 side)
            {
                if (Physics.SphereCast(head, 0.13f, side, out var hit, LeanDistance, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                    return Mathf.Clamp01((hit.distance - 0.02f) / LeanDistance);
                return 1f;
            }
            _leanLimitR = Limit(transform.right);
            _leanLimitL = Limit(-transform.right);
        }

        private void OnLanded(float speed)
        {
            // A landing at 2 m/s or slower gives k = 0, and 12 m/s or faster gives 1. At 7 m/s the
            // kick is (38, 1.4).
            float k = Mathf.Clamp01((speed - 2f) / 10f);
            _land.Kick(new Vector3(18f + 40f * k, 0.6f + 1.6f * k, 0)); // impact snap (pitch up, tiny yaw)
            // Trauma is added only above 9 m/s. At 10 m/s, k = 0.8 adds 0.2.
            if (speed > 9f) AddTrauma(0.25f * k);
        }

        public void AddTrauma(float amount) => _trauma = Mathf.Clamp01(_trauma + amount);
        public void Punch(Vector3 eulerImpulse) => _kick.Kick(eulerImpulse);

        public Transform pitchPivot;
        public Transform fxPivot;
        public Camera cam;
        public PlayerMotor motor;

        /// <summary>
        /// Static, so the setting applies to every PlayerCamera.
        /// </summary>
        public static float FovSetting = -1f; // set by Settings menu; -1 = use baseFov
        [HideInInspector] public Vector2 scopeSway; // sight sway added to yaw/pitch

        // ---- lean ----
        public const float LeanDistance = 0.36f;
        public const float LeanRoll = 13f;
        private Spring1 _leanSpring;
        private float _leanLimitL = 1f;
        private float _leanLimitR = 1f;
        public float Lean => _leanSpring.value; // -1..1

        // ---- CINEMATIC takeover ----------------------------
        // While someone else drives this body, look input and the camera effects leave the
        // transform alone. EndCinematic() restores the normal first-person control.
        public bool InCinematic { get; private set; }

        public void BeginCinematic()
        {
            if (InCinematic) return;
            InCinematic = true;
            // Pending recoil is dropped so a burst cannot land in the view after the takeover.
            _recoilPending = Vector2.zero;
        }

        public void EndCinematic()
        {
            if (!InCinematic) return;
            InCinematic = false;
            // reset the camera's local pose left over from the cinematic
            if (cam != null) cam.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            // The pose and kick left over from the takeover are cleared before Apply restores the
            // stored yaw and pitch.
            _kick.Reset();
            _actionLook = Vector3.zero;
            Apply();
        }
    }
}
