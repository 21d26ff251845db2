/*
 * Turns boss definitions into deterministic manifests. Each definition is flattened into an
 * ordered list of path, kind and value fields, and BossCanonicalTextBuilder turns that list into
 * one canonical text per definition. Build then joins those texts, sorted by ordinal ID, into a
 * content-level text. Before producing text, Build validates every definition with
 * BossDefinitionValidator, rejects null entries, duplicate IDs and sequences longer than
 * MaximumDefinitions, and checks the sorted entries against BossManifestWireBudget. The two
 * internal Try methods run only the encoding and the wire-budget check. Floats are written as raw
 * bit patterns and numbers with the invariant culture, so the same input gives the same text under
 * any locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace BelteTra.BossMaker
{
    /// <summary>
    /// Builds deterministic field-level manifests from prospective definitions.
    /// </summary>
    public static class BossManifestBuilder
    {
        /// <summary>
        /// Returns a manifest whose entries and text depend only on the set of definitions, not on
        /// their input order. Checks in this method throw ArgumentException naming "definitions",
        /// so the caller gets either a complete manifest or an exception. Encoder helpers can also
        /// throw NotSupportedException for unlisted subtypes, or ArgumentException for excess
        /// nesting.
        /// </summary>
        public static BossContentManifest Build(IEnumerable<BossDefinition> definitions)
        {
            if (definitions == null)
            {
                throw new ArgumentNullException("definitions");
            }

            List<BossDefinitionManifestEntry> entries = new List<BossDefinitionManifestEntry>();
            // Ordinal comparison treats IDs that differ only by case as distinct, so "Kraken" and
            // "kraken" can both be registered.
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (BossDefinition definition in definitions)
            {
                if (definition == null)
                {
                    throw new ArgumentException("Definitions cannot contain null entries.", "definitions");
                }

                // This runs before the new element is validated or added. A sequence of exactly
                // MaximumDefinitions items passes, and the next item throws while entries already
                // holds MaximumDefinitions items. Enumeration stops there, so a very long sequence
                // is not walked to its end.
                if (entries.Count >= BossContentManifest.MaximumDefinitions)
                {
                    throw new ArgumentException(string.Format("A content manifest may contain at most {0} definitions.", BossContentManifest.MaximumDefinitions), "definitions");
                }

                // Validation runs before the duplicate-ID check, so an invalid definition that
                // repeats an earlier ID is reported as invalid, not as a duplicate. All
                // diagnostics are joined with single spaces into one message.
                IReadOnlyList<string> diagnostics = BossDefinitionValidator.Validate(definition);
                if (diagnostics.Count != 0)
                {
                    throw new ArgumentException("Boss definition '" + definition.Id + "' is invalid: " + string.Join(" ", diagnostics), "definitions");
                }

                // HashSet.Add returns false on the second occurrence of an ID, so the first
                // definition with that ID is encoded and the second one throws.
                if (!ids.Add(definition.Id))
                {
                    throw new ArgumentException("Boss definition ID '" + definition.Id + "' occurs more than once.", "definitions");
                }

                // Encoding happens inside the loop, so a definition whose encoding throws stops
                // the whole build, and no partial manifest is returned.
                entries.Add(BuildDefinition(definition));
            }

            // The ordinal sort by ID makes the output independent of input order. For example, IDs
            // "b", "A", "a" come out as "A", "a", "b", because uppercase code points sort first.
            // IDs are unique at this point, so there are no ties.
            BossDefinitionManifestEntry[] canonical = entries.OrderBy(x => x.BossId, StringComparer.Ordinal).ToArray();
            string wireBudgetFailure;
            // The budget is checked on the sorted array, which is the same array that is stored
            // and serialized. Its failure message becomes the exception text.
            if (!BossManifestWireBudget.TryValidateDefinitionSection(canonical, out wireBudgetFailure))
            {
                throw new ArgumentException(wireBudgetFailure, "definitions");
            }

            // Content text layout: the tag, the integer 10, the entry count, then each entry's
            // full canonical text as one string, in sorted order. The count is written ahead of
            // the strings it covers.
            BossCanonicalTextBuilder manifest = new BossCanonicalTextBuilder("bossmaker-content-manifest");
            manifest.AddInt32(10);
            manifest.AddInt32(canonical.Length);
            foreach (BossDefinitionManifestEntry entry in canonical)
            {
                manifest.AddString(entry.CanonicalText);
            }

            // The sorted entries and the text built from them are passed together, so both
            // describe the same order.
            return new BossContentManifest(canonical, manifest.ToString());
        }

        /// <summary>
        /// Encodes one definition and runs only the wire-budget check on a one-entry section.
        /// BossDefinitionValidator is not called here. Encoder helpers can still throw for unlisted
        /// action, condition, geometry or reward types, or for excess nesting.
        /// </summary>
        internal static bool TryValidateDefinitionWireBudget(BossDefinition definition, out string error)
        {
            if (definition == null) throw new ArgumentNullException("definition");
            return BossManifestWireBudget.TryValidateDefinitionSection(new[] { BuildDefinition(definition) }, out error);
        }

        /// <summary>
        /// Encodes every definition first and only then compares the count with MaximumDefinitions,
        /// so an oversized sequence is fully encoded before it fails. Unlike Build, this method
        /// calls no validator and screens out neither null entries nor duplicate IDs.
        /// </summary>
        internal static bool TryValidateRegistrationWireBudget(IEnumerable<BossDefinition> definitions, out string error)
        {
            if (definitions == null) throw new ArgumentNullException("definitions");
            // Sorts the same way Build does. Duplicate IDs are possible here, and OrderBy is
            // stable, so duplicates keep their input order.
            var entries = definitions.Select(BuildDefinition).OrderBy(value => value.BossId, StringComparer.Ordinal).ToArray();
            // Build tests ">=" before each add, while this tests ">" after encoding. Both accept
            // exactly MaximumDefinitions entries and reject one more.
            if (entries.Length > BossContentManifest.MaximumDefinitions)
            {
                error = string.Format("A content manifest may contain at most {0} definitions.", BossContentManifest.MaximumDefinitions);
                return false;
            }
            return BossManifestWireBudget.TryValidateDefinitionSection(entries, out error);
        }

        /// <summary>
        /// Flattens one definition into fields in a fixed order, writing each list count before its
        /// items and zero-padding indices, then serializes the fields. Field order is part of the
        /// canonical text, so reordering, renaming or inserting any call here changes every
        /// manifest text. Persistence, VanillaIntegration, Encounter, Visual, Stats and the lists
        /// are dereferenced without null checks and must be present.
        /// </summary>
        private static BossDefinitionManifestEntry BuildDefinition(BossDefinition definition)
        {
            FieldCollector fields = new FieldCollector();
            fields.String("id", definition.Id);
            fields.String("contentVersion", definition.ContentVersion);
            fields.String("displayName", definition.DisplayName);
            fields.String("template", definition.Template);
            fields.Boolean("showBossBar", definition.ShowBossBar);
            // Enums are written by numeric value, so renumbering an enum member changes the
            // manifest text, while renaming it does not.
            fields.Int32("rewardPolicy", (int)definition.RewardPolicy);
            fields.Int32("persistence.mode", (int)definition.Persistence.Mode);
            fields.Int32("vanillaIntegration.mode", (int)definition.VanillaIntegration.Mode);
            // A missing duration is written with Null kind, which keeps it distinct from an
            // explicit zero (String-free Float32 value "00000000").
            fields.NullableFloat32("vanillaIntegration.durationSeconds", definition.VanillaIntegration.DurationSeconds);

            BossEncounterDefinition encounter = definition.Encounter;
            fields.Int32("encounter.maximumOwnedMinions", encounter.MaximumOwnedMinions);
            fields.Int32("encounter.maximumOwnedHazards", encounter.MaximumOwnedHazards);
            fields.Int32("encounter.maximumConcurrentAbilities", encounter.MaximumConcurrentAbilities);
            fields.Boolean("encounter.engagement.enabled", encounter.Engagement.Enabled);
            fields.Float32("encounter.engagement.maximumTargetDistance", encounter.Engagement.MaximumTargetDistance);
            fields.Float32("encounter.engagement.reengageSpeed", encounter.Engagement.ReengageSpeed);
            fields.Float32("encounter.engagement.maximumSpeed", encounter.Engagement.MaximumSpeed);
            fields.Float32("encounter.engagement.pollIntervalSeconds", encounter.Engagement.PollIntervalSeconds);
            fields.Boolean("encounter.aquaticRecovery.enabled", encounter.AquaticRecovery.Enabled);
            fields.Boolean("encounter.aquaticRecovery.ignoreHorizontalProgress", encounter.AquaticRecovery.IgnoreHorizontalProgress);
            fields.Float32("encounter.aquaticRecovery.minimumDepth", encounter.AquaticRecovery.MinimumDepth);
            fields.Float32("encounter.aquaticRecovery.minimumTargetHeightDifference", encounter.AquaticRecovery.MinimumTargetHeightDifference);
            fields.Float32("encounter.aquaticRecovery.stallDurationSeconds", encounter.AquaticRecovery.StallDurationSeconds);
            fields.Float32("encounter.aquaticRecovery.minimumProgressDistance", encounter.AquaticRecovery.MinimumProgressDistance);
            fields.Float32("encounter.aquaticRecovery.surfaceClearance", encounter.AquaticRecovery.SurfaceClearance);
            fields.Float32("encounter.aquaticRecovery.maximumSpeed", encounter.AquaticRecovery.MaximumSpeed);
            fields.Float32("encounter.aquaticRecovery.acceleration", encounter.AquaticRecovery.Acceleration);
            fields.Float32("encounter.aquaticRecovery.maximumDurationSeconds", encounter.AquaticRecovery.MaximumDurationSeconds);
            fields.Float32("encounter.aquaticRecovery.retryCooldownSeconds", encounter.AquaticRecovery.RetryCooldownSeconds);
            fields.Float32("encounter.aquaticRecovery.maximumLateralDistance", encounter.AquaticRecovery.MaximumLateralDistance);
            fields.Float32("encounter.aquaticRecovery.probeIntervalSeconds", encounter.AquaticRecovery.ProbeIntervalSeconds);
            // The count is written before the items, so two triggers yield this count field
            // followed by fields under "encounter.catchTriggers[0000]" and
            // "encounter.catchTriggers[0001]".
            fields.Int32("encounter.catchTriggers.count", encounter.CatchTriggers.Count);
            for (int index = 0; index < encounter.CatchTriggers.Count; index++)
            {
                BossCatchTriggerDefinition trigger = encounter.CatchTriggers[index];
                // Index pads to four digits, so index 3 gives the prefix
                // "encounter.catchTriggers[0003]".
                string prefix = "encounter.catchTriggers[" + Index(index) + "]";
                fields.String(prefix + ".id", trigger.Id);
                fields.String(prefix + ".caughtTemplate", trigger.CaughtTemplate);
                fields.Float32(prefix + ".probability", trigger.Probability);
                fields.Float32(prefix + ".cooldownSeconds", trigger.CooldownSeconds);
                fields.Int32(prefix + ".maxActivations", trigger.MaxActivations);
                // NullableString keeps a missing rod (Null kind) distinct from an empty rod name
                // (String kind with an empty value).
                fields.NullableString(prefix + ".requiredRod", trigger.RequiredRod);
                fields.NullableString(prefix + ".requiredBait", trigger.RequiredBait);
                fields.Boolean(prefix + ".replaceCatch", trigger.ReplaceCatch);
                fields.Boolean(prefix + ".resetRodAfterReplacement", trigger.ResetRodAfterReplacement);
                fields.Float32(prefix + ".introductionGraceSeconds", trigger.IntroductionGraceSeconds);
                fields.Float32(prefix + ".minimumSpawnDistance", trigger.MinimumSpawnDistance);
                fields.Float32(prefix + ".maximumSpawnDistance", trigger.MaximumSpawnDistance);
                fields.Boolean(prefix + ".requireWater", trigger.RequireWater);
                // Placement may be null. AddPlacement then emits only a present field with value
                // 0.
                AddPlacement(fields, prefix + ".placement", trigger.Placement);
            }

            BossHookStaggerDefinition hookStagger = encounter.HookStagger;
            fields.Boolean("encounter.hookStagger.enabled", hookStagger.Enabled);
            fields.Float32("encounter.hookStagger.minimumSafeTension", hookStagger.MinimumSafeTension);
            fields.Float32("encounter.hookStagger.maximumSafeTension", hookStagger.MaximumSafeTension);
            fields.Float32("encounter.hookStagger.progressPerSecond", hookStagger.ProgressPerSecond);
            fields.Float32("encounter.hookStagger.decayPerSecond", hookStagger.DecayPerSecond);
            fields.Float32("encounter.hookStagger.staggerThreshold", hookStagger.StaggerThreshold);
            fields.Float32("encounter.hookStagger.staggerDurationSeconds", hookStagger.StaggerDurationSeconds);
            fields.Float32("encounter.hookStagger.recoveryDurationSeconds", hookStagger.RecoveryDurationSeconds);
            fields.Int32("encounter.hookStagger.maximumSimultaneousHooks", hookStagger.MaximumSimultaneousHooks);
            fields.Boolean("encounter.hookStagger.interruptActiveAbilityOnStagger", hookStagger.InterruptActiveAbilityOnStagger);

            BossVisualDefinition visual = definition.Visual;
            // Assets are identified only by runtime type name and object name, not by their
            // content; see ObjectReference.
            fields.ObjectReference("visual.prefab", visual.Prefab);
            fields.Vector3("visual.localPosition", visual.LocalPosition);
            fields.Vector3("visual.localEulerAngles", visual.LocalEulerAngles);
            fields.Vector3("visual.localScale", visual.LocalScale);
            fields.Boolean("visual.disableTemplateRenderers", visual.DisableTemplateRenderers);
            fields.Boolean("visual.removeVisualColliders", visual.RemoveVisualColliders);
            // A null identity and an empty identity both become the empty string. The same
            // coalesced value is passed into the entry below, so the field and the entry property
            // agree.
            fields.String("visual.assetIdentity", visual.AssetIdentity ?? string.Empty);
            // The digest is normalized once and used both as a field and in the entry, so both
            // carry the same form. The second argument is the name passed along to
            // NormalizeOptionalSha256.
            string declaredVisualDigest = BossManifestDigest.NormalizeOptionalSha256(visual.DeclaredAssetDigest, "DeclaredAssetDigest");
            fields.String("visual.declaredAssetDigest", declaredVisualDigest);

            BossStatOverrides stats = definition.Stats;
            // Every stat override is optional. An unset value is written as Null kind rather than
            // as a default multiplier.
            fields.NullableInt32("stats.maxHealth", stats.MaxHealth);
            fields.NullableFloat32("stats.damageMultiplier", stats.DamageMultiplier);
            fields.NullableFloat32("stats.movementSpeedMultiplier", stats.MovementSpeedMultiplier);
            fields.NullableFloat32("stats.attackCooldownMultiplier", stats.AttackCooldownMultiplier);
            fields.NullableFloat32("stats.dashForceMultiplier", stats.DashForceMultiplier);
            fields.NullableFloat32("stats.dashIntervalMultiplier", stats.DashIntervalMultiplier);
            fields.NullableFloat32("stats.knockbackResistanceMultiplier", stats.KnockbackResistanceMultiplier);
            fields.NullableFloat32("stats.massMultiplier", stats.MassMultiplier);
            fields.NullableFloat32("stats.scaleMultiplier", stats.ScaleMultiplier);
            fields.NullableFloat32("stats.vanillaCorpseValueMultiplier", stats.VanillaCorpseValueMultiplier);

            // Top-level abilities use the same AddAbility encoding as phase abilities, so both
            // share one field layout under their own prefixes.
            fields.Int32("abilities.count", definition.Abilities.Count);
            for (int index = 0; index < definition.Abilities.Count; index++)
            {
                AddAbility(fields, "abilities[" + Index(index) + "]", definition.Abilities[index]);
            }

            // Phases are written in the order OrderPhases returns, not in the order stored in
            // definition.Phases. The indices count positions in that ordered list.
            IReadOnlyList<BossPhaseDefinition> orderedPhases = BossDefinitionValidator.OrderPhases(definition.Phases);
            fields.Int32("phases.count", orderedPhases.Count);
            for (int index = 0; index < orderedPhases.Count; index++)
            {
                BossPhaseDefinition phase = orderedPhases[index];
                string prefix = "phases[" + Index(index) + "]";
                fields.String(prefix + ".id", phase.Id);
                fields.NullableString(prefix + ".displayName", phase.DisplayName);
                fields.Float32(prefix + ".triggerHealthFraction", phase.TriggerHealthFraction);
                fields.Boolean(prefix + ".gate.enabled", phase.Gate.Enabled);
                fields.Float32(prefix + ".gate.minimumDurationSeconds", phase.Gate.MinimumDurationSeconds);
                fields.Float32(prefix + ".gate.maximumDurationSeconds", phase.Gate.MaximumDurationSeconds);
                // A null required ability ID is coalesced to empty and written with String kind.
                // So here null and empty encode the same way, unlike the NullableString fields.
                fields.String(prefix + ".gate.requiredAbilityId", phase.Gate.RequiredAbilityId ?? string.Empty);
                fields.Boolean(prefix + ".gate.protectFromDefeat", phase.Gate.ProtectFromDefeat);
                // Each phase writes its entry actions, exit actions and abilities as three
                // separately counted lists under its own prefix, for example
                // "phases[0001].exitActions[0000]".
                fields.Int32(prefix + ".actions.count", phase.Actions.Count);
                for (int actionIndex = 0; actionIndex < phase.Actions.Count; actionIndex++)
                {
                    AddAction(fields, prefix + ".actions[" + Index(actionIndex) + "]", phase.Actions[actionIndex]);
                }
                fields.Int32(prefix + ".exitActions.count", phase.ExitActions.Count);
                for (int actionIndex = 0; actionIndex < phase.ExitActions.Count; actionIndex++)
                {
                    AddAction(fields, prefix + ".exitActions[" + Index(actionIndex) + "]", phase.ExitActions[actionIndex]);
                }
                fields.Int32(prefix + ".abilities.count", phase.Abilities.Count);
                for (int abilityIndex = 0; abilityIndex < phase.Abilities.Count; abilityIndex++)
                {
                    AddAbility(fields, prefix + ".abilities[" + Index(abilityIndex) + "]", phase.Abilities[abilityIndex]);
                }
            }

            fields.Int32("rewards.count", definition.Rewards.Count);
            for (int index = 0; index < definition.Rewards.Count; index++)
            {
                // Top-level rewards start at nesting depth 0, and AddReward raises the depth for
                // each nested level.
                AddReward(fields, "rewards[" + Index(index) + "]", definition.Rewards[index], 0);
            }

            // The fields keep the collector's call order. They are not sorted by path.
            BossManifestField[] canonicalFields = fields.ToArray();
            // Definition text layout: the tag, the integer 10, the field count, then, for every
            // field, its path, numeric kind and canonical value.
            BossCanonicalTextBuilder text = new BossCanonicalTextBuilder("bossmaker-definition-manifest");
            text.AddInt32(10);
            text.AddInt32(canonicalFields.Length);
            foreach (BossManifestField field in canonicalFields)
            {
                text.AddString(field.Path);
                text.AddInt32((int)field.Kind);
                text.AddString(field.CanonicalValue);
            }

            // The entry carries the ID, the coalesced asset identity, the normalized digest, the
            // field array and the text built from that same array.
            return new BossDefinitionManifestEntry(
                definition.Id,
                visual.AssetIdentity ?? string.Empty,
                declaredVisualDigest,
                canonicalFields,
                text.ToString());
        }

        /// <summary>
        /// Writes the kind and ID shared by every action, then the subtype fields chosen by runtime
        /// type. Type patterns are tried from top to bottom. A new subclass of a listed action type
        /// is therefore encoded as its base type unless it gets its own case earlier in the switch.
        /// Any other unlisted type throws.
        /// </summary>
        private static void AddAction(FieldCollector fields, string path, BossActionDefinition action)
        {
            // Kind comes from the property, while the subtype fields come from the runtime type.
            // This method does not check that the two agree.
            fields.Int32(path + ".kind", (int)action.Kind);
            fields.String(path + ".id", action.Id ?? string.Empty);
            switch (action)
            {
                case StatMultiplierAction stat:
                    fields.NullableFloat32(path + ".damageMultiplier", stat.DamageMultiplier);
                    fields.NullableFloat32(path + ".movementSpeedMultiplier", stat.MovementSpeedMultiplier);
                    fields.NullableFloat32(path + ".attackCooldownMultiplier", stat.AttackCooldownMultiplier);
                    fields.NullableFloat32(path + ".dashForceMultiplier", stat.DashForceMultiplier);
                    fields.NullableFloat32(path + ".dashIntervalMultiplier", stat.DashIntervalMultiplier);
                    fields.String(path + ".modifierId", stat.ModifierId ?? string.Empty);
                    fields.Int32(path + ".lifetime", (int)stat.Lifetime);
                    fields.Float32(path + ".durationSeconds", stat.DurationSeconds);
                    break;
                case SpawnMinionsAction spawn:
                    // Template name and registered boss ID are both nullable, so each one can be
                    // recorded as absent on its own.
                    fields.NullableString(path + ".templateName", spawn.TemplateName);
                    fields.NullableString(path + ".registeredBossId", spawn.RegisteredBossId);
                    fields.Int32(path + ".count", spawn.Count);
                    fields.Float32(path + ".spawnRadius", spawn.SpawnRadius);
                    fields.Int32(path + ".maxAliveFromThisAction", spawn.MaxAliveFromThisAction);
                    fields.String(path + ".groupId", spawn.GroupId);
                    fields.Int32(path + ".cleanupPolicy", (int)spawn.CleanupPolicy);
                    fields.Float32(path + ".lifetimeSeconds", spawn.LifetimeSeconds);
                    // Spawn placement and formation may each be null, and each is recorded with
                    // its own present flag.
                    AddPlacement(fields, path + ".placement", spawn.Placement);
                    AddFormation(fields, path + ".formation", spawn.Formation);
                    break;
                case ToggleVisualNodeAction toggle:
                    fields.String(path + ".relativeTransformPath", toggle.RelativeTransformPath);
                    fields.Boolean(path + ".enabled", toggle.Enabled);
                    fields.Boolean(path + ".persistent", toggle.Persistent);
                    break;
                case SetVisualScaleAction scale:
                    fields.Float32(path + ".scaleMultiplier", scale.ScaleMultiplier);
                    fields.Boolean(path + ".persistent", scale.Persistent);
                    break;
                case PlayAudioAction audio:
                    // A missing clip becomes a single Null field. A set clip becomes two fields,
                    // ".clip.type" and ".clip.name".
                    fields.ObjectReference(path + ".clip", audio.Clip);
                    fields.Float32(path + ".volume", audio.Volume);
                    fields.Float32(path + ".spatialBlend", audio.SpatialBlend);
                    break;
                case SpawnVisualEffectAction visual:
                    fields.ObjectReference(path + ".prefab", visual.Prefab);
                    fields.Int32(path + ".anchor", (int)visual.Anchor);
                    fields.Boolean(path + ".parentToBoss", visual.ParentToBoss);
                    fields.Boolean(path + ".alignToAbilityDirection", visual.AlignToAbilityDirection);
                    fields.Vector3(path + ".localOffset", visual.LocalOffset);
                    fields.Vector3(path + ".localEulerAngles", visual.LocalEulerAngles);
                    fields.Vector3(path + ".localScale", visual.LocalScale);
                    fields.Float32(path + ".lifetime", visual.Lifetime);
                    break;
                case AreaDamageAction area:
                    fields.Int32(path + ".damage", area.Damage);
                    fields.Float32(path + ".durationSeconds", area.DurationSeconds);
                    fields.Float32(path + ".tickIntervalSeconds", area.TickIntervalSeconds);
                    fields.Int32(path + ".maxHitsPerTarget", area.MaxHitsPerTarget);
                    fields.Float32(path + ".verticalTolerance", area.VerticalTolerance);
                    break;
                case ForceAction force:
                    fields.Int32(path + ".mode", (int)force.Mode);
                    fields.Float32(path + ".magnitude", force.Magnitude);
                    fields.Float32(path + ".durationSeconds", force.DurationSeconds);
                    fields.Float32(path + ".verticalTolerance", force.VerticalTolerance);
                    fields.Float32(path + ".verticalMultiplier", force.VerticalMultiplier);
                    fields.Float32(path + ".maximumVelocityChange", force.MaximumVelocityChange);
                    break;
                case DashAction dash:
                    fields.Float32(path + ".impulse", dash.Impulse);
                    fields.Float32(path + ".verticalImpulse", dash.VerticalImpulse);
                    fields.Float32(path + ".retainedVelocityFraction", dash.RetainedVelocityFraction);
                    fields.Float32(path + ".maximumSpeed", dash.MaximumSpeed);
                    fields.Float32(path + ".maximumTravelDistance", dash.MaximumTravelDistance);
                    fields.Float32(path + ".stoppingDistance", dash.StoppingDistance);
                    fields.Float32(path + ".brakeDurationSeconds", dash.BrakeDurationSeconds);
                    fields.Float32(path + ".exitVelocityFraction", dash.ExitVelocityFraction);
                    break;
                // An action subtype without a case ends here. A new action type needs a new case,
                // or Build fails for any definition that uses it.
                default:
                    throw new NotSupportedException("Action type '" + action.GetType().FullName + "' has no canonical encoder.");
            }
        }

        /// <summary>
        /// Encodes one ability in a fixed order: scheduling values, an optional condition tree,
        /// timeline, target selector, geometry, telegraph settings, then the ability's own action
        /// list. Timeline, TargetSelector, Geometry and Telegraph are dereferenced directly and
        /// must be non-null.
        /// </summary>
        private static void AddAbility(FieldCollector fields, string path, BossAbilityDefinition ability)
        {
            fields.String(path + ".id", ability.Id);
            fields.Int32(path + ".trigger", (int)ability.Trigger);
            fields.Float32(path + ".initialDelaySeconds", ability.InitialDelaySeconds);
            fields.Float32(path + ".cooldownSeconds", ability.CooldownSeconds);
            fields.Int32(path + ".maxRepeats", ability.MaxRepeats);
            fields.Float32(path + ".probability", ability.Probability);
            fields.Int32(path + ".reactiveRearmPolicy", (int)ability.ReactiveRearmPolicy);
            // The present flag is written even when no condition exists, so a missing condition
            // yields one field with value 0 instead of no field at all.
            fields.Boolean(path + ".condition.present", ability.Condition != null);
            if (ability.Condition != null)
            {
                // The ability's root condition starts at depth 0.
                AddCondition(fields, path + ".condition", ability.Condition, 0);
            }
            fields.Float32(path + ".timeline.telegraphDurationSeconds", ability.Timeline.TelegraphDurationSeconds);
            fields.Float32(path + ".timeline.resolveDurationSeconds", ability.Timeline.ResolveDurationSeconds);
            fields.Float32(path + ".timeline.recoveryDurationSeconds", ability.Timeline.RecoveryDurationSeconds);
            fields.Int32(path + ".targetSelector.kind", (int)ability.TargetSelector.Kind);
            fields.Float32(path + ".targetSelector.maximumRange", ability.TargetSelector.MaximumRange);
            fields.Boolean(path + ".targetSelector.lockPositionAtTelegraph", ability.TargetSelector.LockPositionAtTelegraph);
            fields.Float32(path + ".targetSelector.lockBeforeResolveSeconds", ability.TargetSelector.LockBeforeResolveSeconds);
            AddGeometry(fields, path + ".geometry", ability.Geometry);
            fields.Boolean(path + ".telegraph.enabled", ability.Telegraph.Enabled);
            // Each color expands into four float fields: ".r", ".g", ".b" and ".a".
            fields.Color(path + ".telegraph.color", ability.Telegraph.Color);
            fields.Color(path + ".telegraph.borderColor", ability.Telegraph.BorderColor);
            fields.Float32(path + ".telegraph.borderWidth", ability.Telegraph.BorderWidth);
            fields.Float32(path + ".telegraph.pulseFrequency", ability.Telegraph.PulseFrequency);
            fields.Boolean(path + ".telegraph.useColorBlindPattern", ability.Telegraph.UseColorBlindPattern);
            fields.ObjectReference(path + ".telegraph.audioClip", ability.Telegraph.AudioClip);
            fields.Float32(path + ".telegraph.audioVolume", ability.Telegraph.AudioVolume);
            fields.Int32(path + ".actions.count", ability.Actions.Count);
            for (int index = 0; index < ability.Actions.Count; index++)
            {
                AddAction(fields, path + ".actions[" + Index(index) + "]", ability.Actions[index]);
            }
        }

        /// <summary>
        /// A null placement produces exactly one field, "&lt;path&gt;.present" with value 0. A
        /// non-null placement writes that flag with value 1, then its settings, and LocalOffset
        /// expands to three float fields.
        /// </summary>
        private static void AddPlacement(FieldCollector fields, string path, BossPlacementDefinition value)
        {
            fields.Boolean(path + ".present", value != null);
            if (value == null)
            {
                return;
            }

            fields.Int32(path + ".mode", (int)value.Mode);
            fields.Vector3(path + ".localOffset", value.LocalOffset);
            fields.Float32(path + ".searchRadius", value.SearchRadius);
            fields.Float32(path + ".verticalSearchDistance", value.VerticalSearchDistance);
            fields.Float32(path + ".clearanceRadius", value.ClearanceRadius);
            fields.Boolean(path + ".useBossBodyClearance", value.UseBossBodyClearance);
            fields.Int32(path + ".maximumAttempts", value.MaximumAttempts);
            fields.NullableString(path + ".socketPath", value.SocketPath);
            fields.Int32(path + ".failurePolicy", (int)value.FailurePolicy);
        }

        /// <summary>
        /// Uses the same present-flag scheme as AddPlacement. Socket paths are written as a counted
        /// list in stored order, each with String kind.
        /// </summary>
        private static void AddFormation(FieldCollector fields, string path, BossFormationDefinition value)
        {
            fields.Boolean(path + ".present", value != null);
            if (value == null)
            {
                return;
            }

            fields.Int32(path + ".kind", (int)value.Kind);
            fields.Float32(path + ".radius", value.Radius);
            fields.Float32(path + ".spacing", value.Spacing);
            fields.Float32(path + ".angleDegrees", value.AngleDegrees);
            fields.Float32(path + ".yawOffsetDegrees", value.YawOffsetDegrees);
            fields.Boolean(path + ".faceCenter", value.FaceCenter);
            fields.Int32(path + ".socketPaths.count", value.SocketPaths.Count);
            for (int index = 0; index < value.SocketPaths.Count; index++)
            {
                fields.String(path + ".socketPaths[" + Index(index) + "]", value.SocketPaths[index]);
            }
        }

        /// <summary>
        /// Recursively encodes a condition tree. Depth 0 is the root, and each child of All, Any or
        /// Not sits one level deeper. With a limit of M, the deepest allowed condition sits at
        /// depth M, and one level more throws ArgumentException. For example, Not(All(Health)) puts
        /// Health at depth 2.
        /// </summary>
        private static void AddCondition(FieldCollector fields, string path, BossConditionDefinition condition, int depth)
        {
            if (depth > BossDefinitionValidator.MaximumConditionNestingDepth)
            {
                throw new ArgumentException("Condition nesting exceeds the canonical manifest limit.", "condition");
            }

            // Kind is written first for every condition, then the subtype fields chosen by runtime
            // type. The default case rejects unknown types.
            fields.Int32(path + ".kind", (int)condition.Kind);
            switch (condition)
            {
                case BossHealthConditionDefinition value:
                    fields.Int32(path + ".comparison", (int)value.Comparison);
                    fields.Float32(path + ".healthFraction", value.HealthFraction);
                    break;
                case BossDamageTakenConditionDefinition value:
                    fields.Int32(path + ".comparison", (int)value.Comparison);
                    fields.Int32(path + ".damage", value.Damage);
                    fields.Int32(path + ".scope", (int)value.Scope);
                    fields.Float32(path + ".windowSeconds", value.WindowSeconds);
                    break;
                case BossPlayerDistanceConditionDefinition value:
                    fields.Int32(path + ".comparison", (int)value.Comparison);
                    fields.Float32(path + ".distance", value.Distance);
                    fields.Int32(path + ".requiredPlayerCount", value.RequiredPlayerCount);
                    break;
                case BossMinionCountConditionDefinition value:
                    fields.NullableString(path + ".groupId", value.GroupId);
                    fields.Int32(path + ".comparison", (int)value.Comparison);
                    fields.Int32(path + ".count", value.Count);
                    break;
                case BossMinionDefeatedConditionDefinition value:
                    fields.NullableString(path + ".groupId", value.GroupId);
                    fields.Int32(path + ".comparison", (int)value.Comparison);
                    fields.Int32(path + ".count", value.Count);
                    fields.Int32(path + ".scope", (int)value.Scope);
                    fields.Float32(path + ".windowSeconds", value.WindowSeconds);
                    break;
                case BossAbilityCompletedConditionDefinition value:
                    fields.String(path + ".abilityId", value.AbilityId);
                    fields.Int32(path + ".comparison", (int)value.Comparison);
                    fields.Int32(path + ".count", value.Count);
                    fields.Int32(path + ".scope", (int)value.Scope);
                    fields.Float32(path + ".windowSeconds", value.WindowSeconds);
                    break;
                case BossTimeInPhaseConditionDefinition value:
                    fields.Int32(path + ".comparison", (int)value.Comparison);
                    fields.Float32(path + ".seconds", value.Seconds);
                    break;
                case BossHookedConditionDefinition value:
                    // The optional required state is converted to a nullable int. An unset state
                    // is written as Null kind, and a set state by its enum number.
                    fields.NullableInt32(path + ".requiredState", value.RequiredState.HasValue ? (int)value.RequiredState.Value : (int?)null);
                    fields.Float32(path + ".minimumContinuousSeconds", value.MinimumContinuousSeconds);
                    break;
                case BossAllConditionDefinition value:
                    // All and Any share the same child encoding. Only the Kind field written above
                    // tells them apart.
                    AddConditionChildren(fields, path, value.Conditions, depth);
                    break;
                case BossAnyConditionDefinition value:
                    AddConditionChildren(fields, path, value.Conditions, depth);
                    break;
                case BossNotConditionDefinition value:
                    // Not records a present flag for its single operand, the same scheme as the
                    // ability condition. It recurses one level deeper only when the operand
                    // exists.
                    fields.Boolean(path + ".condition.present", value.Condition != null);
                    if (value.Condition != null)
                    {
                        AddCondition(fields, path + ".condition", value.Condition, depth + 1);
                    }
                    break;
                default:
                    throw new NotSupportedException("Condition type '" + condition.GetType().FullName + "' has no canonical encoder.");
            }
        }

        /// <summary>
        /// Writes the child count, then each child one level deeper under paths such as
        /// "&lt;path&gt;.conditions[0000]". Children are dereferenced without a null check and must
        /// be non-null.
        /// </summary>
        private static void AddConditionChildren(FieldCollector fields, string path, IReadOnlyList<BossConditionDefinition> children, int depth)
        {
            fields.Int32(path + ".conditions.count", children.Count);
            for (int index = 0; index < children.Count; index++)
            {
                AddCondition(fields, path + ".conditions[" + Index(index) + "]", children[index], depth + 1);
            }
        }

        /// <summary>
        /// Writes kind and local offset for every shape, then the shape-specific sizes. Circle and
        /// cone both use a ".radius" path and are told apart by the kind field.
        /// </summary>
        private static void AddGeometry(FieldCollector fields, string path, BossAbilityGeometryDefinition geometry)
        {
            fields.Int32(path + ".kind", (int)geometry.Kind);
            fields.Vector3(path + ".localOffset", geometry.LocalOffset);
            switch (geometry)
            {
                case CircleGeometryDefinition value:
                    fields.Float32(path + ".radius", value.Radius);
                    break;
                case RingGeometryDefinition value:
                    fields.Float32(path + ".innerRadius", value.InnerRadius);
                    fields.Float32(path + ".outerRadius", value.OuterRadius);
                    break;
                case LineGeometryDefinition value:
                    fields.Float32(path + ".length", value.Length);
                    fields.Float32(path + ".width", value.Width);
                    break;
                case ConeGeometryDefinition value:
                    fields.Float32(path + ".radius", value.Radius);
                    fields.Float32(path + ".angleDegrees", value.AngleDegrees);
                    break;
                default:
                    throw new NotSupportedException("Geometry type '" + geometry.GetType().FullName + "' has no canonical encoder.");
            }
        }

        /// <summary>
        /// Recursively encodes a reward tree with the same depth rule as conditions. The top level
        /// is depth 0, and each child of Multiple or Weighted sits one level deeper. A depth above
        /// MaximumRewardNestingDepth throws ArgumentException.
        /// </summary>
        private static void AddReward(FieldCollector fields, string path, BossRewardDefinition reward, int depth)
        {
            if (depth > BossDefinitionValidator.MaximumRewardNestingDepth)
            {
                throw new ArgumentException("Reward nesting exceeds the canonical manifest limit.", "reward");
            }

            fields.Int32(path + ".kind", (int)reward.Kind);
            switch (reward)
            {
                case VanillaItemReward value:
                    fields.String(path + ".itemName", value.ItemName);
                    fields.Int32(path + ".count", value.Count);
                    fields.Float32(path + ".spawnRadius", value.SpawnRadius);
                    break;
                case MoneyReward value:
                    fields.Int32(path + ".amount", value.Amount);
                    break;
                case MultipleReward value:
                    fields.Int32(path + ".rewards.count", value.Rewards.Count);
                    for (int index = 0; index < value.Rewards.Count; index++)
                    {
                        AddReward(fields, path + ".rewards[" + Index(index) + "]", value.Rewards[index], depth + 1);
                    }
                    break;
                // Each weighted entry writes its weight before its nested reward, for example
                // "<path>.entries[0000].weight" and then "<path>.entries[0000].reward.kind".
                case WeightedReward value:
                    fields.Int32(path + ".rolls", value.Rolls);
                    fields.Int32(path + ".entries.count", value.Entries.Count);
                    for (int index = 0; index < value.Entries.Count; index++)
                    {
                        string item = path + ".entries[" + Index(index) + "]";
                        fields.Float32(item + ".weight", value.Entries[index].Weight);
                        AddReward(fields, item + ".reward", value.Entries[index].Reward, depth + 1);
                    }
                    break;
                case CustomItemReward value:
                    fields.String(path + ".providerId", value.ProviderId);
                    fields.String(path + ".itemId", value.ItemId);
                    fields.Int32(path + ".count", value.Count);
                    break;
                default:
                    throw new NotSupportedException("Reward type '" + reward.GetType().FullName + "' has no canonical encoder.");
            }
        }

        /// <summary>
        /// Formats list indices with at least four digits in the invariant culture. For example, 0
        /// gives "0000", 42 gives "0042" and 12345 stays "12345", so paths have a fixed width only
        /// below 10000.
        /// </summary>
        private static string Index(int value)
        {
            return value.ToString("D4", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Collects fields in call order. Each method maps one value type to a kind and a
        /// culture-independent text value, and composite types expand into several sub-path fields.
        /// </summary>
        private sealed class FieldCollector
        {
            private readonly List<BossManifestField> _fields = new List<BossManifestField>();

            /// <summary>
            /// Null is coalesced to empty, so null and "" both become String kind with an empty
            /// value. Use NullableString where absence must be kept.
            /// </summary>
            internal void String(string path, string value)
            {
                Add(path, BossManifestValueKind.String, value ?? string.Empty);
            }

            internal void NullableString(string path, string value)
            {
                if (value == null)
                {
                    Add(path, BossManifestValueKind.Null, string.Empty);
                    return;
                }

                Add(path, BossManifestValueKind.String, value);
            }

            internal void Boolean(string path, bool value)
            {
                // Booleans are written as "1" or "0" rather than "True" or "False".
                Add(path, BossManifestValueKind.Boolean, value ? "1" : "0");
            }

            internal void Int32(string path, int value)
            {
                // The invariant culture keeps the text independent of the current culture, so -5
                // is always written as "-5".
                Add(path, BossManifestValueKind.Int32, value.ToString(CultureInfo.InvariantCulture));
            }

            internal void NullableInt32(string path, int? value)
            {
                if (!value.HasValue)
                {
                    Add(path, BossManifestValueKind.Null, string.Empty);
                    return;
                }

                Int32(path, value.Value);
            }

            /// <summary>
            /// Writes the exact IEEE 754 bit pattern as eight lowercase hex digits rather than a
            /// decimal string, which avoids rounding and culture differences. For example, 1.0f
            /// gives "3f800000" and 0.5f gives "3f000000". Also, 0.0f gives "00000000" while -0.0f
            /// gives "80000000", so values that compare equal can still encode differently.
            /// </summary>
            internal void Float32(string path, float value)
            {
                // The unchecked cast reinterprets the signed bits as unsigned. Negative floats
                // therefore format without a minus sign: -1.0f, with bits 0xBF800000, becomes
                // "bf800000".
                uint bits = unchecked((uint)BitConverter.SingleToInt32Bits(value));
                Add(path, BossManifestValueKind.Float32, bits.ToString("x8", CultureInfo.InvariantCulture));
            }

            internal void NullableFloat32(string path, float? value)
            {
                if (!value.HasValue)
                {
                    Add(path, BossManifestValueKind.Null, string.Empty);
                    return;
                }

                Float32(path, value.Value);
            }

            /// <summary>
            /// Splits into ".x", ".y" and ".z" float fields, so each Vector3 adds three to the
            /// field count.
            /// </summary>
            internal void Vector3(string path, Vector3 value)
            {
                Float32(path + ".x", value.x);
                Float32(path + ".y", value.y);
                Float32(path + ".z", value.z);
            }

            internal void Color(string path, Color value)
            {
                Float32(path + ".r", value.r);
                Float32(path + ".g", value.g);
                Float32(path + ".b", value.b);
                Float32(path + ".a", value.a);
            }

            /// <summary>
            /// UnityEngine.Object overloads equality, so a destroyed object also counts as null
            /// here. A null value adds one Null field at the path itself. A live object adds two
            /// ObjectReference fields, ".type" and ".name", so the field count differs between the
            /// two cases.
            /// </summary>
            internal void ObjectReference(string path, UnityEngine.Object value)
            {
                if (value == null)
                {
                    Add(path, BossManifestValueKind.Null, string.Empty);
                    return;
                }

                // Name is used when FullName is null. Only type and object name identify the
                // asset, so two distinct assets with the same type and name encode identically.
                Add(path + ".type", BossManifestValueKind.ObjectReference, value.GetType().FullName ?? value.GetType().Name);
                Add(path + ".name", BossManifestValueKind.ObjectReference, value.name ?? string.Empty);
            }

            internal BossManifestField[] ToArray()
            {
                // List.ToArray returns a copy, so later additions to the collector would not
                // change an array already returned.
                return _fields.ToArray();
            }

            private void Add(string path, BossManifestValueKind kind, string value)
            {
                _fields.Add(new BossManifestField(path, kind, value));
            }
        }
    }
}
