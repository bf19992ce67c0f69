using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// A flat button in one of three kinds: Primary (filled), Secondary (outlined) and Link (text
    /// only). It sizes itself to its glyph and text, is clicked by mouse, Enter or Space, and is
    /// greyed while disabled. Compact makes it lower and narrower.
    /// </summary>
    internal sealed class FlatButton : Control
    {
        private Theme theme;
        private ButtonKind kind;
        private string glyph;
        private bool compact, hover, down;

        public FlatButton(Theme t, string text, ButtonKind kind, string glyph)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick |
                     ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);
            theme = t;
            this.kind = kind;
            this.glyph = glyph;
            Text = text;
            TabStop = true;
            Cursor = Cursors.Hand;
            BackColor = Palette.Card;
            AccessibleRole = AccessibleRole.PushButton;
            FitSize();
        }

        public ButtonKind Kind
        {
            get { return kind; }
            set { kind = value; Invalidate(); }
        }

        public bool Compact
        {
            get { return compact; }
            set { if (compact == value) return; compact = value; FitSize(); }
        }

        /// <summary>An icon-font character drawn before the text; nothing where the icon font is missing.</summary>
        public string Glyph
        {
            get { return glyph; }
            set { glyph = value; FitSize(); }
        }

        public void SetTheme(Theme t)
        {
            theme = t;
            FitSize();
        }

        /// <summary>Clicks the button as a user would; nothing happens while it is disabled.</summary>
        public void PerformClick()
        {
            if (Enabled && Visible) OnClick(EventArgs.Empty);
        }

        private Font GlyphFont { get { return string.IsNullOrEmpty(glyph) ? null : theme.Icons; } }

        private int HPad { get { return theme.S(compact ? 10 : (kind == ButtonKind.Link ? 8 : 16)); } }

        private void FitSize()
        {
            if (theme == null) return;
            int w = HPad * 2 + Ui.Measure(Text, theme.BodyBold).Width;
            if (GlyphFont != null) w += Ui.Measure(glyph, GlyphFont).Width + theme.S(8);
            Size = new Size(w, theme.S(compact ? 30 : 36));
            Invalidate();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            AccessibleName = Text;
            FitSize();
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { down = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override bool IsInputKey(Keys keyData)
        {
            return keyData == Keys.Enter || keyData == Keys.Space || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space)
            {
                e.Handled = true;
                PerformClick();
            }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Palette.Card);
            Ui.Smooth(g);
            var rect = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            float radius = theme.F(8);
            Color ink;
            if (kind == ButtonKind.Primary)
            {
                Color fill = !Enabled ? Palette.Track : (down ? Palette.Ink(Tone.Info) : (hover ? Color.FromArgb(67, 56, 202) : Palette.Indigo));
                Ui.Fill(g, fill, rect, radius);
                ink = Enabled ? Color.White : Palette.Faint;
            }
            else if (kind == ButtonKind.Secondary)
            {
                Ui.Fill(g, hover && Enabled ? Palette.Hover : Palette.Card, rect, radius);
                Ui.Stroke(g, hover && Enabled ? Palette.Faint : Palette.Border, 1, rect, radius);
                ink = Enabled ? Palette.Text : Palette.Faint;
            }
            else
            {
                if (hover && Enabled) Ui.Fill(g, Palette.IndigoSoft, rect, radius);
                ink = Enabled ? Palette.Indigo : Palette.Faint;
            }
            int x = HPad;
            Size ts = Ui.Measure(Text, theme.BodyBold);
            if (GlyphFont != null)
            {
                Size gs = Ui.Measure(glyph, GlyphFont);
                Ui.TextAt(g, glyph, GlyphFont, ink, x, (Height - gs.Height) / 2 + theme.S(1));
                x += gs.Width + theme.S(8);
            }
            Ui.TextFit(g, Text, theme.BodyBold, ink, x, (Height - ts.Height) / 2, Width - x);
            if (Focused && ShowFocusCues)
                using (var pen = new Pen(Palette.Indigo) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
                    g.DrawRectangle(pen, theme.S(3), theme.S(3), Width - theme.S(6) - 1, Height - theme.S(6) - 1);
        }
    }
}
