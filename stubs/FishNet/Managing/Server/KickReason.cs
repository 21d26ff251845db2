// Stand-in for FishNet.Managing.Server.KickReason (FishNet networking; not FishNet's code).
namespace FishNet.Managing.Server
{
    /// <summary>Why the server disconnected a client; written into the kick log.</summary>
    public enum KickReason : short
    {
        UnexpectedProblem = 0,
        MalformedData = 1,
        UnusualActivity = 2
    }
}
