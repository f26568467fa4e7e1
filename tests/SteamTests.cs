using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BelviFen.Steam;
using BelviFen.Steam.Connection;
using Example;
using Steamworks;
using Xunit;

namespace BelviFen.Tests
{
    /// <summary>
    /// The Steam transport over its stand-in. Each process is one Steam user, so the peers are the
    /// built example (`host|join --transport steam`) in processes of their own, or the host is in
    /// this process. Network data ids come from the types loaded in a process, and this one holds the
    /// test types too, so commands are only exchanged between example processes.
    /// </summary>
    public class SteamTests : IDisposable
    {
        const float DT = 1f / 60;
        const uint STEAM_APP_ID = 480;
        static readonly TimeSpan WaitLimit = TimeSpan.FromSeconds(10);

        /// <summary>
        /// A running example process and the lines it has printed (stdout and stderr).
        /// </summary>
        class Peer
        {
            public Process process;
            public readonly List<string> output = new List<string>();

            public string Line(string prefix)
            {
                lock (output) return output.FirstOrDefault(l => l.StartsWith(prefix));
            }

            public void Type(string line)
            {
                process.StandardInput.WriteLine(line);
                process.StandardInput.Flush();
            }

            public override string ToString()
            {
                lock (output) return string.Join("\n", output);
            }
        }

        readonly MainThreadContext _context = new MainThreadContext();
        readonly SynchronizationContext _previous = SynchronizationContext.Current;
        readonly List<Peer> _peers = new List<Peer>();
        readonly string _workDir = Path.Combine(Path.GetTempPath(), "belvifen-steam-" + Guid.NewGuid().ToString("N"));
        NetHostManager _host;

        public SteamTests()
        {
            Engine.Start();
            SynchronizationContext.SetSynchronizationContext(_context);
        }

        public void Dispose()
        {
            foreach (var peer in _peers)
            {
                if (!peer.process.HasExited) peer.process.Kill();
                peer.process.Dispose();
            }
            if (_host != null && _host.IsConnected()) _host.Disconnect();
            SynchronizationContext.SetSynchronizationContext(_previous);
            if (Directory.Exists(_workDir)) Directory.Delete(_workDir, true);
        }

        /// <summary>
        /// Starts the built example with args, in a working directory of its own, as a Steam user
        /// of its own.
        /// </summary>
        Peer StartExample(params string[] args)
        {
            string workDir = Path.Combine(_workDir, "peer" + _peers.Count);
            Directory.CreateDirectory(workDir);
            var start = new ProcessStartInfo("dotnet") {
                WorkingDirectory = workDir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            foreach (var arg in args) start.ArgumentList.Add(arg);

            var peer = new Peer { process = new Process { StartInfo = start } };
            peer.process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (peer.output) peer.output.Add(e.Data); };
            peer.process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (peer.output) peer.output.Add(e.Data); };
            _peers.Add(peer);
            peer.process.Start();
            peer.process.BeginOutputReadLine();
            peer.process.BeginErrorReadLine();
            return peer;
        }

        /// <summary>
        /// Runs this process's host (if any) at the frame rate until done holds; fails after WaitLimit.
        /// </summary>
        void FramesUntil(Func<bool> done, string what)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed < WaitLimit, $"timed out waiting for {what}; the examples printed:\n{string.Join("\n--\n", _peers)}");
                _host?.Update(DT);
                _context.RunPending();
                Thread.Sleep((int)(DT * 1000));
            }
        }

        static string TotalsAndChecksum(string describe) => describe.Substring(describe.IndexOf("totals"));

        [Fact]
        public void HostAndJoinerProcessesExchangeCommandsAndWorld()
        {
            var host = StartExample("host", "--transport", "steam");
            FramesUntil(() => host.Line("hosting") != null || host.process.HasExited, "the host to start");
            string hostId = host.Line("steam id ").Substring("steam id ".Length);
            string lobby = host.Line("lobby ").Substring("lobby ".Length);

            // Typed before the join, so the joiner gets it in the world it downloads.
            host.Type("3");
            var joiner = StartExample("join", "--transport", "steam", "--lobby", lobby, "--host", hostId);
            FramesUntil(() => joiner.Line("joined as player") != null || joiner.process.HasExited, "the joiner to join");
            string joinerId = joiner.Line("joined as player ").Split(' ', ':')[3];
            Assert.Equal($"joined as player {joinerId}: caught up True", joiner.Line("joined as player"));

            joiner.Type("7");
            host.Type("5");

            // At the end of its input each runs a few more frames, prints its world and leaves.
            joiner.process.StandardInput.Close();
            FramesUntil(() => joiner.process.HasExited, "the joiner to finish");
            host.process.StandardInput.Close();
            FramesUntil(() => host.process.HasExited, "the host to finish");
            joiner.process.WaitForExit();
            host.process.WaitForExit();

            Assert.Equal(0, joiner.process.ExitCode);
            Assert.Equal(0, host.process.ExitCode);
            Assert.NotNull(host.Line($"client {joinerId} left"));
            Assert.Contains($"totals [{ClientConnection.HOST_ID}=8 {joinerId}=7]", host.Line("frame "));
            Assert.Equal(TotalsAndChecksum(host.Line("frame ")), TotalsAndChecksum(joiner.Line("frame ")));
        }

        [Fact]
        public void HostRefusesPeerOutsideItsLobby()
        {
            SteamClient.Init(STEAM_APP_ID);
            _host = new NetHostManager(NetworkSettings.defaultSettings);
            var game = new Game().Attach(_host);
            Net.SetManager(_host);
            var started = _host.HostAsync(new SteamHostSettings(), game);
            FramesUntil(() => started.IsCompleted, "the host to start");
            Assert.True(started.Result);

            // Another lobby of this same Steam user: the joiner gets in, but not into the host's.
            var other = SteamMatchmaking.CreateLobbyAsync(4).Result.Value.lobby.Value;
            var joinedOther = new List<ulong>();
            Action<Steamworks.Data.Lobby, Friend> onJoined = (lobby, friend) => { if (lobby.Id == other.Id) joinedOther.Add(friend.Id); };
            SteamMatchmaking.OnLobbyMemberJoined += onJoined;
            try
            {
                var lobbyHex = Convert.ToHexString(new SteamHostConnectionData { lobby = other }.Serialize());
                var joiner = StartExample("join", "--transport", "steam", "--lobby", lobbyHex, "--host", SteamClient.SteamId.ToString());
                FramesUntil(() => joiner.Line("join failed") != null || joiner.process.HasExited, "the joiner to be refused");
                joiner.process.StandardInput.Close();
                FramesUntil(() => joiner.process.HasExited, "the joiner to finish");
                joiner.process.WaitForExit();

                // It did get into the other lobby, so the host's handshake check is what refused it.
                Assert.Single(joinedOther);
                Assert.Null(joiner.Line("Failed to join lobby"));
                Assert.NotNull(joiner.Line("client state: ConnectionDenied"));
                Assert.NotNull(joiner.Line("join failed"));
                Assert.Equal(1, joiner.process.ExitCode);
                Assert.Empty(_host.clients);
            }
            finally
            {
                SteamMatchmaking.OnLobbyMemberJoined -= onJoined;
                other.Leave();
            }
        }

        [Fact]
        public void DisconnectWhileJoiningLeavesTheLobby()
        {
            var host = StartExample("host", "--transport", "steam");
            FramesUntil(() => host.Line("hosting") != null || host.process.HasExited, "the host to start");
            var data = new SteamHostConnectionData();
            data.Deserialize(Convert.FromHexString(host.Line("lobby ").Substring("lobby ".Length)));
            SteamClient.Init(STEAM_APP_ID);
            var client = new SteamP2PClient();

            // The lobby owner is held still, so the join waits for its reply while the caller gives up.
            Process.Start("kill", new[] { "-STOP", host.process.Id.ToString() }).WaitForExit();
            var connecting = client.Connect(data.lobby, ulong.Parse(host.Line("steam id ").Substring("steam id ".Length)));
            client.Disconnect();
            Process.Start("kill", new[] { "-CONT", host.process.Id.ToString() }).WaitForExit();
            FramesUntil(() => connecting.IsCompleted, "the lobby join to finish");

            Assert.Empty(data.lobby.Members);
        }
    }
}
