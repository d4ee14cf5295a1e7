using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Install59;
using ZaltaVel.Logic.Lairs45;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Tests
{
    public class LayoutDataTests
    {
        // The shipped set as the plug-in loads it: the folders beside the DLL, the vanilla list, the default cap.
        private static LayoutSet47 Shipped()
        {
            string pluginDir = Path.GetDirectoryName(typeof(LayoutSet47).Assembly.Location);
            var dirs = LayoutDirs59.Choose(pluginDir, d => Directory.Exists(d) ? Directory.GetFiles(d) : new string[0], File.Exists);
            var files = Directory.GetFiles(dirs.DefaultDir, "*.json").OrderBy(f => f, System.StringComparer.Ordinal)
                .Select(f => new KeyValuePair<string, string>(f, File.ReadAllText(f)));
            var vanilla = LayoutPrefabs47.Parse(File.ReadAllText(dirs.VanillaPath));
            Assert.Null(dirs.Warning);
            return LayoutSet47.Load(files, null, LayoutPrefabs47.Known(vanilla), LayoutRules47.DefaultPieceCap);
        }

        [Fact]
        public void DefaultSetLoadsEveryNamedLayoutWithoutAProblem()
        {
            var set = Shipped();
            Assert.Equal("", string.Join("\n", set.Log));
            foreach (var name in LayoutNames47.Defaults())
                Assert.True(set.Get(name) != null, name + " is not in the shipped set");
            Assert.All(set.ByName.Values, e => Assert.True(e.Valid, e.Name + ": " + string.Join("; ", e.Problems)));
        }

        [Fact]
        public void SettlementAndLairAreBuiltFromTheShippedSet()
        {
            var set = Shipped();

            // the village: its heart, its house plots, its levelling and the spots its people stand on
            var village = set.Get(LayoutNames47.VsVillage);
            Assert.Equal("heart", Settlements51R.Anchor(village).Type);
            Assert.Equal(2, VillageRealise51R.Houses(village).Count);
            Assert.NotEmpty(VillageRealise51R.TerrainOps(village));
            Assert.Contains(Settlements51R.ToLayout43(village, village.Name).Parts, p => p.Prefab == "VS_VillageHeart");

            // the tower lair: its altar, its sealed door and both gateways, at the asked height
            var tower = LayoutRead47.ToTower(LayoutRead47.ZillahAt(set.Get(LayoutNames47.Zillah), 7000f), new TowerSettings45());
            Assert.Equal(TowerPartKind45.Altar, tower.Altar.Kind);
            Assert.Equal(TowerPartKind45.Door, tower.Door.Kind);
            Assert.Equal(7000f, tower.Top);
            Assert.Equal(7001f, tower.Gateway.Y);
            Assert.True(tower.Exit.Y < tower.Top);

            // Enoch's city stands on its stairs
            Assert.True(LayoutRead47.StairAnchors(set.Get(LayoutNames47.Enoch), out _, out var top));
            Assert.Equal(200f, top[1]);
        }
    }
}
