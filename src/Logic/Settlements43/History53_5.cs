/*
 * Turns settlement events into chronicle entries, each a localisation token with arguments.
 * ForHouseEvent, ForDelivery and ForAnnex return null when there is nothing to write. TierToken
 * and AnnexKindToken return an empty string for tiers or annex kinds they do not recognise, and
 * callers treat that as a reason to write nothing. SitePosition reads the x and z coordinates that
 * follow the last '@' in a site id.
 */
using System;
using System.Globalization;
using ZaltaVel.Logic.Build;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>Одна запись летописи: токен и его аргументы.</summary>
    public sealed class HistoryEntry53_5
    {
        /// <summary>
        /// An entry starts with an empty token and an empty argument array, never null.
        /// </summary>
        public string Token = "";

        /// <summary>
        /// Only the "repaired" entry sets this.
        /// </summary>
        public bool OncePerDay;

        public string[] Args = new string[0];
    }

    /// <summary>
    /// Что записывать в летопись по событиям домов и под каким токеном.
    /// </summary>
    public static class History53_5
    {
        /// <summary>Префикс ключей вида пристройки.</summary>
        public const string KindTokenPrefix = "$vg_l534_hist_kind_";

        /// <summary>Что писать по событию дома.</summary>
        public static HistoryEntry53_5 ForHouseEvent(string kind, int tier)
        {
            // Kinds with no case, "upgrade_started" among them, return null.
            switch (kind)
            {
                case "ruined": return new HistoryEntry53_5 { Token = "$vg_l534_hist_ruined" };
                case "rebuilt": return new HistoryEntry53_5 { Token = "$vg_l534_hist_rebuilt" };
                case "repaired":
                    return new HistoryEntry53_5
                    {
                        Token = "$vg_l534_hist_repaired",
                        OncePerDay = true,
                    };
                case "upgrade_posted":
                case "upgraded":
                {
                    // Wood or an out-of-range tier gives an empty token and no entry. Tier 2 gives
                    // "$vg_l532_tier_2" as the only argument.
                    var tok = TierToken(tier);
                    if (tok.Length == 0)
                    {
                        return null;
                    }
                    return new HistoryEntry53_5
                    {
                        Token = kind == "upgraded" ? "$vg_l534_hist_upgraded" : "$vg_l534_hist_upgrade_posted",
                        Args = new[] { tok },
                    };
                }
            }
            return null;
        }

        /// <summary>Вклад игрока в заказ на ступень.</summary>
        public static HistoryEntry53_5 ForDelivery(string playerName, int units)
        {
            // Zero or negative units produce no entry.
            if (units <= 0)
            {
                return null;
            }
            // An empty or null name is replaced by a token for an unnamed player, which is passed
            // as the first argument.
            var who = string.IsNullOrEmpty(playerName) ? "$vg_l534_someone" : playerName;
            return new HistoryEntry53_5
            {
                Token = "$vg_l534_hist_upgrade_delivered",
                Args = new[]
                {
                    who,
                    units.ToString(CultureInfo.InvariantCulture),
                },
            };
        }

        /// <summary>Пристройка достроена.</summary>
        public static HistoryEntry53_5 ForAnnex(string kind)
        {
            // Only kinds found in AnnexKinds53_3.All produce an entry, with the prefixed kind as
            // the argument.
            var tok = AnnexKindToken(kind);
            return tok.Length == 0 ? null : new HistoryEntry53_5
            {
                Token = "$vg_l534_hist_annex_built",
                Args = new[] { tok },
            };
        }

        /// <summary>Токен ступени дома; для деревянной и неизвестных — пусто.</summary>
        public static string TierToken(int tier) =>
            tier < HouseTiers53_2.Stone || tier > HouseTiers53_2.BlackMarble
                ? ""
                : "$vg_l532_tier_" + tier.ToString(CultureInfo.InvariantCulture);

        /// <summary>Токен вида пристройки; для неизвестного вида — пусто.</summary>
        public static string AnnexKindToken(string kind) =>
            Array.IndexOf(AnnexKinds53_3.All, kind) < 0
                ? ""
                : KindTokenPrefix + kind;

        /// <summary>Координаты места из ключа вида <c>…@x,z</c>.</summary>
        public static bool SitePosition(string siteId, out float x, out float z)
        {
            x = 0f;
            z = 0f;
            // x and z stay 0 when the id is empty or has no '@'.
            if (string.IsNullOrEmpty(siteId))
            {
                return false;
            }
            var s = siteId.LastIndexOf('@');
            if (s < 0)
            {
                return false;
            }

            // The text after '@' must split into exactly two numbers written in invariant format.
            // If either fails to parse the result is false, and TryParse leaves that value 0.
            var f = siteId.Substring(s + 1).Split(',');
            return f.Length == 2
                && float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z);
        }
    }
}
