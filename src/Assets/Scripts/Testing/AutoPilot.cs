/*
 * Plays one scripted tour of the game when it is started with -graphiteAutotest, steering the
 * player through a fresh GInput.VirtualInput, and records the results in the output directory as
 * PNG stills, numbered JPEG clip frames and a text log. The startup arguments are scanned once
 * into static fields, so a tour starts at most once per process: Start picks the coroutine from
 * the mode, and Awake destroys any copy created after that. While a tour runs, Update keeps
 * frame-rate figures and hitches and OnLog keeps errors, all in one shared StringBuilder. Every
 * tour coroutine calls Finish at its end, which writes autotest.log, restores the fps display and
 * quits. The showcase tours also share a home spot, which each one records before calling Home,
 * and StartClip, Recorder and StopClip pass the clip state between them through fields.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Graphite.AI;
using Graphite.Game;
using UnityEngine;

namespace Graphite.Testing
{
    // Screenshot tour driven by the startup arguments:
    //   -graphiteAutotest <dir>      run when this argument is present
    //   -graphiteAutotestMode <mode> selects the tour, "waves" by default
    //   -graphiteAutotestOnly <ids>  restrict the weapon sweeps, comma separated
    // Everything it captures and logs lands in the named directory.
    public class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// Parse fills these from the startup arguments. They are static, so they survive scene
        /// loads and new instances. A null _mode falls through to RunWaves in Start, and a null or
        /// empty _only makes Wanted accept every id.
        /// </summary>
        static string _outputDir, _mode, _only;
        /// <summary>
        /// _parsed limits Parse to one scan of the arguments. _ran is set when a tour starts, and
        /// any AutoPilot awakened after that removes itself, so only one tour runs in a process.
        /// </summary>
        static bool _parsed, _ran;

        /// <summary>
        /// True only when -graphiteAutotest is followed by a non-empty value; the first read runs
        /// Parse.
        /// </summary>
        public static bool Requested => !string.IsNullOrEmpty(OutputDir);
        /// <summary>
        /// Set in Awake by the instance that will run the tour and never cleared here, so it stays
        /// true until the process quits.
        /// </summary>
        public static bool Active { get; private set; }
        /// <summary>
        /// Every read calls Parse, which returns at once after the first scan, so the directory can
        /// be read before Awake has run.
        /// </summary>
        static string OutputDir { get { Parse(); return _outputDir; } }

        static void Parse()
        {
            if (_parsed) return;
            _parsed = true;
            var args = System.Environment.GetCommandLineArgs();
            // Stops one short of the end so args[i + 1] always exists, which means a flag given as
            // the very last argument is ignored. The next argument is taken as the value without
            // any check, and a repeated flag keeps its last value. Example: '-graphiteAutotest
            // shots -graphiteAutotestMode ffa' gives _outputDir 'shots' and _mode 'ffa' and leaves
            // _only null.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "-graphiteAutotest") _outputDir = args[i + 1];
                if (args[i] == "-graphiteAutotestMode") _mode = args[i + 1];
                if (args[i] == "-graphiteAutotestOnly") _only = args[i + 1];
            }
        }

        void Awake()
        {
            // Destroy(this) removes only this component, not its GameObject. It returns before
            // Active is set and before the log handler is added, so a late copy leaves the running
            // tour's state alone.
            if (_ran) { Destroy(this); return; }
            Active = true;
            // The player's fps display setting is saved here. Finish puts it back, and RunPerf
            // does too, because the tours switch the display on or off.
            _prevShowFps = GameSettings.ShowFps;
            GameSettings.SetShowFps(true);
            // Creates the output directory, with any missing parents, before anything is captured;
            // a directory that already exists is left as it is.
            Directory.CreateDirectory(OutputDir);
            // Error output from anywhere in the game is collected from here on; OnDestroy removes
            // the same handler.
            Application.logMessageReceived += OnLog;
        }

        /// <summary>
        /// Also runs for copies destroyed early in Awake; removing a handler that was never added
        /// does nothing.
        /// </summary>
        void OnDestroy() => Application.logMessageReceived -= OnLog;

        /// <summary>
        /// Keeps errors, exceptions and asserts, each with its stack trace, in the shared log and
        /// drops warnings and ordinary messages. Nothing reaches disk until Finish writes the whole
        /// log.
        /// </summary>
        void OnLog(string condition, string stackTrace, LogType type)
        {
            switch (type)
            {
                case LogType.Error:
                case LogType.Exception:
                case LogType.Assert:
                    _log.AppendLine($"[{type}] {condition}\n{stackTrace}");
                    break;
            }
        }

        void Start()
        {
            if (_ran) return;
            // Set before the coroutine starts, so any AutoPilot awakened during the tour destroys
            // itself.
            _ran = true;
            // Matches the mode exactly; a missing or unknown mode runs RunWaves. The coroutine
            // belongs to this component, so destroying the component stops the tour before Finish
            // is reached.
            StartCoroutine(_mode == "ffa" ? RunFreeForAll()
                         : _mode == "weapons" ? RunWeapons()
                         : _mode == "models" ? RunModels()
                         : _mode == "equipment" ? RunEquipment()
                         : _mode == "movement" ? RunMovement()
                         : _mode == "perf" ? RunPerf()
                         : _mode == "gore" ? RunGore()
                         : _mode == "bounds" ? RunBounds()
                         : _mode == "inspect" ? RunInspect()
                         : _mode == "showcase" ? RunShowcase()
                         : _mode == "takedownshot" ? RunShowcaseTakedown()
                         : _mode == "ffashot" ? RunShowcaseFfa()
                         : _mode == "fightshot" ? RunShowcaseFight()
                         : _mode == "aboutshot" ? RunAboutShot()
                         : _mode == "vista" ? RunVista()
                         : _mode == "goreshot" ? RunGoreShot()
                         : RunWaves());
        }

        void Update()
        {
            // Unscaled time keeps these figures running while Still sets the time scale to zero.
            float dt = Time.unscaledDeltaTime;
            // The first 30 frames of the process are left out, and a zero delta is skipped so that
            // 1 / dt cannot divide by zero.
            if (Time.frameCount > 30 && dt > 0f)
            {
                _fpsAccum += dt;
                _fpsFrames++;
                _minFps = Mathf.Min(_minFps, 1f / dt);
                // A frame over 0.1 s, that is under 10 fps, is logged as a hitch with the game
                // time, the frame number and the enemy count. For example, dt 0.25 logs 'hitch 250
                // ms' and pulls the minimum down to 4 fps.
                if (dt > 0.1f)
                {
                    // Timings must be captured before they can be read. When none are available,
                    // GetLatestTimings returns 0 and the hitch line is written without CPU and GPU
                    // figures.
                    FrameTimingManager.CaptureFrameTimings();
                    var t = new FrameTiming[1];
                    string timing = FrameTimingManager.GetLatestTimings(1, t) > 0
                        ? $" cpuMain {t[0].cpuMainThreadFrameTime:F1} gpu {t[0].gpuFrameTime:F1}" : "";
                    _log.AppendLine($"hitch {dt * 1000f:F0} ms at t={Time.time:F2} frame {Time.frameCount} enemies {EnemyAI.All.Count}{timing}");
                }
                // Timings are captured on every counted frame, whether or not it was a hitch.
                FrameTimingManager.CaptureFrameTimings();
            }
        }

        /// <summary>
        /// One buffer for the whole run. Shot, the tours, OnLog and Update append to it, and only
        /// Finish writes it to autotest.log.
        /// </summary>
        readonly StringBuilder _log = new StringBuilder();
        /// <summary>
        /// Starts far above any real rate so that the first counted frame sets it.
        /// </summary>
        float _minFps = 999f;
        bool _prevShowFps;
        /// <summary>
        /// Seconds and frame count since frame 30; Finish divides frames by seconds for the
        /// average.
        /// </summary>
        float _fpsAccum;
        int _fpsFrames;

        /// <summary>
        /// Waits for the end of the frame so the capture holds the fully drawn image, saves
        /// '&lt;name&gt;.png' in the output directory, and logs the name, the game time and the
        /// weapon pose. The extra frame at the end keeps the caller from changing the scene in the
        /// same frame as the capture.
        /// </summary>
        IEnumerator Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(OutputDir, name + ".png"));
            _log.AppendLine($"shot {name} t={Time.time:F2}{PoseInfo()}");
            yield return null;
        }

        /// <summary>
        /// Returns nothing unless a weapon is held and active, so shots taken with the holder
        /// switched off carry no pose. Otherwise it reports the weapon root's local position and
        /// rotation and both hand points in the holder's local space, which gives the same numbers
        /// wherever the player stands, followed by the arms' Debug text.
        /// </summary>
        string PoseInfo()
        {
            string V(Vector3 v) => $"({v.x:F3},{v.y:F3},{v.z:F3})";
            var d = GameDirector.I;
            var w = d != null && d.Holder != null ? d.Holder.Current : null;
            if (w == null || !w.gameObject.activeInHierarchy) return "";
            var rig = d.Holder.transform;
            var r = w.parts.root;
            var arms = d.Holder.GetComponent<Weapons.ViewArms>();
            string ik = arms != null ? arms.Debug() : "";
            return " root " + V(r.localPosition) + " rot " + V(r.localEulerAngles)
                 + " L " + V(rig.InverseTransformPoint(w.parts.leftHand.position))
                 + " R " + V(rig.InverseTransformPoint(w.parts.rightHand.position)) + ik;
        }

        /// <summary>
        /// Waits in real, unscaled time, so it keeps counting while the time scale is zero;
        /// GameWait is the game-time counterpart. A zero or negative length returns without waiting
        /// a frame.
        /// </summary>
        static IEnumerator Wait(float s)
        {
            float end = Time.unscaledTime + s;
            while (Time.unscaledTime < end) yield return null;
        }

        /// <summary>
        /// Turns the view at once so the camera looks at the point. Yaw is measured from +z toward
        /// +x, and pitch is the negative of the elevation, so a positive pitch looks down. Example:
        /// a point 10 m ahead on +z and 10 m above the camera gives dir (0, 10, 10), yaw 0 and
        /// pitch -45. AimToward uses the same angles but turns at a set speed.
        /// </summary>
        void Aim(Vector3 worldPoint)
        {
            var d = GameDirector.I;
            Vector3 from = d.PCam.cam.transform.position;
            Vector3 dir = worldPoint - from;
            float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            float pitch = -Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg;
            d.PCam.SetYawPitch(yaw, pitch);
        }

        /// <summary>
        /// Returns the living enemy closest to the player by straight-line distance, or null when
        /// none is alive. On a tie the earlier one in EnemyAI.All is kept, because the comparison
        /// is strict.
        /// </summary>
        EnemyAI Nearest()
        {
            EnemyAI best = null;
            float bestDistance = float.MaxValue;
            Vector3 p = GameDirector.I.Player.transform.position;
            foreach (var e in EnemyAI.All)
            {
                if (e == null || e.IsDead) continue;
                float d2 = Vector3.Distance(e.transform.position, p);
                if (d2 < bestDistance) { bestDistance = d2; best = e; }
            }
            return best;
        }

        // Glides the virtual pencil cursor between two points given as
        // fractions of the screen, with a slight wobble.
        IEnumerator SweepPencil(float seconds, Vector2 from, Vector2 to)
        {
            // t climbs in real time and reaches 1 after about the given number of seconds.
            // Vector2.Lerp clamps the eased value, and the wobble adds up to 4% of the screen
            // width and 3% of its height, so the path ends near to rather than exactly on it.
            float t = 0f;
            while (t < 1f)
            {
                t += Time.unscaledDeltaTime / seconds;
                var p = Vector2.Lerp(from, to, Ease.InOut(t))
                      + new Vector2(Mathf.Sin(t * 9f) * 0.04f, Mathf.Sin(t * 13f) * 0.03f);
                // The fractions are turned into pixels for the current screen size; Menus sets the
                // position back to null when it is done.
                UI.PencilCursor.VirtualScreenPos = new Vector2(p.x * Screen.width, p.y * Screen.height);
                yield return null;
            }
        }

        /// <summary>
        /// Photographs the main menu with the cursor swept onto its first button and that button
        /// forced to hover, then the settings page. It then goes back to the main menu and releases
        /// the virtual cursor. This runs on the menu shown before any game is started.
        /// </summary>
        IEnumerator Menus()
        {
            var d = GameDirector.I;
            yield return Wait(1.2f);
            yield return SweepPencil(0.9f, new Vector2(0.75f, 0.35f), new Vector2(0.22f, 0.55f));
            // The hover is forced after the sweep so that it shows in 00_menu, and it is cleared
            // right after that shot.
            if (d.Menu.FirstMainButton != null) d.Menu.FirstMainButton.ForceHover = true;
            yield return Wait(0.35f);
            yield return Shot("00_menu");
            if (d.Menu.FirstMainButton != null) d.Menu.FirstMainButton.ForceHover = false;
            d.Menu.OpenSettings();
            yield return SweepPencil(0.6f, new Vector2(0.4f, 0.6f), new Vector2(0.62f, 0.45f));
            yield return Shot("00b_settings");
            d.Menu.HandleBack();
            yield return Wait(0.5f);
            UI.PencilCursor.VirtualScreenPos = null;
        }

        /// <summary>
        /// The default tour: the menus, the start of a wave game, three spawned enemies, aiming and
        /// firing, the beats of an empty reload, sprinting, the weapons in slots 2 and 3 with their
        /// reloads, and the pause screen. The player is invulnerable throughout.
        /// </summary>
        IEnumerator RunWaves()
        {
            var d = GameDirector.I;
            // Each tour installs a new VirtualInput with active set, so no flags carry over from
            // earlier use. The tour then plays the player by setting and clearing its fields.
            GInput.Virtual = new GInput.VirtualInput { active = true };
            d.Player.Invulnerable = true;

            yield return Menus();

            d.StartGame(GameDirector.GameMode.Waves);
            yield return Wait(1.0f);
            yield return Shot("01_start_hip");

            // Despite its name, cam is the player's transform. The three enemies are placed along
            // its forward and right axes at 9, 14 and 19 m and turned 180 degrees so that they
            // face the player.
            Transform cam = d.Player.transform;
            Vector3 fwd = cam.forward;
            Vector3 right = cam.right;
            EnemyAI.Spawn(EnemyType.Grunt, cam.position + fwd * 9f + right * -1.5f, cam.eulerAngles.y + 180f);
            EnemyAI.Spawn(EnemyType.Grunt, cam.position + fwd * 14f + right * 3f, cam.eulerAngles.y + 180f);
            EnemyAI.Spawn(EnemyType.Rusher, cam.position + fwd * 19f + right * -4f, cam.eulerAngles.y + 180f);
            yield return Wait(1.9f);
            yield return Shot("03_enemies");

            // The sights are raised before the aim is set. The aim snaps to a point 1.25 m above
            // the nearest enemy's origin, and fire is pressed a frame later, so 05_fire_ads is
            // taken two frames after the press.
            GInput.Virtual.aim = true;
            yield return Wait(0.4f);
            var target = Nearest();
            if (target != null) Aim(target.transform.position + Vector3.up * 1.25f);
            yield return null;
            GInput.Virtual.fire = true;
            yield return null;
            yield return null;
            yield return Shot("05_fire_ads");
            // Re-aims every frame for up to 2.5 s of game time, stopping early when the target
            // dies or is removed; fire stays held the whole time.
            float until = Time.time + 2.5f;
            while (Time.time < until && target != null && !target.IsDead)
            {
                Aim(target.transform.position + Vector3.up * 1.3f);
                yield return null;
            }
            GInput.Virtual.fire = false;
            GInput.Virtual.aim = false;
            yield return Wait(0.5f);

            // Emptying the magazine makes the reload start from zero; its length is taken from the
            // definition's emptyReloadTime.
            var w = d.Holder.Current;
            w.Ammo = 0;
            GInput.Virtual.reloadPressed = true;
            // The beat times below are set for a 2.95 s reload, and rt stretches them to this
            // weapon's reload. Example: an emptyReloadTime of 2.36 gives rt 0.8, so the 1.04 beat
            // is taken 0.832 s after t0.
            float rt = w.def.emptyReloadTime / 2.95f;
            // All beats are measured from this one start time, so the time each Shot takes does
            // not push the later beats back.
            float t0 = Time.time;
            // Shots at the beats of the empty reload, each at its own moment.
            foreach (var (time, name) in new[]
            {
                (0.30f, "06_reload_release"), (0.62f, "07_reload_pouch"),
                (0.90f, "08_reload_lip"), (1.04f, "09_reload_slap"),
                (1.36f, "10_reload_charge_grab"), (1.50f, "11_reload_charge_pull"),
                (1.62f, "12_reload_charge_release"),
            })
            {
                while (Time.time - t0 < time * rt) yield return null;
                // Each beat waits until its moment has passed. If an earlier Shot ran past the
                // next beat, that shot is taken at once.
                yield return Shot(name);
            }

            yield return Wait(1.5f);

            // Full forward with sprint held for 0.7 s, then both released and 0.8 s allowed to
            // settle.
            GInput.Virtual.move = new Vector2(0f, 1f);
            GInput.Virtual.sprint = true;
            yield return Wait(0.7f);
            yield return Shot("13_sprint");
            GInput.Virtual.move = Vector2.zero;
            GInput.Virtual.sprint = false;
            yield return Wait(0.8f);

            // Slot numbers are sent as presses, and the waits give the switch time to finish
            // before the hold shot.
            GInput.Virtual.slotPressed = 2;
            yield return Wait(1.0f);
            yield return Shot("14_shotgun_hold");

            target = Nearest();
            if (target != null) Aim(target.transform.position + Vector3.up * 1.2f);
            // A two-frame trigger press at the nearest enemy before the shell reload is started.
            GInput.Virtual.fire = true;
            yield return null;
            yield return null;
            GInput.Virtual.fire = false;
            yield return Wait(0.8f);
            GInput.Virtual.reloadPressed = true;
            yield return Wait(0.7f);
            yield return Shot("15_shell_reload");
            yield return Wait(1.6f);

            GInput.Virtual.slotPressed = 3;
            yield return Wait(1.0f);
            yield return Shot("16_pistol_hold");
            // The magazine is emptied after the switch, so the slot-3 weapon is the one that
            // reloads. Still 17 is taken 0.62 s after the press, and still 18 a further 0.45 s
            // after that plus the time the first Shot took.
            d.Holder.Current.Ammo = 0;
            GInput.Virtual.reloadPressed = true;
            yield return Wait(0.62f);
            yield return Shot("17_pistol_reload");
            yield return Wait(0.45f);
            yield return Shot("18_pistol_rack");
            yield return Wait(1.2f);

            // Paused and unpaused through the director. Wait counts unscaled time, so it keeps
            // counting even if pausing stops game time.
            d.SetPaused(true);
            yield return Wait(0.6f);
            yield return Shot("19_pause");
            d.SetPaused(false);
            yield return Wait(0.3f);

            Finish();
        }

        /// <summary>
        /// Starts a free-for-all without the menus and without making the player invulnerable. It
        /// takes a start still, four brawl stills three seconds apart, the scoreboard, the kill
        /// feed as text, and the end screen after forcing the match to end.
        /// </summary>
        IEnumerator RunFreeForAll()
        {
            var d = GameDirector.I;
            GInput.Virtual = new GInput.VirtualInput { active = true };

            yield return Wait(1.2f);
            d.StartGame(GameDirector.GameMode.FreeForAll);
            yield return Wait(3.0f);
            yield return Shot("f01_start");

            // Each pass aims at the nearest living enemy just before its still; with no enemy, the
            // view stays where it is.
            for (int i = 0; i < 4; i++)
            {
                yield return Wait(3.0f);
                EnemyAI target = Nearest();
                if (target != null) Aim(target.transform.position + Vector3.up * 1.2f);
                yield return Wait(0.2f);
                // i runs from 0 to 3, so the names are f02_brawl to f05_brawl and sort after f01.
                yield return Shot("f0" + (i + 2) + "_brawl");
            }

            GInput.Virtual.scoreboard = true;
            yield return Wait(0.3f);
            yield return Shot("f06_scoreboard");
            GInput.Virtual.scoreboard = false;
            // The text of each feed entry, joined with ' | ' on one log line, read just after the
            // scoreboard is released.
            _log.AppendLine("feed: " + string.Join(" | ", d.Match.Feed.ConvertAll(f => f.text)));

            // Ends the match at once so that the match-over screen can be shot 0.8 s later.
            d.Match.EndNow();
            yield return Wait(0.8f);
            yield return Shot("f07_match_over");
            Finish();
        }

        /// <summary>
        /// Accepts everything when no -graphiteAutotestOnly list was given. Otherwise the id must
        /// equal one comma-separated entry exactly, so 'mk4, p9' matches mk4 but not p9, whose
        /// entry is ' p9'. RunWeapons also asks for the id 'body' to decide whether to run the body
        /// sweep.
        /// </summary>
        bool Wanted(string id) => string.IsNullOrEmpty(_only)
            || System.Array.IndexOf(_only.Split(','), id) >= 0;

        /// <summary>
        /// Puts a definition into the loadout and rebuilds the holder. Sidearms go to slot index 2
        /// and everything else to slot 0. Only sidearms request a switch, and they get the longer
        /// 1.3 s wait against 0.9 s.
        /// </summary>
        IEnumerator Equip(Weapons.WeaponDef def)
        {
            var d = GameDirector.I;
            int slot = def.sidearm ? 2 : 0;
            Weapons.Loadout.SetWeapon(slot, def.id);
            d.Holder.Build();
            if (slot == 2) d.Holder.RequestSwitch(2);
            yield return Wait(slot == 2 ? 1.3f : 0.9f);
        }

        // Evenly spaced shots across an event of the given length, numbered
        // in order so the files read as a sequence.
        IEnumerator ShotsDuring(string prefix, float length, int count)
        {
            // Shot k of count is taken at length * k / (count + 1) after the start, so none falls
            // on the first or last moment, and a count of zero takes none. Example: length 0.8
            // with count 8 spaces the shots about 0.089 s apart, from 0.089 s to 0.711 s. All
            // times are game time from one start, so a slow Shot does not delay the rest.
            float t0 = Time.time;
            for (int k = 1; k <= count; k++)
            {
                while (Time.time - t0 < length * k / (count + 1)) yield return null;
                // Two-digit numbering from 01 keeps the files in order for counts up to 99.
                yield return Shot(prefix + k.ToString("00"));
            }
        }

        // Every firearm, first in its stock fitting, then the named attachment
        // builds, with the files named after what is shown.
        IEnumerator RunWeapons()
        {
            // Takes every firearm through hold, aim, fire, reload, tactical reload and inspect,
            // then the builds in Variants. The loadout is put in volatile mode and snapshotted
            // before any attachment is changed here, and volatile mode is turned off just before
            // Finish.
            var d = GameDirector.I;
            Weapons.Loadout.Volatile = true;
            Weapons.Loadout.Snapshot();
            GInput.Virtual = new GInput.VirtualInput { active = true };
            d.Player.Invulnerable = true;

            yield return Wait(1.0f);
            d.StartGame(GameDirector.GameMode.Waves);
            yield return Wait(1.5f);

            // Strip every weapon back to its stock fitting so the first sweep
            // is of the bare weapon.
            foreach (var w in Weapons.WeaponCatalog.Weapons)
                foreach (var slot in w.options.Keys)
                    Weapons.Loadout.SetAttachment(w, slot, w.Default(slot));
            // Rebuilding makes the held weapon show the stripped fittings before the first shot.
            d.Holder.Build();
            yield return Wait(0.8f);

            // The body sweep runs only when the id list is empty or names 'body'. A positive pitch
            // looks down, so 62 and 85 point the view steeply at the ground.
            if (Wanted("body"))
            {
                float yaw = d.PCam.Yaw;
                d.PCam.SetYawPitch(yaw, 62f);
                yield return Wait(0.4f);
                yield return Shot("body_a_stand");
                GInput.Virtual.move = new Vector2(0, 1);
                yield return Wait(0.5f);
                yield return Shot("body_b_walk");
                yield return Wait(0.13f);
                yield return Shot("body_c_walk2");
                GInput.Virtual.move = Vector2.zero;
                GInput.Virtual.crouchPressed = true;
                yield return Wait(0.6f);
                yield return Shot("body_d_crouch");
                GInput.Virtual.crouchPressed = true;
                d.PCam.SetYawPitch(yaw, 85f);
                yield return Wait(0.5f);
                yield return Shot("body_e_down");
                // The same poses without the weapon, to separate body from gun.
                d.Holder.gameObject.SetActive(false);
                d.PCam.SetYawPitch(yaw, 70f);
                yield return Wait(0.4f);
                yield return Shot("body_f_nogun70");
                GInput.Virtual.move = new Vector2(0, 1);
                yield return Wait(0.45f);
                yield return Shot("body_g_nogunwalk");
                GInput.Virtual.move = Vector2.zero;
                d.PCam.SetYawPitch(yaw, 88f);
                yield return Wait(0.4f);
                yield return Shot("body_h_nogun88");
                d.Holder.gameObject.SetActive(true);
                yield return Wait(0.6f);

                // Sprint, slide, jump.
                d.PCam.SetYawPitch(yaw, 55f);
                GInput.Virtual.move = new Vector2(0, 1);
                GInput.Virtual.sprint = true;
                yield return Wait(0.6f);
                yield return Shot("body_i_sprint");
                GInput.Virtual.crouchPressed = true;
                yield return Wait(0.18f);
                yield return Shot("body_j_slide");
                yield return Wait(0.6f);
                GInput.Virtual.sprint = false;
                GInput.Virtual.move = Vector2.zero;
                yield return Wait(0.6f);
                // After the slide the player may still be crouched; one more crouch press stands
                // them up before the jump.
                if (d.Motor.Crouching) { GInput.Virtual.crouchPressed = true; yield return Wait(0.4f); }
                GInput.Virtual.jumpPressed = true;
                yield return Wait(0.22f);
                yield return Shot("body_k_jump");
                yield return Wait(0.8f);

                // Weapon swaps, frame by frame, against the level horizon.
                d.PCam.SetYawPitch(yaw, 0f);
                yield return Wait(0.3f);
                d.PCam.SetYawPitch(yaw + 180f, 20f);
                yield return Wait(0.5f);
                d.PCam.SetYawPitch(yaw, 0f);
                yield return Wait(0.5f);
                GInput.Virtual.slotPressed = 3;
                yield return ShotsDuring("swap_a", 0.8f, 8);
                yield return Wait(0.4f);
                GInput.Virtual.slotPressed = 2;
                yield return ShotsDuring("swap_b", 0.9f, 8);
                yield return Wait(0.6f);
            }

            // Every firearm: hold, aim, fire, cycle, reload and inspect.
            foreach (var def in Weapons.WeaponCatalog.Weapons)
            {
                // Weapons not on the list are never equipped, so with a list only the named
                // firearms are shown.
                if (!Wanted(def.id)) continue;
                yield return Equip(def);
                var w = d.Holder.Current;
                // Logs the built weapon's magazine size, reserve, mobility, aim time and aim field
                // of view before anything is fired.
                _log.AppendLine($"{def.id}: mag {w.stats.magSize} reserve {w.Reserve} mobility {w.stats.mobility:F2} ads {w.stats.adsTime:F2}s fov {w.stats.adsFov}");

                yield return Shot(def.id + "_a_hold");
                GInput.Virtual.aim = true;
                yield return Wait(0.7f);
                yield return Shot(def.id + "_b_ads");
                GInput.Virtual.fire = true;
                yield return null;
                yield return null;
                yield return Shot(def.id + "_c_fire");
                GInput.Virtual.fire = false;
                GInput.Virtual.aim = false;
                // Only bolt and pump weapons get the cycle shots, which start right after the
                // trigger is released: five across cycleTime or two across pumpTime.
                if (def.mode == Weapons.FireMode.Bolt)
                    yield return ShotsDuring(def.id + "_d_cycle", def.cycleTime, 5);
                else if (def.mode == Weapons.FireMode.Pump)
                    yield return ShotsDuring(def.id + "_d_pump", def.pumpTime, 2);
                yield return Wait(1.0f);

                // The magazine is emptied so that the reload starts from zero. Tube loaders get a
                // fixed 1.9 s with six shots, then 3 s to finish. Break-action and revolver
                // reloads use reloadTime and all others use emptyReloadTime, each with twelve
                // shots. Example: an emptyReloadTime of 2.6 with twelve shots gives one shot every
                // 0.2 s.
                w.Ammo = 0;
                GInput.Virtual.reloadPressed = true;
                float length = def.reload == Weapons.ReloadStyle.Tube ? 1.9f
                              : def.reload == Weapons.ReloadStyle.Break || def.reload == Weapons.ReloadStyle.Revolver
                                ? w.stats.reloadTime : w.stats.emptyReloadTime;
                yield return ShotsDuring(def.id + "_r", length,
                    def.reload == Weapons.ReloadStyle.Tube ? 6 : 12);
                yield return Wait(def.reload == Weapons.ReloadStyle.Tube ? 3.0f : 0.8f);
                _log.AppendLine($"{def.id}: after reload ammo {w.Ammo} reserve {w.Reserve}");

                // Tactical reload from a third of a magazine.
                if (def.reload == Weapons.ReloadStyle.Rifle || def.reload == Weapons.ReloadStyle.Pistol)
                {
                    // A third of the magazine, with at least one round: magSize 30 gives 10, and
                    // magSize 2 gives 0, which is raised to 1. Only the rifle and pistol reload
                    // styles get this pass.
                    w.Ammo = Mathf.Max(1, w.stats.magSize / 3);
                    GInput.Virtual.reloadPressed = true;
                    yield return ShotsDuring(def.id + "_t", w.stats.reloadTime, 8);
                    yield return Wait(0.8f);
                }
                // Four inspect shots across 3 s, at 0.6, 1.2, 1.8 and 2.4 s.
                GInput.Virtual.inspectPressed = true;
                yield return ShotsDuring(def.id + "_i", 3f, 4);
                yield return Wait(0.8f);
            }

            // The named builds, one firearm and its fitting each.
            int v = 0;
            foreach (var (id, parts) in Variants)
            {
                if (!Wanted(id)) continue;
                var def = Weapons.WeaponCatalog.Get(id);
                // WeaponCatalog.Get is called without a check, so each id in Variants must be in
                // the catalog.
                foreach (var (slot, part) in parts) Weapons.Loadout.SetAttachment(def, slot, part);
                yield return Equip(def);
                yield return Shot($"v{v}_{id}_hold");
                GInput.Virtual.aim = true;
                yield return Wait(0.8f);
                yield return Shot($"v{v}_{id}_ads");
                GInput.Virtual.aim = false;
                yield return Wait(0.5f);
                foreach (var slot in def.options.Keys) Weapons.Loadout.SetAttachment(def, slot, def.Default(slot));
                v++;
            }

            Weapons.Loadout.Volatile = false;
            Finish();
        }

        // Named attachment builds, per weapon id.
        static readonly (string, (Weapons.AttachmentSlot, string)[])[] Variants = {
            ("mk4", new[] { (Weapons.AttachmentSlot.Optic, "acog"), (Weapons.AttachmentSlot.Muzzle, "suppressor"), (Weapons.AttachmentSlot.Magazine, "drum"), (Weapons.AttachmentSlot.Underbarrel, "agrip"), (Weapons.AttachmentSlot.Stock, "heavy") }),
            ("mk4", new[] { (Weapons.AttachmentSlot.Optic, "holo"), (Weapons.AttachmentSlot.Muzzle, "compensator"), (Weapons.AttachmentSlot.Magazine, "ext"), (Weapons.AttachmentSlot.Underbarrel, "laser"), (Weapons.AttachmentSlot.Barrel, "short") }),
            ("vektor", new[] { (Weapons.AttachmentSlot.Optic, "reddot"), (Weapons.AttachmentSlot.Muzzle, "brake"), (Weapons.AttachmentSlot.Underbarrel, "vgrip"), (Weapons.AttachmentSlot.Stock, "skeleton") }),
            ("stinger", new[] { (Weapons.AttachmentSlot.Optic, "holo"), (Weapons.AttachmentSlot.Muzzle, "suppressor"), (Weapons.AttachmentSlot.Magazine, "drum") }),
            ("m12", new[] { (Weapons.AttachmentSlot.Optic, "reddot"), (Weapons.AttachmentSlot.Magazine, "tube"), (Weapons.AttachmentSlot.Muzzle, "choke"), (Weapons.AttachmentSlot.Underbarrel, "laser") }),
            ("twin12", new[] { (Weapons.AttachmentSlot.Barrel, "sawn"), (Weapons.AttachmentSlot.Stock, "skeleton") }),
            ("p9", new[] { (Weapons.AttachmentSlot.Optic, "minidot"), (Weapons.AttachmentSlot.Muzzle, "suppressor"), (Weapons.AttachmentSlot.Magazine, "ext"), (Weapons.AttachmentSlot.Underbarrel, "laser") }),
            ("vespa", new[] { (Weapons.AttachmentSlot.Magazine, "drum") }),
            ("dmr", new[] { (Weapons.AttachmentSlot.Optic, "sniper8") }),
        };

        /// <summary>
        /// Builds each wanted weapon as a standalone model in front of the camera, first in its
        /// stock fitting and then in each wanted Variants build. Each model is photographed from
        /// the side and at a quarter turn. The player is invulnerable, and the held weapon is
        /// switched off so that only the built model shows.
        /// </summary>
        IEnumerator RunModels()
        {
            var d = GameDirector.I;
            GInput.Virtual = new GInput.VirtualInput { active = true };
            d.Player.Invulnerable = true;

            yield return Wait(1.0f);
            d.StartGame(GameDirector.GameMode.Waves);
            yield return Wait(1.2f);

            // The weapon leaves the hand and the view tips up, so the models
            // are photographed against the sky.
            d.Holder.gameObject.SetActive(false);
            d.PCam.SetYawPitch(d.PCam.Yaw, -30f);
            yield return Wait(0.3f);

            Transform cam = d.PCam.cam.transform;

            // Each entry holds a file name, the definition and a full map from slot to part; stock
            // entries are named by their id.
            var wanted = new List<(string name, Weapons.WeaponDef def, Dictionary<Weapons.AttachmentSlot, string> parts)>();
            foreach (var w in Weapons.WeaponCatalog.Weapons)
            {
                if (!Wanted(w.id)) continue;
                var parts = new Dictionary<Weapons.AttachmentSlot, string>();
                foreach (var slot in w.options.Keys) parts[slot] = w.Default(slot);
                wanted.Add((w.id, w, parts));
            }
            foreach (var (id, parts) in Variants)
            {
                if (!Wanted(id)) continue;
                var def = Weapons.WeaponCatalog.Get(id);
                var set = new Dictionary<Weapons.AttachmentSlot, string>();
                foreach (var slot in def.options.Keys) set[slot] = def.Default(slot);
                foreach (var (slot, part) in parts) set[slot] = part;
                // Each variant starts from a full stock map and then overwrites the slots it
                // names. Its name ends in the list's current count, which keeps the two mk4 builds
                // apart: with eight stock entries before them, they become var_mk4_8 and
                // var_mk4_9.
                wanted.Add(($"var_{id}_{wanted.Count}", def, set));
            }

            foreach (var (name, def, parts) in wanted)
            {
                // Each model gets a fresh parent, which is destroyed after its two shots.
                var holder = new GameObject("ModelShot");
                var built = Weapons.WeaponModels.Build(def, parts, holder.transform);
                // Shadow casting is switched on for every renderer of the built model.
                foreach (var r in built.renderers) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

                // Stand off by the size of the gun rather than a fixed distance,
                // so long and short weapons are framed the same way.
                var bounds = new Bounds(built.root.position, Vector3.zero);
                foreach (var r in built.renderers) bounds.Encapsulate(r.bounds);
                float span = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
                // The longest side of the bounds sets the stand-off, so a 0.9 m span puts the
                // model 0.9 * 0.78 + 0.08 = 0.782 m from the camera. The first bounds start at the
                // root with zero size, so the root position always counts.
                float distance = span * 0.78f + 0.08f;

                for (int shot = 0; shot < 2; shot++)
                {
                    // The rotation is built on the camera's, so the framing does not depend on
                    // which way the camera faces in the world. Shot 0 turns the model 90 degrees
                    // about its up axis for a side view; shot 1 turns it 135 degrees and tips it
                    // by -12 degrees on x for a quarter view.
                    Quaternion look = cam.rotation * Quaternion.Euler(shot == 0 ? 0f : -12f, shot == 0 ? 90f : 135f, 0f);
                    holder.transform.SetPositionAndRotation(cam.position + cam.forward * distance, look);
                    // Then centre the bounds of the whole thing on that point.
                    var after = built.renderers[0].bounds;
                    var tight = new Bounds(after.center, Vector3.zero);
                    foreach (var r in built.renderers) tight.Encapsulate(r.bounds);
                    holder.transform.position += cam.position + cam.forward * distance - tight.center;
                    // One frame and then a short real-time wait before the shot.
                    yield return null;
                    yield return Wait(0.25f);
                    yield return Shot("m_" + name + (shot == 0 ? "_side" : "_quarter"));
                }
                Destroy(holder);
                yield return null;
            }
            Finish();
        }

        /// <summary>
        /// Takes lean stills on both sides and runs four slide-cancels with their speed and state
        /// logged. It then stills a knife swing at a close enemy and one swing with every knife,
        /// and throws a grenade at two enemies, logging the explosion and the results.
        /// </summary>
        IEnumerator RunEquipment()
        {
            var d = GameDirector.I;
            GInput.Virtual = new GInput.VirtualInput { active = true };
            d.Player.Invulnerable = true;

            yield return Wait(1.0f);
            d.StartGame(GameDirector.GameMode.Waves);
            yield return Wait(1.5f);

            // Lean, both sides, with and without the gun raised.
            GInput.Virtual.leanLeft = true;
            yield return Wait(0.45f);
            yield return Shot("e01_lean_left");
            GInput.Virtual.leanLeft = false;
            GInput.Virtual.leanRight = true;
            GInput.Virtual.aim = true;
            yield return Wait(0.6f);
            yield return Shot("e02_lean_right_ads");
            GInput.Virtual.leanRight = false;
            GInput.Virtual.aim = false;
            yield return Wait(0.5f);

            // Slide, then cancel it with a second crouch, four times over.
            GInput.Virtual.move = new Vector2(0, 1);
            // The slides start from a full sprint; maxSpeed keeps the highest horizontal speed
            // seen during the slide windows of all four passes.
            GInput.Virtual.sprint = true;
            yield return Wait(0.6f);
            float maxSpeed = 0f;
            for (int i = 0; i < 4; i++)
            {
                GInput.Virtual.crouchPressed = true;
                // Each pass presses crouch, samples the speed every frame for 0.22 s of game time
                // and logs the state. It then presses crouch again, waits two frames and logs
                // whether the slide ended. Stills are taken only in the first pass.
                float t0 = Time.time;
                while (Time.time - t0 < 0.22f)
                {
                    maxSpeed = Mathf.Max(maxSpeed, d.Motor.HorizontalVelocity.magnitude);
                    yield return null;
                }
                if (i == 0) yield return Shot("e03_slide");
                _log.AppendLine($"slide {i}: sliding {d.Motor.Sliding} speed {d.Motor.HorizontalVelocity.magnitude:F1}");
                GInput.Virtual.crouchPressed = true;
                yield return null;
                yield return null;
                _log.AppendLine($"cancel {i}: sliding {d.Motor.Sliding} sprinting {d.Motor.Sprinting} crouching {d.Motor.Crouching} speed {d.Motor.HorizontalVelocity.magnitude:F1}");
                if (i == 0) yield return Shot("e04_cancel");
                yield return Wait(0.12f);
            }
            _log.AppendLine($"slide-cancel max speed {maxSpeed:F1}");
            GInput.Virtual.move = Vector2.zero;
            GInput.Virtual.sprint = false;

            // A melee swing at a target right in front, then one swing with
            // every knife.
            yield return Wait(1.0f);
            Transform vt = d.Player.transform;
            // A grunt is placed 1.6 m ahead facing the player and given 1.6 s to appear; then one
            // melee press with four stills spread over the swing. With no knife on the holder, the
            // swing is taken as 0.5 s.
            EnemyAI target = EnemyAI.Spawn(EnemyType.Grunt,
                vt.position + vt.forward * 1.6f, vt.eulerAngles.y + 180f);
            yield return Wait(1.6f);
            if (target != null) Aim(target.transform.position + Vector3.up * 1.2f);
            float swing = d.Holder.Knife != null ? d.Holder.Knife.swingTime : 0.5f;
            GInput.Virtual.meleePressed = true;
            yield return ShotsDuring("e05_knife", swing, 4);
            yield return Wait(0.6f);
            _log.AppendLine($"knife: target dead {target == null || target.IsDead}");

            // Each knife in the catalog is made the loadout knife and the holder is rebuilt. Its
            // still is taken 38% of the way into the swing, and a full swing time is waited
            // afterwards. After the loop the knife is set back to 'combat'.
            foreach (var knife in Weapons.KnifeCatalog.Knives)
            {
                Weapons.Loadout.Volatile = true;
                Weapons.Loadout.KnifeId = knife.id;
                d.Holder.Build();
                yield return Wait(0.9f);
                GInput.Virtual.meleePressed = true;
                yield return Wait(knife.swingTime * 0.38f);
                yield return Shot("e06_knife_" + knife.id);
                yield return Wait(knife.swingTime);
            }
            Weapons.Loadout.KnifeId = "combat";
            d.Holder.Build();
            yield return Wait(1.0f);

            // A grenade at two enemies.
            int before = d.Holder.Grenades;
            Transform pt = d.Player.transform;
            EnemyAI a = EnemyAI.Spawn(EnemyType.Grunt, pt.position + pt.forward * 10f, pt.eulerAngles.y + 180f);
            EnemyAI b = EnemyAI.Spawn(EnemyType.Grunt, pt.position + pt.forward * 11f + pt.right * 1.5f, pt.eulerAngles.y + 180f);
            yield return Wait(1.8f);
            // A pitch of 9 looks slightly down toward the two grunts 10 and 11 m ahead.
            d.PCam.SetYawPitch(d.PCam.Yaw, 9f);
            GInput.Virtual.grenade = true;               // down
            yield return Wait(0.2f);
            yield return Shot("e07_grenade_grab");
            yield return Wait(0.2f);
            yield return Shot("e08_grenade_cook");
            // The grenade is held for 0.4 s in all, with two stills on the way.
            GInput.Virtual.grenade = false;              // up: it leaves the hand
            yield return Wait(0.11f);
            yield return Shot("e09_grenade_throw");
            yield return Wait(0.5f);
            yield return Shot("e10_grenade_flight");
            // The handler sets exploded and boomAt from Grenade.Exploded, and the loop ends on the
            // first report or 3.5 s from here. Without a report, boomAt stays at the world origin;
            // a missing enemy is logged as -1 m.
            float boomBy = Time.time + 3.5f;
            bool exploded = false;
            Vector3 boomAt = Vector3.zero;
            System.Action<Vector3, float> onBoom = (p, r) => { exploded = true; boomAt = p; };
            Weapons.Grenade.Exploded += onBoom;
            while (!exploded && Time.time < boomBy) yield return null;
            yield return null;
            d.PCam.SetYawPitch(d.PCam.Yaw, 6f);
            yield return Shot("e11_explosion");
            yield return Wait(0.5f);
            yield return Shot("e12_after");
            Weapons.Grenade.Exploded -= onBoom;
            _log.AppendLine($"grenade at {Vector3.Distance(boomAt, pt.position):F1} m from player; "
                          + $"a at {(a != null ? Vector3.Distance(boomAt, a.transform.position) : -1):F1} m, "
                          + $"b at {(b != null ? Vector3.Distance(boomAt, b.transform.position) : -1):F1} m");
            _log.AppendLine($"grenade: exploded {exploded} grenades {before}->{d.Holder.Grenades} "
                          + $"a dead {a == null || a.IsDead} b dead {b == null || b.IsDead}"
                          + $" health {d.Player.Health}");

            Weapons.Loadout.Volatile = false;
            Finish();
        }

        /// <summary>
        /// A unit cube primitive, so its local scale equals the size. It comes with a box collider
        /// and sits on the default layer with the weapon polymer material.
        /// </summary>
        static GameObject Block(string name, Vector3 center, Vector3 size)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.layer = 0;                       // Default
            go.transform.position = center;
            go.transform.localScale = size;
            go.GetComponent<MeshRenderer>().sharedMaterial = GraphiteAssets.I.weaponPolymer;
            return go;
        }

        /// <summary>
        /// Builds a test ground 60 m above the player, then logs and photographs sprint stamina,
        /// slide-cancels, a mantle, a vault, a wall run with its kick and the orbit view. Finally
        /// it measures frame timings at three graphics levels back on the map.
        /// </summary>
        IEnumerator RunMovement()
        {
            var d = GameDirector.I;
            GInput.Virtual = new GInput.VirtualInput { active = true };
            d.Player.Invulnerable = true;

            yield return Wait(1.0f);
            d.StartGame(GameDirector.GameMode.Waves);
            yield return Wait(1.2f);

            // Clear the map's enemies.
            foreach (var e in new List<EnemyAI>(EnemyAI.All)) if (e != null) Object.Destroy(e.gameObject);
            // Destroy takes effect only at the end of the frame, so the list is copied before the
            // loop and All is emptied directly so that it is empty at once.
            EnemyAI.All.Clear();

            // A test ground high above the map: a floor, a ledge, a low box and
            // a wall, with physics synced before the player is placed on it.
            Vector3 hut = d.Player.transform.position + Vector3.up * 60f;
            // Positions are relative to hut, which is the floor's top face. The floor spans x
            // -15..15 and z -15..55. The ledge is 1.8 m high with its front face at z 8.5. The box
            // is 1 m high and runs from z 9.775 to 10.225. The wall's inner face is at x 7.15,
            // from z 13 to 39.
            Block("TestFloor", hut + new Vector3(0f, -0.5f, 20f), new Vector3(30f, 1f, 70f));
            Block("Ledge", hut + new Vector3(-6f, 0.9f, 10f), new Vector3(4f, 1.8f, 3f));
            Block("VaultBox", hut + new Vector3(0f, 0.5f, 10f), new Vector3(3f, 1f, 0.45f));
            Block("RunWall", hut + new Vector3(7.4f, 2.5f, 26f), new Vector3(0.5f, 5f, 26f));
            // Syncs the new colliders with physics before the player is teleported onto them in
            // the same frame.
            Physics.SyncTransforms();
            d.Motor.Teleport(hut + new Vector3(0f, 0.05f, 0f), 0f);
            d.PCam.SetYawPitch(0f, 5f);
            yield return Wait(0.6f);

            // Sprint for four seconds, then five slide-cancels, then rest,
            // logging the stamina at each step.
            GInput.Virtual.move = new Vector2(0, 1);
            GInput.Virtual.sprint = true;
            // Starts near the floor's rear corner facing +z (yaw 0), so a four-second sprint has
            // floor ahead.
            d.Motor.Teleport(hut + new Vector3(-12f, 0.05f, -12f), 0f);
            float t0 = Time.time;
            while (Time.time - t0 < 4.0f) yield return null;
            _log.AppendLine($"stamina after 4 s sprint: {d.Motor.Stamina:F2} winded {d.Motor.Winded}");
            yield return Shot("m01_sprint_stamina");
            float before = d.Motor.Stamina;
            // Each cancel is a crouch press, 0.2 s, a second press, then 0.12 s. Stamina is read
            // before the first cancel and after the fifth.
            for (int i = 0; i < 5; i++) // five slide-cancels in a row
            {
                GInput.Virtual.crouchPressed = true;
                yield return Wait(0.2f);
                GInput.Virtual.crouchPressed = true;
                yield return Wait(0.12f);
            }
            _log.AppendLine($"stamina slide-cancel x5: {before:F2} -> {d.Motor.Stamina:F2}");
            GInput.Virtual.move = Vector2.zero;
            GInput.Virtual.sprint = false;
            yield return Wait(1.5f);
            _log.AppendLine($"stamina after resting 1.5 s: {d.Motor.Stamina:F2}");

            // Mantle: facing the ledge at walking pace, then the jump.
            d.Motor.Teleport(hut + new Vector3(-6f, 0.05f, 7.6f), 0f);
            d.PCam.SetYawPitch(0f, 10f);
            yield return Wait(0.4f);
            GInput.Virtual.move = new Vector2(0, 1);
            yield return Wait(0.3f);
            GInput.Virtual.jumpPressed = true;
            yield return null;
            _log.AppendLine($"mantle started {d.Motor.Mantling}");
            yield return ShotsDuring("m02_mantle", 0.55f, 4);
            yield return Wait(0.4f);
            GInput.Virtual.move = Vector2.zero;
            // Logs the feet's height above the floor top next to the ledge height of 1.8 m.
            _log.AppendLine($"after mantle: feet {d.Player.transform.position.y - hut.y:F2} m above the floor (ledge 1.8)");

            // Vault: sprint at the box and jump just before it.
            d.Motor.Teleport(hut + new Vector3(0f, 0.05f, 4f), 0f);
            yield return Wait(0.3f);
            GInput.Virtual.move = new Vector2(0, 1);
            GInput.Virtual.sprint = true;
            while (d.Player.transform.position.z - hut.z < 8.6f) yield return null;
            GInput.Virtual.jumpPressed = true;
            yield return null;
            _log.AppendLine($"vault started {d.Motor.Mantling} vaulting {d.Motor.Vaulting}");
            yield return ShotsDuring("m03_vault", 0.45f, 3);
            yield return Wait(0.3f);
            _log.AppendLine($"after vault: z {d.Player.transform.position.z - hut.z:F2} (box at 10, beyond > 10.3), "
                          + $"height {d.Player.transform.position.y - hut.y:F2}");
            GInput.Virtual.move = Vector2.zero;
            GInput.Virtual.sprint = false;
            yield return Wait(0.6f);

            // Wall-run along the wall on one side and kick off it.
            d.Motor.Teleport(hut + new Vector3(5.8f, 0.05f, 10f), 0f);
            d.PCam.SetYawPitch(0f, 2f);
            yield return Wait(0.4f);
            GInput.Virtual.move = new Vector2(0, 1);
            GInput.Virtual.sprint = true;
            yield return Wait(0.9f);                      // reach run speed first
            GInput.Virtual.move = new Vector2(0.25f, 1);  // pressed against the wall
            GInput.Virtual.jumpPressed = true;            // the first jump is the takeoff, not the kick
            // runStart and runEnd stay at -1 until the first wall run begins and ends, so only the
            // first run is measured. The still is taken 0.35 s into the run. At 0.7 s the kick is
            // pressed, one frame passes, the kick still is taken and the loop ends; it gives up
            // after 2.2 s.
            float runStart = -1, runEnd = -1;
            t0 = Time.time;
            bool shot = false;
            while (Time.time - t0 < 2.2f)
            {
                // A state line on frames whose number is a multiple of 20 while the loop runs.
                if (Time.frameCount % 20 == 0)
                    _log.AppendLine($"  wr t {Time.time - t0:F2} grounded {d.Motor.Grounded} air {d.Motor.AirTime:F2} pos {d.Player.transform.position - hut} vel {d.Motor.Velocity} stamina {d.Motor.Stamina:F2} sprint {d.Motor.Sprinting}");
                if (d.Motor.WallRunning && runStart < 0f) runStart = Time.time;
                if (!d.Motor.WallRunning && runStart >= 0f && runEnd < 0f) runEnd = Time.time;
                if (d.Motor.WallRunning && !shot && Time.time - runStart > 0.35f)
                {
                    shot = true;
                    yield return Shot("m04_wallrun");
                }
                if (d.Motor.WallRunning && Time.time - runStart > 0.7f)
                {
                    GInput.Virtual.jumpPressed = true;    // the kick off the wall
                    yield return null;
                    yield return Shot("m05_walljump");
                    break;
                }
                yield return null;
            }
            // A run that never ended is measured up to now, and no run at all logs 0.
            _log.AppendLine($"wall run: started {runStart >= 0f} lasted {(runStart >= 0f ? (runEnd >= 0f ? runEnd : Time.time) - runStart : 0f):F2} s; after kick: vel {d.Motor.Velocity}");
            GInput.Virtual.move = Vector2.zero;
            GInput.Virtual.sprint = false;
            yield return Wait(1.2f);

            // Orbit view: turn, walk, and return.
            d.Motor.Teleport(hut + new Vector3(0f, 0.05f, 2f), 0f);
            yield return Wait(0.4f);
            GInput.Virtual.orbit = true;
            yield return Wait(0.5f);
            yield return Shot("m06_orbit_front");
            // Thirty frames of a horizontal look input of 12 swing the orbit view to the side.
            for (int i = 0; i < 30; i++) { GInput.Virtual.look = new Vector2(12f, 0f); yield return null; }
            GInput.Virtual.look = Vector2.zero;
            yield return Wait(0.2f);
            yield return Shot("m07_orbit_side");
            GInput.Virtual.move = new Vector2(0, 1);
            yield return Wait(0.5f);
            yield return Shot("m08_orbit_walk");
            GInput.Virtual.move = Vector2.zero;
            GInput.Virtual.orbit = false;
            yield return Wait(0.5f);
            yield return Shot("m09_back_in");

            // Frame timings at three graphics levels, back on the map, with
            // vsync, the frame cap and the governor out of the way.
            d.Motor.Teleport(hut + new Vector3(0f, -60f, 0f) + Vector3.up * 0.1f, 0f);
            yield return Wait(1f);
            // Vsync, the frame cap and the governor's target are all turned off so that nothing
            // limits the measured rate.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            Game.PerformanceGovernor.TargetFps = 0f;
            // Levels 3, 1 and 0 in that order; each is applied, given 1.5 s to settle, then
            // sampled for 4 s of real time.
            foreach (int level in new[] { 3, 1, 0 })
            {
                Game.GraphicsQuality.Apply(level);
                yield return Wait(1.5f);
                // The fps is frames over seconds. The CPU main thread, render thread and GPU
                // figures are averages over the frames that had timings, and the Max calls keep
                // both divisions away from zero.
                float acc = 0f; int frames = 0;
                double cpu = 0, gpu = 0, render = 0;
                int timed = 0;
                var ft = new FrameTiming[1];
                t0 = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - t0 < 4f)
                {
                    acc += Time.unscaledDeltaTime;
                    frames++;
                    FrameTimingManager.CaptureFrameTimings();
                    if (FrameTimingManager.GetLatestTimings(1, ft) > 0)
                    {
                        cpu += ft[0].cpuMainThreadFrameTime;
                        gpu += ft[0].gpuFrameTime;
                        render += ft[0].cpuRenderThreadFrameTime;
                        timed++;
                    }
                    yield return null;
                }
                _log.AppendLine($"graphics {Game.GraphicsQuality.Names[level]}: {frames / Mathf.Max(acc, 1e-4f):F0} fps avg, renderScale {Game.PerformanceGovernor.Scale:F2}, "
                                + $"cpu main {cpu / Mathf.Max(1, timed):F2} ms, render thread {render / Mathf.Max(1, timed):F2} ms, gpu {gpu / Mathf.Max(1, timed):F2} ms");
                yield return Shot("m10_graphics_" + Game.GraphicsQuality.Names[level]);
            }
            // Puts back the player's chosen graphics level before Finish.
            Game.GraphicsQuality.Apply(GameSettings.Graphics);
            Finish();
        }

        // The inspect animation of four weapons, standing and sprinting, with
        // the playing act logged every tenth of a second.
        IEnumerator RunInspect()
        {
            var d = GameDirector.I;
            Weapons.Loadout.Volatile = true;
            GInput.Virtual = new GInput.VirtualInput { active = true };
            d.Player.Invulnerable = true;

            yield return Wait(1.0f);
            d.StartGame(GameDirector.GameMode.Waves);
            yield return Wait(1.2f);

            // The seconds after each inspect press at which the five stills of a run are taken.
            var marks = new[] { 0.1f, 0.4f, 1f, 1.8f, 2.6f };
            foreach (string id in new[] { "mk4", "longbow", "m12", "p9" })
            {
                yield return Equip(Weapons.WeaponCatalog.Get(id));
                for (int run = 0; run < 2; run++)
                {
                    if (run == 1)
                    {
                        GInput.Virtual.move = new Vector2(0, 1);
                        GInput.Virtual.sprint = true;
                        yield return Wait(0.6f);
                    }
                    GInput.Virtual.inspectPressed = true;
                    float t0 = Time.time;
                    int shots = 0;
                    var sb = new StringBuilder(id + " " + (run == 1 ? "sprinting" : "standing") + ":");
                    float lastLog = -1f;
                    // Each run lasts 3.7 s of game time. The act name and clip time are added at
                    // most once per 0.1 s, starting near 0 because lastLog begins at -1. A still
                    // takes the place of the frame's plain yield, so each pass takes at most one
                    // mark.
                    while (Time.time - t0 < 3.7f)
                    {
                        float t = Time.time - t0;
                        var w = d.Holder.Current;
                        if (t - lastLog >= 0.1f)
                        {
                            lastLog = t;
                            sb.Append($" {t:F1}={w.ActName}@{w.ClipTime:F2}");
                        }
                        // Marks are taken in order, each on the first frame at or past its time.
                        // The files are named i_<id>_<run>_<mark>, with run 0 standing and run 1
                        // sprinting.
                        if (shots < marks.Length && t >= marks[shots])
                        {
                            yield return Shot($"i_{id}_{run}_{shots}");
                            shots++;
                        }
                        else yield return null;
                    }
                    GInput.Virtual.move = Vector2.zero;
                    GInput.Virtual.sprint = false;
                    _log.AppendLine(sb.ToString());
                    yield return Wait(0.6f);
                }
            }
            Finish();
        }

        // Runs at each edge of the map to check that the bounds hold, then
        // places the player outside and below the map.
        IEnumerator RunBounds()
        {
            var d = GameDirector.I;
            GInput.Virtual = new GInput.VirtualInput { active = true };
            d.Player.Invulnerable = true;

            yield return Wait(1.0f);
            d.StartGame(GameDirector.GameMode.Waves);
            yield return Wait(1.2f);

            // The map area is a Rect on the ground plane: its x is world x and its y is world z.
            var area = MapBounds.Area;
            _log.AppendLine($"map {d.MapIndex} {d.Map.name}: area x {area.xMin:F1}..{area.xMax:F1} z {area.yMin:F1}..{area.yMax:F1}");
            // Yaws 90, 270, 0 and 180 head toward +x, -x, +z and -z. For each heading the player
            // starts 4 m inside that edge, dropped onto the ground found by a ray cast from 60 m
            // above; if the ray finds nothing, the start stays at height 0.
            foreach (float yaw in new[] { 90f, 270f, 0f, 180f })
            {
                Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                var centre = new Vector3(area.center.x, 0f, area.center.y);
                // Headings along x use half the width, and those along z use half the height.
                float reach = Mathf.Abs(dir.x) > 0.5f ? area.width * 0.5f : area.height * 0.5f;
                Vector3 start = centre + dir * (reach - 4f);
                if (Physics.Raycast(start + Vector3.up * 60f, Vector3.down, out RaycastHit hit, 120f, Layers.WorldMask, QueryTriggerInteraction.Ignore))
                    start = hit.point + Vector3.up * 0.1f;
                d.Motor.Teleport(start, yaw);
                d.PCam.SetYawPitch(yaw, -10f);
                yield return Wait(0.3f);
                GInput.Virtual.move = new Vector2(0, 1);
                GInput.Virtual.sprint = true;
                float t0 = Time.time;
                float best = -999f;
                while (Time.time - t0 < 3.5f)
                {
                    if (Time.frameCount % 20 == 0) GInput.Virtual.jumpPressed = true;
                    // Tracks the furthest distance reached from the centre along the heading,
                    // while sprinting and jumping every 20th frame for 3.5 s. The edge counts as
                    // held when that distance is at most 0.05 m past it. With a width of 80, reach
                    // is 40 and the start is at 36, so a best of 40.3 logs ESCAPED.
                    best = Mathf.Max(best, Vector3.Dot(d.Player.transform.position - centre, dir));
                    yield return null;
                }
                GInput.Virtual.move = Vector2.zero;
                GInput.Virtual.sprint = false;
                _log.AppendLine($"wall {yaw:F0}: furthest {best:F1} m of {reach:F1} - {(best <= reach + 0.05f ? "held" : "ESCAPED")}");
                yield return Shot($"b_wall_{yaw:F0}");
            }

            // Next the player is placed 12 m beyond the +x edge at a height of 2. After 0.3 s the
            // position is logged, along with whether it lies inside the area.
            d.Motor.Teleport(new Vector3(area.xMax + 12f, 2f, area.center.y), 0f);
            yield return Wait(0.3f);
            Vector3 p = d.Player.transform.position;
            _log.AppendLine($"outside: now at ({p.x:F1},{p.y:F1},{p.z:F1}) inside {area.Contains(new Vector2(p.x, p.z))}");
            // Invulnerability is switched off before the drop to a height of -16 at the centre,
            // and 0.4 s later the log reports whether the player died.
            d.Player.Invulnerable = false;
            d.Motor.Teleport(new Vector3(area.center.x, -16f, area.center.y), 0f);
            yield return Wait(0.4f);
            _log.AppendLine($"void: dead {!d.Player.IsAlive}");
            yield return Wait(1f);
            Finish();
        }

        // Kills with the shotgun, the rifle and the sniper rifle against
        // frozen training targets, with gore forced on for the whole pass.
        IEnumerator RunGore()
        {
            var d = GameDirector.I;
            Weapons.Loadout.Volatile = true;
            // Gore is forced on here and set back to null just before Finish; the loadout is put
            // in volatile mode for the weapon changes.
            GameSettings.GoreOverride = true;
            GInput.Virtual = new GInput.VirtualInput { active = true };
            d.Player.Invulnerable = true;

            yield return Wait(1.0f);
            d.StartGame(GameDirector.GameMode.Waves);
            yield return Wait(1.2f);
            Transform pt = d.Player.transform;
            yield return Equip(Weapons.WeaponCatalog.Get("m12"));

            // A shotgun blast at the head from close range, a second one if
            // the first did not kill.
            EnemyAI one = SpawnTarget(2.6f, 0f);
            yield return Wait(1.25f); // spawn fade
            // The target spawns 2.6 m straight ahead and is frozen only after the spawn fade, so
            // it stands still for the aimed shot.
            Hold(one);
            yield return Wait(0.5f);
            if (one != null) Aim(one.Body.head.position + Vector3.up * 0.1f);
            yield return Wait(0.2f);
            yield return FireTap();
            // If the first shell did not kill, the hp left is logged and a second shell is fired
            // after 1 s.
            if (one != null && !one.IsDead)
            {
                _log.AppendLine($"shotgun: first shell left {one.Health:F0} hp, pumping a second");
                yield return Wait(1f);
                yield return FireTap();
            }
            // Three stills across 0.5 s, at 0.125, 0.25 and 0.375 s.
            yield return ShotsDuring("g01_shotgun_head", 0.5f, 3);
            _log.AppendLine("shotgun head: " + HeadState(one) + (one != null ? $" hp {one.Health:F0} dist {Vector3.Distance(one.transform.position, pt.position):F1}" : ""));
            yield return Wait(1.6f);
            yield return Shot("g02_after_pool");
            // After 1.6 s and the pool still, the view drops to the body's centre of mass for the
            // floor still; if the target was removed, the view stays where it was.
            if (one != null) Aim(one.Body.CenterOfMass);
            yield return Wait(0.3f);
            yield return Shot("g03_body_on_floor");

            // Close kill with the rifle.
            yield return Equip(Weapons.WeaponCatalog.Get("mk4"));
            EnemyAI body = SpawnTarget(1.8f, 0.6f);
            yield return Wait(1.25f);
            Hold(body);
            yield return Wait(0.5f);
            if (body != null) Aim(body.AimPoint);
            yield return Wait(0.2f);
            // The trigger is held until the target dies or 1.2 s of game time pass.
            GInput.Virtual.fire = true;
            float fireLimit = Time.time;
            while (Time.time - fireLimit < 1.2f && body != null && !body.IsDead) yield return null;
            GInput.Virtual.fire = false;
            yield return Wait(0.08f);
            yield return Shot("g04_close_kill_lens");
            _log.AppendLine("close body kill: " + HeadState(body));
            yield return Wait(1.5f);
            yield return Shot("g05_lens_running");

            // A head shot with the sniper rifle, aimed down the scope.
            yield return Equip(Weapons.WeaponCatalog.Get("longbow"));
            EnemyAI sniped = SpawnTarget(22f, -1.5f);
            yield return Wait(1.25f);
            Hold(sniped);
            yield return Wait(0.6f);
            GInput.Virtual.aim = true;
            yield return Wait(0.8f);
            // The sights are raised first. After 0.8 s the aim snaps to just above the head of the
            // target, which stands 22 m out and 1.5 m to the left.
            if (sniped != null) Aim(sniped.Body.head.position + Vector3.up * 0.1f);
            yield return Wait(0.5f);
            yield return FireTap();
            yield return Wait(0.1f);
            GInput.Virtual.aim = false;
            yield return Wait(0.35f);
            yield return Shot("g06_sniper_head");
            _log.AppendLine("sniper head: " + HeadState(sniped));

            GameSettings.GoreOverride = null;
            yield return Wait(1f);
            Finish();

            // A training target ahead of the player, at a distance and a
            // sideways offset along the current view.
            EnemyAI SpawnTarget(float dist, float side)
            {
                Vector3 fwd = Quaternion.Euler(0f, d.PCam.Yaw, 0f) * Vector3.forward;
                // Cross(up, fwd) gives the view's right, so a positive side is to the right: with
                // yaw 0, fwd is +z and right is +x. The direction comes from the view's yaw, not
                // from the player's body.
                Vector3 right = Vector3.Cross(Vector3.up, fwd);
                Vector3 at = pt.position + fwd * dist + right * side;
                var tgt = EnemyAI.Spawn(EnemyType.Grunt, at, d.PCam.Yaw + 180f);
                if (tgt != null) tgt.Training = true;
                // Logs the requested distance next to the distance the spawned target actually
                // ended up at, or -1 if none spawned.
                _log.AppendLine($"target wanted {dist:F1} m, got {(tgt != null ? Vector3.Distance(tgt.transform.position, pt.position) : -1f):F1} m");
                return tgt;
            }

            // Freezes a living target where it stands.
            void Hold(EnemyAI e)
            {
                // Dead or missing targets are left alone.
                if (e == null || e.IsDead) return;
                e.Freeze();
            }

            // Holds the trigger for two frames.
            IEnumerator FireTap()
            {
                // Fire is held for exactly two frames, however long they are.
                GInput.Virtual.fire = true;
                yield return null;
                yield return null;
                GInput.Virtual.fire = false;
            }

            // Whether the target is dead and how many of its head renderers
            // are still drawn.
            string HeadState(EnemyAI e)
            {
                // Returns 'gone' when the target, its body or its head has been removed. Otherwise
                // it counts the renderers under the head, inactive ones included, and how many are
                // enabled; '3/4' means one head renderer is off.
                if (e == null || e.Body == null || e.Body.head == null) return "gone";
                int n = 0;
                int total = 0;
                foreach (var r in e.Body.head.GetComponentsInChildren<UnityEngine.Renderer>(true))
                {
                    total++;
                    if (r.enabled) n++;
                }
                return $"dead {e.IsDead} head renderers on {n}/{total}";
            }
        }

        // Frame rate under a preset, with an audit of the drawn UI and
        // optional switches for render scale and UI, over a timed run.
        IEnumerator RunPerf()
        {
            var d = GameDirector.I;
            GInput.Virtual = new GInput.VirtualInput { active = true };
            d.Player.Invulnerable = true;

            // The preset comes from -graphitePerfPreset. int.TryParse sets it to 0 when the value
            // does not parse, so a bad value means preset 0.
            int preset = 0;
            var args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-graphitePerfPreset") int.TryParse(args[i + 1], out preset);

            yield return Wait(1.0f);
            d.StartGame(GameDirector.GameMode.Waves);
            // Applied after the game starts, together with no vsync, no frame cap, no governor
            // target and no fps display; then 4 s to settle before measuring.
            GraphicsQuality.Apply(preset);
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            PerformanceGovernor.TargetFps = 0f;
            GameSettings.SetShowFps(false);
            yield return Wait(4f);

            string profPath = null;
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-graphitePerfProfile") profPath = args[i + 1];
            // The profiler log runs only in debug builds and only when -graphitePerfProfile gives
            // a path. A given path also shortens the timed run to 8 s.
            if (profPath != null && Debug.isDebugBuild)
            {
                UnityEngine.Profiling.Profiler.logFile = profPath;
                UnityEngine.Profiling.Profiler.enableBinaryLog = true;
                UnityEngine.Profiling.Profiler.enabled = true;
            }

            // UI audit: graphics that cover much of the screen, or that are
            // invisible yet still cover some of it.
            float screenArea = (float)Screen.width * Screen.height;
            // Each enabled graphic on an enabled canvas is counted. Its screen share comes from
            // its bottom-left and top-right corners (corners 0 and 2), using no camera for overlay
            // canvases.
            var large = new List<string>();
            int drawn = 0;
            foreach (var g in Object.FindObjectsByType<UnityEngine.UI.Graphic>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (!g.enabled || g.canvas == null || !g.canvas.enabled) continue;
                drawn++;
                var corners = new Vector3[4];
                g.rectTransform.GetWorldCorners(corners);
                Camera uiCam = g.canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : g.canvas.worldCamera;
                Vector2 lo = RectTransformUtility.WorldToScreenPoint(uiCam, corners[0]);
                Vector2 hi = RectTransformUtility.WorldToScreenPoint(uiCam, corners[2]);
                // Example: a 1920x1080 screen has 2,073,600 pixels, so a 400x300 image covers 5.8%
                // of it.
                float share = Mathf.Abs((hi.x - lo.x) * (hi.y - lo.y)) / screenArea;
                float alpha = g.color.a;
                // The alpha is the graphic's own alpha times that of every CanvasGroup from the
                // graphic up to the root.
                for (var t = g.transform; t != null; t = t.parent)
                {
                    var group = t.GetComponent<CanvasGroup>();
                    if (group != null) alpha *= group.alpha;
                }
                // A graphic is listed when it covers more than 4%, or when it is nearly invisible
                // (alpha under 0.01) yet still covers more than 0.5%.
                if (share > 0.04f || (alpha < 0.01f && share > 0.005f))
                    large.Add($"{share * 100f:F0}% a{alpha:F2} {g.GetType().Name} {g.transform.parent?.name}/{g.name} cull {g.canvasRenderer.cullTransparentMesh}");
            }
            _log.AppendLine($"ui graphics drawn: {drawn}");
            foreach (var line in large) _log.AppendLine("  " + line);
            // Counts for each enabled root canvas; the nested count drops one because
            // GetComponentsInChildren also returns the canvas itself.
            foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (c.isRootCanvas && c.enabled)
                    _log.AppendLine($"  root canvas {c.name}: {c.GetComponentsInChildren<UnityEngine.UI.Graphic>(false).Length} graphics, {c.GetComponentsInChildren<Canvas>(false).Length - 1} nested canvases");

            // -graphitePerfOnlyHud leaves only the root canvas named HUD Canvas enabled; two
            // frames follow before the other switches.
            foreach (var arg in args)
                if (arg == "-graphitePerfOnlyHud")
                    foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                        if (c.isRootCanvas && c.name != "HUD Canvas") c.enabled = false;
            yield return null;
            yield return null;

            for (int i = 0; i < args.Length - 1; i++)
            {
                // -graphitePerfScale is parsed with the invariant culture, so '0.75' reads the
                // same in every locale. The governor is disabled before the URP render scale is
                // set, and if the flag is repeated the last value wins.
                if (args[i] == "-graphitePerfScale"
                    && float.TryParse(args[i + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float scale))
                {
                    var urp = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset;
                    var governor = Object.FindAnyObjectByType<PerformanceGovernor>();
                    if (governor != null) governor.enabled = false;
                    if (urp != null) urp.renderScale = scale;
                }
            }
            // -graphitePerfNativeUI adds a handler that clears rendersUIOverlay at the start of
            // every render; it is never removed here.
            foreach (var arg in args)
                if (arg == "-graphitePerfNativeUI")
                    UnityEngine.Rendering.RenderPipelineManager.beginContextRendering +=
                        (ctx, cams) => UnityEngine.Rendering.SupportedRenderingFeatures.active.rendersUIOverlay = false;
            // -graphitePerfNoUI disables every enabled root canvas.
            foreach (var arg in args)
                if (arg == "-graphitePerfNoUI")
                    foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                        if (c.isRootCanvas) c.enabled = false;

            // The timed run: turn to the nearest enemy every second and a half
            // and fire at it for forty frames.
            var times = new List<float>(20000);
            // Every frame's unscaled delta is kept for the statistics after the run, in a list
            // sized ahead for 20000 frames.
            double cpuSum = 0, gpuSum = 0;
            int timed = 0;
            var ft = new FrameTiming[1];
            float t0 = Time.realtimeSinceStartup;
            float nextTurn = 0f;
            int fireFrames = 0;
            // Eight seconds of real time when profiling, twenty otherwise.
            float window = profPath != null ? 8f : 20f;
            while (Time.realtimeSinceStartup - t0 < window)
            {
                float elapsed = Time.realtimeSinceStartup - t0;
                times.Add(Time.unscaledDeltaTime);
                FrameTimingManager.CaptureFrameTimings();
                if (FrameTimingManager.GetLatestTimings(1, ft) > 0)
                {
                    cpuSum += ft[0].cpuMainThreadFrameTime;
                    gpuSum += ft[0].gpuFrameTime;
                    timed++;
                }
                // Every 1.5 s the view snaps to the nearest enemy and fire is held for 40 frames;
                // with no enemy, the view turns 70 degrees instead.
                if (elapsed > nextTurn)
                {
                    nextTurn = elapsed + 1.5f;
                    var target = Nearest();
                    if (target != null)
                    {
                        Aim(target.transform.position + Vector3.up * 1.2f);
                        fireFrames = 40;
                    }
                    else d.PCam.SetYawPitch(d.PCam.Yaw + 70f, 2f);
                }
                // The post-decrement makes fire true for exactly 40 frames after each reset to 40.
                // The counter then keeps falling below zero, which stays false.
                GInput.Virtual.fire = fireFrames-- > 0;
                yield return null;
            }
            GInput.Virtual.fire = false;
            if (profPath != null)
            {
                UnityEngine.Profiling.Profiler.enabled = false;
                UnityEngine.Profiling.Profiler.logFile = "";
            }

            // Frames are grouped in order until a group reaches 0.5 s, and the lowest
            // frames-over-seconds of any group is kept: 30 frames summing 0.51 s give 58.8 fps. A
            // final group under 0.5 s is not counted, and with no full group the value stays at
            // float.MaxValue.
            float worstHalf = float.MaxValue;
            float acc = 0f;
            int count = 0;
            foreach (float dt in times)
            {
                acc += dt;
                count++;
                if (acc >= 0.5f)
                {
                    worstHalf = Mathf.Min(worstHalf, count / acc);
                    acc = 0f;
                    count = 0;
                }
            }
            _log.AppendLine($"lowest half-second average: {worstHalf:F0} fps; cpu main {cpuSum / Mathf.Max(1, timed):F2} ms, gpu {gpuSum / Mathf.Max(1, timed):F2} ms");
            var slow = new List<float>();
            // Frames over 5 ms, that is below 200 fps, are counted, and the first twenty are
            // listed in milliseconds in the order they happened.
            foreach (float dt in times) if (dt > 0.005f) slow.Add(dt * 1000f);
            string slowList = string.Join(", ", slow.ConvertAll(v => v.ToString("F1")).GetRange(0, Mathf.Min(20, slow.Count)));
            _log.AppendLine($"frames slower than 5 ms: {slow.Count} ({slowList} ms)");

            // Sorted ascending, so the longest frames are at the end. avg is the frame count over
            // the total time. The 1% low uses the slowest 1% of frames, at least one: 2000 frames
            // give 20, and if those sum to 0.5 s the result is 40 fps.
            times.Sort();
            float total = 0f;
            foreach (float dt in times) total += dt;
            float avg = times.Count / total;
            int tail = Mathf.Max(1, times.Count / 100);
            float tailSum = 0f;
            for (int i = times.Count - tail; i < times.Count; i++) tailSum += times[i];
            float low = tail / tailSum;
            // worst comes from the longest frame and median from the middle entry, the upper of
            // the two middles for an even count. The sort and these indexes need at least one
            // recorded frame.
            float worst = 1f / times[times.Count - 1];
            float median = 1f / times[times.Count / 2];
            _log.AppendLine($"display {Screen.fullScreenMode}, system {Display.main.systemWidth}x{Display.main.systemHeight}, rendering {Display.main.renderingWidth}x{Display.main.renderingHeight}");
            _log.AppendLine($"perf preset {GraphicsQuality.Names[preset]} at {Screen.width}x{Screen.height} scale {PerformanceGovernor.Scale:F2}: avg {avg:F0} fps, median {median:F0}, 1% low {low:F0}, worst {worst:F0} ({times.Count} frames, enemies {EnemyAI.All.Count})");
            GameSettings.SetShowFps(_prevShowFps);
            Finish();
        }

        /// <summary>
        /// Ends every tour. The average is the counted frames over their seconds, or 0 if none were
        /// counted. The summary line and the 'autotest_done' marker are appended before the whole
        /// log replaces autotest.log in the output directory. Then the fps display is put back,
        /// PlayerPrefs are saved and the application is asked to quit.
        /// </summary>
        void Finish()
        {
            float avg = _fpsFrames > 0 ? _fpsFrames / _fpsAccum : 0f;
            _log.AppendLine($"fps avg {avg:F1} min {_minFps:F1} frames {_fpsFrames} res {Screen.width}x{Screen.height} renderScale {Game.PerformanceGovernor.Scale:F2}");
            _log.AppendLine("autotest_done");
            File.WriteAllText(Path.Combine(OutputDir, "autotest.log"), _log.ToString());
            GameSettings.SetShowFps(_prevShowFps);
            PlayerPrefs.Save();
            Application.Quit();
        }

        /// <summary>
        /// The supersampling factor used for each clip frame capture; StartClip sets it.
        /// </summary>
        int _clipSuperSize = 1;

        // Records numbered JPEG frames at a fixed capture rate until StopClip.
        void StartClip(string name, bool hud, int fps = 30, int superSize = 1)
        {
            // Frames go to clip_<name> under the output directory, numbered from zero.
            // Time.captureFramerate makes game time step 1 / fps per rendered frame, so each saved
            // frame is one step of the clip whatever the real frame time. StopClip sets it back to
            // 0.
            _clipDir = Path.Combine(OutputDir, "clip_" + name);
            Directory.CreateDirectory(_clipDir);
            _clipFrame = 0;
            _clipSuperSize = superSize;
            SetOverlays(hud);
            Time.captureFramerate = fps;
            _recording = true;
            StartCoroutine(Recorder());
        }

        /// <summary>
        /// Runs while _recording is set, capturing once per frame at the end of the frame. Each
        /// texture is encoded as JPEG at quality 92, written as f0000.jpg, f0001.jpg and so on, and
        /// destroyed right after.
        /// </summary>
        IEnumerator Recorder()
        {
            while (_recording)
            {
                yield return new WaitForEndOfFrame();
                // Checked again after the wait, so a StopClip during the frame ends the loop
                // without writing one more file.
                if (!_recording) break;
                var t = ScreenCapture.CaptureScreenshotAsTexture(_clipSuperSize);
                System.IO.File.WriteAllBytes(Path.Combine(_clipDir, $"f{_clipFrame++:0000}.jpg"),
                    t.EncodeToJPG(92));
                Object.Destroy(t);
            }
        }

        /// <summary>
        /// Releases the frame-rate lock so game time follows real time again, shows the overlays
        /// and logs the frame count. Recorder sees _recording cleared at its next check.
        /// </summary>
        void StopClip()
        {
            _recording = false;
            Time.captureFramerate = 0;
            SetOverlays(true);
            _log.AppendLine($"clip {Path.GetFileName(_clipDir)}: {_clipFrame} frames");
        }

        // Root canvases hidden for clean captures; the Screen Gore sheet is
        // listed but always left as it is.
        static readonly string[] OverlayCanvases =
            { "HUD Canvas", "Takedown Prompt Canvas", "Chat Canvas", "Screen Gore" };

        /// <summary>
        /// Searches inactive objects too, and changes only root canvases whose names are in
        /// OverlayCanvases, leaving Screen Gore out.
        /// </summary>
        static void SetOverlays(bool on)
        {
            foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include,
                         FindObjectsSortMode.None))
            {
                if (!c.isRootCanvas) continue;
                if (System.Array.IndexOf(OverlayCanvases, c.name) < 0 || c.name == "Screen Gore")
                    continue;
                c.enabled = on;
            }
        }

        // Game-time wait, scaled by Time.timeScale.
        static IEnumerator GameWait(float s)
        {
            // During a clip, game time steps 1 / fps per frame, so GameWait(1.8) at 240 fps spans
            // about 432 captured frames.
            yield return new WaitForSeconds(s);
        }

        /// <summary>
        /// Returns the first occurrence of the flag whose value parses as an integer. An unparsable
        /// value is skipped and the search goes on; if none parses, the fallback is returned.
        /// </summary>
        static int ArgInt(string name, int fallback)
        {
            var args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == name && int.TryParse(args[i + 1], out int value)) return value;
            return fallback;
        }

        /// <summary>
        /// Places an enemy along the current view yaw, dist ahead of the player and side to the
        /// right (negative for left). With facingMe it is turned to face the player; with false it
        /// takes the view's own yaw, so its back is to the player.
        /// </summary>
        EnemyAI SpawnAhead(float dist, float side, bool facingMe = true, EnemyType type = EnemyType.Grunt)
        {
            var d = GameDirector.I;
            Transform pt = d.Player.transform;
            Vector3 fwd = Quaternion.Euler(0f, d.PCam.Yaw, 0f) * Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            return EnemyAI.Spawn(type, pt.position + fwd * dist + right * side, d.PCam.Yaw + (facingMe ? 180f : 0f));
        }

        /// <summary>
        /// The same copy-then-clear as in RunMovement, so EnemyAI.All is empty at once even though
        /// the objects go at the end of the frame.
        /// </summary>
        void ClearEnemies()
        {
            foreach (var e in new List<EnemyAI>(EnemyAI.All)) if (e != null) Object.Destroy(e.gameObject);
            EnemyAI.All.Clear();
        }

        // Top graphics preset, no frame cap, no fps counter, no random gore,
        // and every weapon in its stock fitting once.
        void PrepShowcase()
        {
            // Sets preset 4 with no vsync or frame cap, the fps counter off, the loadout volatile
            // and gore forced off. The showcase tours call this both before and after StartGame,
            // while the stripping to stock runs only on the first call in the process because
            // _stockBuilds stays set.
            GraphicsQuality.Apply(4);
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            GameSettings.SetShowFps(false);
            Weapons.Loadout.Volatile = true;
            GameSettings.GoreOverride = false;
            if (!_stockBuilds)
            {
                _stockBuilds = true;
                foreach (var w in Weapons.WeaponCatalog.Weapons)
                    foreach (var slot in w.options.Keys)
                        Weapons.Loadout.SetAttachment(w, slot, w.Default(slot));
            }
        }

        // Back to the recorded home spot with the enemies cleared and the
        // virtual input released.
        IEnumerator Home(float yawOffset = 0f, float pitch = 2f)
        {
            // Needs _home and _homeYaw to have been recorded by the tour first. It releases move,
            // fire, aim and sprint but leaves the other flags, places the player and the view with
            // yawOffset added to both, and waits 0.5 s.
            var d = GameDirector.I;
            ClearEnemies();
            GInput.Virtual.move = Vector2.zero;
            GInput.Virtual.fire = false;
            GInput.Virtual.aim = false;
            GInput.Virtual.sprint = false;
            d.Motor.Teleport(_home, _homeYaw + yawOffset);
            d.PCam.SetYawPitch(_homeYaw + yawOffset, pitch);
            yield return Wait(0.5f);
        }

        // Turns the view toward a point at a limited angular speed.
        void AimToward(Vector3 worldPoint, float degPerSec)
        {
            var d = GameDirector.I;
            Vector3 from = d.PCam.cam.transform.position;
            Vector3 dir = worldPoint - from;
            float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            float pitch = -Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg;
            // The step is degrees per second times the scaled delta time, so during a clip it
            // follows the fixed game step: 90 degrees per second at 30 fps turns 3 degrees per
            // frame. MoveTowardsAngle takes the short way round for yaw, while pitch moves
            // straight.
            float step = degPerSec * Time.deltaTime;
            d.PCam.SetYawPitch(Mathf.MoveTowardsAngle(d.PCam.Yaw, yaw, step), Mathf.MoveTowards(d.PCam.Pitch, pitch, step));
        }

        /// <summary>
        /// _recording links StartClip, Recorder and StopClip; _stockBuilds makes PrepShowcase strip
        /// the fittings only once.
        /// </summary>
        bool _recording, _stockBuilds;
        string _clipDir;
        int _clipFrame;
        /// <summary>
        /// The home spot and yaw, recorded by each showcase tour after the game starts and used by
        /// Home.
        /// </summary>
        Vector3 _home;
        float _homeYaw;

        /// <summary>
        /// Like Shot, but with supersampling (2 by default) and a 'still' log line without the
        /// pose; two frames follow the capture.
        /// </summary>
        IEnumerator Capture(string name, int superSize = 2)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(OutputDir, name + ".png"), superSize);
            _log.AppendLine("still " + name);
            yield return null;
            yield return null;
        }

        // A still with time frozen and the overlays shown or hidden; with
        // pair, it is taken once in each art style and the chosen style is
        // restored afterwards.
        IEnumerator Still(string name, bool hud = true, bool pair = false)
        {
            // The time scale is saved and set to zero so the scene holds while the stills are
            // taken; code built on Wait keeps running because it uses unscaled time. The overlays
            // are shown or hidden for the still and are always shown again afterwards.
            float ts = Time.timeScale;
            Time.timeScale = 0f;
            SetOverlays(hud);
            var look = Game.ArtStyle.Current;
            if (pair)
            {
                Game.ArtStyle.Preview(Game.ArtStyle.Look.Pastel);
            }
            yield return null;
            // Without pair the file takes the plain name. With pair it is <name>_pastel, then
            // <name>_graphite, after which the look that was current before is previewed again.
            yield return Capture(name + (pair ? "_pastel" : ""), 2);
            if (pair)
            {
                Game.ArtStyle.Preview(Game.ArtStyle.Look.Graphite);
                // Two frames for the style change to take effect.
                yield return null;
                yield return null;
                yield return Capture(name + "_graphite", 2);
                Game.ArtStyle.Preview(look);
            }
            SetOverlays(true);
            Time.timeScale = ts;
            yield return null;
        }

        // The showcase tour: the menus, then staged scenes recorded as stills
        // and clips from a fixed home spot.
        IEnumerator RunShowcase()
        {
            var d = GameDirector.I;
            // PrepShowcase is called at the start, again after the menu wait, and again after
            // StartGame.
            PrepShowcase();
            GInput.Virtual = new GInput.VirtualInput { active = true };
            d.Player.Invulnerable = true;

            yield return Wait(2.5f);
            PrepShowcase();
            yield return Still("s01_menu", true, true);

            d.Menu.OpenCharacter();
            yield return Wait(1.6f);
            yield return Still("s02_character");
            d.Menu.HandleBack();
            yield return Wait(0.8f);
            d.Menu.OpenArmory();
            yield return Wait(1.4f);
            yield return Still("s03_armory");
            d.Menu.HandleBack();
            yield return Wait(0.8f);

            d.StartGame(GameDirector.GameMode.Waves);
            yield return Wait(1.5f);
            PrepShowcase();
            // The home spot is where the player stands 1.5 s after the game starts; every later
            // scene starts from it through Home.
            _home = d.Player.transform.position;
            _homeYaw = d.PCam.Yaw;
            _log.AppendLine($"home {_home} yaw {_homeYaw:F0}");
            yield return Home(0f, 2f);

            // ------------------------------------------------- 1 firefight.
            // Three grunts ahead, a still on every other shot fired.
            yield return Equip(Weapons.WeaponCatalog.Get("mk4"));
            var ga = SpawnAhead(5.5f, -2.4f);
            var gb = SpawnAhead(7f, -0.6f);
            var gc = SpawnAhead(9f, -4f);
            yield return Wait(2.8f);
            int shots = 0;
            // Counts shots through OnShotFired. A still is taken on each odd count (1, 3, 5 and so
            // on), up to four, and only the first is a style pair. seen keeps one count from
            // triggering twice. The loop stops after four stills or 3 s of game time, which does
            // not advance during a Still.
            System.Action<Weapons.Weapon> onShot = _ => shots++;
            Weapons.Weapon.OnShotFired += onShot;
            int taken = 0, seen = 0;
            float t0 = Time.time;
            GInput.Virtual.fire = true;
            while (taken < 4 && Time.time - t0 < 3f)
            {
                // Targets gb first, then ga, skipping any that are dead or removed; when both are
                // gone, gc is used as it is.
                var target = gb != null && !gb.IsDead ? gb
                           : ga != null && !ga.IsDead ? ga : gc;
                if (target != null) AimToward(target.AimPoint, 90f);
                if (shots != seen)
                {
                    seen = shots;
                    if (shots % 2 == 1)
                    {
                        int n = taken++;
                        yield return Still($"s10_firefight_{n}", true, n == 0);
                    }
                }
                yield return null;
            }
            GInput.Virtual.fire = false;
            Weapons.Weapon.OnShotFired -= onShot;
            yield return Wait(0.6f);

            // ---------------------------------------------- 2 aim down sights.
            yield return Home(0f, 2f);
            var scoped = SpawnAhead(10f, 1.5f);
            SpawnAhead(14f, -3f);
            yield return Wait(2.8f);
            if (scoped != null) Aim(scoped.AimPoint);
            GInput.Virtual.aim = true;
            yield return Wait(0.7f);
            yield return Still("s12_ads", true, true);
            shots = 0;
            seen = 0;
            // The same delegate is added again after the count is reset. It is removed once the
            // first shot has been seen or 1 s has passed.
            Weapons.Weapon.OnShotFired += onShot;
            GInput.Virtual.fire = true;
            t0 = Time.time;
            while (shots < 1 && Time.time - t0 < 1f) yield return null; // wait for the first shot
            yield return Still("s13_ads_fire", false);
            Weapons.Weapon.OnShotFired -= onShot;
            GInput.Virtual.fire = false;
            GInput.Virtual.aim = false;

            // -------------------------------------------- 3 firefight clip.
            // Three grunts, strafing and firing in bursts.
            yield return Home(0f, 2f);
            var ck1 = SpawnAhead(6f, -2.5f);
            var ck2 = SpawnAhead(8.5f, 1.5f);
            var ck3 = SpawnAhead(11f, -1f);
            yield return Wait(2.8f);
            // Seven seconds of game time in a 30 fps clip with the HUD on. Fire is held whenever u
            // modulo 1.5 exceeds 0.35, giving 1.15 s bursts with 0.35 s gaps, while the move
            // weaves sideways with a slight forward push.
            StartClip("firefight", true);
            t0 = Time.time;
            while (Time.time - t0 < 7f)
            {
                float u = Time.time - t0;
                EnemyAI target = null;
                foreach (var e in new[] { ck1, ck2, ck3 })
                    if (e != null && !e.IsDead) { target = e; break; }
                if (target != null) AimToward(target.AimPoint, 110f);
                GInput.Virtual.move = new Vector2(Mathf.Sin(u * 1.1f) * 0.8f, 0.25f);
                GInput.Virtual.fire = target != null && u % 1.5f > 0.35f;
                yield return null;
            }
            GInput.Virtual.move = Vector2.zero;
            GInput.Virtual.fire = false;
            StopClip();
            yield return Home(-25f, 2f);

            // --------------------------------------------- 4 reloads.
            // Rifle stills and a clip, then the revolver and the shotgun.
            var w = d.Holder.Current;
            // The rifle from the firefight is still held. With three rounds left the reload starts
            // from a part-filled magazine and is timed by reloadTime. The stills fall at 32% of it
            // and, because Still stops game time, at 77%.
            w.Ammo = 3;
            GInput.Virtual.reloadPressed = true;
            float rt = w.stats.reloadTime;
            yield return GameWait(rt * 0.32f);
            yield return Still("s20_reload_mag", false);
            yield return GameWait(rt * 0.45f);
            yield return Still("s21_reload_charge", false);

            yield return Wait(1f);

            w.Ammo = 2;
            StartClip("reload", false);
            GInput.Virtual.reloadPressed = true;
            // The clip runs for reloadTime plus 0.6 s of game time, which is that many seconds
            // times 30 frames.
            yield return GameWait(rt + 0.6f);
            StopClip();

            yield return Equip(Weapons.WeaponCatalog.Get("warden"));
            w = d.Holder.Current;
            // The revolver reloads from empty with a still at half its reloadTime; then the m12
            // reloads with two shells left and a still 1.1 s in.
            w.Ammo = 0;
            GInput.Virtual.reloadPressed = true;
            yield return GameWait(w.stats.reloadTime * 0.5f);
            yield return Still("s22_revolver_reload", false);
            yield return Wait(1.5f);

            yield return Equip(Weapons.WeaponCatalog.Get("m12"));
            w = d.Holder.Current;
            w.Ammo = 2;
            GInput.Virtual.reloadPressed = true;
            yield return GameWait(1.1f);
            yield return Still("s23_shotgun_shells", false);
            yield return Wait(2.5f);

            // ----------------------------------------------------- 5 slide.
            yield return Home(0f, 3f);
            yield return Equip(Weapons.WeaponCatalog.Get("stinger"));
            GInput.Virtual.move = new Vector2(0f, 1f);
            GInput.Virtual.sprint = true;
            yield return Wait(0.8f);
            GInput.Virtual.crouchPressed = true;
            yield return Wait(0.18f);
            yield return Still("s40_slide", false, true);
            GInput.Virtual.crouchPressed = true; // cancel the slide
            GInput.Virtual.move = Vector2.zero;
            GInput.Virtual.sprint = false;

            // ----------------------------------------------- 6 movement clip.
            // Sprinting while turning, with a jump every fourth beat and a
            // crouch on the others.
            yield return Home(-40f, 3f);
            GInput.Virtual.move = new Vector2(0f, 1f);
            GInput.Virtual.sprint = true;
            yield return Wait(0.5f);
            StartClip("movement", false);
            t0 = Time.time;
            int phase = 0;
            while (Time.time - t0 < 4.6f)
            {
                // Beats last 0.55 s. Each new beat presses jump when its number modulo 4 is 3 and
                // crouch otherwise. Over 4.6 s that is beats 1 to 8, with crouch on 1, 2, 4, 5, 6
                // and 8 and jump on 3 and 7, while the view turns 22 degrees per second of game
                // time.
                int n = (int)((Time.time - t0) / 0.55f);
                if (n != phase)
                {
                    phase = n;
                    if (phase % 4 == 3) GInput.Virtual.jumpPressed = true;
                    else GInput.Virtual.crouchPressed = true;
                }
                d.PCam.SetYawPitch(d.PCam.Yaw + 22f * Time.deltaTime, 3f);
                yield return null;
            }
            StopClip();
            GInput.Virtual.move = Vector2.zero;
            GInput.Virtual.sprint = false;

            // --------------------------------------------------- 7 orbit.
            yield return Home(180f, 0f);
            GInput.Virtual.orbit = true;
            yield return Wait(0.8f);
            // Eighteen frames of -9 look input swing the orbit view round before the still. The
            // clip then turns the other way at 3.5 per frame and adds a half-speed step forward
            // after 2.4 s.
            for (int i = 0; i < 18; i++)
            {
                GInput.Virtual.look = new Vector2(-9f, 0f);
                yield return null;
            }
            GInput.Virtual.look = Vector2.zero;
            yield return Wait(0.4f);
            yield return Still("s50_orbit", false, true);
            // The same turn with a step into it, as a clip.
            StartClip("orbit", false);
            t0 = Time.time;
            while (Time.time - t0 < 4.5f)
            {
                GInput.Virtual.look = new Vector2(3.5f, 0f);
                GInput.Virtual.move = Time.time - t0 > 2.4f ? new Vector2(0, 0.5f) : Vector2.zero;
                yield return null;
            }
            StopClip();
            GInput.Virtual.look = Vector2.zero;
            GInput.Virtual.move = Vector2.zero;
            GInput.Virtual.orbit = false;
            yield return Wait(0.6f);

            // ------------------------------------------------ 8 takedown.
            // A training target right ahead, facing away, frozen once it has
            // spawned.
            yield return Home(0f, 2f);
            yield return Equip(Weapons.WeaponCatalog.Get("mk4"));
            // The target spawns 1.35 m ahead with its back to the player and is marked as a
            // training target. The wait lasts while it reports 'spawning', up to 6 s.
            var victim = SpawnAhead(1.35f, 0f, false);
            if (victim != null) victim.Training = true;
            float vt = Time.time;
            while (victim != null && victim.Activity == "spawning" && Time.time - vt < 6f) yield return null;
            yield return Wait(0.3f);
            if (victim != null) victim.Freeze();
            yield return Wait(0.5f);
            _log.AppendLine($"takedown available: {GInput.TakedownAvailable} (victim {victim?.Activity}, sees me {victim?.CanSeeLocalPlayer})");
            // The takedown stills and clip happen only when the game offers a takedown. Either
            // way, the log records the offer, the victim's activity and whether it sees the
            // player.
            if (GInput.TakedownAvailable)
            {
                GInput.Virtual.takedownPressed = true;
                StartClip("takedown", false);
                yield return GameWait(0.6f);
                yield return Still("s60_takedown_a", false);
                yield return GameWait(0.7f);
                yield return Still("s61_takedown_b", false);
                yield return GameWait(2.2f);
                StopClip();
            }
            yield return Wait(1.5f);

            // ------------------------------------------------ 9 grenade.
            // Thrown at three frozen grunts.
            yield return Home(0f, 1f);
            // Three grunts 9 to 10.5 m ahead, frozen after 2.8 s. The view looks 4 degrees up for
            // the throw and drops to 3 down 0.6 s later; the explosion is awaited for up to 6 s
            // from the throw.
            var g1 = SpawnAhead(9f, -1.2f);
            var g2 = SpawnAhead(9.5f, 1.2f);
            var g3 = SpawnAhead(10.5f, 0f);
            yield return Wait(2.8f);
            foreach (var e in new[] { g1, g2, g3 }) if (e != null) e.Freeze();
            d.PCam.SetYawPitch(_homeYaw, -4f);
            bool boom = false;
            System.Action<Vector3, float> onBoom = (p, r) => boom = true;
            Weapons.Grenade.Exploded += onBoom;
            GInput.Virtual.grenade = true;
            yield return Wait(0.15f);
            GInput.Virtual.grenade = false;
            float gt = Time.time;
            while (Time.time - gt < 0.6f) yield return null;
            d.PCam.SetYawPitch(_homeYaw, 3f);
            while (!boom && Time.time - gt < 6f) yield return null;
            Weapons.Grenade.Exploded -= onBoom;
            // A moment of game time after the blast, then a style pair with the HUD, and 0.4 s
            // later a second still without it.
            yield return GameWait(0.05f);
            yield return Still("s70_grenade", true, true);
            yield return GameWait(0.4f);
            yield return Still("s71_grenade_smoke", false);
            yield return Wait(1.5f);

            // ------------------------------------------------ 10 gore.
            // Gore forced on; up to three shotgun blasts at a frozen grunt.
            GameSettings.GoreOverride = true;
            yield return Home(0f, 2f);
            yield return Equip(Weapons.WeaponCatalog.Get("m12"));
            var gv = SpawnAhead(2.4f, 0f);
            yield return Wait(2.6f);
            if (gv != null)
            {
                gv.Freeze();
                Aim(gv.Body.head.position + Vector3.up * 0.1f);
            }
            // Up to three two-frame shots, each followed by 1 s if the target still lives; a
            // missing target skips the loop.
            for (int burst = 0; burst < 3 && gv != null && !gv.IsDead; burst++)
            {
                GInput.Virtual.fire = true;
                yield return null;
                yield return null;
                GInput.Virtual.fire = false;
                if (!gv.IsDead) yield return Wait(1f);
            }
            yield return GameWait(0.08f);
            yield return Still("s80_gore");
            yield return GameWait(0.9f);
            yield return Still("s81_gore_after", false);
            // GoreOverride is cleared to null before Finish.
            GameSettings.GoreOverride = null;
            Finish();
        }

        // High-rate clips of revolver shots at wounded, frozen training
        // targets, rate and supersampling from the startup arguments.
        IEnumerator RunGoreShot()
        {
            var d = GameDirector.I;
            PrepShowcase();
            GInput.Virtual = new GInput.VirtualInput { active = true };
            d.Player.Invulnerable = true;
            yield return Wait(2f);
            d.StartGame(GameDirector.GameMode.Waves);
            yield return Wait(1.5f);
            PrepShowcase();
            GameSettings.GoreOverride = true;
            _home = d.Player.transform.position;
            _homeYaw = d.PCam.Yaw;
            // The clip rate comes from -graphiteGoreFps (240 by default) and the supersampling
            // from -graphiteGoreSuper (1 by default).
            int fps = ArgInt("-graphiteGoreFps", 240);
            int super = ArgInt("-graphiteGoreSuper", 1);
            // Each take names a weapon id, the target's distance and side offset, and whip, an
            // extra yaw added to the target's facing.
            var takes = new (string id, float dist, float side, float whip)[]
            {
                ("warden", 2.2f, -0.2f, 70f),
                ("warden", 2.4f, 0.2f, -60f),
                ("warden", 2.6f, 0f, 25f),
            };
            for (int i = 0; i < takes.Length; i++)
            {
                var tk = takes[i];
                // Each take starts from home turned a further 35 degrees; a failed spawn skips the
                // take.
                yield return Home(i * 35f, 0f);
                yield return Equip(Weapons.WeaponCatalog.Get(tk.id));
                var victim = SpawnAhead(tk.dist, tk.side);
                if (victim == null) continue;
                victim.Training = true;
                yield return Wait(2.6f);      // spawn fade
                victim.Freeze();
                var pt = d.Player.transform;
                Vector3 fwd = Quaternion.Euler(0f, d.PCam.Yaw, 0f) * Vector3.forward;
                Vector3 right = Vector3.Cross(Vector3.up, fwd);
                Vector3 spot = pt.position + fwd * tk.dist + right * tk.side;
                // After freezing, the target is moved to the exact spot in front of the view,
                // through its NavMeshAgent when one is enabled and directly otherwise. It is then
                // turned to face the player, plus whip.
                var nav = victim.GetComponent<UnityEngine.AI.NavMeshAgent>();
                if (nav != null && nav.enabled) nav.Warp(spot);
                else victim.transform.position = spot;
                victim.transform.rotation = Quaternion.Euler(0f, d.PCam.Yaw + 180f + tk.whip, 0f);
                yield return null;
                // Wound the target before the shot.
                victim.TakeDamage(victim.maxHealth * 0.6f, victim.AimPoint, Vector3.zero, null, 0f);
                Vector3 headAt = victim.Body.head.position + Vector3.up * 0.04f;
                Aim(headAt);
                float yaw = d.PCam.Yaw, pitch = d.PCam.Pitch;
                // The view starts 7 degrees of yaw and 3.5 degrees of pitch off the head and eases
                // back onto it during the clip.
                d.PCam.SetYawPitch(yaw + 7f, pitch + 3.5f); // start a little off target
                yield return Wait(0.6f);
                UI.ScreenGore.Clear();
                // Screen gore is cleared before recording starts.
                StartClip($"gore{i}_{tk.id}", false, fps, super);
                float t0 = Time.time;
                while (Time.time - t0 < 0.42f)
                {
                    // Over 0.42 s of game time the offset eases out with smoothstep between 0.05 s
                    // and 0.36 s, and then the aim is set exactly. At 240 fps this lead-in is
                    // about 101 frames.
                    float u = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.05f, 0.36f, Time.time - t0));
                    d.PCam.SetYawPitch(yaw + 7f * (1f - u), pitch + 3.5f * (1f - u));
                    yield return null;
                }
                d.PCam.SetYawPitch(yaw, pitch);
                // The frame index at the trigger press is logged with the total so the shot can be
                // found in the clip.
                int shotFrame = _clipFrame;
                GInput.Virtual.fire = true;
                // Fire is held for 0.03 s of game time, about seven frames at 240 fps, and then
                // 1.8 s more are recorded.
                yield return GameWait(0.03f);
                GInput.Virtual.fire = false;
                yield return GameWait(1.8f);
                StopClip();
                _log.AppendLine($"take {i} {tk.id}: dead {victim.IsDead}, victim {Vector3.Distance(victim.transform.position, pt.position):F1} m, "
                              + $"shot at frame {shotFrame} of {_clipFrame} ({fps} fps)");
                yield return Wait(0.5f);
            }
            GameSettings.GoreOverride = null;
            Finish();
        }

        /// <summary>
        /// Runs the takedown scene on its own. It makes up to three attempts from home turned 0, 40
        /// and 80 degrees, each with a training target 1.4 m ahead, frozen and turned to the view's
        /// yaw so its back faces the player. The first attempt where a takedown is offered records
        /// the clip and two stills and ends the loop.
        /// </summary>
        IEnumerator RunShowcaseTakedown()
        {
            var d = GameDirector.I;
            PrepShowcase();
            GInput.Virtual = new GInput.VirtualInput { active = true };
            d.Player.Invulnerable = true;
            yield return Wait(2f);
            d.StartGame(GameDirector.GameMode.Waves);
            yield return Wait(1.5f);
            PrepShowcase();
            _home = d.Player.transform.position;
            _homeYaw = d.PCam.Yaw;
            // Up to three attempts, each from a further turned spot, until a
            // takedown is offered.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                yield return Home(attempt * 40f, 2f);
                yield return Equip(Weapons.WeaponCatalog.Get("mk4"));
                var victim = SpawnAhead(1.4f, 0f, false);
                if (victim == null) continue;
                victim.Training = true;
                float vt = Time.time;
                while (victim.Activity == "spawning" && Time.time - vt < 6f) yield return null;
                victim.Freeze();
                victim.transform.rotation = Quaternion.Euler(0f, d.PCam.Yaw, 0f);
                yield return Wait(0.6f);
                _log.AppendLine($"takedown attempt {attempt}: available {GInput.TakedownAvailable} (victim {victim.Activity})");
                if (GInput.TakedownAvailable)
                {
                    GInput.Virtual.takedownPressed = true;
                    StartClip("takedown", false);
                    yield return GameWait(0.7f);
                    yield return Still("s60_takedown_a", false, true);
                    yield return GameWait(0.8f);
                    yield return Still("s61_takedown_b", false);
                    yield return GameWait(2.4f);
                    StopClip();
                    break;
                }
            }
            Finish();
        }

        /// <summary>
        /// Free-for-all showcase: two 8 s clips with the HUD on and the vektor in hand, hunting the
        /// nearest living enemy within 60 m.
        /// </summary>
        IEnumerator RunShowcaseFfa()
        {
            var d = GameDirector.I;
            PrepShowcase();
            GInput.Virtual = new GInput.VirtualInput { active = true };
            d.Player.Invulnerable = true;
            yield return Wait(2f);
            d.StartGame(GameDirector.GameMode.FreeForAll);
            yield return Wait(5f);
            PrepShowcase();
            yield return Equip(Weapons.WeaponCatalog.Get("vektor"));
            for (int take = 0; take < 2; take++)
            {
                StartClip("ffa" + take, true);
                float t0 = Time.time;
                float burst = 0f;
                while (Time.time - t0 < 8f)
                {
                    EnemyAI target = null;
                    // best starts at 60, so enemies farther away are ignored; it ends as the
                    // chosen target's distance.
                    float best = 60f;
                    Vector3 pos = d.Player.transform.position;
                    foreach (var e in EnemyAI.All)
                    {
                        if (e == null || e.IsDead) continue;
                        float dd = Vector3.Distance(e.transform.position, pos);
                        if (dd < best) { best = dd; target = e; }
                    }
                    if (target != null)
                    {
                        AimToward(target.AimPoint, 140f);
                        // Fire only when within 7 degrees of the target.
                        float err = Vector3.Angle(d.PCam.cam.transform.forward,
                            target.AimPoint - d.PCam.cam.transform.position);
                        // Close in from afar, strafe once near.
                        GInput.Virtual.move = best > 14f ? new Vector2(0, 1)
                                            : new Vector2(Mathf.Sin((Time.time - t0) * 1.4f), 0.15f);
                        // The player moves forward from beyond 14 m and sprints beyond 22 m;
                        // inside 14 m it weaves sideways with a slight forward push.
                        GInput.Virtual.sprint = best > 22f;
                        burst -= Time.deltaTime;
                        // burst counts down in game time, and when it falls below -0.35 it jumps
                        // to 0.45, so fire is allowed for 0.45 s of every 0.8 s. Fire also needs
                        // the aim within 7 degrees and the target nearer than 40 m. The counter
                        // stops while no target is found.
                        if (burst < -0.35f) burst = 0.45f;
                        GInput.Virtual.fire = err < 7f && best < 40f && burst > 0f;
                    }
                    else
                    {
                        GInput.Virtual.fire = false;
                        GInput.Virtual.move = new Vector2(0, 1);
                    }
                    yield return null;
                }
                StopClip();
                GInput.Virtual.fire = false;
                GInput.Virtual.move = Vector2.zero;
                GInput.Virtual.sprint = false;
                yield return Wait(1f);
            }
            Finish();
        }

        // Two fight clips against charging enemies, then a grenade clip.
        IEnumerator RunShowcaseFight()
        {
            var d = GameDirector.I;
            PrepShowcase();
            GInput.Virtual = new GInput.VirtualInput { active = true };
            d.Player.Invulnerable = true;
            yield return Wait(2f);
            d.StartGame(GameDirector.GameMode.Waves);
            yield return Wait(1.5f);
            PrepShowcase();
            _home = d.Player.transform.position;
            _homeYaw = d.PCam.Yaw;
            // Two takes from home; the second is turned -30 degrees and uses the vektor instead of
            // the mk4. Each spawns two rushers and a grunt 13 to 17 m ahead, and the clip starts
            // before their 1.9 s approach.
            for (int take = 0; take < 2; take++)
            {
                yield return Home(take * -30f, 3f);
                yield return Equip(Weapons.WeaponCatalog.Get(take == 0 ? "mk4" : "vektor"));
                var rushers = new[] { SpawnAhead(13f, -2.5f, true, EnemyType.Rusher),
                                      SpawnAhead(15f, 2f, true, EnemyType.Rusher),
                                      SpawnAhead(17f, -0.5f, true, EnemyType.Grunt) };
                StartClip("fight" + take, false);
                yield return GameWait(1.9f);
                float t0 = Time.time;
                float burst = 0f;
                while (Time.time - t0 < 6f)
                {
                    EnemyAI target = null;
                    foreach (var e in rushers)
                        if (e != null && !e.IsDead) { target = e; break; }
                    // With every enemy gone the trigger is released, and the take ends once 4 s
                    // have passed.
                    if (target == null)
                    {
                        GInput.Virtual.fire = false;
                        if (Time.time - t0 > 4f) break;
                        yield return null;
                        continue;
                    }
                    AimToward(target.AimPoint, 120f);
                    float err = Vector3.Angle(d.PCam.cam.transform.forward,
                        target.AimPoint - d.PCam.cam.transform.position);
                    burst -= Time.deltaTime;
                    // Bursts of 0.4 s with 0.3 s gaps, fired only within 4 degrees of the aim
                    // point, while backing off at -0.45 with a weave.
                    if (burst < -0.3f) burst = 0.4f;
                    GInput.Virtual.fire = err < 4f && burst > 0f;
                    // Backing off with a sideways weave.
                    GInput.Virtual.move = new Vector2(Mathf.Sin((Time.time - t0) * 1.2f) * 0.6f, -0.45f);
                    yield return null;
                }
                GInput.Virtual.fire = false;
                GInput.Virtual.move = Vector2.zero;
                yield return GameWait(1.2f);
                StopClip();
                yield return Wait(0.8f);
            }
            // A grenade at three frozen grunts, the view rising as it flies.
            yield return Home(0f, 1f);
            yield return Equip(Weapons.WeaponCatalog.Get("mk4"));
            var gg = new[] { SpawnAhead(9f, -1.2f), SpawnAhead(9.5f, 1.2f), SpawnAhead(10.5f, 0f) };
            yield return Wait(2.8f);
            foreach (var e in gg) if (e != null) e.Freeze();
            d.PCam.SetYawPitch(_homeYaw, -4f);
            // The grenade clip: the throw is a 0.15 s press 0.3 s in. After another 0.5 s the
            // pitch moves from 4 up to 3 down over 0.5 s, then 3.4 s more are recorded.
            StartClip("grenade", false);
            yield return GameWait(0.3f);
            GInput.Virtual.grenade = true;
            yield return GameWait(0.15f);
            GInput.Virtual.grenade = false;
            yield return GameWait(0.5f);
            float gt = Time.time;
            while (Time.time - gt < 0.5f)
            {
                d.PCam.SetYawPitch(_homeYaw, Mathf.Lerp(-4f, 3f, (Time.time - gt) / 0.5f));
                yield return null;
            }
            yield return GameWait(3.4f);
            StopClip();
            Finish();
        }

        // The main menu, the main menu with its link buttons hovered, and the
        // about page, at the graphics preset given by -graphitePreset.
        IEnumerator RunAboutShot()
        {
            var d = GameDirector.I;
            PrepShowcase();
            // Replaces the preset 4 set by PrepShowcase when -graphitePreset gives another value.
            GraphicsQuality.Apply(ArgInt("-graphitePreset", 4));
            yield return Wait(2.5f);
            yield return Still("a01_main");

            // Only active buttons named 'Link ...' are hovered; the clear afterwards includes
            // inactive buttons.
            foreach (var b in d.Menu.GetComponentsInChildren<UI.SketchButton>())
                if (b.name.StartsWith("Link ")) b.ForceHover = true;
            yield return Wait(0.6f);
            yield return Still("a01b_main_link");
            foreach (var b in d.Menu.GetComponentsInChildren<UI.SketchButton>(true))
                b.ForceHover = false;

            d.Menu.OpenAbout();
            yield return Wait(1.4f);
            yield return Still("a02_about");
            Finish();
        }

        // Map overview in a free-for-all match: a ground still, three high
        // vantages, then a flyover clip, with the weapon and body hidden and
        // the camera in cinematic mode.
        IEnumerator RunVista()
        {
            var d = GameDirector.I;
            PrepShowcase();
            GInput.Virtual = new GInput.VirtualInput { active = true };
            d.Player.Invulnerable = true;
            yield return Wait(2f);
            d.StartGame(GameDirector.GameMode.FreeForAll);
            yield return Wait(6f);
            PrepShowcase();
            string map = "map" + d.MapIndex;
            yield return Still(map + "_ground", false, true);

            // The weapon and the player's body are hidden and the camera is handed to cinematic
            // mode. The field of view is saved, and all of these are restored after the flyover.
            d.Holder.Hidden = true;
            var body = d.Player.GetComponent<PlayerBody>();
            if (body != null) body.HiddenByView = true;
            d.PCam.BeginCinematic();
            var cam = d.PCam.cam;
            float fov = cam.fieldOfView;
            cam.fieldOfView = 58f;

            var area = MapBounds.Area;
            var centre = new Vector3(area.center.x, 0f, area.center.y);
            // ext is half the shorter side of the map area and sets the vantage height.
            float ext = Mathf.Min(area.width, area.height) * 0.5f;

            // Three high vantages, each looking across the centre.
            var vantages = new[] { new Vector2(-0.55f, -0.62f), new Vector2(0.62f, -0.5f), new Vector2(0.5f, 0.6f) };
            int k = 0;
            foreach (var v in vantages)
            {
                // Each vantage gives a position as a fraction of the half-extents from the centre,
                // at height ext * 0.42 + 6, looking at a point 1.5 m up and a few metres past the
                // centre. Example: a 100 by 80 area has ext 40, so the first vantage sits at
                // (-27.5, 22.8, -24.8) from the centre and looks at (3.3, 1.5, 3.72).
                var pos = centre + new Vector3(v.x * area.width * 0.5f, ext * 0.42f + 6f, v.y * area.height * 0.5f);
                var look = centre + new Vector3(-v.x * 6f, 1.5f, -v.y * 6f) - pos;
                cam.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(look));
                yield return Wait(0.6f);
                // The pose is set again just before the still, so any camera movement during the
                // wait is undone.
                cam.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(look));
                yield return Still(map + "_high" + k++, false, true);
            }

            // A seven-second flyover along one side, rising and settling.
            var from = centre + new Vector3(-0.62f * area.width * 0.5f, ext * 0.36f + 5f, -0.50f * area.height * 0.5f);
            // from and to both lie on the map's -z side, at fractions of the half-extents, with
            // heights taken from ext.
            var to = centre + new Vector3(0.55f * area.width * 0.5f, ext * 0.30f + 4.0f, -0.62f * area.height * 0.5f);
            StartClip("flyover", false);
            float t0 = Time.time;
            while (Time.time - t0 < 7f)
            {
                float u = Mathf.SmoothStep(0f, 1f, (Time.time - t0) / 7f);
                // The smoothstepped progress moves the camera from start to end with up to 3 m of
                // extra rise at the halfway point. Meanwhile the look point slides from 4 m toward
                // -x of the centre to 4 m toward +x.
                var pos = Vector3.Lerp(from, to, u) + Vector3.up * Mathf.Sin(u * Mathf.PI) * 3f;
                var look = centre + Vector3.up * 2f + new Vector3(Mathf.Lerp(-4f, 4f, u), 0f, 0f);
                cam.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(look - pos));
                yield return null;
            }
            StopClip();

            // The field of view, the camera mode and the visibility of the weapon and body are
            // restored before Finish.
            cam.fieldOfView = fov;
            d.PCam.EndCinematic();
            d.Holder.Hidden = false;
            if (body != null) body.HiddenByView = false;
            Finish();
        }
    }
}
