using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Kit;
using LanmeLio.LifeTest;
using Xunit;

namespace BatteryLifeTest.Tests
{
    /// <summary>
    /// Drives MainWindow as a user does: starts it with command-line flags, waits for what it
    /// shows, clicks its buttons by their text and answers its dialogs.
    /// </summary>
    internal sealed class Window : IDisposable
    {
        private readonly List<string> answers = new List<string>();
        private readonly System.Windows.Forms.Timer answerer = new System.Windows.Forms.Timer { Interval = 50 };

        public Window(params string[] args)
        {
            AppInfo.Init("LanmeLio Battery Life Test", "lifetest", Program.Version);
            Form = new MainWindow(Options.Parse(args));
            answerer.Tick += delegate { Answer(); };
            answerer.Start();
            Form.Show();
            Pump(() => Cards().Any(c => !(c is MessageCard)) || Cards().Any(c => c is MessageCard && Button("Try again") != null), 20000);
        }

        public MainWindow Form { get; private set; }

        /// <summary>Lets the window work until the condition holds; fails after the timeout.</summary>
        public void Pump(Func<bool> until, int timeoutMs = 20000)
        {
            var sw = Stopwatch.StartNew();
            while (!until())
            {
                if (sw.ElapsedMilliseconds > timeoutMs) Assert.True(false, "timed out waiting");
                Application.DoEvents();
                Thread.Sleep(5);
            }
            Application.DoEvents();
        }

        /// <summary>The cards on show, top to bottom.</summary>
        public List<CardBase> Cards()
        {
            return All<CardBase>(Form).Where(c => c.Visible && c.Parent != null && c.Parent.Visible).OrderBy(c => c.Top).ThenBy(c => c.Left).ToList();
        }

        public T Card<T>(string title = null) where T : CardBase
        {
            return Cards().OfType<T>().FirstOrDefault(c => title == null || c.Title == title);
        }

        /// <summary>The visible button with this text, in the header or on a card on show.</summary>
        public FlatButton Button(string text)
        {
            return All<FlatButton>(Form).FirstOrDefault(b => b.Text == text && Shown(b));
        }

        public void Click(string text)
        {
            FlatButton b = Button(text);
            Assert.True(b != null, "no button \"" + text + "\"");
            Assert.True(b.Enabled, "\"" + text + "\" is disabled");
            b.PerformClick();
            Application.DoEvents();
        }

        /// <summary>Clicks the button with this text on the next dialog that opens.</summary>
        public void WillAnswer(string text)
        {
            answers.Add(text);
        }

        private void Answer()
        {
            if (answers.Count == 0) return;
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (f == Form) continue;
                Button b = All<Button>(f).FirstOrDefault(x => x.Text.Replace("&", "") == answers[0]);
                if (b == null) continue;
                answers.RemoveAt(0);
                b.PerformClick();
                return;
            }
        }

        private static bool Shown(Control c)
        {
            for (; c != null; c = c.Parent) if (!c.Visible) return false;
            return true;
        }

        public static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (T inner in All<T>(c)) yield return inner;
            }
        }

        public void Dispose()
        {
            answerer.Dispose();
            if (!Form.IsDisposed) Form.Close();
            Form.Dispose();
            Application.DoEvents();
        }
    }
}
