// Stand-in for FishNet.Transporting.ClientConnectionStateArgs (FishNet networking; not FishNet's code).
namespace FishNet.Transporting
{
    /// <summary>Raised by ClientManager.OnClientConnectionState.</summary>
    public struct ClientConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;

        public ClientConnectionStateArgs(LocalConnectionState connectionState)
        {
            ConnectionState = connectionState;
        }
    }
}
