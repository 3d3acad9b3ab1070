using System;
using System.Text;
using UnityEngine;

namespace Graphite.Online
{
    // ============================================================================
    // wire primitives
    // ============================================================================

    /// <summary>Grow-only little-endian byte writer with message framing helpers.</summary>
    public sealed class NetWriter
    {
        /// <summary>
        /// Only the first Length bytes are valid. Growth replaces the array, so don't hold Buffer
        /// across writes.
        /// </summary>
        byte[] _buf;
        public byte[] Buffer => _buf;
        public int Length;

        public NetWriter(int capacity = 512) { _buf = new byte[capacity]; }

        /// <summary>
        /// Capacity is kept and old bytes get overwritten.
        /// </summary>
        public void Reset() => Length = 0;

        void Ensure(int more)
        {
            if (Length + more <= _buf.Length) return;
            // Doubles until it fits: with 512 bytes, needing 600 gives 1024 and needing 1500 gives
            // 2048. Capacity must be above zero, since doubling zero never grows.
            int cap = _buf.Length * 2;
            while (cap < Length + more) cap *= 2;
            Array.Resize(ref _buf, cap);
        }

        public void U8(byte v) { Ensure(1); _buf[Length++] = v; }
        public void U8(int v) => U8((byte)v);
        public void Bool(bool v) => U8((byte)(v ? 1 : 0));

        public void U16(int v)
        {
            Ensure(2);
            // Low byte first. Values above 65535 keep only their low 16 bits.
            _buf[Length++] = (byte)v; _buf[Length++] = (byte)(v >> 8);
        }
        /// <summary>
        /// Clamped before the cast, so 40000 is sent as 32767 rather than wrapping negative.
        /// </summary>
        public void I16(int v) => U16((ushort)(short)Mathf.Clamp(v, short.MinValue, short.MaxValue));

        public void I32(int v)
        {
            Ensure(4);
            _buf[Length++] = (byte)v; _buf[Length++] = (byte)(v >> 8);
            _buf[Length++] = (byte)(v >> 16); _buf[Length++] = (byte)(v >> 24);
        }

        /// <summary>
        /// Raw IEEE bits, so NaN and infinities round-trip exactly.
        /// </summary>
        public void F32(float v) => I32(BitConverter.SingleToInt32Bits(v));

        public void Vec3(Vector3 v) { F32(v.x); F32(v.y); F32(v.z); }

        /// <summary>Fixed point at cm resolution - for velocities, where nobody can see the error.</summary>
        public void Vec3Small(Vector3 v) { I16(Mathf.RoundToInt(v.x * 100)); I16(Mathf.RoundToInt(v.y * 100)); I16(Mathf.RoundToInt(v.z * 100)); }

        /// <summary>
        /// Wrapped to [0,360) then mapped to 0..65535, about 0.0055° a step: 90° becomes 16384 and
        /// 360° becomes 0.
        /// </summary>
        public void Angle(float deg) { U16(Mathf.RoundToInt(Mathf.Repeat(deg, 360f) / 360f * 65535f)); }

        /// <summary>
        /// A u16 byte-count prefix, then UTF-8. Null and "" both write just 0, and the reader
        /// returns "" for both. maxBytes must stay within 65535 to fit the prefix.
        /// </summary>
        public void Str(string s, int maxBytes = 1024)
        {
            if (string.IsNullOrEmpty(s)) { U16(0); return; }
            int n = Encoding.UTF8.GetByteCount(s);
            if (n > maxBytes)
            {
                int cut = s.Length;
                while (cut > 0 && Encoding.UTF8.GetByteCount(s.Substring(0, cut)) > maxBytes) cut--;
                s = s.Substring(0, cut);
                n = Encoding.UTF8.GetByteCount(s);
            }
            U16(n);
            // Counted after the prefix, which already advanced Length.
            Ensure(n);
            Encoding.UTF8.GetBytes(s, 0, s.Length, _buf, Length);
            Length += n;
        }

        /// <summary>Start a framed message: type byte + u16 length (patched by EndMsg).</summary>
        public int BeginMsg(Msg m) { U8((byte)m); int at = Length; U16(0); return at; }

        /// <summary>
        /// at is the length field's position, after the type byte. Example: BeginMsg at Length 10
        /// gives at 11; ending at 20 stores n = 20-11-2 = 7. Only the low 16 bits are stored.
        /// </summary>
        public void EndMsg(int at)
        {
            int n = Length - at - 2;
            _buf[at] = (byte)n; _buf[at + 1] = (byte)(n >> 8);
        }

        /// <summary>Append another writer's already-framed messages (used to bundle a snapshot's tail).</summary>
        public void Append(NetWriter other) { Ensure(other.Length); System.Buffer.BlockCopy(other._buf, 0, _buf, Length, other.Length); Length += other.Length; }
    }

    /// <summary>Bounds-checked reader over one received datagram. Never throws on garbage: a short
    /// read just yields zeros and flips <see cref="Failed"/> so callers can bail out.</summary>
    public sealed class NetReader
    {
        /// <summary>
        /// Stays set until the next Set.
        /// </summary>
        public bool Failed { get; private set; }

        public void Set(byte[] buffer, int offset, int length)
        { _b = buffer; _pos = offset; _end = offset + length; Failed = false; }

        public bool More => !Failed && _pos < _end;
        /// <summary>
        /// Hands the next len bytes to a nested reader and skips them here. A bad len fails this
        /// reader and jumps to the end.
        /// </summary>
        public bool Sub(NetReader into, int len) { if (len < 0 || _pos + len > _end) { Failed = true; _pos = _end; return false; } into.Set(_b, _pos, len); _pos += len; return true; }
        public int Remaining => _end - _pos;

        /// <summary>
        /// Jumping to the end makes More false and fails every later read.
        /// </summary>
        bool Need(int n) { if (_pos + n > _end) { Failed = true; _pos = _end; return false; } return true; }

        public byte U8() => Need(1) ? _b[_pos++] : (byte)0;
        public bool Bool() => U8() != 0;
        public int U16() { if (!Need(2)) return 0; int v = _b[_pos] | (_b[_pos + 1] << 8); _pos += 2; return v; }
        /// <summary>
        /// The short cast sign-extends: 0xFFFF reads as -1.
        /// </summary>
        public int I16() => (short)U16();
        public int I32() { if (!Need(4)) return 0; int v = _b[_pos] | (_b[_pos+1]<<8) | (_b[_pos+2]<<16) | (_b[_pos+3]<<24); _pos += 4; return v; }
        public float F32() => BitConverter.Int32BitsToSingle(I32());
        public Vector3 Vec3() => new Vector3(F32(), F32(), F32());
        public Vector3 Vec3Small() => new Vector3(I16() / 100f, I16() / 100f, I16() / 100f);
        public float Angle() => U16() / 65535f * 360f;

        public string Str()
        {
            int n = U16();
            // A declared length past the datagram fails the reader and yields "".
            if (n == 0 || !Need(n)) return "";
            string s = Encoding.UTF8.GetString(_b, _pos, n);
            _pos += n;
            return s;
        }

        int _pos;
        int _end;
        /// <summary>
        /// Starts empty so reads before Set fail instead of throwing.
        /// </summary>
        byte[] _b = Array.Empty<byte>();
    }

    // ============================================================================
    // protocol constants
    // ============================================================================

    public static class NetConst
    {
        public const int Version = 1;              // bumped on any wire change; mismatch refuses to join
        public const float SendRate = 30f;         // snapshots per second, both directions
        public const float InterpDelay = 0.11f;    // how far behind "now" remote bodies are drawn
        public const float RespawnDelay = 4f;
        public const float SpawnProtect = 1.5f;    // enemy weapons ignore you very briefly after a respawn
        public const float MaxHealth = 100f;
        public const float RegenDelay = 4.2f;      // quiet spell (no damage, no shooting) before healing
        public const float RegenRate = 32f;        // points per second once the spell holds
        public const int FfaKillLimit = 20;
        public const int TdmKillLimit = 50;
        public const float FfaTimeLimit = 8 * 60f;
        public const float TdmTimeLimit = 10 * 60f;
        public const float LoadTimeout = 25f;      // kick if you haven't readied by then
        public const ushort DevPort = 7777;        // editor dev loop

        /// <summary>
        /// Every mode other than TeamDeathmatch uses the free-for-all limits.
        /// </summary>
        public static int KillLimit(OnlineMode m) => m == OnlineMode.TeamDeathmatch ? TdmKillLimit : FfaKillLimit;
        public static float TimeLimit(OnlineMode m) => m == OnlineMode.TeamDeathmatch ? TdmTimeLimit : FfaTimeLimit;

        public static readonly string[] ModeNames = { "free-for-all", "team deathmatch" };
        public static readonly string[] TeamNames = { "pencils", "inks" };
    }

    // ============================================================================
    // player snapshot (30 bytes)
    // ============================================================================

    /// <summary>One player's body at an instant. 30 bytes on the wire as time, position,
    /// velocity, yaw, pitch, eye (crouch), flags, weapon and health - everything a remote renderer
    /// or the interpolation buffer needs, nothing it doesn't.</summary>
    public struct PlayerState
    {
        public float time;        // sender's clock at capture; orders and times the buffer
        public Vector3 pos;       // hips/body origin, same convention as the controller's transform
        public Vector3 vel;
        public float yaw;
        public float pitch;
        public float eye;         // crouch eye value, 0..2.55 on the wire
        public StateFlags flags;
        public byte weapon;
        public byte health;       // 0..100

        public bool Alive => (flags & StateFlags.Alive) != 0;
        public bool Has(StateFlags f) => (flags & f) != 0;

        /// <summary>
        /// 4 + 12 + 6 + 2 + 2 + 1 + 1 + 1 + 1 = 30 bytes. The order must match Read exactly.
        /// </summary>
        public void Write(NetWriter w)
        {
            w.F32(time); w.Vec3(pos); w.Vec3Small(vel);
            // Pitch goes in hundredths of a degree, giving ±327.67°.
            w.Angle(yaw); w.I16(Mathf.RoundToInt(pitch * 100));
            w.U8((byte)Mathf.Clamp(Mathf.RoundToInt(eye * 100), 0, 255));
            w.U8((byte)flags); w.U8(weapon); w.U8(health);
        }

        /// <summary>
        /// Object initializers evaluate in written order, which is the wire order.
        /// </summary>
        public static PlayerState Read(NetReader r) => new PlayerState
        {
            time = r.F32(), pos = r.Vec3(), vel = r.Vec3Small(),
            yaw = r.Angle(), pitch = r.I16() / 100f, eye = r.U8() / 100f,
            flags = (StateFlags)r.U8(), weapon = r.U8(), health = r.U8()
        };

        /// <summary>
        /// Discrete fields snap at the midpoint instead of blending. Yaw uses LerpAngle, so 350° to
        /// 10° passes through 0.
        /// </summary>
        public static PlayerState Lerp(in PlayerState a, in PlayerState b, float t)
        {
            return new PlayerState
            {
                time = Mathf.Lerp(a.time, b.time, t),
                pos = Vector3.Lerp(a.pos, b.pos, t),
                vel = Vector3.Lerp(a.vel, b.vel, t),
                yaw = Mathf.LerpAngle(a.yaw, b.yaw, t),
                pitch = Mathf.Lerp(a.pitch, b.pitch, t),
                eye = Mathf.Lerp(a.eye, b.eye, t),
                flags = t < 0.5f ? a.flags : b.flags,
                weapon = t < 0.5f ? a.weapon : b.weapon,
                health = t < 0.5f ? a.health : b.health,
            };
        }
    }

    // ============================================================================
    // interpolation buffer (remote proxies)
    // ============================================================================

    /// <summary>Short ring of received states for one remote player, time-aligned to a clock
    /// running <see cref="NetConst.InterpDelay"/> behind the local one. Holds the last state for
    /// up to 150 ms past that horizon (a small extrapolation), then freezes - by then the server
    /// has either resumed the stream or the player is gone.</summary>
    public sealed class StateBuffer
    {
        /// <summary>
        /// 48 states at 30 per second hold about 1.6 s of history.
        /// </summary>
        const int Cap = 48;
        readonly PlayerState[] _s = new PlayerState[Cap];
        int _count;          // number of valid entries, newest is at _head
        int _head;

        public int Count => _count;

        /// <summary>Most recently received state, or default if empty.</summary>
        public PlayerState Latest => _s[_head];

        /// <summary>
        /// The ring position is kept, and after a clear the next push is accepted whatever its
        /// time.
        /// </summary>
        public void Clear() => _count = 0;

        public void Push(in PlayerState s)
        {
            // The ring stays strictly increasing in time, which Sample's backward search relies
            // on.
            if (_count > 0 && s.time <= _s[_head].time) return;     // stale/duplicate
            _head = (_head + 1) % Cap;
            _s[_head] = s;
            // Once full, each push overwrites the oldest entry.
            if (_count < Cap) _count++;
        }

        /// <summary>
        /// C#'s % keeps the sign, hence the second modulo: head 2, age 5 gives -3, then 45.
        /// </summary>
        PlayerState At(int ageIndex) => _s[((_head - ageIndex) % Cap + Cap) % Cap];

        /// <summary>Interpolated state at clock time t (same timebase as pushed stamps).
        /// Returns false if there's nothing to draw.</summary>
        public bool Sample(float t, out PlayerState result)
        {
            result = default;
            if (_count == 0) return false;
            var newest = At(0);
            if (t >= newest.time)
            {
                // Extrapolates along velocity for at most 0.15 s, then holds the position there.
                float over = Mathf.Min(t - newest.time, 0.15f);
                result = newest;
                var v = newest.vel;
                // don't float grounded remotes noticeably above ground during a dropped burst
                if (newest.Has(StateFlags.Grounded) && v.y < 0) v.y = 0;
                result.pos = newest.pos + v * over;
                return true;
            }
            // Walks back from the newest to the first state at or before t. a is the next newer
            // one, so t falls between them.
            for (int i = 1; i < _count; i++)
            {
                var b = At(i);
                if (b.time <= t)
                {
                    var a = At(i - 1);
                    float span = a.time - b.time;
                    // Example: b at 1.000, a at 1.033, t 1.020 gives a blend of about 0.6.
                    result = PlayerState.Lerp(b, a, span > 0.00001f ? (t - b.time) / span : 1f);
                    return true;
                }
            }
            result = At(_count - 1);      // older than the buffer: hold the oldest we have
            return true;
        }
    }
}
