/*
 * Decides where a courier carrying an answer should head: the destination stop, its home stop
 * while that is running, or the raw home coordinates. Decide first lets Search44.CheckAsk reject
 * the request, then DestinationGone works out why the destination no longer takes the courier.
 * Plan combines that cause with whether HomeStop finds a running home, and VerdictOf turns the
 * plan into the verdict that Decide returns. The out values carry the target point and its reach.
 * PlanOf maps a verdict back to a plan, so the choice can be kept as a verdict and read back
 * later.
 */
using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>
    /// Куда курьер везёт ответ, если место назначения пропало или занято:
    /// к адресату, домой или к воротам дома.
    /// </summary>
    public static class CourierReturn48
    {
        /// <summary>
        /// Listed in ZdoKeys below.
        /// </summary>
        public const string KeyReturn = "vg_l48p4_creturn";

        /// <summary>Сколько живёт ответ, который ещё везут.</summary>
        public const float AnswerFreshSeconds = 60f;

        /// <summary>Вид дома: у каравана — своё место, иначе — знамя.</summary>
        public static StopKind43 HomeKind(bool caravan)
        {
            // Caravan couriers look for a VsPlace stop as home and all others look for a Banner
            // stop, so HomeStop searches a different kind for each.
            return caravan ? StopKind43.VsPlace : StopKind43.Banner;
        }

        /// <summary>Старый вид остановки читается как обычное знамя.</summary>
        static StopKind43 Norm(StopKind43 kind)
        {
            // Both DestinationGone and Decide normalise the kind first, so a destination stored as
            // Age matches Banner stops in every search.
            return kind == StopKind43.Age ? StopKind43.Banner : kind;
        }

        /// <summary>Ближайшая остановка данного вида в пределах <paramref name="within"/>.</summary>
        static Stop43 Near(IList<Stop43> stops, StopKind43 kind, float x, float z, float within,
            Func<Stop43, bool> ok = null)
        {
            // A null list gives null, which DestinationGone reads as PlaceGone and HomeStop reads
            // as having no home.
            if (stops == null)
            {
                return null;
            }

            // The best distance starts at the search radius and only matters once a candidate has
            // been taken.
            Stop43 best = null; var d = within;
            foreach (var s in stops)
            {
                // && binds tighter than ||, so a stop is skipped when it is null, has another
                // kind, or when a filter is given and rejects it.
                if (s == null || s.Kind != kind || ok != null && !ok(s))
                {
                    continue;
                }

                // Only X and Z go into the distance, so height never affects which stop is chosen.
                var e = SettlementServer43.Flat(s.X, s.Z, x, z);
                // A stop must lie within the radius and be strictly closer than the current best,
                // so on a tie the stop that comes first in the list wins.
                if (e > within || best != null && e >= d)
                {
                    continue;
                }

                best = s;
                d = e;
            }

            return best;
        }

        /// <summary>Почему место назначения больше не принимает курьера.</summary>
        public static CourierGone48 DestinationGone(IList<Stop43> stops,
            StopKind43 kind, float x, float z, float townRadius)
        {
            kind = Norm(kind);
            // Town destinations get a two-stage search: first a stop within 8 units that has a
            // drop chest, then any town stop in a wider circle.
            if (kind == StopKind43.VvTown)
            {
                // Живой очаг с сундуком под ногами ищется раньше очага поблизости.
                var same = Near(stops, kind, x, z, 8f,
                    s => s.HasDropChest);
                if (same != null)
                {
                    // A chest-bearing stop whose services have stopped counts as taken over rather
                    // than gone.
                    return same.ServicesRunning ? CourierGone48.None
                        : CourierGone48.TakenOver;
                }

                // The wider radius is never below 8: townRadius 5 gives 8, and townRadius 40 gives
                // 40. A running town stop found here has no chest near the point, so the cause is
                // DropChestGone.
                var any = Near(stops, kind, x, z, System.Math.Max(8f, townRadius));
                return any == null ? CourierGone48.PlaceGone
                    : !any.ServicesRunning ? CourierGone48.TakenOver
                    : CourierGone48.DropChestGone;
            }

            // Other kinds only accept a stop within 8 units of the stored point.
            var s0 = Near(stops, kind, x, z, 8f);
            return s0 == null ? CourierGone48.PlaceGone
                : !s0.ServicesRunning ? CourierGone48.TakenOver
                : CourierGone48.None;
        }

        /// <summary>Работающий дом курьера или null.</summary>
        public static Stop43 HomeStop(IList<Stop43> stops, bool caravan,
            float homeX, float homeZ)
        {
            // The ServicesRunning filter means a home that exists but has stopped counts as no
            // home.
            return Near(stops, HomeKind(caravan), homeX, homeZ,
                8f, s => s.ServicesRunning);
        }

        /// <summary>Куда курьеру вернуть ответ: к адресату, домой или к воротам дома.</summary>
        public static CourierPlan48 Plan(CourierGone48 gone, bool homeStands)
        {
            // A destination that still works always means Deliver, whatever the home state.
            // Otherwise a running home gives ReturnHome and anything else gives DropAtHomeGate.
            return gone == CourierGone48.None ? CourierPlan48.Deliver
                : homeStands ? CourierPlan48.ReturnHome
                : CourierPlan48.DropAtHomeGate;
        }

        public static CourierPlaceVerdict44 VerdictOf(CourierPlan48 plan)
        {
            switch (plan)
            {
                case CourierPlan48.DropAtHomeGate: return CourierPlaceVerdict44.ReturnToGate;
                case CourierPlan48.ReturnHome: return CourierPlaceVerdict44.ReturnHome;
                // Deliver, and any other plan value, becomes Ok.
                default: return CourierPlaceVerdict44.Ok;
            }
        }

        public static CourierPlan48 PlanOf(CourierPlaceVerdict44 v)
        {
            switch (v)
            {
                case CourierPlaceVerdict44.ReturnToGate: return CourierPlan48.DropAtHomeGate;
                case CourierPlaceVerdict44.ReturnHome: return CourierPlan48.ReturnHome;
                // Only the two return verdicts map to return plans. Every other verdict, including
                // any rejection from CheckAsk, reads back as Deliver.
                default: return CourierPlan48.Deliver;
            }
        }

        public static bool TurnsRound(CourierPlaceVerdict44 v)
        {
            return v == CourierPlaceVerdict44.ReturnHome
                || v == CourierPlaceVerdict44.ReturnToGate;
        }

        /// <summary>
        /// The result is CheckAsk's rejection, Ok with the destination as target, or a return
        /// verdict with the home as target. cause stays None unless the destination check ran and
        /// failed.
        /// </summary>
        public static CourierPlaceVerdict44 Decide(bool exists, bool isSettler,
            int travelState, float askerDistance,
            StopKind43 kind, float destX, float destY, float destZ,
            bool caravan, float homeX, float homeY, float homeZ, IList<Stop43> stops,
            float settlementRadius, float townRadius,
            out float cx, out float cy, out float cz, out float reach, out CourierGone48 cause)
        {
            // Every out value is zeroed first, so an early rejection returns target 0,0,0, reach 0
            // and cause None.
            cx = cy = cz = reach = 0f;
            cause = CourierGone48.None;

            var ask = Search44.CheckAsk(exists, isSettler, travelState, askerDistance);
            if (ask != CourierPlaceVerdict44.Ok)
            {
                return ask;
            }

            kind = Norm(kind);
            // The normalised kind is reused below, so StopAt searches the same kind that
            // DestinationGone checked.
            cause = DestinationGone(stops, kind, destX, destZ, townRadius);
            if (cause == CourierGone48.None)
            {
                // Even after DestinationGone reports None, StopAt still has to return a stop. If
                // it does not, the cause becomes PlaceGone and the code falls through to the home
                // path.
                var dest = Search44.StopAt(stops, kind, destX, destZ);
                if (dest == null)
                {
                    cause = CourierGone48.PlaceGone;
                }
                else
                {
                    // X and Z come from the found stop, but the height is the caller's destY.
                    cx = dest.X; cy = destY; cz = dest.Z;
                    reach = Search44.ReachOf(dest.Kind, settlementRadius);
                    return CourierPlaceVerdict44.Ok;
                }
            }

            var home = HomeStop(stops, caravan, homeX, homeZ);
            // The plan is worked out before the target is set, because it only depends on whether
            // a running home was found.
            var plan = Plan(cause, home != null);
            if (home != null)
            {
                cx = home.X; cy = homeY; cz = home.Z;
                reach = Search44.ReachOf(home.Kind, settlementRadius);
            }
            else
            {
                // With no running home the courier heads for the stored home point with reach 0,
                // which pairs with the DropAtHomeGate verdict.
                cx = homeX; cy = homeY; cz = homeZ; reach = 0f;
            }

            return VerdictOf(plan);
        }

        /// <summary>Кладёт ли курьер ответ в сундуки дома.</summary>
        public static bool IntoHomeChests(int storedPlan) =>
            storedPlan == 1;

        /// <summary>Везёт ли курьер ответ обратно: домой или к воротам дома.</summary>
        public static bool CarriesBack(int storedPlan) =>
            storedPlan == 1
            || storedPlan == 2;

        /// <summary>Свежесть ответа. NaN и отрицательный возраст — не свежий.</summary>
        public static bool Fresh(float ageSeconds) =>
            !float.IsNaN(ageSeconds) && ageSeconds >= 0f
            && ageSeconds <= AnswerFreshSeconds;

        /// <summary>
        /// The array holds a single key, KeyReturn.
        /// </summary>
        public static readonly string[] ZdoKeys = { KeyReturn };
    }
}
