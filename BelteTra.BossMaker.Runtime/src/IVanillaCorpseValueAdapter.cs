namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Applies a definition's corpse value multiplier to a spawned native creature.
/// </summary>
internal interface IVanillaCorpseValueAdapter
{
    /// <summary>
    /// Returns false with an error when the multiplier cannot be applied; the creature is then
    /// left unchanged.
    /// </summary>
    bool TryApply(global::Creature creature, float multiplier, out string error);
}
