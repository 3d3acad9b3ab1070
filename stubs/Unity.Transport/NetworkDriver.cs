// Stand-in for Unity.Networking.Transport.NetworkDriver: a handle on the UDP engine in UdpDriver.cs.
using System;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Networking.Transport
{
    public struct NetworkDriver : IDisposable
    {
        UdpDriver _d;

        public static NetworkDriver Create(NetworkSettings settings) => new NetworkDriver { _d = new UdpDriver(settings) };

        public bool IsCreated => _d != null && !_d.Disposed;

        public NetworkPipeline CreatePipeline(params Type[] stages) => _d.CreatePipeline(stages);
        public int Bind(NetworkEndpoint endpoint) => _d.Bind(endpoint);
        public int Listen() => _d.Listen();
        public NetworkConnection Accept() => _d.Accept();
        public NetworkConnection Connect(NetworkEndpoint endpoint) => _d.Connect(endpoint);
        public int Disconnect(NetworkConnection connection) => _d.Disconnect(connection.C);

        /// <summary>The update (receive, resend, heartbeats, timeouts) runs when the handle is completed.</summary>
        public JobHandle ScheduleUpdate() => new JobHandle(_d.Update);

        public NetworkEvent.Type PopEvent(out NetworkConnection connection, out DataStreamReader reader)
            => _d.PopEvent(out connection, out reader);

        public int BeginSend(NetworkPipeline pipe, NetworkConnection connection, out DataStreamWriter writer, int requiredPayloadSize)
            => _d.BeginSend(pipe, connection.C, out writer, requiredPayloadSize);
        public int EndSend(DataStreamWriter writer) => _d.EndSend(writer);
        public void AbortSend(DataStreamWriter writer) => _d.AbortSend(writer);

        public void Dispose() => _d?.Dispose();
    }
}
