// Stand-in for UnityEngine.Canvas (Unity engine; not the engine's code): settings only, nothing is drawn.
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }

        public int sortingOrder { get; set; }
    }
}
