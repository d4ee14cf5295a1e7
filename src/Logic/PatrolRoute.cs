using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    // One point of a patrol route, on the ground plane (x, z).
    public struct RoutePoint
    {
        public float X;
        public float Z;

        public RoutePoint(float x, float z)
        {
            X = x;
            Z = z;
        }

        public float DistanceTo(float x, float z)
        {
            float dx = X - x, dz = Z - z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        public float DistanceTo(RoutePoint o) { return DistanceTo(o.X, o.Z); }
    }

    // A patrol route: its points in order, and whether the last one leads back to the first.
    public sealed class PatrolRoute
    {
        public readonly List<RoutePoint> Points = new List<RoutePoint>();
        public bool Closed;

        public int Count { get { return Points.Count; } }
        public bool IsEmpty { get { return Points.Count == 0; } }
    }
}
