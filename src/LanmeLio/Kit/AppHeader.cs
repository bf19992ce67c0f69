/*
 * Draws the window's header and places its buttons. AddButton creates each button, wires its click
 * and tooltip, and lays the row out again; LayoutButtons also runs on every resize. OnPaint fits
 * the product name and subtitle between the mark and the leftmost button, so their width depends
 * on where LayoutButtons last put the buttons. After Relabel, the caller must call LayoutButtons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// The window's header: the app's mark, its name and a subtitle on the left, the header
    /// buttons on the right in the order they were added.
    /// </summary>
    internal sealed class AppHeader : Control
    {
        private readonly Theme theme;
        private readonly MarkStyle mark;
        private readonly List<FlatButton> buttons = new List<FlatButton>();
        /// <summary>
        /// The header owns this ToolTip and disposes it in Dispose.
        /// </summary>
        private readonly ToolTip tips = new ToolTip();
        private string subtitle;

        public AppHeader(Theme t, MarkStyle mark)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            theme = t;
            this.mark = mark;
            BackColor = Palette.Card;
            Height = t.S(72);
        }

        public string Subtitle
        {
            get { return subtitle; }
            set { subtitle = value; Invalidate(); }
        }

        public FlatButton AddButton(string text, string glyph, ButtonKind kind, string tooltip, Action onClick)
        {
            var b = new FlatButton(theme, text, kind, glyph);
            b.BackColor = Palette.Card;
            // A null onClick gives a button that does nothing when clicked.
            b.Click += delegate { if (onClick != null) onClick(); };
            if (!string.IsNullOrEmpty(tooltip)) tips.SetToolTip(b, tooltip);
            buttons.Add(b);
            Controls.Add(b);
            LayoutButtons();
            return b;
        }

        /// <summary>Changes a button's text; the button resizes, so call LayoutButtons after.</summary>
        public void Relabel(FlatButton button, string text)
        {
            button.Text = text;
        }

        /// <summary>Right-aligns the buttons, centred on the header's height.</summary>
        public void LayoutButtons()
        {
            int x = Width - theme.S(22);
            // The loop walks from the last button added to the first, so the first button added
            // ends up leftmost. For example, with S(22) = 22 on an 800-wide header, a 100-wide
            // last button sits at x = 678, and the next one ends at 672.
            for (int i = buttons.Count - 1; i >= 0; i--)
            {
                FlatButton b = buttons[i];
                // SetTheme runs before Width is read, so the placement uses the button's width
                // after the theme is applied.
                b.SetTheme(theme);
                x -= b.Width;
                b.Location = new Point(x, (Height - b.Height) / 2);
                x -= theme.S(6);
            }
            // Repainting matters here because the title's room ends at buttons[0].Left.
            Invalidate();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            LayoutButtons();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) tips.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Palette.Card);
            Ui.Smooth(g);
            int left = theme.S(22), size = theme.S(40);
            Ui.Mark(g, new RectangleF(left, (Height - size) / 2f, size, size), mark);
            int x = left + size + theme.S(14);
            int right = buttons.Count > 0 ? buttons[0].Left - theme.S(16) : Width - theme.S(22);
            int titleH = Ui.Measure("Ag", theme.AppTitle).Height, subH = string.IsNullOrEmpty(subtitle) ? 0 : Ui.Measure("Ag", theme.Small).Height;
            int y = (Height - titleH - subH) / 2;
            Ui.TextFit(g, AppInfo.ProductName, theme.AppTitle, Palette.Text, x, y, right - x);
            Ui.TextFit(g, subtitle, theme.Small, Palette.Muted, x, y + titleH, right - x);
            using (var pen = new Pen(Palette.Border)) g.DrawLine(pen, 0, Height - 1, Width, Height - 1);
        }
    }
}
