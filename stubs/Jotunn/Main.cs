// Stand-in for the Jotunn mod library's own plug-in: Jotunn is itself a BepInEx plug-in, which the
// host loads before the plug-ins that depend on it.
using System;
using BepInEx;
using BepInEx.Logging;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.30.3";

        internal static readonly ManualLogSource Log = new ManualLogSource(ModName);

        /// <summary>The GUID of the loaded plug-in whose assembly that is, or null (Chainloader.PluginInfos as the host filled it).</summary>
        internal static string ModGuidOf(System.Reflection.Assembly assembly)
        {
            foreach (PluginInfo info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                if (info?.Instance != null && info.Instance.GetType().Assembly == assembly) return info.Metadata.GUID;
            return null;
        }

        /// <summary>Runs each handler of an event on its own, so that one that throws is logged and the rest still run.</summary>
        internal static void SafeInvoke(Delegate handlers, string eventName, params object[] args)
        {
            if (handlers == null) return;
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try { handler.DynamicInvoke(args); }
                catch (Exception e) { Log.LogWarning("Exception thrown at event " + eventName + " in " + handler.Method.DeclaringType?.Name + "." + handler.Method.Name + ":\n" + (e.InnerException ?? e)); }
            }
        }
    }
}
