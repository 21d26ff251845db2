/*
 * Manages per-session boss state: it tears down live encounters when a session stops, applies
 * session-supplied boss definitions with their prefab stat patches and rolls them back on failure,
 * and plans checked near-surface spawn poses for catch triggers. ResetEncounterSession swaps the
 * session token, snapshots and empties every tracking map, then cleans up controllers, owned
 * resources, ability and modifier runtimes and the boss UI. It then restores local definitions and
 * raises despawn events last. TryApplySessionDefinitions checks and prepares every stat patch
 * before it changes anything. If applying or rolling back fails, it records _initializationError,
 * which makes every later apply fail. TryResolveSurfaceCatchPlacement feeds
 * SurfaceCatchSpawnPlanner candidates into the prepared body-clearance check, trying up to the
 * trigger's attempt budget.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

internal sealed partial class BossRuntimeServices : IBossRegistrationRuntime, IBossSpawnRuntime, IBossInstanceRuntime, IBossHookRuntime, IDisposable, IBossDebugSpawnRuntime
{
    /// <summary>
    /// Resolved once, when the class is initialised, by name and by its byte and Item parameter
    /// types.
    /// </summary>
    private static readonly MethodInfo NativeItemCapture = AccessTools.Method(typeof(SaveManager), "ItemToSavedItem", new[] { typeof(byte), typeof(Item) });
    /// <summary>
    /// Resolved once, when the class is initialised, by field name on Creature.
    /// </summary>
    private static readonly FieldInfo NativeBossDuration = AccessTools.Field(typeof(Creature), "_bossTimeInSeconds");
    /// <summary>
    /// The motion-release flag passed to each controller is forced on whenever any live encounter
    /// existed, even if the caller passed false.
    /// </summary>
    private void ResetEncounterSession(bool releaseAuthoritativeMotion)
    {
        ResetPersistenceSession();
        // A fresh object replaces the token, and tokens are compared by reference, so
        // LiveEncounter, minion transactions and restore graphs captured before this point no
        // longer match the current session.
        _encounterSessionToken = new object();
        releaseAuthoritativeMotion |= _liveEncounters.Count > 0;
        // Snapshots are taken before the maps are cleared, so the maps are empty even if a later
        // cleanup step throws, and cleanup runs over copies rather than the live collections.
        var controllers = _instances.Values.ToArray();
        var runtimes = _abilityRuntimes.Values.ToArray();
        var modifiers = _modifierRuntimes.Values.ToArray();
        // Handles are collected here and announced only after all teardown and the settings
        // restore, so subscribers see the finished, cleared state.
        var despawnNotifications = new List<BossInstanceHandle>();
        _instances.Clear();
        _liveEncounters.Clear();
        _abilityRuntimes.Clear();
        _modifierRuntimes.Clear();
        _conditionRuntimes.Clear();
        _hookRuntimes.Clear();
        _completedActionResults.Clear();
        _abilityScheduleReservations.Clear();
        _despawnTombstones.Clear();
        _spawnRollbackError = string.Empty;
        _encounterReservations.ResetForSessionStop();
        foreach (var controller in controllers)
        {
            // Each controller gets its own guarded call, so one failing controller does not stop
            // the rest from being reset.
            TrySessionCleanup(() =>
            {
                if (controller == null)
                    return;
                // A non-null handle means this controller had something whose despawn must still
                // be announced.
                var handle = controller.ResetForSessionStop(releaseAuthoritativeMotion);
                if (handle != null)
                    despawnNotifications.Add(handle);
            }, "encounter controller");
        }
        TrySessionCleanup(_ownership.ResetForSessionStop, "owned session resources");
        foreach (var runtime in runtimes)
            TrySessionCleanup(runtime.DisposeForSessionStop, "ability runtime");
        foreach (var modifier in modifiers)
            TrySessionCleanup(modifier.Dispose, "stat modifier runtime");
        TrySessionCleanup(_bossBar.ResetForSessionStop, "fallback boss UI");
        // Failure here does not throw; it is recorded in _initializationError by
        // RestoreLocalSessionSettingsAfterStop.
        RestoreLocalSessionSettingsAfterStop();
        foreach (var handle in despawnNotifications)
            BossEvents.RaiseDespawned(handle);
    }

    /// <summary>
    /// Runs one teardown step and logs any exception instead of propagating it, so
    /// ResetEncounterSession always continues to the next resource.
    /// </summary>
    private void TrySessionCleanup(Action cleanup, string resource)
    {
        try { cleanup(); }
        catch (Exception ex) { _log.Error(ex, $"Session teardown could not completely clear {resource}."); }
    }
    /// <summary>
    /// Tracks one in-flight spawn request under its key; position, rotation and grace are kept
    /// private and can only be compared through MatchesRequest, so a repeated request can be
    /// checked against the original inputs.
    /// </summary>
    private sealed class LiveEncounter
    {
        internal LiveEncounter(EncounterStateMachine state, string requestKey, Vector3 position, Quaternion rotation, float introductionGraceSeconds, object sessionToken)
        {
            State = state ?? throw new ArgumentNullException(nameof(state));
            RequestKey = requestKey ?? throw new ArgumentNullException(nameof(requestKey));
            Position = position;
            Rotation = rotation;
            IntroductionGraceSeconds = introductionGraceSeconds;
            SessionToken = sessionToken;
        }

        internal EncounterStateMachine State { get; }
        internal bool Aborting { get; set; }
        /// <summary>
        /// Each encounter gets its own gate instance.
        /// </summary>
        internal InitialSpawnCommitGate InitialPublication { get; } = new InitialSpawnCommitGate();
        internal object SessionToken { get; }
        internal string RequestKey { get; }
        private Vector3 Position { get; }
        private Quaternion Rotation { get; }
        private float IntroductionGraceSeconds { get; }
        /// <summary>
        /// Left settable because the controller is attached after the encounter record is created.
        /// </summary>
        internal BossRuntimeController Controller { get; set; }

        internal bool MatchesRequest(Vector3 position, Quaternion rotation, float introductionGraceSeconds)
            => BossSpawnRequestPolicy.MatchesImmutableInput(Position, Rotation, IntroductionGraceSeconds, position, rotation, introductionGraceSeconds);
    }

    /// <summary>
    /// Pairs a request key with the handle of a despawned instance; both are required, and all
    /// tombstones are discarded on session reset.
    /// </summary>
    private sealed class DespawnTombstone
    {
        internal DespawnTombstone(string requestKey, BossInstanceHandle handle)
        {
            RequestKey = requestKey ?? throw new ArgumentNullException(nameof(requestKey));
            Handle = handle ?? throw new ArgumentNullException(nameof(handle));
        }

        internal string RequestKey { get; }
        internal BossInstanceHandle Handle { get; }
    }

    /// <summary>
    /// Wraps one stagger state machine with the bookkeeping used to decide when its state is
    /// replicated.
    /// </summary>
    private sealed class HookRuntimeEntry
    {
        internal HookRuntimeEntry(BossHookStaggerRuntime machine)
        {
            Machine = machine ?? throw new ArgumentNullException(nameof(machine));
        }

        internal BossHookStaggerRuntime Machine { get; }
        internal BossHookStateSnapshot LastReplicated { get; set; }
        internal double NextScalarPublishServerTime { get; set; }
        internal bool ReplicationPending { get; set; }
        /// <summary>
        /// Starts at -1 rather than 0, so it never equals a stagger entry time of zero.
        /// </summary>
        internal double LastRaisedStaggerEntryServerTime { get; set; } = -1;
    }

    /// <summary>
    /// On the server the definition comes from the committed registry and the settings from the
    /// protocol. On a client both come from the protocol, keyed by this network object's id. If the
    /// instance stat patch fails, the protocol is told why, and the method returns false with a
    /// null definition.
    /// </summary>
    internal bool TryBindEncounterDefinition(BossRuntimeController controller, string bossId, out BossDefinition definition, out IReadOnlyList<BossSessionSettingValue> values)
    {
        values = Array.Empty<BossSessionSettingValue>();
        definition = null;
        if (InstanceFinder.IsServerStarted)
        {
            values = _networkProtocol?.EffectiveBossSettings(bossId) ?? Array.Empty<BossSessionSettingValue>();
            return BossRegistry.TryGetCommitted(bossId, out definition);
        }
        if (_networkProtocol == null || !_networkProtocol.TryGetEncounterDefinition(controller.NetworkObject.ObjectId, bossId, out var bound, out values))
            return false;
        try
        {
            // Stats are patched only when session values were sent; with none, the creature keeps
            // its native stats.
            if (values.Count > 0)
                ApplyInstanceSessionStats(controller.Creature, bound);
            definition = bound;
            return true;
        }
        catch (Exception ex)
        {
            _networkProtocol.RejectInvalidEncounterSettings(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Binds the prepared baseline to this creature and prepares a patch from the definition's
    /// stats. If Apply throws, Restore runs and the original exception is rethrown. If Restore also
    /// fails, both are wrapped in one exception.
    /// </summary>
    private void ApplyInstanceSessionStats(Creature creature, BossDefinition definition)
    {
        if (!_prepared.TryGetValue(definition.Id, out var prepared) || prepared.SessionStatBaseline == null)
            throw new InvalidOperationException("The immutable encounter has no verified native stat baseline.");
        var patch = prepared.SessionStatBaseline.BindInstance(creature).Prepare(definition.Stats);
        try { patch.Apply(); }
        catch (Exception ex)
        {
            try { patch.Restore(); }
            catch (Exception rollback) { throw new InvalidOperationException("Immutable instance stat rollback failed: " + rollback.Message, ex); }
            throw;
        }
    }

    /// <summary>
    /// Works in two phases: every key is validated and every patch prepared first, and only then
    /// are the registry and prefabs changed. On any exception, applied state is undone in reverse
    /// and the previous digests are reinstated.
    /// </summary>
    internal bool TryApplySessionDefinitions(IReadOnlyDictionary<string, BossDefinition> definitions, out string error)
    {
        error = string.Empty;
        if (definitions == null) { error = "Session definitions are required."; return false; }
        if (_initializationError.Length > 0) { error = _initializationError; return false; }
        // An empty set is accepted only when no local opt-in definitions are registered; in that
        // case nothing changes and the override flag is left alone.
        if (definitions.Count == 0)
        {
            if (BossSessionSettings.LocalDefinitions().Count != 0)
            {
                error = "Session definitions omitted registered opt-in content.";
                return false;
            }
            return true;
        }

        // Holds the committed definitions as they were before the swap, so the registry and
        // _prepared can be restored on failure.
        var previousEffective = new Dictionary<string, BossDefinition>(StringComparer.Ordinal);
        var previousDigests = new Dictionary<string, string>(_persistenceDigests, StringComparer.Ordinal);
        var statPatches = new List<BossSessionPrefabStatPatch>();
        var registryChanged = false;
        var stateSwapped = false;
        try
        {
            // Ordinal key order makes validation deterministic, so the same bad key is reported
            // first every time.
            foreach (var pair in definitions.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                if (!_prepared.TryGetValue(pair.Key, out var prepared) || !BossRegistry.TryGetCommitted(pair.Key, out var committed))
                    throw new InvalidOperationException($"Session boss '{pair.Key}' has no registered prefab.");
                if (pair.Value == null || !string.Equals(pair.Key, pair.Value.Id, StringComparison.Ordinal))
                    throw new InvalidOperationException("Session definition key and identity differ.");
                // Recorded before the baseline check, so a later failure in this loop still has a
                // full list of earlier definitions to roll back to.
                previousEffective.Add(pair.Key, committed);
                if (prepared.SessionStatBaseline == null)
                    throw new InvalidOperationException(prepared.SessionStatBaselineError.Length == 0 ? "Session prefab has no verified native stat baseline." : prepared.SessionStatBaselineError);
                statPatches.Add(prepared.SessionStatBaseline.Prepare(pair.Value.Stats));
            }

            BossRegistry.ReplaceEffectiveDefinitions(definitions);
            registryChanged = true;
            // The flag is set before Apply, so a patch that throws partway is restored too;
            // rollback restores every prepared patch, including ones never applied.
            foreach (var patch in statPatches)
            {
                stateSwapped = true;
                patch.Apply();
            }
            // _prepared and the persistence digest are taken from the registry's committed entry
            // rather than from the input objects.
            foreach (var pair in definitions)
            {
                if (!BossRegistry.TryGetCommitted(pair.Key, out var effective))
                    throw new InvalidOperationException("The effective session definition disappeared.");
                _prepared[pair.Key].Definition = effective;
                // The digest comes from building a manifest that holds just this one definition.
                _persistenceDigests[pair.Key] = BossManifestBuilder.Build(new[] { effective }).Definitions[0].DefinitionDigest;
            }
            // Tells TryRestoreLocalSessionDefinitions that local definitions must be reapplied
            // later.
            _hasSessionDefinitionOverride = true;
            return true;
        }
        catch (Exception ex)
        {
            var rollbackFailures = new List<string>();
            if (stateSwapped)
            {
                // Patches are restored in reverse order of application, and each failure is
                // collected rather than stopping the loop.
                for (var i = statPatches.Count - 1; i >= 0; i--)
                    try { statPatches[i].Restore(); }
                    catch (Exception rollback) { rollbackFailures.Add(rollback.Message); }
            }
            if (registryChanged)
            {
                try
                {
                    BossRegistry.ReplaceEffectiveDefinitions(previousEffective);
                    foreach (var pair in previousEffective)
                    {
                        if (!BossRegistry.TryGetCommitted(pair.Key, out var committed))
                            throw new InvalidOperationException("The previous session definition disappeared.");
                        _prepared[pair.Key].Definition = committed;
                    }
                }
                catch (Exception rollback) { rollbackFailures.Add(rollback.Message); }
            }
            // Digests are restored in every failure case, whether or not the registry was changed.
            _persistenceDigests.Clear();
            foreach (var digest in previousDigests)
                _persistenceDigests.Add(digest.Key, digest.Value);
            error = "Session settings could not be applied: " + ex.Message;
            if (rollbackFailures.Count > 0)
            {
                // Once set, this error makes every later TryApplySessionDefinitions call fail at
                // its early check.
                _initializationError = "Session settings rollback could not be verified; fully restart the game. " + string.Join(" | ", rollbackFailures);
                error += " " + _initializationError;
                _log.Error(_initializationError);
            }
            return false;
        }
    }

    /// <summary>
    /// Does nothing unless an override is active, and clears the flag only after the local
    /// definitions were applied successfully, so a failed restore can be retried.
    /// </summary>
    internal bool TryRestoreLocalSessionDefinitions(out string error)
    {
        error = string.Empty;
        if (!_hasSessionDefinitionOverride)
            return true;
        try
        {
            if (!TryApplySessionDefinitions(BossSessionSettings.LocalDefinitions(), out error))
                return false;
            _hasSessionDefinitionOverride = false;
            return true;
        }
        catch (Exception ex)
        {
            error = "Local session settings could not be restored: " + ex.Message;
            return false;
        }
    }

    private void RestoreLocalSessionSettingsAfterStop()
    {
        if (TryRestoreLocalSessionDefinitions(out var error))
            return;
        _initializationError = "Local session settings could not be restored; fully restart the game. " + error;
        _log.Error(_initializationError);
    }

    /// <summary>
    /// The error is preset so that every early false return carries it. Only the single supported
    /// setup passes the check: surface mode, skip-action failure, water-only catch replacement, a
    /// purely downward finite offset, a non-negative finite radius and no socket.
    /// </summary>
    internal bool TryVerifySurfaceCatchBody(string bossId, GameObject instance, BossCatchTriggerDefinition trigger, SpawnPlacementPose plannedPose, out string error)
    {
        error = "Prepared surface body verification is unavailable.";
        var placement = trigger.Placement;
        if (placement == null || !placement.UseBossBodyClearance || !trigger.ReplaceCatch || !trigger.RequireWater ||
            placement.Mode != BossPlacementMode.Surface || placement.FailurePolicy != BossPlacementFailurePolicy.SkipAction ||
            !SurfaceBodyPlacementMath.IsFinite(placement.LocalOffset) || placement.LocalOffset.x != 0 || placement.LocalOffset.z != 0 || placement.LocalOffset.y > 0 ||
            !SurfaceBodyPlacementMath.IsFinite(placement.ClearanceRadius) || placement.ClearanceRadius < 0 || !string.IsNullOrEmpty(placement.SocketPath) || !_prepared.TryGetValue(bossId, out var prepared) || prepared.BodyClearance == null)
            return false;
        // For example, ClearanceRadius 1 and LocalOffset.y -2 give a radius of 2, while 0 and 0
        // give the floor of 0.25.
        float radius = Math.Max(0.25f, Math.Max(placement.ClearanceRadius, -placement.LocalOffset.y));
        return prepared.BodyClearance.TryVerifyLiveSurfaceBody(instance, plannedPose, radius, out error);
    }

    /// <summary>
    /// Uses the same configuration check as TryVerifySurfaceCatchBody, plus an attempt budget
    /// within the validator maximum and a rod to aim from.
    /// </summary>
    internal bool TryResolveSurfaceCatchPlacement(string bossId, BossCatchTriggerDefinition trigger, GameCatchContext context, int seed, out SpawnPlacementPose pose, out string error)
    {
        pose = default;
        error = "Prepared surface body placement is unavailable.";
        var placement = trigger.Placement;
        if (placement == null || !placement.UseBossBodyClearance || !trigger.ReplaceCatch || !trigger.RequireWater ||
            placement.Mode != BossPlacementMode.Surface || placement.FailurePolicy != BossPlacementFailurePolicy.SkipAction ||
            placement.LocalOffset.x != 0 || placement.LocalOffset.z != 0 || placement.LocalOffset.y > 0 ||
            !SurfaceBodyPlacementMath.IsFinite(placement.LocalOffset) || !SurfaceBodyPlacementMath.IsFinite(placement.ClearanceRadius) || placement.ClearanceRadius < 0 || !string.IsNullOrEmpty(placement.SocketPath) ||
            placement.MaximumAttempts <= 0 || placement.MaximumAttempts > BossDefinitionValidator.MaximumPlacementAttempts || context.Rod == null || !_prepared.TryGetValue(bossId, out var prepared) || prepared.BodyClearance == null)
            return false;

        var reference = context.Rod.transform;
        float radius = Math.Max(0.25f, Math.Max(placement.ClearanceRadius, -placement.LocalOffset.y));
        // A planner failure ends the whole search, but a clearance failure moves on to the next
        // attempt; the final error carries the last attempt's reason.
        for (var attempt = 0; attempt < placement.MaximumAttempts; attempt++)
        {
            // The seed stays fixed across attempts, and only the attempt index changes the
            // candidate, so the same inputs replay the same sequence.
            if (!SurfaceCatchSpawnPlanner.TryCandidate(context.Position, reference.position, reference.forward, trigger.MinimumSpawnDistance, trigger.MaximumSpawnDistance, seed, attempt, out var position, out var rotation, out error))
                return false;
            if (prepared.BodyClearance.TryResolveSurfaceCandidate(position, rotation, radius, out pose, out error))
            {
                _log.Debug($"Surface catch '{context.CatchId}' verified full-body clearance for '{bossId}' at {pose.Position} " +
                    $"on attempt {attempt + 1}/{placement.MaximumAttempts}; original fish is still retained until replacement commit.");
                return true;
            }
        }
        error = $"No safe near-surface position for the complete boss body was found in {placement.MaximumAttempts} attempts. " + error;
        return false;
    }

    /// <summary>
    /// Collects restored minion links under the session token that was current when the transaction
    /// began.
    /// </summary>
    private sealed class RestoredMinionTransaction
    {
        internal List<RestoredMinionLink> Links { get; } = new();

        internal RestoredMinionTransaction(object sessionToken)
        {
            SessionToken = sessionToken;
        }

        internal object SessionToken { get; }
    }

    private sealed class RestoredMinionLink
    {
        internal RestoredMinionLink(OwnedMinionCheckpoint record, NetworkObject instance, bool spawnedNative)
        {
            Record = record;
            Instance = instance;
            SpawnedNative = spawnedNative;
        }

        internal OwnedMinionCheckpoint Record { get; }
        internal NetworkObject Instance { get; }
        internal bool SpawnedNative { get; }
    }

    /// <summary>
    /// Records an undo action for each mutation. Commit discards them; otherwise Dispose runs the
    /// remaining undos newest-first. Undo failures go to the optional callback, and exceptions
    /// thrown by the callback itself are swallowed.
    /// </summary>
    internal sealed class PersistentPresentationTransaction : IDisposable
    {
        private readonly Action<Exception> _onRollbackError;
        private readonly List<Action> _rollback = new();
        internal PersistentPresentationTransaction(Action<Exception> onRollbackError = null)
        {
            _onRollbackError = onRollbackError;
        }

        internal void Apply(Action mutation, Action rollback)
        {
            // The undo is registered before the mutation runs, so a mutation that throws partway
            // is still rolled back on Dispose.
            _rollback.Add(rollback);
            mutation();
        }

        internal void Commit() => _rollback.Clear();

        public void Dispose()
        {
            for (var i = _rollback.Count - 1; i >= 0; i--)
                try { _rollback[i](); }
                catch (Exception ex)
                {
                    try { _onRollbackError?.Invoke(ex); } catch { }
                }
            // Clearing makes a second Dispose, or a Dispose after Commit, do nothing.
            _rollback.Clear();
        }
    }

    private sealed class LivingRestoreGraph
    {
        internal readonly Dictionary<string, LiveEncounter> ByEncounter = new(StringComparer.Ordinal);
        internal readonly List<(BossLivingCheckpoint Checkpoint, LiveEncounter Encounter)> Staged = new();
        internal LivingRestoreGraph(object sessionToken)
        {
            SessionToken = sessionToken;
        }

        internal object SessionToken { get; }
        /// <summary>
        /// Reference equality, so a graph built before ResetEncounterSession replaced the token
        /// stops matching.
        /// </summary>
        internal bool MatchesSession(object sessionToken) => SessionToken == sessionToken;
    }
}
internal static class SurfaceCatchSpawnPlanner
{
    /// <summary>
    /// Deterministically derives a candidate around the rod from seed and attempt. It keeps no
    /// state, so repeated calls with the same inputs give the same pose.
    /// </summary>
    internal static bool TryCandidate(Vector3 hookPosition, Vector3 rodPosition, Vector3 rodForward, float minimumDistance,
        float maximumDistance, int seed, int attempt, out Vector3 position, out Quaternion rotation, out string error)
    {
        position = default;
        rotation = Quaternion.identity;
        error = string.Empty;
        if (!SurfaceBodyPlacementMath.IsSafePosition(hookPosition) || !SurfaceBodyPlacementMath.IsSafePosition(rodPosition) ||
            !SurfaceBodyPlacementMath.IsFinite(rodForward) || !SurfaceBodyPlacementMath.IsFinite(minimumDistance) ||
            !SurfaceBodyPlacementMath.IsFinite(maximumDistance) || minimumDistance < 0 || maximumDistance < minimumDistance ||
            attempt < 0 || attempt >= BossDefinitionValidator.MaximumPlacementAttempts)
        {
            error = "Surface catch planning received an invalid rod/catch pose or distance budget.";
            return false;
        }

        // The horizontal rod-to-hook direction is used first. If it is shorter than 0.01 units,
        // the rod's forward is used instead, and failing that +Z.
        double forwardX = hookPosition.x - rodPosition.x;
        double forwardZ = hookPosition.z - rodPosition.z;
        if (forwardX * forwardX + forwardZ * forwardZ < 0.0001)
        {
            forwardX = rodForward.x;
            forwardZ = rodForward.z;
        }
        if (forwardX * forwardX + forwardZ * forwardZ < 0.0001)
        {
            forwardX = 0;
            forwardZ = 1;
        }
        // Atan2(x, z) measures yaw from +Z toward +X, which matches the Sin/Cos use when building
        // the position.
        double forwardAngle = Math.Atan2(forwardX, forwardZ);
        // Gives an offset in [0, 0.5) radians; a seed of 1536 gives 512/1024 × 0.5 = 0.25, and
        // negative seeds wrap through the uint cast.
        double seedPhase = ((uint)seed % 1024U) / 1024.0 * 0.5;
        // Attempt 0 points straight along the forward direction. Later attempts rotate by a fixed
        // step times the attempt, plus the seed phase.
        double yaw = forwardAngle + (attempt == 0 ? 0 : attempt * 2.39996322972865332 + seedPhase);
        // Attempt 0 and attempts 1, 4… use the midpoint, attempts 2, 5… use the maximum and 3, 6…
        // use the minimum. For example, min 4 and max 10 give 7, 10 and 4.
        double distanceFraction = attempt == 0 ? 0.5 : (attempt % 3) * 0.5;
        double distance = minimumDistance + ((double)maximumDistance - minimumDistance) * distanceFraction;
        // The candidate's height is 0; only the horizontal spot is chosen here.
        position = new Vector3(rodPosition.x + (float)(Math.Sin(yaw) * distance), 0f, rodPosition.z + (float)(Math.Cos(yaw) * distance));

        // Builds a half-angle rotation about Y by yaw + π, so the candidate faces back toward the
        // rod.
        double facing = (yaw + Math.PI) * 0.5;
        rotation = new Quaternion(0f, (float)Math.Sin(facing), 0f, (float)Math.Cos(facing));
        if (!SurfaceBodyPlacementMath.IsSafePosition(position))
        {
            error = "Surface catch candidate left finite world bounds.";
            return false;
        }
        return true;
    }
}

/// <summary>Pure immutable invitation policy. This deliberately contains no Unity/runtime lifetime.</summary>
internal static class BossSpawnRequestPolicy
{
    /// <summary>
    /// Accepts 0 through 30 inclusive; 30 passes and 30.01, NaN and infinities fail.
    /// </summary>
    internal static bool IsValidIntroductionGrace(float seconds)
        => !float.IsNaN(seconds) && !float.IsInfinity(seconds) && seconds >= 0f && seconds <= 30f;

    /// <summary>
    /// Compares components with float.Equals instead of Unity's approximate operators, so any tiny
    /// difference fails to match. A quaternion and its negation, which are the same rotation, also
    /// fail to match.
    /// </summary>
    internal static bool MatchesImmutableInput(Vector3 originalPosition, Quaternion originalRotation, float originalIntroductionGraceSeconds,
        Vector3 candidatePosition, Quaternion candidateRotation, float candidateIntroductionGraceSeconds)
        => originalPosition.x.Equals(candidatePosition.x) && originalPosition.y.Equals(candidatePosition.y) && originalPosition.z.Equals(candidatePosition.z) &&
           originalRotation.x.Equals(candidateRotation.x) && originalRotation.y.Equals(candidateRotation.y) && originalRotation.z.Equals(candidateRotation.z) && originalRotation.w.Equals(candidateRotation.w) &&
           originalIntroductionGraceSeconds.Equals(candidateIntroductionGraceSeconds);
}
