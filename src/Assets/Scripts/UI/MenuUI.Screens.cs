/*
 * Animates the menu's page cards every frame and builds and opens the end-of-run, match-over,
 * loading, pause and settings pages. Update eases each entry in _pages toward its visible flag,
 * moving, fading and tilting it, and enabling input only once the card is mostly in. Update also
 * applies pointer parallax to each layer, drives the background wash, handles map hotkeys and
 * shows or hides the custom cursor. Most Show methods call HideAllPages before showing one page,
 * so a single card stack is open. HandleBack checks pages in a fixed order to step back one level.
 */
using System;
using System.Collections.Generic;
using Graphite.Game;
using Graphite.Online;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;

namespace Graphite.UI
{
    /// <summary>
    /// Every screen of the game as a stack of graph paper cards. One page of
    /// cards is open at a time; they scale/fade in over the world. Uses
    /// UnityEngine.UI Text.
    /// </summary>
    public partial class MenuUI : SketchUIBehaviour
    {
        readonly List<(Text, Image)> _charCells = new List<(Text, Image)>();
        float _checkNameAt = -1f;
        AccountState _shownAccState = (AccountState)(-1);
        int _wantMap = -1;
        /// <summary>
        /// Per-row widget slots with eight entries each; an index selects one row's name, team,
        /// ping and buttons.
        /// </summary>
        readonly Text[] _rName = new Text[8], _rTeam = new Text[8], _rPing = new Text[8];
        readonly Button[] _rMute = new Button[8], _rTeamBtn = new Button[8];
        readonly Text[] _rMuteText = new Text[8];
        readonly Text[] _roomChat = new Text[9];

        void Update()
        {
            // Unscaled time keeps the cards animating while Time.timeScale is zero, for example
            // during pause.
            float dt = Time.unscaledDeltaTime;
            // The pointer source is chosen in this order: the virtual cursor position, then the
            // real mouse, then the screen center when there is no mouse.
            Vector2 mouse = PencilCursor.VirtualScreenPos ?? (Mouse.current != null
                                 ? Mouse.current.position.ReadValue()
                                 : new Vector2(Screen.width, Screen.height) * 0.5f);
            // Pointer relative to the screen center in a -1..1 space, with a
            // generous clamp so a press from the corner still shifts the cards.
            Vector2 target = new Vector2(mouse.x / Mathf.Max(1, Screen.width) * 2f - 1f,
                                         mouse.y / Mathf.Max(1, Screen.height) * 2f - 1f);
            // A corner press maps to about (1, 1), which has magnitude 1.414, so it is clamped to
            // roughly (0.99, 0.99) and is not cut off at 1.
            target = Vector2.ClampMagnitude(target, 1.4f);
            // Smoothing that does not depend on frame rate: at 60 fps, dt is about 0.0167, so the
            // pointer closes about 6.4% of the remaining gap each frame.
            _pointer = Vector2.Lerp(_pointer, target, 1f - Mathf.Exp(-4f * dt));
            PointerOffset = _pointer;

            float wash = 0f;
            foreach (var p in _pages)
            {
                // Progress t runs from 0 to 1 in 0.38 s while opening and from 1 back to 0 in 0.24
                // s while closing.
                float to = p.visible ? 1f : 0f;
                // Close faster than open.
                p.t = Mathf.MoveTowards(p.t, to, dt / (p.visible ? 0.38f : 0.24f));
                // OutBack with 1.10 overshoots slightly as the card lands. InCubic on a falling t
                // keeps the card close to rest at first, then speeds it away toward the from
                // offset.
                float eased = p.visible ? Ease.OutBack(p.t, 1.10f) : Ease.InCubic(p.t);
                // An opening card reaches full alpha at t = 0.625 (1 / 1.6), before it has fully
                // arrived; a closing card fades linearly with t.
                p.group.alpha = Mathf.Clamp01(p.visible ? p.t * 1.6f : p.t);
                p.rt.anchoredPosition = p.from * (1f - eased);
                // Card-in-the-wind rock: listing a little as it flies in/out.
                p.rt.localRotation = Quaternion.Euler(0, 0, (1f - eased) * (p.from.x >= 0 ? -2.2f : 2.2f));
                // A closing card stops taking clicks and raycasts as soon as visible turns false,
                // even though it is still on screen.
                bool interactive = p.visible && p.t > 0.6f;
                p.group.interactable = interactive;
                p.group.blocksRaycasts = interactive;
                // The object is deactivated only after the close animation has fully reached t =
                // 0.
                if (!p.visible && p.t <= 0f && p.rt.gameObject.activeSelf) p.rt.gameObject.SetActive(false);

                // The wash takes the strongest wash of all pages, scaled by each page's progress,
                // so overlapping pages do not add their wash together.
                wash = Mathf.Max(wash, p.wash * p.t);
                // Parallax: each layer follows the pointer, scaled by its depth.
                foreach (var L in p.layers)
                {
                    // Parallax amplitude is 22 by 14 pixels times depth. For example, pointer (1,
                    // 0) on a layer with depth 0.5 shifts it 11 px right and rotates it by -0.45
                    // degrees.
                    L.rt.anchoredPosition = L.rest
                                            + new Vector2(_pointer.x * 22f, _pointer.y * 14f) * L.depth;
                    L.rt.localRotation = Quaternion.Euler(0, 0, -_pointer.x * 0.9f * L.depth);
                }
            }

            if (_loading.visible)
                _loadingScribble.fillAmount = Mathf.Repeat(Time.unscaledTime * 1.4f, 1f);

            var c = _wash.color; c.a = wash; _wash.color = c;

            var kb = Keyboard.current;
            // Hotkeys work only when the maps page is mostly open (past the same 0.6 threshold as
            // input) and no random pick is in progress.
            if (_maps.visible && _maps.t > 0.6f && !_randomizing && kb != null)
            {
                // Digit n starts map n-1. The loop stops at the shorter of _mapCards and this
                // array, so at most six maps get keys.
                Key[] keys = { Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6 };
                for (int i = 0; i < _mapCards.Length && i < keys.Length; i++)
                    if (kb[keys[i]].wasPressedThisFrame)
                    {
                        _mapCards[i].Stamp();
                        GameDirector.I.StartMatch(_chosenMode, i);
                        // Break ensures a single match start per frame even if several digits are
                        // pressed together.
                        break;
                    }
                if (kb.rKey.wasPressedThisFrame) { _randomCard.Stamp(); StartCoroutine(Randomize()); }
            }

            bool openNow = IsOpen;
            // The custom cursor object follows IsOpen. The hardware cursor is hidden while a page
            // is open, unless the cursor is locked.
            if (_cursor.gameObject.activeSelf != openNow) _cursor.gameObject.SetActive(openNow);
            if (openNow && Cursor.lockState != CursorLockMode.Locked) Cursor.visible = false;
        }

        // ---------------------------------------------------------------- pages

        Page BuildGameOver()
        {
            var p = NewPage("GameOver", new Vector2(0, 80), 0.30f);
            var card = Scrap(p.rt, Center, Center, new Vector2(0, 40f), new Vector2(1040, 600f), 0.96f, 0.7f).rectTransform;
            Label(card, "Erased.", 190, TextAnchor.MiddleCenter, Center, Center, new Vector2(0, 150), new Vector2(1000, 230), Ink);
            _gameOverStats = Label(card, "", 44, TextAnchor.MiddleCenter, Center, Center, new Vector2(0, 22), new Vector2(1000, 90), Pencil);
            _gameOverDetail = Label(card, "", 30, TextAnchor.MiddleCenter, Center, Center, new Vector2(0, -50), new Vector2(1000, 44), Pencil);
            _gameOverBest = Label(card, "", 26, TextAnchor.MiddleCenter, Center, Center, new Vector2(0, -94), new Vector2(1000, 40), Pencil);
            _newBestStamp = Rect("NewBest", card, Center, Center, new Vector2(365, 222), new Vector2(300, 110));
            // The new-best stamp is tilted -11 degrees so it looks hand-pressed onto the card.
            _newBestStamp.localRotation = Quaternion.Euler(0, 0, -11f);
            Img(_newBestStamp, A.ring, Center, Center, Vector2.zero, new Vector2(290, 104), Ink, Image.Type.Simple);
            Label(_newBestStamp, "new best!", 56, TextAnchor.MiddleCenter, Center, Center, new Vector2(0, 4), new Vector2(290, 80), Ink);
            // The director is captured once when the page is built; the buttons call that
            // instance, not whatever GameDirector.I holds later.
            var director = GameDirector.I;
            p.first = MenuButton(card, "redraw", null, new Vector2(-320, -150), 52,
                                 () => director.PlayAgain());
            MenuButton(card, "another map", null, new Vector2(0, -150), 52,
                       () => director.PickAnotherMap());
            MenuButton(card, "main menu", null, new Vector2(320, -150), 52,
                       () => director.ReturnToMenu());
            return p;
        }

        Page BuildMatchOver()
        {
            var p = NewPage("MatchOver", new Vector2(0, 80), 0.4f);
            var card = Scrap(p.rt, Center, Center, new Vector2(0, 10), new Vector2(940, 990), 0.97f, -0.6f).rectTransform;
            _matchTitle = Label(card, "", 104, TextAnchor.MiddleCenter, Center, Center, new Vector2(0, 410), new Vector2(900, 130), Ink);
            _matchSub = Label(card, "", 34, TextAnchor.MiddleCenter, Center, Center, new Vector2(0, 334), new Vector2(900, 50), Pencil);
            Stroke(card, new Vector2(0, 300), 560, 9f, -0.6f);
            // Eight score rows, filled later by FillScoreboard in ShowMatchOver.
            _matchRows = BuildScoreRows(card, new Vector2(0, 250), 8);
            _matchDetail = Label(card, "", 28, TextAnchor.MiddleCenter, Center, Center, new Vector2(0, -322), new Vector2(900, 40), Pencil);
            var director = GameDirector.I;
            p.first = MenuButton(card, "play again", null, new Vector2(-300, -400), 46,
                                 () => director.PlayAgain());
            MenuButton(card, "another map", null, new Vector2(0, -400), 46,
                       () => director.PickAnotherMap());
            MenuButton(card, "main menu", null, new Vector2(300, -400), 46,
                       () => director.ReturnToMenu());
            return p;
        }

        Page BuildLoading()
        {
            var p = NewPage("Loading", new Vector2(0, -120), 1f);
            var card = Scrap(p.rt, Center, Center, new Vector2(0, 0), new Vector2(1000, 520), 1f, -0.8f).rectTransform;
            _loadingTitle = Label(card, "", 96, TextAnchor.MiddleCenter, Center, Center, new Vector2(0, 70), new Vector2(940, 120), Ink);
            _loadingSub = Label(card, "", 32, TextAnchor.MiddleCenter, Center, Center, new Vector2(0, -20), new Vector2(940, 44), Pencil);
            _loadingScribble = Img(card, A.ring, Center, Center, new Vector2(0, -130), new Vector2(110, 90), Ink, Image.Type.Filled);
            _loadingScribble.fillMethod = Image.FillMethod.Radial360;
            return p;
        }

        public void ShowLoading(string title)
        {
            _loadingTitle.text = title;
            // Random.Range with int arguments excludes the upper bound, so any index is valid.
            // LoadingQuips must not be empty.
            _loadingSub.text = LoadingQuips[UnityEngine.Random.Range(0, LoadingQuips.Length)];
            // All pages are hidden first so the loading card is the only one open.
            HideAllPages();
            Show(_loading, true);
            GameAudio.Play2D("page", 0.7f, 0.05f, 0.9f);
        }

        public void ShowMain()
        {
            HideAllPages();
            // The art-style picker comes before the main menu until a style has been chosen.
            Show(ArtStyle.Chosen ? _main : _style, true);
        }
        public void HideAll() => HideAllPages();

        public void ShowPause(bool show)
        {
            // Closing pause also closes settings, because settings can be opened from the pause
            // page.
            if (!show) { Show(_pause, false); Show(_settings, false); return; }
            var d = GameDirector.I;
            // Without a director the subtitle keeps its previous text.
            if (d != null) _pauseSub.text = d.Map.name.ToLowerInvariant() + "  ·  " + GameDirector.ModeName(d.Mode);
            // The armory shortcut is shown only in the shooting range mode.
            if (_pauseArmory != null) _pauseArmory.SetActive(d != null && d.Mode == GameDirector.GameMode.ShootingRange);
            Show(_pause, true);
        }

        public void ShowMaps(GameDirector.GameMode mode)
        {
            HideAllPages();
            _chosenMode = mode;
            _mapsSub.text = GameDirector.ModeName(mode) + "  ·  pick a map";
            RefreshMapRecords();
            Show(_maps, true);
        }

        public void ShowGameOver(int wave, int score, int kills, bool newBest = false,
                                 int bestWave = 0, int bestScore = 0)
        {
            _newBestStamp.gameObject.SetActive(newBest);
            // There are four cases. A new best with an earlier score shows the old best. A new
            // best with no earlier score shows "first run". Otherwise the best wave is the larger
            // of bestWave and wave. For example, bestWave 7, wave 9, bestScore 5000 gives "best
            // here: wave 9 · 5,000"; with no earlier score the text is empty.
            _gameOverBest.text = newBest
                ? (bestScore > 0 ? "old best: wave " + bestWave + "  ·  " + bestScore.ToString("N0") : "first run on this map")
                : bestScore > 0 ? "best here: wave " + Mathf.Max(bestWave, wave) + "  ·  " + bestScore.ToString("N0") : "";
            var d = GameDirector.I;
            _gameOverStats.text = (d != null ? d.Map.name.ToLowerInvariant() + "   ·   " : "")
                                  + "reached wave " + wave + "   ·   " + kills + " erased   ·   score " + score.ToString("N0");
            _gameOverDetail.text = MatchStats.I != null ? MatchStats.I.Summary() : "";
            HideAllPages();
            Show(_gameOver, true);
        }

        public void ShowMatchOver(FreeForAllMatch match)
        {
            var ranked = match.Ranked;
            var winner = match.Winner;
            var me = match.PlayerEntry;
            if (match.Teams)
            {
                // Teams are indexed 0 and 1, so 1 - me.team is always the opposing team.
                int mine = match.TeamKills[me.team], theirs = match.TeamKills[1 - me.team];
                bool won = match.WinnerTeam == me.team;
                // A negative WinnerTeam means no team won, so the title reads "Draw".
                _matchTitle.text = won ? "Your team wins!"
                    : match.WinnerTeam >= 0 ? "The " + FreeForAllMatch.TeamNames[match.WinnerTeam] + " win" : "Draw";
                _matchSub.text = FreeForAllMatch.TeamNames[me.team] + " " + mine + "  -  " + theirs + " " + FreeForAllMatch.TeamNames[1 - me.team]
                                 + "  ·  you: " + me.kills + " kills, " + me.deaths + " deaths";
            }
            else
            {
                bool youWon = winner != null && winner.isPlayer;
                // The place is 1-based from the ranked list. If the player entry is missing,
                // IndexOf returns -1 and the place becomes 0.
                int place = ranked.IndexOf(match.PlayerEntry) + 1;
                // Title precedence: the player won, then a named winner, then a draw, then "Time"
                // when the clock ran out with no winner.
                _matchTitle.text = youWon ? "You win!" : winner != null ? winner.name + " wins" : match.Draw ? "Draw" : "Time";
                _matchSub.text = youWon ? "first to the line  ·  " + winner.kills + " kills"
                    : winner == null && !match.Draw ? "nobody scored  ·  " + me.kills + " kills, " + me.deaths + " deaths"
                    : "you placed " + place + Ordinal(place) + "  ·  " + me.kills + " kills, " + me.deaths + " deaths";
            }
            FillScoreboard(_matchRows, match);
            _matchDetail.text = MatchStats.I != null ? MatchStats.I.Summary() : "";
            HideAllPages();
            Show(_matchOver, true);
        }

        /// <summary>
        /// Returns a suffix: 1, 2 and 3 get "st", "nd" and "rd"; every other value gets "th".
        /// </summary>
        static string Ordinal(int n) => n == 1 ? "st" : n == 2 ? "nd" : n == 3 ? "rd" : "th";

        /// <summary>
        /// Settings return to the main page if it is showing, otherwise to pause.
        /// </summary>
        public void OpenSettings() => OpenSettings(_main.visible ? _main : _pause);

        /// <summary>
        /// The return page is stored so Back can reopen it.
        /// </summary>
        void OpenSettings(Page from) { _settingsReturn = from; Show(from, false); Show(_settings, true); }

        /// <summary>
        /// Preferences are saved before leaving settings. With no stored return page, the main page
        /// is used.
        /// </summary>
        void Back() { PlayerPrefs.Save(); Show(_settings, false); Show(_settingsReturn ?? _main, true); }

        /// <summary>Esc/B walks one page up the card stack. Returns whether it did.</summary>
        public bool HandleBack()
        {
            // The order matters: open chat and online pages take priority, then settings, then the
            // map, play-kind, main chain. The maps page consumes the key during randomizing but
            // does not leave.
            if (ChatBox.IsOpen) { ChatBox.I.Close(); return true; }
            if (HandleOnlineBack()) return true;
            if (_settings.visible) { Back(); return true; }
            if (_maps.visible) { if (!_randomizing) Go(_maps, _play); return true; }
            if (_play.visible) { Go(_play, _playKind); return true; }
            if (_playKind.visible) { Go(_playKind, _main); return true; }
            if (_armory.visible) { CloseArmory(); return true; }
            if (_character.visible) { CloseCharacter(); return true; }
            if (_about.visible) { Go(_about, _main); return true; }
            return false;
        }
    }
}
