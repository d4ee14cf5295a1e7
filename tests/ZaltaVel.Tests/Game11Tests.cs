/*
 * Tests three parts of the health report in-process. The first is the patch audit, over three
 * Harmony patch classes that install, skip and fail. The second is the HealthHooks line store: one
 * line per category and value, late lines handed out once, and world lines dropped when the world
 * is left. The third is the companion damage guard decision. All three change static state:
 * HealthHooks categories and Printed, BepInEx's plugin table, and DarkMendNpc.Applying. Each test
 * puts that state back in a finally block so other tests start clean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Xunit;
using ZaltaVel.Game.Health;
using ZaltaVel.Logic;

namespace ZaltaVel.Tests
{
    public class Game11Tests
    {
        // ---------- the health report's patch audit ----------

        internal static class AuditTarget
        {
            /// <summary>
            /// Kept from inlining so the call at the assert goes through the method Harmony
            /// patches. An inlined copy would skip the postfix.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static int Answer() { return 1; }
        }

        /// <summary>
        /// The postfix changes the result to 2, which the test later reads back as proof that this
        /// class was installed.
        /// </summary>
        [HarmonyPatch(typeof(AuditTarget), nameof(AuditTarget.Answer))]
        internal static class InstalledPatch
        {
            private static void Postfix(ref int __result) { __result = 2; }
        }

        [HarmonyPatch(typeof(AuditTarget), nameof(AuditTarget.Answer))]
        internal static class SkippedPatch
        {
            /// <summary>
            /// Harmony skips a patch class whose Prepare returns false, so this postfix, which
            /// would give 3, is never applied.
            /// </summary>
            private static bool Prepare() { return false; }
            private static void Postfix(ref int __result) { __result = 3; }
        }

        /// <summary>
        /// Names a method AuditTarget does not have, so patching this class throws.
        /// </summary>
        [HarmonyPatch(typeof(AuditTarget), "NoSuchMethod")]
        internal static class FailedPatch
        {
            private static void Postfix() { }
        }

        [Fact]
        public void PatchAuditCountsInstalledSkippedAndFailedClasses()
        {
            // A test-only id, so UnpatchAll(harmony.Id) in the finally removes only these patches.
            var harmony = new Harmony("zaltavel.tests.game11.audit");
            var classes = new List<Type> { typeof(InstalledPatch), typeof(SkippedPatch), typeof(FailedPatch) };
            try
            {
                // As the start patches them: one class at a time, a throw recorded and passed over.
                foreach (Type t in classes)
                {
                    // A throw is recorded through HealthPatches.Failed and the loop goes on, so
                    // the failing class does not stop the others.
                    try { harmony.CreateClassProcessor(t).Patch(); }
                    catch (Exception e) { HealthPatches.Failed(t, e); }
                }
                int[] counts = HealthPatches.Audit(harmony, classes);

                // The same four numbers are given to Health22.PatchSummary below, so the summary
                // line in the report must agree with the audit.
                Assert.Equal(new[] { 1, 3, 1, 1 }, counts);
                // 2 comes only from InstalledPatch's postfix. 1 would mean nothing was installed,
                // and 3 would mean the skipped class ran.
                Assert.Equal(2, AuditTarget.Answer());
                List<string> lines = HealthHooks.Lines().Where(kv => kv.Key == "patches").Select(kv => kv.Value).ToList();
                Assert.Contains(lines, l => l.StartsWith("FAILED FailedPatch: ", StringComparison.Ordinal));
                Assert.Contains(lines, l => l.StartsWith("skipped SkippedPatch: ", StringComparison.Ordinal));
                Assert.Contains(Health22.PatchSummary(1, 3, 1, 1), lines);
            }
            finally
            {
                // Restores Answer and removes the "patches" lines so later tests see neither.
                harmony.UnpatchAll(harmony.Id);
                HealthHooks.ClearCategory("patches");
            }
        }

        // ---------- the health report's lines ----------

        [Fact]
        public void HealthLinesKeepOneOfEachAndLeaveWithTheWorld()
        {
            // Printed is static and shared, so it is saved here and put back in the finally.
            bool printed = HealthHooks.Printed;
            try
            {
                HealthHooks.Report("world", "lair missing");
                // The same category and text reported twice must leave a single "world" line.
                HealthHooks.Report("world", "lair missing");
                HealthHooks.Report("config", "bad value");
                Assert.Single(HealthHooks.Lines(), kv => kv.Key == "world");

                // After the block is printed a new line is given out once for the log.
                HealthHooks.Printed = true;
                HealthHooks.Report("world", "door missing");
                // The late line carries its category as a prefix ("World: "). TakeLate empties the
                // queue, so the second call returns nothing.
                Assert.Equal(new[] { "World: door missing" }, HealthHooks.TakeLate());
                Assert.Empty(HealthHooks.TakeLate());

                // WorldLeft drops only world lines. The config line reported earlier must survive.
                HealthHooks.WorldLeft();
                Assert.DoesNotContain(HealthHooks.Lines(), kv => kv.Key == "world");
                Assert.Contains(HealthHooks.Lines(), kv => kv.Key == "config" && kv.Value == "bad value");
            }
            finally
            {
                HealthHooks.Printed = printed;
                HealthHooks.ClearCategory("world");
                HealthHooks.ClearCategory("config");
            }
        }

        // ---------- the companion damage guard ----------

        [Fact]
        public void CompanionGuardDecision()
        {
            // Registers plugin info under the companion mod's id, so the code under test sees that
            // mod as loaded. The finally removes it.
            BepInEx.Bootstrap.Chainloader.PluginInfos["jalvazo.valheim.companions"] = new BepInEx.PluginInfo { Metadata = new BepInEx.BepInPlugin("jalvazo.valheim.companions", "Companions of Northarun", "1.0.0") };
            var go = new UnityEngine.GameObject("Wolf");
            try
            {
                Character wolf = go.AddComponent<Character>();
                go.AddComponent<Companions.Companion>();
                // Builds a hit carrying only blunt damage of the given amount.
                Func<float, HitData> hit = damage => new HitData { m_damage = new HitData.DamageTypes { m_blunt = damage } };
                // A dark mending on a companion passes unguarded unless it would kill him (health 10).
                ZaltaVel.Game.Holy.DarkMendNpc.Applying = true;
                // 4 does not kill the wolf, so the guard is skipped. 12 exceeds the health of 10,
                // so the decision goes to the companion mod's guard.
                Assert.Equal(DarkMendAttack27H.CompanionGuard.Skip, ZaltaVel.Game.Companions.CompanionsModule.Decide(wolf, hit(4f)));
                Assert.Equal(DarkMendAttack27H.CompanionGuard.Theirs, ZaltaVel.Game.Companions.CompanionsModule.Decide(wolf, hit(12f)));
                // Any other hit with no attacker is left to the companion mod's own guard.
                ZaltaVel.Game.Holy.DarkMendNpc.Applying = false;
                Assert.Equal(DarkMendAttack27H.CompanionGuard.Theirs, ZaltaVel.Game.Companions.CompanionsModule.Decide(wolf, hit(4f)));
            }
            finally
            {
                ZaltaVel.Game.Holy.DarkMendNpc.Applying = false;
                BepInEx.Bootstrap.Chainloader.PluginInfos.Remove("jalvazo.valheim.companions");
                UnityEngine.Object.DestroyImmediate(go);
            }
        }
    }
}
