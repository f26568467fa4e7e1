/*
 * Wraps Unity logging with a library prefix. Info and warning logs are compiled out unless
 * ENABLE_BELVIFEN_LOGGING is defined, and otherwise filtered by logLevel. Error logs are always
 * compiled, but a counter lets the next errors be dropped on purpose. Serialization logs have
 * their own symbol and are colored by mode.
 */
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace BelviFen
{
    public static class NetLog
    {
        private static int _suppressedErrorLogs = 0;

        public static LogLevel logLevel { get; set; }
        internal static SerializationLogMode serializationLogMode { get; set; }

        /// <summary>
        /// Call sites disappear without the logging symbol; when present, the message passes only
        /// while logLevel is at or below Info.
        /// </summary>
        [Conditional(NetGlobal.DEFINE_ENABLE_LOGGING)]
        public static void Log(string msg)
        {
            if (logLevel <= LogLevel.Info)
            {
                Debug.Log("[BELVIFEN] " + msg);
            }
        }

        [Conditional(NetGlobal.DEFINE_ENABLE_LOGGING)]
        public static void LogWarning(string msg)
        {
            if (logLevel <= LogLevel.Warning)
            {
                Debug.LogWarning("[BELVIFEN] " + msg);
            }
        }

        public static void LogError(string msg)
        {
            // Each SuppressNextError call drops exactly one later error, so two calls in a row
            // swallow the next two errors.
            if (_suppressedErrorLogs > 0)
            {
                _suppressedErrorLogs--;
                return;
            }

            Debug.LogError("[BELVIFEN] " + msg);
        }

        [Conditional(NetGlobal.DEFINE_ENABLE_SERIALIZATION_LOGGING)]
        public static void LogSerialization(string msg)
        {
            // Both prints without color, Serialization prints an orange tag, and any other mode
            // prints a cyan tag, using Unity rich-text color tags.
            if (serializationLogMode == SerializationLogMode.Both)
            {
                Debug.Log("[NetSerialization] " + msg);
            }
            else if (serializationLogMode == SerializationLogMode.Serialization)
            {
                Debug.Log("<color=orange>[NetSerialization]</color> " + msg);
            }
            else
            {
                Debug.Log("<color=cyan>[NetSerialization]</color> " + msg);
            }
        }

        /// <summary>
        /// Only compiled in editor or development builds, so in other builds the counter never
        /// rises and no error is suppressed.
        /// </summary>
        [Conditional(NetGlobal.DEFINE_UNITY_EDITOR)]
        [Conditional(NetGlobal.DEFINE_DEV_BUILD)]
        internal static void SuppressNextError()
        {
            _suppressedErrorLogs++;
        }
    }
}
