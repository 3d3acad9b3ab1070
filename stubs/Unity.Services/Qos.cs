// Stand-in for Unity.Services.Qos: measures a real UDP round trip to each region the relay stand-in serves.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Unity.Services.Core;

namespace Unity.Services.Qos
{
    /// <summary>
    /// Unity's result also reports PacketLossPercent; this stub gives only a latency, measured on
    /// this machine.
    /// </summary>
    public interface IQosResult
    {
        string Region { get; }
        int AverageLatencyMs { get; }
    }

    public interface IQosService
    {
        Task<IList<IQosResult>> GetSortedQosResultsAsync(string service, IList<string> regions);
    }

    public static class QosService
    {
        static readonly LoopbackQos Service = new LoopbackQos();
        public static IQosService Instance => UnityServices.Require<IQosService>(Service);
    }

    internal sealed class LoopbackQos : IQosService
    {
        sealed class Result : IQosResult
        {
            public string Region { get; set; }
            public int AverageLatencyMs { get; set; }
        }

        /// <summary>Only the relay's regions have a QoS server; other regions give no result.</summary>
        public Task<IList<IQosResult>> GetSortedQosResultsAsync(string service, IList<string> regions) => Task.Run(() =>
        {
            var served = service == "relay" ? regions.Where(r => r == Relay.LoopbackRelay.Loopback) : Enumerable.Empty<string>();
            IList<IQosResult> results = served.Select(r => (IQosResult)new Result { Region = r, AverageLatencyMs = Ping() })
                .OrderBy(r => r.AverageLatencyMs).ToList();
            return results;
        });

        /// <summary>Average of a few UDP echoes through a QoS responder on loopback, in whole milliseconds.</summary>
        static int Ping()
        {
            using var server = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 1000 };
            using var client = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 1000 };
            server.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            client.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            var buf = new byte[16];
            var clock = Stopwatch.StartNew();
            const int Pings = 4;
            for (int i = 0; i < Pings; i++)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                client.SendTo(buf, server.LocalEndPoint);
                int n = server.ReceiveFrom(buf, ref from);
                server.SendTo(buf, n, SocketFlags.None, from);
                client.Receive(buf);
            }
            return (int)Math.Round(clock.Elapsed.TotalMilliseconds / Pings);
        }
    }
}
