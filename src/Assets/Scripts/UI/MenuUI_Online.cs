/*
 * Builds and updates the online half of the menu: the multiplayer page, the match search screen,
 * the waiting room, voice settings, the solo mode picker and the solo/multiplayer picker. Each
 * Build method creates a page's widgets once and stores them in fields. TickOnline then runs every
 * page tick, and each tick reads NetSession.I, VoiceChat.I, OnlineChat and Account to rewrite
 * texts, colours and visibility. The ticks also move between pages when the session phase changes:
 * Connecting leads to the search screen, Room leads to the waiting room, and Offline leads back to
 * the multiplayer page. Room rows and their mute buttons agree on which player each row shows
 * because both sort the player list with RoomOrder.
 */
using System.Collections.Generic;
using System.Linq;
using Graphite.Game;
using Graphite.Online;
using UnityEngine;
using UnityEngine.UI;

namespace Graphite.UI
{
    /// <summary>
    /// The online front door: sign-in, matchmaking, the waiting room, and the voice
    /// page, plus the solo/multiplayer picker and the solo mode screen.
    ///
    /// The pages read Graphite.Online.NetSession / VoiceChat state each tick.
    /// </summary>
    public partial class MenuUI
    {
        /// <summary>
        /// Number of player rows built in the room list. TickRoom fills rows 0 to 7 from the sorted
        /// player list, so any player past the eighth is not shown. The row arrays are indexed up
        /// to this count.
        /// </summary>
        const int RoomListped = 8;

        /// <summary>The map cards, for the local leaderboard's status line.</summary>
        public SketchCard[] MapCards => _mapCards;
        public bool Randomizing => _randomizing;

        // ---------------------------------------------------------------------
        // ticking
        // ---------------------------------------------------------------------

        /// <summary>Multiplayer opens from the play screen, since that's where solo is chosen.</summary>
        private void OpenMultiplayerPage(ref bool handled)
        {
            handled = true;
            var s = NetSession.I;
            // Records the picker page the player came from, then chooses the page by session
            // phase. A session already in a room opens the room, a connecting one opens the search
            // screen, and no session or any other phase opens the multiplayer page.
            _multiReturn = _playKind;
            if (s != null && s.Phase == SessionPhase.Room)
                Go(_playKind, _room);
            else if (s != null && s.Phase == SessionPhase.Connecting)
                Go(_playKind, _searching);
            else Go(_playKind, _multi);
        }

        private void TickMulti()
        {
            // Does nothing while the page is hidden, so its fields are only refreshed while
            // someone can see them.
            if (!_multi.visible)
                return;
            var cfg = OnlineConfig.I;
            string body = null;
            bool needsSignIn = false;
            // Blocking messages have a priority. Missing account or UGS setup wins first, and not
            // being signed in comes second. Only the second case gets a sign-in button.
            if (!Account.Configured || !OnlineConfig.UgsLinked)
            {
                // Each missing setup item goes on its own line, prefixed with a middle dot.
                var missing = cfg.Missing();
                body = "multiplayer isn't set up yet:\n" +
                       string.Join("\n", missing.Select(m => "\u00b7  " + m)) +
                       "\n\nsee ONLINE_SETUP.md in the project folder";
            }
            else if (!Account.SignedIn)
            {
                body = "sign in to your Graphite account to play online";
                needsSignIn = true;
            }

            // A non-null body means the blocked panel replaces the normal page body. The blocked
            // text is only written when that panel is shown.
            Active(_multiBlocked, body != null);
            Active(_multiBody, body == null);
            Active(_multiBlockedButton, needsSignIn);
            if (body != null)
                SetText(_multiBlockedText, body);

            // The subtitle is empty while signed out, so it never shows a username that isn't
            // there.
            SetText(_multiSub, Account.SignedIn
                ? "playing as " + Account.Username.ToLowerInvariant() +
                  "  \u00b7  up to " + OnlineConfig.I.maxPlayers + " players a match"
                : "");
            // ForceHover keeps the chosen mode's card drawn as highlighted even when the pointer
            // is elsewhere.
            _modeFfa.ForceHover = _wantMode == OnlineMode.FreeForAll;
            _modeTdm.ForceHover = _wantMode == OnlineMode.TeamDeathmatch;
            // A negative _wantMap means no map preference. Otherwise it is used directly as an
            // index into MapLibrary.Maps.
            SetText(_multiMap, _wantMap < 0
                ? "any map"
                : MapLibrary.Maps[_wantMap].name.ToLowerInvariant());

            var s = NetSession.I;
            // Session errors only show while the session is Offline. A null error becomes an empty
            // line.
            SetText(_multiError, s != null && s.Phase == SessionPhase.Offline ? s.Error ?? "" : "");
        }

        // ---------------------------------------------------------------------
        // finding a match
        // ---------------------------------------------------------------------

        private Page BuildSearching()
        {
            // The search sheet's spinner is a filled ring image, and TickSearching animates it
            // every tick.
            var p = NewPage("Searching", new Vector2(0f, -90f), 0.45f);
            var sheet = Scrap(p.rt, Center, Center, new Vector2(0f, 0f), new Vector2(1100f, 640f),
                alpha: 0.98f, rot: 0.6f).rectTransform;

            _searchTitle = Label(sheet, "finding a match", 92, TextAnchor.MiddleCenter,
                Center, Center, new Vector2(0f, 210f), new Vector2(1000f, 110f));
            Stroke(sheet, new Vector2(0f, 150f), 420f, 11f, -0.6f);
            _searchSub = Label(sheet, "", 34, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(0f, 104f), new Vector2(1000f, 46f), Pencil);

            // The ring uses Filled with Radial360, so fillAmount draws an arc of the ring rather
            // than the whole image.
            _searchSpinner = Img(sheet, A.ring, Center, Center, new Vector2(0f, -6f), new Vector2(120f, 100f),
                type: Image.Type.Filled);
            _searchSpinner.fillMethod = Image.FillMethod.Radial360;
            _searchClock = Label(sheet, "", 36, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(0f, -8f), new Vector2(200f, 50f));
            _searchStatus = Label(sheet, "", 30, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(0f, -100f), new Vector2(1000f, 40f), Pencil);
            _searchNotice = Label(sheet, "", 26, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(0f, -146f), new Vector2(1000f, 36f));

            // Cancel asks the session to stop searching and returns to the multiplayer page at
            // once, without waiting for the phase to change.
            var cancel = MenuButton(sheet, "cancel", null, new Vector2(0f, -236f), 56,
                () => { NetSession.I?.CancelSearch(); Go(_searching, _multi); });
            cancel.name = "Button cancel search";
            p.first = cancel;
            return p;
        }

        private void TickSearching()
        {
            var s = NetSession.I;
            // Without a session there is nothing to show, and the page is left as it is.
            if (s == null)
                return;
            // a session that starts connecting while the multiplayer or main page is up:
            // take over and show the search screen until we're in the room.
            if (!_searching.visible)
            {
                // When a search starts while the multiplayer or main page is up, the search screen
                // takes over on its own.
                if (s.Phase == SessionPhase.Connecting && (_multi.visible || _main.visible))
                    ShowSearching();
                return;
            }
            // Once the session reaches the room, the search screen hands over to the waiting room.
            if (s.Phase == SessionPhase.Room)
            {
                Go(_searching, _room);
                return;
            }
            // A session that drops back to Offline returns to the multiplayer page, where
            // TickMulti shows its error.
            if (s.Phase == SessionPhase.Offline)
            {
                Go(_searching, _multi);
                return;
            }

            // The map index is clamped into the library's range before indexing, so an
            // out-of-range value shows the nearest map instead of throwing. A negative value shows
            // "any map".
            SetText(_searchSub, NetConst.ModeNames[(int)s.SearchMode] + "  \u00b7  " +
                (s.SearchMap < 0 ? "any map" : MapLibrary.Maps[Mathf.Clamp(s.SearchMap, 0, MapLibrary.Count - 1)].name.ToLowerInvariant()));
            // Elapsed search time in whole seconds, printed as minutes:seconds. For example, 125 s
            // gives 125 / 60 = 2 and 125 % 60 = 5, which prints "2:05".
            var secs = Mathf.FloorToInt(Time.unscaledTime - s.SearchStarted);
            SetText(_searchClock, (secs / 60) + ":" + (secs % 60).ToString("00"));
            SetText(_searchStatus, s.Status ?? "");
            SetText(_searchNotice, s.Notice ?? "");

            // the ring's fill grows and wraps, flipping direction, while the ring spins
            var t = Time.unscaledTime;
            // The fill wraps every 1/0.9 ≈ 1.11 s, and the direction flips on that same period
            // (half of 1/0.45 s). For example, at t = 1.0 the fill is 0.9 and clockwise; at t =
            // 1.2 the fill is 0.08 and counter-clockwise, so the arc seems to unwind. The ring
            // also turns at 140 degrees per second.
            _searchSpinner.fillAmount = Mathf.Repeat(t * 0.9f, 1f);
            _searchSpinner.fillClockwise = Mathf.Repeat(t * 0.45f, 1f) < 0.5f;
            _searchSpinner.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -t * 140f);
        }

        // ---------------------------------------------------------------------
        // the waiting room
        // ---------------------------------------------------------------------

        private Page BuildRoom()
        {
            // The room sheet holds a player list on the left and chat on the right. TickRoom fills
            // both every tick.
            var p = NewPage("Room", new Vector2(110f, 0f), 0.35f);
            var sheet = Scrap(p.rt, Center, Center, new Vector2(0f, -6f), new Vector2(1580f, 1000f),
                alpha: 0.97f, rot: 0.3f).rectTransform;

            _roomTitle = Label(sheet, "", 84, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(0f, 418f), new Vector2(1400f, 100f));
            Stroke(sheet, new Vector2(0f, 362f), 440f, 11f, -0.5f);
            _roomSub = Label(sheet, "", 30, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(0f, 326f), new Vector2(1400f, 40f), Pencil);
            _roomCountdown = Label(sheet, "", 46, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(-360f, 258f), new Vector2(760f, 60f));

            // room list on the left
            _roomPlayersHeader = Label(sheet, "", 36, TextAnchor.MiddleLeft, Center, Center,
                new Vector2(-500f, 186f), new Vector2(500f, 44f));
            Label(sheet, "ping", 24, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(-60f, 186f), new Vector2(120f, 36f), Pencil);
            // Rows sit 46 units apart, starting at y = 140. For example, the last row (i = 7) sits
            // at 140 − 322 = −182.
            for (var i = 0; i < RoomListped; i++)
            {
                // Each row's mute lambda needs its own copy of the index. The for-loop variable is
                // shared across iterations, so capturing i would leave every button with the final
                // value, 8.
                var row = i;
                var y = 140 - i * 46;
                _rName[i] = Label(sheet, "", 32, TextAnchor.MiddleLeft, Center, Center,
                    new Vector2(-490f, y), new Vector2(380f, 44f));
                // Every team button calls SwitchTeam with no row argument. TickRoom makes only the
                // local player's button interactable.
                var team = TextButton(sheet, "", new Vector2(-230f, y), 28, 150f,
                    () => NetSession.I?.SwitchTeam());
                _rTeamBtn[i] = team.Item1;
                _rTeam[i] = team.Item2;
                _rPing[i] = Label(sheet, "", 28, TextAnchor.MiddleCenter, Center, Center,
                    new Vector2(-60f, y), new Vector2(120f, 44f), Pencil);
                var mute = TextButton(sheet, "mute", new Vector2(60f, y), 26, 110f, () => ToggleMute(row));
                _rMute[i] = mute.Item1;
                _rMuteText[i] = mute.Item2;
            }

            // chat log + box on the right
            Label(sheet, "chat", 40, TextAnchor.MiddleLeft, Center, Center,
                new Vector2(470f, BarW), new Vector2(560f, 50f));
            Stroke(sheet, new Vector2(470f, 234f), 120f, 7f, 1f);
            // Chat lines are laid out 38 units apart, going down from y = 190.
            for (var i = 0; i < _roomChat.Length; i++)
                _roomChat[i] = Label(sheet, "", 26, TextAnchor.MiddleLeft, Center, Center,
                    new Vector2(480f, 190f - i * 38f), new Vector2(560f, 36f));
            _inRoomChat = SketchInput.Create(sheet, "roomchat", new Vector2(480f, -180f), 560f, 30,
                "say something...", InputField.ContentType.Standard, 160);
            // onEndEdit also fires when the field just loses focus. So the line is only sent if
            // Enter was pressed. After sending, the box is cleared and refocused so the next line
            // can be typed straight away.
            _inRoomChat.onEndEdit.AddListener(_ =>
            {
                if (!EnterPressed) return;
                OnlineChat.Send(_inRoomChat.text);
                _inRoomChat.text = "";
                Focus(_inRoomChat);
            });

            _roomResults = Label(sheet, "", 26, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(-360f, -276f), new Vector2(760f, 36f), Pencil);

            // Leave tells the session to leave and returns to the multiplayer page at once.
            var leave = MenuButton(sheet, "leave", null, new Vector2(-360f, -360f), 56,
                () => { NetSession.I?.Leave(); Go(_room, _multi); });
            leave.name = "Button leave match";
            // The room is recorded as the voice page's return target, so its back button comes
            // back to the room.
            MenuButton(sheet, "voice settings", null, new Vector2(470f, -268f), 40,
                () => { _voiceReturn = _room; Go(_room, _voice); });
            _roomVoice = Label(sheet, "", 26, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(470f, -322f), new Vector2(620f, 36f), Pencil);

            p.first = leave;
            return p;
        }

        /// <summary>
        /// The room list order: free-for-all by lobby id, team deathmatch by team then
        /// lobby id, so team-mates stay together.
        /// </summary>
        private static List<NetPlayer> RoomOrder(NetSession s)
        {
            // In free-for-all, rows are sorted by lobby id. In team deathmatch, rows are sorted by
            // team first and then id. For example, ids 3 and 1 on team 0 and id 2 on team 1 give
            // the order 1, 3, 2. A new list is built on every call.
            return s.Mode != OnlineMode.TeamDeathmatch
                ? s.Players.OrderBy(p => p.id).ToList()
                : s.Players.OrderBy(p => p.team).ThenBy(p => p.id).ToList();
        }

        private void ToggleMute(int row)
        {
            // The row is mapped to a player by sorting the list again, so a click hits the player
            // TickRoom drew there, as long as the list hasn't changed in between.
            var p = RowPlayer(row);
            var chat = VoiceChat.I;
            // A row with no player, no voice chat, or an empty ugsId has nothing to mute.
            if (p == null || chat == null || string.IsNullOrEmpty(p.ugsId))
                return;
            // Flips the player's current mute state.
            chat.SetMuted(p.ugsId, !chat.IsMuted(p.ugsId));
        }

        private NetPlayer RowPlayer(int row)
        {
            var s = NetSession.I;
            if (s == null) return null;
            var ordered = RoomOrder(s);
            // Rows past the end of the sorted list have no player.
            return row >= ordered.Count ? null : ordered[row];
        }

        private static string PingText(NetSession s, NetPlayer p)
        {
            // For the local player, the host shows 0 ms and a client shows its own measured round
            // trip. Every other player shows the ping value stored on them.
            var ms = p.id == s.LocalId ? (s.IsHost ? 0 : s.Rtt) : p.ping;
            return ms + " ms";
        }

        private void TickRoom()
        {
            if (!_room.visible)
                return;
            var s = NetSession.I;
            // A missing or offline session sends the room back to the multiplayer page. A session
            // that is connecting again sends it to the search screen. The Loading and Playing
            // phases stay on this page.
            if (s == null || s.Phase == SessionPhase.Offline)
            {
                Go(_room, _multi);
                return;
            }
            if (s.Phase == SessionPhase.Connecting)
            {
                Go(_room, _searching);
                return;
            }

            var tdm = s.Mode == OnlineMode.TeamDeathmatch;
            SetText(_roomTitle, NetConst.ModeNames[(int)s.Mode]);
            // The map index is clamped before indexing. The rotation note shows only to the host,
            // and only when the search asked for any map.
            SetText(_roomSub, MapLibrary.Maps[Mathf.Clamp(s.Map, 0, MapLibrary.Count - 1)].name.ToLowerInvariant() +
                (s.SearchMap < 0 && s.IsHost ? "  \u00b7  maps rotate each match" : ""));
            SetText(_roomPlayersHeader, s.Players.Count + " / " + s.MaxPlayers + " players");
            // The line is chosen in priority order. First comes a match in progress, then a
            // countdown while StartsAt is non-negative, then waiting while there are fewer than
            // two players; otherwise it is blank. The countdown rounds up and never goes below 0,
            // so 2.3 s left shows 3. The waiting dots cycle from 1 to 3 at two steps a second; for
            // example, t = 1.2 gives (int)2.4 % 3 = 2, so three dots.
            SetText(_roomCountdown, s.Phase == SessionPhase.Loading || s.Phase == SessionPhase.Playing
                ? "match in progress - drawing you in..."
                : s.StartsAt >= 0
                    ? "match starts in " + Mathf.CeilToInt(Mathf.Max(0f, s.StartsAt - s.ServerTime))
                    : s.Players.Count < 2
                        ? "waiting for more players" + new string('.', 1 + ((int)(Time.unscaledTime * 2f) % 3))
                        : "");

            var ordered = RoomOrder(s);
            var chat = VoiceChat.I;
            // Every row is rewritten each tick. Rows past the player count are blanked so that
            // players who have left don't linger.
            for (var i = 0; i < RoomListped; i++)
            {
                var has = i < ordered.Count;
                var p = has ? ordered[i] : null;
                var me = has && p.id == s.LocalId;
                SetText(_rName[i], has
                    ? p.name.ToLowerInvariant() + (me ? "  \u00b7 you" : "") +
                      (chat != null && chat.IsSpeaking(p.ugsId) ? "  ((·))" : "")
                    : "");
                // The local player's name is drawn in ink and everyone else in pencil.
                _rName[i].color = me ? Ink : Pencil;

                // Team buttons exist only in team deathmatch. Elsewhere they are hidden and their
                // text is left untouched.
                Active(_rTeamBtn[i], has && tdm);
                if (has && tdm)
                {
                    SetText(_rTeam[i], NetConst.TeamNames[p.team] + (me ? "  (switch)" : ""));
                    _rTeamBtn[i].interactable = me;
                }
                SetText(_rPing[i], has ? PingText(s, p) : "");
                // A mute button shows only for other players who have a ugsId, and only while
                // voice chat is connected. Its label follows the current mute state.
                var canMute = has && !me && chat != null && chat.State == VoiceChat.VState.Connected &&
                              !string.IsNullOrEmpty(p.ugsId);
                Active(_rMute[i], canMute);
                if (canMute)
                    SetText(_rMuteText[i], chat.IsMuted(p.ugsId) ? "unmute" : "mute");
            }

            // the chat shows the newest lines, pinned to the bottom of the log
            var hist = OnlineChat.History;
            for (var i = 0; i < _roomChat.Length; i++)
            {
                var at = hist.Count - _roomChat.Length + i;
                if (at < 0) { SetText(_roomChat[i], ""); continue; }
                var line = hist[at];
                // System lines print without a sender and are drawn in pencil.
                SetText(_roomChat[i], line.system ? line.text : line.from.ToLowerInvariant() + ":  " + line.text);
                _roomChat[i].color = line.system ? Pencil : Ink;
            }

            SetText(_roomResults, string.IsNullOrEmpty(s.LastResultTitle) ? ""
                : "last match: " + s.LastResultTitle.ToLowerInvariant());
            SetText(_roomVoice, chat != null ? chat.StatusText : "");
        }

        // ---------------------------------------------------------------------
        // voice
        // ---------------------------------------------------------------------

        private Page BuildVoice()
        {
            var p = NewPage("Voice", new Vector2(110f, 0f), 0.35f);
            var sheet = Scrap(p.rt, Center, Center, new Vector2(0f, -6f), new Vector2(1180f, 900f),
                alpha: 0.97f, rot: 0.5f).rectTransform;

            Label(sheet, "voice chat", 92, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(0f, 372f), new Vector2(800f, 110f));
            Stroke(sheet, new Vector2(0f, 312f), 360f, 11f, 0.8f);
            Label(sheet, "proximity chat: in a match you hear players near you, louder the closer they are", 26,
                TextAnchor.MiddleCenter, Center, Center, new Vector2(0f, 268f), new Vector2(1100f, 36f), Pencil);

            // Each row writes straight into VoiceSettings when changed. The values are saved to
            // PlayerPrefs when back is pressed.
            ToggleRow(sheet, "voice chat", new Vector2(0f, 200f), VoiceSettings.Enabled, v => VoiceSettings.Enabled = v);
            CyclerRow(sheet, "mode", new Vector2(0f, 140f), VoiceSettings.ModeNames,
                (int)VoiceSettings.Mode, v => VoiceSettings.Mode = (VoiceMode)v);

            var keyRow = Rect("Talk key", sheet, Center, Center, new Vector2(0f, 74f), new Vector2(860f, 56f));
            Label(keyRow, "push-to-talk key", 36, TextAnchor.MiddleRight, Center, new Vector2(1f, 0.5f),
                new Vector2(-20f, 0f), new Vector2(420f, 50f));
            // Clicking the key button only sets _rebinding. TickVoice then waits for the next key
            // press and stores it.
            var key = TextButton(keyRow, VoiceSettings.BindingName(VoiceSettings.TalkBinding),
                new Vector2(150f, 0f), 40, 300f, () => _rebinding = true);
            _voiceKey = key.Item2;
            _voiceClash = Label(sheet, "", 24, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(150f, 32f), new Vector2(700f, 32f), Pencil);

            // The 0 to 1 slider value is shown doubled as a percentage. For example, 0.5 reads
            // 100% and 1 reads 200%.
            SliderRow(sheet, "mic volume", new Vector2(0f, -24f), 0f, 1f, VoiceSettings.MicVolume,
                v => VoiceSettings.MicVolume = v, v => Mathf.RoundToInt(v * 200) + "%");
            SliderRow(sheet, "voice volume", new Vector2(0f, -84f), 0f, 1f, VoiceSettings.VoiceVolume,
                v => VoiceSettings.VoiceVolume = v, v => Mathf.RoundToInt(v * 200) + "%");

            Label(sheet, "mute someone from the player list in the room", 26, TextAnchor.MiddleCenter,
                Center, Center, new Vector2(0f, -150f), new Vector2(1000f, 36f), Pencil);
            _voiceStatus = Label(sheet, "", 28, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(0f, -210f), new Vector2(1100f, 40f));

            // Back saves PlayerPrefs first, then returns to the page that opened voice settings,
            // or to the main page if none was recorded.
            p.first = MenuButton(sheet, "back", null, new Vector2(0f, -360f), 56,
                () => { PlayerPrefs.Save(); Go(_voice, _voiceReturn ?? _main); });
            return p;
        }

        private void TickVoice()
        {
            // Leaving the page cancels a pending rebind, so a key pressed elsewhere is never
            // captured.
            if (!_voice.visible)
            {
                _rebinding = false;
                return;
            }
            if (_rebinding)
            {
                SetText(_voiceKey, "press a key...");
                // Captured is polled every tick while rebinding. A null result means no key has
                // been pressed yet, so the prompt stays up.
                var captured = VoiceSettings.Captured();
                if (captured != null)
                {
                    _rebinding = false;
                    VoiceSettings.TalkBinding = captured;
                    GameAudio.Play2D("ui", 0.5f, 0.04f);
                }
            }
            else SetText(_voiceKey, VoiceSettings.BindingName(VoiceSettings.TalkBinding));

            // The clash check runs every tick, so the warning updates as soon as the binding
            // changes.
            var clash = VoiceSettings.Clash(VoiceSettings.TalkBinding);
            SetText(_voiceClash, clash != null ? "careful: that key is also " + clash : "");
            var chat = VoiceChat.I;
            SetText(_voiceStatus, chat != null ? chat.StatusText : "");
        }

        /// <summary>Runs the online pages' per-frame updates.</summary>
        internal void TickOnline()
        {
            // Each page tick returns early unless its page is visible, except TickSearching, which
            // can also take over from the multiplayer or main page. TickVoice also clears a
            // pending rebind whenever its page is hidden.
            TickBadge();
            TickAccount();
            TickMulti();
            TickSearching();
            TickRoom();
            TickVoice();
        }

        // ---------------------------------------------------------------------
        // play
        // ---------------------------------------------------------------------

        private Page BuildPlay()
        {
            var p = NewPage("Play", new Vector2(110f, 0f), 0.30f);
            var sheet = Scrap(p.rt, Center, Center, new Vector2(0f, -6f), new Vector2(1320f, 1010f),
                alpha: 0.97f, rot: 0.4f).rectTransform;
            // The sheet is kept in a field so that other code in the class can reach it after the
            // page is built.
            _playSheet = sheet;
            Label(sheet, "solo", 104, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(0f, 420f), new Vector2(800f, 124f));
            Stroke(sheet, new Vector2(0f, 354f), 300f, 11f, -0.8f);
            Label(sheet, "pick a mode", 30, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(0f, 318f), new Vector2(800f, 44f), Pencil);

            var cardSize = new Vector2(400f, 296f);
            // The waves card is the page's first control. The three mode cards call PickMode with
            // their game mode.
            var first = Card(sheet, new Vector2(-420f, 132f), cardSize, "waves", "hold out against endless sketches. they keep coming, you keep reloading", DoodleWaves,
                () => PickMode(GameDirector.GameMode.Waves), rot: -1.4f);
            // The kill targets 15 and 30 are written into the card text.
            Card(sheet, new Vector2(0f, 132f), cardSize, "free-for-all", "you vs seven mannequins  ·  first to " + 15 + "  ·  kills hand you back ammo", DoodleFfa,
                () => PickMode(GameDirector.GameMode.FreeForAll), rot: 0.7f);
            Card(sheet, new Vector2(420f, 132f), cardSize, "team deathmatch", "you and three pencils vs four inks  ·  first team to " + 30, DoodleTeams,
                () => PickMode(GameDirector.GameMode.TeamDeathmatch), rot: 1.3f);

            // the range gets its own row below the three modes
            Card(sheet, new Vector2(0f, -190f), cardSize, "shooting range", "lanes out to 100 m, a walking target, takedown practice  ·  try any build", DoodleRange,
                () => GameDirector.I.StartMatch(GameDirector.GameMode.ShootingRange, MapLibrary.RangeIndex), rot: -0.9f);

            p.first = first;
            // Back returns to the solo/multiplayer picker rather than the main page.
            MenuButton(sheet, "back", null, new Vector2(0f, -428f), 54, () => Go(_play, _playKind));
            return p;
        }

        /// <summary>The solo / multiplayer picker.</summary>
        private MenuUI.Page BuildPlayKind()
        {
            var p = NewPage("PlayKind", new Vector2(110f, 0f), 0.3f);
            var sheet = Scrap(p.rt, Center, Center, new Vector2(0f, -6f), new Vector2(1240f, 820f),
                alpha: 0.97f, rot: -0.4f).rectTransform;
            Label(sheet, "play", 104, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(0f, 318f), new Vector2(800f, 124f));
            Stroke(sheet, new Vector2(0f, 252f), 300f, 11f, 0.8f);

            var size = new Vector2(500f, 420f);
            var solo = Card(sheet, new Vector2(-280f, -30f), size, "solo", "vs the mannequins  ·  waves, free-for-all, teams  ·  the range", DoodleSolo,
                () => Go(_playKind, _play), rot: -1.2f);
            // The multiplayer card goes through OpenMultiplayer, which decides which online page
            // to open.
            Card(sheet, new Vector2(280f, -30f), size, "multiplayer", "find a match online  ·  free-for-all or teams  ·  voice and text chat", DoodleOnline,
                OpenMultiplayer, rot: 1.1f);
            // This note is empty until OpenMultiplayer finds that no page took over.
            _onlineNote = Label(sheet, "", 26, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(0f, -282f), new Vector2(1100f, 40f), Pencil);

            p.first = solo;
            MenuButton(sheet, "back", null, new Vector2(0f, -340f), 54, () => Go(_playKind, _main));
            return p;
        }

        private void OpenMultiplayer()
        {
            // The ref flag lets the page opener report whether it handled the request. When it did
            // not, the note under the cards explains why nothing opened.
            var handled = false;
            OpenMultiplayerPage(ref handled);
            if (!handled)
                _onlineNote.text = "online play isn't set up in this build yet";
        }
    }
}
