using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using LanmeLio.Kit;

namespace LanmeLio.LifeTest
{
    /// <summary>
    /// Offline content for the simulated workloads: the Reading article, the Web pages with their
    /// addresses, and the Office draft and spreadsheet labels. Pictures are plain tinted boxes;
    /// nothing is loaded. Every Render call returns a new bitmap that the caller owns and disposes.
    /// </summary>
    internal static class PageArt
    {
        // Row labels of the Office sheet; the canvas keeps five value cells per row.
        public static readonly string[] SheetRows =
        {
            "Train", "Hotel", "Meals", "Museums", "Bus", "Coffee", "Market", "Gifts",
        };

        // Five value columns and the row total; the canvas adds the label column in front.
        public static readonly string[] SheetCols = { "Mon", "Tue", "Wed", "Thu", "Fri", "Total" };

        // The Office draft, about 500 characters: at 5 a second one pass takes under two minutes.
        public const string TypingText =
            "Visited the riverside community garden on Tuesday morning to check on the new raised beds. " +
            "Eleven of the twelve beds are planted; the last one is waiting for a delivery of compost. " +
            "Volunteers counted forty-two tomato plants, a long row of beans and a small herb corner by the gate. " +
            "The rain barrel was half full after the weekend showers, enough for about a week if the weather stays dry. " +
            "Next steps: fix the loose hinge on the tool shed, label the seed trays and set up a watering rota for the summer holidays.";

        public static int PageCount { get { return Pages.Length; } }

        /// <summary>
        /// The address shown in the browser bar for web page <paramref name="index"/>, always under
        /// a reserved example domain, e.g. 0 gives "news.example.org/millbrook/library-reopens".
        /// The index wraps, so -1 is the last page.
        /// </summary>
        public static string Address(int index)
        {
            return Pages[Wrap(index)].Address;
        }

        // The article runs in a centred column of at most 680 units and is well over 1000 pixels
        // tall, so the view can scroll through it.
        public static Bitmap RenderArticle(Theme t, int width)
        {
            return Render(width, f => ComposeArticle(f, t, Math.Max(1, width)));
        }

        /// <summary>
        /// Web page <paramref name="index"/> (wrapped into 0..PageCount - 1) as a new bitmap
        /// <paramref name="width"/> pixels wide. Plain space above the footer makes the page at
        /// least 2¼ view heights plus 48 units tall, so the 1.1-height scroll after a load never
        /// runs out of page. E.g. a 600-pixel view at 96 DPI gives at least 1398 pixels.
        /// </summary>
        public static Bitmap RenderWebPage(Theme t, int width, int index, int viewHeight)
        {
            WebPage p = Pages[Wrap(index)];
            int min = Math.Max(1, viewHeight) * 9 / 4 + t.S(48);
            return Render(width, f => ComposePage(f, t, p, Math.Max(1, width), min));
        }

        // ---- content --------------------------------------------------------

        // A leading marker picks the style: "* " lead, "# " heading, "> " pull quote, "! " picture
        // with this caption; anything else is a paragraph.
        private static readonly string[] Article =
        {
            "* For one full year I wrote down the weather every morning at seven: the temperature on the thermometer outside the kitchen window, the sky, the wind in the garden hedge and one line about anything else worth noting. It took two minutes a day. This is what the notebook showed when the year was over.",
            "# Starting small",
            "The first entries were clumsy. I wrote 'cloudy' on days that were really three kinds of grey, and 'windy' when the hedge was barely moving. After a couple of weeks I settled on a short scale: calm, breezy, windy and wild for the wind, and clear, broken, overcast and rain for the sky.",
            "A fixed time mattered more than I expected. Seven in the morning meant the same light in the same place, so one day could be compared with the next. When I missed a morning I left the line empty instead of guessing later.",
            "# What the numbers said",
            "The coldest morning came in the middle of January, five degrees below freezing, with frost on the inside of the shed window. The warmest seven o'clock reading came at the end of July, when it was already twenty-one degrees and the swifts were screaming over the roofs.",
            "Spring arrived in small steps rather than all at once. There were three separate weeks in March that felt like the start of it, each followed by a cold snap. Looking back, the real turning point was the first morning the blackbird sang before I opened the curtains.",
            "> The notebook did not make me a forecaster, but it taught me to look out of the window properly.",
            "# Patterns in the margins",
            "The one-line notes turned out to be the best part. They recorded the first cut of the grass, the day the pond froze, the week of fog when the church tower vanished, and the morning a heron stood on the garden fence as if it owned it.",
            "Reading them back in order is like flicking through a flip book of the year. The seasons overlap far more than the calendar suggests: late apples still on the tree when the first snowdrops appear, and summer evenings that begin in the middle of May.",
            "! Tomato plants on the kitchen windowsill, as sketched in the margin of the July pages.",
            "# Keeping it going",
            "The habit survived because it was easy. The notebook lived on the windowsill with a pencil tied to it, and the thermometer hung where I could read it without opening the door. On busy days the entry was just a number and one word.",
            "A year later I have started a second notebook. The first one sits on the shelf, and on a grey morning it is a comfort to open it at the same date and see that last year was grey then too.",
        };

        private sealed class WebPage
        {
            public string Site, Address, Kicker, Headline, Meta, ListTitle;
            public string[] Nav, Paragraphs, List;
            public Tone Tone;
        }

        private static readonly WebPage[] Pages =
        {
            new WebPage
            {
                Site = "Millbrook Gazette", Address = "news.example.org/millbrook/library-reopens", Tone = Tone.Info,
                Nav = new[] { "Home", "Town", "Schools", "Events", "Weather", "Letters" },
                Kicker = "TOWN NEWS", Headline = "Millbrook library reopens after a summer of repairs",
                Meta = "By the newsroom · 4 min read",
                Paragraphs = new[]
                {
                    "The public library on Station Road opened its doors again on Monday after eleven weeks of repairs. The old roof has been replaced, the reading room has new lights, and a ramp now leads to the side entrance.",
                    "Staff said about two hundred people came through on the first morning. Many returned books that had waited on kitchen tables all summer; late fees for the closure have been cancelled.",
                    "The children's corner has moved upstairs to a brighter room with low shelves and floor cushions. Story time is back on Wednesday and Saturday mornings, and the homework club starts again with the new term.",
                },
                ListTitle = "What's new",
                List = new[] { "A brighter reading room with quiet desks", "Step-free side entrance", "Four public computers and a printer", "A seed library by the front desk" },
            },
            new WebPage
            {
                Site = "The Weekday Pot", Address = "recipes.example.com/soups/red-lentil-tomato", Tone = Tone.Bad,
                Nav = new[] { "Recipes", "Quick meals", "Soups", "Baking", "Seasonal" },
                Kicker = "SOUPS · SERVES 4", Headline = "Red lentil and tomato soup in thirty minutes",
                Meta = "Prep 10 min · Cook 20 min · Easy",
                Paragraphs = new[]
                {
                    "This is the soup for an evening when the cupboard looks bare. Red lentils cook quickly and fall apart on their own, so the soup turns thick and smooth without much work.",
                    "Soften the onion and carrot in a little oil for five minutes. Stir in the garlic and cumin, then add the lentils, tomatoes and stock. Simmer for twenty minutes, stirring now and then, until the lentils are soft.",
                    "Season with salt, pepper and a squeeze of lemon. Blend half of the pot if you like it smoother, and serve with warm bread. It keeps for three days in the fridge and tastes even better the next day.",
                },
                ListTitle = "Ingredients",
                List = new[] { "200 g red lentils, rinsed", "1 onion and 1 carrot, chopped", "2 cloves of garlic", "1 tin of chopped tomatoes", "1 litre of vegetable stock", "1 tsp ground cumin, half a lemon" },
            },
            new WebPage
            {
                Site = "Slow Miles", Address = "travel.example.net/notes/cliff-path-day-3", Tone = Tone.Warn,
                Nav = new[] { "Journal", "Routes", "Packing", "Maps", "About" },
                Kicker = "TRAVEL NOTES · DAY 3", Headline = "Along the cliff path from the harbour to the lighthouse",
                Meta = "14 km · about 5 hours · some steep steps",
                Paragraphs = new[]
                {
                    "We left the harbour just after eight, when the fishing boats were coming back in. The path climbs straight away, up a long set of wooden steps, and then settles into an easy line along the top of the cliffs.",
                    "By mid-morning the fog had lifted and we could see the whole bay. We stopped for tea at a small café in an old coastguard hut, where the owner keeps a notebook of the birds spotted each day.",
                    "The last stretch to the lighthouse is open and windy, so a warm layer is worth carrying even in summer. A bus runs back to the harbour every two hours from the lighthouse car park.",
                },
                ListTitle = "Packing list",
                List = new[] { "Waterproof jacket and a warm layer", "Two litres of water each", "Snacks and a paper map", "Coins for the bus back" },
            },
            new WebPage
            {
                Site = "Balcony Green", Address = "garden.example.org/guides/tomatoes-in-pots", Tone = Tone.Good,
                Nav = new[] { "Guides", "Vegetables", "Herbs", "Flowers", "Calendar" },
                Kicker = "GROWING GUIDE", Headline = "Growing tomatoes in pots on a sunny balcony",
                Meta = "Beginner · sow in early spring · harvest from midsummer",
                Paragraphs = new[]
                {
                    "Tomatoes are happy in containers as long as they get six or more hours of sun and a steady supply of water. Pick a compact bush variety; tall kinds need a strong cane and a sheltered corner.",
                    "Use a pot at least thirty centimetres wide with drainage holes, filled with fresh compost. Plant the seedling deep, up to its first leaves, and it will grow extra roots along the buried stem.",
                    "Water in the morning so the leaves dry before evening, and feed once a week when the first flowers appear. Pinch out side shoots on tall plants, and pick the fruit as soon as it turns fully red.",
                },
                ListTitle = "Month by month",
                List = new[] { "March: sow seeds on a warm windowsill", "May: move young plants outside", "June: first flowers, start feeding", "August: the main harvest" },
            },
            new WebPage
            {
                Site = "Fix It Yourself", Address = "howto.example.com/bicycle/fix-a-puncture", Tone = Tone.Neutral,
                Nav = new[] { "Bicycles", "Household", "Tools", "Sewing", "Ask us" },
                Kicker = "HOW-TO · 20 MINUTES", Headline = "How to fix a bicycle puncture at home",
                Meta = "Tools: tyre levers, a patch kit and a pump",
                Paragraphs = new[]
                {
                    "Take the wheel off the bike and let out any air that is left. Slide a tyre lever under the edge of the tyre, hook it to a spoke, and run a second lever around the rim until one side of the tyre comes free.",
                    "Pull out the inner tube and pump a little air into it. Listen for the hiss, or hold the tube near your cheek to feel the leak, and mark the spot. Check the inside of the tyre for a thorn or a sliver of glass.",
                    "Roughen the area around the hole, spread a thin layer of glue and wait until it turns clear. Press the patch on firmly, refit the tube and tyre, and pump up to the pressure printed on the side of the tyre.",
                },
                ListTitle = "You will need",
                List = new[] { "Two or three tyre levers", "A patch kit with glue and sandpaper", "A pump that fits your valve", "A piece of chalk to mark the hole" },
            },
        };

        // Neutral pages take indigo, so grey pages still have an accent.
        private static Color Accent(Tone tone)
        {
            return tone == Tone.Neutral ? Palette.Indigo : Palette.Of(tone);
        }

        private static int Wrap(int index)
        {
            return (index % Pages.Length + Pages.Length) % Pages.Length;
        }

        // ---- layout ---------------------------------------------------------

        private static int ComposeArticle(Flow f, Theme t, int width)
        {
            int col = Math.Max(1, Math.Min(width - t.S(48), t.S(680)));
            int x = Math.Max(0, (width - col) / 2), y = t.S(40);
            y += f.Text("ESSAY · NATURE NOTES", t.SmallBold, Palette.Ink(Tone.Info), x, y, col) + t.S(6);
            y += f.Text("A year of weather notes from a kitchen window", t.Big, Palette.Text, x, y, col) + t.S(8);
            y += f.Text("Long read · about 8 minutes", t.Small, Palette.Muted, x, y, col) + t.S(16);
            f.Rect(Palette.Border, new Rectangle(x, y, col, 1));
            y += t.S(22);

            foreach (string block in Article)
            {
                string text = block.Length > 2 && block[1] == ' ' ? block.Substring(2) : block;
                switch (block[0])
                {
                    case '*':
                        y += f.Text(text, t.BodyBold, Palette.Text, x, y, col) + t.S(18);
                        break;
                    case '#':
                        y += t.S(8);
                        y += f.Text(text, t.CardTitle, Palette.Text, x, y, col) + t.S(10);
                        break;
                    case '>':
                    {
                        int inset = t.S(20);
                        int h = f.Height(text, t.CardTitle, col - inset);
                        f.Rect(Palette.Indigo, new Rectangle(x, y, t.S(4), h));
                        y += f.Text(text, t.CardTitle, Palette.Ink(Tone.Info), x + inset, y, col - inset) + t.S(22);
                        break;
                    }
                    case '!':
                    {
                        int h = Math.Min(t.S(300), Math.Max(t.S(100), col * 2 / 5));
                        f.Box(Palette.Soft(Tone.Good), Color.Empty, new Rectangle(x, y, col, h), t.S(8));
                        y += h + t.S(8);
                        y += f.Text(text, t.Small, Palette.Muted, x, y, col) + t.S(22);
                        break;
                    }
                    default:
                        y += f.Text(block, t.Body, Palette.Text, x, y, col) + t.S(14);
                        break;
                }
            }
            y += t.S(16);
            y += f.Text("— End of article —", t.Small, Palette.Faint, x, y, col, StringAlignment.Center);
            return y + t.S(64);
        }

        // Header band, navigation row, the text column and the footer, pushed down to minHeight.
        private static int ComposePage(Flow f, Theme t, WebPage p, int width, int minHeight)
        {
            Color ink = Palette.Ink(p.Tone);
            int col = Math.Max(1, Math.Min(width - t.S(48), t.S(720)));
            int x = Math.Max(0, (width - col) / 2);

            int headH = t.S(60);
            f.Rect(ink, new Rectangle(0, 0, width, headH));
            int logo = t.S(28);
            f.Box(Color.White, Color.Empty, new Rectangle(x, (headH - logo) / 2, logo, logo), t.S(7));
            f.Dot(Accent(p.Tone), new Rectangle(x + t.S(8), (headH - logo) / 2 + t.S(8), logo - t.S(16), logo - t.S(16)));
            int nameH = f.Height("Ag", t.CardTitle, col);
            f.Text(p.Site, t.CardTitle, Color.White, x + logo + t.S(12), (headH - nameH) / 2, col - logo - t.S(12));

            // Links that don't fit the column are left out; the first is the current one.
            int navH = t.S(42), y = headH;
            f.Rect(Palette.Page, new Rectangle(0, y, width, navH));
            f.Rect(Palette.Border, new Rectangle(0, y + navH - 1, width, 1));
            int lh = f.Height("Ag", t.SmallBold, col), nx = x;
            for (int i = 0; i < p.Nav.Length; i++)
            {
                int w = f.Width(p.Nav[i], t.SmallBold);
                if (nx + w > x + col) break;
                f.Text(p.Nav[i], t.SmallBold, i == 0 ? ink : Palette.Muted, nx, y + (navH - lh) / 2, w + 1);
                if (i == 0) f.Rect(Accent(p.Tone), new Rectangle(nx, y + navH - t.S(3), w, t.S(3)));
                nx += w + t.S(20);
            }
            y += navH + t.S(28);

            y += f.Text(p.Kicker, t.SmallBold, ink, x, y, col) + t.S(6);
            y += f.Text(p.Headline, t.Big, Palette.Text, x, y, col) + t.S(8);
            y += f.Text(p.Meta, t.Small, Palette.Muted, x, y, col) + t.S(18);
            int heroH = Math.Min(t.S(260), Math.Max(t.S(120), col * 9 / 20));
            f.Box(Palette.Soft(p.Tone), Color.Empty, new Rectangle(x, y, col, heroH), t.S(8));
            y += heroH + t.S(20);
            for (int i = 0; i < p.Paragraphs.Length; i++)
            {
                y += f.Text(p.Paragraphs[i], t.Body, Palette.Text, x, y, col) + t.S(14);
                if (i == 1) y += ListBox(f, t, p, x, y + t.S(4), col) + t.S(22);
            }

            string note = "A sample page drawn offline by the battery test; nothing here comes from the internet.";
            int footH = t.S(20) + f.Height(p.Site, t.SmallBold, col) + t.S(4) + f.Height(note, t.Small, col) + t.S(24);
            y = Math.Max(y + t.S(24), minHeight - footH);
            f.Rect(Palette.Text, new Rectangle(0, y, width, footH));
            int fy = y + t.S(20);
            fy += f.Text(p.Site, t.SmallBold, Color.White, x, fy, col) + t.S(4);
            f.Text(note, t.Small, Palette.Faint, x, fy, col);
            return y + footH;
        }

        // The page's tinted list box, one dot per item; returns its height.
        private static int ListBox(Flow f, Theme t, WebPage p, int x, int y, int w)
        {
            int pad = t.S(16), dot = t.S(6), indent = t.S(16), inner = Math.Max(1, w - pad * 2);
            int h = pad + f.Height(p.ListTitle, t.BodyBold, inner) + t.S(8);
            foreach (string item in p.List) h += f.Height(item, t.Body, inner - indent) + t.S(6);
            h += pad - t.S(6);
            f.Box(Palette.Soft(p.Tone), Palette.Line(p.Tone), new Rectangle(x, y, w, h), t.S(8));
            int cy = y + pad, lh = f.Height("Ag", t.Body, inner);
            cy += f.Text(p.ListTitle, t.BodyBold, Palette.Ink(p.Tone), x + pad, cy, inner) + t.S(8);
            foreach (string item in p.List)
            {
                f.Dot(Accent(p.Tone), new Rectangle(x + pad + t.S(2), cy + (lh - dot) / 2, dot, dot));
                cy += f.Text(item, t.Body, Palette.Text, x + pad + indent, cy, inner - indent) + t.S(6);
            }
            return h;
        }

        // ---- drawing --------------------------------------------------------

        // Runs the layout once without drawing to get its height, then draws it on a new white
        // bitmap of that height; the bitmap is disposed here only if drawing fails.
        private static Bitmap Render(int width, Func<Flow, int> compose)
        {
            int height;
            using (var probe = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(probe))
            {
                Prepare(g);
                height = Math.Max(1, compose(new Flow(g, false)));
            }
            var bmp = new Bitmap(Math.Max(1, width), height, PixelFormat.Format24bppRgb);
            try
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    Prepare(g);
                    g.Clear(Color.White);
                    compose(new Flow(g, true));
                }
                return bmp;
            }
            catch
            {
                bmp.Dispose();
                throw;
            }
        }

        // Same modes for both passes, so text wraps alike.
        private static void Prepare(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        }

        // One layout pass. When not drawing, every call only measures and returns the same heights
        // as when drawing, so a layout can size a box before it fills it.
        private sealed class Flow
        {
            private readonly Graphics g;
            private readonly bool drawing;

            public Flow(Graphics g, bool drawing)
            {
                this.g = g;
                this.drawing = drawing;
            }

            public int Height(string s, Font font, int w)
            {
                using (var fmt = new StringFormat())
                    return (int)Math.Ceiling(g.MeasureString(s, font, Math.Max(1, w), fmt).Height);
            }

            public int Width(string s, Font font)
            {
                return (int)Math.Ceiling(g.MeasureString(s, font).Width);
            }

            // Draws s wrapped to width w at (x, y); returns its height.
            public int Text(string s, Font font, Color c, int x, int y, int w, StringAlignment align = StringAlignment.Near)
            {
                int h = Height(s, font, w);
                if (drawing)
                    using (var b = new SolidBrush(c))
                    using (var fmt = new StringFormat { Alignment = align })
                        g.DrawString(s, font, b, new RectangleF(x, y, Math.Max(1, w), h + 2), fmt);
                return h;
            }

            public void Rect(Color c, Rectangle r)
            {
                if (!drawing || r.Width <= 0 || r.Height <= 0) return;
                using (var b = new SolidBrush(c)) g.FillRectangle(b, r);
            }

            public void Dot(Color c, Rectangle r)
            {
                if (!drawing || r.Width <= 0 || r.Height <= 0) return;
                using (var b = new SolidBrush(c)) g.FillEllipse(b, r);
            }

            // A rounded box; Color.Empty as line leaves out the outline.
            public void Box(Color fill, Color line, Rectangle r, int radius)
            {
                if (!drawing || r.Width <= 1 || r.Height <= 1) return;
                using (var path = Ui.Rounded(new RectangleF(r.X, r.Y, r.Width, r.Height), radius))
                using (var b = new SolidBrush(fill))
                    g.FillPath(b, path);
                if (line.IsEmpty) return;
                using (var path = Ui.Rounded(new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1), radius))
                using (var p = new Pen(line))
                    g.DrawPath(p, path);
            }
        }
    }
}
