// Stand-in for ClanWars' save file: the clan store as it is written to disk, with its format version.
using ClanWars.Model;

namespace ClanWars.Models
{
    public class SaveFile
    {
        // The newest format this version reads and writes.
        internal const int CurrentVersion = 1;

        public int version = CurrentVersion;
        public ClanStore store = new ClanStore();
    }
}
