// Stand-in for UnityEngine.UI.GraphicRaycaster (Unity UI; not the engine's code).
namespace UnityEngine.UI
{
    public class GraphicRaycaster : MonoBehaviour
    {
    }
}
