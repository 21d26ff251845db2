/*
 * Rewinds a private static start-time field on BossManager so that a restored major boss resumes
 * with the elapsed lifetime it had when saved. TryRestore first checks that the creature is the
 * current native major boss on an initialized server. It then checks the game build and the
 * field's exact shape, and computes a new origin from the current Unity time with
 * TryCalculateOrigin. It writes that origin by reflection and reads it back to confirm. Every
 * failure is reported as false plus an error text instead of an exception.
 */
using System;
using System.Reflection;
using FishNet.Object;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Restores the native major-boss achievement clock from a saved lifetime remainder.
/// </summary>
internal static class BossNativeAchievementClock
{
    /// <summary>
    /// Looked up once when the type initializes; if the field is absent this is null, which
    /// IsSupportedClockField rejects before any use.
    /// </summary>
    private static readonly FieldInfo StartTimeField = typeof(BossManager).GetField(
        "_timeOfStartBoss",
        BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Static);

    internal static bool TryRestore(Creature creature, double originalDurationSeconds, double? savedRemainingSeconds, out string error)
    {
        error = string.Empty;
        if (creature == null)
        {
            error = "A restored creature is required for the native achievement clock.";
            return false;
        }

        // Returning true here means nothing needs restoring. A client, a non-major boss, or a
        // creature other than the current native boss counts as success, not failure.
        if (!ShouldRestore(creature.IsServerInitialized, creature.BossType, (UnityEngine.Object)BossManager.Boss == creature))
        {
            return true;
        }

        if (!savedRemainingSeconds.HasValue)
        {
            error = "A restored native major boss has no saved lifetime remainder.";
            return false;
        }

        if (!IsAuditedGameBuild(typeof(BossManager).Assembly.ManifestModule.ModuleVersionId) || !IsSupportedClockField(StartTimeField))
        {
            error = "The audited native major-boss achievement clock is unavailable.";
            return false;
        }

        try
        {
            if (!TryCalculateOrigin(originalDurationSeconds, savedRemainingSeconds.Value, Time.time, out var origin, out error))
            {
                return false;
            }

            StartTimeField.SetValue(null, origin);
            // Reading the value back turns a write that did not take into a reported error instead
            // of a silent success.
            if (StartTimeField.GetValue(null) is float stored && stored.Equals(origin))
            {
                return true;
            }

            error = "The native major-boss achievement clock did not retain its restored origin.";
            return false;
        }
        catch (Exception exception)
        {
            error = "Native major-boss achievement clock restoration failed: " + exception.GetType().Name + ": " + exception.Message;
            return false;
        }
    }

    internal static bool ShouldRestore(bool isServerInitialized, BossType bossType, bool isCurrentNativeBoss)
        => isServerInitialized && bossType == BossType.Major && isCurrentNativeBoss;

    internal static bool IsAuditedGameBuild(Guid mvid)
        => GameCompatibilityGuard.IsSupportedModernAdapterBuild(mvid);

    internal static bool IsSupportedClockField(FieldInfo field)
        => field != null
           && field.DeclaringType == typeof(BossManager)
           && field.Name == "_timeOfStartBoss"
           && field.IsPrivate
           && field.IsStatic
           && !field.IsInitOnly
           && field.FieldType == typeof(float);

    internal static bool TryCalculateOrigin(double originalDurationSeconds, double savedRemainingSeconds, float unityTime, out float origin, out string error)
    {
        origin = 0f;
        error = string.Empty;
        // Accepts only finite values, with 0 < remaining ≤ duration ≤ the vanilla maximum and
        // Unity time ≥ 0.
        if (!IsFinite(originalDurationSeconds) || originalDurationSeconds <= 0d || originalDurationSeconds > BossDefinitionValidator.MaximumVanillaBossDuration
            || !IsFinite(savedRemainingSeconds) || savedRemainingSeconds <= 0d || savedRemainingSeconds > originalDurationSeconds
            || !IsFinite(unityTime) || unityTime < 0f)
        {
            error = "The native achievement clock requires a finite positive lifetime remainder within the original duration and a valid Unity time.";
            return false;
        }

        var elapsed = originalDurationSeconds - savedRemainingSeconds;
        // Worked example: duration 600 and remaining 590 give elapsed 10 and offset 10. Remaining
        // 589.5 gives elapsed 10.5, and the offset becomes 11. Remaining 400 gives an offset of
        // 200.
        var offset = elapsed > 10d ? Math.Max(11d, elapsed) : elapsed;
        origin = RoundDownToSingle(unityTime - offset);
        // Once rounded to float, an elapsed time above ten seconds must still measure above ten
        // against Unity time; at large times float spacing could erase that gap.
        if (!IsFinite(origin) || (elapsed > 10d && unityTime - origin <= 10f))
        {
            error = "The native achievement clock cannot represent the saved elapsed duration safely.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Casts to float and, if the cast rounded upward, steps one representable value down. The
    /// origin therefore never lies later than exact, so the measured elapsed time never shrinks.
    /// Stepping the bit pattern down moves a positive float toward zero and stepping it up moves a
    /// negative float away from zero.
    /// </summary>
    private static float RoundDownToSingle(double value)
    {
        var rounded = (float)value;
        if (rounded <= value)
        {
            return rounded;
        }

        // A tiny negative value that rounded to zero becomes the smallest negative float.
        if (rounded == 0f)
        {
            return -float.Epsilon;
        }

        var bits = BitConverter.SingleToInt32Bits(rounded);
        return BitConverter.Int32BitsToSingle(rounded > 0f ? bits - 1 : bits + 1);
    }

    private static bool IsFinite(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);
}
