using Graphite.AI;
using UnityEngine;

namespace Graphite.Game
{
    /// <summary>
    /// A mannequin posed for a takedown: root and yaw placed in the move's frame,
    /// hips, chest and head from euler rotations, and arms and legs solved with
    /// two-bone IK. Lengths scale with the body.
    /// </summary>
    public sealed class TakedownBody
    {
        public readonly Mannequin m;
        public readonly Transform root;
        /// <summary>
        /// s comes from the hips parent's world scale (1 without a parent). Every world-space
        /// length below is multiplied by it.
        /// </summary>
        public readonly float s, armK, chestW, hipsH;
        public float LastMiss; // largest arm reach overshoot since last reset
        public int LastMissSide;

        public readonly Transform[] bones;
        readonly Quaternion[] _start;
        Vector3 _startHips;
        bool _frozen;
        Matrix4x4 _chestM, _headM, _hipsM;
        /// <summary>
        /// World-space bone lengths. For example, a brute at s=1 has an upper arm of 0.30·1.12 =
        /// 0.336.
        /// </summary>
        public float UA => 0.30f * armK * s;
        public float FA => 0.345f * armK * s;
        public float TH => 0.45f * s;
        public float SH => 0.45f * s;
        public float Ankle => 0.07f * s;

        public TakedownBody(Mannequin mannequin)
        {
            m = mannequin; root = m.transform;
            s = m.hips.parent != null ? m.hips.parent.lossyScale.y : 1f;
            armK = m.brute ? 1.12f : 1f;
            chestW = m.brute ? 1.3f : 1f;
            hipsH = MannequinAccess.HipsHeight(m) * s;
            // hips, chest, head, upper arms, forearms, thighs, shins, feet
            bones = new[] { m.hips, m.chest, m.head, m.upperArmL, m.upperArmR,
                m.foreArmL, m.foreArmR, m.thighL, m.thighR, m.shinL, m.shinR, m.footL, m.footR };
            // Indexed in step with bones.
            _start = new Quaternion[bones.Length];
        }

        /// <summary>True once <see cref="Freeze"/> has captured the bones.</summary>
        public bool Frozen => _frozen;

        /// <summary>Latches the chest, head and hips matrices where they stand;
        /// from then on the Chest/Head/Hips helpers read the latched values.</summary>
        public void Freeze()
        {
            _chestM = m.chest.localToWorldMatrix; _headM = m.head.localToWorldMatrix; _hipsM = m.hips.localToWorldMatrix;
            _frozen = true;
        }
        /// <summary>
        /// After Freeze these return the latched matrices even if the bones move. A missing bone
        /// also falls back to the latched field.
        /// </summary>
        Matrix4x4 ChestM => _frozen || m.chest == null ? _chestM : m.chest.localToWorldMatrix;
        Matrix4x4 HeadM => _frozen || m.head == null ? _headM : m.head.localToWorldMatrix;
        Matrix4x4 HipsM => _frozen || m.hips == null ? _hipsM : m.hips.localToWorldMatrix;

        public Quaternion ChestRot => ChestM.rotation;
        public Quaternion HeadRot => HeadM.rotation;
        public Vector3 Chest(Vector3 local) => ChestM.MultiplyPoint3x4(local);
        /// <summary>
        /// x is widened by chestW, so points spread across a broader chest (×1.3 for a brute).
        /// </summary>
        public Vector3 Chest(float x, float y, float z) => ChestM.MultiplyPoint3x4(new Vector3(x * chestW, y, z));
        public Vector3 Head(float x, float y, float z) => HeadM.MultiplyPoint3x4(new Vector3(x, y, z));
        public Vector3 Hips(float x, float y, float z) => HipsM.MultiplyPoint3x4(new Vector3(x, y, z));
        /// <summary>
        /// Rotates by the matrix, then restores the input length so scale in the matrix does not
        /// change the magnitude.
        /// </summary>
        public Vector3 ChestDir(Vector3 d) => ChestM.MultiplyVector(d).normalized * d.magnitude;
        public Vector3 HeadDir(Vector3 d) => HeadM.MultiplyVector(d).normalized * d.magnitude;
        public Vector3 HipsDir(Vector3 d) => HipsM.MultiplyVector(d).normalized * d.magnitude;
        /// <summary>
        /// Local forearm units: TransformPoint already applies the scale, so only armK is used
        /// here, not s.
        /// </summary>
        public Vector3 Hand(int side) => (side < 0 ? m.foreArmL : m.foreArmR).TransformPoint(new Vector3(0f, -0.345f * armK, 0.005f));
        public Vector3 ForeArm(int side, float u, float lift = 0f) => (side < 0 ? m.foreArmL : m.foreArmR).TransformPoint(new Vector3(0f, -0.345f * armK * u, lift));

        /// <summary>Records the bones' local rotations and the hips position
        /// before the take.</summary>
        public void CaptureStart()
        {
            // Must run before any pose is applied, since BlendFromStart blends toward these
            // values.
            for (int i = 0; i < bones.Length; i++) _start[i] = bones[i].localRotation;
            _startHips = m.hips.localPosition;
        }

        /// <summary>Blends the bones back toward their captured rotations at
        /// weight <paramref name="w"/>: arms (upper arms and forearms) when
        /// <paramref name="arms"/>, everything else and the hips position when
        /// <paramref name="core"/>.</summary>
        public void BlendFromStart(float w, bool core, bool arms)
        {
            if (w <= 0f) return;
            if (core) m.hips.localPosition = Vector3.Lerp(m.hips.localPosition, _startHips, w);
            // Indices 3–6 are the upper arms and forearms in the order of bones. Reordering that
            // array changes which bones count as arms.
            for (int i = 0; i < bones.Length; i++)
                if (i >= 3 && i <= 6 ? arms : core)
                    bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, _start[i], w);
        }

        /// <summary>Applies root, hips, chest, head and both legs from one pose,
        /// with feet placed relative to the ground height.</summary>
        public void ApplyCore(in BodyPose p, Vector3 origin, Quaternion frame, float groundY)
        {
            var yw = frame * Quaternion.Euler(0f, p.yaw, 0f);
            // Horizontal placement follows the frame-rotated root. Height is fixed to origin plus
            // ground plus the key's y, so a tilted frame never shifts height.
            var wr = origin + frame * p.root; wr.y = origin.y + groundY + p.root.y;
            root.SetPositionAndRotation(wr, yw);
            var pel = wr + yw * (new Vector3(0f, hipsH, 0f) + p.hips * s);
            m.hips.SetPositionAndRotation(pel, yw * Quaternion.Euler(p.hipRot));
            m.chest.localRotation = Quaternion.Euler(p.chest);
            m.head.localRotation = Quaternion.Euler(p.head);
            var aL = origin + frame * p.footL; var aR = origin + frame * p.footR;
            // The ankle sits Ankle above the ground, so a key with y=0 stands the foot on the
            // ground.
            aL.y = origin.y + groundY + p.footL.y + Ankle; aR.y = origin.y + groundY + p.footR.y + Ankle;
            Leg(-1, aL, yw * p.kneeL, frame * Quaternion.Euler(p.footRotL));
            Leg(1, aR, yw * p.kneeR, frame * Quaternion.Euler(p.footRotR));
        }

        // ---------- IK ----------

        /// <summary>Two-bone solve from the bone's current position; miss = reach overshoot.</summary>
        static Vector3 Joint(Vector3 a0, Vector3 target, float a, float b, Vector3 pole, out float miss, out Vector3 end)
        {
            var d = target - a0; var raw = d.magnitude;
            var dir = raw > 1e-5f ? d / raw : Vector3.down;
            // Reach is kept just short of straight and just past fully folded. With a=b=0.45 and
            // no scale, C stays within [0.02, 0.8995].
            float C = Mathf.Clamp(raw, Mathf.Abs(a - b) + 0.02f, a + b - 5e-4f);
            // Measured on the unclamped distance, so it reports how far the target lies beyond
            // full reach.
            miss = Mathf.Max(0f, raw - (a + b));
            // The pole is projected across the reach direction. If it lies along that direction,
            // any perpendicular is used instead.
            var q = pole - dir * Vector3.Dot(pole, dir);
            if (q.sqrMagnitude < 1e-8f) q = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.right);
            q.Normalize();
            // Law of cosines for the angle at a0. For a=b=C=0.45, cos=0.5, a 60° bend.
            float cos = Mathf.Clamp((a * a + C * C - b * b) / (2f * a * C), -1f, 1f);
            var j = a0 + (dir * cos + q * Mathf.Sqrt(1f - cos * cos)) * a;
            // The chain's tip. It falls short of the target when the clamp applied.
            end = a0 + dir * C;
            return j;
        }

        /// <summary>Component of <paramref name="v"/> across <paramref name="axis"/>, else <paramref name="fallback"/> across it.</summary>
        static Vector3 Perp(Vector3 v, Vector3 axis, Vector3 fallback)
        {
            var u = v - axis * Vector3.Dot(v, axis);
            if (u.sqrMagnitude < 1e-6f) { u = fallback - axis * Vector3.Dot(fallback, axis); }
            if (u.sqrMagnitude < 1e-6f) u = Vector3.Cross(axis, Vector3.right);
            return u.normalized;
        }

        public void Leg(int side, Vector3 ankle, Vector3 kneeDir, Quaternion footRot)
        {
            var th = side < 0 ? m.thighL : m.thighR; var sh = side < 0 ? m.shinL : m.shinR; var ft = side < 0 ? m.footL : m.footR;
            var hip = th.position;
            var knee = Joint(hip, ankle, TH, SH, kneeDir, out _, out var end);
            var thighDir = (knee - hip).normalized;
            var shinDir = (end - knee).normalized;
            // orient thigh and shin in the plane of the bend, facing the knee direction
            var thighZ = Perp(-shinDir, thighDir, kneeDir);
            // Near straight (under 3°) the bend plane is ill-defined, so thighZ is turned to face
            // the knee direction.
            if (Vector3.Dot(thighZ, kneeDir) < 0f && Vector3.Angle(thighDir, shinDir) < 3f) thighZ = -thighZ;
            // Each bone's local -y runs down the limb, and z faces the bend side.
            th.rotation = Quaternion.LookRotation(thighZ, -thighDir);
            sh.rotation = Quaternion.LookRotation(Perp(thighZ, shinDir, kneeDir), -shinDir);
            ft.rotation = footRot;
        }

        /// <summary>Two-bone arm toward a hand target with a wrist orientation; miss = reach overshoot.</summary>
        public float Arm(int side, Vector3 hand, Vector3 pole, Vector3 thumb)
        {
            var ua = side < 0 ? m.upperArmL : m.upperArmR; var fa = side < 0 ? m.foreArmL : m.foreArmR;
            var shoulder = ua.position;
            var elbow = Joint(shoulder, hand, UA, FA, pole, out var miss, out var end);
            var upper = (elbow - shoulder).normalized;
            var lower = (end - elbow).normalized;
            // When the arm is straight, the bend side falls back to the direction away from the
            // pole.
            var z = Perp(lower, upper, -pole);
            ua.rotation = Quaternion.LookRotation(z, -upper);
            // Forearm twist comes from the thumb direction projected across the forearm.
            fa.rotation = Quaternion.LookRotation(Perp(thumb, lower, z), -lower);
            // Keeps the worst overshoot. Nothing here lowers LastMiss, so it stays raised until
            // set from outside.
            if (miss > LastMiss) { LastMiss = miss; LastMissSide = side; }
            return miss;
        }

        /// <summary>A chest-local direction in world space, normalized.</summary>
        public Vector3 ChestVec(float x, float y, float z) => ChestM.MultiplyVector(new Vector3(x, y, z)).normalized;

        /// <summary>Shows or hides every renderer under the mannequin.</summary>
        public void SetVisible(bool on)
        {
            // true includes inactive children.
            foreach (var r in m.GetComponentsInChildren<Renderer>(true)) r.enabled = on;
        }
    }
}
