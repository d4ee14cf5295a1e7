/*
 * Turns facts about the server, the player and the installed terrain mods into yes-or-no answers
 * and a status report. Decide and RefusalToken settle one action: first the verdict, then the
 * message token for a refusal. Gated says which sources face that check at all. ParseList and
 * IsAdminOnlyPiece turn a comma list of piece names into a lookup for placed pieces. Tools
 * rebuilds a fixed table from a Facts object on every call, and Open and HealthLine both read it,
 * so nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Admin-only gate for the terrain tools of other mods, and the health
    /// line that reports which of those tools are still open to everyone.
    /// </summary>
    public static class TerrainTools52
    {
        public const string Section = "TerrainTools";
        public const string RpcAsk = "VG_L524TerrainAsk";
        public const string RpcAnswer = "VG_L524TerrainAnswer";
        /// <summary>
        /// RefusalToken returns this for every verdict but RefuseNoAnswer, Allow included.
        /// </summary>
        public const string RefusedToken = "$vg_l524_admin_only";
        public const string FlattenSkippedToken = "$vg_l524_flatten_skipped";
        public const string WaitToken = "$vg_l524_asking_server";
        public const string PlanBuildGuid = "marcopogo.PlanBuild";

        public static readonly string RuneMagicPackage = "hyleanlegend-Rune_Magic";
        public static readonly string TerrainToolsType = "PlanBuild.Blueprints.TerrainTools";
        public static readonly string[] TerrainWriteMethodNames =
        {
            "LevelTerrain", "SlopeTerrain", "RaiseTerrain", "SetTerrain", "ResetTerrain", "PaintTerrain",
        };
        public static readonly string DeleteObjectsType = "PlanBuild.Blueprints.Components.DeleteObjectsComponent";
        public static readonly string DeleteObjectsMethod = "OnPlacePiece";
        public static readonly string DeletePlansType = "PlanBuild.Blueprints.Components.DeletePlansComponent";
        public static readonly string DeletePlansAreaMethod = "DeletePlans";
        public static readonly string PlanBuildConfigType = "PlanBuild.Config";
        public static readonly string AllowTerrainField = "AllowTerrainmodConfig";
        public static readonly string AllowDirectBuildField = "AllowDirectBuildConfig";
        public static readonly string PlanBuildSection = "Server Settings";
        public static readonly string AllowTerrainKey = "Allow terrain tools";
        public static readonly string AllowDirectBuildKey = "Allow direct build";
        /// <summary>
        /// A comma list in the form ParseList reads; IsAdminOnlyPiece compares instance names
        /// against its entries once any "(Clone)" suffix is cut off.
        /// </summary>
        public static readonly string DefaultAdminOnlyPieces =
            "runemagic_LevelTerrain,runemagic_RestoreTerrain,runemagic_RestoreTerrain_fast,"
            + "runemagic_LowerTerrain,runemagic_LowerTerrainAnimated,runemagic_RaiseTerrain";

        public enum Source
        {
            PlayerTool,
            VillagePlanner,
            TownGrowth,
        }

        public enum Verdict
        {
            Allow,
            RefuseNotAdmin,
            RefuseNoAnswer,
        }

        /// <summary>On the server the local admin flag decides; a client must
        /// have the server's answer before anything is allowed.</summary>
        public static Verdict Decide(bool lockOn, bool localIsServer, bool localServerAdmin, bool answered, bool serverSaysAdmin)
        {
            // The server never waits for an answer, so answered and serverSaysAdmin are ignored on
            // this path.
            if (localIsServer)
            {
                return !lockOn || localServerAdmin ? Verdict.Allow : Verdict.RefuseNotAdmin;
            }
            // This check comes before the lock check, so a client with no answer is refused even
            // when the lock is off. For example, lockOn false and answered false gives
            // RefuseNoAnswer.
            if (!answered)
            {
                return Verdict.RefuseNoAnswer;
            }
            if (!lockOn || serverSaysAdmin)
            {
                return Verdict.Allow;
            }
            return Verdict.RefuseNotAdmin;
        }

        public static string RefusalToken(Verdict v)
        {
            return v == Verdict.RefuseNoAnswer ? WaitToken : RefusedToken;
        }

        /// <summary>PlanBuild lets a player use its terrain tools when its
        /// "Allow terrain tools" key is on or the player is an admin.</summary>
        public static bool PlanBuildGate(bool allowTerrainKey, bool playerIsAdmin)
        {
            return allowTerrainKey || playerIsAdmin;
        }

        /// <summary>Only the tools a player holds in hand are gated; the
        /// village planner's and town growth's own writes are not.</summary>
        public static bool Gated(Source s)
        {
            return s == Source.PlayerTool;
        }

        public static List<string> ParseList(string csv)
        {
            var outList = new List<string>();
            // A null list becomes an empty string; splitting it gives one empty entry, which the
            // length check drops, so the result is an empty list.
            foreach (string raw in (csv ?? "").Split(','))
            {
                string name = raw.Trim();
                // Entries are trimmed before the duplicate check, and the comparison is
                // case-sensitive. For example, " a, b ,a,," gives [a, b] in first-seen order.
                if (name.Length > 0 && !outList.Contains(name))
                {
                    outList.Add(name);
                }
            }
            return outList;
        }

        public static bool IsAdminOnlyPiece(string name, IList<string> list)
        {
            // With no name or an empty list, nothing is admin-only.
            if (string.IsNullOrEmpty(name) || list == null || list.Count == 0)
            {
                return false;
            }
            // Everything from "(Clone)" onward is dropped. For example,
            // "runemagic_RaiseTerrain(Clone)" becomes "runemagic_RaiseTerrain", which must then
            // match a list entry exactly.
            int cloneEnd = name.IndexOf("(Clone)", StringComparison.Ordinal);
            string token = (cloneEnd >= 0 ? name.Substring(0, cloneEnd) : name).Trim();
            return list.Contains(token);
        }

        /// <summary>
        /// Inputs for Tools. AdminOnly starts true. RunePiecesKnown of -1 means unknown, and the
        /// Rune Magic row then leaves out the piece count.
        /// </summary>
        public sealed class Facts
        {
            public bool PlanBuild;
            public bool PlanBuildAllowTerrain;
            public bool PlanBuildAllowDirect;
            public bool BlockTerrainWrites;
            public bool BlockObjects;
            public bool BlockPlanArea;
            public bool BlockPieces;
            public bool AdminOnly = true;
            public bool RuneMagic;
            public bool WorldEdit;
            public bool WorldEditLocked;
            public bool WorldEditCommands;
            public int RunePiecesKnown = -1;
        }

        public sealed class Tool
        {
            public string Mod;
            public string Feature;
            public bool Installed;
            public bool AdminOnly;
            public string How;
        }

        /// <summary>
        /// Builds ten rows in fixed order: seven for PlanBuild, one each for Rune Magic, World Edit
        /// and World Edit Commands. A row's Installed flag comes from its mod's fact, so every row
        /// of one mod is installed or missing together.
        /// </summary>
        public static List<Tool> Tools(Facts f)
        {
            var t = new List<Tool>();
            bool a = f.AdminOnly;
            string planBuildHow = "PlanBuild '" + AllowTerrainKey + "' = "
                + (f.PlanBuildAllowTerrain ? "true" : "false");
            // PlanBuildGate lets everyone through when its key is on, so the row is open only when
            // that key is on and the lock-plus-block pair is not. For example, key true, AdminOnly
            // true and BlockTerrainWrites false gives an open row described as "PlanBuild 'Allow
            // terrain tools' = true".
            Add(t, "PlanBuild", "terrain tool (level, slope, reset)", f.PlanBuild,
                !f.PlanBuildAllowTerrain || (a && f.BlockTerrainWrites), planBuildHow + Plus(a && f.BlockTerrainWrites));
            Add(t, "PlanBuild", "paint tool (dirt, paved, cultivated, reset)", f.PlanBuild,
                !f.PlanBuildAllowTerrain || (a && f.BlockTerrainWrites), planBuildHow + Plus(a && f.BlockTerrainWrites));
            // This row ignores the PlanBuild key, so only the lock and the terrain-write block
            // make it admin-only.
            Add(t, "PlanBuild", "blueprint terrain lines (a blueprint's ground flattening)", f.PlanBuild,
                a && f.BlockTerrainWrites, Block(a, f.BlockTerrainWrites));
            Add(t, "PlanBuild", "Objects delete tool (vegetation, pieces, everything in a radius)", f.PlanBuild,
                !f.PlanBuildAllowTerrain || (a && f.BlockObjects), planBuildHow + Plus(a && f.BlockObjects));
            Add(t, "PlanBuild", "area removal of plans (Ctrl)", f.PlanBuild,
                a && f.BlockPlanArea, Block(a, f.BlockPlanArea));
            // Fixed as admin-only whatever the facts say; the World Edit Commands row below is the
            // same.
            Add(t, "PlanBuild", "selection cut and delete", f.PlanBuild,
                true, "PlanBuild allows admins only");
            Add(t, "PlanBuild", "direct build (terrain pieces in a blueprint)", f.PlanBuild,
                !f.PlanBuildAllowDirect, "PlanBuild '" + AllowDirectBuildKey + "' = "
                + (f.PlanBuildAllowDirect ? "true" : "false"));
            // A count of 6 appends ", 6 listed pieces known"; a count of 0 is still shown.
            Add(t, "Rune Magic", "Foundation and Restoration runes", f.RuneMagic,
                a && f.BlockPieces, Block(a, f.BlockPieces)
                + (f.RunePiecesKnown >= 0 ? ", " + f.RunePiecesKnown + " listed pieces known" : ""));
            // Depends only on WorldEditLocked, not on the AdminOnly lock.
            Add(t, "World Edit", "terrain brushes, paths, sea removal", f.WorldEdit,
                f.WorldEditLocked, f.WorldEditLocked ? "global key cb_nocreator" : "no cb_nocreator ([ValheimCityBuilder] ServerSetsNoCreatorKey = false)");
            Add(t, "World Edit Commands", "terrain and object commands", f.WorldEditCommands,
                true, "devcommands (admins)");
            return t;
        }

        /// <summary>
        /// Appended to the PlanBuild key text when the lock and the matching block flag are both
        /// on.
        /// </summary>
        private static string Plus(bool blocked)
        {
            return blocked ? " + Blóðætt block" : "";
        }

        /// <summary>
        /// Callers pass a block flag as the second argument. With the lock off, the text names the
        /// config setting; otherwise it tells whether that block is in place.
        /// </summary>
        private static string Block(bool lockOn, bool installed)
        {
            if (!lockOn)
            {
                return "[TerrainTools] AdminOnly = false";
            }
            return installed ? "Blóðætt block" : "Blóðætt block NOT installed (see the patch lines)";
        }

        private static void Add(List<Tool> t, string mod, string feature, bool installed, bool adminOnly, string how)
        {
            t.Add(new Tool { Mod = mod, Feature = feature, Installed = installed, AdminOnly = adminOnly, How = how });
        }

        /// <summary>The installed tools that are not admin only.</summary>
        public static List<Tool> Open(Facts f)
        {
            // Missing mods never count as open, even when their row is not admin-only.
            var outList = new List<Tool>();
            foreach (Tool x in Tools(f))
            {
                if (x.Installed && !x.AdminOnly)
                {
                    outList.Add(x);
                }
            }
            return outList;
        }

        /// <summary>One health line: each installed tool and whether it is
        /// admin only, the tool mods not installed, and the vanilla tools.
        /// Warns only when an open tool exists.</summary>
        public static string HealthLine(Facts f)
        {
            // Open calls Tools again below; this is harmless because each call builds a new table
            // from the same facts.
            List<Tool> all = Tools(f);
            var lines = new List<string>();
            foreach (Tool t in all)
            {
                if (t.Installed)
                {
                    lines.Add(t.Mod + " " + t.Feature + ": " + (t.AdminOnly ? "admins only" : "OPEN to everyone")
                        + " (" + t.How + ")");
                }
            }
            // Distinct keeps a missing mod to one name, since PlanBuild alone has seven rows.
            var notInstalled = all.Where(x => !x.Installed).Select(x => x.Mod).Distinct().ToList();
            // The WARNING prefix depends only on an installed, open row, not on the AdminOnly
            // setting.
            string prefix = Open(f).Count > 0 ? "WARNING: " : "";
            string gate = "Terrain tools (P-VAMP-52, [TerrainTools] AdminOnly = " + (f.AdminOnly ? "true" : "false") + "): ";
            // When no tool mod is installed, this text replaces the empty list of rows.
            string installedPart = lines.Count == 0 ? "no terrain tool mod installed" : string.Join("; ", lines);
            string missingPart = notInstalled.Count > 0
                ? "; not installed: " + string.Join(", ", notInstalled)
                : "";
            string openPart = "; hoe and cultivator: everyone (vanilla); village planner levelling: not a player tool.";
            return prefix + gate + installedPart + missingPart + openPart;
        }
    }
}
