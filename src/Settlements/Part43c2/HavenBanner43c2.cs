/*
 * Adds a vampire variant of the settlement banner, called a haven, alongside the ordinary mortal
 * banner. CreatePiece clones the mortal banner prefab into a buildable piece. Ownership and inert
 * status are read from the banner's ZDO, so a settlement whose view is gone reads as unowned and
 * working. On the local client, a Harmony prefix checks a haven placement against an undercroft or
 * a nearby coffin the builder owns. A postfix then reports each placed banner to the server. Every
 * two seconds GuardTick moves the settlers of working havens, on the peer that owns each one,
 * between guarding the owner's coffin and their home. Another postfix makes hunter NPCs hostile to
 * thralls. Module43c2 binds the config, lists the three patches, creates the piece once vanilla
 * prefabs exist, and drives the guard and server ticks. Every zone scan shares one result buffer.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game;
using ZaltaVel.Game.Havens;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.Npcs;
using ZaltaVel.Settlements.Part43b4;
using ZaltaVel.Settlements.Settlements;

namespace ZaltaVel.Settlements.Part43c2
{
    internal static class HavenBanner43c2
    {
        /// <summary>
        /// Stable hashes compared with ZDO prefab ids: the first for the cloned haven piece, the
        /// second for the mortal banner it is cloned from.
        /// </summary>
        private static readonly int HavenHash = StringExtensionMethods.GetStableHashCode("VG_HavenBanner");
        private static readonly int MortalHash = StringExtensionMethods.GetStableHashCode("VS_SettlementBanner");
        /// <summary>
        /// ZDO float key read from croft pieces. When it is missing, NaN is passed on to the
        /// interior-band test.
        /// </summary>
        private const string CroftHeightKey = "OU_InteriorHeight";
        /// <summary>
        /// Set before any check, so CreatePiece tries the clone at most once, even when the source
        /// prefab was missing.
        /// </summary>
        private static bool _created;
        private static HashSet<int> _coffins;
        private static HashSet<int> _crofts;
        /// <summary>
        /// Shared buffer that Around fills and returns. Each caller loops over it and clears it
        /// before the next scan, so two scans must never be in progress at once.
        /// </summary>
        private static readonly List<ZDO> Scan = new List<ZDO>();
        /// <summary>
        /// Cleared together with Scan before each scan and passed to FindObjects with it.
        /// </summary>
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited = new HashSet<ZoneSystem.SectorIndex>();
        private static float _nextGuard;

        internal static void CreatePiece()
        {
            if (_created)
            {
                return;
            }
            _created = true;
            // Without the source banner nothing is cloned. _created stays true, so no later call
            // retries.
            if (Jotunn.Managers.PrefabManager.Instance.GetPrefab("VS_SettlementBanner") == null)
            {
                Plugin.Log.LogWarning("P-VAMP-43c part 2: VG_HavenBanner not created: VS_SettlementBanner not found.");
                return;
            }
            var prefab = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab("VG_HavenBanner", "VS_SettlementBanner");
            // The haven needs the same settlement behaviour as the mortal banner. The component is
            // added only if the clone lacks it.
            if (prefab.GetComponent<PlayerSettlement>() == null)
            {
                prefab.AddComponent<PlayerSettlement>();
            }
            // Built with the Hammer at a workbench. Recover = true returns each material when the
            // piece is deconstructed.
            var piece = new Jotunn.Entities.CustomPiece(prefab, fixReference: false, new Jotunn.Configs.PieceConfig
            {
                Name = "$vg_s43c2_haven_banner",
                Description = "$vg_s43c2_haven_banner_desc",
                PieceTable = "Hammer",
                Category = "Misc",
                CraftingStation = "piece_workbench",
                Requirements = new Jotunn.Configs.RequirementConfig[]
                {
                    new Jotunn.Configs.RequirementConfig{ Item = "Wood", Amount = 10, Recover = true },
                    new Jotunn.Configs.RequirementConfig{ Item = "FineWood", Amount = 4, Recover = true },
                    new Jotunn.Configs.RequirementConfig{ Item = "Coins", Amount = 20, Recover = true },
                },
            });
            VgRegister.AddPiece(piece, "guard_stone");
            Plugin.Log.LogInfo("P-VAMP-43c part 2: created buildable piece VG_HavenBanner");
        }

        internal static bool IsHaven(ZDO z)
        {
            return z != null && z.GetPrefab() == HavenHash;
        }

        internal static bool IsBanner(ZDO z)
        {
            return z != null && (z.GetPrefab() == HavenHash || z.GetPrefab() == MortalHash);
        }

        /// <summary>
        /// Maps a ZDO back to one of the two banner prefab names. Returns null for a null ZDO or
        /// any other prefab.
        /// </summary>
        internal static string PrefabOf(ZDO z)
        {
            return z == null ? null
                : z.GetPrefab() == HavenHash ? "VG_HavenBanner"
                : z.GetPrefab() == MortalHash ? "VS_SettlementBanner" : null;
        }

        /// <summary>
        /// All the PlayerSettlement-based queries below go through this method. A null settlement,
        /// missing view or invalid view yields null. That makes the settlement read as not a haven,
        /// with owner 0 and not inert.
        /// </summary>
        private static ZDO Zdo(PlayerSettlement ps)
        {
            var view = ps != null ? ps.View : null;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        internal static bool IsHaven(PlayerSettlement ps)
        {
            return IsHaven(Zdo(ps));
        }

        internal static long Owner(PlayerSettlement ps)
        {
            var z = Zdo(ps);
            return z == null ? 0L : z.GetLong("vg_s43_haven_owner", 0L);
        }

        internal static bool Inert(PlayerSettlement ps)
        {
            var z = Zdo(ps);
            return z != null && z.GetBool("vg_s43_haven_inert", false);
        }

        /// <summary>
        /// Mortal banners, and settlements without a valid ZDO, always count as working. For a
        /// haven, the decision goes to Haven43c2.Works with the stored owner id and inert flag.
        /// </summary>
        internal static bool Works(PlayerSettlement ps)
        {
            var z = Zdo(ps);
            return !IsHaven(z)
                || Haven43c2.Works(true, z.GetLong("vg_s43_haven_owner", 0L), z.GetBool("vg_s43_haven_inert", false));
        }

        /// <summary>
        /// Returns an empty token for mortal banners. Ownership is checked before inertness, so a
        /// haven with owner 0 shows the unclaimed token even if it is also inert. A claimed, inert
        /// haven shows the inert token, and a claimed, active one shows nothing.
        /// </summary>
        internal static string NotWorkingToken(PlayerSettlement ps)
        {
            var z = Zdo(ps);
            if (!IsHaven(z))
            {
                return "";
            }
            if (z.GetLong("vg_s43_haven_owner", 0L) == 0L)
            {
                return "$vg_s43c2_hover_unclaimed";
            }
            return z.GetBool("vg_s43_haven_inert", false) ? "$vg_s43c2_hover_inert" : "";
        }

        internal static string DefaultNameToken(PlayerSettlement ps)
        {
            return IsHaven(ps) ? "$vg_s43c2_haven_banner" : "$vs_banner";
        }

        internal static string TierToken(PlayerSettlement ps, int tier)
        {
            return IsHaven(ps) ? Haven43c2.TierToken(tier) : Tiers43.TierToken(tier);
        }

        /// <summary>
        /// Adds the configured settler thresholds for tiers 2 and 3 to the promotion call.
        /// </summary>
        internal static int PromoteHaven(int current, int assigned, bool hasWorkbench, bool hasForge)
        {
            return Haven43c2.Promote(current, assigned, Module43c2.Tier2Settlers.Value,
                Module43c2.Tier3Settlers.Value, hasWorkbench, hasForge);
        }

        /// <summary>
        /// True when any haven that does not work stands within 4 m of the given home point. For
        /// example, a home 3 m from an inert haven gives true, while one 5 m away does not.
        /// </summary>
        internal static bool HomeIsDeadHaven(Vector3 home)
        {
            foreach (var ps in PlayerSettlement.Instances)
            {
                if (ps != null && IsHaven(ps) && !Works(ps)
                    && Vector3.Distance(ps.transform.position, home) <= 4f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fills both sets together on first use, so checking _coffins alone tells whether they are
        /// ready.
        /// </summary>
        private static void Hashes()
        {
            if (_coffins != null)
            {
                return;
            }
            _coffins = new HashSet<int>
            {
                StringExtensionMethods.GetStableHashCode("VampirizmWoodenCoffin"),
                StringExtensionMethods.GetStableHashCode("VampirizmVampireCoffin"),
                StringExtensionMethods.GetStableHashCode("VG_Coffin_BlackMarble"),
            };
            _crofts = new HashSet<int>
            {
                StringExtensionMethods.GetStableHashCode("OdinsUndercroft"),
                StringExtensionMethods.GetStableHashCode("OdinsMinicroft"),
            };
        }

        /// <summary>
        /// Collects every ZDO in a square of zones around pos, with n = max(1, ceil(radius / 64))
        /// zones out on each side. A radius of 30 or 45 gives n = 1, so 3×3 = 9 zones. A radius of
        /// 200 gives n = 4, so 9×9 = 81 zones. Corner zones lie beyond the radius, so callers
        /// filter by distance.
        /// </summary>
        private static List<ZDO> Around(Vector3 pos, float radius)
        {
            Scan.Clear();
            Visited.Clear();
            // Without a ZDO manager, returns the already-cleared, empty buffer.
            if (ZDOMan.instance == null)
            {
                return Scan;
            }
            var zone = ZoneSystem.GetZone(pos);
            int n = Mathf.Max(1, Mathf.CeilToInt(radius / 64f));
            for (int dx = -n; dx <= n; dx++)
            {
                for (int dz = -n; dz <= n; dz++)
                {
                    ZDOMan.instance.FindObjects(new Vector2s(zone.x + dx, zone.y + dz), Scan, Visited);
                }
            }
            return Scan;
        }

        /// <summary>
        /// Returns the distance to the nearest coffin within reach that HunterRules.OwnsCoffin
        /// grants to playerId, judged from the coffin's owner and creator fields. The coffin output
        /// receives that coffin's position. If playerId is 0 or no such coffin exists, the result
        /// is NaN and the output is Vector3.zero. For example, with reach 30 and owned coffins at
        /// 12 m and 25 m, the result is 12.
        /// </summary>
        internal static float OwnCoffinDistance(long playerId, Vector3 pos, float reach, out Vector3 coffin)
        {
            coffin = Vector3.zero;
            if (playerId == 0L)
            {
                return float.NaN;
            }

            Hashes();
            float best = float.NaN;
            foreach (var z in Around(pos, reach))
            {
                if (z == null || !z.IsValid() || !_coffins.Contains(z.GetPrefab())
                    || !HunterRules.OwnsCoffin(playerId,
                        z.GetLong(ZDOVars.s_owner, 0L), z.GetLong(ZDOVars.s_creator, 0L)))
                {
                    continue;
                }
                float d = Vector3.Distance(z.GetPosition(), pos);
                // Any comparison with NaN is false, so the first coffin found has to be taken
                // through the explicit IsNaN check.
                if (d <= reach && (float.IsNaN(best) || d < best))
                {
                    best = d;
                    coffin = z.GetPosition();
                }
            }
            // Empties the shared buffer once the scan is done.
            Scan.Clear();
            return best;
        }

        /// <summary>
        /// Asks HavenSense first. Any exception from it is swallowed, and the code falls back to
        /// scanning 45 m for croft pieces. For each croft, the offset from its position and its
        /// stored interior height go to HavenRules.InInteriorBand. The first match ends the scan.
        /// </summary>
        internal static bool InsideUndercroft(Vector3 pos, string localEnvironment)
        {
            try
            {
                if (HavenSense.Inside(pos, localEnvironment))
                {
                    return true;
                }
            }
            catch
            {
            }

            Hashes();
            bool found = false;
            foreach (var z in Around(pos, 45f))
            {
                if (z == null || !z.IsValid() || !_crofts.Contains(z.GetPrefab()))
                {
                    continue;
                }
                var c = z.GetPosition();
                if (HavenRules.InInteriorBand(pos.x - c.x, pos.z - c.z, pos.y - c.y,
                    z.GetFloat(CroftHeightKey, float.NaN)))
                {
                    found = true;
                    break;
                }
            }
            Scan.Clear();
            return found;
        }

        /// <summary>
        /// Returns true to allow placement in every case except one. A refusal needs the module to
        /// be active, the player to be the local one, the piece to be a banner prefab, and the
        /// placement verdict to be one that Removes reports. The refusal also shows a centred
        /// message.
        /// </summary>
        internal static bool ClientMayPlace(Player player, Piece piece)
        {
            if (!SettlementsModule43.Active || player == null || piece == null
                || player != Player.m_localPlayer)
            {
                return true;
            }
            string prefab = Utils.GetPrefabName(piece.gameObject);
            if (!Haven43c2.IsBannerPrefab(prefab))
            {
                return true;
            }

            // Uses the placement ghost's position where one exists, otherwise the player's own
            // position.
            Vector3 pos = player.m_placementGhost != null
                ? player.m_placementGhost.transform.position : player.transform.position;
            bool vampire = VgState.IsVampire(player);

            bool underCroft = false;
            float dist = float.NaN;
            // Only a vampire placing a haven banner gets the undercroft and coffin tests. Everyone
            // else reaches CheckPlacement with false and NaN.
            if (vampire && prefab == "VG_HavenBanner")
            {
                string env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment()?.m_name : null;
                // The current environment name is passed on only while HavenSense reports that the
                // local player is inside. Otherwise null is passed.
                underCroft = InsideUndercroft(pos, HavenSense.LocalInside ? env : null);
                dist = OwnCoffinDistance(player.GetPlayerID(), pos, Module43c2.CoffinReach.Value, out _);
            }

            var verdict = Haven43c2.CheckPlacement(prefab, vampire, underCroft, dist, Module43c2.CoffinReach.Value);
            if (!Haven43c2.Removes(verdict))
            {
                return true;
            }
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(Haven43c2.PlacementToken(verdict)));
            return false;
        }

        /// <summary>
        /// Runs only on the client of the player who placed the piece, and only for a banner with a
        /// valid ZDO, either kind. It sends that ZDO's id to the server as VG_HavenPlaced.
        /// </summary>
        internal static void OnPlaced(Piece piece, long uid)
        {
            if (!SettlementsModule43.Active || piece == null || Player.m_localPlayer == null
                || uid != Player.m_localPlayer.GetPlayerID())
            {
                return;
            }
            var view = piece.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !IsBanner(view.GetZDO()))
            {
                return;
            }
            VgNet.ToServer("VG_HavenPlaced", VgNet.Pkg(view.GetZDO().m_uid));
        }

        /// <summary>
        /// Reads and discards two ints from the package, then reads a token. A centred message
        /// appears only for a non-empty token with this part's prefix, and only when a local player
        /// exists.
        /// </summary>
        internal static void OnResult(long sender, ZPackage pkg)
        {
            pkg.ReadInt();
            pkg.ReadInt();
            string token = pkg.ReadString();

            var player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(token) || !token.StartsWith("$vg_s43c2_", StringComparison.Ordinal))
            {
                return;
            }
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(token));
        }

        /// <summary>
        /// One cached coffin lookup. At is the game time it was taken. Dist is NaN when no owned
        /// coffin was found, and Pos is then zero.
        /// </summary>
        private sealed class CoffinSeen
        {
            public float At;
            public float Dist;
            public Vector3 Pos;
        }

        /// <summary>
        /// Keyed by the settlement's Unity instance id. Entries are removed only by Reset.
        /// </summary>
        private static readonly Dictionary<int, CoffinSeen> Coffins = new Dictionary<int, CoffinSeen>();

        /// <summary>
        /// Runs at most every two seconds, and only while settlements exist. For each working haven
        /// it finds the owner's coffin and the owner's player, if loaded. Each settler whose ZDO
        /// this peer owns gets a guard flag from Haven43c2.GuardsCoffin. The AI is touched only
        /// when that flag differs from the one stored in the ZDO, so patrol points are not reset on
        /// every pass.
        /// </summary>
        internal static void GuardTick()
        {
            if (Time.time < _nextGuard || PlayerSettlement.Instances.Count == 0)
            {
                return;
            }
            _nextGuard = Time.time + 2f;

            float radius = ModConfig.SettlementRadius.Value;
            // Counts as night when there is no environment manager.
            bool day = EnvMan.instance != null && EnvMan.IsDay();
            foreach (var ps in PlayerSettlement.Instances)
            {
                if (ps == null || !IsHaven(ps) || !Works(ps))
                {
                    continue;
                }
                long owner = Owner(ps);
                var bp = ps.transform.position;
                var seen = CoffinNear(ps, owner, bp);
                bool coffin = !float.IsNaN(seen.Dist);

                // Stays null when the owner is not among the loaded players, which makes both owns
                // and nearby false.
                Player player = null;
                foreach (var p in Player.GetAllPlayers())
                {
                    if (p != null && p.GetPlayerID() == owner)
                    {
                        player = p;
                        break;
                    }
                }

                // owns means the owner lies in bed within 3 m of the cached coffin. nearby means
                // it is daytime and the owner is within the configured settlement radius of the
                // banner.
                bool owns = player != null && coffin && player.InBed()
                    && Vector3.Distance(player.transform.position, seen.Pos) <= 3f;
                bool nearby = player != null && day
                    && Vector3.Distance(player.transform.position, bp) <= radius;
                foreach (var s in ps.GetSettlers())
                {
                    var view = s != null ? s.GetComponent<ZNetView>() : null;
                    // Only the peer that owns a settler's ZDO changes its AI and its stored flag.
                    if (view == null || !view.IsValid() || !view.IsOwner())
                    {
                        continue;
                    }
                    var z = view.GetZDO();

                    bool guards = Haven43c2.GuardsCoffin((int)s.Job, coffin, owns, nearby);
                    if (guards == z.GetBool("vg_s43_haven_guarding", false))
                    {
                        continue;
                    }
                    var ai = s.GetComponent<MonsterAI>();
                    if (ai == null)
                    {
                        continue;
                    }
                    // Clearing the follow target first lets the new patrol point take over: the
                    // coffin while guarding, the settler's home otherwise. The flag is written
                    // last, and only when an AI was found.
                    ai.SetFollowTarget(null);
                    ai.SetPatrolPoint(guards ? seen.Pos : s.Home);
                    z.Set("vg_s43_haven_guarding", guards);
                }
            }
        }

        /// <summary>
        /// Reuses a settlement's lookup while it is less than 10 s old. For example, a scan at t =
        /// 100 is reused until just before t = 110. Otherwise it scans again within the configured
        /// coffin reach and replaces the entry.
        /// </summary>
        private static CoffinSeen CoffinNear(PlayerSettlement ps, long owner, Vector3 bp)
        {
            int key = ps.GetInstanceID();
            if (Coffins.TryGetValue(key, out var c) && Time.time - c.At < 10f)
            {
                return c;
            }

            float dist = OwnCoffinDistance(owner, bp, Module43c2.CoffinReach.Value, out var pos);
            c = new CoffinSeen { At = Time.time, Dist = dist, Pos = pos };
            Coffins[key] = c;
            return c;
        }

        /// <summary>
        /// True only when the first character is a raid NPC of kind "hunters" and the second is a
        /// non-player recruitable settler that is not a captive. Both must have valid ZDOs. The
        /// hunter's stored base defaults to its current position. The settler's thrall flag, its
        /// state and the distance from its home to that base then go to
        /// Haven43c2.HunterFightsThrall.
        /// </summary>
        internal static bool HunterVsThrall(Character hunter, Character other)
        {
            if (other is Player || VgRaidNpc.KindOf(hunter) != "hunters")
            {
                return false;
            }
            var settler = other.GetComponent<SettlerRecruitable>();
            if (settler == null || Settlers43b4.Captives.Contains(other))
            {
                return false;
            }

            var target = other.m_nview != null && other.m_nview.IsValid() ? other.m_nview.GetZDO() : null;
            var hz = hunter.m_nview != null && hunter.m_nview.IsValid() ? hunter.m_nview.GetZDO() : null;
            if (target == null || hz == null)
            {
                return false;
            }
            var hunterBase = hz.GetVec3("vg_hunter_base", hunter.transform.position);

            return Haven43c2.HunterFightsThrall(
                true,
                Haven43c2.IsThrall(target.GetInt("vg_s43_owner_kind", 0)),
                target.GetInt("vs_state", 0),
                Vector3.Distance(settler.Home, hunterBase));
        }

        /// <summary>
        /// Called when no network instance exists, so the coffin cache and guard timer start fresh
        /// in the next session.
        /// </summary>
        internal static void Reset()
        {
            Coffins.Clear();
            _nextGuard = 0f;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    internal static class HavenPlacePatch43c2
    {
        /// <summary>
        /// Returning false with __result = false skips the game's own TryPlacePiece and reports a
        /// failed placement. If the check throws, the exception is logged and placement goes ahead.
        /// </summary>
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            try
            {
                if (HavenBanner43c2.ClientMayPlace(__instance, piece))
                {
                    return true;
                }
                __result = false;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("P-VAMP-43c part 2 placement check: " + e.Message);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    internal static class HavenPlacedPatch43c2
    {
        /// <summary>
        /// Runs after the creator id is set, so the uid compared with the local player is the
        /// placing player's id.
        /// </summary>
        private static void Postfix(Piece __instance, long uid)
        {
            try
            {
                HavenBanner43c2.OnPlaced(__instance, uid);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("P-VAMP-43c part 2 placement report: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Low priority makes this postfix run after postfixes of higher priority, so it sees their
    /// result.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
    [HarmonyPriority(Priority.Low)]
    internal static class HunterThrallEnemyPatch43c2
    {
        /// <summary>
        /// Can only turn a false result into true, never the reverse. It does nothing for a pair
        /// that is already hostile, a character paired with itself, or when no raid NPCs are
        /// loaded. Both argument orders are tried, because either character may be the hunter.
        /// Exceptions leave the result unchanged.
        /// </summary>
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (__result || a == null || b == null || a == b || VgRaidNpc.Loaded.Count == 0)
            {
                return;
            }
            try
            {
                if (HavenBanner43c2.HunterVsThrall(a, b) || HavenBanner43c2.HunterVsThrall(b, a))
                {
                    __result = true;
                }
            }
            catch
            {
            }
        }
    }

    internal static class Module43c2
    {
        internal static ConfigEntry<float> CoffinReach;
        internal static ConfigEntry<int> Tier2Settlers;
        internal static ConfigEntry<int> Tier3Settlers;

        /// <summary>
        /// Lists the three patch types defined above.
        /// </summary>
        internal static readonly Type[] Patches =
        {
            typeof(HavenPlacePatch43c2),
            typeof(HavenPlacedPatch43c2),
            typeof(HunterThrallEnemyPatch43c2),
        };

        /// <summary>
        /// Game time before which Update does nothing, advanced by one second per pass.
        /// </summary>
        private static float _nextTick;

        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(ConfigFile cfg)
        {
            CoffinReach = cfg.Bind(
                "HavenBanner",
                "CoffinReach",
                30f,
                Admin(
                    "A haven banner can be built inside an OdinsUndercroft undercroft, or within this many metres of the builder's own coffin.",
                    new AcceptableValueRange<float>(1f, 200f)));
            Tier2Settlers = cfg.Bind(
                "HavenBanner",
                "Tier2Settlers",
                5,
                Admin("Thralls a haven needs (and a workbench) to reach haven tier 2. Untuned.",
                    new AcceptableValueRange<int>(1, 100)));
            Tier3Settlers = cfg.Bind(
                "HavenBanner",
                "Tier3Settlers",
                8,
                Admin("Thralls a haven needs (and a forge) to reach haven tier 3. Untuned.",
                    new AcceptableValueRange<int>(1, 100)));
        }

        /// <summary>
        /// The piece can only be cloned once vanilla prefabs are available, so creation waits for
        /// that event.
        /// </summary>
        internal static void Install()
        {
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += CreatePrefabs;
            Hook();
        }

        private static void CreatePrefabs()
        {
            // Unsubscribes itself first, so the piece is created at most once even if the event
            // fires again. Nothing is created while the settlements module is inactive.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= CreatePrefabs;
            if (!SettlementsModule43.Active)
            {
                return;
            }
            HavenBanner43c2.CreatePiece();
        }

        private static void Hook()
        {
            // Remove-then-add keeps each handler attached at most once, even though Hook is also
            // called every second from Update.
            Events43c.ThrallsFreed -= VgServer.OnThrallsFreed43c2;
            Events43c.ThrallsFreed += VgServer.OnThrallsFreed43c2;
            Events43c.OwnerEmbracedAgain -= VgServer.OnOwnerEmbracedAgain43c2;
            Events43c.OwnerEmbracedAgain += VgServer.OnOwnerEmbracedAgain43c2;
        }

        /// <summary>
        /// At most once per second. With no network instance, it resets server and client state.
        /// Otherwise it re-attaches the handlers and runs the guard tick on every peer, because
        /// each peer steers the settlers it owns, then runs the server tick on the server only.
        /// Each tick has its own try block, so a failure in one does not skip the other.
        /// </summary>
        internal static void Update()
        {
            if (Time.time < _nextTick)
            {
                return;
            }
            _nextTick = Time.time + 1f;

            if (ZNet.instance == null)
            {
                VgServer.Reset43c2();
                HavenBanner43c2.Reset();
                return;
            }
            Hook();

            try
            {
                HavenBanner43c2.GuardTick();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("P-VAMP-43c part 2 guard tick: " + e.Message);
            }

            if (ZNet.instance.IsServer())
            {
                try
                {
                    VgServer.Tick43c2();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("P-VAMP-43c part 2 server tick: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Lets every hit through. Neither argument is read.
        /// </summary>
        internal static bool AllowDamage(Character target, HitData hit)
        {
            return true;
        }
    }
}
