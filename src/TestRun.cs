/*
 * Stores one battery test as a run header plus a list of readings, and converts both to and from
 * the loosely typed values used by the Json helpers. Each Sample is written as a positional array
 * whose order is given in the run's sampleFormat string. TestRun.FromJson rebuilds a run and fills
 * missing fields with defaults. It drops readings that cannot be read and rejects the whole run
 * only when the start time is unreadable. A run saved while still in progress comes back marked
 * Interrupted, with an end reason built from its last reading on battery.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.LifeTest
{
    /// <summary>One reading. Energy, power and voltage are in raw units.</summary>
    internal sealed class Sample
    {
        public double T { get; set; }                 // seconds since the test began
        public double Percent { get; set; }
        /// <summary>
        /// The remaining nullable readings stay null when that value was not available; they are
        /// written as JSON null.
        /// </summary>
        public long? RemainingMWh { get; set; }
        public long? DrawMW { get; set; }
        public long? VoltageMV { get; set; }
        public double? Cpu { get; set; }
        public int? Brightness { get; set; }
        public bool Ac { get; set; }
        /// <summary>
        /// Written as the ninth array entry; FromJson reads a missing or unreadable value as 0.
        /// </summary>
        public int Segment { get; set; }
        public int? WindowsSecondsLeft { get; set; }

        /// <summary>
        /// Position matters: FromJson reads these entries back by index, so the order must match
        /// sampleFormat in TestRun.ToJson. T, Percent and Cpu are rounded to one decimal, and Ac is
        /// stored as 1 or 0.
        /// </summary>
        public object ToJson()
        {
            return new object[]
            {
                Math.Round(T, 1),
                Math.Round(Percent, 1),
                RemainingMWh,
                DrawMW,
                VoltageMV,
                Cpu.HasValue ? (object)Math.Round(Cpu.Value, 1) : null,
                Brightness,
                Ac ? 1 : 0,
                Segment,
                WindowsSecondsLeft
            };
        }

        /// <summary>
        /// Accepts an object array or an ArrayList. At least nine entries are required, so arrays
        /// written without the tenth entry still load. A reading whose time or percent cannot be
        /// read gives null, and the caller skips it.
        /// </summary>
        public static Sample FromJson(object o)
        {
            object[] a = o as object[];
            if (a == null && o is System.Collections.ArrayList) a = ((System.Collections.ArrayList)o).ToArray();
            if (a == null || a.Length < 9) return null;
            Sample s = new Sample();
            double? t = D(a[0]), p = D(a[1]);
            if (!t.HasValue || !p.HasValue) return null;
            s.T = t.Value;
            s.Percent = p.Value;
            s.RemainingMWh = L(a[2]);
            s.DrawMW = L(a[3]);
            s.VoltageMV = L(a[4]);
            s.Cpu = D(a[5]);
            long? br = L(a[6]);
            if (br.HasValue) s.Brightness = (int)br.Value;
            // Any non-zero number means mains power; a null or unreadable entry means battery.
            s.Ac = (L(a[7]) ?? 0L) != 0L;
            s.Segment = (int)(L(a[8]) ?? 0L);
            if (a.Length > 9)
            {
                long? ws = L(a[9]);
                if (ws.HasValue) s.WindowsSecondsLeft = (int)ws.Value;
            }
            return s;
        }

        /// <summary>
        /// Converts with the invariant culture, so both the number 12.5 and the string "12.5" give
        /// 12.5. Format and cast failures become null instead of throwing.
        /// </summary>
        private static double? D(object v)
        {
            if (v == null) return null;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch (FormatException) { return null; }
            catch (InvalidCastException) { return null; }
        }

        /// <summary>
        /// Rounds to the nearest whole number, so 4.6 gives 5. Math.Round sends halves to the even
        /// neighbour, so 2.5 gives 2.
        /// </summary>
        private static long? L(object v)
        {
            double? d = D(v);
            return d.HasValue ? (long)Math.Round(d.Value) : (long?)null;
        }
    }

    /// <summary>One battery-life test, serialised to JSON.</summary>
    internal sealed class TestRun
    {
        /// <summary>
        /// Samples is never null, and a new run starts with the default stop level of 10.
        /// </summary>
        public TestRun() { Samples = new List<Sample>(); StopLevel = LengthInfo.DefaultStop; }

        public string Id { get; set; }
        public DateTime Started { get; set; }
        public DateTime Ended { get; set; }
        public Workload Workload { get; set; }
        public TestLength Length { get; set; }
        public int StopLevel { get; set; }
        public bool Simulated { get; set; }
        public string Label { get; set; }                 // what the user called this run
        public string Laptop { get; set; }
        public int Packs { get; set; }
        public long? DesignMWh { get; set; }
        public long? FullMWh { get; set; }
        public bool RelativeOnly { get; set; }
        public string PlanName { get; set; }
        public string ModeName { get; set; }
        public bool SaverOnAtStart { get; set; }
        public string EndReason { get; set; }
        public bool Completed { get; set; }               // reached its stop level rather than being ended
        public bool Interrupted { get; set; }             // shutdown / sleep / crash mid-run
        public List<Sample> Samples { get; private set; }

        /// <summary>
        /// Example: Web and Quick give "Web browsing · Quick test".
        /// </summary>
        public string Title { get { return WorkloadInfo.Name(Workload) + " · " + LengthInfo.Name(Length); } }

        /// <summary>
        /// inProgress is passed in rather than stored, so the same run can be saved part-way and
        /// again at the end. Times are written to the second in local clock form with no zone.
        /// Workload and length are written as their Key tokens, which FromJson reads back through
        /// Parse.
        /// </summary>
        public JsonObject ToJson(bool inProgress)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            return new JsonObject
            {
                { "app", AppInfo.ProductName },
                { "version", 1 },
                { "id", Id },
                { "started", Started.ToString("yyyy-MM-dd'T'HH:mm:ss", inv) },
                { "ended", Ended.ToString("yyyy-MM-dd'T'HH:mm:ss", inv) },
                { "workload", WorkloadInfo.Key(Workload) },
                { "length", LengthInfo.Key(Length) },
                { "stopLevel", StopLevel },
                { "simulated", Simulated },
                { "label", Label },
                { "laptop", Laptop },
                { "packs", Packs },
                { "designMWh", DesignMWh },
                { "fullMWh", FullMWh },
                { "relativeOnly", RelativeOnly },
                { "plan", PlanName },
                { "mode", ModeName },
                { "saverAtStart", SaverOnAtStart },
                { "endReason", EndReason },
                { "completed", Completed },
                { "inProgress", inProgress },
                { "sampleFormat", "t,percent,remainingMWh,drawMW,voltageMV,cpu,brightness,ac,segment,windowsSecondsLeft" },
                { "samples", Samples.Select(s => s.ToJson()).ToList() }
            };
        }

        public static TestRun FromJson(object root)
        {
            DateTime started, ended;
            CultureInfo inv = CultureInfo.InvariantCulture;
            // The start time is the only required field; without it the whole run is rejected.
            if (!DateTime.TryParseExact(Json.Str(root, "started") ?? "", "yyyy-MM-dd'T'HH:mm:ss", inv, DateTimeStyles.None, out started)) return null;
            // An unreadable end time falls back to the start time, which gives a run of zero
            // length.
            if (!DateTime.TryParseExact(Json.Str(root, "ended") ?? "", "yyyy-MM-dd'T'HH:mm:ss", inv, DateTimeStyles.None, out ended)) ended = started;

            TestRun r = new TestRun();
            // With no stored id, one is made from the start time in the pattern yyyyMMdd-HHmmss.
            r.Id = Json.Str(root, "id") ?? started.ToString("yyyyMMdd-HHmmss", inv);
            r.Started = started;
            r.Ended = ended;
            r.Workload = WorkloadInfo.Parse(Json.Str(root, "workload"), Workload.Web);
            r.Length = LengthInfo.Parse(Json.Str(root, "length"), TestLength.Full);
            // Missing numbers take defaults (stop level 10, one pack). The casts drop any
            // fraction, so 10.9 gives 10.
            r.StopLevel = (int)(Json.Num(root, "stopLevel") ?? LengthInfo.DefaultStop);
            r.Simulated = Json.Bool(root, "simulated");
            r.Label = Json.Str(root, "label");
            r.Laptop = Json.Str(root, "laptop");
            r.Packs = (int)(Json.Num(root, "packs") ?? 1);
            double? design = Json.Num(root, "designMWh"), full = Json.Num(root, "fullMWh");
            // Capacities are truncated here, whereas sample values are rounded by Sample.L.
            if (design.HasValue) r.DesignMWh = (long)design.Value;
            if (full.HasValue) r.FullMWh = (long)full.Value;
            r.RelativeOnly = Json.Bool(root, "relativeOnly");
            r.PlanName = Json.Str(root, "plan");
            r.ModeName = Json.Str(root, "mode");
            r.SaverOnAtStart = Json.Bool(root, "saverAtStart");
            r.EndReason = Json.Str(root, "endReason");
            r.Completed = Json.Bool(root, "completed");
            // A file that still says inProgress is loaded as a run that did not finish.
            r.Interrupted = Json.Bool(root, "inProgress");
            foreach (object o in Json.Arr(root, "samples"))
            {
                Sample s = Sample.FromJson(o);
                if (s != null) r.Samples.Add(s);
            }
            if (r.Interrupted)
            {
                // Uses the last reading taken on battery. Its percent is rounded to a whole
                // number, so 47.6 gives "Interrupted at 48%"; with no battery reading the text
                // says "the start". Any stored end reason is replaced.
                Sample last = r.Samples.LastOrDefault(s => !s.Ac);
                r.EndReason = "Interrupted at " + (last != null ? Math.Round(last.Percent).ToString("0", inv) + "%" : "the start") + ": the laptop shut down, slept or the app was closed";
            }
            return r;
        }
    }
}
