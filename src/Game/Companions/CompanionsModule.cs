using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ZaltaVel.Game.Health;
using ZaltaVel.Game.Holy;
using ZaltaVel.Game.Villages;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Companions
{
    /// <summary>
    /// P-VAMP-24-COM wiring: the companion side of the rules. The patch classes below gate recruiting
    /// by a vampire and who a companion counts as an enemy, and the mod's own damage guards are wrapped.
    /// A member that is not found skips only its own hook; a summary line says how many were installed.
    /// </summary>
    internal static class CompanionsModule
    {
        /// <summary>The hooks that can be installed; the summary always says how many were (P-VAMP-24-COM).</summary>
        private const int HookTotal = 5;

        /// <summary>The mod's own guard prefix for Character.Damage, read once.</summary>
        private static Func<Character, HitData, bool> _theirDamage;

        /// <summary>The mod's own guard prefix for Character.RPC_Damage, read once.</summary>
        private static Func<Character, HitData, bool> _theirRpcDamage;

        /// <summary>Every patch class of this module.</summary>
        internal static Type[] Patches
        {
            get
            {
                return new Type[] { typeof(CompanionAdoptPatch), typeof(CompanionEnemyPatch), typeof(CompanionPickTargetPatch) };
            }
        }

        /// <summary>
        /// Installs the module's hooks, each skipped on its own with the reason saved, and reports one
        /// line saying what happened.
        /// </summary>
        internal static void InstallPatches(Harmony harmony)
        {
            if (!CompanionsInterop.Installed)
            {
                // The total stays 5 even with the mod absent, so the line reads as none installed.
                HealthHooks.Report("patches", CompanionRules24.SummaryLine(false, "", HookTotal, 0, null));
                return;
            }
            int done = 0;
            List<string> skipped = new List<string>();
            foreach (Type t in Patches)
            {
                try
                {
                    // Each class runs its own Prepare; one that returns false patches nothing and
                    // is counted as "member not found".
                    List<MethodInfo> methods = harmony.CreateClassProcessor(t).Patch();
                    if (methods != null && methods.Count > 0)
                    {
                        done++;
                    }
                    else
                    {
                        skipped.Add(t.Name + " (member not found)");
                    }
                }
                catch (Exception e)
                {
                    skipped.Add(t.Name + " (" + e.GetBaseException().Message + ")");
                    HealthPatches.Failed(t, e);
                }
            }
            done += WrapDamageGuards(harmony, skipped);
            // These notes are not hook failures and are not subtracted from the count; they only
            // appear in the skipped list.
            if (!CompanionsInterop.CanTellOwner)
            {
                skipped.Add("companion owner not readable: companions never attack anyone (fail-safe)");
            }
            if (!VvInterop.Installed)
            {
                skipped.Add("Vikings Village not installed: no vampire is ever revealed, so companions never attack vampires");
            }
            string line = CompanionRules24.SummaryLine(true, CompanionsInterop.Version, HookTotal, done, skipped);
            HealthHooks.Report("patches", line);
            // Any entry, a note included, raises the line to a warning.
            if (skipped.Count > 0)
            {
                Plugin.Log.LogWarning(line);
            }
            else
            {
                Plugin.Log.LogInfo(line);
            }
        }

        /// <summary>
        /// P-VAMP-36: replaces the mod's own damage-guard prefixes with this module's guards, which call
        /// the mod's prefix in turn (with the attacker cleared where the decision says so). A guard that
        /// cannot be wrapped is left alone and noted.
        /// </summary>
        private static int WrapDamageGuards(Harmony harmony, List<string> skipped)
        {
            int done = 0;
            done += Wrap(harmony, AccessTools.Method(typeof(Character), "Damage", new Type[] { typeof(HitData) }),
                CompanionsInterop.TheirDamagePrefix, "DamageGuard", delegate(Func<Character, HitData, bool> f) { _theirDamage = f; },
                "Character.Damage", skipped);
            done += Wrap(harmony, AccessTools.Method(typeof(Character), "RPC_Damage"),
                CompanionsInterop.TheirRpcDamagePrefix, "RpcDamageGuard", delegate(Func<Character, HitData, bool> f) { _theirRpcDamage = f; },
                "Character.RPC_Damage", skipped);
            return done;
        }

        private static int Wrap(Harmony harmony, MethodBase original, MethodInfo theirs, string ours,
            Action<Func<Character, HitData, bool>> keep, string what, List<string> skipped)
        {
            try
            {
                if (original == null || theirs == null)
                {
                    // The mod's own guard stays in place and keeps blocking these hits.
                    skipped.Add("damage guard on " + what + " not found (companions still cannot hurt vampires)");
                    return 0;
                }
                Patch stored = null;
                HarmonyLib.Patches info = Harmony.GetPatchInfo(original);
                if (info != null)
                {
                    // Only the mod's own prefix is taken over; its priority, before and after are
                    // kept so ours runs in the same slot among other prefixes.
                    foreach (Patch p in info.Prefixes)
                    {
                        if (p.PatchMethod == theirs)
                        {
                            stored = p;
                            break;
                        }
                    }
                }
                if (stored == null)
                {
                    skipped.Add("damage guard on " + what + " not patched by the mod (companions still cannot hurt vampires)");
                    return 0;
                }
                // The delegate is built before unpatching, so a signature mismatch throws while
                // the mod's guard is still in place.
                Func<Character, HitData, bool> theirPrefix = (Func<Character, HitData, bool>)Delegate.CreateDelegate(
                    typeof(Func<Character, HitData, bool>), theirs);
                keep(theirPrefix);
                // Unpatched first, so the mod's guard never runs twice, once as a prefix and once
                // through ours.
                harmony.Unpatch(original, theirs);
                MethodInfo mine = AccessTools.Method(typeof(CompanionsModule), ours);
                try
                {
                    harmony.Patch(original, new HarmonyMethod(mine, stored.priority, stored.before, stored.after));
                }
                catch
                {
                    // If ours cannot be patched, the mod's prefix is put back with its old
                    // ordering; the rethrow records the skip.
                    try
                    {
                        harmony.Patch(original, new HarmonyMethod(theirs, stored.priority, stored.before, stored.after));
                    }
                    catch
                    {
                    }
                    throw;
                }
                return 1;
            }
            catch (Exception e)
            {
                skipped.Add("damage guard on " + what + " could not be wrapped (" + e.GetBaseException().Message + ")");
                return 0;
            }
        }

        /// <summary>Victim guard prefix for Character.Damage (P-VAMP-36).</summary>
        private static bool DamageGuard(Character __instance, HitData hit)
        {
            return RunGuard(__instance, hit, _theirDamage);
        }

        /// <summary>Victim guard prefix for Character.RPC_Damage (P-VAMP-36).</summary>
        private static bool RpcDamageGuard(Character __instance, HitData hit)
        {
            return RunGuard(__instance, hit, _theirRpcDamage);
        }

        private static bool RunGuard(Character victim, HitData hit, Func<Character, HitData, bool> theirs)
        {
            DarkMendAttack27H.CompanionGuard decision = Decide(victim, hit);
            // Skip runs the original without the mod's guard; with no saved delegate there is
            // nothing to call, so the original runs.
            if (decision == DarkMendAttack27H.CompanionGuard.Skip || theirs == null)
            {
                return true;
            }
            // Theirs leaves it to the mod's guard, as if unwrapped.
            if (decision != DarkMendAttack27H.CompanionGuard.TheirsWithoutAttacker)
            {
                return theirs(victim, hit);
            }
            // The mod's guard sees a hit with no attacker. The finally puts the attacker back even
            // if the guard throws, so the original and later patches see the real one.
            ZDOID saved = hit.m_attacker;
            hit.m_attacker = ZDOID.None;
            try
            {
                return theirs(victim, hit);
            }
            finally
            {
                hit.m_attacker = saved;
            }
        }

        /// <summary>
        /// What to do with one incoming hit: while Dark Mend is applying and the victim is a companion,
        /// the decision hangs on whether the hit is lethal; otherwise on whether the hit may pass the
        /// companion rules. Any failure leaves it to the mod's own guard.
        /// </summary>
        internal static DarkMendAttack27H.CompanionGuard Decide(Character victim, HitData hit)
        {
            try
            {
                if (victim == null || hit == null)
                {
                    // Anything unusual falls back to the mod's guard, never to a free pass.
                    return DarkMendAttack27H.CompanionGuard.Theirs;
                }
                UnityEngine.Component companion;
                // While DarkMendNpc.Applying is set, a companion victim is judged on lethality
                // alone and LetThrough is not asked.
                if (DarkMendNpc.Applying && !(victim is Player)
                    && CompanionsInterop.IsCompanion(victim, out companion))
                {
                    return DarkMendAttack27H.Guard(true, true,
                        DarkMendAttack27H.Lethal(hit.GetTotalDamage(), victim.GetHealth()), false);
                }
                return DarkMendAttack27H.Guard(false, false, false, LetThrough(victim, hit));
            }
            catch
            {
                return DarkMendAttack27H.CompanionGuard.Theirs;
            }
        }

        /// <summary>
        /// True when the companion's guard should be bypassed for this hit: a companion of this mod
        /// hits a vampire it is hostile to or was provoked by, or that player hits the companion. P-VAMP-36.
        /// </summary>
        internal static bool LetThrough(Character victim, HitData hit)
        {
            try
            {
                if (victim == null || hit == null)
                {
                    return false;
                }
                Character a = hit.GetAttacker();
                // A hit with no attacker, or a self-hit, never bypasses the guard.
                if (a == null || a == victim)
                {
                    return false;
                }
                Player vp = victim as Player;
                if (vp != null)
                {
                    UnityEngine.Component comp;
                    if (!CompanionsInterop.IsCompanion(a, out comp))
                    {
                        return false;
                    }
                    // With one side a companion this reduces to the hostility value; a provocation
                    // alone is enough, even where HostileTo says no.
                    return CompanionRules24.LetHitThrough(true, false,
                        CompanionsInterop.HostileTo(comp, vp) || DarkMendProvoke.ProvokedBy(a, vp));
                }
                Player ap = a as Player;
                if (ap != null)
                {
                    UnityEngine.Component comp;
                    if (!CompanionsInterop.IsCompanion(victim, out comp))
                    {
                        return false;
                    }
                    // The same rule the other way: a player's hit on a companion passes only if
                    // that companion is hostile to him or was provoked by him.
                    return CompanionRules24.LetHitThrough(false, true,
                        CompanionsInterop.HostileTo(comp, ap) || DarkMendProvoke.ProvokedBy(victim, ap));
                }
                // Hits between two non-players never bypass the guard here.
                return false;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// P-VAMP-24-COM: a companion will not be recruited by a vampire. A prefix of the mod's Adopt skips
    /// it for a vampire local player, shows the refusal and returns it as Adopt's result.
    /// </summary>
    [HarmonyPatch]
    internal static class CompanionAdoptPatch
    {
        private static MethodBase TargetMethod()
        {
            // Null when Adopt was not found; Prepare then keeps this class from patching.
            return CompanionsInterop.AdoptMethod;
        }

        private static bool Prepare()
        {
            return CompanionsInterop.Installed && CompanionsInterop.AdoptMethod != null;
        }

        // false (skip the original) only when a vampire tries to adopt; any failure runs the original.
        private static bool Prefix(ref string __result)
        {
            try
            {
                Player me = Player.m_localPlayer;
                // With no local player, or a man, Adopt runs as usual.
                if (me == null || CompanionRules24.RecruitAllowed(VgState.IsVampire(me)))
                {
                    return true;
                }
                string line = VgText.L(CompanionRules24.MsgRecruitRefused);
                me.Message(MessageHud.MessageType.Center, line);
                // The refusal text becomes Adopt's return value.
                __result = line;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Companion adoption gate skipped: " + e.Message);
                return true;
            }
        }
    }

    /// <summary>
    /// P-VAMP-24-COM: a companion may treat a revealed vampire as an enemy, but not its own owner.
    /// A postfix of BaseAI.IsEnemy that only ever turns a "no" into a "yes"; any failure leaves the
    /// answer as it was.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
    // after the mod, so its answer is read and the rule may change it to "yes" afterwards
    [HarmonyAfter(new string[] { "jalvazo.valheim.companions" })]
    internal static class CompanionEnemyPatch
    {
        private static bool Prepare()
        {
            // Without an owner reader every companion would count every player as its owner, so
            // this postfix could never change anything.
            return CompanionsInterop.Installed && CompanionsInterop.CompanionType != null
                && CompanionsInterop.CanTellOwner;
        }

        private static void Postfix(Character a, Character b, ref bool __result)
        {
            // A "yes" is never turned into a "no".
            if (__result || a == null || b == null || a == b)
            {
                // nothing to change, or already an enemy
                return;
            }
            try
            {
                // Both orders of the pair are checked, since either side may be the companion.
                Player pb = b as Player;
                if (pb != null)
                {
                    UnityEngine.Component comp;
                    // The reveal is checked first, so an unrevealed player causes no component
                    // lookup.
                    if (VillageClient.HasAnyReveal(pb) && CompanionsInterop.IsCompanion(a, out comp)
                        && CompanionsInterop.HostileTo(comp, pb))
                    {
                        __result = true;
                    }
                    return;
                }
                Player pa = a as Player;
                if (pa != null)
                {
                    UnityEngine.Component comp;
                    if (VillageClient.HasAnyReveal(pa) && CompanionsInterop.IsCompanion(b, out comp)
                        && CompanionsInterop.HostileTo(comp, pa))
                    {
                        __result = true;
                    }
                }
            }
            catch (Exception)
            {
                // the fail-safe no: __result is left as the mod had it
            }
        }
    }

    /// <summary>
    /// P-VAMP-24-COM: a companion that picks no target of its own turns on the player it was asked
    /// about when it is hostile to him (a revealed vampire, not its owner) and he is within the
    /// companion's view range. A target the mod picked is never replaced.
    /// </summary>
    [HarmonyPatch]
    internal static class CompanionPickTargetPatch
    {
        private static MethodBase TargetMethod()
        {
            // Null when PickTarget was not found; Prepare then keeps this class from patching.
            return CompanionsInterop.PickTargetMethod;
        }

        private static bool Prepare()
        {
            return CompanionsInterop.Installed && CompanionsInterop.PickTargetMethod != null
                && CompanionsInterop.CanTellOwner;
        }

        private static void Postfix(UnityEngine.Component __instance, Player __0, ref Character __result)
        {
            if (__result != null || __instance == null || __0 == null)
            {
                return;
            }
            try
            {
                Character self = __instance.GetComponent<Character>();
                UnityEngine.Component comp;
                if (self == null || !CompanionsInterop.IsCompanion(self, out comp) || !CompanionsInterop.HostileTo(comp, __0))
                {
                    return;
                }
                BaseAI ai = __instance.GetComponent<BaseAI>();
                float distance = UnityEngine.Vector3.Distance(self.transform.position, __0.transform.position);
                if (CompanionRules24.InAggroRange(distance, ai != null ? ai.m_viewRange : 0f))
                {
                    __result = __0;
                }
            }
            catch (Exception)
            {
                // the fail-safe: the mod's own pick stands
            }
        }
    }
}
