/*
 * Runs the sea-altar summon handshake across client, server and altar owner. BeforeUseItem keeps
 * the offering and records one Pending request. OnSummonRequest checks the sender's presence, the
 * altar prefab, the range, the vampire state, the seat and any living serpent through the shared
 * Gate, then grants and replies to the summoner and, when different, the altar's owner.
 * OnSummonReply records the grant on each receiver; on the summoner it re-enters the bowl's
 * UseItem with _letThrough set. AllowSpawn on the owner consumes the grant, and WaterSpot picks
 * the spawn point. Reset clears the gate, the pending request and the pass-through bowl for a new
 * world.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.SeaBoss24
{
    // the sea altar summon (P-VAMP-24 A7): the client asks the server before the offering is taken, the server decides, and the approved client lets the bowl run
    internal static class SeaBossNet
    {
        /// <summary>
        /// The largest distance in metres, on the server's view of positions, between the
        /// summoner's ZDO and the altar.
        /// </summary>
        private const float SummonerRange = 20f;
        /// <summary>
        /// The radius in metres within which an existing serpent blocks a new summon.
        /// </summary>
        private const float AliveRange = 250f;
        /// <summary>
        /// A client's outstanding request; SentAt uses Time.time and only throttles repeats.
        /// </summary>
        private sealed class Pending { public OfferingBowl Bowl; public ItemDrop.ItemData Item; public ZDOID Altar; public float SentAt; }
        /// <summary>
        /// Holds one request at a time: a request at another altar replaces this one, and a reply
        /// for a different altar is then ignored.
        /// </summary>
        private static Pending _pending;
        private static OfferingBowl _letThrough;   // the bowl whose UseItem prefix lets the next call through, once the server approved

        /// <summary>
        /// Gate times use real time since startup, unlike Pending.SentAt, which uses Time.time.
        /// </summary>
        private static double Now { get { return Time.realtimeSinceStartup; } }

        // the gate's key for an altar
        internal static string Key(ZDOID id)
        {
            // Joins the ZDOID's two parts with a colon in invariant culture, for example user
            // 12345 and id 67 give "12345:67". Server, owner and client therefore build the same
            // key.
            return id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture);
        }

        internal static void Register(ZRoutedRpc rpc)
        {
            // The request handler runs on the server and the reply handler on clients.
            VgNet.Server(rpc, "VG_SeaAltarSummon", OnSummonRequest);
            VgNet.Client(rpc, "VG_SeaAltarSummonReply", OnSummonReply);
        }

        /// <summary>
        /// Shared by all three roles: the server decides and grants, each reply receiver grants,
        /// and the altar owner consumes in AllowSpawn.
        /// </summary>
        internal static readonly AltarSummonGate Gate = new AltarSummonGate();

        // a new world: the grants and the client's pending request belong to the last one
        internal static void Reset()
        {
            Gate.Reset();
            _pending = null;
            _letThrough = null;
        }

        /// <summary>
        /// Two checks have sea-specific message keys; any other result falls back to the elder
        /// summon text with a 0 argument.
        /// </summary>
        private static string RefusalText(ElderSummonCheck c)
        {
            switch (c)
            {
                case ElderSummonCheck.SeatTaken: return "$vg_msg_sea_altar_dead";
                case ElderSummonCheck.AlreadyHere: return "$vg_msg_seaboss_already_here";
                default: return ElderRules.SummonMessage(c, 0);
            }
        }

        // client, from the patch on OfferingBowl.UseItem (VgSeaAltar bowls only); true = the bowl's own code continues
        internal static bool BeforeUseItem(OfferingBowl bowl, Player p, ItemDrop.ItemData item)
        {
            // OnSummonReply sets _letThrough and then calls UseItem, which lands here again.
            // Clearing it lets only that one call through to the bowl's code.
            if (_letThrough == bowl)
            {
                _letThrough = null;
                return true;
            }
            // Without a valid network view there is no altar id to send, so the bowl's own code
            // runs.
            var nv = bowl.GetComponentInParent<ZNetView>();
            if (nv == null || !nv.IsValid())
            {
                return true;
            }
            // A seat held by a player stops the offer before any item checks.
            if (VgBosses.SeatHeldByPlayer(SeaBoss24Rules.SeatId))
            {
                p.Message(MessageHud.MessageType.Center, "$vg_msg_sea_altar_dead");
                return false;
            }
            // A missing or wrong item is left to the bowl's own answer.
            if (item == null || bowl.m_bossItem == null || item.m_shared.m_name != bowl.m_bossItem.m_itemData.m_shared.m_name)
            {
                return true;
            }
            // too few items: the bowl's own code gives its answer
            if (p.GetInventory().CountItems(bowl.m_bossItem.m_itemData.m_shared.m_name) < bowl.m_bossItems)
            {
                return true;
            }

            var altar = nv.GetZDO().m_uid;
            // A second use at the same altar within 5 s is swallowed while the first request
            // waits; after 5 s a fresh request is sent.
            if (_pending != null && _pending.Altar == altar && Time.time - _pending.SentAt < 5f)
            {
                return false;
            }
            _pending = new Pending { Bowl = bowl, Item = item, Altar = altar, SentAt = Time.time };
            VgNet.ToServer("VG_SeaAltarSummon", VgNet.Pkg(altar));
            // Returning false keeps the offering in the inventory until the server's reply lets
            // the bowl take it.
            return false;
        }

        internal static void OnSummonReply(long sender, ZPackage pkg)
        {
            // The read order matches Pkg(ok, reason, altar, target) as written in OnSummonRequest.
            bool ok = pkg.ReadBool();
            string why = pkg.ReadString();
            var altar = pkg.ReadZDOID();
            long target = pkg.ReadLong();
            // Every receiver of an approval records the grant for the target, which is how the
            // altar's owner learns which peer may spawn.
            if (ok)
            {
                Gate.Grant(Key(altar), target, Now);
            }
            // Only the peer the reply names as target goes on to run the offer.
            if (ZRoutedRpc.instance == null || target != ZRoutedRpc.instance.m_id)
            {
                return;
            }
            var p = _pending;
            if (p == null || p.Altar != altar)
            {
                return;
            }
            _pending = null;
            var me = Player.m_localPlayer;
            if (me == null)
            {
                return;
            }
            if (!ok)
            {
                if (!string.IsNullOrEmpty(why))
                {
                    me.Message(MessageHud.MessageType.Center, why);
                }
                return;
            }
            if (p.Bowl == null || p.Item == null)
            {
                return;
            }
            // the server approved: let the bowl run its own code for the offer we sent
            if (!me.GetInventory().ContainsItem(p.Item))
            {
                me.Message(MessageHud.MessageType.Center, "$vg_msg_altar_offering_gone");
                return;
            }
            // The finally block clears the pass-through even if UseItem throws, so a later use is
            // not let through unchecked.
            _letThrough = p.Bowl;
            try
            {
                p.Bowl.UseItem(me, p.Item);
            }
            finally
            {
                _letThrough = null;
            }
        }

        internal static void OnSummonRequest(long sender, ZPackage pkg)
        {
            var altarId = pkg.ReadZDOID();
            // A refusal goes only to the sender and names the sender as target, so no other peer
            // records anything.
            void Refuse(string why) => VgNet.ToPeer(sender, "VG_SeaAltarSummonReply", VgNet.Pkg(false, why, altarId, sender));

            var reg = VgServer.RegisterForModules;
            VgServer.ModuleOnline me = null;
            foreach (var o in VgServer.OnlineForModules())
            {
                if (o.Uid == sender) { me = o; break; }
            }
            // The request is refused while the module register is unavailable or the sender has no
            // online entry or ZDO.
            if (reg == null || me == null || me.Zdo == null)
            {
                Refuse("$vg_msg_altar_not_ready");
                return;
            }
            var altar = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(altarId) : null;
            // The ZDO's prefab hash has to match the sea altar, so an id of any other object is
            // refused.
            if (altar == null || altar.GetPrefab() != "VG_SeaAltar".GetStableHashCode())
            {
                Refuse("$vg_msg_altar_no_answer");
                return;
            }
            var apos = altar.GetPosition();
            if (Vector3.Distance(me.Zdo.GetPosition(), apos) > SummonerRange)
            {
                Refuse("$vg_msg_altar_too_far");
                return;
            }

            var rec = reg.Get(me.PlayerId);
            // A vampire needs both the stored record and the vampire state on the player's ZDO.
            bool isVamp = rec != null && rec.IsVampire && VgState.VampirizmVampire(me.Zdo);
            int gen = rec != null ? rec.Generation : 0;
            var seat = SeaBoss24Rules.SeatId != null ? reg.FindSeat(SeaBoss24Rules.SeatId) : null;
            // A seat that cannot be found counts as not free.
            bool seatFree = seat != null && !seat.HeldByElder;
            bool alive = SerpentAliveNear(apos);

            var key = Key(altarId);
            // Gate.Decide weighs every check, including the key's earlier grants, and anything
            // other than Ok is refused with its text.
            var why2 = Gate.Decide(key, SeaBoss24Rules.SeatId, isVamp, gen, seatFree, alive, Now);
            string name = $"{me.Name} ({me.PlayerId})";
            if (why2 != ElderSummonCheck.Ok)
            {
                Plugin.Log.LogInfo($"P-VAMP-24 A7: sea summon refused: {name}: {why2}.");
                Refuse(RefusalText(why2));
                return;
            }
            // The grant is also recorded on the server itself, which covers the case where the
            // server owns the altar.
            Gate.Grant(key, sender, Now);
            VgNet.ToPeer(sender, "VG_SeaAltarSummonReply", VgNet.Pkg(true, "", altarId, sender));
            long owner = altar.GetOwner();
            // The owner gets its own copy of the approval unless there is no owner, the owner is
            // the summoner who already has the reply, or the owner is this server, which granted
            // on the line above.
            if (owner != 0 && owner != sender && owner != ZDOMan.GetSessionID())
            {
                VgNet.ToPeer(owner, "VG_SeaAltarSummonReply", VgNet.Pkg(true, "", altarId, sender));
            }
            Plugin.Log.LogInfo($"P-VAMP-24 A7: sea summon approved: {name} (altar owner {owner}).");
            // Writes a tab-separated UTC line with the event, the player and the seat id.
            VgServer.LogForModules(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tsea_summon\t{1}\tseat={2}", System.DateTime.UtcNow, name, SeaBoss24Rules.SeatId));
        }

        /// <summary>
        /// These are reused buffers, cleared at the start and end of each scan.
        /// </summary>
        private static readonly List<ZDO> ScanList = new List<ZDO>();
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited = new HashSet<ZoneSystem.SectorIndex>();

        // a serpent already within AliveRange of the altar blocks another summon
        internal static bool SerpentAliveNear(Vector3 pos)
        {
            if (ZDOMan.instance == null)
            {
                return false;
            }
            int prefab = "VG_SeaSerpent".GetStableHashCode();
            ScanList.Clear();
            Visited.Clear();
            var zone = ZoneSystem.GetZone(pos);
            // 250 / 64 = 3.9 rounds up to 4, so 9x9 zones of 64 m around the altar's zone are
            // scanned.
            int count = Mathf.CeilToInt(AliveRange / 64f);
            for (int i = -count; i <= count; i++)
            {
                for (int j = -count; j <= count; j++)
                {
                    ZDOMan.instance.FindObjects(new Vector2s(zone.x + i, zone.y + j), ScanList, Visited);
                }
            }
            bool found = false;
            foreach (var z in ScanList)
            {
                // The distance check cuts the square of zones down to a 250 m sphere around the
                // altar.
                if (z != null && z.IsValid() && z.GetPrefab() == prefab && Vector3.Distance(z.GetPosition(), pos) < AliveRange)
                {
                    found = true;
                    break;
                }
            }
            // Clearing after the scan keeps the buffer from holding ZDO references between calls.
            ScanList.Clear();
            return found;
        }

        // from the RPC_SpawnBoss prefix on the bowl's owner: only a spawn the gate approved for this sender goes through
        internal static bool AllowSpawn(OfferingBowl bowl, long senderId)
        {
            // Only the altar's owner gates the spawn; on other peers the original method runs.
            var nv = bowl.GetComponentInParent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
            {
                return true;   // not ours to gate; vanilla decides there
            }
            if (bowl.IsBossSpawnQueued())
            {
                return true;   // the vanilla spawn wait already holds the boss
            }
            // Only a grant recorded for this altar's key and this exact sender lets the spawn
            // through, and the grant is consumed here.
            if (Gate.Consume(Key(nv.GetZDO().m_uid), senderId, Now))
            {
                return true;
            }
            Plugin.Log.LogWarning($"P-VAMP-24 A7: sea altar spawn request from peer {senderId} without the server's approval was ignored.");
            // Returning false drops the spawn request without running the bowl's spawn code.
            return false;
        }

        // the spawn spot: the ring point PickSpawn chooses for SeaSpawnMinDepth of water, else the deepest one; false when there is none
        internal static bool WaterSpot(OfferingBowl bowl, out Vector3 spot)
        {
            // On a false result, spot stays at the bowl's position.
            spot = bowl.transform.position;
            if (ZoneSystem.instance == null)
            {
                return false;
            }
            float level = ZoneSystem.instance.m_waterLevel;
            var ring = SeaBossLair.RingPoints(bowl.transform.position, VgConfig24S.SeaSpawnRadius.Value);
            var heights = new List<float>(ring.Count);
            foreach (var p in ring)
            {
                // Unlike the lair check, this uses the zone system's ground height at each ring
                // point.
                heights.Add(ZoneSystem.instance.GetGroundHeight(p));
            }
            // PickSpawn returns a negative index when no ring point reaches SeaSpawnMinDepth; the
            // deepest point is then the fallback.
            int pick = SeaBoss24Rules.PickSpawn(heights, level, VgConfig24S.SeaSpawnMinDepth.Value);
            if (pick < 0)
            {
                pick = SeaBoss24Rules.Deepest(heights);
                if (pick < 0)
                {
                    // The spot search fails when even the fallback gives no index.
                    return false;
                }
                Plugin.Log.LogWarning($"P-VAMP-24 A7: no water {VgConfig24S.SeaSpawnMinDepth.Value:0.#} m deep around the sea altar;"
                    + $" the serpent rises in the deepest spot ({SeaBoss24Rules.Depth(heights[pick], level):0.#} m).");
            }
            var prefab = bowl.m_bossPrefab != null ? bowl.m_bossPrefab.GetComponent<Character>() : null;
            // A boss prefab without a Character falls back to a swim depth of 2.
            float swim = prefab != null ? prefab.m_swimDepth : 2f;   // the boss's own swim depth
            // Taking the maximum keeps the spawn at least 0.5 m above the ground at that point.
            // For example, if SpawnY gives 28 and the ground is at 29.8, y is 30.3.
            spot = new Vector3(ring[pick].x, Mathf.Max(heights[pick] + 0.5f, SeaBoss24Rules.SpawnY(level, swim)), ring[pick].z);
            return true;
        }
    }
}
