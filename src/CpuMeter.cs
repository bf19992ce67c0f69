using System;

namespace LanmeLio.LifeTest
{
    /// <summary>
    /// The whole machine's CPU use between two calls, from the system's cumulative CPU times
    /// (GetSystemTimes).
    /// </summary>
    internal sealed class CpuMeter
    {
        private bool primed;
        private ulong lastBusy, lastTotal;

        /// <summary>
        /// CPU use in percent (0–100) since the previous call: busy time over total time, e.g. 3 s
        /// busy out of 12 s of CPU time gives 25. Null on the first call (it only sets the
        /// baseline), when no time has passed since the previous call, and where GetSystemTimes
        /// can't be read (Mono on Linux); a failed read keeps the earlier baseline.
        /// </summary>
        public double? Sample()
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

        // Kernel time includes idle time, so busy = kernel + user − idle and total = kernel + user
        // (all in 100-ns units).
        private static bool Read(out ulong busy, out ulong total)
        {
            busy = total = 0;
            long idle, kernel, user;
            try
            {
                if (!NativeMethods.GetSystemTimes(out idle, out kernel, out user)) return false;
            }
            catch (Exception ex)
            {
                if (ex is OutOfMemoryException) throw;
                return false;   // DllNotFoundException: no kernel32 here
            }
            if (idle < 0 || kernel < 0 || user < 0) return false;
            total = (ulong)kernel + (ulong)user;
            busy = total - Math.Min(total, (ulong)idle);
            return true;
        }
    }
}
