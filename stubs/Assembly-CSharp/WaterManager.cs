// Stand-in for the game's WaterManager (BelteTra's Assembly-CSharp, build 1.1.3; not the game's code).
using UnityEngine;

/// <summary>The sea. Its surface is the height of the water object's transform (flat, no waves).</summary>
public class WaterManager : MonoBehaviour
{
    private static WaterManager _instance;

    /// <summary>The sea level; NaN while the level has no water.</summary>
    public static float WaterHeight => _instance != null ? _instance.transform.position.y : float.NaN;

    public static float GetWaterHeight(Vector3 position) => WaterHeight;

    private void Awake()
    {
        _instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(_instance, this)) _instance = null;
    }
}
