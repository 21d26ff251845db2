// Stand-in for UnityEngine.AudioClip (Unity engine; not the engine's code): a named clip of a set length.
namespace UnityEngine
{
    public class AudioClip : Object
    {
        /// <summary>Length in seconds.</summary>
        public float length { get; set; }
    }
}
