/*
 * Enforces the underground city's build, removal and ward rules on the local client, and gives a
 * Dvergar player a skill bonus while inside the city. VerdictAt decides from the build point, the
 * city origin and whether the local player is a Dvergar, and it has a 2-second throttled message.
 * Four Harmony patches use it or the same BuildRules100 rules to refuse, redden, unblock or narrow
 * Valheim's own placement, interior, no-build and ward checks. Install must register the status
 * effect before Tick can set its levels, and it attaches an icon once prefabs exist. Tick adds,
 * updates or removes the effect on each call and logs the weather check once, until Reset.
 */
using BepInEx.Configuration;
using HarmonyLib;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Nidavellir100;
using UnityEngine;

namespace ZaltaVel.Game.Nidavellir100
{
    // P-VAMP-100: Nidavellir underground - Server and Client, the cave side.
    internal static class CityRulesClient100
    {
        /// <summary>
        /// Set before the check runs, so the weather is checked at most once until Reset, even when
        /// EnvMan is missing or the check throws.
        /// </summary>
        private static bool _weatherLogged;
        /// <summary>
        /// The status-effect template made in Install. It stays null until then, and Tick then adds
        /// the effect by hash without setting levels or an icon.
        /// </summary>
        private static SE_Stats _bonus;
        /// <summary>
        /// Starts far in the past so the first Tell is never held back: Time.time - (-1000) is well
        /// over 2.
        /// </summary>
        private static float _lastMessage = -1000f;
        /// <summary>
        /// Hashed from the same string Install gives the effect as its name, so SEMan lookups by
        /// this hash find the registered effect.
        /// </summary>
        internal static readonly int BonusHash = StringExtensionMethods.GetStableHashCode("VG_P100_DeepBonus");

        /// <summary>
        /// Each read builds a new array of the six patch classes.
        /// </summary>
        internal static System.Type[] Patches => new[] { typeof(CityBuildPatch100), typeof(CityGhostPatch100), typeof(CityInteriorBuildPatch100),
            typeof(CityNoBuildCirclePatch100), typeof(CityWardSidePatch100), typeof(CityRemovePatch100) };

        /// <summary>
        /// After a Reset the next Tell can show a message at once, and the next Tick inside the
        /// city logs the weather again.
        /// </summary>
        internal static void Reset() { _lastMessage = -1000f; _weatherLogged = false; }

        // Where the player is building: the ghost's place if there is one (placing moves it).
        internal static Vector3 BuildPoint(Player p) => p.m_placementGhost != null ? p.m_placementGhost.transform.position : p.transform.position;

        /// <summary>
        /// Only x and z are made relative to the city origin, and y stays absolute. Example: origin
        /// (1000, 0, 2000) and point (1010, 4005, 1990) give (10, 4005, -10).
        /// </summary>
        internal static bool InLivingHalls(Vector3 at)
        {
            var o = CityClient100.Origin;
            return BuildRules100.InLivingHalls(at.x - o.x, at.y, at.z - o.z);
        }

        internal static BuildVerdict100 VerdictAt(Vector3 at)
        {
            // Anything outside the city is allowed here. Valheim's own checks and the other
            // patches still apply.
            if (!CityClient100.InCity(at)) return BuildVerdict100.Allowed;
            return BuildRules100.Verdict(true, CityClient100.LocalIsDvergar, InLivingHalls(at));
        }

        internal static void Tell(Player p, BuildVerdict100 v)
        {
            // A verdict without a token, a null player, or a call within 2 s of the last shown
            // message shows nothing. Only a shown message restarts the 2 s: shown at t=10, dropped
            // at 11.5, shown at 12.
            string token = BuildRules100.Token(v);
            if (token == null || p == null || Time.time - _lastMessage < 2f) return;
            _lastMessage = Time.time;
            p.Message(MessageHud.MessageType.Center, VgLang.T(token));
        }

        /// <summary>
        /// Uses the trader's position, not the player's, to decide whether the city's price
        /// applies.
        /// </summary>
        internal static float PriceFactor(Vector3 traderAt) =>
            Prices100.Factor(CityClient100.InCity(traderAt), CityClient100.LocalIsDvergar, Config100.DvergarPrice, Config100.OutsiderPrice);

        // The bonus: a status effect in Jotunn, kept while the player is a Dvergar inside the city.
        internal static void Install()
        {
            _bonus = ScriptableObject.CreateInstance<SE_Stats>();
            _bonus.name = "VG_P100_DeepBonus";
            _bonus.m_name = "$vg_p100_bonus";
            _bonus.m_tooltip = "$vg_p100_bonus_tip";
            _bonus.m_startMessage = "$vg_p100_bonus_start";
            _bonus.m_startMessageType = MessageHud.MessageType.TopLeft;
            // With ttl 0 the effect has no running time, so Tick's removal is what ends it.
            _bonus.m_ttl = 0f;
            _bonus.m_skillLevel = Skills.SkillType.Pickaxes;
            // These 10s are only starting values. Tick writes the configured levels before adding
            // the effect.
            _bonus.m_skillLevelModifier = 10f;
            _bonus.m_skillLevel2 = Skills.SkillType.Crafting;
            _bonus.m_skillLevelModifier2 = 10f;
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(_bonus, false));
            // The icon is found when all prefabs are there.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += BorrowIcon;
        }

        // The iron pickaxe's icon, else the Rested effect's icon.
        private static void BorrowIcon()
        {
            try
            {
                // BorrowIcon runs from the prefab event and from Tick, so it returns early once an
                // icon is set or while ObjectDB is not there yet.
                if (_bonus == null || _bonus.m_icon != null || ObjectDB.instance == null) return;
                ItemDrop pick = ObjectDB.instance.GetItemPrefab("PickaxeIron")?.GetComponent<ItemDrop>();
                if (pick != null) _bonus.m_icon = pick.m_itemData.GetIcon();
                // The Rested fallback is tried only if the pickaxe is missing or has no icon.
                if (_bonus.m_icon == null)
                {
                    StatusEffect rested = ObjectDB.instance.m_StatusEffects.Find(s => s != null && s.name == "Rested");
                    if (rested != null) _bonus.m_icon = rested.m_icon;
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("P-VAMP-100: the inside bonus icon was not set: " + e.Message); }
        }

        /// <summary>
        /// The ints land in the float modifier fields.
        /// </summary>
        private static void SetLevels(SE_Stats se, int pick, int craft)
        {
            se.m_skillLevelModifier = pick;
            se.m_skillLevelModifier2 = craft;
        }

        // The bonus and, once inside the city, the weather log.
        internal static void Tick(Player p, CityLevel100 level)
        {
            if (p == null) return;

            // The bonus for a Dvergar (mortal or vampire) inside the city, a status effect with an icon.
            int pick = Config100.Pickaxes;
            int craft = Config100.Crafting;
            // Any level other than Outside counts as inside the city.
            bool want = Bonus100.Wants(level != CityLevel100.Outside, CityClient100.LocalIsDvergar, p.IsDead(), pick, craft);
            SEMan sem = p.GetSEMan();
            if (sem != null)
            {
                bool has = sem.HaveStatusEffect(BonusHash);
                if (want)
                {
                    if (!has)
                    {
                        // The icon and levels are set on the template before it is added, so a
                        // late config change or a missing icon is picked up the next time the
                        // effect is added.
                        if (_bonus != null)
                        {
                            if (_bonus.m_icon == null) BorrowIcon();
                            SetLevels(_bonus, pick, craft);
                        }
                        sem.AddStatusEffect(BonusHash, true);
                    }
                    else if (sem.GetStatusEffect(BonusHash) is SE_Stats se && (se.m_skillLevelModifier != pick || se.m_skillLevelModifier2 != craft))
                    {
                        SetLevels(se, pick, craft);
                    }
                }
                else if (has) sem.RemoveStatusEffect(BonusHash, true);
            }

            if (level != CityLevel100.Outside && !_weatherLogged) LogWeather();
        }

        private static void LogWeather()
        {
            string Line(string name, EnvSetup e) => e == null
                ? "'" + name + "' (not found)"
                : string.Format("'{0}' (cold {1}, cold at night {2}, freezing {3}, freezing at night {4})",
                    name, e.m_isCold, e.m_isColdAtNight, e.m_isFreezing, e.m_isFreezingAtNight);

            // Marked done first, so a failed or empty check is not retried every tick.
            _weatherLogged = true;
            try
            {
                EnvMan env = EnvMan.instance;
                if (env == null) return;

                EnvSetup cold = env.GetEnv(CityGame100.ColdEnv);
                EnvSetup mild = env.GetEnv(CityGame100.MildEnv);
                Plugin.Log.LogInfo("P-VAMP-100: city weather: cold levels " + Line(CityGame100.ColdEnv, cold)
                    + "; mild and warm levels " + Line(CityGame100.MildEnv, mild) + ".");
                // The database's own categories are the rule; these say where it is off.
                bool coldOk = cold != null && (cold.m_isCold || cold.m_isFreezing);
                bool mildOk = mild != null && !mild.m_isCold && !mild.m_isFreezing && !mild.m_isColdAtNight && !mild.m_isFreezingAtNight;
                // These only warn. The weathers themselves are left as configured.
                if (!coldOk) Plugin.Log.LogWarning("P-VAMP-100: the gate hall and mines weather is not cold (N6 A): set [Nidavellir] ColdEnvironment to a cold or freezing weather.");
                if (!mildOk) Plugin.Log.LogWarning("P-VAMP-100: the market, living halls and forge-deep weather is cold (N6 A): set [Nidavellir] MildEnvironment to a weather without cold.");
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("P-VAMP-100 weather check: " + e.Message); }
        }
    }

    // --- Building: rule outside, the cave runs it inside - the building stick always works
    // ---                  in the living halls, the no-build circle counts outside,
    // ---                  a ward's reach never crosses the city's side.
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class CityBuildPatch100
    {
        /// <summary>
        /// Returning false skips TryPlacePiece, and __result false reports the placement as failed.
        /// Other players, null pieces and a city whose place is not yet known fall through. On an
        /// exception the normal placement runs too.
        /// </summary>
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            try
            {
                if (__instance != Player.m_localPlayer || piece == null || !CityClient100.Known) return true;
                // This checks the ghost's position when there is a ghost, matching what
                // CityGhostPatch100 reddened.
                var v = CityRulesClient100.VerdictAt(CityRulesClient100.BuildPoint(__instance));
                if (v == BuildVerdict100.Allowed) return true;
                CityRulesClient100.Tell(__instance, v);
                __result = false;
                return false;
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("P-VAMP-100 build check skipped: " + e.Message); return true; }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class CityGhostPatch100
    {
        /// <summary>
        /// Runs after the ghost update and only turns a Valid status into NoBuildZone. It never
        /// makes an invalid ghost valid.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            try
            {
                if (__instance != Player.m_localPlayer || __instance.m_placementGhost == null || !CityClient100.Known) return;
                if (__instance.m_placementStatus != Player.PlacementStatus.Valid) return;
                if (CityRulesClient100.VerdictAt(__instance.m_placementGhost.transform.position) == BuildVerdict100.Allowed) return;
                __instance.m_placementStatus = Player.PlacementStatus.NoBuildZone; // the red ghost
                __instance.SetPlacementGhostValid(false);
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("P-VAMP-100 ghost check skipped: " + e.Message); }
        }
    }

    // An underground level is indoors in valheim's model, where EnvMan blocks building.
    // The block is lifted where the city's build rules allow it.
    [HarmonyPatch(typeof(EnvMan), "CheckInteriorBuildingOverride")]
    internal static class CityInteriorBuildPatch100
    {
        /// <summary>
        /// Only turns a false result into true and never blocks. The point comes from the local
        /// player, because the patched method gives none.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            try
            {
                if (__result || !CityClient100.Known) return;
                Player p = Player.m_localPlayer;
                if (p == null) return;
                Vector3 at = CityRulesClient100.BuildPoint(p); // where the player is building
                bool inCity = CityClient100.InCity(at);
                // Because of &&, the living-halls test runs only for points inside the city.
                if (BuildRules100.LiftInteriorBlock(inCity, CityClient100.LocalIsDvergar, inCity && CityRulesClient100.InLivingHalls(at)))
                    __result = true;
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("P-VAMP-100 interior build check skipped: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Location), "IsInsideNoBuildLocation")]
    internal static class CityNoBuildCirclePatch100
    {
        /// <summary>
        /// Only clears a true result, and only where the rules say the circle does not count for
        /// that side of the city.
        /// </summary>
        private static void Postfix(Vector3 point, ref bool __result)
        {
            try
            {
                if (__result && CityClient100.Known && !BuildRules100.NoBuildCircleCounts(CityClient100.InCity(point))) __result = false;
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("P-VAMP-100 no-build circle check skipped: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(PrivateArea), "IsInside")]
    internal static class CityWardSidePatch100
    {
        private static void Postfix(PrivateArea __instance, Vector3 point, ref bool __result)
        {
            try
            {
                // Acts only in a world with the gate (GateWorld) and only narrows a true result.
                if (!__result || !CityClient100.Known || !CityClient100.GateWorld || __instance == null) return;
                // The ward's side and the point's side are compared. For example, a ward inside
                // the city with a point outside goes to WardReaches(true, false).
                if (!BuildRules100.WardReaches(CityClient100.InCity(__instance.transform.position), CityClient100.InCity(point))) __result = false;
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("P-VAMP-100 ward side check skipped: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
    internal static class CityRemovePatch100
    {
        /// <summary>
        /// Only turns an allowed removal into a refusal, judged at the piece's position rather than
        /// the player's or the ghost's.
        /// </summary>
        private static void Postfix(Player __instance, Piece piece, ref bool __result)
        {
            try
            {
                if (!__result || __instance != Player.m_localPlayer || piece == null || !CityClient100.Known) return;
                var v = CityRulesClient100.VerdictAt(piece.transform.position);
                if (v == BuildVerdict100.Allowed) return;
                CityRulesClient100.Tell(__instance, v);
                __result = false;
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("P-VAMP-100 remove check skipped: " + e.Message); }
        }
    }
}
