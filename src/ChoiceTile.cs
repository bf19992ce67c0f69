/*
 * Paints a focusable option card with a round glyph icon, bold title, wrapped detail text and
 * optional badge chip, all sized from the theme's scaled units. MeasureHeight repeats the paint
 * layout so a parent can size the tile before painting. Clicks, Enter and Space raise Chosen when
 * enabled; the tile never sets Selected itself, so the Chosen handler must.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.LifeTest
{
    internal sealed class ChoiceTile : Control
    {
        private Theme theme;
        private bool hover;
        private bool selected;
        public ChoiceTile(Theme t, string glyph, string title, string detail)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick |
                     ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // With standard double click off, a quick second click raises Click again instead of
            // DoubleClick.
            SetStyle(ControlStyles.StandardDoubleClick, false);
            theme = t;
            GlyphText = glyph;
            TitleText = title;
            DetailText = detail;
            TabStop = true;
            Cursor = Cursors.Hand;
            BackColor = Palette.Card;
            // Exposed to accessibility as a radio button; Selected updates its description.
            AccessibleRole = AccessibleRole.RadioButton;
            AccessibleName = title;
        }
        public string GlyphText { get; set; }
        public string TitleText { get; set; }
        public string DetailText { get; set; }
        public string Badge { get; set; }
        public Tone BadgeTone { get; set; }
        public bool Selected
        {
            get { return selected; }
            set { selected = value; AccessibleDescription = value ? "selected" : null; Invalidate(); }
        }
        public event EventHandler Chosen;
        public void SetTheme(Theme t) { theme = t; Invalidate(); }
        private int IconSize { get { return theme.S(38); } }
        /// <summary>
        /// Left padding, icon and gap: 14 + 38 + 12 = 64 at scale 1.
        /// </summary>
        private int TextLeft { get { return theme.S(14) + IconSize + theme.S(12); } }
        /// <summary>
        /// Must stay in step with OnPaint or text gets clipped: padding, title line, optional
        /// detail and badge blocks, bottom padding, with the padded icon as a minimum. Text width
        /// is at least 60 scaled.
        /// </summary>
        public int MeasureHeight(int width)
        {
            int textW = Math.Max(theme.S(60), width - TextLeft - theme.S(14));
            int h = theme.S(14) + Ui.Measure("Ag", theme.BodyBold).Height;
            if (!string.IsNullOrEmpty(DetailText)) h += theme.S(4) + Ui.WrappedHeight(DetailText, theme.Small, textW);
            if (!string.IsNullOrEmpty(Badge)) h += theme.S(8) + Ui.ChipHeight(theme);
            return Math.Max(h, IconSize + theme.S(14)) + theme.S(14);
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        /// <summary>
        /// Base OnClick runs first, so Click handlers fire before Chosen.
        /// </summary>
        protected override void OnClick(EventArgs e) { base.OnClick(e); if (Enabled && Chosen != null) Chosen(this, EventArgs.Empty); }
        /// <summary>
        /// Claiming these keys sends them to KeyDown instead of dialog navigation; this class acts
        /// only on Enter and Space, leaving arrows to KeyDown handlers.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Enter: case Keys.Space: case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down: return true;
                default: return base.IsInputKey(keyData);
            }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space)
            {
                e.Handled = true;
                if (Enabled && Chosen != null) Chosen(this, EventArgs.Empty);
            }
            base.OnKeyDown(e);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clears with the parent's color so the corners outside the rounded card blend in.
            g.Clear(Parent != null ? Parent.BackColor : Palette.Card);
            Ui.Smooth(g);
            // Half-pixel offset keeps the 1-pixel stroke crisp.
            RectangleF card = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            float radius = theme.F(10);
            Color fill = selected ? Palette.IndigoSoft : (hover && Enabled ? Palette.Hover : Palette.Card);
            Ui.Fill(g, fill, card, radius);
            if (selected)
                Ui.Stroke(g, Palette.Indigo, theme.F(2), new RectangleF(theme.F(1), theme.F(1), Width - theme.F(2) - 1, Height - theme.F(2) - 1), radius);
            else
                Ui.Stroke(g, hover && Enabled ? Palette.Faint : Palette.Border, 1, card, radius);
            RectangleF icon = new RectangleF(theme.F(14), theme.F(14), IconSize, IconSize);
            Ui.Dot(g, selected ? Color.White : Palette.Soft(Tone.Info), icon.X + icon.Width / 2, icon.Y + icon.Height / 2, icon.Width / 2);
            if (theme.IconsLarge != null && !string.IsNullOrEmpty(GlyphText))
            {
                Size gs = Ui.Measure(GlyphText, theme.IconsLarge);
                Ui.TextAt(g, GlyphText, theme.IconsLarge, Enabled ? Palette.Indigo : Palette.Faint,
                    (int)(icon.X + (icon.Width - gs.Width) / 2), (int)(icon.Y + (icon.Height - gs.Height) / 2 + theme.F(1)));
            }
            int left = TextLeft;
            int y = theme.S(14);
            int w = Math.Max(theme.S(60), Width - left - theme.S(14));
            // When selected, the title gives up 22 scaled pixels on the right for the check icon.
            Ui.TextFit(g, TitleText, theme.BodyBold, Enabled ? Palette.Text : Palette.Faint, left, y, w - (selected ? theme.S(22) : 0));
            if (selected)
            {
                RectangleF check = new RectangleF(Width - theme.F(32), theme.F(14), theme.F(18), theme.F(18));
                Ui.StatusIcon(g, Tone.Good, check);
            }
            // Uses the same "Ag" line height as MeasureHeight.
            y += Ui.Measure("Ag", theme.BodyBold).Height;
            if (!string.IsNullOrEmpty(DetailText))
            {
                y += theme.S(4);
                int dh = Ui.WrappedHeight(DetailText, theme.Small, w);
                Ui.Wrapped(g, DetailText, theme.Small, Palette.Muted, new Rectangle(left, y, w, dh));
                y += dh;
            }
            if (!string.IsNullOrEmpty(Badge))
            {
                y += theme.S(8);
                Ui.Chip(g, theme, Badge, BadgeTone, left, y);
            }
            // Dotted focus ring, inset 3, drawn only when keyboard cues are shown.
            if (Focused && ShowFocusCues)
                using (Pen ring = new Pen(Palette.Indigo, Math.Max(1, theme.F(1.5f))))
                using (GraphicsPath p = Ui.Rounded(new RectangleF(theme.F(3), theme.F(3), Width - theme.F(6) - 1, Height - theme.F(6) - 1), radius - theme.F(2)))
                {
                    ring.DashStyle = DashStyle.Dot;
                    g.DrawPath(ring, p);
                }
        }
    }
}
