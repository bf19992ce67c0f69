/*
 * Hosts one WorkloadCanvas that fills the card inside a small inset; the card paints nothing
 * itself. Its height comes from DesiredHeight, or S(420) when that is unset, and never goes below
 * S(320).
 */
using System;
using LanmeLio.Kit;

namespace LanmeLio.LifeTest
{
    internal sealed class WorkloadCard : CardBase
    {
        private readonly WorkloadCanvas canvas;

        public WorkloadCard(Theme t) : base(t)
        {
            canvas = new WorkloadCanvas(t);
            Controls.Add(canvas);
        }

        public WorkloadCanvas Canvas { get { return canvas; } }

        public Func<int> DesiredHeight { get; set; }

        public override int MeasureHeight(int width)
        {
            int wanted = DesiredHeight != null ? DesiredHeight() : T.S(420);
            return Math.Max(T.S(320), wanted);
        }

        protected override void LayoutChildren()
        {
            canvas.SetTheme(T);
            int inset = T.S(6);
            // Fills the card minus S(6) on each side, with each side at least 10px.
            canvas.SetBounds(inset, inset, Math.Max(10, Width - inset * 2), Math.Max(10, Height - inset * 2));
        }

        protected override void PaintContent(System.Drawing.Graphics g)
        {
        }
    }
}
