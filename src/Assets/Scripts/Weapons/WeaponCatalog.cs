/*
 * Defines weapon and attachment data and resolves a weapon's final stats once attachments are
 * chosen. WeaponCatalog holds the fixed list of weapons and a table of attachments keyed by id,
 * which its static constructor fills. Each weapon lists its allowed attachment ids per slot, with
 * the default first in each list. WeaponStats.Compute starts from a WeaponDef's base numbers and
 * applies every chosen attachment it finds in the catalog. Most stats are scaled by multipliers,
 * mobility and magazine size are adjusted additively, and reserve ammo is rescaled to the new
 * magazine size.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Graphite.Weapons
{
    /// <summary>
    /// Authored, per-weapon data that is shared by reference: Get and Weapons hand out the
    /// catalog's own instances, so changing a field here changes it for every caller. Field
    /// initializers act as defaults that catalog entries override one by one.
    /// </summary>
    [Serializable]
    public class WeaponDef
    {
        /// <summary>
        /// Compared with == in WeaponCatalog.Get, so matching is exact and case-sensitive; ids must
        /// be distinct, because Get returns the first match.
        /// </summary>
        public string id;
        public string displayName;
        public string category;
        public string blurb;

        public WeaponKind kind;
        public FireMode mode;
        public ReloadStyle reload;
        public ChargeStyle charge;
        public bool sidearm;

        /// <summary>
        /// Rounds per minute; FireInterval turns it into seconds per shot.
        /// </summary>
        [Header("Damage")]
        public float rpm = 600f;
        public float damage = 25f;
        public float headMultiplier = 2f;
        /// <summary>
        /// Compute copies this through unchanged, since no attachment alters pellet count.
        /// </summary>
        public int pellets = 1;                // shotgun pellets per trigger pull
        /// <summary>
        /// Compute multiplies falloffStart and falloffEnd by each attachment's rangeMul, so both
        /// move together. Example: mk4's 35 and 85 with a long barrel (1.25) become 43.75 and
        /// 106.25.
        /// </summary>
        public float falloffStart = 40f;
        public float falloffEnd = 90f;
        /// <summary>
        /// Never scaled by attachments, unlike falloffStart and falloffEnd.
        /// </summary>
        public float falloffMin = 0.6f;
        public float impactForce = 60f;

        /// <summary>
        /// Compute scales adsSpread, hipSpread and moveSpread through attachments; spreadPerShot,
        /// maxBloom and bloomRecovery are copied unchanged.
        /// </summary>
        [Header("Accuracy (degrees)")]
        public float hipSpread = 1.5f;
        public float adsSpread = 0.15f;
        public float moveSpread = 1.5f;
        public float spreadPerShot = 0.25f;
        public float maxBloom = 3.5f;
        public float bloomRecovery = 9f;

        /// <summary>
        /// magSize, startReserve and maxReserve are the base that Compute rescales.
        /// startReserve/magSize and maxReserve/magSize set the reserve-per-magazine ratios that
        /// every attachment combination keeps.
        /// </summary>
        [Header("Ammo")]
        public int magSize = 30;
        public int startReserve = 150;
        public int maxReserve = 240;
        /// <summary>
        /// Compute scales this and emptyReloadTime by the product of all attachment reloadMul
        /// values.
        /// </summary>
        public float reloadTime = 2f;          // regular reload
        public float emptyReloadTime = 2.5f;
        /// <summary>
        /// These timings are not copied into WeaponStats, so attachment reloadMul does not touch
        /// them in Compute.
        /// </summary>
        public float shellStart = 0.35f;
        public float shellInsert = 0.5f;
        public float shellEnd = 0.35f;
        public float pumpTime = 0.55f;
        public float cycleTime = 0.9f;

        [Header("Handling")]
        public float mobility = 1f;
        public float drawTime = 0.45f;
        public float holsterTime = 0.25f;
        public float adsTime = 0.2f;
        /// <summary>
        /// Used as the ADS field of view when no chosen attachment sets adsFov above zero;
        /// ironEyeRelief is the paired fallback for eyeRelief.
        /// </summary>
        public float ironFov = 60f;
        public float ironEyeRelief = 0.2f;
        public Vector3 hipPosition = new Vector3(0.115f, -0.165f, 0.27f);
        public Vector3 hipRotation = new Vector3(0f, -1.5f, 0f);
        public Vector3 leftElbow = new Vector3(-0.2f, -0.42f, 0.04f);
        public Vector3 rightElbow = new Vector3(0.26f, -0.42f, -0.06f);

        [Header("Recoil")]
        public float recoilUp = 0.6f;
        public float recoilSide = 0.25f;
        public Vector3 kickPosition = new Vector3(0, 0.004f, -0.032f);
        public Vector3 kickRotation = new Vector3(2.4f, 0.9f, 2.5f);
        public Vector3 cameraKick = new Vector3(0.9f, 0.3f, 0.6f);
        public float shake = 0.07f;
        public float fovPunch = -0.6f;

        /// <summary>
        /// Only read from WeaponDef; WeaponStats carries loudness and flashScale but not the sound
        /// name.
        /// </summary>
        [Header("FX")]
        public string fireSound = "rifle";
        public float flashScale = 1f;

        // attachment ids per slot, the first one is the default
        public Dictionary<AttachmentSlot, string[]> options = new Dictionary<AttachmentSlot, string[]>();

        /// <summary>
        /// Seconds between shots. Example: 750 rpm gives 60/750 = 0.08 s and 45 rpm gives about
        /// 1.33 s. Mathf.Max clamps rpm below 1 up to 1, so the interval is at most 60 s and never
        /// divides by zero.
        /// </summary>
        public float FireInterval => 60f / Mathf.Max(1f, rpm);

        /// <summary>
        /// True only when the slot is present in options with at least one id. Opts leaves out
        /// slots passed as null, so, for example, Twin 12 reports no Optic or Underbarrel slot.
        /// </summary>
        public bool Has(AttachmentSlot slot) => options.ContainsKey(slot) && options[slot].Length > 0;
        /// <summary>
        /// The first id in the slot's list, or null when Has is false. Callers must handle null for
        /// slots the weapon lacks.
        /// </summary>
        public string Default(AttachmentSlot slot) => Has(slot) ? options[slot][0] : null;
    }

    /// <summary>
    /// Every multiplier defaults to 1 and mobility and magAdd default to 0. An entry that only sets
    /// id, slot and text, such as "iron" or "stdmag", therefore leaves every stat unchanged in
    /// Compute.
    /// </summary>
    public class AttachmentDef
    {
        public string id;
        public AttachmentSlot slot;
        public string name;
        public string blurb;

        // multipliers folded into WeaponStats.Compute
        public float mobility;          // additive
        public int magAdd;              // flat
        /// <summary>
        /// Zero means "keep the current ADS field of view". Any value above zero replaces adsFov
        /// and eyeRelief outright instead of scaling them.
        /// </summary>
        public float adsFov;
        public float eyeRelief;
        public bool scopeOverlay;
        public bool laser;
        /// <summary>
        /// Applied to both falloff distances. The default of 1 keeps range as authored.
        /// </summary>
        public float rangeMul = 1f;
        public float spreadMul = 1f;
        public float hipSpreadMul = 1f;
        public float moveSpreadMul = 1f;
        public float recoilMul = 1f;
        public float recoilSideMul = 1f;
        public float adsTimeMul = 1f;
        public float reloadMul = 1f;
        public float drawMul = 1f;
        public float magMul = 1f;
        public float flashMul = 1f;
        /// <summary>
        /// Multiplied into WeaponStats.loudness. A single attachment below 0.6 also sets
        /// suppressed, so the suppressor (0.35) counts and the compensator (1.1) does not.
        /// </summary>
        public float loudness = 1f;
    }

    // Resolved stat sheet of a weapon with its chosen attachments applied.
    public class WeaponStats
    {
        public float damage;
        public float rpm;
        public float headMultiplier;
        public int pellets;
        public float falloffStart, falloffEnd, falloffMin;
        public float impactForce;

        public float hipSpread, adsSpread, moveSpread, spreadPerShot, maxBloom, bloomRecovery;

        public int magSize;
        public int startReserve, maxReserve;
        /// <summary>
        /// Product of the chosen attachments' reloadMul values, already applied to reloadTime and
        /// emptyReloadTime, and kept as its own field.
        /// </summary>
        public float reloadMul;
        public float reloadTime;
        public float emptyReloadTime;

        public float mobility;
        public float adsTime;
        /// <summary>
        /// Starts as the weapon's ironFov and is overwritten by an optic with adsFov above zero.
        /// Example: holo on the MK4 gives 52 instead of 60.
        /// </summary>
        public float adsFov;
        public float eyeRelief;
        public float drawTime;

        /// <summary>
        /// No WeaponDef counterpart; starts at 1 and collects a softened recoil factor from each
        /// attachment.
        /// </summary>
        public float recoilUp, recoilSide, kickMul;

        public float flashScale;
        public float loudness;

        public bool scopeOverlay;
        public bool laser;
        /// <summary>
        /// Set only by Compute, from any single attachment whose loudness is under 0.6, not from
        /// the combined loudness.
        /// </summary>
        public bool suppressed;

        /// <summary>
        /// Same formula as WeaponDef.FireInterval. Compute copies rpm unchanged, so the two agree
        /// for the same weapon.
        /// </summary>
        public float FireInterval => 60f / Mathf.Max(1f, rpm);

        /// <summary>
        /// Builds a fresh sheet on every call and does not change d or the catalog entries. Entries
        /// in chosen are looked up by id only; ids not in the catalog are skipped. The slot key is
        /// not compared with the attachment's own slot or with d.options. Because chosen is keyed
        /// by slot, each slot adds at most one attachment.
        /// </summary>
        public static WeaponStats Compute(WeaponDef d, IDictionary<AttachmentSlot, string> chosen)
        {
            // Starts from the base values. Accumulators that attachments multiply (reloadMul,
            // kickMul, loudness) start at 1, and adsFov and eyeRelief start from the iron-sight
            // values.
            var s = new WeaponStats
            {
                damage = d.damage, rpm = d.rpm, headMultiplier = d.headMultiplier,
                pellets = d.pellets, falloffStart = d.falloffStart, falloffEnd = d.falloffEnd, falloffMin = d.falloffMin,
                impactForce = d.impactForce,
                hipSpread = d.hipSpread, adsSpread = d.adsSpread, moveSpread = d.moveSpread,
                spreadPerShot = d.spreadPerShot, maxBloom = d.maxBloom, bloomRecovery = d.bloomRecovery,
                reloadMul = 1f,
                mobility = d.mobility, adsTime = d.adsTime, adsFov = d.ironFov, eyeRelief = d.ironEyeRelief, drawTime = d.drawTime,
                recoilUp = d.recoilUp, recoilSide = d.recoilSide, kickMul = 1f,
                flashScale = d.flashScale, loudness = 1f
            };

            // Magazine changes are collected here and applied once after the loop. Multipliers
            // therefore act on the base size before flat additions, whatever order the attachments
            // come in.
            float magScale = 1f;
            int magAdd = 0;

            // Every update in the loop is a product, sum or OR, which gives the same result in any
            // iteration order, with one exception. adsFov takes its value from the last attachment
            // with adsFov above zero. Only optics set it here, so at most one applies.
            foreach (var kv in chosen)
            {
                var a = WeaponCatalog.Attachment(kv.Value);
                // An unrecognised id is ignored rather than failing, so the weapon keeps base
                // values for that slot.
                if (a == null) continue;
                s.falloffStart *= a.rangeMul;
                s.falloffEnd *= a.rangeMul;
                s.adsSpread  *= a.spreadMul;
                // Hip spread takes both the general spreadMul and the hip-only factor. Example: a
                // short barrel gives 1.15 × 0.85 = 0.9775 at the hip but 1.15 when aiming. A laser
                // gives 0.75 at the hip only.
                s.hipSpread  *= a.spreadMul * a.hipSpreadMul;
                s.moveSpread *= a.moveSpreadMul;
                s.recoilUp   *= a.recoilMul;
                s.recoilSide *= a.recoilMul * a.recoilSideMul;
                // Only 70 percent of each recoil change is passed to kickMul: Lerp(1, 0.8, 0.7) =
                // 0.86 for a compensator and 0.825 for a brake. The factors multiply across
                // attachments.
                s.kickMul    *= Mathf.Lerp(1f, a.recoilMul, 0.7f);
                s.adsTime    *= a.adsTimeMul;
                s.reloadMul  *= a.reloadMul;
                s.drawTime   *= a.drawMul;
                // Mobility is additive, not scaled. Example: MK4 0.96 with a drum (−0.06) and a
                // skeleton stock (+0.04) gives 0.94.
                s.mobility   += a.mobility;
                magScale     *= a.magMul;
                magAdd       += a.magAdd;
                s.flashScale *= a.flashMul;
                s.loudness   *= a.loudness;
                // Replaces rather than scales, and moves eyeRelief together with adsFov, so the
                // two always come from the same sight.
                if (a.adsFov > 0f) { s.adsFov = a.adsFov; s.eyeRelief = a.eyeRelief; }
                s.scopeOverlay |= a.scopeOverlay;
                s.laser        |= a.laser;
                // ORs within each boolean, so any one attachment is enough to turn a flag on;
                // nothing turns it back off.
                s.suppressed   |= a.loudness < 0.6f;
            }

            // Scale, round, then add, with a floor of one round. Example: Vektor with a light mag
            // gives 20 × 0.67 = 13.4, rounded to 13. M12 with the long tube gives 6 × 1 + 2 = 8.
            // Mathf.RoundToInt sends exact halves to the even integer.
            s.magSize = Mathf.Max(1, Mathf.RoundToInt(d.magSize * magScale) + magAdd);
            // reserve keeps the authored reserve-per-magazine ratio
            float resMul = (float)d.startReserve / d.magSize;
            s.startReserve = Mathf.RoundToInt(resMul * s.magSize);
            // Divides before multiplying, in float, so the ratio is kept before rounding.
            s.maxReserve = Mathf.RoundToInt((float)d.maxReserve / d.magSize * s.magSize);
            // Uses the accumulated multiplier. Example: MK4 with an extended mag gives 2 × 1.1 =
            // 2.2 s, and 2.6 × 1.1 = 2.86 s when empty.
            s.reloadTime = d.reloadTime * s.reloadMul;
            s.emptyReloadTime = d.emptyReloadTime * s.reloadMul;
            return s;
        }
    }

    // Every weapon and attachment in the game. Weapons run in WeaponKind order: the armory cycles them
    // in this order and online play sends a weapon as its index here.
    public static class WeaponCatalog
    {
        /// <summary>
        /// Seven primaries and three sidearms, in the order ForSlot and Weapons return them. The
        /// first entry is what Get returns for an unknown id. Each options string goes through
        /// Opts, so the six positions must follow AttachmentSlot order.
        /// </summary>
        static readonly List<WeaponDef> _weapons = new List<WeaponDef>
        {
            new WeaponDef { id = "mk4", displayName = "MK4", category = "carbine", blurb = "does a bit of everything. the one you start with",
                kind = WeaponKind.Carbine, mode = FireMode.Auto, reload = ReloadStyle.Rifle, charge = ChargeStyle.RearHandle,
                rpm = 750f, damage = 26f, falloffStart = 35f, falloffEnd = 85f, magSize = 30, startReserve = 150, maxReserve = 270,
                reloadTime = 2f, emptyReloadTime = 2.6f, mobility = 0.96f, adsTime = 0.22f, recoilUp = 0.65f,
                options = Opts("iron reddot holo acog", "birdcage suppressor compensator brake", "stdbarrel short long",
                               "stdmag ext drum light fast", "nounder vgrip agrip laser", "stdstock heavy skeleton") },
            new WeaponDef { id = "vektor", displayName = "Vektor", category = "battle rifle", blurb = "slow, heavy rounds. leans into your shoulder",
                kind = WeaponKind.BattleRifle, mode = FireMode.Auto, reload = ReloadStyle.Rifle, charge = ChargeStyle.SideLever,
                rpm = 560f, damage = 38f, falloffStart = 55f, falloffEnd = 120f, falloffMin = 0.65f, impactForce = 90f, hipSpread = 2f,
                magSize = 20, startReserve = 100, maxReserve = 180, reloadTime = 2.3f, emptyReloadTime = 2.9f, mobility = 0.9f,
                adsTime = 0.27f, recoilUp = 1.1f, recoilSide = 0.35f, shake = 0.09f, fireSound = "battle", flashScale = 1.2f,
                options = Opts("iron reddot holo acog", "birdcage suppressor compensator brake", "stdbarrel short long",
                               "stdmag ext light fast", "nounder vgrip agrip laser", "stdstock heavy skeleton") },
            new WeaponDef { id = "stinger", displayName = "Stinger", category = "smg", blurb = "sprays fast. keep it close",
                kind = WeaponKind.SMG, mode = FireMode.Auto, reload = ReloadStyle.Rifle, charge = ChargeStyle.SideLever,
                rpm = 900f, damage = 19f, headMultiplier = 1.6f, falloffStart = 18f, falloffEnd = 45f, falloffMin = 0.5f, hipSpread = 1.1f,
                adsSpread = 0.3f, magSize = 32, startReserve = 192, maxReserve = 320, reloadTime = 1.8f, emptyReloadTime = 2.2f,
                mobility = 1.04f, adsTime = 0.16f, recoilUp = 0.4f, fireSound = "smg", flashScale = 0.8f,
                options = Opts("iron reddot holo", "lugs suppressor compensator", "stdbarrel short long",
                               "stdmag ext drum fast", "nounder vgrip agrip laser", "stdstock heavy skeleton") },
            new WeaponDef { id = "dmr", displayName = "DMR", category = "marksman rifle", blurb = "one careful shot at a time",
                kind = WeaponKind.DMR, mode = FireMode.Semi, reload = ReloadStyle.Rifle, charge = ChargeStyle.RearHandle,
                rpm = 300f, damage = 48f, headMultiplier = 2.2f, falloffStart = 70f, falloffEnd = 160f, falloffMin = 0.7f, impactForce = 100f,
                hipSpread = 2.5f, adsSpread = 0.05f, spreadPerShot = 0.6f, magSize = 15, startReserve = 60, maxReserve = 120,
                reloadTime = 2.2f, emptyReloadTime = 2.8f, mobility = 0.9f, adsTime = 0.28f, recoilUp = 1.6f, recoilSide = 0.3f,
                shake = 0.1f, fireSound = "dmr", flashScale = 1.2f,
                options = Opts("acog iron reddot sniper8", "brake suppressor compensator", "stdbarrel short long",
                               "stdmag ext fast", "nounder vgrip laser", "stdstock heavy skeleton") },
            new WeaponDef { id = "longbow", displayName = "Longbow", category = "sniper rifle", blurb = "bolt action. one shot, one line through them",
                kind = WeaponKind.Sniper, mode = FireMode.Bolt, reload = ReloadStyle.Rifle, charge = ChargeStyle.Bolt,
                rpm = 45f, damage = 110f, headMultiplier = 3f, falloffStart = 150f, falloffEnd = 260f, falloffMin = 0.8f, impactForce = 180f,
                hipSpread = 6.5f, adsSpread = 0.02f, moveSpread = 4f, magSize = 5, startReserve = 25, maxReserve = 40,
                reloadTime = 2.8f, emptyReloadTime = 3.4f, mobility = 0.84f, adsTime = 0.3f, recoilUp = 4.5f, recoilSide = 0.6f,
                shake = 0.15f, fireSound = "sniper", flashScale = 1.5f,
                options = Opts("sniper8 acog", "crown suppressor brake", "stdbarrel short long",
                               "stdmag ext fast", "nounder laser", "stdstock heavy skeleton") },
            new WeaponDef { id = "m12", displayName = "M12", category = "pump shotgun", blurb = "pump it, point it, done",
                kind = WeaponKind.PumpShotgun, mode = FireMode.Pump, reload = ReloadStyle.Tube, charge = ChargeStyle.None,
                rpm = 75f, damage = 14f, headMultiplier = 1.5f, pellets = 8, falloffStart = 8f, falloffEnd = 22f, falloffMin = 0.35f,
                impactForce = 140f, hipSpread = 4.5f, adsSpread = 2.6f, moveSpread = 1.2f, spreadPerShot = 0.4f, maxBloom = 1.5f,
                magSize = 6, startReserve = 24, maxReserve = 48, reloadTime = 3.2f, emptyReloadTime = 3.6f, mobility = 0.92f,
                adsTime = 0.24f, recoilUp = 2.6f, recoilSide = 0.6f, shake = 0.14f, fireSound = "shotgun", flashScale = 1.4f,
                options = Opts("iron reddot holo", "nomuzzle choke suppressor", "stdbarrel short long",
                               "stdmag tube", "nounder laser", "stdstock heavy skeleton") },
            new WeaponDef { id = "twin12", displayName = "Twin 12", category = "double barrel", blurb = "two barrels, two chances",
                kind = WeaponKind.DoubleBarrel, mode = FireMode.Break, reload = ReloadStyle.Break, charge = ChargeStyle.None,
                rpm = 240f, damage = 15f, headMultiplier = 1.5f, pellets = 9, falloffStart = 7f, falloffEnd = 20f, falloffMin = 0.3f,
                impactForce = 160f, hipSpread = 5f, adsSpread = 3f, moveSpread = 1.2f, spreadPerShot = 0.4f, maxBloom = 1.5f,
                magSize = 2, startReserve = 20, maxReserve = 40, reloadTime = 2.4f, emptyReloadTime = 2.4f, mobility = 0.95f,
                adsTime = 0.22f, recoilUp = 3.2f, recoilSide = 0.7f, shake = 0.16f, fireSound = "shotgun", flashScale = 1.5f,
                options = Opts(null, "nomuzzle choke", "stdbarrel sawn", "stdmag speed", null, "stdstock heavy skeleton") },
            new WeaponDef { id = "p9", displayName = "P9", category = "pistol", blurb = "the trusty backup", sidearm = true,
                kind = WeaponKind.Pistol, mode = FireMode.Semi, reload = ReloadStyle.Pistol, charge = ChargeStyle.Slide,
                rpm = 420f, damage = 24f, falloffStart = 20f, falloffEnd = 50f, falloffMin = 0.55f, hipSpread = 1.2f, adsSpread = 0.2f,
                magSize = 15, startReserve = 60, maxReserve = 120, reloadTime = 1.5f, emptyReloadTime = 1.9f, mobility = 1.06f,
                drawTime = 0.3f, adsTime = 0.14f, ironEyeRelief = 0.3f, recoilUp = 0.9f, fireSound = "pistol", flashScale = 0.7f,
                options = Opts("iron minidot", "nomuzzle suppressor compensator", null, "stdmag ext drum", "nounder laser", null) },
            new WeaponDef { id = "vespa", displayName = "Vespa", category = "machine pistol", blurb = "a pistol that forgot to stop", sidearm = true,
                kind = WeaponKind.MachinePistol, mode = FireMode.Auto, reload = ReloadStyle.Pistol, charge = ChargeStyle.Slide,
                rpm = 1000f, damage = 16f, headMultiplier = 1.6f, falloffStart = 12f, falloffEnd = 32f, falloffMin = 0.5f, hipSpread = 1.8f,
                adsSpread = 0.35f, maxBloom = 4.5f, magSize = 20, startReserve = 100, maxReserve = 160, reloadTime = 1.6f,
                emptyReloadTime = 2f, mobility = 1.06f, drawTime = 0.3f, adsTime = 0.14f, ironEyeRelief = 0.3f, recoilUp = 0.5f,
                recoilSide = 0.4f, fireSound = "pistol", flashScale = 0.6f,
                options = Opts("iron minidot", "nomuzzle suppressor compensator", null, "stdmag ext drum", "nounder laser", null) },
            new WeaponDef { id = "warden", displayName = "Warden", category = "revolver", blurb = "six heavy ones, then a slow reload", sidearm = true,
                kind = WeaponKind.Revolver, mode = FireMode.Revolver, reload = ReloadStyle.Revolver, charge = ChargeStyle.None,
                rpm = 160f, damage = 55f, headMultiplier = 2.2f, falloffStart = 25f, falloffEnd = 60f, impactForce = 110f, hipSpread = 1.6f,
                adsSpread = 0.12f, magSize = 6, startReserve = 30, maxReserve = 60, reloadTime = 2.6f, emptyReloadTime = 2.6f,
                mobility = 1.03f, drawTime = 0.35f, adsTime = 0.16f, ironEyeRelief = 0.3f, recoilUp = 2.4f, recoilSide = 0.5f,
                shake = 0.1f, fireSound = "revolver", flashScale = 1.1f,
                options = Opts(null, "nomuzzle compensator", "stdbarrel short long", null, "nounder laser", null) },
        };

        /// <summary>
        /// Filled once by the static constructor below. C# runs that constructor before any static
        /// member is first used, so Attachment and Compute always see the full table.
        /// </summary>
        static readonly Dictionary<string, AttachmentDef> _attachments = new Dictionary<string, AttachmentDef>();

        /// <summary>
        /// Dictionary.Add throws on a repeated id, which would make the static constructor fail.
        /// Every attachment id must therefore be unique across all slots.
        /// </summary>
        static WeaponCatalog()
        {
            // An attachment's own slot field is separate from where weapons list it in Opts.
            // Compute goes by id alone.
            foreach (var a in new[]
            {
                new AttachmentDef { id = "iron", slot = AttachmentSlot.Optic, name = "iron sights", blurb = "what it came with. honest" },
                new AttachmentDef { id = "reddot", slot = AttachmentSlot.Optic, name = "red dot", blurb = "a dot. put it on them",
                    adsFov = 54f, eyeRelief = 0.24f, adsTimeMul = 1.05f },
                new AttachmentDef { id = "holo", slot = AttachmentSlot.Optic, name = "holo", blurb = "big window, quick eyes",
                    adsFov = 52f, eyeRelief = 0.24f, adsTimeMul = 1.08f, spreadMul = 0.95f },
                new AttachmentDef { id = "acog", slot = AttachmentSlot.Optic, name = "4x scope", blurb = "sees far, aims slow",
                    adsFov = 30f, eyeRelief = 0.14f, adsTimeMul = 1.25f, spreadMul = 0.8f, mobility = -0.01f },
                new AttachmentDef { id = "sniper8", slot = AttachmentSlot.Optic, name = "8x scope", blurb = "for the very far away",
                    adsFov = 9f, eyeRelief = 0.1f, scopeOverlay = true, adsTimeMul = 1.4f, spreadMul = 0.8f, mobility = -0.02f },
                new AttachmentDef { id = "minidot", slot = AttachmentSlot.Optic, name = "mini dot", blurb = "a tiny dot on the slide",
                    adsFov = 56f, eyeRelief = 0.3f, adsTimeMul = 1.05f },
                new AttachmentDef { id = "nomuzzle", slot = AttachmentSlot.Muzzle, name = "bare muzzle", blurb = "nothing on the end" },
                new AttachmentDef { id = "birdcage", slot = AttachmentSlot.Muzzle, name = "flash hider", blurb = "hides the flash a bit", flashMul = 0.7f },
                new AttachmentDef { id = "crown", slot = AttachmentSlot.Muzzle, name = "target crown", blurb = "clean cut, nothing added" },
                new AttachmentDef { id = "lugs", slot = AttachmentSlot.Muzzle, name = "barrel lugs", blurb = "stock lugs, nothing fancy" },
                new AttachmentDef { id = "suppressor", slot = AttachmentSlot.Muzzle, name = "suppressor", blurb = "shh. less noise, less reach",
                    loudness = 0.35f, flashMul = 0.2f, rangeMul = 0.9f, recoilMul = 0.92f, adsTimeMul = 1.06f, mobility = -0.02f },
                new AttachmentDef { id = "compensator", slot = AttachmentSlot.Muzzle, name = "compensator", blurb = "holds the muzzle down",
                    recoilMul = 0.8f, flashMul = 1.2f, loudness = 1.1f },
                new AttachmentDef { id = "brake", slot = AttachmentSlot.Muzzle, name = "muzzle brake", blurb = "kills the kick, wakes the neighbours",
                    recoilMul = 0.75f, recoilSideMul = 1.1f, flashMul = 1.3f, loudness = 1.25f },
                new AttachmentDef { id = "choke", slot = AttachmentSlot.Muzzle, name = "choke", blurb = "tighter spread, longer reach",
                    spreadMul = 0.75f, rangeMul = 1.2f },
                new AttachmentDef { id = "stdbarrel", slot = AttachmentSlot.Barrel, name = "standard barrel", blurb = "factory length" },
                new AttachmentDef { id = "long", slot = AttachmentSlot.Barrel, name = "long barrel", blurb = "more reach, more heft",
                    rangeMul = 1.25f, spreadMul = 0.9f, adsTimeMul = 1.1f, mobility = -0.03f },
                new AttachmentDef { id = "short", slot = AttachmentSlot.Barrel, name = "short barrel", blurb = "handy up close, wild far off",
                    rangeMul = 0.8f, spreadMul = 1.15f, hipSpreadMul = 0.85f, adsTimeMul = 0.9f, mobility = 0.03f },
                new AttachmentDef { id = "sawn", slot = AttachmentSlot.Barrel, name = "sawn-off", blurb = "ugly, short, very close",
                    rangeMul = 0.7f, spreadMul = 1.35f, adsTimeMul = 0.85f, drawMul = 0.8f, mobility = 0.05f },
                new AttachmentDef { id = "stdmag", slot = AttachmentSlot.Magazine, name = "standard mag", blurb = "as issued" },
                new AttachmentDef { id = "ext", slot = AttachmentSlot.Magazine, name = "extended mag", blurb = "more rounds, slower swap",
                    magMul = 1.5f, reloadMul = 1.1f, adsTimeMul = 1.03f, mobility = -0.02f },
                new AttachmentDef { id = "drum", slot = AttachmentSlot.Magazine, name = "drum", blurb = "a lot of rounds. heavy",
                    magMul = 2f, reloadMul = 1.35f, adsTimeMul = 1.12f, mobility = -0.06f },
                new AttachmentDef { id = "light", slot = AttachmentSlot.Magazine, name = "light mag", blurb = "fewer rounds, quicker hands",
                    magMul = 0.67f, reloadMul = 0.85f, adsTimeMul = 0.95f, mobility = 0.03f },
                new AttachmentDef { id = "fast", slot = AttachmentSlot.Magazine, name = "pull-tab mag", blurb = "a loop to yank. faster reloads",
                    reloadMul = 0.8f },
                new AttachmentDef { id = "tube", slot = AttachmentSlot.Magazine, name = "long tube", blurb = "two more shells under the barrel",
                    magAdd = 2, mobility = -0.02f },
                new AttachmentDef { id = "speed", slot = AttachmentSlot.Magazine, name = "shell holder", blurb = "spares on the stock, quicker reloads",
                    reloadMul = 0.8f },
                new AttachmentDef { id = "nounder", slot = AttachmentSlot.Underbarrel, name = "nothing", blurb = "bare handguard" },
                new AttachmentDef { id = "vgrip", slot = AttachmentSlot.Underbarrel, name = "vertical grip", blurb = "steadier up and down",
                    recoilMul = 0.85f, mobility = -0.01f },
                new AttachmentDef { id = "agrip", slot = AttachmentSlot.Underbarrel, name = "angled grip", blurb = "snappier aim",
                    adsTimeMul = 0.88f, recoilMul = 0.95f },
                new AttachmentDef { id = "laser", slot = AttachmentSlot.Underbarrel, name = "laser", blurb = "a red line. steadier from the hip",
                    laser = true, hipSpreadMul = 0.75f, moveSpreadMul = 0.85f },
                new AttachmentDef { id = "stdstock", slot = AttachmentSlot.Stock, name = "standard stock", blurb = "fits most shoulders" },
                new AttachmentDef { id = "heavy", slot = AttachmentSlot.Stock, name = "heavy stock", blurb = "planted. slow to swing",
                    recoilMul = 0.85f, spreadMul = 0.9f, adsTimeMul = 1.1f, drawMul = 1.1f, mobility = -0.04f },
                new AttachmentDef { id = "skeleton", slot = AttachmentSlot.Stock, name = "skeleton stock", blurb = "light and quick, kicks more",
                    recoilMul = 1.15f, moveSpreadMul = 0.9f, adsTimeMul = 0.88f, mobility = 0.04f },
            })
                _attachments.Add(a.id, a);
        }

        /// <summary>
        /// Read-only view of the live list. Indices match the order given in the list initializer
        /// above.
        /// </summary>
        public static IReadOnlyList<WeaponDef> Weapons => _weapons;

        // An unknown id gets the first weapon, never null: Loadout checks the id it gets back.
        public static WeaponDef Get(string id)
        {
            // Linear scan with an exact string match; the first weapon with that id wins.
            foreach (var w in _weapons) if (w.id == id) return w;
            // The catalog's first entry, the MK4.
            return _weapons[0];
        }

        /// <summary>
        /// Returns null for ids that are not in the table; Compute relies on this to skip them.
        /// </summary>
        public static AttachmentDef Attachment(string id) =>
            _attachments.TryGetValue(id, out var a) ? a : null;

        /// <summary>
        /// Lazy and in catalog order. true yields P9, Vespa and Warden, and false yields the seven
        /// other weapons. The list is walked again each time the result is enumerated.
        /// </summary>
        public static IEnumerable<WeaponDef> ForSlot(bool sidearm)
        {
            // Filters on the sidearm flag only, so each weapon falls into exactly one of the two
            // groups.
            foreach (var w in _weapons) if (w.sidearm == sidearm) yield return w;
        }

        // Attachment ids per slot in AttachmentSlot order, space-separated, the first the default; null = no slot.
        static Dictionary<AttachmentSlot, string[]> Opts(params string[] perSlot)
        {
            // The argument position becomes the slot through an int cast. Position 0 maps to the
            // first AttachmentSlot value, and so on.
            var d = new Dictionary<AttachmentSlot, string[]>();
            // A null entry adds no key, which is how weapons without a slot get Has() == false.
            // Split(' ') turns "iron reddot holo acog" into four ids, with the default first.
            for (int i = 0; i < perSlot.Length; i++)
                if (perSlot[i] != null) d[(AttachmentSlot)i] = perSlot[i].Split(' ');
            // Each weapon gets its own new dictionary, so entries do not share option arrays.
            return d;
        }
    }
}
