using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Village54;

namespace ZaltaVel.Logic.Village57
{
    // Raiders that robbed a caravan carry the goods home to their camp's loot chest.
    //   1. each carrier steps toward its camp; a body that is simulated walks, one that is
    //      not is placed a step nearer; on arrival its load goes into the camp's chest;
    //   2. a camp with goods is looked at: goods decay, a chest that is gone drops its goods,
    //      a missing chest is made, and the goods are shown at the chest;
    //   3. a chest may be opened (Take), which hands out the goods by the rules of RaidLoot57.
    // The world is an interface (ILootWorld57); the director keeps its memory between calls.
    public sealed class CarryDirector57
    {
        public LootStore57 Store { get; private set; } = new LootStore57();
        /// <summary>
        /// Running totals for the log. They only grow, and only Reset sets them back to zero.
        /// </summary>
        public int Steps, CampLooks, Arrived, Dropped, Deposited, Broken, Decayed, Lost;

        // cadences of this memory: a carrier by id, a camp by key
        readonly Dictionary<string, double> _nextStep = new Dictionary<string, double>(StringComparer.Ordinal);
        readonly Dictionary<string, double> _nextCamp = new Dictionary<string, double>(StringComparer.Ordinal);
        /// <summary>
        /// _loaded makes Load read the saved text only once. _dirty marks a change since the last
        /// save and is written out at the end of a Tick.
        /// </summary>
        bool _loaded, _dirty;

        /// <summary>
        /// Forgets everything in memory. The next call reads the world's saved text again.
        /// </summary>
        public void Reset()
        {
            Store = new LootStore57();
            _nextStep.Clear();
            _nextCamp.Clear();
            _loaded = _dirty = false;
            Steps = CampLooks = Arrived = Dropped = Deposited = Broken = Decayed = Lost = 0;
        }

        // the world's saved text, once; what is already in memory is merged into it
        void Load(ILootWorld57 w)
        {
            if (_loaded) return;
            _loaded = true;
            LootStore57 keep = LootStore57.Parse(w.LoadStore());
            // When a carrier id is in both, the saved carrier wins. The one in memory is kept only
            // if its id is new.
            foreach (Carrier57 c in Store.Carriers) if (keep.Carrier(c.Id) == null) keep.Carriers.Add(c);
            foreach (CampLoot57 c in Store.Camps)
            {
                // A camp in both keeps the saved entry, and the goods in memory are added to it.
                CampLoot57 own = keep.Camp(c.Key);
                if (own == null) keep.Camps.Add(c);
                else own.Goods.AddRange(c.Goods);
            }
            Store = keep;
        }

        static Camp57 CampByKey(IList<Camp57> camps, string key)
        {
            // Returns the first camp with that key. A null list, or no match, gives null.
            if (camps != null) foreach (Camp57 c in camps) if (c != null && c.Key == key) return c;
            return null;
        }

        // a raid that succeeded: every raider that stands becomes a carrier, and the goods are
        // split between them (RaidLoot57.Split)
        public bool RaidersTake(ILootWorld57 w, IList<string> raiders, float x, float z,
                                string item, int count, long trip, long home)
        {
            LootSettings57 s = w == null ? null : w.LootSettings;
            // With loot off, nothing is changed and the caller sees false.
            if (w == null || s == null || !s.On || raiders == null) return false;
            Load(w);
            // Dead raiders and empty ids are skipped. The order is kept, so parts[i] is the share
            // of alive[i].
            List<string> alive = raiders.Where(r => !string.IsNullOrEmpty(r) && w.Alive(r)).ToList();
            if (alive.Count == 0) return false;
            IList<Camp57> camps = w.Camps();
            // This makes sure some camp stands before any carrier is made. The home chosen below
            // is used without a null check.
            if (RaidLoot57.Nearest(camps, x, z, null) == null) return false; // nowhere to carry it to
            // A raid with no item still makes carriers. Each carries a count of 0 and walks home
            // empty.
            bool thing = !string.IsNullOrEmpty(item) && count > 0;
            List<int> parts = RaidLoot57.Split(thing ? count : 0, alive.Count);
            for (int i = 0; i < alive.Count; i++)
            {
                string who = alive[i];
                string origin = w.OriginOf(who, out string origin56);
                float bx = x, bz = z;
                // Without a known position, the raider starts from the raid point.
                if (w.PositionOf(who, out float raiderX, out float raiderZ)) { bx = raiderX; bz = raiderZ; }
                Camp57 home56 = RaidLoot57.ChooseHome(origin, origin56, camps, bx, bz, out HomeKind57 why);
                // The carrier keeps its own clan when it comes from a vampire clan; otherwise it
                // takes the camp's clan.
                var carrier = new Carrier57
                {
                    Id = who,
                    Item = thing ? item : "",
                    Count = parts[i],
                    Camp = home56.Key,
                    CampX = home56.X,
                    CampZ = home56.Z,
                    Clan = VampireClans24.IsVampireClan(origin56) ? origin56 : home56.Clan,
                    LastX = bx,
                    LastZ = bz,
                    Trip = trip,
                    Home = home,
                };
                // A raider already carrying is replaced, and its earlier load is not added to the
                // new one.
                Store.Carriers.RemoveAll(o => o.Id == who);
                Store.Carriers.Add(carrier);
                // A zero share shows an empty carry.
                w.SetCarry(who, carrier.Count > 0 ? RaidLoot57.Share(carrier.Item, carrier.Count) : "", s.WalkSpeed);
                w.Log($"caravan {trip}: raider {who} carries {carrier.Count} "
                    + $"{(thing ? item : "goods")} home to the camp at ({home56.X:0},{home56.Z:0}) ({why})");
            }
            _dirty = true;
            return true;
        }

        // a caravan robbed unseen: its load goes straight into the nearest camp's chest
        public bool Straight(ILootWorld57 w, float x, float z, string item, int count, long trip)
        {
            LootSettings57 s = w == null ? null : w.LootSettings;
            if (w == null || s == null || !s.On || string.IsNullOrEmpty(item) || count <= 0) return false;
            Load(w);
            Camp57 camp = RaidLoot57.Nearest(w.Camps(), x, z, null);
            if (camp == null) return false; // nowhere to carry it to
            // The count that went in can be less than the count robbed, so the log shows what was
            // put.
            int put = Deposit(w, s, camp, item, count);
            w.Log($"caravan {trip}: robbed unseen; {put} {item} straight into the camp at ({camp.X:0},{camp.Z:0})");
            return true;
        }

        int Deposit(ILootWorld57 w, LootSettings57 s, Camp57 camp, string item, int count)
        {
            CampLoot57 chest = Store.Camp(camp.Key);
            if (chest == null)
            {
                chest = new CampLoot57 { Key = camp.Key, X = camp.X, Z = camp.Z, Clan = camp.Clan };
                Store.Camps.Add(chest);
            }
            // Only what AddToChest reports as added is counted in Deposited.
            int added = RaidLoot57.AddToChest(chest, item, count, w.Now, s.ChestSize);
            Deposited += added;
            _dirty = true;
            _nextCamp.Remove(chest.Key); // the goods changed; look at this camp next glance
            return added;
        }

        // ---------------------------------------------------------------------------------
        // the game's tick

        public void Tick(ILootWorld57 w)
        {
            LootSettings57 s = w == null ? null : w.LootSettings;
            if (w == null || s == null) return;
            Load(w);
            double now = w.Now;
            IList<Camp57> camps = null;
            // The world's camps are fetched only when needed, and at most once per tick for both
            // passes.
            if (Store.Carriers.Count > 0)
            {
                camps = w.Camps();
                // The loop runs over a copy because StepCarrier can remove carriers from the list.
                foreach (Carrier57 c in Store.Carriers.ToArray()) StepCarrier(w, s, c, camps, now);
            }
            if (Store.Camps.Count > 0)
            {
                if (camps == null) camps = w.Camps();
                // A copy again, because LookAtCamp can forget a camp.
                foreach (CampLoot57 c in Store.Camps.ToArray()) LookAtCamp(w, s, c, camps, now);
            }
            // At most one save per tick.
            if (_dirty) { _dirty = false; w.SaveStore(Store.ToText()); }
        }

        /// <summary>
        /// The id's cadence is dropped too, so a new carrier with the same id steps at once.
        /// </summary>
        void Remove(Carrier57 c)
        {
            Store.Carriers.Remove(c);
            _nextStep.Remove(c.Id);
            _dirty = true;
        }

        void StepCarrier(ILootWorld57 w, LootSettings57 s, Carrier57 c, IList<Camp57> camps, double now)
        {
            float due = VillageLife54.TickSeconds(StepSecondsOf(), w.NearestPlayer(c.LastX, c.LastZ));
            // While TickSeconds gives no step, LastStep keeps moving on. The paused time then
            // never counts toward the next dt.
            if (due <= 0f) { c.LastStep = now; return; }
            if (_nextStep.TryGetValue(c.Id, out double next) && now < next) return;
            _nextStep[c.Id] = now + due;
            // dt is the seconds since the last step, held to 0..30, and the first step uses due.
            // For example, a last step at 10 and now at 14 gives 4, while a gap of 100 gives 30.
            float dt = (float)Math.Max(0, Math.Min(30, double.IsNaN(c.LastStep) ? due : now - c.LastStep));
            c.LastStep = now;
            Steps++;

            // the walker is gone: its load drops where it was last seen
            if (!w.Alive(c.Id)) { Died(w, c.Id, c.LastX, c.LastZ); return; }
            // Without a position, the last known spot is kept.
            if (w.PositionOf(c.Id, out float fx, out float fz)) { c.LastX = fx; c.LastZ = fz; }

            // a camp freed or gone since the carrier left is replaced by another standing one;
            // with none, the carrier leaves
            Camp57 to = CampByKey(camps, c.Camp);
            if (to == null || to.Freed)
            {
                to = RaidLoot57.ChooseHome(null, c.Clan, camps, c.LastX, c.LastZ, out HomeKind57 gone);
                // With no camp left, the load is counted as Lost and the raider is despawned.
                if (to == null) { Remove(c); Lost += c.Count; w.Despawn(c.Id); w.Log($"raider {c.Id}: no Bloodreaver camp stands; it leaves with {c.Count} {c.Item}"); return; }
                // The new camp is saved, so the switch happens only once.
                c.Camp = to.Key; c.CampX = to.X; c.CampZ = to.Z; _dirty = true;
                w.Log($"raider {c.Id}: its camp is gone; it carries the goods to the camp at ({to.X:0},{to.Z:0}) ({gone})");
            }

            float left = RaidLoot57.Flat(c.LastX, c.LastZ, c.CampX, c.CampZ);
            bool body = w.Simulated(c.Id);
            // Arrival means within 8 units of the camp on the ground plane (x and z).
            if (left <= 8f)
            {
                Remove(c);
                Arrived++;
                int put = c.Count > 0 ? Deposit(w, s, to, c.Item, c.Count) : 0;
                // A simulated body stays in the world with its load cleared. One that is not
                // simulated is despawned.
                if (body) w.ClearCarry(c.Id, c.CampX, c.CampZ);
                else w.Despawn(c.Id);
                w.Log($"raider {c.Id}: home at the camp at ({to.X:0},{to.Z:0}); {put} {c.Item} into its loot chest");
                return;
            }
            // The walk order aims at a point 30 ahead, not at the camp. It is given again on each
            // step.
            if (body) { Pt54 onward = RaidLoot57.Ahead(c.LastX, c.LastZ, c.CampX, c.CampZ, 30f); w.WalkTo(c.Id, onward.X, onward.Z); return; }
            // the body is not simulated: it is placed one step nearer its camp
            Pt54 nearer = RaidLoot57.StepToward(c.LastX, c.LastZ, c.CampX, c.CampZ, s.WalkSpeed, dt);
            w.PutAt(c.Id, nearer.X, nearer.Z);
            c.LastX = nearer.X; c.LastZ = nearer.Z;
        }

        /// <summary>
        /// The base cadence for carriers is 2 seconds, before TickSeconds adjusts it for the
        /// nearest player.
        /// </summary>
        static float StepSecondsOf() => 2f;

        // the raider fell before the camp was reached: its goods drop where it stood
        public bool Died(ILootWorld57 w, string id, float x, float z)
        {
            Carrier57 c = Store.Carrier(id);
            // An unknown id gives false, so a raider that carries nothing is not handled here.
            if (w == null || c == null) return false;
            Remove(c);
            // A carrier with no count or no item is still removed and logged, but nothing drops.
            if (c.Count > 0 && !string.IsNullOrEmpty(c.Item))
            {
                w.Drop(x, z, c.Item, c.Count);
                Dropped += c.Count;
            }
            w.Log($"raider {id}: killed; {c.Count} {c.Item} dropped at ({x:0},{z:0})");
            return true;
        }

        // the chest is broken: the camp's goods drop and the camp forgets its chest
        public bool ChestBroken(ILootWorld57 w, string chest, float x, float y, float z)
        {
            if (w == null || string.IsNullOrEmpty(chest)) return false;
            // The first camp whose chest has this key is used.
            CampLoot57 c = Store.Camps.Find(k => k.Chest == chest);
            if (c == null) return false;
            // Goods are merged before dropping, and each merged entry drops once.
            foreach (Goods57 g in RaidLoot57.Merge(c.Goods)) { w.Drop(x, z, g.Item, g.Count); Broken += g.Count; }
            w.Log($"camp at ({c.X:0},{c.Z:0}): its loot chest was broken; {c.Total} goods dropped");
            // The goods are cleared only after the log, which reads c.Total.
            c.Goods.Clear();
            // With the chest key empty, a later look can make a new chest if goods arrive. With no
            // goods, the camp is forgotten.
            c.Chest = "";
            _dirty = true;
            return true;
        }

        // a camp is looked at: goods decay, a chest that no longer exists is treated as broken,
        // a missing chest is made where there are goods, and the goods are shown at the chest;
        // a camp with neither chest nor goods is forgotten.
        void LookAtCamp(ILootWorld57 w, LootSettings57 s, CampLoot57 c, IList<Camp57> camps, double now)
        {
            // Camps use a 30 second base cadence.
            float due = VillageLife54.TickSeconds(30f, w.NearestPlayer(c.X, c.Z));
            // No cadence is set here, so the camp is tried again on the next tick.
            if (due <= 0f) return;
            if (_nextCamp.TryGetValue(c.Key, out double next) && now < next) return;
            _nextCamp[c.Key] = now + due;
            CampLooks++;

            Camp57 camp = CampByKey(camps, c.Key);
            // A camp missing from the world's list is rebuilt from its stored place and clan, and
            // it counts as not freed.
            if (camp == null) camp = new Camp57 { Key = c.Key, X = c.X, Z = c.Z, Clan = c.Clan };
            // Decay runs first, so any drop and the shown goods are after decay.
            int lost = RaidLoot57.Decay(c, now, s.LastSeconds);
            if (lost > 0) { Decayed += lost; _dirty = true; w.Log($"camp at ({c.X:0},{c.Z:0}): {lost} goods used up"); }
            // ChestBroken empties the goods, so a vanished chest is not remade in this look. The
            // camp is then forgotten below.
            if (c.Chest.Length > 0 && !w.ChestExists(c.Chest)) ChestBroken(w, c.Chest, c.ChestX, c.ChestY, c.ChestZ);
            if (c.Chest.Length == 0 && c.Goods.Count > 0 && w.ChestSpotOf(camp, out ChestSpot57 spot))
            {
                string made = w.EnsureChest(camp, spot);
                if (!string.IsNullOrEmpty(made)) { c.Chest = made; c.ChestX = spot.X; c.ChestY = spot.Y; c.ChestZ = spot.Z; _dirty = true; }
            }
            if (c.Chest.Length > 0) w.ShowLoot(c.Chest, RaidLoot57.Pack(c.Goods), c.Clan, camp.Freed);
            if (c.Chest.Length == 0 && c.Goods.Count == 0) { Store.Camps.Remove(c); _nextCamp.Remove(c.Key); _dirty = true; }
        }

        // ---------------------------------------------------------------------------------
        // a chest is opened

        // `chest` is the chest's key, `distance` the metres to it, `isVampire` whether the one
        // taking is a vampire, `playerClan` that one's clan. RaidLoot57.CheckTake decides; on
        // success the goods are handed out and removed from the chest.
        public LootTakeVerdict57 Take(ILootWorld57 w, string chest, float distance,
                                      bool cooled, bool isVampire, string playerClan, out List<Goods57> given)
        {
            given = new List<Goods57>();
            LootSettings57 s = w == null ? null : w.LootSettings;
            // Without a world there is no settings check, and the answer is NoChest.
            if (w == null) return LootTakeVerdict57.NoChest;
            Load(w);
            // An empty or unknown key leaves c null. CheckTake then gives the verdict.
            CampLoot57 c = string.IsNullOrEmpty(chest) ? null : Store.Camps.Find(k => k.Chest == chest);
            Camp57 camp = c == null ? null : CampByKey(w.Camps(), c.Key);
            bool freed = camp != null && camp.Freed;

            LootTakeVerdict57 verdict = RaidLoot57.CheckTake(s != null && s.On, c != null, distance, cooled,
                                                             freed, isVampire, playerClan,
                                                             c == null ? "" : c.Clan, c == null ? 0 : c.Total);
            if (verdict != LootTakeVerdict57.Ok) return verdict;

            // given is rebuilt from the packed text, not taken from the chest's own entries.
            given = RaidLoot57.Unpack(RaidLoot57.Pack(c.Goods));

            // Only item kinds found in given leave the chest, each kind as a whole. Anything Pack
            // left out stays and is shown.
            HashSet<string> kinds = new HashSet<string>(given.Select(g => g.Item), StringComparer.Ordinal);
            c.Goods.RemoveAll(g => kinds.Contains(g.Item));
            _dirty = true;
            w.ShowLoot(c.Chest, RaidLoot57.Pack(c.Goods), c.Clan, freed); // what the chest has left
            return verdict;
        }
    }
}
