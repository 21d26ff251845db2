/*
 * Names the reward policies a definition may choose. The validator requires an empty Rewards list
 * under PreserveVanilla.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BelteTra.BossMaker
{
    public enum RewardPolicy
    {
        PreserveVanilla = 0,
        ReplaceVanilla = 1,
        AugmentVanilla = 2
    }
}
