// Stand-in for UnityEngine.LayerMask (Unity engine; not the engine's code).
namespace UnityEngine
{
    /// <summary>A bit set of the 32 object layers; converts to and from its int value.</summary>
    public struct LayerMask
    {
        private int _mask;

        public int value
        {
            get => _mask;
            set => _mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask._mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { _mask = intVal };
    }
}
