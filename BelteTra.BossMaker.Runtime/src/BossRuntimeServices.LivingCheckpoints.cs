/*
 * Saves and restores live boss encounters with the world, on the authoritative server. To save,
 * CaptureLivingCheckpoints encodes each eligible live encounter next to records still held from a
 * failed restore, and CapturePersistenceRootMetadata writes owned minion resources into the root
 * metadata. To load, PrepareLivingPersistenceClock must run first: it checks every saved record,
 * marks the whole envelope unsafe on any problem, and shifts scheduler times onto one frozen
 * timeline. RestoreLivingPersistence then restores orphan minions and each ownership graph, using
 * TryStageLivingEncounter to spawn and wire single encounters. Any graph it cannot restore is kept
 * as encoded records so the next save writes it again. The session token is checked after each
 * step that can end the session, and the method stops if the token has changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;
using HarmonyLib;

namespace BelteTra.BossMaker.Runtime;

internal sealed partial class BossRuntimeServices :
    IBossRegistrationRuntime,
    IBossSpawnRuntime,
    IBossInstanceRuntime,
    IBossHookRuntime,
    IDisposable,
    IBossDebugSpawnRuntime
{
    /// <summary>
    /// Builds ids as the boss id, a colon and the next sequence number, so "wolf" with the counter
    /// at 4 gives "wolf:5". It keeps trying numbers while the id is reserved, live, or used by an
    /// unresolved living record, so a new encounter never takes the id of a checkpoint still held
    /// from a save. Records that fail to decode are ignored by this check. Every try decodes each
    /// unresolved record again.
    /// </summary>
    private string AllocateGeneratedEncounterId(string bossId)
    {
        string id;
        do
        {
            // The counter is advanced before formatting, so each try uses a new number, and the
            // invariant culture keeps the digits the same in every locale.
            id = bossId + ":" + (++_encounterSequence).ToString(CultureInfo.InvariantCulture);
        }
        while (_encounterReservations.TryGet(id, out _) ||
            _liveEncounters.ContainsKey(id) ||
            _unresolvedLivingRecords.Any(
                record => BossLivingCheckpointCodec.TryDecode(record, out BossLivingCheckpoint checkpoint, out _) &&
                    checkpoint.Encounter.Snapshot.EncounterId == id));
        return id;
    }

    /// <summary>
    /// Builds the living-record array for one save generation. Records that failed an earlier
    /// restore are copied first, unchanged, so they survive this save. Live encounters follow,
    /// sorted by ordinal encounter id, so the same set of encounters always encodes in the same
    /// order.
    /// </summary>
    internal BossSaveJsonArray CaptureLivingCheckpoints(string worldId)
    {
        if (!InstanceFinder.IsServerStarted)
            throw new InvalidOperationException("Only the authoritative server may capture encounter checkpoints.");
        // Records still pending restoration are in neither list copied below, so a capture made in
        // the middle of a load would leave them out.
        if (_loadingPersistenceWorld is not null && !_livingPersistenceLoadCompleted)
            throw new InvalidOperationException("World restoration must finish before a new save generation can be prepared.");
        BossSaveJsonArray saved = new();
        foreach (BossSaveJsonValue record in _unresolvedLivingRecords)
            saved.Items.Add(record);
        double now = CurrentServerTime;
        // Child encounters that the ownership tracker excludes at this time get no record of their
        // own in the loop below.
        IReadOnlyList<string> excludedChildren =
            _ownership.GetPersistenceExcludedRegisteredChildEncounterIds(now);
        foreach (LiveEncounter live in _liveEncounters.Values.OrderBy(
            value => value.State.Snapshot.EncounterId, StringComparer.Ordinal))
        {
            BossRuntimeController controller = live.Controller;
            // A record is written only for an encounter that is alive and spawned, has committed
            // its first publication, opts into LivingEncounterRestoreV1 and is not an excluded
            // child.
            if (controller == null || !controller.IsAlive || !controller.IsSpawned ||
                !live.InitialPublication.IsCommitted ||
                controller.Definition.Persistence.Mode != BossPersistenceMode.LivingEncounterRestoreV1 ||
                excludedChildren.Contains(live.State.Snapshot.EncounterId))
                continue;
            // A native timer at zero or below means the fight has run out, so nothing is saved for
            // it. A null value means there is no native timer, and the encounter is still saved.
            double? barRemaining = controller.CaptureNativeTimeRemaining(now);
            if (barRemaining.HasValue && barRemaining.Value <= 0d)
                continue;
            SavedItem saveItem = CaptureNativePersistentItem(controller.Creature);
            BossSavedItemMarker marker = CapturePersistentItem(
                controller.Creature,
                saveItem.ItemID);
            // A missing marker fails the whole capture rather than writing a record that has no
            // specimen id.
            if (marker is null)
                throw new InvalidOperationException("An opted-in living boss has no persistent specimen identity.");
            // PrepareLivingPersistenceClock rejects any record whose world id differs from the
            // world being loaded, so the id is set here.
            marker.WorldId = worldId;
            // The controller-keyed tables are dictionaries, so a controller missing from any of
            // them throws KeyNotFoundException and no array is returned.
            BossLivingCheckpoint checkpoint = new(
                marker,
                JsonUtility.ToJson(saveItem),
                controller.CurrentHealth,
                controller.MaximumHealth,
                controller.transform.position,
                controller.transform.rotation,
                live.State.ExportCheckpoint(),
                _abilityRuntimes[controller].CaptureCheckpoint(now),
                _conditionRuntimes[controller].CaptureCheckpoint(now),
                _completedActionResults[controller],
                controller.CaptureCompletedPhaseAbilities(),
                barRemaining,
                _modifierRuntimes[controller].CaptureCheckpoint(),
                CaptureOwnedMinionsForPersistence(controller, now));
            saved.Items.Add(BossLivingCheckpointCodec.Encode(checkpoint));
        }
        // The limit is checked after the unresolved records and the new ones are both counted.
        // Going over it throws rather than cutting records off.
        if (saved.Items.Count > BossSaveDocumentCodec.MaxLiveRecords)
            throw new InvalidOperationException(
                "The living encounter save budget is exhausted; the previous native save is preserved.");
        return saved;
    }

    /// <summary>
    /// Calls the reflected native capture method as a static method (null target) with a zero byte
    /// and the item. Any result that is not a SavedItem, including null, throws.
    /// </summary>
    internal static SavedItem CaptureNativePersistentItem(Item item)
    {
        if (NativeItemCapture is null)
            throw new InvalidOperationException("The audited native item capture method is unavailable.");
        return NativeItemCapture.Invoke(
            null,
            [(byte)0, item]) as SavedItem ??
            throw new InvalidOperationException("Native item capture did not return a SavedItem.");
    }

    /// <summary>
    /// Clears the per-world lists, then checks the saved document. Any bad record sets
    /// UnsafeEnvelope and Error on the context and stops at once. Records are only added to the
    /// pending list while they pass.
    /// </summary>
    private void PrepareLivingPersistenceClock(BossNativeSaveBridge.WorldContext context)
    {
        _pendingLivingRecords.Clear();
        _unresolvedLivingRecords.Clear();
        _restoredSpecimens.Clear();
        if (context.UnsafeEnvelope || context.Document is null)
            return;
        // Specimen ids already bound in the document's Bindings are added first, so a living
        // record can neither reuse one of them nor share one with another living record.
        HashSet<string> seenEncounters = new(StringComparer.Ordinal);
        HashSet<string> seenSpecimens = new(
            context.Document.Bindings.Select(value => value.Marker.SpecimenId),
            StringComparer.Ordinal);
        double maximumCapturedTime = 0d;
        foreach (BossSaveJsonValue value in context.Document.LiveRecords.Items)
        {
            if (!BossLivingCheckpointCodec.TryDecode(value, out BossLivingCheckpoint checkpoint, out string error) ||
                checkpoint is null)
            {
                context.UnsafeEnvelope = true;
                context.Error = "Living checkpoint is malformed or uses an unsupported schema: " + error;
                return;
            }
            // A wrong world or a repeated encounter or specimen id fails the whole envelope, not
            // just that record.
            if (checkpoint.Marker.WorldId != context.WorldId ||
                !seenEncounters.Add(checkpoint.Encounter.Snapshot.EncounterId) ||
                !seenSpecimens.Add(checkpoint.Marker.SpecimenId))
            {
                context.UnsafeEnvelope = true;
                context.Error = "A living checkpoint has a duplicate identity or belongs to another world.";
                return;
            }
            maximumCapturedTime = Math.Max(maximumCapturedTime, checkpoint.Scheduler.CapturedServerTime);
            _pendingLivingRecords.Add(checkpoint);
        }
        // The whole set of records, together with the optional ownedResources object, is checked
        // as one ownership graph. If ownedResources is missing, null is passed. If it is present
        // but not an object, that throws here and the envelope is marked unsafe.
        try
        {
            BossSaveJsonObject root = context.Document.RootMetadata;
            BossSaveJsonObject orphanMetadata = null;
            if (root != null && root.Properties.TryGetValue("ownedResources", out BossSaveJsonValue foundResources))
                orphanMetadata = foundResources as BossSaveJsonObject ??
                    throw new InvalidOperationException("Persistent orphan resources must be an object.");
            ValidateMinionPersistenceEnvelope(
                context.Document.LiveRecords,
                orphanMetadata);
        }
        catch (Exception error)
        {
            context.UnsafeEnvelope = true;
            context.Error = "The complete saved ownership graph is invalid: " + error.Message;
            return;
        }
        // The frozen time is the later of the newest capture time and the current uptime, never
        // below zero. For example, with records captured at 120 and 300 and an uptime of 5, it is
        // 300: the first record is moved forward by 180 and the second by 0, so both share one
        // timeline.
        double frozenTime = Math.Max(
            maximumCapturedTime,
            Math.Max(0d, InstanceFinder.TimeManager.ServerUptime));
        _persistenceFrozenTime = frozenTime;
        for (int index = 0; index < _pendingLivingRecords.Count; index++)
        {
            BossLivingCheckpoint checkpoint = _pendingLivingRecords[index];
            _pendingLivingRecords[index] = BossLivingCheckpointCodec.Rebase(
                checkpoint,
                frozenTime - checkpoint.Scheduler.CapturedServerTime);
        }
    }

    private void RestoreLivingPersistence()
    {
        object token = _encounterSessionToken;
        if (_persistenceFrozenTime.HasValue)
        {
            // Turns the frozen time into an offset against the uptime now. With frozen 300 and
            // uptime 12 the offset is 288. Clearing the frozen time makes sure this happens only
            // once.
            _persistenceTimeOffset = _persistenceFrozenTime.Value -
                Math.Max(0d, InstanceFinder.TimeManager.ServerUptime);
            _persistenceFrozenTime = null;
        }
        // When there is no world or its envelope is unsafe, the load is still marked complete, but
        // nothing is restored and no pending record is moved to the unresolved list.
        if (_persistenceWorld is null || _persistenceWorld.UnsafeEnvelope)
        {
            _livingPersistenceLoadCompleted = true;
            return;
        }
        IReadOnlyList<IReadOnlyList<string>> groups = PlanPendingLivingGraphs();
        // Encounter ids were already checked for duplicates while preparing; a duplicate here
        // would make ToDictionary throw.
        Dictionary<string, BossLivingCheckpoint> pending =
            _pendingLivingRecords.ToDictionary(
                value => value.Encounter.Snapshot.EncounterId,
                StringComparer.Ordinal);
        // Collects the child encounter ids named by saved orphan-minion records. Graphs that
        // contain one of these ids are not restored on their own below.
        HashSet<string> registeredChildren = new(StringComparer.Ordinal);
        if (_persistenceWorld.Document?.RootMetadata is BossSaveJsonObject metadata &&
            metadata.Properties.TryGetValue("ownedResources", out BossSaveJsonValue resources) &&
            resources is BossSaveJsonObject saved)
        {
            foreach (OwnedMinionCheckpoint record in OwnedMinionCheckpointCodec.DecodeMany(saved))
                if (record.ChildEncounterId != null)
                    registeredChildren.Add(record.ChildEncounterId);
        }
        // Orphans are restored before any graph, and the token is checked afterwards, because that
        // restore may end the session.
        RestorePersistenceOrphans();
        if (token != _encounterSessionToken)
            return;
        foreach (IReadOnlyList<string> graph in groups)
        {
            if (token != _encounterSessionToken)
                return;
            BossLivingCheckpoint root = pending[graph[0]];
            // Such a graph is kept as records instead of being restored. Members whose specimen is
            // already in _restoredSpecimens are left out, so no specimen is both live and kept as
            // a record.
            if (graph.Any(registeredChildren.Contains))
            {
                foreach (string encounterId in graph)
                    if (!_restoredSpecimens.Contains(pending[encounterId].Marker.SpecimenId))
                        _unresolvedLivingRecords.Add(
                            BossLivingCheckpointCodec.Encode(pending[encounterId]));
                continue;
            }
            // Only the root checkpoint is passed in, while the success log counts every encounter
            // in the graph.
            if (TryRestoreLivingEncounter(root, out string error))
            {
                if (token != _encounterSessionToken)
                    return;
                _log.Info("Restored living ownership graph rooted at '" +
                    root.Encounter.Snapshot.EncounterId + "' (" + graph.Count.ToString(CultureInfo.InvariantCulture) +
                    " encounters) without replaying spawn, phase or reward actions.");
            }
            else
            {
                if (token != _encounterSessionToken)
                    return;
                // On failure every checkpoint in the graph is kept, whether or not its specimen
                // was restored.
                foreach (string encounterId in graph)
                    _unresolvedLivingRecords.Add(
                        BossLivingCheckpointCodec.Encode(pending[encounterId]));
                _log.Warning("Living ownership graph rooted at '" +
                    root.Encounter.Snapshot.EncounterId + "' could not be restored: " +
                    error +
                    " All of its checkpoints are retained; no partial graph restoration is claimed.");
            }
        }
        // These lines run only after a full pass. An early return on a token change leaves the
        // pending records in place and the load flag unset.
        _pendingLivingRecords.Clear();
        _livingPersistenceLoadCompleted = true;
    }

    internal BossSaveJsonObject CapturePersistenceRootMetadata(BossSaveJsonObject previous)
    {
        if (_loadingPersistenceWorld is not null && !_livingPersistenceLoadCompleted)
            throw new InvalidOperationException(
                "World restoration and coordinate migration must finish before checkpoint metadata can be captured.");
        // previous is deep-copied so the caller's object is not changed when ownedResources is
        // replaced below.
        BossSaveJsonObject metadata = previous == null ?
            new BossSaveJsonObject() :
            (BossSaveJsonObject)CloneSaveJson(previous);
        BossSaveJsonObject resources = CaptureOrphanMinionsForPersistence();
        // Orphan resources that failed to restore are added to the current ones, so they are
        // written again. Both must hold a "resources" array, or the capture throws.
        if (_unresolvedOrphanMinions != null)
        {
            BossSaveJsonArray currentResources =
                BossCheckpointJson.Get(resources, "resources") as BossSaveJsonArray ??
                throw new InvalidOperationException(
                    "Persistent minion resources must be arrays.");
            BossSaveJsonArray unresolved =
                BossCheckpointJson.Get(_unresolvedOrphanMinions, "resources") as BossSaveJsonArray ??
                throw new InvalidOperationException(
                    "Persistent minion resources must be arrays.");
            foreach (BossSaveJsonValue value in unresolved.Items)
                currentResources.Items.Add(value);
        }
        metadata.Properties["ownedResources"] = resources;
        // The coordinate stamp is applied after ownedResources is set, on the finished metadata
        // object.
        BossPersistenceCoordinates.StampCapture(metadata);
        return metadata;
    }

    /// <summary>
    /// Makes a deep copy by serializing and parsing again. A parse failure throws with the parser's
    /// error text.
    /// </summary>
    private static BossSaveJsonValue CloneSaveJson(BossSaveJsonValue value)
    {
        if (!BossSaveJson.TryParse(BossSaveJson.Serialize(value), out BossSaveJsonValue clone, out string error))
            throw new InvalidOperationException(error);
        return clone;
    }

    private void RestorePersistenceOrphans()
    {
        object token = _encounterSessionToken;
        BossSaveJsonObject metadata = _persistenceWorld?.Document?.RootMetadata;
        // If there is no ownedResources entry, there are no orphans to restore, and that is not an
        // error.
        if (metadata == null || !metadata.Properties.TryGetValue("ownedResources", out BossSaveJsonValue value))
            return;
        BossSaveJsonObject saved = value as BossSaveJsonObject;
        if (saved == null)
        {
            // A non-object entry marks the world unsafe, which blocks overwriting this save.
            _persistenceWorld.UnsafeEnvelope = true;
            _persistenceWorld.Error = "The saved orphan-minion metadata is malformed; overwriting this save is blocked.";
            _log.Warning(_persistenceWorld.Error);
            return;
        }
        if (!RestoreOrphanMinionsForPersistence(saved, out string error))
        {
            if (token != _encounterSessionToken)
                return;
            // After a failed restore, the saved object is kept for CapturePersistenceRootMetadata
            // to write again, unless the session changed in the meantime.
            _unresolvedOrphanMinions = saved;
            _log.Warning("Persistent minions could not be restored: " + error + " Their checkpoint data is retained.");
        }
    }

    /// <summary>
    /// Cheap checks come first and return false before anything is spawned. Spawning and wiring run
    /// inside the try block, and any exception becomes the type name and message in error. Once
    /// live is created, the spawned object is already listed in graph.Staged and _liveEncounters,
    /// so the catch block no longer rolls the spawn back.
    /// </summary>
    private bool TryStageLivingEncounter(
        BossLivingCheckpoint checkpoint,
        LivingRestoreGraph graph,
        out string error)
    {
        error = string.Empty;
        if (!IsCurrentRestoreGraph(graph))
        {
            error = "The original restore session ended.";
            return false;
        }
        // A rollback error left over from an earlier spawn, or an unsafe world, blocks staging and
        // is reported as the cause.
        if (_spawnRollbackError.Length != 0 || (_persistenceWorld?.UnsafeEnvelope ?? false))
        {
            error = _spawnRollbackError.Length != 0 ? _spawnRollbackError : _persistenceWorld.Error;
            return false;
        }
        BossSavedItemMarker marker = checkpoint.Marker;
        if (!TryValidatePersistentContent(marker, out PreparedBossPrefab prepared, out error))
            return false;
        if (!TryResolveSavedDefinition(marker, out BossDefinition savedDefinition, out error))
            return false;
        if (prepared.Definition.Persistence.Mode != BossPersistenceMode.LivingEncounterRestoreV1)
        {
            error = "This definition does not opt into living encounter restoration.";
            return false;
        }
        // Counts alive, spawned instances. For example, with a maximum of 3 and 3 active, the
        // restore is refused.
        if (_instances.Values.Count(
                value => value != null && value.IsAlive && value.IsSpawned) >=
            Options.MaximumActiveCustomBosses)
        {
            error = "The active custom boss budget is exhausted.";
            return false;
        }
        if (prepared.UsesVanillaBossManager && BossManager.Boss != null)
        {
            error = "The native single-boss slot is already occupied.";
            return false;
        }
        if (checkpoint.VanillaBossRemainingSeconds.HasValue &&
            checkpoint.VanillaBossRemainingSeconds.Value <= 0d)
        {
            error = "The saved native boss timer has already expired.";
            return false;
        }
        if (!ValidateOwnedMinionsForPersistence(checkpoint, out error))
            return false;
        GameObject spawnedObject = null;
        LiveEncounter live = null;
        try
        {
            // The stored native item JSON must load, must say the item exists, and must carry the
            // marker's template item id.
            SavedItem saved = JsonUtility.FromJson<SavedItem>(checkpoint.NativeSavedItemJson);
            if (saved == null || !saved.Exists || saved.ItemID != marker.TemplateItemId)
                throw new InvalidOperationException("Native living-item validation failed.");
            if (!_spawn.TrySpawn(
                prepared.GameObject,
                checkpoint.Position,
                checkpoint.Rotation,
                spawned =>
                {
                    // The spawn callback checks that the restore graph is still current between
                    // steps. It applies saved session stats only when the marker has session
                    // settings, and it loads the native save before setting the checkpoint health.
                    RequireCurrentRestoreGraph(graph);
                    ConfigureBossBeforeNetworkSpawn(
                        spawned,
                        checkpoint.Encounter.Snapshot.EncounterId,
                        checkpoint.Encounter.Snapshot.DeterministicSeed,
                        1f);
                    RequireCurrentRestoreGraph(graph);
                    Creature creature = spawned.GetComponent<Creature>();
                    if (creature != null && marker.SessionSettings.Count != 0)
                        ApplyInstanceSessionStats(creature, savedDefinition);
                    // Session stats are applied before this comparison, so it sees the maximum HP
                    // those stats produce. A mismatch means the saved current health would not
                    // mean the same fraction of the bar.
                    if (creature == null || creature.MaxHp != checkpoint.MaximumHealth)
                        throw new InvalidOperationException(
                            "The saved health denominator differs from the current native difficulty/content.");
                    creature.LoadFromSave(saved);
                    RequireCurrentRestoreGraph(graph);
                    // Setting health after LoadFromSave makes the checkpoint value the one that is
                    // kept.
                    creature._hp.Value = checkpoint.CurrentHealth;
                    if (checkpoint.VanillaBossRemainingSeconds.HasValue)
                        NativeBossDuration.SetValue(
                            creature,
                            (float)checkpoint.VanillaBossRemainingSeconds.Value);
                    BossRuntimeController controller = spawned.GetComponent<BossRuntimeController>();
                    controller.SetInitialDefinition(savedDefinition, marker.SessionSettings);
                    controller.MarkRestoredEncounter(checkpoint.VanillaBossRemainingSeconds);
                    spawned.AddComponent<BossPersistentItem>().Marker = marker;
                    ApplyPersistentScales(spawned.transform, marker);
                    RequireCurrentRestoreGraph(graph);
                    // Non-kinematic bodies start at rest at the saved position instead of carrying
                    // any velocity from the prefab.
                    foreach (Rigidbody rigidbody in spawned.GetComponentsInChildren<Rigidbody>(true))
                        if (!rigidbody.isKinematic)
                        {
                            rigidbody.linearVelocity = Vector3.zero;
                            rigidbody.angularVelocity = Vector3.zero;
                        }
                },
                out spawnedObject,
                out error) || spawnedObject == null)
            {
                // When the spawn fails, a rollback is attempted and its error, if any, is added to
                // the spawn error.
                RequireCurrentRestoreGraph(graph);
                if (!FishNetSpawnAdapter.TryRollbackSpawn(spawnedObject, out string rollbackError))
                    error += " " + rollbackError;
                return false;
            }
            RequireCurrentRestoreGraph(graph);
            NetworkObject networkObject = spawnedObject.GetComponent<NetworkObject>();
            BossRuntimeController runtimeController = spawnedObject.GetComponent<BossRuntimeController>();
            // The achievement clock is restored from the prefab's BossTimeInSeconds and the saved
            // remaining time.
            if (!BossNativeAchievementClock.TryRestore(
                    spawnedObject.GetComponent<Creature>(),
                    prepared.GameObject.GetComponent<Creature>().BossTimeInSeconds,
                    checkpoint.VanillaBossRemainingSeconds,
                    out error))
                throw new InvalidOperationException(error);
            // The saved snapshot gets the new network object id and the current tick and time. Its
            // claims are then reserved under "restore:" plus the specimen id.
            EncounterStateSnapshot restoredSnapshot = NormalizeLivingSnapshot(
                checkpoint.Encounter.Snapshot,
                networkObject.ObjectId,
                CurrentServerTick,
                CurrentServerTime);
            EncounterCheckpointSnapshot restoredCheckpoint = new(
                restoredSnapshot,
                checkpoint.Encounter.ExecutionClaims);
            string sessionId = "restore:" + marker.SpecimenId;
            if (!_encounterReservations.TryRestoreReservation(restoredCheckpoint, sessionId, out EncounterStateMachine state, out error) ||
                state is null)
                throw new InvalidOperationException(error);
            live = new LiveEncounter(
                state,
                sessionId,
                checkpoint.Position,
                checkpoint.Rotation,
                1f,
                graph.SessionToken)
            {
                Controller = runtimeController
            };
            // The encounter is registered in the graph and the live table before initialization,
            // so later failures in this method leave it listed there.
            graph.Staged.Add((checkpoint, live));
            graph.ByEncounter.Add(restoredSnapshot.EncounterId, live);
            _liveEncounters.Add(restoredSnapshot.EncounterId, live);
            runtimeController.SetAuthoritativeSnapshot(restoredSnapshot, false);
            if (!runtimeController.InitializeNow())
                throw new InvalidOperationException("The restored controller could not initialize.");
            RequireCurrentRestoreGraph(graph);
            // Scheduler and condition state are restored against the current server time, and
            // ability-scoped modifiers are cancelled. Because || stops at the first failure, error
            // holds the message from the runtime that failed.
            if (!_abilityRuntimes[runtimeController].TryRestoreCheckpoint(
                    checkpoint.Scheduler,
                    CurrentServerTime,
                    out error) ||
                !_conditionRuntimes[runtimeController].TryRestoreCheckpoint(
                    checkpoint.Conditions,
                    CurrentServerTime,
                    out error) ||
                !_modifierRuntimes[runtimeController].TryRestoreCheckpoint(
                    checkpoint.Stats,
                    out error,
                    cancelAbilityScopedModifiers: true))
                throw new InvalidOperationException(error);
            // Completed action results are copied in, so the restored controller has the same set
            // of finished actions as the saved one.
            foreach (string action in checkpoint.CompletedActionResults)
            {
                _completedActionResults[runtimeController].Add(action);
            }
            runtimeController.RestoreControllerState(checkpoint);
            runtimeController.ApplyRestoredPhasePresentation();
            RequireCurrentRestoreGraph(graph);
            ApplyPersistentScales(runtimeController.transform, marker);
            RequireCurrentRestoreGraph(graph);
            if (!RestoreOwnedMinionsForPersistence(
                    runtimeController,
                    checkpoint,
                    graph,
                    out error))
                throw new InvalidOperationException(error);
            // A last check that the staged encounter can still be used before reporting success.
            if (!IsInitialSpawnUsable(live))
                throw new InvalidOperationException("The staged living encounter is no longer usable.");
            return true;
        }
        catch (Exception throwable)
        {
            error = throwable.GetType().Name + ": " + throwable.Message;
            // The spawn is rolled back only while this graph is still current and before the
            // encounter was registered.
            if (IsCurrentRestoreGraph(graph) && live == null &&
                !FishNetSpawnAdapter.TryRollbackSpawn(spawnedObject, out string rollbackError))
                error += " " + rollbackError;
            return false;
        }
    }

    /// <summary>
    /// Rebuilds a saved snapshot for a new live instance. The lifecycle is forced to Active, and
    /// the network id, tick and time are replaced. A saved ability that is not terminal becomes
    /// Recovering, keeping its timestamps, and its last five fields are set to null. Modifiers with
    /// EncounterLifetime are dropped, and hook state is normalized against the new time. For
    /// example, an ability saved mid-resolve comes back as Recovering.
    /// </summary>
    internal static EncounterStateSnapshot NormalizeLivingSnapshot(
        EncounterStateSnapshot saved,
        int networkObjectId,
        long tick,
        double time)
    {
        EncounterAbilitySnapshot ability = saved.ActiveAbility == null ? null :
            new(
                saved.ActiveAbility.AbilityId,
                saved.ActiveAbility.Sequence,
                saved.ActiveAbility.TelegraphServerTime,
                saved.ActiveAbility.ResolveServerTime,
                saved.ActiveAbility.ResolveEndServerTime,
                saved.ActiveAbility.RecoveryEndServerTime,
                saved.ActiveAbility.IsTerminal
                    ? saved.ActiveAbility.State
                    : EncounterAbilityState.Recovering,
                null,
                null,
                null,
                null,
                null);
        return new(
            saved.EncounterId,
            saved.BossId,
            saved.DeterministicSeed,
            networkObjectId,
            EncounterLifecycleState.Active,
            saved.Revision,
            saved.Sequence,
            tick,
            time,
            saved.ActivePhaseId,
            saved.ActivePhaseIndex,
            saved.EnteredPhaseIds,
            saved.ExitedPhaseIds,
            saved.ActivePhaseEnteredServerTime,
            saved.PersistentFlags,
            ability,
            saved.ActiveModifiers.Where(value =>
                value.Lifetime != BossModifierLifetime.EncounterLifetime),
            saved.HookState == null ? null : BossHookStaggerRuntime.NormalizeCheckpoint(saved.HookState, time));
    }

    /// <summary>
    /// Needs a "VisualAnchor" child and a committed definition, or it throws before changing
    /// anything. Root scale, visual scale, the active flag and the node plan are applied through
    /// one transaction, and each step registers an undo that restores the value captured
    /// beforehand.
    /// </summary>
    private static void ApplyPersistentScales(Transform root, BossSavedItemMarker marker)
    {
        Transform visual = root.Find("VisualAnchor");
        if (visual == null || !BossRegistry.TryGetCommitted(marker.BossId, out BossDefinition definition))
            throw new InvalidOperationException(
                "Restored encounter presentation is not ready for the saved definition.");
        List<(Transform Transform, bool IsParticle)> nodes =
            BuildPersistentVisualNodePlan(marker, definition, visual);
        // The old values are read before any change, so the undo actions return the transform to
        // its state from before this call. The undo actions skip objects that Unity has already
        // destroyed.
        Vector3 oldRootScale = root.localScale;
        Vector3 oldVisualScale = visual.localScale;
        bool oldVisualActive = visual.gameObject.activeSelf;
        using (PersistentPresentationTransaction transaction = new(null))
        {
            transaction.Apply(
                () => root.localScale = new Vector3(
                    (float)marker.RootScaleX,
                    (float)marker.RootScaleY,
                    (float)marker.RootScaleZ),
                () =>
                {
                    if (root != null)
                        root.localScale = oldRootScale;
                });
            transaction.Apply(
                () => visual.localScale = new Vector3(
                    (float)marker.VisualScaleX,
                    (float)marker.VisualScaleY,
                    (float)marker.VisualScaleZ),
                () =>
                {
                    if (visual != null)
                        visual.localScale = oldVisualScale;
                });
            transaction.Apply(
                () => visual.gameObject.SetActive(marker.VisualActive),
                () =>
                {
                    if (visual != null)
                        visual.gameObject.SetActive(oldVisualActive);
                });
            ApplyPersistentVisualNodePlan(nodes, transaction);
            transaction.Commit();
        }
    }

    /// <summary>
    /// Clears the per-session collections of restoring minion children and restored minion
    /// transactions.
    /// </summary>
    private void ResetMinionPersistenceSession()
    {
        _restoringMinionChildren.Clear();
        _restoredMinionTransactions.Clear();
    }

    private BossSaveJsonObject CaptureOwnedMinionsForPersistence(
        BossRuntimeController controller,
        double now)
    {
        // Minions are captured from the ownership tracker by the controller's encounter id at the
        // given time.
        return _ownership.CaptureMinions(controller.EncounterId, now);
    }

    /// <summary>
    /// Every minion record must name this checkpoint's encounter, boss id, content version and
    /// definition digest. Its content is then checked, and then the registered-minion graph across
    /// all pending records. Any exception becomes an error with a prefix, and the method returns
    /// false.
    /// </summary>
    private bool ValidateOwnedMinionsForPersistence(BossLivingCheckpoint checkpoint, out string error)
    {
        error = string.Empty;
        try
        {
            foreach (OwnedMinionCheckpoint record in ReadMinions(checkpoint))
            {
                if (record.OwnerEncounterId != checkpoint.Encounter.Snapshot.EncounterId ||
                    record.OwnerBossId != checkpoint.Marker.BossId ||
                    record.OwnerContentVersion != checkpoint.Marker.ContentVersion ||
                    record.OwnerDefinitionDigest != checkpoint.Marker.DefinitionDigest)
                    throw new InvalidOperationException(
                        "A minion ownership record does not belong to the exact saved owner content.");
                ValidateMinionContent(record);
            }
            ValidateRegisteredMinionGraph(_pendingLivingRecords);
            return true;
        }
        catch (Exception throwable)
        {
            error = "Minion checkpoint validation failed: " + throwable.Message;
            return false;
        }
    }

    private void ValidateMinionContent(OwnedMinionCheckpoint record)
    {
        // Resolves the exact owner definition from the record's boss id, version, digest and
        // settings. That definition must opt into living restoration.
        BossDefinition definition = BossSavedSessionSettings.Resolve(
            record.OwnerBossId,
            record.OwnerContentVersion,
            record.OwnerDefinitionDigest,
            record.OwnerSettings);
        if (definition.Persistence.Mode != BossPersistenceMode.LivingEncounterRestoreV1)
            throw new InvalidOperationException(
                "The exact opted-in owner definition for a saved minion is unavailable.");
        SpawnMinionsAction action = record.Recipe;
        string recipeJson = BossSaveJson.Serialize(
            OwnedMinionCheckpointCodec.EncodeRecipe(action));
        // Recipes are compared by their serialized encoding, so a saved recipe matches only if
        // some recipe in the definition has the same values.
        if (!EnumeratePersistenceMinionRecipes(definition).Any(candidate =>
                BossSaveJson.Serialize(OwnedMinionCheckpointCodec.EncodeRecipe(candidate)) ==
                recipeJson))
            throw new InvalidOperationException(
                "The saved minion recipe is not declared by its exact owning boss definition.");
        if (record.ChildEncounterId != null)
        {
            // SingleOrDefault would throw on two pending records with the same id; preparation
            // already rejects such duplicates.
            BossLivingCheckpoint pendingChild = _pendingLivingRecords.SingleOrDefault(value =>
                value.Encounter.Snapshot.EncounterId == record.ChildEncounterId);
            if (pendingChild != null)
            {
                if (pendingChild.Marker.BossId != action.RegisteredBossId ||
                    pendingChild.Marker.TemplateItemId != record.NativeItemId)
                    throw new InvalidOperationException(
                        "A registered minion reference does not match the exact child checkpoint.");
                if (!TryValidatePersistentContent(
                        pendingChild.Marker,
                        out PreparedBossPrefab childPrepared,
                        out string childError))
                    throw new InvalidOperationException(childError);
            }
            else
            {
                // With no pending child, the reference must point to a child that is already
                // restored, alive and spawned, with the matching boss id and native item id.
                if (!_liveEncounters.TryGetValue(record.ChildEncounterId, out LiveEncounter live) ||
                    live.Controller == null ||
                    !live.Controller.IsAlive || !live.Controller.IsSpawned ||
                    live.Controller.BossId != action.RegisteredBossId ||
                    live.Controller.Creature.ID != record.NativeItemId)
                    throw new InvalidOperationException(
                        "A registered minion has no exact pending or restored living child checkpoint.");
            }
        }
        else
        {
            // An unregistered minion needs a named template that discovery knows and whose ItemID
            // matches the saved one.
            if (action.TemplateName == null ||
                !_discovery.Templates.TryGetValue(action.TemplateName, out Creature template) ||
                template.ID != record.NativeItemId)
                throw new InvalidOperationException(
                    "The saved native minion template is unavailable or its ItemID differs.");
        }
    }

    /// <summary>
    /// Lazily yields every SpawnMinionsAction from the top-level abilities, then from each phase's
    /// entry and exit actions and phase abilities. The same recipe may be yielded more than once,
    /// which does not affect the Any check that uses it.
    /// </summary>
    private static IEnumerable<SpawnMinionsAction> EnumeratePersistenceMinionRecipes(
        BossDefinition definition)
    {
        foreach (SpawnMinionsAction action in definition.Abilities.SelectMany(
                     ability => ability.Actions).OfType<SpawnMinionsAction>())
            yield return action;
        foreach (BossPhaseDefinition phase in definition.Phases)
        {
            foreach (SpawnMinionsAction action in phase.Actions.Concat(phase.ExitActions)
                         .OfType<SpawnMinionsAction>())
                yield return action;
            foreach (SpawnMinionsAction action in phase.Abilities.SelectMany(
                         ability => ability.Actions).OfType<SpawnMinionsAction>())
                yield return action;
        }
    }
}
