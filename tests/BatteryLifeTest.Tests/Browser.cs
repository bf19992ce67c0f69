using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BatteryLifeTest.Tests
{
    /// <summary>
    /// Stands in for the system's URL handler: an xdg-open on the PATH that writes down each
    /// address handed to it, so tests see what a click would open in the browser.
    /// </summary>
    internal static class Browser
    {
        private static readonly string Dir = Temp.Dir();
        private static readonly string Log = Path.Combine(Dir, "opened.txt");

        static Browser()
        {
            string script = Path.Combine(Dir, "xdg-open");
            File.WriteAllText(script, "#!/bin/sh\nprintf '%s\\n' \"$1\" >> '" + Log + "'\n");
            using (Process p = Process.Start("chmod", "+x \"" + script + "\"")) p.WaitForExit();
            Environment.SetEnvironmentVariable("PATH", Dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>Runs the click and returns the address it opened.</summary>
        public static string Opened(Action click)
        {
            File.WriteAllText(Log, "");
            click();
            var sw = Stopwatch.StartNew();
            while (File.ReadAllText(Log).Length == 0 && sw.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return File.ReadAllText(Log).Trim();
        }
    }
}
