/*
 * Runs a boss-encounter protocol over FishNet broadcasts of BossWireBroadcast for one
 * NetworkManager. Each client sends a manifest hello, and the server compares it and sends a
 * settings offer. When the acknowledgement arrives the server answers with a verdict and, once the
 * connection is also authenticated, marks it verified. Only verified remote connections receive
 * encounter settings, snapshots, persistent-item markers, clock samples and rod-return messages,
 * and client handlers refuse most kinds until the local manifest is accepted. TryStart must run
 * before the FishNet session starts, and Tick must be called regularly to drive hello sending,
 * timeouts, queued settings, rod maintenance and the clock heartbeat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Logging;
using FishNet.Managing.Object;
using FishNet.Managing.Observing;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Observing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    internal sealed class BossNetworkProtocolService : IDisposable
    {
        /// <summary>
        /// CanSpawn is true only when SpawnBlockMessage returns an empty string, so these texts
        /// double as the reasons spawning is blocked. TryPublishSnapshot also returns the first two
        /// as its errors.
        /// </summary>
        private const string ProtocolNotStartedMessage = "BossMakerAPI network protocol is not initialized.";
        private const string ServerAuthorityRequiredMessage = "Boss spawning requires active server authority.";
        private const string PeerPendingMessage = "Boss spawning is blocked while a peer manifest is pending verification.";
        private const string PeerIncompatibleMessage = "Boss spawning is blocked because a peer manifest is incompatible.";
        private readonly NetworkManager _networkManager;
        private readonly IBossLogger _log;
        /// <summary>
        /// Server-side handshake state per remote connection. Entries are created on remote start,
        /// on start-scene load or on the first hello, and are removed only on remote stop or a
        /// session clear. A rejected peer keeps its entry, so HasContentMismatch and
        /// SpawnBlockMessage can still report it.
        /// </summary>
        private readonly Dictionary<NetworkConnection, PeerState> _peers = new Dictionary<NetworkConnection, PeerState>();
        /// <summary>
        /// Only VerifyPeer adds to this set. RejectPeer, failed authentication, remote stop and
        /// session clears empty it. The static IsConnectionVerified reads it, and every server
        /// broadcast of encounter, item, clock and settings data goes only to its members.
        /// </summary>
        private readonly HashSet<NetworkConnection> _verifiedConnections = new HashSet<NetworkConnection>();
        /// <summary>
        /// Server encounters keyed by encounter id, with the next map going from object id to
        /// encounter id. TryPublishSnapshot adds to both together and TryForgetEncounter removes
        /// both. A NetworkObject therefore stays bound to one encounter until that encounter is
        /// forgotten.
        /// </summary>
        private readonly Dictionary<string, ServerEncounterState> _serverEncounters = new Dictionary<string, ServerEncounterState>(StringComparer.Ordinal);
        private readonly Dictionary<int, string> _serverEncounterIdsByObject = new Dictionary<int, string>();
        /// <summary>
        /// Client mirror of the two server maps, filled by HandleClientSnapshot and pruned by
        /// HandleClientForget. Unlike the server, a reused object id here replaces the stale
        /// encounter instead of being refused.
        /// </summary>
        private readonly Dictionary<string, ClientEncounterState> _clientEncounters = new Dictionary<string, ClientEncounterState>(StringComparer.Ordinal);
        private readonly Dictionary<int, string> _clientEncounterIdsByObject = new Dictionary<int, string>();
        /// <summary>
        /// Observer conditions that TryInstallManifestGate added to boss prefabs. They are kept so
        /// Dispose can remove each one from its prefab's condition list and destroy it.
        /// </summary>
        private readonly Dictionary<NetworkObject, GateRegistration> _gateRegistrations = new Dictionary<NetworkObject, GateRegistration>();
        private readonly BossClientManifestGate _clientManifestGate = new BossClientManifestGate();
        /// <summary>
        /// Immutable per-encounter settings received from a remote host, keyed by object id and
        /// paired with the definition built from them. TryGetEncounterDefinition reads this cache,
        /// and BossEncounterSettingsWire.CanAdmit bounds its size.
        /// </summary>
        private readonly Dictionary<int, (BossEncounterSettings Settings, BossDefinition Definition)> _clientEncounterSettings =
            new Dictionary<int, (BossEncounterSettings, BossDefinition)>();
        private readonly BossManifestHelloSchedule _manifestHelloSchedule = new BossManifestHelloSchedule();
        /// <summary>
        /// Presentation facts attached to restored snapshots, keyed by encounter id and read
        /// through TryGetRestoredDuration and TryGetRestoredMarker.
        /// </summary>
        private readonly Dictionary<string, double?> _clientRestoredDurations = new Dictionary<string, double?>(StringComparer.Ordinal);
        private readonly Dictionary<string, BossSavedItemMarker> _clientRestoredMarkers = new Dictionary<string, BossSavedItemMarker>(StringComparer.Ordinal);
        /// <summary>
        /// Caps the number of distinct object ids in both the server and the client persistent-item
        /// maps. Replacing the entry for an id already present is allowed even at the cap.
        /// </summary>
        private const int MaximumPersistentItems = 4096;
        /// <summary>
        /// Used as three separate limits: rod peers holding a session, live server return guards,
        /// and cast reports accepted from one peer in a one-second window.
        /// </summary>
        private const int MaximumRodPeers = 128;
        private readonly Dictionary<int, PersistentItemNetworkState> _serverPersistentItems = new Dictionary<int, PersistentItemNetworkState>();
        private readonly Dictionary<int, BossSavedItemMarker> _clientPersistentItems = new Dictionary<int, BossSavedItemMarker>();
        private bool _started;
        private bool _disposed;
        /// <summary>
        /// These flags let UnregisterHandlers undo only what TryStart actually completed, including
        /// after a failure part way through.
        /// </summary>
        private bool _clientBroadcastRegistered;
        private bool _serverBroadcastRegistered;
        private bool _eventsRegistered;
        /// <summary>
        /// Effective manifest for the session. It starts as the local manifest and is replaced by
        /// the settings-adjusted one whenever a host offer or a live update is applied. IsReady
        /// requires it to be non-null.
        /// </summary>
        private BossRuntimeManifestDescriptor _manifest;
        /// <summary>
        /// Encoded once in TryStart from _compatibilityManifest and sent unchanged by
        /// TrySendPendingManifestHello for every client connection.
        /// </summary>
        private BossWireBroadcast _manifestHello;
        private BossManifestVerdict _lastManifestVerdict;
        /// <summary>
        /// Process-wide registry of started services, guarded by ActiveServicesGate. TryStart
        /// refuses a second service for the same NetworkManager, so the static IsConnectionVerified
        /// can map a connection to one service.
        /// </summary>
        private static readonly object ActiveServicesGate = new object();
        private static readonly List<BossNetworkProtocolService> ActiveServices = new List<BossNetworkProtocolService>();
        /// <summary>
        /// Real time at which Tick may send the next clock heartbeat. It is zero after a session
        /// clear, so the first heartbeat goes out on the next tick.
        /// </summary>
        private double _nextClockHeartbeat;
        /// <summary>
        /// Lets server-start handling run once per session, and lets stop handling run only after a
        /// start was seen.
        /// </summary>
        private bool _serverSessionObserved;
        /// <summary>
        /// Installs host-provided definitions for the session. Without it, any settings change that
        /// must install definitions fails.
        /// </summary>
        private readonly ApplySessionDefinitions _applySessionDefinitions;
        private readonly Func<string> _sessionSettingsError;
        /// <summary>
        /// _localManifest holds this process's own preferences and _manifest the effective one.
        /// _compatibilityManifest is built from BossSessionSettings.CompatibilityDefinitions of the
        /// local definitions. It is what the hello carries and what peers are compared against.
        /// </summary>
        private BossRuntimeManifestDescriptor _localManifest;
        private BossRuntimeManifestDescriptor _compatibilityManifest;
        /// <summary>
        /// Set 30 seconds after the client connection starts and zero while no negotiation runs.
        /// TickSessionSettings disconnects the client if this passes before the manifest is
        /// accepted.
        /// </summary>
        private double _clientSettingsDeadline;
        /// <summary>
        /// A host settings change held back because a peer was still pending or the throttle had
        /// not elapsed. TickSessionSettings applies it later.
        /// </summary>
        private BossPendingSettingsUpdate _pendingLocalSettings;
        /// <summary>
        /// Earliest real time for the next live settings apply on the host. It is set 0.35 seconds
        /// after each apply, so rapid changes are queued instead of flooding peers.
        /// </summary>
        private double _nextLiveSettingsApply;
        private readonly BossPresentationClock _presentationClock = new BossPresentationClock();
        private IReadOnlyList<BossSessionSettingValue> _localSettings = Array.Empty<BossSessionSettingValue>();
        private BossDefinition[] _localDefinitions = Array.Empty<BossDefinition>();
        /// <summary>
        /// Nonce of the host offer accepted on this connection. A non-empty value means an offer
        /// was already taken, so a second offer is a protocol error. A compatible verdict that
        /// arrives while it is still empty is also an error.
        /// </summary>
        private string _clientSettingsNonce = string.Empty;
        private IReadOnlyList<BossSessionSettingValue> _effectiveSettings = Array.Empty<BossSessionSettingValue>();
        /// <summary>
        /// Captured at construction. TryUpdateLocalSettings refuses calls from any other thread.
        /// </summary>
        private readonly int _settingsMainThread = Thread.CurrentThread.ManagedThreadId;

        /// <summary>
        /// Returns false and an error when the definitions cannot be installed. Called by
        /// ApplyAndPublishLocalSettings, HandleLiveSettings and HandleSettingsOffer.
        /// </summary>
        internal delegate bool ApplySessionDefinitions(IReadOnlyDictionary<string, BossDefinition> definitions, out string error);

        /// <summary>
        /// A peer becomes Verified only after a compatible hello, a settings acknowledgement
        /// through SettingsGate and FishNet authentication. The last two may come in either order,
        /// and each one retries verification. Rejected is never reset and blocks all later
        /// progress.
        /// </summary>
        private sealed class PeerState
        {
            internal bool HelloReceived;
            internal bool ManifestCompatible;
            internal bool Verified;
            internal bool Rejected;
            internal readonly BossManifestSceneWait SceneHelloWait = new BossManifestSceneWait();
            internal readonly BossSessionSettingsAckGate SettingsGate = new BossSessionSettingsAckGate();
            internal string RemoteDigest = string.Empty;
        }

        /// <summary>
        /// Wire is replaced only when a newer snapshot changes the replica. SettingsWire is encoded
        /// once at first publication and never changes, which keeps an encounter's settings fixed
        /// for every client that joins later.
        /// </summary>
        private sealed class ServerEncounterState
        {
            internal ServerEncounterState(NetworkObject networkObject, EncounterSnapshotReplica replica, BossWireBroadcast wire, BossWireBroadcast settingsWire)
            {
                NetworkObject = networkObject;
                Replica = replica;
                Wire = wire;
                SettingsWire = settingsWire;
            }

            internal NetworkObject NetworkObject { get; }
            internal EncounterSnapshotReplica Replica { get; }
            internal BossWireBroadcast Wire { get; set; }
            internal BossWireBroadcast SettingsWire { get; }
        }

        private sealed class ClientEncounterState
        {
            internal ClientEncounterState(int networkObjectId, EncounterSnapshotReplica replica)
            {
                NetworkObjectId = networkObjectId;
                Replica = replica;
            }

            internal int NetworkObjectId { get; }
            internal EncounterSnapshotReplica Replica { get; }
        }

        private sealed class GateRegistration
        {
            internal GateRegistration(NetworkObserver observer, IList<ObserverCondition> conditions, BossManifestObserverCondition condition)
            {
                Observer = observer;
                Conditions = conditions;
                Condition = condition;
            }

            internal NetworkObserver Observer { get; }
            internal IList<ObserverCondition> Conditions { get; }
            internal BossManifestObserverCondition Condition { get; }
        }

        /// <summary>
        /// SpecimenId is kept with the stored wire so the forget message sent later names the same
        /// item. Clients drop their marker only when the ids agree.
        /// </summary>
        private sealed class PersistentItemNetworkState
        {
            internal PersistentItemNetworkState(NetworkObject networkObject, string specimenId, BossWireBroadcast wire)
            {
                NetworkObject = networkObject;
                SpecimenId = specimenId;
                Wire = wire;
            }

            internal NetworkObject NetworkObject { get; }
            internal string SpecimenId { get; }
            internal BossWireBroadcast Wire { get; }
        }


        /// <summary>
        /// Rod-return state per remote connection: its session id, last accepted cast generation,
        /// report rate window and current cast binding.
        /// </summary>
        private readonly Dictionary<NetworkConnection, RodPeerState> _rodPeers = new Dictionary<NetworkConnection, RodPeerState>();
        /// <summary>
        /// Pending return guards, keyed by the bait object's reference identity, at most one per
        /// bait. While a guard here is still valid, ShouldSuppressCatchDuringRodReturn refuses
        /// further catches on that bait.
        /// </summary>
        private readonly Dictionary<Bait, BossRodReturnTicket> _rodReturnGuards = new Dictionary<Bait, BossRodReturnTicket>(ReferenceComparer<Bait>.Instance);
        /// <summary>
        /// Scratch list reused by TickRodReturns to collect invalid guards, because the guard
        /// dictionary cannot change while it is being enumerated.
        /// </summary>
        private readonly List<Bait> _expiredRodGuards = new List<Bait>();
        /// <summary>
        /// Session id for rods held by the host's own player. No server message sets it;
        /// ClearServerRodState replaces it with a fresh one.
        /// </summary>
        private string _hostRodSession = Guid.NewGuid().ToString("N");
        private string _clientRodSession = string.Empty;
        private bool _rodReturnEnabled;
        /// <summary>
        /// Increases by one for each new local binding and is reset only when client rod state is
        /// cleared. The server accepts a remote report only if its generation is higher than the
        /// last one it saw from that peer.
        /// </summary>
        private long _localRodGeneration;
        private RodBinding _localRod;
        private PendingRodReturn _pendingRodReturn;
        private double _nextRodReport;
        /// <summary>
        /// True while TryApplyLocalRodReturn calls the native reset. NotifyRodCastChanged ignores
        /// cast changes that arrive during that time.
        /// </summary>
        private bool _applyingRodReturn;
        private double _nextRodMaintenanceWarning;
        /// <summary>
        /// Session is fixed per connection. Binding is replaced only by a cast report with a higher
        /// generation than LastGeneration.
        /// </summary>
        private sealed class RodPeerState
        {
            internal RodPeerState(string session) => Session = session;
            internal string Session { get; }
            internal long LastGeneration;
            internal double ReportWindowStarted;
            internal int ReportsInWindow;
            internal RodBinding Binding;
        }

        /// <summary>
        /// Ties one cast to exact rod, bait and holder references plus the stamp sent over the
        /// wire. Receipt decides in HandleRodReturn whether a command is accepted for this binding.
        /// The LastObserved fields let the client check that a command names the catch it actually
        /// saw.
        /// </summary>
        private sealed class RodBinding
        {
            internal RodBinding(FishingRod rod, Bait bait, Player holder, BossRodCastStamp stamp)
            {
                Rod = rod;
                Bait = bait;
                Holder = holder;
                Stamp = stamp;
            }
            internal FishingRod Rod { get; }
            internal Bait Bait { get; }
            internal Player Holder { get; }
            internal BossRodCastStamp Stamp { get; }
            internal BossRodReturnReceipt Receipt { get; } = new BossRodReturnReceipt();
            internal Item LastObservedCatch;
            internal NetworkObject LastObservedCatchNetworkObject;
            internal int? LastObservedCatchId;
            /// <summary>
            /// Uses ReferenceEquals, so Unity's overridden equality for destroyed objects plays no
            /// part; only the identical instances match.
            /// </summary>
            internal bool ReferencesMatch(FishingRod rod, Bait bait, Player holder)
            {
                return ReferenceEquals(Rod, rod) && ReferenceEquals(Bait, bait) && ReferenceEquals(Holder, holder);
            }
        }

        /// <summary>
        /// A return command that arrived while the matching catch was still on the bait.
        /// TickRodReturns retries it until it applies, stops waiting or passes Deadline, which is
        /// Created plus BossRodReturnPolicy.MaximumWaitSeconds.
        /// </summary>
        private sealed class PendingRodReturn
        {
            internal PendingRodReturn(BossRodReturnCommand command, double created)
            {
                Command = command;
                Created = created;
                Deadline = created + BossRodReturnPolicy.MaximumWaitSeconds;
            }
            internal BossRodReturnCommand Command { get; }
            internal double Created { get; }
            internal double Deadline { get; }
        }
        /// <summary>
        /// True only for a live, authenticated connection of this manager that passed the manifest
        /// gate. It must also be the same object FishNet currently lists under its ClientId, which
        /// rules out a stale connection object whose id has been reused.
        /// </summary>
        internal bool IsCombatPeerVerified(NetworkConnection sender)
        {
            return IsReady && _networkManager.IsServerStarted &&
                sender != null && sender.IsActive && sender.IsAuthenticated && ReferenceEquals(sender.NetworkManager, _networkManager) &&
                _networkManager.ServerManager.Clients.TryGetValue(sender.ClientId, out NetworkConnection active) &&
                ReferenceEquals(sender, active) && IsConnectionVerified(sender);
        }

        /// <summary>
        /// Server side. Both the creature and the hitting player must be the objects spawned under
        /// their ids. The hit result is then sent only to the owner of the hitting player's object,
        /// and only if that owner is combat-verified. Failures are logged by exception type and
        /// swallowed, so the combat call itself is never interrupted.
        /// </summary>
        internal void PublishCombatHit(
            Creature creature,
            Player attacker,
            int previousHealth,
            int currentHealth,
            Vector3 hitPoint,
            int requestedDamage,
            long sequence)
        {
            if (!IsReady || !_networkManager.IsServerStarted || creature == null || attacker == null) { return; }
            try
            {
                NetworkObject creatureObject = creature.NetworkObject;
                NetworkObject attackerObject = attacker.NetworkObject;
                if (creatureObject == null || attackerObject == null || !creatureObject.IsSpawned || !attackerObject.IsSpawned ||
                    !_networkManager.ServerManager.Objects.Spawned.TryGetValue(creatureObject.ObjectId, out NetworkObject spawnedCreature) ||
                    !ReferenceEquals(creatureObject, spawnedCreature) ||
                    !_networkManager.ServerManager.Objects.Spawned.TryGetValue(attackerObject.ObjectId, out NetworkObject spawnedAttacker) ||
                    !ReferenceEquals(attackerObject, spawnedAttacker))
                {
                    return;
                }

                BossMetadata metadata = creature.GetComponent<BossMetadata>();
                if (metadata == null || string.IsNullOrEmpty(metadata.EncounterId)) { return; }
                NetworkConnection connection = attackerObject.Owner;
                if (!IsCombatPeerVerified(connection)) { return; }

                var result = new BossCombatHitResult(
                    metadata.EncounterId,
                    creatureObject.ObjectId,
                    attackerObject.ObjectId,
                    previousHealth,
                    currentHealth,
                    hitPoint,
                    requestedDamage,
                    sequence);
                // Validate throws on a result the wire format cannot carry, and the catch below
                // turns that into a warning.
                BossCombatHitWire.Validate(result);
                // For the host's own player there is no network hop. The result goes straight to
                // HandleCombatHit, which makes the same recipient checks as for a received
                // message.
                if (connection.IsLocalClient) { HandleCombatHit(result); return; }
                _networkManager.ServerManager.Broadcast(connection, BossCombatHitWire.Encode(result), true, Channel.Reliable);
            }
            catch (Exception error)
            {
                _log.Warning("Authoritative combat feedback could not be delivered: " + error.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Shows a hit only on the client that made it. The local player's object must be the one
        /// named as the hitter, and the target must still be spawned with Creature and BossMetadata
        /// components that MatchesRecipient accepts. Each mismatch returns without output.
        /// </summary>
        private void HandleCombatHit(BossCombatHitResult result)
        {
            if (!LocalManifestAccepted) { return; }
            Player local = Player.LocalPlayer;
            if (local == null || local.NetworkObject == null || !local.NetworkObject.IsSpawned ||
                local.NetworkObject.ObjectId != result.AttackerObjectId ||
                local.Owner == null || !local.Owner.IsLocalClient)
            {
                return;
            }

            // A host reads the server's spawned table and a pure client reads its own, so one
            // method serves both the direct host call and received broadcasts.
            Dictionary<int, NetworkObject> spawned = _networkManager.IsServerStarted
                ? _networkManager.ServerManager.Objects.Spawned
                : _networkManager.ClientManager.Objects.Spawned;
            if (!spawned.TryGetValue(result.AttackerObjectId, out NetworkObject attacker) ||
                !ReferenceEquals(local.NetworkObject, attacker) ||
                !spawned.TryGetValue(result.NetworkObjectId, out NetworkObject target) ||
                target == null || !target.IsSpawned)
            {
                return;
            }

            Creature creature = target.GetComponent<Creature>();
            BossMetadata metadata = target.GetComponent<BossMetadata>();
            if (creature == null || metadata == null ||
                !BossCombatHitWire.MatchesRecipient(result, metadata.EncounterId, target.ObjectId, local.NetworkObject.ObjectId))
            {
                return;
            }

            try { NativeBossCombatFeedback.ApplyAuthoritativeHit(creature, local, result); }
            catch (Exception error)
            {
                _log.Warning("Authoritative combat feedback could not be presented: " + error.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Combines IsReady with the client gate's own acceptance state for the running client.
        /// Most client message kinds throw while this is false.
        /// </summary>
        private bool LocalManifestAccepted => IsReady && _clientManifestGate.CanUse(_networkManager.IsClientStarted);

        internal event Action<EncounterStateSnapshot> SnapshotReceived;
        internal event Action ServerSessionStopped;
        internal event Action<bool> ClientSessionStopped;
        internal event Action ClientSessionStarted;
        /// <summary>
        /// Only stores dependencies; nothing is registered with FishNet until TryStart runs.
        /// </summary>
        internal BossNetworkProtocolService(NetworkManager networkManager, IBossLogger log,
            ApplySessionDefinitions applySessionDefinitions = null, Func<string> sessionSettingsError = null)
        {
            _networkManager = networkManager ?? throw new ArgumentNullException(nameof(networkManager));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _applySessionDefinitions = applySessionDefinitions;
            _sessionSettingsError = sessionSettingsError;
        }

        /// <summary>
        /// False before TryStart succeeds, after Dispose, and while no manifest is set.
        /// </summary>
        internal bool IsReady => _started && !_disposed && _manifest != null;
        internal bool CanSpawn => SpawnBlockMessage.Length == 0;

        /// <summary>
        /// True when any server peer has been rejected, for whatever reason, or when the last
        /// verdict this client received was incompatible.
        /// </summary>
        internal bool HasContentMismatch
        {
            get
            {
                foreach (var peer in _peers.Values) { if (peer.Rejected) { return true; } }
                return _lastManifestVerdict != null && !_lastManifestVerdict.Compatible;
            }
        }

        /// <summary>
        /// Checks, in this order: protocol ready, server running, encounter budget, and then every
        /// active remote client. A single pending or rejected peer therefore blocks spawning for
        /// everyone. The host's own local connection is skipped.
        /// </summary>
        internal string SpawnBlockMessage
        {
            get
            {
                if (!IsReady) { return ProtocolNotStartedMessage; }
                if (!_networkManager.IsServerStarted) { return ServerAuthorityRequiredMessage; }
                // The second argument is false because the new encounter is not yet counted, so
                // this asks whether one more retained encounter fits.
                if (!BossEncounterSettingsWire.CanAdmit(_serverEncounters.Count, false))
                {
                    return "The retained encounter budget is full; sell or remove existing boss corpses before spawning another boss.";
                }

                foreach (NetworkConnection connection in _networkManager.ServerManager.Clients.Values)
                {
                    if (connection == null || connection.IsLocalClient || !connection.IsActive) { continue; }
                    if (!_peers.TryGetValue(connection, out PeerState peer)) { return PeerPendingMessage; }
                    if (peer.Rejected) { return PeerIncompatibleMessage; }
                    if (!peer.Verified) { return PeerPendingMessage; }
                }

                return string.Empty;
            }
        }

        internal BossManifestVerdict LastManifestVerdict => _lastManifestVerdict;

        /// <summary>
        /// Freezes the manifest for the session. A second call with the same canonical digest
        /// succeeds without doing anything. A different digest after start fails, and so does any
        /// call once FishNet is already running. On success the service is listed statically, both
        /// broadcast handlers and five FishNet events are subscribed, and IsReady becomes true.
        /// </summary>
        internal bool TryStart(BossRuntimeManifestDescriptor manifest, out string error)
        {
            error = string.Empty;
            if (manifest == null)
            {
                error = "A runtime manifest is required.";
                return false;
            }

            if (_disposed)
            {
                error = "The BossMakerAPI network protocol service has been disposed.";
                return false;
            }

            if (_started)
            {
                if (_manifest != null && string.Equals(_manifest.CanonicalDigest, manifest.CanonicalDigest, StringComparison.Ordinal))
                {
                    return true;
                }

                error = "The BossMakerAPI network manifest is already frozen for this session.";
                return false;
            }

            if (_networkManager.IsClientStarted || _networkManager.IsServerStarted)
            {
                error = "BossMakerAPI networking must start before the FishNet session starts.";
                return false;
            }

            // Comparing the manifest with itself finds entries the comparer would refuse in any
            // peer. Such a manifest is rejected before anything is registered.
            BossManifestComparison localCheck = BossManifestComparer.Compare(manifest, manifest);
            if (!localCheck.IsCompatible)
            {
                error = "Local runtime manifest is not safe to negotiate: " + localCheck.Code +
                    " at '" + localCheck.Path + "'. " + localCheck.Message;
                return false;
            }

            BossWireBroadcast helloWire;
            try
            {
                // Serializers, session settings and the hello wire are prepared before the service
                // lists itself or subscribes to FishNet. Any exception here returns an error
                // instead of a half-started service.
                BossWireProtocol.RegisterSerializers();
                InitializeSessionSettings(manifest);
                // The hello carries _compatibilityManifest. The effective manifest is agreed later
                // through the settings offer, whose EffectiveDigest is checked on its own.
                helloWire = BossWireMessages.EncodeManifest(_compatibilityManifest);
            }
            catch (Exception caught)
            {
                error = "The BossMakerAPI runtime manifest cannot be encoded: " + caught.Message;
                return false;
            }

            // Held while scanning and adding, so two services on the same manager cannot both pass
            // the check.
            lock (ActiveServicesGate)
            {
                foreach (BossNetworkProtocolService service in ActiveServices)
                {
                    if (ReferenceEquals(service._networkManager, _networkManager))
                    {
                        error = "A BossMakerAPI network protocol service already owns this FishNet manager.";
                        return false;
                    }
                }

                ActiveServices.Add(this);
            }

            _manifest = manifest;
            _manifestHello = helloWire;
            // Recomputed later when a host offer is accepted or when the client falls back to its
            // local manifest.
            _rodReturnEnabled = IsRodReturnEnabledInManifest(manifest);

            try
            {
                // Each flag is set right after its step succeeds, so the catch block's
                // UnregisterHandlers removes exactly what was added.
                _networkManager.ClientManager.RegisterBroadcast<BossWireBroadcast>(OnClientBroadcast);
                _clientBroadcastRegistered = true;
                _networkManager.ServerManager.RegisterBroadcast<BossWireBroadcast>(OnServerBroadcast, false);
                _serverBroadcastRegistered = true;

                // Set before the subscriptions. Removing a handler that was never added to a C#
                // event does nothing, so a failure part way through can still unsubscribe
                // everything that was added.
                _eventsRegistered = true;
                _networkManager.ClientManager.OnClientConnectionState += OnClientConnectionState;
                _networkManager.ServerManager.OnServerConnectionState += OnServerConnectionState;
                _networkManager.ServerManager.OnAuthenticationResult += OnAuthenticationResult;
                _networkManager.ServerManager.OnRemoteConnectionState += OnRemoteConnectionState;
                _networkManager.SceneManager.OnClientLoadedStartScenes += OnClientLoadedStartScenes;
                _started = true;
                _log.Info("BossMakerAPI network protocol ready with manifest " + manifest.CanonicalDigest + ".");
                return true;
            }
            catch (Exception caught)
            {
                // Rollback: the static entry and handlers go away and _manifest is cleared.
                // _started is still false because it is set only as the last step.
                RemoveFromActiveServices();
                UnregisterHandlers();
                _manifest = null;
                error = "BossMakerAPI could not register its FishNet protocol handlers: " + caught.Message;
                return false;
            }
        }

        /// <summary>
        /// Adds a BossManifestObserverCondition to a boss prefab's observer conditions through
        /// ObserverManager's non-public AddDefaultConditions, so FishNet consults it when choosing
        /// observers. Must run before the session starts and before the prefab spawns. A prefab
        /// already registered, or one whose list already holds such a condition, returns true.
        /// </summary>
        internal bool TryInstallManifestGate(NetworkObject prefab, out string error)
        {
            error = string.Empty;
            if (prefab == null)
            {
                error = "A FishNet boss prefab is required.";
                return false;
            }

            if (_disposed)
            {
                error = "The BossMakerAPI network protocol service has been disposed.";
                return false;
            }

            if (_networkManager.IsClientStarted || _networkManager.IsServerStarted || prefab.IsSpawned)
            {
                error = "The boss manifest observer gate must be installed before the FishNet session starts.";
                return false;
            }

            // A prefab registered earlier keeps its existing condition.
            if (_gateRegistrations.ContainsKey(prefab)) { return true; }

            if (AddDefaultConditionsMethod == null)
            {
                error = "FishNet 4.6.12 ObserverManager.AddDefaultConditions(NetworkObject) is unavailable; boss observation remains disabled.";
                return false;
            }

            try
            {
                // The reflected call creates or returns the prefab's NetworkObserver. Any other
                // result fails the install.
                object created = AddDefaultConditionsMethod.Invoke(_networkManager.ObserverManager, new object[] { prefab });
                if (!(created is NetworkObserver observer) || observer == null)
                {
                    error = "FishNet did not create a NetworkObserver for the boss prefab.";
                    return false;
                }

                // Conditions must be a mutable list so the gate can be appended.
                if (!(observer.ObserverConditions is IList<ObserverCondition> conditions))
                {
                    error = "FishNet returned a read-only observer condition collection.";
                    return false;
                }

                foreach (ObserverCondition existing in conditions)
                {
                    // An existing gate condition is accepted as it is and not recorded, so Dispose
                    // will not remove it.
                    if (existing is BossManifestObserverCondition) { return true; }
                }

                var gate = ScriptableObject.CreateInstance<BossManifestObserverCondition>();
                gate.name = "BossMakerAPI Manifest Gate";
                // HideAndDontSave keeps this runtime ScriptableObject out of the hierarchy and out
                // of saved scenes. Dispose destroys it explicitly.
                gate.hideFlags = HideFlags.HideAndDontSave;
                conditions.Add(gate);
                _gateRegistrations.Add(prefab, new GateRegistration(observer, conditions, gate));
                return true;
            }
            catch (TargetInvocationException invocation)
            {
                // Reflection wraps the real failure, so its inner exception provides the message.
                Exception caught = invocation.InnerException ?? invocation;
                error = "FishNet could not install the boss manifest observer gate: " + caught.Message;
                return false;
            }
            catch (Exception caught)
            {
                error = "FishNet could not install the boss manifest observer gate: " + caught.Message;
                return false;
            }
        }

        /// <summary>
        /// Server-only publication of an encounter snapshot. The object must be spawned by this
        /// manager and named in the snapshot. The first publication for an encounter also captures
        /// immutable settings from its BossRuntimeController, and later ones update the replica.
        /// The result is sent to every verified remote connection; any refusal returns false with a
        /// message.
        /// </summary>
        internal bool TryPublishSnapshot(NetworkObject networkObject, EncounterStateSnapshot snapshot, out string error)
        {
            error = string.Empty;
            if (!IsReady)
            {
                error = ProtocolNotStartedMessage;
                return false;
            }

            if (!_networkManager.IsServerStarted)
            {
                error = ServerAuthorityRequiredMessage;
                return false;
            }

            if (networkObject == null)
            {
                error = "A spawned FishNet NetworkObject is required.";
                return false;
            }

            if (snapshot == null)
            {
                error = "An encounter snapshot is required.";
                return false;
            }

            if (!networkObject.IsSpawned || !ReferenceEquals(networkObject.NetworkManager, _networkManager))
            {
                error = "The encounter NetworkObject is not spawned by this FishNet manager.";
                return false;
            }

            if (!snapshot.NetworkObjectId.HasValue || snapshot.NetworkObjectId.Value != networkObject.ObjectId)
            {
                error = "The encounter snapshot NetworkObjectId does not match the spawned boss.";
                return false;
            }

            int objectId = networkObject.ObjectId;
            // An object id already bound to a different encounter id is refused. That binding goes
            // away only through TryForgetEncounter or a session clear.
            if (_serverEncounterIdsByObject.TryGetValue(objectId, out string boundEncounterId) &&
                !string.Equals(boundEncounterId, snapshot.EncounterId, StringComparison.Ordinal))
            {
                error = "NetworkObject " + objectId + " is already bound to encounter '" + boundEncounterId + "'.";
                return false;
            }

            // The wire is encoded before any state changes, so an encoding failure leaves the
            // replica and maps untouched.
            BossWireBroadcast wire;
            try
            {
                BossRuntimeController controller = networkObject.GetComponent<BossRuntimeController>();
                // A restored encounter also carries its native duration and a persistent-item
                // marker. When no BossRuntimeContext is current, the marker argument is null.
                wire = controller != null && controller.IsRestoredEncounter
                    ? BossWireMessages.EncodeRestoredSnapshot(
                        snapshot,
                        controller.RestoredNativeDuration,
                        BossRuntimeContext.Current?.CapturePersistentItem(controller.Creature, controller.Creature.ID))
                    : BossWireMessages.EncodeSnapshot(snapshot);
            }
            catch (Exception caught)
            {
                error = "The encounter snapshot cannot be encoded: " + caught.Message;
                return false;
            }

            if (_serverEncounters.TryGetValue(snapshot.EncounterId, out ServerEncounterState tracked))
            {
                if (!ReferenceEquals(tracked.NetworkObject, networkObject))
                {
                    error = "The encounter is already bound to a different FishNet NetworkObject.";
                    return false;
                }

                // A snapshot the replica refuses returns the replica's message. An accepted but
                // unchanged one keeps the previous wire, which is still rebroadcast below.
                EncounterOperationResult updated = tracked.Replica.TryApply(snapshot);
                if (!updated.Succeeded)
                {
                    error = updated.Message;
                    return false;
                }

                if (updated.Changed)
                {
                    tracked.Wire = wire;
                }
            }
            else
            {
                // The budget is checked only for new encounters; updates to tracked ones always
                // pass.
                if (!BossEncounterSettingsWire.CanAdmit(_serverEncounters.Count, false))
                {
                    error = "The retained encounter settings budget is full.";
                    return false;
                }

                var replica = new EncounterSnapshotReplica(snapshot.EncounterId);
                EncounterOperationResult inserted = replica.TryApply(snapshot);
                // A brand-new replica must report Changed. A snapshot that succeeds without
                // changing an empty replica is treated as an error.
                if (!inserted.Succeeded || !inserted.Changed)
                {
                    error = inserted.Message;
                    return false;
                }

                BossRuntimeController controller = networkObject.GetComponent<BossRuntimeController>();
                // Settings come from the controller, so it must be initialized before its
                // encounter can be published for the first time.
                if (controller == null || !controller.IsInitialized)
                {
                    error = "An encounter must capture its settings before publication.";
                    return false;
                }
                // A one-definition manifest is built only to get that definition's digest. The
                // digest goes into the immutable settings, and a client rejects a later settings
                // message for the same encounter that carries a different digest.
                var manifest = BossManifestBuilder.Build(new[] { controller.Definition });
                var immutableSettings = new BossEncounterSettings(
                    snapshot.EncounterId, objectId, snapshot.BossId,
                    manifest.Definitions[0].DefinitionDigest, controller.SessionSettings);
                BossWireBroadcast settingsWire = BossEncounterSettingsWire.Encode(immutableSettings);
                tracked = new ServerEncounterState(networkObject, replica, wire, settingsWire);
                _serverEncounters.Add(snapshot.EncounterId, tracked);
                _serverEncounterIdsByObject.Add(objectId, snapshot.EncounterId);
            }

            // Even a publication that left the replica unchanged rebroadcasts the current wires. A
            // broadcast failure is reported after the replica was already updated.
            return TryBroadcastLive(tracked, out error);
        }

        /// <summary>
        /// Removes a server encounter and returns true if it was tracked. Clients are told to
        /// forget it only when its last snapshot named an object id that is still bound to this
        /// encounter.
        /// </summary>
        internal bool TryForgetEncounter(string encounterId)
        {
            if (string.IsNullOrEmpty(encounterId) || !_serverEncounters.TryGetValue(encounterId, out ServerEncounterState tracked)) { return false; }

            _serverEncounters.Remove(encounterId);
            // A replica without a snapshot gives a null id, so no forget message is sent.
            int? networkObjectId = tracked.Replica.Snapshot?.NetworkObjectId;
            if (networkObjectId.HasValue &&
                _serverEncounterIdsByObject.TryGetValue(networkObjectId.Value, out string boundEncounterId) &&
                string.Equals(boundEncounterId, encounterId, StringComparison.Ordinal))
            {
                _serverEncounterIdsByObject.Remove(networkObjectId.Value);
                BroadcastForget(encounterId, networkObjectId.Value);
            }

            return true;
        }

        /// <summary>
        /// Looks up the client replica through the object-id map. Returns false when the object has
        /// no encounter or its replica has not accepted a snapshot yet.
        /// </summary>
        internal bool TryGetLatestClientSnapshot(int networkObjectId, out EncounterStateSnapshot snapshot)
        {
            if (_clientEncounterIdsByObject.TryGetValue(networkObjectId, out string encounterId) &&
                _clientEncounters.TryGetValue(encounterId, out ClientEncounterState tracked) && tracked.Replica.Snapshot != null)
            {
                snapshot = tracked.Replica.Snapshot;
                return true;
            }

            snapshot = null;
            return false;
        }

        /// <summary>
        /// Rechecks a restored creature before and after its graph is published: it must be the
        /// object this server spawned under its id, in the scene it was restored into. Throws
        /// InvalidOperationException otherwise, which fails the whole graph publication.
        /// </summary>
        internal static void RequireRestoredCreatureSpawned(ServerManager serverManager, Creature creature, int sceneHandle)
        {
            if (serverManager == null || creature == null) { throw new InvalidOperationException("The restored creature or its server is gone."); }
            NetworkObject networkObject = creature.NetworkObject;
            if (networkObject == null || !networkObject.IsSpawned ||
                !serverManager.Objects.Spawned.TryGetValue(networkObject.ObjectId, out NetworkObject spawned) || !ReferenceEquals(spawned, networkObject))
            { throw new InvalidOperationException("The restored creature is not spawned by this server."); }
            if (creature.gameObject.scene.handle != sceneHandle) { throw new InvalidOperationException("The restored creature left its restore scene."); }
        }

        /// <summary>
        /// Static, so callers without a service reference can use it. It finds the first ready
        /// service on the connection's manager and checks that service's verified set. Connections
        /// of a manager with no ready service are never verified.
        /// </summary>
        internal static bool IsConnectionVerified(NetworkConnection connection)
        {
            if (connection == null || !connection.IsActive || !connection.IsAuthenticated) { return false; }

            lock (ActiveServicesGate)
            {
                foreach (BossNetworkProtocolService service in ActiveServices)
                {
                    if (service.IsReady && ReferenceEquals(service._networkManager, connection.NetworkManager))
                    {
                        return service._verifiedConnections.Contains(connection);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Calling Dispose again does nothing. Leaving the static list first makes
        /// IsConnectionVerified stop answering for this manager before any state is cleared. Gate
        /// conditions are removed from their prefab lists (failures ignored) and destroyed. Then
        /// server, rod and client state is cleared and all event subscribers are dropped.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) { return; }

            _disposed = true;
            _started = false;
            RemoveFromActiveServices();
            UnregisterHandlers();
            foreach (GateRegistration registration in _gateRegistrations.Values)
            {
                try { registration.Conditions.Remove(registration.Condition); }
                catch { }
                if (registration.Condition != null) { UnityEngine.Object.Destroy(registration.Condition); }
            }

            _gateRegistrations.Clear();
            ClearServerRodState();
            _verifiedConnections.Clear();
            _peers.Clear();
            _serverEncounters.Clear();
            _serverEncounterIdsByObject.Clear();
            _serverPersistentItems.Clear();
            ClearClientState();
            SnapshotReceived = null;
            ServerSessionStopped = null;
            ClientSessionStopped = null;
            ClientSessionStarted = null;
            _manifest = null;
        }

        /// <summary>
        /// On start it clears any earlier client session, arms the manifest gate with the current
        /// manifest digest, gives the settings negotiation 30 seconds and schedules the hello that
        /// Tick sends. On stop it clears client state and tells subscribers whether a server is
        /// still running in this process. Any exception disconnects the local client through
        /// RejectLocal.
        /// </summary>
        private void OnClientConnectionState(ClientConnectionStateArgs args)
        {
            if (_disposed || !_started) { return; }

            try
            {
                if (args.ConnectionState == LocalConnectionState.Started)
                {
                    // Throws when the session-settings callback reports an error, so a client
                    // whose settings runtime is broken disconnects right away.
                    EnsureSessionSettingsRuntimeHealthy();
                    ClearClientState();
                    _clientManifestGate.StartSession(_manifest.CanonicalDigest);
                    _clientSettingsDeadline = Time.realtimeSinceStartupAsDouble + 30d;
                    if (!_manifestHelloSchedule.Begin(Time.realtimeSinceStartupAsDouble))
                    {
                        throw new InvalidOperationException("The manifest hello scheduling clock is unavailable.");
                    }
                    RaiseSessionEvent(ClientSessionStarted, "client started");
                }
                else if (args.ConnectionState == LocalConnectionState.Stopped)
                {
                    ClearClientState();
                    RaiseClientSessionStopped(_networkManager.IsServerStarted);
                }
            }
            catch (Exception caught)
            {
                _log.Error(caught, "BossMakerAPI failed during the local FishNet connection transition.");
                RejectLocal("The BossMakerAPI manifest hello could not be sent.");
            }
        }

        /// <summary>
        /// The stop path runs for every connection, the host's own included, so no verification,
        /// peer or rod state outlives a connection. Start only creates a pending peer entry, and
        /// only for remote clients while the server runs.
        /// </summary>
        private void OnRemoteConnectionState(NetworkConnection connection, RemoteConnectionStateArgs args)
        {
            if (_disposed || !_started || connection == null) { return; }

            try
            {
                if (args.ConnectionState == RemoteConnectionState.Stopped)
                {
                    RemoveRodPeer(connection);
                    _peers.Remove(connection);
                    _verifiedConnections.Remove(connection);
                    return;
                }

                if (connection.IsLocalClient) { return; }

                if (args.ConnectionState == RemoteConnectionState.Started && _networkManager.IsServerStarted)
                {
                    if (!_peers.ContainsKey(connection)) { _peers.Add(connection, new PeerState()); }
                }
            }
            catch (Exception caught)
            {
                _log.Error(caught, "BossMakerAPI failed during a remote FishNet connection transition.");
            }
        }

        /// <summary>
        /// Failed authentication drops verification and rod state but keeps the peer entry. Success
        /// completes verification only if a compatible hello has already arrived. VerifyPeer also
        /// waits for the settings acknowledgement, which can arrive later and run verification
        /// itself.
        /// </summary>
        private void OnAuthenticationResult(NetworkConnection connection, bool authenticated)
        {
            if (_disposed || !_started || !_networkManager.IsServerStarted || connection == null) { return; }

            try
            {
                if (!authenticated)
                {
                    RemoveRodPeer(connection);
                    _verifiedConnections.Remove(connection);
                    return;
                }

                if (!_peers.TryGetValue(connection, out PeerState peer) ||
                    !peer.HelloReceived || !peer.ManifestCompatible || peer.Rejected)
                {
                    return;
                }

                VerifyPeer(connection, peer);
            }
            catch (Exception caught)
            {
                _log.Error(caught, "BossMakerAPI failed while completing peer authentication.");
                RejectPeer(connection, KickReason.UnexpectedProblem, "The BossMakerAPI authentication gate failed unexpectedly.");
            }
        }

        /// <summary>
        /// Server side, remote clients only. For an unverified peer with no hello yet, the hello
        /// wait is armed once, and a false result kicks the peer. If a compatible hello has already
        /// arrived, verification is attempted. A peer that is already verified gets the full state
        /// replay here; this is the path when VerifyPeer ran before the peer's scenes finished
        /// loading.
        /// </summary>
        private void OnClientLoadedStartScenes(NetworkConnection connection, bool asServer)
        {
            if (_disposed || !_started || !_networkManager.IsServerStarted || !asServer || connection == null || connection.IsLocalClient) { return; }

            try
            {
                if (!IsConnectionVerified(connection))
                {
                    if (!_peers.TryGetValue(connection, out PeerState pendingPeer) || !pendingPeer.HelloReceived)
                    {
                        if (pendingPeer == null)
                        {
                            pendingPeer = new PeerState();
                            _peers.Add(connection, pendingPeer);
                        }
                        if (!pendingPeer.SceneHelloWait.ArmOnce(Time.realtimeSinceStartupAsDouble))
                        {
                            RejectPeer(connection, KickReason.UnexpectedProblem,
                                "The BossMakerAPI manifest wait expired or its clock is invalid.");
                        }
                        return;
                    }

                    if (pendingPeer.ManifestCompatible && !pendingPeer.Rejected)
                    {
                        if (connection.IsAuthenticated) { VerifyPeer(connection, pendingPeer); }
                        if (!pendingPeer.Verified) { _log.Debug("BossMakerAPI peer " + connection.ClientId + " loaded scenes while authentication is pending."); }
                    }

                    return;
                }

                RebuildAndReplay(connection);
            }
            catch (Exception caught)
            {
                _log.Error(caught, "BossMakerAPI late-join replay failed.");
                RejectPeer(connection, KickReason.UnexpectedProblem, "BossMakerAPI could not prepare authoritative encounter state for this peer.");
            }
        }

        /// <summary>
        /// Clients may send only three kinds, each on the reliable channel: rod cast state,
        /// settings acknowledgement and manifest hello. Any other kind, unreliable delivery, a
        /// decode failure or an exception from a handler kicks the sender as malformed data.
        /// </summary>
        private void OnServerBroadcast(NetworkConnection connection, BossWireBroadcast message, Channel channel)
        {
            if (_disposed || !_started || !_networkManager.IsServerStarted || connection == null) { return; }

            try
            {
                if (channel != Channel.Reliable) { throw new InvalidOperationException("BossMakerAPI client messages must use FishNet's reliable channel."); }
                if (message.Kind == BossWireMessageKind.RodCastState)
                {
                    HandleRodCastState(connection, BossRodReturnWireMessages.DecodeCast(message));
                    return;
                }
                if (message.Kind == BossWireMessageKind.SessionSettingsAcknowledgement)
                {
                    HandleSettingsAcknowledgement(connection, BossSessionSettingsWire.DecodeAcknowledgement(message));
                    return;
                }
                if (message.Kind != BossWireMessageKind.ManifestHello)
                {
                    throw new InvalidOperationException("Clients may not send BossMakerAPI message kind " + (byte)message.Kind + ".");
                }

                HandleManifestHello(connection, BossWireMessages.DecodeManifest(message));
            }
            catch (Exception caught)
            {
                _log.Warning("Rejected malformed BossMakerAPI data from peer " + connection.ClientId + ": " + caught.Message);
                RejectPeer(connection, KickReason.MalformedData, "The peer sent malformed BossMakerAPI protocol data.");
            }
        }

        /// <summary>
        /// Messages the client manifest gate does not admit are dropped before decoding, without
        /// any error. Admitted messages must arrive reliably, most kinds also need an accepted
        /// manifest, and snapshots need a synchronized presentation clock too. Any exception
        /// disconnects the local client through RejectLocal.
        /// </summary>
        private void OnClientBroadcast(BossWireBroadcast message, Channel channel)
        {
            if (!IsReady || !_clientManifestGate.CanReceive(
                    message.Kind, _networkManager.ClientManager.Started,
                    _networkManager.IsClientStarted, _networkManager.IsServerStarted))
            {
                return;
            }

            try
            {
                if (channel != Channel.Reliable) { throw new InvalidOperationException("BossMakerAPI server messages must use the reliable channel."); }

                switch (message.Kind)
                {
                    case BossWireMessageKind.CombatHitResult:
                        if (!LocalManifestAccepted) { throw new InvalidOperationException("Combat feedback arrived before manifest acceptance."); }
                        HandleCombatHit(BossCombatHitWire.Decode(message));
                        break;
                    case BossWireMessageKind.EncounterSettings:
                        HandleEncounterSettings(BossEncounterSettingsWire.Decode(message));
                        break;
                    case BossWireMessageKind.SessionSettingsUpdate:
                        HandleLiveSettings(BossSessionSettingsWire.DecodeOffer(message));
                        break;
                    case BossWireMessageKind.SessionSettingsOffer:
                        HandleSettingsOffer(BossSessionSettingsWire.DecodeOffer(message));
                        break;
                    case BossWireMessageKind.ManifestVerdict:
                        HandleManifestVerdict(BossWireMessages.DecodeVerdict(message));
                        break;
                    case BossWireMessageKind.EncounterSnapshot:
                        if (!LocalManifestAccepted || !_presentationClock.IsSynchronized)
                        {
                            throw new InvalidOperationException("An encounter snapshot arrived before manifest acceptance and clock synchronization.");
                        }
                        HandleClientSnapshot(BossWireMessages.DecodeSnapshot(message));
                        break;
                    case BossWireMessageKind.RestoredEncounterSnapshot:
                        if (!LocalManifestAccepted || !_presentationClock.IsSynchronized)
                        {
                            throw new InvalidOperationException("Restored encounter data arrived before manifest acceptance and clock synchronization.");
                        }
                        // Restored metadata is stored only when the restored revision is not older
                        // than the replica's current snapshot. The snapshot itself still goes
                        // through HandleClientSnapshot, which ignores stale revisions. A null
                        // marker leaves any earlier marker in place.
                        var restored = BossWireMessages.DecodeRestoredSnapshot(message, out double? duration, out BossSavedItemMarker marker);
                        if (!_clientEncounters.TryGetValue(restored.EncounterId, out ClientEncounterState existing) ||
                            existing.Replica.Snapshot == null || existing.Replica.Snapshot.Revision <= restored.Revision)
                        {
                            _clientRestoredDurations[restored.EncounterId] = duration;
                            if (marker != null) { _clientRestoredMarkers[restored.EncounterId] = marker; }
                        }
                        HandleClientSnapshot(restored);
                        break;
                    case BossWireMessageKind.EncounterForget:
                        if (!LocalManifestAccepted)
                        {
                            throw new InvalidOperationException("An encounter-forget message arrived before manifest acceptance.");
                        }
                        HandleClientForget(BossWireMessages.DecodeForget(message));
                        break;
                    case BossWireMessageKind.ServerClockSync:
                        if (!LocalManifestAccepted) { throw new InvalidOperationException("A server clock sample arrived before manifest acceptance."); }
                        HandleServerClock(BossClockWireMessages.Decode(message));
                        break;
                    case BossWireMessageKind.RodReturnSession:
                        if (!LocalManifestAccepted) { throw new InvalidOperationException("A rod-return session arrived before manifest acceptance."); }
                        HandleRodReturnSession(BossRodReturnWireMessages.DecodeSession(message));
                        break;
                    case BossWireMessageKind.RodReturn:
                        if (!LocalManifestAccepted) { throw new InvalidOperationException("A rod-return command arrived before manifest acceptance."); }
                        HandleRodReturn(BossRodReturnWireMessages.DecodeReturn(message));
                        break;
                    case BossWireMessageKind.PersistentItem:
                    case BossWireMessageKind.PersistentItemForget:
                        if (!LocalManifestAccepted)
                        {
                            throw new InvalidOperationException("Persistent item data arrived before manifest acceptance.");
                        }
                        HandlePersistentItem(message);
                        break;
                    default:
                        throw new InvalidOperationException("The server sent unexpected BossMakerAPI message kind " + (byte)message.Kind + ".");
                }
            }
            catch (Exception caught)
            {
                _log.Error(caught, "Rejected invalid BossMakerAPI server protocol data.");
                RejectLocal("The server sent invalid BossMakerAPI protocol data.");
            }
        }

        /// <summary>
        /// Server side. The first hello fixes the peer's remote digest and compatibility. A repeat
        /// must carry the same digest or the peer is kicked, and a compatible repeat only retries
        /// verification. An incompatible first hello gets an explicit verdict before the kick so
        /// the client can log the difference. A compatible one gets a settings offer, and the
        /// compatible verdict waits for the acknowledgement.
        /// </summary>
        private void HandleManifestHello(NetworkConnection connection, BossRuntimeManifestDescriptor remoteManifest)
        {
            EnsureSessionSettingsRuntimeHealthy();
            if (_manifest == null)
            {
                RejectPeer(connection, KickReason.UnexpectedProblem, "The server BossMakerAPI manifest is unavailable.");
                return;
            }

            if (!_peers.TryGetValue(connection, out PeerState peer))
            {
                peer = new PeerState();
                _peers.Add(connection, peer);
            }

            if (peer.HelloReceived)
            {
                if (!string.Equals(peer.RemoteDigest, remoteManifest.CanonicalDigest, StringComparison.Ordinal))
                {
                    RejectPeer(connection, KickReason.UnusualActivity, "The peer changed its BossMakerAPI manifest during the handshake.");
                }
                else if (peer.ManifestCompatible && connection.IsAuthenticated)
                {
                    VerifyPeer(connection, peer);
                }

                return;
            }

            // A first hello is refused once the peer was rejected or the scene-load hello wait has
            // expired.
            if (peer.Rejected || peer.SceneHelloWait.IsExpired(Time.realtimeSinceStartupAsDouble))
            {
                RejectPeer(connection, KickReason.UnexpectedProblem,
                    "The peer did not complete its BossMakerAPI manifest hello within the scene-load grace period.");
                return;
            }

            // The peer is judged against the compatibility manifest, the same one this process
            // sends in its own hello.
            BossManifestComparison comparison = BossManifestComparer.Compare(_compatibilityManifest, remoteManifest);
            peer.HelloReceived = true;
            peer.SceneHelloWait.Complete();
            peer.ManifestCompatible = comparison.IsCompatible;
            peer.RemoteDigest = remoteManifest.CanonicalDigest;

            var verdict = new BossManifestVerdict(
                comparison.IsCompatible,
                comparison.Code,
                comparison.Path,
                comparison.Message,
                _manifest.CanonicalDigest,
                remoteManifest.CanonicalDigest);

            if (!comparison.IsCompatible)
            {
                // Sent with requireAuthenticated false, so the verdict reaches a peer that has not
                // finished authentication.
                _networkManager.ServerManager.Broadcast(connection, BossWireMessages.EncodeVerdict(verdict), false, Channel.Reliable);
                peer.Rejected = true;
                _log.Warning("BossMakerAPI manifest rejected for peer " + connection.ClientId + ": " +
                    comparison.Code + " at '" + comparison.Path + "'. " + comparison.Message);
                RejectPeer(connection, KickReason.UnexpectedProblem, "The peer BossMakerAPI manifest is incompatible with the server.");
                return;
            }

            // Verification waits for the peer to acknowledge this offer, and
            // HandleSettingsAcknowledgement sends the compatible verdict then.
            SendSettingsOffer(connection, peer);
        }

        /// <summary>
        /// A compatible verdict is allowed only after this client accepted a settings offer,
        /// because the server sends it in reply to the acknowledgement. The verdict is stored for
        /// LastManifestVerdict and HasContentMismatch. If the gate does not accept it, the client
        /// disconnects.
        /// </summary>
        private void HandleManifestVerdict(BossManifestVerdict verdict)
        {
            if (verdict.Compatible && _clientSettingsNonce.Length == 0)
            {
                throw new InvalidOperationException("Manifest acceptance arrived before the host settings offer.");
            }
            _lastManifestVerdict = verdict;
            if (!_clientManifestGate.ApplyVerdict(verdict))
            {
                _log.Warning("BossMakerAPI server manifest mismatch: " + verdict.Code + " at '" + verdict.Path + "'. " + verdict.Message);
                RejectLocal("The server requires a different BossMakerAPI manifest.");
            }
            else
            {
                _log.Info(_networkManager.IsServerStarted
                    ? "BossMakerAPI host manifest accepted through the local handshake."
                    : "BossMakerAPI server manifest accepted.");
            }
        }

        /// <summary>
        /// Does nothing once the peer is verified. Requires authentication, a compatible manifest,
        /// an acknowledged settings offer and no rejection. A newly verified peer gets its
        /// rod-return session and a clock sample. The state replay runs now if the client has
        /// loaded its start scenes, and otherwise later from OnClientLoadedStartScenes.
        /// </summary>
        private void VerifyPeer(NetworkConnection connection, PeerState state)
        {
            if (state.Verified) { return; }
            if (!connection.IsAuthenticated || !state.ManifestCompatible || !state.SettingsGate.Acknowledged || state.Rejected) { return; }

            state.Verified = true;
            _verifiedConnections.Add(connection);
            _log.Info("BossMakerAPI peer " + connection.ClientId + " passed the manifest gate.");

            // Exceptions from these sends, such as the rod peer cap, reach the calling handler,
            // whose catch kicks the peer.
            SendRodReturnSession(connection);
            SendServerClock(connection);
            if (connection.LoadedStartScenes(true))
            {
                RebuildAndReplay(connection);
            }
        }

        /// <summary>
        /// Order matters to the client: persistent items first, then a clock sample, then the
        /// settings of every encounter in one pass and their snapshots in a second. Clients refuse
        /// snapshots until their clock is synchronized, and the settings pass puts each encounter's
        /// immutable settings ahead of every snapshot. Sorting by encounter id gives each late
        /// joiner the same order.
        /// </summary>
        private void RebuildAndReplay(NetworkConnection connection)
        {
            ReplayPersistentItems(connection);
            SendServerClock(connection);
            var encounters = new List<ServerEncounterState>(_serverEncounters.Values);
            encounters.Sort(static (left, right) => string.CompareOrdinal(left.Replica.Snapshot?.EncounterId, right.Replica.Snapshot?.EncounterId));

            foreach (ServerEncounterState tracked in encounters)
            {
                // Despawned encounters are skipped but stay tracked until TryForgetEncounter
                // removes them.
                if (tracked.NetworkObject == null || !tracked.NetworkObject.IsSpawned) { continue; }
                _networkManager.ServerManager.Broadcast(connection, tracked.SettingsWire, true, Channel.Reliable);
                // Re-evaluates this newly verified connection as an observer of the boss object,
                // so the manifest gate condition is checked again for it.
                RebuildObservers(tracked.NetworkObject, connection);
            }
            foreach (ServerEncounterState tracked in encounters)
            {
                if (tracked.NetworkObject == null || !tracked.NetworkObject.IsSpawned) { continue; }
                _networkManager.ServerManager.Broadcast(connection, tracked.Wire, true, Channel.Reliable);
            }
        }

        /// <summary>
        /// Sends clock, settings and snapshot wires, in that order, to each verified active remote
        /// connection. No recipients counts as success; only a broadcast exception returns false.
        /// </summary>
        private bool TryBroadcastLive(ServerEncounterState tracked, out string error)
        {
            error = string.Empty;
            var recipients = new HashSet<NetworkConnection>();
            foreach (NetworkConnection connection in _verifiedConnections)
            {
                // The host's own connection is never a recipient of these broadcasts.
                if (connection != null && connection.IsActive && !connection.IsLocalClient && IsConnectionVerified(connection))
                {
                    recipients.Add(connection);
                }
            }

            if (recipients.Count == 0) { return true; }

            try
            {
                _networkManager.ServerManager.Broadcast(recipients, CreateServerClock(), true, Channel.Reliable);
                _networkManager.ServerManager.Broadcast(recipients, tracked.SettingsWire, true, Channel.Reliable);
                _networkManager.ServerManager.Broadcast(recipients, tracked.Wire, true, Channel.Reliable);
                return true;
            }
            catch (Exception caught)
            {
                error = "The encounter snapshot could not be broadcast: " + caught.Message;
                return false;
            }
        }

        /// <summary>
        /// Looks up the public instance RebuildObservers(NetworkObject, NetworkConnection, bool) on
        /// the server objects type by reflection on each call. A missing method throws
        /// MissingMethodException, which the calling handlers turn into a kick.
        /// </summary>
        private void RebuildObservers(NetworkObject networkObject, NetworkConnection connection)
        {
            object managers = _networkManager.ServerManager.Objects;
            MethodInfo method = managers.GetType().GetMethod(
                "RebuildObservers",
                BindingFlags.Instance | BindingFlags.Public,
                null,
                new[] { typeof(NetworkObject), typeof(NetworkConnection), typeof(bool) },
                null);

            if (method == null) { throw new MissingMethodException(managers.GetType().FullName, "RebuildObservers(NetworkObject, NetworkConnection, bool)"); }

            // The inner exception is rethrown so callers see the real cause, not the reflection
            // wrapper.
            try { method.Invoke(managers, new object[] { networkObject, connection, false }); }
            catch (TargetInvocationException invocation) { throw invocation.InnerException ?? invocation; }
        }

        /// <summary>
        /// Client side. Creates the replica for a new encounter id, applies the snapshot and
        /// notifies subscribers only on a real change. A snapshot that moves a known encounter to
        /// another object id disconnects the client.
        /// </summary>
        private void HandleClientSnapshot(EncounterStateSnapshot snapshot)
        {
            if (!snapshot.NetworkObjectId.HasValue) { throw new InvalidOperationException("A replicated encounter snapshot must identify its FishNet NetworkObject."); }
            int networkObjectId = snapshot.NetworkObjectId.Value;

            if (!_clientEncounters.TryGetValue(snapshot.EncounterId, out ClientEncounterState tracked))
            {
                // A new encounter on an object id still mapped to another encounter means the
                // object id was reused. The old encounter is dropped, with a warning if its last
                // snapshot was not terminal.
                if (_clientEncounterIdsByObject.TryGetValue(networkObjectId, out string staleEncounterId) &&
                    !string.Equals(staleEncounterId, snapshot.EncounterId, StringComparison.Ordinal))
                {
                    if (_clientEncounters.TryGetValue(staleEncounterId, out ClientEncounterState stale) &&
                        stale.Replica.Snapshot != null && !stale.Replica.Snapshot.IsTerminal)
                    {
                        _log.Warning("Replacing non-terminal stale encounter '" + staleEncounterId +
                            "' on reused NetworkObject " + networkObjectId + ".");
                    }
                    _clientEncounters.Remove(staleEncounterId);
                    _clientEncounterIdsByObject.Remove(networkObjectId);
                }
                tracked = new ClientEncounterState(networkObjectId, new EncounterSnapshotReplica(snapshot.EncounterId));
                _clientEncounters.Add(snapshot.EncounterId, tracked);
            }
            else if (tracked.NetworkObjectId != networkObjectId)
            {
                throw new InvalidOperationException("The replicated encounter changed its FishNet NetworkObject identity.");
            }

            EncounterOperationResult result = tracked.Replica.TryApply(snapshot);
            if (!result.Succeeded)
            {
                // A stale revision is logged and ignored. Any other refusal throws and disconnects
                // the client.
                if (result.Code == EncounterOperationCode.StaleRevision)
                {
                    _log.Warning("Ignored stale BossMakerAPI snapshot " + snapshot.Revision + " for '" + snapshot.EncounterId + "'.");
                    return;
                }

                throw new InvalidOperationException(result.Message);
            }

            // Only a changed replica updates the object map and notifies subscribers, so a
            // duplicate snapshot raises nothing.
            if (!result.Changed) { return; }
            _clientEncounterIdsByObject[networkObjectId] = snapshot.EncounterId;
            RaiseSnapshotReceived(snapshot);
        }

        /// <summary>
        /// Each store is cleared only where it still refers to the named encounter and object. A
        /// forget that arrives after the object id was reused by a newer encounter leaves the newer
        /// data alone.
        /// </summary>
        private void HandleClientForget(BossEncounterForget message)
        {
            if (_clientEncounterSettings.TryGetValue(message.NetworkObjectId, out var cachedSettings) &&
                cachedSettings.Settings.EncounterId == message.EncounterId)
            {
                _clientEncounterSettings.Remove(message.NetworkObjectId);
            }
            _clientRestoredDurations.Remove(message.EncounterId);
            _clientRestoredMarkers.Remove(message.EncounterId);
            if (_clientEncounterIdsByObject.TryGetValue(message.NetworkObjectId, out string encounterId) &&
                string.Equals(encounterId, message.EncounterId, StringComparison.Ordinal))
            {
                _clientEncounterIdsByObject.Remove(message.NetworkObjectId);
            }

            if (_clientEncounters.TryGetValue(message.EncounterId, out ClientEncounterState tracked) &&
                tracked.NetworkObjectId == message.NetworkObjectId)
            {
                _clientEncounters.Remove(message.EncounterId);
            }
        }

        /// <summary>
        /// Sends the forget to each verified active remote connection. If the broadcast throws,
        /// every intended recipient is kicked, since each would otherwise keep an encounter the
        /// server no longer tracks.
        /// </summary>
        private void BroadcastForget(string encounterId, int networkObjectId)
        {
            var recipients = new HashSet<NetworkConnection>();
            foreach (NetworkConnection connection in _verifiedConnections)
            {
                if (connection != null && connection.IsActive && !connection.IsLocalClient && IsConnectionVerified(connection))
                {
                    recipients.Add(connection);
                }
            }

            if (recipients.Count == 0) { return; }

            try
            {
                _networkManager.ServerManager.Broadcast(
                    recipients,
                    BossWireMessages.EncodeForget(encounterId, networkObjectId),
                    true,
                    Channel.Reliable);
            }
            catch (Exception caught)
            {
                _log.Error(caught, "BossMakerAPI could not clear client cache for forgotten encounter '" + encounterId + "'.");
                foreach (NetworkConnection connection in recipients)
                {
                    RejectPeer(connection, KickReason.UnexpectedProblem, "Authoritative encounter cleanup could not be synchronized safely.");
                }
            }
        }

        /// <summary>
        /// Each subscriber runs on its own, so one that throws is logged and the rest still receive
        /// the snapshot.
        /// </summary>
        private void RaiseSnapshotReceived(EncounterStateSnapshot snapshot)
        {
            Action<EncounterStateSnapshot> handlers = SnapshotReceived;
            if (handlers == null) { return; }

            foreach (Action<EncounterStateSnapshot> handler in handlers.GetInvocationList())
            {
                try { handler(snapshot); }
                catch (Exception caught)
                {
                    _log.Error(caught, "A BossMakerAPI snapshot presentation subscriber failed for '" + snapshot.EncounterId + "'.");
                }
            }
        }

        /// <summary>
        /// Marks the peer rejected, if it has an entry, and unverified before kicking, so the state
        /// holds even if Kick throws.
        /// </summary>
        private void RejectPeer(NetworkConnection connection, KickReason reason, string message)
        {
            if (_peers.TryGetValue(connection, out PeerState peer)) { peer.Rejected = true; }
            _verifiedConnections.Remove(connection);

            try { connection.Kick(reason, LoggingType.Warning, "BossMakerAPI: " + message); }
            catch (Exception caught) { _log.Error(caught, "BossMakerAPI could not disconnect peer " + connection.ClientId + "."); }
        }

        /// <summary>
        /// Stops the hello schedule and rejects the client gate before stopping the connection, so
        /// nothing more is sent or admitted while the stop completes.
        /// </summary>
        private void RejectLocal(string message)
        {
            _manifestHelloSchedule.Stop();
            _clientManifestGate.Reject();
            _log.Warning(message);
            if (_networkManager.ClientManager.Started)
            {
                try { _networkManager.ClientManager.StopConnection(); }
                catch (Exception caught) { _log.Error(caught, "BossMakerAPI could not stop the incompatible client connection."); }
            }
        }

        /// <summary>
        /// Resets all client-side session data. ClearClientSessionSettings runs first; on a pure
        /// client it also reverts the effective manifest and settings to the local ones.
        /// </summary>
        private void ClearClientState()
        {
            ClearClientSessionSettings();
            _clientRestoredDurations.Clear();
            _clientRestoredMarkers.Clear();
            _clientPersistentItems.Clear();
            _manifestHelloSchedule.Stop();
            ClearClientRodState();
            _clientManifestGate.StopSession();
            _lastManifestVerdict = null;
            _clientEncounters.Clear();
            _clientEncounterSettings.Clear();
            _clientEncounterIdsByObject.Clear();
            _presentationClock.Reset();
        }

        /// <summary>
        /// Walks backward so RemoveAt does not shift entries still to be checked.
        /// </summary>
        private void RemoveFromActiveServices()
        {
            lock (ActiveServicesGate)
            {
                for (int index = ActiveServices.Count - 1; index >= 0; index--)
                {
                    if (ReferenceEquals(ActiveServices[index], this)) { ActiveServices.RemoveAt(index); }
                }
            }
        }

        /// <summary>
        /// Exceptions during removal are ignored and each flag is reset anyway, so Dispose and the
        /// TryStart rollback always finish.
        /// </summary>
        private void UnregisterHandlers()
        {
            if (_eventsRegistered)
            {
                try
                {
                    _networkManager.ClientManager.OnClientConnectionState -= OnClientConnectionState;
                    _networkManager.ServerManager.OnServerConnectionState -= OnServerConnectionState;
                    _networkManager.ServerManager.OnAuthenticationResult -= OnAuthenticationResult;
                    _networkManager.ServerManager.OnRemoteConnectionState -= OnRemoteConnectionState;
                    _networkManager.SceneManager.OnClientLoadedStartScenes -= OnClientLoadedStartScenes;
                }
                catch { }

                _eventsRegistered = false;
            }

            if (_clientBroadcastRegistered)
            {
                try { _networkManager.ClientManager.UnregisterBroadcast<BossWireBroadcast>(OnClientBroadcast); }
                catch { }
                _clientBroadcastRegistered = false;
            }

            if (_serverBroadcastRegistered)
            {
                try { _networkManager.ServerManager.UnregisterBroadcast<BossWireBroadcast>(OnServerBroadcast); }
                catch { }
                _serverBroadcastRegistered = false;
            }
        }

        /// <summary>
        /// Lets callers that fail to bind received encounter settings disconnect this client the
        /// same way a protocol error does.
        /// </summary>
        internal void RejectInvalidEncounterSettings(string reason)
        {
            RejectLocal("The immutable encounter settings could not bind safely: " + reason);
        }

        /// <summary>
        /// Returns the host-provided definition and values for an object only when the cached entry
        /// names the same boss id. Otherwise it returns false and an empty value list.
        /// </summary>
        internal bool TryGetEncounterDefinition(int objectId, string bossId, out BossDefinition definition,
            out IReadOnlyList<BossSessionSettingValue> values)
        {
            if (_clientEncounterSettings.TryGetValue(objectId, out var entry) && entry.Settings.BossId == bossId)
            {
                definition = entry.Definition;
                values = entry.Settings.Values;
                return true;
            }
            definition = null;
            values = Array.Empty<BossSessionSettingValue>();
            return false;
        }

        /// <summary>
        /// Pure clients only. Settings for an encounter already cached on the same object cannot
        /// change: a repeat with the same boss id and digest is ignored, and a different one
        /// disconnects. A new entry must fit the bounded cache, and it overwrites an entry for
        /// another encounter on the same object id.
        /// </summary>
        private void HandleEncounterSettings(BossEncounterSettings settings)
        {
            if (!LocalManifestAccepted || _networkManager.IsServerStarted)
            {
                throw new InvalidOperationException("Encounter settings require an accepted remote host.");
            }
            if (_clientEncounterSettings.TryGetValue(settings.ObjectId, out var existing) &&
                existing.Settings.EncounterId == settings.EncounterId)
            {
                if (existing.Settings.BossId != settings.BossId || existing.Settings.Digest != settings.Digest)
                {
                    throw new InvalidOperationException("A live encounter cannot change its immutable settings.");
                }
                return;
            }
            if (!BossEncounterSettingsWire.CanAdmit(_clientEncounterSettings.Count, _clientEncounterSettings.ContainsKey(settings.ObjectId)))
            {
                throw new InvalidOperationException("The bounded encounter settings cache is full.");
            }
            _clientEncounterSettings[settings.ObjectId] = (settings, settings.Build());
        }

        /// <summary>
        /// Drives the hello and settings timers on every Tick. The server then kicks at most one
        /// peer whose hello wait expired; any others are caught on later ticks.
        /// </summary>
        private void TickManifestHandshake()
        {
            if (!IsReady) { return; }

            TrySendPendingManifestHello();
            TickSessionSettings();

            if (!_networkManager.IsServerStarted) { return; }

            NetworkConnection expired = null;
            double now = Time.realtimeSinceStartupAsDouble;
            foreach (var entry in _peers)
            {
                // Only peers that have not sent a hello and are still active and unrejected can
                // expire here.
                if (!entry.Value.HelloReceived && !entry.Value.Rejected && entry.Key.IsActive &&
                    entry.Value.SceneHelloWait.IsExpired(now))
                {
                    expired = entry.Key;
                    break;
                }
            }

            if (expired != null)
            {
                RejectPeer(expired, KickReason.UnexpectedProblem,
                    "The peer loaded start scenes but did not send its BossMakerAPI manifest hello within 15 seconds.");
            }
        }

        /// <summary>
        /// The schedule decides from the local network tick and real time whether to keep waiting,
        /// send or time out. The hello goes out only when Poll returns Send, and any failure stops
        /// the schedule and disconnects.
        /// </summary>
        private void TrySendPendingManifestHello()
        {
            if (!_manifestHelloSchedule.IsPending) { return; }

            // A schedule left pending after the client stopped is cancelled instead of polled.
            if (!IsReady || !_networkManager.ClientManager.Started)
            {
                _manifestHelloSchedule.Stop();
                return;
            }

            try
            {
                uint localTick = _networkManager.TimeManager.LocalTick;
                BossManifestHelloPoll poll = _manifestHelloSchedule.Poll(localTick, Time.realtimeSinceStartupAsDouble);
                if (poll == BossManifestHelloPoll.TimedOut)
                {
                    RejectLocal("BossMakerAPI could not obtain a nonzero network tick for its manifest hello within 10 seconds.");
                    return;
                }

                if (poll != BossManifestHelloPoll.Send) { return; }

                _networkManager.ClientManager.Broadcast(_manifestHello, Channel.Reliable);
                _log.Info("BossMakerAPI manifest hello queued at local network tick " + localTick + " (" +
                    _manifestHello.Payload.Count + " payload bytes).");
            }
            catch (Exception caught)
            {
                _manifestHelloSchedule.Stop();
                _log.Error(caught, "BossMakerAPI failed to queue its deferred manifest hello.");
                RejectLocal("The BossMakerAPI manifest hello could not be sent.");
            }
        }

        // Restored encounters retain only host-authored presentation facts, never item
        // references. Lifecycle code clears them when an encounter is forgotten.
        internal bool TryGetRestoredDuration(string encounterId, out double? duration)
            => _clientRestoredDurations.TryGetValue(encounterId, out duration);

        internal bool TryGetRestoredMarker(string encounterId, out BossSavedItemMarker marker)
            => _clientRestoredMarkers.TryGetValue(encounterId, out marker);

        /// <summary>
        /// Read-only view of the live client dictionary, so readers see later updates and forgets.
        /// </summary>
        internal IReadOnlyDictionary<int, BossSavedItemMarker> ClientPersistentItems => _clientPersistentItems;

        /// <summary>
        /// Server only. Stores and broadcasts a marker for a spawned object, and publishing again
        /// for the same object id replaces the stored wire. The payload is the object id as Int32
        /// followed by the marker. Failures, including the cap of 4096 ids, are logged and return
        /// false.
        /// </summary>
        internal bool TryPublishPersistentItem(NetworkObject networkObject, BossSavedItemMarker marker)
        {
            if (!IsReady || !_networkManager.IsServerStarted || networkObject == null || !networkObject.IsSpawned) { return false; }
            try
            {
                int objectId = networkObject.ObjectId;
                if (!_serverPersistentItems.ContainsKey(objectId) && _serverPersistentItems.Count >= MaximumPersistentItems)
                { throw new InvalidOperationException("The persistent item replication budget is exhausted."); }
                var wire = BossWireProtocol.Encode(BossWireMessageKind.PersistentItem, writer =>
                {
                    writer.WriteInt32(objectId);
                    BossPersistentPresentationWire.Write(writer, marker);
                });
                _serverPersistentItems[objectId] = new PersistentItemNetworkState(networkObject, marker.SpecimenId, wire);
                BroadcastPersistent(wire);
                return true;
            }
            catch (Exception error)
            {
                _log.Warning("Persistent item publication failed safely: " + error.Message);
                return false;
            }
        }

        /// <summary>
        /// Sweeps server items whose object is gone, no longer spawned or now has a different id,
        /// and sends a forget with the old id and specimen id. An entry is removed only if its
        /// forget broadcast did not throw, so a failed forget is retried on the next sweep.
        /// </summary>
        internal void TickPersistentItems()
        {
            if (!_networkManager.IsServerStarted) { return; }
            // Iterates a copy, because entries are removed during the sweep.
            foreach (KeyValuePair<int, PersistentItemNetworkState> pair in _serverPersistentItems.ToArray())
            {
                NetworkObject networkObject = pair.Value.NetworkObject;
                if (networkObject != null && networkObject.IsSpawned && networkObject.ObjectId == pair.Key) { continue; }

                var forget = BossWireProtocol.Encode(BossWireMessageKind.PersistentItemForget, writer =>
                {
                    writer.WriteInt32(pair.Key);
                    writer.WriteString(pair.Value.SpecimenId);
                });
                try
                {
                    BroadcastPersistent(forget);
                    _serverPersistentItems.Remove(pair.Key);
                }
                catch (Exception error)
                {
                    _log.Warning("Persistent item forget will retry: " + error.Message);
                }
            }
        }

        /// <summary>
        /// Sweeps first so a late joiner is not sent items that are about to be forgotten. Items
        /// are then replayed in ascending object id order, each after its observers are rebuilt for
        /// the connection.
        /// </summary>
        private void ReplayPersistentItems(NetworkConnection connection)
        {
            TickPersistentItems();
            foreach (PersistentItemNetworkState state in _serverPersistentItems
                         .OrderBy(static pair => pair.Key).Select(static pair => pair.Value))
            {
                if (state.NetworkObject == null || !state.NetworkObject.IsSpawned) { continue; }
                RebuildObservers(state.NetworkObject, connection);
                _networkManager.ServerManager.Broadcast(connection, state.Wire, true, Channel.Reliable);
            }
        }

        /// <summary>
        /// Exceptions from the broadcast reach the caller; TickPersistentItems relies on this to
        /// keep an entry for retry.
        /// </summary>
        private void BroadcastPersistent(BossWireBroadcast wire)
        {
            var recipients = new HashSet<NetworkConnection>(_verifiedConnections.Where(static connection =>
                connection != null && connection.IsActive && !connection.IsLocalClient && IsConnectionVerified(connection)));
            if (recipients.Count != 0) { _networkManager.ServerManager.Broadcast(recipients, wire, true, Channel.Reliable); }
        }

        /// <summary>
        /// Payload: Int32 object id, then either a specimen id string for a forget or a marker for
        /// an update. Any read failure or out-of-range value throws and disconnects the client.
        /// </summary>
        private void HandlePersistentItem(BossWireBroadcast message)
        {
            using BossWireReader reader = BossWireProtocol.Decode(message);
            int networkObjectId = reader.ReadInt32();
            // Only ids from 0 to 65534 are accepted; for example, -1 or 65535 disconnects the
            // client.
            if (networkObjectId < 0 || networkObjectId >= (int)ushort.MaxValue)
            { throw new InvalidOperationException("Persistent item network identity is invalid."); }
            if (message.Kind == BossWireMessageKind.PersistentItemForget)
            {
                string specimenId = reader.ReadString() ?? throw new InvalidOperationException("Persistent item identity cannot be null.");
                reader.EnsureComplete();
                // The specimen id must match, so a forget for an older item does not remove a
                // newer marker published under the same object id.
                if (_clientPersistentItems.TryGetValue(networkObjectId, out BossSavedItemMarker current) && current.SpecimenId == specimenId)
                { _clientPersistentItems.Remove(networkObjectId); }
                return;
            }
            BossSavedItemMarker marker = BossPersistentPresentationWire.Read(reader);
            reader.EnsureComplete();
            // As on the server, only new ids count against the cap.
            if (!_clientPersistentItems.ContainsKey(networkObjectId) && _clientPersistentItems.Count >= MaximumPersistentItems)
            { throw new InvalidOperationException("Persistent item replication budget is exhausted."); }
            _clientPersistentItems[networkObjectId] = marker;
        }


        /// <summary>
        /// Rod return is enabled when any definition has a Boolean field set to "1" whose path is
        /// of the form encounter.catchTriggers[i].resetRodAfterReplacement; for example,
        /// "encounter.catchTriggers[2].resetRodAfterReplacement" with value "1" turns it on.
        /// </summary>
        internal static bool IsRodReturnEnabledInManifest(BossRuntimeManifestDescriptor manifest)
        {
            foreach (BossDefinitionManifestEntry definition in manifest.ContentManifest.Definitions)
            {
                foreach (BossManifestField field in definition.Fields)
                {
                    if (field.Kind == BossManifestValueKind.Boolean && field.CanonicalValue == "1" &&
                        field.Path.StartsWith("encounter.catchTriggers[", StringComparison.Ordinal) &&
                        field.Path.EndsWith("].resetRodAfterReplacement", StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Gives each verified remote peer one random session id for the connection's lifetime; a
        /// repeat call resends the same id. Going past the 128-peer cap throws, and the calling
        /// handler turns that into a kick.
        /// </summary>
        private void SendRodReturnSession(NetworkConnection connection)
        {
            if (!_rodReturnEnabled || connection.IsLocalClient) { return; }
            if (!_rodPeers.TryGetValue(connection, out RodPeerState state))
            {
                if (_rodPeers.Count >= MaximumRodPeers) { throw new InvalidOperationException("Rod-return peer budget exceeded."); }
                state = new RodPeerState(Guid.NewGuid().ToString("N"));
                _rodPeers.Add(connection, state);
            }
            _networkManager.ServerManager.Broadcast(connection, BossRodReturnWireMessages.EncodeSession(state.Session), true, Channel.Reliable);
        }

        /// <summary>
        /// Client side. The first session id of a connection clears leftover rod state and is kept.
        /// The same id again is ignored, and a different one disconnects. ClearClientState empties
        /// it when the connection ends.
        /// </summary>
        private void HandleRodReturnSession(string session)
        {
            if (!_rodReturnEnabled) { return; }
            if (_clientRodSession.Length != 0 && !string.Equals(_clientRodSession, session, StringComparison.Ordinal))
            { throw new InvalidOperationException("The server changed rod-return identity within a connection."); }
            if (string.Equals(_clientRodSession, session, StringComparison.Ordinal)) { return; }
            ClearClientRodState();
            _clientRodSession = session;
        }

        /// <summary>
        /// Starts a new cast generation for the local player's rod and reports it at once. Ignored
        /// while a return is being applied, because TryApplyLocalRodReturn rebinds and reports by
        /// itself after the reset.
        /// </summary>
        internal void NotifyRodCastChanged(FishingRod rod)
        {
            if (!_rodReturnEnabled || _applyingRodReturn || !IsReady || !_networkManager.IsClientStarted) { return; }
            try
            {
                if (!TryBindLocalRod(rod, true, out string ignoredReason)) { return; }
                SendLocalRodState(Time.realtimeSinceStartupAsDouble);
            }
            catch (Exception error)
            {
                _localRod = null;
                _pendingRodReturn = null;
                _log.Warning("Rod cast tracking failed safely: " + error.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Records what this client saw land on its bound bait. The object id is kept only while
        /// the catch is spawned with a non-negative id; otherwise TryApplyLocalRodReturn resolves
        /// it later.
        /// </summary>
        internal void NotifyRodCatchObserved(Bait bait, Item item)
        {
            if (!_rodReturnEnabled || _disposed || !_started || !_networkManager.IsClientStarted || bait == null || item == null ||
                _localRod == null || !ReferenceEquals(_localRod.Bait, bait) || !LocalBindingStillValid(_localRod)) { return; }
            _localRod.LastObservedCatch = item;
            _localRod.LastObservedCatchNetworkObject = item.NetworkObject;
            _localRod.LastObservedCatchId = item.NetworkObject != null && item.NetworkObject.IsSpawned && item.NetworkObject.ObjectId >= 0
                ? item.NetworkObject.ObjectId
                : (int?)null;
            // A pending return that names a different catch, or that waits while the catch id is
            // still unknown, is dropped.
            if (_pendingRodReturn != null &&
                (!_localRod.LastObservedCatchId.HasValue || _pendingRodReturn.Command.CatchObjectId != _localRod.LastObservedCatchId.Value))
            { _pendingRodReturn = null; }
        }

        /// <summary>
        /// Binds the rod held by the local player to the current session. With newGeneration false,
        /// an existing binding for the same rod, bait and holder in the same session is kept.
        /// Otherwise the generation advances and a new stamp is built. A new binding drops any
        /// pending return and zeroes _nextRodReport, so the next tick reports it.
        /// </summary>
        private bool TryBindLocalRod(FishingRod rod, bool newGeneration, out string reason)
        {
            // The host's player uses _hostRodSession, because the server never sends a session to
            // its own local connection.
            string session = _networkManager.IsServerStarted ? _hostRodSession : _clientRodSession;
            if (session.Length == 0) { reason = "LocalRodSessionMissing"; return false; }
            if (!LocalManifestAccepted) { reason = "LocalManifestNotAccepted"; return false; }
            if (!TryGetRodOwner(rod, out Player owner, out NetworkConnection connection, out reason)) { return false; }
            if (!connection.IsLocalClient) { reason = "RodOwnerIsNotLocal"; return false; }
            if (!ReferenceEquals(owner, Player.LocalPlayer)) { reason = "RodHolderIsNotLocalPlayer"; return false; }
            reason = string.Empty;
            if (!newGeneration && _localRod != null && _localRod.ReferencesMatch(rod, rod.Bait, owner))
            {
                if (_localRod.Stamp.Session == session) { return true; }
            }
            // At long.MaxValue binding fails instead of wrapping to a negative generation, which
            // the server would ignore as older than its last one.
            if (_localRodGeneration == long.MaxValue) { reason = "LocalRodGenerationExhausted"; return false; }
            _localRodGeneration++;
            _localRod = new RodBinding(rod, rod.Bait, owner, new BossRodCastStamp(
                session, rod.NetworkObject.ObjectId, owner.NetworkObject.ObjectId, connection.ClientId, _localRodGeneration));
            _pendingRodReturn = null;
            _nextRodReport = 0d;
            return true;
        }

        /// <summary>
        /// Schedules the next report one second later, whether or not anything is sent. A host does
        /// not broadcast, because the server reads _localRod directly in TryPrepareRodReturn and
        /// ServerTicketStillValid.
        /// </summary>
        private void SendLocalRodState(double now)
        {
            if (_localRod == null || !LocalBindingStillValid(_localRod)) { return; }
            _nextRodReport = now + 1d;
            if (_networkManager.IsServerStarted) { return; }
            _networkManager.ClientManager.Broadcast(BossRodReturnWireMessages.EncodeCast(_localRod.Stamp), Channel.Reliable);
        }

        /// <summary>
        /// Server side. A report from an unverified or inactive connection, or one naming another
        /// client as owner, throws and gets the sender kicked. Reports for an unknown session, over
        /// the rate limit, with a non-increasing generation, or for a rod the sender does not hold
        /// are ignored. An accepted report replaces the peer's binding and cancels any guard tied
        /// to the previous one.
        /// </summary>
        private void HandleRodCastState(NetworkConnection connection, BossRodCastStamp stamp)
        {
            if (!_rodReturnEnabled) { return; }
            if (!IsConnectionVerified(connection) || !connection.IsAuthenticated || !connection.IsActive) { throw new InvalidOperationException("Rod cast reports require an authenticated compatible peer."); }
            if (!_rodPeers.TryGetValue(connection, out RodPeerState state) || state.Session != stamp.Session) { return; }
            double now = Time.realtimeSinceStartupAsDouble;
            // The window restarts once a second has passed, or when the clock reads earlier than
            // its start. Within one window, reports after the 128th are ignored. The count rises
            // before the owner check, so refused reports also use up the window.
            if (now < state.ReportWindowStarted || now - state.ReportWindowStarted >= 1d)
            { state.ReportWindowStarted = now; state.ReportsInWindow = 0; }
            if (state.ReportsInWindow >= MaximumRodPeers) { return; }
            state.ReportsInWindow++;
            if (stamp.OwnerClientId != connection.ClientId) { throw new InvalidOperationException("A peer attempted to report another rod owner."); }
            if (stamp.Generation <= state.LastGeneration) { return; }
            if (!_networkManager.ServerManager.Objects.Spawned.TryGetValue(stamp.RodObjectId, out NetworkObject rodObject) ||
                rodObject == null || !rodObject.IsSpawned) { return; }
            FishingRod rod = rodObject.GetComponent<FishingRod>();
            if (!TryGetRodOwner(rod, out Player owner, out NetworkConnection ownerConnection, out string ignoredReason) ||
                !ReferenceEquals(ownerConnection, connection) || owner.NetworkObject.ObjectId != stamp.OwnerObjectId) { return; }
            // The old binding's guard is cancelled first, so no ticket stays matched to a cast
            // this peer has already replaced.
            if (state.Binding != null) { CancelGuardForBinding(state.Binding); }
            state.LastGeneration = stamp.Generation;
            state.Binding = new RodBinding(rod, rod.Bait, owner, stamp);
        }

        /// <summary>
        /// Server-side preflight before a catch is replaced. Each failure returns a bracketed
        /// reason code and leaves the game's catch untouched. On success a ticket for the exact
        /// cast stamp becomes a guard on the bait, and later catches there are suppressed until the
        /// ticket is committed, cancelled or no longer valid.
        /// </summary>
        internal bool TryPrepareRodReturn(GameCatchContext context, out BossRodReturnTicket ticket, out string message)
        {
            ticket = null;
            if (!_rodReturnEnabled) { return FailRodReturnPreflight("FeatureNotEnabledInManifest", out message); }
            if (!IsReady) { return FailRodReturnPreflight("ProtocolNotReady", out message); }
            if (!_networkManager.IsServerStarted) { return FailRodReturnPreflight("ServerNotStarted", out message); }
            // A rod return is refused whenever spawning is blocked, for example while any peer is
            // pending or rejected.
            string spawnBlock = SpawnBlockMessage;
            if (spawnBlock.Length != 0) { return FailRodReturnPreflight("SpawnGateBlocked: " + spawnBlock, out message); }
            if (!BossRodReturnNativeAdapter.IsVerified) { return FailRodReturnPreflight("NativeAdapterNotVerified", out message); }
            if (context == null) { return FailRodReturnPreflight("CatchContextMissing", out message); }
            if (!TryGetRodOwner(context.Rod, out Player holder, out NetworkConnection owner, out string preflightReason))
            { return FailRodReturnPreflight(preflightReason + "; rodType=" + ((object)context.Rod == null ? "null" : context.Rod.GetType().FullName), out message); }
            if (context.CatchBait == null) { return FailRodReturnPreflight("CatchBaitMissing", out message); }
            if (!ReferenceEquals(context.Rod.Bait, context.CatchBait)) { return FailRodReturnPreflight("CatchBaitRodMismatch", out message); }
            if (context.CaughtItem == null) { return FailRodReturnPreflight("CaughtItemMissing", out message); }
            if (!ReferenceEquals(context.CatchBait.ServerItemOnBait, context.CaughtItem)) { return FailRodReturnPreflight("ServerCatchMismatch", out message); }
            if (context.CaughtItem.NetworkObject == null) { return FailRodReturnPreflight("CaughtNetworkObjectMissing", out message); }
            if (!context.CaughtItem.NetworkObject.IsSpawned) { return FailRodReturnPreflight("CaughtItemNotSpawned", out message); }

            RodBinding binding;
            // For the host's own player the current local binding is reused, not renewed, and the
            // catch is recorded straight from the server's context. A remote owner must already
            // have a binding from an accepted cast report.
            if (owner.IsLocalClient)
            {
                if (!TryBindLocalRod(context.Rod, false, out string localReason)) { return FailRodReturnPreflight(localReason, out message); }
                binding = _localRod;
                binding.LastObservedCatch = context.CaughtItem;
                binding.LastObservedCatchNetworkObject = context.CaughtItem.NetworkObject;
                binding.LastObservedCatchId = context.CaughtItem.NetworkObject.ObjectId;
            }
            else
            {
                if (!IsConnectionVerified(owner)) { return FailRodReturnPreflight("RemoteOwnerNotManifestVerified", out message); }
                if (!_rodPeers.TryGetValue(owner, out RodPeerState state)) { return FailRodReturnPreflight("RemoteRodSessionMissing", out message); }
                binding = state.Binding;
            }
            if (binding == null) { return FailRodReturnPreflight("AuthenticatedCastTokenNotReceived", out message); }
            if (!binding.ReferencesMatch(context.Rod, context.CatchBait, holder)) { return FailRodReturnPreflight("AuthenticatedCastReferencesChanged", out message); }

            double now = Time.realtimeSinceStartupAsDouble;
            // An existing valid guard refuses the new ticket; an invalid one is cancelled inside
            // this check and the preflight continues.
            if (ShouldSuppressCatchDuringRodReturn(context.CatchBait)) { return FailRodReturnPreflight("OriginalRodReturnAlreadyPending", out message); }
            if (_rodReturnGuards.Count >= MaximumRodPeers) { return FailRodReturnPreflight("RodReturnGuardBudgetExceeded", out message); }
            ticket = new BossRodReturnTicket(this, context, owner, binding.Stamp, now);
            _rodReturnGuards[context.CatchBait] = ticket;
            message = "The exact owner's cast was reserved for return after replacement.";
            return true;
        }

        /// <summary>
        /// Builds the preflight message for every failure reason and always returns false, so
        /// callers can return it directly.
        /// </summary>
        private static bool FailRodReturnPreflight(string reason, out string message)
        {
            message = "Rod return preflight failed [" + reason + "]; the vanilla catch was preserved.";
            return false;
        }

        /// <summary>
        /// Called after the catch was replaced. Requires an uncommitted, uncancelled ticket of this
        /// service that still matches the live cast, and an empty server bait. The ticket's
        /// deadline restarts from now. A host owner is reset at once and the guard removed. A
        /// remote owner gets a reliable command, and the guard stays until it stops being valid and
        /// TickRodReturns cancels it.
        /// </summary>
        internal bool CommitRodReturn(BossRodReturnTicket ticket, out string message)
        {
            message = "Rod return could not be committed after catch replacement.";
            if (ticket == null || !ReferenceEquals(ticket.Protocol, this) || ticket.Committed || ticket.Cancelled || !ServerTicketStillValid(ticket)) { return false; }
            try
            {
                if (ticket.Bait.ServerItemOnBait != null) { return false; }
                ticket.Bait.ResetTimeUnderWater();
                double now = Time.realtimeSinceStartupAsDouble;
                ticket.Created = now;
                ticket.Deadline = now + BossRodReturnPolicy.MaximumWaitSeconds;
                // The command carries the server's current time and time scale, so the client can
                // judge freshness against its presentation clock.
                var command = new BossRodReturnCommand(ticket.Stamp, ticket.CatchObjectId,
                    ticket.CatchId, BossRuntimeServices.CurrentServerTime,
                    BossRuntimeServices.ServerClockTimeScale);
                if (ticket.Owner.IsLocalClient)
                {
                    if (!TryApplyLocalRodReturn(command, out bool waiting))
                    {
                        message = waiting ? "The local rod still has an item; return was refused safely." : "The local cast changed before rod return.";
                        return false;
                    }
                    ticket.Committed = true;
                    CancelRodReturn(ticket);
                    message = "The host owner's original rod was returned using vanilla ResetBait.";
                    return true;
                }
                _networkManager.ServerManager.Broadcast(ticket.Owner,
                    BossRodReturnWireMessages.EncodeReturn(command), true, Channel.Reliable);
                ticket.Committed = true;
                message = "Rod return was requested reliably from the original remote owner; the catch guard lasts at most 3 seconds.";
                return true;
            }
            catch (Exception error) { message = "Rod return failed after replacement: " + error.GetType().Name + ": " + error.Message; return false; }
        }

        /// <summary>
        /// True only while a still-valid guard exists for the bait. A guard that has become invalid
        /// is cancelled on the spot and the catch goes ahead.
        /// </summary>
        internal bool ShouldSuppressCatchDuringRodReturn(Bait bait)
        {
            if (!_rodReturnEnabled || (object)bait == null || !_networkManager.IsServerStarted || !_rodReturnGuards.TryGetValue(bait, out BossRodReturnTicket ticket)) { return false; }
            if (ServerTicketStillValid(ticket)) { return true; }
            CancelRodReturn(ticket);
            return false;
        }

        /// <summary>
        /// Removes the guard only if it still belongs to this ticket, so cancelling an old ticket
        /// never drops a newer guard on the same bait. The ticket is marked cancelled either way.
        /// </summary>
        internal void CancelRodReturn(BossRodReturnTicket ticket)
        {
            if (_rodReturnGuards.TryGetValue(ticket.Bait, out BossRodReturnTicket current) && ReferenceEquals(current, ticket)) { _rodReturnGuards.Remove(ticket.Bait); }
            ticket.Cancelled = true;
        }

        /// <summary>
        /// A ticket stays valid only while the server runs, its deadline has not passed, and the
        /// rod is still held by the same holder and connection with the same bait. The current
        /// binding must also still match the ticket's stamp.
        /// </summary>
        private bool ServerTicketStillValid(BossRodReturnTicket ticket)
        {
            if (_disposed || !_started || !_networkManager.IsServerStarted || ticket.Cancelled ||
                !BossRodReturnPolicy.IsWithinDeadline(Time.realtimeSinceStartupAsDouble, ticket.Created, ticket.Deadline) ||
                !TryGetRodOwner(ticket.Rod, out Player holder, out NetworkConnection owner, out string ignoredReason) ||
                !ReferenceEquals(holder, ticket.Holder) || !ReferenceEquals(owner, ticket.Owner) || !ReferenceEquals(ticket.Rod.Bait, ticket.Bait)) { return false; }
            // The host's player uses the local binding. A remote owner uses its peer binding, and
            // only while the connection stays verified.
            RodBinding binding = owner.IsLocalClient
                ? _localRod
                : _rodPeers.TryGetValue(owner, out RodPeerState state) && IsConnectionVerified(owner) ? state.Binding : null;
            return binding != null && binding.ReferencesMatch(ticket.Rod, ticket.Bait, holder) && BossRodReturnPolicy.Matches(binding.Stamp, ticket.Stamp);
        }

        /// <summary>
        /// Client side. A command counts only for the current session and binding, and only if the
        /// binding's receipt accepts it. It must also be fresh against the synchronized
        /// presentation clock. If the catch is still attached and matches, the command is parked
        /// for TickRodReturns; any other refusal drops it.
        /// </summary>
        private void HandleRodReturn(BossRodReturnCommand command)
        {
            if (!_rodReturnEnabled) { return; }
            if (!string.Equals(_clientRodSession, command.Stamp.Session, StringComparison.Ordinal) || _localRod == null || !_localRod.Receipt.TryAccept(_localRod.Stamp, command))
            {
                return;
            }
            if (!_presentationClock.IsSynchronized ||
                !BossRodReturnPolicy.IsFresh(PresentationServerTime, command.ServerIssuedTime, command.ServerTimeScale)) { return; }
            if (TryApplyLocalRodReturn(command, out bool waiting)) { return; }
            if (!waiting) { return; }
            double now = Time.realtimeSinceStartupAsDouble;
            _pendingRodReturn = new PendingRodReturn(command, now);
        }

        /// <summary>
        /// Resets the rod only when the command's stamp matches a binding that is still valid and
        /// the command names the catch this client saw. waiting becomes true only if the bait still
        /// holds items and each is either absent or the named catch. For catch 42, a bait holding
        /// object 42 waits; one holding 57 does not. After any reset attempt, a new generation is
        /// bound and reported.
        /// </summary>
        private bool TryApplyLocalRodReturn(BossRodReturnCommand command, out bool waiting)
        {
            waiting = false;
            RodBinding binding = _localRod;
            if (binding == null || !BossRodReturnPolicy.Matches(binding.Stamp, command.Stamp) || !LocalBindingStillValid(binding)) { return false; }
            // Only a pure client checks freshness here; a host command comes from CommitRodReturn
            // in the same process.
            if (!_networkManager.IsServerStarted &&
                (!_presentationClock.IsSynchronized || !BossRodReturnPolicy.IsFresh(
                    PresentationServerTime, command.ServerIssuedTime, command.ServerTimeScale)))
            { return false; }
            // A catch seen before it had a valid object id is resolved now. If it still has none,
            // the command cannot be matched and is refused.
            if ((object)binding.LastObservedCatch != null && !binding.LastObservedCatchId.HasValue)
            {
                NetworkObject catchNetworkObject = binding.LastObservedCatchNetworkObject;
                if (catchNetworkObject == null || !catchNetworkObject.IsSpawned || catchNetworkObject.ObjectId < 0) { return false; }
                binding.LastObservedCatchId = catchNetworkObject.ObjectId;
            }
            if (binding.LastObservedCatchId.HasValue && binding.LastObservedCatchId.Value != command.CatchObjectId) { return false; }
            Item active = binding.Bait.ItemOnBait;
            Item serverActive = binding.Bait.ServerItemOnBait;
            if (active != null || serverActive != null)
            {
                waiting = (active == null || (active.NetworkObject != null && active.NetworkObject.ObjectId == command.CatchObjectId)) &&
                    (serverActive == null || (serverActive.NetworkObject != null && serverActive.NetworkObject.ObjectId == command.CatchObjectId));
                return false;
            }
            _pendingRodReturn = null;
            bool applied = false;
            try
            {
                // The flag makes NotifyRodCastChanged ignore cast changes raised by the native
                // reset itself.
                _applyingRodReturn = true;
                BossRodReturnNativeAdapter.Reset(binding.Rod, binding.Bait);
                applied = true;
            }
            catch (Exception error) { _log.Warning("The optional native rod return failed safely: " + error.GetType().Name + "."); }
            finally
            {
                // Whether or not the reset worked, the old binding is discarded. Rebinding with a
                // new generation means the server sees a new cast, and the old stamp can no longer
                // match a command.
                _applyingRodReturn = false;
                _localRod = null;
                _pendingRodReturn = null;
                try { if (TryBindLocalRod(binding.Rod, true, out string ignoredReason)) { SendLocalRodState(Time.realtimeSinceStartupAsDouble); } }
                catch { _localRod = null; }
            }
            if (applied) { _log.Info("Applied the server-confirmed return to the local owner's original rod."); }
            return applied;
        }

        /// <summary>
        /// True while the client runs with an accepted manifest and the bound rod is still in the
        /// local player's hand with the same bait. The stamp's rod id, owner object id and client
        /// id must also still match the live objects.
        /// </summary>
        private bool LocalBindingStillValid(RodBinding binding)
        {
            return _networkManager.IsClientStarted && LocalManifestAccepted &&
                TryGetRodOwner(binding.Rod, out Player owner, out NetworkConnection connection, out string ignoredReason) &&
                connection.IsLocalClient && ReferenceEquals(owner, Player.LocalPlayer) &&
                binding.ReferencesMatch(binding.Rod, binding.Rod.Bait, owner) &&
                owner.Holding != null && ReferenceEquals(owner.Holding.HeldItem, binding.Rod) &&
                binding.Stamp.RodObjectId == binding.Rod.NetworkObject.ObjectId &&
                binding.Stamp.OwnerObjectId == owner.NetworkObject.ObjectId &&
                binding.Stamp.OwnerClientId == connection.ClientId;
        }

        /// <summary>
        /// Walks from rod to bait, holder and connection, and returns the first failing check as a
        /// reason code, which TryPrepareRodReturn puts into its message. The rod must be a type the
        /// native adapter supports, spawned and not deinitializing, and its bait must point back to
        /// it. It must be held in the holder's hand by an active connection.
        /// </summary>
        private static bool TryGetRodOwner(FishingRod rod, out Player holder, out NetworkConnection owner, out string reason)
        {
            holder = null;
            owner = null;
            if (rod == null) { reason = "RodMissing"; return false; }
            if (!BossRodReturnNativeAdapter.SupportsRod(rod)) { reason = "RodTypeNotVerified"; return false; }
            if (rod.NetworkObject == null) { reason = "RodNetworkObjectMissing"; return false; }
            if (!rod.NetworkObject.IsSpawned) { reason = "RodNotSpawned"; return false; }
            if (rod.IsDeinitializing) { reason = "RodDeinitializing"; return false; }
            if (rod.Bait == null) { reason = "RodBaitMissing"; return false; }
            if (!ReferenceEquals(rod.Bait.FishingRod, rod)) { reason = "BaitRodMismatch"; return false; }
            if (rod.Holder == null) { reason = "RodHolderMissing"; return false; }
            holder = rod.Holder;
            if (holder.NetworkObject == null) { reason = "HolderNetworkObjectMissing"; return false; }
            if (!holder.NetworkObject.IsSpawned) { reason = "HolderNotSpawned"; return false; }
            if (holder.Owner == null) { reason = "HolderConnectionMissing"; return false; }
            if (!holder.Owner.IsActive) { reason = "HolderConnectionInactive"; return false; }
            if (holder.Holding == null) { reason = "HolderHoldingMissing"; return false; }
            if (!ReferenceEquals(holder.Holding.HeldItem, rod)) { reason = "RodNotHeldInHand"; return false; }
            owner = holder.Owner;
            reason = string.Empty;
            return true;
        }

        private void TickRodReturns()
        {
            if (!_rodReturnEnabled || !IsReady) { return; }
            try
            {
                double now = Time.realtimeSinceStartupAsDouble;
                // The client part keeps the local binding current, sends due reports and retries a
                // parked return.
                if (_networkManager.IsClientStarted && LocalManifestAccepted)
                {
                    Player player = Player.LocalPlayer;
                    FishingRod held = player == null || player.Holding == null ? null : player.Holding.HeldItem as FishingRod;
                    // With no rod in hand, or a rod that can no longer be bound, all local rod
                    // state is dropped.
                    if (held == null || !TryBindLocalRod(held, false, out string ignoredReason)) { _localRod = null; _pendingRodReturn = null; }
                    else
                    {
                        if (now >= _nextRodReport) { SendLocalRodState(now); }
                        PendingRodReturn pending = _pendingRodReturn;
                        if (pending != null)
                        {
                            // An expired pending return is dropped with a warning. Otherwise it is
                            // retried and dropped once it applies or stops waiting.
                            if (!BossRodReturnPolicy.IsWithinDeadline(now, pending.Created, pending.Deadline)) { _pendingRodReturn = null; _log.Warning("Rod return expired while waiting for the original catch to detach; no rod was reset."); }
                            else if (TryApplyLocalRodReturn(pending.Command, out bool waiting) || !waiting) { _pendingRodReturn = null; }
                        }
                    }
                }
                // The server part cancels every guard that is no longer valid. It does nothing on
                // a pure client, whose guard map stays empty.
                _expiredRodGuards.Clear();
                foreach (KeyValuePair<Bait, BossRodReturnTicket> entry in _rodReturnGuards)
                {
                    if (!ServerTicketStillValid(entry.Value)) { _expiredRodGuards.Add(entry.Key); }
                }
                foreach (Bait bait in _expiredRodGuards)
                {
                    if (_rodReturnGuards.TryGetValue(bait, out BossRodReturnTicket ticket)) { CancelRodReturn(ticket); }
                }
            }
            catch (Exception error)
            {
                // Any failure drops the local rod state, and the warning is limited to one per 10
                // seconds so a recurring fault does not flood the log.
                _pendingRodReturn = null;
                _localRod = null;
                double maintenanceNow = Time.realtimeSinceStartupAsDouble;
                if (maintenanceNow >= _nextRodMaintenanceWarning)
                {
                    _nextRodMaintenanceWarning = maintenanceNow + 10d;
                    _log.Warning("Rod return maintenance failed safely: " + error.GetType().Name + ".");
                }
            }
        }

        /// <summary>
        /// Cancels the bait's guard only if it was issued for this binding's stamp.
        /// </summary>
        private void CancelGuardForBinding(RodBinding binding)
        {
            if (_rodReturnGuards.TryGetValue(binding.Bait, out BossRodReturnTicket ticket) && BossRodReturnPolicy.Matches(ticket.Stamp, binding.Stamp)) { CancelRodReturn(ticket); }
        }

        private void ClearClientRodState()
        {
            _clientRodSession = string.Empty;
            _localRod = null;
            _pendingRodReturn = null;
            _localRodGeneration = 0L;
            _nextRodReport = 0d;
            _applyingRodReturn = false;
            _nextRodMaintenanceWarning = 0d;
        }

        /// <summary>
        /// Cancels every outstanding ticket before clearing. The new host session id makes
        /// TryBindLocalRod replace any host binding stamped with the old one on its next call.
        /// </summary>
        private void ClearServerRodState()
        {
            foreach (BossRodReturnTicket ticket in _rodReturnGuards.Values) { ticket.Cancelled = true; }
            _rodReturnGuards.Clear();
            _rodPeers.Clear();
            _expiredRodGuards.Clear();
            _hostRodSession = Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Cancels the guard tied to the peer's last cast before forgetting the peer.
        /// </summary>
        private void RemoveRodPeer(NetworkConnection connection)
        {
            if (_rodPeers.TryGetValue(connection, out RodPeerState state) && state.Binding != null) { CancelGuardForBinding(state.Binding); }
            _rodPeers.Remove(connection);
        }


        /// <summary>
        /// Server time estimated by the presentation clock for the current real time; it means
        /// nothing until a clock sample has been observed.
        /// </summary>
        internal double PresentationServerTime => _presentationClock.GetTime(Time.realtimeSinceStartupAsDouble);

        /// <summary>
        /// Per-frame driver: handshake and settings timers, rod maintenance, then a clock heartbeat
        /// on the server.
        /// </summary>
        internal void Tick()
        {
            TickManifestHandshake();
            TickRodReturns();
            if (!IsReady || !_networkManager.IsServerStarted) { return; }
            double now = Time.realtimeSinceStartupAsDouble;
            // The heartbeat goes out at most once per second of real time, and only to verified
            // active remote connections.
            if (now < _nextClockHeartbeat) { return; }
            _nextClockHeartbeat = now + 1d;
            if (_verifiedConnections.Count == 0) { return; }
            var recipients = new HashSet<NetworkConnection>();
            foreach (NetworkConnection connection in _verifiedConnections)
            {
                if (connection != null && connection.IsActive && !connection.IsLocalClient && IsConnectionVerified(connection)) { recipients.Add(connection); }
            }
            if (recipients.Count == 0) { return; }
            try { _networkManager.ServerManager.Broadcast(recipients, CreateServerClock(), true, Channel.Reliable); }
            catch (Exception error) { _log.Warning("BossMakerAPI clock heartbeat could not be sent: " + error.Message); }
        }

        /// <summary>
        /// Samples the current server time and time scale from BossRuntimeServices each time it is
        /// called.
        /// </summary>
        private BossWireBroadcast CreateServerClock()
        {
            return BossClockWireMessages.Encode(new BossServerClockSample(
                BossRuntimeServices.CurrentServerTime, BossRuntimeServices.ServerClockTimeScale));
        }

        /// <summary>
        /// The host's own client never gets clock samples over the network.
        /// </summary>
        private void SendServerClock(NetworkConnection connection)
        {
            if (connection.IsLocalClient) { return; }
            _networkManager.ServerManager.Broadcast(connection, CreateServerClock(), true, Channel.Reliable);
        }

        /// <summary>
        /// Client side. The one-way delay is taken as half of TimeManager.RoundTripTime, read as
        /// milliseconds; an 80 ms round trip gives 0.04 seconds. A sample the clock refuses throws
        /// and disconnects the client.
        /// </summary>
        private void HandleServerClock(BossServerClockSample sample)
        {
            double oneWaySeconds = Math.Max(0d, _networkManager.TimeManager.RoundTripTime / 2000d);
            if (!_presentationClock.TryObserve(sample.ServerTime, Time.realtimeSinceStartupAsDouble,
                oneWaySeconds, sample.TimeScale))
            { throw new InvalidOperationException("The server clock sample was invalid or moved backwards."); }
        }

        /// <summary>
        /// Start clears server session state once per session and begins a save-bridge session.
        /// Stop clears both server and client state and notifies subscribers, but only once the
        /// manager reports the server stopped after a start was seen.
        /// </summary>
        private void OnServerConnectionState(ServerConnectionStateArgs args)
        {
            if (_disposed || !_started) { return; }
            if (args.ConnectionState == LocalConnectionState.Started)
            {
                // A repeated start event in the same session is ignored.
                if (_serverSessionObserved) { return; }
                BossNativeSaveBridge.BeginSession();
                ClearServerSessionState();
                _serverSessionObserved = true;
            }
            else if (args.ConnectionState == LocalConnectionState.Stopped &&
                !_networkManager.IsServerStarted && _serverSessionObserved)
            {
                _serverSessionObserved = false;
                ClearServerSessionState();
                ClearClientState();
                RaiseSessionEvent(ServerSessionStopped, "server stopped");
            }
        }

        /// <summary>
        /// Also used on server start, so a new session never inherits peers, encounters, items or
        /// rod guards.
        /// </summary>
        internal void ClearServerSessionState()
        {
            _serverPersistentItems.Clear();
            ClearServerRodState();
            _verifiedConnections.Clear();
            _peers.Clear();
            _serverEncounters.Clear();
            _serverEncounterIdsByObject.Clear();
            _nextClockHeartbeat = 0d;
        }

        /// <summary>
        /// Subscribers run one by one, so a failing handler is logged and the remaining ones still
        /// run.
        /// </summary>
        private void RaiseSessionEvent(Action handlers, string transition)
        {
            if (handlers == null) { return; }
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); } catch (Exception error)
                { _log.Error(error, "BossMakerAPI session cleanup subscriber failed: " + transition + "."); }
            }
        }

        /// <summary>
        /// Passes whether a server is still running in this process, and runs each subscriber on
        /// its own like RaiseSessionEvent.
        /// </summary>
        private void RaiseClientSessionStopped(bool serverStillStarted)
        {
            Action<bool> handlers = ClientSessionStopped;
            if (handlers == null) { return; }
            foreach (Action<bool> handler in handlers.GetInvocationList())
            {
                try { handler(serverStillStarted); }
                catch (Exception error)
                { _log.Error(error, "BossMakerAPI client session cleanup subscriber failed."); }
            }
        }

        /// <summary>
        /// Builds a new filtered copy on every call, so callers never see later changes to the
        /// effective settings.
        /// </summary>
        internal IReadOnlyList<BossSessionSettingValue> EffectiveBossSettings(string bossId) =>
            Array.AsReadOnly(_effectiveSettings.Where(value => value.BossId == bossId).ToArray());

        /// <summary>
        /// Main-thread only. Definitions are replaced by id in the local set, and a revised
        /// manifest is built. A client connected to a remote host only saves the result as local
        /// preferences. A host with pending peers, or inside the 0.35-second throttle, queues it.
        /// Otherwise it is applied and published at once, including when no session runs.
        /// </summary>
        internal bool TryUpdateLocalSettings(IReadOnlyDictionary<string, BossDefinition> definitions,
                                             IReadOnlyList<BossSessionSettingValue> values, out string message)
        {
            if (Thread.CurrentThread.ManagedThreadId != _settingsMainThread)
            { message = "Live settings must be changed on Unity's main thread."; return false; }
            if (!IsReady) { message = "The live settings runtime is unavailable."; return false; }
            try
            {
                EnsureSessionSettingsRuntimeHealthy();
                // Definitions whose ids are not in the local set are ignored; the rest replace
                // their local counterparts.
                BossDefinition[] revisedLocal = _localDefinitions.Select(definition =>
                    definitions.TryGetValue(definition.Id, out BossDefinition revised) ? revised : definition).ToArray();
                var revisedManifest = BossSessionManifestFactory.WithDefinitions(_localManifest, revisedLocal);
                // The encoded offer is discarded. Only whether encoding throws matters, and the
                // catch below turns that into the returned message.
                BossSessionSettingsWire.EncodeOffer(new BossSessionSettingsOffer(
                    Guid.NewGuid().ToString("N"), _compatibilityManifest.CanonicalDigest,
                    revisedManifest.CanonicalDigest, values), BossWireMessageKind.SessionSettingsUpdate);

                if (!_networkManager.IsServerStarted && _networkManager.ClientManager.Started)
                {
                    // Never mutate a remote host's runtime. The next handshake provides an
                    // immutable agreement, and a save failure cannot disconnect or affect play.
                    _localDefinitions = revisedLocal;
                    _localManifest = revisedManifest;
                    _localSettings = values.ToArray();
                    _pendingLocalSettings = null;
                    message = "Local preferences saved for future hosting. The connected host's settings remain authoritative.";
                    return true;
                }

                // Queued settings replace any earlier queued ones; local preferences are updated
                // now, and TickSessionSettings applies the queue later.
                if (_networkManager.IsServerStarted && (HasPendingSettingsPeer() || Time.realtimeSinceStartupAsDouble < _nextLiveSettingsApply))
                {
                    _localDefinitions = revisedLocal;
                    _localManifest = revisedManifest;
                    _localSettings = values.ToArray();
                    _pendingLocalSettings = new BossPendingSettingsUpdate(definitions, values, revisedManifest);
                    message = "Settings queued for the next safe synchronized update; existing encounters remain unchanged.";
                    return true;
                }

                // Local preferences change only after the apply succeeds, so a refused change
                // leaves them as they were.
                if (!ApplyAndPublishLocalSettings(definitions, values, revisedManifest, out message)) { return false; }
                _localDefinitions = revisedLocal;
                _localManifest = revisedManifest;
                _localSettings = values.ToArray();
                _pendingLocalSettings = null;
                message = "Settings applied to future catches and encounters. Existing encounters remain unchanged.";
                return true;
            }
            catch (Exception error) { message = "Live settings could not be applied: " + error.Message; return false; }
        }

        /// <summary>
        /// True when any active client connection has no peer state yet or is neither verified nor
        /// rejected.
        /// </summary>
        private bool HasPendingSettingsPeer() => _networkManager.ServerManager.Clients.Values.Any(connection =>
            connection != null && connection.IsActive &&
            (!_peers.TryGetValue(connection, out PeerState peer) || (!peer.Verified && !peer.Rejected)));

        /// <summary>
        /// Installs definitions through the callback, then adopts the manifest and values and
        /// restarts the 0.35-second throttle. On a server each verified remote peer gets a
        /// SessionSettingsUpdate, and a peer whose send fails is kicked.
        /// </summary>
        private bool ApplyAndPublishLocalSettings(
            IReadOnlyDictionary<string, BossDefinition> definitions, IReadOnlyList<BossSessionSettingValue> values,
            BossRuntimeManifestDescriptor manifest, out string error)
        {
            var offer = new BossSessionSettingsOffer(Guid.NewGuid().ToString("N"),
                _compatibilityManifest.CanonicalDigest, manifest.CanonicalDigest, values);
            BossWireBroadcast wire = BossSessionSettingsWire.EncodeOffer(offer, BossWireMessageKind.SessionSettingsUpdate);
            if (_applySessionDefinitions == null) { error = "The settings runtime is unavailable."; return false; }
            if (!_applySessionDefinitions(definitions, out error)) { return false; }
            _manifest = manifest;
            _effectiveSettings = values.ToArray();
            _nextLiveSettingsApply = Time.realtimeSinceStartupAsDouble + 0.35;
            if (_networkManager.IsServerStarted)
            {
                // The host's own client gate moves to the new digest, so it keeps admitting
                // messages checked against the effective manifest.
                if (LocalManifestAccepted) { _clientManifestGate.UpdateAcceptedDigest(manifest.CanonicalDigest); }
                // Iterates a copy, because RejectPeer removes connections from the set during the
                // loop.
                foreach (NetworkConnection connection in _verifiedConnections.ToArray())
                {
                    if (connection == null || !connection.IsActive || connection.IsLocalClient) { continue; }
                    try { _networkManager.ServerManager.Broadcast(connection, wire, true, Channel.Reliable); }
                    catch (Exception caught) { RejectPeer(connection, KickReason.UnexpectedProblem, "Host settings could not be synchronized: " + caught.Message); }
                }
            }
            return true;
        }

        /// <summary>
        /// Pure clients only. The offer must keep the compatibility digest, and rebuilding the
        /// effective manifest from its values must give exactly the offered digest. The definitions
        /// are installed, and then the manifest, values and gate digest are updated. Any failure
        /// throws and disconnects.
        /// </summary>
        private void HandleLiveSettings(BossSessionSettingsOffer offer)
        {
            if (!LocalManifestAccepted || _networkManager.IsServerStarted)
            { throw new InvalidOperationException("Live settings require an accepted remote host."); }
            EnsureSessionSettingsRuntimeHealthy();
            if (offer.CompatibilityDigest != _compatibilityManifest.CanonicalDigest ||
                !BossSessionSettings.TryBuildEffective(offer.Values, out IReadOnlyDictionary<string, BossDefinition> definitions, out string error))
            { throw new InvalidOperationException("Invalid live host settings."); }
            IEnumerable<BossDefinition> managed = _localDefinitions.Select(definition =>
                definitions.TryGetValue(definition.Id, out BossDefinition effective) ? effective : definition);
            BossRuntimeManifestDescriptor effectiveManifest = BossSessionManifestFactory.WithDefinitions(_localManifest, managed);
            if (effectiveManifest.CanonicalDigest != offer.EffectiveDigest) { throw new InvalidOperationException("Live host settings digest mismatch."); }
            if (_applySessionDefinitions == null || !_applySessionDefinitions(definitions, out error))
            { throw new InvalidOperationException("Live host settings could not be installed."); }
            _manifest = effectiveManifest;
            _effectiveSettings = offer.Values;
            _clientManifestGate.UpdateAcceptedDigest(effectiveManifest.CanonicalDigest);
            _log.Info("Updated host settings for future catches and encounters; existing encounters and local CFG files were preserved.");
        }

        /// <summary>
        /// Called once from TryStart. It snapshots the registry definitions and host values and
        /// builds the compatibility manifest. It then test-encodes an offer; the result is
        /// discarded, so only whether encoding throws matters.
        /// </summary>
        private void InitializeSessionSettings(BossRuntimeManifestDescriptor manifest)
        {
            _localManifest = manifest;
            _localDefinitions = BossRegistry.All.ToArray();
            _localSettings = BossSessionSettings.SnapshotHostValues();
            _effectiveSettings = _localSettings;
            _compatibilityManifest = BossSessionManifestFactory.WithDefinitions(
                manifest, BossSessionSettings.CompatibilityDefinitions(_localDefinitions));
            BossSessionSettingsWire.EncodeOffer(new BossSessionSettingsOffer(
                new string('0', 32), _compatibilityManifest.CanonicalDigest,
                manifest.CanonicalDigest, _localSettings), BossWireMessageKind.SessionSettingsOffer);
        }

        /// <summary>
        /// Starts the peer's acknowledgement gate with a fresh nonce and the current manifest
        /// digest, then sends the offer. The offer goes with requireAuthenticated false, so
        /// negotiation can overlap authentication.
        /// </summary>
        private void SendSettingsOffer(NetworkConnection connection, PeerState state)
        {
            state.SettingsGate.Begin(Guid.NewGuid().ToString("N"), _manifest.CanonicalDigest, Time.realtimeSinceStartupAsDouble);
            var offer = new BossSessionSettingsOffer(state.SettingsGate.Nonce, _compatibilityManifest.CanonicalDigest,
                _manifest.CanonicalDigest, _effectiveSettings);
            _networkManager.ServerManager.Broadcast(connection,
                BossSessionSettingsWire.EncodeOffer(offer, BossWireMessageKind.SessionSettingsOffer), false, Channel.Reliable);
            _log.Debug("BossMakerAPI peer " + connection.ClientId + " matched content; awaiting host settings acknowledgement.");
        }

        /// <summary>
        /// Client side, also run by the host's own client. Only one offer is accepted per
        /// connection, and only before the 30-second deadline. Rebuilding the effective manifest
        /// from the offered values must give exactly the offered digest. The client adopts it,
        /// restarts its gate with the new digest, records the nonce and acknowledges.
        /// </summary>
        private void HandleSettingsOffer(BossSessionSettingsOffer offer)
        {
            EnsureSessionSettingsRuntimeHealthy();
            if (_clientSettingsDeadline <= 0d || Time.realtimeSinceStartupAsDouble >= _clientSettingsDeadline)
            { throw new InvalidOperationException("The host settings negotiation expired."); }
            if (_clientSettingsNonce.Length != 0) { throw new InvalidOperationException("The server sent a second settings offer for this connection."); }
            if (offer.CompatibilityDigest != _compatibilityManifest.CanonicalDigest)
            { throw new InvalidOperationException("The server has incompatible content or settings declarations."); }
            if (!BossSessionSettings.TryBuildEffective(offer.Values, out IReadOnlyDictionary<string, BossDefinition> definitions, out string error))
            { throw new InvalidOperationException("The host settings were rejected: " + error); }
            IEnumerable<BossDefinition> managed = _localDefinitions.Select(definition =>
                definitions.TryGetValue(definition.Id, out BossDefinition effective) ? effective : definition);
            BossRuntimeManifestDescriptor effectiveManifest = BossSessionManifestFactory.WithDefinitions(_localManifest, managed);
            if (effectiveManifest.CanonicalDigest != offer.EffectiveDigest)
            { throw new InvalidOperationException("Host settings did not produce the exact server runtime manifest."); }
            // The host's own client must derive the digest it already uses, because a client offer
            // never overrides the server's settings.
            if (_networkManager.IsServerStarted)
            {
                if (effectiveManifest.CanonicalDigest != _manifest.CanonicalDigest) { throw new InvalidOperationException("The local server settings cannot be overridden by a client offer."); }
            }
            else if (definitions.Count != 0)
            {
                // An offer that carries no values needs no install, so the callback may be missing
                // in that case.
                if (_applySessionDefinitions == null) { throw new InvalidOperationException("The session settings runtime is unavailable."); }
                if (!_applySessionDefinitions(definitions, out error)) { throw new InvalidOperationException(error); }
            }
            _manifest = effectiveManifest;
            _effectiveSettings = offer.Values;
            _rodReturnEnabled = IsRodReturnEnabledInManifest(effectiveManifest);
            // The gate restarts with the effective digest, which is the one later verdicts and
            // messages are checked against.
            _clientManifestGate.StartSession(effectiveManifest.CanonicalDigest);
            _clientSettingsNonce = offer.Nonce;
            _networkManager.ClientManager.Broadcast(BossSessionSettingsWire.EncodeAcknowledgement(offer.Nonce, effectiveManifest.CanonicalDigest), Channel.Reliable);
            _log.Info("BossMakerAPI host settings applied in memory: " + offer.Values.Count + " values; effective manifest " + effectiveManifest.CanonicalDigest + ". Local CFG files were not changed.");
        }

        /// <summary>
        /// Server side. Only a peer with a compatible hello may acknowledge. The first
        /// acknowledgement sends the compatible verdict and tries verification; repeats pass
        /// through the gate but send nothing more.
        /// </summary>
        private void HandleSettingsAcknowledgement(NetworkConnection connection, BossSessionSettingsAcknowledgement acknowledgement)
        {
            if (!_peers.TryGetValue(connection, out PeerState peer) || !peer.HelloReceived || !peer.ManifestCompatible || peer.Rejected)
            { throw new InvalidOperationException("Settings acknowledgement arrived without a compatible hello."); }
            bool alreadyAcknowledged = peer.SettingsGate.Acknowledged;
            peer.SettingsGate.Acknowledge(acknowledgement, Time.realtimeSinceStartupAsDouble);
            if (alreadyAcknowledged) { return; }
            var verdict = new BossManifestVerdict(true, BossManifestDifferenceCode.None, string.Empty,
                "Content and effective host settings match.", _manifest.CanonicalDigest, acknowledgement.Digest);
            _networkManager.ServerManager.Broadcast(connection, BossWireMessages.EncodeVerdict(verdict), false, Channel.Reliable);
            if (connection.IsAuthenticated) { VerifyPeer(connection, peer); }
        }

        /// <summary>
        /// Applies queued host settings when no session runs or when no peer is pending and the
        /// throttle has elapsed. It also enforces the client's 30-second negotiation deadline and
        /// kicks at most one server peer per tick whose acknowledgement gate expired.
        /// </summary>
        private void TickSessionSettings()
        {
            if (_pendingLocalSettings != null &&
                ((!_networkManager.ClientManager.Started && !_networkManager.IsServerStarted) ||
                 (_networkManager.IsServerStarted && !HasPendingSettingsPeer() &&
                  Time.realtimeSinceStartupAsDouble >= _nextLiveSettingsApply)))
            {
                if (ApplyAndPublishLocalSettings(_pendingLocalSettings.Definitions, _pendingLocalSettings.Values, _pendingLocalSettings.Manifest, out string message))
                { _log.Info("Queued host settings applied; existing encounters remain unchanged."); }
                else { _log.Warning("Queued host settings could not be applied: " + message); }
                // The queue is cleared whether or not the apply worked; a failure is only logged.
                _pendingLocalSettings = null;
            }
            // Counts only while the client runs without an accepted manifest; once accepted, the
            // deadline no longer applies.
            if (_clientSettingsDeadline > 0d && _networkManager.ClientManager.Started && !LocalManifestAccepted &&
                Time.realtimeSinceStartupAsDouble >= _clientSettingsDeadline)
            { RejectLocal("BossMakerAPI host settings negotiation did not finish within 30 seconds."); return; }
            if (!_networkManager.IsServerStarted) { return; }
            NetworkConnection expired = null;
            double now = Time.realtimeSinceStartupAsDouble;
            // Only unrejected, active peers with an expired gate are kicked, one per tick.
            foreach (var entry in _peers)
            {
                if (!entry.Value.Rejected && entry.Key.IsActive && entry.Value.SettingsGate.IsExpired(now))
                { expired = entry.Key; break; }
            }
            if (expired != null)
            { RejectPeer(expired, KickReason.UnexpectedProblem, "The peer did not acknowledge the host settings within 15 seconds."); }
        }

        /// <summary>
        /// On a pure client the effective manifest, settings and rod-return flag return to the
        /// local ones. A host keeps its effective state, because the server is still using it.
        /// </summary>
        private void ClearClientSessionSettings()
        {
            _clientSettingsNonce = string.Empty;
            _clientSettingsDeadline = 0d;
            if (!_networkManager.IsServerStarted && _localManifest != null)
            {
                _manifest = _localManifest;
                _effectiveSettings = _localSettings;
                _rodReturnEnabled = IsRodReturnEnabledInManifest(_localManifest);
            }
        }

        /// <summary>
        /// Turns a non-empty error from the optional health callback into an exception for the
        /// caller's catch block to handle.
        /// </summary>
        private void EnsureSessionSettingsRuntimeHealthy()
        {
            string error = _sessionSettingsError?.Invoke();
            if (!string.IsNullOrEmpty(error)) { throw new InvalidOperationException(error); }
        }

        /// <summary>
        /// Resolved once per process. Null when ObserverManager has no non-public
        /// AddDefaultConditions(NetworkObject), and then TryInstallManifestGate fails for every
        /// prefab.
        /// </summary>
        private static readonly MethodInfo AddDefaultConditionsMethod = typeof(ObserverManager).GetMethod(
            "AddDefaultConditions",
            BindingFlags.Instance | BindingFlags.NonPublic,
            null,
            new[] { typeof(NetworkObject) },
            null);

    }
}
