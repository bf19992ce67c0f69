/*
 * Turns a finished battery test run into three exportable forms: a file name stem, a CSV of every
 * sample, and a plain-text report. Text builds its header from the run, then appends the
 * label/value pairs produced by Facts and the notes from Analyzer, so Facts is the one place the
 * report's figures are listed. Numbers and dates go through the invariant culture so output does
 * not change with the system locale. Missing optional values become empty CSV cells, fallback
 * wording or omitted report lines, never a printed zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.LifeTest
{
    internal static class Exporter
    {
        /// <summary>
        /// Keeps '.' as the decimal separator; a locale that uses ',' would split numeric values
        /// across CSV columns.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Stem without extension: the fixed prefix, the start time down to the minute with no
        /// colons, and the workload key, joined by hyphens.
        /// </summary>
        public static string FileBase(TestRun r)
        {
            return "battery-life-test-" + r.Started.ToString("yyyy-MM-dd-HHmm", Inv) + "-" + WorkloadInfo.Key(r.Workload);
        }

        /// <summary>Every reading of the run, so the full curve can be looked at later.</summary>
        public static string Csv(TestRun r)
        {
            var sb = new StringBuilder();
            sb.AppendLine("time,elapsed_s,percent,remaining_mwh,draw_mw,voltage_mv,cpu_percent,brightness_percent,on_charger,segment,windows_estimate_s");
            // T is seconds since the run started, so sorting on it puts rows in time order however
            // the samples were stored; the first column is Started plus T.
            foreach (var s in r.Samples.OrderBy(x => x.T))
            {
                // Field order must match the header line above; an absent optional reading still
                // writes its comma, so later columns stay aligned. "0.#" keeps at most one
                // decimal, e.g. 57.34 becomes 57.3 and 57.0 becomes 57.
                sb.Append(r.Started.AddSeconds(s.T).ToString("yyyy-MM-dd HH:mm:ss", Inv)).Append(',')
                  .Append(s.T.ToString("0", Inv)).Append(',')
                  .Append(s.Percent.ToString("0.#", Inv)).Append(',')
                  .Append(N(s.RemainingMWh)).Append(',')
                  .Append(N(s.DrawMW)).Append(',')
                  .Append(N(s.VoltageMV)).Append(',')
                  .Append(s.Cpu.HasValue ? s.Cpu.Value.ToString("0.#", Inv) : "").Append(',')
                  .Append(s.Brightness.HasValue ? s.Brightness.Value.ToString(Inv) : "").Append(',')
                  .Append(s.Ac ? "1" : "0").Append(',')
                  .Append(s.Segment.ToString(Inv)).Append(',')
                  .Append(s.WindowsSecondsLeft.HasValue ? s.WindowsSecondsLeft.Value.ToString(Inv) : "")
                  .AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Blank instead of 0 for a missing reading, so a gap is not mistaken for a real zero.
        /// </summary>
        static string N(long? v)
        {
            return v.HasValue ? v.Value.ToString(Inv) : "";
        }

        public static string Text(RunResult res)
        {
            var r = res.Run;
            var sb = new StringBuilder();
            sb.AppendLine("Battery life test result");
            sb.AppendLine("========================");
            sb.AppendLine("Date: " + r.Started.ToString("yyyy-MM-dd HH:mm", Inv));
            if (!string.IsNullOrEmpty(r.Laptop)) sb.AppendLine("Laptop: " + r.Laptop);
            if (!string.IsNullOrEmpty(r.Label)) sb.AppendLine("Label: " + r.Label);
            sb.AppendLine("Workload: " + WorkloadInfo.Name(r.Workload) + " (simulated by the app)");
            sb.AppendLine("Test: " + LengthInfo.Short(r.Length, r.StopLevel) + (r.Simulated ? " — DEMO, simulated battery" : ""));
            sb.AppendLine();
            sb.AppendLine("Result: " + res.Verdict);
            sb.AppendLine();
            // Each pair becomes one "label: value" line, in the order Facts builds them.
            foreach (var kv in Facts(res)) sb.AppendLine(kv.Key + ": " + kv.Value);
            sb.AppendLine();

            // Only the note text is used here, so each Tone output is discarded; a null note means
            // there is nothing to say and its line is skipped.
            Tone _;
            var drawNote = Analyzer.DrawNote(res, out _);
            var windowsNote = Analyzer.WindowsNote(res, out _);
            var gaugeNote = Analyzer.GaugeNote(res, out _);
            if (drawNote != null) sb.AppendLine("Power draw: " + drawNote);
            if (windowsNote != null) sb.AppendLine("Windows' estimate: " + windowsNote);
            if (gaugeNote != null) sb.AppendLine("% gauge: " + gaugeNote);
            sb.AppendLine("Confidence: " + Analyzer.ConfidenceText(res));

            sb.AppendLine();
            sb.AppendLine("The workload is synthetic and drawn by the app itself (offline). Projections assume the same average power draw");
            sb.AppendLine("from 100% to empty; Windows usually hibernates a few percent before empty.");
            sb.AppendLine("Made with " + AppInfo.ProductName + " " + AppInfo.Version + ", a free tool from lanmelio.com");
            return sb.ToString();
        }

        /// <summary>
        /// The first five rows always appear, with fallback wording when a value is missing; later
        /// rows are added only when their value exists. The health row reads FullWh and DesignWh
        /// whenever Health has a value, so those are expected to be set together.
        /// </summary>
        public static List<KeyValuePair<string, string>> Facts(RunResult res)
        {
            var r = res.Run;
            var f = new List<KeyValuePair<string, string>>();
            Action<string, string> add = (k, v) => f.Add(new KeyValuePair<string, string>(k, v));
            add("Projected from 100%", res.T100.HasValue ? Analyzer.Hm(res.T100.Value) : "not enough data");
            add("When new (design capacity)", res.TNew.HasValue ? Analyzer.Hm(res.TNew.Value) : "not reported");
            add("Average power draw", res.AvgW.HasValue ? Analyzer.W(res.AvgW.Value) : "not reported");
            add("Battery health", res.Health.HasValue ? Analyzer.Pct(res.Health.Value) + " (" + Analyzer.Wh(res.FullWh.Value) + " of " + Analyzer.Wh(res.DesignWh.Value) + ")" : "not reported");
            add("Measured", Analyzer.Hm(res.Hours) + ", " + Analyzer.Pct(res.StartPct) + " → " + Analyzer.Pct(res.EndPct));
            if (res.EnergyWh.HasValue) add("Energy used", Analyzer.Wh(res.EnergyWh.Value));
            add("How the draw was measured", Analyzer.MethodText(res));
            if (res.WindowsT100.HasValue) add("Windows' estimate from 100%", Analyzer.Hm(res.WindowsT100.Value));
            if (res.PeakW.HasValue) add("Highest reading", Analyzer.W(res.PeakW.Value));
            if (res.AvgCpu.HasValue) add("Average CPU use", Analyzer.Pct(res.AvgCpu.Value));
            // Equal bounds show one value, e.g. 60 and 60 give "60%"; 40 and 60 give "40–60%
            // (changed)".
            if (res.BrightnessMin.HasValue) add("Screen brightness", res.BrightnessMin.Value == res.BrightnessMax.Value ? res.BrightnessMin.Value + "%" : res.BrightnessMin.Value + "–" + res.BrightnessMax.Value + "% (changed)");
            // Join drops empty names, so a run with only a plan or only a mode shows it without a
            // stray separator.
            if (!string.IsNullOrEmpty(r.ModeName) || !string.IsNullOrEmpty(r.PlanName)) add("Power plan / mode", Join(" · ", r.PlanName, r.ModeName));
            if (r.Packs > 1) add("Batteries", r.Packs + " (added together)");
            if (res.Pauses > 0) add("Pauses (not counted)", res.Pauses + " · " + Analyzer.Hm(res.PausedHours));
            add("Readings", res.Readings.ToString(Inv));
            // A run with no recorded end reason shows a dash.
            add("Ended", r.EndReason ?? "—");
            return f;
        }

        /// <summary>
        /// Skips null and empty parts, e.g. Join(" · ", null, "Balanced") gives "Balanced"; if
        /// every part is empty it returns null rather than an empty string.
        /// </summary>
        public static string Join(string sep, params string[] parts)
        {
            var s = string.Join(sep, parts.Where(p => !string.IsNullOrEmpty(p)));
            return s.Length > 0 ? s : null;
        }
    }
}
