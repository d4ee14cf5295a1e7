/*
 * Wires the settlements feature into the game. Install binds every sub-module's config, then uses
 * the enabled setting and a check for a separately loaded plugin GUID to decide whether to go on;
 * if it does, it hooks Jotunn's prefab, location and item events and installs each part in
 * isolation. Once installed, Patches, AllowDamage and Update pass their work to the sub-modules,
 * and each of them repeats the SeparateLoaded check, so a separate copy found later turns the
 * bundled feature off. _installed is the shared state, set only by a successful Install, and
 * _guardLogged limits the duplicate-plugin warning to one emission.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using ZaltaVel.Game.HomeTowns60Game;
using ZaltaVel.Settlements.Index44;
using ZaltaVel.Game.Health;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements.Npcs;
using ZaltaVel.Settlements.Part43b1;
using ZaltaVel.Settlements.Part43b2;
using ZaltaVel.Settlements.Part43b3;
using ZaltaVel.Settlements.Part43b4;
using ZaltaVel.Settlements.Part43b5;
using ZaltaVel.Settlements.Part43c1;
using ZaltaVel.Settlements.Part43c2;
using ZaltaVel.Settlements.Party;

using ZaltaVel.Settlements.Part53_4;
using ZaltaVel.Game.Village54;
using ZaltaVel.Game.Village55;
using ZaltaVel.Game.Village56;
using ZaltaVel.Game.Village57;
using ZaltaVel.Game.Village58;
using ZaltaVel.Game.Village99;
using ZaltaVel.Settlements.Settlements;
using ZaltaVel.Settlements.World;

namespace ZaltaVel.Settlements
{
    internal static class SettlementsModule43
    {
        /// <summary>
        /// Set once Install passes ShouldInstall and never cleared here, so Active and Patches also
        /// depend on the live SeparateLoaded check.
        /// </summary>
        private static bool _installed;
        private static bool _guardLogged;

        internal static bool Active
        {
            // True only after a successful Install and while the GUID below is absent from
            // BepInEx's loaded plugins; Update returns at once otherwise.
            get { return _installed && !SeparateLoaded(); }
        }

        internal static bool SeparateLoaded()
        {
            // Any exception while reading Chainloader.PluginInfos counts as not loaded, so the
            // bundled feature stays enabled in that case.
            try
            {
                return BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(
                    "com.sylara.vikingsettlements");
            }
            catch
            {
                return false;
            }
        }

        internal static void Install(ConfigFile cfg)
        {
            // ModConfig is initialised first because ModConfig.Enabled.Value is read below.
            ModConfig.Init(cfg);
            // All config binds run before the install decision, so their entries are bound even
            // when the feature ends up disabled.
            PluginRun.ConfigPart("Module43b1.Bind", delegate { Module43b1.Bind(cfg); });
            PluginRun.ConfigPart("Module43b2.Bind", delegate { Module43b2.Bind(cfg); });
            PluginRun.ConfigPart("Module43b3.Bind", delegate { Module43b3.Bind(cfg); });
            PluginRun.ConfigPart("Module43b4.Bind", delegate { Module43b4.Bind(cfg); });
            PluginRun.ConfigPart("Module43b5.Bind", delegate { Module43b5.Bind(cfg); });
            PluginRun.ConfigPart("Module43c1.Bind", delegate { Module43c1.Bind(cfg); });
            PluginRun.ConfigPart("Module43c2.Bind", delegate { Module43c2.Bind(cfg); });
            PluginRun.ConfigPart("Module53_4.Bind", delegate { Module53_4.Bind(cfg); });
            PluginRun.ConfigPart("Module54_4.Bind", delegate { Module54_4.Bind(cfg); });
            PluginRun.ConfigPart("Module54_2.Bind", delegate { Module54_2.Bind(cfg); });
            PluginRun.ConfigPart("Module55_3.Bind", delegate { Module55_3.Bind(cfg); });
            PluginRun.ConfigPart("Config56_2.Bind", delegate { ZaltaVel.Game.Village56.Config56_2.Bind(cfg); });
            PluginRun.ConfigPart("Config57.Bind", delegate { ZaltaVel.Game.Village57.Config57.Bind(cfg); });
            PluginRun.ConfigPart("Config60Towns.Bind",
                delegate { ZaltaVel.Game.HomeTowns60Game.Config60Towns.Bind(cfg); });
            bool separate = SeparateLoaded();
            bool enabled = ModConfig.Enabled.Value;
            string banner = Settlements43Rules.InstallLine(enabled, separate);
            // When not installing, a separate copy gets the one-time guard warning instead of the
            // banner; otherwise the banner is logged and also reported to HealthHooks under
            // "feature".
            if (!Settlements43Rules.ShouldInstall(enabled, separate))
            {
                if (separate)
                {
                    Guard();
                }
                else
                {
                    Plugin.Log.LogInfo(banner);
                }

                if (!separate)
                {
                    HealthHooks.Report("feature", banner);
                }

                return;
            }

            // Set before the subscriptions and part installs, so Patches and AllowDamage, read
            // later, see the feature as installed.
            _installed = true;
            // These handlers run later, when Jotunn has vanilla prefabs, locations and items
            // ready; CreatePrefabs unsubscribes itself so it runs once.
            PrefabManager.OnVanillaPrefabsAvailable += CreatePrefabs;
            ZoneManager.OnVanillaLocationsAvailable += RegisterLocations;
            ItemManager.OnItemsRegistered += SettlerPrefabs.RegisterFlattenOps;
            // Each part goes through InstallPart, so one part throwing is logged and the remaining
            // parts still install.
            InstallPart("43b part 1", Module43b1.Install);
            InstallPart("43b part 2", Module43b2.Install);
            InstallPart("43b part 3", Module43b3.Install);
            InstallPart("43b part 4", Module43b4.Install);
            InstallPart("43b part 5", Module43b5.Install);
            InstallPart("43c part 1", Module43c1.Install);
            InstallPart("43c part 2", Module43c2.Install);
            InstallPart("53 part 4", Module53_4.Install);
            InstallPart("54 part 2", Module54_2.Install);
            InstallPart("58 chest", ChestModule58.Install);
            // The banner is logged only after every part has been attempted.
            Plugin.Log.LogInfo(banner);
        }

        private static void Guard()
        {
            // Guard is reached from Install and from both Jotunn handlers, so without this flag
            // the warning would repeat.
            if (_guardLogged) return;
            _guardLogged = true;
            Plugin.Log.LogWarning(
                "Viking Settlements is installed separately; remove it, Blóðætt contains it.");
            // Any failure in health reporting is swallowed so Guard never throws into its callers.
            try
            {
                HealthHooks.Report("partner", "WARNING: Viking Settlements is installed separately; " +
                    "remove it, Blóðætt contains it.");
            }
            catch
            {
            }
        }

        private static void InstallPart(string what, Action install)
        {
            try
            {
                install();
            }
            catch (Exception ex)
            {
                // The log line carries the part label and the full exception text; the exception
                // is not rethrown.
                Plugin.Log.LogError("P-VAMP-" + what + " not installed: " + ex);
            }
        }

        internal static Type[] Patches
        {
            get
            {
                // Yields no patch types when the feature is off or a separate copy is loaded.
                if (!_installed || SeparateLoaded()) return new Type[0];
                // This class's own patch types come first, then each sub-module's Patches
                // concatenated in a fixed order and materialised with ToArray.
                return new[]
                {
                    typeof(Game_Logout_Patch),
                    typeof(Game_Shutdown_Patch),
                    typeof(ObjectDbAwakeFlattenPatch43),
                    typeof(ObjectDbCopyFlattenPatch43),
                    typeof(ContainerAwakePatch44),
                    typeof(DoorAwakePatch44),
                    typeof(BedAwakePatch44),
                    typeof(CraftingStationEnablePatch44),
                    typeof(CraftingStationDestroyPatch44),
                    typeof(TurretAwakePatch44),
                    typeof(BeehiveAwakePatch44),
                    typeof(CookingStationAwakePatch44),
                    typeof(FermenterAwakePatch44),
                    typeof(TameableAwakePatch44),
                    typeof(ItemDropAwakePatch44),
                    typeof(ItemDropDestroyPatch44),
                    typeof(WearNTearAwakePatch44),
                    typeof(WearNTearDestroyPatch44),
                }.Concat(Module43b1.Patches).Concat(Module43b2.Patches)
                    .Concat(Module43b3.Patches).Concat(Module43b4.Patches)
                    .Concat(Module43b5.Patches).Concat(Module43c1.Patches)
                    .Concat(Module43c2.Patches).Concat(Module53_4.Patches)
                    .Concat(Module54_4.Patches).Concat(Module54_2.Patches)
                    .Concat(Module55_6.Patches).Concat(Module57.Patches)
                    .Concat(ChestModule58.Patches).Concat(StallClient99.Patches)
                    .ToArray();
            }
        }

        internal static bool AllowDamage(Character target, HitData hit)
        {
            // Null targets and players are never blocked, and every hit passes while the feature
            // is not installed.
            if (!_installed || target == null || target is Player) return true;
            if (SeparateLoaded()) return true;
            // Short-circuits: the first sub-module returning false blocks the hit, later ones are
            // not asked, and PartyDamageContract decides only if all seven allow it.
            if (!Module43b1.AllowDamage(target, hit)) return false;
            if (!Module43b2.AllowDamage(target, hit)) return false;
            if (!Module43b3.AllowDamage(target, hit)) return false;
            if (!Module43b4.AllowDamage(target, hit)) return false;
            if (!Module43b5.AllowDamage(target, hit)) return false;
            if (!Module43c1.AllowDamage(target, hit)) return false;
            if (!Module43c2.AllowDamage(target, hit)) return false;
            return PartyDamageContract.AllowDamage(target, hit);
        }

        private static void CreatePrefabs()
        {
            // Unsubscribing first keeps this handler one-shot even if the event is raised again.
            PrefabManager.OnVanillaPrefabsAvailable -= CreatePrefabs;
            // The check is repeated at event time because it can differ from the result seen in
            // Install.
            if (SeparateLoaded())
            {
                Guard();
                return;
            }

            SettlerPrefabs.CreateAll();
            SettlementPieces.CreateAll();
            Module55_6.CreatePrefabs();
            ZaltaVel.Game.Village56.LifeGame56_2.CreatePrefabs();
        }

        private static void RegisterLocations()
        {
            // Unlike CreatePrefabs, this handler stays subscribed, so it runs on every raise of
            // OnVanillaLocationsAvailable.
            if (SeparateLoaded())
            {
                Guard();
                return;
            }

            SettlementLocations.RegisterAll();
            HomeTowns60Game.RegisterLocations();
            ZaltaVel.Game.Nidavellir100.CityGame100.RegisterLocation();
        }

        internal static void Update()
        {
            // Gated on Active, which calls SeparateLoaded on each call.
            if (!Active) return;
            PartySystem.OnUpdate();
            SettlerTalkPanel.OnUpdate();
            Module43b1.Update();
            Module43b2.Update();
            Module43b4.Update();
            Module43b5.Update();
            Module43c1.Update();
            Module43c2.Update();
            Module53_4.Update();
            Module54_4.Update();
            Module54_2.Update();
            Module55_3.Update();
            HomeTowns60Game.Update();
            SettlementIndex44.Update();
        }
    }
}
