using System;
using System.Collections.Generic;
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>
    /// A call to action with an indigo stripe: the title, a wrapped text, then a Primary button
    /// that runs PrimaryAction and a Link button that runs SecondaryAction, in a row that wraps
    /// when both don't fit. A null or empty label leaves its button out. The actions are read
    /// when a button is clicked, so they can be set before or after Set and replaced at any time.
    /// </summary>
    internal sealed class CtaCard : CardBase
    {
        private readonly FlatButton primary, secondary;
        private string text;

        public CtaCard(Theme t) : base(t)
        {
            Accent = Palette.Indigo;
            primary = new FlatButton(T, "", ButtonKind.Primary, null);
            primary.Click += delegate { if (PrimaryAction != null) PrimaryAction(); };
            secondary = new FlatButton(T, "", ButtonKind.Link, null);
            secondary.Click += delegate { if (SecondaryAction != null) SecondaryAction(); };
            AddButton(primary);
            AddButton(secondary);
            primary.Visible = secondary.Visible = false;
        }

        public Action PrimaryAction { get; set; }

        public Action SecondaryAction { get; set; }

        public void Set(string title, string newText, string primaryLabel, string secondaryLabel)
        {
            Title = title;
            text = newText;
            primary.Text = primaryLabel ?? "";
            primary.Visible = !string.IsNullOrEmpty(primaryLabel);
            secondary.Text = secondaryLabel ?? "";
            secondary.Visible = !string.IsNullOrEmpty(secondaryLabel);
            LayoutChildren();
            Invalidate();
        }

        private List<List<FlatButton>> Rows(int inner)
        {
            // Visible can't tell: it is false for every child while the card itself is hidden.
            var shown = new List<FlatButton>();
            if (primary.Text.Length > 0) shown.Add(primary);
            if (secondary.Text.Length > 0) shown.Add(secondary);
            return Ui.ButtonRows(shown, inner, T.S(8));
        }

        private int TextHeight(int inner)
        {
            return string.IsNullOrEmpty(text) ? 0 : Ui.WrappedHeight(text, T.Body, inner) + T.S(12);
        }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            // Must match LayoutChildren: the text and 12, then the button rows with 8 between
            // them and a 4-unit margin under the last, as on ButtonsCard.
            int h = Pad + TitleHeight + TextHeight(inner);
            var rows = Rows(inner);
            if (rows.Count > 0) h += rows.Count * (primary.Height + T.S(8)) - T.S(8) + T.S(4);
            return h + Pad;
        }

        protected override void LayoutChildren()
        {
            int inner = Math.Max(10, Width - Pad * 2);
            primary.SetTheme(T);
            secondary.SetTheme(T);
            int y = Pad + TitleHeight + TextHeight(inner);
            foreach (var row in Rows(inner))
            {
                int x = Pad;
                foreach (var b in row) { b.Location = new Point(x, y); x += b.Width + T.S(8); }
                y += row[0].Height + T.S(8);
            }
        }

        protected override void PaintContent(Graphics g)
        {
            if (string.IsNullOrEmpty(text)) return;
            int inner = Math.Max(10, Width - Pad * 2);
            int h = Ui.WrappedHeight(text, T.Body, inner);
            Ui.Wrapped(g, text, T.Body, Palette.Muted, new Rectangle(Pad, Pad + TitleHeight, inner, h));
        }
    }
}
