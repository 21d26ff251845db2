// Stand-in for UnityEngine.UI.CanvasScaler (Unity UI; not the engine's code).
namespace UnityEngine.UI
{
    public class CanvasScaler : MonoBehaviour
    {
    }
}
