/*
 * Declares the settable data shapes for configuring a boss encounter: catch triggers,
 * per-encounter limits, hook stagger, engagement, aquatic recovery, persistence, placement,
 * formation and vanilla integration. The classes hold values and defaults only and run no checks
 * of their own. BossEncounterDefinition ties the parts together by holding the trigger list and
 * one instance each of the stagger, engagement and recovery settings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelteTra.BossMaker
{
    public sealed class BossCatchTriggerDefinition
    {
        public string Id { get; set; } = string.Empty;
        public string CaughtTemplate { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to a probability of 1 with a single activation; the rod and bait requirements
        /// below default to null, unlike the ID strings, which default to empty.
        /// </summary>
        public float Probability { get; set; } = 1f;
        public int MaxActivations { get; set; } = 1;
        public float CooldownSeconds { get; set; }
        public string RequiredRod { get; set; }
        public string RequiredBait { get; set; }
        public float MinimumSpawnDistance { get; set; } = 3f;
        public float MaximumSpawnDistance { get; set; } = 12f;
        public bool RequireWater { get; set; } = true;
        public bool ReplaceCatch { get; set; }
        public bool ResetRodAfterReplacement { get; set; }
        public float IntroductionGraceSeconds { get; set; }
        public BossPlacementDefinition Placement { get; set; }
    }

    public sealed class BossEncounterDefinition
    {
        /// <summary>
        /// Starts as the shared empty array rather than null, so a new definition can be enumerated
        /// without a null check.
        /// </summary>
        public IReadOnlyList<BossCatchTriggerDefinition> CatchTriggers { get; set; } =
            Array.Empty<BossCatchTriggerDefinition>();
        public int MaximumOwnedMinions { get; set; } = 128;
        public int MaximumOwnedHazards { get; set; } = 32;
        public int MaximumConcurrentAbilities { get; set; } = 1;
        /// <summary>
        /// Each encounter gets its own nested instances, so reading Engagement.Enabled on a fresh
        /// definition yields false instead of a null dereference.
        /// </summary>
        public BossHookStaggerDefinition HookStagger { get; set; } = new BossHookStaggerDefinition();
        public BossEngagementDefinition Engagement { get; set; } = new BossEngagementDefinition();
        public BossAquaticRecoveryDefinition AquaticRecovery { get; set; } =
            new BossAquaticRecoveryDefinition();
    }

    public sealed class BossEngagementDefinition
    {
        /// <summary>
        /// Disabled by default, though its numeric fields already hold usable defaults if it is
        /// switched on.
        /// </summary>
        public bool Enabled { get; set; }
        public float MaximumTargetDistance { get; set; } = 40f;
        public float ReengageSpeed { get; set; } = 12f;
        public float MaximumSpeed { get; set; } = 30f;
        public float PollIntervalSeconds { get; set; } = 0.25f;
    }

    public sealed class BossAquaticRecoveryDefinition
    {
        /// <summary>
        /// Off by default, like engagement, with every tuning value prefilled.
        /// </summary>
        public bool Enabled { get; set; }
        public float MinimumDepth { get; set; } = 3f;
        public float MinimumTargetHeightDifference { get; set; } = 2f;
        public float StallDurationSeconds { get; set; } = 3f;
        public float MinimumProgressDistance { get; set; } = 1f;
        public bool IgnoreHorizontalProgress { get; set; }
        public float SurfaceClearance { get; set; } = 1.5f;
        public float MaximumSpeed { get; set; } = 6f;
        public float Acceleration { get; set; } = 16f;
        public float MaximumDurationSeconds { get; set; } = 8f;
        public float RetryCooldownSeconds { get; set; } = 6f;
        public float MaximumLateralDistance { get; set; } = 10f;
        public float ProbeIntervalSeconds { get; set; } = 0.25f;
    }

    public sealed class BossPersistenceDefinition
    {
        public BossPersistenceMode Mode { get; set; }
    }

    public sealed class BossPlacementDefinition
    {
        public BossPlacementMode Mode { get; set; }
        /// <summary>
        /// Vector3.zero places the default offset at (0, 0, 0) relative to the anchor.
        /// </summary>
        public Vector3 LocalOffset { get; set; } = Vector3.zero;
        public float SearchRadius { get; set; } = 8f;
        public float VerticalSearchDistance { get; set; } = 50f;
        public float ClearanceRadius { get; set; } = 0.5f;
        public bool UseBossBodyClearance { get; set; }
        public int MaximumAttempts { get; set; } = 8;
        public string SocketPath { get; set; }
        public BossPlacementFailurePolicy FailurePolicy { get; set; }
    }

    public sealed class BossFormationDefinition
    {
        public BossFormationKind Kind { get; set; }
        public float Radius { get; set; } = 4f;
        public float Spacing { get; set; } = 1.5f;
        public float AngleDegrees { get; set; } = 60f;
        public float YawOffsetDegrees { get; set; }
        public bool FaceCenter { get; set; }
        public IReadOnlyList<string> SocketPaths { get; set; } = Array.Empty<string>();
    }

    public sealed class BossVanillaIntegrationDefinition
    {
        public BossVanillaMode Mode { get; set; }
        /// <summary>
        /// Nullable with a default of null, which keeps an unset duration distinct from an explicit
        /// 0.
        /// </summary>
        public float? DurationSeconds { get; set; }
    }
}
