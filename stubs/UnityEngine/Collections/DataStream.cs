// Stand-in for Unity.Collections.DataStreamReader/DataStreamWriter: byte streams over managed arrays.
using System;

namespace Unity.Collections
{
    public struct DataStreamReader
    {
        readonly byte[] _data;
        int _pos;

        internal DataStreamReader(byte[] data)
        {
            _data = data;
            _pos = 0;
        }

        public int Length => _data?.Length ?? 0;

        /// <summary>Reads past the end give zeros, as Unity's failed reads do.</summary>
        public void ReadBytes(Span<byte> into)
        {
            if (_pos + into.Length > Length)
            {
                into.Clear();
                _pos = Length;
                return;
            }
            _data.AsSpan(_pos, into.Length).CopyTo(into);
            _pos += into.Length;
        }

        public byte ReadByte()
        {
            Span<byte> one = stackalloc byte[1];
            ReadBytes(one);
            return one[0];
        }
    }

    public struct DataStreamWriter
    {
        internal readonly byte[] Buffer;
        internal readonly object Owner;
        internal int Length;

        internal DataStreamWriter(int capacity, object owner)
        {
            Buffer = new byte[capacity];
            Owner = owner;
            Length = 0;
        }

        /// <summary>False (nothing written) when the bytes don't fit the capacity BeginSend gave.</summary>
        public bool WriteBytes(Span<byte> data)
        {
            if (Buffer == null || Length + data.Length > Buffer.Length) return false;
            data.CopyTo(Buffer.AsSpan(Length));
            Length += data.Length;
            return true;
        }
    }
}
