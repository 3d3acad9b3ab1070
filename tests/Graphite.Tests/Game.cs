using System;
using System.Linq;
using Graphite.Game;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Graphite.Tests
{
    /// <summary>Boots the player's scene in-process, as the start does, runs its frames and presses its buttons.</summary>
    static class Game
    {
        // Every test run keeps its player data and shared service state in a folder of its own.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Isolate()
        {
            // The folder is keyed by process id, and the module initializer sets the variables
            // before any test code can read them.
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

        /// <summary>Boots to the main menu: a first run asks for the art style first.</summary>
        public static GameDirector BootToMenu()
        {
            Boot();
            // On a first run the art-style cards come before the main menu; choosing graphite gets
            // past them.
            if (!ArtStyle.Chosen) Press("Card graphite");
            return GameDirector.I;
        }

        /// <summary>Runs frames of 1/60 s for this long in game time (unscaled).</summary>
        public static void Run(float seconds)
        {
            // Steps are a fixed 1/60 s, so Run(0.5f) is about 30 frames; float accumulation can
            // add one.
            for (float t = 0f; t < seconds; t += 1f / 60f) EngineLoop.RunFrame(1f / 60f);
        }

        /// <summary>Runs frames, giving other threads a moment between them, until done or this long in game time.</summary>
        public static bool RunUntil(Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds && !done(); t += 1f / 60f)
            {
                EngineLoop.RunFrame(1f / 60f);
                // The 1 ms sleep gives socket and server threads time to deliver between frames.
                System.Threading.Thread.Sleep(1);
            }
            // done() is checked once more, so a condition met on the last frame still counts.
            return done();
        }

        /// <summary>As MenuPilot.Click does: invokes the active button of that name; then frames for the pages to turn.</summary>
        public static void Press(string name)
        {
            // FindObjectsByType returns only active objects, so a button on a hidden page is not
            // found.
            var b = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).FirstOrDefault(x => x.name == name);
            Assert.True(b != null, "no active " + name);
            b.onClick.Invoke();
            // Half a second of frames lets the page transition finish before the next press.
            Run(0.5f);
        }

        /// <summary>From the main menu: play, solo, the mode's card, the map's card; play begins (another map reloads the scene).</summary>
        public static GameDirector Play(string mode, int map)
        {
            Press("Button play");
            Press("Card solo");
            Press("Card " + mode);
            Press("Card " + MapLibrary.Get(map).name.ToLowerInvariant());
            return WaitForPlay();
        }

        /// <summary>Starts a mode on a map as the menu's cards do and waits for play to begin.</summary>
        public static GameDirector Start(GameDirector.GameMode mode, int map)
        {
            GameDirector.I.StartMatch(mode, map);
            return WaitForPlay();
        }

        static GameDirector WaitForPlay()
        {
            // Up to 600 frames, which is 10 s at 1/60 s. GameDirector.I may be null while the
            // scene reloads.
            for (int f = 0; f < 600 && (GameDirector.I == null || GameDirector.I.CurrentPhase == GameDirector.Phase.Menu); f++)
                EngineLoop.RunFrame(1f / 60f);
            Assert.NotEqual(GameDirector.Phase.Menu, GameDirector.I.CurrentPhase);
            return GameDirector.I;
        }
    }
}
