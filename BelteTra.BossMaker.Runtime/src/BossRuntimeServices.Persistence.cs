/*
 * Restores and publishes the saved presentation of boss trophies and living encounters, and resets
 * that state when network sessions change. A trophy's saved scales, visual-active flag and
 * authored persistent visual-node toggles are read from its marker. Each change is applied through
 * a PersistentPresentationTransaction with an undo delegate, so a failed step can be rolled back.
 * Loading runs as BeginPersistenceLoad and then CompletePersistenceLoad for the same save and
 * context; only after that does TickPersistence restore living encounters on a server that can
 * spawn. A living restore stages a graph bound to the current encounter session token, publishes
 * it, and then either completes it or rolls it back in reverse staging order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

internal sealed partial class BossRuntimeServices
{
    /// <summary>
    /// Callers guarantee identity.Marker is non-null. The item must carry a dead Creature. If the
    /// item has no child named VisualAnchor, a copy of the prepared anchor is instantiated under
    /// it. Every change is paired with an undo delegate. Commit and PresentationApplied are reached
    /// only when every step has succeeded without throwing.
    /// </summary>
    private bool ApplyTrophyPresentation(Item item, BossPersistentItem identity, out string error)
    {
        error = string.Empty;
        var marker = identity.Marker!;
        if (!TryValidatePersistentContent(marker, out var prepared, out error)) return false;
        var creature = item.GetComponent<Creature>();
        if (creature is null || !creature.IsDead) { error = "A trophy marker may only decorate a dead native creature."; return false; }
        var visual = item.transform.Find("VisualAnchor");
        // The plan is built before anything is changed, against the template anchor when the item
        // has none. A saved node missing from the asset therefore throws before the item is
        // touched.
        var nodePlan = BuildPersistentVisualNodePlan(marker, prepared.Definition, visual is null ? prepared.VisualAnchor : visual);
        var oldRootScale = item.transform.localScale;
        // Renderers are captured before the clone exists, so only the item's own renderers are
        // disabled and later restored, never the clone's. Nothing is captured when the item
        // already has an anchor.
        var rendererStates = visual == null && prepared.Definition.Visual.DisableTemplateRenderers
            ? item.GetComponentsInChildren<Renderer>(true).Select(renderer => (renderer, renderer.enabled)).ToArray()
            : Array.Empty<(Renderer, bool)>();
        using var transaction = new PersistentPresentationTransaction(exception => _log.Warning("Persistent trophy presentation rollback could not restore one Unity object: " + exception.Message));
        if (visual == null)
        {
            GameObject? staged = null;
            transaction.Apply(() =>
            {
                staged = UnityEngine.Object.Instantiate(prepared.VisualAnchor.gameObject, item.transform, false);
                visual = staged.transform;
                visual.name = "VisualAnchor";
            }, () =>
            {
                // Destroy is deferred by Unity to the end of the frame, so the clone is
                // deactivated first to hide it at once. The finally block still destroys the clone
                // if SetActive throws.
                if (staged == null) return;
                try { staged.SetActive(false); }
                finally { UnityEngine.Object.Destroy(staged); }
            });
            // The plan is rebuilt so it targets the clone's nodes instead of the template's. The
            // template is never modified.
            nodePlan = BuildPersistentVisualNodePlan(marker, prepared.Definition, visual);
        }
        var targetVisual = visual!;
        var oldVisualScale = targetVisual.localScale;
        var oldVisualActive = targetVisual.gameObject.activeSelf;
        foreach (var state in rendererStates) { var renderer = state.Item1; var wasEnabled = state.Item2; transaction.Apply(() => renderer.enabled = false, () => renderer.enabled = wasEnabled); }
        // Undo delegates test for null because destroyed Unity objects compare equal to null.
        // Rollback then skips objects destroyed in the meantime.
        transaction.Apply(() => item.transform.localScale = new Vector3((float)marker.RootScaleX, (float)marker.RootScaleY, (float)marker.RootScaleZ),
            () => { if (item != null) item.transform.localScale = oldRootScale; });
        transaction.Apply(() => targetVisual.localScale = new Vector3((float)marker.VisualScaleX, (float)marker.VisualScaleY, (float)marker.VisualScaleZ),
            () => { if (targetVisual != null) targetVisual.localScale = oldVisualScale; });
        transaction.Apply(() => targetVisual.gameObject.SetActive(marker.VisualActive),
            () => { if (targetVisual != null) targetVisual.gameObject.SetActive(oldVisualActive); });
        ApplyPersistentVisualNodePlan(nodePlan, transaction);
        var metadata = item.GetComponent<BossMetadata>();
        // A metadata component is added only when missing. Its undo clears the boss id before
        // destroying the component.
        if (metadata == null) transaction.Apply(() => metadata = item.gameObject.AddComponent<BossMetadata>(), () =>
        {
            if (metadata != null) { metadata.SetBossId(string.Empty); UnityEngine.Object.Destroy(metadata); }
        });
        var targetMetadata = metadata!; var oldBossId = targetMetadata.BossId;
        transaction.Apply(() => targetMetadata.SetBossId(marker.BossId), () => { if (targetMetadata != null) targetMetadata.SetBossId(oldBossId); });
        identity.PresentationApplied = true; transaction.Commit(); return true;
    }

    /// <summary>
    /// Skips creatures that are alive, lack a marker, are already rejected or applied, or carry a
    /// live BossRuntimeController. A failure, whether returned or thrown, sets Rejected, so later
    /// ticks stop retrying. The saved marker is left unchanged.
    /// </summary>
    internal void PreparePersistentTrophy(Creature creature)
    {
        if (!IsReady || creature == null || !creature.IsDead) return;
        var identity = creature.GetComponent<BossPersistentItem>();
        if (identity == null || identity.Marker is null || identity.Rejected || identity.PresentationApplied || creature.GetComponent<BossRuntimeController>() != null) return;
        string rejectionError;
        try
        {
            if (ApplyTrophyPresentation(creature, identity, out rejectionError)) return;
        }
        catch (Exception exception)
        {
            // The exception is reported in the same single-string form as a returned error, so one
            // warning format covers both.
            rejectionError = exception.GetType().Name + ": " + exception.Message;
        }
        identity.Rejected = true;
        _log.Warning("Persistent trophy '" + identity.Marker.SpecimenId + "' could not restore its presentation: " + rejectionError + " Its exact saved metadata is retained.");
    }

    /// <summary>
    /// Calling again with the same save object is ignored, because the check uses reference
    /// equality. Both completion flags are cleared, so TickPersistence cannot restore living
    /// encounters until CompletePersistenceLoad finishes for this save.
    /// </summary>
    internal void BeginPersistenceLoad(SaveManager.ServerSaveObject save, BossNativeSaveBridge.WorldContext context)
    {
        if (ReferenceEquals(_loadingPersistenceWorld, save)) return;
        if (_liveEncounters.Count != 0) throw new InvalidOperationException("A different save cannot be loaded while custom encounters are active.");
        _loadingPersistenceWorld = save;
        _persistenceWorld = context;
        _nativePersistenceLoadCompleted = false;
        _livingPersistenceLoadCompleted = false;
        BossPersistenceCoordinates.BeginLoad(save, context);
        if (context.UnsafeEnvelope) _log.Warning("Boss persistence is unavailable for this save: " + context.Error);
    }

    internal void CompletePersistenceLoad(SaveManager.ServerSaveObject save, BossNativeSaveBridge.WorldContext context)
    {
        // Acts only for the exact save and context objects given to BeginPersistenceLoad, and only
        // once per begin.
        if (!ReferenceEquals(save, _loadingPersistenceWorld) || !ReferenceEquals(context, _persistenceWorld) || _nativePersistenceLoadCompleted) return;
        BossPersistenceCoordinates.CompleteLoad(context);
        PrepareLivingPersistenceClock(context);
        if (context.UnsafeEnvelope) _log.Warning("Boss persistence is unavailable for this save: " + context.Error);
        _nativePersistenceLoadCompleted = true;
    }

    /// <summary>
    /// Living restore runs once per load, on a started server whose protocol can spawn. It waits
    /// until the native load has completed. The loop walks a copy of _persistentItems, so entries
    /// can be removed during iteration.
    /// </summary>
    private void TickPersistence()
    {
        if (!IsReady) return;
        if (FishNet.InstanceFinder.IsServerStarted && _nativePersistenceLoadCompleted && !_livingPersistenceLoadCompleted
            && _networkProtocol?.CanSpawn == true) RestoreLivingPersistence();
        _networkProtocol?.TickPersistentItems();
        if (!FishNet.InstanceFinder.IsServerStarted) BindClientPersistentItems();
        foreach (var identity in _persistentItems.ToArray())
        {
            // A destroyed component compares equal to null and is dropped from the set.
            if (identity == null) { _persistentItems.Remove(identity!); continue; }
            if (identity.Rejected || identity.Marker is null) continue;
            var networkObject = identity.GetComponent<NetworkObject>();
            var item = identity.GetComponent<Item>();
            // Only spawned network items are handled. Items with a BossRuntimeController are live
            // bosses and are left to the encounter code.
            if (networkObject == null || !networkObject.IsSpawned || item == null || identity.GetComponent<BossRuntimeController>() != null) continue;
            if (!identity.PresentationApplied)
            {
                var creature = item.GetComponent<Creature>();
                if (creature is not null) PreparePersistentTrophy(creature);
            }
            // Publication happens only on the server. Published stores the result of the attempt,
            // so a failed publish is tried again on the next tick.
            if (identity.PresentationApplied && !identity.Rejected && FishNet.InstanceFinder.IsServerStarted && !identity.Published && _networkProtocol is not null)
                identity.Published = _networkProtocol.TryPublishPersistentItem(networkObject, identity.Marker);
        }
    }

    /// <summary>
    /// For each persistent item the server has announced, the locally spawned object is restored
    /// once. It qualifies only if it has no BossPersistentItem yet and its item ID matches the
    /// template ID. Mismatched or unspawned entries are skipped and looked at again on later ticks.
    /// </summary>
    private void BindClientPersistentItems()
    {
        if (!FishNet.InstanceFinder.IsClientStarted || _networkProtocol is null) return;
        foreach (var entry in _networkProtocol.ClientPersistentItems)
        {
            if (!FishNet.InstanceFinder.ClientManager.Objects.Spawned.TryGetValue(entry.Key, out var networkObject)
                || networkObject == null || networkObject.GetComponent<BossPersistentItem>() != null) continue;
            var item = networkObject.GetComponent<Item>();
            if (item != null && item.ID == entry.Value.TemplateItemId) RestorePersistentItem(item, entry.Value);
        }
    }

    /// <summary>
    /// Clears every persistence field, including the time offset and the frozen time. It also
    /// resets the minion and native save-bridge sessions, so nothing carries over into the next
    /// save.
    /// </summary>
    private void ResetPersistenceSession()
    {
        _persistentItems.Clear();
        _loadingPersistenceWorld = null;
        _persistenceWorld = null;
        _nativePersistenceLoadCompleted = false;
        _livingPersistenceLoadCompleted = false;
        _persistenceTimeOffset = 0;
        _persistenceFrozenTime = null;
        _pendingLivingRecords.Clear();
        _unresolvedLivingRecords.Clear();
        _restoredSpecimens.Clear();
        _unresolvedOrphanMinions = null;
        ResetMinionPersistenceSession();
        BossNativeSaveBridge.ResetSession();
    }

    /// <summary>
    /// Gathers RelativeTransformPath from persistent ToggleVisualNodeActions in the definition's
    /// abilities, phase actions, phase exit actions and phase abilities. Duplicates are removed and
    /// the result is sorted ordinally, so the order is stable: "b", "a", "b" gives "a", "b".
    /// </summary>
    private static IEnumerable<string> PersistentVisualPaths(BossDefinition definition) => definition.Abilities
        .SelectMany(ability => ability.Actions)
        .Concat(definition.Phases.SelectMany(phase => phase.Actions.Concat(phase.ExitActions)
            .Concat(phase.Abilities.SelectMany(ability => ability.Actions))))
        .OfType<ToggleVisualNodeAction>().Where(action => action.Persistent)
        .Select(action => action.RelativeTransformPath).Distinct(StringComparer.Ordinal).OrderBy(path => path, StringComparer.Ordinal);

    /// <summary>
    /// Performs a trial encode with fixed-length ids, unit scales and every authored persistent
    /// path set to true. It writes the marker through the wire writer. Any exception, such as a
    /// node-count or size limit being exceeded, becomes false with the message in error.
    /// </summary>
    internal static bool CanPersistDefinitionPresentation(BossDefinition definition, out string error)
    {
        error = string.Empty;
        try
        {
            var marker = new BossSavedItemMarker
            {
                WorldId = new string('1', 32), SpecimenId = new string('2', 32), BossId = definition.Id,
                ContentVersion = definition.ContentVersion, DefinitionDigest = new string('a', 64),
                RootScaleX = 1, RootScaleY = 1, RootScaleZ = 1, VisualScaleX = 1, VisualScaleY = 1, VisualScaleZ = 1, VisualActive = true
            };
            var original = BossSaveDocumentCodec.EncodeMarker(marker);
            var nodes = new BossSaveJsonObject();
            foreach (var path in PersistentVisualPaths(definition)) nodes.Properties.Add(path, new BossSaveJsonBoolean(true));
            original.Properties["visualNodes"] = nodes;
            marker.OriginalMetadata = original;
            using var writer = new BossWireWriter();
            BossPersistentPresentationWire.Write(writer, marker);
            return true;
        }
        catch (Exception exception) { error = "Persistent presentation cannot fit the supported safe path/node/network limits: " + exception.Message; return false; }
    }

    /// <summary>
    /// Records activeSelf for each authored path found under the visual. Missing paths are skipped,
    /// and a null visual yields an empty set. OriginalMetadata is replaced by a fresh encoding of
    /// the marker plus these node states.
    /// </summary>
    private static void CapturePersistentVisualNodes(BossSavedItemMarker marker, BossDefinition definition, Transform? visual)
    {
        var nodes = new BossSaveJsonObject();
        if (visual != null) foreach (var path in PersistentVisualPaths(definition)) { var node = visual.Find(path); if (node != null) nodes.Properties.Add(path, new BossSaveJsonBoolean(node.gameObject.activeSelf)); }
        if (nodes.Properties.Count > BossPersistentPresentationWire.MaximumVisualNodes) throw new InvalidOperationException("The persistent visual-node budget is exhausted.");
        var metadata = BossSaveDocumentCodec.EncodeMarker(marker);
        metadata.Properties["visualNodes"] = nodes;
        marker.OriginalMetadata = metadata;
    }

    /// <summary>
    /// No rollback logger is passed, and the plan throws before any change if a saved node is
    /// missing.
    /// </summary>
    private static void ApplyPersistentVisualNodes(BossSavedItemMarker marker, BossDefinition definition, Transform visual)
    {
        var plan = BuildPersistentVisualNodePlan(marker, definition, visual);
        using var transaction = new PersistentPresentationTransaction(null);
        ApplyPersistentVisualNodePlan(plan, transaction);
        transaction.Commit();
    }

    /// <summary>
    /// Returns an empty list when there is no metadata or no visualNodes entry. A non-object value,
    /// too many nodes, an unauthored path or a non-boolean state throws, so one bad entry rejects
    /// the whole set.
    /// </summary>
    internal static IReadOnlyList<(string Path, bool Active)> ReadPersistentVisualNodeStates(BossSavedItemMarker marker, IEnumerable<string> authoredPaths)
    {
        var values = new List<(string Path, bool Active)>();
        if (marker.OriginalMetadata is null || !marker.OriginalMetadata.Properties.TryGetValue("visualNodes", out var value)) return values;
        if (value is not BossSaveJsonObject nodes || nodes.Properties.Count > BossPersistentPresentationWire.MaximumVisualNodes) throw new InvalidOperationException("Persistent visual-node data is invalid.");
        var authored = new HashSet<string>(authoredPaths, StringComparer.Ordinal);
        foreach (var pair in nodes.Properties)
        {
            if (!authored.Contains(pair.Key) || pair.Value is not BossSaveJsonBoolean state) throw new InvalidOperationException("A saved visual node is not an authored persistent toggle.");
            values.Add((pair.Key, state.Value));
        }
        return values;
    }

    /// <summary>
    /// Each saved path is resolved under the given visual. A missing node throws before any state
    /// is applied.
    /// </summary>
    private static List<(Transform Node, bool Active)> BuildPersistentVisualNodePlan(BossSavedItemMarker marker, BossDefinition definition, Transform visual)
    {
        var plan = new List<(Transform Node, bool Active)>();
        foreach (var state in ReadPersistentVisualNodeStates(marker, PersistentVisualPaths(definition)))
        {
            var node = visual.Find(state.Path);
            if (node == null) throw new InvalidOperationException("A saved visual node is missing from the current asset.");
            plan.Add((node, state.Active));
        }
        return plan;
    }

    private static void ApplyPersistentVisualNodePlan(List<(Transform Node, bool Active)> changes, PersistentPresentationTransaction transaction)
    {
        foreach (var change in changes)
        {
            // The previous state is read before Apply, so the undo restores exactly what the node
            // had.
            var oldActive = change.Node.gameObject.activeSelf;
            transaction.Apply(() => change.Node.gameObject.SetActive(change.Active),
                () => { if (change.Node != null) change.Node.gameObject.SetActive(oldActive); });
        }
    }

    /// <summary>
    /// A graph matches only the session token it was created with, so a new encounter session
    /// invalidates older graphs.
    /// </summary>
    private bool IsCurrentRestoreGraph(LivingRestoreGraph graph) => graph.MatchesSession(_encounterSessionToken);

    private void RequireCurrentRestoreGraph(LivingRestoreGraph graph)
    {
        if (!IsCurrentRestoreGraph(graph)) throw new InvalidOperationException("The original restore session ended; its graph cannot modify a later session.");
    }

    /// <summary>
    /// If staging or publication fails, the graph is rolled back and cleanup messages are added to
    /// error. Otherwise the graph is completed.
    /// </summary>
    private bool TryRestoreLivingEncounter(BossLivingCheckpoint checkpoint, out string error)
    {
        var graph = new LivingRestoreGraph(_encounterSessionToken);
        if (!TryStageLivingEncounter(checkpoint, graph, out error) || !TryPublishRestoredGraph(graph, out error))
        {
            RollbackRestoredGraph(graph, ref error);
            return false;
        }
        CompleteRestoredGraph(graph);
        return true;
    }

    private bool TryPublishRestoredGraph(LivingRestoreGraph graph, out string error)
    {
        try
        {
            RequireCurrentRestoreGraph(graph);
            // The session is checked again for each creature, since it can end partway through the
            // batch.
            return BossPersistencePublicationBatch.TryPublish(graph.Staged.Count, index =>
            {
                RequireCurrentRestoreGraph(graph);
                // A missing server manager throws, and the catch below turns that into a failed
                // publication.
                if (FishNet.InstanceFinder.ServerManager is not { } serverManager) throw new InvalidOperationException("The server manager is no longer available.");
                var creature = graph.Staged[index].Encounter.Controller.Creature;
                BossNetworkProtocolService.RequireRestoredCreatureSpawned(serverManager, creature, graph.Staged[index].Checkpoint.Trophy.SceneHandle);
                return true;
            }, (int _, out string publishError) => PublishRestoredGraphBatch(graph, out publishError), out error);
        }
        catch (Exception exception)
        {
            error = "Restore graph publication failed: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Commits, in staging order, the initial publication of every staged encounter not yet
    /// committed, and sends its restored snapshot to verified peers. Committed encounters are
    /// skipped, so calling this once per graph index publishes each encounter once. Readiness
    /// callbacks are left to CompleteRestoredGraph.
    /// </summary>
    private bool PublishRestoredGraphBatch(LivingRestoreGraph graph, out string error)
    {
        error = string.Empty;
        foreach (var (_, encounter) in graph.Staged)
        {
            RequireCurrentRestoreGraph(graph);
            if (encounter.InitialPublication.IsCommitted) continue;
            if (!encounter.InitialPublication.TryCommit(() => IsInitialSpawnUsable(encounter), (out string publishError) =>
                {
                    var snapshot = encounter.State.Snapshot;
                    // The authoritative snapshot is set locally first. Without a network protocol,
                    // publication counts as successful.
                    encounter.Controller.SetAuthoritativeSnapshot(snapshot, true);
                    publishError = string.Empty;
                    return _networkProtocol == null || _networkProtocol.TryPublishSnapshot(encounter.Controller.NetworkObject, snapshot, out publishError);
                }, out error)) return false;
        }
        return true;
    }

    /// <summary>
    /// The first pass records every specimen and completes the minions of all encounters before any
    /// readiness callback runs. The session is checked again at each step, and a session that ends
    /// partway stops the remaining work.
    /// </summary>
    private void CompleteRestoredGraph(LivingRestoreGraph graph)
    {
        if (!IsCurrentRestoreGraph(graph)) return;
        foreach (var (checkpoint, encounter) in graph.Staged)
        {
            if (!IsCurrentRestoreGraph(graph)) return;
            _restoredSpecimens.Add(checkpoint.Marker.SpecimenId);
            CompleteOwnedMinionsForPersistence(encounter.Controller);
        }
        foreach (var (checkpoint, encounter) in graph.Staged)
        {
            if (!IsCurrentRestoreGraph(graph)) return;
            var controller = encounter.Controller;
            if (controller == null || !IsInitialSpawnUsable(encounter)) continue;
            try { PublishInstanceReady(controller, encounter.State.Snapshot, true); }
            catch (Exception exception) { _log.Error(exception, "A committed restore readiness callback failed; the encounter is not restored again."); }
        }
    }

    /// <summary>
    /// Minions are rolled back first, in staging order. Initial spawns follow in reverse staging
    /// order, and each result message replaces the accumulated error.
    /// </summary>
    private void RollbackRestoredGraph(LivingRestoreGraph graph, ref string error)
    {
        if (!IsCurrentRestoreGraph(graph)) return;
        foreach (var (_, encounter) in graph.Staged)
        {
            if (!IsCurrentRestoreGraph(graph)) return;
            if (encounter.Controller != null && !RollbackOwnedMinionsForPersistence(encounter.Controller, out var cleanupError)) error += " " + cleanupError;
        }
        foreach (var (_, encounter) in graph.Staged.AsEnumerable().Reverse())
        {
            if (!IsCurrentRestoreGraph(graph)) return;
            var result = RollbackInitialSpawn(encounter, encounter.Controller == null ? null : encounter.Controller.gameObject, BossSpawnFailureReason.SpawnFailed, error);
            error = result.Message;
        }
        // A recorded spawn-rollback error marks the save envelope unsafe, which disables boss
        // persistence for that world.
        if (IsCurrentRestoreGraph(graph) && _spawnRollbackError.Length != 0 && _persistenceWorld is not null)
        {
            _persistenceWorld.UnsafeEnvelope = true;
            _persistenceWorld.Error = _spawnRollbackError;
        }
    }

    /// <summary>
    /// The ids of pending encounters are the nodes, and minion records that name a child encounter
    /// link owner to child. The planner groups the ids through these links.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<string>> PlanPendingLivingGraphs() => BossPersistenceGraphPlanner.Components(
        _pendingLivingRecords.Select(value => value.Encounter.Snapshot.EncounterId),
        _pendingLivingRecords.SelectMany(value => ReadMinions(value).Where(record => record.ChildEncounterId is not null)
            .Select(record => (Left: record.OwnerEncounterId, Right: record.ChildEncounterId!))));

    internal bool TryPrepareRodReturn(GameCatchContext context, out BossRodReturnTicket? ticket, out string message)
    {
        ticket = null;
        // With no protocol, the rod return is refused with a message and the ticket stays null.
        if (_networkProtocol is null) { message = "Rod return requires the active verified BossMakerAPI protocol."; return false; }
        return _networkProtocol.TryPrepareRodReturn(context, out ticket, out message);
    }

    internal bool CommitRodReturn(BossRodReturnTicket ticket, out string message)
    {
        if (_networkProtocol is null) { message = "Rod return protocol became unavailable after catch replacement."; return false; }
        return _networkProtocol.CommitRodReturn(ticket, out message);
    }

    internal void NotifyRodCastChanged(FishingRod rod) => _networkProtocol?.NotifyRodCastChanged(rod);
    internal void NotifyRodCatchObserved(Bait bait, Item item) => _networkProtocol?.NotifyRodCatchObserved(bait, item);
    /// <summary>
    /// Returns false when there is no protocol.
    /// </summary>
    internal bool ShouldSuppressCatchDuringRodReturn(Bait bait) => _networkProtocol?.ShouldSuppressCatchDuringRodReturn(bait) == true;

    internal void HandleServerSessionStopped() => ResetEncounterSession(true);

    internal void HandleClientSessionStopped(bool serverStillStarted)
    {
        // When the server has stopped too, the whole encounter session resets. Otherwise only
        // local client presentation is reset, and each step runs through TrySessionCleanup under
        // its own label.
        if (!serverStillStarted) { ResetEncounterSession(false); return; }
        foreach (var runtime in _abilityRuntimes.Values.ToArray())
            TrySessionCleanup(runtime.ResetClientPresentation, "local ability presentation");
        TrySessionCleanup(_ownership.ResetClientPresentation, "local owned presentation");
        TrySessionCleanup(_bossBar.ResetForSessionStop, "local fallback boss UI");
    }

    internal void HandleClientSessionStarted()
    {
        // Only controllers that are spawned and have published their spawn event are restored. The
        // fallback boss bar returns only when the definition shows one and the creature has no
        // native boss type.
        if (!FishNet.InstanceFinder.IsClientStarted) return;
        foreach (var controller in _instances.Values.ToArray())
        {
            if (controller == null || !controller.IsSpawned || !controller.SpawnEventPublished) continue;
            if (controller.Definition.ShowBossBar && controller.Creature.BossType == BossType.None)
                TrySessionCleanup(() => _bossBar.Register(controller), "local fallback boss UI restore");
            if (_abilityRuntimes.TryGetValue(controller, out var runtime))
                TrySessionCleanup(() => runtime.ResumeClientPresentation(CurrentServerTime), "local ability presentation restore");
        }
    }
}
