using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Graphite.Weapons
{
    /// <summary>Procedural meshes for the five knife models and the grenade. Each knife is built
    /// from grip boxes, tapered blade slabs and small details. Each sub-mesh is a material
    /// (0 steel, 1 poly, 2 dark, 3 wood).</summary>
    public static class KnifeModels
    {
        const int Metal = 0, Poly = 1, Dark = 2, Wood = 3;
        static Mesh _grenade;

        static GraphiteAssets A => GraphiteAssets.I;
        static Material[] Mats => new[] { A.weaponMetal, A.weaponPolymer, A.weaponDark, A.weaponWood };
        static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

        /// <summary>
        /// Eight-corner slab from z0 to z1, full thickness t at z0 and 60% of it at z1. p[0..3]
        /// take eb at z0 and et at z1, p[4..7] take sb and st, all raised by y. Example: t 0.005
        /// gives half-width 0.0025 at z0 and 0.0015 at z1.
        /// </summary>
        static void Slab(MeshBuilder b, float z0, float z1,
            float sb, float st, float eb, float et, float t, float y = 0)
        {
            var p = new Vector3[8];
            float hw = t * 0.5f;
            p[0] = V(-hw, y + eb, z0); p[1] = V(hw, y + eb, z0);
            p[2] = V(hw * 0.6f, y + et, z1); p[3] = V(-hw * 0.6f, y + et, z1);
            p[4] = V(-hw, y + sb, z0); p[5] = V(hw, y + sb, z0);
            p[6] = V(hw * 0.6f, y + st, z1); p[7] = V(-hw * 0.6f, y + st, z1);
            b.Hexa(p);
        }

        static void Grip(MeshBuilder b, int sub, float z0, float z1, float r)
        {
            b.Sub = sub;
            b.Box(V(0, 0, (z0 + z1) / 2), V(r * 1.5f, r * 2.2f, z1 - z0), r * 0.55f);
            // Grip leaves Sub on Dark, so every caller sets Sub again before its next part.
            b.Sub = Dark;
            // i - 1 rings are spaced evenly between the ends, never at them, and there is always
            // at least one. The tanto grip, 0.1 long, gives round(5.56) = 6, so five rings at each
            // sixth. Rings are slightly larger than the grip box.
            for (int i = Mathf.Max(2, Mathf.RoundToInt((z1 - z0) / 0.018f)), k = 1; k < i; k++)
                b.Box(V(0, 0, z0 + (z1 - z0) * k / i), V(r * 1.56f, r * 2.26f, 0.0025f), 0);
        }

        /// <summary>Builds the knife model. id: combat (Ka-Bar), karambit, tanto, bayonet, machete.</summary>
        public static Transform Build(KnifeDef def, Transform parent)
        {
            var T = new GameObject("Knife_" + def.id).transform;
            T.SetParent(parent, false);
            var b = new MeshBuilder(4);
            switch (def.id)
            {
                case "karambit":
                    // finger ring, handle and curved claw blade
                    b.Sub = Metal;
                    b.Tube(V(0, -0.004f, -0.06f), V(0, -0.004f, -0.06f) + V(0.005f, 0, 0), 0.016f, 0.0105f, 18);
                    {
                        b.Sub = Poly;
                        b.Box(V(0, 0, -0.012f), V(0.016f, 0.024f, 0.07f), 0.006f);
                        b.Sub = Metal;
                        for (int i = 0; i < 6; i++)
                        {
                            // Six pieces along an arc of radius 0.08 from 5° to 70°. Each piece
                            // ends where the next begins, because this u2 equals the next u, so
                            // the pieces meet without gaps. Width tapers from 0.024 to 0.004.
                            float u = i / 6f, u2 = (i + 1) / 6f;
                            float a0 = Mathf.Lerp(5f, 70f, u) * Mathf.Deg2Rad, a1 = Mathf.Lerp(5f, 70f, u2) * Mathf.Deg2Rad;
                            var p0 = V(0, 0.02f - (1 - Mathf.Cos(a0)) * 0.08f, 0.025f + Mathf.Sin(a0) * 0.08f);
                            var p1 = V(0, 0.02f - (1 - Mathf.Cos(a1)) * 0.08f, 0.025f + Mathf.Sin(a1) * 0.08f);
                            float w0 = Mathf.Lerp(0.024f, 0.004f, u), w1 = Mathf.Lerp(0.024f, 0.004f, u2);
                            var p = new Vector3[8];
                            p[0] = p0 + V(-0.002f, -w0, 0); p[1] = p0 + V(0.002f, -w0, 0);
                            p[2] = p1 + V(0.0015f, -w1, 0); p[3] = p1 + V(-0.0015f, -w1, 0);
                            p[4] = p0 + V(-0.002f, 0, 0); p[5] = p0 + V(0.002f, 0, 0);
                            p[6] = p1 + V(0.0015f, 0, 0); p[7] = p1 + V(-0.0015f, 0, 0);
                            b.Hexa(p);
                        }
                    }
                    break;
                case "tanto":
                    Grip(b, Poly, -0.055f, 0.045f, 0.012f);
                    b.Sub = Metal; b.Box(V(0, 0, 0.05f), V(0.014f, 0.04f, 0.008f), 0.002f);
                    b.Sub = Metal;
                    Slab(b, 0.054f, 0.17f, 0.014f, 0.014f, -0.013f, -0.011f, 0.005f);
                    Slab(b, 0.17f, 0.205f, 0.014f, 0.012f, -0.011f, 0.010f, 0.005f);   // point cut
                    b.Sub = Dark; b.Box(V(0, 0.002f, 0.11f), V(0.0054f, 0.003f, 0.1f), 0);  // fuller
                    b.Sub = Metal; b.Sphere(V(0, 0, -0.06f), V(0.011f, 0.014f, 0.008f), Quaternion.identity, 10, 6);
                    break;
                case "bayonet":
                    Grip(b, Poly, -0.06f, 0.045f, 0.013f);
                    b.Sub = Metal; b.Box(V(0, 0, 0.05f), V(0.014f, 0.05f, 0.009f), 0.002f);
                    b.Sub = Metal;
                    b.Tube(V(0, 0.034f, 0.046f), V(0, 0.034f, 0.056f), 0.011f, 0.0075f, 14); // quillon
                    Slab(b, 0.055f, 0.2f, 0.016f, 0.012f, -0.016f, -0.006f, 0.005f);
                    Slab(b, 0.2f, 0.245f, 0.012f, -0.004f, -0.006f, -0.004f, 0.005f); // tip
                    b.Sub = Dark;
                    for (int i = 0; i < 9; i++) b.Box(V(0, 0.018f, 0.075f + i * 0.009f), V(0.004f, 0.004f, 0.004f), Quaternion.Euler(45, 0, 0), 0);
                    b.Box(V(0, 0, 0.13f), V(0.0055f, 0.004f, 0.11f), 0);
                    b.Sub = Metal; b.Box(V(0, 0, -0.065f), V(0.016f, 0.03f, 0.012f), 0.004f); // pommel
                    break;
                case "machete":
                    Grip(b, Wood, -0.07f, 0.05f, 0.013f);
                    b.Sub = Metal; b.Box(V(0, 0, 0.054f), V(0.01f, 0.036f, 0.008f), 0.002f);
                    b.Sub = Metal;
                    Slab(b, 0.058f, 0.30f, 0.014f, 0.024f, -0.018f, -0.030f, 0.004f, 0.002f);
                    Slab(b, 0.30f, 0.36f, 0.024f, 0.010f, -0.030f, -0.012f, 0.004f, 0.002f);
                    b.Sub = Dark;
                    b.Cylinder(V(0, -0.008f, -0.035f), V(0.0001f, -0.008f, -0.035f), 0.004f, 0.004f, 8, true);
                    b.Box(V(0, -0.004f, 0.20f), V(0.0045f, 0.003f, 0.20f), 0);
                    break;
                // Any id not matched above gets this model.
                default: // combat — Ka-Bar
                    Grip(b, Poly, -0.058f, 0.045f, 0.0125f);
                    b.Sub = Metal; b.Box(V(0, -0.004f, 0.05f), V(0.014f, 0.046f, 0.008f), 0.002f);
                    b.Sub = Metal;
                    Slab(b, 0.054f, 0.15f, 0.015f, 0.015f, -0.016f, -0.012f, 0.005f, 0);
                    Slab(b, 0.15f, 0.20f, 0.015f, 0.002f, -0.012f, -0.006f, 0.005f, 0);
                    Slab(b, 0.20f, 0.212f, 0.002f, -0.002f, -0.006f, -0.003f, 0.004f, 0);   // tip
                    b.Sub = Dark; b.Box(V(0, 0.004f, 0.105f), V(0.0055f, 0.004f, 0.085f), 0);
                    b.Sub = Metal; b.Box(V(0, 0, -0.063f), V(0.016f, 0.028f, 0.01f), 0.003f); // pommel
                    break;
            }
            // One sub-mesh per material index, in the order of Mats.
            b.Build("KnifeMesh", T, Mats).GetComponent<MeshRenderer>().shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            return T;
        }

        /// <summary>Grenade mesh, centred at the origin with the fuze at +Y: a ribbed body, a fuze
        /// cap, a tilted lever and the pull ring. Built once and cached.</summary>
        public static Mesh GrenadeMesh()
        {
            // Built once and then shared, so every caller gets the same Mesh instance.
            if (_grenade != null) return _grenade;
            var b = new MeshBuilder(4);
            // Literal sub indices match the constants: 1 Poly body, 2 Dark ribs, 0 Metal fuze
            // parts.
            b.Sub = 1;
            b.Sphere(V(0, 0, 0), V(0.031f, 0.036f, 0.031f), Quaternion.identity, 16, 12);
            b.Sub = 2;
            // Three ribs 0.002 tall at y -0.018, 0 and 0.018. Radius 0.032 puts them just outside
            // the 0.031 body.
            for (int i = 0; i < 3; i++)
                b.Cylinder(V(0, -0.018f + i * 0.018f, 0), V(0, -0.016f + i * 0.018f, 0), 0.032f, 0.032f, 16, false);
            b.Sub = 0;
            b.Cylinder(V(0, 0.03f, 0), V(0, 0.048f, 0), 0.011f, 0.01f, 12, true);
            b.Box(V(0.012f, 0.025f, 0), V(0.006f, 0.05f, 0.012f), Quaternion.Euler(0, 0, -12), 0.002f);
            b.Tube(V(-0.016f, 0.046f, 0), V(-0.016f, 0.046f, 0.003f), 0.009f, 0.0065f, 14);
            _grenade = b.ToMesh("Grenade");
            return _grenade;
        }
    }

    /// <summary>The loadout: which weapon is in each of the three slots, what attachments are on
    /// each weapon, and the chosen knife.</summary>
    public static class Loadout
    {
        public const int Slots = 3;  // primary, secondary, sidearm
        public static readonly string[] SlotNames = { "primary", "secondary", "sidearm" };
        public static bool Volatile;  // menu's what-you-see preview: changes don't persist
        static readonly string[] Defaults = { "mk4", "m12", "p9" };

        public static event Action Changed;

        static readonly Dictionary<string, string> _mem = new Dictionary<string, string>();

        /// <summary>
        /// In preview mode an unset key falls back to saved prefs, so the preview starts from the
        /// saved loadout.
        /// </summary>
        static string Get(string key, string fallback)
            => Volatile ? (_mem.TryGetValue(key, out var v) ? v : PlayerPrefs.GetString(key, fallback))
                        : PlayerPrefs.GetString(key, fallback);
        static void Set(string key, string value)
        {
            // Outside preview every write is saved to disk at once.
            if (Volatile) _mem[key] = value; else { PlayerPrefs.SetString(key, value); PlayerPrefs.Save(); }
        }

        public static bool SlotIsSidearm(int slot) => slot == 2;

        public static string WeaponId(int slot)
        {
            // slot must be 0 to 2, since Defaults has three entries.
            var id = Get("graphite.loadout." + slot, Defaults[slot]);
            // Defend against a stale PlayerPrefs value or a removed weapon. Never cross lanes:
            // a removed sidearm re-defaults to its sidearm, not a lane weapon the slot can't hold.
            var def = WeaponCatalog.Get(id);
            return def.id == id && def.sidearm == SlotIsSidearm(slot) ? id : Defaults[slot];
        }
        public static void SetWeapon(int slot, string id)
        {
            // The primary and secondary lanes are interchangeable: picking the other lane's weapon
            // swaps them, so the same weapon never occupies both lanes. The sidearm is outside the swap.
            if (!SlotIsSidearm(slot))
            {
                int other = slot == 0 ? 1 : 0;
                // WeaponId(slot) is read before the slot is overwritten below. Example: with
                // primary mk4 and secondary m12, choosing m12 for primary writes mk4 to secondary,
                // then m12 to primary.
                if (WeaponId(other) == id) Set("graphite.loadout." + other, WeaponId(slot));
            }
            Set("graphite.loadout." + slot, id);
            Changed?.Invoke();
        }

        public static string Attachment(WeaponDef def, AttachmentSlot slot)
        {
            if (!def.Has(slot)) return null;
            var id = Get($"graphite.att.{def.id}.{slot}", def.Default(slot));
            // A stored id that is not among this slot's options reads back as the default. Null is
            // returned when the weapon lacks the slot.
            return Array.IndexOf(def.options[slot], id) < 0 ? def.Default(slot) : id;
        }
        public static void SetAttachment(WeaponDef def, AttachmentSlot slot, string id)
        {
            // Stored as given; Attachment checks it on read.
            Set($"graphite.att.{def.id}.{slot}", id);
            Changed?.Invoke();
        }

        public static Dictionary<AttachmentSlot, string> Attachments(WeaponDef def)
        {
            var d = new Dictionary<AttachmentSlot, string>();
            foreach (var slot in def.options.Keys) d[slot] = Attachment(def, slot);
            return d;
        }

        /// <summary>Resolved stat block for a weapon with the player's chosen attachments.</summary>
        public static WeaponStats Stats(WeaponDef def) => WeaponStats.Compute(def, Attachments(def));

        public static WeaponDef Def(int slot) => WeaponCatalog.Get(WeaponId(slot));

        // Knife in the knife slot.
        public static string KnifeId
        {
            // Reads and writes both pass through KnifeCatalog.Get, so the id stored and returned
            // is always one the catalog resolved to.
            get => KnifeCatalog.Get(Get("graphite.loadout.knife", "combat")).id;
            set { Set("graphite.loadout.knife", KnifeCatalog.Get(value).id); Changed?.Invoke(); }
        }
        public static KnifeDef Knife => KnifeCatalog.Get(KnifeId);

        /// <summary>Every loadout key and the player's raw current value for each (null = unset),
        /// so the menu's what-you-see preview can put them all back exactly as they were.</summary>
        public static Dictionary<string, string> Snapshot()
        {
            var keys = new List<string>();
            for (int i = 0; i < Slots; i++) keys.Add("graphite.loadout." + i);
            keys.Add("graphite.loadout.knife");
            foreach (var w in WeaponCatalog.Weapons)
                foreach (AttachmentSlot s in Enum.GetValues(typeof(AttachmentSlot))) keys.Add($"graphite.att.{w.id}.{s}");
            var d = new Dictionary<string, string>();
            // Reads PlayerPrefs directly, not through Get, so in-memory preview values are not
            // captured. Every enum value gets a key for every weapon, even slots a weapon lacks.
            foreach (var k in keys) d[k] = PlayerPrefs.HasKey(k) ? PlayerPrefs.GetString(k) : null;
            return d;
        }

        public static void Restore(Dictionary<string, string> snapshot)
        {
            foreach (var kv in snapshot)
            {
                // A null value means the key was unset; deleting it lets the defaults apply again.
                // Restore writes PlayerPrefs whatever Volatile is and leaves the in-memory preview
                // values as they are.
                if (kv.Value == null) PlayerPrefs.DeleteKey(kv.Key);
                else PlayerPrefs.SetString(kv.Key, kv.Value);
            }
            PlayerPrefs.Save();
            Changed?.Invoke();
        }
    }

    /// <summary>A small keyframe track: keys kept sorted by time and evaluated with a cubic
    /// Hermite curve.</summary>
    public class Track
    {
        readonly List<float> _t = new List<float>();
        readonly List<Vector3> _v = new List<Vector3>();
        public int Count => _t.Count;
        public Track Key(float time, Vector3 value)
        {
            int i = _t.Count;
            while (i > 0 && _t[i - 1] > time) i--;
            _t.Insert(i, time);
            _v.Insert(i, value);
            return this;
        }
        public Track Key(float time, float x) => Key(time, new Vector3(x, 0, 0));
        public Vector3 Eval(float time)
        {
            int n = _t.Count;
            if (n == 0) return Vector3.zero;
            // Before the first key or after the last, the end value holds. An empty track yields
            // zero.
            if (time <= _t[0]) return _v[0];
            if (time >= _t[n - 1]) return _v[n - 1];
            int i = 0;
            while (i < n - 2 && time > _t[i + 1]) i++;
            // Cubic Hermite with tangents from the neighbouring keys, flat at the first and last key.
            float seg = Mathf.Max(_t[i + 1] - _t[i], 1e-5f);
            float u = (time - _t[i]) / seg;
            Vector3 v0 = _v[Mathf.Max(i - 1, 0)], v1 = _v[i], v2 = _v[i + 1], v3 = _v[Mathf.Min(i + 2, n - 1)];
            float seg0 = i > 0 ? _t[i + 1] - _t[i - 1] : seg, seg1 = i + 2 < n ? _t[i + 2] - _t[i] : seg;
            // Tangent scaled for uneven key spacing. With evenly spaced keys seg0 is 2 × seg, so
            // m1 is half of v2 - v0.
            var m1 = (v2 - v0) * (seg / Mathf.Max(seg0, 1e-5f));
            var m2 = (v3 - v1) * (seg / Mathf.Max(seg1, 1e-5f));
            if (i == 0) m1 = Vector3.zero;
            if (i + 2 >= n) m2 = Vector3.zero;
            float uu = u * u, uuu = uu * u;
            // Hermite basis: u 0 gives exactly v1 and u 1 gives v2, so the curve passes through
            // every key.
            return (2 * uuu - 3 * uu + 1) * v1 + (uuu - 2 * uu + u) * m1
                 + (-2 * uuu + 3 * uu) * v2 + (uuu - uu) * m2;
        }
    }

    /// <summary>One animation: a named set of tracks with fixed-time gameplay events on the same
    /// timeline.</summary>
    public class ProcClip
    {
        public string name;
        public float length;
        public float interruptibleAfter = float.MaxValue;
        public readonly Track pos = new Track();
        public readonly Track rot = new Track();
        public readonly Track leftPos = new Track();
        public readonly Track leftRot = new Track();
        public readonly Track magPos = new Track();
        public readonly Track magRot = new Track();
        public readonly Track bolt = new Track();
        public readonly Track charge = new Track();
        public readonly Track shell = new Track();
        public readonly Track cam = new Track();

        public readonly Track rightPos = new Track();
        public readonly Track rightRot = new Track();

        /// <summary>One attachment point for a hand, with its weight over time.</summary>
        public class Attach
        {
            public Transform target;
            public readonly Track weight = new Track();
        }

        public readonly List<Attach> leftAttach = new List<Attach>();
        public readonly List<Attach> rightAttach = new List<Attach>();

        public Track LeftTo(Transform target)
        {
            var a = new Attach { target = target };
            // A null target still gets a weight track, so keys can be chained onto it, but that
            // track is never listed and has no effect.
            if (target != null) leftAttach.Add(a);
            return a.weight;
        }
        public Track RightTo(Transform target)
        {
            var a = new Attach { target = target };
            if (target != null) rightAttach.Add(a);
            return a.weight;
        }
        public readonly Track lift = new Track();
        public readonly Track open = new Track();
        public readonly Track ejector = new Track();
        public readonly Track hammer = new Track();
        public readonly Track cylinder = new Track();
        public readonly Track lever = new Track();
        public readonly Track leftAttachPos = new Track(), leftAttachRot = new Track();
        public readonly Track rightAttachPos = new Track(), rightAttachRot = new Track();

        readonly List<(float time, Action action)> _events = new List<(float, Action)>();
        public Action onComplete;

        public ProcClip(string name, float length) { this.name = name; this.length = length; }
        public ProcClip On(float time, Action action) { _events.Add((time, action)); return this; }

        public void FireEvents(float from, float to)
        {
            for (int i = 0; i < _events.Count; i++)
            {
                float t = _events[i].time;
                // The window is open at from and closed at to, so calls over back-to-back ranges
                // fire each event once; an event exactly at from is not fired. Events fire in the
                // order they were added, not by time.
                if (t > from && t <= to) _events[i].action?.Invoke();
            }
        }
    }

    /// <summary>First-person arms: the fists follow the weapon's hand points, and each upper arm,
    /// forearm and elbow cap is placed by a two-bone solve from a fixed shoulder. Materials follow
    /// the player's outfit (glove and sleeve).</summary>
    public class ViewArms : MonoBehaviour
    {
        public WeaponHolder holder;
        Transform _fistR, _fistL, _foreR, _foreL, _upperR, _upperL, _elbowR, _elbowL;

        // Builds the pieces under the holder with the game's arm meshes (fist and forearm: glove,
        // sleeve; upper arm and elbow: sleeve), on the viewmodel's layer, then dresses them.
        void Start()
        {
            PlayerOutfit.Ensure();
            Transform Piece(GameObject go) { go.layer = Layers.IgnoreRaycast; return go.transform; }
            _fistR = Piece(WeaponModels.BuildFist("FistR", transform, false));
            _fistL = Piece(WeaponModels.BuildFist("FistL", transform, true));
            _foreR = Piece(WeaponModels.BuildForearm("ForearmR", transform, ForeLen));
            _foreL = Piece(WeaponModels.BuildForearm("ForearmL", transform, ForeLen));
            _upperR = Piece(WeaponModels.BuildUpperArm("UpperArmR", transform, UpperLen));
            _upperL = Piece(WeaponModels.BuildUpperArm("UpperArmL", transform, UpperLen));
            _elbowR = Piece(WeaponModels.BuildElbow("ElbowR", transform));
            _elbowL = Piece(WeaponModels.BuildElbow("ElbowL", transform));
            // Removed again in OnDestroy, so a destroyed rig is not dressed.
            PlayerOutfit.Changed += Dress;
            Dress();
        }

        /// <summary>
        /// LateUpdate runs after every Update, so the hand points are read where Update left them
        /// this frame.
        /// </summary>
        void LateUpdate()
        {
            var weapon = holder != null ? holder.Current : null;
            bool show = weapon != null && weapon.gameObject.activeInHierarchy && !holder.ViewmodelHidden;
            SetVisible(show);
            if (!show) return;
            float dt = Time.deltaTime;

            // Right hand grips the weapon as modelled; the left hand follows the weapon's
            // left-hand point with an added forearm twist.
            _fistR.SetPositionAndRotation(weapon.parts.rightHand.position, weapon.parts.rightHand.rotation);
            var lh = weapon.parts.leftHand;

            // Forearm twist is free on a real arm: step the fist's local-Y rotation in 7.5° stops
            // from -30° to 30° and keep the one whose cuff lines up best with the solved forearm,
            // with a small penalty for larger twists. The chosen twist is eased in.
            float best = 0f; float bestScore = float.MaxValue;
            // The 30.1 bound lets accumulated float steps still reach 30, for nine candidates. The
            // solve uses last frame's smoothed left pole, because that pole is only updated
            // further down.
            for (float twist = -30f; twist <= 30.1f; twist += 7.5f)
            {
                var r0 = lh.rotation * Quaternion.AngleAxis(twist, Vector3.up);
                // Same wrist point Arm computes, so the twist is scored against the solve that
                // will actually be drawn.
                var h = lh.position + r0 * (WristL - CuffL * Overlap);
                var e = Solve(transform.TransformPoint(ShoulderL), h, transform.TransformDirection(_poleSmoothL), out _);
                // Cost is in degrees: cuff-to-forearm misalignment plus 0.15 per degree of twist.
                // A full 30° twist must gain more than 4.5° of alignment to beat no twist.
                float a = Vector3.Angle(r0 * CuffL, e - h) + Mathf.Abs(twist) * 0.15f;
                if (a < bestScore) { bestScore = a; best = twist; }
            }
            _twistL = Mathf.Lerp(_twistL, best, Ease.Damp(10f, dt));
            _fistL.SetPositionAndRotation(lh.position, lh.rotation * Quaternion.AngleAxis(_twistL, Vector3.up));
            _poleSmoothR = Vector3.Slerp(_poleSmoothR, PoleFor(PoleR, _fistR.position), Ease.Damp(8f, dt));
            _poleSmoothL = Vector3.Slerp(_poleSmoothL, PoleFor(PoleL, _fistL.position), Ease.Damp(8f, dt));

            Arm(_fistR, WristR, CuffR, ShoulderR, _poleSmoothR, _upperR, _foreR, _elbowR);
            Arm(_fistL, WristL, CuffL, ShoulderL, _poleSmoothL, _upperL, _foreL, _elbowL);
        }

        static readonly Vector3 CuffR = new Vector3(0.16f, -0.55f, -0.82f).normalized;
        static readonly Vector3 CuffL = new Vector3(-0.16f, -0.55f, -0.82f).normalized;
        static readonly Vector3 ShoulderR = new Vector3(0.19f, -0.3f, -0.10f);
        static readonly Vector3 ShoulderL = new Vector3(-0.19f, -0.3f, -0.06f);
        static readonly Vector3 PoleR = new Vector3(0.45f, -1f, -0.15f);
        static readonly Vector3 PoleL = new Vector3(-0.45f, -1f, -0.10f);
        static readonly Vector3 WristR = new Vector3(0.021f, -0.049f, -0.082f);
        static readonly Vector3 WristL = new Vector3(-0.021f, -0.049f, -0.082f);
        const float UpperLen = 0.340f;
        const float ForeLen = 0.330f;
        const float Overlap = 0.030f;  // wrist pulled back along the fist's cuff axis
        const float MaxTwist = 30f;    // lateral forearm twist budget about the fist's local Y
        float _twistL;
        Vector3 _poleSmoothR, _poleSmoothL;

        // The elbow pole in viewmodel space: its sideways component widens as the hand is pulled
        // in and narrows as the hand nears the centre line. Renormalized because scaling x alone
        // leaves a pole that's no longer unit length.
        Vector3 PoleFor(Vector3 pole, Vector3 handWorld)
        {
            // Example: a hand at local z 0.45 and x 0 gives pull 0.5 and feed 1, so pole.x is
            // scaled by 0.9 × 0.7 = 0.63 before renormalising. At |x| ≥ 0.15 feed is 0 and there
            // is no narrowing.
            var p = transform.InverseTransformPoint(handWorld);
            float pull = Mathf.Clamp01((p.z - 0.3f) / 0.3f);  // 0 low in the grip, 1 pulled in
            float feed = 1f - Mathf.Clamp01(Mathf.Abs(p.x) / 0.15f);
            return new Vector3(pole.x * Mathf.Lerp(0.55f, 1.25f, pull) * Mathf.Lerp(1f, 0.7f, feed), pole.y, pole.z).normalized;
        }

        /// <summary>Tries the smoothed pole first, then poles swung down and then back, and keeps
        /// the elbow that sits furthest below the camera's view (scored against its field of view),
        /// stopping at the first one that is out of sight.</summary>
        Vector3 SolveHidden(Vector3 shoulderLocal, Vector3 wristWorld, Vector3 poleLocal, out float stretch)
        {
            var shoulder = transform.TransformPoint(shoulderLocal);
            // Camera.fieldOfView is vertical, matching the scoring against local y. 72° is used
            // when there is no camera.
            var fovTan = Mathf.Tan((holder != null && holder.cam != null ? holder.cam.fieldOfView : 72f) * 0.5f * Mathf.Deg2Rad);
            var best = Vector3.zero; float bestScore = float.MaxValue; stretch = 1f;
            for (int i = 0; i < 5; i++)
            {
                // Five poles: the given one slerped toward straight down by 0, 0.4 and 0.8, then
                // down slerped toward down-and-back by 0.5 and 1.
                var p = i < 3 ? Vector3.Slerp(poleLocal, Vector3.down, i * 0.4f)
                    : Vector3.Slerp(Vector3.down, new Vector3(0f, -1f, -1f).normalized, (i - 2) * 0.5f);
                var e = Solve(shoulder, wristWorld, transform.TransformDirection(p.normalized), out var s);
                var d = transform.InverseTransformPoint(e);
                // Score is the elbow's height above the lower edge of the view at its depth, plus
                // a 0.05 margin, so zero or less means out of sight. At 72° tan is about 0.727, so
                // an elbow 0.2 ahead must sit at y ≤ -0.195.
                float dist = d.y + fovTan * Mathf.Max(d.z, 0f) + 0.05f;
                if (dist < bestScore) { bestScore = dist; best = e; stretch = s; }
                if (dist <= 0f) break;
            }
            return best;
        }

        // Places the upper arm from the shoulder to the elbow and the forearm from the wrist to
        // the elbow, scaling each along its length, and sets the elbow cap between them.
        void Arm(Transform fist, Vector3 wristLocal, Vector3 cuffLocal, Vector3 shoulderLocal,
            Vector3 poleLocal, Transform upper, Transform fore, Transform elbowCap)
        {
            var wrist = fist.TransformPoint(wristLocal - cuffLocal * Overlap);
            var shoulder = transform.TransformPoint(shoulderLocal);

            var elbow = SolveHidden(shoulderLocal, wrist, poleLocal, out float stretch);

            var upDir = elbow - shoulder;
            upper.position = shoulder;
            upper.rotation = Quaternion.LookRotation(upDir, transform.up);
            // The pieces are built with UpperLen and ForeLen, so z scale is 1 at nominal length
            // and above 1 when the solve stretches the arm.
            upper.localScale = new Vector3(1f, 1f, upDir.magnitude / UpperLen);
            var foreDir = elbow - wrist;
            fore.position = wrist;
            // Rolling the forearm with fist.up ties the cuff's roll to the hand, including the
            // left hand's twist.
            fore.rotation = Quaternion.LookRotation(foreDir, fist.up);
            fore.localScale = new Vector3(1f, 1f, foreDir.magnitude / ForeLen);
            elbowCap.position = elbow;
            elbowCap.rotation = Quaternion.LookRotation(foreDir, upDir);
        }

        /// <summary>Analytic two-bone solve: returns the elbow position, bent toward the pole.
        /// stretch is above 1 when the wrist is out of reach.</summary>
        static Vector3 Solve(Vector3 shoulder, Vector3 wrist, Vector3 pole, out float stretch)
        {
            float U = UpperLen, F = ForeLen;
            var d = wrist - shoulder;
            float dist = d.magnitude;
            stretch = 1f;
            // When shoulder and wrist coincide there is no arm axis, so the elbow is put one
            // upper-arm length along the pole.
            if (dist < 1e-4f) return shoulder + pole * U;     // degenerate
            var axis = d / dist;

            // Past 0.669 the arm goes straight. The elbow is put at U * stretch, so both bones
            // lengthen by the same ratio: dist 0.804 gives stretch 1.2.
            if (dist >= U + F - 1e-3f)                 // out of reach: forearm runs along the arm
            { stretch = dist / (U + F); return shoulder + axis * (U * stretch); }
            // Raising dist changes only the triangle, not the wrist, so the real elbow-to-wrist
            // span then differs from ForeLen; Arm rescales the forearm to whatever span it
            // measures. The floor here is |0.34 - 0.33| + 0.02 = 0.03.
            dist = Mathf.Max(dist, Mathf.Abs(U - F) + 0.02f);   // triangle inequality: never fold onto the axis
            var cosA = Mathf.Clamp((U * U + dist * dist - F * F) / (2 * U * dist), -1f, 1f);
            // Bend direction: the pole with its component along the arm removed.
            var side = pole - Vector3.Dot(pole, axis) * axis;
            if (side.sqrMagnitude < 1e-6f) side = Vector3.Cross(axis, Vector3.right);
            side.Normalize();
            // Law of cosines in the shoulder-elbow-wrist triangle gives the shoulder angle. With U
            // 0.34, F 0.33 and dist 0.5, cosA ≈ 0.755, so the elbow sits 0.257 along the arm and
            // 0.223 toward the pole.
            return shoulder + axis * (U * cosA) + side * (U * Mathf.Sqrt(1f - cosA * cosA));
        }

        public string Debug()
        {
            string V(Vector3 v) => $"({v.x:F2},{v.y:F2},{v.z:F2})";
            return " elbowL " + V(transform.InverseTransformPoint(_elbowL.position)) + " elbowR " + V(transform.InverseTransformPoint(_elbowR.position));
        }

        void OnDestroy() => PlayerOutfit.Changed -= Dress;

        void Dress()
        {
            if (_fistR == null) return;
            var outfit = new Material[] { PlayerOutfit.Glove, PlayerOutfit.Sleeve };
            foreach (var t in new[] { _fistR, _fistL, _foreR, _foreL })
            {
                var m = t.GetComponent<MeshRenderer>();
                if (m != null) m.sharedMaterials = outfit;
            }
            foreach (var t in new[] { _upperR, _upperL })
            {
                var m = t.GetComponent<MeshRenderer>();
                if (m != null) m.sharedMaterials = new Material[] { PlayerOutfit.UpperSleeve };
            }
            foreach (var t in new[] { _elbowR, _elbowL })
            {
                var m = t.GetComponent<MeshRenderer>();
                if (m != null) m.sharedMaterials = new Material[] { PlayerOutfit.Sleeve };
            }
        }

        bool _visible = true;
        void SetVisible(bool v)
        {
            // SetActive is only called on a change. _visible starts true, so the first hidden
            // frame deactivates the pieces.
            if (v == _visible) return;
            _visible = v;
            foreach (var t in new[] { _fistR, _fistL, _foreR, _foreL, _upperR, _upperL, _elbowR, _elbowL })
                t.gameObject.SetActive(v);
        }
    }
}
