/*
 * Scales the local player's NorseDemigods powers by the clan path factor and adds a path drain
 * heal to their hits. Code counts as NorseDemigods's if its frames from that plugin's assembly are
 * on the call stack, or if a projectile or area tagged at setup is inside its OnHit, which raises
 * a forced counter. Harmony prefixes on Character.Damage, Character.Heal and both
 * SEMan.AddStatusEffect overloads route through NdPowers24. Heals and effect onsets open a HealApi
 * scope that a finalizer closes. An inventory pass, repeated after each Reset, fills the name and
 * hash sets that IsNdEffect, DrainActive and IsNdProjectilePrefab read.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.ClanPaths
{
    /// <summary>
    /// Every vampire power of NorseDemigods, scaled by the clan path through one scale for the
    /// whole clan - P-VAMP-24 B3. The powers are found through the NorseDemigods assembly by
    /// reflection: its status effects, and the projectile and area prefabs its code throws.
    /// Every harmony hook is gated on NorseDemigods being installed, so without it every
    /// method leaves the value it sees unchanged.
    /// </summary>
    internal static class NdPowers24
    {
        /// <summary>
        /// Name hashes of the NorseDemigods status effects, filled by AddEffect during the
        /// inventory; they let IsNdEffect recognise an effect whose type is defined outside the
        /// assembly. Only BuildInventory clears them.
        /// </summary>
        static readonly HashSet<int> NdEffectHashes = new HashSet<int>();
        /// <summary>
        /// The subset of effect hashes whose effect name or type name passes IsDrainBloodName;
        /// while it is empty, DrainActive answers true.
        /// </summary>
        static readonly HashSet<int> DrainHashes = new HashSet<int>();
        // Prefab name, so the Setup-time tag (the owner is known then) also catches a child
        // hit collider whose own Projectile the hit does not pass.
        static readonly HashSet<string> NdProjectileNames = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Instance IDs of projectiles and Aoe objects tagged at Setup or Awake, read by the OnHit
        /// prefixes; emptied past 4096 entries and by Reset.
        /// </summary>
        static readonly HashSet<int> Tagged = new HashSet<int>();
        /// <summary>
        /// Instance IDs of effects already scaled, so a second AddStatusEffect of the same instance
        /// does not compound the factor: with a factor of 0.5, a regen multiplier scaled twice
        /// would land at a quarter of its change instead of half.
        /// </summary>
        static readonly HashSet<int> ScaledEffects = new HashSet<int>();
        /// <summary>
        /// Keys of log lines already written; OnNdHit checks the key before calling Once, so its
        /// message string is only built while the key is new.
        /// </summary>
        static readonly HashSet<string> LoggedOnce = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Latches after the first lookup, so a null result (plugin absent, or the lookup threw) is
        /// cached too; Reset does not clear it, so it is never retried.
        /// </summary>
        static bool _ndResolved;
        static Assembly _nd;
        /// <summary>
        /// Depth of tagged OnHit calls in progress; while it is above zero, FromNd answers true
        /// without walking the stack.
        /// </summary>
        static int _forced;
        /// <summary>
        /// Set before the build runs, so a build that throws is not retried on every call; only
        /// Reset clears it.
        /// </summary>
        static bool _inventoryDone;

        /// <summary>
        /// Resolves, once, the assembly that holds the NorseDemigods plugin instance; every
        /// assembly comparison in this file goes through it.
        /// </summary>
        internal static Assembly NdAssembly
        {
            get
            {
                if (_ndResolved)
                {
                    return _nd;
                }
                _ndResolved = true;
                try
                {
                    // BepInEx keys PluginInfos by plugin GUID; a listed plugin whose Instance is
                    // null leaves the assembly null.
                    if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("NorseDemigods", out var info)
                        && info.Instance != null)
                    {
                        _nd = info.Instance.GetType().Assembly;
                    }
                }
                catch
                {
                    _nd = null;
                }
                return _nd;
            }
        }

        /// <summary>
        /// The gate for damage and status-effect scaling: the client is on the vampire path and the
        /// assembly resolved.
        /// </summary>
        internal static bool Engaged => PathsClient24.VampirePath && NdAssembly != null;

        /// <summary>A mortal bound to Eir heals through NorseDemigods too: the same scope.</summary>
        internal static bool HealEngaged => (PathsClient24.VampirePath || PathsClient24.MortalEir) && NdAssembly != null;

        /// <summary>
        /// The single scale used by every hit, heal and effect change here, derived from the
        /// client's path percent by Paths24Rules.
        /// </summary>
        internal static float Factor => Paths24Rules.Factor(PathsClient24.Percent);

        /// <summary>
        /// While a tagged projectile or area hits, everything it deals counts as NorseDemigods's.
        /// </summary>
        internal static void EnterForced() => _forced++;

        /// <summary>
        /// Floors at zero, so an exit that arrives after Reset has zeroed the counter cannot push
        /// it negative and leave it stuck above zero later.
        /// </summary>
        internal static void ExitForced()
        {
            if (_forced > 0)
            {
                _forced--;
            }
        }

        /// <summary>True when the running code is of the NorseDemigods assembly.</summary>
        internal static bool FromNd()
        {
            // The forced counter is checked first because a tagged projectile or area can hit with
            // no NorseDemigods frame on the stack at all.
            if (_forced > 0)
            {
                return true;
            }
            var nd = NdAssembly;
            if (nd == null)
            {
                return false;
            }
            try
            {
                // Skipping two frames leaves out FromNd itself and its direct caller (a patch
                // method); false skips file and line info, which the walk does not need.
                var trace = new StackTrace(2, false);
                // A frame from the NorseDemigods assembly at any depth is enough; the first one
                // found returns.
                for (var i = 0; i < trace.FrameCount; i++)
                {
                    var declaring = trace.GetFrame(i)?.GetMethod()?.DeclaringType;
                    if (declaring != null && declaring.Assembly == nd)
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // stack walking is advisory
            }
            return false;
        }

        internal static void Tag(UnityEngine.Object o)
        {
            if (o == null)
            {
                return;
            }
            // IDs are only added here, never removed one by one, so the set is capped by emptying
            // it whole once it exceeds 4096 entries.
            if (Tagged.Count > 4096)
            {
                Tagged.Clear(); // destroyed slots are reused; a stale tag must not scale a new object
            }
            Tagged.Add(o.GetInstanceID());
        }

        /// <summary>
        /// The Count test answers false without hashing while nothing has been tagged.
        /// </summary>
        internal static bool IsTagged(UnityEngine.Object o)
            => o != null && Tagged.Count > 0 && Tagged.Contains(o.GetInstanceID());

        /// <summary>
        /// Compares the instance's prefab name, as Utils.GetPrefabName gives it, with the prefab
        /// names BuildInventory collected; the set is empty until the inventory has run.
        /// </summary>
        internal static bool IsNdProjectilePrefab(GameObject go)
            => go != null && NdProjectileNames.Count > 0 && NdProjectileNames.Contains(Utils.GetPrefabName(go));

        /// <summary>
        /// Is this status effect one of NorseDemigods's - by its assembly, or by its name
        /// (an effect found in the inventory).
        /// </summary>
        internal static bool IsNdEffect(StatusEffect se)
        {
            if (se == null)
            {
                return false;
            }
            // The type's assembly decides first; the name hash is the fallback for effects of
            // other types that the inventory attributed to the mod.
            var nd = NdAssembly;
            if (nd != null && se.GetType().Assembly == nd)
            {
                return true;
            }
            return NdEffectHashes.Count > 0 && NdEffectHashes.Contains(se.NameHash());
        }

        /// <summary>The scale of one NorseDemigods hit on something, and the drain heal after it.</summary>
        internal static void OnNdHit(Player p, Character victim, ref HitData hit)
        {
            // The hit is cloned before Modify, so the scaled damage goes on a fresh HitData that
            // the ref parameter is pointed at; the object the caller passed keeps its values.
            // Modify multiplies every damage type: a factor of 0.8 turns 100 fire into 80.
            var f = Factor;
            if (VgConfig24B.ScaleDamage.Value && Paths24Rules.Scales(f))
            {
                hit = hit.Clone();
                hit.m_damage.Modify(f);
                if (!LoggedOnce.Contains("hit"))
                {
                    Once("hit", $"NorseDemigods: a vampire path hit was scaled to {PathsClient24.Percent}% (path {PathsClient24.Path}); not reported again.");
                }
            }
            // The drain only follows hits on living enemies of the player, and it is computed from
            // the already scaled total.
            if (victim.IsDead() || !BaseAI.IsEnemy(p, victim))
            {
                return;
            }
            // Paths24Rules decides the heal from the path, the scaled damage, the configured
            // percent, whether Drain Blood is up and whether Surtr's drain needs it; zero or less
            // means no heal.
            var heal = Paths24Rules.DrainHeal(true, PathsClient24.Path, hit.GetTotalDamage(),
                VgConfig24B.DrainHealPercent.Value, DrainActive(p), VgConfig24B.SurtrDrainNeedsDrainBlood.Value);
            if (heal <= 0f)
            {
                return;
            }
            // The player heals themself; the two flags are passed to HealApi as they stand.
            Holy.HealApi.Heal(p, p, heal, false, true);
            if (!LoggedOnce.Contains("drain"))
            {
                Once("drain", $"NorseDemigods: {PathsClient24.Path} drain heal applied ({VgConfig24B.DrainHealPercent.Value}% of the damage); not reported again.");
            }
        }

        /// <summary>Is Drain Blood up on the vampire (none known: yes).</summary>
        internal static bool DrainActive(Player p)
        {
            // With no Drain Blood effect known (the inventory found none, or has not run), the
            // drain is not gated on it.
            if (DrainHashes.Count == 0)
            {
                return true;
            }
            // A null player or SEMan has no effect to check, so the answer is false.
            var sem = p != null ? p.GetSEMan() : null;
            if (sem == null)
            {
                return false;
            }
            foreach (var hash in DrainHashes)
            {
                if (sem.HaveStatusEffect(hash))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>A NorseDemigods StatusEffect on the vampire, scaled in place - once per instance.</summary>
        internal static void ScaleEffect(StatusEffect se)
        {
            // Only SE_Stats effects of NorseDemigods are scaled, and only on the vampire path with
            // effect scaling switched on.
            var stats = se as SE_Stats;
            if (stats == null || !Engaged || !VgConfig24B.ScaleEffects.Value || !IsNdEffect(se))
            {
                return;
            }
            var f = Factor;
            if (!Paths24Rules.Scales(f))
            {
                return;
            }
            // Same whole-set cap as Tagged; after the clear, an instance already scaled could be
            // scaled again if it is added once more.
            if (ScaledEffects.Count > 4096)
            {
                ScaledEffects.Clear();
            }
            // HashSet.Add returns false for an ID already present, which stops repeat scaling of
            // the same instance.
            if (!ScaledEffects.Add(se.GetInstanceID()))
            {
                return;
            }
            // Multiplier fields go through ScaleMultiplier, additive fields through ScaleAdditive,
            // and the jump modifier is multiplied by f directly.
            stats.m_healthRegenMultiplier = Paths24Rules.ScaleMultiplier(stats.m_healthRegenMultiplier, f);
            stats.m_staminaRegenMultiplier = Paths24Rules.ScaleMultiplier(stats.m_staminaRegenMultiplier, f);
            stats.m_eitrRegenMultiplier = Paths24Rules.ScaleMultiplier(stats.m_eitrRegenMultiplier, f);
            stats.m_damageModifier = Paths24Rules.ScaleMultiplier(stats.m_damageModifier, f);
            // DamageTypes.Modify multiplies each damage type's percentage by f.
            stats.m_percentigeDamageModifiers.Modify(f);
            stats.m_addArmor = Paths24Rules.ScaleAdditive(stats.m_addArmor, f);
            stats.m_armorMultiplier = Paths24Rules.ScaleAdditive(stats.m_armorMultiplier, f);
            stats.m_speedModifier = Paths24Rules.ScaleAdditive(stats.m_speedModifier, f);
            stats.m_addMaxCarryWeight = Paths24Rules.ScaleAdditive(stats.m_addMaxCarryWeight, f);
            stats.m_skillLevelModifier = Paths24Rules.ScaleAdditive(stats.m_skillLevelModifier, f);
            stats.m_jumpModifier *= f;
            // The heal an effect grants is scaled here only for effects not defined in the
            // NorseDemigods assembly; the heals of its own code are scaled when they reach Heal().
            var nd = NdAssembly;
            if (VgConfig24B.ScaleHealing.Value)
            {
                if (nd == null || se.GetType().Assembly != nd)
                {
                    // Only positive heal fields are multiplied. The per-tick HP is scaled together
                    // with the over-time total, so the tick count holds: 50 over time at 5 per
                    // tick with f 0.6 becomes 30 at 3, still ten ticks.
                    if (stats.m_healthUpFront > 0f)
                    {
                        stats.m_healthUpFront *= f;
                    }
                    if (stats.m_healthOverTime > 0f)
                    {
                        stats.m_healthOverTime *= f;
                        stats.m_healthOverTimeTickHP *= f;
                    }
                    if (stats.m_healthPerTick > 0f)
                    {
                        stats.m_healthPerTick *= f;
                    }
                }
            }
            // Keyed by effect name, so each effect name is reported once however many instances
            // are scaled.
            Once("se_" + se.name, $"NorseDemigods: status effect {se.name} scaled to {PathsClient24.Percent}% on this vampire.");
        }

        /// <summary>The NorseDemigods abilities, effects and prefabs - names found at runtime, reported.</summary>
        internal static void EnsureInventory()
        {
            // Returns without latching while ObjectDB or ZNetScene is missing, so a later call
            // tries again.
            if (_inventoryDone || ObjectDB.instance == null || ZNetScene.instance == null)
            {
                return;
            }
            var nd = NdAssembly;
            if (nd == null)
            {
                // NorseDemigods is not loaded: there is nothing to take stock of.
                _inventoryDone = true;
                return;
            }
            // Latched ahead of the build, so a build that throws is reported once and not repeated
            // until Reset.
            _inventoryDone = true;
            try
            {
                BuildInventory(nd);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("NorseDemigods inventory failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the three lookup sets, lists the assembly's ability and status-effect types,
        /// collects its effects from the ObjectDB and Jötunn, collects its prefabs from the
        /// registries and the scene, then logs and reports counts.
        /// </summary>
        static void BuildInventory(Assembly nd)
        {
            NdEffectHashes.Clear();
            DrainHashes.Clear();
            NdProjectileNames.Clear();
            Type[] types;
            try
            {
                // If some types fail to load, the ones that did load are kept from the exception
                // and the rest are dropped.
                types = nd.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }
            // With no ability base type known, no ability names are collected; the count reported
            // is then zero.
            var abilityType = NdInterop.AbilityType;
            var abilityNames = new SortedSet<string>(StringComparer.Ordinal);
            var effectKinds = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var t in types)
            {
                if (t == null || t.IsAbstract)
                {
                    continue;
                }
                // The concrete ability types and status-effect types the assembly defines.
                if (abilityType != null && abilityType.IsAssignableFrom(t) && t != abilityType)
                {
                    abilityNames.Add(t.Name);
                }
                // These type names only feed the log; the lookup sets are filled from live effect
                // objects below.
                if (typeof(StatusEffect).IsAssignableFrom(t))
                {
                    effectKinds.Add(t.Name);
                }
            }
            // The NorseDemigods status effects, the live ObjectDB filtered by the NorseDemigods types.
            var efNames = new SortedSet<string>(StringComparer.Ordinal);
            // Only the effect object's type assembly picks these; AddEffect records their hashes
            // and drain matches.
            foreach (var se in ObjectDB.instance.m_StatusEffects)
            {
                if (se == null || se.GetType().Assembly != nd)
                {
                    continue;
                }
                AddEffect(se, efNames);
            }
            // And the ones Jötunn registered for the mod - this covers an effect the
            // ObjectDB does not hold.
            try
            {
                foreach (var ce in ModRegistry.GetStatusEffects("NorseDemigods"))
                {
                    if (ce?.StatusEffect != null)
                    {
                        AddEffect(ce.StatusEffect, efNames);
                    }
                }
            }
            catch
            {
                // Jötunn without ModRegistry, or no registrations yet: the ObjectDB keeps covering.
            }
            // The thrown prefabs: a prefab with a Projectile or Aoe behind it; the rest are listed apart.
            var projNames = new SortedSet<string>(StringComparer.Ordinal);
            var otherNames = new SortedSet<string>(StringComparer.Ordinal);
            // Searches inactive children too, so a prefab whose Projectile or Aoe sits on a
            // disabled child still counts; go.name is recorded, and NdProjectileNames only gets a
            // name on its first add.
            void Look(GameObject go)
            {
                if (go == null)
                {
                    return;
                }
                if (go.GetComponentInChildren<Projectile>(true) != null || go.GetComponentInChildren<Aoe>(true) != null)
                {
                    if (projNames.Add(go.name))
                    {
                        NdProjectileNames.Add(go.name);
                    }
                }
                else
                {
                    otherNames.Add(go.name);
                }
            }
            try
            {
                // Each registry is read in its own try, so one that throws ends only its own loop
                // and the others still run.
                foreach (var cp in ModRegistry.GetPrefabs("NorseDemigods"))
                {
                    Look(cp?.Prefab);
                }
            }
            catch
            {
                // ModRegistry may be absent: the prefab sweep below is the fallback.
            }
            try
            {
                foreach (var ci in ModRegistry.GetItems("NorseDemigods"))
                {
                    Look(ci?.ItemPrefab);
                }
            }
            catch
            {
            }
            try
            {
                foreach (var mp in ModQuery.GetPrefabs("NorseDemigods"))
                {
                    Look(mp?.Prefab);
                }
            }
            catch
            {
                // ModQuery absent, or no registrations yet: the prefab sweep covers.
            }
            // Every network prefab is checked; the break stops at the first NorseDemigods
            // component, so Look runs once per prefab.
            foreach (var go in ZNetScene.instance.m_prefabs)
            {
                if (go == null)
                {
                    continue;
                }
                // A prefab carrying a component of NorseDemigods's, even where none is registered through Jötunn.
                foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb != null && mb.GetType().Assembly == nd)
                    {
                        Look(go);
                        break;
                    }
                }
            }
            // The log line lists every name found; the Health report gets only the counts,
            // formatted by Paths24Rules.
            var sb = new StringBuilder();
            sb.Append("P-VAMP-24 B3: NorseDemigods inventory (names found at runtime; nothing of its code is read)");
            sb.Append("\n  ability types (").Append(abilityNames.Count).Append("): ").Append(string.Join(", ", abilityNames));
            sb.Append("\n  status-effect types (").Append(effectKinds.Count).Append("): ").Append(string.Join(", ", effectKinds));
            sb.Append("\n  status effects in the ObjectDB (").Append(efNames.Count).Append("): ").Append(string.Join(", ", efNames));
            sb.Append("\n  projectile / area prefabs (").Append(projNames.Count).Append("): ").Append(string.Join(", ", projNames));
            sb.Append("\n  other prefabs (").Append(otherNames.Count).Append("): ").Append(string.Join(", ", otherNames));
            sb.Append("\n  Surtr Drain Blood effects (").Append(DrainHashes.Count).Append(")");
            Plugin.Log.LogInfo(sb.ToString());
            Health.HealthHooks.Report("partner",
                Paths24Rules.InventoryLine(abilityNames.Count, efNames.Count,
                    projNames.Count, otherNames.Count, DrainHashes.Count));
        }

        static void AddEffect(StatusEffect se, SortedSet<string> names)
        {
            if (se == null)
            {
                return;
            }
            // The name hash is what SEMan lookups and IsNdEffect compare against.
            var hash = se.NameHash();
            NdEffectHashes.Add(hash);
            names.Add(se.name + " (" + se.GetType().Name + ")");
            // A match on either the effect's name or its type name marks it as a Drain Blood
            // effect.
            if (Paths24Rules.IsDrainBloodName(se.name) || Paths24Rules.IsDrainBloodName(se.GetType().Name))
            {
                DrainHashes.Add(hash);
            }
        }

        static void Once(string key, string line)
        {
            // HashSet.Add returns true only the first time, so each key logs one line.
            if (LoggedOnce.Add(key))
            {
                Plugin.Log.LogInfo(line);
            }
        }

        /// <summary>Forgets the tags and scaled effects; the inventory is re-read.</summary>
        internal static void Reset()
        {
            // The effect and prefab sets are not cleared here; the next inventory clears and
            // refills them. LoggedOnce is kept, so one-time lines stay silent after a Reset.
            _forced = 0;
            _inventoryDone = false;
            Tagged.Clear();
            ScaledEffects.Clear();
        }
    }

    /// <summary>A NorseDemigods hit is dealt by the player: the damage (the drain heal after it).</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class NdHitScalePatch
    {
        /// <summary>
        /// Harmony applies the patch only when NorseDemigods is installed.
        /// </summary>
        static bool Prepare() => NdInterop.Installed;

        /// <summary>
        /// High priority puts this prefix ahead of normal-priority prefixes, so they see the scaled
        /// HitData.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        static void Prefix(Character __instance, ref HitData hit)
        {
            if (hit == null || __instance == null || !NdPowers24.Engaged)
            {
                return;
            }
            if (Game.Holy.DarkMendNpc.Applying)
            {
                return;
            }
            // Only hits whose attacker is the local player's ZDOID, on something other than that
            // player, are considered.
            var p = Player.m_localPlayer;
            if (p == null || ReferenceEquals(__instance, p) || hit.m_attacker != p.GetZDOID())
            {
                return;
            }
            // Written as not-greater-than-zero, so a NaN total is skipped as well.
            if (!(hit.GetTotalDamage() > 0f))
            {
                return;
            }
            try
            {
                // The stack check runs last, after the cheap tests, because walking the stack is
                // the costly step.
                if (NdPowers24.FromNd())
                {
                    NdPowers24.OnNdHit(p, __instance, ref hit);
                }
            }
            catch (Exception ex)
            {
                Holy.HealApi.WarnOnce("nd-hit", "NorseDemigods: hit scaling failed (not reported again): " + ex.Message);
            }
        }
    }

    /// <summary>A NorseDemigods heal scaled for a vampire, and run inside the heal scope.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Heal))]
    internal static class NdHealScopePatch
    {
        static bool Prepare() => NdInterop.Installed;

        /// <summary>
        /// 900 is above Harmony's Priority.First (800), so this prefix runs before the other Heal
        /// prefixes.
        /// </summary>
        [HarmonyPriority(900)]
        static void Prefix(ref float hp, out bool __state)
        {
            // False tells the finalizer no scope was opened, on every early return.
            __state = false;
            // The not-greater-than-zero form also rejects NaN.
            if (!(hp > 0f) || !NdPowers24.HealEngaged)
            {
                return;
            }
            var p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }
            // A heal that arrives while another mod's or the game's status effect is ticking is
            // left alone; with no ticking effect, the stack check decides.
            var se = Holy.HealSe.Ticking;
            if (se != null && !NdPowers24.IsNdEffect(se))
            {
                return;
            }
            try
            {
                if (!NdPowers24.FromNd())
                {
                    return;
                }
                // Only the vampire path scales the heal; a mortal bound to Eir gets the heal scope
                // at full value.
                if (PathsClient24.VampirePath && VgConfig24B.ScaleHealing.Value)
                {
                    hp = hp * NdPowers24.Factor;
                }
                // Records whether Begin opened a scope, so the finalizer calls End once for it.
                __state = Holy.HealApi.Begin(p, PathsClient24.MortalEir);
            }
            catch (Exception ex)
            {
                Holy.HealApi.WarnOnce("nd-heal", "NorseDemigods: heal check failed (not reported again): " + ex.Message);
            }
        }

        /// <summary>
        /// Harmony runs the finalizer even when Heal throws; returning the exception unchanged lets
        /// it propagate.
        /// </summary>
        static Exception Finalizer(bool __state, Exception __exception)
        {
            if (__state)
            {
                Holy.HealApi.End();
            }
            return __exception;
        }
    }

    /// <summary>A mend scope must cover NorseDemigods's status effects the same way it covers the game's.</summary>
    internal static class NdSeScope
    {
        /// <summary>
        /// Returns true only when a heal scope was opened; the caller must call HealApi.End for it.
        /// </summary>
        internal static bool Begin(SEMan seman, int hash, StatusEffect se, bool resetTime)
        {
            if (!NdPowers24.HealEngaged || seman == null)
            {
                return false;
            }
            var p = Player.m_localPlayer;
            if (p == null)
            {
                return false;
            }
            try
            {
                var present = seman.HaveStatusEffect(hash);
                if (present && !resetTime)
                {
                    return false; // a re-application of a held effect without a reset is no onset
                }
                if (se == null)
                {
                    // The hash-only overload passes no effect: the held instance is used if
                    // present, otherwise the ObjectDB's effect for that hash.
                    se = present ? seman.GetStatusEffect(hash) : ObjectDB.instance?.GetStatusEffect(hash);
                }
                if (se == null || !(Holy.HealSe.Heals(se) || NdPowers24.IsNdEffect(se)))
                {
                    return false;
                }
                // Short-circuiting means HealApi.Begin is only called once the stack shows
                // NorseDemigods code.
                return NdPowers24.FromNd() && Holy.HealApi.Begin(p, PathsClient24.MortalEir);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only effects added to the local player are scaled; the added instance is changed in
        /// place.
        /// </summary>
        internal static void Scale(StatusEffect added, Character c)
        {
            if (added == null || !NdPowers24.Engaged || !ReferenceEquals(c, Player.m_localPlayer))
            {
                return;
            }
            try
            {
                NdPowers24.ScaleEffect(added);
            }
            catch (Exception ex)
            {
                Holy.HealApi.WarnOnce("nd-se", "NorseDemigods: effect scaling failed (not reported again): " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Patches the overload that takes a name hash; __0 is the hash and __1 the reset-time flag,
    /// bound by position.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short))]
    internal static class NdStatusEffectPatch
    {
        static bool Prepare() => NdInterop.Installed;

        [HarmonyPriority(900)]
        static void Prefix(SEMan __instance, int __0, bool __1, out bool __state)
        {
            __state = NdSeScope.Begin(__instance, __0, null, __1);
        }

        /// <summary>
        /// Harmony hands in the effect instance the call returned, and the SEMan's private
        /// m_character through the triple-underscore name.
        /// </summary>
        static void Postfix(StatusEffect __result, Character ___m_character)
        {
            NdSeScope.Scale(__result, ___m_character);
        }

        static Exception Finalizer(bool __state, Exception __exception)
        {
            if (__state)
            {
                Holy.HealApi.End();
            }
            return __exception;
        }
    }

    /// <summary>
    /// Patches the overload that takes a StatusEffect object, bound by position the same way.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short))]
    internal static class NdStatusEffectObjectPatch
    {
        static bool Prepare() => NdInterop.Installed;

        [HarmonyPriority(900)]
        static void Prefix(SEMan __instance, StatusEffect __0, bool __1, out bool __state)
        {
            // A null effect opens no scope; otherwise its name hash stands in for the hash
            // argument.
            __state = __0 != null && NdSeScope.Begin(__instance, __0.NameHash(), __0, __1);
        }

        static void Postfix(StatusEffect __result, Character ___m_character)
        {
            NdSeScope.Scale(__result, ___m_character);
        }

        static Exception Finalizer(bool __state, Exception __exception)
        {
            if (__state)
            {
                Holy.HealApi.End();
            }
            return __exception;
        }
    }

    /// <summary>A NorseDemigods projectile, tagged at Setup and caught when it hits.</summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    internal static class NdProjectileTagPatch
    {
        static bool Prepare() => NdInterop.Installed;

        /// <summary>
        /// Only projectiles set up with the local player as owner can be tagged.
        /// </summary>
        static void Postfix(Projectile __instance, Character owner)
        {
            if (__instance == null || !NdPowers24.Engaged || !ReferenceEquals(owner, Player.m_localPlayer))
            {
                return;
            }
            try
            {
                // By the prefab (a child hit collider of a multi-part projectile is caught by name
                // too), or by the live stack - still NorseDemigods's code - for anything else it throws.
                if (NdPowers24.IsNdProjectilePrefab(__instance.gameObject) || NdPowers24.FromNd())
                {
                    NdPowers24.Tag(__instance);
                }
            }
            catch
            {
                // tagging is advisory
            }
        }
    }

    /// <summary>
    /// OnHit is named by string, so Harmony looks it up by name at patch time.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class NdProjectileHitPatch
    {
        static bool Prepare() => NdInterop.Installed;

        /// <summary>
        /// The counter is raised for the length of OnHit, and the finalizer lowers it even if OnHit
        /// throws, so increments and decrements stay paired.
        /// </summary>
        static void Prefix(Projectile __instance, out bool __state)
        {
            __state = NdPowers24.IsTagged(__instance);
            if (__state)
            {
                NdPowers24.EnterForced();
            }
        }

        static Exception Finalizer(bool __state, Exception __exception)
        {
            if (__state)
            {
                NdPowers24.ExitForced();
            }
            return __exception;
        }
    }

    /// <summary>
    /// A NorseDemigods area (an Aoe) tagged at Awake or Setup - by its prefab, or from the
    /// stack its setup runs on.
    /// </summary>
    [HarmonyPatch]
    internal static class NdAoeTagPatch
    {
        static bool Prepare() => NdInterop.Installed;

        /// <summary>
        /// Yields whichever of Awake and Setup exist, so a missing one is simply not patched.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            var awake = AccessTools.Method(typeof(Aoe), "Awake");
            var setup = AccessTools.Method(typeof(Aoe), "Setup");
            if (awake != null)
            {
                yield return awake;
            }
            if (setup != null)
            {
                yield return setup;
            }
        }

        static void Postfix(Aoe __instance)
        {
            // An area already tagged at Awake skips the check again at Setup.
            if (__instance == null || !NdPowers24.Engaged || NdPowers24.IsTagged(__instance))
            {
                return;
            }
            try
            {
                // At Awake the stack is that of the code instantiating the area, since Unity runs
                // Awake inside Instantiate.
                if (NdPowers24.IsNdProjectilePrefab(__instance.gameObject) || NdPowers24.FromNd())
                {
                    NdPowers24.Tag(__instance);
                }
            }
            catch
            {
                // tagging is advisory
            }
        }
    }

    [HarmonyPatch]
    internal static class NdAoeHitPatch
    {
        /// <summary>
        /// Also requires the (Collider, Vector3) overload to exist, so Harmony is never handed a
        /// null target.
        /// </summary>
        static bool Prepare() => NdInterop.Installed && TargetMethod() != null;

        static MethodBase TargetMethod() => AccessTools.Method(typeof(Aoe), "OnHit",
            new[] { typeof(Collider), typeof(Vector3) });

        /// <summary>
        /// Same pairing as the projectile hit: a tagged area raises the counter for the length of
        /// its OnHit.
        /// </summary>
        static void Prefix(Aoe __instance, out bool __state)
        {
            __state = NdPowers24.IsTagged(__instance);
            if (__state)
            {
                NdPowers24.EnterForced();
            }
        }

        /// <summary>
        /// Lowers the counter only if the prefix raised it, even when OnHit threw.
        /// </summary>
        static Exception Finalizer(bool __state, Exception __exception)
        {
            if (__state)
            {
                NdPowers24.ExitForced();
            }
            return __exception;
        }
    }
}
