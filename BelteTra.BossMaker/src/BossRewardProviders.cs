/*
 * Defines a custom item reward and a process-wide registry of reward providers keyed by ordinal
 * provider ID. Register checks the ID and refuses the reserved built-in ID. It adds the provider
 * only while the session registration guard is unsealed, the limit is not reached and the ID is
 * new. Lookups and snapshots read the same dictionary under its own lock. Register takes the
 * guard's lock and then this registry's lock, so other code that takes both must use the same
 * order to avoid deadlock.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace BelteTra.BossMaker
{
    /// <summary>Gives an item identified in the stable game item database.</summary>
    public sealed class CustomItemReward : BossRewardDefinition
    {
        /// <summary>Reward provider identifier.</summary>
        public string ProviderId { get; set; } = string.Empty;

        /// <summary>Stable vanilla or content-defined item identifier.</summary>
        public string ItemId { get; set; } = string.Empty;

        /// <summary>Strictly positive item count.</summary>
        public int Count { get; set; } = 1;

        /// <summary>CustomItem.</summary>
        public override BossRewardKind Kind => BossRewardKind.CustomItem;
    }

    /// <summary>Process-local registry for code-based reward providers.</summary>
    public static class BossRewardProviders
    {
        /// <summary>Built-in provider identifier reserved for money and XP providers.</summary>
        public const string BuiltInProviderId = "bossmaker.builtin-rewards";

        /// <summary>Global maximum number of custom reward providers.</summary>
        public const int MaximumCustomProviders = 127;
        private const int MaximumProviderIdLength = 256;
        private static readonly object Gate = new object();
        /// <summary>
        /// Keys compare ordinally, so IDs that differ only in letter case are separate providers.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<
            string,
            BossRewardProviderRegistration
        > Providers = new System.Collections.Generic.Dictionary<
            string,
            BossRewardProviderRegistration
        >(System.StringComparer.Ordinal);

        /// <summary>Registers an idempotent reward provider before boss registration is sealed.</summary>
        public static void Register(ICustomBossRewardProvider provider)
        {
            if (provider == null)
            {
                throw new System.ArgumentNullException(nameof(provider));
            }

            // ProviderId is read once into a local, and that value is both validated and stored.
            var id = provider.ProviderId;
            if (
                id == null
                || !EncounterContractValidation.IsSafeToken(id, MaximumProviderIdLength)
                || System.Text.Encoding.UTF8.GetByteCount(id)
                    > 4096
            )
            {
                throw new System.ArgumentException(
                    $"ProviderId must be non-empty, normalized, control-free and no longer than {MaximumProviderIdLength} characters or 4096 UTF-8 bytes.",
                    nameof(provider)
                );
            }

            if (
                string.Equals(id, BuiltInProviderId, System.StringComparison.Ordinal)
            )
            {
                throw new System.InvalidOperationException(
                    $"Reward provider ID '{BuiltInProviderId}' is reserved by BossMakerAPI."
                );
            }

            // The sealed check and the insertion both run while the guard lock is held, so they
            // happen as one step relative to any other code holding that lock.
            lock (BossSessionRegistrationGuard.Gate)
            {
                if (BossSessionRegistrationGuard.IsSealed)
                {
                    throw new System.InvalidOperationException(
                        "Reward provider registrations are sealed by the active network manifest."
                    );
                }

                lock (Gate)
                {
                    if (Providers.ContainsKey(id))
                    {
                        throw new System.InvalidOperationException(
                            $"Reward provider '{id}' is already registered."
                        );
                    }

                    // The limit counts custom providers only: with 126 registered the next add
                    // succeeds, and once 127 are registered the next one throws.
                    if (Providers.Count >= MaximumCustomProviders)
                    {
                        throw new System.InvalidOperationException(
                            $"At most {MaximumCustomProviders} custom reward providers may be registered."
                        );
                    }

                    Providers.Add(
                        id,
                        new BossRewardProviderRegistration(id, provider)
                    );
                }
            }
        }

        /// <summary>Attempts to resolve a provider by unique provider ID.</summary>
        public static bool TryGet(
            string providerId,
            out ICustomBossRewardProvider provider
        )
        {
            // The ID goes straight to TryGetValue, and Dictionary throws ArgumentNullException for
            // a null key rather than returning false.
            lock (Gate)
            {
                if (Providers.TryGetValue(providerId, out var registration))
                {
                    provider = registration.Provider;
                    return true;
                }
            }

            provider = null;
            return false;
        }

        internal static System.Collections.Generic.IReadOnlyCollection<
            BossRewardProviderRegistration
        > Snapshot()
        {
            lock (Gate)
            {
                // The values are copied into a new list under the lock, so callers can enumerate
                // without holding the lock and do not see later registrations.
                return new System.Collections.Generic.List<BossRewardProviderRegistration>(
                    Providers.Values
                ).AsReadOnly();
            }
        }

        /// <summary>
        /// Clears the providers only. The session guard's sealed state is untouched.
        /// </summary>
        internal static void ResetForTests()
        {
            lock (Gate)
            {
                Providers.Clear();
            }
        }
    }

    /// <summary>
    /// Stores the ID that was validated during Register beside its provider, so the key stays that
    /// value even if the provider's ProviderId later returns something else.
    /// </summary>
    internal sealed class BossRewardProviderRegistration
    {
        internal BossRewardProviderRegistration(
            string providerId,
            ICustomBossRewardProvider provider
        )
        {
            ProviderId = providerId;
            Provider = provider;
        }

        internal string ProviderId { get; }

        internal ICustomBossRewardProvider Provider { get; }
    }
}
