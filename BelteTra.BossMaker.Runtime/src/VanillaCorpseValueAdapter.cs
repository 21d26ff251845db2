/*
 * Applies a boss corpse-value multiplier to a creature's betting multiplier at most once per
 * object, and blanks the vanilla drop fields on a fixed set of template types.
 * VanillaCorpseValuePlanner checks range, server state, prior application and the resulting
 * product before anything changes. VanillaCorpseValueAdapter runs that plan under a lock, calls
 * AddBetMultiplier, compares the result with the precomputed product and only then records it in
 * VanillaCorpseValueApplicationLedger. VanillaCreatureDeathAdapter reads the original drop names,
 * keeps drops for committed bosses whose reward policy allows them, and otherwise nulls two
 * private fields through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FishNet;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Precomputes the vanilla multiplier and compare result before mutating
/// Item.BettingMultiplier, so rejected input or failed upstream math leaves the
/// instance unchanged.
/// </summary>
internal readonly struct VanillaCorpseValuePlan
{
    /// <summary>
    /// A successful plan with ShouldApply false means the same multiplier is already recorded, and
    /// ExpectedBettingMultiplier is then just the current value; otherwise it holds the product the
    /// adapter checks after applying.
    /// </summary>
    internal VanillaCorpseValuePlan(
        bool shouldApply,
        float multiplier,
        float expectedBettingMultiplier)
    {
        ShouldApply = shouldApply;
        Multiplier = multiplier;
        ExpectedBettingMultiplier = expectedBettingMultiplier;
    }

    internal bool ShouldApply { get; }
    internal float Multiplier { get; }
    internal float ExpectedBettingMultiplier { get; }
}

internal static class VanillaCorpseValuePlanner
{
    /// <summary>
    /// Computes whether the vanilla multiplier can be applied to one
    /// server-initialized creature instance without exceeding finite math.
    /// </summary>
    internal static bool TryCreate(
        float requestedMultiplier,
        float currentBettingMultiplier,
        bool isServerStarted,
        bool isServerInitialized,
        float? appliedMultiplier,
        out VanillaCorpseValuePlan plan,
        out string error)
    {
        plan = default;
        error = string.Empty;
        // NaN is tested explicitly because every comparison with NaN is false, so it would slip
        // past both range tests.
        if (float.IsNaN(requestedMultiplier) || float.IsInfinity(requestedMultiplier) ||
            requestedMultiplier < BossDefinitionValidator.MinimumMultiplier ||
            requestedMultiplier > BossDefinitionValidator.MaximumMultiplier)
        {
            error = "Vanilla corpse value multiplier must be finite and between " +
                    $"{BossDefinitionValidator.MinimumMultiplier} and " +
                    $"{BossDefinitionValidator.MaximumMultiplier}.";
            return false;
        }
        // Both the global server flag and this creature's own initialization must hold; a client,
        // or an instance the server has not initialized, is refused.
        if (!isServerStarted || !isServerInitialized)
        {
            error = "Vanilla corpse value can only be configured on a " +
                    "server-initialized creature instance.";
            return false;
        }
        // The replay check runs before the current-value check, so repeating the recorded
        // multiplier succeeds even if BettingMultiplier has since become unusable.
        if (appliedMultiplier is not null)
        {
            // Exact float equality: a recorded 2 and a request of 2 succeed with nothing to apply,
            // while a request of 2.0001 is refused as a change.
            if (appliedMultiplier.Value == requestedMultiplier)
            {
                plan = new VanillaCorpseValuePlan(false, requestedMultiplier,
                    currentBettingMultiplier);
                return true;
            }
            error = "Vanilla corpse value multiplier was already applied as " +
                    $"{appliedMultiplier.Value}; " +
                    "the same creature instance cannot be changed to " +
                    $"{requestedMultiplier}.";
            return false;
        }
        // Zero and negative values are refused because the product must stay positive; 0 times any
        // multiplier would still be 0.
        if (float.IsNaN(currentBettingMultiplier) ||
            float.IsInfinity(currentBettingMultiplier) ||
            currentBettingMultiplier <= 0f)
        {
            error = "Vanilla betting multiplier must be finite and positive before " +
                    "applying the corpse value multiplier; effective value is " +
                    $"{currentBettingMultiplier}.";
            return false;
        }

        // For example a current 1.5 and a requested 2 give an expected 3; a current value near
        // float.MaxValue times 2 overflows to infinity and is refused below.
        var expected = currentBettingMultiplier * requestedMultiplier;
        if (float.IsNaN(expected) || float.IsInfinity(expected) || expected <= 0f)
        {
            error = "Vanilla corpse value multiplier " +
                    $"{requestedMultiplier} cannot be composed safely with " +
                    $"betting multiplier {currentBettingMultiplier}.";
            return false;
        }
        plan = new VanillaCorpseValuePlan(true, requestedMultiplier, expected);
        return true;
    }
}

/// <summary>
/// Holds the authority-local record independently from Harmony/Unity so cloned
/// instance IDs, fake-null behavior, and reference lifetime can be tested.
/// </summary>
internal sealed class VanillaCorpseValueApplicationLedger
{
    /// <summary>
    /// Serializes lookup and insert so the check-then-add in TryRecord cannot interleave with
    /// another caller.
    /// </summary>
    private readonly object _gate = new object();
    /// <summary>
    /// Keys are matched by reference rather than Equals, and the table does not keep a creature
    /// alive, so an entry disappears once its object is collected.
    /// </summary>
    private readonly ConditionalWeakTable<object, Entry> _entries =
        new ConditionalWeakTable<object, Entry>();

    /// <summary>
    /// Reads the value recorded for the exact object identity, without treating
    /// clones, recycled native handles, or equal-looking fake-null values as
    /// the same creature.
    /// </summary>
    internal bool TryGet(object instance, out float multiplier)
    {
        if (instance is null) throw new ArgumentNullException(nameof(instance));
        lock (_gate)
        {
            if (_entries.TryGetValue(instance, out var entry))
            {
                multiplier = entry.Multiplier;
                return true;
            }
        }
        // 0 is only a placeholder; callers must rely on the false result.
        multiplier = 0f;
        return false;
    }

    /// <summary>
    /// Persists the first successful application for this object identity.
    /// </summary>
    internal bool TryRecord(object instance, float multiplier, out string error)
    {
        if (instance is null) throw new ArgumentNullException(nameof(instance));
        lock (_gate)
        {
            if (_entries.TryGetValue(instance, out var existing))
            {
                // Recording the same value again succeeds, so replayed state does not turn into an
                // error.
                if (existing.Multiplier == multiplier)
                {
                    error = string.Empty;
                    return true;
                }
                error = "Vanilla corpse value multiplier was already recorded as " +
                        $"{existing.Multiplier}; " +
                        $"the same creature instance cannot be changed to {multiplier}.";
                return false;
            }
            // Add throws on an existing key; the lookup above, under the same lock, rules that
            // out.
            _entries.Add(instance, new Entry(multiplier));
            error = string.Empty;
            return true;
        }
    }

    /// <summary>
    /// The float is wrapped in a class because the table's values must be reference types.
    /// </summary>
    private sealed class Entry
    {
        internal Entry(float multiplier) => Multiplier = multiplier;
        internal float Multiplier { get; }
    }
}

/// <summary>
/// Uses only the vanilla Item.AddBetMultiplier method. The adapter records the
/// final verified number by identity; state replay therefore cannot multiply
/// an already-applied instance a second time.
/// </summary>
internal sealed class VanillaCorpseValueAdapter : IVanillaCorpseValueAdapter
{
    /// <summary>
    /// Can be passed in so several adapters, or tests, share one record of applied creatures.
    /// </summary>
    private readonly VanillaCorpseValueApplicationLedger _applications;
    private readonly object _gate = new object();

    internal VanillaCorpseValueAdapter(
        VanillaCorpseValueApplicationLedger? applications = null)
    {
        _applications = applications ?? new VanillaCorpseValueApplicationLedger();
    }

    public bool TryApply(global::Creature creature, float multiplier, out string error)
    {
        error = string.Empty;
        if (creature == null) // Unity fake-null uses this explicit object equality.
        {
            error = "Creature is required for vanilla corpse value configuration.";
            return false;
        }

        try
        {
            // Reading the ledger, applying and recording happen under one lock, so two calls on
            // this adapter cannot both see no record and multiply twice.
            lock (_gate)
            {
                // A missing record becomes null, which the planner treats as never applied.
                var hasPrevious = _applications.TryGet(creature, out var previous);
                if (!VanillaCorpseValuePlanner.TryCreate(
                        multiplier,
                        creature.BettingMultiplier,
                        InstanceFinder.IsServerStarted,
                        creature.IsServerInitialized,
                        hasPrevious ? previous : null,
                        out var plan,
                        out error))
                {
                    return false;
                }
                // Already applied with this value: report success without multiplying again.
                if (!plan.ShouldApply) return true;

                creature.AddBetMultiplier(plan.Multiplier);
                // Exact comparison with the precomputed product, e.g. 3 for a current 1.5 and a
                // multiplier of 2; any other result is reported and not recorded.
                if (creature.BettingMultiplier != plan.ExpectedBettingMultiplier)
                {
                    error = "Vanilla Item.AddBetMultiplier did not retain the " +
                            $"expected value {plan.ExpectedBettingMultiplier}; " +
                            $"effective value is {creature.BettingMultiplier}.";
                    return false;
                }
                // Recording only after verification means a later call with the same value gets
                // ShouldApply false and leaves the creature as it is.
                return _applications.TryRecord(creature, plan.Multiplier, out error);
            }
        }
        catch (Exception exception)
        {
            // Exceptions from the Unity or network properties or from AddBetMultiplier become an
            // error string, so callers only ever see a false result.
            error = "Applying the vanilla corpse value multiplier failed: " +
                    exception.Message;
            return false;
        }
    }
}

/// <summary>
/// Suppresses only the audited Creature drop fields on verified template
/// types. Unknown templates fail validation instead of risking both vanilla
/// drops and boss rewards.
/// </summary>
internal sealed class VanillaCreatureDeathAdapter : ICreatureDeathAdapter
{
    /// <summary>
    /// Matched by the short runtime type name with ordinal comparison, so a subclass with a
    /// different name is not covered.
    /// </summary>
    private static readonly HashSet<string> VerifiedDropTypes =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "Albatross",
            "BowheadWhale",
            "Piranha",
            "Pufferfish",
            "Spidercrab"
        };

    internal static bool SupportsDropSuppression(global::Creature creature)
        => VerifiedDropTypes.Contains(creature.GetType().Name);

    public bool TrySuppressVanillaDrops(
        global::Creature creature,
        out IReadOnlyList<string> originalItemNames,
        out string error)
    {
        // Names are read before any field is cleared, so the caller gets the original drops even
        // when they are then suppressed; unverified types give an empty list.
        originalItemNames = GetDropNames(creature);
        error = string.Empty;
        // Committed bosses whose reward policy keeps vanilla drops need no change.
        var metadata = creature.GetComponent<BossMetadata>();
        // A missing metadata component or a boss id that is not committed leaves this false, so
        // the creature goes on to suppression.
        var keepsVanillaDrops = metadata != null &&
                                BossRegistry.TryGetCommitted(metadata.BossId,
                                    out var definition) &&
                                !RewardPolicyRuntime.ShouldSuppressVanilla(definition);
        if (keepsVanillaDrops) return true;
        // Reached only when drops must go; an unverified type returns false with a message naming
        // its full type.
        if (!SupportsDropSuppression(creature))
        {
            error = "Template type '" + creature.GetType().FullName +
                    "' has no verified vanilla-drop suppression mapping. Remove " +
                    "custom Rewards or use a verified template.";
            return false;
        }

        try
        {
            var spawn = creature.GetType().GetField(
                "_spawnOnDeath",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic);
            var meat = creature.GetType().GetField(
                "_meat",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic);
            // Both fields are resolved before either is written, so a missing field leaves the
            // creature untouched.
            if (spawn is null || meat is null)
            {
                error = "Verified vanilla drop fields changed on " +
                        creature.GetType().FullName + ".";
                return false;
            }
            // Setting both fields to null is what suppresses the drops; the fields are looked up
            // on the runtime type on every call.
            spawn.SetValue(creature, null);
            meat.SetValue(creature, null);
            return true;
        }
        catch (Exception exception)
        {
            error = "Could not suppress vanilla drops on " +
                    creature.GetType().FullName + ": " + exception.Message;
            return false;
        }
    }

    internal static IReadOnlyList<string> GetDropNames(global::Creature creature)
    {
        if (!VerifiedDropTypes.Contains(creature.GetType().Name))
            return Array.Empty<string>();

        var type = creature.GetType();
        // A field value is kept only if it is an Item, so nulls and other types drop out, and two
        // fields holding items with the same name yield that name once.
        return new[] { "_spawnOnDeath", "_meat" }
            .Select(name => type.GetField(
                name,
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic)?.GetValue(creature) as Item)
            .Where(item => item != null)
            .Select(item => item!.name)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }
}
