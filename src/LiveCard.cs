/*
 * Shows a grid of metric cells, a progress bar with left and right captions, optional status text,
 * and a row of action buttons. Set replaces the metrics and progress data and invalidates. The
 * buttons are child controls that LayoutChildren pins to the bottom edge; everything else is
 * painted. MeasureHeight adds up the same offsets PaintContent uses, so that the bottom-anchored
 * buttons sit below the status text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.LifeTest
{
    internal sealed class LiveMetric
    {
        public LiveMetric(string label, string value, string caption, Tone tone)
        {
            Label = label;
            Value = value;
            Caption = caption;
            Tone = tone;
        }

        public string Label { get; set; }
        public string Value { get; set; }
        public string Caption { get; set; }
        public Tone Tone { get; set; }
    }

    internal sealed class LiveCard : CardBase
    {
        private readonly List<LiveMetric> metrics = new List<LiveMetric>();
        private readonly List<FlatButton> buttons = new List<FlatButton>();
        private double progress;
        private string progressLeft, progressRight, status;
        private Tone tone = Tone.Info;

        public LiveCard(Theme t, string title) : base(t) { Title = title; }

        public void Set(IEnumerable<LiveMetric> list, double newProgress, string left, string right, string newStatus, Tone newTone)
        {
            metrics.Clear();
            // list must not be null, because List.AddRange throws on null.
            metrics.AddRange(list);
            progress = newProgress;
            progressLeft = left;
            progressRight = right;
            status = newStatus;
            tone = newTone;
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

        public void ClearActions()
        {
            foreach (var b in buttons) { Controls.Remove(b); b.Dispose(); }
            buttons.Clear();
        }

        private int Columns(int width)
        {
            int usable = width - Pad * 2;
            int count = Math.Max(1, metrics.Count);
            // One column per S(150) of usable width, capped at the metric count and at least 1.
            // For example, usable 620 at scale 1 gives 4 columns, so 6 metrics take 2 rows.
            return Math.Max(1, Math.Min(count, usable / T.S(150)));
        }

        private int MetricHeight
        {
            get
            {
                // Built from sample strings, so every cell has the same fixed height whatever its
                // content.
                Size label = Ui.Measure("A", T.Label), value = Ui.Measure("8", T.Big), caption = Ui.Measure("Ag", T.Small);
                return label.Height + T.S(6) + value.Height + T.S(4) + caption.Height;
            }
        }

        private int MetricRows(int width)
        {
            int cols = Columns(width);
            // With no metrics this still counts one row, so the progress bar keeps its position
            // below an empty row.
            return (Math.Max(1, metrics.Count) + cols - 1) / cols;
        }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            int rows = MetricRows(width);
            int h = Pad + TitleHeight + rows * MetricHeight + (rows - 1) * T.S(14) + T.S(20);
            // The progress caption line, an S(6) gap, the S(10) bar and an S(12) gap. These match
            // the increments in PaintContent.
            h += Ui.Measure("Ag", T.Small).Height + T.S(6) + T.S(10) + T.S(12);
            if (!string.IsNullOrEmpty(status)) h += Ui.WrappedHeight(status, T.Small, inner) + T.S(12);
            if (buttons.Count > 0) h += buttons[0].Height + T.S(4);
            return h + Pad;
        }

        protected override void LayoutChildren()
        {
            // Buttons are anchored to the bottom padding rather than placed after the status text.
            // They land correctly only when Height equals MeasureHeight.
            int x = Pad, y = Height - Pad - (buttons.Count > 0 ? buttons[0].Height : 0);
            foreach (var b in buttons)
            {
                b.SetTheme(T);
                b.Location = new Point(x, y);
                x += b.Width + T.S(8);
            }
        }

        protected override void PaintContent(Graphics g)
        {
            int usable = Math.Max(10, Width - Pad * 2);
            int cols = Columns(Width);
            // Cell width after removing the S(16) gaps between columns.
            int cell = (usable - T.S(16) * (cols - 1)) / cols;
            int top = Pad + TitleHeight;
            for (int i = 0; i < metrics.Count; i++)
            {
                LiveMetric m = metrics[i];
                int left = Pad + (i % cols) * (cell + T.S(16));
                int y = top + (i / cols) * (MetricHeight + T.S(14));
                // A divider is drawn in the middle of the gap to the left of each cell that is not
                // in the first column.
                if ((i % cols) > 0) using (var pen = new Pen(Palette.Track)) g.DrawLine(pen, left - T.S(8), y, left - T.S(8), y + MetricHeight);
                Ui.TextFit(g, (m.Label ?? "").ToUpperInvariant(), T.Label, Palette.Muted, left, y, cell);
                y += Ui.Measure("A", T.Label).Height + T.S(6);
                // Only Bad and Warn tones colour the value; everything else uses normal text
                // colour.
                Color value = m.Tone == Tone.Bad || m.Tone == Tone.Warn ? Palette.Of(m.Tone) : Palette.Text;
                Ui.TextFit(g, string.IsNullOrEmpty(m.Value) ? "—" : m.Value, T.Big, value, left, y, cell);
                y += Ui.Measure("8", T.Big).Height + T.S(4);
                Ui.TextFit(g, m.Caption, T.Small, Palette.Muted, left, y, cell);
            }
            int rows = MetricRows(Width);
            // Same offset as MeasureHeight: the metric rows, their S(14) gaps, then S(20).
            int barY = top + rows * MetricHeight + (rows - 1) * T.S(14) + T.S(20);
            Ui.TextFit(g, progressLeft, T.Small, Palette.Muted, Pad, barY, usable / 2);
            if (!string.IsNullOrEmpty(progressRight))
            {
                Size s = Ui.Measure(progressRight, T.Small);
                // The right caption is right-aligned by its measured width.
                Ui.TextAt(g, progressRight, T.Small, Palette.Muted, Pad + usable - s.Width, barY);
            }
            barY += Ui.Measure("Ag", T.Small).Height + T.S(6);
            // A Neutral tone draws the bar in the Info colour.
            Ui.Bar(g, new RectangleF(Pad, barY, usable, T.F(10)), progress, Palette.Of(tone == Tone.Neutral ? Tone.Info : tone), Palette.Track);
            barY += T.S(10) + T.S(12);
            if (!string.IsNullOrEmpty(status))
            {
                int h = Ui.WrappedHeight(status, T.Small, usable);
                Ui.Wrapped(g, status, T.Small, Palette.Muted, new Rectangle(Pad, barY, usable, h));
            }
        }
    }
}
