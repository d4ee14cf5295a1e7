/*
 * Caps Vampirizm's per-player altar boosts by generation. Apply returns a boost unchanged when it
 * is not positive, there is no ZDO, the feature is off or the stat has no cap. Otherwise it
 * refreshes the cached caps and generation table, reads the player's generation and seat from the
 * ZDO, and passes the resulting share and cap to AltarCaps32. CheckNames uses reflection on
 * Vampirizm's own stat list to log which of its stats are capped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Build;

namespace ZaltaVel.Game
{
    // Limits Vampirizm's permanent blood-altar boosts by generation: the effective value of each
    // capped stat is lowered to the generation's share of its full cap (a seat holder may get their
    // own share). Vampirizm's saved boosts are never changed.
    internal static class AltarCaps32Game
    {
        /// <summary>
        /// Parsed caps, keyed by exact stat name. Refresh replaces the whole dictionary when the
        /// config text changes.
        /// </summary>
        private static Dictionary<string, float> _caps = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Text the caps were last parsed from. It starts null, so the first Refresh always parses.
        /// </summary>
        private static string _capsText;
        private static float[] _table = AltarCaps32.DefaultPercentByGeneration();
        /// <summary>
        /// Starts null, so even an empty table setting is parsed once on the first Refresh.
        /// </summary>
        private static string _tableText;

        /// <summary>
        /// ZDO key for the seat string, hashed once here rather than on every Apply.
        /// </summary>
        private static readonly int SeatHash = "vg_seat".GetStableHashCode();

        private static void Refresh()
        {
            // Falls back to the same default list that Bind registers, so caps work even before
            // the config entry exists.
            var caps = VgConfig32A.Caps?.Value ?? "run_speed_percent=10, jump_height_percent=20, drain_damage_percent=15, unarmed_damage_percent=10, max_health_flat=16, max_stamina_flat=40, max_blood_flat=12, max_eitr_flat=20, eitr_regen_flat=1, swim_speed_percent=25, parry_bonus_percent=15, resist_blunt_percent=10, resist_slash_percent=10, resist_pierce_percent=10, resist_fire_percent=10, resist_frost_percent=10, resist_lightning_percent=10, resist_poison_percent=10, resist_spirit_percent=10, damage_blunt_percent=4, damage_slash_percent=4, damage_pierce_percent=4, damage_fire_percent=4, damage_frost_percent=4, damage_lightning_percent=4, damage_poison_percent=4, damage_spirit_percent=4";
            // Parses again only when the text changes, because Apply may run often.
            if (caps != _capsText) _caps = AltarCaps32.ParseCaps(caps);
            _capsText = caps;
            var table = VgConfig32A.PercentByGeneration?.Value ?? "";
            // The defaults are passed to GenTable.Parse, which falls back on them.
            if (table != _tableText) _table = GenTable.Parse(table, AltarCaps32.DefaultPercentByGeneration());
            _tableText = table;
        }

        // The effective value of one player's stat under its cap; the given value when it is not capped.
        internal static float Apply(ZDO zdo, string stat, float vampirizm)
        {
            // Checking Enabled for null also guards SeatHolderPercent below, since Bind assigns
            // both.
            if (vampirizm <= 0f || zdo == null || VgConfig32A.Enabled == null || !VgConfig32A.Enabled.Value)
                return vampirizm;
            Refresh();
            // A null stat is looked up as "". A stat with no cap keeps the full boost.
            if (!_caps.TryGetValue(stat ?? "", out float full)) return vampirizm;
            var gen = VgState.Generation(zdo);
            // Any non-empty seat string marks the player as a seat holder.
            var seat = !string.IsNullOrEmpty(zdo.GetString(SeatHash, ""));
            var percent = AltarCaps32.Percent(gen, seat, _table, VgConfig32A.SeatHolderPercent.Value);
            return AltarCaps32.Effective(vampirizm, AltarCaps32.Cap(_caps, stat, percent));
        }

        // Logs how the boost stat names Vampirizm lists compare with the capped stats (read by reflection).
        internal static void CheckNames()
        {
            Refresh();
            // On failure, `how` carries the path that was tried and the reason.
            var names = ReadVampirizmStats(out var how);
            if (names == null)
            {
                Plugin.Log.LogWarning("Altar caps (P-VAMP-32 1.3): Vampirizm's boost stat list could not be read by name (" + how +
                    "). The caps still apply to every listed stat Vampirizm asks for through its bonus query.");
                return;
            }
            var notCapped = new List<string>();
            var notSeen = new List<string>();
            AltarCaps32.Compare(names, _caps, notCapped, notSeen);
            // The capped count is the listed count minus notCapped, so 27 listed with 2 uncapped
            // logs 25.
            Plugin.Log.LogInfo($"Altar caps (P-VAMP-32 1.3): Vampirizm lists {names.Count} boost stats ({how}); {names.Count - notCapped.Count} capped by generation." +
                (notCapped.Count > 0 ? " Not capped (no cap set): " + string.Join(", ", notCapped) + "." : "") +
                (notSeen.Count > 0 ? " Caps naming no Vampirizm stat (ignored): " + string.Join(", ", notSeen) + "." : ""));
        }

        // The stat-name list Vampirizm's own SacrificeBonusRules carries, as (name, how found);
        // null when the type/field cannot be read or holds nothing.
        private static List<string> ReadVampirizmStats(out string how)
        {
            how = "Vampirizm.Core.SacrificeBonusRules.Stats";
            try
            {
                Type t = VgReflect.TypeByName("Vampirizm.Core.SacrificeBonusRules");
                if (t == null) { how += " not found"; return null; }
                // Looks for a static field first, then a static property, of any visibility.
                object v = t.GetField("Stats", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null)
                    ?? t.GetProperty("Stats", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null, null);
                if (v == null) { how += " is empty or missing"; return null; }
                var names = new List<string>();
                // For a dictionary only the keys are taken; other sequences are read item by item.
                if (v is System.Collections.IDictionary dict)
                    foreach (var k in dict.Keys) { if (k != null) names.Add(k.ToString()); }
                else if (v is System.Collections.IEnumerable en)
                    foreach (var item in en)
                    {
                        if (item == null) continue;
                        if (item is string s) { names.Add(s); continue; }
                        // A key-value record: the key, or the name or id inside it.
                        var it = item.GetType();
                        // Each item is tried in this order: Key, then Name, then Id, property
                        // before field each time. An item with none of these is skipped.
                        var k = it.GetProperty("Key")?.GetValue(item, null) ?? it.GetField("Key")?.GetValue(item)
                            ?? it.GetProperty("Name")?.GetValue(item, null) ?? it.GetField("Name")?.GetValue(item)
                            ?? it.GetProperty("Id")?.GetValue(item, null) ?? it.GetField("Id")?.GetValue(item);
                        if (k != null) names.Add(k.ToString());
                    }
                // Drops empty names and removes duplicates, keeping first-seen order.
                names = names.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
                if (names.Count == 0) { how += " has no readable names"; return null; }
                return names;
            }
            catch (Exception e) { how += ": " + e.GetBaseException().Message; return null; }
        }
    }
}
