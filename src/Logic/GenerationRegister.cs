using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic;

/// <summary>
/// The register: the saved data plus every question the mod asks of it. The
/// class knows nothing of Valheim or Jotunn; the plugin tells it the time,
/// the state of each seat, and the settings, and writes the result.
/// </summary>
public sealed class GenerationRegister
{
    public RegisterData Data { get; }

    /// <summary>Seat changes worth telling, in the order they happened.</summary>
    public readonly List<string> SeatLog = new List<string>();

    public GenerationRegister(RegisterData data)
    {
        Data = data ?? throw new ArgumentNullException(nameof(data));
        if (Data.Seats == null) Data.Seats = new List<Seat>();
        if (Data.Players == null) Data.Players = new Dictionary<long, PlayerRecord>();
        if (Data.Archive == null) Data.Archive = new List<ArchivedLife>();
        if (Data.ReviveCounts == null) Data.ReviveCounts = new List<ReviveCount>();
        if (Data.Bonds == null) Data.Bonds = new List<BloodBond>();
        // Life ids start at 1 because 0 means "no life" everywhere: FindLife(0) and ChilderOf(0)
        // find nothing, and StartLife only issues an id when LifeId is 0.
        if (Data.NextLifeId < 1L) Data.NextLifeId = 1L;
        if (Data.VampireClanIds == null) Data.VampireClanIds = new Dictionary<string, string>();
        if (Data.RetiredSectClanIds == null) Data.RetiredSectClanIds = new List<string>();
        if (Data.RaceClanIds == null) Data.RaceClanIds = new Dictionary<string, string>();
        // Retired seats are removed from loaded registers; their holders lose them.
        foreach (var gone in ElderSeats.RemoveRetired(Data.Seats))
            LogSeat(gone, "retired seat " + gone.Id + " removed"
                + (gone.HeldByElder
                    ? ""
                    : "; holder " + Who(Get(gone.HolderPlayerId)) + " loses it"));
        ElderSeats.AddMissing(Data.Seats);
        ElderSeats.FillClans(Data.Seats);
        // Order matters. Seat links are rebuilt first because RepairClans reads each player's
        // SeatId. RepairLives runs before RepairClans because RepairClans may Cure, which archives
        // a life and must draw ids above every id already in use.
        RepairSeatLinks();
        RepairLives();
        RepairClans();
    }

    public static RegisterData CreateNew(string world, long nowUtc)
    {
        return new RegisterData
        {
            World = world ?? "",
            CreatedUtc = nowUtc,
            Seats = ElderSeats.CreateAll()
        };
    }

    public PlayerRecord Get(long playerId)
    {
        PlayerRecord r;
        return Data.Players.TryGetValue(playerId, out r) ? r : null;
    }

    public Seat FindSeat(string seatId)
    {
        // Case-insensitive; the first matching seat in list order wins.
        if (string.IsNullOrEmpty(seatId)) return null;
        foreach (Seat s in Data.Seats)
            if (string.Equals(s.Id, seatId, StringComparison.OrdinalIgnoreCase))
                return s;
        return null;
    }

    public IEnumerable<Seat> SeatsOf(int generation)
    {
        foreach (Seat s in Data.Seats)
            if (s.Generation == generation) yield return s;
    }

    public int PlayerHeldSeats(int generation)
    {
        int n = 0;
        foreach (Seat s in SeatsOf(generation)) if (!s.HeldByElder) n++;
        return n;
    }

    public PlayerRecord FindByName(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (PlayerRecord r in Data.Players.Values)
            if (string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))
                return r;
        return null;
    }

    public PlayerRecord FindByNameOrPrefix(string name, out IReadOnlyList<PlayerRecord> candidates)
    {
        var list = new List<PlayerRecord>();
        candidates = list;
        // candidates is never null. It holds the exact match, or every prefix match, so several
        // matches can be shown when null is returned.
        name = (name ?? "").Trim();
        if (name.Length == 0) return null;
        var exact = FindByName(name);
        if (exact != null) { list.Add(exact); return exact; }
        foreach (PlayerRecord r in Data.Players.Values)
            if (r.Name != null && r.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                list.Add(r);
        return list.Count == 1 ? list[0] : null;
    }

    public PlayerRecord Touch(long playerId, string name, string platformId, long nowUtc)
    {
        PlayerRecord r;
        if (!Data.Players.TryGetValue(playerId, out r))
        {
            r = new PlayerRecord { PlayerId = playerId, FirstSeenUtc = nowUtc };
            Data.Players[playerId] = r;
        }
        // Blank values never erase a stored name or platform id. FirstSeenUtc is only set when the
        // record is created.
        if (!string.IsNullOrEmpty(name)) r.Name = name;
        if (!string.IsNullOrEmpty(platformId)) r.PlatformId = platformId;
        return r;
    }

    /// <summary>
    /// Why a player was turned back into a mortal while the register was
    /// repaired, kept until the plugin takes it.
    /// </summary>
    private readonly Dictionary<long, string> _noSireCauses = new Dictionary<long, string>();

    /// <summary>
    /// Takes the recorded reason for one player's reversion to mortal and
    /// removes it. Null when none is recorded.
    /// </summary>
    public string TakeNoSireCause(long playerId)
    {
        string s;
        if (!_noSireCauses.TryGetValue(playerId, out s)) return null;
        _noSireCauses.Remove(playerId);
        return s;
    }

    /// <summary>The recorded reasons per player (removed when taken).</summary>
    public IReadOnlyDictionary<long, string> NoSireCauses { get { return _noSireCauses; } }

    // ---- generations and seats -------------------------------------------

    public bool HasFreeSeat(int generation)
    {
        // An elder-held seat counts as free whether vacant or not.
        foreach (Seat s in SeatsOf(generation))
            if (s.HeldByElder && PlayerMayHold(s))
                return true;
        return false;
    }

    /// <summary>
    /// The gate for an embrace: is there a seat of this generation, still
    /// held by its elder, that belongs to THIS clan?
    /// </summary>
    public bool HasFreeSeat(int generation, string clan)
    {
        foreach (Seat s in SeatsOf(generation))
            if (s.HeldByElder && PlayerMayHold(s)
                && SeatClan(s) == clan)
                return true;
        return false;
    }

    /// <summary>Whether a player may hold a seat of this generation at all.</summary>
    public static bool PlayerMayHold(Seat seat)
    {
        return seat != null && GenerationRules.IsPlayerGeneration(seat.Generation);
    }

    /// <summary>
    /// The registered clan a seat is sealed to, or null when the seat has no
    /// clan stamp (or there is no seat).
    /// </summary>
    public static string SeatClan(Seat seat)
    {
        return seat == null ? null : VampireClans24.ClanOfSeat(seat.Id);
    }

    /// <summary>
    /// May this player take this seat? A seat without a clan stamp is open;
    /// a stamped seat only to a vampire of that clan.
    /// </summary>
    public static bool ClanMayTake(PlayerRecord r, Seat seat)
    {
        var seatClan = SeatClan(seat);
        // A mortal passes this test; callers check IsVampire themselves. A null record never
        // passes.
        return r != null && (seatClan == null || !r.IsVampire
            || r.Bloodline == seatClan);
    }

    /// <summary>
    /// A mortal is embraced by a sire: decides which generation they start
    /// in, takes a seat of the sire's clan when that generation is capped,
    /// and starts their new life with the Embrace window open.
    /// </summary>
    public EmbraceResult Embrace(long childeId, int sireGeneration, string sireBloodline, long sireId,
        FullGenerationRule rule, long nowUtc)
    {
        var result = new EmbraceResult();
        PlayerRecord child = Get(childeId);
        if (child == null) { result.Outcome = EmbraceOutcome.NoRecord; return result; }
        if (child.IsVampire) { result.Outcome = EmbraceOutcome.AlreadyVampire; return result; }
        // A sire id of 0 is allowed (no known sire); only a sire id equal to the childe's is
        // refused.
        if (!GenerationRules.IsPlayerGeneration(sireGeneration) || (sireId != 0 && sireId == childeId))
        {
            result.Outcome = EmbraceOutcome.InvalidSire;
            return result;
        }

        if (!GenerationRules.CanEmbrace(sireGeneration))
        {
            result.Outcome = EmbraceOutcome.SireCannotEmbrace;
            result.Generation = sireGeneration;
            return result;
        }
        // The fledgling takes the sire's clan.
        var clan = EmbraceRules.Bloodline(sireBloodline);
        if (clan == null)
        {
            result.Outcome = EmbraceOutcome.InvalidSire;
            return result;
        }
        // Decide returns 0 when no generation has room for this clan.
        int generation = EmbraceRules.Decide(sireGeneration, g => HasFreeSeat(g, clan), rule);
        if (generation == 0)
        {
            result.Outcome = EmbraceOutcome.GenerationFull;
            // Reports the generation the sire would have given, for the refusal message.
            result.Generation = EmbraceRules.IntendedGeneration(sireGeneration);
            return result;
        }

        // Clears any seat link the record still carries before a new one is assigned.
        FreeSeat(child, "embraced");
        if (GenerationRules.IsCapped(generation))
        {
            // Prefer a vacant seat of this clan, then any of its seats still
            // held by an elder.
            Seat station = null;
            // Two passes: a vacant seat of the clan is preferred, then any elder-held seat of the
            // clan.
            foreach (Seat s in SeatsOf(generation))
                if (s.HeldByElder && s.Vacant && PlayerMayHold(s) && SeatClan(s) == clan)
                { station = s; break; }
            if (station == null)
                foreach (Seat s in SeatsOf(generation))
                    if (s.HeldByElder && PlayerMayHold(s) && SeatClan(s) == clan)
                    { station = s; break; }
            if (station != null)
            {
                if (station.Vacant)
                    LogSeat(station, "vacant seat " + station.Id + " filled by the Embrace of " + Who(child));
                TakeSeat(station, child);
            }
        }
        child.Generation = generation;
        child.Bloodline = clan;
        child.SireId = sireId;
        // Records the sire's current life, so the lineage still points to it after that life ends.
        // 0 when the sire has no record or no life.
        child.SireLifeId = sireId == 0 ? 0 : (Get(sireId)?.LifeId ?? 0);
        child.EmbracedUtc = nowUtc;
        child.InactiveSeconds = 0;
        StartLife(child);
        // Must follow StartLife: StartLife leaves a new life sealed, so opening the window first
        // would have it closed at once. When the child already has a life id, StartLife does
        // nothing and the window still opens here.
        OpenEmbraceWindow(child);
        result.Outcome = EmbraceOutcome.Ok;
        result.Generation = generation;
        result.SeatId = child.SeatId;
        result.Bloodline = child.Bloodline;
        return result;
    }

    /// <summary>
    /// Whether an embrace by a sire of this generation and clan would be
    /// refused: the sire cannot embrace, has no clan, or there is no room.
    /// </summary>
    public bool WouldRefuse(int sireGeneration, FullGenerationRule rule, string sireClan = null)
    {
        // An invalid sire generation is not reported as a refusal; Embrace would answer
        // InvalidSire instead.
        if (!GenerationRules.IsValid(sireGeneration)) return false;
        if (!GenerationRules.CanEmbrace(sireGeneration)) return true;
        var clan = EmbraceRules.Bloodline(sireClan);
        return clan == null || EmbraceRules.Decide(sireGeneration, g => HasFreeSeat(g, clan), rule) == 0;
    }

    /// <summary>
    /// The plugin calls this when it has seen a player become a vampire. A
    /// bite by a registered vampire is an embrace by that sire; any other
    /// conversion has no sire. Already being a vampire is left alone.
    /// </summary>
    public EmbraceResult OnConverted(long playerId, ConversionKind kind, long sireId, VgSettings s, long nowUtc)
    {
        PlayerRecord r = Get(playerId);
        // No record to check or apply to -- report it without inventing one.
        if (r == null) return new EmbraceResult { Outcome = EmbraceOutcome.NoRecord };
        if (r.IsVampire) return new EmbraceResult { Outcome = EmbraceOutcome.AlreadyVampire, Generation = r.Generation };
        // Only a bite with a distinct, non-zero sire looks up a sire. Every other kind answers
        // NoSire and leaves the record unchanged.
        PlayerRecord sire = kind == ConversionKind.Bite && sireId != 0 && sireId != playerId ? Get(sireId) : null;
        if (sire != null && sire.IsVampire)
            return Embrace(playerId, sire.Generation, sire.Bloodline, sire.PlayerId, s.FullGenerationRule, nowUtc);
        return new EmbraceResult { Outcome = EmbraceOutcome.NoSire };
    }

    /// <summary>
    /// One line for vg_noembrace.log: the player lost the vampire record because the
    /// turning had no sire in the register. The cause names where the
    /// conversion came from (free text).
    /// </summary>
    public static string NoSireLogLine(DateTime utc, string name, long playerId, string cause)
    {
        // Tab-separated and culture-independent: UTC time, the tag no_sire_reverted, name(id),
        // then cause=<text>.
        return string.Format(CultureInfo.InvariantCulture,
            "{0:yyyy-MM-ddTHH:mm:ssZ}\tno_sire_reverted\t{1}({2})\tcause={3}", utc, name, playerId, cause);
    }

    /// <summary>
    /// Names the conversion a sire-less vampire record came from, for the
    /// no-embrace log.
    /// </summary>
    public static string NoSireCause(ConversionKind kind, long sireId, bool sireWithoutClan = false)
    {
        if (sireWithoutClan)
            return "a bite by a sire without one of the three clans";
        switch (kind)
        {
            case ConversionKind.Rune: return "a Vampire Rune conversion";
            case ConversionKind.Bite:
                return sireId != 0
                    ? "a bite by a sire without a Blóðætt vampire record"
                    : "a bite whose sire could not be confirmed";
            case ConversionKind.AdminEmbrace: return "an admin Embrace without a written record";
            default: return "a conversion outside Blóðætt (for example Vampirizm's console \"convert\")";
        }
    }

    // ---- the Embrace window ------------------------------------------------

    /// <summary>
    /// The in-game clock the Embrace window is measured by; set by the
    /// plugin. Returns 0 until then.
    /// </summary>
    public Func<double> GameClock = () => 0;

    /// <summary>One realized seal: drives the "you are no longer..." message.
    /// The time path lists sealed players (the plugin knows who is online
    /// then); the feed path is its caller's to report.</summary>
    public sealed class SealEvent
    {
        public long PlayerId;
        public FeedSource Source;
        public bool ByTime;
    }
    public readonly List<SealEvent> SealEvents = new List<SealEvent>();

    /// <summary>Opens a new vampire's Embrace window at the current game time.</summary>
    private void OpenEmbraceWindow(PlayerRecord r)
    {
        if (r == null || !r.IsVampire) return;
        r.EmbraceSealed = false;
        r.EmbraceGameTime = GameClock();
    }

    /// <summary>True when this player's Embrace window is open.</summary>
    public bool EmbraceOpen(long playerId)
    {
        var r = Get(playerId);
        return r != null && r.IsVampire && !r.EmbraceSealed;
    }

    /// <summary>A feed closes the Embrace window when its source is one that
    /// seals (FeedRules). Returns whether the window closed.</summary>
    public bool SealEmbrace(long playerId, FeedSource source)
    {
        if (!FeedRules.Seals(source)) return false;
        var r = Get(playerId);
        // A window seals once. Repeat feeds return false and add no second SealEvent.
        if (r == null || !r.IsVampire || r.EmbraceSealed) return false;   // sealed once, not reset
        r.EmbraceSealed = true;
        SealEvents.Add(new SealEvent { PlayerId = playerId, Source = source, ByTime = false });
        return true;
    }

    /// <summary>Closes every Embrace window whose time has run out. Returns
    /// how many windows closed now.</summary>
    public int TickEmbraceWindows(double gameNow, double dayLength)
    {
        int closed = 0;
        foreach (PlayerRecord r in Data.Players.Values)
        {
            if (!r.IsVampire || r.EmbraceSealed) continue;
            if (EmbraceWindowRules.Expired(r.EmbraceGameTime, gameNow, dayLength))
            {
                r.EmbraceSealed = true;
                SealEvents.Add(new SealEvent { PlayerId = r.PlayerId, Source = FeedSource.Unknown, ByTime = true });
                closed++;
            }
        }
        return closed;
    }

    /// <summary>The cure's verdict for one player: the register's window
    /// rules plus Vampirizm's own report. A lapsed window is ticked closed on
    /// the spot.</summary>
    public CureCheck CheckFenCure(long playerId, bool vampirizmVampire, double gameNow, double dayLength)
    {
        PlayerRecord r = Get(playerId);
        if (r == null) return CureCheck.NotVampire;
        var verdict = EmbraceWindowRules.CheckCure(r.IsVampire && vampirizmVampire, r.EmbraceSealed,
            r.EmbraceGameTime, gameNow, dayLength, false);
        // Ticks every window, not just this player's, so every lapsed window is sealed and its
        // SealEvent is queued now.
        if (verdict == CureCheck.WindowClosed) TickEmbraceWindows(gameNow, dayLength);   // realize the lapse now, not on the next tick
        return verdict;
    }

    /// <summary>In-game seconds until this player's own window closes
    /// (vg_status); 0 when it is not open.</summary>
    public double EmbraceRemaining(long playerId, double gameNow, double dayLength)
    {
        PlayerRecord r = Get(playerId);
        if (r == null || !r.IsVampire || r.EmbraceSealed) return 0;
        return EmbraceWindowRules.Remaining(r.EmbraceGameTime, gameNow, dayLength);
    }

    /// <summary>Turns a player back into a mortal, archiving the life.</summary>
    public void Cure(long playerId)
    {
        // nowUtc 0 records the ended time as 0.
        Cure(playerId, "cure", 0, "", 0);
    }

    /// <summary>As Cure (to mortal), archiving the life with its cause and
    /// who it was by (admin name, or killer's display name / game id).</summary>
    public void Cure(long playerId, string cause, long byPlayerId, string byName, long nowUtc)
    {
        var r = Get(playerId);
        if (r == null) return;
        // Archive first. It copies generation, clan, seat and sire fields, which the lines below
        // clear; in the other order the archive would hold a mortal. A mortal without a life is
        // not archived. Unlike Ashes, stain and torpor state are kept.
        ArchiveLife(r, cause, byPlayerId, byName, nowUtc);
        FreeSeat(r);
        r.Generation = 0;
        r.Bloodline = "";
        r.InactiveSeconds = 0;
        r.SireId = 0;
        r.SireLifeId = 0;
        r.EmbracedUtc = 0;
    }

    /// <summary>Admin order: set a player's generation (0 cures them).</summary>
    public SetGenerationResult SetGeneration(long playerId, int generation)
    {
        var r = Get(playerId);
        if (r == null) return SetGenerationResult.NoRecord;
        // Checked before the generation and vampire checks, so 0 cures any record. A mortal
        // without a life is reset but not archived.
        if (generation == 0) { Cure(playerId, "admin", 0, "admin", 0); return SetGenerationResult.Ok; }
        if (!GenerationRules.IsPlayerGeneration(generation)) return SetGenerationResult.InvalidGeneration;
        if (!r.IsVampire) return SetGenerationResult.NotVampire;
        if (GenerationRules.IsCapped(generation))
        {
            // Already seated in this generation: nothing to do.
            Seat existing = FindSeat(r.SeatId);
            if (existing != null && existing.Generation == generation && r.Generation == generation)
                return SetGenerationResult.Ok;
            Seat station = null;
            // Unlike Embrace, vacant seats are skipped here. Only a seat an elder still occupies
            // is given.
            foreach (Seat s in SeatsOf(generation))
                if (s.HeldByElder && !s.Vacant && PlayerMayHold(s) && SeatClan(s) == r.Bloodline)
                { station = s; break; }
            if (station == null)
            {
                // Elder seats remain, but only of other clans.
                foreach (Seat s in SeatsOf(generation))
                    if (s.HeldByElder && !s.Vacant && PlayerMayHold(s))
                        return SetGenerationResult.WrongClan;
                return SetGenerationResult.SeatsFull;
            }
            // Freed only after a seat is chosen, so a refusal leaves the current seat in place.
            FreeSeat(r, "admin set generation");
            TakeSeat(station, r);
        }
        else
        {
            FreeSeat(r, "admin set generation");
        }
        r.Generation = generation;
        r.InactiveSeconds = 0;
        StartLife(r);
        return SetGenerationResult.Ok;
    }

    /// <summary>
    /// Admin seat order: move a player to a seat. Returns the displaced
    /// player's id in <paramref name="displacedPlayerId"/> (0 if none).
    /// </summary>
    public GiveSeatResult GiveSeat(long playerId, string seatId, out long displacedPlayerId)
    {
        displacedPlayerId = 0;
        var r = Get(playerId);
        if (r == null) return GiveSeatResult.NoRecord;
        var seat = FindSeat(seatId);
        if (seat == null || !PlayerMayHold(seat)) return GiveSeatResult.NoSuchSeat;
        // Checked before the vampire and clan tests, so the current holder always gets
        // AlreadyHolder.
        if (seat.HolderPlayerId == playerId) return GiveSeatResult.AlreadyHolder;
        if (!r.IsVampire) return GiveSeatResult.NotVampire;
        if (!ClanMayTake(r, seat)) return GiveSeatResult.WrongClan;

        if (!seat.HeldByElder)
        {
            // The displaced player drops to 4 with no seat; their life is neither archived nor
            // restarted. The id is reported even when it has no record.
            displacedPlayerId = seat.HolderPlayerId;
            var displaced = Get(displacedPlayerId);
            seat.HolderPlayerId = 0;
            if (displaced != null)
            {
                displaced.SeatId = null;
                displaced.Generation = 4;
                displaced.InactiveSeconds = 0;
            }
        }
        FreeSeat(r, "admin moved them to " + seat.Id);
        if (seat.Vacant) LogSeat(seat, "vacant seat " + seat.Id + " given to " + Who(r) + " by an admin");
        TakeSeat(seat, r);
        r.Generation = seat.Generation;
        r.InactiveSeconds = 0;
        StartLife(r);
        return GiveSeatResult.Ok;
    }

    /// <summary>
    /// Diablerie, vampires only. Weaker (or equal) victim: a stain. Stronger
    /// victim: the diablerist moves down to the victim's generation, taking
    /// the victim's seat when its clan may hold it; a seat of another clan
    /// returns to its elder. Either way the victim is turned to ashes and the
    /// diablerist's Embrace window closes.
    /// </summary>
    public DiablerieOutcome Diablerize(long diableristId, long victimId, VgSettings s, long nowUtc)
    {
        var outcome = new DiablerieOutcome { Kind = DiablerieKind.Invalid, DiableristId = diableristId, VictimId = victimId };
        PlayerRecord diablerist = Get(diableristId), victim = Get(victimId);
        if (diablerist == null || victim == null || diableristId == victimId
            || !diablerist.IsVampire || !victim.IsVampire)
            return outcome;
        // Captured before any change. FreeSeat and TakeSeat below overwrite the seat and
        // generation fields.
        outcome.DiableristGenerationBefore = diablerist.Generation;
        outcome.VictimGenerationBefore = victim.Generation;
        outcome.DiableristSeatBefore = diablerist.SeatId;
        outcome.VictimSeatBefore = victim.SeatId;

        // A vampire of another clan cannot keep the victim's seat: it goes
        // back to its own elder.
        var victimSeat = FindSeat(victim.SeatId);
        bool seatReturned = victimSeat != null && !ClanMayTake(diablerist, victimSeat);
        if (seatReturned)
        {
            outcome.SeatReturnedToElder = victimSeat.Id;
            LogSeat(victimSeat, "seat " + victimSeat.Id + " returns to its elder: "
                + Who(victim) + " was diablerized by " + Who(diablerist) + " of another clan ("
                + diablerist.Bloodline + "; the seat belongs to " + SeatClan(victimSeat) + ")");
        }

        // This branch covers a stronger victim (lower generation number) whose seat belongs to
        // another clan. The drinker takes no seat; the victim's seat is freed later by Ashes.
        // Example: victim 2, drinker 6 gives Max(2, 4) = 4, so the drinker becomes 4. Victim 5,
        // drinker 6 gives 5.
        if (victim.Generation < diablerist.Generation & seatReturned)
        {
            // The drinker steps down to the victim's generation, no lower
            // than the capped one, without a seat.
            outcome.Kind = DiablerieKind.StrongerVictim;
            int toGeneration = Math.Max(victim.Generation, 4);
            if (toGeneration < diablerist.Generation) diablerist.Generation = toGeneration;
            diablerist.InactiveSeconds = 0;
        }
        else if (victim.Generation < diablerist.Generation)
        {
            outcome.Kind = DiablerieKind.StrongerVictim;
            Seat victimStation = victimSeat;
            string freeCause = "diablerie: moved to "
                + (victimStation != null ? victimStation.Id : "generation " + victim.Generation);
            // The victim's seat passes on to the diablerist.
            if (victimStation != null || !GenerationRules.IsCapped(victim.Generation))
                FreeSeat(diablerist, freeCause, victimStation);
            // passesOn keeps the victim's seat from being marked vacant just before the drinker
            // takes it.
            FreeSeat(victim, "diablerie", victimStation);
            if (victimStation != null)
            {
                TakeSeat(victimStation, diablerist);
                diablerist.Generation = victimStation.Generation;
            }
            else if (!GenerationRules.IsCapped(victim.Generation))
            {
                diablerist.Generation = victim.Generation;
            }
            else
            {
                // Capped victim without a seat: the drinker takes an elder
                // seat of that generation their clan may hold; otherwise they
                // drop to the capped generation.
                Seat station = null;
                foreach (Seat x in SeatsOf(victim.Generation))
                    if (x.HeldByElder && !x.Vacant && PlayerMayHold(x) && ClanMayTake(diablerist, x))
                    { station = x; break; }
                if (station != null)
                {
                    FreeSeat(diablerist, freeCause);
                    TakeSeat(station, diablerist);
                    diablerist.Generation = station.Generation;
                }
                else if (diablerist.SeatId == null && 4 < diablerist.Generation)
                    diablerist.Generation = 4;
            }
            // A seatless diablerist may take the victim's clan (settings).
            if (diablerist.SeatId == null && s.TakeVictimBloodline
                && VampireClans24.IsValid(victim.Bloodline))
                diablerist.Bloodline = victim.Bloodline;
            diablerist.InactiveSeconds = 0;
        }
        else
        {
            outcome.Kind = DiablerieKind.WeakerVictim;
            // Negative minutes count as 0. Example: 2.5 minutes gives 150 seconds from now. An
            // earlier stain is replaced, not extended.
            long until = (long)Math.Round(Math.Max(0f, s.StainMinutes) * 60f);
            diablerist.StainUntilUtc = nowUtc + until;
        }

        // Runs after the generation change and before Ashes, so the outcome reads the drinker's
        // final state. Ashes archives the victim with the drinker's name as cause-giver and ends
        // the victim's bonds.
        SealEmbrace(diableristId, FeedSource.Diablerie);
        Ashes(victimId, "diablerie", diableristId, diablerist.Name, nowUtc);
        outcome.DiableristGenerationAfter = diablerist.Generation;
        outcome.DiableristSeatAfter = diablerist.SeatId;
        outcome.DiableristBloodlineAfter = diablerist.Bloodline;
        outcome.StainUntilUtc = diablerist.StainUntilUtc;
        return outcome;
    }

    /// <summary>The ashes move with no recorded cause-giver.</summary>
    public void Ashes(long playerId)
    {
        Ashes(playerId, "ashes", 0, "", 0);
    }

    /// <summary>As Ashes, archiving the life with its cause and who it was
    /// by (diablerist's display name / game id; "" when none).</summary>
    public void Ashes(long playerId, string cause, long byPlayerId, string byName, long nowUtc)
    {
        var r = Get(playerId);
        if (r == null) return;
        ArchiveLife(r, cause, byPlayerId, byName, nowUtc);
        FreeSeat(r);
        r.Generation = 0;
        r.Bloodline = "";
        r.InactiveSeconds = 0;
        r.StainUntilUtc = 0;
        r.PendingTorporDeath = false;
        r.TorporRemainingTicks = 0;
        r.TorporSource = 0;
        r.TorporHasSpot = false;
        r.SireId = 0;
        r.SireLifeId = 0;
        r.EmbracedUtc = 0;
    }

    // ---- inactivity -------------------------------------------------------

    /// <summary>Clears a player's inactivity and records when they were last online.</summary>
    public void MarkOnline(long playerId, long nowUtc)
    {
        var r = Get(playerId);
        if (r == null) return;
        r.InactiveSeconds = 0;
        r.LastOnlineUtc = nowUtc;
    }

    /// <summary>
    /// Advances inactivity for seat holders who are not online. A holder who
    /// crosses the limit is demoted at once; the demotions are returned.
    /// </summary>
    public List<InactivityDemotion> TickInactivity(double dtSeconds, ICollection<long> onlinePlayerIds, VgSettings s)
    {
        var demoted = new List<InactivityDemotion>();
        if (dtSeconds < 0) dtSeconds = 0;
        // Hours become seconds: 72 gives 259200. A limit of 0 or less demotes every offline holder
        // on the next tick.
        double limit = Math.Max(0f, s.InactiveHoursOnline) * 3600.0;
        foreach (PlayerRecord r in Data.Players.Values)
        {
            // Seatless players never accumulate, so a later seat starts from zero.
            if (string.IsNullOrEmpty(r.SeatId)) { r.InactiveSeconds = 0; continue; }
            if (onlinePlayerIds != null && onlinePlayerIds.Contains(r.PlayerId)) { r.InactiveSeconds = 0; continue; }
            r.InactiveSeconds += dtSeconds;
            if (r.InactiveSeconds < limit) continue;
            // Demote frees the seat, so the same player is skipped as seatless on the next tick.
            demoted.Add(Demote(r, s));
        }
        return demoted;
    }

    /// <summary>
    /// Testing support: simulate offline hours for one player. Returns the
    /// resulting demotion if the limit is crossed.
    /// </summary>
    public InactivityDemotion AddInactiveHours(long playerId, double hours, bool online, VgSettings s)
    {
        PlayerRecord r = Get(playerId);
        if (r == null || string.IsNullOrEmpty(r.SeatId)) return null;
        r.InactiveSeconds += Math.Max(0, hours) * 3600.0;
        // Online players still accumulate here but are never demoted. Negative hours add nothing.
        if (online) return null;
        double limit = Math.Max(0f, s.InactiveHoursOnline) * 3600.0;
        return r.InactiveSeconds >= limit ? Demote(r, s) : null;
    }

    private InactivityDemotion Demote(PlayerRecord r, VgSettings s)
    {
        // Read before FreeSeat clears SeatId.
        var d = new InactivityDemotion { PlayerId = r.PlayerId, SeatId = r.SeatId, FromGeneration = r.Generation };
        FreeSeat(r, "inactivity");
        r.Generation = GenerationRules.ClampUncapped(s.DemoteToGeneration);
        r.InactiveSeconds = 0;
        r.PendingDemotionNotice = true;
        d.ToGeneration = r.Generation;
        return d;
    }

    /// <summary>A new vampire life begins.</summary>
    private void StartLife(PlayerRecord r)
    {
        // Does nothing for a player who already has a life, so re-seating or changing generation
        // keeps the same life. The window starts sealed; Embrace opens it afterwards.
        if (r == null || r.LifeId != 0) return;
        r.LifeId = Data.NextLifeId++;
        r.PreviousLifeId = r.LastLifeId;
        r.EmbraceSealed = true;
        r.EmbraceGameTime = 0;
        (r.RevealedVillages ?? (r.RevealedVillages = new List<long>())).Clear();
    }

    /// <summary>
    /// Records that a vampire knows a vampire settlement, by its key.
    /// Returns false when it was already known or cannot be recorded.
    /// </summary>
    public bool RevealVillage(long playerId, long villageKey)
    {
        var r = Get(playerId);
        // Key 0 is never recorded. Villages are cleared with each new or ended life.
        if (r == null || !r.IsVampire || villageKey == 0) return false;
        if (r.RevealedVillages == null) r.RevealedVillages = new List<long>();
        if (r.RevealedVillages.Contains(villageKey)) return false;
        r.RevealedVillages.Add(villageKey);
        return true;
    }

    public bool IsRevealedTo(long playerId, long villageKey)
    {
        var r = Get(playerId);
        return r != null && r.IsVampire && r.RevealedVillages != null && r.RevealedVillages.Contains(villageKey);
    }

    public string RevealedCsv(long playerId)
    {
        var r = Get(playerId);
        return r != null && r.IsVampire ? VillageRules.FormatKeys(r.RevealedVillages) : "";
    }

    /// <summary>
    /// The player's current life (generation, seat, blood path, sire) is
    /// archived unchanged so a later genealogy query can answer for it.
    /// Called before the player's fields are reset. No-op for a mortal
    /// without a life.
    /// </summary>
    private void ArchiveLife(PlayerRecord r, string cause, long byPlayerId, string byName, long nowUtc)
    {
        if (r == null || (!r.IsVampire && r.LifeId == 0)) return;
        // A vampire who never got a life id receives one here, so the archive entry is never id 0.
        if (r.LifeId == 0) r.LifeId = Data.NextLifeId++;
        var a = new ArchivedLife
        {
            LifeId = r.LifeId, PlayerId = r.PlayerId, Name = r.Name ?? "",
            FinalGeneration = r.Generation, Bloodline = r.Bloodline ?? "",
            SireId = r.SireId, SireLifeId = r.SireLifeId, PreviousLifeId = r.PreviousLifeId,
            EmbracedUtc = r.EmbracedUtc, EndedUtc = nowUtc,
            Cause = cause ?? "", CauseByPlayerId = byPlayerId, CauseByName = byName ?? "",
            SeatAtEnd = r.SeatId
        };
        foreach (Life child in ChilderOf(r.LifeId))
        {
            a.ChilderLifeIds.Add(child.LifeId);
            a.ChilderPlayerIds.Add(child.PlayerId);
        }
        // Bonds to a life that ends are history.
        for (int i = Data.Bonds.Count - 1; i >= 0; i--)
        {
            BloodBond b = Data.Bonds[i];
            if (b.BoundLifeId != r.LifeId && b.ToLifeId != r.LifeId) continue;
            b.EndedUtc = nowUtc;
            a.Bonds.Add(b);
            Data.Bonds.RemoveAt(i);
        }
        // Revive counts are keyed by life, so counts for an ended life can never apply again.
        Data.ReviveCounts.RemoveAll(c => c.ReviverLifeId == r.LifeId || c.RevivedLifeId == r.LifeId);
        Data.Archive.Add(a);
        r.LastLifeId = r.LifeId;
        // LifeId 0 lets the next StartLife issue a fresh id. LastLifeId is what PreviousLifeId
        // will point to.
        r.LifeId = 0;
        r.PreviousLifeId = 0;
        r.EmbraceSealed = true;
        r.EmbraceGameTime = 0;
        (r.RevealedVillages ?? (r.RevealedVillages = new List<long>())).Clear();
        Data.Bounties?.Remove(r.PlayerId);
    }

    // ---- lineage queries --------------------------------------------------

    /// <summary>A life, active or ended, as one view.</summary>
    public sealed class Life
    {
        public long LifeId;
        public long PlayerId;
        public string Name = "";
        public string Bloodline = "";
        public int Generation;
        public long SireLifeId;
        public long SireId;
        public long PreviousLifeId;
        public bool Ended;
        public ArchivedLife Archived;       // null while active
        public PlayerRecord Active;         // null once archived
    }

    public Life FindLife(long lifeId)
    {
        if (lifeId == 0) return null;
        foreach (PlayerRecord r in Data.Players.Values)
            if (r.LifeId == lifeId) return FromActive(r);
        foreach (ArchivedLife a in Data.Archive)
            if (a.LifeId == lifeId) return FromArchive(a);
        return null;
    }

    private static Life FromActive(PlayerRecord r)
    {
        return new Life
        {
            LifeId = r.LifeId, PlayerId = r.PlayerId, Name = r.Name ?? "",
            Bloodline = r.Bloodline ?? "", Generation = r.Generation,
            SireLifeId = r.SireLifeId, SireId = r.SireId, PreviousLifeId = r.PreviousLifeId,
            Active = r
        };
    }

    private static Life FromArchive(ArchivedLife a)
    {
        return new Life
        {
            LifeId = a.LifeId, PlayerId = a.PlayerId, Name = a.Name ?? "",
            Bloodline = a.Bloodline ?? "", Generation = a.FinalGeneration,
            SireLifeId = a.SireLifeId, SireId = a.SireId, PreviousLifeId = a.PreviousLifeId,
            Ended = true, Archived = a
        };
    }

    /// <summary>The lives this life is sire to (sire linkage by life id).</summary>
    public List<Life> ChilderOf(long lifeId)
    {
        var result = new List<Life>();
        if (lifeId == 0) return result;
        foreach (PlayerRecord r in Data.Players.Values)
            if (r.LifeId != 0 && r.SireLifeId == lifeId) result.Add(FromActive(r));
        foreach (ArchivedLife a in Data.Archive)
            if (a.SireLifeId == lifeId) result.Add(FromArchive(a));
        // Sorted by life id, which grows with each new life, so fledglings appear in the order
        // their lives began.
        result.Sort((x, y) => x.LifeId.CompareTo(y.LifeId));
        return result;
    }

    /// <summary>
    /// The "who sired whom" answer for a player's current (or, when none,
    /// last) life: the sires upward, then fledglings downward to depth
    /// maxDepth, then the previous life.
    /// </summary>
    public string LineageText(long playerId, int maxDepth = 12)
    {
        PlayerRecord r = Get(playerId);
        if (r == null) return "$vg_cmd_reg_no_such_player";
        long lifeId = r.LifeId != 0 ? r.LifeId : r.LastLifeId;
        Life self = FindLife(lifeId);
        if (self == null) return VgLang.T("$vg_cmd_reg_no_life", new object[] { r.Name });

        var parts = new List<string> { "$vg_cmd_reg_lineage_of" };
        Describe(parts, self);
        parts.Add("$vg_cmd_reg_lineage_sires");
        var seen = new HashSet<long> { self.LifeId };
        Life up = self;
        int depth = 0;
        // Walks up at most maxDepth sires. seen stops a loop in sire links from repeating forever.
        while (depth++ < maxDepth)
        {
            if (up.SireLifeId == 0)
            {
                // The sire-less note only shows on the first step, for an active life with an
                // Embrace time but no sire id (an Embrace with sireId 0).
                parts.Add(up.SireId == 0 && depth == 1 && (up.Active?.EmbracedUtc ?? 0) > 0
                    ? "$vg_cmd_reg_lineage_npc_sire"
                    : depth == 1 ? "$vg_cmd_reg_lineage_none" : "");
                break;
            }
            Life sire = FindLife(up.SireLifeId);
            if (sire == null || !seen.Add(sire.LifeId))
            {
                parts.Add(VgLang.T("$vg_cmd_reg_lineage_sire_missing", new object[] { up.SireLifeId }));
                break;
            }
            // Indent grows two spaces per level. Depth 3 gives the newline, two spaces, then four
            // more.
            parts.Add("\n  " + new string(' ', (depth - 1) * 2));
            Describe(parts, sire);
            up = sire;
        }
        // Fledglings, depth-first.
        parts.Add("$vg_cmd_reg_lineage_fledglings");
        int before = parts.Count;
        // Shares seen with the sire walk, so a life already listed above is not listed again as a
        // fledgling.
        AppendChilder(parts, self.LifeId, 1, maxDepth, seen);
        if (parts.Count == before) parts.Add("$vg_cmd_reg_lineage_none");
        if (self.PreviousLifeId != 0)
        {
            Life previous = FindLife(self.PreviousLifeId);
            if (previous != null)
            {
                parts.Add("$vg_cmd_reg_lineage_previous");
                Describe(parts, previous);
            }
        }
        return LangParts.Concat(parts.ToArray());
    }

    private void AppendChilder(List<string> parts, long lifeId, int depth, int maxDepth, HashSet<long> seen)
    {
        if (depth > maxDepth) return;
        foreach (Life child in ChilderOf(lifeId))
        {
            if (!seen.Add(child.LifeId)) continue;
            parts.Add("\n  " + new string(' ', (depth - 1) * 2));
            Describe(parts, child);
            AppendChilder(parts, child.LifeId, depth + 1, maxDepth, seen);
        }
    }

    private static void Describe(List<string> parts, Life l)
    {
        parts.Add(VgLang.T("$vg_cmd_reg_life", new object[] {
            l.Name, l.LifeId, l.Generation, VampireClans24.Show(l.Bloodline), "" }));
        if (l.Ended && l.Archived != null)
            parts.Add(VgLang.T("$vg_cmd_reg_life_ended", new object[] {
                l.Archived.Cause, string.IsNullOrEmpty(l.Archived.CauseByName) ? "" : VgLang.T("$vg_cmd_reg_by", new object[] { l.Archived.CauseByName }) }));
    }

    /// <summary>
    /// The newest archived lives first: time, name, life id, final
    /// generation, clan, cause and who caused it, seat held at the end (if
    /// any), fledgling count.
    /// </summary>
    public string HistoryText(int count = 20)
    {
        if (Data.Archive.Count == 0) return "$vg_cmd_reg_history_empty";
        var parts = new List<string> { "$vg_cmd_reg_history_head" };
        // From the end of the archive, which ArchiveLife only ever appends to. A count of 0 or
        // less gives the header alone.
        for (int i = Data.Archive.Count - 1, shown = 0; i >= 0 && shown < count; i--, shown++)
        {
            ArchivedLife a = Data.Archive[i];
            parts.Add(VgLang.T("$vg_cmd_reg_history_line", new object[] {
                DateTimeOffset.FromUnixTimeSeconds(Math.Max(0, a.EndedUtc)).UtcDateTime.ToString("yyyy-MM-dd HH:mm"),
                a.Name, a.LifeId, a.FinalGeneration, VampireClans24.Show(a.Bloodline), "", a.Cause }));
            parts.Add(string.IsNullOrEmpty(a.CauseByName) ? "" : VgLang.T("$vg_cmd_reg_by", new object[] { a.CauseByName }));
            parts.Add(a.SeatAtEnd != null ? VgLang.T("$vg_cmd_reg_history_seat_elder", new object[] { a.SeatAtEnd }) : "");
            parts.Add(a.ChilderLifeIds.Count > 0 ? VgLang.T("$vg_cmd_reg_history_fledglings", new object[] { a.ChilderLifeIds.Count }) : "");
        }
        return LangParts.Concat(parts.ToArray());
    }

    // ---- repairs ------------------------------------------------------------

    /// <summary>
    /// Keeps the life counter above every life id in use and gives every
    /// vampire without a life one, in player id order.
    /// </summary>
    private void RepairLives()
    {
        // Sorted so missing life ids are handed out in the same order on every load.
        var ordered = new List<long>(Data.Players.Keys);
        ordered.Sort();
        long highest = 0;
        foreach (PlayerRecord r in Data.Players.Values)
            highest = Math.Max(highest, Math.Max(r.LifeId, r.LastLifeId));
        foreach (ArchivedLife a in Data.Archive)
            highest = Math.Max(highest, a.LifeId);
        // Example: highest id in use 17 gives NextLifeId 18. A counter already above stays.
        if (Data.NextLifeId <= highest) Data.NextLifeId = highest + 1;
        foreach (long id in ordered)
        {
            PlayerRecord r = Data.Players[id];
            if (r.IsVampire && r.LifeId == 0) r.LifeId = Data.NextLifeId++;
        }
    }

    /// <summary>
    /// Every vampire has a valid clan: old values are migrated, a seat's
    /// clan stamp wins, and a vampire left with no valid clan is turned back
    /// into a mortal. Mortals carry no clan.
    /// </summary>
    private void RepairClans()
    {
        var ordered = new List<long>(Data.Players.Keys);
        ordered.Sort();
        foreach (long id in ordered)
        {
            PlayerRecord r = Data.Players[id];
            if (!r.IsVampire)
            {
                if (!string.IsNullOrEmpty(r.Bloodline)) r.Bloodline = "";
                continue;
            }
            // The value before migration, so the log shows what was actually stored.
            string raw = r.Bloodline;   // kept for the log
            if (!VampireClans24.IsValid(r.Bloodline))
                r.Bloodline = VampireClans24.MigrateBloodline(r.Bloodline);

            // The seat's stamp overrides both the stored and the migrated clan.
            string seatClan = SeatClan(FindSeat(r.SeatId));
            if (seatClan != null && r.Bloodline != seatClan)
                r.Bloodline = seatClan;

            if (!VampireClans24.IsValid(r.Bloodline))
            {
                string rendered = string.IsNullOrEmpty(raw) ? "empty" : "'" + raw + "'";
                string reason = "a damaged register value (clan " + rendered + ")";
                // Cure runs first and the cause is recorded after. The plugin takes it through
                // TakeNoSireCause.
                Cure(id, "no_sire", 0, "", 0);
                _noSireCauses[id] = reason;
                SeatLog.Add(Who(r) + ": vampire record without a Blóðætt clan (" + reason + "); turned back into a mortal");
            }
        }
    }

    /// <summary>
    /// Admin order: set a vampire's clan. A player holding a seat stamped
    /// with another clan is refused.
    /// </summary>
    public SetClanResult SetClan(long playerId, string clan)
    {
        var r = Get(playerId);
        if (r == null) return SetClanResult.NoRecord;
        if (!r.IsVampire) return SetClanResult.NotVampire;
        if (!VampireClans24.IsValid(clan)) return SetClanResult.InvalidClan;
        // An unchanged clan answers Unchanged before the seat stamp is checked.
        if (r.Bloodline == clan) return SetClanResult.Unchanged;
        string seatClan = SeatClan(FindSeat(r.SeatId));
        if (seatClan != null && seatClan != clan) return SetClanResult.HoldsOtherClanSeat;
        r.Bloodline = clan;
        return SetClanResult.Ok;
    }

    /// <summary>
    /// Sire correction: records the vampire who made the target, or clears
    /// the mark (sireId 0). The sire must be an existing vampire of the same
    /// clan, of a stronger generation that can embrace.
    /// </summary>
    public SetSireResult SetSire(long playerId, long sireId)
    {
        var r = Get(playerId);
        if (r == null) return SetSireResult.NoRecord;
        if (!r.IsVampire) return SetSireResult.NotVampire;
        if (r.SireId == sireId) return SetSireResult.Unchanged;
        // Clearing is checked before the sire is validated, so 0 always clears.
        if (sireId == 0) { r.SireId = 0; r.SireLifeId = 0; return SetSireResult.Ok; }
        var sire = Get(sireId);
        if (sire == null || sireId == playerId || !sire.IsVampire
            || sire.Bloodline != r.Bloodline || sire.Generation >= r.Generation
            || !GenerationRules.CanEmbrace(sire.Generation))
            return SetSireResult.InvalidSire;
        r.SireId = sireId;
        r.SireLifeId = sire.LifeId;
        return SetSireResult.Ok;
    }

    // ---- elder drain ----------------------------------------------------------

    /// <summary>Drains a seat's elder, with the generation the boss requires.</summary>
    public ElderDrainOutcome DrainElder(long diableristId, string seatId, VgSettings s, long nowUtc)
    {
        return DrainElder(diableristId, seatId, s, nowUtc, VampireBosses.RequiredDrainerGeneration(seatId));
    }

    /// <summary>
    /// A vampire drains the elder holding a seat. A stronger elder's seat is
    /// taken by the drinker; a weaker one leaves a stain. Either way the
    /// drinker's Embrace window closes. requiredGeneration 0 means any.
    /// </summary>
    public ElderDrainOutcome DrainElder(long diableristId, string seatId, VgSettings s, long nowUtc, int requiredGeneration)
    {
        // Starts as Invalid, which is what a missing drinker returns.
        var outcome = new ElderDrainOutcome { Kind = ElderDrainKind.Invalid, SeatId = seatId };
        PlayerRecord drinker = Get(diableristId);
        Seat seat = FindSeat(seatId);
        if (drinker == null) return outcome;
        if (!drinker.IsVampire) { outcome.Kind = ElderDrainKind.NotVampire; return outcome; }
        // The clan check needs a seat, so it is skipped for an unknown seat id, which then fails
        // as NoSuchSeat further down.
        if (seat != null && !ClanMayTake(drinker, seat))
        {
            outcome.Kind = ElderDrainKind.WrongClan;
            outcome.GenerationBefore = drinker.Generation;
            return outcome;
        }
        if (requiredGeneration != 0 && drinker.Generation != requiredGeneration)
        {
            outcome.Kind = ElderDrainKind.WrongGeneration;
            outcome.GenerationBefore = drinker.Generation;
            return outcome;
        }
        if (seat == null || !PlayerMayHold(seat)) { outcome.Kind = ElderDrainKind.NoSuchSeat; return outcome; }
        if (!seat.HeldByElder) { outcome.Kind = ElderDrainKind.SeatHeldByPlayer; return outcome; }
        if (seat.Vacant) { outcome.Kind = ElderDrainKind.SeatVacant; return outcome; }
        outcome.GenerationBefore = drinker.Generation;
        outcome.SeatBefore = drinker.SeatId;
        // Lower number is stronger. Only an elder stronger than the drinker yields the seat; an
        // equal or weaker one leaves a stain.
        if (seat.Generation < drinker.Generation)
        {
            FreeSeat(drinker, "drained the elder of " + seat.Id);
            TakeSeat(seat, drinker);
            drinker.Generation = seat.Generation;
            drinker.InactiveSeconds = 0;
            outcome.Kind = ElderDrainKind.TookSeat;
        }
        else
        {
            drinker.StainUntilUtc = nowUtc + (long)Math.Round(Math.Max(0f, s.StainMinutes) * 60f);
            outcome.StainUntilUtc = drinker.StainUntilUtc;
            outcome.Kind = ElderDrainKind.Stain;
        }
        outcome.GenerationAfter = drinker.Generation;
        SealEmbrace(diableristId, FeedSource.ElderDrain);
        return outcome;
    }

    /// <summary>Records that a player found a lair. False when already known or invalid.</summary>
    public bool DiscoverLair(long playerId, string lairKey)
    {
        var r = Get(playerId);
        if (r == null || string.IsNullOrEmpty(lairKey)) return false;
        // Lairs are not cleared when a life ends, unlike villages.
        if (r.DiscoveredLairs == null) r.DiscoveredLairs = new List<string>();
        if (r.DiscoveredLairs.Contains(lairKey)) return false;
        r.DiscoveredLairs.Add(lairKey);
        return true;
    }

    // ---- revive bonds -----------------------------------------------------------

    /// <summary>
    /// Counts a revive between two current lives and closes the revived
    /// one's Embrace window. Once the count reaches the threshold the
    /// revived life is bound to the reviver's. Returns the new bond when one
    /// was made, else null.
    /// </summary>
    public BloodBond RecordRevive(long reviverId, long revivedId, int threshold, long nowUtc, out int count)
    {
        count = 0;
        PlayerRecord reviver = Get(reviverId), revived = Get(revivedId);
        if (reviver == null || revived == null || reviverId == revivedId
            || reviver.LifeId == 0 || revived.LifeId == 0) return null;
        // Counted per pair of lives, not players, so a new life on either side starts from zero.
        ReviveCount c = Data.ReviveCounts.Find(x => x.ReviverLifeId == reviver.LifeId && x.RevivedLifeId == revived.LifeId);
        if (c == null) { c = new ReviveCount { ReviverLifeId = reviver.LifeId, RevivedLifeId = revived.LifeId, ReviverPlayerId = reviverId, RevivedPlayerId = revivedId }; Data.ReviveCounts.Add(c); }
        c.Count++;
        count = c.Count;
        // Every counted revive seals the revived player's window, before and after the threshold.
        SealEmbrace(revivedId, FeedSource.VampireRevive);
        // A threshold below 1 is treated as 1, so the first revive binds.
        if (c.Count < Math.Max(1, threshold)) return null;
        // A pair already bound is not bound twice. Later revives only raise the count.
        if (Data.Bonds.Exists(x => x.BoundLifeId == revived.LifeId && x.ToLifeId == reviver.LifeId)) return null;
        var bond = new BloodBond
        {
            BoundLifeId = revived.LifeId, BoundPlayerId = revivedId,
            ToLifeId = reviver.LifeId, ToPlayerId = reviverId, SinceUtc = nowUtc
        };
        Data.Bonds.Add(bond);
        return bond;
    }

    /// <summary>True when <paramref name="boundId"/>'s current life is bound to <paramref name="toId"/>'s current life.</summary>
    public bool IsBound(long boundId, long toId)
    {
        PlayerRecord b = Get(boundId), t = Get(toId);
        if (b == null || t == null || b.LifeId == 0 || t.LifeId == 0) return false;
        return Data.Bonds.Exists(x => x.BoundLifeId == b.LifeId && x.ToLifeId == t.LifeId);
    }

    /// <summary>The player's current life's bonds, both directions.</summary>
    public List<BloodBond> BondsOf(long playerId)
    {
        PlayerRecord r = Get(playerId);
        var result = new List<BloodBond>();
        if (r == null || r.LifeId == 0) return result;
        foreach (BloodBond b in Data.Bonds)
            if (b.BoundLifeId == r.LifeId || b.ToLifeId == r.LifeId) result.Add(b);
        return result;
    }

    /// <summary>
    /// Returns false for every seat, so nothing in this class sets Vacant to true. FreeSeat and
    /// RepairSeatLinks only act on that answer.
    /// </summary>
    public bool VacatesWhenLeft(Seat seat)
    {
        return false;
    }

    public string SeatLeftText(string seatId)
    {
        Seat s = FindSeat(seatId);
        return s != null && s.Vacant
            ? "$vg_msg_seat_now_vacant"
            : "$vg_msg_seat_returned";
    }

    public string HolderText(Seat seat)
    {
        if (seat == null) return "-";
        if (!seat.HeldByElder)
        {
            PlayerRecord r = Get(seat.HolderPlayerId);
            // Falls back to the id when the holder has no record.
            return VgLang.T("$vg_cmd_reg_holder_player", new object[] { r?.Name ?? seat.HolderPlayerId.ToString() });
        }
        return seat.Vacant
            ? "$vg_cmd_reg_holder_vacant"
            : VgLang.T("$vg_cmd_reg_holder_elder", new object[] { ElderSeats.ElderDisplay(seat.Id, seat.ElderName) });
    }

    private static string Who(PlayerRecord r)
    {
        return r != null ? string.Format("{0} ({1})", r.Name, r.PlayerId) : "?";
    }

    private void LogSeat(Seat seat, string line)
    {
        SeatLog.Add(line);
    }

    // ---- seat links -----------------------------------------------------------

    /// <summary>
    /// Puts a player on a seat. A seat with a clan stamp gives the player
    /// its clan.
    /// </summary>
    private void TakeSeat(Seat seat, PlayerRecord r)
    {
        seat.HolderPlayerId = r.PlayerId;
        seat.Vacant = false;
        // Each claim gets the next sequence number, so later claims always sort after earlier
        // ones.
        seat.ClaimSeq = Data.NextClaimSeq++;
        r.SeatId = seat.Id;
        // A player who already belongs to the seat's clan is left alone.
        string seatClan = SeatClan(seat);
        // Compared with ordinal string equality. A player already of the seat's clan keeps it
        // unchanged, and the change is logged only when the old clan was a valid one.
        if (seatClan != null && r.Bloodline != seatClan)
        {
            if (VampireClans24.IsValid(r.Bloodline))
                LogSeat(seat, Who(r) + " took seat " + seat.Id + " and joins its clan " + seatClan + " (was " + r.Bloodline + ")");
            r.Bloodline = seatClan;
        }
    }

    /// <summary>
    /// Frees every seat the player holds. A seat that vacates when left is
    /// marked vacant and logged, unless it is the one being passed on.
    /// </summary>
    private void FreeSeat(PlayerRecord r, string why = null, Seat passesOn = null)
    {
        if (r == null) return;
        // Scans every seat, not just SeatId, so a player linked to several seats is cleared from
        // all of them.
        foreach (Seat s in Data.Seats)
            if (s.HolderPlayerId == r.PlayerId)
            {
                s.HolderPlayerId = 0;
                if (s != passesOn && VacatesWhenLeft(s))
                {
                    s.Vacant = true;
                    LogSeat(s, "seat " + s.Id + " is now vacant: " + Who(r) + " left it (" + (why ?? LastCause(r)) + ")");
                }
            }

        r.SeatId = null;
    }

    /// <summary>
    /// The cause the player's last life ended with, for seat-leaving log
    /// lines only; "left" when there is none.
    /// </summary>
    private string LastCause(PlayerRecord r)
    {
        // Only the newest archive entry is checked. Cure and Ashes archive just before freeing the
        // seat, so that entry is this player's.
        if (r.LifeId == 0 && r.LastLifeId != 0 && Data.Archive.Count > 0)
        {
            ArchivedLife a = Data.Archive[Data.Archive.Count - 1];
            if (a.LifeId == r.LastLifeId && !string.IsNullOrEmpty(a.Cause)) return a.Cause;
        }
        return "left";
    }

    /// <summary>
    /// Reconciles the two directions of the seat link and recomputes which
    /// seats are vacant.
    /// </summary>
    private void RepairSeatLinks()
    {
        // 1. Clear every player's pointer; rebuild from the seat records. A
        //    seat whose holder is unknown, already seated, or not allowed
        //    returns to its elder.
        foreach (PlayerRecord r in Data.Players.Values) r.SeatId = null;
        // Step 1 cleared every SeatId, so a non-null SeatId here means this holder already got an
        // earlier seat in this pass. Only the first seat in list order is kept; any later seat
        // with the same holder returns to its elder.
        foreach (Seat s in Data.Seats)
        {
            if (s.HeldByElder) continue;
            PlayerRecord h;
            // When TryGetValue fails, h is left null, so the check below only logs for known
            // holders.
            if (!Data.Players.TryGetValue(s.HolderPlayerId, out h) || h.SeatId != null || !PlayerMayHold(s))
            {
                if (h != null && !PlayerMayHold(s))
                    LogSeat(s, Who(h) + " cannot hold " + s.Id + " (no player reaches the 1st generation); it returns to its elder");
                s.HolderPlayerId = 0;
            }
            else
            {
                h.SeatId = s.Id;
                // A holder's generation is forced to match the seat they keep.
                h.Generation = s.Generation;
            }
        }

        // 2. Nobody who holds nothing may keep the capped rows.
        foreach (PlayerRecord r in Data.Players.Values)
            if (r.SeatId == null && GenerationRules.IsCapped(r.Generation))
                r.Generation = 4;

        // 3. Player-held seats are never vacant.
        foreach (Seat s in Data.Seats)
        {
            if (!s.HeldByElder)
            {
                s.Vacant = false;
            }
            else if (VacatesWhenLeft(s))
            {
                s.Vacant = true;
            }
        }
    }
}
