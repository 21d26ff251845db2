// Stand-in for FishNet.Transporting.LocalConnectionState (FishNet networking; not FishNet's code).
namespace FishNet.Transporting
{
    /// <summary>State of this process's server or client.</summary>
    public enum LocalConnectionState : byte
    {
        Stopped = 0,
        Started = 1
    }
}
