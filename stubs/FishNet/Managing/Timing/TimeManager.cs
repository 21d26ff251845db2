// Stand-in for FishNet.Managing.Timing.TimeManager (FishNet networking; not FishNet's code).
using UnityEngine;

namespace FishNet.Managing.Timing
{
    /// <summary>
    /// Network ticks at 30 per second from the start of the session, on the frame loop's clock. A remote client keeps its own
    /// LocalTick and estimates the server's Tick from the server's replies to its pings.
    /// </summary>
    public sealed class TimeManager
    {
        private const int TickRate = 30;
        private double _startedAt = -1d;
        private long _tickOffset;

        /// <summary>Ticks since this process's server or client started.</summary>
        public uint LocalTick { get; private set; }

        /// <summary>The server's tick (on a remote client, an estimate).</summary>
        public uint Tick => (uint)(LocalTick + _tickOffset);

        /// <summary>Seconds the server has been running, from <see cref="Tick"/>.</summary>
        public double ServerUptime => TicksToTime(Tick);

        /// <summary>Milliseconds of the last ping to the server and back; 0 on the server and the host's client.</summary>
        public long RoundTripTime { get; private set; }

        /// <summary>Seconds that <paramref name="ticks"/> ticks last.</summary>
        public double TicksToTime(uint ticks) => (double)ticks / TickRate;

        internal long ClockMilliseconds => _startedAt < 0d ? 0L : (long)((Time.realtimeSinceStartupAsDouble - _startedAt) * 1000d);

        internal void StartSession()
        {
            if (_startedAt < 0d)
            {
                StopSession();
                _startedAt = Time.realtimeSinceStartupAsDouble;
            }
        }

        internal void StopSession()
        {
            _startedAt = -1d;
            LocalTick = 0;
            _tickOffset = 0;
            RoundTripTime = 0;
        }

        internal void Update()
        {
            if (_startedAt >= 0d)
            {
                LocalTick = (uint)(ClockMilliseconds * TickRate / 1000);
            }
        }

        /// <summary>Aligns <see cref="Tick"/> with a server tick that was sent half a round trip ago.</summary>
        internal void SyncToServer(uint serverTick, long roundTripMilliseconds)
        {
            RoundTripTime = roundTripMilliseconds;
            _tickOffset = serverTick + roundTripMilliseconds * TickRate / 2000 - LocalTick;
        }
    }
}
