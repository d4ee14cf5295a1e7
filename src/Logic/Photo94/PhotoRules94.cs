/*
 * Parses the words after the command into a verb plus a filter or name, and decides whether that
 * verb may run. Refusal takes into account the sender's rights, the kind of server, the host,
 * other players and any run already going. PhotoPieces94 gives each piece at most one reason for
 * being left out and turns the counts into a short line. PhotoPlot94 picks a centre ahead of the
 * player and lays out a grid of ground probes there. It takes the highest probe as the base and
 * finds how far the pieces spread, so they can be hidden.
 */
using System;

namespace ZaltaVel.Logic.Photo94
{
    /// <summary>
    /// Parse leaves Verb at its default for any malformed input, and Refusal answers a None verb
    /// with the usage token.
    /// </summary>
    public sealed class PhotoArgs94
    {
        public const string Designs = "designs";
        public const string Layouts = "layouts";
        public const string Buildings = "buildings";
        public PhotoVerb94 Verb;
        public string Filter = "";
        public string Name = "";

        /// <summary>
        /// a[0] is the command word and is ignored. The verb in a[1] is lowercased, and the
        /// remaining non-empty words are joined with single spaces. ["photo","all","Layouts"] gives
        /// All with filter "layouts". ["photo","stop","now"] leaves the verb unset. A design or
        /// layout name keeps its case.
        /// </summary>
        public static PhotoArgs94 Parse(string[] a)
        {
            PhotoArgs94 r = new PhotoArgs94();
            if (a == null || a.Length < 2) return r;
            string verb = (a[1] ?? "").ToLowerInvariant();
            string rest = string.Join(" ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.Skip(a, 2), w => !string.IsNullOrEmpty(w)))).Trim();
            switch (verb)
            {
                case "all":
                    string filter = rest.ToLowerInvariant();
                    // Any other filter word leaves the verb unset rather than ignoring the word.
                    if (filter.Length == 0 || filter == Designs || filter == Layouts || filter == Buildings)
                    {
                        r.Verb = PhotoVerb94.All;
                        r.Filter = filter;
                    }
                    break;
                case "design":
                    if (rest.Length > 0) { r.Verb = PhotoVerb94.Design; r.Name = rest; }
                    break;
                case "layout":
                    if (rest.Length > 0) { r.Verb = PhotoVerb94.Layout; r.Name = rest; }
                    break;
                case "resume":
                    if (rest.Length == 0) r.Verb = PhotoVerb94.Resume;
                    break;
                case "stop":
                    if (rest.Length == 0) r.Verb = PhotoVerb94.Stop;
                    break;
                case "status":
                    if (rest.Length == 0) r.Verb = PhotoVerb94.Status;
                    break;
                case "clean":
                    if (rest.Length == 0) r.Verb = PhotoVerb94.Clean;
                    break;
            }
            return r;
        }

        /// <summary>
        /// These are the verbs that begin a run; Stop, Status and Clean do not.
        /// </summary>
        public static bool Starts(PhotoVerb94 v) { return v == PhotoVerb94.All || v == PhotoVerb94.Design || v == PhotoVerb94.Layout || v == PhotoVerb94.Resume; }
    }

    public static class PhotoRules94
    {
        /// <summary>
        /// Returns null when the verb may go ahead, and otherwise a token or formatted text. The
        /// order of the checks decides which message wins. A non-admin always gets the admin
        /// refusal, even with no verb. A dedicated server is checked before the host. An admin host
        /// with two others asking for a design gets the alone message formatted with 2.
        /// </summary>
        public static string Refusal(PhotoVerb94 verb, bool admin, bool dedicated, bool senderIsHost, int otherPlayers, bool running)
        {
            if (!admin) return Ids94photo.TokRefusedAdmin;
            if (verb == PhotoVerb94.None) return Ids94photo.TokUsage;
            // Clean is refused only while a run is going, whoever the host is.
            if (verb == PhotoVerb94.Clean) return running ? Ids94photo.TokRefusedBusy : null;
            if (dedicated) return Ids94photo.TokRefusedDedicated;
            if (!senderIsHost) return Ids94photo.TokRefusedHost;
            // Status and Stop take no picture, so other players do not refuse them.
            if (verb == PhotoVerb94.Status || verb == PhotoVerb94.Stop) return null;
            // A picture is only taken while the host is alone on the world.
            if (otherPlayers > 0)
                return VgLang.T(Ids94photo.TokRefusedAlone, otherPlayers);
            // This is checked after the player count, so a busy refusal only appears once the host
            // is alone.
            if (running) return Ids94photo.TokRefusedBusy;
            return null;
        }

        // Whether a photo run in progress must stop because another player arrived.
        public static bool MustStop(int otherPlayers) { return otherPlayers > 0; }
    }

    public static class PhotoPieces94
    {
        /// <summary>
        /// The first true flag wins, in the order missing, creature, spawner, ground change,
        /// marker. A piece that is both a character and a spawner counts as a creature.
        /// </summary>
        public static PhotoSkip94 Skip(bool exists, bool character, bool spawner, bool terrainOp, bool marker)
        {
            if (!exists) return PhotoSkip94.Missing;
            if (character) return PhotoSkip94.Creature;
            if (spawner) return PhotoSkip94.Spawner;
            if (terrainOp) return PhotoSkip94.GroundChange;
            if (marker) return PhotoSkip94.Marker;
            return PhotoSkip94.None;
        }

        // The skipped counts per reason, joined with commas.
        public static string SkippedText(System.Collections.Generic.IDictionary<PhotoSkip94, int> counts)
        {
            // Entries follow the enum's declared order, and None, zero and negative counts are
            // left out. {Marker: 2} gives "2 markers", and null or empty input gives "".
            if (counts == null) return "";
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
            foreach (PhotoSkip94 k in Enum.GetValues(typeof(PhotoSkip94)))
            {
                if (k == PhotoSkip94.None) continue;
                int n;
                if (!counts.TryGetValue(k, out n) || n <= 0) continue;
                parts.Add(n.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + Word(k));
            }
            return string.Join(", ", parts.ToArray());
        }

        private static string Word(PhotoSkip94 k)
        {
            switch (k)
            {
                case PhotoSkip94.Missing: return "missing";
                case PhotoSkip94.Creature: return "creatures";
                case PhotoSkip94.Spawner: return "spawners";
                case PhotoSkip94.GroundChange: return "ground changers";
                case PhotoSkip94.Marker: return "markers";
                // Any value not named above is shown by its enum name.
                default: return k.ToString();
            }
        }
    }

    public static class PhotoPlot94
    {
        public const float Gap = 6f;
        public const float LoadRange = 150f;
        public const int Samples = 5;
        public const float UnevenNote = 0.5f;

        // A point ahead of the player, along the direction they face.
        public static float[] Centre(float px, float pz, float fx, float fz, float reach)
        {
            // The facing is reduced to a flat direction. A zero or NaN facing falls back to +z.
            // The distance is min(reach + 6, max(0, 150 − reach)). A reach of 10 gives 16, a reach
            // of 100 gives 50, and a reach of 150 or more gives 0, which puts the centre on the
            // player.
            double d = Math.Sqrt(fx * fx + fz * fz);
            double nx = 0, nz = 1;
            if (d > 0.0001 && !double.IsNaN(d)) { nx = fx / d; nz = fz / d; }
            // NaN and negative reach both become 0.
            reach = float.IsNaN(reach) || reach < 0f ? 0f : reach;
            // Never further out than the game loads.
            float dist = (float)Math.Min(reach + Gap, Math.Max(0f, LoadRange - reach));
            return new[] { (float)(px + nx * dist), (float)(pz + nz * dist) };
        }

        // A five by five grid across the bounds, so a mound does not hide its own corners.
        public static System.Collections.Generic.List<float[]> SamplePoints(float cx, float cz, float minX, float maxX, float minZ, float maxZ)
        {
            System.Collections.Generic.List<float[]> pts = new System.Collections.Generic.List<float[]>();
            // Steps are a quarter of the span and include both edges, giving 25 points. With minX
            // −4 and maxX 4 the x offsets are −4, −2, 0, 2 and 4.
            for (int i = 0; i < Samples; i++)
                for (int j = 0; j < Samples; j++)
                    pts.Add(new[] { cx + minX + (maxX - minX) * i / (Samples - 1), cz + minZ + (maxZ - minZ) * j / (Samples - 1) });
            return pts;
        }

        // The highest level the probes found, and how far apart the highest and lowest were.
        public static float Base(System.Collections.Generic.IEnumerable<float> heights, float fallback, out float uneven)
        {
            // NaN and infinite heights are ignored. Heights 1, 3 and 2 give a base of 3 and an
            // unevenness of 2. With no usable height the fallback is returned and the unevenness
            // is 0.
            float low = float.MaxValue, high = float.MinValue;
            foreach (float h in heights ?? System.Linq.Enumerable.Empty<float>())
            {
                if (float.IsNaN(h) || float.IsInfinity(h)) continue;
                low = Math.Min(low, h); high = Math.Max(high, h);
            }
            if (high == float.MinValue) { uneven = 0f; return fallback; }
            uneven = high - low;
            return high;
        }

        // How far out the pieces reach from the centre, plus a small margin.
        public static float HideRadius(System.Collections.Generic.IEnumerable<PhotoView94> views, float cx, float cz)
        {
            // Only the horizontal distance counts, and with no views the radius is just the 2
            // margin.
            float far = 0f;
            foreach (PhotoView94 v in views ?? System.Linq.Enumerable.Empty<PhotoView94>())
            {
                float dx = v.Pos.X - cx, dz = v.Pos.Z - cz;
                far = Math.Max(far, (float)Math.Sqrt(dx * dx + dz * dz));
            }
            return far + 2f;
        }
    }
}
