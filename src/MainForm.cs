/*
 * Times a five-key input sequence and shows each attempt as records, charts and a live timeline.
 * The sequence is a Ducking or Sway charge, then Magnum, then DoubleFang, then the charge release,
 * then Jump. A 33 ms timer drains raw key events from KeyboardHook into ProcessRawInput, which
 * drops repeats, ignored ticks, dialog-time input and paused input. FeedPhysicalInput and
 * FeedMappedInput then pass each edge to the session meter, the timeline stream, the TimingEngine
 * and the sound guide. The engine's JumpCompleted and CycleFinished events become ChartRecords,
 * kept newest first, which drive the grid, picker, charts and counters. Bindings and
 * TrainingOptions persist in settings.xml; session and power changes pause through a request
 * marshalled to the UI thread, and the internal Validate and Save methods replay scripted inputs
 * through these same paths.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Media;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;

namespace MagPang
{
    /// <summary>
    /// Measurement state is read and written on the form's UI thread. The SystemEvents handlers
    /// reach it only through RequestPause, which touches pendingPauseAt and the guide before
    /// handing the rest to BeginInvoke. The internal Validate methods drive the private paths
    /// directly and restore options afterwards.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// True when the window was built without reading settings. Such a window gets a silent
        /// guide, skips hook installation and event subscription in OnShown, and is shown without
        /// taking focus, so it only renders and replays scripted data.
        /// </summary>
        private readonly bool previewOnly;
        /// <summary>
        /// The live sequence judge. Scripted and real input reach it through FeedMappedInput, the
        /// shared-key branch of FeedPhysicalInput and the Reset calls in ToggleRunning, Pause and
        /// ClearHistory. LoadDemoData builds its own TimingEngine, so demo history never changes
        /// this engine's stage.
        /// </summary>
        private readonly TimingEngine engine = new TimingEngine();
        /// <summary>
        /// Session clock and completion rates. FeedMappedInput passes it only measured edges,
        /// OnJumpCompleted records completions, and Pause and Reset freeze or clear it. The checks
        /// expect the first measured press to start the clock and a bare release not to start it.
        /// </summary>
        private readonly TrainingSessionMeter session = new TrainingSessionMeter();
        /// <summary>
        /// Raw input stream and per-attempt cycle groups, drawn by timingChart. The checks in
        /// ValidateTrainingUI expect times relative to the first measured press. With that press at
        /// tick 1000, a charge at 1200 becomes StartMs 200 and OriginTick reads 1000.
        /// </summary>
        private readonly LiveTimelineStream timeline = new LiveTimelineStream();
        /// <summary>
        /// Schedules cue sounds from engine progress. The default instance is handed a predicate
        /// that is true only while no cross-thread pause request is pending; preview windows get a
        /// silent instance instead.
        /// </summary>
        private readonly TimingGuide timingGuide;
        /// <summary>
        /// Active settings. ApplyTrainingOptions replaces this with a validated clone, so the
        /// object a caller passed stays theirs and later edits to it change nothing here until it
        /// is applied again.
        /// </summary>
        private TrainingOptions trainingOptions = new TrainingOptions();
        /// <summary>
        /// Skill to bound key, always holding all five skills. Magnum and DoubleFang may hold the
        /// same key, which HasSharedAttackKey detects. CaptureMapping and ReadKeyMappings store
        /// normalized keys, so generic modifier aliases become side-specific codes.
        /// </summary>
        private readonly Dictionary<Skill, Keys> mapping = new Dictionary<Skill, Keys>();
        private readonly Dictionary<Skill, Button> mappingButtons = new Dictionary<Skill, Button>();
        /// <summary>
        /// Normalized key codes currently held down. ProcessRawInput adds a code on its first press
        /// and removes it on release. A press whose code is already present is treated as
        /// auto-repeat and dropped before any timing, capture or F8/F9 handling.
        /// </summary>
        private readonly HashSet<int> physicalDown = new HashSet<int>();
        /// <summary>
        /// Once OnShown starts it, this ticks on the UI thread every 33 ms. Each tick first drains
        /// the hook queue and then repaints the live labels and timeline.
        /// </summary>
        private readonly System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer();
        /// <summary>
        /// Null until OnShown succeeds, and always null in preview windows. ProcessQueue,
        /// ToggleRunning and BeginMapping return early while it is null, so scripted runs set
        /// running directly instead.
        /// </summary>
        private KeyboardHook hook;
        /// <summary>
        /// The skill waiting for a new key during rebinding. While it is set, ProcessCmdKey
        /// swallows every key, WndProc swallows the bare-Alt menu, and ProcessRawInput sends
        /// presses to CaptureMapping instead of timing them.
        /// </summary>
        private Skill? captureSkill;
        private bool running;
        /// <summary>
        /// True only inside the constructor. While it is set, ApplyTrainingOptions takes its tab
        /// from TabOrder[0] instead of reading the tab control's current selection.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Records whether the two SystemEvents handlers were attached, so Dispose detaches them
        /// only when attached and only once.
        /// </summary>
        private bool subscribed;
        /// <summary>
        /// Set while the modal settings dialog is open. ProcessRawInput drops all input, and
        /// ToggleRunning and OpenTrainingSettings refuse to run, so no measurement or second dialog
        /// can start underneath it.
        /// </summary>
        private bool editingTraining;
        private Button startButton;
        private Label stateLabel;
        private Label inputLabel;
        private Label currentLabel;
        private Label latestLabel;
        private Label averageLabel;
        private Label bestLabel;
        private Label countsLabel;
        private Label coachLabel;
        private Label targetHeader;
        private Label targetSummary;
        private Label elapsedLabel;
        private Label completedRateLabel;
        private Label validRateLabel;
        private Label latestGoalLabel;
        private FlowLayoutPanel judgementTags;
        private TextBox detailsLabel;
        private Label cancelSummary;
        private DataGridView history;
        private LiveTimelineView timingChart;
        private IntervalChart intervalChart;
        private TrendChart trendChart;
        private TabControl chartTabs;
        private ComboBox recordPicker;
        private CheckBox followLatestBox;
        /// <summary>
        /// The record shown in the charts, picker and detail pane. Only SelectRecord sets it, and
        /// ClearHistory clears it.
        /// </summary>
        private ChartRecord selectedRecord;
        /// <summary>
        /// A record created by OnJumpCompleted whose attempt has not yet reached CycleFinished.
        /// FindRecord checks it first, so repeated completion events for one attempt resolve to it.
        /// Pause, ClearHistory and the finalizing OnCycleFinished drop the link.
        /// </summary>
        private ChartRecord pendingJumpRecord;
        /// <summary>
        /// Tick of a pause requested from a SystemEvents thread, or -1 when there is none. It is
        /// accessed through Interlocked. While it is non-negative, every displayed clock is capped
        /// at it and ProcessRawInput drops inputs stamped at or after it.
        /// </summary>
        private long pendingPauseAt = -1;
        /// <summary>
        /// Inputs stamped at or before this tick are discarded. OpenTrainingSettings and
        /// RequestPause advance it to the current tick, so keys pressed while those were running
        /// cannot begin the next measurement.
        /// </summary>
        private long inputIgnoreThrough = -1;
        /// <summary>
        /// Guards the picker, follow box and grid selection handlers. Code sets it while changing
        /// those controls, so programmatic selection neither re-enters SelectRecord nor unchecks
        /// following.
        /// </summary>
        private bool suppressSelection;
        /// <summary>
        /// attempts numbers every record, completed or aborted. completedCount counts jump
        /// completions and is split into validCount and invalidCount. An aborted attempt adds to
        /// attempts and invalidCount only. The goal counts move only for completed jumps.
        /// </summary>
        private int attempts, validCount, invalidCount, goalPassCount, goalFailCount, completedCount;
        /// <summary>
        /// Sum of valid jump completion times, divided by validCount for the average label. Valid
        /// jumps of 440 and 500 ms give 940 / 2, shown as 470.0 ms.
        /// </summary>
        private double validTotal;
        /// <summary>
        /// Shortest valid jump completion time; null until the first valid cycle and after
        /// ClearHistory.
        /// </summary>
        private long? best;
        /// <summary>
        /// Temporary status text. UpdateLiveView shows it in place of the live prompt until
        /// GetTickCount64 passes noticeUntil. SetNotice places that deadline 4500 ms ahead and
        /// LoadSettings 10000 ms ahead.
        /// </summary>
        private string notice;
        private long noticeUntil;
        private readonly ToolTip judgementToolTip = new ToolTip();
        /// <summary>
        /// Every chart tab page by kind, filled once by AddChartTab. ApplyTrainingOptions rebuilds
        /// the tab order from it and reselects the previously selected kind through it.
        /// </summary>
        private readonly Dictionary<ChartTabKind, TabPage> tabPages = new Dictionary<ChartTabKind, TabPage>();
        /// <summary>
        /// settings.xml in the application base directory. The constructor reads it once; key
        /// captures and applied settings dialogs rewrite it.
        /// </summary>
        private readonly string settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml");
        /// <summary>
        /// Records newest first, at most 200. Index 0 is the latest attempt whether it completed or
        /// was aborted; LatestCompletedOrFirst skips aborted ones.
        /// </summary>
        private readonly List<ChartRecord> graphRecords = new List<ChartRecord>();

        /// <summary>
        /// Application constructor: reads settings.xml and gets the sounding guide and, once shown,
        /// the keyboard hook.
        /// </summary>
        public MainForm() : this(true)
        {
        }

        /// <summary>
        /// readSettings false builds a preview window with default keys, a silent guide and no
        /// hook. The steps run in dependency order: default mapping, then loaded settings, so
        /// BuildView labels the key buttons with the loaded keys; ApplyTrainingOptions after the
        /// controls it writes exist; engine events and the timer last.
        /// </summary>
        internal MainForm(bool readSettings)
        {
            previewOnly = !readSettings;
            timingGuide = previewOnly
                ? TimingGuide.CreateSilent()
                : TimingGuide.CreateDefault(() => Interlocked.Read(ref pendingPauseAt) < 0);
            // loading stays true until the end, so ApplyTrainingOptions selects the first
            // configured tab rather than whatever the freshly built tab control has selected.
            loading = true;
            mapping[Skill.Magnum] = Keys.A;
            mapping[Skill.DoubleFang] = Keys.S;
            mapping[Skill.Ducking] = Keys.D;
            mapping[Skill.Sway] = Keys.F;
            mapping[Skill.Jump] = Keys.C;
            // LoadSettings may overwrite both mapping and trainingOptions. On failure it keeps
            // whatever defaults were not yet replaced and posts a ten-second notice.
            if (readSettings) LoadSettings();

            Text = "매그팡 프레스 머신";
            BackColor = Palette.Background;
            ForeColor = Palette.Text;
            Font = new Font("Malgun Gothic", 9F);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1250, 870);
            MinimumSize = new Size(1130, 780);

            // Must run before ApplyTrainingOptions, which writes to labels, the tab control,
            // timingChart and cancelSummary created here.
            BuildView();
            ApplyTrainingOptions(trainingOptions, false);
            // The guide is shown the engine's state after the cycle ends, before the record is
            // stored and the views refresh.
            engine.CycleFinished += result =>
            {
                ObserveGuideProgress();
                OnCycleFinished(result);
            };
            // JumpCompleted arrives when a jump finishes a cycle, and CycleFinished may arrive
            // later for the same attempt. FindRecord links the two through SameAttempt so the
            // attempt is counted once.
            engine.JumpCompleted += OnJumpCompleted;
            // 33 ms gives roughly thirty updates a second. Each tick drains queued key events
            // before redrawing, so labels never lag behind input already received.
            refresh.Interval = 33;
            refresh.Tick += delegate { ProcessQueue(); UpdateLiveView(); };
            loading = false;
            // Fills the live labels once, because the timer that normally does this only starts in
            // OnShown.
            UpdateLiveView();
        }

        /// <summary>
        /// Forces handle creation and layout, then checks structure. It expects five key buttons,
        /// fourteen grid columns matching RecordCells, the timeline view bound to this window's
        /// stream, and four chart tabs.
        /// </summary>
        internal bool ValidateView()
        {
            CreateControl();
            PerformLayout();
            return mappingButtons.Count == 5 && history.Columns.Count == 14 &&
                   ReferenceEquals(timingChart.Stream, timeline) && chartTabs.TabPages.Count == 4;
        }

        /// <summary>
        /// Replays twelve synthetic cycles through a private TimingEngine wired to the same record
        /// handlers. This yields realistic history without the live engine or hook. Options are
        /// applied unsaved, and at the end the session and timeline are frozen at the last restart
        /// tick so the view stays still.
        /// </summary>
        internal void LoadDemoData()
        {
            // Goal 500 ±50 with stage minimums 80, 180 and 150 ms. With the jump list below, 450
            // counts as a pass in ValidateGraphs, so the lower edge of the window is inclusive.
            TrainingOptions demoOptions = trainingOptions.Clone();
            demoOptions.TargetCycleMs = 500;
            demoOptions.ToleranceMs = 50;
            demoOptions.ChargeToMagnumMinMs = 80;
            demoOptions.MagnumToDoubleMinMs = 180;
            demoOptions.DoubleToReleaseMinMs = 150;
            ApplyTrainingOptions(demoOptions, false);
            ClearHistory();
            session.Reset(true);
            // Arms the timeline with no held skills, so nothing waits for a release and the first
            // scripted press at tick 0 opens the stream.
            timeline.Arm(new Skill[0]);
            TimingEngine sample = new TimingEngine();
            sample.ConfigureMinimumDelays(
                demoOptions.ChargeToMagnumMinMs,
                demoOptions.MagnumToDoubleMinMs,
                demoOptions.DoubleToReleaseMinMs);
            sample.CycleFinished += OnCycleFinished;
            sample.JumpCompleted += OnJumpCompleted;
            // Jump completion time in ms for each cycle. Against 500 ±50, 541 through 450 pass,
            // while 620, 582 and 440 miss. The 475 and 500 cycles are made invalid by their own
            // timings below. That gives the 7 passes and 5 fails ValidateGraphs expects.
            int[] jumps = new[] { 620, 582, 541, 508, 490, 476, 460, 455,
                                  450, 440, 475, 500 };
            const long origin = 0;
            long nextStart = origin;
            Skill nextSkill = Skill.Ducking;
            FeedDemoInput(sample, nextSkill, true, nextStart);
            for (int i = 0; i < jumps.Length; i++)
            {
                bool last = i == jumps.Length - 1;
                int jump = jumps[i];
                // The Magnum delay grows with slower jumps: 80 + (jump − 410) / 4 in integer
                // division, floored at zero extra. So 620 gives 80 + 52 = 132 ms and 440 gives 80
                // + 7 = 87 ms. The last cycle uses 78, two below the 80 minimum, to produce a
                // first-stage failure.
                long magnumDown = nextStart + (last ? 78 : 80 + Math.Max(0, (jump - 410) / 4));
                // Jump press tick. Because the charge started at nextStart, the jump completion
                // time equals jump.
                long doubleUp = nextStart + jump;
                // For ordinary cycles the charge key is released on the jump tick. The last cycle
                // releases at +453, so its stages read 78, 94 and 281 ms, with 47 ms left before
                // its jump at +500.
                long restart = last ? nextStart + 453 : doubleUp;
                // A DoubleFang press 150 ms before the release meets the third-stage minimum
                // exactly. In the last cycle 172 − 78 gives 94 ms between the attacks, far below
                // the 180 ms second-stage minimum.
                long doubleDown = last ? nextStart + 172 : restart - 150;
                FeedDemoInput(sample, Skill.Magnum, true, magnumDown);
                FeedDemoInput(sample, Skill.Magnum, false, magnumDown + 36);
                FeedDemoInput(sample, Skill.DoubleFang, true, doubleDown);
                FeedDemoInput(sample, Skill.DoubleFang, false, doubleDown + 32);
                FeedDemoInput(sample, nextSkill, false, restart);
                FeedDemoInput(sample, Skill.Jump, true, doubleUp);
                FeedDemoInput(sample, Skill.Jump, false, doubleUp + 10);
                // Charges alternate between Ducking and Sway, so each restart presses a key that
                // is not still held from the cycle before.
                Skill restartSkill = nextSkill == Skill.Ducking ? Skill.Sway : Skill.Ducking;
                // The next charge follows the jump by 30 ms, the restart minimum. After cycle
                // index 9 the gap is only 20 ms. That makes the next, 475 ms cycle invalid, so it
                // counts as a goal fail although 475 lies inside the window.
                nextStart = doubleUp + (i == 9 ? 20 : 30);
                // The last cycle starts no successor, so no attempt is left open when the clocks
                // freeze.
                if (!last) FeedDemoInput(sample, restartSkill, true, nextStart);
                nextSkill = restartSkill;
            }
            // Freezes both clocks 30 ms after the last jump. The twelve jumps total 5997 ms and
            // the eleven restart gaps 320 ms (ten of 30, one of 20), so the final 30 ms tail gives
            // the 6347 ms ValidateTrainingUI checks.
            session.Pause(nextStart);
            timeline.Pause(nextStart);
            timingChart.RefreshTimeline();
            UpdateSessionView(nextStart);
            // Overwrites the live labels so the frozen view reads as sample input rather than a
            // measurement.
            stateLabel.Text = "예시 입력 · 실제 측정 기록 아님";
            currentLabel.Text = "미리보기용 가상 입력입니다. 실제 게임 입력을 발생시키지 않습니다.";
            inputLabel.Text = "예시 12회 · 목표 500 ±50ms · 단계별 실패와 재차지 30ms 판정";
        }

        /// <summary>
        /// Follows FeedMappedInput's order (session, timeline, engine, then cycle grouping) but
        /// uses the given engine and skips the running check. Demo data therefore flows while
        /// measurement is stopped and without the guide.
        /// </summary>
        private void FeedDemoInput(TimingEngine sample, Skill skill, bool isDown, long timestamp)
        {
            if (IsMeasuredInput(skill, isDown)) session.ObserveInput(isDown, timestamp);
            timeline.Append(skill, isDown, timestamp, KeyName(mapping[skill]));
            sample.Feed(skill, isDown, timestamp);
            // Progress without a jump time means an attempt is in flight, so its timeline group is
            // opened or continued here until the jump closes it.
            if (sample.Progress != null && !sample.Progress.JumpAt.HasValue)
            {
                timeline.BeginCycle(sample.Progress);
            }
        }

        /// <summary>
        /// Builds one valid, completed CycleResult on a throwaway engine with default delay
        /// settings. Magnum comes at +80, DoubleFang 150 ms before the charge release, and the jump
        /// at +duration. For duration 440 with releaseToJump 0, the stages are 80, 210 and 150 ms
        /// and the charge is held 440 ms.
        /// </summary>
        private static CycleResult FreshTestCycle(long attemptId, long startedAt, long duration, long releaseToJump = 0)
        {
            TimingEngine engine = new TimingEngine();
            CycleResult completed = null;
            engine.JumpCompleted += delegate(CycleResult result) { completed = result; };
            long jumpTime = startedAt + duration;
            long releaseTime = jumpTime - releaseToJump;
            long pressTime = releaseTime - 150;
            engine.Feed(Skill.Ducking, true, startedAt);
            engine.Feed(Skill.Magnum, true, startedAt + 80);
            engine.Feed(Skill.Magnum, false, startedAt + 81);
            engine.Feed(Skill.DoubleFang, true, pressTime);
            engine.Feed(Skill.DoubleFang, false, pressTime + 1);
            engine.Feed(Skill.Ducking, false, releaseTime);
            engine.Feed(Skill.Jump, true, jumpTime);
            // Guards the helper's own premise, so a failing caller check points at the behaviour
            // it exercises rather than at a rejected sample.
            if (completed == null || !completed.IsValid)
                throw new InvalidOperationException("The synthetic test cycle must complete with valid timing.");
            // Replaces the engine's id so the caller controls SameAttempt matching; feeding this
            // same object twice must then count as one attempt.
            completed.AttemptId = attemptId;
            return completed;
        }

        /// <summary>
        /// Uses the demo history to check record bookkeeping and chart drawing. A manual selection
        /// must survive new results, and duplicate completion events must count once. Following
        /// must resume when rechecked, aborted attempts must not take over the charts, and
        /// ClearHistory must empty every view.
        /// </summary>
        internal void ValidateGraphs()
        {
            LoadDemoData();
            // Twelve cycles with ten valid, two invalid, seven goal passes and five goal fails;
            // each figure is traced in LoadDemoData's comments.
            if (graphRecords.Count != 12 || completedCount != 12 || validCount != 10 ||
                invalidCount != 2 || goalPassCount != 7 || goalFailCount != 5 ||
                timeline.CycleCount != 12)
                throw new InvalidOperationException("Graph sample statistics are incorrect.");
            ChartRecord manual = graphRecords[3];
            // A manual selection unchecks follow-latest, so the completion fed below must leave
            // every chart on this record.
            SelectRecord(manual, true);
            CycleResult fresh = FreshTestCycle(10000, 10000, 440, 0);
            // Two JumpCompleted events and one CycleFinished for the same attempt id and start
            // tick must add exactly one record, taking the count from 12 to 13.
            OnJumpCompleted(fresh);
            OnJumpCompleted(fresh);
            OnCycleFinished(fresh);
            if (graphRecords.Count != 13 || completedCount != 13 ||
                !ReferenceEquals(selectedRecord, manual) ||
                !ReferenceEquals(timingChart.Record, manual) ||
                !ReferenceEquals(intervalChart.Record, manual) ||
                !ReferenceEquals(trendChart.SelectedRecord, manual))
                throw new InvalidOperationException("A new input replaced a manually selected chart or duplicated completion.");
            // Setting Checked fires the box's handler, which selects LatestCompletedOrFirst: the
            // newest completed record, at index 0.
            followLatestBox.Checked = true;
            if (!ReferenceEquals(selectedRecord, graphRecords[0]))
                throw new InvalidOperationException("Following the latest completed record did not resume.");
            // An attempt without JumpCompletionMs. OnCycleFinished stores it as an aborted,
            // finalized record, but LatestCompletedOrFirst skips it, so the selection must stay
            // where it was.
            CycleResult aborted = new CycleResult {
                AttemptId = 10002, StartedAt = 11000,
                ChargeSkill = Skill.Ducking, ElapsedMs = 30,
                Inputs = new List<SkillInput> { new SkillInput { Skill = Skill.Ducking, IsDown = true, OffsetMs = 0 } },
                Errors = new List<string> { "미리보기 중단" }
            };
            ChartRecord latest = selectedRecord;
            OnCycleFinished(aborted);
            if (!ReferenceEquals(selectedRecord, latest))
                throw new InvalidOperationException("An aborted attempt replaced the latest completed chart.");
            ChartRecord alternate = graphRecords[0];
            ChartRecord invalid = null;
            foreach (ChartRecord record in graphRecords)
                if (record.Result.JumpCompletionMs.HasValue && !record.Result.IsValid) { invalid = record; break; }
            // A null record, the latest valid one, the first invalid completion and the newest
            // record cover the empty and populated drawing paths of both charts at two sizes each.
            foreach (ChartRecord record in new ChartRecord[] { null, latest, invalid, alternate })
            {
                RenderForTest(new TimingChart { Record = record });
                RenderForTest(new IntervalChart { Record = record });
            }
            // Trend charts with no records, one record and all records cover the empty,
            // single-point and full plotting cases.
            RenderForTest(new TrendChart { Records = new List<ChartRecord>() });
            RenderForTest(new TrendChart { Records = new List<ChartRecord> { alternate } });
            RenderForTest(new TrendChart { Records = new List<ChartRecord> { latest } });
            RenderForTest(new TrendChart { Records = new List<ChartRecord>(graphRecords), SelectedRecord = manual });
            RenderForTest(new LiveTimelineView { Stream = new LiveTimelineStream() });
            LiveTimelineView navigation = new LiveTimelineView
            {
                Stream = timeline,
                SkillOrder = trainingOptions.SkillOrder
            };
            ChartRecord latestTiming = graphRecords[graphRecords.Count - 1];
            // Revealing a past record must leave live following. A later change of Record must not
            // move the viewport the reveal chose.
            navigation.RevealRecord(latestTiming);
            long detachedViewport = navigation.ViewportStartMs;
            if (navigation.FollowLatest || !ReferenceEquals(navigation.Record, latestTiming))
                throw new InvalidOperationException("Revealing a past record must disable live following.");
            navigation.Record = manual;
            navigation.RefreshTimeline();
            if (navigation.FollowLatest || navigation.ViewportStartMs != detachedViewport)
                throw new InvalidOperationException("Changing the selected record moved the manually chosen live viewport.");
            RenderForTest(navigation);
            // A reset must empty records, picker, chart bindings and the raw stream, including its
            // origin and cycle groups.
            ClearHistory();
            if (graphRecords.Count != 0 || selectedRecord != null ||
                recordPicker.Items.Count != 0 || timingChart.Record != null ||
                timeline.Count != 0 || timeline.HasOrigin || timeline.CycleCount != 0)
                throw new InvalidOperationException("Clearing records did not clear the charts and live input history.");
        }

        /// <summary>
        /// Checks the frozen demo session, option changes that reorder skills and tabs without
        /// touching history, and rejection of impossible options. It also checks that the settings
        /// dialog copies its options, and how the session clock, jump counting and restart gaps
        /// respond to scripted live inputs.
        /// </summary>
        internal void ValidateTrainingUI()
        {
            LoadDemoData();
            TrainingOptions demoOptions = trainingOptions.Clone();
            TrainingSessionSnapshot demoSession = session.Snapshot(100000);
            // 6347 ms is the demo's frozen elapsed time. Snapshot at tick 100000 must not advance
            // it, because the session was paused at that figure.
            if (demoSession.ElapsedMs != 6347 || demoSession.CompletedCount != 12 ||
                demoSession.ValidCount != 10 || timeline.EndMs != 6347 || timeline.IsMeasuring)
                throw new InvalidOperationException("The demo session lost elapsed time, completed cycles or its frozen timeline.");
            ChartRecord manual = graphRecords[3];
            SelectRecord(manual, true);
            chartTabs.SelectedTab = tabPages[ChartTabKind.Intervals];
            TrainingOptions options = demoOptions.Clone();
            options.TargetCycleMs = 600;
            options.ToleranceMs = 25;
            // Reversing both orders must move timeline rows and tab pages, while the selected tab
            // and record stay, and saved records keep the 500 ±50 they were captured with.
            options.SkillOrder.Reverse();
            options.TabOrder.Reverse();
            ApplyTrainingOptions(options, false);
            for (int i = 0; i < options.SkillOrder.Count; i++)
                if (timingChart.SkillOrder[i] != options.SkillOrder[i])
                    throw new InvalidOperationException("The timeline did not adopt the chosen skill order.");
            for (int i = 0; i < options.TabOrder.Count; i++)
                if ((ChartTabKind)chartTabs.TabPages[i].Tag != options.TabOrder[i])
                    throw new InvalidOperationException("The chart tabs did not adopt the chosen order.");
            if (!ReferenceEquals(chartTabs.SelectedTab, tabPages[ChartTabKind.Intervals]) ||
                !ReferenceEquals(selectedRecord, manual) || manual.TargetCycleMs != 500 || manual.ToleranceMs != 50)
                throw new InvalidOperationException("Changing display settings changed a saved target or the selected record.");
            // A completion after the change must capture 600 ±25, while the manually selected
            // record keeps 500 ±50 and stays on the timeline chart.
            OnJumpCompleted(FreshTestCycle(10001, 12000, 600));
            ChartRecord newest = graphRecords[0];
            if (newest.TargetCycleMs != 600 || newest.ToleranceMs != 25 ||
                manual.TargetCycleMs != 500 || manual.ToleranceMs != 50 ||
                !ReferenceEquals(timingChart.Record, manual))
                throw new InvalidOperationException("Targets and tolerances must be captured separately for each record.");
            TrainingOptions unsafeOptions = options.Clone();
            // 439 lies below the 440 floor the settings inputs use. ApplyTrainingOptions must
            // throw before replacing the active options, and a negative tolerance likewise.
            unsafeOptions.TargetCycleMs = 439;
            bool rejected = false;
            try { ApplyTrainingOptions(unsafeOptions, false); }
            catch (ArgumentException) { rejected = true; }
            if (!rejected || trainingOptions.TargetCycleMs != 600)
                throw new InvalidOperationException("An impossible target changed the active training options.");
            unsafeOptions = options.Clone();
            unsafeOptions.ToleranceMs = -1;
            rejected = false;
            try { ApplyTrainingOptions(unsafeOptions, false); }
            catch (ArgumentException) { rejected = true; }
            if (!rejected || trainingOptions.TargetCycleMs != 600 || trainingOptions.ToleranceMs != 25)
                throw new InvalidOperationException("A negative tolerance changed the active training options.");
            RenderForTest(new TimingChart { Record = manual, SkillOrder = options.SkillOrder });
            RenderForTest(new TrendChart { Records = new List<ChartRecord>(graphRecords), SelectedRecord = manual });
            // A record whose target is long.MaxValue checks that both charts can draw extreme
            // target values without failing.
            ChartRecord saturated = new ChartRecord
            {
                Result = manual.Result, Attempt = 100,
                KeyLabels = manual.KeyLabels,
                TargetCycleMs = long.MaxValue
            };
            RenderForTest(new TimingChart { Record = saturated, SkillOrder = options.SkillOrder });
            RenderForTest(new TrendChart { Records = new List<ChartRecord> { saturated, manual } });
            // The dialog must edit its own copy: SelectedOptions.SkillOrder may not be the
            // caller's list object.
            using (TrainingSettingsForm settingsForm = new TrainingSettingsForm(options, false))
            {
                PrepareOffscreen(settingsForm);
                using (Bitmap bitmap = new Bitmap(settingsForm.Width, settingsForm.Height))
                    settingsForm.DrawToBitmap(bitmap, new Rectangle(0, 0, settingsForm.Width, settingsForm.Height));
                if (settingsForm.SelectedOptions.TargetCycleMs != 600 ||
                    settingsForm.SelectedOptions.ToleranceMs != 25 ||
                    ReferenceEquals(settingsForm.SelectedOptions.SkillOrder, options.SkillOrder))
                    throw new InvalidOperationException("The settings dialog must edit an independent copy of the target and order.");
            }

            // Sets running directly, bypassing ToggleRunning's hook requirement, so
            // FeedMappedInput accepts the scripted inputs below.
            running = true;
            ClearHistory();
            // A release is not a measured input, so it must start neither the session clock nor
            // the timeline. The stray DoubleFang press at 1000 does both, making 1000 the origin.
            FeedMappedInput(Skill.Magnum, false, 900);              // not a cycle input
            if (session.Snapshot(950).IsMeasuring || timeline.HasOrigin)
                throw new InvalidOperationException("A key release started the session clock or timeline.");
            FeedMappedInput(Skill.DoubleFang, true, 1000);          // stray double press
            FeedMappedInput(Skill.DoubleFang, false, 1001);
            FeedMappedInput(Skill.Ducking, true, 1200);
            FeedMappedInput(Skill.Magnum, true, 1280);
            FeedMappedInput(Skill.Magnum, false, 1310);
            FeedMappedInput(Skill.DoubleFang, true, 1460);
            FeedMappedInput(Skill.DoubleFang, false, 1490);
            FeedMappedInput(Skill.Ducking, false, 1610);
            FeedMappedInput(Skill.Jump, true, 1640);
            // Charge at 1200 and jump at 1640 give 440 ms. That counts as a valid completion at
            // the jump press even though it misses the 600 ±25 goal.
            if (graphRecords.Count != 1 || graphRecords[0].Result.JumpCompletionMs != 440 ||
                graphRecords[0].GoalPassed ||
                session.Snapshot(1640).CompletedCount != 1 ||
                session.Snapshot(1640).ValidCount != 1 ||
                validTotal != 440 || best != 440)
                throw new InvalidOperationException("Jump-down must immediately count one valid cycle independently of the goal target.");
            // Group bounds are relative to the origin tick 1000, so this cycle spans 200 to 640
            // and keeps its failed goal verdict.
            LiveTimelineCycle firstCycle = timeline.GetCycle(0);
            if (firstCycle.StartMs != 200 || firstCycle.EndMs != 640 ||
                firstCycle.JumpCompletionMs != 440 ||
                firstCycle.State != LiveTimelineCycleState.Failure)
                throw new InvalidOperationException("Cycle grouping must use stream-relative coordinates and retain a failed target verdict.");
            FeedMappedInput(Skill.Jump, false, 1650);
            // Jump at 1640 and a new charge at 1660 leave a 20 ms gap. It belongs to the new
            // attempt's progress and leaves the finished record valid with no violations.
            FeedMappedInput(Skill.Ducking, true, 1660);          // next cycle starts 20ms after the jump
            if (engine.Progress == null || engine.Progress.RestartGapMs != 20 ||
                !graphRecords[0].Result.IsValid ||
                graphRecords[0].Result.Violations.Count != 0)
                throw new InvalidOperationException("An early restart must belong to the new attempt and leave the completed cycle intact.");
            Pause("훈련 집계 검증", 1660);
            // Pausing at 1660 fixes elapsed time at 660 ms from the origin 1000. One completion in
            // 0.66 s gives 1000 / 660 ≈ 1.515 completions per second.
            TrainingSessionSnapshot rate = session.Snapshot(9000);
            if (rate.ElapsedMs != 660 || rate.CompletedCount != 1 || rate.ValidCount != 1 ||
                !rate.CompletedPerSecond.HasValue ||
                Math.Abs(rate.CompletedPerSecond.Value - (1000.0 / 660.0)) > 0.000001 ||
                graphRecords.Count != 1 || graphRecords[0].Result.JumpCompletionMs != 440 ||
                validTotal != 440 || timeline.OriginTick != 1000 || timeline.EndMs != 660 ||
                timeline.GetCycle(0).EndMs != 640 || timeline.GetCycle(0).JumpCompletionMs != 440)
                throw new InvalidOperationException("Session time must include the first wrong press and restart must not add a second completion.");
            // After a reset the snapshot must read zero and the stream must have no origin; the
            // original demo options are reapplied afterwards.
            ClearHistory();
            if (session.Snapshot(9000).ElapsedMs != 0 || session.Snapshot(9000).CompletedCount != 0 || timeline.HasOrigin)
                throw new InvalidOperationException("Resetting the view left stale session statistics or timeline data.");
            ApplyTrainingOptions(demoOptions, false);
        }

        /// <summary>
        /// Replays jump-judgement edge cases. It covers a completion exactly on the goal, a restart
        /// on the same tick as the jump, a 90 ms gap from release to jump, and a cycle whose total
        /// meets the goal while two stages fail.
        /// </summary>
        internal void ValidateJumpJudgementUI()
        {
            TrainingOptions original = trainingOptions.Clone();
            TrainingOptions options = original.Clone();
            options.TargetCycleMs = 440; options.ToleranceMs = 50;
            ApplyTrainingOptions(options, false);
            // Options go in with the window stopped; ClearHistory then runs with running set, so
            // session, timeline and engine are armed for the scripted inputs.
            running = true; ClearHistory();

            FeedMappedInput(Skill.Ducking, true, 1000);
            FeedMappedInput(Skill.Magnum, true, 1080);
            FeedMappedInput(Skill.Magnum, false, 1100);
            FeedMappedInput(Skill.DoubleFang, true, 1260);      // release->jump 30ms
            FeedMappedInput(Skill.DoubleFang, false, 1280);
            FeedMappedInput(Skill.Ducking, false, 1410);
            // Charge at 1000 and jump at 1440 make 440 ms, exactly the 440 target with ±50. The
            // record must pass and be counted at once.
            FeedMappedInput(Skill.Jump, true, 1440);            // 440 ms, exactly the goal
            ChartRecord pass = graphRecords[0];
            if (attempts != 1 || history.Rows.Count != 1 || !pass.GoalPassed || goalPassCount != 1 || goalFailCount != 0 ||
                !pass.Result.IsValid || session.Snapshot(1440).CompletedCount != 1 ||
                session.Snapshot(1440).ValidCount != 1 || validTotal != 440 || !latestGoalLabel.Text.StartsWith("통과"))
                throw new InvalidOperationException("The valid 440 ms jump must pass and count immediately.");

            // A repeated jump press and a Sway charge on the same tick 1440 must leave the earlier
            // success frozen. The Sway opens a separate attempt with a restart gap of 0 ms.
            FeedMappedInput(Skill.Jump, true, 1440);
            FeedMappedInput(Skill.Sway, true, 1440);
            FeedMappedInput(Skill.Jump, false, 1441);
            if (graphRecords.Count != 1 || !ReferenceEquals(graphRecords[0], pass) ||
                !pass.GoalPassed || !pass.RecoveryFinalized || !pass.Result.IsValid ||
                goalPassCount != 1 || attempts != 1 || history.Rows.Count != 1 ||
                validTotal != 440 || session.Snapshot(1441).CompletedCount != 1 ||
                session.Snapshot(1441).ValidCount != 1 || engine.Progress == null ||
                engine.Progress.ChargeSkill != Skill.Sway || engine.Progress.StartTime != 1440 ||
                engine.Progress.RestartGapMs != 0 || pass.Result.Violations.Count != 0)
                throw new InvalidOperationException("Same-time restart must leave the earlier success frozen and begin a separate attempt.");

            FeedMappedInput(Skill.Magnum, true, 1520);
            FeedMappedInput(Skill.Magnum, false, 1540);
            FeedMappedInput(Skill.DoubleFang, true, 1730);
            FeedMappedInput(Skill.DoubleFang, false, 1750);
            FeedMappedInput(Skill.Sway, false, 1880);
            // Sway at 1440 to jump at 1880 is again 440 ms, but the new attempt's 0 ms restart gap
            // is 30 ms short. So only this second record fails, with a single RestartGap
            // violation.
            FeedMappedInput(Skill.Jump, true, 1880);            // 440 ms, still in the same boundary window
            ChartRecord fail = graphRecords[0];
            SelectRecord(fail, false);
            bool restartTag = false;
            // Judgement tags carry their CycleViolation in Tag, so the numbers can be read back:
            // actual 0, minimum 30, delta −30, with the tag text showing both.
            foreach (Control tag in judgementTags.Controls)
            {
                CycleViolation failure = tag.Tag as CycleViolation;
                if (failure == null || failure.Kind != CycleViolationKind.RestartGap) continue;
                if (failure.ActualMs == 0 && failure.MinimumMs == 30 && failure.DeltaMs == -30 &&
                    tag is Label && tag.Text.Contains("0ms") && tag.Text.Contains("30ms 부족"))
                    restartTag = true;
            }
            if (graphRecords.Count != 2 ||
                completedCount != 2 || validCount != 1 || goalPassCount != 1 || goalFailCount != 1 ||
                fail.Result.IsValid || fail.GoalPassed || fail.Result.JumpCompletionMs != 440 ||
                fail.Result.ReleaseToJumpMs != 0 ||
                fail.Result.Violations.Count != 1 ||
                !restartTag || !pass.GoalPassed || !pass.Result.IsValid ||
                pass.Result.Violations.Count != 0 ||
                timeline.GetCycle(0).State != LiveTimelineCycleState.Success ||
                timeline.GetCycle(1).State != LiveTimelineCycleState.Failure ||
                validTotal != 440)
                throw new InvalidOperationException("The restart failure and its numeric tag must belong only to the new completed cycle.");
            Pause("점프 판정 검증", 1880);

            // The first ClearHistory runs while paused and the second after running is set again.
            // Only the second one arms the timeline and engine for measurement.
            ClearHistory();
            options.TargetCycleMs = 500;
            ApplyTrainingOptions(options, false);
            running = true; ClearHistory();
            FeedMappedInput(Skill.Sway, true, 2000);
            FeedMappedInput(Skill.Magnum, true, 2080);
            FeedMappedInput(Skill.Magnum, false, 2100);
            FeedMappedInput(Skill.DoubleFang, true, 2260);
            FeedMappedInput(Skill.DoubleFang, false, 2280);
            FeedMappedInput(Skill.Sway, false, 2410);
            // 2000 to 2500 is 500 ms against 500 ±50. The release at 2410 leaves 90 ms before the
            // jump, and the record must still pass and survive pausing on the jump tick.
            FeedMappedInput(Skill.Jump, true, 2500);
            ChartRecord passAfterRestart = graphRecords[0];
            Pause("점프 후 중지 검증", 2500);                  // non-destructive time freeze
            if (!passAfterRestart.GoalPassed || graphRecords.Count != 1 ||
                goalPassCount != 1 || passAfterRestart.Result.JumpCompletionMs != 500 ||
                passAfterRestart.Result.ReleaseToJumpMs != 90 ||
                passAfterRestart.Result.Violations.Count != 0 || session.Snapshot(9000).CompletedCount != 1 ||
                session.Snapshot(9000).ValidCount != 1 || validTotal != 500)
                throw new InvalidOperationException("A 90 ms release-to-jump interval must pass valid stages and survive pausing at completion.");

            ClearHistory();
            running = true; ClearHistory();
            // Stage times here are 78 (3078 − 3000), 94 (3172 − 3078) and 281 (3453 − 3172), with
            // 47 ms to the jump. The 500 ms total meets the goal, but the first two stages fall
            // below 80 and 180.
            FeedMappedInput(Skill.Ducking, true, 3000);
            FeedMappedInput(Skill.Magnum, true, 3078);
            FeedMappedInput(Skill.Magnum, false, 3080);
            FeedMappedInput(Skill.DoubleFang, true, 3172);
            FeedMappedInput(Skill.DoubleFang, false, 3192);
            FeedMappedInput(Skill.Ducking, false, 3453);
            FeedMappedInput(Skill.Jump, true, 3500);
            ChartRecord phaseFail = graphRecords[0];
            SelectRecord(phaseFail, false);
            bool firstStageTag = false, secondStageTag = false;
            int failureTags = 0;
            foreach (Control tag in judgementTags.Controls)
            {
                CycleViolation failure = tag.Tag as CycleViolation;
                if (failure == null) continue;
                failureTags++;
                if (failure.Kind == CycleViolationKind.ChargeToMagnum &&
                    failure.ActualMs == 78 && failure.MinimumMs == 80 && failure.DeltaMs == -2 &&
                    tag is Label && tag.Text.Contains("78ms") && tag.Text.Contains("2ms 부족"))
                    firstStageTag = true;
                if (failure.Kind == CycleViolationKind.MagnumToDouble &&
                    failure.ActualMs == 94 && failure.MinimumMs == 180 && failure.DeltaMs == -86 &&
                    tag is Label && tag.Text.Contains("94ms") && tag.Text.Contains("86ms 부족"))
                    secondStageTag = true;
            }
            // Exactly two failure tags must appear, and the record must fail both validity and
            // goal despite its on-target total.
            if (phaseFail.Result.JumpCompletionMs != 500 || phaseFail.Result.ToMagnumMs != 78 ||
                phaseFail.Result.MagnumToDoubleMs != 94 || phaseFail.Result.DoubleToReleaseMs != 281 ||
                phaseFail.Result.ReleaseToJumpMs != 47 || phaseFail.Result.IsValid || phaseFail.GoalPassed ||
                !firstStageTag || !secondStageTag || failureTags != 2 ||
                completedCount != 1 || validCount != 0 || goalPassCount != 0 || goalFailCount != 1)
                throw new InvalidOperationException("The 78/94 ms replay must show both failed stage tags even when the total matches the goal.");
            Pause("단계 실패 태그 검증", 3500);

            // Clears the scripted records and reapplies the options captured at entry.
            ClearHistory();
            ApplyTrainingOptions(original, false);
        }

        /// <summary>
        /// Checks timeline grouping. Each attempt gets one group with stream-relative bounds, and
        /// verdicts stay fixed when settings change. It also covers aborted and still-running
        /// groups, and ClearHistory removing groups together with the raw stream.
        /// </summary>
        internal void ValidateCycleGroupsUI()
        {
            TrainingOptions original = trainingOptions.Clone();
            TrainingOptions options = original.Clone();
            options.TargetCycleMs = 440; options.ToleranceMs = 50;
            ApplyTrainingOptions(options, false);
            running = true; ClearHistory();

            // The first cycle, 1000 to 1440, becomes group 0 spanning 0 to 440 and judged a
            // success against 440 ±50.
            FeedTestCycle(Skill.Ducking, 1000, 440);
            if (timeline.CycleCount != 1)
                throw new InvalidOperationException("A completed jump must create one timeline group.");
            LiveTimelineCycle first = timeline.GetCycle(0);
            if (first.StartMs != 0 || first.EndMs != 440 ||
                first.JumpCompletionMs != 440 || first.State != LiveTimelineCycleState.Success ||
                !first.GoalPassed)
                throw new InvalidOperationException("The successful timeline group has incorrect bounds or judgement.");

            // The second cycle starts on the previous jump tick, a 0 ms restart gap, and spans 440
            // to 901. The third starts 30 ms after that jump, at 1931, and takes 510 ms, outside
            // 440 ±50. Both groups fail.
            FeedTestCycle(Skill.Sway, 1440, 461, 51);
            FeedTestCycle(Skill.Ducking, 1931, 510);
            if (timeline.CycleCount != 3 || timeline.GetCycle(1).StartMs != 440 ||
                timeline.GetCycle(1).EndMs != 901 ||
                timeline.GetCycle(1).State != LiveTimelineCycleState.Failure ||
                timeline.GetCycle(2).StartMs != 931 ||
                timeline.GetCycle(2).EndMs != 1441 ||
                timeline.GetCycle(2).State != LiveTimelineCycleState.Failure ||
                timeline.GetCycle(0).EndMs != 440 ||
                timeline.GetCycle(0).State != LiveTimelineCycleState.Success)
                throw new InvalidOperationException("Restart and goal failures must remain separate from the completed successful group.");
            if (completedCount != 3 || validCount != 2 || goalPassCount != 1 || goalFailCount != 2)
                throw new InvalidOperationException("Timeline grouping changed the existing completion or goal counters.");

            // A Double press before Magnum aborts the unfinished group.
            FeedMappedInput(Skill.Sway, true, 2471);
            // Sway began at 2471, or 1471 relative. A DoubleFang press before Magnum at 2551
            // aborts the attempt, so the group ends at 1551 without a jump duration.
            FeedMappedInput(Skill.DoubleFang, true, 2551);
            FeedMappedInput(Skill.DoubleFang, false, 2552);
            if (timeline.CycleCount != 4 || timeline.GetCycle(3).State != LiveTimelineCycleState.Aborted ||
                timeline.GetCycle(3).EndMs != 1551 ||
                timeline.GetCycle(3).JumpCompletionMs.HasValue)
                throw new InvalidOperationException("A wrong-order abort must not invent a completed jump duration.");
            FeedMappedInput(Skill.Sway, false, 2553);
            FeedMappedInput(Skill.Ducking, true, 2560);
            // The Ducking charge at 2560 must stay an open group with no end while the stream
            // advances to 2620, 1620 relative.
            timeline.Advance(2620);
            if (timeline.CycleCount != 5 || timeline.GetCycle(4).State != LiveTimelineCycleState.Running ||
                timeline.GetCycle(4).EndMs.HasValue)
                throw new InvalidOperationException("An unfinished cycle must stay open without a success or failure verdict.");
            // Pausing at 2600 must close the open group at 1600 as aborted and stop the stream
            // there, without adding a completion.
            Pause("사이클 그룹 검증", 2600);
            if (timeline.GetCycle(4).State != LiveTimelineCycleState.Aborted ||
                timeline.GetCycle(4).EndMs != 1600 ||
                timeline.GetCycle(4).JumpCompletionMs.HasValue ||
                timeline.EndMs != 1600 || completedCount != 3)
                throw new InvalidOperationException("Pause must close only the unfinished group at its actual stop time.");

            // Reopened options can move the goal target without recoloring
            // historical groups. Their judgement verdict is copied with them.
            TrainingOptions retarget = options.Clone();
            // Retargeting to 700 ±25 must leave group 0 at its captured 440 target and keep its
            // pass.
            retarget.TargetCycleMs = 700;
            retarget.ToleranceMs = 25;
            ApplyTrainingOptions(retarget, false);
            if (timeline.GetCycle(0).TargetCycleMs != 440 || !timeline.GetCycle(0).GoalPassed ||
                timeline.GetCycle(1).State != LiveTimelineCycleState.Failure)
                throw new InvalidOperationException("Changing settings must not recolor existing timeline groups.");

            // The populated multi-second viewports exercise the cycle-band,
            // marker and caption paths at several default workflow zooms.
            foreach (long visibleMs in new[] { 2000L, 5000L, 10000L })
                RenderForTest(new LiveTimelineView { Stream = timeline,
                    VisibleDurationMs = visibleMs, SkillOrder = options.SkillOrder,
                    Record = graphRecords[graphRecords.Count - 1] });

            // The reset must drop all cycle groups together with the raw stream and its origin.
            ClearHistory();
            if (timeline.CycleCount != 0 || timeline.HasOrigin)
                throw new InvalidOperationException("Reset must clear cycle groups with the raw stream.");
            ApplyTrainingOptions(original, false);
        }

        /// <summary>
        /// Feeds one scripted cycle through FeedMappedInput. Magnum is pressed at +80 and released
        /// at +100, DoubleFang comes 150 ms before the charge release, and jump press and release
        /// both land at start + duration. With releaseToJump 0 the charge is released on the jump
        /// tick.
        /// </summary>
        private void FeedTestCycle(Skill charge, long start, long duration, long releaseToJump = 0)
        {
            long jumpTime = start + duration;
            long releaseTime = jumpTime - releaseToJump;
            long doublePress = releaseTime - 150;
            FeedMappedInput(charge, true, start);
            FeedMappedInput(Skill.Magnum, true, start + 80);
            FeedMappedInput(Skill.Magnum, false, start + 100);
            FeedMappedInput(Skill.DoubleFang, true, doublePress);
            FeedMappedInput(Skill.DoubleFang, false, doublePress + 20);
            FeedMappedInput(charge, false, releaseTime);
            FeedMappedInput(Skill.Jump, true, start + duration);
            FeedMappedInput(Skill.Jump, false, start + duration);
        }

        /// <summary>
        /// Checks user stage minimums, and that only presses and charge releases are recorded. It
        /// also covers releases ignored by the active stage, timestamps that go backwards,
        /// per-input gaps, and that each record keeps the minimums it was judged with.
        /// </summary>
        internal void ValidateConfigurableInputUI()
        {
            TrainingOptions original = trainingOptions.Clone();
            TrainingOptions options = original.Clone();
            options.TargetCycleMs = 440;
            options.ToleranceMs = 0;
            options.ChargeToMagnumMinMs = 70;
            options.MagnumToDoubleMinMs = 100;
            options.DoubleToReleaseMinMs = 120;
            ApplyTrainingOptions(options, false);
            running = true; ClearHistory();

            FeedMappedInput(Skill.Ducking, true, 1000);
            FeedMappedInput(Skill.Magnum, true, 1070);      // 70 ms, exactly at the user minimum
            int timelineCount = timeline.Count;
            string statusText = inputLabel.Text;
            // A Magnum release is not measured, so the stream, status text and elapsed time must
            // stay at 70 ms although its tick is far later.
            FeedMappedInput(Skill.Magnum, false, 50000);    // ignored by the active stage
            if (timeline.Count != timelineCount || timeline.EndMs != 70 ||
                inputLabel.Text != statusText || session.Snapshot(1070).ElapsedMs != 70 ||
                engine.Stage != CycleStage.AwaitDouble)
                throw new InvalidOperationException("An ignored release changed time, status or the current stage.");
            FeedMappedInput(Skill.DoubleFang, true, 1170);
            // A timestamp before the cycle must not pull elapsed time backwards or raise timeline
            // time errors.
            FeedMappedInput(Skill.DoubleFang, false, -100); // elapsed time cannot move backward
            FeedMappedInput(Skill.Ducking, false, 1300);
            FeedMappedInput(Skill.Jump, true, 1440);
            FeedMappedInput(Skill.Jump, false, 100000);    // post-jump cleanup is also non-destructive
            ChartRecord custom = graphRecords[0];
            bool customTag = false;
            // Five entries remain: charge press, Magnum, DoubleFang, charge release and jump, with
            // gaps of 70, 100, 130 and 140 ms. Cell 7 reads "70 / 70" because an unlimited maximum
            // adds no range suffix.
            if (!custom.GoalPassed || custom.Result.Inputs.Count != 5 ||
                custom.Result.ChargeToMagnumMinMs != 70 ||
                custom.Result.MagnumToDoubleMinMs != 100 ||
                custom.Result.DoubleToReleaseMinMs != 120 ||
                custom.Result.Inputs[0].PreviousInputGapMs != null ||
                custom.Result.Inputs[1].PreviousInputGapMs != 70 ||
                custom.Result.Inputs[2].PreviousInputGapMs != 100 ||
                custom.Result.Inputs[3].PreviousInputGapMs != 130 ||
                custom.Result.Inputs[4].PreviousInputGapMs != 140 ||
                timeline.TimeErrorCount != 0 || timeline.CopyHeldAt(440).Count != 0 ||
                session.Snapshot(1440).ElapsedMs != 440 ||
                history.Rows[0].Cells[7].Value.ToString() != "70 / 70" ||
                history.Rows[0].Cells[9].Value.ToString() != "130 / 120")
                throw new InvalidOperationException("Custom minimums, measured-node gaps or press-only UI records are inconsistent.");
            // Only Ducking and Sway may appear as releases in a stored cycle; attack and jump
            // releases stay in the raw stream only.
            foreach (SkillInput input in custom.Result.Inputs)
                if (!input.IsDown && input.Skill != Skill.Ducking && input.Skill != Skill.Sway)
                    throw new InvalidOperationException("An attack or jump release leaked into the displayed cycle.");
            // The success tag's tooltip must quote the recorded 120 ms third-stage minimum.
            foreach (Control tag in judgementTags.Controls)
                if (tag.Text.StartsWith("3단계 충족") && judgementToolTip.GetToolTip(tag).Contains("120ms"))
                    customTag = true;
            if (!customTag)
                throw new InvalidOperationException("The success tag did not use the recorded minimum.");

            TrainingOptions changed = options.Clone();
            changed.TargetCycleMs = 500;
            changed.ChargeToMagnumMinMs = 90;
            changed.MagnumToDoubleMinMs = 200;
            changed.DoubleToReleaseMinMs = 160;
            ApplyTrainingOptions(changed, false);
            // Sway at 1470 comes 30 ms after the previous jump at 1440, so the new cycle's first
            // input records a 30 ms gap.
            FeedMappedInput(Skill.Sway, true, 1470);
            FeedMappedInput(Skill.Magnum, true, 1560);
            FeedMappedInput(Skill.Magnum, false, 1561);
            FeedMappedInput(Skill.DoubleFang, true, 1760);
            FeedMappedInput(Skill.DoubleFang, false, 1761);
            FeedMappedInput(Skill.Sway, false, 1920);
            FeedMappedInput(Skill.Jump, true, 1970);
            FeedMappedInput(Skill.Jump, false, 1971);
            ChartRecord subsequent = graphRecords[0];
            if (!subsequent.GoalPassed || subsequent.Result.ChargeToMagnumMinMs != 90 ||
                subsequent.Result.MagnumToDoubleMinMs != 200 ||
                subsequent.Result.DoubleToReleaseMinMs != 160 ||
                subsequent.Result.Inputs[0].PreviousInputGapMs != 30 ||
                !custom.GoalPassed || custom.TargetCycleMs != 440 ||
                custom.Result.ChargeToMagnumMinMs != 70 ||
                custom.Result.MagnumToDoubleMinMs != 100 ||
                custom.Result.DoubleToReleaseMinMs != 120 ||
                timeline.GetCycle(0).State != LiveTimelineCycleState.Success ||
                timeline.GetCycle(1).State != LiveTimelineCycleState.Success)
                throw new InvalidOperationException("Changing minimums altered an earlier record or lost a cycle-boundary gap.");

            FeedMappedInput(Skill.Ducking, true, 2000);
            // 89 ms is one below the new 90 minimum and must yield a single ChargeToMagnum
            // violation with delta −1.
            FeedMappedInput(Skill.Magnum, true, 2089);     // 89 ms, 1 ms below the configured minimum
            FeedMappedInput(Skill.Magnum, false, 2090);
            FeedMappedInput(Skill.DoubleFang, true, 2289);
            FeedMappedInput(Skill.DoubleFang, false, 2290);
            FeedMappedInput(Skill.Ducking, false, 2449);
            FeedMappedInput(Skill.Jump, true, 2500);
            ChartRecord boundary = graphRecords[0];
            if (boundary.GoalPassed || boundary.Result.Violations.Count != 1 ||
                boundary.Result.Violations[0].Kind != CycleViolationKind.ChargeToMagnum ||
                boundary.Result.Violations[0].ActualMs != 89 ||
                boundary.Result.Violations[0].MinimumMs != 90 ||
                boundary.Result.Violations[0].DeltaMs != -1 ||
                goalPassCount != 2 || goalFailCount != 1 ||
                session.Snapshot(2500).CompletedCount != 3 ||
                session.Snapshot(2500).ValidCount != 2)
                throw new InvalidOperationException("The configured boundary failed to produce the expected tag and counts.");
            // Selecting the earlier record must show its saved 100 and 120 ms minimums, not the
            // active 200 and 160.
            SelectRecord(custom, true);
            if (!detailsLabel.Text.Contains("매그넘→더블팡 100ms") ||
                !detailsLabel.Text.Contains("더블팡→해제 120ms"))
                throw new InvalidOperationException("A historical selection displayed the active settings instead of its saved minimums.");

            RenderForTest(new TimingChart { Record = custom });
            RenderForTest(new IntervalChart { Record = subsequent });
            Pause("사용자 딜레이·누름 기록 검증", 2500);
            ClearHistory();
            ApplyTrainingOptions(original, false);
        }

        /// <summary>
        /// Binds each left and right Alt, Shift and Control key in turn as the charge key. For each
        /// it checks message handling, alias and repeat suppression, guide scheduling and a full
        /// cycle. It then mixes modifier families and keys held across a pause. The finally block
        /// restores mapping, ignore tick and options even when a check throws.
        /// </summary>
        internal void ValidateModifierKeyUI()
        {
            TrainingOptions original = trainingOptions.Clone();
            Dictionary<Skill, Keys> originalMapping = new Dictionary<Skill, Keys>(mapping);
            long originalIgnore = inputIgnoreThrough;
            try
            {
                ValidateModifierKeyMappings();
                TrainingOptions options = original.Clone();
                options.TargetCycleMs = 440;
                options.ToleranceMs = 0;
                options.ChargeToMagnumMinMs = 80;
                options.MagnumToDoubleMinMs = 180;
                options.DoubleToReleaseMinMs = 150;
                // long.MaxValue means no upper bound, so only the minimums take part in these
                // judgements.
                options.ChargeToMagnumMaxMs = options.MagnumToDoubleMaxMs =
                    options.DoubleToReleaseMaxMs = long.MaxValue;
                // Only the charge-key sounds are enabled, so the pending cue checked below comes
                // from the charge alone.
                options.GuideSoundEnabled = true;
                options.GuideMagnumSoundEnabled = options.GuideDoubleFangSoundEnabled = false;
                options.GuideDuckingSoundEnabled = options.GuideSwaySoundEnabled = true;
                options.GuideJumpSoundEnabled = false;
                inputIgnoreThrough = -1;

                // canonical holds the side-specific codes; generic holds what a plain key event
                // may report for the same key, using the sideless alias for the left entries.
                Keys[] canonical = {
                    Keys.LMenu, Keys.RMenu, Keys.LShiftKey, Keys.RShiftKey,
                    Keys.LControlKey, Keys.RControlKey
                };
                Keys[] generic = {
                    Keys.Menu, Keys.RMenu, Keys.ShiftKey, Keys.RShiftKey,
                    Keys.ControlKey, Keys.RControlKey
                };
                for (int side = 0; side < canonical.Length; side++)
                {
                    mapping[Skill.Magnum] = Keys.A;
                    mapping[Skill.DoubleFang] = Keys.S;
                    mapping[Skill.Ducking] = Keys.D;
                    mapping[Skill.Sway] = Keys.F;
                    mapping[Skill.Jump] = Keys.C;
                    // Even indices bind Ducking and odd ones Sway, so each modifier family is
                    // tried on both charge skills.
                    Skill modifierSkill = side % 2 == 0 ? Skill.Ducking : Skill.Sway;
                    mapping[modifierSkill] = canonical[side];
                    ApplyTrainingOptions(options, false);
                    // Resets the key buttons to the new bindings and clears held state, so each
                    // round starts with nothing pressed.
                    EndMapping();
                    physicalDown.Clear();
                    running = true; ClearHistory();
                    if (mappingButtons[modifierSkill].Text != KeyName(canonical[side]))
                        throw new InvalidOperationException("Modifier bindings must display their physical side in the key buttons.");
                    // modifierKey and modifierMask form the keyData WinForms would pass. The raw
                    // value is shifted into lParam bits 16 and up, and modifierExtended sets bit
                    // 24 for the right Alt and right Control rounds.
                    Keys modifierKey = side < 2 ? Keys.Menu : side < 4 ? Keys.ShiftKey : Keys.ControlKey;
                    Keys modifierMask = side < 2 ? Keys.Alt : side < 4 ? Keys.Shift : Keys.Control;
                    uint modifierRawKey = side < 2 ? 56u : side < 4 ? (side % 2 == 0 ? 42u : 54u) : 29u;
                    int modifierExtended = side % 2 != 0 && (side < 2 || side >= 4) ? 1 << 24 : 0;
                    // Alt arrives as WM_SYSKEYDOWN and the other modifiers as WM_KEYDOWN; the
                    // codes are given inline.
                    Message sysKey = Message.Create(IntPtr.Zero,
                        side < 2 ? 0x0104 /* WM_SYSKEYDOWN */ : 0x0100 /* WM_KEYDOWN */,
                        new IntPtr((int)modifierKey),
                        new IntPtr((int)((modifierRawKey << 16) | (uint)modifierExtended)));
                    if (!ProcessCmdKey(ref sysKey,
                            modifierMask | modifierKey))
                        throw new InvalidOperationException("Mapped modifier messages must be handled without triggering focused controls or local Alt shortcuts.");
                    // A letter pressed while the modifier is held carries the modifier flag in
                    // keyData, and it must still be consumed as the bound attack.
                    Message attackKey = Message.Create(IntPtr.Zero, 0x0104 /* WM_SYSKEYDOWN */, new IntPtr((int)Keys.A), new IntPtr(0x001E0000));
                    if (!ProcessCmdKey(ref attackKey, modifierMask | Keys.A))
                        throw new InvalidOperationException("An attack key held with a modifier charge must retain its mapped attack identity in the focused form.");
                    // The generic code must register the canonical key in physicalDown and start
                    // the charge at 1000. With only the charge sounds on, the guide must be due at
                    // 1000 + 440 = 1440.
                    FeedTestPhysical(generic[side], true, 1000);
                    int timelineBeforeModifier = timeline.Count;
                    if (engine.Progress == null || engine.Progress.ChargeSkill != modifierSkill ||
                        engine.Progress.StartTime != 1000 || !physicalDown.Contains((int)canonical[side]) ||
                        timingGuide.PendingDueAt != 1440)
                        throw new InvalidOperationException("A standalone modifier must begin its mapped charge and schedule the release guide.");
                    FeedTestPhysical(canonical[side], true, 1001);       // alias while held does not repeat
                    FeedTestPhysical(generic[side], true, 50000);        // generic auto-repeat also does not repeat
                    FeedTestPhysical(canonical[side ^ 1], true, 1010);   // opposite left/right side is another key
                    FeedTestPhysical(canonical[side ^ 1], false, 1011);
                    // Repeats through either code and the other side's press and release must add
                    // nothing. One input remains, and elapsed time at 1000 is still zero.
                    if (engine.Progress.Inputs.Count != 1 || timeline.Count != timelineBeforeModifier ||
                        timeline.EndMs != 0 || session.Snapshot(1000).ElapsedMs != 0)
                        throw new InvalidOperationException("Modifier aliases, held repeats and the opposite physical side cannot duplicate the charge.");
                    FeedTestPhysical(Keys.A, true, 1080);  // Magnum; not yet guide-relevant
                    FeedTestPhysical(Keys.A, false, 1081);
                    FeedTestPhysical(Keys.S, true, 1260);  // Double
                    FeedTestPhysical(Keys.S, false, 1261);
                    // Releasing through the generic code must clear the canonical entry and leave
                    // the engine awaiting the jump, with the 1440 cue still pending.
                    FeedTestPhysical(generic[side], false, 1410);
                    if (engine.Stage != CycleStage.AwaitJump || physicalDown.Contains((int)canonical[side]) ||
                        timingGuide.PendingDueAt != 1440)
                        throw new InvalidOperationException("Releasing the modifier must release its charge while retaining the scheduled target cue.");
                    FeedTestPhysical(Keys.C, true, 1440);
                    FeedTestPhysical(Keys.C, false, 1441);
                    ChartRecord modified = graphRecords[0];
                    // The charge held from 1000 to 1410 gives a 410 ms hold, and the record's key
                    // label must name the specific side.
                    if (!modified.GoalPassed || modified.Result.ChargeSkill != modifierSkill ||
                        modified.Result.ChargeHoldMs != 410 || modified.Result.Inputs.Count != 5 ||
                        modified.KeyLabels[modifierSkill] != KeyName(canonical[side]) ||
                        session.Snapshot(1440).ElapsedMs != 440 ||
                        timeline.GetCycle(0).State != LiveTimelineCycleState.Success)
                        throw new InvalidOperationException("A modifier charge must complete the usual attack sequence with its captured side and release time.");
                }

                // Exercise each modifier family as a standalone charge while
                // the other family contributes an independent attack/jump.
                // Distinct left/right keys can be held and released in any
                // order; each exact physical key remains independently
                // tracked without resuming an old or partial cycle.
                mapping[Skill.Magnum] = mapping[Skill.DoubleFang] = Keys.RMenu;
                // Magnum and DoubleFang share right Alt, both Shift sides are charges, and left
                // Control is the jump.
                mapping[Skill.Ducking] = Keys.LShiftKey;
                mapping[Skill.Sway] = Keys.RShiftKey;
                mapping[Skill.Jump] = Keys.LControlKey;
                // With the attack sounds on, the next cue is the Magnum checkpoint rather than the
                // target.
                options.GuideMagnumSoundEnabled = options.GuideDoubleFangSoundEnabled = true;
                ApplyTrainingOptions(options, false);
                physicalDown.Clear(); ClearHistory();
                // One shared right-Alt attack key while Shift and Control
                // remain physically distinct.
                FeedTestPhysical(Keys.ShiftKey, true, 2000);      // duck charge
                FeedTestPhysical(Keys.RMenu, true, 2080);         // shared Magnum/Double key
                int beforeShared = timeline.Count;
                FeedTestPhysical(Keys.RMenu, true, 50000);        // repeat does not emit another pair
                // One shared press at 2080 must set both MagnumAt and DoubleAt and add one
                // timeline pair. The next cue is 2000 + 80 = 2080, the same tick.
                if (!engine.Progress.SharedAttackInput ||
                    engine.Progress.MagnumAt != 2080 ||
                    engine.Progress.DoubleAt != 2080 ||
                    timeline.Count != beforeShared ||
                    timingGuide.PendingDueAt != 2080)
                    throw new InvalidOperationException("A shared right Alt attack key must produce one ordered pair and one simultaneous guide deadline.");
                FeedTestPhysical(Keys.RMenu, false, 50000);       // ignored release
                FeedTestPhysical(Keys.ShiftKey, false, 2300);
                FeedTestPhysical(Keys.ControlKey, true, 2440);  // Ctrl jump-down
                FeedTestPhysical(Keys.ControlKey, false, 2441);
                ChartRecord sharedAndModifier = graphRecords[0];
                // Shift from 2000 to 2300 and Control at 2440 make a 440 ms pass. No key may
                // remain in physicalDown after the releases.
                if (!sharedAndModifier.GoalPassed ||
                    !sharedAndModifier.Result.SharedAttackInput ||
                    sharedAndModifier.Result.MagnumToDoubleMs != 0 ||
                    sharedAndModifier.KeyLabels[Skill.Magnum] != KeyName(Keys.RMenu) ||
                    sharedAndModifier.KeyLabels[Skill.DoubleFang] != KeyName(Keys.RMenu) ||
                    sharedAndModifier.KeyLabels[Skill.Ducking] != KeyName(Keys.LShiftKey) ||
                    sharedAndModifier.KeyLabels[Skill.Jump] != KeyName(Keys.LControlKey) ||
                    session.Snapshot(2440).ElapsedMs != 440 || physicalDown.Count != 0)
                    throw new InvalidOperationException("Standalone Shift charge, shared Alt attacks and Control jump must work together without stuck physical keys.");
                RenderForTest(new TimingChart { Record = sharedAndModifier });
                Pause("수정 키 일시 정지 검증", 2450);   // freezes without recording a cancellation

                // Holding a previous modifier across a pause cannot synthesize
                // a new charge on resume. Its repeat and the opposite side are
                // ignored until it is released; a fresh press then starts anew.
                FeedTestPhysical(Keys.ShiftKey, true, 2460);
                // Resuming by setting running and clearing history passes HeldSkills to the
                // engine, so the held Shift leaves it in Recovery until released.
                running = true; ClearHistory();
                if (engine.Stage != CycleStage.Recovery)
                    throw new InvalidOperationException("Resuming with a held modifier charge must wait for release.");
                FeedTestPhysical(Keys.LShiftKey, true, 50000);   // same held key; no auto-repeat charge
                if (engine.Progress != null || timingGuide.PendingDueAt.HasValue)
                    throw new InvalidOperationException("A held modifier repeat during recovery must not start a charge or schedule a cue.");
                FeedTestPhysical(Keys.ShiftKey, false, 2470);
                // After the left Shift is released, right Shift counts as a distinct key and
                // starts a Sway charge with its Magnum cue at 2500 + 80.
                FeedTestPhysical(Keys.RShiftKey, true, 2500);    // opposite modifier instead begins a fresh cycle
                if (engine.Progress == null || engine.Progress.ChargeSkill != Skill.Sway ||
                    timingGuide.PendingDueAt != 2580)
                    throw new InvalidOperationException("Releasing a left modifier must allow a fresh, distinct right modifier charge.");
            }
            finally
            {
                // Cleanup runs whether or not a check threw: pause, clear, restore bindings and
                // ignore tick, reapply the original options and reset the buttons and hook mode.
                Pause("수정 키 검증 완료", 2600);
                physicalDown.Clear(); ClearHistory();
                foreach (KeyValuePair<Skill, Keys> item in originalMapping)
                    mapping[item.Key] = item.Value;
                inputIgnoreThrough = originalIgnore;
                ApplyTrainingOptions(original, false);
                EndMapping();
            }
        }

        /// <summary>
        /// Checks key rules without a window. Every modifier and alias must be assignable; modifier
        /// combinations and F8/F9 must not. Left and right must get different names while aliases
        /// share the left name, and saved XML must reload aliases as left-side keys and reject
        /// conflicts that appear only after normalizing.
        /// </summary>
        private static void ValidateModifierKeyMappings()
        {
            Keys[] modifiers = {
                Keys.LMenu, Keys.RMenu, Keys.LShiftKey, Keys.RShiftKey,
                Keys.LControlKey, Keys.RControlKey, Keys.Menu, Keys.ShiftKey,
                Keys.ControlKey, Keys.Alt, Keys.Shift, Keys.Control
            };
            foreach (Keys modifier in modifiers)
                if (!CanAssign(modifier))
                    throw new InvalidOperationException("Standalone modifier keys and their generic aliases must be assignable.");
            // Modified shortcuts and F8/F9 remain unavailable.
            if (CanAssign(Keys.A | Keys.Alt) || CanAssign(Keys.S | Keys.Control) ||
                CanAssign(Keys.C | Keys.Shift) || CanAssign(Keys.F8) || CanAssign(Keys.F9) ||
                KeyName(Keys.LMenu) == KeyName(Keys.RMenu) ||
                KeyName(Keys.LShiftKey) == KeyName(Keys.RShiftKey) ||
                KeyName(Keys.LControlKey) == KeyName(Keys.RControlKey) ||
                KeyName(Keys.Menu) != KeyName(Keys.LMenu) ||
                KeyName(Keys.ShiftKey) != KeyName(Keys.LShiftKey))
                throw new InvalidOperationException("Modifier sides must have distinct names while shortcuts remain distinct from standalone bindings.");

            // Bindings written with generic aliases. Magnum's Menu and DoubleFang's LMenu are one
            // key once normalized, which is allowed only because they form the shared attack pair.
            Dictionary<Skill, Keys> candidate = new Dictionary<Skill, Keys> {
                { Skill.Magnum, Keys.Menu }, { Skill.DoubleFang, Keys.LMenu },
                { Skill.Ducking, Keys.ShiftKey }, { Skill.Sway, Keys.RShiftKey },
                { Skill.Jump, Keys.ControlKey }
            };
            // Sway may not take LShiftKey, because Ducking's ShiftKey is expected to normalize to
            // it. Jump may not take Alt, which the check expects to collide with the Alt attack
            // key.
            if (!CanMapKey(Skill.Magnum, Keys.LMenu, candidate) ||
                CanMapKey(Skill.Sway, Keys.LShiftKey, candidate) ||
                !CanMapKey(Skill.Jump, Keys.RControlKey, candidate) ||
                CanMapKey(Skill.Jump, Keys.Alt, candidate))
                throw new InvalidOperationException("Modifier aliases must participate in shared-attack permission and duplicate prevention.");

            // The saved aliases must come back as left-side keys, and a second round trip must
            // change nothing.
            XmlDocument document = TestKeyMappingDocument(candidate);
            Dictionary<Skill, Keys> read = ReadKeyMappings(document);
            if (read[Skill.Magnum] != Keys.LMenu || read[Skill.DoubleFang] != Keys.LMenu ||
                read[Skill.Ducking] != Keys.LShiftKey || read[Skill.Sway] != Keys.RShiftKey ||
                read[Skill.Jump] != Keys.LControlKey)
                throw new InvalidOperationException("Saved generic modifier aliases must reload as canonical keys without merging left and right sides.");
            Dictionary<Skill, Keys> reloaded = ReadKeyMappings(TestKeyMappingDocument(read));
            foreach (KeyValuePair<Skill, Keys> pair in read)
                if (reloaded[pair.Key] != pair.Value)
                    throw new InvalidOperationException("Modifier bindings must preserve canonical side identity through XML round trip.");
            // Each clone rewrites one skill's code so it collides with another binding only after
            // normalizing; ReadKeyMappings must throw FormatException.
            foreach (Skill skill in new[] { Skill.Sway, Skill.Jump })
            {
                XmlDocument clone = (XmlDocument)document.CloneNode(true);
                clone.SelectSingleNode("/settings/key[@skill='" + skill + "']").Attributes["code"].Value = ((int)(skill == Skill.Sway ? Keys.LShiftKey : Keys.Alt)).ToString(CultureInfo.InvariantCulture);
                bool invalid = false;
                try { ReadKeyMappings(clone); }
                catch (FormatException) { invalid = true; }
                if (!invalid)
                    throw new InvalidOperationException("Normalized modifier aliases cannot evade charge or jump duplicate-key checks.");
            }
        }

        /// <summary>
        /// Writes bindings in the same key/skill/code layout as SaveSettings, then reparses with no
        /// resolver, so ReadKeyMappings is checked against the saved form.
        /// </summary>
        private static XmlDocument TestKeyMappingDocument(IDictionary<Skill, Keys> bindings)
        {
            System.Text.StringBuilder xml = new System.Text.StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("settings");
                foreach (KeyValuePair<Skill, Keys> pair in bindings)
                {
                    writer.WriteStartElement("key");
                    writer.WriteAttributeString("skill", pair.Key.ToString());
                    writer.WriteAttributeString("code", ((int)pair.Value).ToString(CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            XmlDocument document = new XmlDocument { XmlResolver = null };
            document.LoadXml(xml.ToString());
            return document;
        }

        /// <summary>
        /// Checks that Magnum and DoubleFang may share a key in both mapping rules and XML, and
        /// that one physical press yields both attacks on one tick. It also checks that a shared
        /// key held across a pause cannot begin a cycle. The finally block restores mapping, ignore
        /// tick and options.
        /// </summary>
        internal void ValidateSharedAttackKeyUI()
        {
            TrainingOptions original = trainingOptions.Clone();
            Dictionary<Skill, Keys> originalMapping = new Dictionary<Skill, Keys>(mapping);
            long originalIgnore = inputIgnoreThrough;
            try
            {
                ValidateSharedKeyMappings();
                ValidateSharedAttackSettingsUI();

                // Magnum and Double share the A key.
                mapping[Skill.Magnum] = Keys.A;
                mapping[Skill.DoubleFang] = Keys.A;
                mapping[Skill.Ducking] = Keys.D;
                mapping[Skill.Sway] = Keys.F;
                mapping[Skill.Jump] = Keys.C;
                // Finite maxima of 100, 200 and 250 ms with target 440 ±0, so both the range and
                // the exact-goal paths are active.
                TrainingOptions pattern = original.Clone();
                pattern.TargetCycleMs = 440;
                pattern.ToleranceMs = 0;
                pattern.ChargeToMagnumMinMs = 80;
                pattern.ChargeToMagnumMaxMs = 100;
                pattern.MagnumToDoubleMinMs = 180;
                pattern.MagnumToDoubleMaxMs = 200;
                pattern.DoubleToReleaseMinMs = 150;
                pattern.DoubleToReleaseMaxMs = 250;
                pattern.GuideSoundEnabled = true;
                pattern.GuideMagnumSoundEnabled = pattern.GuideDoubleFangSoundEnabled = true;
                ApplyTrainingOptions(pattern, false);
                inputIgnoreThrough = -1;
                physicalDown.Clear(); running = true; ClearHistory();

                FeedTestPhysical(Keys.D, true, 1000);
                int timelineBeforeShared = timeline.Count;
                // One press of A, with both attacks bound to it, must give three inputs (charge,
                // Magnum, DoubleFang), both attacks at 1080. The engine then awaits the release,
                // and the stream gains exactly two entries.
                FeedTestPhysical(Keys.A, true, 1080);
                if (engine.Stage != CycleStage.AwaitRelease ||
                    engine.Progress.MagnumAt != 1080 || engine.Progress.DoubleAt != 1080 ||
                    engine.Progress.Inputs.Count != 3 || !engine.Progress.SharedAttackInput ||
                    timeline.Count != timelineBeforeShared + 2 ||
                    timingGuide.PendingDueAt != 1080)
                    throw new InvalidOperationException("A shared physical press must produce Magnum then Double at the same captured timestamp.");
                FeedTestPhysical(Keys.A, true, 1081);            // auto-repeat through the alias
                FeedTestPhysical(Keys.A, true, 50000);           // longer repeat, no extra timestamps
                // Repeats must add neither inputs nor entries, and the stream end and elapsed time
                // stay at 80 ms.
                if (engine.Progress.Inputs.Count != 3 ||
                    timeline.Count != timelineBeforeShared + 2 || timeline.EndMs != 80 ||
                    session.Snapshot(1080).ElapsedMs != 80)
                    throw new InvalidOperationException("Physical key repeat must not duplicate attack pairs, timeline entries or elapsed time.");
                FeedTestPhysical(Keys.A, false, 50000);          // releasing one alias while still held is ignored
                FeedTestPhysical(Keys.D, false, 1300);
                // Charge at 1000 and jump at 1440 make 440 ms against 440 ±0, and the exact match
                // must pass.
                FeedTestPhysical(Keys.C, true, 1440);            // 440 remains inclusive
                FeedTestPhysical(Keys.C, false, 1441);
                ChartRecord sharedPass = graphRecords[0];
                // Column 8 must show the real 0 ms gap with the shared-key suffix in the accent
                // colour, because RecordCells and UpdateRecordRow skip the second-stage range for
                // shared input.
                DataGridViewCell secondStageCell = history.Rows[0].Cells[8];
                if (!sharedPass.GoalPassed || !sharedPass.Result.SharedAttackKey ||
                    !sharedPass.Result.SharedAttackInput || sharedPass.Result.MagnumToDoubleMs != 0 ||
                    sharedPass.Result.MagnumToDoubleMinMs != 180 ||
                    secondStageCell.Value.ToString() != "0 / 공용키" ||
                    secondStageCell.Style.ForeColor != Palette.Accent ||
                    !secondStageCell.ToolTipText.Contains("공용키 함께 입력") ||
                    session.Snapshot(1440).ElapsedMs != 440 ||
                    !timeline.GetCycle(0).SharedAttackKey || !timeline.GetCycle(0).SharedAttackInput ||
                    sharedPass.KeyLabels[Skill.Magnum] != "A" ||
                    sharedPass.KeyLabels[Skill.DoubleFang] != "A")
                    throw new InvalidOperationException("Shared-key success must preserve its real zero gap and display the explicit second-stage exception.");
                bool sharedTag = false;
                foreach (Control tag in judgementTags.Controls)
                    if (tag.Text.Contains("2단계 충족") && tag.Text.Contains("공용키"))
                        sharedTag = true;
                if (!sharedTag)
                    throw new InvalidOperationException("The shared second-stage success must be explained in the judgment tags.");

                // Restore a configured ordering second key and verify the next
                // cycle uses the independent second phase again.
                mapping[Skill.DoubleFang] = Keys.S;
                // Rebinding DoubleFang to S must give the next cycle a separate second stage of
                // 180 ms, while the earlier shared record keeps its zero gap and label.
                ApplyTrainingOptions(pattern, false);
                FeedTestPhysical(Keys.F, true, 1470);
                FeedTestPhysical(Keys.A, true, 1550);
                FeedTestPhysical(Keys.A, false, 1551);
                FeedTestPhysical(Keys.S, true, 1730);
                FeedTestPhysical(Keys.S, false, 1731);
                FeedTestPhysical(Keys.F, false, 1880);
                FeedTestPhysical(Keys.C, true, 1910);
                FeedTestPhysical(Keys.C, false, 1911);
                ChartRecord restored = graphRecords[0];
                if (!restored.GoalPassed || restored.Result.SharedAttackKey ||
                    restored.Result.SharedAttackInput || restored.Result.MagnumToDoubleMs != 180 ||
                    !sharedPass.Result.SharedAttackKey || !sharedPass.Result.SharedAttackInput ||
                    sharedPass.Result.MagnumToDoubleMs != 0 ||
                    sharedPass.KeyLabels[Skill.DoubleFang] != "A" ||
                    restored.KeyLabels[Skill.DoubleFang] != "S" || completedCount != 2 ||
                    goalPassCount != 2)
                    throw new InvalidOperationException("Changing to separate attack keys must restore normal timing and retain the earlier shared-key history.");

                // A manual selection of the shared record must describe its shared attack in the
                // details text.
                SelectRecord(sharedPass, true);
                if (!detailsLabel.Text.Contains("공용키"))
                    throw new InvalidOperationException("Selecting shared-key history must describe its original simultaneous attack behavior.");
                RenderForTest(new TimingChart { Record = sharedPass });
                RenderForTest(new IntervalChart { Record = sharedPass });

                // A held shared key cannot make a fresh complete sequence
                // across pause-resume; it must be released and pressed anew
                // after a fresh charge.
                mapping[Skill.DoubleFang] = Keys.A;
                ApplyTrainingOptions(pattern, false);
                Pause("공용 공격키 일시 정지 검증", 1920);
                // The shared key is pressed while paused and is still held at resume, so the
                // engine reset in ClearHistory sees it among HeldSkills.
                FeedTestPhysical(Keys.A, true, 1930);
                running = true; ClearHistory();
                if (engine.Stage != CycleStage.Recovery)
                    throw new InvalidOperationException("Resuming while a shared attack key is held must wait for both mapped attack states.");
                // A charge press plus a repeat of the held key must not start an attempt while the
                // engine waits for release.
                FeedTestPhysical(Keys.D, true, 2000);
                FeedTestPhysical(Keys.A, true, 2001);          // repeat does not emit a partial pair or charge
                if (engine.Progress != null)
                    throw new InvalidOperationException("A held shared key and repeated Down cannot start a partial attack sequence after resume.");
                FeedTestPhysical(Keys.A, false, 2010);
                FeedTestPhysical(Keys.D, false, 2020);
                FeedTestPhysical(Keys.F, true, 2100);
                FeedTestPhysical(Keys.A, true, 2180);
                FeedTestPhysical(Keys.A, false, 2181);
                FeedTestPhysical(Keys.F, false, 2400);
                FeedTestPhysical(Keys.C, true, 2540);
                FeedTestPhysical(Keys.C, false, 2541);
                // After both keys are released, a fresh charge and a fresh shared press must
                // complete one passing shared-input cycle.
                if (graphRecords.Count != 1 || !graphRecords[0].GoalPassed ||
                    !graphRecords[0].Result.SharedAttackInput)
                    throw new InvalidOperationException("Releasing the shared physical key must allow a fresh complete attempt after resume.");
            }
            finally
            {
                Pause("공용 공격키 검증 완료", 2600);
                physicalDown.Clear(); ClearHistory();
                foreach (KeyValuePair<Skill, Keys> item in originalMapping)
                    mapping[item.Key] = item.Value;
                inputIgnoreThrough = originalIgnore;
                ApplyTrainingOptions(original, false);
                EndMapping();
            }
        }

        // UI-level raw input adapter for shared-key validation. It exercises
        // the current runtime path without creating a parallel hook/state.
        private void FeedTestPhysical(Keys key, bool down, long timestamp)
        {
            ProcessRawInput(new RawKeyEvent { Key = (int)key, IsDown = down, Timestamp = timestamp });
        }

        /// <summary>
        /// Checks that CanShareKey and CanMapKey let only the Magnum and DoubleFang pair share a
        /// key. Saved XML must keep a shared pair in either element order but reject a charge or
        /// jump key equal to it.
        /// </summary>
        private static void ValidateSharedKeyMappings()
        {
            Dictionary<Skill, Keys> controls = new Dictionary<Skill, Keys> {
                { Skill.Magnum, Keys.A }, { Skill.DoubleFang, Keys.S },
                { Skill.Ducking, Keys.D }, { Skill.Sway, Keys.F },
                { Skill.Jump, Keys.C }
            };
            if (!CanShareKey(Skill.Magnum, Skill.DoubleFang) ||
                !CanShareKey(Skill.DoubleFang, Skill.Magnum) ||
                CanShareKey(Skill.Magnum, Skill.Jump) ||
                CanShareKey(Skill.Ducking, Skill.Sway) ||
                !CanMapKey(Skill.Magnum, Keys.S, controls) ||
                !CanMapKey(Skill.DoubleFang, Keys.A, controls) ||
                CanMapKey(Skill.Jump, Keys.A, controls) ||
                CanMapKey(Skill.Ducking, Keys.F, controls) ||
                CanMapKey(Skill.Magnum, Keys.F8, controls) ||
                CanMapKey(Skill.Magnum, Keys.None, controls))
                throw new InvalidOperationException("Only Magnum and Double may share an assignable physical key.");

            controls[Skill.DoubleFang] = Keys.A;
            // Both element orders matter, because ReadKeyMappings checks each key only against
            // keys already read.
            Skill[][] assignmentOrders = new[] {
                new[] { Skill.Magnum, Skill.DoubleFang, Skill.Ducking, Skill.Sway, Skill.Jump },
                new[] { Skill.Jump, Skill.Sway, Skill.Ducking, Skill.DoubleFang, Skill.Magnum }
            };
            foreach (Skill[] order in assignmentOrders)
            {
                System.Text.StringBuilder xml = new System.Text.StringBuilder();
                using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    writer.WriteStartElement("settings");
                    foreach (Skill skill in order)
                    {
                        writer.WriteStartElement("key");
                        writer.WriteAttributeString("skill", skill.ToString());
                        writer.WriteAttributeString("code", ((int)controls[skill]).ToString(CultureInfo.InvariantCulture));
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                XmlDocument document = new XmlDocument { XmlResolver = null };
                document.LoadXml(xml.ToString());
                Dictionary<Skill, Keys> read = ReadKeyMappings(document);
                if (read.Count != 5 || read[Skill.Magnum] != Keys.A ||
                    read[Skill.DoubleFang] != Keys.A || read[Skill.Jump] != Keys.C)
                    throw new InvalidOperationException("Shared attack keys must survive saved-key XML in either skill order.");
                // Each clone gives a charge or jump skill the shared A key, which must raise
                // FormatException.
                foreach (Skill skill in new[] { Skill.Jump, Skill.Ducking, Skill.Sway })
                {
                    XmlDocument conflicted = (XmlDocument)document.CloneNode(true);
                    conflicted.SelectSingleNode("/settings/key[@skill='" + skill + "']")
                        .Attributes["code"].Value = ((int)Keys.A).ToString(CultureInfo.InvariantCulture);
                    bool invalid = false;
                    try { ReadKeyMappings(conflicted); }
                    catch (FormatException) { invalid = true; }
                    if (!invalid)
                        throw new InvalidOperationException("Saved settings cannot extend shared attack bindings to charge or jump skills.");
                }
            }
        }

        /// <summary>
        /// Opens the settings dialog off-screen in shared and separate modes. In shared mode the
        /// second-stage inputs must be disabled and left out of feasibility, yet kept in the
        /// applied options.
        /// </summary>
        private static void ValidateSharedAttackSettingsUI()
        {
            TrainingOptions options = new TrainingOptions
            {
                ChargeToMagnumMinMs = 80, ChargeToMagnumMaxMs = 100,
                MagnumToDoubleMinMs = 1000, MagnumToDoubleMaxMs = 2000,
                DoubleToReleaseMinMs = 150, DoubleToReleaseMaxMs = 250
            };
            using (TrainingSettingsForm form = new TrainingSettingsForm(options, true))
            {
                PrepareOffscreen(form);
                // The dialog's controls are found by name, so these names tie the checks to that
                // form's layout.
                Label mode = form.Controls.Find("sharedAttackModeLabel", true)[0] as Label;
                Label feasibility = form.Controls.Find("timingFeasibilityLabel", true)[0] as Label;
                if (mode == null || !mode.Text.Contains("공용키") || feasibility == null ||
                    feasibility.Text.Contains("목표 통과 불가") ||
                    !feasibility.Text.Contains("완료할 수 있습니다"))
                    throw new InvalidOperationException("Shared-key settings must exclude the saved separate second-stage delay from feasibility.");
                foreach (string name in new[] {
                    "magnumToDoubleMinInput", "magnumToDoubleMaxInput",
                    "magnumToDoubleUnlimitedInput" })
                    if (form.Controls.Find(name, true)[0].Enabled)
                        throw new InvalidOperationException("Shared-key mode must explain and disable the unused second-stage range inputs.");

                // The dialog's AcceptButton is its Apply button; clicking it must return OK and
                // keep the hidden 1000 to 2000 ms range.
                Button apply = form.AcceptButton as Button;
                if (apply == null) throw new InvalidOperationException("Shared-key settings must retain the Apply action.");
                apply.PerformClick();
                if (form.DialogResult != DialogResult.OK ||
                    form.SelectedOptions.MagnumToDoubleMinMs != 1000 ||
                    form.SelectedOptions.MagnumToDoubleMaxMs != 2000 ||
                    options.MagnumToDoubleMinMs != 1000)
                    throw new InvalidOperationException("Applying shared-key settings must preserve the saved separate-key range for later use.");
            }
            // In separate mode the same 1000 ms second stage makes the goal unreachable, and its
            // inputs are enabled again.
            using (TrainingSettingsForm separate = new TrainingSettingsForm(options, false))
            {
                PrepareOffscreen(separate);
                if (!separate.Controls.Find("timingFeasibilityLabel", true)[0].Text.Contains("목표 통과 불가") ||
                    !separate.Controls.Find("magnumToDoubleMinInput", true)[0].Enabled)
                    throw new InvalidOperationException("Separate-key settings must restore the original second-stage timing and feasibility rule.");
            }

            // In shared-key mode the second phase maximum is hidden but still
            // part of the saved finite-range permission. A large hidden value
            // cannot make an otherwise impossible first phase appear syncable.
            options.ChargeToMagnumMinMs = options.MagnumToDoubleMinMs =
                options.DoubleToReleaseMinMs = 0;
            // Stage maxima of 50 + 50 cannot reach the 300 ms charge hold, and a large hidden
            // second-stage maximum must not change that.
            options.ChargeToMagnumMaxMs = options.DoubleToReleaseMaxMs = 50;
            using (TrainingSettingsForm sharedImpossible = new TrainingSettingsForm(options, true))
            {
                PrepareOffscreen(sharedImpossible);
                string notice = sharedImpossible.Controls.Find("timingFeasibilityLabel", true)[0].Text;
                if (!notice.Contains("목표 통과 불가") || !notice.Contains("최대 합계") ||
                    !notice.Contains("300ms"))
                    throw new InvalidOperationException("A shared second-stage maximum cannot help satisfy the physical charge-hold requirement.");
            }
        }

        /// <summary>
        /// Checks inclusive stage ranges. First-stage delays of 30, 90 and 150 ms pass the 30~150
        /// range, while 29 and 151 fail by one each. Later edits to the ranges must not change
        /// saved records or timeline groups.
        /// </summary>
        internal void ValidateDelayRangeUI()
        {
            TrainingOptions original = trainingOptions.Clone();
            TrainingOptions options = original.Clone();
            options.TargetCycleMs = 500; options.ToleranceMs = 0;
            options.ChargeToMagnumMinMs = 30; options.ChargeToMagnumMaxMs = 150;
            options.MagnumToDoubleMinMs = options.MagnumToDoubleMaxMs = 150;
            options.DoubleToReleaseMinMs = options.DoubleToReleaseMaxMs = 150;
            ApplyTrainingOptions(options, false);
            running = true; ClearHistory();

            ChartRecord interiorMaximumRecord = null;
            // Attempts 0 to 2 are the lower edge, an interior value and the upper edge; attempts 3
            // and 4 are one below and one above.
            long[] firstDurations = { 30, 90, 150, 29, 151 };
            for (int attempt = 0; attempt < firstDurations.Length; attempt++)
            {
                // Cycles start 530 ms apart and each jump lands at +500, leaving the 30 ms restart
                // minimum between a jump and the next charge.
                long cycleStart = 1000 + attempt * 530;
                long magnumPress = cycleStart + firstDurations[attempt];
                Skill charge = attempt % 2 == 0 ? Skill.Ducking : Skill.Sway;
                FeedMappedInput(charge, true, cycleStart);
                FeedMappedInput(Skill.Magnum, true, magnumPress);      // boundary: inclusive
                FeedMappedInput(Skill.Magnum, false, magnumPress);
                FeedMappedInput(Skill.DoubleFang, true, magnumPress + 150);
                FeedMappedInput(Skill.DoubleFang, false, magnumPress + 150);
                // Releasing 300 ms after Magnum makes the second and third stages exactly 150
                // each. The hold is firstDuration + 300, so at least 329 ms.
                FeedMappedInput(charge, false, magnumPress + 300);
                FeedMappedInput(Skill.Jump, true, cycleStart + 500);
                FeedMappedInput(Skill.Jump, false, cycleStart + 500);
                ChartRecord record = graphRecords[0];
                bool pass = attempt < 3;
                DataGridViewCell firstStageCell = history.Rows[0].Cells[7];
                if (record.GoalPassed != pass ||
                    record.Result.ChargeToMagnumMinMs != 30 ||
                    record.Result.ChargeToMagnumMaxMs != 150 ||
                    firstStageCell.Value.ToString() != firstDurations[attempt] + " / 30~150" ||
                    firstStageCell.Style.ForeColor != (pass ? Palette.Accent : Color.FromArgb(255, 132, 151)) ||
                    timeline.GetCycle(attempt).State != (pass ? LiveTimelineCycleState.Success : LiveTimelineCycleState.Failure))
                    throw new InvalidOperationException("The displayed inclusive range, cell color or cycle verdict disagrees with its measured interval.");
                if (pass)
                {
                    if (!firstStageCell.ToolTipText.Contains("범위 충족"))
                        throw new InvalidOperationException("An interior value must be described as within the accepted range.");
                    bool boundaryTag = false;
                    foreach (Control tag in judgementTags.Controls)
                        if (tag.Text.StartsWith("1단계 충족") && judgementToolTip.GetToolTip(tag).Contains("30~150"))
                            boundaryTag = true;
                    if (!boundaryTag) throw new InvalidOperationException("A successful stage tag must include the saved minimum and maximum.");
                }
                else
                {
                    // Attempt 3 is one short of the minimum and attempt 4 one over the maximum;
                    // the delta sign must match.
                    string expectedBoundary = attempt == 3 ? "1ms 부족" : "1ms 초과";
                    if (!firstStageCell.ToolTipText.Contains(expectedBoundary) ||
                        record.Result.Violations.Count != 1 ||
                        record.Result.Violations[0].MaximumMs != 150 ||
                        record.Result.Violations[0].DeltaMs != (attempt == 3 ? -1 : 1))
                        throw new InvalidOperationException("An input outside its range must show the failed boundary and the correct early or late amount.");
                }
                if (attempt == 1) interiorMaximumRecord = record;
            }
            // Three passes and two fails must also match the completion and validity counters.
            if (goalPassCount != 3 || goalFailCount != 2 ||
                completedCount != 5 || validCount != 3)
                throw new InvalidOperationException("Range judgments must feed the completion and success counters consistently.");

            // A later setting edit cannot recolor the immutable result.
            TrainingOptions edited = options.Clone();
            // Widened maxima must leave the saved record's 30~150 text and its timeline group's
            // maximum of 150 as they were.
            edited.ChargeToMagnumMaxMs = 300;
            edited.MagnumToDoubleMaxMs = edited.DoubleToReleaseMaxMs = 300;
            ApplyTrainingOptions(edited, false);
            SelectRecord(interiorMaximumRecord, true);
            if (!detailsLabel.Text.Contains("차지→매그넘 30~150ms") ||
                interiorMaximumRecord.Result.ChargeToMagnumMaxMs != 150 ||
                timeline.GetCycle(1).ChargeToMagnumMaxMs != 150)
                throw new InvalidOperationException("Historical detail and timeline ranges must remain unchanged after editing active settings.");
            RenderForTest(new TimingChart { Record = interiorMaximumRecord });
            RenderForTest(new IntervalChart { Record = interiorMaximumRecord });
            Pause("단계별 최소·최대 범위 검증", 3650);
            ClearHistory();
            ApplyTrainingOptions(original, false);
        }

        /// <summary>
        /// Inspects the settings dialog's named inputs: defaults, allowed ranges, and the
        /// feasibility text with extreme minimums or finite maxima. It also covers reversed-range
        /// warnings and guide sound switches, and that Apply returns the edited values while the
        /// options passed in stay unchanged.
        /// </summary>
        internal void ValidateSettingsMinimumUI()
        {
            TrainingOptions options = new TrainingOptions();   // legacy-sized defaults
            using (TrainingSettingsForm form = new TrainingSettingsForm(options, false))
            {
                PrepareOffscreen(form);
                string[] names = { "targetCycleInput", "toleranceInput", "chargeToMagnumMinInput",
                                   "magnumToDoubleMinInput", "doubleToReleaseMinInput" };
                // Expected defaults in the order of names: target, tolerance, then the three stage
                // minimums. Only the target has a nonzero floor of 440.
                long[] defaults = { 440, 50, 80, 180, 150 };
                NumericUpDown[] inputs = new NumericUpDown[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    Control[] found = form.Controls.Find(names[i], true);
                    if (found.Length != 1 || !(found[0] is NumericUpDown))
                        throw new InvalidOperationException("The settings dialog is missing a named timing input.");
                    inputs[i] = (NumericUpDown)found[0];
                    if (inputs[i].Value != defaults[i] ||
                        inputs[i].Minimum != (i == 0 ? 440 : 0) ||
                        inputs[i].Maximum != long.MaxValue || inputs[i].DecimalPlaces != 0)
                        throw new InvalidOperationException("The timing input defaults or permitted integer range are incorrect.");
                }
                string[] maximumNames = { "chargeToMagnumMaxInput", "magnumToDoubleMaxInput",
                                          "doubleToReleaseMaxInput" };
                string[] unlimitedNames = { "chargeToMagnumUnlimitedInput",
                    "magnumToDoubleUnlimitedInput", "doubleToReleaseUnlimitedInput" };
                // Finite maximum values kept behind the unlimited switch; they must reappear when
                // that switch is turned off.
                long[] legacyMaximums = { 150, 300, 300 };
                NumericUpDown[] maximumInputs = new NumericUpDown[3];
                CheckBox[] unlimitedInputs = new CheckBox[3];
                for (int i = 0; i < maximumInputs.Length; i++)
                {
                    Control[] maximumFound = form.Controls.Find(maximumNames[i], true);
                    Control[] unlimitedFound = form.Controls.Find(unlimitedNames[i], true);
                    if (maximumFound.Length != 1 || !(maximumFound[0] is NumericUpDown) ||
                        unlimitedFound.Length != 1 || !(unlimitedFound[0] is CheckBox))
                        throw new InvalidOperationException("Each stage must expose maximum and unlimited controls.");
                    maximumInputs[i] = (NumericUpDown)maximumFound[0];
                    unlimitedInputs[i] = (CheckBox)unlimitedFound[0];
                    if (maximumInputs[i].Value != legacyMaximums[i] ||
                        maximumInputs[i].Minimum != 0 || maximumInputs[i].Maximum != long.MaxValue ||
                        maximumInputs[i].Enabled || !unlimitedInputs[i].Checked)
                        throw new InvalidOperationException("Legacy timing settings must default to unlimited maximums.");
                }
                Control[] feasibilityFound = form.Controls.Find("timingFeasibilityLabel", true);
                if (feasibilityFound.Length != 1 || !(feasibilityFound[0] is Label))
                    throw new InvalidOperationException("The settings dialog is missing its feasibility notice.");
                Label feasibilityLabel = (Label)feasibilityFound[0];
                foreach (NumericUpDown input in inputs) input.Value = long.MaxValue;
                // Three stage minimums at long.MaxValue sum beyond a long, so the expected text
                // shows that sum computed as a decimal and formatted with group separators in the
                // current culture.
                string overflowMagnitude = ((decimal)long.MaxValue * 3)
                    .ToString("N0", CultureInfo.CurrentCulture);
                if (!feasibilityLabel.Text.Contains("목표 통과 불가") ||
                    !feasibilityLabel.Text.Contains(overflowMagnitude))
                    throw new InvalidOperationException("Three maximum minimums must show an overflow-safe infeasibility notice.");
                foreach (NumericUpDown input in inputs)
                    if (input.Value != long.MaxValue)
                        throw new InvalidOperationException("The feasibility notice must not rewrite timing input values.");
                // The inclusive minimum sum of exactly the 440 ms target is safe.
                inputs[0].Value = 440;
                // A 440 target with all minimums and the tolerance at zero is the smallest
                // feasible set.
                for (int i = 1; i < inputs.Length; i++) inputs[i].Value = 0;
                if (feasibilityLabel.Text.Contains("목표 통과 불가") ||
                    !feasibilityLabel.Text.Contains("완료할 수 있습니다"))
                    throw new InvalidOperationException("Zero minimums must remain feasible at the 440 ms goal floor.");
                for (int i = 1; i < inputs.Length; i++)
                    if (inputs[i].Value != 0)   // zero tolerance/minimum are valid
                        throw new InvalidOperationException("Zero is a valid tolerance and stage minimum.");

                // Finite maxima are checked against the 300 ms charge hold;
                // minima are relaxed to isolate this rule from ordinary range
                // rejection.
                for (int i = 0; i < maximumInputs.Length; i++)
                {
                    // Finite maxima of zero cannot cover the 300 ms charge hold, so the notice
                    // must mention the maximum sum and 300ms.
                    unlimitedInputs[i].Checked = false;
                    maximumInputs[i].Value = 0;
                }
                if (!feasibilityLabel.Text.Contains("목표 통과 불가") ||
                    !feasibilityLabel.Text.Contains("최대 합계") ||
                    !feasibilityLabel.Text.Contains("300ms"))
                    throw new InvalidOperationException("Finite phase maxima unable to meet the physical charge hold must show an infeasibility notice.");
                for (int i = 0; i < maximumInputs.Length; i++)
                {
                    maximumInputs[i].Value = legacyMaximums[i];
                    unlimitedInputs[i].Checked = true;
                }
                // Distinctive values (500, 25, 70, 100, 120) make it easy to tell edited options
                // apart from the originals after Apply.
                inputs[0].Value = 500; inputs[1].Value = 25;
                inputs[2].Value = 70; inputs[3].Value = 100; inputs[4].Value = 120;
                // Finite maxima are enabled only while unlimited protection is
                // explicitly off, and their valid value can equal their minimum.
                for (int i = 0; i < maximumInputs.Length; i++)
                {
                    unlimitedInputs[i].Checked = false;
                    // Enabling a finite maximum must leave its value at or above that stage's
                    // minimum.
                    if (!maximumInputs[i].Enabled || maximumInputs[i].Value < inputs[i + 2].Value)
                        throw new InvalidOperationException("A finite maximum must enable an editable value at least as large as the minimum.");
                    maximumInputs[i].Value = legacyMaximums[i];
                }
                // 69 below the 70 minimum must produce a warning while the typed value stays 69.
                maximumInputs[0].Value = 69;
                if (!feasibilityLabel.Text.Contains("최대 시간은 최소 시간 이상") ||
                    maximumInputs[0].Value != 69)
                    throw new InvalidOperationException("A reversed range must display a warning without rewriting the entered value.");
                maximumInputs[0].Value = 150;
                unlimitedInputs[1].Checked = true;
                if (maximumInputs[1].Enabled || maximumInputs[1].Value != 300)
                    throw new InvalidOperationException("Unlimited mode must disable the upper-bound input and retain its finite value.");
                unlimitedInputs[1].Checked = false;

                // The master beep is disabled by default; each key reports its
                // own preference and dependent options remain editable.
                Control[] masterFound = form.Controls.Find("guideSoundEnabledInput", true);
                if (masterFound.Length != 1)
                    throw new InvalidOperationException("The settings dialog must expose the guide sound master switch.");
                CheckBox masterSwitch = masterFound[0] as CheckBox;
                if (masterSwitch == null || masterSwitch.Checked)
                    throw new InvalidOperationException("Guide sound must default off.");
                string[] soundNames = { "guideMagnumSoundEnabledInput", "guideDoubleFangSoundEnabledInput",
                                        "guideDuckingSoundEnabledInput", "guideSwaySoundEnabledInput",
                                        "guideJumpSoundEnabledInput" };
                // Default per-key sound choices, then the pattern set while the master switch is
                // on; disabling the master must keep the pattern.
                bool[] defaultSoundChecked = { true, true, false, false, true };
                bool[] uncheckedSoundChecked = { false, true, true, false, false };
                CheckBox[] soundInputs = new CheckBox[soundNames.Length];
                for (int i = 0; i < soundNames.Length; i++)
                {
                    Control[] soundFound = form.Controls.Find(soundNames[i], true);
                    if (soundFound.Length != 1 || !(soundFound[0] is CheckBox))
                        throw new InvalidOperationException("Each guided key must expose its own sound checkbox.");
                    soundInputs[i] = (CheckBox)soundFound[0];
                    if (soundInputs[i].Enabled || soundInputs[i].Checked != defaultSoundChecked[i])
                        throw new InvalidOperationException("Per-key sound defaults must be retained behind the disabled master switch.");
                }
                masterSwitch.Checked = true;
                for (int i = 0; i < soundInputs.Length; i++)
                {
                    if (!soundInputs[i].Enabled)
                        throw new InvalidOperationException("Enabling guide sound must enable each key preference.");
                    soundInputs[i].Checked = uncheckedSoundChecked[i];
                }
                masterSwitch.Checked = false;
                for (int i = 0; i < soundInputs.Length; i++)
                    if (soundInputs[i].Enabled || soundInputs[i].Checked != uncheckedSoundChecked[i])
                        throw new InvalidOperationException("Disabling the master switch must retain each key preference.");
                masterSwitch.Checked = true;

                Button apply = form.AcceptButton as Button;
                if (apply == null || apply.Text != "적용")
                    throw new InvalidOperationException("The settings dialog must expose the Apply action.");
                apply.PerformClick();
                TrainingOptions applied = form.SelectedOptions;
                // The applied options must carry the new pattern, while the options passed in keep
                // their defaults.
                if (!applied.GuideSoundEnabled || applied.GuideMagnumSoundEnabled ||
                    !applied.GuideDoubleFangSoundEnabled || !applied.GuideDuckingSoundEnabled ||
                    applied.GuideSwaySoundEnabled || applied.GuideJumpSoundEnabled ||
                    options.GuideSoundEnabled || !options.GuideMagnumSoundEnabled ||
                    !options.GuideDoubleFangSoundEnabled || options.GuideDuckingSoundEnabled ||
                    options.GuideSwaySoundEnabled || !options.GuideJumpSoundEnabled)
                    throw new InvalidOperationException("Applying guide options must preserve all independent key preferences without mutating input options.");
                if (form.DialogResult != DialogResult.OK || applied.TargetCycleMs != 500 ||
                    applied.ToleranceMs != 25 || applied.ChargeToMagnumMinMs != 70 ||
                    applied.MagnumToDoubleMinMs != 100 || applied.DoubleToReleaseMinMs != 120 ||
                    applied.ChargeToMagnumMaxMs != 150 || applied.MagnumToDoubleMaxMs != 300 ||
                    applied.DoubleToReleaseMaxMs != 300 ||
                    options.TargetCycleMs != 440 || options.ToleranceMs != 50 ||
                    options.ChargeToMagnumMinMs != 80 || options.MagnumToDoubleMinMs != 180 ||
                    options.DoubleToReleaseMinMs != 150 ||
                    options.ChargeToMagnumMaxMs != long.MaxValue ||
                    options.MagnumToDoubleMaxMs != long.MaxValue || options.DoubleToReleaseMaxMs != long.MaxValue)
                    throw new InvalidOperationException("Applying edited ranges must return their actual values and preserve the original settings.");

                // Reopening with the applied options must show each finite maximum with its
                // unlimited switch off.
                using (TrainingSettingsForm reopened = new TrainingSettingsForm(applied, false))
                {
                    PrepareOffscreen(reopened);
                    for (int i = 0; i < maximumInputs.Length; i++)
                        if (((NumericUpDown)reopened.Controls.Find(maximumNames[i], true)[0]).Value != legacyMaximums[i] ||
                            ((CheckBox)reopened.Controls.Find(unlimitedNames[i], true)[0]).Checked)
                            throw new InvalidOperationException("Reopening settings must restore each finite upper bound.");
                }
            }
        }

        /// <summary>
        /// Checks guide scheduling. A charge arms a cue at charge time plus target, and an early
        /// completion keeps it. A new charge replaces it; an abort, a reset, a pause, input while
        /// paused, a pending system pause and a settings change each cancel or block it. Per-key
        /// phase sounds use the sums of stage minimums.
        /// </summary>
        internal void ValidateTimingGuideUI()
        {
            TrainingOptions original = trainingOptions.Clone();
            TrainingOptions options = original.Clone();
            options.TargetCycleMs = 500;
            options.ToleranceMs = 100;
            options.ChargeToMagnumMinMs = 80;
            options.MagnumToDoubleMinMs = 180;
            options.DoubleToReleaseMinMs = 150;
            options.GuideSoundEnabled = true;
            options.GuideMagnumSoundEnabled = false;
            options.GuideDoubleFangSoundEnabled = false;
            options.GuideDuckingSoundEnabled = true;
            options.GuideSwaySoundEnabled = true;
            options.GuideJumpSoundEnabled = false;
            ApplyTrainingOptions(options, false);
            running = true;
            ClearHistory();

            // The captured charge at 460 arms one cue: 460 + 500.
            FeedMappedInput(Skill.Ducking, true, 460);
            if (timingGuide.PendingDueAt != 960)
                throw new InvalidOperationException("The guide must use the captured charge time plus the target.");
            // A repeat of the held charge key must not move the 960 cue.
            FeedMappedInput(Skill.Ducking, true, 470);       // repeat

            FeedMappedInput(Skill.Magnum, true, 540);
            FeedMappedInput(Skill.Magnum, false, 541);
            FeedMappedInput(Skill.DoubleFang, true, 720);
            FeedMappedInput(Skill.DoubleFang, false, 721);

            FeedMappedInput(Skill.Ducking, false, 870);
            FeedMappedInput(Skill.Jump, true, 910);
            FeedMappedInput(Skill.Jump, false, 911);
            // The jump at 910 comes before the cue at 960, and the cue must stay pending while the
            // completion is judged as it was.
            if (timingGuide.PendingDueAt != 960 || completedCount != 1 ||
                goalPassCount != 1)
                throw new InvalidOperationException("Early completion keeps the cue and the original jump judgement.");

            // A Sway charge at 940 must replace the cue with 940 + 500 = 1440.
            FeedMappedInput(Skill.Sway, true, 940);          // a restart replaces the cue
            if (timingGuide.PendingDueAt != 1440)
                throw new InvalidOperationException("A new Sway charge must replace the previous cue.");
            FeedMappedInput(Skill.DoubleFang, true, 960);    // wrong physical prerequisite aborts
            if (timingGuide.PendingDueAt != null)
                throw new InvalidOperationException("An aborted input sequence must cancel its cue.");
            ClearHistory();

            FeedMappedInput(Skill.Ducking, true, 2000);
            if (timingGuide.PendingDueAt != 2500)
                throw new InvalidOperationException("Reset must allow the next new charge to schedule.");
            ClearHistory();
            if (timingGuide.PendingDueAt != null)
                throw new InvalidOperationException("Clearing history must cancel the cue.");
            FeedMappedInput(Skill.Ducking, true, 3000);
            Pause("안내음 중지 검증", 3001);
            if (timingGuide.PendingDueAt != null)
                throw new InvalidOperationException("Pausing must cancel the cue.");
            // Input while paused must not schedule anything, because FeedMappedInput stops before
            // the engine and guide when not running.
            FeedMappedInput(Skill.Sway, true, 3100);         // paused touch
            if (timingGuide.PendingDueAt != null)
                throw new InvalidOperationException("Input while paused must not schedule sound.");

            running = true;                                  // resume without key-up/reset
            ClearHistory();
            FeedMappedInput(Skill.Ducking, true, 4000);
            // Applying options cancels the cue armed by the charge at 4000.
            ApplyTrainingOptions(options, false);
            if (timingGuide.PendingDueAt != null)
                throw new InvalidOperationException("Applying settings must cancel the old cue.");

            ClearHistory();
            // Stands in for a RequestPause already recorded at 4500, so the charge at the same
            // tick is dropped before the guide sees it.
            Interlocked.Exchange(ref pendingPauseAt, 4500);  // F8 is queued ahead of this key
            FeedMappedInput(Skill.Sway, true, 4500);
            if (timingGuide.PendingDueAt != null)
                throw new InvalidOperationException("A pending system pause must suppress queued charge cues.");
            Interlocked.Exchange(ref pendingPauseAt, -1);
            Pause("안내음 검증 완료", 4501);
            ClearHistory();

            options.GuideMagnumSoundEnabled = true;
            options.GuideDoubleFangSoundEnabled = true;
            ApplyTrainingOptions(options, false);
            // Four of the five per-key sounds are now on, and the header must report the count.
            if (!targetHeader.Text.Contains("키별 안내음") ||
                !targetHeader.Text.Contains("4개 켜짐"))
                throw new InvalidOperationException("The header must reflect the number of independently selected key sounds.");

            // Magnum-only schedules exactly the first configured phase.
            running = true; ClearHistory();
            // With the Magnum sound on, the first cue is the first-stage minimum: 5000 + 80 =
            // 5080.
            FeedMappedInput(Skill.Ducking, true, 5000);
            if (timingGuide.PendingDueAt != 5080)
                throw new InvalidOperationException("An enabled Magnum cue must use the configured first phase minimum.");
            FeedMappedInput(Skill.Magnum, true, 5080);   // actual press does not move the checkpoint
            if (timingGuide.PendingDueAt != 5080)
                throw new InvalidOperationException("Actual key input cannot move or duplicate a scheduled phase cue.");
            ClearHistory();
            if (timingGuide.PendingDueAt != null)
                throw new InvalidOperationException("Reset must cancel phase cues as well as the final cue.");

            // Disabling Magnum keeps the next Double checkpoint independent:
            // 80 + 180 = 260 ms after the charge.
            options.GuideMagnumSoundEnabled = false;
            ApplyTrainingOptions(options, false);
            // With only DoubleFang among the attack sounds, the cue is 6000 + 80 + 180 = 6260.
            FeedMappedInput(Skill.Sway, true, 6000);
            if (timingGuide.PendingDueAt != 6260)
                throw new InvalidOperationException("An independently enabled Double cue uses the sum of both phase minimums.");
            Pause("키별 안내음 검증 완료", 6001);
            if (timingGuide.PendingDueAt != null)
                throw new InvalidOperationException("Pause must cancel all pending phase sounds.");
            ClearHistory();
            ApplyTrainingOptions(original, false);
        }

        /// <summary>
        /// Draws the control at two sizes into bitmaps so its paint code runs. The control is
        /// always disposed, so callers must pass one they do not keep.
        /// </summary>
        private static void RenderForTest(Control chart)
        {
            try
            {
                // A compact and a large size exercise both layouts of each chart.
                foreach (Size size in new[] { new Size(650, 190), new Size(900, 360) })
                {
                    chart.Size = size;
                    chart.CreateControl();
                    using (Bitmap bitmap = new Bitmap(size.Width, size.Height))
                        chart.DrawToBitmap(bitmap, new Rectangle(Point.Empty, size));
                }
            }
            finally { chart.Dispose(); }
        }

        /// <summary>
        /// Renders the whole window with the given tab selected and writes it as a PNG. It fails if
        /// the selected chart shows fewer than eight distinct colours.
        /// </summary>
        internal void SavePreview(string directory, int tab, string fileName)
        {
            chartTabs.SelectedIndex = tab;
            // The window must first be shown off-screen with handles created; PrepareOffscreen
            // explains why.
            PrepareOffscreen(this);
            PerformLayout();
            chartTabs.PerformLayout();
            chartTabs.SelectedTab.PerformLayout();
            using (Bitmap bitmap = new Bitmap(Width, Height))
            {
                DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
                // No effect on .NET; on Mono it paints the children that DrawToBitmap left out.
                DrawChildren(this, bitmap, Location);
                // Controls[0] of each tab page is the chart or grid that AddChartTab placed there.
                RequireChartPixels(bitmap, chartTabs.SelectedTab.Controls[0]);
                bitmap.Save(Path.Combine(directory, fileName), System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        /// <summary>
        /// Writes the settings dialog for the current options as training-settings.png, or as
        /// training-settings-shared.png in shared-key mode.
        /// </summary>
        internal void SaveTrainingSettingsPreview(string directory, bool sharedAttackKey = false)
        {
            using (TrainingSettingsForm dialog = new TrainingSettingsForm(trainingOptions, sharedAttackKey))
            {
                PrepareOffscreen(dialog);
                using (Bitmap bitmap = new Bitmap(dialog.Width, dialog.Height))
                {
                    dialog.DrawToBitmap(bitmap, new Rectangle(0, 0, dialog.Width, dialog.Height));
                    DrawChildren(dialog, bitmap, dialog.Location);
                    bitmap.Save(Path.Combine(directory,
                        sharedAttackKey ? "training-settings-shared.png" : "training-settings.png"),
                        System.Drawing.Imaging.ImageFormat.Png);
                }
            }
        }

        /// <summary>
        /// Sets the timeline view's visible span, then saves the window with tab index 0 selected.
        /// </summary>
        internal void SaveTimelinePreview(string directory, long visibleMs, string fileName)
        {
            timingChart.VisibleDurationMs = visibleMs;
            SavePreview(directory, 0, fileName);
        }

        private static void PrepareOffscreen(Control control)
        {
            // The same full-form path used by SavePreview. This avoids the
            // Visible-descendant laziness of Form.DrawToBitmap from off-screen.
            Form form = control as Form;
            // Forms not yet visible are shown at zero opacity, out of the taskbar and far
            // off-screen; settings dialogs are first flagged as previews.
            if (form != null && !form.Visible)
            {
                TrainingSettingsForm settingsForm = form as TrainingSettingsForm;
                if (settingsForm != null) settingsForm.PreviewOnly = true;
                form.Opacity = 0;
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-32000, -32000);
                form.Show();
            }
            // Reading Handle creates it. Children are prepared recursively with layout before and
            // after, and forms are updated at the end.
            IntPtr handle = control.Handle;
            control.PerformLayout();
            foreach (Control child in control.Controls) PrepareOffscreen(child);
            control.PerformLayout();
            if (form != null) form.Update();
            // Keeps the handle value alive until layout and update have finished.
            GC.KeepAlive(handle);
        }

        /// <summary>
        /// Mono's DrawToBitmap paints only the control itself, not its children as .NET does, so
        /// there the visible children are painted over it, back to front, at their place in the
        /// window whose top left is origin.
        /// </summary>
        private static void DrawChildren(Control parent, Bitmap bitmap, Point origin)
        {
            // On .NET, DrawToBitmap already paints children, so this pass only runs when the
            // Mono.Runtime type exists.
            if (Type.GetType("Mono.Runtime") == null) return;
            // Index 0 is the front of the z-order, so walking from the last child paints back to
            // front.
            for (int i = parent.Controls.Count - 1; i >= 0; i--)
            {
                Control child = parent.Controls[i];
                if (!child.Visible) continue;
                Point place = child.PointToScreen(Point.Empty);
                // Each child's screen position minus the window origin gives its place in the
                // bitmap, and its own children follow recursively.
                child.DrawToBitmap(bitmap, new Rectangle(place.X - origin.X, place.Y - origin.Y, child.Width, child.Height));
                DrawChildren(child, bitmap, origin);
            }
        }

        /// <summary>
        /// Requires the chart to be visible and at least 250 by 130. It then samples every third
        /// pixel of its area, clipped to the bitmap, returning once eight distinct ARGB values are
        /// seen. A flat or nearly empty chart throws.
        /// </summary>
        private void RequireChartPixels(Bitmap bitmap, Control chart)
        {
            if (!chart.Visible || chart.Width < 250 || chart.Height < 130)
                throw new InvalidOperationException("The selected chart is not visible in the preview layout.");
            Point origin = chart.PointToScreen(Point.Empty);
            // Screen position minus the form's Left and Top gives bitmap coordinates, because
            // SavePreview draws the whole window from its own top left.
            Rectangle chartBounds = Rectangle.Intersect(
                new Rectangle(origin.X - Left, origin.Y - Top, chart.Width, chart.Height),
                new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            HashSet<int> colors = new HashSet<int>();
            for (int y = chartBounds.Top; y < chartBounds.Bottom; y += 3)
            {
                for (int x = chartBounds.Left; x < chartBounds.Right; x += 3)
                {
                    colors.Add(bitmap.GetPixel(x, y).ToArgb());
                    if (colors.Count >= 8) return;
                }
            }
            throw new InvalidOperationException("The chart preview is blank; graph rendering must be verified before release.");
        }

        protected override bool ShowWithoutActivation
        {
            // Preview windows never take focus from whatever the user is working in.
            get { return previewOnly || base.ShowWithoutActivation; }
        }
        /// <summary>
        /// While a key is being captured, every key is consumed. While measuring, any bound key is
        /// consumed, so focused buttons, the Alt menu and dialog keys do not react. FromMessage
        /// receives lParam with keyData, so a modifier's side can enter the comparison with
        /// mapping.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            Keys key = PhysicalKeys.FromMessage(keyData, msg.LParam);
            if (captureSkill.HasValue || (running && mapping.ContainsValue(key))) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void WndProc(ref Message message)
        {
            // Local bare Alt active-menu notifications must not become beeps.
            // LParam zero marks a bare Alt press without a mnemonic character.
            const int WM_SYSCOMMAND = 0x0112;
            // SC_KEYMENU with the low four bits of wParam masked off. It is swallowed only during
            // capture or while an Alt key is bound, so ordinary Alt menu behaviour is kept
            // otherwise.
            if (message.Msg == WM_SYSCOMMAND &&
                (message.WParam.ToInt64() & 0xFFF0) == 0xF100 /* SC_KEYMENU */ &&
                message.LParam == IntPtr.Zero &&
                (captureSkill.HasValue || (mapping != null && (mapping.ContainsValue(Keys.LMenu) || mapping.ContainsValue(Keys.RMenu)))))
            {
                // Returning zero without calling the base handler stops the menu activation.
                message.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref message);
        }

        /// <summary>
        /// Installs the hook for the watched keys, reads which of them are already down, subscribes
        /// to session and power events and starts the refresh timer. Preview windows skip all of
        /// it.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (previewOnly) return;
            try
            {
                hook = new KeyboardHook(WatchedKeys());
                // Keys held before the hook existed are seeded into physicalDown, so their repeats
                // are treated as repeats and not as fresh presses.
                SyncPhysicalKeys();
                SystemEvents.SessionSwitch += OnSessionSwitch;
                SystemEvents.PowerModeChanged += OnPowerModeChanged;
                // Set only after both subscriptions succeeded; Dispose relies on it.
                subscribed = true;
                refresh.Start();
            }
            catch (Exception ex)
            {
                // Without a hook nothing can be measured, so the start button is disabled and the
                // error is shown in the state label, the details box and a message box.
                startButton.Enabled = false;
                stateLabel.Text = "입력 감지 초기화 실패";
                detailsLabel.Text = ex.GetBaseException().Message;
                MessageBox.Show(this, ex.GetBaseException().Message, "입력 감지 오류",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Disposes the guide and stops the timer before unhooking, and detaches the static
        /// SystemEvents handlers, which would otherwise keep this form reachable after it closes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timingGuide.Dispose();
                refresh.Stop();
                refresh.Dispose();
                judgementToolTip.Dispose();
                if (subscribed)
                {
                    SystemEvents.SessionSwitch -= OnSessionSwitch;
                    SystemEvents.PowerModeChanged -= OnPowerModeChanged;
                    subscribed = false;
                }
                if (hook != null) { hook.Dispose(); hook = null; }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Fill-docked, transparent, left-aligned label with no margin, used for every text block
        /// in the layout.
        /// </summary>
        private static Label LabelFor(string text, float size, Color color, bool bold)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Dock = DockStyle.Fill,
                ForeColor = color,
                BackColor = Color.Transparent,
                Font = new Font("Malgun Gothic", size, bold ? FontStyle.Bold : FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0)
            };
        }

        /// <summary>
        /// Flat, borderless, fill-docked button with a fixed hover colour, shared by key buttons
        /// and actions.
        /// </summary>
        private static Button ButtonFor(string text)
        {
            Button button = new Button
            {
                Text = text,
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                BackColor = Palette.Line,
                ForeColor = Palette.Text,
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 3, 0, 3),
                Font = new Font("Malgun Gothic", 10F, FontStyle.Bold),
                UseVisualStyleBackColor = false
            };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(60, 81, 105);
            return button;
        }

        /// <summary>
        /// One row per height. A negative height makes a row that takes all remaining space; other
        /// values are fixed pixels. Table(1, 58, -1, 28) gives a 58 px header, a filling body and a
        /// 28 px footer.
        /// </summary>
        private static TableLayoutPanel Table(int columns, params int[] heights)
        {
            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = columns,
                RowCount = heights.Length,
                Margin = new Padding(0),
                BackColor = Color.Transparent
            };
            foreach (int height in heights)
            {
                table.RowStyles.Add(height < 0
                    ? new RowStyle(SizeType.Percent, 100)
                    : new RowStyle(SizeType.Absolute, height));
            }
            return table;
        }

        private void BuildView()
        {
            TableLayoutPanel root = Table(1, 58, -1, 28);
            root.Padding = new Padding(20, 12, 20, 10);
            Controls.Add(root);

            TableLayoutPanel header = Table(2, -1);
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320));
            header.Controls.Add(LabelFor("매그팡 프레스 머신", 22F, Palette.Text, true), 0, 0);
            targetHeader = LabelFor("최소 440ms · 목표 440ms", 9F, Palette.Accent, false);
            targetHeader.TextAlign = ContentAlignment.MiddleRight;
            header.Controls.Add(targetHeader, 1, 0);
            root.Controls.Add(header, 0, 0);

            // Body columns: a 245 px sidebar and the dashboard filling the rest.
            TableLayoutPanel body = Table(2, -1);
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 245));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.Controls.Add(body, 0, 1);
            body.Controls.Add(BuildSidebar(), 0, 0);
            body.Controls.Add(BuildDashboard(), 1, 0);

            root.Controls.Add(LabelFor("입력 시각을 비교하는 연습 도구입니다. 판정은 제공된 시간 조건 기준이며, 게임 내 스킬 발동 여부는 확인하지 않습니다.",
                8.5F, Palette.Muted, false), 0, 2);
        }

        private Control BuildSidebar()
        {
            // Fifteen rows: title, subtitle, five key rows (2 to 6), restart caption and its
            // value, settings block, always-on-top switch, start, clear and a filling help row.
            TableLayoutPanel sidebar = Table(1, 30, 32, 47, 47, 47, 47, 47,
                12, 32, 36, 65, 34, 46, 39, -1);
            sidebar.BackColor = Palette.Card;
            sidebar.Padding = new Padding(16, 14, 16, 10);
            sidebar.Margin = new Padding(0, 0, 14, 0);
            sidebar.Controls.Add(LabelFor("키 설정", 13F, Palette.Text, true), 0, 0);
            sidebar.Controls.Add(LabelFor("매그넘·더블팡 공용키 지원", 8.5F, Palette.Muted, false), 0, 1);

            Skill[] rows = { Skill.Magnum, Skill.DoubleFang, Skill.Ducking, Skill.Sway, Skill.Jump };
            for (int i = 0; i < rows.Length; i++)
            {
                Skill skill = rows[i];
                TableLayoutPanel row = Table(2, -1);
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
                row.Controls.Add(LabelFor(SkillName(skill), 9.5F, Palette.Text, false), 0, 0);
                Button mapButton = ButtonFor(KeyName(mapping[skill]));
                // Each button's delegate captures its own skill local, so a click starts mapping
                // for that row's skill.
                mapButton.Click += delegate { BeginMapping(skill); };
                mappingButtons.Add(skill, mapButton);
                row.Controls.Add(mapButton, 1, 0);
                sidebar.Controls.Add(row, 0, i + 2);
            }

            sidebar.Controls.Add(LabelFor("다음 차지 시작 간격", 9F, Palette.Text, true), 0, 8);
            cancelSummary = LabelFor("", 9F, Palette.Accent, true);
            sidebar.Controls.Add(cancelSummary, 0, 9);

            TableLayoutPanel goal = Table(1, 33, -1);
            Button goalButton = ButtonFor("훈련 설정 · 시간 / 소리");
            goalButton.Font = new Font("Malgun Gothic", 9F, FontStyle.Bold);
            goalButton.Click += delegate { OpenTrainingSettings(); };
            goal.Controls.Add(goalButton, 0, 0);
            targetSummary = LabelFor("", 8F, Palette.Muted, false);
            goal.Controls.Add(targetSummary, 0, 1);
            sidebar.Controls.Add(goal, 0, 10);

            CheckBox topMost = new CheckBox
            {
                Text = "항상 위에 표시",
                Dock = DockStyle.Fill,
                ForeColor = Palette.Muted,
                AutoSize = false,
                Margin = new Padding(0)
            };
            // Changes the window's always-on-top state directly; the choice is not saved.
            topMost.CheckedChanged += delegate { TopMost = topMost.Checked; };
            sidebar.Controls.Add(topMost, 0, 11);

            startButton = ButtonFor("측정 시작  F8");
            startButton.BackColor = Palette.Accent;
            startButton.ForeColor = Palette.Background;
            // Queued key events are applied first, so an F8 already pressed takes effect before
            // the click toggles.
            startButton.Click += delegate { ProcessQueue(); ToggleRunning(); };
            sidebar.Controls.Add(startButton, 0, 12);

            Button clearButton = ButtonFor("기록 초기화  F9");
            clearButton.Font = new Font("Malgun Gothic", 9F, FontStyle.Regular);
            // Same drain-first order as the start button, so queued input lands before the reset.
            clearButton.Click += delegate { ProcessQueue(); ClearHistory(); };
            sidebar.Controls.Add(clearButton, 0, 13);
            sidebar.Controls.Add(LabelFor("F8 시작·중지 / F9 기록·시간 초기화\nF8 · F9 · Esc 키 지정 불가\n설정은 로컬에 저장합니다.",
                8.3F, Palette.Muted, false), 0, 14);
            return sidebar;
        }

        private Control BuildDashboard()
        {
            // Nine rows: state line, metric cards, session cards, counts, current prompt,
            // judgement block, record picker, chart tabs (the filling row) and details text.
            TableLayoutPanel dashboard = Table(1, 30, 80, 62, 22, 26, 86, 30, -1, 46);
            TableLayoutPanel top = Table(2, -1);
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            stateLabel = LabelFor("측정 대기", 12F, Palette.Accent, true);
            inputLabel = LabelFor("최근 입력 없음", 9F, Palette.Muted, false);
            inputLabel.TextAlign = ContentAlignment.MiddleRight;
            top.Controls.Add(stateLabel, 0, 0);
            top.Controls.Add(inputLabel, 1, 0);
            dashboard.Controls.Add(top, 0, 0);

            TableLayoutPanel metrics = Table(3, -1);
            metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
            metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 31));
            metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 31));
            metrics.Controls.Add(MetricCard("최근 점프 완료 시간", out latestLabel, true), 0, 0);
            metrics.Controls.Add(MetricCard("연계 충족 평균", out averageLabel, false), 1, 0);
            metrics.Controls.Add(MetricCard("연계 충족 최단", out bestLabel, false), 2, 0);
            dashboard.Controls.Add(metrics, 0, 1);

            TableLayoutPanel sessionRow = Table(3, -1);
            sessionRow.Padding = new Padding(0, 5, 0, 0);
            sessionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
            sessionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 31));
            sessionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 31));
            sessionRow.Controls.Add(SessionCard("첫 지정키부터 누적 시간", out elapsedLabel), 0, 0);
            sessionRow.Controls.Add(SessionCard("사이클 완료 / 누적 초", out completedRateLabel), 1, 0);
            sessionRow.Controls.Add(SessionCard("연계 조건 충족 / 누적 초", out validRateLabel), 2, 0);
            dashboard.Controls.Add(sessionRow, 0, 2);

            countsLabel = LabelFor("완료된 기록 없음", 9F, Palette.Muted, false);
            dashboard.Controls.Add(countsLabel, 0, 3);
            currentLabel = LabelFor("F8을 누른 뒤 더킹 또는 스웨이 키를 누르고 유지하세요.",
                9F, Palette.Accent, false);
            dashboard.Controls.Add(currentLabel, 0, 4);

            TableLayoutPanel details = Table(1, 27, -1);
            details.BackColor = Palette.Card;
            details.Padding = new Padding(10, 2, 8, 2);
            coachLabel = LabelFor("점프를 누르면 연계 조건과 목표 범위를 함께 판정합니다.",
                9.5F, Palette.Accent, true);
            details.Controls.Add(coachLabel, 0, 0);
            judgementTags = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                WrapContents = true,
                BackColor = Palette.Card,
                Margin = new Padding(0)
            };
            details.Controls.Add(judgementTags, 0, 1);
            dashboard.Controls.Add(details, 0, 5);

            TableLayoutPanel recordPickerRow = Table(4, -1);
            recordPickerRow.Padding = new Padding(0, 4, 0, 2);
            recordPickerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 47));
            recordPickerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            recordPickerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 12));
            recordPickerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 153));
            recordPickerRow.Controls.Add(LabelFor("기록", 9F, Palette.Muted, true), 0, 0);
            recordPicker = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Palette.Inset,
                ForeColor = Palette.Text,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0),
                DropDownHeight = 250
            };
            // Only user changes reach SelectRecord. SelectRecord rebuilds this list itself while
            // suppressSelection is set.
            recordPicker.SelectedIndexChanged += delegate
            {
                if (!suppressSelection && recordPicker.SelectedItem is ChartRecord)
                    SelectRecord((ChartRecord)recordPicker.SelectedItem, true);
            };
            recordPickerRow.Controls.Add(recordPicker, 1, 0);
            followLatestBox = new CheckBox
            {
                Text = "최근 완료 따라가기",
                Checked = true,
                Dock = DockStyle.Fill,
                ForeColor = Palette.Muted,
                Margin = new Padding(0),
                AutoSize = false
            };
            // Rechecking jumps to the latest completed record; unchecking leaves the current
            // selection where it is.
            followLatestBox.CheckedChanged += delegate
            {
                if (!suppressSelection && followLatestBox.Checked)
                    SelectRecord(LatestCompletedOrFirst(), false);
            };
            recordPickerRow.Controls.Add(followLatestBox, 3, 0);
            dashboard.Controls.Add(recordPickerRow, 0, 6);

            chartTabs = new TabControl
            {
                Dock = DockStyle.Fill,
                DrawMode = TabDrawMode.OwnerDrawFixed,
                ItemSize = new Size(130, 31),
                SizeMode = TabSizeMode.Fixed,
                Padding = new Point(8, 3),
                Margin = new Padding(0, 6, 0, 0)
            };
            // Owner-drawn tabs. The selected one gets the card background, accent text and a 3 px
            // accent underline inset 8 px from each side.
            chartTabs.DrawItem += delegate(object sender, DrawItemEventArgs e)
            {
                bool selected = e.Index == chartTabs.SelectedIndex;
                using (Brush background = new SolidBrush(selected ? Palette.Card : Palette.Background))
                    e.Graphics.FillRectangle(background, e.Bounds);
                TextRenderer.DrawText(e.Graphics, chartTabs.TabPages[e.Index].Text, Font, e.Bounds,
                    selected ? Palette.Accent : Palette.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                if (selected)
                    using (Pen pen = new Pen(Palette.Accent, 3))
                        e.Graphics.DrawLine(pen, e.Bounds.Left + 8, e.Bounds.Bottom - 2,
                            e.Bounds.Right - 8, e.Bounds.Bottom - 2);
            };
            // The live view reads this window's timeline stream directly; ValidateView checks that
            // binding.
            timingChart = new LiveTimelineView { Stream = timeline, Dock = DockStyle.Fill };
            intervalChart = new IntervalChart();
            trendChart = new TrendChart();
            // Picking a point in the trend chart counts as a manual selection and ends
            // follow-latest.
            trendChart.RecordPicked += delegate(ChartRecord record) { SelectRecord(record, true); };
            AddChartTab(ChartTabKind.Timeline, "입력 타임라인", timingChart);
            AddChartTab(ChartTabKind.Intervals, "구간 비교", intervalChart);
            AddChartTab(ChartTabKind.Trend, "점프 완료 추이", trendChart);
            dashboard.Controls.Add(chartTabs, 0, 7);

            history = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Palette.Inset,
                BorderStyle = BorderStyle.None,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                ReadOnly = true,
                MultiSelect = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                EnableHeadersVisualStyles = false,
                GridColor = Palette.Line,
                ColumnHeadersHeight = 45,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
            };
            history.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Palette.Line,
                ForeColor = Palette.Text,
                Font = new Font("Malgun Gothic", 8.2F, FontStyle.Regular),
                WrapMode = DataGridViewTriState.True,
                SelectionBackColor = Palette.Line
            };
            history.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Palette.Inset,
                ForeColor = Palette.Text,
                SelectionBackColor = Color.FromArgb(43, 67, 84),
                SelectionForeColor = Palette.Text,
                Font = new Font("Malgun Gothic", 8.5F, FontStyle.Regular),
                Padding = new Padding(3, 0, 0, 0)
            };
            history.RowTemplate.Height = 29;
            // Header order must match RecordCells and UpdateRecordRow's indices: 3 goal, 6 chain
            // verdict, 7 to 9 stages, 10 hold, 11 release to jump, 12 restart gap, 13 tags.
            string[] columns = { "#", "차지", "점프 완료\nms", "목표 판정", "목표 차이\nms",
                "다음 차지까지\n참고 ms", "연계 판정",
                "차지→매그넘\n실측 / 범위 ms", "매그넘→더블\n실측 / 범위 ms",
                "더블→해제\n실측 / 범위 ms", "차지 유지\n최소 300",
                "해제→점프\n참고 ms", "이전 점프→차지\n최소 30", "판정 태그" };
            int[] widths = { 35, 49, 72, 85, 74, 96, 85, 130, 130, 130, 74, 93, 115, 330 };
            for (int i = 0; i < columns.Length; i++)
            {
                // Columns are named c0 to c13 and cannot be sorted, so rows stay newest first as
                // AddRecord inserts them.
                int column = history.Columns.Add("c" + i, columns[i]);
                history.Columns[column].Width = widths[i];
                history.Columns[column].SortMode = DataGridViewColumnSortMode.NotSortable;
            }
            // Each row's Tag holds its ChartRecord. Programmatic selection changes are filtered
            // out by suppressSelection.
            history.SelectionChanged += delegate
            {
                if (suppressSelection || history.SelectedRows.Count == 0) return;
                ChartRecord record = history.SelectedRows[0].Tag as ChartRecord;
                if (record != null) SelectRecord(record, true);
            };
            AddChartTab(ChartTabKind.History, "상세 기록", history);

            detailsLabel = new TextBox
            {
                Text = "훈련 설정에서 세 단계의 최소·최대 시간을 지정하세요. 범위의 양 끝값도 성공에 포함합니다.\r\n점프 누름 시 목표 ±오차로 판정합니다(하한 440ms). 다음 차지는 점프 누름 후 최소 30ms.",
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Palette.Background,
                ForeColor = Palette.Muted,
                Font = new Font("Malgun Gothic", 9F, FontStyle.Regular),
                Margin = new Padding(0, 5, 0, 0),
                TabStop = false
            };
            dashboard.Controls.Add(detailsLabel, 0, 8);
            return dashboard;
        }

        /// <summary>
        /// Each page carries its kind in Tag, which ApplyTrainingOptions reads to compare and
        /// restore the tab order.
        /// </summary>
        private void AddChartTab(ChartTabKind kind, string name, Control contents)
        {
            TabPage page = new TabPage(name)
            {
                Tag = kind,
                BackColor = Palette.Card,
                Padding = new Padding(8),
                UseVisualStyleBackColor = false
            };
            page.Controls.Add(contents);
            tabPages.Add(kind, page);
            chartTabs.TabPages.Add(page);
        }

        /// <summary>
        /// Title over a large value label; the value starts as a dash and is returned through
        /// value.
        /// </summary>
        private static Control SessionCard(string title, out Label value)
        {
            TableLayoutPanel card = Table(1, 21, -1);
            card.Padding = new Padding(13, 2, 8, 3);
            card.BackColor = Palette.Card;
            card.Margin = new Padding(0, 0, 8, 0);
            card.Controls.Add(LabelFor(title, 8F, Palette.Muted, false), 0, 0);
            value = LabelFor("—", 17F, Palette.Text, true);
            card.Controls.Add(value, 0, 1);
            return card;
        }

        /// <summary>
        /// Only the prominent card hands its bottom label to latestGoalLabel, which OnJumpCompleted
        /// rewrites with the verdict and the difference from the target.
        /// </summary>
        private Control MetricCard(string title, out Label value, bool prominent)
        {
            TableLayoutPanel card = Table(1, 22, -1, 18);
            card.Padding = new Padding(13, 3, 8, 2);
            card.BackColor = Palette.Card;
            card.Margin = new Padding(0, 0, 8, 0);
            card.Controls.Add(LabelFor(title, 9F, Palette.Muted, false), 0, 0);
            value = LabelFor("—", prominent ? 25 : 23,
                prominent ? Palette.Accent : Palette.Text, true);
            card.Controls.Add(value, 0, 1);
            Label goalLabel = LabelFor("차지 시작 → 점프 누름", 8F, Palette.Muted, false);
            if (prominent) latestGoalLabel = goalLabel;
            card.Controls.Add(goalLabel, 0, 2);
            return card;
        }

        /// <summary>
        /// Modal settings editor. Before opening it drains queued input, pauses measurement and
        /// ends any key capture; while it is open, editingTraining drops all input. Afterwards
        /// everything pressed up to now is ignored and held keys are re-read, so the user resumes
        /// with F8 from a clean state.
        /// </summary>
        private void OpenTrainingSettings()
        {
            if (editingTraining) return;
            ProcessQueue();
            Pause("훈련 설정 중에는 측정과 시간이 일시 정지됩니다.");
            EndMapping();
            editingTraining = true;
            try
            {
                // HasSharedAttackKey opens the dialog in shared-key mode, which disables the
                // second-stage range.
                using (TrainingSettingsForm dialog = new TrainingSettingsForm(trainingOptions, HasSharedAttackKey))
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        // Applying with save also writes settings.xml. Invalid options throw
                        // inside ApplyTrainingOptions before anything changes.
                        ApplyTrainingOptions(dialog.SelectedOptions, true);
                        SetNotice("훈련 설정을 저장했습니다. F8로 이어서 측정하세요.");
                    }
                    else SetNotice("설정 변경을 취소했습니다. F8로 이어서 측정하세요.");
                }
            }
            finally
            {
                // The drain runs with editingTraining still set and the ignore tick at now, so
                // every event from the dialog period is discarded. SyncPhysicalKeys then records
                // which keys are still down.
                inputIgnoreThrough = Math.Max(inputIgnoreThrough,
                    (long)KeyboardHook.GetTickCount64());
                ProcessQueue(int.MaxValue);
                if (hook != null) SyncPhysicalKeys();
                editingTraining = false;
                UpdateLiveView();
            }
        }

        /// <summary>
        /// Validates, then applies options to the engine, live view, labels and tab order in one
        /// pass, optionally saving. Existing records keep their own targets and ranges; only the
        /// details text shown with nothing selected switches to the new ranges.
        /// </summary>
        private void ApplyTrainingOptions(TrainingOptions options, bool save)
        {
            if (options == null) throw new ArgumentNullException("options");
            string reason;
            // Throwing here, before the cue is cancelled, means a rejected set leaves the active
            // options, pending cue and views untouched.
            if (!options.IsValid(out reason)) throw new ArgumentException(reason, "options");
            // A pending cue was computed from the old options, so it is dropped.
            timingGuide.Cancel();
            // Captured before the pages are cleared, so the same kind can be reselected after
            // reordering.
            ChartTabKind tab = loading || chartTabs.SelectedTab == null
                ? options.TabOrder[0] : (ChartTabKind)chartTabs.SelectedTab.Tag;
            trainingOptions = options.Clone();
            // The engine learns whether one key drives both attacks before its ranges are set.
            engine.SharedAttackKey = HasSharedAttackKey;
            engine.ConfigureDelayRanges(
                trainingOptions.ChargeToMagnumMinMs, trainingOptions.ChargeToMagnumMaxMs,
                trainingOptions.MagnumToDoubleMinMs, trainingOptions.MagnumToDoubleMaxMs,
                trainingOptions.DoubleToReleaseMinMs, trainingOptions.DoubleToReleaseMaxMs);
            timingChart.SkillOrder = trainingOptions.SkillOrder;
            UpdateTimelineKeyLabels();
            cancelSummary.Text = "점프 누름 후 최소 30ms";

            // Tab controls must be reordered in a batch. Some WinForms
            // versions keep the old selected page when each page is moved one
            // step at a time. The selected page's content (history or chart)
            // is not changed.
            bool tabsChanged = chartTabs.TabPages.Count != trainingOptions.TabOrder.Count;
            // Rebuilds only when the count or some position differs, so unchanged orders cause no
            // selection churn.
            if (!tabsChanged)
                for (int i = 0; i < trainingOptions.TabOrder.Count; i++)
                    if ((ChartTabKind)chartTabs.TabPages[i].Tag != trainingOptions.TabOrder[i])
                    { tabsChanged = true; break; }
            // Restores the caller's flag afterwards, so a caller that was already suppressing
            // keeps suppressing.
            bool oldSuppressSelection = suppressSelection;
            suppressSelection = true;
            chartTabs.SuspendLayout();
            try
            {
                if (tabsChanged)
                {
                    chartTabs.TabPages.Clear();
                    foreach (ChartTabKind kind in trainingOptions.TabOrder)
                        chartTabs.TabPages.Add(tabPages[kind]);
                    // The tab that was open before (or the first configured one while loading) is
                    // reselected by kind.
                    chartTabs.SelectedTab = tabPages[tab];
                }
            }
            finally
            {
                chartTabs.ResumeLayout();
                suppressSelection = oldSuppressSelection;
            }

            targetHeader.Text = "점프 목표 " + trainingOptions.TargetCycleMs +
                " ±" + trainingOptions.ToleranceMs + "ms";
            // Per-key sounds are counted even when the master switch is off; the header shows the
            // count only when the switch is on.
            int enabledGuideSounds = (trainingOptions.GuideMagnumSoundEnabled ? 1 : 0) +
                (trainingOptions.GuideDoubleFangSoundEnabled ? 1 : 0) +
                (trainingOptions.GuideDuckingSoundEnabled ? 1 : 0) +
                (trainingOptions.GuideSwaySoundEnabled ? 1 : 0) +
                (trainingOptions.GuideJumpSoundEnabled ? 1 : 0);
            targetHeader.Text += trainingOptions.GuideSoundEnabled
                ? enabledGuideSounds == 0 ? "\n선택한 안내음 없음 · 훈련 설정에서 선택"
                    : "\n키별 안내음 · " + enabledGuideSounds + "개 켜짐"
                : "\n안내음 꺼짐 · 훈련 설정에서 켜기";
            // The allowed window shown comes from TrainingGoal's bounds for the new target and
            // tolerance.
            targetSummary.Text = "목표 " + trainingOptions.TargetCycleMs +
                " ±" + trainingOptions.ToleranceMs + "ms\n" + "허용 " +
                TrainingGoal.LowerBound(trainingOptions.TargetCycleMs,
                    trainingOptions.ToleranceMs) + "~" +
                TrainingGoal.UpperBound(trainingOptions.TargetCycleMs,
                    trainingOptions.ToleranceMs) + "ms";
            // With a record selected, ShowDetails owns this text and shows that record's saved
            // ranges instead.
            if (selectedRecord == null)
                detailsLabel.Text = DelayRangeSummary(trainingOptions.ChargeToMagnumMinMs,
                    trainingOptions.ChargeToMagnumMaxMs,
                    trainingOptions.MagnumToDoubleMinMs,
                    trainingOptions.MagnumToDoubleMaxMs,
                    trainingOptions.DoubleToReleaseMinMs,
                    trainingOptions.DoubleToReleaseMaxMs,
                    HasSharedAttackKey) +
                    "\r\n매그넘·더블팡·점프는 누름만 측정하며 더킹·스웨이는 누름과 해제를 측정합니다.";
            if (save) SaveSettings();
        }

        /// <summary>
        /// Two decimals, switching to scientific form between 0 and 0.01 so small rates do not read
        /// as zero. 0.004 becomes "4E-3", 1.51515 becomes "1.52", and a null shows a dash.
        /// </summary>
        private static string FormatRate(double? value)
        {
            if (!value.HasValue) return "—";
            return value.Value.ToString(
                value.Value > 0 && value.Value < 0.01 ? "0.###E+0" : "0.00",
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shows elapsed seconds with three decimals and both per-second rates from a single
        /// snapshot.
        /// </summary>
        private void UpdateSessionView(long now)
        {
            // Pause freezes at the first observed pause cause. While that cause
            // is queued, it also caps the immediately visible clock.
            long pendingPause = Interlocked.Read(ref pendingPauseAt);
            // With a pause requested at 5000 and now at 5020, the snapshot is taken at 5000, the
            // tick the pause will freeze.
            if (pendingPause >= 0) now = Math.Min(now, pendingPause);
            TrainingSessionSnapshot snapshot = session.Snapshot(now);
            // An elapsed time of 660 ms shows as 0.660 seconds.
            elapsedLabel.Text = (snapshot.ElapsedMs / 1000.0).ToString(
                "0.000", CultureInfo.InvariantCulture) + " 초";
            completedRateLabel.Text = FormatRate(snapshot.CompletedPerSecond) + " 회/초";
            validRateLabel.Text = FormatRate(snapshot.ValidPerSecond) + " 회/초";
        }

        /// <summary>
        /// Keys the hook should report: every bound key plus F8 and F9. A shared attack key appears
        /// twice.
        /// </summary>
        private IEnumerable<int> WatchedKeys()
        {
            List<int> keys = new List<int>();
            foreach (Keys key in mapping.Values) keys.Add((int)key);
            keys.Add((int)Keys.F8);
            keys.Add((int)Keys.F9);
            return keys;
        }

        /// <summary>
        /// Rebuilds physicalDown from the asynchronous key state, where the 0x8000 bit means the
        /// key is down now. It runs wherever the hook may have missed edges: startup, after
        /// capture, after the dialog and after a system pause.
        /// </summary>
        private void SyncPhysicalKeys()
        {
            physicalDown.Clear();
            foreach (int key in WatchedKeys())
                if ((KeyboardHook.GetAsyncKeyState(key) & 0x8000) != 0) physicalDown.Add(key);
        }

        /// <summary>
        /// Skills whose bound key is held; a held shared attack key yields both Magnum and
        /// DoubleFang. ToggleRunning and ClearHistory pass these so held keys must be released
        /// before they count.
        /// </summary>
        private IEnumerable<Skill> HeldSkills()
        {
            List<Skill> skills = new List<Skill>();
            foreach (KeyValuePair<Skill, Keys> mapped in mapping)
                if (physicalDown.Contains((int)mapped.Value)) skills.Add(mapped.Key);
            return skills;
        }

        /// <summary>
        /// Handles at most limit queued events per call, 4096 by default, so one timer tick cannot
        /// stall the UI. Callers that must empty the queue pass int.MaxValue.
        /// </summary>
        private void ProcessQueue(int limit = 4096)
        {
            if (hook == null) return;
            RawKeyEvent input;
            while (limit-- > 0 && hook.TryRead(out input)) ProcessRawInput(input);
        }

        /// <summary>
        /// Filter chain for one hook event. Held-key tracking runs first, so even presses that are
        /// then discarded mark their key held. Repeats, ticks at or before the ignore tick, dialog
        /// time and inputs at or after a pending pause are dropped next. Then come capture, F8, F9
        /// and finally skill input.
        /// </summary>
        private void ProcessRawInput(RawKeyEvent input)
        {
            // Normalizing makes a generic modifier code and its left-side code the same entry in
            // physicalDown.
            Keys key = PhysicalKeys.Normalize((Keys)input.Key);
            // Auto-repeat cannot change physical pressure and must never
            // become another charge, pair or timeline entry.
            bool physicalEdge = input.IsDown && physicalDown.Add((int)key);
            // A release always clears the key, even if the release itself is ignored afterwards,
            // so no key stays down in the set.
            if (!input.IsDown) physicalDown.Remove((int)key);
            if (input.IsDown && !physicalEdge) return;
            // Presses and releases at or before the ignore tick are both dropped.
            if (input.Timestamp <= inputIgnoreThrough) return;
            long queuedPause = Interlocked.Read(ref pendingPauseAt);
            // With a pending pause at 4500, an input stamped 4500 or later is dropped, because the
            // frozen time ends before it.
            if (editingTraining || (queuedPause >= 0 && input.Timestamp >= queuedPause))
                return;
            // Key capture is a physical press, not OS auto-repeat. Holding a
            // modifier can produce many repeats before anything else arrives.
            if (captureSkill.HasValue)
            {
                // Releases during capture are dropped, so a key is bound on its press.
                if (input.IsDown) CaptureMapping(key);
                return;
            }
            // F8 and F9 work whether or not measurement is running; only their presses act.
            if (key == Keys.F8)
            {
                // Ignore F8/F9 release/auto-repeat events for the session
                // clock and timeline. Elapsed time is driven by key-down only.
                if (input.IsDown) ToggleRunning(input.Timestamp);
                return;
            }
            if (key == Keys.F9)
            {
                if (input.IsDown) ClearHistory();
                return;
            }
            FeedPhysicalInput(key, input.IsDown, input.Timestamp);
        }

        /// <summary>
        /// True when both attacks hold the same key value, the only sharing CanMapKey allows.
        /// </summary>
        private bool HasSharedAttackKey
        {
            get { return mapping[Skill.Magnum] == mapping[Skill.DoubleFang]; }
        }

        /// <summary>
        /// Routes one physical edge. The shared attack key expands into Magnum then DoubleFang on
        /// the same tick; any other bound key goes to its single skill, and unbound keys do
        /// nothing.
        /// </summary>
        private void FeedPhysicalInput(Keys key, bool isDown, long timestamp)
        {
            if (HasSharedAttackKey && mapping[Skill.Magnum] == key)
            {
                // The label updates even while stopped, so the user sees presses before starting
                // with F8.
                if (isDown) inputLabel.Text = "매그넘 펀치 → 더블팡 공용키 누름";

                // One physical edge is two ordered mapped attack inputs.
                if (!running) return;
                // Only the press is measured, as for any attack. The release still goes to the
                // timeline and engine.
                if (isDown) session.ObserveInput(true, timestamp);
                timeline.Append(Skill.Magnum, isDown, timestamp, KeyName(key));
                timeline.Append(Skill.DoubleFang, isDown, timestamp, KeyName(key));
                // The engine gets one shared event instead of two Feed calls, and the checks
                // expect both attack times to equal this tick.
                engine.FeedSharedAttack(isDown, timestamp);
                ObserveGuideProgress();
                if (engine.Progress != null && !engine.Progress.JumpAt.HasValue)
                    timeline.BeginCycle(engine.Progress);
                return;
            }

            // Outside the shared case no two skills hold the same key, so the first match is the
            // only match.
            foreach (KeyValuePair<Skill, Keys> mapped in mapping)
            {
                if (mapped.Value != key) continue;
                FeedMappedInput(mapped.Key, isDown, timestamp);
                return;
            }
        }

        /// <summary>
        /// Fan-out for one skill edge: status label, session clock for measured edges, timeline,
        /// engine, guide, then cycle grouping. While stopped only the label changes.
        /// </summary>
        private void FeedMappedInput(Skill skill, bool isDown, long timestamp)
        {
            bool measured = IsMeasuredInput(skill, isDown);
            if (measured) inputLabel.Text = SkillName(skill) + (isDown ? " 누름" : " 해제");
            if (!running) return;
            if (measured) session.ObserveInput(isDown, timestamp);
            timeline.Append(skill, isDown, timestamp, KeyName(mapping[skill]));
            engine.Feed(skill, isDown, timestamp);
            // The guide sees progress after the engine has applied this input.
            ObserveGuideProgress();
            if (engine.Progress != null && !engine.Progress.JumpAt.HasValue)
            {
                // This is the new cycle start before its first mapped state is
                // parsed; the matching result closes exactly this object.
                timeline.BeginCycle(engine.Progress);
            }
        }

        /// <summary>
        /// The last argument is false while stopped or while a pause request is pending, and true
        /// otherwise.
        /// </summary>
        private void ObserveGuideProgress()
        {
            timingGuide.Observe(
                engine.Progress, trainingOptions,
                running && Interlocked.Read(ref pendingPauseAt) < 0);
        }

        /// <summary>
        /// Presses of every skill and releases of the two charge keys. A Magnum or Jump release
        /// gives false and is not timed by the session.
        /// </summary>
        private static bool IsMeasuredInput(Skill skill, bool isDown)
        {
            return isDown || skill == Skill.Ducking || skill == Skill.Sway;
        }

        /// <summary>
        /// Range text for the details pane. In shared mode the second stage is named as shared
        /// instead of given a range.
        /// </summary>
        private static string DelayRangeSummary(
            long firstMin, long firstMax, long secondMin, long secondMax,
            long thirdMin, long thirdMax, bool sharedAttackKey = false)
        {
            return "연계 범위: 차지→매그넘 " + ChartMath.StageRangeText(firstMin, firstMax) +
                (sharedAttackKey
                    ? " / 매그넘·더블팡 공용키"
                    : " / 매그넘→더블팡 " + ChartMath.StageRangeText(secondMin, secondMax)) +
                " / 더블팡→해제 " + ChartMath.StageRangeText(thirdMin, thirdMax);
        }

        /// <summary>
        /// F8 and the start button both come here. The call is refused during capture, in the
        /// settings dialog or without a hook. When running it pauses; otherwise it arms session,
        /// timeline and engine with the held skills, so keys down at start must be released before
        /// they count.
        /// </summary>
        private void ToggleRunning(long? timestamp = null)
        {
            if (captureSkill.HasValue || editingTraining || hook == null) return;
            if (running)
            {
                Pause("측정과 시간을 중지했습니다. F8로 재개 / F9로 초기화하세요.", timestamp);
                return;
            }
            // A cue left from before must not sound in the new run.
            timingGuide.Cancel();
            engine.SharedAttackKey = HasSharedAttackKey;
            running = true;
            session.Arm();
            timeline.Arm(HeldSkills());
            engine.Reset(HeldSkills());
            startButton.Text = "측정 중지  F8";
            startButton.BackColor = Palette.Warning;
            notice = null;
            UpdateLiveView();
        }

        /// <summary>
        /// Stops measuring at timestamp, or at the current tick when none is given. It cancels the
        /// cue, freezes the session, closes any open timeline group with reason, drops the waiting
        /// jump link and resets the engine. Records already made are kept.
        /// </summary>
        private void Pause(string reason, long? timestamp = null)
        {
            timingGuide.Cancel();
            // Hook events carry GetTickCount64 ticks, so the fallback uses the same clock.
            long now = timestamp.HasValue ? timestamp.Value :
                (long)KeyboardHook.GetTickCount64();
            session.Pause(now);
            // The open group is closed before the stream freezes, so both end on the same tick.
            timeline.EndPendingCycle(now, reason);
            timeline.Pause(now);
            timingChart.RefreshTimeline();
            running = false;
            // The engine reset below ends the attempt, so a record still waiting for CycleFinished
            // keeps the result it has.
            pendingJumpRecord = null;
            engine.Reset();
            // The null check lets Pause run before BuildView has created the button.
            if (startButton != null)
            {
                startButton.Text = "측정 시작  F8";
                startButton.BackColor = Palette.Accent;
            }
            SetNotice(reason);
            UpdateSessionView(now);
        }

        /// <summary>
        /// F9 and the clear button come here. It empties counters, session, timeline, records and
        /// every view and resets the engine, but leaves running as it was. When running, held
        /// skills are passed, so a key already down waits for release.
        /// </summary>
        private void ClearHistory()
        {
            timingGuide.Cancel();
            attempts = validCount = invalidCount = 0;
            goalPassCount = goalFailCount = completedCount = 0;
            pendingJumpRecord = null;
            validTotal = 0;
            best = null;
            session.Reset(running);
            timeline.Reset();
            // Only a running session reopens the timeline immediately; a stopped one is armed by
            // the next ToggleRunning.
            if (running) timeline.Arm(HeldSkills());
            // Resetting the session and timeline also returns the timeline
            // workflow to its default zoom and present-tracking viewport.
            timingChart.ResetView();
            // Suppressed while the grid, picker and follow box are reset, so none of their
            // handlers selects anything.
            suppressSelection = true;
            history.Rows.Clear();
            graphRecords.Clear();
            recordPicker.Items.Clear();
            selectedRecord = null;
            timingChart.Record = null;
            intervalChart.Record = null;
            trendChart.SelectedRecord = null; trendChart.Records = new List<ChartRecord>();
            // A cleared history always returns to following the latest record.
            followLatestBox.Checked = true;
            suppressSelection = false;
            latestLabel.Text = averageLabel.Text = bestLabel.Text = "—";
            latestLabel.ForeColor = Palette.Accent;
            latestGoalLabel.Text = "차지 시작 → 점프 누름";
            latestGoalLabel.ForeColor = Palette.Muted;
            coachLabel.Text = "차지 해제 후 점프를 누르면 성공 여부와 원인을 알려줍니다.";
            coachLabel.ForeColor = Palette.Accent;
            ClearJudgementTags();
            countsLabel.Text = "완료된 기록 없음";
            detailsLabel.Text = "기록을 초기화했습니다. 지정 키를 모두 뗀 뒤 새 차지부터 시작하세요.";
            // Same held-key rule as ToggleRunning; when stopped, no skills are passed.
            engine.Reset(running ? HeldSkills() : new Skill[0]);
            UpdateSessionView((long)KeyboardHook.GetTickCount64());
            SetNotice("기록 초기화 완료");
        }

        /// <summary>
        /// Counts a completed jump once per attempt: if a record is already linked to this attempt,
        /// nothing happens. Valid results update the average and best. The record is added with the
        /// current goal and stays unfinalized until CycleFinished.
        /// </summary>
        private void OnJumpCompleted(CycleResult result)
        {
            if (FindRecord(result) != null) return;
            session.Record(result);
            completedCount++;
            if (result.IsValid)
            {
                validCount++;
                validTotal += result.JumpCompletionMs.Value;
                // A shorter valid time replaces best: 440 after 455 makes best 440.
                if (!best.HasValue || result.JumpCompletionMs.Value < best.Value) best = result.JumpCompletionMs;
                averageLabel.Text = (validTotal / validCount).ToString("0.0", CultureInfo.InvariantCulture) + " ms";
                bestLabel.Text = best.Value + " ms";
            }
            else invalidCount++;
            pendingJumpRecord = AddRecord(result, false);
            latestLabel.Text = Value(result.JumpCompletionMs) + " ms";
            // The colour follows the record's verdict against the target and tolerance captured in
            // AddRecord just above.
            latestLabel.ForeColor = pendingJumpRecord.GoalPassed ? Palette.Accent : Palette.Warning;
            // The difference is against the record's own target: 500 against 440 shows +60, and
            // 420 shows -20.
            latestGoalLabel.Text = (pendingJumpRecord.GoalPassed ? "통과" : "실패") + " · 목표 대비 " +
                Signed(result.JumpCompletionMs.Value - pendingJumpRecord.TargetCycleMs) + "ms";
            latestGoalLabel.ForeColor = latestLabel.ForeColor;
            RefreshRecords();
        }

        /// <summary>
        /// Two results are one attempt when they share a positive AttemptId and the same start
        /// tick. Id 0 never matches, so results without an id are never merged.
        /// </summary>
        private static bool SameAttempt(CycleResult first, CycleResult second)
        {
            return first.AttemptId > 0 && first.AttemptId == second.AttemptId &&
                   first.StartedAt == second.StartedAt;
        }

        /// <summary>
        /// Checks the waiting record first, then the stored records newest first. A record trimmed
        /// past the 200 limit cannot be found again.
        /// </summary>
        private ChartRecord FindRecord(CycleResult result)
        {
            if (pendingJumpRecord != null && SameAttempt(pendingJumpRecord.Result, result))
                return pendingJumpRecord;
            foreach (ChartRecord record in graphRecords)
                if (SameAttempt(record.Result, result)) return record;
            return null;
        }

        /// <summary>
        /// Final result for an attempt. If its jump was already recorded, that record takes this
        /// result and becomes finalized. If a jump exists but was never recorded, it is recorded
        /// first. Otherwise the attempt ended before a jump and becomes an aborted record counted
        /// as invalid but not completed.
        /// </summary>
        private void OnCycleFinished(CycleResult result)
        {
            ChartRecord record = FindRecord(result);
            if (record == null && result.JumpCompletionMs.HasValue)
            {
                OnJumpCompleted(result);
                record = FindRecord(result);
            }
            if (record != null)
            {
                // The counters OnJumpCompleted updated are not revised; only the stored result and
                // the row change.
                record.Result = result;
                record.RecoveryFinalized = true;
                if (ReferenceEquals(record, pendingJumpRecord)) pendingJumpRecord = null;
                UpdateRecordRow(record);
            }
            else
            {
                invalidCount++;
                record = AddRecord(result, true);
            }
            RefreshRecords();
            // A missing CycleMs means the next charge was never measured; the notice names the
            // record's attempt number.
            if (!result.CycleMs.HasValue)
                SetNotice("시도 #" + record.Attempt + " 연계 중단 · 점프 판정과 상세 입력을 확인하세요.");
        }

        /// <summary>
        /// Creates the record with the next attempt number, the current target, tolerance and key
        /// labels. It is stored first in the list and the grid, both capped at 200, its row is
        /// coloured, and its timeline group is recorded.
        /// </summary>
        private ChartRecord AddRecord(CycleResult result, bool finalized)
        {
            attempts++;
            ChartRecord record = new ChartRecord
            {
                Attempt = attempts,
                Result = result,
                KeyLabels = new Dictionary<Skill, string>(),
                TargetCycleMs = trainingOptions.TargetCycleMs,
                ToleranceMs = trainingOptions.ToleranceMs,
                RecoveryFinalized = finalized
            };
            if (result.JumpCompletionMs.HasValue)
            {
                // Only completed jumps have a goal verdict, so aborted attempts change neither
                // goal count.
                if (record.GoalPassed) goalPassCount++; else goalFailCount++;
            }
            foreach (KeyValuePair<Skill, Keys> keyPair in mapping)
                record.KeyLabels.Add(keyPair.Key, KeyName(keyPair.Value));
            // Newest goes to index 0; adding a 201st record drops the one at index 200.
            graphRecords.Insert(0, record);
            if (graphRecords.Count > 200) graphRecords.RemoveAt(200);
            // Inserting a row can move the grid selection, and suppression keeps that from
            // selecting the new record.
            suppressSelection = true;
            history.Rows.Insert(0, RecordCells(record));
            history.Rows[0].Tag = record;
            if (history.Rows.Count > 200) history.Rows.RemoveAt(200);
            suppressSelection = false;
            UpdateRecordRow(record);
            // The group gets the same attempt number, target and tolerance, so its colour stays
            // fixed when settings change later.
            timeline.RecordCycle(result, record.Attempt,
                record.TargetCycleMs, record.ToleranceMs);
            return record;
        }

        /// <summary>
        /// One value per column, 0 to 13. Aborted attempts show a stop text and dashes. Shared
        /// input shows the real attack gap with a shared-key suffix instead of a range.
        /// </summary>
        private static object[] RecordCells(ChartRecord record)
        {
            CycleResult r = record.Result;
            return new object[]{
                record.Attempt, SkillName(r.ChargeSkill), Value(r.JumpCompletionMs),
                r.JumpCompletionMs == null ? "판정 전 중단" :
                    record.GoalPassed ? "통과" : "실패",
                r.JumpCompletionMs == null ? "—" : Signed(r.JumpCompletionMs.Value - record.TargetCycleMs),
                Value(r.CycleMs), r.IsValid ? "조건 충족" :
                    r.JumpCompletionMs != null ? "미충족" : "중단",
                IntervalValue(r.ToMagnumMs, r.ChargeToMagnumMinMs, r.ChargeToMagnumMaxMs),
                r.SharedAttackInput
                    ? Value(r.MagnumToDoubleMs) + " / 공용키"
                    : IntervalValue(r.MagnumToDoubleMs,
                        r.MagnumToDoubleMinMs, r.MagnumToDoubleMaxMs),
                IntervalValue(r.DoubleToReleaseMs, r.DoubleToReleaseMinMs, r.DoubleToReleaseMaxMs),
                Value(r.ChargeHoldMs), Value(r.ReleaseToJumpMs),
                r.RestartGapMs != null ? Value(r.RestartGapMs) : "첫 시도",
                JudgementDetails(record)
            };
        }

        /// <summary>
        /// Finds the row tagged with the record and rewrites its values, colours and tooltips. It
        /// runs after insertion and again when the final result arrives.
        /// </summary>
        private void UpdateRecordRow(ChartRecord record)
        {
            bool oldSuppress = suppressSelection;
            suppressSelection = true;
            try
            {
                // A linear scan over at most 200 rows, stopping at the first row whose Tag is this
                // record.
                foreach (DataGridViewRow row in history.Rows)
                {
                    if (!ReferenceEquals(row.Tag, record)) continue;
                    row.SetValues(RecordCells(record));
                    CycleResult r = record.Result;
                    // Row text colour follows the goal verdict, and single cells then override it
                    // for the chain and stage verdicts.
                    row.DefaultCellStyle.ForeColor = record.GoalPassed ? Palette.Accent : Palette.Warning;
                    row.Cells[3].ToolTipText = GoalSummary(record);
                    row.Cells[6].Style.ForeColor = r.IsValid ? Palette.Accent : Palette.Warning;
                    DescribeCell(row.Cells[7], "차지 → 매그넘", r.ToMagnumMs,
                        r.ChargeToMagnumMinMs, r.ChargeToMagnumMaxMs);
                    if (r.SharedAttackInput)
                    {
                        row.Cells[8].Style.ForeColor = Palette.Accent;
                        row.Cells[8].ToolTipText = "공용키 함께 입력 · 매그넘 → 더블팡 순서 충족. 2단계 시간 범위 검사는 생략합니다.";
                    }
                    else DescribeCell(row.Cells[8], "매그넘 → 더블팡", r.MagnumToDoubleMs,
                        r.MagnumToDoubleMinMs, r.MagnumToDoubleMaxMs);
                    DescribeCell(row.Cells[9], "더블팡 → 차지 해제", r.DoubleToReleaseMs,
                        r.DoubleToReleaseMinMs, r.DoubleToReleaseMaxMs);
                    // Charge hold is checked against a fixed 300 ms minimum with no maximum, and
                    // the restart gap against a fixed 30 ms.
                    DescribeCell(row.Cells[10], "차지 유지", r.ChargeHoldMs, 300);
                    row.Cells[11].Style.ForeColor = Palette.Muted;
                    row.Cells[11].ToolTipText = "차지 해제 뒤 점프까지의 참고 시간입니다. 점프는 사이클 목표 범위 안에 눌러야 합니다.";
                    DescribeCell(row.Cells[12], "이전 점프 → 이번 차지", r.RestartGapMs, 30);
                    row.Cells[13].ToolTipText = JudgementDetails(record);
                    break;
                }
            }
            finally { suppressSelection = oldSuppress; }
        }

        /// <summary>
        /// Updates the counts line and the trend chart, then reselects. When following, or when
        /// nothing is selected, the latest completed record is chosen; otherwise the same record is
        /// selected again so its row and details show new data.
        /// </summary>
        private void RefreshRecords()
        {
            countsLabel.Text = string.Format(
                "시도 {0}회 · 목표 통과 {1} / 실패 {2} · 사이클 완료 {3}회 (연계 충족 {4})",
                attempts, goalPassCount, goalFailCount, completedCount, validCount);
            trendChart.Records = new List<ChartRecord>(graphRecords);
            if (followLatestBox.Checked || selectedRecord == null)
                SelectRecord(LatestCompletedOrFirst(), false);
            else
                SelectRecord(selectedRecord, false);
        }

        /// <summary>
        /// Newest record with a jump completion; if none exists, the newest record of any kind;
        /// null when empty.
        /// </summary>
        private ChartRecord LatestCompletedOrFirst()
        {
            foreach (ChartRecord record in graphRecords)
                if (record.Result.JumpCompletionMs.HasValue) return record;
            return graphRecords.Count > 0 ? graphRecords[0] : null;
        }

        /// <summary>
        /// Central selection: picker, charts, grid and details are updated in one suppressed block.
        /// manual is true for user choices. It turns following off, and only then does timingChart
        /// move its viewport to the record.
        /// </summary>
        private void SelectRecord(ChartRecord record, bool manual)
        {
            if (record == null) return;
            suppressSelection = true;
            try
            {
                if (manual) followLatestBox.Checked = false;
                selectedRecord = record;
                recordPicker.BeginUpdate();
                try
                {
                    recordPicker.Items.Clear();
                    foreach (ChartRecord item in graphRecords) recordPicker.Items.Add(item);
                    // A record no longer in the list, trimmed past 200, is appended so the picker
                    // can still show it.
                    if (!graphRecords.Contains(record)) recordPicker.Items.Add(record);
                    recordPicker.SelectedItem = record;
                }
                finally { recordPicker.EndUpdate(); }
                timingChart.Record = record;
                // Automatic selections leave the live timeline viewport where it is.
                if (manual) timingChart.RevealRecord(record);
                intervalChart.Record = record;
                trendChart.SelectedRecord = record;

                history.ClearSelection();
                foreach (DataGridViewRow row in history.Rows)
                {
                    if (!ReferenceEquals(row.Tag, record)) continue;
                    row.Selected = true;
                    // A latest-record refresh must not steal the viewport while
                    // the user is elsewhere in a long history table.
                    if (history.Visible && (manual || followLatestBox.Checked))
                        history.FirstDisplayedScrollingRowIndex = row.Index;
                    break;
                }
                ShowDetails(record);
            }
            finally { suppressSelection = false; }
        }

        /// <summary>
        /// Null shows a dash, and numbers use invariant digits.
        /// </summary>
        private static string Value(long? value)
        {
            return value == null ? "—" : value.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Plus sign only for positive values: 60 gives +60, 0 gives 0 and -20 gives -20.
        /// </summary>
        private static string Signed(long value)
        {
            return (value > 0 ? "+" : "") + value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// target is the stage minimum, and a long.MaxValue maximum means unlimited and adds no
        /// suffix. 70 with minimum 70 reads "70 / 70"; 90 with 30 and 150 reads "90 / 30~150".
        /// </summary>
        private static string IntervalValue(long? value, long target,
            long maximum = long.MaxValue)
        {
            return (value == null ? "—" : value.Value.ToString(CultureInfo.InvariantCulture)) + " / " + target +
                (maximum == long.MaxValue ? "" : "~" + maximum);
        }

        /// <summary>
        /// Judges one value against an inclusive range and writes the tooltip and colour. A null
        /// value leaves the cell as it is. Against 30 to 150, 29 is 1 ms short, 151 is 1 ms over,
        /// and 90 is within range, 60 ms above the minimum.
        /// </summary>
        private static void DescribeCell(DataGridViewCell cell, string name, long? value, long target,
            long maximum = long.MaxValue)
        {
            if (value == null) return;
            long delta = value.Value - target;
            bool ok = delta >= 0 && value.Value <= maximum;
            cell.ToolTipText = name + ": " + value.Value + "ms / 허용 " +
                ChartMath.StageRangeText(target, maximum) + " · " +
                (delta < 0 ? (-delta) + "ms 부족" :
                value.Value > maximum ? (value.Value - maximum) + "ms 초과" :
                "범위 충족 · 최소 대비 " + delta + "ms");
            cell.Style.ForeColor = ok ? Palette.Accent : Color.FromArgb(255, 132, 151);
        }

        /// <summary>
        /// Fills the coach line, judgement tags and details text from the record's own result,
        /// target and tolerance, so history shows the rules it was judged by.
        /// </summary>
        private void ShowDetails(ChartRecord record)
        {
            CycleResult r = record.Result;
            coachLabel.Text = GoalSummary(record);
            coachLabel.ForeColor = record.GoalPassed ? Palette.Accent : Palette.Warning;

            ClearJudgementTags();
            // One tag per violation from TrainingJudgement.Analyze, each carrying its
            // CycleViolation in Tag.
            foreach (CycleViolation judgement in TrainingJudgement.Analyze(r,
                record.TargetCycleMs, record.ToleranceMs))
            {
                string tagText = judgement.Label;
                // A violation with a measured value shows it. An attempt stopped before its jump
                // shows its elapsed time instead.
                if (judgement.ActualMs != null)
                    tagText += " · 실측 " + judgement.ActualMs.Value + "ms";
                else if (r.JumpCompletionMs == null) tagText += " · 경과 " + r.ElapsedMs + "ms";
                // A delta of -86 reads 86ms with the short wording; a positive delta uses the over
                // wording.
                if (judgement.DeltaMs != null)
                    tagText += " / " + Math.Abs(judgement.DeltaMs.Value) + "ms " +
                        (judgement.DeltaMs.Value < 0 ? "부족" : "초과");
                AddJudgementTag(tagText, false, judgement.Description, judgement);
            }
            // Success tags for each satisfied stage appear only when the record passed the goal.
            if (record.GoalPassed)
            {
                AddJudgementTag("1단계 충족 · " + Value(r.ToMagnumMs) + "ms", true,
                    "차지 → 매그넘: " + ChartMath.StageRangeText(
                        r.ChargeToMagnumMinMs, r.ChargeToMagnumMaxMs),
                    null);
                AddJudgementTag(r.SharedAttackInput
                        ? "2단계 충족 · 공용키 함께 입력"
                        : "2단계 충족 · " + Value(r.MagnumToDoubleMs) + "ms",
                    true,
                    r.SharedAttackInput
                        ? "한 번 누른 공용키를 매그넘 → 더블팡 순서로 처리했습니다."
                        : "매그넘 → 더블팡: " + ChartMath.StageRangeText(
                            r.MagnumToDoubleMinMs, r.MagnumToDoubleMaxMs),
                    null);
                AddJudgementTag("3단계 충족 · " + Value(r.DoubleToReleaseMs) + "ms", true,
                    "더블팡 → 차지 해제: " + ChartMath.StageRangeText(
                        r.DoubleToReleaseMinMs, r.DoubleToReleaseMaxMs) +
                    ", 해제 후 점프 누름", null);
                // The first attempt after start or reset has no restart gap, so it gets no restart
                // tag.
                if (r.RestartGapMs.HasValue)
                    AddJudgementTag("재시작 충족 · " + r.RestartGapMs.Value + "ms", true,
                        "이전 점프 → 이번 차지: 최소 30ms", null);
                AddJudgementTag("목표 충족 · " + Value(r.JumpCompletionMs) + "ms", true,
                    "허용 " + record.GoalLowerMs + "~" + record.GoalUpperMs + "ms", null);
            }

            // CycleMs is the time to the next charge; it is absent when no next charge was
            // measured.
            string cycleText = r.CycleMs == null ? "다음 차지 미측정" :
                "다음 차지까지 " + r.CycleMs.Value + "ms (참고)";
            detailsLabel.Text = JudgementDetails(record) + "\n" +
                DelayRangeSummary(r.ChargeToMagnumMinMs, r.ChargeToMagnumMaxMs,
                    r.MagnumToDoubleMinMs, r.MagnumToDoubleMaxMs,
                    r.DoubleToReleaseMinMs, r.DoubleToReleaseMaxMs,
                    r.SharedAttackInput) + "\n" +
                "목표 허용 " + record.GoalLowerMs + "~" + record.GoalUpperMs +
                "ms · 해제→점프 " + Value(r.ReleaseToJumpMs) + "ms (참고) · " +
                (r.RestartGapMs.HasValue ? "이전 점프→이번 차지 " + r.RestartGapMs.Value + "ms / 최소 30ms" : "첫 시도") +
                " · " + cycleText;
            // Colour follows the goal verdict, matching the coach line.
            detailsLabel.ForeColor = record.GoalPassed ? Palette.Accent : Palette.Warning;
            // A multiline TextBox needs CRLF line breaks.
            detailsLabel.Text = detailsLabel.Text.Replace("\n", "\r\n");
        }

        /// <summary>
        /// Disposing a child removes it from the panel's Controls, so the loop ends when the panel
        /// is empty. Tooltips are removed first so none refers to a disposed label.
        /// </summary>
        private void ClearJudgementTags()
        {
            judgementToolTip.RemoveAll();
            while (judgementTags.Controls.Count > 0)
            {
                Control tag = judgementTags.Controls[0];
                tag.Dispose();
            }
        }

        /// <summary>
        /// Adds a green pass tag or a red fail tag with a tooltip; failure goes into Tag for code
        /// that needs the numbers.
        /// </summary>
        private void AddJudgementTag(string text, bool passed, string detail, CycleViolation failure)
        {
            Label tag = new Label
            {
                AutoSize = true,
                Text = text,
                Tag = failure,
                Padding = new Padding(6, 3, 6, 3),
                Margin = new Padding(0, 1, 7, 4),
                BackColor = passed ? Color.FromArgb(25, 65, 58) : Color.FromArgb(76, 38, 49),
                ForeColor = passed ? Palette.Accent : Color.FromArgb(255, 163, 177)
            };
            judgementTags.Controls.Add(tag);
            judgementToolTip.SetToolTip(tag, detail);
        }

        /// <summary>
        /// One line for the grid and details: a success sentence, or each violation's description
        /// in brackets joined by slashes.
        /// </summary>
        private static string JudgementDetails(ChartRecord record)
        {
            IList<CycleViolation> failures = TrainingJudgement.Analyze(
                record.Result, record.TargetCycleMs, record.ToleranceMs);
            if (failures.Count == 0) return "성공 · 1·2·3단계와 목표 범위 충족";
            List<string> labels = new List<string>();
            foreach (CycleViolation failure in failures)
                labels.Add("[" + failure.Description + "]");
            return string.Join(" / ", labels.ToArray());
        }
        /// <summary>
        /// Aborted attempts report elapsed time. Completed ones show the jump time, target and
        /// tolerance, accepted window and signed difference; 510 against 440 shows +70ms.
        /// </summary>
        private static string GoalSummary(ChartRecord record)
        {
            CycleResult result = record.Result;
            if (result.JumpCompletionMs == null)
                return "판정 전 중단 · 경과 " + result.ElapsedMs +
                    "ms · 차지 해제 후 점프 누름이 필요합니다.";
            long delta = result.JumpCompletionMs.Value - record.TargetCycleMs;
            return (record.GoalPassed ? "성공" : "실패") + " · 점프 " + result.JumpCompletionMs.Value +
                "ms / 목표 " + record.TargetCycleMs + " ±" + record.ToleranceMs +
                "ms · 허용 " + record.GoalLowerMs + "~" + record.GoalUpperMs + "ms (" +
                Signed(delta) + "ms)";
        }

        /// <summary>
        /// The notice replaces the live prompt for 4.5 seconds of system ticks.
        /// </summary>
        private void SetNotice(string text)
        {
            notice = text;
            noticeUntil = (long)KeyboardHook.GetTickCount64() + 4500;
        }

        /// <summary>
        /// Timer-driven view update. It advances the timeline and session clock to now, capped at a
        /// pending pause. It then shows one prompt, chosen in this order: guide error, active
        /// notice, capture prompt, stopped hint, current stage's instruction.
        /// </summary>
        private void UpdateLiveView()
        {
            // Stops on a disposed form so a late call does not touch disposed controls.
            if (IsDisposed) return;
            long now = (long)KeyboardHook.GetTickCount64();
            long pausedAt = Interlocked.Read(ref pendingPauseAt);
            if (pausedAt >= 0) now = Math.Min(now, pausedAt);
            timeline.Advance(now);
            timingChart.RefreshTimeline();
            UpdateSessionView(now);
            stateLabel.Text = editingTraining ? "훈련 설정 중 · 측정 일시 정지"
                : captureSkill.HasValue ? "키 지정 중 · Esc 취소"
                : running ? "● 측정 중  ·  F8 중지" : "● 측정 대기  ·  F8 시작";
            stateLabel.ForeColor = running ? Palette.Accent : Palette.Muted;

            // A guide error is shown only while sound is enabled, and it hides every other prompt.
            if (trainingOptions.GuideSoundEnabled && timingGuide.LastError != null)
            {
                currentLabel.Text = timingGuide.LastError;
                return;
            }
            if (notice != null && (long)KeyboardHook.GetTickCount64() < noticeUntil)
            {
                currentLabel.Text = notice;
                return;
            }
            if (captureSkill.HasValue)
            {
                currentLabel.Text = SkillName(captureSkill.Value) + "에 지정할 키를 누르세요. Esc로 취소할 수 있습니다.";
                return;
            }
            if (!running)
            {
                currentLabel.Text = "F8을 누른 뒤 더킹 또는 스웨이 키를 누르고 유지하세요.";
                return;
            }
            CycleProgress current = engine.Progress;
            // Ranges come from the attempt in progress when there is one, and otherwise from the
            // active options.
            long firstMin = current == null ? trainingOptions.ChargeToMagnumMinMs : current.ChargeToMagnumMinMs;
            long secondMin = current == null ? trainingOptions.MagnumToDoubleMinMs : current.MagnumToDoubleMinMs;
            long thirdMin = current == null ? trainingOptions.DoubleToReleaseMinMs : current.DoubleToReleaseMinMs;
            long firstMax = current == null ? trainingOptions.ChargeToMagnumMaxMs : current.ChargeToMagnumMaxMs;
            long secondMax = current == null ? trainingOptions.MagnumToDoubleMaxMs : current.MagnumToDoubleMaxMs;
            long thirdMax = current == null ? trainingOptions.DoubleToReleaseMaxMs : current.DoubleToReleaseMaxMs;
            bool sharedAttackKey = current == null ? HasSharedAttackKey : current.SharedAttackKey;
            string text;
            // default covers the case with no attempt in progress, where a charge key press is
            // awaited.
            switch (engine.Stage)
            {
                case CycleStage.AwaitMagnum:
                    text = (sharedAttackKey ? "매그넘·더블팡 공용키 입력 대기" : "매그넘 입력 대기") + " · 차지 시작 후 " + ChartMath.StageRangeText(firstMin, firstMax);
                    break;
                case CycleStage.AwaitDouble:
                    text = "더블팡 입력 대기 · 매그넘 이후 " + ChartMath.StageRangeText(secondMin, secondMax);
                    break;
                case CycleStage.AwaitRelease:
                    text = "차지키 해제 대기 · 더블팡 이후 " + ChartMath.StageRangeText(thirdMin, thirdMax) + " / 총 차지 300ms 이상";
                    break;
                case CycleStage.AwaitJump:
                    text = "점프 입력 대기 · 차지 해제 뒤 점프 누름이 목표 ±오차 안에 들어야 합니다.";
                    break;
                case CycleStage.AwaitRestart:
                    text = "사이클 완료 · 점프 누름 후 최소 30ms 뒤 다음 차지를 시작하세요.";
                    break;
                case CycleStage.Recovery:
                    text = "눌린 지정 키를 모두 뗀 뒤 새 차지부터 시작하세요.";
                    break;
                default:
                    text = "더킹 또는 스웨이 키를 눌러 사이클을 시작하세요.";
                    break;
            }
            currentLabel.Text = text;
        }

        /// <summary>
        /// Starts key capture for a skill. It drains queued events, pauses, ends any other capture,
        /// highlights the button and switches the hook into capture mode with the current watched
        /// keys.
        /// </summary>
        private void BeginMapping(Skill skill)
        {
            if (hook == null) return;
            ProcessQueue();
            // Freeze the clock, then immediately switch back to the configured
            // watch set so UnregisterHotKey wake-ups cannot surface as captured
            // keys (notably F8) during the capture message-pump cycle.
            Pause("키 설정 중에는 측정이 중지됩니다.");
            EndMapping();
            captureSkill = skill;
            mappingButtons[skill].Text = "입력…";
            mappingButtons[skill].BackColor = Palette.Accent;
            mappingButtons[skill].ForeColor = Palette.Background;
            // The second argument is true only here; EndMapping passes false.
            hook.Configure(WatchedKeys(), true);
            notice = null;
            UpdateLiveView();
        }

        /// <summary>
        /// Handles one captured press. Escape cancels. Unassignable or conflicting keys keep
        /// capture open and show a notice. An accepted key is stored, the engine flag and timeline
        /// labels are updated, capture ends, held keys are re-read and settings are saved.
        /// </summary>
        private void CaptureMapping(Keys key)
        {
            key = PhysicalKeys.Normalize(key);
            if (key == Keys.Escape) { EndMapping(); SetNotice("키 지정을 취소했습니다."); return; }
            if (!CanAssign(key)) { SetNotice("문자·방향키·Alt·Shift·Ctrl 등 단독 키를 지정하세요. F8/F9는 단축키입니다."); return; }
            Skill skill = captureSkill.Value;
            // CanMapKey compares normalized keys, so a generic modifier alias cannot get past the
            // duplicate check.
            if (!CanMapKey(skill, key, mapping)) { SetNotice("같은 키는 매그넘 펀치와 더블팡에만 함께 지정할 수 있습니다."); return; }
            mapping[skill] = key;
            engine.SharedAttackKey = HasSharedAttackKey;
            UpdateTimelineKeyLabels();
            EndMapping();
            // The hook now watches a different key set, so held state is read again.
            SyncPhysicalKeys();
            SaveSettings();
            SetNotice(HasSharedAttackKey ? "매그넘·더블팡 공용키 " + KeyName(key) + " 지정 완료. 한 번 누르면 두 입력을 순서대로 처리합니다." : SkillName(skill) + " → " + KeyName(key) + " 지정 완료. F8로 측정을 시작하세요.");
        }

        /// <summary>
        /// Leaves capture and restores every button's key name and colours. The hook returns to
        /// normal mode with the watched keys, which may have changed.
        /// </summary>
        private void EndMapping()
        {
            captureSkill = null;
            foreach (KeyValuePair<Skill, Button> button in mappingButtons)
            {
                button.Value.Text = KeyName(mapping[button.Key]);
                button.Value.BackColor = Palette.Line;
                button.Value.ForeColor = Palette.Text;
            }
            if (hook != null) hook.Configure(WatchedKeys(), false);
        }

        private void UpdateTimelineKeyLabels()
        {
            Dictionary<Skill, string> labels = new Dictionary<Skill, string>();
            foreach (KeyValuePair<Skill, Keys> item in mapping)
                labels.Add(item.Key, KeyName(item.Value));
            timingChart.KeyLabels = labels;
        }

        /// <summary>
        /// Decides which keys may be bound, after normalizing. The three reserved keys are rejected
        /// first, then only the listed code ranges and named keys pass. Combined values such as A |
        /// Alt fall outside every range and are rejected.
        /// </summary>
        private static bool CanAssign(Keys key)
        {
            key = PhysicalKeys.Normalize(key);
            int code = (int)key;
            // This check must come before the ranges, because Keys.F8 and Keys.F9 have codes
            // inside the 112 to 135 block.
            if (key == Keys.F8 || key == Keys.F9 || key == Keys.Escape) return false;
            // Keep ordinary keys available for measurement, including
            // standalone modifiers.
            if ((code >= 65 && code <= 90) || (code >= 48 && code <= 57) ||
                (code >= 96 && code <= 111) || (code >= 112 && code <= 135) ||
                (code >= 33 && code <= 40) || key == Keys.Space ||
                key == Keys.Tab || key == Keys.Return || key == Keys.Back ||
                key == Keys.Insert || key == Keys.Delete || key == Keys.LShiftKey ||
                key == Keys.RShiftKey || key == Keys.LControlKey ||
                key == Keys.RControlKey || key == Keys.LMenu ||
                key == Keys.RMenu || key == Keys.LWin ||
                key == Keys.RWin || key == Keys.Capital ||
                key == Keys.NumLock || key == Keys.Scroll ||
                key == Keys.Snapshot || key == Keys.Pause ||
                (code >= 186 && code <= 226)) return true;
            return false;
        }

        /// <summary>
        /// The only pair that may share a physical key, in either order.
        /// </summary>
        private static bool CanShareKey(Skill first, Skill second)
        {
            return (first == Skill.Magnum && second == Skill.DoubleFang) ||
                   (first == Skill.DoubleFang && second == Skill.Magnum);
        }

        /// <summary>
        /// True when key is assignable and no other skill's binding equals it after normalizing,
        /// unless that skill forms the shared attack pair with this one. The skill's own current
        /// binding is skipped, so rebinding to the same key is allowed.
        /// </summary>
        private static bool CanMapKey(Skill skill, Keys key, IDictionary<Skill, Keys> bindings)
        {
            key = PhysicalKeys.Normalize(key);
            if (!CanAssign(key)) return false;
            foreach (KeyValuePair<Skill, Keys> item in bindings)
                if (item.Key != skill && PhysicalKeys.Normalize(item.Value) == key &&
                    !CanShareKey(skill, item.Key)) return false;
            return true;
        }

        /// <summary>
        /// Parses saved key elements. It throws FormatException on a missing, unknown or repeated
        /// skill, an unparsable code, a disallowed key, a conflict, or a count other than five.
        /// Each key is checked only against those read before it; the sharing rule is symmetric, so
        /// any conflicting pair is caught when its second element arrives.
        /// </summary>
        private static Dictionary<Skill, Keys> ReadKeyMappings(XmlDocument document)
        {
            Dictionary<Skill, Keys> loaded = new Dictionary<Skill, Keys>();
            XmlNodeList nodes = document.SelectNodes("/settings/key");
            foreach (XmlNode node in nodes)
            {
                Skill skill;
                int code;
                // Enum.TryParse also accepts numeric text, so IsDefined rejects numbers outside
                // the enum.
                if (node.Attributes["skill"] == null ||
                    !Enum.TryParse(node.Attributes["skill"].Value, out skill) ||
                    !Enum.IsDefined(typeof(Skill), skill) || loaded.ContainsKey(skill))
                    throw new FormatException("알 수 없거나 중복된 스킬 설정");
                if (node.Attributes["code"] == null ||
                    !int.TryParse(node.Attributes["code"].Value, out code) ||
                    !CanMapKey(skill, (Keys)code, loaded))
                    throw new FormatException("지원하지 않는 키 또는 허용되지 않는 중복 키 설정");
                // Stored normalized, so a saved generic alias reloads as its left-side key.
                loaded.Add(skill, PhysicalKeys.Normalize((Keys)code));
            }
            if (loaded.Count != 5) throw new FormatException("5개 스킬의 키 설정이 필요합니다.");
            return loaded;
        }

        /// <summary>
        /// Display name. Normalizing first makes generic aliases show as their left side. Digit
        /// keys subtract 48, so code 53 shows 5; the OEM keys listed get a fixed symbol, and the
        /// rest use the enum name.
        /// </summary>
        private static string KeyName(Keys key)
        {
            key = PhysicalKeys.Normalize(key);
            switch (key)
            {
                case Keys.LShiftKey: return "왼쪽 Shift";
                case Keys.RShiftKey: return "오른쪽 Shift";
                case Keys.LControlKey: return "왼쪽 Ctrl";
                case Keys.RControlKey: return "오른쪽 Ctrl";
                case Keys.LMenu: return "왼쪽 Alt";
                case Keys.RMenu: return "오른쪽 Alt";
                case Keys.LWin: return "왼쪽 Win";
                case Keys.RWin: return "오른쪽 Win";
                case Keys.Capital: return "Caps Lock";
                case Keys.NumLock: return "Num Lock";
                case Keys.Scroll: return "Scroll Lock";
                case Keys.Snapshot: return "Print Screen";
                case Keys.Pause: return "Pause";
            }
            if ((int)key >= 48 && (int)key <= 57) return ((int)key - 48).ToString(CultureInfo.InvariantCulture);
            if (key == Keys.Space) return "Space";
            if (key == Keys.OemSemicolon) return ";";
            if (key == Keys.Oemplus) return "+";
            if (key == Keys.Oemcomma) return ",";
            if (key == Keys.OemMinus) return "-";
            if (key == Keys.OemPeriod) return ".";
            if (key == Keys.OemQuestion) return "/";
            if (key == Keys.Oemtilde) return "`";
            if (key == Keys.OemOpenBrackets) return "[";
            if (key == Keys.OemCloseBrackets) return "]";
            if (key == Keys.OemQuotes) return "'";
            if (key == Keys.OemPipe || key == Keys.OemBackslash) return "\\";
            return key.ToString();
        }

        /// <summary>
        /// The default branch covers Jump and any value outside the first four.
        /// </summary>
        private static string SkillName(Skill skill)
        {
            switch (skill)
            {
                case Skill.Magnum: return "매그넘 펀치";
                case Skill.DoubleFang: return "더블팡";
                case Skill.Ducking: return "더킹";
                case Skill.Sway: return "스웨이";
                default: return "점프";
            }
        }

        /// <summary>
        /// Reads settings.xml if it exists. Bindings are applied only after the whole key set
        /// validates, and the training element is read afterwards. An exception leaves anything not
        /// yet applied at its default and shows the message as a ten-second notice.
        /// </summary>
        private void LoadSettings()
        {
            if (!File.Exists(settingsPath)) return;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                // DTD processing is prohibited and no resolver is set, so the file cannot pull in
                // external content.
                using (XmlReader reader = XmlReader.Create(settingsPath,
                    new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                    doc.Load(reader);
                Dictionary<Skill, Keys> loaded = ReadKeyMappings(doc);
                foreach (KeyValuePair<Skill, Keys> item in loaded) mapping[item.Key] = item.Value;
                // The training child element of the settings root is handed to
                // TrainingOptions.Read.
                trainingOptions = TrainingOptions.Read(doc.DocumentElement["training"]);
            }
            catch (Exception x)
            {
                notice = "설정을 읽지 못해 기본 키를 사용합니다: " + x.Message;
                noticeUntil = (long)KeyboardHook.GetTickCount64() + 10000;
            }
        }

        /// <summary>
        /// Writes all five bindings and the training element under one settings root in UTF-8
        /// without a byte order mark, the layout LoadSettings and ReadKeyMappings read back.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings { Indent = true, Encoding = new System.Text.UTF8Encoding(false) };
                using (XmlWriter writer = XmlWriter.Create(settingsPath, settings))
                {
                    writer.WriteStartElement("settings");
                    foreach (KeyValuePair<Skill, Keys> item in mapping)
                    {
                        writer.WriteStartElement("key");
                        writer.WriteAttributeString("skill", item.Key.ToString());
                        writer.WriteAttributeString("code",
                            ((int)item.Value).ToString(CultureInfo.InvariantCulture));
                        writer.WriteEndElement();
                    }
                    // The training element follows the key elements inside the same settings root.
                    trainingOptions.Write(writer);
                    writer.WriteEndElement();
                }
            }
            catch (Exception x)
            {
                // The product remains usable for this run even when a locked or
                // read-only app directory prevents persistence.
                MessageBox.Show(this, "설정을 파일에 저장하지 못했습니다. 현재 실행 중에는 적용됩니다.\n" + x.Message,
                    "설정 저장", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Called from SystemEvents threads. It records the first pause tick atomically and cancels
        /// the cue at once, then queues the real pause on the UI thread. That queued part handles
        /// events from before the pause, pauses at the recorded tick, discards later events and
        /// re-reads held keys.
        /// </summary>
        private void RequestPause(string reason)
        {
            if (IsDisposed || !IsHandleCreated) return;
            // The WTS/power callbacks run on a thread that does not own this
            // WinForms object. Keep the first pause instant for lock/sleep and
            // apply all UI updates on the form thread, not a concurrent one.
            long requestedAt = (long)KeyboardHook.GetTickCount64();
            // Only the first request since the last pause sets the tick; later requests keep the
            // earlier freeze time.
            Interlocked.CompareExchange(ref pendingPauseAt, requestedAt, -1);
            // Cancelled at once on this thread, so no cue sounds while the UI thread catches up.
            timingGuide.Cancel();
            try
            {
                BeginInvoke((Action)(delegate
                {
                    if (IsDisposed) return;
                    // Events before the pause tick are handled normally; ProcessRawInput drops
                    // those at or after it.
                    ProcessQueue(int.MaxValue);
                    // Reading and clearing in one step means a request made after this point
                    // starts a new pause.
                    long pausedAt = Interlocked.Exchange(ref pendingPauseAt, -1);
                    // Pause can generate a short burst of our own hotkey
                    // unregister/register wake-ups. Require a fresh input,
                    // not a discarded one, to start the next measurement.
                    inputIgnoreThrough = Math.Max(inputIgnoreThrough,
                        (long)KeyboardHook.GetTickCount64());
                    // If the tick was already cleared, the time of this request is used.
                    Pause(reason, pausedAt >= 0 ? pausedAt : requestedAt);
                    EndMapping();
                    RawKeyEvent ignored;
                    // Anything queued after the drain above is thrown away unprocessed.
                    while (hook != null && hook.TryRead(out ignored)) { }
                    SyncPhysicalKeys();
                    UpdateLiveView();
                }));
            }
            catch (InvalidOperationException)
            {
                // The form's message loop is already unavailable. The shutdown
                // path disposes the guide player and continues normally.
                Interlocked.CompareExchange(ref pendingPauseAt, -1, requestedAt);
            }
        }

        /// <summary>
        /// Leaving the session (lock, logoff, disconnect) and returning to it (unlock, connect)
        /// both pause, each with its own message. Other reasons are ignored.
        /// </summary>
        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            if (e.Reason == SessionSwitchReason.SessionLock || e.Reason == SessionSwitchReason.SessionLogoff ||
                e.Reason == SessionSwitchReason.ConsoleDisconnect || e.Reason == SessionSwitchReason.RemoteDisconnect)
                RequestPause("Windows 세션 전환으로 중지했습니다. 복귀 후 F8로 다시 시작하세요.");
            else if (e.Reason == SessionSwitchReason.SessionUnlock || e.Reason == SessionSwitchReason.ConsoleConnect ||
                     e.Reason == SessionSwitchReason.RemoteConnect)
                RequestPause("Windows 세션에 복귀했습니다. 키를 모두 뗀 뒤 F8로 다시 시작하세요.");
        }

        /// <summary>
        /// Suspend and resume both pause measurement; other power mode changes are ignored.
        /// </summary>
        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Suspend || e.Mode == PowerModes.Resume)
                RequestPause("절전 상태가 변경되어 중지했습니다. 키를 모두 뗀 뒤 F8로 다시 시작하세요.");
        }
    }
}
