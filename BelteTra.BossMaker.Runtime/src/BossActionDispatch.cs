/*
 * Packages the result of one boss action as an immutable outcome, gates prefab building on the
 * game assembly's module version id, and adapts boss logging onto a BepInEx log source. Outcomes
 * are made only through three factories, which fix the execution status and clamp every count in
 * one private constructor. The guard works out all of its properties once, in its constructor,
 * from a single id compared against three nested sets of known ids. The logger forwards each level
 * to the source, and only debug output depends on a flag.
 */
using System;
using BepInEx.Logging;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Counts are clamped to 0..1024 and affected never exceeds attempted. For example, attempted 2000
/// with affected 5000 gives 1024 and 1024. A null message becomes empty.
/// </summary>
internal readonly struct BossActionRuntimeOutcome
{
    /// <summary>
    /// Being private, this constructor is reached only through Applied, Skipped and Failed, so each
    /// outcome pairs a status with a code chosen by one of those factories.
    /// </summary>
    private BossActionRuntimeOutcome(
        BossActionExecutionStatus status,
        BossActionResultCode code,
        string message,
        int attemptedTargets,
        int affectedTargets,
        int spawnedEntities)
    {
        Status = status;
        Code = code;
        Message = message ?? string.Empty;
        // Attempted is clamped before affected, because affected is capped against the already
        // clamped attempted value; for example, attempted -3 with affected 7 becomes 0 and 0.
        AttemptedTargets = Math.Max(0, Math.Min(
            BossDefinitionValidator.MaximumActionResultCount,
            attemptedTargets));
        AffectedTargets = Math.Max(0, Math.Min(AttemptedTargets, affectedTargets));
        // Spawned entities are clamped on their own and are not tied to the target counts, so
        // spawned 50 with attempted 0 stays 50.
        SpawnedEntities = Math.Max(0, Math.Min(
            BossDefinitionValidator.MaximumActionResultCount,
            spawnedEntities));
    }

    internal BossActionExecutionStatus Status { get; }
    internal BossActionResultCode Code { get; }
    internal string Message { get; }
    internal int AttemptedTargets { get; }
    internal int AffectedTargets { get; }
    internal int SpawnedEntities { get; }

    /// <summary>
    /// Callers cannot choose a result code for an applied outcome, since it is always paired with
    /// Succeeded.
    /// </summary>
    internal static BossActionRuntimeOutcome Applied(
        string message,
        int attemptedTargets = 0,
        int affectedTargets = 0,
        int spawnedEntities = 0) =>
        new BossActionRuntimeOutcome(
            BossActionExecutionStatus.Applied,
            BossActionResultCode.Succeeded,
            message,
            attemptedTargets,
            affectedTargets,
            spawnedEntities);

    /// <summary>
    /// Skipped and Failed differ only in status, and both take the result code from the caller.
    /// </summary>
    internal static BossActionRuntimeOutcome Skipped(
        BossActionResultCode code,
        string message,
        int attemptedTargets = 0,
        int affectedTargets = 0,
        int spawnedEntities = 0) =>
        new BossActionRuntimeOutcome(
            BossActionExecutionStatus.Skipped,
            code,
            message,
            attemptedTargets,
            affectedTargets,
            spawnedEntities);

    internal static BossActionRuntimeOutcome Failed(
        BossActionResultCode code,
        string message,
        int attemptedTargets = 0,
        int affectedTargets = 0,
        int spawnedEntities = 0) =>
        new BossActionRuntimeOutcome(
            BossActionExecutionStatus.Failed,
            code,
            message,
            attemptedTargets,
            affectedTargets,
            spawnedEntities);
}

/// <summary>
/// Checks the game build by the module version id of Assembly-CSharp. An unlisted id blocks prefab
/// building unless the development override is set.
/// </summary>
internal sealed class GameCompatibilityGuard
{
    /// <summary>
    /// Ids are compared by exact value, so any assembly whose module version id is not among these
    /// six counts as an unknown build.
    /// </summary>
    internal static readonly Guid SupportedAssemblyCSharpMvidV1010 =
        new Guid("48815c0b-02c6-4024-a20a-1cb6cbfee2ec");

    internal static readonly Guid SupportedAssemblyCSharpMvidV1011 =
        new Guid("a79eca11-9a20-409b-ab30-d5f7ec1cd857");

    internal static readonly Guid SupportedAssemblyCSharpMvidV1012 =
        new Guid("91a1729d-8ab8-4d3b-afcf-c6edfa435491");

    internal static readonly Guid SupportedAssemblyCSharpMvidV112 =
        new Guid("b88040a6-f345-444f-bee5-c32491c0b120");

    internal static readonly Guid SupportedAssemblyCSharpMvidV113 =
        new Guid("1173b0a1-3013-4186-bb99-9bb474338b03");

    internal static readonly Guid SupportedAssemblyCSharpMvidV113Hotfix =
        new Guid("549988e3-e4dd-4455-900c-38512b77c506");

    /// <summary>
    /// Reads the id from the assembly that defines Creature.
    /// </summary>
    internal GameCompatibilityGuard(bool allowUnknownBuild) : this(
        typeof(Creature).Assembly.ManifestModule.ModuleVersionId,
        allowUnknownBuild)
    {
    }

    internal GameCompatibilityGuard(Guid actualMvid, bool allowUnknownBuild)
    {
        ActualMvid = actualMvid;
        // Whether the build is known depends only on the id, so the override passed in never
        // changes this value.
        IsKnownBuild = IsSupportedAssemblyCSharpMvid(actualMvid);
        // The override only enables prefab building. IsKnownBuild stays false.
        CanBuildPrefabs = IsKnownBuild || allowUnknownBuild;
        // One of three messages is chosen: known build, unknown build with the override on, or
        // unknown build with prefab construction disabled.
        Message = IsKnownBuild
            ? $"Supported Assembly-CSharp MVID {ActualMvid}."
            : allowUnknownBuild
                ? $"Unknown Assembly-CSharp MVID {ActualMvid}; development override enabled."
                : $"Unknown Assembly-CSharp MVID {ActualMvid}; prefab construction disabled. Set AllowUnknownGameBuild only for development.";
    }

    internal Guid ActualMvid { get; }
    internal bool IsKnownBuild { get; }
    internal bool CanBuildPrefabs { get; }
    internal string Message { get; }

    /// <summary>
    /// The sets nest: every expanded-world id is a modern-adapter id, and every modern-adapter id
    /// is supported.
    /// </summary>
    internal static bool IsSupportedAssemblyCSharpMvid(Guid mvid) =>
        mvid == SupportedAssemblyCSharpMvidV1010 ||
        IsSupportedModernAdapterBuild(mvid);

    /// <summary>
    /// The id held in SupportedAssemblyCSharpMvidV1010 is supported but is not a modern-adapter
    /// build, because only the outer check includes it.
    /// </summary>
    internal static bool IsSupportedModernAdapterBuild(Guid mvid) =>
        mvid == SupportedAssemblyCSharpMvidV1011 ||
        mvid == SupportedAssemblyCSharpMvidV1012 ||
        IsExpandedWorldBuild(mvid);

    /// <summary>
    /// This innermost set is a subset of both wider checks, so a true result here makes both of
    /// them true as well.
    /// </summary>
    internal static bool IsExpandedWorldBuild(Guid mvid) =>
        mvid == SupportedAssemblyCSharpMvidV112 ||
        mvid == SupportedAssemblyCSharpMvidV113 ||
        mvid == SupportedAssemblyCSharpMvidV113Hotfix;
}

internal sealed class BepInExBossLogger : IBossLogger
{
    private readonly ManualLogSource _source;
    /// <summary>
    /// The flag is fixed at construction, so debug output cannot be switched on or off later for
    /// this instance.
    /// </summary>
    private readonly bool _debug;

    internal BepInExBossLogger(ManualLogSource source, bool debug)
    {
        _source = source;
        _debug = debug;
    }

    /// <summary>
    /// Debug messages are dropped unless enabled. The other levels are always forwarded.
    /// </summary>
    public void Debug(string message)
    {
        if (_debug)
            _source.LogDebug(message);
    }

    public void Info(string message) => _source.LogInfo(message);
    public void Warning(string message) => _source.LogWarning(message);
    /// <summary>
    /// Unlike Debug, the error level is never filtered by the debug flag.
    /// </summary>
    public void Error(string message) => _source.LogError(message);
    /// <summary>
    /// The exception is appended through its ToString, which includes the stack trace.
    /// </summary>
    public void Error(Exception exception, string message) =>
        _source.LogError(message + "\n" + exception);
}
