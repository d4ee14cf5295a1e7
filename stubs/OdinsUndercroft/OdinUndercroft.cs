// Stand-in for the OdinsUndercroft mod (gravebear.odinsundercroft 1.3.9): its two croft pieces on the hammer,
// each an entrance whose interior (a box high above it) is its Basement, and the test whether a point is inside
// the interior of a loaded basement.
using System.Collections.Generic;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace OdinUndercroft
{
    [BepInPlugin("gravebear.odinsundercroft", "OdinsUndercroft", "1.3.9")]
    public class OdinUndercroftPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
        }

        private static void AddPieces()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;
            AddPiece("OdinsUndercroft", "$piece_odinsundercroft", 40f);
            AddPiece("OdinsMinicroft", "$piece_odinsminicroft", 15f);
        }

        private static void AddPiece(string name, string token, float halfSize)
        {
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(name);
            prefab.AddComponent<Piece>().m_name = token;
            prefab.AddComponent<Basement>().m_halfSize = halfSize;
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, new PieceConfig { PieceTable = "Hammer" }));
        }
    }

    /// <summary>A croft's interior: a box m_interiorHeight above the entrance, m_halfSize around it and m_height tall.</summary>
    public class Basement : MonoBehaviour
    {
        private static readonly List<Basement> s_loaded = new List<Basement>();

        public float m_interiorHeight = 1200f;
        public float m_halfSize = 40f;
        public float m_height = 30f;

        private void Awake()
        {
            s_loaded.Add(this);
            ZNetView nview = GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && nview.IsOwner()) nview.GetZDO().Set("OU_InteriorHeight", m_interiorHeight);
        }

        private void OnDestroy() { s_loaded.Remove(this); }

        public static bool IsInsideLoadedBasement(Vector3 point)
        {
            foreach (Basement b in s_loaded)
            {
                Vector3 d = point - b.transform.position;
                if (Mathf.Abs(d.x) <= b.m_halfSize && Mathf.Abs(d.z) <= b.m_halfSize && d.y >= b.m_interiorHeight && d.y <= b.m_interiorHeight + b.m_height)
                    return true;
            }
            return false;
        }
    }
}
