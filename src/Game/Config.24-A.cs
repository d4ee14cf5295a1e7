/*
 * Binds the [VampireClans] entries: one member limit and one ward allowance shared by all three
 * clans, plus a name and a tag for each clan. It then maps a lower-case clan key to the configured
 * or the built-in value. ClanName and ClanTag read the live entries, so they return null before
 * Bind has run. DefaultName needs no config and gives the built-in name in every case. Any key
 * other than "iradites" or "zillahites", including null or a key with different casing, falls
 * through to the Enochians.
 */
using BepInEx.Configuration;

namespace ZaltaVel.Game
{
    // P-VAMP-24 A4: the three vampire ClanWars clans - member limit, Clan Ward allowance, and the names the server
    // uses when it has to create a missing clan. DefaultName gives the built-in names; an existing clan is never
    // renamed (ClanWars only takes a name at creation).
    internal static class VgConfig24A
    {
        internal static ConfigEntry<int> MemberLimit;
        internal static ConfigEntry<int> WardAllowance;
        internal static ConfigEntry<string> EnochiansName;
        internal static ConfigEntry<string> EnochiansTag;
        internal static ConfigEntry<string> IraditesName;
        internal static ConfigEntry<string> IraditesTag;
        internal static ConfigEntry<string> ZillahitesName;
        internal static ConfigEntry<string> ZillahitesTag;

        internal static void Bind(ConfigFile cfg)
        {
            // 0 means unlimited for both this entry and the ward allowance, which is why both
            // ranges start at 0 rather than 1.
            MemberLimit = cfg.Bind("VampireClans", "MemberLimit", 0,
                Admin("Member limit of each of the three vampire clans in ClanWars. 0 = unlimited.", new AcceptableValueRange<int>(0, 1000)));
            WardAllowance = cfg.Bind("VampireClans", "WardAllowance", 6,
                Admin("Clan Ward allowance of each vampire clan in ClanWars (0 = unlimited, ClanWars' meaning).", new AcceptableValueRange<int>(0, 1000)));
            // Names and tags get no range or length check here. Whatever text the file holds is
            // what ClanName and ClanTag hand back.
            EnochiansName = cfg.Bind("VampireClans", "EnochiansClanName", "Enochians",
                Admin("Name of the Enochians' ClanWars clan, used when the server creates it (an existing clan is not renamed)."));
            EnochiansTag = cfg.Bind("VampireClans", "EnochiansClanTag", "ENO",
                Admin("Tag of the Enochians' ClanWars clan, used when the server creates it."));
            IraditesName = cfg.Bind("VampireClans", "IraditesClanName", "Iradites",
                Admin("Name of the Iradites' ClanWars clan, used when the server creates it (an existing clan is not renamed)."));
            IraditesTag = cfg.Bind("VampireClans", "IraditesClanTag", "IRA",
                Admin("Tag of the Iradites' ClanWars clan, used when the server creates it."));
            ZillahitesName = cfg.Bind("VampireClans", "ZillahitesClanName", "Zillahites",
                Admin("Name of the Zillahites' ClanWars clan, used when the server creates it (an existing clan is not renamed)."));
            ZillahitesTag = cfg.Bind("VampireClans", "ZillahitesClanTag", "ZIL",
                Admin("Tag of the Zillahites' ClanWars clan, used when the server creates it."));
        }

        // by lower-case clan key ("iradites", "zillahites"); any other key gives the Enochians' value.
        internal static string ClanName(string clan)
        {
            // Uses ?. so that an unbound entry yields null instead of throwing.
            return clan == "iradites" ? IraditesName?.Value
                : clan == "zillahites" ? ZillahitesName?.Value
                : EnochiansName?.Value;
        }

        /// <summary>
        /// Uses the same key mapping as ClanName, applied to the tag entries. "zillahites" gives
        /// ZillahitesTag's value, and any unknown key gives EnochiansTag's.
        /// </summary>
        internal static string ClanTag(string clan)
        {
            return clan == "iradites" ? IraditesTag?.Value
                : clan == "zillahites" ? ZillahitesTag?.Value
                : EnochiansTag?.Value;
        }

        /// <summary>
        /// Returns fixed strings that match the defaults bound for the three name entries, whatever
        /// the file holds.
        /// </summary>
        internal static string DefaultName(string clan)
        {
            return clan == "iradites" ? "Iradites" : clan == "zillahites" ? "Zillahites" : "Enochians";
        }

        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }
    }
}
