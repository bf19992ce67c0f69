using System;

namespace LanmeLio.LifeTest
{
    /// <summary>
    /// Where readings come from: the real battery through Windows, or a simulated one.
    /// </summary>
    internal interface IBatterySource
    {
        bool Simulated { get; }

        /// <summary>One reading at the given (possibly simulated) time.</summary>
        BatteryReading Read(DateTime now);
    }
}
