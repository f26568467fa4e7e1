using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Example;
using Xunit;

namespace BelviFen.Tests
{
    /// <summary>
    /// A host and its clients in this process over the in-process transport, driven as the
    /// example's local mode drives them: Update at the frame rate, async joins continuing on the
    /// loop's thread between frames.
    /// </summary>
    public class LocalSessionTests : IDisposable
    {
        const float DT = 1f / 60;
        /// <summary>
        /// Each instance takes a distinct host id from this atomic counter, so joins never reach a
        /// host left behind by another test.
        /// </summary>
        static int _sessions;

        readonly MainThreadContext _context = new MainThreadContext();
        readonly SynchronizationContext _previous = SynchronizationContext.Current;
        readonly string _hostId = "test-" + Interlocked.Increment(ref _sessions);
        readonly List<NetClientManager> _clients = new List<NetClientManager>();
        NetHostManager _host;
        Game _hostGame;

        public LocalSessionTests()
        {
            Engine.Start();
            // Async join continuations post to this context and only run in RunPending, on the
            // test thread, between frames. Dispose restores the previous context.
            SynchronizationContext.SetSynchronizationContext(_context);
        }

        public void Dispose()
        {
            if (_host != null && _host.IsConnected()) _host.Disconnect();
            SynchronizationContext.SetSynchronizationContext(_previous);
        }

        static NetworkSettings Settings(bool prediction = false)
        {
            var settings = NetworkSettings.defaultSettings;
            settings.enablePrediction = prediction;
            return settings;
        }

        void Host(int numClients, NetworkSettings settings)
        {
            _host = new NetHostManager(settings);
            _hostGame = new Game { predictCommands = settings.enablePrediction }.Attach(_host);
            Assert.True(_host.HostAsync(new DummyHostSettings { HostID = _hostId, NumClients = numClients }, _hostGame).Result);
        }

        (Game, Task<bool>) Join(NetworkSettings settings, string hostId = null, Game game = null, DummyConnectionRequest request = null)
        {
            var client = new NetClientManager(settings);
            game = (game ?? new Game { predictCommands = settings.enablePrediction }).Attach(client);
            _clients.Add(client);
            // The join task is returned without waiting. It can only finish while Frames pumps the
            // context.
            return (game, Program.Join(client, game, request ?? new DummyConnectionRequest { HostID = hostId ?? _hostId }));
        }

        void Frames(int count)
        {
            // The host and all clients update before pending continuations run, so a continuation
            // sees the state of the whole frame.
            for (int i = 0; i < count; i++)
            {
                _host?.Update(DT);
                foreach (var client in _clients) client.Update(DT);
                _context.RunPending();
            }
        }

        static uint Checksum(Game game) => game.CalculateWorldChecksum().worldChecksum;

        [Fact]
        public void HostAndClientExchangeCommandsAndMessages()
        {
            Host(1, Settings());
            var (game, joined) = Join(Settings());
            Frames(10);
            Assert.True(joined.Result);

            _hostGame.Type(5);
            game.Type(7);
            _host.SendMsg(_host.clients[0], new ChatMessage { value = 1 });
            _host.SendMsgToAll(new ChatMessage { value = 2 });
            _clients[0].SendMsg(new ChatMessage { value = 3 });
            Frames(30);

            Assert.Equal(new[] { 1, 2 }, game.messages);
            Assert.Equal(new[] { 3 }, _hostGame.messages);
            // The host's own commands are totalled under HOST_ID.
            Assert.Equal(5, game.totals[ClientConnection.HOST_ID]);
            Assert.Equal(7, _hostGame.totals[_clients[0].myClient.id]);
            Assert.Equal(_hostGame.frame, game.frame);
            Assert.Equal(Checksum(_hostGame), Checksum(game));
            Assert.Null(game.disconnectReason);
        }

        [Fact]
        public void LateJoinerDownloadsWorldAndCatchesUp()
        {
            Host(1, Settings());
            for (int i = 1; i <= 5; i++)
            {
                _hostGame.Type(i);
                Frames(20);
            }

            var (game, joined) = Join(Settings());
            Frames(30);
            Assert.True(joined.Result);
            game.Type(100);
            Frames(30);

            // 1+2+3+4+5 = 15. All of it was typed before the client joined, so it must reach the
            // client in the downloaded world.
            Assert.Equal(15, game.totals[ClientConnection.HOST_ID]);
            Assert.Equal(100, _hostGame.totals[_clients[0].myClient.id]);
            Assert.Equal(_hostGame.frame, game.frame);
            Assert.Equal(Checksum(_hostGame), Checksum(game));
        }

        [Theory]
        [InlineData(3)]
        [InlineData(4)]
        public void JoinerLoadedBeforeFrameZeroAppliesFrameZeroCommands(int hostFrames)
        {
            // After 3 or 4 host updates the world is sent at frame -2 or -1, with frame 0 ahead.
            Host(1, Settings());
            _hostGame.Type(5);
            Frames(hostFrames);

            var (game, joined) = Join(Settings());
            Frames(40);

            // IsCompleted is checked first because Result on an unfinished join would block
            // forever: its continuations only run in RunPending on this thread.
            Assert.True(joined.IsCompleted && joined.Result);
            Assert.Equal(5, game.totals[ClientConnection.HOST_ID]);
            Assert.Equal(_hostGame.frame, game.frame);
            Assert.Null(game.disconnectReason);
        }

        /// <summary>
        /// The checksum is skewed only through the explicit INetworkHandler implementation. The
        /// network sees a flipped low bit, while the Checksum helper still gets the true value.
        /// </summary>
        class SkewedGame : Game, INetworkHandler
        {
            public bool skew = true;

            FullChecksumData INetworkHandler.CalculateWorldChecksum()
            {
                var data = CalculateWorldChecksum();
                data.worldChecksum ^= skew ? 1u : 0u;
                return data;
            }
        }

        [Fact]
        public void DesyncedClientReportsAndDisconnects()
        {
            string traces = Path.Combine("Logs~", "Traces");
            // Trace files already present are counted first, so only the two written for this
            // mismatch are compared.
            int before = Directory.Exists(traces) ? Directory.GetFiles(traces).Length : 0;
            Host(1, Settings());
            var (game, joined) = Join(Settings(), game: new SkewedGame());
            _hostGame.Type(3);
            Frames(60);

            Assert.Equal(DisconnectReason.ChecksumMismatch, game.disconnectReason);
            Assert.Empty(_host.clients);
            Assert.Equal(2, Directory.GetFiles(traces).Length - before);
        }

        [Fact]
        public void ClientDisconnectedForMismatchRejoinsWithTheSameManager()
        {
            Host(1, Settings());
            var (game, joined) = Join(Settings(), game: new SkewedGame());
            Frames(60);
            Assert.Equal(DisconnectReason.ChecksumMismatch, game.disconnectReason);

            ((SkewedGame)game).skew = false;
            // The same manager is reused. It is still in _clients, so Frames keeps updating it.
            var rejoined = Program.Join(_clients[0], game, new DummyConnectionRequest { HostID = _hostId });
            Frames(30);
            _hostGame.Type(6);
            Frames(30);

            Assert.True(rejoined.IsCompleted && rejoined.Result);
            Assert.Equal(6, game.totals[ClientConnection.HOST_ID]);
            Assert.Equal(Checksum(_hostGame), Checksum(game));
        }

        class QuittingHostGame : Game, INetworkHandler
        {
            public Action quit;

            /// <summary>
            /// quit runs once, after the first simulation step that follows its assignment.
            /// </summary>
            void INetworkHandler.UpdateSimulation()
            {
                UpdateSimulation();
                quit?.Invoke();
                quit = null;
            }
        }

        [Fact]
        public void HostLeavingBetweenCatchUpFramesDisconnectsClient()
        {
            Host(1, Settings());
            var (game, joined) = Join(Settings(), game: new QuittingHostGame());
            Frames(10);
            Assert.True(joined.Result);

            ((QuittingHostGame)game).quit = () => _host.Disconnect();
            // One update covers three frames' time, so the client steps several frames in one
            // call. The host leaves after the first of them.
            _clients[0].Update(3 * DT);

            Assert.Equal(DisconnectReason.HostDisconnected, game.disconnectReason);
        }

        /// <summary>
        /// A transport whose disconnect finishes on another thread, as real network I/O does.
        /// </summary>
        class SlowDisconnectConnection : Connectors.DummyClientConnection, IClientConnection
        {
            Task INetworkConnection.DisconnectAsync()
            {
                DisconnectAsync();
                return Task.Delay(100);
            }
        }

        class SlowDisconnectRequest : DummyConnectionRequest, IConnectionRequest
        {
            IClientConnection IConnectionRequest.CreateClientConnection() => new SlowDisconnectConnection();
        }

        [Fact]
        public void ClientTimingOutOnTheMainThreadDisconnects()
        {
            Host(1, Settings());
            var (game, joined) = Join(Settings(), request: new SlowDisconnectRequest { HostID = _hostId });
            Frames(10);
            Assert.True(joined.Result);

            // This runs on a worker thread that shares the context. A delta equal to the timeout
            // makes the client time out inside this single call.
            var update = Task.Run(() => {
                SynchronizationContext.SetSynchronizationContext(_context);
                _clients[0].Update(Settings().durationUntilTimeout);
            });

            // The test thread does not pump the context here, so the update must return without
            // needing it.
            Assert.True(update.Wait(5000));
            Assert.Equal(DisconnectReason.Timeout, game.disconnectReason);
        }

        [Fact]
        public void InputBufferKeepsItsSizeBelowTheLatencyThreshold()
        {
            var settings = Settings();
            settings.inputBufferResize = true;
            settings.startInputBuffer = 6;
            // The size is checked every 0.1 s, so 60 frames (1 s) give about ten chances to
            // resize.
            settings.inputBufferResizeInterval = 0.1f;
            settings.inputBufferResizeLatencySmoothingFactor = 1f;
            // Seconds: the host alone has its whole buffer (6 frames, 0.1 s) spare.
            settings.inputBufferResizeDownLatencyThreshold = 0.2f;
            settings.inputBufferResizeUpLatencyThreshold = 0.2f;
            Host(1, settings);
            Frames(60);

            Assert.Equal(settings.startInputBuffer, _host.inputBufferSize);
        }

        [Fact]
        public void PredictedCommandRunsAheadThenConfirmed()
        {
            Host(1, Settings(true));
            var (game, joined) = Join(Settings(true));
            Frames(10);
            Assert.True(joined.Result);

            game.Type(4);
            // After two frames the command has not made the round trip, so each time it was
            // handled it was a prediction.
            Frames(2);
            var mine = game.handled.Where(h => h.cmd.amount == 4).ToList();
            Assert.NotEmpty(mine);
            Assert.All(mine, h => Assert.True(h.predicting));

            Frames(20);
            mine = game.handled.Where(h => h.cmd.amount == 4).ToList();
            // The last handling of the command is the confirmed one.
            Assert.False(mine.Last().predicting);
            Assert.Equal(4, game.totals[_clients[0].myClient.id]);
            Assert.Equal(Checksum(_hostGame), Checksum(game));
        }

        [Fact]
        public void JoinToUnknownHostCannotConnect()
        {
            var (game, joined) = Join(Settings(), hostId: "nobody-hosts-this");
            Frames(5);

            Assert.False(joined.Result);
            Assert.Equal(DisconnectReason.CouldntConnect, game.disconnectReason);
        }

        [Fact]
        public void JoinPastNumClientsCannotConnect()
        {
            Host(1, Settings());
            var (first, firstJoined) = Join(Settings());
            // Both joins start before any frame runs. With NumClients = 1, only one can be
            // accepted.
            var (second, secondJoined) = Join(Settings());
            Frames(10);

            Assert.True(firstJoined.Result);
            Assert.False(secondJoined.Result);
            Assert.Equal(DisconnectReason.CouldntConnect, second.disconnectReason);
            Assert.Single(_host.clients);
        }
    }
}
