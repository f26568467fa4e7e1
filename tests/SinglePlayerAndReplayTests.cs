using System;
using System.IO;
using System.Linq;
using Example;
using GGUtil.FileIO;
using Xunit;

namespace BelviFen.Tests
{
    public class SinglePlayerAndReplayTests : IDisposable
    {
        const float DT = 1f / 60;
        readonly string _dataPath = Path.Combine(Path.GetTempPath(), "belvifen-tests-" + Guid.NewGuid().ToString("N"));

        public SinglePlayerAndReplayTests()
        {
            Engine.Start();
            Environment.SetEnvironmentVariable("BELVIFEN_PERSISTENT_DATA_PATH", _dataPath);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("BELVIFEN_PERSISTENT_DATA_PATH", null);
            if (Directory.Exists(_dataPath)) Directory.Delete(_dataPath, true);
        }

        static NetworkSettings Recording(CommandRecordType type)
        {
            var settings = NetworkSettings.defaultSettings;
            settings.cmdRecordType = type;
            return settings;
        }

        /// <summary>
        /// Types each amount in its own frame, then runs a few empty frames.
        /// </summary>
        static void Play(NetSinglePlayerManager manager, Game game, params int[] amounts)
        {
            foreach (int amount in amounts)
            {
                game.Type(amount);
                manager.Update(DT);
            }
            for (int i = 0; i < 5; i++) manager.Update(DT);
        }

        static (NetSinglePlayerManager, Game) Start(NetworkSettings settings)
        {
            var manager = new NetSinglePlayerManager(settings);
            var game = new Game().Attach(manager);
            Net.SetManager(manager);
            manager.StartSinglePlayer(game);
            return (manager, game);
        }

        string[] RecordFiles() => GGFileIO.GetFileHandles(GGFileIO.GetHandle(FileIOLocation.PersistentDataPath, NetGlobal.DEFAULT_RECORD_PATH)).Select(h => h.path).OrderBy(p => p).ToArray();

        [Fact]
        public void SessionHandlesEachQueuedCommandInItsFrame()
        {
            var (manager, game) = Start(NetworkSettings.defaultSettings);
            Assert.True(Net.isSinglePlayer && Net.isConnected);

            game.Type(5);
            manager.Update(DT);
            manager.Update(DT);
            game.Type(7);
            game.Type(-2);
            manager.Update(DT);

            Assert.Equal(new[] { (0, 5), (2, 7), (2, -2) }, game.handled.Select(h => (h.frame, h.cmd.amount)));
            Assert.Equal(10, game.totals[ClientConnection.HOST_ID]);
            manager.Stop();
            Assert.False(Net.isConnected);
            Assert.Equal(DisconnectReason.GameInitiated, game.disconnectReason);
        }

        [Fact]
        public void MemoryRecordReplaysWithMatchingChecksums()
        {
            var (manager, game) = Start(Recording(CommandRecordType.Memory));
            Play(manager, game, 3, 4, 0, 9);
            manager.Stop();

            var replayGame = new Game();
            replayGame.LoadReplay(manager.GetFullRecordBytes(), 0).CompleteAll();

            Assert.Equal(0, replayGame.mismatches);
            Assert.Equal(game.totals, replayGame.totals);
            Assert.Equal(game.frame, replayGame.frame);
        }

        [Fact]
        public void ReplayOfDifferentWorldReportsMismatches()
        {
            var (manager, game) = Start(Recording(CommandRecordType.Memory));
            Play(manager, game, 3, 4);
            manager.Stop();

            var replayGame = new Game();
            var replay = replayGame.LoadReplay(manager.GetFullRecordBytes(), 0);
            replayGame.totals[99] = 1;
            replay.CompleteAll();

            Assert.True(replayGame.mismatches > 0);
        }

        static string OldRecord(string prefix, int second) => $"replay-{prefix}-2020-01-01-00-00-0{second}.replay";

        [Fact]
        public void FileRecordsKeepNewestAndAppendAfterPause()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GGFileIO.GetHandle(FileIOLocation.PersistentDataPath, NetGlobal.DEFAULT_RECORD_PATH + "x").path));
            string folder = Path.GetDirectoryName(GGFileIO.GetHandle(FileIOLocation.PersistentDataPath, NetGlobal.DEFAULT_RECORD_PATH + "x").path);
            for (int i = 0; i < 8; i++)
                foreach (string prefix in new[] { "full", "short" })
                    File.WriteAllText(Path.Combine(folder, OldRecord(prefix, i)), "old");
            var settings = Recording(CommandRecordType.File);
            settings.includeShortRecord = true;
            settings.shortRecordFrameLength = 60;

            var (manager, game) = Start(settings);
            Play(manager, game, 2);
            manager.PauseCmdRecording();
            manager.ResumeCmdRecording();
            Play(manager, game, 5);
            manager.Stop();
            manager.Dispose();

            string[] files = RecordFiles();
            Assert.Equal(6, files.Length);
            Assert.Equal(new[] { OldRecord("full", 6), OldRecord("full", 7), OldRecord("short", 6), OldRecord("short", 7) },
                files.Select(Path.GetFileName).Where(f => f.Contains("-2020-")));
            var replayGame = new Game();
            replayGame.LoadReplay(File.ReadAllBytes(files.Single(f => f.Contains("replay-full-") && !f.Contains("-2020-"))), 0).CompleteAll();
            Assert.Equal(7, replayGame.totals[ClientConnection.HOST_ID]);
            Assert.Equal(0, replayGame.mismatches);
        }

        [Fact]
        public void SnapshotReplaysToSameTotals()
        {
            var (manager, game) = Start(Recording(CommandRecordType.Memory));
            Play(manager, game, 1, 2, 3, 4, 5, 6);
            manager.Stop();
            byte[] record = manager.GetFullRecordBytes();

            var middle = new Game();
            var replay = middle.LoadReplay(record, 0);
            replay.AdvanceCompleteFrame(3);
            byte[] snapshot = replay.GetSnapshotAtCurrentFrame();

            var fromSnapshot = new Game();
            fromSnapshot.LoadReplay(snapshot, 0).CompleteAll();
            Assert.Equal(game.totals, fromSnapshot.totals);
            Assert.Equal(0, fromSnapshot.mismatches);
        }

        [Fact]
        public void TruncatedRecordIsInvalidData()
        {
            var (manager, game) = Start(Recording(CommandRecordType.Memory));
            Play(manager, game, 1);
            manager.Stop();
            byte[] record = manager.GetFullRecordBytes();

            // Cut inside the world: the header is whole, the world bytes it announces are not.
            var cut = record.Take(sizeof(int) + Game.GameHeader.Length + 3 * sizeof(int) + 2).ToArray();
            Assert.Throws<InvalidDataException>(() => new Game().LoadReplay(cut, 0));
        }
    }
}
