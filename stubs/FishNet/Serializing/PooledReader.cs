// Stand-in for FishNet.Serializing.PooledReader (FishNet networking; not FishNet's code).
using System;

namespace FishNet.Serializing
{
    /// <summary>The reader handed to generated RPC readers.</summary>
    public class PooledReader : Reader
    {
        public PooledReader(ArraySegment<byte> data)
            : base(data)
        {
        }
    }
}
