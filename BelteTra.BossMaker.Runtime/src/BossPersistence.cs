/*
 * Threads custom boss data through the game's own world save and load, using Harmony patches that
 * apply only on a supported game build. On load, the native JSON decode is redirected to
 * DeserializeWorld. It reads the embedded envelope, checks every item binding against the native
 * record it names, and keeps a WorldContext per save object. Item markers hang off each SavedItem
 * and are handed to the runtime when the matching Item loads. On save, BeginSave picks the
 * context, item conversion records markers, and ExtendSave rewrites the JSON just before
 * SaveSystem writes it. During server stop, the final save reuses the snapshot prepared before the
 * transport stopped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using FishNet.Managing.Server;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Converts the native JSON envelope once per native loader invocation and
/// once per native save pass. No direct world file read or file write is owned.
/// </summary>
internal static class BossNativeSaveBridge
{
    /// <summary>
    /// Weak keys: a context lives only as long as its native save object.
    /// </summary>
    private static readonly ConditionalWeakTable<SaveManager.ServerSaveObject, WorldContext> Worlds = new();
    /// <summary>
    /// Markers attached by CaptureItem or DeserializeWorld; read by ExtendSave when saving and by
    /// ItemLoaded when loading.
    /// </summary>
    private static readonly ConditionalWeakTable<SavedItem, MarkerReference> Items = new();
    /// <summary>
    /// Context of the save pass between BeginSave and EndSave. It is null otherwise, which makes
    /// ExtendSave a no-op for writes outside SaveManager.SaveServer.
    /// </summary>
    private static WorldContext? _saving;
    /// <summary>
    /// Set when the server stops and cleared by BeginSession. It suppresses runtime rebinding and
    /// lets ExtendSave reuse the teardown snapshot.
    /// </summary>
    private static bool _stopping;
    /// <summary>
    /// True only while PrepareForTransportStop's own save runs. It also blocks re-entry into that
    /// method.
    /// </summary>
    private static bool _teardownCapture;

    internal static bool IsAuditedPersistenceBuild
        => IsAuditedPersistenceMvid(typeof(SaveManager).Assembly.ManifestModule.ModuleVersionId);

    internal static bool IsAuditedPersistenceMvid(Guid mvid)
        => GameCompatibilityGuard.IsSupportedModernAdapterBuild(mvid);

    /// <summary>
    /// Converts the native JSON envelope once per loader invocation. Malformed
    /// metadata disables custom replay while preserving vanilla records.
    /// </summary>
    internal static SaveManager.ServerSaveObject? DeserializeWorld(string json)
    {
        // Same decode the native loader performed; a null result is returned unchanged so the
        // loader behaves as it would without this hook.
        var save = JsonUtility.FromJson<SaveManager.ServerSaveObject>(json);
        if (save is null)
        {
            return null;
        }

        var outcome = BossNativeSavePreparation.ReadAfterNativeValidation(json);
        var context = new WorldContext
        {
            Document = outcome.Document,
            HasApiMetadata = outcome.Status != BossSaveDocumentStatus.Missing
        };
        if (outcome.Status == BossSaveDocumentStatus.Success && outcome.Document is not null)
        {
            context.WorldId = outcome.Document.WorldId;
            foreach (var binding in outcome.Document.Bindings)
            {
                var savedItem = Resolve(save, binding.Path);
                if (savedItem is null || !savedItem.Exists || savedItem.ItemID != binding.Marker.TemplateItemId)
                {
                    context.UnsafeEnvelope = true;
                    context.Error = "Native record association failed; custom restoration is disabled.";
                    break;
                }
            }

            if (!context.UnsafeEnvelope)
            {
                foreach (var binding in outcome.Document.Bindings)
                {
                    Bind(Resolve(save, binding.Path)!, binding.Marker);
                }
            }
        }
        else if (outcome.Status != BossSaveDocumentStatus.Missing)
        {
            context.UnsafeEnvelope = true;
            context.Error = outcome.Error;
        }

        // Add throws on a duplicate key. Each FromJson call yields a new object, so every decode
        // registers exactly once.
        Worlds.Add(save, context);
        return save;
    }

    internal static void BeginSave()
    {
        var save = SaveManager.CurServerSave;
        // A save object without a context gets a new one with a fresh WorldId, and GetValue stores
        // it in the table.
        _saving = save is null ? null : Worlds.GetValue(save, _ => new WorldContext());
        if (_saving is not null && !_stopping)
        {
            // Skipped during stop so the final save does not rebind the runtime's persistence
            // context.
            BossRuntimeContext.Current?.BindPersistenceSaveContext(_saving);
        }
    }

    internal static void EndSave()
    {
        var save = SaveManager.CurServerSave;
        // If CurServerSave became a different object without a context during the pass, this
        // pass's context is attached to it so the world identity carries on.
        if (save is not null && _saving is not null && !Worlds.TryGetValue(save, out _))
        {
            Worlds.Add(save, _saving);
        }

        // Runs from a Harmony finalizer, so this clears even when the save threw.
        _saving = null;
    }

    internal static void BeginStop()
        => _stopping = true;

    /// <summary>
    /// Unlike BeginSession, this leaves the stop flag as it is.
    /// </summary>
    internal static void ResetSession()
        => _saving = null;

    internal static void BeginSession()
    {
        _stopping = false;
        _saving = null;
    }

    internal static void PrepareForTransportStop()
    {
        var runtime = BossRuntimeContext.Current;
        // Skipped when there is no runtime, when capture is not possible, or when this method is
        // already inside its own save.
        if (runtime is null || !runtime.CanCaptureBeforeTransportStop || _teardownCapture)
        {
            return;
        }

        try
        {
            _teardownCapture = true;
            // The save runs with _teardownCapture set, so ExtendSave marks the resulting JSON as
            // the teardown snapshot.
            SaveManager.SaveServer(false);
        }
        catch (Exception exception)
        {
            // A failure is only logged; the transport stop still proceeds.
            runtime.Warning("The final pre-transport save could not be prepared: " + exception.Message
                + " No older autosave is reported as a fresh final checkpoint.");
        }
        finally
        {
            _teardownCapture = false;
        }
    }

    internal static void CaptureItem(Item? item, SavedItem? saved)
    {
        if (item == null || saved is null || !saved.Exists)
        {
            return;
        }

        // The runtime decides whether the item carries persistent data; a null marker means an
        // ordinary item with nothing to attach.
        var marker = BossRuntimeContext.Current?.CapturePersistentItem(item, saved.ItemID);
        if (marker is not null)
        {
            Bind(saved, marker);
        }
    }

    private static void Bind(SavedItem saved, BossSavedItemMarker marker)
    {
        // ConditionalWeakTable.Add throws on an existing key, so any earlier marker is removed
        // first and then replaced.
        Items.Remove(saved);
        Items.Add(saved, new MarkerReference(marker));
    }

    internal static void ItemLoaded(Item? item, SavedItem? saved)
    {
        if (item != null && saved is not null && Items.TryGetValue(saved, out var reference))
        {
            BossRuntimeContext.Current?.RestorePersistentItem(item, reference.Marker);
        }
    }

    internal static void ExtendSave(ref string json)
    {
        var context = _saving;
        var save = SaveManager.CurServerSave;
        if (context is null || save is null)
        {
            return;
        }

        // Throwing inside the native save transaction keeps the existing file from being replaced
        // by one that drops the envelope this code could not parse.
        if (context.UnsafeEnvelope)
        {
            throw new InvalidOperationException("BossMakerAPI refused to overwrite an unsupported or malformed save extension: " + context.Error);
        }

        // At stop time, reuse the snapshot prepared by the pre-transport save.
        if (_stopping && context.PreparedForTeardown && context.LastPreparedJson is not null)
        {
            json = context.LastPreparedJson;
            return;
        }

        var bindings = new List<BossSavedItemBinding>();
        // Each path comes from the same positional walk that Resolve uses on load, so the bindings
        // written here resolve to the same records later.
        foreach (var entry in Enumerate(save))
        {
            if (Items.TryGetValue(entry.Saved, out var reference))
            {
                var marker = reference.Marker;
                // The stored marker is updated in place to the current world identity.
                marker.WorldId = context.WorldId;
                bindings.Add(new BossSavedItemBinding(entry.Path, marker));
            }
        }

        var records = BossRuntimeContext.Current?.CaptureLivingCheckpoints(context.WorldId) ?? new BossSaveJsonArray();
        var rootMetadata = context.Document?.RootMetadata;
        if (BossRuntimeContext.Current is not null)
        {
            rootMetadata = BossRuntimeContext.Current.CapturePersistenceRootMetadata(rootMetadata);
        }

        // The owned-resources entry is passed only when it is a JSON object; any other shape is
        // passed as null.
        BossRuntimeServices.ValidateMinionPersistenceEnvelope(
            records,
            rootMetadata?.Properties.TryGetValue(
                "ownedResources",
                out var capturedResources) is true
                ? capturedResources as BossSaveJsonObject
                : null);
        if (!BossNativeSavePreparation.TryPrepare(
            json,
            context.WorldId,
            Guid.NewGuid().ToString("N"),
            context.HasApiMetadata || context.Document?.RootMetadata is not null,
            bindings,
            records,
            rootMetadata,
            out var updated,
            out var prepared,
            out var error))
        {
            throw new InvalidOperationException("BossMakerAPI could not prepare a consistent save extension: " + error);
        }

        json = updated;
        context.LastPreparedJson = updated;
        // Records whether this JSON came from the pre-transport save, which the stop-time pass
        // checks.
        context.PreparedForTeardown = _teardownCapture;
        context.Document = prepared;
        // When preparation wrote nothing, the flag turns false, so later passes keep writing
        // unchanged native JSON until persistent data appears.
        context.HasApiMetadata = prepared?.RootMetadata is not null;
        BossRuntimeContext.Current?.LogDebug(context.HasApiMetadata
            ? "Prepared BossMakerAPI save metadata inside the native save transaction; file commit remains owned by the game."
            : "No persistent API data is present; native save JSON is unchanged and its final teardown snapshot is retained.");
    }

    /// <summary>
    /// Coroutine wrapper brackets the native world-item enumeration with the
    /// persistence load start and completion, without adding another save reader.
    /// </summary>
    internal static IEnumerator WrapLoad(IEnumerator original, SaveManager.ServerSaveObject save)
    {
        // GetValue also gives a context to a save object that never passed through
        // DeserializeWorld.
        var context = Worlds.GetValue(save, _ => new WorldContext());
        BossRuntimeContext.Current?.BeginPersistenceLoad(save, context);
        try
        {
            while (original.MoveNext())
            {
                yield return original.Current;
            }
        }
        finally
        {
            (original as IDisposable)?.Dispose();
        }

        // Reached only when the native routine ran to its end; stopping the wrapper early runs
        // only the finally. Completion fires only if this save is still the current one.
        if (ReferenceEquals(SaveManager.CurServerSave, save))
        {
            BossRuntimeContext.Current?.CompletePersistenceLoad(save, context);
        }
    }

    /// <summary>
    /// Walks world items by index, then for each player the held item followed by inventory items.
    /// Null entries are skipped but keep their native indices, so the paths stay stable.
    /// </summary>
    internal static IEnumerable<(NativeSavedItemPath Path, SavedItem Saved)> Enumerate(SaveManager.ServerSaveObject save)
    {
        if (save.WorldItems is not null)
        {
            for (var index = 0; index < save.WorldItems.Count; index++)
            {
                var saved = save.WorldItems[index]?.Item;
                if (saved is not null)
                {
                    yield return (NativeSavedItemPath.WorldItem(index), saved);
                }
            }
        }

        if (save.Players is null)
        {
            yield break;
        }

        for (var index = 0; index < save.Players.Count; index++)
        {
            var player = save.Players[index];
            if (player is null)
            {
                continue;
            }

            if (player.HeldItem is not null)
            {
                yield return (NativeSavedItemPath.HeldItem(index), player.HeldItem);
            }

            if (player.InventoryItems is not null)
            {
                for (var itemIndex = 0; itemIndex < player.InventoryItems.Count; itemIndex++)
                {
                    var saved = player.InventoryItems[itemIndex];
                    if (saved is not null)
                    {
                        yield return (NativeSavedItemPath.InventoryItem(index, itemIndex), saved);
                    }
                }
            }
        }
    }

    private static SavedItem? Resolve(SaveManager.ServerSaveObject save, NativeSavedItemPath path)
        => Enumerate(save).Where(entry => entry.Path.Equals(path)).Select(entry => entry.Saved).FirstOrDefault();

    internal sealed class WorldContext
    {
        /// <summary>
        /// A fresh id unless DeserializeWorld copies one from a successfully read document.
        /// </summary>
        internal string WorldId { get; set; } = Guid.NewGuid().ToString("N");
        internal BossSaveDocument? Document { get; set; }
        internal string? LastPreparedJson { get; set; }
        internal bool PreparedForTeardown { get; set; }
        internal bool HasApiMetadata { get; set; }
        internal bool UnsafeEnvelope { get; set; }
        internal string Error { get; set; } = string.Empty;
        internal BossPersistenceCoordinates.LoadState CoordinateLoad { get; set; }
    }

    private sealed class MarkerReference(BossSavedItemMarker marker)
    {
        internal BossSavedItemMarker Marker { get; } = marker;
    }
}

[HarmonyPatch(typeof(SaveManager), nameof(SaveManager.LoadAllServers))]
internal static class BossDeserializeWorldPatch
{
    /// <summary>
    /// When Prepare returns false Harmony skips the patch, so every patch here depends on the
    /// supported build.
    /// </summary>
    private static bool Prepare() => BossNativeSaveBridge.IsAuditedPersistenceBuild;

    /// <summary>
    /// Swaps the JsonUtility.FromJson&lt;ServerSaveObject&gt;(string) call for DeserializeWorld,
    /// which takes the same string and returns the same type.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var replacement = AccessTools.Method(typeof(BossNativeSaveBridge), nameof(BossNativeSaveBridge.DeserializeWorld));
        var count = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(JsonUtility) && method.Name == nameof(JsonUtility.FromJson) && method.IsGenericMethod
                && method.GetGenericArguments().SequenceEqual(new[] { typeof(SaveManager.ServerSaveObject) })
                && method.GetParameters().Select(value => value.ParameterType).SequenceEqual(new[] { typeof(string) }))
            {
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = replacement;
                count++;
            }
            yield return instruction;
        }

        // Any count other than one throws, which fails the patch instead of leaving the load
        // unhooked or hooked twice.
        if (count != 1)
        {
            throw new InvalidOperationException("The audited native world JSON decode call was not found exactly once.");
        }
    }
}

[HarmonyPatch(typeof(SaveManager), nameof(SaveManager.SaveServer))]
internal static class BossSaveCapturePatch
{
    private static bool Prepare() => BossNativeSaveBridge.IsAuditedPersistenceBuild;
    private static void Prefix() => BossNativeSaveBridge.BeginSave();
    /// <summary>
    /// The finalizer runs even when SaveServer throws, including ExtendSave's refusals, so _saving
    /// never carries into the next pass.
    /// </summary>
    private static void Finalizer() => BossNativeSaveBridge.EndSave();
}

[HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.SaveServer))]
internal static class BossSaveEmbedPatch
{
    private static bool Prepare() => BossNativeSaveBridge.IsAuditedPersistenceBuild;
    /// <summary>
    /// __1 is the JSON string argument, rewritten before SaveSystem writes it.
    /// </summary>
    private static void Prefix(ref string __1) => BossNativeSaveBridge.ExtendSave(ref __1);
}

[HarmonyPatch(typeof(SaveManager), nameof(SaveManager.ItemToSavedItem))]
internal static class BossSaveItemCapturePatch
{
    private static bool Prepare() => BossNativeSaveBridge.IsAuditedPersistenceBuild;
    /// <summary>
    /// Pairs the live Item argument with the record the native method produced.
    /// </summary>
    private static void Postfix(Item __1, SavedItem __result) => BossNativeSaveBridge.CaptureItem(__1, __result);
}

[HarmonyPatch(typeof(Item), nameof(Item.LoadFromSave))]
internal static class BossSavedItemLoadPatch
{
    private static bool Prepare() => BossNativeSaveBridge.IsAuditedPersistenceBuild;
    private static void Postfix(Item __instance, SavedItem __0) => BossNativeSaveBridge.ItemLoaded(__instance, __0);
}

[HarmonyPatch(typeof(Creature), nameof(Creature.ServerKillOnSpawn))]
internal static class BossLoadedTrophyDeathPatch
{
    private static bool Prepare() => BossNativeSaveBridge.IsAuditedPersistenceBuild;
    private static void Postfix(Creature __instance) => BossRuntimeContext.Current?.PreparePersistentTrophy(__instance);
}

[HarmonyPatch(typeof(SaveManager), "LoadWorldItemsRoutine")]
internal static class BossWorldLoadPatch
{
    private static bool Prepare() => BossNativeSaveBridge.IsAuditedPersistenceBuild;

    /// <summary>
    /// Substitutes the wrapper for the returned coroutine so the game runs the bracketed version.
    /// </summary>
    private static void Postfix(SaveManager.ServerSaveObject __0, ref IEnumerator __result)
        => __result = BossNativeSaveBridge.WrapLoad(__result, __0);
}

[HarmonyPatch(typeof(Server), nameof(Server.OnStopServer))]
internal static class BossFinalSavePatch
{
    private static bool Prepare() => BossNativeSaveBridge.IsAuditedPersistenceBuild;
    /// <summary>
    /// Runs before OnStopServer's body, so any save during stop already sees the stop flag.
    /// </summary>
    private static void Prefix() => BossNativeSaveBridge.BeginStop();
}

[HarmonyPatch(typeof(ServerManager), nameof(ServerManager.StopConnection), new[] { typeof(bool) })]
internal static class BossBeforeTransportStopPatch
{
    private static bool Prepare() => BossNativeSaveBridge.IsAuditedPersistenceBuild;
    // Runs before the connection stops, while the runtime can still capture live state.
    private static void Prefix() => BossNativeSaveBridge.PrepareForTransportStop();
}

/// <summary>
/// Reads and prepares the reserved metadata envelope inside the native save JSON.
/// </summary>
internal static class BossNativeSavePreparation
{
    internal static BossSaveDocumentReadResult ReadAfterNativeValidation(string json)
    {
        // When the scanner finds no reserved metadata, the full codec read is skipped and Missing
        // is reported with the raw JSON.
        if (BossReservedMetadataScanner.Scan(json) != BossReservedMetadataPresence.Absent)
        {
            return BossSaveDocumentCodec.Read(json);
        }

        return new BossSaveDocumentReadResult(BossSaveDocumentStatus.Missing, json, string.Empty, null);
    }

    internal static bool TryPrepare(
        string nativeJson,
        string worldId,
        string generation,
        bool hasPreviousApiData,
        IReadOnlyList<BossSavedItemBinding> bindings,
        BossSaveJsonArray liveRecords,
        BossSaveJsonObject? capturedRootMetadata,
        out string preparedJson,
        out BossSaveDocument? document,
        out string error)
    {
        preparedJson = nativeJson;
        document = null;
        error = string.Empty;
        if (bindings is null || liveRecords is null)
        {
            error = "Native save preparation requires explicit item and live-record collections.";
            return false;
        }

        var fresh = BossReservedMetadataScanner.Scan(nativeJson) == BossReservedMetadataPresence.Absent;
        // Nothing to persist: the native JSON is returned unchanged with a null document.
        if (!hasPreviousApiData && fresh && bindings.Count == 0 && liveRecords.Items.Count == 0
            && IsEmptyGeneratedRootMetadata(capturedRootMetadata))
        {
            return true;
        }

        var rootMetadata = capturedRootMetadata;
        // On a world's first write the identity keys are added. If the captured metadata already
        // holds a reserved key, preparation fails instead of overwriting it.
        if (!hasPreviousApiData && fresh && rootMetadata is not null)
        {
            foreach (var reserved in new[] { "schema", "worldId", "generation", "liveRecords" })
            {
                if (rootMetadata.Properties.ContainsKey(reserved))
                {
                    error = "Fresh native save metadata unexpectedly contains an existing envelope identity.";
                    return false;
                }
            }

            var extended = new BossSaveJsonObject();
            foreach (var property in rootMetadata.Properties)
            {
                extended.Properties.Add(property.Key, property.Value);
            }

            extended.Properties.Add("schema", new BossSaveJsonNumber("1"));
            extended.Properties.Add("worldId", new BossSaveJsonString(worldId));
            extended.Properties.Add("generation", new BossSaveJsonString(generation));
            rootMetadata = extended;
        }

        // The result is embedded and then read back; only a document that reads back successfully
        // is returned.
        if (!BossSaveDocumentCodec.TryEmbed(nativeJson, worldId, generation, bindings, liveRecords, out var embedded, out error, rootMetadata))
        {
            return false;
        }

        var verified = BossSaveDocumentCodec.Read(embedded);
        if (verified.Status != BossSaveDocumentStatus.Success || verified.Document is null)
        {
            error = "Prepared native save metadata did not pass final document verification: " + verified.Error;
            return false;
        }

        preparedJson = embedded;
        document = verified.Document;
        return true;
    }

    private static bool IsEmptyGeneratedRootMetadata(BossSaveJsonObject? metadata)
    {
        if (metadata is null || metadata.Properties.Count == 0)
        {
            return true;
        }

        // Accepts only ownedResources with schema 1 and an empty resources array, plus an optional
        // coordinateBasis with one of two known values. Example: both keys present gives a count
        // of 2, matching expectedCount 2, so the metadata counts as empty.
        var expectedCount = 1;
        if (metadata.Properties.TryGetValue("coordinateBasis", out var basis))
        {
            if (basis is not BossSaveJsonString basisText
                || (basisText.Value != "legacy-world-v1" && basisText.Value != "expanded-world-v1"))
            {
                return false;
            }

            expectedCount++;
        }

        return metadata.Properties.Count == expectedCount
            && metadata.Properties.TryGetValue("ownedResources", out var ownedValue)
            && ownedValue is BossSaveJsonObject owned
            && owned.Properties.Count == 2
            && owned.Properties.TryGetValue("schema", out var schemaValue)
            && schemaValue is BossSaveJsonNumber schema
            && schema.Token == "1"
            && owned.Properties.TryGetValue("resources", out var resourcesValue)
            && resourcesValue is BossSaveJsonArray resources
            && resources.Items.Count == 0;
    }
}
