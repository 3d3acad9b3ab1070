/*
 * Keeps a fixed catalogue of four takedown moves plus a Random option, remembers which one the
 * player picked, and turns a choice into a move object. SelectedId reads the in-memory value first
 * and PlayerPrefs second. It writes PlayerPrefs only outside volatile loadouts and the test
 * pilots. Next resolves Random to a concrete entry, which Create then maps to its move class.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Graphite.AI;
using Graphite.Weapons;

namespace Graphite.Game
{
    public sealed class MoveInfo
    {
        public readonly string id, displayName, blurb;
        public MoveInfo(string id, string displayName, string blurb)
        {
            this.id = id; this.displayName = displayName; this.blurb = blurb;
        }
    }

    public static class TakedownMoves
    {
        public const string RandomId = "random";
        public const string PrefKey = "graphite.takedown";

        private static readonly MoveInfo[] _all =
        {
            new MoveInfo("knife", "Knife", "hand over the mouth, blade down behind the collarbone"),
            new MoveInfo("executioner", "Executioner", "grab the collar, sidearm to the back of the head"),
            new MoveInfo("legsweep", "Leg Sweep", "stamp the back of the knee, open the throat on the way down"),
            new MoveInfo("eraser", "Eraser", "flip the big pencil and rub them out, head first"),
        };

        public static readonly MoveInfo RandomMove =
            new MoveInfo("random", "Random", "a different finisher every time");

        /// <summary>
        /// The four moves with Random appended, for menus; All never contains Random.
        /// </summary>
        private static readonly MoveInfo[] _options =
        {
            _all[0], _all[1], _all[2], _all[3], RandomMove
        };
        public static IReadOnlyList<MoveInfo> All => _all;
        public static IReadOnlyList<MoveInfo> Options => _options;

        private static string _mem;

        private static bool CanWritePrefs =>
            !Loadout.Volatile && !Graphite.Testing.MenuPilot.Active
            && !Graphite.Testing.AutoPilot.Active && !Graphite.Testing.TakedownPilot.Active;

        public static string SelectedId
        {
            get
            {
                // An unknown or stale stored id falls back to "knife".
                string id = _mem ?? PlayerPrefs.GetString(PrefKey, "knife");
                if (Get(id) == null) return "knife";
                return id;
            }
            set
            {
                MoveInfo m = Get(value);
                string id = m != null ? m.id : "knife";
                // _mem is set even when prefs cannot be written, so the choice still holds for
                // this session. Changed fires on every set, even for an unchanged value.
                _mem = id;
                if (CanWritePrefs) { PlayerPrefs.SetString(PrefKey, id); PlayerPrefs.Save(); }
                Changed?.Invoke();
            }
        }

        public static MoveInfo Selected => Get(SelectedId);
        public static event Action Changed;

        public static MoveInfo Get(string id)
        {
            if (id == RandomId) return RandomMove;
            for (int i = 0; i < _all.Length; i++) if (_all[i].id == id) return _all[i];
            return null;
        }

        /// <summary>Concrete move for the next kill — resolves Random, avoiding a repeat of
        /// the previous one where there's a choice to make.</summary>
        public static MoveInfo Next(string avoid = null)
        {
            MoveInfo sel = Selected;
            if (sel.id != RandomId) return sel;
            // Up to eight draws. With four moves and one avoided, all eight miss only with chance
            // (1/4)^8, about 0.0015%, and the fallback is the first entry whatever avoid is.
            for (int i = 0; i < 8; i++)
            {
                MoveInfo m = _all[UnityEngine.Random.Range(0, _all.Length)];
                if (m.id != avoid) return m;
            }
            return _all[0];
        }

        internal static TakedownMove Create(string id)
        {
            // "random" and unknown ids reach the default and give a KnifeMove, so Random has to
            // pass through Next before Create.
            switch (id)
            {
                case "executioner": return new ExecutionerMove();
                case "legsweep": return new LegSweepMove();
                case "eraser": return new EraserMove();
                default: return new KnifeMove();
            }
        }
    }
}
