// Stand-in for the OdinsUndercroft mod (gravebear.odinsundercroft 1.3.9): its two croft pieces on the hammer,
// each an entrance whose interior (a box high above it, with a floor) is its Basement, the entrance's and the
// exit's Use taking the player in and out, and the test whether a point is inside the interior of a loaded basement.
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
            Basement basement = prefab.AddComponent<Basement>();
            basement.m_halfSize = halfSize;
            // The entrance (the piece's own box) takes the player in, before the exit inside (on the interior's floor); the exit's Use out.
            GameObject interior = Part("Interior", prefab.transform, new Vector3(0f, basement.m_interiorHeight, 0f), new Vector3(2f * halfSize, 1f, 2f * halfSize), -0.5f);
            Teleport entrance = prefab.AddComponent<Teleport>();
            Teleport exit = Part("Exit", interior.transform, new Vector3(0f, 0f, 2f), new Vector3(2f, 2f, 0.5f), 1f).AddComponent<Teleport>();
            exit.m_hoverText = "$location_exit";
            entrance.m_targetPoint = Part("In", interior.transform, new Vector3(0f, 0.5f, 0f), Vector3.zero, 0f).AddComponent<Teleport>();
            exit.m_targetPoint = Part("Out", prefab.transform, new Vector3(0f, 0.5f, -2.5f), Vector3.zero, 0f).AddComponent<Teleport>();
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, new PieceConfig { PieceTable = "Hammer" }));
        }

        // A part of the croft at that place, solid where it has a size.
        private static GameObject Part(string name, Transform parent, Vector3 at, Vector3 size, float centerY)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = at;
            if (size == Vector3.zero) return part;
            part.layer = LayerMask.NameToLayer("piece");
            BoxCollider box = part.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, centerY, 0f);
            box.size = size;
            return part;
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
