/*
 * Runs the starter quest on the server: it opens a chain when a character is placed, advances it
 * on feats, shelter placement, garlic planting and the step-5 trader call, and pays the rewards.
 * Each change goes through Begin or Advance. These update the record in the store, save the whole
 * store through the host, log one line and push a fresh state to the owner when he is online.
 * Rewards wait in the record's Pending text until Deliver hands them over. Tick sends state and
 * any pending delivery to each newly seen uid and forgets uids that are gone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZaltaVel.Logic.Feats67;
using ZaltaVel.Logic.Spawn60;

namespace ZaltaVel.Logic.Quests67
{
    /// <summary>Who is on, with where he is now.</summary>
    public sealed class Quest67Online
    {
        /// <summary>
        /// Uid is the address used for Message and Send. PlayerId is the key into the store.
        /// </summary>
        public long Uid;
        public long PlayerId;
        public string Name = "";
        public float X, Z;
    }

    /// <summary>The server side of the starter quest. No Valheim type in this file.</summary>
    public sealed class Quests67Server
    {
        private readonly IQuests67Host _host;
        /// <summary>
        /// Maps each uid to the player id whose state was last sent to it. Tick uses it to send
        /// only once per new uid, or when a uid carries another character.
        /// </summary>
        private readonly Dictionary<long, long> _sent = new Dictionary<long, long>();

        public QuestStore67 Store { get; private set; }

        public Quests67Server(IQuests67Host host, QuestStore67 store)
        {
            if (host == null) throw new ArgumentNullException("host");
            _host = host;
            Store = store ?? new QuestStore67();
        }

        /// <summary>
        /// Read fresh on each use. A null from the host falls back to the defaults, so Enabled is
        /// then true.
        /// </summary>
        private Quest67Settings S { get { return _host.Settings ?? new Quest67Settings(); } }
        public bool Enabled { get { return S.Enabled; } }

        public Quest67Record Get(long playerId)
        {
            return Store.Get(playerId);
        }

        /// <summary>
        /// True only for an enabled player with a record on step 2 or 4. Step 2 advances only
        /// through OnShelter, and step 4 through OnGarlicPlanted or a "reveals" page-read feat.
        /// Step is set to 0 when there is no record.
        /// </summary>
        public bool NeedsScan(long playerId, out int step)
        {
            Quest67Record r = Store.Get(playerId);
            step = r == null ? 0 : r.Step;
            return Enabled && r != null && (r.Step == 2 || r.Step == 4);
        }

        // ---------- starting ----------

        /// <summary>
        /// Called once a character is placed. A fresh character starts step 1 in his own town.
        /// After the ashes, a character that once finished does not start again.
        /// Returns false when nothing opened.
        /// </summary>
        public bool OnChosen(long playerId, string name, string town, string mode)
        {
            if (!Enabled) return false;
            if (playerId == 0L) return false;
            // An unknown town opens nothing, because Begin indexes Towns by this same lookup.
            if (Spawn60Contract.IndexOfTown(town) < 0) return false;

            Quest67Record ex = Store.Get(playerId);
            // Only the ashes mode with a once-finished record is refused. Any other mode, even for
            // a finished character, starts over at step 1.
            if (mode == "ashes" && ex != null && ex.EverFinished)
            {
                _host.Log(Line("starter_quest_start", playerId, name,
                    "not_again_after_ashes\tfinished_before=yes"));
                return false;
            }

            Begin(playerId, name, town, mode == "ashes" ? "after_ashes" : "first");
            return true;
        }

        /// <summary>
        /// Called when a character's spawn choice is reset. Drops his record.
        /// </summary>
        public void OnSpawnReset(long playerId, string adminName)
        {
            // The name is taken before Remove, from the record or else the online list, so the log
            // line can still show it.
            string name = Store.Get(playerId)?.Name ?? OnlineOf(playerId)?.Name;
            bool had = Store.Remove(playerId);
            // Saved only when a record was removed. The SendState below then sends an empty state,
            // since StateFor finds no record.
            if (had) _host.SaveStore(Store.ToText());
            _host.Log(Line("starter_quest_reset", playerId, name,
                "by=" + Clean(adminName) + "\tvia=spawnchoice\thad_chain=" + (had ? "yes" : "no")));
            SendState(playerId);
        }

        private Quest67Record Begin(long playerId, string name, string town, string why)
        {
            Quest67Record r = new Quest67Record();
            r.PlayerId = playerId;
            r.Name = name ?? "";
            // Relies on the caller having checked the town; OnChosen and AdminReset both test
            // IndexOfTown first.
            r.Town = Spawn60Contract.Towns[Spawn60Contract.IndexOfTown(town)];
            r.Step = 1;
            r.StartedUtc = _host.NowUtc;
            // the finish flag and a pending delivery already banked carry over
            Quest67Record ex = Store.Get(playerId);
            // Only these two carry over. Shelter parts, timestamps and the step start fresh.
            if (ex != null)
            {
                r.EverFinished = ex.EverFinished;
                r.Pending = ex.Pending;
            }

            Store.Set(r);
            // The whole store is written on every change, not just this record.
            _host.SaveStore(Store.ToText());
            _host.Log(Line("starter_quest_start", playerId, name,
                "town=" + r.Town + "\twhy=" + why));

            Quest67Online o = OnlineOf(playerId);
            if (o != null) _host.Message(o.Uid, VgLang.T(Ids67Quests.MsgStart, QuestRules67.TownName(r.Town)));
            SendState(playerId);
            return r;
        }

        // ---------- the steps ----------

        /// <summary>One of the owner's feats.</summary>
        public void OnFeat(Feat67 f)
        {
            if (!Enabled || f == null) return;

            Quest67Record r = Store.Get(f.PlayerId);
            // FeatFinishes checks the kind, the step and the detail together. For example, a
            // MissionFinished feat advances only a record on step 3.
            if (!QuestRules67.FeatFinishes(r, f)) return;
            // The how text reads like "CodexOpened:lectern:" followed by the town, and Clean cuts
            // the detail to 48 characters.
            Advance(r, f.Kind.ToString() + (string.IsNullOrEmpty(f.Detail) ? "" : ":" + Clean(f.Detail)));
        }

        /// <summary>The owner put a crafting station or a bed down himself.</summary>
        public void OnShelter(long playerId, bool workbench, bool bed)
        {
            Quest67Record r = Store.Get(playerId);
            if (!Enabled || r == null || r.Step != 2) return;
            if (!workbench && !bed) return;
            // Every reported part is already recorded, so nothing is saved, logged or sent.
            if ((!workbench || r.Workbench) && (!bed || r.Bed)) return;

            r.Workbench |= workbench;
            r.Bed |= bed;
            // Having both parts finishes step 2. A single new part is only saved, logged and sent
            // as partial progress.
            if (r.Workbench && r.Bed)
            {
                Advance(r, "workbench_and_bed");
                return;
            }
            _host.SaveStore(Store.ToText());
            _host.Log(Line("starter_quest_step", playerId, r.Name, "step=2\tpart=" +
                (r.Workbench ? "workbench" : "bed")));
            SendState(playerId);
        }

        /// <summary>A garlic seed planted.</summary>
        public void OnGarlicPlanted(long playerId)
        {
            Quest67Record r = Store.Get(playerId);
            if (!Enabled || r == null || r.Step != 4) return;
            Advance(r, "garlic_planted");
        }

        // ---------- step 5 ----------

        /// <summary>
        /// The owner's trader call. Returns null when step 5 was served, else the refusal reason.
        /// </summary>
        public string OnTraderTalk(long playerId, bool traderOk, float talkDist,
            bool placeKnown, float placeX, float placeZ, bool placeIsNearest)
        {
            Quest67Record r = Store.Get(playerId);
            // Off answers "off" without a log line.
            if (!Enabled) return "off";

            bool homeKnown = false;
            float hx = 0f, hz = 0f;
            // Home is looked up only for an existing record. Without a record, TraderRefusal
            // refuses before home matters.
            if (r != null) homeKnown = _host.TryHome(r.Town, out hx, out hz);

            // NaN when either point is unknown. TraderRefusal returns earlier in both of those
            // cases, so the NaN is never compared.
            float fromHome = homeKnown && placeKnown
                ? Flat(placeX, placeZ, hx, hz)
                : float.NaN;

            // With the default radius of 1500, a trader 900 m from home passes. One 40 m away lies
            // within HomeTownSelfRadius 64 and is refused as the home-town trader. One 2000 m away
            // passes only when placeIsNearest is true.
            string why = QuestRules67.TraderRefusal(r, traderOk, talkDist, placeKnown,
                homeKnown, fromHome, placeIsNearest, S.NearestRadius);
            if (why != null)
            {
                // Refusals are logged only for players actually on step 5, so trader talk at other
                // steps leaves no log.
                if (r != null && r.Step == 5)
                    _host.Log(Line("starter_quest_refused", playerId, r.Name,
                        "step=5\treason=" + why));
                return why;
            }

            // Reached only with a step-5 record, since TraderRefusal refuses every other case.
            // Place coordinates are rounded to whole numbers for the log.
            Advance(r, "trader_at=" + placeX.ToString("0", CultureInfo.InvariantCulture) + "," +
                placeZ.ToString("0", CultureInfo.InvariantCulture));
            return null;
        }

        // ---------- the shared transition ----------

        private void Advance(Quest67Record r, string how)
        {
            // done is the step just completed. It selects the help kit at 3, the step title in the
            // message and the step in the log.
            int done = r.Step;
            Quest67Settings cfg = S;

            List<QuestItem67> got = new List<QuestItem67>();
            if (cfg.StepCoins > 0)
                got.Add(new QuestItem67 { Prefab = "Coins",
                    Count = Math.Min(999, cfg.StepCoins) });

            // From step 5 this gives 6, which the block below turns into the finished state.
            r.Step = done + 1;

            // the help kit is paid on finishing step 3, in the same pending delivery
            if (done == 3)
            {
                List<string> bad;
                got.AddRange(QuestItems67.Parse(cfg.HelpItems, out bad));
            }

            int standed = 0;
            // Finishing step 5 sets Step to Done and sets EverFinished, which OnChosen checks for
            // the ashes mode.
            if (r.Step > Quest67Record.Steps)
            {
                r.Step = Quest67Record.Done;
                r.EverFinished = true;
                r.FinishedUtc = _host.NowUtc;
                if (cfg.FinishCoins > 0)
                    got.Add(new QuestItem67 { Prefab = "Coins",
                        Count = Math.Min(999, cfg.FinishCoins) });
                List<string> badItems;
                got.AddRange(QuestItems67.Parse(cfg.FinishItems, out badItems));
                if (cfg.FinishStanding > 0)
                    standed = _host.AddStanding(r.Town, cfg.FinishStanding, r.PlayerId);
            }

            // reward is the normalized text used in the log and for the coin count. Pending
            // becomes Merge of the old Pending and this reward. The store is saved before any
            // delivery, so an offline player keeps it for later.
            string reward = QuestItems67.Pack(QuestItems67.Parse(QuestItems67.Pack(got), out var bad2));
            r.Pending = QuestItems67.Merge(r.Pending, QuestItems67.Parse(reward, out bad2));
            _host.SaveStore(Store.ToText());

            _host.Log(Line(r.Finished ? "starter_quest_done" : "starter_quest_step", r.PlayerId, r.Name,
                "step=" + done.ToString(CultureInfo.InvariantCulture) + "\tby=" + how +
                "\treward=" + reward + (r.Finished ? "\tstanding=" + standed.ToString(CultureInfo.InvariantCulture) : "")));

            Quest67Online o = OnlineOf(r.PlayerId);
            if (o != null)
            {
                // The coins in the message are counted from this step's reward only, not from
                // older pending items.
                int coins = QuestItems67.CoinsIn(reward);
                if (r.Finished)
                    _host.Message(o.Uid, standed > 0
                        ? VgLang.T(Ids67Quests.MsgDoneStanding, coins, QuestRules67.TownName(r.Town))
                        : VgLang.T(Ids67Quests.MsgDone, coins));
                else
                    _host.Message(o.Uid, VgLang.T(Ids67Quests.MsgStep,
                        Ids67Quests.StepTitles[done - 1], coins));
                // Delivery happens only while the owner is online. Otherwise Tick hands it over
                // when his uid is next newly seen.
                Deliver(o, r);
            }
            SendState(r.PlayerId);
        }

        // ---------- delivery ----------

        private void Deliver(Quest67Online o, Quest67Record r)
        {
            if (o == null || r == null || string.IsNullOrEmpty(r.Pending)) return;

            string text = r.Pending;
            // Pending is cleared and saved before Send, so the same items are not sent a second
            // time on a later Deliver or Tick.
            r.Pending = "";
            _host.SaveStore(Store.ToText());
            _host.Send(o.Uid, Ids67Quests.RpcGive, text);
        }

        /// <summary>
        /// Sends each newly seen player his state and any pending delivery, and forgets
        /// the ones who left.
        /// </summary>
        public void Tick()
        {
            // A null list from the host counts as nobody online, so every remembered uid is
            // forgotten below.
            IList<Quest67Online> now = _host.Online() ?? new List<Quest67Online>();
            HashSet<long> live = new HashSet<long>();

            foreach (Quest67Online o in now)
            {
                if (o == null || o.Uid == 0L || o.PlayerId == 0L) continue;
                live.Add(o.Uid);

                Quest67Record r = Store.Get(o.PlayerId);
                long prev;
                // A uid seen for the first time, or now carrying a different character, gets its
                // state and delivery. Uids already recorded, including those recorded by
                // SendState, are skipped.
                if (!_sent.TryGetValue(o.Uid, out prev) || prev != o.PlayerId)
                {
                    _sent[o.Uid] = o.PlayerId;
                    _host.Send(o.Uid, Ids67Quests.RpcState, StateFor(o.PlayerId).Pack());
                    // With the quest off, nothing is handed over here and Pending stays in the
                    // store.
                    if (r != null && Enabled) Deliver(o, r);
                }
            }

            // Removed after the loop, because a Dictionary cannot change while it is enumerated. A
            // uid that returns later counts as new again.
            List<long> gone = new List<long>();
            foreach (KeyValuePair<long, long> kv in _sent)
                if (!live.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (long uid in gone) _sent.Remove(uid);
        }

        // ---------- state and admin ----------

        public QuestState67 StateFor(long playerId)
        {
            QuestState67 s = new QuestState67();
            Quest67Record r = Store.Get(playerId);
            // No record, or the quest off, gives an empty state that packs to "".
            if (r == null || !Enabled) return s;

            s.Has = true;
            s.Town = r.Town;
            s.Step = r.Step;
            s.Workbench = r.Workbench;
            s.Bed = r.Bed;
            s.HasHome = _host.TryHome(r.Town, out s.HomeX, out s.HomeZ);
            s.HasNearest = _host.TryNearest(r.Town, out s.NearestX, out s.NearestZ);
            return s;
        }

        public void SendState(long playerId)
        {
            Quest67Online o = OnlineOf(playerId);
            if (o == null) return;
            // Recording the uid here stops the next Tick from sending the same state again.
            _sent[o.Uid] = playerId;
            _host.Send(o.Uid, Ids67Quests.RpcState, StateFor(playerId).Pack());
        }

        public string AdminStatus(long playerId, string name)
        {
            if (!Enabled) return Ids67Quests.Off;
            Quest67Record r = Store.Get(playerId);
            if (r == null) return VgLang.T(Ids67Quests.StatusNone, name ?? "");
            if (r.Finished) return VgLang.T(Ids67Quests.StatusDone, name ?? "", QuestRules67.TownName(r.Town));
            // Finished records return above, so Step - 1 here stays within 0 to 4 for StepTitles.
            return VgLang.T(Ids67Quests.StatusStep, name ?? "", QuestRules67.TownName(r.Town),
                r.Step, Ids67Quests.StepTitles[r.Step - 1]);
        }

        /// <summary>
        /// Restarts the quest at step 1 in his town and clears the finished flag.
        /// </summary>
        public string AdminReset(long playerId, string name, string adminName)
        {
            if (!Enabled) return Ids67Quests.Off;

            // his quest's town, else his home town
            string town = Store.Get(playerId)?.Town ?? _host.HomeTownOf(playerId);
            // The town is taken from his record, else from HomeTownOf. If neither is known, a
            // message comes back and nothing changes.
            if (Spawn60Contract.IndexOfTown(town) < 0)
                return VgLang.T(Ids67Quests.ResetNoTown, name ?? "");

            Quest67Record ex = Store.Get(playerId);
            // Cleared before Begin copies EverFinished over, so after this reset the character can
            // start again after the ashes.
            if (ex != null) ex.EverFinished = false;
            _host.Log(Line("starter_quest_reset", playerId, name, "by=" + Clean(adminName) + "\tvia=vg_quest"));
            Begin(playerId, name, town, "admin_reset");
            return VgLang.T(Ids67Quests.ResetOk, name ?? "", QuestRules67.TownName(town));
        }

        public void Clear()
        {
            _sent.Clear();
        }

        // ---------- helpers ----------

        private Quest67Online OnlineOf(long playerId)
        {
            foreach (Quest67Online o in _host.Online() ?? new List<Quest67Online>())
                if (o != null && o.PlayerId == playerId && o.Uid != 0L) return o;
            return null;
        }

        private static string Line(string type, long playerId, string name, string rest)
        {
            return type + "\tplayer=" + Clean(name) + "(" + playerId.ToString(CultureInfo.InvariantCulture) +
                ")\t" + rest;
        }

        private static string Clean(string s)
        {
            if (s == null) return "";
            // Cut to 48 characters, with tabs and newlines turned to spaces, so each value stays
            // inside one tab-separated log field.
            s = s.Length > 48 ? s.Substring(0, 48) : s;
            return s.Replace('\t', ' ').Replace('\n', ' ');
        }

        /// <summary>
        /// Ground distance on x and z only; height is not part of it.
        /// </summary>
        private static float Flat(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx, dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }
}
