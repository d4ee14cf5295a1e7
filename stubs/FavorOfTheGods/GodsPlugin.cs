// Stand-in for the Favor of the Gods mod's BepInEx plug-in (adrian.valheim.gods 1.1.1): binds its settings and
// registers its RPCs and shrines (pledges and offerings to the server, the player's state and refunds back).
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace Gods
{
    [BepInPlugin("adrian.valheim.gods", "Favor of the Gods", "1.1.1")]
    public class GodsPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static ConfigEntry<int> PledgeCoins, OfferCoins, SeveranceCoins;
        internal static ConfigEntry<float> FavorPerCoin, FavorPerTier, SeveranceCoinsPerFavor;

        private ZRoutedRpc _registeredOn;

        private void Awake()
        {
            Log = Logger;
            PledgeCoins = Config.Bind("Offerings", "PledgeCoins", 50, "Coins a pledge to a god offers.");
            OfferCoins = Config.Bind("Offerings", "OfferCoins", 20, "Coins an offering to a god brings.");
            FavorPerCoin = Config.Bind("Favor", "FavorPerCoin", 1f, "Favor a coin offered earns.");
            FavorPerTier = Config.Bind("Favor", "FavorPerTier", 100f, "Favor of each patron tier.");
            SeveranceCoins = Config.Bind("Rites", "SeveranceCoins", 100, "Coins the rite of severance costs at no favor.");
            SeveranceCoinsPerFavor = Config.Bind("Rites", "SeveranceCoinsPerFavor", 0.5f, "Coins the rite costs more per favor held; wrath doubles the cost.");
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += GodShrine.AddPieces;
        }

        private void Update()
        {
            if (ZRoutedRpc.instance == null || ReferenceEquals(ZRoutedRpc.instance, _registeredOn)) return;
            _registeredOn = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZPackage>(GodsServer.PledgeRpc, GodsServer.RPC_Pledge);
            ZRoutedRpc.instance.Register<ZPackage>(GodsClient.StateRpc, GodsClient.RPC_State);
            ZRoutedRpc.instance.Register<int>(GodsClient.RefundRpc, GodsClient.RPC_Refund);
        }
    }

    /// <summary>The settings the rites and tiers are worked out from.</summary>
    public class Settings
    {
        public int SeveranceCoins;
        public float SeveranceCoinsPerFavor;
        public float FavorPerTier;

        public static Settings FromConfig()
        {
            return new Settings
            {
                SeveranceCoins = GodsPlugin.SeveranceCoins.Value,
                SeveranceCoinsPerFavor = GodsPlugin.SeveranceCoinsPerFavor.Value,
                FavorPerTier = GodsPlugin.FavorPerTier.Value,
            };
        }

        /// <summary>Coins the rite of severance from a god costs at this favor; wrath doubles it.</summary>
        public int RiteCost(int god, float favor, bool wrath)
        {
            float cost = SeveranceCoins + UnityEngine.Mathf.Max(0f, favor) * SeveranceCoinsPerFavor;
            return (int)System.Math.Ceiling(wrath ? cost * 2f : cost);
        }

        /// <summary>The patron tier (0 to 5) this favor reaches.</summary>
        public int TierOf(float favor)
        {
            return FavorPerTier <= 0f ? 0 : UnityEngine.Mathf.Clamp((int)(favor / FavorPerTier), 0, 5);
        }
    }
}
