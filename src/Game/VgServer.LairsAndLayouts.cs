/*
 * Server-side admin commands and RPC handlers for elder lairs, betrayal buyback and building
 * layouts, all sharing static state on the partial VgServer class. Stair and door overrides are
 * kept in static fields, and the stair and door ticks are re-run at once so replies show the new
 * state. Rescue progress is a per-world book that is loaded lazily and written through a temp
 * file. Offerings, totem breaks and haven-banner requests are checked against player records
 * before a reply goes to the asking peer. Layout placement is a two-step round trip: Place_473
 * files a ticket and asks the client to aim, and OnAim_473 must later redeem that ticket before
 * anything is built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;
using ZaltaVel.Game.Lairs45.Part45_2;
using ZaltaVel.Game.Lairs45.Part45_5;
using ZaltaVel.Game.Layouts47;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Lairs45;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.Part43c2;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        /// <summary>
        /// Returns either a bare language token or a formatted line. Usage is answered before any
        /// state changes, so asking for usage never touches the current override.
        /// </summary>
        private static string StairCommand_455(StairCommand45 command)
        {
            if (command == StairCommand45.Usage) return "$vg_cmd_l45_stair_usage";
            // Both Up and Rising count as rising, so the override parser can choose its result
            // from the stair's direction of travel as well as from the command.
            bool rising = Stair455.Phase == StairPhase45.Up || Stair455.Phase == StairPhase45.Rising;
            _stairOverride45 = Lairs45P5.StairOverrideFor(command, rising, _stairOverride45);
            // Sets _frameLookAt455 and runs StairTick_455 at once, so _frameKnown455 and
            // _stairN455 read below hold the state after the new override.
            _frameLookAt455 = -1000d;
            StairTick_455(BloodMoonActive37);
            // A missing lair wins over every override reply, even though the override has already
            // been stored.
            if (!_frameKnown455) return "$vg_cmd_l45_stair_nolair";
            if (_stairOverride45 == StairOverride45.None) return "$vg_cmd_l45_stair_reset";
            if (_stairOverride45 != StairOverride45.Up) return "$vg_cmd_l45_stair_down";
            return VgLang.T("$vg_cmd_l45_stair_up", new object[] { _stairN455 });
        }

        /// <summary>
        /// Returns true for the first location instance whose prefab name equals lairName, with its
        /// position and built flag; both outputs stay zero/false when nothing matches or the zone
        /// system is not up.
        /// </summary>
        private static bool LairPlace_455(string lairName, out Vector3 pos, out bool placed)
        {
            pos = Vector3.zero;
            placed = false;
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || zones.m_locationInstances == null) return false;
            foreach (ZoneSystem.LocationInstance instance in zones.m_locationInstances.Values)
            {
                string prefabName = null;
                // Reading the prefab can throw for some instances; the empty catch leaves
                // prefabName null, so that instance simply fails to match and the scan goes on.
                try
                {
                    ZoneSystem.ZoneLocation location = instance.m_location;
                    prefabName = location == null ? null : location.m_prefab.name;
                }
                catch
                {
                }
                if (prefabName == lairName)
                {
                    pos = instance.m_position;
                    placed = instance.m_placed;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds one language-token line per elder, then door, stair, city-stair plan and
        /// city-size summary lines, and joins them with LangParts.Concat.
        /// </summary>
        private static string LairList_455()
        {
            List<string> lines = new List<string> { "$vg_cmd_l45_lair_head" };
            foreach (ElderDef elder in ElderDefs.All)
            {
                Vector3 pos;
                bool built;
                if (!LairPlace_455(elder.Lair, out pos, out built))
                {
                    lines.Add(VgLang.T("$vg_cmd_l45_lair_missing", new object[] { elder.Id }));
                }
                else
                {
                    // The third number is horizontal distance from the world origin, ignoring
                    // height: a lair at x=300, z=400 reports 500.
                    lines.Add(VgLang.T("$vg_cmd_l45_lair_line", new object[] { elder.Id, Mathf.RoundToInt(pos.x), Mathf.RoundToInt(pos.z), Mathf.RoundToInt(new Vector2(pos.x, pos.z).magnitude), built ? "$vg_cmd_l45_lair_built" : "$vg_cmd_l45_lair_unbuilt" }));
                }
            }
            // Doors are reported open only from the global key; the second value only says whether
            // an admin override or the moon decides.
            bool doorsOpen = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("vg_l45_doors_open");
            lines.Add(VgLang.T("$vg_cmd_l45_lair_doors", new object[] { doorsOpen ? "$vg_cmd_l45_open" : "$vg_cmd_l45_shut", _doorOverride45 == DoorOverride45.None ? "$vg_cmd_l45_by_moon" : "$vg_cmd_l45_by_admin" }));
            lines.Add(VgLang.T("$vg_cmd_l45_lair_stair", new object[] { Stair455.Phase.ToString().ToLowerInvariant(), StairSteps455.Count }));
            StairPlan48 plan = StairPlan_455();
            // Rise and turns are formatted with the invariant culture, so the decimal separator
            // does not change with the server's locale.
            lines.Add(VgLang.T("$vg_l48p2_lair_city", new object[] { Mathf.RoundToInt(ZaltaVel.Logic.Lairs45.Lairs45.EnochStairTopY), plan.Steps, plan.Rise.ToString("0.00", CultureInfo.InvariantCulture), plan.Landings, plan.Turns.ToString("0.0", CultureInfo.InvariantCulture) }));
            lines.Add(VgLang.T("$vg_l50en_lair_size", new object[] { 88, 112, Mathf.RoundToInt(EnochCity45.IslandRadius), 64, 64, EnochCity45Game.LastStatic + EnochCity45Game.LastNetwork, EnochCity45Game.LastNetwork }));
            return LangParts.Concat(lines.ToArray());
        }

        /// <summary>
        /// Sends the admin to the lair's recorded position; an unknown elder id or a null player
        /// gets the usage text.
        /// </summary>
        private static string LairTp_455(VgServer.OnlinePlayer self, string elderId)
        {
            ElderDef elder = ElderDefs.All.FirstOrDefault(x => x.Id == elderId);
            if (elder == null || self == null) return "$vg_cmd_l45_lair_usage";
            Vector3 pos;
            bool built;
            if (!LairPlace_455(elder.Lair, out pos, out built))
                return VgLang.T("$vg_cmd_l45_lair_missing", new object[] { elder.Id });
            try
            {
                // Lifts the target to at least terrain height so the teleport does not land below
                // ground; if the height lookup throws, the stored y is kept.
                if (WorldGenerator.instance != null)
                    pos.y = Mathf.Max(pos.y, WorldGenerator.instance.GetHeight(pos.x, pos.z));
            }
            catch
            {
            }
            // The server only asks the player's client to teleport; the reply confirms the
            // request, not the arrival.
            VgNet.ToPeer(self.Uid, "VG_AdminTeleport", VgNet.Pkg(new object[] { pos }));
            return VgLang.T("$vg_cmd_l45_lair_tp", new object[] { elder.Id });
        }

        /// <summary>
        /// Puts the rescue file beside the main save file, one per world: a _path of /saves/vg.txt
        /// and world Alpha give /saves/Alpha.vg_l45_5.txt. Returns null when _path is unset, which
        /// turns saving off.
        /// </summary>
        private static string RescuesPath_455()
        {
            if (string.IsNullOrEmpty(_path)) return null;
            return Path.Combine(Path.GetDirectoryName(_path) ?? "", (_world ?? "world") + ".vg_l45_5.txt");
        }

        private static void EnsureRescues_455()
        {
            // Loads at most once per world name; a change of _world throws the old book away and
            // reads the new world's file.
            if (_world == null || _rescuesWorld455 == _world) return;
            _rescuesWorld455 = _world;
            // The empty book is put in place before reading, so a missing or unparsable file
            // leaves an empty book rather than stale counts.
            _rescues455 = new Buyback45.RescueBook();
            string file = RescuesPath_455();
            try
            {
                if (file != null && File.Exists(file))
                    _rescues455 = Buyback45.RescueBook.Parse(File.ReadAllText(file, Encoding.UTF8));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("P-VAMP-45 rescue counts unreadable (starting empty): " + ex.Message);
            }
        }

        private static void SaveRescues_455()
        {
            // The dirty flag is cleared before writing, so a failed save is not retried until
            // another change marks it dirty.
            _rescuesDirty455 = false;
            string file = RescuesPath_455();
            if (file == null) return;
            try
            {
                // The text is written to a .tmp sibling first and only then moved over the real
                // file, so a failed write leaves the previous file as it was.
                string tmp = file + ".tmp";
                File.WriteAllText(tmp, _rescues455.ToText(), new UTF8Encoding(false));
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("P-VAMP-45 rescue counts not saved: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles a client's offering at a clan totem. It works out the totem's clan and the
        /// player's distance to it, lets Buyback45.CheckOffer decide, and always replies with the
        /// cost so the client can show it.
        /// </summary>
        private static void OnOffer_455(long sender, ZPackage pkg)
        {
            ZDOID totemId = pkg.ReadZDOID();
            VgServer.OnlinePlayer self;
            PlayerRecord rec;
            if (!Ready(sender, out self, out rec) || !AllowReport(sender, "l45-offer")) return;
            // Buyback needs the settlements module active; when its config entry is absent it
            // counts as enabled.
            bool enabled = SettlementsModule43.Active && (Module45_5.BuybackEnabled?.Value ?? true);
            ZDO totem = totemId.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(totemId);
            bool isTotem = totem != null && totem.GetPrefab() == TotemHash4;
            string clan = isTotem ? totem.GetString("vg_s43_clan", "") : "";
            // NaN distance stands for "not measurable" (no totem or no player object) and is
            // passed on for CheckOffer to judge.
            float distance = isTotem && self.Zdo != null ? Vector3.Distance(self.Zdo.GetPosition(), totem.GetPosition()) : float.NaN;
            if (enabled) EnsureStore4();
            // The betrayal store is only loaded and asked when buyback is enabled and the target
            // really is a totem.
            bool betrayed = enabled && isTotem && _store4.Betrayals.Has(self.PlayerId, clan);
            Offer45 offer = Buyback45.CheckOffer(enabled, isTotem, clan, distance, Module45_5.OfferReach?.Value ?? 6f, rec != null && rec.IsVampire, betrayed);
            int coins, vials;
            string vialName;
            Buyback45Game.Cost(out coins, out vials, out vialName);
            if (offer == Offer45.Ok)
            {
                EnsureRescues_455();
                // A successful offering also drops any partial rescue progress toward the same
                // clan, since that betrayal is now cleared.
                if (_rescues455.Remove(self.PlayerId, clan)) _rescuesDirty455 = true;
                ClearBetrayal43b4(self.PlayerId, BetrayalClear44.Buyback, clan);
                Plugin.Log.LogInfo($"P-VAMP-45: {self.Name} bought back the betrayal of the {clan} with an offering ({coins} coins, {vials} {vialName}).");
                WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tl45_offering\t{1}({2})\tclan={3}\tcoins={4}\tvials={5}", DateTime.UtcNow, self.Name, self.PlayerId, clan, coins, vials));
            }
            // Only the success token gets the clan name filled in; refusal tokens are sent as they
            // are.
            string message = offer == Offer45.Ok
                ? VgLang.T(Buyback45.OfferToken(offer), new object[] { VampireClans24.DisplayToken(clan) })
                : Buyback45.OfferToken(offer);
            VgNet.ToPeer(self.Uid, "VG_L45_OfferReply", VgNet.Pkg(new object[] { offer == Offer45.Ok, coins, vials, vialName, message }));
        }

        /// <summary>
        /// Called after a clan totem breaks. Every captive freed counts toward buying back each
        /// betrayal the breaker carries, if Buyback45.RescueCounts accepts the camp's clan for it.
        /// </summary>
        internal static void OnTotemBroken45_5(long breaker, Vector3 pos, string clan, bool taken)
        {
            // The freed count is taken and reset to zero before any early return, so it cannot
            // carry over to a later totem break.
            int freed = _lastTotemFreed45;
            _lastTotemFreed45 = 0;
            if (breaker == 0L || freed <= 0 || !(Module45_5.BuybackEnabled?.Value ?? true) || _register == null) return;
            EnsureStore4();
            EnsureRescues_455();
            // The number of rescues needed defaults to 3 when unset; zero or less turns rescue
            // buyback off.
            int needed = Module45_5.RescuesNeeded?.Value ?? 3;
            if (needed <= 0) return;
            VgServer.OnlinePlayer player = FindOnlineByPlayerId(breaker);
            // The clan list is copied with ToList because clearing a betrayal inside the loop
            // changes the store being enumerated.
            foreach (string betrayedClan in _store4.Betrayals.ClansOf(breaker).ToList())
            {
                if (!Buyback45.RescueCounts(betrayedClan, clan, freed)) continue;
                // Add returns the running total for this breaker and clan, so progress from
                // earlier breaks is included when deciding on forgiveness.
                int count = _rescues455.Add(breaker, betrayedClan, freed);
                _rescuesDirty455 = true;
                if (Buyback45.BuysBack(count, needed))
                {
                    _rescues455.Remove(breaker, betrayedClan);
                    ClearBetrayal43b4(breaker, BetrayalClear44.Buyback, betrayedClan);
                    string name = player?.Name ?? breaker.ToString(CultureInfo.InvariantCulture);
                    Plugin.Log.LogInfo($"P-VAMP-45: {name} freed {count} captive(s) from other clans' camps: the {betrayedClan} forgive the betrayal.");
                }
                else if (player != null)
                {
                    VgNet.ToPeer(player.Uid, "VG_Message", VgNet.Pkg(new object[] { VgLang.T("$vg_msg_l45_rescue_counted", new object[] { VampireClans24.DisplayToken(betrayedClan), Buyback45.Left(count, needed) }) }));
                }
            }
        }

        /// <summary>
        /// Decides whether a player may open a haven banner's panel and answers with the banner id,
        /// the echoed flag and the verdict.
        /// </summary>
        private static void OnHavenAsk_455(long sender, ZPackage pkg)
        {
            ZDOID bannerId = pkg.ReadZDOID();
            bool flag = pkg.ReadBool();
            VgServer.OnlinePlayer self;
            PlayerRecord rec;
            if (!Ready(sender, out self, out rec) || !AllowReport(sender, "l45-haven")) return;
            ZDO banner = bannerId.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(bannerId);
            bool opens;
            // Players more than 10 m from the banner, or with no object of their own, are always
            // refused.
            if (banner == null || self.Zdo == null || Vector3.Distance(self.Zdo.GetPosition(), banner.GetPosition()) > 10f)
            {
                opens = false;
            }
            else if (!HavenBanner43c2.IsHaven(banner))
            {
                // A banner that is not a haven is not restricted, so the panel opens for anyone in
                // range.
                opens = true;
            }
            else
            {
                long ownerId = banner.GetLong("vg_s43_haven_owner", 0L);
                PlayerRecord owner = ownerId != 0L ? _register.Get(ownerId) : null;
                // Access weighs owner id, the asker's id, admin rights, and whether each side is a
                // vampire and of which bloodline; an unknown owner counts as a non-vampire with no
                // bloodline.
                opens = HavenPanel45.Opens(HavenPanel45.Access(ownerId, self.PlayerId, IsAdminSender(sender), owner != null && owner.IsVampire, owner?.Bloodline, rec != null && rec.IsVampire, rec?.Bloodline));
                if (!opens)
                {
                    string ownerName = owner?.Name ?? ownerId.ToString(CultureInfo.InvariantCulture);
                    Plugin.Log.LogInfo($"P-VAMP-45: {self.Name} may not open the haven panel of {ownerName}.");
                }
            }
            VgNet.ToPeer(self.Uid, "VG_L45_HavenAnswer", VgNet.Pkg(new object[] { bannerId, flag, opens }));
        }

        /// <summary>
        /// Offer and haven requests are handled on the server; replies and the stair-lowering event
        /// are handled on clients.
        /// </summary>
        private static void RegisterRpcs45_5(ZRoutedRpc rpc)
        {
            VgNet.Server(rpc, "VG_L45_Offer", OnOffer_455);
            VgNet.Server(rpc, "VG_L45_HavenAsk", OnHavenAsk_455);
            VgNet.Client(rpc, "VG_L45_OfferReply", Buyback45Game.OnReply);
            VgNet.Client(rpc, "VG_L45_HavenAnswer", HavenPanel45Game.OnAnswer);
            VgNet.Client(rpc, "VG_L45_StairLower", BloodStair45.OnLower);
        }

        /// <summary>
        /// Sends sky subcommands to Sky_451, except "stair", which belongs to RunCommand45_5; any
        /// other subcommand leaves reply untouched.
        /// </summary>
        private static void RunCommand45_1(VgServer.OnlinePlayer self, string sub, string[] args, ref string reply)
        {
            if (sub != "sky") return;
            string what = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            if (what == "stair") return;
            reply = Sky_451(self, what, args);
        }

        /// <summary>
        /// Answers sky-stair and lair commands; a sky command that does not parse as a stair
        /// command returns without a reply, so RunCommand45_1 can try it.
        /// </summary>
        private static void RunCommand45_5(VgServer.OnlinePlayer self, string sub, string[] args, ref string reply)
        {
            if (sub == "sky")
            {
                StairCommand45 stair = Lairs45P5.ParseStair(args);
                if (stair == StairCommand45.None) return;
                reply = StairCommand_455(stair);
                return;
            }
            if (sub != "lair") return;
            string elderId;
            LairCommand45 command = Lairs45P5.ParseLair(args, out elderId);
            switch (command)
            {
                case LairCommand45.List:
                    reply = LairList_455();
                    return;
                case LairCommand45.Tp:
                    reply = LairTp_455(self, elderId);
                    return;
                case LairCommand45.DoorOpen:
                case LairCommand45.DoorClose:
                case LairCommand45.DoorReset:
                    // Door commands store an override and run Tick45_5 straight away, so the doors
                    // change without waiting for the next tick.
                    _doorOverride45 = Lairs45P5.DoorOverrideFor(command, _doorOverride45);
                    Tick45_5();
                    reply = command == LairCommand45.DoorClose ? "$vg_cmd_l45_door_closed"
                          : command == LairCommand45.DoorOpen ? "$vg_cmd_l45_door_opened"
                          : "$vg_cmd_l45_door_reset";
                    return;
                default:
                    reply = "$vg_cmd_l45_lair_usage";
                    return;
            }
        }

        internal static void RegisterRpcs45(ZRoutedRpc rpc)
        {
            RegisterRpcs45_5(rpc);
        }

        /// <summary>
        /// Tries the stair and lair handler first, then the sky handler; a null result means
        /// neither recognised the command.
        /// </summary>
        private static string RunCommand45(VgServer.OnlinePlayer self, string sub, string[] args)
        {
            string reply = null;
            RunCommand45_5(self, sub, args, ref reply);
            if (reply != null) return reply;
            RunCommand45_1(self, sub, args, ref reply);
            return reply;
        }

        /// <summary>
        /// Lists every loaded layout with its source, short hash, piece and marker counts and
        /// validity, under a header holding totals and the piece cap.
        /// </summary>
        private static string LayoutList_471()
        {
            LayoutSet47 set = Layouts47Game.Local;
            int valid = 0;
            int invalid = 0;
            List<string> lines = new List<string>();
            foreach (string name in set.Names)
            {
                LayoutEntry47 entry = set.ByName[name];
                if (entry.Valid) valid++;
                else invalid++;
                string state = entry.Valid ? "$vg_cmd_l47_valid" : VgLang.T("$vg_cmd_l47_invalid", new object[] { Trim_471(string.Join("; ", entry.Problems.ToArray())) });
                string refused = entry.RefusedOverride != null ? VgLang.T("$vg_cmd_l47_refused", new object[] { Trim_471(entry.RefusedOverride) }) : "";
                lines.Add(VgLang.T("$vg_cmd_l47_list_line", new object[] { name, entry.Source == "override" ? "$vg_cmd_l47_src_override" : "$vg_cmd_l47_src_default", LayoutJson47.Short(entry.Hash), entry.Pieces, entry.Layout?.Markers.Count ?? 0, LangParts.Concat(new string[] { state, refused }) }));
            }
            // The header is built after the loop because it needs the valid and invalid counts;
            // the piece cap shows as 2000 when its config entry is missing.
            List<string> all = new List<string>();
            all.Add(VgLang.T("$vg_cmd_l47_list_head", new object[] { set.ByName.Count, valid, invalid, Layouts47Game.PieceCap?.Value ?? 2000 }));
            all.AddRange(lines);
            return LangParts.Concat(all.ToArray());
        }

        /// <summary>
        /// Keeps problem text to 300 characters at most: a 400-character string becomes its first
        /// 297 characters plus "...".
        /// </summary>
        private static string Trim_471(string s)
        {
            if (s == null) return "";
            if (s.Length > 300) return s.Substring(0, 297) + "...";
            return s;
        }

        /// <summary>
        /// Reloads layouts from disk and reports file count, time, used, override and bad counts,
        /// and how many players got the new manifest.
        /// </summary>
        private static string LayoutReload_471()
        {
            Layouts47Game.ReloadResult result = Layouts47Game.Reload();
            string changed = result.Changed.Count > 0 ? string.Join(", ", result.Changed.ToArray()) : "none";
            Plugin.Log.LogInfo($"vg layout reload: {result.Set.Files} files in {result.Ms:0} ms; changed: {changed}; manifest sent to {result.Sent} players.");
            return VgLang.T("$vg_cmd_l47_reloaded", new object[] { result.Set.Files, (int)Math.Round(result.Ms), result.Used, result.Overrides, result.Bad, result.Sent, result.Changed.Count > 0 ? VgLang.T("$vg_cmd_l47_changed", new object[] { string.Join(", ", result.Changed.ToArray()) }) : "$vg_cmd_l47_unchanged" });
        }

        /// <summary>
        /// Realtime seconds since startup; pending aim tickets are stamped with it and later aged
        /// against it.
        /// </summary>
        private static double Now473 => Time.realtimeSinceStartupAsDouble;

        private static string ConfigRoot473 => Paths.ConfigPath;

        private static string PluginFolder473 => Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "";

        /// <summary>
        /// Finds a layout by name and returns null with a reason token in why when it cannot.
        /// </summary>
        private static LayoutFile47 FindLayout_473(string name, out string why)
        {
            why = null;
            try
            {
                // When a lookup hook is installed it alone decides, and the files on disk are not
                // read.
                if (RoundTrip47.Lookup != null)
                {
                    LayoutFile47 found = RoundTrip47.Lookup(name);
                    if (found == null) why = VgLang.T("$vg_cmd_l47_not_found", new object[] { name });
                    return found;
                }
                // The config override folder is searched before the plugin's default folder, so an
                // override shadows the default of the same name.
                foreach (string root in new string[] { RoundTrip47.OverrideRoot(ConfigRoot473), RoundTrip47.DefaultRoot(PluginFolder473) })
                {
                    string file = RoundTrip47.SafeCombine(root, name + ".json");
                    // SafeCombine can return null for names it rejects; those roots are skipped as
                    // if the file were absent.
                    if (file == null || !File.Exists(file)) continue;
                    List<string> problems = new List<string>();
                    LayoutFile47 layout = LayoutJson47.Read(File.ReadAllText(file, Encoding.UTF8), problems);
                    // An override that exists but does not parse stops the search with
                    // "unreadable" instead of falling back to the default file.
                    if (layout == null)
                    {
                        why = VgLang.T("$vg_cmd_l47_unreadable", new object[] { name, problems.FirstOrDefault() ?? "" });
                        return null;
                    }
                    return layout;
                }
                why = VgLang.T("$vg_cmd_l47_not_found", new object[] { name });
                return null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("P-VAMP-47 layout " + name + " could not be read: " + ex.Message);
                why = VgLang.T("$vg_cmd_l47_unreadable", new object[] { name, ex.Message });
                return null;
            }
        }

        /// <summary>
        /// A prefab counts as known only if the network scene is loaded and resolves the name.
        /// </summary>
        private static bool IsKnownPrefab_473(string prefab)
        {
            return !string.IsNullOrEmpty(prefab) && ZNetScene.instance != null && ZNetScene.instance.GetPrefab(prefab) != null;
        }

        /// <summary>
        /// Returns the valid token or an invalid token with the problem count and the first
        /// problem; an exception in validation becomes a single problem.
        /// </summary>
        private static string Validate_473(LayoutFile47 layout)
        {
            List<string> problems;
            try
            {
                problems = LayoutValidate47.Validate(layout, IsKnownPrefab_473, RoundTrip47.Cap);
            }
            catch (Exception ex)
            {
                problems = new List<string> { ex.Message };
            }
            if (problems.Count == 0) return "$vg_cmd_l47r_valid";
            // At most 20 problems are logged, so a badly broken layout does not flood the log.
            foreach (string problem in problems.Take(20))
                Plugin.Log.LogInfo("P-VAMP-47 layout " + layout.Name + ": " + problem);
            return VgLang.T("$vg_cmd_l47r_invalid", new object[] { problems.Count, problems[0] });
        }

        /// <summary>
        /// Returns null on success and a failure token otherwise; fileName is set before anything
        /// can fail, so callers can always name the target file.
        /// </summary>
        private static string WriteOverride_473(LayoutFile47 layout, out string fileName)
        {
            fileName = layout.Name + ".json";
            string json;
            try
            {
                json = LayoutJson47.Write(layout);
            }
            catch (Exception ex)
            {
                return VgLang.T("$vg_cmd_l47_write_failed", new object[] { ex.Message });
            }
            string written;
            string error = RoundTrip47.WriteFileSafely(RoundTrip47.OverrideRoot(ConfigRoot473), fileName, json, DateTime.UtcNow, out written);
            if (error != null)
            {
                Plugin.Log.LogWarning("P-VAMP-47 layout " + layout.Name + " not written: " + error);
                return VgLang.T("$vg_cmd_l47_write_failed", new object[] { error });
            }
            Plugin.Log.LogInfo("P-VAMP-47: layout override written: " + written);
            // A failing refresh hook is only logged; the override file is already on disk, so the
            // write still counts as done.
            try
            {
                RoundTrip47.OverrideWritten?.Invoke(layout.Name);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("P-VAMP-47 layout refresh failed: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Checks that the layout exists and fits the piece cap, then files a pending aim ticket
        /// and asks the player's client for a crosshair point. Building happens later, in
        /// OnAim_473.
        /// </summary>
        private static string Place_473(VgServer.OnlinePlayer self, string name)
        {
            if (self == null) return "$vg_cmd_l47r_usage";
            string why;
            LayoutFile47 layout = FindLayout_473(name, out why);
            if (layout == null) return why;
            if (layout.Pieces.Count > RoundTrip47.Cap)
                return VgLang.T("$vg_cmd_l47_too_many", new object[] { name, layout.Pieces.Count, RoundTrip47.Cap });
            int ticket = Aims473.Add(self.Uid, name, Now473);
            VgNet.ToPeer(self.Uid, "VG_L47_AimAsk", VgNet.Pkg(new object[] { ticket, name }));
            return VgLang.T("$vg_cmd_l47_aim", new object[] { name });
        }

        private static void OnAim_473(long sender, ZPackage pkg)
        {
            int ticket = pkg.ReadInt();
            bool hit = pkg.ReadBool();
            Vector3 point = pkg.ReadVector3();
            float rotation = pkg.ReadSingle();
            // The ticket is peeked, not taken, until the sender matches, so an answer from another
            // peer leaves the request pending for its owner.
            PendingAims47.Entry pending = Aims473.Peek(ticket);
            if (pending == null || pending.Sender != sender)
            {
                Plugin.Log.LogInfo("P-VAMP-47: a crosshair answer without a matching request was dropped.");
                return;
            }
            // Once matched, the ticket is used up even if the player turns out not ready or the
            // aim is refused, so each request can be answered only once.
            Aims473.Take(ticket);
            VgServer.OnlinePlayer self;
            PlayerRecord rec;
            if (!Ready(sender, out self, out rec)) return;
            // With no hit or no player object the distance is NaN, which CheckAim judges along
            // with the ticket's age.
            float distance = self.Zdo != null && hit ? Vector3.Distance(self.Zdo.GetPosition(), point) : float.NaN;
            AimVerdict47 verdict = RoundTrip47.CheckAim(true, pending.Sender, sender, IsAdminSender(sender), Now473 - pending.At, hit, distance);
            if (verdict != AimVerdict47.Ok)
            {
                string token = RoundTrip47.AimToken(verdict);
                Plugin.Log.LogInfo($"P-VAMP-47: layout {pending.Name} not placed for {self.Name}: {verdict}.");
                if (token != null)
                {
                    // Only the too-far refusal has numbers filled in: the measured distance
                    // rounded, against a limit of 60.
                    string why = verdict == AimVerdict47.TooFar
                        ? VgLang.T(token, new object[] { Mathf.RoundToInt(distance), RoundTrip47.Num(60f) })
                        : token;
                    VgNet.ToPeer(sender, "VG_Message", VgNet.Pkg(new object[] { VgLang.T("$vg_msg_l47_place_refused", new object[] { why }) }));
                }
                return;
            }
            // A non-finite rotation from the client is replaced with 0 so the placement gets a
            // usable angle.
            if (float.IsNaN(rotation) || float.IsInfinity(rotation)) rotation = 0f;
            string reply;
            try
            {
                // Placement errors are logged in full and sent back to the player as a
                // server-failed message rather than thrown out of the RPC handler.
                reply = PlaceNow_473(self, pending.Name, point, rotation);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(ex);
                reply = VgLang.T("$vg_cmd_server_failed", new object[] { ex.Message });
            }
            VgNet.ToPeer(sender, "VG_Message", VgNet.Pkg(new object[] { reply }));
        }
    }
}
