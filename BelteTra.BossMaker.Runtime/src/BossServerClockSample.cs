namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// The server's encounter clock at the moment a sample is sent, and how fast it runs against
    /// real time.
    /// </summary>
    internal readonly struct BossServerClockSample
    {
        internal BossServerClockSample(double serverTime, double timeScale)
        {
            ServerTime = serverTime;
            TimeScale = timeScale;
        }

        internal double ServerTime { get; }
        internal double TimeScale { get; }
    }
}
