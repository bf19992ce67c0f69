using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LanmeLio.LifeTest
{
    sealed class RealClock : IClock
    {
        public DateTime Now { get { return DateTime.Now; } }
        public double Speed { get { return 1; } }
    }

    // A clock that can be run faster than real time, so a six-hour plan can be
    // watched through in minutes. Skip() adds seconds on top of the scaled
    // stopwatch reading.
    sealed class SimClock : IClock
    {
        readonly DateTime origin;
        readonly Stopwatch sw = Stopwatch.StartNew();
        double skipped;

        /// <summary>
        /// Speeds below 1 are raised to 1.
        /// </summary>
        public SimClock(DateTime origin, double speed) { this.origin = origin; Speed = Math.Max(1, speed); }
        public double Speed { get; private set; }
        /// <summary>
        /// Origin plus scaled real time plus skipped seconds. At speed 60, 2 real seconds with 30
        /// skipped gives 150 seconds past origin.
        /// </summary>
        public DateTime Now { get { return origin.AddSeconds(sw.Elapsed.TotalSeconds * Speed + skipped); } }

        public void Skip(double seconds) { skipped += seconds; }
    }

    sealed class TestSetup
    {
        public Workload Workload { get; set; }
        public TestLength Length { get; set; }
        public int StopLevel { get; set; }            // stop level for Full runs
    }

    // The drain loop. Owns the TestRun while active.
    sealed class TestEngine : IDisposable
    {
        public const int RealIntervalSeconds = 10;      // seconds between readings of a real battery
        public const double SimStepSeconds = 15;        // sim: simulated seconds per sample
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        readonly Control owner;
        readonly IBatterySource source;
        readonly IClock clock;
        readonly CpuMeter cpu = new CpuMeter();
        readonly System.Windows.Forms.Timer timer;
        bool reading;
        int failures;
        int segment;
        int sinceSave;
        double? simAcAtMinutes;
        bool simAcDone;
        bool hooked;

        public TestEngine(Control owner, IBatterySource source, IClock clock)
        {
            this.owner = owner;
            this.source = source;
            this.clock = clock;

            timer = new System.Windows.Forms.Timer();
            // The interval is fixed here from the clock's speed at construction. At speed 60 it is
            // 15000 / 60 = 250 ms; at speed 600 it would be 25 ms, so it is held at 50 ms. Real
            // batteries are read every 10000 ms.
            timer.Interval = source.Simulated ? (int)Math.Max(50, SimStepSeconds * 1000 / Math.Max(1, clock.Speed)) : RealIntervalSeconds * 1000;
            timer.Tick += delegate { Tick(); };
        }

        public EngineState State { get; private set; }
        public TestRun Run { get; private set; }
        public BatteryReading Last { get; private set; }
        public string PauseReason { get; private set; }
        public DateTime LastReadingAt { get; private set; }
        public double PausedAtSeconds { get; private set; }

        public event Action Updated;                    // a new sample (or state change) is available
        public event Action<TestRun> Finished;
        public event Action<TestRun> Checkpoint;        // a run is saved as it happens - see Accept

        public int EndLevel { get; private set; }

        public bool Simulated { get { return source.Simulated; } }
        public SimBattery Sim { get { return source as SimBattery; } }

        // A demo run ends with its charger going back in, so bring it back at a
        // chosen number of minutes into the test.
        public void SimulateChargerAt(double? minutes) { simAcAtMinutes = minutes; }

        // Time on battery: the spans of each segment added up, so time on the
        // charger and long gaps between readings are not counted.
        public double Elapsed
        {
            get
            {
                // With fewer than two samples there is no span to measure.
                if (Run == null || Run.Samples.Count < 2) return 0;
                double total = 0;
                Sample segStart = Run.Samples[0];
                for (int i = 1; i < Run.Samples.Count; i++)
                {
                    Sample s = Run.Samples[i];
                    // Adds each segment's span from its first to its last sample and drops the gap
                    // between segments. Samples at T 0, 10, 20 (segment 0) and 400, 410 (segment
                    // 1) give 20 + 10 = 30.
                    if (s.Segment != segStart.Segment) { total += Run.Samples[i - 1].T - segStart.T; segStart = s; }
                }
                return total + Run.Samples[Run.Samples.Count - 1].T - segStart.T;
            }
        }

        public void Start(TestSetup setup, BatteryReading first, string laptop, Conditions cond)
        {
            Run = new TestRun();
            Run.Started = clock.Now;
            // Ids have one-second resolution, so two runs started within the same second share an
            // Id.
            Run.Id = Run.Started.ToString("yyyyMMdd-HHmmss", Inv);
            Run.Workload = setup.Workload;
            Run.Length = setup.Length;
            // Stop levels below 5 are raised to 5.
            Run.StopLevel = Math.Max(LengthInfo.MinStop, setup.StopLevel);
            Run.Simulated = source.Simulated;
            Run.Laptop = laptop;
            Run.Packs = Math.Max(1, first.Packs);
            Run.DesignMWh = first.DesignMWh; Run.FullMWh = first.FullMWh;
            Run.RelativeOnly = first.RelativeOnly;
            Run.SaverOnAtStart = first.BatterySaver;
            if (cond != null) { Run.PlanName = cond.PlanName; Run.ModeName = cond.ModeName; }

            EndLevel = LengthInfo.EndLevel(setup.Length, Run.StopLevel);
            segment = 0; failures = 0; sinceSave = 0;
            simAcDone = false;
            State = EngineState.Running; PauseReason = null;

            var sim = Sim;
            if (sim != null) { sim.Workload = setup.Workload; sim.Running = true; sim.AdvanceTo(clock.Now); }
            // Only a real run keeps the machine awake and listens for power events; Release()
            // undoes both.
            if (!source.Simulated) { KeepAwake.Begin(); Hook(true); }

            cpu.Sample();   // prime the CPU meter
            // The first reading becomes the sample at T near 0. If it is already on the charger,
            // Accept pauses at once and no sample is added.
            Accept(first, sim != null ? (double?)sim.CpuPercent : (double?)null, sim != null ? (int?)sim.Brightness : (cond != null ? cond.Brightness : (int?)null), clock.Now);
            timer.Start();
            Raise();
        }

        void Hook(bool on)
        {
            // Repeated calls with the same value do nothing. Release() can therefore run from
            // Finish, Abort and Dispose without unsubscribing twice.
            if (on == hooked) return;
            hooked = on;
            if (on) SystemEvents.PowerModeChanged += OnPowerModeChanged;
            else SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        }

        // A power status change or a resume reads the battery right away instead
        // of waiting out the full interval. Subscribed only while a real run is
        // active, and released in Release().
        void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.StatusChange || e.Mode == PowerModes.Resume)
            {
                // The event arrives off the UI thread. State is checked again when the delegate
                // runs, because the run may have ended in between.
                try { owner.BeginInvoke((MethodInvoker)delegate { if (State == EngineState.Running || State == EngineState.Paused) Tick(); }); }
                catch (InvalidOperationException) { }  // handle already gone (shutdown race) - nothing left to read
            }
        }

        void Tick()
        {
            if (State != EngineState.Running && State != EngineState.Paused) return;

            var sim = Sim;
            if (source.Simulated)
            {
                // The simulated charger goes in once, only while running, after the chosen minutes
                // of battery time.
                if (sim != null && simAcAtMinutes != null && !simAcDone && State == EngineState.Running
                    && Elapsed >= simAcAtMinutes.Value * 60) { simAcDone = true; sim.OnAc = true; }
                var now = clock.Now;
                var b = source.Read(now);
                Accept(b, sim != null ? (double?)sim.CpuPercent : (double?)null, sim != null ? (int?)sim.Brightness : (int?)null, now);
                return;
            }

            // The flag is set and cleared on the UI thread. Ticks that arrive during a read are
            // skipped, not queued, so there is at most one reading thread.
            if (reading) return;  // the previous background reading has not finished yet
            reading = true;

            var thread = new Thread(delegate() {
                BatteryReading b = null;
                double? cpuPct = null;
                int? br = null;
                // If the battery read succeeds but a later probe throws, b is still accepted, with
                // CPU or brightness left null.
                try { b = source.Read(DateTime.Now); cpuPct = cpu.Sample(); br = SystemProbe.ReadBrightness(); }
                // A single failed read must not kill the background thread;
                // it is logged and treated as a missed reading.
                catch (Exception e) { if (e is OutOfMemoryException) throw; Kit.KitProgram.LogError(e); }
                // The sample is timed by the reading's own time, not by when it reaches the UI
                // thread.
                try { owner.BeginInvoke((MethodInvoker)delegate() { reading = false; if (b != null) Accept(b, cpuPct, br, b.Time); }); }
                catch (InvalidOperationException) { reading = false; }   // handle already gone (shutdown race)
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.MTA);
            thread.Start();
        }

        void Accept(BatteryReading b, double? cpuPct, int? brightness, DateTime now)
        {
            if (State != EngineState.Running && State != EngineState.Paused) return;
            Last = b;
            LastReadingAt = now;

            // Three missing readings in a row end the run as not completed, and any good reading
            // resets the count. A read that throws never reaches Accept, so it does not count.
            if (!b.Found || b.Percent == null)
            {
                if (++failures >= 3) { Finish("The battery stopped reporting its charge", false); return; }
                Raise(); return;
            }
            failures = 0;

            // While paused, readings only refresh Last. Only Resume() returns to Running, even
            // after the charger is unplugged.
            if (State == EngineState.Paused) { Raise(); return; }   // keep showing the percentage

            if (b.OnAc == true || b.Charging)
            {
                Pause("charger");
                return;
            }

            // T counts from the start, including time on the charger. Elapsed removes that time
            // through segments.
            double t = (now - Run.Started).TotalSeconds;
            var last = Run.Samples.Count > 0 ? Run.Samples[Run.Samples.Count - 1] : null;
            // A gap much longer than the reading interval starts a new segment.
            double step = source.Simulated ? Math.Max(SimStepSeconds, timer.Interval / 1000.0 * clock.Speed) : RealIntervalSeconds;
            // Six reading intervals, at least 60 seconds: 60 s for a real battery, and 90 s for a
            // simulated one at 15-second steps.
            double gap = Math.Max(60.0, step * 6);
            if (last != null && t - last.T > gap) segment++;

            var s = new Sample();
            s.T = t;
            s.Percent = b.Percent.Value;
            s.RemainingMWh = b.RemainingMWh;
            // A negative rate means discharge and is stored as a positive draw. A zero or positive
            // rate is stored as 0, and a null rate leaves DrawMW unset.
            if (b.RateMW != null) s.DrawMW = b.RateMW.Value < 0 ? -b.RateMW.Value : 0L;
            s.VoltageMV = b.VoltageMV;
            s.Cpu = cpuPct;
            s.Brightness = brightness;
            s.Ac = false;
            s.Segment = segment;
            s.WindowsSecondsLeft = b.WindowsSecondsLeft;
            Run.Samples.Add(s); Run.Ended = now;
            // Capacity values missing from the first reading are filled in from later ones.
            if (Run.FullMWh == null && b.FullMWh != null) Run.FullMWh = b.FullMWh;
            if (Run.DesignMWh == null) Run.DesignMWh = b.DesignMWh;

            // A stopping sample skips Checkpoint; the run goes out through Finished instead.
            if (CheckStop(b)) return;

            // Save as it happens: a real run can be six hours and must not be
            // lost to a crash or a flat battery. The simulated battery
            // checkpoints after more samples, since they come much faster.
            if (++sinceSave >= (source.Simulated ? 40 : 6))
            {
                sinceSave = 0;
                if (Checkpoint != null) Checkpoint(Run);
            }
            Raise();
        }

        bool CheckStop(BatteryReading b)
        {
            double pct = b.Percent.Value;
            // The first sample is the baseline. A quick test ends after a 10-point drop, for
            // example 100 to 90, or after 1200 seconds of battery time.
            double first = Run.Samples[0].Percent;
            string at = Math.Round(pct).ToString("0", Inv) + "%";

            if (Run.Length == TestLength.Quick)
            {
                if (first - pct >= LengthInfo.QuickDrop) { Finish("Quick test done: the charge dropped " + Math.Round(first - pct).ToString("0", Inv) + " points", true); return true; }
                if (Elapsed >= LengthInfo.QuickMinutes * 60) { Finish("Quick test done: 20 minutes on battery", true); return true; }
            }
            else if (pct <= EndLevel)
            {
                Finish("Reached " + at, true);
                return true;
            }

            // These checks come after the completion checks, so reaching the stop level on the
            // same reading still counts as completed. A saver already on at the start is
            // tolerated.
            if (b.BatterySaver && !Run.SaverOnAtStart) { Finish("Battery saver turned on at " + at + ", which dims the screen and limits background work", false); return true; }
            if (pct <= 5 || b.Critical) { Finish("Battery low: stopped at " + at, false); return true; }
            return false;
        }

        void Pause(string reason)
        {
            State = EngineState.Paused;
            PauseReason = reason;
            // 0 when paused before any sample was taken.
            PausedAtSeconds = Run.Samples.Count > 0 ? Run.Samples[Run.Samples.Count - 1].T : 0;
            Raise();
        }

        // Try again: the charger may have been unplugged already.
        public bool Resume()
        {
            if (State != EngineState.Paused) return false;
            var sim = Sim;
            if (sim != null) sim.OnAc = false;
            // A real battery is read directly on this thread; if it is still charging, the engine
            // stays paused and false is returned.
            if (sim == null && Last != null && (Last.OnAc == true || Last.Charging))
            {
                var b = BatteryReader.Read();
                Last = b;
                if (b.OnAc == true || b.Charging) return false;   // still plugged in
            }
            // A new segment even after a short stop, so the time on the charger never adds to
            // Elapsed.
            segment++;  // charging time is not battery drain
            State = EngineState.Running;
            PauseReason = null;
            Tick();     // read now rather than wait a full interval
            Raise();
            return true;
        }

        // Simulated battery only: plug the charger in, the way it happens by hand.
        public void SimulateCharger()
        {
            var sim = Sim;
            if (sim == null || State != EngineState.Running) return;
            sim.OnAc = true;
            Tick();
        }

        // Simulated battery only: run the next N minutes at once (used to
        // see how a six-hour plan ends without waiting six hours).
        public void FastForward(double minutes)
        {
            var sim = clock as SimClock;
            if (sim == null) return;
            // Truncated: 10 minutes gives 40 steps, and anything under 15 seconds gives none.
            int steps = (int)(minutes * 60 / SimStepSeconds);
            // Keeps stepping while paused, but a paused simulation stays paused because Accept
            // adds nothing.
            for (int i = 0; i < steps && (State == EngineState.Running || State == EngineState.Paused); i++)
            {
                sim.Skip(SimStepSeconds);
                Tick();
            }
        }

        public void Finish(string reason, bool completed)
        {
            if (State != EngineState.Running && State != EngineState.Paused) return;
            timer.Stop();
            State = EngineState.Finished;
            Run.EndReason = reason;
            Run.Completed = completed;
            // The end is the last sample's time, so readings taken while paused do not extend the
            // run.
            if (Run.Samples.Count > 0) Run.Ended = Run.Started.AddSeconds(Run.Samples[Run.Samples.Count - 1].T);
            Release();
            if (Finished != null) Finished(Run);
        }

        public void Abort()
        {
            timer.Stop();
            // Finished is not raised, so an aborted run is neither reported nor saved through that
            // event.
            State = EngineState.Idle;
            Release();
            Raise();
        }

        void Release()
        {
            KeepAwake.End();
            Hook(false);
            var sim = Sim;
            if (sim != null) { sim.Running = false; sim.OnAc = false; }
        }

        void Raise() { if (Updated != null) Updated(); }

        public void Dispose()
        {
            timer.Stop();
            timer.Dispose();
            Release();
        }
    }
}
