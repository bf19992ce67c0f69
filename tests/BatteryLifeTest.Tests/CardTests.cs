/*
 * Checks two card behaviours on a real window built over a temporary data folder. One is the
 * notice card, which shows for a quick run and goes once another run opens. The other is a power
 * chart with no readings, which must still paint its empty text. Each test saves demo runs through
 * RunStore before the window starts, so the window finds them at start-up. Dispose removes the
 * folder after each test.
 */
using System;
using System.Drawing;
using System.Linq;
using LanmeLio.Kit;
using LanmeLio.LifeTest;
using Xunit;

namespace BatteryLifeTest.Tests
{
    /// <summary>Card behaviours the views rest on, as MainWindow fills the cards.</summary>
    public class CardTests : IDisposable
    {
        /// <summary>
        /// A fresh temporary folder per test, since xUnit builds a new class instance for each
        /// test, so runs saved by one test never reach another.
        /// </summary>
        private readonly string dir = Temp.Dir();

        public void Dispose() { Temp.Delete(dir); }

        [Fact]
        public void AResultNoticeShowsWhenSetAndHidesWhenCleared()
        {
            var store = new RunStore(dir, false);
            store.Save(Demo.History()[0], false);
            store.Save(Demo.History()[1], false);
            using (var w = new Window("--fake-battery", "--data-dir", dir))
            {
                // Opened with null rather than a label, the shown run must carry the quick-test
                // notice; opening the old battery's run next must rebuild the cards so the notice
                // is gone.
                w.OpenRun(null);
                Assert.StartsWith("Quick test:", Window.Says(w.Card<NoticeCard>()));
                w.OpenRun("Old battery");
                Assert.NotNull(w.Card<ScoreCard>());
                Assert.Null(w.Card<NoticeCard>());
            }
        }

        [Fact]
        public void APowerChartWithoutReadingsShowsItsEmptyText()
        {
            TestRun run = Demo.History()[0];
            // Clearing both the draw and the remaining energy of every sample leaves the power
            // chart nothing to plot, the case in which it shows its empty text.
            foreach (Sample sample in run.Samples) { sample.DrawMW = null; sample.RemainingMWh = null; }
            new RunStore(dir, false).Save(run, false);
            using (var w = new Window("--fake-battery", "--data-dir", dir))
            {
                w.Click("Open", w.Card<ItemsCard>("Your tests"));
                ChartCard chart = w.Card<ChartCard>("Power draw over time");
                using (Bitmap with = Window.Draw(chart))
                {
                    // The same card is drawn with and without its empty text; if the two bitmaps
                    // match, the text was never painted.
                    chart.EmptyText = null;
                    using (Bitmap without = Window.Draw(chart))
                        Assert.True(Differ(with, without), "the empty text is not drawn");
                }
            }
        }

        internal static bool Differ(Bitmap a, Bitmap b)
        {
            // Only every second pixel on both axes is read, to keep GetPixel calls down; drawn
            // text covers many pixels, so a sampled difference still shows. The loops run over a's
            // size, so b must be at least as large.
            for (int y = 0; y < a.Height; y += 2)
                for (int x = 0; x < a.Width; x += 2)
                    if (a.GetPixel(x, y) != b.GetPixel(x, y)) return true;
            return false;
        }
    }
}
