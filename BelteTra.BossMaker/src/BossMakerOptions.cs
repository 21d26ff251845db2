/*
 * Holds the plugin's tunable settings with their defaults and a Validate method that checks the
 * numeric limits and the debug boss ID. Validate collects one message for every setting that is
 * out of range instead of stopping at the first, and an empty list means all checked settings are
 * acceptable. The defaults pass: 0.15 lies within 0.1 to 1, 8 within 1 to 64, and 0.35 within 0.1
 * to 5.
 */
using System.Collections.Generic;

namespace BelteTra.BossMaker
{
    public sealed class BossMakerOptions
    {
        public bool EnableBossMaker { get; set; } = true;
        public bool AllowUnknownGameBuild { get; set; }
        public bool EnableDebugLogging { get; set; }
        public bool EnableFallbackBossBar { get; set; } = true;
        public bool DumpTemplatesOnStartup { get; set; }
        public bool DumpNetworkPrefabCollections { get; set; }
        public bool EnableDebugSpawn { get; set; }
        public float PhasePollingInterval { get; set; } = 0.15f;
        public int MaximumActiveCustomBosses { get; set; } = 8;
        public int MaximumOwnedMinionsGlobal { get; set; } = 256;
        public int MaximumOwnedHazardsGlobal { get; set; } = 128;
        public int MaximumScheduledAbilitiesGlobal { get; set; } = 128;
        public float MinimumTelegraphLeadTimeSeconds { get; set; } = 0.35f;
        public string DebugBossId { get; set; } = string.Empty;

        public IReadOnlyList<string> Validate()
        {
            var issues = new List<string>();
            // NaN is tested explicitly because it compares false against both bounds and would
            // otherwise pass.
            if (float.IsNaN(PhasePollingInterval) ||
                float.IsInfinity(PhasePollingInterval) ||
                PhasePollingInterval < 0.1f ||
                PhasePollingInterval > 1f)
            {
                issues.Add("PhasePollingInterval must be between 0.1 and 1 second.");
            }
            if (MaximumActiveCustomBosses < 1 || MaximumActiveCustomBosses > 64)
            {
                issues.Add("MaximumActiveCustomBosses must be between 1 and 64.");
            }
            // Minion and hazard caps may be 0, while MaximumScheduledAbilitiesGlobal below must be
            // at least 1.
            if (MaximumOwnedMinionsGlobal < 0 || MaximumOwnedMinionsGlobal > 4096)
            {
                issues.Add("MaximumOwnedMinionsGlobal must be between 0 and 4096.");
            }
            if (MaximumOwnedHazardsGlobal < 0 || MaximumOwnedHazardsGlobal > 4096)
            {
                issues.Add("MaximumOwnedHazardsGlobal must be between 0 and 4096.");
            }
            if (MaximumScheduledAbilitiesGlobal < 1 || MaximumScheduledAbilitiesGlobal > 4096)
            {
                issues.Add("MaximumScheduledAbilitiesGlobal must be between 1 and 4096.");
            }
            if (float.IsNaN(MinimumTelegraphLeadTimeSeconds) ||
                float.IsInfinity(MinimumTelegraphLeadTimeSeconds) ||
                MinimumTelegraphLeadTimeSeconds < 0.1f ||
                MinimumTelegraphLeadTimeSeconds > 5f)
            {
                issues.Add("MinimumTelegraphLeadTimeSeconds must be between 0.1 and 5 seconds.");
            }
            // DebugBossId is checked only when debug spawning is on and the ID is non-empty, so an
            // empty ID with EnableDebugSpawn set adds no issue.
            if (EnableDebugSpawn && !string.IsNullOrEmpty(DebugBossId) &&
                !BossDefinitionValidator.IsValidBossId(DebugBossId))
            {
                issues.Add("DebugBossId is not a valid namespaced boss ID.");
            }
            return issues;
        }
    }
}
