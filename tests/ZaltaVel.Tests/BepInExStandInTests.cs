using System.IO;
using BepInEx.Configuration;
using Xunit;

namespace ZaltaVel.Tests
{
    public class BepInExStandInTests
    {
        [Fact]
        public void ValuesEditedInTheCfgFileAreReadWhenItIsOpenedAgain()
        {
            string path = Path.Combine(Path.GetTempPath(), "bepjot-" + System.Guid.NewGuid().ToString("N"), "test.cfg");
            var cfg = new ConfigFile(path, true);
            cfg.Bind("Raids", "FleeSeconds", 20f, new ConfigDescription("Seconds raiders flee.", new AcceptableValueRange<float>(0f, 300f)));
            cfg.Bind("Raids", "RaiderDrops", "Coins:5-15:1", "Drops of a raider.");
            cfg.Bind("Admin", "Enabled", true, "On or off.");

            string text = File.ReadAllText(path);
            Assert.Contains("## Seconds raiders flee.", text);
            Assert.Contains("[Raids]", text);
            File.WriteAllText(path, text.Replace("FleeSeconds = 20", "FleeSeconds = 900").Replace("Enabled = true", "Enabled = false")
                .Replace("RaiderDrops = Coins:5-15:1", "RaiderDrops = Coins:1-2:1"));

            var again = new ConfigFile(path, true);
            Assert.Equal(300f, again.Bind("Raids", "FleeSeconds", 20f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 300f))).Value);
            Assert.Equal("Coins:1-2:1", again.Bind("Raids", "RaiderDrops", "Coins:5-15:1", "").Value);
            Assert.False(again.Bind("Admin", "Enabled", true, "").Value);
            Directory.Delete(Path.GetDirectoryName(path), true);
        }
    }
}
