// Stand-in for FishNet.Managing.Timing.TimeManager (FishNet networking; not FishNet's code).
using System.Diagnostics;

namespace FishNet.Managing.Timing
{
    /// <summary>
    /// Network ticks at 30 per second of frame time from the start of the session. A remote client
    /// keeps its own LocalTick and estimates the server's Tick from the server's replies to its pings.
    /// </summary>
    public sealed class TimeManager
    {
        private const int TickRate = 30;
        private readonly Stopwatch _clock = new Stopwatch();
        private long _tickOffset;
        private double _sessionStart;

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

        internal long ClockMilliseconds => _clock.ElapsedMilliseconds;

        internal void StartSession()
        {
            if (!_clock.IsRunning)
            {
                StopSession();
                _clock.Start();
                _sessionStart = UnityEngine.Time.realtimeSinceStartupAsDouble;
            }
        }

        internal void StopSession()
        {
            _clock.Reset();
            LocalTick = 0;
            _tickOffset = 0;
            RoundTripTime = 0;
        }

        internal void Update()
        {
            if (_clock.IsRunning)
            {
                LocalTick = (uint)((UnityEngine.Time.realtimeSinceStartupAsDouble - _sessionStart) * TickRate);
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
