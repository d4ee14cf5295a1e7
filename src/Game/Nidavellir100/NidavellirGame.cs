/*
 * Client-side pieces for one game area: a test for whether a point is in the city, show forges
 * made to look lit, heat trigger areas around forge fires, a cloned black marble rock prefab, king
 * signs turned into hover-only plates, fixed auras on some scenery, and a guard who keeps to a
 * stored post. Install must run first so that the marble prefab is built once Jotunn reports the
 * vanilla prefabs are ready. The guard logic keeps per-character timers in a static dictionary
 * that Reset empties. A Harmony prefix on BaseAI.UpdateAI skips the vanilla AI update whenever
 * GuardGame100.Run reports it handled the tick.
 */
using System;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Game.Lairs45.Part45_4;
using ZaltaVel.Logic.Nidavellir100;

namespace ZaltaVel.Game.Nidavellir100
{
    /// <summary>
    /// P-VAMP-100 area 5/6, the client half: the city test, the show forges' fire, the warming areas
    /// around the forge fires and the black marble rock of the Marble Mine.
    /// </summary>
    internal static class ForgeGame100
    {
        /// <summary>
        /// Name of the holder object under a fire's parent; Warm finds or creates it, so every
        /// warming area on one parent shares a single holder.
        /// </summary>
        internal const string WarmChild = "VG_City100_warmth";
        /// <summary>
        /// Set before the try block, so if the prefab event fires again nothing is repeated, and a
        /// failed build is not retried.
        /// </summary>
        private static bool _marbleDone;
        /// <summary>
        /// Counts warming areas created; nothing here lowers it.
        /// </summary>
        internal static int WarmAreas;

        internal static void Install()
        {
            PrefabManager.OnVanillaPrefabsAvailable += RegisterMarble;
        }

        /// <summary>
        /// Checks height first, then the client's known city data; only a server with a gate falls
        /// back to computing the origin. Any exception, or no source of city data, gives false.
        /// </summary>
        internal static bool InCity(Vector3 p)
        {
            try
            {
                if (!CitySafe100.Inside(p.y)) return false;
                if (CityClient100.Known) return CityClient100.InCity(p);
                if (ZNet.instance != null && ZNet.instance.IsServer() && CityGame100.TryGate(out var gate))
                {
                    City100.Origin(gate.x, gate.z, out var ox, out var oz);
                    return City100.InCity(ox, oz, p.x, p.y, p.z);
                }
            }
            catch { }
            return false;
        }

        internal static Vector3 BreachPoint(System.Random rng, Vector3 breach)
        {
            // The angle is uniform over a full turn and the radius lies in [0.5, 1.5). For
            // example, a = 0 and r = 1 give breach.x + 1 with z unchanged, 0.3 above the breach.
            double a = rng.NextDouble() * Math.PI * 2.0, r = 0.5 + rng.NextDouble();
            return new Vector3(breach.x + (float)(Math.Cos(a) * r), breach.y + 0.3f,
                               breach.z + (float)(Math.Sin(a) * r));
        }

        /// <summary>The show forges' fire: a show forge's smelter and crafting station are made to look
        /// lit and in use.</summary>
        internal static bool Show(GameObject go, string part)
        {
            // Returns true for any show-forge part even when neither component is present or an
            // exception is logged, which tells the caller the part was handled; false only for
            // other parts.
            if (go == null || part == null || !part.StartsWith("anchor#showforge-", System.StringComparison.Ordinal))
                return false;
            try
            {
                var smelter = go.GetComponent<Smelter>();
                if (smelter != null)
                {
                    // The lit, fuel and ore visuals go on and the idle ones go off, so the smelter
                    // looks busy without running.
                    On(smelter.m_enabledObject, true);
                    On(smelter.m_haveFuelObject, true);
                    On(smelter.m_haveOreObject, true);
                    On(smelter.m_disabledObject, false);
                    On(smelter.m_noOreObject, false);
                }
                var station = go.GetComponent<CraftingStation>();
                if (station != null)
                {
                    On(station.m_haveFireObject, true);
                    On(station.m_inUseObject, true);
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("P-VAMP-100: the show forge's fire: " + e.Message); }
            return true;
        }

        /// <summary>
        /// Null-tolerant, because a prefab may lack any of these visual slots.
        /// </summary>
        private static void On(GameObject g, bool on) { if (g != null) g.SetActive(on); }

        /// <summary>A warming area, made when a forge fire is put in: a heat trigger around the fire,
        /// held under the object the light is bolted to.</summary>
        internal static void Warm(Transform parent, string layout, string prefab, string part, Vector3 local)
        {
            if (parent == null || part == null) return;
            // Only show-forge parts, or the forge lights in the nidavellir-forge layout, ask
            // Warmth100 for a radius. Any other part gets 0, and so does a prefab for which Radius
            // itself returns 0 or less.
            float r = (part.StartsWith("anchor#showforge-", System.StringComparison.Ordinal)
                || (layout == "nidavellir-forge" && part == "forge-lights"))
                    ? Warmth100.Radius(prefab) : 0f;
            if (r <= 0f) return; // a spare lantern glows, it keeps no one warm
            var root = parent.Find(WarmChild);
            if (root == null)
            {
                var go = new GameObject(WarmChild);
                go.transform.SetParent(parent, false);
                root = go.transform;
            }
            var area = new GameObject("VG_Warmth100_" + prefab);
            // NameToLayer returns -1 when the layer does not exist, and then the area keeps the
            // default layer.
            int trigger = LayerMask.NameToLayer("character_trigger");
            if (trigger >= 0) area.layer = trigger;
            area.transform.SetParent(root, false);
            // Raised one unit above the fire's local position under the holder; a newly created
            // holder sits at the parent's origin.
            area.transform.localPosition = local + Vector3.up;
            var col = area.AddComponent<SphereCollider>();
            col.isTrigger = true;
            col.radius = r;
            // The trigger sphere plus a Heat EffectArea is what lets characters inside the radius
            // count as near a fire.
            area.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
            WarmAreas++;
        }

        private static void RegisterMarble()
        {
            if (_marbleDone) return;
            _marbleDone = true;
            try
            {
                // Another load may already have registered the prefab, and registering it twice
                // would clash.
                if (PrefabManager.Instance.GetPrefab("VG_MarblePile100") != null) return; // already made
                string source = PrefabManager.Instance.GetPrefab("mudpile2") != null ? "mudpile2" : "mudpile";
                var marble = PrefabManager.Instance.GetPrefab("BlackMarble");
                if (PrefabManager.Instance.GetPrefab(source) == null || marble == null)
                {
                    Plugin.Log.LogWarning("P-VAMP-100: the black marble rock is not made (" + source
                        + " or BlackMarble not found); the Marble Mine stays empty.");
                    return;
                }
                var pile = PrefabManager.Instance.CreateClonedPrefab("VG_MarblePile100", source);
                int drops = 0, rocks = 0;
                // Both rock component kinds are handled, inactive children included, because the
                // source pile may use either one.
                foreach (var rock in pile.GetComponentsInChildren<MineRock5>(true))
                {
                    rock.m_name = "$vg_p100_marble_pile";
                    rocks++;
                    // drops sums the number of entries rewritten in each table and is only used
                    // for the log line.
                    drops += SetDrops(rock.m_dropItems, marble);
                }
                foreach (var rock in pile.GetComponentsInChildren<MineRock>(true))
                {
                    rock.m_name = "$vg_p100_marble_pile";
                    rocks++;
                    drops += SetDrops(rock.m_dropItems, marble);
                }
                foreach (var dod in pile.GetComponentsInChildren<DropOnDestroyed>(true))
                    drops += SetDrops(dod.m_dropWhenDestroyed, marble);

                Material look = null;
                // The look is the first mesh material of the marble building block; if it is
                // missing, the pile keeps the source's look.
                var block = PrefabManager.Instance.GetPrefab("blackmarble_2x2x2");
                if (block != null)
                {
                    var blockRenderer = block.GetComponentInChildren<MeshRenderer>(true);
                    if (blockRenderer != null) look = blockRenderer.sharedMaterial;
                }
                int meshes = 0;
                if (look != null)
                {
                    foreach (var mr in pile.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        var mats = mr.sharedMaterials;
                        // Every material slot is replaced, then the array is assigned back, since
                        // Unity's sharedMaterials getter hands out a copy.
                        for (int i = 0; i < mats.Length; i++) mats[i] = look;
                        mr.sharedMaterials = mats;
                        meshes++;
                    }
                }
                PrefabManager.Instance.AddPrefab(new CustomPrefab(pile, true));
                Plugin.Log.LogInfo(string.Format(
                    "P-VAMP-100: the black marble rock {0} made from {1}: {2} rock part(s) named, {3} drop(s) now {4}, {5} mesh(es) in black marble{6} (to check in game).",
                    "VG_MarblePile100", source, rocks, drops, "BlackMarble", meshes,
                    look == null ? " (no black marble look found)" : ""));
            }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-100: the black marble rock failed: " + e.Message); }
        }

        /// <summary>
        /// Points every entry of a drop table at one item and keeps chances and amounts. Each entry
        /// is written back into the list so the change holds even when entries are copied on read.
        /// </summary>
        private static int SetDrops(DropTable t, GameObject drop)
        {
            // A null table, null list or null item rewrites nothing and counts 0.
            if (t?.m_drops == null || drop == null) return 0;
            for (int i = 0; i < t.m_drops.Count; i++)
            {
                var d = t.m_drops[i];
                d.m_item = drop;
                t.m_drops[i] = d;
            }
            return t.m_drops.Count;
        }
    }

    /// <summary>
    /// The scenery side for the kings' plates and the auras, and the guard's post.
    /// </summary>
    internal static class PeopleGame100
    {
        internal static Type[] Patches { get { return new[] { typeof(GuardAIPatch100) }; } }

        /// <summary>A king's sign becomes his plate; other scenery is made as the tower's, and the garlic
        /// wreath and the guardstone get their fixed auras.</summary>
        internal static void Scenery(GameObject go, string prefab, string part, bool light)
        {
            // A king's sign takes the plate path alone and gets neither tower scenery nor an aura.
            int n = KingOf(prefab, part);
            if (n > 0) { Plate(go, n); return; }
            ZillahTower45Game.MakeScenery(go, light);
            switch (prefab)
            {
                case "VG_GarlicWreath": Aura(go, VgAura.AuraKind.Garlic); break;
                case "dverger_guardstone": Aura(go, VgAura.AuraKind.Holy); break;
            }
        }

        internal static int KingOf(string prefab, string part)
        {
            // For example, prefab "sign" with part "kings#3" gives 3 when there are at least three
            // kings. "kings#0", "kings#x", a number past the end, or any other prefab gives 0.
            if (prefab != "sign" || part == null || !part.StartsWith("kings#", System.StringComparison.Ordinal)) return 0;
            return int.TryParse(part.Substring("kings#".Length), out int n) && n >= 1 && n <= People100.Kings.Length ? n : 0;
        }

        private static void Aura(GameObject go, VgAura.AuraKind kind)
        {
            var aura = go.AddComponent<VgAura>();
            aura.Kind = kind;
            aura.Fixed = true;
        }

        /// <summary>A king's grave plate: the king's name on the sign, every other behaviour and body
        /// removed, and a plate that only answers the hover.</summary>
        private static void Plate(GameObject go, int n)
        {
            // n comes from KingOf, so it already lies between 1 and the number of kings.
            var k = People100.Kings[n - 1];
            try
            {
                // The text is set before the loop below destroys the Sign behaviour, which keeps
                // the text widget but not the sign logic.
                var sign = go.GetComponent<Sign>();
                if (sign != null && sign.m_textWidget != null) sign.m_textWidget.text = VgText.L(k.NameToken);
            }
            catch (Exception e) { Plugin.Log.LogDebug("P-VAMP-100: a king's plate text: " + e.Message); }
            // Up to four passes destroy every behaviour except the TMPro and UnityEngine.UI ones
            // that draw the text. They run in reverse order, and a component that throws or still
            // exists is counted, so one that could not go on an earlier pass gets another try.
            for (int pass = 0; pass < 4; pass++)
            {
                var parts = go.GetComponentsInChildren<MonoBehaviour>(true);
                int left = 0;
                for (int i = parts.Length - 1; i >= 0; i--)
                {
                    var part = parts[i];
                    if (part == null) continue;
                    string ns = part.GetType().Namespace ?? "";
                    if (ns.StartsWith("TMPro", System.StringComparison.Ordinal) || ns.StartsWith("UnityEngine.UI", System.StringComparison.Ordinal)) continue;
                    try { UnityEngine.Object.DestroyImmediate(part); } catch { left++; }
                    // A destroyed Unity object compares equal to null, so only a survivor is
                    // counted here.
                    if (part != null) left++;
                }
                if (left == 0) break;
            }
            // Rigidbodies go after the behaviours, leaving the plate a fixed body.
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
            // The plate is added last so the destroy loop cannot remove it.
            go.AddComponent<KingPlate100>().N = n;
        }
    }

    /// <summary>A king's grave plate: its hover shows the king's name and his line.</summary>
    internal sealed class KingPlate100 : MonoBehaviour, Hoverable
    {
        public int N;

        /// <summary>
        /// An N out of range, such as the default 0, yields no king, and both hover texts then come
        /// back empty.
        /// </summary>
        private King100 King { get { return N >= 1 && N <= People100.Kings.Length ? People100.Kings[N - 1] : null; } }

        public string GetHoverText()
        {
            var k = King;
            return k != null ? VgText.L("$vg_p100_plate_hover", VgText.L(k.NameToken), VgText.L(k.LineToken)) : "";
        }

        public string GetHoverName()
        {
            var k = King;
            return k != null ? VgText.L(k.NameToken) : "";
        }

        public float GetHoverOffset() { return 0f; }
    }

    /// <summary>
    /// The standing guard: while idle and without a target he walks back to his post and faces the
    /// stored direction; if he has been far off it for half a minute he is put back on it.
    /// </summary>
    internal static class GuardGame100
    {
        /// <summary>
        /// A guard far off his post for this many seconds is moved straight back onto it.
        /// </summary>
        internal const float OffPostSeconds = 30f;
        /// <summary>
        /// Horizontal radius, in metres, that counts as standing on the post.
        /// </summary>
        internal const float AtPost = 1.2f;
        /// <summary>
        /// Horizontal distance beyond which the away timer runs.
        /// </summary>
        internal const float FarOff = 40f;

        internal static readonly int PostHash = "vg_p100_post".GetStableHashCode();
        internal static readonly int FacingHash = "vg_p100_facing".GetStableHashCode();
        internal static readonly int StateHash = "vs_state".GetStableHashCode();

        /// <summary>
        /// NextScan is the time of the next enemy scan; FarSince is when the guard was first seen
        /// far off, or -1 while he is not.
        /// </summary>
        private sealed class State
        {
            public float NextScan;
            public float FarSince = -1f;
        }

        /// <summary>
        /// Keyed by Unity instance ID and emptied wholesale once it holds more than 256 guards.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, State> States =
            new System.Collections.Generic.Dictionary<int, State>();

        internal static void Reset() { States.Clear(); }

        /// <summary>
        /// Returns true when it handled this AI tick and false to leave it to vanilla. Only the
        /// owner of a valid ZDO with a stored post and a zero state acts.
        /// </summary>
        internal static bool Run(BaseAI ai, float dt)
        {
            var nv = ai.m_nview;
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo == null || !nv.IsOwner()) return false;
            Vector3 post = zdo.GetVec3(PostHash, Vector3.zero);
            // A zero vector means no post was stored, so a post placed exactly at the world origin
            // is treated as none.
            if (post == Vector3.zero) return false; // no post: vanilla
            if (zdo.GetInt(StateHash, 0) != 0) return false;
            var c = ai.m_character;
            if (c == null || c.IsDead()) return false;
            int ikey = c.GetInstanceID();
            if (!States.TryGetValue(ikey, out var st))
            {
                if (States.Count > 256) States.Clear();
                States[ikey] = st = new State();
            }
            float now = Time.time;
            if (ai.GetTargetCreature() != null || ai.IsAlerted())
            {
                st.FarSince = -1f;
                return false; // fighting is vanilla's
            }
            // The enemy scan is throttled to once a second; between scans the guard keeps to his
            // post even if an enemy has come near.
            if (now >= st.NextScan)
            {
                st.NextScan = now + 1f;
                if (ai.FindEnemy() != null) return false;
            }
            Vector3 p = c.transform.position;
            float dx = p.x - post.x, dz = p.z - post.z, d2 = dx * dx + dz * dz;
            // For example, a guard 3 m off horizontally walks back. At 50 m, or more than 6 m
            // above or below, the away timer also runs, and after 30 seconds he is moved onto the
            // post.
            if (d2 > AtPost * AtPost || Math.Abs(p.y - post.y) > 2f)
            {
                if (d2 > FarOff * FarOff || Math.Abs(p.y - post.y) > 6f)
                {
                    if (st.FarSince < 0f) st.FarSince = now;
                    if (now - st.FarSince >= OffPostSeconds)
                    {
                        st.FarSince = -1f;
                        // Placed slightly above the post with his velocity cleared so he does not
                        // fall or slide off.
                        c.transform.position = post + Vector3.up * 0.05f;
                        if (c.m_body != null) c.m_body.linearVelocity = Vector3.zero;
                        return true; // too long away: put back on the post
                    }
                }
                else st.FarSince = -1f;
                // He walks toward the post and stops within 0.6 m, half the at-post radius, so he
                // ends up inside it.
                ai.MoveTo(dt, post, AtPost * 0.5f, false);
                return true;
            }
            st.FarSince = -1f;
            ai.StopMoving();
            // With no stored facing he keeps his current yaw.
            float facing = zdo.GetFloat(FacingHash, c.transform.eulerAngles.y);
            // Looks at a point 10 m ahead along the facing, 1.5 m up, roughly head height.
            ai.LookAt(p + Quaternion.Euler(0f, facing, 0f) * Vector3.forward * 10f + Vector3.up * 1.5f);
            return true;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "UpdateAI")]
    internal static class GuardAIPatch100
    {
        private static bool Prefix(BaseAI __instance, float dt, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal) return false; // another mod's prefix ran the thought
            try
            {
                // When Run handles the tick, the original UpdateAI is skipped with a false result;
                // an exception hands the tick back to vanilla.
                if (!GuardGame100.Run(__instance, dt)) return true;
                __result = false;
                return false;
            }
            catch (Exception e) { Plugin.Log.LogDebug("Nidavellir guard AI: " + e.Message); return true; }
        }
    }
}
