/*
 * Builds the player's weapon objects, routes input to melee, grenade throws and weapon switching,
 * and grants reserve ammo. Build creates one inactive child per loadout slot, draws slot 0 and
 * points the motor's sprint and aim checks at whichever weapon is current. Switching has two
 * phases: RequestSwitch records a pending index and holsters the current weapon, then Update
 * completes the swap once the holster finishes. While the component is enabled, static hit events
 * from weapons and grenades reach OnHit. Build must run before Update can act, because Current is
 * null until weapons exist.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Graphite.Weapons
{
    /// <summary>Owns the player's loadout: builds the three weapons as viewmodel children, handles
    /// slot/scroll switching, melee, grenades (start 2, max 3) and free ammo regen.</summary>
    [DefaultExecutionOrder(10)]
    public class WeaponHolder : MonoBehaviour
    {
        public PlayerCamera pcam;
        /// <summary>
        /// Build writes delegates and speed into this motor, so it must be assigned first.
        /// </summary>
        public PlayerMotor motor;

        /// <summary>When false, player input (melee, grenades, weapon switching) is ignored.</summary>
        public bool InputEnabled = true;

        public Camera cam;

        /// <summary>Free ammo regen: +10% magazine every 3 seconds and +50% on a kill. Off by default.</summary>
        public bool AmmoRegen;
        /// <summary>
        /// Example: a 30-round magazine gains ceil(3.0) = 3 reserve per interval and ceil(15.0) =
        /// 15 per kill. A 7-round magazine gains ceil(0.7) = 1, and the Max(1, …) floor guarantees
        /// at least one round.
        /// </summary>
        public const float RegenInterval = 3f;
        public const float RegenFraction = 0.10f;
        public const float KillFraction = 0.50f;

        public const int StartGrenades = 2;
        public const int MaxGrenades = 3;
        /// <summary>
        /// Lowered only through the callback passed to BeginThrow, clamped at zero.
        /// </summary>
        public int Grenades { get; private set; } = StartGrenades;

        /// <summary>Fired when a kill grants ammo while ammo regen is on.</summary>
        public static event Action KillAmmo;
        public KnifeDef Knife { get; private set; }

        /// <summary>
        /// Separate from _hidden, which tracks renderers switched off for the scope.
        /// </summary>
        private bool _hiddenByCode;

        /// <summary>Hides the current weapon and suppresses input; restores both when cleared.</summary>
        public bool Hidden { get => _hiddenByCode;
            set
            {
                // Returning early on a repeated value keeps _inputBeforeHide from being
                // overwritten with the already-disabled state.
                if (value == _hiddenByCode) return;
                _hiddenByCode = value;
                Weapon w = Current;
                // Input state is saved so unhiding restores it instead of forcing input on. Hiding
                // deactivates the object, and unhiding redraws it.
                if (value) { _inputBeforeHide = InputEnabled; InputEnabled = false; if (w != null) w.gameObject.SetActive(false); }
                else { InputEnabled = _inputBeforeHide; if (w != null) w.Draw(); }
            }
        }

        readonly List<Weapon> _weapons = new List<Weapon>();
        /// <summary>
        /// A _pending value of -1 means no switch is in progress. _last is the swap target and
        /// starts at slot 1.
        /// </summary>
        int _current = -1, _pending = -1, _last = 1;
        float _scrollCooldown, _regenTimer;
        /// <summary>
        /// Blocks repeated throws while the grenade button stays held.
        /// </summary>
        bool _grenadeLatch, _inputBeforeHide = true;
        ViewArms _arms;
        bool _hidden;

        /// <summary>
        /// Returns null before Build or when the index is out of range.
        /// </summary>
        public Weapon Current => (_current >= 0 && _current < _weapons.Count) ? _weapons[_current] : null;
        public IReadOnlyList<Weapon> Weapons => _weapons;
        public int CurrentIndex => _current;
        public bool ViewmodelHidden => _hidden;

        void Start()
        {
            // Skips building when Build was already called explicitly, which avoids a second set
            // of weapons.
            if (_weapons.Count == 0) Build();
        }

        void OnEnable()
        {
            // Paired with the unsubscribes in OnDisable, so a disabled holder gains no kill ammo.
            Weapon.OnHitReport += OnHit;
            Weapon.OnMeleeHit += OnHit;
            Grenade.OnHitReport += OnHit;
        }

        void OnDisable()
        {
            Weapon.OnHitReport -= OnHit;
            Weapon.OnMeleeHit -= OnHit;
            Grenade.OnHitReport -= OnHit;
        }

        public void Build()
        {
            // Build can be repeated: earlier weapon objects are destroyed first.
            foreach (var w in _weapons) if (w != null) Destroy(w.gameObject);
            _weapons.Clear();
            for (int i = 0; i < 3; i++)
            {
                var def = Loadout.Def(i);
                var att = Loadout.Attachments(def);
                var stats = WeaponStats.Compute(def, att);
                var go = new GameObject(def.displayName);
                go.transform.SetParent(transform, false);
                var parts = WeaponModels.Build(def, att, go.transform);
                var weapon = go.AddComponent<Weapon>();
                weapon.Init(def, stats, parts, this);
                AttachEquipment(weapon);
                // Every weapon starts inactive; only Current is drawn.
                go.SetActive(false);
                _weapons.Add(weapon);
            }
            // ViewArms is added once and reused across rebuilds.
            if (_arms == null)
            {
                _arms = gameObject.AddComponent<ViewArms>();
                _arms.holder = this;
            }
            // These lambdas read Current on every call, so they follow weapon switches.
            motor.SprintBlocked = () => Current != null && Current.BlocksSprint;
            motor.Aiming = () => Current != null && Current.AimAmount > 0.35f;
            _current = 0; _pending = -1; _last = 1; _hidden = false;
            // Speed snaps to the new weapon's mobility here; Update eases it afterwards.
            motor.SpeedMultiplier = Current.stats.mobility;
            Current.Draw();
        }

        /// <summary>Parents a knife and a held-grenade visual to the weapon's left hand.</summary>
        void AttachEquipment(Weapon w)
        {
            // This runs once per weapon, so each weapon gets its own knife and grenade visual.
            Knife = Loadout.Knife;
            var knife = KnifeModels.Build(Knife, w.parts.leftHand);
            knife.localPosition = new Vector3(0f, 0.004f, 0.004f);
            knife.localRotation = Quaternion.Euler(-90f, 0f, 0f);

            var nade = new GameObject("GrenadeInHand");
            nade.transform.SetParent(w.parts.leftHand, false);
            nade.transform.localPosition = new Vector3(-0.004f, 0.012f, 0.030f);
            nade.AddComponent<MeshFilter>().sharedMesh = KnifeModels.GrenadeMesh();
            var assets = GraphiteAssets.I;
            var nmr = nade.AddComponent<MeshRenderer>();
            nmr.sharedMaterials = new[] { assets.weaponMetal, assets.weaponPolymer, assets.weaponDark, assets.weaponWood };
            nmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // The knife hierarchy and the grenade visual share one layer.
            Layers.SetLayerRecursive(knife.gameObject, 2);
            nade.layer = 2;

            w.SetEquipment(Knife, knife, nade);
            // Adding these renderers lets scope hiding toggle the knife and grenade along with the
            // gun.
            w.parts.renderers.AddRange(knife.GetComponentsInChildren<Renderer>(true));
            w.parts.renderers.Add(nmr);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            _scrollCooldown -= dt;

            // Melee and throws are ignored while a switch is pending.
            if (InputEnabled && Current != null && _pending < 0)
            {
                if (GInput.MeleePressed) Current.BeginMelee();

                // The latch is set only when BeginThrow accepts. The grenade count drops only if
                // the weapon invokes the callback.
                if (GInput.GrenadeHeld && Grenades > 0 && !Current.HoldingGrenade && !_grenadeLatch)
                    if (Current.BeginThrow(() => Grenades = Mathf.Max(0, Grenades - 1))) _grenadeLatch = true;
            }
            // The latch clears on release, allowing one throw per press.
            if (!GInput.GrenadeHeld) _grenadeLatch = false;

            if (InputEnabled)
            {
                int slot = GInput.SlotPressed;
                if (slot >= 0) RequestSwitch(slot);

                float scroll = GInput.Scroll;
                if (Mathf.Abs(scroll) > 0.10f && _scrollCooldown <= 0f)
                {
                    _scrollCooldown = 0.18f;
                    // Scrolling steps from the pending target so quick scrolls chain. Example with
                    // 3 weapons and target 0: scroll up gives (0+3-1)%3 = 2, and scroll down gives
                    // 1.
                    int target = _pending >= 0 ? _pending : _current;
                    int count = _weapons.Count;
                    RequestSwitch(scroll > 0 ? (target + count - 1) % count : (target + 1) % count);
                }
                if (GInput.SwapPressed) RequestSwitch(_last);
            }

            // Completes the switch: the old weapon is deactivated and remembered in _last, then
            // the new weapon is drawn.
            if (_pending >= 0 && Current != null && Current.HolsterComplete)
            {
                Current.gameObject.SetActive(false);
                _last = _current;
                _current = _pending;
                _pending = -1;
                Current.Draw();
            }

            var w = Current;
            if (w == null) return;
            // Moves at 0.6 per second, so going from 1.0 to 0.8 takes about a third of a second.
            motor.SpeedMultiplier = Mathf.MoveTowards(motor.SpeedMultiplier, w.stats.mobility, dt * 0.6f);

            // hide viewmodel at high zoom so the sniper scope is clean
            bool hide = w.ScopeAmount > 0.6f;
            // Renderers are touched only when the hide state changes.
            if (hide != _hidden)
            {
                _hidden = hide;
                foreach (var r in w.parts.renderers) if (r != null) r.enabled = !hide;
            }

            if (AmmoRegen)
            {
                _regenTimer += dt;
                if (_regenTimer >= RegenInterval)
                {
                    // The timer is reset rather than reduced, so any leftover time is dropped.
                    _regenTimer = 0f;
                    foreach (var ww in _weapons)
                        ww.AddReserve(Mathf.Max(1, Mathf.CeilToInt(ww.MagSize * RegenFraction)), ww.stats.startReserve);
                }
            }
        }

        // Every kill (gun, melee or grenade) adds half a magazine of reserve ammo to each weapon.
        void OnHit(Weapon.HitReport report)
        {
            // Only reports flagged as kills grant ammo, and every weapon is topped up, not just
            // the current one.
            if (!AmmoRegen || !report.kill) return;
            foreach (var w in _weapons)
                w.AddReserve(Mathf.Max(1, Mathf.CeilToInt(w.MagSize * KillFraction)), -1);
            KillAmmo?.Invoke();
        }

        public void RequestSwitch(int index)
        {
            // Out-of-range slots are ignored.
            if (index < 0 || index >= _weapons.Count) return;
            if (_pending >= 0)
            {
                // During a switch, choosing the current weapon cancels it and redraws that weapon.
                // Choosing another slot retargets without a second holster.
                _pending = (index == _current) ? -1 : index;
                if (_pending < 0) Current.Draw();
                return;
            }
            if (index == _current) return;
            // A switch cannot start while a grenade is held.
            if (Current != null && Current.HoldingGrenade) return;
            _pending = index;
            Current.Holster();
            // Re-enables the outgoing weapon's renderers so it is visible when drawn again later.
            if (_hidden)
            {
                _hidden = false;
                foreach (var r in Current.parts.renderers) if (r != null) r.enabled = true;
            }
        }

        public void RefillAll()
        {
            foreach (var w in _weapons) w.Refill();
            // Resets to 2 even when the player holds 3.
            Grenades = StartGrenades;
        }

        /// <summary>Restock for the next round: the active weapon gets a full magazine of reserve,
        /// inactive ones half a magazine; grenades +1 (capped).</summary>
        public void GiveAmmo()
        {
            for (int i = 0; i < _weapons.Count; i++)
            {
                var w = _weapons[i];
                // Example with a 30-round magazine: the active weapon gets +30 and the others get
                // ceil(15) = 15. A 5-round inactive weapon gets ceil(2.5) = 3.
                w.AddReserve(i == _current ? w.MagSize : Mathf.CeilToInt(w.MagSize * 0.5f), -1);
            }
            // At 3 the count stays 3.
            Grenades = Mathf.Min(MaxGrenades, Grenades + 1);
        }
    }
}
