// Stand-in for BepInEx's log source: each line goes, with its level and source, to standard output
// and to BepInEx/LogOutput.log under Paths' root (made new on the first line of a run).
using System;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object Gate = new object();
        private static StreamWriter _file;

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogError(object data) { Log("Error", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogDebug(object data) { Log("Debug", data); }

        private void Log(string level, object data)
        {
            string line = string.Format("[{0,-7}:{1,10}] {2}", level, SourceName, data);
            lock (Gate)
            {
                Console.WriteLine(line);
                if (_file == null)
                {
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    _file = new StreamWriter(new FileStream(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                }
                _file.WriteLine(line);
            }
        }

        /// <summary>Closes LogOutput.log, so that the next line starts it anew under the current root.</summary>
        internal static void CloseLogFile()
        {
            lock (Gate)
            {
                _file?.Dispose();
                _file = null;
            }
        }
    }
}
