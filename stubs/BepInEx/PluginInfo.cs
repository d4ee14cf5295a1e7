// Stand-in for BepInEx's PluginInfo: what the loader knows of one loaded plug-in (its [BepInPlugin]
// metadata, the running instance and the file it was loaded from). The host puts each into
// Chainloader.PluginInfos.
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }
}
