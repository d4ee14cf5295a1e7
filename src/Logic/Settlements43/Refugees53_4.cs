using System;
using System.Collections.Generic;
using ZaltaVel.Logic.Build;

namespace ZaltaVel.Logic.Settlements43
{
    // ----------------------------------------------------------------------
    // LORE 53.4 — refugee migration.
    //
    // When a village is taken over, its settlers FLEE on foot to the nearest
    // place that is still friendly. A village with NO friendly place with a
    // free bed within reach: its settlers scatter as vagrants.
    //
    // PURE: no Unity. All the judged bits live here: which PLACE survivors go
    // to (nearest friendly, with a per-place BED cap so one can never swallow
    // them all), where a refugee walks (deterministic scatter ring so a crowd
    // does not become one point), how long the walk takes, and whether a
    // walker has arrived.
    // ----------------------------------------------------------------------
    public static class Refugees53_4
    {
        // ------------------------------------------------ ledger keys 53.4.
        public const string KeyState = "vg_l534_ref_state";
        public const string KeyDest = "vg_l534_ref_dest";
        public const string KeyFrom = "vg_l534_ref_from";
        public const string KeyFromKind = "vg_l534_ref_from_kind";
        public const string KeyArrive = "vg_l534_ref_arrive";

        /// <summary>
        /// Values stored under KeyState. Zero means not a refugee, and only Walking and Scattering
        /// count as travelling.
        /// </summary>
        public const int StateNone = 0;
        public const int StateWalking = 1;
        public const int StateScattering = 2;
        public const int StateWanderer = 3;   // arrived; now an ORDINARY vagrant

        /// <summary>
        /// Collects every Key* ledger key of 53.4; a key added above but not listed here is not
        /// part of this set.
        /// </summary>
        public static readonly string[] ZdoKeys =
            { KeyState, KeyDest, KeyFrom, KeyFromKind, KeyArrive };

        // ------------------------------------------------------ ServerConfig.
        public const string Section = "Refugees";
        public const bool DefaultEnabled = true;

        // "nearest" is bounded: a survivor will not cross the realm for a
        // place farther than this.
        public const float DefaultMaxDistance = 3000f;

        // Migrants are old men and women with sticks, not running teenagers.
        public const float DefaultWalkSpeed = 1.5f;

        // The scatter ring around the destination. Not on the bed: a crowd of
        // survivors must not stand in one spot.
        public const float DefaultWanderMin = 60f;
        public const float DefaultWanderMax = 140f;

        // Close enough to have reached it.
        public const float ArriveRange = 8f;

        // ------------------------------------------------------ the ticker.
        public const float TickSeconds = 10f;

        // ------------------------------------------------------ who flees.
        // A RESIDENT settler who is alive and NOT a Seer. A survivor already
        // travelling keeps travelling.
        public static bool IsSurvivor(Survivor53 s)
        {
            if (s.Health <= 0f) return false;
            if (s.State != 0) return false;  // caravan/marching
            if (s.Caravan) return false;
            // Only a walker or scatterer is skipped. A settled refugee (None) or a vagrant
            // (Wanderer) can flee again when another place falls.
            if (s.RefugeeState == StateWalking || s.RefugeeState == StateScattering) return false;
            if (!Places43b.IsSettlerPrefab(s.Prefab)) return false;
            if (IsSeer(s.Prefab)) return false;
            return true;
        }

        public static bool IsSeer(string prefab)
        {
            return RaceLooks73.IsSeerPrefab(prefab);
        }

        // -------------------------------------------------- a destination.
        // Where survivors may go for SHELTER: a built, friendly place of a
        // kind the planner knows.
        public static VillageKind51? PlannerKind(PlaceKind43 k)
        {
            switch (k)
            {
                case PlaceKind43.MeadowsVillage:  return VillageKind51.VsVillage;
                case PlaceKind43.HomeTown:        return VillageKind51.VsVillage;
                case PlaceKind43.ForestOutpost:   return VillageKind51.Outpost;
                case PlaceKind43.PlainsSteading:  return VillageKind51.Steading;
                case PlaceKind43.SwampSettlement: return VillageKind51.SwampSettlement;
                case PlaceKind43.MountainSettlement: return VillageKind51.MountainSettlement;
                case PlaceKind43.MistlandsSettlement: return VillageKind51.MistlandsSettlement;
                default: return null;
            }
        }

        public static bool Friendly(RefugePlace53 p, long fallenId)
        {
            if (p == null) return false;
            // The fallen place is never its own refuge, even if its other checks pass.
            if (p.Id == fallenId) return false;                 // not where they came from
            if (!p.Built) return false;
            if (PlannerKind(p.Kind) == null) return false;
            if (p.State == PlaceState43.TakenOver) return false;
            return !p.Ashlands;
        }

        // ------------------------------------------------------- capacity.
        public static int FreeBeds(int beds, int cap, int living, int incoming)
        {
            // Negative inputs count as zero and the result never drops below zero. Example: beds
            // 10, cap 6, living 4, incoming 1 gives min(10,6) - 4 - 1 = 1.
            int capacity = Math.Min(Math.Max(0, beds), Math.Max(0, cap));
            return Math.Max(0, capacity - Math.Max(0, living) - Math.Max(0, incoming));
        }

        public static int FreeBeds(RefugePlace53 p, SettlerCaps52_2 caps)
        {
            VillageKind51? k = PlannerKind(p.Kind);
            if (k == null) return 0;
            // A null caps uses a default SettlerCaps52_2 rather than failing.
            return FreeBeds(p.Beds, (caps ?? new SettlerCaps52_2()).For(k.Value), p.Living, p.Incoming);
        }

        // ---------------------------------------------- who goes where.
        //
        // Deterministic and order-stable: nearest first, then lowest place id.
        // Each assignment reserves a bed through the place's `Incoming` count.
        //
        // Returns, per input survivor, the index in `places` of the destination
        // or -1 where there is no room left. The caller decides what -1 means.
        public static int[] Assign(
            int count, IList<RefugePlace53> places, long fallenId,
            float fromX, float fromZ, float maxDistance, SettlerCaps52_2 caps)
        {
            // A negative count yields an empty result.
            int[] result = new int[Math.Max(0, count)];

            List<int> order = new List<int>();
            if (places != null)
            {
                for (int i = 0; i < places.Count; i++)
                {
                    if (!Friendly(places[i], fallenId)) continue;
                    if (SettlementServer43.Flat(places[i].X, places[i].Z, fromX, fromZ) > maxDistance)
                        continue;
                    order.Add(i);
                }
            }
            // Ties on distance fall back to place Id, so the order does not depend on the order of
            // `places`.
            order.Sort(delegate(int a, int b)
            {
                int byDist = SettlementServer43.Flat(places[a].X, places[a].Z, fromX, fromZ)
                    .CompareTo(SettlementServer43.Flat(places[b].X, places[b].Z, fromX, fromZ));
                if (byDist != 0) return byDist;
                return places[a].Id.CompareTo(places[b].Id);   // never hash order
            });

            // Survivors fill the nearest place until it has no free bed, then spill to the next.
            // Incoming is raised on the caller's own objects, so a second call on the same list
            // reserves beds again.
            for (int k = 0; k < result.Length; k++)
            {
                result[k] = -1;
                foreach (int i in order)
                {
                    // FreeBeds is re-read on each pass because the Incoming bump below lowers it.
                    if (FreeBeds(places[i], caps) <= 0) continue;
                    places[i].Incoming += 1;
                    result[k] = i;
                    break;
                }
            }
            return result;
        }

        // --------------------------------------------------- scatter ring.
        // Survivor i of n walks toward the place, but stops at a point on an
        // evenly spread ring around it instead of the bed itself, so a crowd
        // spreads. Deterministic: same i + same seed = same point.
        public static void WanderSpot(
            int i, int n, float cx, float cz,
            float min, float max, int seed, out float x, out float z)
        {
            n = Math.Max(1, n);
            // Swapped min and max are tolerated, and the inner radius is never negative.
            float lo = Math.Max(0f, Math.Min(min, max));
            float hi = Math.Max(min, max);

            // Mixes seed and index into 32 bits so that neighbours get unrelated jitter and
            // radius.
            uint h = (uint)(seed * 2654435761L) ^ (uint)(i * 40503 + 17);
            h ^= h >> 13; h *= 1540483477u; h ^= h >> 15;
            // Jitter lies in 0..0.999 in steps of 0.001.
            double jitter = (h % 1000) / 1000.0;               // 0..1

            // Slot i of n is shifted by at most 0.35 of a slot, so two survivors never share an
            // angle slot. Example: n 4, i 1, jitter 0.5 gives 1.175 / 4 * 2π ≈ 1.85 rad.
            double baseAngle = (i + 0.35 * jitter) / n * 2 * Math.PI;
            // Uses different hash bits than the jitter, so radius and angle vary independently.
            // The radius runs from lo up to just under hi.
            double radius = lo + (hi - lo) * (((h >> 10) % 1000) / 1000.0);

            x = cx + (float)(Math.Cos(baseAngle) * radius);
            z = cz + (float)(Math.Sin(baseAngle) * radius);
        }

        // -------------------------------------------------------- timing.
        public static long WalkSeconds(float distance, float speed)
        {
            // Speed is floored at 0.1 so a zero speed cannot divide by zero. Example: 300 m at 1.5
            // m/s gives 200 s.
            double s = Math.Max(0f, distance) / Math.Max(0.1f, speed);
            return Math.Max(10L, (long)Math.Ceiling(s));       // never instant
        }

        // ---------------------------------------------- the per-tick step.
        //
        // One survivor, one tick, pure. Returns what to do; the caller acts.
        public enum Step { Drop, Wait, Arrive, PlaceThere }

        // simulated == true means the clock is frozen mid-walk: the step is
        // "wait" instead of placing the survivor at the destination.
        public static Step Next(
            int refugeeState, int settlerState,
            float distanceToSpot, bool simulated, long now, long arriveAt)
        {
            // Drop checks come first, so a finished or marching survivor is never placed. Reaching
            // the spot wins over the clock.
            if (refugeeState != StateWalking && refugeeState != StateScattering)
                return Step.Drop;                      // the question was settled elsewhere
            if (settlerState != 0) return Step.Drop;   // she joined a marching party
            if (distanceToSpot <= ArriveRange) return Step.Arrive;
            // While simulated, an overdue walker waits instead of being placed.
            if (!simulated && now >= arriveAt) return Step.PlaceThere;
            return Step.Wait;
        }

        // State after arrival. A scattering survivor has no bed: she is a
        // vagrant.
        public static int StateAfterArrival(int refugeeState)
        {
            // Any state other than Scattering ends as None.
            return refugeeState == StateScattering ? StateWanderer : StateNone;
        }
    }
}
