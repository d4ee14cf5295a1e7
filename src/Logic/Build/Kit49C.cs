using System;
using System.Collections.Generic;
using System.IO;
using ZaltaVel.Logic.Lairs45;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic.Build
{
    /// The catalogue the kit builds from, searched for above the assembly's directory and above
    /// the working directory.
    public static class Kit49C
    {
        static Catalogue _default;
        static readonly object Gate = new object();

        public static Catalogue DefaultCatalogue
        {
            get
            {
                // One lock covers the check and the load, so concurrent first reads load the file
                // once.
                lock (Gate)
                {
                    if (_default != null)
                        return _default;
                    string path = FindCatalogue();
                    if (path == null)
                        throw new InvalidOperationException(
                            "kit: tools/build/catalogue/pieces.json not found above " +
                            AppDomain.CurrentDomain.BaseDirectory + " or " + Environment.CurrentDirectory);
                    // Cached only on success: while the file is missing, every read searches again
                    // and throws.
                    return _default = Catalogue.Load(path);
                }
            }
            // Setting replaces the cache. Setting null makes the next read search and load again.
            set { lock (Gate) _default = value; }
        }

        static string FindCatalogue()
        {
            // The assembly directory is searched before the working directory, each walked up to
            // its root. The first file found wins.
            foreach (string start in new[] { AppDomain.CurrentDomain.BaseDirectory, Environment.CurrentDirectory })
            {
                if (string.IsNullOrEmpty(start))
                    continue;
                var dir = new DirectoryInfo(start);
                while (dir != null)
                {
                    string p = Path.Combine(dir.FullName, "tools/build/catalogue/pieces.json".Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(p))
                        return p;
                    dir = dir.Parent;
                }
            }
            return null;
        }

        /// Adds the pieces of a build the kit produced to a Layout43 as parts; pieces in `skip` are
        /// left out and a tilted piece is refused.
        public static void AppendTo(BuildResult r, Layout43 into, ICollection<PlacedPiece> skip = null)
        {
            foreach (var p in r.Pieces)
            {
                if (skip != null && skip.Contains(p))
                    continue;
                // Parts added before a tilted piece stay in `into` when this throws.
                if (p.IsTilted)
                    throw new ArgumentException("kit: a tilted piece (" + p + ") has no Layout43 row");
                // Layout43 holds the base height; the kit holds the pivot (Fit45.PivotLift accounts for this).
                float baseY = p.Pos.Y - Fit45.PivotLift(p.Prefab);
                // An empty part name is stored as null.
                into.Parts.Add(new LayoutPart(p.Prefab, p.Pos.X, baseY, p.Pos.Z, p.Yaw,
                    string.IsNullOrEmpty(p.Part) ? null : p.Part));
            }
        }
    }
}
