using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelteTra.BossMaker
{
    /// <summary>
    /// A boss that can be authored, validated, and exported for distribution.
    /// Runtime code may read a definition but never mutates it.
    /// </summary>
    public sealed class BossDefinition
    {
        /// <summary>Lowercase namespaced identifier, for example <c>author.pack.boss</c>.</summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>Non-empty content version for the boss definition, independent of the plugin version.</summary>
        public string ContentVersion { get; set; } = "1.0.0";

        /// <summary>Human-readable name. Plain text only; no markup is interpreted.</summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// The FishNet spawnable name of the extracted boss template. Only
        /// templates registered by the plugin at its initialization are honored.
        /// </summary>
        public string Template { get; set; } = string.Empty;

        /// <summary>
        /// Visual, Stats, Encounter, Persistence and VanillaIntegration are created for each
        /// definition, so no two definitions share a mutable instance.
        /// </summary>
        public BossVisualDefinition Visual { get; set; } = new BossVisualDefinition();

        /// <summary>Server-authoritative stat and reward values. Each logical boss supports one spawned instance.</summary>
        public BossStatOverrides Stats { get; set; } = new BossStatOverrides();

        /// <summary>
        /// Abilities, phases and rewards default to the shared empty array rather than null.
        /// </summary>
        public IReadOnlyList<BossAbilityDefinition> Abilities { get; set; } = Array.Empty<BossAbilityDefinition>();

        public IReadOnlyList<BossPhaseDefinition> Phases { get; set; } = Array.Empty<BossPhaseDefinition>();

        public IReadOnlyList<BossRewardDefinition> Rewards { get; set; } = Array.Empty<BossRewardDefinition>();

        /// <summary>
        /// Left unset, this holds the enum's zero value.
        /// </summary>
        public RewardPolicy RewardPolicy { get; set; }

        /// <summary>Exported authoring snapshot; accepted on the server only when both behaviors agree.</summary>
        public BossEncounterDefinition Encounter { get; set; } = new BossEncounterDefinition();
        public BossPersistenceDefinition Persistence { get; set; } = new BossPersistenceDefinition();

        /// <summary>
        /// Official vanilla protocol: server totals, addressable settlement, ownership inputs,
        /// compressed client observations, terminal barriers, and bounded per-player backlog.
        /// Context-external compatibility only. No unofficial client-setting reads or
        /// client–client/peer-to-peer fallback is permitted.
        /// </summary>
        public BossVanillaIntegrationDefinition VanillaIntegration { get; set; } =
            new BossVanillaIntegrationDefinition();

        /// <summary>Whether the boss health bar should be displayed to players.</summary>
        public bool ShowBossBar { get; set; } = true;

        /// <summary>The explicit reason this definition failed validation (empty if valid).</summary>
        public string FailureMessage { get; internal set; } = string.Empty;

        /// <summary>
        /// Whether this definition is actually spawned in a live session on this
        /// server — i.e. its confirmation accepted it and registered its
        /// template, not merely that it passed validation. Distinct from
        /// <see cref="PackValidationState.Valid"/>, which means "coherent and
        /// complete" only.
        /// </summary>
        public bool Live { get; internal set; }
    }

    /// <summary>A visual replacement for a boss's template renderers.</summary>
    public sealed class BossVisualDefinition
    {
        /// <summary>
        /// A local, extracted prefab asset; the spawn pipeline validates it
        /// against the asset registry before releasing an instance. Authored as
        /// a UnityEngine asset reference, resolved by a bundle-backed adapter.
        /// </summary>
        public GameObject Prefab { get; set; }

        /// <summary>True to hide the template renderers rather than destroy them.</summary>
        public bool DisableTemplateRenderers { get; set; }

        /// <summary>Position relative to the spawned template root; finite values only.</summary>
        public Vector3 LocalPosition { get; set; } = Vector3.zero;

        /// <summary>Rotation relative to the spawned template root; finite values only.</summary>
        public Vector3 LocalEulerAngles { get; set; } = Vector3.zero;

        /// <summary>Scale relative to the spawned template root; finite positive values only.</summary>
        public Vector3 LocalScale { get; set; } = Vector3.one;

        /// <summary>Remove replaced renderer colliders to preserve hook and attack hit detection.</summary>
        public bool RemoveVisualColliders { get; set; } = true;

        /// <summary>Opaque non-secret extension-owned snapshot identity; never an export machine path.</summary>
        public string AssetIdentity { get; set; } = string.Empty;

        /// <summary>Human-authored compatibility marker. Runtime construction still validates the actual bundle.</summary>
        public string DeclaredAssetDigest { get; set; } = string.Empty;
    }

    /// <summary>Fields left at <c>null</c> keep the boss's vanilla template stat.</summary>
    public sealed class BossStatOverrides
    {
        /// <summary>Maximum heal/hook health. The supported fluent API sets a finite bound; null retains vanilla.</summary>
        public int? MaxHealth { get; set; }
        /// <summary>
        /// Null keeps the template value. Stat multiplier actions and active modifier snapshots
        /// carry these same three multipliers, plus the two dash ones.
        /// </summary>
        public float? DamageMultiplier { get; set; }
        public float? MovementSpeedMultiplier { get; set; }
        public float? AttackCooldownMultiplier { get; set; }

        /// <summary>Unsupported until a stable military-blimp-specific dash-force contract exists.</summary>
        public float? DashForceMultiplier { get; set; }

        /// <summary>Unsupported until a stable military-blimp-specific dash-interval contract exists.</summary>
        public float? DashIntervalMultiplier { get; set; }
        /// <summary>
        /// Null keeps the template's knockback resistance, following the rule of this class.
        /// </summary>
        public float? KnockbackResistanceMultiplier { get; set; }

        /// <summary>Finite positive rigidbody mass multiplier; null or one retains the vanilla mass.</summary>
        public float? MassMultiplier { get; set; }

        /// <summary>Finite positive multiplier relative to the vanilla boss scale.</summary>
        public float? ScaleMultiplier { get; set; }

        /// <summary>Unsupported until a stable machine-specific final-value contract exists.</summary>
        public float? VanillaCorpseValueMultiplier { get; set; }
    }
}
