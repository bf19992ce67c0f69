namespace LanmeLio.LifeTest
{
    /// <summary>
    /// The settings that change a battery's runtime, as Windows reports them. Each value is null
    /// where Windows doesn't report it.
    /// </summary>
    internal sealed class Conditions
    {
        public int? Brightness { get; set; }       // screen brightness in percent, 0–100
        public string PlanName { get; set; }       // the active power plan, e.g. "Balanced"
        public string ModeName { get; set; }       // the power mode on battery, e.g. "Best power efficiency"
        public int? SaverThreshold { get; set; }   // charge % at which battery saver turns on by itself; 0 = never
    }
}
