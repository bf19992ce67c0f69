using System;

namespace LanmeLio.LifeTest
{
    /// <summary>
    /// Keeps the PC and its screen from going to sleep while a real test runs, so the battery
    /// drains under the chosen workload rather than in sleep. Windows ties the request to the
    /// thread that makes it, so Begin and End are called on the same (UI) thread.
    /// </summary>
    internal static class KeepAwake
    {
        private const uint EsContinuous = 0x80000000;
        private const uint EsSystemRequired = 0x00000001;
        private const uint EsDisplayRequired = 0x00000002;

        /// <summary>True between a Begin that Windows accepted and the next End.</summary>
        public static bool Active { get; private set; }

        /// <summary>
        /// Asks Windows to keep the system and the display on until End. Where the call is not
        /// available (Mono on Linux) or Windows refuses it, Active stays false; never throws.
        /// </summary>
        public static void Begin()
        {
            try { Active = NativeMethods.SetThreadExecutionState(EsContinuous | EsSystemRequired | EsDisplayRequired) != 0; }
            catch (Exception ex)
            {
                if (ex is OutOfMemoryException) throw;
                Active = false;   // DllNotFoundException, EntryPointNotFoundException: no such call here
            }
        }

        /// <summary>
        /// Lets the PC and screen sleep again as the user's settings say. Does nothing unless a
        /// Begin succeeded, so it is safe after simulated runs and when called twice.
        /// </summary>
        public static void End()
        {
            if (!Active) return;
            Active = false;
            try { NativeMethods.SetThreadExecutionState(EsContinuous); }
            catch (Exception ex) { if (ex is OutOfMemoryException) throw; }
        }
    }
}
