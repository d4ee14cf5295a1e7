/*
 * Keeps a client copy of the server's betrayal book and uses it, with an NPC's stored bloodline,
 * to decide whether that NPC hunts a player. It also passes camp raid calls through to the server
 * code and binds this part's admin-only settings. Its per-frame update sweeps captives; once a
 * second it either clears this part's state, when no network instance exists, or re-hooks the
 * server kill handler and runs the server tick on the server. The reveal helpers map a position to
 * a place key through the nearest village heart within 48 m, and answer shunning and settler
 * hostility from that key.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using ZaltaVel.Game;
using ZaltaVel.Game.Feed;
using ZaltaVel.Game.Raids;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements.Npcs;
using static ZaltaVel.Logic.Settlements43.Camps43b;
namespace ZaltaVel.Settlements.Part43b4
{
    /// <summary>
    /// Client mirror of the server's betrayal book: Hunts tells whether a Bloodreaver hunts a vampire that has
    /// betrayed its clan.
    /// </summary>
    internal static class Betrayals43b4
    {
        /// <summary>
        /// Starts empty, so Count is 0 and Hunts answers false until OnList or Set supplies a book.
        /// </summary>
        private static BetrayalBook _book = new BetrayalBook();

        internal static int Count { get { return _book.Count; } }

        /// <summary>
        /// Mirror of the server's book (server-authoritative, host included).
        /// </summary>
        internal static void OnList(long sender, ZPackage pkg)
        {
            // The whole book is replaced by the one parsed from a single string, so entries are
            // never merged with earlier ones.
            _book = BetrayalBook.Parse(pkg.ReadString());
        }

        /// <summary>
        /// Replaces the book; null leaves it empty.
        /// </summary>
        internal static void Set(BetrayalBook book)
        {
            // Null becomes a fresh empty book, so _book is never null; Count, Has and Hunts rely
            // on that.
            _book = book ?? new BetrayalBook();
        }

        internal static bool Has(long playerId, string clan)
        {
            return _book.Has(playerId, clan);
        }

        /// <summary>
        /// True when npc's bloodline clan hunts player as a betrayer.
        /// </summary>
        internal static bool Hunts(Character npc, Character player)
        {
            // An empty book lets no one be hunted, so the ZDO read is skipped. A target that is
            // not a Player, such as another creature, is never hunted.
            if (_book.Count == 0 || npc == null || !(player is Player pl)) { return false; }
            // Any exception while reading the NPC's data gives false, so a failed read never makes
            // an NPC hunt.
            try
            {
                // A missing or invalid net view yields no ZDO, and then the empty string is used
                // as the bloodline.
                ZDO zdo = npc.m_nview != null && npc.m_nview.IsValid() ? npc.m_nview.GetZDO() : null;
                string bloodline = zdo == null ? "" : zdo.GetString("vg_npc_bloodline", "");
                // The same bloodline is both the clan asked about in the book and the clan passed
                // to HuntsBetrayer, together with whether the player is a vampire.
                return Camps43b.HuntsBetrayer(bloodline, VgState.IsVampire(pl), _book.Has(pl.GetPlayerID(), bloodline));
            }
            catch { return false; }
        }

        /// <summary>
        /// Module43b4.Update calls this once a second while no network instance exists.
        /// </summary>
        internal static void Reset() { _book = new BetrayalBook(); }
    }

    /// <summary>
    /// Thin wrappers over the server's camp raid hooks.
    /// </summary>
    internal static class Raids43b4
    {
        internal static CampPick43b4 CampFor(string kind, Vector3 anchor)
        {
            return Game.VgServer.CampFor43b4(kind, anchor);
        }

        internal static bool SeerHolds(string kind, RaidTarget t, string baseKey)
        {
            return Game.VgServer.SeerHolds43b4(kind, t, baseKey);
        }

        internal static void AfterStart(RaidInstance raid, CampPick43b4 camp)
        {
            Game.VgServer.AfterRaidStart43b4(raid, camp);
        }
    }

    internal static class Module43b4
    {
        /// <summary>
        /// Every entry below uses this section except BetrayalForgiveDays, which is bound under
        /// "Settlements".
        /// </summary>
        internal const string Section = "SettlementRaids";

        internal static ConfigEntry<float> CampRaidMaxDistance;
        internal static ConfigEntry<float> SeerWarningRadius;
        internal static ConfigEntry<bool> BetrayalEnabled;
        internal static ConfigEntry<bool> HoldCaptivesAtCamp;
        internal static ConfigEntry<int> BetrayalForgiveDays;
        internal static ConfigEntry<int> CampGuards;
        internal static ConfigEntry<float> CampGuardRespawnMinutes;

        /// <summary>
        /// A Time.time deadline. It starts at 0, so the first Update runs the once-a-second part at
        /// once.
        /// </summary>
        private static float _nextServerTick;

        /// <summary>
        /// Marks every description as admin-only; the range is optional, and the two bool entries
        /// bind without one.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(ConfigFile cfg)
        {
            CampRaidMaxDistance = cfg.Bind(Section, "CampRaidMaxDistance", 3000f,
                Admin("A Bloodreaver raid comes from the nearest Bloodreaver camp within this many metres of its " +
                      "target: the pack belongs to the camp's clan and comes in on the camp's side. 0 = never " +
                      "(a random side and clan, as before).",
                    new AcceptableValueRange<float>(0f, 20000f)));
            SeerWarningRadius = cfg.Bind(Section, "SeerWarningRadius", 60f,
                Admin("Players this near a settlement (and its owner, wherever they are) get the seer's warning when a Bloodreaver raid will come the next night.",
                    new AcceptableValueRange<float>(0f, 500f)));
            BetrayalEnabled = cfg.Bind(Section, "BetrayalEnabled", true,
                Admin("A vampire who frees a captive from a camp of its own clan (or frees a place its clan took) " +
                      "has betrayed the clan: that clan's Bloodreavers attack it on sight until it is forgiven " +
                      "([Settlements] BetrayalForgiveDays, or vg settlement pardon <player>)."));
            HoldCaptivesAtCamp = cfg.Bind(Section, "HoldCaptivesAtCamp", true,
                Admin("An abducted settler stands at the Bloodreaver camp while held (it can be fed on; if it dies there it is lost). Off = held unseen, as in Viking Settlements."));
            BetrayalForgiveDays = cfg.Bind("Settlements", "BetrayalForgiveDays", 10,
                Admin("A vampire's betrayal of a Bloodreaver clan is forgotten after this many in-game days " +
                      "(counted from the day it happened); then that clan's Bloodreavers stop hunting it for it. " +
                      "0 = never forgotten (only vg settlement pardon <player> clears it).",
                    new AcceptableValueRange<int>(0, 1000)));
            CampGuards = cfg.Bind(Section, "CampGuards", 4,
                Admin("Bloodreaver guards of the camp's clan holding each Bloodreaver camp while its war totem stands (they come when a player is within 300 m; they leave when the totem breaks). 0 = no guards.",
                    new AcceptableValueRange<int>(0, 20)));
            CampGuardRespawnMinutes = cfg.Bind(Section, "CampGuardRespawnMinutes", 30f,
                Admin("Real minutes before killed camp guards are replaced while the totem stands (0 = never).",
                    new AcceptableValueRange<float>(0f, 1440f)));
        }

        internal static void Install()
        {
            // Removing first keeps at most one subscription of this handler even if Install runs
            // twice, because removing a handler that is absent does nothing.
            FeedHooks.OnVictimKilledServer -= Game.VgServer.OnVictimKilled43b4;
            FeedHooks.OnVictimKilledServer += Game.VgServer.OnVictimKilled43b4;
        }

        /// <summary>
        /// Sweeps captives every frame; once a second resets on leaving the world, rehooks the kill event and runs
        /// the server tick.
        /// </summary>
        internal static void Update()
        {
            // This runs every frame, before the throttle, and even when no world is loaded.
            Settlers43b4.SweepCaptives();
            if (Time.time < _nextServerTick) { return; }
            // For example, a pass at Time.time 10.3 sets the next one to 11.3, and every frame in
            // between returns above.
            _nextServerTick = Time.time + 1f;
            // With no network instance, the settlers, the betrayal book and the server state of
            // this part are all cleared. While out of a world this repeats each second.
            if (ZNet.instance == null)
            {
                Settlers43b4.Reset();
                Betrayals43b4.Reset();
                Game.VgServer.Reset43b4();
                return;
            }
            // Repeating the remove-then-add once a second restores the subscription if it was
            // lost, and never doubles it.
            FeedHooks.OnVictimKilledServer -= Game.VgServer.OnVictimKilled43b4;
            FeedHooks.OnVictimKilledServer += Game.VgServer.OnVictimKilled43b4;
            if (ZNet.instance.IsServer())
            {
                // The tick runs only on the server, the host included. A throw is logged by
                // message only, and the tick is tried again a second later.
                try { Game.VgServer.Tick43b4(); }
                catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-43b part 4 server tick: " + e.Message); }
            }
        }

        /// <summary>
        /// This part never blocks damage.
        /// </summary>
        internal static bool AllowDamage(Character target, HitData hit)
        {
            return true;
        }

        internal static readonly Type[] Patches =
        {
            typeof(CaptiveAIPatch),
            typeof(CaptiveEnemyPatch),
            typeof(SettlerHoverPatch),
            typeof(PersonDeathPatch),
            typeof(Raids.TotemDamagePatch),
            typeof(RevealHostilityPatch44),
        };
    }

    /// <summary>
    /// P-VAMP-44 "the covert reveal": the hostility answers for vampires at places and their settlers.
    /// </summary>
    internal static class Reveals44
    {
        /// <summary>
        /// The place key of a position: the nearest village heart within 48 m; 0 = none.
        /// </summary>
        internal static long PlaceKeyAt(Vector3 pos, out Vector3 heart)
        {
            // The out parameter must be set on every path, including when no heart is found.
            heart = Vector3.zero;
            VillageHeart vh = VillageHeart.FindNearest(pos, 48f);
            if (vh == null) { return 0L; }
            heart = vh.transform.position;
            // The key comes from the heart's x and z only, so height plays no part.
            return SettlerRules43b.HeartKey(heart.x, heart.z);
        }

        /// <summary>
        /// Whether the local player is shunned at a position, by whether it is a vampire and revealed to the place.
        /// </summary>
        internal static bool LocalShunnedAt(Vector3 pos)
        {
            Player me = Player.m_localPlayer;
            // These checks come before the heart search. A missing local player, an inactive
            // module or a player with no reveal anywhere means not shunned.
            if (me == null || !SettlementsModule43.Active
                || !Game.Villages.VillageClient.HasAnyReveal(me)) { return false; }
            long key = PlaceKeyAt(pos, out _);
            // Key 0 means no village heart within 48 m, so the player is not shunned there.
            return key != 0L && Answers44.Shunned(Game.VgState.IsVampire(me), Game.Villages.VillageClient.IsRevealedTo(me, key));
        }

        /// <summary>
        /// Whether a settler at a place is hostile to player, from the place's Reveal answers.
        /// </summary>
        internal static bool Hostile(Character settler, Player player)
        {
            if (settler == null || player == null) { return false; }
            ZNetView nv = settler.m_nview;
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            // Only ZDOs whose prefab hash is a person are considered, so every other character is
            // never hostile.
            if (zdo == null || !Settlers43b4.IsPersonHash(zdo.GetPrefab())) { return false; }
            Vector3 sp = settler.transform.position;
            // The settler's own position picks the place. The heart found is used below for both
            // flat distances.
            long key = PlaceKeyAt(sp, out Vector3 heart);
            if (key == 0L) { return false; }
            Vector3 pp = player.transform.position;
            // Both flat distances are measured from the heart and passed with the same fixed 48 m
            // radius that PlaceKeyAt searches with.
            return Answers44.SettlerHostile(true,
                Game.Villages.VillageClient.IsRevealedTo(player, key), true,
                Settlers43b4.StateOf(zdo), Settlers43b4.IsCaptiveZdo(zdo),
                zdo.GetLong("vs_recruiter", 0L), player.GetPlayerID(),
                SettlementServer43.Flat(sp.x, sp.z, heart.x, heart.z),
                SettlementServer43.Flat(pp.x, pp.z, heart.x, heart.z), 48f);
        }
    }
}
