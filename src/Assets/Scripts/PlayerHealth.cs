/*
 * Keeps the player's hit points and answers to enemies as an ICombatant. A hit records the
 * attacker and the time, then lowers health. It also pushes screen values into SketchGlobals,
 * punches and shakes the camera, plays a sound and raises Damaged. At zero health, Die freezes the
 * motor and looking, raises Died and plays an eye collapse. Revive undoes all of that and grants a
 * short spawn-protection window. Update ticks the screen values and regenerates health once
 * regenDelay has passed since the last hit.
 */
using System.Collections;
using UnityEngine;
using Graphite.Game;

namespace Graphite
{
    // Player health: it regenerates after a breather since the last hit, and the screen reacts to damage.
    public class PlayerHealth : MonoBehaviour, ICombatant
    {
        public float maxHealth = 100f;
        public float regenDelay = 4.2f;
        public float regenRate = 32f;

        public float Health { get; private set; }
        public bool Dead { get; private set; }
        public bool Invulnerable;
        public MatchEntry Entry { get; set; }

        public float Fraction => Health / maxHealth;

        public event System.Action<Vector3, float> Damaged;
        public event System.Action Died;

        public ICombatant LastAttacker { get; private set; }

        public string Name => "you";
        public bool IsAlive => !Dead;
        public Vector3 Position => transform.position;
        /// <summary>
        /// Without a child camera, this falls back to a point 1.6 above the feet.
        /// </summary>
        public Vector3 EyePoint => _cam != null ? _cam.position : transform.position + Vector3.up * 1.6f;
        // Where an enemy should point its fire. Just below the eye: shooting exactly where the aim ray
        // ends inside the capsule made the tracer vanish a metre from the muzzle.
        public Vector3 AimPoint => EyePoint - Vector3.up * 0.3f;
        public Vector3 Velocity => _motor != null ? _motor.Velocity : Vector3.zero;

        PlayerCamera _pcam;
        PlayerMotor _motor;
        Transform _cam;
        /// <summary>
        /// Starting at -10 makes the time since the last hit about 10 seconds at startup, which is
        /// more than regenDelay, so regeneration is not held back.
        /// </summary>
        float _lastDamage = -10f;
        /// <summary>
        /// Protection stays off until Revive sets this; TakeDamage ignores hits while Time.time is
        /// below it.
        /// </summary>
        float _spawnProtectUntil = -10f;
        Coroutine _collapse;

        void Awake()
        {
            Health = maxHealth;
            _pcam = GetComponent<PlayerCamera>();
            _motor = GetComponent<PlayerMotor>();
            // Passing true also finds a camera that is inactive.
            var cam = GetComponentInChildren<Camera>(true);
            _cam = cam != null ? cam.transform : null;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // The tick runs before the Dead check, so screen effects keep updating while dead.
            Rendering.SketchGlobals.Tick(dt);
            if (Dead) return;
            // At 32 per second, going from 50 to 100 takes about 1.6 seconds once 4.2 seconds have
            // passed since the last hit.
            if (Time.time - _lastDamage > regenDelay && Health < maxHealth)
                Health = Mathf.Min(maxHealth, Health + regenRate * dt);

            // Low health pulses the low-health effect like a heartbeat.
            float lowFlesh = Mathf.InverseLerp(40f, 10f, Health);
            // The heartbeat factor swings between 0.5 and 1. At 25 health InverseLerp gives 0.5,
            // so LowHealth pulses between 0.25 and 0.5; it is 0 at 40 or more.
            float beat = 0.75f + 0.25f * Mathf.Sin(Time.time * 5.5f);
            Rendering.SketchGlobals.LowHealth = lowFlesh * beat;
        }

        // ICombatant.
        public void TakeHit(float damage, Vector3 from, ICombatant attacker)
        {
            if (Dead) return;
            // A null attacker keeps the previous LastAttacker.
            if (attacker != null) LastAttacker = attacker;
            TakeDamage(damage, from);
        }

        public void TakeDamage(float amount, Vector3 sourcePosition)
        {
            // If any of these guards is true, the hit is dropped completely: health, effects,
            // sound and the event are all left untouched.
            if (Dead || Invulnerable || amount <= 0f || Time.time < _spawnProtectUntil) return;

            Health -= amount;
            _lastDamage = Time.time;

            // For example, 30 damage adds 30 / 45 + 0.15 ≈ 0.82 to Damage, which is capped at 1.
            Rendering.SketchGlobals.Damage = Mathf.Clamp01(
                Rendering.SketchGlobals.Damage + amount / 45f + 0.15f);

            if (_pcam != null)
            {
                // The direction runs from the source to the player. A source straight ahead gives
                // local.z = -1, so the pitch kick is 25 - 10 = 15; a source behind gives -35.
                // Trauma is 0.25 at 20 damage and reaches its cap of 0.5 from 40 damage up.
                var to = (transform.position - sourcePosition).normalized;
                var local = transform.InverseTransformDirection(to);
                _pcam.Punch(new Vector3(-local.z * 25f - 10f, local.x * 18f, -local.x * 30f));
                _pcam.AddTrauma(Mathf.Clamp01(amount / 40f) * 0.5f);
            }
            // The volume reaches full at 18 damage, since 0.4 + 18 / 30 = 1.
            GameAudio.Play2D("hurt", Mathf.Clamp01(0.4f + amount / 30f), 0.04f, 1f);

            Damaged?.Invoke(sourcePosition, amount);
            // Damaged fires before Died, so listeners see the killing hit first.
            if (Health <= 0f) Die();
        }

        // The sea and the out-of-bounds floor are not something you push back over. When invulnerable it just
        // puts you back at the map start; otherwise it takes you out. Kills logged this way carry no killer.
        public void FellOutOfWorld()
        {
            if (Dead) return;
            var dir = GameDirector.I;
            if (Invulnerable)
            {
                if (_motor != null && dir != null)
                    _motor.Teleport(dir.Map.playerStart, dir.Map.playerYaw);
                return;
            }
            // Clearing the attacker is what leaves this death without a killer.
            LastAttacker = null;
            Health = 0f;
            GameAudio.Play2D("hurt", 1f, 0.04f, 1f);
            Die();
        }

        void Die()
        {
            Health = 0f;
            Dead = true;
            if (_motor != null) { _motor.Frozen = true; _motor.ControlEyeHeight = false; }
            if (_pcam != null) _pcam.LookEnabled = false;
            Rendering.SketchGlobals.Damage = 1f;
            Died?.Invoke();
            // The handle is kept so Revive can stop the animation.
            _collapse = StartCoroutine(Collapse());
        }

        public void Revive(Vector3 position, float yaw)
        {
            // Stopping the collapse first keeps it from moving the eye after the reset below.
            if (_collapse != null) StopCoroutine(_collapse);
            Dead = false;
            Health = maxHealth;
            LastAttacker = null;
            // TakeDamage ignores all hits for 1.5 seconds after a revive.
            _spawnProtectUntil = Time.time + 1.5f;
            Rendering.SketchGlobals.Damage = 0f;
            Rendering.SketchGlobals.LowHealth = 0f;
            if (_motor != null)
            {
                _motor.Teleport(position, yaw);
                _motor.Frozen = false;
                _motor.ControlEyeHeight = true;
                // This undoes the roll that Collapse left on the eye.
                if (_motor.eyeRoot != null) _motor.eyeRoot.localRotation = Quaternion.identity;
            }
            if (_pcam != null)
            {
                _pcam.SetYawPitch(yaw, 0f);
                _pcam.LookEnabled = true;
            }
        }

        IEnumerator Collapse()
        {
            var eye = _motor != null ? _motor.eyeRoot : null;
            if (eye == null) yield break;
            Vector3 start = eye.localPosition;
            Quaternion startRot = eye.localRotation;
            var endRot = Quaternion.Euler(-10f, 0f, 75f);
            float t = 0f;
            while (t < 1f)
            {
                // The collapse lasts about 1.1 seconds. Position uses t * 1.3, so the drop to 0.25
                // finishes at around t = 0.77, while the roll eases out over the full time.
                t += Time.deltaTime / 1.1f;
                float k = Ease.OutCubic(t);
                eye.localPosition = Vector3.Lerp(start, new Vector3(0f, 0.25f, 0f), Ease.InCubic(Mathf.Clamp01(t * 1.3f)));
                eye.localRotation = Quaternion.Slerp(startRot, endRot, k);
                yield return null;
            }
        }
    }
}
