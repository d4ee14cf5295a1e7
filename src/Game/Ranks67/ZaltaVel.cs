/*
 * Client side of the rank tags. The server sends a list of players with tag keys; it is parsed,
 * stored by player id and shown by a GetHoverName postfix that resolves each key in the local
 * language. Hits on a local vampire by a non-vampire player inside a place revealed to them are
 * reported to the server as VG_Ranks67_Hit, at most once per 3 s per attacker. Both patches
 * swallow their own exceptions so the game call itself still completes.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Entities;
using System;
using System.Collections.Generic;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Ranks67;

namespace ZaltaVel.Game.Ranks67
{
    // Local decoration (client): players with tags sent by the server get them appended after their name.
    // Player.GetHoverName calls Decorate per frame, which is why Decorate is a pure lookup.
    internal static class NameTags67Client
    {
        private static readonly Dictionary<long, string[]> Tags = new Dictionary<long, string[]>(); // playerId -> keys
        private static readonly Dictionary<long, float> LastReport = new Dictionary<long, float>();
        private const float ReportEvery = 3f;

        internal static Type[] Patches { get { return new[] { typeof(NameTagPatch67), typeof(DrivenOffHitPatch67) }; } }

        internal static void OnTags(long sender, ZPackage pkg)
        {
            // Packages whose sender NameTags67.AcceptFrom rejects against the server's peer id are
            // ignored.
            if (!NameTags67.AcceptFrom(sender, VgNet.ServerPeerId())) return;
            var map = new Dictionary<long, string[]>();
            int count = pkg.ReadInt();
            // At most 256 players are read; any entries past that are left unread.
            for (int i = 0; i < count && i < 256; i++)
            {
                long id = pkg.ReadLong();
                int n = pkg.ReadInt();
                var keys = new List<string>();
                // Every key string is read to keep the package position right, but only the first
                // 4 non-empty keys up to 200 characters are kept.
                for (int k = 0; k < n; k++)
                {
                    string key = pkg.ReadString();
                    if (k < 4 && !string.IsNullOrEmpty(key) && key.Length <= 200) keys.Add(key);
                }
                if (id != 0 && keys.Count > 0) map[id] = keys.ToArray();
            }
            // The tags are swapped only after the whole package has been parsed, and players left
            // out of the new list lose their tags.
            Tags.Clear();
            foreach (var kv in map) Tags[kv.Key] = kv.Value;
        }

        internal static void Clear() { Tags.Clear(); }

        internal static string Decorate(Player p, string name)
        {
            if (p == null || Tags.Count == 0 || string.IsNullOrEmpty(name)) return name;
            long id = p.GetPlayerID();
            string[] keys;
            if (id == 0 || !Tags.TryGetValue(id, out keys)) return name;
            // Tags arrive as keys; they are resolved in the local language here.
            var texts = new List<string>();
            foreach (string k in keys) texts.Add(VgText.Resolve(k));
            // NameTags67.Decorate joins the name and texts through the localised name-with-tag
            // format.
            return NameTags67.Decorate(name, texts, (s, t) => VgText.L("$vg_l67ranks_name_with_tag", s, t));
        }

        internal static void NoteHit(Character victim, HitData hit)
        {
            var local = Player.m_localPlayer;
            // Only hits on the local player count, and only while settlements are active.
            if (local == null || victim != local || hit == null || !Settlements.SettlementsModule43.Active) return;
            var attacker = hit.GetAttacker() as Player;
            if (attacker == null || attacker == local || !VgState.IsVampire(local) || VgState.IsVampire(attacker)) return;
            if (!Villages.VillageClient.HasAnyReveal(local)) return;
            Vector3 pos;
            // A key of 0 means the spot lies in no known place.
            long key = Settlements.Part43b4.Reveals44.PlaceKeyAt(local.transform.position, out pos);
            if (key == 0 || !Villages.VillageClient.IsRevealedTo(local, key)) return;
            long playerId = attacker.GetPlayerID();
            if (playerId == 0) return;
            float now = Time.realtimeSinceStartup;
            float last;
            // Example: reports at 10.0 s and 12.5 s send only the first; a hit at 13.1 s is sent.
            if (LastReport.TryGetValue(playerId, out last) && now - last < ReportEvery) return;
            // Over 64 tracked attackers, the whole throttle map is cleared.
            if (LastReport.Count > 64) LastReport.Clear();
            LastReport[playerId] = now;
            VgNet.ToServer("VG_Ranks67_Hit", VgNet.Pkg(playerId));
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
    internal static class NameTagPatch67
    {
        /// <summary>
        /// Runs early among postfixes on GetHoverName.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Postfix(Player __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result)) return;
            try
            {
                __result = NameTags67Client.Decorate(__instance, __result);
            }
            catch (Exception)
            {
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    internal static class DrivenOffHitPatch67
    {
        // Runs for every hit applied to a player; NoteHit keeps only hits on the local player.
        private static void Postfix(Character __instance, HitData hit)
        {
            // Non-player victims are dropped before the try block is entered.
            if (!(__instance is Player) || hit == null) return;
            try { NameTags67Client.NoteHit(__instance, hit); }
            catch (Exception) { }
        }
    }
}
