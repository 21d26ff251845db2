/*
 * Reads creature prefabs and spawnable items from the game's static GameInfo tables. IsReady
 * treats any creature count above zero as loaded and any exception as not ready.
 * GetCreaturePrefabs walks every index, logging and skipping one that throws, and GetSpawnableItem
 * normalises the name before looking it up.
 */
using System;
using System.Collections.Generic;

namespace BelteTra.BossMaker.Runtime
{
    internal sealed class GameRegistryAdapter : IGameRegistryAdapter
    {
        readonly IBossLogger _log;

        internal GameRegistryAdapter(IBossLogger log) { _log = log; }

        public bool IsReady
        {
            get
            {
                try { return GameInfo.AllCreatureCount > 0; }
                catch { return false; }
            }
        }

        public IReadOnlyList<Creature> GetCreaturePrefabs()
        {
            var prefabs = new List<Creature>();
            // The count is read outside the try, so a failure here reaches the caller, unlike a
            // failure on a single index.
            int count = GameInfo.AllCreatureCount;
            for (int i = 0; i < count; i++)
            {
                try
                {
                    var prefab = GameInfo.GetCreature(i);
                    if (prefab != null) prefabs.Add(prefab);
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Failed to inspect GameInfo creature index " + i + ".");
                }
            }
            return prefabs;
        }

        public Item GetSpawnableItem(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            try
            {
                // Example: "Gold Fish" is looked up as "goldfish". Only space characters are
                // removed; tabs and other whitespace are kept.
                return GameInfo.GetSpawnable(name.Replace(" ", string.Empty).ToLowerInvariant());
            }
            catch (Exception ex)
            {
                _log.Error(ex, "GameInfo.GetSpawnable failed for '" + name + "'.");
                return null;
            }
        }
    }
}
