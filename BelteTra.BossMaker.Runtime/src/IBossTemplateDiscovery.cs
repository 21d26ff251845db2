/*
 * Contract for discovering boss template descriptors and exposing the found creature prefabs,
 * keyed by template name.
 */
using System.Collections.Generic;
using FishNet.Object;

namespace BelteTra.BossMaker.Runtime;

internal interface IBossTemplateDiscovery
{
    IReadOnlyDictionary<string, Creature> Templates { get; }
    IReadOnlyList<BossTemplateDescriptor> Discover();
}
