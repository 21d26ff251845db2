using System;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    internal static partial class CreatureStatBaselineBinding
    {
        /// <summary>
        /// Describes one captured field as a saved entry. Type names are the simple names the
        /// stat code matches on. An int is saved as Int32, a float as Float32 and a Vector2 as an
        /// interval; any other value, and any value the entry rejects, throws ArgumentException.
        /// </summary>
        internal static CreatureStatBaselineEntry ToEntry(CreatureStatFieldValue value)
        {
            if (value.Target == null || value.Field == null || value.Field.DeclaringType == null)
                throw new ArgumentException("A captured stat field has no target or declaring type.", nameof(value));
            string componentType = value.Target.GetType().Name;
            string declaringType = value.Field.DeclaringType.Name;
            switch (value.Value)
            {
                case int integer:
                    return new CreatureStatBaselineEntry(value.TargetPath, componentType, value.ComponentOrdinal,
                        declaringType, value.Field.Name, CreatureStatNumericKind.Int32, integerValue: integer);
                case float number:
                    return new CreatureStatBaselineEntry(value.TargetPath, componentType, value.ComponentOrdinal,
                        declaringType, value.Field.Name, CreatureStatNumericKind.Float32, x: number);
                case Vector2 interval:
                    return new CreatureStatBaselineEntry(value.TargetPath, componentType, value.ComponentOrdinal,
                        declaringType, value.Field.Name, CreatureStatNumericKind.Vector2, x: interval.x, y: interval.y);
                default:
                    throw new ArgumentException("A captured stat field holds an unsupported value type.", nameof(value));
            }
        }
    }
}
