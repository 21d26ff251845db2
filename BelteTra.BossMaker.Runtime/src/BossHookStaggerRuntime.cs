/*
 * Runs a server-side hook and stagger state machine for one boss. The states are Unhooked, Hooked,
 * Staggered and Recovering. Apply first advances time to the given server time, then screens a
 * report by idempotency key and per-owner sequence before it changes the owner table and state.
 * Tick moves a cursor forward from the last integrated time in segments bounded by epoch ends,
 * sample expiries and the time the threshold is reached; a 16-step guard can leave work for later,
 * flagged by CatchUpPending. Reconcile drops owners a callback rejects, and checkpoints pass
 * through NormalizeCheckpoint before TryRestoreCheckpoint commits them through a throwaway
 * candidate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Pure server transition contract for hook/stagger state.  Runtime code supplies authenticated
    /// owner samples and is authoritative for the running boss' Hooked/Staggered states.
    /// </summary>
    internal sealed class BossHookStaggerRuntime
    {
        /// <summary>
        /// An owner whose last sample is this old counts as unsafe. NextBoundary also splits
        /// integration at this expiry, so safety stays constant within each segment.
        /// </summary>
        internal const double RequiredTensionSampleIntervalSeconds = 0.5d;
        /// <summary>
        /// Once this many keys are remembered, Remember evicts the oldest key in insertion order.
        /// </summary>
        private const int MaximumIdempotencyRecords = 4096;
        /// <summary>
        /// Caps the number of distinct owner keys holding a watermark. Apply rejects a new owner
        /// beyond it, and entries are cleared only by a successful restore.
        /// </summary>
        internal const int MaximumOwnerSequenceRecords = 4096;

        private readonly BossHookStaggerDefinition _definition;
        /// <summary>
        /// Active owners keyed by OwnerKey, for example "E1#42", or "E1#-" when there is no network
        /// object id.
        /// </summary>
        private readonly Dictionary<string, HookOwnerState> _hooks = new Dictionary<string, HookOwnerState>(StringComparer.Ordinal);
        /// <summary>
        /// Highest accepted sequence per owner key. It is kept after the owner's hook ends, so a
        /// later Started for the same owner must use a larger sequence.
        /// </summary>
        private readonly Dictionary<string, long> _ownerSequenceHighWatermarks = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Fingerprints of accepted reports, used to tell an exact resend from a key reused with
        /// other input; the queue below holds the same keys in insertion order for eviction.
        /// </summary>
        private readonly Dictionary<string, ReportFingerprint> _reports = new Dictionary<string, ReportFingerprint>(StringComparer.Ordinal);
        private readonly Queue<string> _reportOrder = new Queue<string>();

        private BossHookLifecycleState _state;
        private double _stateEnteredServerTime;
        private double? _stateEndsServerTime;
        private double? _continuouslyHookedSince;
        /// <summary>
        /// Time up to which progress has been integrated; Tick starts its cursor here.
        /// </summary>
        private double _lastTickServerTime;
        /// <summary>
        /// Set when Tick stopped short of the requested time or left a transition due at its
        /// cursor.
        /// </summary>
        private bool _catchUpPending;
        /// <summary>
        /// Raw progress, clamped to 0..StaggerThreshold; snapshots divide it by the threshold.
        /// </summary>
        private float _progress;
        /// <summary>
        /// Last published snapshot. Failures and replays return it unchanged.
        /// </summary>
        private BossHookStateSnapshot _publishedSnapshot;

        /// <summary>
        /// The state epoch and the integration clock both start at serverTime, and a snapshot is
        /// published at once so Snapshot is set before any report.
        /// </summary>
        internal BossHookStaggerRuntime(BossHookStaggerDefinition definition, double serverTime)
        {
            _definition = definition ?? throw new ArgumentNullException(nameof(definition));
            RequireTime(serverTime);
            _stateEnteredServerTime = serverTime;
            _lastTickServerTime = serverTime;
            _publishedSnapshot = CreateSnapshot();
        }

        internal BossHookStateSnapshot Snapshot => _publishedSnapshot;
        internal double? ContinuouslyHookedSinceServerTime => _continuouslyHookedSince;
        internal double LastIntegratedServerTime => _lastTickServerTime;
        internal bool CatchUpPending => _catchUpPending;

        /// <summary>
        /// Converts a saved session's checkpoint into an Unhooked state.  Hook owners and
        /// report identities are deliberately removed; clients must authenticate new reports in the
        /// restored scene/session.
        /// </summary>
        internal static BossHookStateSnapshot NormalizeCheckpoint(BossHookStateSnapshot snapshot, double serverTime)
        {
            if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));
            RequireTime(serverTime);
            // A checkpoint from the future is refused, so a restore never starts with negative
            // elapsed time.
            if (snapshot.StateEnteredServerTime > serverTime)
            {
                throw new ArgumentException("A hook checkpoint cannot begin after the restore clock.", nameof(snapshot));
            }

            // Only Hooked is rewritten, because its owners belong to the old session. It falls
            // back to Unhooked starting at the restore time. Staggered and Recovering
            // keep their saved epoch so a restore can finish them on the original schedule.
            bool wasHooked = snapshot.State == BossHookLifecycleState.Hooked;
            // For every state, tension, hook count and primary owner are zeroed. Progress and the
            // end time are kept, so a saved Staggered epoch ending at 103 still ends at 103 after
            // restore.
            return new BossHookStateSnapshot(
                wasHooked ? BossHookLifecycleState.Unhooked : snapshot.State,
                0.0f,
                snapshot.StaggerProgress,
                0,
                wasHooked ? serverTime : snapshot.StateEnteredServerTime,
                null,
                snapshot.StateEndsServerTime);
        }

        /// <summary>
        /// Validates the checkpoint against the committed definition, then builds a candidate
        /// runtime and ticks it to serverTime. Fields are copied into this instance only if all of
        /// that succeeds; any exception turns into false with the message, leaving this instance
        /// untouched.
        /// </summary>
        internal bool TryRestoreCheckpoint(BossHookStateSnapshot checkpoint, double serverTime, out string error)
        {
            error = string.Empty;
            try
            {
                RequireTime(serverTime);
                // Only a normalized shape is accepted: not Hooked, no owners and zero tension.
                // This is what NormalizeCheckpoint produces for any state other than Hooked.
                if (checkpoint == null || checkpoint.State == BossHookLifecycleState.Hooked ||
                    checkpoint.ActiveHookCount != 0 || checkpoint.PrimaryHookOwner != null ||
                    checkpoint.NormalizedTension != 0.0f || checkpoint.StateEnteredServerTime > serverTime)
                {
                    throw new ArgumentException("The hook checkpoint must be normalized to detach every old session owner.");
                }
                // The definition must be enabled, with a finite positive threshold and both
                // durations valid times no longer than MaximumAbilityDuration.
                if (!_definition.Enabled || !FinitePositive(_definition.StaggerThreshold) ||
                    !CheckpointCopies.IsTime(_definition.StaggerDurationSeconds) ||
                    !CheckpointCopies.IsTime(_definition.RecoveryDurationSeconds) ||
                    _definition.StaggerDurationSeconds > BossDefinitionValidator.MaximumAbilityDuration || _definition.RecoveryDurationSeconds > BossDefinitionValidator.MaximumAbilityDuration)
                {
                    throw new ArgumentException("The committed definition has no supported hook checkpoint configuration.");
                }

                // This duration is checked only when the checkpoint has an end time. Example: with
                // StaggerDuration 3, Staggered from 100 to 103 passes, while 100 to 104 or a
                // progress below 1 is rejected.
                float expectedDuration = checkpoint.State == BossHookLifecycleState.Staggered
                    ? _definition.StaggerDurationSeconds
                    : _definition.RecoveryDurationSeconds;
                if (checkpoint.StateEndsServerTime.HasValue)
                {
                    if (Math.Abs(checkpoint.StateEndsServerTime.Value - checkpoint.StateEnteredServerTime - expectedDuration) > 0.00001d ||
                        checkpoint.StaggerProgress != 1.0f)
                    {
                        throw new ArgumentException("Saved hook epoch duration or progress differs from the committed definition.");
                    }
                }

                // Progress is scaled back to raw units, so 0.5 with threshold 20 gives 10. The
                // tick clock starts at the epoch end if that is in the past, so the candidate's
                // Tick replays the missed transitions. Example: Staggered ends 103, recovery 2 s,
                // restore at 110 gives Recovering at 103, then Unhooked at 105, then integration
                // to 110.
                var candidate = new BossHookStaggerRuntime(_definition, serverTime)
                {
                    _state = checkpoint.State,
                    _stateEnteredServerTime = checkpoint.StateEnteredServerTime,
                    _stateEndsServerTime = checkpoint.StateEndsServerTime,
                    _progress = checkpoint.StaggerProgress * _definition.StaggerThreshold,
                    _lastTickServerTime = Math.Min(serverTime, checkpoint.StateEndsServerTime ?? serverTime),
                };
                candidate._publishedSnapshot = candidate.CreateSnapshot();
                // If the candidate's Tick stops before the restore time, the restore is refused
                // rather than committed half-caught-up.
                candidate.Tick(serverTime);
                if (candidate._catchUpPending)
                {
                    throw new ArgumentException("Hook checkpoint catch-up exceeded its bounded state transitions.");
                }

                // Old owners, watermarks and report keys are dropped only after the candidate
                // succeeded.
                _hooks.Clear();
                _ownerSequenceHighWatermarks.Clear();
                _reports.Clear();
                _reportOrder.Clear();
                _continuouslyHookedSince = null;
                _state = candidate._state;
                _stateEnteredServerTime = candidate._stateEnteredServerTime;
                _stateEndsServerTime = candidate._stateEndsServerTime;
                _progress = candidate._progress;
                _lastTickServerTime = candidate._lastTickServerTime;
                _catchUpPending = false;
                _publishedSnapshot = candidate._publishedSnapshot;
                return true;
            }
            catch (Exception exception)
            {
                error = "Hook checkpoint rejected: " + exception.Message;
                return false;
            }
        }

        private static bool FinitePositive(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value > 0.0f;

        /// <summary>
        /// Ticks to serverTime first, so the report is judged against current state. The tick's
        /// Changed flag and stagger entries are carried into every result, failures included. Only
        /// a successful report records its sequence and idempotency key, so a rejected report can
        /// be retried with the same key.
        /// </summary>
        internal BossHookMachineUpdate Apply(BossHookReportRequest request, double serverTime)
        {
            if (request is null) throw new ArgumentNullException(nameof(request));
            RequireTime(serverTime);
            BossHookMachineUpdate tick = Tick(serverTime);
            // The report is left unconsumed while catch-up is pending; a later call with a tick
            // that finishes catch-up must resend it.
            if (_catchUpPending)
            {
                return Failure(tick, BossHookReportResultCode.ReportRejected, "Hook report was not consumed because bounded state catch-up is still pending.");
            }
            string ownerKey = OwnerKey(request.HookOwner);
            ReportFingerprint fingerprint = new ReportFingerprint(request, ownerKey);
            // Idempotency is checked before sequence so an exact resend gets IdempotentReplay rather
            // than SequenceOutOfOrder. The same key with any different owner, kind, sequence or
            // tension is a conflict.
            if (_reports.TryGetValue(request.IdempotencyKey, out ReportFingerprint existing))
            {
                if (!existing.Equals(fingerprint))
                {
                    return Failure(tick, BossHookReportResultCode.IdempotencyConflict, "IdempotencyKey was reused with different hook report input.");
                }
                return new BossHookMachineUpdate(_publishedSnapshot, tick.Changed, tick.EnteredStaggered,
                    BossHookReportResultCode.IdempotentReplay, "Hook report was already applied.",
                    tick.StaggerEntries);
            }

            // The sequence must be strictly greater than the owner's last accepted one: with a
            // watermark of 7, sequence 7 or 5 fails and 8 passes.
            if (_ownerSequenceHighWatermarks.TryGetValue(ownerKey, out long highWatermark) && request.Sequence <= highWatermark)
            {
                return Failure(tick, BossHookReportResultCode.SequenceOutOfOrder,
                    "Hook report sequence must advance monotonically for its owner.");
            }
            if (!_ownerSequenceHighWatermarks.ContainsKey(ownerKey) &&
                _ownerSequenceHighWatermarks.Count >= MaximumOwnerSequenceRecords)
            {
                return Failure(tick, BossHookReportResultCode.ReportRejected,
                    "Hook owner sequence capacity is exhausted for this encounter.");
            }

            BossHookStateSnapshot before = _publishedSnapshot;
            string reason;
            switch (request.Kind)
            {
                case BossHookReportKind.Started:
                    // A Started report also counts as the owner's first sample, because
                    // HookOwnerState takes serverTime as its sample time.
                    if (_hooks.ContainsKey(ownerKey))
                    {
                        return Failure(tick, BossHookReportResultCode.ReportRejected, "Hook owner is already active.");
                    }
                    if (_hooks.Count >= _definition.MaximumSimultaneousHooks)
                    {
                        return Failure(tick, BossHookReportResultCode.HookLimitReached, "The encounter hook limit is already reached.");
                    }
                    // The hooked-since time is set only when the first owner arrives. Later owners
                    // do not reset it.
                    bool wasEmpty = _hooks.Count == 0;
                    _hooks.Add(ownerKey, new HookOwnerState(request.HookOwner, request.NormalizedTension, serverTime));
                    if (wasEmpty) _continuouslyHookedSince = serverTime;
                    // During Staggered or Recovering the owner is added but the state stays; when
                    // Recovering ends, AdvanceTimedState moves to Hooked because owners remain.
                    if (_state == BossHookLifecycleState.Unhooked)
                    {
                        _state = BossHookLifecycleState.Hooked;
                        _stateEnteredServerTime = serverTime;
                        _stateEndsServerTime = null;
                    }
                    reason = "Authenticated hook started.";
                    break;

                case BossHookReportKind.TensionSample:
                    // The sample only refreshes this owner's tension and sample time. Time up to
                    // serverTime was already integrated by the Tick above using the previous
                    // tension.
                    if (!_hooks.TryGetValue(ownerKey, out HookOwnerState owner))
                    {
                        return Failure(tick, BossHookReportResultCode.ReportRejected, "Tension sample belongs to an inactive hook owner.");
                    }
                    owner.NormalizedTension = request.NormalizedTension;
                    owner.LastSampleServerTime = serverTime;
                    reason = "Authenticated tension sample accepted.";
                    break;

                case BossHookReportKind.Ended:
                    if (!_hooks.Remove(ownerKey))
                    {
                        return Failure(tick, BossHookReportResultCode.ReportRejected, "Hook owner is not active.");
                    }
                    // Only the last owner leaving clears the hooked-since time and drops Hooked
                    // back to Unhooked; a running timed epoch continues.
                    if (_hooks.Count == 0)
                    {
                        _continuouslyHookedSince = null;
                        if (_state == BossHookLifecycleState.Hooked)
                        {
                            _state = BossHookLifecycleState.Unhooked;
                            _stateEnteredServerTime = serverTime;
                            _stateEndsServerTime = null;
                        }
                    }
                    reason = "Authenticated hook ended.";
                    break;

                default:
                    return Failure(tick, BossHookReportResultCode.InvalidRequest, "Hook report kind is not supported.");
            }

            // The watermark and idempotency key are recorded only here, after every rejection path
            // has been passed.
            _ownerSequenceHighWatermarks[ownerKey] = request.Sequence;
            Remember(request.IdempotencyKey, fingerprint);
            BossHookStateSnapshot after = CreateSnapshot();
            _publishedSnapshot = after;
            // Changed is true if either the tick or the report altered the published snapshot.
            return new BossHookMachineUpdate(after, tick.Changed || !SnapshotsEqual(before, after), tick.EnteredStaggered,
                BossHookReportResultCode.Succeeded, reason, tick.StaggerEntries);
        }

        /// <summary>
        /// Owners are removed before ticking, so the whole interval since the last tick is
        /// integrated with the remaining owners. If none remain, that interval is integrated in
        /// Unhooked, which decays progress.
        /// </summary>
        internal BossHookMachineUpdate Reconcile(Func<EncounterEntityReference, bool> ownerIsValid, double serverTime)
        {
            if (ownerIsValid is null) throw new ArgumentNullException(nameof(ownerIsValid));
            RequireTime(serverTime);
            // The 0.000001 tolerance lets tiny clock jitter through.
            if (serverTime + 0.000001d < _lastTickServerTime) throw new ArgumentOutOfRangeException(nameof(serverTime), "Server time cannot move backwards.");
            BossHookStateSnapshot before = _publishedSnapshot;
            List<string> invalidOwners = new List<string>();
            foreach (KeyValuePair<string, HookOwnerState> pair in _hooks)
            {
                bool valid = false;
                // A callback that throws counts its owner as invalid.
                try { valid = ownerIsValid(pair.Value.Owner); } catch { }
                if (!valid) invalidOwners.Add(pair.Key);
            }
            // Removal happens after the loop because the dictionary cannot change while it is
            // being enumerated.
            foreach (string key in invalidOwners) _hooks.Remove(key);
            if (invalidOwners.Count != 0 && _hooks.Count == 0)
            {
                _continuouslyHookedSince = null;
                if (_state == BossHookLifecycleState.Hooked)
                {
                    _state = BossHookLifecycleState.Unhooked;
                    _stateEnteredServerTime = serverTime;
                    _stateEndsServerTime = null;
                }
            }
            _publishedSnapshot = CreateSnapshot();
            BossHookMachineUpdate tick = Tick(serverTime);
            return new BossHookMachineUpdate(tick.Snapshot, !SnapshotsEqual(before, tick.Snapshot), tick.EnteredStaggered,
                BossHookReportResultCode.Succeeded, "Hook state updated.", tick.StaggerEntries);
        }

        /// <summary>
        /// Each loop step either performs a due transition or integrates one segment up to
        /// NextBoundary. Example: threshold 10, rate 2 per second, progress 9.5, owner sampled at
        /// 0: the boundary is 0.25, progress reaches 10, and the next step enters Staggered at 0.25
        /// and appends its snapshot to entries.
        /// </summary>
        internal BossHookMachineUpdate Tick(double serverTime)
        {
            RequireTime(serverTime);
            if (serverTime + 0.000001d < _lastTickServerTime) throw new ArgumentOutOfRangeException(nameof(serverTime), "Server time cannot move backwards.");
            BossHookStateSnapshot before = _publishedSnapshot;
            var entries = new List<BossHookStateSnapshot>();
            double cursor = _lastTickServerTime;
            int guard = 0;

            // The 16-step guard bounds the work done by one call; any time left over is picked up
            // by the next call.
            while (guard++ < 16)
            {
                if (_stateEndsServerTime.HasValue && cursor >= _stateEndsServerTime.Value)
                {
                    AdvanceTimedState(cursor);
                    continue;
                }
                // The epsilon absorbs float rounding, so progress of 9.9999995 against a threshold
                // of 10 still staggers.
                if (_state == BossHookLifecycleState.Hooked && _progress + 0.000001f >= _definition.StaggerThreshold)
                {
                    _progress = _definition.StaggerThreshold;
                    _state = BossHookLifecycleState.Staggered;
                    _stateEnteredServerTime = cursor;
                    _stateEndsServerTime = cursor + _definition.StaggerDurationSeconds;
                    entries.Add(CreateSnapshot());
                    continue;
                }
                if (cursor + 0.000001d >= serverTime) break;
                double next = NextBoundary(cursor, serverTime);
                double delta = Math.Max(0.0d, next - cursor);
                Integrate(delta, cursor);
                cursor = next;
            }

            _lastTickServerTime = cursor;
            // The clock stays at the cursor, so the next call resumes from where this one stopped.
            _catchUpPending = cursor + 0.000001d < serverTime || HasImmediateTransition(cursor);
            _publishedSnapshot = CreateSnapshot();
            return new BossHookMachineUpdate(_publishedSnapshot, !SnapshotsEqual(before, _publishedSnapshot), entries.Count != 0,
                BossHookReportResultCode.Succeeded, "Hook state updated.", entries.ToArray());
        }

        /// <summary>
        /// Checks the same two conditions as the first two branches of Tick's loop.
        /// </summary>
        private bool HasImmediateTransition(double cursor)
        {
            return (_stateEndsServerTime.HasValue && cursor >= _stateEndsServerTime.Value) ||
                (_state == BossHookLifecycleState.Hooked && _progress + 0.000001f >= _definition.StaggerThreshold);
        }

        /// <summary>
        /// Returns the earliest of the requested time, a future epoch end and, while Hooked, each
        /// owner's sample expiry and the time progress hits the threshold. Boundaries within
        /// 0.000001 of the cursor are skipped so a segment never has zero length.
        /// </summary>
        private double NextBoundary(double cursor, double requestedTime)
        {
            double next = requestedTime;
            if (_stateEndsServerTime.HasValue && _stateEndsServerTime.Value > cursor)
                next = Math.Min(next, _stateEndsServerTime.Value);

            if (_state == BossHookLifecycleState.Hooked)
            {
                foreach (HookOwnerState owner in _hooks.Values)
                {
                    double sampleDeadline = owner.LastSampleServerTime + RequiredTensionSampleIntervalSeconds;
                    if (sampleDeadline > cursor + 0.000001d)
                        next = Math.Min(next, sampleDeadline);
                }

                if (IsSafe(cursor) && _definition.ProgressPerSecond > 0.0f && _progress < _definition.StaggerThreshold)
                {
                    // Example: threshold 10, progress 7 and rate 2 per second give a boundary of
                    // cursor + 1.5.
                    double reach = cursor + (_definition.StaggerThreshold - _progress) / _definition.ProgressPerSecond;
                    if (reach > cursor + 0.000001d)
                        next = Math.Min(next, reach);
                }
            }
            return next;
        }

        /// <summary>
        /// Safety is judged at the start of the interval, which is valid because NextBoundary
        /// splits segments at every sample expiry. Staggered and Recovering freeze progress;
        /// Unhooked and unsafe Hooked decay it.
        /// </summary>
        private void Integrate(double delta, double intervalStart)
        {
            if (delta <= 0.0d || _state == BossHookLifecycleState.Staggered || _state == BossHookLifecycleState.Recovering)
                return;
            float rate = IsSafe(intervalStart) ? _definition.ProgressPerSecond : -_definition.DecayPerSecond;
            _progress = Clamp((float)(_progress + delta * rate), 0.0f, _definition.StaggerThreshold);
        }

        /// <summary>
        /// One stale or out-of-range owner makes the whole set unsafe. Example: an owner sampled at
        /// 10.0 is safe at 10.4 and unsafe from 10.499999.
        /// </summary>
        private bool IsSafe(double serverTime)
        {
            if (_state != BossHookLifecycleState.Hooked || _hooks.Count == 0) return false;
            foreach (HookOwnerState owner in _hooks.Values)
            {
                if (serverTime - owner.LastSampleServerTime >= RequiredTensionSampleIntervalSeconds - 0.000001d ||
                    owner.NormalizedTension < _definition.MinimumSafeTension ||
                    owner.NormalizedTension > _definition.MaximumSafeTension)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Transitions are stamped with the cursor time passed in, not the wall time, so a catch-up
        /// keeps the original schedule. States other than Staggered and Recovering are not changed
        /// here.
        /// </summary>
        private void AdvanceTimedState(double serverTime)
        {
            if (_state == BossHookLifecycleState.Staggered)
            {
                _state = BossHookLifecycleState.Recovering;
                _stateEnteredServerTime = serverTime;
                _stateEndsServerTime = serverTime + _definition.RecoveryDurationSeconds;
            }
            else if (_state == BossHookLifecycleState.Recovering)
            {
                // Progress restarts from zero after recovery, whichever state follows.
                _progress = 0.0f;
                _state = _hooks.Count == 0 ? BossHookLifecycleState.Unhooked : BossHookLifecycleState.Hooked;
                _stateEnteredServerTime = serverTime;
                _stateEndsServerTime = null;
            }
        }

        /// <summary>
        /// The primary owner has the lowest EntityId in ordinal order, then the lowest network
        /// object id, with a null id sorted last. Tension is the mean over owners; tension and
        /// progress are both quantized to hundredths.
        /// </summary>
        private BossHookStateSnapshot CreateSnapshot()
        {
            HookOwnerState primary = _hooks.Values
                .OrderBy(value => value.Owner.EntityId, StringComparer.Ordinal)
                .ThenBy(value => value.Owner.NetworkObjectId ?? int.MaxValue)
                .FirstOrDefault();
            float normalizedTension = _hooks.Count == 0 ? 0.0f : _hooks.Values.Average(value => value.NormalizedTension);
            float apparentProgress = _definition.StaggerThreshold <= 0.0f ? 0.0f : _progress / _definition.StaggerThreshold;
            return new BossHookStateSnapshot(_state, QuantizeNormalized(normalizedTension), QuantizeNormalized(apparentProgress),
                _hooks.Count, _stateEnteredServerTime, primary?.Owner, _stateEndsServerTime);
        }

        private BossHookMachineUpdate Failure(BossHookReportResultCode code, string message) =>
            new BossHookMachineUpdate(_publishedSnapshot, false, false, code, message, null);

        /// <summary>
        /// Reports the rejection while keeping what the preceding tick changed.
        /// </summary>
        private BossHookMachineUpdate Failure(BossHookMachineUpdate tick, BossHookReportResultCode code, string message) =>
            new BossHookMachineUpdate(_publishedSnapshot, tick.Changed, tick.EnteredStaggered, code, message, tick.StaggerEntries);

        private void Remember(string idempotencyKey, ReportFingerprint fingerprint)
        {
            // Oldest-first eviction: at 4096 keys the earliest key is forgotten, so an exact
            // resend of it would then be judged by sequence instead.
            if (_reports.Count >= MaximumIdempotencyRecords && _reportOrder.Count != 0) _reports.Remove(_reportOrder.Dequeue());
            _reports[idempotencyKey] = fingerprint;
            _reportOrder.Enqueue(idempotencyKey);
        }

        /// <summary>
        /// Compares every field, so a change to any published field counts as a change.
        /// </summary>
        private static bool SnapshotsEqual(BossHookStateSnapshot left, BossHookStateSnapshot right)
        {
            return left.State == right.State &&
                left.NormalizedTension.Equals(right.NormalizedTension) &&
                left.StaggerProgress.Equals(right.StaggerProgress) &&
                left.ActiveHookCount == right.ActiveHookCount &&
                left.StateEnteredServerTime.Equals(right.StateEnteredServerTime) &&
                Equals(left.PrimaryHookOwner, right.PrimaryHookOwner) &&
                Nullable.Equals(left.StateEndsServerTime, right.StateEndsServerTime);
        }

        /// <summary>
        /// Example: EntityId "E1" with NetworkObjectId 42 gives "E1#42"; a null id gives "E1#-".
        /// </summary>
        private static string OwnerKey(EncounterEntityReference owner) =>
            owner.EntityId + '#' + (owner.NetworkObjectId?.ToString(CultureInfo.InvariantCulture) ?? "-");

        /// <summary>
        /// Clamps to 0..1, then rounds to hundredths with midpoints away from zero: 0.456 becomes
        /// 0.46, and 0.125 becomes 0.13.
        /// </summary>
        private static float QuantizeNormalized(float value) =>
            Clamp((float)Math.Round(Clamp(value, 0.0f, 1.0f) * 100.0f, MidpointRounding.AwayFromZero) / 100.0f, 0.0f, 1.0f);

        private static float Clamp(float value, float minimum, float maximum) => Math.Max(minimum, Math.Min(maximum, value));

        /// <summary>
        /// Every server time must be finite and non-negative.
        /// </summary>
        private static void RequireTime(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0.0d) throw new ArgumentOutOfRangeException(nameof(value));
        }

        /// <summary>
        /// Mutable per-owner record; TensionSample updates it in place inside the dictionary.
        /// </summary>
        private sealed class HookOwnerState
        {
            internal HookOwnerState(EncounterEntityReference owner, float tension, double serverTime)
            {
                Owner = owner;
                NormalizedTension = tension;
                LastSampleServerTime = serverTime;
            }

            internal EncounterEntityReference Owner { get; }
            internal float NormalizedTension { get; set; }
            internal double LastSampleServerTime { get; set; }
        }

        /// <summary>
        /// Holds the report inputs that a resend must match exactly.
        /// </summary>
        private readonly struct ReportFingerprint : IEquatable<ReportFingerprint>
        {
            internal ReportFingerprint(BossHookReportRequest request, string ownerKey)
            {
                OwnerKey = ownerKey;
                Kind = request.Kind;
                Sequence = request.Sequence;
                Tension = request.NormalizedTension;
            }

            private string OwnerKey { get; }
            private BossHookReportKind Kind { get; }
            private long Sequence { get; }
            private float Tension { get; }

            /// <summary>
            /// Tension uses float.Equals, so two NaN tensions compare equal here.
            /// </summary>
            public bool Equals(ReportFingerprint other) => string.Equals(OwnerKey, other.OwnerKey, StringComparison.Ordinal) && Kind == other.Kind && Sequence == other.Sequence && Tension.Equals(other.Tension);
            public override bool Equals(object obj) => obj is ReportFingerprint fingerprint && Equals(fingerprint);
            public override int GetHashCode() => HashCode.Combine(OwnerKey, Kind, Sequence, Tension);
        }
    }
}
