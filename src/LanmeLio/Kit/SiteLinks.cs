using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeLio.Kit
{
    /// <summary>
    /// Addresses on the site with query parameters. Go("guide", P("topic", "battery-life-test"))
    /// is "https://lanmelio.com/go/guide?topic=battery-life-test"; empty values are left out and
    /// every key and value is escaped.
    /// </summary>
    internal static class SiteLinks
    {
        public static string Go(string target, Dictionary<string, string> query)
        {
            string url = AppInfo.SiteUrl("/go/" + Uri.EscapeDataString(target));
            var parts = (query ?? new Dictionary<string, string>())
                .Where(kv => !string.IsNullOrEmpty(kv.Value))
                .Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value))
                .ToArray();
            return parts.Length == 0 ? url : url + "?" + string.Join("&", parts);
        }

        public static Dictionary<string, string> P(string key, string value)
        {
            var p = new Dictionary<string, string>();
            With(p, key, value);
            return p;
        }

        /// <summary>Adds or replaces a parameter; an empty value is not added.</summary>
        public static void With(Dictionary<string, string> query, string key, string value)
        {
            if (!string.IsNullOrEmpty(value)) query[key] = value;
        }

        /// <summary>
        /// The parameters that identify a model for the battery finder: maker, model, family and
        /// product code where known; none without a machine. No serial numbers or names.
        /// </summary>
        public static Dictionary<string, string> Machine(MachineInfo machine)
        {
            var p = new Dictionary<string, string>();
            if (machine == null) return p;
            With(p, "maker", machine.Manufacturer);
            With(p, "model", machine.Model);
            With(p, "family", machine.Family);
            With(p, "sku", machine.ProductCode);
            return p;
        }
    }
}
