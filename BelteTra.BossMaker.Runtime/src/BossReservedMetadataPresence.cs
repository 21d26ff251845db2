/*
 * Declares a three-way presence value: absent, present or uncertain.
 */
using FishNet.Serializing;

namespace BelteTra.BossMaker.Runtime;

internal enum BossReservedMetadataPresence
{
    Absent,
    Present,
    Uncertain,
}
