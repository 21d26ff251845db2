/*
 * Frames boss messages for FishNet broadcasts. Encode runs a caller's field writes through a
 * BossWireWriter after an Int32 protocol version, caps the total size, and wraps the bytes in a
 * BossWireBroadcast. The registered serializer sends that as a kind byte, an Int32 count and the
 * payload. On receipt the registered reader turns any malformed envelope into an empty
 * SessionSettingsOffer instead of throwing. Decode wraps the payload in a BossWireReader, whose
 * constructor rejects a version mismatch. Callers must read fields in the order they were written
 * and can call EnsureComplete to reject leftover bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FishNet.Serializing;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    internal static class BossWireProtocol
    {
        /// <summary>
        /// Both ends must use the same value, because the BossWireReader constructor throws on any
        /// other version.
        /// </summary>
        internal const int ProtocolVersion = 12;
        internal const int MaximumPayloadBytes = 128 * 1024;
        internal const int MaximumStringBytes = 4 * 1024;
        internal const int MaximumCollectionCount = 128;
        internal const int DefaultBlobBytes = 64 * 1024;

        /// <summary>
        /// The writer and reader installed here must agree on the envelope: one kind byte, a 4-byte
        /// count, then count payload bytes.
        /// </summary>
        internal static void RegisterSerializers()
        {
            GenericWriter<BossWireBroadcast>.SetWrite((writer, message) =>
            {
                // The lower bound of 4 is the Int32 version that Encode always writes first, so a
                // shorter payload cannot be valid.
                if (message.Payload.Array == null ||
                    message.Payload.Count < 4 ||
                    message.Payload.Count > MaximumPayloadBytes)
                {
                    throw new InvalidDataException(
                        "BossMakerAPI wire payload must contain 4 to " +
                        MaximumPayloadBytes + " bytes.");
                }

                writer.WriteUInt8Unpacked((byte)message.Kind);
                writer.WriteInt32Unpacked(message.Payload.Count);
                writer.WriteArraySegment(message.Payload);
            });

            GenericReader<BossWireBroadcast>.SetRead((reader) =>
            {
                try
                {
                    // Five bytes is the minimum envelope header: one kind byte plus the Int32
                    // count.
                    if (reader.Remaining < 5)
                        return InvalidEnvelope(reader);

                    BossWireMessageKind kind =
                        (BossWireMessageKind)reader.ReadUInt8Unpacked();
                    int count = reader.ReadInt32Unpacked();
                    // Comparing against Remaining rejects a count larger than the received data
                    // before ReadArraySegment runs. For example, a count of 200 with 100 bytes
                    // left becomes an invalid envelope.
                    if (count < 4 || count > MaximumPayloadBytes ||
                        count > reader.Remaining)
                    {
                        return InvalidEnvelope(reader);
                    }

                    return new BossWireBroadcast(kind, reader.ReadArraySegment(count));
                }
                catch
                {
                    return InvalidEnvelope(reader);
                }
            });
        }

        /// <summary>
        /// Moves the reader to the end so no unread bytes are left behind. It returns a sentinel
        /// with a zero-length payload, and Decode then fails on that payload's version read with
        /// EndOfStreamException.
        /// </summary>
        private static BossWireBroadcast InvalidEnvelope(Reader reader)
        {
            if (reader.Remaining > 0)
                reader.Position += reader.Remaining;

            return new BossWireBroadcast(
                BossWireMessageKind.SessionSettingsOffer,
                new ArraySegment<byte>(Array.Empty<byte>()));
        }

        /// <summary>
        /// Example: a callback that writes one Int32 and one empty string yields 4 + 4 + 4 = 12
        /// payload bytes.
        /// </summary>
        internal static BossWireBroadcast Encode(
            BossWireMessageKind kind,
            Action<BossWireWriter> write)
        {
            if (write == null)
                throw new ArgumentNullException(nameof(write));

            using (var writer = new BossWireWriter())
            {
                writer.WriteInt32(ProtocolVersion);
                write(writer);
                byte[] bytes = writer.ToArray();
                // WriteBlob bounds individual blobs, but the sum of the other fields is only
                // checked here, after the callback finishes.
                if (bytes.Length > MaximumPayloadBytes)
                {
                    throw new InvalidDataException(
                        "BossMakerAPI wire payload exceeds " + MaximumPayloadBytes + " bytes.");
                }

                return new BossWireBroadcast(kind, new ArraySegment<byte>(bytes));
            }
        }

        /// <summary>
        /// The caller owns the returned reader and should dispose it. Construction already consumes
        /// and checks the version.
        /// </summary>
        internal static BossWireReader Decode(BossWireBroadcast message)
        {
            return new BossWireReader(message.Payload);
        }
    }

    internal sealed class BossWireWriter : IDisposable
    {
        /// <summary>
        /// throwOnInvalidBytes makes a lone surrogate raise EncoderFallbackException, which
        /// WriteString converts to InvalidDataException.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _writer;

        internal BossWireWriter()
        {
            // leaveOpen keeps the stream alive when the writer is disposed, so Dispose closes both
            // explicitly.
            _writer = new BinaryWriter(_stream, StrictUtf8, true);
        }

        internal void WriteBoolean(bool value){ _writer.Write(value); }
        internal void WriteByte(byte value){ _writer.Write(value); }
        internal void WriteInt32(int value){ _writer.Write(value); }
        internal void WriteUInt32(uint value){ _writer.Write(value); }
        internal void WriteInt64(long value){ _writer.Write(value); }
        internal void WriteSingle(float value){ _writer.Write(value); }
        internal void WriteDouble(double value){ _writer.Write(value); }

        internal void WriteBlob(byte[] value, int maximum = BossWireProtocol.DefaultBlobBytes)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (maximum < 0 || maximum > BossWireProtocol.MaximumPayloadBytes)
                throw new ArgumentOutOfRangeException(nameof(maximum));
            // This keeps the stream length plus the 4-byte prefix plus the blob within the payload
            // limit, and is written as a subtraction to avoid overflow. Example: with 131,000
            // bytes already written and a 100-byte blob, 131,072 - 4 - 100 = 130,968 is less than
            // 131,000, so the write throws.
            if (value.Length > maximum ||
                _stream.Length > BossWireProtocol.MaximumPayloadBytes - 4 - value.Length)
            {
                throw new InvalidDataException("BossMakerAPI wire blob exceeds its bounded payload capacity.");
            }

            WriteInt32(value.Length);
            _writer.Write(value);
        }

        internal void WriteString(string value)
        {
            if (value == null)
            {
                // A length of -1 marks null, which stays distinct from an empty string with length
                // 0.
                WriteInt32(-1);
                return;
            }

            byte[] bytes;
            try { bytes = StrictUtf8.GetBytes(value); }
            catch (EncoderFallbackException error)
            {
                throw new InvalidDataException("BossMakerAPI wire string is not valid Unicode.", error);
            }

            // The limit counts UTF-8 bytes, not characters. For example, 1,366 characters that
            // each take three bytes make 4,098 bytes and are rejected.
            if (bytes.Length > BossWireProtocol.MaximumStringBytes)
            {
                throw new InvalidDataException(
                    "BossMakerAPI wire string exceeds " + BossWireProtocol.MaximumStringBytes + " UTF-8 bytes.");
            }

            WriteInt32(bytes.Length);
            _writer.Write(bytes);
        }

        internal void WriteStrings(IReadOnlyList<string> values)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            // Null entries are written with the -1 marker, but ReadStrings rejects nulls, so such
            // a list cannot round-trip.
            if (values.Count > BossWireProtocol.MaximumCollectionCount)
            {
                throw new InvalidDataException(
                    "BossMakerAPI wire collection exceeds " + BossWireProtocol.MaximumCollectionCount + " entries.");
            }

            WriteInt32(values.Count);
            for (int i = 0; i < values.Count; i++)
                WriteString(values[i]);
        }

        internal byte[] ToArray()
        {
            // Flushing first ensures bytes buffered in the BinaryWriter reach the stream before it
            // is copied.
            _writer.Flush();
            return _stream.ToArray();
        }

        public void Dispose()
        {
            _writer.Dispose();
            _stream.Dispose();
        }
    }
    /// <summary>
    /// Reads fields in writer order from a read-only view of the payload. Failures surface as
    /// InvalidDataException or EndOfStreamException, except malformed UTF-8 in ReadString.
    /// </summary>
    internal sealed class BossWireReader : IDisposable
    {
        private readonly MemoryStream _stream;
        private readonly BinaryReader _reader;

        internal BossWireReader(ArraySegment<byte> payload)
        {
            if (payload.Array == null)
                throw new InvalidDataException("BossMakerAPI wire payload has no backing buffer.");

            // Position and Length are relative to the segment, so Remaining counts only this
            // payload's bytes, not the rest of the backing array.
            _stream = new MemoryStream(
                payload.Array, payload.Offset, payload.Count, false, true);
            _reader = new BinaryReader(_stream, new UTF8Encoding(false, true), true);

            int version = ReadInt32();
            if (version != BossWireProtocol.ProtocolVersion)
            {
                throw new InvalidDataException(
                    "Unsupported BossMakerAPI wire protocol " + version + "; expected " + BossWireProtocol.ProtocolVersion + ".");
            }
        }
        internal bool ReadBoolean(){ return ReadChecked<bool>(() => _reader.ReadBoolean()); }
        internal byte ReadByte(){ return ReadChecked(() => _reader.ReadByte()); }
        internal int ReadInt32(){ return ReadChecked(() => _reader.ReadInt32()); }
        internal uint ReadUInt32(){ return ReadChecked(() => _reader.ReadUInt32()); }
        internal long ReadInt64(){ return ReadChecked(() => _reader.ReadInt64()); }
        internal float ReadSingle(){ return ReadChecked(() => _reader.ReadSingle()); }
        internal double ReadDouble(){ return ReadChecked(() => _reader.ReadDouble()); }

        internal byte[] ReadBlob(int maximum = BossWireProtocol.DefaultBlobBytes)
        {
            if (maximum < 0 || maximum > BossWireProtocol.MaximumPayloadBytes)
                throw new ArgumentOutOfRangeException(nameof(maximum));
            int length = ReadInt32();
            // Checking Remaining before ReadBytes means a claimed length never allocates more than
            // the bytes actually present.
            if (length < 0 || length > maximum || length > Remaining)
                throw new InvalidDataException("BossMakerAPI wire blob length is invalid.");
            byte[] bytes = ReadChecked(() => _reader.ReadBytes(length));
            // BinaryReader.ReadBytes returns a shorter array at end of stream instead of throwing,
            // so the length is rechecked.
            if (bytes.Length != length) throw new EndOfStreamException("BossMakerAPI wire blob ended unexpectedly.");
            return bytes;
        }

        internal string ReadString()
        {
            int length = ReadInt32();
            // -1 is the null marker from WriteString; any other negative length is invalid.
            if (length == -1) return null;
            if (length < 0 || length > BossWireProtocol.MaximumStringBytes || length > Remaining)
                throw new InvalidDataException("BossMakerAPI wire string length is invalid.");

            byte[] bytes = ReadChecked(() => _reader.ReadBytes(length));
            if (bytes.Length != length) throw new EndOfStreamException("BossMakerAPI wire string ended unexpectedly.");
            // Malformed UTF-8 throws DecoderFallbackException here, outside ReadChecked, so it is
            // not converted to InvalidDataException.
            return new UTF8Encoding(false, true).GetString(bytes);
        }

        internal IReadOnlyList<string> ReadStrings()
        {
            int count = ReadInt32();
            // The count is bounded before the array is allocated.
            if (count < 0 || count > BossWireProtocol.MaximumCollectionCount)
                throw new InvalidDataException("BossMakerAPI wire collection count is invalid.");
            var values = new string[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = ReadString() ??
                    throw new InvalidDataException("BossMakerAPI wire collection cannot contain null strings.");
            }
            return values;
        }

        /// <summary>
        /// Call after reading every expected field to reject payloads with extra data.
        /// </summary>
        internal void EnsureComplete()
        {
            if (Remaining != 0L)
                throw new InvalidDataException("BossMakerAPI wire payload has " + Remaining + " unexpected trailing bytes.");
        }

        private long Remaining { get { return _stream.Length - _stream.Position; } }

        public void Dispose()
        {
            _reader.Dispose();
            _stream.Dispose();
        }

        /// <summary>
        /// EndOfStreamException derives from IOException, so it must be caught first to pass
        /// through unchanged. Other IO errors are wrapped.
        /// </summary>
        private static T ReadChecked<T>(Func<T> read)
        {
            try { return read(); }
            catch (EndOfStreamException) { throw; }
            catch (IOException error) { throw new InvalidDataException("BossMakerAPI wire payload could not be read.", error); }
        }
    }
}
