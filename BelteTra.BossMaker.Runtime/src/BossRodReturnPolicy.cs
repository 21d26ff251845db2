/*
 * Describes one held rod cast, a return command that refers to it, pure validation predicates over
 * both, a one-shot receipt and a packed encoding for three message kinds. Encoders validate before
 * writing, and decoders validate after reading and then call EnsureComplete. A message therefore
 * passes the same rules on whichever side it is built or read. Matches needs both stamps valid and
 * all five stamp fields equal. BossRodReturnReceipt uses it to accept only the first matching
 * return.
 */
using System;
using System.IO;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>Immutable server-issued evidence for one held rod cast.</summary>
    internal readonly struct BossRodCastStamp
    {
        /// <summary>
        /// Stores the values without checking them. A stamp is only trusted after
        /// BossRodReturnPolicy.IsValid, which the encoder and decoder both call.
        /// </summary>
        internal BossRodCastStamp(string session, int rodObjectId, int ownerObjectId, int ownerClientId, long generation)
        {
            Session = session; RodObjectId = rodObjectId; OwnerObjectId = ownerObjectId; OwnerClientId = ownerClientId; Generation = generation;
        }
        internal string Session { get; }
        internal int RodObjectId { get; }
        internal int OwnerObjectId { get; }
        internal int OwnerClientId { get; }
        /// <summary>
        /// Must be positive to be valid. Because Matches compares it, a stamp from a different
        /// generation of the same rod and owner does not match.
        /// </summary>
        internal long Generation { get; }
    }

    /// <summary>
    /// Pairs a cast stamp with the caught object's identity and the server's issue time and time
    /// scale. ValidateCommand enforces ranges on both encode and decode.
    /// </summary>
    internal readonly struct BossRodReturnCommand
    {
        internal BossRodReturnCommand(BossRodCastStamp stamp, int catchObjectId, string catchId,
            double serverIssuedTime, double serverTimeScale)
        {
            Stamp = stamp; CatchObjectId = catchObjectId; CatchId = catchId;
            ServerIssuedTime = serverIssuedTime; ServerTimeScale = serverTimeScale;
        }
        internal BossRodCastStamp Stamp { get; }
        internal int CatchObjectId { get; }
        internal string CatchId { get; }
        internal double ServerIssuedTime { get; }
        internal double ServerTimeScale { get; }
    }

    /// <summary>Pure, deterministic ownership predicates.</summary>
    internal static class BossRodReturnPolicy
    {
        /// <summary>
        /// 3 seconds. It is the widest allowed gap between created and deadline, and
        /// BossRodReturnTicket uses it to set its deadline.
        /// </summary>
        internal const double MaximumWaitSeconds = 3d;

        /// <summary>
        /// Requires the 32-digit "N" format and rejects Guid.Empty. The round-trip comparison also
        /// rejects uppercase hex, because ToString("N") produces lowercase, so an uppercase value
        /// parses but fails the ordinal check.
        /// </summary>
        internal static bool IsSession(string value)
        {
            Guid parsed;
            return value != null && Guid.TryParseExact(value, "N", out parsed) && parsed != Guid.Empty &&
                string.Equals(value, parsed.ToString("N"), StringComparison.Ordinal);
        }
        /// <summary>
        /// Object ids must fit 0..65535, the client id must be non-negative and the generation must
        /// be at least 1. A default stamp fails because its Session is null.
        /// </summary>
        internal static bool IsValid(BossRodCastStamp value)
        {
            return IsSession(value.Session) && value.RodObjectId >= 0 && value.RodObjectId <= 65535 &&
                value.OwnerObjectId >= 0 && value.OwnerObjectId <= 65535 &&
                value.OwnerClientId >= 0 && value.Generation > 0L;
        }
        internal static bool Matches(BossRodCastStamp current, BossRodCastStamp requested)
        {
            return IsValid(current) && IsValid(requested) &&
                current.Session == requested.Session && current.RodObjectId == requested.RodObjectId &&
                current.OwnerObjectId == requested.OwnerObjectId && current.OwnerClientId == requested.OwnerClientId &&
                current.Generation == requested.Generation;
        }
        /// <summary>
        /// True only when now is finite, created &lt;= now &lt;= deadline and the window is at most
        /// 3 seconds. With created 10 and deadline 13, now 12.5 passes. Deadline 13.5 fails, and so
        /// does any NaN created or deadline, since NaN comparisons are false.
        /// </summary>
        internal static bool IsWithinDeadline(double now, double created, double deadline)
        {
            return !double.IsNaN(now) && !double.IsInfinity(now) && now >= created && now <= deadline &&
                deadline >= created && deadline - created <= MaximumWaitSeconds;
        }

        /// <summary>
        /// The issue time must be finite and non-negative. The scale must be finite and lie in
        /// 0..MaximumServerTimeScale, so a scale of 0 is allowed.
        /// </summary>
        internal static bool IsValidTime(double issued, double scale)
        {
            return !double.IsNaN(issued) && !double.IsInfinity(issued) && issued >= 0d &&
                !double.IsNaN(scale) && !double.IsInfinity(scale) && scale >= 0d && scale <= BossPresentationClock.MaximumServerTimeScale;
        }
        /// <summary>
        /// The window is [max(0, issued - max(1, scale)), issued + 3 * scale]. Issued 100 with
        /// scale 1 gives [99, 103], and scale 2 gives [98, 106]. Scale 0 gives [99, 100], so a
        /// server clock slightly behind issued still passes.
        /// </summary>
        internal static bool IsFresh(double serverNow, double issued, double scale)
        {
            return IsValidTime(issued, scale) && !double.IsNaN(serverNow) && !double.IsInfinity(serverNow) &&
                serverNow >= Math.Max(0d, issued - Math.Max(1d, scale)) && serverNow <= issued + 3d * scale;
        }
    }

    /// <summary>
    /// One-shot gate. The first command whose stamp matches the current cast is accepted, and every
    /// later call returns false. A non-matching command does not use up the receipt.
    /// </summary>
    internal sealed class BossRodReturnReceipt
    {
        private bool _received;
        internal bool TryAccept(BossRodCastStamp current, BossRodReturnCommand command)
        {
            if (_received || !BossRodReturnPolicy.Matches(current, command.Stamp)) return false;
            _received = true;
            return true;
        }
    }

    /// <summary>Strict packed encoding for the three rod-lifecycle messages.  Callers own connection delivery.</summary>
    internal static class BossRodReturnWireMessages
    {
        /// <summary>
        /// Validates before encoding, so an invalid session never reaches the writer.
        /// </summary>
        internal static BossWireBroadcast EncodeSession(string session)
        {
            if (!BossRodReturnPolicy.IsSession(session)) throw new InvalidDataException("Invalid rod-return session.");
            return BossWireProtocol.Encode(BossWireMessageKind.RodReturnSession, writer => writer.WriteString(session));
        }
        internal static string DecodeSession(BossWireBroadcast wire)
        {
            RequireKind(wire, BossWireMessageKind.RodReturnSession);
            using (BossWireReader reader = BossWireProtocol.Decode(wire))
            {
                string session = reader.ReadString();
                // The null check comes first so that a null string read from the wire reports the
                // same error as a malformed one.
                if (session == null || !BossRodReturnPolicy.IsSession(session)) throw new InvalidDataException("Invalid rod-return session.");
                reader.EnsureComplete();
                return session;
            }
        }
        /// <summary>
        /// Validation happens inside WriteStamp, so an invalid stamp throws from within the encode
        /// callback.
        /// </summary>
        internal static BossWireBroadcast EncodeCast(BossRodCastStamp stamp)
        {
            return BossWireProtocol.Encode(BossWireMessageKind.RodCastState, writer => WriteStamp(writer, stamp));
        }
        internal static BossRodCastStamp DecodeCast(BossWireBroadcast wire)
        {
            RequireKind(wire, BossWireMessageKind.RodCastState);
            using (BossWireReader reader = BossWireProtocol.Decode(wire))
            {
                BossRodCastStamp stamp = ReadStamp(reader);
                reader.EnsureComplete();
                return stamp;
            }
        }
        /// <summary>
        /// Field order is stamp (string, three int32 values, int64), catch object id, catch id,
        /// issue time and scale. DecodeReturn must read in exactly this order.
        /// </summary>
        internal static BossWireBroadcast EncodeReturn(BossRodReturnCommand command)
        {
            ValidateCommand(command);
            return BossWireProtocol.Encode(BossWireMessageKind.RodReturn, writer =>
            {
                WriteStamp(writer, command.Stamp);
                writer.WriteInt32(command.CatchObjectId);
                writer.WriteString(command.CatchId);
                writer.WriteDouble(command.ServerIssuedTime);
                writer.WriteDouble(command.ServerTimeScale);
            });
        }
        internal static BossRodReturnCommand DecodeReturn(BossWireBroadcast wire)
        {
            RequireKind(wire, BossWireMessageKind.RodReturn);
            using (BossWireReader reader = BossWireProtocol.Decode(wire))
            {
                // C# evaluates arguments left to right, so the reads consume fields in the order
                // EncodeReturn wrote them.
                var command = new BossRodReturnCommand(ReadStamp(reader), reader.ReadInt32(), reader.ReadString(),
                    reader.ReadDouble(), reader.ReadDouble());
                ValidateCommand(command);
                reader.EnsureComplete();
                return command;
            }
        }

        /// <summary>
        /// The catch object id must fit 0..65535, and CatchId must be 1..128 chars and start with
        /// "fishnet:". Time fields follow IsValidTime. Any failure throws rather than returning
        /// false.
        /// </summary>
        private static void ValidateCommand(BossRodReturnCommand command)
        {
            if (!BossRodReturnPolicy.IsValid(command.Stamp) || command.CatchObjectId < 0 || command.CatchObjectId > 65535 ||
                string.IsNullOrEmpty(command.CatchId) || command.CatchId.Length > 128 ||
                !command.CatchId.StartsWith("fishnet:", StringComparison.Ordinal) ||
                !BossRodReturnPolicy.IsValidTime(command.ServerIssuedTime, command.ServerTimeScale))
                throw new InvalidDataException("Invalid rod-return catch identity.");
        }
        private static void WriteStamp(BossWireWriter writer, BossRodCastStamp stamp)
        {
            if (!BossRodReturnPolicy.IsValid(stamp)) throw new InvalidDataException("Invalid rod cast identity.");
            writer.WriteString(stamp.Session); writer.WriteInt32(stamp.RodObjectId); writer.WriteInt32(stamp.OwnerObjectId);
            writer.WriteInt32(stamp.OwnerClientId); writer.WriteInt64(stamp.Generation);
        }
        /// <summary>
        /// Builds the stamp first and validates afterwards, so every field is consumed before the
        /// identity is rejected.
        /// </summary>
        private static BossRodCastStamp ReadStamp(BossWireReader reader)
        {
            var stamp = new BossRodCastStamp(reader.ReadString(), reader.ReadInt32(), reader.ReadInt32(),
                reader.ReadInt32(), reader.ReadInt64());
            if (!BossRodReturnPolicy.IsValid(stamp)) throw new InvalidDataException("Invalid rod cast identity.");
            return stamp;
        }
        /// <summary>
        /// Called before Decode, so a message of the wrong kind fails without any of its payload
        /// being read.
        /// </summary>
        private static void RequireKind(BossWireBroadcast wire, BossWireMessageKind expected)
        {
            if (wire.Kind != expected) throw new InvalidDataException("Unexpected rod-return message kind.");
        }
    }
}
