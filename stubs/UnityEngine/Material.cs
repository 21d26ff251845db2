// Stand-in for UnityEngine.Material (Unity engine; not the engine's code): a property bag over a shader.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }

        /// <summary>
        /// Starts at a fixed 2000, while Unity by default takes the render queue from the
        /// material's shader.
        /// </summary>
        public int renderQueue { get; set; } = 2000;

        /// <summary>Whether the material's shader declares the property.</summary>
        public bool HasProperty(string name) => shader != null && shader.Declares(name);

        public void SetColor(string name, Color value)
        {
            _properties[name] = value;
        }

        public void SetFloat(string name, float value)
        {
            _properties[name] = value;
        }

        public void SetOverrideTag(string tag, string val)
        {
            _tags[tag] = val;
        }

        public void EnableKeyword(string keyword)
        {
            _keywords.Add(keyword);
        }
    }
}
