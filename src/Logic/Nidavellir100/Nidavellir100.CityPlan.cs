using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Nidavellir100
{
    /// <summary>
    /// One hall of the city, in city coordinates: what it is called, where it stands and how tall, and whether you
    /// walk through it (the feast hall is not on the way anywhere).
    /// </summary>
    public sealed class Hall100
    {
        public Hall100(string name, KitRect rect, float floor, float height, CityLevel100 level, bool path = true)
        { Name = name; Rect = rect; Floor = floor; Height = height; Level = level; Path = path; }
        public string Name = "";
        /// <summary>On its level, city coordinates.</summary>
        public KitRect Rect;
        public float Floor, Height;
        public CityLevel100 Level;
        /// <summary>Whether the hall is walked through.</summary>
        public bool Path = true;
        /// <summary>
        /// The hall's enterable space: its footprint from its floor up to its height, at the city's base height.
        /// </summary>
        public CityBox100 Inside => new CityBox100(Level, Rect.X0, Rect.X1, Floor + CityPlan100.Base, Floor + Height + CityPlan100.Base, Rect.Z0, Rect.Z1);
    }

    /// <summary>An X and a Z on a floor's own map (city coordinates).</summary>
    public struct Spot100
    {
        public Spot100(float x, float z) { X = x; Z = z; }
        public float X, Z;
        public bool Equals(Spot100 o) => X == o.X && Z == o.Z;
        public void Deconstruct(out float x, out float z) { x = X; z = Z; }
    }

    /// <summary>One house on the ring, city coordinates.</summary>
    public sealed class HouseHall100
    {
        public HouseHall100(string name, KitRect rect, Side ringSide, float at) { Name = name; Rect = rect; RingSide = ringSide; At = at; }
        public readonly string Name;
        public readonly KitRect Rect;
        public readonly Side RingSide;
        /// <summary>Along the wall the door is in, city coordinates.</summary>
        public readonly float At;
    }

    /// <summary>One flight of the ramp: the floor it starts from and how far it climbs.</summary>
    public struct RampPair100
    {
        public RampPair100(float from, float rise) { From = from; Rise = rise; }
        public float From, Rise;
    }

    /// <summary>The passage from one level's hall to the ramp.</summary>
    public sealed class Passage100
    {
        public Passage100(string level, KitRect rect, float floor) { Level = level; Rect = rect; Floor = floor; }
        public readonly string Level;
        public readonly KitRect Rect;
        public readonly float Floor;
    }

    /// <summary>A spot on a map with a facing and its data.</summary>
    public struct Mark100
    {
        public Mark100(float x, float z, float yaw, string data) { X = x; Z = z; Yaw = yaw; Data = data; }
        public float X, Z, Yaw;
        public string Data;
    }

    /// <summary>One cave room copied into the city's scenery, with its position and yaw.</summary>
    public struct CaveRoom100
    {
        public CaveRoom100(string name, float x, float y, float z, float yaw) { Name = name; X = x; Y = y; Z = z; Yaw = yaw; }
        public string Name;
        public float X, Y, Z, Yaw;
    }

    /// <summary>One light source the plan places of its own.</summary>
    public struct Glow100
    {
        public Glow100(string name, float x, float y, float z, float range, float intensity)
        { Name = name; X = x; Y = y; Z = z; Range = range; Intensity = intensity; }
        public string Name;
        public float X, Y, Z, Range, Intensity;
    }

    /// <summary>
    /// The plan of the place, as code, and the city as data for the checks that keep it apart from the world above:
    /// its halls, its lights and its keep-out boxes.
    /// </summary>
    public static class CityPlan100
    {
        /// <summary>The height the city's local y is measured from.</summary>
        public const float Base = 4000f;
        /// <summary>The height of the great gate's room.</summary>
        public const float GateHeight = 14f;
        /// <summary>The height of the market hall.</summary>
        public const float MarketHeight = 12f;
        /// <summary>The ancestors' hall's height.</summary>
        public const float AncestorsHeight = 14f;
        /// <summary>The height of the living halls and the houses.</summary>
        public const float LivingHeight = 8f;
        /// <summary>The forge's height.</summary>
        public const float ForgeHeight = 18f;
        /// <summary>The floor slab above each hall, metres.</summary>
        public const float Slab = 1f;
        /// <summary>Every gateway between halls: four metres wide and four tall.</summary>
        public const float DoorW = 4f, DoorH = 4f;
        /// <summary>The great gate's inner doors, five metres wide.</summary>
        public const float BondedDoorW = 5f;
        /// <summary>The ring's feast-hall door.</summary>
        public const float FeastDoorAt = -12f;
        /// <summary>The stairs' outside radius, metres.</summary>
        public const float StairRadius = 5f;
        /// <summary>Half a flight's shaft, metres.</summary>
        public const float ShaftHalf = 8f;
        /// <summary>Half a flight's free width, metres.</summary>
        public const float RailHalf = 7f;
        /// <summary>The clearance around the well in the market floor's middle.</summary>
        public const float WellClear = 9f;
        /// <summary>The top of the ramp.</summary>
        public const float RampTop = 106f;
        /// <summary>The x where the ramp cavern begins and every level's passage ends.</summary>
        public const float RampWestX = 28f;
        /// <summary>Half a passage's width.</summary>
        public const float PassageHalf = 2f;
        public const float FlightX = 32f;
        public const float LaneA = -2f, LaneB = 2f;
        public const float LakeDoorX = -16f;
        /// <summary>Where the boat is placed at the lake.</summary>
        public const float BoatX = -48f, BoatZ = 40f, BoatYaw = 0f;

        /// <summary>Each level's floor height, local y.</summary>
        public static float GateY => 100f;
        public static float MarketY => 78f;
        public static float LivingY => 56f;
        public static float ForgeY => 30f;
        public static float WaterY => 26f;

        // --- The halls (city coordinates) ---

        /// <summary>The great gate's room.</summary>
        public static readonly KitRect GateHall = new KitRect(-20f, -12f, 20f, 12f);
        /// <summary>The market floor.</summary>
        public static readonly KitRect Market = new KitRect(-26f, -16f, 22f, 16f);
        /// <summary>The ancestors' hall.</summary>
        public static KitRect Ancestors => new KitRect(City100.AncestorsBox.X0, City100.AncestorsBox.Z0, City100.AncestorsBox.X1, City100.AncestorsBox.Z1);
        /// <summary>The living halls' ring.</summary>
        public static readonly KitRect Ring = new KitRect(-24f, -16f, 24f, 16f);
        /// <summary>The forge.</summary>
        public static readonly KitRect Forge = new KitRect(-20f, -16f, 20f, 16f);

        /// <summary>The houses: six of them around the ring, each with its door in one of the ring's walls.</summary>
        public static readonly HouseHall100[] Houses =
        {
            // RingSide: the side of the ring the door is in.
            new HouseHall100("house1", new KitRect(-24f, 16f, -8f, 28f), Side.PlusZ, -16f),
            new HouseHall100("house2", new KitRect(-8f, 16f, 8f, 28f), Side.PlusZ, 0f),
            new HouseHall100("house3", new KitRect(8f, 16f, 24f, 28f), Side.PlusZ, 16f),
            new HouseHall100("house4", new KitRect(-36f, 0f, -24f, 16f), Side.MinusX, 8f),
            new HouseHall100("house5", new KitRect(-36f, -16f, -24f, 0f), Side.MinusX, -8f),
            new HouseHall100("house6", new KitRect(0f, -28f, 16f, -16f), Side.MinusZ, 8f),
        };

        /// <summary>The feast hall.</summary>
        public static readonly KitRect Feast = new KitRect(-24f, -32f, 0f, -16f);

        /// <summary>The well in the market floor's middle.</summary>
        public static readonly KitRect Well = new KitRect(-6f, -6f, 6f, 6f);

        /// <summary>The cavern the ramp climbs through.</summary>
        public static readonly KitRect RampCavern = new KitRect(28f, -6f, 62f, 6f);

        /// <summary>The deck at the lake.</summary>
        public static readonly KitRect Pier = new KitRect(-40f, 26f, -34f, 38f);

        /// <summary>The lake passage.</summary>
        public static readonly KitRect LakePassage = new KitRect(-20f, 16f, -12f, 22f);

        /// <summary>Fishing spots around the lake's wharf.</summary>
        public static readonly Spot100[] FishSpots = { new Spot100(-24f, 46f), new Spot100(-52f, 52f), new Spot100(-28f, 32f), new Spot100(-18f, 54f) };

        /// <summary>The cave rooms copied into the city's scenery, in city coordinates.</summary>
        public static readonly CaveRoom100[] CaveRooms =
        {
            new CaveRoom100("cave_new_sloperoom01", 45f, 44f, 22f, 90f),
            new CaveRoom100("cave_new_sloperoom02", 45f, 66f, 22f, 90f),
            new CaveRoom100("cave_new_sloperoom03", 45f, 88f, 22f, 90f),
            new CaveRoom100("cave_new_deeproom_middle", -44f, 84f, 40f, 0f),
            new CaveRoom100("cave_dome_middle", 40f, 84f, -40f, 0f),
            new CaveRoom100("cave_new_crossroads01", -40f, 84f, -40f, 0f),
            new CaveRoom100("cave_new_corridor01", 0f, 84f, 46f, 90f),
            new CaveRoom100("cave_new_crossroads02", -48f, 60f, 46f, 0f),
            new CaveRoom100("cave_new_icecorridor01", 44f, 36f, -40f, 0f),
            new CaveRoom100("cave_new_endcap02", -44f, 36f, -40f, 180f),
        };

        /// <summary>The ramp's flights, from the forge up to the gate.</summary>
        public static IEnumerable<RampPair100> RampPairs()
        {
            // The flights rise 26, 22 and 22 m in turn, each starting where the one before ends.
            yield return new RampPair100(ForgeY, LivingY - ForgeY);
            yield return new RampPair100(LivingY, MarketY - LivingY);
            yield return new RampPair100(MarketY, GateY - MarketY);
        }

        /// <summary>Each level's passage from its hall's east side to the ramp.</summary>
        public static IEnumerable<Passage100> Passages()
        {
            // Each passage is 4 m wide (z -2 to 2) and runs from its hall's east side to
            // RampWestX: 20 to 28 for the gate hall and the forge, 22 to 28 for the market, 24 to
            // 28 for the ring.
            yield return new Passage100("gatehall", new KitRect(GateHall.X1, -2f, RampWestX, 2f), GateY);
            yield return new Passage100("market", new KitRect(Market.X1, -2f, RampWestX, 2f), MarketY);
            yield return new Passage100("living", new KitRect(Ring.X1, -2f, RampWestX, 2f), LivingY);
            yield return new Passage100("forge", new KitRect(Forge.X1, -2f, RampWestX, 2f), ForgeY);
        }

        /// <summary>The lake's water, footprint.</summary>
        public static KitRect Water => new KitRect(City100.LakeWater.X0, City100.LakeWater.Z0, City100.LakeWater.X1, City100.LakeWater.Z1);
        /// <summary>The lake's bed, local y.</summary>
        public static float BedY => City100.LakeWater.Y0 - Base;
        public static float LakeTopY => BedY + 20f;
        /// <summary>The quay along the water's south edge.</summary>
        public static KitRect Quay => new KitRect(Water.X0, City100.LakeBox.Z0, Water.X1, Water.Z0);
        public static float QuayY => WaterY + 1f;
        public static float FishY => WaterY - 3f;

        /// <summary>The lights the plan places of its own: the forge's glow and the ramp's turns, landings and foot, and the lake stair.</summary>
        public static List<Glow100> Glows()
        {
            var glows = new List<Glow100> { new Glow100("forge-glow", 0f, ForgeY + 1.5f, 0f, 48f, 2.5f) };
            foreach (RampPair100 pair in RampPairs())
            {
                float from = pair.From, rise = pair.Rise, half = rise / 2f;
                // For the forge flight the turn light stands at x 32 + 26 + 1 = 59, y 30 + 13 +
                // 2.5 = 45.5. The names use the truncated floor heights, as in ramp-turn-30 and
                // ramp-landing-56.
                glows.Add(new Glow100("ramp-turn-" + ((int)from).ToString(), FlightX + rise + 1f, from + half + 2.5f, 0f, 12f, 1.2f));
                glows.Add(new Glow100("ramp-landing-" + ((int)(from + rise)).ToString(), 31f, from + rise + 2.5f, 0f, 12f, 1.2f));
            }
            glows.Add(new Glow100("ramp-foot", 31f, ForgeY + 2.5f, 0f, 12f, 1.2f));
            // It hangs in the middle of the lake passage, z 19, four metres above the quay at
            // local y 31.
            glows.Add(new Glow100("lake-stair", LakeDoorX, QuayY + 4f, (LakePassage.Z0 + LakePassage.Z1) / 2f, 12f, 1.2f));
            return glows;
        }

        /// <summary>Every hall of the city: the named halls, the houses and the passages.</summary>
        public static List<Hall100> Halls()
        {
            var halls = new List<Hall100>
            {
                new Hall100("gatehall", GateHall, GateY, GateHeight, CityLevel100.GateHall),
                new Hall100("market", Market, MarketY, MarketHeight, CityLevel100.Market),
                new Hall100("ancestors", Ancestors, MarketY, AncestorsHeight, CityLevel100.Market),
                new Hall100("ring", Ring, LivingY, LivingHeight, CityLevel100.LivingHalls),
                new Hall100("feast", Feast, LivingY, LivingHeight, CityLevel100.LivingHalls, false),
                new Hall100("forge", Forge, ForgeY, ForgeHeight, CityLevel100.ForgeDeep),
                new Hall100("quay", Quay, QuayY, LakeTopY - QuayY, CityLevel100.Lake),
                new Hall100("lake", Water, BedY, LakeTopY - BedY, CityLevel100.Lake, false),
                new Hall100("lake-passage", LakePassage, QuayY, LivingHeight, CityLevel100.ForgeDeep, false),
                new Hall100("ramp", RampCavern, ForgeY, RampTop - ForgeY, CityLevel100.ForgeDeep, false),
            };
            foreach (HouseHall100 house in Houses)
                halls.Add(new Hall100(house.Name, house.Rect, LivingY, LivingHeight, CityLevel100.LivingHalls, false));
            foreach (Passage100 passage in Passages())
                halls.Add(new Hall100("passage-" + passage.Level, passage.Rect, passage.Floor, 4f,
                    City100.LevelAtLocal(passage.Rect.CentreX, passage.Floor + Base + 0.5f, 0f), false));
            return halls;
        }

        /// <summary>The keep-out boxes: every hall's inside, the shaft between the forge and the gate, and the mine's boxes, each grown by a metre.</summary>
        public static List<CityBox100> KeepOut()
        {
            // Each hall's box is grown by a metre on every side.
            List<CityBox100> boxes = Halls().Select(h => Grow(h.Inside, 1f)).ToList();
            // The shaft box spans x and z -8 to 8 (ShaftHalf) from the forge floor to the gate
            // room's top, local 30 to 114, and belongs to no level. Once grown it is -9 to 9 by
            // 4029 to 4115.
            boxes.Add(Grow(new CityBox100(CityLevel100.None, -8f, 8f, ForgeY + Base, GateY + GateHeight + Base, -8f, 8f), 1f));
            foreach (CityBox100 box in MinePlan100.Boxes())
                boxes.Add(Grow(box, 1f));
            return boxes;
        }

        /// <summary>A box grown by a margin on every side.</summary>
        public static CityBox100 Grow(CityBox100 b, float m)
        {
            // A negative margin shrinks the box; nothing keeps X0 below X1 afterwards.
            return new CityBox100(b.Level, b.X0 - m, b.X1 + m, b.Y0 - m, b.Y1 + m, b.Z0 - m, b.Z1 + m);
        }
    }

    /// <summary>
    /// The cave pieces in the city's scenery: what a copied prefab is stripped of, and whether a copied room fits.
    /// </summary>
    public static class CaveRooms100
    {
        // --- The components that make a prefab a living part rather than scenery ---
        public static readonly string[] StripComponents =
        {
            "ZNetView", "SnapToGround", "CreatureSpawner", "SpawnArea", "Pickable", "PickableItem", "Container",
            "Destructible", "MineRock", "MineRock5", "OfferingBowl", "RandomSpawn", "Light", "EnvZone", "LocationProxy",
            "Teleport", "ItemDrop", "Character", "MusicVolume", "Beehive", "Fireplace", "Door", "Vegvisir", "RuneStone",
        };

        /// <summary>The same by name.</summary>
        public static readonly string[] StripNames =
        {
            "Spawner_", "TreasureChest", "IceCaveWall", "Pickable_", "MineRock", "caverock_ice_stalagmite_destructible",
        };

        /// <summary>What a prefab is stripped of, named for the player's notice; null when nothing.</summary>
        public static string Strip(string objectName, IEnumerable<string> componentTypes)
        {
            // A null component list counts as empty; null and empty names are dropped.
            var live = componentTypes == null ? new List<string>() : componentTypes.Where(c => !string.IsNullOrEmpty(c)).ToList();
            // Components are checked before names, so the first matching component in the given
            // order decides the message.
            foreach (string c in live)
                if (Array.IndexOf(StripComponents, c) >= 0)
                    return c == "SnapToGround" ? "snaps to the ground" : c == "Light" ? "a light" : "live part " + c;
            string name = objectName ?? "";
            foreach (string n in StripNames)
                if (name.StartsWith(n, StringComparison.OrdinalIgnoreCase))
                    return "a " + n.TrimEnd('_') + " object";
            // A doorway marker has nothing but a Transform and a RoomConnection.
            if (live.Contains("RoomConnection")
                && live.All(c => c == "RoomConnection" || c == "Transform"))
                return "a doorway marker";
            // Null means the prefab keeps everything.
            return null;
        }

        /// <summary>
        /// Whether a copy's bounds (its size, turned by its yaw) fit: a multiple of 90 degrees, a size on every side,
        /// inside the footprint and the city's height band, and clear of every keep-out box.
        /// </summary>
        public static bool Fits(CaveRoom100 room, float sx, float sy, float sz, IList<CityBox100> keepOut, out string why)
        {
            why = null;
            // C#'s % keeps the sign of the left side, so the angle is folded twice into 0 to 360.
            // For example -450 gives -90, then 270.
            float yaw = (room.Yaw % 360f + 360f) % 360f;
            if (Math.Abs(yaw % 90f) > 0.01f)
            {
                why = "turned " + yaw.ToString() + "°, not a multiple of 90";
                return false;
            }
            // Written as !(> 0) so that a NaN size is turned away along with zero and negative
            // sizes.
            if (!(sx > 0f) || !(sy > 0f) || !(sz > 0f))
            {
                why = "no size";
                return false;
            }
            // At 90 or 270 degrees the room's x and z sizes swap. With sx 10 and sz 20 at yaw 90,
            // halfX is 10 and halfZ is 5; at 0 or 180 they stay as given.
            bool sideways = Math.Abs(yaw - 90f) < 0.01f || Math.Abs(yaw - 270f) < 0.01f;
            float halfX = (sideways ? sz : sx) / 2f;
            float halfZ = (sideways ? sx : sz) / 2f;
            float halfY = sy / 2f;
            // The room's Y is local, but the keep-out boxes are in world height (each hall's
            // Inside adds Base), so the bounds are lifted by Base before any test.
            float y = room.Y + CityPlan100.Base;
            float x0 = room.X - halfX, x1 = room.X + halfX;
            float y0 = y - halfY, y1 = y + halfY;
            float z0 = room.Z - halfZ, z1 = room.Z + halfZ;
            // The footprint is 128 m square, centred on the city's origin; the height band runs
            // from Base to 130 m above it.
            if (x0 < -64f || x1 > 64f || z0 < -64f || z1 > 64f)
            {
                why = "reaches past the footprint";
                return false;
            }
            if (y0 < CityPlan100.Base || y1 > CityPlan100.Base + 130f)
            {
                why = "reaches past the city's height band";
                return false;
            }
            // A null keep-out list means no box checks at all.
            foreach (CityBox100 box in keepOut ?? new List<CityBox100>())
            {
                // Strict comparisons, so a room whose face only touches a box's face is not
                // counted as cutting in. The boxes from KeepOut are already grown by a metre, so
                // such a room still keeps a metre from the hall itself.
                if (x0 < box.X1 && x1 > box.X0 && y0 < box.Y1 && y1 > box.Y0 && z0 < box.Z1 && z1 > box.Z0)
                {
                    why = "cuts into a hall";
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// The lake under the forge: what spawns into its water.
    /// </summary>
    public static class Lake100
    {
        public const int DefaultFish = 6;
        public const float DefaultFishSeconds = 120f, DefaultBoatSeconds = 300f;
        public const string BoatPrefab = "Karve", FishPrefab = "Fish4_cave";

        /// <summary>A boat while the town owns none and it has been missing long enough.</summary>
        public static bool PlaceBoat(int townBoats, float secondsMissing, float delay)
        {
            // Any non-zero count blocks the boat, negative counts included.
            if (townBoats != 0) return false;
            return secondsMissing >= delay;
        }

        /// <summary>
        /// How many fish to set going this pass: one, while someone is inside, there is room for more and the
        /// interval has passed.
        /// </summary>
        public static int FishToAdd(int alive, int max, float secondsSinceLast, float interval, bool someoneInside)
        {
            // A max of zero or less turns the fish off entirely.
            if (!someoneInside || max <= 0 || alive >= max) return 0;
            // Written as !(>=) so a NaN since-last time never adds a fish. At most one fish is
            // added per pass, however far behind the count is.
            if (!(secondsSinceLast >= interval)) return 0;
            return 1;
        }

        /// <summary>
        /// The n-th fishing spot, wrapping around the list.
        /// </summary>
        public static Spot100 FishSpot(int n)
        {
            Spot100[] spots = CityPlan100.FishSpots;
            // Two moduli make negative n wrap from the end: with four spots, n = -1 gives ((-1 %
            // 4) + 4) % 4 = 3. An empty spot array would divide by zero.
            return spots[((n % spots.Length) + spots.Length) % spots.Length];
        }

        /// <summary>Whether x, y, z is in the lake's water.</summary>
        public static bool InWater(float x, float y, float z)
        {
            CityBox100 w = City100.LakeWater;
            // y is local and the water box is in world height, so Base is added first. All six
            // bounds are inclusive.
            float wy = y + CityPlan100.Base;
            return x >= w.X0 && x <= w.X1 && z >= w.Z0 && z <= w.Z1
                && wy >= w.Y0 && wy <= w.Y1;
        }
    }

    /// <summary>
    /// The halls' lights: a grid of sources over a footprint.
    /// </summary>
    public static class Lights100
    {
        /// <summary>A source every 10 m, each reaching 8.5 m.</summary>
        public const float Spacing = 10f, Reach = 8.5f;
        /// <summary>The most lights one level may come to.</summary>
        public const int MaxPerLevel = 30;

        /// <summary>The grid a footprint is covered by: the sources' positions, each in the middle of its cell (city coordinates).</summary>
        public static List<Spot100> Grid(KitRect inside)
        {
            var lights = new List<Spot100>();
            float width = inside.X1 - inside.X0, depth = inside.Z1 - inside.Z0;
            // The 0.001 keeps an exact multiple from gaining a column: 40 m gives 4 columns, while
            // 48 m gives ceil(4.799) = 5 columns 9.6 m apart. Max(1, ...) still yields one light
            // for a zero or negative width.
            int cols = Math.Max(1, (int)Math.Ceiling(width / Spacing - 0.001f));
            int rows = Math.Max(1, (int)Math.Ceiling(depth / Spacing - 0.001f));
            // Cells are at most about Spacing on a side, so no point is farther than about 7.07 m
            // (half a 10 m cell's diagonal) from its source, inside Reach. The market, 48 by 32 m,
            // gets 5 by 4 = 20 sources.
            for (int i = 0; i < cols; i++)
                for (int j = 0; j < rows; j++)
                    lights.Add(new Spot100(inside.X0 + (i + 0.5f) * width / cols, inside.Z0 + (j + 0.5f) * depth / rows));
            return lights;
        }

        /// <summary>The distance to the nearest source, city coordinates.</summary>
        public static float Nearest(float x, float z, IEnumerable<Spot100> lights)
        {
            // An empty list yields positive infinity, never zero.
            float best = float.PositiveInfinity;
            foreach (Spot100 l in lights)
            {
                float dx = l.X - x, dz = l.Z - z;
                best = Math.Min(best, (float)Math.Sqrt(dx * dx + dz * dz));
            }
            return best;
        }
    }

    /// <summary>One gateway read out of a saved layout: the spot's place and facing, in the layout's own coordinates.</summary>
    public sealed class CityMark100
    {
        public float X, Y, Z, Yaw;
        /// <summary>The landing spot: a metre along the gateway's facing and a metre below it.</summary>
        public void Landing(out float x, out float y, out float z)
        {
            // Yaw is in degrees. Sine goes to x and cosine to z, so yaw 0 steps toward +Z and yaw
            // 90 toward +X. The gate markers at 180 land a metre toward -Z, the side the face
            // looks to.
            double r = Yaw * Math.PI / 180.0;
            x = X + (float)Math.Sin(r);
            y = Y - 1f;
            z = Z + (float)Math.Cos(r);
        }
        /// <summary>The marker's data.</summary>
        public string Data = "";
    }

    /// <summary>
    /// The layouts the city is made of, placed by the kit from the catalogue, and the reading of their gateway markers.
    /// </summary>
    public static class Layouts100
    {
        /// <summary>The marker type gateways are saved under.</summary>
        public const string Marker = "gateway";

        public const string HeadLeft = "blackmarble_head_big01";
        public const string HeadRight = "blackmarble_head_big02";
        public const float LedgeTop = 1f;
        public const float FaceZ = 5f;
        public const float FaceHalfWidth = 11f;
        public const float FaceHeight = 20f;
        public const float DoorWidth = 4f;
        public const float DoorHeight = 6f;
        public const float RecessZ = 6f;
        public const float GuardX = 2.5f;
        public const float GuardZ = 1f;
        public const float FrontWallZ = -9f;
        public const float LedgeWallHeight = 2f;
        public const float ColumnX = 4f;
        public const float ColumnHeight = 8f;
        public const float GateRadius = 16f;
        public const float HallHalfX = 20f;
        public const float HallHalfZ = 12f;
        public const float PlatformHalf = 4f;

        /// <summary>The great gate's front in the mountainside: ledge, face with its door, ledge walls, steps, columns with the bronze heads, lanterns, and the gate and guard markers.</summary>
        public static LayoutFile47 Gate(Catalogue cat)
        {
            var kit = new Kit(cat, null);
            KitMaterial marble = KitMaterials.BlackMarble;

            kit.Part = "ledge";
            kit.Floor(new KitRect(-12f, -10f, 12f, 8f), LedgeTop, marble, null);

            kit.Part = "face";
            kit.Wall(new PieceVec(-FaceHalfWidth, LedgeTop, FaceZ), new PieceVec(FaceHalfWidth, LedgeTop, FaceZ), FaceHeight, marble,
                new[] { WallOpening.Doorway(FaceHalfWidth, DoorWidth, DoorHeight, 0f) });
            // The recess wall stands a metre behind the face (z 6 against 5) and spans exactly
            // DoorWidth, closing the back of the doorway up to DoorHeight.
            kit.Wall(new PieceVec(DoorWidth / 2f, LedgeTop, RecessZ), new PieceVec(-DoorWidth / 2f, LedgeTop, RecessZ), DoorHeight, marble,
                Array.Empty<WallOpening>());

            kit.Part = "ledge-wall";
            // The opening is as tall as this 2 m wall, so the front gap has nothing over it.
            kit.Wall(new PieceVec(-FaceHalfWidth, LedgeTop, FrontWallZ), new PieceVec(FaceHalfWidth, LedgeTop, FrontWallZ), LedgeWallHeight, marble,
                new[] { WallOpening.Doorway(FaceHalfWidth, DoorWidth, LedgeWallHeight, 0f) });
            // The two side walls run from the front wall at z -9 back to the face at z 5, closing
            // the ledge on both sides.
            kit.Wall(new PieceVec(FaceHalfWidth, LedgeTop, FrontWallZ), new PieceVec(FaceHalfWidth, LedgeTop, FaceZ), LedgeWallHeight, marble,
                Array.Empty<WallOpening>());
            kit.Wall(new PieceVec(-FaceHalfWidth, LedgeTop, FaceZ), new PieceVec(-FaceHalfWidth, LedgeTop, FrontWallZ), LedgeWallHeight, marble,
                Array.Empty<WallOpening>());

            kit.Part = "steps";
            // Each stair runs from the ground at z -12 up to LedgeTop at z -10, the ledge floor's
            // front edge.
            kit.Stair(new PieceVec(-1f, 0f, -12f), new PieceVec(-1f, LedgeTop, -10f), marble, false);
            kit.Stair(new PieceVec(1f, 0f, -12f), new PieceVec(1f, LedgeTop, -10f), marble, false);

            kit.Part = "columns";
            // The column is pushed back by its own catalogue depth so that its bounds' far side
            // ends at z 4.5, half a metre in front of the face at FaceZ. A depth of 1 would put it
            // at z 3.5.
            float front = 4.5f;
            float depth = cat.Get("blackmarble_column_2").Bounds.Max.Z;
            float columnZ = front - depth;
            kit.Pillar(new PieceVec(-ColumnX, LedgeTop, columnZ), ColumnHeight, "blackmarble_column_2", "post");
            kit.Pillar(new PieceVec(ColumnX, LedgeTop, columnZ), ColumnHeight, "blackmarble_column_2", "post");
            // The heads sit on the column tops, LedgeTop + ColumnHeight = 9 m up.
            kit.Marker(Marker, new PieceVec(-ColumnX, LedgeTop + ColumnHeight, columnZ), 180f, "deco:" + HeadLeft);
            kit.Marker(Marker, new PieceVec(ColumnX, LedgeTop + ColumnHeight, columnZ), 180f, "deco:" + HeadRight);

            kit.Part = "lights";
            kit.Prop("piece_dvergr_lantern_pole", new PieceVec(-4f, LedgeTop, -7f), 0f, "prop");
            kit.Prop("piece_dvergr_lantern_pole", new PieceVec(4f, LedgeTop, -7f), 0f, "prop");
            kit.Prop("piece_dvergr_lantern_pole", new PieceVec(-8f, LedgeTop, 1f), 0f, "prop");
            kit.Prop("piece_dvergr_lantern_pole", new PieceVec(8f, LedgeTop, 1f), 0f, "prop");

            kit.Marker(Marker, new PieceVec(0f, 2.5f, FaceZ), 180f, "gate-out");
            kit.Marker(Marker, new PieceVec(-GuardX, LedgeTop, GuardZ), 180f, "guard:gate-1");
            kit.Marker(Marker, new PieceVec(GuardX, LedgeTop, GuardZ), 180f, "guard:gate-2");

            var layout = new LayoutFile47 { Name = "nidavellir-gate", Kind = "addition", Biome = "Mountain", Radius = GateRadius, Ground = "flat" };
            kit.Result.WriteTo(layout);
            // Every piece is marked no-collapse, after WriteTo has filled the pieces in.
            foreach (LayoutPiece47 piece in layout.Pieces)
                piece.NoCollapse = true;
            layout.Notes.Add("P-VAMP-100 stage 1 (N9 A, N28 A): the Great Gate's front in a mountainside next to the Black Forest; the location VG_Nidavellir_Gate (new worlds only). Location frame: y 0 = the levelled ground at the centre; the face looks toward -Z, the mountain is behind at +Z. Every piece is placed by the kit from the catalogue; the whole front is plain scenery in the game (no network object, no wear, cannot be removed), so the collapse rule does not apply to it.");
            layout.Notes.Add("Gateway markers: gate-out = the outside door (a copy of the vanilla Dvergr mine entrance's door, Mistlands_DvergrTownEntrance1); deco:<prefab> = a decoration the game places by name with its measured bottom on the marker (the two big bronze heads, blackmarble_head_big01 and 02: not in the piece catalogue, so the layout checks cannot see them).");
            layout.Notes.Add("Drafts for Robin's house review (vg photo layout nidavellir-gate): the look, the sizes and the heads.");
            layout.Notes.Add("Stage 3 (N13 A): guard:gate-1/2 = the two gate guards' posts on the ledge (network objects the server makes; posts never empty).");
            return layout;
        }

        /// <summary>The city's layout.</summary>
        public static LayoutFile47 City(Catalogue cat)
        {
            return CityLayouts100.GateHall(cat);
        }

        /// <summary>The gateways of a layout by their data, first one of each; decorations left out.</summary>
        public static Dictionary<string, CityMark100> Marks(LayoutFile47 l)
        {
            // Ordinal keys, so data differing only in case are separate gateways.
            var marks = new Dictionary<string, CityMark100>(StringComparer.Ordinal);
            if (l == null) return marks;
            foreach (LayoutMarker47 m in l.Markers)
            {
                // Only the first marker with a given data is kept; later duplicates, other marker
                // types, empty data and decorations are skipped.
                if (m.Type != Marker || string.IsNullOrEmpty(m.Data) || m.Data.StartsWith("deco:", StringComparison.Ordinal) || marks.ContainsKey(m.Data))
                    continue;
                marks[m.Data] = new CityMark100
                {
                    Data = m.Data,
                    X = m.Pos[0],
                    Y = m.Pos[1],
                    Z = m.Pos[2],
                    Yaw = m.Rot != null && m.Rot.Length > 1 ? m.Rot[1] : 0f,
                };
            }
            return marks;
        }

        /// <summary>The decoration markers of a layout.</summary>
        public static List<LayoutMarker47> Decos(LayoutFile47 l)
        {
            if (l == null) return new List<LayoutMarker47>();
            return l.Markers.Where(m => m.Type == Marker && m.Data != null && m.Data.StartsWith("deco:", StringComparison.Ordinal)).ToList();
        }

        /// <summary>The prefab a decoration marker names, or null.</summary>
        public static string DecoPrefab(LayoutMarker47 m)
        {
            if (m == null || m.Data == null || !m.Data.StartsWith("deco:", StringComparison.Ordinal))
                return null;
            // Data of exactly "deco:" gives an empty name, not null.
            return m.Data.Substring("deco:".Length);
        }
    }
}
