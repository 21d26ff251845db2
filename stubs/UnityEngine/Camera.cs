// Stand-in for UnityEngine.Camera (Unity engine; not the engine's code): a viewpoint given by its transform.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
    }
}
