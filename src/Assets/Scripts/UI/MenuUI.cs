/*
 * Builds the About and Armory pages of the menu and declares fields for other pages, including the
 * character, online, play and shared ones. The About page is laid out once from constant texts,
 * and its Back button and OpenAbout both move between it and the main page through Go. BuildArmory
 * must run before any other armory method, because it creates the slot tabs, attachment root and
 * stat bars that SelectSlot and RefreshArmory write into. OpenArmory remembers the page it came
 * from, makes sure a 3D showcase exists, and reselects the last slot, which redraws everything.
 * Weapon changes go to Loadout, and its Changed event redraws the armory while the page is
 * visible. CloseArmory saves PlayerPrefs and returns to the remembered page.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Graphite.Online;
using Graphite.Weapons;
using Graphite.Game;

namespace Graphite.UI
{
    // Everything the player sees in menus and HUD, drawn the Graphite way.
    public partial class MenuUI : SketchUIBehaviour
    {
        // ---- ABOUT ------------------------------------------------------------------------

        Page _about;

        /// <summary>
        /// Shown in the About header line next to the application version.
        /// </summary>
        public const string Creator = "Sam Quill";
        public const string Copyright = "Copyright 2026 Sam Quill. All rights reserved.";

        /// <summary>
        /// Shown as the body of the "licence" section on the About page, wrapped into a 1000-wide
        /// box at size 25.
        /// </summary>
        const string LicenceText =
            "Graphite is licensed to you, not sold. You may install it, play it, and give the " +
            "unmodified installer to friends for free. You may not sell or rent it, put it on " +
            "another store or website, copy its art, code, sounds or levels into anything else, " +
            "modify or decompile it, or present it as your own. Full terms: LICENSE.txt inside the app.";

        const string PrivacyText =
            "Offline play sends nothing anywhere. An online account stores your username, email " +
            "and a hashed password (Supabase). Matches, connections and voice run on Unity Gaming " +
            "Services and Vivox; voice only reaches players near you and is never recorded. No " +
            "ads, no tracking, nothing sold. Ask Sam Quill to delete your account any time. " +
            "Details: PRIVACY.txt.";

        const string CreditsText =
            "Made with Unity. Accounts by Supabase. Matchmaking, relay and voice by Unity Gaming " +
            "Services and Vivox. These belong to their owners and are used under their own licences.";

        // ---- ARMORY FIELDS ----------------------------------------------------------------

        int _slot;
        /// <summary>
        /// Four tabs: indexes 0 to 2 are the loadout slots and index 3 is the knife, and the
        /// selected one is kept drawn with ForceHover.
        /// </summary>
        SketchButton[] _slotTabs;
        Text _weaponName;
        Text _weaponCategory;
        Text _weaponBlurb;
        Text _bigName;
        Text _loadoutLine;
        /// <summary>
        /// Cleared and refilled with one attachment strip per slot on every RefreshArmory, and
        /// renamed to the shown weapon's id.
        /// </summary>
        RectTransform _attachRoot;
        /// <summary>
        /// Created only on the first OpenArmory that finds a camera, then only switched on and off.
        /// </summary>
        WeaponShowcase _showcase;
        /// <summary>
        /// One bar per entry in Stats, in the same order, so Stats[i] always drives _bars[i].
        /// </summary>
        StatBar[] _bars;

        /// <summary>
        /// Full width of both the trough and the fill, and the scale for the ghost tick's position:
        /// a bare value of 0.5 puts the tick at -130 + 131 = 1.
        /// </summary>
        const float BarW = 262f;

        /// <summary>
        /// Page that CloseArmory goes back to; when it is the pause page, the held gun is rebuilt
        /// on close.
        /// </summary>
        Page _armoryFrom;
        public static Action<RectTransform> KnifeExtras;

        // ---- CHARACTER --------------------------------------------------------------------

        Page _character;
        int _charTab;
        SketchButton[] _charTabButtons;
        Text _charOption;
        Text _charCount;
        Text _charBigName;
        Text _charLine;
        Text _charNote;
        RectTransform _charGrid;
        RectTransform _charPicker;
        SwatchRow _swatchA;
        SwatchRow _swatchB;
        CharacterShowcase _charShowcase;

        // ---- ONLINE -----------------------------------------------------------------------

        Page _account;
        Page _multi;
        Page _searching;
        Page _room;
        Page _voice;
        Page _voiceReturn;
        Page _multiReturn;
        RectTransform _accNotSet;
        RectTransform _accForm;
        RectTransform _accCode;
        RectTransform _accSignedIn;
        Text _accStatus;
        Text _accError;
        Text _accNotSetText;
        Text _accName;
        Text _accEmail;
        Text _accCodeSub;
        Text _accNameHint;
        Text _accFormNote;
        InputField _inUser;
        InputField _inEmail;
        InputField _inPass;
        InputField _inCode;
        InputField _inNewName;
        SketchButton _tabSignIn;
        SketchButton _tabCreate;
        SketchButton _btnSignIn;
        SketchButton _btnCreate;
        bool _creating;
        string _checkedName;
        Text _badgeName;
        Text _badgeSub;
        RectTransform _multiBlocked;
        RectTransform _multiBody;
        Text _multiBlockedText;
        Text _multiSub;
        Text _multiError;
        Text _multiMap;
        SketchButton _multiBlockedButton;
        SketchButton _modeFfa;
        SketchButton _modeTdm;
        OnlineMode _wantMode;
        Text _searchTitle;
        Text _searchSub;
        Text _searchClock;
        Text _searchStatus;
        Text _searchNotice;
        Image _searchSpinner;
        Text _roomTitle;
        Text _roomSub;
        Text _roomPlayersHeader;
        Text _roomResults;
        Text _roomVoice;
        Text _roomCountdown;
        InputField _inRoomChat;
        Text _voiceStatus;
        Text _voiceKey;
        Text _voiceClash;
        bool _rebinding;

        // ---- PLAY -------------------------------------------------------------------------

        GameDirector.GameMode _chosenMode;
        RectTransform _playSheet;
        SketchCard[] _mapCards;
        Text _mapsSub;
        bool _randomizing;
        SketchCard _randomCard;
        Text _onlineNote;
        Text[] _mapRecords;

        public const string WebsiteUrl = "https://pencilshooter.example";
        /// <summary>
        /// Used as the visible label of the link button on the About page.
        /// </summary>
        public const string WebsiteName = "pencilshooter.example";

        // ---- SHARED -----------------------------------------------------------------------

        RectTransform _root;
        Image _wash;
        PencilCursor _cursor;
        Page _main;
        Page _settings;
        Page _pause;
        Page _gameOver;
        Page _matchOver;
        Page _play;
        Page _maps;
        Page _armory;
        Page _loading;
        Page _style;
        Page _playKind;
        Text _loadingTitle;
        Text _loadingSub;
        Image _loadingScribble;
        Page[] _pages;
        Page _settingsReturn;
        Text _gameOverStats;
        Text _gameOverDetail;
        Text _gameOverBest;
        Text _matchTitle;
        Text _matchSub;
        Text _matchDetail;
        Text _pauseSub;
        RectTransform _newBestStamp;
        GameObject _pauseArmory;
        ScoreRow[] _matchRows;
        Vector2 _pointer;

        Page BuildAbout()
        {
            var p = NewPage("About", new Vector2(110, 0), wash: 0.35f);
            var sheet = Scrap(p.rt, Center, Center, new Vector2(0, -6), new Vector2(1180, 1010),
                              0.97f, -0.5f).rectTransform;

            // Page title, with a short stroke under it at y 372.
            Label(sheet, "about", 92, TextAnchor.MiddleCenter, Center, Center, new Vector2(0, 432),
                  new Vector2(800, 110), Ink);
            Stroke(sheet, new Vector2(0, 372), 300, 11, 0.8f, Ink);

            // What it is, and whose it is.
            Label(sheet, "Graphite " + Application.version + "  ·  made by " + Creator, 44,
                  TextAnchor.MiddleCenter, Center, Center, new Vector2(0, 322), new Vector2(1060, 56), Ink);
            Label(sheet, Copyright, 30, TextAnchor.MiddleCenter, Center, Center, new Vector2(0, 276),
                  new Vector2(1060, 40), Pencil);

            // The top values step down by 222 to 38 and then by 38 to -184, one step for each
            // heading plus its 140-high body.
            Section(sheet, "licence", LicenceText, top: 222f);
            Section(sheet, "privacy", PrivacyText, top: 38f);
            Section(sheet, "made with", CreditsText, top: -184f);

            // Where to keep up with it.
            Label(sheet, "website", 26, TextAnchor.MiddleRight, Center, new Vector2(1, 0.5f),
                  new Vector2(-118, -362), new Vector2(200, 40), Pencil);
            // The label's right edge sits at -118 and the link's left edge at -102, so a 16-unit
            // gap keeps them apart.
            LinkButton(sheet, WebsiteName, 34, Center, new Vector2(0f, 0.5f), new Vector2(-102, -362), Ink, false);

            // Back undoes OpenAbout by moving from the About page to the main page.
            p.first = MenuButton(sheet, "back", null, new Vector2(0, -432), 58, () => Go(_about, _main));
            return p;
        }

        // A heading and its text under it.
        void Section(RectTransform sheet, string heading, string body, float top)
        {
            // The pivot is the top-left corner, so top is the upper edge of the heading; x -500
            // with a width of 1000 centres both blocks on the 1180-wide sheet.
            var parent = new Vector2(0f, 1f);
            Label(sheet, heading, 40, TextAnchor.UpperLeft, Center, parent,
                  new Vector2(-500, top), new Vector2(1000, 48), Ink);
            // The body starts 50 below the heading's top, just under its 48-high box.
            var t = Label(sheet, body, 25, TextAnchor.UpperLeft, Center, parent,
                  new Vector2(-500, top - 50), new Vector2(1000, 140), Pencil);
            // Long texts wrap inside the 1000 width instead of running off the sheet.
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.lineSpacing = 0.95f;
        }

        public void OpenAbout() => Go(_main, _about);

        // A difference with its sign and unit, or nothing when it rounds away to zero.
        static string Signed(float v, string fmt, string unit = "")
        {
            // Formats the magnitude only, so the sign is added once below and a negative value
            // never shows as "--".
            string s = Mathf.Abs(v).ToString(fmt);
            // A value that formats to zero is dropped only when it is also under 0.5; for example
            // v = 0.3 with "0" gives "", while v = -0.7 with "0" gives "-1".
            if (float.Parse(s, CultureInfo.InvariantCulture) == 0f && Mathf.Abs(v) < 0.5f) return "";
            return (v > 0f ? "+" : "-") + s + unit;
        }

        // --- ARMORY ----------------------------------------------------------------------
        // A notebook page. Left, the sheet for picking a weapon and its attachments, with the
        // slot tabs across the top. Right, the gun to turn over, its name, and a scrap of paper
        // with its stat bars set against the pencil line of the bare gun.

        Page BuildArmory()
        {
            var p = NewPage("Armory", new Vector2(-110, 0), wash: 0f);
            var sheet = Scrap(p.rt, Center, Center, new Vector2(-438, -4), new Vector2(880, 1090),
                              0.97f, -0.6f).rectTransform;

            Label(sheet, "armory", 92, TextAnchor.MiddleCenter, Center, Center, new Vector2(0, 470),
                  new Vector2(700, 110), Ink);
            Stroke(sheet, new Vector2(0, 412), 330, 10, 0.7f, Ink);

            // Tabs sit at x -306, -102, 102 and 306, each 196 wide, which leaves an 8-unit gap
            // between neighbours.
            _slotTabs = new SketchButton[4];
            for (int i = 0; i <= 3; i++)
            {
                // Copies the loop index, because all lambdas share the single loop variable, which
                // is 4 once the loop ends.
                int slot = i;
                _slotTabs[i] = MenuButton(sheet, i < 3 ? Loadout.SlotNames[i] : "knife", null,
                                        new Vector2(-306 + i * 204, 352), 40, () => SelectSlot(slot));
                _slotTabs[i].GetComponent<RectTransform>().sizeDelta = new Vector2(196, 60);
            }

            // Both arrows only change Loadout through CycleWeapon, and the display follows through
            // OnLoadoutChanged.
            ArrowButton(sheet, "<", new Vector2(-350, 264), () => CycleWeapon(-1));
            ArrowButton(sheet, ">", new Vector2(350, 264), () => CycleWeapon(+1));
            _weaponName     = Label(sheet, "", 58, TextAnchor.MiddleCenter, Center, Center,
                                    new Vector2(0, 268), new Vector2(620, 70), Ink);
            _weaponCategory = Label(sheet, "", 26, TextAnchor.MiddleCenter, Center, Center,
                                    new Vector2(0, 222), new Vector2(620, 34), Pencil);
            _weaponBlurb    = Label(sheet, "", 24, TextAnchor.MiddleCenter, Center, Center,
                                    new Vector2(0, 192), new Vector2(760, 32), Pencil);

            Stroke(sheet, new Vector2(0, 160), 700, 4, -0.3f, Pencil);

            // The drawn attachments, one strip per slot, in the dataset's own order.
            _attachRoot = Rect("Attachments", sheet, Center, Center, new Vector2(0, -150), new Vector2(820, 600));

            // Back closes the armory through CloseArmory, and Play closes it the same way before
            // moving from the main page to the play-kind page.
            p.first = MenuButton(sheet, "back", null, new Vector2(-180, -486), 54, CloseArmory);
            MenuButton(sheet, "play", null, new Vector2(180, -486), 54,
                       () => { CloseArmory(); Go(_main, _playKind); });

            // ---- the gun being looked at -------------------------------------------------
            _bigName = Label(p.rt, "", 84, TextAnchor.MiddleCenter, Center, Center,
                             new Vector2(470, 470), new Vector2(820, 100), Ink, outside: true);
            // Filled by RefreshArmory with all three slots' weapons, so the whole loadout stays
            // visible whichever tab is open.
            _loadoutLine = Label(p.rt, "", 26, TextAnchor.MiddleCenter, Center, Center,
                                 new Vector2(470, 404), new Vector2(860, 36), Ink, outside: true);
            Label(p.rt, "drag to turn it over", 22, TextAnchor.MiddleCenter, Center, Center,
                  new Vector2(470, 370), new Vector2(600, 30), Pencil, outside: true);

            // The scrap of paper the stat bars sit on.
            var card = Scrap(p.rt, Center, Center, new Vector2(470, -352), new Vector2(780, 400),
                             0.96f, 0.8f).rectTransform;

            // Rows go down 37 units each from y 150: 150, 113, 76 and so on.
            _bars = new StatBar[Stats.Length];
            for (int i = 0; i < Stats.Length; i++)
            {
                float y = 150 - i * 37;
                Label(card, Stats[i].name, 28, TextAnchor.MiddleRight, Center, new Vector2(1, 0.5f),
                      new Vector2(-150, y), new Vector2(220, 36), Ink);

                // The empty trough the bar lives in, then the bar, then the pencil line of the
                // bare gun for anything an attachment has moved.
                Img(card, A.stroke, Center, new Vector2(0, 0.5f), new Vector2(-130, y - 2),
                    new Vector2(BarW, 10), new Color(Pencil.r, Pencil.g, Pencil.b, 0.35f));
                // The fill is anchored by its left edge at -130 and fills horizontally, so a
                // fillAmount of 1 reaches -130 + 262 = 132.
                var fill = Img(card, A.hatchFill, Center, new Vector2(0, 0.5f),
                               new Vector2(-130, y), new Vector2(BarW, 16), Ink, Image.Type.Filled);
                fill.fillMethod = Image.FillMethod.Horizontal;
                // A short stroke turned 90 degrees becomes a vertical tick; RefreshArmory only
                // changes its x.
                var ghost = Img(card, A.stroke, Center, Center, new Vector2(-130, y),
                                new Vector2(26, 5), Ink);
                ghost.rectTransform.localRotation = Quaternion.Euler(0, 0, 90);

                // The value text starts at 146, just past the end of the bar, and the delta text
                // further right at 250.
                _bars[i] = new StatBar
                {
                    fill = fill, ghost = ghost,
                    value = Label(card, "", 23, TextAnchor.MiddleLeft, Center, new Vector2(0, 0.5f),
                                  new Vector2(146, y), new Vector2(110, 34), Ink),
                    delta = Label(card, "", 22, TextAnchor.MiddleLeft, Center, new Vector2(0, 0.5f),
                                  new Vector2(250, y), new Vector2(84, 34), Pencil),
                };
            }

            // Loadout is used through its type name, so without the removal in OnDestroy the
            // handler would stay attached after this menu is destroyed.
            Loadout.Changed += OnLoadoutChanged;
            return p;
        }

        void OnDestroy() => Loadout.Changed -= OnLoadoutChanged;

        void OnLoadoutChanged()
        {
            // Changes made while the armory is hidden are not drawn here; OpenArmory redraws
            // through SelectSlot when the page is shown again.
            if (_armory != null && _armory.visible) RefreshArmory(rebuildRows: false);
        }

        public void OpenArmory() => OpenArmory(_main);

        void OpenArmory(Page from)
        {
            // A null source falls back to the main page, so CloseArmory always has a page to
            // return to.
            _armoryFrom = from ?? _main;
            Go(_armoryFrom, _armory);
            // The showcase needs a camera to hang off.
            var cam = GameDirector.I != null && GameDirector.I.PCam != null ? GameDirector.I.PCam.cam : Camera.main;
            if (_showcase == null && cam != null) _showcase = WeaponShowcase.Create(cam);
            if (_showcase != null) _showcase.gameObject.SetActive(true);
            // Reselects the last slot so that reopening shows the same tab, redrawn with fresh
            // data.
            SelectSlot(_slot);
        }

        public void CloseArmory()
        {
            if (_showcase != null) _showcase.gameObject.SetActive(false);
            // Writes any pending PlayerPrefs changes to disk when the armory is left.
            PlayerPrefs.Save();
            Go(_armory, _armoryFrom ?? _main);
            // If it was opened from the pause page, put the right gun back in the hand.
            var gd = GameDirector.I;
            if (_armoryFrom == _pause && gd != null && gd.Holder != null) gd.Holder.Build();
        }

        bool KnifeTab => _slot == 3;

        public void SelectSlot(int slot)
        {
            // Out-of-range input is pinned to a valid tab; for example 5 becomes 3, the knife tab.
            _slot = Mathf.Clamp(slot, 0, 3);
            for (int i = 0; i < _slotTabs.Length; i++)
                _slotTabs[i].ForceHover = i == _slot;
            RefreshArmory(rebuildRows: true);
        }

        void CycleWeapon(int dir)
        {
            // Knives wrap around: with 4 knives, stepping back from index 0 gives (0 - 1 + 4) % 4
            // = 3. An unknown KnifeId leaves idx at 0, and if ids repeat the last match wins.
            if (KnifeTab)
            {
                var knives = KnifeCatalog.Knives;
                int idx = 0;
                for (int i = 0; i < knives.Count; i++) if (knives[i].id == Loadout.KnifeId) idx = i;
                Loadout.KnifeId = knives[(idx + dir + knives.Count) % knives.Count].id;
                GameAudio.Play2D("swing", 0.35f, 0.08f, 1.2f);
                return;
            }
            // The pool holds only weapons that fit the slot's sidearm or non-sidearm kind.
            var pool = WeaponCatalog.ForSlot(Loadout.SlotIsSidearm(_slot)).ToList();
            // FindIndex returns -1 when the current id is missing; with n weapons, +1 then gives
            // (−1 + 1 + n) % n = 0 and -1 gives n - 2.
            int at = pool.FindIndex(w => w.id == Loadout.WeaponId(_slot));
            var next = pool[(at + dir + pool.Count) % pool.Count];
            Loadout.SetWeapon(_slot, next.id);
            GameAudio.Play2D("draw", 0.4f, 0.08f, 1.1f);
        }

        void RefreshArmory(bool rebuildRows)
        {
            if (KnifeTab) { RefreshKnife(); return; }
            // The fills' parent is the stat card, so this turns the card back on for gun slots.
            for (int i = 0; i < _bars.Length; i++) _bars[i].fill.transform.parent.gameObject.SetActive(true);

            var def = Loadout.Def(_slot);
            _weaponName.text = def.displayName.ToLowerInvariant();
            _weaponCategory.text = def.category;
            _weaponBlurb.text = def.blurb;
            _bigName.text = def.displayName.ToLowerInvariant();
            // Always lists slots 0 to 2, joined with a spaced dot, whichever tab is selected.
            _loadoutLine.text = string.Join("   ·   ", Enumerable.Range(0, 3)
                .Select(i => Loadout.SlotNames[i] + ": " + Loadout.Def(i).displayName.ToLowerInvariant()));

            // Destroy only takes effect later in the frame, so each child is also deactivated so
            // that it stops showing at once.
            for (int i = _attachRoot.childCount - 1; i >= 0; i--)
            {
                var go = _attachRoot.GetChild(i).gameObject;
                go.SetActive(false); // Unity removes it on a later frame, not now
                Destroy(go);
            }
            _attachRoot.name = def.id;

            // Strips follow the AttachmentSlot enum order and skip slots the weapon lacks, placed
            // at y 250, 158, 66 and so on.
            int y = 0;
            foreach (AttachmentSlot sl in Enum.GetValues(typeof(AttachmentSlot)))
            {
                if (!def.Has(sl)) continue;
                AttachmentRow(def, sl, new Vector2(0, 250 - y * 92));
                y++;
            }
            if (y == 0)
                Label(_attachRoot, "no attachments for this one", 28, TextAnchor.MiddleCenter,
                      Center, Center, new Vector2(0, 200), new Vector2(700, 40), Pencil);

            // Every choice rides on the gun as it is chosen.
            var cur = Loadout.Stats(def);
            // The baseline picks the first option of every attachment slot, so the ghost and the
            // delta compare against that choice.
            var bare = WeaponStats.Compute(def, def.options.ToDictionary(kv => kv.Key, kv => kv.Value[0]));
            for (int i = 0; i < Stats.Length; i++)
            {
                // Stats values are clamped to 0..1 because they drive fill amounts and positions
                // directly.
                float v = Mathf.Clamp01(Stats[i].value(cur));
                float b = Mathf.Clamp01(Stats[i].value(bare));
                // A floor of 0.02 keeps a sliver of bar showing even at zero.
                _bars[i].fill.fillAmount = Mathf.Max(0.02f, v);
                _bars[i].ghost.rectTransform.anchoredPosition =
                    new Vector2(-130f + BarW * b, _bars[i].ghost.rectTransform.anchoredPosition.y);
                // The tick shows only when the current value and the baseline differ by more than
                // 0.005.
                _bars[i].ghost.enabled = Mathf.Abs(v - b) > 0.005f;
                _bars[i].value.text = Stats[i].text(cur);
                float diff = v - b;
                // The delta text uses a smaller 0.003 threshold, so a difference between 0.003 and
                // 0.005 shows text without a tick.
                _bars[i].delta.text = Mathf.Abs(diff) < 0.003f ? "" : Stats[i].delta(cur, bare);
                // Higher than the baseline is drawn in Ink, and lower or equal in Pencil.
                _bars[i].delta.color = diff > 0 ? Ink : Pencil;
            }

            // The showcase gets the weapon and its current attachments on every refresh, so the 3D
            // gun matches the bars.
            if (_showcase != null) _showcase.Show(def, Loadout.Attachments(def));
        }
    }
}
