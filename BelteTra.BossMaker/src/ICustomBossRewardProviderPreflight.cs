namespace BelteTra.BossMaker
{
    /// <summary>Dry-run resolve a custom reward provider must pass before a boss using it registers.</summary>
    public interface ICustomBossRewardProviderPreflight
    {
        bool CanResolve(string itemId, out string message);
    }
}
