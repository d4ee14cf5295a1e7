// Stand-in for Jotunn's synchronization manager: the event raised when admin-only config values have
// been synchronized from the server (in one process the server's and the client's config are the same
// file, so nothing is synchronized and the event is not raised).
using System;

namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
    }

    public class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;
    }
}
