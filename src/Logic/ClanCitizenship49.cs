/*
 * Plain data holders for clan commands, with no logic of their own. They carry four vampire flags
 * about the parties to a command, a clan's colour and emblem numbers, one member's id, rank and
 * join time, and a plan of player ids.
 */
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    public sealed class ClanCommandContext
    {
        public bool RequesterIsVampire;
        public bool OwnClanIsVampireClan;
        public bool TargetClanIsVampireClan;
        public bool InviteeIsVampire;
    }

    public sealed class ClanLook
    {
        public int Colour;
        public int Emblem;

        public ClanLook(int colour, int emblem)
        {
            Colour = colour;
            Emblem = emblem;
        }
    }

    public sealed class ClanMemberInfo
    {
        public long PlayerId;
        public int Rank;
        public long JoinedAt;

        public ClanMemberInfo(long id, int rank, long joinedAt)
        {
            PlayerId = id;
            Rank = rank;
            JoinedAt = joinedAt;
        }
    }

    public sealed class MembershipPlan
    {
        /// <summary>
        /// Each list starts empty, so a new plan changes nothing until ids are added.
        /// </summary>
        public List<long> Add = new List<long>();
        public List<long> Remove = new List<long>();
        public List<long> SkippedForLimit = new List<long>();
    }
}
