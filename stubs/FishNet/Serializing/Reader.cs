// Stand-in for FishNet.Serializing.Reader (FishNet networking; not FishNet's code).
using System;
using System.IO;

namespace FishNet.Serializing
{
    /// <summary>Reads little-endian values from a window of a byte array.</summary>
    public class Reader
    {
        private readonly byte[] _buffer;
        private readonly int _end;

        public Reader(ArraySegment<byte> data)
        {
            _buffer = data.Array ?? Array.Empty<byte>();
            Position = data.Offset;
            _end = data.Offset + data.Count;
        }

        /// <summary>Index of the next byte to read in the underlying array.</summary>
        public int Position { get; set; }

        public int Remaining => _end - Position;

        public byte ReadUInt8Unpacked()
        {
            Require(1);
            return _buffer[Position++];
        }

        public int ReadInt32Unpacked()
        {
            Require(4);
            int value = _buffer[Position] | (_buffer[Position + 1] << 8) | (_buffer[Position + 2] << 16) | (_buffer[Position + 3] << 24);
            Position += 4;
            return value;
        }

        /// <summary>The next <paramref name="count"/> bytes, as a view over the same array.</summary>
        public ArraySegment<byte> ReadArraySegment(int count)
        {
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            Require(count);
            var segment = new ArraySegment<byte>(_buffer, Position, count);
            Position += count;
            return segment;
        }

        internal float ReadSingle() => BitConverter.Int32BitsToSingle(ReadInt32Unpacked());

        private void Require(int count)
        {
            if (Position < 0 || count > Remaining)
            {
                throw new EndOfStreamException("Read past the end of the network message.");
            }
        }
    }
}
