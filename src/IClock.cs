using System;

namespace LanmeLio.LifeTest
{
    /// <summary>
    /// The time a test runs on: the wall clock for a real battery, or a faster simulated clock.
    /// </summary>
    internal interface IClock
    {
        DateTime Now { get; }

        /// <summary>Simulated seconds per real second: 1 for the wall clock, 60 for the demo.</summary>
        double Speed { get; }
    }
}
