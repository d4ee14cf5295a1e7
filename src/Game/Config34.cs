using System.Collections.Generic;
using BepInEx.Configuration;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    /// <summary>
    /// P-VAMP-34 (Garlic) - the settings of the Garlic stacks a vampire builds up near garlic:
    /// the damage taken and dealt per stack, build-up and wear-off speed, the resistance curve,
    /// the garlic plant radius, the bite and raider stacks, and the hunters' Bear den cost. All
    /// admin-only. The settings are read once into a snapshot that is dropped when a Garlic
    /// setting changes or the config is reloaded.
    /// </summary>
    internal static class VgConfig34
    {
        /// <summary>P-VAMP-34 1.1: extra damage a vampire takes per stack (100 stacks x 1 = 100 %
        /// more); hunter legs' GarlicBoost multiplies it.</summary>
        internal static ConfigEntry<float> TakenPercent;

        /// <summary>P-VAMP-34 1.1: damage a vampire deals less per stack (100 stacks x 0.5 = 50 %
        /// less).</summary>
        internal static ConfigEntry<float> DealtPercent;

        /// <summary>P-VAMP-34 1.1: Garlic stacks gained per second inside a garlic source, before
        /// the Garlic-resistance factor.</summary>
        internal static ConfigEntry<float> BuildPerSecond;

        /// <summary>P-VAMP-34 1.1: seconds for one stack to wear off away from garlic, before the
        /// Garlic-resistance factor.</summary>
        internal static ConfigEntry<float> WearSecondsPerStack;

        /// <summary>P-VAMP-34 1.2: a growing or grown garlic plant is a garlic source within this
        /// many metres.</summary>
        internal static ConfigEntry<float> PlantRadius;

        /// <summary>P-VAMP-34 1.2: the Garlic stacks a vampire gets at once for biting a human
        /// with Garlic breath (slowed by resistance like the build-up).</summary>
        internal static ConfigEntry<float> BiteStacks;

        /// <summary>P-VAMP-34 1.1: stacks an NPC vampire raider inside garlic takes the damage
        /// of.</summary>
        internal static ConfigEntry<float> RaiderStacks;

        /// <summary>P-VAMP-34 1.1: the Garlic resistance curve, parsed by
        /// <see cref="Garlic34.ParseCurve"/>. Default after V Rising: 15 = build-up -60 %,
        /// wear-off +60 %, max 89; 90 = max 33 - straight lines between the points.</summary>
        internal static ConfigEntry<string> ResistanceCurve;

        /// <summary>P-VAMP-34 2.1: Hammer cost of the hunters' Bear den (mortals only, own clan's
        /// land).</summary>
        internal static ConfigEntry<string> BearDenRecipe;

        // snapshot of the settings, dropped on a Garlic setting change or a config reload
        private static Garlic34Settings _snapshot;

        /// <summary>
        /// Builds at most once between resets; the assignment inside ?? keeps the result for later
        /// reads. A bad curve is warned about again on every rebuild after a reset.
        /// </summary>
        internal static Garlic34Settings S => _snapshot ?? (_snapshot = Build());

        private static ConfigDescription Admin(string text, AcceptableValueBase range = null) =>
            new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        internal static void Bind(ConfigFile cfg)
        {
            // Worked example at the default 1 %: 40 stacks give +40 %, so a 100-damage hit lands
            // as 140 before GarlicBoost.
            TakenPercent = cfg.Bind("Garlic", "StackDamageTakenPercent", 1f, Admin(
                "P-VAMP-34 1.1: extra damage a vampire takes per Garlic stack, in percent (100 stacks x "
                + "1 = +100 %). Hunter legs' GarlicBoost multiplies it.", new AcceptableValueRange<float>(0f, 10f)));
            // With the upper bound of 1, 100 stacks can take away at most 100 % of the damage
            // dealt. At the default 0.5, 60 stacks give -30 %.
            DealtPercent = cfg.Bind("Garlic", "StackDamageDealtPercent", 0.5f, Admin(
                "P-VAMP-34 1.1: less damage a vampire deals per Garlic stack, in percent (100 stacks x "
                + "0.5 = -50 %).", new AcceptableValueRange<float>(0f, 1f)));
            // At resistance 0 and the default 2/s, going from 0 to 50 stacks takes 25 s inside
            // garlic.
            BuildPerSecond = cfg.Bind("Garlic", "StacksPerSecond", 2f, Admin(
                "P-VAMP-34 1.1: Garlic stacks gained per second inside a garlic source, at Garlic "
                + "resistance 0.", new AcceptableValueRange<float>(0f, 100f)));
            // The lower bound of 0.1 keeps this above zero. At the default 20 s, 50 stacks need
            // 1000 s to wear off at resistance 0.
            WearSecondsPerStack = cfg.Bind("Garlic", "WearSecondsPerStack", 20f, Admin(
                "P-VAMP-34 1.1: seconds for one Garlic stack to wear off outside garlic, at Garlic "
                + "resistance 0.", new AcceptableValueRange<float>(0.1f, 3600f)));
            // The default text is produced by FormatCurve from DefaultCurve, so a new file holds
            // the built-in points in the same form ParseCurve reads back in Build.
            ResistanceCurve = cfg.Bind("Garlic", "ResistanceCurve",
                Garlic34.FormatCurve(Garlic34.DefaultCurve()), Admin(
                "P-VAMP-34 1.1: Garlic resistance against stacks, as resistance=build/wear/max points "
                + "(straight lines between them). build and wear multiply the build-up and the wear-off; "
                + "max is the highest stack count. Default after V Rising: 15 = build-up -60 %, "
                + "wear-off +60 %, max 89; 90 = max 33."));
            PlantRadius = cfg.Bind("Garlic", "PlantRadius", 4f, Admin(
                "P-VAMP-34 1.2: each growing or grown garlic plant is a garlic source within this "
                + "many metres.", new AcceptableValueRange<float>(0f, 30f)));
            BiteStacks = cfg.Bind("Garlic", "BiteStacks", 30f, Admin(
                "P-VAMP-34 1.2: Garlic stacks a vampire gets at once for biting a human with Garlic "
                + "breath (slowed by resistance like the build-up).", new AcceptableValueRange<float>(0f, 100f)));
            // At the default 1 % per stack, 25 stacks make a raider take +25 % damage.
            RaiderStacks = cfg.Bind("Garlic", "RaiderStacks", 25f, Admin(
                "P-VAMP-34 1.1: an NPC vampire raider inside garlic takes damage as if it had this "
                + "many stacks.", new AcceptableValueRange<float>(0f, 100f)));

            // This is in "Golem", so changing it never drops the Garlic snapshot.
            // VgConfig32S.Recipe reads it directly, with a fallback equal to this default.
            BearDenRecipe = cfg.Bind("Golem", "BearDenRecipe", "Wood:10,Stone:10,BjornHide:4", Admin(
                "P-VAMP-34 2.1: Hammer cost of the hunters' Bear den (mortals only, on their own clan's "
                + "land; raises a Black Forest bear)."));

            // Only "Garlic" entries feed the snapshot. A snapshot field taken from another section
            // would stay stale until a reload unless this filter includes that section. The ?.
            // chain skips events that carry no definition.
            cfg.SettingChanged += (_, e) =>
            {
                if (e?.ChangedSetting?.Definition?.Section == "Garlic") _snapshot = null;
            };
            // A reload from file can change every Garlic entry at once, so the snapshot is dropped
            // here without checking sections.
            cfg.ConfigReloaded += (_, __) => { _snapshot = null; };
        }

        /// <summary>Reads all the Garlic 34 settings (called once per snapshot).</summary>
        private static Garlic34Settings Build()
        {
            // Collects the curve points ParseCurve skips. The rest of the curve still loads; each
            // skipped point is only logged and reported below.
            var ignored = new List<string>();
            var settings = new Garlic34Settings
            {
                TakenPercentPerStack = TakenPercent.Value,
                DealtPercentPerStack = DealtPercent.Value,
                BuildPerSecond = BuildPerSecond.Value,
                WearSecondsPerStack = WearSecondsPerStack.Value,
                PlantRadius = PlantRadius.Value,
                BiteStacks = BiteStacks.Value,
                RaiderStacks = RaiderStacks.Value,
                Curve = Garlic34.ParseCurve(ResistanceCurve.Value, ignored),
            };
            foreach (var note in ignored)
            {
                Plugin.Log.LogWarning("Config entry ignored: " + note);
                ZaltaVel.Game.Health.HealthHooks.Report("config", note);
            }
            return settings;
        }
    }

    /// <summary>
    /// P-VAMP-38 - Citadels, Hunter weapons and the Blood Moon raids; all admin-only.
    /// <see cref="CreaturesFor"/> falls back to its built-in values when an entry is not bound
    /// yet.
    /// </summary>
    internal static class VgConfig38
    {
        /// <summary>P-VAMP-38 1.2: replace the queens' creatures in a citadel lair with the
        /// elders' clan creatures (true, default) or leave the vanilla ones (false).</summary>
        internal static ConfigEntry<bool> CitadelCreatures;

        /// <summary>P-VAMP-38 1.3: Enoch's citadel creatures, as <c>prefab:weight</c> pairs
        /// (comma separated, a higher weight is picked more often).</summary>
        internal static ConfigEntry<string> EnochCreatures;

        /// <summary>P-VAMP-38 1.3: Irad's citadel creatures (<c>prefab:weight</c>).</summary>
        internal static ConfigEntry<string> IradCreatures;

        /// <summary>P-VAMP-38 1.3: Zillah's citadel creatures (<c>prefab:weight</c>).</summary>
        internal static ConfigEntry<string> ZillahCreatures;

        /// <summary>P-VAMP-38 1.3: in-game minutes before a spawn spot of a citadel lair raises a
        /// new creature after the last one died (0 = never again).</summary>
        internal static ConfigEntry<float> CitadelRespawnMinutes;

        /// <summary>P-VAMP-38 1.2: a spawn spot this close to the lair's centre (side to side,
        /// metres - the dungeon is above it) belongs to the lair.</summary>
        internal static ConfigEntry<float> CitadelMatchRadius;

        /// <summary>P-VAMP-38 3.2: holy damage of one Dawn mace hit on a vampire (before Holy
        /// resistance), on top of the normal hit.</summary>
        internal static ConfigEntry<float> DawnMaceHolyDamage;

        /// <summary>P-VAMP-38 3.2: seconds of Holy Exposure one Dawn mace hit gives a vampire
        /// (shortened by Holy resistance).</summary>
        internal static ConfigEntry<float> DawnMaceExposureSeconds;

        /// <summary>P-VAMP-38 4.3: the Bloodreaver raid chance during a Blood Moon is this many
        /// times as high (at most 100 %).</summary>
        internal static ConfigEntry<float> BloodMoonRaidChanceFactor;

        /// <summary>P-VAMP-38 1.3: creatures a single-creature spawn spot raises at once - the
        /// extra ones do not respawn.</summary>
        internal static ConfigEntry<int> CitadelPerSpot;

        /// <summary>P-VAMP-38 3.1: the Silver-tipped crossbow's hits on a vampire count as silver
        /// (the silver weakness, reduced by Silver resistance).</summary>
        internal static ConfigEntry<bool> CrossbowSilver;

        /// <summary>P-VAMP-38 3.2: the Dawn mace's hits on a vampire also do holy damage and give
        /// Holy Exposure (<see cref="VgConfig38.DawnMaceHolyDamage"/>,
        /// <see cref="VgConfig38.DawnMaceExposureSeconds"/>).</summary>
        internal static ConfigEntry<bool> DawnMaceHoly;

        /// <summary>P-VAMP-38 4.3: every Blood Moon night, the first mortal base the raid check
        /// can target gets a raid without the roll.</summary>
        internal static ConfigEntry<bool> BloodMoonForceRaid;

        /// <summary>
        /// Same admin-only helper as the other config classes.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null) =>
            new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        internal static void Bind(ConfigFile cfg)
        {
            // The field is CitadelCreatures but the key is ClanCreatures; renaming the key would
            // drop a saved value.
            CitadelCreatures = cfg.Bind("Citadels", "ClanCreatures", true, Admin(
                "P-VAMP-38 1.2: every creature spawn spot in Enoch's, Irad's and Zillah's citadel lairs "
                + "raises the elder's clan creatures instead of the Queen-citadel creatures. False = the "
                + "vanilla creatures."));
            // Any text is accepted here; weights and prefab names are only checked where the list
            // is parsed.
            EnochCreatures = cfg.Bind("Citadels", "EnochCreatures",
                "Charred_Melee:3,Charred_Archer:2,Volture:2,Charred_Twitcher:1", Admin(
                "P-VAMP-38 1.3: creatures of Enoch's citadel, as prefab:weight pairs, comma separated "
                + "(a higher weight is picked more often)."));
            IradCreatures = cfg.Bind("Citadels", "IradCreatures",
                "Ulv:3,Fenring:2,Fenring_Cultist:2,Asksvin:2", Admin(
                "P-VAMP-38 1.3: creatures of Irad's citadel, as prefab:weight pairs, comma separated."));
            ZillahCreatures = cfg.Bind("Citadels", "ZillahCreatures",
                "Draugr_Elite:3,Wraith:2,Ghost:2,Abomination:1", Admin(
                "P-VAMP-38 1.3: creatures of Zillah's citadel, as prefab:weight pairs, comma separated."));
            // 0 stops respawning entirely; the upper bound is 10000 in-game minutes.
            CitadelRespawnMinutes = cfg.Bind("Citadels", "RespawnMinutes", 30f, Admin(
                "P-VAMP-38 1.3: in-game minutes before a spawn spot in a citadel lair raises a new "
                + "creature after the last one died (0 = never again).", new AcceptableValueRange<float>(0f, 10000f)));
            // The lower bound of 1 means a spot always raises at least one creature.
            CitadelPerSpot = cfg.Bind("Citadels", "CreaturesPerSpot", 1, Admin(
                "P-VAMP-38 1.3: creatures a single-creature spawn spot raises at once (the extra ones "
                + "do not respawn).", new AcceptableValueRange<int>(1, 10)));
            // Only the side-to-side distance counts, because the lair's dungeon is above its
            // centre. The default of 128 m sits inside the 32–512 range.
            CitadelMatchRadius = cfg.Bind("Citadels", "MatchRadius", 128f, Admin(
                "P-VAMP-38 1.2: a spawn spot this close to a lair's centre (side to side, metres) "
                + "belongs to the lair (the dungeon is above it).", new AcceptableValueRange<float>(32f, 512f)));

            CrossbowSilver = cfg.Bind("HunterWeapons", "CrossbowSilver", true, Admin(
                "P-VAMP-38 3.1: the Silver-tipped crossbow's hits on a vampire count as silver (the "
                + "silver weakness, reduced by Silver resistance)."));
            DawnMaceHoly = cfg.Bind("HunterWeapons", "DawnMaceHoly", true, Admin(
                "P-VAMP-38 3.2: the Dawn mace's hits on a vampire also do holy damage and give Holy "
                + "Exposure."));
            DawnMaceHolyDamage = cfg.Bind("HunterWeapons", "DawnMaceHolyDamage", 20f, Admin(
                "P-VAMP-38 3.2: holy damage of one Dawn mace hit on a vampire, on top of the normal "
                + "hit (before Holy resistance).", new AcceptableValueRange<float>(0f, 10000f)));
            // 0 gives no Holy Exposure, while the holy damage still applies.
            DawnMaceExposureSeconds = cfg.Bind("HunterWeapons", "DawnMaceExposureSeconds", 5f, Admin(
                "P-VAMP-38 3.2: seconds of Holy Exposure one Dawn mace hit gives a vampire (shortened "
                + "by Holy resistance; 0 = none).", new AcceptableValueRange<float>(0f, 600f)));

            // The lower bound of 1 means a Blood Moon never lowers the chance. At 4, a 10 % chance
            // becomes 40 %, and a 30 % chance would be 120 %, capped at 100 %.
            BloodMoonRaidChanceFactor = cfg.Bind("BloodMoon", "RaidChanceFactor", 4f, Admin(
                "P-VAMP-38 4.3: the Bloodreaver raid chance is this many times as high during a Blood "
                + "Moon (at most 100 %).", new AcceptableValueRange<float>(1f, 100f)));
            BloodMoonForceRaid = cfg.Bind("BloodMoon", "ForceRaid", true, Admin(
                "P-VAMP-38 4.3: every Blood Moon night, the first mortal base the raid check can "
                + "target gets a Bloodreaver raid without the roll."));
        }

        /// <summary>The configured creature list of one citadel lair's owner, as entered in
        /// config; the built-in list when the value is not bound yet.</summary>
        internal static string CreaturesFor(string founder)
        {
            // The match is case-sensitive on lowercase names, so "Enoch" gets the empty list. An
            // unknown founder returns "" rather than null.
            switch (founder)
            {
                // These literals repeat the Bind defaults and must be changed together with them.
                case "enoch": return EnochCreatures?.Value ?? "Charred_Melee:3,Charred_Archer:2,Volture:2,Charred_Twitcher:1";
                case "irad": return IradCreatures?.Value ?? "Ulv:3,Fenring:2,Fenring_Cultist:2,Asksvin:2";
                case "zillah": return ZillahCreatures?.Value ?? "Draugr_Elite:3,Wraith:2,Ghost:2,Abomination:1";
                default: return "";
            }
        }
    }

    /// <summary>
    /// P-VAMP-40 (additions 5) — Vampiric Lineage & Bounty: the lineage window key (local), the
    /// lineage board settings and the bounty settings (admin-only).
    /// </summary>
    internal static class VgConfig40
    {
        /// <summary>P-VAMP-40 1.1: the key that opens the lineage window (vampires only, local;
        /// None = no key, the command still works).</summary>
        internal static ConfigEntry<UnityEngine.KeyCode> LineageKey;

        /// <summary>P-VAMP-40 1.4: while the lineage window is open, it asks the server for fresh
        /// data this often (seconds).</summary>
        internal static ConfigEntry<float> LineageRefreshSeconds;

        /// <summary>P-VAMP-40 1.2: the lineage board must be built this close to a blood altar
        /// (metres).</summary>
        internal static ConfigEntry<float> LineageAltarRange;

        /// <summary>P-VAMP-40 1.2: the lineage board recipe, <i>item:amount</i> pairs.</summary>
        internal static ConfigEntry<string> LineageBoardRecipe;

        /// <summary>P-VAMP-40 2.2: the bounty board recipe, <i>item:amount</i> pairs.</summary>
        internal static ConfigEntry<string> BountyBoardRecipe;

        /// <summary>P-VAMP-40 2.1: vampires who kill mortals get a bounty (false = no new points,
        /// existing bounties stay).</summary>
        internal static ConfigEntry<bool> BountiesOn;

        /// <summary>P-VAMP-40 2.1: bounty points for killing a mortal player.</summary>
        internal static ConfigEntry<float> PointsPerPlayer;

        /// <summary>P-VAMP-40 2.1: bounty points for killing a Vikings Village villager.</summary>
        internal static ConfigEntry<float> PointsPerVillager;

        /// <summary>P-VAMP-40 2.1: the price of the bounty in coins, per point.</summary>
        internal static ConfigEntry<float> CoinsPerPoint;

        /// <summary>P-VAMP-40 2.1: bounty points that fade every in-game day.</summary>
        internal static ConfigEntry<float> FadePerDay;

        /// <summary>P-VAMP-40 2.4: the share of the price the mortal who stakes the vampire gets
        /// (once per bounty; 0.3 = 30 %). The final death pays the rest.</summary>
        internal static ConfigEntry<float> StakeShare;

        /// <summary>P-VAMP-40 2.1: a bounty never has more points than this.</summary>
        internal static ConfigEntry<float> MaxPoints;

        /// <summary>P-VAMP-40 2.3: the radius of the circle on the map around the vampire's last
        /// kills (metres).</summary>
        internal static ConfigEntry<float> AreaRadius;

        /// <summary>P-VAMP-40 2.1: a mortal's death counts for a vampire's bounty only if the
        /// vampire was this close (metres; the server checks).</summary>
        internal static ConfigEntry<float> KillReportRange;

        /// <summary>P-VAMP-40 2.3: a bounty names the nearest village within this distance of its
        /// area (the biome otherwise).</summary>
        internal static ConfigEntry<float> VillageNear;

        /// <summary>
        /// Every entry here uses this helper except LineageKey.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null) =>
            new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// Binds the local lineage window key (P-VAMP-40 1.1) and the admin-only lineage and
        /// bounty settings.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // Bound without Admin, so each player chooses their own key and the server does not
            // control it. None only disables the key, not the command.
            LineageKey = cfg.Bind("Keys", "LineageWindow", UnityEngine.KeyCode.None,
                "P-VAMP-40 1.1: key that opens the lineage window (vampires only; local). None = no "
                + "key; vg lineage always works.");
            // The 2 s floor limits how often an open window can ask the server for fresh data.
            LineageRefreshSeconds = cfg.Bind("Lineage", "BoardRefreshSeconds", 10f, Admin(
                "P-VAMP-40 1.4: while the lineage window is open, it asks the server for fresh data "
                + "this often (seconds).", new AcceptableValueRange<float>(2f, 300f)));
            LineageAltarRange = cfg.Bind("Lineage", "BoardAltarRange", 20f, Admin(
                "P-VAMP-40 1.2: a lineage board must be built this close to a blood altar (metres).",
                new AcceptableValueRange<float>(2f, 200f)));
            LineageBoardRecipe = cfg.Bind("Lineage", "BoardRecipe", "FineWood:10,Bloodbag:5", Admin(
                "P-VAMP-40 1.2: what the lineage board costs (item:amount, comma separated)."));

            BountiesOn = cfg.Bind("Bounties", "Enabled", true, Admin(
                "P-VAMP-40 Part 2: vampires who kill mortals get a bounty that mortals can collect. "
                + "False = no new bounty points (existing bounties stay)."));
            PointsPerPlayer = cfg.Bind("Bounties", "PointsPerMortalPlayer", 10f, Admin(
                "P-VAMP-40 2.1: bounty points a vampire gets for killing a mortal player.",
                new AcceptableValueRange<float>(0f, 1000f)));
            PointsPerVillager = cfg.Bind("Bounties", "PointsPerVillager", 5f, Admin(
                "P-VAMP-40 2.1: bounty points a vampire gets for killing a Vikings Village villager.",
                new AcceptableValueRange<float>(0f, 1000f)));
            CoinsPerPoint = cfg.Bind("Bounties", "CoinsPerPoint", 10f, Admin(
                "P-VAMP-40 2.1: the price of a bounty in coins for each point.",
                new AcceptableValueRange<float>(0f, 1000f)));
            // At the default 1 point a day, the 10 points from one mortal player fade within 10
            // days.
            FadePerDay = cfg.Bind("Bounties", "FadePerDay", 1f, Admin(
                "P-VAMP-40 2.1: bounty points that fade every in-game day.",
                new AcceptableValueRange<float>(0f, 1000f)));
            // Worked example at the defaults: 50 points × 10 coins = 500 coins. The staker gets
            // 150, and the final death pays the other 350.
            StakeShare = cfg.Bind("Bounties", "StakeShare", 0.3f, Admin(
                "P-VAMP-40 2.4: share of the price paid to the mortal who stakes the vampire (once per "
                + "bounty; 0.3 = 30 %). The final death pays the rest.", new AcceptableValueRange<float>(0f, 1f)));
            // At the defaults, 1000 points × 10 coins caps a bounty's price at 10000 coins.
            MaxPoints = cfg.Bind("Bounties", "MaxPoints", 1000f, Admin(
                "P-VAMP-40 2.1: a bounty never has more points than this.", new AcceptableValueRange<float>(1f, 100000f)));
            // The floor of 50 m keeps the map circle from shrinking onto the exact kill spot.
            AreaRadius = cfg.Bind("Bounties", "AreaRadius", 300f, Admin(
                "P-VAMP-40 2.3: radius of the circle on the map around the vampire's last kills "
                + "(metres).", new AcceptableValueRange<float>(50f, 5000f)));
            KillReportRange = cfg.Bind("Bounties", "KillCheckRange", 100f, Admin(
                "P-VAMP-40 2.1: a mortal's death counts for a vampire's bounty only if the vampire "
                + "was this close (metres; the server checks).", new AcceptableValueRange<float>(5f, 1000f)));
            VillageNear = cfg.Bind("Bounties", "VillageNameRange", 1000f, Admin(
                "P-VAMP-40 2.3: a bounty names the nearest village within this distance of its area "
                + "(metres), otherwise the biome.", new AcceptableValueRange<float>(0f, 10000f)));
            BountyBoardRecipe = cfg.Bind("Bounties", "BoardRecipe", "Wood:10,Coins:20", Admin(
                "P-VAMP-40 2.2: what the bounty board costs (item:amount, comma separated)."));
        }

        /// <summary>The bounty pay points of this world's settings.</summary>
        internal static BountySettings Bounty() => new BountySettings
        {
            PointsPerPlayer = PointsPerPlayer?.Value ?? 10f,
            PointsPerVillager = PointsPerVillager?.Value ?? 5f,
            CoinsPerPoint = CoinsPerPoint?.Value ?? 10f,
            FadePerDay = FadePerDay?.Value ?? 1f,
            StakeShare = StakeShare?.Value ?? 0.3f,
            MaxPoints = MaxPoints?.Value ?? 1000f,
        };

    }
}
