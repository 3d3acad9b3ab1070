// Stand-in for Unity Transport's NetworkSettings and its With*Parameters extensions (the values the driver uses).
namespace Unity.Networking.Transport
{
    /// <summary>Zero means "Unity's default" (filled in by the driver).</summary>
    public struct NetworkSettings
    {
        internal int ConnectTimeoutMS, MaxConnectAttempts, DisconnectTimeoutMS, HeartbeatTimeoutMS, MaxMessageSize;
        internal int ReliableWindow, MinResendMS, MaxResendMS, FragmentCapacity;
        internal Relay.RelayServerData? Relay;
    }

    /// <summary>
    /// Every argument here must be passed, while Unity gives each parameter of these With methods a
    /// default so that callers name only the ones they change.
    /// </summary>
    public static class NetworkConfigParameterExtensions
    {
        /// <summary>Reconnection, frame-time and queue sizes are accepted and not needed on loopback.</summary>
        public static ref NetworkSettings WithNetworkConfigParameters(ref this NetworkSettings settings,
            int connectTimeoutMS, int maxConnectAttempts, int disconnectTimeoutMS, int heartbeatTimeoutMS,
            int reconnectionTimeoutMS, int maxFrameTimeMS, int fixedFrameTimeMS, int receiveQueueCapacity,
            int sendQueueCapacity, int maxMessageSize, bool unusedFlag)
        {
            settings.ConnectTimeoutMS = connectTimeoutMS;
            settings.MaxConnectAttempts = maxConnectAttempts;
            settings.DisconnectTimeoutMS = disconnectTimeoutMS;
            settings.HeartbeatTimeoutMS = heartbeatTimeoutMS;
            settings.MaxMessageSize = maxMessageSize;
            return ref settings;
        }
    }

    public static class ReliableStageParameterExtensions
    {
        public static ref NetworkSettings WithReliableStageParameters(ref this NetworkSettings settings,
            int windowSize, int minimumResendTime, int maximumResendTime)
        {
            settings.ReliableWindow = windowSize;
            settings.MinResendMS = minimumResendTime;
            settings.MaxResendMS = maximumResendTime;
            return ref settings;
        }
    }

    public static class FragmentationStageParameterExtensions
    {
        public static ref NetworkSettings WithFragmentationStageParameters(ref this NetworkSettings settings, int payloadCapacity)
        {
            settings.FragmentCapacity = payloadCapacity;
            return ref settings;
        }
    }
}
