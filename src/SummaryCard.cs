/*
 * Draws a coloured headline and advice text, then a single row of metric cells, then horizontal
 * bars comparing hour totals. Set replaces all the content. It drops bars with zero or negative
 * hours, so the bar list and its maximum only ever hold positive values. There are no child
 * controls, and MeasureHeight follows the same offsets as PaintContent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.LifeTest
{
    internal sealed class SummaryBar
    {
        public SummaryBar(string label, double hours, Color color)
        {
            Label = label;
            Hours = hours;
            Color = color;
        }

        public string Label { get; private set; }
        public double Hours { get; private set; }
        public Color Color { get; private set; }
    }

    internal sealed class SummaryCard : CardBase
    {
        private readonly List<LiveMetric> metrics = new List<LiveMetric>();
        private readonly List<SummaryBar> bars = new List<SummaryBar>();
        private string headline, advice;
        private Tone tone = Tone.Info;

        public SummaryCard(Theme t) : base(t)
        {
            Span = 9;
        }

        public void Set(string newHeadline, string newAdvice, Tone newTone, IEnumerable<LiveMetric> list, IEnumerable<SummaryBar> barList)
        {
            headline = newHeadline;
            advice = newAdvice;
            tone = newTone;
            metrics.Clear();
            // list must not be null, because List.AddRange throws on null.
            metrics.AddRange(list);
            bars.Clear();
            // Keeping only positive hours means empty categories take no row.
            bars.AddRange(barList.Where(b => b.Hours > 0));
            Invalidate();
        }

        private int MetricHeight
        {
            get
            {
                Size label = Ui.Measure("A", T.Label), value = Ui.Measure("8", T.Big), caption = Ui.Measure("Ag", T.Small);
                return label.Height + T.S(6) + value.Height + T.S(4) + caption.Height;
            }
        }

        /// <summary>
        /// Height of one bar line: text height plus S(10).
        /// </summary>
        private int BarRow { get { return Ui.Measure("Ag", T.Body).Height + T.S(10); } }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            // The headline starts at Pad with no TitleHeight, so this card draws no separate
            // title.
            int h = Pad + Ui.WrappedHeight(headline, T.CardTitle, inner) + T.S(4) + Ui.WrappedHeight(advice, T.Body, inner) + T.S(18);
            // All metrics go in a single row, so they add one MetricHeight whatever their count.
            if (metrics.Count > 0) h += MetricHeight + T.S(20);
            h += bars.Count * BarRow;
            return h + Pad - T.S(4);
        }

        protected override void PaintContent(Graphics g)
        {
            int inner = Math.Max(10, Width - Pad * 2), left = Pad, y = Pad;
            int headlineH = Ui.WrappedHeight(headline, T.CardTitle, inner);
            Ui.Wrapped(g, headline, T.CardTitle, tone == Tone.Neutral ? Palette.Text : Palette.Ink(tone), new Rectangle(left, y, inner, headlineH));
            y += headlineH + T.S(4);
            int adviceH = Ui.WrappedHeight(advice, T.Body, inner);
            Ui.Wrapped(g, advice, T.Body, Palette.Muted, new Rectangle(left, y, inner, adviceH));
            y += adviceH + T.S(18);

            if (metrics.Count > 0)
            {
                // The inner width is divided among every metric, so more metrics mean narrower
                // cells with their text fitted to the cell.
                int cell = (inner - T.S(16) * (metrics.Count - 1)) / metrics.Count;
                for (int i = 0; i < metrics.Count; i++)
                {
                    LiveMetric m = metrics[i];
                    int x = left + i * (cell + T.S(16)), rowTop = y;
                    if (i > 0) using (var pen = new Pen(Palette.Track)) g.DrawLine(pen, x - T.S(8), rowTop, x - T.S(8), rowTop + MetricHeight);
                    Ui.TextFit(g, (m.Label ?? "").ToUpperInvariant(), T.Label, Palette.Muted, x, rowTop, cell);
                    rowTop += Ui.Measure("A", T.Label).Height + T.S(6);
                    Color value = m.Tone == Tone.Bad || m.Tone == Tone.Warn ? Palette.Of(m.Tone) : Palette.Text;
                    Ui.TextFit(g, string.IsNullOrEmpty(m.Value) ? "—" : m.Value, T.Big, value, x, rowTop, cell);
                    rowTop += Ui.Measure("8", T.Big).Height + T.S(4);
                    Ui.TextFit(g, m.Caption, T.Small, Palette.Muted, x, rowTop, cell);
                }
                y += MetricHeight + T.S(20);
            }

            if (bars.Count == 0) return;
            double max = bars.Max(b => b.Hours);
            // The widest label plus S(16) sets one start x for every track, so the bars line up.
            int labelWidth = bars.Max(b => Ui.Measure(b.Label, T.Body).Width) + T.S(16);
            // Space for the widest duration text plus the S(14) gap before it.
            int durationWidth = bars.Max(b => Ui.Measure(Analyzer.Hm(b.Hours), T.BodyBold).Width) + T.S(14);
            // The track keeps at least S(40) even when the labels and durations take most of the
            // width.
            int track = Math.Max(T.S(40), inner - labelWidth - durationWidth);
            foreach (SummaryBar b in bars)
            {
                int rh = Ui.Measure("Ag", T.Body).Height;
                Ui.TextFit(g, b.Label, T.Body, Palette.Muted, left, y, labelWidth - T.S(8));
                var rect = new RectangleF(left + labelWidth, y + rh / 2f - T.F(5), track, T.F(10));
                // Each bar is scaled against the largest. For example, 6h and 3h give fractions
                // 1.0 and 0.5.
                Ui.Bar(g, rect, max > 0 ? b.Hours / max : 0, b.Color, Palette.Track);
                Ui.TextAt(g, Analyzer.Hm(b.Hours), T.BodyBold, Palette.Text, left + labelWidth + track + T.S(14), y);
                y += BarRow;
            }
        }
    }
}
