using System.Globalization;
using System.Text;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>
    /// Section 43 c1 thralls - the rules and the pure store. A thrall is a villager that
    /// follows one vampire. Bonding one takes several nights of sips.
    ///
    /// Everything here is free of Valheim and Unity.
    /// </summary>
    public static class Thralls43c1
    {
        public const string RpcRespawn = "VG_ThrallRespawn";
        public const string RpcAsk = "VG_ThrallAsk";
        public const string RpcAnswer = "VG_ThrallAnswer";
        // Points a thrall at a fight target.
        public const string RpcAim = "VG_ThrallAim";
        public static readonly string[] Rpcs =
        {
            RpcRespawn, RpcAsk, RpcAnswer, RpcAim
        };

        // The key on the settler a thrall marks itself with.
        public const string KeySettlerId = "vg_s43_settler_id";
        public const string StoreSuffix = ".vg_s43c1.txt";
        public const int DefaultBondNights = 3;
        public const float DefaultOwnerSipAmount = 10f;
        // How far from its owner a thrall may be and still be respawned.
        public const float RespawnMaxDistance = 20f;
        // How close to the player a returning thrall stands.
        public const float JoinOffset = 6f;

        public const int StateWild = 0;
        public const int StateFollowing = 1;
        public const int StateAssigned = 2;

        // The field of a stowed settler record that holds a stowed thrall's tag.
        public const int StowTagIndex = 11;
        public static string StowTag(long settlerId)
        {
            return "T=" + settlerId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The thrall id a stowed settler carries, zero when it carries none.</summary>
        public static long StowedThrallId(string record)
        {
            if (string.IsNullOrEmpty(record)) return 0;
            string[] f = record.Split('|');
            // Only records whose first field is "S" and that reach the tag field can carry a
            // thrall id.
            if (f.Length <= StowTagIndex || f[0] != "S") return 0;
            string t = f[StowTagIndex];
            if (!t.StartsWith("T=", System.StringComparison.Ordinal)) return 0;
            long id;
            // Unparsable, zero and negative ids all read as no thrall.
            return long.TryParse(t.Substring(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id > 0
                ? id
                : 0;
        }

        /// <summary>The same stowed record with the tag added or replaced.</summary>
        public static string WithStowTag(string record, long settlerId)
        {
            // Empty records and non-positive ids come back unchanged.
            if (string.IsNullOrEmpty(record) || settlerId <= 0) return record;
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>(record.Split('|'));
            while (list.Count < StowTagIndex) list.Add("");
            if (list.Count == StowTagIndex) list.Add(StowTag(settlerId));
            else list[StowTagIndex] = StowTag(settlerId);
            return string.Join("|", list.ToArray());
        }

        /// <summary>The values written to a villager when it is freed.</summary>
        public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, long>> FreedWrites()
        {
            // Every written value is zero, with StateWild also being 0, so a freed villager is
            // left with no party, stance, job, recruiter or owner kind.
            return new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, long>>
            {
                new System.Collections.Generic.KeyValuePair<string, long>("vs_party", 0),
                new System.Collections.Generic.KeyValuePair<string, long>("vs_stance", 0),
                new System.Collections.Generic.KeyValuePair<string, long>("vs_state", Thralls43c1.StateWild),
                new System.Collections.Generic.KeyValuePair<string, long>("vs_job", 0),
                new System.Collections.Generic.KeyValuePair<string, long>("vs_recruiter", 0),
                new System.Collections.Generic.KeyValuePair<string, long>("vg_s43_owner_kind", 0),
            };
        }

        /// <summary>A thrall is placed at a village when its settler is gone or not simulated.</summary>
        public static bool PlaceAtVillage(bool zdoExists, bool simulated)
        {
            return !zdoExists || !simulated;
        }

        public struct Place
        {
            public Place(float x, float z, int biome, bool peopled) { X = x; Z = z; Biome = biome; Peopled = peopled; }
            public float X; public float Z; public int Biome; public bool Peopled;
        }

        public enum Command { Usage, List, Free, Bond }

        public const string CommandWord = "thrall";
        public const string UiThralls = "$vg_ui_c1_thralls";

        /// <summary>Reads the console arguments after the command word.</summary>
        public static Command ParseCommand(string[] args)
        {
            // args[0] is the command word itself. The subcommand is matched case-insensitively.
            if (args == null || args.Length < 2) return Command.Usage;
            switch ((args[1] ?? "").ToLowerInvariant())
            {
                case "list": return Command.List;
                // free and bond need a third argument and fall back to usage without it.
                case "free": return args.Length < 3 ? Command.Usage : Command.Free;
                case "bond": return args.Length < 3 ? Command.Usage : Command.Bond;
                default: return Command.Usage;
            }
        }

        public static string StateToken(bool zdoExists, int state)
        {
            // A thrall with no live settler reads as stowed. Any state other than assigned, wild
            // included, reads as following.
            if (!zdoExists) return "$vg_thrall_state_stowed";
            return state == StateAssigned ? "$vg_thrall_state_assigned" : "$vg_thrall_state_following";
        }

        public enum RespawnVerdict { Ok, Unknown, NotOwner, Freed, NoSettler, TooFar, NotFollowing }

        /// <summary>Whether a vampire may respawn one of its thralls.</summary>
        public static RespawnVerdict CheckRespawn(bool known, long storeOwner, bool freed, long sender, bool settlerExists,
            int state, long recruiter, float distance)
        {
            if (!known) return RespawnVerdict.Unknown;
            // A sender of 0 is refused even when the stored owner is also 0.
            if (storeOwner != sender || sender == 0) return RespawnVerdict.NotOwner;
            if (freed) return RespawnVerdict.Freed;
            if (!settlerExists) return RespawnVerdict.NoSettler;
            // The live settler must still be following this same sender, not merely exist.
            if (state != StateFollowing || recruiter != sender) return RespawnVerdict.NotFollowing;
            // A NaN distance counts as too far, since NaN compares false against the limit.
            if (float.IsNaN(distance) || distance > RespawnMaxDistance) return RespawnVerdict.TooFar;
            return RespawnVerdict.Ok;
        }

        /// <summary>A villager is a thrall when its owner kind says so and it has a recruiter.</summary>
        public static bool IsThrall(int ownerKind, long recruiter)
        {
            return ownerKind == (int)OwnerKind43.Thrall && recruiter != 0;
        }

        /// <summary>Whether a villager is the given player's thrall.</summary>
        public static bool IsThrallOf(int ownerKind, long recruiter, long player)
        {
            // Player 0 never owns a thrall.
            return player != 0 && IsThrall(ownerKind, recruiter) && recruiter == player;
        }

        public enum BondResult
        {
            NotVampire, OwnThrall, OtherOwner, NotWild, Captive,
            SameNight, Counted, Complete, BandFull, NotASip,
        }

        // A vampire sender recruits as a vampire, anyone else as a mortal.
        public static OwnerKind43 RecruitOwnerKind(bool senderIsVampire)
        {
            return senderIsVampire ? OwnerKind43.Vampire : OwnerKind43.Mortal;
        }

        // A recruit is refused only for a vampire where a heart was found and revealed.
        public static bool RecruitRefusedRevealed(bool senderIsVampire, bool heartFound, bool revealedThere)
        {
            return senderIsVampire && heartFound && revealedThere;
        }

        public static bool CountsInBand(int state, long recruiter, bool partyFlag, long player)
        {
            return SettlementServer43.IsPartyMemberOf(state, recruiter, partyFlag, player);
        }

        /// <summary>Joining the band needs room; the cap is at least one.</summary>
        public static bool BandHasRoom(int membersNow, int cap)
        {
            // A cap of zero or below is treated as 1, so a band can always take at least one
            // member.
            return Thralls43c.BandHasRoom(membersNow, System.Math.Max(1, cap));
        }

        // Another vampire's thrall reads as wild to this vampire.
        public static bool WitnessState(int state, int ownerKind, long recruiter, long vampire, out int asState)
        {
            asState = state;
            // Returns false for a player's own thrall and for non-wild villagers that are not
            // thralls. asState then keeps the real state.
            if (state == StateWild) return true;
            if (IsThrall(ownerKind, recruiter) && recruiter != vampire && vampire != 0)
            {
                asState = StateWild;
                return true;
            }
            return false;
        }

        /// <summary>What a thrall's nearness means, judged against its own owner.</summary>
        public static VillageRules.WitnessFacts Witness(bool exists, bool isPlayer, bool personPrefab, int state,
            bool captive, float distanceToHeart, int ownerKind, long recruiter, long vampire)
        {
            int asState;
            // The bool result is not needed here; only the rewritten state is passed on.
            WitnessState(state, ownerKind, recruiter, vampire, out asState);
            return SettlerRules43b.Witness(exists, isPlayer, personPrefab, asState, captive, distanceToHeart);
        }

        /// <summary>How much a sip takes. A vampire feeding on its own thrall takes the
        /// owner amount.</summary>
        public static float SipBlood(bool ownThrall, float normalSip, float ownerAmount)
        {
            // A negative owner amount is floored at 0. The normal sip is passed through as given.
            return ownThrall ? System.Math.Max(0f, ownerAmount) : normalSip;
        }

        // A player's hit is held back from a villager that is no thrall, when the attacker
        // is unknown, and from a thrall's own owner; anyone else's blade lands.
        public static bool PlayerHitBlocked(bool attackerIsPlayer, bool isThrall, long owner, long attackerPlayer)
        {
            // Non-player attackers are never held back here.
            return attackerIsPlayer && (!isThrall || attackerPlayer == 0 || attackerPlayer == owner);
        }

        /// <summary>
        /// The night a moment of game time falls in, counted from the day length.
        /// </summary>
        public static int NightIndex(double timeSeconds, double dayLengthSeconds)
        {
            // A non-positive day length or a NaN time reads as night 0.
            if (dayLengthSeconds <= 0 || double.IsNaN(timeSeconds)) return 0;
            double d = timeSeconds / dayLengthSeconds;
            int i = (int)System.Math.Floor(d);
            // the first half of a day still belongs to the night before.
            return d - i < 0.5 ? i - 1 : i;
        }

        /// <summary>
        /// One nightly sip at a mortal villager the vampire has not yet bonded. Counts at
        /// most once per game night, so standing over one villager cannot bond it in a hurry.
        /// </summary>
        public static BondResult Bond(bool isSip, bool vampire, int state, bool captive, int ownerKind, long recruiter,
            long sipper, bool hasRecord, int nights, int lastNight, int night, int bondNights, int bandNow, int cap, out int nightsAfter)
        {
            // Every early return leaves nightsAfter at the stored count, so callers can write it
            // back unchanged.
            nightsAfter = hasRecord ? nights : 0;
            if (!isSip) return BondResult.NotASip;
            if (!vampire || sipper == 0) return BondResult.NotVampire;
            // Ownership is checked before the captive and wild checks, so any thrall reports its
            // owner rather than its state.
            if (IsThrall(ownerKind, recruiter))
                return recruiter == sipper ? BondResult.OwnThrall : BondResult.OtherOwner;
            if (captive) return BondResult.Captive;
            if (state != StateWild) return BondResult.NotWild;
            int need = System.Math.Max(1, bondNights);

            // A record already at the full count is checked before the same-night rule, so a bond
            // held by a full band completes as soon as room opens, even on the same night.
            if (hasRecord && nights >= need)
                return BandHasRoom(bandNow, cap) ? BondResult.Complete : BondResult.BandFull;
            if (hasRecord && lastNight == night) return BondResult.SameNight;

            // With 3 bond nights, sips on nights one and two give Counted and the third gives
            // Complete. BandFull keeps the count at 3 for the check above.
            nightsAfter = nightsAfter + 1;
            if (nightsAfter < need) return BondResult.Counted;
            // a full band holds the bond open rather than spending it.
            return BandHasRoom(bandNow, cap) ? BondResult.Complete : BondResult.BandFull;
        }

        public static string BondToken(BondResult r)
        {
            switch (r)
            {
                case BondResult.Counted: return "$vg_thrall_bond_counted";
                case BondResult.SameNight: return "$vg_thrall_bond_same_night";
                case BondResult.Complete: return "$vg_thrall_bond_done";
                case BondResult.BandFull: return "$vg_thrall_band_full";
                case BondResult.OtherOwner: return "$vg_thrall_bond_other";
                default: return "";
            }
        }

        /// <summary>How a vampire's life changed: it stopped being a vampire, or it was
        /// embraced.</summary>
        public enum LifeChange { None, Ended, Embraced }

        public static LifeChange Detect(bool known, bool wasVampire, bool isVampire)
        {
            if (!known) return LifeChange.None;
            if (wasVampire && !isVampire) return LifeChange.Ended;
            if (!wasVampire && isVampire) return LifeChange.Embraced;
            return LifeChange.None;
        }

        /// <summary>Whose life a thrall follows: only its owner's, while that owner is a
        /// vampire. A mortal owner does not answer for it.</summary>
        public static bool FreesThralls(bool ownerIsVampire, bool torpid)
        {
            // Only whether the owner is a vampire decides the result.
            return !ownerIsVampire;
        }

        /// <summary>Ashes, diablerie and the final deaths read as ashes; anything else as a cure.</summary>
        public static string FreeReason(string archiveCause)
        {
            string c = archiveCause ?? "";
            // Matching is exact and case-sensitive, and a null or unknown cause reads as a cure.
            return c == "ashes" || c == "diablerie"
                || c == "final_death_sun" || c == "final_death_fire" || c == "final_death_behead"
                ? "ashes"
                : "cure";
        }

        /// <summary>Where a thrall goes when its owner calls it: the nearest village of
        /// its native biome with someone left in it, and failing that the nearest village
        /// with anyone in it at all. -1 when every village is empty.</summary>
        public static int JoinTarget(System.Collections.Generic.IList<Place> places, float x, float z, int biome)
        {
            int sameBiome = -1, anywhere = -1;
            float bestSame = float.MaxValue, bestAny = float.MaxValue;
            if (places == null) return -1;
            for (int i = 0; i < places.Count; i++)
            {
                Place p = places[i];
                if (!p.Peopled) continue;
                float d = SettlementServer43.Flat(p.X, p.Z, x, z);
                // The strict comparisons keep the earlier index when distances tie.
                if (d < bestAny)
                {
                    bestAny = d;
                    anywhere = i;
                }
                if (p.Biome == biome && d < bestSame)
                {
                    bestSame = d;
                    sameBiome = i;
                }
            }
            // A null list, an empty one, or one with no peopled place gives -1.
            return sameBiome >= 0 ? sameBiome : anywhere;
        }

        public sealed class Thrall
        {
            public long SettlerId;
            public long Owner;
            public bool Gone;
            public string Zdo = "";
            public int Prefab;
            public int Level = 1;
            public string Name = "";
            public float X, Z;
        }

        // Nights counted towards one vampire's bond with one villager.
        public sealed class BondRecord
        {
            public long SettlerId, Vampire;
            public int Nights, LastNight;
            public string Zdo = "";
        }

        public sealed class FreedNotice
        {
            public long Owner;
            public long SettlerId;
        }

        public sealed class Store
        {
            // Past this many bond records the oldest are dropped first: the file must not
            // grow for ever on a server that never frees a thrall.
            public const int MaxBonds = 4096;

            public readonly System.Collections.Generic.List<Thrall> Thralls = new System.Collections.Generic.List<Thrall>();
            public readonly System.Collections.Generic.List<BondRecord> Bonds = new System.Collections.Generic.List<BondRecord>();
            public readonly System.Collections.Generic.List<FreedNotice> Freed = new System.Collections.Generic.List<FreedNotice>();

            public Thrall Find(long settlerId)
            {
                // Id 0 never matches, since stored thralls with id 0 are dropped on parse.
                if (settlerId == 0) return null;
                foreach (Thrall t in Thralls) if (t.SettlerId == settlerId) return t;
                return null;
            }

            public Thrall FindByZdo(string zdo)
            {
                if (string.IsNullOrEmpty(zdo)) return null;
                foreach (Thrall t in Thralls) if (t.Zdo == zdo) return t;
                return null;
            }

            public System.Collections.Generic.List<Thrall> Of(long owner)
            {
                var r = new System.Collections.Generic.List<Thrall>();
                foreach (Thrall t in Thralls) if (t.Owner == owner) r.Add(t);
                return r;
            }

            public BondRecord Bond(long settlerId, long vampire)
            {
                foreach (BondRecord b in Bonds)
                    if (b.SettlerId == settlerId && b.Vampire == vampire) return b;
                return null;
            }

            public BondRecord SetBond(long settlerId, long vampire, string zdo, int nights, int night)
            {
                BondRecord b = Bond(settlerId, vampire);
                if (b == null)
                {
                    // Records are appended and updates do not move them, so index 0 is the
                    // earliest created, not the least recently sipped.
                    if (Bonds.Count >= MaxBonds) Bonds.RemoveAt(0);
                    b = new BondRecord { SettlerId = settlerId, Vampire = vampire };
                    Bonds.Add(b);
                }
                b.Zdo = zdo ?? "";
                b.Nights = nights;
                b.LastNight = night;
                return b;
            }

            public void ForgetBonds(long settlerId, string zdo)
            {
                // A record goes if either its settler id or its zdo matches. A zero id or an empty
                // zdo matches nothing, so it cannot wipe every record.
                Bonds.RemoveAll(b => (settlerId != 0 && b.SettlerId == settlerId)
                    || (!string.IsNullOrEmpty(zdo) && b.Zdo == zdo));
            }

            public Thrall Add(long settlerId, long owner, string zdo, int prefab, string name, int level, float x, float z)
            {
                Thrall t = Find(settlerId);
                // An existing entry for the settler is reused, which keeps one entry per settler
                // and clears any earlier Gone flag.
                if (t == null) { t = new Thrall { SettlerId = settlerId }; Thralls.Add(t); }
                t.Owner = owner;
                t.Zdo = zdo ?? "";
                t.Gone = false;
                t.Prefab = prefab;
                t.Name = name ?? "";
                // Level is floored at 1, matching Parse.
                t.Level = System.Math.Max(1, level);
                t.X = x;
                t.Z = z;
                // a new bond starts its own count: nights kept from an earlier bond
                // would otherwise confirm the next one for free
                ForgetBonds(settlerId, zdo);
                return t;
            }

            public bool IsFreed(long owner, long settlerId)
            {
                foreach (FreedNotice f in Freed)
                    if (f.Owner == owner && f.SettlerId == settlerId) return true;
                return false;
            }

            // One record per line, tab separated.
            private static string Clean(string s)
            {
                // Tabs and line breaks in free text would split a record into extra fields or
                // lines, so they become spaces.
                return (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
            }

            private static string L(long v)
            {
                return v.ToString(CultureInfo.InvariantCulture);
            }

            private static string I(int v)
            {
                return v.ToString(CultureInfo.InvariantCulture);
            }

            private static string F(float v)
            {
                // Positions keep at most two decimals, so 1.234 is saved as 1.23.
                return v.ToString("0.##", CultureInfo.InvariantCulture);
            }

            private static long PL(string s)
            {
                long v;
                // Unparsable numbers read as 0. For thralls this means the entry is dropped in
                // Parse.
                return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
            }

            private static int PI(string s)
            {
                int v;
                return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
            }

            private static float PF(string s)
            {
                float v;
                return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
            }

            public string ToText()
            {
                var sb = new StringBuilder();
                // Name is written last; the field counts checked in Parse depend on this field
                // order.
                foreach (Thrall t in Thralls)
                    sb.Append("T\t").Append(L(t.SettlerId)).Append('\t').Append(L(t.Owner)).Append('\t')
                        .Append(Clean(t.Zdo)).Append('\t').Append(t.Gone ? "1" : "0").Append('\t')
                        .Append(I(t.Prefab)).Append('\t').Append(I(t.Level)).Append('\t')
                        .Append(F(t.X)).Append('\t').Append(F(t.Z)).Append('\t').Append(Clean(t.Name)).Append('\n');
                foreach (BondRecord b in Bonds)
                    sb.Append("B\t").Append(L(b.SettlerId)).Append('\t').Append(L(b.Vampire)).Append('\t')
                        .Append(Clean(b.Zdo)).Append('\t').Append(I(b.Nights)).Append('\t').Append(I(b.LastNight)).Append('\n');
                foreach (FreedNotice f in Freed)
                    sb.Append("F\t").Append(L(f.Owner)).Append('\t').Append(L(f.SettlerId)).Append('\n');
                return sb.ToString();
            }

            public static Store Parse(string text)
            {
                var s = new Store();
                if (string.IsNullOrEmpty(text)) return s;
                // The trailing line break leaves an empty last line. It and any unknown or short
                // line are skipped.
                var lines = text.Split('\n');
                for (int k = 0; k < lines.Length; k++)
                {
                    string[] f = lines[k].TrimEnd('\r').Split('\t');
                    // Entries are not merged, so a settler listed twice keeps both entries and
                    // Find returns the first.
                    if (f[0] == "T" && f.Length >= 10)
                        s.Thralls.Add(new Thrall
                        {
                            SettlerId = PL(f[1]), Owner = PL(f[2]), Zdo = f[3], Gone = f[4] == "1",
                            Prefab = PI(f[5]), Level = System.Math.Max(1, PI(f[6])),
                            X = PF(f[7]), Z = PF(f[8]), Name = f[9],
                        });
                    else if (f[0] == "B" && f.Length >= 6)
                        s.Bonds.Add(new BondRecord
                        {
                            SettlerId = PL(f[1]), Vampire = PL(f[2]), Zdo = f[3],
                            Nights = PI(f[4]), LastNight = PI(f[5]),
                        });
                    else if (f[0] == "F" && f.Length >= 3)
                        s.Freed.Add(new FreedNotice { Owner = PL(f[1]), SettlerId = PL(f[2]) });
                }
                // entries without a settler or an owner are dropped
                s.Thralls.RemoveAll(t => t.SettlerId == 0 || t.Owner == 0);
                return s;
            }
        }
    }
}
