/*
 * Passes house state changes to listeners through static events. Raise picks the event from the
 * step event's Kind, and RaiseDelivered reports a player's contribution to an upgrade job. Both
 * calls swallow any exception thrown by a handler, so a failing listener does not break the step
 * that raised it. Because a multicast invocation stops at the first exception, later handlers of
 * the same event are then not called.
 */
using System;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>
    /// События состояния домов для наблюдателей (летописи и прочих).
    /// </summary>
    public static class SettlementHouseEvents53_2
    {
        /// <summary>
        /// A null event is ignored, and a Kind with no case raises nothing.
        /// </summary>
        public static void Raise(string site, StepEvent53_2 e)
        {
            if (e == null)
            {
                return;
            }
            try
            {
                switch (e.Kind)
                {
                    case "ruined": if (Ruined != null) { Ruined(site, e.Plot); } break;
                    case "rebuilt": if (Rebuilt != null) { Rebuilt(site, e.Plot); } break;
                    // Repaired passes the event's Count where the other events pass the plot.
                    case "repaired": if (Repaired != null) { Repaired(site, e.Count); } break;
                    case "upgrade_posted":
                        if (UpgradePosted != null) { UpgradePosted(site, e.Plot, e.Tier); }
                        break;
                    case "upgrade_started":
                        if (UpgradeStarted != null) { UpgradeStarted(site, e.Plot, e.Tier); }
                        break;
                    case "upgraded":
                        if (Upgraded != null) { Upgraded(site, e.Plot, e.Tier); }
                        break;
                }
            }
            catch (Exception)
            {
                // Наблюдатель не должен ронять строительство поселения.
            }
        }

        /// <summary>Вклад игрока в заказ на ступень.</summary>
        public static void RaiseDelivered(string site, long player, string name, int units)
        {
            try
            {
                if (UpgradeDelivered != null)
                {
                    // A null name reaches listeners as an empty string.
                    UpgradeDelivered(site, player, name ?? "", units);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The int arguments are the plot, except for Repaired, which takes a count. The second int
        /// of the three-argument events is the tier.
        /// </summary>
        public static event Action<string, int> Ruined;
        public static event Action<string, int> Rebuilt;
        public static event Action<string, int> Repaired;
        public static event Action<string, int, int> UpgradePosted;
        public static event Action<string, long, string, int> UpgradeDelivered;
        public static event Action<string, int, int> UpgradeStarted;
        public static event Action<string, int, int> Upgraded;
    }
}
