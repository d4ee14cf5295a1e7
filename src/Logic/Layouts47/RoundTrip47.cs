using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ZaltaVel.Logic.Layouts47;

public static class RoundTrip47
{
    /// <summary>
    /// Parse compares against the same literals these constants hold.
    /// </summary>
    public const string Word = "layout";

    public const string PlaceWord = "place";

    public const string CaptureWord = "capture";

    public const string ImportWord = "import";

    public const string ExportWord = "export";

    /// <summary>
    /// Parse returns NotMine for these subcommands instead of Usage, so they are declined rather
    /// than reported as misuse.
    /// </summary>
    public static readonly string[] Part1Words = new string[2] { "list", "reload" };

    public const string RpcAimAsk = "VG_L47_AimAsk";

    public const string RpcAim = "VG_L47_Aim";

    public static readonly string[] Rpcs = new string[2] { "VG_L47_AimAsk", "VG_L47_Aim" };

    public const string KeyLayout = "vg_l47_layout";

    public const string KeyFlags = "vg_l47_flags";

    public const string KeyPart = "vg_l47_part";

    public const string KeyFloor = "vg_l47_floor";

    /// <summary>
    /// Bit flags combined into PlaceOp47.Flags by Placement and read back from a captured object's
    /// Flags in Capture.
    /// </summary>
    public const int FlagIndestructible = 1;

    public const int FlagNoCollapse = 2;

    public const string KeyStandIn = "vg_l47_standin";

    public const string PathRefusedToken = "$vg_cmd_l47_path_refused";

    public const string StandInPrefab = "sign";

    /// <summary>
    /// ReadText requires this prefix (in any case), and MarkerText and OriginText write it.
    /// </summary>
    public const string TextPrefix = "VG:";

    public const string OriginWord = "origin";

    /// <summary>
    /// CheckAim uses these two limits: aim replies farther than 60 units or older than 30 seconds
    /// are rejected.
    /// </summary>
    public const float MaxAimDistance = 60f;

    public const double AimTimeoutSeconds = 30.0;

    /// <summary>
    /// Parse accepts capture radii from 1 to 100 inclusive.
    /// </summary>
    public const float MinCaptureRadius = 1f;

    public const float MaxCaptureRadius = 100f;

    public const int DefaultPieceCap = 20000;

    public const long MaxBlueprintBytes = 8388608L;

    /// <summary>
    /// Upper bounds enforced by SanitizeLayoutName and SanitizeBlueprintName, measured after
    /// trimming.
    /// </summary>
    public const int MaxNameLength = 64;

    public const int MaxBlueprintNameLength = 100;

    public const string GroundAir = "air";

    public static Func<string, LayoutFile47> Lookup;

    /// <summary>
    /// Optional provider for the piece cap; when it is null, Cap uses DefaultPieceCap.
    /// </summary>
    public static Func<int> PieceCap;

    public static Action<string> OverrideWritten;

    public static bool StandInNoSupport(bool flagged, long creator)
    {
        return flagged && creator == 0;
    }

    /// <summary>
    /// Clamped to at least 1, so a provider returning 0 or a negative number yields 1. With no
    /// provider the result is 20000.
    /// </summary>
    public static int Cap => Math.Max(1, PieceCap?.Invoke() ?? DefaultPieceCap);

    /// <summary>
    /// Maps a split command line to a LayoutCommand47 and fills args. The first word must be
    /// "layout" (in any case), otherwise NotMine is returned. The subcommand is matched
    /// case-insensitively. The accepted shapes are place NAME, export NAME, capture NAME RADIUS
    /// [KIND] and import BLUEPRINT NAME [KIND]. The Raw fields keep the user's text for messages
    /// even when sanitizing fails. Example: "layout capture Ruins 12.5" gives Name "ruins", Radius
    /// 12.5 and Kind null, and returns Capture.
    /// </summary>
    public static LayoutCommand47 Parse(string[] a, out LayoutArgs47 args)
    {
        args = new LayoutArgs47();
        if (a == null || a.Length == 0 || !string.Equals(a[0], "layout", StringComparison.OrdinalIgnoreCase))
        {
            return LayoutCommand47.NotMine;
        }
        if (a.Length < 2)
        {
            return LayoutCommand47.Usage;
        }
        string subcommand = a[1].ToLowerInvariant();
        if (Array.IndexOf(Part1Words, subcommand) >= 0)
        {
            return LayoutCommand47.NotMine;
        }
        switch (subcommand)
        {
            case "place":
            {
                if (a.Length != 3)
                {
                    return LayoutCommand47.Usage;
                }
                args.RawName = a[2];
                args.Name = SanitizeLayoutName(a[2]);
                return (args.Name != null) ? LayoutCommand47.Place : LayoutCommand47.BadName;
            }
            case "export":
            {
                if (a.Length != 3)
                {
                    return LayoutCommand47.Usage;
                }
                args.RawName = a[2];
                args.Name = SanitizeLayoutName(a[2]);
                return (args.Name != null) ? LayoutCommand47.Export : LayoutCommand47.BadName;
            }
            case "capture":
                if (a.Length != 4 && a.Length != 5)
                {
                    return LayoutCommand47.Usage;
                }
                args.RawName = a[2];
                args.Name = SanitizeLayoutName(a[2]);
                if (args.Name == null)
                {
                    return LayoutCommand47.BadName;
                }
                // The radius is parsed with the invariant culture. NaN fails every comparison, so
                // it needs its own check. Infinity is caught by the upper bound.
                if (!float.TryParse(a[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var radius) || float.IsNaN(radius) || radius < MinCaptureRadius || radius > MaxCaptureRadius)
                {
                    return LayoutCommand47.BadRadius;
                }
                args.Radius = radius;
                // The kind is optional. When given, it must match an entry of LayoutKinds47.All,
                // and the canonical spelling from that list is stored rather than the typed one.
                if (a.Length == 5)
                {
                    args.Kind = KindOf(a[4]);
                    args.RawKind = a[4];
                    if (args.Kind == null)
                    {
                        return LayoutCommand47.BadKind;
                    }
                }
                return LayoutCommand47.Capture;
            case "import":
                if (a.Length != 4 && a.Length != 5)
                {
                    return LayoutCommand47.Usage;
                }
                args.RawBlueprint = a[2];
                args.Blueprint = SanitizeBlueprintName(a[2]);
                args.RawName = a[3];
                args.Name = SanitizeLayoutName(a[3]);
                // A bad blueprint name is reported before the layout name. RawName is switched to
                // the blueprint text so that the BadName message quotes the argument that actually
                // failed.
                if (args.Blueprint == null)
                {
                    args.RawName = a[2];
                    return LayoutCommand47.BadName;
                }
                if (args.Name == null)
                {
                    return LayoutCommand47.BadName;
                }
                if (a.Length == 5)
                {
                    args.Kind = KindOf(a[4]);
                    args.RawKind = a[4];
                    if (args.Kind == null)
                    {
                        return LayoutCommand47.BadKind;
                    }
                }
                return LayoutCommand47.Import;
            default:
                return LayoutCommand47.Usage;
        }
    }

    /// <summary>
    /// Case-insensitive lookup that returns the canonical entry from LayoutKinds47.All, or null
    /// when nothing matches.
    /// </summary>
    public static string KindOf(string word)
    {
        return System.Linq.Enumerable.FirstOrDefault(LayoutKinds47.All, (string k) => string.Equals(k, word, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Trims and lower-cases the name, strips one trailing ".json", and then accepts only a-z, 0-9,
    /// '-' and '_', up to 64 characters. It returns null on any failure. Example: " My_Camp.JSON "
    /// becomes "my_camp", while ".json", "a b" and "-camp" all return null.
    /// </summary>
    public static string SanitizeLayoutName(string raw)
    {
        if (raw == null)
        {
            return null;
        }
        string name = raw.Trim().ToLowerInvariant();
        if (name.EndsWith(".json", StringComparison.Ordinal))
        {
            name = name.Substring(0, name.Length - 5);
        }
        if (name.Length == 0 || name.Length > MaxNameLength)
        {
            return null;
        }
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '-' && c != '_')
            {
                return null;
            }
        }
        // By this point only '-' and '_' are possible non-alphanumerics, so this check rejects
        // names that begin with either of them.
        if (!char.IsLetterOrDigit(name[0]))
        {
            return null;
        }
        return name;
    }

    /// <summary>
    /// Keeps the original case and allows letters, digits, '-', '_' and '.', up to 100 characters.
    /// It rejects empty input, any "..", and a leading dot. char.IsLetterOrDigit also admits
    /// non-ASCII letters.
    /// </summary>
    public static string SanitizeBlueprintName(string raw)
    {
        if (raw == null)
        {
            return null;
        }
        string name = raw.Trim();
        if (name.Length == 0 || name.Length > MaxBlueprintNameLength || name.Contains("..") || name[0] == '.')
        {
            return null;
        }
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (!char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != '.')
            {
                return null;
            }
        }
        return name;
    }

    /// <summary>
    /// Returns the file names to try for a blueprint. If the name already ends in .blueprint or
    /// .vbuild (checked case-insensitively), only the name itself is returned; otherwise both
    /// extensions are appended, .blueprint first. Example: "tower" gives "tower.blueprint" and then
    /// "tower.vbuild". A null input gives an empty array.
    /// </summary>
    public static string[] BlueprintCandidates(string sanitized)
    {
        if (sanitized == null)
        {
            return new string[0];
        }
        string lower = sanitized.ToLowerInvariant();
        if (lower.EndsWith(".blueprint", StringComparison.Ordinal) || lower.EndsWith(".vbuild", StringComparison.Ordinal))
        {
            return new string[1] { sanitized };
        }
        return new string[2] { sanitized + ".blueprint", sanitized + ".vbuild" };
    }

    /// <summary>
    /// Joins a bare file name onto root and returns the full path only when that path sits directly
    /// inside root; otherwise it returns null. Empty inputs, separators, ':', "..", invalid
    /// file-name characters, and any exception thrown while resolving the path all yield null.
    /// </summary>
    public static string SafeCombine(string root, string file)
    {
        if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(file))
        {
            return null;
        }
        if (file.IndexOfAny(new char[3] { '/', '\\', ':' }) >= 0 || file.Contains("..") || file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return null;
        }
        try
        {
            string fullRoot = Path.GetFullPath(root);
            string trimmedRoot = fullRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(Path.Combine(trimmedRoot, file));
            // The resolved path's parent directory must equal the root with its trailing
            // separators removed, compared ignoring case. This refuses any name that would land in
            // a subfolder or outside the root.
            if (!string.Equals(Path.GetDirectoryName(fullPath)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), trimmedRoot, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return fullPath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Override layout folder under the given config folder. A null config folder produces a
    /// relative path.
    /// </summary>
    public static string OverrideRoot(string bepinexConfig)
    {
        return Path.Combine(bepinexConfig ?? "", "Zenmenia", "layouts");
    }

    public static string PlanBuildRoot(string bepinexConfig)
    {
        return Path.Combine(bepinexConfig ?? "", "PlanBuild", "blueprints");
    }

    /// <summary>
    /// Bundled default layouts live under the plugin folder.
    /// </summary>
    public static string DefaultRoot(string pluginFolder)
    {
        return Path.Combine(pluginFolder ?? "", "layouts", "default");
    }

    /// <summary>
    /// Writes text to root/file. It returns null on success, the path-refused token when
    /// SafeCombine rejects the name, or the exception message on any I/O failure. fullPath is set
    /// in every case and is null when the name is refused. An existing target is first copied to
    /// file + "." + a UTC yyyyMMdd-HHmmss stamp + ".bak".
    /// </summary>
    public static string WriteFileSafely(string root, string file, string text, DateTime nowUtc, out string fullPath)
    {
        fullPath = SafeCombine(root, file);
        if (fullPath == null)
        {
            return "$vg_cmd_l47_path_refused";
        }
        try
        {
            // The root is created before any file operation, so the first write into a fresh
            // folder succeeds.
            Directory.CreateDirectory(Path.GetFullPath(root));
            if (File.Exists(fullPath))
            {
                string backupPath = SafeCombine(root, file + "." + nowUtc.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".bak");
                // If the backup name is refused, the write goes ahead without a backup. A backup
                // with the same second's stamp is overwritten.
                if (backupPath != null)
                {
                    File.Copy(fullPath, backupPath, overwrite: true);
                }
            }
            // The full text goes to a .tmp sibling first, as UTF-8 without a byte-order mark. Only
            // then is the target deleted and replaced by a move, so a failure while writing the
            // text leaves the previous file untouched.
            string tempPath = fullPath + ".tmp";
            File.WriteAllText(tempPath, text ?? "", new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }
            File.Move(tempPath, fullPath);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Rotates local (lx, lz) about the vertical axis by the frame yaw in degrees, adds the frame
    /// position, and subtracts Lift from the height, so a local y equal to Lift lands at the
    /// frame's Y. Example: with yaw 90, frame (10, 5, 20) and Lift 0, local (1, 0, 0) maps to (10,
    /// 5, 19).
    /// </summary>
    public static void ToWorld(float lx, float ly, float lz, Frame47 f, out float x, out float y, out float z)
    {
        double radians = f.Yaw * Math.PI / 180.0;
        float cos = (float)Math.Cos(radians);
        float sin = (float)Math.Sin(radians);
        x = f.X + lx * cos + lz * sin;
        y = f.Y + (ly - f.Lift);
        z = f.Z - lx * sin + lz * cos;
    }

    /// <summary>
    /// Inverse of ToWorld: subtracts the frame position, rotates by the negative yaw, and adds Lift
    /// back. Example: world (10, 5, 19) in the same frame gives local (1, 0, 0).
    /// </summary>
    public static void ToLocal(float wx, float wy, float wz, Frame47 f, out float x, out float y, out float z)
    {
        double radians = f.Yaw * Math.PI / 180.0;
        float cos = (float)Math.Cos(radians);
        float sin = (float)Math.Sin(radians);
        float dx = wx - f.X;
        float dz = wz - f.Z;
        x = dx * cos - dz * sin;
        y = wy - f.Y + f.Lift;
        z = dx * sin + dz * cos;
    }

    /// <summary>
    /// Composes the frame-yaw quaternion with the local Euler rotation and normalizes the result.
    /// Missing Euler components read as 0.
    /// </summary>
    public static Q47 RotToWorld(float[] localEuler, float yaw)
    {
        Q47 q = Q47.Yaw(yaw).Mul(Q47.FromEuler(E(localEuler, 0), E(localEuler, 1), E(localEuler, 2)));
        return q.Normalized();
    }

    /// <summary>
    /// Cancels the frame yaw by composing with the opposite yaw, then converts to Euler angles
    /// tidied by RoundEuler.
    /// </summary>
    public static float[] RotToLocal(Q47 world, float yaw)
    {
        Q47 q = Q47.Yaw(0f - yaw).Mul(world);
        q = q.Normalized();
        return RoundEuler(q.ToEuler());
    }

    /// <summary>
    /// A null or short array reads as 0, so a malformed position or rotation array does not throw.
    /// </summary>
    private static float E(float[] e, int i)
    {
        if (e == null || e.Length <= i)
        {
            return 0f;
        }
        return e[i];
    }

    /// <summary>
    /// Rounds half away from zero. A zero result is returned as 0f, so for example -0.0004 at 3
    /// decimals becomes plain 0 rather than negative zero.
    /// </summary>
    public static float Round(float v, int decimals)
    {
        double rounded = Math.Round(v, decimals, MidpointRounding.AwayFromZero);
        return (rounded == 0.0) ? 0f : ((float)rounded);
    }

    /// <summary>
    /// Rounds each of the first three angles to 2 decimals and wraps them into [0, 360). Example:
    /// -90 becomes 270, and 359.996 rounds to 360, which wraps to 0. Any value at or above 359.995
    /// after wrapping is forced to 0. The input must have at least three elements.
    /// </summary>
    public static float[] RoundEuler(float[] e)
    {
        float[] angles = new float[3];
        for (int i = 0; i < 3; i++)
        {
            double angle = Math.Round(e[i], 2, MidpointRounding.AwayFromZero) % 360.0;
            if (angle < 0.0)
            {
                angle += 360.0;
            }
            if (angle >= 359.995)
            {
                angle = 0.0;
            }
            angles[i] = ((angle == 0.0) ? 0f : ((float)angle));
        }
        return angles;
    }

    /// <summary>
    /// Positions are kept to 3 decimals, with negative zero removed.
    /// </summary>
    public static float[] RoundPos(float x, float y, float z)
    {
        return new float[3]
        {
            Round(x, 3),
            Round(y, 3),
            Round(z, 3)
        };
    }

    /// <summary>
    /// Passes (0, 0, 1) through q.Rotate and takes atan2(x, z) in degrees, mapped to [0, 360).
    /// Example: a result of (1, 0, 0) gives 90. When both x and z are within 1e-6 of zero the
    /// heading is undefined, and 0 is returned.
    /// </summary>
    public static float YawOf(Q47 q)
    {
        q.Rotate(0f, 0f, 1f, out var x, out var _, out var z);
        if (Math.Abs(x) < 1E-06f && Math.Abs(z) < 1E-06f)
        {
            return 0f;
        }
        double degrees = Math.Atan2(x, z) * 180.0 / Math.PI;
        if (degrees < 0.0)
        {
            degrees += 360.0;
        }
        return (float)degrees;
    }

    /// <summary>
    /// A layout is floating when Ground is "air" in any case. A null layout is not floating.
    /// </summary>
    public static bool IsFloating(LayoutFile47 l)
    {
        return l != null && string.Equals(l.Ground, "air", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Computes the height offset that placement subtracts: the lowest y among all pieces and
    /// markers, rounded to 3 decimals. For ground layouts, a lowest y at or below 0 gives 0;
    /// floating layouts keep the value even when it is negative. A layout with no pieces or markers
    /// gives 0. Example: if the lowest piece has y 2.5, Lift is 2.5 and that piece sits at the aim
    /// point's height.
    /// </summary>
    public static float LiftFor(LayoutFile47 l)
    {
        double lowest = float.MaxValue;
        foreach (LayoutPiece47 piece in l.Pieces)
        {
            lowest = Math.Min(lowest, E(piece.Pos, 1));
        }
        foreach (LayoutMarker47 marker in l.Markers)
        {
            lowest = Math.Min(lowest, E(marker.Pos, 1));
        }
        if (lowest == float.MaxValue)
        {
            return 0f;
        }
        if (IsFloating(l))
        {
            return Round((float)lowest, 3);
        }
        if (lowest <= 0.0)
        {
            return 0f;
        }
        return Round((float)lowest, 3);
    }

    public static string MarkerText(LayoutMarker47 m)
    {
        StringBuilder stringBuilder = new StringBuilder("VG:").Append(m.Type ?? "");
        if (m.Floor >= 0)
        {
            stringBuilder.Append('@').Append(m.Floor.ToString(CultureInfo.InvariantCulture));
        }
        if (!string.IsNullOrEmpty(m.Data))
        {
            stringBuilder.Append(' ').Append(Escape(m.Data));
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// The lift is appended only when it is non-zero, formatted by Num, so a lift of 2.5 gives
    /// "VG:origin 2.5".
    /// </summary>
    public static string OriginText(float lift)
    {
        if (lift != 0f)
        {
            return "VG:origin " + Num(lift);
        }
        return "VG:origin";
    }

    public static StandIn47 ReadText(string text)
    {
        StandIn47 standIn = new StandIn47();
        if (string.IsNullOrEmpty(text))
        {
            return standIn;
        }
        string body = text.Trim();
        if (!body.StartsWith("VG:", StringComparison.OrdinalIgnoreCase))
        {
            return standIn;
        }
        body = body.Substring("VG:".Length);
        int space = body.IndexOf(' ');
        string head = ((space < 0) ? body : body.Substring(0, space));
        string rest = ((space < 0) ? "" : body.Substring(space + 1).Trim());
        if (string.Equals(head, "origin", StringComparison.OrdinalIgnoreCase))
        {
            standIn.Kind = StandInKind47.Origin;
            if (rest.Length > 0 && float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var lift) && !float.IsNaN(lift) && !float.IsInfinity(lift))
            {
                standIn.Lift = lift;
            }
            return standIn;
        }
        int at = head.IndexOf('@');
        string typeName = ((at < 0) ? head : head.Substring(0, at));
        int floor = -1;
        if (at >= 0 && !int.TryParse(head.Substring(at + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out floor))
        {
            return standIn;
        }
        string markerType = System.Linq.Enumerable.FirstOrDefault(MarkerTypes47.All, (string x) => string.Equals(x, typeName, StringComparison.OrdinalIgnoreCase));
        if (markerType == null)
        {
            return standIn;
        }
        standIn.Kind = StandInKind47.Marker;
        standIn.Type = markerType;
        // Floors below -1 are clamped to -1, which means "no floor".
        standIn.Floor = ((floor < -1) ? (-1) : floor);
        standIn.Data = Unescape(rest);
        return standIn;
    }

    /// <summary>
    /// Replaces '%', ';', ',', newline and carriage return with '%' plus two hex digits. Escaping
    /// '%' itself keeps the mapping reversible by Unescape.
    /// </summary>
    public static string Escape(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }
        StringBuilder stringBuilder = new StringBuilder();
        foreach (char c in s)
        {
            switch (c)
            {
                case '%':
                    stringBuilder.Append("%25");
                    break;
                case ';':
                    stringBuilder.Append("%3B");
                    break;
                case ',':
                    stringBuilder.Append("%2C");
                    break;
                case '\n':
                    stringBuilder.Append("%0A");
                    break;
                case '\r':
                    stringBuilder.Append("%0D");
                    break;
                default:
                    stringBuilder.Append(c);
                    break;
            }
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Decodes each '%' followed by two hex digits into that character code; any other '%' is kept
    /// literally. Example: "a%3Bb" gives "a;b", and "50%" stays "50%". A null input gives an empty
    /// string.
    /// </summary>
    public static string Unescape(string s)
    {
        if (string.IsNullOrEmpty(s) || s.IndexOf('%') < 0)
        {
            return s ?? "";
        }
        StringBuilder stringBuilder = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '%' && i + 2 < s.Length && int.TryParse(s.Substring(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
            {
                stringBuilder.Append((char)code);
                i += 2;
            }
            else
            {
                stringBuilder.Append(s[i]);
            }
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Invariant culture, at most three decimals and no trailing zeros: 2.50 gives "2.5", and 3
    /// gives "3".
    /// </summary>
    public static string Num(float v)
    {
        return v.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Maps a prefab name to a marker type. It returns "altar" when ElderDefs.ByAltar returns
    /// non-null, otherwise it tries exact names and the chest and spawner prefixes. Null means
    /// Capture stores the prefab as an ordinary piece unless its sign text says otherwise.
    /// </summary>
    public static string MarkerForPrefab(string prefab)
    {
        if (string.IsNullOrEmpty(prefab))
        {
            return null;
        }
        if (ElderDefs.ByAltar(prefab) != null)
        {
            return "altar";
        }
        if (prefab == "VG_LairDoor45")
        {
            return "sealed-door";
        }
        if (prefab.StartsWith("TreasureChest_", StringComparison.Ordinal))
        {
            return "chest";
        }
        if (prefab.StartsWith("Spawner_", StringComparison.Ordinal))
        {
            return "spawn";
        }
        switch (prefab)
        {
            case "VS_VillageHeart":
                return "heart";
            case "VS_BountyBoard":
                return "board";
            case "VS_CampTotem":
                return "totem";
            case "VS_Trader":
                return "trader";
            case "VS_Seer":
            case "VG_SeerAlfar":
            case "VG_SeerDvergr":
            case "VG_SeerTrenta":
                return "seer";
            default:
                return null;
        }
    }

    /// <summary>
    /// Characters, items and empty prefab names are never captured. Anything else qualifies if
    /// hasPiece, hasWearNTear, tagged, or a marker mapping applies.
    /// </summary>
    public static bool Captures(string prefab, bool isCharacter, bool isItem, bool hasPiece, bool hasWearNTear, bool tagged)
    {
        if (string.IsNullOrEmpty(prefab) || isCharacter || isItem)
        {
            return false;
        }
        return hasPiece || hasWearNTear || tagged || MarkerForPrefab(prefab) != null;
    }

    /// <summary>
    /// Builds place operations for a layout aimed at (hx, hy, hz) with the given yaw, which is
    /// rounded to 2 decimals. The first op is the origin sign at the aim point, carrying the
    /// layout's lift in its text. Every piece follows, then every marker as a sign, each converted
    /// with ToWorld and RotToWorld. Non-positive piece scales become 1. The frame used is returned
    /// through the out parameter.
    /// </summary>
    public static List<PlaceOp47> Placement(LayoutFile47 l, float hx, float hy, float hz, float yaw, out Frame47 frame)
    {
        frame = new Frame47
        {
            X = hx,
            Y = hy,
            Z = hz,
            Yaw = Round(yaw, 2),
            Lift = LiftFor(l)
        };
        List<PlaceOp47> ops = new List<PlaceOp47>(l.Pieces.Count + l.Markers.Count + 1)
        {
            new PlaceOp47
            {
                Prefab = "sign",
                X = hx,
                Y = hy,
                Z = hz,
                Rot = Q47.Yaw(frame.Yaw),
                Scale = 1f,
                Text = OriginText(frame.Lift),
                IsStandIn = true,
                IsOrigin = true,
                Floor = -1
            }
        };
        foreach (LayoutPiece47 piece in l.Pieces)
        {
            ToWorld(E(piece.Pos, 0), E(piece.Pos, 1), E(piece.Pos, 2), frame, out var x, out var y, out var z);
            ops.Add(new PlaceOp47
            {
                Prefab = piece.Prefab,
                X = x,
                Y = y,
                Z = z,
                Rot = RotToWorld(piece.Rot, frame.Yaw),
                Scale = ((piece.Scale <= 0f) ? 1f : piece.Scale),
                Flags = ((piece.Indestructible ? FlagIndestructible : 0) | (piece.NoCollapse ? FlagNoCollapse : 0)),
                Part = (piece.Part ?? ""),
                Floor = piece.Floor
            });
        }
        foreach (LayoutMarker47 marker in l.Markers)
        {
            ToWorld(E(marker.Pos, 0), E(marker.Pos, 1), E(marker.Pos, 2), frame, out var x2, out var y2, out var z2);
            ops.Add(new PlaceOp47
            {
                Prefab = "sign",
                X = x2,
                Y = y2,
                Z = z2,
                Rot = RotToWorld(marker.Rot, frame.Yaw),
                Scale = 1f,
                Text = MarkerText(marker),
                IsStandIn = true,
                Floor = marker.Floor
            });
        }
        return ops;
    }

    /// <summary>
    /// Turns objects near the admin point into a layout. The frame comes from the nearest origin
    /// sign within the radius, with yaw read from the sign's rotation and lift from its text.
    /// Without such a sign, the admin position and yaw are used with zero lift. Further origin
    /// signs are counted and dropped. Marker signs and marker prefabs become markers, and
    /// everything else becomes a piece.
    /// </summary>
    public static CaptureResult47 Capture(string name, IList<CapturedObject47> objects, float ax, float ay, float az, float adminYaw, float radius, LayoutFile47 template, string kind)
    {
        CaptureResult47 captureResult = new CaptureResult47();
        float radiusSq = radius * radius;
        // The radius test uses squared horizontal distance and ignores height. Example: with
        // radius 10, an object at x offset 6 and z offset 8 is kept, since 36 + 64 = 100.
        List<CapturedObject47> source = (from o in objects
        where o != null && ((o.X - ax) * (o.X - ax) + (o.Z - az) * (o.Z - az) <= radiusSq)
        select o).ToList();
        CapturedObject47 origin = null;
        float bestDistSq = float.MaxValue;
        // Ties go to the first origin sign found, because only a strictly smaller distance
        // replaces the current pick.
        foreach (CapturedObject47 candidate in source)
        {
            if (ReadText(candidate.Text).Kind == StandInKind47.Origin)
            {
                float distSq = (candidate.X - ax) * (candidate.X - ax) + (candidate.Z - az) * (candidate.Z - az);
                if (distSq < bestDistSq)
                {
                    bestDistSq = distSq;
                    origin = candidate;
                }
            }
        }
        Frame47 frame = ((origin != null) ? new Frame47
        {
            X = origin.X,
            Y = origin.Y,
            Z = origin.Z,
            Yaw = Round(YawOf(origin.Rot), 2),
            Lift = ReadText(origin.Text).Lift
        } : new Frame47
        {
            X = ax,
            Y = ay,
            Z = az,
            Yaw = Round(adminYaw, 2),
            Lift = 0f
        });
        captureResult.Frame = frame;
        captureResult.FromOriginSign = origin != null;
        LayoutFile47 layoutFile = new LayoutFile47
        {
            Name = (name ?? "")
        };
        // Donor candidates are tagged objects whose text ReadText does not recognize and that have
        // no marker mapping. Untagged pieces inherit from the nearest of these.
        List<CapturedObject47> tagged = (from o in source
        where o.Tagged && ReadText(o.Text).Kind == StandInKind47.None && MarkerForPrefab(o.Prefab) == null
        select o).ToList();
        float farthest = 0f;
        foreach (CapturedObject47 captured in source)
        {
            // The chosen origin sign defines the frame and is not stored in the layout.
            if (captured == origin)
            {
                continue;
            }
            StandIn47 standIn = ReadText(captured.Text);
            if (standIn.Kind == StandInKind47.Origin)
            {
                captureResult.ExtraOriginSigns++;
                continue;
            }
            ToLocal(captured.X, captured.Y, captured.Z, frame, out var x, out var y, out var z);
            // Horizontal reach in local space, used later to enlarge Radius.
            farthest = Math.Max(farthest, (float)Math.Sqrt(x * x + z * z));
            float[] pos = RoundPos(x, y, z);
            float[] rot = RotToLocal(captured.Rot, frame.Yaw);
            string markerType = MarkerForPrefab(captured.Prefab);
            // Marker text on a sign takes precedence over the prefab mapping. A marker prefab
            // stores its prefab name as Data, and keeps its floor only when it is tagged.
            if (standIn.Kind == StandInKind47.Marker)
            {
                layoutFile.Markers.Add(new LayoutMarker47
                {
                    Type = standIn.Type,
                    Pos = pos,
                    Rot = rot,
                    Data = (standIn.Data ?? ""),
                    Floor = standIn.Floor
                });
            }
            else if (markerType != null)
            {
                layoutFile.Markers.Add(new LayoutMarker47
                {
                    Type = markerType,
                    Pos = pos,
                    Rot = rot,
                    Data = captured.Prefab,
                    Floor = (captured.Tagged ? captured.Floor : (-1))
                });
            }
            else
            {
                LayoutPiece47 layoutPiece = new LayoutPiece47
                {
                    Prefab = captured.Prefab,
                    Pos = pos,
                    Rot = rot,
                    Scale = ((captured.Scale <= 0f) ? 1f : Round(captured.Scale, 3))
                };
                // Tagged pieces use their own flags, part and floor. Untagged pieces copy these
                // from the nearest donor in 3D and are counted in Inherited. With no donors, a
                // piece keeps its defaults.
                CapturedObject47 donor = (captured.Tagged ? captured : Nearest(tagged, captured));
                if (donor != null)
                {
                    layoutPiece.Indestructible = (donor.Flags & FlagIndestructible) != 0;
                    layoutPiece.NoCollapse = (donor.Flags & FlagNoCollapse) != 0;
                    layoutPiece.Part = (donor.Part ?? "");
                    layoutPiece.Floor = donor.Floor;
                    if (!captured.Tagged)
                    {
                        captureResult.Inherited++;
                    }
                }
                layoutFile.Pieces.Add(layoutPiece);
            }
        }
        // Pieces are ordered by part, height, x, z and prefab, and markers by type and position.
        // This makes the output order depend only on the captured content, not on the input order.
        List<LayoutPiece47> pieces = layoutFile.Pieces
            .OrderBy((LayoutPiece47 p) => p.Part, StringComparer.Ordinal)
            .ThenBy((LayoutPiece47 p) => p.Pos[1])
            .ThenBy((LayoutPiece47 p) => p.Pos[0])
            .ThenBy((LayoutPiece47 p) => p.Pos[2])
            .ThenBy((LayoutPiece47 p) => p.Prefab, StringComparer.Ordinal)
            .ToList();
        List<LayoutMarker47> markers = layoutFile.Markers
            .OrderBy((LayoutMarker47 m) => m.Type, StringComparer.Ordinal)
            .ThenBy((LayoutMarker47 m) => m.Pos[1])
            .ThenBy((LayoutMarker47 m) => m.Pos[0])
            .ThenBy((LayoutMarker47 m) => m.Pos[2])
            .ToList();
        layoutFile.Pieces.Clear();
        layoutFile.Pieces.AddRange(pieces);
        layoutFile.Markers.Clear();
        layoutFile.Markers.AddRange(markers);
        // CopyMeta runs before Kind is assigned, so an explicit kind overrides the template's.
        // With neither, the kind is "addition".
        CopyMeta(template, layoutFile);
        layoutFile.Kind = kind ?? (string.IsNullOrEmpty(template?.Kind) ? "addition" : template.Kind);
        // Example: radius 10 with the farthest object at 12.3 gives 13.
        layoutFile.Radius = (float)Math.Ceiling(Math.Max(radius, farthest));
        captureResult.Layout = layoutFile;
        return captureResult;
    }

    /// <summary>
    /// Copies descriptive fields from a template, replacing list contents and cloning each
    /// location's position array. Origin is reset to zeros and a null Ground becomes "flat". It
    /// does nothing when from is null.
    /// </summary>
    public static void CopyMeta(LayoutFile47 from, LayoutFile47 to)
    {
        if (from == null)
        {
            return;
        }
        to.Schema = from.Schema;
        to.Kind = (from.Kind ?? "");
        to.Biome = (from.Biome ?? "");
        to.Ground = (from.Ground ?? "flat");
        to.Origin = new float[3];
        to.FloorLight.Clear();
        to.FloorLight.AddRange(from.FloorLight);
        to.Notes.Clear();
        to.Notes.AddRange(from.Notes);
        to.Locations.Clear();
        foreach (LayoutLocationRef47 location in from.Locations)
        {
            to.Locations.Add(new LayoutLocationRef47
            {
                Location = location.Location,
                Pos = (float[])(location.Pos ?? new float[3]).Clone(),
                Note = location.Note
            });
        }
    }

    /// <summary>
    /// Finds the nearest tagged object by full 3D squared distance; ties keep the earlier entry.
    /// Returns null when the list is empty.
    /// </summary>
    private static CapturedObject47 Nearest(List<CapturedObject47> tagged, CapturedObject47 o)
    {
        CapturedObject47 result = null;
        float bestDistSq = float.MaxValue;
        foreach (CapturedObject47 candidate in tagged)
        {
            float dx = candidate.X - o.X;
            float dy = candidate.Y - o.Y;
            float dz = candidate.Z - o.Z;
            float distSq = dx * dx + dy * dy + dz * dz;
            if (distSq < bestDistSq)
            {
                bestDistSq = distSq;
                result = candidate;
            }
        }
        return result;
    }

    /// <summary>
    /// Checks an aim reply in a fixed order and returns the first failure: unknown request, sender
    /// mismatch, non-admin sender, age outside 0 to 30 seconds, no hit, then a distance that is NaN
    /// or over 60. Example: a known request from the right admin that is 31 seconds old returns
    /// Expired, even if the hit was valid.
    /// </summary>
    public static AimVerdict47 CheckAim(bool requestKnown, long expectedSender, long sender, bool senderIsAdmin, double ageSeconds, bool hit, float distance)
    {
        if (!requestKnown)
        {
            return AimVerdict47.NoRequest;
        }
        if (sender != expectedSender)
        {
            return AimVerdict47.WrongSender;
        }
        if (!senderIsAdmin)
        {
            return AimVerdict47.NotAdmin;
        }
        if (ageSeconds > AimTimeoutSeconds || ageSeconds < 0.0)
        {
            return AimVerdict47.Expired;
        }
        if (!hit)
        {
            return AimVerdict47.NoHit;
        }
        if (float.IsNaN(distance) || distance > MaxAimDistance)
        {
            return AimVerdict47.TooFar;
        }
        return AimVerdict47.Ok;
    }

    /// <summary>
    /// Only NotAdmin, Expired, NoHit and TooFar have message tokens; every other verdict returns
    /// null.
    /// </summary>
    public static string AimToken(AimVerdict47 v)
    {
        switch (v)
        {
            case AimVerdict47.NotAdmin:
                return "$vg_cmd_server_not_admin";
            case AimVerdict47.Expired:
                return "$vg_msg_l47_expired";
            case AimVerdict47.NoHit:
                return "$vg_msg_l47_no_hit";
            case AimVerdict47.TooFar:
                return "$vg_msg_l47_too_far";
            default:
                return null;
        }
    }
}
