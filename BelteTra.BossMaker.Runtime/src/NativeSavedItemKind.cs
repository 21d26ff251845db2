namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Where a native SavedItem sits in the world save: a world item, a player's held item, or an
/// entry of a player's inventory.
/// </summary>
internal enum NativeSavedItemKind
{
    WorldItem,
    HeldItem,
    InventoryItem,
}
