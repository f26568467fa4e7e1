/*
 * Validates a NetworkSettings value before a manager uses it, and throws
 * NetworkInvalidSettingsException at the first rule that is broken. The input buffer bounds, the
 * start value and the drop count are checked for every configuration. The two rules tying the
 * minimum buffer to dropFrameAfterCount and sendPacketEvery apply only to the host and client
 * configurations.
 */
namespace BelviFen
{
    static class NetManagerUtil
    {
        public enum Configuration
        {
            SP,
            MPHost,
            MPClient
        }

        /// <summary>
        /// The checks run in order and stop at the first failure, so a settings value with several
        /// problems reports only the earliest. Example: min 3 and max 2 is rejected by the first
        /// check before min is tested for being positive.
        /// </summary>
        public static void CheckNetworkSettings(NetworkSettings settings, Configuration config)
        {
            if (settings.minInputBuffer > settings.maxInputBuffer)
            {
                throw new NetworkInvalidSettingsException(
                    $"The minimum input buffer setting ({settings.minInputBuffer}) must be lower or equal to maximum input buffer setting ({settings.maxInputBuffer}!");
            }

            if (settings.minInputBuffer <= 0)
            {
                throw new NetworkInvalidSettingsException(
                    $"Input buffer ({settings.minInputBuffer}) must be a positive integer!");
            }

            if (settings.startInputBuffer < settings.minInputBuffer || settings.startInputBuffer > settings.maxInputBuffer)
            {
                throw new NetworkInvalidSettingsException(
                    $"Start input buffer ({settings.startInputBuffer}) must be between min ({settings.minInputBuffer}) and max ({settings.maxInputBuffer})!");
            }

            if (settings.dropFrameAfterCount <= 0)
            {
                throw new NetworkInvalidSettingsException(
                    $"Drop frame after count ({settings.dropFrameAfterCount}) must be a positive integer!");
            }

            // Single player returns here. So min 2, max 4, start 3 and dropFrameAfterCount 3 pass
            // for SP, while MPHost or MPClient throws below because 2 is less than 3.
            if (config == Configuration.SP)
            {
                return;
            }
            
            if (settings.minInputBuffer < settings.dropFrameAfterCount)
            {
                throw new NetworkInvalidSettingsException(
                    $"Min input delay buffer ({settings.minInputBuffer}) must be greater than or equal to drop frame after count ({settings.dropFrameAfterCount})");
            }
            
            if (settings.minInputBuffer < settings.sendPacketEvery)
            {
                throw new NetworkInvalidSettingsException(
                    $"Min input delay buffer ({settings.minInputBuffer}) must be greater than or equal to packet send every ({settings.sendPacketEvery})!");
            }
        }
    }
}
