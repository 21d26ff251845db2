/*
 * Dispatches each server-confirmed catch to the catch triggers of all registered boss definitions.
 * A trigger activates only if it passes template, rod and bait matching, its activation limit, its
 * cooldown and a deterministic probability roll. Activation spawns the boss and, when asked,
 * replaces the caught item. HandleCatch snapshots the definitions, rejects repeated catch IDs
 * through a bounded replay window, then calls Evaluate for each trigger. Evaluate builds a spawn
 * request, follows CatchReplacementTransactionPolicy to decide whether to spawn, commit or
 * compensate, and calls RollbackSpawn when proof or replacement fails. Session state is shared
 * under one lock and cleared on session start, end and disposal, and most outcomes are reported as
 * catch-trigger events through Raise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Central, definition-agnostic catch dispatcher and activation transaction gate.
    /// Replacement is serialized, atomic and compensating.
    /// </summary>
    internal sealed class BossCatchTriggerRuntime : IDisposable
    {
        /// <summary>
        /// Replay window capacity: once 4096 newer distinct catch IDs have been remembered, the
        /// oldest is forgotten, and a replay of it would be evaluated again.
        /// </summary>
        internal const int MaximumProcessedCatchRecords = 4096;

        /// <summary>
        /// Guards every session collection plus _serverSessionActive and _disposed. It is held only
        /// for short bookkeeping, never while spawning, replacing or raising events.
        /// </summary>
        readonly object _gate = new object();
        readonly IBossLogger _log;
        /// <summary>
        /// Catch IDs already evaluated in the current session; a repeat yields DuplicateCatch.
        /// </summary>
        readonly BoundedReplayWindow _processedCatches = new BoundedReplayWindow(MaximumProcessedCatchRecords);
        /// <summary>
        /// Keyed by triggerKey (definition ID, newline, trigger ID); holds the server time of the
        /// last consumed activation, used for the cooldown check.
        /// </summary>
        readonly Dictionary<string, double> _lastActivation = new Dictionary<string, double>(StringComparer.Ordinal);
        /// <summary>
        /// Consumed activations per triggerKey, compared against the trigger's MaxActivations.
        /// </summary>
        readonly Dictionary<string, int> _activationCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Trigger keys reserved between the reservation step in Evaluate and its finally block,
        /// which blocks a second concurrent activation of the same trigger.
        /// </summary>
        readonly HashSet<string> _inFlight = new HashSet<string>(StringComparer.Ordinal);
        readonly SpawnPlacementResolver _placement;
        readonly ICatchReplacementAdapter _replacement;
        /// <summary>
        /// Set by BeginServerSession or lazily by the first catch HandleCatch sees; while false,
        /// that first catch resets all state before use.
        /// </summary>
        bool _serverSessionActive;
        bool _disposed;

        internal BossCatchTriggerRuntime(
            IBossLogger log,
            SpawnPlacementResolver placement = null,
            ICatchReplacementAdapter replacement = null)
        {
            // Only the logger is required; callers can inject a placement resolver and replacement
            // adapter, otherwise the Unity-world and game-backed defaults are used.
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _placement = placement ?? new SpawnPlacementResolver(new UnitySpawnPlacementWorld());
            _replacement = replacement ?? new GameCatchReplacementAdapter();
        }

        /// <summary>
        /// Definitions with no catch triggers always pass. Others fail closed unless the catch
        /// adapter is enabled and every trigger's template is known, with rod reset allowed only
        /// when rod return is verified. The error is empty on success.
        /// </summary>
        internal static bool CanRegister(BossDefinition definition, out string error)
        {
            if (definition == null) throw new ArgumentNullException(nameof(definition));
            if (definition.Encounter.CatchTriggers.Count == 0)
            {
                error = string.Empty;
                return true;
            }

            // With the adapter off, the hook diagnostic becomes the error when it has text;
            // otherwise a generic message is used.
            if (!GameCatchSourceAdapter.IsEnabled)
            {
                string hookDiagnostic;
                GameCatchSourceAdapter.TryGetVerifiedHook(out _, out hookDiagnostic);
                error = string.IsNullOrWhiteSpace(hookDiagnostic)
                    ? "The verified server catch adapter is not installed; catch-trigger definitions fail closed."
                    : hookDiagnostic;
                return false;
            }
            foreach (BossCatchTriggerDefinition trigger in definition.Encounter.CatchTriggers)
            {
                // Checked per trigger, so the first offending trigger's ID is named in the error.
                if (trigger.ResetRodAfterReplacement && !BossRodReturnNativeAdapter.IsVerified)
                {
                    error = "Catch trigger '" + trigger.Id + "' requires owner rod return, " +
                        "which is verified only on exact supported 1.0.11/1.0.12/1.1.2/1.1.3 builds.";
                    return false;
                }
                if (!GameCatchTemplateCatalog.ContainsTemplate(trigger.CaughtTemplate))
                {
                    error = "Catch trigger '" + trigger.Id + "' references undiscovered caught template '" +
                        trigger.CaughtTemplate + "'.";
                    return false;
                }
            }

            error = string.Empty;
            return true;
        }

        internal void BeginServerSession()
        {
            lock (_gate)
            {
                // A second call while a session is active does nothing, so replay and cooldown
                // state survive.
                if (_disposed || _serverSessionActive) return;
                ResetSessionState();
                _serverSessionActive = true;
            }
        }

        internal void EndServerSession()
        {
            lock (_gate)
            {
                // Resets even if no session was active, so stale state cannot carry into the next
                // session.
                if (_disposed) return;
                ResetSessionState();
                _serverSessionActive = false;
            }
        }

        /// <summary>
        /// Entry point for each catch. Any exception is logged and swallowed so the game's own
        /// catch handling is never interrupted.
        /// </summary>
        internal void HandleCatch(GameCatchContext context)
        {
            if (context == null)
            {
                _log.Warning("Boss catch trigger received no catch context and failed closed.");
                return;
            }

            try
            {
                // Only registered definitions with at least one catch trigger are kept, sorted
                // ordinally by ID so triggers are evaluated in a stable order.
                BossDefinition[] definitions = BossRegistry.RegistrationSnapshot
                    .Where(handle => handle.State == BossRegistrationState.Registered)
                    .Select(handle => handle.RuntimeDefinition)
                    .Where(definition => definition.Encounter.CatchTriggers.Count > 0)
                    .OrderBy(definition => definition.Id, StringComparer.Ordinal)
                    .ToArray();
                if (definitions.Length == 0) return;

                // Off the server, every trigger gets a NotServer event marked non-authoritative,
                // and nothing else is evaluated.
                if (!FishNet.InstanceFinder.IsServerStarted)
                {
                    RaiseForEveryTrigger(definitions, context,
                        BossCatchTriggerResultCode.NotServer,
                        "Catch triggers are server-authoritative.", isAuthoritative: false);
                    return;
                }

                bool duplicate;
                lock (_gate)
                {
                    if (_disposed) return;
                    // A catch arriving before BeginServerSession starts a session implicitly, with
                    // fresh state.
                    if (!_serverSessionActive)
                    {
                        ResetSessionState();
                        _serverSessionActive = true;
                    }
                    // Checked once per catch, not per trigger: if the ID is already in the window,
                    // every trigger gets DuplicateCatch and nothing is evaluated.
                    duplicate = !_processedCatches.TryRemember(context.CatchId);
                }
                if (duplicate)
                {
                    RaiseForEveryTrigger(definitions, context,
                        BossCatchTriggerResultCode.DuplicateCatch,
                        "This server-confirmed catch was already evaluated.");
                    return;
                }

                foreach (BossDefinition definition in definitions)
                foreach (BossCatchTriggerDefinition trigger in definition.Encounter.CatchTriggers)
                    Evaluate(definition, trigger, context);
            }
            catch (Exception exception)
            {
                _log.Error(exception, "Boss catch trigger evaluation failed safely after the vanilla catch completed.");
            }
        }

        /// <summary>
        /// Steps run in a fixed order: template, rod and bait matching; limit, in-flight and
        /// cooldown checks under the lock; probability roll; spawn request; replacement preflight;
        /// reservation; spawn and proof; commit. Each failing step raises one result code and
        /// returns.
        /// </summary>
        void Evaluate(BossDefinition definition, BossCatchTriggerDefinition trigger, GameCatchContext context)
        {
            if (!string.Equals(trigger.CaughtTemplate, context.CaughtTemplate, StringComparison.Ordinal))
            {
                Raise(definition, trigger, context, BossCatchTriggerResultCode.TemplateMismatch,
                    "Caught template '" + context.CaughtTemplate + "' does not match required template '" +
                    trigger.CaughtTemplate + "'.");
                return;
            }
            if (!context.MatchesRod(trigger.RequiredRod))
            {
                Raise(definition, trigger, context, BossCatchTriggerResultCode.RodMismatch,
                    "The catching rod does not match '" + trigger.RequiredRod + "'.");
                return;
            }
            if (!context.MatchesBait(trigger.RequiredBait))
            {
                Raise(definition, trigger, context, BossCatchTriggerResultCode.BaitMismatch,
                    "The active bait does not match '" + trigger.RequiredBait + "'.");
                return;
            }

            // One key shared by the cooldown, count and in-flight collections.
            string triggerKey = definition.Id + "\n" + trigger.Id;
            // Read once, before the lock; this same timestamp is stored as the last activation on
            // success.
            double now = ReadServerTime();
            BossCatchTriggerResultCode? rejection = null;
            string rejectionMessage = string.Empty;
            lock (_gate)
            {
                if (_disposed) return;
                // A MaxActivations of zero or less means unlimited. For example, with
                // MaxActivations 2 and 2 already consumed, the third qualifying catch is rejected.
                if (trigger.MaxActivations > 0 &&
                    _activationCounts.TryGetValue(triggerKey, out int usedActivations) &&
                    usedActivations >= trigger.MaxActivations)
                {
                    rejection = BossCatchTriggerResultCode.ActivationLimitReached;
                    rejectionMessage = string.Format(
                        CultureInfo.InvariantCulture,
                        "Catch trigger reached its activation limit ({0}).",
                        trigger.MaxActivations);
                }
                else if (_inFlight.Contains(triggerKey))
                {
                    // An activation already in progress is reported with the same CooldownActive
                    // code as a running cooldown.
                    rejection = BossCatchTriggerResultCode.CooldownActive;
                    rejectionMessage = "Another activation of this catch trigger is already in progress.";
                }
                else if (trigger.CooldownSeconds > 0f && _lastActivation.TryGetValue(triggerKey, out double then) &&
                    now - then < trigger.CooldownSeconds)
                {
                    // Example: cooldown 30, last activation at 100 and now 112 give remaining 30 -
                    // 12 = 18, reported as "18 more seconds".
                    double remaining = Math.Max(0d, trigger.CooldownSeconds - (now - then));
                    rejection = BossCatchTriggerResultCode.CooldownActive;
                    rejectionMessage = "Catch trigger cooldown is active for " +
                        remaining.ToString("0.###", CultureInfo.InvariantCulture) + " more seconds.";
                }
            }
            // The rejection is raised after the lock is released, so event handlers never run
            // while _gate is held.
            if (rejection.HasValue)
            {
                Raise(definition, trigger, context, rejection.Value, rejectionMessage);
                return;
            }

            // The roll depends only on the definition, trigger and catch IDs, so the same catch
            // always rolls the same value in [0,1). It activates only when that value is below
            // Probability: 0 never passes, 1 or more always passes.
            ulong rollHash = StableHash64(
                definition.Id + "\n" + trigger.Id + "\n" + context.CatchId + "\nprobability");
            if (StableUnit(rollHash) >= trigger.Probability)
            {
                Raise(definition, trigger, context, BossCatchTriggerResultCode.ProbabilityMiss,
                    "Deterministic probability roll did not activate the catch trigger.");
                return;
            }

            // Non-finite positions, water checks and placement failures all map to
            // SpawnLocationUnavailable.
            if (!TryBuildSpawnRequest(definition, trigger, context, out BossSpawnRequest request, out string requestError))
            {
                Raise(definition, trigger, context, BossCatchTriggerResultCode.SpawnLocationUnavailable, requestError);
                return;
            }

            bool replacementPreflightReady = true;
            string replacementPreflightMessage = string.Empty;
            if (trigger.ReplaceCatch)
            {
                CatchReplacementPreflightCode preflight;
                // A throwing preflight is treated as InvalidObjects, so the exception cannot
                // escape and the catch is kept.
                try { preflight = _replacement.Preflight(context, out replacementPreflightMessage); }
                catch (Exception exception)
                {
                    preflight = CatchReplacementPreflightCode.InvalidObjects;
                    replacementPreflightMessage = "Catch replacement preflight threw " +
                        exception.GetType().Name + ": " + exception.Message +
                        ". The vanilla catch was preserved.";
                }
                replacementPreflightReady = preflight == CatchReplacementPreflightCode.Ready;
            }
            // For triggers that do not replace the catch, readiness stays true and the policy
            // decides on that basis.
            CatchReplacementTransactionDecision preflightDecision =
                CatchReplacementTransactionPolicy.BeforeSpawn(trigger.ReplaceCatch, replacementPreflightReady);
            if (!preflightDecision.ShouldAttemptSpawn)
            {
                // Only replacing triggers are logged and reported here; any other refusal returns
                // without an event.
                if (trigger.ReplaceCatch)
                {
                    _log.Warning("Catch '" + context.CatchId + "' for boss '" + definition.Id +
                        "' was not replaced: " + replacementPreflightMessage);
                    Raise(definition, trigger, context, preflightDecision.ResultCode.Value,
                        replacementPreflightMessage);
                }
                return;
            }

            bool reserved;
            // The in-flight state is rechecked under the lock because another thread may have
            // reserved this key since the earlier check. A disposed runtime also refuses the
            // reservation.
            lock (_gate)
            {
                reserved = !_disposed && _inFlight.Add(triggerKey);
            }
            if (!reserved)
            {
                Raise(definition, trigger, context, BossCatchTriggerResultCode.CooldownActive,
                    "Another activation of this catch trigger won the concurrent reservation.");
                return;
            }

            // The rod-return ticket is disposed in the finally block whether or not it was
            // committed.
            BossRodReturnTicket rodReturn = null;
            // Captured once, so the same services instance prepares the rod return, verifies the
            // body and commits the return.
            BossRuntimeServices runtimeServices = BossRuntimeContext.Current;
            try
            {
                // Rod return is prepared before spawning, so a failure here leaves no boss to roll
                // back.
                if (trigger.ResetRodAfterReplacement)
                {
                    // This default error is what gets reported when runtimeServices is null.
                    string prepareError = "The authenticated rod-return service is unavailable.";
                    if (runtimeServices == null ||
                        !runtimeServices.TryPrepareRodReturn(context, out rodReturn, out prepareError))
                    {
                        _log.Warning("Catch '" + context.CatchId + "' preserved: " + prepareError);
                        Raise(definition, trigger, context, BossCatchTriggerResultCode.CatchReplacementFailed,
                            prepareError);
                        return;
                    }
                }

                BossSpawnResult result;
                // A spawner exception becomes SpawnFailed with no rollback, because no handle was
                // obtained.
                try { result = BossSpawner.TrySpawn(request); }
                catch (Exception exception)
                {
                    Raise(definition, trigger, context, BossCatchTriggerResultCode.SpawnFailed,
                        "BossSpawner threw and was isolated from the vanilla catch: " +
                        exception.GetType().Name + ": " + exception.Message);
                    return;
                }

                // Separates "no boss exists" (nothing to undo) from "a boss exists but is
                // unproven" (which may need a compensating despawn).
                bool handleExistsAndSucceeded = result.Success && result.Handle != null;
                bool proven = handleExistsAndSucceeded &&
                    result.Handle.IsAlive && result.Handle.IsSpawned &&
                    result.Handle.GameObject != null && result.Handle.GameObject.activeInHierarchy;
                string bodyProofError = string.Empty;
                // Body verification runs only for triggers that opt into boss body clearance. The
                // preset error stays in place if runtimeServices is null.
                if (proven && trigger.Placement?.UseBossBodyClearance == true)
                {
                    try
                    {
                        bodyProofError = "The prepared body verification service became unavailable.";
                        proven = runtimeServices != null && runtimeServices.TryVerifySurfaceCatchBody(
                            definition.Id, result.Handle.GameObject, trigger,
                            new SpawnPlacementPose(request.Position, request.Rotation), out bodyProofError);
                    }
                    catch (Exception exception)
                    {
                        proven = false;
                        bodyProofError = "Live body verification failed safely: " +
                            exception.GetType().Name + ": " + exception.Message;
                    }
                }

                // The policy picks the result code and whether to compensate the boss or try the
                // commit.
                CatchReplacementTransactionDecision postSpawnDecision =
                    CatchReplacementTransactionPolicy.AfterSpawn(trigger.ReplaceCatch,
                        handleExistsAndSucceeded, proven);
                if (!handleExistsAndSucceeded)
                {
                    Raise(definition, trigger, context, postSpawnDecision.ResultCode.Value,
                        "Boss spawn was rejected safely: " + result.FailureReason + ": " + result.Message);
                    return;
                }
                if (!proven)
                {
                    // The boss is despawned only when the policy asks, and the rollback outcome is
                    // appended to the event message.
                    string rollback = postSpawnDecision.ShouldCompensateBoss
                        ? RollbackSpawn(result.Handle, context.CatchId)
                        : string.Empty;
                    Raise(definition, trigger, context, postSpawnDecision.ResultCode.Value,
                        "BossSpawner returned a handle that was not alive, spawned, active or " +
                        "safely placed after initialization; the vanilla catch was preserved. " +
                        bodyProofError + " " + rollback);
                    return;
                }

                string successMessage = "Server-confirmed catch activated the boss encounter.";
                CatchReplacementTransactionDecision activationDecision = postSpawnDecision;
                // The caught item is replaced only after the boss is proven, so a failed
                // replacement can still be undone by despawning.
                if (postSpawnDecision.ShouldAttemptCommit)
                {
                    CatchReplacementResult replacement;
                    try { replacement = _replacement.TryReplace(context); }
                    catch (Exception exception)
                    {
                        // An adapter exception becomes a preserved result and goes through
                        // AfterCommit like any replacement that did not happen.
                        replacement = CatchReplacementResult.Preserved(
                            "Catch replacement was isolated after " + exception.GetType().Name +
                            ": " + exception.Message + ". The vanilla catch was preserved.", false);
                    }

                    string replacementMessage = "Catch '" + context.CatchId + "' for boss '" + definition.Id +
                        "' replacement: " + replacement.Message;
                    CatchReplacementTransactionDecision commitDecision =
                        CatchReplacementTransactionPolicy.AfterCommit(replacement.Replaced);
                    activationDecision = commitDecision;
                    // On a failed commit, the boss is compensated as the policy directs, and the
                    // handle is attached to the event.
                    if (!commitDecision.ConsumeActivation)
                    {
                        string rollback = commitDecision.ShouldCompensateBoss
                            ? RollbackSpawn(result.Handle, context.CatchId)
                            : string.Empty;
                        _log.Warning(replacementMessage + " " + rollback);
                        Raise(definition, trigger, context,
                            commitDecision.ResultCode.Value, replacement.Message + " " + rollback,
                            result.Handle);
                        return;
                    }

                    _log.Info(replacementMessage);
                    successMessage += " " + replacement.Message;
                    // Rod return runs only after a committed replacement. Its failure is only
                    // logged and does not undo the activation.
                    if (rodReturn != null)
                    {
                        try
                        {
                            bool returned = runtimeServices.CommitRodReturn(rodReturn, out string returnMessage);
                            if (returned) _log.Info(returnMessage);
                            else _log.Warning(returnMessage);
                        }
                        catch (Exception exception)
                        {
                            _log.Warning("Boss replacement committed, but rod return failed safely: " +
                                exception.GetType().Name + ": " + exception.Message);
                        }
                    }
                }
                // If the final decision does not consume the activation, nothing is recorded and
                // no event is raised.
                if (!activationDecision.ConsumeActivation)
                {
                    _log.Error("Catch transaction policy reached a non-terminal activation state for '" +
                        context.CatchId + "'.");
                    return;
                }
                // Cooldown and count change only here, after a proven spawn and, when requested, a
                // committed replacement. Rejected attempts never consume an activation.
                lock (_gate)
                {
                    _lastActivation[triggerKey] = now;
                    _activationCounts.TryGetValue(triggerKey, out int consumed);
                    _activationCounts[triggerKey] = consumed + 1;
                }

                Raise(definition, trigger, context, BossCatchTriggerResultCode.Activated,
                    successMessage, result.Handle);
            }
            finally
            {
                // Releases the reservation on every exit after it was taken, including early
                // returns and exceptions.
                rodReturn?.Dispose();
                lock (_gate)
                {
                    _inFlight.Remove(triggerKey);
                }
            }
        }

        /// <summary>
        /// Despawns by encounter ID and returns text for the event message. A boss that is already
        /// gone counts as success; a failed despawn is also logged as an error.
        /// </summary>
        string RollbackSpawn(BossInstanceHandle handle, string catchId)
        {
            BossDespawnResult cleanup = BossInstances.TryDespawn(new BossDespawnRequest
            {
                EncounterId = handle.EncounterId,
                IdempotencyKey = "catch-replacement-rollback"
            });
            if (cleanup.Success)
                return cleanup.Changed
                    ? "Compensating despawn removed the boss for catch '" + catchId + "'."
                    : "Compensating despawn confirmed the boss for catch '" + catchId + "' was already gone.";
            string critical = "CRITICAL: compensating despawn for catch '" + catchId + "' failed " +
                "(" + cleanup.FailureReason + "): " + cleanup.Message;
            _log.Error(critical);
            return critical;
        }

        /// <summary>
        /// Returns false with an error whenever the catch position, water check, surface placement,
        /// spawn planning or placement resolution fails. Every derived value is hashed from the
        /// same definition, trigger and catch ID material.
        /// </summary>
        bool TryBuildSpawnRequest(
            BossDefinition definition,
            BossCatchTriggerDefinition trigger,
            GameCatchContext context,
            out BossSpawnRequest request,
            out string error)
        {
            request = null;
            Vector3 waterPoint = context.Position;
            if (!IsFinite(waterPoint))
            {
                error = "The caught item has a non-finite world position.";
                return false;
            }
            // The catch must lie strictly below the water height, and is then moved at least 0.25
            // below it. Example: water at 10 and y 9.9 give 9.75; y 8 stays 8.
            if (trigger.RequireWater)
            {
                float waterHeight = WaterManager.WaterHeight;
                if (!IsFinite(waterHeight) || waterPoint.y >= waterHeight)
                {
                    error = "The verified catch position is not below a finite water surface.";
                    return false;
                }
                waterPoint.y = Mathf.Min(waterPoint.y, waterHeight - 0.25f);
            }

            string material = definition.Id + "\n" + trigger.Id + "\n" + context.CatchId;
            // Distinct suffixes give the placement seed, angle, radius, encounter, idempotency and
            // spawn seed independent hashes from one material string.
            int placementSeed = (int)StableHash64(material + "\nplacement");
            SpawnPlacementPose? resolvedSurfacePose = null;
            // When body clearance applies, the services supply both position and rotation, and the
            // planning branches below are skipped.
            if (trigger.Placement?.UseBossBodyClearance == true)
            {
                BossRuntimeServices runtimeServices = BossRuntimeContext.Current;
                if (runtimeServices == null)
                {
                    error = "Prepared boss body placement is unavailable; the original catch is preserved.";
                    return false;
                }
                if (!runtimeServices.TryResolveSurfaceCatchPlacement(
                        definition.Id, trigger, context, placementSeed,
                        out SpawnPlacementPose surfacePose, out error))
                    return false;
                resolvedSurfacePose = surfacePose;
            }

            Vector3 position;
            if (resolvedSurfacePose.HasValue) position = resolvedSurfacePose.Value.Position;
            else if (trigger.ReplaceCatch)
            {
                // Replacing triggers plan the spawn from the water point and the rod's position
                // and forward direction, within the minimum and maximum distances.
                if (!CatchReplacementSpawnPlanner.TryPlan(
                        waterPoint,
                        context.Rod.transform.position,
                        context.Rod.transform.forward,
                        trigger.MinimumSpawnDistance,
                        trigger.MaximumSpawnDistance,
                        out position,
                        out error))
                {
                    return false;
                }
            }
            else
            {
                // Otherwise a horizontal polar offset is used: an angle in [0, 2π) and a radius
                // interpolated between the distances. For example, min 10, max 20 and a unit value
                // of 0.5 give radius 15, keeping waterPoint.y.
                ulong angleHash = StableHash64(material + "\nangle");
                ulong radiusHash = StableHash64(material + "\nradius");
                double angle = StableUnit(angleHash) * Math.PI * 2d;
                float radius = trigger.MinimumSpawnDistance +
                    (trigger.MaximumSpawnDistance - trigger.MinimumSpawnDistance) * (float)StableUnit(radiusHash);
                position = waterPoint + new Vector3((float)Math.Cos(angle) * radius, 0f,
                    (float)Math.Sin(angle) * radius);
            }
            if (!IsFinite(position))
            {
                error = "The deterministic catch-trigger spawn position left finite world space.";
                return false;
            }

            // The boss faces the catch point horizontally. Below 0.01 units of separation (squared
            // 0.0001), identity is used instead of looking along a near-zero vector.
            Vector3 lookDirection = waterPoint - position;
            lookDirection.y = 0f;
            Quaternion rotation = lookDirection.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(lookDirection.normalized, Vector3.up)
                : Quaternion.identity;
            // Non-legacy placement modes refine the planned pose through the resolver, passing the
            // caught item's transform, or null, for both anchors.
            if (resolvedSurfacePose.HasValue) rotation = resolvedSurfacePose.Value.Rotation;
            else if (trigger.Placement != null && trigger.Placement.Mode != BossPlacementMode.LegacySurface)
            {
                if (!_placement.TryResolve(
                        trigger.Placement,
                        new SpawnFormationPoint(position, rotation, null),
                        waterPoint,
                        context.CaughtItem == null ? null : context.CaughtItem.transform,
                        context.CaughtItem == null ? null : context.CaughtItem.transform,
                        placementSeed,
                        out SpawnPlacementPose resolved,
                        out error))
                {
                    return false;
                }
                position = resolved.Position;
                rotation = resolved.Rotation;
            }

            // The ID is "catch:" plus two 16-digit hex hashes and also serves as the idempotency
            // key, so repeated requests for one catch and trigger resolve to one encounter.
            ulong encounterHash = StableHash64(material + "\nencounter");
            ulong requestHash = StableHash64(material + "\nidempotency");
            string encounterId = "catch:" + encounterHash.ToString("x16", CultureInfo.InvariantCulture) +
                ":" + requestHash.ToString("x16", CultureInfo.InvariantCulture);
            request = new BossSpawnRequest
            {
                BossId = definition.Id,
                Position = position,
                Rotation = rotation,
                // The server-confirmed catch and trigger are the material. Equal records resolve
                // to one encounter on this server process.
                EncounterId = encounterId,
                IdempotencyKey = encounterId,
                DeterministicSeed = (int)StableHash64(material + "\nseed"),
                IntroductionGraceSeconds = trigger.IntroductionGraceSeconds
            };
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Sends the same result code and message to every trigger of every definition; used for
        /// NotServer and DuplicateCatch outcomes.
        /// </summary>
        static void RaiseForEveryTrigger(
            IEnumerable<BossDefinition> definitions,
            GameCatchContext context,
            BossCatchTriggerResultCode resultCode,
            string message,
            bool isAuthoritative = true)
        {
            foreach (BossDefinition definition in definitions)
            foreach (BossCatchTriggerDefinition trigger in definition.Encounter.CatchTriggers)
                Raise(definition, trigger, context, resultCode, message, isAuthoritative: isAuthoritative);
        }

        static void Raise(
            BossDefinition definition,
            BossCatchTriggerDefinition trigger,
            GameCatchContext context,
            BossCatchTriggerResultCode resultCode,
            string message,
            BossInstanceHandle instance = null,
            bool isAuthoritative = true)
        {
            // Every event carries definition, trigger and catch IDs, the caught template, the
            // authority flag, the code and message, and the boss handle when one is involved.
            BossEvents.RaiseCatchTrigger(new BossCatchTriggerEventArgs(
                definition.Id, trigger.Id, context.CatchId, context.CaughtTemplate, isAuthoritative,
                resultCode, message, instance));
        }

        static double ReadServerTime()
        {
            return BossRuntimeServices.CurrentServerTime;
        }

        /// <summary>
        /// Deterministic across runs, since it depends only on the characters. Each UTF-16 char
        /// contributes its low byte and then its high byte, each folded in by XOR and a multiply
        /// that wraps on overflow.
        /// </summary>
        static ulong StableHash64(string value)
        {
            ulong hash = 14695981039346656037UL;
            for (int i = 0; i < value.Length; i++)
            {
                char chunk = value[i];
                hash = unchecked((hash ^ (byte)chunk) * 1099511628211UL);
                hash = unchecked((hash ^ (byte)(chunk >> 8)) * 1099511628211UL);
            }
            return hash;
        }

        static double StableUnit(ulong hash)
        {
            // Keeps the top 53 bits and scales them by 2^-53, giving an exactly representable
            // double in [0,1).
            return (hash >> 11) * (1d / 9007199254740992d);
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        static bool IsFinite(Vector3 value)
        {
            return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        }

        /// <summary>
        /// Callers hold _gate.
        /// </summary>
        void ResetSessionState()
        {
            _processedCatches.Clear();
            _lastActivation.Clear();
            _activationCounts.Clear();
            _inFlight.Clear();
        }

        /// <summary>
        /// After disposal, catch handling and evaluation return early and sessions cannot restart,
        /// because Begin and End return once _disposed is set.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                ResetSessionState();
                _serverSessionActive = false;
            }
        }
    }

    /// <summary>
    /// Bounded replay memory with a strictly canonical case-sensitive catch ID contract.
    /// </summary>
    internal sealed class BoundedReplayWindow
    {
        readonly int _capacity;
        readonly HashSet<string> _values = new HashSet<string>(StringComparer.Ordinal);
        readonly Queue<string> _order = new Queue<string>();

        internal BoundedReplayWindow(int capacity)
        {
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            _capacity = capacity;
        }

        internal int Count { get { return _values.Count; } }

        /// <summary>
        /// Returns false for an ID already held; a null ID throws. When full, the oldest insertion
        /// is evicted first. With capacity 2, adding A, B, C evicts A, so A is accepted again
        /// later.
        /// </summary>
        internal bool TryRemember(string value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (_values.Contains(value)) return false;
            if (_values.Count >= _capacity && _order.Count > 0)
                _values.Remove(_order.Dequeue());
            _values.Add(value);
            _order.Enqueue(value);
            return true;
        }

        internal void Clear()
        {
            _values.Clear();
            _order.Clear();
        }
    }
}
