/*
 * Renders a card with an optional status line with an icon, then optional wrapped body text, then
 * rows of action buttons under the title. MeasureHeight, LayoutChildren and PaintContent each
 * compute the same vertical offsets on their own: padding, title, status height, text height. A
 * spacing change in one must be copied to the others, or the buttons will overlap the painted text
 * or the reported height will be wrong. The setters re-run layout before they invalidate, so the
 * button positions follow the new text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.LifeTest
{
    internal sealed class ButtonsCard : CardBase
    {
        private string text, status;
        private Tone statusTone;
        private readonly List<FlatButton> buttons = new List<FlatButton>();

        public ButtonsCard(Theme t, string title) : base(t) { Title = title; }

        public void SetText(string newText)
        {
            text = newText;
            // Layout must run again because the starting y of the button rows depends on how tall
            // the wrapped text is.
            LayoutChildren();
            Invalidate();
        }

        public void SetStatus(Tone tone, string newStatus)
        {
            statusTone = tone;
            status = newStatus;
            LayoutChildren();
            Invalidate();
        }

        public FlatButton AddAction(string label, ButtonKind kind, string glyph, Action onClick)
        {
            var b = new FlatButton(T, label, kind, glyph);
            // onClick is checked when the button is clicked, so a null callback gives a button
            // that does nothing.
            b.Click += delegate { if (onClick != null) onClick(); };
            AddButton(b);
            buttons.Add(b);
            LayoutChildren();
            return b;
        }

        public void ClearActions()
        {
            // Removes and disposes each button, but calls neither LayoutChildren nor Invalidate
            // itself.
            foreach (var b in buttons) { Controls.Remove(b); b.Dispose(); }
            buttons.Clear();
        }

        private int StatusHeight(int inner)
        {
            // Zero when there is no status. Otherwise the height is at least the S(22) icon
            // height, with the text wrapped into the inner width minus the S(30) icon column, plus
            // S(10) spacing. For example, a one-line status still reserves S(22)+S(10).
            return string.IsNullOrEmpty(status) ? 0 : Math.Max(T.S(22), Ui.WrappedHeight(status, T.BodyBold, inner - T.S(30))) + T.S(10);
        }

        private List<List<FlatButton>> Rows(int inner)
        {
            return Ui.ButtonRows(buttons, inner, T.S(8));
        }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            int h = Pad + TitleHeight + StatusHeight(inner);
            if (!string.IsNullOrEmpty(text)) h += Ui.WrappedHeight(text, T.Body, inner) + T.S(12);
            var rows = Rows(inner);
            // Every row is sized by the first button's height. For n rows this adds n heights and
            // n−1 gaps of S(8), plus S(4). For example, 2 rows of 30px buttons at scale 1 give
            // 2*38−8+4 = 72.
            if (rows.Count > 0) h += rows.Count * (buttons[0].Height + T.S(8)) - T.S(8) + T.S(4);
            return h + Pad;
        }

        protected override void LayoutChildren()
        {
            int inner = Math.Max(10, Width - Pad * 2);
            // Each button gets the current theme before its Width and Height are read for
            // placement.
            foreach (var b in buttons) b.SetTheme(T);
            int y = Pad + TitleHeight + StatusHeight(inner);
            if (!string.IsNullOrEmpty(text)) y += Ui.WrappedHeight(text, T.Body, inner) + T.S(12);
            foreach (var row in Rows(inner))
            {
                int x = Pad;
                // Ui.ButtonRows splits the buttons into rows for the inner width. Within a row
                // they are placed left to right with S(8) gaps.
                foreach (var b in row) { b.Location = new Point(x, y); x += b.Width + T.S(8); }
                y += row[0].Height + T.S(8);
            }
        }

        protected override void PaintContent(Graphics g)
        {
            int inner = Math.Max(10, Width - Pad * 2);
            int y = Pad + TitleHeight;
            if (!string.IsNullOrEmpty(status))
            {
                Ui.StatusIcon(g, statusTone, new RectangleF(Pad, y + T.F(1), T.F(20), T.F(20)));
                int h = Ui.WrappedHeight(status, T.BodyBold, inner - T.S(30));
                Ui.Wrapped(g, status, T.BodyBold, statusTone == Tone.Neutral ? Palette.Text : Palette.Ink(statusTone), new Rectangle(Pad + T.S(30), y, inner - T.S(30), h));
                // Advancing by StatusHeight rather than h keeps the body text at the same y that
                // LayoutChildren and MeasureHeight assume.
                y += StatusHeight(inner);
            }
            if (!string.IsNullOrEmpty(text))
            {
                int h = Ui.WrappedHeight(text, T.Body, inner);
                Ui.Wrapped(g, text, T.Body, Palette.Muted, new Rectangle(Pad, y, inner, h));
            }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Lays the buttons out again whenever visibility changes, so they match the current
            // Width.
            LayoutChildren();
        }
    }
}
