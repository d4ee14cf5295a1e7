using System;

namespace ZaltaVel.Logic
{
    /// <summary>Thrown when an authoritative save belongs to a newer build.</summary>
    public sealed class FutureVersionException : Exception
    {
        public int FoundVersion { get; }
        /// <summary>
        /// The message names 11 as the highest schema version this build reads. FoundVersion keeps
        /// the version that was found so callers can report it.
        /// </summary>
        public FutureVersionException(int found)
            : base($"The generation register has schema version {found}, but this build only understands up to {11}. It was written by a newer version of the mod.")
        {
            FoundVersion = found;
        }
    }
}
