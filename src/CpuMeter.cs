using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace LanmeLio.LifeTest
{
    /// <summary>
    /// The whole machine's CPU use between two calls, from the system's cumulative CPU times:
    /// GetSystemTimes on Windows, the first "cpu" line of /proc/stat on Linux.
    /// </summary>
    internal sealed class CpuMeter
    {
        private readonly object gate = new object();
        private bool primed;
        private ulong lastBusy, lastTotal;

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

        /// <summary>
        /// CPU use in percent (0–100) since the previous call: busy time over total time, e.g. 3 s
        /// busy out of 12 s of CPU time gives 25. Null on the first call (it only sets the
        /// baseline), when no time has passed since the previous call, and where neither source
        /// can be read; a failed read keeps the earlier baseline.
        /// </summary>
        public double? Sample()
        {
            lock (gate)
            {
                ulong busy, total;
                if (!Read(out busy, out total)) return null;
                if (!primed || total < lastTotal || busy < lastBusy)
                {
                    // First call, or the counters went backwards: start again from here.
                    primed = true;
                    lastBusy = busy;
                    lastTotal = total;
                    return null;
                }
                ulong dTotal = total - lastTotal, dBusy = busy - lastBusy;
                if (dTotal == 0) return null;
                lastBusy = busy;
                lastTotal = total;
                return Math.Max(0, Math.Min(100, dBusy * 100.0 / dTotal));
            }
        }

        private static bool Read(out ulong busy, out ulong total)
        {
            busy = total = 0;
            try
            {
                return Environment.OSVersion.Platform == PlatformID.Win32NT
                    ? ReadWindows(out busy, out total)
                    : ReadProcStat(out busy, out total);
            }
            catch (Exception ex)
            {
                if (ex is OutOfMemoryException) throw;
                return false;
            }
        }

        /// <summary>
        /// Kernel time includes idle time, so busy = kernel + user − idle and total = kernel +
        /// user (all in 100-ns units).
        /// </summary>
        private static bool ReadWindows(out ulong busy, out ulong total)
        {
            busy = total = 0;
            long idle, kernel, user;
            if (!GetSystemTimes(out idle, out kernel, out user)) return false;
            if (idle < 0 || kernel < 0 || user < 0) return false;
            total = (ulong)kernel + (ulong)user;
            busy = total - Math.Min(total, (ulong)idle);
            return true;
        }

        /// <summary>
        /// The first line reads "cpu user nice system idle iowait irq softirq steal guest
        /// guest_nice" in clock ticks. Total is the sum of the first eight (guest time is already
        /// in user), idle is idle + iowait, busy the rest. Kernels older than 2.6 give fewer
        /// fields; at least four are needed.
        /// </summary>
        private static bool ReadProcStat(out ulong busy, out ulong total)
        {
            busy = total = 0;
            if (!File.Exists("/proc/stat")) return false;
            string line;
            using (var reader = new StreamReader("/proc/stat"))
                line = reader.ReadLine();
            if (line == null) return false;
            string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 5 || parts[0] != "cpu") return false;
            ulong idle = 0;
            for (int i = 1; i < parts.Length && i <= 8; i++)
            {
                ulong v;
                if (!ulong.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out v)) return false;
                total += v;
                if (i == 4 || i == 5) idle += v;
            }
            busy = total - Math.Min(total, idle);
            return true;
        }
    }
}
