/*
 * Watches the game's static DazedUtils.TryMoveItemFromUnderLevel(Item) call for live, spawned boss
 * creatures and can log a warning when that call moves the boss. It never changes the call's
 * outcome. The prefix filters the item, looks up or creates a per-controller observation in a weak
 * table, and hands a snapshot to the postfix through Harmony's __state. The native call runs
 * between the two hooks and may destroy, pick up or respawn the creature, so the postfix repeats
 * every liveness and identity check against the snapshot. Only then does it ask the observation
 * whether to warn. Both hooks swallow all exceptions.
 */
using FishNet.Object;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    [HarmonyPatch]
    internal static class BossNativeTerrainRecoveryDiagnosticPatch
    {
        /// <summary>
        /// Resolved once, when the type is first used, by exact parameter list, whether public or
        /// not; it is null when no such declaration exists, and that makes Prepare skip the patch.
        /// </summary>
        private static readonly MethodInfo RecoveryMethod =
            typeof(DazedUtils).GetMethod(
                "TryMoveItemFromUnderLevel",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null,
                new[] { typeof(Item) },
                null);
        /// <summary>
        /// Controllers are held weakly as keys, so an entry lives only as long as its controller;
        /// GetValue creates an observation once per controller and reuses it, so state kept in an
        /// observation carries across calls for the same controller.
        /// </summary>
        private static readonly ConditionalWeakTable<BossRuntimeController, BossNativeTerrainRecoveryObservation> Observations =
            new ConditionalWeakTable<BossRuntimeController, BossNativeTerrainRecoveryObservation>();
        /// <summary>
        /// The eligibility input is computed from the controller's Definition only when that
        /// controller's observation is first created.
        /// </summary>
        private static readonly ConditionalWeakTable<BossRuntimeController, BossNativeTerrainRecoveryObservation>.CreateValueCallback CreateObservation =
            controller => new BossNativeTerrainRecoveryObservation(
                BossNativeTerrainRecoveryDiagnosticPolicy.HasSurfaceBodyClearance(controller.Definition));

        /// <summary>
        /// Harmony skips the patch when this returns false: the method must exist, be static and
        /// return bool, and GameCompatibilityGuard must accept the game assembly's module version
        /// id.
        /// </summary>
        private static bool Prepare()
        {
            return RecoveryMethod != null &&
                RecoveryMethod.IsStatic &&
                RecoveryMethod.ReturnType == typeof(bool) &&
                GameCompatibilityGuard.IsSupportedModernAdapterBuild(
                    typeof(Item).Assembly.ManifestModule.ModuleVersionId);
        }

        private static MethodBase TargetMethod()
        {
            return RecoveryMethod;
        }

        /// <summary>
        /// Runs early among prefixes and always assigns __state; the default state tells the
        /// postfix there is nothing to report.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix(Item __0, out BossNativeTerrainRecoverySnapshot __state)
        {
            __state = default;

            try
            {
                // Items held by a player or a bird, and items being torn down, are not observed.
                if (__0 == null ||
                    __0.IsDestroying ||
                    __0.IsDeinitializing ||
                    __0.Holder != null ||
                    __0.BirdHolder != null)
                {
                    return;
                }

                var controller = __0.GetComponent<BossRuntimeController>();
                // The component must belong to the very object the controller reports as its
                // creature, so a controller that points at a different item is ignored.
                if (controller == null ||
                    !controller.IsAlive ||
                    !controller.IsSpawned ||
                    !controller.SpawnEventPublished ||
                    !ReferenceEquals(controller.Creature, __0))
                {
                    return;
                }

                var observation = Observations.GetValue(controller, CreateObservation);
                // Ineligible or already-reported controllers get no snapshot, so the postfix does
                // no work for them.
                if (!observation.IsEligible || observation.Reported)
                {
                    return;
                }

                // The snapshot's position is the "before" side of any later warning.
                __state = new BossNativeTerrainRecoverySnapshot(__0, controller, observation);
            }
            catch
            {
                // Diagnostic observation must not affect the vanilla call.
            }
        }

        /// <summary>
        /// Runs last among postfixes, so the position it reads includes any changes made by other
        /// postfixes. When the prefix left __state at its default, the checks below or the catch
        /// end the postfix without action.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(
            Item __0,
            bool __result,
            BossNativeTerrainRecoverySnapshot __state)
        {
            try
            {
                var controller = __state.Controller;
                var observation = __state.Observation;
                // Every prefix check is repeated because the native call ran in between. ObjectId
                // and EncounterId must also still equal the snapshot's, so a controller now tied
                // to another network object or encounter is not reported.
                if (__0 == null ||
                    controller == null ||
                    observation == null ||
                    !ReferenceEquals(__state.Item, __0) ||
                    __0.IsDestroying ||
                    __0.IsDeinitializing ||
                    __0.Holder != null ||
                    __0.BirdHolder != null ||
                    !controller.IsAlive ||
                    !controller.IsSpawned ||
                    !controller.SpawnEventPublished ||
                    !ReferenceEquals(controller.Creature, __0) ||
                    controller.NetworkObject.ObjectId != __state.ObjectId ||
                    !string.Equals(
                        controller.EncounterId,
                        __state.EncounterId,
                        StringComparison.Ordinal))
                {
                    return;
                }

                Vector3 after = __0.transform.position;
                // The observation decides from the before and after positions whether this call
                // earns a warning; when it declines, nothing is logged.
                if (!observation.TryClaimWarning(__state.Position, after))
                {
                    return;
                }

                Vector3 before = __state.Position;
                // Coordinates are formatted in invariant culture with up to three decimals, so a y
                // of 1.23456 prints as 1.235; when there is no current context, nothing is logged.
                BossRuntimeContext.Current?.Warning(
                    FormattableString.Invariant(
                        $"Native terrain-recovery call raised boss '{controller.BossId}' encounter '{controller.EncounterId}' FishNet object {__state.ObjectId} from ({before.x:0.###}, {before.y:0.###}, {before.z:0.###}) to ({after.x:0.###}, {after.y:0.###}, {after.z:0.###}); ModelHeight={__state.ModelHeight:0.###}, nativeHit={__result}. Diagnostic only; no position or physics was changed by this observer."));
            }
            catch
            {
                // Never perturb native gravity state.
            }
        }
    }
}
