/*
 * Makes a deep copy of a boss definition so the copy can be held or changed without touching the
 * source graph. Cloning the whole definition walks each nested part through a family of same-named
 * overloads and list helpers. Lists become new arrays, objects of known types are rebuilt member
 * by member, and null parts stay null. Geometries, actions, conditions and rewards are copied
 * through a type switch, and any subtype without a case is passed through as the same instance.
 * Condition trees are checked against a depth limit and a per-path reference set, which throw on
 * cycles or deep nesting; reward trees simply stop copying past a depth limit.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BelteTra.BossMaker
{
    /// <summary>
    /// Carries no state between calls; its only static member is the comparer instance, which holds
    /// none either, so clone calls do not depend on each other or on call order.
    /// </summary>
    internal static class BossDefinitionSnapshot
    {
        /// <summary>
        /// Copies a whole definition. Scalar and string members are assigned directly. Template,
        /// RewardPolicy, Live and FailureMessage are also assigned as they are, not passed through
        /// a clone helper, so if any of them is a reference type the copy shares that object with
        /// the source.
        /// </summary>
        internal static BossDefinition Clone(BossDefinition source)
        {
            // A null root is rejected here, while every nested overload below maps a null part to
            // null, so only the top-level call can throw for a missing argument.
            if (source == null) throw new ArgumentNullException(nameof(source));

            // Rewards start at depth 0, so the reward nesting limit is counted from the top-level
            // list. Each other nested part goes through the overload chosen by its static type.
            return new BossDefinition
            {
                Id = source.Id,
                ContentVersion = source.ContentVersion,
                DisplayName = source.DisplayName,
                Template = source.Template,
                Visual = Clone(source.Visual),
                Stats = Clone(source.Stats),
                Abilities = CloneAbilities(source.Abilities),
                Phases = ClonePhases(source.Phases),
                Rewards = CloneRewards(source.Rewards, 0),
                RewardPolicy = source.RewardPolicy,
                Encounter = Clone(source.Encounter),
                Persistence = Clone(source.Persistence),
                VanillaIntegration = Clone(source.VanillaIntegration),
                ShowBossBar = source.ShowBossBar,
                Live = source.Live,
                FailureMessage = source.FailureMessage
            };
        }

        /// <summary>
        /// A null section stays null, so an absent persistence setting remains absent in the copy
        /// instead of gaining a default one.
        /// </summary>
        private static BossPersistenceDefinition Clone(BossPersistenceDefinition source)
        {
            if (source == null) return null;
            return new BossPersistenceDefinition
            {
                Mode = source.Mode
            };
        }

        /// <summary>
        /// Copies the mode and duration into a new object, so changing either on the copy leaves
        /// the source unchanged.
        /// </summary>
        private static BossVanillaIntegrationDefinition Clone(BossVanillaIntegrationDefinition source)
        {
            if (source == null) return null;
            return new BossVanillaIntegrationDefinition
            {
                Mode = source.Mode,
                DurationSeconds = source.DurationSeconds
            };
        }

        /// <summary>
        /// Copies one phase with its two action lists, its phase-local abilities and its gate, each
        /// through its own helper. It is internal rather than private, so other code in the
        /// assembly can copy a single phase; ClonePhases also calls it for each list element.
        /// </summary>
        internal static BossPhaseDefinition Clone(BossPhaseDefinition source)
        {
            if (source == null) return null;
            return new BossPhaseDefinition
            {
                Id = source.Id,
                DisplayName = source.DisplayName,
                TriggerHealthFraction = source.TriggerHealthFraction,
                Actions = CloneActions(source.Actions),
                ExitActions = CloneActions(source.ExitActions),
                Abilities = CloneAbilities(source.Abilities),
                Gate = Clone(source.Gate)
            };
        }

        /// <summary>
        /// Rebuilds the gate so that changing its timing, required ability or defeat protection on
        /// the copy leaves the source phase's gate unchanged.
        /// </summary>
        private static BossPhaseGateDefinition Clone(BossPhaseGateDefinition source)
        {
            if (source == null) return null;
            return new BossPhaseGateDefinition
            {
                Enabled = source.Enabled,
                MinimumDurationSeconds = source.MinimumDurationSeconds,
                MaximumDurationSeconds = source.MaximumDurationSeconds,
                RequiredAbilityId = source.RequiredAbilityId,
                ProtectFromDefeat = source.ProtectFromDefeat
            };
        }

        /// <summary>
        /// Copies the encounter settings, rebuilding each catch trigger and its placement, then
        /// passes the hook stagger, engagement and aquatic recovery sections to their own
        /// null-tolerant overloads.
        /// </summary>
        private static BossEncounterDefinition Clone(BossEncounterDefinition source)
        {
            if (source == null) return null;
            // The trigger array is sized from the source count up front. A null list stays null
            // rather than becoming empty, and an empty list yields a zero-length array.
            BossCatchTriggerDefinition[] triggers = source.CatchTriggers == null
                ? null
                : new BossCatchTriggerDefinition[source.CatchTriggers.Count];
            // Checked apart from the sizing because triggers is null exactly when the source list
            // is, and the loop writes into that array by index.
            if (source.CatchTriggers != null)
            {
                for (int triggerIndex = 0; triggerIndex < source.CatchTriggers.Count; triggerIndex++)
                {
                    BossCatchTriggerDefinition trigger = source.CatchTriggers[triggerIndex];
                    // A null trigger keeps its slot as null, so the copy matches the source in
                    // length and positions. For example, a three-item list with a null in the
                    // middle copies as a three-item array with a null in the middle.
                    triggers[triggerIndex] = trigger == null ? null : new BossCatchTriggerDefinition
                    {
                        Id = trigger.Id,
                        CaughtTemplate = trigger.CaughtTemplate,
                        Probability = trigger.Probability,
                        CooldownSeconds = trigger.CooldownSeconds,
                        MaxActivations = trigger.MaxActivations,
                        RequiredRod = trigger.RequiredRod,
                        RequiredBait = trigger.RequiredBait,
                        ReplaceCatch = trigger.ReplaceCatch,
                        ResetRodAfterReplacement = trigger.ResetRodAfterReplacement,
                        IntroductionGraceSeconds = trigger.IntroductionGraceSeconds,
                        MinimumSpawnDistance = trigger.MinimumSpawnDistance,
                        MaximumSpawnDistance = trigger.MaximumSpawnDistance,
                        RequireWater = trigger.RequireWater,
                        Placement = Clone(trigger.Placement)
                    };
                }
            }

            // The limits on owned minions, hazards and concurrent abilities are assigned directly,
            // while the three nested sections are each rebuilt by their own overload.
            return new BossEncounterDefinition
            {
                CatchTriggers = triggers,
                MaximumOwnedMinions = source.MaximumOwnedMinions,
                MaximumOwnedHazards = source.MaximumOwnedHazards,
                MaximumConcurrentAbilities = source.MaximumConcurrentAbilities,
                HookStagger = Clone(source.HookStagger),
                Engagement = Clone(source.Engagement),
                AquaticRecovery = Clone(source.AquaticRecovery)
            };
        }

        /// <summary>
        /// Copies the enable flag, target distance, speeds and polling interval into a new object.
        /// </summary>
        private static BossEngagementDefinition Clone(BossEngagementDefinition source)
        {
            if (source == null) return null;
            return new BossEngagementDefinition
            {
                Enabled = source.Enabled,
                MaximumTargetDistance = source.MaximumTargetDistance,
                ReengageSpeed = source.ReengageSpeed,
                MaximumSpeed = source.MaximumSpeed,
                PollIntervalSeconds = source.PollIntervalSeconds
            };
        }

        /// <summary>
        /// Copies the aquatic recovery settings member by member into a new object; a null section
        /// stays null.
        /// </summary>
        private static BossAquaticRecoveryDefinition Clone(BossAquaticRecoveryDefinition source)
        {
            if (source == null) return null;
            return new BossAquaticRecoveryDefinition
            {
                Enabled = source.Enabled,
                MinimumDepth = source.MinimumDepth,
                IgnoreHorizontalProgress = source.IgnoreHorizontalProgress,
                MinimumTargetHeightDifference = source.MinimumTargetHeightDifference,
                StallDurationSeconds = source.StallDurationSeconds,
                MinimumProgressDistance = source.MinimumProgressDistance,
                SurfaceClearance = source.SurfaceClearance,
                MaximumSpeed = source.MaximumSpeed,
                Acceleration = source.Acceleration,
                MaximumDurationSeconds = source.MaximumDurationSeconds,
                RetryCooldownSeconds = source.RetryCooldownSeconds,
                MaximumLateralDistance = source.MaximumLateralDistance,
                ProbeIntervalSeconds = source.ProbeIntervalSeconds
            };
        }

        /// <summary>
        /// Prefab, AssetIdentity and DeclaredAssetDigest are assigned directly rather than passed
        /// through a clone helper, as are the local transform values.
        /// </summary>
        private static BossVisualDefinition Clone(BossVisualDefinition source)
        {
            if (source == null) return null;
            return new BossVisualDefinition
            {
                Prefab = source.Prefab,
                LocalPosition = source.LocalPosition,
                LocalEulerAngles = source.LocalEulerAngles,
                LocalScale = source.LocalScale,
                DisableTemplateRenderers = source.DisableTemplateRenderers,
                RemoveVisualColliders = source.RemoveVisualColliders,
                AssetIdentity = source.AssetIdentity,
                DeclaredAssetDigest = source.DeclaredAssetDigest
            };
        }

        /// <summary>
        /// Copies the health override and every multiplier into a new object, so tuning the copy's
        /// stats leaves the source's overrides unchanged.
        /// </summary>
        private static BossStatOverrides Clone(BossStatOverrides source)
        {
            if (source == null) return null;
            return new BossStatOverrides
            {
                MaxHealth = source.MaxHealth,
                DamageMultiplier = source.DamageMultiplier,
                MovementSpeedMultiplier = source.MovementSpeedMultiplier,
                AttackCooldownMultiplier = source.AttackCooldownMultiplier,
                DashForceMultiplier = source.DashForceMultiplier,
                DashIntervalMultiplier = source.DashIntervalMultiplier,
                KnockbackResistanceMultiplier = source.KnockbackResistanceMultiplier,
                MassMultiplier = source.MassMultiplier,
                ScaleMultiplier = source.ScaleMultiplier,
                VanillaCorpseValueMultiplier = source.VanillaCorpseValueMultiplier
            };
        }

        /// <summary>
        /// Turns a read-only list of phases into a new array of the same length. Each phase is
        /// copied through the phase overload, which keeps null entries as null.
        /// </summary>
        private static BossPhaseDefinition[] ClonePhases(IReadOnlyList<BossPhaseDefinition> source)
        {
            if (source == null) return null;
            var result = new BossPhaseDefinition[source.Count];
            for (var index = 0; index < source.Count; index++)
                result[index] = Clone(source[index]);
            return result;
        }

        /// <summary>
        /// Builds a new action array and sends each entry through CloneAction, so every action is
        /// rebuilt by its concrete type. Phase actions, phase exit actions and ability actions all
        /// share this helper.
        /// </summary>
        private static BossActionDefinition[] CloneActions(IReadOnlyList<BossActionDefinition> source)
        {
            if (source == null) return null;
            var result = new BossActionDefinition[source.Count];
            for (var index = 0; index < source.Count; index++)
                result[index] = CloneAction(source[index]);
            return result;
        }

        /// <summary>
        /// Copies an ability list, and a null ability keeps its slot as null. Each ability's
        /// condition, timeline, target selector, geometry, telegraph and actions go through their
        /// own helpers. This means the condition tree gets the cycle and depth checks, and the
        /// geometry keeps its concrete shape type.
        /// </summary>
        private static BossAbilityDefinition[] CloneAbilities(IReadOnlyList<BossAbilityDefinition> source)
        {
            if (source == null) return null;
            var result = new BossAbilityDefinition[source.Count];
            for (var index = 0; index < source.Count; index++)
            {
                BossAbilityDefinition ability = source[index];
                result[index] = ability == null ? null : new BossAbilityDefinition
                {
                    Id = ability.Id,
                    Trigger = ability.Trigger,
                    InitialDelaySeconds = ability.InitialDelaySeconds,
                    CooldownSeconds = ability.CooldownSeconds,
                    MaxRepeats = ability.MaxRepeats,
                    Probability = ability.Probability,
                    Condition = CloneCondition(ability.Condition),
                    ReactiveRearmPolicy = ability.ReactiveRearmPolicy,
                    Timeline = Clone(ability.Timeline),
                    TargetSelector = Clone(ability.TargetSelector),
                    Geometry = CloneGeometry(ability.Geometry),
                    Telegraph = Clone(ability.Telegraph),
                    Actions = CloneActions(ability.Actions)
                };
            }

            return result;
        }

        /// <summary>
        /// Copies the telegraph, resolve and recovery durations into a new timeline.
        /// </summary>
        private static BossAbilityTimelineDefinition Clone(BossAbilityTimelineDefinition source)
        {
            if (source == null) return null;
            return new BossAbilityTimelineDefinition
            {
                TelegraphDurationSeconds = source.TelegraphDurationSeconds,
                ResolveDurationSeconds = source.ResolveDurationSeconds,
                RecoveryDurationSeconds = source.RecoveryDurationSeconds
            };
        }

        /// <summary>
        /// Copies the selector kind, range and the two position-lock settings.
        /// </summary>
        private static BossTargetSelectorDefinition Clone(BossTargetSelectorDefinition source)
        {
            if (source == null) return null;
            return new BossTargetSelectorDefinition
            {
                Kind = source.Kind,
                MaximumRange = source.MaximumRange,
                LockPositionAtTelegraph = source.LockPositionAtTelegraph,
                LockBeforeResolveSeconds = source.LockBeforeResolveSeconds
            };
        }

        /// <summary>
        /// Copies the telegraph display and audio settings. AudioClip is assigned directly, not
        /// through a clone helper.
        /// </summary>
        private static BossTelegraphDefinition Clone(BossTelegraphDefinition source)
        {
            if (source == null) return null;
            return new BossTelegraphDefinition
            {
                Enabled = source.Enabled,
                Color = source.Color,
                BorderColor = source.BorderColor,
                BorderWidth = source.BorderWidth,
                PulseFrequency = source.PulseFrequency,
                UseColorBlindPattern = source.UseColorBlindPattern,
                AudioClip = source.AudioClip,
                AudioVolume = source.AudioVolume
            };
        }

        /// <summary>
        /// Rebuilds a geometry by its concrete shape, so the copy has the same runtime type as the
        /// source and not the base type. Each case copies only the members that shape has.
        /// </summary>
        private static BossAbilityGeometryDefinition CloneGeometry(BossAbilityGeometryDefinition source)
        {
            if (source == null) return null;
            switch (source)
            {
                case CircleGeometryDefinition circle:
                    return new CircleGeometryDefinition { LocalOffset = circle.LocalOffset, Radius = circle.Radius };
                case RingGeometryDefinition ring:
                    return new RingGeometryDefinition
                    {
                        LocalOffset = ring.LocalOffset,
                        InnerRadius = ring.InnerRadius,
                        OuterRadius = ring.OuterRadius
                    };
                case LineGeometryDefinition line:
                    return new LineGeometryDefinition { LocalOffset = line.LocalOffset, Length = line.Length, Width = line.Width };
                case ConeGeometryDefinition cone:
                    return new ConeGeometryDefinition
                    {
                        LocalOffset = cone.LocalOffset,
                        Radius = cone.Radius,
                        AngleDegrees = cone.AngleDegrees
                    };
                // A geometry type without a case here is returned as the same instance, so the
                // copy and the source share that object.
                default:
                    return source;
            }
        }

        /// <summary>
        /// Rebuilds an action by its concrete type, and each case copies the members of that type
        /// into a new instance.
        /// </summary>
        private static BossActionDefinition CloneAction(BossActionDefinition source)
        {
            if (source == null) return null;
            switch (source)
            {
                case StatMultiplierAction action:
                    return new StatMultiplierAction
                    {
                        Id = action.Id,
                        DamageMultiplier = action.DamageMultiplier,
                        MovementSpeedMultiplier = action.MovementSpeedMultiplier,
                        AttackCooldownMultiplier = action.AttackCooldownMultiplier,
                        DashForceMultiplier = action.DashForceMultiplier,
                        DashIntervalMultiplier = action.DashIntervalMultiplier,
                        ModifierId = action.ModifierId,
                        Lifetime = action.Lifetime,
                        DurationSeconds = action.DurationSeconds
                    };
                // Placement and Formation are the only members in this switch that are copied
                // through helpers; every other action member is assigned directly.
                case SpawnMinionsAction action:
                    return new SpawnMinionsAction
                    {
                        Id = action.Id,
                        TemplateName = action.TemplateName,
                        RegisteredBossId = action.RegisteredBossId,
                        Count = action.Count,
                        SpawnRadius = action.SpawnRadius,
                        MaxAliveFromThisAction = action.MaxAliveFromThisAction,
                        GroupId = action.GroupId,
                        CleanupPolicy = action.CleanupPolicy,
                        LifetimeSeconds = action.LifetimeSeconds,
                        Placement = Clone(action.Placement),
                        Formation = Clone(action.Formation)
                    };
                case ToggleVisualNodeAction action:
                    return new ToggleVisualNodeAction
                    {
                        Id = action.Id,
                        RelativeTransformPath = action.RelativeTransformPath,
                        Enabled = action.Enabled,
                        Persistent = action.Persistent
                    };
                case SetVisualScaleAction action:
                    return new SetVisualScaleAction
                    {
                        Id = action.Id,
                        ScaleMultiplier = action.ScaleMultiplier,
                        Persistent = action.Persistent
                    };
                case PlayAudioAction action:
                    return new PlayAudioAction
                    {
                        Id = action.Id,
                        Clip = action.Clip,
                        Volume = action.Volume,
                        SpatialBlend = action.SpatialBlend
                    };
                case SpawnVisualEffectAction action:
                    return new SpawnVisualEffectAction
                    {
                        Id = action.Id,
                        Prefab = action.Prefab,
                        Anchor = action.Anchor,
                        ParentToBoss = action.ParentToBoss,
                        AlignToAbilityDirection = action.AlignToAbilityDirection,
                        LocalOffset = action.LocalOffset,
                        LocalEulerAngles = action.LocalEulerAngles,
                        LocalScale = action.LocalScale,
                        Lifetime = action.Lifetime
                    };
                case AreaDamageAction action:
                    return new AreaDamageAction
                    {
                        Id = action.Id,
                        Damage = action.Damage,
                        DurationSeconds = action.DurationSeconds,
                        TickIntervalSeconds = action.TickIntervalSeconds,
                        MaxHitsPerTarget = action.MaxHitsPerTarget,
                        VerticalTolerance = action.VerticalTolerance
                    };
                case ForceAction action:
                    return new ForceAction
                    {
                        Id = action.Id,
                        Mode = action.Mode,
                        Magnitude = action.Magnitude,
                        DurationSeconds = action.DurationSeconds,
                        VerticalTolerance = action.VerticalTolerance,
                        VerticalMultiplier = action.VerticalMultiplier,
                        MaximumVelocityChange = action.MaximumVelocityChange
                    };
                case DashAction action:
                    return new DashAction
                    {
                        Id = action.Id,
                        Impulse = action.Impulse,
                        VerticalImpulse = action.VerticalImpulse,
                        RetainedVelocityFraction = action.RetainedVelocityFraction,
                        MaximumSpeed = action.MaximumSpeed,
                        MaximumTravelDistance = action.MaximumTravelDistance,
                        StoppingDistance = action.StoppingDistance,
                        BrakeDurationSeconds = action.BrakeDurationSeconds,
                        ExitVelocityFraction = action.ExitVelocityFraction
                    };
                // Action types without a case are returned as the same instance, so changing such
                // an action on the copy also changes it on the source.
                default:
                    return source;
            }
        }

        /// <summary>
        /// Copies a placement, used both by catch triggers and by minion spawns, including its
        /// search, clearance, attempt and failure settings.
        /// </summary>
        private static BossPlacementDefinition Clone(BossPlacementDefinition source)
        {
            if (source == null) return null;
            return new BossPlacementDefinition
            {
                Mode = source.Mode,
                LocalOffset = source.LocalOffset,
                SearchRadius = source.SearchRadius,
                VerticalSearchDistance = source.VerticalSearchDistance,
                ClearanceRadius = source.ClearanceRadius,
                UseBossBodyClearance = source.UseBossBodyClearance,
                MaximumAttempts = source.MaximumAttempts,
                SocketPath = source.SocketPath,
                FailurePolicy = source.FailurePolicy
            };
        }

        /// <summary>
        /// Copies a formation and gives it its own socket path array, so the copy does not share
        /// the source's list object.
        /// </summary>
        private static BossFormationDefinition Clone(BossFormationDefinition source)
        {
            if (source == null) return null;
            // socketPaths stays null when the source has no list, so a missing list is not turned
            // into an empty one.
            string[] socketPaths = null;
            if (source.SocketPaths != null)
            {
                // The array is sized from the source count and filled index by index. The strings
                // themselves are assigned, which is enough because .NET strings are immutable.
                socketPaths = new string[source.SocketPaths.Count];
                for (int index = 0; index < socketPaths.Length; index++)
                    socketPaths[index] = source.SocketPaths[index];
            }

            return new BossFormationDefinition
            {
                Kind = source.Kind,
                Radius = source.Radius,
                Spacing = source.Spacing,
                AngleDegrees = source.AngleDegrees,
                YawOffsetDegrees = source.YawOffsetDegrees,
                FaceCenter = source.FaceCenter,
                SocketPaths = socketPaths
            };
        }

        /// <summary>
        /// Copies the hook stagger tuning, from the safe tension band through the progress, decay
        /// and threshold values to the hook limit.
        /// </summary>
        private static BossHookStaggerDefinition Clone(BossHookStaggerDefinition source)
        {
            if (source == null) return null;
            return new BossHookStaggerDefinition
            {
                Enabled = source.Enabled,
                MinimumSafeTension = source.MinimumSafeTension,
                MaximumSafeTension = source.MaximumSafeTension,
                ProgressPerSecond = source.ProgressPerSecond,
                DecayPerSecond = source.DecayPerSecond,
                StaggerThreshold = source.StaggerThreshold,
                StaggerDurationSeconds = source.StaggerDurationSeconds,
                RecoveryDurationSeconds = source.RecoveryDurationSeconds,
                MaximumSimultaneousHooks = source.MaximumSimultaneousHooks,
                InterruptActiveAbilityOnStagger = source.InterruptActiveAbilityOnStagger
            };
        }

        /// <summary>
        /// Maps null to null, then starts the recursive copy at depth 0 with a new, empty path set,
        /// so each ability's condition tree is checked on its own.
        /// </summary>
        private static BossConditionDefinition CloneCondition(BossConditionDefinition source)
        {
            if (source == null) return null;
            // The set uses reference identity, so two separate conditions with equal contents are
            // never taken for the same node.
            return CloneCondition(source, 0, new HashSet<BossConditionDefinition>(ConditionReferenceComparer.Instance));
        }

        /// <summary>
        /// Copies a condition tree recursively. depth counts levels below the root, and
        /// recursionStack holds only the nodes on the current path from the root, not every node
        /// seen so far.
        /// </summary>
        private static BossConditionDefinition CloneCondition(
            BossConditionDefinition source,
            int depth,
            ISet<BossConditionDefinition> recursionStack)
        {
            // Reaching a condition that is already on the current path makes Add return false and
            // throws; an example is a Not whose Condition is itself. With a nesting limit of N, a
            // node at depth N is still copied and a node at depth N + 1 throws. Because this check
            // sits before the try block, a failed Add never reaches the finally, so the ancestor's
            // path entry is not removed.
            if (depth > BossDefinitionValidator.MaximumConditionNestingDepth || !recursionStack.Add(source))
                throw new ArgumentException("Condition graph is cyclic or exceeds the supported nesting depth.", nameof(source));

            try
            {
                // Leaf conditions copy their comparison values directly. Only All, Any and Not
                // recurse, each passing depth + 1, so every level of nesting counts once.
                switch (source)
                {
                    case BossHealthConditionDefinition health:
                        return new BossHealthConditionDefinition
                        {
                            Comparison = health.Comparison,
                            HealthFraction = health.HealthFraction
                        };
                    case BossDamageTakenConditionDefinition damageTaken:
                        return new BossDamageTakenConditionDefinition
                        {
                            Comparison = damageTaken.Comparison,
                            Damage = damageTaken.Damage,
                            Scope = damageTaken.Scope,
                            WindowSeconds = damageTaken.WindowSeconds
                        };
                    case BossPlayerDistanceConditionDefinition playerDistance:
                        return new BossPlayerDistanceConditionDefinition
                        {
                            Comparison = playerDistance.Comparison,
                            Distance = playerDistance.Distance,
                            RequiredPlayerCount = playerDistance.RequiredPlayerCount
                        };
                    case BossMinionCountConditionDefinition minionCount:
                        return new BossMinionCountConditionDefinition
                        {
                            GroupId = minionCount.GroupId,
                            Comparison = minionCount.Comparison,
                            Count = minionCount.Count
                        };
                    case BossMinionDefeatedConditionDefinition minionDefeated:
                        return new BossMinionDefeatedConditionDefinition
                        {
                            GroupId = minionDefeated.GroupId,
                            Comparison = minionDefeated.Comparison,
                            Count = minionDefeated.Count,
                            Scope = minionDefeated.Scope,
                            WindowSeconds = minionDefeated.WindowSeconds
                        };
                    case BossAbilityCompletedConditionDefinition abilityCompleted:
                        return new BossAbilityCompletedConditionDefinition
                        {
                            AbilityId = abilityCompleted.AbilityId,
                            Comparison = abilityCompleted.Comparison,
                            Count = abilityCompleted.Count,
                            Scope = abilityCompleted.Scope,
                            WindowSeconds = abilityCompleted.WindowSeconds
                        };
                    case BossTimeInPhaseConditionDefinition timeInPhase:
                        return new BossTimeInPhaseConditionDefinition
                        {
                            Comparison = timeInPhase.Comparison,
                            Seconds = timeInPhase.Seconds
                        };
                    case BossHookedConditionDefinition hooked:
                        return new BossHookedConditionDefinition
                        {
                            RequiredState = hooked.RequiredState,
                            MinimumContinuousSeconds = hooked.MinimumContinuousSeconds
                        };
                    // All and Any share CloneConditions, which passes the already raised depth to
                    // each child, so siblings sit at the same depth.
                    case BossAllConditionDefinition all:
                        return new BossAllConditionDefinition
                        {
                            Conditions = CloneConditions(all.Conditions, depth + 1, recursionStack)
                        };
                    case BossAnyConditionDefinition any:
                        return new BossAnyConditionDefinition
                        {
                            Conditions = CloneConditions(any.Conditions, depth + 1, recursionStack)
                        };
                    // A null inner condition stays null without entering the recursive copy, so it
                    // neither counts against the depth limit nor enters the path set.
                    case BossNotConditionDefinition not:
                        return new BossNotConditionDefinition
                        {
                            Condition = not.Condition == null ? null : CloneCondition(not.Condition, depth + 1, recursionStack)
                        };
                    // Condition types without a case are returned as the same instance. Any
                    // children they hold are neither checked nor copied.
                    default:
                        return source;
                }
            }
            finally
            {
                // Removing the node once its subtree is done keeps the set to the current path. As
                // a result, a condition shared by two siblings is copied twice instead of being
                // treated as a cycle. The removal also runs as an exception unwinds.
                recursionStack.Remove(source);
            }
        }

        /// <summary>
        /// Copies the child list of an All or Any into a new array. Null children keep their slot
        /// and skip the recursive copy, so they never touch the depth limit or the path set.
        /// </summary>
        private static BossConditionDefinition[] CloneConditions(
            IReadOnlyList<BossConditionDefinition> source,
            int depth,
            ISet<BossConditionDefinition> recursionStack)
        {
            if (source == null) return null;
            var result = new BossConditionDefinition[source.Count];
            for (var index = 0; index < result.Length; index++)
                result[index] = source[index] == null ? null : CloneCondition(source[index], depth, recursionStack);

            return result;
        }

        /// <summary>
        /// Each entry goes through CloneReward at the depth given here. Depth therefore counts
        /// nesting through Multiple and Weighted rewards, not positions in a list.
        /// </summary>
        private static BossRewardDefinition[] CloneRewards(
            IReadOnlyList<BossRewardDefinition> source,
            int depth)
        {
            if (source == null) return null;
            var result = new BossRewardDefinition[source.Count];
            for (var index = 0; index < source.Count; index++)
                result[index] = CloneReward(source[index], depth);

            return result;
        }

        private static BossRewardDefinition CloneReward(BossRewardDefinition source, int depth)
        {
            // Unlike the condition copy, passing the reward nesting limit does not throw: the
            // reward is returned as the same instance and shares its whole subtree with the
            // source. With a limit of N, rewards at depths 0 through N are rebuilt and one at N +
            // 1 is shared. Because depth rises on every nested step, this also ends recursion for
            // a reward graph that refers back to itself.
            if (source == null || depth > BossDefinitionValidator.MaximumRewardNestingDepth)
                return source;

            switch (source)
            {
                case VanillaItemReward reward:
                    return new VanillaItemReward
                    {
                        ItemName = reward.ItemName,
                        Count = reward.Count,
                        SpawnRadius = reward.SpawnRadius
                    };
                case MoneyReward reward:
                    return new MoneyReward { Amount = reward.Amount };
                // The inner list sits one level deeper, so a top-level Multiple holding a Money
                // reward copies that Money reward at depth 1.
                case MultipleReward reward:
                    return new MultipleReward { Rewards = CloneRewards(reward.Rewards, depth + 1) };
                case WeightedReward reward:
                {
                    // The entries array mirrors the source: null when the list is absent, the same
                    // length otherwise, with null entries kept at their positions.
                    WeightedRewardEntry[] entries = reward.Entries == null
                        ? null
                        : new WeightedRewardEntry[reward.Entries.Count];
                    if (reward.Entries != null)
                    {
                        for (int entryIndex = 0; entryIndex < reward.Entries.Count; entryIndex++)
                        {
                            WeightedRewardEntry entry = reward.Entries[entryIndex];
                            // Each entry keeps its weight. Its inner reward is copied one level
                            // deeper, and a null inner reward stays null.
                            entries[entryIndex] = entry == null
                                ? null
                                : new WeightedRewardEntry
                                {
                                    Weight = entry.Weight,
                                    Reward = entry.Reward == null ? null : CloneReward(entry.Reward, depth + 1)
                                };
                        }
                    }

                    // Rolls is assigned directly; only the entries needed rebuilding.
                    return new WeightedReward { Rolls = reward.Rolls, Entries = entries };
                }
                case CustomItemReward reward:
                    return new CustomItemReward
                    {
                        ProviderId = reward.ProviderId,
                        ItemId = reward.ItemId,
                        Count = reward.Count
                    };
                // Reward types without a case are returned as the same instance, shared with the
                // source.
                default:
                    return source;
            }
        }

        /// <summary>
        /// Compares conditions by object identity and hashes them with the runtime identity hash.
        /// Any Equals or GetHashCode overrides on condition types therefore cannot make distinct
        /// nodes collide in the path set.
        /// </summary>
        private sealed class ConditionReferenceComparer : IEqualityComparer<BossConditionDefinition>
        {
            /// <summary>
            /// A single shared instance is enough because the comparer holds no state.
            /// </summary>
            internal static readonly ConditionReferenceComparer Instance = new ConditionReferenceComparer();
            public bool Equals(BossConditionDefinition left, BossConditionDefinition right) => ReferenceEquals(left, right);
            public int GetHashCode(BossConditionDefinition value) => RuntimeHelpers.GetHashCode(value);
        }
    }
}
