/*
 * Estimates the current server time from local time. Each accepted sample anchors a linear
 * projection, and the returned time never moves backward. TryObserve anchors the projection at the
 * sample's server send time plus latency (capped at one second and scaled), and GetTime
 * extrapolates from that anchor at the server time scale. Both methods share the last local time
 * and last returned time. Until a sample is accepted, GetTime returns 0.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

internal sealed class BossPresentationClock
{
    internal const double MaximumOneWayLatencySeconds = 1d;
    internal const double MaximumServerTimeScale = 100d;

    private double _anchorServerTime;
    private double _anchorLocalTime;
    private double _lastSampleServerTime;
    private double _lastLocalTime;
    private double _lastReturnedTime;
    private double _serverTimeScale;

    internal bool IsSynchronized { get; private set; }

    internal bool TryObserve(
        double serverTimeAtSend,
        double localReceiveTime,
        double estimatedOneWayLatencySeconds = 0d,
        double serverTimeScale = 1d
    )
    {
        if (
            !IsFiniteNonNegative(serverTimeAtSend)
            || !IsFiniteNonNegative(localReceiveTime)
            || !IsFiniteNonNegative(estimatedOneWayLatencySeconds)
            || !IsFiniteNonNegative(serverTimeScale)
            || serverTimeScale > MaximumServerTimeScale
        )
        {
            return false;
        }

        // After synchronization, a sample that is older in either server or local time than the
        // previous one is ignored.
        if (
            IsSynchronized
            && (
                serverTimeAtSend < _lastSampleServerTime
                || localReceiveTime < _lastLocalTime
            )
        )
        {
            return false;
        }

        double predictedServerTarget = serverTimeAtSend
            + (Math.Min(estimatedOneWayLatencySeconds, MaximumOneWayLatencySeconds)
                * serverTimeScale);
        if (!IsFiniteNonNegative(predictedServerTarget))
        {
            return false;
        }

        double displayedTime = IsSynchronized ? GetTime(localReceiveTime) : 0d;
        _anchorServerTime = predictedServerTarget;
        _anchorLocalTime = localReceiveTime;
        _lastSampleServerTime = serverTimeAtSend;
        _lastLocalTime = localReceiveTime;
        _serverTimeScale = serverTimeScale;
        // A resync never rewinds the displayed time. If the new target is behind, for example 10.2
        // against a displayed 10.4, GetTime holds at 10.4 until the projection catches up.
        _lastReturnedTime = Math.Max(displayedTime, predictedServerTarget);
        IsSynchronized = true;
        return true;
    }

    internal double GetTime(double localTime)
    {
        if (!IsSynchronized)
        {
            return 0d;
        }
        // A local clock that goes backward, or an unusable projection, repeats the last returned
        // value instead.
        if (!IsFiniteNonNegative(localTime) || localTime < _lastLocalTime)
        {
            return _lastReturnedTime;
        }

        double continuation = _anchorServerTime
            + ((localTime - _anchorLocalTime) * _serverTimeScale);
        if (!IsFiniteNonNegative(continuation))
        {
            return _lastReturnedTime;
        }

        _lastLocalTime = localTime;
        _lastReturnedTime = Math.Max(_lastReturnedTime, continuation);
        return _lastReturnedTime;
    }

    internal void Reset()
    {
        IsSynchronized = false;
        _anchorServerTime = 0d;
        _anchorLocalTime = 0d;
        _lastSampleServerTime = 0d;
        _lastLocalTime = 0d;
        _lastReturnedTime = 0d;
        _serverTimeScale = 0d;
    }

    private static bool IsFiniteNonNegative(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d;
}
