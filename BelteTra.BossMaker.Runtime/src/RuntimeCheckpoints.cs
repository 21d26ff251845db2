/*
 * Holds read-only snapshots of ability scheduler state: one record for the encounter, with its
 * phase, seed and capture time, and one record per ability slot. CheckpointCopies makes bounded
 * copies of the incoming collections, so later changes to a caller's list or map do not reach a
 * stored checkpoint. It also offers the IsTime and IsToken checks for time values and identifiers.
 */
namespace BelteTra.BossMaker.Runtime
{
    internal sealed class AbilitySchedulerCheckpoint
    {
        /// <summary>
        /// Only phaseId and slots are validated here; times, the seed and the ordinals are stored
        /// as given. When the caller omits them, the cancelled fields default to null and -1.
        /// </summary>
        internal AbilitySchedulerCheckpoint(double capturedServerTime, int encounterSeed, string phaseId, long phaseActivationOrdinal, System.Collections.Generic.IEnumerable<AbilitySlotCheckpoint> slots, string cancelledAbilityId = null, int cancelledAttemptOrdinal = -1)
        { CapturedServerTime = capturedServerTime; EncounterSeed = encounterSeed; PhaseId = phaseId ?? throw new System.ArgumentNullException(nameof(phaseId)); PhaseActivationOrdinal = phaseActivationOrdinal; Slots = CheckpointCopies.List(slots, 4096); CancelledAbilityId = cancelledAbilityId; CancelledAttemptOrdinal = cancelledAttemptOrdinal; }
        internal double CapturedServerTime { get; }
        internal int EncounterSeed { get; }
        internal string PhaseId { get; }
        internal long PhaseActivationOrdinal { get; }
        internal System.Collections.Generic.IReadOnlyList<AbilitySlotCheckpoint> Slots { get; }
        internal string CancelledAbilityId { get; }
        internal int CancelledAttemptOrdinal { get; }
    }

    internal sealed class AbilitySlotCheckpoint
    {
        /// <summary>
        /// Only abilityId is null-checked; the other values are taken as given.
        /// </summary>
        internal AbilitySlotCheckpoint(string abilityId, int definitionOrdinal, bool isGlobal, double dueServerTime, int attemptsConsumed, bool exhausted, bool reactiveArmed)
        { AbilityId = abilityId ?? throw new System.ArgumentNullException(nameof(abilityId)); DefinitionOrdinal = definitionOrdinal; IsGlobal = isGlobal; DueServerTime = dueServerTime; AttemptsConsumed = attemptsConsumed; Exhausted = exhausted; ReactiveArmed = reactiveArmed; }
        internal string AbilityId { get; }
        internal int DefinitionOrdinal { get; }
        internal bool IsGlobal { get; }
        internal double DueServerTime { get; }
        internal int AttemptsConsumed { get; }
        internal bool Exhausted { get; }
        internal bool ReactiveArmed { get; }
    }

    internal static class CheckpointCopies
    {
        /// <summary>
        /// The source is enumerated once, and the count is checked before each add. With maximum
        /// 4096, 4096 entries are accepted and a 4097th throws. The cast to object lets the null
        /// check compile for any T; a boxed value type is never null, so only null references are
        /// rejected. A throw leaves no partial result, because the list escapes only on success.
        /// </summary>
        internal static System.Collections.ObjectModel.ReadOnlyCollection<T> List<T>(System.Collections.Generic.IEnumerable<T> source, int maximum)
        {
            if (source == null) throw new System.ArgumentNullException(nameof(source));
            var result = new System.Collections.Generic.List<T>();
            foreach (var entry in source) { if (result.Count >= maximum) throw new System.ArgumentException("Checkpoint collection exceeds its bounded capacity.", nameof(source)); if ((object)entry == null) throw new System.ArgumentException("Checkpoint collection cannot contain null.", nameof(source)); result.Add(entry); }
            return result.AsReadOnly();
        }
        internal static System.Collections.Generic.IReadOnlyDictionary<string, long> Counters(System.Collections.Generic.IReadOnlyDictionary<string, long> source)
        {
            // The size cap is checked up front from Count, before anything is copied.
            if (source == null) throw new System.ArgumentNullException(nameof(source)); if (source.Count > 4096) throw new System.ArgumentException("Checkpoint counter map exceeds its bounded capacity.", nameof(source));
            // Entries are copied into a new ordinal-keyed dictionary, which is then wrapped
            // read-only.
            var result = new System.Collections.Generic.Dictionary<string, long>(System.StringComparer.Ordinal); foreach (var pair in source) result.Add(pair.Key, pair.Value);
            return new System.Collections.ObjectModel.ReadOnlyDictionary<string, long>(result);
        }
        /// <summary>
        /// Applies the same rule as the descriptor's expiry check: finite and non-negative.
        /// </summary>
        internal static bool IsTime(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0; }
        /// <summary>
        /// A token must not be blank, must be at most maximum characters long (128 by default) and
        /// must contain no control characters; a 129-character name fails by default.
        /// </summary>
        internal static bool IsToken(string value, int maximum = 128) { if (string.IsNullOrWhiteSpace(value) || value.Length > maximum) return false; foreach (var character in value) if (char.IsControl(character)) return false; return true; }
    }
}
