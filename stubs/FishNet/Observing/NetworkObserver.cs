// Stand-in for FishNet.Observing.NetworkObserver (FishNet networking; not FishNet's code).
using System.Collections.Generic;
using FishNet.Connection;

namespace FishNet.Observing
{
    /// <summary>The observer conditions of one network prefab (and every object spawned from it).</summary>
    public sealed class NetworkObserver
    {
        public List<ObserverCondition> ObserverConditions { get; } = new List<ObserverCondition>();

        /// <summary>True when every live condition is met for <paramref name="connection"/>.</summary>
        internal bool ConditionsMet(NetworkConnection connection, bool currentlyAdded)
        {
            foreach (ObserverCondition condition in ObserverConditions.ToArray())
            {
                if (condition == null)
                {
                    continue;
                }

                bool met = condition.ConditionMet(connection, currentlyAdded, out bool notProcessed);
                if (notProcessed)
                {
                    met = currentlyAdded;
                }

                if (!met)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
