/*
 * Declares the world query that aquatic recovery uses to test whether a straight segment between
 * two body positions is clear. It also declares the diagnostic reasons and observation states that
 * recovery reports. These run from disabled or unavailable inputs, through stall observation and
 * route search, to arrival, timeout, cancellation and combat handoff.
 */
using UnityEngine;
namespace BelteTra.BossMaker.Runtime;
internal interface IAquaticRecoveryWorld
{ bool IsSegmentClear(Vector3 startBodyPosition, Vector3 endBodyPosition); }

internal enum BossAquaticRecoveryDiagnosticReason
{
    None,
    Disabled,
    AuthorityUnavailable,
    AwaitingPublication,
    NotAlive,
    NotSpawned,
    InactiveEncounter,
    IntroductionGrace,
    Staggered,
    BodyUnavailable,
    ContextUnavailable,
    InvalidTime,
    InvalidObservation,
    WorldUnavailable,
    NoTarget,
    WaterUnavailable,
    HullUnavailable,
    TooShallow,
    TargetNotAbove,
    CoolingDown,
    ObservingStall,
    WaitingForAbility,
    SearchingRoute,
    NoClearRoute,
    Recovering,
    Arrived,
    TimedOut,
    LateralLimit,
    MotionUnavailable,
    PhysicalStepBlocked,
    CombatHandoff,
    Cancelled,
    ClearRoute,
}

internal enum BossAquaticRecoveryObservationState
{
    Inactive,
    InvalidInput,
    Ineligible,
    TooShallow,
    TargetNotAbove,
    CoolingDown,
    ObservingStall,
    Requested,
}
