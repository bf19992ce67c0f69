/*
 * Drives a laptop battery rundown test from one window: it reads the battery and system
 * conditions, lets the user pick a workload and test length, runs a TestEngine, and shows results,
 * history and side-by-side comparisons as stacks of cards. LoadData fills the shared state (store,
 * settings, machine, cond, batt, runs, source), either from the demo at once or through RunAsync
 * from the real machine, and then picks the first view. Each view method sets view, refills its
 * cards and hands them to ShowCards. The engine's Updated, Finished and Checkpoint events route
 * back into FillRunning, OnEngineFinished and the store. Completion callbacks compare the store or
 * source they started with against the current one and drop stale results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.LifeTest {
    // The window: header of actions, then one scrolling column of cards. Each view shows its own set of cards.
    //   Home       — readiness, the stat row, the testing panel (workload, length, start), the
    //                pre-test checklist, tips, and the latest/recent results.
    //   Running    — the live card, the workload canvas, the live charts, a note.
    //   Results    — the score ring, the run summary, the verdict items, the battery rundown
    //                chart, test details, save/share/compare/delete, the replacement CTA.
    //   History    — notice, the run list, compare two (and the no-battery page).
    //   Compare    — the two runs with one column each and a plain-language conclusion, the two
    //                rundown charts overlaid, and a swap action.
    sealed class MainWindow : AppWindow {
        /// <summary>
        /// Passed to the base constructor and to ResultImage.Save, so the saved result card carries
        /// the same mark as the window.
        /// </summary>
        public static readonly MarkStyle AppMark = MarkStyle.LifeTest;
        /// <summary>
        /// Handed to ToString calls for numbers and dates, so decimals and month names stay the
        /// same on every regional setting.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        const string SitePath = "/apps/battery-life-test";

        /// <summary>
        /// Startup options. They are read again after construction: LoadData uses DataDir,
        /// FakeBattery, Screen and AutoStart; ApplySettings uses the workload, length and stop
        /// overrides; StartTest and OpenScreen use the simulation options.
        /// </summary>
        readonly Options opt;
        /// <summary>
        /// Starts from options.Demo and is flipped only by ToggleDemo. It chooses demo data or the
        /// real machine in LoadData, turns the home poll off, skips checkpoint saves and changes
        /// many texts.
        /// </summary>
        bool demo;

        /// <summary>
        /// Replaced on every LoadData. The async callbacks keep the instance they started with and
        /// compare it to this field to detect that a newer load or a demo switch has taken over.
        /// </summary>
        RunStore store;
        /// <summary>
        /// Workload, length and stop level of the next test. Replaced by the loaded settings, then
        /// overlaid by any command-line overrides in ApplySettings.
        /// </summary>
        Settings settings = new Settings();
        MachineInfo machine;
        Conditions cond;
        /// <summary>
        /// Latest battery reading, null until the first load completes. GoHome checks it for null
        /// and Found before FillHome, which dereferences it without checks.
        /// </summary>
        BatteryReading batt;
        /// <summary>
        /// Kept newest first: runs[0] is treated as the latest test, finished runs are inserted at
        /// index 0, and runs[Count - 1] is the oldest.
        /// </summary>
        List<TestRun> runs = new List<TestRun>();
        /// <summary>
        /// Battery source for the current mode. Demo mode gets a fresh one before each test and
        /// after each finish or abort; Poll compares it with the instance it captured to spot a
        /// switch.
        /// </summary>
        IBatterySource source;
        /// <summary>
        /// Null until the first StartTest. Each new test disposes the previous engine. After a
        /// finish the engine stays here, so its State and Run can still be read.
        /// </summary>
        TestEngine engine;

        /// <summary>
        /// The page on screen. Poll and OnEngineUpdated check it before touching cards, so late
        /// callbacks don't redraw a page the user has left.
        /// </summary>
        View view;
        TestRun shownRun;            // the run the results card belongs to
        /// <summary>
        /// Normally the analysis of shownRun. ShowCompare may overwrite it with a compared run's
        /// result, so OpenBatteryLink reads the design capacity from that run. The save actions
        /// read it together with shownRun.
        /// </summary>
        RunResult shownResult;
        /// <summary>
        /// Set by ShowCompare in the order it was called with; Swap calls ShowCompare again with
        /// the pair reversed.
        /// </summary>
        TestRun compareA, compareB;
        /// <summary>
        /// Keeps Poll from starting a second read while one is still running. Both the success and
        /// the error callbacks clear it.
        /// </summary>
        bool polling;
        string interruptedNote;      // an earlier run that was interrupted, shown on the home card
        /// <summary>
        /// Target of the home notice's "Open it" action. Set only when runs[0] was interrupted less
        /// than three days before the load.
        /// </summary>
        TestRun interruptedRun;

        // Header
        readonly FlatButton newTestButton, historyButton, demoButton;
        readonly Timer poll;

        // Home cards (built once)
        readonly NoticeCard notice;
        /// <summary>
        /// Built once in the constructor, refilled by FillHome and listed by GoHome in this display
        /// order.
        /// </summary>
        readonly StatCard chargeCard, healthCard, lastCard, durationCard;
        readonly ChoiceCard workloadChoice, lengthChoice;
        readonly ButtonsCard startCard;
        readonly ItemsCard checklist, tips, recent;
        readonly CtaCard guideCta;
        readonly ToolsCard tools;
        /// <summary>
        /// Replaced on every FillHome, because ClearActions drops the previous buttons. It is
        /// enabled only when Blocker finds nothing in the way.
        /// </summary>
        FlatButton startButton;
        /// <summary>
        /// Set when the user agrees to stop a running test while the window closes.
        /// OnEngineFinished still saves the run but then returns before drawing results on the
        /// closing window.
        /// </summary>
        bool closing;

        // No-battery page (built when needed)
        MessageCard noBatteryCard;
        /// <summary>
        /// Created on the first ShowNoBattery and reused after that; its items never change.
        /// </summary>
        ItemsCard aboutTest;

        // History page (built once)
        NoticeCard histNotice;
        ItemsCard histList;
        ButtonsCard histCompare;

        // Compare result page (built once, content replaced per pair)
        CompareCard compareCard;
        ChartCard cmpPct, cmpW;
        ButtonsCard cmpActions;

        // Running page (built once, content replaced on each refresh)
        NoticeCard runNotice;
        LiveCard live;
        WorkloadCard workCard;
        ChartCard livePct, liveW;

        // Result page (built once, content replaced per result)
        NoticeCard resNotice;
        ScoreCard ring;
        SummaryCard summary;
        ItemsCard verdict;
        ChartCard resPct, resW;
        KeyValueCard details;
        ButtonsCard actions;
        CtaCard resCta;
        ButtonsCard powerCta;

        /// <summary>
        /// The engine state the running page was last drawn for. OnEngineUpdated compares against
        /// it to rebuild the whole page, including the notice and the different button sets, only
        /// when the engine flips between running and paused.
        /// </summary>
        EngineState lastState;

        /// <summary>
        /// Builds the header buttons, every card and the poll timer, but reads no data; LoadData
        /// runs from OnShown.
        /// </summary>
        public MainWindow(Options options) : base(AppMark) {
            opt = options;
            demo = options.Demo;
            InitialSize = new Size(1240, 860);
            PrivacyText = "Reads the battery's charge, energy, power draw and voltage, the screen brightness, the power plan and CPU use from Windows while a test runs. Test results stay on this PC in your local app data folder until you delete them. Nothing is uploaded, and no serial numbers or user names are read. The workloads are drawn by the app itself, offline. Links open lanmelio.com in your browser.";

            newTestButton = AddHeaderButton("New test", "\uE768", ButtonKind.Secondary, "Set up a new test", delegate { GoHome(); });
            historyButton = AddHeaderButton("History", "\uE81C", ButtonKind.Secondary, "Earlier tests and comparisons", delegate { ShowHistory(); });
            // The label and glyph follow the starting mode; ToggleDemo relabels the same button
            // later instead of creating a new one.
            demoButton = AddHeaderButton(demo ? "Use my battery" : "Show demo", demo ? "\uE850" : "\uE768", ButtonKind.Secondary, "Switch between your battery and a simulated demo laptop", delegate { ToggleDemo(); });
            AddStandardButtons(SitePath);

            notice = new NoticeCard(T);
            chargeCard = new StatCard(T, "Charge now");
            healthCard = new StatCard(T, "Battery health");
            lastCard = new StatCard(T, "Last result");
            durationCard = new StatCard(T, "This test takes");

            workloadChoice = new ChoiceCard(T, "1. Choose a workload");
            workloadChoice.TitleNote = "simulated by the app, offline";
            workloadChoice.MinTileWidth = 200;
            // Tiles are added in WorkloadInfo.All order. Changed and ApplySettings map tile
            // indexes back through that same array, so the two orders must stay in step.
            foreach (Workload wl in WorkloadInfo.All) {
                ChoiceTile ti = workloadChoice.AddTile(WorkloadInfo.Glyph(wl), WorkloadInfo.Name(wl), WorkloadInfo.Detail(wl));
                // Only Heavy and Web get a badge; the tone is set for every tile but shows only
                // where a badge text exists.
                ti.Badge = wl == Workload.Heavy ? "Gets warm" : (wl == Workload.Web ? "Most popular" : null);
                ti.BadgeTone = wl == Workload.Heavy ? Tone.Warn : Tone.Info;
            }
            // Every tile click saves the settings at once and refills the home page through
            // SettingsChanged.
            workloadChoice.Changed = delegate(int i) { settings.Workload = WorkloadInfo.All[i]; SettingsChanged(); };

            lengthChoice = new ChoiceCard(T, "2. Choose how long");
            lengthChoice.MinTileWidth = 190;
            // Span values pair cards on a row: 7 here with 5 on the start card, the same total as
            // the 6 + 6 chart pairs on the other pages.
            lengthChoice.Span = 7;
            foreach (TestLength ln in LengthInfo.All) {
                lengthChoice.AddTile(LengthInfo.Glyph(ln), LengthInfo.Name(ln), LengthInfo.Detail(ln));
            }
            lengthChoice.Changed = delegate(int i) { settings.Length = LengthInfo.All[i]; SettingsChanged(); };
            // Option labels come from LengthInfo.StopLevels, for example a level of 10 becomes
            // "10%". Index 1 is preselected; ApplySettings falls back to that same index for an
            // unknown saved level.
            lengthChoice.SetOptions("Full rundown stops at", LengthInfo.StopLevels.Select(delegate(int v) { return v + "%"; }).ToArray(), 1);
            // Maps the chosen option index back through StopLevels, so the labels and the saved
            // values stay aligned.
            lengthChoice.OptionChanged = delegate(int i) { settings.StopLevel = LengthInfo.StopLevels[i]; SettingsChanged(); };

            startCard = new ButtonsCard(T, "3. Start");
            startCard.Span = 5;

            checklist = new ItemsCard(T, "Before you start");
            checklist.Span = 7;
            checklist.TitleNote = "checked live";
            tips = new ItemsCard(T, "For a fair result");
            tips.Span = 5;
            recent = new ItemsCard(T, "Your tests");
            recent.EmptyText = "No tests yet. Results appear here, and you can compare any two of them.";

            guideCta = new CtaCard(T);
            tools = new ToolsCard(T, this);

            // Test, result and compare cards are created here once; the view methods only refill
            // them.
            CreateTestCards();
            CreateHistoryCards();

            // Refreshes the home readings every 3 seconds. Only GoHome starts it, and only outside
            // the demo; every other view stops it.
            poll = new Timer();
            poll.Interval = 3000;
            poll.Tick += delegate { Poll(); };
        }

        // No dialogs or sounds during capture runs or in the background.
        static bool Quiet { get { return KitProgram.CaptureDir != null || KitProgram.Background; } }

        /// <summary>
        /// The data load waits until the window is on screen, so the busy card or the demo home has
        /// a visible window to draw into.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            LoadData(true);
        }

        /// <summary>
        /// F5 forces an immediate poll, but only on the home page; on other pages the key passes
        /// through to the base handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            if (keyData == Keys.F5 && view == View.Home) { Poll(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // Only a running or paused test needs handling; a finished or missing engine lets the
            // window close at once.
            if (engine != null && (engine.State == EngineState.Running || engine.State == EngineState.Paused)) {
                // An interactive, non-simulated run asks first. Answering No cancels the close and
                // leaves the test running.
                if (!Quiet && !engine.Simulated) {
                    DialogResult ans = MessageBox.Show(this, "A battery test is running. Stop it and keep the readings so far?", AppInfo.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (ans != DialogResult.Yes) { e.Cancel = true; return; }
                    closing = true;
                    // Finish keeps the readings so far and raises Finished; closing makes
                    // OnEngineFinished save the run without drawing results.
                    engine.Finish("Stopped when the app was closed", false);
                } else {
                    // Quiet or simulated runs are dropped without asking, and any checkpoint
                    // already written for them is deleted with the run.
                    engine.Abort();
                    store.Delete(engine.Run);
                }
            }
            // Stopped whatever the branch, so a queued poll can't start a read on a closing
            // window.
            poll.Stop();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing) {
            // The engine is disposed only if a test was ever started.
            if (disposing) { poll.Dispose(); if (engine != null) engine.Dispose(); }
            base.Dispose(disposing);
        }

        // -------------------------------------------------------------- data + flow

        void ToggleDemo() {
            // Switching is blocked during a test, because the engine reads from the current
            // source. LoadData(false) reloads without reapplying the startup Screen or AutoStart
            // options.
            if (TestActive) return;
            demo = !demo;
            Header.Relabel(demoButton, demo ? "Use my battery" : "Show demo");
            demoButton.Glyph = demo ? "\uE850" : "\uE768";
            // Relabel changes the button's width, so the header is laid out again before the data
            // reload.
            Header.LayoutButtons();
            LoadData(false);
        }

        /// <summary>
        /// Paused counts as active: a charger pause keeps the test alive, so navigation still goes
        /// to the running page.
        /// </summary>
        bool TestActive { get { return engine != null && (engine.State == EngineState.Running || engine.State == EngineState.Paused); } }

        /// <summary>
        /// The demo branch is synchronous and ends on a view at once. The real branch shows a busy
        /// card, reads the machine, battery, conditions, saved runs and settings through RunAsync,
        /// and picks the view in the completion callback.
        /// </summary>
        void LoadData(bool first) {
            // Any poll in flight is ignored afterwards, because its callback compares source, and
            // source is replaced below.
            poll.Stop();
            interruptedNote = null;
            interruptedRun = null;

            if (demo) {
                // A store built without a data folder and seeded with the demo history, so demo
                // tests never mix with the user's saved runs.
                store = new RunStore(null, true);
                store.Seed(Demo.History());
                runs = store.LoadAll();
                settings = store.LoadSettings();
                machine = Demo.Machine();
                cond = Demo.Conditions();
                source = Demo.LiveBattery();
                // Stamped with the wall clock even in the demo; later reads during a test use the
                // engine's clock instead.
                batt = source.Read(DateTime.Now);
                ApplySettings();
                // In the demo the Screen option wins over AutoStart; the real branch below checks
                // AutoStart first.
                if (first && opt.Screen != null) { OpenScreen(opt.Screen); return; }
                if (first && opt.AutoStart) { GoHome(); StartTest(); return; }
                GoHome();
                return;
            }

            store = new RunStore(opt.DataDir, false);
            // Captured locally so the completion callbacks can tell whether this load is still the
            // current one.
            RunStore st = store;
            // With --fake-battery a SimBattery stands in for the real one, and the rest of the
            // flow treats it like real hardware.
            IBatterySource src = opt.FakeBattery ? (IBatterySource)FakeSource() : new RealBattery();
            source = src;
            SetSubtitle("Checking your battery…");
            ShowBusy("Checking your battery", "Charge, capacity, power draw and the conditions for a fair test.");
            RunAsync(
                delegate {
                    // The work delegate reads only locals (src, st) and returns everything in a
                    // Loaded, so the window's fields are assigned only in the completion callback.
                    Loaded l = new Loaded();
                    l.Machine = MachineInfo.Collect();
                    l.Battery = src.Read(DateTime.Now);
                    l.Conditions = SystemProbe.Read(l.Machine.OsBuild);
                    l.Runs = st.LoadAll();
                    l.Settings = st.LoadSettings();
                    return l;
                },
                delegate(Loaded l) {
                    // A switch to the demo, or another load, while this one ran replaced the store.
                    if (store != st) return;
                    // Everything is assigned before the view is chosen, because GoHome,
                    // ShowNoBattery and StartTest all read these fields.
                    machine = l.Machine;
                    batt = l.Battery;
                    cond = l.Conditions;
                    // A simulated battery with no readable brightness gets 50%, so the checklist
                    // and the run conditions have a value to show.
                    if (opt.FakeBattery) cond.Brightness = cond.Brightness ?? 50;
                    runs = l.Runs;
                    settings = l.Settings;
                    ApplySettings();
                    // A run that was still running is interrupted when its process is gone. Settle it.
                    foreach (TestRun r in runs.Where(delegate(TestRun x) { return x.Interrupted; }).ToList()) {
                        // Every interrupted run is cleared and saved again, but only the newest
                        // run overall (runs[0]) can produce the home notice. For example, an
                        // interrupted runs[0] that ended 2 days ago gets the notice; one from 4
                        // days ago is only cleared.
                        if (interruptedRun == null && runs.Count > 0 && runs[0] == r) {
                            // newest interrupted test: note it on the home card.
                            if ((DateTime.Now - r.Ended).TotalDays < 3) {
                                interruptedRun = r;
                                // A null EndReason becomes empty text, and its "Interrupted at"
                                // prefix is reworded to read naturally inside the sentence.
                                interruptedNote = "Your last test (" + r.Title.ToLowerInvariant() + ") didn't finish: " +
                                    (r.EndReason ?? "").Replace("Interrupted at", "it stopped at") + ". The readings up to then are kept, and the result is projected from them.";
                            }
                        }
                        // Cleared and saved so the same run isn't reported as interrupted again on
                        // the next start.
                        r.Interrupted = false;
                        store.Save(r, false);
                    }
                    // Interrupted runs are settled before this check, so they are cleared even on
                    // a machine that now reports no battery.
                    if (!batt.Found) { ShowNoBattery(); return; }
                    if (first && opt.AutoStart) { GoHome(); StartTest(); return; }
                    if (first && opt.Screen != null) { OpenScreen(opt.Screen); return; }
                    GoHome();
                },
                delegate(Exception ex) {
                    if (store != st) return;
                    // Try again reloads with first set to false, so startup options are not
                    // reapplied after an error.
                    ShowMessage(Tone.Bad, "Could not read the battery", ex.Message).AddAction("Try again", ButtonKind.Primary, "\uE72C", delegate { LoadData(false); });
                    Relayout();
                });
        }

        /// <summary>
        /// The start level comes from opt.SimStart, and the battery saver threshold defaults to 20
        /// unless opt.SimSaverAt is given.
        /// </summary>
        SimBattery FakeSource() {
            SimBattery s = new SimBattery(50, 41.5, opt.SimStart, 7);
            s.SaverAt = opt.SimSaverAt ?? 20;
            return s;
        }

        /// <summary>
        /// A simulated source gets a SimClock that starts now and runs at opt.SimSpeed, so a
        /// rundown plays out faster than real time; a real battery gets the real clock.
        /// </summary>
        IClock NewClock() {
            return source != null && source.Simulated ? (IClock)new SimClock(DateTime.Now, opt.SimSpeed) : new RealClock();
        }

        /// <summary>
        /// The command-line overrides replace the loaded values but are not saved here; they reach
        /// disk only when SettingsChanged or StartTest saves the settings.
        /// </summary>
        void ApplySettings() {
            if (opt.Workload != null) settings.Workload = opt.Workload.Value;
            if (opt.Length != null) settings.Length = opt.Length.Value;
            if (opt.StopLevel != null) settings.StopLevel = opt.StopLevel.Value;
            workloadChoice.Selected = Array.IndexOf(WorkloadInfo.All, settings.Workload);
            lengthChoice.Selected = Array.IndexOf(LengthInfo.All, settings.Length);
            int si = Array.IndexOf(LengthInfo.StopLevels, settings.StopLevel);
            // A saved stop level that is not in StopLevels is reset to the default and the option
            // falls back to index 1, the index the constructor preselects.
            if (si < 0) { settings.StopLevel = LengthInfo.DefaultStop; si = 1; }
            lengthChoice.SetOption(si);
            // The stop-level choice only matters for a full rundown, so it is hidden for the other
            // lengths.
            lengthChoice.OptionsVisible = settings.Length == TestLength.Full;
        }

        /// <summary>
        /// Opens a named screen at startup. An unknown or null name opens the home page.
        /// </summary>
        void OpenScreen(string name) {
            switch ((name ?? "").ToLowerInvariant()) {
                case "running":
                case "paused":
                    GoHome(); StartTest();
                    // Jump the simulated battery ahead, and draw the workload canvas already in motion.
                    if (engine != null && engine.Simulated) {
                        // Jumps the simulated battery ahead by opt.FastForward, or by a built-in
                        // amount when the option is not set, and primes the canvas so the running
                        // page already shows motion.
                        engine.FastForward(opt.FastForward > 0 ? opt.FastForward : 74);
                        workCard.Canvas.Prime(120);
                        // name is non-null here because the switch matched it. "paused" also plugs
                        // in the simulated charger, so the engine enters its paused state.
                        if (name.ToLowerInvariant() == "paused") engine.SimulateCharger();
                    }
                    Ready(View.Running);
                    break;
                case "results":
                    if (runs.Count == 0) { GoHome(); break; }
                    // A negative RunIndex picks the last entry, the oldest run, and a large one is
                    // clamped. For example, RunIndex 9 with 3 runs opens runs[2].
                    ShowResults(runs[opt.RunIndex >= 0 ? Math.Min(opt.RunIndex, runs.Count - 1) : runs.Count - 1]);
                    break;
                case "history": ShowHistory(); break;
                case "compare":
                    // The oldest run goes first and the newest second, the same order the history
                    // page uses for "Oldest vs newest".
                    if (runs.Count >= 2) ShowCompare(runs[runs.Count - 1], runs[0]); else GoHome();
                    break;
                case "nobattery": ShowNoBattery(); break;
                default: GoHome(); break;
            }
        }

        /// <summary>
        /// Does something only in capture mode. It signals ContentReady once the requested view is
        /// shown: "paused" counts as the running view, AutoStart without a Screen waits for
        /// results, and the no-battery page always signals because it can replace any requested
        /// screen.
        /// </summary>
        void Ready(View v) {
            if (KitProgram.CaptureDir == null) return;
            string want = (opt.Screen ?? (opt.AutoStart ? "results" : "home")).ToLowerInvariant();
            if (want == "paused") want = "running";
            if (v.ToString().ToLowerInvariant() == want || v == View.NoBattery) ContentReady();
        }

        /// <summary>
        /// Called by each choice handler. The settings are saved at once, and the whole home page
        /// is refilled because the estimate, blocker, start text and checklist all depend on them.
        /// </summary>
        void SettingsChanged() {
            lengthChoice.OptionsVisible = settings.Length == TestLength.Full;
            store.SaveSettings(settings);
            FillHome();
            Relayout();
        }

        void Poll() {
            // Polls only on the home page of a real machine, with no read already running and no
            // test active.
            if (view != View.Home || demo || polling || TestActive) return;
            polling = true;
            // The source, OS build and fake flag are copied into locals, so the work delegate
            // never reads the window's fields.
            IBatterySource src = source;
            int build = machine != null ? machine.OsBuild : 0;
            bool fake = opt.FakeBattery;
            RunAsync(
                delegate { return new Loaded { Battery = src.Read(DateTime.Now), Conditions = SystemProbe.Read(build) }; },
                delegate(Loaded l) {
                    // Cleared before the staleness check, so a dropped reading doesn't block the
                    // next poll.
                    polling = false;
                    // The view may have changed, a test may have started, or the demo switch may have
                    // replaced the battery, while the read ran. If so, the reading is dropped.
                    if (view != View.Home || TestActive || source != src) return;
                    batt = l.Battery;
                    cond = l.Conditions;
                    if (fake) cond.Brightness = cond.Brightness ?? 50;
                    // A battery that disappears between polls switches to the no-battery page,
                    // which also stops the timer.
                    if (!batt.Found) { ShowNoBattery(); return; }
                    FillHome();
                    Relayout();
                },
                delegate(Exception ex) { polling = false; KitProgram.LogError(ex); },
                true);
        }

        /// <summary>
        /// A running or paused test always redirects to its page, and a missing battery redirects
        /// to the no-battery page, so the home cards are only drawn with a valid reading.
        /// </summary>
        void GoHome() {
            if (TestActive) { ShowRunning(); return; }
            if (batt == null || !batt.Found) { ShowNoBattery(); return; }
            view = View.Home;
            SetHeaderState();
            SetSubtitle((machine != null ? machine.DisplayName : "This PC") + (demo ? " · demo" : ""));
            // Refills every home card. The notice follows a fixed priority: demo, then the
            // interrupted-run note, then fake-battery test mode, otherwise an empty neutral
            // notice. GoHome adds the notice only when it has content.
            FillHome();
            List<CardBase> cards = new List<CardBase>();
            if (notice.HasContent) cards.Add(notice);
            cards.AddRange(new CardBase[] { chargeCard, healthCard, lastCard, durationCard, workloadChoice, lengthChoice, startCard, checklist, tips, recent, guideCta, tools });
            ShowCards(cards.ToArray());
            // The timer is never started in the demo, since the demo battery only changes during a
            // test.
            if (!demo) poll.Start();
            Ready(View.Home);
        }

        /// <summary>
        /// New test stays enabled during a test because GoHome redirects to the running page;
        /// History and the demo switch are disabled until the test ends.
        /// </summary>
        void SetHeaderState() {
            bool active = TestActive;
            newTestButton.Enabled = true;
            historyButton.Enabled = !active;
            demoButton.Enabled = !active;
        }

        /// <summary>
        /// Checks run in order and the first failure wins, with its tone in the out parameter; null
        /// means a test can start. For example, a laptop on the charger at 95% gets "Unplug the
        /// charger to start" even though the charge is fine.
        /// </summary>
        string Blocker(out Tone tone) {
            tone = Tone.Good;
            if (batt == null || !batt.Found) { tone = Tone.Bad; return "No battery found"; }
            if (batt.OnAc == true) { tone = Tone.Warn; return "Unplug the charger to start"; }
            if (batt.Percent == null) { tone = Tone.Bad; return "Windows doesn't report the battery charge"; }
            // The minimum start charge depends on both the length and the stop level, so changing
            // either can unblock or block the start button.
            int min = LengthInfo.MinStart(settings.Length, settings.StopLevel);
            if (batt.Percent.Value < min) { tone = Tone.Warn; return "Charge to at least " + min + "% for a " + LengthInfo.Name(settings.Length).ToLowerInvariant(); }
            return null;
        }

        // ---------------- Home

        void FillHome() {
            // Note card
            if (demo) notice.Set(Tone.Info, "Demo — a simulated HP EliteBook 840 G5 with three earlier tests. Start a demo test to watch a rundown 60× faster. Nothing here is from your PC.",
                "Use my battery", delegate { ToggleDemo(); });
            else if (interruptedNote != null) notice.Set(Tone.Warn, interruptedNote, "Open it", delegate { if (interruptedRun != null) ShowResults(interruptedRun); });
            else if (opt.FakeBattery) notice.Set(Tone.Info, "Test mode: a simulated battery (--fake-battery). Results are saved like real ones.", null, null);
            else notice.Set(Tone.Neutral, null, null, null);

            // Stat cards
            chargeCard.Set(batt.Percent == null ? null : Math.Round(batt.Percent.Value).ToString("0", Inv), "%",
                (batt.OnAc == true ? (batt.Charging ? "Charging" : "Plugged in") : "On battery") + (batt.Packs > 1 ? " · " + batt.Packs + " batteries" : ""),
                batt.OnAc == true ? Tone.Warn : Tone.None);
            // Null when Windows reports no charge, which hides the fill instead of drawing it as
            // empty.
            chargeCard.Fraction = batt.Percent == null ? (double?)null : batt.Percent.Value / 100.0;

            double? health = batt.HealthPercent;
            if (health != null) {
                // Health bands: 80% or more is good, 65% up to 80% is a warning, below 65% is bad.
                // The same bands color the health metric on the results page.
                Tone t = health.Value >= 80 ? Tone.Good : health.Value >= 65 ? Tone.Warn : Tone.Bad;
                // The health branch dereferences FullMWh and DesignMWh, so it relies on
                // HealthPercent being set only when both are reported.
                healthCard.Set(Math.Round(health.Value).ToString("0", Inv), "%", Analyzer.Wh(batt.FullMWh.Value / 1000.0) + " of " + Analyzer.Wh(batt.DesignMWh.Value / 1000.0) + " when new", t);
                // Capped at 1, because a battery can report a full charge above its design
                // capacity.
                healthCard.Fraction = Math.Min(1, health.Value / 100.0);
            } else {
                healthCard.Set(null, null, batt.RelativeOnly ? "This battery reports no Wh values" : "Not reported by this battery", Tone.Neutral);
                healthCard.Fraction = null;
            }

            // The first entry is the newest test, because runs is kept newest first.
            TestRun last = runs.FirstOrDefault();
            if (last != null) {
                RunResult lr = Analyzer.Analyze(last);
                lastCard.Set(lr.T100 == null ? "—" : Analyzer.Hm(lr.T100.Value), null, WorkloadInfo.Name(last.Workload) + " · " + When(last.Started), lr.Tone == Tone.None ? Tone.Neutral : lr.Tone);
            } else lastCard.Set(null, null, "No tests yet", Tone.Neutral);

            // Both texts come from the same inputs: a past test of the chosen workload when there
            // is one, otherwise the workload's typical draw range.
            durationCard.Set(EstimateText(), null, EstimateCaption(), Tone.Neutral);

            Tone btone;
            string blocker = Blocker(out btone);
            // Actions are rebuilt on every refill, because the Check again button appears only on
            // the charger and startButton is recreated.
            startCard.ClearActions();
            startCard.SetStatus(blocker == null ? Tone.Good : btone, blocker ?? "Ready to start");
            // A quick test ends on a drop or a time limit; the other lengths end at the level from
            // LengthInfo.EndLevel.
            string end = settings.Length == TestLength.Quick ? "a 10% drop or 20 minutes" : "the battery reaches " + LengthInfo.EndLevel(settings.Length, settings.StopLevel) + "%";
            startCard.SetText(WorkloadInfo.Name(settings.Workload) + " until " + end + ". The screen and PC stay awake, and you can stop at any time" + (demo ? ". The demo runs 60× faster on a simulated battery." : "; leave the laptop alone while it runs."));
            startButton = startCard.AddAction(demo ? "Start demo test" : "Start test", ButtonKind.Primary, "\uE768", delegate { StartTest(); });
            startButton.Enabled = blocker == null;
            // Only a real machine on the charger gets a manual Check again button, which polls at
            // once instead of waiting for the timer.
            if (batt.OnAc == true && !demo) startCard.AddAction("Check again", ButtonKind.Secondary, "\uE72C", delegate { Poll(); });

            FillChecklist();
            FillTips();
            FillRecent();
            SetGuideCta();
        }

        /// <summary>
        /// The home and history pages share guideCta with the no-battery page, which sets different
        /// texts and actions; this restores the guide version each time.
        /// </summary>
        void SetGuideCta() {
            guideCta.Set("How long should a laptop battery last?", "Typical runtimes, what drains a battery, and when a replacement makes sense, in our battery life guide.", "Battery life guide", "Battery Analyzer");
            guideCta.PrimaryAction = delegate {
                Links.Open(this, SiteLinks.Go("guide", SiteLinks.P("topic", "battery-life-test")));
            };
            guideCta.SecondaryAction = delegate { Links.Open(this, AppInfo.SiteUrl("/battery-analyzer")); };
        }

        /// <summary>
        /// Null when the full-charge energy is missing or zero, which makes EstimateText return no
        /// estimate instead of dividing by an unknown capacity.
        /// </summary>
        double? FullWh { get { return batt != null && batt.FullMWh != null && batt.FullMWh.Value > 0 ? batt.FullMWh.Value / 1000.0 : (double?)null; } }

        /// <summary>
        /// Finds the newest run of the same workload and the same kind (demo runs only in demo
        /// mode, real runs otherwise), so demo results never feed a real estimate, and returns its
        /// average draw.
        /// </summary>
        double? PastDraw(out TestRun from) {
            from = runs.FirstOrDefault(delegate(TestRun r) { return r.Workload == settings.Workload && r.Simulated == demo; });
            return from == null ? (double?)null : Analyzer.Analyze(from).AvgW;
        }

        /// <summary>
        /// Estimated from the energy between the current charge and the end level. For example, at
        /// 90% with an end level of 10 and 50 Wh full, 40 Wh remain to be used; a past draw of 8 W
        /// gives about 5 h, while a typical range of 5 to 10 W gives "4–8 h".
        /// </summary>
        string EstimateText() {
            if (settings.Length == TestLength.Quick) return "≤ 20 min";
            double? full = FullWh;
            double start = batt.Percent ?? 100, end = LengthInfo.EndLevel(settings.Length, settings.StopLevel);
            // No estimate when the capacity is unknown or the charge is already at or below the
            // end level.
            if (full == null || start <= end) return null;
            double wh = (start - end) / 100.0 * full.Value;
            TestRun from;
            double? past = PastDraw(out from);
            if (past != null && past.Value > 0) return "≈ " + Analyzer.Hm(wh / past.Value);
            // The high draw gives the short end of the range and the low draw the long end, so the
            // range runs from shortest to longest.
            double low = WorkloadInfo.TypicalLow(settings.Workload), high = WorkloadInfo.TypicalHigh(settings.Workload);
            return HoursRange(wh / high, wh / low);
        }

        /// <summary>
        /// Mirrors the branches of EstimateText, so the caption always says where the number came
        /// from.
        /// </summary>
        string EstimateCaption() {
            if (settings.Length == TestLength.Quick) return "Then the full runtime is projected";
            if (FullWh == null) return "Depends on the battery and the workload";
            TestRun from;
            double? past = PastDraw(out from);
            if (past != null) return "From your last " + WorkloadInfo.Lower(settings.Workload) + " test (" + Analyzer.W(past.Value) + ")";
            return "At a typical draw for " + WorkloadInfo.Lower(settings.Workload);
        }

        /// <summary>
        /// Both values are hours. Under one hour both ends switch to minutes: 0.5 and 0.8 give
        /// "30–48 min". Otherwise values under 10 keep one decimal and larger ones none: 2.5 and 12
        /// give "2.5–12 h".
        /// </summary>
        static string HoursRange(double a, double b) {
            if (b < 1) return Math.Round(a * 60) + "–" + Math.Round(b * 60) + " min";
            return a.ToString(a < 10 ? "0.#" : "0", Inv) + "–" + b.ToString(b < 10 ? "0.#" : "0", Inv) + " h";
        }

        void FillChecklist() {
            List<Item> items = new List<Item>();
            Item i;
            // Charger
            i = batt.OnAc == true ? new Item(Tone.Bad, "Charger connected", "Unplug it: the test measures the battery, so it only runs on battery power.")
                                  : new Item(Tone.Good, "On battery", "The charger is unplugged.");
            // The charger row always appears, and is bad when plugged in, because Blocker refuses
            // to start on the charger.
            i.Value = batt.OnAc == true ? "plugged in" : "unplugged";
            items.Add(i);
            // Charge
            double charge = batt.Percent ?? 0;
            // Missing charge counts as 0%, so it lands in the "Charge first" band.
            int min = LengthInfo.MinStart(settings.Length, settings.StopLevel);
            int ideal = settings.Length == TestLength.Quick ? 30 : 90;
            // Three bands: at or above the ideal (30% for a quick test, 90% otherwise) is good,
            // between MinStart and the ideal is a warning, below MinStart is bad. The bad band
            // matches the start button's blocker.
            if (charge >= ideal) i = new Item(Tone.Good, "Charged enough", settings.Length == TestLength.Quick ? "A quick test works from 30%." : "90% or more: a long, steady stretch to measure.");
            else if (charge >= min) i = new Item(Tone.Warn, "Charge is lower than ideal", "A " + LengthInfo.Name(settings.Length).ToLowerInvariant() + " can start now, but charging to 90% or more first gives a firmer result.");
            else i = new Item(Tone.Bad, "Charge first", "A " + LengthInfo.Name(settings.Length).ToLowerInvariant() + " needs at least " + min + "%. A quick test works from 30%.");
            // Shows the charge rounded to a whole percent, including the 0% used when no charge
            // was reported.
            i.Value = Math.Round(charge).ToString("0", Inv) + "%";
            items.Add(i);
            // Brightness — must stay fixed, and be read-only here.
            if (cond != null && cond.Brightness != null) {
                // Brightness is only reported here, never set; the item links to the display
                // settings page in both branches.
                i = new Item(Tone.Info, "Screen brightness " + cond.Brightness.Value + "%", "Keep it the same for the whole test and for tests you compare; around 50% is a common choice. Turn off automatic brightness so it can't change on its own. The app never changes it.");
                i.Glyph = "\uE7F4";
            } else {
                i = new Item(Tone.Neutral, "Brightness not readable", "Windows doesn't report the brightness of this screen (common with external monitors). Set a fixed level by hand before you start.");
            }
            // Added after the if/else, so the settings link is attached whether or not the
            // brightness could be read.
            i.WithAction("Display settings", "\uE713", delegate { OpenSettings("ms-settings:display"); }).ActionKind = ButtonKind.Link;
            items.Add(i);
            // Power plan / mode — record for fair comparisons.
            string plan = cond == null ? null : Exporter.Join(" plan · ", cond.PlanName, null);
            // The plan and the mode are each added only when readable; when the join gives null
            // the row reads "not readable".
            string mode = cond == null ? null : cond.ModeName;
            i = new Item(Tone.Info, "Power: " + (Exporter.Join(" · ", plan != null ? plan + " plan" : null, mode != null ? mode + " mode" : null) ?? "not readable"),
                "Use the same power mode for tests you compare. Best power efficiency gives the longest runtime; Best performance the shortest.");
            i.Glyph = "\uE945";
            i.WithAction("Power settings", "\uE713", delegate { OpenSettings("ms-settings:powersleep"); }).ActionKind = ButtonKind.Link;
            items.Add(i);
            // Battery saver.
            if (batt.BatterySaver) {
                // A saver already on at the start gets its own warning instead of the threshold
                // check below.
                i = new Item(Tone.Warn, "Battery saver is on", "It dims the screen and limits background work, so the result will be longer than in normal use. Keep it the same for tests you compare.");
                i.WithAction("Battery saver", "\uE713", delegate { OpenSettings("ms-settings:batterysaver"); }).ActionKind = ButtonKind.Link;
                items.Add(i);
            } else if (cond != null && cond.SaverThreshold != null) {
                int lvl = cond.SaverThreshold.Value;
                // A quick test gets 0 here, so its threshold row is always the good one. For the
                // other lengths the threshold is compared with the end level.
                int stopAt = settings.Length == TestLength.Quick ? 0 : LengthInfo.EndLevel(settings.Length, settings.StopLevel);
                // For example, a threshold of 20 with an end level of 10 warns that the test ends
                // at 20%; a threshold of 5 is fine; a threshold of 0 means the saver never turns
                // on by itself.
                if (lvl > 0 && lvl > stopAt && stopAt > 0) {
                    i = new Item(Tone.Warn, "Battery saver turns on at " + lvl + "%", "It dims the screen and limits background work, so the test ends there instead of at " + stopAt + "%. To go lower, set battery saver to a lower level in Settings, or pick a stop level of " + lvl + "%.");
                    i.WithAction("Battery saver", "\uE713", delegate { OpenSettings("ms-settings:batterysaver"); }).ActionKind = ButtonKind.Link;
                } else {
                    i = new Item(Tone.Good, lvl == 0 ? "Battery saver won't turn on by itself" : "Battery saver turns on at " + lvl + "%", "It won't interfere: the test ends first.");
                }
                items.Add(i);
            }
            // Heat — Heavy only.
            if (settings.Workload == Workload.Heavy) items.Add(new Item(Tone.Warn, "Heavy load heats the laptop", "Keep the vents free and the laptop on a hard surface. The fans will be loud. You can stop at any time.") { Glyph = "\uE9CA" });
            // Always-true note.
            i = new Item(Tone.Info, "The app keeps the PC and screen awake", "During the test it asks Windows not to sleep or turn the screen off, and lets go when the test ends. No settings are changed.");
            // This row always appears, whatever the workload or battery state.
            i.Glyph = "\uE916";
            items.Add(i);
            checklist.SetItems(items);
        }

        void FillTips() {
            tips.SetItems(new List<Item> {
                new Item(Tone.Info, "Wi-Fi on and connected", "Like normal use. Turning it off makes the result look better than real life.") { Glyph = "\uE701" },
                new Item(Tone.Info, "Close other apps", "Pause big downloads, cloud sync and updates, so only the test's workload runs.") { Glyph = "\uE9E9" },
                new Item(Tone.Info, "Lid open, hands off", "Keep the lid open and don't use the laptop during the test. The window can stay in front.") { Glyph = "\uE7F8" },
                new Item(Tone.Info, "Same setup for comparisons", "Same brightness, power mode and workload for every test you want to compare, for example before and after a new battery.") { Glyph = "\uE9D9" }
            });
        }

        void FillRecent() {
            List<Item> items = new List<Item>();
            // Shows the four newest tests, and adds a link to the history page only when there are
            // more.
            foreach (TestRun r in runs.Take(4)) items.Add(RunItem(r));
            if (runs.Count > 4) {
                Item more = new Item(Tone.Info, "All " + runs.Count + " tests", "Open the history to compare any two tests or delete old ones.");
                more.Glyph = "\uE81C";
                more.WithAction("History", "\uE81C", delegate { ShowHistory(); });
                items.Add(more);
            }
            recent.SetItems(items);
            // The title note disappears on an empty list, where EmptyText takes over.
            recent.TitleNote = runs.Count > 0 ? runs.Count + (runs.Count == 1 ? " test" : " tests") : null;
        }

        /// <summary>
        /// Builds one list row for a run. Both the home page and the history page use it, so their
        /// rows look the same.
        /// </summary>
        Item RunItem(TestRun r) {
            RunResult res = Analyzer.Analyze(r);
            // Tone.None is shown as neutral so every row has a colored marker.
            Item it = new Item(res.Tone == Tone.None ? Tone.Neutral : res.Tone,
                (string.IsNullOrEmpty(r.Label) ? "" : r.Label + " — ") + r.Title,
                null);
            it.Glyph = WorkloadInfo.Glyph(r.Workload);
            it.Value = res.T100 == null ? "—" : Analyzer.Hm(res.T100.Value);
            // Packs the start and end charge, the measured time, the average draw and health into
            // one line; the draw and health parts are left out when unreported.
            it.Detail = When(r.Started) + " · " + Analyzer.Pct(res.StartPct) + " → " + Analyzer.Pct(res.EndPct) + " in " + Analyzer.Hm(res.Hours) +
                (res.AvgW != null ? " · " + Analyzer.W(res.AvgW.Value) + " average" : "") +
                (res.Health != null ? " · health " + Analyzer.Pct(res.Health.Value) : "");
            // The verdict chip appears only when the run had enough readings for a verdict.
            if (res.Enough) it.Chip(res.VerdictWord + (res.ShareOfNew != null ? " · " + Analyzer.Pct(res.ShareOfNew.Value) + " of new" : ""), res.Tone);
            if (r.Length == TestLength.Quick) it.Chip("Projected", Tone.Neutral);
            if (!r.Completed && r.EndReason != null) it.Chip("Ended early", Tone.Neutral);
            // Marks simulated runs, such as --fake-battery runs, when they appear among the real
            // tests; in demo mode every run is simulated, so the chip would say nothing.
            if (r.Simulated && !demo) it.Chip("Simulated", Tone.Neutral);
            // A local copy for the Open action, so each row opens its own run.
            TestRun captured = r;
            it.WithAction("Open", "\uE9F9", delegate { ShowResults(captured); });
            return it;
        }

        // Control-panel links are bare ms-settings URIs; hand them to Explorer like a page link.
        void OpenSettings(string uri) {
            // Skipped in quiet mode. With UseShellExecute the ms-settings URI is opened by the
            // shell like a document; start failures are logged, not shown.
            if (Quiet) return;
            try {
                ProcessStartInfo psi = new ProcessStartInfo(uri);
                psi.UseShellExecute = true;
                // The Process handle is released at once, because the window doesn't track the
                // settings app.
                using (Process.Start(psi)) { }
            } catch (System.ComponentModel.Win32Exception ex) {
                KitProgram.LogError(ex);
            } catch (InvalidOperationException ex) {
                KitProgram.LogError(ex);
            }
        }

        /// <summary>
        /// Stops polling, because nothing on this page can change until the user switches to the
        /// demo or restarts.
        /// </summary>
        void ShowNoBattery() {
            poll.Stop();
            view = View.NoBattery;
            SetHeaderState();
            // History stays reachable when saved runs exist, for example after running tests on a
            // laptop that no longer reports its battery.
            historyButton.Enabled = runs.Count > 0;
            SetSubtitle((machine == null ? "This PC" : machine.DisplayName) + " · no battery");

            if (noBatteryCard == null) noBatteryCard = new MessageCard(T);
            // A virtual machine gets its own explanation; any other battery-less PC is treated as
            // a desktop.
            string why = machine != null && machine.IsVirtualMachine
                ? "This looks like a virtual machine, which has no battery for Windows to read."
                : "Windows reports no laptop battery on this PC, which is normal for a desktop: it runs on mains power, so there is nothing to run down.";
            noBatteryCard.Set(Tone.Info, "No battery to test on this PC", why + " Show demo to watch a full battery life test on a simulated laptop, 60× faster, with three sample results to open and compare.", false);

            if (aboutTest == null) {
                aboutTest = new ItemsCard(T, "What the test does on a laptop");
                aboutTest.SetItems(new List<Item> {
                    new Item(Tone.Info, "Runs a workload you choose", "Reading, web browsing, video, office work or heavy load. Each one is simulated by the app itself, offline, the same way every time.") { Glyph = "\uE768" },
                    new Item(Tone.Info, "Measures the real rundown", "Every 10 seconds it records the battery %, the energy left, the power draw and the voltage that the battery reports to Windows.") { Glyph = "\uE9D2" },
                    new Item(Tone.Info, "Projects the full runtime", "How long the laptop lasts from 100% for that workload, and how long it lasted when the battery was new.") { Glyph = "\uE916" },
                    new Item(Tone.Info, "Compares tests", "Before and after a new battery or a settings change, with a result card you can save and share.") { Glyph = "\uE9D9" }
                });
            }
            // guideCta is shown here with the texts set just below; ShowCards runs first and
            // Relayout afterwards picks up the new texts and actions.
            ShowCards(noBatteryCard, aboutTest, guideCta, tools);
            noBatteryCard.AddAction("Show demo", ButtonKind.Primary, "\uE768", delegate { ToggleDemo(); });
            noBatteryCard.AddAction("Battery life guide", ButtonKind.Secondary, "\uE774", delegate {
                Links.Open(this, SiteLinks.Go("guide", SiteLinks.P("topic", "battery-life-test")));
            });
            guideCta.Set("Testing a laptop instead?", "Install this app on the laptop and run a test there. Battery Analyzer shows a laptop battery's wear and charge cycles in seconds.", "Battery Analyzer", "Battery life guide");
            guideCta.PrimaryAction = delegate { Links.Open(this, AppInfo.SiteUrl("/battery-analyzer")); };
            guideCta.SecondaryAction = delegate { Links.Open(this, SiteLinks.Go("guide", SiteLinks.P("topic", "battery-life-test"))); };
            Relayout();
            // Always signals in capture mode, since this page can replace whatever screen was
            // asked for.
            Ready(View.NoBattery);
        }

        /// <summary>
        /// Today and yesterday get words plus the time; other dates this year show month, day and
        /// time; older dates show month, day and year without the time.
        /// </summary>
        static string When(DateTime t) {
            DateTime now = DateTime.Now;
            if (t.Date == now.Date) return "today " + t.ToString("HH:mm", Inv);
            if (t.Date == now.Date.AddDays(-1)) return "yesterday " + t.ToString("HH:mm", Inv);
            return t.ToString(t.Year == now.Year ? "MMM d, HH:mm" : "MMM d yyyy", Inv);
        }

        // ---------------- History

        void CreateHistoryCards() {
            // Cards for the history and compare pages, built once and refilled each time those
            // pages open.
            histNotice = new NoticeCard(T);
            histList = new ItemsCard(T, "All tests");
            histList.EmptyText = "No tests yet.";
            histCompare = new ButtonsCard(T, "Compare two tests");
            compareCard = new CompareCard(T, "Side by side");
            // The percent chart is fixed to 0–100 so two overlaid runs share one scale; the power
            // chart is pinned at zero only.
            cmpPct = new ChartCard(T, "Battery % over time") { YUnit = "%", YMin = 0, YMax = 100 };
            cmpW = new ChartCard(T, "Power draw over time") { YUnit = " W", YMin = 0 };
            cmpActions = new ButtonsCard(T, "More");
        }

        void ShowHistory() {
            // A running or paused test always takes precedence over history.
            if (TestActive) { ShowRunning(); return; }
            poll.Stop();
            view = View.History;
            SetHeaderState();
            SetSubtitle((machine != null ? machine.DisplayName : "This PC") + " · " + runs.Count + (runs.Count == 1 ? " test" : " tests") + (demo ? " · demo" : ""));

            if (demo) histNotice.Set(Tone.Info, "Demo history: an old, worn battery and the same laptop after a battery swap. Open a test, or compare the oldest and newest.", "Use my battery", delegate { ToggleDemo(); });
            else histNotice.Set(Tone.Info, "Tests are saved on this PC in your local app data folder. Nothing is uploaded.", null, null);

            // Every saved run is listed, newest first, through the same RunItem rows as the home
            // page.
            histList.SetItems(runs.Select(delegate(TestRun r) { return RunItem(r); }).ToList());
            histList.TitleNote = runs.Count + (runs.Count == 1 ? " test" : " tests");

            histCompare.ClearActions();
            histCompare.SetText("See runtime, power draw and health side by side — for example before and after a new battery, a BIOS update or a power-mode change. For a fair comparison use the same workload and test length. To pick any two, open a test and use Compare with.");
            // Suggests comparisons from the newest run. For example, with [Web (newest), Video,
            // Web (older)], the primary action compares the two Web runs, and "Oldest vs newest"
            // is added because there are more than two runs.
            if (runs.Count >= 2) {
                // Newest run first; compare it against the newest earlier run of the same workload.
                TestRun newest = runs[0];
                TestRun previous = runs[1];
                TestRun oldest = runs[runs.Count - 1];
                // The newest earlier run with the same workload, so the primary suggestion is
                // like-for-like whenever possible.
                TestRun sameKind = runs.Skip(1).FirstOrDefault(delegate(TestRun r) { return r.Workload == newest.Workload; });
                if (sameKind != null) {
                    histCompare.AddAction("Latest " + WorkloadInfo.Lower(newest.Workload) + " vs the one before", ButtonKind.Primary, "\uE9D2", delegate { ShowCompare(sameKind, newest); });
                } else {
                    // With no earlier run of the same workload, the two newest tests are compared
                    // even though their workloads differ.
                    histCompare.AddAction("Latest two tests", ButtonKind.Primary, "\uE9D2", delegate { ShowCompare(previous, newest); });
                }
                if (runs.Count > 2) histCompare.AddAction("Oldest vs newest", ButtonKind.Secondary, "\uE9D2", delegate { ShowCompare(oldest, newest); });
            } else {
                histCompare.SetStatus(Tone.Neutral, runs.Count == 0 ? "Run a test first." : "Run one more test to compare.");
            }
            // The status only asks for more tests when fewer than two exist; otherwise it is
            // cleared.
            if (runs.Count >= 2) histCompare.SetStatus(Tone.Neutral, null);
            histCompare.AddAction("New test", ButtonKind.Secondary, "\uE768", delegate { GoHome(); });

            SetGuideCta();
            ShowCards(histNotice, histCompare, histList, guideCta, tools);
            Ready(View.History);
        }

        /// <summary>
        /// Compares run a (the earlier one when called from the menu or the history page) with run
        /// b. The delta columns read as "b compared with a", so swapping the order flips every sign
        /// and tone.
        /// </summary>
        void ShowCompare(TestRun a, TestRun b) {
            if (a == null || b == null) return;
            poll.Stop();
            view = View.Compare;
            compareA = a;
            compareB = b;
            SetHeaderState();
            SetSubtitle("Comparing two tests" + (demo ? " · demo" : ""));

            RunResult ra = Analyzer.Analyze(a), rb = Analyzer.Analyze(b);
            string la = Label(a), lb = Label(b);
            List<CompareRow> rows = new List<CompareRow>();
            rows.Add(new CompareRow("Date", a.Started.ToString("MMM d, yyyy", Inv), b.Started.ToString("MMM d, yyyy", Inv), null, Tone.Neutral));
            // A differing workload turns the row's tone into a warning; the text also shows
            // "Different" when only the length differs.
            rows.Add(new CompareRow("Test", Short(a), Short(b), a.Workload == b.Workload && a.Length == b.Length ? "Same" : "Different", a.Workload == b.Workload ? Tone.None : Tone.Warn));
            // Runtime, health and full charge count higher as better; the average draw counts
            // lower as better, which decides the tone Change picks.
            rows.Add(Change("Runtime from 100%", ra.T100, rb.T100, Analyzer.Hm, true, delegate(double x, double y) { return DeltaHours(x, y); }));
            rows.Add(Change("When new", ra.TNew, rb.TNew, Analyzer.Hm, true, delegate(double x, double y) { return DeltaHours(x, y); }));
            rows.Add(Change("Average power draw", ra.AvgW, rb.AvgW, Analyzer.W, false, delegate(double x, double y) { return Signed(y - x, " W", "0.0"); }));
            rows.Add(Change("Battery health", ra.Health, rb.Health, Analyzer.Pct, true, delegate(double x, double y) { return Signed(y - x, " pts", "0"); }));
            rows.Add(Change("Full charge", ra.FullWh, rb.FullWh, Analyzer.Wh, true, delegate(double x, double y) { return Signed(y - x, " Wh", "0.0"); }));
            rows.Add(new CompareRow("Measured", Analyzer.Hm(ra.Hours) + ", " + Analyzer.Pct(ra.StartPct) + "→" + Analyzer.Pct(ra.EndPct), Analyzer.Hm(rb.Hours) + ", " + Analyzer.Pct(rb.StartPct) + "→" + Analyzer.Pct(rb.EndPct), null, Tone.Neutral));
            string bra = ra.BrightnessMin != null ? ra.BrightnessMin + "%" : "—";
            string brb = rb.BrightnessMin != null ? rb.BrightnessMin + "%" : "—";
            // Compared as displayed text, so two missing readings count as the same.
            rows.Add(new CompareRow("Brightness", bra, brb, bra == brb ? "Same" : "Different", bra == brb ? Tone.None : Tone.Warn));
            string ma = a.ModeName ?? "—", mb = b.ModeName ?? "—";
            rows.Add(new CompareRow("Power mode", ma, mb, ma == mb ? "Same" : "Different", ma == mb ? Tone.None : Tone.Warn));

            Tone t;
            string conclusion = Conclusion(a, b, ra, rb, out t);
            compareCard.Set(la, lb, rows, conclusion, t);
            compareCard.TitleNote = la + " vs " + lb;

            // Both series are drawn over the longer run's time span, so the two curves share one
            // time axis.
            double span = Math.Max(Span(a), Span(b));
            List<double> fx1, wy1, fx2, wy2;
            List<string> ticks, ticksB;
            Analyzer.Series(a, 160, span, out fx1, out wy1, out ticks);
            Analyzer.Series(b, 160, span, out fx2, out wy2, out ticksB);
            // Spans of 6 and 6 put the two charts side by side.
            cmpPct.Span = 6; cmpW.Span = 6;
            // The axis ticks of run a are used for both charts; with the shared span the ticks of
            // run b line up with them.
            cmpPct.SetData(new ChartSeries[] { new ChartSeries(la, Palette.Indigo, fx1), new ChartSeries(lb, Palette.Green, fx2) }, ticks);
            cmpW.SetData(new ChartSeries[] { new ChartSeries(la, Palette.Indigo, wy1), new ChartSeries(lb, Palette.Green, wy2) }, ticks);

            cmpActions.ClearActions();
            cmpActions.SetText(null);
            cmpActions.AddAction("Open " + la, ButtonKind.Secondary, "\uE9F9", delegate { ShowResults(a); });
            cmpActions.AddAction("Open " + lb, ButtonKind.Secondary, "\uE9F9", delegate { ShowResults(b); });
            cmpActions.AddAction("Swap", ButtonKind.Link, "\uE72C", delegate { ShowCompare(b, a); });
            cmpActions.AddAction("History", ButtonKind.Link, "\uE81C", delegate { ShowHistory(); });

            CardBase[] order = { compareCard, cmpPct, cmpW, cmpActions, resCta, tools };
            // Replacement CTA for the compared set if either is in the "replace" band.
            if (rb.SuggestReplacement || ra.SuggestReplacement) {
                // Only a run in the replacement band takes over shownResult; otherwise it stays as
                // it was on entry.
                shownResult = rb.SuggestReplacement ? rb : ra; // the battery link reads its capacity from shownResult
            }
            // The power bank card is left out of this page; resCta gets texts for the compared
            // pair.
            FillCompareCta(ra, rb);
            ShowCards(order);
            Ready(View.Compare);
        }

        /// <summary>
        /// Only the newer run (b) decides the wording; a worn battery in the older run alone gets
        /// the general battery texts.
        /// </summary>
        void FillCompareCta(RunResult ra, RunResult rb) {
            string model = machine != null && machine.FriendlyModel != null ? machine.FriendlyModel : "your laptop";
            // Both branches open the same battery link; only the texts differ.
            if (rb.SuggestReplacement) {
                resCta.Set("The newer test still points to a worn battery", "See replacement batteries that fit " + model + ", then run the same test again to compare.", "Find a replacement battery", "Battery life guide");
            } else {
                resCta.Set("Batteries and chargers for " + model, "See batteries that fit this exact model, and read how to make a charge last longer.", "Find a compatible battery", "Battery life guide");
            }
            resCta.PrimaryAction = delegate { OpenBatteryLink(); };
            resCta.SecondaryAction = delegate { Links.Open(this, SiteLinks.Go("guide", SiteLinks.P("topic", "battery-life-test"))); };
        }

        /// <summary>
        /// Elapsed time between the first and last sample, in the samples' own T units. A run with
        /// fewer than two samples gets 60, so the chart span is never zero.
        /// </summary>
        static double Span(TestRun r) {
            if (r.Samples.Count < 2) return 60;
            return r.Samples[r.Samples.Count - 1].T - r.Samples[0].T;
        }

        /// <summary>
        /// Runs without a label are named by their start date, so two unlabeled runs from the same
        /// day get the same name.
        /// </summary>
        static string Label(TestRun r) { return string.IsNullOrEmpty(r.Label) ? r.Started.ToString("MMM d", Inv) : r.Label; }
        static string Short(TestRun r) { return WorkloadInfo.Name(r.Workload) + ", " + (r.Length == TestLength.Quick ? "quick" : (r.Length == TestLength.Standard ? "standard" : "full")); }

        /// <summary>
        /// Runtime change from a to b in hours with a relative percent. For example, a = 4 and b =
        /// 5 give "+" then 1 h formatted by Hm, followed by " (+25%)". When a is 0 the percent is
        /// left out.
        /// </summary>
        static string DeltaHours(double a, double b) {
            double d = b - a;
            // The minus sign is the typographic minus, the same one Signed and Conclusion use.
            string pct = a > 0 ? " (" + (d >= 0 ? "+" : "−") + Math.Round(Math.Abs(d) / a * 100).ToString("0", Inv) + "%)" : "";
            return (d >= 0 ? "+" : "−") + Analyzer.Hm(Math.Abs(d)) + pct;
        }

        static string Signed(double d, string unit, string fmt) {
            // Any change smaller than 0.05 in the row's unit reads as "Same". For example, −2.4
            // with " W" and "0.0" gives "−2.4 W".
            if (Math.Abs(d) < 0.05) return "Same";
            return (d > 0 ? "+" : "−") + Math.Abs(d).ToString(fmt, Inv) + unit;
        }

        /// <summary>
        /// Builds one compare row. A missing value on either side leaves the delta empty and the
        /// tone neutral; otherwise the tone comes from the relative change.
        /// </summary>
        static CompareRow Change(string label, double? a, double? b, Func<double, string> fmt, bool higherIsBetter, Func<double, double, string> delta) {
            string sa = a == null ? null : fmt(a.Value), sb = b == null ? null : fmt(b.Value);
            if (a == null || b == null) return new CompareRow(label, sa, sb, null, Tone.Neutral);
            // Relative to a. When a is exactly 0 the change counts as 0, so the tone stays None
            // instead of dividing by zero.
            double rel = a.Value != 0 ? (b.Value - a.Value) / Math.Abs(a.Value) : 0;
            // Changes under 3% get no tone. For example, 5 h to 5.1 h (+2%) stays plain, while 5 h
            // to 6 h (+20%) is good when higher is better; a draw rising from 8 W to 9 W (+12.5%)
            // is a warning.
            Tone t = Math.Abs(rel) < 0.03 ? Tone.None : ((b.Value > a.Value) == higherIsBetter ? Tone.Good : Tone.Warn);
            return new CompareRow(label, sa, sb, delta(a.Value, b.Value), t);
        }

        /// <summary>
        /// Writes one sentence about the runtime change, then explains it. A difference in workload
        /// outweighs everything else; otherwise the change is put down to the battery, the draw,
        /// both or neither.
        /// </summary>
        static string Conclusion(TestRun a, TestRun b, RunResult ra, RunResult rb, out Tone tone) {
            tone = Tone.Info;
            if (ra.T100 == null || rb.T100 == null) return "One of the tests is too short for a runtime, so only the details can be compared.";
            string lb = Label(b);
            double d = rb.T100.Value - ra.T100.Value;
            // Under 5 minutes apart the runs last about as long. Otherwise the gap is shown with a
            // percent of a's runtime, for example 4 h to 5 h gives "+25%".
            string t1 = Math.Abs(d) < 5.0 / 60.0 ? lb + " lasts about as long as " + Label(a)
                      : lb + " lasts " + Analyzer.Hm(Math.Abs(d)) + (d > 0 ? " longer" : " less") + " from a full charge (" + (d > 0 ? "+" : "−") + Math.Round(Math.Abs(d) / ra.T100.Value * 100).ToString("0", Inv) + "%)";
            if (a.Workload != b.Workload) {
                tone = Tone.Warn;
                return t1 + ", but the workloads differ (" + WorkloadInfo.Lower(a.Workload) + " vs " + WorkloadInfo.Lower(b.Workload) + "), so this isn't a like-for-like comparison.";
            }
            // The draw counts as unchanged within 10% of a's draw, and the capacity within 5% of
            // a's full charge. For example, 40 Wh at 8 W against 55 Wh at 8.4 W: the draw is 5%
            // apart and counts as the same, the capacity is 37.5% apart and doesn't, so the
            // battery is named as the cause.
            bool drawSame = ra.AvgW != null && rb.AvgW != null && Math.Abs(rb.AvgW.Value - ra.AvgW.Value) / ra.AvgW.Value < 0.10;
            bool battSame = ra.FullWh != null && rb.FullWh != null && Math.Abs(rb.FullWh.Value - ra.FullWh.Value) / ra.FullWh.Value < 0.05;
            // Longer is good, within 5 minutes is informational, shorter is a warning.
            tone = d > 0 ? Tone.Good : (Math.Abs(d) < 5.0 / 60.0 ? Tone.Info : Tone.Warn);
            // Without both capacities and both draws the cause can't be told.
            if (ra.FullWh == null || rb.FullWh == null || ra.AvgW == null || rb.AvgW == null) return t1 + ".";
            if (drawSame && !battSame) return t1 + ". The power draw was similar, so the difference comes from the battery: it holds " + Analyzer.Wh(rb.FullWh.Value) + " instead of " + Analyzer.Wh(ra.FullWh.Value) + ".";
            if (battSame && !drawSame) return t1 + ". The battery held about the same energy, so the difference comes from the power draw: " + Analyzer.W(rb.AvgW.Value) + " instead of " + Analyzer.W(ra.AvgW.Value) + " (brightness, power mode, apps or updates).";
            if (drawSame && battSame) return t1 + ". Battery and power draw were both about the same.";
            return t1 + ". Both the battery's capacity and the power draw changed.";
        }

        // ---------------- Testing

        void CreateTestCards() {
            // Cards for the running and results pages, built once; FillRunning and FillResults
            // replace their contents.
            runNotice = new NoticeCard(T);
            live = new LiveCard(T, "Test running");
            workCard = new WorkloadCard(T);
            // The canvas height is asked for on each layout, so it follows the window size and
            // whether the run notice is shown.
            workCard.DesiredHeight = delegate { return WorkAreaHeight(); };
            livePct = new ChartCard(T, "Battery %") { YUnit = "%", YMin = 0, YMax = 100, EmptyText = "The first readings appear in a few seconds." };
            liveW = new ChartCard(T, "Power draw") { YUnit = " W", YMin = 0, EmptyText = "Shown when the battery reports its power draw." };

            resNotice = new NoticeCard(T);
            ring = new ScoreCard(T, "Runtime from full charge");
            summary = new SummaryCard(T);
            verdict = new ItemsCard(T, "What it means");
            resPct = new ChartCard(T, "Battery % over time") { YUnit = "%", YMin = 0, YMax = 100 };
            resW = new ChartCard(T, "Power draw over time") { YUnit = " W", YMin = 0 };
            details = new KeyValueCard(T, "Test details");
            actions = new ButtonsCard(T, "Save, share and compare");
            resCta = new CtaCard(T);
            powerCta = new ButtonsCard(T, "Need more hours away from the socket? A USB-C power bank");
            powerCta.Accent = Palette.Green;
        }

        /// <summary>
        /// Height left for the workload canvas once the header, the outer gaps, the live card and
        /// any run notice are subtracted; all sizes go through T.S. The result never drops below a
        /// scaled 340.
        /// </summary>
        int WorkAreaHeight() {
            int gap = T.S(22), spacing = T.S(16);
            // The width the cards will be laid out at, never less than a scaled 400; the live card
            // and the notice are measured at this width to get their heights.
            int wa = Math.Max(T.S(400), ClientSize.Width - gap * 2 - T.S(18));
            int h = ClientSize.Height - Header.Height - gap * 2 - live.MeasureHeight(wa) - spacing;
            if (runNotice.HasContent) h -= runNotice.MeasureHeight(wa) + spacing;
            return Math.Max(T.S(340), h);
        }

        void StartTest() {
            // Starting during a test only returns to its page, so there is never more than one
            // engine running.
            if (TestActive) { ShowRunning(); return; }
            Tone btone;
            string blocker = Blocker(out btone);
            // The demo ignores the blocker; a real start with a blocker shows it, unless quiet,
            // and returns without changing anything.
            if (blocker != null && !demo) { if (!Quiet) MessageBox.Show(this, blocker + ".", AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            poll.Stop();
            // Saved here as well, so the overrides from ApplySettings are kept once a test has
            // really started.
            store.SaveSettings(settings);
            // Each demo test gets a fresh simulated battery, so it starts from the same state
            // every time.
            if (demo) source = Demo.LiveBattery();

            if (engine != null) engine.Dispose();
            IClock clock = NewClock();
            // A new engine for every test; the previous one was disposed above.
            engine = new TestEngine(this, source, clock);
            engine.Updated += delegate { OnEngineUpdated(); };
            engine.Finished += delegate(TestRun r) { OnEngineFinished(r); };
            // Checkpoints are not written in the demo, so demo tests leave nothing on disk until
            // they finish.
            engine.Checkpoint += delegate(TestRun r) { if (!demo) store.Save(r, true); };
            // A test option that plugs in the simulated charger at the given point, so the paused
            // state can be exercised.
            if (opt.SimAcAt != null) engine.SimulateChargerAt(opt.SimAcAt);

            TestSetup setup = new TestSetup();
            setup.Workload = settings.Workload;
            setup.Length = settings.Length;
            setup.StopLevel = settings.StopLevel;
            // The first reading uses the engine's clock, so a simulated run's timeline starts at
            // the clock's own time.
            BatteryReading r0 = source.Read(clock.Now);
            if (!r0.Found || r0.Percent == null) {
                ShowMessage(Tone.Bad, "Could not read the battery", "Windows didn't report the battery charge. Try again in a moment.").AddAction("Back", ButtonKind.Primary, "\uE72C", delegate { GoHome(); });
                Relayout();
                return;
            }
            // Set before Start, so an update raised while the engine starts isn't mistaken for a
            // state change.
            lastState = EngineState.Running;
            engine.Start(setup, r0, machine != null ? machine.DisplayName : null, cond);
            if (engine.State != EngineState.Running) return; // problem message already shown
            // The second argument is true for a real battery, or when opt.WithLoad asks for load
            // on a simulated one; otherwise the workload is only drawn.
            workCard.Canvas.Start(settings.Workload, !source.Simulated || opt.WithLoad);
            ShowRunning();
        }

        /// <summary>
        /// Rebuilds the whole running page, buttons included; it is called on entry and whenever
        /// the engine flips between running and paused.
        /// </summary>
        void ShowRunning() {
            view = View.Running;
            SetHeaderState();
            SetSubtitle((machine != null ? machine.DisplayName : "This PC") + " · testing" + (demo ? " · demo" : ""));
            FillRunning(true);
            List<CardBase> cards = new List<CardBase>();
            if (runNotice.HasContent) cards.Add(runNotice);
            cards.Add(live);
            cards.Add(workCard);
            // 6 and 6 put the two live charts side by side under the workload canvas.
            livePct.Span = 6; liveW.Span = 6;
            cards.Add(livePct);
            cards.Add(liveW);
            ShowCards(cards.ToArray());
        }

        void OnEngineUpdated() {
            // Updates arriving while another page is shown are ignored; ShowRunning refills
            // everything when the user returns.
            if (engine == null || view != View.Running) return;
            bool stateChanged = engine.State != lastState;
            lastState = engine.State;
            // A state change rebuilds the whole page, because the notice, the buttons and the card
            // list differ between running and paused.
            if (stateChanged) { ShowRunning(); return; }
            FillRunning(false);
        }

        /// <summary>
        /// Refreshes the running page from the engine. rebuildButtons is true only from
        /// ShowRunning: it recreates the actions and relayouts; ordinary updates only replace
        /// values.
        /// </summary>
        void FillRunning(bool rebuildButtons) {
            if (engine == null || engine.Run == null) return;
            TestRun run = engine.Run;
            bool paused = engine.State == EngineState.Paused;
            RunResult r = Analyzer.Analyze(run);
            BatteryReading b = engine.Last;

            // Notice priority: a charger pause, then the demo, then the heavy-load warning, then a
            // simulated battery, otherwise empty.
            if (paused) {
                runNotice.Set(Tone.Warn, "Charger connected — the test is paused. Time on the charger isn't counted. Unplug it and click Resume, or finish with the readings so far.", null, null);
            } else if (demo) {
                // Only the demo offers a button that plugs in the simulated charger.
                runNotice.Set(Tone.Info, "Demo test on a simulated battery, 60× faster: a minute here is an hour of testing. The workload is drawn but no CPU load is applied.",
                    "Plug in charger (simulated)", delegate { if (engine != null) engine.SimulateCharger(); });
            } else if (run.Workload == Workload.Heavy) {
                runNotice.Set(Tone.Warn, "Heavy load: every CPU thread is busy, so the laptop gets warm and the fans loud. Keep the vents free; stop at any time.", null, null);
            } else if (source.Simulated) {
                runNotice.Set(Tone.Info, "Test mode on a simulated battery.", null, null);
            } else {
                runNotice.Set(Tone.Neutral, null, null, null);
            }

            double elapsed = engine.Elapsed;
            Sample last = run.Samples.Count > 0 ? run.Samples[run.Samples.Count - 1] : null;
            // The first sample's charge is the start level; with no samples yet it counts as 0.
            double start = run.Samples.Count > 0 ? run.Samples[0].Percent : 0;
            // The current charge prefers the engine's latest reading, then the last sample, then
            // the start level.
            double cur = b != null && b.Percent != null ? b.Percent.Value : (last != null ? last.Percent : start);
            int end = engine.EndLevel;
            List<LiveMetric> ms = new List<LiveMetric>();
            // elapsed is in seconds and Hm takes hours, hence the division by 3600.
            ms.Add(new LiveMetric("Time on battery", Analyzer.Hm(elapsed / 3600.0), (demo || source.Simulated) ? "simulated time" : "pauses not counted", Tone.Neutral));
            ms.Add(new LiveMetric("Battery", Analyzer.Pct(cur), "started at " + Analyzer.Pct(start), paused ? Tone.Warn : Tone.None));
            double? draw = last != null && last.DrawMW != null ? last.DrawMW.Value / 1000.0 : (double?)null;
            ms.Add(new LiveMetric("Power now", draw != null ? Analyzer.W(draw.Value) : "—", draw != null ? "the battery's reading" : "not reported", Tone.Neutral));
            ms.Add(new LiveMetric("Average", r.AvgW != null ? Analyzer.W(r.AvgW.Value) : "—", r.AvgW != null ? "so far" : "after a few minutes", Tone.Neutral));
            // The projection shows only after 0.05 h (3 minutes) of measurement, so the first
            // noisy readings don't produce a runtime.
            ms.Add(new LiveMetric("From 100%", r.T100 != null && r.Hours >= 0.05 ? Analyzer.Hm(r.T100.Value) : "—", r.T100 != null && r.Hours >= 0.05 ? "projected so far" : "after the % drops", Tone.Neutral));
            // Remaining time: clock-wise for Quick, projected for Standard/Full.
            double remFrac;
            string goal, endsIn = null;
            if (run.Length == TestLength.Quick) {
                // A quick test ends on whichever limit comes first, so progress takes the larger
                // fraction. With the 20 minutes and 10% drop its goal text names, 8 minutes in
                // with a 5% drop gives max(0.4, 0.5) = 0.5.
                double fromClock = elapsed / (LengthInfo.QuickMinutes * 60.0), fromPct = (start - cur) / LengthInfo.QuickDrop;
                remFrac = Math.Max(fromClock, fromPct);
                goal = "Ends after a 10% drop or 20 minutes";
                // The quick test's remaining time counts down from the time limit, so it is an
                // upper bound ("at most").
                endsIn = Analyzer.Hm(Math.Max(0, LengthInfo.QuickMinutes * 60.0 - elapsed) / 3600.0);
            } else {
                // Progress is the share of the planned drop used up. For example, from 95% to an
                // end of 10, at 52.5% the fraction is 42.5 / 85 = 0.5. When start is not above end
                // it stays 0.
                remFrac = start > end ? (start - cur) / (start - end) : 0;
                goal = Analyzer.Pct(start) + " → " + end + "%";
                // The time left is the remaining drop divided by the measured rate: 42.5 points at
                // 8.5 % per hour gives 5 h. It stays empty until a positive rate exists.
                if (r.PctPerHour != null && r.PctPerHour.Value > 0 && cur > end) endsIn = Analyzer.Hm((cur - end) / r.PctPerHour.Value);
            }
            ms.Add(new LiveMetric("Ends in", endsIn ?? "—", endsIn != null ? (run.Length == TestLength.Quick ? "at most" : "at " + end + "%, about") : "estimating…", Tone.Neutral));
            string note;
            if (!paused) {
                // The reading interval in this text is fixed: 15 simulated seconds for a simulated
                // engine, 10 seconds otherwise.
                note = run.Samples.Count + " readings, one every " + (engine.Simulated ? "15 simulated seconds" : "10 seconds") +
                       (KeepAwake.Active ? " · the PC and screen are kept awake" : "") +
                       (last != null && last.Cpu != null ? " · CPU " + Analyzer.Pct(last.Cpu.Value) : "") +
                       (last != null && last.Brightness != null ? " · brightness " + last.Brightness.Value + "%" : "") +
                       (last != null && last.VoltageMV != null ? " · " + (last.VoltageMV.Value / 1000.0).ToString("0.00", Inv) + " V" : "");
            } else {
                // While paused, the note tells whether the charger is still attached, which
                // decides whether Resume can work.
                note = "Paused " + Analyzer.Clock(engine.PausedAtSeconds) + " into the test" + (engine.Simulated ? " (simulated time)" : "") + ". " + (b != null && b.OnAc == true ? "The charger is still connected." : "The charger is unplugged: click Resume.");
            }
            live.Title = paused ? "Test paused" : "Test running";
            live.TitleNote = WorkloadInfo.Name(run.Workload) + " · " + LengthInfo.Short(run.Length, run.StopLevel);
            // The fraction is clamped to 0–1, since the charge can rise or overshoot the end
            // level.
            live.Set(ms, Math.Max(0, Math.Min(1, remFrac)), goal, Analyzer.Pct(cur) + " now", note, paused ? Tone.Warn : Tone.Info);
            if (rebuildButtons) {
                live.ClearActions();
                // Paused offers Resume, finish with the readings so far, or discard; running
                // offers only stop or discard.
                if (paused) {
                    live.AddAction("Resume", ButtonKind.Primary, "\uE768", delegate { ResumeTest(); });
                    live.AddAction("Finish now", ButtonKind.Secondary, "\uE73E", delegate { StopTest(); });
                    live.AddAction("Abort", ButtonKind.Link, "\uE711", delegate { AbortTest(); });
                } else {
                    live.AddAction("Stop and see the result", ButtonKind.Primary, "\uE71A", delegate { StopTest(); });
                    live.AddAction("Abort", ButtonKind.Link, "\uE711", delegate { AbortTest(); });
                }
            }

            List<double> fx, wy;
            List<string> ticks;
            // 120 and 0 are passed as is; the results and compare pages call the same method with
            // 160.
            Analyzer.Series(run, 120, 0, out fx, out wy, out ticks);
            livePct.SetData(new ChartSeries[] { new ChartSeries("Battery %", Palette.Indigo, fx) }, ticks);
            // Draws the stop level as a line; an end level of 0 draws no line.
            livePct.SetLines(end > 0 ? new ChartLine[] { new ChartLine(end, "stop " + end + "%", Palette.Amber) } : null);
            liveW.SetData(new ChartSeries[] { new ChartSeries("Power draw", Palette.Green, wy) }, ticks);
            liveW.SetLines(r.AvgW != null ? new ChartLine[] { new ChartLine(r.AvgW.Value, "average " + Analyzer.W(r.AvgW.Value), Palette.Indigo) } : null);
            // Relayout only after a rebuild; value updates leave the layout as it is.
            if (rebuildButtons) Relayout();
        }

        void StopTest() {
            if (engine == null) return;
            // Under three readings there is too little for a result, so the user confirms first,
            // unless quiet.
            if (engine.Run.Samples.Count < 3 && !Quiet) {
                if (MessageBox.Show(this, "The test has only just started, so there isn't enough data for a result yet. Stop anyway?", AppInfo.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            }
            // The end reason records whether the test was finished during a charger pause or
            // stopped while running.
            engine.Finish(engine.State == EngineState.Paused ? "Finished during a charger pause" : "Stopped by you", false);
        }

        void AbortTest() {
            if (engine == null) return;
            // Aborting discards data, so it is confirmed unless quiet.
            if (!Quiet && MessageBox.Show(this, "Abort the test and discard its readings?", AppInfo.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            workCard.Canvas.Stop();
            engine.Abort();
            // The checkpoints already saved go with the readings.
            store.Delete(engine.Run);
            // Reset to Idle so the next test starts from a clean state.
            lastState = EngineState.Idle;
            if (demo) source = Demo.LiveBattery();
            // Read again so the home page shows the charge after the test, not the one from before
            // it started.
            batt = source.Read(DateTime.Now);
            GoHome();
        }

        void ResumeTest() {
            if (engine == null) return;
            // Resume returns false while the charger is still connected; the engine stays paused,
            // and the user is told why unless quiet.
            if (!engine.Resume()) {
                if (!Quiet) MessageBox.Show(this, "The charger is still connected. Unplug it, then click Resume.", AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Saves the finished run, puts it first in runs to keep newest-first order, refreshes the
        /// battery reading and opens its results.
        /// </summary>
        void OnEngineFinished(TestRun run) {
            workCard.Canvas.Stop();
            lastState = EngineState.Finished;
            // Saved in every mode, the demo included; only the intermediate checkpoints are
            // skipped there.
            store.Save(run, false);
            runs.Insert(0, run);
            // On a closing window the run is saved and listed, but no page is drawn.
            if (closing) return;
            if (demo) source = Demo.LiveBattery();
            // A failed read doesn't block the results: it is logged and the previous batt is kept.
            // Out-of-memory errors are thrown again.
            try { batt = source.Read(DateTime.Now); } catch (Exception ex) { if (ex is OutOfMemoryException) throw; KitProgram.LogError(ex); }
            ShowResults(run);
            if (!Quiet) System.Media.SystemSounds.Asterisk.Play();
        }

        // ---------------- Results

        void ShowResults(TestRun run) {
            // Opens the results page for any run, whether just finished, picked from a list or
            // reached from the compare page.
            poll.Stop();
            view = View.Results;
            shownRun = run;
            // Analyzed again on every open, so renames and fresh data are always reflected.
            shownResult = Analyzer.Analyze(run);
            SetHeaderState();
            SetSubtitle((run.Laptop ?? (machine != null ? machine.DisplayName : "This PC")) + " · " + When(run.Started) + (run.Simulated ? " · simulated" : ""));
            FillResults(shownResult);
            List<CardBase> cards = new List<CardBase>();
            if (resNotice.HasContent) cards.Add(resNotice);
            cards.AddRange(new CardBase[] { ring, summary, verdict, resPct, resW, actions, details });
            // When a power bank is the better advice, its card comes before the battery card.
            if (Analyzer.PowerBankFirst(shownResult)) cards.AddRange(new CardBase[] { powerCta, resCta, tools });
            else cards.AddRange(new CardBase[] { resCta, powerCta, tools });
            ShowCards(cards.ToArray());
            Ready(View.Results);
        }

        /// <summary>
        /// Fills every results card from one analysis: the notice, ring, summary, verdict items,
        /// charts, details, actions and the two ads.
        /// </summary>
        void FillResults(RunResult r) {
            TestRun run = r.Run;
            string nm = WorkloadInfo.Lower(run.Workload);

            // Notice priority: demo, then too short, then ended early, then a quick test,
            // otherwise empty.
            if (demo && run.Simulated) resNotice.Set(Tone.Info, "Demo result from a simulated " + (run.Laptop ?? "laptop") + (string.IsNullOrEmpty(run.Label) ? "" : " (" + run.Label.ToLowerInvariant() + ")") + ". Nothing here is from your PC.", "Use my battery", delegate { ToggleDemo(); });
            else if (!r.Enough) resNotice.Set(Tone.Warn, "This test is too short for a result: " + (run.EndReason ?? "it ended early").TrimEnd('.') + ".", null, null);
            else if (!run.Completed && run.EndReason != null) resNotice.Set(Tone.Info, "The test ended before its goal (" + run.EndReason.TrimEnd('.') + "). The result is projected from the readings up to then.", null, null);
            else if (run.Length == TestLength.Quick) resNotice.Set(Tone.Info, "Quick test: the runtime is projected from a short stretch. A standard test or a full rundown gives a firmer number.", null, null);
            else resNotice.Set(Tone.Neutral, null, null, null);

            // Relies on Enough implying that T100 is set. The ring's fill is capped at 100, since
            // a run can beat the design runtime.
            if (r.Enough) ring.Set(r.ShareOfNew == null ? (double?)null : Math.Min(100, r.ShareOfNew.Value), Analyzer.HmShort(r.T100.Value),
                r.ShareOfNew != null ? Analyzer.Pct(r.ShareOfNew.Value) + " of new" : r.VerdictWord,
                r.Tone == Tone.None ? Tone.Info : r.Tone, r.VerdictWord + ": " + nm + ", projected from 100% to empty.");
            else ring.Set(null, "—", "Too short", Tone.Neutral, "Not enough readings for a projection.");

            Tone drawTone;
            // DrawNote gives the draw verdict text and its tone; the tone also colors the average
            // draw metric below.
            string note = Analyzer.DrawNote(r, out drawTone);
            List<LiveMetric> ms = new List<LiveMetric>();
            ms.Add(new LiveMetric("Average draw", r.AvgW != null ? Analyzer.W(r.AvgW.Value) : "—",
                r.AvgW != null ? ("typical " + Analyzer.N(WorkloadInfo.TypicalLow(run.Workload)) + "–" + Analyzer.N(WorkloadInfo.TypicalHigh(run.Workload)) + " W") : (r.Method == "percent" ? "no energy readings" : "not reported"),
                drawTone == Tone.Warn ? Tone.Warn : Tone.None));
            // The runtime when new comes from the design capacity; without it the metric shows a
            // dash.
            ms.Add(new LiveMetric("When new", r.TNew != null ? Analyzer.Hm(r.TNew.Value) : "—", r.DesignWh != null ? Analyzer.Wh(r.DesignWh.Value) + " design capacity" : "design not reported", Tone.Neutral));
            Tone hTone = r.Health == null ? Tone.None : (r.Health.Value >= 80 ? Tone.Good : r.Health.Value >= 65 ? Tone.Warn : Tone.Bad);
            ms.Add(new LiveMetric("Battery health", r.Health != null ? Analyzer.Pct(r.Health.Value) : "—", r.FullWh != null ? Analyzer.Wh(r.FullWh.Value) + " full charge" : "not reported", hTone));
            ms.Add(new LiveMetric("Measured", Analyzer.Hm(r.Hours), Analyzer.Pct(r.StartPct) + " → " + Analyzer.Pct(r.EndPct) + (run.Simulated ? " (simulated)" : ""), Tone.Neutral));
            List<SummaryBar> bars = new List<SummaryBar>();
            // Up to three bars: this test, when new, and Windows' own estimate. Each appears only
            // when its value exists.
            if (r.T100 != null) bars.Add(new SummaryBar(string.IsNullOrEmpty(run.Label) ? "This test" : run.Label, r.T100.Value, Palette.Of(r.Tone == Tone.None ? Tone.Info : r.Tone)));
            if (r.TNew != null) bars.Add(new SummaryBar("When new", r.TNew.Value, Palette.Green));
            if (r.WindowsT100 != null) bars.Add(new SummaryBar("Windows' estimate", r.WindowsT100.Value, Palette.Faint));
            summary.Set(r.Headline, r.Advice, r.Tone, ms, bars);

            List<Item> items = new List<Item>();
            // 1) replacement
            if (r.SuggestReplacement && r.TNew != null) {
                // Needs DesignWh and T100 along with TNew; the condition checks only TNew.
                Item it = new Item(Tone.Bad, "Consider a replacement battery", "At the same draw, a new " + Analyzer.Wh(r.DesignWh.Value) + " battery would give about " + Analyzer.Hm(r.TNew.Value) + " of " + nm + " instead of " + Analyzer.Hm(r.T100.Value) + ".");
                it.WithAction("Find a battery", "\uE7BF", delegate { OpenBatteryLink(); }).ActionKind = ButtonKind.Primary;
                items.Add(it);
            }
            // 2) draw
            if (note != null) { Item it = new Item(drawTone, "Power draw: " + Analyzer.W(r.AvgW.Value) + " on average", note); if (r.PeakW != null) it.Value = "peak " + Analyzer.W(r.PeakW.Value); it.PlainValue = true; items.Add(it); }
            // 3) Windows estimate comparison
            Tone winTone;
            // Windows' time-left estimate is compared only when WindowsNote returns text;
            // otherwise a neutral row says it wasn't available.
            string win = Analyzer.WindowsNote(r, out winTone);
            if (win != null) items.Add(new Item(winTone, "Windows' estimate: " + Analyzer.Hm(r.WindowsT100.Value) + " from a full charge", win) { Glyph = "\uE823" });
            else items.Add(new Item(Tone.Neutral, "Windows' estimate wasn't available", "Windows didn't report a time-left estimate during this test, so there's nothing to compare."));
            // 4) gauge gap / calibration
            Tone gtone;
            string gn = Analyzer.GaugeNote(r, out gtone);
            if (gn != null) {
                // A gap of 3 or less is in line; positive means the percent gauge drops slower
                // than the energy, negative faster.
                Item it = new Item(gtone, Math.Abs(r.GaugeGap.Value) <= 3 ? "% gauge: in line" : (r.GaugeGap.Value > 0 ? "% gauge: runs ahead of the energy" : "% gauge: lags behind the energy"), gn);
                // The calibration link is offered only when the gap was judged a warning.
                if (gtone == Tone.Warn) it.WithAction("Calibration help", "\uE71B", delegate { Links.Open(this, AppInfo.SiteUrl("/apps/battery-calibration-assistant")); }).ActionKind = ButtonKind.Link;
                items.Add(it);
            }
            // 5) confidence + how measured
            items.Add(new Item(Tone.Info, "Confidence: " + r.Confidence.ToString().ToLowerInvariant(), Analyzer.ConfidenceText(r) + " How the draw was measured: " + Analyzer.MethodText(r) + ".") { Glyph = "\uE9D9" });
            // 6) conditions
            List<string> cond = new List<string>();
            // Brightness counts as changed only when the minimum and maximum differ.
            if (r.BrightnessMin != null && (r.BrightnessMin != r.BrightnessMax)) cond.Add("the screen brightness changed (" + r.BrightnessMin + "–" + r.BrightnessMax + "%)");
            if (r.Pauses > 0) cond.Add(r.Pauses == 1 ? "there was one pause (charger or sleep), not counted" : "there were " + r.Pauses + " pauses (charger or sleep), not counted");
            if (run.SaverOnAtStart) cond.Add("battery saver was on, which lengthens the runtime");
            // Listed only when at least one condition changed; all are joined into one sentence.
            if (cond.Count > 0) items.Add(new Item(Tone.Warn, "Conditions changed during the test", "During this test " + string.Join("; ", cond.ToArray()) + "."));
            verdict.SetItems(items);

            List<double> fx, wy;
            List<string> ticks;
            Analyzer.Series(run, 160, 0, out fx, out wy, out ticks);
            resPct.Span = 6; resW.Span = 6;
            resPct.SetData(new ChartSeries[] { new ChartSeries("Battery %", Palette.Indigo, fx) }, ticks);
            // Recomputed from the run's own length and stop level, since the settings may have
            // changed since.
            int end = LengthInfo.EndLevel(run.Length, run.StopLevel);
            resPct.SetLines(end > 0 ? new ChartLine[] { new ChartLine(end, "stop " + end + "%", Palette.Amber) } : null);
            resPct.TitleNote = Analyzer.Pct(r.StartPct) + " → " + Analyzer.Pct(r.EndPct) + " in " + Analyzer.Hm(r.Hours);
            resW.SetData(new ChartSeries[] { new ChartSeries("Power draw", Palette.Green, wy) }, ticks);
            resW.SetLines(r.AvgW != null ? new ChartLine[] { new ChartLine(r.AvgW.Value, "average " + Analyzer.W(r.AvgW.Value), Palette.Indigo) } : null);
            resW.TitleNote = r.EnergyWh != null ? Analyzer.Wh(r.EnergyWh.Value) + " used" : null;
            resW.EmptyText = "This battery doesn't report its power draw.";

            details.Clear();
            // The workload is always labelled as simulated, because the app draws it itself.
            details.Add("Test", WorkloadInfo.Name(run.Workload) + " (simulated) · " + LengthInfo.Short(run.Length, run.StopLevel));
            if (!string.IsNullOrEmpty(run.Label)) details.Add("Label", run.Label);
            details.Add("Started", run.Started.ToString("ddd d MMM yyyy, HH:mm", Inv));
            foreach (KeyValuePair<string, string> kv in Exporter.Facts(r)) {
                // Skips facts already shown in the summary card.
                if (kv.Key == "Projected from 100%" || kv.Key == "When new (design capacity)" || kv.Key == "Average power draw") continue;
                // An "Ended" fact is highlighted when the run didn't complete.
                details.Add(kv.Key, kv.Value, kv.Key == "Ended" && !run.Completed ? Tone.Warn : Tone.None);
            }

            actions.ClearActions();
            actions.SetText("Save a result card to share, the readings as CSV for a spreadsheet, or compare this test with another one.");
            actions.AddAction("Save result card", ButtonKind.Primary, "\uE74E", delegate { SavePng(); });
            actions.AddAction("Export CSV", ButtonKind.Secondary, "\uE896", delegate { SaveCsv(); });
            actions.AddAction("Save as text", ButtonKind.Secondary, "\uE8A5", delegate { SaveText(); });
            FlatButton cmp = actions.AddAction("Compare with…", ButtonKind.Secondary, "\uE9D2", null);
            // Compare stays disabled while this is the only run.
            cmp.Enabled = runs.Count(delegate(TestRun x) { return x != run; }) > 0;
            // Attached separately so the handler gets the button itself and can anchor the menu
            // under it.
            cmp.Click += delegate { CompareMenu(cmp); };
            actions.AddAction("Rename", ButtonKind.Link, "\uE8AC", delegate { RenameRun(); });
            actions.AddAction("Delete", ButtonKind.Link, "\uE74D", delegate { DeleteRun(); });

            string model = machine != null && machine.FriendlyModel != null ? machine.FriendlyModel : "your laptop";
            // The replacement advice appears when the analysis suggests it, when health is
            // unknown, or when health is below 70%.
            if (r.SuggestReplacement || r.Health == null || r.Health.Value < 70) {
                resCta.Set("Find a replacement battery for " + model, "A new battery brings the runtime back. See batteries that fit this exact model, then run the same test again to compare.", "Find a replacement battery", "Battery life guide");
                resCta.SecondaryAction = delegate { Links.Open(this, SiteLinks.Go("guide", SiteLinks.P("topic", "battery-life-test"))); };
            } else if (Analyzer.PowerBankFirst(r)) {
                // The healthy-battery case has no primary button text; the battery link moves to
                // the secondary action.
                resCta.Set("Batteries and chargers for " + model, "The battery is still healthy, so a new one would add little. When the time comes, see batteries that fit this exact model.", null, "Find a compatible battery");
                resCta.SecondaryAction = delegate { OpenBatteryLink(); };
            } else {
                resCta.Set("Batteries and chargers for " + model, "When the runtime no longer covers your day, see batteries that fit this exact model. Battery Analyzer tracks wear and charge cycles over time.", "Find a compatible battery", "Battery Analyzer");
                resCta.SecondaryAction = delegate { Links.Open(this, AppInfo.SiteUrl("/battery-analyzer")); };
            }
            // The primary action always opens the battery link; only the texts decide whether it
            // is shown.
            resCta.PrimaryAction = delegate { OpenBatteryLink(); };
            FillPowerCta(r);
        }

        void FillPowerCta(RunResult r) {
            bool first = Analyzer.PowerBankFirst(r);
            // The power bank size comes from the run's average draw, and it is passed into the
            // shop link.
            int watts = Analyzer.PowerBankWatts(r.AvgW);
            powerCta.ClearActions();
            powerCta.SetText((first ? "Your battery is still healthy, so a power bank adds more hours than a new battery would. " : "") +
                "Only for laptops that charge over USB-C (USB-C PD)." + (r.AvgW != null ? " This test drew " + Analyzer.W(r.AvgW.Value) + " on average." : ""));
            // The power bank link is the primary button only when PowerBankFirst favours it.
            powerCta.AddAction("See USB-C power banks", first ? ButtonKind.Primary : ButtonKind.Secondary, "\uE83E", delegate {
                Links.Open(this, SiteLinks.Go("power-bank", SiteLinks.P("watts", watts.ToString(Inv))));
            });
        }

        /// <summary>
        /// The capacity comes from shownResult's design value, then from the current battery's
        /// design, and is sent in whole Wh; without either the link only describes the machine.
        /// </summary>
        void OpenBatteryLink() {
            Dictionary<string, string> p = SiteLinks.Machine(machine);
            double? wh = shownResult != null ? shownResult.DesignWh : null;
            if (wh == null && batt != null && batt.DesignMWh != null) wh = batt.DesignMWh.Value / 1000.0;
            if (wh != null) SiteLinks.With(p, "wh", Math.Round(wh.Value).ToString("0", Inv));
            Links.Open(this, SiteLinks.Go("battery", p));
        }

        // ---------------- File actions

        string AskPath(string ext, string filter) {
            // Returns null in quiet mode, without a shown run, or on cancel, so each caller just
            // returns. The default name comes from Exporter.FileBase and the folder is the user's
            // Documents.
            if (Quiet || shownRun == null) return null;
            using (SaveFileDialog d = new SaveFileDialog()) {
                d.FileName = Exporter.FileBase(shownRun) + ext;
                d.Filter = filter;
                d.DefaultExt = ext.TrimStart('.');
                d.AddExtension = true;
                d.OverwritePrompt = true;
                d.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                return d.ShowDialog(this) == DialogResult.OK ? d.FileName : null;
            }
        }

        void SavePng() {
            string path = AskPath(".png", "PNG image (*.png)|*.png");
            if (path == null) return;
            // The image is drawn from shownResult; a GDI+ failure arrives as the ExternalException
            // that Try catches.
            Try(delegate { ResultImage.Save(shownResult, AppMark, path); });
        }

        void SaveCsv() {
            string path = AskPath(".csv", "CSV file (*.csv)|*.csv");
            if (path == null) return;
            // UTF8Encoding(true) writes a byte order mark, which lets spreadsheet programs detect
            // UTF-8 and show the signs and dashes correctly.
            Try(delegate { File.WriteAllText(path, Exporter.Csv(shownRun), new UTF8Encoding(true)); });
        }

        void SaveText() {
            string path = AskPath(".txt", "Text file (*.txt)|*.txt");
            if (path == null) return;
            Try(delegate { File.WriteAllText(path, Exporter.Text(shownResult), new UTF8Encoding(true)); });
        }

        /// <summary>
        /// Catches only file and image errors and shows them as a warning; other exceptions pass
        /// through.
        /// </summary>
        void Try(MethodInvoker action) {
            try { action(); }
            catch (IOException ex) { MessageBox.Show(this, "Could not save the file.\n\n" + ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            catch (UnauthorizedAccessException ex) { MessageBox.Show(this, "Could not save the file.\n\n" + ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            catch (System.Runtime.InteropServices.ExternalException ex) { MessageBox.Show(this, "Could not save the image.\n\n" + ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Offers up to 20 other runs, newest first, each with its projected runtime when there is
        /// one.
        /// </summary>
        void CompareMenu(Control anchor) {
            if (shownRun == null) return;
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Font = T.Body;
            foreach (TestRun r in runs.Where(delegate(TestRun x) { return x != shownRun; }).Take(20)) {
                RunResult rr = Analyzer.Analyze(r);
                TestRun captured = r;
                string label = When(r.Started) + " · " + (string.IsNullOrEmpty(r.Label) ? "" : r.Label + " · ") + r.Title + (rr.T100 != null ? " — " + Analyzer.Hm(rr.T100.Value) : "");
                menu.Items.Add(label, null, delegate {
                    // Put the newer run second.
                    TestRun a = captured.Started <= shownRun.Started ? captured : shownRun;
                    TestRun b = captured.Started <= shownRun.Started ? shownRun : captured;
                    ShowCompare(a, b);
                });
            }
            // Disposed through BeginInvoke, which runs only after the click handler that closed
            // the menu has finished.
            menu.Closed += delegate { BeginInvoke(new MethodInvoker(delegate { menu.Dispose(); })); };
            menu.Show(anchor, new Point(0, anchor.Height));
        }

        void RenameRun() {
            if (shownRun == null || Quiet) return;
            // A cancel returns null and changes nothing; the current label is offered as the
            // starting text.
            string name = InputDialog.Ask(this, T, "Rename test", "A short label, for example \"Old battery\" or \"After BIOS update\":", shownRun.Label ?? "");
            if (name == null) return;
            name = name.Trim();
            // A blank name clears the label; longer names are cut to 40 characters.
            shownRun.Label = name.Length == 0 ? null : (name.Length > 40 ? name.Substring(0, 40) : name);
            store.Save(shownRun, false);
            // Reopened so every card shows the new label.
            ShowResults(shownRun);
        }

        void DeleteRun() {
            if (shownRun == null) return;
            // Deleting is permanent, so it is confirmed unless quiet.
            if (!Quiet && MessageBox.Show(this, "Delete this test and its readings from this PC? This can't be undone.", AppInfo.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            store.Delete(shownRun);
            runs.Remove(shownRun);
            shownRun = null;
            // After deleting, the history page opens if runs remain; otherwise the home page.
            if (runs.Count > 0) ShowHistory();
            else GoHome();
        }

        /// <summary>
        /// Carries one background read to its completion callback. LoadData fills every field; Poll
        /// fills only Battery and Conditions.
        /// </summary>
        sealed class Loaded {
            public MachineInfo Machine;
            public BatteryReading Battery;
            public Conditions Conditions;
            public List<TestRun> Runs;
            public Settings Settings;
        }
    }
}
