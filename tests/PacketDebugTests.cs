/*
 * Tests DebugPacket, the layer that delays, buffers or drops packets to simulate a bad network.
 * One test runs a real host and client through a NetcodeIOTests instance with added latency. The
 * others call DebugPacket directly with two connections whose only relevant property is being
 * distinct. The receive methods return true when the layer takes the packet (holds or drops it)
 * and false when it passes straight through.
 */
using Example;
using Xunit;

namespace BelviFen.Tests
{
    /// <summary>
    /// The development network simulation (PacketDebugSettings) on the Netcode.IO transport.
    /// </summary>
    public class PacketDebugTests
    {
        /// <summary>
        /// The two connections differ only in id. The null second argument is never used by these
        /// tests.
        /// </summary>
        static readonly ClientConnection A = new ClientConnection(10, null), B = new ClientConnection(11, null);
        static readonly byte[] Packet = new byte[] { 1, 2, 3, 4 };

        [Fact]
        public void LatencyHoldsMessagesUntilItHasPassed()
        {
            // Disposing the fixture disconnects both peers and restores the synchronization
            // context.
            using (var session = new NetcodeIOTests())
            {
                session.Host();
                var joined = session.Join();
                session.RunUntil(() => joined.IsCompleted, 10);
                Assert.True(joined.Result);

                // The latency is set on the client only, so the host's message is held after it
                // reaches the client.
                session.client.SetDebugSettings(new PacketDebugSettings { additionalSimulatedLatency = 300 });
                session.host.SendMsg(session.host.clients[0], new ChatMessage { value = 42 });
                // The simulated clock is the frames' delta time: 300 ms is 18 frames at 60 fps.
                int frames = 0;
                // The ++frames < 0 term is always false and only counts checks. Short-circuiting
                // stops the counting once the message is seen.
                session.RunUntil(() => session.clientGame.messages.Count > 0 || ++frames < 0, 5);

                Assert.Equal(new[] { 42 }, session.clientGame.messages);
                // 18 frames is the latency itself. The upper bound leaves room for transit and
                // frame scheduling.
                Assert.InRange(frames, 18, 60);
            }
        }

        [Fact]
        public void DropNextPacketDropsOnlyThatClientsNextPacket()
        {
            var debug = new DebugPacket();
            debug.DebugHostDropNextPacket(A);

            // B is unaffected: false means the packet passed through.
            Assert.False(debug.HostOnClientPacketReceived(B, Packet, Packet.Length, false));
            // A's next packet is taken and dropped, and the one after passes again.
            Assert.True(debug.HostOnClientPacketReceived(A, Packet, Packet.Length, false));
            Assert.False(debug.HostOnClientPacketReceived(A, Packet, Packet.Length, false));
        }

        [Fact]
        public void BufferedPacketKeepsItsClient()
        {
            var debug = new DebugPacket();
            // With a minimum buffer of one, every packet is held in the buffer.
            debug.SetDebugSettings(new PacketDebugSettings { minBufferCount = 1 });
            Assert.True(debug.HostOnClientPacketReceived(A, Packet, Packet.Length, false));

            // No latency is set, so an update with zero elapsed time is enough to release the
            // buffered packet.
            debug.Update(0f);
            Assert.Equal(A, debug.GetNext().client);
        }

        [Fact]
        public void ClearDebugSettingsLetsPacketsThroughAgain()
        {
            var debug = new DebugPacket();
            debug.SetDebugSettings(new PacketDebugSettings { additionalSimulatedLatency = 1000 });
            Assert.True(debug.ClientOnHostPacketReceived(Packet, Packet.Length, false));

            // Clearing the settings affects only new packets. The one already held stays queued.
            debug.ClearDebugSettings();

            Assert.False(debug.ClientOnHostPacketReceived(Packet, Packet.Length, false));
            // 1.5 s of delta time exceeds the held packet's 1000 ms latency, so the packet becomes
            // available.
            debug.Update(1.5f);
            Assert.True(debug.HasNext());
            // Compares only the first four bytes, since the stored buffer may be longer than the
            // packet.
            Assert.Equal(Packet, debug.GetNext().packet[..Packet.Length]);
        }
    }
}
