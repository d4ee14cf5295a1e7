// Stand-in for the ReviveAllies mod's BepInEx plug-in (com.andres.reviveallies 0.1.2): binds its settings,
// patches the local player's death so that a lethal blow downs him instead (beside a marker allies revive him
// at), registers the revive RPC and bleeds a downed player out once his time is up.
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ReviveAllies.Components;
using UnityEngine;

namespace ReviveAllies
{
    [BepInPlugin("com.andres.reviveallies", "ReviveAllies", "0.1.2")]
    public class ReviveAlliesPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static ConfigEntry<float> BleedOutSeconds;
        internal static ConfigEntry<float> RevivedHealth;

        private ZRoutedRpc _registeredOn;

        private void Awake()
        {
            Log = Logger;
            BleedOutSeconds = Config.Bind("Revive", "BleedOutSeconds", 60f, "Seconds a downed player waits for an ally before he dies.");
            RevivedHealth = Config.Bind("Revive", "RevivedHealth", 0.25f, "Share of his health a revived player gets back.");
            new Harmony(Info.Metadata.GUID).PatchAll(typeof(ReviveAlliesPlugin).Assembly);
        }

        private void Update()
        {
            if (ZRoutedRpc.instance != null && !ReferenceEquals(ZRoutedRpc.instance, _registeredOn))
            {
                _registeredOn = ZRoutedRpc.instance;
                ZRoutedRpc.instance.Register<long>(PlayerDownedExtensions.ReviveRpc, PlayerDownedExtensions.RPC_Revive);
            }
            Player p = Player.m_localPlayer;
            if (p != null && p.IsDowned() && Time.time - PlayerDownedExtensions.DownedAt(p) > BleedOutSeconds.Value)
                PlayerDownedExtensions.BleedOut(p);
        }
    }

    /// <summary>A lethal blow on the local player downs him; a blow another death hook already took is left alone.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
    internal static class DownOnDeathPatch
    {
        private static bool Prefix(Character __instance, bool __runOriginal)
        {
            if (!__runOriginal || !(__instance is Player p) || p != Player.m_localPlayer || p.IsDead() || PlayerDownedExtensions.BleedingOut) return true;
            if (p.IsDowned())
            {
                // Blows while downed do not kill; only bleeding out does.
                if (p.GetHealth() <= 0f) p.SetHealth(1f);
                return false;
            }
            if (p.GetHealth() > 0f) return true;
            PlayerDownedExtensions.Down(p);
            return false;
        }
    }
}
