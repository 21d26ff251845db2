/*
 * BossPrefabFactory clones a creature template under a hidden, inactive root and validates the
 * author's prefabs. It configures lifecycle, despawn, stats, drops, metadata and visuals, and
 * returns a PreparedBossPrefab; on any exception it destroys the partial clone and reports false.
 * BossSessionPrefabStatBaseline holds verified integer health and contact-damage fields. Its
 * Prepare builds a BossSessionPrefabStatPatch, which writes the desired values and can restore the
 * prior ones. BindInstance remaps the fields onto a clone. BossVisualValidator rejects visual
 * prefabs that carry scripts, network or physics components, and effect prefabs that carry
 * colliders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet.Object;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Clones the pinned replicated template, applies boss data, and returns
    /// a deliberately inactive root awaiting later FishNet prefab registration.
    /// </summary>
    internal sealed class BossPrefabFactory : IDisposable
    {
        private readonly ICreatureStatsAdapter _stats;
        private readonly ICreatureDeathAdapter _death;
        private readonly IBossLogger _log;
        /// <summary>
        /// Parent of every generated clone; because it is inactive, the clones stay inactive in the
        /// hierarchy even when they are active themselves.
        /// </summary>
        private readonly GameObject _inactiveRoot;
        /// <summary>
        /// One adapter per factory, used to configure each clone's vanilla lifecycle fields.
        /// </summary>
        private readonly VerifiedVanillaBossLifecycleAdapter _vanillaLifecycle =
            new VerifiedVanillaBossLifecycleAdapter();

        internal BossPrefabFactory(
            ICreatureStatsAdapter stats,
            ICreatureDeathAdapter death,
            IBossLogger log)
        {
            _stats = stats;
            _death = death;
            _log = log;
            _inactiveRoot = new GameObject("BossMakerAPI.GeneratedPrefabs");
            // Keeps the generated prefabs alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(_inactiveRoot);
            // Deactivated before any clone is parented under it, so instantiated clones never run
            // Awake.
            _inactiveRoot.SetActive(false);
        }

        /// <summary>
        /// Returns false with an error when validation fails, and returns false with a prefixed
        /// message when any later step throws. On success it returns true with a populated
        /// PreparedBossPrefab.
        /// </summary>
        internal bool TryBuild(
            BossDefinition definition,
            global::Creature template,
            out PreparedBossPrefab prepared,
            out string error)
        {
            prepared = null;
            error = string.Empty;
            GameObject go = null;
            try
            {
                // The visual prefab is checked only when one is set; the action effect assets are
                // always checked. Both checks run before anything is instantiated, so an early
                // failure leaves no clone to destroy.
                if (definition.Visual.Prefab != null &&
                    !BossVisualValidator.Validate(definition.Visual.Prefab, out error))
                {
                    return false;
                }
                if (!BossVisualValidator.ValidateActionAssets(definition, out error))
                {
                    return false;
                }
                // Instantiate inactive; never call Creature.Awake manually.
                go = UnityEngine.Object.Instantiate(
                    template.gameObject,
                    _inactiveRoot.transform,
                    false);
                go.name = "BossMakerAPI." + definition.Id;
                // This sets only activeSelf. The inactive parent keeps activeInHierarchy false,
                // which the check below confirms.
                go.SetActive(true);

                var creature = go.GetComponent<global::Creature>();
                var networkObject = go.GetComponent<NetworkObject>();
                // Requires exact type equality, so a clone whose Creature component came back as a
                // different subclass is rejected.
                if (creature == null || creature.GetType() != template.GetType())
                    throw new InvalidOperationException(
                        "The clone did not preserve the concrete Creature component.");
                if (networkObject == null)
                    throw new InvalidOperationException(
                        "The cloned template has no root NetworkObject.");
                if (go.activeInHierarchy)
                    throw new InvalidOperationException(
                        "The generated prefab became active before vanilla lifecycle fields could be configured.");

                if (!_vanillaLifecycle.TryApply(
                        creature,
                        definition.VanillaIntegration,
                        out var lifecycle,
                        out error))
                {
                    throw new InvalidOperationException(error);
                }
                // Logged only when the adapter reports that the global vanilla lifecycle must
                // change for this boss.
                if (lifecycle.RequiresMutation)
                {
                    _log.Info(
                        $"Boss '{definition.Id}' will use the global vanilla " +
                        $"{lifecycle.EffectiveBossType} lifecycle " +
                        $"for {lifecycle.EffectiveDurationSeconds} seconds.");
                }

                // A custom boss only ever exists as a spawned clone. Despawn must
                // destroy its root NetworkObject rather than merely deactivating it.
                networkObject.SetDefaultDespawnType(DespawnType.Destroy);
                // Read back to confirm that FishNet kept the setting.
                if (networkObject.GetDefaultDespawnType() != DespawnType.Destroy)
                    throw new InvalidOperationException(
                        "FishNet did not accept the generated boss destroy-on-despawn policy.");

                // Compares the ordered type lists of template and clone, including inactive
                // children.
                var templateNetworkTypes = template.GetComponentsInChildren<NetworkBehaviour>(true)
                    .Select(x => x.GetType()).ToArray();
                var cloneNetworkTypes = go.GetComponentsInChildren<NetworkBehaviour>(true)
                    .Select(x => x.GetType()).ToArray();
                if (!templateNetworkTypes.SequenceEqual(cloneNetworkTypes))
                    throw new InvalidOperationException(
                        "The clone did not preserve the ordered FishNet NetworkBehaviour set.");

                // Captured before the anchor and the author visual are added, so
                // DisableTemplateRenderers hides only the template's own renderers.
                var templateRenderers = go.GetComponentsInChildren<Renderer>(true);
                var anchorObject = new GameObject("VisualAnchor");
                anchorObject.transform.SetParent(go.transform, false);
                var anchor = anchorObject.transform;
                // BossMetadata is the marker that NativeBossHitOwnershipPatch.Allows checks to
                // apply its stricter hit rules.
                go.AddComponent<BossMetadata>().SetBossId(definition.Id);
                go.AddComponent<BossRuntimeController>();

                // The boolean result is ignored. The baseline or its error is carried on the
                // prepared prefab, and it is captured before ApplyInitial changes the stats.
                VerifiedCreatureStatsAdapter.TryCaptureSessionBaseline(
                    creature,
                    out var sessionStatBaseline,
                    out var sessionStatBaselineError);
                if (!_stats.ApplyInitial(creature, definition.Stats, _log.Warning, out error))
                    throw new InvalidOperationException(error);

                // Vanilla drops are suppressed only when the reward policy asks for it, and a
                // failed suppression aborts the build.
                if (RewardPolicyRuntime.ShouldSuppressVanilla(definition) &&
                    !_death.TrySuppressVanillaDrops(creature, out _, out error))
                {
                    throw new InvalidOperationException(error);
                }

                if (definition.Visual.DisableTemplateRenderers)
                    foreach (var renderer in templateRenderers) renderer.enabled = false;
                if (definition.Visual.Prefab != null)
                {
                    var visual = UnityEngine.Object.Instantiate(
                        definition.Visual.Prefab, anchor, false);
                    visual.name = "AuthorVisual";
                    visual.transform.localPosition = definition.Visual.LocalPosition;
                    visual.transform.localRotation =
                        Quaternion.Euler(definition.Visual.LocalEulerAngles);
                    visual.transform.localScale = definition.Visual.LocalScale;
                    // Visual colliders are removed or disabled, so they add no collision of their
                    // own.
                    foreach (var collider in visual.GetComponentsInChildren<Collider>(true))
                    {
                        if (definition.Visual.RemoveVisualColliders)
                            UnityEngine.Object.DestroyImmediate(collider);
                        else
                            collider.enabled = false;
                    }
                }

                // The NetworkObject identity and component count must not have changed accidentally.
                if (go.GetComponent<NetworkObject>() != networkObject ||
                    go.GetComponentsInChildren<NetworkBehaviour>(true).Length !=
                        templateNetworkTypes.Length)
                {
                    throw new InvalidOperationException(
                        "Prefab validation detected an unexpected FishNet component change.");
                }

                // The session baseline and any capture error travel with the prepared prefab for
                // later session use.
                prepared = new PreparedBossPrefab(
                    definition,
                    go,
                    creature,
                    networkObject,
                    anchor)
                {
                    SessionStatBaseline = sessionStatBaseline,
                    SessionStatBaselineError = sessionStatBaselineError
                };
                // Body clearance is built only when at least one catch trigger asks for it.
                if (definition.Encounter.CatchTriggers.Any(
                        trigger => trigger.Placement?.UseBossBodyClearance == true))
                {
                    if (!PreparedBossBodyClearance.TryCreate(
                            go,
                            out var clearance,
                            out error))
                    {
                        throw new InvalidOperationException(error);
                    }
                    prepared.BodyClearance = clearance;
                }
                return true;
            }
            catch (Exception ex)
            {
                // The partial clone is destroyed immediately, so no half-built prefab stays under
                // the hidden root.
                error = "Prefab construction for '" + definition.Id + "' failed: " + ex.Message;
                if (go != null) UnityEngine.Object.DestroyImmediate(go);
                prepared = null;
                return false;
            }
        }

        /// <summary>
        /// Destroys the prepared root at once; a prefab whose object is already destroyed is
        /// skipped.
        /// </summary>
        internal static void Destroy(PreparedBossPrefab prepared)
        {
            if (prepared.GameObject != null)
                UnityEngine.Object.DestroyImmediate(prepared.GameObject);
        }

        public void Dispose()
        {
            // Uses deferred Destroy. Any clones still parented under the root go with it.
            if (_inactiveRoot != null) UnityEngine.Object.Destroy(_inactiveRoot);
        }
    }
    /// <summary>
    /// An immutable snapshot of one health slot and any number of contact-damage slots, each a
    /// writable integer instance field on a component.
    /// </summary>
    internal sealed class BossSessionPrefabStatBaseline
    {
        /// <summary>
        /// Upper bound on a scaled contact-damage value, checked before rounding.
        /// </summary>
        private const int MaximumDamage = 1_000_000;
        private readonly CreatureStatFieldValue _health;
        private readonly IReadOnlyList<CreatureStatFieldValue> _damage;

        internal BossSessionPrefabStatBaseline(
            CreatureStatFieldValue health,
            IReadOnlyList<CreatureStatFieldValue> damage)
        {
            ValidateSlot(health);
            if (damage == null) throw new ArgumentNullException(nameof(damage));
            // Copied into a private array, so later changes to the caller's list have no effect.
            var slots = new CreatureStatFieldValue[damage.Count];
            for (var index = 0; index < slots.Length; index++)
            {
                ValidateSlot(damage[index]);
                slots[index] = damage[index];
            }
            _health = health;
            _damage = Array.AsReadOnly(slots);
        }

        /// <summary>
        /// Health comes first in both lists, followed by the damage slots in baseline order. The
        /// desired values come from the overrides, and the before values are read live from the
        /// fields now.
        /// </summary>
        internal BossSessionPrefabStatPatch Prepare(BossStatOverrides stats)
        {
            if (stats == null) throw new ArgumentNullException(nameof(stats));
            if (stats.MaxHealth.HasValue && stats.MaxHealth.Value < 1)
                throw new ArgumentOutOfRangeException(nameof(stats),
                    "Base health must be positive.");
            if (stats.DamageMultiplier.HasValue &&
                (float.IsNaN(stats.DamageMultiplier.Value) ||
                 float.IsInfinity(stats.DamageMultiplier.Value) ||
                 stats.DamageMultiplier.Value <= 0f))
            {
                throw new ArgumentOutOfRangeException(nameof(stats),
                    "Contact multiplier must be finite and positive.");
            }
            // A multiplier cannot be honoured when the template has no damage slots, so it is
            // refused rather than ignored.
            if (stats.DamageMultiplier.HasValue && _damage.Count == 0)
                throw new InvalidOperationException(
                    "This template has no verified session contact-damage mapping.");

            var desired = new List<CreatureStatFieldValue>();
            desired.Add(WithValue(
                _health,
                stats.MaxHealth ?? (int)_health.Value));
            foreach (var slot in _damage)
            {
                var value = (int)slot.Value;
                if (stats.DamageMultiplier.HasValue)
                {
                    // For example, base 20 × 1.5 gives 30. Base 3 × 0.1 gives 0.3, which rounds to
                    // 0 and is then raised to 1. Math.Round rounds halves to even, so 2.5 becomes
                    // 2.
                    var scaled = (double)value * stats.DamageMultiplier.Value;
                    if (double.IsNaN(scaled) || double.IsInfinity(scaled) ||
                        scaled > MaximumDamage)
                    {
                        throw new InvalidOperationException(
                            "Session contact damage would exceed the verified native bound.");
                    }
                    value = Math.Max(1, (int)Math.Round(scaled));
                }
                desired.Add(WithValue(slot, value));
            }
            // Reads the current field values rather than the baseline, so Restore returns the
            // fields to whatever they held when Prepare ran.
            var before = new List<CreatureStatFieldValue>();
            foreach (var slot in desired)
                before.Add(WithValue(slot, (int)slot.Field.GetValue(slot.Target)));
            return new BossSessionPrefabStatPatch(before, desired);
        }

        /// <summary>
        /// Finds the matching component on a clone for each slot. The match uses the path of
        /// sibling indices from the health target's transform down to the slot's transform, plus
        /// the component's position among components of the same type. The slot values are kept.
        /// </summary>
        internal BossSessionPrefabStatBaseline BindInstance(
            global::Creature creature)
        {
            var sourceRoot = ((UnityEngine.Component)_health.Target).transform;
            CreatureStatFieldValue Bind(CreatureStatFieldValue slot)
            {
                var source = (UnityEngine.Component)slot.Target;
                var path = new Stack<int>();
                var current = source.transform;
                // Walking up pushes indices leaf first, so popping replays them root first. For
                // example, a target at child 2, then child 0 pushes 0 and then 2, and is rebuilt
                // as GetChild(2).GetChild(0).
                while (current != sourceRoot)
                {
                    if (current.parent == null)
                        throw new InvalidOperationException(
                            "A stat target is outside its prefab.");
                    path.Push(current.GetSiblingIndex());
                    current = current.parent;
                }
                var node = creature.transform;
                while (path.Count != 0) node = node.GetChild(path.Pop());
                var type = source.GetType();
                // The ordinal separates several components of the same type on one node; the clone
                // must have at least ordinal + 1 of them.
                var ordinal = Array.IndexOf(source.GetComponents(type), source);
                var candidates = node.GetComponents(type);
                if (ordinal < 0 || ordinal >= candidates.Length)
                    throw new InvalidOperationException(
                        "The cloned stat topology differs.");
                return new CreatureStatFieldValue(
                    candidates[ordinal],
                    slot.Field,
                    slot.Value,
                    slot.TargetPath,
                    slot.ComponentOrdinal);
            }
            // The constructor validates the rebound slots again.
            return new BossSessionPrefabStatBaseline(
                Bind(_health),
                _damage.Select(Bind).ToArray());
        }

        private static CreatureStatFieldValue WithValue(
            CreatureStatFieldValue slot,
            int value)
        {
            return new CreatureStatFieldValue(
                slot.Target,
                slot.Field,
                value,
                slot.TargetPath,
                slot.ComponentOrdinal);
        }

        /// <summary>
        /// Accepts only non-static, non-readonly fields of type int whose value is boxed as int and
        /// whose target is an instance of the declaring type.
        /// </summary>
        private static void ValidateSlot(CreatureStatFieldValue slot)
        {
            if (slot.Field == null || slot.Field.IsStatic || slot.Field.IsInitOnly ||
                slot.Field.FieldType != typeof(int) ||
                !(slot.Value is int) ||
                !slot.Field.DeclaringType.IsInstanceOfType(slot.Target))
            {
                throw new ArgumentException(
                    "A session stat baseline requires verified writable instance integer fields.");
            }
        }
    }

    internal sealed class BossSessionPrefabStatPatch
    {
        private readonly IReadOnlyList<CreatureStatFieldValue> _before;
        private readonly IReadOnlyList<CreatureStatFieldValue> _desired;

        internal BossSessionPrefabStatPatch(
            IReadOnlyList<CreatureStatFieldValue> before,
            IReadOnlyList<CreatureStatFieldValue> desired)
        {
            _before = before;
            _desired = desired;
        }

        /// <summary>
        /// Writes each desired value through reflection, in list order.
        /// </summary>
        internal void Apply()
        {
            foreach (var slot in _desired)
                slot.Field.SetValue(slot.Target, slot.Value);
        }

        /// <summary>
        /// Writes the before values back in reverse order. A failing slot does not stop the others,
        /// and all failure messages are joined into one exception at the end.
        /// </summary>
        internal void Restore()
        {
            var failures = new List<string>();
            for (var index = _before.Count - 1; index >= 0; index--)
            {
                var slot = _before[index];
                try { slot.Field.SetValue(slot.Target, slot.Value); }
                catch (Exception ex) { failures.Add(ex.Message); }
            }
            if (failures.Count != 0)
                throw new InvalidOperationException(
                    "Session prefab rollback failed: " + string.Join(" | ", failures));
        }
    }

    internal static class BossVisualValidator
    {
        /// <summary>
        /// Returns at the first offending component. Null entries mean a missing script. Network
        /// and Item components are checked before the general MonoBehaviour check, so they get the
        /// more specific message. Transforms, renderers and colliders are allowed here.
        /// </summary>
        internal static bool Validate(GameObject prefab, out string error)
        {
            error = string.Empty;
            if (prefab == null) { error = "Visual prefab is null."; return false; }
            foreach (var component in prefab.GetComponentsInChildren<Component>(true))
            {
                if (component == null)
                {
                    error = "Visual prefab '" + prefab.name + "' contains a missing script.";
                    return false;
                }
                if (component is NetworkObject ||
                    component is NetworkBehaviour ||
                    component is global::Item)
                {
                    error = "Visual prefab '" + prefab.name + "' contains forbidden gameplay/network component " +
                        component.GetType().FullName + ".";
                    return false;
                }
                if (component is Rigidbody)
                {
                    error = "Visual prefab '" + prefab.name +
                        "' contains a Rigidbody; gameplay physics must come from the cloned template.";
                    return false;
                }
                if (component is MonoBehaviour)
                {
                    error = "Visual prefab '" + prefab.name + "' contains script " +
                        component.GetType().FullName + "; BossMakerAPI visual prefabs are data-only.";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Covers global abilities, then each phase's entry actions, exit actions and abilities;
        /// the first failure stops the check with a message naming its scope.
        /// </summary>
        internal static bool ValidateActionAssets(BossDefinition definition, out string error)
        {
            if (!ValidateAbilityAssets(definition.Abilities, "global abilities", out error))
                return false;
            foreach (var phase in definition.Phases)
            {
                if (!ValidateActions(phase.Actions, "phase '" + phase.Id + "' entry", out error) ||
                    !ValidateActions(phase.ExitActions, "phase '" + phase.Id + "' exit", out error) ||
                    !ValidateAbilityAssets(phase.Abilities, "phase '" + phase.Id + "' abilities", out error))
                    return false;
            }
            error = string.Empty;
            return true;
        }

        private static bool ValidateAbilityAssets(
            IReadOnlyList<BossAbilityDefinition> abilities,
            string scope,
            out string error)
        {
            foreach (var ability in abilities)
                if (!ValidateActions(
                        ability.Actions,
                        scope + ", ability '" + ability.Id + "'",
                        out error))
                    return false;
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Only SpawnVisualEffectAction entries with a prefab are inspected, and their validator
        /// error is wrapped with the scope. Effects are also refused if any child has a Collider.
        /// </summary>
        private static bool ValidateActions(
            IReadOnlyList<BossActionDefinition> actions,
            string scope,
            out string error)
        {
            foreach (var action in actions)
            {
                if (action is SpawnVisualEffectAction spawn && spawn.Prefab != null)
                {
                    if (!Validate(spawn.Prefab, out error))
                    {
                        error = "Effect in " + scope + " is invalid: " + error;
                        return false;
                    }
                    if (spawn.Prefab.GetComponentInChildren<Collider>(true) != null)
                    {
                        error = "Effect in " + scope + " contains a Collider; effects must be presentation-only.";
                        return false;
                    }
                }
            }
            error = string.Empty;
            return true;
        }
    }

    /// <summary>
    /// The output of TryBuild. Definition, SessionStatBaseline, BodyClearance and CollectionId stay
    /// settable after construction, while the object references are fixed.
    /// </summary>
    internal sealed class PreparedBossPrefab
    {
        internal string SessionStatBaselineError { get; set; } = string.Empty;

        internal PreparedBossPrefab(
            BossDefinition definition,
            GameObject gameObject,
            global::Creature creature,
            NetworkObject networkObject,
            Transform visualAnchor)
        {
            Definition = definition;
            GameObject = gameObject;
            Creature = creature;
            NetworkObject = networkObject;
            VisualAnchor = visualAnchor;
        }

        internal BossDefinition Definition { get; set; }
        internal BossSessionPrefabStatBaseline SessionStatBaseline { get; set; }
        internal GameObject GameObject { get; }
        internal global::Creature Creature { get; }
        internal NetworkObject NetworkObject { get; }
        internal Transform VisualAnchor { get; }
        internal PreparedBossBodyClearance BodyClearance { get; set; }
        /// <summary>
        /// True whenever the cloned creature's BossType is not None.
        /// </summary>
        internal bool UsesVanillaBossManager =>
            Creature.BossType != global::BossType.None;
        internal ushort CollectionId { get; set; }
    }
}
