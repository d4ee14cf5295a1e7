/*
 * Registers the admin-only BepInEx entries for the races an admin may grant and for the per-race
 * clans the server keeps, and maps a race key to the configured clan name and tag. Bind must run
 * first for live values; before it, Allowed parses a built-in four-race list while ClanName and
 * ClanTag return null. ClanName and ClanTag share one key mapping, so a race always gets its name
 * and tag from the same clan, and any key other than "dvergar", "trenta" or "alfar" lands on the
 * Humans entries.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    /// <summary>
    /// P-VAMP-24 D: the vampires' Races of Valheim races, and ClanWars "race
    /// clans". The race of a mortal lives in who else of his race is around; since D4 the
    /// server additionally keeps one ClanWars clan per race — Humans, Dvergar, Trenta,
    /// Alfar, created when missing and licensed to enter the war — and moves freshly seen
    /// mortals into their race clan (the first sighting, after a cure, and as part of
    /// "vg race"); ClanWars' own invites take over from there. Vanilla daydream (Fenrir,
    /// Skadi, Skeleton, Aswid, Furling, Trol, Draugh, Sverm) is a vampire's personal
    /// aesthetic and never goes through the clans. D6 adds the look: the clan starts as
    /// Peaceful until its leader really enters the war.
    /// </summary>
    internal static class VgConfig24D
    {
        /// <summary>
        /// Raw comma-separated race ids as the admin wrote them; callers go through Allowed, which
        /// hands the text to RaceClans24.ParseAllowed.
        /// </summary>
        internal static ConfigEntry<string> AllowedRaces;
        /// <summary>
        /// Bind only registers this switch and the next two; nothing in this class reads them.
        /// </summary>
        internal static ConfigEntry<bool> RaceClansEnabled;
        internal static ConfigEntry<bool> OpenToOwnRace;
        internal static ConfigEntry<bool> StartPeaceful;
        /// <summary>
        /// Zero stands for no limit; the range set in Bind keeps the value between 0 and 1000.
        /// </summary>
        internal static ConfigEntry<int> RaceClanMemberLimit;
        /// <summary>
        /// Four name/tag pairs, one per clan; ClanName and ClanTag pick the pair by race key.
        /// </summary>
        internal static ConfigEntry<string> HumansName, HumansTag, DvergarName, DvergarTag,
            TrentaName, TrentaTag, AlfarName, AlfarTag;

        /// <summary>
        /// Must run before the accessors below return configured values, since every entry field
        /// stays null until its line here has executed.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // Its default text matches the fallback in Allowed, so an unbound config and a freshly
            // bound one yield the same race list.
            AllowedRaces = cfg.Bind("Races", "AllowedRaces", "Human, Dvergar, Trenta, Alfar",
                Admin("P-VAMP-24 D2: the Races of Valheim races an admin may give with vg race "
                    + "(comma separated race ids: Human, Fenrir, Skadi, Skeleton, Aswid, Furling, Trol, "
                    + "Draugh, Dvergar, Sverm, Alfar, Trenta). \"none\" (no race) is always allowed and "
                    + "counts as Human. Duskmoor: Human, Dvergar, Trenta, Alfar."));
            // This and every later entry share the RaceClans section, so they group together in
            // the config file.
            RaceClansEnabled = cfg.Bind("RaceClans", "Enabled", true,
                Admin("P-VAMP-24 D4: the server keeps four ClanWars race clans (Humans, Dvergar, Trenta, "
                    + "Alfar), creates them when missing and moves mortals into their race clan (first "
                    + "time seen while in no ClanWars clan, after vg race, after a cure). Needs ClanWars "
                    + "and Races of Valheim on the server. Off = no race clans are created or filled (clans "
                    + "that exist stay as they are); the cross-race invite/join refusal stays on."));
            OpenToOwnRace = cfg.Bind("RaceClans", "OpenToOwnRace", true,
                Admin("P-VAMP-24 D4: every mortal in no ClanWars clan stands invited to their own race clan "
                    + "(they can rejoin from ClanWars' Roster tab after leaving it). Off = only ClanWars' own invites "
                    + "(an officer of the race clan invites them)."));
            StartPeaceful = cfg.Bind("RaceClans", "StartPeaceful", true,
                Admin("P-VAMP-24 D6: a race clan the server creates starts Peaceful (ClanWars' own state; "
                    + "its leader can enter the war later with ClanWars' own Enter the war, which is permanent). "
                    + "Off = it starts with ClanWars' own default for new clans. Never changes an existing clan."));
            // Built inline rather than through Admin, but with the same IsAdminOnly attribute, so
            // it behaves like Admin given a range argument.
            RaceClanMemberLimit = cfg.Bind("RaceClans", "MemberLimit", 0,
                new ConfigDescription(
                    "P-VAMP-24 D4: member limit of each race clan in ClanWars, replacing "
                    + "ClanWars' MaxClanSize for them. 0 = unlimited.",
                    new AcceptableValueRange<int>(0, 1000),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Defaults come from RaceClans24 with lowercase race keys, the same spelling ClanName
            // and ClanTag compare against.
            HumansName = cfg.Bind("RaceClans", "HumansClanName", RaceClans24.DefaultName("human"),
                Admin("Name of the Humans' ClanWars race clan, used when the server creates it "
                    + "(an existing clan is not renamed)."));
            HumansTag = cfg.Bind("RaceClans", "HumansClanTag", RaceClans24.DefaultTag("human"),
                Admin("Tag of the Humans' ClanWars race clan, used when the server creates it."));
            DvergarName = cfg.Bind("RaceClans", "DvergarClanName", RaceClans24.DefaultName("dvergar"),
                Admin("Name of the Dvergar's ClanWars race clan, used when the server creates it "
                    + "(an existing clan is not renamed)."));
            DvergarTag = cfg.Bind("RaceClans", "DvergarClanTag", RaceClans24.DefaultTag("dvergar"),
                Admin("Tag of the Dvergar's ClanWars race clan, used when the server creates it."));
            TrentaName = cfg.Bind("RaceClans", "TrentaClanName", RaceClans24.DefaultName("trenta"),
                Admin("Name of the Trenta's ClanWars race clan, used when the server creates it "
                    + "(an existing clan is not renamed)."));
            TrentaTag = cfg.Bind("RaceClans", "TrentaClanTag", RaceClans24.DefaultTag("trenta"),
                Admin("Tag of the Trenta's ClanWars race clan, used when the server creates it."));
            AlfarName = cfg.Bind("RaceClans", "AlfarClanName", RaceClans24.DefaultName("alfar"),
                Admin("Name of the Alfar's ClanWars race clan, used when the server creates it "
                    + "(an existing clan is not renamed)."));
            AlfarTag = cfg.Bind("RaceClans", "AlfarClanTag", RaceClans24.DefaultTag("alfar"),
                Admin("Tag of the Alfar's ClanWars race clan, used when the server creates it."));
        }

        /// <summary>
        /// Before Bind, AllowedRaces is null and the literal fallback is parsed instead of the
        /// config value.
        /// </summary>
        internal static List<string> Allowed() =>
            RaceClans24.ParseAllowed(AllowedRaces?.Value ?? "Human, Dvergar, Trenta, Alfar");

        internal static string ClanName(string key)
        {
            // Comparisons are exact and case-sensitive: "trenta" returns TrentaName's value, while
            // "Trenta", "fenrir" or null all fall through to HumansName. Each branch yields null
            // when Bind has not run.
            string v = key == "dvergar" ? DvergarName?.Value
                : key == "trenta" ? TrentaName?.Value
                : key == "alfar" ? AlfarName?.Value
                : HumansName?.Value;
            return v;
        }

        internal static string ClanTag(string key)
        {
            // Same branch order and keys as ClanName; a key change made in one method has to be
            // repeated here, or name and tag would come from different clans.
            string v = key == "dvergar" ? DvergarTag?.Value
                : key == "trenta" ? TrentaTag?.Value
                : key == "alfar" ? AlfarTag?.Value
                : HumansTag?.Value;
            return v;
        }

        /// <summary>
        /// Marks each entry admin-only for the configuration manager; a null range means no
        /// acceptable-value constraint.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null) =>
            new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
    }
}
