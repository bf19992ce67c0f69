using System;
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>
    /// A card without a title, tinted in its tone: a status icon and a wrapped line of text, with
    /// an optional Secondary button that runs an action. The button sits at the right of the text
    /// while the text keeps at least 280 units beside it, and under the text otherwise. The card
    /// is reused: each Set replaces the text, the tone and the button, and Set(tone, null, null,
    /// null) clears it, after which HasContent is false and the window leaves the card out.
    /// </summary>
    internal sealed class NoticeCard : CardBase
    {
        private Tone tone = Tone.Neutral;
        private string text;
        private Action action;
        private FlatButton button;

        public NoticeCard(Theme t) : base(t)
        {
            BackColor = Palette.Soft(tone);
        }

        public bool HasContent
        {
            get { return !string.IsNullOrEmpty(text); }
        }

        /// <summary>
        /// Shows the text in the tone, with a button labelled actionLabel that runs action; no
        /// button when actionLabel is null. The one button is reused from Set to Set, and its
        /// click runs whichever action the latest Set gave.
        /// </summary>
        public void Set(Tone newTone, string newText, string actionLabel, Action newAction)
        {
            tone = newTone;
            text = newText;
            action = newAction;
            // The card's back colour is the tint, so the button's corners blend into it.
            BackColor = Palette.Soft(tone);
            if (string.IsNullOrEmpty(actionLabel) || string.IsNullOrEmpty(newText))
            {
                if (button != null)
                {
                    Controls.Remove(button);
                    button.Dispose();
                    button = null;
                }
            }
            else if (button == null)
            {
                button = new FlatButton(T, actionLabel, ButtonKind.Secondary, null);
                button.Click += delegate { if (action != null) action(); };
                AddButton(button);
            }
            else
            {
                button.Text = actionLabel;
            }
            LayoutChildren();
            Invalidate();
        }

        // Above and below the content, less than Pad: a notice is one line.
        private int Inset
        {
            get { return T.S(14); }
        }

        private bool Beside(int inner)
        {
            return button != null && inner - T.S(30) - button.Width - T.S(16) >= T.S(280);
        }

        private int TextWidth(int inner)
        {
            return Math.Max(10, inner - T.S(30) - (Beside(inner) ? button.Width + T.S(16) : 0));
        }

        private int TextHeight(int inner)
        {
            // At least 22 units, so the 20-unit icon fits beside a short line.
            return Math.Max(T.S(22), Ui.WrappedHeight(text, T.Body, TextWidth(inner)));
        }

        private int RowHeight(int inner)
        {
            int h = TextHeight(inner);
            return Beside(inner) ? Math.Max(h, button.Height) : h;
        }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            // Must match LayoutChildren and PaintContent: the row, then a button under it with a
            // gap of 10 when it doesn't fit beside the text.
            int h = Inset + RowHeight(inner);
            if (button != null && !Beside(inner)) h += T.S(10) + button.Height;
            return h + Inset;
        }

        protected override void LayoutChildren()
        {
            if (button == null) return;
            int inner = Math.Max(10, Width - Pad * 2);
            button.SetTheme(T);
            if (Beside(inner))
                button.Location = new Point(Pad + inner - button.Width, Inset + (RowHeight(inner) - button.Height) / 2);
            else
                button.Location = new Point(Pad + T.S(30), Inset + RowHeight(inner) + T.S(10));
        }

        protected override void PaintContent(Graphics g)
        {
            // The whole card takes the tint and its outline, over the white frame of the base.
            var frame = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            Ui.Fill(g, Palette.Soft(tone), frame, T.F(12));
            Ui.Stroke(g, Palette.Line(tone), 1, frame, T.F(12));
            if (!HasContent) return;
            int inner = Math.Max(10, Width - Pad * 2);
            int th = TextHeight(inner);
            // Beside a taller button the text is centred on it.
            int y = Inset + (RowHeight(inner) - th) / 2;
            Ui.StatusIcon(g, tone, new RectangleF(Pad, y + T.F(1), T.F(20), T.F(20)));
            Ui.Wrapped(g, text, T.Body, Palette.Ink(tone), new Rectangle(Pad + T.S(30), y, TextWidth(inner), th));
        }
    }
}
