/*
 * Drives the voice settings page, push to talk, rejoining and per-player muting through VoiceChat
 * and the Vivox service classes. Game.Run and Game.RunUntil step the game until asynchronous work
 * finishes. Each test starts from a booted game with voice on, push to talk and the default talk
 * binding. Dispose shuts voice chat down if it needs it and resets the engine, so the next test
 * starts fresh.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Graphite.Game;
using Graphite.Online;
using Unity.Services.Vivox;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Graphite.Tests
{
    /// <summary>The voice settings page, push to talk and muting, over the Vivox stand-in.</summary>
    [Collection("engine")]
    public class VoiceTests : IDisposable
    {
        public VoiceTests()
        {
            Game.Boot();
            VoiceSettings.Enabled = true;
            VoiceSettings.Mode = VoiceMode.PushToTalk;
            VoiceSettings.TalkBinding = VoiceSettings.DefaultBinding;
        }

        public void Dispose()
        {
            if (VoiceChat.I != null && VoiceChat.I.NeedsShutdown) Pump(VoiceChat.I.ShutdownAsync());
            EngineLoop.Reset();
        }

        /// <summary>
        /// Runs frames until the task completes, for at most 5 seconds, and fails with the task's
        /// exception text if it timed out or faulted.
        /// </summary>
        static void Pump(Task t) => Assert.True(Game.RunUntil(() => t.IsCompleted, 5f) && !t.IsFaulted, t.Exception?.ToString());

        /// <summary>
        /// Holds the key for 0.05 seconds of game time and then releases it for as long, so the
        /// press and the release each reach at least one frame.
        /// </summary>
        static void Press(Key key)
        {
            Keyboard.current[key].Set(true);
            Game.Run(0.05f);
            Keyboard.current[key].Set(false);
            Game.Run(0.05f);
        }

        /// <summary>
        /// Returns the player id after a dev sign-in, with UgsServices.LastError as the message if
        /// the sign-in fails.
        /// </summary>
        static string SignIn(string name)
        {
            Account.DevSignIn(name);
            var t = UgsServices.EnsureSignedIn();
            Pump(t);
            Assert.True(t.Result, UgsServices.LastError);
            return UgsServices.PlayerId;
        }

        [Fact]
        public void RebindingTalkToAFreeKeySavesItAndATakenKeyWarns()
        {
            GameDirector.I.Menu.ShowVoiceSettings();
            Game.Run(1f);
            var key = GameObject.Find("Talk key").GetComponentInChildren<Button>();
            // Finds any on-screen text starting with careful, the prefix of the clash warning.
            string Warning() => UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Select(t => t.text).FirstOrDefault(t => t.StartsWith("careful"));

            key.onClick.Invoke();
            // Pressing Esc while listening leaves the default binding in place, which the assert
            // shows is key:T.
            Press(Key.Escape);                       // Esc cancels the listening, it is never the key
            Assert.Equal("key:T", VoiceSettings.TalkBinding);
            key.onClick.Invoke();
            Press(Key.B);
            // A free key is saved under graphite.voice.key in PlayerPrefs and raises no warning.
            Assert.Equal("key:B", PlayerPrefs.GetString("graphite.voice.key"));
            Assert.Null(Warning());

            key.onClick.Invoke();
            // Space is accepted even though jump uses it, and the clash only brings up a warning.
            Press(Key.Space);
            Assert.Equal("key:Space", VoiceSettings.TalkBinding);
            Assert.Equal("careful: that key is also jump", Warning());
        }

        [Fact]
        public void HoldingTheTalkKeyUnmutesTheMicAndLettingGoMutesIt()
        {
            string me = SignIn("vox");
            var v = VoiceChat.I;
            v.JoinSession("graphite_ptt");
            // the channel's own participant speaks only while the input device is unmuted
            Assert.True(Game.RunUntil(() => v.State == VoiceChat.VState.Connected && !v.IsSpeaking(me), 5f), v.Problem);
            // T is the talk key because the constructor restored the default binding.
            Keyboard.current[Key.T].Set(true);
            Assert.True(Game.RunUntil(() => v.IsSpeaking(me), 2f));
            Assert.True(v.Transmitting);
            Keyboard.current[Key.T].Set(false);
            Assert.True(Game.RunUntil(() => !v.IsSpeaking(me), 2f));
            Assert.False(v.Transmitting);
        }

        [Fact]
        public void JoiningAgainRightAfterLeavingStaysInTheNewChannelAndOpenMicTransmits()
        {
            string me = SignIn("vox");
            var v = VoiceChat.I;
            v.JoinSession("graphite_first");
            Assert.True(Game.RunUntil(() => v.State == VoiceChat.VState.Connected && !v.IsSpeaking(me), 5f), v.Problem);
            // left with the mic muted by push to talk; the next game is in open mic, joined while the leave is under way
            VoiceSettings.Mode = VoiceMode.OpenMic;
            // Leaving and joining back to back checks that the pending leave does not take down
            // the new channel, and the half-second run lets it settle before the checks.
            v.LeaveSession();
            v.JoinSession("graphite_second");
            Assert.True(Game.RunUntil(() => v.State == VoiceChat.VState.Connected, 5f), v.Problem);
            Game.Run(0.5f);
            Assert.True(VivoxService.Instance.ActiveChannels.ContainsKey("graphite_second"));
            Assert.True(v.IsSpeaking(me));
        }

        [Fact]
        public void MutingAPlayerFromTheRoomMutesThatParticipant()
        {
            // bob's Vivox, as his own process has it: signed in, in the room's channel, mic open
            string bob = SignIn("bob");
            // A separate LocalVivox logs in while bob is signed in and acts as bob's side, so a
            // participant with bob's id is already in the channel when alice joins.
            var bobs = new LocalVivox();
            Pump(bobs.InitializeAsync());
            Pump(bobs.LoginAsync());
            Pump(bobs.JoinPositionalChannelAsync("graphite_room", ChatCapability.AudioOnly, new Channel3DProperties(32, 3, 1f, AudioFadeModel.InverseByDistance)));

            SignIn("alice");
            var v = VoiceChat.I;
            v.JoinSession("graphite_room");
            Assert.True(Game.RunUntil(() => v.IsSpeaking(bob), 5f), v.Problem);
            VivoxParticipant Bob() => VivoxService.Instance.ActiveChannels["graphite_room"].Single(p => p.PlayerId == bob);
            Assert.False(Bob().IsMuted);

            // SetMuted sets the participant's IsMuted and stops IsSpeaking reporting him, and
            // unmuting restores both.
            v.SetMuted(bob, true);                   // the room's mute button
            Assert.True(Bob().IsMuted);
            Assert.False(v.IsSpeaking(bob));
            v.SetMuted(bob, false);
            Assert.False(Bob().IsMuted);
            Assert.True(v.IsSpeaking(bob));
            Pump(bobs.LogoutAsync());
        }
    }
}
