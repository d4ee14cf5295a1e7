namespace ZaltaVel.Game.Holy {
    // Network ids for the faith powers and their ground relics.
    internal static class HolyIds {
        /// <summary>
        /// Peers call these by name, so every build must use the same strings.
        /// </summary>
        internal const string RpcHolyLight = "VG_WotgHolyLight";
        internal const string RpcHolyCast = "VG_WotgHolyCast";
        internal const string RpcHolyMark = "VG_WotgHolyMark";
    }
}
