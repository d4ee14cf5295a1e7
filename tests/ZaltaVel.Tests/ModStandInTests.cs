using UnityEngine;
using Vampirizm.Core;
using Xunit;

namespace ZaltaVel.Tests
{
    public class ModStandInTests
    {
        // The key the plug-in reads the Vampirizm vampire flag under (VgState.VampirizmVampireKey).
        private const string VampireKey = "com.igentuman.vampirizm.vampire";
        private const string BloodKey = "com.igentuman.vampirizm.blood";

        [Fact]
        public void ConvertAndCureShowOnThePlayersZdo()
        {
            ZDOMan before = ZDOMan.instance;
            try
            {
                new ZDOMan(7L);
                var go = new GameObject("Player");
                go.AddComponent<ZNetView>();
                Player player = go.AddComponent<Player>();
                ZDO zdo = player.m_nview.GetZDO();

                VampireController controller = VampireController.Ensure(player);
                Assert.False(zdo.GetBool(VampireKey));

                Assert.True(controller.Convert());
                Assert.True(zdo.GetBool(VampireKey));
                Assert.True(zdo.GetFloat(BloodKey) > 0f);

                Assert.True(controller.Cure());
                Assert.False(zdo.GetBool(VampireKey));
                Assert.Equal(0f, zdo.GetFloat(BloodKey));
                Assert.False(controller.Cure());
            }
            finally
            {
                ZDOMan.instance = before;
            }
        }
    }
}
