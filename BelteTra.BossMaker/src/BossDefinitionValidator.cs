/*
 * Checks a boss definition against fixed limits and reports each violation as a coded error with a
 * path. Analyze runs two passes over the same object graph. ValidateLegacyMessages walks stats,
 * vanilla integration, encounter, abilities, phases and rewards and returns plain strings, which
 * Analyze wraps under one legacy code. ValidateVersion4 then adds structured issues for placement,
 * conditions, action and modifier IDs, and exit actions. Only a definition with no finding at all
 * goes on to BossManifestBuilder's wire-budget check. Minion, execution-claim and reward-item
 * totals pass through ref parameters and saturating arithmetic, and the final list is capped at
 * MaximumValidationIssues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelteTra.BossMaker
{
    /// <summary>
    /// Semantic validation for boss definitions. Every definition is checked by the same rules and each violation is
    /// reported as a coded finding with a path.
    /// </summary>
    public static class BossDefinitionValidator
    {
        /// <summary>Maximum number of phase thresholds a boss may declare.</summary>
        public const int MaximumPhases = 32;
        /// <summary>Maximum number of authored actions in a single phase or ability.</summary>
        public const int MaximumActionsPerPhase = 32;
        /// <summary>Maximum number of abilities declared by a single phase.</summary>
        public const int MaximumAbilitiesPerPhase = 32;
        /// <summary>Maximum number of boss-global and phase-owned abilities declared by a definition.</summary>
        public const int MaximumAbilitiesPerDefinition = 128;
        /// <summary>Maximum actions allowed in one ability timeline.</summary>
        public const int MaximumActionsPerAbility = 32;
        /// <summary>Maximum repeat count for one ability.</summary>
        public const int MaximumAbilityRepeats = 1024;
        /// <summary>Maximum catch triggers declared by one encounter.</summary>
        public const int MaximumCatchTriggers = 32;
        /// <summary>Maximum delayed-introduction window of a catch trigger.</summary>
        public const float MaximumCatchIntroductionGraceSeconds = 30f;
        /// <summary>Maximum authored spawn activations for one catch trigger.</summary>
        public const int MaximumCatchActivations = 100000;
        /// <summary>Maximum minions spawned or kept alive by one spawn action.</summary>
        public const int MaximumMinionsPerAction = 32;
        /// <summary>Maximum serialized conditions below one ability root.</summary>
        public const int MaximumConditionNodesPerAbility = 32;
        /// <summary>Maximum conditions in the entire definition.</summary>
        public const int MaximumConditionNodesPerDefinition = 256;
        /// <summary>Maximum nesting depth. A root condition is depth zero.</summary>
        public const int MaximumConditionNestingDepth = 8;
        /// <summary>Maximum immediate children of a composite condition.</summary>
        public const int MaximumConditionChildren = 16;
        /// <summary>Upper bound for bounded aggregate thresholds such as completion counts.</summary>
        public const int MaximumConditionCounter = 1000000;
        /// <summary>Maximum distinct players required simultaneously by a distance condition.</summary>
        public const int MaximumConditionPlayerCount = 64;
        /// <summary>Maximum authored attachment-socket paths used by a declarative formation.</summary>
        public const int MaximumFormationSockets = 32;
        /// <summary>Maximum placement attempts.</summary>
        public const int MaximumPlacementAttempts = 32;
        /// <summary>Maximum concurrently hooked stagger targets controlled by one encounter.</summary>
        public const int MaximumSimultaneousHooks = 8;
        /// <summary>Maximum reversible stat modifiers a definition may declare.</summary>
        public const int MaximumActiveModifiers = 64;
        public const int MaximumActionResultCount = 1024;
        /// <summary>Maximum number of findings returned by one analysis.</summary>
        public const int MaximumValidationIssues = 512;
        /// <summary>Maximum simultaneously active minions declared across all actions.</summary>
        public const int MaximumDeclaredActiveMinions = 128;
        /// <summary>
        /// Caps definition.Rewards. Entries past this count are neither validated nor counted
        /// toward execution claims or reward items.
        /// </summary>
        public const int MaximumTopLevelRewards = 64;
        /// <summary>Maximum direct children of a multiple or weighted reward node.</summary>
        public const int MaximumRewardChildren = 64;
        /// <summary>Maximum weighted-reward rolls for one node.</summary>
        public const int MaximumRewardRolls = 64;
        /// <summary>Maximum unique reward nodes a single definition may declare.</summary>
        public const int MaximumRewardNodes = 256;
        /// <summary>Maximum items that one complete defeat result may spawn in the worst case.</summary>
        public const int MaximumRewardItems = 256;
        /// <summary>Maximum nesting depth for composite rewards.</summary>
        public const int MaximumRewardNestingDepth = 8;
        /// <summary>Maximum authored MaxHealth override.</summary>
        public const int MaximumHealth = 10000000;
        /// <summary>Minimum non-zero multiplier applied to vanilla numeric behavior.</summary>
        public const float MinimumMultiplier = 0.01f;
        /// <summary>Maximum multiplier applied to vanilla numeric behavior.</summary>
        public const float MaximumMultiplier = 100f;
        /// <summary>Maximum spawn radius and spawn distance.</summary>
        public const float MaximumSpawnRadius = 1000f;
        /// <summary>Maximum audio volume.</summary>
        public const float MaximumAudioVolume = 4f;
        /// <summary>Longest visual effect lifetime.</summary>
        public const float MaximumVisualEffectLifetime = 300f;
        /// <summary>Absolute local visual-effect offset accepted on each axis.</summary>
        public const float MaximumVisualOffset = 100000f;
        /// <summary>Upper bound for visual scale components.</summary>
        public const float MaximumVisualScale = 1000f;
        /// <summary>Longest accepted ability, gate or timeline duration.</summary>
        public const float MaximumAbilityDuration = 3600f;
        /// <summary>Longest reusable ability cooldown.</summary>
        public const float MaximumAbilityCooldown = 86400f;
        /// <summary>Smallest vanilla integration duration.</summary>
        public const float MinimumVanillaBossDuration = 1f;
        /// <summary>Longest vanilla integration duration.</summary>
        public const float MaximumVanillaBossDuration = 86400f;
        /// <summary>Farthest target-selector or geometry-origin distance accepted from its authored actor.</summary>
        public const float MaximumAbilityRange = 10000f;
        /// <summary>Maximum geometry extent and vertical tolerance.</summary>
        public const float MaximumGeometryExtent = 1000f;
        /// <summary>Maximum force magnitude, dash impulse and dash speed.</summary>
        public const float MaximumForceMagnitude = 1000f;
        /// <summary>Maximum force velocity change.</summary>
        public const float MaximumVelocityChange = 1000f;
        /// <summary>Longest dash braking window accepted.</summary>
        public const float MaximumDashBrakeDuration = 10f;
        /// <summary>Longest engagement poll interval.</summary>
        public const float MaximumEngagementPollInterval = 10f;
        /// <summary>Smallest accepted aquatic recovery depth.</summary>
        public const float MinimumAquaticRecoveryDepth = 0.5f;
        /// <summary>Largest accepted aquatic recovery depth.</summary>
        public const float MaximumAquaticRecoveryDepth = 50f;
        /// <summary>Smallest vertical overshoot accepted before aquatic recovery activates.</summary>
        public const float MinimumAquaticRecoveryTargetHeightDifference = 0.25f;
        /// <summary>Largest vertical overshoot accepted before aquatic recovery activates.</summary>
        public const float MaximumAquaticRecoveryTargetHeightDifference = 50f;
        /// <summary>Smallest accepted non-progress period before the first recovery movement.</summary>
        public const float MinimumAquaticRecoveryStallDuration = 0.25f;
        /// <summary>Longest accepted non-progress period before the first recovery movement.</summary>
        public const float MaximumAquaticRecoveryStallDuration = 30f;
        /// <summary>Smallest net movement accepted by stall recovery.</summary>
        public const float MinimumAquaticRecoveryProgressDistance = 0.05f;
        /// <summary>Largest net-movement threshold accepted by stall recovery.</summary>
        public const float MaximumAquaticRecoveryProgressDistance = 10f;
        /// <summary>Smallest accepted target-surface clearance for aquatic recovery.</summary>
        public const float MinimumAquaticRecoverySurfaceClearance = 0.25f;
        /// <summary>Highest accepted target-surface clearance for aquatic recovery.</summary>
        public const float MaximumAquaticRecoverySurfaceClearance = 10f;
        /// <summary>Lowest accepted speed cap for aquatic recovery.</summary>
        public const float MinimumAquaticRecoverySpeed = 0.5f;
        /// <summary>Highest accepted speed cap for aquatic recovery.</summary>
        public const float MaximumAquaticRecoverySpeed = 12f;
        /// <summary>Lowest accepted acceleration for aquatic recovery.</summary>
        public const float MinimumAquaticRecoveryAcceleration = 0.5f;
        /// <summary>Highest accepted acceleration for aquatic recovery.</summary>
        public const float MaximumAquaticRecoveryAcceleration = 30f;
        /// <summary>Shortest accepted continuous recovery window.</summary>
        public const float MinimumAquaticRecoveryDuration = 0.25f;
        /// <summary>Longest accepted continuous recovery window.</summary>
        public const float MaximumAquaticRecoveryDuration = 30f;
        /// <summary>Shortest accepted recovery retry cooldown.</summary>
        public const float MinimumAquaticRecoveryRetryCooldown = 0.5f;
        /// <summary>Longest accepted recovery retry cooldown.</summary>
        public const float MaximumAquaticRecoveryRetryCooldown = 120f;
        /// <summary>Smallest accepted lateral distance budget.</summary>
        public const float MinimumAquaticRecoveryLateralDistance = 0.5f;
        /// <summary>Largest accepted lateral distance budget.</summary>
        public const float MaximumAquaticRecoveryLateralDistance = 30f;
        /// <summary>Smallest accepted recovery probe interval.</summary>
        public const float MinimumAquaticRecoveryProbeInterval = 0.1f;
        /// <summary>Largest accepted recovery probe interval.</summary>
        public const float MaximumAquaticRecoveryProbeInterval = 1f;
        /// <summary>Maximum hook stagger progress or decay rate.</summary>
        public const float MaximumHookRate = 100f;
        /// <summary>Maximum one-shot or tick area damage accepted by the public contract.</summary>
        public const int MaximumAreaDamage = 10000000;
        /// <summary>Maximum hits one area damage action may inflict on the same target.</summary>
        public const int MaximumHitsPerTarget = 1024;
        /// <summary>Maximum owned minions in one encounter budget.</summary>
        public const int MaximumOwnedMinionBudget = 256;
        /// <summary>Maximum owned hazards in one encounter budget.</summary>
        public const int MaximumOwnedHazardBudget = 256;
        /// <summary>Snapshots expose one active ability, so only one concurrent ability is accepted.</summary>
        public const int MaximumConcurrentAbilityBudget = 1;
        /// <summary>Maximum total executions that all abilities may declare across first cast and every repeat.</summary>
        public const int MaximumEncounterExecutionClaims = 4096;
        /// <summary>
        /// The length limits from here on are compared with string.Length, so they count UTF-16
        /// code units rather than visible characters.
        /// </summary>
        public const int MaximumDisplayNameLength = 256;
        public const int MaximumTemplateNameLength = 256;
        /// <summary>
        /// Identifier limits such as this one are passed to EncounterContractValidation.IsSafeToken
        /// together with the value being checked, so one call covers both the length and the token
        /// rules.
        /// </summary>
        public const int MaximumPhaseIdLength = 128;
        public const int MaximumAssetIdentityLength = 1024;
        public const int MaximumRelativePathLength = 1024;
        public const int MaximumRewardIdentifierLength = 256;
        public const int MaximumAbilityIdLength = 128;
        public const int MaximumCatchTriggerIdLength = 128;
        public const int MaximumCatchFilterLength = 256;
        public const int MaximumMinionGroupIdLength = 128;
        public const int MaximumActionIdLength = 128;
        public const int MaximumModifierIdLength = 128;
        public const int MaximumResultMessageLength = 1024;
        /// <summary>
        /// Compares conditions by object identity. The recursion stack in ValidateCondition can
        /// then detect a node that reappears below itself even when a condition type overrides
        /// Equals, and two separately built but identical conditions stay distinct.
        /// </summary>
        private sealed class ConditionReferenceComparer : IEqualityComparer<BossConditionDefinition>
        {
            internal static readonly ConditionReferenceComparer Instance = new ConditionReferenceComparer();
            public bool Equals(BossConditionDefinition left, BossConditionDefinition right) =>
                ReferenceEquals(left, right);
            /// <summary>
            /// RuntimeHelpers.GetHashCode returns the identity hash and ignores any GetHashCode
            /// override, which keeps hashing consistent with the ReferenceEquals test above.
            /// </summary>
            public int GetHashCode(BossConditionDefinition value) =>
                System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
        }

        /// <summary>
        /// Requires at least two dot-separated segments. Each segment starts with a lowercase
        /// letter or digit and continues with lowercase letters, digits, '_' or '-'. For example,
        /// "mymod.big-shark" matches, while "bigshark" (no dot), "MyMod.shark", "mymod..shark" and
        /// "mymod.-x" do not.
        /// </summary>
        private static readonly Regex NamespacedId =
            new Regex("^[a-z0-9][a-z0-9_-]*(?:\\.[a-z0-9][a-z0-9_-]*)+$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Three dot-separated numbers with no leading zeros, then an optional '-' pre-release and
        /// an optional '+' build suffix. "1.0.0", "1.0.0-beta.1" and "2.10.3+build.7" match; "1.0",
        /// "01.0.0" and "v1.0.0" do not.
        /// </summary>
        private static readonly Regex SemanticVersion =
            new Regex("^(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)" +
                "(?:-[0-9A-Za-z-]+(?:\\.[0-9A-Za-z-]+)*)?(?:\\+[0-9A-Za-z-]+(?:\\.[0-9A-Za-z-]+)*)?$",
                RegexOptions.CultureInvariant);

        /// <summary>Returns true when <paramref name="id"/> is a compact lowercase namespaced identifier.</summary>
        public static bool IsValidBossId(string id) => !string.IsNullOrEmpty(id) &&
            id.Length <= 128 && NamespacedId.IsMatch(id);

        /// <summary>
        /// Returns an exhaustive deterministic report for a boss definition.
        /// </summary>
        public static BossValidationReport Analyze(BossDefinition definition)
        {
            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            // The string-based pass runs first. Each of its messages becomes an issue with code
            // legacy.definition_invalid at the root path "$", because those messages carry no
            // location of their own.
            IReadOnlyList<string> legacyMessages = ValidateLegacyMessages(definition);
            var issues = new List<BossValidationIssue>();
            // The loop stops once MaximumValidationIssues entries exist, so a very large set of
            // legacy messages cannot grow the list without bound before trimming.
            for (int index = 0; index < legacyMessages.Count && issues.Count < MaximumValidationIssues; index++)
            {
                AddIssue(issues, "legacy.definition_invalid", "$", legacyMessages[index]);
            }

            // The structured pass runs whether or not the legacy pass found anything, so a report
            // lists both kinds of finding together.
            ValidateVersion4(definition, issues);
            // The manifest encoding is attempted only for a definition that passed every check
            // above. Any exception it throws is turned into a manifest.encoding_failed issue
            // rather than escaping Analyze.
            if (issues.Count == 0)
            {
                try
                {
                    if (!BossManifestBuilder.TryValidateDefinitionWireBudget(definition, out string wireReason))
                    {
                        AddIssue(issues, "manifest.wire_budget_exceeded", "$", wireReason);
                    }
                }
                catch (Exception exception)
                {
                    // Only the exception type name and message go into the finding. AddIssue later
                    // caps the message length.
                    AddIssue(issues, "manifest.encoding_failed", "$", "Definition could not be encoded safely: " +
                        exception.GetType().Name + ": " + exception.Message);
                }
            }

            // This runs last, so the issues added after the legacy loop's cap (structured and
            // manifest findings) are also brought within MaximumValidationIssues.
            TrimIssueBudget(issues);
            return new BossValidationReport(issues);
        }

        /// <summary>
        /// Flattens the report to message text for callers that only need strings. Every issue
        /// built in this class uses Error severity, so the code and path are dropped but no finding
        /// is filtered out.
        /// </summary>
        public static IReadOnlyList<string> Validate(BossDefinition definition) =>
            Analyze(definition).Errors.Select(issue => issue.Message).ToArray();

        /// <summary>
        /// Collects every rule violation as a message instead of stopping at the first. Nulls are
        /// replaced with empty collections after being reported, so the later checks still run on
        /// the rest of the definition.
        /// </summary>
        private static IReadOnlyList<string> ValidateLegacyMessages(BossDefinition definition)
        {
            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            var errors = new List<string>();
            // Stable IDs are namespaced, lowercase tokens so independent Mods cannot easily collide by accident.
            if (!IsValidBossId(definition.Id))
            {
                errors.Add("Id must be a lowercase namespaced identifier using letters, digits, '.', '-' or '_'.");
            }

            // The 128-character cap is checked before the regex, so an over-long string is
            // rejected without being matched.
            if (string.IsNullOrWhiteSpace(definition.ContentVersion) || definition.ContentVersion.Length > 128 ||
                !SemanticVersion.IsMatch(definition.ContentVersion))
            {
                errors.Add("ContentVersion must be a semantic version such as 1.0.0 or 1.0.0-beta.1.");
            }

            // A whitespace-only name counts as missing, so "   " fails just like null or "".
            if (string.IsNullOrWhiteSpace(definition.DisplayName) || definition.DisplayName.Length > MaximumDisplayNameLength)
            {
                errors.Add($"DisplayName is required and cannot exceed {MaximumDisplayNameLength} characters.");
            }

            if (string.IsNullOrWhiteSpace(definition.Template) || definition.Template.Length > MaximumTemplateNameLength)
            {
                errors.Add($"Template is required and cannot exceed {MaximumTemplateNameLength} characters.");
            }

            if (definition.Visual == null)
            {
                errors.Add("Visual cannot be null.");
            }

            if (definition.Stats == null)
            {
                errors.Add("Stats cannot be null.");
            }

            if (definition.Persistence == null)
            {
                errors.Add("Persistence cannot be null.");
            }
            else if (!Enum.IsDefined(typeof(BossPersistenceMode), definition.Persistence.Mode))
            {
                errors.Add("Persistence Mode is not a supported value.");
            }

            if (definition.Visual != null)
            {
                if (definition.Visual.AssetIdentity != null && definition.Visual.AssetIdentity.Length > MaximumAssetIdentityLength)
                {
                    errors.Add($"Visual AssetIdentity cannot exceed {MaximumAssetIdentityLength} characters.");
                }

                // The digest is optional. When one is present it must normalize through
                // BossManifestDigest.TryNormalizeSha256, and the normalized form is discarded
                // here.
                if (!string.IsNullOrEmpty(definition.Visual.DeclaredAssetDigest) &&
                    !BossManifestDigest.TryNormalizeSha256(definition.Visual.DeclaredAssetDigest, out _))
                {
                    errors.Add("Visual DeclaredAssetDigest must be a 64-character SHA-256 hexadecimal digest, optionally prefixed with 'sha256:'.");
                }

                // Finiteness is checked first, and the magnitude checks sit in the else branch. A
                // NaN or infinite component therefore yields one message instead of three.
                if (!IsFinite(definition.Visual.LocalPosition) ||
                    !IsFinite(definition.Visual.LocalEulerAngles) ||
                    !IsFinite(definition.Visual.LocalScale))
                {
                    errors.Add("Visual position, rotation and scale must contain only finite values.");
                }
                else
                {
                    // The bound is per axis, not on the vector length. For example, (99999, 99999,
                    // 0) passes even though its length exceeds MaximumVisualOffset.
                    if (!IsWithinMagnitude(definition.Visual.LocalPosition, MaximumVisualOffset))
                    {
                        errors.Add($"Visual local position components cannot exceed {MaximumVisualOffset} in magnitude.");
                    }

                    if (!IsWithinMagnitude(definition.Visual.LocalScale, MaximumVisualScale))
                    {
                        errors.Add($"Visual local scale components cannot exceed {MaximumVisualScale} in magnitude.");
                    }
                }
            }

            // ValidateStats returns quietly on null because the missing Stats was already reported
            // a few lines up.
            ValidateStats(definition.Stats, errors);
            if (!Enum.IsDefined(typeof(RewardPolicy), definition.RewardPolicy))
            {
                errors.Add("RewardPolicy is not a supported value.");
            }

            ValidateVanillaIntegration(definition.VanillaIntegration, errors);
            ValidateEncounter(definition.Encounter, errors);

            // One set is shared by the global abilities and all phase abilities, so an ability Id
            // must be unique across the whole definition, not just within its phase.
            var abilityIds = new HashSet<string>(StringComparer.Ordinal);
            long declaredActiveMinions = 0;
            // The claim total starts at one, so it already holds one claim before any action or
            // reward is added. The phase, ability and reward loops below raise it.
            long declaredExecutionClaims = 1;
            long declaredAbilityCount = 0;
            IReadOnlyList<BossAbilityDefinition> globalAbilities = definition.Abilities;
            if (globalAbilities == null)
            {
                errors.Add("Abilities cannot be null; use an empty collection.");
            }
            else if (globalAbilities.Count > MaximumAbilitiesPerPhase)
            {
                errors.Add($"A boss may declare at most {MaximumAbilitiesPerPhase} global abilities.");
            }

            // A null list is reported and then treated as empty, so the later counting and the
            // phase checks still run.
            globalAbilities = globalAbilities ?? Array.Empty<BossAbilityDefinition>();
            // The full count is added even beyond the 32 that get validated. For example, 40
            // global abilities add 40 here and still count toward the 128 definition-wide cap.
            declaredAbilityCount += globalAbilities.Count;
            // Only the first MaximumAbilitiesPerPhase entries are validated. Later entries are
            // covered by the count error above but are not inspected.
            for (int abilityIndex = 0; abilityIndex < Math.Min(globalAbilities.Count, MaximumAbilitiesPerPhase); abilityIndex++)
            {
                ValidateAbility(globalAbilities[abilityIndex], "global", abilityIds, errors,
                    ref declaredActiveMinions, ref declaredExecutionClaims, isGlobal: true);
            }

            // Thresholds are compared by exact float equality: two phases at 0.5 collide, while
            // 0.5 and 0.49 do not.
            var thresholds = new HashSet<float>();
            var phaseIds = new HashSet<string>(StringComparer.Ordinal);
            if (definition.Phases == null)
            {
                errors.Add("Phases cannot be null; use an empty collection.");
            }
            else if (definition.Phases.Count > MaximumPhases)
            {
                errors.Add($"A boss may declare at most {MaximumPhases} phases.");
            }

            IReadOnlyList<BossPhaseDefinition> phases = definition.Phases ?? Array.Empty<BossPhaseDefinition>();
            // Phases past MaximumPhases are reported by the count check above and otherwise
            // ignored, so their actions and abilities add nothing to the budgets.
            for (int phaseIndex = 0; phaseIndex < Math.Min(phases.Count, MaximumPhases); phaseIndex++)
            {
                BossPhaseDefinition phase = phases[phaseIndex];
                if (phase == null)
                {
                    errors.Add("Phases cannot contain null entries.");
                    continue;
                }

                // The duplicate check is reached only for a valid Id, so one bad Id produces one
                // message rather than an invalid-plus-duplicate pair.
                if (!EncounterContractValidation.IsSafeToken(phase.Id, MaximumPhaseIdLength))
                {
                    errors.Add($"Every phase requires a normalized, control-free Id no longer than {MaximumPhaseIdLength} characters.");
                }
                else if (!phaseIds.Add(phase.Id))
                {
                    errors.Add("Duplicate phase Id '" + phase.Id + "'.");
                }

                // The range is inclusive on both ends. IsFinite guards the comparisons, because
                // NaN fails every comparison and would otherwise slip past both bounds.
                if (!IsFinite(phase.TriggerHealthFraction) || phase.TriggerHealthFraction < 0f || phase.TriggerHealthFraction > 1f)
                {
                    errors.Add("Phase '" + phase.Id + "' threshold must be between 0 and 1.");
                }
                else if (!thresholds.Add(phase.TriggerHealthFraction))
                {
                    errors.Add($"Duplicate phase threshold {phase.TriggerHealthFraction}.");
                }

                if (phase.Actions == null)
                {
                    errors.Add("Phase '" + phase.Id + "' Actions cannot be null; use an empty collection.");
                }
                else if (phase.Actions.Count > MaximumActionsPerPhase)
                {
                    errors.Add($"Phase '{phase.Id}' may declare at most {MaximumActionsPerPhase} actions.");
                }

                IReadOnlyList<BossActionDefinition> phaseActions = phase.Actions ?? Array.Empty<BossActionDefinition>();
                int actionCount = Math.Min(phaseActions.Count, MaximumActionsPerPhase);
                // Phase actions run once per entry, so each adds one claim with no repeat
                // multiplier, capped at MaximumActionsPerPhase.
                declaredExecutionClaims = declaredExecutionClaims + actionCount;
                for (int actionIndex = 0; actionIndex < actionCount; actionIndex++)
                {
                    ValidateAction(phaseActions[actionIndex], phase.Id, errors, ref declaredActiveMinions, false);
                }

                // This pass treats null ExitActions as empty and only adds their claims and minion
                // ceilings. The null, count and per-action rules for exit actions are reported by
                // ValidateVersion4Actions instead.
                IReadOnlyList<BossActionDefinition> phaseExitActions = phase.ExitActions ?? Array.Empty<BossActionDefinition>();
                int exitActionCount = Math.Min(phaseExitActions.Count, MaximumActionsPerPhase);
                declaredExecutionClaims = declaredExecutionClaims + exitActionCount;
                for (int exitActionIndex = 0; exitActionIndex < exitActionCount; exitActionIndex++)
                {
                    // Only a positive MaxAliveFromThisAction adds to the total, so a zero or
                    // negative value cannot lower it.
                    if (phaseExitActions[exitActionIndex] is SpawnMinionsAction minionAction &&
                        minionAction.MaxAliveFromThisAction > 0)
                    {
                        declaredActiveMinions = SaturatingAdd(declaredActiveMinions,
                            minionAction.MaxAliveFromThisAction);
                    }
                }

                if (phase.Abilities == null)
                {
                    errors.Add("Phase '" + phase.Id + "' Abilities cannot be null; use an empty collection.");
                }
                else if (phase.Abilities.Count > MaximumAbilitiesPerPhase)
                {
                    errors.Add($"Phase '{phase.Id}' may declare at most {MaximumAbilitiesPerPhase} abilities.");
                }

                IReadOnlyList<BossAbilityDefinition> phaseAbilities = phase.Abilities ?? Array.Empty<BossAbilityDefinition>();
                // The full count is added before the per-phase cap, matching the global abilities
                // above.
                declaredAbilityCount += phaseAbilities.Count;
                for (int abilityIndex = 0; abilityIndex < Math.Min(phaseAbilities.Count, MaximumAbilitiesPerPhase); abilityIndex++)
                {
                    ValidateAbility(phaseAbilities[abilityIndex], phase.Id, abilityIds, errors,
                        ref declaredActiveMinions, ref declaredExecutionClaims, isGlobal: false);
                }

                // A phase counts as final when no other non-null phase has a finite threshold
                // lower than its own. With thresholds 1.0, 0.5 and 0.2, only the 0.2 phase gets
                // isFinalPhase = true.
                ValidatePhaseGate(phase, phaseAbilities,
                    !phases.Any(candidate => candidate != null && IsFinite(candidate.TriggerHealthFraction) &&
                        candidate.TriggerHealthFraction < phase.TriggerHealthFraction), errors);

            }

            // This caps the combined total. For example, 32 global abilities plus four phases of
            // 32 each gives 160, which fails here even though every single list is within its own
            // cap.
            if (declaredAbilityCount > MaximumAbilitiesPerDefinition)
            {
                errors.Add($"A boss may declare at most {MaximumAbilitiesPerDefinition} abilities across its global and phase collections.");
            }

            // SaturatingAdd stops at MaximumRewardItems + 1 (257). That is still above both this
            // limit and any accepted MaximumOwnedMinions (at most 256), so an overflowing sum
            // still fails both checks.
            if (declaredActiveMinions > MaximumDeclaredActiveMinions)
            {
                errors.Add($"A boss may declare at most {MaximumDeclaredActiveMinions} simultaneously active minions across all phase actions.");
            }

            // The comparison is skipped for a negative budget, which ValidateEncounter already
            // reports. A budget of 0 rejects any spawn action with a positive
            // MaxAliveFromThisAction.
            if (definition.Encounter != null && definition.Encounter.MaximumOwnedMinions >= 0 &&
                declaredActiveMinions > definition.Encounter.MaximumOwnedMinions)
            {
                errors.Add($"Declared active minions ({declaredActiveMinions}) exceed the encounter MaximumOwnedMinions budget ({definition.Encounter.MaximumOwnedMinions}).");
            }

            if (definition.Rewards == null)
            {
                errors.Add("Rewards cannot be null; use an empty collection.");
            }
            else if (definition.Rewards.Count > MaximumTopLevelRewards)
            {
                errors.Add($"A boss may declare at most {MaximumTopLevelRewards} top-level rewards.");
            }

            IReadOnlyList<BossRewardDefinition> rewards = definition.Rewards ?? Array.Empty<BossRewardDefinition>();
            // Each top-level reward adds one claim, capped at MaximumTopLevelRewards. Nested
            // rewards inside Multiple or Weighted nodes add none.
            declaredExecutionClaims = declaredExecutionClaims +
                Math.Min(rewards.Count, MaximumTopLevelRewards);
            // Under PreserveVanilla the configured list would never be used, so any entry is
            // reported rather than dropped.
            if (definition.RewardPolicy == RewardPolicy.PreserveVanilla && rewards.Count != 0)
            {
                errors.Add("RewardPolicy PreserveVanilla requires Rewards to be empty so configured rewards are not silently ignored.");
            }

            // The node counter is shared by every top-level reward and all its descendants.
            // ValidateReward stops descending once the count passes MaximumRewardNodes, and the
            // check below reports it.
            int rewardNodeCount = 0;
            long worstCaseItemCount = 0;
            for (int rewardIndex = 0; rewardIndex < Math.Min(rewards.Count, MaximumTopLevelRewards); rewardIndex++)
            {
                // The worst case adds up over top-level rewards and saturates at 257. That keeps a
                // huge graph from overflowing while still exceeding MaximumRewardItems.
                worstCaseItemCount = SaturatingAdd(worstCaseItemCount,
                    ValidateReward(rewards[rewardIndex], errors, 0, ref rewardNodeCount));
            }

            if (rewardNodeCount > MaximumRewardNodes)
            {
                errors.Add($"A boss reward graph may contain at most {MaximumRewardNodes} nodes.");
            }

            if (worstCaseItemCount > MaximumRewardItems)
            {
                errors.Add($"A boss may spawn at most {MaximumRewardItems} reward items in the worst case.");
            }

            // The total is the initial one, plus phase and exit actions, plus each ability's
            // actions times (MaxRepeats + 1), plus top-level rewards. For example, one phase with
            // 3 actions and one ability with MaxRepeats 9 and 5 actions gives 1 + 3 + 50 = 54.
            if (declaredExecutionClaims > MaximumEncounterExecutionClaims)
            {
                errors.Add($"A boss may require at most {MaximumEncounterExecutionClaims} exactly-once execution claims across ability actions, rewards and cleanup; " +
                    $"this definition can require {declaredExecutionClaims} in the worst case.");
            }

            return errors;
        }

        /// <summary>
        /// Orders by threshold from highest to lowest, breaking ties by ordinal Id. For example,
        /// (0.5,"b"), (1.0,"a"), (0.5,"a") becomes (1.0,"a"), (0.5,"a"), (0.5,"b").
        /// </summary>
        internal static IReadOnlyList<BossPhaseDefinition> OrderPhases(IEnumerable<BossPhaseDefinition> phases) =>
            (phases ?? Array.Empty<BossPhaseDefinition>())
                .OrderByDescending(x => x.TriggerHealthFraction)
                .ThenBy(x => x.Id, StringComparer.Ordinal)
                .ToArray();

        /// <summary>
        /// Null is skipped here because the caller has already reported it.
        /// </summary>
        private static void ValidateStats(BossStatOverrides stats, ICollection<string> errors)
        {
            if (stats == null)
            {
                return;
            }

            // A null MaxHealth keeps the template's health. An authored value must be between 1
            // and 10,000,000, so 0 and negatives are rejected.
            if (stats.MaxHealth.HasValue && (stats.MaxHealth.Value <= 0 || stats.MaxHealth.Value > MaximumHealth))
            {
                errors.Add($"MaxHealth must be between 1 and {MaximumHealth}.");
            }

            // Each multiplier is optional. ValidateMultiplier constrains only the values that are
            // present, to the range 0.01 to 100.
            ValidateMultiplier(stats.DamageMultiplier, "DamageMultiplier", errors);
            ValidateMultiplier(stats.MovementSpeedMultiplier, "MovementSpeedMultiplier", errors);
            ValidateMultiplier(stats.AttackCooldownMultiplier, "AttackCooldownMultiplier", errors);
            ValidateMultiplier(stats.DashForceMultiplier, "DashForceMultiplier", errors);
            ValidateMultiplier(stats.DashIntervalMultiplier, "DashIntervalMultiplier", errors);
            ValidateMultiplier(stats.KnockbackResistanceMultiplier, "KnockbackResistanceMultiplier", errors);
            ValidateMultiplier(stats.MassMultiplier, "MassMultiplier", errors);
            ValidateMultiplier(stats.ScaleMultiplier, "ScaleMultiplier", errors);
            ValidateMultiplier(stats.VanillaCorpseValueMultiplier, "VanillaCorpseValueMultiplier", errors);
        }

        private static void ValidateVanillaIntegration(BossVanillaIntegrationDefinition integration, ICollection<string> errors)
        {
            if (integration == null)
            {
                errors.Add("VanillaIntegration cannot be null.");
                return;
            }

            // An unknown mode returns at once, so duration rules tied to a mode are not applied to
            // a value that has no defined meaning.
            if (!Enum.IsDefined(typeof(BossVanillaMode), integration.Mode))
            {
                errors.Add("VanillaIntegration Mode is not a supported value.");
                return;
            }

            // TemplateDefault uses the template's own duration, so any authored DurationSeconds is
            // rejected.
            if (integration.Mode == BossVanillaMode.TemplateDefault)
            {
                if (integration.DurationSeconds.HasValue)
                {
                    errors.Add("VanillaIntegration DurationSeconds must be null when Mode is TemplateDefault.");
                }

                return;
            }

            // Every other defined mode needs a duration from 1 to 86400 seconds. For example, 0.5
            // and NaN both fail.
            if (!integration.DurationSeconds.HasValue)
            {
                errors.Add("VanillaIntegration DurationSeconds is required for VanillaMiniBoss and VanillaBoss modes.");
            }
            else if (!IsFinite(integration.DurationSeconds.Value) ||
                     integration.DurationSeconds.Value < MinimumVanillaBossDuration ||
                     integration.DurationSeconds.Value > MaximumVanillaBossDuration)
            {
                errors.Add($"VanillaIntegration DurationSeconds must be a finite value between {MinimumVanillaBossDuration} and {MaximumVanillaBossDuration}.");
            }
        }

        private static void ValidateEncounter(BossEncounterDefinition encounter, ICollection<string> errors)
        {
            if (encounter == null)
            {
                errors.Add("Encounter cannot be null.");
                return;
            }

            // Zero is an accepted budget. Together with the check in ValidateLegacyMessages, a
            // budget of 0 forbids spawn actions that keep minions alive.
            if (encounter.MaximumOwnedMinions < 0 || encounter.MaximumOwnedMinions > MaximumOwnedMinionBudget)
            {
                errors.Add($"Encounter MaximumOwnedMinions must be between 0 and {MaximumOwnedMinionBudget}.");
            }

            if (encounter.MaximumOwnedHazards < 0 || encounter.MaximumOwnedHazards > MaximumOwnedHazardBudget)
            {
                errors.Add($"Encounter MaximumOwnedHazards must be between 0 and {MaximumOwnedHazardBudget}.");
            }

            // Any value other than exactly 1 fails, including 0 and 2.
            if (encounter.MaximumConcurrentAbilities != MaximumConcurrentAbilityBudget)
            {
                errors.Add($"Encounter MaximumConcurrentAbilities must be {MaximumConcurrentAbilityBudget} because snapshots expose one active ability.");
            }

            // Engagement and aquatic recovery are checked before the CatchTriggers null return, so
            // they are validated even when the trigger list is missing.
            ValidateEngagement(encounter.Engagement, errors);
            ValidateAquaticRecovery(encounter.AquaticRecovery, errors);
            if (encounter.CatchTriggers == null)
            {
                errors.Add("Encounter CatchTriggers cannot be null; use an empty collection.");
                return;
            }

            if (encounter.CatchTriggers.Count > MaximumCatchTriggers)
            {
                errors.Add($"An encounter may declare at most {MaximumCatchTriggers} catch triggers.");
            }

            // Catch trigger Ids share no set with abilities, phases or actions, so a trigger may
            // reuse an ability's Id.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < Math.Min(encounter.CatchTriggers.Count, MaximumCatchTriggers); index++)
            {
                BossCatchTriggerDefinition trigger = encounter.CatchTriggers[index];
                if (trigger == null)
                {
                    errors.Add("Encounter CatchTriggers cannot contain null entries.");
                    continue;
                }

                if (!EncounterContractValidation.IsSafeToken(trigger.Id, MaximumCatchTriggerIdLength))
                {
                    errors.Add($"Every catch trigger requires a normalized, control-free Id no longer than {MaximumCatchTriggerIdLength} characters.");
                }
                else if (!ids.Add(trigger.Id))
                {
                    errors.Add("Duplicate catch trigger Id '" + trigger.Id + "'.");
                }

                if (string.IsNullOrWhiteSpace(trigger.CaughtTemplate) ||
                    trigger.CaughtTemplate.Length > MaximumTemplateNameLength)
                {
                    errors.Add($"Catch trigger '{trigger.Id}' requires a caught template no longer than {MaximumTemplateNameLength} characters.");
                }

                if (!IsFinite(trigger.Probability) || trigger.Probability < 0f || trigger.Probability > 1f)
                {
                    errors.Add("Catch trigger '" + trigger.Id + "' Probability must be between 0 and 1.");
                }

                if (!IsFinite(trigger.CooldownSeconds) || trigger.CooldownSeconds < 0f ||
                    trigger.CooldownSeconds > MaximumAbilityCooldown)
                {
                    errors.Add($"Catch trigger '{trigger.Id}' CooldownSeconds must be between 0 and {MaximumAbilityCooldown}.");
                }

                // Zero is accepted. The upper bound is MaximumCatchActivations (100000).
                if (trigger.MaxActivations < 0 || trigger.MaxActivations > MaximumCatchActivations)
                {
                    errors.Add($"Catch trigger '{trigger.Id}' MaxActivations must be between 0 and {MaximumCatchActivations}.");
                }

                // Rod and bait filters are optional. Only a non-null value must be a safe token.
                ValidateOptionalFilter(trigger.RequiredRod, nameof(BossCatchTriggerDefinition.RequiredRod), trigger.Id, errors);
                ValidateOptionalFilter(trigger.RequiredBait, nameof(BossCatchTriggerDefinition.RequiredBait), trigger.Id, errors);

                // ResetRodAfterReplacement is rejected unless ReplaceCatch is also set.
                if (trigger.ResetRodAfterReplacement && !trigger.ReplaceCatch)
                {
                    errors.Add("Catch trigger '" + trigger.Id + "' ResetRodAfterReplacement requires ReplaceCatch.");
                }

                // The null-conditional skips a missing Placement. The shape of a body-clearance
                // placement itself is checked later by ValidatePlacement, called from
                // ValidateVersion4.
                if (trigger.Placement?.UseBossBodyClearance == true &&
                    (!trigger.ReplaceCatch || !trigger.RequireWater))
                {
                    errors.Add("Catch trigger '" + trigger.Id + "' body-clearance placement requires ReplaceCatch and RequireWater.");
                }

                if (!IsFinite(trigger.IntroductionGraceSeconds) || trigger.IntroductionGraceSeconds < 0f ||
                    trigger.IntroductionGraceSeconds > MaximumCatchIntroductionGraceSeconds)
                {
                    errors.Add("Catch trigger '" + trigger.Id + "' IntroductionGraceSeconds must be between 0 and " +
                        $"{MaximumCatchIntroductionGraceSeconds}.");
                }

                // Both distances must be finite, with minimum ≥ 0, maximum ≥ minimum and maximum ≤
                // 1000. For example, min 5 with max 3 fails, and min 0 with max 0 passes.
                if (!IsFinite(trigger.MinimumSpawnDistance) || !IsFinite(trigger.MaximumSpawnDistance) ||
                    trigger.MinimumSpawnDistance < 0f || trigger.MaximumSpawnDistance < trigger.MinimumSpawnDistance ||
                    trigger.MaximumSpawnDistance > MaximumSpawnRadius)
                {
                    errors.Add($"Catch trigger '{trigger.Id}' spawn distances must be finite, ordered, non-negative and at most {MaximumSpawnRadius}.");
                }
            }
        }

        private static void ValidateEngagement(BossEngagementDefinition engagement, ICollection<string> errors)
        {
            if (engagement == null)
            {
                errors.Add("Encounter Engagement cannot be null.");
                return;
            }

            if (!IsFinite(engagement.MaximumTargetDistance) || engagement.MaximumTargetDistance <= 0f ||
                engagement.MaximumTargetDistance > MaximumAbilityRange)
            {
                errors.Add($"Engagement MaximumTargetDistance must be greater than zero and at most {MaximumAbilityRange}.");
            }

            // Both speeds are bounded by MaximumSpawnRadius (1000), reusing that constant as a
            // speed limit.
            if (!IsFinite(engagement.ReengageSpeed) || engagement.ReengageSpeed <= 0f ||
                engagement.ReengageSpeed > MaximumSpawnRadius)
            {
                errors.Add($"Engagement ReengageSpeed must be greater than zero and at most {MaximumSpawnRadius}.");
            }

            if (!IsFinite(engagement.MaximumSpeed) || engagement.MaximumSpeed <= 0f ||
                engagement.MaximumSpeed > MaximumSpawnRadius)
            {
                errors.Add($"Engagement MaximumSpeed must be greater than zero and at most {MaximumSpawnRadius}.");
            }
            else if (IsFinite(engagement.ReengageSpeed) && engagement.ReengageSpeed > engagement.MaximumSpeed)
            {
                errors.Add("Engagement ReengageSpeed cannot exceed MaximumSpeed.");
            }

            if (!IsFinite(engagement.PollIntervalSeconds) || engagement.PollIntervalSeconds <= 0f ||
                engagement.PollIntervalSeconds > MaximumEngagementPollInterval)
            {
                errors.Add($"Engagement PollIntervalSeconds must be greater than zero and at most {MaximumEngagementPollInterval}.");
            }
        }

        private static void ValidateAquaticRecovery(BossAquaticRecoveryDefinition recovery, ICollection<string> errors)
        {
            if (recovery == null)
            {
                errors.Add("Encounter AquaticRecovery cannot be null.");
                return;
            }

            // Each field has its own inclusive range, and a failure reports the field name
            // together with both bounds.
            ValidateAquaticRecoveryRange(recovery.MinimumDepth,
                MinimumAquaticRecoveryDepth, MaximumAquaticRecoveryDepth, nameof(recovery.MinimumDepth), errors);
            ValidateAquaticRecoveryRange(recovery.MinimumTargetHeightDifference,
                MinimumAquaticRecoveryTargetHeightDifference, MaximumAquaticRecoveryTargetHeightDifference,
                nameof(recovery.MinimumTargetHeightDifference), errors);
            ValidateAquaticRecoveryRange(recovery.StallDurationSeconds,
                MinimumAquaticRecoveryStallDuration, MaximumAquaticRecoveryStallDuration,
                nameof(recovery.StallDurationSeconds), errors);
            ValidateAquaticRecoveryRange(recovery.MinimumProgressDistance,
                MinimumAquaticRecoveryProgressDistance, MaximumAquaticRecoveryProgressDistance,
                nameof(recovery.MinimumProgressDistance), errors);
            ValidateAquaticRecoveryRange(recovery.SurfaceClearance,
                MinimumAquaticRecoverySurfaceClearance, MaximumAquaticRecoverySurfaceClearance,
                nameof(recovery.SurfaceClearance), errors);
            ValidateAquaticRecoveryRange(recovery.MaximumSpeed,
                MinimumAquaticRecoverySpeed, MaximumAquaticRecoverySpeed, nameof(recovery.MaximumSpeed), errors);
            ValidateAquaticRecoveryRange(recovery.Acceleration,
                MinimumAquaticRecoveryAcceleration, MaximumAquaticRecoveryAcceleration,
                nameof(recovery.Acceleration), errors);
            ValidateAquaticRecoveryRange(recovery.MaximumDurationSeconds,
                MinimumAquaticRecoveryDuration, MaximumAquaticRecoveryDuration,
                nameof(recovery.MaximumDurationSeconds), errors);
            ValidateAquaticRecoveryRange(recovery.RetryCooldownSeconds,
                MinimumAquaticRecoveryRetryCooldown, MaximumAquaticRecoveryRetryCooldown,
                nameof(recovery.RetryCooldownSeconds), errors);
            ValidateAquaticRecoveryRange(recovery.MaximumLateralDistance,
                MinimumAquaticRecoveryLateralDistance, MaximumAquaticRecoveryLateralDistance,
                nameof(recovery.MaximumLateralDistance), errors);
            ValidateAquaticRecoveryRange(recovery.ProbeIntervalSeconds,
                MinimumAquaticRecoveryProbeInterval, MaximumAquaticRecoveryProbeInterval,
                nameof(recovery.ProbeIntervalSeconds), errors);

            // These cross-field checks need only finite values, so a value already outside its
            // range can add a second message. For example, MinimumDepth 0.5 with SurfaceClearance
            // 1 fails here.
            if (IsFinite(recovery.MinimumDepth) && IsFinite(recovery.SurfaceClearance) &&
                recovery.MinimumDepth <= recovery.SurfaceClearance)
            {
                errors.Add("AquaticRecovery MinimumDepth must be greater than SurfaceClearance.");
            }

            // The stall window must allow at least one probe. For example, a stall of 0.25 s with
            // a probe interval of 0.5 s fails.
            if (IsFinite(recovery.StallDurationSeconds) && IsFinite(recovery.ProbeIntervalSeconds) &&
                recovery.StallDurationSeconds < recovery.ProbeIntervalSeconds)
            {
                errors.Add("AquaticRecovery StallDurationSeconds must be at least ProbeIntervalSeconds.");
            }

            if (IsFinite(recovery.MaximumDurationSeconds) && IsFinite(recovery.ProbeIntervalSeconds) &&
                recovery.MaximumDurationSeconds < recovery.ProbeIntervalSeconds)
            {
                errors.Add("AquaticRecovery MaximumDurationSeconds must be at least ProbeIntervalSeconds.");
            }
        }

        /// <summary>
        /// Both bounds are inclusive. NaN and infinities fail through IsFinite.
        /// </summary>
        private static void ValidateAquaticRecoveryRange(float value, float minimum, float maximum,
            string property, ICollection<string> errors)
        {
            if (!IsFinite(value) || value < minimum || value > maximum)
            {
                errors.Add($"AquaticRecovery {property} must be finite and between {minimum} and {maximum}.");
            }
        }

        /// <summary>
        /// The isFinalPhase argument comes from the caller's threshold scan. The abilities argument
        /// is the phase's own list, so a global ability cannot satisfy RequiredAbilityId.
        /// </summary>
        private static void ValidatePhaseGate(BossPhaseDefinition phase,
            IReadOnlyList<BossAbilityDefinition> abilities, bool isFinalPhase, ICollection<string> errors)
        {
            BossPhaseGateDefinition gate = phase.Gate;
            if (gate == null)
            {
                errors.Add("Phase '" + phase.Id + "' Gate cannot be null.");
                return;
            }

            if (!IsDuration(gate.MinimumDurationSeconds))
            {
                errors.Add($"Phase '{phase.Id}' gate MinimumDurationSeconds must be between 0 and {MaximumAbilityDuration}.");
            }

            // The maximum must be positive, at most 3600 and not below the minimum. For example,
            // min 10 with max 5 fails, and max 0 fails even with min 0.
            if (!IsFinite(gate.MaximumDurationSeconds) || gate.MaximumDurationSeconds <= 0f ||
                gate.MaximumDurationSeconds > MaximumAbilityDuration ||
                gate.MaximumDurationSeconds < gate.MinimumDurationSeconds)
            {
                errors.Add($"Phase '{phase.Id}' gate MaximumDurationSeconds must be positive, no greater than {MaximumAbilityDuration}, and not shorter than its minimum.");
            }

            // RequiredAbilityId is optional. When set, it must name an ability in this phase's
            // Abilities, matched by ordinal comparison.
            if (!string.IsNullOrEmpty(gate.RequiredAbilityId))
            {
                if (!EncounterContractValidation.IsSafeToken(gate.RequiredAbilityId, MaximumAbilityIdLength))
                {
                    errors.Add("Phase '" + phase.Id + "' gate RequiredAbilityId must be a normalized, control-free ability ID.");
                }
                else if (!abilities.Any(ability => ability != null && string.Equals(
                    ability.Id, gate.RequiredAbilityId, StringComparison.Ordinal)))
                {
                    errors.Add("Phase '" + phase.Id + "' gate RequiredAbilityId must reference an ability owned by that phase.");
                }
            }

            // ProtectFromDefeat is rejected unless the gate is enabled.
            if (gate.ProtectFromDefeat && !gate.Enabled)
            {
                errors.Add("Phase '" + phase.Id + "' gate ProtectFromDefeat requires Enabled=true.");
            }
            // Only the phase with the lowest finite threshold may protect against defeat.
            if (gate.ProtectFromDefeat && !isFinalPhase)
            {
                errors.Add("Phase '" + phase.Id + "' gate ProtectFromDefeat may only be used on the final phase.");
            }

            // An enabled gate needs a threshold above zero, so a phase triggered at 0 health
            // cannot be gated.
            if (gate.Enabled && phase.TriggerHealthFraction <= 0f)
            {
                errors.Add("Phase '" + phase.Id + "' must have a positive health threshold when its progression gate is enabled.");
            }
        }

        /// <summary>
        /// Only null means "no filter". An empty or whitespace string is passed to IsSafeToken like
        /// any other value.
        /// </summary>
        private static void ValidateOptionalFilter(string value, string name, string triggerId, ICollection<string> errors)
        {
            if (value == null)
            {
                return;
            }

            if (!EncounterContractValidation.IsSafeToken(value, MaximumCatchFilterLength))
            {
                errors.Add($"Catch trigger '{triggerId}' {name} must be null or a normalized, control-free value no longer than {MaximumCatchFilterLength} characters.");
            }
        }

        /// <summary>
        /// Reports coded issues instead of strings. It is called from ValidateVersion4 only when
        /// Encounter is non-null, because a missing Encounter is already reported by the legacy
        /// pass.
        /// </summary>
        private static void ValidateHookStagger(BossHookStaggerDefinition value, string path, ICollection<BossValidationIssue> issues)
        {
            if (value == null)
            {
                AddIssue(issues, "hook.missing_definition", path, "Encounter HookStagger cannot be null.");
                return;
            }

            // Safe tension must be a finite, ordered pair inside 0 to 1. For example, 0.2 to 0.8
            // passes, and 0.8 to 0.2 fails.
            if (!IsFinite(value.MinimumSafeTension) || !IsFinite(value.MaximumSafeTension) ||
                value.MinimumSafeTension < 0f || value.MaximumSafeTension > 1f || value.MaximumSafeTension < value.MinimumSafeTension)
            {
                AddIssue(issues, "hook.invalid_tension_bounds", path,
                    "HookStagger safe tension bounds must be finite, ordered and between 0 and 1.");
            }

            if (!IsFinite(value.ProgressPerSecond) || value.ProgressPerSecond < 0f ||
                value.ProgressPerSecond > MaximumHookRate ||
                !IsFinite(value.DecayPerSecond) || value.DecayPerSecond < 0f || value.DecayPerSecond > MaximumHookRate)
            {
                AddIssue(issues, "hook.invalid_rate", path,
                    $"HookStagger progress and decay rates must be finite values between 0 and {MaximumHookRate}.");
            }

            // The lower bound is exclusive, so a threshold of 0 is rejected while 1 is accepted.
            if (!IsFinite(value.StaggerThreshold) || value.StaggerThreshold <= 0f || value.StaggerThreshold > 1f)
            {
                AddIssue(issues, "hook.invalid_threshold", path + ".staggerThreshold",
                    "HookStagger StaggerThreshold must be between 0 (exclusive) and 1.");
            }

            if (!IsDuration(value.StaggerDurationSeconds) || !IsDuration(value.RecoveryDurationSeconds))
            {
                AddIssue(issues, "hook.invalid_duration", path,
                    $"HookStagger durations must be finite values between 0 and {MaximumAbilityDuration}.");
            }

            // The limit must be from 1 to MaximumSimultaneousHooks (8).
            if (value.MaximumSimultaneousHooks <= 0 || value.MaximumSimultaneousHooks > MaximumSimultaneousHooks)
            {
                AddIssue(issues, "hook.invalid_limit", path + ".maximumSimultaneousHooks",
                    $"HookStagger MaximumSimultaneousHooks must be between 1 and {MaximumSimultaneousHooks}.");
            }
        }

        /// <summary>
        /// A null placement returns without a finding. Callers pass allowBossRelative = false for
        /// catch triggers and allowBossBodyClearance = true only there, so minion spawns cannot use
        /// body clearance.
        /// </summary>
        private static void ValidatePlacement(BossPlacementDefinition value, string path,
            ICollection<BossValidationIssue> issues, bool allowBossRelative, bool allowBossBodyClearance = false)
        {
            if (value == null)
            {
                return;
            }

            // Body clearance needs Surface mode, the SkipAction failure policy, no socket, and an
            // offset with x = z = 0 and y ≤ 0. For example, (0, -0.5, 0) passes and (0, 0.5, 0)
            // fails.
            if (value.UseBossBodyClearance)
            {
                if (!allowBossBodyClearance || value.Mode != BossPlacementMode.Surface ||
                    value.FailurePolicy != BossPlacementFailurePolicy.SkipAction ||
                    value.SocketPath != null || value.LocalOffset.x != 0f || value.LocalOffset.z != 0f ||
                    value.LocalOffset.y > 0f)
                {
                    AddIssue(issues, "placement.invalid_body_clearance_context", path + ".useBossBodyClearance",
                        "Body clearance is supported only for Surface replacement catches with SkipAction, no socket, and a non-positive vertical-only LocalOffset.");
                }
            }

            // An undefined mode skips the context check. BossRelative is rejected where
            // allowBossRelative is false, which is the catch-trigger case.
            if (!Enum.IsDefined(typeof(BossPlacementMode), value.Mode))
            {
                AddIssue(issues, "placement.unsupported_mode", path + ".mode", "Placement Mode is not supported.");
            }
            else if (!allowBossRelative && value.Mode == BossPlacementMode.BossRelative)
            {
                AddIssue(issues, "placement.invalid_context", path + ".mode",
                    "BossRelative placement cannot be used before the boss exists.");
            }

            if (!Enum.IsDefined(typeof(BossPlacementFailurePolicy), value.FailurePolicy))
            {
                AddIssue(issues, "placement.unsupported_failure_policy", path + ".failurePolicy",
                    "Placement FailurePolicy is not supported.");
            }

            // The offset is bounded per axis by 1000, not by vector length.
            if (!IsFinite(value.LocalOffset) || !IsWithinMagnitude(value.LocalOffset, MaximumSpawnRadius))
            {
                AddIssue(issues, "placement.invalid_offset", path + ".localOffset",
                    $"Placement LocalOffset must be finite and bounded by {MaximumSpawnRadius}.");
            }

            if (!IsFinite(value.SearchRadius) || value.SearchRadius < 0f || value.SearchRadius > MaximumSpawnRadius)
            {
                AddIssue(issues, "placement.invalid_search_radius", path + ".searchRadius",
                    $"Placement SearchRadius must be between 0 and {MaximumSpawnRadius}.");
            }

            if (!IsFinite(value.VerticalSearchDistance) || value.VerticalSearchDistance < 0f ||
                value.VerticalSearchDistance > MaximumSpawnRadius)
            {
                AddIssue(issues, "placement.invalid_vertical_search", path + ".verticalSearchDistance",
                    $"Placement VerticalSearchDistance must be between 0 and {MaximumSpawnRadius}.");
            }

            if (!IsFinite(value.ClearanceRadius) || value.ClearanceRadius < 0f || value.ClearanceRadius > MaximumSpawnRadius)
            {
                AddIssue(issues, "placement.invalid_clearance", path + ".clearanceRadius",
                    $"Placement ClearanceRadius must be between 0 and {MaximumSpawnRadius}.");
            }

            // At least one attempt is required, and at most 32.
            if (value.MaximumAttempts <= 0 || value.MaximumAttempts > MaximumPlacementAttempts)
            {
                AddIssue(issues, "placement.invalid_attempt_limit", path + ".maximumAttempts",
                    $"Placement MaximumAttempts must be between 1 and {MaximumPlacementAttempts}.");
            }

            // A socket path is required for TransformSocket mode and rejected in every other mode.
            if (value.Mode == BossPlacementMode.TransformSocket)
            {
                if (!IsSafeRelativePath(value.SocketPath))
                {
                    AddIssue(issues, "placement.invalid_socket", path + ".socketPath",
                        "TransformSocket placement requires a safe relative SocketPath.");
                }
            }
            else if (value.SocketPath != null)
            {
                AddIssue(issues, "placement.unused_socket", path + ".socketPath",
                    "SocketPath may only be supplied for TransformSocket mode.");
            }
        }

        /// <summary>
        /// The count argument is the requested minion count, so a Sockets formation can require
        /// exactly one path per minion.
        /// </summary>
        private static void ValidateFormation(BossFormationDefinition value, int count, string path,
            ICollection<BossValidationIssue> issues)
        {
            if (value == null)
            {
                return;
            }

            if (!Enum.IsDefined(typeof(BossFormationKind), value.Kind))
            {
                AddIssue(issues, "formation.unsupported_kind", path + ".kind", "Formation Kind is not supported.");
            }

            if (!IsFinite(value.Radius) || value.Radius < 0f || value.Radius > MaximumSpawnRadius)
            {
                AddIssue(issues, "formation.invalid_radius", path + ".radius",
                    $"Formation Radius must be between 0 and {MaximumSpawnRadius}.");
            }

            if (!IsFinite(value.Spacing) || value.Spacing <= 0f || value.Spacing > MaximumSpawnRadius)
            {
                AddIssue(issues, "formation.invalid_spacing", path + ".spacing",
                    $"Formation Spacing must be between 0 (exclusive) and {MaximumSpawnRadius}.");
            }

            if (!IsFinite(value.AngleDegrees) || value.AngleDegrees <= 0f || value.AngleDegrees > 360f)
            {
                AddIssue(issues, "formation.invalid_angle", path + ".angleDegrees",
                    "Formation AngleDegrees must be between 0 (exclusive) and 360.");
            }

            // A yaw offset of ±36000 degrees is allowed, so values beyond one turn are accepted as
            // long as they stay finite and within that bound.
            if (!IsFinite(value.YawOffsetDegrees) || Math.Abs(value.YawOffsetDegrees) > 36000f)
            {
                AddIssue(issues, "formation.invalid_yaw", path + ".yawOffsetDegrees",
                    "Formation YawOffsetDegrees must be finite and bounded by 36000 degrees.");
            }

            // A null socket list returns early, so the count, kind and per-path checks below are
            // skipped.
            if (value.SocketPaths == null)
            {
                AddIssue(issues, "formation.missing_sockets", path + ".socketPaths",
                    "Formation SocketPaths cannot be null; use an empty collection.");
                return;
            }

            if (value.SocketPaths.Count > MaximumFormationSockets)
            {
                AddIssue(issues, "formation.socket_budget_exceeded", path + ".socketPaths",
                    $"Formation may contain at most {MaximumFormationSockets} socket paths.");
            }

            // For example, a Sockets formation with Count 3 and two socket paths fails here. Any
            // other kind must supply zero paths.
            if (value.Kind == BossFormationKind.Sockets && value.SocketPaths.Count != count)
            {
                AddIssue(issues, "formation.socket_count_mismatch", path + ".socketPaths",
                    "Sockets formation requires exactly one SocketPath per requested minion.");
            }

            if (value.Kind != BossFormationKind.Sockets && value.SocketPaths.Count != 0)
            {
                AddIssue(issues, "formation.unused_sockets", path + ".socketPaths",
                    "SocketPaths may only be supplied for a Sockets formation.");
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Only the first 32 paths are inspected. The duplicate check runs only on paths that
            // passed the safety test, matched by ordinal comparison.
            for (int index = 0; index < Math.Min(value.SocketPaths.Count, MaximumFormationSockets); index++)
            {
                string socketPath = value.SocketPaths[index];
                if (!IsSafeRelativePath(socketPath))
                {
                    AddIssue(issues, "formation.invalid_socket", $"{path}.socketPaths[{index}]",
                        "Every formation SocketPath must be a safe relative transform path.");
                }
                else if (!seen.Add(socketPath))
                {
                    AddIssue(issues, "formation.duplicate_socket", $"{path}.socketPaths[{index}]",
                        "Duplicate formation SocketPath '" + socketPath + "'.");
                }
            }

            // The earlier radius check allows 0, which suits other kinds. Ring and Cone need a
            // positive radius and reuse the same issue code.
            if ((value.Kind == BossFormationKind.Ring || value.Kind == BossFormationKind.Cone) && value.Radius <= 0f)
            {
                AddIssue(issues, "formation.invalid_radius", path + ".radius",
                    "Ring and Cone formations require a positive Radius.");
            }
        }

        /// <summary>
        /// Rejects paths that are blank, too long, carry leading or trailing whitespace (anything
        /// Trim would change), start with '/' or '\', or contain ".." anywhere. For example,
        /// "Armature/Jaw" passes, while " Armature", "/Root" and "a/../b" fail.
        /// </summary>
        private static bool IsSafeRelativePath(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && value.Length <= MaximumRelativePathLength &&
                string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
                !value.StartsWith("/", StringComparison.Ordinal) &&
                !value.StartsWith("\\", StringComparison.Ordinal) &&
                !value.Contains("..") &&
                EncounterContractValidation.IsSafeToken(value, MaximumRelativePathLength);
        }

        /// <summary>
        /// phaseId is "global" for boss-level abilities and is used only in messages and action
        /// paths. The two ref counters add this ability's minion ceilings and execution claims to
        /// the definition totals.
        /// </summary>
        private static void ValidateAbility(BossAbilityDefinition ability, string phaseId, ISet<string> abilityIds,
            ICollection<string> errors, ref long declaredActiveMinions, ref long declaredExecutionClaims, bool isGlobal)
        {
            if (ability == null)
            {
                errors.Add("Phase '" + phaseId + "' contains a null ability.");
                return;
            }

            // The duplicate check runs only for a valid Id, against the set shared by every
            // ability in the definition.
            if (!EncounterContractValidation.IsSafeToken(ability.Id, MaximumAbilityIdLength))
            {
                errors.Add($"Every ability requires a normalized, control-free Id no longer than {MaximumAbilityIdLength} characters.");
            }
            else if (!abilityIds.Add(ability.Id))
            {
                errors.Add("Duplicate ability Id '" + ability.Id + "'.");
            }

            // Global abilities cannot use PhaseEnter, and phase abilities cannot use OnSpawn. An
            // undefined trigger skips both placement checks.
            if (!Enum.IsDefined(typeof(BossAbilityTrigger), ability.Trigger))
            {
                errors.Add("Ability '" + ability.Id + "' Trigger is not supported.");
            }
            else if (isGlobal && ability.Trigger == BossAbilityTrigger.PhaseEnter)
            {
                errors.Add("Global ability '" + ability.Id + "' cannot use PhaseEnter; place it on a phase.");
            }
            else if (!isGlobal && ability.Trigger == BossAbilityTrigger.OnSpawn)
            {
                errors.Add("Phase ability '" + ability.Id + "' cannot use OnSpawn; place it in BossDefinition.Abilities.");
            }

            if (!IsFinite(ability.InitialDelaySeconds) || ability.InitialDelaySeconds < 0f ||
                ability.InitialDelaySeconds > MaximumAbilityDuration)
            {
                errors.Add($"Ability '{ability.Id}' InitialDelaySeconds must be between 0 and {MaximumAbilityDuration}.");
            }

            if (!IsFinite(ability.CooldownSeconds) || ability.CooldownSeconds < 0f ||
                ability.CooldownSeconds > MaximumAbilityCooldown)
            {
                errors.Add($"Ability '{ability.Id}' CooldownSeconds must be between 0 and {MaximumAbilityCooldown}.");
            }

            // The range is 0 to 1024, so the class default of -1 must be set explicitly before
            // this passes.
            if (ability.MaxRepeats < 0 || ability.MaxRepeats > MaximumAbilityRepeats)
            {
                errors.Add($"Ability '{ability.Id}' MaxRepeats must be between 0 and {MaximumAbilityRepeats}.");
            }

            // Repeats need a positive cooldown. For example, MaxRepeats 3 with CooldownSeconds 0
            // is rejected.
            if (ability.MaxRepeats > 0)
            {
                if (!IsFinite(ability.CooldownSeconds) || ability.CooldownSeconds <= 0f)
                {
                    errors.Add("Ability '" + ability.Id + "' requires a positive CooldownSeconds when MaxRepeats is positive.");
                }
            }

            if (!IsFinite(ability.Probability) || ability.Probability < 0f || ability.Probability > 1f)
            {
                errors.Add("Ability '" + ability.Id + "' Probability must be between 0 and 1.");
            }

            // Each of these sub-validators reports its own null and returns, so one missing part
            // does not hide findings in the others.
            ValidateTimeline(ability.Id, ability.Timeline, errors);
            ValidateTargetSelector(ability.Id, ability.TargetSelector, errors);
            ValidateGeometry(ability.Id, ability.Geometry, errors);
            ValidateTelegraph(ability.Id, ability.Telegraph, errors);

            if (ability.Actions == null)
            {
                errors.Add("Ability '" + ability.Id + "' Actions cannot be null; use an empty collection.");
            }
            else if (ability.Actions.Count > MaximumActionsPerAbility)
            {
                errors.Add($"Ability '{ability.Id}' may declare at most {MaximumActionsPerAbility} actions.");
            }

            IReadOnlyList<BossActionDefinition> actions = ability.Actions ?? Array.Empty<BossActionDefinition>();
            // Only an ability that can fire adds claims. For example, MaxRepeats 3 with 5 actions
            // adds (3 + 1) × 5 = 20 claims, while Probability 0 adds none.
            if (ability.Probability > 0f)
            {
                // Clamping keeps an out-of-range MaxRepeats, which is already reported, from
                // shrinking or inflating the claim total beyond the 0 to 1024 range.
                int maximumDeclaredLoops = Math.Min(Math.Max(ability.MaxRepeats, 0), MaximumAbilityRepeats);
                declaredExecutionClaims = declaredExecutionClaims +
                    (maximumDeclaredLoops + 1L) * Math.Min(actions.Count, MaximumActionsPerAbility);
            }
            for (int actionIndex = 0; actionIndex < Math.Min(actions.Count, MaximumActionsPerAbility); actionIndex++)
            {
                // The path "phase/ability" appears in the null-action message. Passing true allows
                // ability-only actions such as AreaDamageAction, ForceAction and DashAction.
                ValidateAction(actions[actionIndex], phaseId + "/" + ability.Id, errors, ref declaredActiveMinions, true);
                // A null timeline was already reported by ValidateTimeline, so the duration
                // comparison is skipped rather than failing on null.
                if (ability.Timeline != null)
                {
                    ValidateAbilityActionTimeline(ability.Id, actions[actionIndex], ability.Timeline, errors);
                }
            }
        }

        /// <summary>
        /// Runs in two passes. The first gathers every valid global and phase ability Id, so an
        /// ability-completion condition can refer to an ability declared later in the definition.
        /// The second validates conditions, placements and actions against that set.
        /// </summary>
        private static void ValidateVersion4(BossDefinition definition, ICollection<BossValidationIssue> issues)
        {
            ValidateVersion4VanillaIntegration(definition.VanillaIntegration, issues);
            // Duplicates are simply absorbed here. The legacy pass reports them.
            var abilityIds = new HashSet<string>(StringComparer.Ordinal);
            IReadOnlyList<BossAbilityDefinition> globalAbilities = definition.Abilities ?? Array.Empty<BossAbilityDefinition>();
            for (int index = 0; index < Math.Min(globalAbilities.Count, MaximumAbilitiesPerPhase); index++)
            {
                BossAbilityDefinition ability = globalAbilities[index];
                if (ability != null && EncounterContractValidation.IsSafeToken(ability.Id, MaximumAbilityIdLength))
                {
                    abilityIds.Add(ability.Id);
                }
            }


            IReadOnlyList<BossPhaseDefinition> phases = definition.Phases ?? Array.Empty<BossPhaseDefinition>();
            for (int phaseIndex = 0; phaseIndex < Math.Min(phases.Count, MaximumPhases); phaseIndex++)
            {
                BossPhaseDefinition phase = phases[phaseIndex];
                if (phase == null)
                {
                    continue;
                }

                IReadOnlyList<BossAbilityDefinition> ownedAbilities = phase.Abilities ?? Array.Empty<BossAbilityDefinition>();
                for (int abilityIndex = 0; abilityIndex < Math.Min(ownedAbilities.Count, MaximumAbilitiesPerPhase);
                    abilityIndex++)
                {
                    BossAbilityDefinition ability = ownedAbilities[abilityIndex];
                    if (ability != null && EncounterContractValidation.IsSafeToken(ability.Id, MaximumAbilityIdLength))
                    {
                        abilityIds.Add(ability.Id);
                    }
                }
            }

            // Action Ids and modifier Ids are each unique across the whole definition: global
            // abilities, phase actions, exit actions and phase abilities share one set of each.
            var actionIds = new HashSet<string>(StringComparer.Ordinal);
            var modifierIds = new HashSet<string>(StringComparer.Ordinal);
            int totalConditionNodes = 0;
            int reversibleModifiers = 0;
            // A missing Encounter was already reported by the legacy pass, so hook and
            // catch-trigger placement checks are skipped.
            if (definition.Encounter != null)
            {
                ValidateHookStagger(definition.Encounter.HookStagger, "encounter.hookStagger", issues);
                IReadOnlyList<BossCatchTriggerDefinition> catchTriggers = definition.Encounter.CatchTriggers ??
                    Array.Empty<BossCatchTriggerDefinition>();
                for (int index = 0; index < Math.Min(catchTriggers.Count, MaximumCatchTriggers); index++)
                {
                    if (catchTriggers[index] != null)
                    {
                        ValidatePlacement(catchTriggers[index].Placement,
                            "encounter.catchTriggers[" + index + "].placement", issues,
                            allowBossRelative: false, allowBossBodyClearance: true);
                    }
                }
            }


            // Global abilities are passed a null phaseId. ValidateVersion4Actions uses that to
            // reject UntilPhaseExit modifiers in them.
            IReadOnlyList<BossAbilityDefinition> abilities = definition.Abilities ?? Array.Empty<BossAbilityDefinition>();
            for (int index = 0; index < Math.Min(abilities.Count, MaximumAbilitiesPerPhase); index++)
            {
                ValidateVersion4Ability(abilities[index], "abilities[" + index + "]", null, abilityIds,
                    actionIds, modifierIds, issues, ref totalConditionNodes, ref reversibleModifiers);
            }

            for (int phaseIndex = 0; phaseIndex < Math.Min(phases.Count, MaximumPhases); phaseIndex++)
            {
                BossPhaseDefinition phase = phases[phaseIndex];
                if (phase == null)
                {
                    continue;
                }

                string phasePath = "phases[" + phaseIndex + "]";
                // The legacy pass treated null ExitActions as empty, so the null and over-count
                // findings come from here.
                if (phase.ExitActions == null)
                {
                    AddIssue(issues, "phase.missing_exit_actions", phasePath + ".exitActions",
                        "ExitActions cannot be null; use an empty collection.");
                }
                else if (phase.ExitActions.Count > MaximumActionsPerPhase)
                {
                    AddIssue(issues, "phase.exit_action_budget_exceeded", phasePath + ".exitActions",
                        $"A phase may declare at most {MaximumActionsPerPhase} exit actions.");
                }

                // Phase actions pass isExit false and exit actions pass true. Both pass a null
                // abilityId, which selects the per-phase action budget and makes UntilAbilityEnd
                // invalid.
                ValidateVersion4Actions(phase.Actions, phasePath + ".actions", phase.Id, null,
                    false, actionIds, modifierIds, issues, ref reversibleModifiers);
                ValidateVersion4Actions(phase.ExitActions, phasePath + ".exitActions", phase.Id, null,
                    true, actionIds, modifierIds, issues, ref reversibleModifiers);

                IReadOnlyList<BossAbilityDefinition> phaseAbilities = phase.Abilities ?? Array.Empty<BossAbilityDefinition>();
                for (int abilityIndex = 0; abilityIndex < Math.Min(phaseAbilities.Count, MaximumAbilitiesPerPhase);
                    abilityIndex++)
                {
                    ValidateVersion4Ability(phaseAbilities[abilityIndex],
                        phasePath + ".abilities[" + abilityIndex + "]", phase.Id, abilityIds, actionIds,
                        modifierIds, issues, ref totalConditionNodes, ref reversibleModifiers);
                }
            }

            // The counter includes every reversible stat modifier in global abilities, phase
            // actions, exit actions and phase abilities.
            if (reversibleModifiers > MaximumActiveModifiers)
            {
                AddIssue(issues, "modifier.budget_exceeded", "phases",
                    $"A boss may declare at most {MaximumActiveModifiers} reversible stat modifiers; this definition declares {reversibleModifiers}.");
            }
        }

        /// <summary>
        /// Applies the same mode and duration rules as ValidateVanillaIntegration, but as coded
        /// issues with field paths.
        /// </summary>
        private static void ValidateVersion4VanillaIntegration(BossVanillaIntegrationDefinition integration,
            ICollection<BossValidationIssue> issues)
        {
            if (integration == null)
            {
                AddIssue(issues, "vanilla.missing_definition", "vanillaIntegration",
                    "VanillaIntegration cannot be null.");
                return;
            }

            if (!Enum.IsDefined(typeof(BossVanillaMode), integration.Mode))
            {
                AddIssue(issues, "vanilla.invalid_mode", "vanillaIntegration.mode",
                    "VanillaIntegration Mode is not supported.");
                return;
            }

            if (integration.Mode == BossVanillaMode.TemplateDefault)
            {
                if (integration.DurationSeconds.HasValue)
                {
                    AddIssue(issues, "vanilla.unused_duration", "vanillaIntegration.durationSeconds",
                        "DurationSeconds must be null when Mode is TemplateDefault.");
                }

                return;
            }

            if (!integration.DurationSeconds.HasValue)
            {
                AddIssue(issues, "vanilla.duration_required", "vanillaIntegration.durationSeconds",
                    "DurationSeconds is required for VanillaMiniBoss and VanillaBoss modes.");
            }
            else if (!IsFinite(integration.DurationSeconds.Value) ||
                     integration.DurationSeconds.Value < MinimumVanillaBossDuration ||
                     integration.DurationSeconds.Value > MaximumVanillaBossDuration)
            {
                AddIssue(issues, "vanilla.invalid_duration", "vanillaIntegration.durationSeconds",
                    $"DurationSeconds must be finite and between {MinimumVanillaBossDuration} and {MaximumVanillaBossDuration}.");
            }
        }

        /// <summary>
        /// Null abilities are skipped because the legacy pass reports them.
        /// </summary>
        private static void ValidateVersion4Ability(BossAbilityDefinition ability, string path,
            string phaseId, ISet<string> abilityIds, ISet<string> actionIds, ISet<string> modifierIds,
            ICollection<BossValidationIssue> issues, ref int totalConditionNodes, ref int reversibleModifiers)
        {
            if (ability == null)
            {
                return;
            }

            // An undefined rearm policy is rejected whatever the trigger.
            if (!Enum.IsDefined(typeof(BossReactiveRearmPolicy), ability.ReactiveRearmPolicy))
            {
                AddIssue(issues, "reactive.unsupported_rearm_policy", path + ".reactiveRearmPolicy",
                    "Ability '" + ability.Id + "' ReactiveRearmPolicy is not supported.");
            }

            if (ability.Trigger == BossAbilityTrigger.Reactive && ability.Condition == null)
            {
                AddIssue(issues, "reactive.missing_condition", path + ".condition",
                    "Reactive ability '" + ability.Id + "' requires a Condition.");
            }

            // Non-reactive abilities must keep the default InitialTruePhaseEnter, so the policy
            // cannot be set where it would not apply.
            if (ability.Trigger != BossAbilityTrigger.Reactive &&
                ability.ReactiveRearmPolicy != BossReactiveRearmPolicy.InitialTruePhaseEnter)
            {
                AddIssue(issues, "reactive.invalid_rearm_context", path + ".reactiveRearmPolicy",
                    "Ability '" + ability.Id + "' may only change ReactiveRearmPolicy when Trigger is Reactive.");
            }

            // A condition is validated whenever one is present, not only for Reactive abilities.
            if (ability.Condition != null)
            {
                int localNodes = 0;
                // Each ability root gets a fresh recursion stack and node count, while
                // totalConditionNodes carries across abilities for the per-definition budget.
                var recursionStack = new HashSet<BossConditionDefinition>(ConditionReferenceComparer.Instance);
                ValidateCondition(ability.Condition, path + ".condition", ability.Id, abilityIds, issues, 0, recursionStack,
                    ref localNodes, ref totalConditionNodes);
            }

            ValidateVersion4Actions(ability.Actions, path + ".actions", phaseId, ability.Id, false,
                actionIds, modifierIds, issues, ref reversibleModifiers);
        }

        /// <summary>
        /// A null list returns quietly because callers report null collections themselves.
        /// </summary>
        private static void ValidateVersion4Actions(IReadOnlyList<BossActionDefinition> actions, string path,
            string phaseId, string abilityId, bool isExit, ISet<string> actionIds, ISet<string> modifierIds,
            ICollection<BossValidationIssue> issues, ref int reversibleModifiers)
        {
            if (actions == null)
            {
                return;
            }

            // A null abilityId marks phase or exit actions, which use the per-phase budget.
            // Ability actions use the per-ability budget, both currently 32.
            int budget = abilityId == null ? MaximumActionsPerPhase : MaximumActionsPerAbility;
            for (int actionIndex = 0; actionIndex < Math.Min(actions.Count, budget); actionIndex++)
            {
                BossActionDefinition action = actions[actionIndex];
                if (action == null)
                {
                    continue;
                }

                string actionPath = path + "[" + actionIndex + "]";
                // An action Id is optional. When present it must be a safe token not used by any
                // other action in the definition.
                if (!string.IsNullOrEmpty(action.Id))
                {
                    if (!EncounterContractValidation.IsSafeToken(action.Id, MaximumActionIdLength))
                    {
                        AddIssue(issues, "action.invalid_id", actionPath + ".id",
                            $"Action Id must be empty or a normalized token no longer than {MaximumActionIdLength} characters.");
                    }
                    else if (!actionIds.Add(action.Id))
                    {
                        AddIssue(issues, "action.duplicate_id", actionPath + ".id",
                            "Duplicate action Id '" + action.Id + "'.");
                    }
                }

                // Exit actions are not passed through ValidateAction by the legacy pass, so they
                // get that check here with isAbilityAction = false. Ability-only actions such as
                // AreaDamageAction are therefore rejected in ExitActions.
                if (isExit)
                {
                    var exitIssues = new List<string>();
                    // The minion total from this call is discarded because ValidateLegacyMessages
                    // already added exit-action minion ceilings.
                    long ignored = 0;
                    ValidateAction(action, actionPath, exitIssues, ref ignored, false);
                    foreach (string exitIssue in exitIssues)
                    {
                        AddIssue(issues, "phase.invalid_exit_action", actionPath, exitIssue);
                    }
                }

                // ValidateAction has already bounded this action's multiplier values. The checks
                // here cover lifetime, identity, duration and scope.
                if (action is StatMultiplierAction statAction)
                {
                    if (!Enum.IsDefined(typeof(BossModifierLifetime), statAction.Lifetime))
                    {
                        AddIssue(issues, "modifier.unsupported_lifetime", actionPath + ".lifetime",
                            "Stat modifier Lifetime is not supported.");
                    }

                    // Only Permanent modifiers are one-way. Every other lifetime must be undone
                    // later, so it needs a ModifierId and counts toward MaximumActiveModifiers.
                    bool reversible = statAction.Lifetime != BossModifierLifetime.Permanent;
                    // A reversible modifier with all five multipliers null would change nothing,
                    // so it is reported as empty.
                    if (reversible && statAction.DamageMultiplier == null && statAction.MovementSpeedMultiplier == null &&
                        statAction.AttackCooldownMultiplier == null && statAction.DashForceMultiplier == null &&
                        statAction.DashIntervalMultiplier == null)
                    {
                        AddIssue(issues, "modifier.empty", actionPath,
                            "A reversible stat modifier must change at least one supported multiplier.");
                    }
                    // Branch order matters. A reversible modifier with a bad or missing ID gets
                    // missing_id. invalid_id can only be reached by a Permanent modifier that
                    // still supplies an ID. The duplicate check runs only once the ID is known to
                    // be valid.
                    if (reversible && !EncounterContractValidation.IsSafeToken(
                        statAction.ModifierId, MaximumModifierIdLength))
                    {
                        AddIssue(issues, "modifier.missing_id", actionPath + ".modifierId",
                            $"A reversible stat modifier requires a normalized ModifierId no longer than {MaximumModifierIdLength} characters.");
                    }
                    else if (!string.IsNullOrEmpty(statAction.ModifierId) &&
                             !EncounterContractValidation.IsSafeToken(statAction.ModifierId, MaximumModifierIdLength))
                    {
                        AddIssue(issues, "modifier.invalid_id", actionPath + ".modifierId",
                            $"ModifierId must be empty or a normalized token no longer than {MaximumModifierIdLength} characters.");
                    }
                    else if (!string.IsNullOrEmpty(statAction.ModifierId) && !modifierIds.Add(statAction.ModifierId))
                    {
                        AddIssue(issues, "modifier.duplicate_id", actionPath + ".modifierId",
                            "Duplicate stat ModifierId '" + statAction.ModifierId + "'.");
                    }

                    // Counted even when its Id is invalid or duplicated, so the budget reflects
                    // every reversible modifier that was written.
                    if (reversible)
                    {
                        reversibleModifiers++;
                    }

                    // For example, Timed with 5 s passes, Timed with 0 fails, and UntilPhaseExit
                    // with 5 fails because only Timed may carry a duration.
                    if (!IsDuration(statAction.DurationSeconds) ||
                        (statAction.Lifetime == BossModifierLifetime.Timed && statAction.DurationSeconds <= 0f) ||
                        (statAction.Lifetime != BossModifierLifetime.Timed && statAction.DurationSeconds != 0f))
                    {
                        AddIssue(issues, "modifier.invalid_duration", actionPath + ".durationSeconds",
                            "DurationSeconds must be positive only for a Timed modifier and zero for every other lifetime.");
                    }

                    // UntilPhaseExit needs an owning phase and cannot start from ExitActions. A
                    // global ability has a null phaseId, so it fails as well.
                    if (statAction.Lifetime == BossModifierLifetime.UntilPhaseExit && (phaseId == null || isExit))
                    {
                        AddIssue(issues, "modifier.invalid_phase_scope", actionPath + ".lifetime",
                            "UntilPhaseExit must execute while an owning phase is active, not from a global ability or ExitActions.");
                    }

                    // UntilAbilityEnd is rejected in phase actions and exit actions, where
                    // abilityId is null.
                    if (statAction.Lifetime == BossModifierLifetime.UntilAbilityEnd && abilityId == null)
                    {
                        AddIssue(issues, "modifier.invalid_ability_scope", actionPath + ".lifetime",
                            "UntilAbilityEnd must belong to an ability.");
                    }
                }

                if (action is SpawnMinionsAction minionAction)
                {
                    // Minion placements may be boss-relative because the boss exists when the
                    // action runs. Body clearance stays disallowed here.
                    ValidatePlacement(minionAction.Placement, actionPath + ".placement", issues,
                        allowBossRelative: true);
                    ValidateFormation(minionAction.Formation, minionAction.Count,
                        actionPath + ".formation", issues);
                    // Exit actions cannot spawn minions that despawn on phase exit.
                    if (isExit && minionAction.CleanupPolicy == MinionCleanupPolicy.DespawnOnPhaseExit)
                    {
                        AddIssue(issues, "phase.invalid_exit_cleanup", actionPath + ".cleanupPolicy",
                            "ExitActions cannot spawn minions with DespawnOnPhaseExit cleanup.");
                    }
                }
            }
        }

        /// <summary>
        /// Walks one ability's condition tree depth first. localNodes counts nodes under this
        /// ability root and totalNodes counts across the definition. Both are incremented on every
        /// visit, so a shared instance reached by two branches counts twice.
        /// </summary>
        private static void ValidateCondition(BossConditionDefinition condition, string path,
            string ownerAbilityId, ISet<string> abilityIds, ICollection<BossValidationIssue> issues, int depth,
            ISet<BossConditionDefinition> recursionStack, ref int localNodes, ref int totalNodes)
        {
            // The depth check comes before counting, so nodes deeper than 8 levels below the root
            // are reported but neither counted nor expanded.
            if (depth > MaximumConditionNestingDepth)
            {
                AddIssue(issues, "condition.depth_exceeded", path,
                    $"Condition exceeds maximum nesting depth {MaximumConditionNestingDepth}.");
                return;
            }

            // A condition instance is expanded once on the current recursion path. An ordinary duplicate branch is
            // not a cycle; a node that appears below itself is rejected.
            if (!recursionStack.Add(condition))
            {
                AddIssue(issues, "condition.reference_cycle", path,
                    "Condition graph contains a reference cycle.");
                return;
            }

            // Budgets are charged only after the node has passed the depth and cycle checks.
            localNodes++;
            totalNodes++;
            // Testing for equality with limit + 1 reports each budget exactly once, on the first
            // node past it, instead of once for every later node.
            if (localNodes == MaximumConditionNodesPerAbility + 1)
            {
                AddIssue(issues, "condition.ability_budget_exceeded", path,
                    $"Ability '{ownerAbilityId}' condition graph exceeds {MaximumConditionNodesPerAbility} nodes.");
            }

            if (totalNodes == MaximumConditionNodesPerDefinition + 1)
            {
                AddIssue(issues, "condition.definition_budget_exceeded", path,
                    $"Boss condition graphs exceed {MaximumConditionNodesPerDefinition} total nodes.");
            }

            // The node leaves the stack here by hand, because this return comes before the
            // try/finally that would otherwise remove it.
            if (localNodes > MaximumConditionNodesPerAbility || totalNodes > MaximumConditionNodesPerDefinition)
            {
                // Enumerate no additional authored structure after the node budget has been exceeded.
                recursionStack.Remove(condition);
                return;
            }

            // The finally block removes the node from the stack after its children are checked, so
            // a sibling branch may reuse the same instance without it being seen as a cycle.
            try
            {
                switch (condition)
                {
                    case BossHealthConditionDefinition health:
                        ValidateComparison(health.Comparison, path, issues);
                        // The health fraction is inclusive of both 0 and 1.
                        if (!IsFinite(health.HealthFraction) || health.HealthFraction < 0f || health.HealthFraction > 1f)
                        {
                            AddIssue(issues, "condition.invalid_threshold", path + ".healthFraction",
                                "HealthFraction must be between 0 and 1.");
                        }
                        break;
                    case BossDamageTakenConditionDefinition damage:
                        ValidateComparison(damage.Comparison, path, issues);
                        // A damage threshold of 0 is accepted, up to MaximumAreaDamage.
                        if (damage.Damage < 0 || damage.Damage > MaximumAreaDamage)
                        {
                            AddIssue(issues, "condition.invalid_threshold", path + ".damage",
                                $"Damage threshold must be between 0 and {MaximumAreaDamage}.");
                        }
                        ValidateConditionScope(damage.Scope, damage.WindowSeconds, path, issues);
                        break;
                    case BossPlayerDistanceConditionDefinition distance:
                        ValidateComparison(distance.Comparison, path, issues);
                        if (!IsFinite(distance.Distance) || distance.Distance < 0f ||
                            distance.Distance > MaximumAbilityRange)
                        {
                            AddIssue(issues, "condition.invalid_distance", path + ".distance",
                                $"Player distance must be between 0 and {MaximumAbilityRange}.");
                        }
                        // At least one player is required, and at most 64.
                        if (distance.RequiredPlayerCount <= 0 ||
                            distance.RequiredPlayerCount > MaximumConditionPlayerCount)
                        {
                            AddIssue(issues, "condition.invalid_player_count", path + ".requiredPlayerCount",
                                $"RequiredPlayerCount must be between 1 and {MaximumConditionPlayerCount}.");
                        }
                        break;
                    case BossMinionCountConditionDefinition minions:
                        ValidateComparison(minions.Comparison, path, issues);
                        ValidateOptionalGroup(minions.GroupId, path, issues);
                        // A minion count of 0 is accepted, for example to test that no minions are
                        // alive. The cap is the encounter budget limit of 256.
                        if (minions.Count < 0 || minions.Count > MaximumOwnedMinionBudget)
                        {
                            AddIssue(issues, "condition.invalid_count", path + ".count",
                                $"Minion Count must be between 0 and {MaximumOwnedMinionBudget}.");
                        }
                        break;
                    case BossMinionDefeatedConditionDefinition defeated:
                        ValidateComparison(defeated.Comparison, path, issues);
                        ValidateOptionalGroup(defeated.GroupId, path, issues);
                        // The count must be at least 1, unlike the alive-count condition above.
                        if (defeated.Count <= 0 || defeated.Count > MaximumConditionCounter)
                        {
                            AddIssue(issues, "condition.invalid_count", path + ".count",
                                $"Minion defeated Count must be between 1 and {MaximumConditionCounter}.");
                        }
                        ValidateConditionScope(defeated.Scope, defeated.WindowSeconds, path, issues);
                        break;
                    case BossAbilityCompletedConditionDefinition completed:
                        ValidateComparison(completed.Comparison, path, issues);
                        // The checks run in order: the Id must be a safe token, then it must be in
                        // the set gathered by ValidateVersion4, then it must not be the owning
                        // ability's own Id. Only the first failure is reported.
                        if (!EncounterContractValidation.IsSafeToken(completed.AbilityId, MaximumAbilityIdLength))
                        {
                            AddIssue(issues, "condition.invalid_ability_reference", path + ".abilityId",
                                "AbilityId is invalid.");
                        }
                        else if (!abilityIds.Contains(completed.AbilityId))
                        {
                            AddIssue(issues, "condition.unknown_ability_reference", path + ".abilityId",
                                "AbilityId '" + completed.AbilityId + "' does not reference a declared ability.");
                        }
                        else if (string.Equals(completed.AbilityId, ownerAbilityId, StringComparison.Ordinal))
                        {
                            AddIssue(issues, "condition.self_ability_reference", path + ".abilityId",
                                "Reactive ability '" + ownerAbilityId + "' cannot bootstrap from its own completion.");
                        }
                        // The count must be at least 1, and up to MaximumConditionCounter.
                        if (completed.Count <= 0 || completed.Count > MaximumConditionCounter)
                        {
                            AddIssue(issues, "condition.invalid_count", path + ".count",
                                $"Ability completion Count must be between 1 and {MaximumConditionCounter}.");
                        }
                        ValidateConditionScope(completed.Scope, completed.WindowSeconds, path, issues);
                        break;
                    case BossTimeInPhaseConditionDefinition time:
                        ValidateComparison(time.Comparison, path, issues);
                        if (!IsDuration(time.Seconds))
                        {
                            AddIssue(issues, "condition.invalid_duration", path + ".seconds",
                                $"Time-in-phase Seconds must be between 0 and {MaximumAbilityDuration}.");
                        }
                        break;
                    case BossHookedConditionDefinition hooked:
                        // A null RequiredState is accepted. Only an authored state must be
                        // defined.
                        if (hooked.RequiredState != null &&
                            !Enum.IsDefined(typeof(BossHookLifecycleState), hooked.RequiredState.Value))
                        {
                            AddIssue(issues, "condition.invalid_hook_state", path + ".requiredState",
                                "Required hook state is not supported.");
                        }

                        // A duration outside 0 to 3600 is reported first. Only a valid duration is
                        // then tested against the Unhooked rule, where any nonzero value fails.
                        if (!IsDuration(hooked.MinimumContinuousSeconds))
                        {
                            AddIssue(issues, "condition.invalid_duration", path + ".minimumContinuousSeconds",
                                $"MinimumContinuousSeconds must be between 0 and {MaximumAbilityDuration}.");
                        }
                        else if (hooked.RequiredState == BossHookLifecycleState.Unhooked && hooked.MinimumContinuousSeconds != 0f)
                        {
                            AddIssue(issues, "condition.invalid_hook_duration_context", path + ".minimumContinuousSeconds",
                                "An Unhooked condition cannot require continuous active-hook time.");
                        }
                        break;
                    // All and Any share one child routine, which advances the depth by one.
                    case BossAllConditionDefinition all:
                        ValidateConditionChildren(all.Conditions, path, ownerAbilityId, abilityIds, issues,
                            depth, recursionStack, ref localNodes, ref totalNodes);
                        break;
                    case BossAnyConditionDefinition any:
                        ValidateConditionChildren(any.Conditions, path, ownerAbilityId, abilityIds, issues,
                            depth, recursionStack, ref localNodes, ref totalNodes);
                        break;
                    case BossNotConditionDefinition not:
                        if (not.Condition == null)
                        {
                            AddIssue(issues, "condition.missing_child", path + ".condition",
                                "Not condition requires one child Condition.");
                        }
                        else
                        {
                            // The single Not child is checked one level deeper, the same as a
                            // composite child.
                            ValidateCondition(not.Condition, path + ".condition", ownerAbilityId, abilityIds, issues, depth + 1, recursionStack,
                                ref localNodes, ref totalNodes);
                        }
                        break;
                    // Unknown condition subclasses are rejected, so only the types handled above
                    // can pass.
                    default:
                        AddIssue(issues, "condition.unsupported_type", path,
                            "Condition type '" + condition.GetType().FullName + "' is not in the built-in whitelist.");
                        break;
                }
            }
            finally
            {
                recursionStack.Remove(condition);
            }
        }

        /// <summary>
        /// A composite must have 1 to 16 children. Each non-null child is validated at depth + 1
        /// with the same stack and counters.
        /// </summary>
        private static void ValidateConditionChildren(IReadOnlyList<BossConditionDefinition> children, string path,
            string ownerAbilityId, ISet<string> abilityIds, ICollection<BossValidationIssue> issues, int depth,
            ISet<BossConditionDefinition> recursionStack, ref int localNodes, ref int totalNodes)
        {
            if (children == null)
            {
                AddIssue(issues, "condition.missing_children", path + ".conditions",
                    "Composite condition has a null Conditions collection.");
                return;
            }

            // Both an empty list and an over-long list are reported. The loop below still inspects
            // up to the first 16 children.
            if (children.Count == 0 || children.Count > MaximumConditionChildren)
            {
                AddIssue(issues, "condition.invalid_child_count", path + ".conditions",
                    $"Composite condition requires between 1 and {MaximumConditionChildren} children.");
            }

            // Null children are reported one by one and skipped, so the other children are still
            // validated.
            for (int index = 0; index < Math.Min(children.Count, MaximumConditionChildren); index++)
            {
                if (children[index] == null)
                {
                    AddIssue(issues, "condition.null_child", path + ".conditions[" + index + "]",
                        "Composite condition contains a null child.");
                    continue;
                }

                ValidateCondition(children[index], path + ".conditions[" + index + "]", ownerAbilityId, abilityIds, issues, depth + 1, recursionStack,
                    ref localNodes, ref totalNodes);
            }
        }

        /// <summary>
        /// Only defined enum values are accepted. The comparison is not otherwise checked against
        /// the threshold.
        /// </summary>
        private static void ValidateComparison(BossNumericComparison value, string path,
            ICollection<BossValidationIssue> issues)
        {
            if (!Enum.IsDefined(typeof(BossNumericComparison), value))
            {
                AddIssue(issues, "condition.unsupported_comparison", path + ".comparison",
                    "Numeric comparison is not supported.");
            }
        }

        /// <summary>
        /// RollingWindow needs a positive window, and every other scope needs exactly 0. For
        /// example, RollingWindow with 10 passes, RollingWindow with 0 fails, and any other scope
        /// with 3 fails.
        /// </summary>
        private static void ValidateConditionScope(BossConditionScope scope, float windowSeconds, string path,
            ICollection<BossValidationIssue> issues)
        {
            if (!Enum.IsDefined(typeof(BossConditionScope), scope))
            {
                AddIssue(issues, "condition.unsupported_scope", path + ".scope", "Condition scope is not supported.");
            }

            if (!IsDuration(windowSeconds) ||
                (scope == BossConditionScope.RollingWindow && windowSeconds <= 0f) ||
                (scope != BossConditionScope.RollingWindow && windowSeconds != 0f))
            {
                AddIssue(issues, "condition.invalid_window", path + ".windowSeconds",
                    "WindowSeconds must be positive only for RollingWindow and zero otherwise.");
            }
        }

        /// <summary>
        /// Null means "no group filter". An authored GroupId must be a safe token.
        /// </summary>
        private static void ValidateOptionalGroup(string groupId, string path, ICollection<BossValidationIssue> issues)
        {
            if (groupId != null && !EncounterContractValidation.IsSafeToken(groupId, MaximumMinionGroupIdLength))
            {
                AddIssue(issues, "condition.invalid_group_id", path + ".groupId",
                    $"GroupId must be null or a normalized token no longer than {MaximumMinionGroupIdLength} characters.");
            }
        }

        /// <summary>
        /// Compares an action's active duration with the resolve phase of the ability's timeline.
        /// Only AreaDamageAction and ForceAction carry a duration here, and every other action maps
        /// to 0 and is skipped.
        /// </summary>
        private static void ValidateAbilityActionTimeline(string abilityId,
            BossActionDefinition action, BossAbilityTimelineDefinition timeline, ICollection<string> errors)
        {
            // Long-running active work must stay within the ability's resolve window.
            float actionDuration = action switch
            {
                AreaDamageAction damage => damage.DurationSeconds,
                ForceAction force => force.DurationSeconds,
                _ => 0f
            };

            // For example, ResolveDurationSeconds 2 with an AreaDamageAction lasting 3 fails,
            // while a one-shot action with duration 0 is never compared.
            if (actionDuration > 0f && IsFinite(actionDuration) && IsFinite(timeline.ResolveDurationSeconds) &&
                actionDuration > timeline.ResolveDurationSeconds)
            {
                errors.Add($"Ability '{abilityId}' action DurationSeconds ({actionDuration}) cannot exceed its ResolveDurationSeconds ({timeline.ResolveDurationSeconds}).");
            }
        }

        /// <summary>
        /// Telegraph, resolve and recovery durations must each be finite and within 0 to 3600. One
        /// message covers all three.
        /// </summary>
        private static void ValidateTimeline(string abilityId, BossAbilityTimelineDefinition timeline, ICollection<string> errors)
        {
            if (timeline == null)
            {
                errors.Add("Ability '" + abilityId + "' Timeline cannot be null.");
                return;
            }

            if (!IsDuration(timeline.TelegraphDurationSeconds) || !IsDuration(timeline.ResolveDurationSeconds) ||
                !IsDuration(timeline.RecoveryDurationSeconds))
            {
                errors.Add($"Ability '{abilityId}' timeline durations must be finite values between 0 and {MaximumAbilityDuration}.");
            }
        }

        private static void ValidateTargetSelector(string abilityId, BossTargetSelectorDefinition selector, ICollection<string> errors)
        {
            if (selector == null)
            {
                errors.Add("Ability '" + abilityId + "' TargetSelector cannot be null.");
                return;
            }

            if (!Enum.IsDefined(typeof(BossTargetSelectorKind), selector.Kind))
            {
                errors.Add("Ability '" + abilityId + "' TargetSelector Kind is not supported.");
            }

            // A maximum range of 0 is accepted, and the upper bound is MaximumAbilityRange.
            if (!IsFinite(selector.MaximumRange) || selector.MaximumRange < 0f || selector.MaximumRange > MaximumAbilityRange)
            {
                errors.Add($"Ability '{abilityId}' target MaximumRange must be between 0 and {MaximumAbilityRange}.");
            }

            if (!IsDuration(selector.LockBeforeResolveSeconds))
            {
                errors.Add($"Ability '{abilityId}' target LockBeforeResolveSeconds must be between 0 and {MaximumAbilityDuration}.");
            }
            // A target locked at telegraph time cannot also carry a later lock delay. For example,
            // LockPositionAtTelegraph with a delay of 0.5 fails.
            if (selector.LockPositionAtTelegraph && selector.LockBeforeResolveSeconds > 0f)
            {
                errors.Add("Ability '" + abilityId + "' cannot set LockBeforeResolveSeconds while LockPositionAtTelegraph is true.");
            }
        }

        private static void ValidateGeometry(string abilityId, BossAbilityGeometryDefinition geometry, ICollection<string> errors)
        {
            if (geometry == null)
            {
                errors.Add("Ability '" + abilityId + "' Geometry cannot be null.");
                return;
            }

            // The geometry offset is bounded per axis by MaximumSpawnRadius.
            if (!IsFinite(geometry.LocalOffset) || !IsWithinMagnitude(geometry.LocalOffset, MaximumSpawnRadius))
            {
                errors.Add($"Ability '{abilityId}' geometry LocalOffset must be finite and bounded by {MaximumSpawnRadius}.");
            }

            switch (geometry)
            {
                case CircleGeometryDefinition circle:
                    ValidatePositiveExtent(circle.Radius, "circle Radius", abilityId, errors);
                    break;
                case RingGeometryDefinition ring:
                    // The inner radius may be 0, but the outer radius must be strictly larger and
                    // at most 1000. For example, 2 and 2 fails, while 0 and 5 passes.
                    if (!IsFinite(ring.InnerRadius) || !IsFinite(ring.OuterRadius) || ring.InnerRadius < 0f ||
                        ring.OuterRadius <= ring.InnerRadius || ring.OuterRadius > MaximumSpawnRadius)
                    {
                        errors.Add($"Ability '{abilityId}' ring radii must be finite, ordered and no larger than {MaximumSpawnRadius}.");
                    }
                    break;
                case LineGeometryDefinition line:
                    ValidatePositiveExtent(line.Length, "line Length", abilityId, errors);
                    ValidatePositiveExtent(line.Width, "line Width", abilityId, errors);
                    break;
                case ConeGeometryDefinition cone:
                    ValidatePositiveExtent(cone.Radius, "cone Radius", abilityId, errors);
                    // The cone angle excludes 0 and includes 360.
                    if (!IsFinite(cone.AngleDegrees) || cone.AngleDegrees <= 0f || cone.AngleDegrees > 360f)
                    {
                        errors.Add("Ability '" + abilityId + "' cone AngleDegrees must be between 0 (exclusive) and 360.");
                    }
                    break;
                // Unknown geometry subclasses are rejected, so only the four types above can pass.
                default:
                    errors.Add("Geometry type '" + geometry.GetType().FullName + "' is not in the built-in geometry whitelist.");
                    break;
            }
        }

        /// <summary>
        /// Positive extents exclude 0 and must be at most MaximumGeometryExtent (1000).
        /// </summary>
        private static void ValidatePositiveExtent(float value, string name, string abilityId, ICollection<string> errors)
        {
            if (!IsFinite(value) || value <= 0f || value > MaximumGeometryExtent)
            {
                errors.Add($"Ability '{abilityId}' {name} must be between 0 (exclusive) and {MaximumGeometryExtent}.");
            }
        }

        private static void ValidateTelegraph(string abilityId, BossTelegraphDefinition telegraph, ICollection<string> errors)
        {
            if (telegraph == null)
            {
                errors.Add("Ability '" + abilityId + "' Telegraph cannot be null.");
                return;
            }

            // Only finiteness of the color channels is checked, not their range.
            if (!IsFinite(telegraph.Color) || !IsFinite(telegraph.BorderColor))
            {
                errors.Add("Ability '" + abilityId + "' telegraph colors must contain finite values.");
            }

            if (!IsFinite(telegraph.BorderWidth) || telegraph.BorderWidth < 0f || telegraph.BorderWidth > MaximumGeometryExtent)
            {
                errors.Add("Ability '" + abilityId + "' telegraph BorderWidth is invalid.");
            }

            // PulseFrequency uses a fixed 0 to 100 bound instead of a named constant.
            if (!IsFinite(telegraph.PulseFrequency) || telegraph.PulseFrequency < 0f || telegraph.PulseFrequency > 100f)
            {
                errors.Add("Ability '" + abilityId + "' telegraph PulseFrequency must be between 0 and 100.");
            }

            if (!IsFinite(telegraph.AudioVolume) || telegraph.AudioVolume < 0f || telegraph.AudioVolume > MaximumAudioVolume)
            {
                errors.Add($"Ability '{abilityId}' telegraph AudioVolume must be between 0 and {MaximumAudioVolume}.");
            }
        }

        /// <summary>
        /// isAbilityAction tells apart actions inside BossAbilityDefinition.Actions from phase
        /// actions and exit actions, which decides whether damage, force, dash, persistent visuals
        /// and geometry anchors are allowed.
        /// </summary>
        private static void ValidateAction(BossActionDefinition action, string phaseId, ICollection<string> errors, ref long declaredActiveMinions, bool isAbilityAction)
        {
            if (action == null)
            {
                errors.Add("Phase '" + phaseId + "' contains a null action.");
                return;
            }

            switch (action)
            {
                case StatMultiplierAction stats:
                    // Null means unchanged; an authored value is constrained to the multiplier range.
                    ValidateMultiplier(stats.DamageMultiplier, "phase damage multiplier", errors);
                    ValidateMultiplier(stats.MovementSpeedMultiplier, "phase movement multiplier", errors);
                    ValidateMultiplier(stats.AttackCooldownMultiplier, "phase cooldown multiplier", errors);
                    ValidateMultiplier(stats.DashForceMultiplier, "phase dash force multiplier", errors);
                    ValidateMultiplier(stats.DashIntervalMultiplier, "phase dash interval multiplier", errors);
                    break;
                case SpawnMinionsAction minions:
                    // The two null-or-whitespace tests must differ: if both names are empty or
                    // both are set, the results are equal and the action is rejected.
                    if (string.IsNullOrWhiteSpace(minions.TemplateName) == string.IsNullOrWhiteSpace(minions.RegisteredBossId))
                    {
                        errors.Add("SpawnMinionsAction requires exactly one of TemplateName or RegisteredBossId.");
                    }

                    if (!string.IsNullOrWhiteSpace(minions.RegisteredBossId) && !IsValidBossId(minions.RegisteredBossId))
                    {
                        errors.Add("SpawnMinionsAction RegisteredBossId must be a normalized namespaced boss ID.");
                    }

                    // Count and MaxAliveFromThisAction must both be positive, and the radius must
                    // be finite and non-negative. The radius cap is tested only when these pass,
                    // so a NaN radius gives one message.
                    if (minions.Count <= 0 || minions.MaxAliveFromThisAction <= 0 || !IsFinite(minions.SpawnRadius) ||
                        minions.SpawnRadius < 0f)
                    {
                        errors.Add("SpawnMinionsAction count/max must be positive and radius must be finite and non-negative.");
                    }
                    else if (minions.SpawnRadius > MaximumSpawnRadius)
                    {
                        errors.Add($"SpawnMinionsAction radius cannot exceed {MaximumSpawnRadius}.");
                    }

                    // These bounds are declarative ceilings for one action.
                    if (minions.Count > MaximumMinionsPerAction || minions.MaxAliveFromThisAction > MaximumMinionsPerAction)
                    {
                        errors.Add($"SpawnMinionsAction count/max cannot exceed {MaximumMinionsPerAction}.");
                    }

                    // The positive ceiling is added even when it is above 32, so an over-sized
                    // action also pushes the definition-wide total up.
                    if (minions.MaxAliveFromThisAction > 0)
                    {
                        declaredActiveMinions = SaturatingAdd(declaredActiveMinions,
                            minions.MaxAliveFromThisAction);
                    }

                    // GroupId is required here, unlike the optional group filter in minion
                    // conditions, so null or empty fails.
                    if (!EncounterContractValidation.IsSafeToken(minions.GroupId, MaximumMinionGroupIdLength))
                    {
                        errors.Add($"SpawnMinionsAction GroupId must be normalized, control-free and no longer than {MaximumMinionGroupIdLength} characters.");
                    }

                    if (!Enum.IsDefined(typeof(MinionCleanupPolicy), minions.CleanupPolicy))
                    {
                        errors.Add("SpawnMinionsAction CleanupPolicy is not supported.");
                    }

                    if (!IsFinite(minions.LifetimeSeconds) || minions.LifetimeSeconds < 0f || minions.LifetimeSeconds > MaximumAbilityDuration)
                    {
                        errors.Add($"SpawnMinionsAction LifetimeSeconds must be between 0 and {MaximumAbilityDuration}.");
                    }
                    break;
                case ToggleVisualNodeAction toggle:
                    // The path must not be blank, over-long, start with '/' or contain "..".
                    if (string.IsNullOrWhiteSpace(toggle.RelativeTransformPath) ||
                        toggle.RelativeTransformPath.Length > MaximumRelativePathLength ||
                        toggle.RelativeTransformPath.StartsWith("/", StringComparison.Ordinal) ||
                        toggle.RelativeTransformPath.Contains(".."))
                    {
                        errors.Add("ToggleVisualNodeAction requires a safe relative transform path.");
                    }

                    // Persistent node toggles are allowed only in phase actions, which includes
                    // exit actions checked through ValidateVersion4Actions.
                    if (isAbilityAction && toggle.Persistent)
                    {
                        errors.Add("Persistent ToggleVisualNodeAction may only be used in phase Actions because ability history is not retained for late join.");
                    }
                    break;
                case SetVisualScaleAction scale:
                    // The scale multiplier uses the same 0.01 to 100 range as the stat
                    // multipliers.
                    if (!IsFinite(scale.ScaleMultiplier) || scale.ScaleMultiplier < MinimumMultiplier ||
                        scale.ScaleMultiplier > MaximumMultiplier)
                    {
                        errors.Add($"Visual scale multiplier must be between {MinimumMultiplier} and {MaximumMultiplier}.");
                    }

                    if (isAbilityAction && scale.Persistent)
                    {
                        errors.Add("Persistent SetVisualScaleAction may only be used in phase Actions because ability history is not retained for late join.");
                    }
                    break;
                case PlayAudioAction audio:
                    // A null clip is reported, and the volume and blend checks still run.
                    if (audio.Clip == null)
                    {
                        errors.Add("PlayAudioAction requires an AudioClip.");
                    }

                    if (!IsFinite(audio.Volume) || audio.Volume < 0f || audio.Volume > MaximumAudioVolume ||
                        !IsFinite(audio.SpatialBlend) || audio.SpatialBlend < 0f || audio.SpatialBlend > 1f)
                    {
                        errors.Add($"Audio volume must be between 0 and {MaximumAudioVolume} and SpatialBlend must be between 0 and 1.");
                    }
                    break;
                case SpawnVisualEffectAction effect:
                    if (effect.Prefab == null)
                    {
                        errors.Add("SpawnVisualEffectAction requires a prefab.");
                    }

                    if (!Enum.IsDefined(typeof(BossVisualEffectAnchor), effect.Anchor))
                    {
                        errors.Add("SpawnVisualEffectAction Anchor is not supported.");
                    }
                    // Outside ability actions only the Center anchor is accepted, because the
                    // other anchors are geometry-relative.
                    if (!isAbilityAction && effect.Anchor != BossVisualEffectAnchor.Center)
                    {
                        errors.Add("Geometry-relative visual effect anchors may only be used inside BossAbilityDefinition.Actions.");
                    }
                    // A geometry-relative effect cannot be parented to the boss, even inside an
                    // ability.
                    if (effect.Anchor != BossVisualEffectAnchor.Center && effect.ParentToBoss)
                    {
                        errors.Add("A geometry-relative visual effect cannot be parented to the boss.");
                    }

                    if (!IsFinite(effect.LocalOffset) || !IsWithinMagnitude(effect.LocalOffset, MaximumVisualOffset))
                    {
                        errors.Add($"Visual effect LocalOffset must be finite and within {MaximumVisualOffset} units per axis.");
                    }

                    if (!IsFinite(effect.LocalEulerAngles))
                    {
                        errors.Add("Visual effect LocalEulerAngles must contain finite values.");
                    }

                    // Each scale axis must be at least 0.01 and at most 1000, so zero and negative
                    // scales fail.
                    if (!IsFinite(effect.LocalScale) ||
                        effect.LocalScale.x < MinimumMultiplier || effect.LocalScale.y < MinimumMultiplier ||
                        effect.LocalScale.z < MinimumMultiplier || !IsWithinMagnitude(effect.LocalScale, MaximumVisualScale))
                    {
                        errors.Add($"Visual effect LocalScale components must be finite and between {MinimumMultiplier} and {MaximumVisualScale}.");
                    }

                    // The lifetime must be 0 to 300 seconds. A lifetime of 0 passes only when the
                    // effect is parented to the boss.
                    if (!IsFinite(effect.Lifetime) || effect.Lifetime < 0f || effect.Lifetime > MaximumVisualEffectLifetime)
                    {
                        errors.Add($"Visual effect lifetime must be between 0 and {MaximumVisualEffectLifetime} seconds.");
                    }
                    else if (!effect.ParentToBoss && effect.Lifetime <= 0f)
                    {
                        errors.Add("An unparented visual effect requires a positive Lifetime so it cannot leak for the rest of the session.");
                    }
                    break;
                case AreaDamageAction damage:
                    // Damage is rejected outside ability actions, but its remaining fields are
                    // still checked.
                    if (!isAbilityAction)
                    {
                        errors.Add("AreaDamageAction may only be used inside BossAbilityDefinition.Actions.");
                    }

                    if (damage.Damage <= 0 || damage.Damage > MaximumAreaDamage)
                    {
                        errors.Add($"AreaDamageAction Damage must be between 1 and {MaximumAreaDamage}.");
                    }
                    // A duration of 0 is a one-shot hit. A positive duration needs a positive tick
                    // no longer than the duration. For example, 5 s with 1 s ticks passes, 5 s
                    // with 0 fails, and 5 s with 6 s fails.
                    if (!IsDuration(damage.DurationSeconds) || !IsDuration(damage.TickIntervalSeconds) ||
                        ((damage.DurationSeconds > 0f && damage.TickIntervalSeconds <= 0f) ||
                         (damage.TickIntervalSeconds > damage.DurationSeconds && damage.DurationSeconds > 0f)))
                    {
                        errors.Add("AreaDamageAction duration/tick interval must describe a finite bounded one-shot or periodic action.");
                    }

                    // At least one hit per target is required, and at most 1024.
                    if (damage.MaxHitsPerTarget <= 0 || damage.MaxHitsPerTarget > MaximumHitsPerTarget)
                    {
                        errors.Add($"AreaDamageAction MaxHitsPerTarget must be between 1 and {MaximumHitsPerTarget}.");
                    }

                    if (!IsFinite(damage.VerticalTolerance) || damage.VerticalTolerance < 0f || damage.VerticalTolerance > MaximumGeometryExtent)
                    {
                        errors.Add($"AreaDamageAction VerticalTolerance must be between 0 and {MaximumGeometryExtent}.");
                    }
                    break;
                case ForceAction force:
                    if (!isAbilityAction)
                    {
                        errors.Add("ForceAction may only be used inside BossAbilityDefinition.Actions.");
                    }

                    if (!Enum.IsDefined(typeof(BossForceMode), force.Mode))
                    {
                        errors.Add("ForceAction Mode is not supported.");
                    }

                    if (!IsFinite(force.Magnitude) || force.Magnitude < 0f || force.Magnitude > MaximumForceMagnitude)
                    {
                        errors.Add($"ForceAction Magnitude must be between 0 and {MaximumForceMagnitude}.");
                    }

                    if (!IsDuration(force.DurationSeconds))
                    {
                        errors.Add($"ForceAction DurationSeconds must be between 0 and {MaximumAbilityDuration}.");
                    }

                    if (!IsFinite(force.VerticalTolerance) || force.VerticalTolerance < 0f || force.VerticalTolerance > MaximumGeometryExtent)
                    {
                        errors.Add($"ForceAction VerticalTolerance must be between 0 and {MaximumGeometryExtent}.");
                    }

                    // VerticalMultiplier uses a fixed range of -10 to 10, so a negative value is
                    // allowed.
                    if (!IsFinite(force.VerticalMultiplier) || force.VerticalMultiplier < -10f || force.VerticalMultiplier > 10f)
                    {
                        errors.Add("ForceAction VerticalMultiplier must be between -10 and 10.");
                    }

                    if (!IsFinite(force.MaximumVelocityChange) || force.MaximumVelocityChange < 0f || force.MaximumVelocityChange > MaximumVelocityChange)
                    {
                        errors.Add($"ForceAction MaximumVelocityChange must be between 0 and {MaximumVelocityChange}.");
                    }
                    break;
                case DashAction dash:
                    if (!isAbilityAction)
                    {
                        errors.Add("DashAction may only be used inside BossAbilityDefinition.Actions.");
                    }

                    // Impulse and MaximumSpeed must be above 0, while VerticalImpulse may be
                    // negative within ±20.
                    if (!IsFinite(dash.Impulse) || dash.Impulse <= 0f || dash.Impulse > MaximumForceMagnitude)
                    {
                        errors.Add($"DashAction Impulse must be greater than zero and no greater than {MaximumForceMagnitude}.");
                    }

                    if (!IsFinite(dash.VerticalImpulse) || dash.VerticalImpulse < -20f || dash.VerticalImpulse > 20f)
                    {
                        errors.Add("DashAction VerticalImpulse must be between -20 and 20.");
                    }

                    if (!IsFinite(dash.RetainedVelocityFraction) || dash.RetainedVelocityFraction < 0f ||
                        dash.RetainedVelocityFraction > 1f)
                    {
                        errors.Add("DashAction RetainedVelocityFraction must be between 0 and 1.");
                    }

                    if (!IsFinite(dash.MaximumSpeed) || dash.MaximumSpeed <= 0f || dash.MaximumSpeed > MaximumForceMagnitude)
                    {
                        errors.Add($"DashAction MaximumSpeed must be greater than zero and no greater than {MaximumForceMagnitude}.");
                    }

                    if (!IsFinite(dash.MaximumTravelDistance) || dash.MaximumTravelDistance < 0f ||
                        dash.MaximumTravelDistance > MaximumAbilityRange)
                    {
                        errors.Add($"DashAction MaximumTravelDistance must be between 0 and {MaximumAbilityRange}.");
                    }
                    if (!IsFinite(dash.StoppingDistance) || dash.StoppingDistance < 0f ||
                        dash.StoppingDistance > MaximumAbilityRange)
                    {
                        errors.Add($"DashAction StoppingDistance must be between 0 and {MaximumAbilityRange}.");
                    }
                    // A stopping distance needs a positive travel distance, regardless of whether
                    // each value passed its own range check.
                    if (dash.MaximumTravelDistance <= 0f && dash.StoppingDistance > 0f)
                    {
                        errors.Add("DashAction StoppingDistance requires MaximumTravelDistance greater than zero.");
                    }
                    if (!IsFinite(dash.BrakeDurationSeconds) || dash.BrakeDurationSeconds < 0f ||
                        dash.BrakeDurationSeconds > MaximumDashBrakeDuration)
                    {
                        errors.Add($"DashAction BrakeDurationSeconds must be between 0 and {MaximumDashBrakeDuration}.");
                    }
                    // Braking likewise needs a positive travel distance. For example, travel 0
                    // with brake 0.5 fails.
                    if (dash.MaximumTravelDistance <= 0f && dash.BrakeDurationSeconds > 0f)
                    {
                        errors.Add("DashAction BrakeDurationSeconds requires MaximumTravelDistance greater than zero.");
                    }

                    if (!IsFinite(dash.ExitVelocityFraction) || dash.ExitVelocityFraction < 0f || dash.ExitVelocityFraction > 1f)
                    {
                        errors.Add("DashAction ExitVelocityFraction must be between 0 and 1.");
                    }
                    break;
                default:
                    errors.Add("Action type '" + action.GetType().FullName + "' is not in the built-in action whitelist.");
                    break;
            }
        }

        /// <summary>
        /// Returns the worst-case item count for this node and its children, and bumps the shared
        /// node counter. The top-level call uses depth 0.
        /// </summary>
        private static long ValidateReward(BossRewardDefinition reward, ICollection<string> errors,
            int depth, ref int nodes)
        {
            if (reward == null)
            {
                errors.Add("Rewards cannot contain null entries.");
                return 0;
            }

            // Null entries return before counting, so they do not use up the node budget.
            nodes++;
            if (nodes > MaximumRewardNodes)
            {
                // Stop enumerating once the authored graph has already exceeded its declarative ceiling.
                return 0;
            }

            // Depth 0 through 8 is accepted, so up to nine levels of nesting pass.
            if (depth > MaximumRewardNestingDepth)
            {
                errors.Add("Reward nesting exceeds the supported depth.");
                return 0;
            }

            switch (reward)
            {
                case VanillaItemReward item:
                    // Item rewards need a name of 1 to 256 characters, a positive count and a
                    // finite, non-negative radius. The radius cap applies only when these pass.
                    if (string.IsNullOrWhiteSpace(item.ItemName) || item.ItemName.Length > MaximumRewardIdentifierLength ||
                        item.Count <= 0 || !IsFinite(item.SpawnRadius) || item.SpawnRadius < 0f)
                    {
                        errors.Add("VanillaItemReward requires an item name, positive count and finite non-negative radius.");
                    }
                    else if (item.SpawnRadius > MaximumSpawnRadius)
                    {
                        errors.Add($"VanillaItemReward radius cannot exceed {MaximumSpawnRadius}.");
                    }

                    // The per-node item count shares the 64 cap with reward children.
                    if (item.Count > MaximumRewardChildren)
                    {
                        errors.Add($"VanillaItemReward count cannot exceed {MaximumRewardChildren}.");
                    }

                    // An over-sized count is still returned, so the worst-case total reflects it.
                    // A non-positive count contributes 0.
                    return item.Count > 0 ? item.Count : 0;
                case MoneyReward money:
                    if (money.Amount <= 0)
                    {
                        errors.Add("MoneyReward amount must be positive.");
                    }

                    // Money spawns no items, so it adds nothing to the worst-case item total.
                    return 0;
                case MultipleReward multiple:
                    if (multiple.Rewards == null)
                    {
                        errors.Add("MultipleReward Rewards cannot be null; use an empty collection.");
                    }
                    else if (multiple.Rewards.Count == 0)
                    {
                        errors.Add("MultipleReward requires at least one reward.");
                    }
                    else if (multiple.Rewards.Count > MaximumRewardChildren)
                    {
                        errors.Add($"MultipleReward may contain at most {MaximumRewardChildren} rewards.");
                    }

                    // A null list was reported above and yields 0 items. An empty list also yields
                    // 0, because the loop does not run.
                    if (multiple.Rewards == null)
                    {
                        return 0;
                    }

                    long total = 0;
                    // Only the first 64 children are walked, and their worst cases are summed with
                    // saturation.
                    for (int index = 0; index < Math.Min(multiple.Rewards.Count, MaximumRewardChildren); index++)
                    {
                        total = SaturatingAdd(total, ValidateReward(multiple.Rewards[index], errors, depth + 1, ref nodes));
                    }
                    return total;
                case WeightedReward weighted:
                    // Rolls of 0 or fewer are reported. SaturatingMultiply then treats them as 0,
                    // so the node contributes no items.
                    if (weighted.Rolls <= 0)
                    {
                        errors.Add("WeightedReward rolls must be positive.");
                    }
                    if (weighted.Rolls > MaximumRewardRolls)
                    {
                        errors.Add($"WeightedReward rolls cannot exceed {MaximumRewardRolls}.");
                    }
                    // A missing or empty entry list returns 0 at once, but the roll findings above
                    // are kept.
                    if (weighted.Entries == null || weighted.Entries.Count == 0)
                    {
                        errors.Add("WeightedReward requires at least one entry.");
                        return 0;
                    }
                    if (weighted.Entries.Count > MaximumRewardChildren)
                    {
                        errors.Add($"WeightedReward may contain at most {MaximumRewardChildren} entries.");
                    }

                    long maximum = 0;
                    for (int index = 0; index < Math.Min(weighted.Entries.Count, MaximumRewardChildren); index++)
                    {
                        WeightedRewardEntry entry = weighted.Entries[index];
                        // Bad entries are reported and skipped, so they add no nodes and no items.
                        if (entry == null || entry.Reward == null || !IsFinite(entry.Weight) || entry.Weight <= 0f)
                        {
                            errors.Add("Every weighted reward entry needs a positive finite weight and a reward.");
                            continue;
                        }
                        maximum = Math.Max(maximum, ValidateReward(entry.Reward, errors, depth + 1, ref nodes));
                    }
                    // One roll can pick at most the largest child, so the worst case is that child
                    // times the rolls. For example, children yielding 3 and 5 items with 4 rolls
                    // give 20.
                    return SaturatingMultiply(maximum, weighted.Rolls > 0 ? weighted.Rolls : 0);
                case CustomItemReward custom:
                    if (string.IsNullOrWhiteSpace(custom.ProviderId) || custom.ProviderId.Length > MaximumRewardIdentifierLength ||
                        string.IsNullOrWhiteSpace(custom.ItemId) || custom.ItemId.Length > MaximumRewardIdentifierLength ||
                        custom.Count <= 0)
                    {
                        errors.Add("CustomItemReward requires provider, item ID and positive count.");
                    }

                    if (custom.Count > MaximumRewardChildren)
                    {
                        errors.Add($"CustomItemReward count cannot exceed {MaximumRewardChildren}.");
                    }
                    // As with item rewards, an over-sized count is returned unchanged, and a
                    // non-positive count gives 0.
                    return custom.Count > 0 ? custom.Count : 0;
                // Unknown reward subclasses are rejected and contribute no items.
                default:
                    errors.Add("Reward type '" + reward.GetType().FullName + "' is not in the built-in reward whitelist.");
                    return 0;
            }
        }


        /// <summary>
        /// Adds with a ceiling of MaximumRewardItems + 1 (257), so a sum above any checked limit
        /// stays exactly one past the reward limit. For example, 100 + 50 = 150, but 200 + 100
        /// gives 257 because 200 &gt; 257 - 100.
        /// </summary>
        private static long SaturatingAdd(long left, long right)
        {
            long saturation = MaximumRewardItems + 1;
            return left >= saturation || right >= saturation || left > saturation - right
                ? saturation : left + right;
        }

        /// <summary>
        /// Multiplies with the same 257 ceiling and returns 0 for any non-positive factor. For
        /// example, 8 × 30 = 240, but 10 × 30 gives 257 because 10 &gt; 257 / 30 = 8 in integer
        /// division.
        /// </summary>
        private static long SaturatingMultiply(long left, int right)
        {
            long saturation = MaximumRewardItems + 1;
            if (left <= 0 || right <= 0)
            {
                return 0;
            }
            return left >= saturation || left > saturation / right ? saturation : left * right;
        }

        /// <summary>
        /// Used by both the stats block and StatMultiplierAction. The bounds are inclusive: 0.01
        /// and 100 both pass, while 0 fails.
        /// </summary>
        private static void ValidateMultiplier(float? value, string name, ICollection<string> errors)
        {
            // A null field means unchanged; only an authored value is constrained.
            if (value.HasValue && (!IsFinite(value.Value) || value.Value < MinimumMultiplier || value.Value > MaximumMultiplier))
            {
                errors.Add($"{name} must be a finite value between {MinimumMultiplier} and {MaximumMultiplier}.");
            }
        }

        /// <summary>
        /// NaN and both infinities fail, and every other float passes.
        /// </summary>
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        private static bool IsFinite(UnityEngine.Vector3 value) =>
            IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);

        private static bool IsFinite(UnityEngine.Color value) =>
            IsFinite(value.r) && IsFinite(value.g) && IsFinite(value.b) && IsFinite(value.a);

        /// <summary>
        /// Durations are inclusive from 0 to MaximumAbilityDuration (3600 s), so 0 is a valid
        /// duration.
        /// </summary>
        private static bool IsDuration(float value) => IsFinite(value) && value >= 0f && value <= MaximumAbilityDuration;

        /// <summary>
        /// Each axis is tested on its own. A NaN component fails, because every comparison with NaN
        /// is false.
        /// </summary>
        private static bool IsWithinMagnitude(UnityEngine.Vector3 value, float maximum) =>
            Math.Abs(value.x) <= maximum && Math.Abs(value.y) <= maximum && Math.Abs(value.z) <= maximum;

        /// <summary>
        /// Builds every structured finding with Error severity. The path is cut to
        /// MaximumRelativePathLength (1024) characters.
        /// </summary>
        private static void AddIssue(ICollection<BossValidationIssue> issues, string code, string path, string message)
        {
            string safePath = path.Length <= MaximumRelativePathLength
                ? path : path.Substring(0, MaximumRelativePathLength);
            // Messages are cut to MaximumEncounterExecutionClaims (4096) characters, reusing that
            // constant as the length cap.
            string safeMessage = message.Length <= MaximumEncounterExecutionClaims
                ? message : message.Substring(0, MaximumEncounterExecutionClaims);
            issues.Add(new BossValidationIssue(code, safePath, safeMessage, BossValidationSeverity.Error));
        }

        /// <summary>
        /// Keeps the report within MaximumValidationIssues. A list already at or below the limit is
        /// left unchanged.
        /// </summary>
        private static void TrimIssueBudget(List<BossValidationIssue> issues)
        {
            if (issues.Count <= MaximumValidationIssues)
            {
                return;
            }

            // Keeps the first 511 findings and appends one marker, so the result is exactly 512
            // and says that later findings were suppressed.
            int keptFindings = MaximumValidationIssues - 1;
            issues.RemoveRange(keptFindings, issues.Count - keptFindings);
            issues.Add(new BossValidationIssue("validation.issue_budget_exceeded", "$",
                $"Validation produced more than {MaximumValidationIssues} issues; remaining findings were suppressed.",
                BossValidationSeverity.Error));
        }
    }
}
