/*
 * Defines the data that connects native save items to the extension metadata. It covers a
 * value-type address for an item slot, a mutable marker describing a saved custom item, a binding
 * that pairs the two, the parsed extension document, and the result wrapper returned when reading
 * it. The address holds only a kind and indices, so it can be compared, hashed and printed without
 * touching live objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Stable tree address for a native item without retaining a Unity object.
/// </summary>
internal readonly struct NativeSavedItemPath : IEquatable<NativeSavedItemPath>
{
    public NativeSavedItemKind Kind { get; }
    public int Index { get; }
    public int ItemIndex { get; }

    /// <summary>
    /// Index must be non-negative for every kind, but only inventory items need a non-negative item
    /// index; the other factories pass -1.
    /// </summary>
    private NativeSavedItemPath(NativeSavedItemKind kind, int index, int itemIndex)
    {
        if (index < 0 || kind == NativeSavedItemKind.InventoryItem && itemIndex < 0) throw new ArgumentOutOfRangeException(nameof(index));
        Kind = kind;
        Index = index;
        ItemIndex = itemIndex;
    }

    public static NativeSavedItemPath WorldItem(int index) =>
        new(NativeSavedItemKind.WorldItem, index, -1);

    public static NativeSavedItemPath HeldItem(int playerIndex) =>
        new(NativeSavedItemKind.HeldItem, playerIndex, -1);

    public static NativeSavedItemPath InventoryItem(int playerIndex, int itemIndex) =>
        new(NativeSavedItemKind.InventoryItem, playerIndex, itemIndex);

    /// <summary>
    /// Equality and the hash use all three fields, so a world item and a held item with the same
    /// index are different addresses.
    /// </summary>
    public bool Equals(NativeSavedItemPath other) =>
        Kind == other.Kind && Index == other.Index && ItemIndex == other.ItemIndex;

    public override bool Equals(object? obj) => obj is NativeSavedItemPath other && Equals(other);
    public override int GetHashCode() => ((((int)Kind * 397) ^ Index) * 397) ^ ItemIndex;
    /// <summary>
    /// Prints the address in native save shape with invariant digits; for example, InventoryItem(2,
    /// 5) gives Players[2].InventoryItems[5].
    /// </summary>
    public override string ToString() => Kind switch
    {
        NativeSavedItemKind.WorldItem => "WorldItems[" + Index.ToString(CultureInfo.InvariantCulture) + "].Item",
        NativeSavedItemKind.HeldItem => "Players[" + Index.ToString(CultureInfo.InvariantCulture) + "].HeldItem",
        _ => "Players[" + Index.ToString(CultureInfo.InvariantCulture) + "].InventoryItems[" +
            ItemIndex.ToString(CultureInfo.InvariantCulture) + "]",
    };
}

/// <summary>
/// Token-free marker describing a saved custom item.
/// </summary>
internal sealed class BossSavedItemMarker
{
    /// <summary>
    /// Strings default to empty and settings to an empty array, so a new marker has no null members
    /// except OriginalMetadata.
    /// </summary>
    public string SpecimenId { get; set; } = string.Empty;
    public string WorldId { get; set; } = string.Empty;
    public string BossId { get; set; } = string.Empty;
    public string ContentVersion { get; set; } = string.Empty;
    public string DefinitionDigest { get; set; } = string.Empty;
    public IReadOnlyList<BossSessionSettingValue> SessionSettings { get; set; } = Array.Empty<BossSessionSettingValue>();
    public byte TemplateItemId { get; set; }
    public double RootScaleX { get; set; }
    public double RootScaleY { get; set; }
    public double RootScaleZ { get; set; }
    public double VisualScaleX { get; set; }
    public double VisualScaleY { get; set; }
    public double VisualScaleZ { get; set; }
    public bool VisualActive { get; set; }
    public BossSaveJsonObject? OriginalMetadata { get; set; }
}

/// <summary>
/// Ties one independently captured item marker to its native location.
/// </summary>
internal sealed class BossSavedItemBinding
{
    public NativeSavedItemPath Path { get; }
    public BossSavedItemMarker Marker { get; }

    public BossSavedItemBinding(NativeSavedItemPath path, BossSavedItemMarker marker)
    {
        Path = path;
        // A binding always has a marker; the path is a value type and needs no null check.
        Marker = marker ?? throw new ArgumentNullException(nameof(marker));
    }
}

/// <summary>
/// Parsed extension metadata and the exact native JSON value carrying it.
/// </summary>
internal sealed class BossSaveDocument
{
    public BossSaveJsonObject Root { get; }
    public BossSaveJsonObject RootMetadata { get; }
    public string WorldId { get; }
    public string Generation { get; }
    public IReadOnlyList<BossSavedItemBinding> Bindings { get; }
    /// <summary>
    /// This is the array RebaseDocument walks when it translates living encounter positions.
    /// </summary>
    public BossSaveJsonArray LiveRecords { get; }

    internal BossSaveDocument(
        BossSaveJsonObject root,
        BossSaveJsonObject metadata,
        string worldId,
        string generation,
        List<BossSavedItemBinding> bindings,
        BossSaveJsonArray liveRecords)
    {
        Root = root;
        RootMetadata = metadata;
        WorldId = worldId;
        Generation = generation;
        // AsReadOnly wraps the caller's list without copying it, so later changes to that list
        // show through Bindings.
        Bindings = bindings.AsReadOnly();
        LiveRecords = liveRecords;
    }
}

/// <summary>
/// Outcome of reading a save extension: the status and error, the original text passed in, and a
/// document that callers check for Success and non-null before using it.
/// </summary>
internal sealed class BossSaveDocumentReadResult
{
    public BossSaveDocumentStatus Status { get; }
    public string OriginalJson { get; }
    public string Error { get; }
    public BossSaveDocument? Document { get; }

    internal BossSaveDocumentReadResult(
        BossSaveDocumentStatus status,
        string original,
        string error,
        BossSaveDocument? document = null)
    {
        Status = status;
        OriginalJson = original;
        Error = error;
        Document = document;
    }
}
