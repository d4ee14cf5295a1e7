/*
 * Pure decision helpers for settlements: they parse the party and settlement pardon chat commands,
 * decide whether a seer may be placed, whether a betrayal has faded, how many camp guards to
 * spawn, and whether a settler turns on a player. No method keeps state, so callers gather the
 * world facts first and act on the returned verdict.
 */
using System; using System.Collections.Generic;
namespace ZaltaVel.Logic.Settlements43 {
 public static class Answers44 {
    /// <summary>
    /// IsPartyUsage is true for "party" followed by anything other than exactly "recall", e.g.
    /// {"party","x"} or {"party","recall","now"}. A seer qualifies only in state 0, not captive,
    /// and at or inside the radius.
    /// </summary>
    public const string PartyWord = "party", RecallWord = "recall", RetiredPartyCommand = "vs_party", SeerPrefab = "VS_Seer"; public static bool IsPartyCommand(string[] args) { return args != null && args.Length >= 1 && string.Equals(args[0], PartyWord, StringComparison.OrdinalIgnoreCase); } public static bool IsPartyRecall(string[] args) { return IsPartyCommand(args) && args.Length == 2 && string.Equals(args[1], RecallWord, StringComparison.OrdinalIgnoreCase); } public static bool IsPartyUsage(string[] args) { return IsPartyCommand(args) && args.Length != 1 && !IsPartyRecall(args); } public static bool IsPlaceSeer(string prefab, int state, bool captive, float distanceToHeart, float radius) { return prefab != null && RaceLooks73.IsSeerPrefab(prefab) && state == 0 && !captive && distanceToHeart <= radius; }
    public const string BetrayalSection = "Settlements", BetrayalForgiveKey = "BetrayalForgiveDays";
    public const int DefaultBetrayalForgiveDays = 10, UnknownDay = -1;
    /// <summary>
    /// A zero or negative forgiveDays turns fading off, and an unknown start day (-1) never fades;
    /// e.g. began 3, today 13, forgiveDays 10 gives 10 &gt;= 10, so it fades.
    /// </summary>
    public static bool BetrayalFades(int beganDay, int today, int forgiveDays) { if (forgiveDays <= 0) return false; if (beganDay < 0) return false; return today - beganDay >= forgiveDays; }
    public static string ReasonWord(BetrayalClear44 reason) { switch (reason) { case BetrayalClear44.Fade: return "fade"; case BetrayalClear44.Pardon: return "pardon"; case BetrayalClear44.Buyback: return "buyback"; default: return "unknown"; } }
    // "settlement pardon <Name>" -> the settlement to pardon; null if not asked.
    public static string PardonName(string[] a) {
        if (a == null || a.Length < 2) return null;
        if (!string.Equals(a[0], "settlement", StringComparison.OrdinalIgnoreCase)) return null;
        if (!string.Equals(a[1], "pardon", StringComparison.OrdinalIgnoreCase)) return null;
        // A bare "settlement pardon" returns an empty string, not null, so callers can tell a
        // missing name from no command; the words of a multi-word name are joined with single
        // spaces.
        return a.Length >= 3 ? string.Join(" ", a, 2, a.Length - 2).Trim() : "";
    }
    public const string KeyCampGuard = "vg_s43_camp_guard"; public const int DefaultCampGuards = 4; public const float DefaultCampGuardRespawnMinutes = 30f, CampGuardSpawnRange = 300f, CampGuardRing = 6f, CampGuardSearch = 30f;
    public static int CampGuardsToSpawn(bool totemStands, bool playerNear, int wanted, int living, bool stockedBefore, bool respawnDue) {
        if (!totemStands || !playerNear || wanted <= 0) return 0;
        // A negative living count counts as zero; e.g. wanted 4, living 1 gives 3, unless the camp
        // was stocked before and no respawn is due.
        int need = Math.Max(0, wanted - Math.Max(0, living)); if (need == 0) return 0; if (stockedBefore && !respawnDue) return 0; return need; }
    public static bool IsCampOccupant(string prefab) { return prefab == "VS_Raider"; }
    public static bool Shunned(bool isVampire, bool revealedHere) { return isVampire && revealedHere; }
    public static bool SettlerHostile(bool targetIsPlayer, bool targetRevealedHere, bool attackerIsPerson, int attackerState, bool attackerCaptive, long attackerRecruiter, long targetPlayerId, float attackerToHeart, float targetToHeart, float radius) {
        if (!targetIsPlayer || !targetRevealedHere || !attackerIsPerson || attackerCaptive) return false;
        if (attackerState != 0) return false;
        // A zero recruiter is never matched, so an unrecruited settler is not spared by a player
        // id of 0.
        if (attackerRecruiter != 0 && attackerRecruiter == targetPlayerId) return false;
        return attackerToHeart <= radius && targetToHeart <= radius;
    } }
}
