/*
 * Exception types the networking code throws, one type per kind of failure, each building its
 * message from its constructor arguments.
 */
using System;

namespace BelviFen
{
    public class NetworkInvalidStateException : Exception
    {
        /// <summary>
        /// Formats the offending state into the message text.
        /// </summary>
        public NetworkInvalidStateException(NetworkState invalidState) : base(string.Format("Invalid NetworkState: {0}", invalidState)) { }
        public NetworkInvalidStateException(string msg) : base(msg) { }
    }

    public class NetworkAlreadyInitializedException : Exception
    {
        public NetworkAlreadyInitializedException() : base() { }
    }

    public class NetworkInvalidClientException : Exception
    {
        public NetworkInvalidClientException() : base() { }
    }

    /// <summary>
    /// GetData in NetDataWrapperFactory throws this for an unknown payload type id.
    /// </summary>
    public class NetworkInvalidMessageException : Exception
    {
        public NetworkInvalidMessageException(string msg) : base(msg) { }
    }

    /// <summary>
    /// SerializeCommands catches this, logs the frames it was writing, and rethrows it.
    /// </summary>
    public class NetworkBufferFullException : Exception
    {
        public NetworkBufferFullException(string msg) : base(msg) { }
    }

    public class NetworkTypeNotRegisteredException : Exception
    {
        public NetworkTypeNotRegisteredException(Type type) : base("Network type not registered! " + type.Name) { }
        public NetworkTypeNotRegisteredException(string msg) : base(msg) { }
    }

    public class NetworkInvalidSettingsException : Exception
    {
        public NetworkInvalidSettingsException(string msg) : base(msg) { }
    }
}
