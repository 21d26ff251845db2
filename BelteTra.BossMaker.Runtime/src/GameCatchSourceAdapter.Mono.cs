/*
 * Installs a Harmony postfix on the game's server-side CreatureManager.HookItem(Item, Bait) and
 * turns each completed catch into a GameCatchContext for a handler. TryInstall first checks the
 * module MVID and the exact method signature through TryGetVerifiedHook. It then patches and
 * publishes the handler and logger in static fields under Gate. The postfix copies those fields
 * under the same lock, checks that the caught item is fully published, resolves a template name
 * through GameCatchTemplateCatalog and calls the handler. Dispose does not unpatch; it clears the
 * static handler, so the postfix returns early from then on.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using FishNet;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    internal sealed class GameCatchSourceAdapter : IDisposable
    {
        const string HookName = "HookItem";
        /// <summary>
        /// Guards _sink and _log. These are static because the static Harmony postfix can reach the
        /// installed handler only through them.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Weakly keyed by the spawned NetworkObject, so an entry lives only as long as that object
        /// and each object is given its ordinal once.
        /// </summary>
        static readonly ConditionalWeakTable<NetworkObject, CatchIdentity> CatchIdentities =
            new ConditionalWeakTable<NetworkObject, CatchIdentity>();
        static Action<GameCatchContext> _sink;
        static IBossLogger _log;
        /// <summary>
        /// Advanced with Interlocked.Increment, so the first ordinal issued is 1.
        /// </summary>
        static long _nextCatchOrdinal;

        sealed class CatchIdentity
        {
            internal CatchIdentity(long ordinal) { Ordinal = ordinal; }
            internal long Ordinal { get; }
        }

        readonly Action<GameCatchContext> _handler;
        /// <summary>
        /// Dispose checks this flag together with the handler comparison, so an instance that never
        /// installed cannot clear another instance's sink.
        /// </summary>
        bool _installed;
        internal GameCatchSourceAdapter(Action<GameCatchContext> handler)
        {
            _handler = handler ?? throw new ArgumentNullException("handler");
        }

        internal static bool IsEnabled { get { lock (Gate) return _sink != null; } }
        internal bool TryInstall(
            Harmony harmony,
            IBossLogger log,
            out string diagnostic)
        {
            if (harmony == null)
                throw new ArgumentNullException("harmony");
            if (log == null) throw new ArgumentNullException("log");
            MethodInfo original;
            // The build and signature check runs before Harmony is touched, so an unverified build
            // is never patched.
            if (!TryGetVerifiedHook(out original, out diagnostic)) return false;
            var postfix = typeof(GameCatchSourceAdapter).GetMethod(
                "HookItemPostfix", BindingFlags.Static | BindingFlags.NonPublic);
            if (postfix == null)
            {
                diagnostic = "BossMakerAPI catch postfix could not be resolved; catch triggers are disabled.";
                return false;
            }

            lock (Gate)
            {
                // A sink equal to this instance's handler passes this check; only a different
                // handler is refused.
                if (_sink != null && !_sink.Equals(_handler))
                {
                    diagnostic = "Another BossMakerAPI catch source is already installed; catch triggers are disabled.";
                    return false;
                }
                try
                {
                    harmony.Patch(original, postfix: new HarmonyMethod(postfix));
                    // The sink is published only after Patch returns without throwing, so a failed
                    // patch leaves the shared state unchanged.
                    _sink = _handler;
                    _log = log;
                    _installed = true;
                    diagnostic = "Verified server catch hook installed: CreatureManager.HookItem(Item, Bait), " +
                        "Assembly-CSharp MVID " +
                        typeof(CreatureManager).Assembly.ManifestModule.ModuleVersionId + ".";
                    return true;
                }
                catch (Exception ex)
                {
                    diagnostic = "Harmony could not install the verified CreatureManager.HookItem catch postfix; " +
                        "catch triggers are disabled: " + ex.GetType().Name + ": " + ex.Message;
                    return false;
                }
            }
        }

        internal static bool TryGetVerifiedHook(
            out MethodInfo hook,
            out string diagnostic)
        {
            hook = null;
            // The MVID identifies the exact compiled game module, and only IDs accepted by
            // GameCompatibilityGuard proceed.
            var mvid = typeof(CreatureManager).Assembly.ManifestModule.ModuleVersionId;
            MethodInfo candidate;
            if (!GameCompatibilityGuard.IsSupportedAssemblyCSharpMvid(mvid))
            {
                // Catch triggers are disabled on every unverified build,
                // including development builds.
                diagnostic = "Catch triggers are disabled on unverified Assembly-CSharp MVID " +
                    mvid + "; the development compatibility override does not verify gameplay hooks.";
                return false;
            }
            // Looks up a non-public instance method whose parameter types are exactly (Item,
            // Bait). The return-type and IsStatic checks below add to that exact parameter match.
            candidate = typeof(CreatureManager).GetMethod(
                HookName,
                BindingFlags.Instance | BindingFlags.NonPublic,
                null,
                new[] { typeof(Item), typeof(Bait) },
                null);
            if (candidate == null || candidate.ReturnType != typeof(void) ||
                candidate.IsStatic)
            {
                diagnostic = "Verified CreatureManager.HookItem(Item, Bait) signature is unavailable; catch triggers are disabled.";
                return false;
            }
            hook = candidate;
            diagnostic = string.Empty;
            return true;
        }

        /// <summary>
        /// Harmony binds __instance to the patched CreatureManager and __0 and __1 to its first two
        /// arguments by position.
        /// </summary>
        static void HookItemPostfix(CreatureManager __instance, Item __0, Bait __1)
        {
            Action<GameCatchContext> sink;
            IBossLogger log;
            // Takes a snapshot under the lock and then works without holding it, so the handler
            // call cannot block TryInstall or Dispose.
            lock (Gate) { sink = _sink; log = _log; }
            // Only a started server with an initialized manager goes further; with no installed
            // sink, the postfix returns before doing any work.
            if (sink == null || !InstanceFinder.IsServerStarted ||
                __instance == null || !__instance.IsServerInitialized)
                return;

            try
            {
                var caughtItem = __0;
                var bait = __1;
                var rod = bait == null ? null : bait.FishingRod;
                var attachedItem = bait == null ? null : bait.ServerItemOnBait;
                if (caughtItem == null || bait == null || rod == null ||
                    bait.Info == null || attachedItem == null)
                {
                    if (log != null)
                        log.Warning("Server catch hook returned incomplete catch state; BossMaker trigger evaluation was skipped.");
                    return;
                }

                // The attached item must already be spawned on the network and still reference
                // this rod; otherwise evaluation is skipped with a warning.
                if (!attachedItem.IsServerInitialized ||
                    attachedItem.NetworkObject == null ||
                    !attachedItem.NetworkObject.IsSpawned ||
                    attachedItem.AttachedRod != rod)
                {
                    if (log != null)
                        log.Warning("Server catch hook did not finish publishing the caught item; BossMaker trigger evaluation was skipped.");
                    return;
                }

                string templateName;
                string resolution;
                // HookItem's Item argument is passed as the selected prefab, and the item on the
                // bait is passed as the spawned copy.
                if (!GameCatchTemplateCatalog.TryResolve(
                        caughtItem,
                        attachedItem,
                        out templateName,
                        out resolution))
                {
                    // An empty resolution means neither item has a creature component, which is an
                    // ordinary catch logged at debug level. Any other message is a mismatch and is
                    // logged as a warning.
                    if (resolution.Length != 0)
                    {
                        if (log != null)
                            log.Warning(resolution + " Catch triggers fail closed for this catch.");
                    }
                    else if (log != null)
                    {
                        log.Debug("Caught item '" + caughtItem.name +
                            "' is not a creature template; creature catch triggers do not apply.");
                    }
                    return;
                }

                // Example: the first catch seen for object ID 42, with the counter at 6, gets
                // ordinal 7 and the ID "fishnet:42:catch:7". Later runs for the same object reuse
                // 7. Two objects that carry the same ObjectId at different times still get
                // different IDs.
                var catchIdentity = CatchIdentities.GetValue(
                    attachedItem.NetworkObject,
                    _ => new CatchIdentity(Interlocked.Increment(ref _nextCatchOrdinal)));
                var catchId = "fishnet:" +
                    attachedItem.NetworkObject.ObjectId.ToString(CultureInfo.InvariantCulture) +
                    ":catch:" + catchIdentity.Ordinal.ToString(CultureInfo.InvariantCulture);
                sink(new GameCatchContext(
                    catchId,
                    templateName,
                    attachedItem,
                    rod,
                    bait,
                    bait.Info,
                    attachedItem.transform.position));
            }
            catch (Exception ex)
            {
                // Exceptions from resolution or from the handler are logged and swallowed here, so
                // they never propagate into the caller of the already completed HookItem.
                if (log != null)
                    log.Error(ex, "BossMaker catch trigger adapter failed safely after the vanilla catch completed.");
            }
        }

        public void Dispose()
        {
            lock (Gate)
            {
                // Only the instance that installed this matching handler clears the shared sink;
                // _installed is reset either way.
                if (_installed && _sink != null && _sink.Equals(_handler))
                {
                    _sink = null;
                    _log = null;
                }
                _installed = false;
            }
        }
    }
}
