// Stand-in for BepInEx's chainloader: the table of loaded plug-ins by GUID. The host loads the
// plug-ins and fills PluginInfos with each one's PluginInfo (plugin.Info) as it loads it.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
