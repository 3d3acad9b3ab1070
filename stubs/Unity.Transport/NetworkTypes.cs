// Stand-in for Unity Transport's value types: endpoints, connections, pipelines, events and the pipeline stages.
using System;
using System.Net;

namespace Unity.Networking.Transport
{
    public struct NetworkEndpoint
    {
        internal IPAddress Address;
        internal ushort Port;

        public static NetworkEndpoint AnyIpv4 => new NetworkEndpoint { Address = IPAddress.Any };

        /// <summary>Parses a numeric IPv4 address (no host names, as in Unity).</summary>
        public static bool TryParse(string address, ushort port, out NetworkEndpoint endpoint)
        {
            endpoint = default;
            if (!IPAddress.TryParse(address ?? "", out var ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                return false;
            endpoint = new NetworkEndpoint { Address = ip, Port = port };
            return true;
        }

        public NetworkEndpoint WithPort(ushort port) => new NetworkEndpoint { Address = Address, Port = port };

        internal bool IsAny => Address == null || Address.Equals(IPAddress.Any);

        /// <summary>The stand-in stays on loopback: "any address" binds 127.0.0.1.</summary>
        internal IPEndPoint ToIp() => new IPEndPoint(IsAny ? IPAddress.Loopback : Address, Port);
    }

    public struct NetworkConnection : IEquatable<NetworkConnection>
    {
        internal readonly Connection C;

        internal NetworkConnection(Connection c) { C = c; }

        public bool Equals(NetworkConnection other) => ReferenceEquals(C, other.C);
        public override bool Equals(object obj) => obj is NetworkConnection c && Equals(c);
        public override int GetHashCode() => C?.GetHashCode() ?? 0;
        public static bool operator ==(NetworkConnection a, NetworkConnection b) => a.Equals(b);
        public static bool operator !=(NetworkConnection a, NetworkConnection b) => !a.Equals(b);
    }

    /// <summary>Index into the driver's pipelines; 0 (default) is the plain unreliable one.</summary>
    public struct NetworkPipeline
    {
        internal int Id;
    }

    public struct NetworkEvent
    {
        public enum Type { Empty, Data, Connect, Disconnect }
    }

    public struct FragmentationPipelineStage { }
    public struct ReliableSequencedPipelineStage { }
    public struct UnreliableSequencedPipelineStage { }
}

namespace Unity.Networking.Transport.Error
{
    public enum DisconnectReason : byte { Default, Timeout, MaxConnectionAttempts, ClosedByRemote }
}
