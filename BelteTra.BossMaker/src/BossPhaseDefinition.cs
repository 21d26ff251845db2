/*
 * Describes one boss phase: its health trigger, action and exit action lists, phase abilities and
 * a gate. Collections start as empty arrays and the gate as a new object, so a newly created phase
 * has no null parts.
 */
using System;
using System.Collections.Generic;

namespace BelteTra.BossMaker
{
    public sealed class BossPhaseDefinition
    {
        public string Id { get; set; } = string.Empty;
        public string DisplayName { get; set; }
        public float TriggerHealthFraction { get; set; }

        public IReadOnlyList<BossActionDefinition> Actions { get; set; } = Array.Empty<BossActionDefinition>();
        public IReadOnlyList<BossActionDefinition> ExitActions { get; set; } = Array.Empty<BossActionDefinition>();
        public IReadOnlyList<BossAbilityDefinition> Abilities { get; set; } = Array.Empty<BossAbilityDefinition>();
        public BossPhaseGateDefinition Gate { get; set; } = new BossPhaseGateDefinition();
    }

    public sealed class BossPhaseGateDefinition
    {
        public bool Enabled { get; set; }
        public float MinimumDurationSeconds { get; set; }
        /// <summary>
        /// This is the only gate member given a non-default starting value, so a new gate has a 30
        /// second maximum.
        /// </summary>
        public float MaximumDurationSeconds { get; set; } = 30f;
        public string RequiredAbilityId { get; set; } = string.Empty;
        public bool ProtectFromDefeat { get; set; }
    }
}
