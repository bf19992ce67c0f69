using System;
using System.Collections.Generic;
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>
    /// A message that the window shows alone: the title, a status icon in the tone with the
    /// wrapped text beside it, and a row of buttons under the text that wraps onto further rows.
    /// The card is reused: Set replaces the message and removes the buttons added before, so the
    /// caller adds them again after each Set.
    /// </summary>
    internal sealed class MessageCard : CardBase
    {
        private readonly List<FlatButton> buttons = new List<FlatButton>();
        private Tone tone = Tone.Info;
        private string text;

        public MessageCard(Theme t) : base(t) { }

        // busy changes nothing drawn: a busy message is one the caller adds no buttons to.
        public void Set(Tone newTone, string title, string newText, bool busy)
        {
            tone = newTone;
            Title = title;
            text = newText;
            foreach (var b in buttons) { Controls.Remove(b); b.Dispose(); }
            buttons.Clear();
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

        // The text and the buttons sit right of the 30-unit icon column.
        private int TextLeft
        {
            get { return Pad + T.S(30); }
        }

        private int TextHeight(int inner)
        {
            // At least 22 units, so the 20-unit icon fits beside a short line.
            return Math.Max(T.S(22), Ui.WrappedHeight(text, T.Body, inner - T.S(30)));
        }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            // Must match LayoutChildren: the text, then 16 below it the button rows with 8
            // between them and a 4-unit margin under the last.
            int h = Pad + TitleHeight + TextHeight(inner);
            var rows = Ui.ButtonRows(buttons, inner - T.S(30), T.S(8));
            if (rows.Count > 0) h += T.S(16) + rows.Count * (buttons[0].Height + T.S(8)) - T.S(8) + T.S(4);
            return h + Pad;
        }

        protected override void LayoutChildren()
        {
            int inner = Math.Max(10, Width - Pad * 2);
            foreach (var b in buttons) b.SetTheme(T);
            int y = Pad + TitleHeight + TextHeight(inner) + T.S(16);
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
        }
    }
}
