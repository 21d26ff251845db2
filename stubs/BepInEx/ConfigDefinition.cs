// Stand-in for BepInEx 5's ConfigDefinition (section and key of a setting; not BepInEx's code).
using System;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // This stub accepts any non-null name; BepInEx throws on '=', brackets, quotes, line
            // breaks or edge whitespace.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => unchecked(Section.GetHashCode() * 397 ^ Key.GetHashCode());

        public override string ToString() => Section + "." + Key;
    }
}
