// Stand-in for BepInEx's ConfigDescription: a setting's description text and the values it accepts
// (range or list, or null for any); the free tags for other mods (e.g. config-manager attributes) are
// taken and not kept, as nothing here reads them.
namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }
}
