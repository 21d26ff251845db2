// Stand-in for FishNet.Transporting.RemoteConnectionState (FishNet networking; not FishNet's code).
namespace FishNet.Transporting
{
    /// <summary>State of a client connection as the server sees it.</summary>
    public enum RemoteConnectionState : byte
    {
        Stopped = 0,
        Started = 1
    }
}
