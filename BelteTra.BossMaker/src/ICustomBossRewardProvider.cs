using UnityEngine;

namespace BelteTra.BossMaker
{
    /// <summary>Code-based reward provider, registered through BossRewardProviders.Register.</summary>
    public interface ICustomBossRewardProvider
    {
        /// <summary>Safe token, read once at registration and used as the key.</summary>
        string ProviderId { get; }

        /// <summary>Spawns count items at position; an equal seed gives an equal spread.</summary>
        bool TrySpawn(string itemId, int count, Vector3 position, int deterministicSeed, out string message);
    }
}
