using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using LanmeLio.Kit;

namespace LanmeLio.LifeTest
{
    /// <summary>
    /// Offline content for the simulated workloads: the Reading article, the Web pages with their
    /// addresses, and the Office draft and spreadsheet labels. Everything is drawn from the text
    /// and simple shapes below with the theme's fonts and the kit's colours; nothing is loaded.
    /// Every Render call returns a new bitmap that the caller owns and disposes.
    /// </summary>
    internal static class PageArt
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Row labels of the Office sheet, one budget line each. WorkloadCanvas keeps five value
        /// cells per row, so 8 rows give 40 cells.
        /// </summary>
        public static string[] SheetRows { get; } =
        {
            "Train", "Hotel", "Meals", "Museums", "Bus", "Coffee", "Market", "Gifts",
        };

        /// <summary>
        /// Column headers of the Office sheet: five value columns and the row total, 6 in all; the
        /// canvas adds the label column in front and draws the total in the 7th column.
        /// </summary>
        public static string[] SheetCols { get; } = { "Mon", "Tue", "Wed", "Thu", "Fri", "Total" };

        /// <summary>
        /// The draft Office types under "Field report — draft", one paragraph of about 500
        /// characters, so at 5 characters a second one pass takes under two minutes.
        /// </summary>
        public static string TypingText { get; } =
            "Visited the riverside community garden on Tuesday morning to check on the new raised beds. " +
            "Eleven of the twelve beds are planted; the last one is waiting for a delivery of compost. " +
            "Volunteers counted forty-two tomato plants, a long row of beans and a small herb corner by the gate. " +
            "The rain barrel was half full after the weekend showers, enough for about a week if the weather stays dry. " +
            "Next steps: fix the loose hinge on the tool shed, label the seed trays and set up a watering rota for the summer holidays.";

        /// <summary>Number of different web pages; Web shows them in turn, 0 to PageCount - 1.</summary>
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

        /// <summary>
        /// The Reading article as a new bitmap <paramref name="width"/> pixels wide (at least 1). The
        /// text runs in a centred column of at most 680 units and the height is what the article
        /// needs, well over 1000 pixels, so the view can scroll through it.
        /// </summary>
        public static Bitmap RenderArticle(Theme t, int width)
        {
            return Render(width, f => ComposeArticle(f, t, Math.Max(1, width)));
        }

        /// <summary>
        /// Web page <paramref name="index"/> (wrapped into 0..PageCount - 1) as a new bitmap
        /// <paramref name="width"/> pixels wide. Each page has its own site header, navigation,
        /// headline, text, boxes and picture; rows of "More from" cards are added until the page is
        /// at least 2¼ view heights plus 48 units tall, so the 1.1-height scroll after a load never
        /// runs out of page. E.g. a 600-pixel view at 96 DPI gives at least 1398 pixels.
        /// </summary>
        public static Bitmap RenderWebPage(Theme t, int width, int index, int viewHeight)
        {
            WebPage p = Pages[Wrap(index)];
            width = Math.Max(1, width);
            int min = Math.Max(1, viewHeight) * 9 / 4 + t.S(48);
            // One and two card rows measure the height of a row, which needs no width rule here.
            int one = Measure(f => ComposePage(f, t, p, width, 1));
            int pitch = Math.Max(1, Measure(f => ComposePage(f, t, p, width, 2)) - one);
            int rows = one >= min ? 1 : Math.Min(60, 1 + (min - one + pitch - 1) / pitch);
            return Render(width, f => ComposePage(f, t, p, width, rows));
        }

        // ---- content --------------------------------------------------------

        /// <summary>
        /// Article blocks in order. A leading marker picks the style: "* " lead, "# " heading,
        /// "> " pull quote, "! " picture with this caption; anything else is a paragraph.
        /// </summary>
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

        /// <summary>
        /// One built-in web page. Facts holds key and value in turn, e.g. "Sunday", "Closed".
        /// Motif picks the picture drawn by Scene (0 building, 1 bowl, 2 coast, 3 plants, 4 bicycle).
        /// </summary>
        private sealed class WebPage
        {
            public string Site, Address, Kicker, Headline, Meta, ListTitle, FactsTitle;
            public string[] Nav, Paragraphs, List, Facts, Related;
            public Tone Tone;
            public int Motif;
        }

        private static readonly WebPage[] Pages =
        {
            new WebPage
            {
                Site = "Millbrook Gazette", Address = "news.example.org/millbrook/library-reopens", Tone = Tone.Info, Motif = 0,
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
                FactsTitle = "Opening hours",
                Facts = new[] { "Mon–Thu", "9:00–19:00", "Friday", "9:00–17:00", "Saturday", "10:00–16:00", "Sunday", "Closed" },
                Related = new[] { "Bridge painting starts next month", "Farmers' market moves to the square", "School choir wins a regional prize", "New benches for the riverside path", "The winter bus timetable is out" },
            },
            new WebPage
            {
                Site = "The Weekday Pot", Address = "recipes.example.com/soups/red-lentil-tomato", Tone = Tone.Bad, Motif = 1,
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
                FactsTitle = "Per bowl",
                Facts = new[] { "Energy", "310 kcal", "Protein", "17 g", "Fibre", "8 g", "Salt", "1.1 g" },
                Related = new[] { "Crispy roast potatoes", "Five-minute flatbreads", "Green pea and mint soup", "A simple apple crumble", "Oven-baked vegetable rice" },
            },
            new WebPage
            {
                Site = "Slow Miles", Address = "travel.example.net/notes/cliff-path-day-3", Tone = Tone.Warn, Motif = 2,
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
                FactsTitle = "The route",
                Facts = new[] { "Start", "Harbour", "Finish", "Lighthouse", "Distance", "14 km", "Climb", "420 m" },
                Related = new[] { "Day 2: the estuary ferry", "Day 4: villages in the valley", "Packing light for a week", "Reading a contour map", "Rainy-day museums on the coast" },
            },
            new WebPage
            {
                Site = "Balcony Green", Address = "garden.example.org/guides/tomatoes-in-pots", Tone = Tone.Good, Motif = 3,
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
                FactsTitle = "Quick facts",
                Facts = new[] { "Sun", "6+ hours", "Pot size", "30 cm or more", "Water", "Daily in summer", "Harvest", "July–Sept" },
                Related = new[] { "Herbs that like shade", "Strawberries in hanging baskets", "Making simple compost", "Saving seeds for next year", "Watering while you are away" },
            },
            new WebPage
            {
                Site = "Fix It Yourself", Address = "howto.example.com/bicycle/fix-a-puncture", Tone = Tone.Neutral, Motif = 4,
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
                FactsTitle = "Difficulty",
                Facts = new[] { "Skill", "Beginner", "Time", "20 minutes", "Cost", "A patch kit", "Mess", "A little" },
                Related = new[] { "Adjusting brake pads", "Cleaning and oiling a chain", "Setting the saddle height", "Fitting new lights", "A winter check for your bike" },
            },
        };

        /// <summary>The strong colour of a tone, with indigo for Neutral so grey pages still have an accent.</summary>
        private static Color Accent(Tone tone)
        {
            return tone == Tone.Neutral ? Palette.Indigo : Palette.Of(tone);
        }

        /// <summary>Wraps any index into 0..PageCount - 1, e.g. 5 gives 0 and -1 gives 4 with 5 pages.</summary>
        private static int Wrap(int index)
        {
            return (index % Pages.Length + Pages.Length) % Pages.Length;
        }

        // ---- layout ---------------------------------------------------------

        /// <summary>
        /// Lays out the article at <paramref name="width"/> and returns its height. The column is at
        /// most 680 units wide with 24 units of margin each side.
        /// </summary>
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
                        Scene(f, t, new Rectangle(x, y, col, h), 3, Tone.Good);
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

        /// <summary>
        /// Lays out one web page and returns its height: header band, navigation row, then the
        /// main column with a sidebar beside it (columns of 720 units or more) or below it, then
        /// <paramref name="cardRows"/> rows of "More from" cards and the footer.
        /// </summary>
        private static int ComposePage(Flow f, Theme t, WebPage p, int width, int cardRows)
        {
            Color ink = Palette.Ink(p.Tone);
            int col = Math.Max(1, Math.Min(width - t.S(48), t.S(1040)));
            int x = Math.Max(0, (width - col) / 2);

            // Header band: logo tile, site name and a search field when there is room.
            int headH = t.S(60);
            f.Rect(ink, new Rectangle(0, 0, width, headH));
            int logo = t.S(28);
            f.Box(Color.White, Color.Empty, new Rectangle(x, (headH - logo) / 2, logo, logo), t.S(7));
            f.Dot(Accent(p.Tone), new Rectangle(x + t.S(8), (headH - logo) / 2 + t.S(8), logo - t.S(16), logo - t.S(16)));
            int nameH = f.Height("Ag", t.CardTitle, col);
            f.Text(p.Site, t.CardTitle, Color.White, x + logo + t.S(12), (headH - nameH) / 2, col - logo - t.S(12));
            if (col >= t.S(560))
            {
                var search = new Rectangle(x + col - t.S(220), (headH - t.S(32)) / 2, t.S(220), t.S(32));
                f.Box(Color.FromArgb(45, 255, 255, 255), Color.Empty, search, t.S(16));
                int sh = f.Height("Ag", t.Small, col);
                f.Text("Search " + p.Site, t.Small, Color.FromArgb(215, 255, 255, 255), search.X + t.S(14),
                    search.Y + (search.Height - sh) / 2, search.Width - t.S(28));
            }

            // Navigation row; links that don't fit the column are left out, the first is current.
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

            bool beside = col >= t.S(720);
            int gap = t.S(32);
            int mainW = beside ? (col - gap) * 2 / 3 : col;
            int mainEnd = ComposeMain(f, t, p, x, y, mainW);
            int sideEnd = beside ? ComposeSide(f, t, p, x + mainW + gap, y, col - gap - mainW)
                                 : ComposeSide(f, t, p, x, mainEnd + t.S(8), col);
            y = Math.Max(mainEnd, sideEnd) + t.S(28);

            // "More from" cards: as many per row as 200-unit cards allow, titles cycling through
            // the page's related list.
            f.Rect(Palette.Border, new Rectangle(x, y, col, 1));
            y += t.S(20);
            y += f.Text("More from " + p.Site, t.CardTitle, Palette.Text, x, y, col) + t.S(14);
            int cgap = t.S(16);
            int per = Math.Max(1, (col + cgap) / (t.S(200) + cgap));
            int cw = Math.Max(1, (col - cgap * (per - 1)) / per);
            int thumb = t.S(92), titleH = 2 * f.Height("Ag", t.BodyBold, col), metaH = f.Height("Ag", t.Small, col);
            int cardH = thumb + t.S(10) + titleH + t.S(4) + metaH + t.S(12);
            for (int r = 0; r < cardRows; r++)
            {
                for (int c = 0; c < per; c++)
                {
                    int n = r * per + c;
                    var card = new Rectangle(x + c * (cw + cgap), y, cw, cardH);
                    f.Box(Color.White, Palette.Border, card, t.S(8));
                    Scene(f, t, new Rectangle(card.X + 1, card.Y + 1, card.Width - 2, thumb), (p.Motif + 1 + n) % 5, p.Tone);
                    int ty = card.Y + thumb + t.S(10);
                    f.Clipped(p.Related[n % p.Related.Length], t.BodyBold, Palette.Text,
                        new Rectangle(card.X + t.S(12), ty, card.Width - t.S(24), titleH));
                    string minutes = (2 + n * 3 % 7).ToString(Inv) + " min read";
                    f.Clipped(minutes, t.Small, Palette.Muted, new Rectangle(card.X + t.S(12), ty + titleH + t.S(4), card.Width - t.S(24), metaH));
                }
                y += cardH + cgap;
            }
            y += t.S(24);

            // Footer band, as tall as its two texts need.
            string note = "A sample page drawn offline by the battery test; nothing here comes from the internet.";
            int footH = t.S(20) + f.Height(p.Site, t.SmallBold, col) + t.S(4) + f.Height(note, t.Small, col) + t.S(24);
            f.Rect(Palette.Text, new Rectangle(0, y, width, footH));
            int fy = y + t.S(20);
            fy += f.Text(p.Site, t.SmallBold, Color.White, x, fy, col) + t.S(4);
            f.Text(note, t.Small, Palette.Faint, x, fy, col);
            return y + footH;
        }

        /// <summary>Headline, picture, paragraphs and the list box after the second paragraph; returns the bottom.</summary>
        private static int ComposeMain(Flow f, Theme t, WebPage p, int x, int y, int w)
        {
            y += f.Text(p.Kicker, t.SmallBold, Palette.Ink(p.Tone), x, y, w) + t.S(6);
            y += f.Text(p.Headline, t.Big, Palette.Text, x, y, w) + t.S(8);
            y += f.Text(p.Meta, t.Small, Palette.Muted, x, y, w) + t.S(18);
            int heroH = Math.Min(t.S(260), Math.Max(t.S(120), w * 9 / 20));
            Scene(f, t, new Rectangle(x, y, w, heroH), p.Motif, p.Tone);
            y += heroH + t.S(20);
            for (int i = 0; i < p.Paragraphs.Length; i++)
            {
                y += f.Text(p.Paragraphs[i], t.Body, Palette.Text, x, y, w) + t.S(14);
                if (i == 1) y += ListBox(f, t, p, x, y + t.S(4), w) + t.S(22);
            }
            return y;
        }

        /// <summary>Facts box, "Most read" list and a sign-up box, stacked; returns the bottom.</summary>
        private static int ComposeSide(Flow f, Theme t, WebPage p, int x, int y, int w)
        {
            int pad = t.S(16), inner = Math.Max(1, w - pad * 2);

            // Facts: key on the left half, value right-aligned, a rule between rows.
            int titleH = f.Height(p.FactsTitle, t.BodyBold, inner);
            int keyW = inner / 2, h = pad + titleH + t.S(6);
            for (int i = 0; i + 1 < p.Facts.Length; i += 2)
                h += Math.Max(f.Height(p.Facts[i], t.Small, keyW), f.Height(p.Facts[i + 1], t.SmallBold, inner - keyW)) + t.S(12);
            h += pad - t.S(6);
            f.Box(Color.White, Palette.Border, new Rectangle(x, y, w, h), t.S(8));
            int cy = y + pad;
            cy += f.Text(p.FactsTitle, t.BodyBold, Palette.Text, x + pad, cy, inner) + t.S(6);
            for (int i = 0; i + 1 < p.Facts.Length; i += 2)
            {
                if (i > 0) f.Rect(Palette.Track, new Rectangle(x + pad, cy, inner, 1));
                int kh = f.Text(p.Facts[i], t.Small, Palette.Muted, x + pad, cy + t.S(6), keyW);
                int vh = f.Text(p.Facts[i + 1], t.SmallBold, Palette.Text, x + pad + keyW, cy + t.S(6), inner - keyW, StringAlignment.Far);
                cy += Math.Max(kh, vh) + t.S(12);
            }
            y += h + t.S(28);

            // Most read: the last three related titles, numbered.
            y += f.Text("Most read", t.CardTitle, Palette.Text, x, y, w) + t.S(10);
            int numW = t.S(34);
            for (int k = 0; k < 3; k++)
            {
                string title = p.Related[(p.Related.Length - 3 + k) % p.Related.Length];
                int nh = f.Text((k + 1).ToString(Inv), t.Big, Accent(p.Tone), x, y, numW);
                int th = f.Text(title, t.BodyBold, Palette.Text, x + numW, y + t.S(4), w - numW);
                y += Math.Max(nh, th + t.S(4)) + t.S(8);
                f.Rect(Palette.Track, new Rectangle(x, y, w, 1));
                y += t.S(10);
            }
            y += t.S(18);

            // Sign-up box: text, then an empty field and a button on one row.
            string ask = "Get new posts by email", note = "One short letter a week. No account needed.";
            int rowH = t.S(34);
            h = pad + f.Height(ask, t.BodyBold, inner) + t.S(4) + f.Height(note, t.Small, inner) + t.S(12) + rowH + pad;
            f.Box(Palette.Soft(p.Tone), Palette.Line(p.Tone), new Rectangle(x, y, w, h), t.S(8));
            cy = y + pad;
            cy += f.Text(ask, t.BodyBold, Palette.Text, x + pad, cy, inner) + t.S(4);
            cy += f.Text(note, t.Small, Palette.Muted, x + pad, cy, inner) + t.S(12);
            int btnW = Math.Min(inner, f.Width("Sign up", t.SmallBold) + t.S(24));
            f.Box(Color.White, Palette.Border, new Rectangle(x + pad, cy, Math.Max(1, inner - btnW - t.S(8)), rowH), t.S(6));
            f.Box(Accent(p.Tone), Color.Empty, new Rectangle(x + pad + inner - btnW, cy, btnW, rowH), t.S(6));
            int bh = f.Height("Ag", t.SmallBold, btnW);
            f.Text("Sign up", t.SmallBold, Color.White, x + pad + inner - btnW, cy + (rowH - bh) / 2, btnW, StringAlignment.Center);
            return y + h;
        }

        /// <summary>The page's tinted list box, one dot per item; returns its height.</summary>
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

        /// <summary>
        /// A simple picture in <paramref name="r"/>: a tinted backdrop, a ground band and one motif
        /// drawn in a centred square of 90% of the shorter side (0 building, 1 bowl of soup,
        /// 2 coast with a lighthouse, 3 plants in pots, 4 bicycle). Sizes follow the square, so the
        /// same motif works as a wide header picture and as a small card thumbnail.
        /// </summary>
        private static void Scene(Flow f, Theme t, Rectangle r, int motif, Tone tone)
        {
            f.Box(Palette.Soft(tone), Color.Empty, r, t.S(8));
            if (!f.Drawing || r.Width < 8 || r.Height < 8) return;
            Graphics g = f.G;
            float s = Math.Min(r.Width, r.Height) * 0.9f;
            float ox = r.X + (r.Width - s) / 2, oy = r.Y + (r.Height - s) / 2;
            Func<float, float, PointF> P = (u, v) => new PointF(ox + u * s, oy + v * s);
            Func<float, float, float, float, RectangleF> R = (u, v, w, h) => new RectangleF(ox + u * s, oy + v * s, w * s, h * s);
            Color strong = Accent(tone);
            Color dark = Palette.Ink(tone), line = Palette.Line(tone);

            var state = g.Save();
            using (var clip = Ui.Rounded(new RectangleF(r.X, r.Y, r.Width, r.Height), t.S(8))) g.SetClip(clip);
            float ground = oy + 0.8f * s;
            using (var b = new SolidBrush(motif == 2 ? Color.FromArgb(150, strong) : line))
                g.FillRectangle(b, r.X, ground, r.Width, r.Bottom - ground);
            using (var fill = new SolidBrush(strong))
            using (var white = new SolidBrush(Color.White))
            using (var darkFill = new SolidBrush(dark))
            using (var pen = new Pen(dark, Math.Max(1.5f, s * 0.035f)))
            using (var thin = new Pen(Color.White, Math.Max(1f, s * 0.02f)))
            {
                pen.StartCap = pen.EndCap = LineCap.Round;
                switch (motif)
                {
                    case 0: // a library with a pediment, columns and a door
                        g.FillRectangle(white, R(0.18f, 0.38f, 0.64f, 0.42f));
                        g.FillPolygon(darkFill, new[] { P(0.12f, 0.4f), P(0.5f, 0.14f), P(0.88f, 0.4f) });
                        foreach (float cx in new[] { 0.23f, 0.34f, 0.61f, 0.72f }) g.FillRectangle(fill, R(cx, 0.46f, 0.05f, 0.34f));
                        g.FillRectangle(darkFill, R(0.455f, 0.6f, 0.09f, 0.2f));
                        break;
                    case 1: // a bowl of soup with steam and a spoon
                        RectangleF bowl = R(0.16f, 0.3f, 0.68f, 0.5f);
                        g.FillPie(fill, bowl.X, bowl.Y, bowl.Width, bowl.Height, 0, 180);
                        g.FillEllipse(darkFill, R(0.16f, 0.5f, 0.68f, 0.1f));
                        g.DrawLine(pen, P(0.7f, 0.52f), P(0.86f, 0.24f));
                        for (int i = 0; i < 3; i++)
                            g.DrawBezier(thin, P(0.36f + i * 0.13f, 0.46f), P(0.31f + i * 0.13f, 0.36f),
                                P(0.41f + i * 0.13f, 0.28f), P(0.36f + i * 0.13f, 0.18f));
                        break;
                    case 2: // a lighthouse on a headland, the sun and a sail on the sea
                        using (var sun = new SolidBrush(Palette.Amber)) g.FillEllipse(sun, R(0.64f, 0.1f, 0.16f, 0.16f));
                        g.FillPolygon(darkFill, new[] { P(-0.2f, 0.8f), P(-0.2f, 0.56f), P(0.14f, 0.5f), P(0.42f, 0.62f), P(0.5f, 0.8f) });
                        g.FillPolygon(white, new[] { P(0.16f, 0.52f), P(0.19f, 0.2f), P(0.27f, 0.2f), P(0.3f, 0.52f) });
                        g.FillRectangle(fill, R(0.175f, 0.3f, 0.11f, 0.06f));
                        g.FillRectangle(darkFill, R(0.17f, 0.14f, 0.12f, 0.06f));
                        g.FillPolygon(white, new[] { P(0.7f, 0.46f), P(0.7f, 0.74f), P(0.86f, 0.74f) });
                        g.FillPolygon(darkFill, new[] { P(0.62f, 0.76f), P(0.9f, 0.76f), P(0.85f, 0.83f), P(0.66f, 0.83f) });
                        break;
                    case 3: // three pots with plants and ripe fruit
                        using (var leaf = new SolidBrush(Palette.Green))
                        using (var fruit = new SolidBrush(Palette.Red))
                        using (var stem = new Pen(Palette.Green, Math.Max(1.5f, s * 0.025f)))
                        {
                            for (int i = 0; i < 3; i++)
                            {
                                float c = 0.2f + i * 0.3f, top = 0.24f + (i % 2) * 0.1f;
                                g.DrawLine(stem, P(c, 0.62f), P(c, top));
                                g.FillEllipse(leaf, R(c - 0.12f, top + 0.06f, 0.12f, 0.07f));
                                g.FillEllipse(leaf, R(c, top + 0.14f, 0.12f, 0.07f));
                                g.FillEllipse(fruit, R(c - 0.09f, top + 0.2f, 0.08f, 0.08f));
                                g.FillEllipse(fruit, R(c + 0.03f, top - 0.02f, 0.07f, 0.07f));
                                g.FillPolygon(darkFill, new[] { P(c - 0.1f, 0.6f), P(c + 0.1f, 0.6f), P(c + 0.07f, 0.8f), P(c - 0.07f, 0.8f) });
                            }
                        }
                        break;
                    default: // a bicycle
                        using (var frame = new Pen(strong, Math.Max(1.5f, s * 0.035f)))
                        {
                            frame.StartCap = frame.EndCap = LineCap.Round;
                            g.DrawEllipse(pen, R(0.08f, 0.42f, 0.34f, 0.34f));
                            g.DrawEllipse(pen, R(0.58f, 0.42f, 0.34f, 0.34f));
                            g.DrawLines(frame, new[] { P(0.25f, 0.59f), P(0.44f, 0.36f), P(0.5f, 0.59f), P(0.25f, 0.59f) });
                            g.DrawLines(frame, new[] { P(0.44f, 0.36f), P(0.7f, 0.36f), P(0.5f, 0.59f) });
                            g.DrawLine(frame, P(0.75f, 0.59f), P(0.68f, 0.28f));
                            g.DrawLine(pen, P(0.38f, 0.3f), P(0.5f, 0.3f));
                            g.DrawLine(pen, P(0.63f, 0.27f), P(0.74f, 0.25f));
                        }
                        break;
                }
            }
            g.Restore(state);
        }

        // ---- drawing --------------------------------------------------------

        /// <summary>Height of a layout: runs it once on a 1x1 bitmap without drawing.</summary>
        private static int Measure(Func<Flow, int> compose)
        {
            using (var probe = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(probe))
            {
                Prepare(g);
                return Math.Max(1, compose(new Flow(g, false)));
            }
        }

        /// <summary>
        /// Measures the layout, then draws it on a new white bitmap of that height. The caller
        /// owns the bitmap; it is disposed here only if drawing fails.
        /// </summary>
        private static Bitmap Render(int width, Func<Flow, int> compose)
        {
            int height = Measure(compose);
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

        /// <summary>Same modes for measuring and drawing, so both passes wrap text alike.</summary>
        private static void Prepare(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        }

        /// <summary>
        /// One layout pass. In the measuring pass (Drawing false) every call only measures and
        /// returns the same heights as in the drawing pass, so a layout can size a box before it
        /// fills it.
        /// </summary>
        private sealed class Flow
        {
            public Flow(Graphics g, bool drawing)
            {
                G = g;
                Drawing = drawing;
            }

            public Graphics G { get; private set; }
            public bool Drawing { get; private set; }

            /// <summary>Height of <paramref name="s"/> wrapped to <paramref name="w"/> pixels, rounded up.</summary>
            public int Height(string s, Font font, int w)
            {
                using (var fmt = new StringFormat())
                    return (int)Math.Ceiling(G.MeasureString(s, font, Math.Max(1, w), fmt).Height);
            }

            /// <summary>Width of <paramref name="s"/> on one line, rounded up.</summary>
            public int Width(string s, Font font)
            {
                return (int)Math.Ceiling(G.MeasureString(s, font).Width);
            }

            /// <summary>Draws <paramref name="s"/> wrapped to width <paramref name="w"/> at (x, y); returns its height.</summary>
            public int Text(string s, Font font, Color c, int x, int y, int w, StringAlignment align = StringAlignment.Near)
            {
                int h = Height(s, font, w);
                if (Drawing)
                    using (var b = new SolidBrush(c))
                    using (var fmt = new StringFormat { Alignment = align })
                        G.DrawString(s, font, b, new RectangleF(x, y, Math.Max(1, w), h + 2), fmt);
                return h;
            }

            /// <summary>Draws as many whole lines of <paramref name="s"/> as fit in r, ending with "…" when cut.</summary>
            public void Clipped(string s, Font font, Color c, Rectangle r)
            {
                if (!Drawing) return;
                using (var b = new SolidBrush(c))
                using (var fmt = new StringFormat { Trimming = StringTrimming.EllipsisWord, FormatFlags = StringFormatFlags.LineLimit })
                    G.DrawString(s, font, b, new RectangleF(r.X, r.Y, Math.Max(1, r.Width), r.Height + 2), fmt);
            }

            public void Rect(Color c, Rectangle r)
            {
                if (!Drawing || r.Width <= 0 || r.Height <= 0) return;
                using (var b = new SolidBrush(c)) G.FillRectangle(b, r);
            }

            public void Dot(Color c, Rectangle r)
            {
                if (!Drawing || r.Width <= 0 || r.Height <= 0) return;
                using (var b = new SolidBrush(c)) G.FillEllipse(b, r);
            }

            /// <summary>A rounded box; Color.Empty as <paramref name="line"/> leaves out the outline.</summary>
            public void Box(Color fill, Color line, Rectangle r, int radius)
            {
                if (!Drawing || r.Width <= 1 || r.Height <= 1) return;
                using (var path = Ui.Rounded(new RectangleF(r.X, r.Y, r.Width, r.Height), radius))
                using (var b = new SolidBrush(fill))
                    G.FillPath(b, path);
                if (line.IsEmpty) return;
                using (var path = Ui.Rounded(new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1), radius))
                using (var p = new Pen(line))
                    G.DrawPath(p, path);
            }
        }
    }
}
