using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>Opens addresses in the system's browser.</summary>
    internal static class Links
    {
        /// <summary>
        /// Hands the address to the system; where it can't be opened, the failure is logged and
        /// nothing else happens. Nothing opens in a capture or background run.
        /// </summary>
        public static void Open(IWin32Window owner, string url)
        {
            if (string.IsNullOrEmpty(url) || KitProgram.CaptureDir != null || KitProgram.Background) return;
            try
            {
                using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { }
            }
            catch (System.ComponentModel.Win32Exception ex) { KitProgram.LogError(ex); }
            catch (InvalidOperationException ex) { KitProgram.LogError(ex); }
            catch (System.IO.FileNotFoundException ex) { KitProgram.LogError(ex); }
        }
    }
}
