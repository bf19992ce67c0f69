using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// A white rounded card: its own frame, an optional accent stripe on the left, the title with
    /// its note, then whatever PaintContent draws. The window's grid places cards by Span (12
    /// columns, 12 unless set) and sizes them by MeasureHeight; LayoutChildren runs whenever the
    /// card's size changes.
    /// </summary>
    internal abstract class CardBase : Control
    {
        private string title, titleNote;
        private Color accent = Color.Empty;

        protected CardBase(Theme t)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            T = t;
            Span = 12;
            BackColor = Palette.Card;
        }

        public string Title
        {
            get { return title; }
            set { title = value; Invalidate(); }
        }

        /// <summary>Muted text after the title, for example "3 tests".</summary>
        public string TitleNote
        {
            get { return titleNote; }
            set { titleNote = value; Invalidate(); }
        }

        public int Span { get; set; }

        public Color Accent
        {
            get { return accent; }
            set { accent = value; Invalidate(); }
        }

        protected Theme T { get; private set; }

        protected int Pad { get { return T.S(20); } }

        /// <summary>The title line and the gap under it; 0 without a title.</summary>
        protected int TitleHeight
        {
            get { return string.IsNullOrEmpty(title) ? 0 : Ui.Measure("Ag", T.CardTitle).Height + T.S(12); }
        }

        protected Rectangle ContentRect
        {
            get { return new Rectangle(Pad, Pad + TitleHeight, Math.Max(0, Width - Pad * 2), Math.Max(0, Height - Pad * 2 - TitleHeight)); }
        }

        /// <summary>Adds a button to the card; the card places it in LayoutChildren.</summary>
        protected void AddButton(FlatButton button)
        {
            Controls.Add(button);
        }

        public abstract int MeasureHeight(int width);

        protected virtual void LayoutChildren()
        {
        }

        protected abstract void PaintContent(Graphics g);

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            LayoutChildren();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Palette.Page);
            Ui.Smooth(g);
            var frame = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            float radius = T.F(12);
            Ui.Fill(g, Palette.Card, frame, radius);
            Ui.Stroke(g, Palette.Border, 1, frame, radius);
            if (accent != Color.Empty) Ui.Fill(g, accent, new RectangleF(0, T.F(12), T.F(4), Height - T.F(24)), T.F(2));
            if (!string.IsNullOrEmpty(title))
            {
                int w = Width - Pad * 2;
                Ui.TextFit(g, title, T.CardTitle, Palette.Text, Pad, Pad, w);
                if (!string.IsNullOrEmpty(titleNote))
                {
                    int tw = Ui.Measure(title, T.CardTitle).Width + T.S(10);
                    int dy = Ui.Measure("Ag", T.CardTitle).Height - Ui.Measure("Ag", T.Small).Height;
                    Ui.TextFit(g, titleNote, T.Small, Palette.Muted, Pad + tw, Pad + dy - T.S(2), w - tw);
                }
            }
            PaintContent(g);
        }
    }
}
