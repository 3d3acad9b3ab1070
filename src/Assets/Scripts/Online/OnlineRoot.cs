using System;
using System.Threading.Tasks;
using Graphite.Game;
using UnityEngine;

namespace Graphite.Online
{
    /// <summary>
    /// Bootstrap for everything online. One RuntimeInitializeOnLoadMethod builds a persistent
    /// root that holds the net session, the voice chat and the dev-connect probe. It also wires
    /// online chat and the clean-quit hooks.
    /// </summary>
    public static class OnlineRoot
    {
        public static GameObject Root { get; private set; }

        /// <summary>
        /// True for any unattended or automated run: the UI smoke test (-graphiteOnlineTest),
        /// automated tests (-graphiteAutotest) and every relay probe (-graphiteNet*). These runs
        /// never resume the saved credential.
        /// </summary>
        public static bool DevRun { get; private set; }

        /// <summary>
        /// Returns null when the flag is absent. Returns "" when the flag is last or the next token
        /// starts with "-". Otherwise returns the next token. Only the first occurrence of the flag
        /// counts.
        /// </summary>
        public static string Arg(string name)
        {
            string[] a = Environment.GetCommandLineArgs();
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != name)
                {
                    continue;
                }
                // "next token that isn't another flag" — a bare flag returns ""
                return i + 1 < a.Length && !a[i + 1].StartsWith("-") ? a[i + 1] : "";
            }
            return null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Guards against a second boot, so the root, the quit hooks and the probe exist once
            // per process.
            if (Root != null)
            {
                return;   // already booted
            }

            // Any one of these flags alone makes the run a dev run, even a bare flag that returns
            // "".
            DevRun = Arg("-graphiteOnlineTest") != null || Arg("-graphiteNetHost") != null
                  || Arg("-graphiteNetJoin") != null || Arg("-graphiteAutotest") != null;
            if (DevRun)
            {
                // Every unattended/automated run must be stateless: it neither reads nor writes
                // the player's saved credential, loadout or voice preference.
                Account.Volatile = true;
                VoiceSettings.Volatile = true;
                Weapons.Loadout.Volatile = true;
            }

            Root = new GameObject("Online");
            // The root survives scene loads, so the session and voice outlive whatever scene the
            // menu or match swaps in.
            UnityEngine.Object.DontDestroyOnLoad(Root);
            Root.AddComponent<NetSession>();
            VoiceChat.Ensure(Root.transform);
            OnlineChat.Wire();
            if (!DevRun)
            {
                // Resuming runs only after the session, voice and chat exist, and never in a dev
                // run.
                Account.ResumeSaved();
            }

            // The session must be left and voice shut down before the process exits.
            Application.wantsToQuit += WantsToQuit;
            // Quitting can begin without passing through WantsToQuit, so the watchdog is armed
            // from both paths.
            Application.quitting += ArmQuitWatchdog;
            Root.AddComponent<DevConnect>();
            Testing.OnlinePilot.Ensure(Root);
        }

        private static bool _quitReady;

        /// <summary>
        /// Returning false cancels this quit request. QuitCleanly later calls Application.Quit
        /// again with _quitReady set, so that second request passes.
        /// </summary>
        private static bool WantsToQuit()
        {
            if (_quitReady)
            {
                return true;
            }
            bool svc = NetSession.I != null && NetSession.I.Phase != SessionPhase.Offline;
            bool voice = VoiceChat.I != null && VoiceChat.I.NeedsShutdown;
            if (!svc && !voice)
            {
                return true;
            }
            // The task is discarded; QuitCleanly catches its own exceptions and always ends by
            // quitting.
            _ = QuitCleanly();
            return false;
        }

        private static async Task QuitCleanly()
        {
            try
            {
                var work = new System.Collections.Generic.List<Task>();
                if (NetSession.I != null)
                {
                    work.Add(NetSession.I.LeaveForQuit());
                }
                if (VoiceChat.I != null && VoiceChat.I.NeedsShutdown)
                {
                    work.Add(VoiceChat.I.ShutdownAsync());
                }
                // Cleanup is capped at 3.5 s. WhenAny does not rethrow a fault from the work; the
                // catch only covers exceptions thrown while starting it.
                await Task.WhenAny(Task.WhenAll(work), Task.Delay(3500));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Graphite] quitting: " + e.Message);
            }
            // The flag must be set before Quit, or WantsToQuit would cancel again and loop.
            _quitReady = true;
            ArmQuitWatchdog();
            Application.Quit();
        }

        // ---- quit watchdog ------------------------------------------------------
        // If the process is still alive 5 s after quitting began, a background thread kills it.
        private static bool _watchdog;

        private static void ArmQuitWatchdog()
        {
            // One-shot, because both the quitting event and QuitCleanly call this. It never arms
            // in the editor, where the kill would end the editor process.
            if (_watchdog || Application.isEditor)
            {
                return;
            }
            _watchdog = true;
            PlayerPrefs.Save();   // the kill below would skip the usual save
            new System.Threading.Thread(() =>
            {
                System.Threading.Thread.Sleep(5000);
                // Counts 5 s from arming, so with the 3.5 s cleanup cap the process ends at most
                // about 8.5 s after the first quit request.
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }) { IsBackground = true, Name = "Graphite quit watchdog" }.Start();
        }

        /// <summary>
        /// Dev relay probe. -graphiteNetHost hosts directly on the given port (default 7777) with
        /// the mode from -graphiteNetMode and the map from -graphiteNetMap. -graphiteNetJoin joins
        /// "IP" or "IP:port" directly. After up to 20 s it opens the room, or the online menu
        /// when the session did not reach the room.
        /// </summary>
        private class DevConnect : MonoBehaviour
        {
            private System.Collections.IEnumerator Start()
            {
                string host = OnlineRoot.Arg("-graphiteNetHost");
                string join = OnlineRoot.Arg("-graphiteNetJoin");
                if (host == null && join == null)
                {
                    yield break;
                }
                // Nothing can be shown until the director and its menu exist.
                while (GameDirector.I == null || GameDirector.I.Menu == null)
                {
                    yield return null;
                }
                yield return new WaitForSecondsRealtime(0.5f);

                string name = OnlineRoot.Arg("-graphiteNetName");
                Account.DevSignIn(string.IsNullOrEmpty(name) ? (host != null ? "host" : "guest") : name);
                var s = NetSession.I;
                if (host != null)
                {
                    // -graphiteNetHost takes the port as its value; a bare flag means the default.
                    ushort port = ushort.TryParse(host, out ushort v) ? v : (ushort)7777;
                    OnlineMode mode = OnlineRoot.Arg("-graphiteNetMode") == "tdm"
                        ? OnlineMode.TeamDeathmatch : OnlineMode.FreeForAll;
                    // A missing flag gives null, which fails to parse, so the map is 0.
                    int map = int.TryParse(OnlineRoot.Arg("-graphiteNetMap"), out int m) ? m : 0;
                    s.HostDirect(port, mode, map);
                }
                else
                {
                    string ip = string.IsNullOrEmpty(join) ? "127.0.0.1" : join;
                    ushort port = 7777;
                    int colon = ip.LastIndexOf(':');   // direct-join shortcut: "IP:port"
                    if (colon > 0)
                    {
                        // A failed TryParse leaves port at 0, so it is reset to the default.
                        if (!ushort.TryParse(ip.Substring(colon + 1), out port)) port = 7777;
                        ip = ip.Substring(0, colon);
                    }
                    s.JoinDirect(ip, port);
                }

                // Opens the room on success; on failure or timeout falls back to the online menu.
                float until = Time.realtimeSinceStartup + 20f;
                // Stops on Room, on Offline, or after 20 s, whichever comes first.
                while (s.Phase != SessionPhase.Room && s.Phase != SessionPhase.Offline
                       && Time.realtimeSinceStartup < until)
                {
                    yield return null;
                }
                var director = GameDirector.I;
                // Leaves the screen alone if the director has already moved out of the menu phase.
                if (director != null && director.Menu != null && director.CurrentPhase == Game.GameDirector.Phase.Menu)
                {
                    if (s.Phase == SessionPhase.Room)
                    {
                        director.Menu.ShowOnlineRoom();
                    }
                    else
                    {
                        director.Menu.ShowOnline();
                    }
                }
            }
        }
    }
}
