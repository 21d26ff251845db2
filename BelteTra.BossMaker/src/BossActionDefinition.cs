/*
 * Holds the data types for authored boss actions and two immutable result snapshots, plus a helper
 * that derives deterministic identities. Each action type reports a constant kind, so the runtime
 * type alone fixes which kind it is. Both snapshot constructors check every argument first and
 * throw before assigning any property, so a snapshot that exists has passed all its checks.
 * PhaseActionIdentity turns a parent seed, phase ID, action ordinal and minion index into integer
 * seeds and minion encounter IDs. It packs the ordinal and index into the low bits, and both are
 * limited to 0 through 31 so they fit there.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace BelteTra.BossMaker
{
    /// <summary>
    /// Common data contract for one authored action. Every concrete action type
    /// maps to a server-validated encounter-action kind; adding a new kind must
    /// update the contract schema and the server schema together.
    /// </summary>
    public abstract class BossActionDefinition
    {
        /// <summary>
        /// Each concrete action overrides this with a constant, so the kind cannot drift from the
        /// properties the type exposes.
        /// </summary>
        public abstract BossActionKind Kind { get; }

        /// <summary>Unique within its owning ability; a safe token, never a secret.</summary>
        public string Id { get; set; } = string.Empty;
    }

    /// <summary>Declarative modifier; numeric values reference the template stat set.</summary>
    public sealed class StatMultiplierAction : BossActionDefinition
    {
        /// <summary>
        /// The kind property has no setter, so setting the values below never changes the kind.
        /// </summary>
        public override BossActionKind Kind => BossActionKind.StatMultiplier;

        /// <summary>Token identifying which layer one action owns for exact reversal.</summary>
        public string ModifierId { get; set; } = string.Empty;

        /// <summary>
        /// These five nullable multipliers have the same shape as the active-modifier snapshot
        /// below. That constructor rejects a layer where all five are null and range-checks each
        /// one that has a value.
        /// </summary>
        public float? DamageMultiplier { get; set; }
        public float? MovementSpeedMultiplier { get; set; }
        public float? AttackCooldownMultiplier { get; set; }
        public float? DashForceMultiplier { get; set; }
        public float? DashIntervalMultiplier { get; set; }
        /// <summary>
        /// The active-modifier snapshot refuses Permanent, so only the other lifetimes can appear
        /// as reversible layers there.
        /// </summary>
        public BossModifierLifetime Lifetime { get; set; }

        /// <summary>Positive only for Timed lifetimes; another lifetime must have zero.</summary>
        public float DurationSeconds { get; set; }
    }

    /// <summary>
    /// By default this spawns one minion, allows at most one alive from this action, uses group
    /// "default" with the Persist cleanup policy, and sets LifetimeSeconds to zero.
    /// </summary>
    public sealed class SpawnMinionsAction : BossActionDefinition
    {
        public override BossActionKind Kind => BossActionKind.SpawnMinions;
        public string TemplateName { get; set; }
        public string RegisteredBossId { get; set; }
        public int Count { get; set; } = 1;
        public float SpawnRadius { get; set; } = 4.0f;
        public int MaxAliveFromThisAction { get; set; } = 1;
        public string GroupId { get; set; } = "default";
        public MinionCleanupPolicy CleanupPolicy { get; set; } = MinionCleanupPolicy.Persist;
        public float LifetimeSeconds { get; set; } = 0.0f;
        public BossPlacementDefinition Placement { get; set; }
        public BossFormationDefinition Formation { get; set; }
    }

    /// <summary>
    /// The new enabled state is kept only when Persistent is set. Both flags default to true, so a
    /// fresh action enables the node and keeps it enabled.
    /// </summary>
    public sealed class ToggleVisualNodeAction : BossActionDefinition
    {
        public override BossActionKind Kind => BossActionKind.ToggleVisualNode;

        /// <summary>Path is relative to the visual root; lookup never leaves that root.</summary>
        public string RelativeTransformPath { get; set; } = string.Empty;

        public bool Enabled { get; set; } = true;
        public bool Persistent { get; set; } = true;
    }

    /// <summary>
    /// The default ScaleMultiplier of 1.0 leaves the visual scale as it was.
    /// </summary>
    public sealed class SetVisualScaleAction : BossActionDefinition
    {
        public override BossActionKind Kind => BossActionKind.SetVisualScale;
        public float ScaleMultiplier { get; set; } = 1.0f;
        public bool Persistent { get; set; } = true;
    }

    /// <summary>An approved local clip validated and resolved by the plugin's asset registry.</summary>
    public sealed class PlayAudioAction : BossActionDefinition
    {
        public override BossActionKind Kind => BossActionKind.PlayAudio;

        /// <summary>Authoring reference; export maps this to a validated registry entry.</summary>
        public AudioClip Clip { get; set; }

        public float Volume { get; set; } = 1.0f;
        public float SpatialBlend { get; set; } = 1.0f;
    }

    /// <summary>
    /// The offset, rotation and scale default to identity values, so only the anchor places a fresh
    /// effect.
    /// </summary>
    public sealed class SpawnVisualEffectAction : BossActionDefinition
    {
        public override BossActionKind Kind => BossActionKind.SpawnVisualEffect;
        public GameObject Prefab { get; set; }
        public BossVisualEffectAnchor Anchor { get; set; }
        public bool ParentToBoss { get; set; } = true;
        public bool AlignToAbilityDirection { get; set; }
        public Vector3 LocalOffset { get; set; } = Vector3.zero;
        public Vector3 LocalEulerAngles { get; set; } = Vector3.zero;
        public Vector3 LocalScale { get; set; } = Vector3.one;

        /// <summary>Positive seconds, finite, and at most the server's effect cap.</summary>
        public float Lifetime { get; set; } = 5.0f;
    }

    /// <summary>
    /// DurationSeconds and TickIntervalSeconds both default to zero, so these fields must be set
    /// before the documented positive ranges hold.
    /// </summary>
    public sealed class AreaDamageAction : BossActionDefinition
    {
        public override BossActionKind Kind => BossActionKind.AreaDamage;

        /// <summary>Positive seconds, finite, and at most 10 seconds for the initial lifecycle.</summary>
        public float DurationSeconds { get; set; }

        /// <summary>Finite and from 0.1 through the effective duration for repeated damage.</summary>
        public float TickIntervalSeconds { get; set; }

        /// <summary>Positive exact damage; the server never applies percentages.</summary>
        public int Damage { get; set; } = 1;

        /// <summary>1..16; each player may be hit at most this many times by this authorization.</summary>
        public int MaxHitsPerTarget { get; set; } = 1;

        /// <summary>Preserved for the contract; area actions deliberately ignore it.</summary>
        public float VerticalTolerance { get; set; } = 4.0f;
    }

    /// <summary>
    /// Defaults give a magnitude of 5 with at most 20 velocity change. DurationSeconds defaults to
    /// zero, which means an instantaneous impulse.
    /// </summary>
    public sealed class ForceAction : BossActionDefinition
    {
        public override BossActionKind Kind => BossActionKind.Force;
        public BossForceMode Mode { get; set; }
        public float Magnitude { get; set; } = 5.0f;
        public float VerticalTolerance { get; set; } = 4.0f;
        public float VerticalMultiplier { get; set; } = 1.0f;
        public float MaximumVelocityChange { get; set; } = 20.0f;

        /// <summary>Zero is allowed for an instantaneous impulse; positive values are bounded.</summary>
        public float DurationSeconds { get; set; }
    }

    /// <summary>
    /// Defaults give an impulse of 16, keep 15% of prior velocity and cap speed at 40.
    /// MaximumTravelDistance, StoppingDistance and BrakeDurationSeconds start at zero.
    /// </summary>
    public sealed class DashAction : BossActionDefinition
    {
        public override BossActionKind Kind => BossActionKind.Dash;
        public float Impulse { get; set; } = 16.0f;
        public float VerticalImpulse { get; set; }
        public float RetainedVelocityFraction { get; set; } = 0.15f;
        public float MaximumSpeed { get; set; } = 40.0f;
        public float ExitVelocityFraction { get; set; } = 1.0f;
        public float MaximumTravelDistance { get; set; }
        public float StoppingDistance { get; set; }
        public float BrakeDurationSeconds { get; set; }
    }

    /// <summary>
    /// Bounded, owner-authored projection of an action result. It deliberately
    /// never exposes a server callback, coordinate space, exception type, or
    /// transport model to environment-specific consumers.
    /// </summary>
    public sealed class BossActionResultSnapshot
    {
        /// <summary>
        /// The checks run in parameter order and the first failure throws. Properties are assigned
        /// only after every check passes, so a failed call never exposes a half-built snapshot.
        /// </summary>
        public BossActionResultSnapshot(
            string encounterId,
            string bossId,
            string actionId,
            BossActionKind actionKind,
            int actionOrdinal,
            long sequence,
            long serverTick,
            double serverTime,
            BossActionExecutionStatus status,
            BossActionResultCode code,
            int attemptedTargets = 0,
            int affectedTargets = 0,
            int spawnedEntities = 0,
            string phaseId = null,
            string abilityId = null,
            string message = null)
        {
            // The encounter validator returns a result instead of throwing. Its message becomes
            // the ArgumentException text, so callers see the validator's exact reason.
            EncounterIdValidationResult idValidation = EncounterIdValidator.Validate(encounterId);
            if (!idValidation.IsValid)
            {
                throw new ArgumentException(idValidation.Message, nameof(encounterId));
            }

            // Boss IDs go through the definition validator's own rule. The error text names the
            // required normalized namespaced form.
            if (!BossDefinitionValidator.IsValidBossId(bossId))
            {
                throw new ArgumentException(
                    "BossId must be a normalized namespaced boss ID.",
                    nameof(bossId));
            }

            // The action ID is required and length-bounded by the action limit. In contrast,
            // phaseId and abilityId below are optional.
            EncounterContractValidation.RequireSafeToken(actionId, nameof(actionId), BossDefinitionValidator.MaximumActionIdLength);
            // Enum.IsDefined rejects integer casts that name no member, such as
            // (BossActionKind)999.
            if (!Enum.IsDefined(typeof(BossActionKind), actionKind))
            {
                throw new ArgumentOutOfRangeException(nameof(actionKind));
            }

            // Ordinals run from 0 to 31, the same range PhaseActionIdentity accepts. An ordinal
            // stored here therefore fits the 5-bit slot used for seeds.
            if (actionOrdinal < 0 || actionOrdinal >= 32)
            {
                throw new ArgumentOutOfRangeException(nameof(actionOrdinal));
            }

            if (sequence < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(sequence));
            }

            if (serverTick < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(serverTick));
            }

            // The IsFinite check comes first so that NaN and infinities are rejected. A plain
            // less-than test alone would let NaN through.
            if (!EncounterContractValidation.IsFinite(serverTime) || serverTime < 0.0d)
            {
                throw new ArgumentOutOfRangeException(nameof(serverTime));
            }

            if (!Enum.IsDefined(typeof(BossActionExecutionStatus), status))
            {
                throw new ArgumentOutOfRangeException(nameof(status));
            }

            if (!Enum.IsDefined(typeof(BossActionResultCode), code))
            {
                throw new ArgumentOutOfRangeException(nameof(code));
            }

            // Affected is bounded by attempted, while spawned is bounded separately. For example,
            // 3 attempted with 4 affected throws, but 0 attempted with 5 spawned passes. Every
            // count failure reports attemptedTargets as the parameter name.
            if (attemptedTargets < 0
                || attemptedTargets > BossDefinitionValidator.MaximumActionResultCount
                || affectedTargets < 0
                || affectedTargets > attemptedTargets
                || spawnedEntities < 0
                || spawnedEntities > BossDefinitionValidator.MaximumActionResultCount)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(attemptedTargets),
                    "Action result counts are inconsistent or exceed their bound.");
            }

            // Null skips validation, but an empty string still goes to RequireSafeToken. So null
            // and empty are not treated the same.
            if (phaseId != null)
            {
                EncounterContractValidation.RequireSafeToken(
                    phaseId,
                    nameof(phaseId),
                    BossDefinitionValidator.MaximumPhaseIdLength);
            }

            if (abilityId != null)
            {
                EncounterContractValidation.RequireSafeToken(
                    abilityId,
                    nameof(abilityId),
                    BossDefinitionValidator.MaximumAbilityIdLength);
            }

            // Only the length is bounded here; the content of the message is not checked.
            if (message != null && message.Length > BossDefinitionValidator.MaximumResultMessageLength)
            {
                throw new ArgumentOutOfRangeException(nameof(message));
            }

            EncounterId = encounterId;
            BossId = bossId;
            ActionId = actionId;
            ActionKind = actionKind;
            ActionOrdinal = actionOrdinal;
            Sequence = sequence;
            ServerTick = serverTick;
            ServerTime = serverTime;
            Status = status;
            Code = code;
            AttemptedTargets = attemptedTargets;
            AffectedTargets = affectedTargets;
            SpawnedEntities = spawnedEntities;
            PhaseId = phaseId;
            AbilityId = abilityId;
            // A null message is stored as an empty string, so readers never see a null Message.
            Message = message ?? string.Empty;
        }

        public string EncounterId { get; }
        public string BossId { get; }
        public string ActionId { get; }
        public BossActionKind ActionKind { get; }
        public int ActionOrdinal { get; }
        public long Sequence { get; }
        public long ServerTick { get; }
        public double ServerTime { get; }
        public BossActionExecutionStatus Status { get; }
        public BossActionResultCode Code { get; }
        public int AttemptedTargets { get; }
        public int AffectedTargets { get; }
        public int SpawnedEntities { get; }
        public string PhaseId { get; }
        public string AbilityId { get; }
        public string Message { get; }
        /// <summary>
        /// Skipped also counts as not succeeded, even though it is not Failed.
        /// </summary>
        public bool Succeeded => Status == BossActionExecutionStatus.Applied;
    }

    /// <summary>
    /// Bounded read-only projection of one reversible environment-owned actor
    /// mode layer. It deliberately exposes deterministic causality and expiry
    /// identity while withholding transport handles, mutable references, and
    /// target composition.
    /// </summary>
    public sealed class BossActiveModifierSnapshot
    {
        /// <summary>
        /// This overload passes null for both dash multipliers and forwards everything else. It
        /// runs the same checks as the full constructor.
        /// </summary>
        public BossActiveModifierSnapshot(
            string modifierId,
            string sourceActionId,
            long sourceSequence,
            BossModifierLifetime lifetime,
            float? damageMultiplier,
            float? movementSpeedMultiplier,
            float? attackCooldownMultiplier,
            string phaseId = null,
            string abilityId = null,
            double? expiresAtServerTime = null)
            : this(
                  modifierId,
                  sourceActionId,
                  sourceSequence,
                  lifetime,
                  damageMultiplier,
                  movementSpeedMultiplier,
                  attackCooldownMultiplier,
                  null,
                  null,
                  phaseId,
                  abilityId,
                  expiresAtServerTime)
        {
        }

        /// <summary>
        /// The order of checks matters. Identity and lifetime come first, then each multiplier's
        /// range, then the rule that at least one multiplier is present, then the optional IDs and
        /// the lifetime-specific rules.
        /// </summary>
        public BossActiveModifierSnapshot(
            string modifierId,
            string sourceActionId,
            long sourceSequence,
            BossModifierLifetime lifetime,
            float? damageMultiplier,
            float? movementSpeedMultiplier,
            float? attackCooldownMultiplier,
            float? dashForceMultiplier,
            float? dashIntervalMultiplier,
            string phaseId = null,
            string abilityId = null,
            double? expiresAtServerTime = null)
        {
            EncounterContractValidation.RequireSafeToken(modifierId, nameof(modifierId), BossDefinitionValidator.MaximumModifierIdLength);
            EncounterContractValidation.RequireSafeToken(sourceActionId, nameof(sourceActionId), BossDefinitionValidator.MaximumActionIdLength);
            if (!Enum.IsDefined(typeof(BossModifierLifetime), lifetime)) { throw new ArgumentOutOfRangeException(nameof(lifetime)); }
            // Permanent is rejected after the defined-enum check, so an undefined value reports
            // ArgumentOutOfRange instead of this message.
            if (lifetime == BossModifierLifetime.Permanent) { throw new ArgumentException("Active modifier snapshots represent reversible layers and cannot use Permanent lifetime.", nameof(lifetime)); }
            if (sourceSequence < 0) { throw new ArgumentOutOfRangeException(nameof(sourceSequence)); }
            ValidateMultiplier(damageMultiplier, nameof(damageMultiplier));
            ValidateMultiplier(movementSpeedMultiplier, nameof(movementSpeedMultiplier));
            ValidateMultiplier(attackCooldownMultiplier, nameof(attackCooldownMultiplier));
            ValidateMultiplier(dashForceMultiplier, nameof(dashForceMultiplier));
            ValidateMultiplier(dashIntervalMultiplier, nameof(dashIntervalMultiplier));
            // A layer with every multiplier null would change nothing, so it is refused. The
            // exception names damageMultiplier whichever one was left out.
            if (!damageMultiplier.HasValue && !movementSpeedMultiplier.HasValue && !attackCooldownMultiplier.HasValue && !dashForceMultiplier.HasValue && !dashIntervalMultiplier.HasValue)
            {
                throw new ArgumentException("An active modifier must change at least one supported multiplier.", nameof(damageMultiplier));
            }

            if (phaseId != null)
            {
                EncounterContractValidation.RequireSafeToken(phaseId, nameof(phaseId), BossDefinitionValidator.MaximumPhaseIdLength);
            }

            if (abilityId != null)
            {
                EncounterContractValidation.RequireSafeToken(abilityId, nameof(abilityId), BossDefinitionValidator.MaximumAbilityIdLength);
            }

            if (expiresAtServerTime.HasValue)
            {
                // The expiry is validated here only when present. Whether it must be present is
                // decided by the lifetime check that follows.
                if (!EncounterContractValidation.IsFinite(expiresAtServerTime.Value) || expiresAtServerTime.Value < 0.0d)
                {
                    throw new ArgumentOutOfRangeException(nameof(expiresAtServerTime));
                }
            }

            // Timed must have an expiry, and every other lifetime must have none. For example,
            // Timed with null throws, and UntilPhaseExit with 12.0 also throws.
            if ((lifetime == BossModifierLifetime.Timed) != expiresAtServerTime.HasValue)
            {
                throw new ArgumentException("Timed modifiers require an expiry; other lifetimes cannot carry one.", nameof(expiresAtServerTime));
            }

            // Only UntilPhaseExit requires a phase owner. Other lifetimes may still carry a
            // phaseId, which is validated above.
            if (lifetime == BossModifierLifetime.UntilPhaseExit && phaseId == null)
            {
                throw new ArgumentException("UntilPhaseExit modifiers require an owning PhaseId.", nameof(phaseId));
            }

            // Here the sequence must be at least 1, while the general check above allows 0. A
            // source sequence of 0 therefore fails only for UntilAbilityEnd.
            if (lifetime == BossModifierLifetime.UntilAbilityEnd && (abilityId == null || sourceSequence <= 0))
            {
                throw new ArgumentException("UntilAbilityEnd modifiers require an owning AbilityId and positive source sequence.", nameof(abilityId));
            }

            ModifierId = modifierId;
            SourceActionId = sourceActionId;
            SourceSequence = sourceSequence;
            Lifetime = lifetime;
            DamageMultiplier = damageMultiplier;
            MovementSpeedMultiplier = movementSpeedMultiplier;
            AttackCooldownMultiplier = attackCooldownMultiplier;
            DashForceMultiplier = dashForceMultiplier;
            DashIntervalMultiplier = dashIntervalMultiplier;
            PhaseId = phaseId;
            AbilityId = abilityId;
            ExpiresAtServerTime = expiresAtServerTime;
        }

        public string ModifierId { get; }
        public string SourceActionId { get; }
        public long SourceSequence { get; }
        public BossModifierLifetime Lifetime { get; }
        public float? DamageMultiplier { get; }
        public float? MovementSpeedMultiplier { get; }
        public float? AttackCooldownMultiplier { get; }
        public float? DashForceMultiplier { get; }
        public float? DashIntervalMultiplier { get; }
        public string PhaseId { get; }
        public string AbilityId { get; }
        /// <summary>Present only for Timed modifiers.</summary>
        public double? ExpiresAtServerTime { get; }

        /// <summary>
        /// A null value passes. NaN, infinities, and values outside the validator's minimum and
        /// maximum throw, with both bounds inclusive.
        /// </summary>
        private static void ValidateMultiplier(float? value, string parameterName)
        {
            if (value.HasValue && (float.IsNaN(value.Value) || float.IsInfinity(value.Value) || value.Value < BossDefinitionValidator.MinimumMultiplier || value.Value > BossDefinitionValidator.MaximumMultiplier))
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }
        }
    }

    /// <summary>
    /// Seeds and IDs are pure functions of their inputs. The same parent seed, phase, ordinal and
    /// index always give the same result.
    /// </summary>
    internal static class PhaseActionIdentity
    {
        internal const int MaximumEncounterIdLength = 256;
        private const int OrdinalBits = 5;
        /// <summary>
        /// Five bits give a mask of 31 (binary 11111). It bounds both the ordinal and the minion
        /// index.
        /// </summary>
        private const uint OrdinalMask = (1u << OrdinalBits) - 1u;

        /// <summary>
        /// The scope mask clears the sign bit and the low 5 bits, then the ordinal fills them, so
        /// the seed is never negative. For example, ordinal 7 sets the low bits to 00111, and
        /// actions in one phase differ only there.
        /// </summary>
        internal static int CreateActionSeed(
            int parentSeed,
            string phaseId,
            int actionOrdinal)
        {
            ValidatePhaseId(phaseId);
            ValidateActionOrdinal(actionOrdinal);
            uint scope = CreateScope(parentSeed, phaseId);
            return unchecked((int)((scope & 0x7FFFFFE0u) | (uint)actionOrdinal));
        }

        /// <summary>
        /// Here the low 10 bits are cleared and hold (ordinal &lt;&lt; 5) | index. For example,
        /// ordinal 3 and index 2 give 3×32+2 = 98. The largest value, 31×32+31 = 1023, still fits
        /// in 10 bits.
        /// </summary>
        internal static int CreateMinionSeed(
            int parentSeed,
            string phaseId,
            int actionOrdinal,
            int minionIndex)
        {
            ValidatePhaseId(phaseId);
            ValidateActionOrdinal(actionOrdinal);
            ValidateMinionIndex(minionIndex);
            uint scope = CreateScope(parentSeed, phaseId);
            uint ordinal = (uint)((actionOrdinal << OrdinalBits) | minionIndex);
            return unchecked((int)((scope & 0x7FFFFC00u)
                | ordinal));
        }

        /// <summary>
        /// The readable form is returned when it fits in 256 characters. For example, parent "enc",
        /// phase "p1", ordinal 2 and index 0 give "enc:p1:minion:a2:i0".
        /// </summary>
        internal static string CreateMinionEncounterId(
            string parentEncounterId,
            string bossId,
            string phaseId,
            int actionOrdinal,
            int minionIndex)
        {
            if (parentEncounterId == null)
            {
                throw new ArgumentNullException(nameof(parentEncounterId));
            }

            if (bossId == null)
            {
                throw new ArgumentNullException(nameof(bossId));
            }

            ValidatePhaseId(phaseId);
            ValidateActionOrdinal(actionOrdinal);
            ValidateMinionIndex(minionIndex);

            // Invariant culture keeps the digits identical whatever the server's current culture
            // is.
            string ordinal = actionOrdinal.ToString(CultureInfo.InvariantCulture);
            string member = minionIndex.ToString(CultureInfo.InvariantCulture);
            string semantic = parentEncounterId + ":" + phaseId + ":minion:a" + ordinal
                + ":i" + member;
            if (semantic.Length <= MaximumEncounterIdLength)
            {
                return semantic;
            }

            // Past 256 characters, the whole readable string is hashed to 8 hex digits. The parent
            // ID then survives only inside that hash, and the bossId becomes the prefix instead.
            string hash = DeterministicIdentityAllocator.Fnv1A(semantic)
                .ToString("x8", CultureInfo.InvariantCulture);
            string suffix = ":minion:" + hash + ":a" + ordinal + ":i" + member;
            // The suffix is at most ":minion:" (8) + 8 hex + ":a31" (4) + ":i31" (4) = 24
            // characters. So the bossId is cut to at most 232 characters, and a shorter bossId is
            // kept whole.
            int prefixLength = Math.Min(bossId.Length, MaximumEncounterIdLength - suffix.Length);
            return bossId.Substring(0, prefixLength) + suffix;
        }

        /// <summary>
        /// The parent seed, the phase hash and a fixed constant are mixed by XOR, multiplied with
        /// wraparound, and then the high half is folded into the low half. A change in one input
        /// therefore also changes the low bits.
        /// </summary>
        private static uint CreateScope(int parentSeed, string phaseId)
        {
            // Unchecked makes the multiply wrap instead of throwing when the project builds with
            // overflow checking.
            unchecked
            {
                uint phaseHash = DeterministicIdentityAllocator.Fnv1A(phaseId);
                uint hashed = (uint)((parentSeed ^ (int)phaseHash ^ unchecked((int)0x9E3779B9))
                    * 16777619);
                return hashed ^ (hashed >> 16);
            }
        }

        /// <summary>
        /// Only null and empty are refused here. The phase ID's format is not checked by this
        /// class.
        /// </summary>
        private static void ValidatePhaseId(string phaseId)
        {
            if (string.IsNullOrEmpty(phaseId))
            {
                throw new ArgumentException("A phase ID is required.", nameof(phaseId));
            }
        }

        private static void ValidateActionOrdinal(int actionOrdinal)
        {
            // Both bounds allow at most 31, so an ordinal can never spill into the scope bits that
            // the seed masks keep.
            if (actionOrdinal < 0 || actionOrdinal >= 32
                || actionOrdinal > OrdinalMask)
            {
                throw new ArgumentOutOfRangeException(nameof(actionOrdinal));
            }
        }

        private static void ValidateMinionIndex(int minionIndex)
        {
            // The index shares the 5-bit limit, so in a minion seed it cannot overlap the shifted
            // ordinal.
            if (minionIndex < 0
                || minionIndex >= 32
                || minionIndex > OrdinalMask)
            {
                throw new ArgumentOutOfRangeException(nameof(minionIndex));
            }
        }
    }
}
