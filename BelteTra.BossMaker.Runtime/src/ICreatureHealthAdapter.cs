/*
 * Read-only view of a creature's current health, maximum health and dead state.
 */
using HarmonyLib;

namespace BelteTra.BossMaker.Runtime;

internal interface ICreatureHealthAdapter
{
    int CurrentHealth { get; }
    int MaximumHealth { get; }
    bool IsDead { get; }
}
