// Stand-in for Unity.Services.Lobbies: lobbies kept in the store's "lobbies" table, shared by the processes here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Lobbies.Models;

namespace Unity.Services.Lobbies
{
    public enum LobbyExceptionReason { Forbidden, InvalidJoinCode, LobbyFull, LobbyLocked, LobbyNotFound, NetworkError, RateLimited, Unauthorized }

    public class LobbyServiceException : RequestFailedException
    {
        public LobbyExceptionReason Reason { get; }

        internal LobbyServiceException(LobbyExceptionReason reason, string message) : base(message) { Reason = reason; }
    }

    public class CreateLobbyOptions
    {
        public bool IsPrivate { get; set; }
        public Player Player { get; set; }
        public Dictionary<string, DataObject> Data { get; set; }
    }

    public class JoinLobbyByIdOptions
    {
        public Player Player { get; set; }
    }

    public class UpdateLobbyOptions
    {
        public Dictionary<string, DataObject> Data { get; set; }
    }

    public class QueryLobbiesOptions
    {
        public int Count { get; set; } = 10;
        public List<QueryFilter> Filters { get; set; }
        public List<QueryOrder> Order { get; set; }
    }

    public interface ILobbyService
    {
        Task<Lobby> CreateLobbyAsync(string lobbyName, int maxPlayers, CreateLobbyOptions options = null);
        Task<QueryResponse> QueryLobbiesAsync(QueryLobbiesOptions options = null);
        Task<Lobby> JoinLobbyByIdAsync(string lobbyId, JoinLobbyByIdOptions options = null);
        Task<Lobby> UpdateLobbyAsync(string lobbyId, UpdateLobbyOptions options);
        Task SendHeartbeatPingAsync(string lobbyId);
        Task RemovePlayerAsync(string lobbyId, string playerId);
        Task DeleteLobbyAsync(string lobbyId);
    }

    public static class LobbyService
    {
        static readonly StoredLobbies Service = new StoredLobbies();
        public static ILobbyService Instance => UnityServices.Require<ILobbyService>(Service);
    }

    internal sealed class StoredLobbies : ILobbyService
    {
        /// <summary>A lobby with no heartbeat or update for this long is gone (Unity marks it inactive after 30 s).</summary>
        const double ActiveSeconds = 30;

        static Task<T> Run<T>(Func<List<Lobby>, string, T> work)
        {
            string me = AuthenticationService.Caller;
            return Task.Run(() =>
            {
                if (me == null) throw new LobbyServiceException(LobbyExceptionReason.Unauthorized, "the player is not signed in");
                return Store.Update("lobbies", (List<Lobby> all) =>
                {
                    // Unity keeps an inactive lobby and only leaves it out of query results; this
                    // stub deletes it outright, players and data included, once 30 seconds pass
                    // without a heartbeat or update.
                    all.RemoveAll(l => (DateTime.UtcNow - l.LastActive).TotalSeconds > ActiveSeconds);
                    return work(all, me);
                });
            });
        }

        static Lobby Find(List<Lobby> all, string id)
            => all.Find(l => l.Id == id) ?? throw new LobbyServiceException(LobbyExceptionReason.LobbyNotFound, "lobby not found: " + id);

        static Lobby Hosted(List<Lobby> all, string id, string me)
        {
            var l = Find(all, id);
            if (l.HostId != me) throw new LobbyServiceException(LobbyExceptionReason.Forbidden, "only the host may do this");
            return l;
        }

        static Player Member(Player p, string me)
        {
            p ??= new Player();
            p.Id = me;
            return p;
        }

        public Task<Lobby> CreateLobbyAsync(string lobbyName, int maxPlayers, CreateLobbyOptions options = null) => Run((all, me) =>
        {
            if (string.IsNullOrEmpty(lobbyName) || maxPlayers < 1 || maxPlayers > 100)
                throw new ArgumentException("a lobby needs a name and 1 to 100 players");
            var l = new Lobby
            {
                Id = Store.NewId(22), LobbyCode = Store.NewId(6, "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"), Name = lobbyName,
                HostId = me, MaxPlayers = maxPlayers, IsPrivate = options?.IsPrivate ?? false,
                Data = options?.Data ?? new Dictionary<string, DataObject>(),
                Players = new List<Player> { Member(options?.Player, me) },
                Created = DateTime.UtcNow, LastActive = DateTime.UtcNow,
            };
            all.Add(l);
            return l;
        });

        /// <summary>Public lobbies that pass every filter, in the asked order; Member data is left out.</summary>
        public Task<QueryResponse> QueryLobbiesAsync(QueryLobbiesOptions options = null) => Run((all, me) =>
        {
            var order = options?.Order ?? new List<QueryOrder>();
            var found = all.Where(l => !l.IsPrivate && (options?.Filters ?? new List<QueryFilter>()).All(f => f.Matches(l)))
                .OrderBy(l => l, Comparer<Lobby>.Create((a, b) => order.Select(o => o.Compare(a, b)).FirstOrDefault(c => c != 0)))
                .Take(options?.Count ?? 10);
            return new QueryResponse(found.Select(l => Store.Clone(l).WithoutMemberData()).ToList());
        });

        public Task<Lobby> JoinLobbyByIdAsync(string lobbyId, JoinLobbyByIdOptions options = null) => Run((all, me) =>
        {
            var l = Find(all, lobbyId);
            if (l.Players.Exists(p => p.Id == me)) return l;
            if (l.AvailableSlots <= 0) throw new LobbyServiceException(LobbyExceptionReason.LobbyFull, "the lobby is full");
            l.Players.Add(Member(options?.Player, me));
            return l;
        });

        /// <summary>Sets the given data keys (a null value removes one); counts as a heartbeat.</summary>
        public Task<Lobby> UpdateLobbyAsync(string lobbyId, UpdateLobbyOptions options) => Run((all, me) =>
        {
            var l = Hosted(all, lobbyId, me);
            foreach (var kv in options?.Data ?? new Dictionary<string, DataObject>())
                if (kv.Value == null) l.Data.Remove(kv.Key);
                else l.Data[kv.Key] = kv.Value;
            l.LastActive = DateTime.UtcNow;
            return l;
        });

        public Task SendHeartbeatPingAsync(string lobbyId) => Run((all, me) => Hosted(all, lobbyId, me).LastActive = DateTime.UtcNow);

        /// <summary>The host removes anyone, a player removes itself; a host that leaves hands the lobby on.</summary>
        public Task RemovePlayerAsync(string lobbyId, string playerId) => Run((all, me) =>
        {
            var l = Find(all, lobbyId);
            if (me != l.HostId && me != playerId) throw new LobbyServiceException(LobbyExceptionReason.Forbidden, "only the host may remove others");
            l.Players.RemoveAll(p => p.Id == playerId);
            if (l.Players.Count == 0) all.Remove(l);
            else if (l.HostId == playerId) l.HostId = l.Players[0].Id;
            return l;
        });

        public Task DeleteLobbyAsync(string lobbyId) => Run((all, me) => all.Remove(Hosted(all, lobbyId, me)));
    }
}

namespace Unity.Services.Lobbies.Models
{
    using System.Text.Json.Serialization;

    public class Lobby
    {
        [JsonInclude] public string Id { get; internal set; }
        [JsonInclude] public string LobbyCode { get; internal set; }
        [JsonInclude] public string HostId { get; internal set; }
        [JsonInclude] public Dictionary<string, DataObject> Data { get; internal set; }
        [JsonInclude] public List<Player> Players { get; internal set; }
        public int AvailableSlots => MaxPlayers - Players.Count;
        /// <summary>
        /// Unity's Lobby exposes Name, MaxPlayers, IsPrivate and Created publicly, with LastUpdated
        /// where this stub has LastActive; here they are internal, so code outside this assembly
        /// cannot read them.
        /// </summary>
        [JsonInclude] internal string Name { get; set; }
        [JsonInclude] internal int MaxPlayers { get; set; }
        [JsonInclude] internal bool IsPrivate { get; set; }
        [JsonInclude] internal DateTime Created { get; set; }
        [JsonInclude] internal DateTime LastActive { get; set; }

        [JsonConstructor]
        internal Lobby() { }

        internal Lobby WithoutMemberData()
        {
            Data = Data.Where(kv => kv.Value.Visibility != DataObject.VisibilityOptions.Member).ToDictionary(kv => kv.Key, kv => kv.Value);
            foreach (var p in Players)
                p.Data = p.Data?.Where(kv => kv.Value.Visibility != PlayerDataObject.VisibilityOptions.Member).ToDictionary(kv => kv.Key, kv => kv.Value);
            return this;
        }
    }

    public class Player
    {
        public Player(string id = null, Dictionary<string, PlayerDataObject> data = null)
        {
            Id = id;
            Data = data;
        }

        [JsonInclude] public string Id { get; internal set; }
        [JsonInclude] public Dictionary<string, PlayerDataObject> Data { get; internal set; }
    }

    public class PlayerDataObject
    {
        public enum VisibilityOptions { Member = 2 }

        public PlayerDataObject(VisibilityOptions visibility, string value = null)
        {
            Visibility = visibility;
            Value = value;
        }

        public VisibilityOptions Visibility { get; }
        public string Value { get; }
    }

    public class DataObject
    {
        public enum VisibilityOptions { Public = 1, Member = 2 }
        /// <summary>The indexed column a public value is queried by (default: none).</summary>
        public enum IndexOptions { S1 = 1, S2, N1 = 6, N2, N3 }

        public DataObject(VisibilityOptions visibility, string value = null, IndexOptions index = default)
        {
            Visibility = visibility;
            Value = value;
            Index = index;
        }

        public VisibilityOptions Visibility { get; }
        public string Value { get; }
        public IndexOptions Index { get; }
    }

    public class QueryFilter
    {
        /// <summary>
        /// Unity filters on more fields, among them Name, MaxPlayers and the S1 to S5 and N1 to N5
        /// indexes; this stub takes only these five, so a value indexed N3 is stored but cannot be
        /// filtered on.
        /// </summary>
        public enum FieldOptions { AvailableSlots, S1, S2, N1, N2 }
        /// <summary>
        /// Unity's filter also has the NE, LT, LE, GE and CONTAINS operators; this stub has only EQ
        /// and GT.
        /// </summary>
        public enum OpOptions { EQ, GT }

        readonly FieldOptions _field;
        readonly string _value;
        readonly OpOptions _op;

        public QueryFilter(FieldOptions field, string value, OpOptions op)
        {
            _field = field;
            _value = value;
            _op = op;
        }

        /// <summary>N fields compare as numbers, S fields as text; a lobby without the field fails.</summary>
        internal bool Matches(Lobby l)
        {
            string have = _field == FieldOptions.AvailableSlots ? l.AvailableSlots.ToString()
                : l.Data.Values.FirstOrDefault(d => d.Index.ToString() == _field.ToString())?.Value;
            if (have == null) return false;
            int c;
            if (_field == FieldOptions.S1 || _field == FieldOptions.S2) c = string.CompareOrdinal(have, _value);
            else if (double.TryParse(have, out var a) && double.TryParse(_value, out var b)) c = a.CompareTo(b);
            else return false;
            return _op == OpOptions.EQ ? c == 0 : c > 0;
        }
    }

    public class QueryOrder
    {
        /// <summary>
        /// Unity can order by further fields, such as Name and LastUpdated; this stub sorts only by
        /// these two.
        /// </summary>
        public enum FieldOptions { AvailableSlots, Created }

        readonly bool _asc;
        readonly FieldOptions _field;

        public QueryOrder(bool asc, FieldOptions field)
        {
            _asc = asc;
            _field = field;
        }

        internal int Compare(Lobby a, Lobby b)
        {
            int c = _field == FieldOptions.AvailableSlots ? a.AvailableSlots.CompareTo(b.AvailableSlots) : a.Created.CompareTo(b.Created);
            return _asc ? c : -c;
        }
    }

    public class QueryResponse
    {
        internal QueryResponse(List<Lobby> results) { Results = results; }

        public List<Lobby> Results { get; }
    }
}
