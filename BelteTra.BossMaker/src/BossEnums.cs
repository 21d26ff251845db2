namespace BelteTra.BossMaker
{
    /// <summary>
    /// Members in all these enums take their values from position. Inserting or reordering changes
    /// the numbers of later members.
    /// </summary>
    public enum BossAbilityTrigger
    {
        PhaseEnter,
        OnSpawn,
        AfterDelay,
        Interval,
        Reactive
    }

    /// <summary>
    /// Applied is 0, so an unset status reads as Applied. Coarse outcome; BossActionResultCode
    /// carries the detailed reason. Succeeded looks only at this status.
    /// </summary>
    public enum BossActionExecutionStatus
    {
        Applied,
        Skipped,
        Failed
    }

    public enum BossActionKind
    {
        StatMultiplier,
        SpawnMinions,
        ToggleVisualNode,
        SetVisualScale,
        PlayAudio,
        SpawnVisualEffect,
        AreaDamage,
        Force,
        Dash
    }

    /// <summary>
    /// Succeeded is 0, so default(BossActionResultCode) reads as success. The constructor validates
    /// Code separately from Status and does not check that the two agree.
    /// </summary>
    public enum BossActionResultCode
    {
        Succeeded,
        IdempotentReplay,
        NoEligibleTargets,
        BudgetExceeded,
        CapabilityUnavailable,
        PlacementUnavailable,
        AuthorityRequired,
        InvalidContext,
        Cancelled,
        ExecutionFailed,
        PhaseSuperseded,
        PresentationSuppressed,
        TargetSelectionRejected
    }

    /// <summary>
    /// NotRequired is 0 and is the value of an unset field.
    /// </summary>
    public enum BossAssetVerificationStatus
    {
        NotRequired,
        NotDeclared,
        NotVerified,
        Verified,
        DigestMismatch
    }

    /// <summary>
    /// Activated is 0, so an unset result reads as an activation.
    /// </summary>
    public enum BossCatchTriggerResultCode
    {
        Activated,
        NotServer,
        InvalidCatch,
        TemplateMismatch,
        RodMismatch,
        BaitMismatch,
        ProbabilityMiss,
        CooldownActive,
        ActivationLimitReached,
        SpawnLocationUnavailable,
        SpawnFailed,
        DuplicateCatch,
        CatchReplacementFailed
    }

    public enum BossConditionKind
    {
        Health,
        DamageTaken,
        PlayerDistance,
        MinionCount,
        MinionDefeated,
        AbilityCompleted,
        TimeInPhase,
        BossHooked,
        All,
        Any,
        Not
    }

    public enum BossConditionScope
    {
        Encounter,
        ActivePhase,
        RollingWindow
    }

    /// <summary>Stable failure categories for despawn requests.</summary>
    public enum BossDespawnFailureReason
    {
        /// <summary>
        /// None is 0.
        /// </summary>
        None,
        RuntimeUnavailable,
        InvalidRequest,
        NotServer,
        EncounterNotFound,
        /// <summary>
        /// Also used by the successful idempotent result from BossDespawnResult.Unchanged.
        /// </summary>
        AlreadyDespawned,
        DespawnFailed,
        TransactionInProgress
    }

    /// <summary>
    /// Push is 0, so a Mode that is never set still means Push.
    /// </summary>
    public enum BossForceMode
    {
        Push,
        Pull,
        Directional
    }

    public enum BossFormationKind
    {
        LegacyRandomDisc,
        Ring,
        Line,
        Cone,
        Sockets
    }

    public enum BossHookLifecycleState
    {
        Unhooked,
        Hooked,
        Staggered,
        Recovering
    }

    public enum BossHookReportKind
    {
        Started,
        TensionSample,
        Ended
    }

    /// <summary>
    /// Succeeded is 0, so default(BossHookReportResultCode) reads as success.
    /// </summary>
    public enum BossHookReportResultCode
    {
        Succeeded,
        IdempotentReplay,
        RuntimeUnavailable,
        InvalidRequest,
        NotServer,
        EncounterNotFound,
        HookStaggerDisabled,
        SequenceOutOfOrder,
        IdempotencyConflict,
        HookLimitReached,
        ReportRejected
    }
}
