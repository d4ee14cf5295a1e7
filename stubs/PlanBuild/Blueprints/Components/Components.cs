// Stand-in for PlanBuild's tool components: the Objects tool's delete (the pieces within its radius of where it
// is placed) and the area removal of plans (PlanPiece: a piece planned and not yet built).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PlanBuild.Blueprints.Components
{
    public class DeleteObjectsComponent : MonoBehaviour
    {
        public float Radius = 5f;

        /// <summary>The tool was placed: the pieces the player may remove within its radius go.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlacePiece(Player player, Piece piece)
        {
            Vector3 at = piece != null ? piece.transform.position : transform.position;
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(at, Radius, pieces);
            foreach (Piece p in pieces)
            {
                ZNetView nview = p.GetComponent<ZNetView>();
                if (p != piece && nview != null && nview.IsValid() && nview.IsOwner()) ZNetScene.instance.Destroy(p.gameObject);
            }
        }
    }

    public class DeletePlansComponent : MonoBehaviour
    {
        /// <summary>Removes the plans within the radius; how many went.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int DeletePlans(Vector3 center, float radius)
        {
            int removed = 0;
            foreach (PlanPiece plan in Object.FindObjectsOfType<PlanPiece>())
            {
                if (Vector3.Distance(plan.transform.position, center) > radius) continue;
                ZNetScene.instance.Destroy(plan.gameObject);
                removed++;
            }
            return removed;
        }
    }

    /// <summary>A planned piece, not yet built.</summary>
    public class PlanPiece : MonoBehaviour
    {
    }
}
