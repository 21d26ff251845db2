/*
 * Encodes and decodes the session-settings handshake messages and rejects malformed data with
 * InvalidDataException. An offer or update carries a nonce, two digests and typed per-boss values.
 * An acknowledgement echoes back a nonce and a digest. BossSessionSettingsAckGate tracks a single
 * handshake per connection: Begin records the nonce and digest sent and sets a deadline 15 after
 * now, and Acknowledge accepts only a matching reply that arrives before that deadline.
 * BossManifestVerdict and BossEncounterForget are fixed-value carriers.
 */
using System;
#pragma warning disable CA1031
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

internal static class BossSessionSettingsWire
{
    /// <summary>
    /// Applies to both encoding and decoding, so a decoded count field can never force allocation
    /// of an oversized values array.
    /// </summary>
    private const int MaximumValues = 4096;

    internal static BossWireBroadcast EncodeOffer(
        BossSessionSettingsOffer offer,
        BossWireMessageKind kind = BossWireMessageKind.SessionSettingsOffer)
    {
        return BossWireProtocol.Encode(kind, writer =>
        {
            // Validation runs inside the writer callback, so an invalid offer throws from within
            // BossWireProtocol.Encode; the nonce must be 32 lowercase hex characters and each
            // digest 64.
            ValidateHex(offer.Nonce, 32);
            ValidateHex(offer.CompatibilityDigest, 64);
            ValidateHex(offer.EffectiveDigest, 64);
            if (offer.Values.Count > MaximumValues)
            {
                throw new InvalidDataException("Too many session settings.");
            }

            writer.WriteString(offer.Nonce);
            writer.WriteString(offer.CompatibilityDigest);
            writer.WriteString(offer.EffectiveDigest);
            // The count is written before the entries, and DecodeOffer reads it to size its array,
            // so the field order here must match the read order there exactly.
            writer.WriteInt32(offer.Values.Count);
            foreach (BossSessionSettingValue value in offer.Values)
            {
                writer.WriteString(ValidateId(value.BossId));
                writer.WriteString(ValidateId(value.SettingId));
                // The kind is one byte placed ahead of its payload; only Int32 and finite Float32
                // values can be encoded, and NaN, infinity or any other kind throws.
                writer.WriteByte((byte)value.Kind);
                if (value.Kind == BossSessionSettingKind.Int32)
                {
                    writer.WriteInt32(value.Int32Value);
                }
                else if (value.Kind == BossSessionSettingKind.Float32 && Finite(value.Float32Value))
                {
                    writer.WriteSingle(value.Float32Value);
                }
                else
                {
                    throw new InvalidDataException("Invalid session setting type or value.");
                }
            }
        });
    }

    internal static BossSessionSettingsOffer DecodeOffer(BossWireBroadcast message)
    {
        // Offers and updates share one layout, so either kind decodes here; the returned offer
        // does not keep which of the two it was.
        if (message.Kind is not BossWireMessageKind.SessionSettingsOffer and not BossWireMessageKind.SessionSettingsUpdate)
        {
            throw new InvalidDataException("Expected session settings offer/update.");
        }

        using BossWireReader reader = BossWireProtocol.Decode(message);
        string nonce = ValidateHex(reader.ReadString(), 32);
        string compatibilityDigest = ValidateHex(reader.ReadString(), 64);
        string effectiveDigest = ValidateHex(reader.ReadString(), 64);
        int count = reader.ReadInt32();
        // A negative or over-limit count is rejected before the array is allocated.
        if (count < 0 || count > MaximumValues)
        {
            throw new InvalidDataException("Invalid session settings count.");
        }

        BossSessionSettingValue[] values = new BossSessionSettingValue[count];
        HashSet<string> seen = new(StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
        {
            string bossId = ValidateId(reader.ReadString());
            string settingId = ValidateId(reader.ReadString());
            // The ids are joined with a newline as a duplicate key; because ValidateId bans
            // newlines, ("a","bc") and ("ab","c") yield distinct keys "a\nbc" and "ab\nc".
            if (!seen.Add($"{bossId}\n{settingId}"))
            {
                throw new InvalidDataException("Duplicate session setting.");
            }

            // Casting an arbitrary byte is harmless because any value other than the two known
            // kinds reaches the final else and throws.
            BossSessionSettingKind kind = (BossSessionSettingKind)reader.ReadByte();
            if (kind == BossSessionSettingKind.Int32)
            {
                values[i] = BossSessionSettingValue.Int32(bossId, settingId, reader.ReadInt32());
            }
            else if (kind == BossSessionSettingKind.Float32)
            {
                float value = reader.ReadSingle();
                if (!Finite(value))
                {
                    throw new InvalidDataException("Non-finite session setting.");
                }

                values[i] = BossSessionSettingValue.Float32(bossId, settingId, value);
            }
            else
            {
                throw new InvalidDataException("Unknown session setting type.");
            }
        }

        // Trailing bytes after the last value cause rejection, so the payload must be consumed
        // exactly.
        reader.EnsureComplete();
        // Wrapping the array keeps callers from replacing decoded values.
        return new BossSessionSettingsOffer(nonce, compatibilityDigest, effectiveDigest, Array.AsReadOnly(values));
    }

    internal static BossWireBroadcast EncodeAcknowledgement(string nonce, string digest) =>
        BossWireProtocol.Encode(BossWireMessageKind.SessionSettingsAcknowledgement, writer =>
        {
            writer.WriteString(ValidateHex(nonce, 32));
            writer.WriteString(ValidateHex(digest, 64));
        });

    internal static BossSessionSettingsAcknowledgement DecodeAcknowledgement(BossWireBroadcast message)
    {
        if (message.Kind != BossWireMessageKind.SessionSettingsAcknowledgement)
        {
            throw new InvalidDataException("Expected settings acknowledgement.");
        }

        using BossWireReader reader = BossWireProtocol.Decode(message);
        BossSessionSettingsAcknowledgement value = new(
            ValidateHex(reader.ReadString(), 32),
            ValidateHex(reader.ReadString(), 64));
        reader.EnsureComplete();
        return value;
    }

    /// <summary>
    /// Rejects NaN and both infinities; decoded floats pass the same check as encoded ones.
    /// </summary>
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// Ids must be non-blank, at most 256 characters and free of CR and LF; the LF ban is what
    /// keeps the duplicate key in DecodeOffer unambiguous.
    /// </summary>
    private static string ValidateId(string value)
    {
        if (string.IsNullOrWhiteSpace(value)
            || value.Length > 256
            || value.IndexOf('\n') >= 0
            || value.IndexOf('\r') >= 0)
        {
            throw new InvalidDataException("Invalid session setting identity.");
        }

        return value;
    }

    /// <summary>
    /// Requires the exact length and the characters 0-9 and a-f only; "ABCD" fails even though it
    /// is hex, so producers must emit lowercase.
    /// </summary>
    private static string ValidateHex(string value, int length)
    {
        if (value == null || value.Length != length)
        {
            throw new InvalidDataException("Invalid session settings nonce/digest.");
        }

        foreach (char ch in value)
        {
            if (ch is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
            {
                throw new InvalidDataException("Session settings nonce/digest must be lowercase hexadecimal.");
            }
        }

        return value;
    }
}

// One acknowledgement per connection. Restarting a new offer hand-shake on the same connection
// is rejected instead of issuing a fresh deadline.
internal sealed class BossSessionSettingsAckGate
{
    /// <summary>
    /// An empty nonce means no handshake has begun; Begin, IsExpired and Acknowledge all test its
    /// length.
    /// </summary>
    internal string Nonce { get; private set; } = string.Empty;
    internal string Digest { get; private set; } = string.Empty;
    internal double Deadline { get; private set; }
    internal bool Acknowledged { get; private set; }

    /// <summary>
    /// Throws on a second call or on a NaN, infinite or negative now. For example, now 100 gives a
    /// Deadline of 115, and IsExpired(115) is then true.
    /// </summary>
    internal void Begin(string nonce, string digest, double now)
    {
        if (Nonce.Length != 0 ||
            double.IsNaN(now) || double.IsInfinity(now) || now < 0)
        {
            throw new InvalidOperationException("Settings negotiation cannot be restarted on the same connection.");
        }

        Nonce = nonce;
        Digest = digest;
        Deadline = now + 15d;
    }

    /// <summary>
    /// Returns false before Begin and after acknowledgement; a non-finite now while a handshake is
    /// pending counts as expired.
    /// </summary>
    internal bool IsExpired(double now) => Nonce.Length != 0 &&
                                           !Acknowledged &&
                                           (double.IsNaN(now) || double.IsInfinity(now) || now >= Deadline);

    /// <summary>
    /// Both nonce and digest must match exactly, using ordinal string equality; a correct reply at
    /// or after the deadline still throws.
    /// </summary>
    internal void Acknowledge(BossSessionSettingsAcknowledgement value, double now)
    {
        if (Nonce.Length == 0 || IsExpired(now) || value.Nonce != Nonce || value.Digest != Digest)
        {
            throw new InvalidOperationException("The peer did not acknowledge this connection's effective settings manifest.");
        }

        Acknowledged = true;
    }
}

/// <summary>
/// Fixed result of a manifest comparison, holding the compatibility flag, difference code, path,
/// message and both digests as given at construction.
/// </summary>
internal sealed class BossManifestVerdict
{
    internal BossManifestVerdict(
        bool compatible,
        BossManifestDifferenceCode code,
        string path,
        string message,
        string serverDigest,
        string clientDigest)
    {
        Compatible = compatible;
        Code = code;
        Path = path;
        Message = message;
        ServerDigest = serverDigest;
        ClientDigest = clientDigest;
    }

    internal bool Compatible { get; }
    internal BossManifestDifferenceCode Code { get; }
    internal string Path { get; }
    internal string Message { get; }
    internal string ServerDigest { get; }
    internal string ClientDigest { get; }
}

/// <summary>
/// Read-only pairing of an encounter id with a network object id; the constructor does not validate
/// either value.
/// </summary>
internal readonly struct BossEncounterForget
{
    internal BossEncounterForget(string encounterId, int networkObjectId)
    {
        EncounterId = encounterId;
        NetworkObjectId = networkObjectId;
    }

    internal string EncounterId { get; }
    internal int NetworkObjectId { get; }
}
