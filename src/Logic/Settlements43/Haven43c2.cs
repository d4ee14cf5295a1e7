/*
 * Pure rules for the mortal settlement banner and the haven banner. They cover who may place each
 * banner and where, which refused placements are torn down, when a creator's report counts, and
 * which settlers may be assigned. They also decide when a newcomer is bound to the haven owner,
 * when a haven goes inert or wakes, how its tier rises, and who guards or gets attacked. Each
 * method works only on the values passed in and keeps no state. Refusal values map to localisation
 * tokens, and the constants at the end hold RPC names, stored keys and default settings.
 */
using System;

namespace ZaltaVel.Logic.Settlements43
{
    public static class Haven43c2
    {
        // ──────────────────────────────────────────────── константы

        /// <summary>Префаб обычного знамени поселения.</summary>
        public const string MortalBanner = "VS_SettlementBanner";

        /// <summary>Наше ли это знамя: обычное или гнездовое.</summary>
        public static bool IsBannerPrefab(string prefab) =>
            string.Equals(prefab, MortalBanner, StringComparison.Ordinal)
            || string.Equals(prefab, "VG_HavenBanner", StringComparison.Ordinal);

        // ──────────────────────────────────────────────── закон

        /// <summary>Кто и куда может ставить наше знамя.</summary>
        /// <param name="insideUndercroft">точка лежит в подземелье.</param>
        /// <param name="ownCoffinDistance"><see cref="float.NaN"/>, если у вампира нет гроба.</param>
        public static HavenPlace43c2 CheckPlacement(string prefab, bool placerIsVampire,
            bool insideUndercroft, float ownCoffinDistance, float coffinReach)
        {
            // Prefabs that are neither banner give NotABanner, which Removes leaves standing.
            if (!IsBannerPrefab(prefab))
            {
                return HavenPlace43c2.NotABanner;
            }
            if (string.Equals(prefab, MortalBanner, StringComparison.Ordinal))
            {
                // Only non-vampires may place the mortal banner.
                return !placerIsVampire ? HavenPlace43c2.Ok : HavenPlace43c2.VampireMortalBanner;
            }
            // From here on the prefab must be the haven banner, which only vampires may place.
            if (!placerIsVampire)
            {
                return HavenPlace43c2.MortalHavenBanner;
            }
            // A point in the undercroft is accepted before any coffin check.
            if (insideUndercroft)
            {
                return HavenPlace43c2.Ok;
            }
            // NaN means the vampire has no coffin. The reach is clamped at zero, so with distance
            // 25 a reach of 30 allows the banner, while a negative reach only allows distance 0.
            if (!float.IsNaN(ownCoffinDistance)
                && ownCoffinDistance <= Math.Max(0f, coffinReach))
            {
                return HavenPlace43c2.Ok;
            }
            return HavenPlace43c2.NotInHavenSpot;
        }

        /// <summary>Снимать ли поставленное: только наши знамёна с отказом.</summary>
        public static bool Removes(HavenPlace43c2 v) =>
            v != HavenPlace43c2.Ok && v != HavenPlace43c2.NotABanner;

        /// <summary>Засчитывается ли сообщение о поставленном знамени от его создателя.</summary>
        public static bool ReportCounts(bool exists, string prefab, bool alreadyChecked,
            long creator, long reporter, float reporterDistance)
        {
            // Reporter 0 is refused, so a zero creator can never match. The reporter must also be
            // within MaxReportDistance (64) of the banner, and a NaN distance fails.
            return exists && IsBannerPrefab(prefab) && !alreadyChecked
                && reporter != 0 && creator == reporter
                && !float.IsNaN(reporterDistance)
                && reporterDistance <= MaxReportDistance;
        }

        // ──────────────────────────────────────────────── владение на месте

        /// <summary>Токен причины отказа (переводится в Localization).</summary>
        public static string PlacementToken(HavenPlace43c2 v)
        {
            switch (v)
            {
                case HavenPlace43c2.VampireMortalBanner:
                    return "$vg_s43c2_msg_vampire_mortal_banner";
                case HavenPlace43c2.MortalHavenBanner:
                    return "$vg_s43c2_msg_mortal_haven_banner";
                case HavenPlace43c2.NotInHavenSpot:
                    return "$vg_s43c2_msg_haven_spot";
                default:
                    // Ok, NotABanner and any other value have no message.
                    return "";
            }
        }

        /// <summary>Гнездовое знамя действует, пока у него есть хозяин и оно не уснуло.</summary>
        public static bool Works(bool isHaven, long havenOwner, bool inert) =>
            !isHaven || (havenOwner != 0 && !inert);

        /// <summary>
        /// Owner kind 2 is the thrall marker used by CheckAssign, NewcomerBecomesThrall and
        /// GuardsCoffin.
        /// </summary>
        public static bool IsThrall(int ownerKind) => ownerKind == 2;

        // ──────────────────────────────────────────────── гнездо

        /// <summary>Можно ли поставить жителя к этому знамени.</summary>
        public static HavenAssign43c2 CheckAssign(bool bannerIsHaven, long havenOwner,
            bool inert, int settlerOwnerKind, long settlerRecruiter)
        {
            var blood = IsThrall(settlerOwnerKind);

            // A mortal banner refuses thralls and accepts everyone else.
            if (!bannerIsHaven)
            {
                return blood ? HavenAssign43c2.ThrallAtMortalBanner : HavenAssign43c2.Ok;
            }

            // The checks run in order, so an unclaimed haven reports Unclaimed even when it is
            // also inert, and inert is reported before anything about the settler.
            if (havenOwner == 0)
            {
                return HavenAssign43c2.Unclaimed;
            }
            if (inert)
            {
                return HavenAssign43c2.Inert;
            }
            if (!blood)
            {
                return HavenAssign43c2.NotThrall;
            }

            // Only a thrall whose recruiter is the haven's owner may be assigned.
            return settlerRecruiter == havenOwner
                ? HavenAssign43c2.Ok
                : HavenAssign43c2.NotOwnersThrall;
        }

        public static string AssignToken(HavenAssign43c2 v)
        {
            switch (v)
            {
                case HavenAssign43c2.ThrallAtMortalBanner:
                    return "$vg_s43c2_msg_thrall_mortal_banner";

                case HavenAssign43c2.Unclaimed: return "$vg_s43c2_hover_unclaimed";
                case HavenAssign43c2.Inert: return "$vg_s43c2_hover_inert";
                case HavenAssign43c2.NotThrall:
                // Both refusals for a settler who is not the owner's thrall share one message.
                case HavenAssign43c2.NotOwnersThrall: return "$vg_s43c2_msg_thralls_only";
                default: return "";
            }
        }

        /// <summary>Становится ли осевший рядом с действующим гнездом житель слугой его хозяина.</summary>
        public static bool NewcomerBecomesThrall(bool havenWorks, long havenOwner,
            int state, int ownerKind, long recruiter, float homeToBanner, float matchDistance)
        {
            // Only a settler in state 2 whose home lies within matchDistance of a working, owned
            // haven is bound. A settler who is already the owner's thrall is skipped, while a
            // thrall of another recruiter is taken over.
            return havenWorks
                && havenOwner != 0
                && state == 2
                && !float.IsNaN(homeToBanner)
                && homeToBanner <= matchDistance
                && (!IsThrall(ownerKind) || recruiter != havenOwner);
        }

        // ──────────────────────────────────────────────── переход

        /// <summary>Хозяин освобождён — гнездо засыпает.</summary>
        public static bool GoesInert(bool isHaven, long havenOwner, long freedOwner) =>
            isHaven && havenOwner != 0 && havenOwner == freedOwner;

        /// <summary>Хозяин снова обращён — гнездо действует.</summary>
        public static bool WakesUp(bool isHaven, long havenOwner, bool inert,
            long embracedOwner) =>
            isHaven && inert && havenOwner != 0 && havenOwner == embracedOwner;

        // ──────────────────────────────────────────────── повышение

        /// <summary>Повышение ступени гнезда по числу жителей и постройкам.</summary>
        public static int Promote(int tier, int assigned, int tier2Settlers, int tier3Settlers,
            bool hasWorkbench, bool hasForge)
        {
            // A call raises the tier by at most one step: tier 1 with enough settlers and a
            // workbench becomes 2 even if the tier 3 conditions also hold. Max(1, …) means a zero
            // or negative setting still needs at least one assigned settler, so tier 1 with 5
            // assigned, tier2Settlers 5 and a workbench gives 2.
            tier = Tiers43.Clamp(tier);
            if (tier == 1 && assigned >= Math.Max(1, tier2Settlers) && hasWorkbench)
            {
                return 2;
            }
            if (tier == 2 && assigned >= Math.Max(1, tier3Settlers) && hasForge)
            {
                return 3;
            }
            return tier;
        }

        // ──────────────────────────────────────────────── страж

        public static string TierToken(int tier)
        {
            // Any clamped value other than 2 or 3 uses the tier 1 token.
            switch (Tiers43.Clamp(tier))
            {
                case 2: return "$vg_s43c2_haven_tier2";
                case 3: return "$vg_s43c2_haven_tier3";
                default: return "$vg_s43c2_haven_tier1";
            }
        }

        /// <summary>Сторожит ли житель известный гроб, пока хозяин в нём спит или днём дома.</summary>
        public static bool GuardsCoffin(int job, bool coffinKnown,
            bool ownerAsleepInCoffin, bool ownerInHavenByDay)
        {
            // Only the villager (0) and guard (5) jobs guard, and only a known coffin while the
            // owner sleeps in it or is in the haven by day.
            return coffinKnown && (ownerAsleepInCoffin || ownerInHavenByDay)
                && (job == JobGuard
                    || job == JobVillager);
        }

        /// <summary>Нападает ли охотник на осевшего слугу у атакуемой базы.</summary>
        public static bool HunterFightsThrall(bool isHunter, bool isThrall, int thrallState,
            float thrallHomeToRaidBase)
        {
            // The thrall must be in state 2 with its home within DefendRadius (80) of the base
            // under attack.
            return isHunter && isThrall && thrallState == 2
                && !float.IsNaN(thrallHomeToRaidBase)
                && thrallHomeToRaidBase <= DefendRadius;
        }

        // ──────────────────────────────────────────────── RPC

        public const string RpcPlaced = "VG_HavenPlaced";
        public const string RpcResult = "VG_HavenResult";

        /// <summary>
        /// These are the two RPC names.
        /// </summary>
        public static readonly string[] Rpcs = { RpcPlaced, RpcResult };

        // ──────────────────────────────────────────────── хранение

        public const string KeyChecked = "vg_s43_banner_checked";
        public const string KeyGuarding = "vg_s43_haven_guarding";
        public const string Section = "HavenBanner";

        // ──────────────────────────────────────────────── настройки

        public const float DefaultCoffinReach = 30f;
        public const int DefaultTier2Settlers = 5;
        public const int DefaultTier3Settlers = 8;

        public const double ReportWaitSeconds = 10d;
        public const double UnconfirmedSeconds = 60d;
        /// <summary>
        /// ReportCounts uses this limit.
        /// </summary>
        public const float MaxReportDistance = 64f;
        /// <summary>
        /// HunterFightsThrall uses this radius.
        /// </summary>
        public const float DefendRadius = 80f;

        /// <summary>
        /// GuardsCoffin uses the job ids 0 and 5.
        /// </summary>
        public const int JobVillager = 0;
        public const int JobGuard = 5;
    }
}
