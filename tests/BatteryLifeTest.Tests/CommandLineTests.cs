/*
 * Runs the command-line modes in-process by calling Program's non-public static Main through
 * reflection, with the argument array a user would type. Each test then checks the exit code and
 * the files the mode wrote into a per-test temporary folder. Self-test and load-check write a log
 * to the path given after the flag. Export writes a result card image, a CSV and a text report
 * into a folder. Exit code 0 means success; an export with no runs must return 3.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using LanmeLio.LifeTest;
using Xunit;

namespace BatteryLifeTest.Tests
{
    /// <summary>The command-line modes, started through Program.Main as a user starts them.</summary>
    public class CommandLineTests : IDisposable
    {
        private readonly string dir = Temp.Dir();

        public void Dispose() { Temp.Delete(dir); }

        internal static int Main(params string[] args)
        {
            // Main is not public, so it is found by name with NonPublic. Invoke returns the int
            // boxed, hence the cast, and an exception thrown inside Main arrives wrapped in
            // TargetInvocationException.
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            return (int)main.Invoke(null, new object[] { args });
        }

        [Fact]
        public void SelfTestPassesEveryCheck()
        {
            string log = Path.Combine(dir, "out.txt");
            Assert.Equal(0, Main("--selftest", log));
            string[] lines = File.ReadAllLines(log);
            Assert.DoesNotContain(lines, l => l.StartsWith("FAIL", StringComparison.Ordinal));
            // The summary is taken from the last non-blank line, so trailing blank lines in the
            // log don't break the match, and it must report zero failures.
            Assert.Matches(@"^\d+ passed, 0 failed$", lines.Last(l => l.Length > 0));
        }

        [Fact]
        public void LoadCheckWritesTheFourTimings()
        {
            string log = Path.Combine(dir, "load.txt");
            Assert.Equal(0, Main("--load-check", log));
            string text = File.ReadAllText(log);
            // Each of the four workloads must be named somewhere in the log; the timings
            // themselves are not checked, only that all four were written.
            foreach (string unit in new[] { "web page load", "office recalculation", "video decode", "heavy" })
                Assert.Contains(unit, text);
        }

        [Fact]
        public void ExportOfTheDemoWritesCardCsvAndReport()
        {
            string output = Path.Combine(dir, "export");
            Assert.Equal(0, Main("--export", output, "--demo"));
            string png = Directory.GetFiles(output, "*.png").Single();
            using (var image = Image.FromFile(png)) Assert.True(image.Width > 500 && image.Height > 500);
            string csv = Directory.GetFiles(output, "*.csv").Single();
            // The latest demo run, the new battery's, with a header and a line per reading.
            TestRun latest = Demo.History().OrderBy(r => r.Started).Last();
            Assert.Equal(latest.Samples.Count + 1, File.ReadAllLines(csv).Count(l => l.Trim().Length > 0));
            Assert.Contains("New battery", File.ReadAllText(Directory.GetFiles(output, "*.txt").Single()));
        }

        [Fact]
        public void ExportPicksTheRunAndFailsWithoutRuns()
        {
            // An empty data folder has no runs to export, which must give exit code 3 rather than
            // 0.
            Assert.Equal(3, Main("--export", Path.Combine(dir, "none"), "--data-dir", Path.Combine(dir, "empty")));
            // Runs are numbered newest first; an index past the end is the oldest run.
            string output = Path.Combine(dir, "oldest");
            Assert.Equal(0, Main("--export", output, "--demo", "--run", "9"));
            Assert.Contains("Old battery", File.ReadAllText(Directory.GetFiles(output, "*.txt").Single()));
        }
    }
}
