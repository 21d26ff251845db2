// Stand-in for TMPro.TextMeshProUGUI (TextMesh Pro; not its code).
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
