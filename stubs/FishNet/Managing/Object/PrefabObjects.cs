// Stand-in for FishNet.Managing.Object.PrefabObjects (FishNet networking; not FishNet's code).
using FishNet.Object;

namespace FishNet.Managing.Object
{
    /// <summary>A collection of spawnable prefabs; a prefab's id is its index in the collection.</summary>
    public abstract class PrefabObjects
    {
        public ushort CollectionId { get; internal set; }

        /// <summary>The prefab with id <paramref name="id"/>, or null.</summary>
        public abstract NetworkObject GetObject(bool asServer, int id);

        public abstract int GetObjectCount();

        /// <summary>Appends a prefab; with <paramref name="initializeAdded"/> it takes this collection's id and its index as prefab id.</summary>
        public abstract void AddObject(NetworkObject networkObject, bool checkForDuplicates = false, bool initializeAdded = true);

        /// <summary>Empties the collection; its prefabs are no longer registered.</summary>
        internal abstract void Clear();
    }
}
