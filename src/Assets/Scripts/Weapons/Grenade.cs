/*
 * Spawns a physical grenade that bounces with impact sounds until its fuse runs out, then applies
 * a blast. Throw builds the object with mesh, collider, a shared bounce material and a rigidbody,
 * and records the thrower and detonation time. Update checks that time each frame, and Detonate
 * calls Explode and then destroys the object. Explode is static and public, so a blast can also
 * happen without a grenade: it damages enemies and the player in reach and in sight, pushes loose
 * rigidbodies, shakes the main camera and plays sound, draws the effect, then raises its events.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Graphite.AI;

namespace Graphite.Weapons
{
    public class Grenade : MonoBehaviour
    {
        public const float Fuse = 3.2f;
        /// <summary>
        /// Damage falls from MaxDamage at the centre to MinDamage at the edge of Radius.
        /// </summary>
        public const float Radius = 6.5f;
        public const float MaxDamage = 180f;           // at point blank
        public const float MinDamage = 18f;

        ICombatant _thrower;
        float _explodeAt;
        float _lastTink;
        Rigidbody _rb;

        public static event Action<Vector3, float> Exploded;
        /// <summary>
        /// Raised only when at least one enemy took damage and the thrower is the PlayerHealth.
        /// </summary>
        public static event Action<Weapon.HitReport> OnHitReport;

        public static Grenade Throw(Vector3 position, Vector3 velocity, float fuseLeft, ICombatant thrower)
        {
            GameObject go = new GameObject("Grenade");
            go.layer = 8;
            go.transform.position = position;
            go.transform.rotation = UnityEngine.Random.rotation;
            go.AddComponent<MeshFilter>().sharedMesh = KnifeModels.GrenadeMesh();
            GraphiteAssets a = GraphiteAssets.I;
            go.AddComponent<MeshRenderer>().sharedMaterials = new Material[] { a.weaponMetal, a.weaponPolymer, a.weaponDark, a.weaponWood };
            SphereCollider col = go.AddComponent<SphereCollider>();
            col.radius = 0.036f;
            // One PhysicsMaterial is shared by every grenade and created on the first throw;
            // Maximum combine lets the bouncier of the two surfaces decide.
            if (_bouncy == null) _bouncy = new PhysicsMaterial("GrenadeBounce") { bounciness = 0.25f, dynamicFriction = 0.55f, staticFriction = 0.7f, bounceCombine = PhysicsMaterialCombine.Maximum };
            col.sharedMaterial = _bouncy;
            Rigidbody rb = go.AddComponent<Rigidbody>();
            rb.mass = 0.4f;
            rb.linearDamping = 0.05f;
            rb.angularDamping = 0.6f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rb.linearVelocity = velocity;
            rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 9f;

            Grenade g = go.AddComponent<Grenade>();
            g._rb = rb;
            g._thrower = thrower;
            // A zero or negative fuseLeft still gives 0.05 s, so the blast comes from a later
            // Update rather than during Throw.
            g._explodeAt = Time.time + Mathf.Max(0.05f, fuseLeft);
            return g;
        }

        static PhysicsMaterial _bouncy;

        void Update()
        {
            if (Time.time >= _explodeAt) Detonate();
        }

        void OnCollisionEnter(Collision c)
        {
            // The first contact raises damping for good, so the grenade settles instead of rolling
            // far.
            _rb.linearDamping = 1.6f;
            _rb.angularDamping = 3f;
            float speed = c.relativeVelocity.magnitude;
            // Sound plays only for impacts of at least 1.2 m/s and at most once per 0.08 s; volume
            // runs from about 0.24 at 1.2 m/s to 0.85 at 9 m/s and above.
            if (speed < 1.2f || Time.time - _lastTink < 0.08f) return;
            _lastTink = Time.time;
            GameAudio.Play3D("grenadeBounce", transform.position, Mathf.Clamp01(speed / 9f) * 0.7f + 0.15f, 2f, 30f, 0.1f);
        }

        public static void Explode(Vector3 pos, ICombatant thrower, Grenade source = null)
        {
            // Distance and sight tests use a point 0.15 above pos, while forces and effects use
            // pos itself.
            Vector3 centre = pos + Vector3.up * 0.15f;
            Weapon.HitReport report = new Weapon.HitReport();

            // Enemies: sphere against each one's hit segment.
            foreach (EnemyAI e in new List<EnemyAI>(EnemyAI.All))
            {
                if (e == null || e.IsDead) continue;
                Vector3 p = e.transform.position;
                Vector3 h0 = p + Vector3.up * 0.25f, h1 = p + Vector3.up * 1.65f;
                Vector3 seg = h1 - h0;
                // Projects the centre onto the segment from 0.25 to 1.65 above the feet, clamping
                // the parameter to 0..1 so the point stays on the body.
                Vector3 closest = h0 + seg * Mathf.Clamp01(Vector3.Dot(centre - h0, seg) / seg.sqrMagnitude);
                float d = Vector3.Distance(centre, closest);
                if (d > Radius) continue;
                // The enemy is hit if any one of the closest point, the chest at 1.2 or the top of
                // the segment is in sight.
                if (!Visible(centre, closest) && !Visible(centre, p + Vector3.up * 1.2f) && !Visible(centre, h1)) continue;

                float t = 1f - Mathf.Clamp01(d / Radius);
                // Example: d = 3.25 gives t = 0.5, t^1.25 ≈ 0.42, so damage ≈ 18 + 162 × 0.42 ≈
                // 86, and the force below is 270.
                float dmg = Mathf.Lerp(MinDamage, MaxDamage, Mathf.Pow(t, 1.25f));
                // the nearest hitbox takes the dose
                Hitbox nearest = null;
                float nd = float.MaxValue;
                // Picks the hitbox nearest the centre by squared distance; nearest stays null if
                // the enemy has none.
                foreach (Hitbox hb in e.GetComponentsInChildren<Hitbox>())
                {
                    float hd = (hb.transform.position - centre).sqrMagnitude;
                    if (hd < nd) { nd = hd; nearest = hb; }
                }
                Vector3 dir = (closest - pos).normalized;
                bool killed = e.TakeDamage(dmg, closest, dir, nearest, Mathf.Lerp(120f, 420f, t), thrower);
                report.hit = true; report.kill |= killed;

                // Off a close kill only.
                if (killed && d < 1.9f && Graphite.FX.SketchFX.GoreOn && e.Body != null)
                    Graphite.FX.SketchFX.PopHead(e.Body, ((e.Body.head != null ? e.Body.head.position : closest) - pos).normalized, 1.3f);
            }

            // Player.
            PlayerHealth ph = UnityEngine.Object.FindAnyObjectByType<PlayerHealth>();
            if (ph != null && ph.IsAlive)
            {
                // The player is tested at a single point 1.1 up with one sight ray, and takes 70%
                // of the enemy damage curve, about 12.6 at the edge.
                Vector3 ptc = ph.transform.position + Vector3.up * 1.1f;
                float d = Vector3.Distance(centre, ptc);
                if (d < Radius && Visible(centre, ptc))
                {
                    // No clamp is needed, because d < Radius keeps t inside (0, 1].
                    float t = 1f - d / Radius;
                    ph.TakeHit(Mathf.Lerp(MinDamage, MaxDamage, Mathf.Pow(t, 1.25f)) * 0.7f, pos, thrower);
                }
            }

            // Physics props.
            foreach (Collider col in Physics.OverlapSphere(pos, Radius * 1.4f, ~0, QueryTriggerInteraction.Ignore))
            {
                Rigidbody rb = col.attachedRigidbody;
                if (rb == null || rb.isKinematic) continue;
                rb.AddExplosionForce(source != null && rb == source._rb ? 0f : 9f, pos, Radius * 1.4f, 0.6f, ForceMode.VelocityChange);
            }

            Camera cam = Camera.main;
            if (cam != null)
            {
                float dist = Vector3.Distance(cam.transform.position, pos);
                // The shake and loudness fade linearly to nothing at 26; at 13, t = 0.5 gives
                // trauma 0.475 and volume 0.625.
                float t = Mathf.Clamp01(1f - dist / 26f);
                PlayerCamera pcam = cam.GetComponentInParent<PlayerCamera>();
                if (pcam != null) { pcam.AddTrauma(0.95f * t); pcam.Punch(new Vector3(-30f * t, UnityEngine.Random.Range(-12f, 12f) * t, UnityEngine.Random.Range(-16f, 16f) * t)); }
                GameAudio.Play2D("explosion", Mathf.Lerp(0.25f, 1f, t), 0.06f, Mathf.Lerp(0.85f, 1f, t));
            }

            Graphite.FX.SketchFX.Explosion(pos, Radius);
            if (report.hit && thrower is PlayerHealth) OnHitReport?.Invoke(report);
            Exploded?.Invoke(pos, Radius);
        }

        void Detonate()
        {
            Explode(transform.position, _thrower, this);
            Destroy(gameObject);
        }

        /// <summary>
        /// The ray stops 0.1 short of the target, so world geometry right at the target point
        /// doesn't count as blocking; only colliders in WorldMask can block.
        /// </summary>
        static bool Visible(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            return !Physics.Raycast(from, d.normalized, d.magnitude - 0.1f, Layers.WorldMask, QueryTriggerInteraction.Ignore);
        }
    }
}
