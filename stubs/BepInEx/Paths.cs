// Stand-in for BepInEx's Paths: the game folder and BepInEx's folders under it. The host sets the
// root with SetRoot(DIR) before it loads any plug-in; until then the current directory is the root.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string ExecutablePath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }

        static Paths()
        {
            SetRoot(Directory.GetCurrentDirectory());
        }

        /// <summary>The host's hook: DIR is the game folder; BepInEx lives in DIR/BepInEx, configs in DIR/BepInEx/config.</summary>
        public static void SetRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            ExecutablePath = Path.Combine(GameRootPath, "valheim.exe");
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            Logging.ManualLogSource.CloseLogFile();
        }
    }
}
