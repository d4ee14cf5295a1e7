using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// One bonded seat. A seat with no current holder is vacant, kept, not torn.
    /// </summary>
    public sealed class Seat
    {
        public string Id = "";              // immutable canonical id
        public string ElderName = "";       // the title this seat carries
        public string Founder = "";         // who made it
        public int Generation;              // the generation whose blood it is tied to
        public long HolderPlayerId;         // 0 = the Elder itself holds it
        public bool Vacant;

        /// <summary>
        /// When the claim was made; seats are ranked by this order.
        /// </summary>
        public long ClaimSeq;

        /// <summary>
        /// Reads only the holder id, not Vacant: a vacant seat whose holder is 0 also reports true.
        /// </summary>
        public bool HeldByElder { get { return HolderPlayerId == 0; } }

        /// <summary>
        /// Copies every field by hand, so a field added to Seat must be added here or copies
        /// silently lose it.
        /// </summary>
        public Seat Clone()
        {
            return new Seat
            {
                Id = Id, ElderName = ElderName, Founder = Founder,
                Generation = Generation, HolderPlayerId = HolderPlayerId,
                Vacant = Vacant, ClaimSeq = ClaimSeq
            };
        }
    }

    /// <summary>
    /// One bonded body. The player id is per world.
    /// </summary>
    public sealed class PlayerRecord
    {
        public long PlayerId;
        public int Generation;              // 0 = not embodied
        public string Name = "";
        public string SeatId;               // null = embodied but unseated
        public long FirstSeenUtc;           // when the body first appeared
        public long LastLoginUtc;
        public long LastOnlineUtc;
        public double InactiveSeconds;      // inactivity counts online time only
        public string PlatformId = "";
        public string Bloodline = "";       // inherited at the Embrace
        public bool PendingDemotionNotice;
        public bool PendingTorporDeath;     // offline Torpor expired
        public long TorporRemainingTicks;   // honoured at next login
        public int TorporSource;
        public bool TorporHasSpot;
        public float TorporX, TorporY, TorporZ;
        public long StainUntilUtc;          // UTC ticks; never zeroed on death
        public long SireId;                 // the embracer's player id
        public long EmbracedUtc;
        public long MistCooldownUntilUtc;
        public long LifeId;                 // this vampire's own permanent id (0 = unassigned)
        public long SireLifeId;             // the embracer's life id
        public long PreviousLifeId;         // the life this one followed
        public long LastLifeId;
        public long PeacefulLifeId;
        public double EmbraceGameTime;      // world time of the Embrace
        public long StakeRemainingTicks;
        public double PathReadyGameTime;    // per-path cooldown
        public List<string> DiscoveredLairs = new List<string>();
        public string DemigodPath = "";
        /// <summary>
        /// A new record starts sealed; only the other bool fields start false.
        /// </summary>
        public bool EmbraceSealed = true;
        /// <summary>
        /// Villages explored, as a list rather than a count.
        /// </summary>
        public List<long> RevealedVillages = new List<long>();

        /// <summary>
        /// The race this body belongs to. Empty for a vampire born before the races existed.
        /// </summary>
        public string Race = "";

        /// <summary>
        /// Which race the clan row was placed for.
        /// </summary>
        public string RaceClanPlacedFor = "";

        /// <summary>
        /// Derived from Generation alone through GenerationRules; no separate vampire flag is
        /// stored, so changing Generation changes this.
        /// </summary>
        public bool IsVampire { get { return GenerationRules.IsValid(Generation); } }
    }

    /// <summary>
    /// The per-world register.
    /// </summary>
    public sealed class RegisterData
    {
        /// <summary>
        /// Version defaults to this, so a freshly made register is already at the current version.
        /// </summary>
        public const int CurrentVersion = 11;

        public int Version = CurrentVersion;
        public string World = "";
        public long CreatedUtc;
        public List<Seat> Seats = new List<Seat>();
        public Dictionary<long, PlayerRecord> Players = new Dictionary<long, PlayerRecord>();

        public long NextLifeId = 1;                // 0 is reserved for "no one"
        public List<ArchivedLife> Archive = new List<ArchivedLife>();	// the pedigree outlives the body
        public List<ReviveCount> ReviveCounts = new List<ReviveCount>(); // the revive cap is per pair
        public List<BloodBond> Bonds = new List<BloodBond>();
        /// <summary>
        /// Starts at 1 like NextLifeId.
        /// </summary>
        public long NextClaimSeq = 1;                                    // the claim order
        public Dictionary<string, string> VampireClanIds = new Dictionary<string, string>();

        // Orders retired by the new structure; kept, never destroyed.
        public List<string> RetiredSectClanIds = new List<string>();

        // The last raid's moment per target clan, UTC ticks.
        public Dictionary<string, long> RaidCooldowns = new Dictionary<string, long>();

        public Dictionary<string, string> RaceClanIds = new Dictionary<string, string>();

        /// <summary>
        /// The bounties, keyed by life id.
        /// </summary>
        public Dictionary<long, Bounty> Bounties = new Dictionary<long, Bounty>();

        /// <summary>
        /// The unlock progress, by race.
        /// </summary>
        public Dictionary<string, ZaltaVel.Logic.Unlocks61.UnlockProgress61>
            RaceUnlocks = new Dictionary<string, ZaltaVel.Logic.Unlocks61.UnlockProgress61>(
                StringComparer.Ordinal);

        /// <summary>
        /// The Nightwarden record, keyed by the vampire's life id.
        /// </summary>
        public Dictionary<long, ZaltaVel.Logic.Ranks67.NightwardenRecord67>
            Nightwarden = new Dictionary<long, ZaltaVel.Logic.Ranks67.NightwardenRecord67>();

        /// <summary>
        /// Accounts that are granted test rights.
        /// </summary>
        public List<string> TestAsPlayer78 = new List<string>();
    }

    /// <summary>
    /// How often one life has revived another.
    /// </summary>
    public sealed class ReviveCount
    {
        /// <summary>
        /// Both life ids and player ids are kept: the lives name the pair the cap counts, and the
        /// players name the bodies.
        /// </summary>
        public long ReviverLifeId;
        public long RevivedLifeId;
        public long ReviverPlayerId;
        public long RevivedPlayerId;
        public int Count;
    }

    /// <summary>
    /// One bond from a bound life to another, held by life id and by player id both. ArchivedLife
    /// keeps its own list of these.
    /// </summary>
    public sealed class BloodBond
    {
        public long BoundLifeId;
        public long BoundPlayerId;
        public long ToLifeId;
        public long ToPlayerId;
        /// <summary>
        /// Since and Ended are both UTC; an EndedUtc of 0 is what marks the bond current.
        /// </summary>
        public long SinceUtc;
        public long EndedUtc;             // 0 = current; else archived
    }

    /// <summary>
    /// The genealogy, kept after the body is gone.
    /// </summary>
    public sealed class ArchivedLife
    {
        public long LifeId;                 // the life's own permanent id
        public string Name = "";
        public long PlayerId;               // the body it ended in

        /// <summary>
        /// The generation at the end of the life, read from the body before it goes.
        /// </summary>
        public int FinalGeneration;
        public string Bloodline = "";
        public long SireId;
        public long SireLifeId;
        public long PreviousLifeId;
        public List<long> ChilderLifeIds = new List<long>();
        public List<long> ChilderPlayerIds = new List<long>();

        public long EmbracedUtc;
        public long EndedUtc;
        public string Cause = "";
        public long CauseByPlayerId;        // who, if anyone
        public string CauseByName = "";     // a player who left has no id to look up later
        public string SeatAtEnd;
        public string LegacySect = "";
        public List<BloodBond> Bonds = new List<BloodBond>();
    }

}
