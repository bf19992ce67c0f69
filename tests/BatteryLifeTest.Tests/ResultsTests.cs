/*
 * Drives the results, history and compare views as a user would: clicking buttons, answering the
 * modal dialogs queued with WillAnswer, and reading the shown run from MainWindow's shownRun
 * field. Tests that need stored runs first save demo runs into a temporary folder with RunStore.
 * They then start the window with the fake battery over that folder; the rest use the built-in
 * demo. A second window, or a fresh RunStore, over the same folder checks that changes reached
 * disk. The browser links are checked by the address each click hands over.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LanmeLio.Kit;
using LanmeLio.LifeTest;
using Xunit;

namespace BatteryLifeTest.Tests
{
    /// <summary>Results, history and compare, driven as a user drives them.</summary>
    public class ResultsTests : IDisposable
    {
        private readonly string dir = Temp.Dir();

        public void Dispose() { Temp.Delete(dir); }

        /// <summary>
        /// Builds a handler for a save dialog. It finds the file-name box by its default prefix and
        /// checks the suggested name against the one derived for the run. It then replaces that
        /// name with a full path so the file lands in the test folder.
        /// </summary>
        private static Action<Form> SaveTo(string path, string expectedName)
        {
            return f =>
            {
                // Single throws if no combo box, or more than one, carries the prefix, so a
                // changed dialog layout fails here rather than saving elsewhere.
                ComboBox name = Window.All<ComboBox>(f).Single(c => c.Text.StartsWith("battery-life-test-", StringComparison.Ordinal));
                Assert.Equal(expectedName, name.Text);
                name.Text = path;
            };
        }

        [Fact]
        public void TheResultCardCsvAndTextAreSavedWhereTheDialogPoints()
        {
            using (var w = new Window("--demo"))
            {
                w.OpenRun("Old battery");
                TestRun run = w.Field<TestRun>("shownRun");
                // FileBase gives the stem the save dialogs should suggest; each format adds its
                // own extension to it.
                string name = Exporter.FileBase(run);
                string png = Path.Combine(dir, "card.png"), csv = Path.Combine(dir, "readings.csv"), txt = Path.Combine(dir, "report.txt");

                // Each answer is queued just before the click that opens its modal dialog, because
                // the dialog waits for the answer before the click returns.
                w.WillAnswer("Save", SaveTo(png, name + ".png"));
                w.Click("Save result card");
                w.WillAnswer("Save", SaveTo(csv, name + ".csv"));
                w.Click("Export CSV");
                w.WillAnswer("Save", SaveTo(txt, name + ".txt"));
                w.Click("Save as text");

                Assert.True(w.Answered);
                using (var image = Image.FromFile(png)) Assert.True(image.Width > 500);
                // The CSV holds the header plus one line per sample; the text report names the
                // run's label.
                Assert.Equal(run.Samples.Count + 1, File.ReadAllLines(csv).Count(l => l.Length > 0));
                Assert.Contains("Label: Old battery", File.ReadAllText(txt));
            }
        }

        [Fact]
        public void RenameIsKeptAfterARestartAndDeleteGoesToHistoryThenHome()
        {
            var store = new RunStore(dir, false);
            store.Save(Demo.History()[0], false);
            store.Save(Demo.History()[1], false);
            using (var w = new Window("--fake-battery", "--data-dir", dir))
            {
                w.OpenRun("Old battery");
                // Spaces around the new name are typed on purpose; the label must come back
                // trimmed.
                w.WillAnswer("Save", f => Window.All<TextBox>(f).Single().Text = "  Spare battery ");
                w.Click("Rename");
                Assert.Equal("Spare battery", w.Field<TestRun>("shownRun").Label);
            }
            // A new RunStore reads the folder from disk, so this checks the rename was written,
            // not just held by the closed window.
            Assert.Contains("Spare battery", new RunStore(dir, false).LoadAll().Select(r => r.Label));
            using (var w = new Window("--fake-battery", "--data-dir", dir))
            {
                w.Click("Open", w.Card<ItemsCard>("Your tests"));
                // Saving an empty name must clear the label to null rather than store an empty
                // string.
                w.WillAnswer("Save", f => Window.All<TextBox>(f).Single().Text = "");
                w.Click("Rename");
                Assert.Null(w.Field<TestRun>("shownRun").Label);

                // With two runs saved, the first delete leaves one file and lands on the full
                // history list; the second empties the runs folder and, with nothing left to list,
                // lands back on home.
                w.WillAnswer("Yes");
                w.Click("Delete");
                Assert.NotNull(w.Card<ItemsCard>("All tests"));
                Assert.Single(Directory.GetFiles(Path.Combine(dir, "runs")));
                w.Click("Open", w.Card<ItemsCard>("All tests"));
                w.WillAnswer("Yes");
                w.Click("Delete");
                Assert.NotNull(w.Card<ItemsCard>("Your tests"));
                Assert.Empty(Directory.GetFiles(Path.Combine(dir, "runs")));
            }
        }

        [Fact]
        public void CompareWithListsTheOtherRunsAndOpensTheComparison()
        {
            using (var w = new Window("--demo"))
            {
                w.OpenRun("New battery");
                w.Click("Compare with…");
                // The menu lists every run but the one shown; the demo history has three runs, so
                // it offers two.
                ContextMenuStrip menu = w.Menu();
                Assert.Equal(2, menu.Items.Count);
                menu.Items.Cast<ToolStripItem>().Single(i => i.Text.Contains("Old battery")).PerformClick();
                // PerformClick raises the item's handler; DoEvents then runs any queued messages
                // before the compare card is read.
                Application.DoEvents();
                Assert.Equal("Old battery vs New battery", w.Card<CompareCard>().TitleNote);
            }
        }

        [Fact]
        public void TheResultLinksHandTheirAddressesToTheBrowser()
        {
            using (var w = new Window("--demo"))
            {
                w.OpenRun("Old battery");
                // Browser.Opened runs the click and returns the address handed to the browser; the
                // battery search link must carry the run's maker and capacity in watt-hours.
                string battery = Browser.Opened(() => w.Click("Find a battery"));
                Assert.StartsWith("https://lanmelio.com/go/battery?", battery);
                Assert.Contains("maker=HP", battery);
                Assert.Contains("wh=50", battery);
                Assert.Equal("https://lanmelio.com/apps/battery-calibration-assistant", Browser.Opened(() => w.Click("Calibration help")));
                Assert.StartsWith("https://lanmelio.com/go/battery?", Browser.Opened(() => w.Click("Find a replacement battery")));
                Assert.Equal("https://lanmelio.com/go/guide?topic=battery-life-test", Browser.Opened(() => w.Click("Battery life guide")));
                Assert.Equal("https://lanmelio.com/go/power-bank?watts=30", Browser.Opened(() => w.Click("See USB-C power banks")));
                Assert.Equal("https://lanmelio.com/battery-analyzer", Browser.Opened(() => w.Click("Open", w.Card<ToolsCard>())));
            }
        }

        [Fact]
        public void HistoryListsTheRunsAndOpensComparisonsResultsAndHome()
        {
            using (var w = new Window("--demo"))
            {
                w.Click("History");
                string list = Window.Says(w.Card<ItemsCard>("All tests"));
                // Each history line is expected to show the health verdict with the percentage of
                // new capacity, and projected runtimes.
                Assert.Contains("Replace soon · 54% of new", list);
                Assert.Contains("Projected", list);
                // Both comparison shortcuts pick the same pair in the demo data and put the older
                // run first.
                w.Click("Latest web browsing vs the one before");
                Assert.Equal("Old battery vs New battery", w.Card<CompareCard>().TitleNote);
                w.Click("History");
                w.Click("Oldest vs newest");
                Assert.Equal("Old battery vs New battery", w.Card<CompareCard>().TitleNote);
                w.Click("History");
                // The first Open in the full list opens the newest run.
                w.Click("Open", w.Card<ItemsCard>("All tests"));
                Assert.Equal("New battery", w.Field<TestRun>("shownRun").Label);
                w.Click("History");
                w.Click("New test");
                Assert.NotNull(w.Card<ButtonsCard>("3. Start"));
            }
        }

        [Fact]
        public void CompareShowsBothRunsSwapsAndOpensEither()
        {
            using (var w = new Window("--demo", "--screen", "compare"))
            {
                Assert.Contains("New battery lasts", Window.Says(w.Card<CompareCard>()));
                string pct = Window.Says(w.Card<ChartCard>("Battery % over time"));
                Assert.Contains("Old battery", pct);
                Assert.Contains("New battery", pct);
                // Swap reverses the pair, which the title shows in the new order.
                w.Click("Swap");
                Assert.Equal("New battery vs Old battery", w.Card<CompareCard>().TitleNote);
                w.Click("Open Old battery");
                Assert.Equal("Old battery", w.Field<TestRun>("shownRun").Label);
                w.Click("History");
                w.Click("Oldest vs newest");
                // Passing the More card makes the click hit its History button rather than the
                // header's.
                w.Click("History", w.Card<ButtonsCard>("More"));
                Assert.NotNull(w.Card<ItemsCard>("All tests"));
            }
            // A run with unknown full capacity must still compare, and the verdict sentence must
            // still be written.
            TestRun unknownCapacity = Demo.History()[0];
            unknownCapacity.FullMWh = null;
            var store = new RunStore(dir, false);
            store.Save(unknownCapacity, false);
            store.Save(Demo.History()[2], false);
            using (var w = new Window("--fake-battery", "--data-dir", dir, "--screen", "compare"))
            {
                Assert.Contains("New battery lasts", Window.Says(w.Card<CompareCard>()));
            }
        }

        [Fact]
        public void TheNoBatteryPageExplainsAndSwitchesToTheDemo()
        {
            using (var w = new Window("--fake-battery", "--data-dir", dir, "--screen", "nobattery"))
            {
                Assert.Equal("No battery to test on this PC", w.Card<MessageCard>().Title);
                Assert.NotNull(w.Card<ItemsCard>("What the test does on a laptop"));
                Assert.Equal("https://lanmelio.com/go/guide?topic=battery-life-test", Browser.Opened(() => w.Click("Battery life guide", w.Card<MessageCard>())));
                // Show demo on the message card switches to demo data, which the demo notice
                // confirms.
                w.Click("Show demo", w.Card<MessageCard>());
                Assert.StartsWith("Demo —", Window.Says(w.Card<NoticeCard>()));
            }
        }

        [Fact]
        public void TheDemoSwitchGoesBothWaysAndIsOffDuringATest()
        {
            using (var w = new Window("--demo", "--fake-battery", "--data-dir", dir, "--sim-start", "60"))
            {
                w.Click("Use my battery");
                // Leaving the demo completes later, so the test pumps until the test-mode notice
                // appears.
                w.Pump(() => Window.Says(w.Card<NoticeCard>()).StartsWith("Test mode", StringComparison.Ordinal));
                // Poll is non-public, so it is invoked once by reflection to take a live reading
                // while polling is on.
                typeof(MainWindow).GetMethod("Poll", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(w.Form, null);
                w.Click("Show demo");
                // Switching back to the demo must stop polling; the charge then shows the demo's
                // value.
                w.Pump(() => !w.Field<bool>("polling"));
                Assert.StartsWith("Demo —", Window.Says(w.Card<NoticeCard>()));
                Assert.Contains("100", Window.Says(w.Card<StatCard>("Charge now")));
                // Both switches clicked back to back must still end in demo mode, with the demo's
                // three runs loaded and not duplicated.
                w.Button("Use my battery").PerformClick();
                w.Button("Show demo").PerformClick();
                // The wait cursor is held while a switch is under way, so pumping until it drops
                // waits for both switches to finish.
                w.Pump(() => !w.Form.UseWaitCursor);
                Assert.Equal(3, w.Field<List<TestRun>>("runs").Count);
                w.Click("Start demo test");
                // Once a test has started, switching to the real battery is disabled.
                Assert.False(w.Button("Use my battery").Enabled);
            }
        }
    }
}
