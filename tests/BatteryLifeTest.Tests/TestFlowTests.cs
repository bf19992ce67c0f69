/*
 * Drives the real window through whole user flows on a simulated battery: home, start, live run,
 * pause, result and history. Each window points at a per-test data folder, so settings.json and
 * run files can be checked after a window is disposed and reopened. Waits use Pump with a
 * condition and a timeout, never fixed sleeps. Confirmation dialogs are answered in advance with
 * WillAnswer. Private fields such as the engine, the poll timer and the battery source are read
 * through Field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;
using LanmeLio.LifeTest;
using Xunit;

namespace BatteryLifeTest.Tests
{
    /// <summary>A test in the window, from home to its result, on the program's simulated battery.</summary>
    public class TestFlowTests : IDisposable
    {
        private readonly string dir = Temp.Dir();

        public void Dispose() { Temp.Delete(dir); }

        /// <summary>
        /// Every window gets the simulated battery and the temporary data folder, with any extra
        /// arguments added after them.
        /// </summary>
        private Window Fake(params string[] more)
        {
            return new Window(new[] { "--fake-battery", "--data-dir", dir }.Concat(more).ToArray());
        }

        [Fact]
        public void HomeShowsTheBatteryAndKeepsTheChoicesAfterARestart()
        {
            using (Window w = Fake())
            {
                Assert.Contains("100", Window.Says(w.Card<StatCard>("Charge now")));
                w.Choose("1. Choose a workload", "Office work");
                w.Choose("2. Choose how long", "Full rundown");
                w.Click("20%");
                Assert.Contains("Office work until the battery reaches 20%", Window.Says(w.Card<ButtonsCard>("3. Start")));
                Assert.Contains("Charged enough", Window.Says(w.Card<ItemsCard>("Before you start")));
            }
            // The choices must reach settings.json by the time the first window is disposed, so
            // the second window can read them.
            Assert.True(File.Exists(Path.Combine(dir, "settings.json")));
            using (Window w = Fake())
            {
                // Selected is an index into WorkloadInfo.All, so the expected value is that index
                // rather than the enum value.
                Assert.Equal(Array.IndexOf(WorkloadInfo.All, Workload.Office), w.Card<ChoiceCard>("1. Choose a workload").Selected);
                Assert.Equal(Array.IndexOf(LengthInfo.All, TestLength.Full), w.Card<ChoiceCard>("2. Choose how long").Selected);
                // The chosen stop level is shown by its button being drawn as the primary kind.
                Assert.Equal(ButtonKind.Primary, w.Button("20%").Kind);
            }
        }

        [Fact]
        public void TooLittleChargeBlocksTheStartAndF5ReadsTheBatteryAgain()
        {
            // Starting at 40% under the full length falls below the 50% minimum, so Start is
            // disabled.
            using (Window w = Fake("--sim-start", "40", "--length", "full"))
            {
                Assert.False(w.Button("Start test").Enabled);
                Assert.Contains("Charge to at least 50% for a full rundown", Window.Says(w.Card<ButtonsCard>("3. Start")));

                // The poll is stopped so the only new battery reading can come from F5; otherwise
                // the poll could update the card before the key press.
                w.Field<Timer>("poll").Stop();
                SimBattery battery = w.Field<SimBattery>("source");
                // Setting energy to 0.9 × FullMWh gives 90%, above the 50% a full rundown needs,
                // so Start becomes enabled.
                battery.EnergyMWh = battery.FullMWh * 0.9;
                w.Press(Keys.F5);
                w.Pump(() => Window.Says(w.Card<StatCard>("Charge now")).Contains("90"), 3000);
                Assert.True(w.Button("Start test").Enabled);

                w.Click("History");
                w.Click("New test");
                // The poll is stopped again after going to History and back, so the 70% reading
                // still proves that F5 works on the rebuilt home page.
                w.Field<Timer>("poll").Stop();
                battery.EnergyMWh = battery.FullMWh * 0.7;
                w.Press(Keys.F5);
                w.Pump(() => Window.Says(w.Card<StatCard>("Charge now")).Contains("70"), 3000);
            }
        }

        [Fact]
        public void AQuickTestEndsByItselfIsSavedAndListedAfterARestart()
        {
            // With the speed factor at 600 and the quick length, the run can finish by itself
            // within the 60-second wait below.
            using (Window w = Fake("--sim-speed", "600", "--length", "quick"))
            {
                w.Click("Start test");
                Assert.NotNull(w.Card<LiveCard>("Test running"));
                w.Pump(() => w.Card<ScoreCard>() != null, 60000);
                Assert.StartsWith("Quick test done", w.Field<TestRun>("shownRun").EndReason);
            }
            // Exactly one run file must exist after the window closes.
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "runs"), "run-*.json"));
            using (Window w = Fake())
            {
                Assert.Contains("Quick test", Window.Says(w.Card<ItemsCard>("Your tests")));
                w.Click("History");
                Assert.Equal("1 test", w.Card<ItemsCard>("All tests").TitleNote);
            }
            // Exporting from the same data folder after the run must exit with code 0.
            Assert.Equal(0, CommandLineTests.Main("--export", Path.Combine(dir, "out"), "--data-dir", dir));
        }

        [Fact]
        public void TheDemoTestPausesOnTheChargerResumesFinishesAndAborts()
        {
            // The demo mode uses no data folder and offers a simulated charger button to exercise
            // pausing.
            using (Window w = new Window("--demo"))
            {
                w.Click("Start demo test");
                w.Click("Plug in charger (simulated)");
                w.Pump(() => w.Card<LiveCard>("Test paused") != null);
                w.Click("Resume");
                // After resuming, the test waits for at least three samples before it stops the
                // run.
                w.Pump(() => w.Card<LiveCard>("Test running") != null && w.Field<TestEngine>("engine").Run.Samples.Count >= 3);
                w.Click("Stop and see the result");
                w.Pump(() => w.Card<ScoreCard>() != null);
                Assert.Equal("Stopped by you", w.Field<TestRun>("shownRun").EndReason);

                w.Click("New test");
                w.Click("Start demo test");
                w.Click("Plug in charger (simulated)");
                w.Pump(() => w.Button("Finish now") != null);
                // The answer is queued before the click, because Finish now asks for confirmation.
                w.WillAnswer("Yes");
                w.Click("Finish now");
                w.Pump(() => w.Card<ScoreCard>() != null);

                w.Click("New test");
                w.Click("Start demo test");
                w.WillAnswer("Yes");
                w.Click("Abort");
                w.Pump(() => w.Card<ItemsCard>("Your tests") != null);
                Assert.True(w.Answered);
                // After the abort the window goes back home and the engine is idle again.
                Assert.Equal(EngineState.Idle, w.Field<TestEngine>("engine").State);
                Assert.Equal("5 tests", w.Card<ItemsCard>("Your tests").TitleNote);
            }
        }

        [Fact]
        public void ARunLeftInProgressIsSettledAndOpensFromHome()
        {
            TestRun run = Demo.History()[0];
            // The run is saved in progress, with start and end times in the past, so the next
            // window finds it as unfinished.
            run.Started = DateTime.Now.AddHours(-3);
            run.Ended = DateTime.Now.AddHours(-1);
            run.Id = "left";
            new RunStore(dir, false).Save(run, true);
            using (Window w = Fake())
            {
                Assert.Contains("didn't finish", Window.Says(w.Card<NoticeCard>()));
                w.Click("Open it");
                Assert.NotNull(w.Card<ScoreCard>());
                Assert.Equal("left", w.Field<TestRun>("shownRun").Id);
            }
            // Opening the run settles it on disk, so a new store no longer loads it as
            // interrupted.
            Assert.False(new RunStore(dir, false).LoadAll().Single().Interrupted);
        }

        [Fact]
        public void EachTestOnTheSimulatedBatteryDrainsAndAnAbortedOneLeavesNoRun()
        {
            string runs = Path.Combine(dir, "runs");
            using (Window w = Fake("--sim-speed", "600", "--length", "quick"))
            {
                w.Click("Start test");
                w.Pump(() => w.Card<ScoreCard>() != null, 60000);
                w.Click("New test");
                w.Choose("2. Choose how long", "Full rundown");
                w.Click("Start test");
                // A second file appears as soon as the full test starts, because the run in
                // progress is written at once.
                w.Pump(() => Directory.GetFiles(runs).Length == 2);
                AssertDrains(w.Field<TestEngine>("engine").Run);

                w.WillAnswer("Yes");
                w.Click("Abort");
                Assert.True(w.Answered);
                // Aborting removes the file of the run in progress and leaves only the finished
                // quick run.
                Assert.Single(Directory.GetFiles(runs));
                w.Click("Start test");
                // After a restart, the test waits for two samples so AssertDrains has both indexes
                // to compare.
                w.Pump(() => w.Field<TestEngine>("engine").Run.Samples.Count >= 2);
                AssertDrains(w.Field<TestEngine>("engine").Run);
            }
        }

        private static void AssertDrains(TestRun run)
        {
            // This needs at least two samples and checks only that remaining energy fell between
            // the first two.
            Assert.True(run.Samples[1].RemainingMWh < run.Samples[0].RemainingMWh, "the battery stood still");
        }

        [Fact]
        public void ClosingTheWindowAbortsASimulatedTestWithoutAskingAndKeepsNoRun()
        {
            // The window is not in a using block, because it must be closed, checked and disposed
            // before the run files are counted.
            Window w = Fake("--sim-speed", "600", "--length", "full");
            w.Click("Start test");
            TestEngine engine = w.Field<TestEngine>("engine");
            w.Pump(() => Directory.Exists(Path.Combine(dir, "runs")) && Directory.GetFiles(Path.Combine(dir, "runs")).Length == 1);
            w.Form.Close();
            Assert.True(w.Form.IsDisposed || !w.Form.Visible);
            Assert.Equal(EngineState.Idle, engine.State);
            // Closing during a simulated test asks no question at all.
            Assert.Empty(w.Asked);
            w.Dispose();
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "runs")));
            using (w = Fake())
            {
                Assert.DoesNotContain("didn't finish", Window.Says(w.Card<NoticeCard>()));
                // The reopened window shows no unfinished-run notice and has no runs loaded.
                Assert.Empty(w.Field<List<TestRun>>("runs"));
            }
        }
    }
}
