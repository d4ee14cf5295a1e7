/*
 * Builds the Elder boss content once vanilla prefabs exist: for each entry in the Kits table it
 * makes a summon item, a humanoid first phase, cloned creature phases and an offering altar.
 * Register handles the kits in table order, and each build step has its own try block, so one
 * failure is logged and the others still run. The altar comes last because it needs the
 * first-phase prefab and the summon item. Every phase carries VgBossMarker and VgElderBoss
 * components whose health and damage factor come from config, and ApplyConfig later recomputes
 * them from the same config and the stored reference damage.
 */
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Elders {
  /// <summary>
  /// The three Elder bosses, each with several phases: a PlayerBody human form first, then creature forms cloned
  /// from donor prefabs. Also registers each Elder's summon item, weapons and offering altar.
  /// </summary>
  internal static class ElderPrefabs {
    /// <summary>
    /// One entry per Elder, in registration order. Phase 1 reads Model, Hair, Beard, the colours,
    /// Armour and Weapons. Later phases read FormDonors, FormScale and FormBossEvent. An empty
    /// FormBossEvent leaves the boss event that ApplyOwnIdentity cleared unset.
    /// </summary>
    private static readonly Kit[] Kits = {
      new Kit {
        Def = ElderDefs.Enoch,
        DisplayName = "$vg_name_elder_enoch", SummonName = "$vg_item_elder_summon_enoch",
        SummonDescription = "$vg_desc_elder_summon_enoch", AltarName = "$vg_name_elder_altar_enoch",
        Model = 0, Hair = "Hair3", Beard = "Beard5",
        HairColor = new Vector3(0.55f, 0.55f, 0.55f),
        SkinColor = new Vector3(0.85f, 0.85f, 0.9f),
        Armour = new[] { "ArmorMageChest", "ArmorMageLegs", "CapeAsh" },
        Weapons = new[] {
          new WeaponSpec("VG_Enoch_Staff", "StaffFireball", 22f, 5f, 3f),
          new WeaponSpec("VG_Enoch_Sword", "SwordMistwalker", 2.2f, 0f, 1.6f) },
        FormDonors = new[] { "DvergerMageFire", "DvergerMage", "DvergerMageIce" },
        FormScale = 1.4f, FormBossEvent = ""
      },
      new Kit {
        Def = ElderDefs.Irad,
        DisplayName = "$vg_name_elder_irad", SummonName = "$vg_item_elder_summon_irad",
        SummonDescription = "$vg_desc_elder_summon_irad", AltarName = "$vg_name_elder_altar_irad",
        Model = 0, Hair = "Hair6", Beard = "Beard10",
        HairColor = new Vector3(0.25f, 0.18f, 0.12f),
        SkinColor = new Vector3(0.85f, 0.85f, 0.9f),
        Armour = new[] { "ArmorFlametalChest", "ArmorFlametalLegs" },
        Weapons = new[] { new WeaponSpec("VG_Irad_Greatsword", "THSwordKrom", 3f, 0f, 2.2f) },
        FormDonors = new[] { "Charred_Melee_Dyrnwyn", "Charred_Melee" },
        FormScale = 1.25f, FormBossEvent = ""
      },
      new Kit {
        Def = ElderDefs.Zillah,
        DisplayName = "$vg_name_elder_zillah", SummonName = "$vg_item_elder_summon_zillah",
        SummonDescription = "$vg_desc_elder_summon_zillah", AltarName = "$vg_name_elder_altar_zillah",
        Model = 1, Hair = "Hair20", Beard = "",
        HairColor = new Vector3(0.15f, 0.08f, 0.06f),
        SkinColor = new Vector3(0.9f, 0.88f, 0.92f),
        Armour = new[] { "ArmorFenringChest", "ArmorFenringLegs", "CapeFeather" },
        Weapons = new[] { new WeaponSpec("VG_Zillah_Knives", "KnifeSkollAndHati", 2f, 0f, 1f) },
        FormDonors = new[] { "Fenring" },
        FormScale = 1.0f, FormBossEvent = ""
      }
    };

    /// <summary>
    /// Names of every item and prefab that was added, used for the summary log in Register. It is
    /// never cleared, and _done stops it from filling twice.
    /// </summary>
    internal static readonly System.Collections.Generic.List<string> Registered = new System.Collections.Generic.List<string>();
    /// <summary>
    /// Set on the first Register call so that later firings of the prefab event return at once.
    /// </summary>
    private static bool _done;

    /// <summary>
    /// Falls back to the def's Id when no kit holds that def.
    /// </summary>
    internal static string DisplayName(ElderDef d) => Kits.FirstOrDefault(k => k.Def == d)?.DisplayName ?? d.Id;

    /// <summary>
    /// Any Id other than Enoch or Irad, including an unknown one, reads Zillah's value. Damage and
    /// SummonRecipeText below follow the same rule.
    /// </summary>
    internal static float Health(ElderDef d) {
      switch (d.Id) { case "Enoch": return VgConfig10.EnochHealth.Value;
                       case "Irad": return VgConfig10.IradHealth.Value;
                       default: return VgConfig10.ZillahHealth.Value; }
    }

    internal static float Damage(ElderDef d) {
      switch (d.Id) { case "Enoch": return VgConfig10.EnochDamage.Value;
                       case "Irad": return VgConfig10.IradDamage.Value;
                       default: return VgConfig10.ZillahDamage.Value; }
    }

    /// <summary>
    /// Requirement text is parsed by VgItems.ParseRequirements when the item is registered, and is
    /// applied again through SetRecipeByName in ApplyConfig.
    /// </summary>
    internal static string SummonRecipeText(ElderDef d) {
      switch (d.Id) { case "Enoch": return VgConfig10.EnochSummonRecipe.Value;
                       case "Irad": return VgConfig10.IradSummonRecipe.Value;
                       default: return VgConfig10.ZillahSummonRecipe.Value; }
    }

    /// <summary>
    /// ApplyConfig looks up the summon recipe by this name.
    /// </summary>
    internal static string RecipeName(ElderDef d) => "Recipe_" + d.SummonItem;

    internal static void Register() {
      if (_done) return;
      _done = true;
      // Per kit: the summon item, then phase 1, then phases 2 to PhaseCount, then the altar. If
      // the summon item fails, summon stays null and the altar gets no boss item.
      foreach (var k in Kits) {
        CustomItem summon = null;
        try { summon = AddSummonItem(k); }
        catch (Exception e) { Plugin.Log.LogError("Summon item " + k.Def.SummonItem + " failed: " + e.Message); }
        try { BuildPlayerBodyPhase(k); } catch (Exception e) { Plugin.Log.LogError($"Elder {k.Def.Phases[0]} failed: {e}"); }
        // p is a zero-based index into Phases, while BuildFormPhase takes a one-based phase
        // number. So p = 1 builds Phases[1] as phase 2, and the error message uses the same
        // Phases[p].
        for (int p = 1; p < k.Def.PhaseCount; p++) {
          try { BuildFormPhase(k, p + 1); } catch (Exception e) { Plugin.Log.LogError($"Elder {k.Def.Phases[p]} failed: {e}"); }
        }
        try { BuildAltar(k, summon); } catch (Exception e) { Plugin.Log.LogError("Altar " + k.Def.Altar + " failed: " + e.Message); }
      }
      Plugin.Log.LogInfo("Elders (Part D) registered: " + string.Join(", ", Registered));
    }

    /// <summary>
    /// Clones GoblinTotem into the kit's summon item, crafted at piece_magetable, with requirements
    /// taken from the config text.
    /// </summary>
    private static CustomItem AddSummonItem(Kit kit) {
      var cfg = new ItemConfig {
        Name = kit.SummonName, Description = kit.SummonDescription, CraftingStation = "piece_magetable",
        Requirements = VgItems.ParseRequirements(SummonRecipeText(kit.Def))
      };
      var summon = new CustomItem(kit.Def.SummonItem, "GoblinTotem", cfg);
      // Clears the quest-item flag that the clone inherits from its source.
      summon.ItemDrop.m_itemData.m_shared.m_questItem = false;
      VgRegister.AddItem(summon, "GoblinTotem");
      Registered.Add(kit.Def.SummonItem);
      return summon;
    }

    /// <summary>
    /// Phase 1 is a PlayerBody humanoid. Armour that is missing, or that has no ItemDrop, is
    /// skipped with a warning, and weapons that fail are left out. m_defaultItems must be assigned
    /// before AddMarkers, because ReferenceDamage reads it to find the strongest weapon.
    /// </summary>
    private static void BuildPlayerBodyPhase(Kit kit) {
      var d = kit.Def;
      var go = PlayerBody.Create(d.Phases[0], "Charred_Melee", true, Character.Faction.Boss);
      var h = go.GetComponent<Humanoid>();
      ApplyOwnIdentity(go, h, kit.Def);
      h.m_dontHideBossHud = true;
      var items = new System.Collections.Generic.List<GameObject>();
      foreach (var a in kit.Armour) {
        var pre = PrefabManager.Instance.GetPrefab(a);
        if (pre != null && pre.GetComponent<ItemDrop>() != null) items.Add(pre);
        else Plugin.Log.LogWarning($"{d.Phases[0]}: armour {a} not found (skipped).");
      }
      foreach (var w in kit.Weapons) {
        var item = AddWeapon(w);
        if (item != null) items.Add(item);
      }
      h.m_defaultItems = items.ToArray();
      // Without a VgBodyLook the kit's appearance settings are not applied.
      var look = go.GetComponent<VgBodyLook>();
      if (look != null) {
        look.Model = kit.Model;
        look.HairItem = kit.Hair;
        look.BeardItem = kit.Beard;
        look.HairColor = kit.HairColor;
        look.SkinColor = kit.SkinColor;
      }
      TuneAi(go.GetComponent<MonsterAI>());
      ClearDrops(go);
      AddMarkers(go, kit, 1, ReferenceDamage(h));
      Registered.Add(d.Phases[0]);
    }

    /// <summary>
    /// Creates a clone of the source weapon with AI attack tuning; for example, the Enoch staff
    /// gets range 22, minimum range 5 and interval 3. Returns null on a missing source or any
    /// exception, so the caller simply leaves the weapon out.
    /// </summary>
    private static GameObject AddWeapon(WeaponSpec w) {
      try {
        if (PrefabManager.Instance.GetPrefab(w.Source) == null) {
          Plugin.Log.LogWarning($"Weapon source {w.Source} not found (skipped).");
          return null;
        }
        var item = new CustomItem(w.Name, w.Source);
        var sh = item.ItemDrop.m_itemData.m_shared;
        // Runs before registration so the registered item carries the Elder name instead of its
        // source's name.
        ApplyOwnWeaponName(sh, w.Name);
        sh.m_aiAttackRange = w.Range;
        sh.m_aiAttackRangeMin = w.RangeMin;
        sh.m_aiAttackInterval = w.Interval;
        sh.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
        VgRegister.AddItem(item, w.Source);
        Registered.Add(w.Name);
        return item.ItemPrefab;
      } catch (Exception e) {
        Plugin.Log.LogError($"Weapon {w.Name} failed: {e.Message}");
        return null;
      }
    }

    /// <summary>Give an elder weapon its own name and description; a clone shows its source's name.</summary>
    internal static void ApplyOwnWeaponName(ItemDrop.ItemData.SharedData sh, string item) {
      // The lookup runs before the null check. A null result leaves the source's name and
      // description in place.
      var o = OwnNames84.Weapon(item);
      if (sh == null || o == null) return;
      sh.m_name = o.NameToken;
      sh.m_description = o.DescToken;
    }

    /// <summary>
    /// phase is one-based. The donor is the first FormDonors name that resolves; for Enoch that is
    /// DvergerMageFire, else DvergerMage, else DvergerMageIce. Throwing here is caught and logged
    /// by Register.
    /// </summary>
    private static void BuildFormPhase(Kit kit, int phase) {
      string name = kit.Def.Phases[phase - 1];
      string donor = kit.FormDonors.FirstOrDefault(n => PrefabManager.Instance.GetPrefab(n) != null);
      if (donor == null) throw new Exception("no form donor found among " + string.Join("/", kit.FormDonors));
      var go = PrefabManager.Instance.CreateClonedPrefab(name, donor);
      var c = go.GetComponent<Character>();
      if (c == null) throw new Exception(donor + " has no Character");
      c.m_boss = true;
      c.m_dontHideBossHud = true;
      c.m_faction = Character.Faction.Boss;
      c.m_group = "";
      ApplyOwnIdentity(go, c, kit.Def);
      // Must come after ApplyOwnIdentity, which resets m_bossEvent.
      if (!string.IsNullOrEmpty(kit.FormBossEvent)) c.m_bossEvent = kit.FormBossEvent;
      // Uniform root scale, for example 1.4 for Enoch's forms.
      go.transform.localScale = Vector3.one * kit.FormScale;
      TuneAi(go.GetComponent<MonsterAI>());
      ClearDrops(go);
      // A donor without a Humanoid gives a reference damage of 0, which triggers the warning in
      // AddMarkers.
      AddMarkers(go, kit, phase, ReferenceDamage(go.GetComponent<Humanoid>()));
      PrefabManager.Instance.AddPrefab(go);
      Registered.Add(name);
      // Collider sizes in the log are multiplied by FormScale. A missing collider makes both
      // values null, and they print as blanks.
      var col = go.GetComponent<CapsuleCollider>();
      Plugin.Log.LogInfo(string.Format(
        "Elder form {0} <- {1}: root scale {2:0.##}, collider r={3:0.##} h={4:0.##} (world m, before level scaling).",
        name, donor, kit.FormScale,
        col?.radius * kit.FormScale, col?.height * kit.FormScale));
    }

    /// <summary>
    /// Give an Elder prefab its own identity. Donor prefabs carry boss defeat wiring (m_defeatSetGlobalKey,
    /// m_bossOrder), and NpcTalk or Tameable components would take over the hover name; those components are
    /// removed. Zeroing the trophy keys stops a phase's death firing the vanilla boss unlock.
    /// </summary>
    internal static void ApplyOwnIdentity(GameObject go, Character c, ElderDef def) {
      // Returns without changes if any argument is null. If NameToken gives null, the existing
      // name is kept.
      if (go == null || c == null || def == null) return;
      c.m_name = ElderIdentity82.NameToken(def) ?? c.m_name;
      c.m_defeatSetGlobalKey = "";
      c.m_bossEvent = "";
      c.m_bossOrder = 0;
      c.m_dreamCinematic = "";
      // The true argument also reaches inactive children.
      foreach (var talk in go.GetComponentsInChildren<NpcTalk>(true)) UnityEngine.Object.DestroyImmediate(talk);
      foreach (var tame in go.GetComponentsInChildren<Tameable>(true)) UnityEngine.Object.DestroyImmediate(tame);
    }

    /// <summary>
    /// Turns off fleeing, fire avoidance, sleeping and aggravation. View range is raised to at
    /// least 40, so a donor value of 30 becomes 40 and 50 stays 50.
    /// </summary>
    private static void TuneAi(MonsterAI ai) {
      if (ai == null) return;
      ai.m_fleeIfLowHealth = 0f;
      ai.m_fleeIfHurtWhenTargetCantBeReached = false;
      ai.m_fleeIfNotAlerted = false;
      ai.m_fleeInLava = false;
      ai.m_aggravatable = false;
      ai.m_passiveAggresive = false;
      ai.m_enableHuntPlayer = false;
      ai.m_sleeping = false;
      ai.m_afraidOfFire = false;
      ai.m_avoidFire = false;
      ai.m_viewRange = Mathf.Max(ai.m_viewRange, 40f);
    }

    /// <summary>
    /// Replaces the drop list with an empty one, so a phase death drops nothing.
    /// </summary>
    private static void ClearDrops(GameObject go) {
      var d = go.GetComponent<CharacterDrop>();
      if (d != null) d.m_drops = new System.Collections.Generic.List<CharacterDrop.Drop>();
    }

    /// <summary>
    /// Returns the highest total damage among the non-ammo items in the default items, random
    /// weapons and random sets. It returns 0 when h is null or no item qualifies.
    /// </summary>
    private static float ReferenceDamage(Humanoid h) {
      if (h == null) return 0f;
      var pool = new System.Collections.Generic.List<GameObject>();
      if (h.m_defaultItems != null) pool.AddRange(h.m_defaultItems);
      if (h.m_randomWeapon != null) pool.AddRange(h.m_randomWeapon);
      if (h.m_randomSets != null) foreach (var set in h.m_randomSets) { if (set?.m_items != null) pool.AddRange(set.m_items); }
      float best = 0f;
      foreach (var pre in pool) {
        var drop = pre != null ? pre.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData?.m_shared == null) continue;
        var sh = drop.m_itemData.m_shared;
        if (sh.m_itemType == ItemDrop.ItemData.ItemType.Ammo) continue;
        best = Mathf.Max(best, sh.m_damages.GetTotalDamage());
      }
      return best;
    }

    /// <summary>
    /// Reuses existing marker components or adds them. VanillaName drops the first three
    /// characters, the length of "VG_". ReferenceDamage is stored on VgElderBoss so that
    /// ApplyConfig can recompute DamageFactor later.
    /// </summary>
    private static void AddMarkers(GameObject go, Kit kit, int phase, float referenceDamage) {
      var prefabName = kit.Def.Phases[phase - 1];
      var marker = go.GetComponent<VgBossMarker>() ?? go.AddComponent<VgBossMarker>();
      marker.VanillaName = prefabName.Substring("VG_".Length);
      marker.BaseHealth = Health(kit.Def);
      marker.DefeatKey = ""; // a phase death does not award the boss
      marker.ApplyMultipliers = false;
      marker.DamageFactor = ElderPhaseRules.DamageFactor(Damage(kit.Def), referenceDamage);
      var eb = go.GetComponent<VgElderBoss>() ?? go.AddComponent<VgElderBoss>();
      eb.ElderId = kit.Def.Id;
      eb.Phase = phase;
      eb.ReferenceDamage = referenceDamage;
      if (referenceDamage <= 0.01f)
        Plugin.Log.LogWarning(prefabName + ": no weapon damage found; [Elders] damage is not applied (factor 1).");
    }

    /// <summary>
    /// Turns a cloned blackmarble_2x2x1 into an offering altar. Removing WearNTear and Piece means
    /// it is no longer a buildable, damageable piece. The bowl takes one summon item and spawns the
    /// phase 1 prefab after 5 seconds, within 1.5 m. m_bossPrefab is null if phase 1 failed earlier
    /// in the same kit loop.
    /// </summary>
    private static void BuildAltar(Kit kit, CustomItem summon) {
      var d = kit.Def;
      var altar = PrefabManager.Instance.CreateClonedPrefab(d.Altar, "blackmarble_2x2x1");
      if (altar == null) throw new Exception("blackmarble_2x2x1 not found");
      foreach (var wnt in altar.GetComponentsInChildren<WearNTear>(true)) UnityEngine.Object.DestroyImmediate(wnt);
      foreach (var p in altar.GetComponentsInChildren<Piece>(true)) UnityEngine.Object.DestroyImmediate(p);
      var bowl = altar.AddComponent<OfferingBowl>();
      bowl.m_name = kit.AltarName;
      bowl.m_useItemText = "$vg_hover_altar_offer";
      bowl.m_bossItem = summon?.ItemDrop;
      bowl.m_bossItems = 1;
      bowl.m_bossPrefab = PrefabManager.Instance.GetPrefab(d.Phases[0]);
      bowl.m_spawnBossDelay = 5f;
      bowl.m_spawnBossMaxDistance = 1.5f;
      bowl.m_spawnBossMinDistance = 0f;
      bowl.m_spawnBossMaxYDistance = 6f;
      bowl.m_getSolidHeightMargin = 3;
      bowl.m_enableSolidHeightCheck = true;
      bowl.m_spawnYOffset = 0.5f;
      bowl.m_spawnAreaOffset = ElderLairs.BossSpawnOffset;
      bowl.m_alertOnSpawn = true;
      bowl.m_useItemStands = false;
      var gate = altar.AddComponent<VgElderAltar>();
      gate.ElderId = d.Id;
      var zn = altar.GetComponent<ZNetView>();
      // A persistent ZNetView keeps the altar in saved world data.
      if (zn != null) zn.m_persistent = true;
      PrefabManager.Instance.AddPrefab(altar);
      Registered.Add(d.Altar);
    }

    /// <summary>
    /// Runs after items are registered and on Elders config changes. Phases without a marker, such
    /// as ones that failed to build, are skipped. A missing VgElderBoss passes a reference damage
    /// of 0, and recipe failures are logged as warnings.
    /// </summary>
    internal static void ApplyConfig() {
      foreach (var k in Kits) {
        foreach (var p in k.Def.Phases) {
          var po = PrefabManager.Instance.GetPrefab(p);
          var marker = po != null ? po.GetComponent<VgBossMarker>() : null;
          var eb = po != null ? po.GetComponent<VgElderBoss>() : null;
          if (marker == null) continue;
          marker.BaseHealth = Health(k.Def);
          marker.DamageFactor = ElderPhaseRules.DamageFactor(Damage(k.Def), eb != null ? eb.ReferenceDamage : 0f);
        }
        try { VgItems.SetRecipeByName(RecipeName(k.Def), SummonRecipeText(k.Def)); }
        catch (Exception e) { Plugin.Log.LogWarning("Summon recipe " + k.Def.SummonItem + " not applied: " + e.Message); }
      }
    }

    /// <summary>
    /// Per-Elder data read by the build methods. It is not changed after the Kits table is built.
    /// </summary>
    private sealed class Kit {
      public ElderDef Def;
      public string DisplayName, SummonName, SummonDescription, AltarName;
      public int Model;
      public string Hair, Beard;
      public Vector3 HairColor, SkinColor;
      public string[] Armour;
      public WeaponSpec[] Weapons;
      public string[] FormDonors;
      public float FormScale;
      public string FormBossEvent;
    }

    /// <summary>
    /// Range, RangeMin and Interval are copied into the weapon's AI attack fields by AddWeapon.
    /// </summary>
    private sealed class WeaponSpec {
      public string Name, Source;
      public float Range, RangeMin, Interval;
      public WeaponSpec(string name, string source, float range, float rangeMin, float interval) {
        Name = name; Source = source; Range = range; RangeMin = rangeMin; Interval = interval;
      }
    }
  }
}
