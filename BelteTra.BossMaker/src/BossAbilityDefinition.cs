using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelteTra.BossMaker
{
    public sealed class BossAbilityTimelineDefinition
    {
        /// <summary>Fixed-tick telegraph duration in seconds. The server owns the deadline.</summary>
        public float TelegraphDurationSeconds { get; set; } = 1.0f;

        /// <summary>Positive resolve lifecycle duration; zero requests one server tick.</summary>
        public float ResolveDurationSeconds { get; set; }

        /// <summary>Post-resolve busy duration enforced without occupying an action slot.</summary>
        public float RecoveryDurationSeconds { get; set; }
    }

    public sealed class BossTelegraphDefinition
    {
        public bool Enabled { get; set; } = true;

        /// <summary>Telegraph hue alone must not carry meaning; it is not enough for critical mechanics.</summary>
        public Color Color { get; set; } = new Color(1.0f, 0.15f, 0.05f, 0.65f);

        /// <summary>Semantic outline hue. Required pattern complement, not an exclusive color source.</summary>
        public Color BorderColor { get; set; } = new Color(1.0f, 0.8f, 0.2f, 1.0f);

        /// <summary>Optional instance outline thickness; zero retains the shared visual default.</summary>
        public float BorderWidth { get; set; } = 0.08f;

        /// <summary>Optional temporal envelope; zero uses a standard pulsing envelope.</summary>
        public float PulseFrequency { get; set; } = 1.0f;

        public bool UseColorBlindPattern { get; set; }

        /// <summary>Local server-synchronized lifecycle cue.</summary>
        public AudioClip AudioClip { get; set; }
        public float AudioVolume { get; set; } = 1.0f;
    }

    /// <summary>
    /// Explicit values fix each kind's number, so reordering the members does not change existing
    /// values.
    /// </summary>
    public enum BossTargetSelectorKind
    {
        NearestPlayer = 0,
        RandomPlayer = 1,
        LowestHealthPlayer = 2,
        TargetNearestEdge = 3,
        EveryPlayer = 4,
        Self = 5,
        FarthestPlayer = 6
    }

    public sealed class BossTargetSelectorDefinition
    {
        /// <summary>
        /// An unset selector uses NearestPlayer, the zero value.
        /// </summary>
        public BossTargetSelectorKind Kind { get; set; }

        /// <summary>Zero allows unlimited placement; positive values must stay within 8 gameplay-half-space units.</summary>
        public float MaximumRange { get; set; }

        public float LockBeforeResolveSeconds { get; set; }

        /// <summary>Snapshot the selected point when Pending enters Telegraphing.</summary>
        public bool LockPositionAtTelegraph { get; set; } = true;
    }

    public enum BossAbilityGeometryKind
    {
        Circle = 0,
        Ring = 1,
        Line = 2,
        Cone = 3
    }

    /// <summary>
    /// One closed geometry family per ability keeps validation and runtime hit
    /// allocation independent of content-controlled parameters.
    /// </summary>
    public abstract class BossAbilityGeometryDefinition
    {
        /// <summary>
        /// Each subclass returns a fixed kind, which ties the geometry family to the runtime type.
        /// </summary>
        public abstract BossAbilityGeometryKind Kind { get; }
        public Vector3 LocalOffset { get; set; } = Vector3.zero;
    }

    public sealed class CircleGeometryDefinition : BossAbilityGeometryDefinition
    {
        public override BossAbilityGeometryKind Kind => BossAbilityGeometryKind.Circle;

        /// <summary>(0, 8]. The AOE shell's 4.2 unit radius remains the maximum enclosing proxy.</summary>
        public float Radius { get; set; } = 4.0f;
    }

    public sealed class RingGeometryDefinition : BossAbilityGeometryDefinition
    {
        public override BossAbilityGeometryKind Kind => BossAbilityGeometryKind.Ring;

        /// <summary>Finite non-negative gameplay-half-space distance.</summary>
        public float InnerRadius { get; set; } = 2.0f;

        /// <summary>Greater than zero and no greater than 8, satisfying both spatial contracts.</summary>
        public float OuterRadius { get; set; } = 5.0f;
    }

    public sealed class LineGeometryDefinition : BossAbilityGeometryDefinition
    {
        public override BossAbilityGeometryKind Kind => BossAbilityGeometryKind.Line;

        /// <summary>Greater than zero and no greater than the gameplay-half-space diameter.</summary>
        public float Length { get; set; } = 8.0f;

        /// <summary>Perpendicular thickness; must fit inside 4.2-unit visuals. Positive only.</summary>
        public float Width { get; set; } = 1.0f;
    }

    public sealed class ConeGeometryDefinition : BossAbilityGeometryDefinition
    {
        public override BossAbilityGeometryKind Kind => BossAbilityGeometryKind.Cone;

        public float Radius { get; set; } = 7.0f;

        /// <summary>Opening angle in degrees, centered on the boss's forward direction.</summary>
        public float AngleDegrees { get; set; } = 60.0f;
    }

    /// <summary>
    /// One independently telegraphed encounter behavior. Its action list is
    /// ordered by finite integer order. Gameplay overlaps are allowed.
    /// Its Id must be unique across every global and phase ability in one
    /// definition. Actions may hold at most 32 entries.
    /// </summary>
    public sealed class BossAbilityDefinition
    {
        /// <summary>Safe token unique within a boss.</summary>
        public string Id { get; set; } = string.Empty;

        public BossAbilityTrigger Trigger { get; set; }
        public float InitialDelaySeconds { get; set; }
        public float CooldownSeconds { get; set; }
        public float Probability { get; set; } = 1.0f;
        public int MaxRepeats { get; set; }
        /// <summary>
        /// Required when Trigger is Reactive. On other triggers it is optional, but it is validated
        /// by the same rules when set.
        /// </summary>
        public BossConditionDefinition Condition { get; set; }
        /// <summary>
        /// Timeline, selector, geometry and telegraph are created for each ability, so changing one
        /// ability's instance never alters another's.
        /// </summary>
        public BossAbilityTimelineDefinition Timeline { get; set; } = new BossAbilityTimelineDefinition();
        public BossTargetSelectorDefinition TargetSelector { get; set; } = new BossTargetSelectorDefinition();
        /// <summary>
        /// The default geometry is a circle of radius 4.
        /// </summary>
        public BossAbilityGeometryDefinition Geometry { get; set; } = new CircleGeometryDefinition();
        public BossTelegraphDefinition Telegraph { get; set; } = new BossTelegraphDefinition();
        /// <summary>
        /// Defaults to the shared empty array rather than null, so an ability without actions still
        /// has a readable list.
        /// </summary>
        public IReadOnlyList<BossActionDefinition> Actions { get; set; } = Array.Empty<BossActionDefinition>();
        public BossReactiveRearmPolicy ReactiveRearmPolicy { get; set; }
    }
}
