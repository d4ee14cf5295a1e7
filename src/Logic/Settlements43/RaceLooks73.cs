using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>
    /// A settlement's race as data: its settler and seer prefabs, outfits and look. Races of
    /// Valheim's API is held by name; where it is absent or silent the race keeps its own look:
    /// a Trenta is still green, an Alfar still pale grey. Pure rules, no Unity.
    /// </summary>
    public static class RaceLooks73
    {
        public const string TrentaSettler = "VG_SettlerTrenta";
        public const string AlfarSettler = "VG_SettlerAlfar";
        public const string HumanSeer = "VS_Seer";
        public const string DvergrSeer = "VG_SeerDvergr";
        public const string TrentaSeer = "VG_SeerTrenta";
        public const string AlfarSeer = "VG_SeerAlfar";

        /// <summary>Races of Valheim's API names.</summary>
        public const string RovTrentaVisuals = "RacesOfValheim.TrentaVisuals";
        public const string RovTrentaConfig = "RacesOfValheim.TrentaConfig";
        public const string RovAlfarVisuals = "RacesOfValheim.AlfarVisuals";
        public const string RovAlfarConfig = "RacesOfValheim.AlfarConfig";
        public const string RovResolveCrown = "ResolveCrownVisual";
        public const string RovPlaceCrown = "PlaceCrown";
        public const string RovGreyTexture = "ApplyGreyTexture";

        /// <summary>The races' own built scales.</summary>
        public const float TrentaScale = 1f;
        public const float AlfarHeight = 1.05f;
        public const float AlfarWidth = 0.92f;

        /// <summary>The prefab's own name before any "(Clone)" type suffix.</summary>
        public static string BaseName(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return "";
            }
            int cut = prefab.IndexOf('(');
            // cut > 0 keeps a name that starts with "(" whole. Trim drops a space before the
            // bracket, so "VG_SeerAlfar (1)" gives "VG_SeerAlfar".
            return (cut > 0 ? prefab.Substring(0, cut) : prefab).Trim();
        }

        public static bool IsSeerPrefab(string prefab)
        {
            string n = BaseName(prefab);
            return n.Length > 0 && Array.IndexOf(Seers, n) >= 0;
        }

        /// <summary>
        /// Case-insensitive, and a null race matches nothing, so it falls through to the human
        /// choices.
        /// </summary>
        private static bool Is(string race, string what) => string.Equals(race, what, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The settler prefab of a race: Dvergar, Trenta and Alfar their own, anyone else the
        /// plain settler.
        /// </summary>
        public static string SettlerOf(string race)
        {
            if (Is(race, SettlerLooks72.RaceDvergar))
            {
                return "VG_SettlerDvergr";
            }
            return Is(race, SettlerLooks72.RaceTrenta) ? TrentaSettler : Is(race, SettlerLooks72.RaceAlfar) ? AlfarSettler : "VS_Settler";
        }

        public static string SeerOf(string race)
        {
            if (Is(race, SettlerLooks72.RaceDvergar))
            {
                return DvergrSeer;
            }
            return Is(race, SettlerLooks72.RaceTrenta) ? TrentaSeer : Is(race, SettlerLooks72.RaceAlfar) ? AlfarSeer : HumanSeer;
        }

        /// <summary>
        /// The race of a settlement person by prefab: the race prefabs by name, the rest human.
        /// </summary>
        public static string RaceOfPrefab(string prefab)
        {
            string n = BaseName(prefab);
            // Unlike Is, these comparisons are exact and case-sensitive on the base name.
            if (n == "VG_SettlerDvergr" || n == DvergrSeer)
            {
                return SettlerLooks72.RaceDvergar;
            }
            if (n == TrentaSettler || n == TrentaSeer)
            {
                return SettlerLooks72.RaceTrenta;
            }
            if (n == AlfarSettler || n == AlfarSeer)
            {
                return SettlerLooks72.RaceAlfar;
            }
            return SettlerLooks72.RaceHuman;
        }

        /// <summary>
        /// Dvergar have their own prefabs but no overlay in Pick.
        /// </summary>
        public static bool HasRaceLook(string race) => Is(race, SettlerLooks72.RaceTrenta) || Is(race, SettlerLooks72.RaceAlfar);

        /// <summary>
        /// The outfits a settlement wears: its own pool where it has one, the game's settler
        /// outfits otherwise; a seer gets its race's single outfit.
        /// </summary>
        public static string[][] OutfitsOf(string race, bool seer)
        {
            if (seer)
            {
                // Dvergar and every other race without a seer outfit of its own get the human seer
                // outfit.
                return new[] { Is(race, SettlerLooks72.RaceTrenta) ? TrentaSeerOutfit : Is(race, SettlerLooks72.RaceAlfar) ? AlfarSeerOutfit : HumanSeerOutfit };
            }
            // These are the static arrays themselves; changing one changes it for every later
            // call.
            return Is(race, SettlerLooks72.RaceTrenta) ? TrentaOutfits : Is(race, SettlerLooks72.RaceAlfar) ? AlfarOutfits : SettlerLooks72.Outfits;
        }

        /// <summary>
        /// One person's look: the seed's own draw (SettlerLooks72.Pick) with the race laid over it:
        /// a Trenta's green skin (the given one only when it is greenish) and hair colour; an
        /// Alfar shorn and beardless with pale grey skin.
        /// rovSkin/rovHair are Races of Valheim's colours, null when they are absent or silent.
        /// </summary>
        public static SettlerLook72 Pick(long seed, string race, float[] rovSkin = null, float[] rovHair = null)
        {
            // The seed's draw comes first and the race only overwrites some fields, so humans and
            // Dvergar keep the draw unchanged.
            SettlerLook72 look = SettlerLooks72.Pick(seed);
            if (Is(race, SettlerLooks72.RaceTrenta))
            {
                // Skin uses the given colour only when it is greenish, but hair takes any valid
                // given colour.
                look.SkinColor = Colour(Greenish(rovSkin) ? rovSkin : null, TrentaSkin);
                look.HairColor = Colour(rovHair, TrentaHair);
            }
            else if (Is(race, SettlerLooks72.RaceAlfar))
            {
                // Hair and beard are cleared whatever the draw picked.
                look.Hair = "";
                look.Beard = "";
                // Alfar skin takes any valid given colour, with no greenish test.
                look.SkinColor = Colour(rovSkin, AlfarSkin);
            }
            return look;
        }

        /// <summary>
        /// A green-leaning triple: green above both red and blue.
        /// </summary>
        public static bool Greenish(float[] c) => c != null && c.Length >= 3 && c[1] > c[0] && c[1] > c[2];
        /// <summary>
        /// A colour clamped to [0,1]; null, short or non-finite falls back to a copy of the fallback.
        /// </summary>
        public static float[] Colour(float[] c, float[] fallback)
        {
            if (c == null || c.Length < 3)
            {
                // The fallback is cloned so a caller can't change the static colours; fallback
                // must not be null.
                return (float[])fallback.Clone();
            }
            float[] o = new float[3];
            for (int i = 0; i < 3; i++)
            {
                // One bad channel discards all three. Out-of-range values are clamped instead:
                // {1.2, 0.5, -0.1} becomes {1, 0.5, 0}.
                if (float.IsNaN(c[i]) || float.IsInfinity(c[i]))
                {
                    return (float[])fallback.Clone();
                }
                o[i] = Math.Max(0f, Math.Min(1f, c[i]));
            }
            return o;
        }

        /// <summary>
        /// A race's built scale; NaN or outside 0.7-1.4 falls back.
        /// </summary>
        public static float SaneScale(float s, float fallback) => float.IsNaN(s) || s < 0.7f || s > 1.4f ? fallback : s;

        /// <summary>Every item name a race settlement uses, for checking they exist.</summary>
        public static IEnumerable<string> VanillaNames()
        {
            // Names may repeat, since several outfits share items, and the list is produced lazily
            // on each enumeration.
            foreach (string[] o in TrentaOutfits)
            {
                foreach (string n in o)
                {
                    yield return n;
                }
            }
            foreach (string[] o in AlfarOutfits)
            {
                foreach (string n in o)
                {
                    yield return n;
                }
            }
            foreach (string n in HumanSeerOutfit)
            {
                yield return n;
            }
            foreach (string n in TrentaSeerOutfit)
            {
                yield return n;
            }
            foreach (string n in AlfarSeerOutfit)
            {
                yield return n;
            }
            foreach (string n in SeerWeapons)
            {
                yield return n;
            }
            foreach (string n in DvergrSeerSources)
            {
                yield return n;
            }
        }

        /// <summary>One line on which look each race uses.</summary>
        public static string WayLine(RaceLookWay73 trenta, RaceLookWay73 alfar)
        {
            // Any value other than ViaRov picks the text for the race's own look.
            return "P-VAMP-73 race villagers: Midgard and other places humans, Nidavellir Dvergar; Greenwood Trenta (" + (trenta == RaceLookWay73.ViaRov ? "Races of Valheim's crown, colours and size, by name" : "Blóðætt's own green skin and branch crown") + "), Alfheim Alfar (" + (alfar == RaceLookWay73.ViaRov ? "Races of Valheim's grey skin texture, colour and size, by name" : "Blóðætt's own pale grey skin") + "). " + AlfarEyesLimit;
        }

        /// <summary>Every seer prefab.</summary>
        public static readonly string[] Seers = { HumanSeer, DvergrSeer, TrentaSeer, AlfarSeer };

        /// <summary>
        /// The new person prefabs every client needs to know.
        /// </summary>
        public static readonly string[] NewPeople = { TrentaSettler, AlfarSettler, DvergrSeer, TrentaSeer, AlfarSeer };

        /// <summary>
        /// The seers' weapon: the plain flint knife.
        /// </summary>
        public static readonly string[] SeerWeapons = { "KnifeFlint" };

        /// <summary>The game prefabs the Dvergr seer is dressed from.</summary>
        public static readonly string[] DvergrSeerSources = { "DvergerMageSupport", "DvergerMage", "Dverger" };

        /// <summary>The Trenta's named fields in Races of Valheim.</summary>
        public static readonly string[] RovTrentaFields = { "SkinColor", "HairColor", "VisualScale", "CrownOffsetPosition", "CrownOffsetRotation", "CrownScale", "FemaleCrownOffsetPosition", "FemaleCrownScale" };

        /// <summary>The Alfar's named fields: colour and both size parts.</summary>
        public static readonly string[] RovAlfarFields = { "SkinColor", "HeightScale", "WidthScale" };

        /// <summary>Named but never called: checked so a rename shows.</summary>
        public static readonly string[] RovNeverCalled = { "ApplyCrown", "EnsureCrown", "RemoveCrown", "ApplyEyes", "ApplyScale", "ApplyHairless", "SyncSkin" };

        public static readonly string AlfarEyesLimit = "The Alfar's black almond eyes are not drawn on Alfheim's villagers: Races of Valheim builds them only for a player (AlfarVisuals.ApplyEyes and BuildEyes take a Player), and placing our own blind would risk eyes off the face.";

        /// <summary>The Trenta's own green skin and hair, also the fallback.</summary>
        public static readonly float[] TrentaSkin = { 0.55f, 0.72f, 0.42f };
        public static readonly float[] TrentaHair = { 0.3f, 0.42f, 0.18f };

        /// <summary>The Alfar's pale grey, also the fallback.</summary>
        public static readonly float[] AlfarSkin = { 0.859f, 0.878f, 0.878f };

        /// <summary>
        /// Each inner array is one whole outfit.
        /// </summary>
        public static readonly string[][] TrentaOutfits =
        {
            new[] { "ArmorRootChest", "ArmorRootLegs" },
            new[] { "ArmorRootChest", "ArmorRagsLegs" },
            new[] { "ArmorRagsChest", "ArmorRootLegs", "CapeDeerHide" },
        };

        public static readonly string[][] AlfarOutfits =
        {
            new[] { "ArmorMageChest", "ArmorMageLegs" },
            new[] { "ArmorMageChest", "ArmorMageLegs", "CapeFeather" },
        };

        public static readonly string[] HumanSeerOutfit = { "ArmorRagsChest", "ArmorRagsLegs", "CapeDeerHide", "HelmetMage" };
        public static readonly string[] TrentaSeerOutfit = { "ArmorRootChest", "ArmorRootLegs", "CapeDeerHide" };
        public static readonly string[] AlfarSeerOutfit = { "ArmorMageChest", "ArmorMageLegs", "CapeFeather" };
    }
}
