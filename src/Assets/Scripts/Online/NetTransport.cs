/*
 * Wraps a Unity Transport driver so that a host hands out small integer peer ids while a client
 * holds a single connection to the host. CreateHost and CreateClient build the driver from shared
 * settings and two pipelines, and return null with an error message if setup fails. Poll must then
 * be called regularly: it runs the driver update, accepts new connections into reusable slots, and
 * turns transport events into PeerConnected, Data and PeerDisconnected. Send maps a peer id back
 * to its slot and writes a NetWriter's bytes through either the reliable or the unreliable
 * pipeline. Incoming data goes through one shared buffer and one reused NetReader, which the next
 * message overwrites.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Collections;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Relay;

namespace Graphite.Online
{
    /// <summary>Thin wrapper over Unity Transport. A host keeps numbered peers, and a client keeps its
    /// one connection to the host. Either one runs over direct UDP or through Relay.</summary>
    public sealed class NetTransport : IDisposable
    {
        public bool IsHost { get; private set; }
        public bool Disposed => !_driver.IsCreated;
        /// <summary>
        /// A host counts as connected while its driver exists. A client counts as connected only
        /// after Poll has seen its Connect event.
        /// </summary>
        public bool Connected => IsHost ? _driver.IsCreated : _clientConnected;

        public event Action<int> PeerConnected;
        public event Action<int, string> PeerDisconnected;
        public event Action<int, NetReader> Data;

        NetworkDriver _driver;
        NetworkPipeline _reliable, _unreliable;
        // index in _slots -> connection: freed slots are reused so ids stay small.
        readonly List<NetworkConnection> _slots = new List<NetworkConnection>();
        bool _clientConnected;

        /// <summary>
        /// Messages larger than this 65536-byte buffer are dropped in Poll.
        /// </summary>
        readonly byte[] _recv = new byte[65536];
        readonly NetReader _reader = new NetReader();

        NetTransport() { }

        static NetworkSettings Settings(RelayServerData? relay)
        {
            var s = new NetworkSettings();
            s.WithNetworkConfigParameters(1000, 20, 12000, 500, 2000, 0, 0, 512, 512, 1400, false);
            s.WithReliableStageParameters(64, 64, 200);
            // Lets a reliable message of up to 32768 bytes be split across packets.
            s.WithFragmentationStageParameters(payloadCapacity: 32 * 1024);
            if (relay != null)
            {
                var r = relay.Value;
                // Copied into a local because WithRelayParameters takes the relay data by ref.
                s.WithRelayParameters(ref r, 3000);
            }
            return s;
        }
        void CreatePipelines()
        {
            // Fragmentation is listed before reliable sequencing, so large reliable messages are
            // split before sequencing.
            _reliable = _driver.CreatePipeline(typeof(FragmentationPipelineStage), typeof(ReliableSequencedPipelineStage));
            _unreliable = _driver.CreatePipeline(typeof(UnreliableSequencedPipelineStage));
        }

        public static NetTransport CreateHost(RelayServerData? relay, ushort port, out string error)
        {
            error = null;
            var t = new NetTransport { IsHost = true };
            t._driver = NetworkDriver.Create(Settings(relay));
            t.CreatePipelines();
            // Through Relay, the host binds any local port. Direct hosting binds the requested
            // port.
            var ep = relay != null ? NetworkEndpoint.AnyIpv4 : NetworkEndpoint.AnyIpv4.WithPort(port);
            if (t._driver.Bind(ep) != 0) { error = relay != null ? "couldn't bind to the relay server" : $"port {port} is already in use"; t.Dispose(); return null; }
            if (t._driver.Listen() != 0) { error = "couldn't start listening"; t.Dispose(); return null; }
            return t;
        }

        public static NetTransport CreateClient(RelayServerData? relay, string address, ushort port, out string error)
        {
            error = null;
            var t = new NetTransport { IsHost = false };
            t._driver = NetworkDriver.Create(Settings(relay));
            t.CreatePipelines();
            NetworkEndpoint ep;
            if (relay != null) ep = relay.Value.Endpoint;
            else if (!NetworkEndpoint.TryParse(address, port, out ep)) { error = $"bad address {address}"; t.Dispose(); return null; }

            // the client side of the relay allocation needs a binding before it can connect
            if (relay != null && t._driver.Bind(NetworkEndpoint.AnyIpv4) != 0) { error = "couldn't bind to the relay server"; t.Dispose(); return null; }
            var conn = t._driver.Connect(ep);
            if (conn == default) { error = "couldn't start connecting"; t.Dispose(); return null; }
            // Slot 0 holds the host connection, which IdOf reports as id 0.
            t._slots.Add(conn);     // client slot 0 = the host
            return t;
        }

        /// <summary>Peer id for a connection: 0 is the host (clients), 1+slot otherwise (host).</summary>
        int IdOf(NetworkConnection c)
        {
            // A host reports slot i as peer i+1. A connection that is in no slot, such as one
            // already kicked, gives -1.
            for (int i = 0; i < _slots.Count; i++) if (_slots[i] == c) return IsHost ? i + 1 : 0;
            return -1;
        }

        public void Poll()
        {
            if (!_driver.IsCreated) return;
            // The update must complete before Accept and PopEvent, so that this frame's packets
            // have been processed.
            _driver.ScheduleUpdate().Complete();

            if (IsHost)
                while (_driver.Accept() is { } c && c != default)
                {
                    // Reuses the first freed slot. For example, if peers 1, 2 and 3 exist and 2
                    // has left, slot 1 is empty, so the next peer gets id 2.
                    int slot = _slots.IndexOf(default);
                    if (slot < 0) { slot = _slots.Count; _slots.Add(c); }
                    else _slots[slot] = c;
                    PeerConnected?.Invoke(slot + 1);
                }

            NetworkEvent.Type type;
            // IsCreated is checked on every pass because an event handler may dispose this
            // transport.
            while (_driver.IsCreated && (type = _driver.PopEvent(out var conn, out var stream)) != NetworkEvent.Type.Empty)
            {
                int id = IdOf(conn);
                switch (type)
                {
                    // A host learns of new connections through Accept, so it ignores Connect
                    // events.
                    case NetworkEvent.Type.Connect when !IsHost:
                        _clientConnected = true;
                        PeerConnected?.Invoke(0);
                        break;
                    case NetworkEvent.Type.Data:
                        if (id < 0) break;
                        int n = stream.Length;
                        // Empty or oversized payloads are skipped without any event.
                        if (n <= 0 || n > _recv.Length) break;
                        stream.ReadBytes(new Span<byte>(_recv, 0, n));
                        _reader.Set(_recv, 0, n);
                        // A throwing handler is logged, and the remaining events are still
                        // processed.
                        try { Data?.Invoke(id, _reader); } catch (Exception e) { Debug.LogException(e); }
                        break;
                    case NetworkEvent.Type.Disconnect:
                        string reason = "disconnected";
                        // The first byte of the stream, if present, is read as a DisconnectReason
                        // and its name becomes the reason.
                        if (stream.Length > 0) reason = ((Unity.Networking.Transport.Error.DisconnectReason)stream.ReadByte()).ToString();
                        if (id >= 0)
                        {
                            // The host frees the slot so that its id can be reused. The client
                            // clears its only slot.
                            if (IsHost) _slots[id - 1] = default;
                            else { _clientConnected = false; _slots.Clear(); }
                            PeerDisconnected?.Invoke(id, reason);
                        }
                        break;
                }
            }
        }

        public bool Send(int peer, NetWriter w, bool reliable = true)
        {
            if (!_driver.IsCreated || w.Length == 0) return true;
            // For example, host peer 3 maps to slot 2. A client ignores the peer argument and
            // always uses slot 0.
            int slot = IsHost ? peer - 1 : 0;
            if (slot < 0 || slot >= _slots.Count) return true;        // an empty host-slot: no human to hear it
            var c = _slots[slot];
            if (c == default) return true;
            if (!IsHost && !_clientConnected) return false;   // not through yet — caller keeps it

            var pipeline = reliable ? _reliable : _unreliable;
            // A nonzero result means no send buffer could be obtained, so false is returned.
            if (_driver.BeginSend(pipeline, c, out var data, w.Length) != 0) return false;
            if (!data.WriteBytes(new Span<byte>(w.Buffer, 0, w.Length)))
            {
                // Releases the buffer from BeginSend when the payload cannot be written into it.
                _driver.AbortSend(data);
                return false;
            }
            // A negative EndSend result is reported as a failed send.
            return _driver.EndSend(data) >= 0;
        }

        public void Kick(int peer)
        {
            int slot = peer - 1;
            // Only a host can kick. Ids that are out of range or whose slot is already free are
            // ignored.
            if (!IsHost || slot < 0 || slot >= _slots.Count || _slots[slot] == default) return;
            _driver.Disconnect(_slots[slot]);
            // Clearing the slot at once makes the later Disconnect event map to -1, so
            // PeerDisconnected is not raised for a kicked peer.
            _slots[slot] = default;
        }

        public void Dispose()
        {
            // Calling Dispose again after the driver is released does nothing.
            if (!_driver.IsCreated) return;
            try
            {
                foreach (var c in _slots) if (c != default) _driver.Disconnect(c);
                // One update pushes out the disconnects before the driver is released. Exceptions
                // are swallowed so that the driver is still disposed.
                _driver.ScheduleUpdate().Complete();
            }
            catch (Exception) { }
            _slots.Clear();
            _clientConnected = false;
            _driver.Dispose();
        }
    }
}
