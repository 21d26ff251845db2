// Stand-in for FishNet.InstanceFinder (FishNet networking; not FishNet's code).
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;

namespace FishNet
{
    /// <summary>Static access to the first NetworkManager and its parts; null or false while there is none.</summary>
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager => NetworkManager.Instances.Count == 0 ? null : NetworkManager.Instances[0];

        public static ServerManager ServerManager => NetworkManager == null ? null : NetworkManager.ServerManager;

        public static ClientManager ClientManager => NetworkManager == null ? null : NetworkManager.ClientManager;

        public static TimeManager TimeManager => NetworkManager == null ? null : NetworkManager.TimeManager;

        public static bool IsServerStarted => NetworkManager != null && NetworkManager.IsServerStarted;

        public static bool IsClientStarted => NetworkManager != null && NetworkManager.IsClientStarted;
    }
}
