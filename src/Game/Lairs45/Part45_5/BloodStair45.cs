using System;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Entities;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Lairs45;
using ZNetViewI = global::ZNetView;

namespace ZaltaVel.Game.Lairs45.Part45_5
{
    /// <summary>
    /// The blood stair and the blood landing. Each is cloned from a vanilla
    /// piece, loses its wear, cannot be removed, is not saved with the world,
    /// is tinted blood-red and carries a rail along its open side.
    /// </summary>
    internal static class BloodStair45
    {
        /// <summary>The name of the rail that is added to each piece.</summary>
        internal const string RailName = "VG_l48_rail";

        internal static readonly Color Blood = new Color(0.45f, 0.02f, 0.03f, 1f);
        internal static readonly Color Glow = new Color(0.35f, 0f, 0f, 1f);

        internal static void CreatePrefab()
        {
            Create("VG_BloodStair45", Lairs45P5.StairSources, landing: false);
            Create("VG_BloodLanding48", Lairs45P5.LandingSources, landing: true);
        }

        private static void Create(string name, string[] sources, bool landing)
        {
            // CreatePrefab may run more than once; a prefab that already exists is left as it is.
            if (PrefabManager.Instance.GetPrefab(name) != null) return;

            string src = null;
            // The first source in list order that exists is cloned; the later names are only
            // fallbacks.
            foreach (string cand in sources)
                if (PrefabManager.Instance.GetPrefab(cand) != null) { src = cand; break; }
            // With no source found, the error is logged and no piece is registered; nothing is
            // thrown.
            if (src == null)
            {
                Plugin.Log.LogError("P-VAMP-45: " + name + " not created: no vanilla piece found (" + string.Join(", ", sources) + ").");
                return;
            }

            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, src);

            // Without its WearNTear the piece takes no wear.
            foreach (WearNTear wnt in clone.GetComponentsInChildren<WearNTear>(true))
                UnityEngine.Object.DestroyImmediate(wnt);

            Piece piece = clone.GetComponent<Piece>();
            if (piece != null) { piece.m_canBeRemoved = false; piece.m_name = landing ? "$vg_l48p2_landing_name" : "$vg_l45_stair_name"; }
            ZNetViewI nv = clone.GetComponent<ZNetViewI>();
            if (nv != null) nv.m_persistent = false;

            // Tint runs before AddRail so that the rail picks up the already blood-red material
            // and not the vanilla one.
            Tint(clone);
            AddRail(clone, landing);

            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
            Plugin.Log.LogInfo("P-VAMP-45: created " + name + " from " + src + ".");
        }

        /// <summary>
        /// Adds a box along the piece's side as its rail, with the piece's
        /// own material.
        /// </summary>
        /// <param name="landing">
        /// A landing gets a level rail; a stair gets one tilted along its climb.
        /// </param>
        private static void AddRail(GameObject clone, bool landing)
        {
            // A failure here is only logged, and the piece is still registered, just without a
            // working rail.
            try
            {
                GameObject rail = GameObject.CreatePrimitive(PrimitiveType.Cube);
                rail.name = RailName;
                rail.layer = clone.layer;
                rail.transform.SetParent(clone.transform, false);

                const float height = 1f;
                const float thickness = 0.1f;
                if (landing)
                {
                    // On the landing, the rail's centre sits at y 0.25 + 1 × 0.5 = 0.75, so its
                    // bottom edge is at 0.25. It runs 2 along z at x −0.95.
                    rail.transform.localPosition = new Vector3(-0.95f, 0.25f + height * 0.5f, 0f);
                    rail.transform.localRotation = Quaternion.identity;
                    rail.transform.localScale = new Vector3(thickness, height, 2f);
                }
                else
                {
                    // Tilted at atan(1/2), the stair's slope, and as long as
                    // its diagonal.
                    float slope = Mathf.Atan2(1f, 2f) * Mathf.Rad2Deg;
                    // On the stair, the centre is at y 0.5 + 0.5 = 1.0. The tilt is about 26.57°,
                    // and the length √5 ≈ 2.236 is the hypotenuse of a run of 2 and a rise of 1.
                    rail.transform.localPosition = new Vector3(-0.95f, 0.5f + height * 0.5f, 0f);
                    rail.transform.localRotation = Quaternion.Euler(slope, 0f, 0f);
                    rail.transform.localScale = new Vector3(thickness, height, Mathf.Sqrt(5f));
                }

                // The rail is already a child, so it is skipped here. If no other renderer has a
                // material, the rail keeps the cube's default one.
                Material mat = null;
                foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
                    if (r.gameObject != rail && r.sharedMaterial != null) { mat = r.sharedMaterial; break; }
                MeshRenderer mr = rail.GetComponent<MeshRenderer>();
                if (mr != null && mat != null) mr.sharedMaterial = mat;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("P-VAMP-48: the blood stair's rail was not added: " + e.Message);
            }
        }

        /// <summary>
        /// Recolours a cloned piece's materials to blood-red. It clones the
        /// material itself rather than sharing it, so the vanilla wood is not
        /// altered along with it.
        /// </summary>
        private static void Tint(GameObject go)
        {
            // A material shared by several renderers or slots gets a single tinted copy, so those
            // slots still share one material afterwards.
            var map = new System.Collections.Generic.Dictionary<Material, Material>();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials hands back a copy of the array, so the edits only take effect
                // when it is assigned back below.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    // Empty material slots are left empty.
                    if (m == null) continue;

                    if (!map.TryGetValue(m, out Material mine))
                    {
                        mine = new Material(m) { name = m.name + "_vg_blood" };
                        if (mine.HasProperty("_Color")) mine.SetColor("_Color", Blood);
                        if (mine.HasProperty("_EmissionColor"))
                        {
                            // Setting the colour alone does not switch emission on; the keyword
                            // does that.
                            mine.EnableKeyword("_EMISSION");
                            mine.SetColor("_EmissionColor", Glow);
                        }
                        map[m] = mine;
                    }
                    mats[i] = mine;
                }
                r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Carries the local player down the blood stair to the spot the
        /// server sent.
        /// </summary>
        internal static void OnLower(long sender, ZPackage pkg)
        {
            var to = pkg.ReadVector3();
            var player = Player.m_localPlayer;
            // With no live local player the message is dropped, although its position has already
            // been read.
            if (player == null || player.IsDead()) return;

            try
            {
                player.TeleportTo(to, player.transform.rotation, true);
                player.Message(MessageHud.MessageType.Center, VgText.L("$vg_msg_l45_stair_lowered"), 0, null);
            }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-45 blood stair: not set down: " + e.Message); }
        }
    }
}
