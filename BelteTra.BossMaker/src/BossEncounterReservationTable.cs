/*
 * Keeps one lock-guarded map, keyed by ordinal encounter ID, in which each entry pairs the
 * reserving request key and its immutable inputs with an EncounterStateMachine. Reserve validates
 * its arguments, then creates an entry, replays an existing one or reports a conflict.
 * TryRestoreReservation adds entries from active checkpoints under the same uniqueness rules.
 * Release sets a flag rather than removing the entry, so a released ID stays taken as a tombstone,
 * while TryGet, SnapshotAll and ActiveCount skip released entries. ResetForSessionStop is the only
 * shown path that removes entries, and it also clears tombstones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelteTra.BossMaker
{
    /// <summary>Result of a reservation or idempotency lookup against authoritative identity consumption.</summary>
    public sealed class EncounterReservationResult
    {
        internal EncounterReservationResult(
            EncounterReservationStatus status,
            EncounterOperationCode code,
            string message,
            EncounterStateMachine encounter)
        {
            Status = status;
            Code = code;
            Message = message;
            Encounter = encounter;
        }

        public EncounterReservationStatus Status { get; }
        public EncounterOperationCode Code { get; }
        public string Message { get; }

        /// <summary>Tracked encounter for success/idempotent results; null for conflict and validation failure.</summary>
        public EncounterStateMachine Encounter { get; }

        /// <summary>
        /// Null whenever Encounter is null, which is the case for Conflict and Invalid results.
        /// </summary>
        public EncounterStateSnapshot Snapshot => Encounter?.Snapshot;
        /// <summary>
        /// Idempotent counts as success even when Code is IdempotencyConflict for a tombstoned
        /// reservation, so callers that need to tell those apart must read Code.
        /// </summary>
        public bool Succeeded => Status == EncounterReservationStatus.Created || Status == EncounterReservationStatus.Idempotent;
        public bool WasCreated => Status == EncounterReservationStatus.Created;
        public bool IsIdempotent => Status == EncounterReservationStatus.Idempotent;
    }

    /// <summary>
    /// Stores per-session encounter identities before directed entities exist.
    /// An explicit terminal release keeps the ID tombstoned to prevent encounter-boundary
    /// replay; released IDs are omitted from persistence snapshots.
    /// </summary>
    public sealed class EncounterReservationTable
    {
        /// <summary>
        /// Guards both the dictionary and the mutable Released flag on each entry; every read and
        /// write of either happens under this lock.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Ordinal keys mean IDs that differ only in case are separate reservations. Released
        /// entries stay here, so a key once added stays taken until a session reset.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

        public int ActiveCount
        {
            get
            {
                // Scans every value under the lock, so the cost grows with tombstones as well as
                // live entries.
                lock (_gate)
                    return _entries.Values.Count(value => !value.Released);
            }
        }

        /// <summary>Clears the current in-memory reservations, including tombstones.</summary>
        internal void ResetForSessionStop()
        {
            // Once tombstones are cleared, IDs released earlier in the session can be reserved
            // again.
            lock (_gate)
                _entries.Clear();
        }

        /// <summary>
        /// Restores one validated checkpoint into the table. The supplied request key becomes the
        /// restored owner key, so later requests with a different key observe Conflict rather than
        /// silently creating a second identity for that encounter.
        /// </summary>
        internal bool TryRestoreReservation(
            EncounterCheckpointSnapshot checkpoint,
            string requestKey,
            out EncounterStateMachine encounter,
            out string error)
        {
            encounter = null;
            error = string.Empty;
            // The null check comes first so Snapshot is never read from a null checkpoint; the
            // checkpoint must be Active and carry a network object ID.
            if (checkpoint == null
                || checkpoint.Snapshot.Lifecycle != EncounterLifecycleState.Active
                || !checkpoint.Snapshot.NetworkObjectId.HasValue)
            {
                error = "Restoration requires an active checkpoint rebound to its current network object.";
                return false;
            }
            // Applies the same key rules as Reserve, so the restored owner key is one that Reserve
            // would also accept.
            if (!EncounterContractValidation.IsSafeToken(requestKey, EncounterContractValidation.MaximumOperationKeyLength))
            {
                error = "Restoration reservation request key is invalid.";
                return false;
            }

            var snapshot = checkpoint.Snapshot;
            lock (_gate)
            {
                // Tombstones block restoration too, because released entries are never removed
                // from the map.
                if (_entries.ContainsKey(snapshot.EncounterId))
                {
                    error = "The restored encounter identity is already reserved or tombstoned in this session.";
                    return false;
                }
                // Only live entries count here, so a network object ID held by a tombstoned
                // reservation can be claimed by a restore.
                if (_entries.Values.Any(entry => !entry.Released
                    && entry.Encounter.Snapshot.NetworkObjectId == snapshot.NetworkObjectId))
                {
                    error = "The restored network object already belongs to an active encounter reservation.";
                    return false;
                }

                // RestoreCheckpoint runs before Add, so if it throws, no entry is added and the
                // failure is reported through error.
                try
                {
                    var restored = EncounterStateMachine.RestoreCheckpoint(checkpoint);
                    // The checkpoint's NetworkObjectId is stored as the requested ID, so a later
                    // Reserve with the same key replays only if it passes that same ID.
                    _entries.Add(snapshot.EncounterId, new Entry(
                        requestKey, snapshot.BossId, snapshot.DeterministicSeed, snapshot.NetworkObjectId, restored));
                    encounter = restored;
                    return true;
                }
                catch (Exception exception)
                {
                    error = "Restoring encounter reservation failed: " + exception.Message;
                    return false;
                }
            }
        }

        public EncounterReservationResult Reserve(
            string encounterId,
            string bossId,
            int deterministicSeed,
            string requestKey,
            long serverTick = 0,
            double serverTime = 0,
            int? networkObjectId = null)
        {
            // The checks run in a fixed order (ID, boss, key, clock, network object), and the
            // first failure decides the reported code.
            var encounterValidation = EncounterIdValidator.Validate(encounterId);
            if (!encounterValidation.IsValid)
                return Invalid(encounterValidation.Code, encounterValidation.Message);
            if (!BossDefinitionValidator.IsValidBossId(bossId))
                return Invalid(EncounterOperationCode.InvalidBossId, "BossId must be a normalized namespaced boss ID.");
            if (!EncounterContractValidation.IsSafeToken(requestKey, EncounterContractValidation.MaximumOperationKeyLength))
                return Invalid(EncounterOperationCode.InvalidIdempotencyKey, "Reservation request key is invalid.");
            // The tick and time are only used when a new encounter is created; they are not
            // compared on replay.
            if (serverTick < 0 || !EncounterContractValidation.IsFinite(serverTime) || serverTime < 0)
                return Invalid(EncounterOperationCode.InvalidRequest, "Reservation server clock is invalid.");
            if (networkObjectId.HasValue && networkObjectId.Value < 0)
                return Invalid(EncounterOperationCode.InvalidRequest, "Network object ID cannot be negative.");

            lock (_gate)
            {
                if (_entries.TryGetValue(encounterId, out var existing))
                {
                    // A different key is reported as EncounterAlreadyReserved whether the entry is
                    // live or tombstoned.
                    if (!string.Equals(existing.RequestKey, requestKey, StringComparison.Ordinal))
                    {
                        return new EncounterReservationResult(EncounterReservationStatus.Conflict,
                            EncounterOperationCode.EncounterAlreadyReserved,
                            $"EncounterId '{encounterId}' is reserved by another request.", null);
                    }

                    // The server clock is left out of the comparison. For example, Reserve with
                    // seed 7 at tick 10 followed by the same call at tick 20 replays the original
                    // encounter, while seed 8 gives IdempotencyConflict.
                    var sameInput = string.Equals(existing.BossId, bossId, StringComparison.Ordinal)
                        && existing.DeterministicSeed == deterministicSeed
                        && existing.RequestedNetworkObjectId == networkObjectId;
                    if (!sameInput)
                        return new EncounterReservationResult(EncounterReservationStatus.Conflict,
                            EncounterOperationCode.IdempotencyConflict,
                            "Reservation key was reused with different immutable input.", null);

                    // A tombstoned match still returns Idempotent status and the stored encounter,
                    // but with the IdempotencyConflict code.
                    return new EncounterReservationResult(
                        EncounterReservationStatus.Idempotent,
                        existing.Released ? EncounterOperationCode.IdempotencyConflict : EncounterOperationCode.IdempotentReplay,
                        existing.Released
                            ? "Reservation already completed and remains tombstoned."
                            : "Reservation request already created this encounter.",
                        existing.Encounter);
                }

                // Creating and adding inside the lock means two concurrent calls for one ID cannot
                // both create an entry; if the constructor throws, nothing is added.
                var encounter = new EncounterStateMachine(
                    encounterId, bossId, deterministicSeed, networkObjectId, serverTick, serverTime);
                _entries.Add(encounterId, new Entry(
                    requestKey, bossId, deterministicSeed, networkObjectId, encounter));
                return new EncounterReservationResult(EncounterReservationStatus.Created,
                    EncounterOperationCode.Succeeded,
                    "EncounterId reserved.", encounter);
            }
        }

        /// <summary>
        /// Tombstones a completed encounter identity for the owning reservation request only.
        /// Infrastructure must call this after cleanup; no ordinary state mutation implies release.
        /// </summary>
        public EncounterOperationResult Release(
            string encounterId,
            string requestKey,
            EncounterAuthorityContext authority)
        {
            // Argument checks run before taking the lock and return no snapshot, since no entry
            // has been looked up yet.
            var encounterValidation = EncounterIdValidator.Validate(encounterId);
            if (!encounterValidation.IsValid)
                return EncounterOperationResult.Failed(encounterValidation.Code, encounterValidation.Message, null);
            if (!EncounterContractValidation.IsSafeToken(requestKey, EncounterContractValidation.MaximumOperationKeyLength))
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidIdempotencyKey,
                    "Reservation request key is invalid.", null);
            if (authority == null)
                return EncounterOperationResult.Failed(
                    EncounterOperationCode.InvalidRequest, "Authority context cannot be null.", null);

            lock (_gate)
            {
                if (!_entries.TryGetValue(encounterId, out var entry))
                    return EncounterOperationResult.Failed(EncounterOperationCode.EncounterNotFound,
                        "Encounter reservation does not exist.", null);

                // Read once, this snapshot is attached to every later failure and to the success
                // result.
                var snapshot = entry.Encounter.Snapshot;
                // Ownership is checked before authority, so a non-owner gets IdempotencyConflict
                // even when it calls with a server context.
                if (!string.Equals(entry.RequestKey, requestKey, StringComparison.Ordinal))
                    return EncounterOperationResult.Failed(EncounterOperationCode.IdempotencyConflict,
                        "Only the owning reservation request may release the encounter.", snapshot);
                if (!authority.IsServer)
                    return EncounterOperationResult.Failed(EncounterOperationCode.ServerAuthorityRequired,
                        "Only authoritative server code may release an encounter.", snapshot);
                // The context must match the current Sequence, so a context built at an earlier
                // sequence is rejected as a mismatch.
                if (!string.Equals(authority.EncounterId, snapshot.EncounterId, StringComparison.Ordinal)
                    || authority.DeterministicSeed != snapshot.DeterministicSeed
                    || authority.Sequence != snapshot.Sequence)
                {
                    return EncounterOperationResult.Failed(EncounterOperationCode.AuthorityContextMismatch,
                        "Authority context does not match the reserved encounter.", snapshot);
                }
                // The Cleanup check comes before the Released check, so a repeat call succeeds as
                // an Unchanged replay only while the lifecycle is still Cleanup.
                if (snapshot.Lifecycle != EncounterLifecycleState.Cleanup)
                    return EncounterOperationResult.Failed(EncounterOperationCode.InvalidStateTransition,
                        "Encounter reservation may only be released after Cleanup.", snapshot);
                if (entry.Released)
                    return EncounterOperationResult.Unchanged(EncounterOperationCode.IdempotentReplay,
                        "Encounter reservation was already released.", snapshot);

                // The flag is set in place and the entry stays in the map, which keeps the ID
                // tombstoned against both Reserve and TryRestoreReservation.
                entry.Released = true;
                return EncounterOperationResult.Applied(
                    "Encounter reservation released and tombstoned.", snapshot);
            }
        }

        /// <summary>
        /// A null ID returns false without taking the lock, and released entries are treated as
        /// absent.
        /// </summary>
        public bool TryGet(string encounterId, out EncounterStateMachine encounter)
        {
            if (encounterId != null)
            {
                lock (_gate)
                {
                    if (_entries.TryGetValue(encounterId, out var entry) && !entry.Released)
                    {
                        encounter = entry.Encounter;
                        return true;
                    }
                }
            }

            encounter = null;
            return false;
        }

        public IReadOnlyList<EncounterStateSnapshot> SnapshotAll()
        {
            Entry[] entries;
            // Only the matching entries are copied under the lock; reading their snapshots and
            // sorting happen after it is released.
            lock (_gate)
                entries = _entries.Values.Where(value => !value.Released).ToArray();
            // Ordinal ordering by EncounterId gives the same order for the same set of encounters.
            return entries.Select(value => value.Encounter.Snapshot)
                .OrderBy(value => value.EncounterId, StringComparer.Ordinal)
                .ToArray();
        }

        private static EncounterReservationResult Invalid(EncounterOperationCode code, string message)
            => new EncounterReservationResult(EncounterReservationStatus.Invalid, code, message, null);

        /// <summary>
        /// All fields are fixed at construction except Released, which is changed only under the
        /// table's lock.
        /// </summary>
        private sealed class Entry
        {
            internal Entry(
                string requestKey,
                string bossId,
                int deterministicSeed,
                int? requestedNetworkObjectId,
                EncounterStateMachine encounter)
            {
                RequestKey = requestKey;
                BossId = bossId;
                DeterministicSeed = deterministicSeed;
                RequestedNetworkObjectId = requestedNetworkObjectId;
                Encounter = encounter;
            }

            internal string RequestKey { get; }
            internal string BossId { get; }
            internal int DeterministicSeed { get; }
            /// <summary>
            /// Holds the value passed to Reserve, which may be null, and is compared as given on
            /// replay.
            /// </summary>
            internal int? RequestedNetworkObjectId { get; }
            internal EncounterStateMachine Encounter { get; }
            internal bool Released { get; set; }
        }
    }
}
