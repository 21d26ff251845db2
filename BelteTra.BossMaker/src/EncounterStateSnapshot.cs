/*
 * Defines the immutable values an encounter publishes: a validated geometry shape, one ability
 * with its telegraph timeline and optional world placement, and the full encounter state that ties
 * them together. Each constructor validates its inputs and throws on the first violation, so any
 * instance that exists already meets the rules a receiving replica compares against.
 * EncounterStateSnapshot copies incoming phase lists, flags and modifiers into private arrays or
 * sorted dictionaries and exposes read-only wrappers over them, so later changes to the caller's
 * collections do not reach the snapshot. Cross-field rules bind lifecycle, phase history, ability
 * sequence and modifier scope to one another.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace BelteTra.BossMaker
{
    /// <summary>
    /// Deterministic immutable geometry value used by telegraphs, replication and debug tools.
    /// </summary>
    public sealed class EncounterGeometrySnapshot : IEquatable<EncounterGeometrySnapshot>
    {
        /// <summary>
        /// Every extent defaults to 0, and only the fields used by the chosen kind are
        /// range-checked. The others need only be finite and are still stored, so a Circle with a
        /// nonzero Length is accepted and compares unequal to an otherwise identical Circle.
        /// </summary>
        public EncounterGeometrySnapshot(
            BossAbilityGeometryKind kind,
            float radius = 0f,
            float innerRadius = 0f,
            float outerRadius = 0f,
            float length = 0f,
            float width = 0f,
            float angleDegrees = 0f)
        {
            // Rejects integers cast to the enum type that match no named member.
            if (!Enum.IsDefined(typeof(BossAbilityGeometryKind), kind))
            {
                throw new ArgumentOutOfRangeException(nameof(kind));
            }

            // Runs before the range checks because NaN fails every comparison: in
            // RequirePositiveExtent both NaN <= 0 and NaN > max are false, so NaN would slip
            // through without this step.
            RequireFinite(radius, nameof(radius));
            RequireFinite(innerRadius, nameof(innerRadius));
            RequireFinite(outerRadius, nameof(outerRadius));
            RequireFinite(length, nameof(length));
            RequireFinite(width, nameof(width));
            RequireFinite(angleDegrees, nameof(angleDegrees));

            switch (kind)
            {
                case BossAbilityGeometryKind.Circle:
                    RequirePositiveExtent(radius, nameof(radius));
                    break;
                case BossAbilityGeometryKind.Ring:
                    // Inner radius may be 0, giving a filled disc, but the outer radius must be
                    // strictly larger and within the shared bound. Inner 2 with outer 2 throws.
                    // The inner radius needs no separate upper bound because it must stay below
                    // the outer one.
                    if (innerRadius < 0f || outerRadius <= innerRadius || outerRadius > BossDefinitionValidator.MaximumGeometryExtent)
                    {
                        throw new ArgumentOutOfRangeException(nameof(outerRadius), "Ring radii must be ordered and bounded.");
                    }
                    break;
                case BossAbilityGeometryKind.Line:
                    RequirePositiveExtent(length, nameof(length));
                    RequirePositiveExtent(width, nameof(width));
                    break;
                case BossAbilityGeometryKind.Cone:
                    RequirePositiveExtent(radius, nameof(radius));
                    // The sweep must be greater than 0 and at most 360 degrees; exactly 360 is
                    // accepted.
                    if (angleDegrees <= 0f || angleDegrees > 360f)
                    {
                        throw new ArgumentOutOfRangeException(nameof(angleDegrees));
                    }
                    break;
            }

            Kind = kind;
            Radius = radius;
            InnerRadius = innerRadius;
            OuterRadius = outerRadius;
            Length = length;
            Width = width;
            AngleDegrees = angleDegrees;
        }

        public BossAbilityGeometryKind Kind { get; }
        public float Radius { get; }
        public float InnerRadius { get; }
        public float OuterRadius { get; }
        public float Length { get; }
        public float Width { get; }
        public float AngleDegrees { get; }

        /// <summary>
        /// Passes only the fields of the matching definition subtype and takes Kind from the
        /// definition. The values then go through the constructor checks, so an out-of-range
        /// definition throws here, and any unlisted subtype throws NotSupportedException.
        /// </summary>
        public static EncounterGeometrySnapshot FromDefinition(BossAbilityGeometryDefinition geometry)
        {
            if (geometry == null)
            {
                throw new ArgumentNullException(nameof(geometry));
            }

            switch (geometry)
            {
                case CircleGeometryDefinition circle:
                    return new EncounterGeometrySnapshot(circle.Kind, radius: circle.Radius);
                case RingGeometryDefinition ring:
                    return new EncounterGeometrySnapshot(
                        ring.Kind,
                        innerRadius: ring.InnerRadius,
                        outerRadius: ring.OuterRadius);
                case LineGeometryDefinition line:
                    return new EncounterGeometrySnapshot(line.Kind, length: line.Length, width: line.Width);
                case ConeGeometryDefinition cone:
                    return new EncounterGeometrySnapshot(cone.Kind, radius: cone.Radius, angleDegrees: cone.AngleDegrees);
                default:
                    throw new NotSupportedException("Geometry type '" + geometry.GetType().FullName + "' is not supported.");
            }
        }

        /// <summary>
        /// Exact float comparison with no tolerance, covering the unused fields as well.
        /// </summary>
        public bool Equals(EncounterGeometrySnapshot other)
        {
            return other != null
                && Kind == other.Kind
                && Radius.Equals(other.Radius)
                && InnerRadius.Equals(other.InnerRadius)
                && OuterRadius.Equals(other.OuterRadius)
                && Length.Equals(other.Length)
                && Width.Equals(other.Width)
                && AngleDegrees.Equals(other.AngleDegrees);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as EncounterGeometrySnapshot);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the fields in the same order Equals compares them, using
                // multiply-by-397 then XOR. Unchecked lets the multiplication wrap instead of
                // throwing if the build enables overflow checking.
                return ((((((((((((int)Kind * 397) ^ Radius.GetHashCode()) * 397)
                    ^ InnerRadius.GetHashCode()) * 397)
                    ^ OuterRadius.GetHashCode()) * 397)
                    ^ Length.GetHashCode()) * 397)
                    ^ Width.GetHashCode()) * 397)
                    ^ AngleDegrees.GetHashCode();
            }
        }

        private static void RequireFinite(float value, string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }
        }

        private static void RequirePositiveExtent(float value, string parameterName)
        {
            if (value <= 0f || value > BossDefinitionValidator.MaximumGeometryExtent)
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }
        }
    }

    /// <summary>
    /// Immutable authoritative snapshot of one encounter-owned ability and telegraph.
    /// </summary>
    public sealed class EncounterAbilitySnapshot
    {
        /// <summary>
        /// Shorthand overload: resolve end and recovery end are both set to the resolve time, so
        /// both windows have zero length, and no world geometry is attached.
        /// </summary>
        public EncounterAbilitySnapshot(
            string abilityId,
            long sequence,
            double telegraphServerTime,
            double resolveServerTime,
            EncounterAbilityState state,
            EncounterEntityReference target = null)
            : this(
                abilityId,
                sequence,
                telegraphServerTime,
                resolveServerTime,
                resolveServerTime,
                resolveServerTime,
                state,
                target,
                null,
                null,
                null,
                null)
        {
        }

        public EncounterAbilitySnapshot(
            string abilityId,
            long sequence,
            double telegraphServerTime,
            double resolveServerTime,
            double resolveEndServerTime,
            double recoveryEndServerTime,
            EncounterAbilityState state,
            EncounterEntityReference target = null,
            EncounterGeometrySnapshot geometry = null,
            Vector3? origin = null,
            Vector3? direction = null,
            Vector3? targetPosition = null)
        {
            // Sequence must be at least 1. EncounterStateSnapshot requires an active ability's
            // sequence to equal the encounter sequence, so an encounter at sequence 0 can never
            // hold an active ability.
            EncounterContractValidation.RequireSafeToken(abilityId, nameof(abilityId), BossDefinitionValidator.MaximumAbilityIdLength);
            if (sequence <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(sequence));
            }

            // Together these checks force a non-decreasing timeline: telegraph <= resolve <=
            // resolve end <= recovery end. For example 10, 12, 12.5, 14 passes, while telegraph 10
            // with resolve 9 throws on resolveServerTime.
            if (!EncounterContractValidation.IsFinite(telegraphServerTime) || telegraphServerTime < 0d)
            {
                throw new ArgumentOutOfRangeException(nameof(telegraphServerTime));
            }

            if (!EncounterContractValidation.IsFinite(resolveServerTime) || resolveServerTime < telegraphServerTime)
            {
                throw new ArgumentOutOfRangeException(nameof(resolveServerTime));
            }

            if (!EncounterContractValidation.IsFinite(resolveEndServerTime) || resolveEndServerTime < resolveServerTime)
            {
                throw new ArgumentOutOfRangeException(nameof(resolveEndServerTime));
            }

            if (!EncounterContractValidation.IsFinite(recoveryEndServerTime) || recoveryEndServerTime < resolveEndServerTime)
            {
                throw new ArgumentOutOfRangeException(nameof(recoveryEndServerTime));
            }

            if (!Enum.IsDefined(typeof(EncounterAbilityState), state))
            {
                throw new ArgumentOutOfRangeException(nameof(state));
            }

            // Vectors are only required to have finite components; direction is not checked for
            // length or normalization.
            ValidateVector(origin, nameof(origin));
            ValidateVector(direction, nameof(direction));
            ValidateVector(targetPosition, nameof(targetPosition));

            // World placement is all-or-none. Geometry plus origin without a direction throws, and
            // the error names the geometry parameter whichever field was missing.
            var suppliedWorldGeometryFields = geometry != null || origin != null || direction != null || targetPosition != null;
            var completeWorldGeometry = geometry != null && origin != null && direction != null && targetPosition != null;
            if (suppliedWorldGeometryFields && !completeWorldGeometry)
            {
                throw new ArgumentException("Geometry, Origin, Direction and TargetPosition must either all be supplied or all be omitted.", nameof(geometry));
            }

            AbilityId = abilityId;
            Sequence = sequence;
            TelegraphServerTime = telegraphServerTime;
            ResolveServerTime = resolveServerTime;
            ResolveEndServerTime = resolveEndServerTime;
            RecoveryEndServerTime = recoveryEndServerTime;
            State = state;
            Target = target;
            Geometry = geometry;
            Origin = origin;
            Direction = direction;
            TargetPosition = targetPosition;
        }

        public string AbilityId { get; }
        public long Sequence { get; }
        public double TelegraphServerTime { get; }
        public double ResolveServerTime { get; }
        public double ResolveEndServerTime { get; }
        public double RecoveryEndServerTime { get; }
        public EncounterAbilityState State { get; }
        public EncounterEntityReference Target { get; }
        public EncounterGeometrySnapshot Geometry { get; }
        public Vector3? Origin { get; }
        public Vector3? Direction { get; }
        public Vector3? TargetPosition { get; }
        /// <summary>
        /// Because of the all-or-none rule, this is true exactly when the full constructor received
        /// all four values.
        /// </summary>
        public bool HasWorldGeometry => Geometry != null && Origin.HasValue && Direction.HasValue && TargetPosition.HasValue;
        public bool IsTerminal => State == EncounterAbilityState.Resolved || State == EncounterAbilityState.Cancelled;

        /// <summary>
        /// Goes through the full constructor again, so the new state is revalidated and every other
        /// field is kept unchanged.
        /// </summary>
        internal EncounterAbilitySnapshot WithState(EncounterAbilityState state)
        {
            return new EncounterAbilitySnapshot(
                AbilityId,
                Sequence,
                TelegraphServerTime,
                ResolveServerTime,
                ResolveEndServerTime,
                RecoveryEndServerTime,
                state,
                Target,
                Geometry,
                Origin,
                Direction,
                TargetPosition);
        }

        private static void ValidateVector(Vector3? value, string parameterName)
        {
            if (!value.HasValue)
            {
                return;
            }

            var vector = value.Value;
            if (!EncounterContractValidation.IsFinite(vector.x)
                || !EncounterContractValidation.IsFinite(vector.y)
                || !EncounterContractValidation.IsFinite(vector.z))
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }
        }
    }

    /// <summary>
    /// Immutable point-in-time copy of authoritative encounter state. A public implementation
    /// must expose copies, never the mutable objects owned by its state machine.
    /// </summary>
    public sealed class EncounterStateSnapshot
    {
        /// <summary>
        /// Upper bounds for the sizes of the flag dictionary and the modifier list; CopyFlags and
        /// CopyModifiers enforce them.
        /// </summary>
        public const int MaximumPersistentFlags = 64;
        public const int MaximumActiveModifiers = 64;

        public EncounterStateSnapshot(
            string encounterId,
            string bossId,
            int deterministicSeed,
            int? networkObjectId,
            EncounterLifecycleState lifecycle,
            long revision,
            long sequence,
            long serverTick,
            double serverTime,
            string activePhaseId,
            int activePhaseIndex,
            IEnumerable<string> enteredPhaseIds,
            IEnumerable<string> exitedPhaseIds,
            double? activePhaseEnteredServerTime,
            IReadOnlyDictionary<string, bool> persistentFlags,
            EncounterAbilitySnapshot activeAbility,
            IEnumerable<BossActiveModifierSnapshot> activeModifiers,
            BossHookStateSnapshot hookState)
        {
            EncounterIdValidationResult encounterIdValidation = EncounterIdValidator.Validate(encounterId);
            if (!encounterIdValidation.IsValid)
            {
                throw new ArgumentException(encounterIdValidation.Message, nameof(encounterId));
            }

            if (!BossDefinitionValidator.IsValidBossId(bossId))
            {
                throw new ArgumentException("BossId must be a normalized namespaced boss ID.", nameof(bossId));
            }

            // A null network ID is allowed, and 0 is a valid ID; only negative values are
            // rejected.
            if (networkObjectId.HasValue && networkObjectId.Value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(networkObjectId));
            }

            if (!Enum.IsDefined(typeof(EncounterLifecycleState), lifecycle))
            {
                throw new ArgumentOutOfRangeException(nameof(lifecycle));
            }

            // Revision starts at 1, while sequence and server tick may be 0.
            if (revision <= 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(revision));
            }

            if (sequence < 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(sequence));
            }

            if (serverTick < 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(serverTick));
            }

            if (!EncounterContractValidation.IsFinite(serverTime) || serverTime < 0d)
            {
                throw new ArgumentOutOfRangeException(nameof(serverTime));
            }

            var entered = CopyPhases(enteredPhaseIds);
            // A null exited list is inferred from the entered list, but an explicit empty list
            // means nothing has exited. With entered [a, b] and active b the inferred list is [a];
            // with no active phase it is [a, b].
            var exited = exitedPhaseIds == null ? InferExitedPhases(activePhaseId, entered) : CopyPhases(exitedPhaseIds);
            ValidatePhaseLifecycle(activePhaseId, activePhaseIndex, entered, exited, activePhaseEnteredServerTime, serverTime);

            // Outside the Active lifecycle the active phase must be null, although entered and
            // exited history may remain.
            if (lifecycle != EncounterLifecycleState.Active && activePhaseId != null)
            {
                throw new ArgumentException("Only an active encounter may retain an active phase.", nameof(activePhaseId));
            }

            var flags = CopyFlags(persistentFlags);
            var modifiers = CopyModifiers(activeModifiers);
            ValidateReactiveState(modifiers, hookState, sequence, serverTime, activePhaseId, activeAbility);
            // A Preparing encounter must be blank: sequence 0, no phase history, no ability, no
            // modifiers and no hook state.
            if (lifecycle == EncounterLifecycleState.Preparing
                && (sequence != 0L || entered.Length != 0 || exited.Length != 0 || activeAbility != null
                    || modifiers.Length != 0 || hookState != null))
            {
                throw new ArgumentException("A preparing encounter cannot contain ability or phase history.", nameof(lifecycle));
            }

            // Ties the ability to the encounter's current sequence; an ability carrying any other
            // sequence is rejected.
            if (activeAbility != null && activeAbility.Sequence != sequence)
            {
                throw new ArgumentException("Active ability sequence must equal the encounter sequence.", nameof(activeAbility));
            }

            // A Resolved or Cancelled ability may stay attached after the encounter leaves Active;
            // a telegraphing one may not.
            if (lifecycle != EncounterLifecycleState.Active && activeAbility != null && !activeAbility.IsTerminal)
            {
                throw new ArgumentException("Only an active encounter may retain a telegraphing ability.", nameof(activeAbility));
            }

            EncounterId = encounterId;
            BossId = bossId;
            DeterministicSeed = deterministicSeed;
            NetworkObjectId = networkObjectId;
            Lifecycle = lifecycle;
            Revision = revision;
            Sequence = sequence;
            ServerTick = serverTick;
            ServerTime = serverTime;
            ActivePhaseId = activePhaseId;
            ActivePhaseIndex = activePhaseIndex;
            ActivePhaseEnteredServerTime = activePhaseEnteredServerTime;
            // Read-only wrappers over the private copies made above; nothing outside this class
            // holds the underlying arrays or dictionaries.
            EnteredPhaseIds = Array.AsReadOnly(entered);
            ExitedPhaseIds = Array.AsReadOnly(exited);
            // Flags keep the ordinal key order of the sorted copy.
            PersistentFlags = new ReadOnlyDictionary<string, bool>(flags);
            ActiveAbility = activeAbility;
            ActiveModifiers = new ReadOnlyCollection<BossActiveModifierSnapshot>(modifiers);
            HookState = hookState;
        }

        public string EncounterId { get; }
        public string BossId { get; }
        public int DeterministicSeed { get; }
        public int? NetworkObjectId { get; }
        public EncounterLifecycleState Lifecycle { get; }
        public long Revision { get; }
        public long Sequence { get; }
        public long ServerTick { get; }
        public double ServerTime { get; }
        public string ActivePhaseId { get; }
        public int ActivePhaseIndex { get; }
        public double? ActivePhaseEnteredServerTime { get; }
        public IReadOnlyList<string> EnteredPhaseIds { get; }
        public IReadOnlyList<string> ExitedPhaseIds { get; }
        public IReadOnlyDictionary<string, bool> PersistentFlags { get; }
        public EncounterAbilitySnapshot ActiveAbility { get; }
        public IReadOnlyList<BossActiveModifierSnapshot> ActiveModifiers { get; }
        public BossHookStateSnapshot HookState { get; }
        public bool IsTerminal => Lifecycle == EncounterLifecycleState.Cleanup;

        /// <summary>
        /// Returns an empty array for null. Each ID must pass the token check and be unique under
        /// ordinal comparison. The count is checked after adding, so adding entry MaximumPhases + 1
        /// throws. The same uniqueness message is used for the exited list.
        /// </summary>
        private static string[] CopyPhases(IEnumerable<string> source)
        {
            if (source == null)
            {
                return Array.Empty<string>();
            }

            var copy = new List<string>();
            var ordinal = new HashSet<string>(StringComparer.Ordinal);
            foreach (var phaseId in source)
            {
                EncounterContractValidation.RequireSafeToken(phaseId, nameof(source), BossDefinitionValidator.MaximumPhaseIdLength);
                if (!ordinal.Add(phaseId))
                {
                    throw new ArgumentException("Entered phase IDs must be unique.", nameof(source));
                }

                copy.Add(phaseId);
                if (copy.Count > BossDefinitionValidator.MaximumPhases)
                {
                    throw new ArgumentException(
                        string.Format("An encounter may retain at most {0} phases.", BossDefinitionValidator.MaximumPhases),
                        nameof(source));
                }
            }

            return copy.ToArray();
        }

        private static SortedDictionary<string, bool> CopyFlags(IReadOnlyDictionary<string, bool> source)
        {
            var copy = new SortedDictionary<string, bool>(StringComparer.Ordinal);
            if (source == null)
            {
                return copy;
            }

            // The count is checked before iterating. Each key is limited to 128 characters and is
            // copied into an ordinal SortedDictionary, so the key order does not depend on the
            // source's ordering.
            if (source.Count > MaximumPersistentFlags)
            {
                throw new ArgumentException(
                    string.Format("An encounter may retain at most {0} persistent flags.", MaximumPersistentFlags),
                    nameof(source));
            }

            foreach (var entry in source)
            {
                EncounterContractValidation.RequireSafeToken(entry.Key, nameof(source), 128);
                copy.Add(entry.Key, entry.Value);
            }

            return copy;
        }

        /// <summary>
        /// Modifiers are re-ordered by ModifierId, so two snapshots built from the same set in
        /// different input orders expose identical lists. The limit is checked before each add, so
        /// the 65th modifier throws. Null entries and repeated IDs also throw.
        /// </summary>
        private static BossActiveModifierSnapshot[] CopyModifiers(IEnumerable<BossActiveModifierSnapshot> source)
        {
            if (source == null)
            {
                return Array.Empty<BossActiveModifierSnapshot>();
            }

            var copy = new SortedDictionary<string, BossActiveModifierSnapshot>(StringComparer.Ordinal);
            foreach (var modifier in source)
            {
                if (modifier == null)
                {
                    throw new ArgumentException("Active modifiers cannot contain null entries.", nameof(source));
                }

                if (copy.Count >= MaximumActiveModifiers)
                {
                    throw new ArgumentException(
                        string.Format("An encounter may retain at most {0} active modifiers.", MaximumActiveModifiers),
                        nameof(source));
                }

                if (copy.ContainsKey(modifier.ModifierId))
                {
                    throw new ArgumentException("Duplicate active modifier ID '" + modifier.ModifierId + "'.", nameof(source));
                }

                copy.Add(modifier.ModifierId, modifier);
            }

            var result = new BossActiveModifierSnapshot[copy.Count];
            copy.Values.CopyTo(result, 0);
            return result;
        }

        /// <summary>
        /// Checks that every modifier is consistent with the snapshot's sequence, active phase and
        /// active ability, and that the hook state did not start after the snapshot's server time.
        /// </summary>
        private static void ValidateReactiveState(
            IReadOnlyList<BossActiveModifierSnapshot> modifiers,
            BossHookStateSnapshot hookState,
            long sequence,
            double serverTime,
            string activePhaseId,
            EncounterAbilitySnapshot activeAbility)
        {
            foreach (var modifier in modifiers)
            {
                // A modifier's source sequence may equal but never exceed the encounter sequence.
                if (modifier.SourceSequence > sequence)
                {
                    throw new ArgumentException(
                        "An active modifier cannot originate from a future encounter sequence.",
                        nameof(modifiers));
                }

                // A phase-scoped modifier must name exactly the current active phase under ordinal
                // comparison.
                if (modifier.Lifetime == BossModifierLifetime.UntilPhaseExit
                    && !string.Equals(modifier.PhaseId, activePhaseId, StringComparison.Ordinal))
                {
                    throw new ArgumentException(
                        "A phase-scoped modifier must belong to the active phase.",
                        nameof(modifiers));
                }

                // An ability-scoped modifier needs a live, non-terminal ability with the same
                // sequence and ID. Since that ability's sequence must equal the encounter
                // sequence, such modifiers always carry the encounter's current sequence.
                if (modifier.Lifetime == BossModifierLifetime.UntilAbilityEnd
                    && (activeAbility == null
                        || activeAbility.IsTerminal
                        || modifier.SourceSequence != activeAbility.Sequence
                        || !string.Equals(modifier.AbilityId, activeAbility.AbilityId, StringComparison.Ordinal)))
                {
                    throw new ArgumentException(
                        "An ability-scoped modifier must belong to the current non-terminal ability.",
                        nameof(modifiers));
                }
            }

            if (hookState != null && hookState.StateEnteredServerTime > serverTime)
            {
                throw new ArgumentException("Hook state cannot begin after the snapshot server time.", nameof(hookState));
            }
        }

        /// <summary>
        /// The exited list must be an ordered prefix of the entered list. With no active phase,
        /// empty history requires index -1, non-empty history requires index &gt;= 0 with every
        /// entered phase exited, and no entry time may be kept. With an active phase, it must be
        /// the last entered one, exactly one phase may be un-exited, and the entry time must lie in
        /// [0, serverTime]. Example: entered [p1, p2], exited [p1], active p2.
        /// </summary>
        private static void ValidatePhaseLifecycle(
            string activePhaseId,
            int activePhaseIndex,
            IReadOnlyList<string> entered,
            IReadOnlyList<string> exited,
            double? activePhaseEnteredServerTime,
            double serverTime)
        {
            if (exited.Count > entered.Count)
            {
                throw new ArgumentException("Exited phase history cannot exceed entered phase history.", nameof(exited));
            }

            for (var i = 0; i < exited.Count; i++)
            {
                if (!string.Equals(exited[i], entered[i], StringComparison.Ordinal))
                {
                    throw new ArgumentException("Exited phase IDs must be an ordered prefix of entered phase IDs.", nameof(exited));
                }
            }

            if (activePhaseId == null)
            {
                if (entered.Count == 0)
                {
                    if (activePhaseIndex != -1)
                    {
                        throw new ArgumentException("A phase index requires entered phase history.", nameof(activePhaseIndex));
                    }
                }
                else if (activePhaseIndex < 0 || exited.Count != entered.Count)
                {
                    throw new ArgumentException("An inactive phase with history requires every entered phase to have exited.", nameof(activePhaseId));
                }

                if (activePhaseEnteredServerTime != null)
                {
                    throw new ArgumentException("An inactive phase cannot retain an entry time.", nameof(activePhaseEnteredServerTime));
                }

                return;
            }

            EncounterContractValidation.RequireSafeToken(activePhaseId, nameof(activePhaseId), BossDefinitionValidator.MaximumPhaseIdLength);
            if (activePhaseIndex < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(activePhaseIndex));
            }

            if (entered.Count == 0 || !string.Equals(entered[entered.Count - 1], activePhaseId, StringComparison.Ordinal))
            {
                throw new ArgumentException("The active phase must be the last entered phase.", nameof(activePhaseId));
            }

            if (exited.Count != entered.Count - 1)
            {
                throw new ArgumentException("Every phase before the active phase must have exited exactly once.", nameof(exited));
            }

            if (activePhaseEnteredServerTime == null
                || !EncounterContractValidation.IsFinite(activePhaseEnteredServerTime.Value)
                || activePhaseEnteredServerTime.Value < 0d
                || activePhaseEnteredServerTime.Value > serverTime)
            {
                throw new ArgumentOutOfRangeException(nameof(activePhaseEnteredServerTime));
            }
        }

        private static string[] InferExitedPhases(string activePhaseId, IReadOnlyList<string> entered)
        {
            if (activePhaseId == null)
            {
                var copy = new string[entered.Count];
                for (var i = 0; i < copy.Length; i++)
                {
                    copy[i] = entered[i];
                }

                return copy;
            }

            // Prevents a negative array size when an active phase is given with empty history;
            // ValidatePhaseLifecycle then rejects that combination.
            if (entered.Count == 0)
            {
                return Array.Empty<string>();
            }

            // Every entered phase except the last one, which is the active phase, is treated as
            // exited.
            var exited = new string[entered.Count - 1];
            for (var i = 0; i < exited.Length; i++)
            {
                exited[i] = entered[i];
            }

            return exited;
        }
    }
}
