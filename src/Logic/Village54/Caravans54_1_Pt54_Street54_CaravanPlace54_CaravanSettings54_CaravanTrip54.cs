/*
 * Defines ground points, road legs, caravan places, tunable caravan settings and a journey record
 * that packs itself into one line of text and parses it back. Pack_ writes every saved field as a
 * key=value pair, separates pairs with semicolons and formats numbers with the invariant culture.
 * Unpack reverses this. It returns null when the version is not "1", when the home or destination
 * position is malformed, when the path has fewer than two points, when the phase is zero or
 * undefined, or when any exception is thrown. Clean strips separator characters from text fields
 * so that names cannot split the format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic.Village54
{
    /// <summary>A point in ground space. Y is not carried here.</summary>
    public sealed class Pt54
    {
        public float X;
        public float Z;
        public Pt54() {}
        public Pt54(float x, float z) { X = x; Z = z; }
    }

    /// <summary>One leg of the roads.</summary>
    public sealed class Street54
    {
        /// <summary>
        /// A and B are the two ends of the leg, given as X/Z pairs in the same ground plane as
        /// Pt54.
        /// </summary>
        public float AX, AZ, BX, BZ;
        public string Kind = "main";
    }

    /// <summary>One place a caravan can be: home, or somewhere to trade with.</summary>
    public sealed class CaravanPlace54
    {
        public long Id;
        public PlaceKind43 Kind;
        public float X, Y, Z;
        public bool Ashlands;
        /// <summary>
        /// Town is worked out from Kind on each read, and only PlaceKind43.VvTown counts.
        /// </summary>
        public bool Town => Kind == PlaceKind43.VvTown;
        public string Site = "";
        public bool Running = true;
        public bool Built = true;
        public string Saved = "";
    }

    public sealed class CaravanSettings54
    {
        public float PlayerNear = 150f;
        public int AmbushStanding = -5;
        public float AmbushCooldownSeconds = 300f;
        public int CargoMin = 4;
        public int CargoMax = 10;
        public bool On = true;
        public float IntervalMinutes = 60f;
        public float Chance = 0.5f;
        public float Range = 800f;
        public int MaxOnRoad = 3;
        public float Speed = 2.5f;
        public float FormSeconds = 120f;
        public float StaySeconds = 900f;
        public float RaidChance = 0.2f;
        public int RaidSize = 3;
        public float RaidSeconds = 180f;
        public int Couriers = 2;
        public bool PackAnimal = true;
        public int EscortCoins = 60;
        public int EscortStanding = 3;
        public int MaxEscorts = 4;
        public float StoreGain = 12f;
        public int StockCount = 6;
        public float TradeMood = 4f, VisitMood = 2f, RaidMood = -6f, LostMood = -10f;
        public float MaxSlope = 1.2f;
    }

    /// <summary>One journey.</summary>
    public sealed class CaravanTrip54
    {
        public string Home = "";
        public string Dest = "";
        public PlaceKind43 HomeKind;
        public PlaceKind43 DestKind;
        public float HomeX, HomeZ, DestX, DestZ;
        /// <summary>
        /// A new trip starts in Forming, which Active includes, so a trip counts as active as soon
        /// as it is created.
        /// </summary>
        public TripPhase54 Phase = TripPhase54.Forming;
        public float Progress;
        public readonly List<Pt54> Path = new List<Pt54>();
        public float RoadFrom, RoadTo;
        /// <summary>
        /// LastStep is not packed, so an unpacked trip starts again at NaN. The three timers are
        /// packed through D, which writes NaN as an empty value, and Db reads that back as 0.0.
        /// </summary>
        public double FormUntil, SellUntil, RaidUntil, LastStep = double.NaN;
        public RaidState54 Raid;
        public TripPhase54 RaidLeg;
        public float RaidAt;
        public bool Robbed;
        public string Bought = "";
        public int BoughtCount;
        public int HomeBiome;
        public readonly List<long> Escorts = new List<long>();
        public bool EscortClosed;
        public readonly List<string> Members = new List<string>();
        public float HoldSeconds;

        public bool ToCamp57;
        public string Pack = "";
        public string Visitor = "";
        public readonly List<string> Raiders = new List<string>();

        public long Id, HomeId, DestId;

        /// <summary>
        /// Phase values other than these four make the trip inactive. OnRoad is narrower and covers
        /// only the two travelling phases.
        /// </summary>
        public bool Active => Phase == TripPhase54.Forming || Phase == TripPhase54.Outbound ||
                              Phase == TripPhase54.Selling || Phase == TripPhase54.Returning;
        public bool OnRoad => Phase == TripPhase54.Outbound || Phase == TripPhase54.Returning;
        /// <summary>
        /// The leader is whichever member is first in Members, and the empty string when there are
        /// no members.
        /// </summary>
        public string Leader => Members.Count > 0 ? Members[0] : "";
        public float Length => Caravans54_2.Length(Path);

        /// <summary>
        /// F keeps at most two decimals, so 3.14159 is written as "3.14". Packed floats such as
        /// Progress therefore lose precision on a round trip.
        /// </summary>
        static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// D keeps up to three decimals and turns NaN into an empty string.
        /// </summary>
        static string D(double v) => double.IsNaN(v) ? "" : v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>The trip, in one line.</summary>
        public string Pack_()
        {
            var sb = new StringBuilder();
            // The separator goes before every pair except the first, which produces "v=1;id=…".
            void A(string k, string v) { if (sb.Length > 0) sb.Append(';'); sb.Append(k).Append('=').Append(v); }
            // The version key is written first, and Unpack rejects any value other than "1".
            A("v", "1");
            A("id", Id.ToString(CultureInfo.InvariantCulture));
            A("hid", HomeId.ToString(CultureInfo.InvariantCulture));
            A("did", DestId.ToString(CultureInfo.InvariantCulture));
            // Home and Dest are cleaned, so a ';', '=' or ',' inside a name is dropped instead of
            // breaking the line.
            A("h", Clean(Home)); A("d", Clean(Dest));
            A("hk", ((int)HomeKind).ToString(CultureInfo.InvariantCulture));
            A("dk", ((int)DestKind).ToString(CultureInfo.InvariantCulture));
            // Each position is written as "x z" with a single space, which P later requires.
            A("hp", F(HomeX) + " " + F(HomeZ));
            A("dp", F(DestX) + " " + F(DestZ));
            A("ph", ((int)Phase).ToString(CultureInfo.InvariantCulture));
            A("pr", F(Progress));
            var it = new List<string>();
            // Path points are separated by commas. The invariant culture keeps commas out of the
            // numbers, so the split on ',' in Unpack stays unambiguous.
            foreach (var p in Path) it.Add(F(p.X) + " " + F(p.Z));
            A("path", string.Join(",", it.ToArray()));
            A("road", F(RoadFrom) + " " + F(RoadTo));
            A("fu", D(FormUntil)); A("su", D(SellUntil)); A("ru", D(RaidUntil));
            A("raid", ((int)Raid).ToString(CultureInfo.InvariantCulture));
            A("rl", ((int)RaidLeg).ToString(CultureInfo.InvariantCulture));
            A("ra", F(RaidAt));
            A("rob", Robbed ? "1" : "0");
            A("buy", Clean(Bought));
            A("bc", BoughtCount.ToString(CultureInfo.InvariantCulture));
            A("hb", HomeBiome.ToString(CultureInfo.InvariantCulture));
            A("ec", EscortClosed ? "1" : "0");
            var es = new List<string>();
            foreach (var e in Escorts) es.Add(e.ToString(CultureInfo.InvariantCulture));
            A("esc", string.Join(",", es.ToArray()));
            // Each member name is cleaned, so a name with a comma loses the comma rather than
            // turning into two members.
            A("mem", string.Join(",", Members.ConvertAll(Clean).ToArray()));

            A("pack", Clean(Pack));
            A("vis", Clean(Visitor));
            A("rai", string.Join(",", Raiders.ConvertAll(Clean).ToArray()));
            return sb.ToString();
        }

        /// <summary>
        /// Null becomes "", and ';', '=' and ',' are removed, so "a;b=c,d" becomes "abcd".
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace(";", "").Replace("=", "").Replace(",", ""); }

        public static CaravanTrip54 Unpack(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            try
            {
                var kv = new Dictionary<string, string>(StringComparer.Ordinal);
                // A part with no '=', or one that starts with '=', is skipped. When a key repeats,
                // the later value replaces the earlier one.
                foreach (var part in s.Split(';'))
                {
                    int i = part.IndexOf('=');
                    if (i > 0) kv[part.Substring(0, i)] = part.Substring(i + 1);
                }
                string ver; if (!kv.TryGetValue("v", out ver) || ver != "1") return null;
                var t = new CaravanTrip54();
                t.Id = L(kv, "id"); t.HomeId = L(kv, "hid"); t.DestId = L(kv, "did");
                t.Home = S(kv, "h"); t.Dest = S(kv, "d");
                // The kind values are cast without range checks. Only Phase is validated, near the
                // end.
                t.HomeKind = (PlaceKind43)I(kv, "hk"); t.DestKind = (PlaceKind43)I(kv, "dk");
                var hp = P(S(kv, "hp")); var dp = P(S(kv, "dp"));
                // A missing "hp" or "dp" key reaches P as "", which splits into a single field and
                // gives null, so the whole trip is rejected.
                if (hp == null || dp == null) return null;
                t.HomeX = hp.X; t.HomeZ = hp.Z; t.DestX = dp.X; t.DestZ = dp.Z;
                t.Phase = (TripPhase54)I(kv, "ph"); t.Progress = Fl(S(kv, "pr"));
                foreach (var q in S(kv, "path").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var pp = P(q); if (pp == null) return null;
                    t.Path.Add(pp);
                }
                // Two points are the minimum the path needs. One parsable point, or none, makes
                // the whole trip invalid.
                if (t.Path.Count < 2) return null;
                var rd = P(S(kv, "road"));
                // The road pair is optional. Without it, RoadFrom and RoadTo keep their default of
                // 0.
                if (rd != null) { t.RoadFrom = rd.X; t.RoadTo = rd.Z; }
                t.FormUntil = Db(S(kv, "fu")); t.SellUntil = Db(S(kv, "su")); t.RaidUntil = Db(S(kv, "ru"));
                t.Raid = (RaidState54)I(kv, "raid"); t.RaidLeg = (TripPhase54)I(kv, "rl");
                t.RaidAt = Fl(S(kv, "ra")); t.Robbed = S(kv, "rob") == "1";
                t.Bought = S(kv, "buy"); t.BoughtCount = I(kv, "bc"); t.HomeBiome = I(kv, "hb");
                t.EscortClosed = S(kv, "ec") == "1";
                foreach (var e in S(kv, "esc").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // An escort entry is kept only if it parses, is not zero and has not been
                    // added already. "5,0,5,x" gives [5].
                    long id; if (long.TryParse(e, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id != 0 && !t.Escorts.Contains(id)) t.Escorts.Add(id);
                }
                t.Members.AddRange(S(kv, "mem").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                t.Pack = S(kv, "pack"); t.Visitor = S(kv, "vis");
                t.Raiders.AddRange(S(kv, "rai").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                // This check runs after every field has been read. A phase value of 0 is rejected
                // along with any value that is not defined in TripPhase54.
                if (!Enum.IsDefined(typeof(TripPhase54), t.Phase) || t.Phase == 0) return null;
                return t;
            }
            catch { return null; }
        }

        /// <summary>
        /// A missing key, or a null value, reads as "". The numeric helpers below therefore see a
        /// failed parse and fall back to 0.
        /// </summary>
        static string S(Dictionary<string, string> kv, string k) { string v; return kv.TryGetValue(k, out v) ? (v ?? "") : ""; }
        static long L(Dictionary<string, string> kv, string k) { long v; return long.TryParse(S(kv, k), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0L; }
        static int I(Dictionary<string, string> kv, string k) { int v; return int.TryParse(S(kv, k), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0; }
        /// <summary>
        /// Fl also turns NaN and infinities into 0, so Progress and RaidAt are always finite after
        /// Unpack.
        /// </summary>
        static float Fl(string s) { float v; return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !float.IsNaN(v) && !float.IsInfinity(v) ? v : 0f; }
        static double Db(string s) { double v; return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0.0; }
        /// <summary>
        /// The text must be exactly two finite floats separated by one space. "1 2" gives (1, 2),
        /// while "1", "1 2 3" and "NaN 2" all give null.
        /// </summary>
        static Pt54 P(string s) { var f = (s ?? "").Split(' '); if (f.Length != 2) return null; float a, b; if (!float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out a) || !float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out b) || float.IsNaN(a) || float.IsNaN(b) || float.IsInfinity(a) || float.IsInfinity(b)) return null; return new Pt54(a, b); }
    }
}
