using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Immutable save record of one owned minion. The constructor throws ArgumentException on
/// inconsistent input, so every instance has a parseable resource id, a valid recipe and an
/// existing native item of a known ItemID. Optional ids are stored as empty strings when null.
/// </summary>
internal sealed class OwnedMinionCheckpoint
{
    private readonly SpawnMinionsAction _recipe;

    internal OwnedMinionCheckpoint(
        string resourceId,
        string ownerEncounterId,
        string ownerBossId,
        string groupId,
        string phaseId,
        string abilityId,
        string scopeId,
        MinionCleanupPolicy cleanupPolicy,
        long spawnedSequence,
        double? remainingLifetimeSeconds,
        SpawnMinionsAction recipe,
        string nativeSavedItemJson,
        int currentHealth,
        int maximumHealth,
        Vector3 position,
        Quaternion rotation,
        Vector3 rootScale,
        string? childEncounterId,
        string ownerContentVersion,
        string ownerDefinitionDigest,
        IReadOnlyList<BossSessionSettingValue>? ownerSettings)
    {
        if (!EncounterIdValidator.Validate(ownerEncounterId).IsValid || string.IsNullOrWhiteSpace(ownerBossId))
            throw new ArgumentException("A minion checkpoint requires its owner encounter and boss identities.");
        ResourceSequence = ParseResourceSequence(resourceId, ownerEncounterId);
        if (childEncounterId != null && !EncounterIdValidator.Validate(childEncounterId).IsValid)
            throw new ArgumentException("A minion checkpoint child encounter identity is invalid.", nameof(childEncounterId));
        if (!Enum.IsDefined(typeof(MinionCleanupPolicy), cleanupPolicy) || spawnedSequence < 0L)
            throw new ArgumentException("A minion checkpoint cleanup policy or spawn sequence is invalid.");
        // Null means no expiry. A saved lifetime is the time still left, so it must be positive.
        if (remainingLifetimeSeconds.HasValue && (double.IsNaN(remainingLifetimeSeconds.Value) ||
            double.IsInfinity(remainingLifetimeSeconds.Value) || remainingLifetimeSeconds.Value <= 0d))
            throw new ArgumentException("A minion checkpoint remaining lifetime must be finite and positive.", nameof(remainingLifetimeSeconds));
        // The same bounds as a living boss checkpoint: 1 to 10,000,000, current never above maximum.
        if (maximumHealth <= 0 || maximumHealth > BossDefinitionValidator.MaximumHealth || currentHealth <= 0 || currentHealth > maximumHealth)
            throw new ArgumentException("A minion checkpoint requires bounded positive current and maximum health.");
        if (!IsFinite(position) || !IsFinite(rootScale) ||
            !IsFinite(rotation.x) || !IsFinite(rotation.y) || !IsFinite(rotation.z) || !IsFinite(rotation.w))
            throw new ArgumentException("A minion checkpoint pose must be finite.");
        NativeItemId = ReadNativeItemId(nativeSavedItemJson);
        _recipe = CloneRecipe(recipe);
        ResourceId = resourceId;
        OwnerEncounterId = ownerEncounterId;
        OwnerBossId = ownerBossId;
        GroupId = groupId ?? string.Empty;
        PhaseId = phaseId ?? string.Empty;
        AbilityId = abilityId ?? string.Empty;
        ScopeId = scopeId ?? string.Empty;
        CleanupPolicy = cleanupPolicy;
        SpawnedSequence = spawnedSequence;
        RemainingLifetimeSeconds = remainingLifetimeSeconds;
        NativeSavedItemJson = nativeSavedItemJson;
        CurrentHealth = currentHealth;
        MaximumHealth = maximumHealth;
        Position = position;
        Rotation = rotation;
        RootScale = rootScale;
        ChildEncounterId = childEncounterId;
        OwnerContentVersion = ownerContentVersion ?? throw new ArgumentNullException(nameof(ownerContentVersion));
        OwnerDefinitionDigest = ownerDefinitionDigest ?? throw new ArgumentNullException(nameof(ownerDefinitionDigest));
        // A record saved without settings has none; the copy keeps later caller changes out.
        BossSessionSettingValue[] settings = new BossSessionSettingValue[ownerSettings?.Count ?? 0];
        for (int index = 0; index < settings.Length; index++) settings[index] = ownerSettings![index];
        OwnerSettings = Array.AsReadOnly(settings);
    }

    internal string ResourceId { get; }
    internal string OwnerEncounterId { get; }
    internal string OwnerBossId { get; }
    internal string GroupId { get; }
    internal string PhaseId { get; }
    internal string AbilityId { get; }
    internal string ScopeId { get; }
    internal MinionCleanupPolicy CleanupPolicy { get; }
    internal long SpawnedSequence { get; }
    internal double? RemainingLifetimeSeconds { get; }
    internal SpawnMinionsAction Recipe => _recipe;
    internal string NativeSavedItemJson { get; }
    internal int CurrentHealth { get; }
    internal int MaximumHealth { get; }
    internal Vector3 Position { get; }
    internal Quaternion Rotation { get; }
    internal Vector3 RootScale { get; }
    internal string? ChildEncounterId { get; }
    internal string OwnerContentVersion { get; }
    internal string OwnerDefinitionDigest { get; }
    internal IReadOnlyList<BossSessionSettingValue> OwnerSettings { get; }

    /// <summary>
    /// The native ItemID read from the saved item, which the spawned minion must have again.
    /// </summary>
    internal byte NativeItemId { get; }

    /// <summary>
    /// The counter value encoded in the resource id, e.g. 42 for "e1/minion/000000000000002a".
    /// </summary>
    internal long ResourceSequence { get; }

    /// <summary>
    /// Rebuilds the ledger record at restore time. The remaining lifetime counts from now, and
    /// the cleanup triggers follow the cleanup policy exactly as for a live spawn.
    /// </summary>
    internal OwnedResourceDescriptor CreateDescriptor(int? ownerNetworkObjectId, double now)
    {
        if (double.IsNaN(now) || double.IsInfinity(now) || now < 0d) throw new ArgumentOutOfRangeException(nameof(now));
        double expiresAt = RemainingLifetimeSeconds.HasValue ? now + RemainingLifetimeSeconds.Value : 0d;
        return new OwnedResourceDescriptor(ResourceId, OwnerEncounterId, OwnerBossId, ownerNetworkObjectId,
            OwnedResourceKind.Minion, GroupId, PhaseId, AbilityId, ScopeId,
            EncounterOwnershipRegistry.Map(CleanupPolicy), expiresAt);
    }

    /// <summary>
    /// Returns a deep copy that shares nothing with the source. Throws ArgumentException when the
    /// recipe breaks the declarative rules a registered definition already meets: exactly one of
    /// TemplateName or RegisteredBossId, count and maximum alive 1 to 32, a finite radius and
    /// lifetime within their ceilings, a known cleanup policy and a safe group id.
    /// </summary>
    internal static SpawnMinionsAction CloneRecipe(SpawnMinionsAction recipe)
    {
        if (recipe == null) throw new ArgumentNullException(nameof(recipe));
        if (recipe.Id == null ||
            string.IsNullOrWhiteSpace(recipe.TemplateName) == string.IsNullOrWhiteSpace(recipe.RegisteredBossId) ||
            recipe.Count <= 0 || recipe.Count > BossDefinitionValidator.MaximumMinionsPerAction ||
            recipe.MaxAliveFromThisAction <= 0 || recipe.MaxAliveFromThisAction > BossDefinitionValidator.MaximumMinionsPerAction ||
            !IsFinite(recipe.SpawnRadius) || recipe.SpawnRadius < 0f || recipe.SpawnRadius > BossDefinitionValidator.MaximumSpawnRadius ||
            !IsFinite(recipe.LifetimeSeconds) || recipe.LifetimeSeconds < 0f || recipe.LifetimeSeconds > BossDefinitionValidator.MaximumAbilityDuration ||
            !Enum.IsDefined(typeof(MinionCleanupPolicy), recipe.CleanupPolicy) ||
            !EncounterContractValidation.IsSafeToken(recipe.GroupId, BossDefinitionValidator.MaximumMinionGroupIdLength))
        {
            throw new ArgumentException("The minion recipe is not a valid declarative spawn action.", nameof(recipe));
        }
        BossPlacementDefinition? placement = recipe.Placement;
        BossFormationDefinition? formation = recipe.Formation;
        return new SpawnMinionsAction
        {
            Id = recipe.Id,
            TemplateName = recipe.TemplateName,
            RegisteredBossId = recipe.RegisteredBossId,
            Count = recipe.Count,
            SpawnRadius = recipe.SpawnRadius,
            MaxAliveFromThisAction = recipe.MaxAliveFromThisAction,
            GroupId = recipe.GroupId,
            CleanupPolicy = recipe.CleanupPolicy,
            LifetimeSeconds = recipe.LifetimeSeconds,
            Placement = placement is null ? null : new BossPlacementDefinition
            {
                Mode = placement.Mode,
                LocalOffset = placement.LocalOffset,
                SearchRadius = placement.SearchRadius,
                VerticalSearchDistance = placement.VerticalSearchDistance,
                ClearanceRadius = placement.ClearanceRadius,
                UseBossBodyClearance = placement.UseBossBodyClearance,
                MaximumAttempts = placement.MaximumAttempts,
                SocketPath = placement.SocketPath,
                FailurePolicy = placement.FailurePolicy
            },
            Formation = formation is null ? null : new BossFormationDefinition
            {
                Kind = formation.Kind,
                Radius = formation.Radius,
                Spacing = formation.Spacing,
                AngleDegrees = formation.AngleDegrees,
                YawOffsetDegrees = formation.YawOffsetDegrees,
                FaceCenter = formation.FaceCenter,
                SocketPaths = formation.SocketPaths is null ? Array.Empty<string>() : formation.SocketPaths.ToArray()
            }
        };
    }

    /// <summary>
    /// Resource ids are written as owner encounter id, "/minion/", then 16 lower-case hex digits
    /// of a positive counter.
    /// </summary>
    private static long ParseResourceSequence(string resourceId, string ownerEncounterId)
    {
        string prefix = ownerEncounterId + "/minion/";
        if (resourceId == null || resourceId.Length != prefix.Length + 16 ||
            !resourceId.StartsWith(prefix, StringComparison.Ordinal) ||
            !long.TryParse(resourceId.Substring(prefix.Length), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out long sequence) ||
            sequence <= 0L || resourceId.Substring(prefix.Length) != sequence.ToString("x16", CultureInfo.InvariantCulture))
        {
            throw new ArgumentException("A minion checkpoint resource identity is malformed.", nameof(resourceId));
        }
        return sequence;
    }

    /// <summary>
    /// The item must be a bounded JSON object that exists, with an ItemID from 0 to 255.
    /// </summary>
    private static byte ReadNativeItemId(string nativeSavedItemJson)
    {
        try
        {
            if (nativeSavedItemJson == null || nativeSavedItemJson.Length > BossLivingCheckpoint.MaximumNativeItemJsonLength ||
                !BossSaveJson.TryParse(nativeSavedItemJson, out BossSaveJsonValue value, out _) ||
                value is not BossSaveJsonObject native ||
                !BossCheckpointJson.Bool(BossCheckpointJson.Get(native, "Exists")))
                throw new FormatException("The native item is missing or does not exist.");
            int itemId = BossCheckpointJson.Int32(BossCheckpointJson.Get(native, "ItemID"));
            if (itemId < byte.MinValue || itemId > byte.MaxValue) throw new FormatException("The native ItemID is out of range.");
            return (byte)itemId;
        }
        catch (Exception exception) when (exception is FormatException || exception is OverflowException)
        {
            throw new ArgumentException("A minion checkpoint native item is invalid: " + exception.Message, nameof(nativeSavedItemJson), exception);
        }
    }

    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    private static bool IsFinite(Vector3 value) => IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
}
