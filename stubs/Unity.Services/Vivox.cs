// Stand-in for Unity.Services.Vivox: login, positional channels and their participants (speech, mute) kept in the
// store's "vivox" table so the processes here see each other; mic mute and volumes are tracked; no audio.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using UnityEngine;

namespace Unity.Services.Vivox
{
    /// <summary>
    /// Unity also has the None, LinearByDistance and ExponentialByDistance fade models; this stub
    /// has only InverseByDistance, and Channel3DProperties ignores it.
    /// </summary>
    public enum AudioFadeModel { InverseByDistance }
    /// <summary>
    /// Unity also offers TextOnly and TextAndAudio; this stub has only AudioOnly, which
    /// JoinPositionalChannelAsync ignores.
    /// </summary>
    public enum ChatCapability { AudioOnly }
    /// <summary>The value is the number of participant updates a second.</summary>
    public enum ParticipantPropertyUpdateFrequency { FivePerSecond = 5 }

    /// <summary>Only the audible distance matters without audio: farther speakers are not heard.</summary>
    public class Channel3DProperties
    {
        internal readonly int AudibleDistance;

        public Channel3DProperties(int audibleDistance, int conversationalDistance, float audioFadeIntensityByDistance, AudioFadeModel audioFadeModel)
        {
            if (audibleDistance <= 0 || conversationalDistance < 0 || conversationalDistance > audibleDistance)
                throw new ArgumentException("0 <= conversational distance <= audible distance, audible distance > 0");
            AudibleDistance = audibleDistance;
        }
    }

    public class LoginOptions
    {
        public string DisplayName { get; set; }
        public ParticipantPropertyUpdateFrequency ParticipantUpdateFrequency { get; set; } = ParticipantPropertyUpdateFrequency.FivePerSecond;
    }

    public class VivoxParticipant
    {
        internal VivoxParticipant(string playerId, bool self)
        {
            PlayerId = playerId;
            IsSelf = self;
        }

        public string PlayerId { get; }
        public bool IsSelf { get; }
        public bool IsMuted { get; private set; }
        public bool SpeechDetected { get; internal set; }

        /// <summary>
        /// Unity stops playing this participant's audio on the local client; this stub, having no
        /// audio, only sets IsMuted.
        /// </summary>
        public void MutePlayerLocally() => IsMuted = true;
        public void UnmutePlayerLocally() => IsMuted = false;
    }

    public interface IVivoxService
    {
        /// <summary>
        /// Unity also raises ParticipantRemovedFromChannel; this stub has no such event, so a
        /// participant dropped in Apply goes without notice.
        /// </summary>
        event Action<VivoxParticipant> ParticipantAddedToChannel;
        bool IsLoggedIn { get; }
        IReadOnlyDictionary<string, ReadOnlyCollection<VivoxParticipant>> ActiveChannels { get; }
        Task InitializeAsync();
        Task LoginAsync(LoginOptions options = null);
        Task LogoutAsync();
        Task JoinPositionalChannelAsync(string channelName, ChatCapability chatCapability, Channel3DProperties positionalChannelProperties);
        Task LeaveChannelAsync(string channelName);
        void MuteInputDevice();
        void UnmuteInputDevice();
        void SetInputDeviceVolume(int value);
        void SetOutputDeviceVolume(int value);
        void Set3DPosition(Vector3 speakerPos, Vector3 listenerPos, Vector3 listenerAtOrient, Vector3 listenerUpOrient, string channelName, bool allowPanning = true);
    }

    public static class VivoxService
    {
        static readonly LocalVivox Service = new LocalVivox();
        public static IVivoxService Instance => UnityServices.Require<IVivoxService>(Service);
    }

    public static class VivoxInitializationOptionsExtensions
    {
        /// <summary>The domain scopes the channels; server, issuer and key sign tokens, which nothing checks here.</summary>
        public static InitializationOptions SetVivoxCredentials(this InitializationOptions options, string server, string domain, string issuer, string key)
        {
            options.VivoxDomain = domain;
            return options;
        }
    }

    /// <summary>One participant of a channel as the store keeps it.</summary>
    internal sealed class VoiceRow
    {
        public string PlayerId { get; set; }
        public string Name { get; set; }
        public bool Talking { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public DateTime Seen { get; set; }
    }

    internal sealed class LocalVivox : IVivoxService
    {
        /// <summary>A participant whose process stopped updating its row is dropped after this long.</summary>
        static readonly TimeSpan Stale = TimeSpan.FromSeconds(10);

        readonly Dictionary<string, List<VivoxParticipant>> _channels = new Dictionary<string, List<VivoxParticipant>>();
        readonly Dictionary<string, int> _audible = new Dictionary<string, int>();
        bool _initialised, _inputMuted, _syncing;
        int _inputVolume;
        string _me, _name;
        double _interval = 0.2;
        DateTime _nextSync;
        Vector3 _speaker, _listener;

        public event Action<VivoxParticipant> ParticipantAddedToChannel;
        public bool IsLoggedIn => _me != null;
        internal int OutputVolume { get; private set; }
        bool Talking => !_inputMuted && _inputVolume > -50;

        public IReadOnlyDictionary<string, ReadOnlyCollection<VivoxParticipant>> ActiveChannels
        {
            get
            {
                SyncSoon(false);
                return _channels.ToDictionary(kv => kv.Key, kv => kv.Value.AsReadOnly());
            }
        }

        public Task InitializeAsync()
        {
            _initialised = true;
            return Task.CompletedTask;
        }

        /// <summary>Logs in as the signed-in UGS player (Vivox takes its token from Authentication).</summary>
        public Task LoginAsync(LoginOptions options = null)
        {
            if (!_initialised) throw new InvalidOperationException("call InitializeAsync before LoginAsync");
            _me = AuthenticationService.Caller ?? throw new InvalidOperationException("no access token: sign in to Unity Authentication first");
            _name = options?.DisplayName ?? _me;
            _interval = 1.0 / (int)(options?.ParticipantUpdateFrequency ?? ParticipantPropertyUpdateFrequency.FivePerSecond);
            return Task.CompletedTask;
        }

        public async Task LogoutAsync()
        {
            foreach (var channel in _channels.Keys.ToList()) await LeaveChannelAsync(channel);
            _me = null;
        }

        public async Task JoinPositionalChannelAsync(string channelName, ChatCapability chatCapability, Channel3DProperties positionalChannelProperties)
        {
            if (!IsLoggedIn) throw new InvalidOperationException("log in to Vivox before joining a channel");
            _audible[channelName] = positionalChannelProperties.AudibleDistance;
            _channels[channelName] = new List<VivoxParticipant>();
            await Sync();
        }

        public async Task LeaveChannelAsync(string channelName)
        {
            if (!_channels.Remove(channelName)) return;
            string key = Key(channelName), me = _me;
            await Task.Run(() => Store.Update("vivox", (Dictionary<string, List<VoiceRow>> t) =>
                t.TryGetValue(key, out var rows) && rows.RemoveAll(r => r.PlayerId == me) > 0));
        }

        public void MuteInputDevice() => SetInput(true, _inputVolume);
        public void UnmuteInputDevice() => SetInput(false, _inputVolume);
        public void SetInputDeviceVolume(int value) => SetInput(_inputMuted, Math.Clamp(value, -50, 50));
        public void SetOutputDeviceVolume(int value) => OutputVolume = Math.Clamp(value, -50, 50);

        void SetInput(bool muted, int volume)
        {
            bool was = Talking;
            _inputMuted = muted;
            _inputVolume = volume;
            SyncSoon(Talking != was);
        }

        /// <summary>Orientation only pans audio, so it is not kept.</summary>
        public void Set3DPosition(Vector3 speakerPos, Vector3 listenerPos, Vector3 listenerAtOrient, Vector3 listenerUpOrient, string channelName, bool allowPanning = true)
        {
            if (!_channels.ContainsKey(channelName)) throw new InvalidOperationException("not in positional channel " + channelName);
            _speaker = speakerPos;
            _listener = listenerPos;
            SyncSoon(false);
        }

        static string Key(string channel) => (UnityServices.Options.VivoxDomain ?? "default") + "/" + channel;

        async void SyncSoon(bool now)
        {
            if (!IsLoggedIn || _syncing || _channels.Count == 0 || (!now && DateTime.UtcNow < _nextSync)) return;
            try { await Sync(); }
            catch (Exception e) { Debug.LogWarning("[Vivox] channel update failed: " + e.Message); }
        }

        /// <summary>Writes our row into each joined channel, reads everyone's back, and applies them on the caller's thread.</summary>
        async Task Sync()
        {
            _syncing = true;
            _nextSync = DateTime.UtcNow.AddSeconds(_interval);
            var mine = new VoiceRow { PlayerId = _me, Name = _name, Talking = Talking, X = _speaker.x, Y = _speaker.y, Z = _speaker.z, Seen = DateTime.UtcNow };
            var keys = _channels.Keys.ToDictionary(c => c, Key);
            try
            {
                var rows = await Task.Run(() => Store.Update("vivox", (Dictionary<string, List<VoiceRow>> t) => keys.ToDictionary(kv => kv.Key, kv =>
                {
                    var list = t.TryGetValue(kv.Value, out var l) ? l : t[kv.Value] = new List<VoiceRow>();
                    list.RemoveAll(r => r.PlayerId == mine.PlayerId || DateTime.UtcNow - r.Seen > Stale);
                    list.Add(mine);
                    return list;
                })));
                foreach (var kv in rows)
                    if (_channels.ContainsKey(kv.Key)) Apply(kv.Key, kv.Value);
            }
            finally { _syncing = false; }
        }

        /// <summary>A participant is heard speaking while its mic is open and it is within the audible distance of our listener.</summary>
        void Apply(string channel, List<VoiceRow> rows)
        {
            var list = _channels[channel];
            list.RemoveAll(p => !rows.Exists(r => r.PlayerId == p.PlayerId));
            foreach (var r in rows)
            {
                var p = list.Find(x => x.PlayerId == r.PlayerId);
                bool added = p == null;
                if (added) list.Add(p = new VivoxParticipant(r.PlayerId, r.PlayerId == _me));
                // Unity detects speech from the participant's audio; this stub derives it from an
                // unmuted mic above the lowest input volume, and for others also from the audible
                // distance, where a speaker exactly at that distance still counts as heard.
                p.SpeechDetected = p.IsSelf ? Talking
                    : r.Talking && Vector3.Distance(new Vector3(r.X, r.Y, r.Z), _listener) <= _audible[channel];
                if (added) ParticipantAddedToChannel?.Invoke(p);
            }
        }
    }
}
