/*
 * Runs the server side of a live boss encounter and the client side of its ability presentation.
 * It covers stat modifiers, timed expiry, the defeat and reward sequence, and the scheduled
 * ability path: begin, resolve, recovery, completion and cancellation. Most operations read the
 * encounter snapshot, then call a Try method on encounter.State with that snapshot's revision and
 * an authority built from it. PublishSnapshot runs only when the result reports Changed. Where a
 * local runtime such as the modifier ledger is changed first, it is captured beforehand and
 * restored if the encounter state rejects the matching change, so the ledger and the snapshot stay
 * in step. Action outcomes go through RaiseActionResult, which deduplicates them by key before
 * raising the completion event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FishNet;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

internal sealed partial class BossRuntimeServices
{
    /// <summary>
    /// Applies a stat multiplier to the controller's modifier ledger, then mirrors any
    /// non-permanent result into the encounter state. Both the ledger and the live encounter must
    /// exist, or the action fails with CapabilityUnavailable before anything changes. If the state
    /// upsert is rejected, the ledger entry is put back to the state captured before Apply, and the
    /// rejection is returned as a failure.
    /// </summary>
    private BossActionRuntimeOutcome ApplyStatAction(
        BossRuntimeController controller,
        StatMultiplierAction action,
        string actionId,
        long sourceSequence,
        string phaseId,
        string abilityId)
    {
        if (!_modifierRuntimes.TryGetValue(controller, out var modifiers) ||
            !_liveEncounters.TryGetValue(controller.EncounterId, out var encounter))
        {
            return BossActionRuntimeOutcome.Failed(
                BossActionResultCode.CapabilityUnavailable,
                "Stat modifier runtime is unavailable.");
        }

        string modifierId = BossRuntimeActionIdentity.ResolveModifierId(
            action,
            actionId,
            phaseId,
            abilityId);
        // Permanent modifiers skip the capture because they return at the Applied/Permanent check
        // below, before any rollback could use it.
        var previousState = action.Lifetime == BossModifierLifetime.Permanent
            ? null
            : modifiers.CaptureModifier(modifierId);
        BossActionRuntimeOutcome outcome = modifiers.Apply(
            action,
            actionId,
            sourceSequence,
            phaseId.Length == 0 ? null : phaseId,
            abilityId,
            CurrentServerTime);
        // Outcomes that were not applied, and every permanent modifier, are returned as they are;
        // only timed or scoped modifiers are written into the encounter snapshot.
        if (outcome.Status != BossActionExecutionStatus.Applied ||
            action.Lifetime == BossModifierLifetime.Permanent)
        {
            return outcome;
        }

        // The ledger is read again after Apply so that the snapshot stores the entry the ledger
        // actually kept, not one rebuilt from the action definition.
        if (!modifiers.TryGet(modifierId, out BossActiveModifierSnapshot? modifierSnapshot))
        {
            return BossActionRuntimeOutcome.Failed(BossActionResultCode.ExecutionFailed,
                "Applied modifier was not retained by its ledger.");
        }

        EncounterStateSnapshot state = encounter.State.Snapshot;
        // The revision and the authority both come from the same snapshot that was just read, so
        // the upsert is judged against that exact state.
        EncounterOperationResult result = encounter.State.TryUpsertModifier(
            modifierSnapshot!,
            state.Revision,
            CreateAuthority(state));
        if (!result.Succeeded)
        {
            // A failed restore is only logged, and the action is still reported as failed, so the
            // caller never sees Applied for a modifier that the state refused.
            if (!modifiers.RestoreModifier(previousState, modifierId, out string rollback))
            {
                _log.Error("Stat modifier transaction rollback failed: " + rollback);
            }

            // Only ExecutionBudgetExceeded keeps its own code. Every other rejection is reported as
            // ExecutionFailed.
            return BossActionRuntimeOutcome.Failed(
                result.Code == EncounterOperationCode.ExecutionBudgetExceeded
                    ? BossActionResultCode.BudgetExceeded
                    : BossActionResultCode.ExecutionFailed,
                result.Message);
        }

        // An upsert that succeeds without changing anything, such as a re-apply of an identical
        // modifier, does not republish.
        if (result.Changed)
        {
            PublishSnapshot(encounter);
        }

        return outcome;
    }

    /// <summary>
    /// Removes every modifier whose expiry time is at or before serverTime. For example, an entry
    /// expiring at 10.0 goes at serverTime 10.0. Each removal is its own ledger-then-state
    /// transaction, and the loop publishes at most once. Nothing happens when either the ledger or
    /// the live encounter is missing.
    /// </summary>
    private void ExpireStatModifiers(BossRuntimeController controller, double serverTime)
    {
        if (!_modifierRuntimes.TryGetValue(controller, out BossStatModifierRuntime? modifiers) ||
            !_liveEncounters.TryGetValue(controller.EncounterId, out BossRuntimeServices.LiveEncounter? encounter))
        {
            return;
        }

        bool changed = false;
        // The expired set is copied to an array before any removal, so changes to the ledger
        // cannot disturb the loop. Ordinal ordering by id gives the same removal order on every
        // run.
        foreach (BossActiveModifierSnapshot snapshot in
            modifiers.Snapshots
                .Where(item => item.ExpiresAtServerTime <= serverTime)
                .OrderBy(item => item.ModifierId, StringComparer.Ordinal)
                .ToArray())
        {
            ActiveBossStatModifier previousState =
                modifiers.CaptureModifier(snapshot.ModifierId);
            // The ledger is changed first. If that fails, the encounter state is left alone and
            // the loop moves on to the next expired modifier.
            if (!modifiers.RemoveModifier(snapshot.ModifierId, out string rollback))
            {
                _log.Error("Timed modifier rollback failed safely: " + rollback);
                continue;
            }

            EncounterStateSnapshot state = encounter.State.Snapshot;
            EncounterOperationResult result =
                encounter.State.TryRemoveModifier(
                    snapshot.ModifierId,
                    state.Revision,
                    CreateAuthority(state));
            // If the state refuses the removal, the ledger entry is restored so both sides still
            // hold the modifier. It can then be tried again on a later expiry pass.
            if (!result.Succeeded)
            {
                if (!modifiers.RestoreModifier(previousState, snapshot.ModifierId,
                        out string restoreRollback))
                {
                    _log.Error("Timed modifier transaction rollback failed: " +
                               restoreRollback);
                }

                _log.Error("Timed modifier snapshot removal failed: " +
                           result.Code + ": " + result.Message);
                continue;
            }

            // The flags are OR-ed together so a batch of expiries leads to a single
            // PublishSnapshot after the loop.
            changed |= result.Changed;
        }

        if (changed)
        {
            PublishSnapshot(encounter);
        }
    }

    /// <summary>
    /// Raises one ActionCompleted event per distinct action attempt. It does nothing until the
    /// controller's spawn event has been published and the controller has a result set. Repeat
    /// reports for the same key are dropped, as are new keys once 4096 have been stored for that
    /// controller.
    /// </summary>
    private void RaiseActionResult(
        BossRuntimeController controller,
        BossActionDefinition action,
        string actionId,
        int actionOrdinal,
        long sequence,
        string? phaseId,
        string abilityId,
        BossActionRuntimeOutcome outcome,
        bool authoritative)
    {
        if (!controller.SpawnEventPublished ||
            !_completedActionResults.TryGetValue(controller, out var observed))
        {
            return;
        }

        // Builds the key from authority, sequence, ordinal, phase, ability and action id. For
        // example, an authoritative result for sequence 7, ordinal 2, no phase, ability "slam" and
        // action "a" becomes "s:7:2:-:slam:a". The s/c prefix keeps server and client reports for
        // the same action apart.
        string key = (authoritative ? "s:" : "c:") +
                     sequence.ToString(CultureInfo.InvariantCulture) + ":" +
                     actionOrdinal.ToString(CultureInfo.InvariantCulture) + ":" +
                     (phaseId ?? "-") + ":" + (abilityId ?? "-") + ":" + actionId;
        // The duplicate check comes before the budget check, so keys already seen still return
        // quietly once the set is full.
        if (observed.Contains(key))
        {
            return;
        }

        // Once 4096 keys are stored, every new observation is dropped with a warning and is never
        // added to the set.
        if (observed.Count >= 4096)
        {
            _log.Warning("Action result budget was exhausted for encounter '" +
                         controller.EncounterId +
                         "'; additional observations fail closed.");
            return;
        }

        observed.Add(key);
        string message = outcome.Message;
        // Long messages keep only their first MaximumResultMessageLength characters before they
        // enter the snapshot.
        if (message.Length > BossDefinitionValidator.MaximumResultMessageLength)
        {
            message = message[..BossDefinitionValidator.MaximumResultMessageLength];
        }

        var snapshot = new BossActionResultSnapshot(
            controller.EncounterId,
            controller.BossId,
            actionId,
            action.Kind,
            actionOrdinal,
            sequence,
            CurrentServerTick,
            CurrentServerTime,
            outcome.Status,
            outcome.Code,
            outcome.AttemptedTargets,
            outcome.AffectedTargets,
            outcome.SpawnedEntities,
            phaseId,
            abilityId,
            message);
        BossEvents.RaiseActionCompleted(controller.Handle, snapshot, authoritative);
    }

    /// <summary>
    /// Passes a minion defeat to the first condition runtime whose controller has the minion's
    /// owner encounter id, compared by ordinal. It returns after that runtime, so at most one
    /// runtime records the defeat.
    /// </summary>
    private void OnOwnedMinionDefeated(BossOwnedMinionSnapshot minion)
    {
        foreach (KeyValuePair<BossRuntimeController, BossReactiveConditionRuntime> pair in
                 _conditionRuntimes)
        {
            if (!string.Equals(pair.Key.EncounterId, minion.OwnerEncounterId, StringComparison.Ordinal))
            {
                continue;
            }

            pair.Value.RecordMinionDefeated(minion.GroupId, CurrentServerTime);
            return;
        }
    }

    /// <summary>
    /// Moves a defeated encounter through Active, Defeated and Rewards, then spawns each reward
    /// under its own execution claim. It returns false on clients, when there is no live encounter,
    /// when a phase exit or transition fails, or when the lifecycle is one it cannot resume from.
    /// It returns true once in Cleanup or after the reward loop.
    /// </summary>
    internal bool HandleDefeat(BossRuntimeController controller)
    {
        // The boss bar is unregistered before the server check, so clients drop it as well as the
        // server.
        _bossBar.Unregister(controller);
        if (!InstanceFinder.IsServerStarted)
        {
            return false;
        }

        if (!_liveEncounters.TryGetValue(controller.EncounterId,
                out BossRuntimeServices.LiveEncounter? encounter))
        {
            _log.Error("Defeat for '" + controller.EncounterId +
                       "' has no authoritative encounter reservation.");
            return false;
        }

        // The lifecycle is re-read after each transition, so a call that finds the encounter
        // already in Defeated or Rewards resumes from that step instead of repeating
        // earlier ones.
        EncounterLifecycleState lifecycle = encounter.State.Snapshot.Lifecycle;
        if (lifecycle == EncounterLifecycleState.Active)
        {
            // A failed phase exit returns before the lifecycle changes, so a later call starts
            // again from Active.
            if (encounter.State.Snapshot.ActivePhaseId is not null &&
                !ExitActivePhase(controller, encounter, encounter.State.Snapshot.ActivePhaseId, true))
            {
                return false;
            }

            if (_abilityRuntimes.TryGetValue(controller, out BossAbilityRuntime? abilities))
            {
                // Abilities are cancelled and defeat ownership is cleaned up before entering
                // Defeated, so nothing the boss owns is still running once the snapshot shows it
                // defeated.
                abilities.CancelTerminal("The boss was defeated.");
            }

            _ownership.CleanupBossDefeat(controller.EncounterId);
            if (!TryTransition(encounter, EncounterLifecycleState.Defeated))
            {
                return false;
            }

            lifecycle = encounter.State.Snapshot.Lifecycle;
        }

        if (lifecycle == EncounterLifecycleState.Defeated)
        {
            if (!TryTransition(encounter, EncounterLifecycleState.Rewards))
            {
                return false;
            }

            lifecycle = encounter.State.Snapshot.Lifecycle;
        }

        // A delayed cleanup remains suspended until rewards reconcile. A crash inside
        // this method therefore resumes here when the authoritative death event replays.
        if (lifecycle == EncounterLifecycleState.Cleanup)
        {
            return true;
        }

        if (lifecycle != EncounterLifecycleState.Rewards)
        {
            _log.Error($"Defeat for '{controller.EncounterId}' cannot resume from lifecycle {lifecycle}.");
            return false;
        }

        // Rewards spawn at the rig's world centre of mass when a rig exists, and at the
        // controller's transform position otherwise.
        Vector3 rewardOrigin = controller.Creature.Rig == null
            ? controller.transform.position
            : controller.Creature.Rig.worldCenterOfMass;
        // Each reward index claims "reward:i" against the current sequence. A claim that is a
        // replay is skipped without logging, so a resumed defeat does not spawn a reward twice.
        // Other refusals are logged and skipped, and the loop goes on with the next reward.
        for (int i = 0; i < controller.Definition.Rewards.Count; i++)
        {
            EncounterStateSnapshot classificationState = encounter.State.Snapshot;
            EncounterExecutionClaimResult claim = encounter.State.TryClaimExecution(
                EncounterExecutionKind.Reward,
                classificationState.Sequence,
                "reward:" + i.ToString(),
                CreateAuthority(classificationState));
            if (!claim.IsGranted)
            {
                if (!claim.IsReplay)
                {
                    _log.Error($"Reward {i} for '{controller.BossId}' was blocked: " +
                               $"{claim.Code}: {claim.Message}");
                }
                continue;
            }

            // Seeds are offset by index so each reward gets its own roll. For example, seed 1000
            // gives 1000, 1001 and 1002 for three rewards.
            if (!_rewards.TrySpawn(
                    controller.Definition.Rewards[i],
                    rewardOrigin,
                    controller.DeterministicSeed + i,
                    out string message))
            {
                _log.Error($"Reward {i} for '{controller.BossId}' failed: {message}");
                continue;
            }

            _log.Debug($"Reward {i} for '{controller.BossId}': {message}");
        }

        // Returns true even when some rewards were blocked or failed to spawn, because the
        // lifecycle has still reached Rewards.
        return true;
    }

    /// <summary>
    /// Runs on the server only, and moves the encounter to cleanup when it is still live.
    /// </summary>
    internal void CompleteDefeatLifecycle(BossRuntimeController controller)
    {
        if (!InstanceFinder.IsServerStarted)
        {
            return;
        }

        if (_liveEncounters.TryGetValue(controller.EncounterId,
                out BossRuntimeServices.LiveEncounter? encounter))
        {
            // forgetEncounter: false distinguishes a normal defeat from the teardown path, which passes
            // true.
            AdvanceToCleanup(encounter, forgetEncounter: false);
        }
    }

    /// <summary>
    /// Returns the phase's position in the order produced by BossDefinitionValidator.OrderPhases,
    /// not its position in the definition list. Returns -1 when no phase has that id, compared by
    /// ordinal.
    /// </summary>
    private int FindPhaseIndex(BossDefinition definition, string phaseId)
    {
        IReadOnlyList<BossPhaseDefinition> phases = BossDefinitionValidator.OrderPhases(definition.Phases);
        for (int i = 0; i < phases.Count; i++)
        {
            if (string.Equals(phases[i].Id, phaseId, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Unlike FindPhaseIndex, this scans the phases in definition order and returns the phase
    /// itself, or null when none matches.
    /// </summary>
    private static BossPhaseDefinition? FindPhase(BossDefinition definition, string phaseId)
    {
        for (int i = 0; i < definition.Phases.Count; i++)
        {
            BossPhaseDefinition phase = definition.Phases[i];
            if (string.Equals(phase.Id, phaseId, StringComparison.Ordinal))
            {
                return phase;
            }
        }

        return null;
    }

    /// <summary>
    /// Asks the encounter state for a lifecycle change using the current revision. It logs and
    /// returns false on refusal, and publishes only on an actual change. A success that changes
    /// nothing still returns true, which lets HandleDefeat move on.
    /// </summary>
    private bool TryTransition(BossRuntimeServices.LiveEncounter encounter, EncounterLifecycleState nextState)
    {
        EncounterStateSnapshot snapshot = encounter.State.Snapshot;
        EncounterOperationResult result = encounter.State.TryTransition(
            nextState,
            snapshot.Revision,
            CreateAuthority(snapshot));
        if (!result.Succeeded)
        {
            _log.Error($"Encounter '{snapshot.EncounterId}' could not enter {nextState}: " +
                       $"{result.Code}: {result.Message}");
            return false;
        }

        if (result.Changed)
        {
            PublishSnapshot(encounter);
        }

        return true;
    }

    /// <summary>
    /// Opens a scheduled ability in the encounter state. This needs the server, a controller that
    /// is not blocked by aquatic recovery, a live encounter and an Active lifecycle. Returns true
    /// when the state changed or treated the call as an idempotent replay, and false for any other
    /// success that changed nothing.
    /// </summary>
    internal bool TryBeginScheduledAbility(
        BossRuntimeController controller,
        AbilitySchedulerCommand command,
        ResolvedAbilityGeometry geometry,
        EncounterEntityReference? target)
    {
        if (!InstanceFinder.IsServerStarted)
        {
            return false;
        }

        if (controller.IsAquaticRecoveryBlockingAbilities ||
            !_liveEncounters.TryGetValue(
                controller.EncounterId,
                out BossRuntimeServices.LiveEncounter? encounter))
        {
            return false;
        }

        EncounterStateSnapshot snapshot = encounter.State.Snapshot;
        if (snapshot.Lifecycle != EncounterLifecycleState.Active)
        {
            return false;
        }

        // The proposed sequence is checked against the final authority context before the
        // encounter state can advance. A stale retry therefore cannot open an ability.
        long proposedSequence = snapshot.Sequence == long.MaxValue
            ? long.MaxValue
            : snapshot.Sequence + 1L;
        EncounterAuthorityContext authority = CreateAuthority(
            snapshot,
            proposedSequence,
            target,
            command.TelegraphServerTime);
        EncounterOperationResult result = encounter.State.TryBeginAbility(
            command.Ability.Id,
            command.TelegraphServerTime,
            command.ResolveServerTime,
            command.ResolveEndServerTime,
            command.RecoveryEndServerTime,
            EncounterGeometrySnapshot.FromDefinition(command.Ability.Geometry),
            geometry.Origin,
            geometry.Direction,
            geometry.TargetPosition,
            snapshot.Revision,
            authority);
        if (!result.Succeeded)
        {
            _log.Error($"Ability '{command.Ability.Id}' could not begin for '{controller.EncounterId}': " +
                       $"{result.Code}: {result.Message}");
            return false;
        }

        if (result.Changed)
        {
            PublishSnapshot(encounter);
        }

        // A replayed begin counts as success, so the scheduler can continue with an ability that
        // an earlier identical call already opened.
        return result.Changed || result.IsIdempotentReplay;
    }

    /// <summary>
    /// Runs each action of the ability once its telegraph is due. It acts only when the active
    /// ability is Telegraphing, carries the snapshot's current sequence and matches the command's
    /// ability id; any other state returns silently. Each action claims its own execution slot, and
    /// a failure in one action does not stop the next one.
    /// </summary>
    internal void ResolveScheduledAbility(
        BossRuntimeController controller,
        AbilitySchedulerCommand command,
        ResolvedAbilityGeometry geometry,
        EncounterEntityReference? target,
        bool followTarget,
        IReadOnlyCollection<Player> eligiblePlayers,
        ServerCombatActionRunner combat)
    {
        if (!InstanceFinder.IsServerStarted ||
            !_liveEncounters.TryGetValue(
                controller.EncounterId,
                out BossRuntimeServices.LiveEncounter? encounter))
        {
            return;
        }

        EncounterStateSnapshot snapshot = encounter.State.Snapshot;
        EncounterAbilitySnapshot? active = snapshot.ActiveAbility;
        if (active is null ||
            active.State != EncounterAbilityState.Telegraphing ||
            active.Sequence != snapshot.Sequence ||
            !string.Equals(
                active.AbilityId,
                command.Ability.Id,
                StringComparison.Ordinal))
        {
            return;
        }

        // A geometry updater is built only when the command follows its target, and it may still
        // be null when the target is already gone.
        Func<ResolvedAbilityGeometry, ResolvedAbilityGeometry>? geometryProvider =
            followTarget
                ? CreateFollowGeometryUpdater(
                    controller,
                    command.Ability,
                    target,
                    eligiblePlayers)
                : null;
        // The target player's anchor is resolved once and passed to minion spawns. It stays null
        // when there is no target or the player cannot be resolved as eligible.
        Transform? aquaticTrackingAnchor = null;
        if (target is not null &&
            PlayerCombatAnchorAdapter.TryGetTransform(
                GameAbilityTargetSource.ResolvePlayer(target, requireServerEligibility: true),
                out Transform trackedAnchor))
        {
            aquaticTrackingAnchor = trackedAnchor;
        }

        for (int index = 0; index < command.Ability.Actions.Count; index++)
        {
            BossActionDefinition action = command.Ability.Actions[index];
            EncounterStateSnapshot actionGateState = encounter.State.Snapshot;
            string actionId = BossRuntimeActionIdentity.ResolveActionId(
                action,
                actionGateState.ActivePhaseId,
                command.Ability.Id,
                exitAction: false,
                ordinal: index);
            // Clamps the current time into the resolve window. With a resolve time of 10 and an
            // end of 12, a current time of 9 gives 10, 11 gives 11, and 15 gives 12.
            double commandClaimTime = Math.Max(
                command.ResolveServerTime,
                Math.Min(
                    CurrentServerTime,
                    command.ResolveEndServerTime));
            // One physical command owns one side-effect step. The resolver may re-enter
            // this method for multi-hit actions on later ticks, but each hit binds every
            // reference, target and spawn point from this retained authoritative attempt
            // rather than from a retargeted scene picker.
            EncounterExecutionClaimResult actionClaim =
                encounter.State.TryClaimExecution(
                    EncounterExecutionKind.AbilityGameplay,
                    actionGateState.Sequence,
                    "ability:" + index.ToString(CultureInfo.InvariantCulture),
                    CreateAuthority(
                        actionGateState,
                        actionGateState.Sequence,
                        target,
                        commandClaimTime));
            // A refused claim still produces a Skipped result. Replays map to IdempotentReplay,
            // budget refusals to BudgetExceeded, and everything else to TargetSelectionRejected.
            // Only refusals that are not replays are logged.
            if (!actionClaim.IsGranted)
            {
                if (!actionClaim.IsReplay)
                {
                    _log.Error(
                        $"Ability action {index} for '{controller.EncounterId}' was blocked: " +
                        $"{actionClaim.Code}: {actionClaim.Message}");
                }

                RaiseActionResult(
                    controller,
                    action,
                    actionId,
                    index,
                    actionGateState.Sequence,
                    actionGateState.ActivePhaseId,
                    command.Ability.Id,
                    BossActionRuntimeOutcome.Skipped(
                        actionClaim.IsReplay
                            ? BossActionResultCode.IdempotentReplay
                            : actionClaim.Code == EncounterOperationCode.ExecutionBudgetExceeded
                                ? BossActionResultCode.BudgetExceeded
                                : BossActionResultCode.TargetSelectionRejected,
                        actionClaim.Message),
                    authoritative: true);
                continue;
            }

            try
            {
                BossActionRuntimeOutcome? immediate = null;
                switch (action)
                {
                // Damage and force actions are handed to the combat runner, which reports through
                // its callback. immediate therefore stays null and nothing is raised below for
                // them.
                case AreaDamageAction:
                case ForceAction:
                {
                    // These copies are needed because the for loop shares one index variable
                    // across iterations. Without them, a callback that fires on a later tick would
                    // report the last ordinal instead of this one.
                    var capturedAction = action;
                    var capturedOrdinal = index;
                    var capturedSequence = actionGateState.Sequence;
                    var capturedPhase = actionGateState.ActivePhaseId;
                    combat.Begin(
                        action,
                        geometry,
                        target,
                        followTarget,
                        eligiblePlayers,
                        geometryProvider,
                        command.ResolveServerTime,
                        command.ResolveEndServerTime,
                        outcome => RaiseActionResult(
                            controller,
                            capturedAction,
                            actionId,
                            capturedOrdinal,
                            capturedSequence,
                            capturedPhase,
                            command.Ability.Id,
                            outcome,
                            authoritative: true));
                    break;
                }

                case StatMultiplierAction statAction:
                    // The phase is passed as an empty string when none is active, and
                    // ApplyStatAction turns it back into null.
                    immediate = ApplyStatAction(
                        controller,
                        statAction,
                        actionId,
                        actionGateState.Sequence,
                        actionGateState.ActivePhaseId ?? string.Empty,
                        command.Ability.Id);
                    break;

                case SpawnMinionsAction spawnAction:
                    immediate = SpawnMinions(
                        controller,
                        encounter.State.Snapshot.ActivePhaseId ?? string.Empty,
                        command.Ability.Id,
                        spawnAction,
                        actionId,
                        index,
                        actionGateState.Sequence,
                        aquaticTrackingAnchor,
                        exitAction: false);
                    break;

                case DashAction dash:
                    immediate = ExecuteDash(
                        controller,
                        dash,
                        geometry,
                        actionGateState.Sequence);
                    break;

                // On the server these presentation actions only report Applied. The same four
                // kinds are played on clients by ExecuteReplicatedAbilityPresentation.
                case ToggleVisualNodeAction:
                case SetVisualScaleAction:
                case PlayAudioAction:
                case SpawnVisualEffectAction:
                    immediate = BossActionRuntimeOutcome.Applied(
                        "Presentation action was confirmed for current peers.");
                    break;

                // Action types with no case here are skipped rather than failed.
                default:
                    immediate = BossActionRuntimeOutcome.Skipped(
                        BossActionResultCode.TargetSelectionRejected,
                        "Unsupported ability action type.");
                    break;
                }

                if (immediate is BossActionRuntimeOutcome completed)
                {
                    RaiseActionResult(
                        controller,
                        action,
                        actionId,
                        index,
                        actionGateState.Sequence,
                        actionGateState.ActivePhaseId,
                        command.Ability.Id,
                        completed,
                        authoritative: true);
                }
            }
            catch (Exception exception)
            {
                // The exception becomes a Failed result made of its type name and message, which
                // RaiseActionResult may shorten. The loop then continues with the next action.
                _log.Error(exception,
                    $"Ability action {action.Kind} failed for '{controller.EncounterId}', " +
                    $"sequence {actionGateState.Sequence}.");
                RaiseActionResult(
                    controller,
                    action,
                    actionId,
                    index,
                    actionGateState.Sequence,
                    actionGateState.ActivePhaseId,
                    command.Ability.Id,
                    BossActionRuntimeOutcome.Failed(
                        BossActionResultCode.ExecutionFailed,
                        $"{exception.GetType().Name}: {exception.Message}"),
                    authoritative: true);
            }
        }

        // The first resolver tick is in the same frame that emits a due effect. For a
        // future-dated hit it is dormant; for an immediate contact window its evidence
        // becomes available before the encounter can enter recovery or submit the final set.
        combat.Tick(Math.Max(
            command.ResolveServerTime,
            Math.Min(CurrentServerTime, command.ResolveEndServerTime)));
    }

    /// <summary>
    /// Returns the function the combat runner uses to update geometry while an action is running.
    /// Self abilities always re-centre on the boss. With no target the result is null, so the
    /// geometry stays fixed. Otherwise the function moves to the target's current position only
    /// while that player is eligible, has a combat anchor and is in the eligible set from the
    /// snapshot; in every other case it returns the current geometry unchanged.
    /// </summary>
    private static Func<ResolvedAbilityGeometry, ResolvedAbilityGeometry>? CreateFollowGeometryUpdater(
        BossRuntimeController controller,
        BossAbilityDefinition ability,
        EncounterEntityReference? target,
        IReadOnlyCollection<Player> eligiblePlayers)
    {
        if (ability.TargetSelector.Kind == BossTargetSelectorKind.Self)
        {
            return _ => ResolvedAbilityGeometry.Create(
                ability.Geometry,
                controller.transform,
                controller.transform.position,
                BossTargetSelectorKind.Self);
        }

        if (target is null)
        {
            // A lock that disappeared before resolve can degrade only to its last admitted
            // horizontal direction. It never targets a player who was absent at snapshot.
            return null;
        }

        return current =>
        {
            Player? player = GameAbilityTargetSource.ResolvePlayer(target, requireServerEligibility: true);
            if (!GameAbilityTargetSource.IsEligible(player) ||
                !PlayerCombatAnchorAdapter.TryGetPosition(player, out Vector3 position))
            {
                // Presence and combat eligibility are deliberately separate
                // responsibilities. An incapacitated revival candidate may sit through an
                // in-progress channel without receiving downed damage or force.
                return current;
            }

            bool snapshotApplicable = false;
            // Players are matched by reference, so a player who was not in the snapshot set is
            // never followed, even if they are eligible now.
            foreach (Player eligible in eligiblePlayers)
            {
                if (ReferenceEquals(eligible, player))
                {
                    snapshotApplicable = true;
                    break;
                }
            }

            if (!snapshotApplicable)
            {
                return current;
            }

            return ResolvedAbilityGeometry.Create(
                ability.Geometry,
                controller.transform,
                position,
                ability.TargetSelector.Kind);
        };
    }

    /// <summary>
    /// Carries out a dash on the boss's Rigidbody. It is skipped when the rig is missing or
    /// kinematic, or when the planner rejects the geometry. An unbounded plan sets the velocity
    /// directly. A bounded plan is handed to a BossDashMotionController, which is added on first
    /// use.
    /// </summary>
    private static BossActionRuntimeOutcome ExecuteDash(
        BossRuntimeController controller,
        DashAction action,
        ResolvedAbilityGeometry geometry,
        long abilitySequence)
    {
        Rigidbody body = controller.Creature.Rig;
        if (body == null || body.isKinematic)
        {
            return BossActionRuntimeOutcome.Skipped(
                BossActionResultCode.CapabilityUnavailable,
                "The boss template has no dynamic Rigidbody for DashAction.");
        }

        // Aquatic recovery is cancelled before planning, so the dash is planned from the body's
        // state without that recovery.
        controller.CancelAquaticRecoveryForCombat();
        BossDashMotionController? motion =
            controller.GetComponent<BossDashMotionController>();
        // When a motion controller is already attached, the baseline velocity is passed through
        // its WithoutOwnedHorizontalVelocity before planning. Without a controller the body's raw
        // velocity is used.
        Vector3 baseline = motion == null
            ? body.linearVelocity
            : motion.WithoutOwnedHorizontalVelocity(body, body.linearVelocity);
        if (!BossDashMotionPlanner.TryPlan(
                body.worldCenterOfMass,
                baseline,
                geometry,
                action,
                out BossDashMotionPlan plan,
                out string diagnostic))
        {
            return BossActionRuntimeOutcome.Skipped(
                BossActionResultCode.TargetSelectionRejected,
                diagnostic);
        }

        if (!plan.Bounded)
        {
            // Any running bounded dash is cancelled first, so the impulse replaces its horizontal
            // motion instead of adding to it.
            motion?.Cancel(removeOwnedHorizontalVelocity: true);
            body.linearVelocity = plan.InitialVelocity;
            return BossActionRuntimeOutcome.Applied(
                "Authoritative boss dash impulse applied.");
        }

        motion ??= controller.gameObject.AddComponent<BossDashMotionController>();
        // The ability sequence is passed to the motion controller with the plan, so the bounded
        // dash is tied to the ability that started it.
        motion.Begin(controller, body, plan, abilitySequence);
        return BossActionRuntimeOutcome.Applied(
            $"Authoritative bounded boss dash started for at most {plan.MaximumTravelDistance:0.###}m.");
    }

    /// <summary>
    /// Moves the active ability into recovery. The authority uses the active ability's target and
    /// no server time. Failures are logged and leave the state unchanged.
    /// </summary>
    internal void TryBeginAbilityRecovery(BossRuntimeController controller)
    {
        if (!TryGetLive(controller, out BossRuntimeServices.LiveEncounter? encounter))
        {
            return;
        }

        EncounterStateSnapshot snapshot = encounter.State.Snapshot;
        EncounterOperationResult result = encounter.State.TryBeginRecovery(
            snapshot.Revision,
            CreateAuthority(snapshot, snapshot.Sequence, snapshot.ActiveAbility?.Target, null));
        if (!result.Succeeded)
        {
            _log.Error($"Ability recovery failed for '{controller.EncounterId}': " +
                       $"{result.Code}: {result.Message}");
            return;
        }

        if (result.Changed)
        {
            PublishSnapshot(encounter);
        }
    }

    /// <summary>
    /// Completes the active ability. Modifiers scoped to that ability's sequence are removed first,
    /// then the state is asked to complete the ability. If the state refuses, the captured
    /// modifiers are restored. Only a committed change notifies the controller and the condition
    /// runtime, and then publishes.
    /// </summary>
    internal void TryCompleteScheduledAbility(BossRuntimeController controller)
    {
        if (!TryGetLive(controller, out BossRuntimeServices.LiveEncounter? encounter))
        {
            return;
        }

        EncounterStateSnapshot snapshot = encounter.State.Snapshot;
        EncounterAbilitySnapshot? completingAbility = snapshot.ActiveAbility;
        _modifierRuntimes.TryGetValue(controller, out BossStatModifierRuntime? completingModifiers);
        IReadOnlyList<ActiveBossStatModifier> previousAbilityModifiers =
            completingAbility is not null && completingModifiers is not null
                ? completingModifiers.CaptureForAbility(completingAbility.Sequence)
                : Array.Empty<ActiveBossStatModifier>();
        // If the modifiers cannot be removed, the method returns before the state is touched, so
        // the ability stays active with its modifiers still in place.
        if (completingAbility is not null &&
            completingModifiers is not null &&
            !completingModifiers.RemoveForAbility(
                completingAbility.Sequence,
                out string rollback))
        {
            _log.Error("Ability modifier rollback failed safely: " + rollback);
            return;
        }

        EncounterOperationResult result = encounter.State.TryCompleteAbility(
            snapshot.Revision,
            CreateAuthority(snapshot, snapshot.Sequence, snapshot.ActiveAbility?.Target, null));
        if (!result.Succeeded)
        {
            if (completingModifiers is not null &&
                !completingModifiers.RestoreModifiers(
                    previousAbilityModifiers,
                    out string restoreRollback))
            {
                _log.Error("Ability modifier transaction rollback failed: " + restoreRollback);
            }

            _log.Error($"Ability completion failed for '{controller.EncounterId}': " +
                       $"{result.Code}: {result.Message}");
            return;
        }

        // Presence, phase and ability conditions observe the committed encounter boundary.
        // Notifying a rejected transition would let unrelated peers advance their private
        // thresholds while the authoritative snapshot still contains the ability.
        if (result.Changed)
        {
            // The ability id and phase are taken from the snapshot read before completion, because
            // the committed state no longer holds the ability.
            if (completingAbility is not null)
            {
                controller.NotifyAbilityCompleted(
                    snapshot.ActivePhaseId,
                    completingAbility.AbilityId);
                if (_conditionRuntimes.TryGetValue(
                        controller,
                        out BossReactiveConditionRuntime? conditions))
                {
                    conditions.RecordAbilityCompleted(
                        completingAbility.AbilityId,
                        CurrentServerTime);
                }
            }

            PublishSnapshot(encounter);
        }
    }

    /// <summary>
    /// Cancels an active ability that is not already terminal, and returns early otherwise. The
    /// modifier handling matches completion: remove, then restore if the state refuses. Unlike
    /// completion, a successful cancel does not notify the controller or the condition runtime; it
    /// only publishes and logs the reason.
    /// </summary>
    internal void TryCancelScheduledAbility(BossRuntimeController controller, string reason)
    {
        if (!TryGetLive(controller, out BossRuntimeServices.LiveEncounter? encounter))
        {
            return;
        }

        EncounterStateSnapshot snapshot = encounter.State.Snapshot;
        if (snapshot.ActiveAbility is null ||
            snapshot.ActiveAbility.IsTerminal)
        {
            return;
        }

        EncounterAbilitySnapshot cancellingAbility = snapshot.ActiveAbility;
        _modifierRuntimes.TryGetValue(controller, out BossStatModifierRuntime? cancellingModifiers);
        IReadOnlyList<ActiveBossStatModifier> previousAbilityModifiers =
            cancellingModifiers?.CaptureForAbility(cancellingAbility.Sequence) ??
            Array.Empty<ActiveBossStatModifier>();
        if (cancellingModifiers is not null &&
            !cancellingModifiers.RemoveForAbility(
                cancellingAbility.Sequence,
                out string rollback))
        {
            _log.Error("Cancelled ability modifier rollback failed safely: " + rollback);
            return;
        }

        EncounterOperationResult result = encounter.State.TryCancelAbility(
            snapshot.Revision,
            CreateAuthority(
            snapshot,
            snapshot.Sequence,
            snapshot.ActiveAbility.Target,
            null));
        if (!result.Succeeded)
        {
            if (cancellingModifiers is not null &&
                !cancellingModifiers.RestoreModifiers(
                    previousAbilityModifiers,
                    out string restoreRollback))
            {
                _log.Error("Cancelled ability modifier transaction rollback failed: " +
                           restoreRollback);
            }

            _log.Error($"Ability cancellation failed for '{controller.EncounterId}': " +
                       $"{result.Code}: {result.Message}");
            return;
        }

        if (result.Changed)
        {
            PublishSnapshot(encounter);
            _log.Debug($"Ability for '{controller.EncounterId}' cancelled: {reason}");
        }
    }

    /// <summary>
    /// Passes the cleanup to the ownership tracker for everything tied to this ability in the
    /// encounter.
    /// </summary>
    internal void CleanupAbilityResources(string encounterId, string abilityId)
    {
        _ownership.CleanupAbility(encounterId, abilityId);
    }

    internal void CleanupPhaseResources(string encounterId, string phaseId)
    {
        _ownership.CleanupPhase(encounterId, phaseId);
    }

    internal void CleanupEncounterResources(string encounterId)
    {
        _ownership.CleanupEncounter(encounterId);
    }

    /// <summary>
    /// Plays an ability's presentation actions on a client and returns undo actions for the visual
    /// node toggles, scale changes and audio. Visual effects are spawned without an undo entry. The
    /// list is empty when no client is started. A failure in one action is logged, and the rest
    /// still run.
    /// </summary>
    internal IReadOnlyList<Action> ExecuteReplicatedAbilityPresentation(
        BossRuntimeController controller,
        BossAbilityDefinition ability,
        ResolvedAbilityGeometry geometry)
    {
        var rollbacks = new List<Action>();
        if (!InstanceFinder.IsClientStarted)
        {
            return rollbacks;
        }

        foreach (BossActionDefinition action in ability.Actions)
        {
            try
            {
                switch (action)
                {
                case ToggleVisualNodeAction toggle:
                    Transform? toggleNode = controller.VisualAnchor?.Find(toggle.RelativeTransformPath);
                    // The node's active state is read before ToggleVisual changes it, so the undo
                    // action can restore it. A missing node gives no undo action.
                    bool wasActive = toggleNode != null && toggleNode.gameObject.activeSelf;
                    ToggleVisual(controller, toggle);
                    if (toggleNode != null)
                    {
                        rollbacks.Add(() =>
                        {
                            // Unity's null check is repeated inside the undo action because the
                            // node may have been destroyed by the time it runs.
                            if (toggleNode != null)
                            {
                                toggleNode.gameObject.SetActive(wasActive);
                            }
                        });
                    }
                    break;

                case SetVisualScaleAction scale:
                    Transform? anchor = controller.VisualAnchor;
                    // The Vector3.one fallback is never applied, because an undo action is added
                    // only when an anchor exists.
                    Vector3 previousScale = anchor == null
                        ? Vector3.one
                        : anchor.localScale;
                    ScaleVisual(controller, scale);
                    if (anchor != null)
                    {
                        rollbacks.Add(() =>
                        {
                            if (anchor != null)
                            {
                                anchor.localScale = previousScale;
                            }
                        });
                    }
                    break;

                case PlayAudioAction audio:
                    // The undo action destroys the audio object, so undoing stops sound that is
                    // still playing.
                    GameObject? audioObject = PlayAudio(controller, audio);
                    if (audioObject != null)
                    {
                        rollbacks.Add(() =>
                        {
                            if (audioObject != null)
                            {
                                UnityEngine.Object.Destroy(audioObject);
                            }
                        });
                    }
                    break;

                case SpawnVisualEffectAction effect:
                    SpawnTrackedEffect(
                        controller,
                        controller.EncounterState?.ActivePhaseId ?? string.Empty,
                        ability.Id,
                        effect,
                        geometry);
                    break;
                }
            }
            catch (Exception exception)
            {
                _log.Error(exception,
                    $"Client presentation action {action.Kind} failed for ability '{ability.Id}'.");
            }
        }

        return rollbacks;
    }

    /// <summary>
    /// True only when the server is running, the encounter is live, its initial publication is
    /// committed, it is not aborting, and the controller's spawn event has been published. The out
    /// value is set to null first so it is assigned even when the server check fails.
    /// </summary>
    private bool TryGetLive(
        BossRuntimeController controller,
        out LiveEncounter encounter)
    {
        encounter = null!;
        return InstanceFinder.IsServerStarted &&
               _liveEncounters.TryGetValue(controller.EncounterId, out encounter!) &&
               encounter.InitialPublication.IsCommitted &&
               !encounter.Aborting &&
               controller.SpawnEventPublished;
    }

    /// <summary>
    /// Passes the arguments to RollbackInitialSpawn in that method's parameter order, with the
    /// instance defaulting to null.
    /// </summary>
    private BossSpawnResult FailReservedSpawn(
        LiveEncounter encounter,
        BossSpawnFailureReason reason,
        string message,
        GameObject? instance = null)
    {
        return RollbackInitialSpawn(encounter, instance, reason, message);
    }

    /// <summary>
    /// Tears down a live encounter by exiting any active phase without transient presentation, then
    /// advancing to cleanup and forgetting the encounter. Nothing happens when the encounter is not
    /// live.
    /// </summary>
    private void CompleteEncounterCleanup(BossRuntimeController controller)
    {
        if (!_liveEncounters.TryGetValue(
                controller.EncounterId,
                out BossRuntimeServices.LiveEncounter? encounter))
        {
            return;
        }

        // Destroy and domain-unload convergence intentionally wins over a suspended
        // registry interaction. This ordered teardown keeps every component alive until
        // sink, minion and event handlers have been called.
        if (encounter.State.Snapshot.ActivePhaseId is not null)
        {
            // The result of the phase exit is ignored, so cleanup goes ahead even when the exit
            // fails. HandleDefeat, by contrast, stops on a failed exit.
            ExitActivePhase(controller, encounter, encounter.State.Snapshot.ActivePhaseId, allowTransientPresentation: false);
        }

        AdvanceToCleanup(encounter, forgetEncounter: true);
    }
}
