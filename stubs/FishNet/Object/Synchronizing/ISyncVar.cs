// Stand-in helper of FishNet's SyncVars (FishNet networking; not FishNet's code).
namespace FishNet.Object.Synchronizing
{
    /// <summary>A SyncVar as the spawn code sends and receives it: its value as a number.</summary>
    internal interface ISyncVar
    {
        double Wire { get; set; }
    }
}
