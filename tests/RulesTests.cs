using Xunit;

namespace BelviFen.Tests
{
    /// <summary>
    /// Rules the multiplayer managers rest on: when a peer idles to let others catch up, and which
    /// settings a manager refuses.
    /// </summary>
    public class RulesTests
    {
        static int WaitFor(int localAdvantage, int remoteAdvantage)
        {
            var info = new EndPointInfoManager(NetworkSettings.defaultSettings);
            info.SetRemoteFrameAdvantage(remoteAdvantage);
            info.SetRemotePing(20 * System.TimeSpan.TicksPerMillisecond);
            info.SetLastRemoteFrame(100);
            // Half the 20 ms ping is under one frame, so the remote is estimated at frame 100.
            info.SetLocalFrameNumber(100 - localAdvantage);
            info.UpdateData();
            return info.GetFrameWaitDuration();
        }

        [Fact]
        public void PeerWaitsHalfItsAdvantageWithinThresholdAndCap()
        {
            // Defaults: waits of fewer than 3 frames are skipped, and a wait is capped at 9.
            Assert.Equal(0, WaitFor(4, 0));
            Assert.Equal(0, WaitFor(0, 4));
            Assert.Equal(4, WaitFor(-4, 4));
            Assert.Equal(9, WaitFor(-20, 20));
            Assert.Equal(0, new EndPointInfoManager(NetworkSettings.defaultSettings).GetFrameWaitDuration());
        }

        [Fact]
        public void ManagersRefuseInconsistentBufferSettings()
        {
            var settings = NetworkSettings.defaultSettings;
            settings.minInputBuffer = 2;
            settings.startInputBuffer = 2;
            // A minimum below dropFrameAfterCount (4) is fine alone, not with others.
            new NetSinglePlayerManager(settings);
            Assert.Throws<NetworkInvalidSettingsException>(() => new NetHostManager(settings));

            settings = NetworkSettings.defaultSettings;
            settings.startInputBuffer = settings.maxInputBuffer + 1;
            Assert.Throws<NetworkInvalidSettingsException>(() => new NetSinglePlayerManager(settings));
        }
    }
}
