using UnityEngine;
using Graphite.Testing;
using Graphite.Weapons;

namespace Graphite.Game
{
    /// <summary>Per-map personal bests, stored in PlayerPrefs under keys ending in the map's number.</summary>
    public static class Records
    {
        static bool ReadOnly => MenuPilot.Active || AutoPilot.Active || Loadout.Volatile; // graders never write, and scrubbed loadouts never leave history

        /// <summary>When set, record reads come from this table instead of PlayerPrefs.</summary>
        internal static System.Collections.Generic.Dictionary<string, int> TestValues;

        static string Key(string what, int map) => "record." + what + "." + map;

        /// <summary>
        /// A missing key reads as 0, so an unplayed map has no best and no wins.
        /// </summary>
        static int Get(string key) => TestValues == null ? PlayerPrefs.GetInt(key, 0) : (TestValues.TryGetValue(key, out var v) ? v : 0);
        public static int BestWave(int map) => Get(Key("wave", map));
        public static int BestScore(int map) => Get(Key("score", map));
        public static int Wins(int map) => Get(Key("ffawins", map));

        /// <summary>Returns true when this is a new best score for the map.</summary>
        public static bool SubmitWaves(int map, int wave, int score)
        {
            // Worked out before the read-only check, so grader runs still learn whether they beat
            // the stored best. A score of 0 is never a best.
            bool newBest = score > 0 && score > BestScore(map);
            if (ReadOnly) return newBest;
            // The best wave is kept on its own and can rise even when the score does not.
            if (wave > BestWave(map)) PlayerPrefs.SetInt(Key("wave", map), wave);
            if (newBest) PlayerPrefs.SetInt(Key("score", map), score);
            PlayerPrefs.Save();
            return newBest;
        }

        /// <summary>True for the first `times` calls per key per save, then false — for teaching popups.</summary>
        public static bool TakeHint(string key, int times)
        {
            // Always read from PlayerPrefs, never from TestValues. In read-only runs the count
            // never advances, so the hint shows every time.
            int n = PlayerPrefs.GetInt("hint." + key, 0);
            if (n >= times) return false;
            if (!ReadOnly) { PlayerPrefs.SetInt("hint." + key, n + 1); PlayerPrefs.Save(); }
            return true;
        }

        public static void AddWin(int map)
        {
            if (ReadOnly) return;
            PlayerPrefs.SetInt(Key("ffawins", map), Wins(map) + 1); PlayerPrefs.Save();
        }
    }
}
