using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Spawns a boss reward tree at a position. The seed makes drops and positions repeatable.
/// </summary>
internal interface IBossRewardSpawner
{
    bool TrySpawn(BossRewardDefinition reward, Vector3 position, int deterministicSeed, out string message);
}
