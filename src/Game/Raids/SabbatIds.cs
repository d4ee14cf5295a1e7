/*
 * Holds two Embrace RPC names, killed and result, and a vg_npc_base key.
 */
namespace ZaltaVel.Game.Raids {
    internal static class SabbatIds {
        internal const string RpcEmbraceKilled = "VG_EmbraceKilled";
        internal const string RpcEmbraceResult = "VG_EmbraceResult";
        internal const string NpcBaseKey = "vg_npc_base";
    }
}
