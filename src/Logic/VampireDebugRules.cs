/*
 * Builds the staff debug command's text from a DebugInfo snapshot that the caller fills in. Format
 * writes the fields in a fixed order. Offline players get one line that replaces most online-only
 * sections. Durations go through Dur. Clan names are split into parts of their own, and all parts
 * are handed in order to LangParts.Concat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// A flat snapshot that Format only reads. Offline, most of the fields marked as online extras
    /// are skipped.
    /// </summary>
    public sealed class DebugInfo
    {
        // Identity (the ZDO is the truth, online or not)
        public long PlayerId;
        public bool Online;
        public bool IsVampire;
        public int Generation;
        public string SeatId;
        public string SeatFounder;
        public string Sire;              // null = none
        public long LifeId;
        public double EmbraceRemainingSec;
        // Cooldowns and states (ZDO, so valid even offline)
        public long MistCooldownSecLeft;
        /// <summary>
        /// Only a value above zero adds a stained entry to the states line.
        /// </summary>
        public long StainSecLeft;
        public bool PendingTorporDeath;
        // Online extras
        public bool VampirizmVampire;
        public string ClanWarsClan;      // null = none
        public string Blood;             // "12/100" style, null if unreadable
        public Ratings ResistTotal;      // generation + client extras (brews, gear, vampire gear)
        public Ratings ResistGeneration; // the ZDO share, diffing the two shows the client share
        public bool Torpid;
        public bool Staked;
        public bool Downed;
        public bool Fainted;
        public bool InMist;
        public bool NpcEmbraceChoosing;  // an NPC Embrace offer awaits an answer
        public double TorporSecLeft;
        public List<BaseCooldown> RaidCooldowns;
        public bool HasGear;
        public GearMirror Gear;
        public string Race;
        public string RaceNote;
        public string LegendsClass;
        // Bonds, village reveals (ZDO)
        public List<string> Bonds = new List<string>();
        public List<long> RevealedVillages = new List<long>();
        public string DemigodPath = "";
        public string PathNote = "";
        /// <summary>
        /// Starts true, so a vampire whose window was never set shows as sealed rather than open.
        /// </summary>
        public bool EmbraceSealed = true;
        public string RaceClanLine;
        /// <summary>
        /// A value of -1 leaves the last-online clause out of the offline header.
        /// </summary>
        public long LastOnlineSecAgo = -1;
        /// <summary>
        /// A value of -1 hides the mismatch note. Any other value that differs from Generation is
        /// printed for an online player.
        /// </summary>
        public int ZdoGeneration = -1;   // the ZDO's own value, shown when it and the player disagree
        /// <summary>
        /// Passed to ResistRules.Reduction as the cap when each resistance total is turned into a
        /// percentage.
        /// </summary>
        public float MaxReduction = 0.9f;
        public string ClanRank = "";
        public string Name = "";
        public string Bloodline = "";
    }

    /// <summary>Pure parts of the staff debug command, so it can be tested without the game.</summary>
    public static class DebugRules
    {
        public const string Usage = "$vg_cmd_debug_usage";
        /// <summary>
        /// Starts the status text in the header whenever Online is false.
        /// </summary>
        public const string OfflineMark = "offline: register only";

        /// <summary>Compact time: seconds under a minute, minutes under an hour, otherwise 2-unit steps.</summary>
        public static string Dur(double seconds)
        {
            // Negative input prints as "0 s".
            if (seconds < 0)
            {
                seconds = 0;
            }
            // Rounds up to whole seconds, then drops the remainder below the second unit. So 59.2
            // gives "1 min 0 s", 3725 gives "1 h 2 min", and 90061 gives "1 d 1 h".
            long total = (long)Math.Ceiling(seconds);
            if (total < 60)
            {
                return total + " s";
            }
            if (total < 3600)
            {
                return (total / 60) + " min " + (total % 60) + " s";
            }
            if (total < 86400)
            {
                return (total / 3600) + " h " + ((total % 3600) / 60) + " min";
            }
            return (total / 86400) + " d " + ((total % 86400) / 3600) + " h";
        }

        /// <summary>
        /// Uses invariant culture and at most two decimals, so 0.5 prints as 0.5 on any locale.
        /// </summary>
        static string F(float v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        static string YesNo(bool b) => b ? "yes" : "no";
        static string Or(string s, string fallback) => string.IsNullOrEmpty(s) ? fallback : s;

        public static string Format(DebugInfo d)
        {
            if (d == null)
            {
                return "";
            }
            var sb = new StringBuilder();
            // Clan names go in as parts of their own, between the plain text runs, for LangParts.Concat.
            var textParts = new List<string>();
            // Closes the plain text gathered so far as one part, then adds the clan name as a
            // separate part. As a result textParts alternates between text and clan names.
            void Ext(string v)
            {
                textParts.Add(sb.ToString());
                sb.Clear();
                textParts.Add(v);
            }
            // Offline, the header adds the last-online age only when LastOnlineSecAgo is not
            // negative.
            sb.Append("vg debug ").Append(d.Name).Append(" (id ").Append(d.PlayerId.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("): ")
                .Append(d.Online ? "online (live ZDO + server state)" : OfflineMark + (d.LastOnlineSecAgo >= 0 ? ", last online " + Dur(d.LastOnlineSecAgo) + " ago" : ""));
            sb.Append("\n  Kind: ");
            if (d.IsVampire)
            {
                sb.Append("vampire, generation ").Append(d.Generation.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(", seat ").Append(Or(d.SeatId, "none"));
                // The founder clause needs both a seat and a founder. A seat with an empty founder
                // prints only the seat id.
                if (!string.IsNullOrEmpty(d.SeatId) && !string.IsNullOrEmpty(d.SeatFounder))
                {
                    sb.Append(" (seat of ");
                    Ext(VampireClans24.Show(d.SeatFounder));
                    sb.Append(')');
                }
                sb.Append(", clan ");
                Ext(VampireClans24.Show(d.Bloodline));
                if (!string.IsNullOrEmpty(d.ClanRank))
                {
                    sb.Append(" (").Append(d.ClanRank).Append(')');
                }
                // Or treats an empty Sire the same as null, so both print "none".
                sb.Append(", sire ").Append(Or(d.Sire, "none")).Append(", life ").Append(d.LifeId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            else
            {
                sb.Append("human (mortal)");
            }
            if (d.Online)
            {
                sb.Append("; Vampirizm vampire ").Append(YesNo(d.VampirizmVampire));
                if (d.ZdoGeneration >= 0 && d.ZdoGeneration != d.Generation)
                {
                    sb.Append(" (ZDO generation ").Append(d.ZdoGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(", not pushed yet)");
                }
            }
            // Offline, the ClanWars clan is shown as "-".
            sb.Append("\n  ClanWars clan: ").Append(d.Online ? Or(d.ClanWarsClan, "none") : "-");
            // A non-empty PathNote replaces the path. Otherwise an empty path reads "none" for a
            // vampire and "-" for a human.
            sb.Append("; demigod path: ").Append(!string.IsNullOrEmpty(d.PathNote) ? d.PathNote : (d.IsVampire ? Or(d.DemigodPath, "none") : Or(d.DemigodPath, "-")));
            if (d.Online)
            {
                // The race note is bracketed only when it is non-empty.
                sb.Append("; race: ").Append(Or(d.Race, "none")).Append(string.IsNullOrEmpty(d.RaceNote) ? "" : " (" + d.RaceNote + ")");
            }
            if (d.Online && !string.IsNullOrEmpty(d.LegendsClass))
            {
                sb.Append("; Legends class: ").Append(d.LegendsClass);
            }
            // The race clan line is printed whenever it is set, online or not.
            if (!string.IsNullOrEmpty(d.RaceClanLine))
            {
                sb.Append("\n  Race clan: ").Append(d.RaceClanLine);
            }
            if (d.Online)
            {
                sb.Append("\n  Blood: ").Append(d.Blood ?? "not readable on the server (Vampirizm keeps it on the player's own client)");
                sb.Append("\n  Resistances (total = generation + client terms: brews, gear, vampire gear, Epic Loot):");
                foreach (ResistType t in new[] { ResistType.Sun, ResistType.Garlic, ResistType.Silver, ResistType.Holy })
                {
                    float total = d.ResistTotal[t];
                    float gen = d.ResistGeneration[t];
                    // Each entry shows the total, the generation part, the remainder as the client
                    // part, and the reduction as a whole percent. A total of 30 with generation 20
                    // prints "gen 20 + client 10".
                    sb.Append(' ').Append(t).Append(' ').Append(F(total))
                        .Append(" (gen ").Append(F(gen)).Append(" + client ").Append(F(total - gen))
                        .Append(", ").Append((ResistRules.Reduction(total, d.MaxReduction) * 100f).ToString("0", System.Globalization.CultureInfo.InvariantCulture)).Append("%)");
                    // Holy is the last of the four types, so no separator follows it.
                    if (t != ResistType.Holy)
                    {
                        sb.Append(';');
                    }
                }
            }
            sb.Append("\n  Embrace window: ");
            // Humans always show "-", even if EmbraceSealed is false.
            if (!d.IsVampire) sb.Append("-");
            else if (d.EmbraceSealed) sb.Append("sealed");
            else sb.Append("open, ").Append(Dur(d.EmbraceRemainingSec)).Append(" game time left (not sealed)");
            sb.Append("\n  States: ");
            {
                var states = new List<string>();
                if (d.Online)
                {
                    states.Add("torpor " + (d.Torpid ? "yes (" + Dur(d.TorporSecLeft) + " left)" : "no"));
                    states.Add("staked " + YesNo(d.Staked));
                    states.Add("downed " + YesNo(d.Downed));
                    states.Add("fainted " + YesNo(d.Fainted));
                    states.Add("mist " + YesNo(d.InMist));
                }
                var wait = new List<string>();
                if (d.NpcEmbraceChoosing) wait.Add("NPC Embrace offer");
                // This entry is added whether or not the player is online, so offline players
                // still show a pending NPC offer.
                states.Add("choosing " + (wait.Count == 0 ? "nothing" : string.Join(" + ", wait)));
                if (d.PendingTorporDeath) states.Add("dies at next login (left while torpid)");
                if (d.StainSecLeft > 0) states.Add("stained " + Dur(d.StainSecLeft));
                sb.Append(string.Join(", ", states));
            }
            // A cooldown of zero or less reads "ready".
            sb.Append("\n  Mist cooldown: ").Append(d.MistCooldownSecLeft > 0 ? Dur(d.MistCooldownSecLeft) + " left" : "ready");
            sb.Append("\n  Bonds: ").Append(d.Bonds == null || d.Bonds.Count == 0 ? "none" : string.Join("; ", d.Bonds));
            sb.Append("\n  Village reveals: ");
            // Prints the count followed by the village ids in list order, for example "2 (17,
            // 42)".
            if (d.RevealedVillages == null || d.RevealedVillages.Count == 0)
            {
                sb.Append("none");
            }
            else
            {
                var villages = new List<string>();
                foreach (long uid in d.RevealedVillages)
                {
                    villages.Add(uid.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                sb.Append(d.RevealedVillages.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" (").Append(string.Join(", ", villages)).Append(')');
            }
            if (d.Online)
            {
                sb.Append("\n  Raid cooldowns at their bases: ");
                // A null or empty list reads as no raidable base near them. A base with no seconds
                // left reads "ready".
                if (d.RaidCooldowns == null || d.RaidCooldowns.Count == 0)
                {
                    sb.Append("no raidable base of theirs near them right now");
                }
                else
                {
                    var bases = new List<string>();
                    foreach (BaseCooldown b in d.RaidCooldowns)
                    {
                        bases.Add(b.BaseKey + " " + (b.SecondsLeft > 0 ? Dur(b.SecondsLeft) + " left" : "ready"));
                    }
                    sb.Append(string.Join(", ", bases));
                }
                sb.Append("\n  Gear bonuses (ZDO mirror): ");
                // Gear is read only when HasGear is set, so an unset Gear is never formatted.
                if (!d.HasGear)
                {
                    sb.Append("none");
                }
                else
                {
                    sb.Append("drain reduction ").Append(F(d.Gear.DrainReduction))
                        .Append(", vs vampires +").Append(F(d.Gear.VsVampireBonus))
                        .Append(", silver strike ").Append(F(d.Gear.SilverStrike))
                        .Append(", garlic boost ").Append(F(d.Gear.GarlicBoost))
                        .Append(", mist ward ").Append(YesNo(d.Gear.MistWard));
                }
            }
            else
            {
                // Replaces every online-only section with this one line naming what was left out.
                sb.Append("\n  Not shown (needs the player online): blood, resistances, torpor/staked/downed/fainted/mist, raid cooldowns, gear bonuses, race, sect clan.");
            }
            // The text after the last clan name is added as the final part; without this line that
            // tail would be lost.
            textParts.Add(sb.ToString());
            return LangParts.Concat(textParts.ToArray());
        }

        /// <summary>Whether a gear ZDO mirror actually grants anything (vs the all-defaults idle value).</summary>
        public static bool AnyGear(GearMirror g) => g.MistWard || g.DrainReduction != 0f || g.VsVampireBonus != 0f || g.SilverStrike != 0f || g.GarlicBoost != 0f;
    }
}
