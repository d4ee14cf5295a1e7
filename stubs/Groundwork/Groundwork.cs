// Stand-in for the Groundwork mod's BepInEx plug-in (sighsorry.Groundwork 1.2.3): its brushes (the hoe's and the
// cultivator's v2 pieces and the pickaxes' dig) come out bigger, their radii times its BrushScale setting, as each wakes.
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace Groundwork
{
    [BepInPlugin("sighsorry.Groundwork", "Groundwork", "1.2.3")]
    public class GroundworkPlugin : BaseUnityPlugin
    {
        private static readonly string[] Brushes = { "mud_road_v2", "raise_v2", "path_v2", "paved_road_v2", "cultivate_v2", "replant_v2", "terrainDig" };
        private static ConfigEntry<float> BrushScale;

        private void Awake()
        {
            BrushScale = Config.Bind("Brushes", "BrushScale", 2f, "How many times the vanilla radius its brushes reach.");
            new Harmony(Info.Metadata.GUID).Patch(AccessTools.Method(typeof(TerrainOp), "Awake"), new HarmonyMethod(typeof(GroundworkPlugin), nameof(Bigger)));
        }

        private static void Bigger(TerrainOp __instance)
        {
            if (Array.IndexOf(Brushes, Utils.GetPrefabName(__instance.gameObject)) < 0) return;
            TerrainOp.Settings s = __instance.m_settings;
            s.m_levelRadius *= BrushScale.Value;
            s.m_raiseRadius *= BrushScale.Value;
            s.m_smoothRadius *= BrushScale.Value;
            s.m_paintRadius *= BrushScale.Value;
        }
    }
}
