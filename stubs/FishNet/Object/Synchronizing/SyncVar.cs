// Stand-in for FishNet.Object.Synchronizing.SyncVar<T> (FishNet networking; not FishNet's code).
using System;
using System.Globalization;

namespace FishNet.Object.Synchronizing
{
    /// <summary>
    /// A value field of a network behaviour. The server sends a changed value to the clients observing
    /// the behaviour's object (see <see cref="ISyncVar"/>); the game's SyncVars hold numbers and flags.
    /// </summary>
    public class SyncVar<T> : ISyncVar
    {
        public SyncVar()
        {
        }

        public SyncVar(T initialValue)
        {
            Value = initialValue;
        }

        public T Value { get; set; }

        double ISyncVar.Wire
        {
            get => Convert.ToDouble(Value, CultureInfo.InvariantCulture);
            set => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
