/*
 * Manages the plugin's lifetime. Start binds every configuration section, checks by reflection
 * that the Vampirizm and ClanWars members this code reaches still exist, and applies all Harmony
 * patch classes. It then installs the feature modules, while Update, OnGUI and OnDestroy pass the
 * per-frame, drawing and shutdown calls on to the modules. Most startup steps run through Part,
 * which catches a failure, reports it through Install59Game.StartupFailed and lets start-up go on;
 * when a ".Bind" step fails, Part names the last config key that step bound. The shared state is
 * the plugin's ConfigFile and the one Harmony instance created in Start, which InstallPatches, the
 * ClanWars compatibility install and OnDestroy all use. Order matters: the binds come before
 * HealthCheck.Begin, the patches come before the later block of module installs, and
 * HealthCheck.Startup runs last.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;
using ZaltaVel.Game;
using ZaltaVel.Game.Admin29;
using ZaltaVel.Game.Approvals94;
using ZaltaVel.Game.Board40;
using ZaltaVel.Game.Brush76;
using ZaltaVel.Game.Catalogue92;
using ZaltaVel.Game.Catalogue92ui;
using ZaltaVel.Game.ClanPaths;
using ZaltaVel.Game.Codex67;
using ZaltaVel.Game.Collapse93;
using ZaltaVel.Game.Config79;
using ZaltaVel.Game.Downed;
using ZaltaVel.Game.Elders;
using ZaltaVel.Game.Feed;
using ZaltaVel.Game.Gear;
using ZaltaVel.Game.Gear21;
using ZaltaVel.Game.Havens;
using ZaltaVel.Game.Health;
using ZaltaVel.Game.Hildir24;
using ZaltaVel.Game.HomeTowns60Game;
using ZaltaVel.Game.HousePerf92;
using ZaltaVel.Game.Hud;
using ZaltaVel.Game.Hunts73;
using ZaltaVel.Game.Install59;
using ZaltaVel.Game.Lairs45;
using ZaltaVel.Game.LairSpacing50Game;
using ZaltaVel.Game.Layouts47;
using ZaltaVel.Game.Layouts47.Part47_3;
using ZaltaVel.Game.Legends;
using ZaltaVel.Game.Nidavellir100;
using ZaltaVel.Game.Photo94;
using ZaltaVel.Game.Quests67;
using ZaltaVel.Game.Raids;
using ZaltaVel.Game.Ranks67;
using ZaltaVel.Game.Rov;
using ZaltaVel.Game.Route32Game;
using ZaltaVel.Game.Runtime96;
using ZaltaVel.Game.Saga76;
using ZaltaVel.Game.SeaBoss24;
using ZaltaVel.Game.Seasons67;
using ZaltaVel.Game.SectAccess;
using ZaltaVel.Game.SectClans;
using ZaltaVel.Game.Spawn60;
using ZaltaVel.Game.Spawners31Game;
using ZaltaVel.Game.Terrain52;
using ZaltaVel.Game.TestAs78;
using ZaltaVel.Game.Torpor28Game;
using ZaltaVel.Game.Unlocks61;
using ZaltaVel.Game.Vcb51;
using ZaltaVel.Game.Vcb52;
using ZaltaVel.Game.Village51;
using ZaltaVel.Game.Village54;
using ZaltaVel.Game.Village55;
using ZaltaVel.Game.Village56;
using ZaltaVel.Game.Villages;
using ZaltaVel.Game.Ward73;
using ZaltaVel.Game.World44;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Config79;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.Fight87;

namespace ZaltaVel
{
    internal static class PluginRun
    {
        /// <summary>
        /// Created inside the "Harmony patches" step of Start, and stays null if that step throws
        /// before the assignment. InstallPatches, ClanWarsCompat.Install and OnDestroy all work
        /// through this single instance, and OnDestroy unpatches by its id.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// The plugin's ConfigFile, stored at the start of Start and passed to every Bind and
        /// Install call below that takes configuration.
        /// </summary>
        private static ConfigFile Config;

        /// <summary>
        /// Both properties read through to Plugin on each access, so this class keeps no copy of
        /// the logger or of the ClanWars flag.
        /// </summary>
        private static BepInEx.Logging.ManualLogSource Log => Plugin.Log;
        private static bool ClanWarsLoaded => Plugin.ClanWarsLoaded;

        /// <summary>
        /// Runs a config bind step the same way as the steps in Start.
        /// </summary>
        internal static void ConfigPart(string name, Action a) => Part(name, a);

        /// <summary>
        /// Runs one startup step. A failure is reported through
        /// Install59Game.StartupFailed and start-up goes on with the next step.
        /// </summary>
        private static void Part(string name, Action a)
        {
            // Config keys bound before this step, so a failed bind can name the
            // last key it reached.
            var boundBefore = ConfigTrack79.KeyCount();

            // The step returns at once on success. An exception of any type is caught here, so the
            // next Part call in Start still runs.
            try { a(); return; } catch (Exception e)
            {
                // Counted again after the failure. Any keys added between the two counts were
                // bound by this step before it threw.
                var boundAfter = ConfigTrack79.KeyCount();

                // Only step names that end in ".Bind", compared ordinally, get the key detail. A
                // step such as "Havens.Havens37Game.Install" or "Collapse93Game.Load" falls
                // through to the plain report below. Combined steps such as
                // "Unlocks61.Config61Unlocks.Bind" also run an install after binding but still end
                // in ".Bind", so a failure in their install part is reported with the last key
                // their bind reached.
                if (name.EndsWith(".Bind", StringComparison.Ordinal))
                {
                    // The newest key sits at index boundAfter - 1. Example: with 40 keys before
                    // the step and three bound before it threw, boundAfter is 43 and KeyAt(42) is
                    // the third key of this step. If the count did not grow, the step failed
                    // before binding its first key, and stopped stays null.
                    var stopped = boundAfter > boundBefore
                        ? ConfigTrack79.KeyAt(boundAfter - 1) : null;

                    // The reported name gets the text from ConfigGuard79.StoppedAfter in
                    // parentheses. That text is built from the section and key of the last bound
                    // key, or from two nulls when this step bound none.
                    Install59Game.StartupFailed(
                        name + " (" + ConfigGuard79.StoppedAfter(
                            stopped == null ? null : stopped.Section,
                            stopped == null ? null : stopped.Key) + ")", e);
                    // Returns here so the same failure is not reported a second time by the plain
                    // call below.
                    return;
                }

                // Every other failed step is reported with its name and the exception only.
                Install59Game.StartupFailed(name, e);
            }
        }

        /// <summary>
        /// Called once with the plugin so its ConfigFile can be used. Steps run strictly in the
        /// order written, and each Part call or try block guards only its own step, so one failure
        /// never stops the steps after it. Failures in Part steps and in the console command
        /// registration reach Install59Game.StartupFailed; failures in the plain try blocks are
        /// only written to the log.
        /// </summary>
        internal static void Start(Plugin plugin)
        {
            // Stored first so that every step below binds against the same file.
            Config = plugin.Config;
            // Installed before the first Part call, because Part asks ConfigTrack79 for key counts
            // on every step.
            ConfigTrack79.Install(Config);

            // The cfg file exactly as it was when this run started, read before any
            // binding below replaces it.
            Part("ConfigCheck.CaptureRawFile", () => ConfigCheck.CaptureRawFile(Config));
            // The console command is registered outside Part. On failure this block can then also
            // request the fallback through Install59Game.NeedFallbackVg, besides logging and
            // reporting.
            try
            {
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(
                new VgCommand());
            }
            catch (Exception cmd)
            {
                // The full exception, with its stack, goes to the log before the failure is
                // reported.
                Plugin.Log.LogError("Console command not registered: " + cmd);
                Install59Game.StartupFailed("console command vg", cmd);
                // Reached only on this failure path; a successful registration never requests the
                // fallback.
                Install59Game.NeedFallbackVg();
            }

            // Bind steps for the numbered config classes. Each is its own Part step, so a throwing
            // bind leaves only its own section unfinished, the report names the last key it
            // reached, and the binds after it still run. Keys enter the file in this written
            // order.
            Part("VgConfig.Bind", () => VgConfig.Bind(Config));
            Part("VgConfig5.Bind", () => VgConfig5.Bind(Config));
            Part("VgConfig9.Bind", () => VgConfig9.Bind(Config));
            Part("VgConfig10.Bind", () => VgConfig10.Bind(Config));
            Part("VgConfig11.Bind", () => VgConfig11.Bind(Config));
            Part("VgConfig12.Bind", () => VgConfig12.Bind(Config));
            Part("VgConfig13.Bind", () => VgConfig13.Bind(Config));
            Part("VgConfig15C.Bind", () => VgConfig15C.Bind(Config));
            Part("VgConfig15D.Bind", () => VgConfig15D.Bind(Config));
            Part("VgConfig19.Bind", () => VgConfig19.Bind(Config));
            Part("VgConfig21U.Bind", () => VgConfig21U.Bind(Config));
            Part("VgConfig21P.Bind", () => VgConfig21P.Bind(Config));
            Part("VgConfig21F.Bind", () => VgConfig21F.Bind(Config));
            Part("VgConfig22A.Bind", () => VgConfig22A.Bind(Config));
            Part("VgConfig22D.Bind", () => VgConfig22D.Bind(Config));
            Part("VgConfig22B.Bind", () => VgConfig22B.Bind(Config));
            Part("VgConfig22G.Bind", () => VgConfig22G.Bind(Config));
            Part("VgConfig22P.Bind", () => VgConfig22P.Bind(Config));
            Part("VgConfig22S.Bind", () => VgConfig22S.Bind(Config));
            Part("VgConfig22L.Bind", () => VgConfig22L.Bind(Config));
            Part("VgConfig23A.Bind", () => VgConfig23A.Bind(Config));
            Part("VgConfig23V.Bind", () => VgConfig23V.Bind(Config));
            Part("VgConfig24A.Bind", () => VgConfig24A.Bind(Config));
            Part("VgConfig24B.Bind", () => VgConfig24B.Bind(Config));
            Part("VgConfig24C.Bind", () => VgConfig24C.Bind(Config));
            Part("VgConfig24D.Bind", () => VgConfig24D.Bind(Config));
            Part("VgConfig24E.Bind", () => VgConfig24E.Bind(Config));
            Part("VgConfig24G.Bind", () => VgConfig24G.Bind(Config));
            Part("VgConfig24S.Bind", () => VgConfig24S.Bind(Config));
            Part("VgConfig25C.Bind", () => VgConfig25C.Bind(Config));
            Part("VgConfig25R.Bind", () => VgConfig25R.Bind(Config));
            Part("VgConfig25H.Bind", () => VgConfig25H.Bind(Config));
            Part("VgConfig25T.Bind", () => VgConfig25T.Bind(Config));
            Part("VgConfig26S5.Bind", () => VgConfig26S5.Bind(Config));
            Part("VgConfig26S7.Bind", () => VgConfig26S7.Bind(Config));
            Part("VgConfig26S8.Bind", () => VgConfig26S8.Bind(Config));
            Part("VgConfig29.Bind", () => VgConfig29.Bind(Config));
            Part("VgConfig28.Bind", () => VgConfig28.Bind(Config));
            Part("VgConfig30.Bind", () => VgConfig30.Bind(Config));
            Part("VgConfig31.Bind", () => VgConfig31.Bind(Config));
            Part("VgConfig32A.Bind", () => VgConfig32A.Bind(Config));
            Part("VgConfig32S.Bind", () => VgConfig32S.Bind(Config));
            Part("VgConfig34.Bind", () => VgConfig34.Bind(Config));
            // Binds from module namespaces carry the namespace as a prefix in the step name. Only
            // the ".Bind" ending matters to Part.
            Part("Gear.VgConfig36.Bind", () => VgConfig36.Bind(Config));
            Part("Rov.VgConfig37R.Bind", () => VgConfig37R.Bind(Config));
            Part("Havens.VgConfig37H.Bind", () => VgConfig37H.Bind(Config));
            // Some installs sit between binds, directly after the bind for the same module. Their
            // step names do not end in ".Bind", so a failure is reported without a key.
            Part("Havens.Havens37Game.Install", () => Havens37Game.Install());
            Part("VgConfig37M.Bind", () => VgConfig37M.Bind(Config));
            Part("BloodMoon37Game.Install", () => BloodMoon37Game.Install());
            Part("VgConfig37T.Bind", () => VgConfig37T.Bind(Config));
            Part("HunterTools37Game.Install", () => HunterTools37Game.Install());
            Part("VgConfig37S.Bind", () => VgConfig37S.Bind(Config));
            Part("Sire37Client.Install", () => Sire37Client.Install());
            Part("VgConfig38.Bind", () => VgConfig38.Bind(Config));
            Part("VgConfig40.Bind", () => VgConfig40.Bind(Config));
            Part("Board40.Board40Module.Install", () => Board40Module.Install());
            Part("VgConfig41.Bind", () => VgConfig41.Bind(Config));
            Part("Villages41.VillageSites41Module.Install", () => Game.Villages41.VillageSites41Module.Install());
            // These three installs take the config but run in plain try blocks instead of Part. A
            // failure is only logged: it is not sent to Install59Game.StartupFailed and carries no
            // key detail.
            try { Layouts47Module.Install(Config); }
            catch (Exception e) { Plugin.Log.LogError(
                "P-VAMP-47 layouts not installed: " + e); }
            try { SettlementsModule43.Install(Config); }
            catch (Exception e) { Plugin.Log.LogError(
                "P-VAMP-43a settlements not installed: " + e); }
            try { Lairs45Module.Install(Config); }
            catch (Exception e) { Plugin.Log.LogError(
                "P-VAMP-45 lairs and sky islands not installed: " + e); }
            // Binds resume after the three installs above, still one Part step each.
            Part("Route32Game.VgConfig32R.Bind", () => VgConfig32R.Bind(Config));
            Part("World44.Config44World.Bind", () => Config44World.Bind(Config));
            Part("LairSpacing50Game.Config50PL.Bind", () => Config50PL.Bind(Config));
            Part("Vcb51.Config51V.Bind", () => Config51V.Bind(Config));
            Part("Vcb52.Vcb52Game.Bind", () => Vcb52Game.Bind(Config));
            Part("Village51.Config51P.Bind", () => Config51P.Bind(Config));
            Part("Village51.Config52_2.Bind", () => Config52_2.Bind(Config));
            Part("Village51.Config53_2.Bind", () => Config53_2.Bind(Config));
            Part("Village51.Config53_3.Bind", () => Config53_3.Bind(Config));
            Part("Village55.Config55_2.Bind", () => Config55_2.Bind(Config));
            Part("Village54.Config54_1.Bind", () => Config54_1.Bind(Config));
            Part("Village51.Config81.Bind", () => Config81.Bind(Config));
            Part("Village51.Config53_1.Bind", () => Config53_1.Bind(Config));
            Part("Village55.PlaceScenery55Game.Install", () => PlaceScenery55Game.Install());
            Part("Fight87.BloodreaverFoes87Game.Bind", () => BloodreaverFoes87Game.Bind(Config));
            Part("Village54.Config54_3.Bind", () => Config54_3.Bind(Config));
            Part("Village54.Config54_5.Bind", () => Config54_5.Bind(Config));
            Part("Village55.Config55_4.Bind", () => Config55_4.Bind(Config));
            Part("HomeTowns60Game.Install", () => HomeTowns60Game.Install());
            // The bind and the server install share one lambda and one step name. If the bind
            // throws, the install after it does not run, but the next Part step still does.
            Part("Unlocks61.Config61Unlocks.Bind", () => {
                Config61Unlocks.Bind(Config);
                VgServer.Install61();
            });
            Part("Seasons67.Config67Seasons.Bind", () => {
                Config67Seasons.Bind(Config);
                VgServer.Install67Seasons();
            });
            Part("Quests67.Config67Quests.Bind", () => {
                Config67Quests.Bind(Config);
                VgServer.Install67Quests();
            });
            Part("Ranks67.Config67Ranks.Bind", () => {
                Config67Ranks.Bind(Config);
                VgServer.Install67Ranks();
            });
            Part("Terrain52.TerrainLock52Game.Bind", () => TerrainLock52Game.Bind(Config));
            Part("Ward73.Ward73Game.Bind", () => Ward73Game.Bind(Config));
            Part("Brush76.Brush76Game.Bind", () => Brush76Game.Bind(Config));
            // Same pattern for the client side: CodexClient67.Install runs only when
            // Config67Codex.Bind returned without throwing.
            Part("Codex67.Config67Codex.Bind", () => {
                Config67Codex.Bind(Config);
                CodexClient67.Install();
            });
            Part("Hunts73.Config73Hunts.Bind", () => Config73Hunts.Bind(Config));
            Part("Saga76.Config76Saga.Bind", () => Config76Saga.Bind(Config));
            Part("Catalogue92.Config92cat.Bind", () => Config92cat.Bind(Config));
            Part("HousePerf92.Config92perf.Bind", () => Config92perf.Bind(Config));
            // PlaceServer92.Lookup is switched to PlaceServer92.FromCatalogue only after
            // Config92ui.Bind returns normally. A throwing bind leaves Lookup as it was.
            Part("Catalogue92ui.Config92ui.Bind", () => {
                Config92ui.Bind(Config);
                PlaceServer92.Lookup = PlaceServer92.FromCatalogue;
            });
            // Load and Install steps among the binds are named without ".Bind", so Part reports
            // them with name and exception only.
            Part("Collapse93.Collapse93Game.Load", () => Collapse93Game.Load());
            Part("Approvals94.Approvals94Game.Load", () => Approvals94Game.Load());
            Part("Photo94.Config94photo.Bind", () => Config94photo.Bind(Config));
            Part("Runtime96.RuntimeBuildings96Game.Install", () => RuntimeBuildings96Game.Install());
            // The Nidavellir100 steps bind first and then install CityClient100,
            // CityRulesClient100 and ForgeGame100. ForgeGame100 is installed only if
            // Config100Forge.Bind succeeded.
            Part("Nidavellir100.Config100.Bind", () => {
                Config100.Bind(Config);
                CityClient100.Install();
            });
            Part("Nidavellir100.Config100People.Bind", () => Config100People.Bind(Config));
            Part("Nidavellir100.CityRulesClient100.Install", () => CityRulesClient100.Install());
            Part("Nidavellir100.Config100Forge.Bind", () => {
                Config100Forge.Bind(Config);
                ForgeGame100.Install();
            });
            // Runs before the health check and before patching. Missing members are only logged,
            // so patching goes ahead whatever the result.
            Part("VerifyMembers", VerifyMembers);
            // Must run after every bind above.
            Part("Health.HealthCheck.Begin", () => HealthCheck.Begin(Config));
            // Creating the Harmony instance and applying every patch class form one step. If the
            // constructor throws, _harmony stays null, InstallPatches is skipped, and the failure
            // is reported under this step name.
            Part("Harmony patches", () =>
            {
            _harmony = new Harmony("com.example.zaltavel");
            InstallPatches();
            });

            // The flag comes from Plugin. ClanWarsCompat.Install receives the same Harmony
            // instance created in the step above.
            if (ClanWarsLoaded)
            {
                try
                {
                    ClanWarsCompat.Install(_harmony);
                    Log.LogInfo("ClanWars found: vampire-vs-vampire PvP rule installed.");
                }
                catch (Exception e)
                {
                    // A failure is only logged, and start-up continues without the vampire PvP
                    // rule.
                    Log.LogError("ClanWars PvP patch failed; vampires follow ClanWars' normal rules: " + e);
                }
            }
            else
            {
                // Without ClanWars only a warning is written. Start-up continues, and
                // VerifyMembers also skips the ClanWars member check.
                Log.LogWarning("ClanWars not loaded although it is a required dependency " +
                               "(P-VAMP-25 4.5): vanilla PvP rules, no vampire or race clans.");
            }

            // From here on, each feature install runs in its own try and is only logged on
            // failure. None goes through Part, so none reaches Install59Game.StartupFailed. They
            // all run after the Harmony step.
            try { VgText.Register(); }
            catch (Exception e) { Log.LogError("Localisation not registered: " + e); }

            try { RuneGate.Install(); }
            catch (Exception e) { Log.LogError("Rune gate not installed: " + e); }

            try { VgEffects5.Register(); }
            catch (Exception e) { Log.LogError("P-VAMP-05 status effects not registered: " + e); }

            try { EmbraceWindowModule.Install(); }
            catch (Exception e) { Log.LogError("Embrace window rune not registered: " + e); }

            // Modules that take the ConfigFile here read sections already bound in the Part steps
            // above.
            try { FeedModule.Install(Config); }
            catch (Exception e) { Log.LogError("Feed module not installed: " + e); }

            try { VillagesModule.Install(Config); }
            catch (Exception e) { Log.LogError("Villages module not installed: " + e); }

            try { VgItems.Install(); }
            catch (Exception e) { Log.LogError("Items not installed: " + e); }

            try { VgBosses.Install(Config); }
            catch (Exception e) { Log.LogError("Vampire bosses not installed: " + e); }

            try { DownedModule.Install(Config); }
            catch (Exception e) { Log.LogError("Downed module not installed: " + e); }

            // P-VAMP-31 spawners.
            try { Spawners31Client.Install(); }
            catch (Exception e) { Log.LogError("P-VAMP-31 spawners not installed: " + e); }

            // Logs only e.Message rather than the full exception with its stack, unlike most of
            // the installs around it.
            try { AltarCaps32Game.CheckNames(); }
            catch (Exception e) { Log.LogError("P-VAMP-32 altar cap name check failed: " + e.Message); }

            // Both installs share one try. If FrenzyClient28.Install throws, AshPile28.Install is
            // skipped too, and one message covers both.
            try { Game.Torpor28Game.FrenzyClient28.Install();
                  Game.Torpor28Game.AshPile28.Install(); }
            catch (Exception e) { Log.LogError(
                "P-VAMP-28 frenzy / ash pile not installed: " + e); }

            try { EldersModule.Install(Config); }
            catch (Exception e) { Log.LogError("Elders module not installed: " + e); }

            try { HudModule.Install(Config); }
            catch (Exception e) { Log.LogError("Hud module not installed: " + e); }

            try { HavensModule.Install(Config); }
            catch (Exception e) { Log.LogError("Havens module not installed: " + e); }

            try { ClanPathsModule.Install(Config); }
            catch (Exception e) { Log.LogError("ClanPaths module not installed: " + e); }

            try { Game.Bell.BellModule.Install(Config); }
            catch (Exception e) { Log.LogError("Bell module not installed: " + e); }

            try { SectClansModule.Install(Config); }
            catch (Exception e) { Log.LogError("SectClans module not installed: " + e); }

            try { SectAccessModule.Install(Config); }
            catch (Exception e) { Log.LogError("SectAccess module not installed: " + e); }

            try { SabbatModule.Install(Config); }
            catch (Exception e) { Log.LogError("Raider module not installed: " + e); }

            try { HuntersModule.Install(Config); }
            catch (Exception e) { Log.LogError("Hunters module not installed: " + e); }

            try { RovModule.Install(Config); }
            catch (Exception e) { Log.LogError("Races of Valheim module not installed: " + e); }

            // The gear modules take no config argument and are installed one after another, each
            // guarded on its own.
            try { GearModule.Install(); }
            catch (Exception e) { Log.LogError("Gear module not installed: " + e); }

            try { Module21U.Install(); }
            catch (Exception e) { Log.LogError("Gear upgrades module not installed: " + e); }

            try { Module21P.Install(); }
            catch (Exception e) { Log.LogError("Player-built forges module not installed: " + e); }

            try { Module21F.Install(); }
            catch (Exception e) { Log.LogError("Forge of Potential module not installed: " + e); }

            // SeaBossModule and HildirModule share one try, so a throw from the first skips the
            // second as well.
            try
            {
                SeaBossModule.Install(Config);
                HildirModule.Install();
            }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-24 S modules not installed: " + e); }

            // Key bindings and status effects register after every module install above has been
            // attempted.
            try { VgInput.Register(); }
            catch (Exception e) { Log.LogError("Key bindings not registered: " + e); }

            try { VgStatusEffects.Register(); }
            catch (Exception e) { Log.LogError("Status effects not registered: " + e); }

            // Written once every install above has been attempted, whether each succeeded or not.
            Log.LogInfo("Blóðætt 0.57.27 (commit 4ed117e3ab-dirty) loaded. " +
                        "World file schema version 11.");

            // The last step of Start, run through Part so a failure is reported like the other
            // steps. It receives the plugin itself rather than the ConfigFile.
            Part("HealthCheck.Startup", () => HealthCheck.Startup(plugin));
        }

        /// <summary>
        /// Patches every patch class of the plugin one by one, so one failure
        /// cannot hide the rest, then logs the counts.
        /// </summary>
        private static void InstallPatches()
        {
            // Counts classes whose Patch call returned without throwing. It is used only for the
            // fallback summary when the audit below fails.
            var registered = 0;

            // Starts as a copy of PatchClasses, so appending the module lists never changes the
            // static array.
            var classes = new List<Type>(PatchClasses);

            // Each module list is added in its own try. If reading one Patches property throws,
            // only that module's classes are left out, and the other lists are still gathered.
            // Only the message is logged, not the stack.
            try { classes.AddRange(DownedModule.Patches); }
            catch (Exception e) { Log.LogError("Downed patch list failed: " + e.Message); }

            try { classes.AddRange(EldersModule.Patches); }
            catch (Exception e) { Log.LogError("Elders patch list failed: " + e.Message); }

            try { classes.AddRange(HudModule.Patches); }
            catch (Exception e) { Log.LogError("Hud patch list failed: " + e.Message); }

            try { classes.AddRange(HavensModule.Patches); }
            catch (Exception e) { Log.LogError("Havens patch list failed: " + e.Message); }

            try { classes.AddRange(ClanPathsModule.Patches); }
            catch (Exception e) { Log.LogError("ClanPaths patch list failed: " + e.Message); }

            try { classes.AddRange(Game.Bell.BellModule.Patches); }
            catch (Exception e) { Log.LogError("Bell patch list failed: " + e.Message); }

            try { classes.AddRange(SectClansModule.Patches); }
            catch (Exception e) { Log.LogError("SectClans patch list failed: " + e.Message); }

            try { classes.AddRange(SectAccessModule.Patches); }
            catch (Exception e) { Log.LogError("SectAccess patch list failed: " + e.Message); }

            try { classes.AddRange(SabbatModule.Patches); }
            catch (Exception e) { Log.LogError("Raider patch list failed: " + e.Message); }

            try { classes.AddRange(HuntersModule.Patches); }
            catch (Exception e) { Log.LogError("Hunters patch list failed: " + e.Message); }

            try { classes.AddRange(FeedModule.Patches); }
            catch (Exception e) { Log.LogError("Feed patch list failed: " + e.Message); }

            try { classes.AddRange(VillagesModule.Patches); }
            catch (Exception e) { Log.LogError("Villages patch list failed: " + e.Message); }

            try { classes.AddRange(RovModule.Patches); }
            catch (Exception e) { Log.LogError("Races of Valheim patch list failed: " + e.Message); }

            try { classes.AddRange(GearModule.Patches); }
            catch (Exception e) { Log.LogError("Gear patch list failed: " + e.Message); }

            try { classes.AddRange(Module21U.Patches); }
            catch (Exception e) { Log.LogError("Gear upgrades patch list failed: " + e.Message); }

            try { classes.AddRange(Module21P.Patches); }
            catch (Exception e) { Log.LogError("Player-built forges patch list failed: " + e.Message); }

            try { classes.AddRange(Module21F.Patches); }
            catch (Exception e) { Log.LogError("Forge of Potential patch list failed: " + e.Message); }

            // The two lists share one try. If SeaBossModule.Patches throws, HildirModule.Patches
            // is not added either.
            try
            {
                classes.AddRange(SeaBossModule.Patches);
                classes.AddRange(HildirModule.Patches);
            }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-24 S patch list failed: " + e.Message); }

            // Module lists are appended in this written order, which is also the order their
            // classes are patched below.
            try { classes.AddRange(Game.Spawners32Game.Spawners32Client.Patches); }
            catch (Exception e) { Log.LogError("P-VAMP-32 spawner patch list failed: " + e.Message); }

            try { classes.AddRange(RouteMap32.Patches); }
            catch (Exception e) { Log.LogError("P-VAMP-32 route map patch list failed: " + e.Message); }

            try { classes.AddRange(ChoiceWindow60.Patches); }
            catch (Exception e) { Log.LogError("P-VAMP-60 window patch list failed: " + e.Message); }

            try { classes.AddRange(Races37Game.Patches); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-37 race patch list failed: " + e.Message); }

            try { classes.AddRange(Havens37Game.Patches); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-37 havens patch list failed: " + e.Message); }

            try { classes.AddRange(HunterTools37Game.Patches); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-37 hunter tools patch list failed: " + e.Message); }

            try { classes.AddRange(Board40Module.Patches); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-40 board patch list failed: " + e.Message); }

            try { classes.AddRange(SettlementsModule43.Patches); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-43a settlement patch list failed: " + e.Message); }

            try { classes.AddRange(Lairs45Module.Patches); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-45 patch list failed: " + e.Message); }

            try { classes.AddRange(Layouts47Module.Patches); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-47 patch list failed: " + e.Message); }

            try { classes.AddRange(Module47_3.Patches); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-47 part 3 patch list failed: " + e.Message); }

            try { classes.AddRange(CityView52Game.Patches); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-52 part 3 patch list failed: " + e.Message); }

            try { classes.AddRange(Spawn60Client.Patches); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-60 hold patch list failed: " + e.Message); }

            try { classes.AddRange(CodexClient67.Patches); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-67 codex patch list failed: " + e.Message); }

            try { classes.AddRange(BossHits61.Patches); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-61 unlocks patch list failed: " + e.Message); }

            try { classes.AddRange(QuestsClient67.Patches); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-67 quests patch list failed: " + e.Message); }

            try { classes.AddRange(NameTags67Client.Patches); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-67 ranks patch list failed: " + e.Message); }

            try { classes.AddRange(Hunts73Client.Patches); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-73 Blood Hunts patch list failed: " + e.Message); }

            try { classes.AddRange(SagaClient76.Patches); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-76 saga patch list failed: " + e.Message); }

            try { classes.AddRange(LairGift77Client.Patches); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-77 lair gift patch list failed: " + e.Message); }

            try { classes.AddRange(CatalogueWindow92.Patches); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-92 catalogue patch list failed: " + e.Message); }

            try { classes.AddRange(CityClient100.Patches); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-100 Nidavellir patch list failed: " + e.Message); }

            try { classes.AddRange(PeopleGame100.Patches); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-100 stage 3 patch list failed: " + e.Message); }

            try { classes.AddRange(CityRulesClient100.Patches); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-100 stage 5 patch list failed: " + e.Message); }

            // Classes are patched in list order: the static PatchClasses first, then each module
            // list in the order it was added.
            foreach (var type in classes)
            {
                try
                {
                    // CreateClassProcessor reads the Harmony attributes of this one type, and
                    // Patch applies them. A throw here affects only this class.
                    _harmony.CreateClassProcessor(type).Patch();
                    // Counted only after Patch returns, so a class that throws is never included.
                    registered++;
                }
                catch (Exception e)
                {
                    // GetBaseException unwraps nested exceptions, for example a reflection
                    // wrapper, so the log shows the innermost message.
                    Log.LogError("Patch " + type.Name + " failed and is disabled: " +
                                 e.GetBaseException().Message);

                    // The failed type and its exception are passed to HealthPatches, which keeps
                    // its own record of failures.
                    HealthPatches.Failed(type, e);
                }
            }

            // Valheim Legends patches are installed apart from the classes collection.
            try { LegendsModule.InstallPatches(_harmony); }
            catch (Exception e) { Log.LogError("Valheim Legends patch list failed: " + e.Message); }

            // Likewise the companion hooks, with their own summary.
            try { Game.Companions.CompanionsModule.InstallPatches(_harmony); }
            catch (Exception e) { Log.LogError("Companions patch list failed: " + e.Message); }

            // The audit receives the Harmony instance and the gathered list. The Legends and
            // Companions patches are not in that list. When it returns counts, their first four
            // entries fill the startup line.
            var counts = HealthPatches.Audit(_harmony, classes);

            // A null result means the audit failed, and the fallback line uses registered and
            // classes.Count instead. Example: 150 classes gathered with 2 throwing gives
            // "Installed 148/150 patch classes".
            if (counts != null)
            {
                Log.LogInfo(PatchCount.StartupLine(
                    counts[0], counts[1], counts[2], counts[3]));
            }
            else
            {
                Log.LogInfo($"Installed {registered}/{classes.Count} patch classes " +
                            "(audit failed; skipped classes may be counted).");
            }
        }

        /// <summary>
        /// The plugin's own patch classes, patched first and in this order by InstallPatches;
        /// module patch lists are appended after them at run time. A class listed here is patched,
        /// counted and passed to the audit with the rest.
        /// </summary>
        private static readonly Type[] PatchClasses =
        {
            typeof(SunIntensityPatch),
            typeof(LocalBonusPatch),
            typeof(RemoteBonusPatch),
            typeof(MessageHudResolvePatch),
            typeof(ConvertPatch),
            typeof(CurePatch),
            typeof(RitualContextPatch),
            typeof(BiteContextPatch),
            typeof(BiteInputPatch),
            typeof(AbilityBlockPatch),
            typeof(DamagePatch),
            typeof(ControlsPatch),
            typeof(UseItemPatch),
            typeof(TeleportPatch),
            typeof(LogoutPatch),
            typeof(PvpEnabledPatch),
            typeof(MixedPvpPatch),
            typeof(HoverNamePatch),
            typeof(SpawnPatch),
            typeof(ZNetAwakePatch),
            typeof(ZNetDestroyPatch),
            typeof(ZNetSavePatch),
            typeof(AcceptBitePatch),
            typeof(RescaleDayFractionPatch),
            typeof(MorningStartPatch),
            typeof(SkipToMorningPatch),
            typeof(UpdateSleepingPatch),
            typeof(VampirizmDuskTimePatch),
            typeof(VampirizmTwilightPatch),
            typeof(CheckDeathPatch),
            typeof(SunTickPatch),
            typeof(SilverTickPatch),
            typeof(DamageTargetContextPatch),
            typeof(SilverScalePatch),
            typeof(OrbBlockPatch),
            typeof(InteractBlockPatch),
            typeof(StakeAttackPatch),
            typeof(ForbiddenConsumablePatch),
            typeof(BrewRefreshPatch),
            typeof(ConsumePatch),
            typeof(FontPlacementPatch),
            typeof(HolyWaterHitPatch),
            typeof(TraderRefusalPatch),
            typeof(TraderStockPatch),
            typeof(ControlsMenuPatch),
            typeof(FeedDrainResultPatch),
            typeof(FeedSwarmContextPatch),
            typeof(FeedSwarmBloodPatch),
            // Vampire bosses
            typeof(BossHealthPatch),
            typeof(BossDamageOutPatch),
            typeof(BossTorporPatch),
            typeof(BossTorporAIPatch),
            typeof(BossHoverPatch),
            typeof(BossDeathReportPatch),
            // Altar
            typeof(AltarInteractPatch),
            typeof(AltarUseItemPatch),
            typeof(AltarSpawnPatch),
            typeof(HildirSpawnerPatch),
            // P-VAMP-24 B
            typeof(VegvisirPatch),
            typeof(BossStoneInteractPatch),
            typeof(BossStoneUseItemPatch),
            typeof(StarredDropPatch),
            typeof(EggBreakPatch),
            typeof(ShrineWaterRecipePatch),
            typeof(FotGOfferPatch),
            typeof(FotGPledgePatch),
            typeof(FotGServerPledgePatch),
            // P-VAMP-24 S
            typeof(ReviveInteractPatch),
            typeof(ReviveDonePatch),
            typeof(ClanWarsBossLeavePatch),
            typeof(ClanWarsGlobalKeyPatch),
            typeof(Game.Shared.PlayerBodyRagdollPatch),
            typeof(Game.Shared.RaidNpcEnemyPatch),
            typeof(Game.Raids.RaidMusicEventsPatch),
            typeof(Game.Raids.RaidMusicForcedPatch),
            typeof(BuildModeRagePatch),
            typeof(MistGraveNoBoostPatch),
            // Admin panel 29
            typeof(AdminPanelMenuPatch29),
            typeof(AdminPanelCursorPatch29),
            // P-VAMP-28 torpor
            typeof(InventoryBlockPatch28),
            typeof(FrenzyControlsPatch28),
            typeof(FrenzyUseItemPatch28),
            typeof(FrenzyTeleportPatch28),
            typeof(BeheadHitPatch28),
            typeof(AshPileTombPatch28),
            typeof(AshPileSetupPatch28),
            typeof(AshPileRagdollPatch28),
            typeof(AshPileDespawnPatch30),
            // P-VAMP-31 spawners
            typeof(SpawnerPlacePatch31),
            typeof(RaisedAwakePatch31),
            typeof(RaisedHealthPatch31),
            typeof(RaisedDamagePatch31),
            typeof(RaisedEnemyPatch31),
            typeof(RaisedLeashPatch31),
            typeof(SpawnerDamagePatch31),
            typeof(SpawnerRpcDamagePatch31),
            typeof(RaisedNoDropListPatch34),
            typeof(RaisedNoDeathDropPatch34),
            typeof(LairOrder50),
            typeof(LairSpacingGuard50),
            typeof(PlanBuildTerrainPatch52),
            typeof(PlanBuildDeleteObjectsPatch52),
            typeof(PlanBuildDeletePlansPatch52),
            typeof(AdminPiecePlacePatch52),
            // P-VAMP-73 race ward and admin item patches
            typeof(RaceWardMenuPatch73),
            typeof(AdminItemRecipesPatch73),
            typeof(AdminItemCraftPatch73),
            typeof(AdminItemEquipPatch73),
            typeof(AdminItemWatchPatch73),
            typeof(AdminItemPlacePatch73),
            typeof(BrushVanillaPatch76),
            typeof(BrushDigPatch76),
            typeof(BrushSizePatch76),
            typeof(UpgradeChestInteractPatch53_6),
            typeof(UpgradeChestHoverPatch53_6),
            // P-VAMP-54 trader
            typeof(TraderPricePatch54_1),
            typeof(TraderBoughtPatch54_1),
            typeof(ArcherAIPatch54_3),
            typeof(ArcherHitPatch54_3),
            typeof(ArcherPiecePatch54_3),
            typeof(PenHitPatch56_5),
            typeof(PenRpcDamagePatch56_5),
            typeof(HomeTownOrder60),
            typeof(HomeTownSiteGuard60),
            typeof(RovSelectRacePatch81),
            typeof(RovCreateButtonPatch81),
            typeof(RovPickerGreyPatch81),
            // Bloodreavers foe overrides
            typeof(BloodreaverFoesEnemyPatch87),
            typeof(SmallPiecePatch92),
            typeof(SmokeAmountPatch92),
        };

        /// <summary>
        /// Checks by reflection that members of Vampirizm, and of ClanWars when it is loaded, still
        /// exist with the names and signatures given. Each check only logs a missing member and
        /// adds to a running count. Nothing is disabled here, and the count decides only whether
        /// the closing all-found message is written.
        /// </summary>
        private static void VerifyMembers()
        {
            // Shared with the local Check function and, through it, with the ClanWars check
            // further down.
            var missing = 0;

            // A local function so it can update missing. It is also passed as a delegate to
            // ClanWarsCompat.VerifyMembers.
            void Check(bool present, string what)
            {
                if (present) return;
                missing++;
                Log.LogError("Missing member (a Vampirizm/ClanWars update may have changed it): " + what);
            }

            // AccessTools lookups return null when nothing matches, so each check becomes a
            // present or missing flag that Check receives.
            Check(AccessTools.Method(typeof(Vampirizm.Effects.SunlightController), "Intensity") != null,
                  "Vampirizm.Effects.SunlightController.Intensity");
            // Passing a parameter type array makes the lookup require that exact signature; here,
            // one string parameter.
            Check(AccessTools.Method(typeof(Vampirizm.Core.VampireController), "Bonus", new[] { typeof(string) }) != null,
                  "Vampirizm.Core.VampireController.Bonus(string)");
            Check(AccessTools.Method(typeof(Vampirizm.Core.VampireController), "Convert") != null,
                  "Vampirizm.Core.VampireController.Convert");
            Check(AccessTools.Method(typeof(Vampirizm.Core.VampireController), "Cure") != null,
                  "Vampirizm.Core.VampireController.Cure");
            Check(AccessTools.Method(typeof(Vampirizm.Core.VampireController), "ReadActions") != null,
                  "Vampirizm.Core.VampireController.ReadActions");
            Check(AccessTools.Method(typeof(Vampirizm.Core.VampireController), "SaveState") != null,
                  "Vampirizm.Core.VampireController.SaveState");
            Check(AccessTools.Method(typeof(Vampirizm.Core.VampireController), "SpendBlood") != null,
                  "Vampirizm.Core.VampireController.SpendBlood");
            Check(AccessTools.Method(typeof(Vampirizm.Core.VampireController), "Ensure") != null,
                  "Vampirizm.Core.VampireController.Ensure");
            Check(AccessTools.Field(typeof(Vampirizm.Core.VampireController), "_player") != null,
                  "Vampirizm.Core.VampireController._player");
            Check(AccessTools.Field(typeof(Vampirizm.Core.VampireController), "_view") != null,
                  "Vampirizm.Core.VampireController._view");
            Check(AccessTools.PropertySetter(typeof(Vampirizm.Core.VampireState), "Sacrifices") != null,
                  "Vampirizm.Core.VampireState.Sacrifices (setter)");
            // This Bonus lookup requires the overload taking a ZDO and a string.
            Check(AccessTools.Method(typeof(Vampirizm.Networking.VampireNetwork), "Bonus",
                    new[] { typeof(ZDO), typeof(string) }) != null,
                  "Vampirizm.Networking.VampireNetwork.Bonus(ZDO, string)");
            Check(AccessTools.Method(typeof(Vampirizm.Networking.DrainNetwork), "OnBite") != null,
                  "Vampirizm.Networking.DrainNetwork.OnBite");
            Check(AccessTools.Method(typeof(Vampirizm.Abilities.DrainAbility), "TryStart") != null,
                  "Vampirizm.Abilities.DrainAbility.TryStart");
            Check(AccessTools.Field(typeof(Vampirizm.Abilities.DrainAbility), "_player") != null,
                  "Vampirizm.Abilities.DrainAbility._player");
            Check(AccessTools.Method(typeof(Vampirizm.Conversion.VampireConversion), "TryRitual") != null,
                  "Vampirizm.Conversion.VampireConversion.TryRitual");
            Check(AccessTools.Method(typeof(Vampirizm.Skills.VampirismSkill), "SetLevel") != null,
                  "Vampirizm.Skills.VampirismSkill.SetLevel");
            Check(AccessTools.Method(typeof(Vampirizm.Conversion.VampireConversion), "AcceptBite") != null,
                  "Vampirizm.Conversion.VampireConversion.AcceptBite");
            Check(AccessTools.Method(typeof(Vampirizm.Items.VampireRune), "IsRune") != null,
                  "Vampirizm.Items.VampireRune.IsRune");
            Check(AccessTools.Method(typeof(Vampirizm.Core.SleepRules), "DuskTime") != null,
                  "Vampirizm.Core.SleepRules.DuskTime");
            Check(AccessTools.Method(typeof(Vampirizm.Effects.SunExposure), "IsTwilight") != null,
                  "Vampirizm.Effects.SunExposure.IsTwilight");
            Check(AccessTools.Method(typeof(Vampirizm.Effects.SunlightController), "Tick") != null,
                  "Vampirizm.Effects.SunlightController.Tick");
            Check(AccessTools.Method(typeof(Vampirizm.Effects.SilverContactController), "Tick") != null,
                  "Vampirizm.Effects.SilverContactController.Tick");
            Check(AccessTools.Method(typeof(Vampirizm.Combat.VampireDamageRules), "Scale") != null,
                  "Vampirizm.Combat.VampireDamageRules.Scale");
            Check(AccessTools.Method(typeof(Vampirizm.Abilities.Orb.OrbCaster), "TryCast") != null,
                  "Vampirizm.Abilities.Orb.OrbCaster.TryCast");
            Check(AccessTools.Method(typeof(Vampirizm.Feeding.BloodItemRegistry), "IsForbiddenConsumable") != null,
                  "Vampirizm.Feeding.BloodItemRegistry.IsForbiddenConsumable");
            Check(AccessTools.Method(typeof(Vampirizm.Core.VampireController), "OnDeath") != null,
                  "Vampirizm.Core.VampireController.OnDeath");
            Check(AccessTools.Method(typeof(Vampirizm.Core.VampireController), "AddBlood") != null,
                  "Vampirizm.Core.VampireController.AddBlood");
            // CoffinBed is looked up by full type name through VgReflect rather than with typeof,
            // so only the type's existence is checked.
            Check(Game.Shared.VgReflect.TypeByName("Vampirizm.Building.CoffinBed") != null,
                  "Vampirizm.Building.CoffinBed");
            Check(AccessTools.Method(typeof(Vampirizm.Abilities.DrainAbility), "OnResult") != null,
                  "Vampirizm.Abilities.DrainAbility.OnResult");
            Check(AccessTools.Field(typeof(Vampirizm.Abilities.DrainAbility), "_target") != null,
                  "Vampirizm.Abilities.DrainAbility._target");
            Check(AccessTools.Field(typeof(Vampirizm.Abilities.DrainAbility), "_player") != null,
                  "Vampirizm.Abilities.DrainAbility._player");
            // DrainStatus counts as present if it is found in any one of three namespaces.
            Check(Game.Shared.VgReflect.TypeByName("Vampirizm.Abilities.DrainStatus") != null ||
                  Game.Shared.VgReflect.TypeByName("Vampirizm.Networking.DrainStatus") != null ||
                  Game.Shared.VgReflect.TypeByName("Vampirizm.Core.DrainStatus") != null,
                  "Vampirizm DrainStatus");
            Check(AccessTools.Method(typeof(Vampirizm.Abilities.Orb.BatSwarm), "Update") != null,
                  "Vampirizm.Abilities.Orb.BatSwarm.Update");
            Check(AccessTools.Field(typeof(Vampirizm.Abilities.Orb.BatSwarm), "_player") != null,
                  "Vampirizm.Abilities.Orb.BatSwarm._player");
            Check(AccessTools.Field(typeof(Vampirizm.Abilities.Orb.BatSwarm), "_target") != null,
                  "Vampirizm.Abilities.Orb.BatSwarm._target");
            Check(AccessTools.Field(typeof(Vampirizm.Core.VampireController), "_player") != null,
                  "Vampirizm.Core.VampireController._player");
            // RequestBite must match this exact parameter list of Player, ZDOID and string.
            Check(AccessTools.Method(typeof(Vampirizm.Networking.DrainNetwork), "RequestBite",
                    new[] { typeof(Player), typeof(ZDOID), typeof(string) }) != null,
                  "Vampirizm.Networking.DrainNetwork.RequestBite(Player, ZDOID, string)");
            Check(AccessTools.Field(typeof(Vampirizm.Networking.VampireNetwork), "BloodRageKey") != null,
                  "Vampirizm.Networking.VampireNetwork.BloodRageKey");
            Check(AccessTools.Field(typeof(Vampirizm.Networking.VampireNetwork), "BatFormKey") != null,
                  "Vampirizm.Networking.VampireNetwork.BatFormKey");
            // Properties are checked through their getters. A property that exists but has no
            // getter counts as missing.
            Check(AccessTools.PropertyGetter(typeof(Vampirizm.Core.VampireController), "Local") != null,
                  "Vampirizm.Core.VampireController.Local");
            Check(AccessTools.PropertyGetter(typeof(Vampirizm.Core.VampireController), "IsActiveVampire") != null,
                  "Vampirizm.Core.VampireController.IsActiveVampire");
            Check(AccessTools.PropertyGetter(typeof(Vampirizm.Core.VampireController), "BloodRage") != null,
                  "Vampirizm.Core.VampireController.BloodRage");
            Check(AccessTools.PropertyGetter(typeof(Vampirizm.Core.VampireController), "BatForm") != null,
                  "Vampirizm.Core.VampireController.BatForm");
            Check(AccessTools.PropertyGetter(typeof(Vampirizm.Core.VampireController), "Dash") != null,
                  "Vampirizm.Core.VampireController.Dash");
            Check(AccessTools.PropertyGetter(typeof(Vampirizm.Core.VampireController), "Drain") != null,
                  "Vampirizm.Core.VampireController.Drain");
            Check(AccessTools.PropertyGetter(typeof(Vampirizm.Abilities.BloodRageAbility), "Active") != null,
                  "Vampirizm.Abilities.BloodRageAbility.Active");
            Check(AccessTools.PropertyGetter(typeof(Vampirizm.Abilities.BatFormAbility), "Active") != null,
                  "Vampirizm.Abilities.BatFormAbility.Active");
            Check(AccessTools.PropertyGetter(typeof(Vampirizm.Abilities.DashAbility), "Active") != null,
                  "Vampirizm.Abilities.DashAbility.Active");
            Check(AccessTools.PropertyGetter(typeof(Vampirizm.Abilities.DrainAbility), "Active") != null,
                  "Vampirizm.Abilities.DrainAbility.Active");
            // new Type[0] asks for the overload with no parameters.
            Check(AccessTools.Method(typeof(Vampirizm.Abilities.DashAbility), "TryStart", new Type[0]) != null,
                  "Vampirizm.Abilities.DashAbility.TryStart");
            Check(AccessTools.PropertyGetter(typeof(Vampirizm.Abilities.DashAbility), "Active") != null,
                  "Vampirizm.Abilities.DashAbility.Active");
            Check(AccessTools.Field(typeof(Vampirizm.Abilities.DashAbility), "_player") != null,
                  "Vampirizm.Abilities.DashAbility._player");
            Check(AccessTools.Field(typeof(Vampirizm.Networking.VampireNetwork), "BatFormKey") != null,
                  "Vampirizm.Networking.VampireNetwork.BatFormKey");
            Check(AccessTools.Field(typeof(Vampirizm.Networking.VampireNetwork), "BloodRageKey") != null,
                  "Vampirizm.Networking.VampireNetwork.BloodRageKey");
            // Toggle is likewise required in its parameterless form.
            Check(AccessTools.Method(typeof(Vampirizm.Abilities.BloodRageAbility), "Toggle", new Type[0]) != null,
                  "Vampirizm.Abilities.BloodRageAbility.Toggle");
            Check(AccessTools.Field(typeof(Vampirizm.Abilities.BloodRageAbility), "_player") != null,
                  "Vampirizm.Abilities.BloodRageAbility._player");
            Check(AccessTools.PropertyGetter(typeof(Vampirizm.Abilities.BloodRageAbility), "Active") != null,
                  "Vampirizm.Abilities.BloodRageAbility.Active");
            // For Blood, MemberByName70.FieldOrProperty accepts either a field or a property of
            // that name.
            Check(Logic.Vz70.MemberByName70.FieldOrProperty(typeof(Vampirizm.Core.VampireState), "Blood") != null,
                  "Vampirizm.Core.VampireState.Blood");
            // These two checks first get the type of the _clock field on BloodRageAbility, then
            // look for Active and ReadyAt on that type. If _clock is not found, the ?. operator
            // passes null as the type.
            Check(Logic.Vz70.MemberByName70.FieldOrProperty(
                      AccessTools.Field(typeof(Vampirizm.Abilities.BloodRageAbility), "_clock")?.FieldType,
                      "Active") != null,
                  "Vampirizm.Abilities.BloodRageRules.Active (BloodRageAbility._clock)");
            Check(Logic.Vz70.MemberByName70.FieldOrProperty(
                      AccessTools.Field(typeof(Vampirizm.Abilities.BloodRageAbility), "_clock")?.FieldType,
                      "ReadyAt") != null,
                  "Vampirizm.Abilities.BloodRageRules.ReadyAt (BloodRageAbility._clock)");

            // Blood Hunts (P-VAMP-73).
            Check(Game.Hunts73.HuntDeathPatch73.Find() != null,
                  "Vampirizm.Hunts.BloodHuntServer.Death(long, ZDOID, string)");
            // Hunt members are checked by field name on the hunt types.
            Check(AccessTools.Field(typeof(Vampirizm.Hunts.BloodHuntServer), "Rounds") != null,
                  "Vampirizm.Hunts.BloodHuntServer.Rounds");
            // Checks joined with && form one entry. Any missing part marks the whole line missing
            // and adds one to the count.
            Check(AccessTools.Field(typeof(Vampirizm.Hunts.HuntRound), "Hunter") != null &&
                  AccessTools.Field(typeof(Vampirizm.Hunts.HuntRound), "State") != null &&
                  AccessTools.Field(typeof(Vampirizm.Hunts.HuntRound), "Targets") != null,
                  "Vampirizm.Hunts.HuntRound.Hunter / State / Targets");
            Check(AccessTools.Field(typeof(Vampirizm.Hunts.HuntSnapshot), "Id") != null &&
                  AccessTools.Field(typeof(Vampirizm.Hunts.HuntSnapshot), "Type") != null &&
                  AccessTools.Field(typeof(Vampirizm.Hunts.HuntSnapshot), "Kills") != null &&
                  AccessTools.PropertyGetter(typeof(Vampirizm.Hunts.HuntSnapshot), "Center") != null,
                  "Vampirizm.Hunts.HuntSnapshot.Id / Type / Kills / Center");
            Check(AccessTools.Field(typeof(Vampirizm.Hunts.HuntTarget), "Id") != null &&
                  AccessTools.Field(typeof(Vampirizm.Hunts.HuntTarget), "Killed") != null,
                  "Vampirizm.Hunts.HuntTarget.Id / Killed");

            // Essences.
            Check(AccessTools.Method(typeof(Vampirizm.Items.BloodEssences), "TryGetKind") != null,
                  "Vampirizm.Items.BloodEssences.TryGetKind");
            Check(AccessTools.Method(typeof(Vampirizm.Core.BloodEssenceProgression), "Count") != null &&
                  AccessTools.Field(typeof(Vampirizm.Core.BloodEssenceProgression), "_counts") != null,
                  "Vampirizm.Core.BloodEssenceProgression.Count / _counts");
            Check(AccessTools.PropertyGetter(typeof(Vampirizm.Core.VampireState), "Essences") != null,
                  "Vampirizm.Core.VampireState.Essences");
            // Both EssenceCount overloads must exist, one taking a ZDO and one taking a Player,
            // each with a BloodEssenceKind.
            Check(AccessTools.Method(typeof(Vampirizm.Networking.VampireNetwork), "EssenceCount",
                    new[] { typeof(ZDO), typeof(Vampirizm.Core.BloodEssenceKind) }) != null &&
                  AccessTools.Method(typeof(Vampirizm.Networking.VampireNetwork), "EssenceCount",
                    new[] { typeof(Player), typeof(Vampirizm.Core.BloodEssenceKind) }) != null,
                  "Vampirizm.Networking.VampireNetwork.EssenceCount(ZDO | Player, BloodEssenceKind)");
            Check(AccessTools.Method(typeof(Vampirizm.Networking.VampireNetwork), "Publish") != null,
                  "Vampirizm.Networking.VampireNetwork.Publish");
            Check(AccessTools.PropertyGetter(typeof(Vampirizm.Hunts.BloodHuntMenu), "IsOpen") != null,
                  "Vampirizm.Hunts.BloodHuntMenu.IsOpen");
            // Runs only with ClanWars loaded. Its checks go through the same Check, and an
            // exception from the check itself counts as one missing member.
            if (ClanWarsLoaded)
            {
                try { ClanWarsCompat.VerifyMembers(Check); }
                catch (Exception e) { missing++; Log.LogError("ClanWars member check failed: " + e.Message); }
            }

            // Nothing extra is logged when members are missing, because Check has already logged
            // each one.
            if (missing == 0)
            {
                Log.LogInfo("All Vampirizm" + (ClanWarsLoaded ? "/ClanWars" : "") +
                            " members found.");
            }
        }

        /// <summary>
        /// Called every frame. Each tick has its own try, so one failing system does not stop the
        /// others later in the same frame. An error that keeps happening is logged again on every
        /// frame it occurs.
        /// </summary>
        internal static void Update()
        {
            // The server gets Time.unscaledDeltaTime, which Unity does not scale by
            // Time.timeScale, so its timing does not follow changes to game speed.
            try { VgServer.Update(Time.unscaledDeltaTime); }
            catch (Exception e) { Log.LogError("Server tick failed: " + e); }

            // The client tick runs after the server tick within the same frame.
            try { VgClient.Update(); }
            catch (Exception e) { Log.LogError("Client tick failed: " + e); }

            // P-VAMP-43a
            try { SettlementsModule43.Update(); }
            catch (Exception e) { Log.LogError("Settlement tick failed: " + e); }

            // P-VAMP-45
            try { Lairs45Module.Update(); }
            catch (Exception e) { Log.LogError("P-VAMP-45 tick failed: " + e); }

            // P-VAMP-47
            try { Layouts47Module.Update(); }
            catch (Exception e) { Log.LogError("P-VAMP-47 layout tick failed: " + e); }

            // The health check ticks last in each frame, after every other system.
            try { HealthCheck.Tick(); }
            catch (Exception e) { Log.LogError("Health check tick failed: " + e); }
        }

        /// <summary>
        /// Calls each module's drawing code in a fixed order, from VgClient first to PhotoBooth94
        /// last. Unlike Update, the catches here are empty, so drawing errors are never logged.
        /// </summary>
        internal static void OnGUI()
        {
            // Each drawer sits inside its own try so one failure cannot stop the rest.
            try { VgClient.OnGUI(); } catch { }

            try { DownedModule.OnGUI(); } catch { }

            try { EldersModule.OnGUI(); } catch { }

            try { HudModule.OnGUI(); } catch { }

            try { HavensModule.OnGUI(); } catch { }

            try { ClanPathsModule.OnGUI(); } catch { }

            try { Game.Bell.BellModule.OnGUI(); } catch { }

            // These four module drawers are each guarded separately, although they sit on adjacent
            // lines.
            try { SectClansModule.OnGUI(); } catch { }
            try { SectAccessModule.OnGUI(); } catch { }
            try { SabbatModule.OnGUI(); } catch { }
            try { HuntersModule.OnGUI(); } catch { }

            try { VillagesModule.OnGUI(); } catch { }

            try { TestAs78Client.OnGUI(); } catch { }

            try { CatalogueWindow92.OnGUI(); } catch { }

            try { PhotoBooth94.OnGUI(); } catch { }
        }

        /// <summary>
        /// Stops the server, releases Legends, then removes the patches, in that order.
        /// </summary>
        internal static void OnDestroy()
        {
            // Checked first so Shutdown is called only on a server that reports itself active.
            if (VgServer.Active) VgServer.Shutdown();

            // An exception from Release is dropped without a log entry, so the unpatch below still
            // runs.
            try { LegendsModule.Release(); }
            catch { }

            // The null check covers a run where the Harmony step failed before _harmony was
            // assigned. UnpatchAll with this instance's id removes only the patches made under it.
            try { _harmony?.UnpatchAll(_harmony.Id); } catch (Exception e) { Log.LogWarning("Unpatch at shutdown failed (harmless, the game is closing): " + e.GetBaseException().Message); }
        }
    }
}
