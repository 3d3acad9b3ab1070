/*
 * Creates a muzzle flash under a muzzle transform, and Fire replays it on every shot. Build makes
 * five star variants, each as a matching ink and paper mesh pair. It then sets up two child
 * renderers and a point light and leaves everything hidden. Fire turns the light on at a
 * brightness set by the weapon scale. For visible shots it also shows a random variant with a
 * random roll and size for 0.05 s. Update switches the star off when that time is up and fades the
 * light to zero. Hide switches both off at once.
 */
using Graphite.Weapons;
using UnityEngine;

namespace Graphite.FX
{
    // Muzzle flash: an ink star outline over a paper star fill, rotation/scale randomised per shot,
    // plus a per-weapon-scaled point light that fades out fast. Fire(false) lights without the star.
    public class MuzzleFlash : MonoBehaviour
    {
        private Mesh[] _ink;
        private Mesh[] _paper;
        private MeshFilter _inkFilter;
        private MeshFilter _paperFilter;
        private MeshRenderer _inkRenderer;
        private MeshRenderer _paperRenderer;
        private Light _light;
        private float _hideAt;
        private float _scale;

        public static MuzzleFlash Create(Transform muzzle, float scale)
        {
            var go = new GameObject("MuzzleFlash");
            go.transform.SetParent(muzzle, false);
            var mf = go.AddComponent<MuzzleFlash>();
            mf.Build(scale);
            return mf;
        }

        private void Build(float scale)
        {
            _scale = scale;
            const int variants = 5;
            _ink = new Mesh[variants];
            _paper = new Mesh[variants];
            // One random seed per flash gives each weapon its own star set. Each variant is offset
            // by 31 and uses the same seed and size for ink and paper, so the outline and fill of
            // variant i come from one star.
            var seed = Random.Range(0, 100000);
            for (var i = 0; i < variants; i++)
            {
                _ink[i] = WeaponModels.StarMesh(seed + i * 31, 0.13f * scale, true);
                _paper[i] = WeaponModels.StarMesh(seed + i * 31, 0.13f * scale, false);
            }
            var a = GraphiteAssets.I;
            var inkGo = new GameObject("Ink");
            inkGo.transform.SetParent(transform, false);
            _inkFilter = inkGo.AddComponent<MeshFilter>();
            _inkRenderer = inkGo.AddComponent<MeshRenderer>();
            _inkRenderer.sharedMaterial = a.flashInk;
            _inkRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var paperGo = new GameObject("Paper");
            paperGo.transform.SetParent(transform, false);
            // The fill is pushed 0.004 back along local Z so it doesn't share a plane with the
            // outline.
            paperGo.transform.localPosition = new Vector3(0, 0, -0.004f);
            _paperFilter = paperGo.AddComponent<MeshFilter>();
            _paperRenderer = paperGo.AddComponent<MeshRenderer>();
            _paperRenderer.sharedMaterial = a.flashPaper;
            _paperRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var lightGo = new GameObject("FlashLight");
            lightGo.transform.SetParent(transform, false);
            lightGo.transform.localPosition = new Vector3(0, 0.05f, 0.1f);
            _light = lightGo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.range = 9f;
            _light.intensity = 0f;
            _light.color = Color.white;
            _light.shadows = LightShadows.None;
            _light.enabled = false;
            // Everything starts off until the first Fire.
            Hide();
        }

        public void Fire(bool visible = true)
        {
            _light.enabled = true;
            // A scale of 1.5, for example, gives an intensity of 10.5.
            _light.intensity = 7f * _scale;
            // Hidden shots still light the scene but show no star.
            if (!visible) return;
            var i = Random.Range(0, _ink.Length);
            _inkFilter.sharedMesh = _ink[i];
            _paperFilter.sharedMesh = _paper[i];
            // The random roll turns the star around the barrel axis, and the random size varies it
            // by up to a quarter either way.
            transform.localRotation = Quaternion.Euler(0, 0, Random.Range(0f, 360f));
            transform.localScale = Vector3.one * Random.Range(0.8f, 1.25f);
            _inkRenderer.enabled = true;
            _paperRenderer.enabled = true;
            _hideAt = Time.time + 0.05f; // About 3 frames.
        }

        public void Hide()
        {
            // Unity's bool check on components skips any that have been destroyed.
            if (_inkRenderer) _inkRenderer.enabled = false;
            if (_paperRenderer) _paperRenderer.enabled = false;
            if (_light)
            {
                _light.intensity = 0f;
                _light.enabled = false;
            }
        }

        private void Update()
        {
            // The star snaps off at the end of its life; the light fades out quickly.
            if (_inkRenderer.enabled && Time.time >= _hideAt) { _inkRenderer.enabled = false; _paperRenderer.enabled = false; }
            if (_light.enabled)
            {
                // At 110 per second, an intensity of 7 is gone in about 0.064 s, and 10.5 in about
                // 0.095 s.
                _light.intensity = Mathf.MoveTowards(_light.intensity, 0f, Time.deltaTime * 110f);
                // Disabling the light near zero stops further fading and keeps it out of
                // rendering.
                if (_light.intensity <= 0.01f) _light.enabled = false;
            }
        }
    }
}
