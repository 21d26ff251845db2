/*
 * BepInEx plugin entry point that wires up the boss runtime. Awake binds and re-clamps options,
 * then builds the services and catch-trigger handling and attaches the shared services to the
 * registry and spawners. It applies Harmony patches only when enabled and allowed by the
 * compatibility guard. A coroutine then waits until the services can initialize and initializes
 * them with the FishNet network manager. Update ticks the services each frame and reacts to
 * session and server start/stop transitions, and OnDestroy tears everything down.
 */
using System.Collections;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using FishNet;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    [BepInPlugin("com.brarotra.beltetra.bossmakerapi", "BossMakerAPI", "0.10.4")]
    [BepInDependency("norletia.HTF.MoreItemAPI", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInProcess("BelteTra.exe")]
    public sealed class BossMakerPlugin : BaseUnityPlugin
    {
        private Harmony _harmony;
        private BossRuntimeServices _services;
        private BepInExBossLogger _log;
        private ConfigFile _advancedConfig;
        private BossCatchTriggerRuntime _catchTriggers;
        private GameCatchSourceAdapter _catchSource;
        /// <summary>
        /// Previous-frame flags; Update compares against them so it acts only on transitions.
        /// </summary>
        private bool _sessionWasStarted;
        private bool _serverWasStarted;

        private void Awake()
        {
            BossMakerOptions options = BindOptions();
            var log = new BepInExBossLogger(Logger, options.EnableDebugLogging);
            _log = log;
            // Validate errors are only logged. The following lines reset each out-of-range value
            // to its default, using the same bounds as the advanced config.
            foreach (string error in options.Validate()) log.Error("Invalid configuration: " + error);
            // NaN fails both comparisons in the is-pattern, so it is rejected explicitly.
            if (float.IsNaN(options.PhasePollingInterval) || float.IsInfinity(options.PhasePollingInterval) || options.PhasePollingInterval is < .1f or > 1f) options.PhasePollingInterval = .15f;
            if (options.MaximumActiveCustomBosses is < 1 or > 64) options.MaximumActiveCustomBosses = 8;
            if (options.MaximumOwnedMinionsGlobal is < 0 or > 4096) options.MaximumOwnedMinionsGlobal = 256;
            if (options.MaximumOwnedHazardsGlobal is < 0 or > 4096) options.MaximumOwnedHazardsGlobal = 128;
            if (options.MaximumScheduledAbilitiesGlobal is < 1 or > 4096) options.MaximumScheduledAbilitiesGlobal = 128;
            if (float.IsNaN(options.MinimumTelegraphLeadTimeSeconds) || float.IsInfinity(options.MinimumTelegraphLeadTimeSeconds) || options.MinimumTelegraphLeadTimeSeconds is < .1f or > 5f) options.MinimumTelegraphLeadTimeSeconds = .35f;
            _services = new BossRuntimeServices(options, log);
            _catchTriggers = new BossCatchTriggerRuntime(log, null, null);
            _catchSource = new GameCatchSourceAdapter(_catchTriggers.HandleCatch);
            // Errors thrown by external event subscribers are routed to this log; OnDestroy clears
            // the sink.
            SafeEventDispatcher.ExceptionSink = (exception, subscriber) => log.Error(
                exception,
                "External BossMakerAPI subscriber '" + subscriber + "' threw an exception.");
            BossRegistry.AttachRuntime(_services);
            BossSpawner.AttachRuntime(_services);
            BossDebugSpawner.AttachRuntime(_services);
            _log.Info("BossMakerAPI 0.10.4; game " + Application.version + "; Unity " + Application.unityVersion + "; FishNet 4.6.12.");
            // Compatibility messages starting with "Unknown" are logged as warnings, all others as
            // info.
            if (_services.CompatibilityMessage.StartsWith("Unknown", System.StringComparison.Ordinal)) _log.Warning(_services.CompatibilityMessage);
            else _log.Info(_services.CompatibilityMessage);
            // When patching is skipped, Awake still starts the coroutine, which finalizes a
            // compatibility block there.
            if (options.EnableBossMaker && !_services.CompatibilityBlocksInitialization)
            {
                try
                {
                    _harmony = new Harmony("com.brarotra.beltetra.bossmakerapi");
                    _harmony.PatchAll(typeof(BossMakerPlugin).Assembly);
                    if (_catchSource.TryInstall(_harmony, log, out string sourceStatus)) log.Info(sourceStatus);
                    else log.Warning(sourceStatus);
                }
                catch (System.Exception exception)
                {
                    // Patches applied before the failure are rolled back, the services are marked
                    // failed, and the coroutine is never started.
                    _harmony?.UnpatchSelf();
                    _harmony = null;
                    string message = "Harmony patch initialization failed safely: " + exception.Message;
                    _log.Error(exception, message);
                    _services.FailInitialization(message);
                    return;
                }
            }
            else
            {
                _log.Info("Harmony patches skipped because BossMakerAPI is disabled or the compatibility guard blocked this build.");
            }
            StartCoroutine(InitializeWhenReady());
        }

        /// <summary>
        /// The advanced ConfigFile is created without saving on init. Migration warnings go
        /// straight to the BepInEx logger because _log does not exist yet.
        /// </summary>
        private BossMakerOptions BindOptions()
        {
            // Menu-only organization remains in the legacy API CFG. Startup failure
            // policy lives in a separate advanced CFG loaded before this service wakes.
            _advancedConfig = new ConfigFile(
                System.IO.Path.Combine(BepInEx.Paths.ConfigPath, BossAdvancedConfiguration.FileName), false);
            return BossAdvancedConfiguration.BindAndMigrate(Config, _advancedConfig,
                message => Logger.LogWarning(message));
        }

        /// <summary>
        /// The manifest hash is logged once each time a server or client session starts.
        /// Catch-trigger server sessions begin and end on server start and stop.
        /// </summary>
        private void Update()
        {
            if (_services == null) return;
            _services.TickGlobal();
            bool started = InstanceFinder.IsServerStarted || InstanceFinder.IsClientStarted;
            if (started && !_sessionWasStarted) _log?.Info("Session manifest: " + BossRegistry.ManifestHash);
            _sessionWasStarted = started;
            bool server = InstanceFinder.IsServerStarted;
            if (server && !_serverWasStarted) _catchTriggers?.BeginServerSession();
            else if (!server && _serverWasStarted) _catchTriggers?.EndServerSession();
            _serverWasStarted = server;
        }

        private void OnDestroy()
        {
            // References are nulled after disposal, so Update returns early and the coroutine loop
            // stops if it resumes.
            StopAllCoroutines();
            _catchSource?.Dispose();
            _harmony?.UnpatchSelf();
            _catchTriggers?.Dispose();
            _catchSource = null;
            _catchTriggers = null;
            _services?.Dispose();
            _services = null;
            SafeEventDispatcher.ExceptionSink = null;
        }

        /// <summary>
        /// Waits one frame, then either finalizes a compatibility block or polls each frame until
        /// CanInitialize. It exits if OnDestroy cleared _services while waiting. A failed template
        /// dump is only logged, while any other exception marks the services failed.
        /// </summary>
        private IEnumerator InitializeWhenReady()
        {
            yield return null;
            if (_services != null && _services.CompatibilityBlocksInitialization)
            {
                _services.CompleteCompatibilityBlock();
                _log?.Error(_services.CompatibilityMessage);
                _log?.Info("Boss registry closed by compatibility guard; manifest " + BossRegistry.ManifestHash + ".");
                yield break;
            }
            while (_services != null && !_services.CanInitialize) yield return null;
            if (_services == null) yield break;
            try
            {
                _services.Initialize(InstanceFinder.NetworkManager);
                if (_services.Options.DumpTemplatesOnStartup)
                {
                    try
                    {
                        string dumpPath = Path.Combine(Paths.ConfigPath,
                            "BossMakerAPI", "template-catalog.json");
                        BossTemplateCatalog.DumpToJson(dumpPath);
                        _log?.Info("Template catalog written to " + dumpPath);
                    }
                    catch (System.Exception exception)
                    {
                        _log?.Error(exception, "Could not write the optional template catalog dump; initialization will continue.");
                    }
                }
                _log?.Info("Boss registry ready; manifest " + BossRegistry.ManifestHash + ".");
            }
            catch (System.Exception exception)
            {
                string message = "BossMakerAPI initialization failed safely: " + exception.Message;
                _log?.Error(exception, message);
                _services.FailInitialization(message);
            }
        }
    }
}
