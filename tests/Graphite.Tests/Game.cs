using Graphite.Game;
using UnityEngine;

namespace Graphite.Tests
{
    /// <summary>Boots the player's scene in-process, as the start does, and runs its frames.</summary>
    static class Game
    {
        // Every test run keeps its player data and shared service state in a folder of its own.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Isolate()
        {
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "graphite-tests-" + System.Environment.ProcessId);
            System.Environment.SetEnvironmentVariable("GRAPHITE_DATA", System.IO.Path.Combine(dir, "data"));
            System.Environment.SetEnvironmentVariable("GRAPHITE_UGS_DIR", System.IO.Path.Combine(dir, "ugs"));
        }

        public static GameDirector Boot()
        {
            EngineLoop.Reset();
            Graphite.Player.Boot.Start();
            Run(0.1f);
            return GameDirector.I;
        }

        /// <summary>Runs frames of 1/60 s for this long in game time (unscaled).</summary>
        public static void Run(float seconds)
        {
            for (float t = 0f; t < seconds; t += 1f / 60f) EngineLoop.RunFrame(1f / 60f);
        }

        /// <summary>Starts a mode on a map from the menu and waits for play to begin (a map change reloads the scene).</summary>
        public static GameDirector Start(GameDirector.GameMode mode, int map)
        {
            GameDirector.I.StartMatch(mode, map);
            for (int f = 0; f < 600 && (GameDirector.I == null || GameDirector.I.CurrentPhase == GameDirector.Phase.Menu); f++)
                EngineLoop.RunFrame(1f / 60f);
            return GameDirector.I;
        }
    }
}
