/*
 * Declares three enumerations. They name the ability scheduler's commands, the ways a target
 * search can fail, and the reasons a player cannot be targeted.
 */
namespace BelteTra.BossMaker.Runtime;

internal enum AbilitySchedulerCommandKind
{
    BeginTelegraph,
    Resolve,
    BeginRecovery,
    Complete,
}

internal enum AbilityTargetFailureKind
{
    None,
    PlayerCaptureFailed,
    NoPlayersFound,
    PlayersIneligible,
    EligiblePlayersOutsideMaximumRange,
    Unclassified,
}

internal enum AbilityPlayerIneligibilityReason
{
    MissingVitals,
    NonPositiveHealth,
    ServerNotInitialized,
    MissingOwner,
    OwnerInvalid,
    OwnerInactive,
    OwnerDisconnecting,
    NonFinitePosition,
}
