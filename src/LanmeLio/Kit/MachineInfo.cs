using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LanmeLio.Kit
{
    /// <summary>
    /// What this PC is. Collect reads the maker, model, family, product code and Windows build;
    /// each stays null or 0 where nothing answers (the other fields are the demo laptop's). It
    /// holds no serial numbers and no user or machine names.
    /// </summary>
    internal sealed class MachineInfo
    {
        private const int Timeout = 5000;

        // What firmware leaves in the maker and model fields when the builder did not fill them.
        private static readonly string[] Placeholders = { "System manufacturer", "System Product Name", "To be filled by O.E.M." };

        // Hypervisors as they show in maker or model; matched as whole words, case-insensitive.
        private static readonly Regex VirtualMarks = new Regex(
            @"\b(vmware|virtualbox|innotek|virtual machine|qemu|kvm|xen|hvm domu|parallels|bochs)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Family { get; set; }
        public string ProductCode { get; set; }
        public bool IsLaptop { get; set; }
        public bool HasBattery { get; set; }
        public string OsName { get; set; }
        public int OsBuild { get; set; }
        public string OsDisplayVersion { get; set; }
        public string CpuName { get; set; }
        public int CpuCores { get; set; }
        public int CpuThreads { get; set; }

        /// <summary>
        /// The model as people know it, with the maker's first word in front once: "HP" + "HP
        /// EliteBook 840 G5" gives "HP EliteBook 840 G5", "Dell Inc." + "Latitude 7490" gives
        /// "Dell Latitude 7490". Lenovo's Model is a type code ("20L5CTO1WW"), so Lenovo uses
        /// Family: "LENOVO" + "ThinkPad T480" gives "Lenovo ThinkPad T480" (the type code only
        /// when there is no family). Null when the model is missing or a placeholder such as
        /// "System Product Name".
        /// </summary>
        public string FriendlyModel
        {
            get
            {
                string maker = Clean(Manufacturer);
                string model = Clean(Model);
                if (maker != null) maker = maker.Split(' ')[0];
                if (IsLenovo(maker))
                {
                    maker = "Lenovo";
                    model = Clean(Family) ?? model;
                }
                if (model == null) return null;
                if (maker == null || (model + " ").StartsWith(maker + " ", StringComparison.OrdinalIgnoreCase)) return model;
                return maker + " " + model;
            }
        }

        public string DisplayName
        {
            get { return FriendlyModel ?? "This PC"; }
        }

        /// <summary>
        /// True when maker or model names a hypervisor: VMware, VirtualBox (innotek), Hyper-V
        /// ("Microsoft Corporation" / "Virtual Machine"), QEMU, KVM, Xen, Parallels or Bochs.
        /// </summary>
        public bool IsVirtualMachine
        {
            get { return VirtualMarks.IsMatch((Manufacturer ?? "") + " | " + (Model ?? "")); }
        }

        /// <summary>
        /// Reads this PC from WMI (root\cimv2, each query with a 5-second timeout). Under Mono on
        /// Linux everything stays empty.
        /// </summary>
        public static MachineInfo Collect()
        {
            var m = new MachineInfo();
            List<Dictionary<string, object>> rows = Wmi.Query(@"root\cimv2",
                "SELECT Manufacturer, Model, SystemFamily, SystemSKUNumber FROM Win32_ComputerSystem", Timeout);
            if (rows.Count > 0)
            {
                m.Manufacturer = Clean(Str(rows[0], "Manufacturer"));
                m.Model = Clean(Str(rows[0], "Model"));
                m.Family = Clean(Str(rows[0], "SystemFamily"));
                // Lenovo's SKU reads "LENOVO_MT_20L5_BU_Think_FM_ThinkPad T480"; its type code
                // (the Model) is the better product code.
                string sku = Clean(Str(rows[0], "SystemSKUNumber"));
                if (IsLenovo(m.Manufacturer) && (sku == null || sku.StartsWith("LENOVO_", StringComparison.OrdinalIgnoreCase))) sku = m.Model;
                m.ProductCode = sku;
            }
            rows = Wmi.Query(@"root\cimv2", "SELECT BuildNumber FROM Win32_OperatingSystem", Timeout);
            if (rows.Count > 0)
            {
                long? build = Wmi.Long(rows[0], "BuildNumber");
                if (build > 0 && build < int.MaxValue) m.OsBuild = (int)build.Value;
            }
            return m;
        }

        private static bool IsLenovo(string maker)
        {
            return string.Equals(maker, "LENOVO", StringComparison.OrdinalIgnoreCase);
        }

        // Trimmed; null when empty or a placeholder.
        private static string Clean(string s)
        {
            if (s == null) return null;
            s = s.Trim();
            if (s.Length == 0 || Array.IndexOf(Placeholders, s) >= 0) return null;
            return s;
        }

        private static string Str(Dictionary<string, object> row, string key)
        {
            object v;
            return row.TryGetValue(key, out v) ? v as string : null;
        }
    }
}
