/*
 * Holds one finding: a code, the list and index it concerns, an optional second index, a message
 * and a position. ToString prefixes "E " or "W " according to Error.
 */
namespace ZaltaVel.Logic.Build
{
    public sealed class Finding49
    {
        public string Code = "";

        public string List = "pieces";

        public int Index = -1;

        public string Prefab = "";

        public int Other = -1;

        public string OtherPrefab = "";

        public string Text = "";

        public bool Error;

        public double X, Y, Z;

        public string Line { get { return "[" + Code + "] " + Text; } }

        public override string ToString() { return (Error ? "E " : "W ") + Line; }
    }
}
