// Stand-in for UnityEngine.UI.Graphic (Unity UI; not the engine's code): a tinted UI element, nothing is drawn.
namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
    }
}
