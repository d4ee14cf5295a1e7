// Stand-in for the Unity engine: physics. Colliders and rigidbodies hold their values and nothing moves by itself;
// rays meet the live colliders' shapes (sphere, box, capsule; a blank mesh has none, the game's ground brings its
// own), and sphere overlaps answer from the live colliders' positions.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public class Rigidbody : Component
    {
        // Nothing simulates the body, so the move is done at once.
        public void MovePosition(Vector3 position) => transform.position = position;

        public Vector3 linearVelocity { get; set; }
        public bool isKinematic { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        // Where a ray from origin along the unit direction first enters this collider within maxDistance. The ray is
        // taken into the collider's own space (its position, rotation and scale); one that starts inside does not hit.
        protected internal virtual bool Intersect(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Vector3 o = transform.InverseTransformPoint(origin);
            Vector3 d = transform.InverseTransformPoint(origin + direction) - o;
            float scale = d.magnitude;
            if (scale < 1E-06f || !IntersectLocal(o, d / scale, out float s, out Vector3 normal) || s / scale > maxDistance) return false;
            hit = new RaycastHit { point = origin + direction * (s / scale), normal = (transform.rotation * normal).normalized, distance = s / scale, collider = this };
            return true;
        }

        // The shape in the collider's own space: how far along the unit direction the ray enters it, and the normal there.
        protected virtual bool IntersectLocal(Vector3 o, Vector3 d, out float s, out Vector3 normal)
        {
            s = 0f;
            normal = Vector3.zero;
            return false;
        }

        // Where a ray from outside enters a sphere.
        protected static bool SphereEntry(Vector3 o, Vector3 d, Vector3 center, float radius, out float s)
        {
            Vector3 oc = o - center;
            float b = Vector3.Dot(oc, d), c = oc.sqrMagnitude - radius * radius, h = b * b - c;
            s = -b - Mathf.Sqrt(Mathf.Max(h, 0f));
            return c > 0f && h >= 0f && s >= 0f;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // The slabs of the three axes: the ray is in the box between the last entry and the first exit.
        protected override bool IntersectLocal(Vector3 o, Vector3 d, out float s, out Vector3 normal)
        {
            Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
            float far = float.PositiveInfinity;
            int axis = -1;
            s = float.NegativeInfinity;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1E-08f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                if (t1 > t2) { float swap = t1; t1 = t2; t2 = swap; }
                if (t1 > s) { s = t1; axis = i; }
                far = Mathf.Min(far, t2);
            }
            if (axis < 0 || s < 0f || s > far) return false;
            normal[axis] = d[axis] > 0f ? -1f : 1f;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        protected override bool IntersectLocal(Vector3 o, Vector3 d, out float s, out Vector3 normal)
        {
            bool hit = SphereEntry(o, d, center, radius, out s);
            normal = (o + d * s - center).normalized;
            return hit;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        // A segment along the axis, radius around it: the nearer of its two end spheres and the cylinder between.
        protected override bool IntersectLocal(Vector3 o, Vector3 d, out float s, out Vector3 normal)
        {
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float half = Mathf.Max(height * 0.5f - radius, 0f);
            Vector3 a = center - axis * half;
            s = float.PositiveInfinity;
            normal = Vector3.zero;
            if ((o - Closest(a, axis, half, o)).sqrMagnitude <= radius * radius) return false;
            if (SphereEntry(o, d, a, radius, out float t)) s = t;
            if (SphereEntry(o, d, a + axis * (2f * half), radius, out t)) s = Mathf.Min(s, t);
            Vector3 oa = o - a, po = oa - axis * Vector3.Dot(oa, axis), pd = d - axis * Vector3.Dot(d, axis);
            float qa = pd.sqrMagnitude, qb = Vector3.Dot(po, pd), h = qb * qb - qa * (po.sqrMagnitude - radius * radius);
            if (qa > 1E-08f && h >= 0f)
            {
                t = (-qb - Mathf.Sqrt(h)) / qa;
                float y = Vector3.Dot(oa + d * t, axis);
                if (t >= 0f && y >= 0f && y <= 2f * half) s = Mathf.Min(s, t);
            }
            if (float.IsPositiveInfinity(s)) return false;
            Vector3 p = o + d * s;
            normal = (p - Closest(a, axis, half, p)).normalized;
            return true;
        }

        static Vector3 Closest(Vector3 a, Vector3 axis, float half, Vector3 p) => a + axis * Mathf.Clamp(Vector3.Dot(p - a, axis), 0f, 2f * half);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Joint : Component { }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        // The nearest of the ray's hits.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            for (int i = 0; i < hits.Length; i++)
                if (i == 0 || hits[i].distance < hitInfo.distance) hitInfo = hits[i];
            return hits.Length > 0;
        }

        // Every enabled collider on an active object in the mask's layers that the ray enters within maxDistance;
        // triggers too unless told to ignore them (the engine's default is to hit them).
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return hits.ToArray();
            foreach (Object o in Object.Snapshot())
            {
                if (!(o is Collider c) || !c.enabled || !Object.IsLiveAndActive(c)) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (c.Intersect(origin, dir, maxDistance, out RaycastHit hit)) hits.Add(hit);
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius) => Overlap(position, radius, -1).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results)
        {
            List<Collider> found = Overlap(position, radius, -1);
            int n = System.Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        // The enabled colliders on active objects in the mask's layers whose position lies within the sphere.
        static List<Collider> Overlap(Vector3 position, float radius, int layerMask)
        {
            var found = new List<Collider>();
            foreach (Object o in Object.Snapshot())
            {
                if (!(o is Collider c) || !c.enabled || !Object.IsLiveAndActive(c)) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if ((c.transform.position - position).sqrMagnitude <= radius * radius) found.Add(c);
            }
            return found;
        }

        // Transforms are read directly, so there is nothing to bring up to date.
        public static void SyncTransforms() { }
    }

    public struct LayerMask
    {
        // The layer names, by number: the engine's own first, then the game's, as src/ names them.
        static readonly string[] s_layers =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            "static_solid", "Default_small", "piece", "terrain", "vehicle", "character", "character_net",
            "character_ghost", "character_noenv", "character_trigger", "hitbox", "ghost"
        };

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < s_layers.Length; i++)
                if (s_layers[i] == layerName) return i;
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
