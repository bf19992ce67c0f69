using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LanmeLio.Kit
{
    /// <summary>
    /// What this PC is: maker and model, whether it is a laptop with a battery, Windows and the
    /// processor. Collect reads it from Windows; each field stays null, 0 or false where nothing
    /// answers. It holds no serial numbers and no user or machine names.
    /// </summary>
    internal sealed class MachineInfo
    {
        private const int Timeout = 5000;

        /// <summary>
        /// Values firmware leaves in the maker, model and family fields when the builder did not
        /// fill them. Compared case-insensitively after trimming.
        /// </summary>
        private static readonly HashSet<string> Placeholders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "System Product Name", "System manufacturer", "System Name", "System Version", "To be filled by O.E.M.",
            "O.E.M.", "OEM", "Default string", "Default", "Not Applicable", "Not Available", "Not Specified", "None",
            "Unknown", "Undefined", "Invalid", "Product Name", "Type1ProductConfigId", "Type1Family", "x.x", "0",
            "123456789"
        };

        /// <summary>
        /// Short names for makers whose firmware spells them out: a maker starting with the key
        /// (case-insensitive) is shown as the value, e.g. "Dell Inc." as "Dell".
        /// </summary>
        private static readonly string[,] Makers =
        {
            { "Dell", "Dell" }, { "Hewlett-Packard", "HP" }, { "HP", "HP" }, { "LENOVO", "Lenovo" },
            { "ASUSTeK", "ASUS" }, { "ASUS", "ASUS" }, { "Acer", "Acer" }, { "Microsoft", "Microsoft" },
            { "Samsung", "Samsung" }, { "Micro-Star", "MSI" }, { "MSI", "MSI" }, { "Gigabyte", "Gigabyte" },
            { "TOSHIBA", "Toshiba" }, { "Dynabook", "Dynabook" }, { "FUJITSU", "Fujitsu" }, { "Apple", "Apple" },
            { "HUAWEI", "Huawei" }, { "HONOR", "Honor" }, { "Xiaomi", "Xiaomi" }, { "Razer", "Razer" },
            { "Google", "Google" }, { "LG Electronics", "LG" }, { "Panasonic", "Panasonic" }, { "Sony", "Sony" },
            { "VAIO", "VAIO" }, { "Medion", "Medion" }, { "Framework", "Framework" }, { "Getac", "Getac" },
            { "CHUWI", "Chuwi" }, { "Schenker", "Schenker" }, { "TUXEDO", "TUXEDO" }, { "System76", "System76" }
        };

        /// <summary>
        /// Legal and generic suffixes dropped from an unknown maker, up to three: "Contoso Co.,
        /// Ltd." gives "Contoso", "Parallels International GmbH." gives "Parallels".
        /// </summary>
        private static readonly Regex MakerSuffix = new Regex(
            @"[\s,]+(inc|incorporated|corp|corporation|co\.,?\s*ltd|co|ltd|limited|llc|gmbh|ag|s\.?a|b\.?v|computer|technology|international|electronics)\.?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Hypervisors as they show in maker or model; matched as whole words, case-insensitive.</summary>
        private static readonly Regex VirtualMarks = new Regex(
            @"\b(vmware|virtualbox|innotek|virtual machine|qemu|kvm|xen|hvm domu|parallels|bochs)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Chassis types of a portable PC: portable, laptop, notebook, hand held, sub notebook, tablet, convertible, detachable.</summary>
        private static readonly int[] PortableChassis = { 8, 9, 10, 11, 14, 30, 31, 32 };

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
        /// The model as people know it, with the maker in front once: "HP" + "HP EliteBook 840
        /// G5" gives "HP EliteBook 840 G5", "Dell Inc." + "Latitude 7490" gives "Dell Latitude
        /// 7490". Lenovo's Model is a type code ("20L5CTO1WW"), so Lenovo uses Family: "LENOVO" +
        /// "ThinkPad T480" gives "Lenovo ThinkPad T480" (the type code only when there is no
        /// family). A missing or placeholder maker gives the model alone. Null when the model is
        /// missing or a placeholder such as "System Product Name" or "To be filled by O.E.M.".
        /// </summary>
        public string FriendlyModel
        {
            get
            {
                string maker = MakerName(Manufacturer);
                string model = Clean(Model);
                if (maker == "Lenovo") model = Clean(Family) ?? model;
                if (model == null) return null;
                if (maker == null || StartsWithWord(model, maker)) return model;
                return maker + " " + model;
            }
        }

        /// <summary>The friendly model, or "This PC" when nothing useful is known.</summary>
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
        /// Reads this PC from WMI (root\cimv2, each query with a 5-second timeout) and the
        /// registry. A laptop is a PC whose PCSystemType is mobile (2) or slate (8), or whose
        /// enclosure is a portable chassis. Cores and threads add up over all processor sockets.
        /// Never throws (except out of memory); under Mono on Linux everything stays empty.
        /// </summary>
        public static MachineInfo Collect()
        {
            var m = new MachineInfo();
            try { ReadComputerSystem(m); } catch (Exception ex) { if (ex is OutOfMemoryException) throw; }
            try { ReadEnclosure(m); } catch (Exception ex) { if (ex is OutOfMemoryException) throw; }
            try { ReadOs(m); } catch (Exception ex) { if (ex is OutOfMemoryException) throw; }
            try { ReadRegistry(m); } catch (Exception ex) { if (ex is OutOfMemoryException) throw; }
            try { ReadProcessor(m); } catch (Exception ex) { if (ex is OutOfMemoryException) throw; }
            try { m.HasBattery = Wmi.Query(@"root\cimv2", "SELECT BatteryStatus FROM Win32_Battery", Timeout).Count > 0; }
            catch (Exception ex) { if (ex is OutOfMemoryException) throw; }
            return m;
        }

        private static void ReadComputerSystem(MachineInfo m)
        {
            List<Dictionary<string, object>> rows = Wmi.Query(@"root\cimv2",
                "SELECT Manufacturer, Model, SystemFamily, SystemSKUNumber, PCSystemType FROM Win32_ComputerSystem", Timeout);
            // SystemFamily and SystemSKUNumber came with Windows 10; older Windows refuses the
            // whole query, so it is asked again without them.
            if (rows.Count == 0)
                rows = Wmi.Query(@"root\cimv2", "SELECT Manufacturer, Model, PCSystemType FROM Win32_ComputerSystem", Timeout);
            if (rows.Count == 0) return;
            Dictionary<string, object> row = rows[0];
            m.Manufacturer = Clean(Str(row, "Manufacturer"));
            m.Model = Clean(Str(row, "Model"));
            m.Family = Clean(Str(row, "SystemFamily"));
            // Lenovo's SKU reads "LENOVO_MT_20L5_BU_Think_FM_ThinkPad T480"; its type code
            // (the Model) is the better product code.
            string sku = Clean(Str(row, "SystemSKUNumber"));
            if (MakerName(m.Manufacturer) == "Lenovo" && (sku == null || sku.StartsWith("LENOVO_", StringComparison.OrdinalIgnoreCase))) sku = m.Model;
            m.ProductCode = sku;
            long? type = Wmi.Long(row, "PCSystemType");
            if (type == 2 || type == 8) m.IsLaptop = true;
        }

        private static void ReadEnclosure(MachineInfo m)
        {
            foreach (Dictionary<string, object> row in Wmi.Query(@"root\cimv2", "SELECT ChassisTypes FROM Win32_SystemEnclosure", Timeout))
            {
                object types;
                if (!row.TryGetValue("ChassisTypes", out types)) continue;
                var list = types as IEnumerable;
                if (list == null || types is string) continue;
                foreach (object t in list)
                {
                    long? n = Number(t);
                    if (n != null && Array.IndexOf(PortableChassis, (int)n.Value) >= 0) m.IsLaptop = true;
                }
            }
        }

        private static void ReadOs(MachineInfo m)
        {
            List<Dictionary<string, object>> rows = Wmi.Query(@"root\cimv2", "SELECT Caption, BuildNumber FROM Win32_OperatingSystem", Timeout);
            if (rows.Count == 0) return;
            m.OsName = Clean(Str(rows[0], "Caption"));
            long? build = Wmi.Long(rows[0], "BuildNumber");
            if (build != null && build.Value > 0 && build.Value < int.MaxValue) m.OsBuild = (int)build.Value;
        }

        /// <summary>
        /// DisplayVersion ("23H2") exists from Windows 10 20H2; older builds have ReleaseId
        /// ("1909"). The build comes from CurrentBuild when WMI gave none. The 64-bit view is read
        /// so a 32-bit process sees the same key.
        /// </summary>
        private static void ReadRegistry(MachineInfo m)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                if (key == null) return;
                m.OsDisplayVersion = Clean(key.GetValue("DisplayVersion") as string) ?? Clean(key.GetValue("ReleaseId") as string);
                int build;
                if (m.OsBuild == 0 && int.TryParse(key.GetValue("CurrentBuild") as string, NumberStyles.None, CultureInfo.InvariantCulture, out build))
                    m.OsBuild = build;
            }
        }

        private static void ReadProcessor(MachineInfo m)
        {
            List<Dictionary<string, object>> rows = Wmi.Query(@"root\cimv2", "SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor", Timeout);
            long cores = 0, threads = 0;
            foreach (Dictionary<string, object> row in rows)
            {
                if (m.CpuName == null) m.CpuName = CpuLabel(Str(row, "Name"));
                long? c = Wmi.Long(row, "NumberOfCores"), t = Wmi.Long(row, "NumberOfLogicalProcessors");
                if (c != null && c.Value > 0) cores += c.Value;
                if (t != null && t.Value > 0) threads += t.Value;
            }
            m.CpuCores = (int)Math.Min(cores, int.MaxValue);
            m.CpuThreads = (int)Math.Min(threads, int.MaxValue);
        }

        /// <summary>
        /// The processor's name without marks, clock and padding: "Intel(R) Core(TM) i5-8350U CPU
        /// @ 1.70GHz" gives "Intel Core i5-8350U".
        /// </summary>
        private static string CpuLabel(string name)
        {
            if (name == null) return null;
            string s = Regex.Replace(name, @"\((R|TM|C)\)|®|™", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            s = Regex.Replace(s, @"\s*@.*$", "");
            s = Regex.Replace(s, @"\s+CPU\b", "", RegexOptions.CultureInvariant);
            return Clean(s);
        }

        /// <summary>
        /// The maker's short name: a known maker by its usual name ("Dell Inc." gives "Dell",
        /// "LENOVO" gives "Lenovo"), another without its legal suffix. Null when missing or a
        /// placeholder.
        /// </summary>
        private static string MakerName(string manufacturer)
        {
            string s = Clean(manufacturer);
            if (s == null) return null;
            for (int i = 0; i < Makers.GetLength(0); i++)
            {
                if (StartsWithWord(s, Makers[i, 0])) return Makers[i, 1];
            }
            string stripped = s;
            for (int i = 0; i < 3; i++) stripped = MakerSuffix.Replace(stripped, "");
            return Clean(stripped) ?? s;
        }

        /// <summary>
        /// True when text starts with word, case-insensitive, followed by the end or a character
        /// that is not a letter or digit: "Dell Inc." starts with "Dell", "HPE" does not start
        /// with "HP".
        /// </summary>
        private static bool StartsWithWord(string text, string word)
        {
            return text.StartsWith(word, StringComparison.OrdinalIgnoreCase)
                && (text.Length == word.Length || !char.IsLetterOrDigit(text[word.Length]));
        }

        /// <summary>Trimmed, inner runs of spaces made one; null when empty or a placeholder.</summary>
        private static string Clean(string s)
        {
            if (s == null) return null;
            s = Regex.Replace(s, @"\s+", " ").Trim();
            if (s.Length == 0 || Placeholders.Contains(s)) return null;
            return s;
        }

        private static string Str(Dictionary<string, object> row, string key)
        {
            object v;
            return row.TryGetValue(key, out v) ? v as string : null;
        }

        private static long? Number(object v)
        {
            if (v == null || v is bool) return null;
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); }
            catch (FormatException) { return null; }
            catch (InvalidCastException) { return null; }
            catch (OverflowException) { return null; }
        }
    }
}
