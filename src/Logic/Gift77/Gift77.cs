using System;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ZaltaVel.Logic.Gift77
{
    /// <summary>
    /// Ids of the lair gift (P-VAMP-77): the RPC, the saga config keys
    /// and the localisation tokens.
    /// </summary>
    public static class Ids77Gift
    {
        /// <summary>RPC the lair choice is sent to the host with.</summary>
        public const string RpcLairChoose = "VG_Gift77_LairChoose";

        /// <summary>Config section of the saga refresh.</summary>
        public const string SagaSection = "MySaga";

        /// <summary>Config key of the saga refresh interval (seconds, clamped by SagaRefresh77.Clamp).</summary>
        public const string RefreshKey = "RefreshSeconds";

        /// <summary>Name of the host's rate limit for saga requests.</summary>
        public const string SagaLimitName = "saga77";

        /// <summary>Hover text at a lair altar.</summary>
        public const string TokHover = "$vg_l77gift_hover";

        /// <summary>The saga's line saying where a clan's second generation gets their pick (0: the altar's name).</summary>
        public const string TokSagaWhere = "$vg_l77gift_saga_where";

        /// <summary>Refusal: not the second generation, not a lair altar, or not the player's own clan's altar.</summary>
        public const string TokNotHere = "$vg_l77gift_not_here";

        /// <summary>Refusal: too far from the altar.</summary>
        public const string TokTooFar = "$vg_l77gift_too_far";

        /// <summary>Every token of this file.</summary>
        public static readonly string[] AllTokens = new string[] { TokHover, TokSagaWhere, TokNotHere, TokTooFar };
    }

    /// <summary>
    /// The lair gift (P-VAMP-77): a clan's second generation makes their
    /// choice at their own clan's lair altar.
    /// </summary>
    public static class LairGift77
    {
        /// <summary>How near (m) the player must be to the altar.</summary>
        public const float UseRange = 6f;

        /// <summary>The clan whose founder seat the altar's elder holds, or "" when the prefab is no lair altar.</summary>
        public static string ClanOfAltar(string altarPrefab)
        {
            // An unknown prefab and an elder whose seat is no founder seat both give "", which
            // Check reads as no lair altar.
            ElderDef elder = ElderDefs.ByAltar(altarPrefab);
            string clan;
            if (elder == null || !Contract24.FounderSeats.TryGetValue(elder.SeatId, out clan)) return "";
            return clan;
        }

        /// <summary>The elder whose founder seat belongs to the clan, or null.</summary>
        public static ElderDef ElderOfClan(string clan)
        {
            if (string.IsNullOrEmpty(clan)) return null;
            // The first elder in ElderDefs.All order whose founder seat maps to the clan wins.
            // Clan names are compared ordinally.
            foreach (ElderDef e in ElderDefs.All)
            {
                string seatClan;
                if (Contract24.FounderSeats.TryGetValue(e.SeatId, out seatClan) && string.Equals(seatClan, clan, StringComparison.Ordinal)) return e;
            }
            return null;
        }

        /// <summary>The name token of an elder's altar, or "" for none.</summary>
        public static string AltarNameToken(ElderDef d)
        {
            return d != null ? "$vg_name_elder_altar_" + d.Id.ToLowerInvariant() : "";
        }

        /// <summary>The name token of a clan's altar, or "" for none.</summary>
        public static string AltarNameOfClan(string clan)
        {
            return AltarNameToken(ElderOfClan(clan));
        }

        /// <summary>True for a vampire of the second generation.</summary>
        public static bool IsSecondGeneration(bool isVampire, int generation)
        {
            // Only exactly generation 2 qualifies.
            return isVampire && generation == 2;
        }

        /// <summary>Why the gift is, or is not, there.</summary>
        public static LairGiftCheck Check(bool isVampire, int generation, string clan, string altarPrefab, float distance, float range)
        {
            // The order of checks decides which refusal is reported: generation, then altar, then
            // clan, then distance.
            if (!IsSecondGeneration(isVampire, generation)) return LairGiftCheck.NotSecondGeneration;
            string altarClan = ClanOfAltar(altarPrefab);
            if (altarClan.Length == 0) return LairGiftCheck.NotLairAltar;
            // A null clan compares as "", and altarClan is never empty here, so a clanless player
            // gets WrongClan.
            if (!string.Equals(altarClan, clan ?? "", StringComparison.Ordinal)) return LairGiftCheck.WrongClan;
            // A NaN distance counts as too far. A distance equal to range is allowed.
            if (float.IsNaN(distance) || distance > range) return LairGiftCheck.TooFar;
            return LairGiftCheck.Ok;
        }

        /// <summary>Whether the gift shows for this player at this altar, distance aside: the second generation at their own clan's altar.</summary>
        public static bool Shows(bool isVampire, int generation, string clan, string altarPrefab)
        {
            // Distance 0 against range 1 always passes, so only generation, altar and clan decide.
            return Check(isVampire, generation, clan, altarPrefab, 0f, 1f) == LairGiftCheck.Ok;
        }

        /// <summary>The user-info token to show for a refusal, or null for the one case that says nothing.</summary>
        public static string RefusalToken(LairGiftCheck c)
        {
            switch (c)
            {
                case LairGiftCheck.TooFar: return Ids77Gift.TokTooFar;
                case LairGiftCheck.Ok: return null;
                default: return Ids77Gift.TokNotHere;      // not the second generation, or not one of the worlds' places: the hover said it, and a hand-made request is told
            }
        }

        /// <summary>The saga's line: where to go for your gift, or "" when there is none: not a second-generation vampire, or a clan with no altar.</summary>
        public static string SagaWhereLine(bool isVampire, int generation, string clan)
        {
            // Also "" when the clan has no elder seat, since AltarNameOfClan then gives "".
            if (!IsSecondGeneration(isVampire, generation)) return "";
            string altar = AltarNameOfClan(clan);
            return altar.Length > 0 ? VgLang.T(Ids77Gift.TokSagaWhere, altar) : "";
        }
    }

    /// <summary>
    /// The saga refresh interval (from MySaga's RefreshSeconds), clamped,
    /// and the per-player rate limit the host applies to the requests.
    /// </summary>
    public static class SagaRefresh77
    {
        /// <summary>Default refresh interval, seconds.</summary>
        public const float DefaultSeconds = 3f;
        /// <summary>Shortest refresh interval, seconds.</summary>
        public const float MinSeconds = 1f;
        /// <summary>Longest refresh interval, seconds.</summary>
        public const float MaxSeconds = 60f;
        /// <summary>Requests a player may make in a burst before the host starts declining.</summary>
        public const int ServerBurst = 3;
        /// <summary>The refill period for the server side limit, seconds: one token each.</summary>
        public const double ServerRefillSeconds = 1d;

        /// <summary>The saga's refresh as a number [MinSeconds, MaxSeconds]; a broken value is DefaultSeconds.</summary>
        public static float Clamp(float seconds)
        {
            // Infinities get the default rather than a limit: +∞ gives 3, not 60. Examples: 0.2
            // gives 1, 120 gives 60.
            if (float.IsNaN(seconds) || float.IsInfinity(seconds)) return DefaultSeconds;
            return Math.Max(MinSeconds, Math.Min(MaxSeconds, seconds));
        }

        /// <summary>Whether a request may go out at now (any monotonic clock; Time.unscaledTimeAsDouble in the game).</summary>
        public static bool Due(bool open, double now, double lastAsk, float seconds)
        {
            // Nothing is due while closed. Example: lastAsk 10 and 3 s make it due from now = 13.
            // A lastAsk ahead of now is never due.
            return open && now - lastAsk >= Clamp(seconds);
        }

        /// <summary>Key of a player's rate limit: saga77:&lt;playerID&gt;.</summary>
        public static string LimitKey(long playerId)
        {
            // Invariant formatting keeps the key the same text on every locale.
            return "saga77:" + playerId.ToString(CultureInfo.InvariantCulture);
        }
    }
}
