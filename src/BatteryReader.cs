/*
 * Builds one BatteryReading by layering Windows sources in order: GetSystemPowerStatus for AC
 * state, percent and flags, then the battery driver through SetupAPI enumeration and
 * DeviceIoControl, then the root\wmi battery classes when the driver left capacity, design or rate
 * empty, and Win32_Battery when a battery was found but no percent is known. Later sources mostly
 * fill only fields still null, and flags such as Charging and Critical are only ever raised to
 * true, so earlier sources win. The WMI design capacity is cached in static fields for 60 seconds.
 * SimBattery produces the same reading type from a modeled energy store advanced in one-second
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using LanmeLio.Kit;

namespace LanmeLio.LifeTest
{
    internal static class BatteryReader
    {
        /// <summary>
        /// Device interface class passed to both SetupDiGetClassDevs and
        /// SetupDiEnumDeviceInterfaces to list battery devices.
        /// </summary>
        private static readonly Guid BatteryClass = new Guid("72631E54-78A4-11D0-BCF7-00AA00B7B32A");

        /// <summary>
        /// A tag returned by the tag query must be sent with both the information and the status
        /// queries.
        /// </summary>
        private const uint IoctlQueryTag = 0x00294040;
        private const uint IoctlQueryInformation = 0x00294044;
        private const uint IoctlQueryStatus = 0x0029404C;
        /// <summary>
        /// Capability bits from the first four bytes of the information reply: short-term packs are
        /// skipped entirely, and a relative pack keeps its capacities out of every sum.
        /// </summary>
        private const uint CapRelative = 0x40000000;
        private const uint CapShortTerm = 0x20000000;
        /// <summary>
        /// Driver markers for an unknown unsigned value and an unknown signed rate; both are
        /// filtered out before summing.
        /// </summary>
        private const uint Unknown = 0xFFFFFFFF;
        private const int UnknownRate = unchecked((int)0x80000000);

        /// <summary>
        /// Shared by all callers of the static class; a null sum is never served from cache, so it
        /// is re-queried on every call.
        /// </summary>
        private static long? cachedDesign;
        private static DateTime cachedDesignAt = DateTime.MinValue;

        public static BatteryReading Read()
        {
            BatteryReading r = new BatteryReading();
            // Power status runs first so ReadIoctl only sets OnAc when Windows left it unknown.
            ReadPowerStatus(r);
            // Driver errors are logged and swallowed, except OutOfMemoryException, so WMI can
            // still act as a fallback.
            try { ReadIoctl(r); } catch (Exception ex) { if (ex is OutOfMemoryException) throw; KitProgram.LogError(ex); }
            // WMI runs when no pack was found or any of remaining, full, design or rate is still
            // null, but not for relative-only packs, whose capacity fields ReadIoctl leaves empty.
            if (!r.RelativeOnly && !(r.Found && r.RemainingMWh != null && r.FullMWh != null && r.DesignMWh != null && r.RateMW != null))
                ReadWmi(r);
            if (r.Found && r.WindowsPercent == null) ReadWin32Battery(r);
            // Only GetSystemPowerStatus sets OnAc to false, so Discharging is inferred here only
            // when Windows reported AC offline and no source reported charging.
            if (r.OnAc == false && !r.Charging) r.Discharging = true;
            return r;
        }

        private static void ReadPowerStatus(BatteryReading r)
        {
            NativeMethods.SystemPowerStatus sps;
            // On failure the reading keeps all its defaults; ACLineStatus values other than 0 or 1
            // leave OnAc null.
            if (!NativeMethods.GetSystemPowerStatus(out sps)) return;
            if (sps.ACLineStatus == 0) r.OnAc = false;
            else if (sps.ACLineStatus == 1) r.OnAc = true;
            // BatteryFlag 255 means unknown status and bit 128 means no system battery; either
            // suppresses percent, charging, critical and time left.
            bool noBattery = sps.BatteryFlag == 255 || (sps.BatteryFlag & 128) != 0;
            if (!noBattery && sps.BatteryLifePercent <= 100) r.WindowsPercent = sps.BatteryLifePercent;
            if (!noBattery && sps.BatteryFlag != 255)
            {
                if ((sps.BatteryFlag & 8) != 0) r.Charging = true;
                if ((sps.BatteryFlag & 4) != 0) r.Critical = true;
            }
            r.BatterySaver = (sps.SystemStatusFlag & 1) != 0;
            // Only times from 1 second up to just under 100 hours (360000 s) are kept.
            if (!noBattery && sps.BatteryLifeTime > 0 && sps.BatteryLifeTime < 360000) r.WindowsSecondsLeft = sps.BatteryLifeTime;
        }

        private static void ReadIoctl(BatteryReading r)
        {
            Guid cls = BatteryClass;
            IntPtr devs = NativeMethods.SetupDiGetClassDevs(ref cls, IntPtr.Zero, IntPtr.Zero, NativeMethods.DigcfPresent | NativeMethods.DigcfDeviceInterface);
            // SetupDiGetClassDevs returns INVALID_HANDLE_VALUE (-1) on failure; zero is rejected
            // as well.
            if (devs == IntPtr.Zero || devs == new IntPtr(-1)) return;
            try
            {
                long sumCapacity = 0, sumFull = 0, sumDesign = 0, sumRate = 0;
                bool anyCapacity = false, anyFull = false, anyDesign = false, anyRate = false;
                // At most 8 interfaces are examined; enumeration ends at the first index that is
                // rejected, while a failure on one device only skips that device.
                for (int i = 0; i < 8; i++)
                {
                    NativeMethods.SpDeviceInterfaceData did = new NativeMethods.SpDeviceInterfaceData();
                    // cbSize must equal the marshaled struct size or the enumeration call fails.
                    did.cbSize = Marshal.SizeOf(typeof(NativeMethods.SpDeviceInterfaceData));
                    if (!NativeMethods.SetupDiEnumDeviceInterfaces(devs, IntPtr.Zero, ref cls, (uint)i, ref did)) break;
                    string path = InterfacePath(devs, ref did);
                    if (path == null) continue;
                    // Opens read-write first and retries read-only if that fails.
                    SafeFileHandle h = NativeMethods.CreateFile(path,
                        NativeMethods.GenericRead | NativeMethods.GenericWrite, NativeMethods.FileShareRW,
                        IntPtr.Zero, NativeMethods.OpenExisting, NativeMethods.FileAttributeNormal, IntPtr.Zero);
                    if (h.IsInvalid)
                    {
                        h.Dispose();
                        h = NativeMethods.CreateFile(path, NativeMethods.GenericRead, NativeMethods.FileShareRW,
                            IntPtr.Zero, NativeMethods.OpenExisting, NativeMethods.FileAttributeNormal, IntPtr.Zero);
                    }
                    // Disposes whichever handle is current, including an invalid one.
                    using (h)
                    {
                        if (h.IsInvalid) continue;
                        uint tag;
                        if (!QueryTag(h, out tag)) continue;
                        byte[] info = QueryInfo(h, tag, 0, 64);
                        // A reply shorter than 36 bytes is treated as unusable.
                        if (info == null || info.Length < 36) continue;
                        uint cap = BitConverter.ToUInt32(info, 0);
                        // Short-term packs are not counted in Found or Packs.
                        if ((cap & CapShortTerm) != 0) continue;
                        r.Found = true;
                        r.Packs++;
                        bool relative = (cap & CapRelative) != 0;
                        // One relative pack makes the whole reading relative-only: totals are not
                        // written and Read skips WMI.
                        if (relative) r.RelativeOnly = true;
                        uint design = BitConverter.ToUInt32(info, 12), fullRaw = BitConverter.ToUInt32(info, 16);
                        // Values outside 1..999999 or equal to the unknown marker stay out of the
                        // sums; packs reporting 50000 and 0xFFFFFFFF add only 50000.
                        if (!relative && design > 0 && design != Unknown && design < 1000000) { sumDesign += design; anyDesign = true; }
                        if (!relative && fullRaw > 0 && fullRaw != Unknown && fullRaw < 1000000) { sumFull += fullRaw; anyFull = true; }

                        // Status input is the tag followed by zeroed bytes, 20 in all; the 16-byte
                        // reply holds state, capacity, voltage and rate at the offsets read below.
                        byte[] wait = new byte[20];
                        BitConverter.GetBytes(tag).CopyTo(wait, 0);
                        byte[] status = new byte[16];
                        int ret;
                        if (!NativeMethods.DeviceIoControl(h, IoctlQueryStatus, wait, wait.Length, status, status.Length, out ret, IntPtr.Zero)) continue;
                        if (ret < 16) continue;
                        uint batState = BitConverter.ToUInt32(status, 0), capacity = BitConverter.ToUInt32(status, 4), voltage = BitConverter.ToUInt32(status, 8);
                        int rate = BitConverter.ToInt32(status, 12);

                        // The state bits only raise flags; the power-online bit sets OnAc only if
                        // GetSystemPowerStatus left it unknown.
                        if ((batState & 1) != 0) { if (r.OnAc == null) r.OnAc = true; }
                        if ((batState & 2) != 0) r.Discharging = true;
                        if ((batState & 4) != 0) r.Charging = true;
                        if ((batState & 8) != 0) r.Critical = true;
                        if (!relative && capacity != Unknown && capacity < 1000000) { sumCapacity += capacity; anyCapacity = true; }
                        // Rate is signed and negative while discharging, so two packs at -8000 and
                        // -6000 sum to -14000.
                        if (!relative && rate != UnknownRate && Math.Abs(rate) < 500000) { sumRate += rate; anyRate = true; }
                        // Voltage comes from the first pack reporting one in range and is not
                        // summed.
                        if (r.VoltageMV == null && voltage != Unknown && voltage > 0 && voltage < 100000) r.VoltageMV = voltage;
                    }
                }
                // Leaves every total and Source unset for relative-only readings.
                if (r.RelativeOnly) return;
                // A total is written only if some pack contributed, so an empty one stays null for
                // WMI to fill.
                if (anyCapacity) r.RemainingMWh = sumCapacity;
                if (anyFull) r.FullMWh = sumFull;
                if (anyDesign) r.DesignMWh = sumDesign;
                if (anyRate) r.RateMW = sumRate;
                if (r.Found) r.Source = "driver";
            }
            finally { NativeMethods.SetupDiDestroyDeviceInfoList(devs); }
        }

        private static string InterfacePath(IntPtr devs, ref NativeMethods.SpDeviceInterfaceData did)
        {
            uint need;
            // First call has no buffer and only reports the needed size; zero or over 4096 bytes
            // is rejected.
            NativeMethods.SetupDiGetDeviceInterfaceDetail(devs, ref did, IntPtr.Zero, 0, out need, IntPtr.Zero);
            if (need == 0 || need > 4096) return null;
            IntPtr buffer = Marshal.AllocHGlobal((int)need);
            try
            {
                // cbSize is the fixed header size for the process bitness, not the buffer length;
                // the Unicode path starts right after that 4-byte field.
                Marshal.WriteInt32(buffer, IntPtr.Size == 8 ? 8 : 6);
                if (!NativeMethods.SetupDiGetDeviceInterfaceDetail(devs, ref did, buffer, need, out need, IntPtr.Zero)) return null;
                return Marshal.PtrToStringUni(new IntPtr(buffer.ToInt64() + 4));
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        /// <summary>
        /// Sends a zero input; a zero tag counts as failure, so the caller skips the device.
        /// </summary>
        private static bool QueryTag(SafeFileHandle h, out uint tag)
        {
            tag = 0;
            byte[] inBuf = BitConverter.GetBytes(0u);
            byte[] outBuf = new byte[4];
            int ret;
            if (!NativeMethods.DeviceIoControl(h, IoctlQueryTag, inBuf, 4, outBuf, 4, out ret, IntPtr.Zero) || ret < 4) return false;
            tag = BitConverter.ToUInt32(outBuf, 0);
            return tag != 0;
        }

        /// <summary>
        /// Input is 12 bytes: tag at offset 0, level at 4, the rest zero. The reply is trimmed to
        /// the byte count returned, so callers must check its length; failure or an empty reply
        /// gives null.
        /// </summary>
        private static byte[] QueryInfo(SafeFileHandle h, uint tag, int level, int size)
        {
            byte[] inBuf = new byte[12];
            BitConverter.GetBytes(tag).CopyTo(inBuf, 0);
            BitConverter.GetBytes(level).CopyTo(inBuf, 4);
            byte[] outBuf = new byte[size];
            int ret;
            if (!NativeMethods.DeviceIoControl(h, IoctlQueryInformation, inBuf, inBuf.Length, outBuf, outBuf.Length, out ret, IntPtr.Zero) || ret <= 0) return null;
            if (ret < outBuf.Length) Array.Resize(ref outBuf, ret);
            return outBuf;
        }

        private static void ReadWmi(BatteryReading r)
        {
            List<Dictionary<string, object>> statuses = Wmi.Query(@"root\wmi", "SELECT RemainingCapacity, DischargeRate, ChargeRate, Voltage, PowerOnline, Charging, Discharging, Critical FROM BatteryStatus", 5000);
            List<Dictionary<string, object>> fulls = Wmi.Query(@"root\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity", 5000);
            // If neither class returns rows, the reading is left unchanged.
            if (statuses.Count + fulls.Count == 0) return;
            if (!r.Found)
            {
                r.Found = true;
                // Pack count is the larger row count, at least 1: 2 status rows and 1 full row
                // give 2.
                r.Packs = Math.Max(statuses.Count, Math.Max(fulls.Count, 1));
                r.Source = "wmi";
            }
            // Sum can return null, in which case these fields stay empty.
            if (r.RemainingMWh == null) r.RemainingMWh = Sum(statuses, "RemainingCapacity");
            if (r.FullMWh == null) r.FullMWh = Sum(fulls, "FullChargedCapacity");
            if (r.DesignMWh == null) r.DesignMWh = Design();
            if (r.RateMW == null)
            {
                long? discharge = Sum(statuses, "DischargeRate"), charge = Sum(statuses, "ChargeRate");
                // WMI gives discharge and charge as separate positive rates; they fold into one
                // signed rate, so DischargeRate 9000 gives -9000, and both present but zero gives
                // 0.
                if (discharge != null && discharge.Value > 0) r.RateMW = -discharge.Value;
                else if (charge != null && charge.Value > 0) r.RateMW = charge.Value;
                else if (discharge != null || charge != null) r.RateMW = 0;
            }
            // Flags true in any row are kept; voltage comes from the first row in range.
            foreach (Dictionary<string, object> s in statuses)
            {
                if (r.OnAc == null)
                {
                    bool? online = Wmi.Bool(s, "PowerOnline");
                    // A false PowerOnline is not applied, so OnAc stays unknown.
                    if (online == true) r.OnAc = true;
                }
                bool? charging = Wmi.Bool(s, "Charging");
                if (charging == true) r.Charging = true;
                bool? discharging = Wmi.Bool(s, "Discharging");
                if (discharging == true) r.Discharging = true;
                bool? critical = Wmi.Bool(s, "Critical");
                if (critical == true) r.Critical = true;
                if (r.VoltageMV == null)
                {
                    long? volts = Wmi.Long(s, "Voltage");
                    if (volts != null && volts.Value > 0 && volts.Value < 100000) r.VoltageMV = volts.Value;
                }
            }
        }

        private static long? Design()
        {
            // A hit needs a non-null value read less than 60 seconds ago.
            if (cachedDesign != null && (DateTime.Now - cachedDesignAt).TotalSeconds < 60) return cachedDesign;
            List<Dictionary<string, object>> rows = Wmi.Query(@"root\wmi", "SELECT DesignedCapacity FROM BatteryStaticData", 5000);
            cachedDesign = Sum(rows, "DesignedCapacity");
            cachedDesignAt = DateTime.Now;
            return cachedDesign;
        }

        /// <summary>
        /// Averages EstimatedChargeRemaining over rows holding 0..100: 80 and 67 give 73.5, which
        /// Math.Round's default to-even rounding makes 74.
        /// </summary>
        private static void ReadWin32Battery(BatteryReading r)
        {
            List<Dictionary<string, object>> rows = Wmi.Query(@"root\cimv2", "SELECT EstimatedChargeRemaining FROM Win32_Battery", 5000);
            if (rows.Count == 0) return;
            double sum = 0;
            int have = 0;
            foreach (Dictionary<string, object> row in rows)
            {
                long? v = Wmi.Long(row, "EstimatedChargeRemaining");
                if (v != null && v.Value >= 0 && v.Value <= 100) { sum += v.Value; have++; }
            }
            if (have > 0) r.WindowsPercent = Math.Round(sum / have);
        }

        /// <summary>
        /// Skips missing, negative or 1000000-and-above values, and returns null rather than 0 when
        /// no row contributed, so callers can tell none from zero.
        /// </summary>
        private static long? Sum(List<Dictionary<string, object>> rows, string key)
        {
            long sum = 0;
            bool have = false;
            foreach (Dictionary<string, object> d in rows)
            {
                long? v = Wmi.Long(d, key);
                if (v == null || v.Value < 0 || v.Value >= 1000000 || v.Value == Unknown) continue;
                sum += v.Value;
                have = true;
            }
            return have ? sum : (long?)null;
        }
    }

    /// <summary>
    /// Holds energy in mWh, drains it each simulated second by workload wattage while Running off
    /// AC, and charges at a fixed step on AC; Read advances the model and reports it as a
    /// BatteryReading.
    /// </summary>
    internal sealed class SimBattery : IBatterySource
    {
        private readonly Random rng;
        private DateTime last;
        /// <summary>
        /// Seconds of discharge actually simulated, the time base for workload bursts; it does not
        /// advance while idle or on AC.
        /// </summary>
        private double secondsRunning;
        /// <summary>
        /// Moving average of draw in watts with weight 1/60, seeded by the first sample; feeds the
        /// time-left estimate.
        /// </summary>
        private double ema60;
        private bool started;
        /// <summary>
        /// Last five one-second draws, oldest first; idle and AC seconds push 0.
        /// </summary>
        private readonly double[] recent = new double[5];

        public SimBattery(double designWh, double fullWh, double percent, int seed)
        {
            rng = new Random(seed);
            DesignMWh = designWh * 1000;
            FullMWh = fullWh * 1000;
            // Starting energy is the given percent of full: fullWh 50 at 80 gives 40000 mWh.
            // SaverAt 0 disables automatic saver.
            EnergyMWh = FullMWh * percent / 100.0;
            Brightness = 50;
            Optimism = 1.18;
            SaverAt = 0;
        }

        public bool Simulated { get { return true; } }
        public double DesignMWh { get; set; }
        public double FullMWh { get; set; }
        public double EnergyMWh { get; set; }
        public Workload Workload { get; set; }
        public bool Running { get; set; }
        public bool OnAc { get; set; }
        public bool Saver { get; set; }
        public int SaverAt { get; set; }
        public double GaugeDrift { get; set; }
        public double Optimism { get; set; }
        public int Brightness { get; set; }
        public double ExtraWatts { get; set; }
        public double Soc { get { return FullMWh <= 0 ? 0 : Math.Max(0, Math.Min(1, EnergyMWh / FullMWh)); } }
        /// <summary>
        /// Drift scales with the square of depletion, so it barely matters when full: Soc 0.5 with
        /// GaugeDrift 8 gives round(50 - 2) = 48.
        /// </summary>
        public double Percent { get { double s = Soc; return Math.Max(0, Math.Min(100, Math.Round(s * 100 - GaugeDrift * Math.Pow(1 - s, 2)))); } }

        public double CpuPercent
        {
            get
            {
                double target = WorkloadInfo.SimCpu(Workload);
                // Idle gives 2..4; otherwise jitter is ±0.5 for Heavy and ±25% of target for other
                // workloads.
                if (!Running) return 2 + rng.NextDouble() * 2;
                return Math.Max(0, Math.Min(100, target + (rng.NextDouble() - 0.5) * (Workload == Workload.Heavy ? 1.0 : target * 0.5)));
            }
        }

        private double DrawAt(double t)
        {
            // Bursts are keyed to t modulo a period: Web adds 5.5 W for the first 2 s of each 20
            // and 0.6 W for the next 6; Heavy adds a ramp falling from 8 W to 0 over the first 90
            // s.
            double w = WorkloadInfo.SimWatts(Workload) + ExtraWatts;
            switch (Workload)
            {
                case Workload.Reading: if (t % 60 < 2) w += 1.2; break;
                case Workload.Web:
                    if (t % 20 < 2) w += 5.5;
                    else if (t % 20 < 8) w += 0.6;
                    break;
                case Workload.Office: if (t % 15 < 1) w += 3.0; break;
                case Workload.Heavy: if (t < 90) w += 8.0 * (1 - t / 90.0); break;
            }
            // A ±3.5% swing with a 900-second period, then noise larger for Heavy; the result
            // never drops below 0.5 W.
            w *= 1 + 0.035 * Math.Sin(t / 900.0 * Math.PI * 2);
            w += (rng.NextDouble() - 0.5) * (Workload == Workload.Heavy ? 2.4 : 0.5);
            return Math.Max(0.5, w);
        }

        public void AdvanceTo(DateTime now)
        {
            // The first call only sets the baseline; no energy moves. So does a time before the
            // last one: a new test's clock starts again from the wall clock.
            if (!started) { last = now; started = true; return; }
            double dt = (now - last).TotalSeconds;
            if (dt <= 0) { last = now; return; }
            last = now;
            // Integrates whole seconds, at most 36000 per call; a 0.4 s gap rounds to no step
            // while last still moves forward.
            int steps = (int)Math.Min(36000, Math.Round(dt));
            for (int i = 0; i < steps; i++)
            {
                if (OnAc)
                {
                    // 12.5 mWh per second is 45 W, the charging rate Read reports.
                    EnergyMWh = Math.Min(FullMWh, EnergyMWh + 12.5);
                    Push(0);
                    continue;
                }
                if (!Running) { Push(0); continue; }
                double w = DrawAt(secondsRunning);
                secondsRunning += 1;
                // w watts for one second is w*1000/3600 mWh: 9 W drains 2.5 mWh.
                EnergyMWh = Math.Max(0, EnergyMWh - w * 1000.0 / 3600.0);
                Push(w);
                ema60 = ema60 <= 0 ? w : ema60 + (w - ema60) / 60.0;
                // Saver turns on once the displayed Percent, drift included, reaches SaverAt;
                // nothing here turns it off.
                if (SaverAt > 0 && !Saver && Percent <= SaverAt) Saver = true;
            }
        }

        private void Push(double w)
        {
            Array.Copy(recent, 1, recent, 0, recent.Length - 1);
            recent[recent.Length - 1] = w;
        }

        public BatteryReading Read(DateTime now)
        {
            AdvanceTo(now);
            BatteryReading r = new BatteryReading();
            r.Time = now;
            r.Found = true;
            r.Packs = 1;
            r.Source = "simulated";
            r.OnAc = OnAc;
            // Charging is reported until within 1 mWh of full.
            r.Charging = OnAc && EnergyMWh < FullMWh - 1;
            r.Discharging = !OnAc;
            r.BatterySaver = Saver;
            r.WindowsPercent = Percent;
            r.Critical = Percent <= 5;
            r.RemainingMWh = (long)Math.Round(EnergyMWh);
            r.FullMWh = (long)Math.Round(FullMWh);
            r.DesignMWh = (long)Math.Round(DesignMWh);
            double recentAvg = 0;
            foreach (double value in recent) recentAvg += value;
            // The average includes zeros pushed while idle or on AC.
            recentAvg /= recent.Length;
            if (OnAc) r.RateMW = EnergyMWh < FullMWh - 1 ? 45000 : 0;
            else r.RateMW = Running ? -(long)Math.Round(recentAvg * 1000.0) : -(long)Math.Round((4.2 + rng.NextDouble() * 0.4) * 1000.0);
            double soc = Soc;
            // Synthetic curve rising from about 10.3 V at empty to about 12.9 V at full, with a
            // steep sag near empty, a 0.15 V lift on AC and a 12 mV-per-watt load drop.
            double volts = 11.0 + 1.85 * soc + 0.15 * Math.Sin(soc * 3) - 0.7 * Math.Pow(1 - soc, 8) - (OnAc ? -0.15 : recentAvg * 0.012);
            r.VoltageMV = (long)Math.Round(volts * 1000.0);
            // Energy over average draw, scaled by Optimism and capped at 99 hours: 40000 mWh at 10
            // W with Optimism 1.18 gives 16992 s.
            if (!OnAc && Running && ema60 > 0.5 && secondsRunning > 120)
                r.WindowsSecondsLeft = (int)Math.Min(356400, EnergyMWh / (ema60 * 1000.0) * 3600.0 * Optimism);
            return r;
        }
    }
}
