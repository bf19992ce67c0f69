using System;
using System.Collections.Generic;
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>
    /// The maker's other free tools, one row each: the name, a one-line description under it and
    /// an Open link at the right that opens the tool's page on the site in the browser. Thin lines
    /// separate the rows, and a description that doesn't fit beside the button wraps.
    /// </summary>
    internal sealed class ToolsCard : CardBase
    {
        private readonly List<Tool> tools = new List<Tool>();

        public ToolsCard(Theme t, AppWindow owner) : base(t)
        {
            Title = "More free tools from LanmeLio";
            tools.Add(new Tool("Battery Analyzer", "Wear, capacity and charge cycles of a laptop battery in seconds.", "/battery-analyzer"));
            tools.Add(new Tool("Battery Calibration Assistant", "Recalibrate a battery gauge that jumps or shuts down early.", "/apps/battery-calibration-assistant"));
            foreach (Tool tool in tools)
            {
                string path = tool.Path;
                tool.Button = new FlatButton(T, "Open", ButtonKind.Link, "\uE8A7");
                tool.Button.AccessibleName = "Open " + tool.Name;
                tool.Button.Click += delegate { Links.Open(owner, AppInfo.SiteUrl(path)); };
                AddButton(tool.Button);
            }
        }

        private int NameHeight
        {
            get { return Ui.Measure("Ag", T.BodyBold).Height; }
        }

        private int TextWidth(int inner, Tool tool)
        {
            return Math.Max(10, inner - tool.Button.Width - T.S(16));
        }

        private int RowHeight(int inner, Tool tool)
        {
            int h = NameHeight + T.S(2) + Ui.WrappedHeight(tool.Description, T.Small, TextWidth(inner, tool));
            return Math.Max(h, tool.Button.Height);
        }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            // Must match LayoutChildren and PaintContent: 12, a line and 12 between rows.
            int h = Pad + TitleHeight;
            for (int i = 0; i < tools.Count; i++) h += (i > 0 ? T.S(24) : 0) + RowHeight(inner, tools[i]);
            return h + Pad;
        }

        protected override void LayoutChildren()
        {
            int inner = Math.Max(10, Width - Pad * 2);
            int y = Pad + TitleHeight;
            for (int i = 0; i < tools.Count; i++)
            {
                Tool tool = tools[i];
                if (i > 0) y += T.S(24);
                tool.Button.SetTheme(T);
                int rh = RowHeight(inner, tool);
                // The button is centred on its row at the right edge.
                tool.Button.Location = new Point(Pad + inner - tool.Button.Width, y + (rh - tool.Button.Height) / 2);
                y += rh;
            }
        }

        protected override void PaintContent(Graphics g)
        {
            int inner = Math.Max(10, Width - Pad * 2);
            int y = Pad + TitleHeight;
            using (var pen = new Pen(Palette.Track))
            for (int i = 0; i < tools.Count; i++)
            {
                Tool tool = tools[i];
                if (i > 0)
                {
                    // The line sits in the middle of the 24-unit gap.
                    g.DrawLine(pen, Pad, y + T.S(12), Pad + inner, y + T.S(12));
                    y += T.S(24);
                }
                int rh = RowHeight(inner, tool), tw = TextWidth(inner, tool);
                int dh = Ui.WrappedHeight(tool.Description, T.Small, tw);
                // The text is centred on the row when the button is the taller.
                int ty = y + (rh - (NameHeight + T.S(2) + dh)) / 2;
                Ui.TextFit(g, tool.Name, T.BodyBold, Palette.Text, Pad, ty, tw);
                Ui.Wrapped(g, tool.Description, T.Small, Palette.Muted, new Rectangle(Pad, ty + NameHeight + T.S(2), tw, dh));
                y += rh;
            }
        }

        private sealed class Tool
        {
            public Tool(string name, string description, string path)
            {
                Name = name;
                Description = description;
                Path = path;
            }

            public string Name { get; private set; }
            public string Description { get; private set; }
            public string Path { get; private set; }
            public FlatButton Button { get; set; }
        }
    }
}
