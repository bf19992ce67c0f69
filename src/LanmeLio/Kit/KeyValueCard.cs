using System;
using System.Collections.Generic;
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>
    /// A table of facts under the title: the key in muted text in a column of a third of the
    /// width, the value beside it, thin lines between the rows. Long keys and values wrap in
    /// their columns and the row grows to the taller one. A value is in the text colour, or in
    /// the ink of its tone when a tone other than None or Neutral is given; a null value shows "—".
    /// </summary>
    internal sealed class KeyValueCard : CardBase
    {
        private readonly List<Entry> entries = new List<Entry>();

        public KeyValueCard(Theme t, string title) : base(t)
        {
            Title = title;
        }

        public void Clear()
        {
            entries.Clear();
            Invalidate();
        }

        /// <summary>Adds a row under the others, for example Add("Readings", "412").</summary>
        public void Add(string key, string value, Tone tone = Tone.None)
        {
            entries.Add(new Entry(key, value ?? "—", tone));
            Invalidate();
        }

        // The key's text keeps 16 from the value column.
        private static int KeyColumn(int inner)
        {
            return inner / 3;
        }

        // The taller of key and value, at least one line, with 7 above and 7 below.
        private int RowHeight(int inner, Entry e)
        {
            int keyCol = KeyColumn(inner);
            int h = Math.Max(Ui.Measure("Ag", T.Body).Height, Ui.WrappedHeight(e.Key, T.Body, Math.Max(10, keyCol - T.S(16))));
            return Math.Max(h, Ui.WrappedHeight(e.Value, T.Body, Math.Max(10, inner - keyCol))) + T.S(14);
        }

        // The first row starts 7 above the content, so its text lines up with the content's top.
        private int RowsTop
        {
            get { return Pad + TitleHeight - T.S(7); }
        }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            // Must match PaintContent: the rows from RowsTop, and the last row's 7 under its
            // text taken from the bottom padding.
            int h = RowsTop;
            foreach (Entry e in entries) h += RowHeight(inner, e);
            return h + Pad - (entries.Count > 0 ? T.S(7) : 0);
        }

        protected override void PaintContent(Graphics g)
        {
            int inner = Math.Max(10, Width - Pad * 2);
            int keyCol = KeyColumn(inner);
            int y = RowsTop;
            using (var pen = new Pen(Palette.Track))
            for (int i = 0; i < entries.Count; i++)
            {
                Entry e = entries[i];
                int rh = RowHeight(inner, e);
                // Each line is drawn above its row, so there is none above the first.
                if (i > 0) g.DrawLine(pen, Pad, y, Pad + inner, y);
                int keyW = Math.Max(10, keyCol - T.S(16)), valueW = Math.Max(10, inner - keyCol);
                Ui.Wrapped(g, e.Key, T.Body, Palette.Muted, new Rectangle(Pad, y + T.S(7), keyW, Ui.WrappedHeight(e.Key, T.Body, keyW)));
                Color ink = e.Tone == Tone.None || e.Tone == Tone.Neutral ? Palette.Text : Palette.Ink(e.Tone);
                Ui.Wrapped(g, e.Value, T.Body, ink, new Rectangle(Pad + keyCol, y + T.S(7), valueW, Ui.WrappedHeight(e.Value, T.Body, valueW)));
                y += rh;
            }
        }

        private sealed class Entry
        {
            public Entry(string key, string value, Tone tone)
            {
                Key = key;
                Value = value;
                Tone = tone;
            }

            public string Key { get; private set; }
            public string Value { get; private set; }
            public Tone Tone { get; private set; }
        }
    }
}
