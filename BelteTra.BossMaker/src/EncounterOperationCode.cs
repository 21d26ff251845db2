/*
 * Lists the outcomes a boss-encounter operation can report: success, no change, idempotent replay,
 * and codes for bad requests, lookups, authority, state, revisions, sequences, server clock and
 * execution limits.
 */
namespace BelteTra.BossMaker
{
    /// <summary>
    /// Succeeded is 0, so default(EncounterOperationCode) reads as success.
    /// </summary>
    public enum EncounterOperationCode
    {
        Succeeded,
        /// <summary>
        /// Members take implicit consecutive values in declared order (NoChange is 1), so inserting
        /// one renumbers every later member.
        /// </summary>
        NoChange,
        IdempotentReplay,
        InvalidRequest,
        InvalidEncounterId,
        InvalidBossId,
        InvalidIdempotencyKey,
        IdempotencyConflict,
        EncounterNotFound,
        EncounterAlreadyReserved,
        ServerAuthorityRequired,
        AuthorityContextMismatch,
        InvalidStateTransition,
        InvalidPhase,
        InvalidAbility,
        InvalidModifier,
        InvalidHookState,
        InvalidSnapshot,
        DuplicateRevision,
        StaleRevision,
        RevisionMismatch,
        RevisionExhausted,
        SequenceMismatch,
        SequenceExhausted,
        StaleServerClock,
        ExecutionNotAllowed,
        ExecutionBudgetExceeded
    }
}
