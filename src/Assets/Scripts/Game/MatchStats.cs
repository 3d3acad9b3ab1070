using Graphite.AI;
using Graphite.Weapons;
using UnityEngine;

namespace Graphite.Game
{
    /// <summary>Tallies the personal numbers behind the match/wave summary screen.</summary>
    public class MatchStats : MonoBehaviour
    {
        public static MatchStats I { get; private set; }
        public int Shots { get; private set; }
        public int Hits { get; private set; }
        public int Kills { get; private set; }
        public int Headshots { get; private set; }
        public int BestStreak { get; private set; }
        public float LongestKill { get; private set; }
        int _streak;
        PlayerHealth _player;

        public static MatchStats Begin(GameDirector d)
        {
            var s = d.GetComponent<MatchStats>();
            if (s == null) s = d.gameObject.AddComponent<MatchStats>();
            s.Reset(d);
            return s;
        }

        void Reset(GameDirector d)
        {
            I = this;
            BestStreak = _streak = Headshots = Kills = Hits = Shots = 0;
            LongestKill = 0f;
            // Drop the old player's subscription before swapping, so a reused component doesn't
            // keep hearing a previous player's deaths.
            if (_player != null) _player.Died -= OnPlayerDied;
            _player = d.Player;
            if (_player != null) _player.Died += OnPlayerDied;
        }

        void OnEnable()
        {
            Weapon.OnHitReport += OnHit;
            Weapon.OnShotFired += OnShot;
            EnemyAI.Died += OnEnemyDied;
        }

        void OnDisable()
        {
            Weapon.OnHitReport -= OnHit;
            Weapon.OnShotFired -= OnShot;
            EnemyAI.Died -= OnEnemyDied;
        }

        void OnDestroy()
        {
            if (_player != null) _player.Died -= OnPlayerDied;
            if (I == this) I = null;
        }

        void OnHit(Weapon.HitReport r) { if (r.hit) Hits++; }
        void OnShot(Weapon w) { Shots++; }

        void OnEnemyDied(EnemyAI victim, ICombatant killer, bool head)
        {
            // Reference comparison against the current player; enemy deaths caused by anyone else
            // leave every stat untouched.
            if (_player == null || killer != (ICombatant)_player) return;
            Kills++;
            if (head) Headshots++;
            _streak++;
            // Three kills give streak 3 and BestStreak 3; a death then resets _streak to 0 while
            // BestStreak stays 3.
            BestStreak = Mathf.Max(BestStreak, _streak);
            LongestKill = Mathf.Max(LongestKill, Vector3.Distance(_player.transform.position, victim.transform.position));
        }

        void OnPlayerDied() { _streak = 0; }

        /// <summary>
        /// Hits is capped at Shots, so the result stays within 0–100; 7 hits from 9 shots gives
        /// 77.8, rounded to 78.
        /// </summary>
        public int Accuracy => Shots > 0 ? Mathf.RoundToInt(100f * Mathf.Min(Hits, Shots) / Shots) : 0;

        public string Summary()
        {
            // A run with neither shots nor kills gets a fixed line instead of a "0%" readout.
            if (Shots == 0 && Kills == 0) return "no shots fired";
            string s = $"accuracy {Accuracy}%   ·   {Headshots} {(Headshots == 1 ? "headshot" : "headshots")}   ·   best streak {BestStreak}";
            if (LongestKill > 0f) s += $"   ·   longest kill {Mathf.RoundToInt(LongestKill)} m";
            return s;
        }
    }
}
