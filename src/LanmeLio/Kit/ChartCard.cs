using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace LanmeLio.Kit
{
    /// <summary>
    /// A named line of a chart. The values line up index-for-index with the chart's x labels; a
    /// NaN is a gap that breaks the line, so readings on both sides of it are not joined.
    /// </summary>
    internal sealed class ChartSeries
    {
        public ChartSeries(string name, Color color, IList<double> values)
        {
            Name = name;
            Color = color;
            Values = values;
        }

        public string Name { get; private set; }
        public Color Color { get; private set; }
        public IList<double> Values { get; private set; }
    }

    /// <summary>
    /// A horizontal reference line across the chart, for example the stop level ("stop 10%") or
    /// the average draw ("average 8.2 W"). It is drawn dashed in its colour, with the label at its
    /// right end above the line.
    /// </summary>
    internal sealed class ChartLine
    {
        public ChartLine(double value, string label, Color color)
        {
            Value = value;
            Label = label;
            Color = color;
        }

        public double Value { get; private set; }
        public string Label { get; private set; }
        public Color Color { get; private set; }
    }

    /// <summary>
    /// A line chart in the style of the result image: a light panel with a legend, grid lines with
    /// y labels (ending in YUnit) on the left, the lines and about six x labels under the plot. The
    /// card always measures the same height, so two charts at Span 6 share a row. The y axis runs
    /// from YMin; with YMax set the range is cut into four, so 0–100% shows 0, 25, 50, 75 and
    /// 100%, and without it the top is the first round step over the data and the reference
    /// lines. A NaN breaks a line, and a piece of fewer than two points draws nothing; with
    /// nothing to draw the plot shows EmptyText instead.
    /// </summary>
    internal sealed class ChartCard : CardBase
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly List<ChartSeries> series = new List<ChartSeries>();
        private readonly List<string> labels = new List<string>();
        private readonly List<ChartLine> lines = new List<ChartLine>();
        private string yUnit, emptyText;
        private double yMin;
        private double? yMax;

        public ChartCard(Theme t, string title) : base(t) { Title = title; }

        public string YUnit
        {
            get { return yUnit; }
            set { yUnit = value; Invalidate(); }
        }

        public double YMin
        {
            get { return yMin; }
            set { yMin = value; Invalidate(); }
        }

        public double? YMax
        {
            get { return yMax; }
            set { yMax = value; Invalidate(); }
        }

        public string EmptyText
        {
            get { return emptyText; }
            set { emptyText = value; Invalidate(); }
        }

        /// <summary>
        /// Replaces the lines and the x labels; both lists are copied. Label i sits under value i
        /// of every series. Series may differ in length: the x axis spans the longest of them and
        /// the labels.
        /// </summary>
        public void SetData(IList<ChartSeries> newSeries, IList<string> xLabels)
        {
            series.Clear();
            foreach (ChartSeries s in newSeries) series.Add(new ChartSeries(s.Name, s.Color, new List<double>(s.Values)));
            labels.Clear();
            labels.AddRange(xLabels);
            Invalidate();
        }

        // Null clears the lines.
        public void SetLines(IList<ChartLine> newLines)
        {
            lines.Clear();
            if (newLines != null) lines.AddRange(newLines);
            Invalidate();
        }

        private int ChartHeight { get { return T.S(220); } }

        public override int MeasureHeight(int width)
        {
            return Pad + TitleHeight + ChartHeight + Pad;
        }

        private bool HasLine()
        {
            foreach (ChartSeries s in series)
                for (int i = 1; i < s.Values.Count; i++)
                    if (!double.IsNaN(s.Values[i - 1]) && !double.IsNaN(s.Values[i])) return true;
            return false;
        }

        private void Axis(out double lo, out double hi, out double step)
        {
            lo = yMin;
            if (yMax.HasValue)
            {
                hi = yMax.Value;
                // Reversed or equal bounds fall back to a range of 1 above the bottom.
                if (hi <= lo) hi = lo + 1;
                step = (hi - lo) / 4;
                return;
            }
            double peak = double.NegativeInfinity;
            foreach (ChartSeries s in series)
                foreach (double v in s.Values)
                    if (!double.IsNaN(v) && !double.IsInfinity(v)) peak = Math.Max(peak, v);
            foreach (ChartLine l in lines)
                if (!double.IsNaN(l.Value) && !double.IsInfinity(l.Value)) peak = Math.Max(peak, l.Value);
            // As in the result image: a round step from a quarter of the range (at least 1), then
            // the top moves out by whole steps until it covers the data. For example 0 to 23 W
            // gives a step of 5 and a top of 25 W.
            step = Ui.NiceStep(Math.Max(1, peak - lo) / 4);
            hi = lo + step * 4;
            while (hi < peak) hi += step;
        }

        private string AxisLabel(double v)
        {
            // Rounding hides the float noise of lo + i × step, for example 0.30000000000000004.
            return Math.Round(v, 6).ToString("0.##", Inv) + (yUnit ?? "");
        }

        protected override void PaintContent(Graphics g)
        {
            // The panel fills the card under the title, so a card stretched by a taller neighbour
            // in its row gets a taller plot.
            Rectangle content = ContentRect;
            var panel = new RectangleF(content.X, content.Y, content.Width, content.Height);
            if (panel.Width < T.F(60) || panel.Height < T.F(60)) return;
            Ui.Fill(g, Palette.Page, panel, T.F(10));
            float axisH = Ui.Measure("Ag", T.Small).Height;

            // The legend: a 14 × 4 bar in the series colour and its name, one after the other.
            // Names that don't fit are cut with an ellipsis, and series past the right edge are
            // left out.
            float legendY = panel.Y + T.F(12);
            float lx = panel.X + T.F(16), legendRight = panel.Right - T.F(16);
            foreach (ChartSeries s in series)
            {
                if (lx + T.F(40) > legendRight) break;
                Ui.Fill(g, s.Color, new RectangleF(lx, legendY + axisH / 2 - T.F(2), T.F(14), T.F(4)), T.F(2));
                int room = (int)(legendRight - lx - T.F(20));
                Ui.TextFit(g, s.Name, T.Small, Palette.Muted, (int)(lx + T.F(20)), (int)legendY, room);
                lx += T.F(20) + Math.Min(room, Ui.Measure(s.Name, T.Small).Width) + T.F(20);
            }

            // The plot leaves half a label above its top grid line, and the x labels plus 12
            // below it. Without a legend the plot moves up into its place.
            float plotTop = series.Count > 0 ? panel.Y + T.F(44) : panel.Y + T.F(12) + axisH / 2;
            float plotBottom = panel.Bottom - axisH - T.F(18);

            if (!HasLine())
            {
                if (string.IsNullOrEmpty(emptyText)) return;
                // One line, centred in the plot area and cut with an ellipsis on a narrow card.
                int maxW = (int)(panel.Width - T.F(32));
                int w = Math.Min(maxW, Ui.Measure(emptyText, T.Small).Width);
                float cy = (plotTop + plotBottom) / 2;
                Ui.TextFit(g, emptyText, T.Small, Palette.Muted, (int)(panel.X + (panel.Width - w) / 2), (int)(cy - axisH / 2), maxW);
                return;
            }

            double lo, hi, step;
            Axis(out lo, out hi, out step);
            var grid = new List<double>();
            // The small allowance keeps the top line when lo + n × step lands just above hi.
            for (int i = 0; lo + step * i <= hi + step * 1e-6 && i <= 20; i++) grid.Add(lo + step * i);

            // The y labels are right-aligned 8 left of the plot, which starts after the widest.
            float labelW = 0;
            foreach (double v in grid) labelW = Math.Max(labelW, Ui.Measure(AxisLabel(v), T.Small).Width);
            var plot = new RectangleF(panel.X + T.F(16) + labelW + T.F(8), plotTop, 0, Math.Max(1, plotBottom - plotTop));
            plot.Width = Math.Max(1, panel.Right - T.F(16) - plot.X);

            Func<double, float> y = delegate(double v)
            {
                double f = (Math.Max(lo, Math.Min(hi, v)) - lo) / (hi - lo);
                return plot.Bottom - (float)(f * plot.Height);
            };
            // The x axis spans the labels and the longest series. HasLine found two neighbouring
            // values, so count is at least 2.
            int count = labels.Count;
            foreach (ChartSeries s in series) count = Math.Max(count, s.Values.Count);
            Func<int, float> x = delegate(int i) { return plot.Left + plot.Width * i / (count - 1); };

            using (var pen = new Pen(Palette.Track, 1))
            {
                foreach (double v in grid)
                {
                    float gy = y(v);
                    g.DrawLine(pen, plot.Left, gy, plot.Right, gy);
                    string lab = AxisLabel(v);
                    Ui.TextAt(g, lab, T.Small, Palette.Muted, (int)(plot.Left - T.F(8) - Ui.Measure(lab, T.Small).Width), (int)(gy - axisH / 2));
                }
            }

            // About six x labels: 120 labels give a stride of 20, so 0, 20, …, 100 are shown. A
            // label that would touch the one before it (the last one, pushed left to stay inside
            // the plot) is skipped.
            int stride = Math.Max(1, labels.Count / 6);
            float lastRight = float.NegativeInfinity;
            for (int i = 0; i < labels.Count; i += stride)
            {
                if (string.IsNullOrEmpty(labels[i])) continue;
                float w = Ui.Measure(labels[i], T.Small).Width;
                float lx0 = Math.Min(plot.Right - w, Math.Max(plot.Left, x(i) - w / 2));
                if (lx0 < lastRight + T.F(8)) continue;
                Ui.TextAt(g, labels[i], T.Small, Palette.Muted, (int)lx0, (int)(plot.Bottom + T.F(6)));
                lastRight = lx0 + w;
            }

            // Reference lines outside the axis are left out. The dashes go under the series and
            // the labels over them, on a see-through patch of the panel colour: a series passing
            // behind a label stays visible but doesn't cross the text at full strength.
            var shown = new List<ChartLine>();
            foreach (ChartLine l in lines)
                if (!double.IsNaN(l.Value) && l.Value >= lo && l.Value <= hi) shown.Add(l);
            foreach (ChartLine l in shown)
            {
                using (var pen = new Pen(l.Color, T.F(1.5)))
                {
                    pen.DashStyle = DashStyle.Dash;
                    float ly = y(l.Value);
                    g.DrawLine(pen, plot.Left, ly, plot.Right, ly);
                }
            }

            foreach (ChartSeries s in series) Line(g, s.Values, x, y, s.Color);

            foreach (ChartLine l in shown)
            {
                if (string.IsNullOrEmpty(l.Label)) continue;
                float ly = y(l.Value);
                Size size = Ui.Measure(l.Label, T.Small);
                float tx = Math.Max(plot.Left, plot.Right - size.Width - T.F(4));
                // Above the line; a line too close to the top of the plot has its label below it.
                float ty = ly - size.Height - T.F(2);
                if (ty < plot.Top - axisH / 2) ty = ly + T.F(3);
                Ui.Fill(g, Color.FromArgb(190, Palette.Page), new RectangleF(tx - T.F(3), ty, Math.Min(size.Width, plot.Right - tx) + T.F(6), size.Height), T.F(3));
                Ui.TextFit(g, l.Label, T.Small, l.Color, (int)tx, (int)ty, (int)(plot.Right - tx));
            }
        }

        // As ResultImage.Line draws a series: an isolated reading between NaNs leaves no mark.
        private void Line(Graphics g, IList<double> values, Func<int, float> x, Func<double, float> y, Color color)
        {
            using (var pen = new Pen(color, T.F(2.2)))
            {
                pen.LineJoin = LineJoin.Round;
                var pts = new List<PointF>();
                // The loop runs one past the end so the last piece is drawn too.
                for (int i = 0; i <= values.Count; i++)
                {
                    bool gap = i == values.Count || double.IsNaN(values[i]);
                    if (!gap) pts.Add(new PointF(x(i), y(values[i])));
                    if (gap)
                    {
                        if (pts.Count >= 2) g.DrawLines(pen, pts.ToArray());
                        pts.Clear();
                    }
                }
            }
        }
    }
}
