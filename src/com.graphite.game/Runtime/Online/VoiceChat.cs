using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using Unity.Services.Core;
using Unity.Services.Vivox;

namespace Graphite.Online
{
    /// <summary>
    /// In-game voice chat over Unity Vivox. Player voices are positional: Vivox pans
    /// and fades them by distance.
    ///
    /// Push-to-talk is OUR key: the microphone is muted and unmuted as it is held.
    ///
    /// Nothing in the game depends on this: with Vivox missing, unsigned-in or switched
    /// off, a normal match runs exactly as before.
    /// </summary>
    public class VoiceChat : MonoBehaviour
    {
        public const int AudibleDistance = 32;
        public const int ConversationalDistance = 3;

        public static VoiceChat I { get; private set; }

        public enum VState { Off, Connecting, Connected, Failed }
        public VState State { get; private set; } = VState.Off;
        public string Problem { get; private set; }

        /// <summary>The match channel we are in (or want). Null = not in voice.</summary>
        public string Channel { get; private set; }
        /// <summary>Whether OUR microphone is open right now.</summary>
        public bool Transmitting { get; private set; }

        public static VoiceChat Ensure(Transform parent)
        {
            if (I != null) return I;
            var go = new GameObject("VoiceChat");
            go.transform.SetParent(parent, false);
            return go.AddComponent<VoiceChat>();
        }

        void Awake() { I = this; }
        void OnDestroy() { if (I == this) I = null; }

        /// <summary>Short status line for the scoreboard and friends list.</summary>
        public string StatusText
        {
            get
            {
                if (!VoiceSettings.Enabled) return "voice chat is off";
                switch (State)
                {
                    case VState.Connecting: return "voice: connecting...";
                    case VState.Connected:  return VoiceSettings.Mode == VoiceMode.OpenMic
                        ? "voice: open mic"
                        : "voice: hold " + VoiceSettings.BindingName(VoiceSettings.TalkBinding) + " to talk";
                    case VState.Failed:     return "voice unavailable: " + Problem;
                    default:                return "voice: not in a game";
                }
            }
        }

        // ---- joining / leaving (OnlineMatch drives these) ----

        public void JoinSession(string channel)
        {
            Channel = channel;
            _wantChannel = true;
            // With voice off the channel is still remembered, and Update joins it once voice is
            // switched on.
            if (VoiceSettings.Enabled) _ = Connect();
        }

        public void LeaveSession()
        {
            _wantChannel = false;
            Channel = null;
            // Local mutes last for one session and are dropped on leaving.
            Muted.Clear();
            _ = Disconnect();
        }

        async Task Connect()
        {
            // Only ONE of these runs at a time; wait for the previous one first.
            while (_busy != null && !_busy.IsCompleted) await _busy;
            // Checked after the wait because a leave or another join may have run meanwhile.
            // Joining the channel already joined does nothing.
            if (!_wantChannel || string.IsNullOrEmpty(Channel) || _joinedChannel == Channel) return;
            Task run = ConnectInner();
            // Recorded so a later Connect or Disconnect waits on this run.
            _busy = run;
            await run;
        }

        async Task ConnectInner()
        {
            // Fails without touching Vivox. Update won't retry while State is Failed.
            if (!UgsServices.Ready)
            {
                State = VState.Failed;
                Problem = "not signed in to Unity Gaming Services";
                return;
            }
            State = VState.Connecting;
            Problem = null;
            try
            {
                var vivox = VivoxService.Instance;
                if (!_initialised)
                {
                    await vivox.InitializeAsync();
                    _initialised = true;
                    // Hooked once, together with initialisation, so reconnects never add a
                    // duplicate handler.
                    vivox.ParticipantAddedToChannel += OnParticipantAdded;
                }
                if (!vivox.IsLoggedIn)
                {
                    await vivox.LoginAsync(new LoginOptions
                    {
                        DisplayName = Account.Username,
                        // Lets the roster show who is talking.
                        ParticipantUpdateFrequency = ParticipantPropertyUpdateFrequency.FivePerSecond,
                    });
                }

                // One session at a time: leave the old channel before joining the new one.
                if (_joinedChannel != null && _joinedChannel != Channel)
                {
                    await vivox.LeaveChannelAsync(_joinedChannel);
                    _joinedChannel = null;
                }
                // Channel is re-read after the awaits, since LeaveSession may have cleared it
                // while login or leave was in flight.
                string want = Channel;
                if (string.IsNullOrEmpty(want) || !_wantChannel) { State = VState.Off; return; }

                // Vivox positional ranges in world units: voices fade out to silence at 32 and
                // stay at full level within 3.
                var props = new Channel3DProperties(
                    AudibleDistance, ConversationalDistance, 1.0f,
                    AudioFadeModel.InverseByDistance);
                await vivox.JoinPositionalChannelAsync(want, ChatCapability.AudioOnly, props);

                _joinedChannel = want;
                State = VState.Connected;
                Debug.Log("[Graphite] voice: in channel " + want);
                _appliedIn = _appliedOut = int.MinValue;   // force a level push on join
                _micOpen = true;                           // push-to-talk check re-arms itself
                // Unmuted to match _micOpen = true. If push-to-talk is not held, Update mutes it
                // again on the next frame.
                vivox.UnmuteInputDevice();
            }
            catch (Exception e)
            {
                State = VState.Failed;
                Problem = Friendly(e);
                Debug.LogWarning("[Graphite] voice: " + e);
            }
        }

        static string Friendly(Exception e)
        {
            string m = e.Message ?? "";
            // Message text picks the wording. Anything unmatched is shown cut to 90 characters
            // plus "...".
            if (m.IndexOf("credential", StringComparison.OrdinalIgnoreCase) >= 0
                || m.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Vivox isn't set up for this project (UGS dashboard ▸ Vivox, see ONLINE_SETUP.md)";
            if (m.IndexOf("network", StringComparison.OrdinalIgnoreCase) >= 0
                || m.IndexOf("connect", StringComparison.OrdinalIgnoreCase) >= 0)
                return "can't reach the voice server";
            return m.Length > 90 ? m.Substring(0, 90) + "..." : m;
        }

        /// <summary>True if there is Vivox state to tear down (the Client's app-quit hook).</summary>
        internal bool NeedsShutdown { get { return _initialised; } }

        /// <summary>
        /// Quit path: leave the channel and log out. Never starts Vivox if it was not
        /// started already.
        /// </summary>
        internal Task ShutdownAsync()
        {
            _wantChannel = false;
            Channel = null;
            return Disconnect();
        }

        async Task Disconnect()
        {
            // Loops because _busy may be replaced by another run before this one resumes. Errors
            // from that run are ignored here.
            while (_busy != null && !_busy.IsCompleted)
            {
                // Leaving while a connect is mid-handshake: wait it out first.
                try { await _busy; } catch (Exception) { }
            }
            State = VState.Off;
            Transmitting = false;
            // Vivox is never initialised just to leave; if it was never started there is nothing
            // to tear down.
            if (!_initialised) return;
            // done completes in the finally even on error, so anything waiting on _busy never
            // hangs.
            var done = new TaskCompletionSource<bool>();
            // Marks a disconnect in flight so a Connect started meanwhile waits for it.
            _busy = done.Task;
            try
            {
                var vivox = VivoxService.Instance;
                if (_joinedChannel != null)
                {
                    // Cleared before the await, so a failed leave still counts as left.
                    var ch = _joinedChannel; _joinedChannel = null;
                    await vivox.LeaveChannelAsync(ch);
                }
                if (vivox.IsLoggedIn) await vivox.LogoutAsync();
            }
            catch (Exception e)
            {
                // We are leaving anyway - log and go on.
                Debug.LogWarning("[Graphite] voice leave: " + e.Message);
            }
            finally { done.TrySetResult(true); }
        }

        // ---- per frame: keep the mic in step with the key, drive positional audio ----

        void Update()
        {
            // Rejoins after voice is re-enabled or after a disconnect. Skipped while Connecting (a
            // join is in flight) or Failed (no automatic retry).
            if (_wantChannel && VoiceSettings.Enabled && _joinedChannel == null
                && State != VState.Connecting && State != VState.Failed) _ = Connect();

            // Turning voice off mid-match leaves the channel but keeps _wantChannel, so the check
            // above rejoins once voice is back on.
            if (!VoiceSettings.Enabled && _joinedChannel != null)
            {
                _ = Disconnect();
                return;
            }
            if (State != VState.Connected || _joinedChannel == null) { Transmitting = false; return; }

            var v = VivoxService.Instance;

            // Open mic = transmit always. Push-to-talk = hold the key, and never while
            // typing in a text field.
            bool open = VoiceSettings.Mode == VoiceMode.OpenMic
                     || (VoiceSettings.TalkHeld() && !Typing());
            Transmitting = open;
            // Vivox is called only when the wanted state changes, not every frame.
            if (open != _micOpen)
            {
                _micOpen = open;
                try { if (open) v.UnmuteInputDevice(); else v.MuteInputDevice(); } catch (Exception e) { Debug.LogWarning("[Graphite] voice mic: " + e.Message); }
            }

            // Input/output volume - the values the main-menu sliders set.
            int inV = VoiceSettings.VivoxVolume(VoiceSettings.MicVolume);
            int outV = VoiceSettings.VivoxVolume(VoiceSettings.VoiceVolume);
            // Each level is marked applied before the call, so a level that throws is not retried
            // until it changes.
            try
            {
                if (inV != _appliedIn) { _appliedIn = inV; v.SetInputDeviceVolume(inV); }
                if (outV != _appliedOut) { _appliedOut = outV; v.SetOutputDeviceVolume(outV); }
            }
            catch (Exception) { }

            // Tell Vivox where the listener is, so teammates pan and fade with it.
            if (Time.unscaledTime >= _nextPos)
            {
                // Throttled to ten updates a second on unscaled time, so pausing or slow motion
                // doesn't stall them.
                _nextPos = Time.unscaledTime + 0.1f;
                UpdatePosition(v);
            }
        }

        void UpdatePosition(IVivoxService v)
        {
            try
            {
                var om = OnlineMatch.I;
                var cam = Camera.main;
                // In a match: at your head, facing where you look. Otherwise (menus,
                // lobby, end screen) neutral.
                if (om != null && om.InPlay && cam != null)
                {
                    // The speaker sits at the player's head, and the listener takes the camera's
                    // pose.
                    Vector3 at = om.LocalHead;
                    Transform t = cam.transform;
                    v.Set3DPosition(at, t.position, t.forward, t.up, _joinedChannel, true);
                }
                else
                {
                    // Outside play, speaker and listener both sit at the origin facing forward.
                    v.Set3DPosition(Vector3.zero, Vector3.zero, Vector3.forward, Vector3.up, _joinedChannel, true);
                }
            }
            catch (Exception) { }
        }

        /// <summary>Typing in any form field? Then the talk key is just a letter key.</summary>
        static bool Typing()
        {
            var es = UnityEngine.EventSystems.EventSystem.current;
            var sel = es != null ? es.currentSelectedGameObject : null;
            if (sel == null) return false;
            var input = sel.GetComponent<InputField>();
            return input != null && input.isFocused;
        }

        // ---- who is talking (teammates, for the scoreboard) ----

        void OnParticipantAdded(VivoxParticipant p)
        {
            // Someone muted earlier joins (again): apply the local mute to them now.
            if (p != null && !p.IsSelf && Muted.Contains(p.PlayerId))
            {
                // A failed local mute must not break the join event.
                try { p.MutePlayerLocally(); } catch (Exception) { }
            }
        }

        /// <summary>People in OUR channel, while connected.</summary>
        System.Collections.Generic.IEnumerable<VivoxParticipant> Participants()
        {
            // Yields nothing unless connected, so callers need no state checks.
            if (State == VState.Connected && _joinedChannel != null)
            {
                var channels = VivoxService.Instance.ActiveChannels;
                if (channels != null && channels.TryGetValue(_joinedChannel,
                        out System.Collections.ObjectModel.ReadOnlyCollection<VivoxParticipant> us) && us != null)
                    foreach (var p in us) yield return p;
            }
        }

        /// <summary>Is this player on the team channel right now, and transmitting?</summary>
        public bool IsSpeaking(string playerId)
        {
            if (string.IsNullOrEmpty(playerId)) return false;
            try
            {
                foreach (var p in Participants())
                    if (p.PlayerId == playerId) return p.SpeechDetected && !p.IsMuted;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>Locally muted (friends list's mute button) - their tag greys out.</summary>
        public bool IsMuted(string playerId) { return !string.IsNullOrEmpty(playerId) && Muted.Contains(playerId); }

        /// <summary>Mute a teammate's voice on YOUR machine only (friends list button).</summary>
        public void SetMuted(string playerId, bool mute)
        {
            if (string.IsNullOrEmpty(playerId)) return;
            // Recorded even when the player is not in the channel now. OnParticipantAdded applies
            // it when they join.
            if (mute) Muted.Add(playerId); else Muted.Remove(playerId);
            try
            {
                foreach (var p in Participants())
                {
                    // Our own voice is never muted here.
                    if (p.PlayerId != playerId || p.IsSelf) continue;
                    if (mute) p.MutePlayerLocally(); else p.UnmutePlayerLocally();
                }
            }
            catch (Exception e) { Debug.LogWarning("[Graphite] voice mute: " + e.Message); }
        }

        public readonly System.Collections.Generic.HashSet<string> Muted = new System.Collections.Generic.HashSet<string>();

        bool _initialised;
        bool _wantChannel;
        bool _micOpen = true;      // start true: Connect's catch-up pulls us to the key
        string _joinedChannel;
        float _nextPos;
        // Single-flight: at most one connect/disconnect runs at a time.
        Task _busy;
        /// <summary>
        /// int.MinValue never equals a mapped level (-50..20), so the first frame always pushes
        /// both levels.
        /// </summary>
        int _appliedIn = int.MinValue, _appliedOut = int.MinValue;
    }
}
