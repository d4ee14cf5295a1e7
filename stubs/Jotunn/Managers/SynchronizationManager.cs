// Stand-in for Jotunn's synchronization manager: the event raised when admin-only config values have
// been synchronized from the server. Host hook: RaiseConfigurationSynchronized(initial) where a client
// would receive them (in one process the server's and the client's config are the same file).
using System;

namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
    }

    public class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>Host hook: raises OnConfigurationSynchronized.</summary>
        public static void RaiseConfigurationSynchronized(bool initial)
        {
            Main.SafeInvoke(OnConfigurationSynchronized, nameof(OnConfigurationSynchronized), null, new ConfigurationSynchronizationEventArgs { InitialSynchronization = initial });
        }
    }
}
