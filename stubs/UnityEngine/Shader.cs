// Stand-in for UnityEngine.Shader (Unity engine; not the engine's code).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A named shader and the material properties it declares.</summary>
    public sealed class Shader : Object
    {
        /// <summary>The stand-in engine's built-in shaders: two unlit colour shaders.</summary>
        private static readonly Dictionary<string, Shader> s_builtIn = new Dictionary<string, Shader>
        {
            ["Sprites/Default"] = new Shader("Sprites/Default", "_Color"),
            ["Unlit/Color"] = new Shader("Unlit/Color", "_Color")
        };

        private readonly HashSet<string> _properties;

        private Shader(string name, params string[] properties)
        {
            this.name = name;
            _properties = new HashSet<string>(properties);
        }

        /// <summary>The built-in shader of that name, or null.</summary>
        public static Shader Find(string name) =>
            name != null && s_builtIn.TryGetValue(name, out Shader shader) && shader ? shader : null;

        internal bool Declares(string property) => _properties.Contains(property);
    }
}
