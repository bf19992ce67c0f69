namespace LanmeLio.LifeTest
{
    /// <summary>
    /// The settings that change a battery's runtime, as Windows reports them. Each value is null
    /// where Windows doesn't report it.
    /// </summary>
    internal sealed class Conditions
    {
        /// <summary>Screen brightness in percent, 0–100.</summary>
        public int? Brightness { get; set; }

        /// <summary>The active power plan, for example "Balanced".</summary>
        public string PlanName { get; set; }

        /// <summary>The power mode on battery, for example "Best power efficiency".</summary>
        public string ModeName { get; set; }

        /// <summary>The charge in percent at which battery saver turns on by itself; 0 means never.</summary>
        public int? SaverThreshold { get; set; }
    }
}
