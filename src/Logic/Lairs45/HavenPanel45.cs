namespace ZaltaVel.Logic.Lairs45
{
    /// <summary>
    /// Who may open a haven terminal.
    /// </summary>
    public static class HavenPanel45
    {
        /// <summary>Localization token shown when access is refused.</summary>
        public const string RefusedToken = "$vg_msg_l45_haven_refused";

        public const float AskReach = 10f;
        public static HavenAccess45 Access(long owner, long viewer, bool viewerIsAdmin,
                                           bool ownerIsVampire, string ownerClan,
                                           bool viewerIsVampire, string viewerClan)
        {
            // Owner is checked before admin, so an owner who is also an admin gets Owner. Owner 0
            // means no owner, so then only admins get in.
            if (owner != 0L && viewer == owner)
                return HavenAccess45.Owner;
            if (viewerIsAdmin)
                return HavenAccess45.Admin;
            // Clanmates may open a vampire owner's haven, but only for a real vampire clan.
            if (owner != 0L && ownerIsVampire && viewerIsVampire
                && VampireClans24.IsVampireClan(ownerClan) && ownerClan == viewerClan)
                return HavenAccess45.ClanMember;
            return HavenAccess45.Refused;
        }

        /// <summary>Everyone the list admits to any haven at all.</summary>
        public static bool Opens(HavenAccess45 a)
        {
            return a != HavenAccess45.Refused;
        }

        /// <summary>Only the owner opens a haven without asking first.</summary>
        public static bool OpensWithoutAsking(long owner, long localPlayer)
        {
            // Admins and clanmates must ask first, and an unowned haven never opens without
            // asking.
            return owner != 0L && owner == localPlayer;
        }
    }
}
