/*
 * Creates the tame pen-animal prefabs and answers which planned village-life pieces and flattening
 * belong to a place. CreatePrefabs clones the vanilla hen, boar and Lox calf, stripping their
 * growth, breeding and saddle parts. LifeOf builds the combined life layout for a place that the
 * settlements catalogue lists. SceneryPieces and TerrainOps filter that layout through
 * VillageLife56_2.Selection under the current settings, so scenery and flattening follow the same
 * switches. Rot turns a piece's own rotation by the place's yaw.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using ZaltaVel.Game.Layouts47;
using ZaltaVel.Game.Village51;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village56;
using ZaltaVel.Logic.Village58;
using UnityEngine;

namespace ZaltaVel.Game.Village56
{
    /// <summary>P-VAMP-56: the pen-animal prefabs — the vanilla animal minus every
    /// growth and breeding component and its saddle, tame from birth.</summary>
    internal static class LifeGame56_2
    {
        /// <summary>
        /// Each clone stands alone: a missing source or a failed clone skips only that animal.
        /// </summary>
        internal static void CreatePrefabs()
        {
            Clone("VG_PenHen56", "Hen");
            Clone("VG_PenBoar56", "Boar");
            Clone("VG_PenLox56", "Lox_Calf");
        }

        private static void Clone(string name, string source)
        {
            try
            {
                // An existing prefab of this name means the clone is already registered, so
                // repeated calls add no duplicate.
                if (PrefabManager.Instance.GetPrefab(name) != null) return;
                // Without the source there is nothing to clone; the warning is logged and the pens
                // lack this animal.
                if (PrefabManager.Instance.GetPrefab(source) == null)
                {
                    Plugin.Log.LogWarning("Village life: " + source + " not found; no " + name + " in the pens.");
                    return;
                }
                var go = PrefabManager.Instance.CreateClonedPrefab(name, source);
                if (go == null) { Plugin.Log.LogWarning("Village life: the clone of " + source + " failed."); return; }
                // The true argument includes inactive children, so disabled growth and breeding
                // components are removed as well.
                foreach (var g in go.GetComponentsInChildren<Growup>(true)) Object.DestroyImmediate(g);
                foreach (var p in go.GetComponentsInChildren<Procreation>(true)) Object.DestroyImmediate(p);
                // A saddle on the root is destroyed as a component only, because destroying its
                // GameObject would destroy the clone itself; a saddle on a child takes that whole
                // child object with it.
                foreach (var s in go.GetComponentsInChildren<Sadle>(true))
                    Object.DestroyImmediate(s.gameObject == go ? (Object)s : s.gameObject);
                // The saddle objects were just destroyed, so the Tameable's references to them are
                // cleared, and commanding is switched off.
                var t = go.GetComponent<Tameable>();
                if (t != null)
                {
                    t.m_commandable = false;
                    t.m_saddleItem = null;
                    t.m_saddle = null;
                }
                var ch = go.GetComponent<Character>();
                // Set on the prefab, so every spawned copy starts tame.
                if (ch != null) ch.m_tamed = true;
                PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(go, false));
                Plugin.Log.LogInfo("Village life: created " + name + " from " + source + " (tame, never grows or breeds).");
            }
            catch (System.Exception e) { Plugin.Log.LogError("Village life: " + name + " not created: " + e); }
        }

        /// <summary>The planned life of a planned place: the combined life layout of the
        /// place's layout; null for unplanned places.</summary>
        internal static LayoutFile47 LifeOf(string placeLayout)
        {
            // An empty name or a layout the catalogue does not list gives null, which every caller
            // here treats as no life.
            if (string.IsNullOrEmpty(placeLayout) || NotPlanned(placeLayout)) return null;
            return LifeSplit58_life.Combined(placeLayout, Layouts47Game.Get);
        }

        /// <summary>P-VAMP-57: a place whose layout the settlements catalogue does not list
        /// is unplanned.</summary>
        private static bool NotPlanned(string placeLayout)
            => Settlements51R.ByLayout(placeLayout) == null;

        /// <summary>This place's selected life pieces that are not network objects; none
        /// unless the anchor carries the life flag.</summary>
        internal static List<LayoutPiece47> SceneryPieces(string placeLayout, ZDO anchor)
        {
            var out_ = new List<LayoutPiece47>();
            // The anchor's "vg_l562_life" int must be exactly 1; a missing value reads as 0,
            // giving an empty list even when the settings are on.
            if (anchor == null || anchor.GetInt("vg_l562_life", 0) != 1) return out_;
            var lay = LifeOf(placeLayout);
            if (lay == null) return out_;
            // sel holds the part names chosen under the current settings; a piece counts only if
            // its Part is among them.
            var sel = VillageLife56_2.Selection(lay, VillageLife56_2.Settings);
            // Pieces that TownScenery53Game.Networked reports as network objects are left out, so
            // only the non-networked ones are returned.
            foreach (var p in lay.Pieces)
                if (sel.Contains(p.Part)
                    && !TownScenery53Game.Networked(p.Prefab, true)) out_.Add(p);
            return out_;
        }

        /// <summary>P-VAMP-58: this place's flatten markers that belong to SELECTED life
        /// pieces, as terrain ops. Life-mode places only, the selection the scenery uses.</summary>
        internal static List<TerrainOp51R> TerrainOps(string placeLayout)
        {
            var ops = new List<TerrainOp51R>();
            // Any exception is logged as a warning and yields the ops gathered so far, so a bad
            // layout costs flattening but does not break the caller.
            try
            {
                var lay = LifeOf(placeLayout);
                // Unlike SceneryPieces, this is gated by Settings.Enabled rather than by the
                // anchor's life flag.
                if (lay == null || !VillageLife56_2.Settings.Enabled) return ops;
                var sel = VillageLife56_2.Selection(lay, VillageLife56_2.Settings);
                // Only "flatten" markers whose data has a "part" field naming a selected part
                // count; markers with no part field are skipped.
                foreach (var m in lay.Markers)
                    if (m.Type == "flatten" && BpHouse51R.Fields(m.Data).TryGetValue("part", out var part)
                        && sel.Contains(part))
                        ops.AddRange(VillageRealise51R.FlattenOps(m));
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Village life terrain " + placeLayout + ": " + e.Message); }
            return ops;
        }

        /// <summary>
        /// The right-hand operand applies first, so the piece takes its layout rotation and is then
        /// turned with the place; for example, Rot (0, 90, 0) with yaw 30 gives 120 degrees about
        /// y.
        /// </summary>
        internal static Quaternion Rot(LayoutPiece47 p, float yaw)
            => Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(p.Rot[0], p.Rot[1], p.Rot[2]);
    }
}
