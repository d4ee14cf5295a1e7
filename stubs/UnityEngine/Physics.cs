// Stand-in for the Unity engine: physics. Colliders and rigidbodies hold their values and nothing moves by itself;
// there is no geometry, so rays hit nothing, and sphere overlaps answer from the live colliders' positions.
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
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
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
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => false;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            return false;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            return false;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => new RaycastHit[0];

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
