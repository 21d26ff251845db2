namespace BelteTra.BossMaker
{
    /// <summary>Runtime side of BossSpawner, attached by the plug-in.</summary>
    internal interface IBossSpawnRuntime
    {
        BossSpawnResult TrySpawn(BossSpawnRequest request);
    }
}
