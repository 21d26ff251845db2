/*
 * Applies boss stat multipliers to a creature reversibly by keeping a verified baseline of its
 * stats and rebuilding from that baseline whenever the layers change. The constructor captures the
 * baseline; if that capture fails, the baseline stays null, Apply fails and removals do nothing.
 * Every change follows one pattern: save the baseline and ledger entries, mutate, then Recompose,
 * which restores the baseline and reapplies each layer in ledger order. On failure the saved state
 * is put back and recomposed. Permanent actions rewrite the baseline itself, and checkpoints
 * export or rebind that baseline together with the layer snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelteTra.BossMaker.Runtime;

internal sealed class BossStatModifierRuntime : IDisposable
{
    private readonly Creature _creature;
    private readonly ICreatureStatsAdapter _adapter;
    private readonly Action<string> _warning;
    private readonly BossStatModifierLedger _ledger = new BossStatModifierLedger();
    private CreatureStatState? _baseline;
    private bool _disposed;

    internal BossStatModifierRuntime(
        Creature creature,
        ICreatureStatsAdapter adapter,
        Action<string> warning)
    {
        _creature = creature ?? throw new ArgumentNullException(nameof(creature));
        _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
        _warning = warning ?? throw new ArgumentNullException(nameof(warning));
        if (!_adapter.TryCaptureRuntimeState(_creature, out _baseline, out string error))
        {
            _baseline = null;
            _warning(error);
        }
    }

    internal IReadOnlyList<BossActiveModifierSnapshot> Snapshots => _ledger.Snapshots;

    /// <summary>
    /// Throws rather than returning a partial checkpoint when there is no baseline or the adapter
    /// cannot export it.
    /// </summary>
    internal BossStatModifierCheckpoint CaptureCheckpoint()
    {
        if (_disposed || _baseline == null)
            throw new InvalidOperationException("Verified stat baseline is unavailable.");
        if (!_adapter.TryExportPersistentState(
            _baseline,
            out CreatureStatBaselineCheckpoint exportedBaseline,
            out string error))
            throw new InvalidOperationException(error);
        return new BossStatModifierCheckpoint(exportedBaseline, _ledger.Snapshots);
    }

    internal bool TryRestoreCheckpoint(
        BossStatModifierCheckpoint checkpoint,
        out string error,
        bool cancelAbilityScopedModifiers = true)
    {
        error = string.Empty;
        if (_disposed || _baseline == null || checkpoint == null)
        {
            error = "A live stat runtime and a validated checkpoint are required.";
            return false;
        }
        // Binding and capturing happen before any state changes, so a failure at this point
        // returns false and leaves the runtime untouched.
        if (!_adapter.TryBindPersistentState(
            _creature,
            checkpoint.Baseline,
            out CreatureStatState restoredBaseline,
            out error))
            return false;
        // The creature's currently applied stats are captured, not just the baseline, so the catch
        // block can return the creature exactly to where it started.
        if (!_adapter.TryCaptureRuntimeState(_creature, out CreatureStatState appliedRuntimeAtStart, out error))
            return false;
        CreatureStatState originalBaseline = _baseline;
        IReadOnlyList<ActiveBossStatModifier> originalLayers = _ledger.Entries;
        try
        {
            IReadOnlyList<ActiveBossStatModifier> restoredLayers = BuildCheckpointLayers(
                checkpoint.ActiveModifiers,
                cancelAbilityScopedModifiers);
            // Every restored layer is checked against the creature before the baseline or ledger
            // is replaced; an unmappable layer throws into the rollback below.
            foreach (ActiveBossStatModifier modifier in restoredLayers)
            {
                if (!_adapter.CanApplyRuntime(_creature, modifier.Definition))
                    throw new InvalidOperationException("A saved modifier has no verified mapping on the restored creature.");
            }
            _baseline = restoredBaseline;
            _ledger.ReplaceAll(restoredLayers);
            // failOnWarning turns any adapter warning into a failure, so a checkpoint that can
            // only be approximated is rolled back instead of kept.
            if (!Recompose(out error, failOnWarning: true))
                throw new InvalidOperationException(error);
            return true;
        }
        catch (Exception ex)
        {
            // Rolls back the fields first, then restores the exact stats captured at the start.
            // The warning callback hears only about a failed rollback; the main error goes to the
            // caller.
            _baseline = originalBaseline;
            _ledger.ReplaceAll(originalLayers);
            error = "Restoring stat checkpoint failed: " + ex.Message;
            if (!_adapter.TryRestoreRuntimeState(_creature, appliedRuntimeAtStart, out string runtimeError))
            {
                error += " Exact stat rollback also failed: " + runtimeError;
                _warning(error);
            }
            return false;
        }
    }

    /// <summary>
    /// Rebuilds definitions from snapshots, since a checkpoint holds only snapshots; each
    /// definition gets the snapshot's ids, lifetime and five multipliers. With
    /// cancelAbilityScopedModifiers set, UntilAbilityEnd layers are dropped, so three saved layers
    /// with one ability-scoped layer yield two.
    /// </summary>
    internal static IReadOnlyList<ActiveBossStatModifier> BuildCheckpointLayers(
        IEnumerable<BossActiveModifierSnapshot> snapshots,
        bool cancelAbilityScopedModifiers)
    {
        var layers = new List<ActiveBossStatModifier>();
        foreach (BossActiveModifierSnapshot snapshot in snapshots)
        {
            if (cancelAbilityScopedModifiers && snapshot.Lifetime == BossModifierLifetime.UntilAbilityEnd)
                continue;
            var definition = new StatMultiplierAction
            {
                Id = snapshot.SourceActionId,
                ModifierId = snapshot.ModifierId,
                Lifetime = snapshot.Lifetime,
                DamageMultiplier = snapshot.DamageMultiplier,
                MovementSpeedMultiplier = snapshot.MovementSpeedMultiplier,
                AttackCooldownMultiplier = snapshot.AttackCooldownMultiplier,
                DashForceMultiplier = snapshot.DashForceMultiplier,
                DashIntervalMultiplier = snapshot.DashIntervalMultiplier,
            };
            layers.Add(new ActiveBossStatModifier(snapshot, definition));
        }
        return layers;
    }

    internal bool TryGet(string modifierId, out BossActiveModifierSnapshot snapshot)
    {
        snapshot = null!;
        if (!_ledger.TryGet(modifierId, out ActiveBossStatModifier modifier))
            return false;
        snapshot = modifier.Snapshot;
        return true;
    }

    /// <summary>
    /// Returns null when the id is absent, and RestoreModifier treats null as a removal, so
    /// capturing an id and later restoring it puts that slot back as it was.
    /// </summary>
    internal ActiveBossStatModifier? CaptureModifier(string modifierId)
    {
        return _ledger.TryGet(modifierId, out ActiveBossStatModifier modifier) ? modifier : null;
    }

    /// <summary>
    /// Uses the same filter as the ledger's RemoveForPhase, so it returns exactly what that removal
    /// drops, in a form RestoreModifiers accepts.
    /// </summary>
    internal IReadOnlyList<ActiveBossStatModifier> CaptureForPhase(string phaseId)
    {
        return _ledger.Entries
            .Where(value => value.Snapshot.Lifetime == BossModifierLifetime.UntilPhaseExit &&
                            string.Equals(value.Snapshot.PhaseId, phaseId, StringComparison.Ordinal))
            .ToArray();
    }

    /// <summary>
    /// Mirrors the ledger's RemoveForAbility filter, matching on the source sequence rather than
    /// the ability id.
    /// </summary>
    internal IReadOnlyList<ActiveBossStatModifier> CaptureForAbility(long sourceSequence)
    {
        return _ledger.Entries
            .Where(value => value.Snapshot.Lifetime == BossModifierLifetime.UntilAbilityEnd &&
                            value.Snapshot.SourceSequence == sourceSequence)
            .ToArray();
    }

    /// <summary>
    /// Changes the ledger, then recomposes; if recomposing fails, the ledger keeps the change and
    /// only the error is reported.
    /// </summary>
    internal bool RestoreModifier(
        ActiveBossStatModifier? modifier,
        string modifierId,
        out string error)
    {
        _ledger.Restore(modifierId, modifier);
        return Recompose(out error);
    }

    internal bool RestoreModifiers(IEnumerable<ActiveBossStatModifier> modifiers, out string error)
    {
        foreach (ActiveBossStatModifier modifier in modifiers)
            _ledger.Restore(modifier.Snapshot.ModifierId, modifier);
        return Recompose(out error);
    }

    internal BossActionRuntimeOutcome Apply(
        StatMultiplierAction action,
        string actionId,
        long sourceSequence,
        string? phaseId,
        string? abilityId,
        double serverTime)
    {
        // A missing baseline counts as a failure, while an unmappable field set is only a skip;
        // neither changes any state.
        if (_disposed || _baseline == null)
        {
            return BossActionRuntimeOutcome.Failed(
                BossActionResultCode.CapabilityUnavailable,
                "Verified stat baseline is unavailable.");
        }
        if (!_adapter.CanApplyRuntime(_creature, action))
        {
            return BossActionRuntimeOutcome.Skipped(
                BossActionResultCode.CapabilityUnavailable,
                "Template has no verified mapping for the requested stat fields.");
        }
        CreatureStatState originalBaseline = _baseline;
        IReadOnlyList<ActiveBossStatModifier> originalLayers = _ledger.Entries;
        try
        {
            if (action.Lifetime == BossModifierLifetime.Permanent)
            {
                // A permanent action is applied to the bare baseline rather than on top of the
                // layers. The resulting stats become the new baseline before the layers are
                // reapplied.
                if (!RestoreBaseline(out string baselineError))
                    return BossActionRuntimeOutcome.Failed(BossActionResultCode.ExecutionFailed, baselineError);
                _adapter.ApplyPhase(_creature, action, _warning);
                if (!_adapter.TryCaptureRuntimeState(_creature, out CreatureStatState updatedBaseline, out string captureError))
                {
                    // The baseline field still holds the old value here, so this recompose undoes
                    // the partly applied permanent action.
                    Recompose(out _, failOnWarning: false);
                    return BossActionRuntimeOutcome.Failed(BossActionResultCode.ExecutionFailed, captureError);
                }
                _baseline = updatedBaseline;
                if (!Recompose(out string recomposeError, failOnWarning: false))
                {
                    _baseline = originalBaseline;
                    _ledger.ReplaceAll(originalLayers);
                    Recompose(out _, failOnWarning: false);
                    return BossActionRuntimeOutcome.Failed(BossActionResultCode.ExecutionFailed, recomposeError);
                }
                return BossActionRuntimeOutcome.Applied("Permanent stat action updated the exact baseline.");
            }

            string identity = BossRuntimeActionIdentity.ResolveModifierId(action, actionId, phaseId, abilityId);
            // Upsert returns false only when the budget is full and the id is new, and the ledger
            // is then unchanged, so nothing needs undoing.
            if (!_ledger.Upsert(action, actionId, identity, sourceSequence, phaseId, abilityId, serverTime))
            {
                return BossActionRuntimeOutcome.Skipped(
                    BossActionResultCode.BudgetExceeded,
                    "Active stat modifier budget is exhausted.");
            }
            if (!Recompose(out string error, failOnWarning: false))
            {
                _ledger.ReplaceAll(originalLayers);
                Recompose(out _, failOnWarning: false);
                return BossActionRuntimeOutcome.Failed(BossActionResultCode.ExecutionFailed, error);
            }
            return BossActionRuntimeOutcome.Applied("Reversible stat modifier applied.");
        }
        catch (Exception ex)
        {
            // An exception in either path restores the saved baseline and layers and recomposes
            // from them.
            _baseline = originalBaseline;
            _ledger.ReplaceAll(originalLayers);
            Recompose(out _, failOnWarning: false);
            return BossActionRuntimeOutcome.Failed(
                BossActionResultCode.ExecutionFailed,
                "Stat modifier failed safely: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    internal bool RemoveForPhase(string phaseId, out string error) =>
        Remove(() => _ledger.RemoveForPhase(phaseId), out error);

    internal bool RemoveModifier(string modifierId, out string error) =>
        Remove(() => _ledger.Remove(modifierId) ? 1 : 0, out error);

    internal bool RemoveForAbility(long sourceSequence, out string error) =>
        Remove(() => _ledger.RemoveForAbility(sourceSequence), out error);

    internal bool RemoveExpired(double serverTime, out string error) =>
        Remove(() => _ledger.RemoveExpired(serverTime), out error);

    /// <summary>
    /// After disposal or without a baseline, removal reports success and changes nothing. If the
    /// mutation removes nothing, the recompose is skipped. If recomposing fails, the removed layers
    /// are put back and reapplied, and false is returned with the error.
    /// </summary>
    private bool Remove(Func<int> mutation, out string error)
    {
        error = string.Empty;
        if (_disposed || _baseline == null)
            return true;
        IReadOnlyList<ActiveBossStatModifier> originalLayers = _ledger.Entries;
        if (mutation() == 0 || Recompose(out error))
            return true;
        _ledger.ReplaceAll(originalLayers);
        Recompose(out _, failOnWarning: false);
        return false;
    }

    private bool RestoreBaseline(out string error)
    {
        if (_baseline == null)
        {
            error = "Verified stat baseline is unavailable.";
            return false;
        }
        return _adapter.TryRestoreRuntimeState(_creature, _baseline, out error);
    }

    /// <summary>
    /// Each pass starts from the restored baseline rather than on top of the previous result, and
    /// applies layers in ordinal modifier-id order. With failOnWarning, the first adapter warning
    /// is kept as the error instead of being forwarded, and stats already applied are left in
    /// place.
    /// </summary>
    private bool Recompose(out string error, bool failOnWarning = false)
    {
        if (!RestoreBaseline(out error))
            return false;
        try
        {
            string? firstWarning = null;
            foreach (StatMultiplierAction action in _ledger.OrderedDefinitions)
            {
                _adapter.ApplyPhase(
                    _creature,
                    action,
                    failOnWarning
                        ? message => firstWarning = firstWarning ?? message
                        : _warning);
            }
            if (firstWarning != null)
            {
                error = "Saved stat composition could not be applied exactly: " + firstWarning;
                return false;
            }
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            error = "Recomposing stat modifiers failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Clears all layers and returns the creature to its baseline before marking the runtime
    /// disposed. A second call does nothing, and when there is no baseline nothing is restored.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        if (_baseline != null)
        {
            _ledger.Clear();
            if (!RestoreBaseline(out string error))
                _warning(error);
        }
        _disposed = true;
    }
}
