/*
 * Binds the four admin-only settings under the EpicLoot section and keeps the bloodless creature
 * list parsed into a set that is rebuilt only when its text changes. Bind has to run before the
 * entries are read; until then BloodlessSet still works from its own copy of the default list.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Gear
{
    // P-VAMP-36: what Epic Loot's life steal gives (or costs, the other way) when
    // either body is a vampire, and what counts as blood for that.
    internal static class VgConfig36
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> BloodPerHealth;
        internal static ConfigEntry<float> RemoteHealWindow;
        internal static ConfigEntry<string> Bloodless;

        /// <summary>
        /// Every setting in this class goes through here, so each one is flagged admin-only. A null
        /// range leaves the value unbounded.
        /// </summary>
        static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("EpicLoot", "BloodDrain", true,
                Admin("P-VAMP-36: Epic Loot's LifeSteal, LifeStealLowHealth, " +
                    "LifeAfterKill and Bloodlust give (or cost) a vampire Vampirizm " +
                    "blood instead of health, only living targets give blood, and a " +
                    "vampire gives a mortal nothing. false = Epic Loot as it is."));
            // The range keeps the rate between 0 and 10.
            BloodPerHealth = cfg.Bind("EpicLoot", "BloodPerHealth", 0.1f,
                Admin("P-VAMP-36 1.2: blood a vampire gets (or Bloodlust costs) per " +
                    "point of health Epic Loot would have given (or taken). 0.1 = 1 " +
                    "blood per 10 health.",
                    new AcceptableValueRange<float>(0f, 10f)));
            Bloodless = cfg.Bind("EpicLoot", "BloodlessCreatures",
                "Skeleton, Skeleton_Poison, Draugr, Draugr_Elite, Draugr_Ranged, "
                    + "Ghost, Wraith, StoneGolem, Blob, BlobElite, Oozer, Surtling, "
                    + "Charred_Melee, Charred_Archer, Charred_Twitcher, "
                    + "Charred_Mage, Fader, Bonemass",
                Admin("P-VAMP-36 2.1: creatures (prefab names, comma separated) that " +
                    "give a vampire no blood through Epic Loot's effects. Every vampire " +
                    "player and vampire NPC is bloodless too."));
            RemoteHealWindow = cfg.Bind("EpicLoot", "RemoteHealWindow", 0.5f,
                Admin("P-VAMP-36 1.3: a heal sent from another player's game counts " +
                    "as Epic Loot's life steal when it comes this many seconds or " +
                    "less after your hit (and you wear one of the effects).",
                    new AcceptableValueRange<float>(0f, 5f)));
        }

        /// <summary>
        /// _bloodless holds the parsed set, and _bloodlessText holds the exact text it was parsed
        /// from. Comparing against that text is the cache test.
        /// </summary>
        static HashSet<string> _bloodless;
        static string _bloodlessText;

        internal static ISet<string> BloodlessSet
        {
            get
            {
                // When Bind has not run yet, Bloodless is null and this copy of the default list
                // is used instead. It repeats the default given in Bind, so a change to one list
                // needs the same change in the other.
                var text = Bloodless?.Value ??
                    "Skeleton, Skeleton_Poison, Draugr, Draugr_Elite, Draugr_Ranged, "
                    + "Ghost, Wraith, StoneGolem, Blob, BlobElite, Oozer, Surtling, "
                    + "Charred_Melee, Charred_Archer, Charred_Twitcher, "
                    + "Charred_Mage, Fader, Bonemass";
                // The set is parsed again only on the first read or when the text no longer
                // matches. An edit to the setting therefore takes effect on the next read, while
                // unchanged reads hand back the same set instance to every caller.
                if (_bloodless == null || text != _bloodlessText)
                {
                    _bloodless = EpicBlood36.ParseBloodless(text);
                    _bloodlessText = text;
                }
                return _bloodless;
            }
        }
    }
}
