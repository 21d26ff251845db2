/*
 * Exposes a creature's health: current health is read live through a delegate on every access,
 * while maximum health is captured once at construction and is 0 when it could not yet be
 * observed.
 */
using FishNet;
using System;

namespace BelteTra.BossMaker.Runtime
{
    internal sealed class CreatureHealthAdapter : ICreatureHealthAdapter
    {
        private readonly Func<int> _readCurrentHealth;

        /// <summary>
        /// The lambda keeps the creature and reads its _hp value each time CurrentHealth is read.
        /// </summary>
        internal CreatureHealthAdapter(Creature creature)
            : this(() => creature._hp.Value, CaptureMaximumHealth(creature))
        {
        }

        internal CreatureHealthAdapter(Func<int> readCurrentHealth, int maximumHealth)
        {
            _readCurrentHealth = readCurrentHealth ?? throw new ArgumentNullException("readCurrentHealth");
            MaximumHealth = maximumHealth;
        }

        /// <summary>
        /// On a client before ServerSettings reports OnStartClientCalled, MaxHp is not read and 0
        /// is stored; that stored value is not refreshed later.
        /// </summary>
        private static int CaptureMaximumHealth(Creature creature)
        {
            ServerSettings settings = ServerSettings.Instance;
            bool clientDifficultyReady = settings != null && settings.OnStartClientCalled;
            return CanCaptureMaximum(InstanceFinder.IsServerStarted, clientDifficultyReady)
                ? creature.MaxHp
                : 0;
        }

        internal static bool CanCaptureMaximum(
            bool isServerStarted,
            bool clientDifficultyReady)
        {
            // A FishNet client receives ServerSettings during OnStartClient.
            // Until that hook has run, MaxHp is not an observation.
            return isServerStarted || clientDifficultyReady;
        }

        public int CurrentHealth => _readCurrentHealth();
        public int MaximumHealth { get; }
        /// <summary>
        /// Reads the delegate again, and health of zero or below counts as dead.
        /// </summary>
        public bool IsDead => CurrentHealth <= 0;
    }
}
