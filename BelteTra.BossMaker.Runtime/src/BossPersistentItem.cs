using UnityEngine;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Per-instance custom object restored from the save extension.
/// </summary>
internal sealed class BossPersistentItem : MonoBehaviour
{
    /// <summary>
    /// This component holds per-instance restore state only and has no behaviour of its own.
    /// </summary>
    internal BossSavedItemMarker? Marker;
    internal bool PresentationApplied;
    internal bool Published;
    internal bool Rejected;
}
