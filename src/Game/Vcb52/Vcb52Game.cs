using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using BepInEx.Configuration;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Vcb52
{
    // The town mood: when a vampire bites a townsfolk body that belongs to the vampire's own VCB town (the nearest warehouse within the town radius),
    // the town's mood drops one step, and it climbs back one step per [TownMoodRecoveryDays] days without a bite. The new mood is sent to the vampire's
    // peer as a VG_Message token and written to the log.
    //
    // The record is Blóðætt's own, kept per warehouse uid in a text file beside the world.
    internal static class Vcb52Game
    {
        internal static ConfigEntry<int> TownMoodRecoveryDays;
        private static Vcb52_3.MoodStore _store;
        private static string _storeWorld;

        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(ConfigFile cfg)
        {
            TownMoodRecoveryDays = cfg.Bind("ValheimCityBuilder", "TownMoodRecoveryDays", 1, Admin("P-VAMP-52: with Enabled on (testing only), each bite of a vampire on the townsfolk of its own ValheimCityBuilder town lowers that town's mood one step (Blóðætt's own record; content 0 down to -5). The mood climbs one step back per this many in-game days without a bite (0 = never).", new AcceptableValueRange<int>(0, 30)));
        }

        /// <summary>
        /// Before Bind runs, the recovery period is 1 day.
        /// </summary>
        private static int RecoveryDays { get { return TownMoodRecoveryDays != null ? TownMoodRecoveryDays.Value : 1; } }
        /// <summary>
        /// With no EnvMan the day is 0, so recovery cannot be counted yet.
        /// </summary>
        private static int Day { get { return EnvMan.instance != null ? EnvMan.instance.GetCurrentDay() : 0; } }

        // ---- the store, per world ----

        private static void EnsureStore()
        {
            string world = VgServer.WorldName52_3;
            // One store per world name. A world change drops the cached store and reads the file
            // again.
            if (_store != null && _storeWorld == world) return;
            _storeWorld = world;
            // A missing file, a null path or a failed parse leaves this empty store in place.
            _store = new Vcb52_3.MoodStore();
            string path = VgServer.WorldStorePath52_3(".vg_vcb52.txt");
            try
            {
                if (path != null && File.Exists(path)) _store = Vcb52_3.MoodStore.Parse(File.ReadAllText(path, Encoding.UTF8));
            }
            catch (Exception e) { Plugin.Log.LogWarning("ValheimCityBuilder town mood store unreadable (starting empty): " + e.Message); }
        }

        private static void Save()
        {
            string path = VgServer.WorldStorePath52_3(".vg_vcb52.txt");
            if (path == null || _store == null) return;
            try
            {
                // The text goes to a .tmp file first, so a failed write leaves the previous file
                // untouched.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, _store.ToText(), new UTF8Encoding(false));
                // On .NET Framework, File.Move throws when the target exists, so the old file is
                // deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception e) { Plugin.Log.LogWarning("ValheimCityBuilder town mood store not saved: " + e.Message); }
        }

        // ---- the server's decision ----

        // Runs on the server only. The nearest warehouse within the town radius is the bitten body's town; when its creator is the vampire, the mood
        // drops, is saved, and its token goes to the vampire's peer.
        internal static void OnTownsfolkBite(long vampireId, long vampireUid, string vampireName, ZDO victim)
        {
            // Clients never decide. Only the server keeps and saves the record.
            if (!Vcb51.Config51V.On || victim == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                Vector3 at = victim.GetPosition();
                float radius = Vcb51.Vcb51Game.Radius;
                List<ZDO> warehouses = new List<ZDO>();
                Vcb51.Vcb51Game.TownZdos(at, radius, warehouses);
                ZDO nearest = null;
                float best = float.MaxValue;
                foreach (ZDO w in warehouses)
                {
                    Vector3 wa = w.GetPosition();
                    // Only x and z are passed, so height plays no part in finding the town.
                    float d = Vcb51V.Flat(wa.x, wa.z, at.x, at.z);
                    // The strict less-than keeps the first warehouse found when two are at the
                    // same distance.
                    if (d <= radius && d < best) { best = d; nearest = w; }
                }
                if (nearest == null) return;
                // A warehouse with no creator key reads as creator 0.
                if (!Vcb52_3.IsOwnTown(vampireId, nearest.GetLong(ZDOVars.s_creator, 0L))) return;
                EnsureStore();
                // The uid's text form is the store key, so it must stay stable between saves.
                int mood = _store.Bite(nearest.m_uid.ToString(), vampireId, Day, RecoveryDays);
                // The store is saved after every bite that counts.
                Save();
                string token = Vcb52_3.MoodToken(mood);
                // With no token or no peer uid nothing is sent, but the change is still logged.
                if (token != null && vampireUid != 0) VgNet.ToPeer(vampireUid, "VG_Message", VgNet.Pkg(token));
                Plugin.Log.LogInfo(string.Format("ValheimCityBuilder: {0} fed on the townsfolk of their own town ({1}); its mood is now {2}.",
                    vampireName, nearest.m_uid, mood));
                // Invariant culture and UTC keep each tab-separated line in the same form on any
                // server locale.
                VgServer.LogForModules(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-ddTHH:mm:ssZ}\tvcb_town_mood\tvampire={1}({2})\ttown={3}\tmood={4}",
                    DateTime.UtcNow, vampireName, vampireId, nearest.m_uid, mood));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("ValheimCityBuilder town mood: " + e.Message);
            }
        }

        // The mood of the warehouse (0 content, down to -5).
        internal static int MoodOf(ZDO warehouse)
        {
            // A null warehouse reads as content, 0.
            if (warehouse == null) return 0;
            EnsureStore();
            return _store.Mood(warehouse.m_uid.ToString(), Day, RecoveryDays);
        }

        // ---- Bloodreavers and the city ----

        // True when a raider of this kind targets this VCB townsfolk body.
        internal static bool RaiderVsTownsfolk(string npcKind, Character other)
        {
            // Only the "raiders" kind qualifies, and a player is never a townsfolk target.
            if (!Vcb51.Config51V.On || npcKind != "raiders" || other == null || other is Player) return false;
            return Vcb52_3.RaiderTargetsTownsfolk(true, npcKind, Vcb51.Vcb51Game.IsLiveTownsfolk(other));
        }

        // The nearest live VCB townsfolk within range of a point; null when there is none or the setting is off.
        internal static Character NearestTownsfolk(Character raider, Vector3 from, float range)
        {
            if (!Vcb51.Config51V.On || raider == null) return null;
            // The shared lists are cleared before use and in the finally, so no character
            // reference outlives the call.
            Candidates.Clear();
            Distances.Clear();
            try
            {
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c == raider || c is Player || c.IsDead()) continue;
                    float d = Vector3.Distance(c.transform.position, from);
                    if (d > range || !Vcb51.Vcb51Game.IsLiveTownsfolk(c)) continue;
                    Candidates.Add(c);
                    Distances.Add(d);
                }
                // Candidates and Distances are filled together, so an index into one matches the
                // other.
                int i = Vcb52_3.Nearest(Distances, range);
                return i >= 0 ? Candidates[i] : null;
            }
            catch { return null; }
            finally
            {
                Candidates.Clear();
                Distances.Clear();
            }
        }

        internal static void Reset()
        {
            _store = null;
            _storeWorld = null;
            // A world reset also makes the city view flag be looked up again.
            CityView52Game.Reset();
        }

        private static readonly List<Character> Candidates = new List<Character>();
        private static readonly List<float> Distances = new List<float>();
    }
}
