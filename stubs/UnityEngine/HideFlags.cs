// Stand-in for UnityEngine.HideFlags (Unity engine; not the engine's code).
using System;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }
}
