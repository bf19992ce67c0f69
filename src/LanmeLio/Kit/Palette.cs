/*
 * Maps each Tone to four matching colours and holds the kit's fixed greys and accents. Of, Ink,
 * Soft and Line each switch on the tone: Info, Good, Warn and Bad get their own colour, and any
 * other tone falls through to a grey from the fixed set. NoticeCard shows how they combine: a Soft
 * fill outlined by Line, with text in Ink.
 */
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>
    /// The kit's colours. Of gives a tone's strong colour (bars, icons), Ink its text colour on a
    /// tinted background, Soft the tint and Line the outline that goes with the tint. None and
    /// Neutral both map to greys.
    /// </summary>
    internal static class Palette
    {
        public static readonly Color Page = Color.FromArgb(243, 244, 248);
        public static readonly Color Card = Color.White;
        public static readonly Color Hover = Color.FromArgb(246, 247, 251);
        public static readonly Color Text = Color.FromArgb(28, 30, 38);
        public static readonly Color Muted = Color.FromArgb(96, 101, 116);
        public static readonly Color Faint = Color.FromArgb(160, 165, 178);
        public static readonly Color Border = Color.FromArgb(222, 225, 233);
        /// <summary>
        /// Used for ScoreCard's empty ring track and KeyValueCard's row lines, and returned by Soft
        /// for untoned input.
        /// </summary>
        public static readonly Color Track = Color.FromArgb(234, 236, 242);
        public static readonly Color Indigo = Color.FromArgb(79, 70, 229);
        public static readonly Color IndigoSoft = Color.FromArgb(238, 237, 253);
        public static readonly Color Green = Color.FromArgb(22, 163, 74);
        public static readonly Color Amber = Color.FromArgb(217, 119, 6);
        public static readonly Color Red = Color.FromArgb(220, 38, 38);

        /// <summary>
        /// ScoreCard draws its filled arc in this colour, so an untoned score gets a pale Faint
        /// arc.
        /// </summary>
        public static Color Of(Tone tone)
        {
            switch (tone)
            {
                case Tone.Info: return Indigo;
                case Tone.Good: return Green;
                case Tone.Warn: return Amber;
                case Tone.Bad: return Red;
                default: return Faint;
            }
        }

        /// <summary>
        /// KeyValueCard skips this for None and Neutral and uses Text instead, so Muted shows only
        /// where callers pass such tones directly.
        /// </summary>
        public static Color Ink(Tone tone)
        {
            switch (tone)
            {
                case Tone.Info: return Color.FromArgb(55, 48, 163);
                case Tone.Good: return Color.FromArgb(21, 128, 61);
                case Tone.Warn: return Color.FromArgb(161, 72, 8);
                case Tone.Bad: return Color.FromArgb(185, 28, 28);
                default: return Muted;
            }
        }

        /// <summary>
        /// NoticeCard sets its BackColor to this tint, so its button's corners blend into the card.
        /// </summary>
        public static Color Soft(Tone tone)
        {
            switch (tone)
            {
                case Tone.Info: return IndigoSoft;
                case Tone.Good: return Color.FromArgb(232, 247, 237);
                case Tone.Warn: return Color.FromArgb(254, 245, 225);
                case Tone.Bad: return Color.FromArgb(254, 235, 235);
                default: return Track;
            }
        }

        /// <summary>
        /// Drawn as a one-pixel outline around the matching Soft fill; untoned cards get the plain
        /// Border grey.
        /// </summary>
        public static Color Line(Tone tone)
        {
            switch (tone)
            {
                case Tone.Info: return Color.FromArgb(199, 196, 247);
                case Tone.Good: return Color.FromArgb(167, 226, 186);
                case Tone.Warn: return Color.FromArgb(246, 211, 150);
                case Tone.Bad: return Color.FromArgb(247, 186, 186);
                default: return Border;
            }
        }
    }
}
