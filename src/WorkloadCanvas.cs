/*
 * A control that draws a moving scene for the chosen workload (reading, web browsing, video,
 * office or heavy load) and can start matching CPU work through a LoadGenerator. Start resets all
 * per-run state, picks a timer interval for the workload and starts the timer. Each tick, OnTick
 * advances that workload's state in seconds read from one Stopwatch, then requests a repaint.
 * OnPaint hands off to the painter for the current kind and then draws the caption chip. Reading
 * and Web share the scroll fields and a page bitmap cached for the current width; that bitmap is
 * dropped when the theme, the width or the web page changes. Stop halts the timer and the load,
 * and Dispose also frees both bitmaps.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.LifeTest
{
    // One canvas per phase: it renders its own workload — it is NOT a static image.
    internal sealed class WorkloadCanvas : Control
    {
        /// <summary>
        /// Timer interval in milliseconds for animated states, roughly 33 ticks per second.
        /// </summary>
        private const int FrameMs = 30;
        /// <summary>
        /// A Windows Forms timer, so OnTick runs on the UI thread; its interval is changed by
        /// Start, and again during Reading and Web runs depending on whether a scroll is moving.
        /// </summary>
        private readonly Timer tick;
        private Theme theme;
        private Workload kind;
        private bool active;
        /// <summary>
        /// Shared timebase: every time field below holds seconds since the last Start, read through
        /// Now.
        /// </summary>
        private readonly Stopwatch clock = new Stopwatch();

        // --- page view (Reading / Web): one page filling the width, smooth scroll ---
        private Bitmap page;
        /// <summary>
        /// Width the cached page was rendered for; EnsurePage re-renders when it differs from the
        /// control width.
        /// </summary>
        private int pageWidth;
        /// <summary>
        /// -1 means no web page has loaded yet, which makes StepWeb start the first load and
        /// PaintPage show the empty loading chrome.
        /// </summary>
        private int pageIndex = -1;
        /// <summary>
        /// Vertical pixel offset of the page; PaintPage draws the bitmap shifted up by this amount.
        /// </summary>
        private float scroll;
        /// <summary>
        /// -1 means no scroll is scheduled; a value in the future (web adds 1.5 s) holds a scroll
        /// pending until that time.
        /// </summary>
        private double scrollStart = -1;
        private float scrollFrom, scrollTo;
        private double scrollDuration;
        private double lastEvent;  // time of the last navigation / autoscroll, drives idle waits
        // Web works like a real browser: the page loads (real CPU burst), then it renders.
        private bool loading;
        private double loadStart;
        private double cycleStart;      // a page stays about 20 s
        /// <summary>
        /// Volatile so a write from the burst's completion callback is seen by the next StepWeb
        /// check, whatever thread runs that callback.
        /// </summary>
        private volatile bool burstDone;
        private int pagesShown;         // pages loaded so far, shown in the address bar

        // --- Video: real 640x360 frames rendered every 30 ms ---
        private Bitmap frame;
        /// <summary>
        /// frames counts every video tick; fpsWindowFrames counts only the current measuring window
        /// of at least 2 s, and fps holds the last window's rate.
        /// </summary>
        private int frames;
        private double fpsWindowStart;
        private int fpsWindowFrames;
        private double fps;

        // --- Office: typed draft + sheet whose totals recalculate every 15 s ---
        private int typed;
        /// <summary>
        /// Five values per sheet row, stored row by row: row r, column c is at r * 5 + c.
        /// </summary>
        private readonly double[] cells = new double[PageArt.SheetRows.Length * 5];
        private double lastRecalc;
        private double flashUntil;
        private int recalcs;
        /// <summary>
        /// Xorshift state used by Recalculate; it must stay non-zero or every step yields zero.
        /// </summary>
        private uint seed = 2463534242u;

        // --- Heavy load: threads on 100%, a work-rate reading ---
        private long heavyTotal;
        private double heavySeconds;
        /// <summary>
        /// Null until the first reading arrives; PaintHeavy shows a waiting message until then.
        /// </summary>
        private double? workRate;

        private readonly LoadGenerator load = new LoadGenerator();

        /// <summary>
        /// The timer is created at 1 s but not started; only Start runs it.
        /// </summary>
        public WorkloadCanvas(Theme t)
        {
            // All painting happens in OnPaint, double-buffered so frames don't flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Not selectable, so the canvas never takes keyboard focus.
            SetStyle(ControlStyles.Selectable, false);
            theme = t;
            BackColor = Color.White;
            tick = new Timer { Interval = 1000 };
            tick.Tick += delegate { OnTick(); };
            // Deterministic starting values from 20 to 109: i = 0 gives 20, i = 1 gives 57, i = 2
            // gives 94, i = 3 gives 41 (111 % 90 = 21).
            for (int i = 0; i < cells.Length; i++) cells[i] = 20 + (i * 37) % 90;
        }

        public bool Active { get { return active; } }
        public Workload Kind { get { return kind; } }
        /// <summary>
        /// Reports the flag handed to Start; when false, only the visuals run.
        /// </summary>
        public bool CpuLoad { get { return load.Enabled; } }
        public int HeavyThreads { get { return load.HeavyThreads; } }
        public double? WorkRate { get { return workRate; } }

        // Swap colours in place (keeps layout and history).
        public void SetTheme(Theme t)
        {
            // Same theme object: nothing to redraw.
            if (ReferenceEquals(theme, t)) return;
            theme = t;
            // The cached page bitmap was drawn with the old theme's colours, so it is dropped and
            // re-rendered on the next paint.
            DropPage();
            Invalidate();
        }

        // ---- lifecycle ------------------------------------------------------
        public void Start(Workload w, bool withCpuLoad)
        {
            // Halts the previous workload's timer and load before any state is reset.
            Stop();
            kind = w; active = true;
            load.Enabled = withCpuLoad;
            clock.Restart();
            // pageIndex = -1 makes the first Web tick start a page load; scrollStart = -1 cancels
            // any pending scroll.
            lastEvent = 0; cycleStart = 0; scrollStart = -1; scroll = 0; pageIndex = -1;
            pagesShown = 0;
            typed = 0; lastRecalc = 0; recalcs = 0;
            frames = 0; fps = 0; fpsWindowStart = 0; fpsWindowFrames = 0;
            workRate = null; heavyTotal = 0; heavySeconds = 0;
            DropPage();

            // Only Video and Heavy start a dedicated load here; Web and Office start short bursts
            // later, from StepWeb and Recalculate.
            switch (w)
            {
                case Workload.Video:
                    load.StartVideo(); tick.Interval = FrameMs; break;
                case Workload.Heavy:
                    load.StartHeavy(); tick.Interval = 1000; break;
                case Workload.Office:
                    // 200 ms per character gives 5 characters per second, the rate Prime assumes.
                    tick.Interval = 200; break;                  // type one character every 200 ms
                case Workload.Web:
                    tick.Interval = FrameMs; break;              // smooth inter-page scroll
                default:                                         // Reading: autoscroll check once a second
                    tick.Interval = 1000; break;
            }
            tick.Start();
            Invalidate();
        }

        // Show each indicator as if this scenario had run `seconds` — so the idle point is already reached.
        public void Prime(double seconds)
        {
            // Only meaningful after Start; an inactive canvas is left as is.
            if (!active) return;
            typed = (int)Math.Min(PageArt.TypingText.Length * 1.6, seconds * 5);
            recalcs = (int)(seconds / 15);                        // one recalc every 15 s
            if (kind == Workload.Reading) scroll = Math.Max(0, Height * 0.9f);
            Invalidate();
        }

        /// <summary>
        /// Leaves kind and all drawn state in place, so the last frame stays visible until the next
        /// Start.
        /// </summary>
        public void Stop()
        {
            tick.Stop();
            load.Stop();
            active = false;
            // Clears loading so a restarted Web run does not wait on a burst from the previous
            // run.
            loading = false;
        }

        private void DropPage()
        {
            if (page != null) { page.Dispose(); page = null; }
            pageWidth = 0;
        }

        private double Now { get { return clock.Elapsed.TotalSeconds; } }

        // ---- logic ----------------------------------------------------------
        private void OnTick()
        {
            // The timer can still fire after Stop or during disposal; both cases are ignored.
            if (!active || IsDisposed) return;
            double t = Now;

            switch (kind)
            {
                case Workload.Reading:
                {
                    // Autoscroll after 60 s without scrolling.
                    if (scrollStart < 0 && t - lastEvent >= 60) BeginScroll(t, Height * 0.28f, 1.2);
                    StepScroll(t);
                    // Ticks quickly only while a scroll moves and falls back to once a second when
                    // idle.
                    tick.Interval = scrollStart >= 0 ? FrameMs : 1000;
                    break;
                }
                case Workload.Web:
                    StepWeb(t);
                    break;

                case Workload.Video:
                    ++frames; ++fpsWindowFrames;
                    // Over a window of at least 2 s, for example 60 frames in 2.0 s gives 30 fps;
                    // the window then restarts at t.
                    if (t - fpsWindowStart >= 2) { fps = fpsWindowFrames / (t - fpsWindowStart); fpsWindowStart = t; fpsWindowFrames = 0; }
                    Invalidate();
                    break;

                case Workload.Office:
                    ++typed;
                    // lastRecalc starts at 0, so the first recalculation comes at the first tick
                    // at or after 15 s, then every 15 s.
                    if (t - lastRecalc >= 15) { lastRecalc = t; Recalculate(t); }
                    Invalidate();
                    break;

                case Workload.Heavy:
                    double? rate = load.WorkRatePercent(ref heavyTotal, ref heavySeconds);
                    // A tick with no new reading keeps the previous value rather than clearing it.
                    if (rate.HasValue) workRate = rate;  // keep the last reading
                    Invalidate();
                    break;

                default:
                    break;
            }
        }

        // Web rhythm, like a real browser: stay on a page ~20 s, then the next page loads
        // (a sharp CPU burst while a thin bar crawls), renders and scrolls with an eased motion.
        private void StepWeb(double t)
        {
            // The !loading guard keeps a second burst from starting while one is still running.
            if (!loading && (pageIndex < 0 || t - cycleStart >= 20))
            {
                loading = true;
                loadStart = t;
                // The 20 s window is measured from the start of the load, not from when the page
                // appears.
                cycleStart = t;          // the next inter-page window starts right away
                burstDone = false;
                // Each work item is seeded from its index and pagesShown, so successive loads
                // compute different work.
                load.Burst(2, i => {
                    uint s = (uint)(977 + i * 131 + pagesShown);
                    return CpuWork.PageLoad(LoadGenerator.PageLoadUnits, ref s);
                }, delegate { burstDone = true; });
                // The loading bar animates, so ticks must be fast during a load even if an idle
                // page had slowed them to 1 s.
                tick.Interval = FrameMs;
            }
            if (loading)
            {
                // Both conditions must hold: a fast burst still shows the bar for at least 0.8 s,
                // and a slow burst keeps the old page until it finishes.
                if (burstDone && t - loadStart >= 0.8)
                {
                    loading = false;
                    // Wraps around, so pages repeat after PageCount loads.
                    pageIndex = (pageIndex + 1) % PageArt.PageCount;
                    ++pagesShown;
                    // Forces EnsurePage to render the new page index.
                    DropPage();
                    scroll = 0;
                    // Starts 1.5 s in the future; StepScroll ignores it until then. It moves 110%
                    // of the height over 4.5 s.
                    BeginScroll(t + 1.5, Height * 1.1f, 4.5);   // the user peeks before scrolling on
                }
                Invalidate();
                // Scrolling is skipped during a load and the interval stays FrameMs.
                return;
            }
            StepScroll(t);
            tick.Interval = scrollStart >= 0 ? FrameMs : 1000;
        }

        // Eased scroll by `distance` over `seconds`, starting at `at`.
        private void BeginScroll(double at, float distance, double seconds)
        {
            scrollStart = at;
            scrollDuration = seconds;
            scrollFrom = scroll;
            scrollTo = scroll + distance;
        }

        /// <summary>
        /// Moves the offset along an ease-in-out curve: u = 0.25 gives e = 0.125, u = 0.5 gives
        /// 0.5, u = 0.75 gives 1 − 0.5² / 2 = 0.875.
        /// </summary>
        private void StepScroll(double t)
        {
            if (scrollStart < 0 || t < scrollStart) return;
            double u = Math.Min(1.0, (t - scrollStart) / scrollDuration);
            double e = u < 0.5 ? 2 * u * u : 1 - Math.Pow(-2 * u + 2, 2) / 2; // accelerate in, decelerate out
            scroll = (float)(scrollFrom + (scrollTo - scrollFrom) * e);
            if (page != null)
            {
                // The furthest offset that still fills the view; it is 0 when the page is shorter
                // than the view.
                float max = Math.Max(0, page.Height - ViewHeight);
                if (scroll > max)
                {
                    // At the end of the page: reading starts over, web stays at the bottom.
                    scroll = kind == Workload.Reading ? 0 : max;
                    // Running past the end also ends the scroll and restarts the idle wait.
                    scrollStart = -1;
                    lastEvent = t;
                }
            }
            // A completed scroll also marks lastEvent, so Reading's 60 s wait counts from the end
            // of the motion.
            if (u >= 1)
            {
                scrollStart = -1;
                lastEvent = t;
            }
            Invalidate();
        }

        /// <summary>
        /// One recalculation: bumps the counter, starts one short CPU burst with no completion
        /// callback, random-walks every cell and flashes the sheet for 1 s.
        /// </summary>
        private void Recalculate(double t)
        {
            ++recalcs;
            load.Burst(1, i => {
                // Seeded by recalcs, so each recalculation computes a different grid.
                uint s = (uint)(4099 + recalcs);
                var grid = new double[64 * 40];
                return CpuWork.Recalc(grid, 64, 40, LoadGenerator.RecalcPasses, ref s);
            }, null);
            for (int i = 0; i < cells.Length; i++)
            {
                // Xorshift step with shifts 13, 17 and 5; r takes the state after the first shift.
                uint r = seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5;
                // Adds −10 to +10 with a floor of 5: a cell at 12 with r % 21 = 0 becomes 2, then
                // is raised to 5.
                cells[i] = Math.Max(5, cells[i] + (int)(r % 21) - 10);
            }
            flashUntil = t + 1.0;
        }

        // ---- layout ---------------------------------------------------------
        private int ChromeHeight { get { return kind == Workload.Web ? theme.S(44) : 0; } }
        /// <summary>
        /// At least 1, so page rendering never gets a zero or negative view height.
        /// </summary>
        private int ViewHeight { get { return Math.Max(1, Height - ChromeHeight); } }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The page is rendered for a fixed width, so a width change drops it; a height-only
            // change keeps it.
            if (page != null && page.Width != Width) DropPage();
            Invalidate();
        }

        /// <summary>
        /// Invariant formatting keeps numbers the same whatever the system locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Color.White);                       // full-clip clear: never erase-then-repaint
            // Below 20 px in either direction, only the white clear is drawn.
            if (Width < 20 || Height < 20) return;
            Ui.Smooth(g);

            switch (kind)
            {
                case Workload.Reading: PaintPage(g, false); break;
                case Workload.Web: PaintPage(g, true); break;
                case Workload.Video: PaintVideo(g); break;
                case Workload.Office: PaintOffice(g); break;
                default: PaintHeavy(g); break;
            }
            PaintCaption(g);
        }

        /// <summary>
        /// Renders on demand for the current width: the article for Reading, or the web page for
        /// pageIndex (clamped to 0 before the first load) sized to the view height.
        /// </summary>
        private void EnsurePage()
        {
            if (page != null && pageWidth == Width) return;
            DropPage();
            page = kind == Workload.Reading
                ? PageArt.RenderArticle(theme, Width)
                : PageArt.RenderWebPage(theme, Width, Math.Max(0, pageIndex), ViewHeight);
            pageWidth = Width;
        }

        private void PaintPage(Graphics g, bool web)
        {
            int top = ChromeHeight;
            // Before the first web page exists there is nothing to render, so only the chrome and
            // load bar are shown.
            if (web && pageIndex < 0 && page == null)
            {
                PaintChrome(g, "loading…");
                PaintLoadBar(g);
                return;
            }

            EnsurePage();

            // The clip keeps the page out of the address bar area, and restoring it lets the
            // chrome and caption draw unclipped.
            var state = g.Save();
            g.SetClip(new Rectangle(0, top, Width, Height - top));
            // Unscaled draw: the bitmap already matches the control width, and scroll moves it up.
            g.DrawImageUnscaled(page, 0, top - (int)scroll);
            g.Restore(state);

            if (web)
            {
                PaintChrome(g, PageArt.Address(pageIndex));
                // Later loads draw the bar over the previous page until StepWeb swaps it.
                if (loading) PaintLoadBar(g);
            }
        }

        private void PaintChrome(Graphics g, string address)
        {
            int h = ChromeHeight;
            using (var fill = new SolidBrush(Color.FromArgb(238, 240, 245))) g.FillRectangle(fill, 0, 0, Width, h);
            using (var pen = new Pen(Palette.Border)) g.DrawLine(pen, 0, h - 1, Width, h - 1);

            float r = theme.F(12);
            for (int i = 0; i < 3; i++) Ui.Dot(g, Palette.Faint, theme.F(20) + i * theme.F(22), h / 2f, r / 2f);

            var pill = new RectangleF(theme.F(86), theme.F(8),
                Math.Max(10, Width - theme.F(110)), h - theme.F(16));
            Ui.Fill(g, Color.White, pill, pill.Height / 2);
            Ui.Stroke(g, Palette.Border, 1f, pill, pill.Height / 2);
            // Page number shown is ((pagesShown − 1) mod PageCount) + 1, and 1 before any load;
            // with 3 pages, pagesShown = 4 shows 1.
            Ui.TextFit(g, address + "   ·   simulated page " + (pagesShown == 0 ? 1 : ((pagesShown - 1) % PageArt.PageCount) + 1) + " of " + PageArt.PageCount,
                theme.Small, Palette.Muted, (int)(pill.X + theme.F(14)),
                (int)(pill.Y + (pill.Height - Ui.Measure("Ag", theme.Small).Height) / 2), (int)pill.Width - theme.S(28));
        }

        private void PaintLoadBar(Graphics g)
        {
            // The bar grows from 15% to 95% of the width over 1.2 s: at 0.6 s, u = 0.5 gives 55%.
            double u = Math.Min(1.0, (Now - loadStart) / 1.2);
            float w = (float)(Width * (0.15 + 0.8 * u));
            using (var brush = new SolidBrush(Palette.Indigo))
                g.FillRectangle(brush, 0, ChromeHeight - theme.F(3), w, theme.F(3));
        }

        // ---- video (real 640x360 bitmap, fullscreen with a control bar) -----
        private void PaintVideo(Graphics g)
        {
            // Black fills the letterbox bars around the scaled frame.
            g.Clear(Color.Black);
            const int FW = 640, FH = 360;
            // Created once and reused for every frame; Dispose frees it.
            if (frame == null) frame = new Bitmap(FW, FH, PixelFormat.Format24bppRgb);
            double t = Now;
            using (var fg = Graphics.FromImage(frame))
            {
                fg.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The scene is drawn fresh on every paint, so each repaint costs a full 640×360
                // render.
                DrawScene(fg, FW, FH, t);
            }

            // Fits the frame while keeping 16:9: in a 1280×900 control, scale = min(2, 2.5) = 2,
            // so the frame is 1280×720, offset 90 px down.
            float scale = Math.Min(Width / (float)FW, Height / (float)FH);
            float w = FW * scale, h = FH * scale;
            var dest = new RectangleF((Width - w) / 2, (Height - h) / 2, w, h);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.DrawImage(frame, dest); // opaque blit: never blended over the black clear
            // Modes are set back so the overlay and caption blend normally.
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Default;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            // Controls overlay at the bottom of the frame: progress bar and time.
            float barH = theme.F(46);
            var bar = new RectangleF(dest.X, dest.Bottom - barH, dest.Width, barH);
            using (var p = new SolidBrush(Color.FromArgb(150, 0, 0, 0))) g.FillRectangle(p, bar);
            double duration = 2700;
            // The fake timeline loops every 2700 s (45:00), based on the real elapsed time.
            double at = t % duration;
            var track = new RectangleF(bar.X + theme.F(16), bar.Y + theme.F(10), bar.Width - theme.F(32), theme.F(4));
            Ui.Bar(g, track, at / duration, Palette.Red, Color.FromArgb(90, 255, 255, 255));
            string time = Mmss(at) + " / " + Mmss(duration) + "   ·   simulated video, " +
                          (fps > 0 ? fps.ToString("0", Inv) : "30") + " fps";
            Ui.TextFit(g, time, theme.Small, Color.White, (int)(bar.X + theme.F(16)),
                (int)(bar.Y + theme.F(20)), (int)bar.Width - theme.S(32));
        }

        private static string Mmss(double s)
        {
            // Minutes are not capped at 59: 2700 gives 45:00, 75.5 gives 01:15.
            int m = (int)(s / 60), sec = (int)(s % 60);
            return m.ToString("00", Inv) + ":" + sec.ToString("00", Inv);
        }

        // A drifting sky gradient, a wandering sun, three moving dune layers and five small chevrons.
        private static void DrawScene(Graphics g, int w, int h, double t)
        {
            double a = t / 40 % 1; // hue drift over 40 s
            Color top = Hsv(0.58 + 0.08 * Math.Sin(a * 2 * Math.PI), 0.55, 0.95);
            Color bottom = Hsv(0.08 + 0.04 * Math.Sin(a * 2 * Math.PI + 1), 0.35, 1.0);
            using (var sky = new LinearGradientBrush(new Rectangle(0, 0, w, h), top, bottom, 90f))
                g.FillRectangle(sky, 0, 0, w, h);

            // The sun moves from 15% to 85% of the width every 90 s, then jumps back.
            float x = (float)(w * (0.15 + 0.7 * ((t / 90) % 1)));
            float sunY = (float)(h * (0.32 + 0.08 * Math.Sin(t / 14)));
            using (var s = new SolidBrush(Color.FromArgb(235, 255, 221, 140))) g.FillEllipse(s, x - 30, sunY - 30, 60, 60);
            using (var s = new SolidBrush(Color.FromArgb(70, 255, 240, 200))) g.FillEllipse(s, x - 48, sunY - 48, 96, 96);

            // Three dune layers: each lower layer is darker and moves faster.
            for (int layer = 0; layer < 3; layer++)
            {
                double speed = 12 + layer * 22;
                // Two bottom corners close the polygon around 48 points along the dune curve.
                var pts = new PointF[50];
                pts[0] = new PointF(0, h);
                for (int i = 1; i <= 48; i++)
                {
                    float sx = w * (i - 1) / 47f;
                    // Wavelength shrinks and speed grows with depth: layers move at 12, 34 and 56
                    // px per second, with divisors 70, 58 and 46.
                    double u = (sx + t * speed) / (70 - layer * 12);
                    float y = (float)(h * (0.58 + layer * 0.12)
                        - Math.Sin(u) * (18 - layer * 3) - Math.Sin(u * 0.37 + layer) * 22);
                    pts[i] = new PointF(sx, y);
                }
                pts[49] = new PointF(w, h);
                Color c = Hsv(0.33 - layer * 0.05, 0.45 + layer * 0.12, 0.62 - layer * 0.16);
                using (var p = new SolidBrush(c)) g.FillPolygon(p, pts);
            }

            // Five small chevrons drift across the sky, flapping as they go.
            using (var line = new Pen(Color.FromArgb(160, 30, 30, 40), 2f))
            {
                for (int i = 0; i < 5; i++)
                {
                    // Each chevron wraps over w + 80 and starts at −40, so it enters and leaves
                    // beyond the frame edges.
                    double sx = (t * (30 + i * 7) + i * 140) % (w + 80) - 40;
                    double y = h * 0.2 + i * 14 + Math.Sin(t * 2 + i) * 6;
                    double tail = Math.Sin(t * 8 + i) * 4;
                    g.DrawLines(line, new[]
                    {
                        new PointF((float)sx - 8, (float)(y - tail)),
                        new PointF((float)sx, (float)y),
                        new PointF((float)sx + 8, (float)(y - tail)),
                    });
                }
            }
        }

        private static Color Hsv(double hue, double sat, double val)
        {
            // Wraps any hue, negative included, into [0, 1): −0.1 becomes 0.9.
            hue = (hue % 1 + 1) % 1;
            double c = val * sat, x = c * (1 - Math.Abs(hue * 6 % 2 - 1)), m = val - c;
            double r = 0, g = 0, b = 0;
            // Picks one of six 60° sectors: hue 0.58 gives 3.48, so sector 3; Hsv(0, 1, 1) gives
            // pure red.
            switch ((int)(hue * 6))
            {
                case 0: r = c; g = x; break;
                case 1: r = x; g = c; break;
                case 2: g = c; b = x; break;
                case 3: g = x; b = c; break;
                case 4: r = x; b = c; break;
                default: r = c; b = x; break;
            }
            return Color.FromArgb((int)((r + m) * 255), (int)((g + m) * 255), (int)((b + m) * 255));
        }

        // ---- office ---------------------------------------------------------
        private void PaintOffice(Graphics g)
        {
            g.Clear(Color.FromArgb(233, 236, 242));
            int margin = theme.S(24), gap = margin;
            int wordW = Math.Min(theme.S(520), (Width - margin * 3) / 2);
            int xlW = Width - margin - gap - wordW - margin;

            // Word document (left).
            var doc = new Rectangle(margin, margin, xlW, Height - margin * 2);
            Ui.Fill(g, Color.White, doc, theme.F(4));
            Ui.Stroke(g, Palette.Border, 1f, doc, theme.F(4));
            int dx = doc.X + theme.S(36), dw = doc.Width - theme.S(72), dy = doc.Y + theme.S(32);
            using (var f = new Font("Segoe UI Semibold", 20 * theme.Scale, GraphicsUnit.Pixel))
            using (var body = new Font("Segoe UI", 15 * theme.Scale, GraphicsUnit.Pixel))
            {
                Ui.TextFit(g, "Field report — draft", f, Palette.Text, dx, dy, dw);
                dy += theme.S(44);

                string text = PageArt.TypingText;
                // Typing repeats every three text lengths. With length 100: shown 50 gives the
                // first 50 characters; 150 gives the full text, a blank line, then the first 50
                // again; 250 gives the first 50 alone.
                int shown = typed % (text.Length * 3);
                string typedText = shown <= text.Length ? text.Substring(0, shown)
                    : text + "\n\n" + text.Substring(0, Math.Min(text.Length, shown - text.Length)).TrimStart();
                if (shown > text.Length * 2) typedText = text.Substring(0, shown - text.Length * 2);

                // The caret shows for 0.6 s of each second; the measured height always includes
                // it, so the layout does not jump.
                bool caret = Now % 1.0 < 0.6;
                int textH = Ui.WrappedHeight(typedText + "|", body, dw);
                int visible = doc.Bottom - dy - theme.S(24);
                var clip = new Rectangle(dx, dy, dw, visible);
                var state = g.Save();
                g.SetClip(clip);
                int overflow = Math.Max(0, textH - visible); // keep the caret line in view
                // Drawing the text higher by the overflow keeps its last lines inside the clipped
                // area.
                Ui.Wrapped(g, typedText + (caret ? "|" : " "), body,
                    Color.FromArgb(38, 45, 61), new Rectangle(dx, dy - overflow, dw, textH + theme.S(4)));
                g.Restore(state);
            }

            // Excel sheet (right).
            var xl = new Rectangle(doc.Right + gap, margin, wordW, Height - margin * 2);
            Ui.Fill(g, Color.White, xl, theme.F(4));
            Ui.Stroke(g, Palette.Border, 1f, xl, theme.F(4));
            // One extra column for the row labels, and two extra rows for the header and spacing.
            int cols = PageArt.SheetCols.Length + 1;
            int rows = PageArt.SheetRows.Length + 2;
            int cw = (xl.Width - theme.S(20)) / cols;
            // Row height is capped at 30 scaled pixels and shrinks so every row fits.
            int rh = Math.Min(theme.S(30), (xl.Height - theme.S(60)) / rows);
            int ox = xl.X + theme.S(10), oy = xl.Y + theme.S(44);

            Ui.TextFit(g, "Trip budget.xlsx — recalculated " + recalcs + (recalcs == 1 ? " time" : " times"),
                theme.SmallBold, Palette.Muted, ox, xl.Y + theme.S(14), xl.Width - theme.S(20));

            // True for 1 s after each recalculation, tinting every value cell.
            bool flash = Now < flashUntil;
            using (var pen = new Pen(Palette.Track))
            {
                for (int c = 0; c < PageArt.SheetCols.Length; c++)
                    Ui.TextFit(g, PageArt.SheetCols[c], theme.SmallBold, Palette.Muted,
                        ox + (c + 1) * cw + theme.S(6), oy + theme.S(6), cw - theme.S(8));
                for (int r = 0; r < PageArt.SheetRows.Length; r++)
                {
                    int y = oy + (r + 1) * rh;
                    g.DrawLine(pen, ox, y, ox + cols * cw, y);
                    Ui.TextFit(g, PageArt.SheetRows[r], theme.Small, Palette.Text, ox + theme.S(4), y + theme.S(6), cw - theme.S(6));
                    double total = 0;
                    // Five value cells per row, right-aligned; their sum goes in the next slot,
                    // right-aligned to ox + 7 × cw.
                    for (int c = 0; c < 5; c++)
                    {
                        double v = cells[r * 5 + c];
                        total += v;
                        var box = new Rectangle(ox + (c + 1) * cw, y + 1, cw, rh - 1);
                        if (flash) using (var fb = new SolidBrush(Color.FromArgb(238, 247, 233))) g.FillRectangle(fb, box);
                        string s = v.ToString("0", Inv);
                        var sz = Ui.Measure(s, theme.Small);
                        Ui.TextAt(g, s, theme.Small, Palette.Text, box.Right - sz.Width - theme.S(6), y + theme.S(6));
                    }
                    string ts = total.ToString("0", Inv);
                    var tsz = Ui.Measure(ts, theme.SmallBold);
                    Ui.TextAt(g, ts, theme.SmallBold, Palette.Text, ox + 7 * cw - tsz.Width - theme.S(6), y + theme.S(6));
                }
            }
        }

        // ---- heavy ----------------------------------------------------------
        private void PaintHeavy(Graphics g)
        {
            g.Clear(Color.FromArgb(254, 246, 232));
            int m = theme.S(32);
            int x = m, y = m, w = Width - m * 2;

            using (var title = new Font("Segoe UI Semibold", 26 * theme.Scale, GraphicsUnit.Pixel))
            {
                int threads = load.Enabled ? load.HeavyThreads : Environment.ProcessorCount;
                string headline = load.Enabled ? "Heavy load: " + threads + " CPU threads busy" : "Heavy load (demo: no CPU load applied)";
                Ui.TextFit(g, headline, title, Palette.Ink(Tone.Warn), x, y, w);
                y += theme.S(48);

                string info = "Every processor thread runs floating-point math non-stop, like a long export or a game's physics. " +
                              "The laptop gets warm and the fans loud: keep the vents free, use a hard surface, and stop at any time with the button above.";
                int infoH = Ui.WrappedHeight(info, theme.Body, Math.Min(w, theme.S(820)));
                Ui.Wrapped(g, info, theme.Body, Palette.Text, new Rectangle(x, y, Math.Min(w, theme.S(820)), infoH));
                y += infoH + theme.S(24);

                // Work rate relative to the first minute; below 85% the CPU is throttling.
                string rate = workRate.HasValue
                    ? "Work done per second: " + Math.Round(workRate.Value).ToString("0", Inv) + "% of the first minute" +
                      (workRate.Value < 85 ? " — the CPU is slowing down as it heats up (thermal throttling)." : ".")
                    : load.Enabled ? "Measuring the work rate (shown after the first minute)…"
                    : "In a real test this shows whether the CPU slows down as it heats up.";
                Ui.TextFit(g, rate, theme.BodyBold, Palette.Text, x, y, w);
                y += theme.S(36);

                // Thread grid that pulses bright, so 100% load is unmistakable on screen.
                int perRow = Math.Max(1, Math.Min(Math.Min(threads, 32), Math.Max(1, (w) / theme.S(90))));
                int cellW = (w - theme.S(10) * (perRow - 1)) / perRow;
                double pulse = (Now % 2.0) / 2.0;
                for (int i = 0; i < Math.Min(threads, 32); i++)
                {
                    int cx = x + (i % perRow) * (cellW + theme.S(10));
                    int cy = y + (i / perRow) * theme.S(40);
                    // Cells that would run past the bottom margin are not drawn, so tall thread
                    // counts are cut off.
                    if (cy + theme.S(30) > Height - m) break;
                    Ui.TextFit(g, "Thread " + (i + 1), theme.Small, Palette.Muted, cx, cy, cellW);
                    Ui.Bar(g, new RectangleF(cx, cy + theme.F(18), cellW, theme.F(8)),
                        load.Enabled ? 1.0 : 0.15 + 0.10 * pulse, Palette.Amber, Color.FromArgb(245, 216, 170));
                }
            }
        }

        // Caption chip naming the workload: top right over video, bottom right elsewhere.
        private void PaintCaption(Graphics g)
        {
            string text = "Simulated workload · " + WorkloadInfo.Name(kind) + (load.Enabled ? "" : " · visuals only");
            var size = Ui.Measure(text, theme.SmallBold);
            float chipH = size.Height + theme.F(10);
            // The chip's right edge sits 10 scaled pixels from the control edge.
            float chipY = kind == Workload.Video ? theme.F(10) : Height - chipH - theme.F(10);
            var chip = new RectangleF(Width - size.Width - theme.F(34), chipY, size.Width + theme.F(24), chipH);
            Ui.Fill(g, Color.FromArgb(215, 12, 18, 32), chip, chip.Height / 2);
            Ui.TextAt(g, text, theme.SmallBold, Color.White, (int)(chip.X + theme.F(12)), (int)(chip.Y + theme.F(5)));
        }

        protected override void Dispose(bool disposing)
        {
            // Stops first so no tick or burst runs while the timer, load and bitmaps are freed.
            if (disposing) { Stop(); tick.Dispose(); load.Dispose(); DropPage(); if (frame != null) frame.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
