/*
 * Reaches the Gods plugin only through reflection on type names, so nothing here binds to it at
 * compile time. Loaded gates the offer patch through Prepare. LocalPatron reads the client's
 * static patron fields. RemoveNonLokiPatron drives the plugin's server-side severance for one
 * player record, then saves and resends that record. The offer prefix replaces the plugin's Offer
 * result with a localized refusal when a vampire offers to a god that GodRules rejects. Every
 * reflective path catches its own exceptions and logs or returns a neutral value.
 */
using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    /// <summary>
    /// P-VAMP-49 3.4 compatibility: reflective bridge to Favor of the Gods (Gods.dll).
    /// No compile-time reference - VG stands alone; the mod's types are read reflectively
    /// if and only if the plugin is loaded.
    /// </summary>
    internal static class FotG
    {
        internal const string FotGPluginGuid = "adrian.valheim.gods";
        /// <summary>
        /// Equals the index of "Loki" in GodNames, so the two must stay aligned.
        /// </summary>
        internal const int Loki          = 4;
        internal static readonly string[] GodNames =
        {
            "Odin", "Thor", "Freya", "Njord", "Loki"
        };

        internal static Type ClientType => VgReflect.TypeByName("Gods.GodsClient");
        internal static Type ServerType => VgReflect.TypeByName("Gods.GodsServer");
        internal static Type ShrineType => VgReflect.TypeByName("Gods.GodShrine");

        /// <summary>
        /// Requires both the plugin registration and a resolvable client type, so a registered
        /// plugin whose types cannot be found still reads as not loaded.
        /// </summary>
        internal static bool Loaded
        {
            get
            {
                if (!Chainloader.PluginInfos.ContainsKey(FotGPluginGuid)) return false;
                return ClientType != null;
            }
        }

        /// <summary>
        /// Any index outside the array, including -1 for no patron, yields an empty name.
        /// </summary>
        internal static string GodName(int god)
        {
            if (god < 0 || god >= GodNames.Length) return "";
            return GodNames[god];
        }

        /// <summary>The local player's patron (or -1 for none; no data = false).</summary>
        internal static bool LocalPatron(out int god, out int tier)
        {
            // Sets the out values first so they are defined on every return path, including the
            // catch.
            god  = -1;
            tier = 0;
            try
            {
                Type clientType = ClientType;
                if (clientType == null) return false;
                bool has = (bool)AccessTools.Field(clientType, "HasData").GetValue(null);
                if (!has) return false;
                god = (int)AccessTools.Field(clientType, "Patron").GetValue(null);
                // A negative patron means the player has none; this is valid data, so the result
                // is true with tier 0.
                if (god < 0) return true;
                tier = (int)AccessTools.Method(clientType, "Tier", new[] { typeof(int) }).Invoke(null, new object[] { god });
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Favor of the Gods: could not read the local patron: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns positive infinity when no shrine is found within the range or the lookup fails,
        /// so callers can compare distances without a separate "none" case.
        /// </summary>
        internal static float NearestShrineDistance(Vector3 pos, float range)
        {
            try
            {
                object[] args = { pos, range };
                UnityEngine.Component s = AccessTools
                    .Method(ShrineType, "Nearest", new[] { typeof(Vector3), typeof(float) })
                    ?.Invoke(null, args) as UnityEngine.Component;
                return s == null ? float.PositiveInfinity : Vector3.Distance(pos, s.transform.position);
            }
            catch
            {
                return float.PositiveInfinity;
            }
        }

        /// <summary>
        /// Removes a non-Loki patron from the embraced player's record through the
        /// mod's own severance, driven reflectively; no coins are taken.
        /// </summary>
        internal static void RemoveNonLokiPatron(long playerId, string name, long peerUid)
        {
            try
            {
                Type serverType = ServerType;
                if (serverType == null) return;
                // The server records live in GodsServer; its players dictionary is static.
                AccessTools.Method(serverType, "EnsureLoaded")?.Invoke(null, null);
                // Looked up by the player id; a missing dictionary or a missing entry ends quietly
                // without changes.
                System.Collections.IDictionary players = AccessTools.Field(serverType, "Players")?.GetValue(null)
                                                         as System.Collections.IDictionary;
                if (players == null || !players.Contains(playerId)) return;
                object record = players[playerId];
                Type recordType = record.GetType();
                int patron = (int)AccessTools.Field(recordType, "Patron").GetValue(record);
                // GodRules decides by the god's name; when it keeps the patron, nothing below
                // runs.
                if (!GodRules.RemovePatronOnEmbrace(GodName(patron))) return;   // Loki stays
                // Favor and Wrath are per-god arrays indexed by the patron number.
                float favor = ((float[])AccessTools.Field(recordType, "Favor").GetValue(record))[patron];
                bool wrath = ((bool[])AccessTools.Field(recordType, "Wrath").GetValue(record))[patron];
                Type settingsType = VgReflect.TypeByName("Gods.Settings");
                object settings = AccessTools.Method(settingsType, "FromConfig").Invoke(null, null);
                // The cost comes from the plugin's own RiteCost for this patron, favor and wrath,
                // and is passed on to Sever.
                int cost = (int)AccessTools.Method(settings.GetType(), "RiteCost")
                    .Invoke(settings, new object[] { patron, favor, wrath });
                bool done = (bool)AccessTools.Method(serverType, "Sever")
                    .Invoke(null, new object[] { peerUid, record, name ?? "", cost, -1 });
                // Save and SendState run whether or not Sever succeeded; the log line only records
                // which outcome happened.
                AccessTools.Method(serverType, "Save")?.Invoke(null, null);
                AccessTools.Method(serverType, "SendState")?.Invoke(null, new object[] { peerUid, record });
                Plugin.Log.LogInfo("Favor of the Gods: " + name + " was Embraced; patron " + GodName(patron)
                                   + " removed by severance (" + (done ? "done" : "refused by the mod")
                                   + ", no coins taken).");
            }
            catch (Exception e)
            {
                // GetBaseException unwraps the TargetInvocationException that reflective Invoke
                // wraps around the real error.
                Plugin.Log.LogWarning("Favor of the Gods: could not remove the patron: " + e.GetBaseException().Message);
            }
        }
    }

    /// <summary>P-VAMP-49 3.4: the vampire offer block on Offer (client only).</summary>
    [HarmonyPatch]
    internal static class FotGOfferPatch
    {
        /// <summary>
        /// When the plugin is absent, Harmony skips this patch, so TargetMethod is never asked to
        /// resolve a missing type.
        /// </summary>
        private static bool Prepare() => FotG.Loaded;
        private static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.Method(FotG.ClientType, "Offer");

        /// <summary>
        /// Returning false skips the original Offer and hands back the refusal text. No local
        /// player, a non-vampire, or a god GodRules allows all let the original run unchanged.
        /// </summary>
        private static bool Prefix(int god, ref string __result)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !VgState.IsVampire(player)
                || GodRules.VampireMayServe(FotG.GodName(god))) return true;
            __result = VgText.L("$vg_msg_compat_only_loki");
            return false;
        }
    }
}
