using BepInEx;
using Jotunn.Utils;
namespace ZaltaVel.Game.Install59 {
    /// <summary>
    /// The mod's network rule: everyone must have the mod, at the same patch version.
    /// </summary>
    [BepInPlugin("evvetia.pridalio.zaltavel.versioncheck", ZenmeniaNetwork59.Name, "0.57.27")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class ZenmeniaNetwork59 : BaseUnityPlugin {
        /// <summary>The guid BepInEx keys this plugin by.</summary>
        public const string Guid = "evvetia.pridalio.zaltavel.versioncheck";
        /// <summary>The plugin's display name, as shown by BepInEx and the mod manager.</summary>
        public const string Name = "Blóðætt version check";
    }
}
