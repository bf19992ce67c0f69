/*
 * Reads command-line options and either runs a headless mode (self-test, load check or export) or
 * opens the main window. Export loads the stored runs, picks one and analyses it, then writes a
 * PNG card, a CSV and a text summary that share one base name. ResultImage lays out the card twice
 * with the same Paint method. The first pass measures on a 1×1 probe bitmap to find the height.
 * The second pass draws into a bitmap of exactly that height, so both passes must take identical
 * layout steps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.LifeTest {

  /// <summary>
  /// Settings parsed from the command line; the constructor sets the defaults a rejected or absent
  /// option leaves in place, with RunIndex -1 meaning no run was chosen.
  /// </summary>
  internal sealed class Options {
    public Options() { SimSpeed = 60; SimStart = 100; RunIndex = -1; }
    public bool    Demo        { get; set; }
    public string  DataDir     { get; set; }
    public bool    FakeBattery { get; set; }
    public double  SimSpeed    { get; set; }
    public double  SimStart    { get; set; }
    public double? SimAcAt     { get; set; }
    public int?    SimSaverAt  { get; set; }
    public bool    WithLoad    { get; set; }
    public string  Screen      { get; set; }
    public int     RunIndex    { get; set; }
    public bool    AutoStart   { get; set; }
    public Workload? Workload  { get; set; }
    public TestLength? Length  { get; set; }
    public int?    StopLevel   { get; set; }
    public double  FastForward { get; set; }

    /// <summary>
    /// Each numeric option is kept only if it parses and lies in its range; otherwise the default
    /// or null stays. double.TryParse returns false for a null string, so an absent option simply
    /// falls through. For example, "--sim-speed 6000" is rejected and speed stays 60.
    /// </summary>
    public static Options Parse(string[] a) {
      var o = new Options();
      o.Demo = KitProgram.HasFlag(a, "--demo");
      o.DataDir = KitProgram.Option(a, "--data-dir");
      o.FakeBattery = KitProgram.HasFlag(a, "--fake-battery");
      o.WithLoad = KitProgram.HasFlag(a, "--with-load");
      o.AutoStart = KitProgram.HasFlag(a, "--autostart");
      o.Screen = KitProgram.Option(a, "--screen");
      double d;
      var speed = KitProgram.Option(a, "--sim-speed");
      if (double.TryParse(speed, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d >= 1 && d <= 5000) o.SimSpeed = d;
      var start = KitProgram.Option(a, "--sim-start");
      // Zero is excluded but 100 is allowed, so the simulated start level lies in (0, 100].
      if (double.TryParse(start, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d > 0 && d <= 100) o.SimStart = d;
      var acAt = KitProgram.Option(a, "--sim-ac-at");
      if (double.TryParse(acAt, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d > 0) o.SimAcAt = d;
      int n;
      var saver = KitProgram.Option(a, "--sim-saver-at");
      // The saver level accepts 0 through 100 inclusive, unlike the start level.
      if (int.TryParse(saver, out n) && n >= 0 && n <= 100) o.SimSaverAt = n;
      var ff = KitProgram.Option(a, "--ff");
      if (double.TryParse(ff, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d > 0) o.FastForward = d;
      var run = KitProgram.Option(a, "--run");
      if (int.TryParse(run, out n) && n >= 0) o.RunIndex = n;
      var wl = KitProgram.Option(a, "--workload");
      // Workload and Length are parsed only when their option is present, so otherwise they stay
      // null.
      if (wl != null) o.Workload = WorkloadInfo.Parse(wl, LanmeLio.LifeTest.Workload.Web);
      var len = KitProgram.Option(a, "--length");
      if (len != null) o.Length = LengthInfo.Parse(len, TestLength.Quick);
      var stop = KitProgram.Option(a, "--stop");
      // Stop levels below LengthInfo.MinStop or above 50 are ignored, leaving StopLevel null.
      if (int.TryParse(stop, out n) && n >= LengthInfo.MinStop && n <= 50) o.StopLevel = n;
      return o;
    }
  }

  internal static class Program {
    public const string Version = "1.0";

    /// <summary>
    /// Headless modes take precedence over the window, and among them self-test wins over load
    /// check, which wins over export.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) {
      AppInfo.Init("LanmeLio Battery Life Test", "lifetest", Version);
      var export = KitProgram.Option(args, "--export");
      var selftest = KitProgram.Option(args, "--selftest");
      var loadCheck = KitProgram.Option(args, "--load-check");
      if (export != null || selftest != null || loadCheck != null) {
        // Setting both the thread culture and the default for new threads keeps numbers and dates
        // in headless output independent of the machine's locale.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        try {
          if (selftest != null) return SelfTest.Run(selftest);
          if (loadCheck != null) return SelfTest.LoadCheck(loadCheck);
          return Export(args, export);
        } catch (Exception ex) {
          KitProgram.LogError(ex);
          return 1;
        }
      }
      // With no headless option, the window factory parses the arguments it is handed.
      return KitProgram.Run(args, a => new MainWindow(Options.Parse(a)));
    }

    private static int Export(string[] args, string dir) {
      var o = Options.Parse(args);
      // In demo mode the store is seeded with demo history before loading, so export has runs to
      // pick from.
      var store = new RunStore(o.DataDir, o.Demo);
      if (o.Demo) store.Seed(Demo.History());
      var all = store.LoadAll();
      // Exit code 3 signals that there is no run to export.
      if (all.Count == 0) return 3;
      // The index is clamped into the list, and a negative index means the first run. With 5 runs,
      // "--run 9" selects index 4 and the default -1 selects index 0.
      var run = all[Math.Max(0, Math.Min(all.Count - 1, o.RunIndex < 0 ? 0 : o.RunIndex))];
      var res = Analyzer.Analyze(run);
      Directory.CreateDirectory(dir);
      var fileBase = Exporter.FileBase(run);
      ResultImage.Save(res, MainWindow.AppMark, Path.Combine(dir, fileBase + ".png"));
      // UTF8Encoding(true) writes a byte-order mark at the start of the CSV and text files.
      File.WriteAllText(Path.Combine(dir, fileBase + ".csv"), Exporter.Csv(run), new UTF8Encoding(true));
      File.WriteAllText(Path.Combine(dir, fileBase + ".txt"), Exporter.Text(res), new UTF8Encoding(true));
      return 0;
    }
  }

  /// <summary>
  /// A tidy, shareable card for a finished run, rendered off-screen in the app's own
  /// style. Everything stays on this machine.
  /// </summary>
  internal static class ResultImage {
    /// <summary>
    /// Used for the header date and chart axis labels, so the card reads the same on any locale.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Render the card.</summary>
    public static Bitmap Render(RunResult res, MarkStyle mark) {
      // Paint runs first without drawing on a probe bitmap to get the height, then again on the
      // real bitmap. The caller owns and must dispose the returned bitmap.
      using (var theme = new Theme(120)) {
        int width = theme.S(900);
        int height;
        using (var probe = new Bitmap(1, 1)) using (var pg = Graphics.FromImage(probe)) {
          Prepare(pg);
          height = Paint(pg, theme, width, res, mark, false);
        }
        var bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bmp)) {
          Prepare(g);
          g.Clear(Color.White);
          Paint(g, theme, width, res, mark, true);
        }
        return bmp;
      }
    }

    /// <summary>
    /// Both passes call this because text measurement depends on the rendering hint. Different
    /// hints would make probe heights disagree with what is drawn.
    /// </summary>
    private static void Prepare(Graphics g) {
      Ui.Smooth(g);
      g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
    }

    // Single-line measuring/drawing uses a no-wrap format that measures trailing spaces:
    // MeasureString's default trailing-space trim lost a space per measured run, which
    // made labels visibly overlap at small sizes.
    private static StringFormat Line() {
      // Each call returns a new format that the caller disposes; ellipsis trimming cuts text that
      // overflows its rectangle.
      var f = new StringFormat(StringFormat.GenericTypographic);
      f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
      f.Trimming = StringTrimming.EllipsisCharacter;
      return f;
    }

    // Wrapped paragraphs keep the default typographic format, so a note never carries
    // a phantom trailing space into a wrap decision.
    private static StringFormat Para() {
      return new StringFormat(StringFormat.GenericTypographic) { Trimming = StringTrimming.Word };
    }

    private static SizeF Measure(Graphics g, string s, Font font) {
      // Null or empty text is measured as one space, so the result still has a line's height;
      // int.MaxValue width imposes no wrap limit.
      using (var f = Line()) return g.MeasureString(string.IsNullOrEmpty(s) ? " " : s, font, int.MaxValue, f);
    }

    /// <summary>Advance per text line: the GDI+ line height, rounded, so stacked lines
    /// can never overlap regardless of size step.</summary>
    private static float LineH(Graphics g, Font font) {
      return (float)Math.Ceiling(font.GetHeight(g));
    }

    private static void Text(Graphics g, string s, Font font, Color c, float x, float y, float maxW) {
      // Nothing is drawn for empty text or a non-positive width; the layout rectangle is one line
      // height plus 2, so a single line fits.
      if (string.IsNullOrEmpty(s) || maxW <= 0) return;
      using (var b = new SolidBrush(c))
      using (var f = Line())
        g.DrawString(s, font, b, new RectangleF(x, y, maxW, LineH(g, font) + 2), f);
    }

    /// <summary>
    /// Height of a word-wrapped paragraph at the given width, rounded up.
    /// </summary>
    private static float WrapH(Graphics g, string s, Font font, float w) {
      // Empty text returns 0, letting an empty advice or value collapse; the width is truncated to
      // an integer for measuring.
      if (string.IsNullOrEmpty(s)) return 0;
      float h;
      using (var f = Para()) h = (float)Math.Ceiling(g.MeasureString(s, font, (int)w, f).Height);
      return h;
    }

    private static float Wrap(Graphics g, string s, Font font, Color c, float x, float y, float w, bool draw) {
      // The height is returned whether or not it draws, so the measuring and drawing passes
      // advance y by the same amounts.
      float h = WrapH(g, s, font, w);
      if (draw && h > 0) {
        using (var b = new SolidBrush(c))
        using (var f = Para())
          g.DrawString(s, font, b, new RectangleF(x, y, w, h + 2), f);
      }
      return h;
    }

    // One layout pass; with draw = false it returns the height the image needs.
    private static int Paint(Graphics g, Theme t, int width, RunResult res, MarkStyle mark, bool draw) {
      // Content starts below a header strip of height F(96). The strip is painted only when
      // drawing, but its height counts in both passes.
      var r = res.Run;
      float m = t.F(32), cw = width - m * 2;
      float y = t.F(96);

      if (draw) {
        using (var b = new SolidBrush(Palette.Page)) g.FillRectangle(b, 0, 0, width, y);
        Ui.Mark(g, new RectangleF(m, t.F(24), t.F(48), t.F(48)), mark);
        Text(g, "Battery life test" + (r.Simulated ? " (demo)" : ""), t.AppTitle, Palette.Text,
          m + t.F(62), t.F(24), cw - t.F(62));
        // The meta line joins the date, the laptop and the quoted label, and passes null when
        // there is no label.
        string meta = Exporter.Join("  ·  ", r.Started.ToString("d MMMM yyyy", Inv),
          r.Laptop, string.IsNullOrEmpty(r.Label) ? null : "“" + r.Label + "”");
        Text(g, meta, t.Small, Palette.Muted, m + t.F(62), t.F(54), cw - t.F(62));
      }

      // Headline verdict band.
      float hy = y + t.F(22);
      // When the run lacks enough readings, a fixed message replaces the headline but the advice
      // is still shown.
      string verdict = res.Enough ? res.Headline : "Not enough readings for a result";
      float verdictW = cw - t.F(36);
      float headH = WrapH(g, verdict, t.CardTitle, verdictW);
      float adviceH = WrapH(g, res.Advice, t.Body, verdictW);
      // The band height is 16 top padding, then the headline, a 6 gap, the advice and 18 bottom
      // padding, all scaled by the theme.
      float bandH = t.F(16) + headH + t.F(6) + adviceH + t.F(18);
      if (draw) {
        var rect = new RectangleF(m, hy, cw, bandH);
        // Neutral results are drawn with the Info colours so the band is never uncoloured.
        Tone tone = res.Tone == Tone.Neutral ? Tone.Info : res.Tone;
        Ui.Fill(g, Palette.Soft(tone), rect, t.F(12));
        Ui.Stroke(g, Palette.Line(tone), 1f, rect, t.F(12));
        Wrap(g, verdict, t.CardTitle, Palette.Ink(tone), m + t.F(18), hy + t.F(16), verdictW, true);
        Wrap(g, res.Advice, t.Body, Palette.Text, m + t.F(18), hy + t.F(16) + headH + t.F(6),
          verdictW, true);
      }
      y = hy + bandH + t.F(20);

      // Key numbers, 4 across.
      var tiles = new List<string[]> {
        new[] { "FROM 100%", res.T100.HasValue ? Analyzer.Hm(res.T100.Value) : "—", WorkloadInfo.Lower(r.Workload) },
        new[] { "WHEN NEW", res.TNew.HasValue ? Analyzer.Hm(res.TNew.Value) : "—",
          res.DesignWh.HasValue ? Analyzer.Wh(res.DesignWh.Value) + " design" : "not reported" },
        new[] { "AVERAGE DRAW", res.AvgW.HasValue ? Analyzer.W(res.AvgW.Value) : "—",
          res.EnergyWh.HasValue ? Analyzer.Wh(res.EnergyWh.Value) + " used" : "" },
        new[] { "BATTERY HEALTH", res.Health.HasValue ? Analyzer.Pct(res.Health.Value) : "—",
          res.FullWh.HasValue ? Analyzer.Wh(res.FullWh.Value) + " full charge" : "not reported" }
      };
      float gap = t.F(12);
      // Four tiles share three gaps: with cw 800 and gap 12, each tile is (800 − 36) / 4 = 191
      // wide.
      float tw = (cw - gap * 3) / 4f;
      float tileH = t.F(14) + LineH(g, t.Label) + t.F(6) + LineH(g, t.Big) + t.F(4)
        + LineH(g, t.Small) + t.F(14);
      // Because draw is in the loop condition, the measuring pass skips the tiles entirely and
      // only tileH advances y.
      for (int i = 0; i < tiles.Count && draw; i++) {
        var rect = new RectangleF(m + i * (tw + gap), y, tw, tileH);
        Ui.Fill(g, Palette.Page, rect, t.F(10));
        float tx = rect.X + t.F(14), ty = y + t.F(14);
        Text(g, tiles[i][0], t.Label, Palette.Muted, tx, ty, tw - t.F(28));
        ty += LineH(g, t.Label) + t.F(6);
        Text(g, tiles[i][1], t.Big, Palette.Text, tx, ty, tw - t.F(28));
        ty += LineH(g, t.Big) + t.F(4);
        Text(g, tiles[i][2], t.Small, Palette.Muted, tx, ty, tw - t.F(28));
      }
      y += tileH + t.F(22);

      // Chart.
      float chartH = t.F(240);
      // The chart has a fixed height, so it needs no measuring.
      if (draw) Chart(g, t, new RectangleF(m, y, cw, chartH), r);
      y += chartH + t.F(22);

      // Facts, two columns. Wrapped values take the height of their own text.
      var facts = Exporter.Facts(res).Where(kv => kv.Key != "Projected from 100%"
        && kv.Key != "When new (design capacity)" && kv.Key != "Average power draw"
        && kv.Key != "Battery health").ToList();
      // The four facts already shown as tiles are filtered out, and a Test row naming workload and
      // length is put first.
      facts.Insert(0, new KeyValuePair<string, string>("Test",
        WorkloadInfo.Name(r.Workload) + " · " + LengthInfo.Short(r.Length, r.StopLevel)));
      float colW = (cw - t.F(24)) / 2f;
      // Keys get 42% of the column width, rounded down; values wrap in the rest.
      float keyW = (float)Math.Floor(colW * 0.42);
      // The left column takes the larger half: 7 facts give 4 on the left and 3 on the right.
      int perCol = (int)Math.Ceiling(facts.Count / 2.0);
      float ly = y, ry = y;
      for (int i = 0; i < facts.Count; i++) {
        bool left = i < perCol;
        float fx = left ? m : m + colW + t.F(24), fy = left ? ly : ry;
        // A row is at least one line tall, so an empty value still keeps its key on its own row.
        float lineH = Math.Max(WrapH(g, facts[i].Value, t.Small, colW - keyW), LineH(g, t.Small));
        if (draw) {
          Text(g, facts[i].Key, t.Small, Palette.Muted, fx, fy, keyW - t.F(8));
          Wrap(g, facts[i].Value, t.Small, Palette.Text, fx + keyW, fy, colW - keyW, true);
        }
        // Each column keeps its own y, and the section ends below whichever column is taller.
        if (left) ly += lineH + t.F(7); else ry += lineH + t.F(7);
      }
      y = Math.Max(ly, ry) + t.F(16);

      // Caveat footnote.
      string foot = "The workload is simulated by the app (synthetic and offline). Values come from the "
        + "battery's own readings through Windows. Projections assume the same average draw from 100% to empty. "
        + "No serial numbers or personal data. Made with the free " + AppInfo.ProductName + " from lanmelio.com.";
      float footH = WrapH(g, foot, t.Small, cw);
      if (draw) {
        using (var pen = new Pen(Palette.Border)) g.DrawLine(pen, m, y, m + cw, y);
        Wrap(g, foot, t.Small, Palette.Muted, m, y + t.F(12), cw, true);
      }
      // The image height is the footer's top padding of 12, plus the wrapped footer, plus a bottom
      // margin equal to the side margin.
      return (int)Math.Ceiling(y + t.F(12) + footH + m);
    }

    private static void Chart(Graphics g, Theme t, RectangleF area, TestRun r) {
      List<double> watts;
      List<string> labels;
      List<double> pct;
      // Analyzer fills three parallel lists: battery percent, watts and time labels, with NaN
      // where a value is missing.
      Analyzer.Series(r, 160, 0, out pct, out watts, out labels);
      Ui.Fill(g, Palette.Page, area, t.F(10));

      float top = area.Y + t.F(12);
      Ui.Fill(g, Palette.Indigo, new RectangleF(area.X + t.F(16), top + t.F(7), t.F(14), t.F(4)), t.F(2));
      Text(g, "Battery %", t.Small, Palette.Muted, area.X + t.F(36), top, t.F(200));
      float x2 = area.X + t.F(36) + Measure(g, "Battery %", t.Small).Width + t.F(20);
      Ui.Fill(g, Palette.Green, new RectangleF(x2, top + t.F(7), t.F(14), t.F(4)), t.F(2));
      Text(g, "Power draw (W)", t.Small, Palette.Muted, x2 + t.F(20), top, t.F(200));

      // The legend is drawn even for short runs. With fewer than two points X would divide by
      // zero, so plotting stops here.
      if (pct.Count < 2) return;

      // The watt axis ignores NaN values and falls back to 10 when none remain. Its top starts at
      // four nice steps and grows by one step until it covers the peak.
      double maxW = watts.Where(v => !double.IsNaN(v)).DefaultIfEmpty(10).Max();
      double step = Ui.NiceStep(Math.Max(1, maxW) / 4);
      double wTop = step * 4;
      while (wTop < maxW) wTop += step;

      float left = t.F(46), axisH = LineH(g, t.Small);
      // The side margin is removed on both sides to leave room for the percent labels on the left
      // and watt labels on the right.
      var plot = new RectangleF(area.X + left, area.Y + t.F(44), area.Width - left * 2,
        area.Height - t.F(44) - axisH - t.F(18));
      using (var grid = new Pen(Palette.Track, 1)) {
        // Five gridlines mark 0, 25, 50, 75 and 100 percent. Left labels are right-aligned by
        // measuring them, and right labels show the matching share of wTop.
        for (int i = 0; i <= 4; i++) {
          float gy = plot.Bottom - plot.Height * i / 4f;
          g.DrawLine(grid, plot.Left, gy, plot.Right, gy);
          string lab = (i * 25) + "%";
          Text(g, lab, t.Small, Palette.Muted, plot.Left - t.F(8) - Measure(g, lab, t.Small).Width,
            gy - axisH / 2, t.F(60));
          string wl = (wTop * i / 4).ToString("0.#", Inv) + " W";
          Text(g, wl, t.Small, Palette.Muted, plot.Right + t.F(8), gy - axisH / 2, t.F(60));
        }
      }

      // X spreads indices evenly from left to right edge; Y maps 0–100 percent to height; Wy
      // clamps watts at wTop so no point leaves the plot.
      float X(int i) { return plot.Left + plot.Width * i / (pct.Count - 1); }
      float Y(double v) { return plot.Bottom - (float)(v / 100.0 * plot.Height); }
      float Wy(double v) { return plot.Bottom - (float)(Math.Min(wTop, v) / wTop * plot.Height); }

      Line(g, t, pct, X, Y, Palette.Indigo);
      Line(g, t, watts, X, Wy, Palette.Green);

      // The stride aims at about six labels: 20 labels give stride 3, drawing indices 0, 3, … 18.
      // Each label is centred on its point but kept inside the plot edges.
      int stride = Math.Max(1, labels.Count / 6);
      for (int i = 0; i < labels.Count; i += stride) {
        float w = Measure(g, labels[i], t.Small).Width;
        Text(g, labels[i], t.Small, Palette.Muted,
          Math.Min(plot.Right - w, Math.Max(plot.Left, X(i) - w / 2)), plot.Bottom + t.F(6), w + t.F(4));
      }
    }

    /// <summary>
    /// A NaN value breaks the line into separate runs. Looping one index past the end flushes the
    /// last run, and runs with a single point are not drawn.
    /// </summary>
    private static void Line(Graphics g, Theme t, List<double> values, Func<int, float> x, Func<double, float> y, Color color) {
      using (var pen = new Pen(color, t.F(2.2))) {
        pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
        var pts = new List<PointF>();
        for (int i = 0; i <= values.Count; i++) {
          bool gap = i == values.Count || double.IsNaN(values[i]);
          if (!gap) pts.Add(new PointF(x(i), y(values[i])));
          if (gap) {
            if (pts.Count >= 2) g.DrawLines(pen, pts.ToArray());
            pts.Clear();
          }
        }
      }
    }

    public static void Save(RunResult res, MarkStyle mark, string path) {
      // The bitmap is disposed once the PNG is written.
      using (var bmp = Render(res, mark)) bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }
  }
}
