using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Raids
{
    /// <summary>
    /// Vampire raiders: NPC vampires sent against a human player's base. Their behaviour is
    /// driven by <see cref="SabbatBrain"/>.
    /// </summary>
    internal sealed class SabbatRaidKind : IRaidKind
    {
        internal static readonly SabbatRaidKind Instance = new SabbatRaidKind();
        public SabbatRaidKind() { }

        public string Kind { get { return "raiders"; } }
        public float Chance { get { return VgConfig12.RaiderChance.Value; } }
        public string StartText { get { return "$vg_msg_raid_raider_start"; } }
        public string EndText { get { return "$vg_msg_raid_raider_end"; } }


        public void SizeRange(out int min, out int max)
        {
            BloodMoon37.Pack(VgConfig12.RaiderPackMin.Value, VgConfig12.RaiderPackMax.Value, VgServer.BloodMoonActive37, VgConfig37M.Effects().PackFactor,
                out min, out max);
        }

        /// <summary>Targets are online human players near their own bed or workbench, or near a town,
        /// where a raid is allowed.</summary>
        public void FindTargets(List<RaidTarget> into)
        {
            HashSet<int> anchors = SabbatAnchors.Hashes();
            // With no anchor prefabs known (for instance before ZNetScene exists), no one can be
            // targeted.
            if (anchors.Count == 0) return;
            float radius = VgConfig12.BaseRadius.Value;
            foreach (VgServer.ModuleOnline m in VgServer.OnlineForModules())
            {
                if (m.Zdo == null || m.PlayerId == 0L) continue;
                if (VgState.IsVampire(m.Zdo)) continue;           // the Sabbat hunts humans, not its own
                // Players counted as vampires by VampirizmVampire, or still choosing an embrace,
                // are skipped too.
                if (VgState.VampirizmVampire(m.Zdo)) continue;
                if (NpcEmbraceServer.IsChoosing(m.PlayerId)) continue;

                Vector3 pos = m.Zdo.GetPosition();
                long pid = m.PlayerId;
                Vector3 anchorPos;
                // Her own bed or workbench first, else a town.
                if (RaidScheduler.FindAnchor(pos, radius, anchors,
                        z => RaidScheduler.CreatorOf(z) == pid, out anchorPos)
                        || Vcb51.Vcb51Game.FindTownAnchor(pos, radius, false, out anchorPos))
                    if (Villages.VillageSense.RaidAllowed(anchorPos, pos))
                        into.Add(new RaidTarget { Uid = m.Uid, PlayerId = pid, Name = m.Name,
                            PlayerPos = pos, AnchorPos = anchorPos, IsVampire = false });
            }
        }

        /// <summary>Spawns <paramref name="size"/> NPC vampires on the edge of the raid circle around
        /// the base, facing it, each with its bloodline, generation and base written to its ZDO.</summary>
        public List<ZDOID> ClientSpawn(long raidId, Vector3 basePos, int size, int seed)
        {
            List<ZDOID> ids = new List<ZDOID>();

            // Size is clamped to 1..50, so a size of 0 still spawns one raider.
            size = Mathf.Clamp(size, 1, 50);

            List<string> bloodlines = RaiderRules.PlanBloodlines(seed, size);
            int gen = RaiderRules.NpcGeneration(VgConfig12.NpcVampireGeneration.Value);
            // Derived from the seed, so the same seed gives the same spots; seed 2 gives 79.
            System.Random rng = new System.Random(seed * 31 + 17);

            for (int i = 0; i < size; i++)
            {
                Vector3 spot = RaidScheduler.EdgePoint(rng, basePos);
                Vector3 toward = basePos - spot; toward.y = 0.0f;
                // A spot directly above or below the base gives no horizontal direction, so the
                // identity rotation is used.
                Quaternion rot = toward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toward) : Quaternion.identity;
                // Relies on PlanBloodlines returning at least size entries.
                string bloodline = bloodlines[i];

                // Each iteration's bloodline is a fresh local, so every closure writes its own
                // raider's value.
                Character raider = NpcBody.Spawn("VG_SabbatVampire", spot, rot,
                    "raiders", raidId, z =>
                    {
                        z.Set("vg_npc_bloodline", bloodline);
                        z.Set("vg_npc_generation", gen);
                        z.Set("vg_npc_base", basePos);
                    });
                // Failed spawns add no id, so the log can show fewer spawned than asked.
                if (raider != null) ids.Add(raider.GetZDOID());
            }

            Plugin.Log.LogInfo("Vampire raid " + raidId + ": spawned " + ids.Count + "/"
                + size + " NPC vampire raiders (clan " + (bloodlines.Count > 0 ? bloodlines[0] : "-")
                + ", generation " + gen + ") around " + basePos + ".");
            return ids;
        }
    }

    /// <summary>
    /// Prefab name hashes of beds and workbenches, which count as base anchors for a raid.
    /// </summary>
    internal static class SabbatAnchors
    {
        private static HashSet<int> _hashes;

        internal static HashSet<int> Hashes()
        {
            // Only a completed scan is cached; the empty result from a missing ZNetScene is not,
            // so the next call scans again.
            if (_hashes != null) return _hashes;
            HashSet<int> found = new HashSet<int>();
            if (ZNetScene.instance == null) return found;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                bool anchor = prefab.GetComponent<Bed>() != null;
                CraftingStation station = prefab.GetComponent<CraftingStation>();
                // Beds are recognised by component, workbenches by their station name.
                if (!anchor && station != null && station.m_name == "$piece_workbench") anchor = true;
                // Stored as the stable hash of the prefab name.
                if (anchor) found.Add(prefab.name.GetStableHashCode());
            }
            _hashes = found;
            Plugin.Log.LogInfo(string.Format("Vampire raids: {0} bed/workbench prefabs count as base anchors.", found.Count));
            return found;
        }

        internal static void Reset()
        {
            // Clearing the cache forces a rescan on the next call.
            _hashes = null;
        }
    }
}
