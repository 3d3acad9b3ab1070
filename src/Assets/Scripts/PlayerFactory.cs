/*
 * Assembles a complete player in code and returns its root, placed at the given position and
 * turned by yaw only. The root gets a character controller capsule and a motor. A chain of Eye,
 * Pitch and CameraFX transforms leads down to the main camera. A camera controller and a weapon
 * holder are then handed references to those pieces, and health is added last. The order of the
 * AddComponent calls matters because later components read earlier ones.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Graphite.Weapons;

namespace Graphite
{
    // Builds the whole player in code so the hierarchy, tuning and wiring are all in one place.
    public static class PlayerFactory
    {
        public static GameObject Build(Vector3 position, float yaw)
        {
            var root = new GameObject("Player");
            root.layer = 6;
            // Only yaw goes on the root, so the capsule stays upright and pitch lives on a child
            // pivot instead.
            root.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));

            var cc = root.AddComponent<CharacterController>();
            cc.radius = 0.36f;
            cc.height = 1.8f;
            // Centring at half the height puts the capsule's bottom on the root origin: 0.9 - 1.8
            // / 2 = 0.
            cc.center = new Vector3(0f, 0.9f, 0f);
            cc.stepOffset = 0.42f;
            cc.slopeLimit = 50f;
            cc.skinWidth = 0.04f;
            // Zero means even very small per-frame moves are applied rather than skipped.
            cc.minMoveDistance = 0f;

            var motor = root.AddComponent<PlayerMotor>();

            var eye = new GameObject("Eye").transform;
            eye.SetParent(root.transform, false);
            // The motor has to exist before this line because the eye's starting height is read
            // from its standEye field.
            eye.localPosition = new Vector3(0f, motor.standEye, 0f);
            motor.eyeRoot = eye;

            // Eye height, look pitch and camera effects each get their own transform, so they can
            // move independently.
            var pitch = new GameObject("Pitch").transform;
            pitch.SetParent(eye, false);
            var camFX = new GameObject("CameraFX").transform;
            camFX.SetParent(pitch, false);

            var camGO = new GameObject("Main Camera");
            // This tag is what lets Camera.main find this camera.
            camGO.tag = "MainCamera";
            camGO.transform.SetParent(camFX, false);
            var cam = camGO.AddComponent<Camera>();
            cam.nearClipPlane = 0.03f;
            cam.farClipPlane = 700f;
            cam.fieldOfView = 72f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Color.white;
            camGO.AddComponent<AudioListener>();
            var urp = camGO.AddComponent<UniversalAdditionalCameraData>();
            urp.renderPostProcessing = false;
            urp.antialiasing = AntialiasingMode.None;
            urp.renderShadows = true;

            // Awake runs inside AddComponent, before these references are assigned, so they are
            // only in place from Start onward.
            var pcam = root.AddComponent<PlayerCamera>();
            pcam.pitchPivot = pitch;
            pcam.fxPivot = camFX;
            pcam.cam = cam;
            pcam.motor = motor;

            // Weapon layer rides the FX pivot so it shares the recoil.
            var wgo = new GameObject("Viewmodel");
            wgo.transform.SetParent(camGO.transform, false);
            var holder = wgo.AddComponent<WeaponHolder>();
            holder.pcam = pcam;
            holder.motor = motor;
            holder.cam = cam;

            // Added last because its Awake looks up PlayerCamera, PlayerMotor and the child
            // Camera, which must already be attached.
            root.AddComponent<PlayerHealth>();
            return root;
        }
    }
}
