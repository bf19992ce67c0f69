namespace LanmeLio.Kit
{
    /// <summary>
    /// The app's name, short name and version, set once at start, and the site's addresses.
    /// </summary>
    internal static class AppInfo
    {
        public const string Site = "https://lanmelio.com";

        /// <summary>Called first thing in Main, for example ("LanmeLio Battery Life Test", "lifetest", "1.0").</summary>
        public static void Init(string productName, string shortName, string version)
        {
            ProductName = productName;
            ShortName = shortName;
            Version = version;
        }

        public static string ProductName { get; private set; }

        /// <summary>A short, lower-case name for files and links, for example "lifetest".</summary>
        public static string ShortName { get; private set; }

        public static string Version { get; private set; }

        /// <summary>A page on the site: SiteUrl("/battery-analyzer") is "https://lanmelio.com/battery-analyzer".</summary>
        public static string SiteUrl(string path)
        {
            return Site + (string.IsNullOrEmpty(path) || path[0] == '/' ? path : "/" + path);
        }
    }
}
