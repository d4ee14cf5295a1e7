/*
 * Keeps the leadership of each vampire clan as computed by VampireClans24 from the register's
 * players and seats. The result is cached under a signature so that it is recomputed only when
 * those inputs change. Tick and Roles both trigger that check, and every recomputation after the
 * first logs each clan whose leader id changed to both the plugin log and the module log.
 * AdminCommand changes a player's clan through the register, then saves, pushes, logs and requests
 * a reconcile before reporting the new rank. The clan list, status lines and rank text all read
 * from the same data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.SectClans
{
    /// <summary>
    /// Leadership of the vampire clans, derived from the world register's players and seats. Leader changes
    /// are logged, and the admin command, the clan list and the status lines read it from here.
    /// </summary>
    internal static class VampireClanAdmin
    {
        internal const string LogLeader = "clan_leader";
        internal const string LogAdmin = "clan_admin";

        /// <summary>
        /// _signature and _roles are always replaced together. A null _roles means nothing has been
        /// computed yet.
        /// </summary>
        private static string _signature;
        private static Dictionary<string, VampireClanRoles> _roles;

        internal static void Reset()
        {
            _signature = null;
            _roles = null;
        }

        /// <summary>Re-evaluates leadership when the register is available.</summary>
        internal static void Tick()
        {
            var reg = VgServer.RegisterForModules;
            if (reg != null)
                Reevaluate(reg);
        }

        /// <summary>Current leadership of a vampire clan, re-evaluated if the world changed.</summary>
        internal static VampireClanRoles Roles(string clan)
        {
            var reg = VgServer.RegisterForModules;
            if (reg != null)
                Reevaluate(reg);
            // With no cache, a null clan or an unknown clan, an empty roles object is returned,
            // with Clan set to "" when clan is null.
            return _roles != null && clan != null && _roles.TryGetValue(clan, out var roles)
                ? roles
                : new VampireClanRoles { Clan = clan ?? "" };
        }

        /// <summary>Recompute leadership when the register's players or seats changed since the last look.</summary>
        private static void Reevaluate(GenerationRegister reg)
        {
            var signature = VampireClans24.Signature(reg.Data.Players.Values, reg.Data.Seats);
            if (_roles != null && signature == _signature)
                return;
            var fresh = VampireClans24.AllRoles(reg.Data.Players.Values, reg.Data.Seats);
            // The first computation logs nothing because there is no earlier state to compare
            // against. After that, a clan that is missing from the old map counts as having had
            // leader 0. Clans that appear only in the old map are not logged.
            if (_roles != null)
                foreach (var kv in fresh)
                {
                    long previous = _roles.TryGetValue(kv.Key, out var old) ? old.LeaderId : 0;
                    if (kv.Value.LeaderId == previous)
                        continue;
                    // A change, not a refresh: who leads now and who led before.
                    Plugin.Log.LogInfo($"Vampire clan leader changed: {kv.Key}: leader {NameOf(reg, kv.Value.LeaderId)} (was {NameOf(reg, previous)})");
                    VgServer.LogForModules(string.Format(CultureInfo.InvariantCulture,
                        "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}\tclan={2}\tleader={3}({4})\tprevious={5}({6})",
                        DateTime.UtcNow, LogLeader, kv.Key,
                        NameOf(reg, kv.Value.LeaderId), kv.Value.LeaderId, NameOf(reg, previous), previous));
                }
            _roles = fresh;
            _signature = signature;
        }

        /// <summary>
        /// For example, id 0 gives "none", and an id missing from the register gives its number in
        /// invariant text.
        /// </summary>
        private static string NameOf(GenerationRegister reg, long id)
            => id != 0 ? reg.Get(id)?.Name ?? id.ToString(CultureInfo.InvariantCulture) : "none";

        /// <summary>vg_clan: an admin sets the clan of a vampire.</summary>
        internal static string AdminCommand(string[] a)
        {
            var reg = VgServer.RegisterForModules;
            if (reg == null) return "$vg_cmd_clan_register_not_ready";
            var target = VgServer.Target(a, CommandNames.Clan,
                VgLang.T("$vg_cmd_clan_usage", "$vg_cmd_server_name_usage", string.Join("|", VampireClans24.AllIds)),
                out var player, out var arg);
            // A non-null result from Target is an error or usage text, and it is returned as the
            // reply.
            if (target != null) return target;
            string clan = VampireClans24.Parse(arg[0]);
            // Captured before SetClan so that the seat message, the logs and the reply can show
            // the clan the player had before.
            string previous = player.Bloodline ?? "";
            var result = reg.SetClan(player.PlayerId, clan);
            switch (result)
            {
                case SetClanResult.NotVampire: return VgLang.T("$vg_cmd_clan_not_vampire", player.Name);
                case SetClanResult.InvalidClan: return VgLang.T("$vg_cmd_clan_unknown", arg[0], VampireClans24.ValidList());
                case SetClanResult.Unchanged: return VgLang.T("$vg_cmd_clan_already", player.Name, VampireClans24.Show(clan));
                case SetClanResult.HoldsOtherClanSeat:
                    return VgLang.T("$vg_cmd_clan_holds_seat", player.Name, player.SeatId ?? "-", VampireClans24.Show(previous));
                case SetClanResult.Ok: break;
                default: return VgLang.T("$vg_cmd_server_refused", result);
            }
            // Only the Ok result reaches this point, so refusals are never saved, pushed or
            // logged.
            VgServer.SaveForModules();
            VgServer.PushForModules(player.PlayerId);
            VgServer.LogForModules(string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}\tplayer={2}({3})\tclan={4}\tprevious={5}\tlife={6}",
                DateTime.UtcNow, LogAdmin, player.Name, player.PlayerId, clan,
                previous.Length != 0 ? previous : "none", player.LifeId));
            Plugin.Log.LogInfo($"Admin set the clan of {player.Name}: {(previous.Length != 0 ? previous : "none")} -> {clan}.");
            SectClansModule.RequestReconcile();
            // Leader changes caused by the move are logged here, before the new rank is read for
            // the reply.
            Reevaluate(reg);
            var roles = Roles(clan);
            return VgLang.T("$vg_cmd_clan_set", player.Name, VampireClans24.Show(clan), VampireClans24.Show(previous),
                VampireClans24.RankName(roles.RankOf(player.PlayerId)));
        }

        /// <summary>The world's vampire clans and their leadership.</summary>
        internal static string ClansText()
        {
            var reg = VgServer.RegisterForModules;
            return reg == null ? "$vg_cmd_clan_register_not_ready"
                : VampireClans24.ClansText(reg.Data.Players.Values, reg.Data.Seats, null);
        }

        /// <summary>The extra status lines about this character's vampire clan.</summary>
        internal static string StatusText(PlayerRecord me)
        {
            if (me == null || !me.IsVampire)
                return "";
            return VampireClans24.StatusText(me, VampireClans24.IsVampireClan(me.Bloodline) ? Roles(me.Bloodline) : null);
        }

        /// <summary>The rank name of a vampire in their vampire clan, or empty.</summary>
        internal static string RankText(PlayerRecord me)
        {
            if (me == null || !me.IsVampire || !VampireClans24.IsVampireClan(me.Bloodline))
                return "";
            var rank = Roles(me.Bloodline).RankOf(me.PlayerId);
            // The rank None yields an empty string; any other rank yields its enum name in lower
            // case.
            return rank != VampireClanRank.None ? rank.ToString().ToLowerInvariant() : "";
        }
    }
}
