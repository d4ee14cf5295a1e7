/*
 * Creates the caravans' pack-animal prefab and steers each spawned pack animal whenever Walk is
 * called for it. CreatePrefabs clones a calf, or a shrunken adult, once; it strips the growing,
 * breeding and saddle parts and registers the clone with Jotunn. Walk recognises the prefab by its
 * hash and reads membership, lead and walk goal from the animal's ZDO. It then lets
 * Caravans55_6.FollowMode choose between following the lead and walking to the goal. A per-animal
 * memo of the last goal, emptied every ten seconds, limits repeated patrol-point calls, and Reset
 * clears it. A Harmony postfix also tags the hover name of animals flagged as overseers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using ZaltaVel.Logic.Village55;
using ZaltaVel.Settlements;
using UnityEngine;

namespace ZaltaVel.Game.Village55
{
    /// <summary>P-VAMP-55: the caravans' own pack animal.
    /// CreatePrefabs clones Lox_Calf as VG_PackCalf, or a scaled-down Lox when there is no
    /// calf. The clone has its growing, breeding and saddle removed, and it is tame but not
    /// commandable. Walk makes a caravan member's pack animal follow its lead, or else walk
    /// to its walk spot.</summary>
    internal static class Module55_6
    {
        const string PackName = "vg_l556_pack_calf";
        const string Key = "VG_PackCalf";

        internal static void CreatePrefabs()
        {
            try
            {
                // Returns early once the prefab is registered, so repeated calls produce at most
                // one clone.
                if (PrefabManager.Instance.GetPrefab(Key) != null) return;
                bool lox = PrefabManager.Instance.GetPrefab("Lox_Calf") != null;
                // Prefers Lox_Calf; lox records which source was used, so only an adult Lox gets
                // scaled down below.
                string proto = lox ? "Lox_Calf" : PrefabManager.Instance.GetPrefab("Lox") != null ? "Lox" : null;
                if (proto == null)
                {
                    Plugin.Log.LogWarning("Pack calf: neither Lox_Calf nor Lox found; caravans go without a pack animal.");
                    return;
                }
                GameObject p = PrefabManager.Instance.CreateClonedPrefab(Key, proto);
                if (p == null)
                {
                    Plugin.Log.LogWarning("Pack calf: the clone of " + proto + " failed.");
                    return;
                }
                // DestroyImmediate removes the components at once, before the prefab is registered
                // further down.
                foreach (Growup g in p.GetComponentsInChildren<Growup>(true))
                    UnityEngine.Object.DestroyImmediate(g);
                foreach (Procreation r in p.GetComponentsInChildren<Procreation>(true))
                    UnityEngine.Object.DestroyImmediate(r);
                // A saddle component on the root is removed alone, since destroying the root would
                // delete the prefab itself. When the component sits on a child, the whole child
                // object is destroyed.
                foreach (Sadle s in p.GetComponentsInChildren<Sadle>(true))
                    UnityEngine.Object.DestroyImmediate(s.gameObject == p ? (UnityEngine.Object) s : s.gameObject);
                Tameable t = p.GetComponent<Tameable>();
                if (t != null)
                {
                    // With the saddle parts gone, the tame data drops its saddle references too,
                    // and commands are switched off.
                    t.m_commandable = false;
                    t.m_saddleItem = null;
                    t.m_saddle = null;
                }
                Character c = p.GetComponent<Character>();
                if (c != null)
                {
                    c.m_tamed = true;
                    // The $ prefix makes the name a localization token rather than literal text.
                    c.m_name = "$" + PackName;
                }
                // a grown Lox is scaled down to calf size
                if (!lox) p.transform.localScale = Vector3.one * 0.45f;
                // Registration is the final step. Any exception above it lands in the catch, which
                // only logs and leaves the prefab unregistered.
                PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(p, false));
                Plugin.Log.LogInfo("Pack calf: created " + Key + " from " + proto + " (never grows, tame, not rideable).");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Pack calf not created: " + ex);
            }
        }

        /// <summary>
        /// Harmony patch classes for this module; OverseerHoverPatch55_6 is the only one.
        /// </summary>
        internal static readonly Type[] Patches = new[] { typeof(OverseerHoverPatch55_6) };

        /// <summary>
        /// Compared with ZDO.GetPrefab(), which holds the stable hash of the prefab name.
        /// </summary>
        static readonly int PackHash = Key.GetStableHashCode();
        /// <summary>
        /// Last patrol point sent to each animal, so SetPatrolPoint is called only when the goal
        /// changes. After the memo is cleared, the point is sent again on the next call.
        /// </summary>
        static readonly Dictionary<ZDOID, Vector3> Walked = new Dictionary<ZDOID, Vector3>();
        static float _nextClear;

        /// <summary>True only for a VG_PackCalf prefab.</summary>
        internal static bool Walk(Character c, ZDO z)
        {
            // Returns false only for a missing ZDO or another prefab. From here on a pack animal
            // yields true, even when it has no MonsterAI to steer.
            if (z == null || z.GetPrefab() != PackHash) return false;
            MonsterAI ai = c != null ? c.GetComponent<MonsterAI>() : null;
            if (ai == null) return true;
            // Dropping the whole memo every 10 s of game time bounds it to the animals seen since
            // the last clear.
            if (Time.time >= _nextClear)
            {
                Walked.Clear(); // bounds the memo
                _nextClear = Time.time + 10f;
            }
            // A lead is looked up only for caravan members with a parsable lead id. Otherwise lead
            // stays null and the distance is NaN, which FollowMode receives as is.
            bool member = z.GetLong("vg_l542_member", 0L) != 0L;
            GameObject lead = null;
            ZDOID id = ParseId(z.GetString("vg_l556_lead", ""));
            if (member && !id.IsNone() && ZNetScene.instance != null)
                lead = ZNetScene.instance.FindInstance(id);
            float dist = lead != null ? Vector3.Distance(lead.transform.position, c.transform.position) : float.NaN;
            // Modes other than Follow and Walk leave the AI unchanged.
            switch (Caravans55_6.FollowMode(member, lead != null, dist))
            {
                case PackFollow55.Follow:
                    // The target is set only when it differs, so repeated calls do not keep
                    // resetting the AI.
                    if (ai.GetFollowTarget() != lead) ai.SetFollowTarget(lead);
                    break;
                case PackFollow55.Walk:
                    if (ai.GetFollowTarget() != null) ai.SetFollowTarget(null);
                    Vector3 goal = z.GetVec3("vg_l542_walk", Vector3.zero);
                    // A zero vector means there is no walk spot. Otherwise the goal is sent when
                    // the memo has no entry for this animal, or holds a different point.
                    if (goal != Vector3.zero && (!Walked.TryGetValue(z.m_uid, out Vector3 prev) || prev != goal))
                    {
                        ai.SetPatrolPoint(goal);
                        Walked[z.m_uid] = goal;
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Reads an id stored as uid:user in invariant-culture integers; for example, "123:45"
        /// gives ZDOID(123, 45). Null, empty, no colon, a leading colon, or a part that fails to
        /// parse gives ZDOID.None. With "1:2:3", the text after the first colon is "2:3", which
        /// fails the uint parse.
        /// </summary>
        internal static ZDOID ParseId(string s)
        {
            if (string.IsNullOrEmpty(s)) return ZDOID.None;
            int colon = s.IndexOf(':');
            if (colon <= 0 || !long.TryParse(s.Substring(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out long uid)
                || !uint.TryParse(s.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint user))
                return ZDOID.None;
            return new ZDOID(uid, user);
        }

        /// <summary>
        /// Also sets _nextClear to 0, so the next Walk call clears the memo at once.
        /// </summary>
        internal static void Reset()
        {
            Walked.Clear();
            _nextClear = 0f;
        }
    }

    /// <summary>P-VAMP-55: for an animal that carries the overseer flag in its ZDO, the hover
    /// name gets the overseer label. The patch is active only when the settlements module is
    /// on. If anything throws, the text is left unchanged.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
    static class OverseerHoverPatch55_6
    {
        /// <summary>
        /// Harmony skips this patch when Prepare returns false, so it is applied only if the
        /// settlements module is active at patch time.
        /// </summary>
        static bool Prepare()
        {
            return SettlementsModule43.Active;
        }

        static string _label;

        static void Postfix(Character __instance, ref string __result)
        {
            try
            {
                // Players, empty names and characters without a valid network view keep their
                // name.
                if (string.IsNullOrEmpty(__result) || __instance == null || __instance is Player) return;
                ZNetView z = __instance.m_nview;
                if (z == null || !z.IsValid()) return;
                ZDO d = z.GetZDO();
                if (d == null || !d.GetBool(OverseerHash, false)) return;
                // The label is looked up once and kept for later calls.
                if (_label == null) _label = VgText.L("$vg_l556_overseer", Array.Empty<object>());
                // __result is written only after HoverName returns. An exception anywhere above
                // therefore leaves the original name, and the empty catch swallows it.
                __result = Tribute55_6.HoverName(__result, true, _label);
            }
            catch
            {
            }
        }

        static readonly int OverseerHash = StringExtensionMethods.GetStableHashCode("vg_l544_overseer");
    }
}
