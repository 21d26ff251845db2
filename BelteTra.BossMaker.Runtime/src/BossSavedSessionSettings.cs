using System;
using System.Collections.Generic;
using System.Linq;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Converts between a boss's session setting values and the sessionSettings JSON stored in a
    /// marker.
    /// </summary>
    internal static class BossSavedSessionSettings
    {
        internal static BossSaveJsonValue Encode(
            IReadOnlyList<BossSessionSettingValue> values)
        {
            // Allows at most 64 values, and only the Int32 and Float32 kinds. The finite-number
            // check runs on the double form of each value.
            if (values == null || values.Count > BossSessionSettings.MaximumSettingsPerBoss)
                throw new FormatException("Invalid saved settings count.");
            if (values.Any(v => !BossSessionSetting.IsValidId(v.SettingId) ||
                    (v.Kind != BossSessionSettingKind.Int32 &&
                     v.Kind != BossSessionSettingKind.Float32) ||
                    double.IsNaN(v.Number) || double.IsInfinity(v.Number)))
                throw new FormatException("Invalid saved setting type, identity or number.");
            // Written as {schema: 1, values: [{id, kind, value}]}, with kind as the enum's integer
            // value.
            return BossCheckpointJson.Object(
                ("schema", BossCheckpointJson.Number(1)),
                ("values", BossCheckpointJson.Array(values, v =>
                    BossCheckpointJson.Object(
                        ("id", BossCheckpointJson.Text(v.SettingId)),
                        ("kind", BossCheckpointJson.Number((int)v.Kind)),
                        ("value", v.Kind == BossSessionSettingKind.Int32
                            ? BossCheckpointJson.Number(v.Int32Value)
                            : BossCheckpointJson.Number(v.Float32Value))))));
        }

        internal static IReadOnlyList<BossSessionSettingValue> Decode(
            BossSaveJsonValue raw, string bossId)
        {
            BossSaveJsonObject obj = BossCheckpointJson.AsObject(raw);
            // Unlike markers, settings keep no unknown fields. Exactly schema and values are
            // required.
            if (obj.Properties.Count != 2)
                throw new FormatException("Saved settings have unsupported fields.");
            if (BossCheckpointJson.Int32(BossCheckpointJson.Get(obj, "schema")) != 1)
                throw new FormatException("Unsupported saved settings schema.");
            IReadOnlyList<BossSessionSettingValue> result =
                BossCheckpointJson.List(BossCheckpointJson.Get(obj, "values"),
                    BossSessionSettings.MaximumSettingsPerBoss, value =>
                    {
                        BossSaveJsonObject item = BossCheckpointJson.AsObject(value);
                        // Each entry must have exactly id, kind and value.
                        if (item.Properties.Count != 3)
                            throw new FormatException("A saved setting has unsupported fields.");
                        string id = BossCheckpointJson.String(
                            BossCheckpointJson.Get(item, "id"), 64);
                        if (!BossSessionSetting.IsValidId(id))
                            throw new FormatException("Invalid saved setting ID.");
                        BossSessionSettingKind kind =
                            BossCheckpointJson.EnumValue<BossSessionSettingKind>(
                                BossCheckpointJson.Get(item, "kind"));
                        return kind == BossSessionSettingKind.Int32
                            ? BossSessionSettingValue.Int32(bossId, id,
                                BossCheckpointJson.Int32(BossCheckpointJson.Get(item, "value")))
                            : BossSessionSettingValue.Float32(bossId, id,
                                BossCheckpointJson.Single(
                                    BossCheckpointJson.Get(item, "value")));
                    });
            // IDs are compared ordinally, so "A" and "a" count as different settings.
            if (result.Select(v => v.SettingId).Distinct(StringComparer.Ordinal).Count() != result.Count)
                throw new FormatException("Duplicate saved settings.");
            return result;
        }

        /// <summary>
        /// Saved settings build the boss. Without them, the committed registry entry is used.
        /// Either way, the version and digest must match exactly, or this throws instead of
        /// migrating.
        /// </summary>
        internal static BossDefinition Resolve(
            string bossId, string version, string digest,
            IReadOnlyList<BossSessionSettingValue> values)
        {
            BossDefinition boss;
            if (values.Count != 0)
            {
                if (!BossSessionSettings.TryBuildBoss(
                        bossId, values, out boss, out string error))
                    throw new InvalidOperationException(error);
            }
            else if (!BossRegistry.TryGetCommitted(bossId, out boss))
                throw new InvalidOperationException("Matching saved boss content is unavailable.");
            if (boss.ContentVersion != version ||
                BossManifestBuilder.Build(new[] { boss }).Definitions[0].DefinitionDigest != digest)
                throw new InvalidOperationException(
                    "The saved content version or exact definition differs; its data is retained without unsafe migration.");
            return boss;
        }
    }
}
