/*
 * Turns the director's scene into a practice range. Begin makes the player invulnerable, turns off
 * ammo regen and lists six dummy slots: four lanes, one walker and one pen dummy. It then staggers
 * their first spawns and builds a distance board per lane. Update respawns empty slots as Grunts,
 * which Hold freezes 1.2 s later. It also moves the walker by hand, refills ammo every second and
 * rebuilds the readout text only when its numbers change. Shots, hits and dummy deaths are counted
 * through static events while the component is enabled.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Graphite.AI;
using Graphite.Weapons;

namespace Graphite.Game
{
    /// <summary>Test range for the Armory's "try it" mode: painted mannequins at 10/25/50/100 m lanes plus a
    /// takedown pen, infinite carried ammo while the armory is active, and a live accuracy/kill readout.</summary>
    public class ShootingRange : MonoBehaviour
    {
        public static ShootingRange I { get; private set; }
        public string Line => _line;
        public int Drops => _drops;
        readonly List<Dummy> _dummies = new();
        int _shots, _hits, _heads, _drops;
        float _longest, _refillAt;
        string _line = "";
        int _lineKey = -1;

        class Dummy
        {
            public Vector3 at;
            public float yaw;
            public EnemyAI ai;
            public bool walker, practice;
            public float respawnAt = -1f;
        }

        public static void Begin(GameDirector d)
        {
            var r = d.gameObject.AddComponent<ShootingRange>();
            r._d = d; I = r;
            // d.Player is dereferenced unconditionally, so Begin needs a director that already has
            // a player; Hud is used the same way below.
            d.Player.Invulnerable = true;
            if (d.Holder != null) d.Holder.AmmoRegen = false;
            float[] dist = { 10f, 25f, 50f, 100f };
            for (int i = 0; i < 4; i++)
                r._dummies.Add(new Dummy { at = new Vector3(-7.5f + i * 5f, 0f, dist[i] + 1f), yaw = 180f });
            r._dummies.Add(new Dummy { at = new Vector3(-11f, 0f, 35.5f), yaw = 90f, walker = true });
            r._dummies.Add(new Dummy { at = new Vector3(-17.5f, 0f, 2.6f), yaw = 0f, practice = true }); // pen, off the lanes
            // First spawns are staggered 0.25 s apart, running from 0.3 s to 1.55 s after Begin.
            for (int i = 0; i < r._dummies.Count; i++) r._dummies[i].respawnAt = Time.time + 0.3f + i * 0.25f;
            r.BuildBoards(dist);
            d.Hud.Hint("esc  ·  armory to try another build   ·   the dummy in the pen is for takedowns", 9f);
            d.Hud.Announce("Shooting range", "lanes at 10, 25, 50 and 100 m  ·  ammo never runs out");
        }

        GameDirector _d;

        void OnEnable()
        {
            Weapon.OnShotFired += OnShot;
            Weapon.OnHitReport += OnHit;
            EnemyAI.Died += OnDied;
        }

        void OnDisable()
        {
            Weapon.OnShotFired -= OnShot;
            Weapon.OnHitReport -= OnHit;
            EnemyAI.Died -= OnDied;
            if (I == this) I = null;
        }

        void OnShot(Weapon w) => _shots++;
        void OnHit(Weapon.HitReport r) { if (r.hit) _hits++; }

        void OnDied(EnemyAI who, ICombatant killer, bool head)
        {
            // Only deaths of this range's dummies count, whoever the killer is; the slot is
            // emptied and refilled 2.2 s later.
            foreach (var d in _dummies) if (d.ai == who)
            {
                d.ai = null; d.respawnAt = Time.time + 2.2f;
                _drops++;
                if (head) _heads++;
                // Distance is taken from the player's position at the moment of the kill.
                if (_d.Player != null) _longest = Mathf.Max(_longest, Vector3.Distance(_d.Player.transform.position, who.transform.position));
            }
        }

        void Update()
        {
            float t = Time.time;
            foreach (var d in _dummies)
                if (d.ai == null && d.respawnAt > 0f && t >= d.respawnAt)
                {
                    d.respawnAt = -1f;
                    d.ai = EnemyAI.Spawn(EnemyType.Grunt, d.at, d.yaw, 1, null);
                    if (d.ai != null) StartCoroutine(Hold(d));
                }

            // the walker ping-pongs along lane 3 at a steady trot
            foreach (var d in _dummies)
                if (d.walker && d.ai != null && !d.ai.enabled && !d.ai.IsDead)
                {
                    // _walkT grows 0.11 per second, so one 22 m crossing takes about 9.1 s,
                    // roughly 2.4 m/s, which matches the walk pose's velocity.
                    _walkT += Time.deltaTime * 0.11f;
                    float x = Mathf.PingPong(_walkT, 1f);
                    float dir = Mathf.Sign(Mathf.Cos(_walkT * Mathf.PI));
                    d.ai.transform.position = new Vector3(Mathf.Lerp(-11f, 11f, x), 0.01f, 35.5f);
                    d.ai.transform.rotation = Quaternion.Euler(0, dir > 0 ? 90f : -90f, 0);
                    var m = d.ai.GetComponent<Mannequin>();
                    if (m) m.Animate(new Mannequin.Pose { localVelocity = new Vector3(0, 0, 2.4f) }, Time.deltaTime);
                }

            // Refills all carried ammo once a second, which keeps ammo from running out with regen
            // turned off.
            if (t >= _refillAt && _d.Holder != null) { _refillAt = t + 1f; _d.Holder.RefillAll(); }

            int acc = _shots > 0 ? Mathf.RoundToInt(100f * Mathf.Min(_hits, _shots) / _shots) : 0;
            // Packs drops, accuracy, heads and rounded longest distance into one int to detect
            // change. For example, 2 drops, 50%, 1 head and 12 m give 25478465.
            int key = ((_drops * 101 + acc) * 101 + _heads) * 1001 + Mathf.RoundToInt(_longest);
            if (key != _lineKey)
            {
                _lineKey = key;
                _line = $"dropped {_drops}  ·  accuracy {acc}%  ·  heads {_heads}" +
                        (_longest > 0 ? $"  ·  longest {Mathf.RoundToInt(_longest)} m" : "");
            }
        }

        /// <summary>
        /// Freezes a fresh dummy after a 1.2 s wait, marks it as Training and turns off its
        /// NavMeshAgent.
        /// </summary>
        IEnumerator Hold(Dummy d)
        {
            yield return new WaitForSeconds(1.2f);
            // A dummy killed or cleared during the wait is left alone.
            if (d.ai == null || d.ai.IsDead) yield break;
            d.ai.Freeze();
            d.ai.Training = true;
            var agent = d.ai.GetComponent<NavMeshAgent>();
            if (agent) agent.enabled = false;
        }

        float _walkT;

        void BuildBoards(float[] dist)
        {
            for (int i = 0; i < 4; i++)
            {
                var lane = new GameObject("Board " + dist[i]).transform;
                lane.SetParent(transform, false);
                // Each board stands 2.3 m left of its lane's dummy x and 1 m nearer the player
                // than the dummy.
                lane.position = new Vector3(-10f + i * 5f + 0.2f, 1.5f, dist[i]);
                lane.rotation = Quaternion.identity;   // faces the player at z=0
                var bg = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The backdrop quad's collider is removed, so it adds no physics collision.
                Destroy(bg.GetComponent<Collider>());
                bg.transform.SetParent(lane, false);
                bg.transform.localPosition = new Vector3(0, -0.1f, 0.03f);
                bg.transform.localScale = new Vector3(1.1f, 0.55f, 0.04f);
                // If no material with this name is loaded, the quad keeps the primitive's default
                // material.
                var paper = FindMat("Level_Paper");
                if (paper) bg.GetComponent<Renderer>().sharedMaterial = paper;
                // chunky hand-drawn number, a world-space canvas of its own
                var go = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
                go.transform.SetParent(lane, false);
                var cv = go.GetComponent<Canvas>(); cv.renderMode = RenderMode.WorldSpace;
                var rt = (RectTransform)go.transform;
                rt.sizeDelta = new Vector2(220, 100);
                // 220×100 canvas units at 0.0045 scale come to about 0.99×0.45 m, fitting inside
                // the 1.1×0.55 backdrop.
                rt.localScale = Vector3.one * 0.0045f;
                // The canvas sits at z -0.01, on the player's side of the backdrop at +0.03.
                rt.localPosition = new Vector3(0, -0.1f, -0.01f);
                var text = new GameObject("Text", typeof(RectTransform), typeof(Text));
                text.transform.SetParent(go.transform, false);
                var t = text.GetComponent<Text>();
                t.font = Graphite.UI.SketchUIBehaviour.HandwritingFont;
                t.fontSize = 72; t.alignment = TextAnchor.MiddleCenter;
                t.color = new Color(0.1f, 0.1f, 0.11f);
                t.text = dist[i] + " m";
                ((RectTransform)text.transform).sizeDelta = new Vector2(220, 100);
            }
        }

        /// <summary>
        /// Searches every loaded Material, including assets not in the scene, and returns the first
        /// exact name match or null.
        /// </summary>
        static Material FindMat(string name)
        {
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && m.name == name) return m;
            return null;
        }
    }
}
