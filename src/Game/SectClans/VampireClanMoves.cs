using System.Runtime.CompilerServices;

namespace ZaltaVel.Game.SectClans
{
    /// <summary>Clan membership changes when a member stops being a vampire.</summary>
    internal static class VampireClanMoves
    {
        /// <summary>A member stopped being a vampire: a reconcile is requested.</summary>
        internal static void OnLeftVampirism(long playerId)
        {
            // Id 0 is not a player, so no reconcile is requested.
            if (playerId == 0) return;
            SectClansModule.RequestReconcile();
        }

        /// <summary>A member is no longer a vampire: they are removed from the game's clan object.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void OnLeftVampirism(object clanServer, object clan, long playerId, long now,
            ref bool changed, ref bool saveNow)
        {
            // The clan objects arrive untyped. Anything other than a ClanServer and a Clan leaves
            // the flags untouched.
            if (!(clanServer is ClanWars.Server.ClanServer server) || !(clan is ClanWars.Model.Clan c))
                return;
            // A player who was not a member causes no flag change, no log line and no join.
            if (c.members.RemoveAll(m => m.playerId == playerId) == 0)
                return;
            // The flags are only ever set here, never cleared, so earlier changes the caller
            // recorded are kept.
            changed = true;
            saveNow = true;
            SectClansServer.LogLine(string.Format(
                "removed {0} from [{1}] (no longer a vampire).", playerId, c.tag));
            // The same flags go on, so a join after the cure adds to this removal's changes.
            ZaltaVel.Game.RaceClans.RaceClansServer.JoinAfterCure(server, playerId, now, ref changed, ref saveNow);
        }

    }
}
