/*
 * Log verbosity levels; NetcodeIOHostConnector casts the chosen value directly to the server's
 * NetcodeLogLevel, so the numeric order matters.
 */
namespace BelviFen
{
    public enum ConnectionLogLevel
    {
        None,
        Error,
        Info,
        Debug
    }
}
