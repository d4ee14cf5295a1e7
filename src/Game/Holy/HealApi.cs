/*
 * Routes every heal through one decision and turns the harmful ones into damage. The caster comes
 * either from Heal's own argument or from the top of a stack of scopes that callers open with
 * Begin and close with End. Decide weighs that caster against the target. A plain heal goes on to
 * Character.Heal with a bypass counter raised, so OnHeal on the vanilla path lets that same call
 * through. Any other outcome is kept from healing and handed to Deliver, which damages the target
 * on the right client or NPC path and then raises Converted.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Holy
{
    // The healing surface (P-VAMP-24): caller-marked scopes, the vanilla Heal
    // hook, and delivery of every harmful outcome.
    internal static class HealApi
    {
        /// <summary>
        /// Snapshot of a healer, taken once by Make. Whether the healer counts as a vampire,
        /// whether the heal is holy, whether the healer is the local player, and the healer's
        /// network id are all fixed at that moment.
        /// </summary>
        internal struct Caster
        {
            internal Character Who;
            internal bool Vampire;
            internal bool Holy;
            internal bool Local;
            internal ZDOID AttackerId;
        }

        /// <summary>
        /// Raised with the target and the outcome after Deliver's branches. It is not raised when
        /// delivery throws, because the invoke sits inside the same try.
        /// </summary>
        internal static event Action<Character, HealOutcome> Converted;

        /// <summary>
        /// Open scopes, with the innermost last. OnHeal reads only the top entry, so a nested Begin
        /// overrides the outer caster until its End.
        /// </summary>
        private static readonly List<Caster> Stack = new List<Caster>();
        /// <summary>
        /// Each key logs at most once per process, because Reset leaves this set alone.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Warned =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

        // Set while Heal hands a plain heal on to vanilla, so OnHeal lets it through.
        private static int _bypass;

        internal static bool InScope => Stack.Count > 0;

        /// <summary>
        /// When no scope is open this is a default Caster: Who is null and every flag is false.
        /// </summary>
        internal static Caster Top => Stack.Count > 0 ? Stack[Stack.Count - 1] : default(Caster);

        internal static Caster Make(Character caster, bool holy)
        {
            var c = new Caster { Who = caster, Holy = holy };
            // A null caster keeps only Holy: not a vampire, not local, and a default id.
            if (caster == null) return c;
            var pl = caster as Player;
            // A player counts as a vampire when the class gate reports that player's classes off;
            // any other character goes through the NPC vampire check.
            c.Vampire = pl != null ? ClassModGate.ClassesOff(pl) : HolyNpc.IsVampireNpc(caster);
            c.Local = caster is Player && caster == Player.m_localPlayer;
            // GetZDOID can throw, so the snapshot falls back to ZDOID.None instead of failing the
            // heal.
            try { c.AttackerId = caster.GetZDOID(); }
            catch { c.AttackerId = ZDOID.None; }
            return c;
        }

        internal static bool Begin(Character caster, bool holy)
        {
            // Nothing is pushed for a null caster, so callers should call End only after Begin
            // returned true; otherwise End pops an outer scope.
            if (caster == null) return false;
            // Guard against an unbalanced Begin/End.
            if (Stack.Count > 32) Stack.Clear();
            Stack.Add(Make(caster, holy));
            return true;
        }

        internal static void End()
        {
            if (Stack.Count > 0) Stack.RemoveAt(Stack.Count - 1);
        }

        // ---------- caller-marked heals ----------

        internal static HealOutcome Heal(Character caster, Character target, float amount, bool holy,
            bool showText = true)
        {
            // Writing !(amount > 0f) also turns away NaN, since every comparison with NaN is
            // false.
            if (target == null || !(amount > 0f)) return HealOutcome.Nothing;
            var c = Make(caster, holy);
            var o = Decide(c, target);
            if (o == HealOutcome.Heal)
            {
                // _bypass is a counter rather than a flag so nested vanilla heals still see it.
                // The finally lowers it even if Heal throws.
                _bypass++;
                try { target.Heal(amount, showText); }
                finally { _bypass--; }
                return o;
            }
            // A harmful outcome never reaches vanilla Heal, so the target gains no health.
            Deliver(c, target, amount, o);
            return o;
        }

        internal static HealOutcome Decide(Caster c, Character target)
        {
            // The human-NPC test is computed only for a vampire caster healing a non-vampire,
            // non-player target, so other heals skip that lookup.
            var targetVamp = HolyNpc.IsVampire(target);
            return HealRules24.Decide(new HealFacts
            {
                CasterKnown = true,
                Self = c.Who != null && ReferenceEquals(c.Who, target),
                CasterVampire = c.Vampire,
                TargetVampire = targetVamp,
                TargetIsPlayer = target is Player,
                TargetHumanNpc = c.Vampire && !targetVamp && !(target is Player) && DarkMendNpc.IsHumanNpc(target),
                Holy = c.Holy
            });
        }

        // ---------- the backstop: vanilla Heal ----------
        // False consumes the heal.

        internal static bool OnHeal(Character target, float hp)
        {
            // The bypass check comes first, so heals handed on by Heal skip even the mead block.
            if (_bypass > 0 || target == null || !(hp > 0f)) return true;
            // A mead can block an ongoing heal effect.
            if (HealSe.Ticking != null && MeadHeal.BlocksHeal(HealSe.Ticking, target)) return false;
            Caster c;
            // An open scope wins over a ticking heal effect's recorded caster. With neither, the
            // heal has no owner and is allowed.
            if (Stack.Count > 0) c = Stack[Stack.Count - 1];
            else if (!HealSe.TryCaster(target, out c)) return true;

            var o = Decide(c, target);
            if (o == HealOutcome.Heal) return true;
            Deliver(c, target, hp, o);
            // False after delivery stops vanilla from also applying the heal.
            return false;
        }

        // ---------- turning into harm ----------

        internal static void Deliver(Caster c, Character target, float amount, HealOutcome o)
        {
            if (o == HealOutcome.Nothing || o == HealOutcome.Heal || target == null) return;
            try
            {
                // Holy damage uses the configured factor, or 1 when nothing is bound; dark mending
                // and mortal harm each use their own factor.
                float hf = VgConfig12.HealToDamageFactor != null ? VgConfig12.HealToDamageFactor.Value : 1f;
                float stated = o == HealOutcome.HolyDamage
                    ? HealRules24.Damage(amount, hf)
                    : HealRules24.Damage(amount, o == HealOutcome.DarkMendingDamage ? VgConfig24C.DarkFactor : VgConfig24C.MortalFactor);

                // Only a local caster is named as the damage source; NPC hits from remote casters
                // carry none.
                var source = c.Local ? Player.m_localPlayer : null;
                var pl = target as Player;
                if (pl != null)
                {
                    // Players are hurt on their own client, or reported to it.
                    if (pl == Player.m_localPlayer)
                    {
                        // Holy harm to the local player passes the raw heal amount and the
                        // exposure seconds, not the scaled figure; other outcomes apply the scaled
                        // amount.
                        if (o == HealOutcome.HolyDamage)
                            HolyClient.ConvertHeal(pl, amount, VgConfig5.S.HolyExposureSeconds);
                        else
                            HealHarm.ApplyLocal(pl, o, stated);
                    }
                    else if (c.Local)
                    {
                        // Only the caster's client knows of this heal, so it reports the hit to
                        // the target's owner.
                        if (o == HealOutcome.HolyDamage) HolyClient.ReportHit(pl, stated);
                        else HealHarm.Report(pl, o, stated);
                    }
                    else
                    {
                        // Neither the target nor the caster is local: dropped, said once.
                        WarnOnce("remote-remote",
                            "Healing: a heal of another player by a caster on another client could not be turned (dropped).");
                    }
                }
                else if (o == HealOutcome.DarkMendingDamage)
                {
                    DarkMendNpc.Deliver(target, stated, c);
                }
                else if (o == HealOutcome.HolyDamage)
                {
                    // For holy damage the amount goes in the third slot with true; mortal harm
                    // below puts it in the fourth slot with false.
                    HolyNpc.Hit(target, source, stated, 0f, true);
                }
                else
                {
                    HolyNpc.Hit(target, source, 0f, stated, false);
                }
                // Reached after every branch, including the dropped remote-to-remote case.
                Converted?.Invoke(target, o);
            }
            catch (Exception e)
            {
                WarnOnce("deliver", "Healing: turning a heal into damage failed (not reported again): " + e.Message);
            }
        }

        internal static void Reset()
        {
            Stack.Clear();
            // The bypass count is zeroed in case a reset lands while a plain heal is being handed
            // on.
            _bypass = 0;
            HealSe.Reset();
        }

        internal static void WarnOnce(string key, string message)
        {
            if (!Warned.Add(key)) return;
            Plugin.Log.LogWarning(message);
        }
    }
}
