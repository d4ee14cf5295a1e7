using System.IO;

namespace ZaltaVel.Logic.Catalogue92
{
    // One record in blueprint-permissions.json: the author of an outside
    // blueprint agreed that the house catalogue may use it.
    public sealed class BlueprintPermit92
    {
        public string File = "";
        public string Author = "";
        public string Link = "";
        public string Date = "";
        /// <summary>
        /// Agreed holds the record's answer text; every field starts empty rather than null.
        /// </summary>
        public string Agreed = "";
        public string Note = "";
    }
}
