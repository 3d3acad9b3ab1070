using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Core.Environments;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using Unity.Services.Lobbies;
using Unity.Services.Lobbies.Models;
using Unity.Services.Vivox;

namespace Graphite.Online
{
    /// <summary>
    /// The Unity Gaming Services facade: anonymous sign-in, Lobby (find/host/
    /// heartbeat/leave) and Relay (allocate/join).
    /// </summary>
    public static class UgsServices
    {
        /// <summary>
        /// These key strings are the lobby data field names. Host writes them and LobbyInt,
        /// LobbyString and JoinRelay read them, so renaming one breaks lobbies already listed by
        /// older builds.
        /// </summary>
        public const string KeyRelay = "relay";
        public const string KeyMode = "mode";
        public const string KeyMap = "map";
        public const string KeyVersion = "ver";
        /// <summary>Lobby field: the host's region id. QuickJoin ranks lobbies in
        /// the caller's region first.</summary>
        public const string KeyRegion = "region";
        /// <summary>Lobby field: "1" if the host rolls a fresh map every round.</summary>
        public const string KeyAnyMap = "any";
        static string _namedAs;
        /// <summary>The one in-flight Initialize pass. Every request that needs UGS
        /// awaits this task, so concurrent callers share one initialisation.</summary>
        static Task _init;

        /// <summary>Last error a call saw, for the menu to show (cleared when a
        /// sign-in attempt starts).</summary>
        public static string LastError { get; private set; }

        // ------------------------------------------------------------------
        // Sign-in
        // ------------------------------------------------------------------

        public static bool Ready => UnityServices.State == ServicesInitializationState.Initialized
                                    && AuthenticationService.Instance.IsSignedIn;
        /// <summary>
        /// Null until UGS is initialised and signed in. MakePlayer and Leave depend on that.
        /// </summary>
        public static string PlayerId => Ready ? AuthenticationService.Instance.PlayerId : null;

        /// <summary>Is this a rate-limit response (429) from Lobby/Relay rather
        /// than a real failure?</summary>
        static bool IsRateLimited(Exception e)
        {
            // Unwraps only one level of AggregateException.
            if (e is AggregateException ag && ag.InnerException != null) e = ag.InnerException;
            if (e is LobbyServiceException le && le.Reason == LobbyExceptionReason.RateLimited) return true;
            return e is RelayServiceException re && re.Reason == RelayExceptionReason.RateLimited;
        }

        // Pace-out waits: back off when rate-limited rather than give up.
        static readonly float[] PaceWaits = { 1.2f, 2.5f, 5f, 8f };

        /// <summary>
        /// Retries only rate-limit failures, once per entry in PaceWaits, waiting 1.2, 2.5, 5 and 8
        /// s (16.7 s in all). The fifth rate-limited failure, and any other exception at once,
        /// propagates to the caller. Each retry invokes call again, so the lambda must build a
        /// fresh request each time.
        /// </summary>
        static async Task<T> Paced<T>(Func<Task<T>> call, string what)
        {
            for (int i = 0; ; i++)
            {
                try { return await call(); }
                catch (Exception e) when (i < PaceWaits.Length && IsRateLimited(e))
                {
                    UnityEngine.Debug.Log($"[Graphite] {what}: service busy, retrying in {PaceWaits[i]:0.#} s");
                    await Task.Delay(TimeSpan.FromSeconds(PaceWaits[i]));
                }
            }
        }

        /// <summary>UGS profile names must be short: letters and digits only here.</summary>
        static string ProfileFor(string userId)
        {
            // The "g" prefix means even a null or all-symbol id yields a usable profile name. For
            // example, "ab-12_cd" gives "gab12cd". The cap of 30 includes the prefix, so at most
            // 29 id characters survive.
            var sb = new System.Text.StringBuilder("g");
            foreach (char c in userId ?? "")
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            string p = sb.ToString();
            return p.Length <= 30 ? p : p.Substring(0, 30);
        }

        /// <summary>Initialise UGS and sign in anonymously under a profile derived
        /// from the Graphite account. Safe to call repeatedly: the initialisation
        /// task is shared, so concurrent callers ride the one in-flight pass.</summary>
        public static async Task<bool> EnsureSignedIn()
        {
            LastError = null;
            if (!OnlineConfig.UgsLinked)
            {
                LastError = "this build isn't linked to Unity Gaming Services yet (Edit ▸ Project Settings ▸ Services, see ONLINE_SETUP.md)";
                return false;
            }
            if (!Account.SignedIn)
            {
                LastError = "sign in to your Graphite account first";
                return false;
            }
            string profile = ProfileFor(Account.UserId);
            try
            {
                // The first caller creates the task and later callers reuse it. Profile and Vivox
                // options are fixed by whichever call creates it; later profile changes go through
                // SwitchProfile below.
                if (UnityServices.State == ServicesInitializationState.Uninitialized
                    || _init == null)
                {
                    var opts = new InitializationOptions();
                    opts.SetEnvironmentName(OnlineConfig.I.ugsEnvironment);
                    opts.SetProfile(profile);
                    // Explicit Vivox credentials, when the config provides them.
                    var cfg = OnlineConfig.I;
                    if (cfg.HasVivoxOverride)
                        opts.SetVivoxCredentials(cfg.vivoxServer, cfg.vivoxDomain, cfg.vivoxIssuer, cfg.vivoxKey ?? "");
                    _init = UnityServices.InitializeAsync(opts);
                }
                await _init;

                // Each Graphite identity gets its own UGS player profile; the
                // profile can only be switched after signing out first.
                var auth = AuthenticationService.Instance;
                // SwitchProfile is only allowed while signed out, so a different identity signs
                // out first. clearCredentials is false so the old profile's cached session
                // survives for when that account signs in again.
                if (auth.Profile != profile)
                {
                    if (auth.IsSignedIn) auth.SignOut(clearCredentials: false);
                    auth.SwitchProfile(profile);
                }
                if (!auth.IsSignedIn) await auth.SignInAnonymouslyAsync();

                // Push the current account name to UGS when it hasn't been set yet.
                string name = Account.Username;
                // _namedAs is set only after a successful push, so a failed push is retried on the
                // next EnsureSignedIn. The failure still returns true because sign-in itself
                // succeeded.
                if (!string.IsNullOrEmpty(name) && _namedAs != name)
                {
                    try { await auth.UpdatePlayerNameAsync(name); _namedAs = name; }
                    catch (Exception e)
                    {
                        UnityEngine.Debug.LogWarning("[Graphite] UGS player name: " + e.Message);
                        // Still signed in: the caller proceeds with whatever name we have.
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // Clearing the shared task makes the next caller start a fresh InitializeAsync
                // instead of awaiting the faulted one again.
                _init = null;   // let a later attempt retry from scratch
                LastError = Friendly(e);
                UnityEngine.Debug.LogWarning("[Graphite] UGS sign-in failed: " + e);
                return false;
            }
        }

        /// <summary>Drop the UGS session (account sign-out). The next sign-in uses
        /// the next account's profile, so nothing stale carries over.</summary>
        public static void SignOut()
        {
            try { if (UnityServices.State == ServicesInitializationState.Initialized && AuthenticationService.Instance.IsSignedIn) AuthenticationService.Instance.SignOut(); }
            catch (Exception) { }
            // Cleared so the next sign-in pushes the name again, even if the next account's name
            // is the same.
            _namedAs = null;
        }

        /// <summary>Update the UGS player name (called when the account name changes).</summary>
        public static async void Rename(string name)
        {
            // When not Ready the name is not pushed. EnsureSignedIn pushes it on the next sign-in
            // because _namedAs still differs.
            if (!Ready) return;
            try { await AuthenticationService.Instance.UpdatePlayerNameAsync(name); _namedAs = name; }
            catch (Exception) { }
        }

        /// <summary>Short, player-facing text for a UGS failure.</summary>
        public static string Friendly(Exception e)
        {
            if (e is AggregateException ag && ag.InnerException != null) e = ag.InnerException;
            // The service-specific checks come first so their reasons are mapped before the
            // generic RequestFailedException branch below.
            if (e is LobbyServiceException le)
            {
                switch (le.Reason)
                {
                    case LobbyExceptionReason.LobbyNotFound:
                    case LobbyExceptionReason.InvalidJoinCode:
                        return "that match just closed - try again";
                    case LobbyExceptionReason.LobbyFull:
                        return "that match just filled up - try again";
                    case LobbyExceptionReason.LobbyLocked:
                        return "that match is closed - try again";
                    case LobbyExceptionReason.RateLimited:
                        return "too many lobby requests - wait a few seconds";
                    case LobbyExceptionReason.NetworkError:
                        return "can't reach the lobby service - check your internet";
                    case LobbyExceptionReason.Unauthorized:
                    case LobbyExceptionReason.Forbidden:
                        return "the lobby service refused (is Lobby enabled in the UGS dashboard?)";
                    default:
                        return "lobby error: " + le.Message;
                }
            }
            if (e is RelayServiceException re)
            {
                switch (re.Reason)
                {
                    case RelayExceptionReason.AllocationNotFound:
                        return "that match just closed - try again";
                    case RelayExceptionReason.NetworkError:
                        return "can't reach the relay service - check your internet";
                    case RelayExceptionReason.RateLimited:
                        return "too many relay requests - wait a few seconds";
                    case RelayExceptionReason.JoinCodeNotFound:
                    case RelayExceptionReason.Unauthorized:
                    case RelayExceptionReason.Forbidden:
                        return "the relay service refused (is Relay enabled in the UGS dashboard?)";
                    default:
                        return "relay error: " + re.Message;
                }
            }
            if (e is AuthenticationException || e is RequestFailedException)
            {
                string msg = e.Message ?? "";
                // A message naming both "project" and "id" is taken as the unlinked-project case.
                // Other auth and request failures fall through to the network check and then the
                // raw message.
                if (msg.IndexOf("project", StringComparison.OrdinalIgnoreCase) >= 0
                    && msg.IndexOf("id", StringComparison.OrdinalIgnoreCase) >= 0)
                    return "Unity Gaming Services isn't linked (Edit ▸ Project Settings ▸ Services)";
                if (msg.IndexOf("network", StringComparison.OrdinalIgnoreCase) >= 0)
                    return "can't reach Unity Gaming Services - check your internet";
                return "Unity services: " + msg;
            }
            if (e is ServicesInitializationException)
                return "Unity Gaming Services couldn't start: " + e.Message;
            return e.Message;
        }

        // ------------------------------------------------------------------
        // Lobbies
        // ------------------------------------------------------------------

        static Player MakePlayer() => new Player(
            id: PlayerId,
            data: new Dictionary<string, PlayerDataObject>
            {
                { "name", new PlayerDataObject(PlayerDataObject.VisibilityOptions.Member, Account.Username ?? "player") }
            });

        /// <summary>The Relay region with the lowest measured latency, or null when
        /// it can't say (no region list, no QoS results).</summary>
        public static async Task<string> BestRegion()
        {
            try
            {
                var regions = await RelayService.Instance.ListRegionsAsync();
                var ids = new List<string>();
                foreach (var r in regions) ids.Add(r.Id);
                if (ids.Count == 0) return null;
                // KeyRelay doubles as the QoS service type here. The sorted results put the lowest
                // average latency at index 0.
                var sorted = await Unity.Services.Qos.QosService.Instance.GetSortedQosResultsAsync(KeyRelay, ids);
                if (sorted == null || sorted.Count == 0) return null;
                UnityEngine.Debug.Log($"[Graphite] fastest relay region: {sorted[0].Region} ({sorted[0].AverageLatencyMs} ms)");
                return sorted[0].Region;
            }
            catch (Exception e)
            {
                // Any failure returns null, and Host then passes null so Relay chooses the region
                // itself.
                UnityEngine.Debug.LogWarning("[Graphite] region check failed (Relay will pick one): " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Filter for our open games: free slots, protocol version (S1), mode (N1),
        /// optionally map (N2) and region (S2).
        /// </summary>
        static List<QueryFilter> Filters(OnlineMode mode, int map, string region)
        {
            // These values must match what Host writes. S1 holds the version "1" and N1 holds the
            // mode as its byte value, so changing either on one side only hides every lobby.
            var f = new List<QueryFilter>
            {
                new QueryFilter(QueryFilter.FieldOptions.AvailableSlots, "0", QueryFilter.OpOptions.GT), // room for us
                new QueryFilter(QueryFilter.FieldOptions.S1, 1.ToString(), QueryFilter.OpOptions.EQ),    // same version
                new QueryFilter(QueryFilter.FieldOptions.N1, ((byte)mode).ToString(), QueryFilter.OpOptions.EQ),   // same mode
            };
            // A negative map passes no map filter at all (every map).
            if (map >= 0) f.Add(new QueryFilter(QueryFilter.FieldOptions.N2, map.ToString(), QueryFilter.OpOptions.EQ));
            if (!string.IsNullOrEmpty(region)) f.Add(new QueryFilter(QueryFilter.FieldOptions.S2, region, QueryFilter.OpOptions.EQ));
            return f;
        }

        /// <summary>The region a listed lobby is on, or null when it has none.</summary>
        static string RegionOf(Lobby l)
            => l.Data != null && l.Data.TryGetValue(KeyRegion, out var d) ? d.Value : null;

        /// <summary>
        /// Find an open lobby of this mode (and map, unless negative) and join it.
        /// In-region lobbies rank first; others are a fallback. If a candidate
        /// turns out to be gone, full or locked between query and join, the next
        /// one is tried; a miss returns null (caller may host instead). Rate
        /// limits are retried by Paced.
        /// </summary>
        public static async Task<Lobby> QuickJoin(OnlineMode mode, int map, string region,
                                                  ICollection<string> skip = null)
        {
            // Fewest free slots first fills nearly full matches before starting new ones. Ties go
            // to the oldest lobby.
            var res = await Paced(() =>
                LobbyService.Instance.QueryLobbiesAsync(new QueryLobbiesOptions
                {
                    Count = 25,
                    Filters = Filters(mode, map, null),   // region ranks, never excludes
                    Order = new List<QueryOrder>
                    {
                        new QueryOrder(asc: true, QueryOrder.FieldOptions.AvailableSlots),
                        new QueryOrder(asc: true, QueryOrder.FieldOptions.Created),
                    }
                }), "looking for matches");
            if (res?.Results == null) return null;
            string me = PlayerId;
            // Never join our own lobby.
            var cands = res.Results.Where(l => l.AvailableSlots > 0 && l.HostId != me
                                               && (skip == null || !skip.Contains(l.Id)))
                         .OrderBy(l => !string.IsNullOrEmpty(region) && RegionOf(l) == region ? 0 : 1)
                         .Take(2).ToList();
            // At most two join attempts per call (Take(2) above). A join failure other than gone,
            // full or locked propagates out of QuickJoin instead of moving to the next candidate.
            foreach (var l in cands)
                try { return await JoinById(l.Id); }
                catch (LobbyServiceException e) when (e.Reason == LobbyExceptionReason.LobbyNotFound
                                                  || e.Reason == LobbyExceptionReason.LobbyFull
                                                  || e.Reason == LobbyExceptionReason.LobbyLocked)
                {
                    // Lost the race (host closed it / someone filled it): remember
                    // it in the caller's skip set, if any, and try the next one.
                    skip?.Add(l.Id);
                }
            return null;
        }

        /// <summary>Other matching lobbies to show while hosting, excluding our own.
        /// Rate-limit aware.</summary>
        public static async Task<List<Lobby>> FindOthers(OnlineMode mode, int map, string excludeId)
        {
            var res = await Paced(() =>
                LobbyService.Instance.QueryLobbiesAsync(new QueryLobbiesOptions { Count = 10, Filters = Filters(mode, map, null) }),
                "matchmaking");
            var list = new List<Lobby>();
            // A null excludeId keeps every result. Unlike QuickJoin, there is no ordering, slot
            // re-check or host filter here.
            if (res?.Results != null) foreach (var l in res.Results) if (l.Id != excludeId) list.Add(l);
            return list;
        }

        /// <summary>Allocate a Relay slot set and create a matching lobby; returns
        /// the lobby and the host's allocation. The allocation's join code goes on
        /// the lobby so joiners can find it.</summary>
        public static async Task<(Lobby lobby, Allocation alloc)> Host(OnlineMode mode, int map, int maxPlayers, string region, bool anyMap)
        {
            // maxPlayers = humans total (host included), so players - 1
            // remote connections on the Relay allocation.
            var alloc = await Paced(() =>
                RelayService.Instance.CreateAllocationAsync(maxPlayers - 1, string.IsNullOrEmpty(region) ? null : region), "opening a match");
            string code = await Paced(() => RelayService.Instance.GetJoinCodeAsync(alloc.AllocationId), "opening a match");

            // The allocation must exist before the lobby because its join code is written into the
            // lobby data. Each step is paced on its own, so a rate limit on the lobby step does
            // not allocate a second Relay slot set.
            var options = new CreateLobbyOptions
            {
                IsPrivate = false,
                Player = MakePlayer(),
                Data = new Dictionary<string, DataObject>
                {
                    { KeyRelay,   new DataObject(DataObject.VisibilityOptions.Member, code) },
                    // Public fields ride the indexed columns the queries filter on.
                    { KeyMode,    new DataObject(DataObject.VisibilityOptions.Public, ((byte)mode).ToString(),        DataObject.IndexOptions.N1) },
                    { KeyMap,     new DataObject(DataObject.VisibilityOptions.Public, map.ToString(),       DataObject.IndexOptions.N2) },
                    { KeyAnyMap,  new DataObject(DataObject.VisibilityOptions.Public, anyMap ? "1" : "0", DataObject.IndexOptions.N3) },
                    { KeyVersion, new DataObject(DataObject.VisibilityOptions.Public, 1.ToString(), DataObject.IndexOptions.S1) },
                    // The host's region, so QuickJoin can keep players in-region.
                    { KeyRegion,  new DataObject(DataObject.VisibilityOptions.Public, string.IsNullOrEmpty(region) ? alloc.Region : region, DataObject.IndexOptions.S2) }
                }
            };
            var lobby = await Paced(() =>
                LobbyService.Instance.CreateLobbyAsync("graphite " + NetConst.ModeNames[(int)mode], maxPlayers, options), "opening a match");
            return (lobby, alloc);
        }

        public static Task<Lobby> JoinById(string id)
            => Paced(() => LobbyService.Instance.JoinLobbyByIdAsync(id, new JoinLobbyByIdOptions { Player = MakePlayer() }), "joining a match");

        /// <summary>Join the Relay allocation behind a lobby's join code.</summary>
        public static Task<JoinAllocation> JoinRelay(Lobby lobby)
        {
            // The relay code is stored with Member visibility, so only a lobby returned from a
            // join or create carries it, not a query result. The thrown message reaches players
            // verbatim through Friendly's last branch.
            if (lobby.Data == null || !lobby.Data.TryGetValue(KeyRelay, out var dd) || string.IsNullOrEmpty(dd.Value))
                throw new Exception("that match has no connection info");
            return Paced(() => RelayService.Instance.JoinAllocationAsync(dd.Value), "connecting");
        }

        /// <summary>Fire-and-forget keep-alive, called periodically while hosting.</summary>
        public static async void Heartbeat(string lobbyId)
        {
            // async void, so every exception has to be caught here. The ping is not paced, so a
            // missed beat is only logged.
            try { await LobbyService.Instance.SendHeartbeatPingAsync(lobbyId); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[Graphite] lobby heartbeat: " + e.Message); }
        }

        /// <summary>Refresh the lobby's live mode/map tags (queries read them).</summary>
        public static async void UpdateLobby(string lobbyId, OnlineMode mode, int map)
        {
            try
            {
                // Only mode and map are rewritten. The index options must match the ones Host
                // used, or the N1/N2 filters stop matching this lobby.
                await LobbyService.Instance.UpdateLobbyAsync(lobbyId, new UpdateLobbyOptions
                {
                    Data = new Dictionary<string, DataObject>
                    {
                        { KeyMode, new DataObject(DataObject.VisibilityOptions.Public, ((byte)mode).ToString(), DataObject.IndexOptions.N1) },
                        { KeyMap,  new DataObject(DataObject.VisibilityOptions.Public, map.ToString(),   DataObject.IndexOptions.N2) },
                    }
                });
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[Graphite] lobby update: " + e.Message); }
        }

        /// <summary>Eject a player from the lobby (the host's side of a kick).</summary>
        public static async void RemovePlayer(string lobbyId, string playerId)
        {
            if (string.IsNullOrEmpty(lobbyId) || string.IsNullOrEmpty(playerId)) return;
            try { await LobbyService.Instance.RemovePlayerAsync(lobbyId, playerId); }
            catch (Exception) { }   // they may already be gone - same outcome
        }

        /// <summary>Awaitable lobby exit: the host deletes the lobby, a client
        /// removes itself.</summary>
        public static async Task Leave(string lobbyId, bool host)
        {
            // PlayerId is null when not Ready, so without a session nothing is sent. A host
            // deleting the lobby ends it for every member.
            if (string.IsNullOrEmpty(lobbyId) || !Ready) return;
            try
            {
                if (host) await LobbyService.Instance.DeleteLobbyAsync(lobbyId);
                else      await LobbyService.Instance.RemovePlayerAsync(lobbyId, PlayerId);
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[Graphite] leaving lobby: " + e.Message); }
        }

        /// <summary>
        /// Returns fallback for a null lobby, a missing key or a value that is not an integer.
        /// </summary>
        public static int LobbyInt(Lobby l, string key, int fallback)
            => l?.Data != null && l.Data.TryGetValue(key, out var d) && int.TryParse(d.Value, out int v) ? v : fallback;
        public static string LobbyString(Lobby l, string key)
            => l?.Data != null && l.Data.TryGetValue(key, out var d) ? d.Value : null;
    }
}
