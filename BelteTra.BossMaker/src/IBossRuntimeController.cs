namespace BelteTra.BossMaker
{
    /// <summary>
    /// Live controller of one spawned boss, as exposed by BossInstanceHandle.Controller.
    /// </summary>
    public interface IBossRuntimeController
    {
        bool IsAlive { get; }

        bool IsSpawned { get; }
    }
}
