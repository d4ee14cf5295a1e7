/*
 * Builds Player-derived boss or NPC prefabs, swaps a live body for a phase prefab, and keeps a
 * chosen look on bodies and their ragdolls. Create clones the vanilla Player prefab, moves the
 * serialized Character and Humanoid settings off the Player component onto a new Humanoid, and
 * strips player-only components. It then copies AI settings from a donor monster and registers the
 * result with PrefabManager. HandOver runs on the owner, spawns the next prefab in place and
 * carries over level, health fraction, phase and chosen ZDO longs before destroying the old body.
 * VgBodyLook applies its look once per ZDO, and the ragdoll patch applies a look again when a body
 * dies.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ZaltaVel.Game.Shared
{
    internal static class PlayerBody
    {
        /// <summary>
        /// Throws if the vanilla Player prefab is missing. It still returns the prefab when the AI
        /// donor is not found; the MonsterAI then keeps its defaults and the log line says NOT
        /// FOUND.
        /// </summary>
        internal static GameObject Create(string name, string aiDonor = "Charred_Melee",
            bool boss = true, Character.Faction faction = Character.Faction.Boss)
        {
            GameObject playerPrefab = PrefabManager.Instance.GetPrefab("Player");
            if (playerPrefab == null) throw new Exception("vanilla Player prefab not found");

            GameObject go = PrefabManager.Instance.CreateClonedPrefab(name, playerPrefab);

            // ---- 1. snapshot every serialized Character/Humanoid field -----------
            Player cloned = go.GetComponent<Player>();
            // Must be filled before the Player component is destroyed, because the values are read
            // from it.
            var snapshot = new Dictionary<FieldInfo, object>();
            if (cloned != null)
            {
                // DeclaredOnly over Character and Humanoid takes each class's own fields once, so
                // fields declared on Player itself are not copied. Skipping NonSerialized fields
                // and keeping public or SerializeField ones follows Unity's serialization rule.
                foreach (Type t in new[] { typeof(Character), typeof(Humanoid) })
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic
                                                        | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                        if (f.IsNotSerialized) continue;
                        else if (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null)
                            snapshot[f] = f.GetValue(cloned);
            }

            // ---- 2. swap components ----------------------------------------------
            foreach (Type t in new[] { typeof(PlayerController), typeof(Talker), typeof(Skills) })
            {
                var c = go.GetComponent(t);
                // DestroyImmediate removes the component at once rather than at frame end, so the
                // AddComponent calls below run on an object that no longer has them.
                if (c != null) UnityEngine.Object.DestroyImmediate(c);
            }
            if (cloned != null) UnityEngine.Object.DestroyImmediate(cloned); // frees the type slot

            Humanoid human = go.AddComponent<Humanoid>();
            // A snapshot field that cannot be set is skipped, and the Humanoid keeps its default
            // value for that field.
            foreach (var kv in snapshot)
                try { kv.Key.SetValue(human, kv.Value); } catch { /* renamed/removed in this build */ }

            human.m_boss = boss;                     // drives the boss health bar + boss-style defeat
            human.m_faction = faction;

            // ---- 2b. no loot, no global key ---------------------------------------
            human.m_defeatSetGlobalKey = "";
            human.m_defaultItems = new GameObject[0];
            human.m_randomWeapon = new GameObject[0];
            human.m_randomArmor = new GameObject[0];
            human.m_randomShield = new GameObject[0];

            // ---- 3. give it a brain ----------------------------------------------
            GameObject donor = PrefabManager.Instance.GetPrefab(aiDonor);
            MonsterAI donorAI = donor != null ? donor.GetComponent<MonsterAI>() : null;
            MonsterAI ai = go.AddComponent<MonsterAI>();
            // Uses the same field filter as the snapshot, but over BaseAI and MonsterAI.
            // Reference-typed fields end up pointing at the donor's own objects rather than
            // copies.
            if (donorAI != null)
                foreach (Type t in new[] { typeof(BaseAI), typeof(MonsterAI) })
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic
                                                        | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                        if (f.IsNotSerialized) continue;
                        else if (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null)
                            try { f.SetValue(ai, f.GetValue(donorAI)); } catch { }

            // ---- final components ------------------------------------------------
            if (go.GetComponent<CharacterDrop>() == null) go.AddComponent<CharacterDrop>();

            VisEquipment vis = go.GetComponent<VisEquipment>();
            // m_playerComponent is cleared because the Player component was destroyed above, while
            // m_isPlayer stays true.
            if (vis != null) { vis.m_playerComponent = null; vis.m_isPlayer = true; }

            // The body takes the donor's layer; without a donor it keeps the layer cloned from the
            // Player prefab.
            if (donor != null) go.layer = donor.layer;               // Character

            ZNetView nview = go.GetComponent<ZNetView>();
            if (nview != null) nview.m_persistent = true;            // bosses outlive you

            go.AddComponent<VgBodyLook>();                           // look the body says it has

            // Registered only after every component change, so the prefab handed to PrefabManager
            // is the finished body.
            PrefabManager.Instance.AddPrefab(go);
            var col = go.GetComponent<CapsuleCollider>();
            var anim = go.GetComponentInChildren<Animator>(true);
            Plugin.Log.LogInfo($"Player-body {(boss ? "boss" : "NPC")} {name}: collider " +
                               $"r={col?.radius:0.##} h={col?.height:0.##}, animator " +
                               $"{anim?.runtimeAnimatorController?.name}, AI donor {aiDonor}" +
                               $"{(donorAI == null ? " (NOT FOUND)" : "")}.");
            return go;
        }

        /// <summary>Swap the carrier's Player body for another, keeping where it stands and how hurt it is.</summary>
        internal static Character HandOver(Character from, string nextPrefab, int nextPhase,
            params string[] carryLongKeys)
        {
            // Returns null and changes nothing when the old body is missing, ZNetScene is absent,
            // or the view is invalid or not owned here. The same happens when the next prefab is
            // missing.
            if (from == null || ZNetScene.instance == null) return null;
            ZNetView oldView = from.m_nview;
            if (oldView == null || !oldView.IsValid() || !oldView.IsOwner()) return null;

            GameObject next = ZNetScene.instance.GetPrefab(nextPrefab);
            if (next == null) { Plugin.Log.LogError($"Phase prefab missing: {nextPrefab}"); return null; }

            // Health carries over as a fraction clamped to 0..1. For example, 300 of 1200 gives
            // 0.25, so a next body with a maximum of 2000 starts at 500. A zero maximum counts as
            // full health.
            float frac = from.GetMaxHealth() > 0f
                ? Mathf.Clamp01(from.GetHealth() / from.GetMaxHealth()) : 1f;
            ZDO oldZdo = oldView.GetZDO();

            GameObject spawned = UnityEngine.Object.Instantiate(
                next, from.transform.position, from.transform.rotation);
            Character body = spawned.GetComponent<Character>();
            if (body == null) return null;
            // SetHealth comes later than this, so the fraction is taken of the maximum the new
            // body reports once its level is set.
            body.SetLevel(from.GetLevel());

            ZDO z = body.m_nview != null && body.m_nview.IsValid() ? body.m_nview.GetZDO() : null;
            // Without a valid ZDO on the new body, the phase and carried keys are not written, but
            // the body is still returned.
            if (z != null)
            {
                z.Set("vg_boss_phase", nextPhase);
                // Each key is read from the old ZDO with a default of 0, so an absent key arrives
                // as 0. A null key array carries nothing.
                foreach (string k in carryLongKeys ?? new string[0])
                    z.Set(k, oldZdo.GetLong(k, 0));
            }
            body.SetHealth(body.GetMaxHealth() * frac);

            var marker = from.GetComponent<VgBossMarker>();
            if (marker != null) marker.Dying = true;
            // The old body is destroyed only after the new one is set up, so its ZDO can still be
            // read above.
            ZNetScene.instance.Destroy(from.gameObject);
            return body;
        }
    }

    /// <summary>The look a Player-derived body wears: model, hair, beard and colours,
    ///  applied once by the owner.</summary>
    internal sealed class VgBodyLook : MonoBehaviour
    {
        /// <summary>
        /// ZDO flag set once the look has been applied to a body.
        /// </summary>
        internal const string AppliedKey = "vg_look_applied";

        /// <summary>
        /// These are public fields, so Unity serializes them and values set on the prefab travel
        /// with each instance.
        /// </summary>
        public int Model = 1;
        public string HairItem = "Hair1";
        public string BeardItem = "";
        public Vector3 HairColor = Vector3.one;
        public Vector3 SkinColor = Vector3.one;

        private void Start()
        {
            ZNetView nview = GetComponent<ZNetView>();
            // Only the owner applies the look. The ZDO flag then stops it being applied again when
            // the same body is loaded later.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            // applied once per body, not on every wake
            if (nview.GetZDO().GetBool(AppliedKey, false)) return;
            Apply(GetComponent<VisEquipment>());
            nview.GetZDO().Set(AppliedKey, true);
        }

        /// <summary>Wear the stated look; also called on ragdolls, so a dead body keeps its face.</summary>
        internal void Apply(VisEquipment vis)
        {
            if (vis == null) return;
            // A failing setter logs a warning and skips the remaining steps, so a look can end up
            // partly applied.
            try
            {
                vis.SetModel(Model);
                // An empty hair or beard name becomes item hash 0; any other name is passed as its
                // GetStableHashCode. With the default BeardItem of "", the beard hash is 0.
                vis.SetHairItem(string.IsNullOrEmpty(HairItem) ? 0 : HairItem.GetStableHashCode());
                vis.SetBeardItem(string.IsNullOrEmpty(BeardItem) ? 0 : BeardItem.GetStableHashCode());
                vis.SetHairColor(HairColor);
                vis.SetSkinColor(SkinColor);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Body look not applied: {e.Message}"); }
        }
    }

    /// <summary>Gives the ragdoll the look of the body that died: a <see cref="VgBodyLook"/>
    ///  body, or a settler whose look is stored in its ZDO.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.OnRagdollCreated))]
    internal static class PlayerBodyRagdollPatch
    {
        /// <summary>
        /// Runs after Humanoid.OnRagdollCreated and copies the dying body's look onto the ragdoll's
        /// VisEquipment.
        /// </summary>
        private static void Postfix(Humanoid __instance, Ragdoll ragdoll)
        {
            if (__instance == null || ragdoll == null) return;
            VgBodyLook look = __instance.GetComponent<VgBodyLook>();
            // A VgBodyLook body takes precedence and returns at once, so the settler branch below
            // never runs for it.
            if (look != null) { look.Apply(ragdoll.GetComponent<VisEquipment>()); return; }
            // Otherwise only a body carrying a SettlerLook72Game component and a valid view gets a
            // look. That look is read from its ZDO for its race, and then RaceLook73Game.OnRagdoll
            // runs.
            if (__instance.GetComponent<ZaltaVel.Settlements.Npcs.SettlerLook72Game>() == null) return;
            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            string race = ZaltaVel.Settlements.Npcs.SettlerLook72Game.RaceOf(__instance);
            ZaltaVel.Settlements.Npcs.SettlerLook72Game.Apply(
                ragdoll.GetComponent<VisEquipment>(),
                ZaltaVel.Settlements.Npcs.SettlerLook72Game.LookOf(nview.GetZDO(), race));
            ZaltaVel.Settlements.Npcs.RaceLook73Game.OnRagdoll(__instance, ragdoll);
        }
    }
}
