// Stand-in for the Valheim Legends mod's BepInEx plug-in (ValheimLegends 0.7.13): the local player's class
// (kept with his profile), the players' class records, its settings and console command, its patches (the class
// altar, the class set up on spawn and reset on death, the Priest's Dying Light) and, each frame, the local
// player's class abilities.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimLegends
{
    [BepInPlugin("ValheimLegends", "Valheim Legends", "0.7.13")]
    public class ValheimLegends : BaseUnityPlugin
    {
        public enum PlayerClass
        {
            None = 0,
            Berserker = 1,
            Druid = 2,
            Metavoker = 3,
            Mage = 4,
            Priest = 5,
            Monk = 7,
            Ranger = 8,
            Duelist = 9,
            Enchanter = 10,
            Rogue = 11,
            Shaman = 16,
            Valkyrie = 32
        }

        /// <summary>A player's class record.</summary>
        public class VL_Player
        {
            public string vl_name = "";
            public PlayerClass vl_class;
        }

        internal const string ClassKey = "vl_class";

        public static VL_Player vl_player;
        public static List<VL_Player> vl_playerList = new List<VL_Player>();
        public static bool isChanneling;
        public static bool isChargingDash;
        public static ConfigEntry<bool> vl_svr_enforceConfigClass;
        internal static ConfigEntry<KeyCode> Ability1, Ability2, Ability3;
        internal static ConfigEntry<float> DyingLightCooldown;
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            vl_svr_enforceConfigClass = Config.Bind("Server", "vl_svr_enforceConfigClass", false, "Players keep the class the server's config gives them.");
            Ability1 = Config.Bind("Keys", "Ability1", KeyCode.Z, "The class's first ability.");
            Ability2 = Config.Bind("Keys", "Ability2", KeyCode.X, "The class's second ability.");
            Ability3 = Config.Bind("Keys", "Ability3", KeyCode.C, "The class's third ability.");
            DyingLightCooldown = Config.Bind("Priest", "DyingLightCooldown", 600f, "Seconds before Dying Light saves its Priest again.");
            VL_GlobalConfigs.Bind(Config);
            new Terminal.ConsoleCommand("changeclass", "<class> [branch] takes up a Valheim Legends class", args =>
                VL_Console.CheatChangeClass(string.Join(" ", args.Args, 1, args.Length - 1)), true);
            new Harmony("ValheimLegends").PatchAll(typeof(ValheimLegends).Assembly);
        }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p != null && vl_player != null && !p.IsDead()) Abilities.ProcessInput(p, vl_player.vl_class);
        }

        /// <summary>Makes the player's record from the class his profile keeps and puts it in the list.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetVLPlayer(Player player)
        {
            if (player == null) return;
            string saved;
            player.m_customData.TryGetValue(ClassKey, out saved);
            int cls;
            vl_player = new VL_Player
            {
                vl_name = player.GetPlayerName(),
                vl_class = int.TryParse(saved, out cls) && Enum.IsDefined(typeof(PlayerClass), cls) ? (PlayerClass)cls : PlayerClass.None,
            };
            Register(vl_player);
        }

        /// <summary>Keeps the local record's class with the player's profile and in the list.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateVLPlayer(Player player)
        {
            if (player == null || vl_player == null) return;
            vl_player.vl_name = player.GetPlayerName();
            player.m_customData[ClassKey] = ((int)vl_player.vl_class).ToString();
            Register(vl_player);
        }

        private static void Register(VL_Player record)
        {
            vl_playerList.RemoveAll(r => r.vl_name == record.vl_name);
            vl_playerList.Add(record);
        }

        /// <summary>The class altar: offering a class's item takes up that class.</summary>
        [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.UseItem))]
        public static class OfferingForClass_Patch
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool Prefix(OfferingBowl __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result, bool __runOriginal, string ___m_name)
            {
                if (!__runOriginal || !(user is Player p) || p != Player.m_localPlayer || item == null || vl_player == null) return true;
                PlayerClass cls = VL_GlobalConfigs.ClassOfItem(item);
                if (cls == PlayerClass.None) return true;
                p.GetInventory().RemoveItem(item, 1);
                vl_player.vl_class = cls;
                UpdateVLPlayer(p);
                p.Message(MessageHud.MessageType.Center, "The " + ___m_name + " makes you a " + cls + ".");
                __result = true;
                return false;
            }
        }

        /// <summary>The local player's class record is set up as he spawns.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        public static class SetLegendClass_Postfix
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer) SetVLPlayer(__instance);
            }
        }

        /// <summary>A death ends a channel or a charge and keeps the class.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        public static class ResetLegendClass_Postfix
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                isChanneling = false;
                isChargingDash = false;
                UpdateVLPlayer(__instance);
            }
        }

        /// <summary>Dying Light: a Priest's lethal blow leaves him a quarter of his health, once a cooldown.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
        public static class OnDeath_Patch
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool Prefix(Character __instance)
            {
                if (!(__instance is Player p) || p != Player.m_localPlayer || p.IsDead() || p.GetHealth() > 0f) return true;
                if (vl_player == null || vl_player.vl_class != PlayerClass.Priest) return true;
                if (!Abilities.Ready<SE_DyingLight_CD>(p, DyingLightCooldown.Value)) return true;
                p.SetHealth(p.GetMaxHealth() * 0.25f);
                p.Message(MessageHud.MessageType.Center, "Dying Light");
                return false;
            }
        }
    }

    public static class VL_Console
    {
        /// <summary>The class console command: "&lt;class&gt; [branch]"; the class is taken up at once.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CheatChangeClass(string value)
        {
            Player p = Player.m_localPlayer;
            string[] words = (value ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (p == null || ValheimLegends.vl_player == null) return;
            ValheimLegends.PlayerClass cls;
            if (words.Length == 0 || !Enum.TryParse(words[0], true, out cls) || !Enum.IsDefined(typeof(ValheimLegends.PlayerClass), cls) || int.TryParse(words[0], out _))
            {
                global::Console.instance?.AddString("Unknown class: " + (words.Length > 0 ? words[0] : ""));
                return;
            }
            ValheimLegends.vl_player.vl_class = cls;
            ValheimLegends.UpdateVLPlayer(p);
            global::Console.instance?.AddString("Class changed to " + cls);
        }
    }
}
