// Stand-in for UnityEngine.MaterialPropertyBlock (Unity engine; not the engine's code).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public void Clear()
        {
            _colors.Clear();
        }

        public void SetColor(string name, Color value)
        {
            _colors[name] = value;
        }

        /// <summary>
        /// A stub-only helper; Unity's MaterialPropertyBlock has no Copy method.
        /// </summary>
        internal MaterialPropertyBlock Copy()
        {
            var copy = new MaterialPropertyBlock();
            foreach (KeyValuePair<string, Color> pair in _colors)
            {
                copy._colors[pair.Key] = pair.Value;
            }

            return copy;
        }
    }
}
