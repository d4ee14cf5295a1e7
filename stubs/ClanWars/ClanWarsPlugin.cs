// Stand-in for the ClanWars mod's BepInEx plug-in (com.clanwars.valheim 1.2.3): binds its settings, starts the
// clan server on the machine that hosts the world and the clan client on every machine, registers the RPCs,
// the clan panel's key (K), the console's clan command and the ward piece.
using BepInEx;
using BepInEx.Configuration;
using ClanWars.Client;
using ClanWars.Net;
using ClanWars.Server;

namespace ClanWars
{
    [BepInPlugin("com.clanwars.valheim", "ClanWars", "1.2.3")]
    public class ClanWarsPlugin : BaseUnityPlugin
    {
        private ZRoutedRpc _registeredOn;

        private void Awake()
        {
            ModConfig.Bind(Config);
            ZInput.instance.AddButton("ClanWarsPanel", UnityEngine.KeyCode.K);
            new Terminal.ConsoleCommand("clan", "ClanWars: clan <verb> [args], the clan panel's commands", ClanUI.Command);
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += ClanWard.AddPiece;
        }

        private void Update()
        {
            if (ZNet.instance == null)
            {
                if (ClanServer.Instance != null) ClanServer.Stop();
                ClanClient.Instance = null;
                _registeredOn = null;
                return;
            }
            if (ZRoutedRpc.instance != null && !ReferenceEquals(ZRoutedRpc.instance, _registeredOn))
            {
                _registeredOn = ZRoutedRpc.instance;
                Rpc.Register(ZRoutedRpc.instance);
            }
            if (ZNet.instance.IsServer() && ClanServer.Instance == null) ClanServer.Start();
            if (ClanClient.Instance == null) ClanClient.Instance = new ClanClient();
            ClanServer.Instance?.Update();
            ClanClient.Instance.Update();
        }

        private void OnGUI()
        {
            ClanUI.Draw();
        }

        private void OnDestroy()
        {
            if (ClanServer.Instance != null) ClanServer.Stop();
        }
    }

    // ClanWars' settings.
    public static class ModConfig
    {
        public const int TagMin = 2;
        public const int TagMax = 5;

        internal static ConfigEntry<int> MemberLimit;
        internal static ConfigEntry<int> WardLimit;
        internal static ConfigEntry<float> WardRadius;
        internal static ConfigEntry<float> SanctuaryRadius;
        internal static ConfigEntry<float> SanctuaryX;
        internal static ConfigEntry<float> SanctuaryZ;
        internal static ConfigEntry<int> LeaderInactiveDays;
        internal static ConfigEntry<int> CleanupDays;
        internal static ConfigEntry<int> CleanupGraceDays;

        internal static void Bind(ConfigFile cfg)
        {
            MemberLimit = cfg.Bind("Clans", "MemberLimit", 10, "Members a clan can have.");
            WardLimit = cfg.Bind("Clans", "WardLimit", 3, "Clan wards a clan can place.");
            WardRadius = cfg.Bind("Territory", "WardRadius", 32f, "Metres a clan ward holds.");
            SanctuaryRadius = cfg.Bind("Sanctuary", "Radius", 50f, "Metres around the spawn where players cannot hurt each other; 0 = none.");
            SanctuaryX = cfg.Bind("Sanctuary", "CentreX", 0f, "The spawn sanctuary's centre, x.");
            SanctuaryZ = cfg.Bind("Sanctuary", "CentreZ", 0f, "The spawn sanctuary's centre, z.");
            LeaderInactiveDays = cfg.Bind("Inactivity", "LeaderInactiveDays", 14, "Days away after which a leader's rank passes on.");
            CleanupDays = cfg.Bind("Inactivity", "CleanupDays", 30, "Days away after which a member is marked for removal.");
            CleanupGraceDays = cfg.Bind("Inactivity", "CleanupGraceDays", 7, "Days between marking and removing inactive members.");
        }

        internal static int Int(ConfigEntry<int> e, int fallback) => e != null ? e.Value : fallback;
        internal static float Float(ConfigEntry<float> e, float fallback) => e != null ? e.Value : fallback;
    }

    // The emblems a clan can wear.
    public static class ClanEmblems
    {
        public const int Count = 20;
    }
}
