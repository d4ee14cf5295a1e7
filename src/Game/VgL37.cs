/*
 * Binds the hunter-tool settings, builds the four tools once the vanilla prefabs exist, and then
 * runs their checks on each client, sending anything it finds to the server. Register clones a
 * bomb, two lanterns and a torch-based trap, and looks up a footstep effect to use for track
 * marks. ClientTick drives the Sun Lantern's one-second fuel and burn report and the five-second
 * track request. OnTracks turns the server's answer into local marks, and ClearMarks removes them.
 * The trap component and the projectile patch send their own reports, while SunDamage applies a
 * lantern burn after Sun resistance. The timers and the mark list are static and shared by all
 * these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Logic;
using Vampirizm;
using Vampirizm.Effects;

namespace ZaltaVel.Game
{
    /// <summary>P-VAMP-37 configuration: the hunter tools' recipes, reaches, damage and timings, all admin-only.</summary>
    internal static class VgConfig37T
    {
        /// <summary>
        /// Recipes are comma-separated "Prefab:Amount" strings handed to VgItems.ParseRequirements.
        /// Register reads their values only once, so a later edit does not change recipes that are
        /// already registered.
        /// </summary>
        internal static ConfigEntry<string> BombRecipe, TrapRecipe, SunLanternRecipe, TrackerLanternRecipe;
        internal static ConfigEntry<float> BombRadius, BombStacks, TrapRadius, TrapDamage, TrapCooldown;
        internal static ConfigEntry<float> LanternRadius, LanternDamage, LanternFuelSeconds;
        internal static ConfigEntry<float> TrackHours, TrackRadius;

        /// <summary>
        /// Wraps every entry's text with the configuration-manager attribute that marks it
        /// admin-only. It also attaches the optional AcceptableValueRange, which BepInEx uses to
        /// keep the value inside its bounds.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        /// <summary>
        /// Binds every hunter-tool setting under the "HunterTools" section. It must run before
        /// Register or the ticks, which read these entries' Value without a null check.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            BombRecipe = cfg.Bind("HunterTools", "GarlicBombRecipe", "VG_Garlic:5,Resin:3,LeatherScraps:2",
                Admin("P-VAMP-37 4.1: Garlic bomb recipe at the Hunter's bench."));
            TrapRecipe = cfg.Bind("HunterTools", "HolyBellTrapRecipe", "Bronze:2,VG_HolyWater:2,Wood:4",
                Admin("P-VAMP-37 4.2: Holy bell trap cost (Hammer; needs the Hunter's bench nearby)."));
            SunLanternRecipe = cfg.Bind("HunterTools", "SunLanternRecipe", "Bronze:4,Resin:10,SurtlingCore:2",
                Admin("P-VAMP-37 4.3: Sun lantern recipe at the Hunter's bench."));
            TrackerLanternRecipe = cfg.Bind("HunterTools", "TrackerLanternRecipe",
                "Bronze:4,Resin:6,VG_Garlic:4", Admin("P-VAMP-37 4.4: Tracker's lantern recipe at the Hunter's bench."));
            BombRadius = cfg.Bind("HunterTools", "GarlicBombRadius", 5f,
                Admin("P-VAMP-37 4.1: metres.", new AcceptableValueRange<float>(0.5f, 30f)));
            BombStacks = cfg.Bind("HunterTools", "GarlicBombStacks", 30f,
                Admin("P-VAMP-37 4.1: Garlic stacks each vampire in reach gets at once.", new AcceptableValueRange<float>(0f, 100f)));
            TrapRadius = cfg.Bind("HunterTools", "HolyTrapRadius", 3f,
                Admin("P-VAMP-37 4.2: metres.", new AcceptableValueRange<float>(0.5f, 20f)));
            TrapDamage = cfg.Bind("HunterTools", "HolyTrapDamage", 30f,
                Admin("P-VAMP-37 4.2: holy damage of one ring (before Holy resistance).", new AcceptableValueRange<float>(0f, 1000f)));
            TrapCooldown = cfg.Bind("HunterTools", "HolyTrapCooldown", 60f,
                Admin("P-VAMP-37 4.2: seconds before the trap can ring again.", new AcceptableValueRange<float>(1f, 3600f)));
            LanternRadius = cfg.Bind("HunterTools", "SunLanternRadius", 4f,
                Admin("P-VAMP-37 4.3: metres.", new AcceptableValueRange<float>(0.5f, 20f)));
            LanternDamage = cfg.Bind("HunterTools", "SunLanternDamagePerSecond",
                5f,
                Admin("P-VAMP-37 4.3: sun damage per second on a vampire in reach (before Sun resistance).", new AcceptableValueRange<float>(0f, 1000f)));
            LanternFuelSeconds = cfg.Bind("HunterTools", "SunLanternSecondsPerResin",
                60f,
                Admin("P-VAMP-37 4.3: lit seconds per Resin; with no Resin the lantern goes out.", new AcceptableValueRange<float>(1f, 3600f)));
            TrackHours = cfg.Bind("HunterTools", "TrackHours", 3f,
                Admin("P-VAMP-37 4.4: in-game hours a vampire's tracks stay.", new AcceptableValueRange<float>(0.1f, 24f)));
            TrackRadius = cfg.Bind("HunterTools", "TrackRadius", 50f,
                Admin("P-VAMP-37 4.4: metres around the lantern.", new AcceptableValueRange<float>(5f, 200f)));
        }
    }

    /// <summary>P-VAMP-37: the hunter's tools — the Garlic Bomb (a throwing weapon), the Holy Bell Trap (a placed
    /// piece), the Sun Lantern that burns vampires in reach while it eats Resin, and the Tracker's lantern that
    /// shows where vampires have been. All of them are crafted at the Hunter's bench.</summary>
    internal static class HunterTools37Game
    {
        /// <summary>
        /// The footstep prefab that OnTracks instantiates for each track point; it stays null when
        /// no prefab name contains "footstep", and then a dark quad is used instead.
        /// </summary>
        private static GameObject _markPrefab;
        /// <summary>
        /// _nextLantern holds the time gate for the one-second lantern tick. _lit counts those
        /// ticks while a Sun Lantern is held. _nextTracks holds the five-second gate for the tracks
        /// request.
        /// </summary>
        private static float _nextLantern;
        private static float _lit;
        private static float _nextTracks;

        internal static Type[] Patches => new[] { typeof(GarlicBombHitPatch37) };

        /// <summary>Install waits for PrefabManager.OnVanillaPrefabsAvailable, not for plugin load.</summary>
        internal static void Install()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private static void Register()
        {
            // Unsubscribing first makes registration run only once, even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            Item("VG_GarlicBomb", "BombOoze", "$vg_item_p37_garlic_bomb", "$vg_item_p37_garlic_bomb_desc",
                VgConfig37T.BombRecipe.Value, sh =>
                {
                    // The item's and the projectile's own damage are zeroed: the blast is VG's, its radius a config.
                    sh.m_damages = default(HitData.DamageTypes);
                    // Without an attack projectile the bomb keeps its zeroed damage and no cloned
                    // projectile, so GarlicBombHitPatch37 never matches it and it never bursts.
                    var projectile = sh.m_attack?.m_attackProjectile;
                    if (projectile == null)
                    {
                        return;
                    }
                    // The projectile is cloned under the exact name that GarlicBombHitPatch37
                    // checks, so the source projectile keeps its own damage. The clone's hit
                    // damage and area damage are zeroed, so only the burst sent by BombBurst has
                    // an effect.
                    var clone = PrefabManager.Instance.CreateClonedPrefab("VG_GarlicBomb_projectile", projectile);
                    var proj = clone.GetComponent<Projectile>();
                    if (proj != null)
                    {
                        proj.m_damage = default(HitData.DamageTypes);
                        proj.m_aoe = 0f;
                    }
                    PrefabManager.Instance.AddPrefab(clone);
                    sh.m_attack.m_attackProjectile = clone;
                });
            Item("VG_SunLantern", "Lantern", "$vg_item_p37_sun_lantern", "$vg_item_p37_sun_lantern_desc",
                VgConfig37T.SunLanternRecipe.Value, null);
            Item("VG_TrackerLantern", "Lantern", "$vg_item_p37_tracker_lantern",
                "$vg_item_p37_tracker_lantern_desc", VgConfig37T.TrackerLanternRecipe.Value, null);

            // The trap: a hammer piece at the hunter's bench, cloned from a ground torch with its fire components
            // destroyed and the trap script added.
            try
            {
                var pc = new Jotunn.Configs.PieceConfig
                {
                    Name = "$vg_piece_p37_holy_trap",
                    Description = "$vg_piece_p37_holy_trap_desc",
                    PieceTable = "_HammerPieceTable",
                    Category = "Misc",
                    CraftingStation = "VG_HunterBench",
                    Requirements = VgItems.ParseRequirements(VgConfig37T.TrapRecipe.Value),
                };
                var cp = new Jotunn.Entities.CustomPiece("VG_HolyBellTrap", "piece_groundtorch_wood", pc);
                // GetComponentsInChildren with true also finds Fireplace components on inactive
                // children. DestroyImmediate removes them at once, before the trap script is added
                // and the piece is registered.
                foreach (var fire in cp.PiecePrefab.GetComponentsInChildren<Fireplace>(true))
                {
                    UnityEngine.Object.DestroyImmediate(fire);
                }
                cp.PiecePrefab.AddComponent<VgHolyTrap37>();
                VgRegister.AddPiece(cp, new[] { "piece_groundtorch_wood", "Bronze" });
            }
            catch (Exception ex)
            {
                // A failure here is logged and the trap is skipped, while the bomb and lanterns
                // above stay registered.
                Plugin.Log.LogError("Holy bell trap not registered: " + ex.Message);
            }

            // The tracker's lantern's marks: the vanilla footstep effect, found by name in the prefabs the
            // scene holds.
            var scene = PrefabManager.Instance.GetPrefab("Player") != null
                ? ZNetScene.instance?.m_prefabs
                : new System.Collections.Generic.List<GameObject>();
            // The scene list is searched only when the Player prefab is found. When ZNetScene has
            // no instance yet, the empty list leaves _markPrefab null.
            foreach (var prefab in scene ?? new System.Collections.Generic.List<GameObject>())
            {
                // The first matching name wins. Prefabs with a ZNetView are skipped, so the marks
                // OnTracks creates from it stay local objects on this client.
                if (prefab != null && prefab.name.IndexOf("footstep", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    prefab.GetComponent<ZNetView>() == null)
                {
                    _markPrefab = prefab;
                    break;
                }
            }
            Plugin.Log.LogInfo("Tracker's lantern: track marks use " + (_markPrefab != null
                ? "the vanilla effect " + _markPrefab.name
                : "a plain dark mark (no vanilla footstep effect found by name)") + ".");
        }

        /// <summary>
        /// Builds one crafted item at VG_HunterBench, cloned from the vanilla prefab named in
        /// source. The optional edit changes the clone's shared item data before the item is handed
        /// to VgRegister.AddItem. An exception is logged and affects only this tool.
        /// </summary>
        private static void Item(string name, string source, string tok, string desc, string recipe,
            Action<ItemDrop.ItemData.SharedData> edit)
        {
            try
            {
                var ic = new Jotunn.Configs.ItemConfig
                {
                    Name = tok,
                    Description = desc,
                    CraftingStation = "VG_HunterBench",
                    Requirements = VgItems.ParseRequirements(recipe),
                };
                var ci = new Jotunn.Entities.CustomItem(name, source, ic);
                edit?.Invoke(ci.ItemDrop.m_itemData.m_shared);
                VgRegister.AddItem(ci, new[] { source, "Lantern" });
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Hunter tool " + name + " not registered: " + ex.Message);
            }
        }

        /// <summary>
        /// True when either hand holds an item whose drop prefab has the given name. The &amp;&amp;
        /// binds before the ||, so each hand is checked on its own.
        /// </summary>
        private static bool Holding(Player p, string prefab)
        {
            if (p == null)
            {
                return false;
            }
            var left = p.m_leftItem;
            var right = p.m_rightItem;
            return left?.m_dropPrefab != null && left.m_dropPrefab.name == prefab ||
                   right?.m_dropPrefab != null && right.m_dropPrefab.name == prefab;
        }

        /// <summary>The Garlic Bomb's burst: the client that threw it — the owner — names the vampires in reach of
        /// the point to the server.</summary>
        internal static void BombBurst(Vector3 point)
        {
            // Picks out living vampire players whose centre point lies within the radius. With the
            // default 5 m, a vampire whose centre is 4.2 m from the hit point is included and one
            // at 5.1 m is not.
            var r = VgConfig37T.BombRadius.Value;
            var near = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(
                Player.GetAllPlayers(), o => o != null && !o.IsDead() && VgState.IsVampire(o) &&
                    UnityEngine.Vector3.Distance(o.GetCenterPoint(), point) <= r), o => o.GetZDOID()));
            // The packet holds the hit point, then the count, then that many ZDO ids, in that
            // order. It is sent even when the count is zero.
            var pkg = new ZPackage();
            pkg.Write(point);
            pkg.Write(near.Count);
            foreach (var id in near)
            {
                pkg.Write(id);
            }
            VgNet.ToServer("VG_GarlicBombHit", pkg);
        }

        /// <summary>
        /// Runs only for the living local player. inWorld is true when the holder is not a vampire,
        /// and it gates the Sun Lantern.
        /// </summary>
        internal static void ClientTick(Player p)
        {
            if (p == null || p != Player.m_localPlayer || p.IsDead())
            {
                return;
            }
            var inWorld = !VgState.IsVampire(p);
            if (UnityEngine.Time.time >= _nextLantern)
            {
                // The gate advances before the hand check, so the lantern logic runs at most once
                // a second whether or not a lantern is held.
                _nextLantern = UnityEngine.Time.time + 1f;
                if (inWorld && Holding(p, "VG_SunLantern"))
                {
                    // Each held one-second tick adds one to _lit. HunterTools37.FuelDue weighs
                    // that count against the seconds per Resin, and when it reports due, the count
                    // restarts and one Resin is taken.
                    _lit++;
                    if (HunterTools37.FuelDue(_lit, VgConfig37T.LanternFuelSeconds.Value))
                    {
                        _lit = 0f;
                        var inv = p.GetInventory();
                        if (inv != null && inv.CountItems("$item_resin" /* Resin, vanilla */, -1, true) > 0)
                        {
                            inv.RemoveItem("$item_resin", 1, -1, true);
                        }
                        else
                        {
                            // With no Resin left, the lantern is unequipped from whichever hand
                            // holds it, the left hand first. The early return then skips the burn
                            // report and the track check for this tick.
                            p.UnequipItem(p.m_leftItem?.m_dropPrefab?.name == "VG_SunLantern"
                                ? p.m_leftItem
                                : p.m_rightItem, true);
                            p.Message(MessageHud.MessageType.Center, VgText.L("$vg_msg_p37_lantern_out"));
                            return;
                        }
                    }
                    var r = VgConfig37T.LanternRadius.Value;
                    // Lists other living vampires whose feet lie within the lantern radius of the
                    // holder's feet. A packet of a count followed by that many ZDO ids is sent
                    // only when someone is in reach.
                    var seen = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(
                        Player.GetAllPlayers(), o => o != null && o != p && !o.IsDead() && VgState.IsVampire(o) &&
                            UnityEngine.Vector3.Distance(o.transform.position, p.transform.position) <= r), o => o.GetZDOID()));
                    if (seen.Count > 0)
                    {
                        var pkg = new ZPackage();
                        pkg.Write(seen.Count);
                        foreach (var id in seen)
                        {
                            pkg.Write(id);
                        }
                        VgNet.ToServer("VG_SunLanternBurn", pkg);
                    }
                }
            }
            // Whenever tracks should not show, existing marks are cleared right away. The
            // five-second request to the server is made only while they should show.
            if (!HunterTools37.ShowTracks(EnvMan.IsNight(), !inWorld, Holding(p, "VG_TrackerLantern")))
            {
                ClearMarks();
                return;
            }
            if (UnityEngine.Time.time >= _nextTracks)
            {
                _nextTracks = UnityEngine.Time.time + 5f;
                VgNet.ToServer("VG_TracksAsk", new ZPackage());
            }
        }

        /// <summary>The track marks: the server's answer to the ask replaces the whole set of marks.</summary>
        internal static void OnTracks(long sender, ZPackage pkg)
        {
            // A negative count reads nothing, and a count above 400 is cut to 400 reads. All
            // points are read before the old marks are cleared, so a read that throws leaves the
            // previous marks in place.
            var points = new System.Collections.Generic.List<Vector3>();
            for (var n = System.Math.Min(pkg.ReadInt(), 400); n-- > 0;)
            {
                points.Add(pkg.ReadVector3());
            }
            ClearMarks();
            foreach (var point in points)
            {
                GameObject mark;
                if (_markPrefab != null)
                {
                    mark = UnityEngine.Object.Instantiate(_markPrefab, point, Quaternion.identity);
                }
                else
                {
                    // For the fallback mark, the collider is removed so the mark does not collide.
                    // The quad is lifted 5 cm above the point, rotated 90° about X to lie flat,
                    // scaled to 0.25 by 0.4, and tinted dark red.
                    mark = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    UnityEngine.Object.Destroy(mark.GetComponent<Collider>());
                    mark.transform.position = point + UnityEngine.Vector3.up * 0.05f;
                    mark.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                    mark.transform.localScale = new UnityEngine.Vector3(0.25f, 0.4f, 1f);
                    var r = mark.GetComponent<Renderer>();
                    if (r != null)
                    {
                        r.material.color = new Color(0.45f, 0f, 0f, 1f);
                    }
                }
                TrackMarks.Add(mark);
            }
        }

        /// <summary>
        /// Marks already destroyed elsewhere compare equal to null in Unity, so they are skipped
        /// before the list is emptied.
        /// </summary>
        private static void ClearMarks()
        {
            if (TrackMarks.Count == 0)
            {
                return;
            }
            foreach (var m in TrackMarks)
            {
                if (m != null)
                {
                    UnityEngine.Object.Destroy(m);
                }
            }
            TrackMarks.Clear();
        }

        /// <summary>The Sun Lantern's burn on a vampire, after Sun resistance.</summary>
        internal static void SunDamage(Player p, float damage)
        {
            // The damage is passed to HunterTools37.LanternBurn with the local Sun resistance and
            // the configured maximum reduction. Nothing is applied when the result is not positive
            // or the player is dead.
            var taken = HunterTools37.LanternBurn(damage, 1f, VgResist.Local.Sun, VgConfig5.S.MaxReduction);
            if (taken <= 0f || p.IsDead())
            {
                return;
            }
            // The burn is dealt as fire damage with the Burning hit type at the player's centre
            // point.
            var hit = new HitData();
            hit.m_damage.m_fire = taken;
            hit.m_point = p.GetCenterPoint();
            hit.m_hitType = HitData.HitType.Burning;
            // OwnHit is raised only around the Damage call. The finally block lowers it even if
            // Damage throws.
            ZaltaVel.Game.Vcb52.CityView52Game.OwnHit = true;
            try
            {
                p.Damage(hit);
            }
            finally
            {
                ZaltaVel.Game.Vcb52.CityView52Game.OwnHit = false;
            }
        }

        /// <summary>
        /// These are the marks currently shown. OnTracks fills the list and ClearMarks empties it,
        /// both on the main thread.
        /// </summary>
        private static readonly System.Collections.Generic.List<GameObject> TrackMarks =
            new System.Collections.Generic.List<GameObject>();
    }

    /// <summary>P-VAMP-37: the Holy Bell Trap. Only the owner's copy checks, every half second, for vampires in
    /// reach and names them to the server.</summary>
    internal sealed class VgHolyTrap37 : MonoBehaviour
    {
        /// <summary>
        /// _next starts at zero, so the owner's first Update checks at once, and each check that
        /// follows is half a second later.
        /// </summary>
        private ZNetView _view;
        private float _next;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
        }

        private void Update()
        {
            // Non-owners and invalid views return before _next moves, so only the owning client
            // ever reports a ring.
            if (UnityEngine.Time.time < _next || _view == null || !_view.IsValid() || !_view.IsOwner())
            {
                return;
            }
            _next = UnityEngine.Time.time + 0.5f;
            var r = VgConfig37T.TrapRadius.Value;
            // Distances are measured between feet positions and the trap's position against the
            // trap radius. For example, with 3 m a vampire 2.9 m away is listed.
            var hits = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(
                Player.GetAllPlayers(), o => o != null && !o.IsDead() && VgState.IsVampire(o) &&
                    UnityEngine.Vector3.Distance(o.transform.position, transform.position) <= r), o => o.GetZDOID()));
            if (hits.Count == 0)
            {
                return;
            }
            var pkg = new ZPackage();
            // The trap's own ZDO id goes first, followed by the count and that many player ZDO
            // ids.
            pkg.Write(_view.GetZDO().m_uid);
            pkg.Write(hits.Count);
            foreach (var id in hits)
            {
                pkg.Write(id);
            }
            VgNet.ToServer("VG_HolyTrapRing", pkg);
        }
    }

    /// <summary>P-VAMP-37: where a Garlic Bomb thrown by the local player strikes, it bursts once.</summary>
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class GarlicBombHitPatch37
    {
        /// <summary>
        /// Runs before Projectile.OnHit. Only a projectile owned by the local player that has not
        /// already hit triggers the burst, so each bomb bursts at most once, on one client.
        /// </summary>
        private static void Prefix(Projectile __instance, Vector3 hitPoint)
        {
            try
            {
                if (__instance == null || __instance.m_owner == null ||
                    __instance.m_owner != Player.m_localPlayer || __instance.m_didHit)
                {
                    return;
                }
                // Compares the projectile's prefab name with the name of the clone made in
                // Register, so other projectiles are ignored.
                if (Utils.GetPrefabName(__instance.gameObject) != "VG_GarlicBomb_projectile")
                {
                    return;
                }
                HunterTools37Game.BombBurst(hitPoint);
            }
            catch (Exception ex)
            {
                // Any exception is logged as a warning, so the vanilla OnHit still runs.
                Plugin.Log.LogWarning("Garlic bomb burst failed: " + ex.Message);
            }
        }
    }
}
