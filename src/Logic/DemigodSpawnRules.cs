using System;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Elder biome bands by distance from the world centre, with an angle term shifting the inner bounds.
    /// </summary>
    public static class BiomeBands
    {
        public const float AngleWobble = 100f;

        /// <summary>
        /// No lower bound, and the upper bound is inclusive. At exactly 5000 plus the angle term,
        /// Meadows still holds and the Black Forest fallback does not.
        /// </summary>
        public static bool MeadowsPossible(float distance, float angleTerm) => distance <= 5000f + angleTerm;

        /// <summary>The outer Meadows band, from 3000 to 5000 (each shifted by the angle term).</summary>
        public static bool InMeadowsOuterRegime(float distance, float angleTerm) => distance > 3000f + angleTerm && distance <= 5000f + angleTerm;

        /// <summary>Past the Meadows band the choice falls back to Black Forest.</summary>
        public static bool BlackForestFallback(float distance, float angleTerm) => distance > 5000f + angleTerm;

        /// <summary>
        /// The angle term does not apply here, and both bounds are exclusive.
        /// </summary>
        public static bool SwampPossible(float distance) => distance > 2000f && distance < 6000f;

        /// <summary>
        /// Only the lower bound shifts. With an angle term of 100 the band is 3100 &lt; d &lt;
        /// 8000.
        /// </summary>
        public static bool PlainsPossible(float distance, float angleTerm) => distance > 3000f + angleTerm && distance < 8000f;

        /// <summary>
        /// The bands overlap. At 4000 with no angle term, Meadows, Swamp and Plains are all
        /// possible.
        /// </summary>
        public static bool MistlandsPossible(float distance, float angleTerm) => distance > 6000f + angleTerm && distance < 10000f;
    }

    /// <summary>
    /// Elder citadel radii and the lair test.
    /// </summary>
    public static class ElderCitadel34Rules
    {
        public const float LairMatchRadius = 96f;
        public const float NoBuildRadius = 64f;
        /// <summary>
        /// Compares squared distances, with the edge inclusive. dx 60, dz 80 gives 10000 &gt; 9216,
        /// so the point is outside the default 96.
        /// </summary>
        public static bool InsideLair(float dx, float dz, float radius = ElderCitadel34Rules.LairMatchRadius) => dx * dx + dz * dz <= radius * radius;
    }

    /// <summary>Elder identity: no defeat key, boss event, boss order or cinematic of their own.</summary>
    public static class ElderIdentity82
    {
        /// <summary>
        /// Empty strings and zero here mean the Elders have none of these.
        /// </summary>
        public const string DefeatKey = "";
        public const string BossEvent = "";
        public const int BossOrder = 0;
        public const string DreamCinematic = "";
        public static string NameToken(ElderDef d)
        {
            // Only the three known ids get a token. A null def or any other id gives null.
            if (d == null) return null;
            switch (d.Id)
            {
                case "Enoch":  return "$vg_name_elder_enoch";
                case "Irad":   return "$vg_name_elder_irad";
                case "Zillah": return "$vg_name_elder_zillah";
                default:       return null;
            }
        }
        public static string NameTokenOfPrefab(string prefab) => NameToken(ElderDefs.ByPrefab(prefab));

        /// <summary>Elder deaths set no world key: empty for an Elder, null for anything else.</summary>
        public static string KeyOnDeath(string prefab)
        {
            // An empty string means an Elder that sets no key, and null means not an Elder.
            // DeathSetsKey is false for both.
            return ElderDefs.ByPrefab(prefab) == null ? null : "";
        }
        /// <summary>Whether a defeat key would be set.</summary>
        public static bool DeathSetsKey(string defeatKey) => !string.IsNullOrEmpty(defeatKey);

        /// <summary>Whether a boss order counts as a campaign boss.</summary>
        public static bool CountsAsCampaignBoss(int bossOrder) => bossOrder > 0;

        /// <summary>Whether a token is a vanilla "$enemy_" token.</summary>
        public static bool IsVanillaEnemyToken(string token) => token != null && token.StartsWith("$enemy_", StringComparison.Ordinal);

        /// <summary>The boss keys treated as vanilla progress.</summary>
        public static readonly string[] VanillaBossKeys = new string[] { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking", "defeated_frozenking_p3", "defeated_hive", "defeated_serpent", "BossHildir1", "BossHildir2", "BossHildir3" };
    }

    /// <summary>An Elder: its seat, phase prefabs, lair, altar and summon item.</summary>
    public sealed class ElderDef
    {
        public string Id;
        public string SeatId;
        public string[] Phases;
        public string Lair;
        public string Altar;
        public string SummonItem;
        /// <summary>
        /// Phases must be non-null. FinalPhase also needs at least one entry, or it throws.
        /// </summary>
        public int PhaseCount { get { return Phases.Length; } }
        public string FinalPhase { get { return Phases[Phases.Length - 1]; } }
    }

    /// <summary>The Elders and their lookups by id, prefab and altar.</summary>
    public static class ElderDefs
    {
        public static readonly ElderDef Enoch = new ElderDef
        {
            Id = "Enoch", SeatId = "elder_enoch",
            Phases = new string[] { "VG_Enoch", "VG_Enoch_p2" },
            Lair = "VG_Lair_Enoch", Altar = "VG_Altar_Enoch", SummonItem = "VG_SummonEnoch",
        };

        public static readonly ElderDef Irad = new ElderDef
        {
            Id = "Irad", SeatId = "elder_irad",
            Phases = new string[] { "VG_Irad", "VG_Irad_p2" },
            Lair = "VG_Lair_Irad", Altar = "VG_Altar_Irad", SummonItem = "VG_SummonIrad",
        };

        public static readonly ElderDef Zillah = new ElderDef
        {
            Id = "Zillah", SeatId = "elder_zillah",
            Phases = new string[] { "VG_Zillah", "VG_Zillah_p2" },
            Lair = "VG_Lair_Zillah", Altar = "VG_Altar_Zillah", SummonItem = "VG_SummonZillah",
        };

        /// <summary>
        /// This order is the search order for every lookup below, and the first match wins.
        /// </summary>
        public static readonly ElderDef[] All = new ElderDef[] { Enoch, Irad, Zillah };

        public static ElderDef ById(string id)
        {
            foreach (ElderDef d in All)
            {
                if (string.Equals(d.Id, id, StringComparison.Ordinal)) return d;
            }
            return null;
        }

        public static ElderDef ByPrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            foreach (ElderDef d in All)
            {
                // An exact ordinal match against any phase prefab, not only the first one.
                if (Array.IndexOf(d.Phases, prefab) >= 0) return d;
            }
            return null;
        }

        public static ElderDef ByAltar(string altarPrefab)
        {
            if (string.IsNullOrEmpty(altarPrefab)) return null;
            foreach (ElderDef d in All)
            {
                if (string.Equals(d.Altar, altarPrefab, StringComparison.Ordinal)) return d;
            }
            return null;
        }

        /// <summary>1-based phase of an Elder prefab, 0 if not an Elder.</summary>
        public static int PhaseOf(string prefab)
        {
            ElderDef d = ByPrefab(prefab);
            // "VG_Irad_p2" gives 2, and a non-Elder prefab gives 0.
            return d == null ? 0 : Array.IndexOf(d.Phases, prefab) + 1;
        }
    }

    /// <summary>
    /// The decisions behind an Elder altar, as pure logic.
    /// </summary>
    public static class ElderRules
    {
        /// <summary>
        /// No summon while a player holds the seat. Where the seat asks for a generation, only a vampire of
        /// that generation may summon.
        /// </summary>
        public static ElderSummonCheck CheckSummon(string seatId, bool isVampire, int generation, bool seatHeldByPlayer, bool elderAlreadyHere)
        {
            // Checked first, so a held seat refuses even a non-vampire with SeatTaken.
            if (seatHeldByPlayer) return ElderSummonCheck.SeatTaken;

            // A required generation of 0 lets anyone summon, vampire or not.
            int need = VampireBosses.RequiredSummonerGeneration(seatId);
            if (need != 0)
            {
                if (!isVampire) return ElderSummonCheck.NotVampire;
                if (generation != need) return ElderSummonCheck.WrongGeneration;
            }

            // Checked last, so an ineligible summoner hears their own reason rather than "already
            // here".
            if (elderAlreadyHere) return ElderSummonCheck.AlreadyHere;
            return ElderSummonCheck.Ok;
        }

        /// <summary>Who may drain the Elder: a vampire of the seat's clan and required generation.</summary>
        public static ElderDrainCheck CheckDrain(string seatId, bool isVampire, int generation, string clan = null)
        {
            // Being a non-vampire is refused before the clan is looked at.
            if (!isVampire) return ElderDrainCheck.NotVampire;
            // A vampire outside the seat's own clan may not drain it.
            string seatClan = VampireClans24.ClanOfSeat(seatId);
            // The clan test is skipped when the caller gives no clan or the seat has none.
            if (clan != null && seatClan != null && clan != seatClan) return ElderDrainCheck.WrongClan;
            int need = VampireBosses.RequiredDrainerGeneration(seatId);
            // The generation must match exactly. Any other generation, higher or lower, is
            // refused.
            return need == 0 || generation == need ? ElderDrainCheck.Ok : ElderDrainCheck.WrongGeneration;
        }

        /// <summary>Text for the summoner's refusal.</summary>
        public static string SummonMessage(ElderSummonCheck c, int need)
        {
            switch (c)
            {
                case ElderSummonCheck.SeatTaken: return "$vg_msg_elder_altar_dead";
                case ElderSummonCheck.NotVampire: return "$vg_msg_elder_altar_living";
                // Only this refusal fills in the needed generation. Ok gets no message.
                case ElderSummonCheck.WrongGeneration: return VgLang.T("$vg_msg_elder_altar_need_gen", need);
                case ElderSummonCheck.AlreadyHere: return "$vg_msg_elder_already_here";
                default: return null;
            }
        }
    }

    /// <summary>
    /// Binds the confirmation press to the altar that asked, so two altars work as two altars
    /// rather than one shared pending.
    /// </summary>
    public sealed class AltarSummonGate
    {
        public const double PendingSeconds = 30d;
        public const double ApprovalSeconds = 20d;

        /// <summary>
        /// Pending is tracked per altar key. A null key never records pending, so each activation
        /// stands alone.
        /// </summary>
        public ElderSummonCheck Decide(string altarKey, string seatId, bool isVampire, int generation, bool seatHeldByPlayer, bool elderAliveNear, double now)
        {
            // A second activation in the pending window counts as an Elder already here, so no second ritual starts.
            bool pending = altarKey != null && _pendingUntil.TryGetValue(altarKey, out double until) && now < until;
            ElderSummonCheck c = ElderRules.CheckSummon(seatId, isVampire, generation, seatHeldByPlayer, elderAliveNear || pending);
            // Only an Ok opens the window. While it runs, later calls see AlreadyHere, so repeats
            // do not extend it.
            if (c == ElderSummonCheck.Ok && altarKey != null) _pendingUntil[altarKey] = now + PendingSeconds;
            return c;
        }

        public void Grant(string altarKey, long summonerUid, double now)
        {
            if (altarKey == null) return;
            // Granting again overwrites the entry and restarts the 20 s.
            _approvals[ApprovalKey(altarKey, summonerUid)] = now + ApprovalSeconds;
        }

        public bool Consume(string altarKey, long summonerUid, double now)
        {
            if (altarKey == null) return false;
            string k = ApprovalKey(altarKey, summonerUid);
            if (!_approvals.TryGetValue(k, out double until)) return false;
            // Removed before the expiry check, so an approval is used at most once and a stale one
            // is dropped on read.
            _approvals.Remove(k);
            return now < until;
        }

        public void Reset()
        {
            _pendingUntil.Clear();
            _approvals.Clear();
        }

        /// <summary>
        /// The key pairs the altar with the summoner, so one player's approval never opens another
        /// altar.
        /// </summary>
        static string ApprovalKey(string altarKey, long uid) => altarKey + "|" + uid.ToString(System.Globalization.CultureInfo.InvariantCulture);

        readonly System.Collections.Generic.Dictionary<string, double> _pendingUntil = new System.Collections.Generic.Dictionary<string, double>(System.StringComparer.Ordinal);
        readonly System.Collections.Generic.Dictionary<string, double> _approvals = new System.Collections.Generic.Dictionary<string, double>(System.StringComparer.Ordinal);
    }
}
