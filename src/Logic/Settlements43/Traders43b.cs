using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>
    /// Slice 43: the trader standing at capital places. Pure model: the default stock per
    /// biome, the <c>stock</c> config format and its sanitising, and the availability rules.
    ///
    /// Format: <c>Item:Price:Stack,...</c> for sells then <c>|</c> then <c>Item:Price,...</c>
    /// for buys, e.g. <c>Honey:20:5,...|Honey:12,...</c>. Sanitising: malformed tokens,
    /// unknown item shapes and values outside 0..<see cref="MaxPrice"/> (buys 1..) or
    /// 1..<see cref="MaxStack"/> are reported and dropped; duplicates keep the last.
    /// </summary>
    public static class Traders43b
    {
        /// <summary>The trader's prefab name.</summary>
        public const string TraderPrefab = "VS_Trader";

        // ---- Defaults ---------------------------------------------------------------

        public const string DefaultMeadows =
            "Honey:20:5,Flint:10:5,DeerHide:15:5,Resin:8:10,FishRaw:25:3,Bread:60:3,MeadHealthMinor:50:1,Raspberry:6:10,QueensJam:40:2,ArrowFlint:2:20 | Wood:1,Stone:1,RawMeat:3,NeckTail:3,LeatherScraps:2,Feathers:2,Raspberry:1,Dandelion:1,Mushroom:2";

        public const string DefaultBlackForest =
            "Blueberries:6:10,MushroomYellow:15:3,CarrotSeeds:20:5,Carrot:15:3,Thistle:12:3,Copper:60:2,Tin:40:2,Bronze:90:1,TrollHide:60:1,MeadStaminaMinor:50:1,CarrotSoup:40:2,ArrowBronze:3:20 | RoundLog:2,CopperOre:6,TinOre:5,GreydwarfEye:2,BoneFragments:1,SurtlingCore:15,AncientSeed:20,TrollHide:20,Blueberries:1,Thistle:2";

        public const string DefaultPlains =
            "Barley:15:5,Flax:15:5,BarleyFlour:30:3,LinenThread:40:3,Cloudberry:8:10,Needle:15:5,LoxPelt:60:1,Tar:30:3,BlackMetal:150:1,Bread:60:3,LoxPie:80:1,FishWraps:60:2,MeadTasty:40:1,ArrowNeedle:4:20 | BlackMetalScrap:10,Needle:3,LoxPelt:15,LoxMeat:6,Barley:2,Flax:2,Cloudberry:2,Tar:5,GoblinTotem:20";

        public const string DefaultSwamp =
            "TurnipSeeds:20:5,Turnip:20:3,Ooze:10:5,Guck:15:3,Entrails:8:5,Bloodbag:20:3,ElderBark:6:10,Chain:80:1,Iron:120:1,Sausages:50:2,TurnipStew:45:2,MeadPoisonResist:60:1,ArrowIron:4:20 | IronScrap:8,WitheredBone:6,Ooze:2,Bloodbag:4,Entrails:2,Guck:3,ElderBark:1,Chain:20,Root:4";

        public const string DefaultMountain =
            "OnionSeeds:25:5,Onion:20:3,Obsidian:20:5,WolfPelt:40:2,WolfFang:25:3,FreezeGland:30:3,Silver:150:1,WolfMeatSkewer:50:2,OnionSoup:45:2,MeadFrostResist:60:1,ArrowObsidian:4:20 | SilverOre:10,Obsidian:3,WolfPelt:10,WolfFang:5,WolfMeat:4,FreezeGland:6,Crystal:15,DragonTear:50";

        public const string DefaultMistlands =
            "Sap:20:3,Softtissue:30:3,Carapace:40:3,Eitr:80:1,MushroomJotunPuffs:25:3,MushroomMagecap:25:3,RoyalJelly:30:3,BlackMarble:20:5,YggdrasilWood:10:10,MeatPlatter:90:1,MeadEitrMinor:80:1,ArrowCarapace:5:20 | Sap:5,Softtissue:6,Carapace:8,BugMeat:4,GiantBloodSack:5,Mandible:6,BlackCore:30,ScaleHide:10,YggdrasilWood:2,BlackMarble:3,MushroomJotunPuffs:4,MushroomMagecap:4,RoyalJelly:5";

        /// <summary>Sanitising bounds: prices up to 100000, stacks up to 999.</summary>
        public const int MaxPrice = 100000;

        public const int MaxStack = 999;

        /// <summary>Parse and sanitise "sells|buys" text into a stock. Malformed tokens are
        /// reported to <paramref name="errors"/> and dropped, never thrown; text after a
        /// second <c>|</c> is reported and ignored.</summary>
        public static TradeStock43 Parse(string text, List<string> errors)
        {
            // Empty or whitespace text gives an empty stock and adds nothing to errors, so the
            // caller cannot tell it apart from a blank config entry.
            TradeStock43 stock = new TradeStock43();
            if (string.IsNullOrWhiteSpace(text))
            {
                return stock;
            }

            // Only the first bar divides sells from buys. If there is no bar, the whole text is
            // sells and the buy list stays empty.
            int bar = text.IndexOf('|');
            string sellPart = bar >= 0 ? text.Substring(0, bar) : text;
            string buyPart = bar >= 0 ? text.Substring(bar + 1) : "";
            // A second bar reports the whole input text once, not a single token. Everything from
            // that bar on is dropped, so "A:1:1|B:2|C:3" keeps only the buy for B.
            if (bar >= 0 && buyPart.IndexOf('|') >= 0)
            {
                errors?.Add(text);
                buyPart = buyPart.Substring(0, buyPart.IndexOf('|'));
            }

            // Blank tokens from doubled or trailing commas are skipped without a report.
            foreach (string raw in sellPart.Split(','))
            {
                string token = raw.Trim();
                if (token.Length == 0)
                {
                    continue;
                }

                string[] parts = token.Split(':');
                int price;
                int stack;
                // A sell must be exactly Item:Price:Stack. A price of 0 is accepted, and the stack
                // must be 1..MaxStack. An extra colon makes the token malformed.
                if (parts.Length == 3 && Missions43b.IsName(parts[0].Trim()) && TryInt(parts[1], 0, MaxPrice, out price) && TryInt(parts[2], 1, MaxStack, out stack))
                {
                    string item = parts[0].Trim();
                    // Removing before adding keeps the last duplicate and moves it to the end.
                    // "Honey:20:5,Flint:10:5,Honey:30:2" ends as Flint, then Honey at 30 x2.
                    stock.Sells.RemoveAll(s => s.Item == item);
                    stock.Sells.Add(new TradeSell43 { Item = item, Price = price, Stack = stack });
                    continue;
                }

                // The reported text is the trimmed token.
                errors?.Add(token);
            }

            foreach (string raw in buyPart.Split(','))
            {
                string token = raw.Trim();
                if (token.Length == 0)
                {
                    continue;
                }

                string[] parts = token.Split(':');
                int price;
                // A buy must be exactly Item:Price, and unlike sells its price must be at least 1.
                if (parts.Length == 2 && Missions43b.IsName(parts[0].Trim()) && TryInt(parts[1], 1, MaxPrice, out price))
                {
                    string item = parts[0].Trim();
                    stock.Buys.RemoveAll(b => b.Item == item);
                    stock.Buys.Add(new TradeBuy43 { Item = item, Price = price });
                    continue;
                }

                errors?.Add(token);
            }

            return stock;
        }

        private static bool TryInt(string s, int min, int max, out int v)
        {
            // Invariant culture with NumberStyles.Integer allows surrounding spaces and a sign, so
            // "-5" fails only the range check. Values beyond int range fail parsing and are
            // reported the same way.
            return int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v >= min && v <= max;
        }

        /// <summary>World biome name to trade biome; any other biome resolves to Meadows.</summary>
        public static TradeBiome43 BiomeOf(string biome)
        {
            // The match is ordinal and case-sensitive. Null, "swamp" and any other unlisted name
            // resolve to Meadows.
            switch (biome)
            {
                case "BlackForest":
                    return TradeBiome43.BlackForest;
                case "Plains":
                    return TradeBiome43.Plains;
                case "Swamp":
                    return TradeBiome43.Swamp;
                case "Mountain":
                    return TradeBiome43.Mountain;
                case "Mistlands":
                    return TradeBiome43.Mistlands;
                default:
                    return TradeBiome43.Meadows;
            }
        }

        /// <summary>The trader is open when there is no place to gate on, or when the
        /// place's services are running.</summary>
        public static bool Open(bool hasPlace, PlaceState43 state)
        {
            // Without a place the trader is always open.
            return !hasPlace || Places43b.ServicesRunning(state);
        }

        /// <summary>Coins a trader hands over for a stack - buy price times size, capped at
        /// 1000000.</summary>
        public static int SellValue(TradeStock43 stock, string item, int stack)
        {
            // A null stock or a non-positive stack is worth nothing.
            if (stock == null || stack <= 0)
            {
                return 0;
            }

            int price = stock.BuyPrice(item);
            // The stack is not bounded here, so the product is taken in long. 100000 x 50000 =
            // 5000000000 would overflow int and is capped to 1000000 instead. 12 x 5 gives 60.
            long total = (long)price * stack;
            return (int)(total > 1000000L ? 1000000L : total);
        }

        /// <summary>Default stock per trade biome, in the order of <see cref="ConfigKeys"/>.</summary>
        public static readonly string[] Defaults =
        {
            DefaultMeadows, DefaultBlackForest, DefaultPlains, DefaultSwamp, DefaultMountain, DefaultMistlands,
        };

        /// <summary>Config keys of the per-biome stock entries.</summary>
        public static readonly string[] ConfigKeys =
        {
            "MeadowsStock", "BlackForestStock", "PlainsStock", "SwampStock", "MountainStock", "MistlandsStock",
        };
    }
}
