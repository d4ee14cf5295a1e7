// Stand-in for the Jotunn mod library's own plug-in: Jotunn is itself a BepInEx plug-in, which the
// host loads before the plug-ins that depend on it.
using BepInEx;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.30.3";
    }
}
