/*
 * Builds a small turntable scene under a camera, with a posed figure on a pivot, an optional paper
 * backdrop and stand, and a point light. Create parents it to the camera and then calls Build,
 * which sizes everything from the camera's field of view. Show swaps the figure's look, and Hold
 * pins its yaw. Each Update picks a yaw from the hold, a mouse drag on the right of the screen, or
 * an idle sway. It then turns the pivot to face the parent, eases a pop scale and reposes the
 * bones, all on unscaled time so Time.timeScale has no effect.
 */
using Graphite.AI;
using Graphite.Game;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Graphite.UI
{
    /// <summary>
    /// A rotating figure in the corner of the calm screens. A left-drag on the
    /// card turns them; left alone, they turn themselves - slowly, a little
    /// loosely, like someone did it by hand. Mounted on the camera, so it's
    /// free in 3D: still a line drawing, but solid.
    /// </summary>
    public class CharacterShowcase : MonoBehaviour
    {
        Transform _pivot, _figure;
        Mannequin _body;

        /// <summary>
        /// Yaw in degrees, subtracted from the facing angle in Update. _yawVel is degrees per
        /// second, set by dragging and decayed otherwise.
        /// </summary>
        float _yaw, _yawVel;
        bool _dragging;
        /// <summary>
        /// Starting at -10 puts the idle sway's 2.5 s wait already past at time zero, so drifting
        /// begins at once.
        /// </summary>
        float _lastInput = -10f;
        /// <summary>
        /// While non-null, this overrides both drag and drift every frame.
        /// </summary>
        float? _held;
        /// <summary>
        /// Null until the first Show, which is how Show knows not to pop the initial look.
        /// </summary>
        string _shown;
        /// <summary>
        /// Runs from 0 up to 1, and 1 means no pop is in progress.
        /// </summary>
        float _pop = 1f;
        float _scale = 1f;

        public float Yaw => _yaw;
        public Mannequin Body => _body;

        public static CharacterShowcase Create(Camera cam)
        {
            var go = new GameObject("CharacterShowcase");
            go.transform.SetParent(cam.transform, false);
            var s = go.AddComponent<CharacterShowcase>();
            // Build runs after parenting because every position it sets is local to the camera.
            s.Build(cam);
            return s;
        }

        void Build(Camera cam)
        {
            float aspect = Mathf.Max(1.2f, cam.aspect);
            // Half the view height at depth 1.6, where the showcase sits; for a 60° field of view
            // this is tan 30° × 1.6 ≈ 0.92.
            float halfH = 1.6f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);

            // Puts the card right of centre at 46% of the half-width; at aspect 16:9 and halfH
            // 0.92 this gives x ≈ 0.76.
            transform.localPosition = new Vector3(halfH * aspect * 0.46f, 0, 1.6f);

            _pivot = new GameObject("Pivot").transform;
            _pivot.SetParent(transform, false);
            // With halfH 0.92 the scale comes to about 0.63; the stand and the pop animation both
            // reuse it.
            _scale = halfH * 1.44f / 2.1f;                 // feet at the card's floor
            _pivot.localPosition = new Vector3(0, -halfH * 0.84f, 0);

            // Painted world, quietly: a sheet and a disc behind and under the figure.
            Material sheet = null;
            // If no loaded material has this name, neither the backdrop nor the stand is made.
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && m.name == "Level_Paper") { sheet = m; break; }
            if (sheet != null)
            {
                Sheet("Backdrop", PrimitiveType.Cube, transform,
                    new Vector3(0.02f, 0, 0.75f), Quaternion.Euler(0, 0, -1.2f),
                    new Vector3(halfH * aspect * 1.25f, halfH * 2.2f, 0.02f), sheet);
                // Parented to the pivot, so the stand turns with the figure.
                Sheet("Stand", PrimitiveType.Cylinder, _pivot,
                    new Vector3(0, -0.004f, 0), Quaternion.identity,
                    new Vector3(0.62f, 0.004f, 0.62f) * _scale, sheet);
            }

            var lightGo = new GameObject("ShowcaseLight");
            lightGo.transform.SetParent(transform, false);
            lightGo.transform.localPosition = new Vector3(-0.35f, 0.9f, -0.7f);
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 4f;
            light.intensity = 0.9f;
            light.shadows = LightShadows.None;

            _figure = new GameObject("Figure").transform;
            _figure.SetParent(_pivot, false);
            _figure.localScale = Vector3.one * _scale;
            var a = GraphiteAssets.I;
            _body = Mannequin.Build(_figure.gameObject, false, a.enemyInk, a.enemyEyes, a.weaponDark, true);
            // No weapon in shop clothes.
            if (_body.weaponSocket != null) _body.weaponSocket.gameObject.SetActive(false);
            // Collider and rigidbody contacts are turned off so the camera-mounted figure does not
            // touch the world's physics.
            foreach (var c in _figure.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            foreach (var r in _figure.GetComponentsInChildren<Rigidbody>(true)) r.detectCollisions = false;

            _yaw = 25f;
        }

        void Sheet(string name, PrimitiveType shape, Transform parent, Vector3 pos, Quaternion rot,
            Vector3 size, Material mat)
        {
            var go = GameObject.CreatePrimitive(shape);
            // Unity destroys the collider at the end of the frame, so the sheet never takes part
            // in collisions.
            Object.Destroy(go.GetComponent<Collider>());
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.transform.localScale = size;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        public void Show(CharacterLook look)
        {
            string h = look.Encode();
            // An unchanged encoding returns early, with no reapply and no pop.
            if (h == _shown) return;
            bool fresh = _shown == null;
            _shown = h;
            MannequinCosmetics.Apply(_body, look);
            if (!fresh) _pop = 0f;
        }

        /// <summary>
        /// Park the turntable. A hold wins over the figure's own drift and the
        /// drag - just a yaw you chose. Null lets go.
        /// </summary>
        public void Hold(float? yaw)
        {
            _held = yaw;
            // Zeroing the velocity stops leftover spin from carrying on after the hold is
            // released.
            if (yaw.HasValue) { _yaw = yaw.Value; _yawVel = 0; }
        }

        void Update()
        {
            if (_body == null) return;
            float dt = Time.unscaledDeltaTime;
            float t = Time.unscaledTime;
            var mouse = Mouse.current;

            // Dragging starts on the card, not anywhere on the screen.
            var vp = PencilCursor.VirtualScreenPos;
            Vector2 vmouse = vp ?? (mouse == null ? Vector2.zero : mouse.position.ReadValue());
            // Only the right 48% of the screen can start a drag.
            bool over = vmouse.x > Screen.width * 0.52f;
            if (mouse != null && mouse.leftButton.wasPressedThisFrame && over) _dragging = true;
            // Releasing the button, or having no mouse, ends the drag.
            if (mouse == null || !mouse.leftButton.isPressed) _dragging = false;

            if (_held.HasValue) _yaw = _held.Value;
            else if (_dragging)
            {
                float dx = mouse.delta.ReadValue().x;
                // Turns pixel motion into degrees per second at half a degree per pixel, then
                // moves halfway toward it. For example, 10 px in a 60 fps frame targets -300°/s.
                // The 1 ms floor keeps a tiny dt from blowing the value up.
                _yawVel = Mathf.Lerp(_yawVel, -dx * 0.5f / Mathf.Max(dt, 1e-3f), 0.5f);
                _lastInput = t;
            }
            else
            {
                // The decay is frame-rate independent, so after one second about e^-2.5 ≈ 8% of
                // the spin is left.
                _yawVel = Mathf.Lerp(_yawVel, 0, 1f - Mathf.Exp(-2.5f * dt));
                if (t - _lastInput > 2.5f)
                {
                    // The target sways between -8° and 52° and repeats roughly every 21 s.
                    float target = 22f + Mathf.Sin(t * 0.3f) * 30f;
                    _yaw = Mathf.LerpAngle(_yaw, target, 1f - Mathf.Exp(-1.1f * dt));
                }
            }
            // While held, the yaw stays exactly at the held value.
            if (!_held.HasValue) _yaw += _yawVel * dt;

            // Stay square to whatever holds the showcase; flat on the ground plane,
            // and a plain 0 when there is no direction to face.
            var par = transform.parent;
            // Points from the pivot toward the camera, and is flattened on the next line so the
            // figure only turns about the vertical axis.
            var fwd = par != null ? par.position - _pivot.position : -transform.forward;
            fwd.y = 0;
            float root = fwd.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(fwd).eulerAngles.y : 0f;
            _pivot.rotation = Quaternion.Euler(0, root - _yaw, 0);

            // A pop lasts about 0.29 s. Mathf.Lerp clamps k to 0..1, so the figure's scale stays
            // between 0.92 and 1 times _scale.
            _pop = Mathf.MoveTowards(_pop, 1, dt * 3.4f);
            float k = Ease.OutBack(_pop, 1.6f);
            _figure.localScale = Vector3.one * _scale * Mathf.Lerp(0.92f, 1f, k);

            Pose(t);
        }

        void Pose(float t)
        {
            var body = _body;
            // Hands off while ragdolled - the ragdoll owns the pose.
            if (body.IsRagdoll) return;
            // Each channel uses its own unrelated frequency so the idle motion never visibly
            // loops. Breathing repeats about every 3.7 s, and attention ranges over ±1.
            float breathe = Mathf.Sin(t * 1.7f);
            float attention = Mathf.Sin(t * 0.37f) * 0.7f + Mathf.Sin(t * 0.91f) * 0.3f;
            body.hips.localRotation = Quaternion.Euler(0, attention * 3f, Mathf.Sin(t * 0.5f) * 1.2f);
            body.chest.localRotation = Quaternion.Euler(-1.5f + breathe * 1.2f, -attention * 2f, 0);
            body.head.localRotation = Quaternion.Euler(3f + Mathf.Sin(t * 0.53f) * 4f, attention * 16f,
                Mathf.Sin(t * 0.29f) * 3f);
            body.upperArmL.localRotation = Quaternion.Euler(4f + breathe * 1.5f, 0, -8f - breathe * 0.8f);
            body.upperArmR.localRotation = Quaternion.Euler(4f + breathe * 1.5f, 0, 8f + breathe * 0.8f);
            body.foreArmL.localRotation = Quaternion.Euler(-12f, 0, 0);
            body.foreArmR.localRotation = Quaternion.Euler(-12f, 0, 0);
            body.thighL.localRotation = Quaternion.Euler(0, 4f, -2.5f);
            body.thighR.localRotation = Quaternion.Euler(0, -4f, 2.5f);
            body.shinL.localRotation = body.shinR.localRotation = Quaternion.Euler(2f, 0, 0);
            body.footL.localRotation = Quaternion.Euler(-2f, -6f, 2.5f);
            body.footR.localRotation = Quaternion.Euler(-2f, 6f, -2.5f);
        }
    }
}
