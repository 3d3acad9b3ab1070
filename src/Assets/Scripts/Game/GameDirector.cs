using System;
using System.Collections;
using System.Collections.Generic;
using Graphite.AI;
using Graphite.FX;
using Graphite.Testing;
using Graphite.UI;
using Graphite.Weapons;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Graphite.Game
{
    /// <summary>
    /// Runs Awake before default-order scripts, so I, MapIndex and the built map exist before
    /// others read them.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class GameDirector : MonoBehaviour
    {
        public enum GameMode { Waves, FreeForAll, TeamDeathmatch, ShootingRange }

        public enum Phase { Menu, Intermission, Combat, GameOver, MatchOver }

        // how a match gets set up — remembered across the scene reload that switching maps causes,
        // and read once from a command line so the harness can boot straight into a map
        static GameMode? _pendingMode;
        /// <summary>
        /// Static, so it survives the scene reload that a map change triggers; Awake reads it back.
        /// </summary>
        static int _sceneMap;
        /// <summary>
        /// Consumed once by EnterMenu, then cleared.
        /// </summary>
        static GameMode? _openMapsFor;

        /// <summary>Regression-test toggle: when true the wave driver neither spawns enemies nor
        /// moves on to the next wave, so a sweep can read a wave screen at leisure.</summary>
        internal static bool TestHoldWaves;

        float _nextSpawn;
        float _phaseEnd;
        readonly Queue<EnemyType> _queue = new();
        readonly List<Transform> _spawns = new();
        bool _waveCleared;

        float _menuYaw;
        float _gameOverAt;

        static bool _displayApplied;
        static bool _mapArgRead;

        /// <summary>
        /// Set in Awake; OnDestroy clears it only if it still points at this instance.
        /// </summary>
        public static GameDirector I { get; private set; }
        public bool IsMatch => Mode == GameMode.FreeForAll || Mode == GameMode.TeamDeathmatch;

        public static string ModeName(GameMode m) => m switch {
            GameMode.TeamDeathmatch => "team deathmatch",
            GameMode.FreeForAll => "free-for-all",
            GameMode.Waves => "waves",
            _ => "shooting range",
        };

        /// <summary>Which room this play arena uses — one of MapLibrary.Maps. Chosen when a match
        /// starts and, since switching maps reloads the scene, remembered across the reload.</summary>
        public int MapIndex { get; private set; }
        public MapInfo Map => MapLibrary.Get(MapIndex);

        /// <summary>World-space footprint of the active map's floor.</summary>
        public static Rect MapBounds => I != null ? I.Map.bounds : MapLibrary.Maps[0].bounds;
        public Phase CurrentPhase { get; private set; } = Phase.Menu;
        public GameMode Mode { get; private set; } = GameMode.Waves;
        public int Wave { get; private set; }
        public int Score { get; private set; }
        public int Kills { get; private set; }
        /// <summary>
        /// Counts enemies still queued plus those alive.
        /// </summary>
        public int EnemiesLeft => _queue.Count + EnemyAI.All.Count;
        public bool Paused { get; private set; }

        /// <summary>Regression-test hook: drop whatever is still uncommitted this wave.</summary>
        internal void TestClearQueue() => _queue.Clear();

        public PlayerHealth Player { get; private set; }
        public PlayerMotor Motor { get; private set; }
        public PlayerCamera PCam { get; private set; }
        public WeaponHolder Holder { get; private set; }
        public HUD Hud { get; private set; }
        public MenuUI Menu { get; private set; }
        public FreeForAllMatch Match { get; private set; }

        // ── display ──
        // Builds apply the saved display settings once per process. Editor runs keep whatever
        // Unity already chose; the harness can ask for windowed mode or pin a display on the command line.

        static void ApplyDisplay()
        {
            // Statics outlive scene reloads, so this runs once per process.
            if (_displayApplied || Application.isEditor) return;
            _displayApplied = true;
            // -graphiteWindowed leaves the window as it is, and -graphiteDisplay pins a build to a display
            var a = Environment.GetCommandLineArgs();
            for (var i = 0; i < a.Length; i++)
            {
                if (a[i] == "-graphiteWindowed") return;
                // Needs two integer arguments after the flag; with fewer, or non-numbers, the
                // saved settings apply.
                if (a[i] == "-graphiteDisplay" && i + 2 < a.Length
                    && int.TryParse(a[i + 1], out var xx) && int.TryParse(a[i + 2], out var yy))
                {
                    GameSettings.ApplyDisplay(xx, yy);
                    return;
                }
            }
            GameSettings.ApplyDisplay();
        }

        /// <summary>Re-apply the saved display mode, except in the editor or a windowed screen.</summary>
        public static void RefreshFullscreen()
        {
            if (Application.isEditor || Screen.fullScreenMode == FullScreenMode.Windowed) return;
            GameSettings.ApplyDisplay();
        }

        /// <summary>Switch between the last remembered fullscreen mode and windowed.</summary>
        public static void SetFullscreenEnabled(bool on)
        {
            if (Application.isEditor) return;
            // Turning fullscreen on restores the mode saved under graphite.lastfullmode, or 0 when
            // nothing is saved.
            GameSettings.DisplayMode = on ? PlayerPrefs.GetInt("graphite.lastfullmode", 0) : 2;
        }

        public static void ToggleFullscreen() => SetFullscreenEnabled(Screen.fullScreenMode == FullScreenMode.Windowed);

        void Awake()
        {
            I = this;
            ApplyDisplay();

            // Harness bootstrap: a command-line map index, read once per process.
            if (!_mapArgRead)
            {
                _mapArgRead = true;
                var ca = Environment.GetCommandLineArgs();
                // Stops one short of the end so ai+1 stays in range; the last valid -graphiteMap
                // wins.
                for (var ai = 0; ai < ca.Length - 1; ai++)
                    if (ca[ai] == "-graphiteMap" && int.TryParse(ca[ai + 1], out var am)) _sceneMap = am;
            }

            // Statics and global time/audio state can be left over from the previous scene, e.g.
            // timeScale 0 after a pause.
            EnemyAI.All.Clear();
            EnemyAI.FreeForAll = false;
            Time.timeScale = 1f;
            AudioListener.pause = false;
            GameSettings.Apply();
            Layers.ConfigureCollisionMatrix();

            // any map but the scene's own room gets built live
            MapIndex = Mathf.Clamp(_sceneMap, 0, MapLibrary.RangeIndex);
            List<Vector3> spawnPoints = null;
            if (MapIndex != 0)
            {
                // Only a built map hides the scene's own room and pads; map 0 keeps them.
                foreach (var name in new[] { "Level", "Background (no collision)", "SpawnPoints", "AutotestVantage" })
                {
                    var scenery = GameObject.Find(name);
                    if (scenery != null) scenery.SetActive(false);
                }
                spawnPoints = MapLibrary.Build(MapIndex);
            }
            // the lighting follows the room
            MapLibrary.ApplyLighting(MapIndex);
            // the painted look
            ArtStyle.Load();
            // ambient life and stage props for the whole stage
            MapAmbience.Create(transform, MapIndex);
            MapLife.Create(transform, MapIndex);

            var nav = FindAnyObjectByType<NavMeshSurface>();
            // Baked after the map has been built, so the nav mesh covers the new room.
            if (nav != null) nav.BuildNavMesh();

            // the invisible wall that keeps play inside the room we built
            Graphite.Game.MapBounds.Create(transform, MapIndex);

            Player = FindAnyObjectByType<PlayerHealth>();
            if (Player != null)
            {
                Motor = Player.GetComponent<PlayerMotor>();
                PCam = Player.GetComponent<PlayerCamera>();
                Holder = Player.GetComponentInChildren<WeaponHolder>(true);
                if (Player.GetComponent<PlayerBody>() == null) Player.gameObject.AddComponent<PlayerBody>();
            }

            // spawn pads for the built map — the scene's own room falls back to its authored pads
            if (spawnPoints != null)
            {
                var padHolder = new GameObject("MapSpawns").transform;
                foreach (var p in spawnPoints)
                {
                    var t = new GameObject("Spawn").transform;
                    t.SetParent(padHolder, false);
                    t.position = p;
                    var towardMid = new Vector3(Map.bounds.center.x, 0, Map.bounds.center.y) - p;
                    towardMid.y = 0;
                    // Pads face the map centre; a pad within 0.1 units of it keeps its rotation,
                    // where LookRotation would have no direction.
                    if (towardMid.sqrMagnitude > 0.01f) t.rotation = Quaternion.LookRotation(towardMid);
                    _spawns.Add(t);
                }
            }
            else
            {
                var pads = GameObject.Find("SpawnPoints");
                if (pads != null) foreach (Transform t in pads.transform) _spawns.Add(t);
            }

            // start the player on the map's own mark, not wherever the scene left them
            if (Player != null && MapIndex != 0)
                Player.transform.SetPositionAndRotation(Map.playerStart, Quaternion.Euler(0f, Map.playerYaw, 0f));

            // the weapon stays down in the menu and rises when play begins; when a match was asked
            // for before the scene reloaded, it stays up for the queued start
            if (Holder != null && !_pendingMode.HasValue) Holder.gameObject.SetActive(false);

            // HUD + menus are built in code; both live on the director object so game-phase
            // code can flip them without chasing references around.
            Hud = GetComponent<HUD>();
            if (Hud == null) Hud = gameObject.AddComponent<HUD>();
            Menu = GetComponent<MenuUI>();
            if (Menu == null) Menu = gameObject.AddComponent<MenuUI>();
            _ = GameAudio.I;

            // keeps the GPU in check outside the editor
            if (!Application.isEditor && GetComponent<PerformanceGovernor>() == null)
                gameObject.AddComponent<PerformanceGovernor>();

            if (AutoPilot.Requested && GetComponent<AutoPilot>() == null)
                gameObject.AddComponent<AutoPilot>();
            MenuPilot.Ensure();
        }

        void Start()
        {
            // EnemyAI.Died is static and is unsubscribed in OnDestroy; otherwise a director from
            // an earlier scene would keep getting callbacks.
            if (Player != null) Player.Died += OnPlayerDied;
            EnemyAI.Died += OnEnemyDied;
            EnemyAI.Prewarm();
            SketchFX.Prewarm();
            GraphicsQuality.ApplyScene();

            // A match asked for before the scene reloaded
            if (_pendingMode.HasValue)
            {
                var m = _pendingMode.Value;
                _pendingMode = null;
                CurrentPhase = Phase.Menu; // so StartGame's guard passes on this path too
                StartGame(m);
            }
            else EnterMenu();
        }

        void OnDestroy()
        {
            EnemyAI.Died -= OnEnemyDied;
            if (I == this) I = null;
        }

        // ── flow ──

        void EnterMenu()
        {
            CurrentPhase = Phase.Menu;
            SetPlayerControl(false);
            if (PCam != null) _menuYaw = PCam.transform.eulerAngles.y;
            SetCursor(false);
            Hud.SetGameplayVisible(false, 1f);
            if (_openMapsFor.HasValue)
            {
                Menu.ShowMaps(_openMapsFor.Value);
                _openMapsFor = null;
            }
            else Menu.ShowMain();
        }

        /// <summary>Single entry point for starting a match. When the chosen room isn't the one
        /// currently built live, remember the mode and reload the scene.</summary>
        public void StartMatch(GameMode mode, int map)
        {
            // Out-of-range maps are clamped. The map already built starts at once without a
            // reload.
            map = Mathf.Clamp(map, 0, MapLibrary.RangeIndex);
            if (map == MapIndex) { StartGame(mode); return; }
            _pendingMode = mode;
            _sceneMap = map;
            Menu.ShowLoading("drawing " + MapLibrary.Get(map).name.ToLowerInvariant());
            StartCoroutine(ReloadSoon());
        }

        // a moment on screen before the reload runs, guarded against a double press
        IEnumerator ReloadSoon()
        {
            // The reload replaces this director, so _reloading only has to hold for the current
            // scene.
            if (_reloading) yield break;
            _reloading = true;
            // Unscaled time keeps counting while timeScale is 0.
            float until = Time.unscaledTime + 0.4f;
            while (Time.unscaledTime < until) yield return null;
            yield return null;
            Reload();
        }

        public void StartGame(GameMode mode)
        {
            // Only starts from the menu; a second call while playing is ignored.
            if (CurrentPhase != Phase.Menu) return;
            Mode = mode;
            if (Holder != null)
            {
                Holder.gameObject.SetActive(true);
                Holder.Build();
                Holder.AmmoRegen = mode == GameMode.FreeForAll || mode == GameMode.TeamDeathmatch;
            }

            MatchStats.Begin(this);
            Takedown.Ensure(gameObject);
            if (Records.TakeHint("pause", 3)) Hud.Hint("esc  ·  pause, settings and the controls", 7f);
            Menu.HideAll();
            Hud.SetGameplayVisible(true, 1f);
            SetPlayerControl(true);
            // the click that chose the mode must not also fire the first shot
            GInput.BlockFireUntilReleased();
            SetCursor(true);
            Wave = 0;
            Score = 0;
            Kills = 0;
            GameAudio.Play2D("page", 0.7f, 0.04f, 1f);

            if (mode == GameMode.FreeForAll || mode == GameMode.TeamDeathmatch)
            {
                var team = mode == GameMode.TeamDeathmatch;
                Match = gameObject.AddComponent<FreeForAllMatch>();
                Match.Begin(this, _spawns, team);
                CurrentPhase = Phase.Combat;
                Hud.Announce(team ? "Team deathmatch" : "Free-for-all",
                    Map.name.ToLowerInvariant() + (team ? "  ·  you're with the pencils  ·  first team to " + 30
                                                        : "  ·  first to " + 15 + "  ·  kills refill your ammo"));
            }
            else if (mode == GameMode.ShootingRange)
            {
                CurrentPhase = Phase.Combat; // the range never ends on its own — escape backs out
                ShootingRange.Begin(this);
            }
            else NextWave();
        }

        void SetPlayerControl(bool on)
        {
            GInput.Enabled = on;
            if (Motor != null) Motor.Frozen = !on;
            if (PCam != null) PCam.LookEnabled = on;
            if (Holder != null) Holder.InputEnabled = on;
        }

        // ── waves ──

        void NextWave()
        {
            Wave++;
            _queue.Clear();
            // Wave n has 2+n grunts plus n-1 rushers from wave 2 on, e.g. wave 3: 5 + 2 = 7
            // enemies.
            int total = 2 + Wave;
            int dashers = Wave >= 2 ? Wave - 1 : 0;

            // build the composition, then shuffle dashers into the later part of the wave
            var order = new List<EnemyType>();
            for (int i = 0; i < total; i++) order.Add(EnemyType.Grunt);
            // Rushers are inserted no earlier than index 2, so the first two spawns are always
            // grunts.
            for (int i = 0; i < dashers; i++) order.Insert(UnityEngine.Random.Range(Mathf.Min(2, order.Count), order.Count + 1), EnemyType.Rusher);
            foreach (var t in order) _queue.Enqueue(t);

            CurrentPhase = Phase.Intermission;
            _waveCleared = false;
            _phaseEnd = Time.time + (Wave == 1 ? 2.2f : 3.5f);
            Hud.Announce("Wave " + Wave, Wave == 1 ? Map.name.ToLowerInvariant() + "  ·  they're being drawn in..." : order.Count + " sketches incoming");
            GameAudio.Play2D("page", 0.6f, 0.04f, 1f);
        }

        bool Playing => CurrentPhase == Phase.Combat || CurrentPhase == Phase.Intermission;

        bool WantsCursorCaptured => Playing && !Paused;

        void OnApplicationFocus(bool focused)
        {
            // capture again as soon as the window is back, so an alt-tab never leaves the mouse loose mid-game
            if (focused && WantsCursorCaptured) SetCursor(true);
        }

        void Update()
        {
            if (GInput.FullscreenTogglePressed) ToggleFullscreen();
            if (GInput.PausePressed && !Menu.HandleBack() && Playing) SetPaused(!Paused);
            if (Paused) return;

            switch (CurrentPhase)
            {
                case Phase.Menu:
                    // slow spin behind the menu
                    if (PCam != null)
                    {
                        _menuYaw += Time.unscaledDeltaTime * 3.5f;
                        var off = MenuUI.PointerOffset;
                        PCam.SetYawPitch(_menuYaw + off.x * 7f, 4f + Mathf.Sin(Time.time * 0.3f) * 2f - off.y * 4f);
                    }
                    break;

                case Phase.Intermission:
                    if (Time.time >= _phaseEnd)
                    {
                        // The same phase serves both the lead-in before a wave and the pause after
                        // a clear; the flag tells them apart.
                        if (_waveCleared) NextWave(); // only loops after a real wave clear
                        else
                        {
                            CurrentPhase = Phase.Combat;
                            // The first enemy spawns on the next update.
                            _nextSpawn = Time.time;
                        }
                    }
                    break;

                case Phase.Combat:
                    // the wave driver only runs in wave mode — the free-for-all matches decide
                    // their own end and respawns in their own script
                    if (Mode == GameMode.Waves && !TestHoldWaves)
                    {
                        UpdateSpawning();
                        if (_queue.Count == 0 && EnemyAI.All.Count == 0)
                        {
                            _waveCleared = true;
                            CurrentPhase = Phase.Intermission;
                            _phaseEnd = Time.time + 3.5f;
                            // E.g. clearing wave 4 gives 1000.
                            int bonus = 250 * Wave;
                            Score += bonus;
                            Hud.Announce("Wave cleared", "+" + bonus + " bonus");
                            GameAudio.Play2D("pickup", 0.5f, 0.04f, 1f);
                        }
                    }
                    break;

                case Phase.GameOver:
                    // Unscaled time, so the 1.8 s guard works whatever timeScale is.
                    if (Time.unscaledTime - _gameOverAt > 1.8f
                        && Keyboard.current != null && Keyboard.current.rKey.wasPressedThisFrame
                        && !AutoPilot.Active)
                        PlayAgain();
                    break;
            }

            // Click-to-capture: if another window stole focus while the game is running
            // (overlay, notification), the cursor comes back the moment you click in
            if (WantsCursorCaptured && !AutoPilot.Active && Cursor.lockState != CursorLockMode.Locked
                && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
                SetCursor(true);
        }

        void UpdateSpawning()
        {
            if (_queue.Count == 0 || Time.time < _nextSpawn) return;
            // At most 3 + wave alive at once, capped at 9 from wave 6.
            int maxAlive = Mathf.Min(3 + Wave, 9);
            if (EnemyAI.All.Count >= maxAlive) return;

            var type = _queue.Peek();
            var pad = PickSpawn();
            if (pad == null) return;
            var ai = EnemyAI.Spawn(type, pad.position, pad.eulerAngles.y, Wave, null);
            // Dequeues only after a successful spawn; a failed spawn retries the same type after
            // the delay.
            if (ai != null) _queue.Dequeue();
            _nextSpawn = Time.time + UnityEngine.Random.Range(0.7f, 1.6f);
        }

        Transform PickSpawn()
        {
            if (_spawns.Count == 0 || Player == null) return null;
            Vector3 eye = PCam != null && PCam.cam != null ? PCam.cam.transform.position : Player.transform.position + Vector3.up * 1.6f;
            Transform best = null;
            float bestScore = float.MinValue;
            foreach (var s in _spawns)
            {
                float d = Vector3.Distance(s.position, Player.transform.position);
                if (d < 12f) continue; // too close — would be in their face
                // Line of sight is tested from the camera to 1.2 above the pad against world
                // geometry only.
                bool offScreen = !Physics.Linecast(eye, s.position + Vector3.up * 1.2f, Layers.WorldMask, QueryTriggerInteraction.Ignore);
                // prefer spawns out of sight with some distance, add a little randomness
                float s01 = UnityEngine.Random.Range(0f, 10f) - Mathf.Abs(d - 26f) * 0.4f + (offScreen ? 4f : 0f);
                if (s01 > bestScore) { bestScore = s01; best = s; }
            }
            // When every pad is within 12 units, any pad is picked at random.
            return best ?? _spawns[UnityEngine.Random.Range(0, _spawns.Count)];
        }

        void OnEnemyDied(EnemyAI e, ICombatant killer, bool headshot)
        {
            bool playerKill = killer != null && ReferenceEquals(killer, Player);

            if (IsMatch && Match != null)
            {
                Match.OnDeath(e.Entry, killer, headshot);
                if (playerKill)
                {
                    Hud.Popup((headshot ? "headshot  ·  " : "") + "erased " + e.Name.ToLowerInvariant(), headshot);
                    if (UnityEngine.Random.value < 0.35f) Pickup.SpawnAmmo(e.transform.position);
                }
                return;
            }

            if (Mode == GameMode.ShootingRange)
            {
                if (playerKill) Hud.Popup(headshot ? "headshot" : "down", headshot);
                return;
            }

            Kills++;
            // E.g. a headshot in wave 3 gives 100 + 50 + 30 = 180.
            int pts = 100 + (headshot ? 50 : 0) + 10 * Wave;
            Score += pts;
            Hud.Popup(headshot ? "headshot  +" + pts : "+" + pts, headshot);

            bool needAmmo = Holder != null && Holder.Current != null
                            && Holder.Current.Reserve < Holder.Current.MagSize;
            // Drop chance rises from 30% to 75% when reserve ammo is below one magazine.
            if (UnityEngine.Random.value < (needAmmo ? 0.75f : 0.3f))
                Pickup.SpawnAmmo(e.transform.position);
        }

        void OnPlayerDied()
        {
            if (IsMatch && Match != null)
            {
                GInput.Enabled = false;
                // In match modes a player death is scored by the match and respawns; there is no
                // game over.
                Match.OnDeath(Match.PlayerEntry, Player.LastAttacker, false);
                GameAudio.Play2D("erase", 0.7f, 0.04f, 1f);
                return;
            }

            CurrentPhase = Phase.GameOver;
            _gameOverAt = Time.unscaledTime;
            SetPlayerControl(false);
            SetCursor(false);
            Hud.SetGameplayVisible(true, 0.25f);
            int bestWave = Records.BestWave(MapIndex);
            int bestScore = Records.BestScore(MapIndex);
            // Bests are read before submitting, so the screen compares against the old records.
            bool newWave = Records.SubmitWaves(MapIndex, Wave, Score);
            Menu.ShowGameOver(Wave, Score, Kills, newWave, bestWave, bestScore);
            GameAudio.Play2D("erase", 0.8f, 0.04f, 1f);
        }

        /// <summary>Called when the player's body respawns in battle or TDM.</summary>
        public void OnPlayerRespawned()
        {
            GInput.Enabled = true;
            GInput.BlockFireUntilReleased();
            if (Holder != null) Holder.RefillAll();
            GameAudio.Play2D("spawn", 0.5f, 0.04f, 1f);
        }

        public void OnMatchOver(FreeForAllMatch match)
        {
            CurrentPhase = Phase.MatchOver;
            if (match.Teams ? match.WinnerTeam == match.PlayerEntry.team : (match.Winner != null && match.Winner.isPlayer))
                Records.AddWin(MapIndex);
            SetPlayerControl(false);
            SetCursor(false);
            Hud.SetGameplayVisible(true, 0.25f);
            Menu.ShowMatchOver(match);
            GameAudio.Play2D((match.Teams ? match.WinnerTeam == match.PlayerEntry.team : (match.Winner != null && match.Winner.isPlayer)) ? "pickup" : "erase", 0.8f, 0.04f, 1f);
        }

        // ── pause / restart ──

        public void SetPaused(bool paused)
        {
            if (paused && !Playing) return;
            Paused = paused;
            // Time.time stops while paused, so phase timers stop too; ReloadSoon and game-over use
            // unscaled time.
            Time.timeScale = paused ? 0f : 1f;
            AudioListener.pause = paused;
            // a dead player stays without input when the pause ends
            GInput.Enabled = !paused && (Player == null || !Player.Dead);
            // the click that closes the pause screen must not also fire
            if (!paused) GInput.BlockFireUntilReleased();
            SetCursor(!paused);
            Menu.ShowPause(paused);
        }

        public void PlayAgain()
        {
            // Start consumes this after the reload and starts the mode directly.
            _pendingMode = Mode;   // come straight back to the same yard and the same mode
            SetPausedSilently();
            Menu.ShowLoading("redrawing " + Map.name.ToLowerInvariant());
            StartCoroutine(ReloadSoon());
        }

        bool _reloading;

        /// <summary>Menu route: come back to the menu with the map list already open — changing
        /// maps means trading this scene for another, hence the reload.</summary>
        public void PickAnotherMap()
        {
            _openMapsFor = Mode;
            ReturnToMenu();
        }

        /// <summary>Pause-menu "back to menu": a full reload, the same route a map change takes.</summary>
        public void ReturnToMenu()
        {
            // Cleared so that Start after the reload goes to the menu.
            _pendingMode = null;
            SetPausedSilently();
            Menu.ShowLoading("back to the sketchbook");
            StartCoroutine(ReloadSoon());
        }

        void SetPausedSilently()
        {
            GInput.Enabled = false;
            SetCursor(false);
        }

        static void Reload()
        {
            Time.timeScale = 1f;
            AudioListener.pause = false;
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        public void Quit()
        {
            PlayerPrefs.Save();
            Application.Quit();
        }

        static void SetCursor(bool locked)
        {
            // the autopilot and the menu pilot drive by synthetic clicks, so the cursor stays free while they run
            if (AutoPilot.Active || MenuPilot.Active) locked = false;
            Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None;
            // The cursor stays hidden even when unlocked.
            Cursor.visible = false; // always use the in-game reticle
        }
    }
}
