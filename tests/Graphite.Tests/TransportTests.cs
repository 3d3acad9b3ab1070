using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Graphite.Online;
using Xunit;

namespace Graphite.Tests
{
    /// <summary>The game's NetTransport over the Unity Transport stand-in: a host and a client in one process on loopback.</summary>
    public class TransportTests
    {
        internal static void Pump(Func<bool> until, params NetTransport[] peers)
        {
            var clock = Stopwatch.StartNew();
            while (!until() && clock.ElapsedMilliseconds < 10000)
            {
                foreach (var p in peers) p.Poll();
                Thread.Sleep(2);
            }
            Assert.True(until(), "timed out");
        }

        internal static ushort FreePort()
        {
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return (ushort)((IPEndPoint)s.LocalEndPoint).Port;
        }

        [Fact]
        public void ReliableBigAndUnreliableMessagesArriveThenHostLeavingDisconnectsClient()
        {
            ushort port = FreePort();
            using var host = NetTransport.CreateHost(null, port, out string error);
            Assert.True(host != null, error);
            using var client = NetTransport.CreateClient(null, "127.0.0.1", port, out error);
            Assert.True(client != null, error);
            var got = new List<byte[]>();
            int peer = -1;
            string reason = null;
            host.PeerConnected += id => peer = id;
            host.Data += (id, r) => got.Add(Enumerable.Range(0, r.Remaining).Select(_ => r.U8()).ToArray());
            client.PeerDisconnected += (id, why) => reason = why;
            Pump(() => peer == 1 && client.Connected, host, client);

            var big = new NetWriter(32 * 1024);
            for (int i = 0; i < 32 * 1024; i++) big.U8((byte)(i * 31));
            Assert.True(client.Send(0, big, true));
            for (int k = 0; k < 5; k++)
            {
                var w = new NetWriter(8);
                w.U8((byte)k);
                Assert.True(client.Send(0, w, false));
            }
            Pump(() => got.Count == 6, host, client);
            Assert.Equal(big.Buffer.Take(big.Length), got.Single(b => b.Length > 1));
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4 }, got.Where(b => b.Length == 1).Select(b => b[0]));

            host.Dispose();
            Pump(() => reason != null, client);
            Assert.Equal("ClosedByRemote", reason);
            Assert.False(client.Connected);
        }
    }
}
