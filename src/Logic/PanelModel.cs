/*
 * Data carried between the admin panel and the game: a snapshot of players and seats with lookups
 * by id, a request that round-trips through JSON, combo choices that may be greyed out, and the
 * result of handling a request. FromJson guards incoming text, bounding size, action, numbers and
 * string lengths before a request is built.
 */
using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    public sealed class PanelPlayer
    {
        public long Id;
        public string Name = "";
        public bool Vampire;
        public bool VampirizmVampire;   // a Vampirizm vampire
        public int Generation;
        public string Clan = "";
        public string SeatId = "";
        public string Path = "";
        public long SireId;
        public string SireName = "";
        public bool Torpid;
        public int Spawners;
        public int Thralls;
    }

    public sealed class PanelSeat
    {
        public string Id = "";
        public int Generation;
        public string Clan = "";
        public bool Vacant;
        public long HolderId;
        public string HolderName = "";
    }

    /// <summary>
    /// The seats and the players as the panel shows them.
    /// </summary>
    public sealed class PanelSnapshot
    {
        public readonly List<PanelPlayer> Players = new List<PanelPlayer>();
        public readonly List<PanelSeat> Seats = new List<PanelSeat>();
        public long AdminId;
        public float SeatPercent = 100f;
        public float[] Strength = new float[0];
        public bool BackOnly;

        /// <summary>
        /// Linear scan returning the first player with this id, or null when none matches.
        /// </summary>
        public PanelPlayer Player(long id)
        {
            foreach (PanelPlayer player in Players)
                if (player.Id == id)
                    return player;
            return null;
        }

        public PanelSeat Seat(string id)
        {
            // A null or empty id never matches, even if a seat has an empty Id. Otherwise the
            // comparison is ordinal and case-sensitive.
            if (string.IsNullOrEmpty(id))
                return null;
            foreach (PanelSeat seat in Seats)
                if (string.Equals(seat.Id, id, StringComparison.Ordinal))
                    return seat;
            return null;
        }
    }

    /// <summary>
    /// One request from the panel.
    /// </summary>
    public sealed class PanelRequest
    {
        public PanelAction Action;
        public long TargetId;
        public string Clan = "";
        public int Generation;
        public string SeatId = "";
        public string Path = "";
        public long SireId;
        public bool SetBlood;
        public float BloodPercent;

        public string ToJson()
        {
            // Numbers are widened to long and double, ids go through AdminPanel29.IdText, and null
            // strings are sent as empty, so FromJson finds every key present.
            var dict = new Dictionary<string, object>
            {
                ["action"] = (long)(int)Action,
                ["target"] = AdminPanel29.IdText(TargetId),
                ["clan"] = Clan ?? "",
                ["generation"] = (long)Generation,
                ["seat"] = SeatId ?? "",
                ["path"] = Path ?? "",
                ["sire"] = AdminPanel29.IdText(SireId),
                ["setBlood"] = SetBlood,
                ["blood"] = (double)BloodPercent
            };
            return MiniJson.Serialize(dict, false);
        }

        public static PanelRequest FromJson(string text)
        {
            // Empty text and anything over 1024 characters are refused before parsing.
            if (string.IsNullOrEmpty(text) || text.Length > 1024)
                return null;
            IDictionary<string, object> dict;
            try
            {
                dict = MiniJson.Parse(text) as IDictionary<string, object>;
            }
            catch
            {
                // Malformed JSON yields null instead of an exception reaching the caller.
                return null;
            }
            // Valid JSON that is not an object, such as an array or a number, also yields null.
            if (dict == null)
                return null;
            long action = MiniJson.Long(dict, "action", 0L);
            // Only actions 1 to 6 are accepted, so a missing action, which reads as 0, is
            // rejected.
            if (action < 1L || action > 6L)
                return null;
            double blood = MiniJson.Num(dict, "blood", 0.0);
            // A generation outside int range becomes 0 rather than wrapping when narrowed.
            long generation = MiniJson.Long(dict, "generation", 0L);
            // Non-finite blood becomes -1, and every string field is cut to 64 characters.
            return new PanelRequest
            {
                Action = (PanelAction)(int)action,
                TargetId = MiniJson.Long(dict, "target", 0L),
                Clan = Cut(MiniJson.Str(dict, "clan", "")),
                Generation = generation >= int.MinValue && generation <= int.MaxValue
                    ? (int)generation : 0,
                SeatId = Cut(MiniJson.Str(dict, "seat", "")),
                Path = Cut(MiniJson.Str(dict, "path", "")),
                SireId = MiniJson.Long(dict, "sire", 0L),
                SetBlood = MiniJson.Bool(dict, "setBlood", false),
                BloodPercent = double.IsNaN(blood) || double.IsInfinity(blood)
                    ? -1f : (float)blood
            };
        }

        private static string Cut(string s)
        {
            // Null becomes empty and longer text keeps its first 64 characters, so a 70-character
            // clan keeps 64.
            return s != null && s.Length > 64 ? s.Substring(0, 64) : (s ?? "");
        }
    }

    /// <summary>
    /// A choice in a combo: the value the panel sends back, the label shown,
    /// and whether choosing it still could work.
    /// </summary>
    public sealed class PanelOption<T>
    {
        public T Value;
        public string Label = "";
        public bool Ok = true;
        /// <summary>Why a greyed choice stays greyed; empty when none is given.</summary>
        public string Reason = "";

        public PanelOption(T value, string label, bool ok, string reason)
        {
            Value = value;
            Label = label;
            Ok = ok;
            // Only the reason is null-guarded; the label is stored as passed.
            Reason = reason ?? "";
        }
    }

    public sealed class PanelOutcome
    {
        public PanelCheck Check;
        public bool Embraced;
        public bool Cure;
        public string Text = "";
        // -1 sets nothing.
        public float BloodPercent = -1f;
        public string LogLine = "";
        public bool SeatsChanged;
        // 0 if none.
        public long DisplacedId;
        /// <summary>
        /// Left null by default, unlike the string fields above.
        /// </summary>
        public string PathToSet;
        public PanelAction StateAction;

        public bool Ok
        {
            // True only for PanelCheck.Ok; every other check counts as a failure.
            get { return Check == PanelCheck.Ok; }
        }
    }
}
