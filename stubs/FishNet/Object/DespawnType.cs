// Stand-in for FishNet.Object.DespawnType (FishNet networking; not FishNet's code).
namespace FishNet.Object
{
    /// <summary>What a despawn does to the object's GameObject.</summary>
    public enum DespawnType : byte
    {
        Destroy = 0
    }
}
