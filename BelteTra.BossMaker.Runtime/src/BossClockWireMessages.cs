using System.IO;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Strict encoding for the server clock sample (ServerClockSync). Layout after the protocol
    /// version: server time, then time scale, both as doubles.
    /// </summary>
    internal static class BossClockWireMessages
    {
        internal static BossWireBroadcast Encode(BossServerClockSample sample)
        {
            Validate(sample);
            return BossWireProtocol.Encode(BossWireMessageKind.ServerClockSync, writer =>
            {
                writer.WriteDouble(sample.ServerTime);
                writer.WriteDouble(sample.TimeScale);
            });
        }

        internal static BossServerClockSample Decode(BossWireBroadcast message)
        {
            if (message.Kind != BossWireMessageKind.ServerClockSync)
                throw new InvalidDataException("Unexpected server clock message kind.");
            using (BossWireReader reader = BossWireProtocol.Decode(message))
            {
                // Arguments are evaluated left to right, matching the order Encode writes.
                var sample = new BossServerClockSample(reader.ReadDouble(), reader.ReadDouble());
                Validate(sample);
                reader.EnsureComplete();
                return sample;
            }
        }

        /// <summary>
        /// The time must be finite and non-negative, and the scale 0 to 100 inclusive, the same
        /// bounds rod-return commands carry.
        /// </summary>
        private static void Validate(BossServerClockSample sample)
        {
            if (!BossRodReturnPolicy.IsValidTime(sample.ServerTime, sample.TimeScale))
                throw new InvalidDataException("Invalid server clock sample.");
        }
    }
}
