// Stand-in for HTF MoreItemAPI's ItemRegistry (another mod's item registry; not that mod's code).
using System;
using System.Collections.Generic;

namespace BelteTra.ItemAPI
{
    /// <summary>
    /// Items that mods add to the game, keyed by the owning mod's GUID and the item's internal name.
    /// </summary>
    public static class ItemRegistry
    {
        private static readonly Dictionary<string, ItemRegistrationHandle> Handles =
            new Dictionary<string, ItemRegistrationHandle>(StringComparer.Ordinal);

        /// <summary>
        /// Adds (or replaces) a mod's item and puts its prefab in the game's item list, which makes
        /// the item registered.
        /// </summary>
        public static ItemRegistrationHandle Register(string modGuid, string internalName, Item itemPrefab)
        {
            if (string.IsNullOrEmpty(modGuid)) throw new ArgumentException("A mod GUID is required.", nameof(modGuid));
            if (string.IsNullOrEmpty(internalName)) throw new ArgumentException("An internal name is required.", nameof(internalName));
            if (itemPrefab == null) throw new ArgumentNullException(nameof(itemPrefab));
            var handle = new ItemRegistrationHandle(itemPrefab);
            Handles[Key(modGuid, internalName)] = handle;
            if (!GameInfo.AllItems.Contains(itemPrefab)) GameInfo.AllItems.Add(itemPrefab);
            return handle;
        }

        /// <summary>Finds the item a mod added under <paramref name="internalName"/>.</summary>
        public static bool TryGet(string modGuid, string internalName, out ItemRegistrationHandle handle)
        {
            return Handles.TryGetValue(Key(modGuid, internalName), out handle);
        }

        private static string Key(string modGuid, string internalName) => modGuid + ":" + internalName;
    }
}
