/*
 * Shared constants for the library: compilation symbol names used with Conditional attributes, the
 * path and file-name prefixes for replay records, the packet size, and two reserved large message
 * ids.
 */
namespace BelviFen
{
    public static class NetGlobal
    {
        public const string DEFINE_ENABLE_MULTIPLAYER = "ENABLE_MULTIPLAYER";

        public const string DEFINE_ENABLE_LOGGING = "ENABLE_BELVIFEN_LOGGING";
        public const string DEFINE_ENABLE_LOGGING_VERBOSE = "ENABLE_BELVIFEN_LOGGING_VERBOSE";
        public const string DEFINE_ENABLE_SERIALIZATION_LOGGING = "ENABLE_BELVIFEN_SERIALIZATION_LOGGING";

        public const string DEFINE_ENABLE_NET_TRACE = "ENABLE_BELVIFEN_NET_TRACE";
        public const string DEFINE_ENABLE_CMD_HISTORY = "ENABLE_BELVIFEN_CMD_HISTORY";
        public const string DEFINE_ENABLE_CMD_TRACE = "ENABLE_BELVIFEN_CMD_TRACE";
        public const string DEFINE_ENABLE_NET_LATENCY_TRACE = "ENABLE_BELVIFEN_LATENCY_TRACE";

        /// <summary>
        /// These are given to Conditional attributes, for example on the MessageStats Add methods
        /// and NetLog.SuppressNextError, so calls to those methods stay only in editor or
        /// development builds.
        /// </summary>
        public const string DEFINE_UNITY_EDITOR = "UNITY_EDITOR";
        public const string DEFINE_DEV_BUILD = "DEVELOPMENT_BUILD";
        public const string DEFINE_STEAM = "STEAM";

        public readonly static string DEFAULT_RECORD_PATH = "/Logs~/CommandReplayRecords/";
        public readonly static string REPLAY_FULL_PREFIX = "replay-full";
        public readonly static string REPLAY_SHORT_PREFIX = "replay-short";

        public const int PACKET_SIZE = 1024;
        /// <summary>
        /// The two highest uint values are taken as fixed ids, one of them marking an invalid id.
        /// </summary>
        public const uint INVALID_LARGE_MSG_ID = uint.MaxValue;
        public const uint WORLD_LARGE_ID = uint.MaxValue - 1;
    }
}
