using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Resolves the audited native combat overloads while keeping release and
/// pinned builds explicit. Delegates created through reflection avoid direct
/// compile-time references to the two different source signatures.
/// </summary>
internal static class NativeCombatVersionAdapter
{
    /// <summary>
    /// Lazy defers the reflection until first use. If the factory throws, Lazy caches the exception
    /// and rethrows it on every later call.
    /// </summary>
    private static readonly Lazy<Func<Creature, Vector3, int, bool, bool, List<Bonus>>>
        RangedBonuses = new Lazy<Func<Creature, Vector3, int, bool, bool, List<Bonus>>>(
            () => CreateRangedBonusInvoker(typeof(KillScoreCalculator)));
    /// <summary>
    /// A missing bow predicate is tolerated only when LocalHit has the extended ten-parameter
    /// layout. With the original eight-parameter layout the predicate must exist.
    /// </summary>
    private static readonly Lazy<Action<bool>> BowAchievement = new Lazy<Action<bool>>(
        () => CreateBowAchievementInvoker(
            typeof(AchievementManager),
            !HasExtendedLocalHit(typeof(Creature).GetMethod(nameof(Creature.LocalHit)))));

    /// <summary>
    /// Invokes the audited release or extended-arrow bonus calculator.
    /// </summary>
    internal static List<Bonus> GetRangedBonuses(
        Creature creature,
        Vector3 point,
        int damage,
        bool withArrow,
        bool whileInspecting) =>
        RangedBonuses.Value(creature, point, damage, withArrow, whileInspecting);

    /// <summary>
    /// Invokes the audited bow achievement predicate when its owner exists.
    /// </summary>
    internal static void CheckBowAchievement(bool withArrow) =>
        BowAchievement.Value(withArrow);

    /// <summary>
    /// Validates the audited original or appended-arrow-refresh LocalHit shape.
    /// </summary>
    internal static bool HasExtendedLocalHit(MethodBase method)
    {
        // The extended layout is these eight parameters followed by two bools. Any other list
        // throws below.
        var original = new[]
        {
            typeof(Transform), typeof(Vector3), typeof(Vector3), typeof(Player),
            typeof(int), typeof(bool), typeof(Vector3), typeof(bool)
        };
        var actual = method.GetParameters().Select(value => value.ParameterType).ToArray();
        // Return type, instance binding, declaring type and name are checked before the parameter
        // list is compared.
        if (!(method is MethodInfo { ReturnType: var returnType } && returnType == typeof(void) &&
              !method.IsStatic && method.DeclaringType == typeof(Creature) &&
              method.Name == nameof(Creature.LocalHit)))
            throw new InvalidOperationException(
                "The audited native LocalHit target is unavailable.");
        if (actual.SequenceEqual(original)) return false;
        if (actual.SequenceEqual(original.Concat(
                new[] { typeof(bool), typeof(bool) }))) return true;
        throw new InvalidOperationException(
            "The audited native LocalHit argument layout is unavailable.");
    }

    /// <summary>
    /// Creates a delegate for the audited ranged-bonus calculator. Extended
    /// builds must expose exactly the withArrow and isCurrentInspected
    /// overload; pinned builds expose only the damage-only overload.
    /// </summary>
    internal static Func<Creature, Vector3, int, bool, bool, List<Bonus>> CreateRangedBonusInvoker(
        Type owner)
    {
        var original = new[] { typeof(Creature), typeof(Vector3), typeof(int) };
        var extended = owner.GetMethod(
            nameof(KillScoreCalculator.GetRangedBonuses),
            BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly,
            null,
            original.Concat(new[] { typeof(bool), typeof(bool) }).ToArray(),
            null);
        var pinned = owner.GetMethod(
            nameof(KillScoreCalculator.GetRangedBonuses),
            BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly,
            null,
            original,
            null);
        // If both overloads exist or neither does, the build is ambiguous, so exactly one is
        // required.
        if ((extended is null) == (pinned is null))
            throw new InvalidOperationException(
                "Exactly one audited native ranged-bonus signature is required.");
        // pinned cannot be null here, because the check above guarantees one of the two was found.
        var method = extended ?? pinned!;
        if (method.ReturnType != typeof(List<Bonus>))
            throw new InvalidOperationException(
                "The audited native ranged-bonus result is unavailable.");
        if (extended is not null)
        {
            return (Func<Creature, Vector3, int, bool, bool, List<Bonus>>)
                Delegate.CreateDelegate(
                    typeof(Func<Creature, Vector3, int, bool, bool, List<Bonus>>), method);
        }

        // The pinned overload has no arrow or inspection parameters, so the wrapper drops them.
        // Callers get the same five-argument shape on either build.
        var damageOnly = (Func<Creature, Vector3, int, List<Bonus>>)Delegate.CreateDelegate(
            typeof(Func<Creature, Vector3, int, List<Bonus>>), method);
        return (creature, point, damage, _, _) => damageOnly(creature, point, damage);
    }

    /// <summary>
    /// Creates the one-argument pinned bow achievement predicate or a no-op for
    /// a verified newer build that removed the client-native predicate.
    /// </summary>
    internal static Action<bool> CreateBowAchievementInvoker(Type owner, bool required)
    {
        var method = owner.GetMethod(
            nameof(AchievementManager.CheckBowAchievement),
            BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly,
            null,
            new[] { typeof(bool) },
            null);
        if (method is null && !required) return _ => { };
        // This line is reached with a null method only when required is true. The null ReturnType
        // then fails the comparison and throws, and a non-void return is rejected the same way.
        if (method?.ReturnType != typeof(void))
            throw new InvalidOperationException(
                "The audited native bow achievement is unavailable.");
        return (Action<bool>)Delegate.CreateDelegate(typeof(Action<bool>), method);
    }
}
