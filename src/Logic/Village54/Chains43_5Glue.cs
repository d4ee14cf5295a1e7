using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic.Village54
{
    /// <summary>One row of the tribute plan (v0.56.4): SOME of one held item, for one good.</summary>
    public sealed class ChainTake54_6
    {
        public string Item = "";
        public string Good = "";
        public int Count;
    }

    /// <summary>Phase 5b (v0.54.6): the play-facing consequences of the chains - which held
    /// items feed which delivery, how much of a man's haul goes to the chains, whether an
    /// archer's bow drops on death, and whether a place runs its chains at all.</summary>
    public static class Glue54_6
    {
        /// <summary>The shipped item list: each watched item and the delivery it feeds.</summary>
        public const string DefaultChainItems = "Wood:wood,FineWood:wood,RoundLog:wood," +
            "CopperOre:ore,TinOre:ore,IronScrap:ore,IronOre:ore,SilverOre:ore," +
            "Barley:grain,Honey:honey,RawMeat:meat,DeerMeat:meat,NeckTail:meat,WolfMeat:meat," +
            "LoxMeat:meat,FishRaw:meat,DeerHide:hides,TrollHide:hides,WolfPelt:hides,LoxPelt:hides,LeatherScraps:hides";

        public const string TokChainDelivered = "$vg_l546_msg_chain";

        /// <summary>
        /// Built once from the shipped list at type load.
        /// </summary>
        public static readonly List<KeyValuePair<string, string>> ChainItems = ParseItems(DefaultChainItems);

        /// <summary>The names of the watched items only.</summary>
        public static IEnumerable<string> ChainItemNames
        {
            get { return ChainItems.Select(kv => kv.Key); }
        }

        public static List<KeyValuePair<string, string>> ParseItems(string text)
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (string tok in (text ?? "").Split(','))
            {
                string[] kv = tok.Split(':');
                // A token without exactly one ':' is skipped, as is a good that is not a known
                // delivery. The first entry for an item wins.
                if (kv.Length != 2) continue;
                string item = kv[0].Trim();
                string good = kv[1].Trim();
                if (item.Length == 0 || Array.IndexOf(ChainInputs54_5.Deliveries, good) < 0) continue;
                if (list.Any(x => x.Key == item)) continue;
                list.Add(new KeyValuePair<string, string>(item, good));
            }
            return list;
        }

        /// <summary>The delivery a watched item feeds, or null for an unwatched item.</summary>
        public static string GoodOf(string item)
        {
            // Ordinal, case-sensitive item match.
            foreach (KeyValuePair<string, string> kv in ChainItems)
                if (kv.Key == item) return kv.Value;
            return null;
        }

        /// <summary>Which deliveries a community's chains WANT - from the DEFS, not stock:
        /// a community carrying its own wood must still fetch the grain its mill is waiting
        /// for.</summary>
        public static HashSet<string> Wanted(IEnumerable<string> chains)
        {
            HashSet<string> w = new HashSet<string>(StringComparer.Ordinal);
            foreach (string k in chains ?? Enumerable.Empty<string>())
            {
                ChainDef54_5 d = Chains54_5.Def(k);
                if (d == null) continue;
                foreach (ChainNeed54_5 n in d.Needs)
                    if (n != null && !string.IsNullOrEmpty(n.Delivery)) w.Add(n.Delivery);
                // The stage need counts too, so a kiln also asks for ore.
                if (d.StageNeed != null && !string.IsNullOrEmpty(d.StageNeed.Delivery))
                    w.Add(d.StageNeed.Delivery);
            }
            return w;
        }

        /// <summary>What the men bring to the chains: per held item of a wanted good, what is
        /// left after the stores' share, capped by the room that good still has.</summary>
        /// <returns>The plan, one row per item, so a mixed pile draws each good on its own.</returns>
        public static List<ChainTake54_6> Plan(IDictionary<string, int> held,
            IDictionary<string, int> takenForStores,
            ICollection<string> wanted,
            Func<string, int> room)
        {
            var plan = new List<ChainTake54_6>();
            if (held == null || wanted == null || wanted.Count == 0 || room == null) return plan;
            // Room is asked once per good and shared by every item of that good.
            var grant = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> kv in held)
            {
                string good = GoodOf(kv.Key);
                if (good == null || !wanted.Contains(good) || kv.Value <= 0) continue;
                int reserved;
                int reservedForStores = takenForStores != null && takenForStores.TryGetValue(kv.Key, out reserved)
                    ? Math.Max(0, reserved)
                    : 0;
                // Held counts are capped at 9999 before the stores' share is taken off.
                int left = Math.Min(kv.Value, 9999) - reservedForStores;
                if (left <= 0) continue;
                int cap;
                // Room is asked once per good, and a negative answer counts as none.
                if (!grant.TryGetValue(good, out cap))
                    cap = Math.Max(0, room(good));
                int give = Math.Min(left, cap);
                if (give <= 0) continue;
                // What remains is shared with later items of the same good, so iteration order of
                // held decides who draws first. With 30 Wood, 10 reserved and room 15, Wood gives
                // 15 and FineWood then gets nothing.
                grant[good] = cap - give;
                plan.Add(new ChainTake54_6 { Item = kv.Key, Good = good, Count = give });
            }
            return plan;
        }

        public static Dictionary<string, int> Goods(IEnumerable<ChainTake54_6> plan)
        {
            var d = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (ChainTake54_6 t in plan ?? Enumerable.Empty<ChainTake54_6>())
                d[t.Good] = (d.TryGetValue(t.Good, out int c) ? c : 0) + t.Count;
            return d;
        }

        /// <summary>An archer keeps a Bow in the first slot on death; the spec's item name is
        /// the part before ':'. Anything else drops, so the world changes hands.</summary>
        public static bool DropsOnDeath(bool archer, int slot, string spec)
        {
            // Non-archers, every slot but the first, and empty specs always drop.
            if (!archer || slot != 0 || string.IsNullOrEmpty(spec)) return true;
            int at = spec.IndexOf(':');
            // Case-sensitive exact name: "Bow:3" is kept, while "BowFineWood" drops.
            return (at < 0 ? spec : spec.Substring(0, at)) != "Bow";
        }

        /// <summary>Chains run only where the place's services run.</summary>
        public static bool ChainsRun(PlaceState43 state)
        {
            return Places43b.ServicesRunning(state);
        }

    }
}
