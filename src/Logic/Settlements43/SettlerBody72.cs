using System;
using System.Collections.Generic;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.HomeTowns60;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>Settler caps per settlement kind, each clamped to Min..Max.</summary>
    public sealed class SettlerCaps52_2
    {
        public const int DefaultVillage = 12;
        public const int DefaultSteading = 8;
        public const int DefaultOutpost = 4;
        /// <summary>Swamp, mountain and mistlands: a little bigger than the steading.</summary>
        public const int DefaultSwamp = 10;
        public const int DefaultMountain = 10;
        public const int DefaultMistlands = 10;
        public const int Min = 0;
        public const int Max = 30;
        /// <summary>
        /// Returns a clamped copy and leaves this instance as set. For clamps on every read anyway.
        /// </summary>
        public SettlerCaps52_2 Clamped() { return new SettlerCaps52_2 { Village = C(Village), Steading = C(Steading), Outpost = C(Outpost), Swamp = C(Swamp), Mountain = C(Mountain), Mistlands = C(Mistlands) }; }
        public int For(Build.VillageKind51 kind)
        {
            switch (kind) { case Build.VillageKind51.VsVillage: return C(Village); case Build.VillageKind51.Steading: return C(Steading); case Build.VillageKind51.Outpost: return C(Outpost); case Build.VillageKind51.SwampSettlement: return C(Swamp); case Build.VillageKind51.MountainSettlement: return C(Mountain); case Build.VillageKind51.MistlandsSettlement: return C(Mistlands); }
            // A kind without a cap here gets 0 settlers.
            return 0;
        }
        /// <summary>
        /// Example: 45 becomes 30 and -3 becomes 0.
        /// </summary>
        private static int C(int v) { return Math.Max(Min, Math.Min(Max, v)); }
        public int Village = DefaultVillage;
        public int Steading = DefaultSteading;
        public int Outpost = DefaultOutpost;
        public int Swamp = DefaultSwamp;
        public int Mountain = DefaultMountain;
        public int Mistlands = DefaultMistlands;
    }

    public sealed class SettlerSpot52_2
    {
        public float X, Y, Z, Yaw;
        public float HomeX, HomeY, HomeZ;
        /// <summary>
        /// House is -1 for a layout bed, else the build's index; Bed is the bed's prefab name.
        /// </summary>
        public int House = -1;
        public string Bed = "";
    }

    /// <summary>Pure count-and-place rules for settlers: one settler per bed, capped per kind.</summary>
    public static class SettlerBeds52_2
    {
        public const string Section = "SettlersPerBed";
        /// <summary>The prefix a hardened copy of a piece carries; a bed keeps being a bed under it.</summary>
        public const string HardenedPrefix = "VS_loc_";
        public const string KeySettled = "vg_p52_2_settled";
        public const string KeyBeds = "vg_p52_2_beds";
        public const string KeyTarget = "vg_p52_2_target";

        /// <summary>Bed recognition by prefab name.</summary>
        public static bool IsBed(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            // Only one prefix is stripped: "VS_loc_bed" is checked as "bed".
            if (prefab.StartsWith(HardenedPrefix, StringComparison.Ordinal)) prefab = prefab.Substring(HardenedPrefix.Length);
            // The ordinal piece_bed prefix test also covers piece_bed02 and any other piece_bed
            // name.
            return Array.IndexOf(BedNames, prefab) >= 0 || prefab.StartsWith("piece_bed", System.StringComparison.Ordinal);
        }

        /// <summary>Bed recognition by name, or by what the catalogue says the piece is.</summary>
        public static bool IsBed(string prefab, Catalogue cat)
        {
            if (IsBed(prefab)) return true;
            PieceInfo info;
            // A null catalogue or an unknown prefab falls back to the name test alone.
            if (cat == null || !cat.TryGet(prefab, out info)) return false;
            // Type is compared ignoring case, ComfortGroup exactly.
            return string.Equals(info.Type, "bed", StringComparison.OrdinalIgnoreCase) || info.ComfortGroup == "Bed";
        }

        /// <summary>How many of these prefabs are beds.</summary>
        public static int CountBeds(IEnumerable<string> prefabs)
        {
            int n = 0;
            if (prefabs != null) foreach (string p in prefabs) if (IsBed(p)) n++;
            return n;
        }

        /// <summary>How many beds a layout carries.</summary>
        public static int LayoutBeds(LayoutFile47 l)
        {
            int n = 0;
            if (l != null) foreach (LayoutPiece47 p in l.Pieces) if (IsBed(p.Prefab)) n++;
            return n;
        }

        /// <summary>How many beds one house build carries.</summary>
        public static int HouseBeds(HouseBuild51R b)
        {
            int n = 0;
            if (b != null) foreach (RealPiece51R p in b.Pieces) if (IsBed(p.Prefab)) n++;
            return n;
        }

        /// <summary>The head count a settlement places: one per bed, capped per kind.</summary>
        public static int Target(Build.VillageKind51 kind, int beds, SettlerCaps52_2 caps)
        {
            // Negative bed counts become 0, and null caps means the defaults: a village with 15
            // beds places 12, an outpost with 2 beds places 2.
            return Math.Max(0, Math.Min(Math.Max(0, beds), (caps ?? new SettlerCaps52_2()).For(kind)));
        }

        /// <summary>How many still need spawning.</summary>
        public static int Missing(int target, int living)
        {
            // A negative living count counts as 0: target 8 with 3 living leaves 5, with 10 living
            // leaves 0.
            return Math.Max(0, target - Math.Max(0, living));
        }

        /// <summary>One spot per bed: a house bed's settler stands at the house's main door when there is one, else at the bed; a layout bed's settler stands at the bed.</summary>
        public static List<SettlerSpot52_2> Spots(LayoutFile47 layout, IList<HouseBuild51R> builds)
        {
            // Spots come in a fixed order, house beds by build index and then layout beds. ToPlace
            // picks by position in this list, so changing the order changes which beds get filled.
            List<SettlerSpot52_2> spots = new List<SettlerSpot52_2>();
            if (builds != null)
            {
                for (int i = 0; i < builds.Count; i++)
                {
                    HouseBuild51R b = builds[i];
                    // A null build is skipped but still uses up its index, so House stays the
                    // position in builds.
                    if (b == null) continue;
                    HouseSpot51R? door = b.Roles?.MainDoor;
                    foreach (RealPiece51R p in b.Pieces)
                    {
                        if (!IsBed(p.Prefab)) continue;
                        SettlerSpot52_2 s = new SettlerSpot52_2 { House = i, Bed = p.Prefab };
                        // All beds of a house with a main door share the door as their spot.
                        if (door.HasValue)
                        {
                            HouseSpot51R d = door.Value;
                            s.X = d.X; s.Y = d.Y; s.Z = d.Z; s.Yaw = d.Yaw;
                        }
                        else
                        {
                            s.X = p.X; s.Y = p.Y; s.Z = p.Z; s.Yaw = p.Yaw;
                        }
                        // Home is the spot itself, whether door or bed.
                        s.HomeX = s.X; s.HomeY = s.Y; s.HomeZ = s.Z;
                        spots.Add(s);
                    }
                }
            }
            if (layout != null)
            {
                foreach (LayoutPiece47 p in layout.Pieces)
                {
                    if (!IsBed(p.Prefab)) continue;
                    // Yaw is the second rotation value, or 0 when fewer than two are given.
                    float yaw = p.Rot != null && p.Rot.Length > 1 ? p.Rot[1] : 0f;
                    spots.Add(new SettlerSpot52_2 { X = p.Pos[0], Y = p.Pos[1], Z = p.Pos[2], Yaw = yaw, HomeX = p.Pos[0], HomeY = p.Pos[1], HomeZ = p.Pos[2], House = -1, Bed = p.Prefab });
                }
            }
            return spots;
        }

        /// <summary>The spots still to fill, continuing after the living ones and wrapping round.</summary>
        public static List<SettlerSpot52_2> ToPlace(IList<SettlerSpot52_2> spots, int target, int living)
        {
            List<SettlerSpot52_2> place = new List<SettlerSpot52_2>();
            if (spots == null || spots.Count == 0) return place;
            // The target cannot exceed the spot count: 6 spots, target 4 and 1 living gives spots
            // 1, 2 and 3.
            int missing = Missing(Math.Min(target, spots.Count), living);
            for (int i = 0; i < missing; i++) place.Add(spots[(Math.Max(0, living) + i) % spots.Count]);
            return place;
        }

        public static readonly string[] BedNames = { "ashwood_bed", "bed", "piece_bed02" };
    }

    /// <summary>
    /// Appearance tables and the seeded pick of a settler's look, prefab and body by race.
    /// </summary>
    public static class SettlerLooks72
    {
        public const string HumanSettler = "VS_Settler";
        public const string DvergrSettler = "VG_SettlerDvergr";

        // ----------------------------------------------------------------- RACE

        public static readonly string RaceHuman = "Human";
        public static readonly string RaceDvergar = "Dvergar";
        public static readonly string RaceTrenta = "Trenta";
        public static readonly string RaceAlfar = "Alfar";

        /// <summary>Which characters carry the dvergr NPC look.</summary>
        public static readonly string[] DvergrSources = new[] { "Dverger", "DvergerMageSupport", "DvergerMage" };
        public static readonly string HumanAiDonor = "Dverger";

        /// <summary>The race of a home town's place; human when the place is not known.</summary>
        public static string RaceOfLocation(string location)
        {
            // A place without a home town definition falls back to human.
            return HomeTowns60.HomeTowns60.DefOfPlace(location)?.Race ?? RaceHuman;
        }

        /// <summary>The race of a home town's layout; human when the layout is not known.</summary>
        public static string RaceOfLayout(string layout)
        {
            return HomeTowns60.HomeTowns60.DefOfLayout(layout)?.Race ?? RaceHuman;
        }

        public static SettlerBody72 BodyOf(string race)
        {
            // Only Dvergar, in any letter case, gets the dvergr body; Trenta and Alfar use the
            // human body.
            return string.Equals(race, RaceDvergar, StringComparison.OrdinalIgnoreCase) ? SettlerBody72.Dvergr : SettlerBody72.Human;
        }

        public static string SettlerOf(string race)
        {
            return RaceLooks73.SettlerOf(race);
        }

        /// <summary>The settler prefab for a home town's place, or null when the place is not a known home town.</summary>
        public static string SettlerOfHomeTown(string location)
        {
            HomeTownDef60 d = HomeTowns60.HomeTowns60.DefOfPlace(location);
            // Null, not a human default, tells the caller that the place is not a home town.
            return d == null ? null : SettlerOf(d.Race);
        }

        public static readonly string RovLookLimit = "Greenwood (Trenta) and Alfheim (Alfar) settlers and seers are the human body with the race's look on top: Races of Valheim's own crown, grey skin texture, colours and sizes found by name where it offers them for a VisEquipment, else Blóðætt's own drawing; its player-only builders are never called.";
        /// <summary>Human settler outfits, all vanilla items.</summary>
        public static readonly string[][] Outfits = new[]
        {
            new[] { "ArmorRagsChest", "ArmorRagsLegs" },
            new[] { "ArmorLeatherChest", "ArmorLeatherLegs" },
            new[] { "ArmorRagsChest", "ArmorLeatherLegs", "CapeDeerHide" },
            new[] { "ArmorLeatherChest", "ArmorRagsLegs", "HelmetLeather" },
            new[] { "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide" },
        };

        public static readonly string[] Weapons = new[] { "AxeFlint", "Club", "SpearFlint", "KnifeFlint" };
        public static readonly string[] Shields = new[] { "ShieldWood" };

        public static readonly string[] Hairs = new[] { "Hair1", "Hair2", "Hair3", "Hair5", "Hair8", "Hair10", "Hair12", "Hair14", "Hair15", "Hair18", "Hair20" };
        /// <summary>Index 0 is no beard.</summary>
        public static readonly string[] Beards = new[] { "", "Beard1", "Beard2", "Beard3", "Beard5", "Beard6", "Beard10", "Beard12" };
        public static readonly float[][] HairColors = new[]
        {
            new[] { 0.95f, 0.85f, 0.6f },
            new[] { 0.8f, 0.7f, 0.45f },
            new[] { 0.55f, 0.4f, 0.25f },
            new[] { 0.35f, 0.25f, 0.15f },
            new[] { 0.15f, 0.12f, 0.1f },
            new[] { 0.7f, 0.35f, 0.15f },
            new[] { 0.7f, 0.7f, 0.68f },
        };
        public static readonly float[][] SkinTones = new[]
        {
            new[] { 1f, 1f, 1f },
            new[] { 0.95f, 0.9f, 0.85f },
            new[] { 0.9f, 0.8f, 0.7f },
            new[] { 0.8f, 0.68f, 0.55f },
            new[] { 0.65f, 0.52f, 0.4f },
        };

        /// <summary>The same seed always gives the same look.</summary>
        public static SettlerLook72 Pick(long seed)
        {
            // The unchecked cast keeps the bits of a negative seed, so any long is a valid seed.
            ulong h = Mix(unchecked((ulong)seed));
            // Each draw advances the state before use, and n below 1 counts as 1, which gives 0.
            // Changing a constant, Mix or the order of draws changes every existing look for the
            // same seed.
            int Next(int n) { h = Mix(h + 0x9E3779B97F4A7C15UL); return (int)(h % (ulong)(long)Math.Max(1, n)); }
            SettlerLook72 look = new SettlerLook72 { Model = Next(2), Hair = Hairs[Next(Hairs.Length)] };
            // The beard is drawn even for the Seer model, so the colour draws after it keep their
            // place in the sequence.
            int beard = Next(Beards.Length);
            // The Seer model never gets a beard.
            look.Beard = look.Model == 0 ? Beards[beard] : "";
            // The copies keep a caller's edits out of the shared colour tables.
            look.HairColor = (float[])HairColors[Next(HairColors.Length)].Clone();
            look.SkinColor = (float[])SkinTones[Next(SkinTones.Length)].Clone();
            return look;
        }

        /// <summary>Host userId * 31 + the settlement id, stable on every machine.</summary>
        public static long Seed(long userId, uint id) { return userId * 31 + id; }

        private static ulong Mix(ulong z)
        {
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        /// <summary>Every vanilla item name the looks use: outfits, weapons, shields, hair and beards.</summary>
        public static IEnumerable<string> VanillaNames()
        {
            foreach (string[] o in Outfits) foreach (string n in o) yield return n;
            foreach (string w in Weapons) yield return w;
            foreach (string s in Shields) yield return s;
            foreach (string h in Hairs) yield return h;
            // The empty no-beard entry is not an item, so it is left out.
            foreach (string b in Beards) if (b.Length > 0) yield return b;
        }
    }

    public sealed class SettlerLook72
    {
        /// <summary>0 = the Settler model, 1 = the Seer model.</summary>
        public int Model;
        public string Hair = "";
        public string Beard = "";
        public float[] HairColor = { 1f, 1f, 1f };
        public float[] SkinColor = { 1f, 1f, 1f };
    }
}
