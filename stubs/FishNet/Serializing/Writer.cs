// Stand-in for FishNet.Serializing.Writer (FishNet networking; not FishNet's code).
using System;

namespace FishNet.Serializing
{
    /// <summary>Writes little-endian values into a growing buffer.</summary>
    public class Writer
    {
        private byte[] _buffer = new byte[64];
        private int _length;

        public void WriteUInt8Unpacked(byte value)
        {
            Reserve(1);
            _buffer[_length++] = value;
        }

        public void WriteInt32Unpacked(int value)
        {
            Reserve(4);
            _buffer[_length] = (byte)value;
            _buffer[_length + 1] = (byte)(value >> 8);
            _buffer[_length + 2] = (byte)(value >> 16);
            _buffer[_length + 3] = (byte)(value >> 24);
            _length += 4;
        }

        /// <summary>Writes the bytes of <paramref name="value"/> as they are; the reader is told the count.</summary>
        public void WriteArraySegment(ArraySegment<byte> value)
        {
            if (value.Count == 0)
            {
                return;
            }

            Reserve(value.Count);
            Buffer.BlockCopy(value.Array, value.Offset, _buffer, _length, value.Count);
            _length += value.Count;
        }

        /// <summary>The bytes written so far.</summary>
        public ArraySegment<byte> GetArraySegment() => new ArraySegment<byte>(_buffer, 0, _length);

        internal void WriteSingle(float value) => WriteInt32Unpacked(BitConverter.SingleToInt32Bits(value));

        internal byte[] ToArray()
        {
            var bytes = new byte[_length];
            Buffer.BlockCopy(_buffer, 0, bytes, 0, _length);
            return bytes;
        }

        private void Reserve(int count)
        {
            if (_length + count > _buffer.Length)
            {
                Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _length + count));
            }
        }
    }
}
