using System;
using System.Collections.Generic;
using System.Text;

// The install checker's dependency table: which mods the game needs or can use,
// and the small list of problems a player sees about them.
namespace ZaltaVel.Logic.Install59
{
    /// <summary>One mod in the dependency table: which one.</summary>
    public sealed class InstallMod59
    {
        public string Guid;        // the mod's own [BepInPlugin] GUID
        public string Thunderstore; // Author-Name package id
        public string Name;
        public string Kind;        // framework / required / optional
        /// <summary>
        /// MinVersion is not read by anything in this file.
        /// </summary>
        public string MinVersion;  // minimum version; "" if none
        public string TestedVersion; // the version the manifest asks for
        public string OffWithout;  // what is lost without it

        public InstallMod59(string guid, string thunderstore, string name, string kind,
                            string minVersion, string testedVersion, string offWithout)
        {
            Guid = guid; Thunderstore = thunderstore; Name = name; Kind = kind;
            MinVersion = minVersion; TestedVersion = testedVersion; OffWithout = offWithout;
        }

        /// <summary>
        /// Kind must equal one of the three lower-case constants exactly. Any other value makes all
        /// three false, and the row then drops out of the manifest and out of every OfKind.
        /// </summary>
        public bool IsRequired { get { return Kind == InstallMods59.Required; } }
        public bool IsOptional { get { return Kind == InstallMods59.Optional; } }
        public bool IsFramework { get { return Kind == InstallMods59.Framework; } }
    }

    public static class InstallMods59
    {
        public const string Framework = "framework";
        public const string Required = "required";
        public const string Optional = "optional";

        // The Valheim version the pins were checked against.
        public const string CheckedValheim = "1.0.32";

        /// <summary>The table the manifest and the checker share.</summary>
        public static readonly InstallMod59[] Rows = new InstallMod59[]
        {
            new InstallMod59("(BepInEx)",                              "denikson-BepInExPack_Valheim",      "BepInExPack Valheim",    Framework, "",       "5.4.2360",
                             "nothing loads at all"),
            new InstallMod59("com.jotunn.jotunn",                      "ValheimModding-Jotunn",             "Jötunn",                 Required,  "2.30.2", "2.30.3",  "Blóðætt cannot run (install problem mode)"),
            new InstallMod59("com.igentuman.vampirizm",                "igentuman-Vampirizm",               "Vampirizm",              Required,  "1.0.0",  "1.0.0",   "Blóðætt cannot run (install problem mode)"),
            new InstallMod59("com.clanwars.valheim",                   "Host-ClanWars",                     "ClanWars",               Required,  "",       "1.2.3",   "Blóðætt cannot run (install problem mode)"),
            new InstallMod59("gravebear.odinsundercroft",              "OdinPlus-OdinsUndercroft",          "OdinsUndercroft",        Optional,  "",       "1.3.9",   "undercroft haven gating and sun safety inside the undercroft"),
            new InstallMod59("MidnightsFX.StarLevelSystem",            "MidnightMods-StarLevelSystem",      "StarLevelSystem",        Optional,  "",       "1.36.0",  "boss modifiers and blocking its raid runs"),
            new InstallMod59("NorseDemigods",                          "Alpus-NorseDemigods",               "NorseDemigods",          Optional,  "",       "1.9.4",   "clan demigod paths"),
            new InstallMod59("adrian.valheim.gods",                    "Northarun-Favor_of_the_Gods",       "Favor of the Gods",      Optional,  "",       "1.1.1",   "shrine holy water and patron hooks"),
            new InstallMod59("com.andres.reviveallies",                "CyberFire-ReviveAlliesRevived",     "ReviveAllies Revived",   Optional,  "",       "0.1.2",   "vampire revive hooks"),
            new InstallMod59("randyknapp.mods.epicloot",               "RandyKnapp-EpicLoot",               "Epic Loot",              Optional,  "",       "0.16.1",  "Blóðætt magic effects"),
            new InstallMod59("com.nandor.racesofvalheim",              "Nandor-RacesOfValheim",             "Races of Valheim",       Optional,  "",       "1.6.12",  "race hooks"),
            new InstallMod59("adrian.valheim.vikingsvillage",          "Northarun-Vikings_Village",         "Vikings Village",        Optional,  "",       "0.2.4",   "village reveal and reputation hooks, village sites and town life"),
            new InstallMod59("ZenDragon.ZenRaids",                     "ZenDragon-ZenRaids",                "ZenRaids",               Optional,  "",       "1.2.4",   "nothing (raid blocking has nothing to block)"),
            new InstallMod59("shudnal.ExtraSlots",                     "shudnal-ExtraSlots",                "ExtraSlots",             Optional,  "",       "1.2.25",  "the preset hotkey lines"),
            new InstallMod59("ValheimLegends",                         "momos3939-ValheimLegends",          "Valheim Legends",        Optional,  "",       "0.7.13",  "Legends guards and hooks"),
            new InstallMod59("rusty.valheimcitybuilder",               "RustyProductions-ValheimCityBuilder","ValheimCityBuilder",     Optional,  "",       "1.8.18",  "townsfolk and town links"),
            new InstallMod59("marcopogo.PlanBuild",                    "MathiasDecrock-PlanBuild",          "PlanBuild",              Optional,  "",       "0.20.0",  "PlanBuild terrain tool locks"),
        };

        /// <summary>The header line of the TSV table: the seven column names in row order.</summary>
        public const string Header = "guid\tthunderstore\tname\tkind\tmin_version\ttested_version\toff_without";

        /// <summary>The rows of one kind, in table order.</summary>
        public static IEnumerable<InstallMod59> OfKind(string kind)
        {
            // This is deferred: Rows is read only when the result is enumerated.
            foreach (InstallMod59 m in Rows)
                if (m.Kind == kind) yield return m;
        }

        public static InstallMod59 ByGuid(string guid)
        {
            // On a duplicate GUID the first row wins; null comes back when no row matches.
            foreach (InstallMod59 m in Rows)
                if (string.Equals(m.Guid, guid, StringComparison.Ordinal)) return m;
            return null;
        }

        public static List<string> ToTsvLines()
        {
            // The header comes first, and the field order below must match it.
            var lines = new List<string> { Header };
            // string.Join writes a null field as empty. A tab or line break inside a field would
            // shift or split the row.
            foreach (InstallMod59 m in Rows)
                lines.Add(string.Join("\t", new[] { m.Guid, m.Thunderstore, m.Name, m.Kind,
                    m.MinVersion, m.TestedVersion, m.OffWithout }));
            return lines;
        }

        /// <summary>The whole table as TSV text, one CRLF-terminated line per row.</summary>
        public static string ToTsv()
        {
            var sb = new StringBuilder();
            // Every line, the last one included, ends in CRLF.
            foreach (string line in ToTsvLines())
                sb.Append(line).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>Thunderstore-version dependency strings of the framework and required
        /// rows, in table order.</summary>
        public static List<string> ManifestDependencies()
        {
            var deps = new List<string>();
            // Optional rows are left out. The Jötunn row gives "ValheimModding-Jotunn-2.30.3", so
            // TestedVersion, not MinVersion, is what the manifest pins.
            foreach (InstallMod59 m in Rows)
                if (m.IsFramework || m.IsRequired)
                    deps.Add(m.Thunderstore + "-" + m.TestedVersion);
            return deps;
        }
    }

    /// <summary>One loaded plugin's GUID and version.</summary>
    public sealed class LoadedPlugin59
    {
        public string Guid;
        public string Version;

        public LoadedPlugin59(string guid, string version)
        {
            Guid = guid;
            Version = version;
        }
    }

    /// <summary>One thing needing attention: a missing mod, or one that is old or too new
    /// for what it is asked to do.</summary>
    public sealed class InstallProblem59
    {
        public InstallMod59 Mod;
        public string Found;          // what is installed: null if missing
        /// <summary>
        /// An empty Found still counts as installed; only null means missing.
        /// </summary>
        public bool Missing { get { return Found == null; } }
    }
}
