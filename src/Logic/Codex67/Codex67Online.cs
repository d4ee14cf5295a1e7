/*
 * Two plain data holders with public fields and no behaviour: one player's state and position for
 * codex trigger checks, and a lectern's position, altar flag and town.
 */
namespace ZaltaVel.Logic.Codex67
{
    // The player's current state as seen when deciding on codex triggers.
    public sealed class Codex67Online
    {
        public long Uid;
        public long PlayerId;
        public bool OwnsCharacter;
        public bool Ready;
        public bool Pending;
        public bool IsVampire;
        public float X, Y, Z;
        /// <summary>
        /// Name starts as an empty string, but Town has no default and stays null until assigned.
        /// </summary>
        public string Name = "";
        public bool NearRevealedVampire;
        public bool NearSettlement;
        public bool NearCamp;
        public bool InAncestors;
    }

    public sealed class LecternInfo67
    {
        public bool IsLectern;
        public float X, Y, Z;
        public bool Altar;
        public string Town;
    }
}
