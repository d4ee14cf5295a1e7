using System.IO;
using BepInEx.Configuration;
using Xunit;
using ZaltaVel.Game.Village54;
using ZaltaVel.Logic.Village54;

namespace ZaltaVel.Tests
{
    public class Game12Tests
    {
        [Fact]
        public void VillageArchersAreCountedFromTheLayoutsOwnEntry()
        {
            string dir = Path.Combine(Path.GetTempPath(), "game12-" + System.Guid.NewGuid().ToString("N"));
            var cfg = new ConfigFile(Path.Combine(dir, "test.cfg"), true);
            Config54_3.Bind(cfg);
            try
            {
                // A town's layout name finds its own entry ("town-hamlet" is TownHamlet).
                cfg.Bind("VillageArchers", "TownHamlet", 4, "").Value = 6;
                Assert.Equal(6, Config54_3.CountFor("town-hamlet"));

                // An admin who sets the Meadows village to none gets no archers, however many posts it has.
                Assert.Equal(2, Config54_3.CountFor("vs-village"));
                cfg.Bind("VillageArchers", "VsVillage", 2, "").Value = 0;
                Assert.Equal(0, Archers54_3.Wanted(Config54_3.CountFor("vs-village"), 4));
            }
            finally
            {
                cfg.Bind("VillageArchers", "VsVillage", 2, "").Value = 2;
                cfg.Bind("VillageArchers", "TownHamlet", 4, "").Value = 4;
                Directory.Delete(dir, true);
            }
        }
    }
}
