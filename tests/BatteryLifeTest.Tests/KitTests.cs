/*
 * Exercises the window kit through MainWindow. It covers the home grid's layout before and after a
 * resize, and the header buttons' navigation, link and privacy dialog. It also runs a capture of
 * each view in a separate process. AssertGrid holds the layout rules every home grid must keep, so
 * it runs both at first layout and after the reflow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using LanmeLio.Kit;
using LanmeLio.LifeTest;
using Xunit;

namespace BatteryLifeTest.Tests
{
    /// <summary>The window kit as MainWindow uses it: the header, the card grid and capture runs.</summary>
    public class KitTests : IDisposable
    {
        private readonly string dir = Temp.Dir();

        public void Dispose() { Temp.Delete(dir); }

        /// <summary>
        /// Layout rules: every card lies within the parent's client width and is tall enough for
        /// its content at its current width, and no two cards overlap. There must also be exactly
        /// four stat cards on one row, and the choose-length and start cards must share a top edge.
        /// </summary>
        private static void AssertGrid(Window w)
        {
            List<CardBase> cards = w.Cards();
            // All cards are taken to share the first card's parent, so that parent's client width
            // is the right edge each card must stay inside.
            int right = cards[0].Parent.ClientSize.Width;
            foreach (CardBase c in cards)
            {
                Assert.True(c.Left >= 0 && c.Right <= right, c.Title + " is cut off");
                // MeasureHeight is asked at the card's actual width, so a card that needs more
                // height after narrowing must have been made taller too.
                Assert.True(c.Height >= c.MeasureHeight(c.Width), c.Title + " is lower than it needs");
                foreach (CardBase d in cards)
                    Assert.True(c == d || !c.Bounds.IntersectsWith(d.Bounds), c.Title + " overlaps " + d.Title);
            }
            List<StatCard> stats = cards.OfType<StatCard>().ToList();
            Assert.Equal(4, stats.Count);
            Assert.Single(stats.Select(s => s.Top).Distinct());
            Assert.Equal(w.Card<ChoiceCard>("2. Choose how long").Top, w.Card<ButtonsCard>("3. Start").Top);
        }

        [Fact]
        public void HomeFillsTheGridAndReflowsWhenResized()
        {
            using (var w = new Window("--demo"))
            {
                foreach (string b in new[] { "New test", "History", "Use my battery", "lanmelio.com", "Privacy" })
                    Assert.NotNull(w.Button(b));
                AssertGrid(w);
                int wide = w.Card<StatCard>("Charge now").Width;
                // Pump waits until the stat card has narrowed, so the grid is checked after the
                // reflow the new size causes rather than before it.
                w.Form.ClientSize = new Size(820, 640);
                w.Pump(() => w.Card<StatCard>("Charge now").Width < wide);
                AssertGrid(w);
            }
        }

        [Fact]
        public void TheHeaderButtonsAct()
        {
            using (var w = new Window("--demo"))
            {
                w.Click("History");
                Assert.NotNull(w.Card<ItemsCard>("All tests"));
                w.Click("New test");
                Assert.NotNull(w.Card<ButtonsCard>("3. Start"));
                Assert.Equal("https://lanmelio.com/apps/battery-life-test", Browser.Opened(() => w.Click("lanmelio.com")));
                // The privacy dialog is modal, so its answer is queued before the click; Asked is
                // expected to hold the titles of the dialogs shown.
                w.WillAnswer("OK");
                w.Click("Privacy");
                Assert.Equal(new[] { "LanmeLio Battery Life Test · Privacy" }, w.Asked);
            }
        }

        [Fact]
        public void ACaptureRunSavesEachViewAndExits()
        {
            string exe = typeof(Program).Assembly.Location;
            // Under Mono the test starts the mono launcher with the assembly path as its first
            // argument; elsewhere it starts the executable itself.
            bool mono = Type.GetType("Mono.Runtime") != null;
            foreach (string screen in new[] { "home", "running", "paused", "results", "history", "compare", "nobattery" })
            {
                string args = "--demo --capture \"" + dir + "\" --screen " + screen;
                var psi = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + args : args) { UseShellExecute = false };
                using (Process p = Process.Start(psi))
                {
                    // Each capture must exit by itself with code 0 within a minute, so a view that
                    // hangs fails the test instead of blocking it.
                    Assert.True(p.WaitForExit(60000), screen + " did not exit");
                    Assert.Equal(0, p.ExitCode);
                }
                // All screens write into the same folder, each as its own PNG named after the
                // screen, at least 700 pixels wide.
                using (var image = Image.FromFile(Path.Combine(dir, screen + ".png"))) Assert.True(image.Width >= 700, screen);
            }
        }
    }
}
