/*
 * Holds one boss ability as authored data: its trigger and rearm policy, an optional condition,
 * timing, repeat and probability settings, and the timeline, targeting, geometry, telegraph and
 * action list it runs. The defaults give a non-null timeline, selector, circle geometry, telegraph
 * and an empty action array.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BelteTra.BossMaker
{
    public sealed class BossAbilityDefinition
    {
        public string Id { get; set; }
        public BossAbilityTrigger Trigger { get; set; } = BossAbilityTrigger.TimerOrHealth;
        public BossReactiveRearmPolicy ReactiveRearmPolicy { get; set; } = BossReactiveRearmPolicy.InitialTruePhaseEnter;
        public BossConditionDefinition Condition { get; set; }
        public float InitialDelaySeconds { get; set; }
        public float CooldownSeconds { get; set; }
        /// <summary>
        /// BossDefinitionValidator accepts 0 to MaximumAbilityRepeats here, and requires a positive
        /// CooldownSeconds once this is above zero.
        /// </summary>
        public int MaxRepeats { get; set; } = -1;
        public float Probability { get; set; } = 1f;
        public BossAbilityTimelineDefinition Timeline { get; set; } = new BossAbilityTimelineDefinition();
        public BossTargetSelectorDefinition TargetSelector { get; set; } = new BossTargetSelectorDefinition();
        public BossAbilityGeometryDefinition Geometry { get; set; } = new CircleGeometryDefinition();
        public BossTelegraphDefinition Telegraph { get; set; } = new BossTelegraphDefinition();
        public IReadOnlyList<BossActionDefinition> Actions { get; set; } = new BossActionDefinition[0];
    }
}
