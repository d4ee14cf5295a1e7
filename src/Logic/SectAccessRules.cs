using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    public sealed class SectAccessFacts
    {
        public string HolderClanId;        // container's clan; the territory shield's clan for bed/coffin
        public bool HolderIsSect;          // that clan runs under a vampire sect
        public bool PlayerBuilt;           // container was an owned (player) container
        public bool ClanShared;            // the bed/coffin is a registered spawn point
        public long Creator;               // container creator
        public long BedOwner;              // bed/coffin owner; 0 = not yet claimed
        public bool CreatorInHolderClan;   // was the creator a member of the holder clan
        public long Actor;
        public bool ActorInHolderClan;
    }

    // Pure clan-member access to personal pieces on sect clan land, decided from facts the
    // server already holds: the land's clan, who built or owns the piece, and the roster.
    public static class SectAccessRules
    {
        // Shown while the sect clan ids are not known yet.
        public const string WaitText = "$vg_msg_access_wait";

        // Land ids of the vampire clans: clan id → land id, vampire clans only, sorted distinct.
        public static List<string> VampireClanLandIds(IDictionary<string, string> vampireClanIds)
        {
            // Ordinal SortedSet drops duplicate land ids and orders them. A null map gives an
            // empty list.
            var out_ = new SortedSet<string>(StringComparer.Ordinal);
            if (vampireClanIds != null)
                foreach (var kv in vampireClanIds)
                    if (VampireClans24.IsVampireClan(kv.Key) && !string.IsNullOrEmpty(kv.Value))
                        out_.Add(kv.Value);
            return new List<string>(out_);
        }

        // The rules govern containers, beds and coffins only.
        public static bool RuleApplies(SectAccessTarget target)
        {
            return target == SectAccessTarget.Container || target == SectAccessTarget.Bed ||
                target == SectAccessTarget.Coffin;
        }

        // The land counts as sect land only when its clan is a sect clan.
        public static bool IsSectLand(string holderClanId, ICollection<string> sectClanIds)
        {
            return !string.IsNullOrEmpty(holderClanId) && sectClanIds != null && sectClanIds.Contains(holderClanId);
        }

        public static bool IsPersonal(SectAccessFacts f)
        {
            // Every fact must hold. A creator of 0 or a registered spawn point never makes a piece
            // personal.
            return f != null && f.HolderIsSect && !string.IsNullOrEmpty(f.HolderClanId) &&
                f.PlayerBuilt && !f.ClanShared && f.Creator != 0 && f.CreatorInHolderClan;
        }

        // The keeper is whoever governs the container: its creator, or the bed/coffin owner.
        public static bool IsKeeper(SectAccessFacts f)
        {
            // Actor 0 is never a keeper, so a creator of 0 can never match.
            return f != null && f.Actor != 0 && (f.Actor == f.Creator || (f.BedOwner != 0 && f.Actor == f.BedOwner));
        }

        static bool SectMateRefused(SectAccessTarget target, SectAccessFacts f)
        {
            // Only a clan mate who is not the keeper is refused. Outsiders and keepers always pass
            // here.
            return RuleApplies(target) && IsPersonal(f) && f.Actor != 0 && f.ActorInHolderClan && !IsKeeper(f);
        }

        // Chests and stands: refused whenever the caller is a clan mate of a personal sect container.
        public static bool ContainerRefused(SectAccessFacts f)
        {
            return SectMateRefused(SectAccessTarget.Container, f);
        }

        // Claiming an unclaimed bed or coffin.
        public static bool BedClaimRefused(SectAccessTarget target, SectAccessFacts f)
        {
            // This applies only while unclaimed. Claimed beds return false here and are governed
            // by MaySleep instead.
            if ((target == SectAccessTarget.Bed || target == SectAccessTarget.Coffin) && f != null && f.BedOwner == 0)
                return SectMateRefused(target, f);
            return false;
        }

        // Claimed beds and coffins are private: only the claimer may sleep on or respawn from it.
        public static bool MaySleep(long bedOwner, long actor)
        {
            // An unclaimed bed (owner 0) lets no one sleep or respawn.
            return bedOwner != 0 && actor != 0 && bedOwner == actor;
        }

        public static bool MayRespawn(long bedOwner, long actor)
        {
            return MaySleep(bedOwner, actor);
        }

        public static bool RemovalRefused(SectAccessTarget target, SectAccessFacts f)
        {
            return SectMateRefused(target, f);
        }

        public static bool DamageRefused(SectAccessTarget target, SectAccessFacts f)
        {
            return SectMateRefused(target, f);
        }

        // Comparator signature: the land ids, sorted distinct, newline-joined.
        public static string Signature(IEnumerable<string> ids)
        {
            var list = new List<string>();
            if (ids != null)
                foreach (var id in ids)
                    if (!string.IsNullOrEmpty(id) && !list.Contains(id)) list.Add(id);
            // The ordinal sort makes equal sets give equal strings whatever the input order:
            // {"b","a","b",""} gives "a\nb".
            list.Sort(StringComparer.Ordinal);
            return string.Join("\n", list.ToArray());
        }

        // An empty signature parses to an empty set.
        public static List<string> ParseSignature(string sig)
        {
            var ids = new List<string>();
            if (string.IsNullOrEmpty(sig)) return ids;
            // Empty lines and repeats are dropped; the text's own order is kept, with no re-sort.
            foreach (var id in sig.Split('\n'))
                if (id.Length > 0 && !ids.Contains(id)) ids.Add(id);
            return ids;
        }

        // Whom to (re)send the sect set: everyone on a change, otherwise those not sent yet;
        // uid 0 is skipped.
        public static List<long> PeersToSend(bool setChanged, ICollection<long> online, ICollection<long> alreadySent)
        {
            var peers = new List<long>();
            if (online == null) return peers;
            foreach (var uid in online)
            {
                if (uid == 0) continue;
                // A null sent-set sends to every online peer.
                if (setChanged || alreadySent == null || !alreadySent.Contains(uid)) peers.Add(uid);
            }
            return peers;
        }

        // --- waiting for the sect ids --------------------------------------------------------

        // The server knows the ids at once; a client once it has received them.
        public static bool IdsKnown(bool isServer, bool received)
        {
            return isServer || received;
        }

        public static bool WaitRefused(SectAccessTarget target, bool idsKnown, string holderClanId)
        {
            // While the ids are unknown, every governed piece on any clan's land is refused, since
            // it cannot yet be told whether that clan is a sect.
            return !idsKnown && RuleApplies(target) && !string.IsNullOrEmpty(holderClanId);
        }

        public static bool BedClaimWaitRefused(SectAccessTarget target, bool idsKnown, string holderClanId,
            long bedOwner, long claimer)
        {
            // A claimer who already owns the bed is never held up by the wait.
            return (target == SectAccessTarget.Bed || target == SectAccessTarget.Coffin) &&
                claimer != 0 && bedOwner != claimer && WaitRefused(target, idsKnown, holderClanId);
        }

        // --- leave hiding in sect clans ------------------------------------------------------

        // The leave button is hidden on the roster tab for members of a sect clan.
        public static bool HideLeaveButton(bool viewerInSectClan, bool rosterTab, string label)
        {
            // Labels match exactly and case-sensitively against LeaveLabels.
            return viewerInSectClan && rosterTab && label != null && Array.IndexOf(LeaveLabels, label) >= 0;
        }

        // Building is refused; otherwise the vanilla rank answer stands.
        public static bool RankGate(bool building, bool vanillaResult)
        {
            return !building && vanillaResult;
        }

        // Sect clans report a member limit of 0.
        public static int PanelMemberLimit(bool sectClan, int vanilla)
        {
            return sectClan ? 0 : vanilla;
        }

        // Both label forms.
        public static readonly string[] LeaveLabels = { "Leave", "Leave and end the clan?" };
    }
}
