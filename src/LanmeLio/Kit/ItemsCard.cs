using System;
using System.Collections.Generic;
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>
    /// One row of an ItemsCard: an icon in the tone (or the Glyph on a soft circle, where the icon
    /// font has it), a title with an optional Value at the end of its line (a pill tinted in the
    /// tone, or plain text with PlainValue), a detail under it, optional chips and an optional
    /// action button. For example new Item(Tone.Good, "On battery", "The charger is unplugged.")
    /// { Value = "unplugged" }.
    /// </summary>
    internal sealed class Item
    {
        private readonly List<KeyValuePair<string, Tone>> chips = new List<KeyValuePair<string, Tone>>();

        public Item(Tone tone, string title, string detail)
        {
            Tone = tone;
            Title = title;
            Detail = detail;
            ActionKind = ButtonKind.Secondary;
        }

        public Tone Tone { get; private set; }

        public string Title { get; private set; }

        public string Detail { get; set; }

        public string Value { get; set; }

        public bool PlainValue { get; set; }

        public string Glyph { get; set; }

        public ButtonKind ActionKind { get; set; }

        public string ActionLabel { get; private set; }

        public string ActionGlyph { get; private set; }

        public Action OnAction { get; private set; }

        public IReadOnlyList<KeyValuePair<string, Tone>> Chips { get { return chips; } }

        /// <summary>
        /// Gives the row a button that runs onClick; a second call replaces the first. Returns the
        /// item, so the kind can follow: i.WithAction("Open", glyph, open).ActionKind = ButtonKind.Link.
        /// </summary>
        public Item WithAction(string label, string glyph, Action onClick)
        {
            ActionLabel = label;
            ActionGlyph = glyph;
            OnAction = onClick;
            return this;
        }

        public Item Chip(string text, Tone tone)
        {
            if (!string.IsNullOrEmpty(text)) chips.Add(new KeyValuePair<string, Tone>(text, tone));
            return this;
        }
    }

    /// <summary>
    /// A card listing items, one row each, separated by thin lines. A row has its icon at the
    /// left; the title (wrapped) with the value at the right end of its first line; the detail
    /// wrapped under it; the chips in rows under the detail; and the action button (compact) at
    /// the right of the row, or under the text when beside it the text would get less than 260
    /// units. Without items the card shows EmptyText in muted text. SetItems may be called again
    /// at any time: it replaces the rows and their buttons.
    /// </summary>
    internal sealed class ItemsCard : CardBase
    {
        private readonly List<Row> rows = new List<Row>();
        private string emptyText;

        public ItemsCard(Theme t, string title) : base(t) { Title = title; }

        public string EmptyText
        {
            get { return emptyText; }
            set { emptyText = value; Invalidate(); }
        }

        public void SetItems(IEnumerable<Item> items)
        {
            foreach (var r in rows)
            {
                if (r.Button == null) continue;
                Controls.Remove(r.Button);
                r.Button.Dispose();
            }
            rows.Clear();
            if (items != null)
                foreach (Item it in items)
                {
                    if (it == null) continue;
                    var row = new Row { Item = it };
                    if (!string.IsNullOrEmpty(it.ActionLabel))
                    {
                        Action onClick = it.OnAction;
                        var b = new FlatButton(T, it.ActionLabel, it.ActionKind, it.ActionGlyph);
                        b.Compact = true;
                        b.Click += delegate { if (onClick != null) onClick(); };
                        AddButton(b);
                        row.Button = b;
                    }
                    rows.Add(row);
                }
            LayoutChildren();
            Invalidate();
        }

        private sealed class Row
        {
            public Item Item;
            public FlatButton Button;
        }

        // Where the parts of one row go at one width, from the row's top left corner.
        // PaintContent, LayoutChildren and MeasureHeight all use it, so they always agree.
        private sealed class RowBox
        {
            public int TextWidth, TitleWidth, TitleY, ValueWidth, ValueY, DetailY, DetailHeight, ButtonX, ButtonY, Height;
            public readonly List<Point> ChipSpots = new List<Point>();
        }

        private int TextX { get { return T.S(40); } }

        private int RowGap { get { return T.S(12); } }

        private int PillHeight { get { return Ui.Measure("Ag", T.SmallBold).Height + T.S(6); } }

        private int ChipWidth(string text)
        {
            return Ui.Measure(text, T.Small).Width + T.S(16);
        }

        private RowBox Fit(Row row, int inner)
        {
            Item it = row.Item;
            FlatButton b = row.Button;
            var box = new RowBox();
            int full = Math.Max(10, inner - TextX);
            // The button goes beside the text only while the text keeps 260 units: a 640-wide
            // row with a 130-wide button keeps 454 for its text.
            bool beside = b != null && full - b.Width - T.S(16) >= T.S(260);
            box.TextWidth = beside ? full - b.Width - T.S(16) : full;

            // The title's first line and the value are centred on each other; the value takes at
            // most half the text width and is cut with an ellipsis beyond that.
            int lineH = Ui.Measure("Ag", T.BodyBold).Height, valueH = 0;
            if (!string.IsNullOrEmpty(it.Value))
            {
                int w = it.PlainValue ? Ui.Measure(it.Value, T.Body).Width : Ui.Measure(it.Value, T.SmallBold).Width + T.S(16);
                box.ValueWidth = Math.Min(w, box.TextWidth / 2);
                valueH = it.PlainValue ? Ui.Measure("Ag", T.Body).Height : PillHeight;
            }
            box.TitleWidth = Math.Max(10, box.TextWidth - (box.ValueWidth > 0 ? box.ValueWidth + T.S(12) : 0));
            int titleH = Math.Max(lineH, Ui.WrappedHeight(it.Title, T.BodyBold, box.TitleWidth));
            box.TitleY = Math.Max(0, (valueH - lineH) / 2);
            box.ValueY = Math.Max(0, (lineH - valueH) / 2);
            int y = Math.Max(box.TitleY + titleH, box.ValueY + valueH);

            if (!string.IsNullOrEmpty(it.Detail))
            {
                y += T.S(2);
                box.DetailY = y;
                box.DetailHeight = Ui.WrappedHeight(it.Detail, T.Small, box.TextWidth);
                y += box.DetailHeight;
            }

            if (it.Chips.Count > 0)
            {
                // Chips wrap onto further rows; a row always takes at least one chip.
                y += T.S(8);
                int x = 0, chipH = Ui.ChipHeight(T);
                foreach (var chip in it.Chips)
                {
                    int w = ChipWidth(chip.Key);
                    if (x > 0 && x + w > box.TextWidth)
                    {
                        x = 0;
                        y += chipH + T.S(6);
                    }
                    box.ChipSpots.Add(new Point(TextX + x, y));
                    x += w + T.S(6);
                }
                y += chipH;
            }

            // A link button has no outline, so it moves out by its 10-unit compact padding to
            // line its text up with the text above it, or with the right edge beside it.
            int linkShift = b != null && b.Kind == ButtonKind.Link ? T.S(10) : 0;
            if (b != null && !beside)
            {
                y += T.S(10);
                box.ButtonX = TextX - linkShift;
                box.ButtonY = y;
                y += b.Height;
            }

            // A row is at least as high as its icon, and a button beside the text is centred on
            // the row.
            box.Height = Math.Max(y, T.S(28));
            if (beside)
            {
                box.Height = Math.Max(box.Height, b.Height);
                box.ButtonX = inner - b.Width + linkShift;
                box.ButtonY = (box.Height - b.Height) / 2;
            }
            return box;
        }

        private int ContentHeight(int inner)
        {
            if (rows.Count == 0) return Ui.WrappedHeight(emptyText, T.Body, inner);
            int h = 0;
            foreach (var r in rows) h += Fit(r, inner).Height;
            // Between two rows: a gap, the 1-pixel line and another gap.
            return h + (rows.Count - 1) * (RowGap * 2 + 1);
        }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            return Pad + TitleHeight + ContentHeight(inner) + Pad;
        }

        protected override void LayoutChildren()
        {
            int inner = Math.Max(10, Width - Pad * 2);
            // Must follow the same steps as PaintContent.
            int y = Pad + TitleHeight;
            foreach (var r in rows)
            {
                RowBox box = Fit(r, inner);
                if (r.Button != null)
                {
                    r.Button.SetTheme(T);
                    r.Button.Location = new Point(Pad + box.ButtonX, y + box.ButtonY);
                }
                y += box.Height + RowGap * 2 + 1;
            }
        }

        protected override void PaintContent(Graphics g)
        {
            int inner = Math.Max(10, Width - Pad * 2);
            int y = Pad + TitleHeight;
            if (rows.Count == 0)
            {
                Ui.Wrapped(g, emptyText, T.Body, Palette.Muted, new Rectangle(Pad, y, inner, Ui.WrappedHeight(emptyText, T.Body, inner)));
                return;
            }
            using (var pen = new Pen(Palette.Track))
                for (int i = 0; i < rows.Count; i++)
                {
                    if (i > 0)
                    {
                        g.DrawLine(pen, Pad, y + RowGap, Pad + inner, y + RowGap);
                        y += RowGap * 2 + 1;
                    }
                    RowBox box = Fit(rows[i], inner);
                    PaintRow(g, rows[i].Item, box, Pad, y);
                    y += box.Height;
                }
        }

        private void PaintRow(Graphics g, Item it, RowBox box, int left, int top)
        {
            // The glyph sits on a 28-unit soft circle; the status icon is 24 units, centred in
            // the same place.
            float size = T.F(28), cx = left + size / 2, cy = top + size / 2;
            if (!string.IsNullOrEmpty(it.Glyph) && T.Icons != null)
            {
                Ui.Dot(g, Palette.Soft(it.Tone), cx, cy, size / 2);
                Size gs = Ui.Measure(it.Glyph, T.Icons);
                Ui.TextAt(g, it.Glyph, T.Icons, Palette.Of(it.Tone), (int)Math.Round(cx - gs.Width / 2f), (int)Math.Round(cy - gs.Height / 2f));
            }
            else
            {
                float d = T.F(24);
                Ui.StatusIcon(g, it.Tone, new RectangleF(cx - d / 2, cy - d / 2, d, d));
            }

            int x = left + TextX;
            int titleH = Ui.WrappedHeight(it.Title, T.BodyBold, box.TitleWidth);
            Ui.Wrapped(g, it.Title, T.BodyBold, Palette.Text, new Rectangle(x, top + box.TitleY, box.TitleWidth, titleH));
            if (box.ValueWidth > 0)
            {
                int vx = x + box.TextWidth - box.ValueWidth, vy = top + box.ValueY;
                if (it.PlainValue)
                {
                    Ui.TextFit(g, it.Value, T.Body, Palette.Text, vx, vy, box.ValueWidth);
                }
                else
                {
                    int h = PillHeight;
                    Ui.Fill(g, Palette.Soft(it.Tone), new RectangleF(vx, vy, box.ValueWidth, h), h / 2f);
                    Ui.TextFit(g, it.Value, T.SmallBold, Palette.Ink(it.Tone), vx + T.S(8), vy + T.S(3), box.ValueWidth - T.S(16));
                }
            }
            if (box.DetailHeight > 0)
                Ui.Wrapped(g, it.Detail, T.Small, Palette.Muted, new Rectangle(x, top + box.DetailY, box.TextWidth, box.DetailHeight));
            for (int i = 0; i < box.ChipSpots.Count; i++)
                Ui.Chip(g, T, it.Chips[i].Key, it.Chips[i].Value, left + box.ChipSpots[i].X, top + box.ChipSpots[i].Y);
        }
    }
}
