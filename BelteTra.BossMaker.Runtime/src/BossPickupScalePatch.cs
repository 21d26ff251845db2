/*
 * Keeps a boss item's non-unit local scale through the game's Item.PickUp(Player, bool, bool)
 * call. The prefix captures the item, the picking player, its BossMetadata, and its transform,
 * parent and scale into a snapshot. It does this only for boss items whose scale is finite, in
 * range and not exactly one. The postfix confirms that the same player now holds the same item
 * under the same parent, and restores the captured scale when the pickup left it at exactly one.
 * BossPickupScalePolicy holds the numeric rules, and both hooks swallow exceptions so a failure
 * here leaves the pickup as the game completed it.
 */
using FishNet.Object;
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    internal static class BossPickupScalePolicy
    {
        /// <summary>
        /// Every component must pass the range check; for example (2, 2, 2) passes, while (0, 1, 1)
        /// or any NaN component fails.
        /// </summary>
        internal static bool IsSafe(Vector3 scale)
        {
            return IsSafe(scale.x) && IsSafe(scale.y) && IsSafe(scale.z);
        }

        /// <summary>
        /// Uses exact float equality, so a component of 1.0001 counts as non-unit.
        /// </summary>
        internal static bool IsUnit(Vector3 scale)
        {
            return scale.x == 1.0f && scale.y == 1.0f && scale.z == 1.0f;
        }

        /// <summary>
        /// Restores only when the original scale was a safe non-unit value and the current scale is
        /// exactly (1, 1, 1). For example, an original of (3, 3, 3) with a current of (1, 1, 1)
        /// gives true and (3, 3, 3); a current of (1.5, 1.5, 1.5) gives false, so any other change
        /// is left alone.
        /// </summary>
        internal static bool TrySelectRestoration(
            Vector3 originalScale,
            Vector3 currentScale,
            out Vector3 restoredScale)
        {
            restoredScale = default;
            if (!IsSafe(originalScale) || IsUnit(originalScale) || !IsUnit(currentScale))
            {
                return false;
            }

            restoredScale = originalScale;
            return true;
        }

        /// <summary>
        /// Rejects NaN, infinities and magnitudes outside 0.0001 to 1000 inclusive; the sign is
        /// ignored, so -2 passes.
        /// </summary>
        private static bool IsSafe(float value)
        {
            return !float.IsNaN(value) &&
                !float.IsInfinity(value) &&
                Math.Abs(value) >= 0.0001f &&
                Math.Abs(value) <= 1000.0f;
        }
    }

    /// <summary>
    /// An immutable record of the pickup as seen before the native call; parent and scale are read
    /// once here, so root must not be null.
    /// </summary>
    internal sealed class BossPickupScaleSnapshot
    {
        internal BossPickupScaleSnapshot(
            Item item,
            Player holder,
            BossMetadata metadata,
            Transform root)
        {
            Item = item;
            Holder = holder;
            Metadata = metadata;
            Root = root;
            Parent = root.parent;
            Scale = root.localScale;
        }

        internal Item Item { get; }

        internal Player Holder { get; }

        internal BossMetadata Metadata { get; }

        internal Transform Root { get; }

        internal Transform Parent { get; }

        internal Vector3 Scale { get; }
    }

    [HarmonyPatch]
    internal static class BossPickupScalePatch
    {
        /// <summary>
        /// Targets the exact three-parameter instance overload declared on Item; when it is absent
        /// this is null, and Prepare disables the patch.
        /// </summary>
        private static readonly MethodInfo PickUpMethod = typeof(Item).GetMethod(
            "PickUp",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly,
            null,
            new[] { typeof(Player), typeof(bool), typeof(bool) },
            null);

        /// <summary>
        /// Also requires a void return and a game build that GameCompatibilityGuard accepts.
        /// </summary>
        private static bool Prepare()
        {
            return PickUpMethod != null &&
                PickUpMethod.ReturnType == typeof(void) &&
                GameCompatibilityGuard.IsSupportedModernAdapterBuild(
                    typeof(Item).Assembly.ManifestModule.ModuleVersionId);
        }

        private static MethodBase TargetMethod()
        {
            return PickUpMethod;
        }

        /// <summary>
        /// Runs early so the scale is read before other prefixes can change it; __state stays null
        /// for items that need no restoration.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix(
            Item __instance,
            Player __0,
            out BossPickupScaleSnapshot __state)
        {
            __state = null;

            try
            {
                if (__instance == null ||
                    __0 == null ||
                    __instance.IsDestroying ||
                    __instance.IsDeinitializing)
                {
                    return;
                }

                var metadata = __instance.GetComponent<BossMetadata>();
                // Only items carrying BossMetadata with a non-empty BossId are handled.
                if (metadata == null || string.IsNullOrEmpty(metadata.BossId))
                {
                    return;
                }

                Transform itemTransform = __instance.transform;
                // Unit and unsafe scales are never captured, so any snapshot already meets
                // TrySelectRestoration's rule for the original scale.
                if (!BossPickupScalePolicy.IsSafe(itemTransform.localScale) ||
                    BossPickupScalePolicy.IsUnit(itemTransform.localScale))
                {
                    return;
                }

                __state = new BossPickupScaleSnapshot(__instance, __0, metadata, itemTransform);
            }
            catch
            {
                // Capture must never change native pickup ownership.
            }
        }

        /// <summary>
        /// Runs last among postfixes, so it sees the scale after every other postfix.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(
            Item __instance,
            Player __0,
            BossPickupScaleSnapshot __state)
        {
            try
            {
                BossPickupScaleSnapshot snapshot = __state;
                // Each identity is compared by reference with the snapshot. A different metadata
                // component, transform or parent, or a pickup that did not end with __0 holding
                // this item, means the native call went another way, and the scale is left as it
                // is.
                if (snapshot == null ||
                    __instance == null ||
                    __0 == null ||
                    __instance.IsDestroying ||
                    __instance.IsDeinitializing ||
                    !ReferenceEquals(snapshot.Item, __instance) ||
                    !ReferenceEquals(snapshot.Holder, __0) ||
                    snapshot.Metadata == null ||
                    !ReferenceEquals(__instance.GetComponent<BossMetadata>(), snapshot.Metadata) ||
                    string.IsNullOrEmpty(snapshot.Metadata.BossId) ||
                    snapshot.Root == null ||
                    !ReferenceEquals(__instance.transform, snapshot.Root) ||
                    !ReferenceEquals(snapshot.Root.parent, snapshot.Parent) ||
                    !ReferenceEquals(__instance.Holder, __0) ||
                    __0.Holding == null ||
                    !ReferenceEquals(__0.Holding.HeldItem, __instance))
                {
                    return;
                }

                // Apply only the fixed safe scale already observed before this
                // vanilla call. Never read it from native attach state, so
                // clients, hosts and a computer-controlled player cannot make a
                // different length decision from different local hierarchy
                // state.
                if (BossPickupScalePolicy.TrySelectRestoration(
                    snapshot.Scale,
                    snapshot.Root.localScale,
                    out Vector3 restoredScale))
                {
                    snapshot.Root.localScale = restoredScale;
                }
            }
            catch
            {
                // Do not perturb the completed native pickup state.
            }
        }
    }
}
