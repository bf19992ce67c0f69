/*
 * Lays out selectable tiles in a responsive grid, with an optional footer of compact option
 * buttons that act as a single-choice group. Clicking a tile sets Selected and raises Changed.
 * Arrow keys move focus to an enabled neighbouring tile. Clicking an option marks it Primary and
 * raises OptionChanged. Column count, tile width and a shared tile height are recomputed from the
 * width in both MeasureHeight and LayoutChildren.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.LifeTest
{
    internal sealed class ChoiceCard : CardBase
    {
        private readonly List<ChoiceTile> tiles = new List<ChoiceTile>();
        private readonly List<FlatButton> options = new List<FlatButton>();
        /// <summary>
        /// Starts at 0, so the first tile added is shown selected unless Selected is changed first.
        /// </summary>
        private int selected;
        /// <summary>
        /// -1 makes no option button Primary.
        /// </summary>
        private int option = -1;
        private string footerLabel;
        private bool footerVisible;

        public ChoiceCard(Theme t, string title) : base(t)
        {
            Title = title;
            // Given in unscaled units; Columns passes it through T.S.
            MinTileWidth = 210;
        }

        public int MinTileWidth { get; set; }

        public Action<int> Changed { get; set; }
        public Action<int> OptionChanged { get; set; }

        public int Selected
        {
            get { return selected; }
            set
            {
                selected = value;
                // A value out of range is still stored, but it leaves every tile unselected.
                for (int i = 0; i < tiles.Count; i++) tiles[i].Selected = i == value;
            }
        }

        public IList<ChoiceTile> Tiles { get { return tiles; } }

        public ChoiceTile AddTile(string glyph, string title, string detail)
        {
            var tile = new ChoiceTile(T, glyph, title, detail);
            // The tile's position at the time it was added, captured for its click and key
            // handlers.
            int index = tiles.Count;
            tile.Chosen += delegate { Selected = index; if (Changed != null) Changed(index); };
            tile.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Right and Down target the next tile, Left and Up the previous one, and other
                // keys give -1. Focus stops rather than skipping past a disabled neighbour.
                int target = e.KeyCode == Keys.Right || e.KeyCode == Keys.Down ? index + 1
                    : e.KeyCode == Keys.Left || e.KeyCode == Keys.Up ? index - 1 : -1;
                if (target >= 0 && target < tiles.Count && tiles[target].Enabled) { tiles[target].Focus(); e.Handled = true; }
            };
            tiles.Add(tile);
            Controls.Add(tile);
            tile.Selected = index == selected;
            return tile;
        }

        public void SetOptions(string label, string[] texts, int chosen)
        {
            footerLabel = label;
            // The old option buttons are removed and disposed first, so repeated calls do not pile
            // up controls.
            foreach (var b in options) { Controls.Remove(b); b.Dispose(); }
            options.Clear();
            for (int i = 0; i < texts.Length; i++)
            {
                var b = new FlatButton(T, texts[i], ButtonKind.Secondary, null);
                b.Compact = true;
                // New buttons take the current footer visibility.
                b.Visible = footerVisible;
                int index = i;
                b.Click += delegate { SetOption(index); if (OptionChanged != null) OptionChanged(index); };
                options.Add(b);
                AddButton(b);
            }
            // Applies the initial choice without raising OptionChanged. An index outside texts
            // leaves every button Secondary.
            SetOption(chosen);
            LayoutChildren();
        }

        public void SetOption(int index)
        {
            option = index;
            for (int i = 0; i < options.Count; i++)
                options[i].Kind = i == index ? ButtonKind.Primary : ButtonKind.Secondary;
        }

        public bool OptionsVisible
        {
            get { return footerVisible; }
            set
            {
                footerVisible = value;
                foreach (var b in options) b.Visible = value;
                LayoutChildren();
                Invalidate();
            }
        }

        private int Columns(int width)
        {
            int usable = width - Pad * 2;
            // The extra S(12) in the numerator allows for one fewer gap than there are columns.
            // For example, usable 660 with MinTileWidth 210 at scale 1 gives 672/222 = 3 columns.
            // The result is capped at the tile count and floored at 1.
            int fit = Math.Max(1, (usable + T.S(12)) / (T.S(MinTileWidth) + T.S(12)));
            return Math.Max(1, Math.Min(tiles.Count, fit));
        }

        /// <summary>
        /// Gives equal widths once cols−1 gaps are removed. Integer division can leave a few pixels
        /// unused on the right.
        /// </summary>
        private int TileWidth(int width, int cols) { return (width - Pad * 2 - T.S(12) * (cols - 1)) / cols; }

        private int TileHeight(int width)
        {
            int cols = Columns(width), tw = TileWidth(width, cols);
            // Every tile gets the tallest tile's height, so the grid rows line up.
            return tiles.Count == 0 ? 0 : tiles.Max(t => t.MeasureHeight(tw));
        }

        private int FooterHeight
        {
            get { return footerVisible && options.Count > 0 ? T.S(14) + options[0].Height : 0; }
        }

        public override int MeasureHeight(int width)
        {
            int cols = Columns(width);
            // Ceiling division. For example, 7 tiles in 3 columns make 3 rows.
            int rows = (tiles.Count + cols - 1) / cols;
            int tile = TileHeight(width);
            return Pad + TitleHeight + rows * tile + Math.Max(0, rows - 1) * T.S(12) + FooterHeight + Pad;
        }

        protected override void LayoutChildren()
        {
            // With no tiles this returns early, so the option buttons are not positioned either.
            if (tiles.Count == 0) return;
            int cols = Columns(Width), tw = TileWidth(Width, cols), th = TileHeight(Width);
            for (int i = 0; i < tiles.Count; i++)
            {
                tiles[i].SetTheme(T);
                int col = i % cols, row = i / cols;
                tiles[i].SetBounds(Pad + col * (tw + T.S(12)), Pad + TitleHeight + row * (th + T.S(12)), tw, th);
            }
            if (options.Count > 0)
            {
                int rows = (tiles.Count + cols - 1) / cols;
                // Matches MeasureHeight: the footer starts S(14) below the last tile row.
                int y = Pad + TitleHeight + rows * th + Math.Max(0, rows - 1) * T.S(12) + T.S(14);
                // When a footer label is present, the buttons start after its measured width plus
                // S(12).
                int x = Pad + (string.IsNullOrEmpty(footerLabel) ? 0 : Ui.Measure(footerLabel, T.BodyBold).Width + T.S(12));
                foreach (var b in options) { b.SetTheme(T); b.Compact = true; b.Location = new Point(x, y); x += b.Width + T.S(6); }
            }
        }

        protected override void PaintContent(Graphics g)
        {
            if (!footerVisible || options.Count == 0 || string.IsNullOrEmpty(footerLabel)) return;
            var b = options[0];
            // Centres the label vertically against the first option button, using the height of a
            // sample string.
            Ui.TextAt(g, footerLabel, T.BodyBold, Palette.Text, Pad, b.Top + (b.Height - Ui.Measure("Ag", T.BodyBold).Height) / 2);
        }
    }
}
