using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.LifeTest
{
    // The arithmetic. All of it happens here, once per saved run; the kit only shows the
    // numbers. The model is deliberately simple because the battery's gauge only has a
    // resolution of about one percent point.
    //
    // Three ways to get power, best first:
    //   1. energy used between the first and last reading ÷ time        (energy integration)
    //   2. the average of the battery's own "rate" readings             (power sensor)
    //   3. (%_start − %_end) × full-charge capacity ÷ time              (percent only)
    //
    // Runtime then follows from either what a full charge gives at that power, or from how
    // fast the % is actually dropping.
    internal sealed class RunResult
    {
        public TestRun Run { get; set; }

        public int Readings { get; set; }
        public double Hours { get; set; }           // on battery, paused time excluded
        public double PausedHours { get; set; }     // AC power or suspended
        public int Pauses { get; set; }

        public double StartPct { get; set; }
        public double EndPct { get; set; }
        public double PctDrop { get; set; }         // summed over the on-battery stretches

        public double? EnergyWh { get; set; }       // used from the reserve across the run
        public double? AvgW { get; set; }           // average on-battery draw (the headline figure), W

        public string Method { get; set; }          // "energy" | "rate" | "percent"
        public double? RateAvgW { get; set; }
        public double? PeakW { get; set; }

        public double? FullWh { get; set; }         // REAL full-charge capacity, Wh
        public double? DesignWh { get; set; }       // design capacity, Wh
        public double? Health { get; set; }         // full / design, percent

        public double? T100 { get; set; }           // hours from a full charge to empty, at this workload
        public double? TNew { get; set; }           // what that would be on a brand-new battery
        public double? PctPerHour { get; set; }     // observed rundown speed
        public double? WindowsT100 { get; set; }    // Windows' own estimate at this workload; null if unreliable
        public double? GaugeGap { get; set; }       // % drop minus energy used, points
        public double? EnergyPct { get; set; }      // energy used, as a percentage of the full capacity

        public double? AvgCpu { get; set; }
        public int? BrightnessMin { get; set; }
        public int? BrightnessMax { get; set; }

        public Confidence Confidence { get; set; }
        public string Headline { get; set; }        // "5 h 20 min of video playback"
        public string Advice { get; set; }          // one sentence a person can act on
        public string VerdictWord { get; set; }     // "Like new" etc, for colouring
        public Tone Tone { get; set; }
        public double? ShareOfNew { get; set; }     // T100 / TNew, percent
        public bool SuggestReplacement { get; set; }
        public bool Enough { get; set; }            // are there enough readings to say anything

        public string Verdict { get { return Enough ? Headline + " " + Advice : Headline; } }
    }

    internal static class Analyzer
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Common capacities, for the power-bank suggestion on the result.
        public static readonly int[] PowerBankSizes = { 30, 45, 65, 100, 140 };

        public static RunResult Analyze(TestRun run)
        {
            var r = new RunResult { Run = run, Readings = run.Samples.Count };
            // Capacities of zero or below count as missing. Milliwatt-hours become Wh, so 52000
            // becomes 52.0.
            r.FullWh = run.FullMWh == null || run.FullMWh <= 0 ? (double?)null : run.FullMWh.Value / 1000.0;
            r.DesignWh = run.DesignMWh == null || run.DesignMWh <= 0 ? (double?)null : run.DesignMWh.Value / 1000.0;
            // Capped at 130 so a wrong design capacity can't give an absurd health figure; 52 Wh
            // full against 50 Wh design gives 104.
            if (r.FullWh != null && r.DesignWh != null)
                r.Health = Math.Min(130, r.FullWh.Value / r.DesignWh.Value * 100.0);

            // AC readings are dropped and the rest sorted by time, so the first and last entries
            // are the start and end of the time on battery.
            var bat = run.Samples.Where(s => !s.Ac).OrderBy(s => s.T).ToList();
            if (bat.Count > 0)
            {
                r.StartPct = bat[0].Percent;
                r.EndPct = bat[bat.Count - 1].Percent;
            }

            // Only continuous stretches count; a pause in the middle is not time on battery.
            double hours = 0, pct = 0, whOut = 0;
            bool energyOk = true;
            int segments = 0;
            // Each segment adds only its first-to-last span and drop. A segment with a single
            // reading has no span and is skipped, but it still counts towards Pauses.
            foreach (var g in bat.GroupBy(s => s.Segment))
            {
                var seg = g.OrderBy(s => s.T).ToList();
                if (seg.Count < 2) continue;
                segments++;
                Sample a = seg[0], b = seg[seg.Count - 1];
                hours += (b.T - a.T) / 3600.0;
                // Summed per segment, so charging during a pause never cancels a drop. A segment
                // that rose adds a negative amount, and the total is clamped at zero below.
                pct += (a.Percent - b.Percent);
                // One segment without Wh at either end disables energy for the whole run, because
                // a partial sum would understate what was used.
                if (a.RemainingMWh != null && b.RemainingMWh != null)
                    whOut += (a.RemainingMWh.Value - b.RemainingMWh.Value) / 1000.0;
                else
                    energyOk = false;
            }
            r.Hours = hours;
            r.PctDrop = Math.Max(0, pct);
            r.Pauses = Math.Max(0, bat.Select(s => s.Segment).Distinct().Count() - 1);
            // Wall-clock span of all readings, AC included, minus the time on battery. A 3 h span
            // with 2.5 h on battery gives 0.5.
            if (run.Samples.Count > 1)
                r.PausedHours = Math.Max(0, (run.Samples.Max(s => s.T) - run.Samples.Min(s => s.T)) / 3600.0 - hours);

            if (segments > 0)
            {
                // A battery that reports only relative values never gets an energy figure, even
                // when it gives remaining values.
                if (energyOk && !run.RelativeOnly) r.EnergyWh = Math.Max(0, whOut);
            }

            // Average of the battery's own readings (skip the start-up zeros).
            var rates = bat.Where(s => s.DrawMW != null && s.DrawMW.Value > 0.0)
                           .Select(s => s.DrawMW.Value / 1000.0).ToList();
            if (rates.Count > 0)
            {
                r.RateAvgW = rates.Average();
                r.PeakW = rates.Max();
            }
            // CPU load while on battery.
            var cpus = bat.Where(s => s.Cpu != null).Select(s => s.Cpu.Value).ToList();
            if (cpus.Count > 0) r.AvgCpu = cpus.Average();
            var briSeen = bat.Where(s => s.Brightness != null).Select(s => s.Brightness.Value).ToList();
            if (briSeen.Count > 0) { r.BrightnessMin = briSeen.Min(); r.BrightnessMax = briSeen.Max(); }

            // Method. Energy integration needs real Wh, which the battery may not give us.
            if (r.EnergyWh != null && r.EnergyWh.Value >= 0.25 && hours >= 0.05)
            {
                r.AvgW = r.EnergyWh.Value / hours; // Wh per h == W
                r.Method = "energy";
            }
            else if (rates.Count >= 3 && !run.RelativeOnly)
            {
                r.AvgW = r.RateAvgW;
                r.Method = "rate";
            }
            else if (r.FullWh != null && r.PctDrop >= 2 && hours > 0.05)
            {
                // A 20-point drop on a 50 Wh battery over 2 h gives 0.2 × 50 ÷ 2 = 5 W.
                r.AvgW = r.PctDrop / 100.0 * r.FullWh.Value / hours;
                r.Method = "percent";
            }
            else if (r.PctDrop >= 2 && hours > 0.05)
            {
                // AvgW stays null here, and MethodText uses that to pick its wording.
                r.Method = "percent"; // runtime only
            }

            // Rundown in percent per hour (for the full-charge runtime when no power figure exists).
            if (hours > 0.02 && r.PctDrop > 0) r.PctPerHour = r.PctDrop / hours;

            // Runtime now.
            if (r.AvgW != null && r.AvgW.Value > 0.2 && r.FullWh != null)
                r.T100 = r.FullWh.Value / r.AvgW.Value;
            else if (r.PctPerHour != null && r.PctDrop >= 2)
                r.T100 = 100.0 / r.PctPerHour.Value;

            // Runtime on a brand-new battery, for the percentage comparison.
            if (r.AvgW != null && r.AvgW.Value > 0.2 && r.DesignWh != null)
                r.TNew = r.DesignWh.Value / r.AvgW.Value;
            // When both runtimes come from AvgW this reduces to full ÷ design, and unlike Health
            // it isn't capped; 45 ÷ 50 gives 90.
            if (r.T100 != null && r.TNew != null && r.TNew.Value > 0)
                r.ShareOfNew = r.T100.Value / r.TNew.Value * 100.0;

            // Windows' own estimate at this workload, if it looked sane.
            double t0 = bat.Count > 0 ? bat[0].T : 0;
            // Seconds left are scaled up to a full charge: 7200 s at 40% gives 2 h ÷ 0.4 = 5 h.
            // Readings below 5% are skipped because dividing by a small fraction magnifies errors,
            // and so are the first 2 minutes.
            var w = bat.Where(s => s.WindowsSecondsLeft != null && s.WindowsSecondsLeft.Value > 0
                                   && s.Percent >= 5 && s.T - t0 >= 120)
                       .Select(s => s.WindowsSecondsLeft.Value / 3600.0 / (s.Percent / 100.0))
                       .OrderBy(v => v).ToList();
            // Median of the sorted values, so one jump in the estimate can't set it; at least 3
            // values are required.
            if (w.Count >= 3) r.WindowsT100 = w[w.Count / 2];

            // If the % dropped much more than the energy used says, the gauge is ahead of
            // the battery.
            if (r.EnergyWh != null && r.FullWh != null && r.PctDrop >= 8)
            {
                r.EnergyPct = r.EnergyWh.Value / r.FullWh.Value * 100.0;
                r.GaugeGap = r.PctDrop - r.EnergyPct.Value;
            }

            // Confidence is about the length of the run, not about the fit.
            if (r.Method == "percent" && r.PctDrop < 20) r.Confidence = Confidence.Rough;
            else if (run.Length == TestLength.Quick || r.PctDrop < 15 || hours < 0.25) r.Confidence = Confidence.Rough;
            else if (r.PctDrop >= 50) r.Confidence = Confidence.High;
            else r.Confidence = Confidence.Good;

            Judge(r);
            return r;
        }

        private static void Judge(RunResult r)
        {
            string w = WorkloadInfo.Lower(r.Run.Workload);
            // Needs a runtime and at least 0.03 h (about 2 min) on battery.
            r.Enough = r.T100 != null && r.Hours >= 0.03;
            if (!r.Enough)
            {
                r.Headline = "Not enough readings for a result";
                r.Advice = (r.PctDrop < 2)
                    ? "The battery % hardly moved during the test. Let it run longer, at least until the % has dropped a few points."
                    : "The test was too short to measure. Let it run for at least a few minutes.";
                r.VerdictWord = "Too short";
                r.Tone = Tone.Neutral;
                return;
            }

            // T100 is non-null here because Enough requires it.
            r.Headline = Analyzer.Hm(r.T100.Value) + " of " + w + (r.ShareOfNew != null
                ? ": " + Math.Round(r.ShareOfNew.Value).ToString("0", Inv)
                  + "% of what this battery gave when new."
                : " from a full charge.");

            // No new capacity, no percentage: a battery that doesn't report its design
            // capacity still tells us hours, and that has to be a result, not silence.
            if (r.ShareOfNew == null)
            {
                r.VerdictWord = "Measured";
                r.Tone = Tone.Info;
                // With a design capacity present, a missing share means AvgW was null or 0.2 W or
                // less, so the runtime came from the % drop.
                r.Advice = r.DesignWh != null
                    ? "The battery's power readings weren't available, so this is projected from the % drop."
                    : "This battery doesn't report its design capacity, so the result can't be compared with new.";
                return;
            }

            // Bands: 90 and up, 80–90, 65–80, and below 65, which alone sets SuggestReplacement.
            double pct = r.ShareOfNew.Value;
            if (pct >= 90) { r.VerdictWord = "Like new"; r.Tone = Tone.Good;
                r.Advice = "The battery still gives nearly all of its original runtime."; }
            else if (pct >= 80) { r.VerdictWord = "Healthy"; r.Tone = Tone.Good;
                r.Advice = "Normal wear: the battery still gives most of its original runtime."; }
            else if (pct >= 65) { r.VerdictWord = "Worn"; r.Tone = Tone.Warn;
                r.Advice = "Noticeable wear. Plan a replacement once the runtime no longer covers your day."; }
            else { r.VerdictWord = "Replace soon"; r.Tone = Tone.Bad;
                r.Advice = "Consider a replacement."; r.SuggestReplacement = true; }
        }

        // PowerBankWatts rounds the measured draw up to a common power-bank size.
        public static int PowerBankWatts(double? avgW)
        {
            // No usable draw falls back to 65.
            if (avgW == null || double.IsNaN(avgW.Value) || avgW.Value <= 0) return 65;
            // Smallest size that covers the draw: 50 W gives 65. Anything above 140 gets 140.
            foreach (int s in PowerBankSizes) if (s >= avgW.Value) return s;
            return PowerBankSizes[PowerBankSizes.Length - 1];
        }

        // Whether an external battery is the better answer instead of the internal one.
        public static bool PowerBankFirst(RunResult r)
        {
            // A short runtime with a battery at 70% health or more points to the workload rather
            // than wear.
            return r.Enough && r.T100 != null && r.T100.Value < 3
                   && r.Health != null && r.Health.Value >= 70;
        }

        // Draw against the typical range the workload draws on a laptop.
        public static string DrawNote(RunResult r, out Tone tone)
        {
            tone = Tone.Info;
            if (r.AvgW == null) return null;
            Workload wl = r.Run.Workload;
            double lo = WorkloadInfo.TypicalLow(wl), hi = WorkloadInfo.TypicalHigh(wl);
            string band = "about " + N(lo) + "–" + N(hi) + " W";
            string extra = wl == Workload.Video
                ? " The simulated video decodes on the CPU; real players often use the graphics chip and can draw less."
                : "";
            // 10% tolerance either side: with 6–10 W, below 5.4 is lower and up to 11 is typical.
            if (r.AvgW.Value < lo * 0.9) { tone = Tone.Good;
                return "Lower than typical for " + WorkloadInfo.Lower(wl) + " (" + band + " on thin-and-light laptops): an efficient laptop and setup." + extra; }
            if (r.AvgW.Value <= hi * 1.1) { tone = Tone.Good;
                return "Typical for " + WorkloadInfo.Lower(wl) + ": thin-and-light laptops usually draw " + band + "." + extra; }
            tone = Tone.Warn;
            return "Higher than typical for " + WorkloadInfo.Lower(wl) + " (" + band + " on thin-and-light laptops). A bright screen, background apps, a performance power mode or a dedicated graphics chip can raise it; gaming and workstation laptops draw more by design." + extra;
        }

        // Windows' own estimate against the measured results.
        public static string WindowsNote(RunResult r, out Tone tone)
        {
            tone = Tone.Neutral;
            if (r.WindowsT100 == null || r.T100 == null) return null;
            // Windows at 6 h against a measured 5 h gives 1.2, so 20% optimistic. Within ±10%
            // counts as fair.
            double ratio = r.WindowsT100.Value / r.T100.Value;
            string line = "Windows estimated " + Analyzer.Hm(r.WindowsT100.Value)
                          + " from a full charge; the test measured " + Analyzer.Hm(r.T100.Value) + ".";
            if (ratio > 1.1) { tone = Tone.Warn;
                return line + " Windows was " + Math.Round((ratio - 1) * 100).ToString("0", Inv)
                       + "% optimistic: its estimate follows the last few minutes, so it jumps with the load."; }
            if (ratio < 0.9) { tone = Tone.Info;
                return line + " Windows was " + Math.Round((1 - ratio) * 100).ToString("0", Inv) + "% pessimistic."; }
            tone = Tone.Good;
            return line + " That's within 10%: Windows' estimate is fair for this workload.";
        }

        // How far the % being shown has moved away from what the energy used says.
        public static string GaugeNote(RunResult r, out Tone tone)
        {
            tone = Tone.Neutral;
            if (r.GaugeGap == null || r.EnergyPct == null) return null;
            double gap = r.GaugeGap.Value;
            string head = "The % fell " + Math.Round(r.PctDrop).ToString("0", Inv)
                          + " points while the energy used was " + Math.Round(r.EnergyPct.Value).ToString("0", Inv)
                          + "% of a full charge";
            // A gap of 3 points either way counts as in line.
            if (Math.Abs(gap) <= 3) { tone = Tone.Good;
                return head + ": the % gauge is in line with the energy."; }
            if (gap > 0) { tone = Tone.Warn;
                return head + ". The % runs ahead of the energy, so it may hit 0% early. A calibration can make it honest again."; }
            tone = Tone.Info;
            return head + ". The % lags behind the energy and may drop quickly near the end.";
        }

        public static string ConfidenceText(RunResult r)
        {
            switch (r.Confidence)
            {
                case Confidence.High: return "High: measured over a drop of " + Math.Round(r.PctDrop).ToString("0", Inv) + " points.";
                case Confidence.Good: return "Good: measured over a drop of " + Math.Round(r.PctDrop).ToString("0", Inv) + " points. A full rundown gives the firmest number.";
                // Covers Rough, the only value Analyze sets besides High and Good.
                default:
                    if (r.Run.Length != TestLength.Quick)
                        return "Rough: the % only dropped " + Math.Round(r.PctDrop).ToString("0", Inv) + " points. Run longer for a firmer number.";
                    return "Rough: a quick test projects from a short stretch. Run a standard or full test for a firmer number.";
            }
        }

        public static string MethodText(RunResult r)
        {
            switch (r.Method)
            {
                // EnergyWh is non-null here, since the "energy" method is only chosen when it is.
                case "energy": return "Energy used (" + Analyzer.Wh(r.EnergyWh.Value) + ") ÷ time on battery";
                case "rate": return "Average of the battery's own power readings";
                case "percent": return r.AvgW != null ? "% drop × full-charge capacity ÷ time" : "% drop over time (the battery reports no energy values)";
                default: return "Not enough data";
            }
        }

        // Time-series points for the chart, resampled to a fixed number of slots across the
        // run's readings. Each point is percent remaining, drawn Watts (derived from the
        // energy falling between readings when the instantaneous rate is missing or zero;
        // NaN while on AC), and a label. Gaps (stretches the battery never reported) come out
        // as NaN so the chart line breaks instead of interpolating across them.
        // spanSeconds is the span every test of one kind shares: the x axis is absolute time
        // (0:00 to that span), so tests compare point for point. Pass 0 and the span is the
        // run's own length.
        public static void Series(TestRun run, int points, double spanSeconds,
                                  out List<double> pct, out List<double> watts, out List<string> labels)
        {
            pct = new List<double>(); watts = new List<double>(); labels = new List<string>();
            var s = run.Samples.OrderBy(x => x.T).ToList();
            if (s.Count == 0) return;
            double t0 = s[0].T;
            // A span taken from the run is at least 60 s, so very short runs still spread over the
            // axis.
            double span = spanSeconds > 0 ? spanSeconds : Math.Max(60, s[s.Count - 1].T - t0);
            double[] derived = DerivedWatts(s);
            double interval = Interval(s);
            // At least 2 points, so n − 1 is never zero.
            int n = Math.Max(2, points);
            int i = 0;
            for (int k = 0; k < n; k++)
            {
                // t only grows, so i only moves forward and ends on the last reading at or before
                // t.
                double t = t0 + span * k / (n - 1);
                while (i + 1 < s.Count && s[i + 1].T <= t) i++;
                // Past the end of the run, or a gap the battery never reported: break the
                // line rather than invent a value.
                bool past = t > s[s.Count - 1].T + interval * 0.5;
                // The next reading is over 3 intervals away and t is more than one interval past
                // the current one.
                bool gap = i + 1 < s.Count && s[i + 1].T - s[i].T > interval * 3 && t > s[i].T + interval;
                if (past || gap || s[i].T > t + interval) { pct.Add(double.NaN); watts.Add(double.NaN); }
                else { pct.Add(s[i].Percent); watts.Add(s[i].Ac ? double.NaN : derived[i]); }
                labels.Add(Clock(t - t0));
            }
        }

        // Per-sample watt estimate: the battery's own draw when present; otherwise the mean
        // rate of energy drop between straddling valid-Wh samples, spread over the interval.
        private static double[] DerivedWatts(List<Sample> s)
        {
            var d = new double[s.Count];
            for (int k = 0; k < s.Count; k++)
            {
                if (s[k].DrawMW != null && s[k].DrawMW.Value > 0) { d[k] = s[k].DrawMW.Value / 1000.0; continue; }
                d[k] = double.NaN;
                if (s[k].RemainingMWh == null) continue;
                // Widens to valid-Wh neighbours up to 60 s either side, within the same segment
                // only, so a pause never bridges two stretches.
                int prev = k; while (prev > 0 && s[k].T - s[prev - 1].T <= 60 && s[prev - 1].Segment == s[k].Segment && s[prev - 1].RemainingMWh != null) prev--;
                int next = k; while (next + 1 < s.Count && s[next + 1].T - s[k].T <= 60 && s[next + 1].Segment == s[k].Segment && s[next + 1].RemainingMWh != null) next++;
                // Windows under 0.005 h (18 s) stay NaN. A rise clamps to zero. A 0.3 Wh drop over
                // 120 s gives 9 W.
                double dtH = (s[next].T - s[prev].T) / 3600.0;
                if (dtH > 0.005) d[k] = Math.Max(0, (s[prev].RemainingMWh.Value - s[next].RemainingMWh.Value) / 1000.0 / dtH);
            }
            return d;
        }

        // Typical interval between consecutive readings in a run (median), in seconds.
        private static double Interval(List<Sample> s)
        {
            // Fewer than 3 readings assume 15 s.
            if (s.Count < 3) return 15;
            var gaps = new List<double>();
            for (int k = 1; k < s.Count; k++) gaps.Add(s[k].T - s[k - 1].T);
            gaps.Sort();
            // The median ignores single long pauses. The 1 s floor keeps the multiples used in
            // Series above zero.
            return Math.Max(1, gaps[gaps.Count / 2]);
        }

        // ---- text ------------------------------------------------------------

        public static string Hm(double hours)
        {
            if (double.IsNaN(hours) || double.IsInfinity(hours) || hours < 0) return "—";
            // Rounded to whole minutes: 5.33 h gives 320 min, shown as "5 h 20 min". 59.6 min
            // rounds to "1 h 00 min".
            int total = (int)Math.Round(hours * 60);
            if (total < 60) return total + " min";
            // From 100 h up the minutes are dropped.
            if (total >= 60 * 100) return (total / 60) + " h";
            return (total / 60) + " h " + (total % 60).ToString("00", Inv) + " min";
        }

        // Compact forms for axis labels and dial marks, where space is short.
        public static string HmShort(double hours)
        {
            if (double.IsNaN(hours) || double.IsInfinity(hours) || hours < 0) return "—";
            int total = (int)Math.Round(hours * 60);
            if (total < 60) return total + "m";
            if (total >= 60 * 100) return (total / 60) + "h";
            return (total / 60) + "h " + (total % 60).ToString("00", Inv) + "m";
        }

        // Elapsed time as h:mm, for chart labels.
        public static string Clock(double seconds)
        {
            // Negative times show as 0:00; 3690 s gives 62 min, shown as "1:02".
            int total = (int)Math.Round(Math.Max(0, seconds) / 60);
            return (total / 60) + ":" + (total % 60).ToString("00", Inv);
        }

        /// <summary>
        /// One decimal below 100, none from 100 up.
        /// </summary>
        public static string Wh(double wh) { return wh.ToString(wh >= 100 ? "0" : "0.0", Inv) + " Wh"; }
        public static string W(double w) { return w.ToString(w >= 100 ? "0" : "0.0", Inv) + " W"; }
        public static string N(double v) { return v.ToString("0.#", Inv); }
        public static string Pct(double v) { return Math.Round(v).ToString("0", Inv) + "%"; }
    }
}
