/*
 * Stores the user's last test choices and the saved runs, either on disk or only in memory.
 * RunStore keeps each run in its own JSON file under a runs subfolder and the settings in
 * settings.json. In memory-only mode it uses a list and a Settings instance instead, and nothing
 * touches the disk. File errors of the caught kinds are logged and swallowed, so callers get fewer
 * runs or default settings rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.LifeTest
{
    /// <summary>The last workload, length and stop level the user chose.</summary>
    sealed class Settings
    {
        /// <summary>
        /// These defaults are what a missing or unreadable settings file leaves in place.
        /// </summary>
        public Settings() { Workload = Workload.Web; Length = TestLength.Full; StopLevel = LengthInfo.DefaultStop; }
        public Workload Workload { get; set; }
        public TestLength Length { get; set; }
        public int StopLevel { get; set; }
    }

    /// <summary>
    /// Where runs are saved — a file per run. <see cref="MemoryOnly"/> keeps them
    /// in this process instead, so nothing a test does reaches a real user's history.
    /// </summary>
    sealed class RunStore
    {
        readonly string dir;
        readonly bool memoryOnly;
        readonly List<TestRun> memory = new List<TestRun>();
        Settings memorySettings = new Settings();

        public RunStore(string dataDir, bool memoryOnly)
        {
            this.memoryOnly = memoryOnly;
            // A null dataDir falls back to a fixed folder under the user's local application data.
            dir = dataDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "LanmeLio", "BatteryLifeTest");
        }

        public string Folder { get { return dir; } }
        public bool MemoryOnly { get { return memoryOnly; } }

        string RunsDir { get { return Path.Combine(dir, "runs"); } }
        /// <summary>
        /// The file name comes only from the run's Id, so two runs with the same Id share one file.
        /// </summary>
        string FileFor(TestRun r) { return Path.Combine(RunsDir, "run-" + r.Id + ".json"); }

        /// <summary>
        /// Replaces the in-memory list; in file mode this list is never read.
        /// </summary>
        public void Seed(IEnumerable<TestRun> runs) { memory.Clear(); memory.AddRange(runs); }

        /// <summary>Runs, newest first; one unreadable file never hides the rest.</summary>
        public List<TestRun> LoadAll()
        {
            // A new sorted list is returned, but it holds the same TestRun objects.
            if (memoryOnly) return memory.OrderByDescending(r => r.Started).ToList();

            var list = new List<TestRun>();
            if (!Directory.Exists(RunsDir)) return list;
            foreach (string f in Directory.GetFiles(RunsDir, "run-*.json"))
            {
                try
                {
                    // A null from FromJson is skipped; only format, IO and access errors are
                    // caught per file, and any other exception ends the load.
                    TestRun r = TestRun.FromJson(Json.Parse(File.ReadAllText(f, Encoding.UTF8)));
                    if (r != null) list.Add(r);
                }
                catch (FormatException ex) { KitProgram.LogError(ex); }
                catch (IOException ex) { KitProgram.LogError(ex); }
                catch (UnauthorizedAccessException ex) { KitProgram.LogError(ex); }
            }
            return list.OrderByDescending(r => r.Started).ToList();
        }

        /// <summary>Writes a run's file; <paramref name="inProgress"/> marks it as still running.</summary>
        public void Save(TestRun run, bool inProgress)
        {
            // In memory mode a run is added only if the list does not already contain it; later
            // changes are seen through the same object.
            if (memoryOnly) { if (!memory.Contains(run)) memory.Add(run); return; }
            try
            {
                Directory.CreateDirectory(RunsDir);
                string path = FileFor(run);
                // Writing to a .tmp file first means a failure during the write leaves the
                // previous file untouched.
                File.WriteAllText(path + ".tmp", Json.Serialize(run.ToJson(inProgress), false), new UTF8Encoding(false));
                // File.Move throws if the target exists, so the old file is deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(path + ".tmp", path);
            }
            catch (IOException ex) { KitProgram.LogError(ex); }
            catch (UnauthorizedAccessException ex) { KitProgram.LogError(ex); }
        }

        public void Delete(TestRun run)
        {
            if (memoryOnly) { memory.Remove(run); return; }
            // Deleting a run whose file is missing does nothing.
            try { string p = FileFor(run); if (File.Exists(p)) File.Delete(p); }
            catch (IOException ex) { KitProgram.LogError(ex); }
            catch (UnauthorizedAccessException ex) { KitProgram.LogError(ex); }
        }

        public Settings LoadSettings()
        {
            // The stored instance itself is returned, not a copy.
            if (memoryOnly) return memorySettings;
            Settings s = new Settings();
            string path = Path.Combine(dir, "settings.json");
            if (!File.Exists(path)) return s;
            try
            {
                object o = Json.Parse(File.ReadAllText(path, Encoding.UTF8));
                // An unknown or missing key keeps the default passed in.
                s.Workload = WorkloadInfo.Parse(Json.Str(o, "workload"), s.Workload);
                s.Length = LengthInfo.Parse(Json.Str(o, "length"), s.Length);
                double? stop = Json.Num(o, "stopLevel");
                // A stop level outside MinStop to 50 keeps the default; a fractional value is
                // truncated, so 12.7 becomes 12.
                if (stop != null && stop >= LengthInfo.MinStop && stop <= 50) s.StopLevel = (int)stop.Value;
            }
            catch (FormatException ex) { KitProgram.LogError(ex); }
            catch (IOException ex) { KitProgram.LogError(ex); }
            catch (UnauthorizedAccessException ex) { KitProgram.LogError(ex); }
            return s;
        }

        public void SaveSettings(Settings s)
        {
            if (memoryOnly) { memorySettings = s; return; }
            try
            {
                Directory.CreateDirectory(dir);
                var obj = new JsonObject();
                obj.Add("workload", WorkloadInfo.Key(s.Workload));
                obj.Add("length", LengthInfo.Key(s.Length));
                obj.Add("stopLevel", s.StopLevel);
                File.WriteAllText(Path.Combine(dir, "settings.json"), Json.Serialize(obj, true), new UTF8Encoding(false));
            }
            catch (IOException ex) { KitProgram.LogError(ex); }
            catch (UnauthorizedAccessException ex) { KitProgram.LogError(ex); }
        }
    }
}
