using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// The program host: command-line helpers, the error log and the window's message loop.
    /// Options are written "--name value"; flags are "--name" alone. "--capture DIR" makes a
    /// capture run (the window saves a picture of itself into DIR once its content is ready, then
    /// closes) and "--background" starts the window minimized; both keep it free of dialogs.
    /// </summary>
    internal static class KitProgram
    {
        private static readonly object LogLock = new object();
        private static int exitCode;

        public static string CaptureDir { get; private set; }

        public static string CaptureName { get; private set; }

        public static bool Background { get; private set; }

        public static bool HasFlag(string[] args, string flag)
        {
            foreach (string a in args)
                if (string.Equals(a, flag, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// The value after the option's name, or null when the option is missing or is the last
        /// argument. For example "--run 2" gives "2".
        /// </summary>
        public static string Option(string[] args, string name)
        {
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        /// <summary>
        /// Runs the window made by createWindow until it closes and returns the exit code: 0, or 1
        /// after an unhandled error. An unhandled error is logged and shown, and ends a capture run.
        /// </summary>
        public static int Run(string[] args, Func<string[], AppWindow> createWindow)
        {
            CaptureDir = Option(args, "--capture");
            CaptureName = Option(args, "--screen") ?? "window";
            Background = HasFlag(args, "--background");
            exitCode = 0;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += OnThreadException;
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
            {
                Exception ex = e.ExceptionObject as Exception;
                if (ex != null) LogError(ex);
            };
            try
            {
                using (AppWindow window = createWindow(args)) Application.Run(window);
            }
            finally
            {
                Application.ThreadException -= OnThreadException;
            }
            return exitCode;
        }

        private static void OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            LogError(e.Exception);
            exitCode = 1;
            if (CaptureDir != null || Background) { Application.Exit(); return; }
            MessageBox.Show("Something went wrong: " + e.Exception.Message + "\n\nThe details are in " + LogPath + ".",
                AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static string LogPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LanmeLio", "Logs", (AppInfo.ShortName ?? "app") + ".log");
            }
        }

        /// <summary>
        /// Writes the error with its time to standard error and to the log file. A log that can't
        /// be written is left alone: logging never throws.
        /// </summary>
        public static void LogError(Exception ex)
        {
            string entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + ex + Environment.NewLine;
            lock (LogLock)
            {
                try { Console.Error.Write(entry); }
                catch (IOException) { }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    File.AppendAllText(LogPath, entry);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
