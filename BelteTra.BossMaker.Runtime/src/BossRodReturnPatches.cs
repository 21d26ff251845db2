/*
 * Binds the game's fishing-rod, bait and catch-search methods by reflection and hooks them for the
 * boss runtime. BossRodReturnNativeAdapter resolves and verifies those methods, and its Reset
 * drives a held, empty rod back through the rod's own reset methods. Three patches are applied
 * only while the adapter verifies. They report cast and bait lifecycle calls, report items added
 * to bait, and let BossRuntimeContext.Current veto the native fish search for a given bait. Every
 * hook swallows its exceptions and falls back to the native behaviour.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    internal static class BossRodReturnNativeAdapter
    {
        /// <summary>
        /// Each cached method is null unless a void, non-static, parameterless method with that
        /// name is declared on that exact type.
        /// </summary>
        private static readonly MethodInfo ResetBaitMethod = Find(
            typeof(FishingRod), "ResetBait", Type.EmptyTypes);
        private static readonly MethodInfo ResetPullBackMethod = Find(
            typeof(FishingRod), "ResetPullBack", Type.EmptyTypes);
        private static readonly MethodInfo StartReelMethod = Find(
            typeof(FishingRodCast), "StartReel", Type.EmptyTypes);

        /// <summary>
        /// Recomputed on every read, including two fresh reflection lookups; it is true only on an
        /// accepted game build with all five methods present.
        /// </summary>
        internal static bool IsVerified
        {
            get
            {
                return GameCompatibilityGuard.IsSupportedModernAdapterBuild(
                        typeof(Creature).Assembly.ManifestModule.ModuleVersionId) &&
                    ResetBaitMethod != null &&
                    ResetPullBackMethod != null &&
                    StartReelMethod != null &&
                    Find(
                        typeof(Bait),
                        "AddItemOnBait",
                        typeof(Item),
                        typeof(bool)) != null &&
                    Find(
                        typeof(CreatureManager),
                        "FindFishForBait",
                        typeof(Bait)) != null;
            }
        }

        internal static bool SupportsRod(FishingRod rod)
        {
            return rod != null && SupportsRodType(rod.GetType());
        }

        /// <summary>
        /// Compares exact types, so a subclass of any of the three rod types is not supported.
        /// </summary>
        internal static bool SupportsRodType(Type type)
        {
            return type == typeof(FishingRod) ||
                type == typeof(FishingRodCast) ||
                type == typeof(FishingRodCrab);
        }

        /// <summary>
        /// Requires a supported rod type, rod and bait linked to each other both ways, the rod held
        /// by the local player on the local client, and nothing in either bait slot. If any of
        /// these fails, InvalidOperationException is thrown before any native state changes.
        /// </summary>
        internal static void Reset(FishingRod rod, Bait bait)
        {
            if (!IsVerified ||
                !SupportsRod(rod) ||
                bait == null ||
                !ReferenceEquals(rod.Bait, bait) ||
                !ReferenceEquals(bait.FishingRod, rod) ||
                rod.Holder == null ||
                !rod.Holder.Owner.IsLocalClient ||
                !ReferenceEquals(rod.Holder, Player.LocalPlayer) ||
                rod.Holder.Holding == null ||
                !ReferenceEquals(rod.Holder.Holding.HeldItem, rod) ||
                bait.ItemOnBait != null ||
                bait.ServerItemOnBait != null)
            {
                throw new InvalidOperationException(
                    "The exact empty rod is not held by its local owner.");
            }

            // The pull-back is reset first, cast rods are then reeled in, and only after that are
            // the bait reset and its underwater time cleared. Exceptions from the invoked methods
            // arrive wrapped in TargetInvocationException, and steps that already ran are not
            // undone.
            ResetPullBackMethod.Invoke(rod, null);
            if (rod is FishingRodCast)
            {
                StartReelMethod.Invoke(rod, null);
            }

            ResetBaitMethod.Invoke(rod, null);
            bait.ResetTimeUnderWater();
        }

        /// <summary>
        /// Looks only at methods declared on the given type itself, public or not, with exactly
        /// these parameter types; no match, a static match or a value-returning match all give
        /// null.
        /// </summary>
        internal static MethodInfo Find(
            Type type,
            string name,
            params Type[] arguments)
        {
            MethodInfo method = type.GetMethod(
                name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly,
                null,
                arguments,
                null);

            return method != null &&
                    method.ReturnType == typeof(void) &&
                    !method.IsStatic
                ? method
                : null;
        }
    }

    [HarmonyPatch]
    internal static class BossRodCastGenerationPatch
    {
        /// <summary>
        /// The whole patch is skipped unless the adapter verifies.
        /// </summary>
        private static bool Prepare()
        {
            return BossRodReturnNativeAdapter.IsVerified;
        }

        /// <summary>
        /// Seven targets in all. OnPullBackStarted is looked up on each rod type separately because
        /// Find sees declared methods only. Six of the seven are not checked by IsVerified, so a
        /// missing one raises MissingMethodException during patching instead of leaving fewer
        /// methods patched.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return BossRodReturnNativeAdapter.Find(
                typeof(FishingRod),
                "OnPickUp",
                Type.EmptyTypes) ?? throw new MissingMethodException(
                    typeof(FishingRod).FullName,
                    "OnPickUp");
            yield return BossRodReturnNativeAdapter.Find(
                typeof(FishingRod),
                "OnDrop",
                Type.EmptyTypes) ?? throw new MissingMethodException(
                    typeof(FishingRod).FullName,
                    "OnDrop");
            yield return BossRodReturnNativeAdapter.Find(
                typeof(FishingRod),
                "ResetBait",
                Type.EmptyTypes) ?? throw new MissingMethodException(
                    typeof(FishingRod).FullName,
                    "ResetBait");
            yield return BossRodReturnNativeAdapter.Find(
                typeof(FishingRod),
                "OnPullBackStarted",
                Type.EmptyTypes) ?? throw new MissingMethodException(
                    typeof(FishingRod).FullName,
                    "OnPullBackStarted");
            yield return BossRodReturnNativeAdapter.Find(
                typeof(FishingRodCast),
                "OnPullBackStarted",
                Type.EmptyTypes) ?? throw new MissingMethodException(
                    typeof(FishingRodCast).FullName,
                    "OnPullBackStarted");
            yield return BossRodReturnNativeAdapter.Find(
                typeof(FishingRodCast),
                "StartCast",
                Type.EmptyTypes) ?? throw new MissingMethodException(
                    typeof(FishingRodCast).FullName,
                    "StartCast");
            yield return BossRodReturnNativeAdapter.Find(
                typeof(FishingRodCrab),
                "OnPullBackStarted",
                Type.EmptyTypes) ?? throw new MissingMethodException(
                    typeof(FishingRodCrab).FullName,
                    "OnPullBackStarted");
        }

        /// <summary>
        /// Runs before each target and cannot skip it; the rod is passed to the current context
        /// when there is one.
        /// </summary>
        private static void Prefix(FishingRod __instance)
        {
            try
            {
                BossRuntimeContext.Current?.NotifyRodCastChanged(__instance);
            }
            catch
            {
                // Never perturb native cast/bait lifecycle.
            }
        }
    }

    [HarmonyPatch]
    internal static class BossRodObservedCatchPatch
    {
        private static bool Prepare()
        {
            return BossRodReturnNativeAdapter.IsVerified;
        }

        private static MethodBase TargetMethod()
        {
            return BossRodReturnNativeAdapter.Find(
                typeof(Bait),
                "AddItemOnBait",
                typeof(Item),
                typeof(bool));
        }

        /// <summary>
        /// Runs after every AddItemOnBait call, including calls that clear the slot with a null
        /// item, such as the detach and rollback steps in GameCatchReplacementAdapter.
        /// </summary>
        private static void Postfix(Bait __instance, Item __0)
        {
            try
            {
                BossRuntimeContext.Current?.NotifyRodCatchObserved(__instance, __0);
            }
            catch
            {
                // Observation must not affect native catch processing.
            }
        }
    }

    [HarmonyPatch]
    internal static class BossRodReturnCatchGuardPatch
    {
        private static bool Prepare()
        {
            return BossRodReturnNativeAdapter.IsVerified;
        }

        private static MethodBase TargetMethod()
        {
            return BossRodReturnNativeAdapter.Find(
                typeof(CreatureManager),
                "FindFishForBait",
                typeof(Bait));
        }

        /// <summary>
        /// Returning false skips the native fish search for this bait; with no context, or when the
        /// query throws, the search runs as usual.
        /// </summary>
        private static bool Prefix(Bait __0)
        {
            try
            {
                return !(BossRuntimeContext.Current?.ShouldSuppressCatchDuringRodReturn(__0) ?? false);
            }
            catch
            {
                return true;
            }
        }
    }
}
