// The start, standing in for BepInEx's loader and the game: it makes the game folder, loads the plug-ins
// as BepInEx does (each on its own GameObject, its PluginInfo listed before its Awake, ZaltaVel's Plugin
// last), starts a world as its host, hands each line of standard input to the game console and runs a
// few frames after it, printing what the console, the on-screen messages and the log said; the lines
// key, release, click, pick, wait, screen, look, build and map are the player's hands and eyes (Hands.cs); at
// the end of input it leaves the world and exits 0.
//   dotnet run --project stubs/Host -- [--dir DIR] [--players NAME[,NAME...]] [--without GUID]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public static class Program
    {
        /// <summary>The plug-in assemblies, in the order BepInEx's dependency sort loads them (ZaltaVel's soft dependencies put it last).</summary>
        private static readonly string[] PluginAssemblies = { "Jotunn", "Vampirizm", "ClanWars", "VikingsVillage", "RacesOfValheim", "NorseDemigods", "StarLevelSystem", "Gods", "ReviveAllies", "PlanBuild", "EpicLoot", "OdinUndercroft", "ValheimCityBuilder", "ValheimLegends", "Companions", "ExtraSlots", "ZenRaids", "Groundwork", "ZaltaVel" };

        private const int FramesPerLine = 5;
        private const float FrameSeconds = 0.1f;

        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static readonly List<GameObject> s_plugins = new List<GameObject>();
        private static readonly List<Player> s_players = new List<Player>();
        private static readonly List<PlayerProfile> s_profiles = new List<PlayerProfile>();
        private static GameObject s_main;
        private static GameObject s_camera;
        private static TextWriter s_output;

        private static int Main(string[] args)
        {
            return Run(args, System.Console.In, System.Console.Out);
        }

        /// <summary>Runs the host on the given input and output; the exit code.</summary>
        public static int Run(string[] args, TextReader input, TextWriter output)
        {
            string dir = "run";
            var players = new List<string> { "Player" };
            var without = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if (value == null || !(args[i] == "--dir" || args[i] == "--players" || args[i] == "--without"))
                {
                    output.WriteLine("usage: Host [--dir DIR] [--players NAME[,NAME...]] [--without GUID]");
                    return 2;
                }
                if (args[i] == "--dir") dir = value;
                else if (args[i] == "--players") players = value.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                else without.Add(value);
                i++;
            }
            if (players.Count == 0) players.Add("Player");

            TextWriter oldOut = System.Console.Out, oldError = System.Console.Error;
            // The log (BepInEx's to standard output, the engine's to standard error) goes to the output.
            System.Console.SetOut(output);
            System.Console.SetError(output);
            s_output = output;
            try
            {
                MakeGameFolder(dir);
                LoadPlugins(without);
                StartWorld(players);
                // The register takes players in at the server's tick, once a second.
                Wait(1.5f);
                Show();
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    output.WriteLine("> " + line);
                    float seconds = FramesPerLine * FrameSeconds;
                    if (!Hands.Run(line, output, ref seconds)) global::Console.instance.TryRunCommand(line);
                    Wait(seconds);
                    Show();
                }
                LeaveWorld();
                return 0;
            }
            finally
            {
                output.Flush();
                System.Console.SetOut(oldOut);
                System.Console.SetError(oldError);
            }
        }

        /// <summary>DIR with BepInEx/config, BepInEx/plugins and the game's save folder; BepInEx's paths and the game's save path point there.</summary>
        private static void MakeGameFolder(string dir)
        {
            Paths.SetRoot(dir);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Path.Combine(Paths.BepInExRootPath, "plugins"));
            string saves = Path.Combine(Paths.GameRootPath, "save");
            Directory.CreateDirectory(saves);
            Utils.SetSaveDataPath(saves);
        }

        /// <summary>
        /// Each plug-in class of the plug-in assemblies (by class name within one), listed in Chainloader.PluginInfos,
        /// then woken on its own GameObject; one whose hard dependency is not loaded is left out, as BepInEx does.
        /// Each assembly lies in its package's folder under BepInEx/plugins, as a mod manager installs it.
        /// </summary>
        private static void LoadPlugins(List<string> without)
        {
            Chainloader.PluginInfos.Clear();
            foreach (string name in PluginAssemblies)
            {
                // An assembly whose plug-ins are all left out is not loaded at all, as if it were not installed.
                List<string> guids = without.Count > 0 ? PluginGuids(name) : null;
                if (guids != null && guids.Count > 0 && guids.All(without.Contains)) continue;
                Assembly assembly = Assembly.Load(name);
                List<Type> types = assembly.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin), false)).OrderBy(t => t.FullName, StringComparer.Ordinal).ToList();
                foreach (Type type in types)
                {
                    var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                    if (without.Contains(metadata.GUID)) continue;
                    List<string> missing = type.GetCustomAttributes<BepInDependency>()
                        .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !Chainloader.PluginInfos.ContainsKey(d.DependencyGUID))
                        .Select(d => d.DependencyGUID).ToList();
                    if (missing.Count > 0)
                    {
                        Log.LogError("Could not load [" + metadata.Name + " " + metadata.Version + "] because it has missing dependencies: " + string.Join(", ", missing));
                        continue;
                    }
                    Log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                    Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = Install(assembly, metadata) };
                    var go = new GameObject(type.FullName);
                    Object.DontDestroyOnLoad(go);
                    go.AddComponent(type);
                    s_plugins.Add(go);
                }
            }
            Log.LogInfo("Chainloader startup complete");
        }

        /// <summary>The GUIDs of the assembly's plug-ins (its [BepInPlugin] attributes), read from its file without loading it.</summary>
        private static List<string> PluginGuids(string name)
        {
            var guids = new List<string>();
            using (var pe = new PEReader(File.OpenRead(Path.Combine(AppContext.BaseDirectory, name + ".dll"))))
            {
                MetadataReader md = pe.GetMetadataReader();
                foreach (CustomAttributeHandle handle in md.CustomAttributes)
                {
                    CustomAttribute attribute = md.GetCustomAttribute(handle);
                    if (attribute.Constructor.Kind != HandleKind.MemberReference) continue;
                    EntityHandle parent = md.GetMemberReference((MemberReferenceHandle)attribute.Constructor).Parent;
                    if (parent.Kind != HandleKind.TypeReference) continue;
                    TypeReference type = md.GetTypeReference((TypeReferenceHandle)parent);
                    if (md.GetString(type.Namespace) != "BepInEx" || md.GetString(type.Name) != nameof(BepInPlugin)) continue;
                    BlobReader value = md.GetBlobReader(attribute.Value);
                    value.ReadUInt16();
                    guids.Add(value.ReadSerializedString());
                }
            }
            return guids;
        }

        /// <summary>
        /// The plug-in's package folder, BepInEx/plugins/&lt;package&gt; (the package the plug-in's install table names
        /// for its GUID, else the assembly's name), with the assembly and the package's manifest; the assembly's path there.
        /// </summary>
        private static string Install(Assembly assembly, BepInPlugin metadata)
        {
            string package = ZaltaVel.Logic.Install59.InstallMods59.Rows.FirstOrDefault(m => m.Guid == metadata.GUID)?.Thunderstore ?? assembly.GetName().Name;
            string folder = Path.Combine(Paths.BepInExRootPath, "plugins", package);
            Directory.CreateDirectory(folder);
            string location = Path.Combine(folder, Path.GetFileName(assembly.Location));
            File.Copy(assembly.Location, location, true);
            File.WriteAllText(Path.Combine(folder, "manifest.json"), "{\"name\": \"" + package.Substring(package.IndexOf('-') + 1) + "\", \"version_number\": \"" + metadata.Version + "\"}\n");
            return location;
        }

        /// <summary>
        /// The world start, in the game's order: the language, the network (this process is the server and the
        /// first player's), the prefabs and object database with Jötunn's events, the locations, the world's
        /// managers and screens, then the local player's spawn and the other players joining as peers.
        /// </summary>
        private static void StartWorld(List<string> names)
        {
            Localization.instance.SetupLanguage("English");
            LocalizationManager.RaiseLanguageSetUp();

            const long hostUid = 1000L;
            ZNet.SetServer(new World("World", "HostSeed", 42L), true, names.Count > 1, false, hostUid, names[0]);
            s_main = new GameObject("_GameMain");
            s_main.AddComponent<ZNet>();
            s_main.AddComponent<ZNetScene>();
            s_main.AddComponent<ObjectDB>();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            ItemManager.RaiseItemsRegistered();
            PieceManager.RaisePiecesRegistered();
            PrefabManager.RaisePrefabsRegistered();
            s_main.AddComponent<ZoneSystem>();
            ZoneManager.RaiseVanillaLocationsAvailable();
            ZoneSystem.instance.GenerateLocations();
            s_main.AddComponent<EnvMan>();
            s_main.AddComponent<RandEventSystem>();
            s_main.AddComponent<Game>();
            s_main.AddComponent<Hud>();
            s_main.AddComponent<MessageHud>();
            s_main.AddComponent<global::Console>();
            s_main.AddComponent<Chat>();
            s_main.AddComponent<Minimap>();
            s_main.AddComponent<Menu>();
            s_camera = new GameObject("Main Camera");
            s_camera.AddComponent<Camera>();
            s_camera.AddComponent<GameCamera>();
            s_main.AddComponent<InventoryGui>();
            s_main.AddComponent<StoreGui>();

            // The local player spawns where the game's search finds a point; it looks each frame until it has one.
            Game.instance.m_playerProfile = new PlayerProfile(names[0], 1L);
            Game.instance.m_playerProfile.Load();
            MethodInfo findSpawnPoint = typeof(Game).GetMethod("FindSpawnPoint", BindingFlags.NonPublic | BindingFlags.Instance);
            object[] spawn = { Vector3.zero, false, FrameSeconds };
            while (!(bool)findSpawnPoint.Invoke(Game.instance, spawn)) StandInLoop.Frame(FrameSeconds);
            Vector3 point = (Vector3)spawn[0];
            Player local = MakePlayer(Game.instance.m_playerProfile, point);
            local.OnSpawned(false);
            for (int i = 1; i < names.Count; i++)
            {
                long uid = hostUid + i;
                var profile = new PlayerProfile(names[i], 1L + i);
                profile.Load();
                Player other = MakePlayer(profile, point + new Vector3(2f * i, 0f, 0f));
                other.m_nview.GetZDO().SetOwner(uid);
                ZNet.instance.Connect(names[i], uid, names[i], other.m_nview.GetZDO().m_uid, other.transform.position);
            }
        }

        /// <summary>A player spawned from its character's profile (the profile's id, name and kept data), with a body rays meet, its animation values and the controls.</summary>
        private static Player MakePlayer(PlayerProfile profile, Vector3 position)
        {
            var go = new GameObject("Player");
            go.SetActive(false);
            go.transform.position = position;
            go.layer = LayerMask.NameToLayer("character");
            go.AddComponent<ZNetView>();
            go.AddComponent<Skills>();
            go.AddComponent<CapsuleCollider>().center = Vector3.up;
            go.AddComponent<ZSyncAnimation>();
            Player player = go.AddComponent<Player>();
            player.m_tombstone = ZNetScene.instance.GetPrefab("Player_tombstone");
            go.AddComponent<PlayerController>();
            go.SetActive(true);
            profile.LoadPlayerData(player);
            s_players.Add(player);
            s_profiles.Add(profile);
            return player;
        }

        private static void Frames()
        {
            for (int i = 0; i < FramesPerLine; i++) StandInLoop.Frame(FrameSeconds);
        }

        /// <summary>Runs frames for that much more game time.</summary>
        private static void Wait(float seconds)
        {
            for (int i = 0; i < Mathf.CeilToInt(seconds / FrameSeconds - 0.001f); i++) StandInLoop.Frame(FrameSeconds);
        }

        /// <summary>Prints, and empties, what the console, the chat and the screens showed since the last time.</summary>
        private static void Show()
        {
            Print("", global::Console.instance?.m_lines);
            Print("[chat] ", Chat.instance?.m_lines);
            Print("[message] ", MessageHud.instance?.m_messages);
            foreach (Player player in s_players)
                if (player != null && player != Player.m_localPlayer) Print("[message to " + player.GetPlayerName() + "] ", player.m_messages);
        }

        private static void Print(string prefix, List<string> lines)
        {
            if (lines == null) return;
            foreach (string line in lines) s_output.WriteLine(prefix + line);
            lines.Clear();
        }

        /// <summary>
        /// Leaves the world as the game does on quitting: logs out (saving the local character and the world), each
        /// other player's character is saved as its own game would, then the world is unloaded and the plug-ins go.
        /// </summary>
        private static void LeaveWorld()
        {
            Game.instance.Logout();
            for (int i = 1; i < s_players.Count; i++)
            {
                if (s_players[i] == null) continue;
                s_profiles[i].SavePlayerData(s_players[i]);
                s_profiles[i].Save();
            }
            Frames();
            Show();
            foreach (Player player in s_players) if (player != null) Object.Destroy(player.gameObject);
            Object.Destroy(s_camera);
            Object.Destroy(s_main);
            foreach (GameObject plugin in s_plugins) Object.Destroy(plugin);
        }
    }
}
