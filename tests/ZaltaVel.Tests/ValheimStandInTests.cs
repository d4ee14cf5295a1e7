using System.IO;
using UnityEngine;
using Xunit;

namespace ZaltaVel.Tests
{
    public class ValheimStandInTests
    {
        [Fact]
        public void RoutedRpcCarriesAPackageFromTheClientHalfToTheServerHalfAndBack()
        {
            string dir = Path.Combine(Path.GetTempPath(), "vg-valheim-" + Path.GetRandomFileName());
            Utils.SetSaveDataPath(dir);
            ZNet.SetServer(new World("Testworld", "seed", 7L), true, true, false, 1001L, "host");
            GameObject go = new GameObject("net");
            go.AddComponent<ZNet>();
            try
            {
                ZNet.instance.Connect("remote", 2002L, "Other", ZDOID.None, Vector3.zero);
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                string seenOnServer = null;
                string seenOnClient = null;
                long serverSender = 0L;

                rpc.Register<ZPackage>("T_Ask", (sender, pkg) =>
                {
                    serverSender = sender;
                    seenOnServer = string.Join("|", pkg.ReadInt(), pkg.ReadLong(), pkg.ReadSingle(), pkg.ReadDouble(),
                        pkg.ReadBool(), pkg.ReadString(), pkg.ReadZDOID(), pkg.ReadVector3(), pkg.ReadQuaternion(),
                        string.Join(",", pkg.ReadByteArray()), pkg.ReadPackage().ReadString());
                    ZPackage reply = new ZPackage();
                    reply.Write(seenOnServer);
                    rpc.InvokeRoutedRPC(sender, "T_Answer", reply);
                });
                rpc.Register<ZPackage>("T_Answer", (sender, pkg) => seenOnClient = pkg.ReadString());

                ZPackage inner = new ZPackage();
                inner.Write("inner");
                ZPackage ask = new ZPackage();
                ask.Write(-5);
                ask.Write(1L << 40);
                ask.Write(2.5f);
                ask.Write(0.125);
                ask.Write(true);
                ask.Write("blóð");
                ask.Write(new ZDOID(9L, 3u));
                ask.Write(new Vector3(1f, 2f, 3f));
                ask.Write(new Quaternion(0f, 0f, 0f, 1f));
                ask.Write(new byte[] { 4, 5, 6 });
                ask.Write(inner);
                rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), "T_Ask", ask);

                string expected = string.Join("|", -5, 1L << 40, 2.5f, 0.125, true, "blóð", new ZDOID(9L, 3u),
                    new Vector3(1f, 2f, 3f), new Quaternion(0f, 0f, 0f, 1f), "4,5,6", "inner");
                Assert.Equal(1001L, serverSender);
                Assert.Equal(expected, seenOnServer);
                Assert.Equal(expected, seenOnClient);
                Assert.Empty(rpc.m_sentToRemote);

                // A call to everybody reaches this process's handler and is logged for the remote peer.
                seenOnClient = null;
                ZPackage all = new ZPackage();
                all.Write("all");
                rpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, "T_Answer", all);
                Assert.Equal("all", seenOnClient);
                Assert.Single(rpc.m_sentToRemote);
                Assert.Contains("T_Answer to peer 2002", rpc.m_sentToRemote[0]);
            }
            finally
            {
                Object.DestroyImmediate(go);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }
    }
}
