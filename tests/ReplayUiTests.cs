/*
 * Records a single-player session in memory, writes it to a file, and drives ReplayUi through its
 * text commands: load, goto and snapshot. It checks the lines the screen settles on, and that the
 * snapshot file it writes replays to the same final frame and totals. Both data-path variables
 * point into a temporary folder while the test runs. In finally they are restored, the folder is
 * deleted and the UI's objects are destroyed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Example;
using UnityEngine;
using Xunit;

namespace BelviFen.Tests
{
    public class ReplayUiTests
    {
        public ReplayUiTests()
        {
            Engine.Start();
        }

        [Fact]
        public void ScreenLoadsRecordGoesToFrameAndSavesSnapshotThatReplaysToSameTotals()
        {
            string folder = Directory.CreateTempSubdirectory("belvifen-replay-ui-").FullName;
            // The prior values are saved so finally can restore them, even if a variable was
            // unset.
            string persistentPath = Environment.GetEnvironmentVariable("BELVIFEN_PERSISTENT_DATA_PATH");
            string dataPath = Environment.GetEnvironmentVariable("BELVIFEN_DATA_PATH");
            Environment.SetEnvironmentVariable("BELVIFEN_PERSISTENT_DATA_PATH", Path.Combine(folder, "persistent"));
            Environment.SetEnvironmentVariable("BELVIFEN_DATA_PATH", Path.Combine(folder, "data"));
            ReplayUi ui = null;
            try
            {
                // A single-player session types 5, 7 and 3 about 30 frames apart.
                var settings = NetworkSettings.defaultSettings;
                // Memory recording is what lets GetFullRecordBytes return the session for writing
                // to disk.
                settings.cmdRecordType = CommandRecordType.Memory;
                var manager = new NetSinglePlayerManager(settings);
                var session = new Game().Attach(manager);
                Net.SetManager(manager);
                manager.StartSinglePlayer(session);
                foreach (int amount in new[] { 5, 7, 3 })
                {
                    session.Type(amount);
                    // Commands land at frames 0, 30 and 60, with 30 frames stepped after each one.
                    for (int i = 0; i < 30; i++) manager.Update(1f / settings.framesPerSecond);
                }
                // Read before Stop. The loaded replay's frame counter and the replayed game must
                // both reach this frame.
                int finalFrame = manager.simulationFrame;
                var totals = new SortedDictionary<ulong, long>(session.totals);
                manager.Stop();
                string recordPath = Path.Combine(folder, "session.replay");
                File.WriteAllBytes(recordPath, manager.GetFullRecordBytes());
                manager.Dispose();

                ui = new ReplayUi();
                Assert.Equal(new[] { "Enter the path of a replay to load" }, ui.Settle());
                ui.Do("load " + recordPath);
                // Frame -1 means no recorded frame has been played yet.
                Assert.Equal(new[] { $"Frame: -1 / {finalFrame}" }, ui.Settle());

                ui.Do("goto 40");
                List<string> shown = ui.Settle();
                // While advancing, the screen shows the target in parentheses. The last line it
                // settles on is the reached frame.
                Assert.Contains($"Frame: -1 / {finalFrame} (Advancing to 40)", shown);
                Assert.Equal($"Frame: 40 / {finalFrame}", shown[shown.Count - 1]);
                Assert.Equal(40, ui.game.currentFrame);
                // At frame 40 only the 5 (frame 0) and the 7 (frame 30) have run, giving 12. The 3
                // comes at frame 60.
                Assert.Equal(12, ui.game.totals[ClientConnection.HOST_ID]);

                ui.Do("snapshot");
                ui.Settle();
                // The snapshot is written under the data path, named with its frame. Assert.Single
                // requires exactly one such file.
                string snapshotPath = Assert.Single(Directory.GetFiles(Application.dataPath + NetGlobal.DEFAULT_RECORD_PATH, "snapshot-40-*.replay"));
                Assert.Equal("Snapshot successfully saved to " + snapshotPath, ui.screen.infoDisplay2.text);

                var replayed = new Game();
                // The snapshot starts mid-session, yet playing it to the end must give the
                // original final frame and totals with no checksum mismatches.
                replayed.LoadReplay(File.ReadAllBytes(snapshotPath), 0).CompleteAll();
                Assert.Equal(finalFrame, replayed.currentFrame);
                Assert.Equal(totals, replayed.totals);
                Assert.Equal(0, replayed.mismatches);
            }
            finally
            {
                if (ui != null)
                {
                    // ReplayUi creates its screen and game as engine objects, which are destroyed
                    // here.
                    UnityEngine.Object.Destroy(ui.screen.gameObject);
                    UnityEngine.Object.Destroy(ui.game.gameObject);
                }
                Environment.SetEnvironmentVariable("BELVIFEN_PERSISTENT_DATA_PATH", persistentPath);
                Environment.SetEnvironmentVariable("BELVIFEN_DATA_PATH", dataPath);
                Directory.Delete(folder, true);
            }
        }
    }
}
