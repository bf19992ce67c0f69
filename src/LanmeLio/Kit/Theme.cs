using System;
using System.Drawing;
using System.Drawing.Text;

namespace LanmeLio.Kit
{
    /// <summary>
    /// Sizes and fonts for one screen density. Every size is given in units of a 96 DPI screen and
    /// scaled: at 120 DPI, S(16) is 20 pixels and F(2) is 2.5. Fonts are sized in pixels, so text
    /// scales the same way as the layout around it.
    /// </summary>
    internal sealed class Theme : IDisposable
    {
        private const string Family = "Segoe UI";

        public Theme(int dpi)
        {
            Scale = Math.Max(96, dpi) / 96f;
            AppTitle = Make(Family + " Semibold", 20, FontStyle.Regular);
            CardTitle = Make(Family + " Semibold", 17, FontStyle.Regular);
            Body = Make(Family, 14, FontStyle.Regular);
            BodyBold = Make(Family + " Semibold", 14, FontStyle.Regular);
            Small = Make(Family, 12.5, FontStyle.Regular);
            SmallBold = Make(Family + " Semibold", 12.5, FontStyle.Regular);
            Label = Make(Family + " Semibold", 11, FontStyle.Regular);
            Big = Make(Family + " Semibold", 24, FontStyle.Regular);
            Icons = IconFont(14);
            IconsLarge = IconFont(18);
        }

        public float Scale { get; private set; }

        public Font AppTitle { get; private set; }
        public Font CardTitle { get; private set; }
        public Font Body { get; private set; }
        public Font BodyBold { get; private set; }
        public Font Small { get; private set; }
        public Font SmallBold { get; private set; }
        public Font Label { get; private set; }
        public Font Big { get; private set; }

        /// <summary>
        /// The system's icon font for button and row glyphs (IconsLarge at tile size); both are null
        /// where it isn't installed.
        /// </summary>
        public Font Icons { get; private set; }

        public Font IconsLarge { get; private set; }

        /// <summary>Whole pixels for a size in units, rounded: S(10) at 1.25 is 13.</summary>
        public int S(int units)
        {
            return (int)Math.Round(units * Scale);
        }

        public float F(double units)
        {
            return (float)(units * Scale);
        }

        // A weight such as "Segoe UI Semibold" that isn't installed falls back to the bold style
        // of the plain family, and a missing family to the system's sans-serif.
        private Font Make(string name, double size, FontStyle style)
        {
            float px = F(size);
            if (Installed(name)) return new Font(name, px, style, GraphicsUnit.Pixel);
            if (name != Family) style |= FontStyle.Bold;
            if (Installed(Family)) return new Font(Family, px, style, GraphicsUnit.Pixel);
            return new Font(FontFamily.GenericSansSerif, px, style, GraphicsUnit.Pixel);
        }

        private Font IconFont(double size)
        {
            foreach (string name in new[] { "Segoe Fluent Icons", "Segoe MDL2 Assets" })
                if (Installed(name)) return new Font(name, F(size), FontStyle.Regular, GraphicsUnit.Pixel);
            return null;
        }

        private static bool Installed(string name)
        {
            using (var fonts = new InstalledFontCollection())
                foreach (FontFamily f in fonts.Families)
                    if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public void Dispose()
        {
            foreach (Font f in new[] { AppTitle, CardTitle, Body, BodyBold, Small, SmallBold, Label, Big, Icons, IconsLarge })
                if (f != null) f.Dispose();
        }
    }
}
