using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// The kit's main window: the header over one scrolling column of cards. Cards are laid out in
    /// a 12-column grid: each takes its Span of columns, a card that doesn't fit beside the ones
    /// before it starts a new row, and the cards of a row share its height. For example, spans
    /// 7 and 5 share a row, and so do four cards of 3. The grid keeps an outer gap of S(22),
    /// S(16) between cards and S(18) for the scroll bar.
    /// </summary>
    internal abstract class AppWindow : Form
    {
        private readonly Panel body;
        private readonly List<CardBase> cards = new List<CardBase>();
        private MessageCard message;
        private bool captured;

        protected AppWindow(MarkStyle mark)
        {
            T = new Theme(ScreenDpi());
            AutoScaleMode = AutoScaleMode.None;
            Font = T.Body;
            BackColor = Palette.Page;
            Text = AppInfo.ProductName;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(T.S(720), T.S(520));

            body = new Panel();
            body.Dock = DockStyle.Fill;
            body.AutoScroll = true;
            body.BackColor = Palette.Page;
            body.Resize += delegate { Relayout(); };
            Header = new AppHeader(T, mark);
            Header.Dock = DockStyle.Top;
            // Docking runs from the last control added, so the header takes the top first.
            Controls.Add(body);
            Controls.Add(Header);
        }

        protected Theme T { get; private set; }

        protected AppHeader Header { get; private set; }

        protected Size InitialSize { get; set; }     // the client size it opens at, cut to the screen's working area
        protected string PrivacyText { get; set; }   // what the Privacy button shows

        private static bool Quiet { get { return KitProgram.CaptureDir != null || KitProgram.Background; } }

        private static int ScreenDpi()
        {
            try
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return (int)Math.Round(g.DpiX);
            }
            catch (Exception ex)
            {
                if (ex is OutOfMemoryException) throw;
                return 96;
            }
        }

        protected FlatButton AddHeaderButton(string text, string glyph, ButtonKind kind, string tooltip, Action onClick)
        {
            return Header.AddButton(text, glyph, kind, tooltip, onClick);
        }

        /// <summary>
        /// The buttons every app has: its page on the site (sitePath, for example
        /// "/apps/battery-life-test") and the privacy text.
        /// </summary>
        protected void AddStandardButtons(string sitePath)
        {
            Header.AddButton("lanmelio.com", "\uE774", ButtonKind.Link, "This app's page on lanmelio.com", delegate { Links.Open(this, AppInfo.SiteUrl(sitePath)); });
            Header.AddButton("Privacy", "\uE72E", ButtonKind.Link, "What this app reads and keeps", delegate
            {
                if (!Quiet) MessageBox.Show(this, PrivacyText ?? "", AppInfo.ProductName + " · Privacy", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
        }

        protected void SetSubtitle(string text)
        {
            Header.Subtitle = text;
        }

        protected void ShowBusy(string title, string text)
        {
            MessageCard m = Message();
            m.Set(Tone.Info, title, text, true);
            ShowCards(m);
        }

        // The caller adds its buttons to the card returned.
        protected MessageCard ShowMessage(Tone tone, string title, string text)
        {
            MessageCard m = Message();
            m.Set(tone, title, text, false);
            ShowCards(m);
            return m;
        }

        private MessageCard Message()
        {
            if (message == null) message = new MessageCard(T);
            return message;
        }

        protected void ShowCards(params CardBase[] shown)
        {
            body.SuspendLayout();
            // A card that leaves with the focus hands it to the header, so that keys still reach
            // the window: Mono would leave it on the removed card, and the window would hand it
            // back there.
            if (cards.Any(c => c.ContainsFocus && Array.IndexOf(shown, c) < 0)) Header.Focus();
            foreach (CardBase c in cards)
                if (Array.IndexOf(shown, c) < 0) body.Controls.Remove(c);
            cards.Clear();
            cards.AddRange(shown);
            foreach (CardBase c in cards)
                if (!body.Controls.Contains(c)) body.Controls.Add(c);
            body.AutoScrollPosition = Point.Empty;
            body.ResumeLayout(false);
            Relayout();
        }

        protected void Relayout()
        {
            if (cards.Count == 0) return;
            int gap = T.S(22), spacing = T.S(16);
            int width = Math.Max(T.S(400), body.Width - gap * 2 - T.S(18));
            float column = (width - spacing * 11) / 12f;
            int top = gap;
            int i = 0;
            while (i < cards.Count)
            {
                // A row takes cards while their spans add up to 12 or less; a card wider than 12
                // takes a row alone.
                int end = i, used = 0;
                while (end < cards.Count && (end == i || used + Span(cards[end]) <= 12)) used += Span(cards[end++]);
                var widths = new int[end - i];
                int rowHeight = 0, x = 0;
                for (int k = i; k < end; k++)
                {
                    int span = Span(cards[k]);
                    // The last card of a full row ends at the right edge, so rounding leaves no gap.
                    int w = k == end - 1 && used >= 12 ? width - x : (int)Math.Round(column * span + spacing * (span - 1));
                    widths[k - i] = w;
                    x += w + spacing;
                    rowHeight = Math.Max(rowHeight, cards[k].MeasureHeight(w));
                }
                x = 0;
                for (int k = i; k < end; k++)
                {
                    cards[k].SetBounds(gap + x + body.AutoScrollPosition.X, top + body.AutoScrollPosition.Y, widths[k - i], rowHeight);
                    cards[k].Invalidate(true);
                    x += widths[k - i] + spacing;
                }
                top += rowHeight + spacing;
                i = end;
            }
            body.AutoScrollMinSize = new Size(0, top - spacing + gap);
        }

        private static int Span(CardBase c)
        {
            return Math.Max(1, c.Span);
        }

        /// <summary>
        /// Runs work on a background thread, then done with its result, or failed with its error,
        /// back on the window's thread. Unless quiet, the window shows the wait cursor meanwhile.
        /// </summary>
        protected void RunAsync<TResult>(Func<TResult> work, Action<TResult> done, Action<Exception> failed, bool quiet = false)
        {
            if (!quiet) UseWaitCursor = true;
            var thread = new Thread(delegate()
            {
                TResult result = default(TResult);
                Exception error = null;
                try { result = work(); }
                catch (Exception ex) { if (ex is OutOfMemoryException) throw; error = ex; }
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        if (!quiet) UseWaitCursor = false;
                        if (error == null) done(result);
                        else if (failed != null) failed(error);
                        else KitProgram.LogError(error);
                    });
                }
                catch (InvalidOperationException) { }   // the window is gone; nothing to report to
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Says the wanted view is on screen. In a capture run the window then saves a picture of
        /// itself into the capture folder and closes.
        /// </summary>
        protected void ContentReady()
        {
            if (KitProgram.CaptureDir == null || captured) return;
            captured = true;
            BeginInvoke((MethodInvoker)delegate { SaveCapture(); Close(); });
        }

        private void SaveCapture()
        {
            Relayout();
            using (var bmp = new Bitmap(ClientSize.Width, ClientSize.Height, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(BackColor);
                    PaintChildren(this, g, Point.Empty, new Rectangle(Point.Empty, ClientSize));
                }
                Directory.CreateDirectory(KitProgram.CaptureDir);
                bmp.Save(Path.Combine(KitProgram.CaptureDir, KitProgram.CaptureName + ".png"), ImageFormat.Png);
            }
        }

        // Paints a control's children, and theirs, as they stand, clipped to their parents.
        private void PaintChildren(Control parent, Graphics g, Point origin, Rectangle clip)
        {
            for (int i = parent.Controls.Count - 1; i >= 0; i--)
            {
                Control c = parent.Controls[i];
                if (!c.Visible || c.Width <= 0 || c.Height <= 0) continue;
                var at = new Point(origin.X + c.Left, origin.Y + c.Top);
                Rectangle area = Rectangle.Intersect(clip, new Rectangle(at, c.Size));
                if (area.IsEmpty) continue;
                GraphicsState state = g.Save();
                g.SetClip(area);
                g.TranslateTransform(at.X, at.Y);
                using (var e = new PaintEventArgs(g, new Rectangle(Point.Empty, c.Size)))
                {
                    InvokePaintBackground(c, e);
                    InvokePaint(c, e);
                }
                g.Restore(state);
                PaintChildren(c, g, at, area);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!InitialSize.IsEmpty)
            {
                Rectangle area = Screen.FromControl(this).WorkingArea;
                ClientSize = new Size(Math.Min(InitialSize.Width, area.Width), Math.Min(InitialSize.Height, area.Height));
                Location = new Point(area.X + Math.Max(0, (area.Width - Width) / 2), area.Y + Math.Max(0, (area.Height - Height) / 2));
            }
            if (KitProgram.Background) WindowState = FormWindowState.Minimized;
        }

        // The theme is not disposed with the window: Mono still hands queued visibility messages to
        // the cards after the window is gone, and they measure their text with the theme's fonts.
        protected override void Dispose(bool disposing)
        {
            if (disposing && message != null) message.Dispose();
            base.Dispose(disposing);
        }
    }
}
