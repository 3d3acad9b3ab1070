using System;
using System.IO;
using System.Threading.Tasks;
using Graphite.Online;
using Unity.Services.Relay.Models;
using UnityEngine;
using Xunit;

namespace Graphite.Tests
{
    /// <summary>The game's UgsServices over the Unity Gaming Services stand-ins, with their state in a folder of its own.</summary>
    [Collection("engine")]
    public class OnlineServicesTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "graphite-ugs-" + Guid.NewGuid().ToString("N"));

        public OnlineServicesTests()
        {
            Environment.SetEnvironmentVariable("GRAPHITE_UGS_DIR", _dir);
            Application.cloudProjectId = "graphite-tests";
            OnlineConfig.Override(new OnlineConfig());
        }

        public void Dispose()
        {
            OnlineConfig.Override(null);
            Directory.Delete(_dir, true);
        }

        [Fact]
        public async Task LobbyHostedByOneProfileIsFoundByAnotherAndItsRelayCodeJoins()
        {
            Account.DevSignIn("alice");
            Assert.True(await UgsServices.EnsureSignedIn(), UgsServices.LastError);
            string alice = UgsServices.PlayerId;
            var (lobby, alloc) = await UgsServices.Host(OnlineMode.TeamDeathmatch, 2, 4, await UgsServices.BestRegion(), false);
            using var host = NetTransport.CreateHost(alloc.ToRelayServerData("dtls"), 0, out string error);
            Assert.True(host != null, error);

            Account.DevSignIn("bob");
            Assert.True(await UgsServices.EnsureSignedIn(), UgsServices.LastError);
            Assert.NotEqual(alice, UgsServices.PlayerId);
            var listed = Assert.Single(await UgsServices.FindOthers(OnlineMode.TeamDeathmatch, 2, null));
            Assert.Equal(lobby.Id, listed.Id);
            Assert.Null(UgsServices.LobbyString(listed, UgsServices.KeyRelay));   // Member data stays out of queries
            Assert.Empty(await UgsServices.FindOthers(OnlineMode.FreeForAll, 2, null));

            var joined = await UgsServices.QuickJoin(OnlineMode.TeamDeathmatch, 2, null);
            Assert.Equal(lobby.Id, joined.Id);
            Assert.Equal(2, joined.Players.Count);
            using var client = NetTransport.CreateClient((await UgsServices.JoinRelay(joined)).ToRelayServerData("dtls"), null, 0, out error);
            Assert.True(client != null, error);
            int peer = -1;
            host.PeerConnected += id => peer = id;
            TransportTests.Pump(() => peer == 1 && client.Connected, host, client);
        }
    }
}
