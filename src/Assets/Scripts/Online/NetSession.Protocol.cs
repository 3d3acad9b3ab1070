/*
 * Handles the session's wire messages and drives the session each frame. On the host, a peer's
 * first Hello goes to HostHello, which checks the version and room size, assigns an id, name and
 * team, and answers with Welcome, plus StartMatch if a match is already underway. Later messages
 * from known players go to HostHandle. Clients route every message through ClientHandle, which
 * tracks room state, chat, clock sync and match start. Update polls the transport, runs the host's
 * timers or the client's connect timeout and pings, then flushes the outboxes, which LateUpdate
 * flushes again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Services.Lobbies.Models;
using UnityEngine;

namespace Graphite.Online
{
	public partial class NetSession
	{
		// ---------------------------------------------------------------- host: people

		private void HostHello(int peer, NetReader r)
		{
			// The peer has spoken, so it drops out of the unanswered-hello kick in Update.
			_helloDeadline.Remove(peer);
			// Fields are read in the order OnPeerConnected writes them: version, name, UGS id,
			// look.
			int version = r.U16();
			string name = r.Str().Trim();
			string ugs = r.Str();
			string look = r.Str();
			string kick = null;
			// Only version 1 is admitted, the value OnPeerConnected sends.
			if (version != 1) kick = "that match runs a different version of the game";
			else if (Players.Count >= MaxPlayers) kick = "the game is full";
			if (kick != null)
			{
				// The reason is queued and flushed before the kick, so it goes out ahead of the
				// disconnect.
				ToPeerMsg(Msg.Reject).Str(kick);
				EndToPeer(peer);
				FlushOutboxes();
				_net.Kick(peer);
				return;
			}
			if (string.IsNullOrEmpty(name)) name = "player";
			// Two people opening the same menu default to the same name.
			string baseName = name;
			int n = 2;
			// Names compare case-insensitively, and a clash appends a counter from 2 up: if
			// "player" and "player2" are taken, the newcomer becomes "player3".
			while (Players.Any(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase)))
			{
				name = baseName + n;
				n++;
			}
			NetPlayer p = new NetPlayer { id = _nextId++, name = name, ugsId = ugs, look = look, peer = peer };
			// The team is picked before the newcomer is added, so they join the smaller side.
			p.team = AutoTeam();
			// _nextId is a byte, so after 255 it wraps to 0; 0 is skipped because sender id 0
			// marks system chat notices.
			if (_nextId == 0) _nextId = 1; // ids run out at 255, never above it
			Players.Add(p);
			// Welcome tells the peer its own id, and the SendRoom after it carries a roster that
			// already includes them.
			ToPeerMsg(Msg.Welcome).U8(p.id);
			EndToPeer(peer);
			SendRoom();
			var w = AllMsg(Msg.Chat);
			// Sender 0 marks a system notice; EndToAll(true) also loops it into the host's own
			// ClientHandle.
			w.U8(0);
			w.Str(p.name + " joined");
			EndToAll(true);
			if (Phase == SessionPhase.Loading || Phase == SessionPhase.Playing)
			{
				// Match already underway: they start loading it now.
				if (Match != null)
				{
					// Only the newcomer gets this StartMatch; everyone else already has it.
					NetWriter late = ToPeerMsg(Msg.StartMatch);
					WriteMatch(late, Match);
					EndToPeer(peer);
				}
			}
		}

		private void HostHandle(NetPlayer from, Msg id, NetReader r)
		{
			// Ids this switch doesn't know are handed on to the running match, if there is one.
			switch (id)
			{
				case Msg.Ready:
					from.ready = r.Bool();
					// Only marks the room dirty; Update rebroadcasts it at most every 0.25 s.
					_roomDirty = true;
					break;
				case Msg.Team:
					TrySetTeam(from, r.U8());
					break;
				case Msg.Chat:
					HostChat(from, r.Str());
					break;
				case Msg.Ping:
				{
					// t is the client's own timestamp, echoed back unchanged; rtt is the client's
					// last measured Rtt in ms, kept for the roster.
					float t = r.F32();
					int rtt = r.U16();
					from.ping = rtt;
					NetWriter back = ToPeerMsg(Msg.Pong);
					back.F32(t);
					// Returning the host's clock next to the echoed timestamp lets the client work
					// out its clock offset.
					back.F32(ServerTime);
					EndToPeer(from.peer);
					break;
				}
				case Msg.Loaded:
				{
					int match = r.I32();
					// A Loaded for a stale match id is ignored.
					if (Match != null && match == Match.id)
					{
						from.loaded = true;
						// Late arrival: they're loaded already, and the run is on, but the go
						// and the roster went out before they got here.
						if (_goSent && OnlineMatch.I != null) OnlineMatch.I.HostLateJoin(from);
					}
					break;
				}
				case Msg.Look:
					from.look = r.Str();
					_roomDirty = true;
					break;
				default:
					if (OnlineMatch.I != null) OnlineMatch.I.HostHandle(from, id, r);
					break;
			}
		}

		// ---------------------------------------------------------------- client

		private void ClientHandle(Msg id, NetReader r)
		{
			switch (id)
			{
				case Msg.Welcome:
					Notice = null;
					LocalId = r.U8();
					Phase = SessionPhase.Room;
					OnlineChat.History.Clear();
					SetStatus(null);
					break;
				case Msg.Reject:
				{
					string why = r.Str();
					// During a matchmade connect, a refusal such as a full game or another version
					// starts a fresh search; direct joins fail outright.
					if (Phase == SessionPhase.Connecting && !Direct) SearchAgain(why);
					else Fail(why);
					break;
				}
				case Msg.Room:
					// The host builds its own room and never needs to read it back.
					if (!IsHost) ReadRoom(r);
					break;
				case Msg.Chat:
				{
					byte from = r.U8();
					string text = r.Str();
					NetPlayer who = Find(from);
					if (from == 0) OnlineChat.Notice(text);
					else OnlineChat.Deliver(who != null ? who.name : "?", text, false, from == LocalId);
					break;
				}
				case Msg.Pong:
				{
					float sent = r.F32();
					float server = r.F32();
					float now = Time.realtimeSinceStartup;
					// Example: sent at 10.00, now 10.08, so rtt is 0.08 s and Rtt 80 ms; with
					// server 50.00, offset = 50.00 + 0.04 - 10.08 = 39.96.
					float rtt = Mathf.Max(0f, now - sent);
					Rtt = Mathf.RoundToInt(rtt * 1000f);
					// Offset = how far ahead of us the host's clock is. The lowest-delay
					// samples are trusted most.
					float offset = server + rtt * 0.5f - now;
					// _bestRtt starts at 999 after Reset, so the first sample is adopted outright.
					// Samples within 20% of the best blend in at half weight, and slower ones at
					// 5%.
					if (rtt <= _bestRtt * 1.2f || _bestRtt > 900f)
					{
						_clockOffset = _bestRtt > 900f ? offset : Mathf.Lerp(_clockOffset, offset, 0.5f);
						_bestRtt = Mathf.Min(_bestRtt, rtt);
					}
					else _clockOffset = Mathf.Lerp(_clockOffset, offset, 0.05f);
					// At one pong a second, the best rises 0.12 s a minute, so an old fast sample
					// stops dominating.
					_bestRtt += 0.002f; // slowly forget, so we can follow a drifting clock
					break;
				}
				case Msg.StartMatch:
				{
					MatchInfo m = ReadMatch(r);
					// The host reaches this through its own loopback of StartMatch.
					if (IsHost)
					{
						Match = m;
						Phase = SessionPhase.Loading;
						OnlineMatch.Pending = m;
						LoadHost(m);
					}
					else BeginLoad(m);
					break;
				}
				case Msg.BackToRoom:
					ReturnToRoom();
					break;
				default:
					if (OnlineMatch.I != null) OnlineMatch.I.ClientHandle(id, r);
					break;
			}
		}

		/// <summary>The host's match object didn't exist yet. Cook up the level now.</summary>
		private void LoadHost(MatchInfo m)
		{
			// Sets mode and map and tells listeners before the director starts the level in Waves
			// mode; with no director it stops after notifying.
			Mode = m.mode;
			Map = m.map;
			Fire();
			Game.GameDirector d = Game.GameDirector.I;
			if (d == null) return;
			Game.GameDirector.TestHoldWaves = true;
			d.StartMatch(Game.GameDirector.GameMode.Waves, m.map);
		}

		private void ReadRoom(NetReader r)
		{
			// Reads in exactly SendRoom's order; a change to one needs the same change to the
			// other.
			SessionPhase hostPhase = (SessionPhase)r.U8();
			OnlineMode mode = (OnlineMode)r.U8();
			int map = r.U8();
			StartsAt = r.F32();
			bool hasMatch = r.Bool();
			MatchInfo m = hasMatch ? ReadMatch(r) : null;
			int count = r.U8();
			// Existing NetPlayer objects are reused by id, so fields not carried in the message
			// survive the refresh.
			Dictionary<byte, NetPlayer> old = new Dictionary<byte, NetPlayer>();
			foreach (NetPlayer p in Players) old[p.id] = p;
			Players.Clear();
			// Stops early if the reader runs out of data.
			for (int i = 0; i < count && !r.Failed; i++)
			{
				byte id = r.U8();
				NetPlayer p = old.TryGetValue(id, out NetPlayer keep) ? keep : new NetPlayer { id = id };
				p.name = r.Str();
				p.ugsId = r.Str();
				p.look = r.Str();
				p.team = r.U8();
				p.ready = r.Bool();
				p.host = r.Bool();
				p.ping = r.U16();
				p.kills = r.I16();
				p.deaths = r.I16();
				Players.Add(p);
			}
			Mode = mode;
			Map = map;
			// A match is adopted only when none is held and the host is Loading or later, which
			// relies on the enum's order.
			if (m != null && Match == null && hostPhase >= SessionPhase.Loading) Match = m;
			Fire();
		}

		/// <summary>Same room, same people: another round.</summary>
		private void ReturnToRoom()
		{
			// Taken before Phase is overwritten below.
			bool was_in_match = OnlineMatch.I != null || Phase == SessionPhase.Loading || Phase == SessionPhase.Playing;
			Phase = SessionPhase.Room;
			Match = null;
			OnlineMatch.Pending = null;
			if (OnlineMatch.I != null) OnlineMatch.I.ReturningToRoom = true;
			if (IsHost)
			{
				foreach (NetPlayer p in Players)
				{
					// The host stays ready; everyone else must ready up again, and nobody counts
					// as loaded.
					p.ready = p.host;
					p.loaded = false;
				}
				_roomDirty = true;
			}
			_backToRoomAt = -1f;
			StartsAt = -1f;
			Fire();
			// Leaving a run returns the director to its menu, and _menuPageOwed makes
			// OnSceneLoaded show an online page afterwards.
			if (was_in_match && Game.GameDirector.I != null && Game.GameDirector.I.CurrentPhase != Game.GameDirector.Phase.Menu)
			{
				_menuPageOwed = true;
				Game.GameDirector.I.ReturnToMenu();
			}
		}

		// ---------------------------------------------------------------- pump & timing

		private void Update()
		{
			// A requeue after leaving waits until the session is offline, the director is on its
			// menu and no page switch is pending.
			if (_requeue && Phase == SessionPhase.Offline && Game.GameDirector.I != null
				&& Game.GameDirector.I.CurrentPhase == Game.GameDirector.Phase.Menu && !_menuPageOwed)
			{
				_requeue = false;
				Search(SearchMode, SearchMap);
				if (Game.GameDirector.I.Menu != null) Game.GameDirector.I.Menu.ShowSearching();
			}
			if (_net == null) return;
			_net.Poll();
			// Handlers run inside Poll can call Fail or Leave, which null _net.
			if (_net == null) return; // a handler tore the session down
			OnlineMatch.TryCreate();
			float now = Time.unscaledTime;

			if (!IsHost)
			{
				if (Phase == SessionPhase.Connecting && now > _connectDeadline)
				{
					if (Direct) Fail("nobody answered at that address");
					else SearchAgain("couldn't reach a match - try again in a moment");
					return;
				}
				if (_net.Connected && now >= _nextPing)
				{
					// Pings every 0.5 s in play and 1 s otherwise, carrying the current Rtt for
					// the host's roster.
					_nextPing = now + (Phase == SessionPhase.Playing ? 0.5f : 1f);
					NetWriter w = ToHost(Msg.Ping);
					w.F32(Time.realtimeSinceStartup);
					w.U16(Rtt);
					EndToHost();
				}
			}
			else
			{
				// kick anyone who connected and never said hello
				foreach (KeyValuePair<int, float> kv in _helloDeadline.ToList())
				{
					if (now <= kv.Value) continue;
					_helloDeadline.Remove(kv.Key);
					_net.Kick(kv.Key);
				}
				if (!Direct && !string.IsNullOrEmpty(LobbyId) && now >= _nextHeartbeat)
				{
					_nextHeartbeat = now + 15f;
					UgsServices.Heartbeat(LobbyId);
				}
				if (_lobbyUpdateAt > 0f && now >= _lobbyUpdateAt)
				{
					_lobbyUpdateAt = -1f;
					if (!Direct && !string.IsNullOrEmpty(LobbyId)) UgsServices.UpdateLobby(LobbyId, Mode, Map);
				}
				// Room broadcasts are throttled to at most four a second.
				if (_roomDirty && now >= _nextRoom)
				{
					_roomDirty = false;
					_nextRoom = now + 0.25f;
					SendRoom();
				}
				// The go is sent once the match is ready and every remote player has loaded (peer
				// 0 is the host itself), or after _goDeadline, 25 s after StartMatch.
				if (Phase == SessionPhase.Loading && !_goSent && OnlineMatch.I != null && OnlineMatch.I.Ready
					&& (Players.All(p => p.loaded || p.peer == 0) || now > _goDeadline))
				{
					_goSent = true;
					Phase = SessionPhase.Playing;
					OnlineMatch.I.HostGo();
					_roomDirty = true;
				}
				if (_backToRoomAt > 0f && now >= _backToRoomAt)
				{
					_backToRoomAt = -1f;
					BackToRoom();
				}
				if (Phase == SessionPhase.Room)
				{
					float st = ServerTime;
					if (Players.Count >= 2)
					{
						// With 2 or more players, a countdown starts: 3 s if the room is full,
						// otherwise Countdown, so at ServerTime 100 the start is 110. Dropping
						// below 2 players cancels it.
						if (StartsAt < 0f) { StartsAt = st + (Players.Count >= MaxPlayers ? 3f : Countdown); _roomDirty = true; }
						else if (st >= StartsAt) StartMatch();
					}
					else if (StartsAt >= 0f) { StartsAt = -1f; _roomDirty = true; }
					// A lone host in a matchmade room looks for a bigger game every 8 s, first 5 s
					// after hosting.
					if (!Direct && Players.Count == 1 && now >= _nextMerge)
					{
						_nextMerge = now + 8f;
						TryMerge();
					}
				}
			}

			FlushOutboxes();
		}

		private void LateUpdate()
		{
			FlushOutboxes(); // after the sim has run, so reliable messages don't wait a whole frame
		}

		internal void SetPlaying()
		{
			// Only a Loading session moves to Playing here.
			if (Phase == SessionPhase.Loading) { Phase = SessionPhase.Playing; Fire(); }
		}

		internal void MarkRoomDirty()
		{
			_roomDirty = true;
		}

		/// <summary>
		/// After a scene load, puts the player back on the online page they belong on: the
		/// room, the search screen or the multiplayer menu. Two frames late, so the
		/// director's deferred nav button can't take it back.
		/// </summary>
		private void OnSceneLoaded(UnityEngine.SceneManagement.Scene s, UnityEngine.SceneManagement.LoadSceneMode mode)
		{
			if (Phase == SessionPhase.Room || Phase == SessionPhase.Connecting || _menuPageOwed)
				StartCoroutine(ShowPageSoon());
		}

		private System.Collections.IEnumerator ShowPageSoon()
		{
			yield return null;
			yield return null; // past the director's deferred nav button
			// The flag is read and cleared before the checks, so it is consumed even when no page
			// is shown.
			bool page_owed = _menuPageOwed;
			_menuPageOwed = false;
			var d = Game.GameDirector.I;
			if (d == null || d.Menu == null || d.CurrentPhase != Game.GameDirector.Phase.Menu) yield break;
			if (Phase == SessionPhase.Room) d.Menu.ShowOnlineRoom();
			else if (Phase == SessionPhase.Connecting || _requeue) d.Menu.ShowSearching();
			else if (page_owed) d.Menu.ShowMultiplayer();
		}

		internal void SendLoaded()
		{
			if (Match == null) return;
			// The host marks itself loaded directly; clients send the match id so the host can
			// ignore stale replies.
			if (IsHost) { NetPlayer me = Local; if (me != null) me.loaded = true; return; }
			ToHost(Msg.Loaded).I32(Match.id);
			EndToHost();
		}
	}
}
