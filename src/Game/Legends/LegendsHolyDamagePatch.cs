using System;
using HarmonyLib;
using ZaltaVel.Game.Holy;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Legends
{
    /// <summary>
    /// P-VAMP-40. The holy check must see the hit BEFORE Valheim Legends does.
    /// Legends rewrites SpiritDamage for its own classes and keeps only the Holy part; if it runs first that
    /// part arrives as plain spirit and reflects nothing, although the vampire is protected in every way.
    /// Prefix on Character.Damage, ordered before Legends and ClanWars and at the first priority.
    /// Everything after a reported hit is the vanilla hit without the spirit member (HolyRules); on top of
    /// that we relay, locally expose the sender and show the feedback.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    [HarmonyBefore("com.clanwars.valheim", "ValheimLegends")]
    [HarmonyPriority(Priority.First)]
    internal static class LegendsHolyDamagePatch
    {
        // The hook registers which patch class is active.
        private static bool Prepare()
        {
            return LegendsInterop.Hook("LegendsHolyDamagePatch", true);
        }

        private static bool Prefix(Character __instance, ref HitData hit)
        {
            try
            {
                // A null hit, or one that arrives while HolyNpc.Delivering is set, goes to the
                // game unchanged.
                if (hit == null || HolyNpc.Delivering) return true;
                var local = Player.m_localPlayer;
                // Only hits whose attacker is the local player are judged here. Hits from other
                // attackers pass untouched.
                if (local == null || hit.GetAttacker() != local) return true;
                // LegendsScope.Active: the attack runs NOW with Legends' hook open (weapon damage, skill effects);
                // the type number alone would not say which character pays for it.
                if (!LegendsScope.Active && !LegendsClasses.IsLegendsSkill((int)hit.m_skill)) return true;

                // Non-player targets take the creature rule instead. A prefix returning true lets
                // Character.Damage run.
                if (!(__instance is Player defender))
                    return NpcHit(__instance, ref hit);
                if (!HolyClient.IsHolyTarget(defender)) return true;

                int caster = LegendsModule.LocalHumanClass();
                var d = hit.m_damage;
                float total = LegendsHolyRules.TotalDamage(d.m_blunt, d.m_slash, d.m_pierce, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit);
                var holy = LegendsModule.HolyClasses;
                bool spiritHoly = LegendsModule.SpiritIsHoly;
                // The first flag is whether the local player has a Legends class, and caster 0
                // counts as none. spirit receives the holy share that is reported or taken over.
                var kind = LegendsHolyRules.Classify(caster != 0, true, true, caster, holy, spiritHoly, d.m_spirit, total, out float spirit);

                // P-VAMP-40: party and friendly fire remain valid even for holy classes. Only the reflection
                // outside PvP is voided (the relay itself mutates nothing, mirroring NormalAttackHoly).
                bool allowVanillaPart = LegendsHolyRules.VanillaPartAllowed(LegendsHolyRules.CasterQualifies(caster, holy, spiritHoly), local.IsPVPEnabled());

                switch (kind)
                {
                    case LegendsHitKind.WholeHoly:
                        // RunVanilla decides from the take-over result whether the game's hit
                        // still runs. A false return skips Character.Damage.
                        return LegendsHolyRules.RunVanilla(kind, HolyClient.TakeOverHit(defender, hit, spirit), false, allowVanillaPart);

                    case LegendsHitKind.SpiritHoly:
                        // A hit that could not be reported is passed on as if it were not holy.
                        if (!HolyClient.ReportHit(defender, spirit))
                            return LegendsHolyRules.RunVanilla(kind, false, false, allowVanillaPart);
                        // The rest of the spirit member stays legitimate ordinary spirit damage.
                        bool rest = LegendsHolyRules.RestRemains(total, d.m_spirit);
                        // The reported spirit must not be dealt a second time by the vanilla hit.
                        hit.m_damage.m_spirit = 0f;
                        return LegendsHolyRules.RunVanilla(kind, true, rest, allowVanillaPart);

                    default:
                        return LegendsHolyRules.RunVanilla(kind, false, false, allowVanillaPart);
                }
            }
            catch (Exception e)
            {
                // This is logged once per key, and later failures stay silent.
                LegendsInterop.WarnOnce("holy-damage", "Valheim Legends: holy hit check failed (not reported again): " + e.Message);
                return true; // never consume the game's hit because the side check failed
            }
        }

        /// <summary>
        /// P-VAMP-42: a Legends human hits a holy creature. What happens is one rule (HolyNpc); what is left
        /// is replacing the holy spirit among a whole holy hit's damage.
        /// </summary>
        private static bool NpcHit(Character npc, ref HitData hit)
        {
            if (!HolyNpc.IsHolyTarget(npc)) return true;
            int caster = LegendsModule.LocalHumanClass();
            var d = hit.m_damage;
            float total = LegendsHolyRules.TotalDamage(d.m_blunt, d.m_slash, d.m_pierce, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit);
            var kind = LegendsHolyRules.Classify(caster != 0, true, true, caster, LegendsModule.HolyClasses,
                LegendsModule.SpiritIsHoly, d.m_spirit, total, out _);
            // This is not a Legends holy hit, so the creature takes it unchanged and is not
            // exposed.
            if (kind == LegendsHitKind.Vanilla) return true;
            // A whole holy hit is rebuilt as spirit only; every other damage type is cleared.
            if (kind == LegendsHitKind.WholeHoly)
            {
                // The clone replaces hit through ref, so the HitData object passed in is not
                // altered.
                var h = hit.Clone();
                var dn = h.m_damage;
                dn.m_blunt = 0; dn.m_slash = 0; dn.m_pierce = 0;
                dn.m_fire = 0; dn.m_frost = 0; dn.m_lightning = 0; dn.m_poison = 0;
                dn.m_spirit = LegendsHolyNpcRules24.NpcSpirit(kind, total, d.m_spirit);
                // dn is a copy of the damage struct, so it has to be assigned back.
                h.m_damage = dn;
                hit = h;
            }
            // The creature is exposed for every holy kind, and the hit always proceeds.
            HolyNpc.Expose(npc);
            return true;
        }
    }

    /// <summary>
    /// P-VAMP-40. Wraps UpdateStatusEffect of every Legends healing effect class in a HealSe scope, so the
    /// healing it applies is seen as coming from that effect and its character.
    /// </summary>
    [HarmonyPatch]
    internal static class LegendsHealingEffectPatch
    {
        // The methods: one overriding UpdateStatusEffect(float) per enumerated healing-effect class.
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> Targets()
        {
            foreach (var fqn in LegendsInterop.HealingEffectTypes)
            {
                var m = LegendsInterop.M(fqn, "UpdateStatusEffect", 1, typeof(float));
                if (m != null) yield return m;
            }
        }

        private static bool Prepare()
        {
            // The loop stops at the first target found. The hook gets true only when at least one
            // healing-effect class resolves to a method.
            foreach (var m in Targets()) return LegendsInterop.Hook("LegendsHealingEffectPatch", true);
            return LegendsInterop.Hook("LegendsHealingEffectPatch", false);
        }

        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            return Targets();
        }

        /// <summary>
        /// __state carries the scope to the Finalizer of the same call.
        /// </summary>
        private static void Prefix(StatusEffect __instance, out HealSe.Scope __state)
        {
            __state = HealSe.Enter(__instance, __instance.m_character);
        }

        /// <summary>
        /// A Finalizer runs even when UpdateStatusEffect throws, so every Enter is matched by an
        /// Exit. Returning __exception passes the exception on unchanged.
        /// </summary>
        private static Exception Finalizer(HealSe.Scope __state, Exception __exception)
        {
            HealSe.Exit(__state);
            return __exception;
        }
    }

    /// <summary>
    /// While Legends' hook is open, a Legends debuff that the local player would put on another player is
    /// dropped when the PvP rule does not allow it (by status effect hash).
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    internal static class LegendsDebuffPvpPatch
    {
        private static bool Prepare()
        {
            return LegendsInterop.Hook("LegendsDebuffPvpPatch", true);
        }

        // __0 is the status effect hash. Returning false with a null result skips AddStatusEffect
        // and reports nothing added.
        private static bool Prefix(int __0, Character ___m_character, ref StatusEffect __result)
        {
            if (!LegendsScope.Active) return true;
            StatusEffect se = null;
            // A failed lookup leaves se null, and DebuffRule decides on that.
            try { se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(__0) : null; } catch { }
            if (DebuffRule.Allow(se, ___m_character)) return true;
            __result = null;
            return false;
        }
    }

    /// <summary>
    /// The same rule applies to the overload taking the StatusEffect object. Without it, that path
    /// would add debuffs unchecked.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    internal static class LegendsDebuffPvpObjectPatch
    {
        private static bool Prepare()
        {
            return LegendsInterop.Hook("LegendsDebuffPvpObjectPatch", true);
        }

        private static bool Prefix(StatusEffect __0, Character ___m_character, ref StatusEffect __result)
        {
            if (!LegendsScope.Active || DebuffRule.Allow(__0, ___m_character)) return true;
            __result = null;
            return false;
        }
    }

    internal static class DebuffRule
    {
        internal static bool Allow(StatusEffect se, Character target)
        {
            // Any failure allows the effect, so an error never drops one.
            try
            {
                var local = Player.m_localPlayer;
                // Non-player targets and the local player itself are always allowed. So is
                // everything when there is no local player.
                if (local == null || !(target is Player victim) || victim == local) return true;
                string t = LegendsInterop.LegendsEffectType(se);
                // An effect that is not a Legends type is never dropped here.
                if (t == null) return true;
                if (LegendsBuffRules24.Allow(LegendsModule.Debuffs.Contains(t), true, local.IsPVPEnabled(), victim.IsPVPEnabled()))
                    return true;
                Plugin.Log.LogDebug("Valheim Legends: debuff " + t + " on " + victim.GetPlayerName() + " dropped (PvP).");
                return false;
            }
            catch { return true; }
        }
    }
}
