// Stand-in for the ZenRaids mod's BepInEx plug-in (ZenDragon.ZenRaids 1.2.4): the plug-in checks only that it is
// installed, so it is the bare plug-in.
using BepInEx;

namespace ZenRaids
{
    [BepInPlugin("ZenDragon.ZenRaids", "ZenRaids", "1.2.4")]
    public class ZenRaidsPlugin : BaseUnityPlugin
    {
    }
}
