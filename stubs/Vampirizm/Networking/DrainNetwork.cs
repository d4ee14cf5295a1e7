// Stand-in for Vampirizm's bite over the network: the biter's client asks every client to deliver the bite,
// the bitten player's client decides whether it converts them.
using System.Runtime.CompilerServices;
using Vampirizm.Conversion;

namespace Vampirizm.Networking
{
    public enum DrainStatus
    {
        Success,
        Interrupted,
        Refused,
    }

    public static class DrainNetwork
    {
        internal const string BiteRpc = "Vampirizm_Bite";

        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>(BiteRpc, OnBite);
        }

        // The bite on a player: the biter, their name, and the player bitten.
        public static void RequestBite(Player target, ZDOID biter, string biterName)
        {
            if (target == null || ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(biter);
            pkg.Write(biterName ?? "");
            pkg.Write(target.GetZDOID());
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, BiteRpc, pkg);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnBite(long sender, ZPackage package)
        {
            ZDOID biter = package.ReadZDOID();
            string biterName = package.ReadString();
            ZDOID bitten = package.ReadZDOID();
            Player victim = Player.m_localPlayer;
            if (victim == null || victim.GetZDOID() != bitten) return;
            VampireConversion.AcceptBite(victim, biter, biterName);
        }
    }
}
