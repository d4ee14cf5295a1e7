/*
 * Runs a blood tribute feature: it binds admin-only settings, runs a server-side tick, and patches
 * the client so that a flagged container acts as a tribute chest. A container counts as a tribute
 * chest only when the settlement module is active and the container's ZDO has the chest flag set.
 * For such a chest, the interact patch sends a take request instead of opening the container, and
 * the crosshair patch shows the holding clan and the vial count. The server's answer, an item name
 * and an amount, is added to the local inventory or dropped at the player's feet. Separately, a
 * death prefix on the owning machine reports flagged overseers to the server with their killer.
 */
using System;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village54;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.Npcs;

namespace ZaltaVel.Game.Village54
{
    /// <summary>P-VAMP-54 module 4: the blood tribute payment and its payee.
    ///   A placed tribute chest sits in a taken settlement; its captives
    ///   pay blood vials into it each night. Interaction empties the chest
    ///   into the taker's inventory only when the taker is a vampire of the
    ///   holding clan. The patches stay off without the settlement
    ///   module.</summary>
    internal static class Module54_4
    {
        /// <summary>
        /// Config section name shared by every entry bound in Bind.
        /// </summary>
        internal const string Section = "BloodTribute";

        /// <summary>
        /// These stay null until Bind runs, and each property below then falls back to the same
        /// default that Bind declares, so reads made before binding behave as the defaults.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _captives;
        private static ConfigEntry<int> _overseers;
        private static ConfigEntry<int> _vialsPerCaptive;
        private static ConfigEntry<int> _chestMax;
        private static ConfigEntry<float> _tickSeconds;
        private static ConfigEntry<string> _item;

        internal static bool On
        {
            // An unbound setting counts as enabled.
            get { return _enabled == null || _enabled.Value; }
        }

        internal static int Captives
        {
            get { return _captives == null ? 3 : _captives.Value; }
        }

        internal static int Overseers
        {
            get { return _overseers == null ? 2 : _overseers.Value; }
        }

        internal static int VialsPerCaptive
        {
            get { return _vialsPerCaptive == null ? 1 : _vialsPerCaptive.Value; }
        }

        internal static int ChestMax
        {
            get { return _chestMax == null ? 30 : _chestMax.Value; }
        }

        internal static float TickSeconds
        {
            get { return _tickSeconds == null ? 30f : _tickSeconds.Value; }
        }

        internal static string Item
        {
            // A blank or whitespace-only value falls back to the default prefab name; any other
            // value is trimmed, so stray spaces around a name do not break the prefab lookup.
            get { return _item == null || string.IsNullOrWhiteSpace(_item.Value) ? "Bloodbag" : _item.Value.Trim(); }
        }

        /// <summary>
        /// Marks the entry admin-only through the configuration manager attributes; the range is
        /// optional and stays null for the item name.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(ConfigFile cfg)
        {
            _enabled = cfg.Bind(Section, "Enabled", true, Admin("P-VAMP-54: a settlement taken by Bloodreavers keeps captive settlers under Bloodreaver overseers; each night they pay blood vials into a tribute chest that only vampires of the holding clan may take. Killing every overseer (or breaking the war totem) frees the place."));
            // The range arguments bound each numeric value as BepInEx applies it, so the
            // properties above do no clamping of their own, e.g. Captives stays within 0 to 12.
            _captives = cfg.Bind(Section, "Captives", 3, Admin("P-VAMP-54: settlers kept as captives at a taken settlement (survivors first, the rest flee; the Bloodreavers bring the shortfall). Untuned.", new AcceptableValueRange<int>(0, 12)));
            _overseers = cfg.Bind(Section, "Overseers", 2, Admin("P-VAMP-54: how many of a taken settlement's guards ([SettlementTakeovers] GuardCount) are overseers; killing all of them frees the place (0 = only the totem frees it). Untuned.", new AcceptableValueRange<int>(0, 20)));
            _vialsPerCaptive = cfg.Bind(Section, "VialsPerCaptive", 1, Admin("P-VAMP-54: blood vials each living captive pays per night. Untuned.", new AcceptableValueRange<int>(0, 20)));
            _chestMax = cfg.Bind(Section, "ChestMax", 30, Admin("P-VAMP-54: the most vials the tribute chest holds; nights paid while it is full are lost. Untuned.", new AcceptableValueRange<int>(1, 500)));
            _tickSeconds = cfg.Bind(Section, "TickSeconds", 30f, Admin("P-VAMP-54: seconds between two looks at a taken settlement near a player (ten times slower within the slow range, none farther; missed nights are paid at the next look). Untuned.", new AcceptableValueRange<float>(5f, 600f)));
            _item = cfg.Bind(Section, "Item", "Bloodbag", Admin("P-VAMP-54: the item prefab paid as blood tribute (Vampirizm's blood vial). Untuned."));
        }

        /// <summary>
        /// Only the server runs the tribute tick. An exception is logged as a warning instead of
        /// escaping, so one failed tick does not break the caller.
        /// </summary>
        internal static void Update()
        {
            try
            {
                if (ZNet.instance != null && ZNet.instance.IsServer()) VgServer.Tick54_4();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Blood tribute: " + e.Message); }
        }

        /// <summary>
        /// Stable hashes give the same key on every machine, so client and server read the same
        /// chest flag, vial count, clan and overseer flag from a ZDO. OverseerHash is internal
        /// because the death patch reads it.
        /// </summary>
        private static readonly int ChestHash = "vg_l544_chest".GetStableHashCode();
        private static readonly int VialsHash = "vg_l544_vials".GetStableHashCode();
        private static readonly int ClanHash = "vg_s43_clan".GetStableHashCode();
        internal static readonly int OverseerHash = "vg_l544_overseer".GetStableHashCode();

        /// <summary>The tribute chest a component belongs to (null when
        ///   it is none, or the settlement module is off).</summary>
        internal static ZDO TributeChest(GameObject go)
        {
            // Walks up from the hovered or interacted object to its Container, so a hit on a child
            // collider still finds the chest.
            if (go == null || !SettlementsModule43.Active) return null;
            Container container = go.GetComponentInParent<Container>();
            ZNetView nview = container != null ? container.m_nview : null;
            if (nview == null || !nview.IsValid()) return null;
            ZDO zdo = nview.GetZDO();
            // An ordinary container returns null; only a ZDO with the chest flag set counts.
            if (zdo == null || !zdo.GetBool(ChestHash, false)) return null;
            return zdo;
        }

        /// <summary>The chest with how much it holds, as the hover names it.</summary>
        internal static string HoverText(ZDO z)
        {
            string clan = z.GetString(ClanHash, "");
            int vials = z.GetInt(VialsHash, 0);
            // The localized string is rebuilt only when the clan or the vial count differs from
            // the last call. The cache holds a single entry, so looking between two chests with
            // different values rebuilds it on each switch.
            if (_hoverText == null || clan != _hoverClan || vials != _hoverVials)
            {
                _hoverClan = clan;
                _hoverVials = vials;
                _hoverText = VgText.L("$vg_l544_hover", VampireClans24.DisplayToken(clan), vials);
            }
            return _hoverText;
        }

        private static string _hoverClan;
        /// <summary>
        /// The starting value of -1, together with a null text, forces a build on the first call,
        /// since no real count is negative.
        /// </summary>
        private static int _hoverVials = -1;
        private static string _hoverText;

        /// <summary>P-VAMP-54 module 4 patches.</summary>
        internal static readonly Type[] Patches =
        {
            typeof(TributeChestInteractPatch54_4),
            typeof(TributeChestHoverPatch54_4),
            typeof(OverseerDeathPatch54_4),
        };
    }

    /// <summary>The tribute chest's client: interacting asks the server
    ///   for what the chest holds (the server checks the clan rule), and
    ///   the reply lands in the inventory.</summary>
    internal static class TributeClient54_4
    {
        private static float _nextAsk;

        internal static void Ask(ZDOID chest)
        {
            // Limits requests to one per second of game time. A missing chest id returns before
            // the timer is set, so it does not use up the next request.
            if (Time.time < _nextAsk || chest.IsNone()) return;
            _nextAsk = Time.time + 1f;
            // Only the chest's ZDO id is sent; whatever the chest pays comes back later, not from
            // this call.
            VgNet.ToServer("VG_L544TributeTake", VgNet.Pkg(chest));
        }

        /// <summary>The server's reply: the chest's vials land in the
        ///   taker's inventory (dropped at the feet when they do not fit).
        ///   An amount of zero gives nothing.</summary>
        internal static void OnGive(long sender, ZPackage pkg)
        {
            string item = pkg.ReadString();
            // The amount is clamped to 0..999, so a negative value becomes 0 and 1500 becomes 999.
            int amount = Math.Max(0, Math.Min(pkg.ReadInt(), 999));
            Player player = Player.m_localPlayer;
            if (player == null || amount <= 0 || ObjectDB.instance == null) return;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            // A prefab name unknown to this client is logged, and nothing is given or dropped.
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Blood tribute: no item prefab " + item + " on this client.");
                return;
            }
            Inventory inventory = player.GetInventory();
            // The whole amount is added in one call only when it all fits. If CanAddItem fails or
            // AddItem returns null, the full amount goes to the drop helper at the player's
            // position instead.
            if (inventory != null && inventory.CanAddItem(prefab, amount)
                && inventory.AddItem(item, amount, 1, 0, player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1), false) != null) return;
            ZaltaVel.Game.Admin26.AdminClient26.Drop(prefab, amount, player);
        }
    }

    /// <summary>Interacting with a tribute chest asks for its contents
    ///   instead of opening the container UI; holding Use keeps the
    ///   chest shut.</summary>
    [HarmonyPatch(typeof(Player), "Interact")]
    internal static class TributeChestInteractPatch54_4
    {
        /// <summary>
        /// Returning false makes Harmony skip this patch entirely while the settlement module is
        /// inactive.
        /// </summary>
        private static bool Prepare() { return SettlementsModule43.Active; }

        private static bool Prefix(Player __instance, GameObject go, bool hold)
        {
            // Only the local player's interactions are redirected; other Player instances run the
            // original method.
            if (__instance != Player.m_localPlayer) return true;
            try
            {
                ZDO chest = Module54_4.TributeChest(go);
                if (chest == null) return true;
                // A held Use press sends nothing but still returns false, so a tribute chest never
                // opens its container UI.
                if (!hold) TributeClient54_4.Ask(chest.m_uid);
                return false;
            }
            catch (Exception e) { Plugin.Log.LogDebug("Tribute chest: " + e.Message); }
            // After an exception the original Interact runs, so a failure falls back to ordinary
            // container behaviour.
            return true;
        }
    }

    /// <summary>A tribute chest's look-at hover names what it holds.</summary>
    [HarmonyPatch(typeof(global::Hud), "UpdateCrosshair")]
    internal static class TributeChestHoverPatch54_4
    {
        private static bool Prepare() { return SettlementsModule43.Active; }

        private static void Postfix(global::Hud __instance, Player player)
        {
            // This runs after the HUD has set its hover name, so the tribute text replaces
            // whatever the container hover produced.
            if (player == null || player != Player.m_localPlayer || __instance.m_hoverName == null) return;
            try
            {
                ZDO chest = Module54_4.TributeChest(player.GetHoverObject());
                if (chest == null) return;
                string text = Module54_4.HoverText(chest);
                // The text is assigned only on change, so the UI label is not rewritten every
                // frame.
                if (__instance.m_hoverName.text != text) __instance.m_hoverName.text = text;
            }
            catch { }
        }
    }

    /// <summary>Telling the server an overseer died, on the overseer's
    ///   owner's machine, with the killer when known.</summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class OverseerDeathPatch54_4
    {
        private static void Prefix(Character __instance)
        {
            try
            {
                // This patch has no Prepare, so the module check happens here on each death;
                // players are never reported.
                if (__instance == null || __instance is Player || !SettlementsModule43.Active) return;
                ZNetView nview = __instance.m_nview;
                // Only the machine owning the character sends the report, so other clients that
                // see the same death send nothing.
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                ZDO zdo = nview.GetZDO();
                if (zdo == null || !zdo.GetBool(Module54_4.OverseerHash, false)) return;
                Character killer = null;
                // The attacker lookup is guarded on its own, so a failure there still lets the
                // report go out, with no killer.
                try { killer = __instance.m_lastHit?.GetAttacker(); }
                catch { killer = null; }
                // An unknown killer is sent as ZDOID.None.
                VgNet.ToServer("VG_L544OverseerDied", VgNet.Pkg(zdo.m_uid,
                    killer != null ? killer.GetZDOID() : ZDOID.None));
            }
            catch (Exception e) { Plugin.Log.LogDebug("Overseer death report skipped: " + e.Message); }
        }
    }
}
