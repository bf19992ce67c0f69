using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// A message that the window shows alone: the title, a status icon in the tone with the
    /// wrapped text beside it, while busy an animated bar that runs without end, and a row of
    /// buttons under the text that wraps onto further rows. The card is reused: Set replaces the
    /// message and removes the buttons added before, so the caller adds them again after each Set.
    /// The bar's timer runs only while the card is busy and shown.
    /// </summary>
    internal sealed class MessageCard : CardBase
    {
        /// <summary>Milliseconds for the bar's segment to cross the track once.</summary>
        private const int Period = 1500;

        private readonly List<FlatButton> buttons = new List<FlatButton>();
        private readonly Timer timer = new Timer();
        private Tone tone = Tone.Info;
        private string text;
        private bool busy;

        public MessageCard(Theme t) : base(t)
        {
            timer.Interval = 30;
            timer.Tick += delegate { Invalidate(BarRect(Width)); };
        }

        /// <summary>Shows the message; busy adds the animated bar. Removes the buttons added before.</summary>
        public void Set(Tone newTone, string title, string newText, bool newBusy)
        {
            tone = newTone;
            Title = title;
            text = newText;
            busy = newBusy;
            foreach (var b in buttons) { Controls.Remove(b); b.Dispose(); }
            buttons.Clear();
            UpdateTimer();
            Invalidate();
        }

        public FlatButton AddAction(string label, ButtonKind kind, string glyph, Action onClick)
        {
            var b = new FlatButton(T, label, kind, glyph);
            b.Click += delegate { if (onClick != null) onClick(); };
            AddButton(b);
            buttons.Add(b);
            LayoutChildren();
            return b;
        }

        /// <summary>The column of the text, the bar and the buttons, right of the 30-unit icon column.</summary>
        private int TextLeft
        {
            get { return Pad + T.S(30); }
        }

        /// <summary>The text's height; at least 22 units, so the 20-unit icon fits a short line.</summary>
        private int TextHeight(int inner)
        {
            return Math.Max(T.S(22), Ui.WrappedHeight(text, T.Body, inner - T.S(30)));
        }

        /// <summary>The bar's place while busy: 14 under the text, 6 high, as wide as the text column.</summary>
        private Rectangle BarRect(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            return new Rectangle(TextLeft, Pad + TitleHeight + TextHeight(inner) + T.S(14), Math.Max(10, inner - T.S(30)), T.S(6));
        }

        /// <summary>Where the buttons start: 16 under the text, or under the bar while busy.</summary>
        private int ButtonsTop(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            return busy ? BarRect(width).Bottom + T.S(16) : Pad + TitleHeight + TextHeight(inner) + T.S(16);
        }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            // Must match LayoutChildren and PaintContent: the text, the bar while busy, then the
            // button rows with 8 between them and a 4-unit margin under the last.
            int h = busy ? BarRect(width).Bottom : Pad + TitleHeight + TextHeight(inner);
            var rows = Ui.ButtonRows(buttons, inner - T.S(30), T.S(8));
            if (rows.Count > 0) h = ButtonsTop(width) + rows.Count * (buttons[0].Height + T.S(8)) - T.S(8) + T.S(4);
            return h + Pad;
        }

        protected override void LayoutChildren()
        {
            int inner = Math.Max(10, Width - Pad * 2);
            foreach (var b in buttons) b.SetTheme(T);
            int y = ButtonsTop(Width);
            foreach (var row in Ui.ButtonRows(buttons, inner - T.S(30), T.S(8)))
            {
                int x = TextLeft;
                foreach (var b in row) { b.Location = new Point(x, y); x += b.Width + T.S(8); }
                y += row[0].Height + T.S(8);
            }
        }

        protected override void PaintContent(Graphics g)
        {
            int inner = Math.Max(10, Width - Pad * 2);
            int y = Pad + TitleHeight;
            Ui.StatusIcon(g, tone, new RectangleF(Pad, y + T.F(1), T.F(20), T.F(20)));
            Ui.Wrapped(g, text, T.Body, Palette.Text, new Rectangle(TextLeft, y, inner - T.S(30), TextHeight(inner)));
            if (!busy) return;
            Rectangle bar = BarRect(Width);
            Ui.Fill(g, Palette.Track, bar, bar.Height / 2f);
            // A segment of 30% of the track enters at the left and leaves at the right; the
            // time picks its place, so the motion stays even when ticks come late.
            double phase = (Environment.TickCount & int.MaxValue) % Period / (double)Period;
            float start = (float)((phase * 1.3 - 0.3) * bar.Width);
            float left = Math.Max(0, start), right = Math.Min(bar.Width, start + bar.Width * 0.3f);
            if (right - left >= 1)
                Ui.Fill(g, Palette.Of(tone == Tone.None || tone == Tone.Neutral ? Tone.Info : tone), new RectangleF(bar.X + left, bar.Y, right - left, bar.Height), bar.Height / 2f);
        }

        /// <summary>Runs the bar's timer only while busy and on screen.</summary>
        private void UpdateTimer()
        {
            bool run = busy && Visible && Parent != null && !IsDisposed;
            if (timer.Enabled != run) timer.Enabled = run;
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            UpdateTimer();
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            UpdateTimer();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
