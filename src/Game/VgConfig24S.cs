/*
 * Registers the admin-only settings for the summonable sea serpent, its lair and its torpor drift,
 * and for Hildir's trade stock, then raises Changed whenever one of them is edited or the config
 * file reloads. Other code reads the entry values directly and subscribes to Changed to re-apply
 * them, so Bind has to run before either is used. An edit in any other section of the same file
 * does not raise Changed, but a reload always does, whatever changed.
 */
using System;
using BepInEx.Configuration;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    /// <summary>
    /// The sea boss and Hildir, config-driven.
    /// The sea boss is the vanilla serpent plus Stars (a target level) and a HP/damage
    /// factor, summoned by offering a trophy at a lair's altar with one Njord seat. Hildir
    /// sells admin-configured wares (coffin parts, vials). All entries are server settings
    /// with live config updates.
    /// </summary>
    internal static class VgConfig24S
    {
        /// <summary>
        /// Only registered here; this class never reads any entry value, it just exposes the
        /// entries and the Changed event.
        /// </summary>
        internal static ConfigEntry<bool> SeaBossEnabled;
        /// <summary>
        /// Both ends range from 0 to 10500; nothing here keeps the minimum below the maximum, so
        /// the raise to min + 500 that the description promises is left to whatever reads these
        /// values.
        /// </summary>
        internal static ConfigEntry<float> SeaLairMinDistance;
        internal static ConfigEntry<float> SeaLairMaxDistance;
        /// <summary>
        /// A prefab name as plain text; nothing here checks that such an item exists.
        /// </summary>
        internal static ConfigEntry<string> SeaOfferingItem;
        internal static ConfigEntry<int> SeaOfferingAmount;
        /// <summary>
        /// On the vanilla path the description's level is stars + 1, so the default 10 gives level
        /// 11 and, with BaseHealth 1500, 1500 x 11 = 16500 health.
        /// </summary>
        internal static ConfigEntry<int> SeaBossStars;
        internal static ConfigEntry<float> SeaBossBaseHealth;
        /// <summary>
        /// Multiplies the serpent's hits; 0 is within range, and the description applies it before
        /// the level's own damage scaling.
        /// </summary>
        internal static ConfigEntry<float> SeaBossDamageFactor;
        /// <summary>
        /// Described as read at start-up, although an edit to it still raises Changed like every
        /// SeaBoss entry.
        /// </summary>
        internal static ConfigEntry<float> SeaBossScale;
        internal static ConfigEntry<float> SeaSpawnRadius;
        /// <summary>
        /// According to its description, this one depth is used both for the spawn spot and for the
        /// server's lair check.
        /// </summary>
        internal static ConfigEntry<float> SeaSpawnMinDepth;
        /// <summary>
        /// A drift speed of 0 means the torpid serpent stays where it fell; the next two entries
        /// are the two stopping rules.
        /// </summary>
        internal static ConfigEntry<float> SeaTorporDriftSpeed;
        internal static ConfigEntry<float> SeaTorporDriftStop;
        internal static ConfigEntry<float> SeaTorporMinFloatDepth;
        internal static ConfigEntry<bool> HildirVampiresOnly;
        internal static ConfigEntry<bool> HildirKeepVanillaStock;
        /// <summary>
        /// Comma-separated Prefab:Stack:Price text, parsed outside this class.
        /// </summary>
        internal static ConfigEntry<string> HildirStock;

        /// <summary>Fires after a sea-boss/Hildir entry changed or the config file was
        /// reloaded.</summary>
        internal static event Action Changed;

        /// <summary>
        /// Each call subscribes another pair of handlers to cfg, so calling it twice on the same
        /// file makes Changed fire twice per edit.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            SeaBossEnabled = cfg.Bind("SeaBoss", "Enabled", true,
                Admin("P-VAMP-24 A7: register the sea boss's lair (the altar of the Njord seat) for NEW "
                    + "worlds. Off: no lair is generated; an existing lair stays in its world."));
            SeaLairMinDistance = cfg.Bind("SeaBoss", "LairMinDistance", 9000f,
                Admin("P-VAMP-24 A7, new worlds only: the lair's minimum distance from the world centre in "
                    + "metres. Default: the outermost ring that still has land (land ends at about 10000 m, "
                    + "the world edge is 10500 m).", new AcceptableValueRange<float>(0f, 10500f)));
            SeaLairMaxDistance = cfg.Bind("SeaBoss", "LairMaxDistance", 10000f,
                Admin("P-VAMP-24 A7, new worlds only: the lair's maximum distance from the world centre in "
                    + "metres (raised to LairMinDistance + 500 when smaller).",
                    new AcceptableValueRange<float>(0f, 10500f)));
            SeaOfferingItem = cfg.Bind("SeaBoss", "OfferingItem", "TrophySerpent",
                Admin("P-VAMP-24 A7: item prefab offered at the sea altar to summon the serpent (default: the "
                    + "vanilla serpent trophy)."));
            SeaOfferingAmount = cfg.Bind("SeaBoss", "OfferingAmount", 1,
                Admin("P-VAMP-24 A7: how many of OfferingItem one summon takes.",
                    new AcceptableValueRange<int>(1, 100)));
            SeaBossStars = cfg.Bind("SeaBoss", "Stars", 10,
                Admin("P-VAMP-24 A7 (Brenna: 10 stars): star level of the summoned serpent. Set through "
                    + "StarLevelSystem's runtime API when it is installed, otherwise as the vanilla level "
                    + "(stars + 1).", new AcceptableValueRange<int>(0, 50)));
            SeaBossBaseHealth = cfg.Bind("SeaBoss", "BaseHealth", 1500f,
                Admin("P-VAMP-24 A7: the serpent's base health before the level (vanilla multiplies by the "
                    + "level, so 10 stars = x11; StarLevelSystem applies its own level scaling). The "
                    + "[Bosses] multipliers are not applied.", new AcceptableValueRange<float>(1f, 1e6f)));
            SeaBossDamageFactor = cfg.Bind("SeaBoss", "DamageFactor", 1.5f,
                Admin("P-VAMP-24 A7: the serpent's hits x this factor (before the level's own damage scaling).",
                    new AcceptableValueRange<float>(0f, 100f)));
            SeaBossScale = cfg.Bind("SeaBoss", "Scale", 1.5f,
                Admin("P-VAMP-24 A7: size of the serpent clone (1 = vanilla serpent). Read at start-up.",
                    new AcceptableValueRange<float>(0.5f, 5f)));
            SeaSpawnRadius = cfg.Bind("SeaBoss", "SpawnRadius", 35f,
                Admin("P-VAMP-24 A7: the serpent appears in the water this many metres from the altar (the "
                    + "deepest of several spots on rings around it).",
                    new AcceptableValueRange<float>(10f, 150f)));
            SeaSpawnMinDepth = cfg.Bind("SeaBoss", "SpawnMinDepth", 6f,
                Admin("P-VAMP-24 A7: minimum water depth (m) at the serpent's spawn spot (vanilla serpents "
                    + "spawn 5 m deep or more). Also the depth the server's lair check looks for.",
                    new AcceptableValueRange<float>(1f, 100f)));
            SeaTorporDriftSpeed = cfg.Bind("SeaBoss", "TorporDriftSpeed", 1.5f,
                Admin("P-VAMP-24 A7: metres per second a torpid serpent drifts towards the altar's shore so a "
                    + "vampire can drain it (0 = it stays where it fell).",
                    new AcceptableValueRange<float>(0f, 20f)));
            SeaTorporDriftStop = cfg.Bind("SeaBoss", "TorporDriftStop", 10f,
                Admin("P-VAMP-24 A7: the torpid serpent stops drifting this many metres from the altar.",
                    new AcceptableValueRange<float>(0f, 100f)));
            SeaTorporMinFloatDepth = cfg.Bind("SeaBoss", "TorporMinFloatDepth", 1.5f,
                Admin("P-VAMP-24 A7: the torpid serpent stops drifting where the water would get shallower than "
                    + "this (m), so it never beaches.", new AcceptableValueRange<float>(0f, 50f)));

            HildirVampiresOnly = cfg.Bind("Hildir", "VampiresOnly", true,
                Admin("P-VAMP-24 A9 (Brenna): Hildir trades with vampires only. Mortals do not see her (no model, "
                    + "no hover, no greetings) and cannot open her shop or hand her items. Off: vanilla Hildir "
                    + "for everyone (with the Stock below)."));
            HildirKeepVanillaStock = cfg.Bind("Hildir", "KeepVanillaStock", false,
                Admin("P-VAMP-24 A9: true = Hildir also keeps her vanilla wares (clothes, hats) after Stock; "
                    + "false = she sells only Stock."));
            HildirStock = cfg.Bind("Hildir", "Stock",
                "ElderBark:7:70, Iron:4:60, Chain:2:90, Wood:7:10, Bloodbag:5:50, GiantBloodSack:3:150, "
                + "Upgrader5Armor:1:600, Upgrader5Weapon:1:600, Upgrader6Armor:1:900, Upgrader6Weapon:1:900, "
                + "DvergrKey:1:1500",
                Admin("P-VAMP-24 A9: what Hildir sells, 'Prefab:Stack:Price' entries separated by commas "
                    + "(Stack = items per purchase, Price in coins; vanilla traders never run out). Default: "
                    + "coffin parts, blood vials, rare Blood forge materials (Black Marble and Flametal idols) "
                    + "and the Sealbreaker."));

            // Hooks the file-wide SettingChanged, so every entry of every section arrives here and
            // is filtered by section.
            cfg.SettingChanged += delegate (object _, SettingChangedEventArgs e)
            {
                // The null-conditional chain turns missing event data into a null section, which
                // matches neither name and raises nothing.
                string section = e?.ChangedSetting?.Definition?.Section;
                // The literal section names must match those passed to cfg.Bind above; renaming a
                // section only there would silently stop Changed for it.
                if (section == "SeaBoss" || section == "Hildir")
                    Changed?.Invoke();
            };
            // Fires unconditionally on reload, since a reload can replace values in any section at
            // once.
            cfg.ConfigReloaded += delegate (object _, EventArgs __) { Changed?.Invoke(); };
        }

        /// <summary>
        /// Every entry above goes through this, so all are flagged IsAdminOnly; range stays null
        /// when none is passed.
        /// </summary>
        private static ConfigDescription Admin(string text,
            AcceptableValueBase range = null) =>
            new ConfigDescription(text, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
    }
}
