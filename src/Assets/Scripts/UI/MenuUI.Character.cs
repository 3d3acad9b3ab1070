/*
 * Builds and refreshes the menu's knife panel, the per-slot attachment cyclers and the character
 * page, and appends the online pages. The knife panel and the attachment rows both draw into
 * `_attachRoot`, so each rebuild of that slot first clears what is there. On the character page,
 * every edit writes a new `CharacterLook.Current` through `SetLook`. The page and the model are
 * then updated from the `CharacterLook.Changed` handler, which calls `RefreshCharacter` only while
 * the page is visible. `SelectCharTab` rebuilds the option grid before refreshing, because the
 * refresh colours the grid's cells by option index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Graphite.Game;
using Graphite.Weapons;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Graphite.UI
{
    public partial class MenuUI : SketchUIBehaviour
    {
        /// <summary>Quick facts about the player's knife. Each row ends in a number as well
        /// as a gauge.</summary>
        private void RefreshKnife()
        {
            // Finds the knife's position in the catalogue for the "n/total" counter. If the id is
            // missing, `place` stays 0 and the counter reads 1/total. With duplicate ids the last
            // match wins.
            var knife = Loadout.Knife;
            var all = KnifeCatalog.Knives;
            int place = 0;
            for (int i = 0; i < all.Count; i++) if (all[i].id == knife.id) place = i;

            _weaponName.text = knife.displayName.ToLowerInvariant();
            _weaponCategory.text = $"{(knife.style == KnifeStyle.Stab ? "stabbing blade" : "slashing blade")}  ·  "
                                  + $"{place + 1}/{all.Count}";
            _weaponBlurb.text = knife.blurb;
            _bigName.text = knife.displayName.ToLowerInvariant();
            _loadoutLine.text = "quick melee on V  ·  F from behind for a takedown";

            // Reuse the slot the attachment gauges live in, but clear it first - a knife panel
            // and a scope panel do not share rows.
            for (int i = _attachRoot.childCount - 1; i >= 0; i--)
            {
                // Destroy only takes effect at the end of the frame, so the child is deactivated
                // first to hide it at once and keep it out of this frame's layout beside the new
                // rows.
                var child = _attachRoot.GetChild(i).gameObject;
                child.SetActive(false);
                Destroy(child);
            }
            _attachRoot.name = "knife";

            (string, float, string)[] rows =
            {
                ("reach",  Mathf.InverseLerp(1.6f, 2.6f, knife.reach),       $"{knife.reach:0.00} m"),
                ("speed",  Mathf.InverseLerp(0.75f, 0.35f, knife.swingTime), $"{knife.swingTime:0.00} s"),
                ("damage", Mathf.InverseLerp(60f, 150f, knife.damage),       $"{Mathf.RoundToInt(knife.damage)}"),
            };

            // `InverseLerp` clamps to 0..1, so stats outside the ranges give an empty or full
            // gauge. Speed runs from 0.75 down to 0.35, so a shorter swing fills more: swingTime
            // 0.55 gives (0.55-0.75)/(0.35-0.75) = 0.5. Reach 2.1 and damage 105 also give 0.5.
            for (int i = 0; i < rows.Length; i++)
            {
                // Rows stack 70 apart from the top: y = 250, 180, 110.
                float y = 250 - i * 70;
                var row = Rect($"Knife {rows[i].Item1}", _attachRoot, Center, Center, new Vector2(0, y), new Vector2(820, 60));
                Label(row, rows[i].Item1, 32, TextAnchor.MiddleRight, Center, new Vector2(1, 0.5f),
                      new Vector2(-150, 0), new Vector2(220, 44), Pencil);
                // track
                Img(row, A.stroke, Center, new Vector2(0, 0.5f), new Vector2(-130, -2), new Vector2(380, 10), new Color(Pencil.r, Pencil.g, Pencil.b, 0.35f));
                // fill
                var fill = Img(row, A.hatchFill, Center, new Vector2(0, 0.5f), new Vector2(-130, 0), new Vector2(380, 18), Ink, Image.Type.Filled);
                fill.fillMethod = Image.FillMethod.Horizontal;
                // The 0.04 floor keeps a sliver of fill visible even when a stat sits at or below
                // the bottom of its range.
                fill.fillAmount = Mathf.Max(0.04f, rows[i].Item2);
                // number
                Label(row, rows[i].Item3, 28, TextAnchor.MiddleLeft, Center, new Vector2(0, 0.5f), new Vector2(270, 0), new Vector2(160, 40), Ink);
            }

            // the takedown move the knife does from behind - the same cycler weapon
            // attachments use, because there is still one choice to change
            int cur = 0;
            // `cur` is the index of the selected takedown. It stays 0 if `SelectedId` matches
            // nothing, and `opts[cur]` below needs at least one option.
            var opts = TakedownMoves.Options;
            for (int i = 0; i < opts.Count; i++) if (opts[i].id == TakedownMoves.SelectedId) cur = i;

            // A faint rule drawn above the takedown block separates it from the stat rows.
            Stroke(_attachRoot, new Vector2(0, 50), 640, 4f, 0.3f, Pencil);
            var move = Rect("Takedown", _attachRoot, Center, Center, new Vector2(0, -20), new Vector2(820, 110));
            Label(move, "takedown", 30, TextAnchor.MiddleRight, Center, new Vector2(1, 0.5f),
                  new Vector2(-218, 22), new Vector2(200, 40), Pencil);
            // These three labels are kept in locals so both arrow lambdas can rewrite them in
            // place without rebuilding the panel.
            Text moveName = Label(move, opts[cur].displayName.ToLowerInvariant(), 38, TextAnchor.MiddleCenter, Center, Center,
                                  new Vector2(70, 24), new Vector2(420, 46), Ink);
            Text moveBlurb = Label(move, opts[cur].blurb, 22, TextAnchor.MiddleCenter, Center, Center,
                                   new Vector2(70, -14), new Vector2(560, 28), Pencil);
            Text moveCount = Label(move, (cur + 1) + "/" + opts.Count, 20, TextAnchor.MiddleRight, Center, new Vector2(1, 0.5f),
                                   new Vector2(-218, -10), new Vector2(120, 26), Pencil);
            Label(move, "F from behind an enemy who hasn't seen you", 22, TextAnchor.MiddleCenter, Center, Center,
                  new Vector2(70, -48), new Vector2(620, 28), Pencil);
            // Both arrow lambdas capture the same `cur`, so stepping left and right stays
            // consistent within this panel.
            ArrowButton(move, "<", new Vector2(-150, 24), () =>
            {
                // Adding Count before the modulo keeps the result non-negative, because C# `%`
                // keeps the sign of the dividend. With 3 moves, 0 steps to (0+3-1)%3 = 2.
                cur = (cur + opts.Count - 1) % opts.Count;
                // The choice is written straight to `TakedownMoves.SelectedId`, so it takes effect
                // without any separate save step on this page.
                TakedownMoves.SelectedId = opts[cur].id;
                moveName.text = opts[cur].displayName.ToLowerInvariant();
                moveBlurb.text = opts[cur].blurb;
                moveCount.text = (cur + 1) + "/" + opts.Count;
            });
            ArrowButton(move, ">", new Vector2(290, 24), () =>
            {
                cur = (cur + 1) % opts.Count;
                TakedownMoves.SelectedId = opts[cur].id;
                moveName.text = opts[cur].displayName.ToLowerInvariant();
                moveBlurb.text = opts[cur].blurb;
                moveCount.text = (cur + 1) + "/" + opts.Count;
            });

            // Lets outside code add its own rows to the knife panel after the built-in ones. The
            // null-conditional skips the call when nothing is subscribed.
            KnifeExtras?.Invoke(_attachRoot);

            // Hides the container of every gauge in `_bars`, since the knife shows its own rows
            // instead.
            foreach (var b in _bars) b.fill.transform.parent.gameObject.SetActive(false);
            if (_showcase != null) _showcase.ShowKnife(knife);
        }

        #region Attachments

        /// <summary>
        /// Builds one slot's cycler inside `_attachRoot` at `pos`. The choices come from the
        /// weapon's option list for that slot, and the current pick comes from `Loadout`.
        /// </summary>
        private void AttachmentRow(WeaponDef def, AttachmentSlot slot, Vector2 pos)
        {
            var row = Rect($"Row {slot}", _attachRoot, Center, Center, pos, new Vector2(820, 88));
            Label(row, slot.ToString().ToLowerInvariant(), 30, TextAnchor.MiddleRight, Center, new Vector2(1, 0.5f),
                  new Vector2(-218, 12), new Vector2(200, 40), Pencil);

            var ids = def.options[slot];
            var current = Loadout.Attachment(def, slot);
            // `info` is null for an id the catalogue does not know. The name label then shows the
            // raw id and the blurb is left empty.
            var info = WeaponCatalog.Attachment(current);

            // Value and description stack in the middle, the cycler arrows sit out at the ends.
            var name = Label(row, info != null ? info.name : current, 38, TextAnchor.MiddleCenter, Center, Center,
                             new Vector2(70f, 14f), new Vector2(420f, 46f), Ink);
            var blurb = Label(row, info != null ? info.blurb : "", 22, TextAnchor.MiddleCenter, Center, Center,
                              new Vector2(70f, -22f), new Vector2(560f, 28f), Pencil);
            var count = Label(row, "", 20, TextAnchor.MiddleCenter, Center, Center,
                              new Vector2(330, -22), new Vector2(80, 26), Pencil);

            // `Array.IndexOf` returns -1 when the saved attachment is not among this slot's ids.
            // `Max` clamps that case to the first option.
            int index = Mathf.Max(0, Array.IndexOf(ids, current));
            // A slot with one option shows no counter and, below, gets no arrows.
            count.text = ids.Length > 1 ? (index + 1) + "/" + ids.Length : "";

            // single-option slots are fixed gear
            if (ids.Length > 1)
            {
                // Both arrows and `Refresh` share the local `index`, so the row keeps its own
                // position between clicks.
                ArrowButton(row, "<", new Vector2(-150, 12), () => { index = (index + ids.Length - 1) % ids.Length; Refresh(); });
                ArrowButton(row, ">", new Vector2(290, 12), () => { index = (index + 1) % ids.Length; Refresh(); });
            }

            void Refresh()
            {
                // Saves the pick to `Loadout` before updating the labels. Unknown ids fall back to
                // showing the id itself.
                Loadout.SetAttachment(def, slot, ids[index]);
                var picked = WeaponCatalog.Attachment(ids[index]);
                name.text = picked != null ? picked.name : ids[index];
                blurb.text = picked != null ? picked.blurb : "";
                count.text = (index + 1) + "/" + ids.Length;
            }
        }

        #endregion
        #region Character

        public CharacterShowcase CharacterPreview => _charShowcase;
        /// <summary>
        /// True only once the page has been built and is showing.
        /// </summary>
        public bool CharacterOpen => _character != null && _character.visible;

        /// <summary>
        /// Builds the character page once, with its tab buttons, option picker, option grid, two
        /// swatch rows, note and action buttons. `RefreshCharacter` fills in the text later.
        /// </summary>
        private Page BuildCharacter()
        {
            var page = NewPage("Character", new Vector2(-110f, 0f), 0f);

            // one torn paper sheet holds the page's settings
            var scrap = Scrap(page.rt, Center, Center, new Vector2(-418f, -4f), new Vector2(830f, 1066f),
                              0.97f, 0.5f);
            var paper = scrap.rectTransform;

            // Header and settings on the paper
            Label(paper, "character", 88, TextAnchor.MiddleCenter, Center, Center,
                  new Vector2(0f, 466f), new Vector2(700f, 104f), Ink);
            Stroke(paper, new Vector2(0f, 410f), 360f, 10f, -0.6f, Ink);

            _charTabButtons = new SketchButton[CharTabs.Length];
            for (int c = 0; c < CharTabs.Length; c++)
            {
                int tab = c;
                // Tabs sit five per row, 156 apart and 56 lower per row. Tab 6 lands at x =
                // -312+156 = -156, y = 356-56 = 300.
                var p = new Vector2(-312 + (c % 5) * 156, 356 - (c / 5) * 56);
                // `tab` is a per-iteration copy, so each button selects its own tab instead of the
                // loop's final value.
                _charTabButtons[c] = MenuButton(paper, CharTabs[c].name, null, p, 36, () => SelectCharTab(tab));
                _charTabButtons[c].GetComponent<RectTransform>().sizeDelta = new Vector2(150, 52);
            }

            Stroke(paper, new Vector2(0f, 270f), 700f, 4f, 0.3f, Pencil);

            _charPicker = Rect("Picker", paper, Center, Center, new Vector2(0f, 222f), new Vector2(780f, 80f));
            ArrowButton(_charPicker, "<", new Vector2(-330f, 2f), () => StepCharOption(-1));
            ArrowButton(_charPicker, ">", new Vector2( 330f, 2f), () => StepCharOption(1));
            _charOption = Label(_charPicker, "", 52, TextAnchor.MiddleCenter, Center, Center,
                                new Vector2(0f, 6f), new Vector2(560f, 62f), Ink);
            _charCount = Label(_charPicker, "", 22, TextAnchor.MiddleCenter, Center, Center,
                               new Vector2(0f, -30f), new Vector2(200f, 28f), Pencil);

            _charGrid = Rect("Options", paper, Center, Center, new Vector2(0f, 62f), new Vector2(780f, 230f));

            _swatchA = SwatchRowAt(paper, new Vector2(0f, -118f));
            _swatchB = SwatchRowAt(paper, new Vector2(0f, -244f));

            _charNote = Label(paper, "", 22, TextAnchor.MiddleCenter, Center, Center,
                              new Vector2(0f, -352f), new Vector2(760f, 30f), Pencil);

            page.first = MenuButton(paper, "back", null, new Vector2(-250f, -440f), 50, CloseCharacter);
            MenuButton(paper, "randomize", null, new Vector2(0f, -440f), 50, RandomizeLook);
            MenuButton(paper, "reset", null, new Vector2(250f, -440f), 50, () => SetLook(CharacterLook.PlayerDefault));
            // The three bottom buttons are found by object name. These strings must match the
            // names `MenuButton` gives, or the buttons keep their default size.
            foreach (var b in paper.GetComponentsInChildren<SketchButton>())
                if (b.name == "Button back" || b.name == "Button randomize" || b.name == "Button reset")
                    b.GetComponent<RectTransform>().sizeDelta = new Vector2(230, 64);

            // Big name and the line beneath it stay outside the paper, beside the model
            _charBigName = Label(page.rt, "", 76, TextAnchor.MiddleCenter, Center, Center,
                                 new Vector2(430f, 470f), new Vector2(780f, 96f), Ink, true);
            _charLine = Label(page.rt, "", 24, TextAnchor.MiddleCenter, Center, Center,
                              new Vector2(430f, 412f), new Vector2(800f, 34f), Ink, true);
            Label(page.rt, "drag to turn it round", 22, TextAnchor.MiddleCenter, Center, Center,
                  new Vector2(430f, 380f), new Vector2(600f, 30f), Pencil, true);

            // This is a subscription to a static event, which can outlive this object.
            // `OnLookChanged` removes it once the menu is gone.
            CharacterLook.Changed += OnLookChanged;

            return page;
        }

        private void OnLookChanged()
        {
            // the event outlives the menu when its scene is unloaded - unsubscribe then
            if (this == null) { CharacterLook.Changed -= OnLookChanged; return; }
            // Look changes made while the page is closed are not drawn here. Opening the page
            // refreshes it through `SelectCharTab`.
            if (_character != null && _character.visible) RefreshCharacter();
        }

        /// <summary>
        /// Builds a label, one clickable dot per palette colour, and a ring that marks the chosen
        /// colour. Which tint a click changes is read from `row.tint` at click time.
        /// </summary>
        private SwatchRow SwatchRowAt(RectTransform parent, Vector2 pos)
        {
            var row = new SwatchRow { root = Rect("Swatches", parent, Center, Center, pos, new Vector2(780f, 90f)) };
            row.label = Label(row.root, "", 26, TextAnchor.MiddleLeft, Center, new Vector2(0, 0.5f),
                              new Vector2(-376f, 26f), new Vector2(740f, 34f), Pencil);

            // the palette on two rows
            int count = CharacterLook.PaletteCount;
            row.dots = new Image[count];
            // Splits the palette over two lines, with the first line taking the extra colour: 9
            // colours give perRow = 5, so lines of 5 and 4.
            int perRow = Mathf.CeilToInt(count / 2f);
            for (int i = 0; i < count; i++)
            {
                int colour = i;
                int line = i / perRow, place = i % perRow;
                // Centres each line on perRow. With perRow 5, x runs -92, -46, 0, 46, 92, and the
                // second line is 42 lower.
                var p = new Vector2(-46f * (perRow - 1) * 0.5f + 46f * place, -10 - line * 42);
                var spot = Rect($"Swatch {CharacterLook.Palette[i].name}", row.root, Center, Center, p, new Vector2(44f, 42f));

                // The almost transparent image gives the whole 44×42 spot a graphic to receive
                // clicks, not just the dot.
                spot.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0.001f);
                var dot = Img(spot, A.dot, Center, Center, Vector2.zero, new Vector2(36f, 36f), CharacterLook.Palette[i].col);
                Img(spot, A.ring, Center, Center, Vector2.zero, new Vector2(40f, 40f), new Color(Ink.r, Ink.g, Ink.b, 0.55f));

                var btn = spot.gameObject.AddComponent<Button>();
                btn.targetGraphic = spot.GetComponent<Image>();
                btn.transition = Selectable.Transition.None;
                // `colour` is copied per iteration so each dot passes its own palette index.
                btn.onClick.AddListener(() => PickCharColour(row, colour));
                row.dots[i] = dot;
            }

            // The ring is added after all the dots so it draws above them. `FillSwatches` moves it
            // onto the chosen spot.
            row.ring = Img(row.root, A.ring, Center, Center, Vector2.zero, new Vector2(50f, 50f), Ink);
            return row;
        }

        public void OpenCharacter()
        {
            Go(_main, _character);

            // Uses the game director's camera when there is one and otherwise falls back to
            // `Camera.main`. If neither exists, the page opens without a model.
            var cam = GameDirector.I != null && GameDirector.I.PCam != null ? GameDirector.I.PCam.cam : Camera.main;
            // The showcase is created once and then reused on later opens. Later opens only
            // reactivate it.
            if (_charShowcase == null && cam != null) _charShowcase = CharacterShowcase.Create(cam);
            if (_charShowcase != null) _charShowcase.gameObject.SetActive(true);

            // Reselecting the stored tab rebuilds the grid and refreshes everything from the
            // current look.
            SelectCharTab(_charTab);
        }

        public void CloseCharacter()
        {
            if (_charShowcase != null) _charShowcase.gameObject.SetActive(false);
            Go(_character, _main);
        }

        public void SelectCharTab(int tab)
        {
            // Clamps the tab so an out-of-range index from a caller still selects the first or
            // last tab.
            _charTab = Mathf.Clamp(tab, 0, CharTabs.Length - 1);
            for (int i = 0; i < _charTabButtons.Length; i++)
                _charTabButtons[i].ForceHover = i == _charTab;
            // The grid has to be rebuilt before the refresh, because `RefreshCharacter` highlights
            // cells by index in `_charCells`.
            BuildCharGrid();
            RefreshCharacter();
        }

        private void BuildCharGrid()
        {
            for (int i = _charGrid.childCount - 1; i >= 0; i--)
            {
                var child = _charGrid.GetChild(i).gameObject;
                child.SetActive(false);
                Destroy(child);
            }
            _charCells.Clear();

            var tab = CharTabs[_charTab];
            // Tabs without a part are colour-only. They hide the option picker and show a short
            // explanation instead of a grid.
            _charPicker.gameObject.SetActive(tab.part != null);
            if (tab.part == null)
            {
                Label(_charGrid, "the body's colour, and an accent that every piece\ncan pick up - stripes, bands, soles, laces, trims",
                      30, TextAnchor.MiddleCenter, Center, Center, new Vector2(0f, 40f), new Vector2(760f, 120f), Pencil);
                return;
            }

            // left to right, top to bottom - every option visible, current one drawn
            // dark and framed, no cycling to discover what exists
            var names = CharacterLook.Names(tab.part.Value);
            // More than 12 options switch to 4 columns, and more than 16 use shorter cells. 14
            // options give 4 columns of width 195, height 50 and 4 rows, with row 0 at y = 75 and
            // row 3 at y = -75.
            int columns = names.Length > 12 ? 4 : 3;
            float w = 780f / columns;
            float h = names.Length > 16 ? 44f : 50f;
            int rows = (names.Length + columns - 1) / columns;

            for (int i = 0; i < names.Length; i++)
            {
                int option = i;
                int col = i % columns, row = i / columns;
                // Column centres start at the grid's left edge, x = -390. Rows are centred
                // vertically around the grid's middle.
                var p = new Vector2(-390f + w * (col + 0.5f), (rows - 1) * h * 0.5f - row * h);
                var cell = Rect($"Option {names[i]}", _charGrid, Center, Center, p, new Vector2(w - 6f, h - 2f));

                cell.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0.001f);
                var frame = Img(cell, A.ring, Center, Center, new Vector2(0, 1),
                                new Vector2(Mathf.Min(w + 8f, names[i].Length * 13.5f + 44f), h + 4f), Ink);

                var text = Label(cell, names[i], 28, TextAnchor.MiddleCenter, Center, Center, Vector2.zero, new Vector2(w, h), Pencil);

                var btn = cell.gameObject.AddComponent<Button>();
                btn.targetGraphic = text;
                // The button's tint multiplies the label's own Ink or Pencil colour. Hover darkens
                // it, and selection leaves it unchanged.
                var colors = btn.colors;
                colors.normalColor = Color.white;
                colors.highlightedColor = new Color(0.55f, 0.55f, 0.55f, 1f);
                colors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
                colors.selectedColor = Color.white;
                btn.colors = colors;
                btn.onClick.AddListener(() => SetCharOption(option));
                // The cell list is in option order, so list index i is option i when
                // `RefreshCharacter` highlights the chosen cell.
                _charCells.Add((text, frame));
            }
        }

        private void StepCharOption(int dir)
        {
            var tab = CharTabs[_charTab];
            if (tab.part == null) return;
            var names = CharacterLook.Names(tab.part.Value);
            // Wraps in both directions: stepping back from option 0 with 5 names gives (0-1+5)%5 =
            // 4.
            SetCharOption((CharacterLook.Current.Get(tab.part.Value) + dir + names.Length) % names.Length);
        }

        private void SetCharOption(int option)
        {
            var tab = CharTabs[_charTab];
            // Colour-only tabs have no part to set, so picks on them are ignored.
            if (tab.part == null) return;

            var look = CharacterLook.Current;
            // The modified look only takes effect when `SetLook` assigns it back to `Current`.
            look.Set(tab.part.Value, option);

            GameAudio.Play2D("draw", 0.4f, 0.08f, 1.15f);
            SetLook(look);
        }

        private void PickCharColour(SwatchRow row, int colour)
        {
            var look = CharacterLook.Current;
            look.Set(row.tint, colour);
            GameAudio.Play2D("ui", 0.5f, 0.08f, 1f);
            SetLook(look);
        }

        private void RandomizeLook()
        {
            // `Random.Range` with ints excludes the maximum, so the seed falls between 1 and
            // `int.MaxValue - 1`.
            SetLook(CharacterLook.Random(UnityEngine.Random.Range(1, int.MaxValue)));
            GameAudio.Play2D("page", 0.5f, 0.06f, 1.2f);
        }

        // Changes go through CharacterLook.Current; the page and the model pick them up
        // from CharacterLook.Changed.
        private static void SetLook(CharacterLook look) => CharacterLook.Current = look;

        private void RefreshCharacter()
        {
            var look = CharacterLook.Current;
            var tab = CharTabs[_charTab];

            // For a part tab, the picker label, counter, big name and grid highlight all come from
            // the option index stored in the current look.
            if (tab.part.HasValue)
            {
                var names = CharacterLook.Names(tab.part.Value);
                int option = look.Get(tab.part.Value);
                _charOption.text = names[option];
                _charCount.text = (option + 1) + " / " + names.Length;
                _charBigName.text = tab.name + ":  " + names[option];

                for (int i = 0; i < _charCells.Count; i++)
                {
                    _charCells[i].Item1.color = i == option ? Ink : Pencil;
                    // Only the chosen cell draws in Ink and shows its frame. The rest fall back to
                    // Pencil with no frame.
                    _charCells[i].Item2.enabled = i == option;
                }
            }
            else
            {
                // Colour-only tabs use the body colour's palette name as the big name.
                _charBigName.text = CharacterLook.Palette[look.body].name;
            }

            // Each swatch row hides itself when the tab defines no tint for it.
            FillSwatches(_swatchA, tab.tintA, tab.labelA, look);
            FillSwatches(_swatchB, tab.tintB, tab.labelB, look);

            _charLine.text = Summary(look);
            // The note is only shown outside the pastel style.
            _charNote.text = ArtStyle.IsPastel ? "" : "colours show in the pastel style  ·  in graphite they're drawn as greys";

            if (_charShowcase != null) _charShowcase.Show(look);
        }

        private void FillSwatches(SwatchRow row, CharacterLook.Tint? tint, string label, CharacterLook look)
        {
            // Hidden rows return early and keep their previous `row.tint`.
            row.root.gameObject.SetActive(tint != null);
            if (tint == null) return;

            // Storing the tint here decides which part of the look the row's dots change on the
            // next click.
            row.tint = tint.Value;
            int current = look.Get(tint.Value);
            row.label.text = label + "  ·  " + CharacterLook.Palette[current].name;
            // Each dot sits at the centre of its spot, so the spot's position places the ring. The
            // spots and the ring share `row.root` as parent, so both positions are in the same
            // space.
            row.ring.rectTransform.anchoredPosition = row.dots[current].rectTransform.parent.GetComponent<RectTransform>().anchoredPosition;
        }

        private static string Summary(CharacterLook l)
        {
            // Head and face are always listed. Every other piece appears only when it is not None,
            // each enum value being cast to index its name array.
            var parts = new List<string>
            {
                CharacterLook.HeadNames[(int)l.head] + " head",
                CharacterLook.FaceNames[(int)l.face],
            };
            if (l.hat != CharacterLook.Hat.None) parts.Add(CharacterLook.HatNames[(int)l.hat]);
            if (l.mask != CharacterLook.Mask.None) parts.Add(CharacterLook.MaskNames[(int)l.mask]);
            if (l.jacket != CharacterLook.Jacket.None) parts.Add(CharacterLook.JacketNames[(int)l.jacket]);
            if (l.shirt != CharacterLook.Shirt.None) parts.Add(CharacterLook.ShirtNames[(int)l.shirt]);
            if (l.pants != CharacterLook.Pants.None) parts.Add(CharacterLook.PantsNames[(int)l.pants]);
            if (l.gloves != CharacterLook.Gloves.None) parts.Add(CharacterLook.GloveNames[(int)l.gloves] + " gloves");
            if (l.shoes != CharacterLook.Shoes.None) parts.Add(CharacterLook.ShoeNames[(int)l.shoes]);
            // Example: a look with a hat, gloves and nothing else joins as head, face, hat and
            // "<glove> gloves", separated by "  ·  ".
            return string.Join("  ·  ", parts);
        }

        #endregion
        public int CharacterTabCount => CharTabs.Length;
        /// <summary>
        /// Clamped like `SelectCharTab`, so any index maps to a real tab name.
        /// </summary>
        public string CharacterTabName(int tab) => CharTabs[Mathf.Clamp(tab, 0, CharTabs.Length - 1)].name;

        #region Online

        // The online pages join the page list after the local ones, and the driver is added last.
        private void BuildOnline()
        {
            _account = BuildAccount();
            _multi = BuildMultiplayer();
            _searching = BuildSearching();
            _room = BuildRoom();
            _voice = BuildVoice();
            // The five online pages are added after the pages already built, in the order they are
            // built above.
            _pages = _pages.Concat(new[] { _account, _multi, _searching, _room, _voice }).ToArray();

            BuildBadge();
            // The driver is added once all pages and the badge exist, and it is handed this menu.
            gameObject.AddComponent<OnlineMenuDriver>().menu = this;
        }
        #endregion
    }
}
