using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace LanmeLio.Kit
{
    /// <summary>
    /// A ring with a big value in the middle, a caption under the value and a wrapped note under
    /// the ring. The ring's track is a full circle; its filled part starts at the top and runs
    /// clockwise over the percent of the circle in the tone's colour (50 fills the right half, null
    /// leaves the track empty). The ring is as wide as the card's content, at most 168 units; the
    /// value and caption go under the ring when they don't fit inside it. Span 3 unless set, to
    /// share a row with a Span 9 card; when the row is higher than the card needs, the ring and
    /// note are centred in the spare height.
    /// </summary>
    internal sealed class ScoreCard : CardBase
    {
        private double? percent;
        private string value, caption, note;
        private Tone tone = Tone.Info;

        public ScoreCard(Theme t, string title) : base(t)
        {
            Title = title;
            Span = 3;
        }

        /// <summary>
        /// For example Set(52, "4h 12m", "52% of new", Tone.Warn, "Worn: reading, projected from
        /// 100% to empty."). The percent is held to 0–100; a null or empty value shows "—".
        /// </summary>
        public void Set(double? newPercent, string newValue, string newCaption, Tone newTone, string newNote)
        {
            percent = newPercent;
            value = newValue;
            caption = newCaption;
            tone = newTone;
            note = newNote;
            Invalidate();
        }

        private string ValueText { get { return string.IsNullOrEmpty(value) ? "—" : value; } }

        private int Diameter(int inner)
        {
            return Math.Min(inner, T.S(168));
        }

        private static float Thickness(Theme t, int diameter)
        {
            return Math.Max(t.F(6), diameter / 11f);
        }

        private int CaptionHeight { get { return string.IsNullOrEmpty(caption) ? 0 : T.S(2) + Ui.Measure("Ag", T.SmallBold).Height; } }

        private Size TextBlock
        {
            get
            {
                Size v = Ui.Measure(ValueText, T.Big);
                int w = string.IsNullOrEmpty(caption) ? v.Width : Math.Max(v.Width, Ui.Measure(caption, T.SmallBold).Width);
                return new Size(w, v.Height + CaptionHeight);
            }
        }

        // 6 units to spare on each side of the hole: a 168-unit ring has a hole of about 137.
        private bool TextInside(int diameter)
        {
            int hole = (int)(diameter - Thickness(T, diameter) * 2) - T.S(12);
            Size block = TextBlock;
            return block.Width <= hole && block.Height <= hole;
        }

        private int NoteHeight(int inner)
        {
            return string.IsNullOrEmpty(note) ? 0 : T.S(14) + Ui.WrappedHeight(note, T.Small, inner);
        }

        private int BodyHeight(int inner)
        {
            int d = Diameter(inner);
            int h = d + NoteHeight(inner);
            if (!TextInside(d)) h += T.S(10) + TextBlock.Height;
            return h;
        }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            return Pad + TitleHeight + BodyHeight(inner) + Pad;
        }

        protected override void PaintContent(Graphics g)
        {
            int inner = Math.Max(10, Width - Pad * 2);
            int d = Diameter(inner);
            float thick = Thickness(T, d);
            // The row may be higher than this card needs: half of the spare height goes above.
            int y = Pad + TitleHeight + Math.Max(0, Height - MeasureHeight(Width)) / 2;
            float cx = Pad + inner / 2f;

            // The pen runs along the middle of the ring, half its thickness inside the edge.
            var ring = new RectangleF(cx - d / 2f + thick / 2, y + thick / 2, d - thick, d - thick);
            using (var track = new Pen(Palette.Track, thick))
                g.DrawEllipse(track, ring);
            if (percent != null && !double.IsNaN(percent.Value))
            {
                float sweep = (float)(Math.Max(0, Math.Min(100, percent.Value)) * 3.6);
                if (sweep > 0)
                    using (var fill = new Pen(Palette.Of(tone), thick))
                    {
                        // Round ends, except on a full circle, where they would overlap.
                        if (sweep < 360) fill.StartCap = fill.EndCap = LineCap.Round;
                        g.DrawArc(fill, ring, -90, sweep);
                    }
            }

            Size block = TextBlock;
            int textTop;
            if (TextInside(d))
            {
                textTop = (int)Math.Round(y + d / 2f - block.Height / 2f);
                y += d;
            }
            else
            {
                textTop = y + d + T.S(10);
                y = textTop + block.Height;
            }
            PaintValue(g, cx, textTop, inner);
            if (!string.IsNullOrEmpty(note))
            {
                y += T.S(14);
                Centred(g, note, T.Small, Palette.Muted, new Rectangle(Pad, y, inner, Ui.WrappedHeight(note, T.Small, inner)));
            }
        }

        private void PaintValue(Graphics g, float cx, int top, int inner)
        {
            Size v = Ui.Measure(ValueText, T.Big);
            int w = Math.Min(v.Width, inner);
            Ui.TextFit(g, ValueText, T.Big, Palette.Text, (int)Math.Round(cx - w / 2f), top, w);
            if (string.IsNullOrEmpty(caption)) return;
            Size c = Ui.Measure(caption, T.SmallBold);
            w = Math.Min(c.Width, inner);
            Ui.TextFit(g, caption, T.SmallBold, Palette.Ink(tone), (int)Math.Round(cx - w / 2f), top + v.Height + T.S(2), w);
        }

        // Breaks at the same words as Ui.WrappedHeight measures: only the alignment differs from
        // Ui.Wrapped.
        private static void Centred(Graphics g, string text, Font font, Color color, Rectangle bounds)
        {
            if (string.IsNullOrEmpty(text) || bounds.Width <= 0) return;
            using (var b = new SolidBrush(color))
            using (var f = new StringFormat(StringFormat.GenericTypographic) { Trimming = StringTrimming.Word, Alignment = StringAlignment.Center })
                g.DrawString(text, font, b, new RectangleF(bounds.X, bounds.Y, Math.Max(1, bounds.Width), bounds.Height + 2), f);
        }
    }
}
