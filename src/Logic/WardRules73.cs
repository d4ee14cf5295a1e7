using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaVel.Logic
{
    // Rules for hiding the race ward and for admin-only items, plus the timeline. No Unity,
    // no BepInEx type, so a unit test can hold every one of them honest.
    public static class WardRules73
    {
        public const string RacesSection    = "Races";
        public const string HideRaceWardKey = "HideRaceWard";
        public const string AdminOnlyItemsKey = "AdminOnlyItems";
        public const string PlanHammer       = "PlanHammer";
        public const string BlueprintRune    = "BlueprintRune";
        public const string AdminItemToken    = "$vg_l73_admin_item";
        public const string AdminItemWaitToken = "$vg_l73_asking_server";

        // The default AdminOnlyItems list.
        public static readonly string DefaultAdminOnlyItems = PlanHammer + "," + BlueprintRune;

        // Clone-stripped prefab names to their shared name tokens.
        public static readonly Dictionary<string, string> ItemTokens
            = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { PlanHammer, "$item_plan_hammer" },
            { BlueprintRune, "$item_blueprintrune" }
        };

        // The hidden race ward, in the same clone-stripped form both sides use.
        public static readonly string[] RaceWardPieces = { "RaceMenuWard" };

        // the moments the mod can act on, in the order Unity and the mod discover them
        public static readonly string PointObjectDbAwake   = "ObjectDB.Awake";
        public static readonly string PointCopyOtherDb     = "ObjectDB.CopyOtherDB";
        public static readonly string PointPiecesRegistered = "PieceManager.OnPiecesRegistered";
        public static readonly string PointPlayerOnSpawned = "Player.OnSpawned";
        public static readonly string PointMenuBuild       = "PieceTable.UpdateAvailable";

        public static readonly string[] Timeline =
        {
            PointObjectDbAwake, PointCopyOtherDb, PointPiecesRegistered,
            PointPlayerOnSpawned, PointMenuBuild
        };

        public static readonly string[] HidePoints19 = { PointObjectDbAwake, PointCopyOtherDb, PointPiecesRegistered };
        /// <summary>
        /// Adds the menu rebuild to the earlier points. Under Simulate this hides a ward that an
        /// add outside the timeline brings back at rebuild; the shorter list leaves that ward
        /// visible.
        /// </summary>
        public static readonly string[] HidePoints73 = { PointObjectDbAwake, PointCopyOtherDb, PointPiecesRegistered, PointMenuBuild };

        // a piece hides when `HideRaceWard` is on and at least one rule names it
        public static bool IsHiddenPiece(string name, bool hasWardComponent, bool hideOn)
        {
            if (!hideOn) return false;
            // A ward component hides the piece whatever its name. Otherwise only a listed name,
            // once "(Clone)" is stripped, hides it.
            if (hasWardComponent) return true;

            string n = Strip(name);
            return n.Length > 0 && RaceWardPieces.Contains(n);
        }

        // In place. Returns the count
        public static int RemoveHidden<T>(List<T> pieces, Func<T, string> name, Func<T, bool> hasWardComponent, bool hideOn)
        {
            if (pieces == null || !hideOn) return 0;
            // Null entries are kept. name and hasWardComponent are called only for non-null
            // entries.
            return pieces.RemoveAll(p => p != null && IsHiddenPiece(name(p), hasWardComponent(p), hideOn));
        }

        // Whether a race ward is still visible at the end of the timeline, given the points
        // that add it and the points that hide it.
        public static bool Simulate(IEnumerable<string> addPoints, IEnumerable<string> hidePoints)
        {
            var add  = new HashSet<string>(addPoints ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            var hide = new HashSet<string>(hidePoints ?? Enumerable.Empty<string>(), StringComparer.Ordinal);

            bool visible = false;
            foreach (string point in Timeline)
            {
                // Checked before this point's own add and hide, so a hide at the menu rebuild
                // still wins.
                if (point == PointMenuBuild)
                {
                    // a menu rebuild still holds whatever an add outside the timeline placed
                    if (add.Any(a => !Timeline.Contains(a))) visible = true;
                }
                if (add.Contains(point)) visible = true;
                if (hide.Contains(point)) visible = false;
            }

            return visible;
        }

        // Whether an item, by its clone-stripped prefab name or its shared name, is named in
        // the admin-only list.
        public static bool IsAdminOnlyItem(string prefabName, string sharedName, IList<string> list)
        {
            // A null or empty list denies nothing. An entry matches the prefix-stripped prefab
            // name, the shared name itself, or the token ItemTokens maps it to, all
            // case-sensitive.
            if (list == null || list.Count == 0) return false;

            string p = Strip(prefabName);
            foreach (string denied in list)
            {
                if (string.IsNullOrEmpty(denied)) continue;
                if (p.Length > 0 && string.Equals(p, denied, StringComparison.Ordinal)) return true;
                if (!string.IsNullOrEmpty(sharedName))
                {
                    if (string.Equals(sharedName, denied, StringComparison.Ordinal)) return true;
                    string token;
                    if (ItemTokens.TryGetValue(denied, out token) && string.Equals(sharedName, token, StringComparison.Ordinal)) return true;
                }
            }
            return false;
        }

        // Only an Allow verdict lets the item through; with no answer yet the refusal says the
        // server is being asked.
        public static bool ItemAllowed(TerrainTools52.Verdict v)
        {
            return v == TerrainTools52.Verdict.Allow;
        }

        public static string ItemRefusalToken(TerrainTools52.Verdict v)
        {
            // Any refusal other than RefuseNoAnswer gets the plain admin-item message.
            return v == TerrainTools52.Verdict.RefuseNoAnswer ? AdminItemWaitToken : AdminItemToken;
        }

        private static string Strip(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // Everything from the first "(Clone)" is dropped and the rest trimmed, so "PlanHammer
            // (Clone)" becomes "PlanHammer".
            int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return (i < 0 ? name : name.Substring(0, i)).Trim();
        }
    }
}
