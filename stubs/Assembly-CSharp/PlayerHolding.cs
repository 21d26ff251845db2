// Stand-in for the game's player holding state (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using System.Collections.Generic;

/// <summary>The item a player holds in hand and the items in the inventory.</summary>
public sealed class PlayerHolding
{
    private readonly List<Item> _inventoryItems = new List<Item>();

    public Item HeldItem { get; private set; }
    public IReadOnlyList<Item> InventoryItems => _inventoryItems;

    /// <summary>Takes the item in hand; what was in hand goes to the inventory.</summary>
    internal void Hold(Item item)
    {
        _inventoryItems.Remove(item);
        if (HeldItem != null && !ReferenceEquals(HeldItem, item)) _inventoryItems.Add(HeldItem);
        HeldItem = item;
    }

    internal void AddToInventory(Item item)
    {
        if (ReferenceEquals(HeldItem, item)) HeldItem = null;
        if (!_inventoryItems.Contains(item)) _inventoryItems.Add(item);
    }

    internal void Remove(Item item)
    {
        if (ReferenceEquals(HeldItem, item)) HeldItem = null;
        _inventoryItems.Remove(item);
    }
}
