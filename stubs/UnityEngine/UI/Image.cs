// Stand-in for UnityEngine.UI.Image (Unity UI; not the engine's code).
namespace UnityEngine.UI
{
    public class Image : Graphic
    {
    }
}
