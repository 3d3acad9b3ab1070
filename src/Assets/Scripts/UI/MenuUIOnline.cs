/*
 * Builds and drives the online part of the menu: the account page (sign-in and create forms, the
 * emailed-code step, the signed-in view), the multiplayer lobby, the main-menu badge, and the
 * moves between these and the searching, room and voice pages. The Build methods create the
 * widgets and keep them in fields. TickBadge and TickAccount read Account and NetSession on each
 * call and write text or toggle objects only when a value differs. Page choice depends on
 * NetSession.I.Phase. Return targets are kept in _multiReturn and _voiceReturn, and
 * HandleOnlineBack uses them to route back.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Graphite.Game;
using Graphite.Online;

namespace Graphite.UI
{
    // === MenuUIOnline.cs ====================================================
    /*
    =====================
    |                   |
    |    multiplayer    |
    |    -----------    |
    |  FFA  |  TDM      |
    |   <   map   >     |
    |  find match       |
    |  back             |
    |                   |
    =====================
*/

    public partial class MenuUI
    {
        /// <summary>
        /// Opens whichever online page matches the session, so coming back to multiplayer resumes a
        /// room or a running search instead of showing the lobby again.
        /// </summary>
        public void ShowMultiplayer()
        {
            // The return page is recorded only when arriving from outside the three online pages.
            // Moving between lobby, searching and room therefore never sets one of them as the
            // place back leads to. It is the play-kind page if that was visible, otherwise the
            // main menu.
            if (!_multi.visible && !_searching.visible && !_room.visible) _multiReturn = _playKind.visible ? _playKind : _main;
            HideAllPages();
            var s = NetSession.I;
            // Room phase shows the room, Connecting shows the searching page, and a missing
            // session or any other phase shows the lobby form.
            if (s != null && s.Phase == SessionPhase.Room) Show(_room, true);
            else if (s != null && s.Phase == SessionPhase.Connecting) Show(_searching, true);
            else Show(_multi, true);
        }

        public void ShowOnline() { ShowMultiplayer(); }

        public void ShowAccount()
        {
            HideAllPages();
            // Sets a sentinel that differs from the -2 TickAccount uses for the unconfigured case.
            // The next tick then sees a state change and redoes which panel is visible, clears the
            // code field and rebuilds the not-set-up text.
            _shownAccState = (AccountState)(-1);
            Show(_account, true);
        }

        public void ShowSearching()
        {
            HideAllPages();
            Show(_searching, true);
        }

        public void ShowOnlineRoom()
        {
            HideAllPages();
            Show(_room, true);
        }

        public void ShowVoiceSettings()
        {
            // Back from voice settings returns to whichever of settings, room or main is found
            // visible first, checked in that order.
            var from = _settings.visible ? _settings : _room.visible ? _room : _main;
            _voiceReturn = from;
            Go(from, _voice);
        }

        void VoiceSettingsButton(Transform sheet)
        {
            // The settings sheet's own entry to voice chat, so back from voice always leads to
            // settings.
            MenuButton(sheet, "voice chat", null, new Vector2(-420f, -440f), 44, () =>
            {
                _voiceReturn = _settings;
                Go(_settings, _voice);
            });
        }

        // ------ back ---------------------------------------------------------

        bool HandleOnlineBack()
        {
            // Returns true when the back press was used. A null voice page means these pages were
            // never built, so nothing here can be visible.
            if (_voice == null) return false;
            if (_voice.visible)
            {
                // While a key rebind is waiting, back only cancels the rebind and stays on the
                // page.
                if (_rebinding) { _rebinding = false; return true; }
                // Voice preferences are written to disk when the page is left.
                PlayerPrefs.Save();
                Go(_voice, _voiceReturn ?? _main);
                return true;
            }
            if (_account.visible) { Go(_account, _main); return true; }
            if (_multi.visible) { Go(_multi, _multiReturn ?? _main); return true; }
            // The search is cancelled before leaving, so the session does not keep looking for a
            // match with no page showing it.
            if (_searching.visible) { NetSession.I?.CancelSearch(); Go(_searching, _multi); return true; }
            // Leaving the room page also leaves the room, and the player lands on the lobby form.
            if (_room.visible) { NetSession.I?.Leave(); Go(_room, _multi); return true; }
            return false;
        }

        // ------ a text button -------------------------------------------------

        (Button, UnityEngine.UI.Text) TextButton(Transform parent, string text, Vector2 pos, int size, float width,
                                                 Action onClick)
        {
            // The hit area is a little taller than the font: for example, size 40 gives a 56-high
            // rect and a 50-high label.
            var rect = Rect("TextButton " + text, parent, Center, Center, pos, new Vector2(width, size + 16));
            var img = rect.gameObject.AddComponent<Image>();
            // A near-invisible Image still catches clicks across the whole rect, so the padding
            // around the text is clickable too.
            img.color = new Color(1f, 1f, 1f, 0.001f);
            var btn = rect.gameObject.AddComponent<Button>();
            var label = Label(rect, text, size, TextAnchor.MiddleCenter, Center, Center,
                              Vector2.zero, new Vector2(width, size + 10), Color.white);
            // The label is the tint target, so the ColorBlock below colours the text. Because the
            // label is white, the tint colours show exactly.
            btn.targetGraphic = label;
            var colors = btn.colors;
            colors.normalColor = Ink;
            colors.highlightedColor = new Color(0.45f, 0.45f, 0.45f);
            colors.pressedColor = new Color(0.7f, 0.7f, 0.7f);
            colors.selectedColor = Ink;
            colors.disabledColor = new Color(0.6f, 0.6f, 0.6f, 0.5f);
            btn.colors = colors;
            btn.onClick.AddListener(() =>
            {
                // The click sound plays before the caller's action, so it is heard even if the
                // action hides this page.
                GameAudio.Play2D("ui", 0.45f, 0.04f, 1f);
                onClick();
            });
            return (btn, label);
        }

        /// <summary>
        /// Writes only on a real change. The Tick methods call these every time, and this stops
        /// them rewriting unchanged text.
        /// </summary>
        static void SetText(Text t, string s) { if (t != null && t.text != s) t.text = s; }
        static void SetLabel(SketchButton b, string s) { if (b == null) return; var t = b.GetComponentInChildren<Text>(true); if (t != null && t.text != s) t.text = s; }
        /// <summary>
        /// SetActive is called only when the state actually differs, and a null component is
        /// ignored.
        /// </summary>
        static void Active(Component c, bool on) { if (c != null && c.gameObject.activeSelf != on) c.gameObject.SetActive(on); }

        /// <summary>
        /// Used inside onEndEdit handlers to tell submitting with Enter or numpad Enter apart from
        /// simply losing focus.
        /// </summary>
        static bool EnterPressed => Keyboard.current != null &&
            (Keyboard.current.enterKey.wasPressedThisFrame || Keyboard.current.numpadEnterKey.wasPressedThisFrame);

        // ------ the badge on the main menu ----------------------------------------

        void BuildBadge()
        {
            // Top-right anchor and pivot, so the offsets below are measured in from the screen's
            // top-right corner.
            var mid = new Vector2(1f, 1f);
            Scrap(_main.rt, mid, mid, new Vector2(-26f, -22f), new Vector2(600f, 136f), 0.92f, -0.9f);

            // The two lines are filled in by TickBadge from the current state.
            var btn = MenuButton(_main.rt, "-", "-", new Vector2(-290f, -84f), 44,
                                 () => { if (Account.SignedIn && NetSession.I != null && NetSession.I.Phase != SessionPhase.Offline) ShowMultiplayer(); else ShowAccount(); },
                                 anchor: mid);
            btn.name = "Button account";
            // The button's first Text child is taken as the name line and the second as the
            // subtitle. If there are fewer, the missing ones stay null, and SetText skips them.
            var texts = btn.GetComponentsInChildren<UnityEngine.UI.Text>(true);
            _badgeName = texts.Length > 0 ? texts[0] : null;
            _badgeSub = texts.Length > 1 ? texts[1] : null;
        }

        void TickBadge()
        {
            // Does nothing before the badge exists or while the main menu is hidden.
            if (_badgeName == null || !_main.visible) return;
            // The unconfigured case is checked first, so signed-in state is never shown when
            // online is not set up.
            if (!Account.Configured) { SetText(_badgeName, "online"); SetText(_badgeSub, "not set up yet  ·  see ONLINE_SETUP.md"); return; }
            if (Account.SignedIn)
            {
                SetText(_badgeName, Account.Username.ToLowerInvariant());
                var s = NetSession.I;
                // Being in a session takes priority over Connecting. Any other phase, or no
                // session, offers to find a match.
                SetText(_badgeSub, s != null && s.InSession ? "in a match  ·  back to the lobby"
                             : s != null && s.Phase == SessionPhase.Connecting ? "finding a match..."
                             : "multiplayer  ·  find a match");
            }
            else if (Account.Busy) { SetText(_badgeName, "online"); SetText(_badgeSub, Account.Status ?? "..."); }
            else { SetText(_badgeName, "sign in"); SetText(_badgeSub, "or create an account to play online"); }
        }

        // ------ account -------------------------------------------------------

        Page BuildAccount()
        {
            // The account page has four mutually exclusive panels (not set up, form, code, signed
            // in), switched by TickAccount, plus shared status, error and back controls.
            var page = NewPage("Account", new Vector2(110, 0), 0.35f);
            var sheet = Scrap(page.rt, Center, Center, new Vector2(0, -6),
                              new Vector2(1120, 980), 0.97f, 0.4f);
            var parent = sheet.rectTransform;

            Label(parent, "account", 92, TextAnchor.MiddleCenter, Center, Center,
                  new Vector2(0, 410), new Vector2(800, 110), Ink);
            // Short underline drawn beneath the title.
            Stroke(parent, new Vector2(0, 350), 320, 11, -0.6f, Ink);

            // ---- not configured ---------------------------------------------------------------------
            _accNotSet = Rect("NotSet", parent, Center, Center, Vector2.zero, new Vector2(1000, 700));
            Label(_accNotSet, "online isn't set up yet", 56, TextAnchor.MiddleCenter, Center, Center,
                  new Vector2(0, 240), new Vector2(980, 70), Ink);
            _accNotSetText = Label(_accNotSet, "", 30, TextAnchor.UpperCenter, Center, Center,
                  new Vector2(0, 30), new Vector2(900, 300), Pencil);
            _accNotSetText.horizontalOverflow = HorizontalWrapMode.Wrap;

            // ---- sign in / create -------------------------------------------------------------------
            _accForm = Rect("Form", parent, Center, Center, Vector2.zero, new Vector2(1000, 700));
            // Tabs only switch mode through SetCreating. Their hover highlight marks the active
            // one.
            _tabSignIn = MenuButton(_accForm, "sign in", null, new Vector2(-190, 268),
                                    50, () => SetCreating(false));
            _tabCreate = MenuButton(_accForm, "create account", null, new Vector2(210, 268),
                                    50, () => SetCreating(true));

            _inUser = SketchInput.Create(_accForm, "username", new Vector2(0, 160), 620, 40,
                                          "3-16 letters, numbers or _", contentType: InputField.ContentType.Standard,
                                          characterLimit: 16, purpose: "username");
            _inUser.onValidateInput += NameChar;                 // only legal characters typeable
            _accNameHint = Label(_accForm, "", 26, TextAnchor.MiddleLeft, Center, Center,
                                 new Vector2(330, 152), new Vector2(200, 40), Pencil);

            _inEmail = SketchInput.Create(_accForm, "email", new Vector2(0, 60), 620, 40,
                                          "you@example.com", contentType: InputField.ContentType.EmailAddress,
                                          characterLimit: 120, purpose: "email");
            _inPass = SketchInput.Create(_accForm, "password", new Vector2(0, -40), 620, 40,
                                         "at least 8 characters", contentType: InputField.ContentType.Password,
                                         characterLimit: 72, purpose: "password");
            // Enter in the password field submits the form. Tabbing away or clicking elsewhere
            // does not.
            _inPass.onEndEdit.AddListener(_ => { if (EnterPressed) SubmitForm(); });

            // one of these two is live at a time, depending on the tab
            _btnSignIn = MenuButton(_accForm, "sign in", null, new Vector2(0, -160), 64,
                                    SubmitForm);
            _btnCreate = MenuButton(_accForm, "create account", null, new Vector2(0, -160),
                                    64, SubmitForm);
            _accFormNote = Label(_accForm, "", 26, TextAnchor.MiddleCenter, Center, Center,
                                 new Vector2(0, -232), new Vector2(980, 36), Pencil);

            // ---- the 6-digit email code -------------------------------------------------------------
            _accCode = Rect("Code", parent, Center, Center, Vector2.zero, new Vector2(1000, 700));
            Label(_accCode, "check your email", 62, TextAnchor.MiddleCenter, Center, Center,
                  new Vector2(0, 250), new Vector2(980, 80), Ink);
            _accCodeSub = Label(_accCode, "", 30, TextAnchor.MiddleCenter, Center, Center,
                  new Vector2(0, 186), new Vector2(980, 40), Pencil);
            // The code field accepts only integers and centres both the typed text and the
            // placeholder.
            _inCode = SketchInput.Create(_accCode, "code", new Vector2(0, 80), 420, 66, "123456",
                                         contentType: InputField.ContentType.IntegerNumber,
                                         characterLimit: 10);
            _inCode.textComponent.alignment = TextAnchor.MiddleCenter;
            ((Text)_inCode.placeholder).alignment = TextAnchor.MiddleCenter;
            // Enter in the code field verifies right away. The verify button below does the same.
            _inCode.onEndEdit.AddListener(_ => { if (EnterPressed) Account.Verify(_inCode.text); });
            MenuButton(_accCode, "verify", null, new Vector2(0, -50), 64,
                       () => Account.Verify(_inCode.text));
            MenuButton(_accCode, "send a new code", null, new Vector2(0, -140), 40, Account.Resend);
            MenuButton(_accCode, "use a different account", null, new Vector2(0, -212), 40, () =>
            {
                // Cancels the pending code step and clears the field, so an old code is not shown
                // when the field next appears.
                Account.Cancel();
                _inCode.text = "";
            });

            // ---- signed in --------------------------------------------------------------------------
            _accSignedIn = Rect("SignedIn", parent, Center, Center, Vector2.zero, new Vector2(1000, 700));
            Label(_accSignedIn, "signed in as", 30, TextAnchor.MiddleCenter, Center, Center,
                  new Vector2(0, BarW), new Vector2(980, 40), Pencil);
            _accName = Label(_accSignedIn, "", 76, TextAnchor.MiddleCenter, Center, Center,
                  new Vector2(0, 206), new Vector2(980, 90), Ink);
            _accEmail = Label(_accSignedIn, "", 28, TextAnchor.MiddleCenter, Center, Center,
                  new Vector2(0, 128), new Vector2(980, 40), Pencil);
            MenuButton(_accSignedIn, "multiplayer", "pick a mode and a map, find a match",
                       new Vector2(0, 40), 66, ShowMultiplayer);
            _inNewName = SketchInput.Create(_accSignedIn, "newname", new Vector2(-120, -96), 420,
                                            36, "new username", contentType: InputField.ContentType.Standard,
                                            characterLimit: 16, purpose: "change your username");
            _inNewName.onValidateInput += NameChar;
            // Enter in the new-name field asks Account to change the username. The change button
            // next to it does the same.
            _inNewName.onEndEdit.AddListener(_ => { if (EnterPressed) Account.ChangeUsername(_inNewName.text); });
            TextButton(_accSignedIn, "change", new Vector2(190, -100), 40,
                       160, () => Account.ChangeUsername(_inNewName.text));
            MenuButton(_accSignedIn, "log out", null, new Vector2(0, -196), 46, Account.LogOut);

            // ---- shared status / error lines ---------------------------------------------------------
            _accStatus = Label(parent, "", 30, TextAnchor.MiddleCenter, Center, Center,
                               new Vector2(0, -296), new Vector2(1040, 40), Pencil);
            _accError = Label(parent, "", 28, TextAnchor.UpperCenter, Center, Center,
                              new Vector2(0, -324), new Vector2(1040, 80), Ink);
            _accError.horizontalOverflow = HorizontalWrapMode.Wrap;
            _accError.lineSpacing = 0.9f;

            // This back button becomes the page's first selectable.
            page.first = MenuButton(parent, "back", null, new Vector2(0, -440), 52,
                                    () => Go(_account, _main));
            // The page starts on the sign-in tab, and this also sets the field positions and note
            // text for that tab.
            SetCreating(false);
            return page;
        }

        /// <summary>
        /// Filters each typed character. Returning '\0' makes the InputField drop it. For example,
        /// 'x', '7' and '_' pass, while '-', ' ' and 'é' are rejected.
        /// </summary>
        static char NameChar(string text, int index, char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_'
                ? c : '\0';
        }

        /// <summary>
        /// Switches the form between sign-in and create-account modes and keeps _creating, which
        /// SubmitForm, the name check and tab order read.
        /// </summary>
        void SetCreating(bool creating)
        {
            _creating = creating;
            _tabSignIn.ForceHover = !creating;
            _tabCreate.ForceHover = creating;
            // The username field and its hint exist only when creating an account. Only one submit
            // button is active at a time.
            Active(_inUser, creating);
            Active(_accNameHint, creating);
            Active(_btnSignIn, !creating);
            Active(_btnCreate, creating);
            // without a username field the rows shift up
            _inEmail.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, creating ? 60 : 150);
            _inPass.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, creating ? -40 : 40);
            // The note depends on both the tab and whether the config requires an emailed login
            // code. Sign-in without a code shows no note.
            var code = OnlineConfig.I.requireLoginCode;
            SetText(_accFormNote, creating
                ? code ? "we'll email you a 6-digit code to check it's you"
                       : "pick a password you'll remember - nothing gets emailed"
                : code ? "then we'll email you a 6-digit login code" : "");
            // A saved email fills the field only if it is empty, so anything already typed is
            // never overwritten.
            if (string.IsNullOrEmpty(_inEmail.text)) _inEmail.text = Account.SavedEmail;
        }

        void SubmitForm()
        {
            // Create mode sends username, email and password. Sign-in sends only email and
            // password, ignoring the username field.
            if (_creating) Account.SignUp(_inUser.text, _inEmail.text, _inPass.text);
            else Account.LogIn(_inEmail.text, _inPass.text);
        }

        void TickAccount()
        {
            // Nothing is updated while the account page is hidden.
            if (!_account.visible) return;
            var configured = Account.Configured;
            // When online is not configured, the real account state is ignored and -2 stands in
            // for it, so configured and unconfigured never compare equal.
            var state = configured ? Account.State : (AccountState)(-2);
            // Panel visibility and one-time resets run only on a state change, not every tick.
            if (state != _shownAccState)
            {
                _shownAccState = state;
                Active(_accNotSet, !configured);
                Active(_accForm, configured && state == AccountState.SignedOut);
                Active(_accCode, configured && (state == AccountState.NeedsSignupCode || state == AccountState.NeedsLoginCode));
                Active(_accSignedIn, configured && state == AccountState.SignedIn);
                if (state == AccountState.NeedsSignupCode || state == AccountState.NeedsLoginCode)
                {
                    // On entering a code step, old input is cleared and the cursor is placed in
                    // the code field.
                    _inCode.text = "";
                    Focus(_inCode);
                }
                // The password is cleared once sign-in succeeds, so it does not stay in the form
                // after logging out.
                if (state == AccountState.SignedIn) _inPass.text = "";
                if (!configured)
                {
                    // Lists each missing config item as its own bullet line.
                    var missing = OnlineConfig.I.Missing();
                    _accNotSetText.text = "still to do:\n" + string.Join("\n", missing.Select(m => "·  " + m))
                        + "\n\nthe steps are in ONLINE_SETUP.md in the project folder.\n"
                        + "the rest of the game works offline as usual.";
                }
            }
            if (configured && state == AccountState.SignedIn)
            {
                SetText(_accName, Account.Username);
                SetText(_accEmail, Account.Email ?? "");
            }
            if (state == AccountState.NeedsSignupCode || state == AccountState.NeedsLoginCode)
            {
                SetText(_accCodeSub, (state == AccountState.NeedsSignupCode
                    ? "to finish signing up, type the code we sent to "
                    : "to log in, type the code we sent to ") + (Account.Email ?? "your email"));
            }

            // While busy, an animated tail of one to three dots is added, changing three times a
            // second. For example, at time 1.5 the value is 4 % 3 = 1, giving two dots.
            SetText(_accStatus, Account.Busy ? (Account.Status ?? "...") + "  " + new string('.', 1 + ((int)(Time.unscaledTime * 3f)) % 3)
                                             : (Account.Status ?? ""));
            SetText(_accError, Account.Error ?? "");

            // live username check - only while signing up, debounced so it doesn't hammer the server
            if (_creating && state == AccountState.SignedOut && configured)
            {
                var n = _inUser.text.Trim();
                // Each edit to the trimmed name resets a 0.6-second timer. Meanwhile a
                // valid-looking name shows "..." and an invalid one shows the format rule, with no
                // server call.
                if (n != _checkedName)
                {
                    _checkedName = n;
                    _checkNameAt = Time.unscaledTime + 0.6f;
                    SetText(_accNameHint, n.Length == 0 ? "" : Account.ValidUsername(n) ? "..." : "3-16 a-z 0-9 _");
                }
                // Fires once the timer runs out, and -1 disarms it. Typing "abc" at time 10 with
                // no further edits sends one check at 10.6.
                if (_checkNameAt > 0 && Time.unscaledTime >= _checkNameAt)
                {
                    _checkNameAt = -1;
                    CheckName(n);
                }
            }

            // tab moves between the fields
            var kb = Keyboard.current;
            // Tab cycles focus through the visible fields and wraps around. For example, with the
            // password focused in create mode, at=2 and (2+1)%3=0 moves to the username. If no
            // field is focused, nothing happens.
            if (kb != null && kb.tabKey.wasPressedThisFrame)
            {
                var order = _creating ? new[] { _inUser, _inEmail, _inPass } : new[] { _inEmail, _inPass };
                var at = Array.FindIndex(order, f => f.isFocused);
                if (at >= 0) Focus(order[(at + 1) % order.Length]);
            }
        }

        /// <summary>
        /// Runs a username availability check. Invalid names never reach the server.
        /// </summary>
        async void CheckName(string name)
        {
            if (!Account.ValidUsername(name)) return;
            var result = await Account.CheckUsername(name);
            // After the await, the menu may have been destroyed, or the user may have typed a
            // different name. Either way the result is dropped, so a late reply never overwrites
            // the hint for the current text.
            if (this == null || _checkedName != name) return;
            // True shows "free!", false shows "taken", and a null result clears the hint.
            SetText(_accNameHint, result.Item1 == true ? "free!" : result.Item1 == false ? "taken" : "");
        }

        static void Focus(InputField f)
        {
            // Inactive fields are skipped, so focus never goes to a panel or field that is hidden.
            if (f == null || !f.gameObject.activeInHierarchy) return;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(f.gameObject);
            f.ActivateInputField();
        }

        // ------ multiplayer -----------------------------------------------------

        Page BuildMultiplayer()
        {
            // The lobby page has a blocked panel (no account) and the mode and map form. The error
            // line and back button are always present.
            var page = NewPage("Multiplayer", new Vector2(110, 0), 0.35f);
            var sheet = Scrap(page.rt, Center, Center, new Vector2(0, -6),
                              new Vector2(1240, 960), 0.97f, -0.4f);
            var parent = sheet.rectTransform;

            Label(parent, "multiplayer", 96, TextAnchor.MiddleCenter, Center, Center,
                  new Vector2(0, 396), new Vector2(900, 110), Ink);
            Stroke(parent, new Vector2(0, 336), 380, 11, 0.6f, Ink);
            _multiSub = Label(parent, "", 28, TextAnchor.MiddleCenter, Center, Center,
                              new Vector2(0, 296), new Vector2(1100, 40), Pencil);

            // ---- blocked (no account) ---------------------------------------------------------------
            _multiBlocked = Rect("Blocked", parent, Center, Center, Vector2.zero, new Vector2(1100, 600));
            _multiBlockedText = Label(_multiBlocked, "", 34, TextAnchor.MiddleCenter, Center, Center,
                                      new Vector2(0, 80), new Vector2(1060, 300), Ink);
            _multiBlockedText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _multiBlockedButton = MenuButton(_multiBlocked, "sign in", "or create an account",
                                             new Vector2(0, -130), 60, ShowAccount);

            // ---- the lobby form -----------------------------------------------------------------------
            _multiBody = Rect("Body", parent, Center, Center, Vector2.zero, new Vector2(1100, 700));

            Label(_multiBody, "mode", 34, TextAnchor.MiddleCenter, Center, Center,
                  new Vector2(0, 226), new Vector2(400, 44), Pencil);
            // The mode buttons only record the choice. Nothing is sent until find match.
            _modeFfa = MenuButton(_multiBody, NetConst.ModeNames[0], ModeBlurbs[0],
                                  new Vector2(-260, 150), 54, () => _wantMode = OnlineMode.FreeForAll);
            _modeTdm = MenuButton(_multiBody, NetConst.ModeNames[1], ModeBlurbs[1],
                                  new Vector2(260, 150), 54, () => _wantMode = OnlineMode.TeamDeathmatch);

            Label(_multiBody, "map", 34, TextAnchor.MiddleCenter, Center, Center,
                  new Vector2(0, 50), new Vector2(400, 44), Pencil);
            var mapRow = Rect("Map picker", _multiBody, Center, Center,
                              new Vector2(0, -6), new Vector2(700, 64));
            _multiMap = Label(mapRow, "", 50, TextAnchor.MiddleCenter, Center, Center,
                              new Vector2(0, 2), new Vector2(520, 64), Ink);
            // Each arrow plays the click sound and then steps the map choice one way, wrapping
            // around.
            ArrowButton(mapRow, "<", new Vector2(-300, 0), () =>
            {
                GameAudio.Play2D("ui", 0.5f, 0.04f, 1f);
                StepMap(-1);
            });
            ArrowButton(mapRow, ">", new Vector2(300, 0), () =>
            {
                GameAudio.Play2D("ui", 0.5f, 0.04f, 1f);
                StepMap(1);
            });

            // The find match button also becomes the page's first selectable.
            var find = MenuButton(_multiBody, "find match", "joins the fastest server with room for you",
                                  new Vector2(0, -140), 78, StartSearch);
            find.name = "Button find match";
            page.first = find;
            _multiError = Label(parent, "", 30, TextAnchor.UpperCenter, Center, Center,
                                new Vector2(0, -280), new Vector2(1100, 80), Ink);
            _multiError.horizontalOverflow = HorizontalWrapMode.Wrap;

            // Back goes to the remembered return page, or to the main menu if none was set.
            MenuButton(parent, "back", null, new Vector2(0, -410), 52,
                       () => Go(_multi, _multiReturn ?? _main));
            return page;
        }

        /// <summary>
        /// Cycles _wantMap through -1 and every map index, so there are Count + 1 positions. Adding
        /// n keeps the sum non-negative when stepping back. With 3 maps (n=4), stepping back from
        /// -1 gives (0-1+4)%4=3, so _wantMap becomes 2. Stepping forward from 2 gives
        /// (2+1+1+4)%4=0, so it becomes -1 again.
        /// </summary>
        void StepMap(int step)
        {
            int n = MapLibrary.Count + 1;
            int i = (_wantMap + 1 + step + n) % n;
            _wantMap = i - 1;
        }

        void StartSearch()
        {
            var s = NetSession.I;
            // Does nothing without a session or when not signed in.
            if (s == null || !Account.SignedIn) return;
            // A player already in a room is taken to it instead of starting another search.
            if (s.Phase == SessionPhase.Room) { Go(_multi, _room); return; }
            // Any other non-offline phase means a search or connection is already running, so only
            // the searching page is shown and FindMatch is not called again.
            if (s.Phase != SessionPhase.Offline) { Go(_multi, _searching); return; }
            // Only from the offline phase does a new search start, with the chosen mode and map.
            s.FindMatch(_wantMode, _wantMap);
            Go(_multi, _searching);
        }
    }
}
