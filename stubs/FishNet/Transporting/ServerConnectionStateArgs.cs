// Stand-in for FishNet.Transporting.ServerConnectionStateArgs (FishNet networking; not FishNet's code).
namespace FishNet.Transporting
{
    /// <summary>Raised by ServerManager.OnServerConnectionState.</summary>
    public struct ServerConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;

        public ServerConnectionStateArgs(LocalConnectionState connectionState)
        {
            ConnectionState = connectionState;
        }
    }
}
