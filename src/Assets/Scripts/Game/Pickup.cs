/*
 * Spawns an ammo can resting on the ground beneath a given point, building its mesh from boxes
 * split across two materials. Each frame the can spins and bobs, and it refills the holder's ammo
 * once the living player comes close enough. After 30 s it shrinks away and is destroyed.
 */
using UnityEngine;
using Graphite.FX;

namespace Graphite.Game
{
    /// <summary>An ammo can that bobs on the floor; touch it and your carried ammo is restored to full.</summary>
    public class Pickup : MonoBehaviour
    {
        float _born;
        Vector3 _base;
        Transform _visual;

        public static void SpawnAmmo(Vector3 position)
        {
            // Casts from 1 m above the point down 4 m, so ground must lie within 3 m below it;
            // with no hit, nothing is spawned.
            if (!Physics.Raycast(position + Vector3.up, Vector3.down, out var hit, 4f, Layers.WorldMask, QueryTriggerInteraction.Ignore)) return;
            var go = new GameObject("Ammo Pickup");
            go.layer = 10;
            go.transform.position = hit.point + Vector3.up * 0.35f;
            var p = go.AddComponent<Pickup>();
            p._born = Time.time; p._base = go.transform.position;
            // Submesh 0 takes the pickup material and submesh 1 takes weaponDark, in the order of
            // the material array passed to Build.
            var b = new MeshBuilder(2) { Sub = 0 };
            b.Box(new Vector3(0, 0, 0), new Vector3(0.32f, 0.2f, 0.16f), 0.012f);
            b.Sub = 1;
            b.Box(new Vector3(0, 0.105f, 0), new Vector3(0.33f, 0.02f, 0.17f), 0.005f);
            b.Box(new Vector3(0, 0.13f, 0), new Vector3(0.12f, 0.02f, 0.03f), 0.004f);
            b.Box(new Vector3(0, 0f, 0.081f), new Vector3(0.2f, 0.06f, 0.004f), 0f);   // flat tab, no lip
            var v = b.Build("Can", go.transform, new Material[] { GraphiteAssets.I.pickup, GraphiteAssets.I.weaponDark });
            p._visual = v.transform;
        }

        void Update()
        {
            float age = Time.time - _born;
            // Spins 70° per second about Y while rocking ±6° about Z.
            _visual.localRotation = Quaternion.Euler(0f, age * 70f, Mathf.Sin(age * 2f) * 6f);
            // Bobs ±0.06 m around the resting position recorded at spawn.
            transform.position = _base + Vector3.up * (Mathf.Sin(age * 2.6f) * 0.06f);

            var d = GameDirector.I;
            // Distance is measured from 0.5 m above the player's origin; anything under 1.7 m
            // collects the can.
            if (d != null && d.Player != null && !d.Player.Dead &&
                (d.Player.transform.position + Vector3.up * 0.5f - transform.position).magnitude < 1.7f)
            {
                d.Holder.GiveAmmo();
                GameAudio.Play2D("pickup", 0.6f, 0.04f, 1f);
                if (d.Hud != null) d.Hud.Popup("+ AMMO", false);
                SketchFX.EraseCrumbs(transform.position, 0.2f, 10);
                Destroy(gameObject);
                return;
            }
            // Past 30 s the scale falls linearly to zero over 0.6 s; at age 30.3 it is 0.5, and at
            // 30.6 the object is destroyed.
            if (age > 30f)
            {
                float s = Mathf.Clamp01(1f - (age - 30f) / 0.6f);
                _visual.localScale = Vector3.one * s;
                if (s <= 0f) Destroy(gameObject);
            }
        }
    }
}
