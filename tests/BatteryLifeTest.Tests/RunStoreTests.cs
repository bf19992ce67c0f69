/*
 * Checks that runs and settings survive a write to disk and a fresh read, using a new temporary
 * data folder for each test. Runs saved as in progress come back marked interrupted. A file that
 * cannot be read is skipped and written to the log. A stop level that fails validation falls back
 * to its default.
 */
using System;
using System.IO;
using System.Linq;
using LanmeLio.Kit;
using LanmeLio.LifeTest;
using Xunit;

namespace BatteryLifeTest.Tests
{
    /// <summary>Run files and settings.json as RunStore writes and reads them.</summary>
    public class RunStoreTests : IDisposable
    {
        private readonly string dir = Temp.Dir();

        /// <summary>
        /// xUnit builds a new instance for every test, so the app identity is set up before each
        /// one, and each test gets its own folder.
        /// </summary>
        public RunStoreTests() { AppInfo.Init("LanmeLio Battery Life Test", "lifetest", Program.Version); }

        public void Dispose() { Temp.Delete(dir); }

        [Fact]
        public void RunsLoadBackNewestFirstAndInProgressAsInterrupted()
        {
            var store = new RunStore(dir, false);
            var history = Demo.History();
            // The first save is a finished run; the second passes true and so is written as still
            // in progress.
            store.Save(history[0], false);
            store.Save(history[2], true);

            // A second store reads the folder again, so nothing comes from the first store's
            // memory; the newer run is listed first.
            var back = new RunStore(dir, false).LoadAll();
            Assert.Equal(new[] { "New battery", "Old battery" }, back.Select(r => r.Label));
            Assert.False(back[1].Interrupted);
            Assert.Equal(history[0].Samples.Count, back[1].Samples.Count);
            Assert.Equal(history[0].EndReason, back[1].EndReason);
            // Analysis of the reloaded samples must give the same T100 as the original to three
            // decimal places.
            Assert.Equal(Analyzer.Analyze(history[0]).T100.Value, Analyzer.Analyze(back[1]).T100.Value, 3);
            Assert.True(back[0].Interrupted);
            Assert.StartsWith("Interrupted at ", back[0].EndReason);
        }

        [Fact]
        public void AnUnreadableFileIsSkippedAndLogged()
        {
            var store = new RunStore(dir, false);
            store.Save(Demo.History()[1], false);
            File.WriteAllText(Path.Combine(dir, "runs", "run-broken.json"), "not a run {");
            // The log size is taken before loading, so the check below works even if other tests
            // have already written to the log; a missing log counts as 0.
            long logged = File.Exists(KitProgram.LogPath) ? new FileInfo(KitProgram.LogPath).Length : 0;

            Assert.Single(store.LoadAll());
            Assert.True(new FileInfo(KitProgram.LogPath).Length > logged);
        }

        [Fact]
        public void SettingsComeBackAndABadStopLevelKeepsTheDefault()
        {
            var store = new RunStore(dir, false);
            store.SaveSettings(new Settings { Workload = Workload.Office, Length = TestLength.Standard, StopLevel = 20 });
            Settings back = store.LoadSettings();
            Assert.Equal(Workload.Office, back.Workload);
            Assert.Equal(TestLength.Standard, back.Length);
            Assert.Equal(20, back.StopLevel);

            // The file is written by hand with a stop level of 70, which is refused, and the
            // loaded value becomes 10, while the valid workload "video" is still read.
            File.WriteAllText(Path.Combine(dir, "settings.json"), "{ \"workload\": \"video\", \"stopLevel\": 70 }");
            back = store.LoadSettings();
            Assert.Equal(Workload.Video, back.Workload);
            Assert.Equal(10, back.StopLevel);
        }
    }
}
