/*
 * Keeps the online session as a scene singleton: phase, roster, role, mode and map, and a clock
 * synced to the host. Matchmaking finds or hosts a lobby and relay through UgsServices, while
 * HostDirect and JoinDirect use a plain address; both paths end in Hook, which routes transport
 * events to the handlers. Messages are built in one shared writer between a Begin call and an End
 * call, so each must be finished before the next begins. End appends to per-peer outboxes or loops
 * back locally, and FlushOutboxes sends them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Networking.Transport.Relay;
using Unity.Services.Lobbies.Models;
using Unity.Services.Relay.Models;
using UnityEngine;
using UnityEngine.Events;

namespace Graphite.Online
{
	[DefaultExecutionOrder(-50)]
	public partial class NetSession : MonoBehaviour
	{
		/// <summary>
		/// Set in Awake and cleared in OnDestroy only if it still points here.
		/// </summary>
		public static NetSession I { get; private set; }

		public const int MinPlayers = 2;
		/// <summary>
		/// Also used as the hello timeout, the first heartbeat delay and a factor in match ids.
		/// </summary>
		public const float Countdown = 10f;

		private NetTransport _net;
		/// <summary>
		/// Matches this host has started; feeds match ids and map rotation.
		/// </summary>
		private int _matchCounter;
		/// <summary>
		/// Seconds the host's clock is ahead of this one; stays 0 on the host.
		/// </summary>
		private float _clockOffset;
		private float _nextPing;
		private float _nextHeartbeat;
		private float _nextRoom;
		private float _connectDeadline;
		private float _goDeadline;
		private bool _roomDirty;
		private bool _goSent;
		private bool _anyMap;

		public readonly List<NetPlayer> Players = new List<NetPlayer>();
		/// <summary>
		/// Next id the host hands out, a byte starting at 1; the host takes the first one.
		/// </summary>
		private byte _nextId = 1;

		public SessionPhase Phase { get; private set; }
		public event Action Changed;

		public bool IsHost { get; private set; }
		public bool Direct { get; private set; }
		public byte LocalId { get; private set; }
		public OnlineMode Mode { get; private set; }
		public int Map { get; private set; }
		internal string Code { get; private set; }
		internal string LobbyId { get; private set; }

		public OnlineMode SearchMode { get; private set; }
		public int SearchMap { get; private set; } = -1;
		public float SearchStarted { get; private set; }
		public string Status { get; private set; }
		public string Error { get; private set; }
		public string Notice { get; private set; }
		public MatchInfo Match { get; private set; }
		public int Rtt { get; private set; }
		public float StartsAt { get; private set; } = -1f;
		public string LastResultTitle { get; internal set; }
		public readonly List<NetPlayer> LastResults = new List<NetPlayer>();

		/// <summary>
		/// Relies on enum order: Room and every later phase count as in a session.
		/// </summary>
		public bool InSession => Phase >= SessionPhase.Room;
		public NetPlayer Local => Find(LocalId);
		public int MaxPlayers => OnlineConfig.I.maxPlayers;

		/// <summary>Server time, shared by everyone. The host's clock is the truth.</summary>
		public float ServerTime => Time.realtimeSinceStartup + (IsHost ? 0f : _clockOffset);


		private void Awake()
		{
			I = this;
			UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
		}

		private void OnDestroy()
		{
			UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
			ShutdownTransport();
			if (I == this) I = null;
		}

		private void OnApplicationQuit()
		{
			Leave(null);
		}

		public NetPlayer Find(byte id)
		{
			foreach (NetPlayer p in Players)
			{
				if (p.id == id) return p;
			}
			return null;
		}

		private NetPlayer ByPeer(int peer)
		{
			foreach (NetPlayer p in Players)
			{
				if (p.peer == peer) return p;
			}
			return null;
		}

		/// <summary>
		/// Listener exceptions are logged rather than thrown back into the network code that raised
		/// the event.
		/// </summary>
		private void Fire()
		{
			try
			{
				Changed?.Invoke();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		private void SetStatus(string status, string error = null)
		{
			Status = status;
			Error = error;
			Fire();
		}

		private void Fail(string error)
		{
			Debug.LogWarning("[Graphite] online: " + error);
			// Flushes and closes the transport first, then resets; Error is set after Reset, which
			// leaves it alone.
			ShutdownTransport();
			Reset();
			Error = error;
			Status = null;
			Fire();
		}


		private void Reset()
		{
			// Error, Status, Notice, Mode, Map, LocalId and the search settings are not touched
			// here; callers set those themselves.
			Phase = SessionPhase.Offline;
			IsHost = Direct = false;
			Players.Clear();
			_outbox.Clear();
			_helloDeadline.Clear();
			LobbyId = Code = null;
			Match = null;
			OnlineMatch.Pending = null;
			_nextId = 1;
			_clockOffset = 0f;
			_bestRtt = 999f;
			_goSent = false;
			_backToRoomAt = -1f;
			StartsAt = -1f;
			_anyMap = false;
		}

		private void ShutdownTransport()
		{
			if (_net != null)
			{
				FlushOutboxes(); // last words: a "go" everyone dropped is a hiccough in the match
				_net.Dispose();
				_net = null;
			}
		}

		public void FindMatch(OnlineMode mode, int map)
		{
			// Ignored unless offline; a new request gets a fresh retry budget.
			if (Phase != SessionPhase.Offline) return;
			_searchRetries = 0;
			Search(mode, map);
		}

		private async void Search(OnlineMode mode, int map)
		{
			// Each search, cancel, leave or merge bumps _searchToken. After every await a mismatch
			// means this search was superseded, so it stops and leaves any lobby it got.
			int token = ++_searchToken;
			SearchMode = mode;
			SearchMap = map;
			SearchStarted = Time.unscaledTime;
			Phase = SessionPhase.Connecting;
			SetStatus("signing in...");

			if (!await UgsServices.EnsureSignedIn())
			{
				if (token == _searchToken) Fail(UgsServices.LastError);
				return;
			}
			if (token != _searchToken) return;

			if (_region == null)
			{
				SetStatus("finding the fastest server...");
				string found = await UgsServices.BestRegion();
				// An empty string caches "no answer", so the region lookup runs only while _region
				// is still null.
				_region = found ?? ""; // relay's own pick if nothing answered
				if (token != _searchToken) return;
			}

			SetStatus("looking for a match...");
			HashSet<string> skip = new HashSet<string>();
			// Up to two quick-join tries, each skipping lobbies that already failed to join.
			int join_tries = 2;
			for (int attempt = 0; attempt < join_tries; attempt++)
			{
				Lobby found;
				try
				{
					found = await UgsServices.QuickJoin(mode, map, _region, skip);
				}
				catch (Exception e)
				{
					if (token == _searchToken) Fail(UgsServices.Friendly(e));
					return;
				}
				if (token != _searchToken)
				{
					if (found != null) UgsServices.Leave(found.Id, false);
					return;
				}
				// Nothing to join, so this player hosts instead.
				if (found == null) break;
				if (await TryJoin(found, token)) return;
				skip.Add(found.Id);
				if (token != _searchToken) return;
			}

			SetStatus("waiting for players...");
			// A negative map means any map, picked at random; otherwise it is clamped, so with 5
			// maps a request for 7 becomes 4.
			int map_pick = map >= 0 ? Mathf.Clamp(map, 0, Game.MapLibrary.Count - 1) : UnityEngine.Random.Range(0, Game.MapLibrary.Count);
			Lobby lobby;
			Allocation allocation;
			try
			{
				(lobby, allocation) = await UgsServices.Host(mode, map_pick, MaxPlayers, _region, map < 0);
			}
			catch (Exception e)
			{
				if (token == _searchToken) Fail(UgsServices.Friendly(e));
				return;
			}
			if (token != _searchToken)
			{
				UgsServices.Leave(lobby.Id, true);
				return;
			}
			_net = NetTransport.CreateHost(allocation.ToRelayServerData("dtls"), 0, out string error);
			if (_net == null)
			{
				UgsServices.Leave(lobby.Id, true);
				Fail(error);
				return;
			}
			LobbyId = lobby.Id;
			// Remembered for map rotation in StartMatch and for the merge search.
			_anyMap = map < 0;
			_nextMerge = Time.unscaledTime + 5f;
			BecomeHost(mode, map_pick, lobby.LobbyCode, false);
			if (VoiceChat.I != null) VoiceChat.I.JoinSession("graphite_" + lobby.Id);
		}

		private async Task<bool> TryJoin(Lobby lobby, int token)
		{
			try
			{
				LobbyId = lobby.Id;
				Code = lobby.LobbyCode;
				SetStatus("joining a match...");
				JoinAllocation allocation = await UgsServices.JoinRelay(lobby);
				if (token != _searchToken)
				{
					UgsServices.Leave(lobby.Id, false);
					return true;
				}
				_net = NetTransport.CreateClient(allocation.ToRelayServerData("dtls"), null, 0, out string error);
				if (_net == null) throw new Exception(error);
				Hook();
				// Update gives up on the connect after 12 s.
				_connectDeadline = Time.unscaledTime + 12f;
				if (VoiceChat.I != null) VoiceChat.I.JoinSession("graphite_" + lobby.Id);
				return true;
			}
			catch (Exception e)
			{
				Debug.LogWarning("[Graphite] couldn't join a found match: " + e.Message);
				UgsServices.Leave(lobby.Id, false);
				LobbyId = null;
				ShutdownTransport();
				return false;
			}
		}

		private void SearchAgain(string why)
		{
			string old_lobby = LobbyId;
			ShutdownTransport();
			if (!string.IsNullOrEmpty(old_lobby)) UgsServices.Leave(old_lobby, IsHost);
			if (VoiceChat.I != null) VoiceChat.I.LeaveSession();
			OnlineMode mode = SearchMode;
			int map = SearchMap;
			Reset();
			// Retries are counted until FindMatch or Leave resets them: the first two calls search
			// again, and the third gives up with the reason as the error.
			if (++_searchRetries > 2) { Error = why; Status = null; Fire(); return; }
			Search(mode, map);
		}

		public void CancelSearch()
		{
			// Bumping the token makes any search still awaiting abandon its work.
			_searchToken++;
			_requeue = false;
			Notice = null;
			if (Phase == SessionPhase.Connecting)
			{
				string lobby = LobbyId;
				bool host = IsHost;
				ShutdownTransport();
				if (!string.IsNullOrEmpty(lobby) && !Direct) UgsServices.Leave(lobby, host);
				if (VoiceChat.I != null) VoiceChat.I.LeaveSession();
				Reset();
				Error = null;
				Status = null;
				Fire();
				return;
			}
			if (Phase != SessionPhase.Offline) Leave(null);
		}

		/// <summary>
		/// Two matches of the same mode and map slowly find each other: the smaller game
		/// climbs into the bigger one. Only empty rooms come together, so no match is ever
		/// cut short, and the richer room always absorbs the poorer (player count, then
		/// lobby id) so two games can't collide head-on.
		/// </summary>
		private bool _merging;
		private bool _requeue;
		private int _searchToken;
		private int _searchRetries;
		private float _nextMerge;
		private string _region;

		private async void TryMerge()
		{
			// Guards against overlapping merges, since Update may call again while a lookup is
			// awaiting.
			if (_merging) return;
			_merging = true;
			try
			{
				List<Lobby> others = await UgsServices.FindOthers(Mode, _anyMap ? -1 : Map, LobbyId);
				// State is checked again after the await, since the room may have filled or
				// closed.
				if (Phase != SessionPhase.Room || !IsHost || Players.Count != 1 || others == null) return;
				Lobby best = null;
				foreach (Lobby o in others)
				{
					int count = o.Players != null ? o.Players.Count : 0;
					// Empty and full lobbies are skipped.
					if (count == 0 || o.AvailableSlots <= 0) continue;
					// Between two one-player rooms, only the one with the greater id moves: lobby
					// "b" joins "a", and "a" never joins "b".
					if (count <= 1 && string.CompareOrdinal(o.Id, LobbyId) >= 0) continue; // a tied pair combines one way only
					// Keeps the lobby with the most players; on a tie, the first one found stays.
					if (best != null && count <= (best.Players?.Count ?? 0)) continue;
					best = o;
				}
				if (best == null) return;
				Debug.Log("[Graphite] matchmaking: moving into a game with " + best.Players.Count + " player(s)");

				// Search settings are kept so a failed join can fall back to a fresh Search with
				// them.
				OnlineMode mode = SearchMode;
				int map = SearchMap;
				string old_lobby = LobbyId;
				ShutdownTransport();
				UgsServices.Leave(old_lobby, true);
				if (VoiceChat.I != null) VoiceChat.I.LeaveSession();
				Reset();
				int token = ++_searchToken;
				SearchMode = mode;
				SearchMap = map;
				Phase = SessionPhase.Connecting;
				SetStatus("joining a match...");
				Lobby joined = null;
				try { joined = await UgsServices.JoinById(best.Id); }
				catch (Exception e) { Debug.LogWarning("[Graphite] merge join failed: " + e.Message); }
				if (token != _searchToken) return;
				// A failed join falls back to a normal search, which may end up hosting again.
				if (joined == null || !await TryJoin(joined, token)) Search(mode, map);
			}
			catch (Exception e)
			{
				Debug.LogWarning("[Graphite] matchmaking merge: " + e.Message);
			}
			finally { _merging = false; }
		}

		/// <summary>Holds the searching screen in its waiting state, for a screenshot.</summary>
		internal void TestSearchLook(OnlineMode mode, int map, string status, string notice)
		{
			if (Phase != SessionPhase.Offline) return;
			SearchMode = mode;
			SearchMap = map;
			// Backdated 14 s so the screen shows its longer-wait state.
			SearchStarted = Time.unscaledTime - 14f;
			Phase = SessionPhase.Connecting;
			Notice = notice;
			SetStatus(status);
		}

		public void HostDirect(ushort port, OnlineMode mode, int map)
		{
			if (Phase != SessionPhase.Offline) return;
			_net = NetTransport.CreateHost(null, port, out string error);
			if (_net == null) { Fail(error); return; }
			SearchMode = mode;
			SearchMap = map;
			// The code shown for a direct host is the loopback address with its port.
			BecomeHost(mode, map, "127.0.0.1:" + port, true);
		}

		private void BecomeHost(OnlineMode mode, int map, string code, bool direct)
		{
			Notice = null;
			Hook();
			IsHost = true;
			Direct = direct;
			Mode = mode;
			// The map is clamped to the library's range.
			Map = Mathf.Clamp(map, 0, Game.MapLibrary.Count - 1);
			Code = code;
			// Peer 0 marks the host's own player; EndToAll skips it and loops back instead.
			LocalId = _nextId++;
			Players.Clear();
			Players.Add(new NetPlayer
			{
				id = LocalId,
				name = Account.Username ?? "player",
				ugsId = direct ? "" : UgsServices.PlayerId,
				look = OnlineCosmetics.Local(),
				host = true,
				ready = true,
				peer = 0,
			});
			Phase = SessionPhase.Room;
			// The first heartbeat waits Countdown seconds.
			_nextHeartbeat = Time.unscaledTime + Countdown;
			OnlineChat.History.Clear();
			SetStatus(null);
			_roomDirty = true;
		}

		public void JoinDirect(string address, ushort port)
		{
			if (Phase != SessionPhase.Offline) return;
			Phase = SessionPhase.Connecting;
			SearchStarted = Time.unscaledTime;
			Direct = true;
			Code = address + ":" + port;
			_net = NetTransport.CreateClient(null, address, port, out string error);
			if (_net == null) { Fail(error); return; }
			Hook();
			_connectDeadline = Time.unscaledTime + 15f;
			SetStatus("joining a match...");
		}

		private void Hook()
		{
			_net.PeerConnected += OnPeerConnected;
			_net.PeerDisconnected += OnPeerDisconnected;
			_net.Data += OnData;
		}

		/// <summary>
		/// The game is shutting down: drop the session now and make the matchmaker forget
		/// the seat.
		/// </summary>
		internal Task LeaveForQuit()
		{
			if (Phase == SessionPhase.Offline) return Task.CompletedTask;
			_searchToken++;
			bool was_host = IsHost;
			bool direct = Direct;
			string lobby = LobbyId;
			ShutdownTransport();
			Reset();
			if (string.IsNullOrEmpty(lobby) || direct) return Task.CompletedTask;
			// Returns the lobby leave so the caller can await it before quitting.
			return UgsServices.Leave(lobby, was_host);
		}

		public void Leave(string reason = null, bool requeue = false)
		{
			if (Phase == SessionPhase.Offline) return;
			_searchToken++;
			bool host = IsHost;
			// Captured before Reset clears the role, lobby and phase.
			bool playing = Phase == SessionPhase.Loading || Phase == SessionPhase.Playing;
			bool direct = Direct;
			string lobby = LobbyId;
			ShutdownTransport();
			if (!string.IsNullOrEmpty(lobby) && !direct) UgsServices.Leave(lobby, host);
			if (VoiceChat.I != null) VoiceChat.I.LeaveSession();
			Reset();
			Error = reason;
			Notice = reason;
			Status = null;
			OnlineChat.Notice(reason ?? "you left the match");
			// Requeue applies only to matchmade sessions.
			_requeue = requeue && !direct;
			_searchRetries = 0;
			Fire();
			if (playing && Game.GameDirector.I != null && Game.GameDirector.I.CurrentPhase != Game.GameDirector.Phase.Menu)
			{
				_menuPageOwed = true;
				Game.GameDirector.I.ReturnToMenu();
			}
		}

		// ---------------------------------------------------------------- teams

		public void SwitchTeam()
		{
			NetPlayer me = Local;
			if (me == null || Mode != OnlineMode.TeamDeathmatch || Phase != SessionPhase.Room) return;
			// Flips between team 0 and team 1.
			byte next = (byte)(1 - me.team);
			if (IsHost) TrySetTeam(me, next);
			else { ToHost(Msg.Team).U8(next); EndToHost(); }
		}

		private void TrySetTeam(NetPlayer p, byte team)
		{
			// Compares the target side against the rest without p. With one player on each side, a
			// switch sees have=1, other=0 and is refused, so 2v0 can't happen; a lone player may
			// switch freely.
			team = (byte)Mathf.Clamp(team, 0, 1);
			// No stacking: a side can't get more than one man ahead.
			int have = Players.Count(x => x.team == team && x != p);
			int other = Players.Count(x => x.team != team && x != p);
			if (have > other) return;
			p.team = team;
			_roomDirty = true;
			Fire();
		}

		private void BalanceTeams()
		{
			int a = 0, b = 0;
			foreach (NetPlayer p in Players.OrderBy(x => x.id))
			{
				// Deals teams alternately by id: ids 1, 2, 3 become 0, 1, 0.
				if (a <= b) { p.team = 0; a++; }
				else { p.team = 1; b++; }
			}
		}

		private byte AutoTeam()
		{
			int red = Players.Count(p => p.team == 0), blue = Players.Count(p => p.team == 1);
			// Ties go to team 0.
			return (byte)(red <= blue ? 0 : 1);
		}

		// ---------------------------------------------------------------- chat

		public void SendChat(string text)
		{
			if (!InSession) return;
			if (IsHost) { HostChat(Local, text); return; }
			// Clients send the raw text with a 400 limit; the host sanitizes it in HostChat.
			ToHost(Msg.Chat).Str(text, 400);
			EndToHost();
		}

		private void HostChat(NetPlayer from, string text)
		{
			text = OnlineChat.Sanitize(text);
			if (from == null || text.Length == 0) return;
			// At most one message per 0.4 s per player; extras are dropped.
			if (Time.unscaledTime - from.lastChat < 0.4f) return;
			from.lastChat = Time.unscaledTime;
			var w = AllMsg(Msg.Chat);
			w.U8(from.id);
			w.Str(text, 400);
			EndToAll(true);
		}

		// ---------------------------------------------------------------- rooms & matches

		public void StartMatch()
		{
			if (!IsHost || Phase != SessionPhase.Room) return;
			if (_anyMap && _matchCounter > 0 && Game.MapLibrary.Count > 1)
			{
				// Range excludes its maximum, so pick is 0 to Count-2, and values at or above the
				// current map shift up one. With 4 maps and map 2: 0 and 1 stay, 2 becomes 3, so
				// the current map never repeats.
				int pick = UnityEngine.Random.Range(0, Game.MapLibrary.Count - 1);
				Map = pick >= Map ? pick + 1 : pick; // a different map than the last one
				if (!Direct && !string.IsNullOrEmpty(LobbyId)) UgsServices.UpdateLobby(LobbyId, Mode, Map);
			}
			_matchCounter++;
			StartsAt = -1f;
			// The id mixes the counter with the clock: at time 123.45, 1234 % 1000 = 234, times
			// 100 is 23400, plus counter 3 gives 23403.
			MatchInfo m = new MatchInfo
			{
				id = _matchCounter + (int)(Time.realtimeSinceStartup * Countdown) % 1000 * 100,
				mode = Mode,
				map = Map,
				killLimit = NetConst.KillLimit(Mode),
				timeLimit = NetConst.TimeLimit(Mode),
			};
			// Team deathmatch is rebalanced only when the sides differ by more than one.
			if (Mode == OnlineMode.TeamDeathmatch) BalanceIfLopsided();
			// Everyone must report Loaded again, and scores restart.
			foreach (NetPlayer p in Players) { p.loaded = false; p.kills = p.deaths = 0; }
			_goSent = false;
			_goDeadline = Time.unscaledTime + 25f;
			WriteMatch(AllMsg(Msg.StartMatch), m);
			EndToAll(true);
			_roomDirty = true;
		}

		private void BalanceIfLopsided()
		{
			int red = Players.Count(p => p.team == 0), blue = Players.Count - red;
			if (Mathf.Abs(red - blue) > 1) BalanceTeams();
		}

		private static void WriteMatch(NetWriter w, MatchInfo m)
		{
			w.I32(m.id);
			w.U8((byte)m.mode);
			w.U8(m.map);
			w.U16(m.killLimit);
			w.F32(m.timeLimit);
		}

		private static MatchInfo ReadMatch(NetReader r)
		{
			return new MatchInfo { id = r.I32(), mode = (OnlineMode)r.U8(), map = r.U8(), killLimit = r.U16(), timeLimit = r.F32() };
		}

		private void BeginLoad(MatchInfo m)
		{
			Match = m;
			Mode = m.mode;
			Map = m.map;
			Phase = SessionPhase.Loading;
			OnlineMatch.Pending = m;
			Fire();
			Game.GameDirector d = Game.GameDirector.I;
			if (d == null) return;
			Game.GameDirector.TestHoldWaves = true; // online matches start in submission, in every mode
			// Starts only from the menu; from inside a run it sends the director back to the menu
			// and stops here.
			if (d.CurrentPhase != Game.GameDirector.Phase.Menu)
			{
				_menuPageOwed = false; // we're already in a run; don't drag it to a menu page
				d.ReturnToMenu();
				return;
			}
			d.StartMatch(Game.GameDirector.GameMode.Waves, m.map);
		}


		/// <summary>Host: put everybody back in the lobby - same teams, ready for another.</summary>
		public void BackToRoom()
		{
			// The BackToRoom message loops back to the host, whose ClientHandle runs ReturnToRoom
			// like every client's.
			if (!IsHost || Phase != SessionPhase.Playing && Phase != SessionPhase.Loading) return;
			AllMsg(Msg.BackToRoom);
			EndToAll(true);
		}

		/// <summary>Called by the match when its scoreboard times out.</summary>
		internal void ScheduleBackToRoom(float seconds)
		{
			// Update calls BackToRoom once this time passes.
			_backToRoomAt = Time.unscaledTime + seconds;
		}

		internal void OnMatchAbandoned()
		{
			if (Phase == SessionPhase.Playing || Phase == SessionPhase.Loading) Leave("you left the match");
		}

		// ---------------------------------------------------------------- transport plumbing

		private float _bestRtt = 999f;
		private float _backToRoomAt = -1f;
		private bool _menuPageOwed;
		private float _lobbyUpdateAt = -1f;
		/// <summary>
		/// Host only: pending bytes per peer, and the time by which each new peer must say hello.
		/// </summary>
		private readonly Dictionary<int, NetWriter> _outbox = new Dictionary<int, NetWriter>();
		private readonly Dictionary<int, float> _helloDeadline = new Dictionary<int, float>();
		/// <summary>
		/// One shared writer holds the message being built; _msgAt is where BeginMsg started it.
		/// </summary>
		private readonly NetWriter _msg = new NetWriter(256);
		private int _msgAt;
		private NetWriter Outbox(int peer)
		{
			// Created on first use for each peer.
			if (!_outbox.TryGetValue(peer, out NetWriter w)) { w = new NetWriter(512); _outbox[peer] = w; }
			return w;
		}

		internal NetWriter ToHost(Msg m)
		{
			_msg.Reset();
			_msgAt = _msg.BeginMsg(m);
			return _msg;
		}

		internal void EndToHost()
		{
			_msg.EndMsg(_msgAt);
			// The host's own actions go straight into HostHandle as the local player.
			if (IsHost) { Loopback(true); return; } // the host's own client sees its own action
			_toHost.Append(_msg);
		}

		internal NetWriter AllMsg(Msg m)
		{
			_msg.Reset();
			_msgAt = _msg.BeginMsg(m);
			return _msg;
		}

		internal void EndToAll(bool includeSelf = true, int exceptPeer = -1)
		{
			_msg.EndMsg(_msgAt);
			foreach (NetPlayer p in Players)
			{
				// Skips the host's own player (peer 0) and the excluded peer.
				if (p.peer <= 0 || p.peer == exceptPeer) continue;
				Outbox(p.peer).Append(_msg);
			}
			if (includeSelf) Loopback(false);
		}

		/// <summary>Host: the next message goes to one person, or to the host's own screen.</summary>
		internal NetWriter ToPeerMsg(Msg m)
		{
			// Same as AllMsg; the End call chooses the destination.
			return AllMsg(m);
		}

		internal void EndToPeer(int peer)
		{
			_msg.EndMsg(_msgAt);
			// Peer 0 is the host's own screen.
			if (peer == 0) { Loopback(false); return; }
			Outbox(peer).Append(_msg);
		}

		internal void EndToPlayer(byte id)
		{
			NetPlayer p = Find(id);
			// An unknown player still has the message closed, and it is dropped.
			if (p == null) { _msg.EndMsg(_msgAt); return; }
			EndToPeer(p.peer);
		}

		/// <summary>Runs a message through the same path as if it came over the wire.</summary>
		private void Loopback(bool fromClient)
		{
			// Copied because a handler may build a reply in _msg, which would overwrite the bytes
			// being read.
			byte[] copy = new byte[_msg.Length];
			Buffer.BlockCopy(_msg.Buffer, 0, copy, 0, copy.Length);
			_loop.Set(copy, 0, copy.Length);
			Msg id = (Msg)_loop.U8();
			// Frames are a 1-byte id and a 16-bit size, the same layout OnData parses.
			int size = _loop.U16();
			NetReader sub = new NetReader();
			_loop.Sub(sub, size);
			if (fromClient) HostHandle(Local, id, sub);
			else ClientHandle(id, sub);
		}

		// unreliable publishes go straight to the wire, not through the reliable queue
		internal void SendUnreliable(int peer, NetWriter packet)
		{
			if (_net == null) return;
			// Bypasses the outboxes, so it goes out immediately.
			_net.Send(peer, packet, reliable: false);
		}

		private readonly NetWriter _packet = new NetWriter(1024);
		private readonly NetReader _sub = new NetReader();
		private readonly NetReader _loop = new NetReader();
		private readonly NetWriter _toHost = new NetWriter(512);

		private void FlushOutboxes()
		{
			if (_net == null) return;
			if (!IsHost)
			{
				// A buffer is cleared only after a successful send; otherwise it stays and is
				// retried on the next flush.
				if (_toHost.Length > 0 && _net.Send(0, _toHost)) _toHost.Reset();
				return;
			}
			foreach (KeyValuePair<int, NetWriter> kv in _outbox)
			{
				if (kv.Value.Length > 0 && _net.Send(kv.Key, kv.Value)) kv.Value.Reset();
			}
		}

		private void SendRoom()
		{
			var w = AllMsg(Msg.Room);
			// Layout must match ReadRoom field for field.
			w.U8((byte)Phase);
			w.U8((byte)Mode);
			w.U8((byte)Map);
			w.F32(StartsAt);
			w.Bool(Match != null);
			if (Match != null) WriteMatch(w, Match);
			w.U8(Players.Count);
			foreach (NetPlayer p in Players)
			{
				w.U8(p.id);
				w.Str(p.name, 64);
				w.Str(p.ugsId, 96);
				w.Str(p.look, 2048);
				w.U8(p.team);
				w.Bool(p.ready);
				w.Bool(p.host);
				// Ping is clamped to 0 to 9999 to fit the 16-bit field.
				w.U16(Mathf.Clamp(p.ping, 0, 9999));
				w.I16(p.kills);
				w.I16(p.deaths);
			}
			// Not looped back, since the host never reads its own room message; Fire refreshes the
			// host's UI directly.
			EndToAll(false);
			Fire();
		}

		// ---------------------------------------------------------------- network events & messages

		private void OnPeerConnected(int peer)
		{
			// A new peer must say hello within Countdown seconds or Update kicks it.
			if (IsHost) { _helloDeadline[peer] = Time.unscaledTime + Countdown; return; } // must introduce itself
			// We dialled the host: introduce ourselves.
			var w = ToHost(Msg.Hello);
			w.U16(1);
			w.Str(Account.Username ?? "player", 64);
			w.Str(Direct ? "" : UgsServices.PlayerId ?? "", 96);
			w.Str(OnlineCosmetics.Local(), 2048);
			EndToHost();
			FlushOutboxes(); // don't sit behind the render loop - the lobby has a short life
			SetStatus("joining the room...");
		}

		private void OnPeerDisconnected(int peer, string reason)
		{
			if (IsHost)
			{
				// Removes the peer's pending hello and buffered bytes before dropping its player.
				_helloDeadline.Remove(peer);
				_outbox.Remove(peer);
				NetPlayer p = ByPeer(peer);
				if (p != null) RemovePlayer(p, p.name + " left");
				return;
			}
			// A connect that dies is retried through a fresh search unless the join was direct.
			if (Phase == SessionPhase.Connecting)
			{
				if (Direct) Fail("couldn't connect (" + reason + ")");
				else SearchAgain("couldn't reach a match - try again in a moment");
				return;
			}
			// Losing the host ends the session; matchmade players are queued for another search.
			if (Direct) Leave("the match ended - the player hosting it left");
			else Leave("the match ended (the player hosting it left) - finding you another one", requeue: true);
		}

		private void RemovePlayer(NetPlayer p, string notice)
		{
			Players.Remove(p);
			// Also frees the player's lobby seat in matchmade games.
			if (!Direct && !string.IsNullOrEmpty(LobbyId) && !string.IsNullOrEmpty(p.ugsId)) UgsServices.RemovePlayer(LobbyId, p.ugsId);
			if (OnlineMatch.I != null) OnlineMatch.I.OnPlayerLeft(p.id);
			var w = AllMsg(Msg.Chat);
			w.U8(0);
			w.Str(notice);
			EndToAll(true);
			_roomDirty = true;
		}

		private void OnData(int peer, NetReader packet)
		{
			// Unpacks each framed message; Sub fails on a truncated frame, and the rest of the
			// packet is dropped.
			while (packet.More)
			{
				Msg id = (Msg)packet.U8();
				int size = packet.U16();
				if (!packet.Sub(_sub, size)) break;
				try
				{
					if (IsHost)
					{
						NetPlayer from = ByPeer(peer);
						// From an unknown peer only Hello is accepted; anything else is ignored.
						if (from == null) { if (id == Msg.Hello) HostHello(peer, _sub); continue; }
						HostHandle(from, id, _sub);
					}
					else ClientHandle(id, _sub);
				}
				catch (Exception e)
				{
					// A failing message is logged, and the loop goes on to the next one.
					Debug.LogException(e);
				}
			}
		}
	}
}
