/*
 * Runs an online smoke test driven by command-line arguments. Ensure stores the output folder,
 * mode and run length in static fields and adds the component only when a folder was given. Start
 * then creates the folder, copies errors, tagged engine log lines and chat into an in-memory log,
 * and launches one coroutine chosen by the mode. Ui steps the menus through account and
 * multiplayer states; Match matchmakes and then hands off to Host or Join, which play a match
 * through virtual input. Every path that completes ends in Finish, which writes the log file and
 * quits.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Graphite.Game;
using Graphite.Online;
using Graphite.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Graphite.Testing
{
    // Online smoke test. Started with `-graphiteOnlineTest <folder>` and
    // `-graphiteOnlineTestMode ui|host|join|match` (optionally `-graphiteOnlineTestSeconds`);
    // Ensure adds this to the root. It walks the online menus, or plays a real online match
    // (walk, shoot, take fire), takes screenshots into the folder and writes a log there.
    public class OnlinePilot : MonoBehaviour
    {
        /// <summary>
        /// Set only by Ensure, and only when a test folder argument is present.
        /// </summary>
        public static bool Active { get; private set; }
        /// <summary>
        /// Output folder for screenshots and the log. It is static so Ensure can set it before the
        /// component exists and Start can read it later.
        /// </summary>
        static string _out;
        /// <summary>
        /// Chooses the coroutine in Start; any value other than host, join or match falls through
        /// to Ui.
        /// </summary>
        static string _mode;

        /// <summary>
        /// Has to run before the added component's Start, because Start reads _out and _mode.
        /// Without the folder argument nothing happens: Active stays false and no component is
        /// added.
        /// </summary>
        internal static void Ensure(GameObject root)
        {
            _out = OnlineRoot.Arg("-graphiteOnlineTest");
            if (string.IsNullOrEmpty(_out)) return;
            // The ?? only covers a null result, so the default ui applies when Arg yields null for
            // a missing flag.
            _mode = OnlineRoot.Arg("-graphiteOnlineTestMode") ?? "ui";
            // Parsed with the invariant culture, so "30.5" reads the same under any system locale.
            // If the argument is absent or malformed, TryParse fails and _seconds keeps its 45
            // second default.
            if (float.TryParse(OnlineRoot.Arg("-graphiteOnlineTestSeconds"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float seconds)) _seconds = seconds;
            Active = true;
            root.AddComponent<OnlinePilot>();
        }

        // ---------------- shared ----------------

        readonly StringBuilder _log = new StringBuilder();
        /// <summary>
        /// Length in real seconds of the scripted play loop in Host and Join. It is static because
        /// Ensure writes it before the instance exists.
        /// </summary>
        static float _seconds = 45f;
        /// <summary>
        /// Incremented only by the HitConfirmed handlers in Host and Join, and reported once by
        /// Finish.
        /// </summary>
        int _hits, _kills;

        void Start()
        {
            // CreateDirectory does nothing if the folder already exists. It has to run before any
            // Shot or Finish writes into it.
            Directory.CreateDirectory(_out);
            // Errors and exceptions are kept with their stack trace. Other messages are kept only
            // if they carry "[Graphite]" and do not start with "[OnlineTest]", so Log's own
            // Debug.Log echo is not appended a second time.
            Application.logMessageReceived += (c, st, type) =>
            {
                if (type == LogType.Exception || type == LogType.Error) Log("[" + type + "] " + c + "\n" + st);
                else if (c.Contains("[Graphite]") && !c.StartsWith("[OnlineTest]")) Log(c);
            };
            // System messages are logged without a sender name.
            OnlineChat.Received += (from, text, system) => Log("chat " + (system ? "(system) " : from + ": ") + text);
            // Only one of the four coroutines runs per process; Match may later run Host or Join
            // inside itself.
            StartCoroutine(_mode == "host" ? Host()
                : _mode == "join" ? Join()
                : _mode == "match" ? Match() : Ui());
        }

        /// <summary>
        /// Each entry is stamped with real time since startup to one decimal, for example "[12.3]
        /// shot o01_main_badge".
        /// </summary>
        void Log(string s) { var line = $"[{Time.realtimeSinceStartup:F1}] {s}"; _log.AppendLine(line); Debug.Log("[OnlineTest] " + s); }

        IEnumerator Shot(string name)
        {
            // Capturing after WaitForEndOfFrame means the frame, including its UI, has finished
            // rendering. The extra null yield makes the caller resume on a later frame.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            Log("shot " + name);
            yield return null;
        }

        /// <summary>
        /// Uses realtimeSinceStartup, which ignores Time.timeScale, so the wait still elapses when
        /// game time is slowed or paused.
        /// </summary>
        static IEnumerator Wait(float s)
        {
            float end = Time.realtimeSinceStartup + s;
            while (Time.realtimeSinceStartup < end) yield return null;
        }

        /// <summary>
        /// Returns once cond holds or the timeout passes, but never aborts the caller. It only logs
        /// "ok:" or "TIMEOUT:", so callers recheck the state themselves before going on. cond is
        /// evaluated once more for the log line.
        /// </summary>
        IEnumerator WaitFor(Func<bool> cond, float timeout, string what)
        {
            float end = Time.realtimeSinceStartup + timeout;
            while (!cond() && Time.realtimeSinceStartup < end) yield return null;
            Log((cond() ? "ok: " : "TIMEOUT: ") + what);
        }

        /// <summary>
        /// The file name uses _mode, so a match run writes onlinepilot_match.log even after handing
        /// off to Host or Join.
        /// </summary>
        void Finish()
        {
            Log("onlinepilot_done  hits=" + _hits + " kills=" + _kills);
            File.WriteAllText(Path.Combine(_out, "onlinepilot_" + _mode + ".log"), _log.ToString());
            Application.Quit();
        }

        // ---------------- ui ----------------

        static MenuUI Menu => GameDirector.I != null ? GameDirector.I.Menu : null;

        /// <summary>
        /// Looks up input fields by the naming pattern "Input &lt;name&gt;", including inactive
        /// objects. It returns null when none match, so callers check before writing.
        /// </summary>
        static InputField Field(string name) =>
            FindObjectsByType<InputField>(FindObjectsInactive.Include).FirstOrDefault(f => f.name == "Input " + name);

        // Goes through the account and multiplayer pages in each of their states (not set up,
        // forms, errors, codes, signed in, searching, lobby), with a screenshot of each.
        IEnumerator Ui()
        {
            // Menu is null until GameDirector exists, which also keeps the phase read from running
            // too early.
            yield return WaitFor(() => Menu != null && GameDirector.I.CurrentPhase == GameDirector.Phase.Menu, 20f, "menu up");
            yield return Wait(1.6f);
            // Records the real configuration before the overrides below replace it.
            Log("config: accounts configured=" + OnlineConfig.I.AccountsConfigured + " ugs linked=" + OnlineConfig.UgsLinked +
                " missing=" + string.Join("; ", OnlineConfig.I.Missing()));
            yield return Shot("o01_main_badge");

            // Nothing configured: the account and multiplayer pages say so.
            OnlineConfig.Override(new OnlineConfig());
            Menu.ShowAccount();
            yield return Wait(1f);
            yield return Shot("o02_account_not_set_up");
            Menu.ShowMultiplayer();
            yield return Wait(1f);
            yield return Shot("o03_multiplayer_not_set_up");
            Menu.ShowMain();
            yield return Wait(0.8f);
            Menu.OpenSettings();
            yield return Wait(1f);
            yield return Shot("o04_settings_voice_button");
            Menu.ShowVoiceSettings();
            yield return Wait(1f);
            yield return Shot("o05_voice_settings");
            // Back is pressed twice. The first result and SettingsOpen are logged to show where
            // that press landed; the second press is not checked.
            bool back = Menu.HandleBack();
            yield return Wait(0.8f);
            Log("esc from voice page handled=" + back + " settings open=" + Menu.SettingsOpen);
            Menu.HandleBack();
            yield return Wait(0.6f);

            // Accounts configured against a server that does not exist.
            OnlineConfig.Override(new OnlineConfig { supabaseUrl = "https://graphite-online-test.invalid", supabaseAnonKey = "test-anon-key" });
            Menu.ShowAccount();
            yield return Wait(1f);
            yield return Shot("o06_sign_in_form");
            // The name alone may match more than one button; only one whose local y is above 100
            // is taken.
            var create = FindObjectsByType<SketchButton>()
                .FirstOrDefault(b => b.name == "Button create account" && b.transform.localPosition.y > 100f);
            if (create != null) create.onClick.Invoke();
            yield return Wait(0.5f);
            var username = Field("username");
            var email = Field("email");
            var password = Field("password");
            // The fields are filled only for the screenshot; the SignUp calls below pass their own
            // values.
            if (username != null) username.text = "inky_test";
            if (email != null) email.text = "inky@example.com";
            if (password != null) password.text = "correct horse battery";
            yield return Wait(1.2f);
            yield return Shot("o07_create_account_form");

            // Three invalid inputs in a row, each followed immediately by a read of Account.Error
            // with no wait between them. The fourth call is valid and goes out to the unreachable
            // server.
            Account.SignUp("ab", "inky@example.com", "correct horse battery");
            Log("short username -> error: " + Account.Error);
            Account.SignUp("inky_test", "not-an-email", "correct horse battery");
            Log("bad email -> error: " + Account.Error);
            Account.SignUp("inky_test", "inky@example.com", "short");
            Log("short password -> error: " + Account.Error);
            Account.SignUp("inky_test", "inky@example.com", "correct horse battery");
            // Gives the failing request up to 30 seconds to give up before the error page is
            // captured.
            yield return WaitFor(() => !Account.Busy, 30f, "sign-up against an unreachable server finished");
            Log("unreachable server -> state=" + Account.State + " error: " + Account.Error);
            yield return Wait(0.5f);
            yield return Shot("o08_network_error");

            // TestState puts the account directly into the code and signed-in states, so these
            // pages are captured without a live mail or auth round trip.
            Account.TestState(AccountState.NeedsSignupCode, "inky@example.com", "we emailed a 6-digit code to inky@example.com", null);
            yield return Wait(1f);
            yield return Shot("o09_code");
            Account.TestState(AccountState.NeedsLoginCode, "inky@example.com", null,
                "too many emails right now - Supabase's free mailer only sends a few an hour. wait a bit, or set up custom SMTP (ONLINE_SETUP.md)");
            yield return Wait(1f);
            yield return Shot("o10_code_rate_limited");
            Account.TestState(AccountState.SignedIn, "inky@example.com", "", null);
            yield return Wait(1f);
            yield return Shot("o11_signed_in");

            // Signed in, but multiplayer is blocked until the services are linked.
            Menu.ShowMultiplayer();
            yield return Wait(1.2f);
            yield return Shot("o12_multiplayer_blocked_ugs");
            // Forces the linked check on so the pages past the blocked notice can be shown. It is
            // switched back off before the main page is captured.
            OnlineConfig.TestForceUgsLinked = true;
            yield return Wait(1f);
            // Selects the button for the mode at index 1 of ModeNames.
            var mode = FindObjectsByType<SketchButton>().FirstOrDefault(b => b.name == "Button " + NetConst.ModeNames[1]);
            if (mode != null) mode.onClick.Invoke();
            yield return Wait(0.6f);
            yield return Shot("o12b_multiplayer_pick");
            // Shows the searching page without real matchmaking; CancelSearch then exercises the
            // cancel path back to the multiplayer page.
            NetSession.I.TestSearchLook(OnlineMode.TeamDeathmatch, -1, "looking for a match...", null);
            Menu.ShowSearching();
            yield return Wait(1.4f);
            yield return Shot("o12c_finding_match");
            NetSession.I.CancelSearch();
            yield return Wait(0.8f);
            Log("after cancel: phase=" + NetSession.I.Phase + " multiplayer page shown");
            yield return Shot("o12d_after_cancel");

            // Play -> the kind picker -> the multiplayer card, and back.
            Menu.ShowMain();
            yield return Wait(0.8f);
            var play = FindObjectsByType<SketchButton>().FirstOrDefault(b => b.name == "Button play");
            if (play != null) play.onClick.Invoke();
            yield return Wait(1f);
            yield return Shot("o12e_play_kind");
            // The card is matched case-insensitively on "multiplayer" in its name, and the result
            // is logged whether or not it was found.
            var card = FindObjectsByType<SketchCard>().FirstOrDefault(c => c.name.ToLowerInvariant().Contains("multiplayer"));
            Log("multiplayer card " + (card != null ? card.name : "NOT FOUND"));
            if (card != null) card.onClick.Invoke();
            yield return Wait(1f);
            yield return Shot("o12f_multiplayer_from_play");
            Menu.HandleBack();
            yield return Wait(1f);
            yield return Shot("o12g_back_to_play_kind");
            OnlineConfig.TestForceUgsLinked = false;
            Menu.ShowMain();
            yield return Wait(1f);
            yield return Shot("o13_main_signed_in");

            // A directly hosted lobby with a chat line, then leave it.
            NetSession.I.HostDirect(7791, OnlineMode.TeamDeathmatch, 2);
            yield return WaitFor(() => NetSession.I.Phase == SessionPhase.Room, 5f, "direct host room");
            Menu.ShowOnlineRoom();
            OnlineChat.Send("anyone up for a game?");
            yield return Wait(1.4f);
            yield return Shot("o14_match_lobby");
            // Leaves before Finish so the log records the phase after leaving.
            NetSession.I.Leave();
            yield return Wait(1f);
            Log("left; phase=" + NetSession.I.Phase);
            yield return Shot("o15_after_leave");
            Finish();
        }

        // ---------------- match ----------------

        // Real matchmaking: sign in with a test account, press Find a match, wait for the
        // server to open a Relay room, and go into it. Whoever the server picked hosts: the
        // host runs the same checks as a hosted direct game, the joiner the same as a joined one.
        IEnumerator Match()
        {
            yield return WaitFor(() => Menu != null && GameDirector.I.CurrentPhase == GameDirector.Phase.Menu, 20f, "menu up");
            yield return Wait(1.0f);
            // The display name comes from -graphiteNetName, or "tester" when that flag is empty or
            // absent.
            string name = OnlineRoot.Arg("-graphiteNetName");
            Account.DevSignIn(string.IsNullOrEmpty(name) ? "tester" : name);
            var session = NetSession.I;
            session.FindMatch(OnlineMode.FreeForAll, 0);
            string last = null;
            // A 60 second budget. The loop stops early on Room (success) or Offline (failure) and
            // logs each status text once, when it changes.
            float end = Time.realtimeSinceStartup + 60f;
            while (Time.realtimeSinceStartup < end && session.Phase != SessionPhase.Room &&
                   session.Phase != SessionPhase.Offline)
            {
                if (session.Status != last) { last = session.Status; Log("status: " + last); }
                yield return null;
            }
            Log($"matchmaking: phase {session.Phase} host {session.IsHost} lobby {session.LobbyId} error {session.Error}");
            // Any phase other than Room, whether from a timeout or from Offline, counts as a
            // failed match: one screenshot, then Finish.
            if (session.Phase != SessionPhase.Room)
            {
                yield return Shot("m00_failed");
                Finish(); yield break;
            }
            yield return Shot(session.IsHost ? "m01_opened_game" : "m01_joined_game");
            // Yielding the nested coroutine runs Host or Join to completion, and that coroutine's
            // Finish ends the run. Its first Room wait passes at once because the phase is already
            // Room.
            yield return session.IsHost ? Host() : Join();
        }

        /// <summary>
        /// Does not start hosting itself; it waits up to 30 seconds for the session to be in the
        /// Room phase. After that it needs a second player within 120 seconds, or it finishes
        /// early.
        /// </summary>
        IEnumerator Host()
        {
            var session = NetSession.I;
            yield return WaitFor(() => session.Phase == SessionPhase.Room, 30f, "hosting");
            yield return WaitFor(() => session.Players.Count >= 2, 120f, "a client joined");
            if (session.Players.Count < 2) { Finish(); yield break; }
            Log("players: " + string.Join(", ", session.Players.Select(p => p.id + ":" + p.name + (p.host ? "(host)" : ""))));
            // StartsAt stays negative until a countdown is set, as the lobby line in Join also
            // assumes.
            yield return WaitFor(() => session.StartsAt >= 0f, 5f, "countdown started");
            yield return Wait(1.0f);
            yield return Shot("h01_room");
            session.SendChat("hello from the host");
            // The countdown starts the match; this only waits up to 60 seconds for OnlineMatch to
            // report Started.
            yield return WaitFor(() => OnlineMatch.I != null && OnlineMatch.I.Started, 60f, "match started by the countdown");
            var match = OnlineMatch.I;
            if (match == null) { Finish(); yield break; }
            // Every confirmed hit is counted, and the kills among them are counted separately.
            match.HitConfirmed += (kill, head) => { _hits++; if (kill) _kills++; Log("host hit confirmed kill=" + kill + " head=" + head); };
            var director = GameDirector.I;
            yield return WaitFor(() => !match.LocalDead && director.Player != null, 10f, "host spawned");
            if (director.Player == null) { Finish(); yield break; }
            Log("host at " + director.Player.transform.position);
            yield return Wait(1.5f);
            yield return Shot("h02_host_spawned");
            // Walk, take damage, get shot, die, respawn: all visible in the screenshots.
            GInput.Virtual.active = true;
            float t0 = Time.realtimeSinceStartup;
            // Starting at 100 means damage is logged on the first frame only if health is already
            // below 100.
            int lastHealth = 100;
            bool died = false;
            bool hostWalked = false;
            // Periodic captures are numbered from 3, giving h03_match, h04_match and so on every 5
            // seconds.
            int shot = 3;
            float nextShot = t0 + 6f;
            float nextLog = t0;
            // One pass per frame for _seconds of real time (45 by default).
            while (Time.realtimeSinceStartup < t0 + _seconds)
            {
                float t = Time.realtimeSinceStartup - t0;
                // For the first 6 seconds the sign of sin(1.5t) flips every π/1.5 ≈ 2.09 seconds,
                // so the player strafes one way and then the other. Afterwards it stands still.
                GInput.Virtual.move = t < 6f ? new Vector2(Mathf.Sign(Mathf.Sin(t * 1.5f)), 0f) : Vector2.zero;
                // Rounding up means fractional damage shows up only when a whole point is lost:
                // 99.4 still reads as 100, while 98.9 reads as 99 and is logged.
                int hp = Mathf.CeilToInt(director.Player.Health);
                if (hp < lastHealth) Log("host took damage: health " + hp);
                lastHealth = hp;
                // The died flag makes each death logged and captured once; it clears again on
                // respawn.
                if (match.LocalDead && !died)
                {
                    died = true; Log("host died: erased by " + match.KilledBy);
                    yield return Shot("h03_host_dead");
                }
                if (!match.LocalDead && died) { died = false; Log("host respawned at " + director.Player.transform.position); }
                // Every 2 seconds, logs one line per remote avatar.
                if (Time.realtimeSinceStartup >= nextLog)
                {
                    nextLog = Time.realtimeSinceStartup + 2f;
                    foreach (var kv in match.Avatars)
                        Log($"host sees {kv.Value.PlayerName}: visible={kv.Value.Visible} pos={kv.Value.transform.position} vel={kv.Value.Shown.vel}");
                }
                // From 18s, walk next to the visible client, then shoot them for a few seconds, so
                // the host's shots reach them and their health bar drops.
                if (t > 18f && !hostWalked && !match.LocalDead)
                {
                    var client = match.Avatars.Values.FirstOrDefault(a => a != null && a.Visible);
                    if (client != null)
                    {
                        hostWalked = true;
                        Vector3 at = client.transform.position;
                        float[] dirs = { 0f, 90f, 180f, 270f, 45f, 135f, 225f, 315f };
                        for (int i = 0; i < dirs.Length; i++)
                        {
                            float h = dirs[i];
                            // For example, h = 90 rotates forward to +x, giving a point 8 units
                            // along +x from the client.
                            Vector3 to = at + Quaternion.Euler(0f, h, 0f) * Vector3.forward * 8f;
                            if (!Physics.Linecast(at + Vector3.up * 1.4f, to + Vector3.up * 1.4f, Layers.WorldMask, QueryTriggerInteraction.Ignore) &&
                                Physics.Raycast(to + Vector3.up * 3f, Vector3.down, out var hit, 6f, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                            {
                                // Lands 0.05 above the hit point. The heading h + 180 is the
                                // reverse of the offset direction, which points back toward the
                                // client.
                                director.Motor.Teleport(hit.point + Vector3.up * 0.05f, h + 180f);
                                Log("host moved next to the client at " + hit.point);
                                break;
                            }
                        }
                    }
                }
                // Shoots only in the 20–25 second window, and only after the move succeeded. Fire
                // starts at 20.6 seconds and drops on every frame whose frameCount is divisible by
                // 20, so the press is repeatedly released and re-pressed.
                if (hostWalked && t > 20f && t < 25f && !match.LocalDead)
                {
                    var client = match.Avatars.Values.FirstOrDefault(a => a != null && a.Visible);
                    if (client != null)
                    {
                        Aim(director, client.AimPoint);
                        GInput.Virtual.aim = true;
                        GInput.Virtual.fire = t > 20.6f && Time.frameCount % 20 != 0;
                    }
                }
                else { GInput.Virtual.fire = false; GInput.Virtual.aim = false; }
                if (Time.realtimeSinceStartup >= nextShot)
                {
                    nextShot = Time.realtimeSinceStartup + 5f;
                    yield return Shot("h0" + shot++ + "_match");
                }
                yield return null;
            }
            // default clears every virtual input, including active, so the scripted control stops
            // here.
            GInput.Virtual = default;
            Log("feed:\n  " + string.Join("\n  ", match.Feed.Select(f => f.text)));
            Log("scores: " + string.Join(", ", session.Players.Select(p => p.name + " " + p.kills + "/" + p.deaths)));
            // The host ends the match itself; Join only waits for the match to report Over.
            match.TestEndNow();
            yield return Wait(2f);
            yield return Shot("h20_match_over");
            // The match ends, everyone goes back to the lobby, the game does not close.
            yield return WaitFor(() => session.Phase == SessionPhase.Room &&
                !(GameDirector.I == null || GameDirector.I.CurrentPhase != GameDirector.Phase.Menu), 25f, "back in the room");
            yield return Wait(2f);
            yield return Shot("h21_back_in_room");
            Log("last result: " + session.LastResultTitle);
            // Then the host leaves, and the game closes.
            yield return Wait(2f);
            // Leaving is the event Join waits for, when its session turns Offline.
            session.Leave();
            yield return Wait(1f);
            Finish();
        }

        // Where everything is: if the avatar is missing or off-screen, say where instead of
        // declaring it gone.
        void Describe(RemoteAvatar a)
        {
            var body = a.GetComponentInChildren<AI.Mannequin>(true);
            if (body == null) { Log("avatar has no body"); return; }
            Log($"avatar root={a.transform.position} body active={body.gameObject.activeInHierarchy} hips={body.hips.position} chest={body.chest.position} head={body.head.position} footL={body.footL.position}");
            var block = new MaterialPropertyBlock();
            foreach (var r in body.GetComponentsInChildren<Renderer>(true))
            {
                r.GetPropertyBlock(block);
                Log($"  renderer {r.name} enabled={r.enabled} active={r.gameObject.activeInHierarchy} visible={r.isVisible} layer={r.gameObject.layer} erase={block.GetFloat("_Erase")} bounds={r.bounds.center}/{r.bounds.size}");
            }
        }

        /// <summary>
        /// Turns the camera toward a world point. For a level point straight ahead on +z, yaw and
        /// pitch are 0; for a point 45° above, dir.y ≈ 0.707 gives pitch −45, so negative pitch
        /// looks up. The clamp keeps Asin in its domain despite rounding, and a missing camera
        /// means no change.
        /// </summary>
        static void Aim(GameDirector d, Vector3 point)
        {
            if (d.PCam == null || d.PCam.cam == null) return;
            Vector3 dir = (point - d.PCam.cam.transform.position).normalized;
            float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            float pitch = -Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg;
            d.PCam.SetYawPitch(yaw, pitch);
        }

        /// <summary>
        /// Waits up to 60 seconds for Room and logs the session error if it never comes. Then it
        /// checks that the host's chat line arrives, replies, and plays the same scripted loop as
        /// Host, with its own timings.
        /// </summary>
        IEnumerator Join()
        {
            var session = NetSession.I;
            yield return WaitFor(() => session.Phase == SessionPhase.Room, 60f, "joined the room");
            if (session.Phase != SessionPhase.Room) { Log("error: " + session.Error); Finish(); yield break; }
            Log("my id " + session.LocalId + "; players: " + string.Join(", ", session.Players.Select(p => p.id + ":" + p.name)));
            // Matches the exact text Host sends with SendChat, so a change to either string breaks
            // this check.
            yield return WaitFor(() => OnlineChat.History.Any(l => l.text.Contains("hello from the host")), 20f, "host chat arrived");
            OnlineChat.Send("hi host, it's the client");
            yield return Wait(0.5f);
            yield return Wait(1.5f);
            // The local player's ping comes from session.Rtt, others from their ping field. Time
            // to start is StartsAt − ServerTime, or "-" while StartsAt is negative.
            Log($"lobby: {session.Players.Count}/{session.MaxPlayers} players, pings {string.Join(", ", session.Players.Select(p => p.name + "=" + (p.id == session.LocalId ? session.Rtt : p.ping) + "ms"))}, starts in {(session.StartsAt >= 0 ? (session.StartsAt - session.ServerTime).ToString("F1") : "-")}");
            yield return Shot("j01_room");
            yield return WaitFor(() => OnlineMatch.I != null && OnlineMatch.I.Started, 90f, "match started");
            var match = OnlineMatch.I;
            if (match == null) { Finish(); yield break; }
            match.HitConfirmed += (kill, head) => { _hits++; if (kill) _kills++; Log("client hit confirmed kill=" + kill + " head=" + head); };
            var director = GameDirector.I;
            // A timeout here does not stop the run; only a missing player does.
            yield return WaitFor(() => !match.LocalDead && match.Avatars.Values.Any(a => a != null && a.Visible), 15f, "client spawned and sees the host");
            if (director.Player == null) { Finish(); yield break; }
            float t0 = Time.realtimeSinceStartup;
            float nextLog = t0;
            // Captures are numbered from 2 and zero-padded below 10: j02 … j09, then j10.
            float nextShot = t0 + 3f;
            int shot = 2;
            bool walked = false;
            bool died = false;
            int lastHealth = 100;
            GInput.Virtual.active = true;
            while (Time.realtimeSinceStartup < t0 + _seconds)
            {
                float t = Time.realtimeSinceStartup - t0;
                // The first non-null avatar is treated as the host.
                var host = match.Avatars.Values.FirstOrDefault(a => a != null);
                if (Time.realtimeSinceStartup >= nextLog && host != null)
                {
                    nextLog = Time.realtimeSinceStartup + 2f;
                    Log($"client sees {host.PlayerName}: visible={host.Visible} pos={host.transform.position} vel={host.Shown.vel} rtt={session.Rtt}ms");
                }
                int hp = Mathf.CeilToInt(director.Player.Health);
                if (hp < lastHealth) Log("client took damage: health " + hp);
                lastHealth = hp;
                if (match.LocalDead && !died)
                {
                    died = true; Log("client died: erased by " + match.KilledBy);
                    yield return Shot("j09_client_dead");
                }
                if (!match.LocalDead && died)
                {
                    died = false;
                }
                // Walk next to the host so we can see their body and be shot by them.
                if (!walked && t > 7f && host != null && host.Visible && !match.LocalDead)
                {
                    walked = true;
                    Vector3 at = host.transform.position;
                    float[] dirs = { 0f, 90f, 180f, 270f, 45f, 135f, 225f, 315f };
                    for (int i = 0; i < dirs.Length; i++)
                    {
                        float h = dirs[i];
                        Vector3 to = at + Quaternion.Euler(0f, h, 0f) * Vector3.forward * 9f;
                        // Walkable ground at the destination, no wall between it and the host.
                        bool walledOff = Physics.Linecast(at + Vector3.up * 1.4f, to + Vector3.up * 1.4f, Layers.WorldMask, QueryTriggerInteraction.Ignore);
                        if (walledOff) continue;
                        if (Physics.Raycast(to + Vector3.up * 3f, Vector3.down, out var hit, 6f, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                        {
                            director.Motor.Teleport(hit.point + Vector3.up * 0.05f, h + 180f);
                            Log("client moved next to the host at " + hit.point);
                            _describeAt = Time.realtimeSinceStartup + 1.2f;
                            break;
                        }
                    }
                }
                // Shoots in the 10–15 second window, firing from 10.6 seconds, with the same
                // one-frame release every 20 frames.
                if (walked && t > 10f && t < 15f && host != null && host.Visible && !match.LocalDead)
                {
                    // Look at the host, and shoot at them.
                    Aim(director, host.AimPoint);
                    GInput.Virtual.aim = true;
                    GInput.Virtual.fire = t > 10.6f && Time.frameCount % 20 != 0;
                }
                else { GInput.Virtual.fire = false; GInput.Virtual.aim = false; }
                // Fires once, because it resets _describeAt to −1. It re-aims and yields a frame
                // before capturing, so the close look faces the host.
                if (_describeAt > 0f && Time.realtimeSinceStartup >= _describeAt && host != null)
                {
                    _describeAt = -1f;
                    Describe(host);
                    Aim(director, host.AimPoint);
                    yield return null;
                    yield return Shot("j03b_close_look");
                }
                if (Time.realtimeSinceStartup >= nextShot)
                {
                    // Captures every 1.5 seconds between 9 and 16 seconds, around the approach and
                    // the shooting, and every 5 seconds otherwise.
                    nextShot = Time.realtimeSinceStartup + (t > 9f && t < 16f ? 1.5f : 5f);
                    yield return Shot("j" + (shot < 10 ? "0" : "") + shot++ + "_match");
                }
                yield return null;
            }
            GInput.Virtual = default;
            Log("feed:\n  " + string.Join("\n  ", match.Feed.Select(f => f.text)));
            Log("scores: " + string.Join(", ", session.Players.Select(p => p.name + " " + p.kills + "/" + p.deaths)));
            // Waits for the host's TestEndNow to end the match for everyone.
            yield return WaitFor(() => match == null || match.Over, 20f, "match over from the host");
            yield return Wait(1.5f);
            yield return Shot("j20_match_over");
            yield return WaitFor(() => session.Phase == SessionPhase.Room &&
                !(GameDirector.I == null || GameDirector.I.CurrentPhase != GameDirector.Phase.Menu), 25f, "back in the room");
            yield return Wait(2f);
            yield return Shot("j21_back_in_room");
            // The host leaves; our session closes with a notice, instead of staying stranded
            // waiting for a game that no longer exists.
            yield return WaitFor(() => session.Phase == SessionPhase.Offline, 20f, "host closed the game");
            Log("after host left: notice=" + session.Notice);
            yield return Wait(1.5f);
            yield return Shot("j22_host_left");
            Finish();
        }

        /// <summary>
        /// −1 means no close look is pending; only a successful move in Join sets it to a future
        /// time.
        /// </summary>
        float _describeAt = -1f;
    }
}
