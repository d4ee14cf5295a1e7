using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Utils;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Game.Shared;

namespace ZaltaVel.Game.Elders
{
    // An Elder altar on a server: the offer is the player's to make, the summoning is the
    // server's to grant. The client checks first, so its message is the player's first
    // answer; the summoning itself is asked of the server, and the offering stays in the
    // player's inventory until the answer comes back.
    internal static class ElderAltarNet
    {
        // how far from the altar the summoner may stand for the server to grant the summoning
        private const float SummonerRange = 20f;

        internal static string Key(ZDOID id)
        {
            // Invariant formatting gives the same key on every peer. For example, UserID 123 and
            // ID 45 give "123:45".
            return id.UserID.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":"
                + id.ID.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static readonly AltarSummonGate Gate = new AltarSummonGate();

        // The summoning the client has asked for and is waiting to be told about.
        private static Pending _pending;

        // A granted bowl's second pass: the player's UseItem is run again and let through.
        private static OfferingBowl _letThrough;

        private sealed class Pending
        {
            public OfferingBowl Bowl;
            public ItemDrop.ItemData Item;
            public ZDOID Altar;
            public float SentAt;
        }

        internal static void Register(ZRoutedRpc rpc)
        {
            VgNet.Server(rpc, "VG_AltarSummon", OnSummonRequest);
            VgNet.Client(rpc, "VG_AltarSummonReply", OnSummonReply);
        }

        internal static void Reset()
        {
            Gate.Reset();
            _pending = null;
            _letThrough = null;
        }

        internal static void OnSummonRequest(long sender, ZPackage pkg)
        {
            ZDOID altarId = pkg.ReadZDOID();
            // The reply carries the sender as the summoner, so the receiving peer can tell whose
            // request it answers.
            string Refuse(string why)
            {
                VgNet.ToPeer(sender, "VG_AltarSummonReply",
                    VgNet.Pkg(false, why, altarId, sender));
                return why;
            }

            GenerationRegister reg = VgServer.RegisterForModules;
            VgServer.ModuleOnline me = null;
            // A sender who isn't among the online players is refused as not ready.
            foreach (VgServer.ModuleOnline o in VgServer.OnlineForModules())
                if (o.Uid == sender) { me = o; break; }
            if (reg == null || me == null || me.Zdo == null)
            {
                Refuse("$vg_msg_altar_not_ready");
                return;
            }

            // The altar is read from the world, not from the client's word.
            ZDO altarZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(altarId) : null;
            GameObject altarPrefab = altarZdo != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(altarZdo.GetPrefab()) : null;
            ElderDef def = altarPrefab != null ? ElderDefs.ByAltar(altarPrefab.name) : null;
            if (def == null)
            {
                Refuse("$vg_msg_altar_no_answer");
                return;
            }
            Vector3 apos = altarZdo.GetPosition();
            // Distance is taken from the summoner's own ZDO, not from the client's report.
            if (Vector3.Distance(me.Zdo.GetPosition(), apos) > SummonerRange)
            {
                Refuse("$vg_msg_altar_too_far");
                return;
            }

            PlayerRecord rec = reg.Get(me.PlayerId);
            // A player counts as a vampire only when both the register and the player's ZDO state
            // say so. Without a record, the generation is 0.
            bool vampire = rec != null && rec.IsVampire && VgState.VampirizmVampire(me.Zdo);
            int generation = rec != null ? rec.Generation : 0;
            Seat seat = reg.FindSeat(def.SeatId);
            // A seat that isn't found counts as not free.
            bool seatFree = seat != null && !seat.HeldByElder;
            bool bossAlive = ElderAliveNear(def, apos);
            string key = Key(altarId);
            ElderSummonCheck why = Gate.Decide(key, def.SeatId, vampire, generation,
                seatFree, bossAlive, Now);
            string who = string.Format("{0} ({1}, generation {2})", me.Name, me.PlayerId,
                vampire ? generation.ToString() : "none");
            if (why != ElderSummonCheck.Ok)
            {
                Plugin.Log.LogInfo(string.Format("Elder summon refused: {0} at {1}: {2}.",
                    who, def.Altar, why));
                Refuse(ElderRules.SummonMessage(why,
                    VampireBosses.RequiredSummonerGeneration(def.SeatId)));
                return;
            }

            // The server records the grant too, before any reply goes out.
            Gate.Grant(key, sender, Now);
            ZPackage grant = VgNet.Pkg(true, "", altarId, sender);
            VgNet.ToPeer(sender, "VG_AltarSummonReply", grant);
            // The altar's owner runs the spawn, so it is told too when it is another peer.
            long altarOwner = altarZdo.GetOwner();
            // No reply goes to an unowned altar (owner 0), to the summoner (already told), or to
            // the server itself.
            if (altarOwner != 0 && altarOwner != sender && altarOwner != ZDOMan.GetSessionID())
                VgNet.ToPeer(altarOwner, "VG_AltarSummonReply",
                    VgNet.Pkg(true, "", altarId, sender));
            Plugin.Log.LogInfo(string.Format("Elder summon approved: {0} at {1} (altar owner {2}).",
                who, def.Altar, altarOwner));
            VgServer.LogForModules(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\telder_summon\t{1}\taltar={2}\tseat={3}",
                DateTime.UtcNow, who, def.Altar, def.SeatId));
        }

        // Phase prefabs found within reach of the altar: a standing boss is enough to refuse
        // another.
        private static readonly List<ZDO> ScanList = new List<ZDO>();
        private static readonly HashSet<int> PhaseHashes = new HashSet<int>();
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited = new HashSet<ZoneSystem.SectorIndex>();
        // anything past this is an unrelated boss
        private const float ElderNearRange = 150f;

        internal static bool ElderAliveNear(ElderDef def, Vector3 pos)
        {
            if (ZDOMan.instance == null) return false;
            PhaseHashes.Clear();
            foreach (string p in def.Phases)
                PhaseHashes.Add(p.GetStableHashCode());
            ScanList.Clear();
            Visited.Clear();
            Vector2s center = ZoneSystem.GetZone(pos);
            // ceil(1800 / 768) = ceil(2.34) = 3, so a 7 by 7 block of zones around the altar's
            // zone is scanned.
            int r = Mathf.CeilToInt(1800f / 768.0f);
            for (int dx = -r; dx <= r; dx++)
            for (int dy = -r; dy <= r; dy++)
                ZDOMan.instance.FindObjects(new Vector2s(center.x + dx, center.y + dy), ScanList, Visited);
            bool near = false;
            foreach (ZDO o in ScanList)
            {
                if (o == null || !o.IsValid() || !PhaseHashes.Contains(o.GetPrefab())) continue;
                // A phase prefab only counts within 150 of the altar.
                if (Vector3.Distance(o.GetPosition(), pos) < ElderNearRange) { near = true; break; }
            }
            ScanList.Clear();
            return near;
        }

        /// <summary>
        /// Real time since startup, which a time scale doesn't slow.
        /// </summary>
        private static double Now { get { return Time.realtimeSinceStartup; } }

        internal static void OnSummonReply(long sender, ZPackage pkg)
        {
            bool allowed = pkg.ReadBool();
            string message = pkg.ReadString();
            ZDOID altarId = pkg.ReadZDOID();
            long summoner = pkg.ReadLong();
            // Every peer that gets an approval records it. This lets a non-summoning altar owner
            // consume it in AllowSpawn.
            if (allowed)
                Gate.Grant(Key(altarId), summoner, Now);
            // Only the summoner carries on to re-run the offering.
            if (ZRoutedRpc.instance == null || summoner != ZRoutedRpc.instance.m_id)
                return;
            Pending mine = _pending;
            // A reply with no pending request, or for another altar, is ignored.
            if (mine == null || mine.Altar != altarId)
                return;
            _pending = null;
            Player p = Player.m_localPlayer;
            if (p == null)
                return;
            if (!allowed)
            {
                if (!string.IsNullOrEmpty(message))
                    p.Message(MessageHud.MessageType.Center, message);
                return;
            }
            if (mine.Bowl == null || mine.Item == null)
                return;
            // The offering may have been moved or used while the answer was on its way.
            if (!p.GetInventory().ContainsItem(mine.Item))
            {
                p.Message(MessageHud.MessageType.Center, "$vg_msg_altar_offering_gone");
                return;
            }
            // This flag lets the second UseItem through BeforeUseItem. The finally block clears it
            // even if UseItem throws.
            _letThrough = mine.Bowl;
            try { mine.Bowl.UseItem(p, mine.Item); }
            finally { _letThrough = null; }
        }

        // Called from the spawn path (prefix): the spawn goes ahead where this peer does not
        // own the altar, where a boss spawn is already queued, or where the server granted it.
        // Anything else is refused.
        internal static bool AllowSpawn(OfferingBowl bowl, long senderId)
        {
            ZNetView v = bowl.GetComponentInParent<ZNetView>();
            // A peer that doesn't own the altar lets the call through; the owner's check is the
            // one that counts.
            if (v == null || !v.IsValid() || !v.IsOwner()) return true;
            if (bowl.IsBossSpawnQueued()) return true;
            // Consume uses up a grant, so one approval allows one spawn.
            if (Gate.Consume(Key(v.GetZDO().m_uid), senderId, Now)) return true;
            Plugin.Log.LogWarning(string.Format(
                "Elder altar {0}: spawn request from peer {1} without the server's approval was ignored.",
                Utils.GetPrefabName(bowl.gameObject), senderId));
            return false;
        }

        // Called from the bowl's UseItem (prefix): a refused offering gets the reason, a full
        // offering asks the server, and the offering stays the player's until the answer says
        // otherwise.
        internal static bool BeforeUseItem(OfferingBowl bowl, VgElderAltar altar, Player p, ItemDrop.ItemData item)
        {
            if (_letThrough == bowl)
            {
                _letThrough = null;
                return true;
            }
            ZNetView view = bowl.GetComponentInParent<ZNetView>();
            if (view == null || !view.IsValid())
                return true;

            // The client checks first, so a refusal shows at once without a server round trip.
            ElderSummonCheck why = ElderAltarGate.Check(altar, p);
            if (why != ElderSummonCheck.Ok)
            {
                p.Message(MessageHud.MessageType.Center,
                    ElderRules.SummonMessage(why,
                        VampireBosses.RequiredSummonerGeneration(altar.Def?.SeatId)));
                return false;
            }
            // Any item other than the boss item, or too few of them, goes on to the bowl's own
            // handling, and no request is sent.
            if (item == null || bowl.m_bossItem == null || item.m_shared.m_name != bowl.m_bossItem.m_itemData.m_shared.m_name)
                return true;
            if (p.GetInventory().CountItems(bowl.m_bossItem.m_itemData.m_shared.m_name) < bowl.m_bossItems)
                return true;

            ZDOID altarId = view.GetZDO().m_uid;
            // A repeat offer at the same altar within 5 seconds of game time is swallowed while
            // the answer is pending.
            if (_pending != null && _pending.Altar == altarId && Time.time - _pending.SentAt < 5f)
                return false;
            // A new request replaces any older one, even for another altar, and the older one's
            // reply is then ignored.
            _pending = new Pending { Bowl = bowl, Item = item, Altar = altarId, SentAt = Time.time };
            VgNet.ToServer("VG_AltarSummon", VgNet.Pkg(altarId));
            // False stops UseItem, so the offering stays in the inventory until the grant re-runs
            // it.
            return false;
        }
    }
}
