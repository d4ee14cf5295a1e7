// Stand-in for the Vikings Village mod's BepInEx plug-in (adrian.valheim.vikingsvillage 0.2.4): binds its settings,
// makes its blueprints folder with the town templates it ships (blueprints/*.vvb, written there unless a file of that
// name is already there), and on the machine that hosts the world founds the world's villages once the world is
// up and keeps the players' sagas saved beside the world.
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;

namespace VikingsVillage
{
    [BepInPlugin("adrian.valheim.vikingsvillage", "Vikings Village", "0.2.4")]
    public class VikingsVillagePlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<int> VillageCount;
        internal static ConfigEntry<int> VillagersPerVillage;
        internal static ConfigEntry<float> VillageRadius;
        internal static ConfigEntry<int> StartingRep;

        private void Awake()
        {
            VillageCount = Config.Bind("Villages", "Count", 3, "Villages founded in a new world.");
            VillagersPerVillage = Config.Bind("Villages", "Villagers", 4, "Villagers living in each founded village (the first one is its guard).");
            VillageRadius = Config.Bind("Villages", "Radius", 40f, "Metres a village's grounds reach from its stone.");
            StartingRep = Config.Bind("Saga", "StartingReputation", 0, "A new saga's standing with the villages.");
            Directory.CreateDirectory(Blueprint.Dir);
            Assembly own = typeof(VikingsVillagePlugin).Assembly;
            foreach (string template in own.GetManifestResourceNames())
            {
                string path = Path.Combine(Blueprint.Dir, template);
                if (File.Exists(path)) continue;
                using (Stream from = own.GetManifestResourceStream(template))
                using (FileStream to = File.Create(path))
                    from.CopyTo(to);
            }
        }

        private void Update()
        {
            if (ZNet.instance == null)
            {
                VillageServer.Reset();
                return;
            }
            if (ZNet.instance.IsServer())
            {
                Village.FoundVillages();
                VillageServer.Save();
            }
        }

        private void OnDestroy()
        {
            VillageServer.Save();
        }
    }
}
