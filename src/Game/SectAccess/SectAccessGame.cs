using System;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.SectAccess
{
    /// <summary>
    /// Game-side facts for the sect access rules: which clan holds the ground at a point, which objects are
    /// shared with a clan, who owns a bed or built a piece. The ClanWars types stay here so the logic layer
    /// never touches the game assembly. Failures are logged once and fall back to allowing.
    /// </summary>
    internal static class SectAccessGame
    {
        internal const string RefusedText = "$vg_msg_access_refused";
        internal const string RemoveRefusedText = "$vg_msg_access_remove_refused";
        /// <summary>
        /// Makes the first failure the only one warned about, until Reset.
        /// </summary>
        private static bool _warned;

        /// <summary>True when the wait rule refuses access to this object.</summary>
        internal static bool WaitRefused(Component c)
        {
            // The wait rule only applies until SectAccessSync.Known. A null component is never
            // refused.
            if (SectAccessSync.Known || c == null) return false;
            try
            {
                return SectAccessRules.WaitRefused(
                    KindOf(c, out _, out _), false, HolderAt(c.transform.position));
            }
            catch (Exception e) { Warn(e); return false; }
        }

        /// <summary>True when the wait rule refuses claiming this bed.</summary>
        internal static bool BedClaimWaitRefused(Bed bed, long claimer)
        {
            if (SectAccessSync.Known || bed == null) return false;
            try
            {
                // A bed without a valid network view is never refused, because its owner can't be
                // read.
                return bed.m_nview != null && bed.m_nview.IsValid()
                    && SectAccessRules.BedClaimWaitRefused(KindOf(bed, out _, out _),
                        false, HolderAt(bed.transform.position),
                        bed.GetOwner(), claimer);
            }
            catch (Exception e) { Warn(e); return false; }
        }

        /// <summary>
        /// The clan holding the ground at a point. The server asks its own data; a client asks its view of
        /// what it was told.
        /// </summary>
        internal static string HolderAt(Vector3 pos)
        {
            var server = ClanWars.Server.ClanServer.Instance;
            // A server's own data takes precedence. A client without a ClanClient gets a null
            // holder.
            if (server != null) return server.HolderOfGround(pos);
            return ClanWars.Client.ClanClient.Instance?.ClanHolding(pos);
        }

        /// <summary>The clan a player belongs to, asked of whichever side this machine runs.</summary>
        internal static string ClanOfPlayer(long playerId)
        {
            if (playerId == 0) return null;
            var server = ClanWars.Server.ClanServer.Instance;
            // Null when the player belongs to no clan.
            if (server != null) return server.Db.ByPlayer(playerId)?.id;
            return ClanWars.Client.ClanClient.Instance?.ClanIdOf(playerId);
        }

        /// <summary>
        /// The object is shared with the holding clan: clan wards, outpost flags, battle tables, banners,
        /// claim-locked vehicles and the holding clan's trade posts.
        /// </summary>
        internal static bool IsClanShared(GameObject go, Container container, string holder)
        {
            // A missing object counts as shared, so nothing is refused for it.
            if (go == null) return true;
            if (ClanWars.ClanWard.Is(go) || ClanWars.ClanOutpostFlag.Is(go) || ClanWars.BattleTable.Is(go)
                || ClanWars.Store.ClanBanner.Is(go))
                return true;
            if (ClanWars.Client.ClaimLock.Vehicle(go.transform) != null) return true;
            return container != null && IsTradePost(container, holder);
        }

        /// <summary>True when the container is a trade post of the holding clan, looked up by its ZDO id.</summary>
        private static bool IsTradePost(Container container, string holder)
        {
            var nv = container.m_nview;
            if (nv == null || !nv.IsValid())
                return false;
            // Trade posts are matched by the ZDO uid's UserID and ID pair.
            var uid = nv.GetZDO().m_uid;
            var server = ClanWars.Server.ClanServer.Instance;
            if (server != null)
                return server.Db.ById(holder)?.FindPost(uid.UserID, uid.ID) != null;
            var client = ClanWars.Client.ClanClient.Instance;
            return client != null && client.IsTradePost(uid.UserID, uid.ID);
        }

        /// <summary>The facts a target on sect land is judged by; null when it is not on sect land.</summary>
        internal static SectAccessFacts Facts(Component target, long actor, long bedOwner, Container container)
        {
            if (target == null) return null;
            var ids = SectAccessSync.CurrentIds();
            // With no sect clan ids known there are no facts, and every caller then allows.
            if (ids.Count == 0) return null;
            var holder = HolderAt(target.transform.position);
            if (!SectAccessRules.IsSectLand(holder, ids)) return null;
            var piece = target.GetComponent<Piece>();
            // Creator is 0 for anything that isn't a piece. Id 0 never counts as a member of the
            // holder clan.
            long creator = piece != null ? piece.GetCreator() : 0L;
            return new SectAccessFacts
            {
                HolderClanId = holder,
                HolderIsSect = true,
                PlayerBuilt = piece != null && piece.IsPlacedByPlayer(),
                ClanShared = IsClanShared(target.gameObject, container, holder),
                Creator = creator,
                BedOwner = bedOwner,
                CreatorInHolderClan = creator != 0 && ClanOfPlayer(creator) == holder,
                Actor = actor,
                ActorInHolderClan = actor != 0 && ClanOfPlayer(actor) == holder
            };
        }

        /// <summary>Classify a target: bed, coffin or container; anything else is land.</summary>
        internal static SectAccessTarget KindOf(Component c, out Container container, out Bed bed)
        {
            container = c != null ? c.GetComponent<Container>() : null;
            bed = c != null ? c.GetComponent<Bed>() : null;
            // A bed is classified before a container. A bed with a CoffinBed component is a
            // coffin.
            if (bed != null)
                return bed.GetComponent<Vampirizm.Building.CoffinBed>() != null
                    ? SectAccessTarget.Coffin : SectAccessTarget.Bed;
            return container != null ? SectAccessTarget.Container : SectAccessTarget.Land;
        }

        /// <summary>True when a player may not open the container.</summary>
        internal static bool ContainerRefused(Container container, long actor)
        {
            try
            {
                // Containers carry no bed owner, so 0 is passed.
                var facts = Facts(container, actor, 0L, container);
                return facts != null && SectAccessRules.ContainerRefused(facts);
            }
            catch (Exception e) { Warn(e); return false; }
        }

        /// <summary>True when a player may not claim this bed.</summary>
        internal static bool BedClaimRefused(Bed bed, long actor)
        {
            try
            {
                if (bed == null || bed.m_nview == null || !bed.m_nview.IsValid()) return false;
                var target = KindOf(bed, out _, out _);
                var facts = Facts(bed, actor, bed.GetOwner(), null);
                return facts != null && SectAccessRules.BedClaimRefused(target, facts);
            }
            catch (Exception e) { Warn(e); return false; }
        }

        /// <summary>
        /// True when the sect rule protects <paramref name="c"/> from this actor, for damage or for removal.
        /// </summary>
        internal static bool PieceProtected(Component c, long actor, bool damage)
        {
            try
            {
                // An actor of 0 could not be resolved to a player, and such an actor is never
                // refused.
                if (c == null || actor == 0) return false;
                var target = KindOf(c, out var container, out var bed);
                // Kinds the rule doesn't cover return before the facts are gathered.
                if (!SectAccessRules.RuleApplies(target)) return false;
                // The owner is read only from a valid network view. It is 0 otherwise.
                long bedOwner = bed != null && bed.m_nview != null && bed.m_nview.IsValid() ? bed.GetOwner() : 0L;
                var facts = Facts(c, actor, bedOwner, container);
                if (facts == null) return false;
                return damage ? SectAccessRules.DamageRefused(target, facts) : SectAccessRules.RemovalRefused(target, facts);
            }
            catch (Exception e) { Warn(e); return false; }
        }

        /// <summary>The player behind the network user a message came from; 0 for our own or when not a player.</summary>
        internal static long PlayerIdOfSender(long sender)
        {
            if (sender == 0) return 0L;
            // Messages from this machine's own session resolve to 0, so the remove check lets them
            // through.
            if (sender == ZDOMan.GetSessionID()) return 0L;
            // Loaded Player objects are tried first. The peer's character ZDO covers players not
            // loaded here.
            foreach (var p in Player.GetAllPlayers())
                if (p != null && p.GetZDOID().UserID == sender)
                    return p.GetPlayerID();
            // Fall back to the peer's character ZDO.
            var peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            if (peer != null && !peer.m_characterID.IsNone() && ZDOMan.instance != null)
            {
                var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo != null) return zdo.GetLong(ZDOVars.s_playerID);
            }
            return 0L;
        }

        internal static long LocalPlayerId()
            => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

        /// <summary>
        /// Only the first failure is logged. Every failing check then returns "not refused", so
        /// vanilla and ClanWars decide.
        /// </summary>
        private static void Warn(Exception e)
        {
            if (_warned) return;
            _warned = true;
            Plugin.Log.LogWarning($"Sect access check failed (vanilla/ClanWars rules apply): {e.GetBaseException().Message}");
        }

        /// <summary>
        /// Re-arms the one-time warning.
        /// </summary>
        internal static void Reset() => _warned = false;
    }
}
