// Stand-in for FishNet.Broadcast.IBroadcast (FishNet networking; not FishNet's code).
namespace FishNet.Broadcast
{
    /// <summary>Marks a struct that can be sent as a broadcast; it is written and read through GenericWriter/GenericReader.</summary>
    public interface IBroadcast
    {
    }
}
