/*
 * Runs one boss's abilities on the server and mirrors their presentation on clients. On the
 * server, each Tick pulls up to eight commands from a seeded scheduler, selects a target when a
 * telegraph begins, and passes the captured geometry, target and eligible players to the services
 * for resolve, recovery and completion. On clients, replicated snapshots come in through
 * ApplyPresentation, which shows or hides the telegraph and raises started, resolved and cancelled
 * events at most once per sequence. Tick later plays the resolution presentation. Phase change,
 * stagger, terminal cancel and disposal each tear down combat actions, telegraph, transient
 * presentation, ability resources and target in a similar order. Schedule slots come from a global
 * budget held by the services and are released at most once.
 */
using FishNet;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

internal sealed class BossAbilityRuntime : IDisposable
{
    private readonly BossRuntimeController _controller;
    private readonly BossRuntimeServices _services;
    private readonly DeterministicAbilityScheduler _scheduler;
    private readonly ServerCombatActionRunner _combat;
    private readonly AbilityTelegraphPresenter _telegraph;
    /// <summary>
    /// Every ability from the boss-level list and all phase lists, keyed by ordinal id. Clients use
    /// it to map a snapshot's AbilityId back to its definition.
    /// </summary>
    private readonly Dictionary<string, BossAbilityDefinition> _definitions;
    /// <summary>
    /// Latest snapshot given to ApplyPresentation. It is null until the first one arrives, after a
    /// null snapshot, and after DisposeForSessionStop.
    /// </summary>
    private EncounterAbilitySnapshot? _presentationSnapshot;
    /// <summary>
    /// Geometry, target and follow flag for the ability in flight. TryBegin sets them on the server
    /// and ApplyPresentation sets them on clients. RetargetPresentation may rebuild the geometry,
    /// and the Resolve command passes it to the services.
    /// </summary>
    private ResolvedAbilityGeometry _activeGeometry;
    private EncounterEntityReference? _activeTarget;
    private bool _activeFollowsTarget;
    private bool _initialized;
    private bool _disposed;
    /// <summary>
    /// Makes ReleaseSchedules one-shot, because CancelTerminal can run on every Tick while the boss
    /// is dead and Dispose releases again.
    /// </summary>
    private bool _schedulesReleased;
    /// <summary>
    /// Number of slots reserved for boss-level abilities. Phase reservations ask for this plus the
    /// phase's candidates, so the budget request always covers both.
    /// </summary>
    private int _globalScheduleCount;
    /// <summary>
    /// High-watermarks for TryAdvance. They start at -1 so that sequence 0 still counts as new.
    /// </summary>
    private long _lastStartedEventSequence = -1;
    private long _lastResolvedEventSequence = -1;
    private long _lastCancelledEventSequence = -1;
    private long _presentableSequence = -1;
    private long _lastPresentedResolutionSequence = -1;
    /// <summary>
    /// Undo callbacks returned by replicated resolution presentation. CleanupTransientPresentation
    /// runs them in reverse order.
    /// </summary>
    private readonly List<Action> _presentationCleanup = new();
    /// <summary>
    /// Players that were eligible when the telegraph began. They are handed to the services on
    /// Resolve and reset by ClearActiveTarget.
    /// </summary>
    private IReadOnlyCollection<global::Player> _eligiblePlayers = Array.Empty<global::Player>();

    internal BossAbilityRuntime(BossRuntimeController controller, BossRuntimeServices services)
    {
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        _services = services ?? throw new ArgumentNullException(nameof(services));
        // The scheduler is seeded from the controller, so the same seed gives the same schedule.
        _scheduler = new DeterministicAbilityScheduler(controller.DeterministicSeed, services.Options.MinimumTelegraphLeadTimeSeconds);
        _combat = new ServerCombatActionRunner(message => services.Warning(message));
        _telegraph = new AbilityTelegraphPresenter(controller.transform, services.Options.MinimumTelegraphLeadTimeSeconds);
        _definitions = new Dictionary<string, BossAbilityDefinition>(StringComparer.Ordinal);
        // Boss-level abilities are indexed before phase abilities, so a boss-level definition wins
        // over a phase ability with the same id.
        IndexDefinitions(controller.Definition.Abilities);
        foreach (BossPhaseDefinition phase in controller.Definition.Phases)
        {
            IndexDefinitions(phase.Abilities);
        }

        // The telegraph is prepared only on a client peer and only when at least one ability
        // enables it. A failed preparation is logged as a warning and does not stop construction.
        if (InstanceFinder.IsClientStarted && _definitions.Values.Any(ability => ability.Telegraph.Enabled))
        {
            if (_telegraph.TryPrepare(out string telegraphResult))
            {
                _services.LogDebug(telegraphResult);
            }
            else
            {
                _services.Warning($"Ability telegraph preparation was deferred: {telegraphResult}");
            }
        }
    }

    /// <summary>
    /// Runs once, on the server only. Tick calls it every frame, so initialization happens lazily
    /// on the first server Tick.
    /// </summary>
    internal void InitializeAuthoritative(double serverTime)
    {
        if (_initialized || !InstanceFinder.IsServerStarted)
        {
            return;
        }

        // PhaseEnter abilities are left out here because EnterPhase schedules phase abilities
        // separately.
        BossAbilityDefinition[] candidates = _controller.Definition.Abilities
            .Where(ability => ability.Trigger != BossAbilityTrigger.PhaseEnter)
            .ToArray();
        // The services may grant fewer slots than requested. The first granted candidates are then
        // kept in declaration order; for example, 5 candidates with 3 granted schedules the first
        // 3.
        _globalScheduleCount = _services.ReserveAbilitySchedules(this, candidates.Length);
        _scheduler.Initialize(candidates.Take(_globalScheduleCount).ToArray(), serverTime);
        _initialized = true;
    }

    internal AbilitySchedulerCheckpoint CaptureCheckpoint(double serverTime) =>
        _scheduler.CaptureCheckpoint(serverTime);

    internal bool TryRestoreCheckpoint(AbilitySchedulerCheckpoint checkpoint, double serverTime, out string error)
    {
        int previousGlobalCount = _globalScheduleCount;
        // Asks for the whole saved slot count. If it is not fully granted, the previous
        // reservation is restored before failing.
        if (_services.ReserveAbilitySchedules(this, checkpoint.Slots.Count) != checkpoint.Slots.Count)
        {
            _services.ReserveAbilitySchedules(this, previousGlobalCount);
            error = "The saved ability schedules exceed the available global budget.";
            return false;
        }

        // Restoration is checked against the same boss-level filter that InitializeAuthoritative
        // uses, plus the phase definitions.
        if (!_scheduler.TryRestoreCheckpoint(
                checkpoint,
                _controller.Definition.Abilities.Where(ability => ability.Trigger != BossAbilityTrigger.PhaseEnter).ToArray(),
                _controller.Definition.Phases,
                serverTime,
                out error))
        {
            // If the scheduler rejects the checkpoint, the earlier reservation is put back so the
            // budget matches the unchanged scheduler.
            _services.ReserveAbilitySchedules(this, previousGlobalCount);
            return false;
        }

        // Only global slots count here, so a later EnterPhase adds phase candidates on top of
        // them.
        _globalScheduleCount = checkpoint.Slots.Count(slot => slot.IsGlobal);
        _initialized = true;
        // All three event watermarks are moved to the current encounter sequence (0 with no
        // state). This stops events already raised before the restore from firing again.
        _lastCancelledEventSequence = _controller.EncounterState?.Sequence ?? 0L;
        _lastStartedEventSequence = _lastResolvedEventSequence = _lastCancelledEventSequence;
        return true;
    }

    internal void PreparePhaseChange(double serverTime)
    {
        if (!_initialized || !InstanceFinder.IsServerStarted)
        {
            return;
        }

        // Returns the interrupted definition, if any. Teardown runs when either the scheduler or
        // the replicated snapshot shows an ability still in progress.
        BossAbilityDefinition? interrupted = _scheduler.Cancel(false, serverTime);
        EncounterAbilitySnapshot? activeSnapshot = _controller.EncounterState?.ActiveAbility;
        if (interrupted is not null || (activeSnapshot is not null && !activeSnapshot.IsTerminal))
        {
            _combat.CancelAll();
            _telegraph.Hide();
            CleanupTransientPresentation();
            if (activeSnapshot is not null && !activeSnapshot.IsTerminal)
            {
                _services.TryCancelScheduledAbility(_controller, "The active phase changed.");
            }

            if (activeSnapshot is not null)
            {
                _services.CleanupAbilityResources(_controller.EncounterId, activeSnapshot.AbilityId);
            }

            // Cleans the interrupted ability's resources separately only when its id differs from
            // the snapshot's, so the same id is never cleaned twice.
            if (interrupted is not null && !string.Equals(interrupted.Id, activeSnapshot?.AbilityId, StringComparison.Ordinal))
            {
                _services.CleanupAbilityResources(_controller.EncounterId, interrupted.Id);
            }

            ClearActiveTarget();
        }
    }

    internal void EnterPhase(BossPhaseDefinition phase, bool isInitialSpawn, double serverTime)
    {
        if (phase is null)
        {
            throw new ArgumentNullException(nameof(phase));
        }

        if (!_initialized || !InstanceFinder.IsServerStarted)
        {
            return;
        }

        // OnSpawn abilities are left out of phase scheduling.
        BossAbilityDefinition[] candidates = phase.Abilities
            .Where(ability => ability.Trigger != BossAbilityTrigger.OnSpawn)
            .ToArray();
        // The request is the total including global slots, and the phase gets whatever is left
        // over. Example: 3 global slots plus 4 phase candidates asks for 7. If 5 are granted, the
        // phase schedules 2; if fewer than 3 are granted, Max keeps the phase at 0.
        int desiredTotalCount = _globalScheduleCount + candidates.Length;
        int reserved = _services.ReserveAbilitySchedules(this, desiredTotalCount);
        int phaseCount = Math.Max(0, reserved - _globalScheduleCount);
        _scheduler.ActivatePhase(phase.Id, candidates.Take(phaseCount).ToArray(), serverTime, isInitialSpawn);
    }

    internal void Tick(double serverTime)
    {
        if (_disposed)
        {
            return;
        }

        // Telegraph timing, retargeting and replicated presentation run on every peer before the
        // server check.
        _telegraph.Tick(serverTime);
        RetargetPresentation(serverTime);
        TickReplicatedPresentation(serverTime);
        // A peer without a running server only advances local combat actions.
        if (!InstanceFinder.IsServerStarted)
        {
            _combat.Tick(serverTime);
            return;
        }

        InitializeAuthoritative(serverTime);
        // A dead or despawned boss cancels everything on every server Tick. Repeated calls are
        // fine because schedules are released only once.
        if (!_controller.IsAlive || !_controller.IsSpawned)
        {
            CancelTerminal("The boss is no longer active.");
            return;
        }

        _combat.Tick(serverTime);
        // At most eight scheduler commands are handled per Tick, which limits the catch-up work
        // when several steps are due at the same server time.
        for (int stepCount = 0; stepCount < 8; stepCount++)
        {
            if (!_scheduler.TryDequeueState(
                    serverTime,
                    condition => _services.EvaluateConditionState(_controller, condition, serverTime),
                    ability => _services.CanScheduleAbility(_controller, ability),
                    out AbilitySchedulerCommand command))
            {
                break;
            }

            switch (command.Kind)
            {
                case AbilitySchedulerCommandKind.BeginTelegraph:
                    // If no target can be chosen, or the services refuse to begin, the scheduler
                    // is told to drop the active ability.
                    if (!TryBegin(command))
                    {
                        _scheduler.RejectActive(serverTime);
                    }
                    break;
                case AbilitySchedulerCommandKind.Resolve:
                    _services.ResolveScheduledAbility(_controller, command, _activeGeometry, _activeTarget, _activeFollowsTarget, _eligiblePlayers, _combat);
                    break;
                case AbilitySchedulerCommandKind.BeginRecovery:
                    _services.TryBeginAbilityRecovery(_controller);
                    break;
                // On completion, leftover combat actions are cancelled and per-ability resources
                // freed before the target state is cleared for the next ability.
                case AbilitySchedulerCommandKind.Complete:
                    _services.TryCompleteScheduledAbility(_controller);
                    _combat.CancelAll();
                    _services.CleanupAbilityResources(_controller.EncounterId, command.Ability.Id);
                    ClearActiveTarget();
                    break;
            }
        }
    }

    internal void CancelTerminal(string reason)
    {
        if (_disposed)
        {
            return;
        }

        // Uses time 0 because a terminal cancel does not reschedule anything.
        BossAbilityDefinition? activeDefinition = _scheduler.Cancel(true, 0);
        EncounterAbilitySnapshot? activeSnapshot = _controller.EncounterState?.ActiveAbility;
        // Schedules are released first, so the boss's global budget is returned even if later
        // cleanup throws.
        ReleaseSchedules();
        _combat.CancelAll();
        _telegraph.Hide();
        CleanupTransientPresentation();
        // Only the server reports the cancellation, and only for a non-terminal snapshot. Resource
        // cleanup still runs on any peer.
        if (InstanceFinder.IsServerStarted && activeSnapshot is not null && !activeSnapshot.IsTerminal)
        {
            _services.TryCancelScheduledAbility(_controller, reason);
        }

        if (activeSnapshot is not null)
        {
            _services.CleanupAbilityResources(_controller.EncounterId, activeSnapshot.AbilityId);
        }

        if (activeDefinition is not null && !string.Equals(activeDefinition.Id, activeSnapshot?.AbilityId, StringComparison.Ordinal))
        {
            _services.CleanupAbilityResources(_controller.EncounterId, activeDefinition.Id);
        }

        ClearActiveTarget();
    }

    internal void InterruptForStagger(double serverTime)
    {
        if (_disposed || !InstanceFinder.IsServerStarted)
        {
            return;
        }

        EncounterAbilitySnapshot? activeSnapshot = _controller.EncounterState?.ActiveAbility;
        // Unlike CancelTerminal, stagger only rejects the active ability and keeps the schedules,
        // so the boss can resume after stagger.
        _scheduler.RejectActive(serverTime);
        _combat.CancelAll();
        _telegraph.Hide();
        CleanupTransientPresentation();
        if (activeSnapshot is not null && !activeSnapshot.IsTerminal)
        {
            _services.TryCancelScheduledAbility(_controller, "The boss entered stagger.");
        }

        if (activeSnapshot is not null)
        {
            _services.CleanupAbilityResources(_controller.EncounterId, activeSnapshot.AbilityId);
        }

        ClearActiveTarget();
    }

    internal void ApplyPresentation(EncounterAbilitySnapshot? previous, EncounterAbilitySnapshot? current, bool authoritative, double serverTime)
    {
        if (_disposed)
        {
            return;
        }

        // A null snapshot clears the whole presentation and resets the presentable marker, so no
        // replicated resolution can play.
        if (current is null)
        {
            _presentationSnapshot = null;
            _presentableSequence = -1L;
            _telegraph.Hide();
            CleanupTransientPresentation();
            ClearActiveTarget();
            return;
        }

        _presentationSnapshot = current;
        // Telegraph setup happens once per sequence: the first Telegraphing snapshot with a new
        // sequence, a known definition and geometry that can be built.
        if (current.State == EncounterAbilityState.Telegraphing
            && current.Sequence != previous?.Sequence
            && _definitions.TryGetValue(current.AbilityId, out BossAbilityDefinition? definition)
            && ResolvedAbilityGeometry.TryCreate(current, out ResolvedAbilityGeometry geometry))
        {
            _activeGeometry = geometry;
            _activeTarget = current.Target;
            _activeFollowsTarget = !definition.TargetSelector.LockPositionAtTelegraph;
            // A non-authoritative peer counts as fresh only while at least the minimum lead time
            // remains. Example: resolve at 10.0 with a 0.5 lead is fresh until serverTime 9.5.
            bool fresh = authoritative || serverTime <= current.ResolveServerTime - _services.Options.MinimumTelegraphLeadTimeSeconds;
            if (InstanceFinder.IsClientStarted && fresh)
            {
                // An authoritative peer starts the telegraph at its scheduled time, while a late
                // client starts it from now.
                _telegraph.Show(definition.Telegraph, geometry, current.TelegraphServerTime, current.ResolveServerTime, authoritative ? current.TelegraphServerTime : serverTime);
                // Records that this sequence was shown, which allows TickReplicatedPresentation to
                // play its resolution.
                _presentableSequence = current.Sequence;
            }

            // The watermark advances before the spawn-event check. If that event is not yet
            // published, the started event for this sequence is skipped for good.
            if ((authoritative || fresh) && TryAdvance(ref _lastStartedEventSequence, current.Sequence) && _controller.SpawnEventPublished)
            {
                BossEvents.RaiseAbilityStarted(_controller.Handle, current, authoritative);
            }
        }

        // The telegraph is only visible while the snapshot is Telegraphing.
        if (current.State != EncounterAbilityState.Telegraphing)
        {
            _telegraph.Hide();
        }

        if (current.IsTerminal)
        {
            CleanupTransientPresentation();
            _services.CleanupAbilityResources(_controller.EncounterId, current.AbilityId);
            ClearActiveTarget();
        }

        // Resolved and Recovering both count, but the watermark raises the event once. A
        // non-authoritative peer reports resolution only for a sequence whose start it raised.
        if ((current.State == EncounterAbilityState.Resolved || current.State == EncounterAbilityState.Recovering)
            && previous is not null
            && (authoritative || _lastStartedEventSequence == current.Sequence)
            && TryAdvance(ref _lastResolvedEventSequence, current.Sequence)
            && _controller.SpawnEventPublished)
        {
            BossEvents.RaiseAbilityResolved(_controller.Handle, current, authoritative);
        }

        // Cancelled follows the same rule, so a client that joined mid-ability does not report a
        // cancellation it never saw start.
        if (current.State == EncounterAbilityState.Cancelled
            && previous is not null
            && (authoritative || _lastStartedEventSequence == current.Sequence)
            && TryAdvance(ref _lastCancelledEventSequence, current.Sequence)
            && _controller.SpawnEventPublished)
        {
            BossEvents.RaiseAbilityCancelled(_controller.Handle, current, authoritative);
        }
    }

    private bool TryBegin(AbilitySchedulerCommand command)
    {
        // The boss itself is a candidate so that Self selectors can target it.
        var bossEntity = new AbilityTargetCandidate(
            _controller.EncounterId,
            _controller.NetworkObject.ObjectId,
            _controller.transform.position,
            _controller.Creature);
        AbilityPlayerCapture playerCapture = GameAbilityTargetSource.CapturePlayers(message => _services.Warning(message));
        IReadOnlyList<AbilityTargetCandidate> players = playerCapture.EligibleCandidates;
        // Selection is keyed by seed, phase id, ability id and attempt ordinal, so the same inputs
        // pick the same target.
        if (!DeterministicAbilityTargetResolver.TrySelect(
                command.Ability.TargetSelector,
                bossEntity,
                players,
                _controller.DeterministicSeed,
                _scheduler.ActivePhaseId,
                command.Ability.Id,
                command.AttemptOrdinal,
                out AbilityTargetSelection selection))
        {
            // The failure reason is rebuilt from the player capture only for the warning, and
            // TryBegin returns false.
            AbilityTargetFailureDiagnostic diagnostic = DeterministicAbilityTargetResolver.DiagnoseFailure(
                command.Ability.TargetSelector,
                bossEntity,
                playerCapture);
            _services.Warning($"Ability '{command.Ability.Id}' skipped: {diagnostic.Message}.");
            return false;
        }

        // Geometry is built around the locked selection position. RetargetPresentation may rebuild
        // it later while the ability follows its target.
        _activeGeometry = ResolvedAbilityGeometry.Create(command.Ability.Geometry, _controller.transform, selection.LockedPosition, command.Ability.TargetSelector.Kind);
        _activeTarget = selection.Candidate.ToReference();
        // Keeps only candidates backed by a game Player object. This list is what the Resolve
        // command passes on.
        var eligiblePlayers = new List<global::Player>(players.Count);
        foreach (AbilityTargetCandidate candidate in players)
        {
            if (candidate.RuntimeEntity is global::Player player)
            {
                eligiblePlayers.Add(player);
            }
        }
        _eligiblePlayers = eligiblePlayers;
        _activeFollowsTarget = !command.Ability.TargetSelector.LockPositionAtTelegraph;
        // The service's answer decides success. Fields set above stay set even when it refuses.
        return _services.TryBeginScheduledAbility(_controller, command, _activeGeometry, _activeTarget);
    }

    private void RetargetPresentation(double serverTime)
    {
        // Runs only while the active ability follows its target and its definition is known.
        if (!_activeFollowsTarget || _presentationSnapshot is null || !_definitions.TryGetValue(_presentationSnapshot.AbilityId, out BossAbilityDefinition? definition))
        {
            return;
        }

        // Following stops once serverTime is inside the lock window before resolve, with a 1e-6
        // tolerance. Example: resolve at 10 with a 0.5 lock stops following at 9.5. A zero or
        // negative lock never stops it here.
        double lockWindow = Math.Max(0.0, definition.TargetSelector.LockBeforeResolveSeconds);
        if (lockWindow > 0.0 && serverTime + 0.000001 >= _presentationSnapshot.ResolveServerTime - lockWindow)
        {
            _activeFollowsTarget = false;
            return;
        }

        Vector3 anchor;
        // Self abilities anchor on the boss's current position, not on a player.
        if (definition.TargetSelector.Kind == BossTargetSelectorKind.Self)
        {
            anchor = _controller.transform.position;
        }
        else if (_activeTarget is null ||
                 !PlayerCombatAnchorAdapter.TryGetPosition(GameAbilityTargetSource.ResolvePlayer(_activeTarget, false), out anchor))
        {
            return;
        }

        // The rebuilt geometry also replaces what the server will pass on Resolve.
        _activeGeometry = ResolvedAbilityGeometry.Create(definition.Geometry, _controller.transform, anchor, definition.TargetSelector.Kind);
        _telegraph.UpdateGeometry(_activeGeometry);
    }

    private void TickReplicatedPresentation(double serverTime)
    {
        if (!InstanceFinder.IsClientStarted)
        {
            return;
        }

        EncounterAbilitySnapshot? snapshot = _presentationSnapshot;
        // Plays the resolution presentation at most once per sequence, and only for a telegraph
        // this client showed. It runs once local time reaches ResolveServerTime, up to
        // ResolveEndServerTime plus 1e-6, even if the snapshot is still Telegraphing.
        if (snapshot is null ||
            snapshot.State != EncounterAbilityState.Telegraphing ||
            serverTime < snapshot.ResolveServerTime ||
            serverTime > snapshot.ResolveEndServerTime + 0.000001 ||
            _presentableSequence != snapshot.Sequence ||
            !TryAdvance(ref _lastPresentedResolutionSequence, snapshot.Sequence) ||
            !_definitions.TryGetValue(snapshot.AbilityId, out BossAbilityDefinition? definition))
        {
            return;
        }

        // Undoes any earlier presentation before adding the new callbacks, so only one set of
        // transient objects exists at a time.
        CleanupTransientPresentation();
        _presentationCleanup.AddRange(_services.ExecuteReplicatedAbilityPresentation(_controller, definition, _activeGeometry));
    }

    private void CleanupTransientPresentation()
    {
        // Runs callbacks from last to first. Each failure is only logged, so the remaining
        // callbacks still run, and the list is always emptied afterwards.
        for (int index = _presentationCleanup.Count - 1; index >= 0; index--)
        {
            try
            {
                _presentationCleanup[index]();
            }
            catch (Exception exception)
            {
                _services.Warning($"Ability presentation cleanup failed: {exception.Message}");
            }
        }

        _presentationCleanup.Clear();
    }

    /// <summary>
    /// Leaves _activeGeometry as it is; only target, follow flag and eligible players are reset.
    /// </summary>
    private void ClearActiveTarget()
    {
        _activeTarget = null;
        _activeFollowsTarget = false;
        _eligiblePlayers = Array.Empty<global::Player>();
    }

    /// <summary>
    /// Accepts only a strictly higher sequence. Example: with the watermark at 5, sequence 5
    /// returns false, and 6 returns true and sets the watermark to 6.
    /// </summary>
    private static bool TryAdvance(ref long highWatermark, long sequence)
    {
        if (sequence <= highWatermark)
        {
            return false;
        }

        highWatermark = sequence;
        return true;
    }

    private void IndexDefinitions(IReadOnlyList<BossAbilityDefinition> definitions)
    {
        foreach (BossAbilityDefinition definition in definitions)
        {
            // Null entries are skipped, and for duplicate ids the first definition is kept.
            if (definition is not null && !_definitions.ContainsKey(definition.Id))
            {
                _definitions.Add(definition.Id, definition);
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // CancelTerminal must run before _disposed is set, because it returns early once disposed.
        CancelTerminal("The encounter runtime was disposed.");
        _disposed = true;
        _telegraph.Dispose();
        CleanupTransientPresentation();
        // Does nothing if CancelTerminal already released the schedules.
        ReleaseSchedules();
        _definitions.Clear();
    }

    internal void ResetClientPresentation()
    {
        if (_disposed)
        {
            return;
        }

        // Clearing the presentable marker blocks replicated resolution until
        // ResumeClientPresentation shows the telegraph again.
        _presentableSequence = -1L;
        _telegraph.Dispose();
        CleanupTransientPresentation();
    }

    internal void ResumeClientPresentation(double serverTime)
    {
        EncounterAbilitySnapshot? snapshot = _presentationSnapshot;
        // The telegraph is resumed only if at least the minimum lead time remains before resolve.
        // It reuses the stored geometry.
        if (_disposed
            || !InstanceFinder.IsClientStarted
            || snapshot is null
            || snapshot.State != EncounterAbilityState.Telegraphing
            || serverTime > snapshot.ResolveServerTime - _services.Options.MinimumTelegraphLeadTimeSeconds
            || !_definitions.TryGetValue(snapshot.AbilityId, out BossAbilityDefinition? definition))
        {
            return;
        }

        _telegraph.Show(definition.Telegraph, _activeGeometry, snapshot.TelegraphServerTime, snapshot.ResolveServerTime, serverTime);
        _presentableSequence = snapshot.Sequence;
    }

    internal void DisposeForSessionStop()
    {
        if (_disposed)
        {
            return;
        }

        // Marks the runtime disposed first and never asks the services to cancel the ability. Only
        // local state, combat actions, telegraph and schedules are cleared.
        _disposed = true;
        _scheduler.Cancel(true, 0);
        _combat.ClearForSessionStop();
        _presentationSnapshot = null;
        _presentableSequence = -1L;
        _telegraph.Dispose();
        CleanupTransientPresentation();
        ReleaseSchedules();
        ClearActiveTarget();
        _definitions.Clear();
    }

    private void ReleaseSchedules()
    {
        if (_schedulesReleased)
        {
            return;
        }

        _schedulesReleased = true;
        _services.ReleaseAbilitySchedules(this);
    }
}
