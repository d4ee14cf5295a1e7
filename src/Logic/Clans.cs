/*
 * Exposes a fixed list of eleven demigod path names as one shared static array.
 */
namespace ZaltaVel.Logic
{
    public static class Clans
    {
        /// <summary>
        /// The names are in alphabetical order; readonly fixes the array reference, not its
        /// elements.
        /// </summary>
        public static readonly string[] StandardDemigodPaths =
        {
            "Brokkr", "Eir", "Fenrir", "Freyja", "Hel", "Hraesvelgr",
            "Kvasir", "Njord", "Surtr", "Thor", "Ullr",
        };
    }
}
