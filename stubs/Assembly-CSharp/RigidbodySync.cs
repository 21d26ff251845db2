// Stand-in for the game's RigidbodySync (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using FishNet.Object;
using UnityEngine;

/// <summary>
/// Keeps a body in step over the network: the server simulates it, clients follow. Tracks whether the
/// body rests on a boat or floats at the surface.
/// </summary>
public class RigidbodySync : NetworkBehaviour
{
    /// <summary>How far below the body a boat still counts as under it.</summary>
    public float BoatProbeDistance = 1f;

    public bool IsSimulatedLocal => IsServerInitialized;
    public bool OnBoat { get; private set; }
    public bool IsFloating { get; private set; }

    private void FixedUpdate()
    {
        Vector3 position = transform.position;
        OnBoat = Physics.Raycast(position, Vector3.down, out RaycastHit _, BoatProbeDistance, GameInfo.BoatLayer);
        float water = WaterManager.GetWaterHeight(position);
        Creature creature = GetComponent<Creature>();
        // A dead creature in the water floats up and rests at the surface.
        IsFloating = creature != null && creature.IsDead && !float.IsNaN(water) && position.y <= water + 0.5f;
    }
}
