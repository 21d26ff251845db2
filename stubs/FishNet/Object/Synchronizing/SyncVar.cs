// Stand-in for FishNet.Object.Synchronizing.SyncVar<T> (FishNet networking; not FishNet's code).
namespace FishNet.Object.Synchronizing
{
    /// <summary>A value field of a network behaviour. Holds its value in this process (no replication).</summary>
    public class SyncVar<T>
    {
        public SyncVar()
        {
        }

        public SyncVar(T initialValue)
        {
            Value = initialValue;
        }

        public T Value { get; set; }
    }
}
