/*
 * Translates saved custom encounter positions between two world coordinate layouts, so that
 * checkpoints made under the older island layout line up with the expanded one. Loading takes two
 * calls on one shared world context. BeginLoad picks the target basis from the running game
 * assembly's module version and, for the expanded layout, records the native save's world-position
 * flag. CompleteLoad later passes that captured state to RebaseDocument, which works on a reparsed
 * clone, shifts every live record and owned minion position by a native offset, stamps the target
 * basis and reparses the result. Failures mark the context unsafe instead of throwing, and
 * StampCapture labels newly captured metadata with the current basis.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Gives older BossMaker checkpoints a native-load-time world translation before any custom restoration.
/// </summary>
internal static class BossPersistenceCoordinates
{
    /// <summary>
    /// Metadata property that holds one of the two basis strings below; RebaseDocument treats a
    /// checkpoint without it as LegacyBasis.
    /// </summary>
    internal const string MetadataKey = "coordinateBasis";
    internal const string LegacyBasis = "legacy-world-v1";
    internal const string ExpandedBasis = "expanded-world-v1";

    /// <summary>
    /// Checks the expanded-build test first, then the two listed legacy ids; every other build
    /// throws, so callers never get a basis for a build outside these cases.
    /// </summary>
    internal static string BasisForBuild(Guid mvid)
    {
        if (GameCompatibilityGuard.IsExpandedWorldBuild(mvid)) return ExpandedBasis;
        if (mvid == GameCompatibilityGuard.SupportedAssemblyCSharpMvidV1011 ||
            mvid == GameCompatibilityGuard.SupportedAssemblyCSharpMvidV1012) return LegacyBasis;
        throw new InvalidOperationException("The game coordinate layout has not been audited for this exact build.");
    }

    internal static void BeginLoad(
        SaveManager.ServerSaveObject save,
        BossNativeSaveBridge.WorldContext context)
    {
        // A context rejected earlier is left as it is and keeps its first error.
        if (context.UnsafeEnvelope) return;
        try
        {
            // The basis follows the version id of the assembly that actually defines SaveManager
            // at run time.
            var targetBasis = BasisForBuild(typeof(SaveManager).Assembly.ManifestModule.ModuleVersionId);
            bool? nativePositionsWereUpdated = null;
            if (targetBasis == ExpandedBasis)
            {
                // The flag is read by reflection, and only for the expanded layout; a missing
                // field, or one that is not a bool, aborts the load instead of guessing.
                var field = typeof(SaveManager.ServerSaveObject).GetField(
                    "HasUpdatedWorldPositions",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field?.FieldType != typeof(bool))
                {
                    throw new InvalidOperationException("The audited native world-position migration flag is unavailable.");
                }
                // CompleteLoad uses this captured value and does not read the field again.
                nativePositionsWereUpdated = (bool)field.GetValue(save)!;
            }
            // Legacy targets store a null flag; RebaseDocument demands a flag value only for the
            // expanded target.
            context.CoordinateLoad = new LoadState(targetBasis, nativePositionsWereUpdated);
        }
        catch (Exception exception)
        {
            // Reflection or basis failures do not propagate; the context becomes unsafe instead,
            // which also makes CompleteLoad return early.
            Reject(context, exception);
        }
    }

    internal static void CompleteLoad(BossNativeSaveBridge.WorldContext context)
    {
        // There is nothing to rebase when the context was rejected or the parsed extension has no
        // root metadata.
        if (context.UnsafeEnvelope || context.Document?.RootMetadata is null) return;
        try
        {
            // BeginLoad must have run on this same context first; otherwise the load is rejected.
            var load = context.CoordinateLoad ?? throw new InvalidOperationException("No pre-load coordinate state was captured.");
            // The document is replaced only on success; on failure the previous document stays and
            // the context is marked unsafe.
            context.Document = RebaseDocument(context.Document, load, ReadNativeLegacyOffset);
        }
        catch (Exception exception)
        {
            Reject(context, exception);
        }
    }

    private static void Reject(BossNativeSaveBridge.WorldContext context, Exception exception)
    {
        context.UnsafeEnvelope = true;
        context.Error = "API checkpoint coordinate migration failed safely: " + exception.Message +
            " Custom restoration and overwriting this save are blocked; keep the original backup.";
    }

    private static Vector3 ReadNativeLegacyOffset()
    {
        var mvid = typeof(SaveManager).Assembly.ManifestModule.ModuleVersionId;
        // The offset exists only on expanded builds; legacy targets never get here, because equal
        // bases skip translation and an expanded source is refused earlier.
        if (!GameCompatibilityGuard.IsExpandedWorldBuild(mvid))
        {
            throw new InvalidOperationException("Native island migration is unavailable for this exact game build.");
        }
        var method = typeof(IslandManager).GetMethod(
            "GetCurIslandMovedDiff",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
            null,
            Type.EmptyTypes,
            null);
        if (method?.ReturnType != typeof(Vector3))
        {
            throw new InvalidOperationException("The audited native island migration offset is unavailable.");
        }
        return (Vector3)method.Invoke(null, null)!;
    }

    /// <summary>
    /// Writes the current build's basis into captured metadata. An existing basis that differs, or
    /// that ReadBasis rejects, throws, so old and new positions never end up under one label.
    /// </summary>
    internal static void StampCapture(BossSaveJsonObject metadata)
    {
        var currentBasis = BasisForBuild(typeof(SaveManager).Assembly.ManifestModule.ModuleVersionId);
        if (metadata.Properties.TryGetValue(MetadataKey, out var existing) &&
            ReadBasis(existing) != currentBasis)
        {
            throw new InvalidOperationException("Checkpoint coordinates must be migrated before mixing them with newly captured encounters.");
        }
        metadata.Properties[MetadataKey] = BossCheckpointJson.Text(currentBasis);
    }

    internal static BossSaveDocument RebaseDocument(
        BossSaveDocument source,
        LoadState load,
        Func<Vector3> readLegacyOffset)
    {
        // Argument and load-state checks run before the metadata check, so they throw even for
        // documents without metadata.
        if (source is null || load is null || readLegacyOffset is null) throw new ArgumentNullException();
        RequireBasis(load.TargetBasis);
        if (load.TargetBasis == ExpandedBasis && !load.NativePositionsWereUpdated.HasValue)
        {
            throw new FormatException("The original native world-position flag was not captured before loading.");
        }
        // Without metadata there is no basis or world object to move, so the same instance is
        // returned, not a clone.
        if (source.RootMetadata is null) return source;

        var metadata = source.RootMetadata;
        var explicitBasis = metadata.Properties.TryGetValue(MetadataKey, out var basisValue);
        // A missing basis key means the checkpoint is read as legacy coordinates.
        var sourceBasis = explicitBasis ? ReadBasis(basisValue!) : LegacyBasis;
        // Only the expanded-to-legacy direction is refused; legacy-to-expanded is translated
        // below, and equal bases pass through unchanged.
        if (sourceBasis == ExpandedBasis && load.TargetBasis == LegacyBasis)
        {
            throw new FormatException("A checkpoint from the expanded island layout cannot be loaded in the older game layout.");
        }

        var ownedCount = 0;
        // Decoding the owned resources both counts them and validates them; a decode failure
        // throws out of RebaseDocument.
        if (metadata.Properties.TryGetValue("ownedResources", out var ownedValue))
        {
            ownedCount = OwnedMinionCheckpointCodec.DecodeMany(BossCheckpointJson.AsObject(ownedValue)).Count;
        }
        var hasWorldObjects = source.LiveRecords.Items.Count != 0 || ownedCount != 0;
        // An unmarked checkpoint that has objects, loaded into an expanded world whose native flag
        // was already set, is refused instead of being shifted.
        if (!explicitBasis && load.TargetBasis == ExpandedBasis &&
            load.NativePositionsWereUpdated!.Value && hasWorldObjects)
        {
            throw new FormatException("Unmarked API coordinates in an already-migrated native world are ambiguous; restore a pre-upgrade backup.");
        }

        // Serialising the root and reading it back gives an independent copy, so the translation
        // never mutates the caller's source document.
        var clone = BossSaveDocumentCodec.Read(BossSaveJson.Serialize(source.Root));
        if (clone.Status != BossSaveDocumentStatus.Success || clone.Document?.RootMetadata is null)
        {
            throw new FormatException("The source save extension cannot be cloned safely: " + clone.Error);
        }
        var document = clone.Document;

        // Translation runs only when the bases differ and something has a position, which after
        // the checks above means legacy into expanded. Example: an offset of (100, 0, -50) moves a
        // saved position (10, 2, 3) to (110, 2, -47).
        if (sourceBasis != load.TargetBasis && hasWorldObjects)
        {
            // The offset is read only here, so documents without world objects never call the
            // native method.
            var offset = readLegacyOffset();
            // The offset itself must be finite and within ±1e6 on every axis.
            RequireFinitePosition(offset, 1e6f);
            foreach (var record in document.LiveRecords.Items)
            {
                TranslateLiving(BossCheckpointJson.AsObject(record), offset);
            }
            if (document.RootMetadata.Properties.TryGetValue("ownedResources", out var owned))
            {
                TranslateMinions(BossCheckpointJson.AsObject(owned), offset);
            }
        }

        // The target basis is stamped even when nothing moved, so an unmarked save comes out
        // explicitly marked.
        document.RootMetadata.Properties[MetadataKey] = BossCheckpointJson.Text(load.TargetBasis);
        // A second serialise-and-read checks the migrated envelope and returns a freshly parsed
        // document rather than the edited clone.
        var migrated = BossSaveDocumentCodec.Read(BossSaveJson.Serialize(document.Root));
        if (migrated.Status != BossSaveDocumentStatus.Success || migrated.Document is null)
        {
            throw new FormatException("The migrated checkpoint envelope is invalid: " + migrated.Error);
        }
        return migrated.Document;
    }

    private static string ReadBasis(BossSaveJsonValue value)
    {
        var basis = BossCheckpointJson.String(value, 1024);
        RequireBasis(basis);
        return basis;
    }

    private static void RequireBasis(string basis)
    {
        if (basis != LegacyBasis && basis != ExpandedBasis)
        {
            throw new FormatException("The API checkpoint coordinate basis is unsupported.");
        }
    }

    private static void TranslateLiving(BossSaveJsonObject record, Vector3 offset)
    {
        // Decoding before and after the edits checks that the record was valid to begin with and
        // still decodes once its positions are translated.
        if (!BossLivingCheckpointCodec.TryDecode(record, out _, out var error)) throw new FormatException(error);
        // The record's own position is required, while the ability origin and target may be null.
        TranslatePosition(record, "position", offset, 1e6f, false);
        var livingState = BossCheckpointJson.AsObject(
            BossCheckpointJson.Get(BossCheckpointJson.AsObject(BossCheckpointJson.Get(record, "encounter")), "state"));
        var ability = BossCheckpointJson.Get(livingState, "ability");
        if (ability is not BossSaveJsonNull)
        {
            var root = BossCheckpointJson.AsObject(ability);
            TranslatePosition(root, "origin", offset, 1e6f, true);
            TranslatePosition(root, "targetPosition", offset, 1e6f, true);
        }
        // Minions owned by this living record are nested inside it and move by the same offset.
        var owned = BossCheckpointJson.Get(record, "ownedMinions");
        if (owned is not BossSaveJsonNull) TranslateMinions(BossCheckpointJson.AsObject(owned), offset);
        if (!BossLivingCheckpointCodec.TryDecode(record, out _, out error)) throw new FormatException(error);
    }

    private static void TranslateMinions(BossSaveJsonObject root, Vector3 offset)
    {
        OwnedMinionCheckpointCodec.DecodeMany(root);
        var resources = BossCheckpointJson.Get(root, "resources") as BossSaveJsonArray;
        // Resources must be an array; any other type stops the migration.
        if (resources is null) throw new FormatException("Minion records must be an array.");
        foreach (var value in resources.Items)
        {
            // Minion positions are required and use a wider bound, ±1e7, than the ±1e6 used for
            // living records and abilities.
            TranslatePosition(
                BossCheckpointJson.AsObject(value),
                "position",
                offset,
                1e7f,
                false);
        }
        OwnedMinionCheckpointCodec.DecodeMany(root);
    }

    private static void TranslatePosition(
        BossSaveJsonObject root,
        string key,
        Vector3 offset,
        float maximum,
        bool nullable)
    {
        var value = BossCheckpointJson.ReadVector(BossCheckpointJson.Get(root, key));
        if (value is null)
        {
            if (!nullable) throw new FormatException("A checkpoint world position is missing.");
            return;
        }
        // Both the stored value and the shifted value are bounded. With maximum 1e6, an x of
        // 999,990 plus an offset of 20 gives 1,000,010, which throws even though the input passed.
        RequireFinitePosition(value.Value, maximum);
        var translated = value.Value + offset;
        RequireFinitePosition(translated, maximum);
        root.Properties[key] = BossCheckpointJson.Vector(translated);
    }

    private static void RequireFinitePosition(Vector3 value, float maximum)
    {
        // Checks x, y and z separately; NaN, either infinity or an absolute value above maximum
        // throws, and a value exactly at maximum passes.
        foreach (var component in new[] { value.x, value.y, value.z })
        {
            if (float.IsNaN(component) || float.IsInfinity(component) || Math.Abs(component) > maximum)
            {
                throw new FormatException("A migrated coordinate exceeds the supported finite world bounds.");
            }
        }
    }

    /// <summary>
    /// Immutable snapshot handed from BeginLoad to CompleteLoad through the context.
    /// </summary>
    internal sealed class LoadState
    {
        internal LoadState(string targetBasis, bool? nativePositionsWereUpdated)
        {
            TargetBasis = targetBasis;
            NativePositionsWereUpdated = nativePositionsWereUpdated;
        }
        internal string TargetBasis { get; }
        internal bool? NativePositionsWereUpdated { get; }
    }
}
