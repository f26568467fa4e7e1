/*
 * Factory producing the host transport that matches these settings.
 */
namespace BelviFen
{
    public interface IHostSettings
    {
        IHostConnection CreateHostConnection();
    }
}
