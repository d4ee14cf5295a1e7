/*
 * Keeps one quest record per player id in memory and turns the set to and from tab-separated text,
 * one line per character sorted by id. The server changes records in place, calls Set for new
 * ones, and saves the whole ToText output after each change. Parse rebuilds the store from that
 * text and skips any line whose id, town or step fails its check.
 */
using System;
using System.Globalization;
using System.Text;

namespace ZaltaVel.Logic.Quests67
{
    /// <summary>One character's state: current step within town and facts known.</summary>
    public sealed class Quest67Record
    {
        public long PlayerId;                   // the player's id
        public string Name = "";
        public string Town = "";                // a known town, "" only before the first save
        /// <summary>
        /// Advance moves past 5 straight to Done, and Parse accepts only 1 to 6, so Finished means
        /// exactly step 6 in practice.
        /// </summary>
        public int Step = 1;                    // 1..5; 6 = done
        public bool Workbench;
        public bool Bed;
        public bool EverFinished;               // closes a character's quest after the ashes
        public long StartedUtc;
        public long FinishedUtc;
        public string Pending = "";             // a delivery, parked until the owner is on, then cleared

        public const int Steps = 5;
        public const int Done = 6;

        public bool Finished { get { return Step >= Done; } }
    }

    /// <summary>
    /// Plain text store, server side only: one line per character.
    /// No Valheim or owner call here.
    /// </summary>
    public sealed class QuestStore67
    {
        /// <summary>
        /// Keyed by player id, so Set replaces any earlier record for the same character.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<long, Quest67Record> _byPlayer =
            new System.Collections.Generic.Dictionary<long, Quest67Record>();

        private const string Header =
            "# Pelnofen P-VAMP-67 starter quests per character " +
            "(playerId\ttown\tstep\tflags\tstartedUtc\tfinishedUtc\tpending\tname)";

        public int Count { get { return _byPlayer.Count; } }

        public Quest67Record Get(long playerId)
        {
            Quest67Record r;
            return _byPlayer.TryGetValue(playerId, out r) ? r : null;
        }

        public System.Collections.Generic.IEnumerable<Quest67Record> All
        {
            get { return _byPlayer.Values; }
        }

        public void Set(Quest67Record r)
        {
            // A zero id is never stored, just as Parse skips lines whose id is 0.
            if (r == null || r.PlayerId == 0L) return;
            _byPlayer[r.PlayerId] = r;
        }

        public bool Remove(long playerId)
        {
            return _byPlayer.Remove(playerId);
        }

        public string ToText()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Header).Append('\n');

            System.Collections.Generic.List<long> keys =
                new System.Collections.Generic.List<long>(_byPlayer.Keys);
            // Sorting the keys gives the same line order on every save, whatever the dictionary
            // order is.
            keys.Sort();

            foreach (long k in keys)
            {
                Quest67Record r = _byPlayer[k];
                // Flags are single letters that Parse finds by IndexOf, so their order does not
                // matter. For example, workbench plus finished gives "wf", and no flags are
                // written as "-", which holds none of the letters.
                string flags = (r.Workbench ? "w" : "") + (r.Bed ? "b" : "") +
                    (r.EverFinished ? "f" : "");
                sb.Append(k.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(Clean(r.Town)).Append('\t')
                  .Append(r.Step.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(flags.Length == 0 ? "-" : flags).Append('\t')
                  .Append(r.StartedUtc.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(r.FinishedUtc.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(string.IsNullOrEmpty(r.Pending) ? "-" : Clean(r.Pending)).Append('\t')
                  .Append(Clean(r.Name)).Append('\n');
            }
            return sb.ToString();
        }

        public static QuestStore67 Parse(string text)
        {
            QuestStore67 store = new QuestStore67();
            if (string.IsNullOrEmpty(text)) return store;

            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // TrimEnd('\r') lets text saved with CRLF line endings split into the same fields.
                string line = lines[i].TrimEnd('\r');
                if (line.Length == 0 || line[0] == '#') continue;

                string[] f = line.Split('\t');
                // Seven fields are required. The eighth, the name, is optional, so a line without
                // it loads with an empty name.
                if (f.Length < 7) continue;

                long id;
                if (!long.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) ||
                    id == 0L) continue;

                // The kept town comes from Spawn60Contract.Towns at the found index, not from the
                // raw field text.
                int town = Spawn60.Spawn60Contract.IndexOfTown(f[1]);
                int step;
                if (town < 0 || !int.TryParse(f[2], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out step) || step < 1 || step > Quest67Record.Done)
                    continue;

                long sat, fin;
                // A bad timestamp does not drop the line: TryParse leaves it at 0.
                long.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out sat);
                long.TryParse(f[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out fin);

                // A pending field of "-" becomes empty. Any other value is parsed and packed again
                // through QuestItems67 before it is kept.
                System.Collections.Generic.List<string> bad;
                store._byPlayer[id] = new Quest67Record
                {
                    PlayerId = id,
                    Town = Spawn60.Spawn60Contract.Towns[town],
                    Step = step,
                    Workbench = f[3].IndexOf('w') >= 0,
                    Bed = f[3].IndexOf('b') >= 0,
                    EverFinished = f[3].IndexOf('f') >= 0,
                    StartedUtc = sat,
                    FinishedUtc = fin,
                    Pending = f[6] == "-" ? "" : QuestItems67.Pack(QuestItems67.Parse(f[6], out bad)),
                    Name = f.Length > 7 ? f[7] : ""
                };
            }
            return store;
        }

        private static string Clean(string s)
        {
            // Tabs and line breaks would split fields or lines in the saved text, so they become
            // spaces. Null becomes empty.
            return (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }
    }
}
