using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace LanmeLio.LifeTest
{
    // Simulated battery: a demo laptop, so the whole flow - a drain to inspect,
    // a charger plug-in, saved runs - can be seen without a real battery.
    internal static class Demo
    {
        /// <summary>
        /// Capacities in watt-hours. Runs made with OldFullWh start from about half the design
        /// capacity, and runs made with NewFullWh start from nearly all of it.
        /// </summary>
        public const double DesignWh = 50, NewFullWh = 49.6, OldFullWh = 26.9;

        public const string Laptop = "HP EliteBook 840 G5";

        // The demo laptop's identity block.
        public static LanmeLio.Kit.MachineInfo Machine()
        {
            return new LanmeLio.Kit.MachineInfo
            {
                Manufacturer = "HP",
                Model = Laptop,
                Family = "103C_5336AN HP EliteBook",
                ProductCode = "3JX61EA#ABU",
                IsLaptop = true,
                HasBattery = true,
                OsName = "Microsoft Windows 11 Pro",
                OsBuild = 22631,
                OsDisplayVersion = "23H2",
                CpuName = "Intel Core i5-8350U",
                CpuCores = 4,
                CpuThreads = 8
            };
        }

        // Balanced plan, brightness 50%, battery saver threshold 10%.
        public static Conditions Conditions()
        {
            var c = new Conditions();
            c.Brightness = 50;
            c.PlanName = "Balanced";
            c.ModeName = "Balanced";
            c.SaverThreshold = 10;
            return c;
        }

        // A simulated battery for the life of the program.
        public static SimBattery LiveBattery()
        {
            // Starts at 100%. The saver threshold of 10 matches the one in Conditions(), and a
            // saver that turns on mid-run ends the run as not completed.
            return new SimBattery(DesignWh, NewFullWh, 100.0, 101) { SaverAt = 10, Optimism = 1.12 };
        }

        // Three finished runs on simulated batteries, produced by the engine itself:
        // an old battery, a quick video run, and a new battery.
        public static List<TestRun> History()
        {
            return new List<TestRun>
            {
                Make(new DateTime(2026, 10, 24, 19, 5, 0), Workload.Web, TestLength.Full, 10, OldFullWh, 4.5, 1.24, 0.45, 11, "Old battery"),
                Make(new DateTime(2026, 11, 2, 12, 40, 0), Workload.Video, TestLength.Quick, 10, OldFullWh, 4.5, 1.20, 0.30, 23, null),
                Make(new DateTime(2026, 11, 23, 9, 15, 0), Workload.Web, TestLength.Full, 10, NewFullWh, 0.5, 1.10, 0.20, 37, "New battery"),
            };
        }

        static TestRun Make(DateTime start, Workload w, TestLength len, int stop, double fullWh, double drift,
                            double optimism, double extraW, int seed, string label)
        {
            var sim = new SimBattery(DesignWh, fullWh, 100.0, seed);
            sim.GaugeDrift = drift; sim.Optimism = optimism; sim.ExtraWatts = extraW; sim.SaverAt = 0;
            var clock = new SimClock(start, 1.0);
            // A null owner works only because the source is simulated. The real-battery path and
            // the power hook both call owner.BeginInvoke.
            using (var eng = new TestEngine(null, sim, clock))
            {
                TestRun done = null;
                // Finished is raised synchronously inside Finish, so done is set before the loop
                // below checks State again.
                eng.Finished += (rr) => done = rr;
                eng.Start(new TestSetup { Workload = w, Length = len, StopLevel = stop }, sim.Read(clock.Now), Laptop, Conditions());
                // At most 200 × 10 minutes, about 33 simulated hours. Each FastForward(10) is 40
                // steps of 15 seconds.
                for (int i = 0; i < 200 && eng.State == EngineState.Running; i++) eng.FastForward(10);
                // If the cap runs out first, the unfinished run is kept as it stands.
                var r = done ?? eng.Run;
                r.Label = label;
                r.Simulated = true;
                return r;
            }
        }
    }
}
