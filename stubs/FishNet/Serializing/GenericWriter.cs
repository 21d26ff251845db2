// Stand-in for FishNet.Serializing.GenericWriter<T> (FishNet networking; not FishNet's code).
using System;

namespace FishNet.Serializing
{
    /// <summary>Holds the writer used for values of <typeparamref name="T"/>, e.g. a broadcast struct.</summary>
    public static class GenericWriter<T>
    {
        internal static Action<Writer, T> Write { get; private set; }

        public static void SetWrite(Action<Writer, T> write)
        {
            Write = write;
        }
    }
}
