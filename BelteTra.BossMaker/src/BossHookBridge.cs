/*
 * Gives hook reporters a static, exception-free entry point into whichever runtime is currently
 * attached. Report copies the request, validates that copy, reads the shared runtime slot once and
 * forwards the copy, turning a null request, any invalid field, a missing runtime or a runtime
 * exception into a failed result. TryGetState follows the same pattern for reads, turning an
 * invalid ID, a missing runtime, an exception or a null state into false. AttachRuntime and
 * DetachRuntime manage the single shared slot that both calls read.
 */
using System;

namespace BelteTra.BossMaker
{
    /// <summary>
    /// Small, dependency-free stable API for hook reports. It carries
    /// only canonical identifiers, server-time observations, and bounded
    /// normalized values.
    /// </summary>
    public static class BossHookBridge
    {
        /// <summary>
        /// One process-wide slot; each Attach replaces whatever runtime was there before.
        /// </summary>
        private static IBossHookRuntime _runtime;

        internal static void AttachRuntime(IBossHookRuntime runtime)
        {
            _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        }

        /// <summary>
        /// Clears the slot only when the caller is the runtime currently attached, so an older
        /// runtime detaching late cannot remove a newer one.
        /// </summary>
        internal static void DetachRuntime(IBossHookRuntime runtime)
        {
            if (ReferenceEquals(_runtime, runtime))
            {
                _runtime = null;
            }
        }

        internal static void ResetForTests()
        {
            _runtime = null;
        }

        public static BossHookReportResult Report(BossHookReportRequest request)
        {
            if (request == null)
            {
                return BossHookReportResult.Failed(
                    BossHookReportResultCode.InvalidRequest,
                    "Hook report cannot be null.");
            }
            // Copy the callback-owned object before the first validation read.
            var snapshot = new BossHookReportRequest
            {
                EncounterId = request.EncounterId,
                HookOwner = request.HookOwner,
                Kind = request.Kind,
                Sequence = request.Sequence,
                IdempotencyKey = request.IdempotencyKey,
                NormalizedTension = request.NormalizedTension
            };
            // The copy, not the caller's object, is both checked and forwarded; HookOwner is
            // shared by reference, but EncounterEntityReference exposes only get-only properties.
            string validation = Validate(snapshot);
            if (validation != null)
            {
                return BossHookReportResult.Failed(
                    BossHookReportResultCode.InvalidRequest, validation);
            }

            // Reading the field once into a local means a Detach that runs between the null check
            // and the call cannot turn the call into a null dereference.
            IBossHookRuntime runtime = _runtime;
            if (runtime == null)
            {
                return BossHookReportResult.Failed(
                    BossHookReportResultCode.RuntimeUnavailable,
                    "BossMakerAPI runtime is not ready.");
            }
            try
            {
                return runtime.Report(snapshot);
            }
            catch (Exception exception)
            {
                // Runtime failures are reported as a rejected result
                // instead of unwinding into the caller.
                return BossHookReportResult.Failed(
                    BossHookReportResultCode.ReportRejected,
                    "Hook report failed safely: " + exception.GetType().Name +
                    ": " + exception.Message);
            }
        }

        public static bool TryGetState(string encounterId, out BossHookStateSnapshot state)
        {
            state = null;
            if (!EncounterIdValidator.Validate(encounterId).IsValid)
            {
                return false;
            }
            IBossHookRuntime runtime = _runtime;
            if (runtime == null)
            {
                return false;
            }
            try
            {
                // A runtime that returns true but leaves state null is still reported as false, so
                // callers can use state whenever this returns true.
                return runtime.TryGetState(encounterId, out state) && state != null;
            }
            catch
            {
                // The out value is cleared again because the runtime may have assigned it before
                // throwing.
                state = null;
                return false;
            }
        }

        /// <summary>
        /// Returns null when the request passes every rule, otherwise the message of the first rule
        /// it breaks.
        /// </summary>
        private static string Validate(BossHookReportRequest request)
        {
            if (request == null)
            {
                return "Hook report cannot be null.";
            }

            EncounterIdValidationResult encounterValidation =
                EncounterIdValidator.Validate(request.EncounterId);
            if (!encounterValidation.IsValid)
            {
                return encounterValidation.Message;
            }
            if (request.HookOwner == null)
            {
                return "HookOwner is required.";
            }
            // An entity reference may be built without a network ID, but a hook report must carry
            // one.
            if (!request.HookOwner.NetworkObjectId.HasValue)
            {
                return "HookOwner requires an authenticated network object ID.";
            }
            if (!Enum.IsDefined(typeof(BossHookReportKind), request.Kind))
            {
                return "Hook report kind is invalid.";
            }
            // Zero, the property's default, is rejected, so every report must set a sequence of 1
            // or more.
            if (request.Sequence <= 0L)
            {
                return "Hook report sequence must be positive.";
            }
            if (!EncounterContractValidation.IsSafeToken(request.IdempotencyKey, 256))
            {
                return "Hook report IdempotencyKey is invalid.";
            }
            // NaN fails every comparison, so without the explicit NaN check it would slip past
            // both range tests.
            if (float.IsNaN(request.NormalizedTension) ||
                float.IsInfinity(request.NormalizedTension) ||
                request.NormalizedTension < 0f || request.NormalizedTension > 1f)
            {
                return "Hook report NormalizedTension must be between 0 and 1.";
            }
            // An Ended report with tension 0.3 passes the range check above but fails here.
            if (request.Kind == BossHookReportKind.Ended &&
                request.NormalizedTension != 0f)
            {
                return "An Ended hook report must use zero NormalizedTension.";
            }
            return null;
        }
    }
}
