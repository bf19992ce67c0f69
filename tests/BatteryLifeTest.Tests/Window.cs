using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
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
        private readonly List<KeyValuePair<string, Action<Form>>> answers = new List<KeyValuePair<string, Action<Form>>>();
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
                if (sw.ElapsedMilliseconds > timeoutMs) Assert.Fail("timed out waiting");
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

        /// <summary>Opens the result of the run with this label (null for none) from the history.</summary>
        public void OpenRun(string label)
        {
            Click("History");
            int index = Field<List<TestRun>>("runs").FindIndex(r => r.Label == label);
            All<FlatButton>(Card<ItemsCard>("All tests")).Where(b => b.Text == "Open").OrderBy(b => b.Top).ElementAt(index).PerformClick();
            Application.DoEvents();
        }

        /// <summary>The visible button with this text, in the header or on a card on show (or on this card).</summary>
        public FlatButton Button(string text, Control within = null)
        {
            return All<FlatButton>(within ?? Form).FirstOrDefault(b => b.Text == text && Shown(b));
        }

        public void Click(string text, Control within = null)
        {
            FlatButton b = Button(text, within);
            Assert.True(b != null, "no button \"" + text + "\"");
            Assert.True(b.Enabled, "\"" + text + "\" is disabled");
            b.PerformClick();
            Application.DoEvents();
        }

        /// <summary>
        /// Clicks the button with this text on the next dialog that opens, after fill has filled
        /// it in; the dialog's caption goes to Asked.
        /// </summary>
        public void WillAnswer(string text, Action<Form> fill = null)
        {
            answers.Add(new KeyValuePair<string, Action<Form>>(text, fill));
        }

        public List<string> Asked = new List<string>();

        /// <summary>True once every answer has been given.</summary>
        public bool Answered { get { return answers.Count == 0; } }

        private void Answer()
        {
            if (answers.Count == 0) return;
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (f == Form) continue;
                Button b = All<Button>(f).FirstOrDefault(x => x.Text.Replace("&", "") == answers[0].Key);
                if (b == null) continue;
                Action<Form> fill = answers[0].Value;
                answers.RemoveAt(0);
                Asked.Add(f.Text);
                if (fill != null) fill(f);
                b.PerformClick();
                return;
            }
        }

        /// <summary>
        /// Everything a card shows as text: its title and note, and the strings it holds, also
        /// in its rows and metrics, joined by " | ".
        /// </summary>
        public static string Says(object card)
        {
            var parts = new List<string>();
            Collect(card, parts, 0);
            return string.Join(" | ", parts);
        }

        private static void Collect(object o, List<string> parts, int depth)
        {
            if (o == null || depth > 6 || (depth > 0 && o is Control) || o is Delegate) return;
            Type type = o.GetType();
            if (o is string) parts.Add((string)o);
            else if (o is System.Collections.IEnumerable)
                foreach (object x in (System.Collections.IEnumerable)o) Collect(x, parts, depth + 1);
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
                Collect(type.GetProperty("Key").GetValue(o), parts, depth + 1);
            else
                for (Type t = type; t != null && t.Namespace != null && t.Namespace.StartsWith("LanmeLio", StringComparison.Ordinal); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                        Collect(f.GetValue(o), parts, depth + 1);
        }

        /// <summary>Clicks the tile with this title on a choice card.</summary>
        public void Choose(string card, string tile)
        {
            ChoiceTile t = All<ChoiceTile>(Card<ChoiceCard>(card)).Single(x => x.TitleText == tile);
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(t, new object[] { EventArgs.Empty });
            Application.DoEvents();
        }

        /// <summary>
        /// Presses a key as the keyboard does: the control that has the focus (Mono's XplatUI
        /// knows which) gets the key-down message first.
        /// </summary>
        public void Press(Keys key)
        {
            var focus = (IntPtr)Type.GetType("System.Windows.Forms.XplatUI, System.Windows.Forms").GetMethod("GetFocus", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            Message down = Message.Create(focus, 0x0100, (IntPtr)(int)key, IntPtr.Zero);   // WM_KEYDOWN
            Control.FromHandle(focus).PreProcessMessage(ref down);
            Application.DoEvents();
        }

        /// <summary>A private field of the window, for what a user sees only as pixels.</summary>
        public T Field<T>(string name)
        {
            return (T)typeof(MainWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
        }

        /// <summary>The context menu on show (Mono keeps every tool strip in ToolStripManager).</summary>
        public ContextMenuStrip Menu()
        {
            var strips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            return strips.Select(r => r.Target).OfType<ContextMenuStrip>().LastOrDefault(m => m.Visible);
        }

        /// <summary>The control painted into a bitmap of its size, as it paints on screen.</summary>
        public static System.Drawing.Bitmap Draw(Control c)
        {
            var bmp = new System.Drawing.Bitmap(c.Width, c.Height);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            using (var e = new PaintEventArgs(g, new System.Drawing.Rectangle(System.Drawing.Point.Empty, c.Size)))
                typeof(Control).GetMethod("OnPaint", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { e });
            return bmp;
        }

        public string Subtitle { get { return Form.Controls.OfType<AppHeader>().Single().Subtitle; } }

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
