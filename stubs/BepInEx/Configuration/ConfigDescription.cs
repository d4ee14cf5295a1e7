// Stand-in for BepInEx's ConfigDescription: a setting's description text, the values it accepts
// (range or list, or null for any) and free tags for other mods (e.g. config-manager attributes).
namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }
}
