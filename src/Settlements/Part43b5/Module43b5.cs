/*
 * Handles town raids and takeovers. Binding is delegated to Config43b5, and Install subscribes two
 * server handlers to the person-died and totem-broken events once per process. Each frame, the
 * server runs its takeover tick and every peer runs the raid client. The raid client sends
 * "VG_S43RaidReport" with kind 1 for a player's hit on a tracked settler or villager, and kind 2
 * when a village chest holds fewer items on closing than on opening. Every two seconds it also
 * adds or removes map pins for taken places near the local player. Damage passes through
 * AllowDamage only to be reported; it is always allowed.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using ZaltaVel.Game.Villages41;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements.Npcs;

namespace ZaltaVel.Settlements.Part43b5
{
    /// <summary>
    /// P-VAMP-43b part 5: town raids and takeovers. A settlement is taken over when every person of it is dead,
    /// it stands as Bloodreaver raid ground while unsettled, and hitting or looting it lowers standing.
    /// </summary>
    internal static class Module43b5
    {
        /// <summary>
        /// This part registers no patches.
        /// </summary>
        internal static readonly Type[] Patches = { };

        /// <summary>
        /// This guards the two event subscriptions against a second Install; nothing here sets it
        /// back to false.
        /// </summary>
        private static bool _subscribed;

        internal static void Bind(ConfigFile cfg)
        {
            Config43b5.Bind(cfg);
        }

        internal static void Install()
        {
            if (_subscribed) { return; }
            _subscribed = true;
            Events43b.PersonDied += Game.VgServer.OnPersonDied43b5;
            Events43b.TotemBroken += Game.VgServer.OnTotemBroken43b5;
        }

        internal static void Update()
        {
            // A single try covers both calls, so an exception in the server tick also skips the
            // raid client update for that frame.
            try
            {
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    Game.VgServer.Tick43b5();
                }
                // This runs on every peer, the host included, not only on clients.
                RaidClient43b5.Update();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Settlement takeovers: " + e.Message); }
        }

        internal static bool AllowDamage(Character target, HitData hit)
        {
            // A failed report is logged only at debug level, and the hit still goes through.
            try { RaidClient43b5.OnHit(target, hit); }
            catch (Exception e) { Plugin.Log.LogDebug("Settlement raid report: " + e.Message); }
            return true;
        }
    }

    internal static class Config43b5
    {
        internal const string Section = "SettlementTakeovers";

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> GuardCount;
        internal static ConfigEntry<float> GuardRespawnMinutes;
        internal static ConfigEntry<float> SettlersPerDay;
        internal static ConfigEntry<int> RepopulateTarget;
        internal static ConfigEntry<int> VvPeopledAt;
        internal static ConfigEntry<int> AttackStanding;
        internal static ConfigEntry<int> LootStanding;
        internal static ConfigEntry<int> AttackVvReputation;
        internal static ConfigEntry<int> LootVvReputation;
        internal static ConfigEntry<float> ReportCooldownSeconds;
        internal static ConfigEntry<float> CheckDelaySeconds;
        internal static ConfigEntry<float> RaidMemorySeconds;
        internal static ConfigEntry<float> PlaceRadius;
        internal static ConfigEntry<float> VvTownMargin;
        internal static ConfigEntry<float> PinRadius;

        /// <summary>
        /// True while Enabled is still unbound, so code that runs before Bind acts as enabled.
        /// </summary>
        internal static bool On { get { return Enabled == null || Enabled.Value; } }

        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind(Section, "Enabled", true,
                Admin("Town raids and takeovers: when every person of a settlement or Vikings Village town is dead, Bloodreavers take it over; raiding lowers standing."));
            GuardCount = cfg.Bind(Section, "GuardCount", 4,
                Admin("Bloodreaver guards placed at a taken place (Blóðætt's raider). Untuned.", new AcceptableValueRange<int>(0, 20)));
            GuardRespawnMinutes = cfg.Bind(Section, "GuardRespawnMinutes", 30f,
                Admin("Real minutes after which a taken place's dead guards are replaced (0 = never). Untuned.", new AcceptableValueRange<float>(0f, 1440f)));
            SettlersPerDay = cfg.Bind(Section, "SettlersPerDay", 1f,
                Admin("Settlers who come back to a freed settlement each in-game day (one comes at once). Untuned.", new AcceptableValueRange<float>(0f, 20f)));
            RepopulateTarget = cfg.Bind(Section, "RepopulateTarget", 4,
                Admin("A freed settlement counts as peopled again once this many settlers live there. Untuned.", new AcceptableValueRange<int>(1, 30)));
            VvPeopledAt = cfg.Bind(Section, "VikingsVillagePeopledAt", 3,
                Admin("A freed Vikings Village town counts as peopled again once this many villagers live there (Vikings Village fills its homes). Untuned.", new AcceptableValueRange<int>(1, 30)));
            AttackStanding = cfg.Bind(Section, "AttackStanding", -5,
                Admin("VS standing change when a player hits a trader, a settler of a new kind or a villager in a settlement (VS settlers keep VS's own amounts). Untuned.", new AcceptableValueRange<int>(-100, 0)));
            LootStanding = cfg.Bind(Section, "LootStanding", -10,
                Admin("VS standing change when a player takes items from a settlement's chest. Untuned.", new AcceptableValueRange<int>(-100, 0)));
            AttackVvReputation = cfg.Bind(Section, "AttackVikingsVillageReputation", 2,
                Admin("Vikings Village reputation a player loses for hitting a villager in a Vikings Village town. Untuned.", new AcceptableValueRange<int>(0, 100)));
            LootVvReputation = cfg.Bind(Section, "LootVikingsVillageReputation", 5,
                Admin("Vikings Village reputation a player loses for taking items from a Vikings Village town's chest or stockpile. Untuned.", new AcceptableValueRange<int>(0, 100)));
            ReportCooldownSeconds = cfg.Bind(Section, "ReportCooldownSeconds", 10f,
                Admin("Seconds between two counted raid reports of the same kind by the same player in the same place. Untuned.", new AcceptableValueRange<float>(0f, 600f)));
            // The minimum of 1 s means the head count never runs in the same instant as the death.
            CheckDelaySeconds = cfg.Bind(Section, "CheckDelaySeconds", 10f,
                Admin("Seconds after a death before the server counts the place's living people. Untuned.", new AcceptableValueRange<float>(1f, 120f)));
            RaidMemorySeconds = cfg.Bind(Section, "RaidMemorySeconds", 600f,
                Admin("A place emptied within this many seconds of a Bloodreaver kill goes to that raid's clan. Untuned.", new AcceptableValueRange<float>(0f, 7200f)));
            // RaidClient43b5.InPlace uses this radius. Reveals44 searches with its own fixed 48 m,
            // so changing this value does not move that search.
            PlaceRadius = cfg.Bind(Section, "PlaceRadius", 48f,
                Admin("Radius (m) of a settlement around its village heart for raids, the head count and returning people. Untuned.", new AcceptableValueRange<float>(16f, 120f)));
            // This is added to the fixed 60 m used in InPlace, giving 70 m by default.
            VvTownMargin = cfg.Bind(Section, "VikingsVillageTownMargin", 10f,
                Admin("Metres added to a Vikings Village town template's radius. Untuned.", new AcceptableValueRange<float>(0f, 60f)));
            PinRadius = cfg.Bind(Section, "PinRadius", 100f,
                Admin("A player within this many metres of a taken place gets its Bloodreaver camp pin. Untuned.", new AcceptableValueRange<float>(10f, 500f)));
        }
    }

    /// <summary>
    /// Client side of town raids: reports hits on settlers and villagers and emptied village chests to the server,
    /// and pins taken places on the map.
    /// </summary>
    internal static class RaidClient43b5
    {
        /// <summary>
        /// This is a fixed per-target client throttle, separate from the ReportCooldownSeconds
        /// entry.
        /// </summary>
        private const float HitReportCooldown = 5f;

        /// <summary>
        /// Maps a hit target's ZDOID to the Time.time of its last report.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> LastHitReport = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Maps a taken place's ZDOID to the camp pin added for it, so each place gets one pin and
        /// can later lose it.
        /// </summary>
        private static readonly Dictionary<ZDOID, Minimap.PinData> TakenPins = new Dictionary<ZDOID, Minimap.PinData>();
        private static readonly HashSet<int> ReportedPrefabs = new HashSet<int>();
        private static HashSet<int> Prefabs()
        {
            // Filled on first use with "VS_Trader" and the SettlerPrefabs entries from index 2 on;
            // entries 0 and 1 are left out. With five entries, indices 2 to 4 plus the trader give
            // up to four hashes. The trader is always added, so the set is never rebuilt.
            if (ReportedPrefabs.Count == 0)
            {
                ReportedPrefabs.Add("VS_Trader".GetStableHashCode());
                for (int i = 2; i < Places43b.SettlerPrefabs.Length; i++)
                {
                    ReportedPrefabs.Add(Places43b.SettlerPrefabs[i].GetStableHashCode());
                }
            }
            return ReportedPrefabs;
        }

        internal static void OnHit(Character target, HitData hit)
        {
            if (!Config43b5.On || target == null || hit == null
                || target.m_nview == null || !target.m_nview.IsValid()) { return; }
            ZDO zdo = target.m_nview.GetZDO();
            if (zdo == null) { return; }
            bool settler = Prefabs().Contains(zdo.GetPrefab());
            // Vikings Village is asked only about targets that are not tracked settlers.
            bool villager = !settler && Game.Villages.VvInterop.IsVillager(target);
            if (!settler && !villager) { return; }
            // Only a Player attacker with a valid net view is reported; hits by creatures or with
            // no attacker are ignored.
            var player = hit.GetAttacker() as Player;
            if (player == null || player.m_nview == null || !player.m_nview.IsValid()) { return; }

            ZDOID vid = zdo.m_uid;
            // The cooldown is per target, not per attacker. A hit at 100.0 is reported, one at
            // 103.0 is skipped, and one at 105.1 is reported again.
            if (LastHitReport.TryGetValue(vid, out float at) && Time.time - at < HitReportCooldown) { return; }
            // Clearing past 256 entries bounds the map, but it forgets every cooldown, so a target
            // hit just before may be reported again sooner.
            if (LastHitReport.Count > 256) { LastHitReport.Clear(); }
            LastHitReport[vid] = Time.time;
            // The package holds the kind (1 = hit), the target's id, the attacker's ZDO id and the
            // target's position.
            Game.VgNet.ToServer("VG_S43RaidReport",
                Game.VgNet.Pkg(1, vid, player.m_nview.GetZDO().m_uid,
                    target.transform.position));
        }

        internal static void Update()
        {
            // A new Minimap instance, as after loading a world, makes the stored pins meaningless,
            // so all tracking is cleared first.
            if (_minimap != Minimap.instance) { Reset(); _minimap = Minimap.instance; }
            Player me = Player.m_localPlayer;
            // With no local player or the feature off, a tracked chest is dropped without any
            // report.
            if (me == null || !Config43b5.On) { _open = null; return; }

            // The chest check runs every frame, while pins refresh only every two seconds.
            LootTick(me);
            if (Time.time >= _nextPinTick)
            {
                _nextPinTick = Time.time + 2f;
                PinTick(me);
            }
        }

        /// <summary>
        /// Counts items, not slots: a chest with stacks of 20 and 3 gives 23. A null container or
        /// inventory counts as 0.
        /// </summary>
        private static int Count(Container c)
        {
            Inventory inv = c == null ? null : c.GetInventory();
            if (inv == null) { return 0; }
            int sum = 0;
            foreach (ItemDrop.ItemData it in inv.GetAllItems()) { sum += it.m_stack; }
            return sum;
        }

        /// <summary>
        /// Is this chest inside a place: near a village heart, or inside a built Vikings Village town?
        /// </summary>
        private static bool InPlace(Vector3 pos)
        {
            // A place is either a village heart within PlaceRadius, or a built Vikings Village
            // site (state 1) within 60 m plus the margin, which is 70 m by default.
            if (VillageHeart.FindNearest(pos, Config43b5.PlaceRadius.Value) != null) { return true; }
            foreach (VgVillageSite41 site in VgVillageSite41.Live)
            {
                ZDO z = site == null ? null : site.Zdo;
                if (z == null || z.GetInt("vg_site_state", 0) != 1) { continue; }
                if (Vector3.Distance(site.transform.position, pos) <= 60f + Config43b5.VvTownMargin.Value) { return true; }
            }
            return false;
        }

        private static void LootTick(Player me)
        {
            InventoryGui gui = InventoryGui.instance;
            Container current = gui != null && gui.IsContainerOpen() ? gui.m_currentContainer : null;
            // Nothing happens while the same container, or none, stays open; work is done only
            // when it changes.
            if (current == _open) { return; }

            // When a tracked chest is closed or swapped, any net drop from its count at opening
            // sends one kind 2 report. For example, opened with 23 and closed with 18, it is
            // reported. Taking items and putting them back leaves the count equal and sends
            // nothing.
            if (_open != null && Count(_open) < _openCount)
            {
                Game.VgNet.ToServer("VG_S43RaidReport",
                    Game.VgNet.Pkg(2, _openId, me.m_nview.GetZDO().m_uid, _open.transform.position));
            }
            // Cleared before the new container is judged, so a chest that is not a village chest
            // ends up untracked.
            _open = null;

            if (current == null || current.m_nview == null || !current.m_nview.IsValid()) { return; }
            var piece = current.GetComponent<Piece>();
            long creator = piece == null ? 0L : piece.GetCreator();
            // A container without a Piece passes creator 0 to the village-chest test.
            if (!Takeover43b.IsVillageChest(creator, me.GetPlayerID(), InPlace(current.transform.position))) { return; }

            _open = current;
            _openId = current.m_nview.GetZDO().m_uid;
            // Snapshot taken at opening, compared when this chest stops being the open one.
            _openCount = Count(current);
        }

        /// <summary>
        /// Remembers which Minimap the pins in TakenPins belong to.
        /// </summary>
        private static Minimap _minimap;
        private static float _nextPinTick;
        private static Container _open;
        private static ZDOID _openId;
        private static int _openCount;

        private static void PinTick(Player me)
        {
            float radius = Config43b5.PinRadius.Value;
            // Shared by both loops, so a ZDO reached twice in one tick is handled once.
            var seen = new HashSet<ZDOID>();

            foreach (VillageHeart heart in VillageHeart.Instances)
            {
                ZNetView nv = heart == null ? null : heart.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) { continue; }
                // Hearts pass an empty name, so their town pins are neither removed nor restored.
                Pin(me, nv.GetZDO(), heart.transform.position, "", radius, seen);
            }
            foreach (VgVillageSite41 site in VgVillageSite41.Live)
            {
                ZDO z = site == null ? null : site.Zdo;
                // The same built-site test as InPlace.
                if (z == null || z.GetInt("vg_site_state", 0) != 1) { continue; }
                Pin(me, z, site.transform.position, z.GetString("vg_site_name", ""), radius, seen);
            }
        }

        /// <summary>
        /// Pins a taken place as a Bloodreaver camp; once it is freed, removes that pin and puts a named town back
        /// on the map under its own name.
        /// </summary>
        private static void Pin(Player me, ZDO zdo, Vector3 pos, string name, float radius,
            HashSet<ZDOID> seen)
        {
            // Places beyond the radius (100 m by default) are not updated, so their pins keep
            // their last state until the player comes back near.
            if (zdo == null || Minimap.instance == null || Vector3.Distance(me.transform.position, pos) > radius) { return; }
            ZDOID id = zdo.m_uid;
            if (!seen.Add(id)) { return; }

            bool taken = Takeover43b.StateOf(zdo.GetInt("vg_s43_place_state", 0)) == PlaceState43.TakenOver;
            // A pin is added only when the id is not yet tracked, and the center message is shown
            // with it. After a Reset, a nearby taken place is pinned and announced again.
            if (taken && !TakenPins.ContainsKey(id))
            {
                // For a named town, its Icon3 pins within 3 m are removed before the camp pin is
                // added.
                if (name.Length > 0) { RemoveTownPin(pos); }
                string text = Localization.instance == null ? ""
                    : Localization.instance.Localize("$vg_pin_p43b5_taken");
                // A named town's pin reads like "Name (taken text)", while a heart's pin shows the
                // taken text alone.
                if (name.Length > 0) { text = name + " (" + text + ")"; }
                TakenPins[id] = Minimap.instance.AddPin(pos, Minimap.PinType.Icon0, text, false, false, 0L, default);
                me.Message(MessageHud.MessageType.Center, "$vg_msg_p43b5_taken_seen");
            }
            else if (!taken && TakenPins.TryGetValue(id, out Minimap.PinData pin))
            {
                // Once freed, the id is dropped first, so if the place is taken again later it
                // gets a new pin.
                TakenPins.Remove(id);
                if (pin != null) { Minimap.instance.RemovePin(pin); }
                if (name.Length > 0)
                {
                    // Only named towns get their own pin back, under their name; hearts have none
                    // to restore.
                    Minimap.instance.DiscoverLocation(pos, Minimap.PinType.Icon3, name, false);
                }
            }
        }

        /// <summary>
        /// A taken town's own pin is replaced by the camp pin.
        /// </summary>
        private static void RemoveTownPin(Vector3 pos)
        {
            var pins = Minimap.instance.m_pins;
            if (pins == null) { return; }
            // Iterates over a copy, because RemovePin changes the list during the loop.
            foreach (Minimap.PinData pin in pins.ToArray())
            {
                if (pin.m_type == Minimap.PinType.Icon3 && Vector3.Distance(pin.m_pos, pos) < 3f)
                {
                    Minimap.instance.RemovePin(pin);
                }
            }
        }

        internal static void Reset()
        {
            // The prefab set is kept, and _openId and _openCount are left as they are; both are
            // only read while _open is set.
            LastHitReport.Clear();
            TakenPins.Clear();
            _open = null;
        }
    }
}
