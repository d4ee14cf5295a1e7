// Stand-in for the StarLevelSystem mod's BepInEx plug-in (MidnightsFX.StarLevelSystem 1.36.1): binds its raid
// settings, patches the creatures' damage for its modifiers, registers its command relay and its sls-raid-spawn
// console command, and runs its raid check every frame.
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using StarLevelSystem.common;
using StarLevelSystem.modules.Raids;

namespace StarLevelSystem
{
    [BepInPlugin("MidnightsFX.StarLevelSystem", "StarLevelSystem", "1.36.1")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static ConfigEntry<float> RaidCheckSeconds;
        internal static ConfigEntry<float> RaidChance;

        private ZRoutedRpc _registeredOn;

        private void Awake()
        {
            Log = Logger;
            RaidCheckSeconds = Config.Bind("Raids", "RaidCheckSeconds", 600f, "Seconds between the server's raid rolls.");
            RaidChance = Config.Bind("Raids", "RaidChance", 0.2f, "Chance of a raid at each roll.");
            new Harmony(Info.Metadata.GUID).PatchAll(typeof(Plugin).Assembly);
            new Terminal.ConsoleCommand("sls-raid-spawn", "[raid] starts a raid now (StarLevelSystem)", TerminalNetwork.RaidSpawn, true);
        }

        private void Update()
        {
            if (ZRoutedRpc.instance != null && !ReferenceEquals(ZRoutedRpc.instance, _registeredOn))
            {
                _registeredOn = ZRoutedRpc.instance;
                ZRoutedRpc.instance.Register<string>(TerminalNetwork.CommandRequest, TerminalNetwork.OnServerReceiveCommandRequest);
            }
            RaidManager.CheckForRaidUpdate();
        }
    }
}
