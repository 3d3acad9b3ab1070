using Graphite.Weapons;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Graphite.UI
{
    /// <summary>
    /// The weapon customizer's viewport: a turntable with the real gun, slow idle sway that
    /// drag takes over, an ease-out-back pop-in whenever the gun changes, and auto-fit so it
    /// sits in frame whatever attachments are on it.
    ///
    /// Lives under the menu camera, placed in the right half of the view, with an optional
    /// paper backdrop and its own key light.
    /// </summary>
    public class WeaponShowcase : MonoBehaviour
    {
        Transform _pivot;               // spins + pops + idles
        Transform _model;               // the gun, scaled/centered to fit
        /// <summary>
        /// Starts at the idle arc's centre.
        /// </summary>
        float _yaw = 100f;
        float _yawVel;                  // flick, see Update
        float _pitch;
        /// <summary>
        /// Far enough in the past that the idle drift starts immediately.
        /// </summary>
        float _lastInput = -10f;
        float _pop;                     // 0..1 pop-in progress
        bool _dragging;

        public static WeaponShowcase Create(Camera cam)
        {
            var go = new GameObject("WeaponShowcase");
            // Not keeping world position, so Build's local placement is relative to the camera.
            go.transform.SetParent(cam.transform, false);
            var ws = go.AddComponent<WeaponShowcase>();
            ws.Build(cam);
            return ws;
        }

        void Build(Camera cam)
        {
            // sit in the right half of the screen, past the menu / poster
            float aspect = Mathf.Max(1.2f, cam.aspect);
            // halfH is half the view height at this distance. At 60° FOV and 16:9 aspect, halfH ≈
            // 0.808 and x ≈ 0.761. The aspect floor of 1.2 still pushes narrow views right.
            float dist = 1.4f;
            float halfH = dist * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            transform.localPosition = new Vector3(halfH * aspect * 0.53f, halfH * 0.08f, dist);

            _pivot = new GameObject("Pivot").transform;
            _pivot.SetParent(transform, false);

            // a sheet of the level's paper material as a backdrop, if it's loaded
            Material paper = null;
            // Only a material that is already loaded is found; otherwise the backdrop is skipped.
            foreach (var mat in Resources.FindObjectsOfTypeAll<Material>())
                if (mat != null && mat.name == "Level_Paper") { paper = mat; break; }
            if (paper != null)
            {
                var sheet = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // A display sheet needs no collider. Destroy takes effect at the end of the frame.
                Destroy(sheet.GetComponent<Collider>());
                sheet.name = "Backdrop";
                sheet.transform.SetParent(transform, false);
                sheet.transform.localPosition = new Vector3(0.05f, -0.02f, 0.9f);
                sheet.transform.localRotation = Quaternion.Euler(0f, 0f, -1.5f);
                sheet.transform.localScale = new Vector3(halfH * aspect * 1.4f, halfH * 1.7f, 0.02f);
                var mr = sheet.GetComponent<MeshRenderer>();
                mr.sharedMaterial = paper;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            // a key light over the gun
            var lightGo = new GameObject("ShowcaseLight");
            lightGo.transform.SetParent(transform, false);
            lightGo.transform.localPosition = new Vector3(-0.6f, 0.7f, -0.5f);
            // Points the light back at the showcase origin.
            lightGo.transform.localRotation = Quaternion.LookRotation(-lightGo.transform.localPosition);
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Spot;
            light.spotAngle = 70f;
            light.range = 3.5f;
            light.intensity = 1.6f;
            light.shadows = LightShadows.None;
        }

        /// <summary>Swap in a freshly built gun. Called when the weapon or its parts change,
        /// never per frame.</summary>
        public void Show(WeaponDef def, System.Collections.Generic.IDictionary<AttachmentSlot, string> attachments)
        {
            // Destruction is deferred, but Fit only measures the new parts, so the old model
            // doesn't skew the fit.
            if (_model != null) Destroy(_model.gameObject);
            _model = new GameObject("Model").transform;
            _model.SetParent(_pivot, false);

            WeaponParts p = WeaponModels.Build(def, attachments, _model);
            if (p.shellInHand != null) p.shellInHand.SetActive(false);   // it's a customizer

            // auto-fit: sidearms get a shorter frame than long guns
            Fit(p.renderers, def.sidearm ? 0.62f : 1.22f);
        }

        /// <summary>Show the knife at the same centered frame, spinning like anything else.</summary>
        public void ShowKnife(KnifeDef def)
        {
            if (_model != null) Destroy(_model.gameObject);
            _model = new GameObject("Model").transform;
            _model.SetParent(_pivot, false);
            Transform k = KnifeModels.Build(def, _model);
            // Inactive children are gathered but Fit skips them.
            Fit(k.GetComponentsInChildren<Renderer>(true), 0.9f);
        }

        /// <summary>
        /// Measured in the fresh model's local space and fitted by length along z. A 0.8 long gun
        /// scales by 1.22/0.8 ≈ 1.53. No usable meshes gives length 0.2, a scale clamped to 4 and
        /// no offset.
        /// </summary>
        void Fit(System.Collections.Generic.IEnumerable<Renderer> renderers, float frameLength)
        {
            // gather the mesh bounds' corners in the model's own space
            Bounds b = default;
            bool first = false;
            foreach (var r in renderers)
            {
                if (r == null || !r.gameObject.activeInHierarchy) continue;
                var mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                Bounds local = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Goes through world space so nested part transforms are respected.
                    Vector3 w = _model.InverseTransformPoint(r.transform.TransformPoint(c));
                    if (!first) { b = new Bounds(w, Vector3.zero); first = true; }
                    else b.Encapsulate(w);
                }
            }
            float len = Mathf.Max(0.2f, b.size.z);
            float scale = Mathf.Clamp(frameLength / len, 0.6f, 4f);
            _model.localScale = Vector3.one * scale;
            // Puts the bounds' centre on the pivot so the spin turns about the middle.
            _model.localPosition = -b.center * scale;

            _pop = 0;                                     // re-pop on change
        }

        void Update()
        {
            if (_model == null) return;
            // Unscaled time keeps the turntable moving while the game's time scale is zero.
            float dt = Time.unscaledDeltaTime;
            Mouse mouse = Mouse.current;
            // prefer the virtual cursor's position when there is one
            Vector2 mouseScreen = PencilCursor.VirtualScreenPos ?? (mouse == null ? Vector2.zero : mouse.position.ReadValue());
            // The right 48% of the screen counts as the gun, matching where Build places it.
            bool overGun = mouseScreen.x > Screen.width * 0.52f;

            if (mouse != null && mouse.leftButton.wasPressedThisFrame && overGun) _dragging = true;
            // Releasing anywhere ends the drag, even off the gun.
            if (mouse == null || !mouse.leftButton.isPressed) _dragging = false;

            if (_dragging)
            {
                float dx = mouse.delta.ReadValue().x;
                // Turns per-frame delta into degrees per second, half-smoothed. 10 px at 1/60 s
                // targets -270°/s; the dt floor stops zero-length frames from spiking.
                _yawVel = Mathf.Lerp(_yawVel, -dx * 0.45f / Mathf.Max(dt, 0.001f), 0.5f);
                _pitch = Mathf.Clamp(_pitch + mouse.delta.ReadValue().y * 0.2f, -25f, 25f);
                _lastInput = Time.unscaledTime;
            }
            else
            {
                // flick and go: a fast swipe buys real spin that bleeds off quickly; the slow
                // idle drift only starts well after the hands leave the gun.
                _yawVel = Mathf.Lerp(_yawVel, 0, 1f - Mathf.Exp(-2.5f * dt));
                if (Time.unscaledTime - _lastInput > 2.5f)
                {
                    // sweep a slow arc back and forth around 100 degrees
                    float target = 100f + Mathf.Sin(Time.unscaledTime * 0.35f) * 32f;
                    // _yaw grows without bound while spinning; LerpAngle still takes the short way
                    // to the target.
                    _yaw = Mathf.LerpAngle(_yaw, target, 1f - Mathf.Exp(-1.2f * dt));
                    _pitch = Mathf.Lerp(_pitch, -6f + Mathf.Sin(Time.unscaledTime * 0.5f) * 3f, 1f - Mathf.Exp(-1.5f * dt));
                }
            }
            _yaw += _yawVel * dt;
            // The pop runs from 0 to 1 in about 0.31 s.
            _pop = Mathf.MoveTowards(_pop, 1f, dt * 3.2f);
            float pop = Ease.OutBack(_pop, 1.4f);
            _pivot.localRotation = Quaternion.Euler(_pitch, _yaw, Mathf.Sin(Time.unscaledTime * 0.7f) * 1.5f);
            _pivot.localScale = Vector3.one * Mathf.Lerp(0.85f, 1f, pop);
            // The gun starts 5 cm low and small (0.85) and settles as the pop finishes.
            _pivot.localPosition = new Vector3(0, Mathf.Sin(Time.unscaledTime * 1.1f) * 0.008f + (1f - pop) * -0.05f, 0);
        }
    }
}
