using UnityEngine;
using Graphite.Weapons;

namespace Graphite
{
    /// <summary>
    /// Hold the orbit key and the camera backs up off your shoulder to look at your own body,
    /// dressed in the character look you picked. It takes the player's camera as a cinematic,
    /// orbits it about the player and shows a mannequin copy of the player in place of the
    /// first-person body. Release the key and it hands back.
    /// </summary>
    [DefaultExecutionOrder(60)]
    public class ThirdPersonView : MonoBehaviour
    {
        PlayerMotor _motor;
        PlayerCamera _pcam;
        PlayerHealth _health;
        PlayerBody _body;
        Weapons.WeaponHolder _holder;

        GameObject _avatarGo;
        AI.Mannequin _avatar;

        bool _active;
        bool _ownsCinematic;
        float _yaw, _pitch;
        float _dist;
        float _blend;
        Vector3 _fromPos;
        Quaternion _fromRot;
        float _fromFov;

        const float Distance = 2.9f;
        const float Height = 1.5f;

        public bool Active { get { return _active; } }

        void Start()
        {
            _motor = GetComponent<PlayerMotor>();
            _pcam = GetComponent<PlayerCamera>();
            _health = GetComponent<PlayerHealth>();
            _body = GetComponent<PlayerBody>();
            _holder = GetComponentInChildren<WeaponHolder>(true);
            // The event is static, so the handler must come off in OnDestroy or it would outlive
            // this component.
            Game.CharacterLook.Changed += Redress;
        }

        void OnDestroy()
        {
            Game.CharacterLook.Changed -= Redress;
        }

        /// <summary>
        /// Built lazily on the first orbit and kept for reuse, hidden between orbits.
        /// </summary>
        void BuildAvatar()
        {
            if (_avatarGo != null) return;
            GraphiteAssets a = GraphiteAssets.I;
            _avatarGo = new GameObject("Me (third person)");
            _avatar = AI.Mannequin.Build(_avatarGo, false, a.enemyInk, a.enemyEyes, a.weaponDark, true);
            _avatar.CollectParts();
            // This copy is only for looking at: nothing on it may be hit or collide.
            foreach (Collider c in _avatarGo.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            foreach (AI.Hitbox b in _avatarGo.GetComponentsInChildren<AI.Hitbox>(true)) b.enabled = false;
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            Layers.SetLayerRecursive(_avatarGo, 2);
            Redress();
            _avatarGo.SetActive(false);
        }

        void Redress()
        {
            if (_avatar != null) AI.MannequinCosmetics.Apply(_avatar, Game.CharacterLook.Current);
        }

        bool CanOrbit()
        {
            Game.GameDirector d = Game.GameDirector.I;
            if (d == null || _pcam == null || _motor == null) return false;
            if (d.Paused || d.CurrentPhase == Game.GameDirector.Phase.Menu) return false;
            if (_health != null && !_health.IsAlive) return false;
            // Another cinematic already has the camera; orbiting out of it would end the
            // wrong one.
            if (_pcam.InCinematic && !_ownsCinematic) return false;
            // Begin hides the weapon itself, so this check only applies when something else hid
            // it.
            if (_holder != null && _holder.Hidden && !_ownsCinematic) return false;
            return true;
        }

        void Update()
        {
            // Checked every frame, so pausing, dying or another cinematic ends an orbit while the
            // key is still held.
            bool want = GInput.OrbitHeld && CanOrbit();
            if (want && !_active) Begin();
            else if (!want && _active) End();
        }

        void Begin()
        {
            BuildAvatar();
            _active = true;
            // Set before the camera and weapon are taken, so CanOrbit's ownership checks pass on
            // later frames.
            _ownsCinematic = true;

            Transform camT = _pcam.cam.transform;
            // The first-person pose is saved so that LateUpdate can blend out of it.
            _fromPos = camT.position;
            _fromRot = camT.rotation;
            _fromFov = _pcam.cam.fieldOfView;

            _yaw = _pcam.Yaw;
            _pitch = 12f;
            // Starts close and grows toward Distance, so the camera eases out from the head.
            _dist = 0.2f;
            _blend = 0f;

            // The held weapon is hidden while the camera is away from the shoulder.
            _pcam.BeginCinematic();
            if (_holder != null) _holder.Hidden = true;

            // The first-person body is hidden and this copy shown, so there are never two
            // figures standing in the world.
            if (_body != null) _body.HiddenByView = true;
            _avatarGo.SetActive(true);
            PlaceAvatar(0f);

            GameAudio.Play2D("page", 0.18f, 0.05f, 1.4f);
        }

        void End()
        {
            _active = false;
            _ownsCinematic = false;
            // Hands back at once, with no reverse blend.
            _pcam.EndCinematic();
            if (_holder != null) _holder.Hidden = false;
            if (_body != null) _body.HiddenByView = false;
            if (_avatarGo != null) _avatarGo.SetActive(false);
        }

        void OnDisable()
        {
            // Disabling the component mid-orbit would otherwise leave the camera, weapon and body
            // held.
            if (_active) End();
        }

        void PlaceAvatar(float dt)
        {
            Transform t = _avatarGo.transform;
            float crouch = _motor.CrouchAmount;
            // A full crouch drops the copy by 4 cm.
            t.SetPositionAndRotation(transform.position + Vector3.down * 0.04f * crouch,
                                     Quaternion.Euler(0f, _pcam.Yaw, 0f));

            AI.Mannequin.Pose pose = new AI.Mannequin.Pose
            {
                localVelocity = Quaternion.Inverse(t.rotation) * _motor.HorizontalVelocity,
                // Sprinting drops the weapon the same way it does in first person.
                aiming = !_motor.Sprinting,
                aimPitch = -_pcam.Pitch,
                headPitch = -_pcam.Pitch,
                headYaw = 0f,
                crouch = Mathf.Max(crouch, _motor.Sliding ? 1f : 0f)
            };
            // Begin passes 0, so dt is floored to keep Animate from ever getting a zero step.
            _avatar.Animate(in pose, Mathf.Max(dt, 0.0001f));
            _avatar.ConsumeFootfall();
        }

        void LateUpdate()
        {
            if (!_active) return;
            float dt = Time.deltaTime;

            Vector2 d = GInput.Look * _pcam.degreesPerPixel;
            _yaw += d.x;
            _pitch = Mathf.Clamp(_pitch - d.y, -25f, 70f);
            // Goes from 0 to 1 in 0.28 s.
            _blend = Mathf.MoveTowards(_blend, 1f, dt / 0.28f);
            _dist = Mathf.Lerp(_dist, Distance, Ease.Damp(9f, dt));

            // The pivot is 1.5 m up when standing and 0.95 m at a full crouch.
            Vector3 pivot = transform.position + Vector3.up * Mathf.Lerp(Height, 0.95f, _motor.CrouchAmount);
            Quaternion rot = Quaternion.Euler(_pitch, _yaw, 0f);
            Vector3 back = rot * -Vector3.forward;

            // Pulled in rather than through a wall. A swept sphere rather than a ray, so a fence
            // or a doorframe between body and camera pulls the camera in the way a wall does.
            float dist = _dist;
            if (Physics.SphereCast(pivot, 0.22f, back, out RaycastHit hit, dist, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                dist = Mathf.Max(0.4f, hit.distance - 0.05f);

            Vector3 target = pivot + back * dist;
            float t = Ease.OutCubic(_blend);
            Camera cam = _pcam.cam;
            cam.transform.SetPositionAndRotation(Vector3.Lerp(_fromPos, target, t), Quaternion.Slerp(_fromRot, rot, t));
            cam.fieldOfView = Mathf.Lerp(_fromFov, 68f, t);

            // Last, so the figure follows this frame's view.
            PlaceAvatar(dt);
        }
    }
}
