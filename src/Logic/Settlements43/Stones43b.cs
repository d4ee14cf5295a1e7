/*
 * Decides whether a marked stone may be ordered, claimed, started and pinned at a settlement
 * location. It also generates, for a peopled layout, a plain-text template that holds only
 * markers: a stone, a notice board, work spots and homes. Generate moves every layout part into
 * the frame of the village heart and places markers where no low piece blocks them. It then writes
 * the result through Write in a prefab;x;y;z;quaternion[;data] line format, which KnownMarkers can
 * read back to filter a later run. PeopledLayouts finds, by reflection, the layouts that Generate
 * is fed. The other helpers are pure functions of their arguments and share no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ZaltaVel.Logic.Settlements43
{
    public static class Stones43b
    {
        /// <summary>
        /// Message names for the ready, order, result and start exchanges; Rpcs below lists all
        /// four together.
        /// </summary>
        public const string RpcReady = "VG_StoneReady43b";
        public const string RpcOrder = "VG_StoneOrder43b";
        public const string RpcResult = "VG_StoneResult43b";
        public const string RpcStart = "VG_StoneStart43b";
        public const string KeyStarted = "vg_s43_stone_started";

        public const bool DefaultCopyToVikingsVillageFolder = true;

        /// <summary>
        /// Keys under which a location's stone state, claimant, claim time, chosen name, skip
        /// reason and accepted summary are stored.
        /// </summary>
        public const string KeyState = "vg_s43_stone_state";
        public const string KeyClaim = "vg_s43_stone_claim";
        public const string KeyClaimAt = "vg_s43_stone_claim_at";
        public const string KeyName = "vg_s43_stone_name";
        public const string KeyReason = "vg_s43_stone_reason";
        public const string KeyAccepted = "vg_s43_stone_accepted";

        /// <summary>
        /// Values stored under KeyState; a stone that is claimed or building still reads StateNone,
        /// and ListState tells those apart through the claim and start values.
        /// </summary>
        public const int StateNone = 0;
        public const int StateBuilt = 1;
        public const int StateSkipped = 2;

        /// <summary>
        /// Default distances in metres: how far a report or build order may come from, how near a
        /// pin shows, and how much room to keep from boss or lair locations and other locations.
        /// </summary>
        public const float DefaultReportRange = 120f;
        public const float DefaultBuildRange = 200f;
        public const float DefaultPinRadius = 100f;
        public const float DefaultBossLairMin = 300f;
        public const float DefaultOverlapMargin = 0f;
        public const float DefaultRadiusMargin = 8f;
        public const float MinRadius = 20f;
        /// <summary>
        /// Two points closer than this many metres count as the same location, both in CanOrder and
        /// in LocationAt.
        /// </summary>
        public const float PlaceMatch = 16f;

        public const int MaxHomes = 10;

        /// <summary>
        /// Prefab names of the markers that Generate writes; the stone and board markers carry no
        /// role.
        /// </summary>
        public const string StoneMarker = "VV_Mark_stone";
        public const string BoardMarker = "VV_Board";
        public const string HomeMarker = "VV_Mark_home";
        public const string PatrolMarker = "VV_Mark_patrol";
        public const string FieldMarker = "VV_Mark_field";
        public const string GatherMarker = "VV_Mark_gather";

        public const string ConfigFolder = "kim.pridalio.zaltavel";
        public const string TemplateFolder = "vv-stones";
        /// <summary>
        /// Written as a comment line at the head of every template so that a reader of the file
        /// sees the column order.
        /// </summary>
        public const string FormatLine = "Vikings Village blueprint: prefab;x;y;z;qx;qy;qz;qw[;role for village markers] (metres, relative to the base centre)";

        public static readonly string[] Rpcs = new[] { RpcReady, RpcOrder, RpcResult, RpcStart };

        /// <summary>
        /// The stored state wins first; if nothing is stored, the claim and then the start time
        /// decide. For example, claimedBy 5 with started 0 gives Waiting, and with any non-zero
        /// started it gives Building.
        /// </summary>
        public static StoneListState44 ListState(int state, long claimedBy, long started)
        {
            if (state == StateBuilt) return StoneListState44.Built;
            if (state == StateSkipped) return StoneListState44.Skipped;
            if (claimedBy == 0) return StoneListState44.None;
            return started == 0 ? StoneListState44.Waiting : StoneListState44.Building;
        }

        /// <summary>
        /// Maps a list state to its localisation token; None and any value not named here fall to
        /// the none token.
        /// </summary>
        public static string ListStateToken(StoneListState44 s)
        {
            switch (s)
            {
                case StoneListState44.Waiting: return "$vg_cmd_p43b_stone_state_waiting";
                case StoneListState44.Building: return "$vg_cmd_p43b_stone_state_building";
                case StoneListState44.Built: return "$vg_cmd_p43b_stone_state_built";
                case StoneListState44.Skipped: return "$vg_cmd_p43b_stone_state_skipped";
                default: return "$vg_cmd_p43b_stone_state_none";
            }
        }

        // a start counts only from the claimant, and only before it has started
        public static bool StartCounts(bool isHeart, int state, long claimedBy, long sender, long started)
        {
            return isHeart && state == StateNone && claimedBy != 0 && claimedBy == sender && started == 0;
        }

        /// <summary>
        /// Copying happens only when the switch is on and the template came from somewhere other
        /// than its own folder.
        /// </summary>
        public static bool ShouldCopyToVv(bool loadedFromOwnFolder, bool copySwitch)
        {
            return !loadedFromOwnFolder && copySwitch;
        }

        public static string TemplateName(string location) { return "VG Stone - " + location; }

        // what the worker checks, in the order it checks them
        public static StoneCheck43b CanOrder(bool isHeart, PlaceKind43 kind, int state, long claimedBy,
            int placeState, float senderDistance, float x, float z, float radius,
            IEnumerable<PlacedLocation> others, float bossLairMin, float overlapMargin, float buildRange)
        {
            if (!isHeart || kind == PlaceKind43.None) return StoneCheck43b.NotPlace;
            if (!Places43b.HasPeople(kind) || kind == PlaceKind43.VvTown) return StoneCheck43b.NoPeople;
            if (state == StateBuilt) return StoneCheck43b.AlreadyBuilt;
            if (state == StateSkipped) return StoneCheck43b.Skipped;
            if (claimedBy != 0) return StoneCheck43b.Claimed;
            if (placeState == 1) return StoneCheck43b.TakenOver;
            // A NaN distance fails here as well, since it cannot be compared with the range.
            if (float.IsNaN(senderDistance) || senderDistance > buildRange) return StoneCheck43b.TooFar;
            if (others != null)
                foreach (var o in others)
                {
                    var d = Math.Sqrt((o.X - x) * (o.X - x) + (o.Z - z) * (o.Z - z));
                    if (d < PlaceMatch && Places43b.KindOf(o.Name) == kind) continue;
                    if (VillageSites41.IsBossOrLair(o.Name) && d < bossLairMin) return StoneCheck43b.NearBossOrLair;
                    if (d < radius + Math.Max(0f, o.Radius) + overlapMargin) return StoneCheck43b.OverlapsLocation;
                }
            return StoneCheck43b.Ok;
        }

        // checks that will never pass on a retry
        public static bool SkipsForGood(StoneCheck43b c)
        {
            // AlreadyBuilt, Skipped, Claimed, TakenOver and TooFar are left out, so those results
            // leave the stone open to a later order.
            return c == StoneCheck43b.NotPlace || c == StoneCheck43b.NoPeople
                || c == StoneCheck43b.NearBossOrLair || c == StoneCheck43b.OverlapsLocation
                || c == StoneCheck43b.Ashlands;
        }

        // same, coming back from the builder
        public static bool BuilderSkipsForGood(string reason)
        {
            // Any other reason the builder sends back is not a permanent skip.
            return reason == "ward" || reason == "clan_land" || reason == "no_layout";
        }

        // build-time check the builder runs: inside a ward, or on a clan's land
        public static string Blocked(bool insideWard, bool onClanLand)
        {
            // The ward test comes first, so a spot that is both warded and on clan land reports
            // "ward"; null means nothing blocks.
            if (insideWard) return "ward";
            if (onClanLand) return "clan_land";
            return null;
        }

        // the location a point stands in: the nearest settlement location within PlaceMatch
        public static string LocationAt(float x, float z, IEnumerable<PlacedLocation> placed)
        {
            string best = null;
            // The search starts at PlaceMatch, so only a location strictly closer than 16 m can
            // win; on equal distances the earlier one is kept.
            double bestD = Stones43b.PlaceMatch;
            if (placed == null) return null;
            foreach (var p in placed)
            {
                // Locations that are no settlement kind, and VvTown locations, are never returned.
                if (Places43b.KindOf(p.Name) == PlaceKind43.None) continue;
                if (Places43b.KindOf(p.Name) == PlaceKind43.VvTown) continue;
                var d = Math.Sqrt((p.X - x) * (p.X - x) + (p.Z - z) * (p.Z - z));
                if (d < bestD) { best = p.Name; bestD = d; }
            }
            return best;
        }

        // the kind of place a point stands in; None when it stands in none
        public static PlaceKind43 KindAt(float x, float z, IEnumerable<PlacedLocation> placed)
        {
            return Places43b.KindOf(Stones43b.LocationAt(x, z, placed));
        }

        // "userId:id" on the wire
        public static string PackId(long userId, uint id)
        {
            // For example, userId 123 with id 7 gives "123:7".
            return userId.ToString(CultureInfo.InvariantCulture) + ":" + id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Splits at the first colon. A missing colon or an empty user part fails at once, and text
        /// such as "1:2:3" fails because "2:3" is no uint. If the user part parses but the id does
        /// not, the result is false while userId keeps the parsed value.
        /// </summary>
        public static bool UnpackId(string s, out long userId, out uint id)
        {
            userId = 0; id = 0;
            if (string.IsNullOrEmpty(s)) return false;
            var i = s.IndexOf(':');
            if (i <= 0) return false;
            return long.TryParse(s.Substring(0, i), NumberStyles.Integer, CultureInfo.InvariantCulture, out userId)
                && uint.TryParse(s.Substring(i + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out id);
        }

        // the pin makes itself known only once the stone is up, and only nearby
        public static bool Pins(int state, float distance, float pinRadius)
        {
            // A NaN distance never pins.
            return state == StateBuilt && !float.IsNaN(distance) && distance <= pinRadius;
        }

        // for the result event: what was built and whether anyone lives there
        public static string Accepted(int homes, int homesWanted, int work, int workWanted, bool board, int villagers)
        {
            // For example, 2 of 3 homes, 4 of 5 work spots, a board and 6 villagers give
            // "homes=2/3 work=4/5 board=1 villagers=6".
            return string.Format(CultureInfo.InvariantCulture,
                "homes={0}/{1} work={2}/{3} board={4} villagers={5}",
                homes, homesWanted, work, workWanted, board ? 1 : 0, villagers);
        }

        /// <summary>
        /// The shared meadow names come first, followed by eight more, so PickName can index into
        /// one combined list.
        /// </summary>
        public static readonly string[] MeadowsVillageNames = VillageSites41.MeadowNames.Concat(new[]
        {
            "Bjarkey", "Hagavik", "Lundir", "Engivellir", "Hlidarendi", "Solheimar", "Tunvik", "Vellir",
        }).ToArray();
        public static readonly string[] OutpostNames = { "Vardholt", "Skjaldborg", "Myrkhlid", "Furulund", "Ulfsvard", "Granvard", "Bjarnholt", "Eikvard" };
        public static readonly string[] SteadingNames = { "Kornbol", "Lingard", "Heidabol", "Byggvellir", "Linvellir", "Steinbol", "Hagbol", "Vindbol" };
        public static readonly string[] SwampNames = { "Myrarholt", "Fenvik", "Dyjabru", "Torfholm", "Sefvik", "Leirbru", "Votaholt", "Krakumyr" };
        public static readonly string[] MountainNames = { "Fjallstad", "Snaebol", "Jokulheim", "Hrimhlid", "Steinvard", "Kaldbak", "Bergheim", "Isafell" };
        public static readonly string[] MistlandsNames = { "Thokuholt", "Thokuvik", "Skuggabol", "Ljosvard", "Grahlid", "Dimmuborg", "Sveppholt", "Myrkheim" };

        /// <summary>
        /// Meadows villages and any kind not named in the switch use the meadow list.
        /// </summary>
        public static string[] NamesFor(PlaceKind43 kind)
        {
            switch (kind)
            {
                case PlaceKind43.ForestOutpost: return OutpostNames;
                case PlaceKind43.PlainsSteading: return SteadingNames;
                case PlaceKind43.SwampSettlement: return SwampNames;
                case PlaceKind43.MountainSettlement: return MountainNames;
                case PlaceKind43.MistlandsSettlement: return MistlandsNames;
                default: return MeadowsVillageNames;
            }
        }

        // the same answer every run, preferring a name nobody has taken
        public static string PickName(PlaceKind43 kind, float x, float z, ICollection<string> used)
        {
            // The hash of the position picks the start index; for example, a hash of 21 over eight
            // names starts at index 5. Names are then tried in a circle from there, so the same
            // spot gives the same name as long as the used set is the same.
            var names = NamesFor(kind);
            var start = (int)(VillageSites41.Hash(x, z) % (uint)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                var name = names[(start + i) % names.Length];
                if (used == null || !used.Contains(name)) return name;
            }
            // When every plain name is taken, the start name gets a number from 10 to 99; the 90
            // values of n reach each number once, starting from the hash of the swapped
            // coordinates.
            for (uint n = 0; n < 90; n++)
            {
                var name = names[start] + " " + ((VillageSites41.Hash(z, x) + n) % 90 + 10).ToString(CultureInfo.InvariantCulture);
                if (used == null || !used.Contains(name)) return name;
            }
            // When all 90 numbered names are taken as well, the start name is returned even though
            // it is already in use.
            return names[start];
        }

        /// <summary>
        /// Each row is a station prefab, the work marker it earns and the role for that marker; the
        /// seat rows have an empty role, so they add gather spots but no role.
        /// </summary>
        public static readonly string[][] Stations =
        {
            new[] { "forge", "VV_Mark_forge", "smith" },
            new[] { "piece_workbench", "VV_Mark_forge", "smith" },
            new[] { "piece_artisanstation", "VV_Mark_forge", "smith" },
            new[] { "blackforge", "VV_Mark_forge", "smith" },
            new[] { "piece_magetable", "VV_Mark_forge", "smith" },
            new[] { "piece_stonecutter", "VV_Mark_quarry", "stonemason" },
            new[] { "stone_pile", "VV_Mark_quarry", "stonemason" },
            new[] { "fire_pit", "VV_Mark_cook", "brewer" },
            new[] { "hearth", "VV_Mark_cook", "brewer" },
            new[] { "piece_cauldron", "VV_Mark_cook", "brewer" },
            new[] { "piece_cookingstation", "VV_Mark_cook", "brewer" },
            new[] { "piece_cookingstation_iron", "VV_Mark_cook", "brewer" },
            new[] { "piece_oven", "VV_Mark_cook", "brewer" },
            new[] { "fermenter", "VV_Mark_cook", "brewer" },
            new[] { "piece_beehive", "VV_Mark_apiary", "beekeeper" },
            new[] { "wood_stack", "VV_Mark_lumber", "woodcutter" },
            new[] { "wood_core_stack", "VV_Mark_lumber", "woodcutter" },
            new[] { "wood_fine_stack", "VV_Mark_lumber", "woodcutter" },
            new[] { "piece_chair", "VV_Mark_gather", "" },
            new[] { "piece_chair02", "VV_Mark_gather", "" },
            new[] { "piece_chair03", "VV_Mark_gather", "" },
            new[] { "piece_bench01", "VV_Mark_gather", "" },
            new[] { "piece_maypole", "VV_Mark_gather", "" },
            new[] { "piece_throne01", "VV_Mark_gather", "" },
        };

        /// <summary>
        /// Sort key for the roles collected by Generate; the earlier roles in this list get the
        /// earlier homes.
        /// </summary>
        public static readonly string[] RoleOrder = { "smith", "farmer", "woodcutter", "brewer", "guard", "beekeeper", "stonemason" };

        /// <summary>
        /// The most markers of one kind that Generate places. The five forge-type stations share
        /// VV_Mark_forge, so only the first of them gets a spot.
        /// </summary>
        public static int MaxOf(string marker)
        {
            switch (marker)
            {
                case "VV_Mark_cook": return 2;
                case FieldMarker: return 3;
                case GatherMarker: return 4;
                case PatrolMarker: return 2;
                default: return 1;
            }
        }

        // the VV_ markers a template text uses
        public static HashSet<string> KnownMarkers(string templateText)
        {
            // The split is on '\n' only, and Trim also removes a trailing '\r'. Lines starting
            // with '#' are skipped, as are lines whose first ';' is missing or in front. Only
            // prefixes that start with "VV_" are collected.
            var known = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(templateText)) return known;
            foreach (var raw in templateText.Split(new[] { '\n' }))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                var cut = line.IndexOf(';');
                var prefab = cut > 0 ? line.Substring(0, cut) : "";
                if (prefab.StartsWith("VV_", StringComparison.Ordinal)) known.Add(prefab);
            }
            return known;
        }

        static bool IsWallLike(string p)
        {
            // Matching is by case-sensitive substring, so any prefab whose name contains one of
            // these words counts.
            return p.Contains("wall") || p.Contains("door") || p.Contains("gate")
                || p.Contains("fence") || p.Contains("stake");
        }

        // a low piece that blocks a spot; floors, roofs, pickables and flatteners don't
        static bool Obstacle(LayoutPart p)
        {
            // Only pieces below 2 m of height block, so parts standing on an upper floor do not
            // take ground spots.
            return p.Y < 2.0f && !p.Prefab.Contains("floor")
                && !p.Prefab.StartsWith("Pickable_", StringComparison.Ordinal)
                && !p.Prefab.StartsWith("VS_Flatten", StringComparison.Ordinal)
                && !p.Prefab.Contains("roof");
        }

        // not on a wall, a fence, a post, a bed or another mark
        static bool Free(List<LayoutPart> parts, List<StoneMarker43b> markers, float x, float z)
        {
            // A wall-like piece counts as a segment running from -1 to 1 along its own x axis. The
            // point is turned into the piece's frame and clamped onto that segment, and it is
            // blocked when it lies within 0.6 m. Any other blocking piece is a disc of 0.8 m, and
            // each marker already placed is a disc of 1 m.
            foreach (var p in parts)
            {
                if (!Obstacle(p)) continue;
                if (IsWallLike(p.Prefab))
                {
                    Layout43.Rotate(-p.RotY, x - p.X, z - p.Z, out var rx, out var rz);
                    var cl = Math.Max(-1.0f, Math.Min(1.0f, rx));
                    if (Math.Sqrt((rx - cl) * (rx - cl) + rz * rz) < 0.6) return false;
                }
                else if (Math.Sqrt((p.X - x) * (p.X - x) + (p.Z - z) * (p.Z - z)) < 0.8) return false;
            }
            foreach (var m in markers)
                if (Math.Sqrt((m.X - x) * (m.X - x) + (m.Z - z) * (m.Z - z)) < 1.0) return false;
            return true;
        }

        // the spot nearest the plan that is standing free, else the unchanged spot
        static void FreeSpot(List<LayoutPart> parts, List<StoneMarker43b> markers,
            float px, float pz, float dirX, float dirZ, out float x, out float z)
        {
            // Tries the planned spot first, then rings at 1, 2 and 3 m. On each ring it looks
            // along dir, then 45° to one side, 45° to the other, 90° each way and so on, ending at
            // 180°. If all 24 candidates are blocked, the planned spot is kept as it is.
            x = px; z = pz;
            if (Free(parts, markers, px, pz)) return;
            // A zero direction starts the search along +x.
            var baseA = (dirX == 0 && dirZ == 0) ? 0.0 : Math.Atan2(dirZ, dirX);
            foreach (var dist in new[] { 1.0f, 2.0f, 3.0f })
                for (int k = 0; k < 8; k++)
                {
                    var off = ((k + 1) / 2) * (k % 2 == 0 ? -1 : 1);
                    var a = baseA + off * Math.PI / 4;
                    var nx = px + (float)(dist * Math.Cos(a));
                    var nz = pz + (float)(dist * Math.Sin(a));
                    if (Free(parts, markers, nx, nz)) { x = nx; z = nz; return; }
                }
        }

        /// <summary>
        /// Steps by step metres from the first point toward the second. When the points are within
        /// 0.01 m, there is no direction, so it steps along +x.
        /// </summary>
        static void Toward(float fromX, float fromZ, float toX, float toZ, float step, out float x, out float z)
        {
            var dx = toX - fromX; var dz = toZ - fromZ;
            var d = Math.Sqrt(dx * dx + dz * dz);
            if (d < 0.01) { x = fromX + step; z = fromZ; return; }
            x = fromX + (float)(dx / d * step);
            z = fromZ + (float)(dz / d * step);
        }

        /// <summary>
        /// Only parts strictly closer than within count; null means no matching part is that close.
        /// </summary>
        static LayoutPart? Nearest(List<LayoutPart> parts, Func<LayoutPart, bool> which, float x, float z, float within)
        {
            LayoutPart? best = null;
            double bestD = within;
            foreach (var p in parts)
            {
                if (!which(p)) continue;
                var d = Math.Sqrt((p.X - x) * (p.X - x) + (p.Z - z) * (p.Z - z));
                if (d >= bestD) continue;
                best = p; bestD = d;
            }
            return best;
        }

        public static StoneTemplate43b Generate(Layout43 layout, ICollection<string> known = null, float radiusMargin = DefaultRadiusMargin)
        {
            // A null layout gives an empty template whose Location is empty.
            var t = new StoneTemplate43b { Location = layout?.Name ?? "" };
            if (layout == null) return t;

            // centre on the heart and turn to its heading
            float cx = 0f, cz = 0f, head = 0f;
            // Only the first heart is used. Without a heart, the centre stays at the origin with
            // heading 0, so the parts keep their own coordinates.
            foreach (var p in layout.Parts)
                if (p.Prefab == "VS_VillageHeart") { cx = p.X; cz = p.Z; head = p.RotY; break; }

            var parts = new List<LayoutPart>();
            foreach (var p in layout.Parts)
            {
                Layout43.Rotate(-head, p.X - cx, p.Z - cz, out var rx, out var rz);
                parts.Add(new LayoutPart(p.Prefab, rx, p.Y, rz, p.RotY - head, null));
            }
            var marks = t.Markers;

            float reach = 0f;
            foreach (var p in parts) reach = Math.Max(reach, (float)Math.Sqrt(p.X * p.X + p.Z * p.Z));
            // Reach is the farthest horizontal distance of any part from the centre. For example,
            // a reach of 31.2 with a margin of 8 gives 39.2, which rounds up to the next multiple
            // of 5 (40). The minimum is 20, and a negative margin counts as 0.
            t.Radius = Math.Max(MinRadius, (float)Math.Ceiling((reach + Math.Max(0f, radiusMargin)) / 5) * 5);

            // The stone is placed first, 1.5 m along +x from the centre, so that every later spot
            // avoids it; its data records the radius, for example "r:40".
            FreeSpot(parts, marks, 1.5f, 0f, 1f, 0f, out var stoneX, out var stoneZ);
            marks.Add(new StoneMarker43b
            {
                Prefab = StoneMarker, X = stoneX, Y = 0.5f, Z = stoneZ,
                Data = "r:" + t.Radius.ToString("0", CultureInfo.InvariantCulture),
            });

            // Only the first bounty board is used. Its marker goes 2 m along the board's own x
            // axis and takes the board's heading, while with no board it goes 3 m behind the
            // centre without a heading.
            var board = parts.Where(p => p.Prefab == "VS_BountyBoard").Select(p => (LayoutPart?)p).FirstOrDefault();
            if (board != null)
            {
                var p = board.Value;
                Layout43.Rotate(p.RotY, 2f, 0f, out var fx, out var fz);
                FreeSpot(parts, marks, p.X + fx, p.Z + fz, fx, fz, out var bx, out var bz);
                marks.Add(new StoneMarker43b { Prefab = BoardMarker, X = bx, Y = 0.25f, Z = bz, RotY = p.RotY });
            }
            else
            {
                FreeSpot(parts, marks, -3f, 0f, -1f, 0f, out var bx, out var bz);
                marks.Add(new StoneMarker43b { Prefab = BoardMarker, X = bx, Y = 0.25f, Z = bz });
            }

            var count = new Dictionary<string, int>(StringComparer.Ordinal);
            var roles = new List<string>();
            // Shares count, roles, parts and marks with the loops below. Only the first marker of
            // a kind gets the role in its data, and a non-empty role enters roles once, in the
            // order it is first met.
            void Around(string marker, string role, float px, float pz, float rot, float y)
            {
                count.TryGetValue(marker, out var have);
                if (have >= MaxOf(marker)) return;
                // the work spot stands a step from the piece toward the centre
                Toward(px, pz, 0f, 0f, 1.2f, out var wx, out var wz);
                // The search direction points from the piece toward the centre, so a blocked spot
                // moves further inward first.
                FreeSpot(parts, marks, wx, wz, -px, -pz, out wx, out wz);
                marks.Add(new StoneMarker43b { Prefab = marker, X = wx, Y = y, Z = wz, RotY = rot, Data = have == 0 ? role : "" });
                count[marker] = have + 1;
                if (role.Length > 0 && !roles.Contains(role)) roles.Add(role);
            }
            foreach (var p in parts)
            {
                // Only the first matching Stations row is used for each piece.
                if (p.Y >= 2.0f) continue;                      // the piece itself, not what is on it
                foreach (var map in Stations)
                    if (map[0] == p.Prefab)
                    {
                        Around(map[1], map[2], p.X, p.Z, p.RotY, p.Y + 0.5f);
                        break;
                    }
            }
            var farms = new List<LayoutPart>();
            // Pickables form clusters: one that lies within 6 m of an earlier chosen pickable is
            // passed over. Each cluster asks for a field, and MaxOf caps the fields at 3.
            foreach (var p in parts.Where(p => p.Prefab.StartsWith("Pickable_", StringComparison.Ordinal)))
                if (!farms.Any(f => Math.Sqrt((f.X - p.X) * (f.X - p.X) + (f.Z - p.Z) * (f.Z - p.Z)) < 6.0))
                {
                    farms.Add(p);
                    Around(FieldMarker, "farmer", p.X, p.Z, p.RotY, 0.5f);
                }

            var lofts = new List<LayoutPart>();
            // Floors at 4 m or higher are clustered in the same way and each asks for a patrol
            // spot, up to 2.
            foreach (var p in parts.Where(p => p.Prefab.Contains("floor") && p.Y >= 4.0f))
                if (!lofts.Any(f => Math.Sqrt((f.X - p.X) * (f.X - p.X) + (f.Z - p.Z) * (f.Z - p.Z)) < 6.0))
                {
                    lofts.Add(p);
                    Around(PatrolMarker, "guard", p.X, p.Z, p.RotY, 0.5f);
                }

            // Counted before homes are added, so here it covers only the station, field and patrol
            // markers.
            t.WorkSpots = marks.Count(m => m.Prefab != StoneMarker && m.Prefab != BoardMarker);

            // each bed gets a home a step toward its nearest door; a door with no bed near it
            // gets a home just inside
            bool IsDoor(LayoutPart p) { return p.Prefab.Contains("door") && p.Y < 2.0f; }
            var homes = new List<float[]>();
            bool IsBed(LayoutPart p) { return p.Prefab == "bed" || p.Prefab.StartsWith("piece_bed", StringComparison.Ordinal); }
            foreach (var bed in parts.Where(IsBed))
            {
                // A bed with no door within 8 m uses the centre as its target instead, so its home
                // moves 1.2 m toward the middle of the layout.
                var door = Nearest(parts, IsDoor, bed.X, bed.Z, 8f);
                var doorX = door?.X ?? 0f; var doorZ = door?.Z ?? 0f;
                Toward(bed.X, bed.Z, doorX, doorZ, 1.2f, out var hx, out var hz);
                FreeSpot(parts, marks, hx, hz, doorX - bed.X, doorZ - bed.Z, out hx, out hz);
                homes.Add(new[] { hx, hz, bed.RotY });
            }
            // A door gets its own home only when no bed lies within 10 m. The home goes 1.5 m
            // along the door's own -z axis.
            foreach (var door in parts.Where(IsDoor))
            {
                if (Nearest(parts, IsBed, door.X, door.Z, 10f) != null) continue;
                Layout43.Rotate(door.RotY, 0f, -1.5f, out var dx, out var dz);
                FreeSpot(parts, marks, door.X + dx, door.Z + dz, dx, dz, out var hx, out var hz);
                homes.Add(new[] { hx, hz, door.RotY });
            }

            // homes go to the roles in order, the rest to villagers
            if (lofts.Count > 0 && !roles.Contains("guard")) roles.Add("guard");
            // The homes of beds come before those of lone doors, each in part order. For example,
            // with roles smith and brewer and four homes, they get smith, brewer, villager and
            // villager. Homes past the tenth are not placed.
            roles.Sort((x, y) => Array.IndexOf(RoleOrder, x).CompareTo(Array.IndexOf(RoleOrder, y)));
            for (int i = 0; i < homes.Count && i < MaxHomes; i++)
            {
                var h = homes[i];
                var role = i < roles.Count ? roles[i] : "villager";
                marks.Add(new StoneMarker43b
                {
                    Prefab = HomeMarker, X = h[0], Y = 0.5f, Z = h[1], RotY = h[2], Data = role,
                });
            }

            // markers the target doesn't know are dropped; the stone always stays
            if (known != null && known.Count > 0)
            {
                var before = marks.Count;
                // Board and home markers can be dropped as well. When known is null or empty,
                // nothing is removed and Dropped keeps its value.
                marks.RemoveAll(m => m.Prefab != StoneMarker && !known.Contains(m.Prefab));
                t.Dropped = before - marks.Count;
                // Recounted here without the homes, which are now in the list.
                t.WorkSpots = marks.Count(m => m.Prefab != StoneMarker && m.Prefab != BoardMarker
                    && m.Prefab != HomeMarker);
            }
            // Homes and the board are counted after filtering, so they match what is written.
            t.Homes = marks.Count(m => m.Prefab == HomeMarker);
            t.HasBoard = marks.Any(m => m.Prefab == BoardMarker);

            t.Text = Write(t);
            return t;
        }

        /// <summary>
        /// Values under half a thousandth print as "0", which avoids "-0". Otherwise up to three
        /// decimals are printed, so 1.23456 prints as "1.235".
        /// </summary>
        static string F(float v) { return (Math.Abs(v) < 0.0005f ? 0f : v).ToString("0.###", CultureInfo.InvariantCulture); }

        /// <summary>
        /// The header lines start with '#', so KnownMarkers skips them when the text is read back.
        /// </summary>
        public static string Write(StoneTemplate43b t)
        {
            var sb = new StringBuilder();
            sb.Append("# name: ").Append(TemplateName(t.Location)).Append('\n');
            sb.Append("# description: ").Append(Description(t)).Append('\n');
            sb.Append("# ground: 0\n");
            sb.Append("# ").Append(FormatLine).Append('\n');
            foreach (var m in t.Markers)
            {
                // RotY is in degrees, and multiplying by π/360 gives half the angle in radians for
                // a turn about the vertical axis. For example, a heading of 90 writes qy and qw as
                // 0.707 each, with qx and qz fixed at 0.
                var half = m.RotY * Math.PI / 360.0;
                sb.Append(m.Prefab).Append(';').Append(F(m.X)).Append(';').Append(F(m.Y)).Append(';').Append(F(m.Z))
                    .Append(";0;").Append(F((float)Math.Sin(half))).Append(";0;").Append(F((float)Math.Cos(half)));
                // The role or radius data goes in a ninth field only when there is some.
                if (!string.IsNullOrEmpty(m.Data)) sb.Append(';').Append(m.Data);
                sb.Append('\n');
            }
            return sb.ToString();
        }

        public static string Description(StoneTemplate43b t)
        {
            // The radius prints as whole metres, and the board prints as 1 or 0.
            return string.Format(CultureInfo.InvariantCulture,
                "Zenmenia markers only for {0}: stone r {1:0}, {2} homes, {3} work spots, notice board {4}. No buildings. (generated, v1)",
                t.Location, t.Radius, t.Homes, t.WorkSpots, t.HasBoard ? 1 : 0);
        }

        // every layout that puts someone in it, found by the type and the name rather than by
        // a list of method names that has to be kept in step with the file
        public static Dictionary<string, Layout43> PeopledLayouts(Assembly asm)
        {
            var found = new Dictionary<string, Layout43>(StringComparer.Ordinal);
            if (asm == null) return found;
            Type[] types;
            // When some types fail to load, the ones that did load are still searched.
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }

            // Static classes compile to abstract sealed types, so only static classes in the
            // namespace of Layout43 are searched. Sorting types and methods by name fixes which
            // layout wins when two of them share a name.
            var layouts = types.Where(t => t.Namespace == typeof(Layout43).Namespace && t.IsAbstract && t.IsSealed)
                .OrderBy(t => t.FullName, StringComparer.Ordinal);
            foreach (var layoutType in layouts)
            {
                var methods = layoutType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .OrderBy(m => m.Name, StringComparer.Ordinal);
                foreach (var method in methods)
                {
                    // Only parameterless, non-generic methods that return exactly Layout43
                    // qualify; each one found is run.
                    if (method.ReturnType != typeof(Layout43) || method.GetParameters().Length > 0 || method.ContainsGenericParameters) continue;
                    Layout43 l;
                    // A method that throws is skipped and the search goes on.
                    try { l = method.Invoke(null, null) as Layout43; }
                    catch { continue; }
                    // The first layout found with a given name is kept, and only names listed in
                    // Places43b.PeopledLocations are kept.
                    if (l != null && !found.ContainsKey(l.Name) && Array.IndexOf(Places43b.PeopledLocations, l.Name) >= 0) found[l.Name] = l;
                }
            }
            return found;
        }
    }
}
