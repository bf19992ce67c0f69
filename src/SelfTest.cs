/*
 * Checks the analysis, the file formats and the test engine against cases whose answers can be
 * worked out by hand, and writes one PASS or FAIL line per check to a text file. Run builds
 * synthetic runs with a fixed draw, capacity and start level, passes them to Analyzer.Analyze and
 * compares the results with hand-computed figures through Check. That helper adds to the static
 * log and counters, which Run resets at the start, so Check works only after Run has set log.
 * Engine tests drive TestEngine with a simulated battery and a fake clock. LoadCheck separately
 * times the CPU work units.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.LifeTest
{
    /// <summary>
    /// Checks the analysis, the run file round trip and the test engine without a
    /// desktop or a battery, and writes the results to a file.
    /// </summary>
    static class SelfTest
    {
        /// <summary>
        /// Invariant culture keeps numbers and dates in the log the same on any locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static StringBuilder log;
        static int failed, passed;

        /// <summary>
        /// Adds one to the pass or fail counter and appends a line; a null detail leaves out the
        /// bracketed part.
        /// </summary>
        static void Check(string name, bool ok, string detail)
        {
            if (ok) passed++; else failed++;
            log.AppendLine((ok ? "PASS " : "FAIL ") + name + (detail != null ? "  [" + detail + "]" : ""));
        }

        /// <summary>
        /// A missing value counts as a miss rather than throwing; for example, 5.02 against 5 with
        /// tolerance 0.03 passes.
        /// </summary>
        static bool Near(double? v, double want, double tol) { return v.HasValue && Math.Abs(v.Value - want) <= tol; }
        /// <summary>
        /// Prints up to three decimals, so 83.3333 becomes "83.333", and prints "null" for a
        /// missing value.
        /// </summary>
        static string F(double? v) { return v.HasValue ? v.Value.ToString("0.###", Inv) : "null"; }

        /// <summary>A run at a constant draw, a reading every 10 s.</summary>
        static TestRun Synthetic(double fullWh, double designWh, double watts, double minutes,
                                 double startPct, bool energy, double? winFactor)
        {
            // With energy false the capacities stay null and RelativeOnly is set, which imitates
            // hardware that reports only a percentage.
            TestRun r = new TestRun { Started = new DateTime(2026, 1, 1, 10, 0, 0), Id = "test",
                Workload = Workload.Web, Length = TestLength.Full,
                FullMWh = energy ? (long?)(fullWh * 1000) : null,
                DesignMWh = energy ? (long?)(designWh * 1000) : null,
                RelativeOnly = !energy };
            // 50 Wh at 100% gives 50000 mWh.
            double remaining = fullWh * startPct / 100 * 1000;       // mWh
            // The extra 0.1 s makes sure the reading at exactly the last second is included
            // despite floating-point steps; 120 minutes gives 721 readings.
            for (double t = 0; t <= minutes * 60 + 0.1; t += 10)
            {
                Sample s = new Sample { T = t };
                // The drain is linear: 10 W over 3600 s removes 10000 mWh.
                double remainingNow = remaining - watts * 1000 * t / 3600;
                // Percentages are rounded to whole points.
                s.Percent = Math.Round(remainingNow / (fullWh * 1000) * 100);
                if (energy)
                {
                    s.RemainingMWh = (long)remainingNow;
                    s.DrawMW = (long)(watts * 1000);
                }
                // The Windows estimate is the true time left times the factor; at t = 0 with 50 Wh
                // and 10 W that is 18000 s, and a factor of 1.2 makes it 21600 s.
                if (winFactor != null && winFactor > 0)
                    s.WindowsSecondsLeft = (int)(remainingNow / (watts * 1000) * 3600 * winFactor.Value);
                s.Brightness = 50;
                r.Samples.Add(s);
            }
            return r;
        }

        public static int Run(string file)
        {
            // Resetting here lets Run be called more than once without carrying over counts.
            log = new StringBuilder();
            failed = passed = 0;
            log.AppendLine(AppInfo.ProductName + " " + AppInfo.Version + " self-test, "
                + DateTime.Now.ToString("s", Inv));

            // An energy counter: 50 Wh at 10 W is 5 h from 100%, health 50/60.
            RunResult e = Analyzer.Analyze(Synthetic(50, 60, 10, 120, 100, true, 1.2));
            // Expected figures: 50 Wh / 10 W = 5 h, 60 Wh / 10 W = 6 h when new, and 50/60 =
            // 83.33% health.
            Check("energy: average draw 10 W", Near(e.AvgW, 10, 0.05), F(e.AvgW) + " W, method " + e.Method);
            Check("energy: method is the energy counter", e.Method == "energy", e.Method);
            Check("energy: 5 h from 100%", Near(e.T100, 5, 0.03), F(e.T100));
            Check("energy: 6 h when new", Near(e.TNew, 6, 0.03), F(e.TNew));
            Check("energy: health 83%", Near(e.Health, 83.33, 0.1), F(e.Health));
            Check("energy: verdict Healthy", e.VerdictWord == "Healthy", e.Verdict);
            // The ratio should equal the winFactor of 1.2 passed to Synthetic.
            Check("energy: Windows 20% optimistic", Near(e.WindowsT100 / e.T100, 1.2, 0.03), F(e.WindowsT100));
            Check("energy: gauge in line", e.GaugeGap != null && Math.Abs(e.GaugeGap.Value) <= 1, F(e.GaugeGap));
            Check("energy: 2 h counted", Near(e.Hours, 2, 0.001), F(e.Hours));
            log.AppendLine("     verdict: " + e.Verdict);

            // A worn battery: half a new one's runtime, replacement suggested.
            RunResult worn = Analyzer.Analyze(Synthetic(25, 50, 8, 150, 100, true, null));
            // 25 Wh / 8 W = 3.125 h against 50 Wh / 8 W = 6.25 h when new, which is 50%; winFactor
            // is null, so there is no Windows estimate.
            Check("worn: 3.125 h from 100%", Near(worn.T100, 3.125, 0.03), F(worn.T100));
            Check("worn: 50% of new", Near(worn.ShareOfNew, 50, 0.5), F(worn.ShareOfNew));
            Check("worn: suggests a replacement", worn.SuggestReplacement && worn.Tone == Kit.Tone.Bad, worn.Verdict);
            Check("worn: no Windows estimate", worn.WindowsT100 == null, null);
            log.AppendLine("     verdict: " + worn.Verdict);

            // Percent-only: 5 W on 50 Wh is 10 h, no health number.
            RunResult relative = Analyzer.Analyze(Synthetic(50, 60, 5, 180, 100, false, null));
            // The wider tolerance allows for percentages rounded to whole points, because there
            // are no energy readings here.
            Check("percent-only: 10 h from 100%", Near(relative.T100, 10, 0.2), F(relative.T100));
            Check("percent-only: no watts, no health", relative.AvgW == null && relative.Health == null, F(relative.AvgW));
            Check("percent-only: method percent", relative.Method == "percent", relative.Method);
            Check("percent-only: verdict without comparison", relative.VerdictWord == "Measured", relative.Verdict);

            // A pause: half an hour on the charger must not be counted.
            TestRun paused = Synthetic(50, 60, 10, 60, 100, true, null);
            TestRun second = Synthetic(50, 60, 10, 60, 90, true, null);
            foreach (Sample s in second.Samples) { s.T += 5400; s.Segment = 1; paused.Samples.Add(s); }
            RunResult p = Analyzer.Analyze(paused);
            Check("pause: 2 h counted", Near(p.Hours, 2, 0.001), F(p.Hours));
            Check("pause: 0.5 h left out", Near(p.PausedHours, 0.5, 0.01), F(p.PausedHours));
            Check("pause: still 10 W", Near(p.AvgW, 10, 0.05), F(p.AvgW));
            Check("pause: one pause", p.Pauses == 1, p.Pauses.ToString(Inv));

            // The gauge warning: Windows 10 points ahead.
            TestRun late = Synthetic(50, 60, 10, 120, 100, true, null);
            // The shown drop is stretched by 1.25: after 120 min the true level is 60% but the
            // shown level is 100 − 40 × 1.25 = 50%, a gap of 10 points.
            foreach (Sample s in late.Samples) s.Percent = Math.Max(0, 100 - (100 - s.Percent) * 1.25);
            RunResult lr = Analyzer.Analyze(late);
            Tone gtone;
            // Only the tone from GaugeNote is checked; the note text is discarded.
            Analyzer.GaugeNote(lr, out gtone);
            Check("gauge: runs ahead by ~10 points", Near(lr.GaugeGap, 10, 1.5) && gtone == Tone.Warn, F(lr.GaugeGap));

            // Round trip through the file format keeps the analysis.
            TestRun r = Synthetic(50, 60, 10, 30, 100, true, 1.1);
            r.Label = "Round trip";
            // The run is saved with inProgress true, which is why the check below expects it to
            // load back marked interrupted.
            string json = Json.Serialize(r.ToJson(true), false);
            TestRun back = TestRun.FromJson(Json.Parse(json));
            Check("json: samples kept", back != null && back.Samples.Count == r.Samples.Count,
                back != null ? back.Samples.Count.ToString(Inv) : "null");
            Check("json: same projection", back != null
                && Near(Analyzer.Analyze(back).T100, Analyzer.Analyze(r).T100.Value, 0.0001), null);
            Check("json: in-progress run marked interrupted", back != null && back.Interrupted
                && back.EndReason.StartsWith("Interrupted", StringComparison.Ordinal), back == null ? null : back.EndReason);
            Check("json: label kept", back != null && back.Label == "Round trip", null);

            // The exporter writes a header and one line per reading.
            string csv = Exporter.Csv(r);
            // Blank lines, such as the one after a trailing newline, are not counted; 30 minutes
            // gives 181 readings, so 182 lines.
            Check("csv: header + one line per reading", Array.FindAll(csv.Split('\n'),
                l => l.Trim().Length > 0).Length == r.Samples.Count + 1, null);

            // The test engine against the simulated battery: 10 W, 50 Wh.
            TestRun quick = Engine(TestLength.Quick, 10, Workload.Web, 0, null);
            // The 20.5-minute bound allows half a minute of slack over 20 minutes.
            Check("engine quick: ends after 20 min or a 10% drop",
                quick.Completed && (Analyzer.Analyze(quick).Hours <= 20.5 / 60
                    || Analyzer.Analyze(quick).PctDrop >= 10), quick.EndReason);
            TestRun standard = Engine(TestLength.Standard, 10, Workload.Video, 0, null);
            // The last reading must be 50% or 49%.
            Check("engine standard: reaches 50%", standard.Completed
                && standard.Samples.Last().Percent <= 50 && standard.Samples.Last().Percent >= 49,
                standard.EndReason);
            TestRun full = Engine(TestLength.Full, 10, Workload.Reading, 0, null);
            Check("engine full: reaches 10%", full.Completed && full.EndReason == "Reached 10%", full.EndReason);

            RunResult fa = Analyzer.Analyze(full);
            // This is the band of average draw the reading workload must land in.
            Check("engine full: projection near the simulated draw",
                fa.AvgW != null && fa.AvgW.Value > 4.3 && fa.AvgW.Value < 5.6, F(fa.AvgW));
            log.AppendLine("     full rundown, reading: " + fa.Verdict + " (" + Analyzer.Hm(fa.Hours)
                + " measured, " + fa.Readings + " readings)");
            TestRun saver = Engine(TestLength.Full, 10, Workload.Web, 20, null);
            // SaverAt of 20 makes the simulator turn battery saver on at 20%; the run must end
            // without being Completed.
            Check("engine: battery saver at 20% ends the test", !saver.Completed
                && saver.EndReason.StartsWith("Battery saver", StringComparison.Ordinal), saver.EndReason);
            TestRun floor = Engine(TestLength.Full, 5, Workload.Heavy, 0, null);
            Check("engine heavy: reaches 5% (the minimum)", floor.Completed
                && floor.Samples.Last().Percent <= 5, floor.EndReason);
            // Asking for a stop level of 2% must be raised to 5%.
            Check("engine: stop level can't go below 5%", Engine(TestLength.Full, 2, Workload.Heavy, 0, null).StopLevel == 5, null);

            // Pause: charger at 30 minutes, idle an hour, same run resumes.
            SimBattery sim = new SimBattery(50, 45, 100, 5);
            SimClock sclock = new SimClock(new DateTime(2026, 1, 1, 9, 0, 0), 1);
            using (TestEngine eng = new TestEngine(null, sim, sclock))
            {
                TestRun done = null;
                // Finished is expected to hand over the run when Finish is called below.
                eng.Finished += rr => done = rr;
                eng.SimulateChargerAt(30);
                eng.Start(Setup(TestLength.Full, 10, Workload.Web), sim.Read(sclock.Now), "Sim", null);
                eng.FastForward(60);                       // through 30 min of battery and the plug-in
                Check("engine: charger pauses the test", eng.State == EngineState.Paused, eng.State.ToString());
                // The count before the idle half hour is compared with the count after it.
                int before = eng.Run.Samples.Count;
                eng.FastForward(30);                       // half an hour idle; nothing records
                Check("engine: no readings recorded while paused", eng.Run.Samples.Count == before, null);
                Check("engine: resume after unplugging", eng.Resume() && eng.State == EngineState.Running, eng.State.ToString());
                eng.FastForward(60);
                RunResult pa = Analyzer.Analyze(eng.Run);
                // 30 min on battery before the charger plus 60 min after resuming is 1.5 h; the 30
                // idle minutes must not be counted.
                Check("engine: pause not counted (about 90 min on battery)",
                    Near(pa.Hours, 1.5, 0.1) && pa.Pauses >= 1, F(pa.Hours) + " h, pauses " + pa.Pauses);
                eng.Finish("Stopped by you", false);
                Check("engine: finish keeps the readings", done != null && done.Samples.Count > 100, null);
            }

            // Power bank rule: a fitted spec, never extrapolated.
            Check("power bank: 7.8 W -> 30 W", Analyzer.PowerBankWatts(7.8) == 30, null);
            Check("power bank: 30.5 W -> 45 W", Analyzer.PowerBankWatts(30.5) == 45, null);
            Check("power bank: 50 W -> 65 W", Analyzer.PowerBankWatts(50) == 65, null);
            Check("power bank: 70 W -> 100 W", Analyzer.PowerBankWatts(70) == 100, null);
            Check("power bank: 120 W -> 140 W, 200 W -> 140 W", Analyzer.PowerBankWatts(120) == 140 && Analyzer.PowerBankWatts(200) == 140, null);
            Check("power bank: unknown draw -> 65 W", Analyzer.PowerBankWatts(null) == 65, null);
            // 30 Wh / 20 W = 1.5 h with 30/36 = 83% health.
            Check("power bank: primary for 1.5 h with 83% health", Analyzer.PowerBankFirst(Analyzer.Analyze(Synthetic(30, 36, 20, 60, 100, true, null))), null);
            Check("power bank: not primary for a worn battery", !Analyzer.PowerBankFirst(worn), null);
            Check("power bank: not primary for 5 h", !Analyzer.PowerBankFirst(e), null);
            Check("power bank: not primary without health", !Analyzer.PowerBankFirst(relative), null);

            // Each demo run is logged with its verdict; the checks below rely on the oldest
            // battery being first and the newest last.
            List<TestRun> demo = Demo.History();
            foreach (TestRun dr in demo)
            {
                RunResult da = Analyzer.Analyze(dr);
                log.AppendLine("     demo " + dr.Started.ToString("yyyy-MM-dd", Inv) + " " + dr.Title + ": "
                    + da.Verdict + " [" + Analyzer.W(da.AvgW ?? 0) + ", " + dr.EndReason + "]");
            }
            Check("demo: three runs", demo.Count == 3, null);
            Check("demo: old battery suggests a replacement", Analyzer.Analyze(demo[0]).SuggestReplacement, null);
            Check("demo: new battery is healthy", Analyzer.Analyze(demo[2]).Tone == Tone.Good, null);

            log.AppendLine();
            log.AppendLine(passed + " passed, " + failed + " failed");
            // UTF-8 without a byte-order mark.
            File.WriteAllText(file, log.ToString(), new UTF8Encoding(false));
            // Any failed check gives exit code 2; otherwise it returns 0.
            return failed == 0 ? 0 : 2;
        }

        static TestSetup Setup(TestLength l, int stop, Workload w)
        {
            return new TestSetup { Length = l, StopLevel = stop, Workload = w };
        }

        /// <summary>Runs a whole test against the simulated battery on a fake clock — all in memory.</summary>
        static TestRun Engine(TestLength l, int stop, Workload w, int saverAt, double? acAt, double startPct = 100)
        {
            // The simulator starts at startPct, and SaverAt of 0 is what the callers pass when
            // they want no battery saver.
            SimBattery sim = new SimBattery(50, 45, startPct, 3);
            sim.SaverAt = saverAt;
            SimClock clock = new SimClock(new DateTime(2026, 1, 1, 9, 0, 0), 1);
            using (TestEngine eng = new TestEngine(null, sim, clock))
            {
                TestRun done = null;
                eng.Finished += rr => done = rr;
                if (acAt != null) eng.SimulateChargerAt(acAt.Value);
                eng.Start(Setup(l, stop, w), sim.Read(clock.Now), "Sim", null);
                // Stops once the engine leaves Running, or after 300 steps so a test that never
                // ends cannot loop forever.
                for (int i = 0; i < 300 && eng.State == EngineState.Running; i++) eng.FastForward(10);
                // If Finished never fired, for example after the step limit or a pause, the
                // engine's current run is returned.
                return done ?? eng.Run;
            }
        }

        /// <summary>
        /// Times the workload work units on this machine and writes the results to a file.
        /// </summary>
        public static int LoadCheck(string file)
        {
            // A local log, so LoadCheck leaves Run's static log and counters untouched.
            StringBuilder log = new StringBuilder();
            log.AppendLine("Workload work units on this PC ("
                + Environment.ProcessorCount + " logical processors), single thread:");
            // The seed is passed by reference and shared across all work units.
            uint seed = 1;

            Stopwatch sw = Stopwatch.StartNew();
            CpuWork.PageLoad(LoadGenerator.PageLoadUnits, ref seed);
            double perThread = sw.Elapsed.TotalMilliseconds;
            log.AppendLine("  web page load: " + perThread.ToString("0", Inv) + " ms per thread (2 threads every 20 s)");

            sw.Restart();
            double[] field = new double[64 * 40];
            CpuWork.Recalc(field, 64, 40, LoadGenerator.RecalcPasses, ref seed);
            double recalc = sw.Elapsed.TotalMilliseconds;
            log.AppendLine("  office recalculation: " + recalc.ToString("0", Inv) + " ms (every 15 s)");

            sw.Restart();
            for (int i = 0; i < 30; i++) CpuWork.Idct(LoadGenerator.BlocksPerFrame, ref seed);
            // The time is averaged over 30 frames.
            double frame = sw.Elapsed.TotalMilliseconds / 30;
            // At 30 fps a core has 1000 ms per second, so ms per frame × 30 / 1000 × 100 = ms × 3;
            // 2 ms per frame is 6% of one core.
            log.AppendLine("  video decode: " + frame.ToString("0.00", Inv) + " ms per frame -> "
                + (frame * 30 / 10).ToString("0.0", Inv) + "% of one core at 30 fps");

            sw.Restart();
            int units = 0;
            // Spins for about 200 ms, counting units; the rate is units × 1000 / elapsed ms.
            while (sw.ElapsedMilliseconds < 200) { CpuWork.Spin(200, ref seed); units++; }
            log.AppendLine("  heavy: " + (units * 1000.0 / sw.Elapsed.TotalMilliseconds).ToString("0", Inv)
                + " work units per second per thread (not run on all cores here)");

            File.WriteAllText(file, log.ToString(), new UTF8Encoding(false));
            return 0;
        }
    }
}
