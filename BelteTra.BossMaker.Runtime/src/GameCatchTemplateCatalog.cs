/*
 * A static catalog, guarded by a lock, that maps creature prefabs to boss template names for the
 * catch adapter. BeginDiscovery clears it and Register adds each prefab under its own ID.
 * TryResolve takes the hooked prefab and the spawned item and requires both to carry a creature
 * component and to agree on item and creature IDs. It then looks the template up by prefab
 * reference, falling back to the creature ID.
 */
namespace BelteTra.BossMaker.Runtime
{
    internal static class GameCatchTemplateCatalog
    {
        static readonly object Gate = new object();
        static readonly CatchTemplateIdentityIndex Identities =
            new CatchTemplateIdentityIndex();

        internal static void BeginDiscovery()
        {
            // Call this before a fresh round of Register calls; lookups made in between find
            // nothing.
            lock (Gate)
                Identities.Clear();
        }

        internal static void Register(Creature prefab, string templateName)
        {
            if (prefab == null || string.IsNullOrWhiteSpace(templateName))
                return;

            lock (Gate)
                Identities.Register(prefab, prefab.ID, templateName);
        }

        internal static bool TryResolve(
            Item itemPrefab,
            Item caughtItem,
            out string templateName,
            out string error)
        {
            templateName = string.Empty;
            if (itemPrefab == null || caughtItem == null)
            {
                error = "The server catch hook did not provide both the selected prefab and spawned item.";
                return false;
            }

            var prefabCreature = GetCreatureComponent(itemPrefab);
            var caughtCreature = GetCreatureComponent(caughtItem);
            // When both are null the item is ordinary, and the error is left empty so callers can
            // tell this case apart from the failures below, each of which carries a message.
            if (prefabCreature == null && caughtCreature == null)
            {
                error = string.Empty;
                return false;
            }
            if (prefabCreature == null || caughtCreature == null)
            {
                error = "The server catch hook reported inconsistent creature components between the selected prefab and spawned item.";
                return false;
            }

            // Both pairs must match. Example: item 12/12 with creature 12/12 passes, while prefab
            // item 12 against spawned item 13 fails with a message that names both item IDs.
            if (!ItemIdsMatch(
                    itemPrefab.ID,
                    caughtItem.ID,
                    prefabCreature.ID,
                    caughtCreature.ID))
            {
                error = "The selected catch prefab and spawned creature disagree on their item ID " +
                    "(prefab=" + itemPrefab.ID +
                    ", spawned=" + caughtItem.ID + ").";
                return false;
            }

            lock (Gate)
            {
                if (Identities.TryResolve(
                        prefabCreature,
                        prefabCreature.ID,
                        out templateName))
                {
                    error = string.Empty;
                    return true;
                }
            }

            // Reached when neither the prefab reference nor its ID resolves, which includes an ID
            // the index has marked ambiguous.
            error = "Caught creature prefab '" + prefabCreature.name +
                "' (item ID " + prefabCreature.ID + ") " +
                "is not uniquely present in BossTemplateCatalog.";
            return false;
        }

        /// <summary>
        /// An Item that is itself a Creature is returned directly; otherwise its Creature property
        /// is used. ReferenceEquals tests for a true null reference rather than any overloaded ==
        /// on these types.
        /// </summary>
        internal static Creature GetCreatureComponent(Item item)
        {
            var creature = item as Creature;
            if (!ReferenceEquals(creature, null)) return creature;
            return ReferenceEquals(item, null) ? null : item.Creature;
        }

        internal static bool ItemIdsMatch(
            byte prefabItemId,
            byte caughtItemId,
            byte prefabCreatureId,
            byte caughtCreatureId)
        {
            return prefabItemId == caughtItemId &&
                prefabCreatureId == caughtCreatureId;
        }

        internal static bool ContainsTemplate(string templateName)
        {
            if (templateName == null)
                return false;
            lock (Gate)
                return Identities.ContainsTemplate(templateName);
        }
    }
}
