/*
 * Checks, saves and restores the minions a living boss encounter owns, and the saved markers on
 * persistent boss items. Saved minion graphs are validated before anything spawns. Each owner's
 * restored minions are held in a per-controller transaction until it is completed or rolled back.
 * Minions whose owner will not be restored are saved and restored as orphans. Every restore step
 * re-checks the session token of its restore graph and stops once that graph is no longer current.
 * Rollbacks that cannot despawn a native minion latch an error onto the persistence world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Object;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    internal sealed partial class BossRuntimeServices : IBossRegistrationRuntime, IBossSpawnRuntime,
        IBossInstanceRuntime, IBossHookRuntime, IDisposable, IBossDebugSpawnRuntime
    {
        /// <summary>
        /// Returns an empty list when the checkpoint has no minion data, so callers can iterate
        /// without a null check.
        /// </summary>
        private static IReadOnlyList<OwnedMinionCheckpoint> ReadMinions(BossLivingCheckpoint checkpoint)
        {
            return checkpoint.OwnedMinions == null
                ? Array.Empty<OwnedMinionCheckpoint>()
                : OwnedMinionCheckpointCodec.DecodeMany(checkpoint.OwnedMinions);
        }

        /// <summary>
        /// Rejects a set of living checkpoints whose minion ownership is inconsistent. It indexes
        /// every owner and its minions first, then checks child references against the full index,
        /// then walks the ownership graph for cycles and excessive depth. A null list fails the
        /// same way as an oversized one.
        /// </summary>
        internal static void ValidateRegisteredMinionGraph(IReadOnlyList<BossLivingCheckpoint> checkpoints)
        {
            if (checkpoints == null || checkpoints.Count > BossSaveDocumentCodec.MaxLiveRecords)
            {
                throw new InvalidOperationException("The registered minion ownership graph exceeds the living encounter budget.");
            }

            // All keys use ordinal comparison, so encounter and resource ids differing only in
            // case or culture are distinct.
            var minionsByOwner = new Dictionary<string, IReadOnlyList<OwnedMinionCheckpoint>>(StringComparer.Ordinal);
            var checkpointsById = new Dictionary<string, BossLivingCheckpoint>(StringComparer.Ordinal);
            // Both sets span every checkpoint, so a child encounter or resource id may appear only
            // once in the whole envelope, not just once per owner.
            var childIds = new HashSet<string>(StringComparer.Ordinal);
            var resourceIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var checkpoint in checkpoints)
            {
                // The encounter id is the graph key, and it must be unique across the list.
                var owner = checkpoint.Encounter.Snapshot.EncounterId;
                var minions = ReadMinions(checkpoint);
                if (minionsByOwner.ContainsKey(owner))
                {
                    throw new InvalidOperationException("A minion ownership graph contains duplicate encounters.");
                }

                minionsByOwner.Add(owner, minions);
                checkpointsById.Add(owner, checkpoint);
                foreach (var minion in minions)
                {
                    // Each minion must name its containing checkpoint as its owner, matching
                    // encounter id, boss id, content version and definition digest. Its resource
                    // id must also be new across all checkpoints, because HashSet.Add returns
                    // false on a repeat.
                    if (minion.OwnerEncounterId != owner ||
                        minion.OwnerBossId != checkpoint.Marker.BossId ||
                        minion.OwnerContentVersion != checkpoint.Marker.ContentVersion ||
                        minion.OwnerDefinitionDigest != checkpoint.Marker.DefinitionDigest ||
                        !resourceIds.Add(minion.ResourceId))
                    {
                        throw new InvalidOperationException("A saved minion has a repeated or mismatched owner identity.");
                    }

                    // A minion cleaned up on phase exit can only be valid while its recorded phase
                    // is still the owner's active phase.
                    if (minion.CleanupPolicy == MinionCleanupPolicy.DespawnOnPhaseExit &&
                        minion.PhaseId != checkpoint.Encounter.Snapshot.ActivePhaseId)
                    {
                        throw new InvalidOperationException("A phase-owned minion remains after its saved phase already exited.");
                    }

                    if (minion.ChildEncounterId != null && !childIds.Add(minion.ChildEncounterId))
                    {
                        throw new InvalidOperationException("A registered child encounter is owned by more than one minion record.");
                    }
                }
            }

            // Child references are checked in a second pass because a child checkpoint may come
            // later in the list than its owner.
            foreach (var minion in minionsByOwner.Values.SelectMany(value => value).Where(value => value.ChildEncounterId != null))
            {
                BossLivingCheckpoint child;
                // The child must be a saved living checkpoint whose boss id equals the recipe's
                // registered boss and whose template item id equals the minion's native item id.
                if (!checkpointsById.TryGetValue(minion.ChildEncounterId, out child) ||
                    child.Marker.BossId != minion.Recipe.RegisteredBossId ||
                    child.Marker.TemplateItemId != minion.NativeItemId)
                {
                    throw new InvalidOperationException("A registered minion does not reference its exact saved child boss template.");
                }
            }

            // visiting holds owners on the current descent path and finished holds owners already
            // fully explored, which gives a depth-first cycle check.
            var visiting = new HashSet<string>(StringComparer.Ordinal);
            var finished = new HashSet<string>(StringComparer.Ordinal);
            foreach (var owner in minionsByOwner.Keys)
            {
                VisitMinionGraph(owner, minionsByOwner, visiting, finished);
            }
        }

        /// <summary>
        /// Walks one owner's registered children recursively. Returning early for finished owners
        /// keeps each owner explored once, even when several roots reach it. For example, if A owns
        /// child B and B owns child A, visiting A then B then A again fails the Add and throws.
        /// </summary>
        private static void VisitMinionGraph(
            string owner,
            IReadOnlyDictionary<string, IReadOnlyList<OwnedMinionCheckpoint>> graph,
            ISet<string> visiting,
            ISet<string> finished)
        {
            if (finished.Contains(owner))
            {
                return;
            }

            if (!visiting.Add(owner))
            {
                throw new InvalidOperationException("Registered minion ownership cannot contain a cycle.");
            }
            // The path is limited to 128 owners, which bounds recursion depth.
            if (visiting.Count > 128)
            {
                throw new InvalidOperationException("The registered minion ownership depth is excessive.");
            }

            IReadOnlyList<OwnedMinionCheckpoint> minions;
            // A child id with no graph entry means the child checkpoint is absent from the
            // validated set.
            if (!graph.TryGetValue(owner, out minions))
            {
                throw new InvalidOperationException("A registered minion child checkpoint is missing.");
            }

            foreach (var minion in minions)
            {
                if (minion.ChildEncounterId != null)
                {
                    VisitMinionGraph(minion.ChildEncounterId, graph, visiting, finished);
                }
            }
            // The owner leaves the path only after all its children are done, so a later visit
            // through another branch is not mistaken for a cycle.
            visiting.Remove(owner);
            finished.Add(owner);
        }

        /// <summary>
        /// Restores every saved minion of one owner and tracks each against the owner's minion
        /// limit. On failure it rolls back what it restored and returns false with the error. On
        /// success the transaction stays registered until CompleteOwnedMinionsForPersistence or
        /// RollbackRestoredOwnedMinions resolves it.
        /// </summary>
        private bool RestoreOwnedMinionsForPersistence(
            BossRuntimeController controller,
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

            // The transaction is registered before anything spawns, so a rollback can find every
            // link created so far.
            var transaction = new RestoredMinionTransaction(graph.SessionToken);
            // Only one pending transaction is allowed per controller, so a second restore for the
            // same owner is refused rather than mixed into the first.
            if (_restoredMinionTransactions.ContainsKey(controller))
            {
                error = "The owner already has a pending minion restore transaction.";
                return false;
            }
            _restoredMinionTransactions.Add(controller, transaction);
            try
            {
                foreach (var record in ReadMinions(checkpoint))
                {
                    bool spawnedNative;
                    var instance = RestoreMinionInstance(record, graph, out spawnedNative);
                    // The session may end while the instance is spawned or staged, and this stops
                    // the loop before the instance is recorded under a stale graph.
                    RequireCurrentRestoreGraph(graph);
                    // The link is stored before ownership tracking, so an instance that fails
                    // tracking is still undone by the rollback.
                    transaction.Links.Add(new RestoredMinionLink(record, instance, spawnedNative));
                    if (!_ownership.TryTrackRestoredMinion(
                            controller,
                            instance,
                            record,
                            controller.Definition.Encounter.MaximumOwnedMinions,
                            CurrentServerTime,
                            out error))
                    {
                        throw new InvalidOperationException(error);
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                var cleanupError = string.Empty;
                // Cleanup runs only while the graph is still current. A stale session is not
                // touched, and the original error is returned alone.
                if (IsCurrentRestoreGraph(graph) &&
                    !RollbackOwnedMinionsForPersistence(controller, out cleanupError))
                {
                    error += " " + cleanupError;
                }
                return false;
            }
        }

        /// <summary>
        /// Produces the network object for one saved minion. A registered child encounter is reused
        /// or staged as a boss, and spawnedNative is false. Any other minion is spawned fresh from
        /// its native template, and spawnedNative is true. Rollback uses that flag to decide
        /// whether to despawn the instance.
        /// </summary>
        private NetworkObject RestoreMinionInstance(
            OwnedMinionCheckpoint record,
            LivingRestoreGraph graph,
            out bool spawnedNative)
        {
            RequireCurrentRestoreGraph(graph);
            ValidateMinionContent(record);
            if (record.ChildEncounterId != null)
            {
                // A child boss is never despawned by minion rollback because it belongs to its own
                // encounter.
                spawnedNative = false;
                LiveEncounter staged;
                // The first choice is a child already staged in this restore graph that passes the
                // initial-spawn check.
                if (graph.ByEncounter.TryGetValue(record.ChildEncounterId, out staged) &&
                    staged.Controller != null && IsInitialSpawnUsable(staged))
                {
                    return staged.Controller.NetworkObject;
                }

                LiveEncounter duplicate;
                // Next it reuses an existing live encounter only if its initial publication is
                // committed and it is alive and spawned.
                if (_liveEncounters.TryGetValue(record.ChildEncounterId, out duplicate) &&
                    duplicate.Controller != null && duplicate.InitialPublication.IsCommitted &&
                    duplicate.Controller.IsAlive && duplicate.Controller.IsSpawned)
                {
                    return duplicate.Controller.NetworkObject;
                }

                // Single throws unless exactly one pending living record has this encounter id.
                var checkpoint = _pendingLivingRecords.Single(value => value.Encounter.Snapshot.EncounterId == record.ChildEncounterId);
                // The guard set catches a child that is requested again while it is still being
                // staged, which would otherwise recurse.
                if (!_restoringMinionChildren.Add(record.ChildEncounterId))
                {
                    throw new InvalidOperationException("A registered minion restore cycle was rejected.");
                }
                try
                {
                    string childError;
                    if (!TryStageLivingEncounter(checkpoint, graph, out childError))
                    {
                        throw new InvalidOperationException("Registered minion staging failed: " + childError);
                    }
                    RequireCurrentRestoreGraph(graph);
                    // After staging, the child must appear in the graph with a controller, and the
                    // graph indexer throws if it is absent.
                    return (graph.ByEncounter[record.ChildEncounterId].Controller
                        ?? throw new InvalidOperationException("The staged child encounter has no runtime controller.")).NetworkObject;
                }
                finally
                {
                    // The guard entry is removed only for the current session.
                    if (IsCurrentRestoreGraph(graph))
                    {
                        _restoringMinionChildren.Remove(record.ChildEncounterId);
                    }
                }
            }

            spawnedNative = true;
            // The dictionary indexer throws when the template name is not discovered, and the
            // outer restore turns that into a failed restore.
            var prefab = _discovery.Templates[record.Recipe.TemplateName];
            var savedItem = JsonUtility.FromJson<SavedItem>(record.NativeSavedItemJson);
            // The saved item must deserialize, be marked as existing, and carry the same item id
            // as the record.
            if (savedItem == null || !savedItem.Exists || savedItem.ItemID != record.NativeItemId)
            {
                throw new InvalidOperationException("The saved native minion item could not be reconstructed.");
            }

            GameObject instance;
            string error;
            if (!_spawn.TrySpawn(prefab.gameObject, record.Position, record.Rotation, spawned =>
            {
                RequireCurrentRestoreGraph(graph);
                var spawnedCreature = spawned.GetComponent<global::Creature>();
                // The spawned creature's id and maximum health must equal the saved values, so a
                // changed template or difficulty is rejected before any state loads.
                if (spawnedCreature == null || spawnedCreature.ID != record.NativeItemId ||
                    spawnedCreature.MaxHp != record.MaximumHealth)
                {
                    throw new InvalidOperationException("Native minion difficulty or template health differs from the save.");
                }
                // LoadFromSave runs first, and health and scale are written after it, so the
                // record's values win over whatever the saved item sets.
                spawnedCreature.LoadFromSave(savedItem);
                RequireCurrentRestoreGraph(graph);
                spawnedCreature._hp.Value = record.CurrentHealth;
                spawned.transform.localScale = record.RootScale;
                // Velocities of non-kinematic bodies are zeroed, so a restored minion starts at
                // rest at its saved pose.
                foreach (var body in spawned.GetComponentsInChildren<Rigidbody>(true))
                {
                    if (!body.isKinematic)
                    {
                        body.linearVelocity = Vector3.zero;
                        body.angularVelocity = Vector3.zero;
                    }
                }
            }, out instance, out error) || instance == null)
            {
                RequireCurrentRestoreGraph(graph);
                var cleanupError = string.Empty;
                // A failed spawn is rolled back. If the rollback itself fails, the failure is
                // latched for this session and the error text is extended.
                if (!FishNetSpawnAdapter.TryRollbackSpawn(instance, out cleanupError))
                {
                    error += " " + cleanupError;
                    LatchMinionPersistenceRollbackFailure(cleanupError, graph.SessionToken);
                }
                throw new InvalidOperationException("Native minion restoration failed: " + error);
            }
            RequireCurrentRestoreGraph(graph);

            var network = instance.GetComponent<NetworkObject>();
            if (network != null)
            {
                return network;
            }
            var cleanup = string.Empty;
            // An instance without a NetworkObject cannot be tracked, so it is rolled back before
            // throwing.
            if (!FishNetSpawnAdapter.TryRollbackSpawn(instance, out cleanup))
            {
                LatchMinionPersistenceRollbackFailure(cleanup, graph.SessionToken);
            }
            throw new InvalidOperationException("Restored minion has no network object.");
        }

        /// <summary>
        /// Accepts the restore by dropping the transaction, after which a rollback for this
        /// controller finds nothing and does nothing.
        /// </summary>
        private void CompleteOwnedMinionsForPersistence(BossRuntimeController controller)
        {
            _restoredMinionTransactions.Remove(controller);
        }

        private void RollbackRestoredOwnedMinions(BossRuntimeController controller)
        {
            // The token is read before rolling back, so a failure is latched only if the session
            // is still the one that started this rollback.
            var sessionToken = _encounterSessionToken;
            string error;
            if (!RollbackOwnedMinionsForPersistence(controller, out error))
            {
                LatchMinionPersistenceRollbackFailure(error, sessionToken);
            }
        }

        /// <summary>
        /// Records a rollback that could not despawn everything. A token from an earlier session is
        /// ignored, so a stale failure never marks the current world.
        /// </summary>
        private void LatchMinionPersistenceRollbackFailure(string error, object sessionToken)
        {
            if (sessionToken != _encounterSessionToken)
            {
                return;
            }
            _spawnRollbackError = "Restored native minion rollback was incomplete; restart the session: " + error;
            if (_persistenceWorld != null)
            {
                // The world envelope is flagged and carries the error text, so persistence code
                // reading this context can see the incomplete rollback.
                _persistenceWorld.UnsafeEnvelope = true;
                _persistenceWorld.Error = _spawnRollbackError;
            }
            _log.Error(_spawnRollbackError);
        }

        /// <summary>
        /// Forgets and despawns every minion in the controller's pending transaction. It returns
        /// true when no transaction exists or the transaction belongs to another session. Otherwise
        /// it returns true only if every native despawn succeeded. Failed despawn messages are
        /// joined with trailing spaces.
        /// </summary>
        private bool RollbackOwnedMinionsForPersistence(BossRuntimeController controller, out string error)
        {
            error = string.Empty;
            RestoredMinionTransaction transaction;
            if (!_restoredMinionTransactions.TryGetValue(controller, out transaction))
            {
                return true;
            }
            if (transaction.SessionToken != _encounterSessionToken)
            {
                return true;
            }
            // The transaction is removed before undoing links, so a nested or repeated rollback
            // cannot process it twice.
            _restoredMinionTransactions.Remove(controller);

            foreach (var link in transaction.Links)
            {
                // If the session changes partway through, the remaining links are left alone and
                // the method reports success.
                if (transaction.SessionToken != _encounterSessionToken)
                {
                    return true;
                }
                _ownership.ForgetRestoredMinion(link.Record.ResourceId);
                string cleanup;
                // Only natively spawned minions are despawned. Child bosses that were reused or
                // staged keep running, but ownership of every link is still forgotten.
                if (link.SpawnedNative && !FishNetSpawnAdapter.TryRollbackSpawn(link.Instance.gameObject, out cleanup))
                {
                    error += cleanup + " ";
                    LatchMinionPersistenceRollbackFailure(cleanup, transaction.SessionToken);
                }
            }
            return error.Length == 0;
        }

        /// <summary>
        /// Encodes the minions that must be saved apart from any living owner checkpoint. A minion
        /// qualifies if its policy is Persist and its owner is not a persisted living owner, or the
        /// owner is in the excluded child set.
        /// </summary>
        private BossSaveJsonObject CaptureOrphanMinionsForPersistence()
        {
            var now = CurrentServerTime;
            // Owners in this set are treated as not persisted even when they are alive, so their
            // Persist minions are still saved as orphans.
            var excludedChildren = _ownership.GetPersistenceExcludedRegisteredChildEncounterIds(now);
            return OwnedMinionCheckpointCodec.EncodeMany(
                _ownership.CaptureAllMinionCheckpoints(now)
                    .Where(record =>
                    {
                        if (record.CleanupPolicy != MinionCleanupPolicy.Persist)
                        {
                            return false;
                        }
                        if (HasPersistedLivingMinionOwner(record.OwnerEncounterId, now) &&
                            !excludedChildren.Contains(record.OwnerEncounterId))
                        {
                            return false;
                        }
                        BossDefinition owner;
                        // Orphans are kept only for owners whose committed definition uses
                        // LivingEncounterRestoreV1 mode.
                        return BossRegistry.TryGetCommitted(record.OwnerBossId, out owner) &&
                            owner.Persistence.Mode == BossPersistenceMode.LivingEncounterRestoreV1;
                    }));
        }

        /// <summary>
        /// An owner counts as persisted only if it is registered, alive and spawned, and its native
        /// time remaining is unknown or above zero. An owner with exactly 0.0 remaining is not
        /// persisted, so its minions become orphans.
        /// </summary>
        private bool HasPersistedLivingMinionOwner(string encounterId, double now)
        {
            LiveEncounter owner;
            if (!_liveEncounters.TryGetValue(encounterId, out owner) ||
                owner.Controller == null || !owner.Controller.IsAlive || !owner.Controller.IsSpawned)
            {
                return false;
            }
            var captured = owner.Controller.CaptureNativeTimeRemaining(now);
            return !captured.HasValue || captured.Value > 0.0;
        }

        /// <summary>
        /// Validates a whole save before restore: each live record must decode, the live set must
        /// pass the ownership graph check, and orphan records must not conflict with it.
        /// </summary>
        internal static void ValidateMinionPersistenceEnvelope(
            BossSaveJsonArray liveRecords,
            BossSaveJsonObject orphanRecords)
        {
            if (liveRecords == null || liveRecords.Items.Count > BossSaveDocumentCodec.MaxLiveRecords)
            {
                throw new InvalidOperationException("The complete living save envelope exceeds its bounded capacity.");
            }
            var checkpoints = new List<BossLivingCheckpoint>();
            foreach (var item in liveRecords.Items)
            {
                BossLivingCheckpoint checkpoint;
                string error;
                if (!BossLivingCheckpointCodec.TryDecode(item, out checkpoint, out error) || checkpoint == null)
                {
                    throw new InvalidOperationException("The complete living save envelope contains an unsupported checkpoint: " + error);
                }
                checkpoints.Add(checkpoint);
            }
            ValidateRegisteredMinionGraph(checkpoints);
            // The live encounter ids and the live minions' resource and child ids seed the
            // uniqueness checks for orphans.
            var liveIds = new HashSet<string>(checkpoints.Select(value => value.Encounter.Snapshot.EncounterId), StringComparer.Ordinal);
            var liveMinions = checkpoints.SelectMany(ReadMinions).ToArray();
            var resourceIds = new HashSet<string>(liveMinions.Select(value => value.ResourceId), StringComparer.Ordinal);
            var childIds = new HashSet<string>(liveMinions.Where(value => value.ChildEncounterId != null)
                .Select(value => value.ChildEncounterId), StringComparer.Ordinal);
            if (orphanRecords == null)
            {
                return;
            }
            foreach (var orphan in OwnedMinionCheckpointCodec.DecodeMany(orphanRecords))
            {
                // An orphan must have the Persist policy, its owner must not be a saved live
                // encounter, and its resource id must be new across live minions and earlier
                // orphans.
                if (orphan.CleanupPolicy != MinionCleanupPolicy.Persist ||
                    liveIds.Contains(orphan.OwnerEncounterId) || !resourceIds.Add(orphan.ResourceId))
                {
                    throw new InvalidOperationException("An orphan resource conflicts with the complete living save envelope.");
                }
                // An orphan's child must be one of the saved live encounters and must not be
                // claimed by any live minion or earlier orphan.
                if (orphan.ChildEncounterId != null &&
                    (!liveIds.Contains(orphan.ChildEncounterId) || !childIds.Add(orphan.ChildEncounterId)))
                {
                    throw new InvalidOperationException("An orphan registered child is absent or already owned by another resource.");
                }
                if (orphan.ChildEncounterId != null)
                {
                    // Single cannot fail here, because the child id was just confirmed among the
                    // live ids, which are unique after the graph check.
                    var child = checkpoints.Single(value => value.Encounter.Snapshot.EncounterId == orphan.ChildEncounterId);
                    if (child.Marker.BossId != orphan.Recipe.RegisteredBossId ||
                        child.Marker.TemplateItemId != orphan.NativeItemId)
                    {
                        throw new InvalidOperationException("An orphan minion reference does not match the exact child boss template.");
                    }
                }
            }
        }

        /// <summary>
        /// Restores ownerless saved minions in their own restore graph. Every record is validated
        /// before any instance is created, then each is restored, tracked and published together.
        /// Any failure undoes them all and returns false.
        /// </summary>
        private bool RestoreOrphanMinionsForPersistence(BossSaveJsonObject records, out string error)
        {
            error = string.Empty;
            var restored = new List<RestoredMinionLink>();
            var graph = new LivingRestoreGraph(_encounterSessionToken);
            try
            {
                var checkpoints = OwnedMinionCheckpointCodec.DecodeMany(records);
                foreach (var record in checkpoints)
                {
                    // The owner must be neither live nor pending restore. Otherwise the minion
                    // would be restored twice, once through its owner and once as an orphan.
                    if (record.CleanupPolicy != MinionCleanupPolicy.Persist ||
                        _liveEncounters.ContainsKey(record.OwnerEncounterId) ||
                        _pendingLivingRecords.Any(value => value.Encounter.Snapshot.EncounterId == record.OwnerEncounterId))
                    {
                        throw new InvalidOperationException("An orphan minion checkpoint is not an ownerless Persist resource.");
                    }
                    ValidateMinionContent(record);
                }

                foreach (var record in checkpoints)
                {
                    bool spawnedNative;
                    var instance = RestoreMinionInstance(record, graph, out spawnedNative);
                    RequireCurrentRestoreGraph(graph);
                    restored.Add(new RestoredMinionLink(record, instance, spawnedNative));
                    BossDefinition owner;
                    // The minion limit comes from the owner's committed definition, and an owner
                    // boss that is no longer registered fails the restore.
                    if (!BossRegistry.TryGetCommitted(record.OwnerBossId, out owner) ||
                        !_ownership.TryTrackRestoredOrphan(instance, record, owner.Encounter.MaximumOwnedMinions, CurrentServerTime, out error))
                    {
                        throw new InvalidOperationException("Orphan minion ownership restore failed: " + error);
                    }
                }
                // Publication is the last step, so nothing in the graph is published unless every
                // orphan was restored and tracked.
                if (!TryPublishRestoredGraph(graph, out error))
                {
                    throw new InvalidOperationException(error);
                }
            }
            catch (Exception exception)
            {
                error = exception.Message;
                foreach (var link in restored)
                {
                    // If the session changed, cleanup stops immediately and the graph is not
                    // rolled back.
                    if (!IsCurrentRestoreGraph(graph))
                    {
                        return false;
                    }
                    _ownership.ForgetRestoredMinion(link.Record.ResourceId);
                    string cleanup;
                    if (link.SpawnedNative && !FishNetSpawnAdapter.TryRollbackSpawn(link.Instance.gameObject, out cleanup))
                    {
                        error += " " + cleanup;
                        LatchMinionPersistenceRollbackFailure(cleanup, graph.SessionToken);
                    }
                }
                // Graph rollback runs after the individual links are undone, and it may add its
                // own text to the error.
                RollbackRestoredGraph(graph, ref error);
                return false;
            }
            CompleteRestoredGraph(graph);
            return true;
        }

        /// <summary>
        /// Reports zero while the current runtime has a frozen persistence time, so server-clock
        /// time stops during that freeze. Otherwise it reports Unity's time scale, and zero also
        /// when no runtime context exists.
        /// </summary>
        internal static float ServerClockTimeScale
        {
            get
            {
                var current = BossRuntimeContext.Current;
                return current != null && current._persistenceFrozenTime.HasValue ? 0.0f : UnityEngine.Time.timeScale;
            }
        }

        /// <summary>
        /// Capture is allowed only on a started server after both native and living persistence
        /// loads finished and a world context is bound.
        /// </summary>
        internal bool CanCaptureBeforeTransportStop
        {
            get
            {
                return InstanceFinder.IsServerStarted && _nativePersistenceLoadCompleted &&
                    _livingPersistenceLoadCompleted && _persistenceWorld != null;
            }
        }

        /// <summary>
        /// Returns the saved marker for a boss item, or null when the item is not a committed boss
        /// or its definition disables persistence. A marker is created once per item and keeps its
        /// specimen and identity fields. Its scales, visibility and visual nodes are refreshed on
        /// every capture.
        /// </summary>
        internal BossSavedItemMarker CapturePersistentItem(global::Item item, byte templateItemId)
        {
            var persistent = item.GetComponent<BossPersistentItem>();
            var metadata = item.GetComponent<BossMetadata>();
            // An item with a rejected marker, or with a marker but no metadata, keeps its existing
            // marker unchanged.
            if (persistent?.Marker != null && (persistent.Rejected || metadata == null))
            {
                return persistent.Marker;
            }
            BossDefinition definition;
            if (metadata == null || !BossRegistry.TryGetCommitted(metadata.BossId, out definition))
            {
                return null;
            }
            var runtime = item.GetComponent<BossRuntimeController>();
            // An initialized controller's definition replaces the registry one, so the digest and
            // persistence mode follow the definition the live boss is actually running.
            if (runtime != null && runtime.IsInitialized)
            {
                definition = runtime.Definition;
            }
            if (definition.Persistence.Mode == BossPersistenceMode.None)
            {
                return null;
            }
            // The persistence component is added only when capture will produce a marker.
            if (persistent == null) persistent = item.gameObject.AddComponent<BossPersistentItem>();
            var anchor = item.transform.Find("VisualAnchor");
            var scale = item.transform.localScale;
            var visualScale = anchor == null ? Vector3.one : anchor.localScale;
            var marker = persistent.Marker ?? new BossSavedItemMarker
            {
                SpecimenId = Guid.NewGuid().ToString("N"),
                WorldId = _persistenceWorld?.WorldId ?? Guid.NewGuid().ToString("N"),
                BossId = definition.Id,
                ContentVersion = definition.ContentVersion,
                DefinitionDigest = PersistenceDigest(definition),
                SessionSettings = runtime?.SessionSettings ?? Array.Empty<BossSessionSettingValue>(),
                TemplateItemId = templateItemId
            };
            marker.RootScaleX = scale.x;
            marker.RootScaleY = scale.y;
            marker.RootScaleZ = scale.z;
            marker.VisualScaleX = visualScale.x;
            marker.VisualScaleY = visualScale.y;
            marker.VisualScaleZ = visualScale.z;
            // With no VisualAnchor child, visual scale is one and the visual counts as active.
            marker.VisualActive = anchor == null || anchor.gameObject.activeSelf;
            CapturePersistentVisualNodes(marker, definition, anchor);
            persistent.Marker = marker;
            _persistentItems.Add(persistent);
            return marker;
        }

        /// <summary>
        /// Builds a manifest for this single definition and takes its digest, so the saved digest
        /// comes from the same computation as the manifest.
        /// </summary>
        private string PersistenceDigest(BossDefinition definition)
        {
            return BossManifestBuilder.Build(new[] { definition }).Definitions[0].DefinitionDigest;
        }

        /// <summary>
        /// Attaches a loaded marker to a native item and registers it as persistent. The item must
        /// have a NetworkObject, which is set to destroy on despawn.
        /// </summary>
        internal void RestorePersistentItem(global::Item item, BossSavedItemMarker marker)
        {
            var network = item.GetComponent<NetworkObject>();
            if (network == null)
            {
                throw new InvalidOperationException("A persistent trophy must have a native NetworkObject.");
            }
            network.SetDefaultDespawnType(DespawnType.Destroy);
            var persistent = item.GetComponent<BossPersistentItem>() ?? item.gameObject.AddComponent<BossPersistentItem>();
            // Reapplying the same specimen is allowed, but a second, different specimen on one
            // item throws.
            if (persistent.Marker != null && persistent.Marker.SpecimenId != marker.SpecimenId)
            {
                throw new InvalidOperationException("A native item was assigned two different persistent specimen identities.");
            }
            persistent.Marker = marker;
            _persistentItems.Add(persistent);
        }

        /// <summary>
        /// The first call binds the world context, and later calls must pass the very same instance
        /// or they throw.
        /// </summary>
        internal void BindPersistenceSaveContext(BossNativeSaveBridge.WorldContext context)
        {
            if (_persistenceWorld == null)
            {
                _persistenceWorld = context;
                return;
            }
            if (!ReferenceEquals(_persistenceWorld, context))
            {
                throw new InvalidOperationException("The selected native save does not belong to the active persistence world.");
            }
        }

        /// <summary>
        /// Applies restored encounter state on a client only, using values received through the
        /// network protocol. The duration is applied once per controller, and marker scales are
        /// applied on every call.
        /// </summary>
        internal void ApplyRestoredClientState(BossRuntimeController controller, string encounterId)
        {
            double? duration;
            // This returns on a started server, when no protocol exists, or when the protocol has
            // no restored duration for this encounter.
            if (InstanceFinder.IsServerStarted || _networkProtocol == null ||
                !_networkProtocol.TryGetRestoredDuration(encounterId, out duration))
            {
                return;
            }
            if (!controller.IsRestoredEncounter)
            {
                // The encounter is marked restored even when the duration is null, so a later call
                // does not reapply it.
                controller.MarkRestoredEncounter(duration);
                if (duration.HasValue)
                {
                    // The native boss duration and timer are set only when a duration exists.
                    NativeBossDuration.SetValue(controller.Creature, (float)duration.Value);
                    BossManagerInitializeBossFightPatch.RefreshPromotedBossTimerForLateJoin(
                        controller.Creature,
                        controller.Definition,
                        true);
                }
            }
            BossSavedItemMarker marker;
            if (_networkProtocol.TryGetRestoredMarker(encounterId, out marker))
            {
                ApplyPersistentScales(controller.transform, marker);
            }
        }

        /// <summary>
        /// Checks that a saved marker can be restored against the current content, in order: a
        /// prepared prefab and committed definition exist, persistence is enabled, the saved
        /// definition resolves, and the template item id matches. It returns true only when no step
        /// set an error.
        /// </summary>
        private bool TryValidatePersistentContent(
            BossSavedItemMarker marker,
            out PreparedBossPrefab prepared,
            out string error)
        {
            prepared = null;
            error = string.Empty;
            BossDefinition current;
            if (!_prepared.TryGetValue(marker.BossId, out prepared) ||
                !BossRegistry.TryGetCommitted(marker.BossId, out current))
            {
                error = "Matching boss content is unavailable.";
            }
            else if (current.Persistence.Mode == BossPersistenceMode.None)
            {
                error = "The content author disabled persistence for this definition.";
            }
            else
            {
                BossDefinition savedDefinition;
                // A resolve failure returns its own error at once, so the template id check is
                // skipped.
                if (!TryResolveSavedDefinition(marker, out savedDefinition, out error))
                {
                    return false;
                }
                if (prepared.Creature.GetComponent<global::Item>().ID != marker.TemplateItemId)
                {
                    error = "The saved native template ItemID differs from the registered boss template.";
                }
            }
            return error.Length == 0;
        }

        /// <summary>
        /// Resolves the marker's boss, version, digest and session settings into a definition,
        /// turning any exception into a false result with its message.
        /// </summary>
        private static bool TryResolveSavedDefinition(
            BossSavedItemMarker marker,
            out BossDefinition definition,
            out string error)
        {
            try
            {
                definition = BossSavedSessionSettings.Resolve(
                    marker.BossId,
                    marker.ContentVersion,
                    marker.DefinitionDigest,
                    marker.SessionSettings);
                error = string.Empty;
                return true;
            }
            catch (Exception exception)
            {
                definition = null;
                error = exception.Message;
                return false;
            }
        }
    }
}
