// Stand-in for Unity.Services.Authentication: anonymous sign-in with a stable player id per profile, kept in the store.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Unity.Services.Core;

namespace Unity.Services.Authentication
{
    public class AuthenticationException : RequestFailedException
    {
        internal AuthenticationException(string message) : base(message) { }
    }

    /// <summary>
    /// This declares only a few of the service's members; Unity's interface also has the SignedIn
    /// and SignInFailed events, the access token and the player name, among others.
    /// </summary>
    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        string PlayerId { get; }
        string Profile { get; }
        Task SignInAnonymouslyAsync();
        void SignOut(bool clearCredentials = false);
        void SwitchProfile(string profile);
        Task<string> UpdatePlayerNameAsync(string playerName);
    }

    public static class AuthenticationService
    {
        internal static readonly AnonymousAuth Auth = new AnonymousAuth();
        public static IAuthenticationService Instance => UnityServices.Require<IAuthenticationService>(Auth);

        /// <summary>The signed-in player, or null.</summary>
        internal static string Caller => Auth.PlayerId;
    }

    public static class AuthenticationExtensions
    {
        public static InitializationOptions SetProfile(this InitializationOptions options, string profile)
        {
            options.Profile = AnonymousAuth.CheckProfile(profile);
            return options;
        }
    }

    /// <summary>The store's "players" table: profile -> the player it signs in as.</summary>
    internal sealed class StoredPlayer
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    internal sealed class AnonymousAuth : IAuthenticationService
    {
        static readonly Regex ProfileRule = new Regex("^[A-Za-z0-9_-]{1,30}$");

        public string Profile { get; internal set; } = "default";
        public string PlayerId { get; private set; }
        public bool IsSignedIn => PlayerId != null;

        internal static string CheckProfile(string profile)
        {
            if (profile == null || !ProfileRule.IsMatch(profile))
                throw new AuthenticationException("a profile is 1-30 letters, digits, '-' or '_'");
            return profile;
        }

        static Task<R> Players<R>(Func<Dictionary<string, StoredPlayer>, R> work)
            => Task.Run(() => Store.Update("players", work));

        /// <summary>
        /// Unity's method takes optional SignInOptions; this one takes none.
        /// </summary>
        public async Task SignInAnonymouslyAsync()
        {
            if (IsSignedIn) throw new AuthenticationException("the player is already signed in");
            string profile = Profile;
            PlayerId = await Players(t => (t.TryGetValue(profile, out var p) ? p : t[profile] = new StoredPlayer { Id = Store.NewId(28) }).Id);
        }

        /// <summary>Clearing the credentials forgets the profile's player: the next sign-in is a new player.</summary>
        public void SignOut(bool clearCredentials = false)
        {
            PlayerId = null;
            string profile = Profile;
            if (clearCredentials) Store.Update<Dictionary<string, StoredPlayer>, bool>("players", t => t.Remove(profile));
        }

        public void SwitchProfile(string profile)
        {
            if (IsSignedIn) throw new AuthenticationException("sign out before switching profile");
            Profile = CheckProfile(profile);
        }

        /// <summary>Names have no spaces and up to 50 characters; the service adds a #number tag.</summary>
        public async Task<string> UpdatePlayerNameAsync(string playerName)
        {
            string profile = Profile;
            if (!IsSignedIn) throw new AuthenticationException("the player is not signed in");
            if (string.IsNullOrEmpty(playerName) || playerName.Length > 50 || Regex.IsMatch(playerName, @"\s"))
                throw new AuthenticationException("a player name has no spaces and at most 50 characters");
            string name = playerName + "#" + Random.Shared.Next(1000, 10000);
            return await Players(t => t[profile].Name = name);
        }
    }
}
