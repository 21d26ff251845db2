/*
 * Runs the server and client lifecycle of boss encounters. It registers each spawned controller
 * and creates its ability, condition, stat-modifier and completed-action runtimes. It ticks those
 * runtimes, evaluates reactive conditions, drives the hook/stagger state machine, budgets ability
 * schedules across encounters, and handles explicit despawns and phase transitions. The shared
 * state is keyed two ways: `_instances` by `Creature`, the per-controller runtime dictionaries by
 * controller, and `_liveEncounters`, `_hookRuntimes` and `_despawnTombstones` by encounter id.
 * `RegisterInstance` must run before any tick or condition call can find a controller's runtimes.
 * Authoritative changes go through the encounter state with its current revision and are then
 * pushed with `PublishSnapshot`. Phase entry always exits a different active phase first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    internal sealed partial class BossRuntimeServices
        : IBossRegistrationRuntime,
          IBossSpawnRuntime,
          IBossInstanceRuntime,
          IBossHookRuntime,
          IDisposable,
          IBossDebugSpawnRuntime
    {
        /// <summary>
        /// Destroys one exactly addressed authoritative encounter.
        /// </summary>
        public BossDespawnResult TryDespawn(BossDespawnRequest request)
        {
            // A null request fails before any state is read, and carries no handle because no
            // encounter has been resolved.
            if (request is null)
            {
                return BossDespawnResult.Failed(
                    BossDespawnFailureReason.InvalidRequest,
                    "Despawn request cannot be null.",
                    null);
            }
            // Despawn is authoritative only; client peers are refused before any dictionary is
            // consulted.
            if (!_spawn.IsServer)
            {
                return BossDespawnResult.Failed(
                    BossDespawnFailureReason.NotServer,
                    "Only the server or host may despawn a boss.",
                    null);
            }

            // The id is validated before it is used as a key into the tombstone and live-encounter
            // dictionaries.
            EncounterIdValidationResult idValidation = EncounterIdValidator.Validate(request.EncounterId);
            if (!idValidation.IsValid)
            {
                return BossDespawnResult.Failed(
                    BossDespawnFailureReason.InvalidRequest,
                    idValidation.Message,
                    null);
            }
            // Without an idempotency key, the encounter id is the key. Example: a first keyless
            // despawn of "enc-1" stores key "enc-1", so a keyless retry matches it and returns
            // Unchanged, while a retry with key "k2" is rejected.
            string requestKey = request.IdempotencyKey ?? request.EncounterId;
            // Tombstones are checked before the live lookup, so a repeated request is answered
            // even after the encounter has left `_liveEncounters`.
            if (_despawnTombstones.TryGetValue(request.EncounterId, out DespawnTombstone previous))
            {
                return string.Equals(previous.RequestKey, requestKey, StringComparison.Ordinal)
                    ? BossDespawnResult.Unchanged(previous.Handle)
                    : BossDespawnResult.Failed(
                        BossDespawnFailureReason.InvalidRequest,
                        "The encounter despawn was already claimed with a different idempotency key.",
                        previous.Handle);
            }
            // `== null` uses Unity's overloaded check, so a destroyed controller counts as not
            // found just like a missing entry.
            if (!_liveEncounters.TryGetValue(request.EncounterId, out LiveEncounter live) ||
                live.Controller == null)
            {
                return BossDespawnResult.Failed(
                    BossDespawnFailureReason.EncounterNotFound,
                    "The encounter is not active.",
                    null);
            }
            // While the initial spawn is still publishing or is being aborted, that transaction
            // owns teardown, so an explicit despawn must wait.
            if (!live.InitialPublication.IsCommitted || live.Aborting)
            {
                return BossDespawnResult.Failed(
                    BossDespawnFailureReason.TransactionInProgress,
                    "The initial spawn transaction owns removal until publication or rollback finishes.",
                    null);
            }
            BossRuntimeController controller = live.Controller;
            BossInstanceHandle handle = controller.Handle;
            // An encounter whose network object is no longer spawned has nothing to tear down. The
            // request is remembered with an indexer write and reported as Unchanged, skipping
            // phase exit and ownership cleanup.
            if (!controller.IsSpawned)
            {
                _despawnTombstones[request.EncounterId] = new DespawnTombstone(requestKey, handle);
                return BossDespawnResult.Unchanged(handle);
            }

            try
            {
                // The active phase is exited before the network object goes away, so its exit
                // actions and modifier rollback run against a still-spawned boss. Transient
                // presentation is not allowed here.
                if (live.State.Snapshot.ActivePhaseId != null &&
                    !ExitActivePhase(controller, live, live.State.Snapshot.ActivePhaseId, false))
                {
                    return BossDespawnResult.Failed(
                        BossDespawnFailureReason.DespawnFailed,
                        "The active phase could not exit safely.",
                        handle);
                }
                if (_abilityRuntimes.TryGetValue(controller, out var runtime))
                {
                    runtime.CancelTerminal("The encounter was explicitly despawned.");
                }
                // Minions and other objects owned by this encounter are cleaned up before the boss
                // itself is despawned.
                _ownership.CleanupOwnerDespawn(controller.EncounterId);
                // The tombstone is added before the FishNet call, so the despawn is claimed under
                // this key. `Add` cannot collide here because the tombstone lookup above already
                // returned for an existing entry.
                _despawnTombstones.Add(
                    request.EncounterId,
                    new DespawnTombstone(requestKey, handle));
                // The despawn goes through the global FishNet `ServerManager` for the controller's
                // `NetworkObject`.
                InstanceFinder.ServerManager.Despawn(controller.NetworkObject);
                return BossDespawnResult.Applied(handle);
            }
            catch (Exception ex)
            {
                // Dropping the tombstone on failure leaves the encounter unclaimed, so a later
                // request can try again. Work already done above, such as the phase exit, is not
                // reversed here.
                _despawnTombstones.Remove(request.EncounterId);
                return BossDespawnResult.Failed(
                    BossDespawnFailureReason.DespawnFailed,
                    "FishNet despawn failed safely: " + ex.GetType().Name + ": " + ex.Message,
                    handle);
            }
        }

        /// <summary>
        /// Registers a controller once per `Creature`, creates its per-controller runtimes, and
        /// seeds it from a server-side live encounter or a client-side replicated snapshot.
        /// </summary>
        internal void RegisterInstance(BossRuntimeController controller)
        {
            // Registering the same creature twice is a no-op. This also keeps the dictionary `Add`
            // calls below from throwing on duplicates.
            if (_instances.ContainsKey(controller.Creature))
            {
                return;
            }
            EncounterStateSnapshot clientSnapshot = null;
            EncounterStateSnapshot restoredSnapshot = null;
            // Only pure clients, with no server started, look up the latest replicated snapshot
            // for this network object id. A host takes the authoritative path below.
            if (!InstanceFinder.IsServerStarted &&
                _networkProtocol is not null &&
                _networkProtocol.TryGetLatestClientSnapshot(controller.NetworkObject.ObjectId, out EncounterStateSnapshot known))
            {
                clientSnapshot = known;
            }

            // On a client the encounter id comes from the replicated snapshot when one exists,
            // otherwise from the controller.
            BossInstanceHandle handle = new BossInstanceHandle
            {
                BossId = controller.BossId,
                EncounterId = clientSnapshot?.EncounterId ?? controller.EncounterId,
                GameObject = controller.gameObject,
                NetworkObject = controller.NetworkObject,
                Controller = controller
            };
            // The handle is attached to the controller before the runtimes are built, because the
            // ability runtime receives the controller and may read it.
            controller.SetHandle(handle);
            _instances.Add(controller.Creature, controller);
            BossAbilityRuntime runtime = new BossAbilityRuntime(controller, this);
            _abilityRuntimes.Add(controller, runtime);
            _conditionRuntimes.Add(controller, new BossReactiveConditionRuntime());
            _modifierRuntimes.Add(
                controller,
                new BossStatModifierRuntime(
                    controller.Creature,
                    _stats,
                    message => _log.Warning(message)));
            // Each controller gets its own ordinal set of completed action-result keys, removed
            // again in `UnregisterInstance`.
            _completedActionResults.Add(
                controller,
                new HashSet<string>(StringComparer.Ordinal));
            if (InstanceFinder.IsServerStarted)
            {
                // Ability scheduling state is initialised against server time only where the
                // server is running.
                runtime.InitializeAuthoritative(CurrentServerTime);
            }

            // A server-side live encounter adopts this controller, starts its hook runtime and
            // pushes the existing authoritative snapshot without raising a change event.
            // `InitializeHookRuntime` can throw if a saved hook checkpoint fails to restore.
            if (InstanceFinder.IsServerStarted &&
                _liveEncounters.TryGetValue(controller.EncounterId, out LiveEncounter live))
            {
                live.Controller = controller;
                InitializeHookRuntime(controller, live);
                restoredSnapshot = live.State.Snapshot;
                controller.SetAuthoritativeSnapshot(restoredSnapshot, raiseEvent: false);
            }
            else if (clientSnapshot is not null)
            {
                // Clients apply the replicated snapshot as state only; presentation and events are
                // left to `PublishInstanceReady` below.
                controller.ApplyReplicatedSnapshot(clientSnapshot, applyPresentationAndEvents: false);
            }

            // Configure visuals/audio only after a complete, validated snapshot is
            // available.
            if (restoredSnapshot is null && clientSnapshot is not null)
            {
                // Only the client path publishes readiness here. On the server `restoredSnapshot`
                // is set whenever a live encounter exists, so this branch is skipped.
                PublishInstanceReady(controller, clientSnapshot, authoritative: false);
            }
        }

        /// <summary>
        /// Tears down everything `RegisterInstance` created. An encounter that never finished its
        /// initial publication is diverted to the uncommitted path instead.
        /// </summary>
        internal void UnregisterInstance(BossRuntimeController controller)
        {
            // A despawn that happens mid-publication or during an abort aborts the publication and
            // skips the normal cleanup and logging below.
            if (_liveEncounters.TryGetValue(controller.EncounterId, out LiveEncounter uncommittedEncounter) &&
                (!uncommittedEncounter.InitialPublication.IsCommitted || uncommittedEncounter.Aborting))
            {
                uncommittedEncounter.InitialPublication.Abort();
                UnregisterUncommittedInstance(controller);
                return;
            }

            _log.Info(
                $"Boss '{controller.BossId}' encounter '{controller.EncounterId}' despawned " +
                $"(FishNet object {controller.NetworkObject.ObjectId}, HP={controller.CurrentHealth}/{controller.MaximumHealth}).");
            // The server cancels any running ability terminally before disposing it. A client only
            // disposes for session stop, since it has no authority to cancel.
            if (_abilityRuntimes.TryGetValue(controller, out var runtime))
            {
                if (InstanceFinder.IsServerStarted)
                {
                    runtime.CancelTerminal("The boss despawned.");
                    runtime.Dispose();
                }
                else
                {
                    runtime.DisposeForSessionStop();
                }
                _abilityRuntimes.Remove(controller);
            }
            if (InstanceFinder.IsServerStarted)
            {
                // Server-only encounter cleanup runs after the ability runtime is gone and before
                // modifier and condition runtimes are removed.
                CompleteEncounterCleanup(controller);
            }
            if (_modifierRuntimes.TryGetValue(controller, out var modifiers))
            {
                modifiers.Dispose();
                _modifierRuntimes.Remove(controller);
            }
            _conditionRuntimes.Remove(controller);
            _completedActionResults.Remove(controller);
            // Hook runtimes are keyed by encounter id, not by controller, so they are removed by
            // id.
            _hookRuntimes.Remove(controller.EncounterId);
            // Ownership cleanup uses a separate variant on peers where no server is started.
            if (InstanceFinder.IsServerStarted)
            {
                _ownership.CleanupOwnerDespawn(controller.EncounterId);
            }
            else
            {
                _ownership.CleanupOwnerDespawnWithoutServer(controller.EncounterId);
            }
            // The creature mapping is removed last, after the other per-controller dictionaries
            // have been cleared.
            _instances.Remove(controller.Creature);
            _bossBar.Unregister(controller);
        }

        /// <summary>
        /// Forwards a health change to the owning controller; creatures that are not registered
        /// bosses are ignored.
        /// </summary>
        internal void NotifyHealthChanged(Creature creature, int previous, int current)
        {
            if (!_instances.TryGetValue(creature, out BossRuntimeController controller))
            {
                return;
            }
            if (Options.EnableDebugLogging)
            {
                // `(long)previous - current` subtracts in 64 bits so extreme int values cannot
                // wrap. For example, previous=500 and current=420 log appliedDamage=80, and a heal
                // logs a negative value.
                _log.Debug(FormattableString.Invariant(
                    $"Boss '{controller.BossId}' authoritative health: previous={previous}, current={current}, appliedDamage={(long)previous - current}, maximum={controller.MaximumHealth}."));
            }
            controller.ObserveHealthChange(previous, current);
        }

        internal void NotifyBossDamaged(
            BossRuntimeController controller,
            int damage)
        {
            // Damage is recorded for reactive conditions only on the server and only when
            // positive. Zero or negative amounts never count toward damage-based conditions.
            if (InstanceFinder.IsServerStarted &&
                damage > 0 &&
                _conditionRuntimes.TryGetValue(controller, out BossReactiveConditionRuntime conditions))
            {
                conditions.RecordDamage(damage, CurrentServerTime);
            }
            // The boss bar reacts on any peer with a client, so a host both records damage and
            // updates its bar.
            if (InstanceFinder.IsClientStarted)
            {
                _bossBar.NotifyDamaged(controller);
            }
        }

        /// <summary>
        /// Per-frame update for one encounter; nothing runs until the spawn event has been
        /// published.
        /// </summary>
        internal void TickEncounter(BossRuntimeController controller)
        {
            if (!controller.SpawnEventPublished)
            {
                return;
            }
            // One server-time sample is shared by the hook, modifier and ability updates so they
            // agree within a tick.
            double now = CurrentServerTime;
            if (InstanceFinder.IsServerStarted)
            {
                // Hook reconciliation and stat-modifier expiry are authoritative work and run only
                // on the server. Ability ticking runs on every peer that has a runtime.
                TickHookRuntime(controller, now);
                ExpireStatModifiers(controller, now);
            }
            if (_abilityRuntimes.TryGetValue(controller, out var runtime))
            {
                runtime.Tick(now);
            }
        }

        /// <summary>
        /// Per-frame update for state shared by all encounters: network protocol, ownership timers
        /// and persistence, in that order.
        /// </summary>
        internal void TickGlobal()
        {
            _networkProtocol?.Tick();
            _ownership.Tick(CurrentServerTime);
            TickPersistence();
        }

        /// <summary>
        /// `previous` may be null on the first snapshot; `current` is dereferenced unconditionally
        /// and must not be null.
        /// </summary>
        internal void ApplyAbilityPresentation(BossRuntimeController controller, EncounterStateSnapshot previous, EncounterStateSnapshot current, bool authoritative)
        {
            if (_abilityRuntimes.TryGetValue(controller, out var runtime))
            {
                runtime.ApplyPresentation(
                    previous?.ActiveAbility,
                    current.ActiveAbility,
                    authoritative,
                    BossRuntimeServices.CurrentServerTime);
            }
        }

        /// <summary>
        /// Thin forwards to the service logger, so collaborators such as the ability runtime can
        /// log through this service.
        /// </summary>
        internal void Warning(string message) => _log.Warning(message);
        internal void Info(string message) => _log.Info(message);
        internal void Debug(string message) => _log.Debug(message);

        internal void LogDebug(string message) => _log.Debug(message);

        /// <summary>
        /// Collapses the three-valued result: both False and Unavailable become false.
        /// </summary>
        internal bool EvaluateCondition(BossRuntimeController controller, BossConditionDefinition condition, double serverTime)
        {
            return EvaluateConditionState(controller, condition, serverTime) ==
                BossConditionEvaluationState.True;
        }

        internal BossConditionEvaluationState EvaluateConditionState(
            BossRuntimeController controller,
            BossConditionDefinition condition,
            double serverTime)
        {
            // Conditions are evaluated only on the server and only for registered controllers;
            // anything else is Unavailable, not False.
            if (!InstanceFinder.IsServerStarted ||
                !_conditionRuntimes.TryGetValue(controller, out BossReactiveConditionRuntime conditions))
            {
                return BossConditionEvaluationState.Unavailable;
            }
            try
            {
                // Distances are stored in the same index order as the captured alive players.
                IReadOnlyList<AbilityTargetCandidate> players =
                    GameAbilityTargetSource.CaptureAlivePlayers(message => _log.Warning(message));
                float[] distances = new float[players.Count];
                for (int index = 0; index < players.Count; index++)
                {
                    distances[index] = Vector3.Distance(
                        controller.transform.position,
                        players[index].Position);
                }

                // Counts only currently spawned owned minions per group id. For example, two
                // spawned "adds" and one despawned "adds" give {"adds": 2}.
                var ownedMinions = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (BossOwnedMinionSnapshot minion in
                         _ownership.GetOwnedMinionSnapshots(controller.EncounterId))
                {
                    if (!minion.IsSpawned)
                    {
                        continue;
                    }
                    ownedMinions.TryGetValue(minion.GroupId, out int count);
                    ownedMinions[minion.GroupId] = count + 1;
                }

                BossHookStateSnapshot hookState = null;
                double? continuousSince = null;
                // The live hook machine is preferred. Without one, the hook state falls back to
                // the replicated encounter snapshot, and the continuous-hook time stays null.
                if (_hookRuntimes.TryGetValue(controller.EncounterId, out HookRuntimeEntry hook))
                {
                    hookState = hook.Machine.Snapshot;
                    continuousSince = hook.Machine.ContinuouslyHookedSinceServerTime;
                }
                hookState ??= controller.EncounterState?.HookState;
                var frame = new BossReactiveConditionFrame(
                    controller.HealthFraction,
                    distances,
                    ownedMinions,
                    hookState,
                    continuousSince);
                return conditions.EvaluateState(condition, frame, serverTime);
            }
            catch (Exception ex)
            {
                _log.Warning("Reactive condition failed closed: " + ex.Message);
                return BossConditionEvaluationState.Unavailable;
            }
        }

        internal bool IsAbilitySuppressed(BossRuntimeController controller)
        {
            // Only the Staggered hook state suppresses abilities. An encounter without a hook
            // runtime is never suppressed.
            return _hookRuntimes.TryGetValue(controller.EncounterId, out var entry) &&
                entry.Machine.Snapshot.State == BossHookLifecycleState.Staggered;
        }

        internal bool CanScheduleAbility(
            BossRuntimeController controller,
            BossAbilityDefinition ability)
        {
            // Aquatic recovery blocks every ability, including reactive ones that would be allowed
            // while staggered.
            if (controller.IsAquaticRecoveryBlockingAbilities)
            {
                return false;
            }
            // While stunned, only reactive abilities whose condition depends on the Staggered hook
            // state may still be scheduled.
            return !IsAbilitySuppressed(controller) ||
                (ability is not null &&
                ability.Trigger == BossAbilityTrigger.Reactive &&
                BossReactiveConditionRuntime.RequiresHookState(
                    ability.Condition,
                    BossHookLifecycleState.Staggered,
                    0));
        }

        /// <summary>
        /// Creates and publishes the hook/stagger machine for one encounter on the server,
        /// restoring a saved checkpoint for restored encounters.
        /// </summary>
        private void InitializeHookRuntime(
            BossRuntimeController controller,
            LiveEncounter live)
        {
            // Runs only on the server, only when hook stagger is enabled, and at most once per
            // encounter id.
            if (!InstanceFinder.IsServerStarted ||
                !controller.Definition.Encounter.HookStagger.Enabled ||
                _hookRuntimes.ContainsKey(controller.EncounterId))
            {
                return;
            }
            double now = CurrentServerTime;
            var entry = new HookRuntimeEntry(
                new BossHookStaggerRuntime(
                    controller.Definition.Encounter.HookStagger,
                    now));
            // A restored encounter with saved hook state must restore it exactly. A failed restore
            // throws instead of starting from a fresh machine.
            if (controller.IsRestoredEncounter &&
                live.State.Snapshot.HookState is not null &&
                !entry.Machine.TryRestoreCheckpoint(
                    live.State.Snapshot.HookState,
                    now,
                    out string error))
            {
                throw new InvalidOperationException(
                    "Saved hook state could not be restored: " + error);
            }
            // The entry is stored first and then force-published, bypassing the publish throttle
            // so the initial hook state replicates at once.
            _hookRuntimes.Add(controller.EncounterId, entry);
            entry.ReplicationPending = true;
            PublishHookState(live, entry, now, force: true);
        }

        /// <summary>
        /// Reconciles the hook machine against authenticated owners and hands the result to
        /// `ProcessHookMachineUpdate`. It needs both a hook entry and a live encounter.
        /// </summary>
        private void TickHookRuntime(
            BossRuntimeController controller,
            double serverTime)
        {
            if (!_hookRuntimes.TryGetValue(controller.EncounterId, out var entry) ||
                !_liveEncounters.TryGetValue(controller.EncounterId, out var live))
            {
                return;
            }
            BossHookMachineUpdate update;
            try
            {
                // Each hook owner is re-authenticated on every reconcile; the error text is
                // discarded and only the pass/fail result is passed to the machine.
                update = entry.Machine.Reconcile(
                    owner =>
                    {
                        string ignored;
                        return TryAuthenticateHookOwner(owner, out ignored);
                    },
                    serverTime);
            }
            catch (Exception ex)
            {
                // A failing reconcile is logged and skips only this hook update; `TickEncounter`
                // still expires modifiers and ticks abilities afterwards.
                _log.Warning("Hook state tick failed safely: " + ex.Message);
                return;
            }
            ProcessHookMachineUpdate(controller, live, entry, update, serverTime);
        }

        /// <summary>
        /// Applies a machine update: suspends aquatic recovery on stagger, replicates hook state,
        /// raises each new stagger once, and optionally interrupts the active ability.
        /// </summary>
        private void ProcessHookMachineUpdate(
            BossRuntimeController controller,
            LiveEncounter live,
            HookRuntimeEntry entry,
            BossHookMachineUpdate update,
            double serverTime)
        {
            if (update.Snapshot.State == BossHookLifecycleState.Staggered ||
                update.StaggerEntries.Count > 0)
            {
                controller.SuspendAquaticRecoveryForStagger();
            }
            // The pending flag stays set across ticks until a publish succeeds, so a throttled or
            // failed publish is retried on a later tick.
            if (update.Changed)
            {
                entry.ReplicationPending = true;
            }
            if (entry.ReplicationPending)
            {
                // Critical changes force an immediate publish; other changes wait for the scalar
                // throttle window.
                PublishHookState(
                    live,
                    entry,
                    serverTime,
                    IsCriticalHookChange(entry.LastReplicated, update.Snapshot));
            }

            bool interrupt = false;
            foreach (BossHookStateSnapshot staggerEntry in update.StaggerEntries)
            {
                // Stagger entries are de-duplicated by entry time with a 1e-6 tolerance. For
                // example, with last raised 12.5, an entry at 12.5 is skipped, while one at 14.0
                // is raised and becomes the new mark.
                if (staggerEntry.StateEnteredServerTime <=
                    entry.LastRaisedStaggerEntryServerTime + 0.000001)
                {
                    continue;
                }
                entry.LastRaisedStaggerEntryServerTime =
                    staggerEntry.StateEnteredServerTime;
                interrupt = true;
                // The interrupt is still requested before the spawn event exists; only the public
                // stagger event is withheld.
                if (controller.SpawnEventPublished)
                {
                    BossEvents.RaiseBossStaggered(
                        controller.Handle,
                        staggerEntry,
                        isAuthoritative: true);
                }
            }
            // At most one interrupt per update, however many new stagger entries arrived, and only
            // when the definition enables it.
            if (interrupt &&
                controller.Definition.Encounter.HookStagger.InterruptActiveAbilityOnStagger &&
                _abilityRuntimes.TryGetValue(controller, out var abilities))
            {
                abilities.InterruptForStagger(serverTime);
            }
        }

        /// <summary>
        /// Writes the machine's hook snapshot into the encounter state and publishes it. Non-forced
        /// calls are throttled to one write per 0.1 s of server time.
        /// </summary>
        private void PublishHookState(
            LiveEncounter live,
            HookRuntimeEntry entry,
            double serverTime,
            bool force)
        {
            // Example: after a publish at 10.0 the next window opens at 10.1. A tick at 10.05
            // returns, and a tick at 10.1 publishes because the 1e-6 tolerance absorbs rounding.
            if (!force && serverTime + 0.000001 < entry.NextScalarPublishServerTime)
            {
                return;
            }
            EncounterStateSnapshot current = live.State.Snapshot;
            // The update is checked against the current revision, and its authority names the
            // machine's primary hook owner.
            EncounterOperationResult result = live.State.TryUpdateHookState(
                entry.Machine.Snapshot,
                current.Revision,
                CreateAuthority(
                    current,
                    current.Sequence,
                    entry.Machine.Snapshot.PrimaryHookOwner,
                    serverTime));
            // On failure the throttle and pending flag are left untouched, so the next tick tries
            // again.
            if (!result.Succeeded)
            {
                _log.Warning("Hook snapshot failed closed: " + result.Code + ": " + result.Message);
                return;
            }
            entry.LastReplicated = entry.Machine.Snapshot;
            entry.NextScalarPublishServerTime = serverTime + 0.1;
            entry.ReplicationPending = false;
            // A full snapshot is published only when the stored state actually changed.
            if (result.Changed)
            {
                PublishSnapshot(live);
            }
        }

        /// <summary>
        /// Decides whether a hook change skips the throttle. A never-replicated state, a changed
        /// lifecycle state, hook count, primary owner, or either state time counts as critical.
        /// </summary>
        private static bool IsCriticalHookChange(
            BossHookStateSnapshot previous,
            BossHookStateSnapshot current)
        {
            return previous is null ||
                previous.State != current.State ||
                previous.ActiveHookCount != current.ActiveHookCount ||
                !Equals(previous.PrimaryHookOwner, current.PrimaryHookOwner) ||
                previous.StateEnteredServerTime != current.StateEnteredServerTime ||
                previous.StateEndsServerTime != current.StateEndsServerTime;
        }

        /// <summary>
        /// Accepts a hook owner only if its network object id resolves to a server-eligible player
        /// with that same id, and its entity id has the canonical form.
        /// </summary>
        private static bool TryAuthenticateHookOwner(
            EncounterEntityReference reference, out string error)
        {
            error = string.Empty;
            if (reference?.NetworkObjectId is null)
            {
                error = "HookOwner must include an unambiguous Player NetworkObjectId.";
                return false;
            }
            Player player = GameAbilityTargetSource.ResolvePlayer(reference, requireServerEligibility: true);
            if (player == null || player.NetworkObject == null ||
                player.NetworkObject.ObjectId != reference.NetworkObjectId.Value)
            {
                error = "HookOwner does not resolve to a connected, alive, server-initialized Player NetworkObject.";
                return false;
            }
            // The canonical id is built with the invariant culture; for example, object id 42 must
            // match EntityId "player:42" exactly (ordinal).
            string canonical = "player:" + player.NetworkObject.ObjectId.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            if (!string.Equals(reference.EntityId, canonical, StringComparison.Ordinal))
            {
                error = "HookOwner EntityId and NetworkObjectId do not identify the same authenticated Player.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a failed hook report result with both boolean flags false, the given code and
        /// message, and no payload.
        /// </summary>
        private static BossHookReportResult HookFailure(
            BossHookReportResultCode code,
            string message)
        {
            return new BossHookReportResult(
                false,
                false,
                code,
                message,
                null);
        }

        /// <summary>
        /// Grants an ability runtime a share of the global scheduled-ability budget. A new request
        /// replaces that runtime's earlier reservation instead of adding to it.
        /// </summary>
        internal int ReserveAbilitySchedules(BossAbilityRuntime runtime, int requested)
        {
            if (runtime == null)
            {
                throw new ArgumentNullException(nameof(runtime));
            }
            if (requested < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(requested));
            }
            // The caller's own previous reservation is excluded, so re-reserving does not count
            // against itself.
            int used = _abilityScheduleReservations
                .Where(pair => pair.Key != runtime)
                .Sum(pair => pair.Value);
            // Example: a global maximum of 20 with 15 held by others leaves 5, so a request for 8
            // is approved as 5 and warns. If others already exceed the maximum, 0 is approved.
            int available = Math.Max(0, Options.MaximumScheduledAbilitiesGlobal - used);
            int approved = Math.Min(requested, available);
            _abilityScheduleReservations[runtime] = approved;
            if (approved < requested)
            {
                _log.Warning(
                    $"Ability schedule budget limited one encounter from {requested} to {approved} active definitions.");
            }
            return approved;
        }

        /// <summary>
        /// Returns the runtime's whole reservation to the global budget.
        /// </summary>
        internal void ReleaseAbilitySchedules(BossAbilityRuntime runtime)
        {
            _abilityScheduleReservations.Remove(runtime);
        }

        /// <summary>
        /// Authoritative phase entry: exits any other active phase, moves the encounter state into
        /// the phase, publishes, runs entry actions, then notifies conditions, events and
        /// abilities.
        /// </summary>
        internal void ExecutePhase(BossRuntimeController controller, BossPhaseDefinition phase, bool allowTransientPresentation)
        {
            // Phases run only on the server, for a committed, non-aborting encounter whose spawn
            // event is already published.
            if (!InstanceFinder.IsServerStarted ||
                !_liveEncounters.TryGetValue(controller.EncounterId, out LiveEncounter live) ||
                !live.InitialPublication.IsCommitted || live.Aborting ||
                !controller.SpawnEventPublished)
            {
                return;
            }
            // The phase must belong to the controller's committed definition; its index is
            // recorded in the encounter state.
            int phaseIndex = FindPhaseIndex(controller.Definition, phase.Id);
            if (phaseIndex < 0)
            {
                _log.Error("Phase '" + phase.Id + "' is not part of the committed definition for '" + controller.BossId + "'.");
                return;
            }
            EncounterStateSnapshot beforePhase = live.State.Snapshot;
            // Re-entering the already active phase skips the exit. If exiting a different phase
            // fails, entry is abandoned.
            if (beforePhase.ActivePhaseId != null &&
                !string.Equals(beforePhase.ActivePhaseId, phase.Id, StringComparison.Ordinal) &&
                !ExitActivePhase(controller, live, beforePhase.ActivePhaseId, allowTransientPresentation))
            {
                return;
            }
            // The revision and authority are re-read from the snapshot here, because a successful
            // exit above has already advanced the state.
            EncounterOperationResult result = live.State.TryEnterPhase(
                phase.Id,
                phaseIndex,
                live.State.Snapshot.Revision,
                CreateAuthority(live.State.Snapshot));
            if (!result.Succeeded)
            {
                _log.Error($"Authoritative phase transition failed for '{controller.EncounterId}': {result.Code}: {result.Message}");
                return;
            }
            // An unchanged result means the phase was already entered, so its actions are not run
            // again.
            if (!result.Changed)
            {
                return;
            }
            _log.Info(FormattableString.Invariant(
                $"Boss '{controller.BossId}' encounter '{controller.EncounterId}' entered phase '{phase.Id}' at HP={controller.CurrentHealth}/{controller.MaximumHealth} (threshold={phase.TriggerHealthFraction:P1})."));
            if (phase.Gate.Enabled && phase.Gate.ProtectFromDefeat)
            {
                _log.Info(FormattableString.Invariant(
                    $"Final-phase protection reserves {BossPhaseDamageGuard.FinalPhaseHealthReserve(controller.MaximumHealth, phase.TriggerHealthFraction)} real HP until its gate opens (minimum={phase.Gate.MinimumDurationSeconds:0.###}s, failsafe={phase.Gate.MaximumDurationSeconds:0.###}s); the vanilla bar continues to display actual health."));
            }
            // The snapshot goes out before entry actions run, and the phase-entered event follows
            // the actions.
            PublishSnapshot(live);
            if (_conditionRuntimes.TryGetValue(
                    controller,
                    out BossReactiveConditionRuntime conditions))
            {
                conditions.EnterPhase(phase.Id, CurrentServerTime);
            }
            ExecutePhaseActions(
                controller,
                phase,
                phase.Actions,
                allowTransientPresentation: allowTransientPresentation,
                allowGameplay: true,
                exitActions: false);
            BossEvents.RaisePhaseEntered(controller.Handle, phase);
            if (_abilityRuntimes.TryGetValue(controller, out var runtime))
            {
                // The flag is true when this is the first phase the encounter has ever entered.
                runtime.EnterPhase(
                    phase,
                    live.State.Snapshot.EnteredPhaseIds.Count == 1,
                    CurrentServerTime);
            }
        }

        /// <summary>
        /// Client-side replay of phase entry: actions run with gameplay disabled, so only
        /// presentation is applied and no execution claims are made.
        /// </summary>
        internal void ExecuteReplicatedPhase(BossRuntimeController controller, BossPhaseDefinition phase, bool allowTransientPresentation)
        {
            ExecutePhaseActions(
                controller,
                phase,
                phase.Actions,
                allowTransientPresentation: allowTransientPresentation,
                allowGameplay: false,
                exitActions: false);
        }

        /// <summary>
        /// Client-side replay of a phase exit, with the same presentation-only rule as
        /// `ExecuteReplicatedPhase`.
        /// </summary>
        internal void ExecuteReplicatedPhaseExit(BossRuntimeController controller, BossPhaseDefinition phase, bool allowTransientPresentation)
        {
            ExecutePhaseActions(
                controller,
                phase,
                phase.ExitActions,
                allowTransientPresentation: allowTransientPresentation,
                allowGameplay: false,
                exitActions: true);
        }

        /// <summary>
        /// Leaves the active phase: prepares abilities, runs exit actions, removes the phase's stat
        /// modifiers and exits the state, restoring those modifiers if the state exit fails.
        /// </summary>
        private bool ExitActivePhase(
            BossRuntimeController controller,
            LiveEncounter encounter,
            string phaseId,
            bool allowTransientPresentation)
        {
            BossPhaseDefinition activePhase = FindPhase(controller.Definition, phaseId);
            if (activePhase == null)
            {
                _log.Error("Active phase '" + phaseId + "' is missing from '" + controller.BossId + "'.");
                return false;
            }
            // Abilities are prepared for the change before any exit action or modifier removal
            // happens.
            if (_abilityRuntimes.TryGetValue(controller, out var ability))
            {
                ability.PreparePhaseChange(CurrentServerTime);
            }
            // Exit actions run before the modifier removal and state exit below, so they are not
            // rolled back if either later step fails.
            ExecutePhaseActions(
                controller,
                activePhase,
                activePhase.ExitActions,
                allowTransientPresentation: allowTransientPresentation,
                allowGameplay: true,
                exitActions: true);

            _modifierRuntimes.TryGetValue(
                controller,
                out BossStatModifierRuntime modifierRuntime);
            // The phase's modifiers are captured first, so they can be restored if the
            // authoritative exit is rejected.
            IReadOnlyList<ActiveBossStatModifier> modifierRollback =
                modifierRuntime?.CaptureForPhase(phaseId) ??
                Array.Empty<ActiveBossStatModifier>();
            if (modifierRuntime != null &&
                !modifierRuntime.RemoveForPhase(phaseId, out string modifierError))
            {
                _log.Error(
                    "Phase '" + phaseId + "' modifier rollback failed safely: " +
                    modifierError);
                return false;
            }

            EncounterStateSnapshot before = encounter.State.Snapshot;
            EncounterOperationResult result = encounter.State.TryExitPhase(
                phaseId, before.Revision, CreateAuthority(before));
            if (!result.Succeeded)
            {
                if (modifierRuntime != null &&
                    !modifierRuntime.RestoreModifiers(
                        modifierRollback,
                        out string restoreError))
                {
                    _log.Error(
                        "Phase modifier transaction rollback failed: " + restoreError);
                }
                _log.Error(
                    $"Authoritative phase exit failed for '{controller.EncounterId}': {result.Code}: {result.Message}");
                return false;
            }
            // An unchanged exit still counts as success but skips cleanup, the snapshot publish
            // and the exit event.
            if (!result.Changed)
            {
                return true;
            }
            // Only a real exit cleans up the phase's owned objects, resets phase conditions,
            // publishes and raises the event.
            _ownership.CleanupPhase(controller.EncounterId, phaseId);
            if (_conditionRuntimes.TryGetValue(
                    controller,
                    out BossReactiveConditionRuntime conditions))
            {
                conditions.ExitPhase();
            }
            PublishSnapshot(encounter);
            BossEvents.RaisePhaseExited(controller.Handle, activePhase);
            return true;
        }

        /// <summary>
        /// Runs one phase's action list in order. With gameplay allowed and a live encounter, each
        /// action is claimed once and executed authoritatively; otherwise it is presentation only.
        /// </summary>
        private void ExecutePhaseActions(
            BossRuntimeController controller,
            BossPhaseDefinition phase,
            IReadOnlyList<BossActionDefinition> actions,
            bool allowTransientPresentation,
            bool allowGameplay,
            bool exitActions)
        {
            int index;
            for (index = 0; index < actions.Count; index++)
            {
                var action = actions[index];
                // The task id depends on the action, phase, exit flag and list index, so the same
                // action appearing twice gets two ids.
                string taskId = BossRuntimeActionIdentity.ResolveActionId(
                    action,
                    phase.Id,
                    abilityId: null,
                    exitAction: exitActions,
                    index);
                // The sequence is sampled before the claim and reported with the result as the
                // action's source.
                long sourceSequence = controller.EncounterState?.Sequence ?? 0L;
                BossActionRuntimeOutcome outcome;
                try
                {
                    // Without a live encounter, even the gameplay path falls back to presentation
                    // only.
                    if (allowGameplay &&
                        _liveEncounters.TryGetValue(
                            controller.EncounterId,
                            out LiveEncounter live))
                    {
                        EncounterStateSnapshot snapshot = live.State.Snapshot;
                        // The claim key is prefixed by enter/exit, so entry and exit actions
                        // sharing a task id never collide.
                        EncounterExecutionClaimResult claim =
                            live.State.TryClaimExecution(
                                EncounterExecutionKind.PhaseAction,
                                snapshot.Sequence,
                                (exitActions ? "phase-exit:" : "phase-enter:") + taskId,
                                CreateAuthority(snapshot));
                        if (!claim.IsGranted)
                        {
                            // A replayed claim maps to IdempotentReplay, an invalid state
                            // transition to PhaseSuperseded, and anything else to InvalidContext.
                            outcome = BossActionRuntimeOutcome.Skipped(
                                claim.IsReplay ? BossActionResultCode.IdempotentReplay : claim.Code == EncounterOperationCode.InvalidStateTransition ? BossActionResultCode.PhaseSuperseded : BossActionResultCode.InvalidContext,
                                claim.Message);
                            RaiseActionResult(
                                controller,
                                action,
                                taskId,
                                index,
                                sourceSequence,
                                phase.Id,
                                abilityId: null,
                                outcome,
                                authoritative: true);
                            continue;
                        }
                        outcome = ExecuteAuthoritativeAction(
                            controller,
                            action,
                            taskId,
                            index,
                            sourceSequence,
                            phase.Id,
                            null,
                            allowTransientPresentation,
                            exitActions);
                    }
                    else
                    {
                        // The presentation path discards its outcome and raises no action result.
                        ExecutePresentationAction(
                            controller,
                            action,
                            phase.Id,
                            string.Empty,
                            allowTransientPresentation: allowTransientPresentation);
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    // An exception in one action is reported as ExecutionFailed and the loop
                    // continues with the next action.
                    _log.Error(
                        ex,
                        $"Action {action.Kind} failed for boss '{controller.BossId}', phase '{phase.Id}'.");
                    outcome = BossActionRuntimeOutcome.Failed(
                        BossActionResultCode.ExecutionFailed,
                        ex.GetType().Name + ": " + ex.Message);
                }
                // Results are marked authoritative only when gameplay was allowed.
                RaiseActionResult(
                    controller,
                    action,
                    taskId,
                    index,
                    sourceSequence,
                    phase.Id,
                    abilityId: null,
                    outcome,
                    authoritative: allowGameplay);
            }
        }

        /// <summary>
        /// Dispatches a claimed action by type: stat multipliers and minion spawns do gameplay
        /// work, presentation kinds are delegated, and anything else is skipped.
        /// </summary>
        private BossActionRuntimeOutcome ExecuteAuthoritativeAction(
            BossRuntimeController controller,
            BossActionDefinition action,
            string actionId,
            int actionOrdinal,
            long sourceSequence,
            string phaseId,
            string? abilityId,
            bool allowTransientPresentation,
            bool exitAction)
        {
            switch (action)
            {
                case StatMultiplierAction stat:
                    return ApplyStatAction(
                        controller,
                        stat,
                        actionId,
                        sourceSequence,
                        phaseId,
                        abilityId);
                case SpawnMinionsAction spawn:
                    return SpawnMinions(
                        controller,
                        phaseId,
                        abilityId ?? string.Empty,
                        spawn,
                        actionId,
                        actionOrdinal,
                        sourceSequence,
                        target: null,
                        exitAction);
                case ToggleVisualNodeAction _:
                case SetVisualScaleAction _:
                case PlayAudioAction _:
                case SpawnVisualEffectAction _:
                    return ExecutePresentationAction(
                        controller,
                        action,
                        phaseId,
                        abilityId ?? string.Empty,
                        allowTransientPresentation);
                // Other action kinds need an ability resolution context, which phase actions lack,
                // so they are skipped rather than failed.
                default:
                    return BossActionRuntimeOutcome.Skipped(
                        BossActionResultCode.InvalidContext,
                        "This action requires an ability resolution context.");
            }
        }

        /// <summary>
        /// Applies presentation-only actions. Persistent visual toggles and scales apply even when
        /// transient presentation is suppressed, while audio and effects need it allowed.
        /// </summary>
        private BossActionRuntimeOutcome ExecutePresentationAction(
            BossRuntimeController controller,
            BossActionDefinition action,
            string phaseId,
            string abilityId,
            bool allowTransientPresentation)
        {
            switch (action)
            {
                case ToggleVisualNodeAction toggle:
                    if (toggle.Persistent || allowTransientPresentation)
                    {
                        // The visual change happens only on peers with a client started. A
                        // dedicated server still reports Applied, so server and clients log the
                        // same outcome.
                        if (InstanceFinder.IsClientStarted)
                        {
                            ToggleVisual(controller, toggle);
                        }
                        return BossActionRuntimeOutcome.Applied(
                            "Visual node state was applied to current presentation peers.");
                    }
                    return BossActionRuntimeOutcome.Skipped(
                        BossActionResultCode.PresentationSuppressed,
                        "Transient presentation was suppressed for a replay.");
                case SetVisualScaleAction scale:
                    if (scale.Persistent || allowTransientPresentation)
                    {
                        if (InstanceFinder.IsClientStarted)
                        {
                            ScaleVisual(controller, scale);
                        }
                        return BossActionRuntimeOutcome.Applied(
                            "Visual scale was applied to current presentation peers.");
                    }
                    return BossActionRuntimeOutcome.Skipped(
                        BossActionResultCode.PresentationSuppressed,
                        "Transient presentation was suppressed for a replay.");
                case PlayAudioAction audio:
                    if (!allowTransientPresentation)
                    {
                        return BossActionRuntimeOutcome.Skipped(
                            BossActionResultCode.PresentationSuppressed,
                            "Transient audio was suppressed for a replay.");
                    }
                    // Audio and effects are always treated as transient and have no persistent
                    // form.
                    if (InstanceFinder.IsClientStarted)
                    {
                        PlayAudio(controller, audio);
                    }
                    return BossActionRuntimeOutcome.Applied("Audio presentation was started.");
                case SpawnVisualEffectAction effect:
                    if (!allowTransientPresentation)
                    {
                        return BossActionRuntimeOutcome.Skipped(
                            BossActionResultCode.PresentationSuppressed,
                            "Transient effect was suppressed for a replay.");
                    }
                    if (InstanceFinder.IsClientStarted)
                    {
                        // Effects are spawned without geometry and tagged with the phase and
                        // ability ids.
                        SpawnTrackedEffect(
                            controller,
                            phaseId,
                            abilityId,
                            effect,
                            geometry: null);
                    }
                    return BossActionRuntimeOutcome.Applied(
                        "Visual effect presentation was started.");
                // Gameplay actions reaching this method are skipped as not presentation-only.
                default:
                    return BossActionRuntimeOutcome.Skipped(
                        BossActionResultCode.InvalidContext,
                        "Action is not presentation-only.");
            }
        }
    }
}
