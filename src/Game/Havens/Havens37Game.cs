using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Game.Hud;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Havens
{
    // Havens phase 1 (P-VAMP-37 1.1). The local vampire looks for a coffin at
    // his spawn point and names its tier to the server (one routed RPC, sent
    // only when the tier changes); when a Rested effect lands while he lies
    // in bed, the coffin's extra Rested minutes are added. A human lying in
    // a coffin gets nothing.
    internal static class Havens37Game
    {
        internal static Type[] Patches { get { return new[] { typeof(CoffinRestedPatch37) }; } }

        internal static void Install()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddShutter;
            PrefabManager.OnPrefabsRegistered += AddMarbleCoffin;
        }

        /// <summary>P-VAMP-37 2.2: the sun-proof shutter, a scaled-down clone
        /// of the wood door; any player may build one.</summary>
        private static void AddShutter()
        {
            // Unsubscribed before the try, so the shutter is attempted once even if the event
            // fires again or registration throws.
            PrefabManager.OnVanillaPrefabsAvailable -= AddShutter;
            try
            {
                var cfg = new PieceConfig
                {
                    Name = "$vg_piece_p37_shutter",
                    Description = "$vg_piece_p37_shutter_desc",
                    PieceTable = "_HammerPieceTable",
                    Category = "Building",
                    Requirements = VgItems.ParseRequirements(
                        VgConfig37H.ShutterRecipe.Value),
                    CraftingStation = "piece_workbench"
                };
                VgRegister.AddPiece(
                    new CustomPiece("VG_Shutter", "wood_door", cfg)
                    {
                        PiecePrefab = { transform = { localScale =
                            new Vector3(0.7f, 0.7f, 1f) } }
                    },
                    "wood_door", "wood_window");
            }
            catch (Exception e) { Plugin.Log.LogError("Shutter not registered: " + e.Message); }
        }

        private static bool _coffinDone;

        /// <summary>P-VAMP-37 2.1: the black-marble coffin, Hammer-built - a
        /// clone of the Vampirizm vampire coffin with the black-marble
        /// material of the stock blackmarble_1x1 piece.</summary>
        private static void AddMarbleCoffin()
        {
            // The flag is set before the try, so a missing, refused or failed coffin is not
            // retried on later OnPrefabsRegistered events.
            if (_coffinDone) return;
            _coffinDone = true;
            try
            {
                // Vampirizm's coffins are the prefabs carrying CoffinBed;
                // the tier-2 one is the vampire coffin the clone is made from.
                var coffins = new List<GameObject>();
                if (ZNetScene.instance != null)
                    foreach (var p in ZNetScene.instance.m_prefabs)
                        if (p != null && p.GetComponentInChildren<
                            Vampirizm.Building.CoffinBed>(true) != null) coffins.Add(p);
                var found = string.Join(", ", coffins.Select(c => c.name
                    + " (tier " + Havens37.Tier(c.name, true) + ")").ToArray());
                // The first tier-2 coffin found is the source. Without one, nothing is registered
                // and the reason goes to the log and the health report.
                var vamp = coffins.FirstOrDefault(c => Havens37.Tier(c.name, true) == 2);
                if (vamp == null)
                {
                    CoffinLine = "black-marble coffin NOT registered: no Vampirizm vampire "
                        + "coffin found (coffins: " + (found.Length > 0 ? found : "none") + ")";
                    Plugin.Log.LogWarning(CoffinLine);
                    Health.HealthHooks.Report("world", CoffinLine);
                    return;
                }
                var original = vamp.GetComponent<Piece>();
                var cfg = new PieceConfig
                {
                    Name = "$vg_piece_p37_marble_coffin",
                    Description = "$vg_piece_p37_marble_coffin_desc",
                    PieceTable = "_HammerPieceTable",
                    Category = "Furniture",
                    Requirements = VgItems.ParseRequirements(
                        VgConfig37H.MarbleCoffinRecipe.Value)
                };
                var custom = new CustomPiece("VG_Coffin_BlackMarble", vamp.name, cfg);
                // The black-marble material, taken from the blackmarble_1x1 piece.
                var shared = PrefabManager.Instance.GetPrefab("blackmarble_1x1");
                // Takes the first MeshRenderer's material and puts it in every slot of every
                // renderer on the clone, keeping each renderer's slot count.
                var marble = shared?.GetComponentInChildren<MeshRenderer>()?.sharedMaterial;
                if (marble != null)
                    foreach (var r in custom.PiecePrefab.GetComponentsInChildren<MeshRenderer>(true))
                        r.sharedMaterials = Enumerable.Repeat(marble, r.sharedMaterials.Length).ToArray();
                var piece = custom.PiecePrefab.GetComponent<Piece>();
                // The icon is copied from the original only when the clone has none of its own.
                if (piece != null && piece.m_icon == null && original != null)
                    piece.m_icon = original.m_icon;
                var added = VgRegister.AddPiece(custom, vamp.name, "blackmarble_1x1");
                CoffinLine = "black-marble coffin " + (added ? "registered" : "refused")
                    + ": a clone of " + vamp.name
                    + (marble != null ? " with black marble" : " (no black-marble material found)")
                    + " (Vampirizm coffins: " + found + ")";
                Plugin.Log.LogInfo(CoffinLine);
            }
            catch (Exception e)
            {
                CoffinLine = "black-marble coffin NOT registered: " + e.Message;
                Plugin.Log.LogError(CoffinLine);
            }
        }

        // --- local player: tell the server which coffin he sleeps in ---
        internal static int LocalTier { get; private set; }

        private static float _next;
        private static int _sentTier = -1;

        internal static void ClientTick(Player p)
        {
            // Runs for the local player only, at most once every 10 seconds.
            if (p == null || p != Player.m_localPlayer || Time.time < _next) return;
            _next = Time.time + 10f;
            int tier = 0;
            try
            {
                // Only a vampire with a spawn point set looks for a coffin there.
                if (VgState.IsVampire(p) && HudLairs.SpawnPoint(out Vector3 spawn, out bool set) && set)
                    foreach (var col in Physics.OverlapSphere(spawn, 2f))
                    {
                        var coffin = col != null ? col.GetComponentInParent<Vampirizm.Building.CoffinBed>() : null;
                        if (coffin == null) continue;
                        tier = Math.Max(tier,
                            Havens37.Tier(Utils.GetPrefabName(coffin.gameObject), true));
                    }
            }
            catch { }
            if (tier == 0 && _sentTier > 0 && !VgState.IsVampire(p)) tier = 0;
            LocalTier = tier;
            // _sentTier starts at -1, so the first tick always sends, even tier 0. Without a
            // routed RPC instance nothing is recorded, so the send is retried on the next tick.
            if (tier != _sentTier && ZRoutedRpc.instance != null)
            {
                _sentTier = tier;
                VgNet.ToServer("VG_CoffinTier", VgNet.Pkg(tier));
            }
        }

        internal static void Reset()
        {
            // Back to -1 so the tier is sent again after the next ClientTick.
            _sentTier = -1;
            LocalTier = 0;
        }

        // --- local player: give him his coffin's bonus when Rested lands ---
        internal static void OnRested(Player p, StatusEffect se)
        {
            // LocalTier comes from the last ClientTick, so it can be up to 10 seconds old.
            if (p == null || p != Player.m_localPlayer || se == null || LocalTier <= 0) return;
            if (!VgState.IsVampire(p) || !p.InBed()) return;
            // E.g. 5 Rested minutes adds 300 seconds to the effect's remaining time.
            float extra = Havens37.Of(VgConfig37H.Table, LocalTier).RestedMinutes * 60f;
            if (extra > 0f) se.m_ttl += extra;
        }

        internal static string CoffinLine = "black-marble coffin: not registered yet";
    }

    /// <summary>Adds the coffin bonus to a Rested effect once it has been
    /// added.</summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect),
        new[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    internal static class CoffinRestedPatch37
    {
        static readonly int Rested = "Rested".GetStableHashCode();

        // __result can be null, and m_character is null for non-players. OnRested returns early in
        // both cases.
        static void Postfix(SEMan __instance, int nameHash, StatusEffect __result)
        {
            // Exceptions are swallowed so the game's own status-effect handling is never
            // interrupted.
            try
            {
                if (nameHash == Rested)
                    Havens37Game.OnRested(__instance.m_character as Player, __result);
            }
            catch { }
        }
    }
}
