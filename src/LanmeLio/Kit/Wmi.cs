using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Runtime.CompilerServices;

namespace LanmeLio.Kit
{
    /// <summary>
    /// Runs WMI queries and reads their values. A query that WMI does not answer gives no rows
    /// instead of an error, so callers treat "no rows" as "nothing reported".
    /// </summary>
    internal static class Wmi
    {
        /// <summary>
        /// Runs query in scope (for example @"root\cimv2", "SELECT Model FROM
        /// Win32_ComputerSystem") and returns one dictionary per row, property name to value, with
        /// names matched case-insensitively as WMI does. WMI's connection and enumeration wait at
        /// most timeoutMs each. On any error, or where there is no WMI (Mono on Linux), the result
        /// is an empty list. Only OutOfMemoryException is thrown. Failures are not logged: they
        /// repeat on every poll on a machine without WMI.
        /// </summary>
        public static List<Dictionary<string, object>> Query(string scope, string query, int timeoutMs)
        {
            try { return Run(scope, query, timeoutMs); }
            catch (Exception ex)
            {
                if (ex is OutOfMemoryException) throw;
                return new List<Dictionary<string, object>>();   // no WMI here, or it refused the query
            }
        }

        // All System.Management use sits here and is not inlined, so that where the assembly
        // can't load, the failure is thrown inside Query's try.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<Dictionary<string, object>> Run(string scope, string query, int timeoutMs)
        {
            var rows = new List<Dictionary<string, object>>();
            TimeSpan timeout = TimeSpan.FromMilliseconds(Math.Max(1, timeoutMs));
            var connection = new ConnectionOptions();
            connection.Timeout = timeout;
            var enumeration = new EnumerationOptions();
            enumeration.Timeout = timeout;
            enumeration.ReturnImmediately = true;
            enumeration.Rewindable = false;
            var managementScope = new ManagementScope(scope, connection);
            using (var searcher = new ManagementObjectSearcher(managementScope, new ObjectQuery(query), enumeration))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementBaseObject item in results)
                {
                    using (item)
                    {
                        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        foreach (PropertyData p in item.Properties) row[p.Name] = p.Value;
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>The row's WMI boolean; null when the row or key is missing or the value isn't a bool.</summary>
        public static bool? Bool(Dictionary<string, object> row, string key)
        {
            object v = Value(row, key);
            return v is bool ? (bool)v : (bool?)null;
        }

        /// <summary>
        /// The row's value as a long, from any integer type WMI hands back (byte, sbyte, short,
        /// ushort, int, uint, long, ulong) or a string of digits ("22631", "-5", read with the
        /// invariant culture). Null when the row or key is missing, the value is null, does not
        /// fit a long (a ulong above long.MaxValue) or is anything else.
        /// </summary>
        public static long? Long(Dictionary<string, object> row, string key)
        {
            object v = Value(row, key);
            if (v is byte) return (byte)v;
            if (v is sbyte) return (sbyte)v;
            if (v is short) return (short)v;
            if (v is ushort) return (ushort)v;
            if (v is int) return (int)v;
            if (v is uint) return (uint)v;
            if (v is long) return (long)v;
            if (v is ulong)
            {
                ulong u = (ulong)v;
                return u <= long.MaxValue ? (long)u : (long?)null;
            }
            string s = v as string;
            if (s != null)
            {
                long n;
                if (long.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n)) return n;
            }
            return null;
        }

        private static object Value(Dictionary<string, object> row, string key)
        {
            if (row == null || key == null) return null;
            object v;
            return row.TryGetValue(key, out v) ? v : null;
        }
    }
}
