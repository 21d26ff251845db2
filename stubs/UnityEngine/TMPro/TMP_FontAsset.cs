// Stand-in for TMPro.TMP_FontAsset (TextMesh Pro; not its code).
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
    }
}
