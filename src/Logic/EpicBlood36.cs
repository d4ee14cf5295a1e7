using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaVel.Logic
{
    // How EpicLoot's heal effects apply when vampires are involved: a vampire's heal becomes blood,
    // a heal from a vampire or a bloodless target gives nothing.
    public static class EpicBlood36
    {
        // The effects that pay out, by the words they go by in EpicLoot's standard sets.
        public const string LifeSteal = "LifeSteal";
        public const string LifeStealLowHealth = "LifeStealLowHealth";
        public const string LifeAfterKill = "LifeAfterKill";
        /// <summary>
        /// The order here does not matter to EffectOfFrame, which sorts by length itself.
        /// </summary>
        public static readonly string[] HealEffects = { LifeSteal, LifeStealLowHealth, LifeAfterKill };
        public const string Bloodlust = "Bloodlust";

        // Blood per point of health a heal effect would have restored.
        public const float DefaultBloodPerHealth = 0.1f;

        // Prefabs that yield no blood, as a list for ParseBloodless.
        public const string DefaultBloodless = "Skeleton, Skeleton_Poison, Draugr, Draugr_Elite, Draugr_Ranged, Ghost, Wraith, StoneGolem, Blob, BlobElite, Oozer, Surtling, Charred_Melee, Charred_Archer, Charred_Twitcher, Charred_Mage, Fader, Bonemass";

        public enum Outcome
        {
            AsEpicLoot,    // the effect works as EpicLoot made it
            BloodInstead,  // a vampire's heal: it restores blood instead of health
            Nothing,       // no heal at all
        }

        /// <summary>Splits a comma- or semicolon-separated list of ids; every comparison on the result is
        /// case-insensitive.</summary>
        public static System.Collections.Generic.HashSet<string> ParseBloodless(string text)
        {
            // Case-insensitive, so the casing used in the configured list does not matter. Blank
            // entries and surrounding spaces are dropped.
            var ids = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string part in (text ?? "").Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string id = part.Trim();
                if (id.Length > 0) ids.Add(id);
            }
            return ids;
        }

        /// <summary>Whether a struck target yields nothing. A vampire is always bloodless; other targets are
        /// looked up without the "(Clone)" suffix, and also without a "VG_" prefix.</summary>
        public static bool IsBloodless(string prefab, bool targetIsVampire, ISet<string> bloodless)
        {
            if (targetIsVampire) return true;
            if (string.IsNullOrEmpty(prefab) || bloodless == null) return false;
            // Strips "(Clone)" wherever it appears, then trims. "Draugr(Clone)" is looked up as
            // "Draugr", and "VG_Draugr" is then tried as "Draugr".
            string name = prefab.Replace("(Clone)", "").Trim();
            if (bloodless.Contains(name)) return true;
            // The prefix test is case-sensitive, even though the set lookup is not.
            return name.StartsWith("VG_", StringComparison.Ordinal)
                && bloodless.Contains(name.Substring(3));
        }

        /// <summary>The whole game, as a decision.</summary>
        public static Outcome Heal(bool attackerIsVampire, bool targetIsVampire, bool targetBloodless)
        {
            // A vampire attacker gets blood only from a living, non-vampire, non-bloodless target.
            // For a non-vampire attacker, only a vampire target cancels the heal; bloodless plays
            // no part.
            if (attackerIsVampire)
                return (targetBloodless || targetIsVampire) ? Outcome.Nothing : Outcome.BloodInstead;
            return targetIsVampire ? Outcome.Nothing : Outcome.AsEpicLoot;
        }

        /// <summary>The blood a heal of this much health is worth; 0 for a non-positive or NaN input.</summary>
        public static float BloodFor(float health, float bloodPerHealth)
        {
            // A NaN, zero or negative health or rate yields 0. Otherwise it is a plain product: 50
            // * 0.1 = 5.
            return health <= 0f || float.IsNaN(health) ? 0f
                 : bloodPerHealth <= 0f || float.IsNaN(bloodPerHealth) ? 0f
                 : health * bloodPerHealth;
        }

        /// <summary>Adds a non-negative amount to blood, clamped to capacity; capacity 0 means "no cap".
        /// A NaN or negative blood starts from zero.</summary>
        public static float AddClamped(float blood, float add, float capacity)
        {
            if (float.IsNaN(blood) || blood < 0f) blood = 0f;
            // A negative add is ignored. A zero, negative or NaN capacity means there is no
            // ceiling at all.
            if (float.IsNaN(capacity) || capacity <= 0f) return blood + Math.Max(0f, add);
            return Math.Min(capacity, blood + Math.Max(0f, add));
        }

        public static bool BloodlustInBlood(bool attackerIsVampire, float healthCost, float blood, float bloodPerHealth, out float bloodCost)
        {
            // bloodCost is filled in even when the answer is false, so callers can read what it
            // would have cost.
            bloodCost = BloodFor(healthCost, bloodPerHealth);
            // Only true when the attacker is a vampire and current blood covers the whole cost.
            // NaN blood never pays.
            return attackerIsVampire && bloodCost > 0f && !float.IsNaN(blood) && blood >= bloodCost;
        }

        /// <summary>Whether a heal came from an effect: either an EpicLoot frame is on the stack, or a remote
        /// attacker wears the effect and hit within the window.</summary>
        public static bool IsEffectHeal(bool epicLootFrameOnStack, bool remote, double secondsSinceHit, float window, bool wearsEffect)
        {
            // A negative time since the hit is rejected, and a hit exactly at the window edge
            // still counts.
            return epicLootFrameOnStack || (remote && wearsEffect && secondsSinceHit >= 0 && secondsSinceHit <= window);
        }

        /// <summary>The effect an EpicLoot frame carries, matched by name within "type.method"; null when the
        /// frame is not EpicLoot's or names no effect.</summary>
        public static string EffectOfFrame(string assemblyName, string typeName, string methodName, System.Collections.Generic.IEnumerable<string> effects)
        {
            // Any assembly whose name contains "EpicLoot", in any casing, counts as an EpicLoot
            // frame.
            if (string.IsNullOrEmpty(assemblyName) || assemblyName.IndexOf("EpicLoot", System.StringComparison.OrdinalIgnoreCase) < 0) return null;
            string frame = typeName + "." + methodName;
            // Longest name first: "LifeStealLowHealth" contains "LifeSteal".
            foreach (string name in (effects ?? HealEffects).OrderByDescending(x => x.Length))
            {
                // The name is matched as a case-insensitive substring of "type.method", and the
                // first match in length order is taken.
                if (frame.IndexOf(name, System.StringComparison.OrdinalIgnoreCase) >= 0) return name;
            }
            return null;
        }

        // The note is chosen by effect kind, not by the value's sign. null = no note.
        public static string TooltipNote(string effectType, bool viewerIsVampire)
        {
            if (!viewerIsVampire || string.IsNullOrEmpty(effectType)) return null;
            // Bloodlust gets the "costs blood" note, the heal effects get "gives blood", and every
            // other effect gets no note.
            if (effectType == Bloodlust) return "$vg_me_p36_costs_blood";
            return System.Array.IndexOf(HealEffects, effectType) < 0 ? null : "$vg_me_p36_gives_blood";
        }

        /// <summary>Adds a vampire's note under every tooltip line of a heal or Bloodlust effect in the JSON;
        /// null when nothing changed.</summary>
        public static string AddTooltipNotes(string json, bool viewerIsVampire, Func<string, string> resolve)
        {
            if (!viewerIsVampire || string.IsNullOrEmpty(json)) return null;
            object root;
            try { root = MiniJson.Parse(json); }
            catch { return null; }  // a shape we cannot read is left exactly as it was built
            int changed = 0;
            void Walk(object node)
            {
                if (node is Dictionary<string, object> o)
                {
                    if (o.TryGetValue("EffectType", out object t) && t is string eff
                        && o.TryGetValue("Text", out object x) && x is string line)
                    {
                        string key = TooltipNote(eff, true);
                        // Without a resolver, the raw token is appended as the note.
                        string note = key == null ? null : resolve != null ? resolve(key) : key;
                        // A line that already carries the note is skipped, so running this on its
                        // own output adds nothing.
                        if (note != null && line.IndexOf(note, StringComparison.Ordinal) < 0)
                        {
                            o["Text"] = line + "\n" + "<color=#d08080>" + note + "</color>";
                            changed++;
                        }
                    }
                    foreach (object v in o.Values.ToList()) Walk(v);
                }
                else if (node is List<object> list)
                {
                    foreach (object v in list) Walk(v);
                }
            }
            Walk(root);
            // Returns null when nothing changed, so the caller keeps its original text instead of
            // a re-serialized copy.
            return changed > 0 ? MiniJson.Serialize(root, false) : null;
        }
    }
}
