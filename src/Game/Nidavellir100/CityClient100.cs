/*
 * Runs the city's client side. It learns where the live city is, either from a server package or
 * by deriving points from a seen gate, and keeps that in static fields read by the Harmony patches
 * below. Every Player.Update goes through Tick, which for the local player, at most four times a
 * second, remembers the race, forces or releases the city's weather, shows place names, hands out
 * the frost cloak and runs the city rules. The patches gate the city doors, refuse portals in or
 * to the city, and wake bedless Dvergar at the hall.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Game.Lairs45.Part45_3;
using ZaltaVel.Game.Lairs45.Part45_4;
using ZaltaVel.Game.Rov;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Nidavellir100;

namespace ZaltaVel.Game.Nidavellir100
{
    // The city's own rules at the reader's end: the live city's location, the doors
    // and the starter cloak, the weather, the place names as the reader walks through
    // them, and the Hall of the Ancestors for those with no bed.
    internal static class CityClient100
    {
        // The live city of the world we're in; known once the server has told us
        // or one of its gates has been seen.
        internal static bool Known;
        /// <summary>
        /// GateWorld means the world has a live city. Every position check requires both Known and
        /// GateWorld.
        /// </summary>
        internal static bool GateWorld;
        /// <summary>
        /// Set only by the server's package. Besides race and admin status, it is the only input
        /// MayEnter uses.
        /// </summary>
        internal static bool Leave;
        /// <summary>
        /// Origin's x and z are the offset the city's layout is measured from. Heights are passed
        /// to the checks here as they are, so Origin.y is not used by them.
        /// </summary>
        internal static Vector3 Origin, Outside, Spawn, Hall;

        private static string _race;
        private static bool _raceKnown;
        /// <summary>
        /// Game time of the next allowed Tick; Tick runs at most once every 0.25 s.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// The environment name this code forced, so that it clears only its own forcing and leaves
        /// anyone else's in place.
        /// </summary>
        private static string _forced;
        /// <summary>
        /// The level at the last Tick; a place name is shown only when the level changes.
        /// </summary>
        private static CityLevel100 _level = CityLevel100.None;
        private static bool _cloakRegistered;
        /// <summary>
        /// Starts far in the past so the first refusal always shows its message.
        /// </summary>
        private static float _lastRefused = -1000f;

        internal static Type[] Patches { get { return new[]
        {
            typeof(CityPlacePatch100),
            typeof(GateWorldDecide100),
            typeof(OldTownSkip100),
            typeof(GateSiteGuard100),
            typeof(GateDoorPatch100),
            typeof(PortalPlacePatch100),
            typeof(PortalUsePatch100),
            typeof(HallRespawnPatch100),
            typeof(CityTickPatch100),
        }; } }

        /// <summary>
        /// Clears the flags and caches. Origin and the other points keep their old values, but
        /// every check tests Known first. The cloak registration is not reset.
        /// </summary>
        internal static void Reset()
        {
            Known = GateWorld = Leave = false;
            _race = null;
            _raceKnown = false;
            _forced = null;
            _level = CityLevel100.None;
            _nextTick = 0f;
            _lastRefused = -1000f;
            CityRulesClient100.Reset();
        }

        /// <summary>
        /// The read order, one bool and then four vectors, must match what the server writes. Known
        /// is set only after all the reads succeed.
        /// </summary>
        internal static void OnCity(long sender, ZPackage pkg)
        {
            GateWorld = pkg.ReadBool();
            Origin = pkg.ReadVector3();
            Outside = pkg.ReadVector3();
            Spawn = pkg.ReadVector3();
            Hall = pkg.ReadVector3();
            Known = true;
        }

        internal static void OnLeave(long sender, ZPackage pkg) { Leave = pkg.ReadBool(); }

        /// <summary>
        /// A dead or absent local player is left where they are. Otherwise the player is teleported
        /// to the given point, facing yaw 180.
        /// </summary>
        internal static void OnOut(long sender, ZPackage pkg)
        {
            Vector3 outside = pkg.ReadVector3();
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            p.TeleportTo(outside, Quaternion.Euler(0, 180, 0), true);
            p.Message(MessageHud.MessageType.Center, VgLang.T("$vg_p100_sent_out"));
            Plugin.Log.LogInfo(string.Format("P-VAMP-100: walked out of Nidavellir by the guards (no leave) to ({0:0},{1:0},{2:0}).", outside.x, outside.y, outside.z));
        }

        /// <summary>
        /// Server data wins: a gate seen after the city is known changes nothing. Otherwise the
        /// four points are derived from the gate's position.
        /// </summary>
        internal static void SeenGate(Vector3 gate)
        {
            if (Known) return;
            CityGame100.TryPoints(gate, out Origin, out Outside, out Spawn, out Hall);
            GateWorld = true;
            Known = true;
        }

        internal static bool InCity(Vector3 p) { return Known && GateWorld && City100.InCity(Origin.x, Origin.z, p.x, p.y, p.z); }

        internal static CityLevel100 LevelAt(Vector3 p)
        {
            if (!Known || !GateWorld) return CityLevel100.None;
            return City100.LevelAt(Origin.x, Origin.z, p.x, p.y, p.z);
        }

        /// <summary>
        /// False until some tick has learned the race, whatever that race turns out to be.
        /// </summary>
        internal static bool LocalIsDvergar { get { return _raceKnown && Gate100.IsDvergar(_race); } }

        internal static void Tick(Player p)
        {
            // Only the local player is ticked. With a 0.25 s step, that is at most four ticks a
            // second.
            if (p == null || p != Player.m_localPlayer || Time.time < _nextTick) return;
            _nextTick = Time.time + 0.25f;

            try
            {
                // The race is cached only when it is known. A failure or a null result keeps the
                // previous value.
                string r = Races37Game.LocalRace(p);
                if (r != null) { _race = r; _raceKnown = true; }
            }
            catch { }

            Vector3 pos = p.transform.position;
            CityLevel100 level = LevelAt(pos);

            Weather(level);

            // The name shows only on entering a city level, not on leaving one, and not
            // mid-teleport. _level still updates, so a skipped name is not shown later.
            if (level != _level)
            {
                if (level != CityLevel100.None && !p.IsTeleporting())
                {
                    // The District of the Ancestors has its own place name.
                    bool ancestors = City100.AncestorsBox.Contains(pos.x - Origin.x, pos.y, pos.z - Origin.z);
                    try
                    {
                        MessageHud.instance?.ShowBiomeFoundMsg(
                            ancestors ? "$vg_p100_place_ancestors"
                            : level == CityLevel100.Mines ? MinePlan100.NameToken(pos.x - Origin.x)
                            : City100.NameToken(level),
                            false);
                    }
                    catch { }
                }
                _level = level;
            }

            // The cloak is tried on every tick inside any city level, so a failed add is retried a
            // quarter-second later.
            if (level != CityLevel100.None) Cloak(p);

            CityRulesClient100.Tick(p, level);
        }

        private static void Weather(CityLevel100 level)
        {
            EnvMan e = EnvMan.instance;
            // Does nothing while a debug environment is set, so the debug setting keeps control.
            if (e == null || !string.IsNullOrEmpty(e.m_debugEnv)) return;
            // A non-null name means this level has its own environment. It is forced only if it is
            // not already forced, so it is not reset on every tick.
            string want = City100.EnvironmentOf(level, CityGame100.ColdEnv, CityGame100.MildEnv);
            if (want != null)
            {
                if (e.m_forceEnv != want) e.SetForceEnvironment(want);
                _forced = want;
            }
            else if (_forced != null)
            {
                // Forcing is released only if the environment is still the one set here. If
                // something else replaced it, that environment stays, but this code still forgets
                // its own.
                if (e.m_forceEnv == _forced) e.SetForceEnvironment("");
                _forced = null;
            }
        }

        // The frost cloak: a kit item, given once. Never re-added once won (customData).
        private static void Cloak(Player p)
        {
            // The customData marker is written only after AddItem succeeds, so a missing prefab or
            // a failed add is tried again on a later tick.
            bool already = p.m_customData != null && p.m_customData.ContainsKey("vg_p100_cloak");
            if (!CityRules100.GiveCloak(LocalIsDvergar, true, already)) return;
            if (p.IsDead() || p.IsTeleporting()) return;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("VG_DvergrCloak100") : null;
            if (prefab == null) return;
            bool added = false;
            try { added = p.GetInventory().AddItem(prefab, 1); }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-100: the frost cloak was not added: " + e.Message); }
            if (!added) return;
            p.m_customData["vg_p100_cloak"] = "1";
            p.Message(MessageHud.MessageType.Center, VgLang.T("$vg_p100_cloak_given"));
        }

        // -------------------------------------------------------------- the doors

        internal static bool MayEnter(Player p)
        {
            if (p == null) return false;
            bool adm = false;
            // A failed admin or race lookup counts as not admin and no fresh race. The race then
            // falls back to the one Tick cached.
            try { adm = RovInterop.LocalIsAdmin(); } catch { }
            string race = null;
            try { race = Races37Game.LocalRace(p); } catch { }
            // Leave is passed as int.MaxValue when set and int.MinValue when not; the last
            // argument is a fixed 0.
            return Gate100.HasLeave(race ?? _race, Leave ? int.MaxValue : int.MinValue, adm, 0);
        }

        internal static void Refuse(Player p)
        {
            // Shows at most one refusal message per 3 s of game time, however often the door is
            // used.
            if (Time.time - _lastRefused < 3f) return;
            _lastRefused = Time.time;
            p.Message(MessageHud.MessageType.Center, VgLang.T("$vg_p100_gate_refused"));
        }

        // -------------------------------------------------------------- the cloak item

        // The cloak item is built once the vanilla prefabs are available.
        internal static void Install()
        {
            // Subscribes once; RegisterCloak unsubscribes itself on its first run.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterCloak;
        }

        private static void RegisterCloak()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterCloak;
            // If Install subscribed more than once, every copy still fires on that event; this
            // flag lets only the first one build the item.
            if (_cloakRegistered) return;
            _cloakRegistered = true;
            try
            {
                // A missing base prefab is turned into an exception, so the catch below logs it as
                // an error and no item is registered.
                if (PrefabManager.Instance.GetPrefab("CapeWolf") == null)
                    throw new Exception("CapeWolf not found");

                // <- CapeWolf; re-tuned: armour 1 with no movement penalty, resistant
                // to frost, no set bonus and no value.
                CustomItem citem = new CustomItem("VG_DvergrCloak100", "CapeWolf", new ItemConfig
                {
                    Name = "$vg_p100_cloak",
                    Description = "$vg_p100_cloak_desc",
                });
                ItemDrop.ItemData.SharedData shared = citem.ItemDrop.m_itemData.m_shared;
                shared.m_name = "$vg_p100_cloak";
                shared.m_description = "$vg_p100_cloak_desc";
                shared.m_armor = 1f;
                shared.m_armorPerLevel = 0f;
                shared.m_maxQuality = 1;
                // Half the base durability, with a floor of 100: a base of 1000 gives 500, and a
                // base of 150 gives 100.
                shared.m_maxDurability = Math.Max(100f, shared.m_maxDurability * 0.5f);
                // Replaces the whole modifier list, so frost resistance is the only modifier left.
                shared.m_damageModifiers = new List<HitData.DamageModPair>
                {
                    new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant },
                };
                shared.m_movementModifier = 0f;
                shared.m_setName = "";
                shared.m_setSize = 0;
                shared.m_setStatusEffect = null;
                shared.m_equipStatusEffect = null;
                shared.m_value = 0;
                VgRegister.AddItem(citem, "CapeWolf");
                Plugin.Log.LogInfo("P-VAMP-100: VG_DvergrCloak100 registered (the starter Dvergar frost cloak, <- CapeWolf).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("P-VAMP-100: could not create VG_DvergrCloak100: " + e.Message);
            }
        }
    }

    // -------------------------------------------------------------- gate interaction (client)

    [HarmonyLib.HarmonyPatch(typeof(Teleport), "Interact")]
    internal static class GateDoorPatch100
    {
        /// <summary>
        /// Returning true lets the game's own Interact run; returning false with __result false
        /// skips it. Held presses, non-local players, doors without CityDoor100 and doors whose
        /// Kind is not 0 all pass through. Only the remaining doors are checked with MayEnter.
        /// </summary>
        private static bool Prefix(Teleport __instance, Humanoid character, bool hold, ref bool __result)
        {
            try
            {
                if (hold) return true;
                if (__instance == null) return true;
                Player p = character as Player;
                if (p == null || p != Player.m_localPlayer) return true;
                CityDoor100 d = __instance.GetComponent<CityDoor100>();
                if (d == null || d.Kind != 0) return true;
                if (CityClient100.MayEnter(p)) return true;
                CityClient100.Refuse(p);
                __result = false;
                return false;
            }
            catch (Exception e)
            {
                // Any exception lets the game's interaction run, so a broken check does not lock
                // the door.
                Plugin.Log.LogDebug("P-VAMP-100 door check skipped: " + e.Message);
                return true;
            }
        }
    }

    // No portal placed in the city: refused locally, before anything is spent.
    [HarmonyLib.HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class PortalPlacePatch100
    {
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return true;
                if (piece == null || piece.GetComponent<TeleportWorld>() == null) return true;
                GameObject ghost = __instance.m_placementGhost;
                // Tests the placement ghost's position, or the player's position if there is no
                // ghost, and also the player's own position. Aiming into the city and standing in
                // it are both refused.
                if (!CityRules100.RefusePortalPlace(CityClient100.InCity(ghost != null ? ghost.transform.position : __instance.transform.position)
                    || CityClient100.InCity(__instance.transform.position))) return true;
                __instance.Message(MessageHud.MessageType.Center, VgLang.T("$vg_p100_no_portal_place"));
                // Returning false with __result false skips the game's placement before anything
                // is spent.
                __result = false;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("P-VAMP-100 portal place check skipped: " + e.Message);
                return true;
            }
        }
    }

    // No portal from the city in any direction: a teleport whose either end stands
    // in the live city box is refused before anything is sent.
    [HarmonyLib.HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    internal static class PortalUsePatch100
    {
        private static bool Prefix(TeleportWorld __instance, Player player)
        {
            try
            {
                if (player == null || player != Player.m_localPlayer) return true;
                // With no known live city, no position counts as in the city, so the check is
                // skipped.
                if (!CityClient100.Known || !CityClient100.GateWorld) return true;
                bool near = CityClient100.InCity(__instance.transform.position)
                    || CityClient100.InCity(player.transform.position);
                bool far = false;
                // far is the linked portal's position, found through this portal's network record
                // and its portal connection. With no record or no link, far stays false.
                ZDO self = __instance.m_nview != null ? __instance.m_nview.GetZDO() : null;
                if (self != null)
                {
                    ZDO target = ZDOMan.instance.GetZDO(self.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
                    if (target != null) far = CityClient100.InCity(target.GetPosition());
                }
                if (!CityRules100.RefusePortalUse(near, far)) return true;
                player.Message(MessageHud.MessageType.Center, VgLang.T("$vg_p100_no_portal"));
                // Returning false skips the game's Teleport, so nothing is sent.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("P-VAMP-100 portal use check skipped: " + e.Message);
                return true;
            }
        }
    }

    // A Dvergar with no bed awakens at the Hall of the Ancestors, in the city. The
    // point is only reported found once the area is loaded and there is ground under
    // it; past GiveUpSeconds of waiting the game's own spawn search takes over.
    [HarmonyLib.HarmonyPatch(typeof(global::Game), "FindSpawnPoint")]
    internal static class HallRespawnPatch100
    {
        private const float GiveUpSeconds = 30f;

        private static bool Prefix(global::Game __instance, ref Vector3 point, ref bool usedLogoutPoint, float dt, ref bool __result)
        {
            try
            {
                PlayerProfile prof = __instance.m_playerProfile;
                // RespawnInHall decides from the gate world flag, Dvergar status, whether this is
                // a respawn after death, and whether a logout or custom spawn point exists. If it
                // declines, the game's own search runs.
                if (prof == null || !CityClient100.Known) return true;
                if (!CityRules100.RespawnInHall(CityClient100.GateWorld, CityClient100.LocalIsDvergar,
                        __instance.m_respawnAfterDeath, prof.HaveLogoutPoint(), prof.HaveCustomSpawnPoint())) return true;

                // m_respawnWait grows by dt on each call this patch handles. Once it passes 30 s,
                // the game's own search takes over.
                if (__instance.m_respawnWait > GiveUpSeconds) return true;

                __instance.m_respawnWait += dt;
                usedLogoutPoint = false;
                point = CityClient100.Spawn + Vector3.up * 0.5f;
                // Sets the network's reference position to the hall point, so the area there is
                // the one being loaded.
                ZNet.instance.SetReferencePosition(point);

                // Only found when the area is loaded and there is ground under the point.
                bool ok = ZNetScene.instance.IsAreaReady(point)
                    && Physics.Raycast(point + Vector3.up, Vector3.down, 4f, ZoneSystem.instance.m_solidRayMask);
                __result = ok;
                if (ok) Plugin.Log.LogInfo("P-VAMP-100: a Dvergar without a bed wakes in the Hall of Ancestors.");
                // Returning false with __result false reports the point as not found yet and skips
                // the game's search for this call.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("P-VAMP-100 respawn check skipped: " + e.Message);
                return true;
            }
        }
    }

    // -------------------------------------------------------------- the tick

    [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
    internal static class CityTickPatch100
    {
        private static void Postfix(Player __instance)
        {
            // Runs after every player's Update. Tick ignores all but the local player, and
            // exceptions are logged at debug level only.
            try { CityClient100.Tick(__instance); }
            catch (Exception e) { Plugin.Log.LogDebug("P-VAMP-100 tick: " + e.Message); }
        }
    }
}
