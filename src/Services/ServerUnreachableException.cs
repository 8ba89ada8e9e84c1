using System;

namespace StalkerLauncher.Services
{
    /// <summary>Thrown when the update server can't be reached or answered bad.</summary>
    public sealed class ServerUnreachableException : Exception
    {
        /// <summary>
        /// Carries only a message; no inner exception is kept.
        /// </summary>
        public ServerUnreachableException(string message) : base(message) { }
    }
}
