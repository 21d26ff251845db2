// Stand-in for TMPro.TMP_Text (TextMesh Pro; not its code): text and its style, nothing is drawn.
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : Graphic
    {
        public string text { get; set; } = string.Empty;

        public float fontSize { get; set; } = 36f;

        public TextAlignmentOptions alignment { get; set; }

        public TMP_FontAsset font { get; set; }
    }
}
