/*
 * Keeps the active, reversible stat-multiplier layers for one boss, keyed by modifier id, and
 * derives stable ids for actions and modifiers that lack one. The identity helper hashes an
 * action's position (phase, ability, enter or exit, ordinal, kind) into a hex id. The ledger
 * stores each layer as a snapshot plus its definition, in ordinal key order, and lists them back
 * in that order for reapplication. Removals by phase exit, ability end and timed expiry all share
 * one collect-then-remove helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelteTra.BossMaker.Runtime;

internal static class BossRuntimeActionIdentity
{
    /// <summary>
    /// Returns the authored Id when present; otherwise it hashes the action's position, so the same
    /// action in the same place gets the same id on every run. Null scopes become fixed markers,
    /// and the ordinal is formatted with the invariant culture. For example, a global enter action
    /// at ordinal 2 hashes "&lt;global&gt;", "&lt;phase&gt;", "enter", "2" and its Kind, joined by
    /// newlines, giving "auto-action-" followed by 16 lowercase hex digits.
    /// </summary>
    internal static string ResolveActionId(
        BossActionDefinition action,
        string? phaseId,
        string? abilityId,
        bool exitAction,
        int ordinal)
    {
        if (action == null)
            throw new ArgumentNullException(nameof(action));
        if (!string.IsNullOrEmpty(action.Id))
            return action.Id;
        string identity = (phaseId ?? "<global>") + "\n" +
                          (abilityId ?? "<phase>") + "\n" +
                          (exitAction ? "exit" : "enter") + "\n" +
                          ordinal.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
                          action.Kind;
        return "auto-action-" + StableHash64(identity).ToString("x16", System.Globalization.CultureInfo.InvariantCulture);
    }

    internal static string ResolveModifierId(
        StatMultiplierAction action,
        string actionId,
        string? phaseId,
        string? abilityId)
    {
        if (action == null)
            throw new ArgumentNullException(nameof(action));
        if (!string.IsNullOrEmpty(action.ModifierId))
            return action.ModifierId;
        // The modifier id depends on the resolved action id and its scope, so the same action
        // under a different phase or ability gets its own layer rather than replacing the other
        // one.
        string identity = actionId + "\n" + (phaseId ?? "<global>") + "\n" + (abilityId ?? "<phase>");
        return "auto-modifier-" + StableHash64(identity).ToString("x16", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// This is 64-bit FNV-1a over each UTF-16 char taken as two bytes, low byte first, so ids do
    /// not depend on string.GetHashCode.
    /// </summary>
    private static ulong StableHash64(string value)
    {
        // unchecked lets the multiply wrap modulo 2^64 instead of throwing when checked arithmetic
        // is enabled.
        unchecked
        {
            ulong hash = 14695981039346656037UL;
            for (int index = 0; index < value.Length; index++)
            {
                char ch = value[index];
                hash ^= (byte)ch;
                hash *= 1099511628211UL;
                hash ^= (byte)(ch >> 8);
                hash *= 1099511628211UL;
            }
            return hash;
        }
    }
}

internal sealed class ActiveBossStatModifier
{
    internal ActiveBossStatModifier(
        BossActiveModifierSnapshot snapshot,
        StatMultiplierAction definition)
    {
        Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
    }

    internal BossActiveModifierSnapshot Snapshot { get; }
    internal StatMultiplierAction Definition { get; }
}

internal sealed class BossStatModifierLedger
{
    /// <summary>
    /// Ordinal sorting fixes the order of every listing below, and Recompose applies layers in that
    /// order whatever order they were inserted in.
    /// </summary>
    private readonly SortedDictionary<string, ActiveBossStatModifier> _active =
        new SortedDictionary<string, ActiveBossStatModifier>(StringComparer.Ordinal);

    internal int Count => _active.Count;
    /// <summary>
    /// Each listing builds a new array on every read, so rollback code can save Entries and later
    /// pass it to ReplaceAll after the ledger has changed.
    /// </summary>
    internal IReadOnlyList<BossActiveModifierSnapshot> Snapshots =>
        _active.Values.Select(static value => value.Snapshot).ToArray();
    internal IReadOnlyList<StatMultiplierAction> OrderedDefinitions =>
        _active.Values.Select(static value => value.Definition).ToArray();
    internal IReadOnlyList<ActiveBossStatModifier> Entries => _active.Values.ToArray();

    internal bool TryGet(string modifierId, out ActiveBossStatModifier modifier) =>
        _active.TryGetValue(modifierId, out modifier!);

    /// <summary>
    /// A null modifier means the id was absent when captured, so restoring removes it; otherwise
    /// the captured entry overwrites the current one.
    /// </summary>
    internal void Restore(string modifierId, ActiveBossStatModifier? modifier)
    {
        if (modifier == null)
            _active.Remove(modifierId);
        else
            _active[modifierId] = modifier;
    }

    /// <summary>
    /// Keys come from each snapshot's ModifierId; if two entries share an id, the later one wins.
    /// </summary>
    internal void ReplaceAll(IEnumerable<ActiveBossStatModifier> modifiers)
    {
        _active.Clear();
        foreach (ActiveBossStatModifier value in modifiers)
            _active[value.Snapshot.ModifierId] = value;
    }

    internal bool Upsert(
        StatMultiplierAction definition,
        string actionId,
        string modifierId,
        long sourceSequence,
        string? phaseId,
        string? abilityId,
        double serverTime)
    {
        if (definition == null) throw new ArgumentNullException(nameof(definition));
        if (definition.Lifetime == BossModifierLifetime.Permanent)
            throw new ArgumentException("Permanent modifiers update the baseline and are not active layers.", nameof(definition));
        // The budget only blocks new ids: at the maximum, re-applying an existing id still
        // replaces that layer in place.
        if (_active.Count >= EncounterStateSnapshot.MaximumActiveModifiers && !_active.ContainsKey(modifierId))
            return false;
        // Only Timed layers get an expiry. For example, a layer applied at serverTime 30 with
        // DurationSeconds 5 expires at 35.
        double? expires = definition.Lifetime == BossModifierLifetime.Timed
            ? serverTime + definition.DurationSeconds
            : null;
        var snapshot = new BossActiveModifierSnapshot(
            modifierId,
            actionId,
            sourceSequence,
            definition.Lifetime,
            definition.DamageMultiplier,
            definition.MovementSpeedMultiplier,
            definition.AttackCooldownMultiplier,
            definition.DashForceMultiplier,
            definition.DashIntervalMultiplier,
            phaseId,
            abilityId,
            expires);
        _active[modifierId] = new ActiveBossStatModifier(snapshot, definition);
        return true;
    }

    internal bool Remove(string modifierId) => _active.Remove(modifierId);

    internal int RemoveForPhase(string phaseId) => RemoveWhere(value =>
        value.Snapshot.Lifetime == BossModifierLifetime.UntilPhaseExit &&
        string.Equals(value.Snapshot.PhaseId, phaseId, StringComparison.Ordinal));

    internal int RemoveForAbility(long sourceSequence) => RemoveWhere(value =>
        value.Snapshot.Lifetime == BossModifierLifetime.UntilAbilityEnd &&
        value.Snapshot.SourceSequence == sourceSequence);

    /// <summary>
    /// The 0.000001 tolerance counts a time just under the expiry as reached: with expiry 35,
    /// serverTime 34.9999995 removes the layer.
    /// </summary>
    internal int RemoveExpired(double serverTime) => RemoveWhere(value =>
        value.Snapshot.Lifetime == BossModifierLifetime.Timed &&
        value.Snapshot.ExpiresAtServerTime is double expires &&
        serverTime + 0.000001 >= expires);

    internal int Clear()
    {
        int count = _active.Count;
        _active.Clear();
        return count;
    }

    /// <summary>
    /// Keys are copied out first because removing from a SortedDictionary while enumerating it
    /// throws. Returns the number removed, which is 0 when nothing matches.
    /// </summary>
    private int RemoveWhere(Func<ActiveBossStatModifier, bool> predicate)
    {
        string[] keys = _active
            .Where(pair => predicate(pair.Value))
            .Select(static pair => pair.Key)
            .ToArray();
        for (int index = 0; index < keys.Length; index++)
            _active.Remove(keys[index]);
        return keys.Length;
    }
}
