/*
 * Acts as the BepInEx entry point: it first runs an install check, then starts the real mod
 * through PluginRun only if that check passes, and afterwards forwards Unity's Update, OnGUI and
 * OnDestroy callbacks to PluginRun only while start-up has succeeded. Install59Game is driven on
 * every Update and OnGUI call whatever the outcome, so its watcher and on-screen note work even
 * when the mod is off. The Running flag is the shared state that ties these callbacks to the
 * result of Awake.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using ZaltaVel.Game.Install59;

namespace ZaltaVel
{
    // Soft dependencies make BepInEx load each listed plugin before this one when it is installed,
    // without making any of them required.
    [BepInPlugin(Guid, PluginName, Version)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(VampirizmGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ClanWarsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("adrian.valheim.gods", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.andres.reviveallies", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MidnightsFX.StarLevelSystem", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("NorseDemigods", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("gravebear.odinsundercroft", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("adrian.valheim.vikingsvillage", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.nandor.racesofvalheim", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ValheimLegends", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ZenDragon.ZenRaids", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("shudnal.ExtraSlots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("rusty.valheimcitybuilder", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("marcopogo.PlanBuild", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("sighsorry.Groundwork", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.abjumb.vikingsettlements", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "kim.pridalio.zaltavel";
        public const string PluginName = "Blóðætt";
        public const string Version = "0.57.27";

        public const string VampirizmGuid = "com.igentuman.vampirizm";
        public const string ClanWarsGuid = "com.clanwars.valheim";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static Plugin Instance;
        // Stays false when the install check fails, because Awake returns before setting it.
        internal static bool ClanWarsLoaded { get; private set; }
        // Set only after StartReal returns without throwing, so a check failure or a start-up
        // exception leaves it false and the lifecycle methods skip PluginRun.
        internal static bool Running { get; private set; }

        private void Awake()
        {
            // The install check runs first, as its own fenced step. If it cannot even run, it is treated
            // as a pass so that a bug in the checker can never keep real players locked out.
            Instance = this;
            Log = Logger;

            bool clear = true;
            try { clear = Install59Game.CheckAtStart(Logger); }
            catch (Exception exception)
            {
                Logger.LogError("ZENMENIA INSTALL PROBLEM: the install check itself failed (starting normally): " + exception);
            }

            if (!clear)
            {
                Install59Game.EnterProblemMode();
                return;
            }

            // Relies on the soft dependency above so that ClanWars, when installed, is already
            // registered in the chainloader by the time this runs.
            ClanWarsLoaded = Chainloader.PluginInfos.ContainsKey(ClanWarsGuid);

            try
            {
                StartReal();
                Running = true;
            }
            catch (Exception exception)
            {
                // Running stays false here, so later frames never call into a half-started
                // PluginRun.
                Install59Game.StartupFailed("start-up", exception);
                Install59Game.NeedFallbackVg();
            }
        }

        // Each PluginRun call sits in its own non-inlined method, so PluginRun's types are
        // resolved only when the wrapper is compiled on first call (for StartReal, inside Awake's
        // try block), not when the calling method is compiled.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartReal() { PluginRun.Start(this); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void UpdateReal() { PluginRun.Update(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnGuiReal() { PluginRun.OnGUI(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnDestroyReal() { PluginRun.OnDestroy(); }

        private void Update()
        {
            if (Running) UpdateReal();
            // The install watcher keeps running even when the real mod is off.
            Install59Game.Update();
        }

        private void OnGUI()
        {
            // The version note is only drawn alongside a running mod.
            if (Running)
            {
                OnGuiReal();
                // In its own fenced step: it must never be able to take the real mod down.
                try { Install59Game.OnGuiVersionNote(); }
                catch { }
            }
            // The install note is drawn even when the mod is not running.
            try { Install59Game.OnGUI(); }
            catch { }
        }

        private void OnDestroy()
        {
            // Only a PluginRun that finished Start is torn down.
            if (Running) OnDestroyReal();
        }
    }
}
