/*
 * Carries what a client is shown about its quest: step, town, shelter parts and two map points.
 * The server fills one in StateFor and sends the pipe-joined text from Pack. Parse rebuilds it on
 * the receiving side and returns an empty state with Has false for any text it cannot read.
 */
using System;
using System.Globalization;
using ZaltaVel.Logic.Spawn60;

namespace ZaltaVel.Logic.Quests67
{
    /// <summary>
    /// What the owner is shown: his step, his town, and the settlement
    /// points the step's arrow points at.
    /// </summary>
    public sealed class QuestState67
    {
        /// <summary>
        /// False means there is nothing to show. Pack then returns "" and Finished stays false.
        /// </summary>
        public bool Has;
        public string Town = "";
        public int Step;                 // 1..5; 6 = done
        public bool Workbench;
        public bool Bed;
        public bool HasHome;
        /// <summary>
        /// Meaningful only when HasHome is true; the same goes for NearestX and NearestZ with
        /// HasNearest.
        /// </summary>
        public float HomeX, HomeZ;
        public bool HasNearest;
        public float NearestX, NearestZ;

        public bool Finished { get { return Has && Step >= Quest67Record.Done; } }

        // 1 | town | step | wb | bed | hashome | hx | hz | hasnearest | nx | nz
        public string Pack()
        {
            if (!Has) return "";

            CultureInfo inv = CultureInfo.InvariantCulture;
            // Invariant culture and "0.#" keep at most one decimal, so 12.34 becomes "12.3" and
            // 7.0 becomes "7".
            return string.Join("|", new[]
            {
                "1",
                Town ?? "",
                Step.ToString(inv),
                Workbench ? "1" : "0",
                Bed ? "1" : "0",
                HasHome ? "1" : "0",
                HomeX.ToString("0.#", inv),
                HomeZ.ToString("0.#", inv),
                HasNearest ? "1" : "0",
                NearestX.ToString("0.#", inv),
                NearestZ.ToString("0.#", inv)
            });
        }

        public static QuestState67 Parse(string text)
        {
            QuestState67 s = new QuestState67();
            if (string.IsNullOrEmpty(text)) return s;

            string[] f = text.Split('|');
            // The leading "1" marks this layout. Fewer than eleven fields, or another marker,
            // leaves the state empty.
            if (f.Length < 11 || f[0] != "1") return s;
            if (Spawn60Contract.IndexOfTown(f[1]) < 0) return s;

            CultureInfo inv = CultureInfo.InvariantCulture;
            int step;
            if (!int.TryParse(f[2], NumberStyles.Integer, inv, out step) || step < 1 || step > Quest67Record.Done)
                return s;

            s.Has = true;
            // The town is taken from Spawn60Contract.Towns at the found index rather than from the
            // raw field.
            s.Town = Spawn60Contract.Towns[Spawn60Contract.IndexOfTown(f[1])];
            s.Step = step;
            s.Workbench = f[3] == "1";
            s.Bed = f[4] == "1";
            // The && chain stops at the first failed parse and leaves HasHome false, though an
            // earlier coordinate may already have been written.
            s.HasHome = f[5] == "1"
                && float.TryParse(f[6], NumberStyles.Float, inv, out s.HomeX)
                && float.TryParse(f[7], NumberStyles.Float, inv, out s.HomeZ);
            s.HasNearest = f[8] == "1"
                && float.TryParse(f[9], NumberStyles.Float, inv, out s.NearestX)
                && float.TryParse(f[10], NumberStyles.Float, inv, out s.NearestZ);
            return s;
        }
    }
}
