/*
 * Builds the menu front end entirely in code: pages under one canvas, made of layered rect
 * transforms, rows of sketched buttons, line doodles and a website link. Awake makes the canvas
 * and a full-screen wash, builds each page into its own field, then gathers them into _pages,
 * which IsOpen and HideAllPages walk. Each page starts inactive with its CanvasGroup at alpha 0.
 * Show only flips a visible flag and activates the page, and Go hides one page and shows another.
 * Every button is assembled the same way: a near-transparent hit image, a label, an optional hint,
 * a filled underline, a tilted glyph and a hidden radial hover ring, all handed to
 * SketchButton.Setup.
 */
using System;
using Graphite.Game;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Graphite.UI
{
    // The whole front end, drawn as paper and pencil marks, built in code.
    public partial class MenuUI : SketchUIBehaviour
    {
        // -------- the style page's drawings, built by code from lines only.
        void DoodleStyle(RectTransform a, bool colour)
        {
            // With colour on, each part of the drawing gets its own hue; with it off, every part
            // falls back to Ink or Pencil, so one routine draws both previews.
            Color torso = Ink, ground = colour ? new Color(0.78f, 0.25f, 0.2f) : Ink;
            Color flame = colour ? new Color(0.85f, 0.6f, 0.3f) : Pencil;
            Color leaf = colour ? new Color(0.25f, 0.6f, 0.25f) : Ink;
            Color coin = colour ? new Color(0.95f, 0.72f, 0.15f) : Pencil;
            Color blade = colour ? new Color(0.45f, 0.65f, 0.3f) : Pencil;
            // A ground line from x -200 to 200 at y -70, which the house and tree stand on.
            CLine(a, -200, -70, 200, -70, 5, Ink);
            // Nine blades 46 units apart from x -190; odd blades end 6 units higher, so i=1 runs
            // from (-144,-78) to (-136,-60).
            for (int i = 0; i < 9; i++) CLine(a, -190 + i * 46, -78, -182 + i * 46, -66 + (i % 2) * 6, 3, blade);
            // The house walls sit at x -150 and -30 and rise from the ground to y 20.
            CLine(a, -150, -70, -150, 20, 5, Ink);
            CLine(a, -30, -70, -30, 20, 5, Ink);
            // The roof is two strokes that meet at the peak (-90,75).
            CLine(a, -160, 18, -90, 75, 6, ground); CLine(a, -90, 75, -20, 18, 6, ground);
            // Six slanted hatch strokes 20 units apart shade the wall between the two uprights.
            for (int i = 0; i < 6; i++) CLine(a, -146 + i * 20, -64, -126 + i * 20, 12, 3, flame);
            // Three strokes make a door 30 wide and 50 tall, standing on the ground line.
            CLine(a, -105, -70, -105, -20, 4, Ink);
            CLine(a, -75, -70, -75, -20, 4, Ink);
            CLine(a, -105, -20, -75, -20, 4, Ink);
            // The trunk at x 90, brown only in the colour version.
            CLine(a, 90, -70, 90, 0, 7, colour ? new Color(0.45f, 0.3f, 0.18f) : Ink);
            // A ring sprite stands in for the canopy; raycastTarget is off so the doodle never
            // blocks the pointer.
            Img(a, A.ring, Center, Center, new Vector2(90, 30), new Vector2(110, 90), leaf).raycastTarget = false;
            for (int i = 0; i < 5; i++) CLine(a, 55 + i * 16, 10, 70 + i * 16, 50, 3, leaf);
            // A 48-unit ring centred at (170,85), with rays added by the loop below.
            Img(a, A.ring, Center, Center, new Vector2(170, 85), new Vector2(48, 48), coin).raycastTarget = false;
            for (int k = 0; k < 8; k++)
            {
                // Eight rays at 45° steps, each drawn from radius 32 out to 44. For k=2, t is 90°,
                // giving a ray from (170,117) to (170,129).
                float t = k * 45f * Mathf.Deg2Rad;
                CLine(a, 170 + Mathf.Cos(t) * 32, 85 + Mathf.Sin(t) * 32,
                    170 + Mathf.Cos(t) * 44, 85 + Mathf.Sin(t) * 44, 3, coin);
            }
        }
        /// <summary>
        /// Turns two endpoints into the centre, length and angle that Stroke takes. For
        /// (0,0)-(30,40) with th 4: b is (30,40), the centre is (15,20), the length is 50+2 and the
        /// angle is atan2(40,30), about 53.1°. The extra half thickness makes joined strokes
        /// overlap at corners.
        /// </summary>
        void CLine(RectTransform area, float ax, float ay, float bx, float by, float th, Color c)
        {
            Vector2 a = new Vector2(ax, ay), b = new Vector2(bx, by) - a;
            Stroke(area, a + b * 0.5f, b.magnitude + th * 0.5f, th,
                Mathf.Atan2(b.y, b.x) * Mathf.Rad2Deg, c).raycastTarget = false;
        }
    // --------------------------------------------------------- the website link
        public static void OpenWebsite() { Application.OpenURL(WebsiteUrl); }
        SketchButton LinkButton(Transform parent, string text, int size, Vector2 anchor, Vector2 pivot, Vector2 pos, Color color, bool halo)
        {
            // Width is guessed from the character count. "visit the website" (17 chars) at size 26
            // gives 17*26*0.44+30 ≈ 224.5.
            float w = text.Length * size * 0.44f + 30f;
            RectTransform r = Rect("Link " + text, parent, anchor, pivot, pos, new Vector2(w, size + 18));
            // The hit image becomes the button's targetGraphic below. Its alpha is near zero so it
            // stays unseen.
            Image hit = r.gameObject.AddComponent<Image>(); hit.color = new Color(1, 1, 1, 0.001f);
            // Visually the same control as the toggles and sliders: a drawn glyph out
            // front, an underline and a hover ring.
            Text t = Label(r, text, size, TextAnchor.MiddleCenter, Center, Center, Vector2.zero, new Vector2(w, size + 10), color, halo);
            // The underline is pivoted on its left end at the label's left edge, 14 in from the
            // rect. A horizontal Filled image lets its fillAmount draw it out from one side.
            Image focus = Img(r, A.stroke, Center, new Vector2(0, 0.5f), new Vector2(-w * 0.5f + 14, -size * 0.5f), new Vector2(w - 28, 6), color, Image.Type.Filled);
            focus.fillMethod = Image.FillMethod.Horizontal;
            // The glyph sits 10 units left of the rect's left edge, tilted -18° like the menu
            // rows.
            Image glyph = Img(r, A.stroke, Center, Center, new Vector2(-w * 0.5f - 10, 0), new Vector2(18, 5), color, Image.Type.Filled);
            glyph.fillMethod = Image.FillMethod.Horizontal;
            glyph.rectTransform.localRotation = Quaternion.Euler(0, 0, -18);
            // The hover ring is 30 units wider than the link and 1.7 times the font size tall. It
            // starts disabled and fills radially from the left.
            Image hover = Img(r, A.ring, Center, Center, Vector2.zero, new Vector2(w + 30, size * 1.7f), color, Image.Type.Filled);
            hover.fillMethod = Image.FillMethod.Radial360; hover.fillOrigin = (int)Image.Origin360.Left; hover.enabled = false;
            SketchButton b = r.gameObject.AddComponent<SketchButton>();
            b.targetGraphic = hit;
            b.navigation = new Navigation { mode = Navigation.Mode.None };   // never steals gamepad or arrow focus
            // Links have no subline, so the hint slot gets null.
            b.Setup(t, null, focus, glyph, hover);
            // Every link opens the same WebsiteUrl, whatever its text says.
            b.onClick.AddListener(OpenWebsite);
            return b;
        }
        void WebsiteCorner(RectTransform layer)
        {
            // Using (1,0) as both anchor and pivot pins the link's bottom-right corner to the
            // layer's. The offset then moves it 44 left and 30 up.
            Vector2 br = new Vector2(1, 0);
            LinkButton(layer, "visit the website", 26, br, br, new Vector2(-44, 30), Pencil, true);
        }
        public static Vector2 PointerOffset { get; private set; }
        /// <summary>
        /// True when any page in _pages is visible. A page that is not in that array never counts.
        /// </summary>
        public bool IsOpen { get { foreach (Page p in _pages) if (p.visible) return true; return false; } }
        public bool SettingsOpen { get { return _settings.visible; } }
        public SketchButton FirstMainButton { get; private set; }

        // ------------------------------------------------------------ lifecycle

        void Awake()
        {
            // InitKit runs before the canvas and every builder, so whatever it prepares is in
            // place when they draw.
            InitKit();
            _root = CreateCanvas("Menu Canvas", 30);

            // Dim paper behind everything.
            _wash = Img(_root, null, Center, Center, Vector2.zero, Vector2.zero, new Color(Paper.r, Paper.g, Paper.b, 0));
            _wash.rectTransform.anchorMin = Vector2.zero; _wash.rectTransform.anchorMax = Vector2.one;
            _wash.raycastTarget = false;

            // The click lambdas read page fields such as _playKind when clicked, not when built.
            // That is why _main can point to pages built after it.
            _main = BuildMain();
            _settings = BuildSettings();
            _pause = BuildPause();
            _gameOver = BuildGameOver();
            _matchOver = BuildMatchOver();
            _play = BuildPlay();
            _playKind = BuildPlayKind();
            _maps = BuildMaps();
            _armory = BuildArmory();
            _character = BuildCharacter();
            _loading = BuildLoading();
            _style = BuildStyle();
            _about = BuildAbout();
            // This array is what IsOpen and HideAllPages iterate. A page built but left out of it
            // is ignored by both.
            _pages = new[] { _main, _settings, _pause, _gameOver, _matchOver, _play, _maps, _armory, _character, _loading, _style, _playKind, _about };
            // BuildOnline runs after _pages is filled.
            BuildOnline();

            _cursor = PencilCursor.Create(_root, UIMat);
            // The pencil cursor is created under the menu root but starts inactive.
            _cursor.gameObject.SetActive(false);
        }

        // ------------------------------------------------------------ the page machinery

        Page NewPage(string name, Vector2 from, float wash)
        {
            // A rect stretched over the whole root with zero size offset, so it fills the canvas.
            RectTransform r = Rect(name, _root, Vector2.zero, Vector2.one, Center, Vector2.zero, Vector2.zero);
            // The from offset and wash level are only stored here. The CanvasGroup starts at alpha
            // 0 and the object starts inactive.
            Page p = new Page { rt = r, group = r.gameObject.AddComponent<CanvasGroup>(), from = from, wash = wash };
            p.group.alpha = 0;
            r.gameObject.SetActive(false);
            return p;
        }

        RectTransform AddLayer(Page page, string name, float depth)
        {
            RectTransform r = Rect(name, page.rt, Vector2.zero, Vector2.one, Center, Vector2.zero, Vector2.zero);
            // Each layer keeps its depth with a zero rest position. The main page uses depths
            // 0.35, 0.7 and 1.1 for paper, buttons and title.
            page.layers.Add(new Layer { rt = r, rest = Vector2.zero, depth = depth });
            return r;
        }

        void Show(Page page, bool visible)
        {
            // Repeated calls with the same state do nothing.
            if (page.visible == visible) return;
            page.visible = visible;
            // Showing activates the object and clears the current selection when the page has a
            // first button and an EventSystem exists. Hiding only clears the flag; the object
            // stays active here.
            if (visible) { page.rt.gameObject.SetActive(true); if (page.first != null && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null); }
        }

        void HideAllPages() { foreach (Page p in _pages) Show(p, false); }

        /// <summary>
        /// Hide runs before show, so Go(p, p) leaves p visible.
        /// </summary>
        void Go(Page from, Page to) { Show(from, false); Show(to, true); }

        // A row on a page: a pencil label with an optional hint under it, a struck
        // underline, a glyph out front and a hover ring.
        SketchButton MenuButton(Transform parent, string label, string sub, Vector2 pos, int size, Action onClick, bool centered = false, Vector2? anchor = null)
        {
            // Rows with a hint are taller. At size 72 that gives 116 with a hint and 86 without.
            float h = sub != null ? size + 44f : size + 14f;
            RectTransform r = Rect("Button " + label, parent, anchor ?? Center, Center, pos, new Vector2(640, h));
            // An almost invisible image behind the row catches the pointer.
            Image hit = r.gameObject.AddComponent<Image>(); hit.color = new Color(1, 1, 1, 0.001f);
            TextAnchor align = centered ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
            Vector2 pivot = centered ? new Vector2(0.5f, 0.5f) : new Vector2(0, 0.5f);
            // Left-aligned rows start their text 270 left of the row centre; centred rows use the
            // centre itself.
            float leftEdge = centered ? 0 : -270f;
            float labelY = sub != null ? 16 : 0;
            Text text = Label(r, label, size, align, Center, pivot, new Vector2(leftEdge, labelY), new Vector2(600, size + 10), Ink);
            // The hint sits below the label. For "play" at size 72, labelY is 16, so the hint
            // lands at 16 - 44.64 - 6 = -34.64.
            Text hint = sub != null ? Label(r, sub, 26, align, Center, pivot, new Vector2(leftEdge + 4, labelY - size * 0.62f - 6), new Vector2(600, 32), Pencil) : null;
            // Button decoration, filled from the left when revealed; the hover ring
            // rims the whole row.
            float w = Mathf.Min(560, label.Length * size * 0.42f + 20);
            Image focus = Img(r, A.stroke, Center, pivot, new Vector2(centered ? 0 : leftEdge - 6, labelY - size * 0.42f), new Vector2(w, 11), Ink, Image.Type.Filled);
            focus.fillMethod = Image.FillMethod.Horizontal;
            Image glyph = Img(r, A.stroke, Center, Center, new Vector2(centered ? -w * 0.5f - 34 : leftEdge - 34, labelY), new Vector2(34, 9), Ink, Image.Type.Filled);
            glyph.fillMethod = Image.FillMethod.Horizontal;
            glyph.rectTransform.localRotation = Quaternion.Euler(0, 0, -18);
            // On left-aligned rows the ring is centred over the estimated middle of the label, not
            // the 640-wide row.
            Image hover = Img(r, A.ring, Center, Center, new Vector2(centered ? 0 : leftEdge + w * 0.5f - 10, labelY), new Vector2(w + 70, size * 1.5f), Ink, Image.Type.Filled);
            hover.fillMethod = Image.FillMethod.Radial360; hover.fillOrigin = (int)Image.Origin360.Left; hover.enabled = false;
            SketchButton b = r.gameObject.AddComponent<SketchButton>();
            b.targetGraphic = hit;
            b.Setup(text, hint, focus, glyph, hover);
            // The wrapper calls onClick when clicked, so the callback is not run while the row is
            // built.
            b.onClick.AddListener(() => { onClick(); });
            return b;
        }

        // ============================================================ pages

        Page BuildMain()
        {
            // The main page gets a from offset of (-90,0) and a wash of 0.
            Page p = NewPage("Main", new Vector2(-90, 0), 0);
            RectTransform paper = AddLayer(p, "Paper", 0.35f);
            RectTransform buttons = AddLayer(p, "Buttons", 0.7f);
            RectTransform title = AddLayer(p, "Title", 1.1f);

            // The title scrap, to the left, with a pencil mark under it and a rule under the title.
            Vector2 left = new Vector2(0, 0.5f);
            // The scrap, mark, title and rule are all anchored at the left-middle of their layer
            // and placed 450 units in, so they share one column.
            Scrap(paper, left, Center, new Vector2(450, -10), new Vector2(780, 990), 0.94f, -1.2f);
            RectTransform mark = Stroke(paper, Vector2.zero, 560, 6, 0.4f, Pencil).rectTransform;
            mark.anchorMin = mark.anchorMax = left; mark.anchoredPosition = new Vector2(450, -404);
            Label(title, "Graphite", 172, TextAnchor.MiddleCenter, left, Center, new Vector2(450, 338), new Vector2(760, 210));
            RectTransform rule = Stroke(title, Vector2.zero, 520, 15, -1.4f, Ink).rectTransform;
            rule.anchorMin = rule.anchorMax = left; rule.anchoredPosition = new Vector2(450, 256);
            Label(title, "a pencil-drawn shooter", 40, TextAnchor.MiddleCenter, left, Center, new Vector2(450, 210), new Vector2(760, 56), Pencil);

            // The director is fetched once at build time, and the quit lambda keeps that instance.
            GameDirector gd = GameDirector.I;
            // This row is also the page's first button, and it is exposed through FirstMainButton.
            FirstMainButton = MenuButton(buttons, "play", "solo or online  ·  four modes  ·  six maps", new Vector2(470, 104), 72, () => Go(_main, _playKind), false, left);
            MenuButton(buttons, "armory", "pick your guns  ·  bolt on scopes, mags, grips", new Vector2(470, -12), 66, () => OpenArmory(), false, left);
            MenuButton(buttons, "character", "colours, faces, hats, masks, jackets...", new Vector2(470, -122), 60, () => OpenCharacter(), false, left);
            MenuButton(buttons, "settings", null, new Vector2(470, -218), 56, () => OpenSettings(_main), false, left);
            MenuButton(buttons, "about", null, new Vector2(470, -294), 48, () => OpenAbout(), false, left);
            MenuButton(buttons, "quit", null, new Vector2(470, -364), 56, () => gd.Quit(), false, left);
            p.first = FirstMainButton;

            // A key hint in pencil under the scrap's bottom mark.
            Label(paper, "cmd+F fullscreen   ·   esc back", 24, TextAnchor.MiddleCenter, left, Center,
                new Vector2(450, -440), new Vector2(700, 36), Pencil);
            // The website link goes on the buttons layer.
            WebsiteCorner(buttons);
            return p;
        }

        Page BuildSettings()
        {
            // Settings slides from (110,0) over a 0.35 wash.
            Page p = NewPage("Settings", new Vector2(110, 0), 0.35f);
            RectTransform note = Scrap(p.rt, Center, Center, new Vector2(0, -6), new Vector2(1180, 1010), 0.97f, 0.5f).rectTransform;

            Label(note, "settings", 92, TextAnchor.MiddleCenter, Center, Center, new Vector2(0, 432), new Vector2(800, 110));
            Stroke(note, new Vector2(0, 372), 360, 11, 0.8f, Ink);

            // Each row reads its starting value when the page is built, and its callback writes
            // changes straight back. Art style is the only one passed save: true here.
            CyclerRow(note, "art style", new Vector2(0, 330), ArtStyle.Names, (int)ArtStyle.Current,
                v => ArtStyle.Set((ArtStyle.Look)v, save: true), ArtStyle.Descriptions);
            CyclerRow(note, "graphics", new Vector2(0, 258), GraphicsQuality.Names, GameSettings.Graphics,
                v => GameSettings.Graphics = v, GraphicsQuality.Descriptions);
            CyclerRow(note, "display mode", new Vector2(0, 196), GameSettings.DisplayModeNames, GameSettings.DisplayMode,
                v => GameSettings.DisplayMode = v, null);
            CyclerRow(note, "resolution", new Vector2(0, 152), GameSettings.ResolutionNames, GameSettings.Resolution,
                v => GameSettings.Resolution = v, null);
            CyclerRow(note, "3d resolution", new Vector2(0, 108), GameSettings.RenderScaleNames, GameSettings.RenderScaleIndex,
                v => GameSettings.RenderScaleIndex = v, null);
            ToggleRow(note, "vsync", new Vector2(0, 64), GameSettings.VSync, v => GameSettings.VSync = v);
            CyclerRow(note, "frame rate limit", new Vector2(0, 20), GameSettings.FrameCapNames, GameSettings.FrameCap,
                v => GameSettings.FrameCap = v, null);
            // The fps toggle passes a method group instead of a lambda.
            ToggleRow(note, "show fps", new Vector2(0, -24), GameSettings.ShowFps, GameSettings.SetShowFps);

            // Sensitivity runs from 0.1 to 4 and is shown to two decimals.
            SliderRow(note, "mouse sensitivity", new Vector2(0, -68), 0.1f, 4f, GameSettings.Sensitivity,
                v => GameSettings.Sensitivity = v, v => v.ToString("0.00"));
            ToggleRow(note, "invert look", new Vector2(0, -112), GameSettings.InvertY, v => GameSettings.InvertY = v);
            // FOV is rounded both when stored and when shown, so 72.6 saves as 73 and reads "73°".
            SliderRow(note, "field of view", new Vector2(0, -156), 60f, 100f, GameSettings.FieldOfView,
                v => GameSettings.FieldOfView = Mathf.Round(v), v => Mathf.Round(v) + "°");
            SliderRow(note, "volume", new Vector2(0, -200), 0f, 1f, GameSettings.Volume,
                v => GameSettings.Volume = v, v => Mathf.RoundToInt(v * 100) + "%");
            // Boil values below 0.05 show as "still".
            SliderRow(note, "line boil", new Vector2(0, -244), 0f, 1.5f, GameSettings.Boil,
                v => GameSettings.Boil = v, v => v < 0.05f ? "still" : v.ToString("0.0"));
            ToggleRow(note, "enemies animate on twos", new Vector2(0, -288), GameSettings.OnTwos, v => GameSettings.OnTwos = v);
            ToggleRow(note, "impact frames on headshots", new Vector2(0, -332), GameSettings.ImpactFrames, v => GameSettings.ImpactFrames = v);
            ToggleRow(note, "gore", new Vector2(0, -376), GameSettings.Gore, v => GameSettings.Gore = v);
            VoiceSettingsButton(note);

            // The back row is the page's first button.
            p.first = MenuButton(note, "back", null, new Vector2(0, -432), 58, () => Back(), true);
            return p;
        }
        Page BuildPause()
        {
            // Pause comes in from (0,-70) over a 0.55 wash.
            Page p = NewPage("Pause", new Vector2(0, -70), 0.55f);
            RectTransform note = Scrap(p.rt, Center, Center, new Vector2(-70, -20), new Vector2(760, 860), 0.97f, -0.8f).rectTransform;

            Label(note, "paused", 110, TextAnchor.MiddleCenter, Center, Center, new Vector2(0, 336), new Vector2(700, 130));
            Stroke(note, new Vector2(0, 266), 320, 11, 0.8f, Ink);
            // The pause subtitle starts empty and is kept in a field.
            _pauseSub = Label(note, "", 28, TextAnchor.MiddleCenter, Center, Center, new Vector2(0, 232), new Vector2(700, 40), Pencil);

            GameDirector gd = GameDirector.I;
            // Resume is the first button and unpauses through the director.
            p.first = MenuButton(note, "resume", null, new Vector2(0, 166), 56, () => gd.SetPaused(false), true);
            MenuButton(note, "settings", null, new Vector2(0, 80), 56, () => OpenSettings(_pause), true);
            MenuButton(note, "redraw (restart)", null, new Vector2(0, -6), 56, () => gd.PlayAgain(), true);
            MenuButton(note, "change map", null, new Vector2(0, -92), 56, () => gd.PickAnotherMap(), true);
            MenuButton(note, "main menu", null, new Vector2(0, -178), 56, () => gd.ReturnToMenu(), true);
            MenuButton(note, "quit", null, new Vector2(0, -264), 56, () => gd.Quit(), true);
            // The armory row is kept as a GameObject in _pauseArmory.
            _pauseArmory = MenuButton(note, "armory", "try another build", new Vector2(0, -352), 56, () => OpenArmory(_pause), true).gameObject;

            // Controls on a second scrap, to the right.
            RectTransform key = Scrap(p.rt, Center, Center, new Vector2(590, -30), new Vector2(420, 900), 0.95f, 1.4f).rectTransform;
            Label(key, "controls", 58, TextAnchor.MiddleCenter, Center, Center, new Vector2(0, 392), new Vector2(400, 76));
            Stroke(key, new Vector2(0, 352), 200, 8, -0.8f, Ink);
            // A two-column table of action names and their keys.
            string[,] keys = {
                {"move","W A S D"}, {"sprint","Shift"}, {"jump","Space"}, {"crouch · slide","C / Ctrl"},
                {"lean","Q / E"}, {"fire · aim","mouse L / R"}, {"reload","R"}, {"grenade","G"}, {"knife","V"},
                {"inspect · takedown","F"}, {"weapons","1 2 3 · wheel · X"}, {"hold breath (8x)","Shift"},
                {"scoreboard","Tab"}, {"chat","Enter"}, {"pause","Esc"}, {"windowed","Cmd + F"} };
            for (int i = 0; i < keys.GetLength(0); i++)
            {
                // Rows are 43 units apart starting at y 312, so the 16th row sits at 312-15*43 =
                // -333.
                float y = 312 - i * 43;
                Label(key, keys[i, 0], 26, TextAnchor.MiddleLeft, Center, Center, new Vector2(-66, y), new Vector2(220, 40), Pencil);
                Label(key, keys[i, 1], 26, TextAnchor.MiddleRight, Center, Center, new Vector2(76, y), new Vector2(200, 40), Ink);
            }
            return p;
        }
    }
}
