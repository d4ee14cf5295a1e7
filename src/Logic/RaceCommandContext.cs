using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// The race command's context snapshot.
    /// </summary>
    public sealed class RaceCommandContext
    {
        /// <summary>The requester's own group.</summary>
        public string RequesterGroup;
        /// <summary>Whether the requester's own clan runs races.</summary>
        public bool OwnClanIsRaceClan;
        /// <summary>
        /// These are plain fields with no checks. Unset numbers are 0 and flags false,
        /// TargetClanGroups is null until set, and OwnClanGroups starts empty.
        /// </summary>
        public int OwnClanMemberCount;
        /// <summary>The invitee's group, when the race has one.</summary>
        public string InviteeGroup;
        /// <summary>The groups among the named clan's members.</summary>
        public List<string> TargetClanGroups;
        /// <summary>The groups among the own clan's members.</summary>
        public List<string> OwnClanGroups = new List<string>();
        /// <summary>Whether the named clan runs races at all.</summary>
        public bool TargetIsRaceClan;
    }
}
