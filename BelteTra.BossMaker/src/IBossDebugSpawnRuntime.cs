namespace BelteTra.BossMaker
{
    /// <summary>Runtime side of BossDebugSpawner, attached by the plug-in.</summary>
    internal interface IBossDebugSpawnRuntime
    {
        BossSpawnResult TrySpawn(string bossId, float distance);
    }
}
