/*
 * Starts a demo test once for each workload and captures the drawn canvas. Each capture must show
 * varied content and must differ from every earlier workload's capture.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.LifeTest;
using Xunit;

namespace BatteryLifeTest.Tests
{
    public class WorkloadCanvasTests
    {
        [Fact]
        public void EachWorkloadDrawsItsOwnContentOnTheRunningPage()
        {
            var seen = new List<Bitmap>();
            foreach (Workload workload in WorkloadInfo.All)
            {
                using (var w = new Window("--demo", "--workload", WorkloadInfo.Key(workload)))
                {
                    w.Click("Start demo test");
                    WorkloadCanvas canvas = w.Card<WorkloadCard>().Canvas;
                    Assert.Equal(workload, canvas.Kind);
                    // Messages are processed for about 1.2 seconds (60 × 20 ms) so the canvas has
                    // time to draw before capture.
                    for (int i = 0; i < 60; i++) { Application.DoEvents(); Thread.Sleep(20); }
                    Bitmap bmp = Window.Draw(canvas);
                    var colours = new HashSet<Color>();
                    // Every third pixel in both directions is sampled; more than 20 distinct
                    // colours counts as real content.
                    for (int y = 0; y < bmp.Height; y += 3)
                        for (int x = 0; x < bmp.Width; x += 3) colours.Add(bmp.GetPixel(x, y));
                    Assert.True(colours.Count > 20, workload + " draws almost nothing");
                    // Each bitmap is compared with all earlier ones, so any two workloads that
                    // look alike fail.
                    foreach (Bitmap other in seen) Assert.True(CardTests.Differ(bmp, other), workload + " looks like another workload");
                    seen.Add(bmp);
                }
            }
            // The bitmaps are kept until the end for the comparisons and only then disposed.
            foreach (Bitmap b in seen) b.Dispose();
        }
    }
}
