// Stand-in for the ExtraSlots mod's BepInEx plug-in (shudnal.ExtraSlots 1.2.25): the plug-in checks only that it
// is installed, so it is the bare plug-in.
using BepInEx;

namespace ExtraSlots
{
    [BepInPlugin("shudnal.ExtraSlots", "ExtraSlots", "1.2.25")]
    public class ExtraSlotsPlugin : BaseUnityPlugin
    {
    }
}
