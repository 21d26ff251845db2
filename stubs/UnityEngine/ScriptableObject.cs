// Stand-in for UnityEngine.ScriptableObject (Unity engine; not the engine's code).
using System;

namespace UnityEngine
{
    /// <summary>A data object that lives outside any GameObject.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
