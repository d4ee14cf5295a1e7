using System;
using HarmonyLib;
using BepInEx.Configuration;
using ZaltaVel.Logic.Install59;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Game.Layouts47
{
    /// <summary>
    /// P-VAMP-47: the wiring for the layout files: config, first load and the round-trip hooks.
    /// </summary>
    internal static class Layouts47Module
    {
        internal const string CommandWord = "layout";

        /// <summary>The patch classes belonging to the layout sync.</summary>
        internal static readonly Type[] Patches = { typeof(LayoutsOnPeerInfo47), typeof(LayoutProxyDelay47) };

        internal static void Install(ConfigFile cfg)
        {
            PluginRun.ConfigPart("Layouts47Game.Bind", () => Layouts47Game.Bind(cfg));
            // A failed load is logged, not thrown, so the hooks below are still set. _local stays
            // null, and Local loads again on first use.
            try { Layouts47Game.Load(); }
            catch (Exception e) { Plugin.Log.LogError("Layouts: loading failed: " + e); }
            // Round-trip code reaches the layouts, the cap and override writes only through these
            // delegates.
            RoundTrip47.Lookup = Layouts47Game.GetLayout;
            RoundTrip47.PieceCap = Layouts47Game.Cap;
            RoundTrip47.OverrideWritten = Layouts47Game.OverrideWritten;
        }

        /// <summary>Every frame: the server and client sync ticks.</summary>
        internal static void Update()
        {
            // Both ticks run every frame on every machine.
            LayoutSync47Game.ServerTick();
            LayoutSync47Game.ClientTick();
        }

        internal static void Reset() { Layouts47Game.Reset(); }
    }
}
