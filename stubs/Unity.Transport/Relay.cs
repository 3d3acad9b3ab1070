// Stand-in for Unity Transport's Relay support: relay server data is the loopback port of a Relay allocation.
namespace Unity.Networking.Transport.Relay
{
    public struct RelayServerData
    {
        /// <summary>127.0.0.1 and the allocation's port: the host listens there, joiners connect there.</summary>
        public NetworkEndpoint Endpoint;
        internal bool IsHost;

        internal RelayServerData(ushort port, bool isHost)
        {
            Endpoint = new NetworkEndpoint { Address = System.Net.IPAddress.Loopback, Port = port };
            IsHost = isHost;
        }
    }

    public static class RelayParameterExtensions
    {
        /// <summary>The relay's keep-alive time is not needed: there is no relay server between the peers.</summary>
        public static ref NetworkSettings WithRelayParameters(ref this NetworkSettings settings, ref RelayServerData serverData,
            int relayConnectionTimeMS)
        {
            settings.Relay = serverData;
            return ref settings;
        }
    }
}
