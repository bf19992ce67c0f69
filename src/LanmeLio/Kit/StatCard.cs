using System;
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>
    /// A small card with one figure: the title, a big value with its unit after it (for example
    /// "87" and "%"), a caption under it and, while Fraction is set, a gauge bar along the bottom.
    /// The value takes the tone's colour; Neutral and None leave it in the plain text colour and
    /// draw the bar in Info. A null value shows "—" without its unit. Span is 3, so four stat cards
    /// share a row; the bar keeps to the card's bottom edge, so the bars of a row line up.
    /// </summary>
    internal sealed class StatCard : CardBase
    {
        private string value, unit, caption;
        private Tone tone;
        private double? fraction;

        public StatCard(Theme t, string title) : base(t)
        {
            Title = title;
            Span = 3;
        }

        public void Set(string newValue, string newUnit, string newCaption, Tone newTone)
        {
            value = newValue;
            unit = newUnit;
            caption = newCaption;
            tone = newTone;
            Invalidate();
        }

        /// <summary>The gauge's fill from 0 to 1 (held to that range when drawn); no bar while null.</summary>
        public double? Fraction
        {
            get { return fraction; }
            set { fraction = value; Invalidate(); }
        }

        private bool Plain
        {
            get { return tone == Tone.None || tone == Tone.Neutral; }
        }

        private int ValueHeight
        {
            // Measured from a sample digit so every stat card's value line has the same height.
            get { return Ui.Measure("8", T.Big).Height; }
        }

        private int CaptionHeight(int inner)
        {
            return Ui.WrappedHeight(caption, T.Small, inner);
        }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            // Must match PaintContent: the value, 4, the caption, then 14 and the 8-high bar.
            int h = Pad + TitleHeight + ValueHeight + T.S(4) + CaptionHeight(inner);
            if (fraction != null) h += T.S(14) + T.S(8);
            return h + Pad;
        }

        protected override void PaintContent(Graphics g)
        {
            int inner = Math.Max(10, Width - Pad * 2);
            int y = Pad + TitleHeight;
            bool known = !string.IsNullOrEmpty(value);
            string shown = known ? value : "—";
            string shownUnit = known ? unit : null;
            int unitWidth = string.IsNullOrEmpty(shownUnit) ? 0 : Ui.Measure(shownUnit, T.BodyBold).Width + T.S(4);
            // The value gives way to its unit when both don't fit.
            int valueWidth = Math.Min(Ui.Measure(shown, T.Big).Width, Math.Max(0, inner - unitWidth));
            Ui.TextFit(g, shown, T.Big, Plain ? Palette.Text : Palette.Ink(tone), Pad, y, valueWidth);
            if (unitWidth > 0)
            {
                // The unit stands on the value's baseline.
                int dy = (int)Math.Round(Ascent(T.Big) - Ascent(T.BodyBold));
                Ui.TextFit(g, shownUnit, T.BodyBold, Palette.Muted, Pad + valueWidth + T.S(4), y + dy, unitWidth - T.S(4));
            }
            y += ValueHeight + T.S(4);
            int ch = CaptionHeight(inner);
            Ui.Wrapped(g, caption, T.Small, Palette.Muted, new Rectangle(Pad, y, inner, ch));
            y += ch;
            if (fraction == null) return;
            // The bar sits on the bottom edge when the row is taller than this card needs.
            float barY = Math.Max(y + T.S(14), Height - Pad - T.S(8));
            Ui.Bar(g, new RectangleF(Pad, barY, inner, T.F(8)), fraction.Value, Palette.Of(Plain ? Tone.Info : tone), Palette.Track);
        }

        // The distance in pixels from a line's top to its baseline.
        private static float Ascent(Font font)
        {
            FontFamily f = font.FontFamily;
            return font.Size * f.GetCellAscent(font.Style) / f.GetEmHeight(font.Style);
        }
    }
}
