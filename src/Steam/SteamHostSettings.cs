/*
 * Steam host settings: CreateHostConnection returns a new SteamHostConnection on each call.
 */
using BelviFen.Steam;

namespace BelviFen.Steam
{
    public class SteamHostSettings : IHostSettings
    {
        public IHostConnection CreateHostConnection()
        {
            return new SteamHostConnection();
        }

        public override string ToString()
        {
            return "(Steam User)";
        }
    }
}
