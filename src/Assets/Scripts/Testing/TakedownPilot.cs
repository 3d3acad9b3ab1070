/*
 * Runs a scripted, unattended test of the takedown cinematic when a command-line flag names an
 * output directory. Boot creates one persistent instance before the first scene loads, and Start
 * hands control to the Run coroutine. Run picks a mode, then chains scenarios: full encounters,
 * frame-by-frame scrubs, prompt-refusal cases, runs beside walls, and a shooting-range dummy. Each
 * scenario spawns a frozen victim through Victim, positions the player with PlaceBehind, and
 * presses the takedown through GInput.Virtual. Results pass through Check into shared pass and
 * fail counters and one log buffer. Done writes that buffer to takedown.log and quits.
 */
using System.Collections;
using System.Collections.Generic;
using Graphite.AI;
using Graphite.Game;
using Graphite.Weapons;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace Graphite.Testing
{
    /// <summary>Drives the takedown cinematic without a person at the controls. Runs when the game
    /// is launched with <c>-graphiteTakedownTest &lt;dir&gt;</c>, optionally narrowed with
    /// <c>-graphiteTakedownMode</c> (scrub, camera, range) and <c>-graphiteTakedownMove</c>.
    /// Screenshots, camera tracks and a pass/fail log go to the directory, then the game quits.</summary>
    public class TakedownPilot : MonoBehaviour
    {
        /// <summary>
        /// Output directory taken from the flag; a non-empty value is the only thing that makes
        /// Requested true and starts the pilot.
        /// </summary>
        private static string _out;
        /// <summary>
        /// Move id to narrow the run to; null means every move. In scrub mode a value starting with
        /// "rusher" selects a Rusher scrub instead.
        /// </summary>
        private static string _only;
        /// <summary>
        /// One of "scrub", "camera" or "range"; any other value, including the default, runs the
        /// full suite except the pure range path.
        /// </summary>
        private static string _mode = "all";
        /// <summary>
        /// Guards the one-time command-line parse, so later reads of Requested reuse the fields
        /// already set.
        /// </summary>
        private static bool _parsed;
        private readonly System.Text.StringBuilder _log = new System.Text.StringBuilder();
        /// <summary>
        /// Set by Boot; Boot refuses to add a second component while this is non-null.
        /// </summary>
        private static TakedownPilot _instance;
        private int _pass, _fail;

        /// <summary>
        /// Lets other code ask whether the pilot is running.
        /// </summary>
        public static bool Active => _instance != null;

        /// <summary>
        /// Parses the command line on first read and reports whether an output directory was given.
        /// </summary>
        static bool Requested
        {
            get
            {
                if (!_parsed)
                {
                    _parsed = true;
                    string[] a = System.Environment.GetCommandLineArgs();
                    // Stops one short of the end because each flag takes the next argument as its
                    // value; a flag in last place is ignored. A repeated flag keeps its last
                    // value.
                    for (int i = 0; i < a.Length - 1; i++)
                    {
                        if (a[i] == "-graphiteTakedownTest") _out = a[i + 1];
                        if (a[i] == "-graphiteTakedownMode") _mode = a[i + 1];
                        if (a[i] == "-graphiteTakedownMove") _only = a[i + 1];
                    }
                }
                return !string.IsNullOrEmpty(_out);
            }
        }

        /// <summary>
        /// Runs before any scene loads, so the pilot exists from the very first scene, and
        /// DontDestroyOnLoad keeps it alive across the range match's scene change.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            if (_instance != null || !Requested) return;
            var go = new GameObject("TakedownPilot");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<TakedownPilot>();
        }

        /// <summary>
        /// Directory creation must happen before any screenshot, CSV or log write, all of which
        /// assume _out exists.
        /// </summary>
        void Start()
        {
            System.IO.Directory.CreateDirectory(_out);
            Loadout.Volatile = true;
            Takedown.RecordCamera = true;
            // Every error or exception logged anywhere in the game goes into the log with its
            // stack trace. These entries do not change the pass or fail counts.
            Application.logMessageReceived += (c, st, type) =>
            {
                if (type == LogType.Error || type == LogType.Exception)
                    _log.AppendLine("[" + type + "] " + c + "\n" + st);
            };
            StartCoroutine(Run());
        }

        /// <summary>
        /// Releases any cursor lock the game applies, checked every frame after the game's own
        /// updates.
        /// </summary>
        void LateUpdate()
        {
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
        }

        void Log(string s)
        {
            _log.AppendLine(s);
            Debug.Log("[TakedownPilot] " + s);
        }

        /// <summary>
        /// Every assertion goes through here, so the final pass and fail totals count each call
        /// once.
        /// </summary>
        void Check(bool ok, string what) { if (ok) _pass++; else _fail++; Log((ok ? "PASS  " : "FAIL  ") + what); }

        /// <summary>
        /// Waits for the end of the frame so the capture contains the finished render, then yields
        /// one more frame before returning to the caller.
        /// </summary>
        IEnumerator Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(_out, name + ".png"));
            yield return null;
        }

        /// <summary>
        /// Uses unscaled real time, so waits last the same while the cinematic slows
        /// Time.timeScale.
        /// </summary>
        static IEnumerator Wait(float s)
        {
            float end = Time.realtimeSinceStartup + s;
            while (Time.realtimeSinceStartup < end) yield return null;
        }

        static string F(Vector3 v) => v.ToString("F2");

        /// <summary>
        /// Waits for a GameDirector, starts a Waves game with the knife selected, and removes every
        /// enemy and queued spawn so each scenario begins on an empty field with an invulnerable
        /// player.
        /// </summary>
        IEnumerator Run()
        {
            yield return Wait(1.2f);
            var g = GameDirector.I;
            // GameDirector.I may not exist yet after the first wait, so this polls once per frame
            // until it does.
            while (g == null) { yield return null; g = GameDirector.I; }
            GameDirector.TestHoldWaves = true;
            TakedownMoves.SelectedId = "knife";
            g.StartGame(GameDirector.GameMode.Waves);
            Takedown.Ensure(g.gameObject);
            yield return Wait(0.6f);
            g.TestClearQueue();
            // Iterates a copy of the enemy list while destroying, then waits 0.3 s before the
            // player is touched.
            foreach (var e in EnemyAI.All.ToArray()) if (e != null) Object.Destroy(e.gameObject);
            yield return Wait(0.3f);
            // RunTakedown later checks that this flag is still true after each cinematic.
            g.Player.Invulnerable = true;

            // Every scenario reuses this one point, so walls and victims are always placed around
            // the same ground.
            Vector3 spot = FindOpenSpot(g.Player.transform.position, 3.2f);
            Log("open spot " + F(spot) + "  map " + g.MapIndex + "  quality on twos " + Mannequin.AnimateOnTwos);

            string[] moves = { "knife", "executioner", "legsweep", "eraser" };

            // Scrub mode shoots posed frames of each selected move against a Grunt and then quits
            // without running the other checks.
            if (_mode == "scrub")
            {
                foreach (var id in moves) if (_only == null || _only == id)
                    yield return Scrub(id, EnemyType.Grunt, spot, "s_" + id);
                // Substring(7) skips "rusher" plus one separator, so "rusher-knife" scrubs the
                // knife move on a Rusher with tag "s_rknife". None of the Grunt moves matches such
                // a value, so only the Rusher scrub runs.
                if (_only != null && _only.StartsWith("rusher"))
                    yield return Scrub(_only.Substring(7), EnemyType.Rusher, spot, "s_r" + _only.Substring(7));
                Done();
                yield break;
            }

            // Camera mode takes 36 evenly spaced shots per move, which RunTakedown treats as the
            // evenly spread schedule.
            if (_mode == "camera")
            {
                foreach (var id in moves) if (_only == null || _only == id)
                    yield return RunTakedown(id, EnemyType.Grunt, spot, "c_" + id, 36);
                Done();
                yield break;
            }

            // The full suite runs every move on a Grunt with 8 shots, then on a Rusher with 3, or
            // 8 when narrowed to one move.
            if (_mode != "range")
            {
                foreach (var id in moves)
                {
                    if (_only != null && _only != id) continue;
                    yield return RunTakedown(id, EnemyType.Grunt, spot, "g_" + id, 8);
                }
                foreach (var id in moves)
                {
                    if (_only != null && _only != id) continue;
                    yield return RunTakedown(id, EnemyType.Rusher, spot, "r_" + id, _only != null ? 8 : 3);
                }

                // The refusal and wall scenarios only run when no single move was asked for.
                if (_only == null)
                {
                    yield return NoPrompt(spot);
                    yield return WallTest(spot, corridor: false);
                    yield return WallTest(spot, corridor: true);
                }
            }

            // The range test runs in range mode regardless of _only, or in the full suite when not
            // narrowed.
            if (_only == null || _mode == "range")
            {
                g.StartMatch(GameDirector.GameMode.ShootingRange, MapLibrary.RangeIndex);
                yield return Wait(2.5f);
                // The director is read again after the match starts, and the loop waits until an
                // instance reports the Combat phase before Takedown is attached to it.
                g = GameDirector.I;
                while (g == null || g.CurrentPhase != GameDirector.Phase.Combat) { yield return null; g = GameDirector.I; }
                Takedown.Ensure(g.gameObject);
                yield return Wait(2.6f);
                yield return RangeTest();
            }

            Done();
        }

        /// <summary>
        /// Writes the summary line into the log before the log is saved, so the file ends with the
        /// totals.
        /// </summary>
        void Done()
        {
            Log($"takedownpilot_done  pass {_pass}  fail {_fail}");
            System.IO.File.WriteAllText(System.IO.Path.Combine(_out, "takedown.log"), _log.ToString());
            // Application.Quit has no effect in the editor, so there the game keeps running after
            // the log is written.
            Application.Quit();
        }

        /// <summary>
        /// Searches outward for a navmesh point with a clear ball of space above it, so the victim
        /// and walls have room. It falls back to the starting point when none of the 144 samples
        /// passes.
        /// </summary>
        static Vector3 FindOpenSpot(Vector3 near, float radius)
        {
            for (int ring = 0; ring < 12; ring++)
                for (int i = 0; i < 12; i++)
                {
                    float a = i * 30f * Mathf.Deg2Rad;
                    // Ring r sits r × 2.5 m out, with 12 samples 30° apart, so the search reaches
                    // 27.5 m; ring 0 tests the same centre point 12 times.
                    Vector3 p = near + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (ring * 2.5f);
                    if (NavMesh.SamplePosition(p, out var hit, 1.5f, NavMesh.AllAreas))
                    {
                        p = hit.position;
                        // The test sphere's centre sits radius/2 + 0.3 m above the navmesh point;
                        // with radius 3.2 that is 1.9 m up.
                        if (!Physics.CheckSphere(p + Vector3.up * (radius * 0.5f + 0.3f), radius,
                                                 Layers.WorldMask, QueryTriggerInteraction.Ignore))
                            return p;
                    }
                }
            // Returned unchanged, so a map with no open spot still runs, at the player's position.
            return near;
        }

        /// <summary>
        /// Spawns a victim, lets it settle for 1.35 s, then freezes it and snaps it back to the
        /// requested point and yaw. The result arrives through the callback because a coroutine
        /// cannot return a value; null means the spawn failed or the enemy died while settling.
        /// </summary>
        IEnumerator Victim(EnemyType type, Vector3 at, float yaw, System.Action<EnemyAI> got)
        {
            var v = EnemyAI.Spawn(type, at, yaw, 1, null);
            if (v == null) { Log("spawn failed at " + F(at)); got(null); yield break; }
            yield return Wait(1.35f);
            if (v == null || v.IsDead) { got(null); yield break; }
            v.Freeze();
            var agent = v.GetComponent<NavMeshAgent>();
            // Disabling the agent stops it from steering the transform, so the snap below holds.
            if (agent != null) agent.enabled = false;
            // Keeps the settled height and overwrites only x, z and yaw.
            v.transform.SetPositionAndRotation(new Vector3(at.x, v.transform.position.y, at.z),
                                               Quaternion.Euler(0f, yaw, 0f));
            got(v);
        }

        /// <summary>
        /// Moves the player dist metres from the victim along its back direction, turned sideDeg
        /// about the vertical, and points both body and camera at the victim.
        /// </summary>
        void PlaceBehind(EnemyAI v, float dist, float sideDeg = 0f)
        {
            var g = GameDirector.I;
            // With sideDeg 0 this is straight behind; 95 puts the player beside the victim, which
            // NoPrompt uses as the side-on case.
            Vector3 dir = Quaternion.Euler(0f, sideDeg, 0f) * -v.transform.forward;
            Vector3 pos = v.transform.position + dir * dist;
            float yaw = Quaternion.LookRotation(-dir).eulerAngles.y;   // look back at the victim
            // Lifted 5 cm above the computed point; the camera gets an 8° pitch.
            g.Motor.Teleport(pos + Vector3.up * 0.05f, yaw);
            g.PCam.SetYawPitch(yaw, 8f);
        }

        /// <summary>
        /// Same removal as at the start of Run, used so each scenario begins without leftovers from
        /// the last one.
        /// </summary>
        void Clear()
        {
            foreach (var e in EnemyAI.All.ToArray()) if (e != null) Object.Destroy(e.gameObject);
        }

        /// <summary>
        /// Logs the track summary and applies four fixed limits: more than 30 frames, turn at most
        /// 95°/s, speed at most 5 m/s, and excess per-frame step at most 0.5° and 2 cm.
        /// </summary>
        void CheckCam(CamTrack ct, string tag)
        {
            Log(string.Format("   {0}: camera {1} frames  max turn {2:F0} deg/s (yaw {3:F0})  max speed {4:F2} m/s  worst excess step {5:F2} deg / {6:F3} m",
                tag, ct.frames, ct.maxTurn, ct.maxYawRate, ct.maxSpeed, ct.maxStepDeg, ct.maxStepM));
            Check(ct.frames > 30, $"{tag}: camera recorded ({ct.frames} frames)");
            Check(ct.maxTurn <= 95f, $"{tag}: camera never turns faster than 95 deg/s ({ct.maxTurn:F0})");
            Check(ct.maxSpeed <= 5f, $"{tag}: camera never moves faster than 5 m/s ({ct.maxSpeed:F2})");
            Check(ct.maxStepDeg <= 0.5f && ct.maxStepM <= 0.02f, tag + ": no camera jumps between frames");
        }

        /// <summary>What the camera was doing, frame by frame, written out as CSV, with the worst
        /// turn rate, yaw rate, speed and per-frame step seen. `turnDegPerSec` and `speedMPerSec`
        /// are per-frame rates.</summary>
        sealed class CamTrack
        {
            /// <summary>
            /// Running maxima start at zero, so an excess step that never goes above the allowance
            /// stays at 0.
            /// </summary>
            public float maxTurn, maxSpeed, maxStepDeg, maxStepM;
            public float maxYawRate;
            public int frames;
            /// <summary>
            /// The header is written once at construction; every From call appends rows after it.
            /// </summary>
            readonly System.Text.StringBuilder _csv = new System.Text.StringBuilder(
                "frame,dt,moveT,x,y,z,yaw,pitch,fov,turnDegPerSec,speedMPerSec\n");
            /// <summary>
            /// Compares each sample with the one before it. Frame 0 has no predecessor, so its turn
            /// and speed are written as 0.
            /// </summary>
            public void From(List<Takedown.CamSample> log)
            {
                for (int i = 0; i < log.Count; i++)
                {
                    var s = log[i];
                    float turn = 0f, speed = 0f;
                    if (i > 0)
                    {
                        var p = log[i - 1];
                        // Clamped so a zero-length frame divides by 0.0001 instead of zero.
                        float dt = Mathf.Max(s.dt, 0.0001f);
                        float ang = Quaternion.Angle(p.rot, s.rot), dist = Vector3.Distance(p.pos, s.pos);
                        float yawStep = Mathf.Abs(Mathf.DeltaAngle(p.rot.eulerAngles.y, s.rot.eulerAngles.y));
                        // Example: a 1° turn and 5 cm move over dt 0.02 s gives 50°/s and 2.5 m/s.
                        turn = ang / dt; speed = dist / dt;
                        maxTurn = Mathf.Max(maxTurn, turn);
                        maxYawRate = Mathf.Max(maxYawRate, yawStep / dt);
                        maxSpeed = Mathf.Max(maxSpeed, speed);
                        // How much of each step is more than the eases allow for.
                        maxStepDeg = Mathf.Max(maxStepDeg, ang - 85f * s.camDt);
                        // Allows 85°/s of turn and 5 m/s of travel per camDt; with camDt 0.02 a 2°
                        // step leaves 0.3° of excess and a 12 cm step leaves 2 cm.
                        maxStepM = Mathf.Max(maxStepM, dist - 5f * s.camDt);
                    }
                    var e = s.rot.eulerAngles;
                    // Invariant culture keeps the decimal separator a point, whatever the
                    // machine's locale.
                    _csv.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0},{1:F4},{2:F3},{3:F3},{4:F3},{5:F3},{6:F2},{7:F2},{8:F1},{9:F1},{10:F2}",
                        i, s.dt, s.moveT, s.pos.x, s.pos.y, s.pos.z, e.y, e.x, s.fov, turn, speed));
                }
                // Set after the loop, so frames counts every sample including frame 0.
                frames = log.Count;
            }
            public void Save(string path) => System.IO.File.WriteAllText(path, _csv.ToString());
        }

        /// <summary>A full encounter from the moment the prompt appears: checks the prompt, taps the
        /// takedown, follows the camera through the move, and proves the player gets everything
        /// back afterwards.</summary>
        IEnumerator RunTakedown(string id, EnemyType type, Vector3 spot, string tag, int frames)
        {
            var g = GameDirector.I;
            Clear();
            g.Motor.Teleport(spot + new Vector3(0, 0.05f, -3f), 0f);
            yield return Wait(0.2f);
            // A spread of headings, so each run faces a different way.
            float heading = 20f + _pass * 37f % 140f;
            EnemyAI v = null;
            yield return Victim(type, spot, heading, x => v = x);
            if (v == null) { Check(false, tag + " victim spawned"); yield break; }
            // Starts 1.25 m behind and 15° to one side, and forces the chosen move before the
            // half-second wait that lets the prompt appear.
            PlaceBehind(v, 1.25f, +15f);
            Takedown.ForceMove = id;
            yield return Wait(0.5f);

            var td = Takedown.I;
            // The three prompt checks run before the tap: the frozen victim is the candidate, the
            // input flag is raised, and the prompt is drawn almost fully opaque.
            Check(td != null && td.Candidate == v, $"{tag}: prompt for the {type} behind (candidate {(td != null && td.Candidate != null ? td.Candidate.name : "none")})");
            Check(GInput.TakedownAvailable, tag + ": GInput.TakedownAvailable set");
            Check(td != null && td.PromptAlpha > 0.9f, $"{tag}: prompt drawn (alpha {(td != null ? td.PromptAlpha : 0f):F2}, move {td?.CandidateMove})");
            yield return Shot(tag + "_0prompt");

            Vector3 origin = v.transform.position;
            Vector3 fwd = v.transform.forward;

            // A tap…
            GInput.Virtual.active = true; GInput.Virtual.takedownPressed = true;
            // The virtual press is held for two frames so the takedown sees it before the
            // cinematic check.
            yield return null; yield return null;

            Check(Takedown.Playing, tag + ": cinematic started");
            // If nothing started, the virtual input is reset and the run ends; the failure is
            // already counted.
            if (!Takedown.Playing) { GInput.Virtual = default; yield break; }

            var move = td.CurrentMove;
            // runFor covers the move plus 0.6 s. Above 8 frames the shots are even: 36 frames
            // spreads them runFor/35 apart, from 0 to runFor. Exactly 8 aims at the move's key
            // moments, and fewer takes 3 late ones.
            float runFor = move.Duration + 0.6f;
            var times = new List<float>();
            // The camera check needs the whole move, evenly spread.
            if (frames > 8) for (int i = 0; i < frames; i++) times.Add(runFor * i / (frames - 1f));
            else if (frames == 8)
                times.AddRange(new[] { 0.14f, move.Arrive + 0.06f, (move.Arrive + move.SlowFrom) * 0.5f,
                                       move.SlowFrom + 0.04f, (move.SlowTo + move.KillTime) * 0.5f,
                                       move.KillTime + 0.2f, move.Duration - 0.15f, move.Duration + 0.33f });
            else
                times.AddRange(new[] { move.SlowFrom + 0.04f, move.KillTime + 0.15f, move.Duration - 0.1f });
            int shot = 0;
            float minClear = 99f;
            float worstInside = 0f; bool wallBetween = false;
            float realStart = Time.realtimeSinceStartup;
            // Real-time cap of 12 s ends the loop even if the cinematic never reports that it
            // finished.
            while (Takedown.Playing && Time.realtimeSinceStartup - realStart < 12f)
            {
                float t = td.MoveTime;

                var camPos = g.PCam.cam.transform.position;
                // A 6 cm ball at the camera touching world geometry marks the camera as inside a
                // wall.
                if (Physics.CheckSphere(camPos, 0.06f, Layers.WorldMask, QueryTriggerInteraction.Ignore)) worstInside = 1f;
                // The line-of-sight test runs only between 1 s and the move's end, toward a point
                // 1.2 m above where the victim stood.
                if (t > 1f && t < move.Duration &&
                    Physics.Linecast(camPos, origin + Vector3.up * 1.2f, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                    wallBetween = true;

                // At most one shot per frame; when several scheduled times pass at once they are
                // taken on later frames, and each file name carries the actual move time.
                if (shot < times.Count && t >= times[shot])
                {
                    yield return Shot($"{tag}_{shot + 1}_t{t:F2}");
                    shot++;
                }
                else yield return null;
            }
            // The clearance reported by the takedown after the move replaces the local 99 default
            // and is only logged.
            minClear = td.MinCameraClearance;

            // What the camera actually did, every frame, so a jump or a slide shows regardless
            // of what the move asked for.
            var track = new CamTrack();
            track.From(td.CameraLog);
            track.Save(System.IO.Path.Combine(_out, tag + "_camera.csv"));
            CheckCam(track, tag);

            // Resets every virtual input, including the held takedown press.
            GInput.Virtual = default;
            yield return Wait(0.6f);
            yield return Shot(tag + "_9after");

            // The expected end spot is 0.5 m behind where the victim stood, measured against its
            // forward at tap time; only horizontal distance counts.
            Vector3 target = origin - fwd * 0.5f;
            Vector3 now = g.Player.transform.position;
            float settled = Vector3.Distance(new Vector3(now.x, 0, now.z), new Vector3(target.x, 0, target.z));
            Vector3 toV = origin - now; toV.y = 0f;
            // Angle between the player's forward and the flattened direction to the victim's old
            // spot, checked below 20°.
            float facing = Vector3.Angle(g.Player.transform.forward, toV);

            Check(!Takedown.Playing, tag + ": cinematic over");
            Check(!g.PCam.InCinematic, tag + ": camera back with the rig");
            Check(!g.Holder.Hidden, tag + ": viewmodel back");
            Check(GInput.Enabled, tag + ": input back on");
            Check(Mathf.Approximately(Time.timeScale, 1f), $"{tag}: time scale back to 1 ({Time.timeScale:F2})");
            Check(v == null || v.IsDead, tag + ": victim dead");
            Check(g.Player != null && !g.Player.Dead, tag + ": player alive");
            // Passes only if the cinematic leaves the invulnerability that Run set still on.
            Check(g.Player.Invulnerable, tag + ": invulnerability restored to the test's setting");
            Check(settled < 0.45f, $"{tag}: player ends where the actor stood (off by {settled:F2} m)");
            Check(facing < 20f, $"{tag}: player faces where the victim was ({facing:F0}°)");
            Check(worstInside <= 0f, tag + ": camera never inside a wall");
            Check(!wallBetween, tag + ": no wall between camera and bodies");
            // Hand misses must stay under 3 cm; the log shows them in centimetres with the
            // takedown's own note.
            Check(td.MaxHandMiss < 0.03f, $"{tag}: hands reach their targets (worst miss {td.MaxHandMiss * 100f:F1} cm {td.MissNote})");
            var body = g.Player.transform.Find("Body");
            Check(body == null || body.gameObject.activeSelf, tag + ": first-person body back");

            Log($"   {tag}: {td.LastLog}  clearance {minClear:F2}  shots {shot}");
            Takedown.ForceMove = null;
            yield return Wait(0.4f);
        }

        /// <summary>Steps one move by hand in 0.1 s steps and shoots each pose from four views,
        /// then lets the cinematic finish.</summary>
        IEnumerator Scrub(string id, EnemyType type, Vector3 spot, string tag)
        {
            var g = GameDirector.I;
            Clear();
            EnemyAI v = null;
            yield return Victim(type, spot, 0f, x => v = x);
            if (v == null) yield break;
            PlaceBehind(v, 1.25f, 0f);
            Takedown.ForceMove = id;
            yield return Wait(0.5f);

            var td = Takedown.I;
            if (td == null || td.Candidate != v) { Log(tag + " no candidate"); yield break; }

            Takedown.DebugTime = 0f;          // hold the move at its start
            GInput.Virtual.active = true; GInput.Virtual.takedownPressed = true;
            yield return null; yield return null;
            // DebugTime is set to 0 before the tap, so the move is held at its start; on a failed
            // start it is cleared so later runs play normally.
            if (!Takedown.Playing) { Log(tag + " didn't start"); Takedown.DebugTime = null; yield break; }

            var move = td.CurrentMove;
            var sc = td.CurrentScene;
            // The scene origin and frame are copied once, so every extra view is placed relative
            // to where the move began.
            Vector3 o = sc.origin; Quaternion fr = sc.frame;
            const float step = 0.10f;
            int n = 0;
            // Steps 0.1 s up to the move's duration, with 1 ms slack for summed floats; a 2.0 s
            // move yields poses at 0.0 to 2.0, n from 0 to 20.
            for (float t = 0f; t <= move.Duration + 0.001f; t += step, n++)
            {
                Takedown.DebugTime = t;
                for (int view = 0; view < 4; view++)
                {
                    int vv = view;
                    // vv holds this view's index for the lambda. A null delegate leaves the
                    // cinematic camera in charge for view 0.
                    Takedown.DebugCamera = vv == 0 ? (System.Func<Vector3, Quaternion, (Vector3, Quaternion)>)null : (_, __) =>
                    {
                        // View 0 keeps the cinematic's own camera; then side, front, above.
                        Vector3 eye = o + Vector3.up * 1.1f + fr * new Vector3(0f, 0f, -0.25f);
                        // Offsets are in the scene's frame: view 1 is 2.4 m to the right, view 2
                        // is 1.5 m to the left and 1.6 m forward, and view 3 is raised 1.9 m and
                        // set back 1.5 m. Each camera looks back along the offset at the eye
                        // point.
                        Vector3 off = vv == 1 ? fr * new Vector3(2.4f, 0.15f, 0f)
                                    : vv == 2 ? fr * new Vector3(-1.5f, 0.5f, 1.6f)
                                    : fr * new Vector3(0.9f, 1.9f, -1.5f);
                        return (eye + off, Quaternion.LookRotation(-off, Vector3.up));
                    };
                    // Two frames pass before the capture so the new time and camera take effect.
                    yield return null;
                    yield return null;
                    yield return Shot(string.Format("{0}_{1:D2}_v{2}_t{3:F1}", tag, n, vv, t));
                }
                Log($"{tag} t={t:F2} miss {td.MaxHandMiss * 100f:F1}cm {td.MissNote}  victimLive {sc.victimLive}");
            }

            Takedown.DebugCamera = null;
            Takedown.DebugTime = null;
            GInput.Virtual = default;

            // After the hooks are cleared the cinematic is given up to 4 s of real time to finish.
            float until = Time.realtimeSinceStartup + 4f;
            while (Takedown.Playing && Time.realtimeSinceStartup < until) yield return null;
            Takedown.ForceMove = null;
            yield return Wait(0.4f);
        }

        /// <summary>
        /// Checks that no prompt appears when facing the enemy, when side-on, when too far, when it
        /// was just shot, or with a wall in the way, and that one does appear at 1.2 m straight
        /// behind.
        /// </summary>
        IEnumerator NoPrompt(Vector3 spot)
        {
            var g = GameDirector.I;
            Clear();
            EnemyAI v = null;
            yield return Victim(EnemyType.Grunt, spot, 0f, x => v = x);
            if (v == null) yield break;

            // Facing it
            Vector3 front = v.transform.position + v.transform.forward * 1.2f;   // player stands 1.2 m in front
            // The player stands 1.2 m in front, turned 180° from the victim's yaw, so the two face
            // each other.
            g.Motor.Teleport(front + Vector3.up * 0.05f,
                             v.transform.eulerAngles.y + 180f);
            g.PCam.SetYawPitch(v.transform.eulerAngles.y + 180f, 8f);
            yield return Wait(0.5f);
            Check(Takedown.I.Candidate == null && !GInput.TakedownAvailable, "facing enemy: no prompt");
            yield return Shot("n_0facing");

            // 95° turns the placement past the victim's side, slightly toward its front.
            PlaceBehind(v, 1.2f, 95f);   // side-on
            yield return Wait(0.4f);
            Check(Takedown.I.Candidate == null, "enemy side-on: no prompt");

            PlaceBehind(v, 2.6f, 0f);    // too far
            yield return Wait(0.4f);
            Check(Takedown.I.Candidate == null, "behind at 2.6 m: no prompt");

            PlaceBehind(v, 1.2f, 0f);
            yield return Wait(0.4f);
            Check(Takedown.I.Candidate == v, "behind at 1.2 m: prompt");

            // Aware: shot a moment ago
            v.TakeHit(1f, g.Player.EyePoint, g.Player);
            yield return Wait(0.2f);
            Check(Takedown.I.Candidate == null, "just shot by you (aware): no prompt");
            yield return Shot("n_1aware");

            // Wall between the player and the victim's back
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = "TestWall";
            // Centre is 0.62 m behind the victim and 1.2 m up; the 2 × 2.4 × 0.12 m slab lies
            // across the gap between the victim's back and the player.
            wall.transform.position = v.transform.position - v.transform.forward * 0.62f + Vector3.up * 1.2f;
            wall.transform.rotation = v.transform.rotation;
            wall.transform.localScale = new Vector3(2f, 2.4f, 0.12f);
            // A longer 1.8 s wait here than the 0.4 s used for the position cases.
            yield return Wait(1.8f);
            Check(Takedown.I.Candidate == null, "wall between: no prompt");
            Object.Destroy(wall);

            Clear();
            yield return Wait(0.3f);
        }

        /// <summary>A takedown with a wall beside the victim, or one on each side as a corridor,
        /// so the camera has to find room without going into or behind a wall.</summary>
        IEnumerator WallTest(Vector3 spot, bool corridor)
        {
            GameDirector g = GameDirector.I;
            Clear();
            EnemyAI v = null;
            yield return Victim(EnemyType.Grunt, spot, 0f, x => v = x);
            if (v == null) yield break;
            var walls = new List<GameObject>();
            // One wall on the victim's right, or mirrored on both sides for the corridor.
            foreach (float side in corridor ? new[] { 1f, -1f } : new[] { 1f })
            {
                var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wall.name = "TestWall";
                wall.transform.rotation = v.transform.rotation;
                // Each wall is 0.85 m to the side and centred 1.5 m up, so its 3 m height starts
                // at the victim's base; it runs 6 m along the victim's facing.
                wall.transform.position = v.transform.position + v.transform.right * (0.85f * side) + Vector3.up * 1.5f;
                wall.transform.localScale = new Vector3(0.25f, 3f, 6f);
                walls.Add(wall);
            }
            // One frame passes so the new walls exist before the takedown starts.
            yield return null;
            yield return RunTakedownOn(v, corridor ? "w_corridor" : "w_wall",
                                       corridor ? "executioner" : "knife");
            foreach (var wall in walls) Object.Destroy(wall);
        }

        /// <summary>One run against a victim that is already standing where it should be.</summary>
        IEnumerator RunTakedownOn(EnemyAI v, string tag, string id)
        {
            var g = GameDirector.I;
            // Placed 1.1 m straight behind, closer than RunTakedown's 1.25 m.
            PlaceBehind(v, 1.1f, 0f);
            Takedown.ForceMove = id;
            yield return Wait(0.5f);
            var td = Takedown.I;
            // On a missing prompt the message carries WhyNot and the victim's and player's state,
            // to explain the refusal.
            Check(td.Candidate == v, tag + ": prompt" + (td.Candidate == v ? "" :
                "  (" + td.WhyNot() + (v == null ? ", victim gone" :
                $", victim at {F(v.transform.position)} dead {v.IsDead} activity {v.Activity} you at {F(g.Player.transform.position)}") + ")"));
            if (td.Candidate != v) yield break;
            Vector3 origin = v.transform.position;
            GInput.Virtual.active = true; GInput.Virtual.takedownPressed = true;
            yield return null; yield return null;
            Check(Takedown.Playing, tag + ": started");
            var move = td.CurrentMove;
            bool inside = false, between = false;
            int shot = 0;
            // Four shots: 0.5 s in, just after the slow-down begins, 0.2 s after the kill, and 0.1
            // s before the end.
            float[] times = { 0.5f, move.SlowFrom + 0.04f, move.KillTime + 0.2f, move.Duration - 0.1f };
            float realStart = Time.realtimeSinceStartup;
            // Same wall checks as RunTakedown; if the cinematic never started the loop is skipped
            // and the checks below still run.
            while (Takedown.Playing && Time.realtimeSinceStartup - realStart < 12f)
            {
                float t = td.MoveTime;
                var camPos = g.PCam.cam.transform.position;
                if (Physics.CheckSphere(camPos, 0.06f, Layers.WorldMask, QueryTriggerInteraction.Ignore)) inside = true;
                if (t > 1f && t < move.Duration &&
                    Physics.Linecast(camPos, origin + Vector3.up * 1.2f, Layers.WorldMask, QueryTriggerInteraction.Ignore)) between = true;
                if (shot < times.Length && t >= times[shot])
                {
                    yield return Shot($"{tag}_{shot + 1}_t{t:F2}");
                    shot++;
                }
                else yield return null;
            }
            GInput.Virtual = default;
            var track = new CamTrack();
            track.From(td.CameraLog);
            track.Save(System.IO.Path.Combine(_out, tag + "_camera.csv"));
            CheckCam(track, tag);
            Log($"   {tag}: {td.LastLog}  side {td.CameraSide} variant {td.CameraVariant}  clearance {td.MinCameraClearance:F2}");
            Check(!inside, tag + ": camera never inside a wall");
            Check(!between, tag + ": no wall between camera and bodies");
            Check(v == null || v.IsDead, tag + ": victim dead");
            Check(!g.PCam.InCinematic && GInput.Enabled && !g.Holder.Hidden, tag + ": everything restored");
            Takedown.ForceMove = null;
            yield return Wait(0.5f);
        }

        IEnumerator RangeTest()
        {
            var g = GameDirector.I;
            // Fixed range position of the training dummy; a Training enemy within 1 m of it
            // counts, and when several match the last one wins.
            Vector3 peg = new Vector3(-17.5f, 0f, 2.6f);
            EnemyAI dummy = null;
            foreach (var e in EnemyAI.All)
                if (e != null && e.Training && Vector3.Distance(e.transform.position, peg) < 1f) dummy = e;
            Check(dummy != null, "range: the pen dummy is there" +
                (dummy != null ? "" : $"  (map {g.MapIndex} mode {g.Mode} phase {g.CurrentPhase}, enemies: " +
                    string.Join(" ", System.Linq.Enumerable.Select(EnemyAI.All, e => F(e.transform.position) + (e.Training ? "T" : ""))) + ")"));
            if (dummy == null) yield break;

            // Face the dummy first.
            g.Motor.Teleport(new Vector3(-17.5f, 0.05f, 1.35f), 0f);
            // The player starts 1.25 m short of the peg facing +z, toward the dummy, for the
            // prompt screenshot; RunTakedownOn then moves the player behind it.
            g.PCam.SetYawPitch(0f, 10f);
            yield return Wait(0.6f);
            yield return Shot("x_0prompt");

            yield return RunTakedownOn(dummy, "x_range", "executioner");
            yield return Wait(0.8f);
            yield return Shot("x_9after");

            // Give it time to come back.
            yield return Wait(3.2f);
            bool redrawn = false;
            foreach (var e in EnemyAI.All)
                if (e != null && !e.IsDead && Vector3.Distance(e.transform.position, peg) < 1f) redrawn = true;
            Check(redrawn, "range: the dummy is redrawn");
        }
    }
}
