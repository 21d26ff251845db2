// Stand-in for the game's CrabArms (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using UnityEngine;

/// <summary>The pincers under a crab; what a pinch takes off a player.</summary>
public class CrabArms : MonoBehaviour
{
    public int _damage = 5;
}
