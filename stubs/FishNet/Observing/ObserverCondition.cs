// Stand-in for FishNet.Observing.ObserverCondition (FishNet networking; not FishNet's code).
using FishNet.Connection;
using UnityEngine;

namespace FishNet.Observing
{
    /// <summary>
    /// A rule deciding whether a client connection observes (has a copy of) a spawned object. All
    /// conditions of an object's <see cref="NetworkObserver"/> must be met.
    /// </summary>
    public abstract class ObserverCondition : ScriptableObject
    {
        /// <param name="connection">The client connection being considered.</param>
        /// <param name="currentlyAdded">True when the connection observes the object now.</param>
        /// <param name="notProcessed">Set true when the condition did not decide; the current state is kept.</param>
        public abstract bool ConditionMet(NetworkConnection connection, bool currentlyAdded, out bool notProcessed);

        public abstract ObserverConditionType GetConditionType();
    }
}
