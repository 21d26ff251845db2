using System;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Publishes one indexed step and reports failure through the error text.
/// </summary>
internal delegate bool BossPersistencePublishStep(int index, out string error);

internal enum BossSaveDocumentStatus
{
    /// <summary>No completed save write has proven a complete encounter baseline for this installation.</summary>
    Missing,
    /// <summary>The coordinator completed its own atomic write of a supported checkpoint.</summary>
    Success,
    /// <summary>A genuine newer or different plugin's protected schema is preserved unchanged.</summary>
    Unsupported,
    /// <summary>A malformed coordinator-owned document is preserved and never treated as authority.</summary>
    Invalid,
}

internal interface ICreatureStatsAdapter
{
    /// <summary>
    /// Returns false with an error when the initial stats cannot be applied. Non-fatal problems go
    /// to the warning callback.
    /// </summary>
    bool ApplyInitial(Creature creature, BossStatOverrides stats, Action<string> warning, out string error);
    void ApplyPhase(Creature creature, StatMultiplierAction action, Action<string> warning);
    bool CanApplyRuntime(Creature creature, StatMultiplierAction action);
    /// <summary>
    /// Capture and restore work on in-memory state. Export and bind convert it to and from a
    /// persistent checkpoint.
    /// </summary>
    bool TryCaptureRuntimeState(Creature creature, out CreatureStatState state, out string error);
    bool TryRestoreRuntimeState(Creature creature, CreatureStatState state, out string error);
    bool TryExportPersistentState(CreatureStatState state, out CreatureStatBaselineCheckpoint checkpoint, out string error);
    bool TryBindPersistentState(Creature creature, CreatureStatBaselineCheckpoint checkpoint, out CreatureStatState state, out string error);
}

/// <summary>
/// Numeric shapes a stat value can take.
/// </summary>
internal enum CreatureStatNumericKind { Int32, Float32, Vector2 }
