using System;
using System.Collections.Generic;
using System.IO;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Strict encoding for EncounterSettings, and the bound on how many encounters' settings one side
/// retains. Layout after the protocol version: encounter id, object id, boss id, digest, value
/// count, then per value its setting id, kind byte and number.
/// </summary>
internal static class BossEncounterSettingsWire
{
    /// <summary>
    /// Retained encounters per session, on the server and in a client's cache alike. Defeated
    /// encounters stay retained until their corpse is gone.
    /// </summary>
    internal const int MaximumRetainedEncounters = 128;
    private const int MaximumValues = 64;

    /// <summary>
    /// A new entry needs a free slot. Replacing an entry already counted is allowed even when the
    /// budget is full.
    /// </summary>
    internal static bool CanAdmit(int count, bool replacesExisting) =>
        count >= 0 && (replacesExisting ? count <= MaximumRetainedEncounters : count < MaximumRetainedEncounters);

    internal static BossWireBroadcast Encode(BossEncounterSettings settings)
    {
        Validate(settings);
        return BossWireProtocol.Encode(BossWireMessageKind.EncounterSettings, writer =>
        {
            writer.WriteString(settings.EncounterId);
            writer.WriteInt32(settings.ObjectId);
            writer.WriteString(settings.BossId);
            writer.WriteString(settings.Digest);
            writer.WriteInt32(settings.Values.Count);
            foreach (BossSessionSettingValue value in settings.Values)
            {
                writer.WriteString(value.SettingId);
                writer.WriteByte((byte)value.Kind);
                if (value.Kind == BossSessionSettingKind.Int32) writer.WriteInt32(value.Int32Value);
                else writer.WriteSingle(value.Float32Value);
            }
        });
    }

    internal static BossEncounterSettings Decode(BossWireBroadcast message)
    {
        if (message.Kind != BossWireMessageKind.EncounterSettings)
            throw new InvalidDataException("Expected encounter settings.");
        using BossWireReader reader = BossWireProtocol.Decode(message);
        string encounterId = reader.ReadString();
        int objectId = reader.ReadInt32();
        string bossId = reader.ReadString();
        string digest = reader.ReadString();
        int count = reader.ReadInt32();
        if (count < 0 || count > MaximumValues) throw new InvalidDataException("Invalid encounter settings count.");
        BossSessionSettingValue[] values = new BossSessionSettingValue[count];
        for (int index = 0; index < count; index++)
        {
            string settingId = reader.ReadString();
            BossSessionSettingKind kind = (BossSessionSettingKind)reader.ReadByte();
            if (kind == BossSessionSettingKind.Int32) values[index] = BossSessionSettingValue.Int32(bossId, settingId, reader.ReadInt32());
            else if (kind == BossSessionSettingKind.Float32) values[index] = BossSessionSettingValue.Float32(bossId, settingId, reader.ReadSingle());
            else throw new InvalidDataException("Unknown encounter setting type.");
        }
        var settings = new BossEncounterSettings(encounterId, objectId, bossId, digest, values);
        Validate(settings);
        reader.EnsureComplete();
        return settings;
    }

    /// <summary>
    /// Throws InvalidDataException for an invalid encounter id, an object id outside 0 to 65535, a
    /// blank boss id, a digest that is not 64 lowercase hexadecimal characters, or values that are
    /// too many, of another boss, duplicated, badly named or not finite.
    /// </summary>
    private static void Validate(BossEncounterSettings settings)
    {
        if (settings == null || !EncounterIdValidator.Validate(settings.EncounterId).IsValid ||
            settings.ObjectId < 0 || settings.ObjectId > ushort.MaxValue ||
            string.IsNullOrWhiteSpace(settings.BossId) || settings.BossId.Length > 256 ||
            !IsDigest(settings.Digest) || settings.Values.Count > MaximumValues)
        {
            throw new InvalidDataException("Invalid encounter settings identity.");
        }
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (BossSessionSettingValue value in settings.Values)
        {
            if (value.BossId != settings.BossId || !BossSessionSetting.IsValidId(value.SettingId) || !seen.Add(value.SettingId) ||
                (value.Kind != BossSessionSettingKind.Int32 && value.Kind != BossSessionSettingKind.Float32) ||
                double.IsNaN(value.Number) || double.IsInfinity(value.Number))
            {
                throw new InvalidDataException("Invalid encounter setting value.");
            }
        }
    }

    private static bool IsDigest(string value)
    {
        if (value == null || value.Length != 64) return false;
        foreach (char character in value)
            if (character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))) return false;
        return true;
    }
}
