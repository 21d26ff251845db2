using System;
using System.Collections.Generic;
using System.Reflection;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Immutable native Creature/Footprint field profile prepared before, and restored independently
    /// from, every BossMaker-owned stat mutation. Only values are snapshotted; no UnityEngine.Object
    /// reference is stored in a run profile or encounter continuation.
    /// </summary>
    internal sealed class CreatureStatState
    {
        /// <summary>
        /// The list is copied so later changes to the caller's list do not alter this snapshot. The
        /// Value objects themselves are not cloned.
        /// </summary>
        internal CreatureStatState(IReadOnlyList<CreatureStatFieldValue> values)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            CreatureStatFieldValue[] copied = new CreatureStatFieldValue[values.Count];
            for (int index = 0; index < copied.Length; index++) copied[index] = values[index];
            Values = Array.AsReadOnly(copied);
        }

        internal IReadOnlyList<CreatureStatFieldValue> Values { get; }
    }

    internal readonly struct CreatureStatFieldValue
    {
        /// <summary>
        /// Target and field are required, while value may be null. The defaults address the root
        /// target's first component.
        /// </summary>
        internal CreatureStatFieldValue(object target, FieldInfo field, object value, string targetPath = "root", int componentOrdinal = 0)
        {
            Target = target ?? throw new ArgumentNullException(nameof(target));
            Field = field ?? throw new ArgumentNullException(nameof(field));
            Value = value;
            TargetPath = targetPath;
            ComponentOrdinal = componentOrdinal;
        }

        internal object Target { get; }
        internal FieldInfo Field { get; }
        internal object Value { get; }
        internal string TargetPath { get; }
        internal int ComponentOrdinal { get; }
    }
}
