using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Health
{
    // The Harmony patch audit: which patch classes threw while being patched (Failed), and after
    // all are in, how many installed, skipped themselves or failed (Audit).
    static class HealthPatches
    {
        static readonly Dictionary<Type, string> _failed = new Dictionary<Type, string>();

        /// <summary>Records a patch class whose patching threw, with the innermost reason.</summary>
        internal static void Failed(Type type, Exception e)
        {
            if (type == null) return;
            _failed[type] = e == null ? "unknown error" : e.GetBaseException().Message;
        }

        /// <summary>
        /// Counts the classes: installed (a method of the class is among the patches this Harmony
        /// instance owns), total, skipped (nothing patched, nothing thrown: Prepare said no) and
        /// failed. Each failed and skipped class and the summary go to the health report. Null when
        /// the audit fails itself.
        /// </summary>
        internal static int[] Audit(Harmony harmony, IList<Type> classes)
        {
            try
            {
                HashSet<Type> patching = new HashSet<Type>();
                foreach (MethodBase original in harmony.GetPatchedMethods())
                {
                    HarmonyLib.Patches info = Harmony.GetPatchInfo(original);
                    if (info == null) continue;
                    foreach (IEnumerable<Patch> list in new IEnumerable<Patch>[] { info.Prefixes, info.Postfixes, info.Transpilers, info.Finalizers })
                        foreach (Patch p in list)
                            if (p.owner == harmony.Id && p.PatchMethod != null) patching.Add(p.PatchMethod.DeclaringType);
                }
                int installed = 0, skipped = 0, failed = 0;
                foreach (Type t in classes)
                {
                    string reason;
                    bool threw = _failed.TryGetValue(t, out reason);
                    switch (PatchCount.Classify(patching.Contains(t), threw))
                    {
                        case PatchClassState.Installed:
                            installed++;
                            break;
                        case PatchClassState.Failed:
                            failed++;
                            HealthHooks.Report("patches", Health22.PatchFailedLine(t.Name, reason));
                            break;
                        default:
                            skipped++;
                            HealthHooks.Report("patches", Health22.PatchSkippedLine(t.Name, null));
                            break;
                    }
                }
                HealthHooks.Report("patches", Health22.PatchSummary(installed, classes.Count, skipped, failed));
                return new int[] { installed, classes.Count, skipped, failed };
            }
            catch (Exception)
            {
                // The caller logs the plain count instead.
                return null;
            }
        }
    }
}
