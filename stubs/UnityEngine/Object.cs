// Stand-in for UnityEngine.Object, GameObject, Component and AudioClip (Unity engine; not the engine's code).
namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; } = string.Empty;
    }

    public class GameObject : Object
    {
    }

    public class Component : Object
    {
    }

    public class AudioClip : Object
    {
    }
}
