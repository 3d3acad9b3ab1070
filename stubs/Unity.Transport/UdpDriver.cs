// Stand-in for Unity Transport's driver internals: connections over one UDP socket on loopback with the
// reliable-sequenced (window, acks, resends), fragmentation and unreliable-sequenced stages, heartbeats, timeouts.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Unity.Collections;
using Unity.Networking.Transport.Error;

namespace Unity.Networking.Transport
{
    internal sealed class Connection
    {
        internal uint Token;
        internal IPEndPoint Remote;
        internal bool Connected, Closed;
        internal int Attempts;
        internal long LastAttempt, LastRecv, LastPing;
        internal double Srtt = -1, RttVar;
        internal readonly Dictionary<int, Channel> Channels = new Dictionary<int, Channel>();

        internal Channel Ch(int pipe) => Channels.TryGetValue(pipe, out var c) ? c : Channels[pipe] = new Channel();
    }

    /// <summary>Sequencing state of one pipeline on one connection.</summary>
    internal sealed class Channel
    {
        internal ushort SendSeq, RecvSeq;
        internal int LastUnreliable = -1;
        internal bool AckDue;
        internal readonly Dictionary<ushort, Outgoing> Unacked = new Dictionary<ushort, Outgoing>();
        internal readonly Dictionary<ushort, byte[]> Early = new Dictionary<ushort, byte[]>();
        internal MemoryStream Assembly;
    }

    internal sealed class Outgoing
    {
        internal byte[] Packet;
        internal long Sent;
        internal bool Resent;
    }

    internal sealed class PendingSend
    {
        internal Connection C;
        internal int Pipe;
        internal bool Done;
    }

    [Flags]
    internal enum Stage { None = 0, Reliable = 1, Unreliable = 2, Fragment = 4 }

    internal sealed class UdpDriver
    {
        // Packet: kind, the connection's token (the client picks it), then per kind. Data adds pipe, seq, "more fragments".
        const byte KConnect = 1, KAccept = 2, KClose = 3, KPing = 4, KPong = 5, KData = 6, KAck = 7;
        const int Head = 5, DataHead = Head + 4, AckSize = 11;
        // Unity's Error.StatusCode values.
        const int ErrId = -1, ErrState = -3, ErrOverflow = -4, ErrQueueFull = -5, ErrHandle = -8, ErrSocket = -11;

        readonly int _connectTimeout, _maxAttempts, _disconnectTimeout, _heartbeat, _mtu, _window, _minResend, _maxResend, _fragCapacity;
        readonly Relay.RelayServerData? _relay;
        readonly List<Stage> _pipes = new List<Stage> { Stage.None };
        readonly Dictionary<uint, Connection> _conns = new Dictionary<uint, Connection>();
        readonly Queue<Connection> _accepted = new Queue<Connection>();
        readonly Queue<(NetworkEvent.Type type, Connection c, byte[] data)> _events = new Queue<(NetworkEvent.Type, Connection, byte[])>();
        readonly Stopwatch _clock = Stopwatch.StartNew();
        readonly byte[] _recv = new byte[65536];
        Socket _socket;
        bool _listening;
        internal bool Disposed;

        internal UdpDriver(NetworkSettings s)
        {
            _connectTimeout = Or(s.ConnectTimeoutMS, 1000);
            _maxAttempts = Or(s.MaxConnectAttempts, 60);
            _disconnectTimeout = Or(s.DisconnectTimeoutMS, 30000);
            _heartbeat = Or(s.HeartbeatTimeoutMS, 500);
            _mtu = Or(s.MaxMessageSize, 1400);
            _window = Math.Min(Or(s.ReliableWindow, 32), 64);
            _minResend = Or(s.MinResendMS, 64);
            _maxResend = Or(s.MaxResendMS, 200);
            _fragCapacity = Or(s.FragmentCapacity, 4096);
            _relay = s.Relay;
        }

        static int Or(int v, int fallback) => v > 0 ? v : fallback;
        long Now => _clock.ElapsedMilliseconds;

        internal NetworkPipeline CreatePipeline(Type[] stages)
        {
            var kind = Stage.None;
            foreach (var t in stages)
                kind |= t == typeof(ReliableSequencedPipelineStage) ? Stage.Reliable
                      : t == typeof(UnreliableSequencedPipelineStage) ? Stage.Unreliable
                      : t == typeof(FragmentationPipelineStage) ? Stage.Fragment
                      : throw new ArgumentException("unknown pipeline stage " + t);
            // Unity also accepts a FragmentationPipelineStage without the reliable stage, and
            // other stage types such as SimulatorPipelineStage. This stub throws for either case
            // and knows only these three stages.
            if (kind.HasFlag(Stage.Fragment) && !kind.HasFlag(Stage.Reliable))
                throw new ArgumentException("this transport fragments on reliable pipelines only");
            _pipes.Add(kind);
            return new NetworkPipeline { Id = _pipes.Count - 1 };
        }

        internal int Bind(NetworkEndpoint ep)
        {
            if (_socket != null) return ErrState;
            if (_relay is { IsHost: true } relay) ep = relay.Endpoint;   // a relay host listens on its allocation's port
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { Blocking = false };
            try { s.Bind(ep.ToIp()); }
            catch (SocketException) { s.Dispose(); return ErrSocket; }
            _socket = s;
            return 0;
        }

        internal int Listen()
        {
            if (_socket == null) return ErrState;
            _listening = true;
            return 0;
        }

        internal NetworkConnection Accept()
        {
            while (_accepted.Count > 0)
            {
                var c = _accepted.Dequeue();
                if (!c.Closed) return new NetworkConnection(c);
            }
            return default;
        }

        internal NetworkConnection Connect(NetworkEndpoint ep)
        {
            if (_relay != null) ep = _relay.Value.Endpoint;
            if (ep.IsAny || ep.Port == 0) return default;
            if (_socket == null && Bind(NetworkEndpoint.AnyIpv4) != 0) return default;
            uint token;
            do token = (uint)Random.Shared.Next(1, int.MaxValue); while (_conns.ContainsKey(token));
            var c = new Connection { Token = token, Remote = ep.ToIp(), Attempts = 1, LastAttempt = Now };
            _conns[token] = c;
            Send(c, KConnect);
            return new NetworkConnection(c);
        }

        internal int Disconnect(Connection c)
        {
            if (c == null || c.Closed || !_conns.ContainsKey(c.Token)) return ErrId;
            Send(c, KClose);
            Remove(c);
            return 0;
        }

        void Remove(Connection c)
        {
            c.Closed = true;
            _conns.Remove(c.Token);
        }

        void Lose(Connection c, DisconnectReason why)
        {
            Remove(c);
            _events.Enqueue((NetworkEvent.Type.Disconnect, c, new[] { (byte)why }));
        }

        internal NetworkEvent.Type PopEvent(out NetworkConnection connection, out DataStreamReader reader)
        {
            connection = default;
            reader = default;
            if (_events.Count == 0) return NetworkEvent.Type.Empty;
            var e = _events.Dequeue();
            connection = new NetworkConnection(e.c);
            reader = new DataStreamReader(e.data);
            return e.type;
        }

        internal int BeginSend(NetworkPipeline pipe, Connection c, out DataStreamWriter writer, int required)
        {
            writer = default;
            if (c == null || c.Closed) return ErrId;
            if (!c.Connected || pipe.Id >= _pipes.Count) return ErrState;
            int max = _pipes[pipe.Id].HasFlag(Stage.Fragment) ? _fragCapacity : _mtu - DataHead;
            if (required > max) return ErrOverflow;
            writer = new DataStreamWriter(required > 0 ? required : max, new PendingSend { C = c, Pipe = pipe.Id });
            return 0;
        }

        internal void AbortSend(DataStreamWriter writer)
        {
            if (writer.Owner is PendingSend p) p.Done = true;
        }

        /// <summary>Sends now; returns the bytes sent, or ErrQueueFull when the reliable window can't take it.</summary>
        internal int EndSend(DataStreamWriter w)
        {
            // Unity's EndSend only queues the packet and puts it on the wire during the next
            // driver update or flush. This stub writes every fragment to the socket before
            // returning. Update here only handles connection attempts, heartbeats, acks and
            // resends.
            if (!(w.Owner is PendingSend p) || p.Done) return ErrHandle;
            p.Done = true;
            var c = p.C;
            if (c.Closed) return ErrState;
            var kind = _pipes[p.Pipe];
            var ch = c.Ch(p.Pipe);
            int chunk = _mtu - DataHead;
            int count = kind.HasFlag(Stage.Fragment) ? Math.Max(1, (w.Length + chunk - 1) / chunk) : 1;
            bool reliable = kind.HasFlag(Stage.Reliable);
            if (reliable && ch.Unacked.Count + count > _window) return ErrQueueFull;
            for (int i = 0; i < count; i++)
            {
                int off = i * chunk, n = Math.Min(chunk, w.Length - off);
                ushort seq = ch.SendSeq++;
                var pkt = Packet(KData, c, DataHead - Head + n);
                pkt[Head] = (byte)p.Pipe;
                BinaryPrimitives.WriteUInt16LittleEndian(pkt.AsSpan(Head + 1), seq);
                pkt[Head + 3] = (byte)(i < count - 1 ? 1 : 0);
                w.Buffer.AsSpan(off, n).CopyTo(pkt.AsSpan(DataHead));
                if (reliable) ch.Unacked[seq] = new Outgoing { Packet = pkt, Sent = Now };
                Raw(c, pkt);
            }
            return w.Length;
        }

        static byte[] Packet(byte kind, Connection c, int extra)
        {
            var p = new byte[Head + extra];
            p[0] = kind;
            BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(1), c.Token);
            return p;
        }

        void Send(Connection c, byte kind) => Raw(c, Packet(kind, c, 0));

        void Raw(Connection c, byte[] packet)
        {
            try { _socket.SendTo(packet, c.Remote); }
            catch (SocketException) { }   // a lost datagram: resends and timeouts deal with it
        }

        /// <summary>One driver update: receive everything waiting, then connect attempts, timeouts, heartbeats, acks, resends.</summary>
        internal void Update()
        {
            if (_socket == null || Disposed) return;
            Receive();
            long now = Now;
            foreach (var c in new List<Connection>(_conns.Values))
            {
                if (!c.Connected)
                {
                    if (now - c.LastAttempt < _connectTimeout) continue;
                    if (c.Attempts >= _maxAttempts) { Lose(c, DisconnectReason.MaxConnectionAttempts); continue; }
                    c.Attempts++;
                    c.LastAttempt = now;
                    Send(c, KConnect);
                    continue;
                }
                if (now - c.LastRecv >= _disconnectTimeout) { Lose(c, DisconnectReason.Timeout); continue; }
                if (now - c.LastRecv >= _heartbeat && now - c.LastPing >= _heartbeat)
                {
                    c.LastPing = now;
                    Send(c, KPing);
                }
                long rto = c.Srtt < 0 ? _maxResend : Math.Clamp((long)(c.Srtt + 4 * c.RttVar), _minResend, _maxResend);
                foreach (var kv in c.Channels)
                {
                    var ch = kv.Value;
                    if (ch.AckDue) SendAck(c, kv.Key, ch);
                    foreach (var o in ch.Unacked.Values)
                        if (now - o.Sent >= rto)
                        {
                            o.Sent = now;
                            o.Resent = true;
                            Raw(c, o.Packet);
                        }
                }
            }
        }

        void Receive()
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                int n;
                try
                {
                    if (_socket.Available == 0) return;
                    n = _socket.ReceiveFrom(_recv, ref from);
                }
                catch (SocketException) { return; }
                if (n >= Head) Handle((IPEndPoint)from, _recv.AsSpan(0, n));
            }
        }

        void Handle(IPEndPoint from, ReadOnlySpan<byte> p)
        {
            byte kind = p[0];
            uint token = BinaryPrimitives.ReadUInt32LittleEndian(p.Slice(1));
            _conns.TryGetValue(token, out var c);
            if (c != null && !c.Remote.Equals(from)) return;
            if (kind == KConnect)
            {
                if (c == null && _listening)
                {
                    c = new Connection { Token = token, Remote = from, Connected = true, LastRecv = Now };
                    _conns[token] = c;
                    _accepted.Enqueue(c);
                }
                if (c != null && c.Connected) Send(c, KAccept);   // again for a repeated request: our accept was lost
                return;
            }
            if (c == null) return;
            c.LastRecv = Now;
            switch (kind)
            {
                case KAccept when !c.Connected:
                    c.Connected = true;
                    _events.Enqueue((NetworkEvent.Type.Connect, c, Array.Empty<byte>()));
                    break;
                case KClose:
                    Lose(c, DisconnectReason.ClosedByRemote);
                    break;
                case KPing:
                    Send(c, KPong);
                    break;
                case KData when c.Connected && p.Length >= DataHead:
                    OnData(c, p);
                    break;
                case KAck when p.Length >= Head + AckSize:
                    OnAck(c, p);
                    break;
            }
        }

        void OnData(Connection c, ReadOnlySpan<byte> p)
        {
            int pipe = p[Head];
            if (pipe >= _pipes.Count) return;
            var kind = _pipes[pipe];
            var ch = c.Ch(pipe);
            ushort seq = BinaryPrimitives.ReadUInt16LittleEndian(p.Slice(Head + 1));
            if (!kind.HasFlag(Stage.Reliable))
            {
                if (kind.HasFlag(Stage.Unreliable))
                {
                    if (ch.LastUnreliable >= 0 && (short)(seq - ch.LastUnreliable) <= 0) return;   // stale: a newer one came first
                    ch.LastUnreliable = seq;
                }
                _events.Enqueue((NetworkEvent.Type.Data, c, p.Slice(DataHead).ToArray()));
                return;
            }
            ch.AckDue = true;
            int ahead = (short)(seq - ch.RecvSeq);
            if (ahead < 0 || ahead >= _window) return;   // a duplicate (acked again) or beyond the window
            ch.Early[seq] = p.Slice(Head + 3).ToArray();   // "more fragments" flag + payload
            while (ch.Early.Remove(ch.RecvSeq, out var part))
            {
                ch.RecvSeq++;
                if (!kind.HasFlag(Stage.Fragment))
                {
                    _events.Enqueue((NetworkEvent.Type.Data, c, part.AsSpan(1).ToArray()));
                    continue;
                }
                (ch.Assembly ??= new MemoryStream()).Write(part, 1, part.Length - 1);
                if (part[0] != 0) continue;
                _events.Enqueue((NetworkEvent.Type.Data, c, ch.Assembly.ToArray()));
                ch.Assembly = null;
            }
        }

        /// <summary>Ack: the next sequence expected, and a bit for each of the 64 after it already held.</summary>
        void SendAck(Connection c, int pipe, Channel ch)
        {
            ch.AckDue = false;
            ulong mask = 0;
            for (int i = 0; i < 64; i++)
                if (ch.Early.ContainsKey((ushort)(ch.RecvSeq + 1 + i))) mask |= 1UL << i;
            var p = Packet(KAck, c, AckSize);
            p[Head] = (byte)pipe;
            BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(Head + 1), ch.RecvSeq);
            BinaryPrimitives.WriteUInt64LittleEndian(p.AsSpan(Head + 3), mask);
            Raw(c, p);
        }

        void OnAck(Connection c, ReadOnlySpan<byte> p)
        {
            if (!c.Channels.TryGetValue(p[Head], out var ch)) return;
            ushort next = BinaryPrimitives.ReadUInt16LittleEndian(p.Slice(Head + 1));
            ulong mask = BinaryPrimitives.ReadUInt64LittleEndian(p.Slice(Head + 3));
            long now = Now;
            foreach (var seq in new List<ushort>(ch.Unacked.Keys))
            {
                int d = (short)(seq - next);
                if (d == 0 || (d > 0 && (d > 64 || ((mask >> (d - 1)) & 1) == 0))) continue;
                var o = ch.Unacked[seq];
                ch.Unacked.Remove(seq);
                if (!o.Resent) Sample(c, now - o.Sent);
            }
        }

        /// <summary>Round-trip estimate for the resend time (RFC 6298 smoothing).</summary>
        static void Sample(Connection c, double rtt)
        {
            if (c.Srtt < 0)
            {
                c.Srtt = rtt;
                c.RttVar = rtt / 2;
                return;
            }
            c.RttVar = 0.75 * c.RttVar + 0.25 * Math.Abs(c.Srtt - rtt);
            c.Srtt = 0.875 * c.Srtt + 0.125 * rtt;
        }

        internal void Dispose()
        {
            if (Disposed) return;
            Disposed = true;
            _socket?.Dispose();
            _conns.Clear();
        }
    }
}
