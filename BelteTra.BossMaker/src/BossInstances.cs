/*
 * Provides lookup of spawned boss encounters and their owned minions, plus a graceful despawn
 * request, all delegated to one runtime object held in a static field. Each public entry point
 * validates its input and reads the runtime once. When the runtime is absent or throws, it returns
 * an empty list, false or a failed result. Lists from the runtime are copied into new read-only
 * wrappers before they are returned. BossOwnedMinionSnapshot and BossDespawnResult are immutable
 * carriers, built from checked arguments or from fixed factory outcomes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace BelteTra.BossMaker
{
    /// <summary>Snapshot of one owned minion tracked for an encounter.</summary>
    public sealed class BossOwnedMinionSnapshot
    {
        /// <summary>
        /// Throws on the first invalid argument, so any snapshot that finishes construction holds
        /// only checked values.
        /// </summary>
        public BossOwnedMinionSnapshot(
            string ownerEncounterId,
            string ownerBossId,
            string groupId,
            EncounterEntityReference entity,
            MinionCleanupPolicy cleanupPolicy,
            string phaseId = null,
            string abilityId = null,
            long spawnedSequence = 0,
            double? expiresAtServerTime = null,
            bool isSpawned = true
        )
        {
            var encounterValidation = EncounterIdValidator.Validate(ownerEncounterId);
            if (!encounterValidation.IsValid)
            {
                throw new ArgumentException(
                    encounterValidation.Message,
                    nameof(ownerEncounterId)
                );
            }

            if (!BossDefinitionValidator.IsValidBossId(ownerBossId))
            {
                throw new ArgumentException(
                    "OwnerBossId must be a normalized namespaced boss ID.",
                    nameof(ownerBossId)
                );
            }

            EncounterContractValidation.RequireSafeToken(
                groupId,
                nameof(groupId),
                BossDefinitionValidator.MaximumMinionGroupIdLength
            );
            // Phase and ability IDs are optional, and null skips their check. Any non-null value
            // must pass the same token rule as the group ID, each with its own length limit.
            if (phaseId != null)
            {
                EncounterContractValidation.RequireSafeToken(
                    phaseId,
                    nameof(phaseId),
                    BossDefinitionValidator.MaximumPhaseIdLength
                );
            }

            if (abilityId != null)
            {
                EncounterContractValidation.RequireSafeToken(
                    abilityId,
                    nameof(abilityId),
                    BossDefinitionValidator.MaximumAbilityIdLength
                );
            }

            // IsDefined rejects integers cast to the enum that match no declared member, for
            // example (MinionCleanupPolicy)99.
            if (!Enum.IsDefined(typeof(MinionCleanupPolicy), cleanupPolicy))
            {
                throw new ArgumentOutOfRangeException(nameof(cleanupPolicy));
            }

            if (spawnedSequence < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(spawnedSequence));
            }

            // An expiry is optional. When present it must pass IsFinite and be zero or more, so 0
            // is accepted and -1 throws.
            if (
                expiresAtServerTime.HasValue
                && (
                    !EncounterContractValidation.IsFinite(
                        expiresAtServerTime.Value
                    )
                    || expiresAtServerTime.Value < 0
                )
            )
            {
                throw new ArgumentOutOfRangeException(nameof(expiresAtServerTime));
            }

            OwnerEncounterId = ownerEncounterId;
            OwnerBossId = ownerBossId;
            GroupId = groupId;
            // Entity is null-checked here, after three properties are already set. A throw still
            // means no instance is returned.
            Entity = entity ?? throw new ArgumentNullException(nameof(entity));
            CleanupPolicy = cleanupPolicy;
            PhaseId = phaseId;
            AbilityId = abilityId;
            SpawnedSequence = spawnedSequence;
            ExpiresAtServerTime = expiresAtServerTime;
            IsSpawned = isSpawned;
        }

        public string OwnerEncounterId { get; }

        public string OwnerBossId { get; }

        public string GroupId { get; }

        public EncounterEntityReference Entity { get; }

        public MinionCleanupPolicy CleanupPolicy { get; }

        public string PhaseId { get; }

        public string AbilityId { get; }

        public long SpawnedSequence { get; }

        /// <summary>Expiration in server-time seconds, when set.</summary>
        public double? ExpiresAtServerTime { get; }

        public bool IsSpawned { get; }
    }

    /// <summary>Exact request for graceful encounter lifecycle despawn.</summary>
    public sealed class BossDespawnRequest
    {
        /// <summary>Optional idempotency token of at most 256 characters.</summary>
        public string IdempotencyKey { get; set; }

        /// <summary>BossMakerAPI spawn encounter identifier.</summary>
        public string EncounterId { get; set; } = string.Empty;
    }

    /// <summary>Outcome of a lifecycle despawn request.</summary>
    public sealed class BossDespawnResult
    {
        /// <summary>
        /// Callers in this file build results only through the Failed, Applied and Unchanged
        /// factories, and each factory fixes one Success/Changed/FailureReason combination.
        /// </summary>
        internal BossDespawnResult(
            bool success,
            bool changed,
            BossDespawnFailureReason failureReason,
            string message,
            BossInstanceHandle handle
        )
        {
            Success = success;
            Changed = changed;
            FailureReason = failureReason;
            Message = message;
            Handle = handle;
        }

        /// <summary>True when the encounter is now Despawned (or the request was an idempotent no-op).</summary>
        public bool Success { get; }

        /// <summary>True when this call despawned the encounter; false for an idempotent replay.</summary>
        public bool Changed { get; }

        /// <summary>True only for a successful replay of an already-Despawned encounter.</summary>
        public bool IsIdempotent => Success && !Changed;

        public BossDespawnFailureReason FailureReason { get; }

        public string Message { get; }

        /// <summary>Snapshot of the encounter at the time of the request (null when the id was invalid or the registry was unreachable).</summary>
        public BossInstanceHandle Handle { get; }

        /// <summary>
        /// A failure always has Success and Changed set to false. Every caller in this file passes
        /// a null handle.
        /// </summary>
        internal static BossDespawnResult Failed(
            BossDespawnFailureReason reason,
            string message,
            BossInstanceHandle handle = null
        )
        {
            return new BossDespawnResult(false, false, reason, message, handle);
        }

        internal static BossDespawnResult Applied(BossInstanceHandle handle)
        {
            return new BossDespawnResult(
                true,
                true,
                BossDespawnFailureReason.None,
                "Boss encounter despawned.",
                handle
            );
        }

        /// <summary>
        /// The replay case has Success true and Changed false, so IsIdempotent is true, yet
        /// FailureReason is AlreadyDespawned rather than None. Success, not FailureReason, tells
        /// whether the request succeeded.
        /// </summary>
        internal static BossDespawnResult Unchanged(BossInstanceHandle handle)
        {
            return new BossDespawnResult(
                true,
                false,
                BossDespawnFailureReason.AlreadyDespawned,
                "Boss encounter was already despawned.",
                handle
            );
        }
    }

    /// <summary>Lookup and safe despawn for encounters created by <see cref="BossSpawner"/>.</summary>
    public static class BossInstances
    {
        /// <summary>
        /// Shared empty results are returned for a missing runtime, invalid input or a runtime
        /// failure, so those paths allocate nothing.
        /// </summary>
        private static readonly IReadOnlyList<BossInstanceHandle> EmptyInstances =
            new ReadOnlyCollection<BossInstanceHandle>(Array.Empty<BossInstanceHandle>());

        private static readonly IReadOnlyList<BossOwnedMinionSnapshot> EmptyMinions =
            new ReadOnlyCollection<BossOwnedMinionSnapshot>(
                Array.Empty<BossOwnedMinionSnapshot>()
            );

        /// <summary>
        /// One runtime slot, set by AttachRuntime and cleared by DetachRuntime. Each method copies
        /// it to a local once, so a detach during a call does not change which runtime that call
        /// uses.
        /// </summary>
        private static IBossInstanceRuntime _runtime;

        /// <summary>Snapshot of currently registered encounter bosses.</summary>
        public static IReadOnlyList<BossInstanceHandle> All
        {
            get
            {
                var runtime = _runtime;
                if (runtime == null)
                {
                    return EmptyInstances;
                }

                try
                {
                    // A null list from the runtime counts as empty. The element-by-element copy
                    // fixes the list's contents for the caller; for example, three handles become
                    // a new three-element array that later runtime changes do not resize.
                    var snapshot = runtime.All ?? EmptyInstances;
                    var copy = new BossInstanceHandle[snapshot.Count];
                    for (var index = 0; index < snapshot.Count; index++)
                    {
                        copy[index] = snapshot[index];
                    }

                    return new ReadOnlyCollection<BossInstanceHandle>(copy);
                }
                catch
                {
                    return EmptyInstances;
                }
            }
        }

        internal static void AttachRuntime(IBossInstanceRuntime runtime)
        {
            // Attaching null throws here, so only DetachRuntime clears the slot.
            _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        }

        internal static void DetachRuntime(IBossInstanceRuntime runtime)
        {
            // Only the runtime that is currently attached can clear itself.
            if (ReferenceEquals(_runtime, runtime))
            {
                _runtime = null;
            }
        }

        /// <summary>Resolves an active encounter by identifier without throwing or blocking.</summary>
        public static bool TryGet(string encounterId, out BossInstanceHandle handle)
        {
            // The out value is cleared first, so the early false returns for a bad ID or a missing
            // runtime leave it null.
            handle = null;
            var validation = EncounterIdValidator.Validate(encounterId);
            if (!validation.IsValid)
            {
                return false;
            }

            var runtime = _runtime;
            if (runtime == null)
            {
                return false;
            }

            try
            {
                // A true result that comes with a null handle is reported as false, so a true
                // return always carries a handle.
                return runtime.TryGet(encounterId, out handle) && handle != null;
            }
            catch
            {
                // Reset here because the runtime may have assigned the out value before throwing.
                handle = null;
                return false;
            }
        }

        /// <summary>Ownership-scoped snapshots of owned minions for one encounter; never throws.</summary>
        public static IReadOnlyList<BossOwnedMinionSnapshot> GetOwnedMinions(
            string encounterId
        )
        {
            var validation = EncounterIdValidator.Validate(encounterId);
            if (!validation.IsValid)
            {
                return EmptyMinions;
            }

            var runtime = _runtime;
            if (runtime == null)
            {
                return EmptyMinions;
            }

            try
            {
                // Same treatment as All: a null list becomes empty, and the entries are copied so
                // the returned list keeps its length and contents.
                var snapshot = runtime.GetOwnedMinions(encounterId) ?? EmptyMinions;
                var copy = new BossOwnedMinionSnapshot[snapshot.Count];
                for (var index = 0; index < snapshot.Count; index++)
                {
                    copy[index] = snapshot[index];
                }

                return new ReadOnlyCollection<BossOwnedMinionSnapshot>(copy);
            }
            catch
            {
                return EmptyMinions;
            }
        }

        /// <summary>Requests graceful lifecycle despawn for an encounter. Safe by default; never throws.</summary>
        public static BossDespawnResult TryDespawn(BossDespawnRequest request)
        {
            // Checks run in order: null request, encounter ID, idempotency key, runtime presence.
            // Each failure returns InvalidRequest or RuntimeUnavailable with a null handle, and
            // the runtime is never called.
            if (request == null)
            {
                return BossDespawnResult.Failed(
                    BossDespawnFailureReason.InvalidRequest,
                    "Despawn request cannot be null.",
                    null
                );
            }

            var encounterValidation = EncounterIdValidator.Validate(request.EncounterId);
            if (!encounterValidation.IsValid)
            {
                return BossDespawnResult.Failed(
                    BossDespawnFailureReason.InvalidRequest,
                    encounterValidation.Message,
                    null
                );
            }

            // A null key means no idempotency token. Any non-null key must pass the token check
            // with a 256-character limit.
            if (
                request.IdempotencyKey != null
                && !EncounterContractValidation.IsSafeToken(request.IdempotencyKey, 256)
            )
            {
                return BossDespawnResult.Failed(
                    BossDespawnFailureReason.InvalidRequest,
                    "IdempotencyKey is invalid.",
                    null
                );
            }

            var runtime = _runtime;
            if (runtime == null)
            {
                return BossDespawnResult.Failed(
                    BossDespawnFailureReason.RuntimeUnavailable,
                    "BossMakerAPI runtime is not ready.",
                    null
                );
            }

            try
            {
                // The runtime's result is passed through unchanged, including its Success/Changed
                // pairing and its handle.
                return runtime.TryDespawn(request);
            }
            catch (Exception exception)
            {
                // Any exception becomes DespawnFailed, with the exception type name and message in
                // the text and no handle attached.
                return BossDespawnResult.Failed(
                    BossDespawnFailureReason.DespawnFailed,
                    $"Boss despawn failed safely: {exception.GetType().Name}: {exception.Message}",
                    null
                );
            }
        }
    }
}
