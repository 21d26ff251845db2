/*
 * Converts owned-minion checkpoint records to and from the save JSON object model as a document
 * holding a schema number and a "resources" array. EncodeMany limits, sorts and checks the
 * records, builds the document with Encode, then runs it through BossSaveJson.Serialize before
 * returning it. DecodeMany runs the same serializer over its input, checks the schema, decodes
 * each element with Decode and repeats the uniqueness checks. Each record's spawn recipe goes
 * through EncodeRecipe and DecodeRecipe, and both pass it through
 * OwnedMinionCheckpoint.CloneRecipe. The checks written here throw FormatException.
 */
namespace BelteTra.BossMaker.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Owned-minion checkpoint codec and size limit.</summary>
internal static class OwnedMinionCheckpointCodec
{
    /// <summary>
    /// Caps the record count in both directions: EncodeMany compares against it directly, and
    /// DecodeMany passes it as the list limit to BossCheckpointJson.List.
    /// </summary>
    internal const int MaximumRecords = 512;

    internal static BossSaveJsonObject EncodeMany(IEnumerable<OwnedMinionCheckpoint> values)
    {
        // Taking at most 513 items finds an oversized input without enumerating all of it; if 513
        // come back, the length check below throws. Ordinal sorting by ResourceId gives the same
        // array order whatever order the caller supplied.
        var resources = values.Take(MaximumRecords + 1)
            .OrderBy(value => value.ResourceId, StringComparer.Ordinal).ToArray();
        // Resource ids must be unique under ordinal comparison: for ids "a", "a", "b" there are 2
        // distinct values against a length of 3, so this throws.
        if (resources.Length > MaximumRecords ||
            resources.Select(value => value.ResourceId).Distinct(StringComparer.Ordinal).Count() != resources.Length)
            throw new FormatException("The minion checkpoint count or resource identities are invalid.");
        // Records with a null ChildEncounterId are left out, so any number of them may have no
        // child; only non-null child ids must be distinct.
        var childIds = resources.Where(record => record.ChildEncounterId != null)
            .Select(record => record.ChildEncounterId!).ToArray();
        if (childIds.Distinct(StringComparer.Ordinal).Count() != childIds.Length)
            throw new FormatException(
                "A registered child encounter has more than one minion ownership record.");
        // Schema 1 is the only value DecodeMany accepts.
        var document = BossCheckpointJson.Object(
            ("schema", BossCheckpointJson.Number(1)),
            ("resources", BossCheckpointJson.Array(resources, Encode)));
        // The serialized text is discarded; the call only runs the serializer over the finished
        // document, so any exception it raises reaches the caller of EncodeMany before a document
        // is returned.
        BossSaveJson.Serialize(document);
        return document;
    }

    internal static IReadOnlyList<OwnedMinionCheckpoint> DecodeMany(BossSaveJsonObject value)
    {
        // As in EncodeMany, the result is discarded; the input is passed through the serializer
        // before any field is read.
        BossSaveJson.Serialize(value);
        if (BossCheckpointJson.Int32(BossCheckpointJson.Get(value, "schema")) != 1)
            throw new FormatException("The minion checkpoint schema is unsupported.");
        // Each element is decoded with Decode, under the same 512-record limit that EncodeMany
        // enforces.
        var values = BossCheckpointJson.List(BossCheckpointJson.Get(value, "resources"),
            MaximumRecords, Decode);
        if (values.Select(record => record.ResourceId).Distinct(StringComparer.Ordinal).Count() != values.Count)
            throw new FormatException(
                "The minion checkpoint contains duplicate resource identities.");
        // Same child rule as EncodeMany: only non-null child encounter ids must be unique. This
        // sequence is lazy, so it is enumerated once by Distinct and again by Count.
        var childIds = values.Where(record => record.ChildEncounterId != null)
            .Select(record => record.ChildEncounterId!);
        if (childIds.Distinct(StringComparer.Ordinal).Count() != childIds.Count())
            throw new FormatException(
                "A registered child encounter has more than one minion ownership record.");
        return values;
    }

    /// <summary>
    /// The key names written here must match those Decode reads. The cleanup policy is stored as
    /// its integer value, and the rotation as a four-number array in x, y, z, w order.
    /// ownerSettings is always written, while Decode also accepts records that lack it.
    /// </summary>
    internal static BossSaveJsonObject Encode(OwnedMinionCheckpoint value) =>
        BossCheckpointJson.Object(("resourceId", BossCheckpointJson.Text(value.ResourceId)),
            ("ownerEncounterId", BossCheckpointJson.Text(value.OwnerEncounterId)),
            ("ownerBossId", BossCheckpointJson.Text(value.OwnerBossId)),
            ("ownerContentVersion", BossCheckpointJson.Text(value.OwnerContentVersion)),
            ("ownerDefinitionDigest", BossCheckpointJson.Text(value.OwnerDefinitionDigest)),
            ("ownerSettings", BossSavedSessionSettings.Encode(value.OwnerSettings)),
            ("groupId", BossCheckpointJson.Text(value.GroupId)),
            ("phaseId", BossCheckpointJson.Text(value.PhaseId)),
            ("abilityId", BossCheckpointJson.Text(value.AbilityId)),
            ("scopeId", BossCheckpointJson.Text(value.ScopeId)),
            ("cleanupPolicy", BossCheckpointJson.Number((int)value.CleanupPolicy)),
            ("spawnedSequence", BossCheckpointJson.Number(value.SpawnedSequence)),
            ("remainingLifetime", BossCheckpointJson.Number(value.RemainingLifetimeSeconds)),
            ("recipe", EncodeRecipe(value.Recipe)), ("nativeItem", BossCheckpointJson.Text(value.NativeSavedItemJson)),
            ("health", BossCheckpointJson.Number(value.CurrentHealth)),
            ("maximumHealth", BossCheckpointJson.Number(value.MaximumHealth)),
            ("position", BossCheckpointJson.Vector(value.Position)),
            ("rotation", BossCheckpointJson.Array(new[] { value.Rotation.x, value.Rotation.y, value.Rotation.z, value.Rotation.w }, axis => BossCheckpointJson.Number(axis))),
            ("rootScale", BossCheckpointJson.Vector(value.RootScale)),
            ("childEncounterId", BossCheckpointJson.Text(value.ChildEncounterId)));

    internal static OwnedMinionCheckpoint Decode(BossSaveJsonValue value)
    {
        var item = BossCheckpointJson.AsObject(value);
        // The rotation list is read with a limit of four before the record is built. A shorter
        // list is caught on the next line, so every decoded record carries a full quaternion.
        var rotation = BossCheckpointJson.List(BossCheckpointJson.Get(item, "rotation"), 4, BossCheckpointJson.Single);
        if (rotation.Count != 4) throw new FormatException("Minion rotation requires four components.");
        // The constructor arguments follow a different order from the JSON keys:
        // ownerContentVersion, ownerDefinitionDigest and the settings come last. Most strings are
        // capped at 1024 characters, and nativeItem uses
        // BossLivingCheckpoint.MaximumNativeItemJsonLength. A null position or root scale throws.
        // A missing ownerSettings key yields null settings, and when the key is present,
        // ownerBossId is read a second time to pass to BossSavedSessionSettings.Decode.
        return new(BossCheckpointJson.String(BossCheckpointJson.Get(item, "resourceId"), 1024),
            BossCheckpointJson.String(BossCheckpointJson.Get(item, "ownerEncounterId"), 1024),
            BossCheckpointJson.String(BossCheckpointJson.Get(item, "ownerBossId"), 1024),
            BossCheckpointJson.String(BossCheckpointJson.Get(item, "groupId"), 1024),
            BossCheckpointJson.String(BossCheckpointJson.Get(item, "phaseId"), 1024),
            BossCheckpointJson.String(BossCheckpointJson.Get(item, "abilityId"), 1024),
            BossCheckpointJson.String(BossCheckpointJson.Get(item, "scopeId"), 1024),
            BossCheckpointJson.EnumValue<MinionCleanupPolicy>(BossCheckpointJson.Get(item, "cleanupPolicy")),
            BossCheckpointJson.Integer(BossCheckpointJson.Get(item, "spawnedSequence")),
            BossCheckpointJson.NullableDouble(BossCheckpointJson.Get(item, "remainingLifetime")),
            DecodeRecipe(BossCheckpointJson.Get(item, "recipe")),
            BossCheckpointJson.String(BossCheckpointJson.Get(item, "nativeItem"), BossLivingCheckpoint.MaximumNativeItemJsonLength),
            BossCheckpointJson.Int32(BossCheckpointJson.Get(item, "health")),
            BossCheckpointJson.Int32(BossCheckpointJson.Get(item, "maximumHealth")),
            BossCheckpointJson.ReadVector(BossCheckpointJson.Get(item, "position")) ?? throw new FormatException("Minion position required."),
            new Quaternion(rotation[0], rotation[1], rotation[2], rotation[3]),
            BossCheckpointJson.ReadVector(BossCheckpointJson.Get(item, "rootScale")) ?? throw new FormatException("Minion scale required."),
            BossCheckpointJson.NullableString(BossCheckpointJson.Get(item, "childEncounterId")),
            BossCheckpointJson.String(BossCheckpointJson.Get(item, "ownerContentVersion"), 1024),
            BossCheckpointJson.String(BossCheckpointJson.Get(item, "ownerDefinitionDigest"), 1024),
            item.Properties.TryGetValue("ownerSettings", out var settings)
                ? BossSavedSessionSettings.Decode(settings, BossCheckpointJson.String(BossCheckpointJson.Get(item, "ownerBossId"), 1024))
                : null);
    }

    /// <summary>
    /// Encodes a clone of the recipe, not the caller's instance. A null Placement or Formation is
    /// written as the JSON null instance, which DecodeRecipe checks for before reading the nested
    /// object.
    /// </summary>
    internal static BossSaveJsonObject EncodeRecipe(SpawnMinionsAction recipe)
    {
        var value = OwnedMinionCheckpoint.CloneRecipe(recipe);
        // Enum-typed settings (placement mode, failure policy, formation kind) are written as
        // integers and read back by DecodeRecipe through EnumValue.
        var placement = value.Placement; var formation = value.Formation;
        return BossCheckpointJson.Object(("id", BossCheckpointJson.Text(value.Id)),
            ("templateName", BossCheckpointJson.Text(value.TemplateName)),
            ("registeredBossId", BossCheckpointJson.Text(value.RegisteredBossId)),
            ("count", BossCheckpointJson.Number(value.Count)), ("spawnRadius", BossCheckpointJson.Number(value.SpawnRadius)),
            ("maximumAlive", BossCheckpointJson.Number(value.MaxAliveFromThisAction)), ("groupId", BossCheckpointJson.Text(value.GroupId)),
            ("cleanupPolicy", BossCheckpointJson.Number((int)value.CleanupPolicy)), ("lifetime", BossCheckpointJson.Number(value.LifetimeSeconds)),
            ("placement", placement is null ? BossSaveJsonNull.Instance : BossCheckpointJson.Object(
                ("mode", BossCheckpointJson.Number((int)placement.Mode)), ("offset", BossCheckpointJson.Vector(placement.LocalOffset)),
                ("radius", BossCheckpointJson.Number(placement.SearchRadius)), ("vertical", BossCheckpointJson.Number(placement.VerticalSearchDistance)),
                ("clearance", BossCheckpointJson.Number(placement.ClearanceRadius)), ("bodyClearance", BossCheckpointJson.Boolean(placement.UseBossBodyClearance)),
                ("attempts", BossCheckpointJson.Number(placement.MaximumAttempts)), ("socket", BossCheckpointJson.Text(placement.SocketPath)),
                ("failure", BossCheckpointJson.Number((int)placement.FailurePolicy)))),
            ("formation", formation is null ? BossSaveJsonNull.Instance : BossCheckpointJson.Object(
                ("kind", BossCheckpointJson.Number((int)formation.Kind)), ("radius", BossCheckpointJson.Number(formation.Radius)),
                ("spacing", BossCheckpointJson.Number(formation.Spacing)), ("angle", BossCheckpointJson.Number(formation.AngleDegrees)),
                ("yaw", BossCheckpointJson.Number(formation.YawOffsetDegrees)), ("faceCenter", BossCheckpointJson.Boolean(formation.FaceCenter)),
                ("sockets", BossCheckpointJson.Array(formation.SocketPaths, BossCheckpointJson.Text)))));
    }

    /// <summary>
    /// Builds the recipe's scalar fields first, then adds the optional placement and formation
    /// objects. Id and groupId are capped at 1024 characters, while templateName and
    /// registeredBossId may be null.
    /// </summary>
    internal static SpawnMinionsAction DecodeRecipe(BossSaveJsonValue value)
    {
        var item = BossCheckpointJson.AsObject(value);
        var result = new SpawnMinionsAction
        {
            Id = BossCheckpointJson.String(BossCheckpointJson.Get(item, "id"), 1024),
            TemplateName = BossCheckpointJson.NullableString(BossCheckpointJson.Get(item, "templateName")),
            RegisteredBossId = BossCheckpointJson.NullableString(BossCheckpointJson.Get(item, "registeredBossId")),
            Count = BossCheckpointJson.Int32(BossCheckpointJson.Get(item, "count")),
            SpawnRadius = BossCheckpointJson.Single(BossCheckpointJson.Get(item, "spawnRadius")),
            MaxAliveFromThisAction = BossCheckpointJson.Int32(BossCheckpointJson.Get(item, "maximumAlive")),
            GroupId = BossCheckpointJson.String(BossCheckpointJson.Get(item, "groupId"), 1024),
            CleanupPolicy = BossCheckpointJson.EnumValue<MinionCleanupPolicy>(BossCheckpointJson.Get(item, "cleanupPolicy")),
            LifetimeSeconds = BossCheckpointJson.Single(BossCheckpointJson.Get(item, "lifetime"))
        };
        var placementValue = BossCheckpointJson.Get(item, "placement");
        // When the value is JSON null, Placement is not assigned, so the recipe keeps whatever the
        // SpawnMinionsAction initializer leaves there.
        if (placementValue is not BossSaveJsonNull)
        {
            var placementObject = BossCheckpointJson.AsObject(placementValue);
            result.Placement = new()
            {
                Mode = BossCheckpointJson.EnumValue<BossPlacementMode>(BossCheckpointJson.Get(placementObject, "mode")),
                LocalOffset = BossCheckpointJson.ReadVector(BossCheckpointJson.Get(placementObject, "offset")) ?? throw new FormatException("Placement offset required."),
                SearchRadius = BossCheckpointJson.Single(BossCheckpointJson.Get(placementObject, "radius")),
                VerticalSearchDistance = BossCheckpointJson.Single(BossCheckpointJson.Get(placementObject, "vertical")),
                ClearanceRadius = BossCheckpointJson.Single(BossCheckpointJson.Get(placementObject, "clearance")),
                UseBossBodyClearance = BossCheckpointJson.Bool(BossCheckpointJson.Get(placementObject, "bodyClearance")),
                MaximumAttempts = BossCheckpointJson.Int32(BossCheckpointJson.Get(placementObject, "attempts")),
                SocketPath = BossCheckpointJson.NullableString(BossCheckpointJson.Get(placementObject, "socket")),
                FailurePolicy = BossCheckpointJson.EnumValue<BossPlacementFailurePolicy>(BossCheckpointJson.Get(placementObject, "failure"))
            };
        }
        var formationValue = BossCheckpointJson.Get(item, "formation");
        // The formation follows the same null rule as placement. Its socket list is capped at
        // BossDefinitionValidator.MaximumFormationSockets entries of up to 1024 characters each.
        if (formationValue is not BossSaveJsonNull)
        {
            var formationObject = BossCheckpointJson.AsObject(formationValue);
            result.Formation = new()
            {
                Kind = BossCheckpointJson.EnumValue<BossFormationKind>(BossCheckpointJson.Get(formationObject, "kind")),
                Radius = BossCheckpointJson.Single(BossCheckpointJson.Get(formationObject, "radius")),
                Spacing = BossCheckpointJson.Single(BossCheckpointJson.Get(formationObject, "spacing")),
                AngleDegrees = BossCheckpointJson.Single(BossCheckpointJson.Get(formationObject, "angle")),
                YawOffsetDegrees = BossCheckpointJson.Single(BossCheckpointJson.Get(formationObject, "yaw")),
                FaceCenter = BossCheckpointJson.Bool(BossCheckpointJson.Get(formationObject, "faceCenter")),
                SocketPaths = BossCheckpointJson.List(BossCheckpointJson.Get(formationObject, "sockets"), BossDefinitionValidator.MaximumFormationSockets, element => BossCheckpointJson.String(element, 1024))
            };
        }
        // Returns a clone of the freshly built recipe, so both sides of the codec pass through
        // CloneRecipe.
        return OwnedMinionCheckpoint.CloneRecipe(result);
    }
}
