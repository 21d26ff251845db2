// Stand-in for UnityEngine.Renderer (Unity engine; not the engine's code): draw settings only, nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public bool receiveShadows { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial { get; set; }

        public int sortingOrder { get; set; }

        /// <summary>The last property block set (a copy, as the engine keeps its own).</summary>
        internal MaterialPropertyBlock propertyBlock;

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            propertyBlock = properties?.Copy();
        }
    }
}
