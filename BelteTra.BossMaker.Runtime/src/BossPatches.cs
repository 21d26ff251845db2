/*
 * Harmony patches on vanilla game classes for custom bosses, which are recognized by a
 * BossMetadata or BossRuntimeController component. They replace item names with the registered
 * display name and limit damage around Creature.ServerChangeHp while reporting the resulting
 * health change. They also hide the boss bar and refresh the late-join timer when a custom boss
 * becomes the fight's boss. Fish collision damage and attack motion are blocked while the
 * controller asks for it.
 */
using System.Reflection;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    [HarmonyPatch(typeof(Item), nameof(Item.GetName))]
    internal static class ItemGetNamePatch
    {
        /// <summary>
        /// Only items with BossMetadata whose id has a committed definition are renamed; all others
        /// keep the vanilla name.
        /// </summary>
        private static void Postfix(Item __instance, ref string __result)
        {
            BossMetadata metadata = __instance == null ? null : __instance.GetComponent<BossMetadata>();
            if (metadata == null || !BossRegistry.TryGetCommitted(metadata.BossId, out BossDefinition definition)) return;
            __result = definition.DisplayName;
        }
    }

    [HarmonyPatch(typeof(Creature), nameof(Creature.ServerChangeHp))]
    internal static class CreatureServerChangeHpPatch
    {
        /// <summary>
        /// Priority.Last makes this prefix run after other prefixes, so it limits the amount they
        /// leave. __state passes the pre-change HP to the postfix, or -1 for creatures without
        /// BossMetadata.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Creature __instance, ref int __0, out int __state)
        {
            if (__instance == null) { __state = -1; return; }
            __state = __instance.GetComponent<BossMetadata>() != null ? __instance._hp.Value : -1;
            // Only positive amounts go through the damage limit, and LimitIncomingDamage may lower
            // the value the original method receives.
            if (__state < 0 || __0 <= 0) return;
            var controller = __instance.GetComponent<BossRuntimeController>();
            if (controller == null) return;
            __0 = controller.LimitIncomingDamage(__0);
            bool ownsGlobalImmortality = BossManager.Boss == __instance && BossManager.IsImmortal;
            // Native vanilla AddHP recursion (counterattack/curse/flip) is not owned
            // combat and must never launch custom motion from a settled recovery.
            if (BossOwnedMotionReleasePlanner.ShouldPrepareForLethalDamage(
                    __state, __0, ownsGlobalImmortality))
                controller.PrepareForLethalDamage();
        }

        /// <summary>
        /// Runs after the original, reporting the old and new HP to the current runtime context;
        /// creatures marked -1 are skipped.
        /// </summary>
        private static void Postfix(Creature __instance, int __state)
        {
            if (__state < 0 || __instance == null) return;
            BossRuntimeContext.Current?.NotifyHealthChanged(__instance, __state, __instance._hp.Value);
        }
    }

    [HarmonyPatch(typeof(BossManager), nameof(BossManager.InitializeBossFight))]
    internal static class BossManagerInitializeBossFightPatch
    {
        [UsedImplicitly]
        private static void Prefix(out Creature __state)
        {
            // Captures the boss before the call so the postfix can tell whether this call set it.
            __state = BossManager.Boss;
        }

        [UsedImplicitly]
        private static void Postfix(Creature creature, Creature __state)
        {
            // Acts only when no boss existed before the call and this creature became the boss, so
            // a call that leaves an existing boss in place changes nothing.
            if (creature == null || __state != null || BossManager.Boss != creature) return;
            BossMetadata metadata = creature.GetComponent<BossMetadata>();
            if (metadata == null || !BossRegistry.TryGetCommitted(metadata.BossId, out BossDefinition definition)) return;
            if (!definition.ShowBossBar) PlayerUI.ToggleBossUI(false);
            // Ordinary native encounters receive their timer RPC before declaration/scene
            // load. Only custom-primary paths need this same-frame late-join refresh.
            RefreshPromotedBossTimerForLateJoin(creature, definition);
        }

        /// <summary>
        /// Resolved once by name through reflection; the refresh checks the result before using it.
        /// </summary>
        private static readonly FieldInfo BossManagerInstanceField =
            AccessTools.Field(typeof(BossManager), "_instance");

        // Native timer broadcasts fire only when the authoritative spawn tick changes. Rebroadcast
        // the bound host value to a newly-ready client for ordinary/restored promoted bosses.
        private static readonly MethodInfo BossSpawnTimeChangeMethod = AccessTools.Method(
            typeof(BossManager),
            "OnBossSpawnTimeChange",
            new[] { typeof(uint), typeof(uint), typeof(bool) });

        /// <summary>
        /// Runs only where the creature is not server-initialized. TemplateDefault vanilla mode is skipped
        /// unless the boss is restored. Failures become warnings and are never rethrown.
        /// </summary>
        internal static void RefreshPromotedBossTimerForLateJoin(
            Creature creature,
            BossDefinition definition,
            bool restored = false)
        {
            if (creature.IsServerInitialized ||
                (!restored && definition.VanillaIntegration.Mode == BossVanillaMode.TemplateDefault)) return;
            try
            {
                ParameterInfo[] timerParameters = BossSpawnTimeChangeMethod?.GetParameters();
                // Each reflected member must match the exact expected shape; any mismatch logs a
                // warning and returns without invoking.
                if (BossManagerInstanceField == null ||
                    BossManagerInstanceField.DeclaringType != typeof(BossManager) ||
                    !BossManagerInstanceField.IsStatic ||
                    BossManagerInstanceField.FieldType != typeof(BossManager) ||
                    BossSpawnTimeChangeMethod == null ||
                    BossSpawnTimeChangeMethod.DeclaringType != typeof(BossManager) ||
                    BossSpawnTimeChangeMethod.IsStatic ||
                    BossSpawnTimeChangeMethod.ReturnType != typeof(void) ||
                    timerParameters == null ||
                    timerParameters.Length != 3 ||
                    timerParameters[0].ParameterType != typeof(uint) ||
                    timerParameters[1].ParameterType != typeof(uint) ||
                    timerParameters[2].ParameterType != typeof(bool))
                {
                    BossRuntimeContext.Current?.Warning(
                        "Vanilla boss timer refresh is unavailable; the late-join countdown may use the scene default.");
                    return;
                }
                BossManager manager = BossManagerInstanceField.GetValue(null) as BossManager;
                if (manager == null) return;
                uint spawnTick = manager._bossSpawnTick.Value;
                // A zero tick skips the call; otherwise the current tick is passed as both old and
                // new value, with false as the third argument.
                if (spawnTick == 0U) return;
                BossSpawnTimeChangeMethod.Invoke(
                    manager,
                    new object[] { spawnTick, spawnTick, false });
            }
            catch (System.Exception exception)
            {
                BossRuntimeContext.Current?.Warning(
                    "Vanilla boss timer refresh failed safely; the late-join countdown may be inaccurate: " +
                    exception.GetType().Name + ": " + exception.Message);
            }
        }
    }

    [HarmonyPatch(typeof(AttackingFish), "DamageOnCollision", typeof(Player), typeof(Vector3))]
    internal static class AttackingFishDamageOnCollisionPatch
    {
        [UsedImplicitly]
        private static bool Prefix(AttackingFish __instance)
        {
            // Returning false skips vanilla collision damage while the introduction grace is
            // active; fish without a controller are unaffected.
            var controller = __instance == null ? null : __instance.GetComponent<BossRuntimeController>();
            return controller == null || !controller.IsIntroductionGraceActive;
        }
    }

    [HarmonyPatch(typeof(AttackingFish), nameof(AttackingFish.AttackTarget))]
    internal static class AttackingFishAttackTargetPatch
    {
        [UsedImplicitly]
        private static bool Prefix(AttackingFish __instance)
        {
            // Returning false skips the vanilla attack while the controller asks to suppress its
            // motion; fish without a controller attack normally.
            var controller = __instance == null ? null : __instance.GetComponent<BossRuntimeController>();
            return controller == null || !controller.ShouldSuppressVanillaAttackMotion;
        }
    }
}
