using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using LanmeLio.Kit;

namespace LanmeLio.LifeTest
{
    /// <summary>
    /// Reads the settings that change a battery's runtime, as Windows reports them: screen
    /// brightness, power plan, power mode and the battery saver threshold. Each value is null
    /// where Windows doesn't answer, and nothing here throws (except out of memory); under Mono on
    /// Linux every value stays null.
    /// </summary>
    internal static class SystemProbe
    {
        private const int Timeout = 5000;

        private static readonly Guid BestEfficiency = new Guid("961cc777-2547-4f9d-8174-7d86181b8a7a");
        private static readonly Guid BalancedOverlay = new Guid("3af9b8d9-7c97-431d-ad78-34a8bfea439f");
        private static readonly Guid BestPerformance = new Guid("ded574b5-45a0-4f42-8737-46345c09c238");

        // "Energy saver settings", and in it "Turn battery saver on automatically at" (a charge in
        // percent, 0 for never).
        private static readonly Guid SaverSubgroup = new Guid("de830923-a562-41af-a086-e3a2c6bad2da");
        private static readonly Guid SaverThresholdSetting = new Guid("e69653ca-cf7f-4f05-aa73-cb833fa90ad4");

        private const int Windows11Build = 22000;   // the power modes were renamed here

        /// <summary>
        /// All four settings at once. osBuild picks the power mode names: build 22000 and up
        /// (Windows 11) gives "Best power efficiency", "Balanced", "Best performance"; an earlier
        /// build (Windows 10) gives "Better battery", "Better performance", "Best performance".
        /// An unknown build (0) gets the Windows 11 names.
        /// </summary>
        public static Conditions Read(int osBuild)
        {
            var c = new Conditions();
            c.Brightness = ReadBrightness();
            c.PlanName = ReadPlanName();
            // The registry key may be missing or refused, and powrprof absent (Mono on Linux).
            try { c.ModeName = ReadModeName(osBuild); }
            catch (Exception ex) { if (ex is OutOfMemoryException) throw; }
            try { c.SaverThreshold = ReadSaverThreshold(); }
            catch (Exception ex) { if (ex is OutOfMemoryException) throw; }
            return c;
        }

        /// <summary>
        /// The built-in screen's brightness in percent (WmiMonitorBrightness.CurrentBrightness):
        /// the first active monitor that reports one, else the first row. Null with no such
        /// screen (external monitors don't report it), or a value outside 0–100.
        /// </summary>
        public static int? ReadBrightness()
        {
            List<Dictionary<string, object>> rows = Wmi.Query(@"root\wmi", "SELECT CurrentBrightness, Active FROM WmiMonitorBrightness", Timeout);
            long? first = null;
            foreach (Dictionary<string, object> row in rows)
            {
                long? v = Wmi.Long(row, "CurrentBrightness");
                if (v == null || v.Value < 0 || v.Value > 100) continue;
                if (Wmi.Bool(row, "Active") != false) return (int)v.Value;
                if (first == null) first = v;
            }
            return first == null ? (int?)null : (int)first.Value;
        }

        private static string ReadPlanName()
        {
            List<Dictionary<string, object>> rows = Wmi.Query(@"root\cimv2\power", "SELECT ElementName, IsActive FROM Win32_PowerPlan", Timeout);
            foreach (Dictionary<string, object> row in rows)
            {
                if (Wmi.Bool(row, "IsActive") != true) continue;
                object name;
                string s = row.TryGetValue("ElementName", out name) ? (name as string) : null;
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            }
            return null;
        }

        // The power mode on battery, from the overlay scheme in ActiveOverlayDcPowerScheme: all
        // zeros counts as balanced; another or missing value gives null.
        private static string ReadModeName(int osBuild)
        {
            object value;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes"))
            {
                if (key == null) return null;
                value = key.GetValue("ActiveOverlayDcPowerScheme");
            }
            Guid overlay;
            if (!Guid.TryParse(value as string ?? "", out overlay)) return null;
            bool windows10 = osBuild > 0 && osBuild < Windows11Build;
            if (overlay == BestEfficiency) return windows10 ? "Better battery" : "Best power efficiency";
            if (overlay == Guid.Empty || overlay == BalancedOverlay) return windows10 ? "Better performance" : "Balanced";
            if (overlay == BestPerformance) return "Best performance";
            return null;
        }

        // Null when powrprof does not answer or the value is above 100.
        private static int? ReadSaverThreshold()
        {
            IntPtr scheme;
            if (NativeMethods.PowerGetActiveScheme(IntPtr.Zero, out scheme) != 0 || scheme == IntPtr.Zero) return null;
            try
            {
                Guid schemeGuid = (Guid)Marshal.PtrToStructure(scheme, typeof(Guid));
                Guid subgroup = SaverSubgroup, setting = SaverThresholdSetting;
                uint value;
                if (NativeMethods.PowerReadDCValueIndex(IntPtr.Zero, ref schemeGuid, ref subgroup, ref setting, out value) != 0) return null;
                return value <= 100 ? (int)value : (int?)null;
            }
            finally { NativeMethods.LocalFree(scheme); }
        }
    }
}
