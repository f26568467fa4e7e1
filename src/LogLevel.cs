/*
 * Three severity levels for logging: info, warning and error.
 */
namespace BelviFen
{
    public enum LogLevel
    {
        Info,
        Warning,
        Error,
    }
}
