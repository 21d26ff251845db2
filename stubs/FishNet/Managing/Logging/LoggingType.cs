// Stand-in for FishNet.Managing.Logging.LoggingType (FishNet networking; not FishNet's code).
namespace FishNet.Managing.Logging
{
    /// <summary>Level a message such as a kick log is written at.</summary>
    public enum LoggingType : byte
    {
        Warning = 0
    }
}
