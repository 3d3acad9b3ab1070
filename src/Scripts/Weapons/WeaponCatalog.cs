using System;
using System.Collections.Generic;
using UnityEngine;

namespace Graphite.Weapons
{
    [Serializable]
    public class WeaponDef
    {
        public string id;
        public string displayName;
        public string category;
        public string blurb;

        public WeaponKind kind;
        public FireMode mode;
        public ReloadStyle reload;
        public ChargeStyle charge;
        public bool sidearm;

        [Header("Damage")]
        public float rpm = 600f;
        public float damage = 25f;
        public float headMultiplier = 2f;
        public int pellets = 1;                // shotgun pellets per trigger pull
        public float falloffStart = 40f;
        public float falloffEnd = 90f;
        public float falloffMin = 0.6f;
        public float impactForce = 60f;

        [Header("Accuracy (degrees)")]
        public float hipSpread = 1.5f;
        public float adsSpread = 0.15f;
        public float moveSpread = 1.5f;
        public float spreadPerShot = 0.25f;
        public float maxBloom = 3.5f;
        public float bloomRecovery = 9f;

        [Header("Ammo")]
        public int magSize = 30;
        public int startReserve = 150;
        public int maxReserve = 240;
        public float reloadTime = 2f;          // regular reload
        public float emptyReloadTime = 2.5f;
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

        [Header("FX")]
        public string fireSound = "rifle";
        public float flashScale = 1f;

        // attachment ids per slot, the first one is the default
        public Dictionary<AttachmentSlot, string[]> options = new Dictionary<AttachmentSlot, string[]>();

        public float FireInterval => 60f / Mathf.Max(1f, rpm);

        public bool Has(AttachmentSlot slot) => options.ContainsKey(slot) && options[slot].Length > 0;
        public string Default(AttachmentSlot slot) => Has(slot) ? options[slot][0] : null;
    }

    public class AttachmentDef
    {
        public string id;
        public AttachmentSlot slot;
        public string name;
        public string blurb;

        // multipliers folded into WeaponStats.Compute
        public float mobility;          // additive
        public int magAdd;              // flat
        public float adsFov;
        public float eyeRelief;
        public bool scopeOverlay;
        public bool laser;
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
        public float reloadMul;
        public float reloadTime;
        public float emptyReloadTime;

        public float mobility;
        public float adsTime;
        public float adsFov;
        public float eyeRelief;
        public float drawTime;

        public float recoilUp, recoilSide, kickMul;

        public float flashScale;
        public float loudness;

        public bool scopeOverlay;
        public bool laser;
        public bool suppressed;

        public float FireInterval => 60f / Mathf.Max(1f, rpm);

        public static WeaponStats Compute(WeaponDef d, IDictionary<AttachmentSlot, string> chosen)
        {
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

            float magScale = 1f;
            int magAdd = 0;

            foreach (var kv in chosen)
            {
                var a = WeaponCatalog.Attachment(kv.Value);
                if (a == null) continue;
                s.falloffStart *= a.rangeMul;
                s.falloffEnd *= a.rangeMul;
                s.adsSpread  *= a.spreadMul;
                s.hipSpread  *= a.spreadMul * a.hipSpreadMul;
                s.moveSpread *= a.moveSpreadMul;
                s.recoilUp   *= a.recoilMul;
                s.recoilSide *= a.recoilMul * a.recoilSideMul;
                s.kickMul    *= Mathf.Lerp(1f, a.recoilMul, 0.7f);
                s.adsTime    *= a.adsTimeMul;
                s.reloadMul  *= a.reloadMul;
                s.drawTime   *= a.drawMul;
                s.mobility   += a.mobility;
                magScale     *= a.magMul;
                magAdd       += a.magAdd;
                s.flashScale *= a.flashMul;
                s.loudness   *= a.loudness;
                if (a.adsFov > 0f) { s.adsFov = a.adsFov; s.eyeRelief = a.eyeRelief; }
                s.scopeOverlay |= a.scopeOverlay;
                s.laser        |= a.laser;
                s.suppressed   |= a.loudness < 0.6f;
            }

            s.magSize = Mathf.Max(1, Mathf.RoundToInt(d.magSize * magScale) + magAdd);
            // reserve keeps the authored reserve-per-magazine ratio
            float resMul = (float)d.startReserve / d.magSize;
            s.startReserve = Mathf.RoundToInt(resMul * s.magSize);
            s.maxReserve = Mathf.RoundToInt((float)d.maxReserve / d.magSize * s.magSize);
            s.reloadTime = d.reloadTime * s.reloadMul;
            s.emptyReloadTime = d.emptyReloadTime * s.reloadMul;
            return s;
        }
    }
}
