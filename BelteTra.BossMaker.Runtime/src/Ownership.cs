/*
 * Keeps track of resources spawned for boss encounters in a ledger keyed by resource id, guarded
 * by a single lock. Each descriptor checks its identity fields and expiry when it is built. An
 * OwnershipBudget supplies per-kind global and per-encounter caps plus a per-scope cap, and
 * TryRegister checks these before it adds a descriptor. Entries are removed only through the
 * Collect-based methods, which remove and return the matching descriptors under the same lock, so
 * each removed descriptor reaches exactly one caller to act on.
 */
namespace BelteTra.BossMaker.Runtime
{
    internal sealed class OwnedResourceDescriptor
    {
        /// <summary>
        /// Resource, encounter and boss ids must not be blank. The owner id must be null or
        /// non-negative, the kind must be a declared enum member and the expiry must be finite and
        /// non-negative. Optional strings that arrive as null are stored as empty, so the ledger's
        /// ordinal comparisons never see null. An expiry of 0 is accepted, and CollectExpired reads
        /// it as "never expires".
        /// </summary>
        internal OwnedResourceDescriptor(string resourceId, string encounterId, string bossId, int? ownerNetworkObjectId, OwnedResourceKind kind, string groupId, string phaseId, string abilityId, string scopeId, OwnedResourceCleanupTrigger cleanupTriggers, double expiresAtServerTime)
        {
            ResourceId = Require(resourceId, nameof(resourceId));
            EncounterId = Require(encounterId, nameof(encounterId));
            BossId = Require(bossId, nameof(bossId));
            if (ownerNetworkObjectId.HasValue && ownerNetworkObjectId.Value < 0) throw new System.ArgumentOutOfRangeException(nameof(ownerNetworkObjectId));
            // Enum.IsDefined rejects integers cast to the enum that match no declared member;
            // CleanupTriggers is stored without this check.
            if (!System.Enum.IsDefined(typeof(OwnedResourceKind), kind)) throw new System.ArgumentOutOfRangeException(nameof(kind));
            if (double.IsNaN(expiresAtServerTime) || double.IsInfinity(expiresAtServerTime) || expiresAtServerTime < 0) throw new System.ArgumentOutOfRangeException(nameof(expiresAtServerTime));
            OwnerNetworkObjectId = ownerNetworkObjectId; Kind = kind; GroupId = groupId ?? string.Empty; PhaseId = phaseId ?? string.Empty; AbilityId = abilityId ?? string.Empty;
            ScopeId = scopeId ?? string.Empty; CleanupTriggers = cleanupTriggers; ExpiresAtServerTime = expiresAtServerTime;
        }
        internal string ResourceId { get; }
        internal string EncounterId { get; }
        internal string BossId { get; }
        internal int? OwnerNetworkObjectId { get; }
        internal OwnedResourceKind Kind { get; }
        internal string GroupId { get; }
        internal string PhaseId { get; }
        internal string AbilityId { get; }
        internal string ScopeId { get; }
        internal OwnedResourceCleanupTrigger CleanupTriggers { get; }
        internal double ExpiresAtServerTime { get; }
        private static string Require(string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new System.ArgumentException("A non-empty value is required.", parameterName);
            return value;
        }
    }

    /// <summary>
    /// A zero cap blocks every registration it governs, because TryRegister rejects when the limit
    /// is 0.
    /// </summary>
    internal readonly struct OwnershipBudget
    {
        internal OwnershipBudget(int maximumEncounterMinions, int maximumEncounterHazards, int maximumGlobalMinions, int maximumGlobalHazards, int maximumInScope)
        {
            MaximumEncounterMinions = NonNegative(maximumEncounterMinions, nameof(maximumEncounterMinions));
            MaximumEncounterHazards = NonNegative(maximumEncounterHazards, nameof(maximumEncounterHazards));
            MaximumGlobalMinions = NonNegative(maximumGlobalMinions, nameof(maximumGlobalMinions));
            MaximumGlobalHazards = NonNegative(maximumGlobalHazards, nameof(maximumGlobalHazards));
            MaximumInScope = NonNegative(maximumInScope, nameof(maximumInScope));
        }
        internal int MaximumEncounterMinions { get; }
        internal int MaximumEncounterHazards { get; }
        internal int MaximumGlobalMinions { get; }
        internal int MaximumGlobalHazards { get; }
        internal int MaximumInScope { get; }
        private static int NonNegative(int value, string parameterName)
        {
            if (value < 0) throw new System.ArgumentOutOfRangeException(parameterName);
            return value;
        }
    }

    internal sealed class OwnershipLedger
    {
        /// <summary>
        /// Every read and write of _resources takes this one lock, including Count and the snapshot
        /// methods.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// The ordinal sorted map makes snapshots and collected lists come out in resource-id
        /// order, whatever order the resources were registered in.
        /// </summary>
        private readonly System.Collections.Generic.SortedDictionary<string, OwnedResourceDescriptor> _resources = new System.Collections.Generic.SortedDictionary<string, OwnedResourceDescriptor>(System.StringComparer.Ordinal);

        internal int Count { get { lock (_gate) return _resources.Count; } }
        /// <summary>
        /// Checks run in order: duplicate id, then global cap, then encounter cap, then scope cap.
        /// The first failure sets error and returns false without adding anything. For example,
        /// with MaximumEncounterMinions 3 and three minions already in the encounter,
        /// encounterCount 3 &gt;= 3 rejects. If the global cap is also full, the global message is
        /// reported.
        /// </summary>
        internal bool TryRegister(OwnedResourceDescriptor descriptor, OwnershipBudget budget, out string error)
        {
            if (descriptor == null) throw new System.ArgumentNullException(nameof(descriptor));
            lock (_gate)
            {
                if (_resources.ContainsKey(descriptor.ResourceId)) { error = "The owned resource identity is already registered."; return false; }
                int globalCount = CountKind(descriptor.Kind, null), encounterCount = CountKind(descriptor.Kind, descriptor.EncounterId);
                // The scope count is computed only for a non-empty scope and counts the same kind
                // within the same encounter and scope.
                int scopeCount = descriptor.ScopeId.Length == 0 ? 0 : System.Linq.Enumerable.Count(_resources.Values, value => value.Kind == descriptor.Kind && string.Equals(value.EncounterId, descriptor.EncounterId, System.StringComparison.Ordinal) && string.Equals(value.ScopeId, descriptor.ScopeId, System.StringComparison.Ordinal));
                // Every kind other than Minion is measured against the hazard limits.
                int globalLimit = descriptor.Kind == OwnedResourceKind.Minion ? budget.MaximumGlobalMinions : budget.MaximumGlobalHazards;
                int encounterLimit = descriptor.Kind == OwnedResourceKind.Minion ? budget.MaximumEncounterMinions : budget.MaximumEncounterHazards;
                if (globalLimit == 0 || globalCount >= globalLimit) { error = "The global " + descriptor.Kind.ToString().ToLowerInvariant() + " ownership budget (" + globalLimit + ") is exhausted."; return false; }
                if (encounterLimit == 0 || encounterCount >= encounterLimit) { error = "The encounter " + descriptor.Kind.ToString().ToLowerInvariant() + " ownership budget (" + encounterLimit + ") is exhausted."; return false; }
                // A descriptor with an empty ScopeId skips the scope budget entirely.
                if (descriptor.ScopeId.Length != 0 && (budget.MaximumInScope == 0 || scopeCount >= budget.MaximumInScope)) { error = "The owned-resource scope budget (" + budget.MaximumInScope + ") is exhausted."; return false; }
                _resources.Add(descriptor.ResourceId, descriptor); error = string.Empty; return true;
            }
        }
        internal System.Collections.Generic.IReadOnlyList<OwnedResourceDescriptor> Snapshot(string encounterId, OwnedResourceKind? kind = null)
        { lock (_gate) return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(_resources.Values, value => string.Equals(value.EncounterId, encounterId, System.StringComparison.Ordinal) && (kind == null || value.Kind == kind.Value))); }
        internal int CountScope(string encounterId, string scopeId, OwnedResourceKind kind)
        { lock (_gate) return System.Linq.Enumerable.Count(_resources.Values, value => value.Kind == kind && string.Equals(value.EncounterId, encounterId, System.StringComparison.Ordinal) && string.Equals(value.ScopeId, scopeId, System.StringComparison.Ordinal)); }
        internal System.Collections.Generic.IReadOnlyList<OwnedResourceDescriptor> CollectExpired(double serverTime)
        { return Collect(value => value.ExpiresAtServerTime > 0 && serverTime >= value.ExpiresAtServerTime); }
        internal System.Collections.Generic.IReadOnlyList<OwnedResourceDescriptor> CollectForTrigger(string encounterId, OwnedResourceCleanupTrigger trigger, string phaseId = null, string abilityId = null)
        { if (trigger == OwnedResourceCleanupTrigger.None) return System.Array.Empty<OwnedResourceDescriptor>(); return Collect(value => string.Equals(value.EncounterId, encounterId, System.StringComparison.Ordinal) && (value.CleanupTriggers & trigger) != 0 && (phaseId == null || string.Equals(value.PhaseId, phaseId, System.StringComparison.Ordinal)) && (abilityId == null || string.Equals(value.AbilityId, abilityId, System.StringComparison.Ordinal))); }
        internal System.Collections.Generic.IReadOnlyList<OwnedResourceDescriptor> RemoveWhere(System.Func<OwnedResourceDescriptor, bool> predicate) { return Collect(predicate); }
        private System.Collections.Generic.IReadOnlyList<OwnedResourceDescriptor> Collect(System.Func<OwnedResourceDescriptor, bool> predicate)
        {
            if (predicate == null) throw new System.ArgumentNullException(nameof(predicate));
            // ToArray materializes the matches before removal, so the dictionary is not modified
            // while it is being enumerated.
            lock (_gate) { var result = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(_resources.Values, predicate)); foreach (var value in result) _resources.Remove(value.ResourceId); return result; }
        }
        /// <summary>
        /// Called only from TryRegister while it holds the lock. A null encounterId counts across
        /// all encounters.
        /// </summary>
        private int CountKind(OwnedResourceKind kind, string encounterId) { return System.Linq.Enumerable.Count(_resources.Values, value => value.Kind == kind && (encounterId == null || string.Equals(value.EncounterId, encounterId, System.StringComparison.Ordinal))); }
    }
}
