using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Graphite.Game;
using Graphite.Online;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Graphite.Tests
{
    /// <summary>
    /// A host and a client NetSession in one process over loopback UDP. The match side is one object per process
    /// (OnlineMatch.I, and it reads NetSession.I), so the host's session is made last: the match is the host's.
    /// </summary>
    [Collection("engine")]
    public class NetSessionTests : IDisposable
    {
        /// <summary>
        /// Reset clears the sessions left behind by DontDestroyOnLoad.
        /// </summary>
        public void Dispose() => EngineLoop.Reset();

        static NetSession Session(string name)
        {
            var go = new GameObject(name);
            // DontDestroyOnLoad keeps the session alive when a match reloads the scene.
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent<NetSession>();
        }

        static ushort FreePort()
        {
            // Binding to port 0 lets the OS pick a free port; the socket is closed before the host
            // binds to it.
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return (ushort)((IPEndPoint)s.LocalEndPoint).Port;
        }

        static (NetSession host, NetSession client) Pair()
        {
            Assert.Equal(GameDirector.Phase.Menu, Game.Boot().CurrentPhase);
            // DestroyImmediate removes the start's session now rather than at frame end, so
            // NetSession.I can only be set by the sessions made below.
            UnityEngine.Object.DestroyImmediate(NetSession.I);   // the start's own session
            var client = Session("Client");
            var host = Session("Host");
            ushort port = FreePort();
            // a map other than the one shown: the match reloads the scene, so both sessions' loads meet one director
            host.HostDirect(port, OnlineMode.FreeForAll, GameDirector.I.MapIndex == 1 ? 2 : 1);
            client.JoinDirect("127.0.0.1", port);
            // The room holds both players; if it doesn't, the client's error is shown.
            Assert.True(Game.RunUntil(() => client.Phase == SessionPhase.Room && client.Players.Count == 2, 10f), client.Error);
            // The host was made last, so NetSession.I is the host's session.
            Assert.Equal(NetSession.I, host);
            return (host, client);
        }

        [Fact]
        public void ClientReachesTheRoomAndAChatLineGoesBothWays()
        {
            var (host, client) = Pair();
            // Both sides list the same ids and names in the same order.
            Assert.Equal(host.Players.Select(p => p.id + p.name), client.Players.Select(p => p.id + p.name));
            Assert.NotEqual(host.LocalId, client.LocalId);

            // each line is delivered twice here: once to the host's screen, once to the client's
            client.SendChat("hello host");
            // A count of exactly 2 means both sessions logged the line into the one shared
            // OnlineChat.History.
            Assert.True(Game.RunUntil(() => OnlineChat.History.Count(l => l.text == "hello host" && l.from == client.Local.name) == 2, 3f));
            host.SendChat("hello client");
            Assert.True(Game.RunUntil(() => OnlineChat.History.Count(l => l.text == "hello client" && l.from == host.Local.name) == 2, 3f));
        }

        [Fact]
        public void FindMatchHostsALobbyThatAnotherPlayersFindMatchJoins()
        {
            Game.Boot();
            UnityEngine.Object.DestroyImmediate(NetSession.I);
            var client = Session("Client");
            var host = Session("Host");
            // DevSignIn sets the name each session finds the match under: alice for the host, bob
            // for the client.
            Account.DevSignIn("alice");                // each finds the match under its own account
            host.FindMatch(OnlineMode.TeamDeathmatch, 3);
            Assert.True(Game.RunUntil(() => host.Phase == SessionPhase.Room, 10f), host.Error);
            Assert.True(host.IsHost);

            Account.DevSignIn("bob");
            client.FindMatch(OnlineMode.TeamDeathmatch, 3);
            Assert.True(Game.RunUntil(() => client.Phase == SessionPhase.Room && client.Players.Count == 2, 10f), client.Error);
            Assert.False(client.IsHost);
            Assert.Equal(host.LobbyId, client.LobbyId);
            // Join order is not fixed, so the names are sorted before comparing.
            Assert.Equal(new[] { "alice", "bob" }, host.Players.Select(p => p.name).OrderBy(n => n));
        }

        [Fact]
        public void HostsMatchStartReachesTheClient()
        {
            var (host, client) = Pair();
            host.StartMatch();
            Assert.True(Game.RunUntil(() => client.Phase == SessionPhase.Loading, 3f));
            Assert.Equal(host.Match.id, client.Match.id);
            Assert.Equal(host.Map, client.Map);
            Assert.Equal(OnlineMode.FreeForAll, client.Mode);
            // Ready alone isn't enough; the director must also have reloaded onto the host's map.
            Assert.True(Game.RunUntil(() => OnlineMatch.I != null && OnlineMatch.I.Ready && GameDirector.I.MapIndex == host.Map, 10f));
        }

        [Fact]
        public void InTheMatchChatLinesTypedOneAfterAnotherAllReachTheOtherSide()
        {
            var (host, client) = Pair();
            host.StartMatch();
            Assert.True(Game.RunUntil(() => OnlineMatch.I != null && OnlineMatch.I.Ready
                && GameDirector.I.CurrentPhase == GameDirector.Phase.Combat, 10f));
            foreach (var line in new[] { "first line", "second line" })
            {
                // Enter opens the chat box, the line is typed, Enter sends it
                for (int enter = 0; enter < 2; enter++)
                {
                    Keyboard.current.enterKey.Set(true);
                    Game.Run(0.2f);
                    Keyboard.current.enterKey.Set(false);
                    Game.Run(0.1f);
                    if (enter == 0) Keyboard.current.Type(line);
                }
                Assert.True(Game.RunUntil(() => OnlineChat.History.Count(l => l.text == line && l.from == host.Local.name) == 2, 3f), line);
            }
        }

        [Fact]
        public void ClientsShotThatHitsIsConfirmedAndScoredByTheHost()
        {
            var (host, client) = Pair();
            host.StartMatch();
            Assert.True(Game.RunUntil(() => OnlineMatch.I != null && OnlineMatch.I.Ready, 10f));
            // OnlineMatch.I is the host's, so the client's loaded message is sent by hand.
            client.SendLoaded();                     // what the client's own match says once its map is up
            var m = OnlineMatch.I;
            byte shooter = client.LocalId;
            Assert.True(Game.RunUntil(() => m.Started && !m.LocalDead && m.Avatars.ContainsKey(shooter), 5f));   // respawned on the host
            Game.Run(1.6f);                          // past the spawn protection

            // the host stands 6 m in front of the client, in the open
            var d = GameDirector.I;
            Vector3 at = m.Avatars[shooter].transform.position;
            RaycastHit ground = default;
            // Tries four headings 6 m out, looking for one with a clear line at 1.4 m and ground
            // within 6 m below a point 3 m above it; ground keeps the hit from the heading that
            // passed.
            Assert.Contains(new[] { 0f, 90f, 180f, 270f }, h =>
            {
                Vector3 p = at + Quaternion.Euler(0f, h, 0f) * Vector3.forward * 6f;
                return !Physics.Linecast(at + Vector3.up * 1.4f, p + Vector3.up * 1.4f, Layers.WorldMask, QueryTriggerInteraction.Ignore)
                    && Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out ground, 6f, Layers.WorldMask, QueryTriggerInteraction.Ignore);
            });
            // The host is placed 0.05 m above the found ground, facing yaw 0.
            d.Motor.Teleport(ground.point + Vector3.up * 0.05f, 0f);
            Game.Run(0.3f);

            bool confirmed = false;
            m.HitConfirmed += (kill, head) => confirmed = kill;
            // the client's shot on the wire, as its OnlineMatch writes it (FireData)
            Vector3 eye = at + Vector3.up * 1.64f;
            var w = client.ToHost(Msg.Fire);
            // The shot aims from the client's eye, 1.64 m up, at 1.2 m above the host's feet.
            w.Vec3(eye); w.Vec3((d.Player.transform.position + Vector3.up * 1.2f - eye).normalized); w.F32(0f);
            // These fields follow FireData's order, so any change to that layout must be mirrored
            // here.
            w.U8(1); w.F32(150f); w.F32(2f); w.F32(40f); w.F32(80f); w.F32(0.5f);
            w.I32(7); w.U8(0); w.F32(client.ServerTime);
            client.EndToHost();

            // A single shot must both kill and be confirmed, and leave the host dead.
            Assert.True(Game.RunUntil(() => confirmed && m.LocalDead, 3f));
            Assert.Equal(1, host.Find(shooter).kills);
            Assert.Equal(1, host.Local.deaths);
            // The client learns its kill only from the host's next room update.
            Assert.True(Game.RunUntil(() => client.Local.kills == 1, 2f));   // the room the client sees carries its score
            Assert.Contains(m.Feed, f => f.text == client.Local.name + "  erased  you");
        }
    }
}
