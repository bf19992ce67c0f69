using System;

namespace LanmeLio.LifeTest
{
    // One look at the battery, as Windows and the battery itself report it.
    internal sealed class BatteryReading
    {
        public BatteryReading()
        {
            // Local time, stamped when the reading is created.
            Time = DateTime.Now;
        }

        public DateTime Time { get; set; }
        public bool Found { get; set; }
        public int Packs { get; set; }
        public double? WindowsPercent { get; set; }   // the % Windows shows
        public bool? OnAc { get; set; }
        public bool Charging { get; set; }
        public bool Discharging { get; set; }
        public bool BatterySaver { get; set; }
        public bool Critical { get; set; }
        public long? RemainingMWh { get; set; }
        public long? FullMWh { get; set; }
        public long? DesignMWh { get; set; }
        public long? RateMW { get; set; }             // negative while discharging
        public long? VoltageMV { get; set; }
        public int? WindowsSecondsLeft { get; set; }
        public bool RelativeOnly { get; set; }
        public string Source { get; set; }

        // Remaining against full capacity, clamped to 0–100.
        public double? GaugePercent
        {
            get
            {
                if (RemainingMWh == null || FullMWh == null || FullMWh.Value <= 0) return null;
                // Clamped because remaining can briefly exceed full or go negative in the
                // battery's own figures.
                return Math.Max(0, Math.Min(100, RemainingMWh.Value * 100.0 / FullMWh.Value));
            }
        }

        // What Windows shows when it shows something, otherwise the gauge.
        public double? Percent
        {
            // Windows' value wins even when the gauge is available.
            get { return WindowsPercent ?? GaugePercent; }
        }

        public double? HealthPercent
        {
            get
            {
                if (FullMWh == null || DesignMWh == null || DesignMWh.Value <= 0) return null;
                // Same 130 cap as Analyzer, so both health figures agree.
                return Math.Min(130, FullMWh.Value * 100.0 / DesignMWh.Value);
            }
        }

        // Draw in watts, positive while discharging; 0 when discharging without a negative rate.
        public double? DrawW
        {
            get
            {
                // A negative rate means discharge; −8500 mW gives 8.5 W.
                if (RateMW != null && RateMW.Value < 0) return -RateMW.Value / 1000.0;
                // Null when the rate is unknown or the battery isn't discharging.
                if (RateMW == null || !Discharging) return null;
                return 0;
            }
        }
    }

    internal sealed class RealBattery : IBatterySource
    {
        public bool Simulated { get { return false; } }

        public BatteryReading Read(DateTime now)
        {
            // The time passed in is ignored; the reading stamps its own.
            return BatteryReader.Read();
        }
    }
}
