using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>Opens addresses in the system's browser.</summary>
    internal static class Links
    {
        /// <summary>
        /// Hands the address to the system: the shell on Windows, xdg-open elsewhere. Where it
        /// can't be opened, the failure is logged and nothing else happens. Nothing opens in a
        /// capture or background run.
        /// </summary>
        public static void Open(IWin32Window owner, string url)
        {
            if (string.IsNullOrEmpty(url) || KitProgram.CaptureDir != null || KitProgram.Background) return;
            try
            {
                bool unix = Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX;
                using (Process.Start(unix ? new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false }
                                          : new ProcessStartInfo(url) { UseShellExecute = true })) { }
            }
            catch (System.ComponentModel.Win32Exception ex) { KitProgram.LogError(ex); }
            catch (InvalidOperationException ex) { KitProgram.LogError(ex); }
            catch (System.IO.FileNotFoundException ex) { KitProgram.LogError(ex); }
        }
    }
}
