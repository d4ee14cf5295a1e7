using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ZaltaVel.Game.Gear;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    // Resistances: a percent taken off each weakness tick, and a number on the
    // character sheet. The total folds the generation, the active brews, the
    // equipped gear, vampire gear and EpicLoot rows, and is stamped on the
    // player's own ZDO so other clients can read it as data.
    internal static class VgResist
    {
        /// <summary>
        /// Local is the total, and the others are its per-source rows, kept so Describe can show
        /// each share. For a non-vampire all of them are zero.
        /// </summary>
        internal static Ratings Local, FromGeneration, FromBrews, FromGear;

        // The gear bonuses the client side of the gear code reports, one row
        // each in the total.
        internal static Ratings FromVampireGear, FromEpicLoot;

        // One recompute and stamp a second at most.
        private static float _next;

        internal static void Update(Player p)
        {
            // The throttle runs on Time.time, so it pauses with the game. _next is static, so it
            // is shared by every player passed in.
            if (p == null || Time.time < _next) return;
            _next = Time.time + 1f;
            VgSettings5 s = VgConfig5.S;
            int gen = VgState.Generation(p);
            if (VgState.IsVampire(p))
            {
                // Only a valid generation indexes ResistByGeneration. Otherwise that row is zero.
                FromGeneration = GenerationRules.IsValid(gen) ? s.ResistByGeneration[gen] : default(Ratings);
                FromBrews = ResistRules.Brews(VgEffects5.ActiveBrews(p), s.BrewAmount);
                FromGear = ResistRules.Gear(Equipped(p), s.GearResistances);
                FromVampireGear = GearClient.VampireGear;
                FromEpicLoot = GearClient.EpicLoot;
                Local = GearRules.TotalResist(FromGeneration, FromBrews, FromGear, FromVampireGear, FromEpicLoot);
            }
            else
            {
                // Every row is zeroed for a non-vampire, so a former vampire stamps zeros on its
                // ZDO below.
                Local = FromEpicLoot = FromVampireGear = FromGear = FromBrews = FromGeneration = default(Ratings);
            }

            // Only the owner writes its own resist floats, and only on change.
            ZDO zdo = VgState.Zdo(p);
            // A client that does not own the ZDO still recomputes Local, but writes nothing.
            if (zdo == null || !p.m_nview.IsOwner()) return;
            // ResistType values 0 to 3 index ResistKeys, so the enum order and the key order must
            // stay in step.
            for (int i = 0; i < 4; i++)
            {
                float value = Local[(ResistType)i];
                // Skips the write, and the sync it would cause, when the stored value already
                // matches.
                if (!Mathf.Approximately(zdo.GetFloat(VgState.ResistKeys[i], 0f), value))
                    zdo.Set(VgState.ResistKeys[i], value);
            }
        }

        // Prefab names of the equipped items, for the gear resistance table.
        internal static IEnumerable<string> Equipped(Player p)
        {
            // Items without a drop prefab have no name to match and are skipped.
            return p.GetInventory().GetEquippedItems()
                .Where(i => i?.m_dropPrefab != null)
                .Select(i => i.m_dropPrefab.name);
        }

        /// <summary>
        /// The fraction taken off a weakness tick, capped by MaxReduction.
        /// </summary>
        internal static float Reduction(ResistType t)
        {
            return ResistRules.Reduction(Local[t], VgConfig5.S.MaxReduction);
        }

        // The per-type names the character sheet prints in its own language.
        internal static string TypeName(ResistType t)
        {
            switch (t)
            {
                case ResistType.Sun: return VgLang.T("$vg_word_resist_sun");
                case ResistType.Garlic: return VgLang.T("$vg_word_resist_garlic");
                case ResistType.Silver: return VgLang.T("$vg_word_resist_silver");
                // Any other value, including one out of range, prints as holy.
                default: return VgLang.T("$vg_word_resist_holy");
            }
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal mark in every locale. "0.#" prints 12.34 as
        /// 12.3 and 5 as 5.
        /// </summary>
        private static string F(float v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }

        // The four labelled numbers, as the sheet prints them.
        internal static string RatingsText(Ratings r)
        {
            return VgLang.T("$vg_word_resist_ratings", F(r.Sun), F(r.Garlic), F(r.Silver), F(r.Holy));
        }

        // One line per type: the total, each source's share of it, and the
        // reduction the cap leaves, followed by the gear description.
        internal static string Describe()
        {
            float cap = VgConfig5.S.MaxReduction;
            string Line(ResistType t)
            {
                // Reduction returns a fraction, so it is scaled by 100 for the percent column.
                return VgLang.T("$vg_cmd_resist_line", TypeName(t),
                    F(Local[t]), F(FromGeneration[t]), F(FromBrews[t]), F(FromGear[t]),
                    F(FromVampireGear[t]), F(FromEpicLoot[t]),
                    F(ResistRules.Reduction(Local[t], cap) * 100f));
            }
            return VgText.Resolve(VgLang.T("$vg_cmd_resist_describe",
                Line(ResistType.Sun), Line(ResistType.Garlic),
                Line(ResistType.Silver), Line(ResistType.Holy), GearClient.Describe()));
        }

        // The short form: the ratings.
        internal static string Short()
        {
            return RatingsText(Local);
        }
    }
}
