using System;
using System.Collections.Generic;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// The setting values one live encounter was published with, fixed for its lifetime and bound to
/// its network object and the exact definition digest.
/// </summary>
internal sealed class BossEncounterSettings
{
    internal BossEncounterSettings(string encounterId, int objectId, string bossId, string digest,
        IReadOnlyList<BossSessionSettingValue> values)
    {
        EncounterId = encounterId;
        ObjectId = objectId;
        BossId = bossId;
        Digest = digest;
        // Copied so later changes to the caller's list cannot alter the frozen settings.
        BossSessionSettingValue[] copy = new BossSessionSettingValue[values?.Count ?? 0];
        for (int index = 0; index < copy.Length; index++) copy[index] = values![index];
        Values = Array.AsReadOnly(copy);
    }

    internal string EncounterId { get; }
    internal int ObjectId { get; }
    internal string BossId { get; }
    internal string Digest { get; }
    internal IReadOnlyList<BossSessionSettingValue> Values { get; }

    /// <summary>
    /// Builds the encounter's definition from its values, or takes the committed registry entry
    /// when there are none. Throws InvalidOperationException unless the result has exactly the
    /// published digest.
    /// </summary>
    internal BossDefinition Build()
    {
        BossDefinition boss;
        if (Values.Count != 0)
        {
            if (!BossSessionSettings.TryBuildBoss(BossId, Values, out boss, out string error))
                throw new InvalidOperationException(error);
        }
        else if (!BossRegistry.TryGetCommitted(BossId, out boss) || boss is null)
        {
            throw new InvalidOperationException("The encounter's boss content is not registered locally.");
        }
        if (BossManifestBuilder.Build(new[] { boss }).Definitions[0].DefinitionDigest != Digest)
            throw new InvalidOperationException("The encounter's settings do not rebuild the host's exact definition.");
        return boss;
    }
}
