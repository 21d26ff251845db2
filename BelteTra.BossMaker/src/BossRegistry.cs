/*
 * Keeps the process-wide set of boss registrations and moves each one from Pending to a final
 * state through an attached registration runtime. Register validates and clones a definition, then
 * reserves its ID while holding the session gate and the registry gate. It hands the entry to the
 * runtime at once only when the registry is ready, no readiness pass is running and a runtime is
 * attached. In every other case MarkReady or MarkReadyAndSeal later drains all Pending entries.
 * Readers get clones, while internal callers reach the working definitions, the manifest hash and
 * a seal that blocks further registrations for the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BelteTra.BossMaker
{
    public static class BossRegistry
    {
        /// <summary>
        /// Guards the entries, the in-flight set, the runtime and the readiness flags below.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// An ordinal sorted map from boss ID to handle, so All, snapshots and manifest inputs come
        /// out in ID order whatever the order of registration.
        /// </summary>
        private static readonly SortedDictionary<string, BossRegistrationHandle> Entries = new SortedDictionary<string, BossRegistrationHandle>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the handles that a Process call has claimed but not yet finished. This keeps
        /// overlapping readiness passes from sending one handle to the runtime twice.
        /// </summary>
        private static readonly HashSet<BossRegistrationHandle> InFlight = new HashSet<BossRegistrationHandle>();
        private static IBossRegistrationRuntime? _runtime;
        /// <summary>
        /// _isReady is set by the first MarkReady and stays set until reset. _isPublishingReady
        /// marks a readiness pass in progress. _sealWhenReadyDrained asks that pass to seal once
        /// nothing is Pending.
        /// </summary>
        private static bool _isReady;
        private static bool _isPublishingReady;
        private static bool _sealWhenReadyDrained;

        public static event EventHandler<BossRegistrationChangedEventArgs>? RegistrationChanged;

        public static event EventHandler? RegistryReady;

        public static bool IsReady { get { lock (Gate) return _isReady; } }

        public static bool IsRegistrationSealed => BossSessionRegistrationGuard.IsSealed;

        /// <summary>
        /// Returns a clone of each definition in ID order, so changes to the result do not reach
        /// registry state.
        /// </summary>
        public static IReadOnlyCollection<BossDefinition> All
        {
            get
            {
                lock (Gate) return Entries.Values.Select(x => x.Definition).ToArray();
            }
        }

        /// <summary>
        /// Copies the handle list under the lock. The handles themselves are shared, not cloned.
        /// </summary>
        internal static IReadOnlyCollection<BossRegistrationHandle> RegistrationSnapshot
        {
            get
            {
                lock (Gate) return Entries.Values.ToArray();
            }
        }

        /// <summary>
        /// Copies references under the lock and hashes outside it. This digest covers only the ID,
        /// content version, template and asset identity. CanonicalManifestHash instead comes from
        /// the full manifest that BossManifestBuilder builds.
        /// </summary>
        public static string ManifestHash
        {
            get
            {
                BossDefinition[] definitions;
                lock (Gate) definitions = Entries.Values.Select(x => x.RuntimeDefinition).ToArray();
                return ComputeManifestHash(definitions);
            }
        }

        public static BossContentManifest Manifest
        {
            get
            {
                BossDefinition[] definitions;
                lock (Gate) definitions = Entries.Values.Select(x => x.RuntimeDefinition).ToArray();
                return BossManifestBuilder.Build(definitions);
            }
        }

        public static string CanonicalManifestHash => Manifest.CanonicalDigest;

        /// <summary>
        /// A rejection returns a Failed handle that is never stored, so the same ID can be
        /// registered again later. A returned Pending handle is already in the registry and reaches
        /// a final state once a ready runtime processes it.
        /// </summary>
        public static BossRegistrationHandle Register(BossDefinition definition)
        {
            if (definition == null) throw new ArgumentNullException(nameof(definition));

            var errors = BossDefinitionValidator.Validate(definition);
            // All validator messages are joined with single spaces into one failure message. For
            // example, errors "A." and "B." give "A. B.".
            if (errors.Count != 0) return Reject(definition, string.Join(" ", errors));

            // The runtime registers this clone, with its phases reordered by the validator. The
            // caller's object is kept only as the source whose Live and FailureMessage get
            // updated.
            var snapshot = BossDefinitionSnapshot.Clone(definition);
            snapshot.Phases = BossDefinitionValidator.OrderPhases(snapshot.Phases);
            BossRegistrationHandle handle;
            bool process, alreadyRegistered, sealed_;
            string? limitViolation = null;
            // Lock order is session-registration gate first, then registry gate. No
            // blocking call or callback crosses either lock.
            lock (BossSessionRegistrationGuard.Gate)
            {
                sealed_ = BossSessionRegistrationGuard.IsSealed;
                lock (Gate)
                {
                    alreadyRegistered = Entries.ContainsKey(definition.Id);
                    // This handle is created even when it will not be stored. On rejection it is
                    // discarded and Reject builds a separate Failed handle.
                    handle = new BossRegistrationHandle(snapshot, definition, BossRegistrationState.Pending, "Waiting for game registries.");
                    if (!alreadyRegistered && !sealed_)
                    {
                        // The budget is checked against every committed definition plus the new
                        // one. A registration that would push the whole set over the wire limit is
                        // refused before it is added.
                        if (BossManifestBuilder.TryValidateRegistrationWireBudget(
                            Entries.Values.Select(value => value.RuntimeDefinition).Concat(new[] { snapshot }).ToArray(),
                            out var budgetViolation))
                        {
                            Entries.Add(definition.Id, handle);
                        }
                        else
                        {
                            limitViolation = budgetViolation;
                        }
                    }

                    // If the registry is ready but a pass is running, the new entry stays Pending
                    // and that pass's final drain loop normally picks it up. If the registry is
                    // not ready yet, the entry waits for MarkReady.
                    process = !alreadyRegistered && !sealed_ && limitViolation == null && _isReady && !_isPublishingReady && _runtime != null;
                }
            }

            // The checks run in this order, so a sealed registry reports the seal even for a
            // duplicate ID.
            if (sealed_) return Reject(definition, "Boss registrations are sealed by the active network manifest.");
            if (alreadyRegistered) return Reject(definition, "Boss ID '" + definition.Id + "' is already registered.");
            if (limitViolation != null) return Reject(definition, limitViolation);

            // The Pending change is raised before processing, so listeners see Pending before the
            // final state for handles processed here.
            RaiseRegistrationChanged(handle);
            if (process) Process(handle);
            return handle;
        }

        /// <summary>
        /// Returns a clone. An unknown ID throws instead of returning null, while TryGet gives the
        /// non-throwing lookup.
        /// </summary>
        public static BossDefinition Get(string id)
        {
            if (id == null) throw new ArgumentNullException(nameof(id));
            lock (Gate)
            {
                if (Entries.TryGetValue(id, out var handle)) return handle.Definition;
            }

            throw new KeyNotFoundException("Boss ID '" + id + "' is not registered.");
        }

        /// <summary>
        /// A null ID returns false with a null result, just as an unknown ID does.
        /// </summary>
        public static bool TryGet(string? id, out BossDefinition? definition)
        {
            if (id != null)
            {
                lock (Gate)
                {
                    if (Entries.TryGetValue(id, out var handle))
                    {
                        definition = handle.Definition;
                        return true;
                    }
                }
            }

            definition = null;
            return false;
        }

        /// <summary>
        /// Unlike TryGet, this returns the handle's working definition itself, so changes made
        /// through it affect what the registry and the manifest use.
        /// </summary>
        internal static bool TryGetCommitted(string? id, out BossDefinition? definition)
        {
            if (id != null)
            {
                lock (Gate)
                {
                    if (Entries.TryGetValue(id, out var handle))
                    {
                        definition = handle.RuntimeDefinition;
                        return true;
                    }
                }
            }

            definition = null;
            return false;
        }

        /// <summary>
        /// Replaces working definitions for existing IDs as one step under both locks. The set is
        /// first validated by the session settings and cloned. Every key is checked before any
        /// handle changes, so an unknown key throws and leaves all entries as they were.
        /// </summary>
        internal static void ReplaceEffectiveDefinitions(IReadOnlyDictionary<string, BossDefinition> definitions)
        {
            lock (BossSessionRegistrationGuard.Gate)
            {
                if (!BossSessionSettings.TryValidateReplacementSet(definitions, out var rejection))
                {
                    throw new ArgumentException(rejection, nameof(definitions));
                }

                var sanitized = definitions.ToDictionary(
                    pair => pair.Key,
                    pair => BossDefinitionSnapshot.Clone(pair.Value),
                    StringComparer.Ordinal);
                lock (Gate)
                {
                    foreach (var pair in sanitized)
                    {
                        if (!Entries.ContainsKey(pair.Key)) throw new ArgumentException("An effective definition has no existing registration.", nameof(definitions));
                    }

                    foreach (var pair in sanitized)
                    {
                        Entries[pair.Key].ReplaceEffectiveDefinition(pair.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Attaching replaces any previous runtime. If the new runtime already reports ready, a
        /// readiness pass starts at once on this thread after the lock is released.
        /// </summary>
        internal static void AttachRuntime(IBossRegistrationRuntime? runtime)
        {
            if (runtime == null) throw new ArgumentNullException(nameof(runtime));
            lock (Gate) _runtime = runtime;

            if (runtime.IsReady) MarkReady();
        }

        /// <summary>
        /// Clears the runtime only when the given one is the attached one, so detaching a stale
        /// runtime leaves a newer attachment in place.
        /// </summary>
        internal static void DetachRuntime(IBossRegistrationRuntime runtime)
        {
            lock (Gate)
            {
                if (ReferenceEquals(_runtime, runtime)) _runtime = null;
            }
        }

        internal static void MarkReady() => MarkReadyCore(sealWhenDrained: false);

        /// <summary>
        /// Only one thread runs a pass at a time. A call made while a pass runs just sets the flags
        /// and returns, and the running pass processes the new entries and seals if asked.
        /// RegistryReady fires once, on the first change to ready, after the initial pending
        /// snapshot has been processed.
        /// </summary>
        private static void MarkReadyCore(bool sealWhenDrained)
        {
            BossRegistrationHandle[] pending;
            bool raiseReady;
            bool drained = false;

            lock (Gate)
            {
                raiseReady = !_isReady;
                _isReady = true;
                if (sealWhenDrained) _sealWhenReadyDrained = true;
                // Returns without waiting for the running pass. That pass applies any requested
                // seal when its drain finishes.
                if (_isPublishingReady) return;

                _isPublishingReady = true;
                pending = Entries.Values.Where(x => x.State == BossRegistrationState.Pending).ToArray();
            }

            try
            {
                foreach (var handle in pending) Process(handle);
                if (raiseReady) SafeEventDispatcher.Raise(RegistryReady, null, EventArgs.Empty);
            }
            finally
            {
                // A finite snapshot could still miss a handshake replacement that arrived
                // and completed while this loop was executing. Hold the session gate during
                // the final drained-check and seal so no registration can slip in after
                // "no pending entries" but before the seal is applied.
                try
                {
                    while (true)
                    {
                        lock (BossSessionRegistrationGuard.Gate)
                        {
                            lock (Gate)
                            {
                                // Entries that Register added during the pass, or that are still
                                // Pending, are found here and processed outside the locks before
                                // the next check. The loop ends only when a check under both locks
                                // finds none.
                                pending = Entries.Values.Where(x => x.State == BossRegistrationState.Pending).ToArray();
                                if (pending.Length == 0)
                                {
                                    _isPublishingReady = false;
                                    if (_sealWhenReadyDrained)
                                    {
                                        BossSessionRegistrationGuard.Seal();
                                        _sealWhenReadyDrained = false;
                                    }

                                    drained = true;
                                    break;
                                }
                            }
                        }

                        foreach (var handle in pending) Process(handle);
                    }
                }
                finally
                {
                    // Clears both flags if the pass did not finish its drain, for example when a
                    // handler or Process threw, so a later MarkReady can start a new pass.
                    if (!drained)
                    {
                        lock (Gate)
                        {
                            _isPublishingReady = false;
                            _sealWhenReadyDrained = false;
                        }
                    }
                }
            }
        }

        internal static void MarkReadyAndSeal() => MarkReadyCore(sealWhenDrained: true);

        /// <summary>
        /// Marks the given object itself as Failed and returns a handle whose working and source
        /// definitions are that same object. The handle is not stored in the registry. Both
        /// RegistrationChanged and the registration-failed event are raised.
        /// </summary>
        internal static BossRegistrationHandle Reject(BossDefinition definition, string message)
        {
            definition.Live = false;
            definition.FailureMessage = message;
            var handle = new BossRegistrationHandle(definition, definition, BossRegistrationState.Failed, message);
            RaiseRegistrationChanged(handle);
            BossEvents.RaiseRegistrationFailed(handle);
            return handle;
        }

        /// <summary>
        /// Claims the handle in InFlight under the lock, calls the runtime outside the lock, and
        /// then records the outcome. A missing runtime, or any exception thrown from Register,
        /// becomes a Failed outcome. For example, an InvalidOperationException with message "x"
        /// gives "Boss registration failed safely: InvalidOperationException: x".
        /// </summary>
        private static void Process(BossRegistrationHandle handle)
        {
            IBossRegistrationRuntime? runtime;
            lock (Gate)
            {
                if (handle.State != BossRegistrationState.Pending || !InFlight.Add(handle)) return; // A concurrent readiness pass already owns it.
                runtime = _runtime;
            }

            BossRegistrationAttempt attempt;
            try
            {
                attempt = runtime == null
                    ? BossRegistrationAttempt.Failed("BossMakerAPI runtime is unavailable.")
                    : runtime.Register(handle.RuntimeDefinition);
            }
            catch (Exception exception)
            {
                attempt = BossRegistrationAttempt.Failed("Boss registration failed safely: " + exception.GetType().Name + ": " + exception.Message);
            }

            // The state changes before the handle leaves InFlight. A pass that looks at the handle
            // afterwards sees a final state and skips it instead of registering it again.
            handle.Transition(attempt.State, attempt.Message);
            lock (Gate) InFlight.Remove(handle);
            RaiseRegistrationChanged(handle);
            if (attempt.State == BossRegistrationState.Registered) BossEvents.RaiseRegistered(handle);
            else BossEvents.RaiseRegistrationFailed(handle);
        }

        private static void RaiseRegistrationChanged(BossRegistrationHandle handle)
        {
            SafeEventDispatcher.Raise(RegistrationChanged, null, new BossRegistrationChangedEventArgs(handle));
        }

        /// <summary>
        /// Each definition adds one line of four NUL-separated fields, ordered ordinally by ID, so
        /// the digest does not depend on input order. Null fields count as empty. The 32-byte
        /// result is returned as 64 lowercase hex characters.
        /// </summary>
        internal static string ComputeManifestHash(IEnumerable<BossDefinition> definitions)
        {
            // SHA-256 of a stable string.
            var data = new StringBuilder();
            foreach (var definition in definitions.OrderBy(x => x.Id, StringComparer.Ordinal))
            {
                data.Append(definition.Id).Append('\0')
                    .Append(definition.ContentVersion ?? string.Empty).Append('\0')
                    .Append(definition.Template ?? string.Empty).Append('\0')
                    .Append(definition.Visual?.AssetIdentity ?? string.Empty).Append('\n');
            }

            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(data.ToString()));
            var builder = new StringBuilder(hash.Length * 2);
            foreach (var value in hash) builder.Append(value.ToString("x2"));
            return builder.ToString();
        }

        /// <summary>
        /// Also clears event subscribers and the session seal, so the next test starts with no
        /// runtime and not ready.
        /// </summary>
        internal static void ResetForTests()
        {
            lock (Gate)
            {
                Entries.Clear();
                _runtime = null;
                _isReady = false;
                _isPublishingReady = false;
                _sealWhenReadyDrained = false;
                RegistrationChanged = null;
                RegistryReady = null;
            }

            BossEvents.ResetForTests();
            BossAssetVerification.ResetForTests();
            BossRewardProviders.ResetForTests();
            BossHookBridge.ResetForTests();
            BossSessionSettings.ResetForTests();
            BossSessionRegistrationGuard.ResetForTests();
            SafeEventDispatcher.ExceptionSink = null;
        }
    }

    /// <summary>
    /// Holds the one-way session seal, and its Gate is the outer lock in the registry. IsSealed
    /// takes this lock itself, which works inside lock(Gate) because .NET monitors are reentrant.
    /// </summary>
    internal static class BossSessionRegistrationGuard
    {
        internal static readonly object Gate = new object();
        private static bool _isSealed;

        internal static bool IsSealed { get { lock (Gate) return _isSealed; } }

        internal static void Seal()
        {
            lock (Gate) _isSealed = true;
        }

        internal static void ResetForTests()
        {
            lock (Gate) _isSealed = false;
        }
    }
}
