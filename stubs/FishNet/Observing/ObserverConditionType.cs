// Stand-in for FishNet.Observing.ObserverConditionType (FishNet networking; not FishNet's code).
namespace FishNet.Observing
{
    /// <summary>When a condition is evaluated: Normal conditions run whenever observers are rebuilt.</summary>
    public enum ObserverConditionType : byte
    {
        Normal = 0
    }
}
