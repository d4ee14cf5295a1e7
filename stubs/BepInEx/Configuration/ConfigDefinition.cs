// Stand-in for BepInEx's ConfigDefinition: the section and key that name one setting of a config file.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Only null throws here; BepInEx also rejects characters such as = or brackets.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }

        public override int GetHashCode() { return HashCode.Combine(Section, Key); }

        public override string ToString() { return Section + "." + Key; }
    }
}
