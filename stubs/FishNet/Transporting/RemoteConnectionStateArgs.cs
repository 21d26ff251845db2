// Stand-in for FishNet.Transporting.RemoteConnectionStateArgs (FishNet networking; not FishNet's code).
namespace FishNet.Transporting
{
    /// <summary>Raised by ServerManager.OnRemoteConnectionState.</summary>
    public struct RemoteConnectionStateArgs
    {
        public RemoteConnectionState ConnectionState;
        public int ConnectionId;

        public RemoteConnectionStateArgs(RemoteConnectionState connectionState, int connectionId)
        {
            ConnectionState = connectionState;
            ConnectionId = connectionId;
        }
    }
}
