using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;

namespace LanmeLio.LifeTest
{
    // Work that actually uses the machine, so the run is measured under load:
    // decode-shaped floating point (Idct), page-load shaped branchy work
    // (PageLoad), spreadsheet recalculation (Recalc) and a dense escape-time
    // loop (Spin).
    static class CpuWork
    {
        /// <summary>
        /// Built once and shared. Entry [u * 8 + x] is the x-th cosine basis at position u, scaled
        /// by sqrt(1/8) for x = 0 and 0.5 otherwise.
        /// </summary>
        static readonly float[] Cos = BuildCos();

        static float[] BuildCos()
        {
            var t = new float[64];
            for (int u = 0; u < 8; u++)
                for (int x = 0; x < 8; x++)
                    t[u * 8 + x] = (float)((x == 0 ? Math.Sqrt(1.0 / 8) : 0.5) * Math.Cos((2 * u + 1) * x * Math.PI / 16.0));
            return t;
        }

        /// <summary>
        /// A xorshift step. A zero state stays zero, so seeds must be nonzero.
        /// </summary>
        static uint Next(ref uint s) { s ^= s << 13; s ^= s >> 17; s ^= s << 5; return s; }

        // 8x8 inverse DCTs of sparse coefficient blocks: the inner loops of
        // video decode.
        public static float Idct(int blocks, ref uint seed)
        {
            var coef = new float[64];
            var tmp = new float[64];
            float sink = 0;
            for (int b = 0; b < blocks; b++)
            {
                Array.Clear(coef, 0, 64);
                // 4 to 11 writes, and repeated positions overwrite. Only the first 24 positions,
                // the top three rows, are used.
                int nnz = 4 + (int)(Next(ref seed) % 8);
                for (int n = 0; n < nnz; n++) coef[Next(ref seed) % 24] = (int)(Next(ref seed) % 255) - 127;
                for (int y = 0; y < 8; y++)
                    for (int u = 0; u < 8; u++)
                    {
                        float s = 0;
                        for (int v = 0; v < 8; v++) s += Cos[u * 8 + v] * coef[y * 8 + v];
                        tmp[y * 8 + u] = s;
                    }
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++)
                    {
                        float s = 0;
                        for (int u = 0; u < 8; u++) s += Cos[x * 8 + u] * tmp[u * 8 + y];
                        // Output is clamped to ±255. The sum is returned so the work has an
                        // observable result.
                        sink += s > 255 ? 255 : (s < -255 ? -255 : s);
                    }
            }
            return sink;
        }

        // Page-load shaped work: tokenize+hash a response, sort a small table,
        // re-parse numbers. Branchy, not FP - the opposite profile to Idct.
        public static long PageLoad(int units, ref uint seed)
        {
            long h = 0;
            var buf = new int[4096];
            var sb = new StringBuilder(8192);
            for (int i = 0; i < units; i++)
            {
                sb.Length = 0;
                // 1200 characters, with a space at every ninth position.
                for (int k = 0; k < 600; k++) { sb.Append((char)('a' + Next(ref seed) % 26)); sb.Append(k % 9 == 0 ? ' ' : (char)('a' + k % 26)); }
                string s = sb.ToString();
                uint fnv = 2166136261;
                // The multiply relies on C#'s default unchecked arithmetic to wrap.
                foreach (char c in s) { fnv = (fnv ^ c) * 16777619; }
                h += fnv;
                // 4096 values of 20 bits each are sorted once per unit.
                for (int k = 0; k < buf.Length; k++) buf[k] = (int)(Next(ref seed) & 0xfffff);
                Array.Sort(buf);
                h += buf[buf.Length / 2];
                int v;
                if (int.TryParse((buf[7] % 100000).ToString(CultureInfo.InvariantCulture), out v)) h += v;
            }
            return h;
        }

        // Spreadsheet shaped work: full sheet recalculation (dependent cell
        // formulas) over a grid, several passes.
        public static double Recalc(double[] cells, int rows, int cols, int passes, ref uint seed)
        {
            double acc = 0;
            for (int p = 0; p < passes; p++)
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                    {
                        int ix = r * cols + c;
                        // Updated in place, so each cell uses this pass's values above and to the
                        // left. Edge cells use 1. cells must hold at least rows × cols entries.
                        double up = r > 0 ? cells[ix - cols] : 1;
                        double left = c > 0 ? cells[ix - 1] : 1;
                        cells[ix] = Math.Sqrt(Math.Abs(up * 0.6 + left * 0.4 + (Next(ref seed) % 1000) / 100.0)) * 3.1 + Math.Sin(up) * 0.01;
                        acc += cells[ix];
                    }
            return acc;
        }

        // Escape-iteration loop: dense dependent FP. The work of each heavy thread.
        public static int Spin(int points, ref uint seed)
        {
            int hits = 0;
            for (int p = 0; p < points; p++)
            {
                // cr falls in [-0.75, -0.5) and ci in [0.1, 0.225).
                double cr = -0.75 + (Next(ref seed) % 1000) / 4000.0;
                double ci = 0.1 + (Next(ref seed) % 1000) / 8000.0;
                double x = 0, y = 0;
                int it = 0;
                // At most 400 iterations per point, stopping once the magnitude reaches 2.
                while (it < 400 && x * x + y * y < 4) { double xt = x * x - y * y + cr; y = 2 * x * y + ci; x = xt; it++; }
                hits += it;
            }
            return hits;
        }
    }

    // Runs the chosen load during a test: heavy work on every core, a
    // 30-per-second decode loop for video, or single bursts.
    sealed class LoadGenerator : IDisposable
    {
        public const int PageLoadUnits = 1800;
        public const int RecalcPasses = 1500;
        public const int BlocksPerFrame = 3600;     // video playback: blocks decoded per frame, 30 frames per second
        volatile bool running;
        Thread[] heavy = new Thread[0];
        long[] counters = new long[0];
        readonly Stopwatch heavyClock = new Stopwatch();
        long firstMinuteRate;
        Thread video;

        public bool Enabled { get; set; }
        public int HeavyThreads { get { return heavy.Length; } }
        public bool Running { get { return running; } }

        // Heavy workload: one thread per core running Spin in a loop, each
        // counting its completed rounds.
        public void StartHeavy()
        {
            // Replaces any running load. With Enabled false, nothing is left running.
            Stop();
            if (!Enabled) return;
            running = true;
            int n = Math.Max(1, Environment.ProcessorCount);
            counters = new long[n];
            heavy = new Thread[n];
            firstMinuteRate = 0;
            heavyClock.Restart();
            for (int i = 0; i < n; i++)
            {
                int index = i;
                var t = new Thread(delegate() {
                    uint seed = (uint)(0x9E3779B9u ^ (index * 7919 + 1));
                    // One count per 200-point round. Interlocked is needed because WorkRatePercent
                    // reads the counters from another thread.
                    while (running) { CpuWork.Spin(200, ref seed); Interlocked.Increment(ref counters[index]); }
                });
                t.IsBackground = true;
                // Below normal so the UI and the sampling timer still get time.
                t.Priority = ThreadPriority.BelowNormal;
                t.Name = "heavy-" + i;
                heavy[i] = t;
                t.Start();
            }
        }

        // Measured work in percent of the best rate seen during the first
        // minute, capped at 130. Null while nothing is running, during that
        // first minute, or when called again within half a second.
        public double? WorkRatePercent(ref long lastTotal, ref double lastSeconds)
        {
            if (heavy.Length == 0 || !running) return null;
            long total = 0;
            for (int i = 0; i < counters.Length; i++) total += Interlocked.Read(ref counters[i]);
            double now = heavyClock.Elapsed.TotalSeconds;
            double dt = now - lastSeconds;
            // Returns without updating lastTotal and lastSeconds, so the next call measures the
            // longer span.
            if (dt < 0.5) return null;
            double rate = (total - lastTotal) / dt;
            lastTotal = total; lastSeconds = now;
            if (now < 60 || firstMinuteRate == 0)
            {
                // The baseline is the best rate seen after the first 5 seconds. If it is still 0
                // after a minute, later calls keep trying to set it. A rate under one round per
                // second truncates to 0.
                if (now > 5) firstMinuteRate = Math.Max(firstMinuteRate, (long)rate);
                return null;
            }
            // With a baseline of 1000 rounds per second and a current 850, the result is 85.
            return Math.Min(130, rate / firstMinuteRate * 100.0);
        }

        // Video playback: one decoder thread, 30 frames per second, sleeping
        // between frames; when it falls more than a second behind it resyncs.
        public void StartVideo()
        {
            Stop();
            if (!Enabled) return;
            running = true;
            video = new Thread(delegate() {
                uint seed = 12345;
                var wall = Stopwatch.StartNew();
                long n = 0;
                while (running)
                {
                    CpuWork.Idct(BlocksPerFrame, ref seed);
                    ++n;
                    // Milliseconds until frame n is due; frame 30 is due at 1000 ms. Sleeps only
                    // when more than 2 ms early. When more than a second behind, n jumps to the
                    // current frame, dropping the backlog instead of racing to catch up.
                    double ms = n * (1000.0 / 30) - wall.Elapsed.TotalMilliseconds;
                    if (ms > 2) Thread.Sleep((int)ms);
                    else if (ms < -1000) n = (long)(wall.Elapsed.TotalMilliseconds * 30 / 1000);
                }
            });
            video.IsBackground = true;
            video.Priority = ThreadPriority.BelowNormal;
            video.Name = "decoder";
            video.Start();
        }

        public void Stop()
        {
            // One flag stops both the heavy threads and the decoder. Each Join waits at most 500
            // ms.
            running = false;
            foreach (var t in heavy) t.Join(500);
            heavy = new Thread[0];
            if (video != null) { video.Join(500); video = null; }
        }

        public void Dispose() { Stop(); }

        // One-off burst of the given work, on its own short-lived threads;
        // done runs once the last of them has finished.
        public void Burst(int threads, Func<int, object> work, Action done)
        {
            // When disabled, done runs at once on the caller's thread. Otherwise it runs on the
            // last worker thread to finish, and threads must be at least 1 for it to run at all.
            if (!Enabled) { if (done != null) done(); return; }
            int left = threads;
            for (int i = 0; i < threads; i++)
            {
                int index = i;
                var t = new Thread(delegate() {
                    try { work(index); }
                    finally { if (Interlocked.Decrement(ref left) == 0 && done != null) done(); }
                });
                t.IsBackground = true;
                t.Priority = ThreadPriority.BelowNormal;
                t.Start();
            }
        }
    }
}
