using UnityEngine;

namespace ZaltaVel.Settlements.Part43b4
{
    /// <summary>The camp a Bloodreaver raid rides out from: none (Found false, the default), or
    /// its place and its clan.</summary>
    internal struct CampPick43b4
    {
        public bool Found;
        public Vector3 Position;
        public string Clan;
    }
}
