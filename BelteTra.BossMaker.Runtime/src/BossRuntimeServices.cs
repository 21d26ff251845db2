/*
 * Hosts the server-side boss runtime: it registers boss definitions as FishNet prefabs, spawns and
 * tracks encounters, and answers handle and hook-state lookups. The constructor wires the adapters
 * and publishes this instance to the static entry points. Initialize must run once the game
 * registries and a NetworkManager exist; it seals the registry, builds the network manifest and
 * starts the protocol. Register and TrySpawn then read the shared state it leaves behind: the
 * readiness flag, the initialization error text, the prepared-prefab table and the protocol
 * service. Spawned encounters are keyed by encounter ID in the live table and by creature in the
 * instance table.
 */
using BepInEx;
using BepInEx.Bootstrap;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Scened;
using FishNet.Managing.Server;
using FishNet.Object;
using HarmonyLib;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    internal sealed partial class BossRuntimeServices : IBossRegistrationRuntime, IBossSpawnRuntime, IBossInstanceRuntime, IBossHookRuntime, IDisposable, IBossDebugSpawnRuntime
    {
        /// <summary>
        /// Coordinate bound quoted in the spawn validation message, so a request placed at x =
        /// 2000000 is reported against ±1000000.
        /// </summary>
        private const float MaximumWorldCoordinate = 1000000f;
        private const float MaximumVisualScaleMagnitude = 1000f;
        private readonly IBossLogger _log;
        private readonly GameCompatibilityGuard _compatibility;
        private readonly IGameRegistryAdapter _gameRegistry;
        private readonly GameBossTemplateDiscovery _discovery;
        private readonly ICreatureStatsAdapter _stats;
        private readonly IVanillaCorpseValueAdapter _corpseValue;
        private readonly BossPrefabFactory _factory;
        private readonly INetworkSpawnAdapter _spawn;
        private readonly GameBossRewardSpawner _rewards;
        private readonly FallbackBossBarAdapter _bossBar;
        private readonly EncounterOwnershipRegistry _ownership;
        private readonly SpawnPlacementResolver _placement;
        /// <summary>
        /// Stays null until Initialize runs; Register treats null as "FishNet prefab registries are
        /// unavailable".
        /// </summary>
        private INetworkPrefabRegistry? _networkPrefabs;
        /// <summary>
        /// Created in Initialize; every use is null-guarded, so combat and hook calls made before
        /// initialization see no protocol rather than throwing.
        /// </summary>
        private BossNetworkProtocolService? _networkProtocol;
        private int _encounterSequence;
        /// <summary>
        /// Holds encounter reservations by ID and idempotency key; TrySpawn reserves here before
        /// any network spawn happens.
        /// </summary>
        private readonly EncounterReservationTable _encounterReservations = new EncounterReservationTable();
        /// <summary>
        /// Registered prefabs keyed by boss ID with ordinal comparison; Register adds to it and
        /// TrySpawn requires an entry before spawning.
        /// </summary>
        private readonly Dictionary<string, PreparedBossPrefab> _prepared = new Dictionary<string, PreparedBossPrefab>(StringComparer.Ordinal);
        /// <summary>
        /// Maps each spawned creature to its controller; the active-boss limit, the All listing and
        /// the TryGet fallback all scan these values.
        /// </summary>
        private readonly Dictionary<global::Creature, BossRuntimeController> _instances = new Dictionary<global::Creature, BossRuntimeController>();
        /// <summary>
        /// Encounters by encounter ID; an entry is added before the network spawn, so an encounter
        /// can be listed while its controller is still null or not yet published.
        /// </summary>
        private readonly Dictionary<string, LiveEncounter> _liveEncounters = new Dictionary<string, LiveEncounter>(StringComparer.Ordinal);
        private readonly Dictionary<BossRuntimeController, BossAbilityRuntime> _abilityRuntimes = new Dictionary<BossRuntimeController, BossAbilityRuntime>();
        private readonly Dictionary<BossRuntimeController, BossReactiveConditionRuntime> _conditionRuntimes = new Dictionary<BossRuntimeController, BossReactiveConditionRuntime>();
        private readonly Dictionary<BossRuntimeController, BossStatModifierRuntime> _modifierRuntimes = new Dictionary<BossRuntimeController, BossStatModifierRuntime>();
        private readonly Dictionary<string, HookRuntimeEntry> _hookRuntimes = new Dictionary<string, HookRuntimeEntry>(StringComparer.Ordinal);
        private readonly Dictionary<BossRuntimeController, HashSet<string>> _completedActionResults = new Dictionary<BossRuntimeController, HashSet<string>>();
        private readonly Dictionary<BossAbilityRuntime, int> _abilityScheduleReservations = new Dictionary<BossAbilityRuntime, int>();
        /// <summary>
        /// Despawn tombstones keyed by encounter ID with ordinal comparison.
        /// </summary>
        private readonly Dictionary<string, DespawnTombstone> _despawnTombstones = new Dictionary<string, DespawnTombstone>(StringComparer.Ordinal);
        /// <summary>
        /// An empty string means no error; once it is set, Register and TrySpawn return it as their
        /// failure message.
        /// </summary>
        private string _initializationError = "";
        /// <summary>
        /// While this is non-empty, TrySpawn refuses every request with this message before looking
        /// at the request itself.
        /// </summary>
        private string _spawnRollbackError = "";
        /// <summary>
        /// Identity-only object handed to each new LiveEncounter when TrySpawn creates it.
        /// </summary>
        private object _encounterSessionToken = new object();
        /// <summary>
        /// Captured during field initialization, so it records the thread that constructed the
        /// services.
        /// </summary>
        private readonly int _debugSpawnMainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
        private BossDebugSpawnExecutor? _debugSpawnExecutor;
        /// <summary>
        /// While this is set and living-record loading is not complete, TrySpawn refuses new
        /// spawns.
        /// </summary>
        private global::SaveManager.ServerSaveObject? _loadingPersistenceWorld;
        private BossNativeSaveBridge.WorldContext? _persistenceWorld;
        private readonly List<BossSaveJsonValue> _unresolvedLivingRecords = new List<BossSaveJsonValue>();
        private readonly List<BossLivingCheckpoint> _pendingLivingRecords = new List<BossLivingCheckpoint>();
        private readonly HashSet<string> _restoredSpecimens = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _restoringMinionChildren = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<BossRuntimeController, RestoredMinionTransaction> _restoredMinionTransactions = new Dictionary<BossRuntimeController, RestoredMinionTransaction>();
        private readonly HashSet<BossPersistentItem> _persistentItems = new HashSet<BossPersistentItem>();
        private bool _nativePersistenceLoadCompleted;
        private bool _livingPersistenceLoadCompleted;
        /// <summary>
        /// Filled in Initialize from the manifest: boss ID mapped to its definition digest.
        /// </summary>
        private readonly Dictionary<string, string> _persistenceDigests = new Dictionary<string, string>(StringComparer.Ordinal);
        private double _persistenceTimeOffset;
        private double? _persistenceFrozenTime;
        private BossSaveJsonObject? _unresolvedOrphanMinions;
        private bool _hasSessionDefinitionOverride;

        /// <summary>
        /// Returns false when the protocol has not been created yet, so an unverified or early peer
        /// is never treated as verified.
        /// </summary>
        internal bool IsCombatPeerVerified(NetworkConnection sender)
        {
            return _networkProtocol?.IsCombatPeerVerified(sender) ?? false;
        }

        /// <summary>
        /// Forwards an authoritative hit to the protocol for publication; before Initialize it does
        /// nothing.
        /// </summary>
        internal void NotifyAuthoritativeHit(global::Creature creature, global::Player attacker, int previousHealth, int currentHealth, Vector3 hitPoint, int requestedDamage, long sequence)
        {
            _networkProtocol?.PublishCombatHit(creature, attacker, previousHealth, currentHealth, hitPoint, requestedDamage, sequence);
        }

        /// <summary>
        /// Builds every adapter in dependency order: the registry feeds template discovery and
        /// rewards, and the stats adapter feeds the prefab factory. It then exposes this instance
        /// through BossRuntimeContext.Current, so a later construction takes over that pointer.
        /// </summary>
        internal BossRuntimeServices(BossMakerOptions options, IBossLogger log)
        {
            Options = options;
            _log = log;
            _compatibility = new GameCompatibilityGuard(options.AllowUnknownGameBuild);
            _gameRegistry = new GameRegistryAdapter(log);
            _discovery = new GameBossTemplateDiscovery(_gameRegistry);
            _stats = new VerifiedCreatureStatsAdapter();
            _corpseValue = new VanillaCorpseValueAdapter(null);
            _factory = new BossPrefabFactory(_stats, new VanillaCreatureDeathAdapter(), log);
            _spawn = new FishNetSpawnAdapter();
            // One item adapter is shared by the reward spawner and the optional MoreItem provider
            // registration.
            GameItemSpawnAdapter gameItems = new GameItemSpawnAdapter();
            _rewards = new GameBossRewardSpawner(_gameRegistry, gameItems);
            MoreItemApiRewardProvider.TryRegister(gameItems, log);
            _bossBar = new FallbackBossBarAdapter(options.EnableFallbackBossBar);
            _ownership = new EncounterOwnershipRegistry(log, options.MaximumOwnedMinionsGlobal, options.MaximumOwnedHazardsGlobal);
            _placement = new SpawnPlacementResolver(new UnitySpawnPlacementWorld());
            // Minion defeats reported by the ownership registry are routed back into this
            // instance.
            _ownership.MinionDefeated += OnOwnedMinionDefeated;
            BossRuntimeContext.Current = this;
            BossInstances.AttachRuntime(this);
            BossHookBridge.AttachRuntime(this);
        }

        /// <summary>
        /// Set by Initialize, FailInitialization or CompleteCompatibilityBlock; it means
        /// initialization has finished, not that it succeeded.
        /// </summary>
        public bool IsReady { get; private set; }
        internal BossMakerOptions Options { get; }
        internal string CompatibilityMessage => _compatibility.Message;
        internal bool CompatibilityBlocksInitialization => !_compatibility.CanBuildPrefabs;
        /// <summary>
        /// Lists only spawned controllers whose spawn event was published, sorted ordinally by
        /// encounter ID so the order is stable. ToArray takes a copy, so later spawns or despawns
        /// do not change a list already returned.
        /// </summary>
        public IReadOnlyList<BossInstanceHandle> All => _instances.Values
            .Where(value => value != null && value.IsSpawned && value.SpawnEventPublished)
            .OrderBy(value => value.EncounterId, StringComparer.Ordinal)
            .Select(value => value.Handle)
            .ToArray();

        /// <summary>
        /// True only when the game registries are ready and FishNet has a NetworkManager.
        /// </summary>
        internal bool CanInitialize
        {
            get
            {
                if (!_gameRegistry.IsReady) return false;
                // Any exception from the FishNet lookup counts as not ready rather than escaping
                // to the caller.
                try { return FishNet.InstanceFinder.NetworkManager != null; } catch { return false; }
            }
        }

        /// <summary>
        /// Runs once; repeat calls return at the IsReady check. Templates are discovered and the
        /// protocol is hooked up before the registry is sealed, and the manifest is then built from
        /// _prepared. If the protocol fails to start, IsReady stays true and the error text makes
        /// every later Register and TrySpawn fail with that message.
        /// </summary>
        internal void Initialize(NetworkManager networkManager)
        {
            if (IsReady) return;
            IReadOnlyList<BossTemplateDescriptor> templates = _discovery.Discover();
            BossTemplateCatalog.ReplaceAll(templates);
            _networkPrefabs = new FishNetPrefabRegistry(networkManager);
            // The protocol reads the initialization error through a delegate, so it always sees
            // the current text, including failures set after construction.
            _networkProtocol = new BossNetworkProtocolService(networkManager, _log, TryApplySessionDefinitions, () => _initializationError);
            _networkProtocol.SnapshotReceived += ApplyReplicatedSnapshot;
            _networkProtocol.ServerSessionStopped += HandleServerSessionStopped;
            _networkProtocol.ClientSessionStopped += HandleClientSessionStopped;
            _networkProtocol.ClientSessionStarted += HandleClientSessionStarted;
            IsReady = true;
            _log.Info($"Discovered {templates.Count} vanilla creature templates.");
            // Dumping the prefab collections is diagnostic only; an exception is logged and
            // initialization carries on.
            if (Options.DumpNetworkPrefabCollections)
            {
                try { _log.Info("FishNet prefab collections:\n" + _networkPrefabs.DumpCollections()); }
                catch (Exception exception) { _log.Error(exception, "Could not dump FishNet prefab collections; initialization will continue."); }
            }
            // The registry is sealed before the manifest is created, so the manifest reflects a
            // fixed set of definitions.
            BossRegistry.MarkReadyAndSeal();
            var manifest = BossSessionManifestFactory.Create(_compatibility.ActualMvid, _prepared, _log);
            if (AbilityTelegraphPresenter.TryWarmUpShader(out string telegraphMessage))
                _log.Debug(telegraphMessage);
            else
                _log.Warning(telegraphMessage);
            // Each mapping records its definition digest for persistence, and its FishNet
            // collection and prefab IDs are logged as "-" when absent.
            foreach (BossRuntimeMappingDescriptor mapping in manifest.Mappings)
            {
                _persistenceDigests[mapping.BossId] = mapping.DefinitionDigest;
                _log.Info($"Manifest boss '{mapping.BossId}': state={mapping.RegistrationState}, " +
                    $"definition={mapping.DefinitionDigest}, " +
                    $"FishNet={(mapping.CollectionId?.ToString() ?? "-")}:{(mapping.PrefabId?.ToString() ?? "-")}, " +
                    $"asset={mapping.AssetVerificationStatus}.");
            }
            // On failure the method returns before BossSessionSettings.UpdateRuntime is assigned,
            // so local settings updates stay unhooked.
            if (!_networkProtocol.TryStart(manifest, out string startProblem))
            {
                _initializationError = "BossMakerAPI network protocol failed to start: " + startProblem;
                _log.Error(_initializationError);
                return;
            }
            BossSessionSettings.UpdateRuntime = _networkProtocol.TryUpdateLocalSettings;
            _log.Info("Network manifest ready: " + manifest.CanonicalDigest + ".");
        }

        /// <summary>
        /// Marks the runtime ready with an error, so Register reports this message instead of "not
        /// ready", and seals the registry so no definitions are accepted later.
        /// </summary>
        internal void FailInitialization(string message)
        {
            _initializationError = message;
            IsReady = true;
            BossRegistry.MarkReadyAndSeal();
        }

        /// <summary>
        /// Leaves an empty template catalog and seals the registry. Register then reaches the
        /// compatibility check and returns Incompatible, because the error text stays empty.
        /// </summary>
        internal void CompleteCompatibilityBlock()
        {
            if (IsReady) return;
            BossTemplateCatalog.ReplaceAll(Array.Empty<BossTemplateDescriptor>());
            IsReady = true;
            BossRegistry.MarkReadyAndSeal();
        }

        /// <summary>
        /// The guards run in a fixed order: errors, readiness, configuration, compatibility,
        /// FishNet state, template, catch trigger, persistence and rewards. The prefab is built and
        /// gated only after all of them pass. Each failure after the build destroys the prepared
        /// prefab, so no half-registered prefab is left behind.
        /// </summary>
        public BossRegistrationAttempt Register(BossDefinition definition)
        {
            // The initialization error comes first, so a failed Initialize is reported with its
            // own message even though IsReady is true.
            if (_initializationError.Length > 0) return BossRegistrationAttempt.Failed(_initializationError);
            if (!IsReady) return BossRegistrationAttempt.Failed("Game registries are not ready.");
            if (!Options.EnableBossMaker) return BossRegistrationAttempt.Failed("BossMakerAPI is disabled by configuration.");
            if (!_compatibility.CanBuildPrefabs) return BossRegistrationAttempt.Incompatible(_compatibility.Message);
            if (_networkPrefabs == null) return BossRegistrationAttempt.Failed("FishNet prefab registries are unavailable.");
            // Once a FishNet session has started, no new prefab is added to the collections.
            if (_networkPrefabs.IsSessionStarted) return BossRegistrationAttempt.Failed("Registration is closed because a FishNet session already started.");
            if (!_discovery.Templates.TryGetValue(definition.Template, out global::Creature? template))
                return BossRegistrationAttempt.Failed("Template '" + definition.Template + "' was not discovered.");
            if (!BossCatchTriggerRuntime.CanRegister(definition, out string catchTriggerMessage))
                return BossRegistrationAttempt.Failed(catchTriggerMessage);
            // Any mode other than None needs an audited build. The unknown-build override
            // does not lift this.
            if (definition.Persistence.Mode != BossPersistenceMode.None)
            {
                // This gate does not depend on the AllowUnknownGameBuild option passed to the
                // compatibility guard.
                if (!BossNativeSaveBridge.IsAuditedPersistenceBuild)
                    return BossRegistrationAttempt.Incompatible(
                        "Boss persistence requires an exact audited 1.0.11, 1.0.12, 1.1.2 or 1.1.3 build; the unknown-build override cannot enable unaudited save hooks.");
                if (!CanPersistDefinitionPresentation(definition, out string presentationMessage))
                    return BossRegistrationAttempt.Failed(presentationMessage);
            }
            foreach (BossRewardDefinition reward in definition.Rewards)
                if (!_rewards.CanHandle(reward, out string problem)) return BossRegistrationAttempt.Failed(problem);
            // A build reported as successful but with a null result is still treated as a failure
            // with the build message.
            if (!_factory.TryBuild(definition, template!, out PreparedBossPrefab? prepared, out string buildProblem) || prepared == null)
                return BossRegistrationAttempt.Failed(buildProblem);
            string gateProblem = "network protocol is unavailable";
            // The content gate goes onto the prefab before FishNet registration, so a registered
            // prefab always carries it.
            if (_networkProtocol == null || !_networkProtocol.TryInstallManifestGate(prepared.NetworkObject, out gateProblem))
            {
                BossPrefabFactory.Destroy(prepared);
                return BossRegistrationAttempt.Failed("Could not install the fail-closed content gate on the FishNet prefab: " + gateProblem);
            }
            if (!_networkPrefabs.TryRegister(definition.Id, prepared.NetworkObject, out ushort collectionId, out string networkProblem))
            {
                BossPrefabFactory.Destroy(prepared);
                return BossRegistrationAttempt.Failed(networkProblem);
            }
            // The commit runs inside try: Dictionary.Add throws on a duplicate boss ID, and that
            // path rolls back the FishNet collection and destroys the prefab.
            prepared.CollectionId = collectionId;
            try
            {
                _prepared.Add(definition.Id, prepared);
                _log.Info($"Registered boss '{definition.Id}' from template '{definition.Template}' as FishNet {collectionId}:0.");
                return BossRegistrationAttempt.Registered($"Registered as FishNet collection {collectionId}, prefab 0.");
            }
            catch (Exception exception)
            {
                _networkPrefabs.Rollback(collectionId);
                BossPrefabFactory.Destroy(prepared);
                return BossRegistrationAttempt.Failed("Final registry commit failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Cheap request checks run first; the encounter is then reserved and listed as pending
        /// before any network spawn. After that, every failure goes through FailReservedSpawn with
        /// the pending encounter. After the FishNet spawn, the encounter gets its network ID, moves
        /// to Active, initializes and commits its first publication, and success is reported only
        /// if it is still usable after the public callbacks.
        /// </summary>
        public BossSpawnResult TrySpawn(BossSpawnRequest request)
        {
            const float maximumIntroductionGraceSeconds = 30f;
            // Spawning waits until saved living encounters for the loading world are restored.
            if (_loadingPersistenceWorld != null && !_livingPersistenceLoadCompleted)
                return BossSpawnResult.Failed(BossSpawnFailureReason.RuntimeUnavailable,
                    "Saved encounter restoration is still preparing this world.");
            if (!Options.EnableBossMaker) return BossSpawnResult.Failed(BossSpawnFailureReason.RuntimeUnavailable, "BossMakerAPI is disabled.");
            if (!_spawn.IsServer) return BossSpawnResult.Failed(BossSpawnFailureReason.AuthorityRequired, "Only the server or host may spawn a boss.");
            if (_initializationError.Length > 0) return BossSpawnResult.Failed(BossSpawnFailureReason.RuntimeUnavailable, _initializationError);
            if (_spawnRollbackError.Length != 0) return BossSpawnResult.Failed(BossSpawnFailureReason.RuntimeUnavailable, _spawnRollbackError);
            // The failure reason separates a manifest content mismatch from a protocol that is
            // simply unavailable.
            if (_networkProtocol == null || !_networkProtocol.CanSpawn)
                return BossSpawnResult.Failed(_networkProtocol != null && _networkProtocol.HasContentMismatch
                    ? BossSpawnFailureReason.ManifestContentMismatch : BossSpawnFailureReason.RuntimeUnavailable,
                    _networkProtocol?.SpawnBlockMessage ?? "BossMakerAPI network manifest protocol is unavailable.");
            if (string.IsNullOrWhiteSpace(request.BossId)) return BossSpawnResult.Failed(BossSpawnFailureReason.InvalidRequest, "BossId is required.");
            if (!BossDefinitionValidator.IsValidBossId(request.BossId))
                return BossSpawnResult.Failed(BossSpawnFailureReason.InvalidRequest, "BossId is not a normalized namespaced ID.");
            if (!BossSpawnRequestPolicy.IsValidIntroductionGrace(request.IntroductionGraceSeconds))
                return BossSpawnResult.Failed(BossSpawnFailureReason.InvalidRequest,
                    $"IntroductionGraceSeconds must be finite and between 0 and {maximumIntroductionGraceSeconds}.");
            // The rotation is normalized here, and the normalized value is what gets spawned and
            // compared on idempotent replays.
            if (!IsFinite(request.Position) || !IsWithinWorldBounds(request.Position) || !TryNormalize(request.Rotation, out Quaternion rotation))
                return BossSpawnResult.Failed(BossSpawnFailureReason.InvalidRequest,
                    $"Position must be finite within ±{MaximumWorldCoordinate} and Rotation must be finite and non-zero.");
            if (!BossRegistry.TryGetCommitted(request.BossId, out BossDefinition? definition)) return BossSpawnResult.Failed(BossSpawnFailureReason.InvalidRequest, $"Boss '{request.BossId}' is unknown.");
            if (!definition!.Live || !_prepared.TryGetValue(request.BossId, out PreparedBossPrefab? prepared))
                return BossSpawnResult.Failed(BossSpawnFailureReason.TemplateUnavailable, definition.FailureMessage.Length == 0 ? "Boss is not live." : definition.FailureMessage);
            // A blank encounter ID is generated from the boss ID, but a generated or supplied ID
            // goes through the same validator.
            string encounterId = string.IsNullOrWhiteSpace(request.EncounterId) ? AllocateGeneratedEncounterId(request.BossId) : request.EncounterId!;
            EncounterIdValidationResult encounterIdValidation = EncounterIdValidator.Validate(encounterId);
            if (!encounterIdValidation.IsValid)
                return BossSpawnResult.Failed(BossSpawnFailureReason.InvalidRequest, encounterIdValidation.Message);
            // Without an explicit seed, the encounter ID's FNV-1a hash is masked to 31 bits, so
            // the seed is never negative. For example, a hash of 0x80000005 gives 5.
            int deterministicSeed = request.DeterministicSeed ??
                unchecked((int)(DeterministicIdentityAllocator.Fnv1A(encounterId) & 0x7FFFFFFF));
            // The key defaults to the encounter ID, so a retry that repeats the encounter ID
            // without a key uses the same key.
            string idempotencyKey = request.IdempotencyKey ?? encounterId;
            EncounterReservationResult reservation = _encounterReservations.Reserve(
                encounterId, request.BossId, deterministicSeed, idempotencyKey,
                CurrentServerTick, CurrentServerTime, null);
            // A key conflict is reported as the caller's error. Any other reservation failure is
            // reported as SpawnFailed.
            if (!reservation.Succeeded || reservation.Encounter == null)
                return BossSpawnResult.Failed(
                    reservation.Status == EncounterReservationStatus.Conflict
                        ? BossSpawnFailureReason.InvalidRequest
                        : BossSpawnFailureReason.SpawnFailed,
                    $"{reservation.Code}: {reservation.Message}");
            // A replay never spawns again. It returns the existing handle only when the original
            // spawn is committed, published, not aborting, not in Cleanup, and requested with the
            // same position, rotation and grace.
            if (reservation.IsIdempotent)
            {
                if (_liveEncounters.TryGetValue(encounterId, out LiveEncounter? existing) &&
                    existing.Controller != null && existing.Controller.IsSpawned)
                {
                    if (!existing.InitialPublication.IsCommitted || existing.Aborting ||
                        !existing.Controller.SpawnEventPublished)
                        return BossSpawnResult.Failed(BossSpawnFailureReason.SpawnFailed,
                            "The original spawn is still preparing or is being rolled back; it cannot be reported as successful.");
                    if (existing.State.Snapshot.Lifecycle == EncounterLifecycleState.Cleanup)
                        return BossSpawnResult.Failed(BossSpawnFailureReason.SpawnFailed,
                            "The idempotent encounter already completed; no second network spawn was attempted.");
                    if (!existing.MatchesRequest(request.Position, rotation, request.IntroductionGraceSeconds))
                        return BossSpawnResult.Failed(BossSpawnFailureReason.SpawnFailed,
                            "Idempotency key was reused with a different position, rotation, or introduction grace period.");
                    return BossSpawnResult.Succeeded(existing.Controller.Handle);
                }
                return BossSpawnResult.Failed(BossSpawnFailureReason.SpawnFailed,
                    $"{reservation.Code}: {reservation.Message} No second network spawn was attempted.");
            }
            // The pending encounter is listed before the limit checks, which is why those failures
            // go through FailReservedSpawn rather than returning directly.
            var pending = new LiveEncounter(reservation.Encounter, idempotencyKey,
                request.Position, rotation, request.IntroductionGraceSeconds, _encounterSessionToken);
            _liveEncounters.Add(encounterId, pending);
            // Counts alive, spawned controllers against the limit; with a limit of 3 and three
            // alive, a fourth request fails here.
            if (_instances.Values.Count(value => value != null && value.IsAlive && value.IsSpawned) >= Options.MaximumActiveCustomBosses)
                return FailReservedSpawn(pending, BossSpawnFailureReason.ActiveInstanceLimit,
                    $"Maximum active custom bosses ({Options.MaximumActiveCustomBosses}) reached.", null);
            // Bosses that use the vanilla BossManager are exclusive. The check looks at both the
            // global BossManager.Boss and any live controller whose BossType is not None.
            if (prepared.UsesVanillaBossManager &&
                (BossManager.Boss != null || _instances.Values.Any(value => value != null && value.IsAlive && value.IsSpawned && value.Creature.BossType != global::BossType.None)))
                return FailReservedSpawn(pending, BossSpawnFailureReason.ActiveInstanceLimit,
                    "A vanilla-managed encounter is already active; the game's global BossManager safely supports only one at a time. " +
                    "Encounters whose effective BossType is None may still run concurrently.", null);
            GameObject? spawnedObject = null;
            BossRuntimeController? controller = null;
            try
            {
                // The configure callback runs on the instance before its network spawn, so the
                // encounter ID, seed and grace are in place when clients first see it.
                if (!_spawn.TrySpawn(prepared.GameObject, request.Position, rotation,
                    instance => ConfigureBossBeforeNetworkSpawn(instance, encounterId, deterministicSeed, request.IntroductionGraceSeconds),
                    out spawnedObject, out string spawnProblem) || spawnedObject == null)
                    return FailReservedSpawn(pending, BossSpawnFailureReason.SpawnFailed, spawnProblem, spawnedObject);
                NetworkObject network = spawnedObject.GetComponent<NetworkObject>();
                BossMetadata metadata = spawnedObject.GetComponent<BossMetadata>();
                controller = spawnedObject.GetComponent<BossRuntimeController>();
                global::Creature creature = spawnedObject.GetComponent<global::Creature>();
                pending.Controller = controller;
                // All four components must be present; a missing one rolls back the spawned object
                // through FailReservedSpawn.
                if (network == null || metadata == null || controller == null || creature == null)
                    return FailReservedSpawn(pending, BossSpawnFailureReason.SpawnFailed, "Spawned instance failed BossMakerAPI component validation.", spawnedObject);
                float? requestedCorpseMultiplier = definition.Stats.VanillaCorpseValueMultiplier;
                if (requestedCorpseMultiplier.HasValue &&
                    !_corpseValue.TryApply(creature, requestedCorpseMultiplier.Value, out string corpseApplyProblem))
                    throw new InvalidOperationException(corpseApplyProblem);
                pending.Controller = controller;
                // Each state change passes the current snapshot revision and a fresh authority, so
                // a change made between reading the revision and applying it fails instead of
                // overwriting.
                EncounterOperationResult identityResult =
                    pending.State.TrySetNetworkObjectId(network.ObjectId, pending.State.Snapshot.Revision,
                        CreateAuthority(pending.State.Snapshot));
                if (!identityResult.Succeeded)
                    throw new InvalidOperationException($"{identityResult.Code}: {identityResult.Message}");
                EncounterOperationResult transitionResult =
                    pending.State.TryTransition(EncounterLifecycleState.Active,
                        pending.State.Snapshot.Revision, CreateAuthority(pending.State.Snapshot));
                if (!transitionResult.Succeeded)
                    throw new InvalidOperationException($"{transitionResult.Code}: {transitionResult.Message}");
                // The controller receives the Active snapshot before InitializeNow, so it
                // initializes against the committed lifecycle.
                controller.SetAuthoritativeSnapshot(pending.State.Snapshot, true);
                if (!controller.InitializeNow())
                    return FailReservedSpawn(pending, BossSpawnFailureReason.SpawnFailed, "BossRuntimeController could not initialize from synchronized vanilla components.", spawnedObject);
                // If the first publication is not committed, the spawn fails and no catch
                // replacement is authorized.
                if (!TryCommitInitialPublication(pending, out string publicationProblem))
                    return FailReservedSpawn(pending, BossSpawnFailureReason.SpawnFailed,
                        "Initial boss publication failed; no catch replacement was authorized. " + publicationProblem, spawnedObject);
                PublishInstanceReady(controller, pending.State.Snapshot, true);
                controller.BeginAuthoritativeGameplay();
                // Ready and gameplay callbacks may remove or defeat the boss, so the encounter is
                // checked again before success is reported.
                if (!IsInitialSpawnUsable(pending) || !controller.SpawnEventPublished)
                    return FailReservedSpawn(pending, BossSpawnFailureReason.SpawnFailed,
                        "The boss was removed or defeated during its initial public callbacks; the catch must remain vanilla.", spawnedObject);
                _log.Info(FormattableString.Invariant($"Boss '{controller.BossId}' encounter '{controller.EncounterId}' spawned as FishNet object {network.ObjectId} at ({spawnedObject.transform.position.x:0.###}, {spawnedObject.transform.position.y:0.###}, {spawnedObject.transform.position.z:0.###}); HP={controller.CurrentHealth}/{controller.MaximumHealth}, BossType={controller.Creature.BossType}, introductionGrace={request.IntroductionGraceSeconds:0.###}s; initial publication confirmed locally."));
                return BossSpawnResult.Succeeded(controller.Handle);
            }
            catch (Exception exception)
            {
                // Any exception after reservation, including a corpse-value or state-transition
                // failure, rolls back through the same path with the exception type in the
                // message.
                return FailReservedSpawn(pending, BossSpawnFailureReason.SpawnFailed, "Spawned boss initialization failed: " + exception.GetType().Name + ": " + exception.Message, spawnedObject);
            }
        }

        /// <summary>
        /// Looks in the live-encounter table first, then falls back to a linear scan of spawned
        /// instances by encounter ID. Both paths return only controllers whose spawn event was
        /// published.
        /// </summary>
        public bool TryGet(string encounterId, out BossInstanceHandle? handle)
        {
            handle = null;
            if (_liveEncounters.TryGetValue(encounterId, out LiveEncounter? live) &&
                live.Controller != null && live.Controller.IsSpawned && live.Controller.SpawnEventPublished)
            {
                handle = live.Controller.Handle;
                return true;
            }
            foreach (BossRuntimeController controller in _instances.Values)
            {
                if (controller == null || !controller.IsSpawned || !controller.SpawnEventPublished ||
                    !string.Equals(controller.EncounterId, encounterId, StringComparison.Ordinal)) continue;
                handle = controller.Handle;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Reports are accepted only on a started server, for an encounter that is Active,
        /// committed, published and not aborting, with hook stagger enabled and an authenticated
        /// hook owner. The hook machine applies the report at the current server time, and its
        /// update is then processed for the controller.
        /// </summary>
        BossHookReportResult IBossHookRuntime.Report(BossHookReportRequest request)
        {
            if (!InstanceFinder.IsServerStarted)
                return HookFailure(BossHookReportResultCode.RuntimeUnavailable,
                    "Hook reports are accepted only by the authoritative server.");
            if (!_liveEncounters.TryGetValue(request.EncounterId, out LiveEncounter? live) ||
                live.Controller == null || !live.InitialPublication.IsCommitted || live.Aborting ||
                !live.Controller.SpawnEventPublished ||
                live.State.Snapshot.Lifecycle != EncounterLifecycleState.Active)
                return HookFailure(BossHookReportResultCode.EncounterNotFound,
                    "The active encounter was not found.");
            BossRuntimeController controller = live.Controller;
            if (!controller.Definition.Encounter.HookStagger.Enabled)
                return HookFailure(BossHookReportResultCode.HookStaggerDisabled,
                    "Hook stagger is disabled for this encounter.");
            // A hook owner that cannot be authenticated is reported as ReportRejected.
            if (!TryAuthenticateHookOwner(request.HookOwner, out string ownerProblem))
                return HookFailure(BossHookReportResultCode.ReportRejected, ownerProblem);
            // The hook runtime is created on demand, and its absence after creation is reported as
            // rejected rather than assumed.
            InitializeHookRuntime(controller, live);
            if (!_hookRuntimes.TryGetValue(request.EncounterId, out HookRuntimeEntry? runtime))
                return HookFailure(BossHookReportResultCode.ReportRejected,
                    "Hook runtime could not be initialized safely.");
            double now = CurrentServerTime;
            BossHookMachineUpdate update;
            try
            {
                // An exception from the machine becomes a rejected result, and
                // ProcessHookMachineUpdate is skipped.
                update = runtime.Machine.Apply(request, now);
            }
            catch (Exception exception)
            {
                return HookFailure(BossHookReportResultCode.ReportRejected,
                    "Hook observation was rejected safely: " + exception.Message);
            }
            ProcessHookMachineUpdate(controller, live, runtime, update, now);
            return new BossHookReportResult(update.Succeeded, update.Changed, update.Code, update.Message, update.Snapshot);
        }

        /// <summary>
        /// Prefers the hook machine's live snapshot; otherwise it falls back to the first
        /// controller with a matching encounter ID and a non-null hook state.
        /// </summary>
        bool IBossHookRuntime.TryGetState(string encounterId, out BossHookStateSnapshot? state)
        {
            state = null;
            if (_hookRuntimes.TryGetValue(encounterId, out HookRuntimeEntry? runtime))
            {
                state = runtime.Machine.Snapshot;
                return true;
            }
            foreach (BossRuntimeController controller in _instances.Values)
            {
                if (!string.Equals(controller.EncounterId, encounterId, StringComparison.Ordinal) ||
                    controller.HookState == null) continue;
                state = controller.HookState;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Delegates to the ownership registry, which holds minion ownership per encounter.
        /// </summary>
        public IReadOnlyList<BossOwnedMinionSnapshot> GetOwnedMinions(string encounterId)
        {
            return _ownership.GetOwnedMinionSnapshots(encounterId);
        }
    }
}
