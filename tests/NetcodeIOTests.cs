/*
 * Runs a Netcode.IO host and client in one process on loopback and drives both by hand. Host and
 * Join build the two sides, and RunUntil pumps them in wall-clock time: each pass updates both
 * managers by one 1/60 s step and drains the MainThreadContext, so continuations posted by async
 * code run on the test thread. The constructor installs that context before anything starts.
 * Dispose disconnects whichever peers are still connected and then restores the previous context.
 * Two tests skip the managers and use Server/Client and ReliableEndpoint directly, to check token
 * keys and reliable delivery over a lossy link.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BelviFen.NetcodeIO;
using Example;
using NetcodeIO.NET;
using ReliableNetcode;
using Xunit;

namespace BelviFen.Tests
{
    /// <summary>
    /// A host and a client over the Netcode.IO transport on loopback, in real time, as the example's
    /// host and join modes run them.
    /// </summary>
    public class NetcodeIOTests : IDisposable
    {
        const float DT = 1f / 60;
        /// <summary>
        /// The host settings, the client settings, the raw server and both token factories all use
        /// this one protocol id.
        /// </summary>
        const uint PROTOCOL_ID = 0x7E57;

        /// <summary>
        /// Holds work posted by async continuations until RunUntil calls RunPending.
        /// </summary>
        readonly MainThreadContext _context = new MainThreadContext();
        /// <summary>
        /// Captured at construction so Dispose can put back whatever context the test runner had.
        /// </summary>
        readonly SynchronizationContext _previous = SynchronizationContext.Current;
        /// <summary>
        /// Each test instance gets its own port, taken from the OS for a throwaway UDP socket on
        /// loopback.
        /// </summary>
        readonly int _port = FreePort();
        /// <summary>
        /// Internal so PacketDebugTests can reuse this class as a fixture and reach the peers.
        /// </summary>
        internal NetHostManager host;
        internal Game hostGame;
        internal NetClientManager client;
        internal Game clientGame;

        public NetcodeIOTests()
        {
            Engine.Start();
            SynchronizationContext.SetSynchronizationContext(_context);
        }

        public void Dispose()
        {
            // Disconnects the client before the host, and only peers that exist and are still
            // connected.
            if (client != null && client.IsConnected()) client.Disconnect();
            if (host != null && host.IsConnected()) host.Disconnect();
            SynchronizationContext.SetSynchronizationContext(_previous);
        }

        static int FreePort()
        {
            // Binding port 0 makes the OS pick a free port, which is read before the socket is
            // disposed.
            using (var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) return ((IPEndPoint)socket.Client.LocalEndPoint).Port;
        }

        internal void Host()
        {
            host = new NetHostManager(NetworkSettings.defaultSettings);
            hostGame = new Game().Attach(host);
            var settings = new HostSettings { ipAddress = "127.0.0.1", port = _port, numOfClients = 2, protocolId = PROTOCOL_ID };
            // Blocks on HostAsync's task directly, without pumping frames the way Join's task is
            // pumped.
            Assert.True(host.HostAsync(new NetcodeIOHostSettings(settings), hostGame).Result);
        }

        internal Task<bool> Join()
        {
            client = new NetClientManager(NetworkSettings.defaultSettings);
            clientGame = new Game().Attach(client);
            var settings = new ClientSettings { ipAddress = "127.0.0.1", port = _port, protocolId = PROTOCOL_ID };
            // Returns the pending join task. The caller must keep calling RunUntil for the
            // handshake and the world download to progress.
            return Program.Join(client, clientGame, new NetcodeIOConnectionRequest(settings, 0));
        }

        /// <summary>
        /// Runs frames at the frame rate until done says so, at most for the given seconds.
        /// </summary>
        internal void RunUntil(Func<bool> done, double seconds)
        {
            // The limit is wall-clock seconds, not a frame count. Each pass still advances the
            // simulation by exactly DT.
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < seconds)
            {
                // The host updates before the client. The null checks let the loop run with only
                // one side created.
                host?.Update(DT);
                client?.Update(DT);
                // Runs continuations queued during the updates, such as the completion of Join's
                // task.
                _context.RunPending();
                // Sleeping about one frame lets real time pass, so the socket traffic and timeouts
                // keep a pace close to 60 fps.
                Thread.Sleep(15);
            }
        }

        [Fact]
        public void HostAndClientExchangeCommandsAndWorld()
        {
            Host();
            // Typed before anyone joins, and awaited until the host has handled it, so the world
            // the client downloads already holds it.
            hostGame.Type(5);
            RunUntil(() => hostGame.totals.Count > 0, 5);

            var joined = Join();
            RunUntil(() => joined.IsCompleted, 10);
            Assert.True(joined.Result);
            // The host's 5 reaches the client through the downloaded world, keyed by HOST_ID.
            Assert.Equal(5, clientGame.totals[ClientConnection.HOST_ID]);

            clientGame.Type(7);
            hostGame.Type(1);
            // 5 + 7 + 1 = 13, so both games must have handled all three commands.
            RunUntil(() => hostGame.totals.Values.Sum() == 13 && clientGame.totals.Values.Sum() == 13, 10);
            // Waiting for equal frames makes the checksum comparison below look at the same
            // simulation step.
            RunUntil(() => hostGame.frame == clientGame.frame, 5);

            // The client's 7 is keyed on the host by the id the host assigned to it.
            Assert.Equal(7, hostGame.totals[client.myClient.id]);
            Assert.Equal(hostGame.CalculateWorldChecksum().worldChecksum, clientGame.CalculateWorldChecksum().worldChecksum);
        }

        [Fact]
        public void ClientSendsLargeDataToHost()
        {
            Host();
            var joined = Join();
            RunUntil(() => joined.IsCompleted, 10);
            Assert.True(joined.Result);

            byte[] received = null;
            ((IHostConnection)host.connection).RegisterOnReceivedLargeData((c, id, data, size) => received = data.Take(size).ToArray());
            // 40,000 bytes whose byte cast wraps to a repeating 0..255 pattern, so a misplaced or
            // missing chunk shows up in the comparison.
            var sent = Enumerable.Range(0, 40000).Select(i => (byte)i).ToArray();
            ((IClientConnection)client.connection).SendLargeData(7, sent, sent.Length);
            RunUntil(() => received != null, 10);

            Assert.Equal(sent, received);
        }

        [Fact]
        public void TokenMadeWithAnotherKeyIsRefused()
        {
            // Two different 32-byte keys. The server holds only key.
            byte[] key = Enumerable.Repeat((byte)1, 32).ToArray(), otherKey = Enumerable.Repeat((byte)2, 32).ToArray();
            var server = new Server(2, "127.0.0.1", _port, PROTOCOL_ID, key);
            int connected = 0;
            server.OnClientConnected += c => Interlocked.Increment(ref connected);
            server.Start();
            try
            {
                var endPoint = new[] { new IPEndPoint(IPAddress.Loopback, _port) };
                var refused = new Client();
                // This token is signed with otherKey, which the server does not know.
                refused.Connect(new TokenFactory(PROTOCOL_ID, otherKey).GenerateConnectToken(endPoint, 2, 1, 0, 10, new byte[0]));
                var accepted = new Client();
                accepted.Connect(new TokenFactory(PROTOCOL_ID, key).GenerateConnectToken(endPoint, 2, 1, 0, 11, new byte[0]));

                var clock = Stopwatch.StartNew();
                while (refused.State > ClientState.Disconnected && clock.Elapsed.TotalSeconds < 5) Thread.Sleep(20);

                // Failure states rank below Disconnected in ClientState, so this asserts the
                // client ended in a failure state, not merely disconnected.
                Assert.True(refused.State < ClientState.Disconnected);
                Assert.Equal(ClientState.Connected, accepted.State);
                // The counter goes through Interlocked because the server raises OnClientConnected
                // itself.
                Assert.Equal(1, connected);
                accepted.Disconnect();
            }
            finally
            {
                // Stops the server in finally, so the port is released even when an assert fails.
                server.Stop();
            }
        }

        [Fact]
        public void ReliableMessagesArriveOnceInOrderOverLossyLink()
        {
            // A fixed seed makes the loss and the shuffle repeat on every run.
            var random = new Random(7);
            var inFlight = new List<(ReliableEndpoint to, byte[] data)>();
            var a = new ReliableEndpoint();
            var b = new ReliableEndpoint(1);
            var received = new List<int>();
            // Each datagram is lost one time in four; the rest are delivered in shuffled order.
            a.TransmitCallback = (data, size) => { if (random.Next(4) > 0) inFlight.Add((b, data.Take(size).ToArray())); };
            b.TransmitCallback = (data, size) => { if (random.Next(4) > 0) inFlight.Add((a, data.Take(size).ToArray())); };
            // Each payload is read back as the 4-byte int that was sent.
            b.ReceiveCallback = (data, size, qos) => received.Add(BitConverter.ToInt32(data, 0));
            // a only receives acknowledgements here, so its handler ignores payloads.
            a.ReceiveCallback = (data, size, qos) => { };

            // Sends 50 reliable messages carrying 0 to 49.
            for (int i = 0; i < 50; i++) a.SendMessage(BitConverter.GetBytes(i), 4, QosType.Reliable);
            var clock = Stopwatch.StartNew();
            while (received.Count < 50 && clock.Elapsed.TotalSeconds < 10)
            {
                // The current batch is copied and shuffled before inFlight is cleared. Packets
                // sent while this batch is delivered, such as acks, land in inFlight and go out in
                // the next round.
                var batch = inFlight.OrderBy(_ => random.Next()).ToList();
                inFlight.Clear();
                foreach (var (to, data) in batch) to.ReceivePacket(data, data.Length);
                // Updating the endpoints drives their timers, and resends of lost messages come
                // from those timers.
                a.Update();
                b.Update();
                Thread.Sleep(5);
            }

            // Exactly 0..49 in order means no message was lost, duplicated or reordered despite
            // the drops and the shuffle.
            Assert.Equal(Enumerable.Range(0, 50), received);
        }
    }
}
