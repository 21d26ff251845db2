// Stand-in for FishNet.Transporting.Channel (FishNet networking; not FishNet's code).
namespace FishNet.Transporting
{
    /// <summary>Delivery channel of a message. Every channel here runs over an ordered, reliable stream.</summary>
    public enum Channel : byte
    {
        Reliable = 0
    }
}
