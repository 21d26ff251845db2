/*
 * Tears down encounters, publishes encounter state, runs minion, visual and audio actions,
 * disposes the runtime, and undoes an initial spawn that failed. On the server, PublishSnapshot
 * pushes each authoritative snapshot to the controller and then to the network. On clients,
 * replicated snapshots arrive through ApplyReplicatedSnapshot. Both paths reach
 * PublishInstanceReady, which raises the spawned or restored event at most once per controller.
 * CreateAuthority stamps each state change with the encounter's identity, the current tick and the
 * current time. RollbackInitialSpawn runs isolated cleanup steps, each gated on the session token,
 * and finishes through AdvanceToCleanup; if any step fails, _spawnRollbackError blocks further
 * spawning.
 */
using FishNet;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace BelteTra.BossMaker.Runtime
{
    internal sealed partial class BossRuntimeServices : IBossRegistrationRuntime, IBossSpawnRuntime, IBossInstanceRuntime, IBossHookRuntime, IDisposable, IBossDebugSpawnRuntime
    {
        /// <summary>
        /// Walks the lifecycle forward until it reaches Cleanup. It then claims the cleanup
        /// execution, clears owned resources, releases the encounter reservation and, if asked,
        /// drops the encounter from the live table and the network cache.
        /// </summary>
        private void AdvanceToCleanup(LiveEncounter encounter, bool forgetEncounter)
        {
            // The lifecycle needs at most three transitions to reach Cleanup (Preparing,
            // Aborted, Rewards, Cleanup), and a fourth pass sees Cleanup and stops. A
            // refused transition returns before any cleanup, and a state not listed here leaves
            // the loop so the check below returns.
            for (var guard = 0; guard < 4; guard++)
            {
                switch (encounter.State.Snapshot.Lifecycle)
                {
                    case EncounterLifecycleState.Preparing:
                    case EncounterLifecycleState.Active:
                        if (!TryTransition(encounter, EncounterLifecycleState.Aborted)) return;
                        break;
                    case EncounterLifecycleState.Aborted:
                        if (!TryTransition(encounter, EncounterLifecycleState.Rewards)) return;
                        break;
                    case EncounterLifecycleState.Rewards:
                        if (!TryTransition(encounter, EncounterLifecycleState.Cleanup)) return;
                        break;
                    case EncounterLifecycleState.Cleanup:
                        // Setting guard to 4 ends the loop, because the increment makes it 5 and
                        // the loop condition then fails.
                        guard = 4;
                        break;
                }
            }

            var cleanupSnapshot = encounter.State.Snapshot;
            // Any lifecycle other than Cleanup here means the loop stopped short, so none of the
            // cleanup side effects below run.
            if (cleanupSnapshot.Lifecycle != EncounterLifecycleState.Cleanup) return;
            var cleanupClaim = encounter.State.TryClaimExecution(
                EncounterExecutionKind.Cleanup,
                cleanupSnapshot.Sequence,
                "cleanup",
                CreateAuthority(cleanupSnapshot));
            // A replay claim means cleanup was already claimed for this sequence. Ownership
            // cleanup is skipped on a replay, but the reservation release below is still
            // attempted.
            if (!cleanupClaim.IsGranted && !cleanupClaim.IsReplay)
            {
                _log.Error($"Cleanup claim for '{cleanupSnapshot.EncounterId}' failed: {cleanupClaim.Code}: {cleanupClaim.Message}");
                return;
            }
            if (cleanupClaim.IsGranted)
                _ownership.CleanupEncounter(cleanupSnapshot.EncounterId);
            var releaseResult = _encounterReservations.Release(
                cleanupSnapshot.EncounterId,
                encounter.RequestKey,
                CreateAuthority(cleanupSnapshot));
            if (!releaseResult.Succeeded)
            {
                _log.Error($"Encounter reservation '{cleanupSnapshot.EncounterId}' could not be released: {releaseResult.Code}: {releaseResult.Message}");
                return;
            }
            // With forgetEncounter false, the live entry and the network cache entry are kept.
            // RollbackInitialSpawn removes them itself in its finally block, and only when the
            // entry is still the same object.
            if (forgetEncounter)
            {
                _networkProtocol?.TryForgetEncounter(cleanupSnapshot.EncounterId);
                _liveEncounters.Remove(cleanupSnapshot.EncounterId);
            }
        }

        private void PublishSnapshot(LiveEncounter encounter)
        {
            // Until the initial publication commits, or once a rollback has set Aborting, nothing
            // is pushed, so neither the controller nor clients see a provisional encounter.
            if (!encounter.InitialPublication.IsCommitted || encounter.Aborting) return;
            var snapshot = encounter.State.Snapshot;
            // The controller receives the snapshot before PublishInstanceReady runs, so that
            // method's revision check compares against this same snapshot.
            encounter.Controller?.SetAuthoritativeSnapshot(snapshot, true);
            // The first snapshot past Preparing raises the spawn event for an initialized
            // controller.
            if (encounter.Controller != null && encounter.Controller.IsInitialized
                && !encounter.Controller.SpawnEventPublished && snapshot.Lifecycle != EncounterLifecycleState.Preparing)
                PublishInstanceReady(encounter.Controller, snapshot, authoritative: true);
            // Network publication needs a spawned controller. A failure is logged rather than
            // thrown, so local state stays applied.
            if (_networkProtocol == null || encounter.Controller == null || !encounter.Controller.IsSpawned) return;
            if (!_networkProtocol.TryPublishSnapshot(encounter.Controller.NetworkObject, snapshot, out var error))
                _log.Error($"Encounter snapshot {snapshot.EncounterId}@{snapshot.Revision} could not be published: {error}");
        }

        /// <summary>
        /// Client-side handler for snapshots received from the network protocol.
        /// </summary>
        private void ApplyReplicatedSnapshot(EncounterStateSnapshot snapshot)
        {
            // A server never applies replicated snapshots, and a snapshot without a network object
            // id cannot be matched to any controller.
            if (InstanceFinder.IsServerStarted || snapshot.NetworkObjectId == null) return;
            foreach (var controller in _instances.Values)
            {
                // Scans registered controllers for a matching ObjectId. Only the first match is
                // handled, because the method returns after it whether or not applying succeeded.
                if (controller == null || controller.NetworkObject.ObjectId != snapshot.NetworkObjectId.Value) continue;
                try
                {
                    // The first snapshot for a controller is applied with the flag false and then
                    // raises the ready event, which replays the initial presentation. Every later
                    // snapshot passes true.
                    if (!controller.SpawnEventPublished)
                    {
                        controller.ApplyReplicatedSnapshot(snapshot, false);
                        PublishInstanceReady(controller, snapshot, authoritative: false);
                    }
                    else controller.ApplyReplicatedSnapshot(snapshot, true);
                }
                catch (Exception exception)
                {
                    // The exception is logged and swallowed, so one bad snapshot does not escape
                    // the network event handler.
                    _log.Error(exception, $"Client presentation rejected encounter snapshot '{snapshot.EncounterId}'.");
                }
                return;
            }
        }
        /// <summary>
        /// Raises the spawn or restore event for a controller exactly once, then publishes its
        /// current state or replays its initial presentation.
        /// </summary>
        private void PublishInstanceReady(BossRuntimeController controller, EncounterStateSnapshot snapshot, bool authoritative)
        {
            if (controller.SpawnEventPublished) return;
            // On the authoritative path, the encounter must still be in the live table, committed
            // and not aborting. Otherwise the event is held back and a later publication can raise
            // it.
            if (authoritative &&
                (!_liveEncounters.TryGetValue(controller.EncounterId, out var encounter) ||
                 !encounter.InitialPublication.IsCommitted || encounter.Aborting)) return;

            // The flag is set before any event is raised, so a callback that re-enters this method
            // returns at the first check instead of raising the event twice.
            controller.MarkSpawnEventPublished();
            // The fallback boss bar is only registered on a running client, when the definition
            // requests one and the creature has no boss type of its own.
            if (controller.Definition.ShowBossBar && InstanceFinder.IsClientStarted && controller.Creature.BossType == BossType.None)
                _bossBar.Register(controller);
            // A client has no IsRestoredEncounter state of its own to rely on, so it also asks the
            // protocol whether a restored duration was recorded for this encounter.
            if (controller.IsRestoredEncounter || (!authoritative && _networkProtocol?.TryGetRestoredDuration(snapshot.EncounterId, out _) == true))
                BossEvents.RaiseRestored(controller.Handle);
            else BossEvents.RaiseSpawned(controller.Handle);

            // Event callbacks may destroy or withdraw the handle; never replay
            // presentation against a destroyed or withdrawn handle.
            if (controller == null || !controller.IsSpawned || !controller.SpawnEventPublished) return;
            if (authoritative)
            {
                // If a callback killed the boss or applied a newer revision, this older snapshot
                // is not announced as the current state.
                if (!controller.IsAlive || controller.EncounterState?.Revision != snapshot.Revision) return;
                BossEvents.RaiseEncounterStateChanged(controller.Handle, snapshot, isAuthoritative: true);
                controller.PublishCurrentHookState(true);
            }
            else controller.ReplayInitialReplicatedPresentation();
        }

        /// <summary>
        /// Shorthand that uses the snapshot's own sequence and no target entity.
        /// </summary>
        private EncounterAuthorityContext CreateAuthority(EncounterStateSnapshot snapshot)
        {
            return CreateAuthority(snapshot, snapshot.Sequence, null);
        }

        private EncounterAuthorityContext CreateAuthority(
            EncounterStateSnapshot snapshot,
            long sequence,
            EncounterEntityReference target,
            double? serverTime = null)
        {
            // Contexts built here always claim server authority. The source entity is built from
            // the encounter id and its network object id, and the tick and time are read at the
            // moment of the call.
            return new EncounterAuthorityContext(
                isServer: true,
                snapshot.EncounterId,
                snapshot.DeterministicSeed,
                sequence,
                CurrentServerTick,
                serverTime ?? CurrentServerTime,
                new EncounterEntityReference(snapshot.EncounterId, snapshot.NetworkObjectId),
                target);
        }

        /// <summary>
        /// Reads the FishNet tick. Any exception, such as no active network manager, yields 0.
        /// </summary>
        private static long CurrentServerTick
        {
            get
            {
                try { return InstanceFinder.TimeManager.Tick; }
                catch { return 0L; }
            }
        }

        /// <summary>
        /// Reads a static context, so it works from anywhere, including classes that hold no
        /// runtime reference.
        /// </summary>
        internal static double CurrentServerTime
        {
            get
            {
                try 
                {
                    if (InstanceFinder.IsServerStarted)
                    {
                        // A frozen persistence time overrides everything else. Otherwise the
                        // uptime is clamped to zero or more and the persistence offset is added,
                        // e.g. an uptime of 120 with an offset of 30 gives 150.
                        return BossRuntimeContext.Current?._persistenceFrozenTime ??
                            Math.Max(0d, InstanceFinder.TimeManager.ServerUptime) +
                            (BossRuntimeContext.Current?._persistenceTimeOffset ?? 0d);
                    }
                    // Clients use the protocol's presentation time, or 0 when there is no runtime
                    // or protocol.
                    return BossRuntimeContext.Current?._networkProtocol?.PresentationServerTime ?? 0d;
                }
                catch { return 0d; }
            }
        }

        /// <summary>
        /// Spawns up to action.Count minions around the boss, honouring a live budget per action.
        /// Placement and identities derive from the boss's deterministic seed, and every spawned
        /// minion is handed to ownership tracking.
        /// </summary>
        private BossActionRuntimeOutcome SpawnMinions(
            BossRuntimeController controller,
            string phaseId,
            string abilityId,
            SpawnMinionsAction action,
            string actionId,
            int actionOrdinal,
            long spawnedSequence,
            Transform target,
            bool exitAction)
        {
            // The scope key counts live minions per action. A phase action at ordinal 2 gives
            // "phase:P:2" or "phase-exit:P:2", and an ability action gives "ability:A:2".
            var actionScope = abilityId.Length == 0
                ? (exitAction ? "phase-exit:" : "phase:") + phaseId + ":" + actionOrdinal.ToString(CultureInfo.InvariantCulture)
                : "ability:" + abilityId + ":" + actionOrdinal.ToString(CultureInfo.InvariantCulture);
            // Example: a maximum of 5 alive with 3 already alive leaves 2, so a Count of 4 becomes
            // 2. If more than the maximum are alive, Math.Max clamps the result to 0.
            var remainingFromAction = Math.Max(0, action.MaxAliveFromThisAction - _ownership.CountMinions(controller.EncounterId, actionScope));
            var actualCount = Math.Min(action.Count, remainingFromAction);
            if (actualCount <= 0)
                return BossActionRuntimeOutcome.Skipped(BossActionResultCode.BudgetExceeded, "The minion action's live-scope budget is exhausted.");
            // Ability streams include spawnedSequence, so each cast derives different seeds and
            // encounter ids. Phase streams only vary between entry and exit, where exit adds the
            // action id.
            var eventStream = abilityId.Length == 0 ? (exitAction ? phaseId + "/exit/" + actionId : phaseId) : phaseId + "/" + abilityId + "/" + spawnedSequence.ToString();
            var timelineSeed = PhaseActionIdentity.CreateActionSeed(controller.DeterministicSeed, eventStream, actionOrdinal);
            // The formation is planned from the derived seed, the boss position and the boss's
            // forward direction. One slot is produced for each minion in actualCount.
            var formation = DeterministicSpawnFormationPlanner.Plan(action.Formation, actualCount, action.SpawnRadius, timelineSeed, controller.transform.position, controller.transform.forward);
            var minionsSpawned = 0;
            var placementSkipped = 0;
            for (var index = 0; index < actualCount; index++)
            {
                // Each minion index gets its own seed. A failed placement is counted and skipped
                // without attempting a spawn.
                if (!_placement.TryResolve(action.Placement, formation[index], controller.transform.position, controller.transform, target,
                    PhaseActionIdentity.CreateMinionSeed(controller.DeterministicSeed, eventStream, actionOrdinal, index), out var pose, out var poseError))
                {
                    placementSkipped++;
                    _log.Warning($"Minion placement for '{controller.BossId}' failed closed: {poseError}");
                    continue;
                }
                NetworkObject spawned = null;
                // A registered boss id takes precedence over a template. It goes through the full
                // TrySpawn path with an encounter id and seed derived per index.
                if (!string.IsNullOrEmpty(action.RegisteredBossId))
                {
                    var result = TrySpawn(new BossSpawnRequest
                    {
                        BossId = action.RegisteredBossId,
                        Position = pose.Position,
                        Rotation = pose.Rotation,
                        EncounterId = PhaseActionIdentity.CreateMinionEncounterId(controller.EncounterId, controller.BossId, eventStream, actionOrdinal, index),
                        DeterministicSeed = PhaseActionIdentity.CreateMinionSeed(controller.DeterministicSeed, eventStream, actionOrdinal, index)
                    });
                    // Handle may be null on failure, in which case spawned stays null and the
                    // minion is skipped below.
                    spawned = result.Handle?.NetworkObject as NetworkObject;
                    if (!result.Success) _log.Warning($"Registered minion spawn failed: {result.FailureReason}: {result.Message}");
                }
                else if (action.TemplateName != null && _discovery.Templates.TryGetValue(action.TemplateName, out var template))
                {
                    if (_spawn.TrySpawn(template.gameObject, pose.Position, pose.Rotation, configureBeforeSpawn: null, out var instance, out var spawnError) && instance != null)
                    {
                        spawned = instance.GetComponent<NetworkObject>();
                    }
                    else
                    {
                        _log.Warning("Vanilla minion spawn failed: " + spawnError);
                        // A failed template spawn may leave a partial instance. If rolling it back
                        // fails, _spawnRollbackError is set and the loop stops spawning for this
                        // action.
                        if (!FishNetSpawnAdapter.TryRollbackSpawn(instance, out var rollbackError))
                        {
                            _spawnRollbackError = "Boss spawning is blocked until the session is restarted: " + rollbackError;
                            _log.Error(_spawnRollbackError);
                            break;
                        }
                    }
                }
                else _log.Warning($"Minion template '{action.TemplateName}' is unavailable.");

                // Any path that produced no network object moves on to the next index without
                // touching ownership.
                if (spawned == null) continue;
                // Ownership enforces both the encounter-wide minion cap and this action's cap. On
                // rejection the spawned object is rolled back, and a failed rollback stops the
                // loop as above.
                if (!_ownership.TryTrackMinion(controller, spawned, action.GroupId, phaseId, abilityId, actionScope, action.CleanupPolicy, action.LifetimeSeconds,
                    controller.Definition.Encounter.MaximumOwnedMinions, action.MaxAliveFromThisAction, spawnedSequence, CurrentServerTime, out var trackingError, action))
                {
                    _log.Warning($"Minion ownership rejected for '{controller.BossId}': {trackingError}");
                    if (!FishNetSpawnAdapter.TryRollbackSpawn(spawned.gameObject, out var rollbackError))
                    {
                        _spawnRollbackError = "Boss spawning is blocked until the session is restarted: " + rollbackError;
                        _log.Error(_spawnRollbackError);
                        break;
                    }
                    continue;
                }
                minionsSpawned++;
            }
            // The outcome is Applied if at least one minion was retained, even when others failed.
            if (minionsSpawned > 0)
                return BossActionRuntimeOutcome.Applied($"Spawned {minionsSpawned} of {actualCount} requested minions.", actualCount, minionsSpawned, minionsSpawned);
            // Example with 3 requested: 3 placement failures give Skipped with
            // PlacementUnavailable, while 2 placement failures plus 1 failed spawn give Failed.
            return placementSkipped == actualCount
                ? BossActionRuntimeOutcome.Skipped(BossActionResultCode.PlacementUnavailable, "No requested minion placement could be verified.")
                : BossActionRuntimeOutcome.Failed(BossActionResultCode.ExecutionFailed, "No minion could be spawned and retained by ownership.");
        }

        /// <summary>
        /// Runs on the instance before it is network-spawned, so the encounter id, seed and grace
        /// period are set before publication. It throws when the metadata or controller component
        /// is missing.
        /// </summary>
        private static void ConfigureBossBeforeNetworkSpawn(GameObject instance, string encounterId, int deterministicSeed, float introductionGraceSeconds)
        {
            var metadata = instance.GetComponent<BossMetadata>();
            var controller = instance.GetComponent<BossRuntimeController>();
            if (metadata == null || controller == null)
                throw new InvalidOperationException("Spawned boss is missing BossMakerAPI metadata or controller before network publication.");
            metadata.SetEncounterId(encounterId);
            controller.ConfigureSpawn(encounterId, deterministicSeed, introductionGraceSeconds);
        }

        private void ToggleVisual(BossRuntimeController controller, ToggleVisualNodeAction action)
        {
            // Resolves a path relative to the visual anchor. A controller without an anchor is
            // reported the same way as a missing node.
            var node = controller.VisualAnchor?.Find(action.RelativeTransformPath);
            if (node == null)
            {
                _log.Warning($"Visual node '{action.RelativeTransformPath}' was not found on '{controller.BossId}'.");
                return;
            }
            node.gameObject.SetActive(action.Enabled);
        }

        private void ScaleVisual(BossRuntimeController controller, SetVisualScaleAction action)
        {
            if (controller.VisualAnchor == null) return;
            // Multiplies the current scale, so repeated actions compound, e.g. 1 × 2 × 2 = 4. Each
            // axis must stay finite and within MaximumVisualScaleMagnitude.
            var next = controller.VisualAnchor.localScale * action.ScaleMultiplier;
            if (IsFinite(next) &&
                Math.Abs(next.x) <= MaximumVisualScaleMagnitude &&
                Math.Abs(next.y) <= MaximumVisualScaleMagnitude &&
                Math.Abs(next.z) <= MaximumVisualScaleMagnitude)
                controller.VisualAnchor.localScale = next;
            else _log.Warning($"Visual scale action for '{controller.BossId}' would leave safe finite bounds; action ignored.");
        }

        private static GameObject PlayAudio(BossRuntimeController controller, PlayAudioAction action)
        {
            if (action.Clip == null) return null;
            // The audio object is placed at the boss position but not parented to it, so the sound
            // stays where the boss was when it started.
            var audioObject = new GameObject("BossMakerAPI.PhaseAudio") { transform = { position = controller.transform.position } };
            var source = audioObject.AddComponent<AudioSource>();
            source.clip = action.Clip;
            source.volume = action.Volume;
            source.spatialBlend = action.SpatialBlend;
            source.Play();
            // The object is destroyed 0.1 seconds after the clip ends, with a floor of 0.1
            // seconds.
            Object.Destroy(audioObject, Math.Max(0.1f, action.Clip.length + 0.1f));
            return audioObject;
        }

        /// <summary>
        /// Instantiates a visual effect positioned from the boss or from resolved ability geometry.
        /// Returns null when there is no prefab.
        /// </summary>
        private static GameObject SpawnEffect(
            BossRuntimeController controller,
            SpawnVisualEffectAction action,
            ResolvedAbilityGeometry? geometry)
        {
            if (action.Prefab == null) return null;
            var position = controller.transform.position;
            var direction = controller.transform.forward;
            // Without geometry, the boss position and forward direction are used. GeometryCenter
            // is origin + direction × Primary, e.g. origin (0,0,0), direction (0,0,1) and Primary
            // 4 give (0,0,4). Any other anchor keeps the boss position.
            if (geometry is { } resolved)
            {
                direction = resolved.Direction;
                position = action.Anchor switch
                {
                    BossVisualEffectAnchor.DeclaredOrigin => resolved.Origin,
                    BossVisualEffectAnchor.PrimaryTarget => resolved.TargetPosition,
                    BossVisualEffectAnchor.GeometryCenter => resolved.Origin + resolved.Direction * resolved.Primary,
                    _ => position
                };
            }
            // The direction is flattened to the horizontal plane. A direction that is nearly
            // vertical or zero falls back to world forward, so LookRotation always receives a
            // usable vector.
            direction.y = 0f;
            if (direction.sqrMagnitude <= 0.000001f) direction = Vector3.forward;

            var rotation = action.AlignToAbilityDirection
                ? Quaternion.LookRotation(direction.normalized, Vector3.up)
                : Quaternion.identity;
            // The local Euler angles apply after alignment, and the offset is rotated into that
            // frame. With alignment, an offset of (0,0,1) moves the effect one unit along the
            // ability direction.
            rotation *= Quaternion.Euler(action.LocalEulerAngles);
            position += rotation * action.LocalOffset;

            // Only a Center anchor with ParentToBoss attaches the effect to the visual anchor. A
            // null anchor leaves it at the root.
            var parent = action.Anchor == BossVisualEffectAnchor.Center && action.ParentToBoss ? controller.VisualAnchor : null;
            var effect = UnityEngine.Object.Instantiate(action.Prefab, position, rotation, parent);
            // Scales the prefab's own scale component by component rather than replacing it.
            effect.transform.localScale = Vector3.Scale(effect.transform.localScale, action.LocalScale);
            // A lifetime of 0 or less means the effect is never destroyed here.
            if (action.Lifetime > 0f) UnityEngine.Object.Destroy(effect, action.Lifetime);
            return effect;
        }

        private void SpawnTrackedEffect(BossRuntimeController controller, string phaseId, string abilityId,
            SpawnVisualEffectAction action, ResolvedAbilityGeometry? geometry)
        {
            var effect = SpawnEffect(controller, action, geometry);
            if (effect == null) return;
            // Timed effects are tracked with an empty ability id, and effects without a lifetime
            // are tracked under the ability id.
            var tracked = action.Lifetime > 0f ? string.Empty : abilityId;
            if (!_ownership.TryTrackHazard(controller, effect, phaseId, tracked, action.Lifetime,
                controller.Definition.Encounter.MaximumOwnedHazards, CurrentServerTime, out var error))
            {
                // An effect rejected by the hazard budget is destroyed immediately, so no
                // untracked effect remains.
                UnityEngine.Object.Destroy(effect);
                var source = abilityId.Length == 0 ? "phase '" + phaseId + "'" : "ability '" + abilityId + "'";
                _log.Warning($"VFX for {source} was skipped by the hazard budget: {error}");
            }
        }

        private static bool IsFinite(Vector3 value) => IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        private static bool IsFinite(Quaternion value) => IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z) && IsFinite(value.w);
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        private static bool IsWithinWorldBounds(Vector3 value) =>
            Math.Abs(value.x) <= MaximumWorldCoordinate &&
            Math.Abs(value.y) <= MaximumWorldCoordinate &&
            Math.Abs(value.z) <= MaximumWorldCoordinate;
        /// <summary>
        /// Normalizes in double precision. It rejects non-finite input and squared magnitudes of
        /// 1e-12 or less, e.g. (0,0,0,2) has magnitude 4, inverse 0.5, and becomes (0,0,0,1).
        /// </summary>
        private static bool TryNormalize(Quaternion value, out Quaternion normalized)
        {
            normalized = Quaternion.identity;
            if (!IsFinite(value)) return false;
            var magnitude = (double)value.x * value.x + (double)value.y * value.y + (double)value.z * value.z + (double)value.w * value.w;
            if (double.IsNaN(magnitude) || double.IsInfinity(magnitude) || magnitude <= 1e-12) return false;
            var inverse = 1d / Math.Sqrt(magnitude);
            normalized = new Quaternion(
                (float)(value.x * inverse),
                (float)(value.y * inverse),
                (float)(value.z * inverse),
                (float)(value.w * inverse));
            // The result is checked again after conversion back to float.
            return IsFinite(normalized);
        }

        internal string DumpNetworkCollections() => _networkPrefabs?.DumpCollections() ?? "<network registry unavailable>";

        /// <summary>
        /// Detaches the runtime from all static entry points, disposes the per-controller runtimes
        /// and the network protocol, and releases generated prefabs when no network session has
        /// started.
        /// </summary>
        public void Dispose()
        {
            BossDebugSpawner.DetachRuntime(this);
            // A stale runtime must never mutate the public settings object of its
            // replacement. Avoid calling Reset here: the old controllers may
            // already be disposed, while Reset synchronously notifies listeners.
            BossSessionSettings.UpdateRuntime = null;
            // Only a runtime with no server running resets the encounter session here.
            if (!InstanceFinder.IsServerStarted)
                ResetEncounterSession(releaseAuthoritativeMotion: false);
            // Iterates a copy of the values, so the dictionary is not enumerated while its
            // runtimes are disposed.
            foreach (var runtime in _abilityRuntimes.Values.ToArray()) runtime.Dispose();
            _abilityRuntimes.Clear();
            foreach (var runtime in _modifierRuntimes.Values.ToArray()) runtime.Dispose();
            _modifierRuntimes.Clear();
            _conditionRuntimes.Clear();
            _hookRuntimes.Clear();
            _completedActionResults.Clear();
            _abilityScheduleReservations.Clear();
            // The handler is removed before ownership is disposed, so disposal cannot call back
            // into this runtime.
            _ownership.MinionDefeated -= OnOwnedMinionDefeated;
            _ownership.Dispose();
            if (_networkProtocol != null)
            {
                // Every protocol handler is removed before Dispose, and the field is nulled so
                // later null checks skip the protocol.
                _networkProtocol.SnapshotReceived -= ApplyReplicatedSnapshot;
                _networkProtocol.ServerSessionStopped -= HandleServerSessionStopped;
                _networkProtocol.ClientSessionStopped -= HandleClientSessionStopped;
                _networkProtocol.ClientSessionStarted -= HandleClientSessionStarted;
                _networkProtocol.Dispose();
                _networkProtocol = null;
            }
            _bossBar.Dispose();

            // Prefab collections are rolled back and prefab objects destroyed only when no network
            // session has started.
            var sessionAlreadyStarted = _networkPrefabs?.IsSessionStarted == true;
            if (_networkPrefabs != null && !sessionAlreadyStarted)
                foreach (var prepared in _prepared.Values) _networkPrefabs.Rollback(prepared.CollectionId);
            if (!sessionAlreadyStarted)
            {
                foreach (var prepared in _prepared.Values) BossPrefabFactory.Destroy(prepared);
                _factory.Dispose();
            }
            else
            {
                // FishNet's runtime and editor collections are flat. Removing a
                // plugin collection from the list cannot make already spawned
                // objects despawn those collections, and it would rewrite IDs
                // behind server/client objects that are still alive. The only
                // safe ownership boundary left to us is the network session.
                _log.Warning("BossMakerAPI unloaded during an active network session; generated prefab assets were intentionally preserved.");
            }
            // The registries are cleared on both paths.
            _prepared.Clear();
            _instances.Clear();
            _liveEncounters.Clear();
            _despawnTombstones.Clear();
            // The static facades are detached last, after all the runtime state they could reach
            // has been cleared.
            BossRegistry.DetachRuntime(this);
            BossSpawner.DetachRuntime(this);
            BossInstances.DetachRuntime(this);
            BossHookBridge.DetachRuntime(this);
            // The context is cleared only if it still points at this instance, so a newer runtime
            // that has replaced it is left alone.
            if (ReferenceEquals(BossRuntimeContext.Current, this)) BossRuntimeContext.Current = null;
        }

        BossSpawnResult IBossDebugSpawnRuntime.TrySpawn(string bossId, float distance)
        {
            // The executor is created lazily. Readiness and server state are read through
            // delegates on each call rather than captured once.
            if (_debugSpawnExecutor == null)
            {
                _debugSpawnExecutor = new BossDebugSpawnExecutor(
                    () => IsReady,
                    () => InstanceFinder.IsServerStarted,
                    new CameraPlayerLocator(),
                    BossSpawner.TrySpawn,
                    _debugSpawnMainThreadId);
            }
            return _debugSpawnExecutor.TrySpawn(bossId, distance);
        }

        /// <summary>
        /// A spawn belongs to the current session only if its token matches. The rollback and
        /// publication paths use this to avoid touching a later session.
        /// </summary>
        private bool IsCurrentSpawnSession(LiveEncounter encounter)
            => encounter.SessionToken == _encounterSessionToken;

        /// <summary>
        /// True only while the encounter is current, not aborting, Active, and still the live entry
        /// for its id. Its controller must also be initialized, alive, spawned, active, and bound
        /// to the snapshot's network object.
        /// </summary>
        private bool IsInitialSpawnUsable(LiveEncounter encounter)
        {
            var controller = encounter.Controller;
            var snapshot = encounter.State.Snapshot;
            return IsCurrentSpawnSession(encounter) &&
                !encounter.Aborting &&
                InstanceFinder.IsServerStarted && _liveEncounters.TryGetValue(snapshot.EncounterId, out var current) &&
                ReferenceEquals(encounter, current) && snapshot.Lifecycle == EncounterLifecycleState.Active &&
                controller != null && controller.IsInitialized && controller.IsAlive && controller.IsSpawned &&
                controller.gameObject.activeInHierarchy &&
                snapshot.NetworkObjectId == controller.NetworkObject.ObjectId;
        }

        private bool TryCommitInitialPublication(LiveEncounter encounter, out string error)
        {
            // Usability is checked before publishing and again afterwards, because publishing
            // raises events whose callbacks may kill, despawn or withdraw the boss.
            return encounter.InitialPublication.TryCommit(() => IsInitialSpawnUsable(encounter), new InitialSpawnPublisher(
                (out string publishError) =>
                {
                    publishError = string.Empty;
                    var snapshot = encounter.State.Snapshot;
                    encounter.Controller.SetAuthoritativeSnapshot(snapshot, true);
                    PublishInstanceReady(encounter.Controller, snapshot, authoritative: true);
                    return IsInitialSpawnUsable(encounter);
                }), out error);
        }

        /// <summary>
        /// Undoes a provisional spawn through separate steps, each recorded on failure. It always
        /// returns a failed result carrying the original error and the rollback status.
        /// </summary>
        private BossSpawnResult RollbackInitialSpawn(LiveEncounter encounter, GameObject instance, BossSpawnFailureReason reason, string originalError)
        {
            // If the session has already ended, the method returns without changing any state.
            if (!IsCurrentSpawnSession(encounter))
            {
                return BossSpawnResult.Failed(
                    reason,
                    originalError + " The original session ended; its rollback must not modify a later session.");
            }
            // Both flags are set first, so PublishSnapshot and PublishInstanceReady stop
            // publishing while the rollback runs.
            encounter.Aborting = true;
            encounter.InitialPublication.Abort();
            var rollbackFailures = new List<string>();
            BossInstanceHandle removedNotification = null;
            var encounterId = encounter.State.Snapshot.EncounterId;
            // Each step re-checks the session, because an earlier step may raise events that end
            // it. A throwing step is recorded and does not stop the steps after it.
            try
            {
                RunSpawnRollbackStep(
                    () =>
                    {
                        if (!IsCurrentSpawnSession(encounter)) return;
                        // The controller comes from the encounter or from the instance, and the
                        // instance is filled in from the controller so the despawn step has an
                        // object to work on.
                        var localController = encounter.Controller;
                        if (localController == null && instance != null)
                            localController = instance.GetComponent<BossRuntimeController>();
                        if (localController == null) return;
                        if (instance == null) instance = localController.gameObject;
                        // The handle returned here is kept and raised as a despawned event in the
                        // finally block, after the live entry is removed.
                        removedNotification = localController.ResetForSessionStop(releaseAuthoritativeMotion: InstanceFinder.IsServerStarted);
                        UnregisterUncommittedInstance(localController);
                    },
                    "provisional controller cleanup",
                    rollbackFailures);
                RunSpawnRollbackStep(
                    () =>
                    {
                        if (!IsCurrentSpawnSession(encounter)) return;
                        // With a server running, failed-spawn cleanup applies. Without one, the
                        // owner-despawn path is used instead.
                        if (InstanceFinder.IsServerStarted) _ownership.CleanupFailedSpawn(encounterId);
                        else _ownership.CleanupOwnerDespawnWithoutServer(encounterId);
                    },
                    "provisional owned resources",
                    rollbackFailures);
                RunSpawnRollbackStep(
                    () =>
                    {
                        if (!IsCurrentSpawnSession(encounter)) return;
                        // A failed despawn is turned into an exception so the step records it.
                        if (!FishNetSpawnAdapter.TryRollbackSpawn(instance, out var rollbackError))
                            throw new InvalidOperationException(rollbackError);
                    },
                    "authoritative provisional despawn",
                    rollbackFailures);
                RunSpawnRollbackStep(
                    () =>
                    {
                        if (!IsCurrentSpawnSession(encounter)) return;
                        // An active phase is exited at the current revision before
                        // AdvanceToCleanup runs. A reservation that still exists afterwards counts
                        // as a failure.
                        var activePhase = encounter.State.Snapshot.ActivePhaseId;
                        if (activePhase != null)
                        {
                            var exitResult = encounter.State.TryExitPhase(
                                activePhase,
                                encounter.State.Snapshot.Revision,
                                CreateAuthority(encounter.State.Snapshot));
                            if (!exitResult.Succeeded) throw new InvalidOperationException(exitResult.Message);
                        }
                        AdvanceToCleanup(encounter, forgetEncounter: false);
                        if (_encounterReservations.TryGet(encounterId, out _))
                            throw new InvalidOperationException("The provisional reservation is still active.");
                    },
                    "provisional reservation release",
                    rollbackFailures);
            }
            finally
            {
                // The cache and live-table cleanup runs even if a step threw. The live entry is
                // removed only when it is still this same encounter object.
                if (IsCurrentSpawnSession(encounter))
                {
                    RunSpawnRollbackStep(
                        () => _networkProtocol?.TryForgetEncounter(encounterId),
                        "provisional replay-cache removal",
                        rollbackFailures);
                    if (_liveEncounters.TryGetValue(encounterId, out var current) && ReferenceEquals(current, encounter))
                        _liveEncounters.Remove(encounterId);
                    if (removedNotification != null) BossEvents.RaiseDespawned(removedNotification);
                }
            }
            if (!IsCurrentSpawnSession(encounter))
            {
                return BossSpawnResult.Failed(
                    reason,
                    originalError + " The original session ended during cleanup.");
            }
            if (rollbackFailures.Count > 0)
            {
                // Recorded failures block all further spawning, with the steps joined by " | ",
                // e.g. "provisional owned resources: InvalidOperationException: message".
                _spawnRollbackError = "Boss spawning is blocked until the network session is restarted because a provisional rollback could not be verified: " + string.Join(" | ", rollbackFailures);
                _log.Error(_spawnRollbackError);
                return BossSpawnResult.Failed(reason, originalError + " " + _spawnRollbackError);
            }
            return BossSpawnResult.Failed(reason, originalError + " Provisional spawn cleanup completed locally.");
        }

        private static void RunSpawnRollbackStep(Action action, string step, ICollection<string> failures)
        {
            // Failures are recorded as "step: ExceptionType: message" instead of being rethrown.
            try { action(); }
            catch (Exception exception) { failures.Add(step + ": " + exception.GetType().Name + ": " + exception.Message); }
        }

        private void UnregisterUncommittedInstance(BossRuntimeController controller)
        {
            // Removes every key that maps to this controller and copies the matches first, so the
            // dictionary is not modified while it is enumerated.
            foreach (var pair in _instances.Where(pair => ReferenceEquals(pair.Value, controller)).ToArray())
                _instances.Remove(pair.Key);
            // This is intentionally not a definition-scoped eviction: the
            // controller already exists, so its controlled timeline/condition
            // must receive the declared end-to-end disposal.
            _abilityRuntimes.TryGetValue(controller, out var abilities);
            _modifierRuntimes.TryGetValue(controller, out var modifiers);
            _abilityRuntimes.Remove(controller);
            _modifierRuntimes.Remove(controller);
            _conditionRuntimes.Remove(controller);
            _completedActionResults.Remove(controller);
            // Schedule reservations are keyed by the ability runtime object, so they can only be
            // removed when one was found.
            if (abilities != null) _abilityScheduleReservations.Remove(abilities);
            _hookRuntimes.Remove(controller.EncounterId);
            var failures = new List<string>();
            // Each disposal runs on its own and failures are collected. They are then thrown as
            // one exception, which the calling rollback step records.
            if (abilities != null) RunSpawnRollbackStep(abilities.DisposeForSessionStop, "provisional abilities", failures);
            if (modifiers != null) RunSpawnRollbackStep(modifiers.Dispose, "provisional modifiers", failures);
            RunSpawnRollbackStep(() => _bossBar.Unregister(controller), "provisional fallback UI", failures);
            if (failures.Count > 0) throw new InvalidOperationException(string.Join(" | ", failures));
        }
    }
}
