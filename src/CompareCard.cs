/*
 * Draws a two-column comparison table. A header row holds the two column names and CHANGE,
 * followed by one line per CompareRow, then an optional note with a status icon. Set replaces all
 * the data and invalidates. The card has no child controls, so everything comes from PaintContent.
 * MeasureHeight must therefore match its row and note spacing.
 */
using System.Collections.Generic;
using System.Drawing;
using LanmeLio.Kit;

namespace LanmeLio.LifeTest
{
    /// <summary>
    /// A row of a label, two values, and change text whose Tone picks its colour.
    /// </summary>
    internal sealed class CompareRow
    {
        public CompareRow(string label, string a, string b, string change, Tone tone)
        {
            Label = label;
            A = a;
            B = b;
            Change = change;
            Tone = tone;
        }

        public string Label { get; private set; }
        public string A { get; private set; }
        public string B { get; private set; }
        public string Change { get; private set; }
        public Tone Tone { get; private set; }
    }

    internal sealed class CompareCard : CardBase
    {
        private string note;
        private Tone noteTone = Tone.Info;
        private readonly List<CompareRow> rows = new List<CompareRow>();
        private string headA = "Run A", headB = "Run B";

        public CompareCard(Theme t, string title) : base(t) { Title = title; }

        public void Set(string columnA, string columnB, IEnumerable<CompareRow> list, string newNote, Tone newNoteTone)
        {
            headA = columnA;
            headB = columnB;
            rows.Clear();
            // A null list leaves the table with only its header.
            if (list != null) rows.AddRange(list);
            note = newNote;
            noteTone = newNoteTone;
            Invalidate();
        }

        /// <summary>
        /// Text height plus S(14) padding. MeasureHeight counts the header as one more row of this
        /// height.
        /// </summary>
        private int RowH { get { return Ui.Measure("Ag", T.Body).Height + T.S(14); } }

        private int NoteH(int width)
        {
            // The note wraps inside the width minus the S(30) icon column. S(10) of the S(18) is
            // the gap PaintContent adds above the note.
            return string.IsNullOrEmpty(note) ? 0 : Ui.WrappedHeight(note, T.Body, System.Math.Max(10, width - Pad * 2 - T.S(30))) + T.S(18);
        }

        public override int MeasureHeight(int width)
        {
            return Pad + TitleHeight + RowH * (rows.Count + 1) + NoteH(width) + Pad;
        }

        protected override void PaintContent(Graphics g)
        {
            Rectangle inner = ContentRect;
            int y = inner.Top;
            // The label column takes 28% of the width, and the rest is split into thirds for A, B
            // and change. For example, width 500 gives labelW 140 and valueW 120, so the columns
            // start at +140, +260 and +380.
            int labelW = (int)(inner.Width * 0.28);
            int valueW = (inner.Width - labelW) / 3;
            int colA = inner.Left + labelW, colB = colA + valueW, colC = colB + valueW;
            int rowH = RowH;

            Ui.TextFit(g, headA.ToUpperInvariant(), T.Label, Palette.Muted, colA, y + T.S(4), valueW - T.S(8));
            Ui.TextFit(g, headB.ToUpperInvariant(), T.Label, Palette.Muted, colB, y + T.S(4), valueW - T.S(8));
            Ui.TextFit(g, "CHANGE", T.Label, Palette.Muted, colC, y + T.S(4), valueW);
            // Coloured dots just left of the A and B headers act as a legend.
            Ui.Dot(g, Palette.Indigo, colA - T.F(10), y + T.F(11), T.F(4));
            Ui.Dot(g, Palette.Green, colB - T.F(10), y + T.F(11), T.F(4));
            y += rowH;

            // One pen is shared by every separator and disposed after the loop. Each row gets a
            // line drawn at its top.
            using (var pen = new Pen(Palette.Track))
            foreach (CompareRow row in rows)
            {
                g.DrawLine(pen, inner.Left, y, inner.Right, y);
                int ty = y + T.S(7);
                Ui.TextFit(g, row.Label, T.Body, Palette.Muted, inner.Left, ty, labelW - T.S(8));
                // A null value is shown as an em dash.
                Ui.TextFit(g, row.A ?? "—", T.BodyBold, Palette.Text, colA, ty, valueW - T.S(10));
                Ui.TextFit(g, row.B ?? "—", T.BodyBold, Palette.Text, colB, ty, valueW - T.S(10));
                if (!string.IsNullOrEmpty(row.Change))
                    Ui.TextFit(g, row.Change, T.BodyBold, row.Tone == Tone.Neutral ? Palette.Muted : Palette.Ink(row.Tone), colC, ty, inner.Right - colC);
                y += rowH;
            }

            if (!string.IsNullOrEmpty(note))
            {
                y += T.S(10);
                Ui.StatusIcon(g, noteTone, new RectangleF(inner.Left, y + T.F(1), T.F(20), T.F(20)));
                int h = Ui.WrappedHeight(note, T.Body, inner.Width - T.S(30));
                Ui.Wrapped(g, note, T.Body, Palette.Text, new Rectangle(inner.Left + T.S(30), y, inner.Width - T.S(30), h));
            }
        }
    }
}
