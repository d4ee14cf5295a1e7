/*
 * Client side of caravans plus the admin config for mission boards and settlement traders.
 * CaravanClient43b3 throttles route requests and ambush reports for each settler before sending
 * them to the server through VgNet, and acts on a route reply by sending the named settler on its
 * way. It also finds the nearest fitting drop chest around a point and registers the drop chest
 * prefab once, as a clone of the wooden chest. Config43b3 binds admin-only entries, then turns
 * them into a fresh MissionSettings43 or a per-biome TradeStock43 that is cached until its config
 * text changes. Until Bind has run, Missions returns default settings and StockFor falls back to
 * Traders43b.Defaults.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements.Index44;
using ZaltaVel.Settlements.Net;
using ZaltaVel.Settlements.Npcs;

namespace ZaltaVel.Settlements.Part43b3
{
    static class CaravanClient43b3
    {
        /// <summary>
        /// Smallest gap between two route requests for the same settler.
        /// </summary>
        const float AskEverySeconds = 120f;
        /// <summary>
        /// Smallest gap between two ambush reports for the same settler.
        /// </summary>
        const float ReportEverySeconds = 10f;

        /// <summary>
        /// Per-settler ZDOID mapped to the Time.time before which it may not ask again.
        /// </summary>
        static readonly Dictionary<ZDOID, float> NextAsk = new Dictionary<ZDOID, float>();

        /// <summary>
        /// Sends the settler's ZDOID and home position to the server as "VG_CaravanRoute". It
        /// returns without sending when the settler has no valid view or its 120-second window is
        /// still open.
        /// </summary>
        internal static void AskRoute(SettlerWork work, Vector3 home)
        {
            var nv = work != null ? work.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return;
            var caller = nv.GetZDO().m_uid;
            // Example: an ask at time 100 stores 220, so a call at 150 returns here and a call at
            // 220 sends again.
            if (NextAsk.TryGetValue(caller, out var until) && Time.time < until) return;
            // The window is stored before the send, so a request the server never answers still
            // blocks a new ask for 120 seconds.
            NextAsk[caller] = Time.time + AskEverySeconds;
            // The clear runs after the insert, so it drops the entry just written too; those
            // settlers may then ask again at once.
            if (NextAsk.Count > 256) NextAsk.Clear();
            VgNet.ToServer("VG_CaravanRoute", VgNet.Pkg(caller, home));
        }

        /// <summary>
        /// Reads the reply in a fixed order (ZDOID, bool, Vector3, int), which has to match the
        /// order in which the server writes it.
        /// </summary>
        internal static void OnRouteReply(long sender, ZPackage pkg)
        {
            var caller = pkg.ReadZDOID();
            bool ok = pkg.ReadBool();
            var at = pkg.ReadVector3();
            var kind = (StopKind43)pkg.ReadInt();
            // A failed reply or a stop of kind None leaves the settler where it is.
            if (!ok || kind == StopKind43.None) return;
            // When this client has no loaded instance for that ZDOID, the reply is dropped.
            var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(caller) : null;
            var work = go != null ? go.GetComponent<SettlerWork>() : null;
            if (work != null) work.DepartTo(at, kind);
        }

        // The nearest usable caravan drop chest within reach that the items fit.
        internal static Container DropChestAround(Vector3 at, Func<Inventory, bool> fits, float reach = 8f)
        {
            // Starting bestD at reach rejects any chest that Near returns beyond reach.
            Container best = null;
            float bestD = reach;
            foreach (var c in SettlementIndex44.Near<Container>(SearchKind44.Container, at, reach, true))
            {
                // Only the clone that CreateDropChest registers counts; ordinary chests are
                // skipped.
                if (c == null || Utils.GetPrefabName(c.gameObject) != "VG_CaravanDropChest") continue;
                float d = Vector3.Distance(c.transform.position, at);
                // A chest at exactly the current best distance passes, so among equally near
                // chests the last one listed wins. The cheap distance test runs before the
                // usability and inventory checks.
                if (d > bestD || !SettlementNet43.ChestUsable(c)) continue;
                var inv = c.GetInventory();
                // A null fits accepts any chest that has an inventory.
                if (inv == null || (fits != null && !fits(inv))) continue;
                best = c; bestD = d;
            }
            return best;
        }

        // An ambusher's hit on a travelling settler on its road is reported to
        // the server, at most once per settler per ReportEverySeconds.
        static readonly Dictionary<ZDOID, float> NextReport = new Dictionary<ZDOID, float>();

        /// <summary>
        /// Each filter returns early, and only a hit that passes all of them is sent.
        /// </summary>
        internal static void ReportHit(Character target, HitData hit)
        {
            // Only settler prefabs are reported.
            if (target == null || hit == null || !Places43b.IsSettlerPrefab(Utils.GetPrefabName(target.gameObject))) return;
            var nv = target.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            var z = nv.GetZDO();
            int state = z.GetInt("vs_cstate", 0);
            // Only caravan states 1 and 2 go on; the same state is handed to Caravans43b.OnRoad.
            if (state != 1 && state != 2) return;
            var attacker = hit.GetAttacker();
            // Hits with no attacker and self-hits are ignored.
            if (attacker == null || attacker == target) return;
            var anz = attacker.GetComponent<ZNetView>();
            // The attacker's NPC kind is empty when it has no valid view, and IsAmbusher gets it
            // that way.
            var akind = anz != null && anz.IsValid() ? anz.GetZDO().GetString("vg_npc_kind", "") : "";
            if (!Caravans43b.IsAmbusher(attacker is Player, Utils.GetPrefabName(attacker.gameObject), akind)) return;
            var pos = target.transform.position;
            // The road runs from vg_s43_cfrom, else vs_home, to vs_cdest. A missing end falls back
            // to the settler's own position, which gives a distance of 0 to that end.
            var from = z.GetVec3("vg_s43_cfrom", z.GetVec3("vs_home", pos));
            var to = z.GetVec3("vs_cdest", pos);
            if (!Caravans43b.OnRoad(state,
                    Vector3.Distance(pos, from),
                    Vector3.Distance(pos, to)))
                return;
            // The throttle is keyed by the victim, not the attacker, so two ambushers hitting one
            // settler within 10 seconds produce one report naming the first attacker.
            if (NextReport.TryGetValue(z.m_uid, out var until) && Time.time < until) return;
            NextReport[z.m_uid] = Time.time + ReportEverySeconds;
            // As in AskRoute, the clear also drops the entry just written.
            if (NextReport.Count > 256) NextReport.Clear();
            // The payload is the victim's ZDOID followed by the attacker's ZDOID.
            VgNet.ToServer("VG_CaravanAmbush", VgNet.Pkg(z.m_uid, attacker.GetZDOID()));
        }

        // The caravan's drop chest: a clone of the wooden chest with its own
        // name that players cannot remove.
        internal static void CreateDropChest()
        {
            // The handler removes itself first, so this event calls it only once even when it
            // returns early below. If the module is inactive then, _created stays false but
            // nothing here subscribes it again.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= CreateDropChest;
            // _created blocks a second registration when the method is called again.
            if (_created || !SettlementsModule43.Active) return;
            _created = true;
            try
            {
                // The clone copies piece_chest_wood under the new prefab name; null means the
                // source prefab was not found.
                var prefab = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(
                    "VG_CaravanDropChest", "piece_chest_wood");
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("Could not create VG_CaravanDropChest: piece_chest_wood not found.");
                    return;
                }
                var chest = prefab.GetComponent<Container>();
                // The container and the build piece share one localization token, so the chest
                // shows the same name in both places.
                if (chest != null) chest.m_name = "$vg_piece_p43b3_drop_chest";
                var piece = prefab.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.m_name = "$vg_piece_p43b3_drop_chest";
                    piece.m_canBeRemoved = false;
                }
                // The clone only becomes a known prefab once it is added through PrefabManager
                // here.
                Jotunn.Managers.PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(prefab, false));
                Plugin.Log.LogInfo("P-VAMP-43b: VG_CaravanDropChest registered (<- piece_chest_wood).");
            }
            catch (Exception e)
            {
                // _created is already true, so a failed creation is not retried.
                Plugin.Log.LogError("Could not create VG_CaravanDropChest: " + e.Message);
            }
        }

        /// <summary>
        /// Clears both throttle maps so every settler may ask and report again at once; _created
        /// stays set, so the prefab is not created twice.
        /// </summary>
        internal static void Reset()
        {
            NextAsk.Clear();
            NextReport.Clear();
        }
        /// <summary>
        /// Set once the drop chest creation has started, whether or not it succeeded.
        /// </summary>
        static bool _created;
    }

    /// <summary>
    /// Holds the config entries and turns their text into mission and trade settings.
    /// </summary>
    internal static class Config43b3
    {
        internal const string MissionSection = "MissionBoards";
        internal const string TraderSection = "SettlementTraders";

        internal static ConfigEntry<string> Deliveries;
        internal static ConfigEntry<int> CampCoins;
        internal static ConfigEntry<int> CampStanding;
        internal static ConfigEntry<int> DeliveryStanding;
        internal static ConfigEntry<int> PersonalStanding;
        internal static ConfigEntry<int> HunterStanding;
        internal static ConfigEntry<int> HunterBoardDays;
        internal static ConfigEntry<float> CampChance;
        internal static ConfigEntry<float> CampRange;
        internal static ConfigEntry<float> PersonalShare;
        internal static ConfigEntry<float> TownRadius;
        internal static ConfigEntry<float> TotemMatch;
        internal static ConfigEntry<float> HunterRadius;

        const string StockText =
            "P-VAMP-43b: what the settlement trader in this biome sells and buys: "
            + "'Item:price:stack,... | Item:price,...' (sells before the bar, the price for the stack; "
            + "buys after it, the coins per piece). Vanilla prefab names.";

        /// <summary>
        /// Wraps a description in ConfigurationManagerAttributes with IsAdminOnly set, with an
        /// optional value range.
        /// </summary>
        static ConfigDescription Admin(string text, AcceptableValueBase range = null)
            => new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// All entries have to be bound here before Missions reads their values.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // Default reading: Wood:20:30 asks for 20 Wood and pays 30 coins. With PersonalShare
            // 0.5 the personal job asks for 10 and pays 15.
            Deliveries = cfg.Bind(MissionSection, "Deliveries",
                "Wood:20:30,Stone:15:30,CookedMeat:8:40,DeerHide:6:40,Honey:4:40,FishRaw:5:40",
                Admin("P-VAMP-43b: the goods a mission board may ask for, as Item:count:coins separated by commas "
                    + "(vanilla prefab names). The personal job asks for the PersonalShare of the count and pays that share of the coins."));
            CampCoins = cfg.Bind(MissionSection, "TotemCoins", 150,
                Admin("Coins for the shared job 'break the war totem of a camp'.",
                    new AcceptableValueRange<int>(0, 100_000)));
            CampStanding = cfg.Bind(MissionSection, "TotemStanding", 15,
                Admin("Village standing for the shared totem job (VS places only; Vikings Village towns pay coins only).",
                    new AcceptableValueRange<int>(0, 100)));
            DeliveryStanding = cfg.Bind(MissionSection, "DeliveryStanding", 5,
                Admin("Village standing for the shared delivery job (VS places only).",
                    new AcceptableValueRange<int>(0, 100)));
            PersonalStanding = cfg.Bind(MissionSection, "PersonalStanding", 2,
                Admin("Village standing for a personal job (VS places only).",
                    new AcceptableValueRange<int>(0, 100)));
            CampChance = cfg.Bind(MissionSection, "TotemChance", 0.5f,
                Admin("Chance that a job asks for a camp's war totem when an unbroken camp is within TotemRange; "
                    + "otherwise a delivery.", new AcceptableValueRange<float>(0f, 1f)));
            CampRange = cfg.Bind(MissionSection, "TotemRange", 1500f,
                Admin("Farthest camp (metres from the board) a totem job may name.",
                    new AcceptableValueRange<float>(100f, 10_000f)));
            PersonalShare = cfg.Bind(MissionSection, "PersonalShare", 0.5f,
                Admin("The personal job's size compared with the shared job (goods asked, rounded up; "
                    + "coins paid, rounded down).", new AcceptableValueRange<float>(0.05f, 1f)));
            TownRadius = cfg.Bind(MissionSection, "TownRadius", 80f,
                Admin("A mission board within this many metres of a Vikings Village town site belongs to that town "
                    + "(coins only).", new AcceptableValueRange<float>(20f, 300f)));
            TotemMatch = cfg.Bind(MissionSection, "TotemMatchRadius", 40f,
                Admin("A broken war totem this close (metres) to a job's camp finishes the job.",
                    new AcceptableValueRange<float>(5f, 200f)));
            HunterStanding = cfg.Bind(MissionSection, "HunterBountyStanding", 10,
                Admin("A hunter paid a vampire bounty gains this much standing with the village that posted it: "
                    + "the VS place whose mission board they read last, else the nearest VS place. 0 = none.",
                    new AcceptableValueRange<int>(0, 100)));
            HunterBoardDays = cfg.Bind(MissionSection, "HunterBoardDays", 3,
                Admin("In-game days the board a hunter read counts as the place that posted the bounty.",
                    new AcceptableValueRange<int>(0, 100)));
            HunterRadius = cfg.Bind(MissionSection, "HunterBountyRadius", 300f,
                Admin("Without a board read: the nearest VS place within this many metres of the hunter when paid.",
                    new AcceptableValueRange<float>(0f, 5000f)));
            // StockFor indexes this array by the TradeBiome43 value cast to int, so the slot order
            // here has to agree with that enum.
            Stock[0] = cfg.Bind(TraderSection, "MeadowsStock",
                "Honey:20:5,Flint:10:5,DeerHide:15:5,Resin:8:10,FishRaw:25:3,Bread:60:3,MeadHealthMinor:50:1,"
                + "Raspberry:6:10,QueensJam:40:2,ArrowFlint:2:20 | Wood:1,Stone:1,RawMeat:3,NeckTail:3,LeatherScraps:2,"
                + "Feathers:2,Raspberry:1,Dandelion:1,Mushroom:2", Admin(StockText));
            Stock[1] = cfg.Bind(TraderSection, "BlackForestStock",
                "Blueberries:6:10,MushroomYellow:15:3,CarrotSeeds:20:5,Carrot:15:3,Thistle:12:3,Copper:60:2,Tin:40:2,"
                + "Bronze:90:1,TrollHide:60:1,MeadStaminaMinor:50:1,CarrotSoup:40:2,ArrowBronze:3:20 | RoundLog:2,"
                + "CopperOre:6,TinOre:5,GreydwarfEye:2,BoneFragments:1,SurtlingCore:15,AncientSeed:20,TrollHide:20,"
                + "Blueberries:1,Thistle:2", Admin(StockText));
            Stock[2] = cfg.Bind(TraderSection, "PlainsStock",
                "Barley:15:5,Flax:15:5,BarleyFlour:30:3,LinenThread:40:3,Cloudberry:8:10,Needle:15:5,LoxPelt:60:1,"
                + "Tar:30:3,BlackMetal:150:1,Bread:60:3,LoxPie:80:1,FishWraps:60:2,MeadTasty:40:1,ArrowNeedle:4:20 | "
                + "BlackMetalScrap:10,Needle:3,LoxPelt:15,LoxMeat:6,Barley:2,Flax:2,Cloudberry:2,Tar:5,GoblinTotem:20", Admin(StockText));
            Stock[3] = cfg.Bind(TraderSection, "SwampStock",
                "TurnipSeeds:20:5,Turnip:20:3,Ooze:10:5,Guck:15:3,Entrails:8:5,Bloodbag:20:3,ElderBark:6:10,Chain:80:1,"
                + "Iron:120:1,Sausages:50:2,TurnipStew:45:2,MeadPoisonResist:60:1,ArrowIron:4:20 | IronScrap:8,"
                + "WitheredBone:6,Ooze:2,Bloodbag:4,Entrails:2,Guck:3,ElderBark:1,Chain:20,Root:4", Admin(StockText));
            Stock[4] = cfg.Bind(TraderSection, "MountainStock",
                "OnionSeeds:25:5,Onion:20:3,Obsidian:20:5,WolfPelt:40:2,WolfFang:25:3,FreezeGland:30:3,Silver:150:1,"
                + "WolfMeatSkewer:50:2,OnionSoup:45:2,MeadFrostResist:60:1,ArrowObsidian:4:20 | SilverOre:10,Obsidian:3,"
                + "WolfPelt:10,WolfFang:5,WolfMeat:4,FreezeGland:6,Crystal:15,DragonTear:50", Admin(StockText));
            Stock[5] = cfg.Bind(TraderSection, "MistlandsStock",
                "Sap:20:3,Softtissue:30:3,Carapace:40:3,Eitr:80:1,MushroomJotunPuffs:25:3,MushroomMagecap:25:3,"
                + "RoyalJelly:30:3,BlackMarble:20:5,YggdrasilWood:10:10,MeatPlatter:90:1,MeadEitrMinor:80:1,ArrowCarapace:5:20 | "
                + "Sap:5,Softtissue:6,Carapace:8,BugMeat:4,GiantBloodSack:5,Mandible:6,BlackCore:30,ScaleHide:10,"
                + "YggdrasilWood:2,BlackMarble:3,MushroomJotunPuffs:4,MushroomMagecap:4,RoyalJelly:5", Admin(StockText));
        }

        /// <summary>
        /// Builds new settings on each call and parses Deliveries again each time.
        /// </summary>
        internal static MissionSettings43 Missions()
        {
            var s = new MissionSettings43();
            if (Deliveries == null) return s;
            var bad = new List<string>();
            var list = Missions43b.ParseDeliveries(Deliveries.Value, bad);
            // Entries that fail to parse are named in a warning and left out; the rest still
            // apply.
            if (bad.Count > 0) Plugin.Log.LogWarning("[" + MissionSection + "] Deliveries: skipped " + string.Join(", ", bad));
            // When no entry parses, the default Deliveries of MissionSettings43 stay in place.
            if (list.Count > 0) s.Deliveries = list;
            s.CampCoins = CampCoins.Value;
            s.CampStanding = CampStanding.Value;
            s.DeliveryStanding = DeliveryStanding.Value;
            s.PersonalStanding = PersonalStanding.Value;
            s.CampChance = CampChance.Value;
            s.CampRange = CampRange.Value;
            s.PersonalShare = PersonalShare.Value;
            return s;
        }

        /// <summary>
        /// Six slots, one per trade biome, each filled by Bind.
        /// </summary>
        internal static readonly ConfigEntry<string>[] Stock = new ConfigEntry<string>[6];
        /// <summary>
        /// Parsed stock cache per slot, kept together with the text it came from in _stockText.
        /// </summary>
        static readonly TradeStock43[] _stock = new TradeStock43[6];
        static readonly string[] _stockText = new string[6];

        /// <summary>
        /// Example: the first call for a biome parses and caches its text. Later calls with the
        /// same text return the same object, and edited text is parsed again. Parse warnings are
        /// logged only when parsing runs, not on cache hits.
        /// </summary>
        internal static TradeStock43 StockFor(TradeBiome43 biome)
        {
            var i = (int)biome;
            // Before Bind, or for an unbound slot, the built-in default text is used.
            var text = Stock[i]?.Value ?? Traders43b.Defaults[i];
            if (_stock[i] != null && _stockText[i] == text) return _stock[i];
            var bad = new List<string>();
            _stock[i] = Traders43b.Parse(text, bad);
            _stockText[i] = text;
            if (bad.Count > 0) Plugin.Log.LogWarning("[" + TraderSection + "] " + Traders43b.ConfigKeys[i] + ": skipped " + string.Join(", ", bad));
            return _stock[i];
        }
    }
}
