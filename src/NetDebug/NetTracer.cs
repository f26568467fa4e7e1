using System.Diagnostics;

namespace BelviFen.NetDebug {
    /// <summary>
    /// Logging entry points for BelviFen, with each method corresponding
    /// to different log types. Calls are only compiled in when the matching trace symbols are defined.
    /// </summary>
    public static class NetTracer {

        #region Simple Netcode Logging

        /// <summary>
        /// The methods have empty bodies, so even with a symbol defined they do nothing. Without
        /// any listed symbol the compiler drops the call and its argument expressions.
        /// </summary>
        [Conditional("ENABLE_BELVIFEN_NET_TRACE"), Conditional("ENABLE_BELVIFEN_LOGGING_VERBOSE")]
        public static void TraceVerbose(string msg) { }

        /// <summary>
        /// Either symbol keeps the call; both must be absent to remove it.
        /// </summary>
        [Conditional("ENABLE_BELVIFEN_LOGGING"), Conditional("ENABLE_BELVIFEN_NET_TRACE")]
        public static void Trace(string msg) { }

        [Conditional("ENABLE_BELVIFEN_LOGGING"), Conditional("ENABLE_BELVIFEN_NET_TRACE")]
        public static void TraceWarning(string msg) { }

        [Conditional("ENABLE_BELVIFEN_LOGGING"), Conditional("ENABLE_BELVIFEN_NET_TRACE")]
        public static void TraceError(string msg) { }

        #endregion

        #region Simple CMD Logging

        [Conditional("ENABLE_BELVIFEN_LOGGING"), Conditional("ENABLE_BELVIFEN_CMD_TRACE")]
        public static void TraceCmd(string msg) { }

        #endregion

        #region LocalTracer

        /// <summary>
        /// Labelled tracer for a single part of BelviFen.
        /// </summary>
        internal class LocalTracer {
            #region Properties/Fields

            private string _label;

            #endregion

            #region Constructor

            internal LocalTracer(string label) {
                this._label = label;
            }

            #endregion

            #region Core Functions

            #region Simple Logging

            [Conditional("ENABLE_BELVIFEN_NET_TRACE"), Conditional("ENABLE_BELVIFEN_LOGGING_VERBOSE")]
            internal void TraceVerbose(string msg) {
            }

            [Conditional("ENABLE_BELVIFEN_LOGGING"), Conditional("ENABLE_BELVIFEN_NET_TRACE")]
            internal void Trace(string msg) {
            }

            [Conditional("ENABLE_BELVIFEN_LOGGING"), Conditional("ENABLE_BELVIFEN_NET_TRACE")]
            internal void TraceWarning(string msg) {
            }

            [Conditional("ENABLE_BELVIFEN_LOGGING"), Conditional("ENABLE_BELVIFEN_NET_TRACE")]
            internal void TraceError(string msg) {
            }

            #endregion

            #region Checksum Logging

            /// <summary>
            /// This uses a GGECS symbol, not a BELVIFEN one, so BelviFen logging symbols do not turn it
            /// on.
            /// </summary>
            [Conditional("ENABLE_GGECS_CHECKSUM_TRACE")]
            internal void TraceChecksum(string msg) {
            }

            #endregion

            #region CMD Logging

            /// <summary>
            /// Calls here are kept with the command trace or verbose logging symbol, not with plain
            /// logging.
            /// </summary>
            [Conditional("ENABLE_BELVIFEN_CMD_TRACE"), Conditional("ENABLE_BELVIFEN_LOGGING_VERBOSE")]
            internal void TraceQueueCmd(string cmdName) {
            }

            #endregion

            #endregion

        }

        #endregion

    }
}
