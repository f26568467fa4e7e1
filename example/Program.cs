/*
 * Chooses a mode from the first argument and runs it on the calling thread, which acts as the
 * single main thread. Main installs MainThreadContext first, so awaited library calls resume only
 * when the loop drains that context. Each mode builds a manager, attaches a Game and makes the
 * manager global. It then drives manager updates from Run, which feeds stdin lines in as typed
 * amounts. Results are printed, a record is written or located, and the manager is disposed.
 * Option and Flag read the raw argument array kept in _args; Settings, DebugSettings and Key turn
 * those arguments into library settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelviFen;
using BelviFen.NetcodeIO;
using BelviFen.Replay;
using BelviFen.Steam;
using Steamworks;
using GGUtil.FileIO;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The start: does Unity's part (start-up initialisation, the main-thread context, the frame
    /// loop) and the game's part (typed commands) around the library. Modes: see README.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Frames still run after stdin closes, so amounts typed last are sent and applied before
        /// results print.
        /// </summary>
        const int EXTRA_FRAMES = 120;
        const uint PROTOCOL_ID = 0xBE1F;
        const uint STEAM_APP_ID = 480;
        /// <summary>
        /// One frame's length in seconds; Run sleeps it in whole milliseconds, truncated.
        /// </summary>
        static readonly float DeltaTime = 1f / NetworkSettings.defaultSettings.framesPerSecond;
        /// <summary>
        /// Installed in Main and drained by Run and Wait; continuations posted to it run only then.
        /// </summary>
        static readonly MainThreadContext Context = new MainThreadContext();
        static string[] _args;

        public static int Main(string[] args)
        {
            _args = args;
            // Set before any mode starts, so awaits inside HostAsync, Join and similar calls post
            // their continuations here instead of running on pool threads.
            SynchronizationContext.SetSynchronizationContext(Context);
            PlayerLoop.RunInitializeOnLoadMethods();
            try
            {
                // With no arguments FirstOrDefault gives null, no case matches, and the usage line
                // follows.
                switch (args.FirstOrDefault())
                {
                    case "single": return Single();
                    case "replay": return Replay(args[1]);
                    case "local": return Local();
                    case "replay-ui": return ReplayUi.Run();
                    case "host": return Host();
                    case "join": return JoinSession();
                }
            }
            catch (Exception e) when (e is InvalidDataException || e is NetworkBufferFullException)
            {
                // Only these two exception types become a message and exit code 1; any other
                // exception propagates out of Main.
                Console.Error.WriteLine("error: " + e.Message);
                return 1;
            }
            // An unknown or missing mode exits with code 2.
            Console.Error.WriteLine("usage: single|replay FILE|local|host|join|replay-ui [options] (see README)");
            return 2;
        }

        static string Option(string name, string fallback = null)
        {
            int i = Array.IndexOf(_args, name);
            // Returns the argument after the first occurrence of name. For example, "--port 40001"
            // gives "40001". The fallback is used when the name is absent or is the last argument.
            return i >= 0 && i + 1 < _args.Length ? _args[i + 1] : fallback;
        }

        static bool Flag(string name) => _args.Contains(name);

        static NetworkSettings Settings()
        {
            var settings = NetworkSettings.defaultSettings;
            string record = Option("--record");
            if (record != null)
            {
                // Any value other than "file" records to memory.
                settings.cmdRecordType = record == "file" ? CommandRecordType.File : CommandRecordType.Memory;
                settings.includeShortRecord = Flag("--short");
                // Ten seconds of frames; for example, at 60 frames per second the short record
                // covers 600 frames.
                settings.shortRecordFrameLength = settings.framesPerSecond * 10;
            }
            return settings;
        }

        /// <summary>
        /// Reads stdin lines on another thread and hands each to onLine on the loop's thread, calling
        /// frame at the frame rate; after the input ends, runs EXTRA_FRAMES more.
        /// </summary>
        static void Run(Action<string> onLine, Action frame)
        {
            // Filled by the reader thread and consumed only on the loop thread.
            var input = new BlockingCollection<string>();
            // A background thread, so a ReadLine still blocked at exit does not keep the process
            // alive.
            new Thread(() => {
                string line;
                while ((line = Console.ReadLine()) != null) input.Add(line);
                // Marks the end of input; IsCompleted turns true once the remaining lines are
                // taken.
                input.CompleteAdding();
            }) { IsBackground = true }.Start();

            int extra = EXTRA_FRAMES;
            // Because of the short-circuit, extra only counts down after input is complete. From
            // then on the loop runs exactly EXTRA_FRAMES more times: with 120, the test passes for
            // 120 down to 1.
            while (!input.IsCompleted || extra-- > 0)
            {
                while (input.TryTake(out string line)) onLine(line.Trim());
                // Lines are applied before the frame, so amounts typed since the last pass are
                // queued in this frame.
                frame();
                // Runs continuations posted during the frame, such as the join steps, on this
                // thread between updates.
                Context.RunPending();
                Thread.Sleep((int)(DeltaTime * 1000));
            }
        }

        static void PrintRecord(INetManager manager)
        {
            // --out writes the manager's full record bytes to that path. With file recording, the
            // record the manager wrote itself is reported instead.
            string output = Option("--out");
            if (output != null)
            {
                File.WriteAllBytes(output, manager.GetFullRecordBytes());
                Console.WriteLine("record: " + output);
            }
            else if (Option("--record") == "file")
            {
                var records = GGFileIO.GetFileHandles(GGFileIO.GetHandle(FileIOLocation.PersistentDataPath, NetGlobal.DEFAULT_RECORD_PATH));
                // Picks the lexically greatest path among files whose name starts with the
                // full-replay prefix.
                var newest = records.Select(h => h.path).Where(p => Path.GetFileName(p).StartsWith(NetGlobal.REPLAY_FULL_PREFIX)).Max();
                Console.WriteLine("record: " + newest);
            }
        }

        static int Single()
        {
            var manager = new NetSinglePlayerManager(Settings());
            var game = new Game().Attach(manager);
            Net.SetManager(manager);
            manager.StartSinglePlayer(game);
            Console.WriteLine($"single-player: isSinglePlayer={Net.isSinglePlayer} isConnected={Net.isConnected}");

            // Lines that are not integers are ignored.
            Run(line => { if (int.TryParse(line, out int n)) game.Type(n); }, () => manager.Update(DeltaTime));

            // Stops before reading results and writing the record; Dispose comes last.
            manager.Stop();
            Console.WriteLine(game.Describe());
            PrintRecord(manager);
            manager.Dispose();
            return 0;
        }

        static int Replay(string path)
        {
            var game = new Game();
            // --predict defaults to "0", which keeps prediction off.
            var replay = game.LoadReplay(File.ReadAllBytes(path), int.Parse(Option("--predict", "0")));
            string snapshotFrame = Option("--snapshot");
            if (snapshotFrame != null)
            {
                // Advances to the requested frame, then writes the snapshot there; the default
                // file is snapshot.replay.
                replay.AdvanceCompleteFrame(int.Parse(snapshotFrame));
                string output = Option("--out", "snapshot.replay");
                File.WriteAllBytes(output, replay.GetSnapshotAtCurrentFrame());
                Console.WriteLine("snapshot: " + output);
            }
            else
            {
                // Without --snapshot the whole recording is replayed, and checksum comparisons
                // feed game.mismatches.
                replay.CompleteAll();
            }
            Console.WriteLine(game.Describe());
            Console.WriteLine($"mismatches {game.mismatches}");
            return 0;
        }

        /// <summary>
        /// A host and N clients in this process over the in-process transport.
        /// </summary>
        static int Local()
        {
            // Defaults to one client; peer 0 is the host and peers 1..N are clients.
            int numClients = int.Parse(Option("--clients", "1"));
            var settings = Settings();
            // The same flag marks each game's commands as predicted.
            settings.enablePrediction = Flag("--predict");
            string dataPath = Application.persistentDataPath;
            var games = new List<Game>();
            var managers = new List<INetManager>();

            // Each peer records as its own device would, in a folder of its own.
            Environment.SetEnvironmentVariable("BELVIFEN_PERSISTENT_DATA_PATH", Path.Combine(dataPath, "peer0"));
            var host = new NetHostManager(settings);
            games.Add(new Game { predictCommands = settings.enablePrediction }.Attach(host));
            managers.Add(host);
            Net.SetManager(host);
            // Wait spins the context until hosting resolves; a false result ends the run with code
            // 1.
            if (!Wait(host.HostAsync(new DummyHostSettings { HostID = "local", NumClients = numClients }, games[0]))) return 1;

            for (int i = 1; i <= numClients; i++)
            {
                Environment.SetEnvironmentVariable("BELVIFEN_PERSISTENT_DATA_PATH", Path.Combine(dataPath, "peer" + i));
                var client = new NetClientManager(settings);
                var game = new Game { predictCommands = settings.enablePrediction }.Attach(client);
                games.Add(game);
                managers.Add(client);
                // Not awaited: each join proceeds inside the Run loop as Context runs its
                // continuations.
                _ = Join(client, game, new DummyConnectionRequest { HostID = "local" });
            }

            Run(line => {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Expects "PEER AMOUNT"; for example, "1 5" types 5 on peer 1. Lines of another
                // shape are ignored.
                if (parts.Length == 2 && int.TryParse(parts[0], out int peer) && int.TryParse(parts[1], out int n) && peer < games.Count) games[peer].Type(n);
            }, () => {
                // The host is updated before every client in each frame.
                host.Update(DeltaTime);
                foreach (var client in managers.Skip(1).Cast<NetClientManager>()) client.Update(DeltaTime);
            });

            for (int i = 0; i < games.Count; i++)
            {
                Console.WriteLine($"peer {i}: {games[i].Describe()}");
            }
            for (int i = 0; i < games.Count; i++)
            {
                // Points the path back at this peer's folder, so PrintRecord finds the records
                // this peer wrote.
                Environment.SetEnvironmentVariable("BELVIFEN_PERSISTENT_DATA_PATH", Path.Combine(dataPath, "peer" + i));
                PrintRecord(managers[i]);
                // Each manager is disposed through its concrete type.
                if (managers[i] is NetHostManager hostManager) hostManager.Dispose();
                else ((NetClientManager)managers[i]).Dispose();
            }
            return 0;
        }

        static T Wait<T>(Task<T> task)
        {
            while (!task.IsCompleted) Context.RunPending();
            return task.Result;
        }

        /// <summary>
        /// --latency MS, --drop PERCENT and --noise random|perlin (a quarter of each value).
        /// </summary>
        static PacketDebugSettings? DebugSettings()
        {
            // Returns null unless --latency or --drop is given; --noise alone changes nothing.
            if (Option("--latency") == null && Option("--drop") == null) return null;
            // For example, "--latency 100 --drop 10 --noise random" gives latency 100, drop 0.1,
            // latency noise 25 and drop noise 0.025.
            float latency = float.Parse(Option("--latency", "0")), drop = float.Parse(Option("--drop", "0")) / 100f;
            string noise = Option("--noise");
            return new PacketDebugSettings {
                additionalSimulatedLatency = latency, packetDropPercentage = drop,
                noiseType = noise == "perlin" ? PacketDebugNoiseType.Perlin : PacketDebugNoiseType.Random,
                latencyNoise = noise != null ? latency / 4 : 0, packetDropNoise = noise != null ? drop / 4 : 0 };
        }

        static void PrintPing(string peer, EndPointInfo info)
        {
            Console.WriteLine($"{peer}: ping {info.ping:0} ms, transport rtt {info.connectionInfo.ping:0} ms");
        }

        /// <summary>
        /// Hex from --key becomes the private key; without --key it is null.
        /// </summary>
        static byte[] Key() => Option("--key") is string hex ? Convert.FromHexString(hex) : null;

        /// <summary>
        /// Hosts over Netcode.IO or Steam; the game starts each joiner with StartClient.
        /// </summary>
        static int Host()
        {
            var host = new NetHostManager(Settings());
            var game = new Game().Attach(host);
            Net.SetManager(host);
            IHostSettings hostSettings;
            // Only "steam" selects Steam; anything else, including no value, uses Netcode.IO with
            // address and port defaults.
            if (Option("--transport") == "steam")
            {
                SteamClient.Init(STEAM_APP_ID);
                hostSettings = new SteamHostSettings();
            }
            else
            {
                hostSettings = new NetcodeIOHostSettings(new HostSettings {
                    ipAddress = Option("--address", "127.0.0.1"), port = int.Parse(Option("--port", "40000")),
                    numOfClients = int.Parse(Option("--clients", "1")), protocolId = PROTOCOL_ID, privateKey = Key() });
            }
            // The host's own Game is passed so it receives the host callbacks, including
            // OnClientConnected.
            if (!Wait(host.HostAsync(hostSettings, game))) return 1;
            // Only Steam hosting prints the lobby as hex, which a joiner passes back through
            // --lobby.
            if (host.connection is SteamHostConnection steam)
            {
                Console.WriteLine($"steam id {SteamClient.SteamId}");
                Console.WriteLine($"lobby {Convert.ToHexString(new SteamHostConnectionData { lobby = steam.activeLobby.Value }.Serialize())}");
            }
            Console.WriteLine("hosting " + hostSettings);
            // Simulated latency and loss are applied only after hosting has started.
            if (DebugSettings() is PacketDebugSettings debug) host.SetDebugSettings(debug);

            Run(line => { if (int.TryParse(line, out int n)) game.Type(n); }, () => host.Update(DeltaTime));

            // Reports ping per connected client before disconnecting.
            foreach (var client in host.clients) PrintPing("client " + client.id, host.GetConnectionInfo(client));
            Console.WriteLine(game.Describe());
            // Disconnects before the record is written or located.
            host.Disconnect();
            PrintRecord(host);
            host.Dispose();
            return 0;
        }

        /// <summary>
        /// Joins a host over Netcode.IO or Steam.
        /// </summary>
        static int JoinSession()
        {
            var client = new NetClientManager(Settings());
            var game = new Game().Attach(client);
            Net.SetManager(client);
            IConnectionRequest request;
            if (Option("--transport") == "steam")
            {
                SteamClient.Init(STEAM_APP_ID);
                var data = new SteamHostConnectionData();
                // Reads the hex lobby data printed by a Steam host.
                data.Deserialize(Convert.FromHexString(Option("--lobby")));
                request = new SteamConnectionRequest { Lobby = data.lobby, Host = ulong.Parse(Option("--host")) };
            }
            else
            {
                request = new NetcodeIOConnectionRequest(new ClientSettings {
                    ipAddress = Option("--address", "127.0.0.1"), port = int.Parse(Option("--port", "40000")),
                    protocolId = PROTOCOL_ID, privateKey = Key() }, 0);
            }
            // The join runs while Run drives client updates; its result decides the exit code.
            var joined = Join(client, game, request);
            // Set once joined: the world download is not sent through the simulated network.
            if (DebugSettings() is PacketDebugSettings debug) joined.ContinueWith(t => { if (t.Result) client.SetDebugSettings(debug); }, TaskScheduler.FromCurrentSynchronizationContext());

            Run(line => { if (int.TryParse(line, out int n)) game.Type(n); }, () => client.Update(DeltaTime));

            // Ping is asked for only while still connected.
            if (client.IsConnected()) PrintPing("host", client.GetConnectionInfo());
            if (joined.IsFaulted) Console.WriteLine("join failed: " + joined.Exception.InnerException.Message);
            Console.WriteLine(game.Describe());
            if (client.IsConnected()) client.Disconnect();
            PrintRecord(client);
            client.Dispose();
            // Exit code 0 only when the join task finished without fault and returned true.
            return joined.IsCompletedSuccessfully && joined.Result ? 0 : 1;
        }

        /// <summary>
        /// The game's join sequence; it continues on the loop's thread between Update calls.
        /// </summary>
        public static async Task<bool> Join(NetClientManager client, Game game, IConnectionRequest request)
        {
            // Stops at the first failed step. The order is connect, then download the world, then
            // catch up.
            if (!(await client.ConnectToAsync(request, game)).succeeded)
            {
                Console.WriteLine("join failed");
                return false;
            }
            // Set before catching up, so commands typed from then on carry the id the host
            // assigned.
            game.localPlayer = client.myClient.id;
            var download = await client.DownloadWorldAsync();
            if (!download.succeeded) return false;
            // The downloaded world replaces totals before catch-up applies the frames after it.
            game.LoadWorld(download.world);
            bool caughtUp = (await client.CatchupAsync()).succeeded;
            Console.WriteLine($"joined as player {game.localPlayer}: caught up {caughtUp}");
            // True only when all three steps succeeded.
            return caughtUp;
        }
    }

    /// <summary>
    /// Unity's main-thread synchronization context: continuations posted to it run on the loop's
    /// thread when the loop calls RunPending.
    /// </summary>
    public class MainThreadContext : SynchronizationContext
    {
        /// <summary>
        /// Written by Post from any thread and read by RunPending on the loop's thread.
        /// </summary>
        private readonly ConcurrentQueue<(SendOrPostCallback, object)> _pending = new ConcurrentQueue<(SendOrPostCallback, object)>();

        /// <summary>
        /// Queues only and never runs the callback inline, so a continuation always waits for the
        /// next RunPending.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state)
        {
            _pending.Enqueue((d, state));
        }

        public void RunPending()
        {
            // Runs only as many items as were queued at the start. Anything posted while they run
            // waits for the next call, so RunPending always returns even if callbacks keep
            // posting.
            for (int count = _pending.Count; count > 0 && _pending.TryDequeue(out var item); count--) item.Item1(item.Item2);
        }
    }
}
