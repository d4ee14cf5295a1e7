using System;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Demon patrol rules, pure: who may have a route, whether the den
    /// shows its point, and where a walker goes next.
    /// </summary>
    public static class Patrol35
    {
        /// <summary>The golem cairn and the bear den may take a route.</summary>
        public static bool CanHaveRoute(SpawnerKind k)
        {
            return k == SpawnerKind.GolemCairn || k == SpawnerKind.BearDen;
        }

        /// <summary>Only the den's walkers follow their route points.</summary>
        public static bool RouteOnDen(SpawnerKind k)
        {
            return k == SpawnerKind.BearDen;
        }

        /// <summary>The den's bare point is hidden wherever a route exists.</summary>
        public static bool DenShowsDraw(bool hasRoute)
        {
            return !hasRoute;
        }

        /// <summary>One sim step's goal: the point to walk, whether to abandon a
        /// chase, and the next progress. <paramref name="known"/>
        /// false joins the route at the nearest point.</summary>
        public static Decision Decide(PatrolRoute route, bool hasTarget,
            float x, float z, float homeX, float homeZ, float leash,
            Route32.Progress at, bool known)
        {
            // Next starts as the current progress, so KeepFighting keeps the route position.
            Decision d = new Decision { Next = at };
            if (hasTarget)
            {
                // When the chase is refused, the target is dropped and the same step goes on to
                // walk or guard.
                if (Route32.MayChase(route, x, z, homeX, homeZ, leash))
                {
                    d.Action = Action.KeepFighting;
                    return d;
                }
                d.DropTarget = true;
            }
            if (route == null || route.IsEmpty)
            {
                d.Action = Action.GuardHome;
                d.X = homeX;
                d.Z = homeZ;
                // Progress is reset, so a route added later starts at its first point.
                d.Next = new Route32.Progress();
                return d;
            }
            if (!known)
            {
                int nearest;
                Route32.Nearest(route.Points, x, z, out nearest);
                // A negative nearest index is clamped to point 0.
                at = new Route32.Progress { Index = Math.Max(0, nearest) };
            }
            // An index beyond a route that has shrunk restarts at point 0.
            if (at.Index < 0 || at.Index >= route.Count) at = new Route32.Progress();
            RoutePoint goal = route.Points[at.Index];
            // within 3 m the point counts as reached and the next one is taken
            if (goal.DistanceTo(x, z) <= 3f)
            {
                // At most one advance per step, even if the next point is also within 3 m.
                at = Route32.Next(at, route.Count, route.Closed);
                goal = route.Points[at.Index];
            }
            d.Action = Action.Walk;
            d.X = goal.X;
            d.Z = goal.Z;
            d.Next = at;
            return d;
        }

        public enum Action
        {
            KeepFighting,
            GuardHome,
            Walk
        }

        public struct Decision
        {
            public Action Action;
            public bool DropTarget;
            public float X, Z;
            public Route32.Progress Next;
        }
    }
}
