/*
 * Drives the game through scripted scenes when the command line asks for it, saving screenshots
 * into a chosen folder and a text log there before quitting. Requested reads the arguments once
 * into static fields, and Ensure then builds a single persistent object that carries this
 * component. Start hooks error logging and launches Run, which picks one branch by the mode
 * string. Each branch steers the director, bots and menus and pauses between steps through Wait,
 * Shot, Measure, WaitForScene and WaitForMatch. Every branch ends by writing menupilot.log and
 * quitting, and all of them append to the shared _log buffer.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Graphite.AI;
using Graphite.Game;
using Graphite.Rendering;
using Graphite.UI;
using Graphite.Weapons;

namespace Graphite.Testing
{
    // Menu and live-match screenshots, started by -graphiteMenuTest <folder>
    // [-graphiteMenuTestMode menus|maps|roles|cover|tdm|range|perf|wavesoak|soak] [-graphiteOnlyMap N]
    // perf: live-match frame times with parts of the scene switched off in turn
    // range: the shooting range, after a drop and before
    // soak: every map in Free-for-all for 45 s, logging errors
    //       (-graphiteSoakSeconds N to change the duration, -graphiteOnlyMap N to do one map only,
    //        -graphiteSoakShots N to look at a bot every N seconds)
    public class MenuPilot : MonoBehaviour
    {
        /// <summary>
        /// Argument values filled in by Requested. _onlyMap of -1 means every map and _soakShots of
        /// 0 turns soak screenshots off. A number that fails to parse leaves the TryParse result of
        /// 0 in its field, so a bad -graphiteOnlyMap value selects map 0 and a bad
        /// -graphiteSoakSeconds value gives a zero-length soak. _parsed keeps the scan to a single
        /// pass.
        /// </summary>
        static string _out, _mode; static float _soakSeconds = 45f; static int _onlyMap = -1; static float _soakShots = 0f; static bool _parsed;
        /// <summary>
        /// The one live component, set by Ensure. Active reports it, and Ensure checks it before
        /// creating another.
        /// </summary>
        static MenuPilot _instance;
        /// <summary>
        /// Parses the command line on first access and caches the result, so later reads cost
        /// nothing and see the same values.
        /// </summary>
        public static bool Requested { get {
            if (!_parsed) { _parsed = true;
                var a = System.Environment.GetCommandLineArgs();
                // The loop stops one short of the end so a[i + 1] is always in range. A flag given
                // as the very last argument has no value and is ignored. A flag given twice keeps
                // its later value.
                for (int i = 0; i < a.Length - 1; i++)
                {
                    if (a[i] == "-graphiteMenuTest") _out = a[i + 1];
                    if (a[i] == "-graphiteMenuTestMode") _mode = a[i + 1];
                    if (a[i] == "-graphiteOnlyMap") int.TryParse(a[i + 1], out _onlyMap);
                    // Invariant culture makes "2.5" parse the same way on machines whose locale
                    // uses a decimal comma.
                    if (a[i] == "-graphiteSoakShots") float.TryParse(a[i + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _soakShots);
                    if (a[i] == "-graphiteSoakSeconds") float.TryParse(a[i + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _soakSeconds);
                }
            }
            // Only the output folder decides whether the pilot runs. A null mode is valid and
            // leads to the default menus-plus-maps run in Run.
            return !string.IsNullOrEmpty(_out); } }
        public static bool Active => _instance != null;
        public static void Ensure()
        {
            // Calling Ensure again, or without -graphiteMenuTest, does nothing, so at most one
            // pilot exists.
            if (_instance != null || !Requested) return;
            // DontDestroyOnLoad lets the object and its running coroutine live through the scene
            // changes that StartMatch and ReturnToMenu trigger, which WaitForScene waits on.
            var g = new GameObject("MenuPilot"); DontDestroyOnLoad(g); _instance = g.AddComponent<MenuPilot>();
        }

        /// <summary>
        /// Every log line from every mode, plus captured errors, builds up here and is written to
        /// disk only once, at the end of a run.
        /// </summary>
        readonly StringBuilder _log = new StringBuilder();

        // Frames over the map sweep, for the per-map frame rate
        int _fpsFrames; float _fpsAccum;

        void Start()
        {
            // CreateDirectory does nothing if the folder already exists, so the same output folder
            // can be reused across runs.
            System.IO.Directory.CreateDirectory(_out);
            // Only errors and exceptions are recorded, each with its stack trace. This also
            // catches the errors Click logs for a missing button. The handler stays attached until
            // the application quits.
            Application.logMessageReceived += (c, st, type) => { if (type == LogType.Error || type == LogType.Exception) _log.AppendLine($"[{type}] {c}\n{st}"); };
            // Run is started only after the folder exists and the handler is attached, so even the
            // first shot and the first error have somewhere to go.
            StartCoroutine(Run());
        }

        void Update()
        {
            // Unscaled time keeps the count honest while the game is paused or slowed down.
            _fpsAccum += Time.unscaledDeltaTime;
            _fpsFrames++;
        }

        IEnumerator Shot(string name)
        {
            // Capturing at end of frame takes the finished image, with UI drawn, rather than a
            // frame still being rendered.
            yield return new WaitForEndOfFrame();
            // The file name is the shot name plus .png inside the output folder. A name used twice
            // overwrites the earlier image.
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(_out, name + ".png"));
            _log.AppendLine($"shot {name} t={Time.realtimeSinceStartup:F1}");
            // The extra frame separates the capture from whatever the caller changes next.
            yield return null;
        }

        // Frames per second over three seconds, and (through the frame timing manager) how the
        // frame is spent on the CPU and the GPU
        IEnumerator Measure(string label)
        {
            // A 0.6 s settle keeps the frame right after a scene change out of the average.
            yield return Wait(0.6f);
            // frames counts every frame in the window. timed counts only the frames that had
            // timing data, so the two can differ.
            int frames = 0; double cpu = 0, gpu = 0, render = 0; int timed = 0;
            float start = Time.realtimeSinceStartup;
            // A one-element buffer is reused so GetLatestTimings copies the newest frame's timing
            // into it each time.
            var t = new FrameTiming[1];
            while (Time.realtimeSinceStartup < start + 3f)
            {
                yield return null; frames++;
                FrameTimingManager.CaptureFrameTimings();
                // Frames without timing data are skipped. When none had data, timed stays 0 and
                // the CPU/GPU columns are left out of the log line.
                if (FrameTimingManager.GetLatestTimings(1, t) > 0)
                {
                    cpu += t[0].cpuMainThreadFrameTime; render += t[0].cpuRenderThreadFrameTime;
                    gpu += t[0].gpuFrameTime; timed++;
                }
            }
            // s is the measured span, slightly over 3 s because the loop checks the clock only
            // after each frame. For example, 540 frames in 3.0 s logs 180 fps and 5.56 ms/frame.
            float s = Time.realtimeSinceStartup - start;
            // The render scale is read from the active URP asset. Under any other pipeline it logs
            // as 0.
            var u = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset;
            _log.AppendLine($"perf {label,-22} {frames / s,6:F0} fps  {s * 1000f / frames,5:F2} ms/frame  scale {(u != null ? u.renderScale : 0):F2}" +
                (timed > 0 ? $"  cpuMain {cpu / timed:F2}  cpuRender {render / timed:F2}  gpu {gpu / timed:F2}" : ""));
        }

        /// <summary>
        /// Real time since startup is used, not scaled time, so waits still finish while the game
        /// is paused or timeScale is 0.
        /// </summary>
        static IEnumerator Wait(float s) { float e = Time.realtimeSinceStartup + s; while (Time.realtimeSinceStartup < e) yield return null; }

        static void Click(string buttonName)
        {
            // Buttons are found by the GameObject name "Button " plus the given word, in unsorted
            // order. If two share a name, which one gets clicked is not fixed.
            var b = Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None).FirstOrDefault(x => x.name == "Button " + buttonName);
            if (b != null) b.onClick.Invoke(); else Debug.LogError("MenuPilot: no button " + buttonName);
        }

        /// <summary>
        /// One coroutine runs the whole session. Each special mode returns early, and soak plus the
        /// default run fall through to the shared tail that writes the log.
        /// </summary>
        IEnumerator Run()
        {
            Loadout.Volatile = true;
            // With no mode, both flags are true. "menus" skips the map sweep, "maps" skips the
            // menus, and "soak" clears both, so after the soak loop the tail only writes the log
            // and quits.
            bool wantMenus = _mode != "maps" && _mode != "soak";
            bool wantMaps = _mode != "menus" && _mode != "soak";
            if (_mode == "roles")
            {
                // Every grunt role lined up in front of the player, then a marksman off to the side
                yield return Wait(1.2f);
                var d = GameDirector.I;
                d.StartGame(GameDirector.GameMode.Waves);
                // An invulnerable player keeps bots from ending the scene early. The same is done
                // in the other live modes.
                d.Player.Invulnerable = true;
                yield return Wait(0.5f);
                var pt = d.Player.transform;
                int i = 0;
                // Each GruntRole value is spawned once, in declaration order, and ForceRole is set
                // before each Spawn.
                foreach (GruntRole role in System.Enum.GetValues(typeof(GruntRole)))
                {
                    EnemyAI.ForceRole = role;
                    // Bots stand 7 m ahead, 2.2 m apart: i = 0 sits 2.2 m left, i = 1 centred, i =
                    // 2 2.2 m right. Adding 180° to the player's yaw turns each one to face the
                    // player.
                    EnemyAI.Spawn(EnemyType.Grunt, pt.position + pt.forward * 7f + pt.right * (i - 1) * 2.2f, pt.eulerAngles.y + 180f, 1, null);
                    i++;
                }
                // Clearing ForceRole keeps later spawns from inheriting the last role.
                EnemyAI.ForceRole = null;
                yield return Wait(1.6f); yield return Shot("r0_lineup");
                yield return Wait(0.8f); yield return Shot("r1_engage");
                yield return Wait(0.7f); yield return Shot("r2_engage");
                // The loop runs over a copy so that EnemyAI.All may change while the bots are
                // destroyed.
                foreach (var bot in EnemyAI.All.ToArray()) if (bot != null) Destroy(bot.gameObject);
                d.Motor.Teleport(new Vector3(0f, 0.1f, -14f), 0f); d.PCam.SetYawPitch(0f, 0f);
                yield return Wait(0.2f);
                EnemyAI.ForceRole = GruntRole.Marksman;
                // The marksman starts 24 m to the player's left on the same z line. Yaw 90 faces
                // +x, toward the player at x = 0.
                var marksman = EnemyAI.Spawn(EnemyType.Grunt, new Vector3(-24f, 0.1f, -14f), 90f, 1, null);
                _log.AppendLine("marksman spawned at " + (marksman != null ? marksman.transform.position.ToString() : "null"));
                EnemyAI.ForceRole = null;
                // Aiming events are logged through OnMarksmanAiming for the rest of the run. The
                // handler is not removed before the application quits.
                EnemyAI.MarksmanAiming += OnMarksmanAiming;
                float until = Time.realtimeSinceStartup + 6f;
                // The loop runs at most six times and also stops after 6 s of real time, whichever
                // limit comes first.
                for (int k = 0; Time.realtimeSinceStartup < until && k < 6; k++)
                {
                    yield return Wait(0.45f); yield return Shot("r3_behind" + k);
                    foreach (var n in EnemyAI.All)
                        if (n != null)
                            _log.AppendLine($"  t={Time.time:F2} {n.name} {n.Role} at {n.transform.position} dist {Vector3.Distance(n.transform.position, pt.position):F1}");
                }
                _log.AppendLine("menupilot_done");
                // The log is written before Quit so it survives even if the process ends at once.
                System.IO.File.WriteAllText(System.IO.Path.Combine(_out, "menupilot.log"), _log.ToString());
                Application.Quit();
                yield break;
            }
            if (_mode == "cover")
            {
                // A frozen rifleman posed close up, then three riflemen taking cover, a turn,
                // a reload in place and a stray bot left behind the player
                yield return Wait(1.2f);
                var d = GameDirector.I;
                // TestHoldWaves is set before StartGame so it is already in force when the waves
                // start.
                GameDirector.TestHoldWaves = true;
                d.StartGame(GameDirector.GameMode.Waves);
                d.Player.Invulnerable = true;
                yield return Wait(0.5f);
                // Bots the wave start may already have spawned are removed so only the posed
                // rifleman is in view.
                foreach (var bot in EnemyAI.All.ToArray()) if (bot != null) Destroy(bot.gameObject);
                var pt = d.Player.transform;
                EnemyAI.ForceRole = GruntRole.Rifleman;
                var man = EnemyAI.Spawn(EnemyType.Grunt, pt.position + pt.forward * 3.4f, pt.eulerAngles.y + 180f, 1, null);
                EnemyAI.ForceRole = null;
                yield return Wait(1.5f);
                // The bot is frozen first, then its agent is disabled, so its own logic and
                // navigation cannot move it once it is placed by hand.
                man.Freeze();
                d.Holder.gameObject.SetActive(false);
                var cam = d.PCam.cam.transform;
                var fwd = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized;
                var agent = man.GetComponent<UnityEngine.AI.NavMeshAgent>();
                // An enabled NavMeshAgent controls the transform position, so it is turned off
                // before the position is written.
                if (agent != null) agent.enabled = false;
                // The bot is placed 3.2 m in front of the camera along its level forward
                // direction, at the player's foot height, so camera pitch does not lift it off the
                // ground.
                man.transform.position = new Vector3(cam.position.x, pt.position.y, cam.position.z) + fwd * 3.2f;
                d.PCam.SetYawPitch(pt.eulerAngles.y, 12f);
                var mannequin = man.GetComponent<Mannequin>();
                // crouch is 0 standing or 1 kneeling. reload is -1 for no reload, otherwise a
                // progress fraction between 0 and 1. yaw is added to the player's heading: 180
                // faces the camera, 90 shows a side, and -60 shows mostly the back.
                var poses = new (string name, float crouch, float reload, float yaw)[]
                {
                    ("c0_stand", 0f, -1f, 180f), ("c1_kneel", 1f, -1f, 180f), ("c2_rl12", 1f, 0.12f, 180f),
                    ("c3_rl20", 1f, 0.2f, 180f), ("c4_rl38", 1f, 0.38f, 180f), ("c5_rl64", 1f, 0.64f, 180f),
                    ("c6_rl81", 1f, 0.81f, 180f), ("c7_side_kneel", 1f, -1f, 90f), ("c8_side_rl20", 1f, 0.2f, 90f),
                    ("c9_side_rl81", 1f, 0.81f, 90f), ("c10_side_stand_rl20", 0f, 0.2f, 90f), ("c11_side_aim", 0f, -1f, 90f),
                    ("c12_front_aim", 0f, -1f, 150f), ("c13_back_aim", 0f, -1f, -60f), ("c14_side_kneel_aim", 1f, -1f, 90f),
                    ("c15_front_kneel_aim", 1f, -1f, 160f), ("c16_front_low", 0f, -1f, 160f)
                };
                foreach (var pose in poses)
                {
                    man.transform.rotation = Quaternion.Euler(0f, pt.eulerAngles.y + pose.yaw, 0f);
                    // Animate is called every frame for 0.6 s, which gives the mannequin time to
                    // settle into the pose before the shot.
                    float until = Time.realtimeSinceStartup + 0.6f;
                    while (Time.realtimeSinceStartup < until)
                    {
                        var p = new Mannequin.Pose
                        {
                            aiming = pose.name.Contains("aim") || pose.name == "c0_stand",
                            aimPitch = 0f,
                            crouch = pose.crouch,
                            reloading = pose.reload >= 0f,
                            reload = pose.reload
                        };
                        mannequin.Animate(in p, Time.deltaTime);
                        yield return null;
                    }
                    yield return Shot(pose.name);
                }
                Destroy(man.gameObject);
                // The gun holder, hidden for the close-up poses, is turned back on for the live
                // part.
                d.Holder.gameObject.SetActive(true);
                d.PCam.SetYawPitch(pt.eulerAngles.y, 0f);
                yield return Wait(0.3f);
                var men = new List<EnemyAI>();
                // Three riflemen are spread out: x = 0 stands 13 m ahead and 5 m left, x = 1
                // stands 14.5 m ahead and centred, x = 2 stands 16 m ahead and 5 m right.
                for (int x = 0; x < 3; x++)
                {
                    EnemyAI.ForceRole = GruntRole.Rifleman;
                    var y = EnemyAI.Spawn(EnemyType.Grunt, pt.position + pt.forward * (13f + x * 1.5f) + pt.right * (x - 1) * 5f, pt.eulerAngles.y + 180f, 1, null);
                    EnemyAI.ForceRole = null;
                    // A failed spawn is skipped, so men can hold fewer than three. The index
                    // checks below allow for that.
                    if (y != null) men.Add(y);
                }
                yield return Wait(2.6f);
                // The first two riflemen get DebugTakeCover with opposite flags. The third is left
                // to its own behaviour as a comparison.
                if (men.Count > 0 && men[0] != null) men[0].DebugTakeCover(false);
                if (men.Count > 1 && men[1] != null) men[1].DebugTakeCover(true);
                var activities = new HashSet<string>();
                // 40 steps of at least 0.5 s each give about 20 s. step % 4 == 1 fires on steps 1,
                // 5, …, 37, giving ten shots named live0 to live9.
                for (int step = 0; step < 40; step++)
                {
                    yield return Wait(0.5f);
                    for (int z = 0; z < men.Count; z++)
                    {
                        var m = men[z];
                        if (m == null || m.IsDead) continue;
                        // The set gathers each distinct Activity string seen over the whole watch,
                        // for the summary line.
                        activities.Add(m.Activity);
                        // t is the planned time, step × 0.5, not measured time, so it drifts
                        // behind the clock by the time each shot takes.
                        _log.AppendLine($"t={step * 0.5f:F1} man{z} {m.Activity} at {m.transform.position} dist {Vector3.Distance(m.transform.position, pt.position):F1}");
                    }
                    if (step % 4 == 1) yield return Shot("live" + step / 4);
                }
                _log.AppendLine("activities seen: " + string.Join(", ", activities));
                foreach (var bot in EnemyAI.All.ToArray()) if (bot != null) Destroy(bot.gameObject);
                yield return Wait(0.2f);
                // One rifleman seen from the side while it turns toward the player
                EnemyAI.ForceRole = GruntRole.Rifleman;
                var turnAt = pt.position + pt.forward * 5f;
                var turner = EnemyAI.Spawn(EnemyType.Grunt, turnAt, pt.eulerAngles.y + 180f, 1, null);
                EnemyAI.ForceRole = null;
                yield return Wait(2.2f);
                if (turner != null)
                {
                    // The player is placed 5.5 m along the player's own right from the bot.
                    // Atan2(x, z) turns the look vector into a yaw with 0 along +z; a look of
                    // (-5.5, 0, 0) gives -90°.
                    var at = turner.transform.position + pt.right * 5.5f;
                    var look = turner.transform.position - at;
                    d.Motor.Teleport(at, Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg);
                    d.PCam.SetYawPitch(Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg, 8f);
                    // Six shots about 0.07 s apart catch the turn in progress.
                    for (int k = 0; k < 6; k++) { yield return Wait(0.07f); yield return Shot("c_turn" + k); }
                }
                foreach (var bot in EnemyAI.All.ToArray()) if (bot != null) Destroy(bot.gameObject);
                yield return Wait(0.2f);
                // A reload close up
                EnemyAI.ForceRole = GruntRole.Rifleman;
                // The bot stands 4.5 m ahead and 0.8 m right. A yaw of player + 160° turns it 20°
                // away from facing straight at the player, so the reload is seen at an angle.
                var reloader = EnemyAI.Spawn(EnemyType.Grunt, pt.position + pt.forward * 4.5f + pt.right * 0.8f, pt.eulerAngles.y + 160f, 1, null);
                EnemyAI.ForceRole = null;
                yield return Wait(1.5f);
                if (reloader != null)
                {
                    reloader.DebugReloadInPlace();
                    for (int k = 0; k < 6; k++)
                    {
                        yield return Wait(0.42f);
                        // As with the cover log, t is the planned offset k × 0.42 s.
                        _log.AppendLine($"close reload t={k * 0.42f:F2} {reloader.Activity}");
                        yield return Shot("c_live_reload" + k);
                    }
                }
                // The last bot moved behind the player, with the wave queue emptied
                men.Clear();
                if (reloader != null) men.Add(reloader);
                // The wave queue is cleared before the bot is moved, so the stray at 14 m behind
                // and 6 m right is the only enemy left during the 9.5 s wait.
                d.TestClearQueue();
                if (reloader != null) reloader.transform.position = pt.position - pt.forward * 14f + pt.right * 6f;
                yield return Wait(9.5f);
                _log.AppendLine($"enemies left {d.EnemiesLeft}, alive {EnemyAI.All.Count}");
                yield return Shot("c_stray");
                // Whichever tracked bot still lives takes 500 damage, so the field is clear before
                // the player is killed.
                var live = men.FirstOrDefault(e => e != null && !e.IsDead);
                if (live != null) live.TakeDamage(500f, live.AimPoint, pt.forward, null, 10f, d.Player);
                yield return Wait(0.4f);
                // Invulnerability is removed just before 500 damage to the player, to reach the
                // game-over screen.
                d.Player.Invulnerable = false;
                d.Player.TakeDamage(500f, pt.position + pt.forward * 3f);
                yield return Wait(1.4f);
                yield return Shot("c_gameover");
                // The stats summary is logged only when MatchStats has an instance. Otherwise
                // "none" is written.
                _log.AppendLine("stats: " + (MatchStats.I != null ? MatchStats.I.Summary() : "none"));
                _log.AppendLine("menupilot_done");
                System.IO.File.WriteAllText(System.IO.Path.Combine(_out, "menupilot.log"), _log.ToString());
                Application.Quit();
                yield break;
            }
            if (_mode == "tdm")
            {
                // A team match: the scoreboard, a bot of each team seen up close, the chat box
                yield return Wait(1.2f);
                var d = GameDirector.I;
                // With no -graphiteOnlyMap the team match uses map 0.
                d.StartMatch(GameDirector.GameMode.TeamDeathmatch, _onlyMap < 0 ? 0 : _onlyMap);
                // GameDirector.I is read again after the wait because the match may be run by a
                // different director instance than the one that started it.
                yield return WaitForMatch(d);
                d = GameDirector.I;
                d.Player.Invulnerable = true;
                yield return Wait(7f);
                yield return Shot("t0_start");
                // The virtual input is switched on with the scoreboard held, then both flags are
                // cleared after the shot.
                GInput.Virtual.active = true;
                GInput.Virtual.scoreboard = true;
                yield return Wait(0.5f);
                yield return Shot("t1_board");
                GInput.Virtual.scoreboard = false; GInput.Virtual.active = false;
                // 7 s + 0.5 s + 18 s plus shot frames is a little over 25 s of play, which the
                // next log line reports as "after 25 s".
                yield return Wait(18f);
                var m = d.Match;
                // TeamKills[0] is labelled pencils and TeamKills[1] inks, the same labels the team
                // shots below use.
                _log.AppendLine($"tdm after 25 s: pencils {m.TeamKills[0]} - {m.TeamKills[1]} inks; bots alive {EnemyAI.All.Count}");
                foreach (var e in m.Entries) _log.AppendLine($"  {e.name} team {e.team} {e.kills}/{e.deaths}");
                foreach (var bot in EnemyAI.All)
                {
                    // The search includes inactive child renderers, drops null material slots and
                    // lists each material name once per bot.
                    var bodyMats = bot.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).Where(x => x != null).Select(x => x.name).Distinct();
                    _log.AppendLine($"  body {bot.name} team {bot.Entry?.team} role {bot.Role} mats {string.Join("/", bodyMats)}");
                }
                // A bot of team 0, then one of team 1
                foreach (var team in new[] { 0, 1 })
                {
                    // For each team, the first living bot with an entry on that team is picked. A
                    // team with none is skipped without a shot.
                    var bot = EnemyAI.All.FirstOrDefault(e => e != null && !e.IsDead && e.Entry != null && e.Entry.team == team);
                    if (bot == null) continue;
                    // The camera is placed 5 m behind the bot and 2 m to its right, then turned
                    // back toward it.
                    var p = bot.transform.position - bot.transform.forward * 5f + bot.transform.right * 2f;
                    var look = bot.transform.position - p;
                    d.Motor.Teleport(p + Vector3.up * 0.1f, Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg);
                    d.PCam.SetYawPitch(Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg, 6f);
                    yield return Wait(0.30f);
                    yield return Shot(team != 0 ? "t3_ink" : "t2_teammate");
                }
                ChatBox.Post("stipple", "cover me, going round the left", false);
                ChatBox.Post("", "smear joined the inks", true);
                ChatBox.I.DebugType("on my way", true);
                yield return Wait(0.3f);
                ChatBox.I.DebugType("anyone got eyes on the tower?", false);
                yield return Wait(0.4f);
                yield return Shot("t3b_chat");
                ChatBox.I.Close();
                yield return Wait(0.3f);
                yield return Shot("t3c_chat_closed");
                // EndNow ends the match directly, so the end screen can be captured without
                // playing to the kill limit.
                m.EndNow();
                yield return Wait(1.0f);
                yield return Shot("t4_over");
                _log.AppendLine("menupilot_done");
                System.IO.File.WriteAllText(System.IO.Path.Combine(_out, "menupilot.log"), _log.ToString());
                Application.Quit();
                yield break;
            }
            if (_mode == "range")
            {
                // The shooting range: the booth, a dummy dropped and redrawn, a walker, the pause
                yield return Wait(1.2f);
                var d = GameDirector.I;
                // The range is started by its own map index rather than by a number from the
                // command line.
                d.StartMatch(GameDirector.GameMode.ShootingRange, MapLibrary.RangeIndex);
                // Both waits are needed: first a new director must appear after the scene load,
                // then it must leave the menu phase.
                yield return WaitForScene(d); yield return WaitForMatch(d);
                d = GameDirector.I;
                yield return Wait(3.5f); yield return Shot("g0_booth");
                d.PCam.SetYawPitch(0f, 2f); yield return Wait(0.3f);
                var names = EnemyAI.All.ToList();
                _log.AppendLine($"range: {names.Count} dummies: " + string.Join(", ", names.Select(n => n.transform.position.ToString())));
                // The nearest dummy further out than 5 m is dropped
                var near = names.OrderBy(e => Vector3.Distance(e.transform.position, d.Player.transform.position)).FirstOrDefault(e => e.transform.position.z > 5f);
                if (near != null) near.TakeDamage(500f, near.AimPoint, Vector3.forward, null, 10f, d.Player);
                yield return Wait(0.6f); yield return Shot("g1_dropped");
                yield return Wait(3.2f); yield return Shot("g2_redrawn");
                // The null-conditional leaves the quoted line empty when no ShootingRange instance
                // exists.
                _log.AppendLine($"range after a drop: {EnemyAI.All.Count} dummies; line '{ShootingRange.I?.Line}'");
                // A dummy near 35.5 m: seen from closer in, three times
                if (EnemyAI.All.FirstOrDefault(e => Mathf.Abs(e.transform.position.z - 35.5f) < 1f) != null)
                {
                    d.Motor.Teleport(new Vector3(0f, 0.2f, 24f), 0f); d.PCam.SetYawPitch(0f, 2f);
                    for (int k = 0; k < 3; k++) { yield return Wait(0.8f); yield return Shot($"g3_walker{k}"); }
                }
                d.Motor.Teleport(new Vector3(-17.5f, 0.2f, -1.2f), 0f); d.PCam.SetYawPitch(0f, 8f);
                yield return Wait(0.5f); yield return Shot("g4_pen");
                // Wait uses real time, so the 0.6 s still passes while the game is paused.
                d.SetPaused(true); yield return Wait(0.6f); yield return Shot("g5_pause");
                d.SetPaused(false);
                _log.AppendLine("menupilot_done");
                System.IO.File.WriteAllText(System.IO.Path.Combine(_out, "menupilot.log"), _log.ToString());
                Application.Quit();
                yield break;
            }
            if (_mode == "perf")
            {
                // Frame times with six grunts in view, then with one part of the scene off at a time
                yield return Wait(1.2f);
                var d = GameDirector.I;
                GameDirector.TestHoldWaves = true;
                d.StartGame(GameDirector.GameMode.Waves);
                d.Player.Invulnerable = true;
                yield return Wait(0.6f);
                foreach (var bot in EnemyAI.All.ToArray()) if (bot != null) Destroy(bot.gameObject);
                var ptv = d.Player.transform;
                // The player is moved to map 0's start so every perf run measures the same view.
                var startPos = MapLibrary.Maps[0].playerStart;
                d.Motor.Teleport(startPos, MapLibrary.Maps[0].playerYaw);
                d.PCam.SetYawPitch(MapLibrary.Maps[0].playerYaw, 4f);
                yield return Wait(0.3f);
                // Six grunts in a fan: i = 0 stands 14 m ahead and 7.5 m left, i = 5 stands 24 m
                // ahead and 7.5 m right, each facing the player.
                for (int i = 0; i < 6; i++)
                    EnemyAI.Spawn(EnemyType.Grunt, ptv.position + ptv.forward * (14f + i * 2f) + ptv.right * ((i - 2.5f) * 3f), ptv.eulerAngles.y + 180f, 1, null);
                yield return Wait(2.5f);
                // With vSync off and targetFrameRate at -1 the frame rate is uncapped, so the
                // measurements reflect frame cost rather than a cap. PerformanceGovernor.TargetFps
                // is set to 0 at the same time.
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = -1; PerformanceGovernor.TargetFps = 0f;
                _log.AppendLine($"perf at {Screen.width}x{Screen.height}, graphics preset {GameSettings.Graphics}, renderScale {(UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset)?.renderScale:F2}");
                yield return Measure("everything");
                var asset = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset;
                // The shadow distance is saved so it can be restored after the shadow-free
                // measurement.
                float dist = asset != null ? asset.shadowDistance : 0f;
                // Each test below turns one thing off, measures, and turns it back on, so each
                // reading differs from "everything" by that one part. Enemies are the exception:
                // they stay off, so the last reading drops both enemies and level.
                if (asset != null) { asset.shadowDistance = 0f; yield return Measure("no shadows"); asset.shadowDistance = dist; }
                var feat = SketchRendererFeature.Instance;
                if (feat != null) { feat.SetActive(false); yield return Measure("no pencil pass"); feat.SetActive(true); }
                var hudGo = d.Hud != null ? d.Hud.gameObject : null;
                if (hudGo != null) { hudGo.SetActive(false); yield return Measure("no HUD"); hudGo.SetActive(true); }
                d.Holder.gameObject.SetActive(false); yield return Measure("no gun/arms"); d.Holder.gameObject.SetActive(true);
                // Both the "Body" child object and the PlayerBody component are turned off for the
                // body measurement and turned back on after it.
                var body = ptv.Find("Body"); var pb = d.Player.GetComponent<PlayerBody>();
                if (body != null) { body.gameObject.SetActive(false); if (pb != null) pb.enabled = false; yield return Measure("no body"); body.gameObject.SetActive(true); if (pb != null) pb.enabled = true; }
                foreach (var e in EnemyAI.All.ToArray()) if (e != null) e.gameObject.SetActive(false);
                yield return Measure("no enemies");
                // GameObject.Find matches only an active object named "Level". If there is none,
                // that measurement is skipped.
                var level = UnityEngine.GameObject.Find("Level");
                if (level != null) { level.SetActive(false); yield return Measure("no enemies, no level"); level.SetActive(true); }
                _log.AppendLine("menupilot_done");
                System.IO.File.WriteAllText(System.IO.Path.Combine(_out, "menupilot.log"), _log.ToString());
                Application.Quit();
                yield break;
            }
            if (_mode == "wavesoak")
            {
                // Every map in Waves. The nearest bot is killed every 2.2 s once it is within 45 m,
                // and a bot that stays put while advancing for over 12 s is logged as stuck.
                yield return Wait(1.2f);
                for (int idx = 0; idx < MapLibrary.Count; idx++)
                {
                    // -graphiteOnlyMap narrows the loop to one index. An index out of range runs
                    // no map at all.
                    if (_onlyMap >= 0 && idx != _onlyMap) continue;
                    var d = GameDirector.I;
                    d.StartMatch(GameDirector.GameMode.Waves, idx);
                    yield return WaitForMatch(d);
                    d = GameDirector.I;
                    d.Player.Invulnerable = true;
                    // For each bot, this holds a position and the time that position was last
                    // reset. The stuck check measures time from that reset.
                    var lastSeen = new Dictionary<EnemyAI, (Vector3 p, float t)>();
                    var stuck = new HashSet<EnemyAI>();
                    // Frame count and real time at the start give the average frame rate for this
                    // map.
                    int f0 = Time.frameCount; var sw = Time.realtimeSinceStartup;
                    // Kills use game time, and the first may happen no sooner than 6 s into the
                    // match.
                    float nextKill = Time.time + 6f;
                    while (Time.realtimeSinceStartup < sw + _soakSeconds)
                    {
                        yield return Wait(0.5f);
                        var me = d.Player.transform.position;
                        EnemyAI near = null; float nd = float.MaxValue;
                        foreach (var bot in EnemyAI.All)
                        {
                            if (bot == null || bot.IsDead) continue;
                            float dd = Vector3.Distance(bot.transform.position, me);
                            if (dd < nd) { nd = dd; near = bot; }
                            // The timer resets when the bot is new, has moved more than 1.5 m, or
                            // is doing anything other than "advance". A bot advancing within 1.5 m
                            // of one spot for more than 12 s is logged, and only once, because
                            // HashSet.Add returns false for a bot already in the set.
                            if (!lastSeen.TryGetValue(bot, out var ls) || Vector3.Distance(ls.p, bot.transform.position) > 1.5f || bot.Activity != "advance")
                                lastSeen[bot] = (bot.transform.position, Time.time);
                            else if (Time.time - ls.t > 12f && stuck.Add(bot))
                                _log.AppendLine($"  STUCK {bot.name} {bot.Role} at {bot.transform.position}, {dd:F0} m from the player, wave {d.Wave}");
                        }
                        // Only the nearest living bot can be killed, and only if it is within 45 m
                        // and 2.2 s of game time have passed since the last kill.
                        if (near != null && Time.time >= nextKill && nd < 45f)
                        {
                            near.TakeDamage(500f, near.AimPoint, (near.transform.position - me).normalized, null, 10f, d.Player);
                            nextKill = Time.time + 2.2f;
                        }
                    }
                    // Mathf.Max avoids dividing by zero. For example, 2700 frames over 45 s logs
                    // 60 fps.
                    var fps = (Time.frameCount - f0) / Mathf.Max(0.01f, Time.realtimeSinceStartup - sw);
                    _log.AppendLine($"wavesoak {MapLibrary.Maps[idx].name}: reached wave {d.Wave}, {d.Kills} erased, alive {EnemyAI.All.Count}, stuck {stuck.Count}, fps {fps:F0}");
                    // The next map starts only after the menu scene's director has replaced this
                    // one, plus a 1 s settle.
                    d.ReturnToMenu(); yield return WaitForScene(d);
                    yield return Wait(1f);
                }
                _log.AppendLine("menupilot_done");
                System.IO.File.WriteAllText(System.IO.Path.Combine(_out, "menupilot.log"), _log.ToString());
                Application.Quit(); yield break;
            }
            if (_mode == "soak")
            {
                // Every map in Free-for-all: kills, the 6 m cells the bots reach, frame rate and memory
                yield return Wait(1.2f);
                for (int idx = 0; idx < MapLibrary.Count; idx++)
                {
                    if (_onlyMap >= 0 && idx != _onlyMap) continue;
                    var d = GameDirector.I;
                    d.StartMatch(GameDirector.GameMode.FreeForAll, idx);
                    yield return WaitForMatch(d);
                    d = GameDirector.I;
                    d.Player.Invulnerable = true;
                    // Bot positions are binned into 6 m cells. A bot at x = 13.2, z = -0.5 falls
                    // in cell (2, -1), and the count of distinct cells shows how widely the bots
                    // roam.
                    var visited = new HashSet<Vector2Int>();
                    // Total allocated memory is sampled before and after the soak and logged in
                    // MB.
                    long alloc0 = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong();
                    int f0 = Time.frameCount;
                    float soakSeconds = _soakSeconds;
                    float sw = Time.realtimeSinceStartup;
                    float deadline = Time.realtimeSinceStartup + soakSeconds;
                    // -graphiteSoakShots N: every N seconds a shot from beside the next grunt in turn
                    float nextShot = Time.realtimeSinceStartup + _soakShots;
                    int seen = 0;
                    while (Time.realtimeSinceStartup < deadline)
                    {
                        foreach (var e in EnemyAI.All)
                            if (e != null)
                                visited.Add(new Vector2Int(Mathf.FloorToInt(e.transform.position.x / 6f), Mathf.FloorToInt(e.transform.position.z / 6f)));
                        if (_soakShots > 0f && Time.realtimeSinceStartup >= nextShot)
                        {
                            nextShot = Time.realtimeSinceStartup + _soakShots;
                            // The grunt list is rebuilt at each shot, and seen % Count moves on to
                            // the next grunt in turn. When bots come and go, the order can shift.
                            var bots = EnemyAI.All.Where(e => e != null && !e.IsDead && e.type == EnemyType.Grunt).ToList();
                            var watched = bots.Count > 0 ? bots[seen % bots.Count] : null;
                            if (watched != null)
                            {
                                // The viewpoint is 1.5 m ahead of the bot and 3.4 m to its right,
                                // about 3.7 m away, snapped to the navmesh within 3 m when a point
                                // is found.
                                var p = watched.transform.position + watched.transform.forward * 1.5f + watched.transform.right * 3.4f;
                                if (UnityEngine.AI.NavMesh.SamplePosition(p, out var hp, 3f, UnityEngine.AI.NavMesh.AllAreas)) p = hp.position;
                                // The look vector runs from a 1.6 m eye height to 1.1 m on the
                                // bot. Over 3.7 m, the 0.5 m drop gives a pitch of about 7.7°.
                                var look = (watched.transform.position + Vector3.up * 1.1f) - (p + Vector3.up * 1.6f);
                                d.Motor.Teleport(p + Vector3.up * 0.1f, Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg);
                                d.PCam.SetYawPitch(Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg, -Mathf.Atan2(look.y, new Vector2(look.x, look.z).magnitude) * Mathf.Rad2Deg);
                                // One frame passes after the teleport so the camera has moved
                                // before the capture.
                                yield return null;
                                // Shot names read map index, a two-digit shot count and the bot's
                                // activity with spaces turned to dashes, for example
                                // s3_04_take-cover.
                                yield return Shot(string.Format("s{0}_{1:00}_{2}", idx, seen, watched.Activity.Replace(' ', '-')));
                                seen++;
                            }
                        }
                        yield return Wait(0.5f);
                    }
                    var mm = d.Match;
                    long alloc1 = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong();
                    var avgFps = (Time.frameCount - f0) / Mathf.Max(0.01f, Time.realtimeSinceStartup - sw);
                    _log.AppendLine($"soak {d.Map.name}: feed {mm.Feed.Count}, kills " + string.Join(", ", mm.Entries.Select(e => $"{e.name} {e.kills}/{e.deaths}")) + $", 6m cells visited {visited.Count}");
                    // Dividing by 1048576 turns bytes into MB.
                    _log.AppendLine($"   fps {avgFps:F0}, mem {alloc0 / 1048576f:F0} -> {alloc1 / 1048576f:F0} MB, over {mm.Over}");
                    _log.AppendLine($"   roles: " + string.Join(", ", EnemyAI.All.Where(e => e != null).Select(e => $"{e.Name} {e.Role}")));
                    yield return Shot($"soak_{idx}");
                    d.ReturnToMenu(); yield return WaitForScene(d);
                    yield return Wait(0.8f);
                }
            }
            // Shared tail: the soak run, and the default, menus and maps runs, all arrive here.
            yield return Wait(1.6f);
            {   var d = GameDirector.I;
                // The window size, fullscreen mode, display sizes and governor scale are logged so
                // the screenshots can be read against the resolution they were taken at.
                _log.AppendLine($"screen {Screen.width}x{Screen.height} mode {Screen.fullScreenMode} system {Display.main.systemWidth}x{Display.main.systemHeight} rendering {Display.main.renderingWidth}x{Display.main.renderingHeight} current {Screen.currentResolution} scale {PerformanceGovernor.Scale:F2}");
                if (wantMenus) {
                // Menus: start screen, solo or multiplayer, the mode cards
                yield return Shot("m00_main");
                Click("play"); yield return Wait(0.6f); yield return Shot("m01a_solo_or_multi");
                var opts = Object.FindObjectsByType<SketchCard>(FindObjectsSortMode.None).FirstOrDefault(x => x.name == "Card multiplayer");
                opts?.onClick.Invoke(); yield return Wait(0.6f); yield return Shot("m01b_multiplayer");
                // If the solo card is not present after the multiplayer card, one back step is
                // taken to return to the solo-or-multiplayer choice.
                if (Object.FindObjectsByType<SketchCard>(FindObjectsSortMode.None).All(x => x.name != "Card solo")) { d.Menu.HandleBack(); yield return Wait(0.6f); }
                var solo = Object.FindObjectsByType<SketchCard>(FindObjectsSortMode.None).FirstOrDefault(x => x.name == "Card solo");
                solo?.onClick.Invoke(); yield return Wait(0.6f); yield return Shot("m01_play");
                var modeCards = Object.FindObjectsByType<SketchCard>(FindObjectsSortMode.None);
                // Highlight is set directly to show the hover look without moving the pointer, and
                // it is cleared before the card is clicked.
                foreach (var c in modeCards) if (c.name == "Card waves") c.Highlight = true;
                yield return Wait(0.4f); yield return Shot("m02_play_hover");
                foreach (var c in modeCards) c.Highlight = false;
                var pick = modeCards.FirstOrDefault(x => x.name == "Card waves"); pick?.onClick.Invoke();
                yield return Wait(0.6f);
                // The art styles, then the map cards
                d.Menu.ShowStyle(); yield return Wait(0.8f);
                ArtStyle.Preview(ArtStyle.Look.Graphite); yield return Wait(0.3f); yield return Shot("m00b_style_graphite");
                ArtStyle.Preview(ArtStyle.Look.Pastel); yield return Wait(0.3f); yield return Shot("m00c_style_pastel");
                ArtStyle.Preview(ArtStyle.Look.Graphite);
                d.Menu.ShowMaps(GameDirector.GameMode.Waves);
                yield return Wait(0.6f); yield return Shot("m03_maps");
                // Maps with wave records
                Records.TestValues = new Dictionary<string, int> {
                    { "record.wave.0", 7 }, { "record.wave.2", 12 }, { "record.wave.5", 4 } };
                d.Menu.ShowMaps(GameDirector.GameMode.Waves); yield return Wait(0.8f); yield return Shot("m03b_maps_records");
                Records.TestValues = null;
                // Hover a map
                d.Menu.MapCards[2].Highlight = true; yield return Wait(0.4f); yield return Shot("m04_maps_hover");
                d.Menu.MapCards[2].Highlight = false;
                // Three back steps leave the map page for the main menu, where the armory button
                // is clicked.
                d.Menu.HandleBack(); yield return Wait(0.3f);
                d.Menu.HandleBack(); yield return Wait(0.3f);
                d.Menu.HandleBack(); yield return Wait(0.5f);
                // Armory pages and selections
                Click("armory"); yield return Wait(1.0f); yield return Shot("a00_primary");
                // Loadout changes are made in code, and each wait gives the armory time to redraw
                // before its shot.
                Loadout.SetWeapon(0, "longbow"); yield return Wait(0.8f); yield return Shot("a01_longbow");
                var lb = WeaponCatalog.Get("longbow");
                Loadout.SetAttachment(lb, AttachmentSlot.Muzzle, "suppressor");
                Loadout.SetAttachment(lb, AttachmentSlot.Magazine, "ext");
                Loadout.SetAttachment(lb, AttachmentSlot.Stock, "heavy");
                yield return Wait(0.8f); yield return Shot("a02_longbow_build");
                Loadout.SetWeapon(0, "mk4"); var mk = WeaponCatalog.Get("mk4");
                Loadout.SetAttachment(mk, AttachmentSlot.Magazine, "drum");
                Loadout.SetAttachment(mk, AttachmentSlot.Optic, "acog");
                yield return Wait(0.8f); yield return Shot("a03_mk4_drum");
                d.Menu.SelectSlot(1); yield return Wait(0.8f); yield return Shot("a04_secondary");
                Loadout.SetWeapon(1, "twin12"); yield return Wait(0.8f); yield return Shot("a05_twin");
                d.Menu.SelectSlot(2); Loadout.SetWeapon(2, "warden"); yield return Wait(0.8f); yield return Shot("a06_warden");
                Loadout.SetWeapon(2, "vespa"); yield return Wait(0.8f); yield return Shot("a07_vespa");
                d.Menu.SelectSlot(3); Loadout.KnifeId = "karambit"; yield return Wait(0.8f); yield return Shot("a08_knife_karambit");
                Loadout.KnifeId = "machete"; yield return Wait(0.8f); yield return Shot("a09_knife_machete");
                d.Menu.SelectSlot(0); yield return Wait(0.5f); yield return Shot("a10_back_to_primary");
                d.Menu.CloseArmory(); yield return Wait(0.6f);
                // Solo Free-for-all through the randomizer
                Click("play"); yield return Wait(0.4f);
                var sp = Object.FindObjectsByType<SketchCard>(FindObjectsSortMode.None).FirstOrDefault(x => x.name == "Card solo");
                sp?.onClick.Invoke(); yield return Wait(0.5f);
                var ffa = Object.FindObjectsByType<SketchCard>(FindObjectsSortMode.None).FirstOrDefault(x => x.name == "Card free-for-all");
                ffa?.onClick.Invoke(); yield return Wait(0.6f);
                var rnd = Object.FindObjectsByType<SketchCard>(FindObjectsSortMode.None).FirstOrDefault(x => x.name == "Card randomize");
                rnd?.onClick.Invoke(); yield return Wait(0.5f); yield return Shot("m05_randomizing");
                while (d != null && d.Menu.Randomizing) yield return null;
                yield return WaitForMatch(d);
                d = GameDirector.I;
                yield return Wait(2.5f);
                yield return Shot("m06_random_ffa_" + d.MapIndex);
                // Ammo regeneration after the reserves are drained
                LogAmmo("ffa start");
                // Every carried weapon's reserve is set to 5, then logged before and after 6.5 s
                // so the log shows how much came back.
                foreach (var w in d.Holder.Weapons) w.Reserve = 5;
                LogAmmo("ffa drained");
                yield return Wait(6.5f);
                LogAmmo("ffa +6.5s");
                yield return Shot("m07_regen");
                d.SetPaused(true); yield return Wait(0.6f); yield return Shot("m08_pause");
                d.SetPaused(false); yield return Wait(0.3f);
                // The player at 12 kills, a bot scoring up to the end of the match
                var run = d.Match; var lead = run.Entries.First(e => !e.isPlayer);
                // The player is set to 12 kills directly, and the bot then scores through OnDeath.
                // Only the third call passes true, and that is the point the match is expected to
                // end.
                run.PlayerEntry.kills = 12;
                run.OnDeath(lead, d.Player, false);
                yield return Wait(0.35f); yield return Shot("m08b_lead");
                run.OnDeath(lead, d.Player, false);
                yield return Wait(0.35f); yield return Shot("m08c_matchpoint");
                run.OnDeath(lead, d.Player, true);
                yield return Wait(0.3f);
                // The time scale and end flag are logged straight after the final kill and again
                // 1.6 s later, to show how they change over the ending.
                _log.AppendLine($"final kill: timeScale {Time.timeScale:F2}, over {run.Over}");
                yield return Shot("m08d_finalkill");
                yield return Wait(1.6f);
                _log.AppendLine($"after: timeScale {Time.timeScale:F2}, over {run.Over}, winner {(run.Winner != null ? run.Winner.name : "none")}");
                // The match is ended directly if the final kill did not end it, so the end screen
                // is always shot.
                if (!run.Over) run.EndNow();
                yield return Wait(0.9f); yield return Shot("m09_match_over");
                Click("another map");
                // The old director is passed in so the wait ends once the next map's director
                // exists.
                yield return WaitForScene(d);
                yield return Wait(1.0f); yield return Shot("m10_another_map");
                d = GameDirector.I;
                yield return Wait(1.0f);
                }
                if (wantMaps) {
                // Every map from index 1: the start, the spawn points, the vantages, whether the
                // spawns lie on the navmesh and reach the player start, and how far the bots move
                for (int map = 1; map < MapLibrary.Count; map++)
                {
                    if (_onlyMap >= 0 && map != _onlyMap) continue;
                    float loadStart = Time.realtimeSinceStartup;
                    d.StartMatch(map == 2 ? GameDirector.GameMode.FreeForAll : GameDirector.GameMode.Waves, map);
                    // The loading shot is taken on the first map only, 0.3 s after the load
                    // starts.
                    if (map == 1) { yield return Wait(0.3f); yield return Shot("x0_loading"); }
                    yield return WaitForMatch(d);
                    d = GameDirector.I;
                    _log.AppendLine($"map {map} {d.Map.name} loaded in {Time.realtimeSinceStartup - loadStart:F2}s, spawns {d.Map.bounds}");
                    d.Player.Invulnerable = true;
                    // A fresh virtual input is made active for each map.
                    GInput.Virtual = new GInput.VirtualInput { active = true };
                    yield return Wait(2.2f);
                    yield return Shot($"x{map}_a_start");
                    var spawns = GameObject.Find("MapSpawns");
                    int k = 0;
                    if (spawns != null)
                        foreach (Transform s in spawns.transform)
                        {
                            // Only every third spawn point (k = 0, 3, 6, …) is visited for a shot,
                            // to keep the shot count down.
                            if (k % 3 == 0)
                            {
                                d.Motor.Teleport(s.position, s.eulerAngles.y); d.PCam.SetYawPitch(s.eulerAngles.y, 4f);
                                yield return Wait(0.9f); yield return Shot($"x{map}_b_spawn{k:00}");
                            }
                            k++;
                        }
                    int vantage = 0;
                    foreach (var v in Vantages(map))
                    {
                        d.Motor.Teleport(v.pos, v.yaw); d.PCam.SetYawPitch(v.yaw, v.pitch);
                        yield return Wait(0.8f);
                        string navInfo = "no navmesh";
                        // Both the player's spot and the player start must lie on the navmesh,
                        // within 1.2 m and 2 m. Otherwise the vantage is reported as "no navmesh".
                        if (UnityEngine.AI.NavMesh.SamplePosition(d.Player.transform.position, out var hp, 1.2f, UnityEngine.AI.NavMesh.AllAreas)
                            && UnityEngine.AI.NavMesh.SamplePosition(MapLibrary.Maps[map].playerStart, out var startHit, 2f, UnityEngine.AI.NavMesh.AllAreas))
                        {
                            var path = new UnityEngine.AI.NavMeshPath();
                            // The path runs from the start to the vantage. Anything but
                            // PathComplete is logged with the last corner reached.
                            UnityEngine.AI.NavMesh.CalculatePath(startHit.position, hp.position, UnityEngine.AI.NavMesh.AllAreas, path);
                            navInfo = path.status != UnityEngine.AI.NavMeshPathStatus.PathComplete
                                ? $"UNREACHABLE ({path.status}{(path.corners.Length > 0 ? $", gets to {path.corners[path.corners.Length - 1]}" : "")}; mesh there {hp.position})"
                                : "reachable";
                        }
                        _log.AppendLine($"vantage {vantage}: asked {v.pos} -> at {d.Player.transform.position} grounded {d.Motor.Grounded}, bots: {navInfo}");
                        yield return Shot($"x{map}_c_vantage{vantage}");
                        vantage++;
                    }
                    int onMesh = 0, total = 0;
                    if (spawns != null)
                        foreach (Transform s in spawns.transform)
                        {
                            total++;
                            // A spawn counts as on the mesh when navmesh lies within 1 m of it.
                            if (UnityEngine.AI.NavMesh.SamplePosition(s.position, out _, 1f, UnityEngine.AI.NavMesh.AllAreas)) onMesh++;
                            else _log.AppendLine("  spawn off navmesh: " + s.position);
                        }
                    _log.AppendLine($"map {map} spawns on navmesh {onMesh}/{total}");
                    int reach = 0;
                    var playerStart = MapLibrary.Maps[map].playerStart;
                    // When the start is off the navmesh, no path is tried and reach stays 0, so
                    // the log reads 0 out of the total spawns.
                    if (spawns != null && UnityEngine.AI.NavMesh.SamplePosition(playerStart, out var startOnMesh, 2f, UnityEngine.AI.NavMesh.AllAreas))
                    {
                        // One path object is reused. A failed spawn's message shows the last
                        // corner reached and the path status, when the path has corners.
                        var path = new UnityEngine.AI.NavMeshPath();
                        foreach (Transform s in spawns.transform)
                        {
                            if (UnityEngine.AI.NavMesh.SamplePosition(s.position, out var spawnHit, 1f, UnityEngine.AI.NavMesh.AllAreas)
                                && UnityEngine.AI.NavMesh.CalculatePath(spawnHit.position, startOnMesh.position, UnityEngine.AI.NavMesh.AllAreas, path)
                                && path.status == UnityEngine.AI.NavMeshPathStatus.PathComplete)
                                reach++;
                            else
                                _log.AppendLine("  spawn cut off from the start: " + s.position
                                    + (path.corners.Length == 0 ? "" : " (path ends at " + path.corners[path.corners.Length - 1] + ", " + path.status + ")"));
                        }
                    }
                    _log.AppendLine($"map {map} spawns reach the player start {reach}/{total}");
                    // Where the bots stand now, and how many have moved four seconds later
                    var positions = EnemyAI.All.Where(e => e != null).ToDictionary(e => e, e => e.transform.position);
                    yield return Wait(4f);
                    var moved = positions.Count(kv => kv.Key != null && Vector3.Distance(kv.Key.transform.position, kv.Value) > 1.5f);
                    _log.AppendLine($"map {map} bots {positions.Count}, moved >1.5m in 4s: {moved}");
                    // Frames counted by Update since the last reset give this map's average.
                    // Resetting both counters afterwards makes the next map start fresh.
                    var fps = _fpsFrames / Mathf.Max(0.01f, _fpsAccum);
                    _log.AppendLine($"map {map} fps {fps:F1}");
                    _fpsAccum = 0f; _fpsFrames = 0;
                    d.ReturnToMenu(); yield return WaitForScene(d);
                    d = GameDirector.I; yield return Wait(0.8f);
                }
                }
                _log.AppendLine("menupilot_done");
                System.IO.File.WriteAllText(System.IO.Path.Combine(_out, "menupilot.log"), _log.ToString());
                // PlayerPrefs are saved only on this shared tail, just before quitting.
                PlayerPrefs.Save();
                Application.Quit();
            }
        }

        static IEnumerator WaitForScene(GameDirector old)
        {
            var until = Time.realtimeSinceStartup + 20f;
            // The wait ends once a director exists that is not the old one, or after 20 s. A
            // timeout ends the wait quietly and the caller goes on.
            while (Time.realtimeSinceStartup < until && (GameDirector.I == null || GameDirector.I == old))
                yield return null;
        }

        // Waits, for at most 20 seconds, until a director has left its first phase
        static IEnumerator WaitForMatch(GameDirector old)
        {
            var until = Time.realtimeSinceStartup + 20f;
            while (Time.realtimeSinceStartup < until)
            {
                var d = GameDirector.I;
                // A director still in the Menu phase keeps the wait going. If 20 s pass first, the
                // wait ends and the caller continues anyway.
                if (d != null && d.CurrentPhase != GameDirector.Phase.Menu) break;
                yield return null;
            }
        }

        // Camera spots for the map sweep: position, yaw and pitch
        static (Vector3 pos, float yaw, float pitch)[] Vantages(int map)
        {
            // Maps 1, 2, 4 and 5 have their own lists. Every other index uses the default set of
            // four spots. Pitch can be negative, as in map 5's last spot at -24°.
            switch (map)
            {
                case 1: return new[] { (new Vector3(-14f, 1.6f, -36.4f), 90f, 4f), (new Vector3(28f, 3.4f, 24.4f), 200f, 8f),
                                        (new Vector3(-17f, 2.7f, -13.5f), 15f, 6f), (new Vector3(-6f, 0.1f, -29f), 180f, 8f) };
                case 2: return new[] { (new Vector3(-11.5f, 3.2f, -9.4f), 60f, 8f), (new Vector3(-15f, 0.1f, -7.5f), 120f, 4f),
                                        (new Vector3(0f, 0.1f, 33f), 180f, 4f), (new Vector3(-10.5f, 0.1f, 14f), 0f, 4f) };
                case 4: return new[] { (new Vector3(0f, 0.15f, -1.6f), 90f, 6f), (new Vector3(0f, 5.35f, -15.6f), 10f, 12f),
                                        (new Vector3(-0.6f, 1.2f, 1.6f), 90f, 2f), (new Vector3(-32f, 1.2f, -4f), 90f, 4f), (new Vector3(21f, 0.15f, -1.2f), 90f, 4f) };
                case 5: return new[] { (new Vector3(-2f, 3.5f, 14.4f), 180f, 8f), (new Vector3(0f, 3.5f, 21f), 0f, 6f),
                                        (new Vector3(14.5f, 0.1f, -10f), 200f, 2f), (new Vector3(-16f, 0.25f, -13f), 260f, 4f),
                                        (new Vector3(-19.75f, 3.1f, 10.8f), 60f, 6f), (new Vector3(-11.5f, 0.1f, -16.4f), 180f, 22f),
                                        (new Vector3(19.5f, 0.1f, 8.5f), 40f, -24f) };
                default: return new[] { (new Vector3(-20.5f, 3.3f, -16f), 60f, 6f), (new Vector3(-0.8f, 3.5f, 4.4f), 180f, 6f),
                                         (new Vector3(2f, 0.1f, -16f), 210f, 6f), (new Vector3(-17f, 3.4f, 17f), 200f, 6f) };
            }
        }

        // Logs each marksman aiming event
        void OnMarksmanAiming(EnemyAI who, float secs)
        {
            _log.AppendLine($"aiming event t={Time.time:F2} from {who.transform.position} role {who.Role}");
        }

        void LogAmmo(string label)
        {
            // Without a director or holder nothing is logged. Otherwise each weapon is shown as
            // id, ammo and reserve, with the holder's regen value first.
            var h = GameDirector.I != null ? GameDirector.I.Holder : null;
            if (h == null) return;
            _log.AppendLine($"{label}: regen {h.AmmoRegen}  " + string.Join("  ", h.Weapons.Select(w => w.def.id + " " + w.Ammo + "/" + w.Reserve)));
        }
    }
}
