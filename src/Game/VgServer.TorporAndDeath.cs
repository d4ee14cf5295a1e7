/*
 * Keeps a vampire's torpor on the server: starts it, updates where the body lies and wakes it when
 * its time runs out, and parks it while the vampire is offline or the server restarts. The parked
 * torpor is handed back to the client at the next login. The same state is torn down by final
 * death, which also records the ashes, credits whoever caused it and rebroadcasts the seats. The
 * file also handles beheading, hunger torpor and frenzy reports from clients, the admin torpor,
 * wake and frenzy commands, and counts missions and freed camps for the race unlocks engine.
 * TorporUntil, TorporSourceOf, TorporSpot, PausedTorpor and StakedUntil are shared across these
 * paths and must be cleared together.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game;

///
///Patch 28: the torpor is kept while the vampire is offline and across restarts, the hunger
///torpor, frenzy reports, beheading and final death, and the torpor, wake and frenzy commands.
///Patch 61: the race unlocks counted on the server.
///
static partial class VgServer
{
#region P26 — the torpor

/// <summary>
/// Binds the two server-side unlock rpcs, the boss-death report and the admin command, to their
/// handlers.
/// </summary>
internal static void RegisterRpcs61(ZRoutedRpc rpc)
{
    VgNet.Server(rpc, "VG_Unlocks61_BossDeath", OnBossDeath61);
    VgNet.Server(rpc, "VG_Unlocks61_Admin", OnUnlockAdmin61);
}

/// <summary>
/// Removing the handler before adding it keeps repeated installs from subscribing twice, so each
/// broken totem is counted once.
/// </summary>
internal static void Install61()
{
    ZaltaVel.Settlements.Events43b.TotemBroken -= OnTotemBroken61;
    ZaltaVel.Settlements.Events43b.TotemBroken += OnTotemBroken61;
}

///
///Drops the engine and the bosses counted so far.
///
internal static void Reset61() { _unlocks61 = null; CountedBosses61.Clear(); }

///
///The unlocks engine, made once the register is loaded.
///
internal static ZaltaVel.Logic.Unlocks61.Unlocks61Server Unlocks61Engine()
{
    // Until the register is loaded there is nothing to count against, so callers get null and must
    // use ?. or check for it.
    if (_register == null)
        return null;
    // The engine is built lazily on the first call after load and then reused; Reset61 clears it
    // so the next call builds a fresh one.
    return _unlocks61 ?? (_unlocks61 = new ZaltaVel.Logic.Unlocks61.Unlocks61Server(new Unlocks61Host()));
}

/// <summary>
/// Per-frame driver for the unlocks engine; it does nothing while the register is not loaded.
/// </summary>
static void TickUnlocks61(float dt)
{
    var u = Unlocks61Engine();
    if (u == null)
        return;
    // The flag is raised only for the duration of the engine tick, and the finally lowers it even
    // when Tick throws.
    _placesUnlocks61 = true;
    try { u.Tick(dt); }
    finally { _placesUnlocks61 = false; }
}

///
///A mission done: count it.
///
static void NoteMission61(long playerId)
{
    // A failure here is logged as a warning and swallowed, so a counting error never breaks
    // mission completion.
    try
    {
        // The online list is refreshed first so the engine sees who is connected at the moment of
        // the count.
        _online = CollectOnline();
        Unlocks61Engine()?.OnMission(playerId);
    }
    catch (Exception e) { Plugin.Log.LogWarning("Race unlocks: mission not counted: " + e.Message); }
}

///
///A freed camp: count it for the player who broke the totem.
///
internal static void OnTotemBroken61(long playerId, Vector3 totem, string clan, bool takenPlace)
{
    // A totem broken with no player id (0) has nobody to credit and is ignored.
    if (playerId == 0)
        return;
    try
    {
        _online = CollectOnline();
        Unlocks61Engine()?.OnCampFreed(playerId);
    }
    catch (Exception e) { Plugin.Log.LogWarning("Race unlocks: freed camp not counted: " + e.Message); }
}

/// <summary>
/// Walks the live torpors each tick: players who went offline have theirs parked, and online ones
/// have their spot followed and are woken once the deadline passes.
/// </summary>
static void TickTorpor28(System.Collections.Generic.HashSet<long> onlineIds, ref bool dirty)
{
    long now = VgState.NowTicks();
    // The loop runs over a copy, because both the Remove calls and Wake28 change TorporUntil
    // during the walk.
    foreach (var e in TorporUntil.ToList())
    {
        long id = e.Key;
        if (!onlineIds.Contains(id))
        {
            // Only a vampire with time still left is parked; anyone else offline simply loses the
            // live torpor.
            var r = _register.Get(id);
            if (r != null && r.IsVampire && e.Value > now)
            {
                TorporSource lost;
                // Left holds the remaining ticks. With no recorded source it falls back to Death,
                // and the spot is copied only when one was tracked.
                PausedTorpor[id] = new KeptTorpor28 { Left = e.Value - now,
                    Source = TorporSourceOf.TryGetValue(id, out lost) ? lost : TorporSource.Death,
                    HaveSpot = TorporSpot.TryGetValue(id, out var sp), Spot = sp };
                // Marks the state as changed so the caller knows there is something new to save.
                dirty = true;
                Plugin.Log.LogInfo(string.Format("{0} left in torpor; the torpor resumes at their next login ({1} s left).", r.Name, (e.Value - now) / TimeSpan.TicksPerSecond));
            }
            // The live entries go in every offline case, parked or not, while TorporSpot is left
            // in place for the save.
            TorporUntil.Remove(id);
            TorporSourceOf.Remove(id);
        }
        else
        {
            // The saved spot follows where they are now, not where they fell.
            var watched = FindOnlineByPlayerId(id);
            if (watched?.Zdo != null)
                TorporSpot[id] = watched.Zdo.GetPosition();
            // A deadline equal to now counts as expired, so the wake uses the timer kind with no
            // waker.
            if (e.Value <= now)
                Wake28(id, WakeKind.Timer, 0, "");
        }
    }
    // Staked players' spots are kept up to date as well.
    foreach (var e in StakedUntil)
    {
        // Only TorporSpot is written inside this loop, so StakedUntil can be walked directly.
        var watched = FindOnlineByPlayerId(e.Key);
        if (watched?.Zdo != null)
            TorporSpot[e.Key] = watched.Zdo.GetPosition();
    }
}

///
///Copies the torpors into the register for saving, with the spot where each one lies.
///
static void SyncTorporToRegister28()
{
    // Before the register is loaded there are no records to write into.
    if (_register == null)
        return;
    long now = VgState.NowTicks();
    long maxTicks = VgConfig28.MaxWakeTicks;
    foreach (var r in _register.Data.Players.Values)
    {
        if (r == null)
            continue;
        long remaining = 0;
        var source = TorporSource.None;
        // A live torpor takes priority over a parked one; its remainder is computed by
        // Torpor28.RemainingToKeep, and the source again falls back to Death.
        if (TorporUntil.TryGetValue(r.PlayerId, out var until))
        { remaining = Torpor28.RemainingToKeep(r.IsVampire, until, now, maxTicks); source = TorporSourceOf.TryGetValue(r.PlayerId, out var s) ? s : TorporSource.Death; }
        else if (PausedTorpor.TryGetValue(r.PlayerId, out var p) && r.IsVampire)
        { remaining = Math.Min(p.Left, maxTicks); source = p.Source; }
        // Players with neither a live nor a parked torpor are written as 0 and None, which clears
        // any older saved value.
        r.TorporRemainingTicks = remaining;
        r.TorporSource = (int)source;
        // When no live spot exists, the parked spot is assigned into spot inside the condition, so
        // spot ends up holding whichever of the two was found.
        bool haveSpot = TorporSpot.TryGetValue(r.PlayerId, out var spot) ||
            (PausedTorpor.TryGetValue(r.PlayerId, out var pp) && pp.HaveSpot && (spot = pp.Spot) == spot);
        // The spot is kept only while there is a torpor or a stake to carry it.
        bool torporNow = remaining > 0 || r.StakeRemainingTicks > 0;
        r.TorporHasSpot = torporNow && haveSpot;
        // Without a spot to keep, the coordinates are zeroed, so no stale position stays in the
        // record.
        r.TorporX = torporNow && haveSpot ? spot.x : 0f;
        r.TorporY = torporNow && haveSpot ? spot.y : 0f;
        r.TorporZ = torporNow && haveSpot ? spot.z : 0f;
    }
}

///
///Reads what the records kept back in: per player, the remainder and where they were down.
///Only the server side works from them; the clients get the same figure at their next login.
///
static void RestoreTorporFromRegister28()
{
    // Runs against the loaded register; it only fills the in-memory tables and leaves the records
    // unchanged.
    if (_register == null)
        return;
    long maxTicks = VgConfig28.MaxWakeTicks;
    int resumed = 0;
    foreach (var r in _register.Data.Players.Values)
    {
        if (r == null)
            continue;
        // The spot comes back for anyone whose record flags one, not just vampires, so a stake
        // carried over also gets its position back.
        if (r.TorporHasSpot)
            TorporSpot[r.PlayerId] = new Vector3(r.TorporX, r.TorporY, r.TorporZ);
        // A torpor is parked only for a vampire with time left. It is re-capped at the configured
        // maximum wake time in case the record holds more.
        if (r.IsVampire && r.TorporRemainingTicks > 0)
        {
            PausedTorpor[r.PlayerId] = new KeptTorpor28
            {
                Left = Math.Min(r.TorporRemainingTicks, maxTicks),
                Source = (TorporSource)r.TorporSource,
                HaveSpot = r.TorporHasSpot,
                Spot = new Vector3(r.TorporX, r.TorporY, r.TorporZ)
            };
            // This counts only parked torpors, for the single summary line below.
            resumed++;
        }
    }
    if (resumed > 0)
        Plugin.Log.LogInfo(string.Format("{0} torpor(s) from before the restart resume at the vampire's next login.", resumed));
}

/// <summary>
/// TimeSpan ticks are 1e7 per second, so 90 s gives 900,000,000 ticks; negative seconds are clamped
/// to 0.
/// </summary>
static long Ticks(float seconds) => (long)(Math.Max(0f, seconds) * 1e7f);

/// <summary>
/// Records a new live torpor from now and returns its deadline in ticks, which the callers send on
/// to the client.
/// </summary>
static long BeginTorpor28(OnlinePlayer o, PlayerRecord r, TorporSource source, float seconds)
{
    long until = VgState.NowTicks() + Ticks(seconds);
    TorporUntil[o.PlayerId] = until;
    TorporSourceOf[o.PlayerId] = source;
    // The spot is taken from the body's current position when it has a ZDO; otherwise any earlier
    // spot stays.
    if (o.Zdo != null)
        TorporSpot[o.PlayerId] = o.Zdo.GetPosition();
    Plugin.Log.LogInfo(string.Format("Torpor: {0} (gen {1}) for {2:0} s ({3}).", o.Name, r?.Generation, seconds, Torpor28.SourceWord(source)));
    // This is a tab-separated line with a UTC invariant-culture timestamp, in the same layout as
    // the other log lines in this file.
    WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}\t{2}({3})\tsource={4}\tseconds={5:0}", DateTime.UtcNow, "torpor", o.Name, o.PlayerId,
        Torpor28.SourceWord(source), seconds));
    return until;
}

///
///Wakes the vampire back up. Returns false when there was nothing to wake.
///
internal static bool Wake28(long playerId, WakeKind kind, long byUid, string byName)
{
    // Each torpor table is cleared whatever happens, so even a call that returns false leaves no
    // parked torpor or spot behind.
    bool wasTormented = TorporUntil.Remove(playerId);
    TorporSourceOf.TryGetValue(playerId, out var source);
    TorporSourceOf.Remove(playerId);
    // A wake that takes the torpor must take the stake with it too.
    bool wasStaked = StakedUntil.ContainsKey(playerId);
    if (wasStaked)
    {
        // For a stake the source is reported as Stake. The unstake is credited to byName, or to
        // the wake word when byName is null.
        source = TorporSource.Stake;
        Unstake(playerId, "", byName ?? Torpor28.WakeWord(kind));
    }
    PausedTorpor.Remove(playerId);
    TorporSpot.Remove(playerId);
    // False only when there was neither a timed torpor nor a stake; a parked torpor alone is
    // cleared silently.
    if (!wasTormented && !wasStaked)
        return false;
    // Any ongoing sessions involving the woken player are cancelled with the torpor-ended reason.
    CancelSessionsWith(playerId, "$vg_reason_server_torpor_ended");
    var o = FindOnlineByPlayerId(playerId);
    if (o != null)
        VgNet.ToPeer(o.Uid, "VG_TorporWake", VgNet.Pkg((int)kind, byUid, byName ?? ""));
    // If there is no register or record, the log falls back to the numeric player id.
    var name = _register?.Get(playerId)?.Name ?? playerId.ToString(CultureInfo.InvariantCulture);
    Plugin.Log.LogInfo("Torpor: " + name + " woke (" + Torpor28.WakeWord(kind) + (string.IsNullOrEmpty(byName) ? "" : " by " + byName) + ").");
    WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}\t{2}({3})\thow={4}\tsource={5}\tby={6}", DateTime.UtcNow, "torpor_wake", name, playerId, Torpor28.WakeWord(kind), Torpor28.SourceWord(source), string.IsNullOrEmpty(byName) ? "-" : byName));
    return true;
}

internal static void ReviveFromTorpor28(long victimId, long reviverUid, string reviverName)
{
    // The approval is noted before the wake, which then credits the reviver by uid and name with
    // the Blood kind.
    NoteReviveApproved(victimId, reviverUid);
    Wake28(victimId, WakeKind.Blood, reviverUid, reviverName);
}

///
///Sends the kept torpor back to a vampire who logs in while one is on record, at the figure
///the server calculated for them and the spot it kept.
///
static void GreetTorpor28(OnlinePlayer o, PlayerRecord r)
{
    // A staked player with no parked torpor still gets the stake deadline and saved spot resent,
    // so the client lies back down.
    bool stayDown = IsServerStaked(o.PlayerId);
    if (!PausedTorpor.TryGetValue(o.PlayerId, out var p))
    {
        if (stayDown && TorporSpot.TryGetValue(o.PlayerId, out var st))
            VgNet.ToPeer(o.Uid, "VG_TorporResume", VgNet.Pkg(StakedUntil[o.PlayerId], (int)TorporSource.Stake, true, st.x, st.y, st.z));
        return;
    }
    // The parked entry is used up here. A player who is no longer a vampire loses it without
    // resuming.
    PausedTorpor.Remove(o.PlayerId);
    // Only a vampire resumes the torpor.
    if (!r.IsVampire)
        return;
    // At least one second is granted, so a parked remainder of 0.3 s still resumes as a one-second
    // torpor.
    long until = VgState.NowTicks() + Math.Max(TimeSpan.TicksPerSecond, p.Left);
    TorporUntil[o.PlayerId] = until;
    TorporSourceOf[o.PlayerId] = p.Source;
    if (p.HaveSpot)
        TorporSpot[o.PlayerId] = p.Spot;
    // The client receives the absolute deadline and source. The spot is sent with its HaveSpot
    // flag, and the coordinates are only meaningful when that flag is true.
    VgNet.ToPeer(o.Uid, "VG_TorporResume", VgNet.Pkg(until, (int)p.Source, p.HaveSpot, p.Spot.x, p.Spot.y, p.Spot.z));
    Plugin.Log.LogInfo(string.Format("{0} logged in while in torpor: {1} s left ({2}).", o.Name, p.Left / TimeSpan.TicksPerSecond, Torpor28.SourceWord(p.Source)));
}
#endregion

#region P28 — harder death
///
///Behead a vampire lying in torpor.
///
static void OnBehead(long sender, ZPackage pkg)
{
    // The victim's ZDOID is read before the config and rate checks, so the package is consumed
    // whatever the outcome.
    if (!Ready(sender, out var o, out var r))
        return;
    var victimZdoId = pkg.ReadZDOID();
    if (!VgConfig28.BeheadEnabled.Value)
        return;
    if (!AllowReport(sender, "behead"))
        return;
    var victimZdo = ZDOMan.instance.GetZDO(victimZdoId);
    var victimId = victimZdo?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
    var victim = victimId != 0 ? FindOnlineByPlayerId(victimId) : null;
    // Both victim and headsman must be online with a ZDO, and the victim must have a record.
    var victimRecord = victimId != 0 ? _register.Get(victimId) : null;
    if (victim == null || victimRecord == null || o.Zdo == null)
        return;
    // Every rule lives in FinalDeath28.CanBehead: self, vampirism, helplessness of each side,
    // death flag and distance. Anything but Ok is logged and dropped.
    var why = FinalDeath28.CanBehead(true, true, false, victimId == o.PlayerId,
        victimRecord.IsVampire, Helpless(victimId),
        victimZdo.GetBool(ZDOVars.s_dead, false),
        Vector3.Distance(o.Zdo.GetPosition(), victimZdo.GetPosition()),
        Helpless(o.PlayerId));
    if (why != BeheadCheck.Ok)
    {
        Plugin.Log.LogInfo(string.Format("Beheading of {0} by {1} refused ({2}).", victimRecord.Name, o.Name, why));
        return;
    }
    // Position and generation are read before FinalDeathServer28 runs, because it ashes the record
    // and the effects and log need the values from before that.
    var at = victimZdo.GetPosition();
    int generation = victimRecord.Generation;
    FinalDeathServer28(victim, victimRecord, "behead", o.PlayerId, o.Name);
    VgNet.ToPeer(victim.Uid, "VG_Beheaded", VgNet.Pkg(o.Name ?? ""));
    VgNet.ToPeer(o.Uid, "VG_Message", VgNet.Pkg(VgLang.T("$vg_msg_p28_behead_done", victimRecord.Name)));
    VgNet.ToEveryone("VG_BeheadFx", VgNet.Pkg(victimZdoId, at.x, at.y, at.z));
    WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}\tvictim={2}({3})\tgen={4}\tby={5}({6})\tby_vampire={7}",
        DateTime.UtcNow, "behead", victimRecord.Name, victimId, generation, o.Name, o.PlayerId, r.IsVampire ? "yes" : "no"));
}

/// <summary>
/// Ends a body's torpor and stake state for anyone; for a vampire it then settles the bounty, ashes
/// the record, credits the cause, saves, and pushes the new state out.
/// </summary>
static void FinalDeathServer28(OnlinePlayer o, PlayerRecord r, string cause, long creditId, string creditName)
{
    // Helplessness is captured before the stake and torpor are cleared, so the log reflects the
    // state at the moment of death.
    bool naked = Helpless(o.PlayerId);
    string seat = r.SeatId;
    int was = r.Generation;
    Unstake(o.PlayerId, null, "final death");
    CancelSessionsWith(o.PlayerId, VgLang.T("$vg_reason_diablerie_final_death"));
    TorporUntil.Remove(o.PlayerId);
    TorporSourceOf.Remove(o.PlayerId);
    PausedTorpor.Remove(o.PlayerId);
    TorporSpot.Remove(o.PlayerId);
    // A non-vampire stops here, with the stake and torpor already cleared.
    if (!r.IsVampire)
        return;
    // Any cause other than fire or behead is recorded as a sun death.
    var diablerie = cause == "fire" ? "final_death_fire" : cause == "behead" ? "final_death_behead" : "final_death_sun";
    // A failed bounty payout must not stop the final death itself.
    try { BountyOnFinalDeath40(o.PlayerId, creditId); }
    catch (Exception e) { Plugin.Log.LogWarning("Bounty final payout failed: " + e.Message); }
    // Ashes receives an empty string instead of a null credit name.
    _register.Ashes(o.PlayerId, diablerie, creditId, creditName ?? "", NowUtc);
    // No feat is raised when the credit goes to the victim themselves.
    if (creditId != o.PlayerId)
        RaiseFeat67(creditId, Logic.Feats67.FeatKind67.VampireFinalDeath, 1, cause ?? "", o.PlayerId);
    ZaltaVel.Game.SectClans.VampireClanMoves.OnLeftVampirism(o.PlayerId);
    // The save comes before the push and seat broadcast, so what clients see matches what is
    // stored.
    Save();
    Push(o, r);
    BroadcastSeats(true);
    // Credit shows as "?" when nobody is credited (id 0), and as the id when there is no name.
    string by = creditId == 0 ? "?" : creditName ?? creditId.ToString(CultureInfo.InvariantCulture);
    Plugin.Log.LogInfo(string.Format("FINAL DEATH: {0} (gen {1}) {2} in torpor (cause: {3}, by {4}).", o.Name, was, cause == "behead" ? "was beheaded" : "burned", cause, by) +
        (seat != null ? " Seat " + seat + " " + VgText.Resolve(_register.SeatLeftText(seat)) + "." : "") +
        (naked ? "" : " (The server had no torpor or stake on record.)"));
    WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}\tvictim={2}({3})\tgen={4}\tcause={5}\tstaker={6}({7})\tseat={8}->elder",
        DateTime.UtcNow, "final_death", o.Name, o.PlayerId, was, cause, by, creditId, seat ?? "-"));
}

#endregion

#region P28 — the commands of the new maps
///
///Runs the torpor, wake and frenzy commands; any other sub-command is not handled here.
///
static string RunCommand28(OnlinePlayer self, PlayerRecord me, string sub, string[] a)
{
    // Returns null for unhandled sub-commands. For handled ones it returns the reply text, either
    // an error or a success message.
    switch (sub)
    {
        case "torpor":
        {
            var target = me;
            float? minutes = null;
            // With only one word, the target defaults to the sender and the default wake time
            // applies.
            if (a.Length > 1)
            {
                var given = a[a.Length - 1];
                var words = a;
                // The last word is taken as minutes only when a name would still be left; for
                // example, with three words the last one is dropped and the first two go to
                // Target.
                if (Torpor28.ParseMinutes(given, out var bad) is float m && a.Length > 2)
                {
                    minutes = m;
                    words = a.Take(a.Length - 1).ToArray();
                }
                // A figure that cannot be used as minutes gets the usage rather than being
                // taken for a name.
                else if (!bad && a.Length > 2 && float.TryParse(given, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    return VgLang.T("$vg_cmd_p28_torpor_usage", NameUsage);
                // Target reports a failure as a message and success as null, setting target either
                // way.
                string err = Target(words, TorporSpec, VgLang.T("$vg_cmd_p28_torpor_usage", NameUsage), out target, out _);
                if (err != null)
                    return err;
            }
            return AdminTorpor28(target, minutes);
        }
        case "wake":
            // The ?? runs the action only when Target returned null, meaning the target resolved.
            return Target(a, WakeSpec, VgLang.T("$vg_cmd_p28_wake_usage", NameUsage), out var woken, out _) ?? AdminWake28(woken, self);
        case "frenzy":
            return Target(a, FrenzySpec, VgLang.T("$vg_cmd_p28_frenzy_usage", NameUsage), out var frenzied, out _) ?? AdminFrenzy28(frenzied);
        default:
            return null;
    }
}

static string AdminTorpor28(PlayerRecord target, float? minutes)
{
    // Each check returns its own message; the torpor starts only for an online vampire, whose ZDO
    // must agree, who is not already helpless and not in mist.
    var o = FindOnlineByPlayerId(target.PlayerId);
    if (o == null)
        return VgLang.T("$vg_cmd_server_must_be_online", target.Name);
    if (!target.IsVampire || !VgState.VampirizmVampire(o.Zdo))
        return VgLang.T("$vg_cmd_p28_not_vampire", target.Name);
    if (Helpless(target.PlayerId))
        return VgLang.T("$vg_cmd_p28_already_torpid", target.Name);
    if (VgState.InMist(o.Zdo))
        return VgLang.T("$vg_cmd_p28_in_mist", target.Name);
    // Minutes become seconds, so 2.5 min gives 150 s and the reply shows "2.5". Without minutes,
    // the player's normal wake time is used.
    float seconds = minutes.HasValue ? minutes.Value * 60f : WakeSecondsFor(target);
    long til = BeginTorpor28(o, target, TorporSource.Admin, seconds);
    // The client is forced down with the same deadline that BeginTorpor28 stored.
    VgNet.ToPeer(o.Uid, "VG_ForceTorpor", VgNet.Pkg(til, (int)TorporSource.Admin));
    return VgLang.T("$vg_cmd_p28_torpor_done", target.Name, (seconds / 60f).ToString("0.#", CultureInfo.InvariantCulture));
}

static string AdminWake28(PlayerRecord target, OnlinePlayer by)
{
    // The wake is always credited to "admin" with no uid, and a false return means there was no
    // torpor or stake.
    if (!Wake28(target.PlayerId, WakeKind.Admin, 0, "admin"))
        return VgLang.T("$vg_cmd_p28_not_torpid", target.Name);
    return VgLang.T("$vg_cmd_p28_wake_done", target.Name);
}

static string AdminFrenzy28(PlayerRecord target)
{
    var o = FindOnlineByPlayerId(target.PlayerId);
    if (o == null)
        return VgLang.T("$vg_cmd_server_must_be_online", target.Name);
    if (!target.IsVampire || !VgState.VampirizmVampire(o.Zdo))
        return VgLang.T("$vg_cmd_p28_not_vampire", target.Name);
    if (Helpless(target.PlayerId))
        return VgLang.T("$vg_cmd_p28_frenzy_helpless", target.Name);
    // The configured frenzy length is sent to the client, which runs the frenzy; the reply shows
    // it rounded to whole seconds.
    float secs = VgConfig28.FrenzySeconds.Value;
    VgNet.ToPeer(o.Uid, "VG_FrenzyForce", VgNet.Pkg(secs));
    return VgLang.T("$vg_cmd_p28_frenzy_done", target.Name, secs.ToString("0", CultureInfo.InvariantCulture));
}

///
///Admin commands are for the living: while the sender is helpless the ordinary set refuses,
///and only the ones allowed in torpor are let through.
///
static string TorporCommandRefusal28(long sender, string[] words)
{
    // Null means the command may proceed: the sender is unknown, not helpless, or the command is
    // allowed in torpor.
    var o = _online.FirstOrDefault(x => x.Uid == sender);
    if (o == null || !Helpless(o.PlayerId))
        return null;
    if (!Torpor28.CommandAllowedInTorpor(words))
        return "$vg_cmd_p28_only_help";
    return null;
}

#endregion

///
///Registers patch 28's rpcs.
///
internal static void RegisterRpcs28(ZRoutedRpc rpc)
{
    // The first four are handlers for client reports, and the rest are the client-side receivers
    // of the server messages sent in this file.
    VgNet.Server(rpc, "VG_HungerTorpor", OnHungerTorpor);
    VgNet.Server(rpc, "VG_FrenzyState", OnFrenzyState);
    VgNet.Server(rpc, "VG_Behead", OnBehead);
    VgNet.Server(rpc, "VG_TorporResumeLog", OnTorporResumeLog);
    VgNet.Client(rpc, "VG_TorporResume", VgClient.OnTorporResume);
    VgNet.Client(rpc, "VG_TorporWake", VgClient.OnTorporWake);
    VgNet.Client(rpc, "VG_FrenzyForce", Torpor28Game.FrenzyClient28.OnForce);
    VgNet.Client(rpc, "VG_Beheaded", VgClient.OnBeheaded);
    VgNet.Client(rpc, "VG_BeheadFx", Torpor28Game.BeheadClient28.OnFx);
}

///
///A vampire's client reports that hunger has taken them down.
///
static void OnHungerTorpor(long sender, ZPackage pkg)
{
    // The package carries nothing to read. Rate limiting happens after the sender is resolved.
    if (!Ready(sender, out var o, out var r))
        return;
    if (!AllowReport(sender, "hunger"))
        return;
    // A report is ignored unless the sender is a live vampire by both record and ZDO, not already
    // helpless and not in mist.
    if (!r.IsVampire || !VgState.VampirizmVampire(o.Zdo) || Helpless(o.PlayerId) || VgState.InMist(o.Zdo) || o.Zdo.GetBool(ZDOVars.s_dead, false))
        return;
    // The torpor length comes from the player's record, and the client is told the same deadline.
    float seconds = WakeSecondsFor(r);
    long til = BeginTorpor28(o, r, TorporSource.Hunger, seconds);
    VgNet.ToPeer(o.Uid, "VG_ForceTorpor", VgNet.Pkg(til, (int)TorporSource.Hunger));
}

///
///A frenzy begins or ends; mortals close enough to see its start are told.
///
static void OnFrenzyState(long sender, ZPackage pkg)
{
    if (!Ready(sender, out var o, out var r))
        return;
    // Both fields are read before the rate check, so the package is always fully consumed.
    bool begins = pkg.ReadBool();
    string ended = pkg.ReadString();
    if (!AllowLogReport(sender, "frenzy"))
        return;
    // Reports from non-vampires are dropped without being logged.
    if (!r.IsVampire)
        return;
    WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}\t{2}({3})\t{4}\tend={5}", DateTime.UtcNow, "frenzy", o.Name, o.PlayerId,
        begins ? "begin" : "end", string.IsNullOrEmpty(ended) ? "-" : ended));
    Plugin.Log.LogInfo("Frenzy: " + o.Name + " " + (begins ? "began" : "ended (" + ended + ")") + ".");
    // Only the start of a frenzy is revealed, and only when the frenzied player has a ZDO to
    // measure from.
    if (!begins || o.Zdo == null)
        return;
    float reveal = VgConfig28.FrenzyRevealMeters.Value;
    foreach (var other in _online)
    {
        if (other == o || other.Zdo == null)
            continue;
        var otherRecord = _register.Get(other.PlayerId);
        // A player with no record counts as mortal.
        bool mortal = otherRecord == null || !otherRecord.IsVampire;
        float distance = Vector3.Distance(other.Zdo.GetPosition(), o.Zdo.GetPosition());
        // Frenzy28.Reveals decides from the observer's state, their distance and the configured
        // reveal range.
        if (Frenzy28.Reveals(mortal, false, false, other.Zdo.GetBool(ZDOVars.s_dead, false), distance, reveal))
            VgNet.ToPeer(other.Uid, "VG_Message", VgNet.Pkg(VgLang.T("$vg_msg_p28_frenzy_seen", o.Name)));
    }
}

///
///Where a resumed torpor put the vampire, and why, if the saved spot was not used.
///
static void OnTorporResumeLog(long sender, ZPackage pkg)
{
    // The client reports the outcome after applying a resumed torpor; the server only logs it.
    if (!Ready(sender, out var o, out _))
        return;
    string how = pkg.ReadString();
    string reason = pkg.ReadString();
    // All fields are read before the rate check, so a dropped report still consumes its package.
    var at = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
    if (!AllowLogReport(sender, "torpor-resume"))
        return;
    // A non-empty reason means the client did not use the saved spot, and the text carries why.
    Plugin.Log.LogInfo("Torpor resume: " + o.Name + " lies " + how + " at " + Fmt(at) +
        (string.IsNullOrEmpty(reason) ? "." : " (the saved spot was not safe: " + reason + ")."));
    WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}\t{2}({3})\t{4}\treason={5}\tat={6}", DateTime.UtcNow, "torpor_resume", o.Name, o.PlayerId,
        how, string.IsNullOrEmpty(reason) ? "-" : reason, Fmt(at)));
}
}
