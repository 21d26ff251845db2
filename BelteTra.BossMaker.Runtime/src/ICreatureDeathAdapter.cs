/*
 * Contract for suppressing a creature's vanilla drops, reporting either the original item names or
 * an error.
 */
using System.Collections.Generic;

namespace BelteTra.BossMaker.Runtime;

internal interface ICreatureDeathAdapter
{
    bool TrySuppressVanillaDrops(Creature creature, out IReadOnlyList<string> originalItemNames, out string error);
}
