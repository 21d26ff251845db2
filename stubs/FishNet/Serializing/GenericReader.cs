// Stand-in for FishNet.Serializing.GenericReader<T> (FishNet networking; not FishNet's code).
using System;

namespace FishNet.Serializing
{
    /// <summary>Holds the reader used for values of <typeparamref name="T"/>, e.g. a broadcast struct.</summary>
    public static class GenericReader<T>
    {
        internal static Func<Reader, T> Read { get; private set; }

        public static void SetRead(Func<Reader, T> read)
        {
            Read = read;
        }
    }
}
