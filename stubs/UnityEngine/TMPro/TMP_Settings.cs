// Stand-in for TMPro.TMP_Settings (TextMesh Pro; not its code).
namespace TMPro
{
    public static class TMP_Settings
    {
        /// <summary>The stand-in ships no font assets, so there is no default font.</summary>
        public static TMP_FontAsset defaultFontAsset => null;
    }
}
