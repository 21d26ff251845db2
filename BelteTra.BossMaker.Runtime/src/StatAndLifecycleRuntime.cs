/*
 * Adjusts boss creatures by writing private native fields through reflection, then configures
 * their vanilla boss lifecycle. VerifiedCreatureStatsAdapter resolves its field handles once into
 * static fields, and each use checks the handle for null first. ApplyInitial applies a template's
 * overrides once, while ApplyPhase multiplies the current values again. TryCaptureRuntimeState
 * snapshots each mapped field with a hierarchy path and component ordinal; TryRestoreRuntimeState
 * writes those values back, and the export and bind methods pass them to
 * CreatureStatBaselineBinding. VanillaBossLifecyclePlanner turns an integration definition into a
 * plan, which VerifiedVanillaBossLifecycleAdapter writes into the creature's boss type and
 * duration fields and then reads back.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    // Captures, applies, restores, and deterministically rebinds only verified native scalar fields
    // on verified components. It never assumes that one logical value exists as the same field on
    // every Creature subclass or prefab component instance.
    internal sealed class VerifiedCreatureStatsAdapter : ICreatureStatsAdapter
    {
        /// <summary>
        /// IsSafe rejects any non-zero result smaller than this in magnitude. For example, 0.00005
        /// fails while exactly 0 passes.
        /// </summary>
        private const float MinimumRuntimeMagnitude = 0.0001f;
        private const float MaximumRuntimeMagnitude = 100000f;
        /// <summary>
        /// Applied per axis to the root localScale only. Mass and the other float fields use
        /// MaximumRuntimeMagnitude instead.
        /// </summary>
        private const float MaximumRuntimeScale = 1000f;
        /// <summary>
        /// This is only an upper bound for MultiplyInt. There is no lower bound because the written
        /// result is clamped to at least 1.
        /// </summary>
        private const int MaximumRuntimeDamage = 1000000;

        /// <summary>
        /// Each handle is resolved once when the type initialises. It is null if the field is not
        /// found, so every consumer checks for null before reading or writing.
        /// </summary>
        private static readonly FieldInfo MaxHealth =
            FindInstanceField(typeof(Creature), "_maxHp");

        /// <summary>
        /// Set to 0 for boss creatures in ApplyInitial. It is never captured or restored.
        /// </summary>
        private static readonly FieldInfo BossHealthPerExtraPlayer =
            FindInstanceField(typeof(Creature), "_bossHpMultiplier");

        private static readonly FieldInfo AttackingDamage =
            FindInstanceField(typeof(AttackingFish), "_onHitDamage");

        private static readonly FieldInfo AttackingCooldown =
            FindInstanceField(typeof(AttackingFish), "_timeBetweenDamage");

        private static readonly FieldInfo AttackingDashForce =
            FindInstanceField(typeof(AttackingFish), "_towardsPlayerForce");

        private static readonly FieldInfo AttackingAirDashForce =
            FindInstanceField(typeof(AttackingFish), "_airTowardsPlayerForce");

        /// <summary>
        /// This minimum and maximum pair is scaled together by ApplyDashInterval. It is captured
        /// only when the creature is an AttackingFish.
        /// </summary>
        private static readonly FieldInfo FishMinimumMovementInterval =
            FindInstanceField(typeof(Fish), "_minTime");

        private static readonly FieldInfo FishMaximumMovementInterval =
            FindInstanceField(typeof(Fish), "_maxTime");

        /// <summary>
        /// The Pufferfish mappings are tested before the AttackingFish ones in an else-if chain. A
        /// creature therefore takes at most one of these two damage or cooldown mappings.
        /// </summary>
        private static readonly FieldInfo PufferDamage =
            FindInstanceField(typeof(Pufferfish), "_onHitDamage");

        private static readonly FieldInfo PufferCooldown =
            FindInstanceField(typeof(Pufferfish), "_timeBetweenDamage");

        private static readonly FieldInfo CrabSpeed =
            FindInstanceField(typeof(Crab), "_moveSpeed");

        private static readonly FieldInfo RunningFishSpeed =
            FindInstanceField(typeof(RunningFish), "_runSpeed");

        /// <summary>
        /// This handle is used with each CrabArms component found among the creature's children,
        /// not with the creature itself.
        /// </summary>
        private static readonly FieldInfo CrabArmDamage =
            FindInstanceField(typeof(CrabArms), "_damage");

        /// <summary>
        /// Returns false only when a required health or boss-multiplier handle is missing, or when
        /// an exception is thrown. Unmapped or out-of-bound multipliers produce a warning and leave
        /// the value unchanged. Steps already written before a later exception are not undone here.
        /// </summary>
        public bool ApplyInitial(
            Creature creature, BossStatOverrides stats, Action<string> warning, out string error)
        {
            error = string.Empty;
            try
            {
                // Neutralize the vanilla per-player boss health multiplier so the resulting health
                // does not depend on the number of connected players.
                if (creature.BossType != BossType.None)
                {
                    if (BossHealthPerExtraPlayer == null)
                    {
                        error = "Verified Creature._bossHpMultiplier field is unavailable.";
                        return false;
                    }
                    BossHealthPerExtraPlayer.SetValue(creature, 0f);
                }

                if (stats.MaxHealth.HasValue)
                {
                    if (MaxHealth == null)
                    {
                        error = "Verified Creature._maxHp field is unavailable.";
                        return false;
                    }
                    // Health is clamped to at least 1, so a template value of 0 or -5 becomes 1.
                    MaxHealth.SetValue(creature, Math.Max(1, stats.MaxHealth.Value));
                }
                if (stats.DamageMultiplier.HasValue)
                {
                    ApplyDamage(creature, stats.DamageMultiplier.Value, warning);
                }
                if (stats.MovementSpeedMultiplier.HasValue)
                {
                    ApplyMovement(creature, stats.MovementSpeedMultiplier.Value, warning);
                }
                if (stats.AttackCooldownMultiplier.HasValue)
                {
                    ApplyCooldown(creature, stats.AttackCooldownMultiplier.Value, warning);
                }
                if (stats.DashForceMultiplier.HasValue)
                {
                    ApplyDashForce(creature, stats.DashForceMultiplier.Value, warning);
                }
                if (stats.DashIntervalMultiplier.HasValue)
                {
                    ApplyDashInterval(creature, stats.DashIntervalMultiplier.Value, warning);
                }
                if (stats.MassMultiplier.HasValue)
                {
                    // Inactive children are included. Each Rigidbody is checked on its own, so
                    // some bodies may change while others only warn.
                    foreach (Rigidbody rigidbody in creature.GetComponentsInChildren<Rigidbody>(true))
                    {
                        if (TryMultiply(rigidbody.mass, stats.MassMultiplier.Value,
                                MaximumRuntimeMagnitude, out float mass))
                        {
                            rigidbody.mass = mass;
                        }
                        else
                        {
                            warning("Rigidbody mass override on '" + creature.name +
                                    "' would leave safe finite bounds; multiplier ignored.");
                        }
                    }
                }
                if (stats.ScaleMultiplier.HasValue)
                {
                    // Every axis is multiplied by the same factor. For example, (1,2,1) times 3
                    // gives (3,6,3), which is accepted; times 0.00001 the axes fall below the
                    // minimum magnitude and the whole scale is left unchanged.
                    Vector3 scale = creature.transform.localScale * stats.ScaleMultiplier.Value;
                    if (IsSafeVector(scale, MaximumRuntimeScale))
                    {
                        creature.transform.localScale = scale;
                    }
                    else
                    {
                        warning("Root scale override on '" + creature.name +
                                "' would leave safe finite bounds; multiplier ignored.");
                    }
                }
                if (stats.KnockbackResistanceMultiplier.HasValue)
                {
                    // No field is mapped for this override, so it always produces a warning and is
                    // never applied.
                    warning("Template '" + creature.name + "' has no verified generic " +
                            "knockback-resistance field; override ignored.");
                }
                return true;
            }
            catch (Exception exception)
            {
                error = "Applying verified stats to '" + creature.name + "' failed: " +
                        exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Health, mass and scale are not touched here. Each multiplier scales the current field
        /// values, so successive phases compound: 2 followed by 1.5 gives three times the original.
        /// Reflection exceptions are not caught here, so they reach the caller.
        /// </summary>
        public void ApplyPhase(Creature creature, StatMultiplierAction action,
            Action<string> warning)
        {
            if (action.DamageMultiplier.HasValue)
            {
                ApplyDamage(creature, action.DamageMultiplier.Value, warning);
            }
            if (action.MovementSpeedMultiplier.HasValue)
            {
                ApplyMovement(creature, action.MovementSpeedMultiplier.Value, warning);
            }
            if (action.AttackCooldownMultiplier.HasValue)
            {
                ApplyCooldown(creature, action.AttackCooldownMultiplier.Value, warning);
            }
            if (action.DashForceMultiplier.HasValue)
            {
                ApplyDashForce(creature, action.DashForceMultiplier.Value, warning);
            }
            if (action.DashIntervalMultiplier.HasValue)
            {
                ApplyDashInterval(creature, action.DashIntervalMultiplier.Value, warning);
            }
        }

        /// <summary>
        /// Uses the same mappings as the Apply helpers. It returns false if any requested
        /// multiplier has no mapping, and also false when no multiplier is set at all. For example,
        /// a Crab requesting only damage, with no CrabArms children, returns false.
        /// </summary>
        public bool CanApplyRuntime(Creature creature, StatMultiplierAction action)
        {
            if (creature == null || action == null)
            {
                return false;
            }
            var controlled = false;
            if (action.DamageMultiplier.HasValue)
            {
                controlled = true;
                // The CrabArms branch does not depend on the creature's type. It only needs the
                // handle and at least one such child component.
                bool mapped = (creature is Pufferfish && PufferDamage != null) ||
                    (creature is AttackingFish && AttackingDamage != null) ||
                    (CrabArmDamage != null &&
                        creature.GetComponentsInChildren<CrabArms>(true).Length > 0) ||
                    HasNamedField(creature, "Albatross", "_meleeDamage");
                if (!mapped)
                {
                    return false;
                }
            }
            if (action.MovementSpeedMultiplier.HasValue)
            {
                controlled = true;
                bool mapped = (creature is Crab && CrabSpeed != null) ||
                    (creature is RunningFish && RunningFishSpeed != null) ||
                    HasNamedField(creature, "Albatross", "_defaultFlySpeed") ||
                    HasNamedField(creature, "Spidercrab", "_attackMoveSpeed");
                if (!mapped)
                {
                    return false;
                }
            }
            if (action.AttackCooldownMultiplier.HasValue)
            {
                controlled = true;
                bool mapped = (creature is Pufferfish && PufferCooldown != null) ||
                    (creature is AttackingFish && AttackingCooldown != null) ||
                    HasNamedField(creature, "Albatross", "_attackIntervalMinMax");
                if (!mapped)
                {
                    return false;
                }
            }
            if (action.DashForceMultiplier.HasValue)
            {
                controlled = true;
                // Dash force is supported only when both the ground and air force handles
                // resolved.
                if (!(creature is AttackingFish) || AttackingDashForce == null ||
                    AttackingAirDashForce == null)
                {
                    return false;
                }
            }
            if (action.DashIntervalMultiplier.HasValue)
            {
                controlled = true;
                if (!(creature is AttackingFish) || FishMinimumMovementInterval == null ||
                    FishMaximumMovementInterval == null)
                {
                    return false;
                }
            }
            return controlled;
        }

        /// <summary>
        /// Snapshots every mapped field present on this instance, using the same type branches as
        /// the Apply helpers. Capture silently skips null handles and null values, so the snapshot
        /// contains only fields that exist.
        /// </summary>
        public bool TryCaptureRuntimeState(Creature creature, out CreatureStatState state,
            out string error)
        {
            state = null;
            error = string.Empty;
            if (creature == null)
            {
                error = "Creature is required.";
                return false;
            }
            try
            {
                var values = new List<CreatureStatFieldValue>();

                if (creature is Pufferfish)
                {
                    Capture(PufferDamage, creature, values);
                    Capture(PufferCooldown, creature, values);
                }
                else if (creature is AttackingFish)
                {
                    Capture(AttackingDamage, creature, values);
                    Capture(AttackingCooldown, creature, values);
                    Capture(AttackingDashForce, creature, values);
                    Capture(AttackingAirDashForce, creature, values);
                    Capture(FishMinimumMovementInterval, creature, values);
                    Capture(FishMaximumMovementInterval, creature, values);
                }
                if (creature is Crab)
                {
                    Capture(CrabSpeed, creature, values);
                }
                if (creature is RunningFish)
                {
                    Capture(RunningFishSpeed, creature, values);
                }
                // Each CrabArms component, including inactive ones, becomes a separate entry whose
                // target is that component.
                foreach (CrabArms arms in creature.GetComponentsInChildren<CrabArms>(true))
                {
                    Capture(CrabArmDamage, arms, values);
                }
                // CaptureNamed adds nothing unless the runtime type's simple name matches exactly.
                // On other creatures these calls leave the list unchanged.
                CaptureNamed(creature, "Albatross", "_meleeDamage", values);
                CaptureNamed(creature, "Albatross", "_defaultFlySpeed", values);
                CaptureNamed(creature, "Albatross", "_attackIntervalMinMax", values);
                CaptureNamed(creature, "Spidercrab", "_attackMoveSpeed", values);

                // Resolve each distinct target once across all marked fields on that component, rather
                // than independently probing and walking its hierarchy for every marked scalar.
                var locations = new Dictionary<object,
                    (string TargetPath, int ComponentOrdinal)>();
                for (var index = 0; index < values.Count; index++)
                {
                    CreatureStatFieldValue value = values[index];
                    if (!locations.TryGetValue(value.Target, out (string TargetPath, int ComponentOrdinal) location))
                    {
                        location = LocateStatComponent(creature, value.Target);
                        locations.Add(value.Target, location);
                    }
                    // Replaces the placeholder location from Capture with the located one. For
                    // example, a component on child 0 of the root's child 2 becomes "root/2/0".
                    values[index] = new CreatureStatFieldValue(value.Target, value.Field,
                        value.Value, location.TargetPath, location.ComponentOrdinal);
                }

                state = new CreatureStatState(values);
                return true;
            }
            catch (Exception exception)
            {
                error = "Capturing verified creature stat state failed: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Records base health as a separate root entry, plus the damage fields only. Unlike
        /// runtime state, these entries keep Capture's placeholder location "root" and ordinal 0.
        /// </summary>
        internal static bool TryCaptureSessionBaseline(Creature creature,
            out BossSessionPrefabStatBaseline baseline, out string error)
        {
            baseline = null;
            error = string.Empty;
            try
            {
                // The throw is raised inside the try block, so the catch turns it into the error
                // string and a false result.
                if (creature == null || MaxHealth == null)
                {
                    throw new InvalidOperationException("Verified native base-health field is unavailable.");
                }
                var root = new CreatureStatFieldValue(
                    creature, MaxHealth, MaxHealth.GetValue(creature), "root", 0);
                var values = new List<CreatureStatFieldValue>();

                if (creature is Pufferfish)
                {
                    Capture(PufferDamage, creature, values);
                }
                else if (creature is AttackingFish)
                {
                    Capture(AttackingDamage, creature, values);
                }

                foreach (CrabArms arms in creature.GetComponentsInChildren<CrabArms>(true))
                {
                    Capture(CrabArmDamage, arms, values);
                }
                CaptureNamed(creature, "Albatross", "_meleeDamage", values);

                baseline = new BossSessionPrefabStatBaseline(root, values);
                return true;
            }
            catch (Exception exception)
            {
                error = "Capturing session-setting prefab baseline failed: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes each value straight back to the object it was captured from, without resolving
        /// paths again. The snapshot therefore only applies to those same instances. It stops at
        /// the first exception, and values already written stay written.
        /// </summary>
        public bool TryRestoreRuntimeState(Creature creature, CreatureStatState state,
            out string error)
        {
            error = string.Empty;
            if (creature == null || state == null)
            {
                error = "Creature and captured stat state are required.";
                return false;
            }
            try
            {
                foreach (CreatureStatFieldValue value in state.Values)
                {
                    value.Field.SetValue(value.Target, value.Value);
                }
                return true;
            }
            catch (Exception exception)
            {
                error = "Restoring verified creature stat state failed: " + exception.Message;
                return false;
            }
        }

        public bool TryExportPersistentState(CreatureStatState state,
            out CreatureStatBaselineCheckpoint checkpoint, out string error)
        {
            checkpoint = null;
            error = string.Empty;
            try
            {
                checkpoint = CreatureStatBaselineBinding.Export(state);
                return true;
            }
            catch (Exception exception)
            {
                error = "Exporting verified stat baseline failed: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Captures the live creature's current state first, and returns its error if that fails.
        /// Then it passes the checkpoint and the fresh state to CreatureStatBaselineBinding.TryBind
        /// to produce the bound state.
        /// </summary>
        public bool TryBindPersistentState(Creature creature,
            CreatureStatBaselineCheckpoint checkpoint, out CreatureStatState state, out string error)
        {
            state = null;
            if (!TryCaptureRuntimeState(creature, out CreatureStatState current, out error))
            {
                return false;
            }
            return CreatureStatBaselineBinding.TryBind(checkpoint, current, out state, out error);
        }

        /// <summary>
        /// Walks up from the component to the root, pushing each sibling index. A null parent
        /// before reaching the root, or more than 32 levels, counts as outside the creature. The
        /// stack is enumerated last-pushed first, so the path reads from the root down: indices
        /// pushed as 3 then 1 become "root/1/3".
        /// </summary>
        private static (string TargetPath, int ComponentOrdinal) LocateStatComponent(
            Creature root, object target)
        {
            if (!(target is Component component))
            {
                throw new InvalidOperationException("Verified stat target is not a component.");
            }

            // Record the prefab-relative sibling route and the ordinal among same-typed components.
            var indices = new Stack<int>();
            Transform current = component.transform;
            while (current != root.transform)
            {
                if (current == null || indices.Count >= 32)
                {
                    throw new InvalidOperationException(
                        "Verified stat target is outside the bounded creature hierarchy.");
                }
                int sibling = current.GetSiblingIndex();
                // Sibling indices above ushort.MaxValue are rejected.
                if (sibling < 0 || sibling > ushort.MaxValue)
                {
                    throw new InvalidOperationException(
                        "Verified component sibling index is out of range.");
                }
                indices.Push(sibling);
                current = current.parent;
            }

            int ordinal = 0;
            // GetComponents can also return subclasses of this type. Those are skipped, so the
            // ordinal counts only earlier components of exactly the same type. For example, the
            // second of two CrabArms on one object gets ordinal 1.
            foreach (Component candidate in component.GetComponents(component.GetType()))
            {
                if (candidate.GetType() != component.GetType())
                {
                    continue;
                }
                if (candidate == component)
                {
                    // Ordinals above byte.MaxValue (255) are rejected.
                    if (ordinal > byte.MaxValue)
                    {
                        throw new InvalidOperationException(
                            "Verified component ordinal is out of range.");
                    }
                    string path = indices.Count == 0
                        ? "root"
                        : "root" + "/" + string.Join("/",
                            indices.Select(index => index.ToString()));
                    return (path, ordinal);
                }
                ordinal++;
            }
            throw new InvalidOperationException(
                "Verified stat component could not be resolved in its hierarchy.");
        }

        /// <summary>
        /// The Pufferfish mapping takes priority over AttackingFish, and the CrabArms and Albatross
        /// mappings add to whichever applied. A field rejected by MultiplyInt still counts as
        /// applied because it has already warned, so the "no mapping" warning appears only when
        /// nothing matched.
        /// </summary>
        private static void ApplyDamage(Creature creature, float multiplier,
            Action<string> warning)
        {
            bool applied = false;
            if (creature is Pufferfish && PufferDamage != null)
            {
                MultiplyInt(PufferDamage, creature, multiplier, warning);
                applied = true;
            }
            else if (creature is AttackingFish && AttackingDamage != null)
            {
                MultiplyInt(AttackingDamage, creature, multiplier, warning);
                applied = true;
            }
            foreach (CrabArms arms in creature.GetComponentsInChildren<CrabArms>(true))
            {
                if (CrabArmDamage != null)
                {
                    MultiplyInt(CrabArmDamage, arms, multiplier, warning);
                    applied = true;
                }
            }
            applied |= MultiplyNamedInt(creature, "Albatross", "_meleeDamage", multiplier, warning);
            if (!applied)
            {
                warning("Template '" + creature.name + "' does not expose a verified damage " +
                        "mapping; multiplier ignored.");
            }
        }

        /// <summary>
        /// Crab and RunningFish are tested independently, so both speed fields change if one
        /// creature matches both.
        /// </summary>
        private static void ApplyMovement(Creature creature, float multiplier,
            Action<string> warning)
        {
            bool applied = false;
            if (creature is Crab && CrabSpeed != null)
            {
                MultiplyFloat(CrabSpeed, creature, multiplier, warning);
                applied = true;
            }
            if (creature is RunningFish && RunningFishSpeed != null)
            {
                MultiplyFloat(RunningFishSpeed, creature, multiplier, warning);
                applied = true;
            }
            applied |= MultiplyNamedFloat(creature, "Albatross", "_defaultFlySpeed", multiplier,
                warning);
            applied |= MultiplyNamedFloat(creature, "Spidercrab", "_attackMoveSpeed", multiplier,
                warning);
            if (!applied)
            {
                warning("Template '" + creature.name + "' does not expose a verified movement-" +
                        "speed mapping; multiplier ignored.");
            }
        }

        /// <summary>
        /// As with damage, Pufferfish takes priority over AttackingFish, and the Albatross interval
        /// pair is added on top.
        /// </summary>
        private static void ApplyCooldown(Creature creature, float multiplier,
            Action<string> warning)
        {
            bool applied = false;
            if (creature is Pufferfish && PufferCooldown != null)
            {
                MultiplyFloat(PufferCooldown, creature, multiplier, warning);
                applied = true;
            }
            else if (creature is AttackingFish && AttackingCooldown != null)
            {
                MultiplyFloat(AttackingCooldown, creature, multiplier, warning);
                applied = true;
            }
            applied |= MultiplyNamedVector2(creature, "Albatross", "_attackIntervalMinMax",
                multiplier, warning);
            if (!applied)
            {
                warning("Template '" + creature.name + "' does not expose a verified attack-" +
                        "cooldown mapping; multiplier ignored.");
            }
        }

        /// <summary>
        /// Both force handles must exist, so the ground and air forces are always scaled together.
        /// </summary>
        private static void ApplyDashForce(Creature creature, float multiplier,
            Action<string> warning)
        {
            if (!(creature is AttackingFish) || AttackingDashForce == null ||
                AttackingAirDashForce == null)
            {
                warning("Template '" + creature.name + "' does not expose a verified " +
                        "AttackingFish dash-force mapping; multiplier ignored.");
                return;
            }
            MultiplyFloatPair(AttackingDashForce, AttackingAirDashForce, creature, multiplier,
                "dash-force", warning);
        }

        private static void ApplyDashInterval(Creature creature, float multiplier,
            Action<string> warning)
        {
            if (!(creature is AttackingFish) || FishMinimumMovementInterval == null ||
                FishMaximumMovementInterval == null)
            {
                warning("Template '" + creature.name + "' does not expose a verified " +
                        "AttackingFish dash-interval mapping; multiplier ignored.");
                return;
            }
            MultiplyFloatPair(FishMinimumMovementInterval, FishMaximumMovementInterval, creature,
                multiplier, "dash-interval", warning);
        }

        /// <summary>
        /// Stores a placeholder location. TryCaptureRuntimeState replaces it with the located path
        /// and ordinal.
        /// </summary>
        private static void Capture(FieldInfo field, object target,
            ICollection<CreatureStatFieldValue> values)
        {
            if (field == null)
            {
                return;
            }
            object value = field.GetValue(target);
            if (value != null)
            {
                values.Add(new CreatureStatFieldValue(target, field, value,
                    "root", 0));
            }
        }

        /// <summary>
        /// Compares only the runtime type's simple name, so a subclass with a different name does
        /// not match.
        /// </summary>
        private static void CaptureNamed(object target, string typeName, string fieldName,
            ICollection<CreatureStatFieldValue> values)
        {
            if (!string.Equals(target.GetType().Name, typeName, StringComparison.Ordinal))
            {
                return;
            }
            Capture(FindInstanceField(target.GetType(), fieldName), target, values);
        }

        private static bool HasNamedField(object target, string typeName, string fieldName)
        {
            return string.Equals(target.GetType().Name, typeName, StringComparison.Ordinal) &&
                   FindInstanceField(target.GetType(), fieldName) != null;
        }

        /// <summary>
        /// Returns true whenever the field is found, even if MultiplyInt rejects the value. This
        /// keeps callers from also emitting a "no mapping" warning.
        /// </summary>
        private static bool MultiplyNamedInt(object target, string typeName, string fieldName,
            float multiplier, Action<string> warning)
        {
            if (!string.Equals(target.GetType().Name, typeName, StringComparison.Ordinal))
            {
                return false;
            }
            FieldInfo field = FindInstanceField(target.GetType(), fieldName);
            if (field == null)
            {
                return false;
            }
            MultiplyInt(field, target, multiplier, warning);
            return true;
        }

        private static bool MultiplyNamedFloat(object target, string typeName, string fieldName,
            float multiplier, Action<string> warning)
        {
            if (!string.Equals(target.GetType().Name, typeName, StringComparison.Ordinal))
            {
                return false;
            }
            FieldInfo field = FindInstanceField(target.GetType(), fieldName);
            if (field == null)
            {
                return false;
            }
            MultiplyFloat(field, target, multiplier, warning);
            return true;
        }

        private static bool MultiplyNamedVector2(object target, string typeName, string fieldName,
            float multiplier, Action<string> warning)
        {
            if (!string.Equals(target.GetType().Name, typeName, StringComparison.Ordinal))
            {
                return false;
            }
            FieldInfo field = FindInstanceField(target.GetType(), fieldName);
            if (field == null)
            {
                return false;
            }
            // Both components are scaled, and the vector is written only if x and y both pass
            // IsSafe.
            var value = (Vector2)field.GetValue(target) * multiplier;
            if (IsSafe(value.x, MaximumRuntimeMagnitude) && IsSafe(value.y, MaximumRuntimeMagnitude))
            {
                field.SetValue(target, value);
            }
            else
            {
                warning("Field '" + target.GetType().Name + "." + fieldName + "' would leave " +
                        "safe finite bounds; multiplier ignored.");
            }
            return true;
        }

        /// <summary>
        /// Searches each type up the base-type chain with DeclaredOnly, so private fields declared
        /// on base classes are still found. The nearest declaration wins.
        /// </summary>
        private static FieldInfo FindInstanceField(Type type, string fieldName)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                FieldInfo field = current.GetField(fieldName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly);
                if (field != null && !field.IsStatic)
                {
                    return field;
                }
            }
            return null;
        }

        private static void MultiplyInt(FieldInfo field, object target, float multiplier,
            Action<string> warning)
        {
            // The product is computed as a double so large values do not overflow int. For
            // example, 600000 × 2 = 1200000 exceeds the bound and is ignored with a warning.
            double value = (int)field.GetValue(target) * (double)multiplier;
            if (double.IsNaN(value) || double.IsInfinity(value) ||
                value > MaximumRuntimeDamage)
            {
                warning("Field '" + target.GetType().Name + "." + field.Name +
                        "' would exceed the safe damage bound; multiplier ignored.");
                return;
            }
            // Math.Round rounds halves to even, and the result is clamped to at least 1. For
            // example, 5 × 0.5 = 2.5 becomes 2, and 10 × 0.04 = 0.4 rounds to 0 and is then
            // written as 1.
            field.SetValue(target, Math.Max(1, (int)Math.Round(value)));
        }

        private static void MultiplyFloat(FieldInfo field, object target, float multiplier,
            Action<string> warning)
        {
            if (TryMultiply((float)field.GetValue(target), multiplier,
                MaximumRuntimeMagnitude, out float value))
            {
                field.SetValue(target, value);
            }
            else
            {
                warning("Field '" + target.GetType().Name + "." + field.Name + "' would leave " +
                        "safe finite bounds; multiplier ignored.");
            }
        }

        /// <summary>
        /// Both results are checked before either is written, so the pair is never left
        /// half-updated.
        /// </summary>
        private static void MultiplyFloatPair(FieldInfo first, FieldInfo second, object target,
            float multiplier, string mappingName, Action<string> warning)
        {
            var beforeFirst = (float)first.GetValue(target);
            var beforeSecond = (float)second.GetValue(target);
            if (!TryMultiply(beforeFirst, multiplier, MaximumRuntimeMagnitude, out float afterFirst) ||
                !TryMultiply(beforeSecond, multiplier, MaximumRuntimeMagnitude, out float afterSecond))
            {
                warning("Verified " + mappingName + " fields on '" + target.GetType().Name +
                        "' would leave safe finite bounds; multiplier ignored.");
                return;
            }
            first.SetValue(target, afterFirst);
            second.SetValue(target, afterSecond);
        }

        private static bool TryMultiply(float value, float multiplier, float maximum,
            out float result)
        {
            result = value * multiplier;
            return IsSafe(result, maximum);
        }

        private static bool IsSafeVector(Vector3 value, float maximum)
        {
            return IsSafe(value.x, maximum) && IsSafe(value.y, maximum) && IsSafe(value.z, maximum);
        }

        /// <summary>
        /// A value passes only if it is finite, no larger than the maximum in magnitude, and either
        /// exactly zero or at least MinimumRuntimeMagnitude. For example, 100000 passes, 100001
        /// fails, and 0.5 × 0.0001 = 0.00005 fails.
        /// </summary>
        private static bool IsSafe(float value, float maximum)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= maximum &&
                   (value == 0f || Math.Abs(value) >= MinimumRuntimeMagnitude);
        }
    }

    /// <summary>
    /// When RequiresMutation is false, the template's own boss type and duration are carried
    /// unchanged.
    /// </summary>
    internal readonly struct VanillaBossLifecyclePlan
    {
        internal VanillaBossLifecyclePlan(bool requiresMutation, BossType effectiveBossType,
            float effectiveDurationSeconds)
        {
            RequiresMutation = requiresMutation;
            EffectiveBossType = effectiveBossType;
            EffectiveDurationSeconds = effectiveDurationSeconds;
        }

        internal bool RequiresMutation { get; }
        internal BossType EffectiveBossType { get; }
        internal float EffectiveDurationSeconds { get; }
        /// <summary>
        /// TemplateDefault on a template whose boss type is None yields false here.
        /// </summary>
        internal bool UsesVanillaBossManager => EffectiveBossType != BossType.None;
    }

    internal static class VanillaBossLifecyclePlanner
    {
        /// <summary>
        /// TemplateDefault keeps the template's type and duration and forbids a duration override.
        /// Every other defined mode must supply a finite duration from 1 to 86400 seconds.
        /// Undefined enum values are refused before either branch runs.
        /// </summary>
        internal static bool TryCreate(BossVanillaIntegrationDefinition integration,
            BossType templateBossType, float templateDurationSeconds,
            out VanillaBossLifecyclePlan plan, out string error)
        {
            plan = default(VanillaBossLifecyclePlan);
            error = string.Empty;
            if (integration == null)
            {
                error = "VanillaIntegration is required.";
                return false;
            }
            if (!Enum.IsDefined(typeof(BossVanillaMode), integration.Mode))
            {
                error = "VanillaIntegration Mode is not supported.";
                return false;
            }
            if (integration.Mode == BossVanillaMode.TemplateDefault)
            {
                if (integration.DurationSeconds.HasValue)
                {
                    error = "TemplateDefault cannot override the vanilla boss duration.";
                    return false;
                }
                plan = new VanillaBossLifecyclePlan(false, templateBossType,
                    templateDurationSeconds);
                return true;
            }

            // 60 × 60 × 24 = 86400 seconds, which is one day.
            const float maximumDurationSeconds = 60f * 60f * 24f;
            if (!integration.DurationSeconds.HasValue ||
                float.IsNaN(integration.DurationSeconds.Value) ||
                float.IsInfinity(integration.DurationSeconds.Value) ||
                integration.DurationSeconds.Value < 1f ||
                integration.DurationSeconds.Value > maximumDurationSeconds)
            {
                error = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "A promoted vanilla boss requires a finite DurationSeconds between {0} and {1}.",
                    1f, maximumDurationSeconds);
                return false;
            }

            // Every defined mode other than TemplateDefault and VanillaMiniBoss becomes
            // GreatWhiteShark.
            BossType effectiveType = integration.Mode == BossVanillaMode.VanillaMiniBoss
                ? BossType.Normal
                : BossType.GreatWhiteShark;
            plan = new VanillaBossLifecyclePlan(true, effectiveType,
                integration.DurationSeconds.Value);
            return true;
        }
    }

    // Applies the validated vanilla integration by setting the creature's native boss type and
    // boss duration fields, then verifies that both values were retained.
    internal sealed class VerifiedVanillaBossLifecycleAdapter
    {
        /// <summary>
        /// Harmony's AccessTools.Field looks the field up by name, including non-public fields.
        /// TryApply checks the declaring type, static flag and field type again before writing.
        /// </summary>
        private static readonly FieldInfo BossTypeField =
            AccessTools.Field(typeof(Creature), "_bossType");

        private static readonly FieldInfo BossDurationField =
            AccessTools.Field(typeof(Creature), "_bossTimeInSeconds");

        /// <summary>
        /// Returns true without writing anything when the plan needs no mutation. On planner
        /// failure, the plan and error come from the planner.
        /// </summary>
        internal bool TryApply(Creature creature, BossVanillaIntegrationDefinition integration,
            out VanillaBossLifecyclePlan plan, out string error)
        {
            plan = default(VanillaBossLifecyclePlan);
            error = string.Empty;
            if (creature == null)
            {
                error = "Creature is required for vanilla boss lifecycle configuration.";
                return false;
            }
            if (!VanillaBossLifecyclePlanner.TryCreate(integration, creature.BossType,
                creature.BossTimeInSeconds, out plan, out error))
            {
                return false;
            }
            if (!plan.RequiresMutation)
            {
                return true;
            }
            if (BossTypeField == null || BossTypeField.DeclaringType != typeof(Creature) ||
                BossTypeField.IsStatic || BossTypeField.FieldType != typeof(BossType) ||
                BossDurationField == null || BossDurationField.DeclaringType != typeof(Creature) ||
                BossDurationField.IsStatic || BossDurationField.FieldType != typeof(float))
            {
                error = "Verified Creature._bossType or Creature._bossTimeInSeconds " +
                        "field is unavailable.";
                return false;
            }

            try
            {
                BossTypeField.SetValue(creature, plan.EffectiveBossType);
                BossDurationField.SetValue(creature, plan.EffectiveDurationSeconds);
                // Reads the values back through the BossType and BossTimeInSeconds members,
                // comparing the duration by exact float equality. If they differ the method
                // returns false, but the written fields are left in place.
                if (creature.BossType != plan.EffectiveBossType ||
                    creature.BossTimeInSeconds != plan.EffectiveDurationSeconds)
                {
                    error = "The promoted vanilla boss lifecycle fields did not retain their " +
                            "verified values.";
                    return false;
                }
                return true;
            }
            catch (Exception exception)
            {
                error = "Applying the verified vanilla boss lifecycle failed: " +
                        exception.Message;
                return false;
            }
        }
    }
}
