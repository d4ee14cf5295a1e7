using System;
using System.IO;
using System.Linq;

namespace ZaltaVel.Logic.Build
{
    /// <summary>
    /// Loaded once from the committed <c>tools/build/catalogue/pieces.json</c>: the only way the runtime gets piece geometry,
    /// so the game and the builders cannot disagree about where a corner's snaps are. Resolved relative to the working
    /// directory or the application base directory, walking up until it finds the file.
    /// </summary>
    public static class KitCatalogue49A
    {
        /// <summary>
        /// The lock makes concurrent first reads load the file only once.
        /// </summary>
        static readonly object Lock = new object();
        static Catalogue _cat;

        public static Catalogue Default
        {
            get
            {
                lock (Lock)
                {
                    if (_cat != null) return _cat;
                    // The working directory is searched before the application base directory.
                    string file = Find(Environment.CurrentDirectory) ?? Find(AppDomain.CurrentDomain.BaseDirectory);
                    // A failed lookup caches nothing, so the next read searches again.
                    if (file == null)
                        throw new FileNotFoundException("kit: tools/build/catalogue/pieces.json not found above " + Environment.CurrentDirectory
                            + " or " + AppDomain.CurrentDomain.BaseDirectory);
                    _cat = Catalogue.Load(file);
                    return _cat;
                }
            }
            // Setting null makes the next read load from disk again.
            set { lock (Lock) _cat = value; }
        }
        static string Find(string start)
        {
            // Any error while walking the directories, such as a bad path or denied access, counts
            // as not found.
            try
            {
                // The search climbs parent by parent up to the root. A null or empty start
                // searches nothing.
                for (DirectoryInfo d = string.IsNullOrEmpty(start) ? null : new DirectoryInfo(start); d != null; d = d.Parent)
                {
                    // The separators are converted so the relative path resolves on any platform.
                    string probe = Path.Combine(d.FullName, "tools/build/catalogue/pieces.json".Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(probe)) return probe;
                }
            }
            catch (Exception) { }
            return null;
        }
    }
}
