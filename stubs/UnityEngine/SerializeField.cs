// Stand-in for UnityEngine.SerializeField (Unity engine; not the engine's code).
using System;

namespace UnityEngine
{
    /// <summary>Marks a private field as part of the object's saved state (Instantiate copies it).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
