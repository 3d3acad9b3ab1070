/*
 * Runs an automated character capture pass when the command line holds -graphiteCharTest followed
 * by an output folder. Boot creates a persistent pilot object, Start creates the folder and hooks
 * error logging, and Run does the work in order. Run checks 500 random looks through Encode and
 * Decode, then runs Page for the menu screens and per-option previews and World for figures placed
 * in a started game, as chosen by -graphiteCharTestMode. Every capture goes through Shot, which
 * writes into the same StringBuilder that collects errors. At the end Run notes whether the
 * graphite.look preference changed, writes charpilot.log and quits.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Graphite.Game;
using Graphite.AI;
using Graphite.UI;
using Graphite.Weapons;

namespace Graphite.Testing
{
    /// <summary>
    /// Screenshots every page of the character screen app, then puts a row of customised figures in a
    /// room and screenshots them posing. Run through -graphiteCharTest, which also reports whether the
    /// saved look was changed.
    /// </summary>
    public class CharacterPilot : MonoBehaviour
    {
        /// <summary>
        /// _out is the capture folder and doubles as the on switch, since Boot stops when it is
        /// unset. _mode is the optional value of -graphiteCharTestMode.
        /// </summary>
        static string _out, _mode;
        /// <summary>
        /// Set only by Boot, so Active is true only while a capture run has been started.
        /// </summary>
        static CharacterPilot _instance;
        /// <summary>
        /// Holds both the run's own notes and every error or exception logged during the run; it
        /// reaches disk only at the end of Run.
        /// </summary>
        readonly StringBuilder _log = new StringBuilder();
        int _shots;
        /// <summary>
        /// Set by World once a game has started, and read by LateUpdate to keep the cursor free
        /// from then on.
        /// </summary>
        bool _inWorld;
        public static bool Active => _instance != null;

        #region startup
        /// <summary>
        /// Runs before the first scene loads, so the pilot exists before any scene code runs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            string[] a = System.Environment.GetCommandLineArgs();
            // The loops stop one short of the end so that a flag given as the last argument, with
            // no value after it, is ignored. A flag that is repeated takes its last value.
            for (int i = 0; i < a.Length - 1; i++) if (a[i] == "-graphiteCharTest") _out = a[i + 1];
            for (int i = 0; i < a.Length - 1; i++) if (a[i] == "-graphiteCharTestMode") _mode = a[i + 1];
            // With no folder given, nothing is created and the game runs as normal.
            if (string.IsNullOrEmpty(_out)) return;
            Loadout.Volatile = true;   // the weapon menu must never save either
            var go = new GameObject("CharacterPilot");
            // Kept across scene loads so the Run coroutine is not cut off by a scene change.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<CharacterPilot>();
        }

        void Start()
        {
            Directory.CreateDirectory(_out);
            // Only errors and exceptions are kept, each with its stack trace. The handler is never
            // removed, so it records for the rest of the process.
            Application.logMessageReceived +=
                (c, st, type) => { if (type == LogType.Error || type == LogType.Exception) _log.AppendLine("[" + type + "] " + c + "\n" + st); };
            StartCoroutine(Run());
        }

        void LateUpdate()
        {
            // Runs after every Update, so any cursor lock made during the frame is undone before
            // the frame is captured.
            if (_inWorld && Cursor.lockState != CursorLockMode.None)
            {
                Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            }
        }

        /// <summary>
        /// The figures in the world row are built with no wave behind them to animate them, so the pilot
        /// poses each one itself, with the same call the game makes.
        /// </summary>
        readonly List<(Mannequin m, Mannequin.Pose p)> _posed = new List<(Mannequin, Mannequin.Pose)>();
        void Update()
        {
            float dt = Time.deltaTime;
            // Each figure gets the frame's delta time. A figure that has been destroyed fails
            // Unity's null check and is skipped. World swaps the list's contents between poses.
            foreach (var (m, p) in _posed) if (m != null) m.Animate(p, dt);
        }

        #endregion
        #region captures

        /// <summary>
        /// Counts real time, so Time.timeScale has no effect on it. It yields one frame at a time,
        /// and a zero or negative wait yields no frames.
        /// </summary>
        static IEnumerator Wait(float s) { float end = Time.realtimeSinceStartup + s; while (Time.realtimeSinceStartup < end) yield return null; }

        /// <summary>Waits for the frame to be rendered, then saves it, or the given share of it, as a PNG.</summary>
        IEnumerator Shot(string name, Rect? crop = null)
        {
            // Waits for the end of the frame so the capture holds the fully rendered frame, UI
            // included.
            yield return new WaitForEndOfFrame();
            var full = ScreenCapture.CaptureScreenshotAsTexture();
            var shown = full;
            if (crop != null)
            {
                var r = crop.Value;
                // The crop is given in fractions of the screen. For example, at 1920x1080 the crop
                // (0.5, 0, 0.5, 0.86) gives x0 960, y0 0, w 960 and h 929. The clamps keep the
                // start inside the texture and the size at least 1 pixel and within the edge.
                int x0 = Mathf.Clamp(Mathf.RoundToInt(r.x * full.width), 0, full.width - 1);
                int y0 = Mathf.Clamp(Mathf.RoundToInt(r.y * full.height), 0, full.height - 1);
                int w = Mathf.Clamp(Mathf.RoundToInt(r.width * full.width), 1, full.width - x0);
                int h = Mathf.Clamp(Mathf.RoundToInt(r.height * full.height), 1, full.height - y0);
                shown = new Texture2D(w, h, TextureFormat.RGB24, false);
                shown.SetPixels(full.GetPixels(x0, y0, w, h)); shown.Apply();
            }
            File.WriteAllBytes(Path.Combine(_out, name + ".png"), shown.EncodeToPNG());
            // Both textures are released after every shot. The second one exists only when a crop
            // made a copy.
            Destroy(full); if (shown != full) Destroy(shown);
            // The count is reported at the end of Run.
            _shots++; _log.AppendLine("shot " + name);
            yield return null;
        }

        /// <summary>A square region centred on a point, the size that shows what is at it.</summary>
        static Rect Around(Camera cam, Vector3 world, float half)
        {
            // Projects the point, and a point half world units above it along the camera's up. The
            // screen distance between the two becomes the square's half-size in pixels, never
            // below 8. For example, a centre at (960, 540) with the upper point 100 px higher on
            // 1920x1080 gives about (0.448, 0.407, 0.104, 0.185).
            var c = cam.WorldToScreenPoint(world);
            var e = cam.WorldToScreenPoint(world + cam.transform.up * half);
            float half2 = Mathf.Max(8f, Mathf.Abs(e.y - c.y));
            return new Rect((c.x - half2) / Screen.width, (c.y - half2) / Screen.height,
                2f * half2 / Screen.width, 2f * half2 / Screen.height);
        }

        /// <summary>A square over the head of the figure in the preview, in the same units its models have.</summary>
        static Rect HeadCrop(CharacterShowcase preview)
        {
            // The offsets are scaled by the body's vertical world scale, so a larger figure gets a
            // proportionally larger crop: centred 0.10 above the head, half-size 0.27.
            float su = preview.Body.transform.lossyScale.y;
            return Around(Cam, preview.Body.head.position + Vector3.up * 0.10f * su, 0.27f * su);
        }

        /// <summary>
        /// Uses the player camera when the director and its camera exist, and otherwise
        /// Camera.main.
        /// </summary>
        static Camera Cam => GameDirector.I != null && GameDirector.I.PCam != null ? GameDirector.I.PCam.cam : Camera.main;

        /// <summary>
        /// The fixed reference look. Each option shot changes one part from it, so any difference
        /// between shots comes from that part.
        /// </summary>
        static CharacterLook Base()
        {
            return new CharacterLook
            {
                body = 3, accent = 7, head = CharacterLook.HeadShape.Round,
                face = CharacterLook.Face.Smile,
                hat = CharacterLook.Hat.None, hatColour = 5,
                mask = CharacterLook.Mask.None, maskColour = 2,
                jacket = CharacterLook.Jacket.None, jacketColour = 8,
                shirt = CharacterLook.Shirt.Tee, shirtColour = 10,
                pants = CharacterLook.Pants.Jeans, pantsColour = 11,
                gloves = CharacterLook.Gloves.None, glovesColour = 1,
                shoes = CharacterLook.Shoes.Sneakers, shoesColour = 6
            };
        }

        /// <summary>
        /// Turns a name into file-name text by replacing every character that is not a letter or
        /// digit with an underscore, so "Top Hat" becomes "Top_Hat".
        /// </summary>
        static string Safe(string s) { return new string(s.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray()); }

        #endregion
        #region run

        IEnumerator Run()
        {
            Loadout.Volatile = true;
            // The presence of the key and its value are both kept. The empty default cannot tell
            // an unset key from an empty one, so hadKey is needed for that.
            bool hadKey = PlayerPrefs.HasKey("graphite.look");
            string before = PlayerPrefs.GetString("graphite.look", "");

            // Waits 1.5 s of real time for the first scene to start before GameDirector.I is read.
            yield return Wait(1.5f);
            var d = GameDirector.I;
            GraphicsQuality.Apply(4);
            PerformanceGovernor.TargetFps = 0f;   // fps is reported, never negotiated

            _log.AppendLine($"charpilot at {Screen.width}x{Screen.height}, pastel {ArtStyle.IsPastel}, prefs look {(hadKey ? before : "<unset>")}");
            _log.AppendLine($"default code {CharacterLook.Default.Encode()}");

            int bad = 0;
            for (int seed = 0; seed < 500; seed++)
            {
                // Seeds run 13, 7932, 15851 and so on. Any look that does not come back equal
                // after encoding and decoding is counted as bad.
                var l = CharacterLook.Random(seed * 7919 + 13);
                if (!CharacterLook.Decode(l.Encode()).Equals(l)) bad++;
            }
            _log.AppendLine($"encode/decode round trips: {500 - bad}/500 ok");
            // Records what Decode makes of malformed and too-short codes by encoding the result
            // again; nothing here fails the run.
            _log.AppendLine($"decode garbage -> {CharacterLook.Decode("x!!").Encode()}, decode short '1a' -> {CharacterLook.Decode("1a").Encode()}");

            // "world" skips the page and "options" skips the world. Any other value, or no mode,
            // runs both.
            bool doPage = _mode != "world", doWorld = _mode != "options";
            if (doPage) yield return Page(d);
            if (doWorld) yield return World(d);

            bool anyNow = PlayerPrefs.HasKey("graphite.look");
            string nowKey = PlayerPrefs.GetString("graphite.look", "");
            // Counts as untouched only when both the key's presence and its value match the
            // snapshot.
            _log.AppendLine(anyNow == hadKey && nowKey == before ? "prefs: graphite.look untouched"
                                                                 : $"PREFS CHANGED: graphite.look {before} -> {nowKey}");
            // Build times per key, largest first, padded into columns.
            foreach (var kv in MannequinCosmetics.BuildMs.OrderByDescending(kv => kv.Value))
                _log.AppendLine($"modelling time {kv.Key,-10} {kv.Value,7:F1} ms total");

            _log.AppendLine($"shots {_shots}");
            _log.AppendLine("charpilot_done");
            // The log is written once, here, just before quitting.
            File.WriteAllText(Path.Combine(_out, "charpilot.log"), _log.ToString());
            Application.Quit();
        }

        #endregion
        #region the page

        IEnumerator Page(GameDirector d)
        {
            CharacterLook.Current = CharacterLook.Default;
            yield return Shot("m00_main_menu");
            var char2 = Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
                .FirstOrDefault(b => b.name == "Button character");
            // If no button has that name, this is logged and the page is opened directly so the
            // run goes on.
            if (char2 != null) char2.onClick.Invoke(); else { _log.AppendLine("NO character button on the main menu"); d.Menu.OpenCharacter(); }
            yield return Wait(1.3f);
            _log.AppendLine("character page open: " + d.Menu.CharacterOpen);
            yield return Shot("p00_page_default");

            for (int i = 0; i < d.Menu.CharacterTabCount; i++)
            {
                d.Menu.SelectCharTab(i);
                yield return Wait(0.35f);
                // Tab shots start at p01, because p00 is the default page. For example, tab 0
                // becomes p01_tab_<name>.
                yield return Shot($"p{i + 1:00}_tab_{d.Menu.CharacterTabName(i)}");
            }

            // ---- the preview one option at a time ----

            var preview = d.Menu.CharacterPreview;
            // Without a preview, the rest of Page is skipped but World still runs.
            if (preview == null) { _log.AppendLine("NO preview"); yield break; }
            // The right half of the screen, from the bottom edge up to 86% of its height.
            var right = new Rect(0.5f, 0f, 0.5f, 0.86f);

            foreach (CharacterLook.Part part in System.Enum.GetValues(typeof(CharacterLook.Part)))
            {
                string[] names = CharacterLook.Names(part);
                // Every value of every part, each on a fresh copy of Base.
                for (int v = 0; v < names.Length; v++)
                {
                    var l = Base();
                    l.Set(part, v);
                    // Colour overrides: a jacket that is not the first value uses colour 5 instead
                    // of 8, mask value 4 uses colour 4, mask value 7 uses colour 13, and gloves
                    // and pants get fixed colours for every value.
                    if (part == CharacterLook.Part.Jacket && v > 0) l.jacketColour = 5;
                    if (part == CharacterLook.Part.Mask && v > 0 && v == 4) l.maskColour = 4;
                    if (part == CharacterLook.Part.Mask && v == 7) l.maskColour = 13;
                    if (part == CharacterLook.Part.Gloves) l.glovesColour = 5;
                    if (part == CharacterLook.Part.Pants) l.pantsColour = 8;
                    CharacterLook.Current = l;
                    // Parts that sit on the head are captured as head crops, and the rest as the
                    // right half of the screen.
                    bool face = part == CharacterLook.Part.Face || part == CharacterLook.Part.Head
                        || part == CharacterLook.Part.Mask || part == CharacterLook.Part.Hat;
                    float pitch = part == CharacterLook.Part.Shoes ? 25f : 28f;
                    // The first angle is 18 for head parts, 25 for shoes and 28 otherwise. The
                    // second shot uses 120 or 150.
                    preview.Hold(face ? 18f : pitch);
                    yield return Wait(0.30f);
                    // For example, part Hat with value 3 named "Cowboy" gives o_hat_03_Cowboy,
                    // which is then suffixed _a and _b.
                    string tag = $"o_{part.ToString().ToLowerInvariant()}_{v:00}_{Safe(names[v])}";
                    // HeadCrop is worked out after the wait, so it uses the head's position at
                    // capture time.
                    if (face) yield return Shot(tag + "_a", HeadCrop(preview)); else yield return Shot(tag + "_a", right);
                    preview.Hold(face ? 120f : 150f);
                    yield return Wait(0.22f);
                    if (face) yield return Shot(tag + "_b", HeadCrop(preview)); else yield return Shot(tag + "_b", right);
                }
            }

            // ---- every hat on every head, and every mask on its own suit ----

            (CharacterLook.Hat h, CharacterLook.Mask m)[] fits = {
                (CharacterLook.Hat.Helmet, CharacterLook.Mask.None),  (CharacterLook.Hat.Cap, CharacterLook.Mask.Shades),
                (CharacterLook.Hat.Cowboy, CharacterLook.Mask.Bandana),(CharacterLook.Hat.Hood, CharacterLook.Mask.GasMask),
                (CharacterLook.Hat.Beanie, CharacterLook.Mask.Balaclava), (CharacterLook.Hat.TopHat, CharacterLook.Mask.Monocle),
                (CharacterLook.Hat.Headphones, CharacterLook.Mask.Goggles), (CharacterLook.Hat.Afro, CharacterLook.Mask.Hockey),
            };
            foreach (CharacterLook.HeadShape head in System.Enum.GetValues(typeof(CharacterLook.HeadShape)))
                for (int i = 0; i < fits.Length; i++)
                {
                    var l = Base();
                    // The face is chosen as head index times 3 modulo the number of faces. With
                    // five faces, for example, head 2 gives face 1.
                    l.head = head; l.hat = fits[i].h; l.mask = fits[i].m; l.face = (CharacterLook.Face)((int)head * 3 % CharacterLook.FaceNames.Length);
                    // The hockey mask gets colour 4 and every other mask colour 2.
                    l.maskColour = l.mask == CharacterLook.Mask.Hockey ? 4 : 2;
                    CharacterLook.Current = l;
                    // Even fits are shot at 30 and odd fits at -40.
                    preview.Hold(i % 2 == 0 ? 30f : -40f);
                    yield return Wait(0.22f);
                    yield return Shot($"f_{head.ToString().ToLowerInvariant()}_{i}", HeadCrop(preview));
                }

            // ---- the palette, across colours that never meet ----

            for (int c = 0; c < CharacterLook.PaletteCount; c++)
            {
                var l = Base();
                // Body and jacket share colour c.
                l.jacket = CharacterLook.Jacket.Bomber; l.jacketColour = c; l.body = c;
                // The pants take the colour five places further on, wrapping round. With 12
                // colours, for example, c 9 gives pants colour 2.
                l.pantsColour = (c + 5) % CharacterLook.PaletteCount;
                CharacterLook.Current = l;
                preview.Hold(25f);
                yield return Wait(0.22f);
                yield return Shot($"c_{c:00}_{Safe(CharacterLook.Palette[c].Item1)}", right);
            }

            // ---- twelve at random ----

            for (int n = 0; n < 12; n++)
            {
                // Seeds 1000, 1037 and so on up to 1407.
                var l = CharacterLook.Random(1000 + n * 37);
                CharacterLook.Current = l;
                // Logs each random look's code, its description, and the preview body's triangle
                // and material counts, then takes three shots named r_nn_yaw.
                _log.AppendLine($"random {n}: {l.Encode()}  {l.Describe()}  tris {MannequinCosmetics.TriangleCount(preview.Body)}  draws {Draws(preview.Body)}");
                foreach (float yaw in new[] { 0f, 90f, 180f })
                {
                    preview.Hold(yaw);
                    yield return Wait(0.22f);
                    yield return Shot($"r_{n:00}_{yaw:000}", right);
                }
            }
            // The default look gets the same counts and two shots, for comparison.
            CharacterLook.Current = CharacterLook.Default;
            _log.AppendLine($"default: tris {MannequinCosmetics.TriangleCount(preview.Body)}  draws {Draws(preview.Body)}");
            foreach (float yaw in new[] { 20f, 160f })
            {
                preview.Hold(yaw);
                yield return Wait(0.25f);
                yield return Shot($"d_default_{yaw:000}", right);
            }
            preview.Hold(null);

            CharacterLook.Current = CharacterLook.Random(4242);
            d.Menu.SelectCharTab(5);
            yield return Wait(1.5f);
            yield return Shot("p20_page_random");

            // closing the page from here, the way every other app closes
            d.Menu.HandleBack();
            yield return Wait(0.8f);
            // True here means the page reports itself closed after HandleBack.
            _log.AppendLine("character page closed by back: " + !d.Menu.CharacterOpen);
            yield return Shot("m01_main_after");
        }

        #endregion
        #region in the world

        IEnumerator World(GameDirector d)
        {
            // Setting _inWorld before the game starts means LateUpdate frees the cursor from the
            // first game frame on.
            d.Menu.HideAll();
            GameDirector.TestHoldWaves = true;   // no next wave while the figures are being looked at
            _inWorld = true;
            d.StartGame(GameDirector.GameMode.Waves);
            d.Player.Invulnerable = true;
            yield return Wait(1.2f);

            // A copy of EnemyAI.All is walked, so the set can change without disturbing the loop.
            foreach (var e in EnemyAI.All.ToArray()) if (e != null) Destroy(e.gameObject);
            d.Holder.gameObject.SetActive(false);
            if (d.Hud != null) d.Hud.SetGameplayVisible(false, 1f);

            var cam = Cam;
            var pt = d.Player.transform;
            float yaw = pt.eulerAngles.y;
            // Faces the camera along the player's current yaw with a pitch of 8.
            d.PCam.SetYawPitch(yaw, 8f);
            yield return Wait(0.3f);

            // fwd is the camera's forward flattened onto the ground, and right is at a right angle
            // to it. eye is the camera's ground position at the player's foot height.
            var fwd = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
            var right = Vector3.Cross(Vector3.up, fwd);
            var eye = new Vector3(cam.transform.position.x, pt.position.y, cam.transform.position.z);

            var A = GraphiteAssets.I;
            var row = new List<Mannequin>();
            for (int i = 0; i < 6; i++)
            {
                var m = Mannequin.Build(new GameObject("Dressed " + i)
                { transform = { position = eye + fwd * 4.2f + right * (i - 2.5f) * 1.05f, rotation = Quaternion.LookRotation(-fwd) } },
                    false, A.enemyInk, A.enemyEyes, A.weaponDark, true);
                // Figure 0 keeps the default look for reference. The others use seeds 208, 339,
                // 470, 601 and 732.
                var look = i == 0 ? CharacterLook.Default : CharacterLook.Random(77 + i * 131);
                MannequinCosmetics.Apply(m, look);
                _log.AppendLine($"row {i}: {look.Encode()}  {look.Describe()}  tris {MannequinCosmetics.TriangleCount(m)} draws {Draws(m)}");
                row.Add(m);
            }

            // The row's figures carry no motion state, so nothing moves them between poses. The pilot keeps
            // one posing pass going from Update, which is the same call the game makes.

            var poses = new[] { ("idle", new Mannequin.Pose()), ("aim", new Mannequin.Pose { aiming = true }),
                ("walk", new Mannequin.Pose { localVelocity = new Vector3(0, 0, 1.6f) }),
                ("run", new Mannequin.Pose { localVelocity = new Vector3(0, 0, 3.6f) }),
                ("kneel", new Mannequin.Pose { crouch = 1f, aiming = true }),
                ("reload", new Mannequin.Pose { reloading = true, reload = 0.3f }) };
            foreach (var p in poses)
            {
                // Each pose replaces every entry, so all six figures hold the same pose while it
                // is shot.
                _posed.Clear();
                foreach (var m in row) _posed.Add((m, p.Item2));
                // The kneel pose gets 0.9 s to settle and the others 0.6 s.
                yield return Wait(p.Item1 == "kneel" ? 0.9f : 0.6f);
                yield return Shot("w_row_" + p.Item1);
                // The close-up is centred on figure 2 at 0.95 above its base.
                yield return Shot("w_close_" + p.Item1, Around(cam, row[2].transform.position + Vector3.up * 0.95f, 1.15f));
            }

            // all of them aimed the other way, so the wrapped sprays and hats meet a real turn
            _posed.Clear();
            foreach (var m in row) _posed.Add((m, new Mannequin.Pose { localVelocity = new Vector3(0, 0, 1.6f) }));
            foreach (float turn in new[] { 90f, 180f })
            {
                // Every figure walks while turned 90 and then 180 degrees from facing the camera.
                // Figure 3 is the close-up.
                foreach (var m in row) m.transform.rotation = Quaternion.LookRotation(-fwd) * Quaternion.Euler(0, turn, 0);
                yield return Wait(0.5f);
                yield return Shot($"w_row_turn{turn:000}");
                yield return Shot($"w_close_turn{turn:000}", Around(cam, row[3].transform.position + Vector3.up * 0.95f, 1.15f));
            }
            // Restores all figures to face the camera before the next shots.
            foreach (var m in row) m.transform.rotation = Quaternion.LookRotation(-fwd);

            // one caught setting off, so the muzzle flash can be read against the blend it lowers
            row[1].SetErase(0.55f);
            // One frame passes after SetErase before the flinch and the capture.
            yield return null;
            row[4].Flinch(fwd, 1f, true);
            yield return Shot("w_erase_flash");
            row[1].SetErase(0f);

            // Posing stops before the figures are destroyed, and one frame passes so the destroyed
            // objects are gone before the grunts spawn.
            _posed.Clear();
            foreach (var m in row) Destroy(m.gameObject);
            yield return null;

            // dressed enemies, spawned the way the game spawns them
            var grunts = new List<EnemyAI>();
            for (int i = 0; i < 3; i++)
            {
                // Three grunts 4 ahead and 1.6 apart, turned to face the camera. A spawn that
                // returns null is skipped.
                var e = EnemyAI.Spawn(EnemyType.Grunt, eye + fwd * 4f + right * (i - 1) * 1.6f, yaw + 180f, 1, null);
                if (e == null) continue;
                var mm = e.GetComponent<Mannequin>();
                var look = CharacterLook.Random(500 + i * 11);
                MannequinCosmetics.Apply(mm, look);
                _log.AppendLine($"grunt {i}: {look.Describe()}  tris {MannequinCosmetics.TriangleCount(mm)} draws {Draws(mm)}");
                grunts.Add(e);
            }
            yield return Wait(1.6f);
            // Frozen after 1.6 s so the shots catch them still.
            foreach (var e in grunts) if (e != null) e.Freeze();
            yield return Wait(0.2f);
            yield return Shot("w_grunts");
            // The close-up is taken only if a second grunt spawned.
            if (grunts.Count > 1 && grunts[1] != null)
                yield return Shot("w_grunt_close", Around(cam, grunts[1].transform.position + Vector3.up * 0.95f, 1.10f));
            foreach (var e in grunts) if (e != null) Destroy(e.gameObject);
            yield return null;

            // a crowd, a plain one and a dressed one side by side, measured as it poses
            var crowd = new List<Mannequin>();
            for (int i = 0; i < 8; i++)
            {
                // Eight figures in two rows of four, at 6 and 8.5 ahead and 1.6 apart across (-2.4
                // to 2.4). Each is added to _posed walking, so they move while being measured.
                var m = Mannequin.Build(new GameObject("Crowd " + i)
                {
                    transform = { position = eye + fwd * (6f + (i / 4) * 2.5f) + right * ((i % 4) - 1.5f) * 1.6f, rotation = Quaternion.LookRotation(-fwd) }
                }, false, A.enemyInk, A.enemyEyes, A.weaponDark, true);
                crowd.Add(m);
                _posed.Add((m, new Mannequin.Pose { localVelocity = new Vector3(0, 0, 1.6f) }));
            }
            // The same eight figures are measured twice, first with the default look and then
            // dressed at random, so the two lines compare directly.
            yield return Measure("8 plain (default look)", crowd, null);
            yield return Measure("8 dressed (random)", crowd, i => CharacterLook.Random(9000 + i));
            yield return Shot("w_crowd");
        }

        IEnumerator Measure(string label, List<Mannequin> crowd, System.Func<int, CharacterLook> look)
        {
            float t0 = Time.realtimeSinceStartup;
            // Only the time to apply the looks is counted in applyMs.
            for (int i = 0; i < crowd.Count; i++) MannequinCosmetics.Apply(crowd[i], look != null ? look(i) : CharacterLook.Default);
            float applyMs = (Time.realtimeSinceStartup - t0) * 1000f;
            yield return Wait(0.6f);
            int frames = 0, draws = 0, tris = 0;
            // Draws and triangles are summed once, after a 0.6 s settle, and before frames are
            // counted.
            foreach (var m in crowd) { draws += Draws(m); tris += MannequinCosmetics.TriangleCount(m); }
            float start = Time.realtimeSinceStartup;
            // Counts the frames rendered in 2.5 s of real time. For example, 150 frames in 2.5 s
            // gives 60 fps and 16.67 ms per frame.
            while (Time.realtimeSinceStartup < start + 2.5f) { yield return null; frames++; }
            float secs = Time.realtimeSinceStartup - start;
            _log.AppendLine($"perf {label,-26} {frames / secs,6:F0} fps  {secs * 1000f / frames,5:F2} ms/frame  draws {draws}  tris {tris}  apply {applyMs:F1} ms");
        }

        static int Draws(Mannequin m)
        {
            int n = 0;
            // Counts one draw per material slot, for renderers that are enabled and whose objects
            // are active in the hierarchy.
            foreach (var mr in m.GetComponentsInChildren<MeshRenderer>())
                if (mr.enabled && mr.gameObject.activeInHierarchy) n += mr.sharedMaterials.Length;
            return n;
        }
        #endregion
    }
}
