// Stand-in for TMPro.TextAlignmentOptions (TextMesh Pro; not its code).
namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Center = 514
    }
}
