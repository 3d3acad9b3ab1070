/*
 * Builds spent casings once and reuses them, one launch at a time. Create assembles the renderer,
 * collider and rigidbody and leaves the object inactive. Launch then fits the mesh, collider and
 * mass to the casing kind, activates the object and throws it. Update runs out a five-second life
 * and deactivates the casing, ready for the next Launch, and OnCollisionEnter plays its single
 * impact sound.
 */
using Graphite.Weapons;
using UnityEngine;

namespace Graphite.FX
{
    // Spent casing: a pooled mesh with a capsule collider so it tinks once, shrinks away over the last 0.4s.
    public class Casing : MonoBehaviour
    {
        private Rigidbody _rb;
        private MeshFilter _mf;
        private CapsuleCollider _col;
        private float _dieAt;
        private bool _tinked;
        private bool _shell;

        public static Casing Create(Transform parent)
        {
            var go = new GameObject("Casing");
            go.layer = 8;
            go.transform.SetParent(parent, false);
            var c = go.AddComponent<Casing>();
            c._mf = go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = new[] { GraphiteAssets.I.brass, GraphiteAssets.I.weaponDark };
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            c._col = go.AddComponent<CapsuleCollider>();
            // Direction 1 is the Y axis, so the capsule runs along the casing's length.
            c._col.direction = 1;
            c._rb = go.AddComponent<Rigidbody>();
            c._rb.mass = 0.02f;
            c._rb.linearDamping = 0.05f;
            c._rb.angularDamping = 0.2f;
            c._rb.interpolation = RigidbodyInterpolation.Interpolate;
            c._rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
            // The casing stays hidden and inert until Launch activates it.
            go.SetActive(false);
            return c;
        }

        public void Launch(Vector3 position, Quaternion rotation, Vector3 velocity, CasingKind kind)
        {
            _shell = kind == CasingKind.Shell;
            _mf.sharedMesh = WeaponModels.CasingMesh(kind);
            var b = _mf.sharedMesh.bounds;
            // The radius is the smaller horizontal half-extent, with a floor of 0.004. For
            // example, extents of 0.005 and 0.006 give 0.005.
            _col.radius = Mathf.Max(0.004f, Mathf.Min(b.extents.x, b.extents.z));
            // The height must exceed the diameter for a valid capsule. With radius 0.005 and a
            // mesh height of 0.008, the height becomes 0.011.
            _col.height = Mathf.Max(_col.radius * 2f + 0.001f, b.size.y);
            _col.center = b.center;
            // Shells and magnum casings weigh 0.03, and every other kind weighs 0.015.
            _rb.mass = _shell ? 0.03f : kind == CasingKind.Magnum ? 0.03f : 0.015f;
            transform.SetPositionAndRotation(position, rotation);
            // Update shrinks the scale at the end of the previous life, so it is reset here.
            transform.localScale = Vector3.one;
            gameObject.SetActive(true);
            _rb.linearVelocity = velocity;
            _rb.angularVelocity = new Vector3(Random.Range(-25f, 25f), Random.Range(-10f, 10f), Random.Range(-25f, 25f));
            // The casing lives five seconds, and shrinking starts 4.6 seconds after launch.
            _dieAt = Time.time + 5f;
            _tinked = false;
        }

        private void Update()
        {
            var left = _dieAt - Time.time;
            // With 0.2 s left, the scale is 0.5.
            if (left < 0.4f) transform.localScale = Vector3.one * Mathf.Clamp01(left / 0.4f);
            if (left <= 0f) gameObject.SetActive(false);
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Only the first impact of at least 1 m/s per launch makes a sound, and later or
            // softer contacts stay silent.
            if (_tinked || collision.relativeVelocity.magnitude < 1f) return;
            _tinked = true;
            GameAudio.Play3D(_shell ? "shellIn" : "tink", transform.position, _shell ? 0.25f : 0.3f, 1f, 18f, 0.15f);
        }
    }
}
