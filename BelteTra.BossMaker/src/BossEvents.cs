using System;

namespace BelteTra.BossMaker
{
    /// <summary>
    /// Public payload for validated archetype ability lifecycle notifications.
    /// Instance, snapshot, and timing values are immutable. Ability events are
    /// presentation or diagnostic notifications: callbacks do not mutate runtime
    /// state and cannot authorize gameplay behavior.
    /// </summary>
    public sealed class BossAbilityEventArgs : EventArgs
    {
        /// <summary>Create ability lifecycle event data.</summary>
        public BossAbilityEventArgs(BossInstanceHandle instance,
            EncounterAbilitySnapshot ability,
            bool isAuthoritative,
            string message = null)
        {
            // Both references are required. A null throws here, before any listener runs.
            Instance = instance ?? throw new ArgumentNullException(nameof(instance));
            Ability = ability ?? throw new ArgumentNullException(nameof(ability));
            IsAuthoritative = isAuthoritative;
            // A missing message becomes an empty string so listeners can read Message without a
            // null check.
            Message = message ?? string.Empty;
        }

        /// <summary>Gets the boss instance raising the ability lifecycle event.</summary>
        public BossInstanceHandle Instance { get; }

        /// <summary>Gets the immutable validated ability snapshot.</summary>
        public EncounterAbilitySnapshot Ability { get; }

        /// <summary>Gets whether the runtime raised the ability on the host.</summary>
        public bool IsAuthoritative { get; }

        /// <summary>Gets whether this is a client presentation callback.</summary>
        public bool IsPresentationOnly => !IsAuthoritative;

        /// <summary>Gets an optional bounded cancellation or rejection message.</summary>
        public string Message { get; }
    }

    /// <summary>
    /// Public payload for validated add/minion lifecycle notifications. Snapshots
    /// contain only IDs, owner IDs, counts, elapsed times, and applied policies;
    /// they never expose foreign objects, including the owner's session object.
    /// </summary>
    public sealed class BossMinionEventArgs : EventArgs
    {
        /// <summary>Create minion lifecycle event data.</summary>
        public BossMinionEventArgs(BossInstanceHandle owner,
            BossOwnedMinionSnapshot minion,
            bool isAuthoritative)
        {
            Owner = owner ?? throw new ArgumentNullException(nameof(owner));
            Minion = minion ?? throw new ArgumentNullException(nameof(minion));
            IsAuthoritative = isAuthoritative;
        }

        /// <summary>Gets the boss instance that owns the add.</summary>
        public BossInstanceHandle Owner { get; }

        /// <summary>Gets the immutable validated minion snapshot.</summary>
        public BossOwnedMinionSnapshot Minion { get; }

        /// <summary>Gets whether the runtime raised the minion lifecycle event on its host.</summary>
        public bool IsAuthoritative { get; }

        /// <summary>Gets whether this is a client presentation callback.</summary>
        public bool IsPresentationOnly => !IsAuthoritative;
    }
    /// <summary>Event args for a fixed hook action outcome.</summary>
    public sealed class BossActionCompletedEventArgs : EventArgs
    {
        public BossActionCompletedEventArgs(BossInstanceHandle instance, BossActionResultSnapshot result, bool isAuthoritative)
        {
            Instance = instance ?? throw new ArgumentNullException(nameof(instance));
            Result = result ?? throw new ArgumentNullException(nameof(result));
            IsAuthoritative = isAuthoritative;
        }

        public BossInstanceHandle Instance { get; }
        public BossActionResultSnapshot Result { get; }
        public bool IsAuthoritative { get; }
        /// <summary>
        /// Always the inverse of IsAuthoritative; both are fixed at construction.
        /// </summary>
        public bool IsPresentationOnly => !IsAuthoritative;
    }

    /// <summary>Event args describing immutable hook runtime state. It cannot authorize application.</summary>
    public sealed class BossHookStateChangedEventArgs : EventArgs
    {
        public BossHookStateChangedEventArgs(BossInstanceHandle instance, BossHookStateSnapshot state, bool isAuthoritative)
        {
            Instance = instance ?? throw new ArgumentNullException(nameof(instance));
            State = state ?? throw new ArgumentNullException(nameof(state));
            IsAuthoritative = isAuthoritative;
        }

        public BossInstanceHandle Instance { get; }
        public BossHookStateSnapshot State { get; }
        public bool IsAuthoritative { get; }
        public bool IsPresentationOnly => !IsAuthoritative;
    }

    /// <summary>
    /// Public payload for a host-only catch trigger attempt. The result
    /// distinguishes active triggers from already armed, missing, invalid, or
    /// released trigger rejections.
    /// </summary>
    public sealed class BossCatchTriggerEventArgs : EventArgs
    {
        /// <summary>Create catch trigger event data with a closed result code.</summary>
        public BossCatchTriggerEventArgs(
            string bossId,
            string triggerId,
            string catchId,
            string caughtTemplate,
            bool isAuthoritative,
            BossCatchTriggerResultCode resultCode,
            string message = null,
            BossInstanceHandle spawnedInstance = null)
        {
            // Every field is validated before any property is set, so a rejected payload is never
            // half-built. Trigger tokens are limited to 128 and catch and template tokens to 256,
            // as passed to RequireSafeToken.
            if (!BossDefinitionValidator.IsValidBossId(bossId))
                throw new ArgumentException("Invalid boss ID.", nameof(bossId));
            EncounterContractValidation.RequireSafeToken(triggerId, nameof(triggerId), BossDefinitionValidator.MaximumCatchTriggerIdLength);
            EncounterContractValidation.RequireSafeToken(catchId, nameof(catchId), 256);
            EncounterContractValidation.RequireSafeToken(caughtTemplate, nameof(caughtTemplate), BossDefinitionValidator.MaximumTemplateNameLength);
            // Enum.IsDefined rejects integers cast to the enum that match no declared member. This
            // keeps the result code closed.
            if (!Enum.IsDefined(typeof(BossCatchTriggerResultCode), resultCode))
                throw new ArgumentOutOfRangeException(nameof(resultCode));
            BossId = bossId;
            TriggerId = triggerId;
            CatchId = catchId;
            CaughtTemplate = caughtTemplate;
            IsAuthoritative = isAuthoritative;
            ResultCode = resultCode;
            Message = message ?? string.Empty;
            // Optional; it stays null unless the caller supplies the spawned instance.
            SpawnedInstance = spawnedInstance;
        }

        /// <summary>Gets the boss that owns the trigger.</summary>
        public string BossId { get; }

        /// <summary>Gets the validated trigger token.</summary>
        public string TriggerId { get; }

        /// <summary>Gets the validated catch token.</summary>
        public string CatchId { get; }

        /// <summary>Gets the exact host caught template token.</summary>
        public string CaughtTemplate { get; }

        /// <summary>Gets whether the manager raised this event on the host.</summary>
        public bool IsAuthoritative { get; }

        /// <summary>Gets whether this is a client presentation callback.</summary>
        public bool IsPresentationOnly => !IsAuthoritative;

        /// <summary>Gets the closed activation or rejection reason.</summary>
        public BossCatchTriggerResultCode ResultCode { get; }

        /// <summary>Gets a bounded diagnostic rejection detail. It never echoes target input.</summary>
        public string Message { get; }

        /// <summary>Gets the boss instance spawned by <see cref="BossCatchTriggerResultCode.Activated"/>.</summary>
        public BossInstanceHandle SpawnedInstance { get; }
    }

    /// <summary>
    /// Shared event surface for System registration, boss lifecycle, phases,
    /// damage, authored encounter actions, and catch triggers. Listener failures
    /// are contained; callback payloads are immutable and cannot authorize gameplay.
    /// </summary>
    public static class BossEvents
    {
        /// <summary>Raised when a definition is committed to the required registry. Host and client.</summary>
        public static event EventHandler<BossRegistrationChangedEventArgs> BossRegistered;

        /// <summary>Raised when final catalog validation rejects all or part of a registration.</summary>
        public static event EventHandler<BossRegistrationChangedEventArgs> BossRegistrationFailed;

        /// <summary>Raised after host spawn allocation and initialization have succeeded.</summary>
        public static event EventHandler<BossSpawnedEventArgs> BossSpawned;

        /// <summary>Raised on the host after a save envelope rehydrates a missing boss instance.</summary>
        public static event EventHandler<BossSpawnedEventArgs> BossRestored;

        /// <summary>Raised after every validated phase entry, including the initial phase.</summary>
        public static event EventHandler<BossPhaseEnteredEventArgs> BossPhaseEntered;

        /// <summary>Raised before damage-driven exit of a non-terminal phase.</summary>
        public static event EventHandler<BossPhaseExitedEventArgs> BossPhaseExited;

        /// <summary>Raised after accepted host-authoritative damage changes health.</summary>
        public static event EventHandler<BossDamagedEventArgs> BossDamaged;

        /// <summary>Raised after entry to a terminal health phase with no next phase.</summary>
        public static event EventHandler<BossLifecycleEventArgs> BossDefeated;

        /// <summary>Raised once after host despawn of a boss instance.</summary>
        public static event EventHandler<BossLifecycleEventArgs> BossDespawned;

        /// <summary>Raised whenever a host-owned Encounter State value changes.</summary>
        public static event System.EventHandler<BossEncounterStateChangedEventArgs> EncounterStateChanged;

        /// <summary>Raised when a validated authored ability has been admitted and started.</summary>
        public static event System.EventHandler<BossAbilityEventArgs> AbilityStarted;

        /// <summary>Raised after an active ability reaches its declared duration.</summary>
        public static event System.EventHandler<BossAbilityEventArgs> AbilityResolved;

        /// <summary>Raised for phase exit, ownership release, rejected admission, or a cancelling reset.</summary>
        public static event System.EventHandler<BossAbilityEventArgs> AbilityCancelled;

        /// <summary>Raised after a validated add has become host-authoritative and session-owned.</summary>
        public static event System.EventHandler<BossMinionEventArgs> MinionSpawned;

        /// <summary>Raised when an owned add has no runtime health left but is not despawned.</summary>
        public static event System.EventHandler<BossMinionEventArgs> MinionDefeated;

        /// <summary>Raised before an owned add is destroyed for reset, exit, or cleanup.</summary>
        public static event System.EventHandler<BossMinionEventArgs> MinionDespawned;

        /// <summary>
        /// Raised on the host after a host-only catch trigger arms a boss spawn.
        /// Clients never receive forged authority.
        /// </summary>
        public static event EventHandler<BossCatchTriggerEventArgs> CatchTriggerActivated;

        /// <summary>
        /// Raised on the host when a catch trigger attempt is rejected with a
        /// closed reason. Details are validated/sanitized by the manager.
        /// </summary>
        public static event EventHandler<BossCatchTriggerEventArgs> CatchTriggerRejected;

        /// <summary>Raised after a validated host-authored action reaches a closed outcome.</summary>
        public static event EventHandler<BossActionCompletedEventArgs> ActionCompleted;

        /// <summary>Raised after hook state changes or expires; never applies a state directly.</summary>
        public static event EventHandler<BossHookStateChangedEventArgs> HookStateChanged;

        /// <summary>Raised after a non-terminal phase's supported stagger window expires.</summary>
        public static event EventHandler<BossHookStateChangedEventArgs> BossStaggered;

        /// <summary>
        /// Static events have no owning instance, so every raise passes a null sender. The payload
        /// is built before dispatch, so its constructor checks throw to this caller even when no
        /// one is subscribed.
        /// </summary>
        internal static void RaiseRegistered(BossRegistrationHandle handle)
        {
            SafeEventDispatcher.Raise(BossRegistered, null, new BossRegistrationChangedEventArgs(handle));
        }

        internal static void RaiseRegistrationFailed(BossRegistrationHandle handle)
        {
            SafeEventDispatcher.Raise(BossRegistrationFailed, null, new BossRegistrationChangedEventArgs(handle));
        }

        internal static void RaiseSpawned(BossInstanceHandle instance)
        {
            SafeEventDispatcher.Raise(BossSpawned, null, new BossSpawnedEventArgs(instance));
        }

        internal static void RaiseRestored(BossInstanceHandle instance)
        {
            SafeEventDispatcher.Raise(BossRestored, null, new BossSpawnedEventArgs(instance));
        }

        internal static void RaisePhaseEntered(BossInstanceHandle instance, BossPhaseDefinition phase)
        {
            SafeEventDispatcher.Raise(BossPhaseEntered, null, new BossPhaseEnteredEventArgs(instance, phase));
        }

        internal static void RaisePhaseExited(BossInstanceHandle instance, BossPhaseDefinition phase)
        {
            SafeEventDispatcher.Raise(BossPhaseExited, null, new BossPhaseExitedEventArgs(instance, phase));
        }

        internal static void RaiseDamaged(
            BossInstanceHandle instance,
            int previous,
            int current,
            int maximum)
        {
            // Previous, current and maximum are forwarded as given; this method checks no ordering
            // among them.
            SafeEventDispatcher.Raise(
                BossDamaged,
                null,
                new BossDamagedEventArgs(instance, previous, current, maximum));
        }

        internal static void RaiseDefeated(BossInstanceHandle instance)
        {
            SafeEventDispatcher.Raise(BossDefeated, null, new BossLifecycleEventArgs(instance));
        }

        internal static void RaiseDespawned(BossInstanceHandle instance)
        {
            SafeEventDispatcher.Raise(BossDespawned, null, new BossLifecycleEventArgs(instance));
        }

        internal static void RaiseEncounterStateChanged(
            BossInstanceHandle instance,
            EncounterStateSnapshot snapshot,
            bool isAuthoritative)
        {
            SafeEventDispatcher.Raise(
                EncounterStateChanged,
                null,
                new BossEncounterStateChangedEventArgs(instance, snapshot, isAuthoritative));
        }

        internal static void RaiseAbilityStarted(
            BossInstanceHandle instance,
            EncounterAbilitySnapshot ability,
            bool isAuthoritative)
        {
            SafeEventDispatcher.Raise(
                AbilityStarted,
                null,
                new BossAbilityEventArgs(instance, ability, isAuthoritative));
        }

        internal static void RaiseAbilityResolved(
            BossInstanceHandle instance,
            EncounterAbilitySnapshot ability,
            bool isAuthoritative)
        {
            SafeEventDispatcher.Raise(
                AbilityResolved,
                null,
                new BossAbilityEventArgs(instance, ability, isAuthoritative));
        }

        internal static void RaiseAbilityCancelled(
            BossInstanceHandle instance,
            EncounterAbilitySnapshot ability,
            bool isAuthoritative,
            string message = null)
        {
            // Only the cancelled notification forwards a message. Started and resolved
            // notifications always take the default, so their Message is empty.
            SafeEventDispatcher.Raise(
                AbilityCancelled,
                null,
                new BossAbilityEventArgs(instance, ability, isAuthoritative, message));
        }

        internal static void RaiseMinionSpawned(
            BossInstanceHandle owner,
            BossOwnedMinionSnapshot minion,
            bool isAuthoritative)
        {
            SafeEventDispatcher.Raise(
                MinionSpawned,
                null,
                new BossMinionEventArgs(owner, minion, isAuthoritative));
        }

        internal static void RaiseMinionDefeated(
            BossInstanceHandle owner,
            BossOwnedMinionSnapshot minion,
            bool isAuthoritative)
        {
            SafeEventDispatcher.Raise(
                MinionDefeated,
                null,
                new BossMinionEventArgs(owner, minion, isAuthoritative));
        }

        internal static void RaiseMinionDespawned(
            BossInstanceHandle owner,
            BossOwnedMinionSnapshot minion,
            bool isAuthoritative)
        {
            SafeEventDispatcher.Raise(
                MinionDespawned,
                null,
                new BossMinionEventArgs(owner, minion, isAuthoritative));
        }

        /// <summary>
        /// The caller builds the payload, so this method only checks that it exists. A null payload
        /// throws instead of being dropped.
        /// </summary>
        internal static void RaiseCatchTrigger(BossCatchTriggerEventArgs args)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            // Routing depends only on ResultCode. Activated goes to CatchTriggerActivated, and
            // every other code goes to CatchTriggerRejected, including codes added to the enum
            // later.
            SafeEventDispatcher.Raise(
                args.ResultCode == BossCatchTriggerResultCode.Activated
                    ? CatchTriggerActivated
                    : CatchTriggerRejected,
                null,
                args);
        }

        internal static void RaiseActionCompleted(BossInstanceHandle instance, BossActionResultSnapshot result, bool isAuthoritative)
        {
            SafeEventDispatcher.Raise(ActionCompleted, null, new BossActionCompletedEventArgs(instance, result, isAuthoritative));
        }

        internal static void RaiseHookStateChanged(BossInstanceHandle instance, BossHookStateSnapshot state, bool isAuthoritative)
        {
            SafeEventDispatcher.Raise(HookStateChanged, null, new BossHookStateChangedEventArgs(instance, state, isAuthoritative));
        }

        internal static void RaiseBossStaggered(BossInstanceHandle instance, BossHookStateSnapshot state, bool isAuthoritative)
        {
            SafeEventDispatcher.Raise(BossStaggered, null, new BossHookStateChangedEventArgs(instance, state, isAuthoritative));
        }

        /// <summary>
        /// Field-like events can be set to null only inside this class. Every event declared above
        /// must also be cleared here, or its subscribers survive from one test into the next.
        /// </summary>
        internal static void ResetForTests()
        {
            BossRegistered = null;
            BossRegistrationFailed = null;
            BossSpawned = null;
            BossRestored = null;
            BossPhaseEntered = null;
            BossPhaseExited = null;
            BossDamaged = null;
            BossDefeated = null;
            BossDespawned = null;
            EncounterStateChanged = null;
            AbilityStarted = null;
            AbilityResolved = null;
            AbilityCancelled = null;
            MinionSpawned = null;
            MinionDefeated = null;
            MinionDespawned = null;
            CatchTriggerActivated = null;
            CatchTriggerRejected = null;
            ActionCompleted = null;
            HookStateChanged = null;
            BossStaggered = null;
        }
    }

    /// <summary>
    /// Calls each subscriber separately so one throwing listener cannot stop the listeners after
    /// it.
    /// </summary>
    internal static class SafeEventDispatcher
    {
        /// <summary>
        /// Receives each listener exception and the listener's declaring type name. When unset,
        /// exceptions are discarded silently. An exception thrown by the sink itself is not caught,
        /// so it ends the current dispatch and skips the remaining listeners.
        /// </summary>
        internal static Action<Exception, string> ExceptionSink { get; set; }

        internal static void Raise<T>(EventHandler<T> handlers, object sender, T args)
            where T : EventArgs
        {
            if (handlers == null)
                return;

            // GetInvocationList snapshots the subscribers of the delegate passed in, so handlers
            // added or removed during dispatch take effect only on the next raise. Listeners run
            // in subscription order, each in its own try block.
            foreach (EventHandler<T> handler in handlers.GetInvocationList())
            {
                // The reported name falls back to the method name when the handler has no
                // declaring type, as with dynamic methods.
                try { handler(sender, args); }
                catch (Exception exception) { ExceptionSink?.Invoke(exception, handler.Method.DeclaringType?.FullName ?? handler.Method.Name); }
            }
        }

        /// <summary>
        /// Non-generic counterpart with the same isolation and reporting rules.
        /// </summary>
        internal static void Raise(EventHandler handlers, object sender, EventArgs args)
        {
            if (handlers == null)
                return;

            foreach (EventHandler handler in handlers.GetInvocationList())
            {
                try { handler(sender, args); }
                catch (Exception exception) { ExceptionSink?.Invoke(exception, handler.Method.DeclaringType?.FullName ?? handler.Method.Name); }
            }
        }
    }
}
