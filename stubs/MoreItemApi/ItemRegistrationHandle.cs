// Stand-in for HTF MoreItemAPI's ItemRegistrationHandle (another mod's item handle; not that mod's code).
namespace BelteTra.ItemAPI
{
    /// <summary>One item a mod added through <see cref="ItemRegistry"/>.</summary>
    public sealed class ItemRegistrationHandle
    {
        internal ItemRegistrationHandle(Item itemPrefab)
        {
            ItemPrefab = itemPrefab;
        }

        /// <summary>The item's prefab; null once it has been destroyed.</summary>
        public Item ItemPrefab { get; }

        /// <summary>True while the game's item list holds the live prefab.</summary>
        public bool IsRegistered => ItemPrefab != null && GameInfo.AllItems.Contains(ItemPrefab);
    }
}
