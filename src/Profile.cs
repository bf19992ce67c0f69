/*
 * Describes the test choices as two enums with lookup tables, plus a modal prompt for one line of
 * text. WorkloadInfo gives each Workload its display text, typical low and high figures and the
 * power and CPU values used in simulation. LengthInfo gives each TestLength its text, the lowest
 * start percentage and the level where the run ends. Key and Parse pair up so that a value saved
 * by Key reads back through Parse, and unknown text falls back to the caller's default. In every
 * switch the default branch answers for the last member and for any value cast from an
 * out-of-range integer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.LifeTest
{
    internal enum Workload { Reading, Web, Video, Office, Heavy }

    internal static class WorkloadInfo
    {
        /// <summary>
        /// Fixed display order for the workload choices; a new member must be added here and to
        /// each switch below.
        /// </summary>
        public static readonly Workload[] All = new Workload[] { Workload.Reading, Workload.Web, Workload.Video, Workload.Office, Workload.Heavy };

        public static string Name(Workload w)
        {
            switch (w)
            {
                case Workload.Reading: return "Reading / idle";
                case Workload.Web: return "Web browsing";
                case Workload.Video: return "Video playback";
                case Workload.Office: return "Office work";
                default: return "Heavy load";
            }
        }

        /// <summary>
        /// Lower-case form of Name, used inside running text.
        /// </summary>
        public static string Lower(Workload w)
        {
            switch (w)
            {
                case Workload.Reading: return "reading";
                case Workload.Web: return "web browsing";
                case Workload.Video: return "video playback";
                case Workload.Office: return "office work";
                default: return "heavy load";
            }
        }

        public static string Detail(Workload w)
        {
            switch (w)
            {
                case Workload.Reading: return "A static page that scrolls a little every minute. Close to the best case.";
                case Workload.Web: return "Built-in pages, a new one every 20 s with a short burst of CPU work like a page load, then smooth scrolling.";
                case Workload.Video: return "A full-window animation at about 30 fps with steady decoder-style CPU work.";
                case Workload.Office: return "Typing into a document and recalculating a spreadsheet every 15 s.";
                default: return "Every CPU thread busy. The laptop gets warm and loud; stop at any time.";
            }
        }

        /// <summary>
        /// Returns a single private-use character, drawn with a symbol font, not a readable word.
        /// </summary>
        public static string Glyph(Workload w)
        {
            switch (w)
            {
                case Workload.Reading: return "\uE736";
                case Workload.Web: return "\uE774";
                case Workload.Video: return "\uE714";
                case Workload.Office: return "\uE8A5";
                default: return "\uE950";
            }
        }

        /// <summary>
        /// For every workload, TypicalLow is at most TypicalHigh, so the two form a range such as
        /// 3.0 to 6.5 for Reading.
        /// </summary>
        public static double TypicalLow(Workload w)
        {
            switch (w)
            {
                case Workload.Reading: return 3.0;
                case Workload.Web: return 5.0;
                case Workload.Video: return 5.0;
                case Workload.Office: return 4.5;
                default: return 15.0;
            }
        }

        public static double TypicalHigh(Workload w)
        {
            switch (w)
            {
                case Workload.Reading: return 6.5;
                case Workload.Web: return 10.0;
                case Workload.Video: return 10.0;
                case Workload.Office: return 9.0;
                default: return 45.0;
            }
        }

        /// <summary>Nominal power in watts, used by the simulated battery.</summary>
        public static double SimWatts(Workload w)
        {
            switch (w)
            {
                case Workload.Reading: return 4.6;
                case Workload.Web: return 6.6;
                case Workload.Video: return 7.1;
                case Workload.Office: return 6.3;
                default: return 30.5;
            }
        }

        /// <summary>
        /// CPU load in percent that the simulation reports. Heavy uses 99, which matches every
        /// thread being busy.
        /// </summary>
        public static double SimCpu(Workload w)
        {
            switch (w)
            {
                case Workload.Reading: return 3.0;
                case Workload.Web: return 9.0;
                case Workload.Video: return 12.0;
                case Workload.Office: return 6.0;
                default: return 99.0;
            }
        }

        /// <summary>
        /// Trims and lower-cases the text first, so " Video " and "VIDEO" both give Video; null is
        /// read as empty and gives the fallback. "idle" and "browsing" are accepted as other names
        /// for Reading and Web.
        /// </summary>
        public static Workload Parse(string s, Workload fallback)
        {
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "reading":
                case "idle": return Workload.Reading;
                case "web":
                case "browsing": return Workload.Web;
                case "video": return Workload.Video;
                case "office": return Workload.Office;
                case "heavy": return Workload.Heavy;
                default: return fallback;
            }
        }

        /// <summary>
        /// Stable lower-case token written to saved runs; Parse accepts each of these tokens.
        /// </summary>
        public static string Key(Workload w)
        {
            switch (w)
            {
                case Workload.Reading: return "reading";
                case Workload.Web: return "web";
                case Workload.Video: return "video";
                case Workload.Office: return "office";
                default: return "heavy";
            }
        }
    }

    internal enum TestLength { Quick, Standard, Full }

    internal static class LengthInfo
    {
        /// <summary>
        /// Quick has no fixed end percentage; EndLevel returns -1 for it.
        /// </summary>
        public const int QuickDrop = 10;      // the quick test stops after a 10% drop
        public const int QuickMinutes = 20;   // ... or twenty minutes, whichever comes first
        public const int StandardStop = 50;   // the standard test runs down to 50%
        public const int MinStop = 5;         // the full test's deepest stop level
        public const int DefaultStop = 10;
        public static readonly TestLength[] All = new TestLength[] { TestLength.Quick, TestLength.Standard, TestLength.Full };
        /// <summary>
        /// Stop levels offered for a full rundown; none is below MinStop.
        /// </summary>
        public static readonly int[] StopLevels = new int[] { 5, 10, 15, 20, 25 };

        public static string Name(TestLength l)
        {
            switch (l)
            {
                case TestLength.Quick: return "Quick test";
                case TestLength.Standard: return "Standard test";
                default: return "Full rundown";
            }
        }

        /// <summary>
        /// Only the full rundown shows the chosen stop level; the standard text always shows
        /// StandardStop.
        /// </summary>
        public static string Short(TestLength l, int stop)
        {
            switch (l)
            {
                case TestLength.Quick: return "Quick test";
                case TestLength.Standard: return "Standard test to " + StandardStop + "%";
                default: return "Full rundown to " + stop + "%";
            }
        }

        public static string Detail(TestLength l)
        {
            switch (l)
            {
                case TestLength.Quick: return "Stops after a 10% drop or 20 minutes, then projects the full runtime. Starts from 30% or more.";
                case TestLength.Standard: return "Runs down to " + StandardStop + "%. A solid measurement in about half the time of a full rundown.";
                default: return "Runs down to the stop level you choose. The most accurate result; start at 90% or more.";
            }
        }

        public static string Glyph(TestLength l)
        {
            switch (l)
            {
                case TestLength.Quick: return "\uE916";
                case TestLength.Standard: return "\uEBA5";
                default: return "\uEBAA";
            }
        }

        /// <summary>Lowest starting percentage the profile supports, so the test can reach its own end.</summary>
        public static int MinStart(TestLength l, int stop)
        {
            switch (l)
            {
                case TestLength.Quick: return 30;
                case TestLength.Standard: return StandardStop + 10;
                default: return Math.Min(100, Math.Max(stop + 30, StandardStop));
            }
        }

        /// <summary>Where the run stops. Quick is decided at the time, not by a final percentage.</summary>
        public static int EndLevel(TestLength l, int stop)
        {
            switch (l)
            {
                case TestLength.Quick: return -1;
                case TestLength.Standard: return StandardStop;
                default: return Math.Max(MinStop, stop);
            }
        }

        /// <summary>
        /// Same rules as WorkloadInfo.Parse, but with no other names accepted.
        /// </summary>
        public static TestLength Parse(string s, TestLength fallback)
        {
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "quick": return TestLength.Quick;
                case "standard": return TestLength.Standard;
                case "full": return TestLength.Full;
                default: return fallback;
            }
        }

        public static string Key(TestLength l)
        {
            switch (l)
            {
                case TestLength.Standard: return "standard";
                case TestLength.Quick: return "quick";
                default: return "full";
            }
        }
    }

    /// <summary>
    /// A small centred dialog with a label, used when a value is asked for.
    /// </summary>
    internal static class InputDialog
    {
        /// <summary>
        /// Returns the edited text when Save is pressed or Enter is hit, and null on Cancel, Escape
        /// or closing the window. The return expression reads tb.Text before the using blocks
        /// dispose the controls.
        /// </summary>
        public static string Ask(IWin32Window owner, Theme t, string title, string prompt, string value)
        {
            using (Form d = new Form())
            using (Label lb = new Label())
            using (TextBox tb = new TextBox())
            using (Button ok = new Button())
            using (Button cancel = new Button())
            {
                d.Text = title;
                d.FormBorderStyle = FormBorderStyle.FixedDialog;
                d.StartPosition = FormStartPosition.CenterParent;
                d.MinimizeBox = false;
                d.MaximizeBox = false;
                d.ShowInTaskbar = false;
                // With scaling turned off, the only sizes are the ones computed below through t.S.
                d.AutoScaleMode = AutoScaleMode.None;
                d.Font = t.Body;
                d.BackColor = Palette.Card;

                // The layout is one column ctlW wide with pad on each side: label at the top, text
                // box 44 below it, buttons 86 below.
                int pad = t.S(16), ctlW = t.S(420), fh = t.S(28);
                lb.Text = prompt;
                lb.AutoSize = false;
                lb.SetBounds(pad, pad, ctlW, t.S(40));
                tb.Text = value;
                // Only limits what the user can type; the starting value is set through Text.
                tb.MaxLength = 40;
                tb.SetBounds(pad, pad + t.S(44), ctlW, fh);
                ok.Text = "Save";
                ok.DialogResult = DialogResult.OK;
                // Cancel ends at pad + ctlW, the right edge of the column, and Save sits 104 to
                // its left, which leaves 8 between the two 96-wide buttons.
                ok.SetBounds(pad + ctlW - t.S(200), pad + t.S(86), t.S(96), t.S(32));
                cancel.Text = "Cancel";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.SetBounds(pad + ctlW - t.S(96), pad + t.S(86), t.S(96), t.S(32));
                d.Controls.AddRange(new Control[] { lb, tb, ok, cancel });
                d.AcceptButton = ok;
                d.CancelButton = cancel;
                // The buttons end at pad + 86 + 32 = pad + 118, so this height leaves one pad
                // below them.
                d.ClientSize = new Size(ctlW + pad * 2, pad * 2 + t.S(118));
                return d.ShowDialog(owner) == DialogResult.OK ? tb.Text : null;
            }
        }
    }
}
