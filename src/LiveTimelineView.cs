/*
 * Draws a scrolling time axis of live key input from a LiveTimelineStream, with a top bar for
 * following the newest input and choosing the window width, a horizontal scrollbar, and a nested
 * drawing surface. The view owns the viewport state (viewportStart and visibleDuration in stream
 * milliseconds). RefreshTimeline clamps that state, copies it into the scrollbar and repaints. The
 * surface reads the state directly on every paint. Paint draws in layers: cycle bands, selection,
 * pauses, grid, rows, holds and input markers, each later layer over the earlier ones, and passes
 * each drawn area with its text to Hit. The syncing flag is raised whenever code changes the
 * checkbox or scrollbar itself, so their handlers skip their own reactions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace MagPang
{
    /// <summary>실시간 입력 시간축.</summary>
    internal sealed class LiveTimelineView : UserControl
    {
        /// <summary>
        /// Sway markers use this color, and every other skill uses Palette.Accent (see InputColor),
        /// so sway can be told apart from ducking in their shared row.
        /// </summary>
        private static readonly Color SwayColor = Color.FromArgb(190, 155, 255);
        /// <summary>
        /// Cycles whose state is Success or Failure get these two colors; every other state is
        /// drawn in Palette.Muted.
        /// </summary>
        private static readonly Color CycleSuccess = Color.FromArgb(77, 220, 151);
        private static readonly Color CycleFailure = Color.FromArgb(255, 104, 122);

        private readonly CheckBox follow;
        private readonly ComboBox duration;
        private readonly HScrollBar scrollbar;
        private readonly LiveTimelineSurface surface;
        private LiveTimelineStream stream;
        private ChartRecord record;
        /// <summary>
        /// True while this class sets follow.Checked or scrollbar values itself. Without it, the
        /// scrollbar handler would switch follow off, and the follow handler would call
        /// RefreshTimeline again from inside RefreshTimeline.
        /// </summary>
        private bool syncing;
        /// <summary>
        /// Left edge of the visible window, in milliseconds on the stream's axis, where the first
        /// input is 0. RefreshTimeline keeps it between RetainedStartMs and the follow position.
        /// </summary>
        private long viewportStart;
        /// <summary>
        /// Only 2000, 5000 or 10000: the combo box offers just these three, and the
        /// VisibleDurationMs setter rejects any other value.
        /// </summary>
        private long visibleDuration = 5000;
        /// <summary>
        /// Display rows from top to bottom. Sway has no row of its own and is drawn inside the
        /// Ducking row (RowY maps Sway to Ducking).
        /// </summary>
        private List<Skill> rows = new List<Skill> { Skill.Magnum, Skill.DoubleFang, Skill.Ducking, Skill.Jump };
        /// <summary>
        /// Key name shown in brackets per skill. A skill missing from the map is labelled "—" by
        /// CurrentKey.
        /// </summary>
        private Dictionary<Skill, string> keyLabels = new Dictionary<Skill, string>();

        public LiveTimelineView()
        {
            Dock = DockStyle.Fill;
            Margin = new Padding(0);
            BackColor = Palette.Card;
            ForeColor = Palette.Text;

            FlowLayoutPanel controls = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 30,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(8, 2, 0, 0),
                Margin = new Padding(0)
            };
            follow = new CheckBox { Text = "최신 입력 따라가기", Checked = true, AutoSize = true, ForeColor = Palette.Accent, Margin = new Padding(0, 3, 18, 0) };
            // A user toggle repaints from fresh state. When the box is checked, RefreshTimeline
            // jumps the viewport to the newest input. Code-driven changes are skipped here because
            // their callers refresh on their own.
            follow.CheckedChanged += delegate { if (!syncing) RefreshTimeline(); };
            controls.Controls.Add(follow);
            controls.Controls.Add(new Label { Text = "표시 폭", AutoSize = true, Margin = new Padding(0, 4, 4, 0) });
            duration = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 65, Margin = new Padding(0), BackColor = Palette.Background, ForeColor = Palette.Text };
            duration.Items.AddRange(new object[] { "2초", "5초", "10초" });
            duration.SelectedIndex = 1;
            duration.SelectedIndexChanged += delegate
            {
                // Maps combo index to window width: 0 gives 2000 ms, 2 gives 10000 ms, and
                // anything else gives 5000 ms. Index and value are kept matched both ways with the
                // VisibleDurationMs setter.
                visibleDuration = duration.SelectedIndex == 0 ? 2000 : duration.SelectedIndex == 2 ? 10000 : 5000;
                RefreshTimeline();
            };
            controls.Controls.Add(duration);

            scrollbar = new HScrollBar { Dock = DockStyle.Bottom, Height = SystemInformation.HorizontalScrollBarHeight };
            // A user drag turns following off and converts the scrollbar value back to stream
            // time, because the scrollbar range is relative to RetainedStartMs. For example, with
            // retained start 3000 and value 1200, the left edge becomes 4200 ms. Following is
            // turned off under syncing so the follow handler does not refresh, which would rewrite
            // the value being dragged. The handler only invalidates and does not call
            // RefreshTimeline, because the value is already inside the range RefreshTimeline set.
            scrollbar.ValueChanged += delegate
            {
                if (syncing || stream == null) return;
                syncing = true;
                follow.Checked = false;
                viewportStart = stream.RetainedStartMs + scrollbar.Value;
                syncing = false;
                surface.Invalidate();
            };
            surface = new LiveTimelineSurface(this);
            Controls.Add(surface);
            Controls.Add(scrollbar);
            Controls.Add(controls);
        }

        public LiveTimelineStream Stream
        {
            get { return stream; }
            // A new stream clears the selection and turns following back on, so the view never
            // keeps an offset that belongs to the previous stream.
            set { stream = value; ResetView(); }
        }

        public ChartRecord Record
        {
            get { return record; }
            // Only changes what is highlighted and does not move the viewport. RevealRecord also
            // scrolls the record into view.
            set { record = value; surface.Invalidate(); }
        }

        public Dictionary<Skill, string> KeyLabels
        {
            // Both directions copy the dictionary, so changing the caller's map later does not
            // affect the drawing. A null value becomes an empty map.
            get { return new Dictionary<Skill, string>(keyLabels); }
            set
            {
                keyLabels = value == null ? new Dictionary<Skill, string>() : new Dictionary<Skill, string>(value);
                surface.Invalidate();
            }
        }

        public IList<Skill> SkillOrder
        {
            get { return rows.AsReadOnly(); }
            set
            {
                // Requires exactly four entries, none of them Sway, each between 0 and 4 and
                // without duplicates. RowY divides the plot into four equal rows and draws Sway
                // inside the Ducking row.
                if (value == null || value.Count != 4) throw new ArgumentException("스킬 순서에는 4개 표시 행이 필요합니다.", "value");
                HashSet<Skill> seen = new HashSet<Skill>();
                foreach (Skill skill in value)
                    if (skill == Skill.Sway || (int)skill < 0 || (int)skill > 4 || !seen.Add(skill))
                        throw new ArgumentException("스킬 표시 순서에 중복되거나 알 수 없는 행이 있습니다.", "value");
                rows = new List<Skill>(value);
                surface.Invalidate();
            }
        }

        public bool FollowLatest
        {
            get { return follow.Checked; }
            // Setting this raises CheckedChanged with syncing off, so the view refreshes at once.
            // Setting it to true jumps to the newest input.
            set { follow.Checked = value; }
        }

        public long ViewportStartMs { get { return viewportStart; } }

        public long VisibleDurationMs
        {
            get { return visibleDuration; }
            set
            {
                if (value != 2000 && value != 5000 && value != 10000) throw new ArgumentOutOfRangeException("value");
                // Only the combo index is set here. Its SelectedIndexChanged handler stores
                // visibleDuration and refreshes. Setting the value that is already current changes
                // nothing.
                duration.SelectedIndex = value == 2000 ? 0 : value == 10000 ? 2 : 1;
            }
        }

        /// <summary>
        /// Selects a record and, if its start time maps to a stream offset, scrolls so the record
        /// begins one tenth of the window from the left edge. For example, with width 5000 and
        /// offset 12000 the left edge becomes 11500. The result is clamped to the retained start,
        /// and RefreshTimeline then clamps it against the follow position. If the record cannot be
        /// placed, it is still selected but the view stays where it is.
        /// </summary>
        public void RevealRecord(ChartRecord selected)
        {
            Record = selected;
            long offset;
            if (stream == null || selected == null || selected.Result == null || !stream.TryGetOffset(selected.Result.StartedAt, out offset))
                return;
            syncing = true;
            follow.Checked = false;
            viewportStart = Math.Max(stream.RetainedStartMs, offset - visibleDuration / 10);
            syncing = false;
            RefreshTimeline();
        }

        public void ResetView()
        {
            // The field is cleared directly instead of through Record, because RefreshTimeline
            // below invalidates anyway.
            record = null;
            viewportStart = 0;
            syncing = true;
            follow.Checked = true;
            syncing = false;
            RefreshTimeline();
        }

        /// <summary>
        /// Recomputes the viewport and the scrollbar from the stream's retained range. The follow
        /// position `latest` leaves one twelfth of the window empty to the right of the newest
        /// input. For example, with end 20000 and width 5000, 5000/12 is 416 in integer division,
        /// so latest is 15416 and the newest input sits 4584 ms into the window. Following snaps to
        /// latest; otherwise the current left edge is clamped into the range from the retained
        /// start to latest. A null stream treats start and end as 0.
        /// </summary>
        public void RefreshTimeline()
        {
            long start = stream == null ? 0 : stream.RetainedStartMs;
            long end = stream == null ? 0 : stream.EndMs;
            long latest = Math.Max(start, end - visibleDuration + visibleDuration / 12);
            viewportStart = follow.Checked ? latest : Math.Max(start, Math.Min(latest, viewportStart));
            // The range is capped at int.MaxValue minus the window width, because Maximum below
            // adds the window width and must still fit in an int.
            int max = (int)Math.Min(int.MaxValue - visibleDuration, Math.Max(0, latest - start));
            syncing = true;
            scrollbar.Minimum = 0;
            scrollbar.LargeChange = (int)visibleDuration;
            scrollbar.SmallChange = (int)(visibleDuration / 20);
            // A WinForms scrollbar can only reach Maximum − LargeChange + 1 by user interaction.
            // Adding the window width − 1 lets the thumb reach exactly max. LargeChange itself
            // reads back clamped to the old range, so it is not used here.
            scrollbar.Maximum = max + (int)visibleDuration - 1;
            // The scrollbar counts from the retained start, so the value is the left edge minus
            // that start, clamped to the range just computed.
            scrollbar.Value = (int)Math.Min(max, Math.Max(0, viewportStart - start));
            // With no scroll range, for example when all retained input fits in one window, the
            // bar is disabled instead of showing an empty range.
            scrollbar.Enabled = max > 0;
            syncing = false;
            surface.Invalidate();
        }

        /// <summary>
        /// Moves the left edge by a signed number of milliseconds and turns following off. A large
        /// positive step saturates at long.MaxValue, and a negative step stops at 0.
        /// RefreshTimeline then clamps the result to the retained range and the follow position.
        /// </summary>
        private void ScrollBy(long delta)
        {
            syncing = true;
            follow.Checked = false;
            viewportStart = delta > 0 && viewportStart > long.MaxValue - delta ? long.MaxValue : Math.Max(0, viewportStart + delta);
            syncing = false;
            RefreshTimeline();
        }

        private sealed class LiveTimelineSurface : ChartSurface
        {
            private readonly LiveTimelineView owner;
            /// <summary>
            /// Pixel columns that already hold a hold bar shorter than one pixel, keyed by column
            /// times 5 plus skill. OnPaint clears it before DrawHolds, so the deduplication lasts
            /// for one paint.
            /// </summary>
            private readonly HashSet<long> shortHolds = new HashSet<long>();

            internal LiveTimelineSurface(LiveTimelineView owner) { this.owner = owner; }

            protected override void OnMouseWheel(MouseEventArgs e)
            {
                base.OnMouseWheel(e);
                // Each wheel notch moves one fifth of the window whatever the size of Delta, for
                // example 1000 ms at a 5000 ms width. Rolling up (positive Delta) moves back in
                // time.
                owner.ScrollBy(-Math.Sign(e.Delta) * owner.visibleDuration / 5);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                LiveTimelineStream data = owner.stream;
                // Until the stream has an origin (the first key press), only a hint is drawn,
                // because no time axis exists yet.
                if (data == null || !data.HasOrigin)
                {
                    Empty(e.Graphics, "측정 시작 후 지정 키를 누르면 입력이 즉시 오른쪽으로 이어집니다.");
                    return;
                }
                if (Width < 280 || Height < 125)
                {
                    Empty(e.Graphics, "창을 넓혀 실시간 입력을 확인하세요.");
                    return;
                }

                Graphics graphics = e.Graphics;
                long start = owner.viewportStart;
                // The right edge of the window saturates instead of overflowing when the left edge
                // is near long.MaxValue.
                long finish = start > long.MaxValue - owner.visibleDuration ? long.MaxValue : start + owner.visibleDuration;
                // Below 225 pixels of height, every margin shrinks so the four rows keep usable
                // space.
                bool compact = Height < 225;
                float top = compact ? 20 : 27;
                float gap = compact ? 14 : 18;
                float axis = compact ? 36 : 72;
                float footer = compact ? 16 : 21;
                // The label column is 24% of the width, capped at 143 pixels. The plot fills the
                // rest minus a 20-pixel right margin, and its height never drops below 30.
                RectangleF plot = new RectangleF(Math.Min(143, Width * .24f), top, Math.Max(1, Width - Math.Min(143, Width * .24f) - 20), Math.Max(30, Height - top - gap - axis - footer - 4));
                // The cycle summary strip sits below the plot, under the gap where the grid labels
                // go, and is as tall as the axis allowance.
                RectangleF summary = new RectangleF(plot.Left, plot.Bottom + gap + 1, plot.Width, axis);
                TextAt(graphics, "Δ 직전 입력 간격 · ○/━ 더킹·스웨이 뗌/유지", new RectangleF(8, 0, Width * .62f - 8, top - 1), Palette.Muted, StringAlignment.Near);
                if (owner.record != null && owner.record.Result != null)
                    TextAt(graphics, "선택 #" + owner.record.Attempt + " · 목표 " + owner.record.TargetCycleMs + "ms", new RectangleF(Width * .62f, 0, Width * .38f - 8, top - 1), ChartSurface.TrainingTarget, StringAlignment.Far);

                // The order sets the layering. Cycle bands are the background, pause hatching
                // covers them, grid and row lines come next, and holds and input markers are drawn
                // on top so they stay visible.
                DrawCycleGroups(graphics, plot, summary, start, finish);
                DrawSelection(graphics, plot, start, finish);
                DrawPauses(graphics, plot, start, finish);
                DrawGrid(graphics, plot, start, gap);
                DrawRows(graphics, plot);
                shortHolds.Clear();
                DrawHolds(graphics, plot, start, finish);
                DrawInputs(graphics, plot, start, finish);
                // The footer range ends at the newest input when that comes before the right edge,
                // so it does not report time that has not been recorded.
                long bufferEnd = Math.Min(finish, data.EndMs);
                // A dotted line marks the newest recorded moment when it lies inside the window.
                if (data.EndMs >= start && data.EndMs <= finish)
                {
                    float x = X(data.EndMs, plot, start);
                    using (Pen edge = new Pen(Palette.Accent, 1f)) { edge.DashStyle = DashStyle.Dot; graphics.DrawLine(edge, x, plot.Top, x, plot.Bottom); }
                }
                string state = data.IsMeasuring ? "실시간" : data.IsArmed ? "재개 첫 입력 대기" : "측정 중지";
                string text = state + " · " + start.ToString("N0", CultureInfo.InvariantCulture) + "~" + bufferEnd.ToString("N0", CultureInfo.InvariantCulture) + "ms · 빗금은 측정 중지 (CPS 활성시간과 별도)";
                if (data.DroppedEventCount > 0) text += " · 오래된 입력 일부 삭제됨";
                if (data.TimeErrorCount > 0) text += " · 시각 오류 " + data.TimeErrorCount + "개";
                long selectedStart;
                // The selected record counts as removed when its end (start offset plus jump
                // completion, or plus elapsed time when there is no jump completion) falls before
                // the retained start. The sum is computed in decimal.
                bool removedSelection = owner.record != null && owner.record.Result != null && data.TryGetOffset(owner.record.Result.StartedAt, out selectedStart) && (decimal)selectedStart + (owner.record.Result.JumpCompletionMs ?? owner.record.Result.ElapsedMs) < data.RetainedStartMs;
                if (removedSelection) text = "선택 기록의 입력은 보관 범위를 지났습니다. · " + text;
                RectangleF footerText = new RectangleF(8, Height - footer, Width - 16, footer);
                TextAt(graphics, text, footerText, Palette.Muted, StringAlignment.Near);
                Hit(footerText, "첫 새 지정키 누름이 0ms입니다. 정지와 재개 사이의 실제 경과시간도 시간축에 포함합니다.\n" +
                    "최근 최대 30분 / 100,000개 입력·경계 이벤트를 보관하며, 오래된 기록은 시간축 번호를 유지한 채 삭제합니다.\n" +
                    "사이클은 차지 시작부터 점프 누름까지입니다. 초록은 목표·연계 모두 성공, 빨강은 실패, 회색은 진행 중 또는 중단입니다.\n" +
                    "실패 그룹 아래에 대표 원인을 표시하며, 마우스를 올리면 모든 원인의 실측·기준·차이를 확인할 수 있습니다.\n" +
                    "요약은 최근 200개 상세 기록과 별도로 보관하며, 입력 보관 범위를 벗어나면 함께 지웁니다.\n" +
                    "누적 시간 오류 " + data.TimeErrorCount + "개 · 보관에서 제외된 이벤트 " + data.DroppedEventCount + "개\n" +
                    "키 이름은 입력 당시 설정입니다. 통합 행 위쪽은 더킹, 아래쪽은 스웨이입니다.\n" +
                    "Δ는 직전 기록 입력부터의 간격, @는 첫 입력부터의 누적 시각입니다. 공격·점프는 누름만 기록합니다.\n" +
                    "선택한 사이클의 간격을 우선 표시합니다. 최초·재개·시각 오류 이후에는 직전 간격을 연결하지 않습니다.", null);
            }

            /// <summary>
            /// Maps stream milliseconds to x linearly. For example, with start 10000, width 5000 ms
            /// and a plot 500 pixels wide, time 12500 lands 250 pixels right of the plot's left
            /// edge. Times outside the window land outside the plot, so callers clamp or check.
            /// </summary>
            private float X(long time, RectangleF plot, long start) { return plot.Left + (float)((time - start) / (double)owner.visibleDuration * plot.Width); }
            private float RowY(RectangleF plot, Skill skill)
            {
                // Sway is placed using Ducking's index, and the result is the vertical center of
                // that quarter of the plot.
                int row = owner.rows.IndexOf(skill == Skill.Sway ? Skill.Ducking : skill);
                return plot.Top + (row + .5f) * plot.Height / 4f;
            }
            private float InputY(RectangleF plot, Skill skill)
            {
                // The offset of ducking and sway from the row center scales with plot height but
                // stays between 2 and 7 pixels. For example, a 160-pixel plot gives 20 − 8 = 12,
                // which is capped at 7, and a 60-pixel plot gives −0.5, which is raised to 2.
                float offset = Math.Min(7, Math.Max(2, plot.Height / 8f - 8));
                // Ducking is drawn above the shared row's center line and Sway below it. Every
                // other skill sits on the center line.
                return RowY(plot, skill) + (skill == Skill.Sway ? offset : skill == Skill.Ducking ? -offset : 0);
            }
            private static Color InputColor(Skill skill) { return skill == Skill.Sway ? SwayColor : Palette.Accent; }
            private string CurrentKey(Skill skill) { string key; return owner.keyLabels.TryGetValue(skill, out key) ? key : "—"; }

            /// <summary>
            /// The grid steps by one fifth of the window (400, 1000 or 2000 ms), starting from the
            /// left edge rounded down to a multiple of the step. Seven candidates cover the five
            /// steps plus the partial ones at both ends, and candidates outside the plot are
            /// skipped. For example, start 11500 with step 1000 draws lines at 12000 through 16000.
            /// The axisHeight argument is the height of the label strip under the plot.
            /// </summary>
            private void DrawGrid(Graphics g, RectangleF plot, long start, float axisHeight)
            {
                using (Pen pen = new Pen(Palette.Line))
                {
                    long step = owner.visibleDuration / 5;
                    long first = start - start % step;
                    for (int i = 0; i <= 6; i++)
                    {
                        // Stops before first + i·step would overflow near long.MaxValue.
                        if (first > long.MaxValue - i * step) break;
                        long value = first + i * step;
                        float x = X(value, plot, start);
                        if (x < plot.Left || x > plot.Right) continue;
                        g.DrawLine(pen, x, plot.Top, x, plot.Bottom);
                        TextAt(g, value.ToString("N0", CultureInfo.InvariantCulture), new RectangleF(x - 42, plot.Bottom, 84, axisHeight), Palette.Muted, StringAlignment.Center);
                    }
                }
            }

            private void DrawRows(Graphics g, RectangleF plot)
            {
                float rowHeight = plot.Height / 4;
                foreach (Skill skill in owner.rows)
                {
                    float y = RowY(plot, skill);
                    using (Pen pen = new Pen(Palette.Line)) g.DrawLine(pen, plot.Left, y, plot.Right, y);
                    if (skill == Skill.Ducking)
                    {
                        // Rows shorter than 29 pixels get a single combined line, with both key
                        // names repeated in a hover tip. Taller rows put the title in the top half
                        // and each key, in its marker color, in one half of the bottom half.
                        if (rowHeight < 29)
                        {
                            TextAt(g, "더킹/스웨이 [" + CurrentKey(Skill.Ducking) + "/" + CurrentKey(Skill.Sway) + "]", new RectangleF(8, y - rowHeight / 2, plot.Left - 16, rowHeight), Palette.Text, StringAlignment.Near);
                            Hit(new RectangleF(8, y - rowHeight / 2, plot.Left - 16, rowHeight), "더킹 [" + CurrentKey(Skill.Ducking) + "] / 스웨이 [" + CurrentKey(Skill.Sway) + "]\n각 키 상태는 별도로 표시합니다.", null);
                            continue;
                        }
                        TextAt(g, "더킹 / 스웨이", new RectangleF(8, y - rowHeight / 2, plot.Left - 16, rowHeight / 2), Palette.Text, StringAlignment.Near);
                        float half = (plot.Left - 16) / 2;
                        TextAt(g, "[" + CurrentKey(Skill.Ducking) + "]", new RectangleF(8, y, half, rowHeight / 2), Palette.Accent, StringAlignment.Near);
                        TextAt(g, "[" + CurrentKey(Skill.Sway) + "]", new RectangleF(8 + half, y, half, rowHeight / 2), SwayColor, StringAlignment.Near);
                        continue;
                    }
                    TextAt(g, ChartMath.SkillName(skill) + " [" + CurrentKey(skill) + "]", new RectangleF(8, y - rowHeight / 2, plot.Left - 16, rowHeight), Palette.Text, StringAlignment.Near);
                }
            }

            /// <summary>
            /// Outlines the selected attempt from its start offset to start plus jump completion
            /// (or elapsed time), draws the goal window as a thick line along the plot top, and
            /// draws the target moment as a dash-dot line. Each element is drawn only where it
            /// overlaps the viewport. This relies on owner.stream being non-null, which holds
            /// because OnPaint returns early otherwise.
            /// </summary>
            private void DrawSelection(Graphics g, RectangleF plot, long start, long finish)
            {
                ChartRecord selected = owner.record;
                long attackStart;
                if (selected == null || selected.Result == null || !owner.stream.TryGetOffset(selected.Result.StartedAt, out attackStart)) return;
                double selectedEnd = attackStart + (selected.Result.JumpCompletionMs ?? selected.Result.ElapsedMs);
                // The right edge is computed in double, because selectedEnd is a double and X
                // takes a long.
                float left = X(Math.Max(start, attackStart), plot, start), right = plot.Left + (float)((Math.Min(finish, selectedEnd) - start) / owner.visibleDuration * plot.Width);
                if (right > left && selectedEnd >= start && attackStart <= finish)
                    using (Pen pen = new Pen(ChartSurface.TrainingTarget, 1.4f)) { g.DrawRectangle(pen, left, plot.Top, right - left, plot.Height); Hit(new RectangleF(left, plot.Top, right - left, plot.Height), selected + "\n첫 입력부터 " + attackStart + "ms에 시작\n" + ChartMath.GoalDescription(selected) + "\n" + ChartMath.FailureDescription(selected), null); }
                double goalStart = attackStart + selected.GoalLowerMs, goalEnd = attackStart + selected.GoalUpperMs;
                if (goalEnd >= start && goalStart <= finish)
                {
                    float goalLeft = plot.Left + (float)((Math.Max(start, goalStart) - start) / owner.visibleDuration * plot.Width);
                    float goalRight = plot.Left + (float)((Math.Min(finish, goalEnd) - start) / owner.visibleDuration * plot.Width);
                    using (Pen pen = new Pen(ChartSurface.TrainingTarget, 2f)) g.DrawLine(pen, goalLeft, plot.Top + 2, goalRight, plot.Top + 2);
                }
                double targetMoment = attackStart + selected.TargetCycleMs;
                if (targetMoment >= start && targetMoment <= finish)
                {
                    float x = plot.Left + (float)((targetMoment - start) / owner.visibleDuration * plot.Width);
                    using (Pen pen = new Pen(ChartSurface.TrainingTarget, 1.3f)) { pen.DashStyle = DashStyle.DashDot; g.DrawLine(pen, x, plot.Top, x, plot.Bottom); }
                    Hit(new RectangleF(x - 4, plot.Top, 8, plot.Height), "선택한 시도 #" + selected.Attempt + "의 목표\n" + ChartMath.GoalDescription(selected), null);
                }
            }

            private static Color CycleColor(LiveTimelineCycle cycle)
            {
                return cycle.State == LiveTimelineCycleState.Success ? CycleSuccess :
                    cycle.State == LiveTimelineCycleState.Failure ? CycleFailure : Palette.Muted;
            }

            private static string CycleStateLabel(LiveTimelineCycle cycle)
            {
                switch (cycle.State)
                {
                    case LiveTimelineCycleState.Success: return "성공";
                    case LiveTimelineCycleState.Failure: return "실패";
                    case LiveTimelineCycleState.Aborted: return "중단";
                    default: return "진행 중";
                }
            }

            private static string CycleTip(LiveTimelineCycle cycle, long visibleEnd, long retainedStart)
            {
                // Attempts without a positive number are titled by their AttemptId. visibleEnd is
                // the end passed in by the caller, which for a cycle that is still open is the
                // stream's newest time.
                string title = cycle.Attempt > 0 ? "시도 #" + cycle.Attempt : "시도 ID " + cycle.AttemptId;
                string tip = title + " · " + CycleStateLabel(cycle) + (cycle.JumpCompletionMs.HasValue ? " · " + cycle.JumpCompletionMs.Value + "ms" : " · 점프 완료 시각 없음") +
                    "\n차지 시작 " + cycle.StartMs + "ms · " + (cycle.IsCompleted ? "점프 누름 " : cycle.State == LiveTimelineCycleState.Aborted ? "중단 " : "현재 관측 ") + visibleEnd + "ms (첫 입력 기준)\n" + cycle.Reason;
                // Goal, stage ranges and restart gap are only reported for completed cycles. For
                // open or aborted cycles, these values were not used to judge the outcome.
                if (cycle.IsCompleted)
                {
                    tip += "\n당시 목표 " + cycle.TargetCycleMs + " ±" + cycle.ToleranceMs + "ms · 허용 " + TrainingGoal.LowerBound(cycle.TargetCycleMs, cycle.ToleranceMs) + "~" + TrainingGoal.UpperBound(cycle.TargetCycleMs, cycle.ToleranceMs) + "ms" +
                        "\n연계 허용 · 1단계 " + ChartMath.StageRangeText(cycle.ChargeToMagnumMinMs, cycle.ChargeToMagnumMaxMs) +
                        " / 2단계 " + (cycle.SharedAttackInput ? "같은 키 동시 입력 0ms (범위 제외)" : ChartMath.StageRangeText(cycle.MagnumToDoubleMinMs, cycle.MagnumToDoubleMaxMs)) +
                        " / 3단계 " + ChartMath.StageRangeText(cycle.DoubleToReleaseMinMs, cycle.DoubleToReleaseMaxMs) +
                        "\n차지 유지 최소 300ms · 해제 후 점프 순서" +
                        (cycle.RestartGapMs.HasValue ? "\n이번 시작 전 간격 " + cycle.RestartGapMs.Value + "ms / 최소 30ms" : "\n이번 시작 전 간격 없음 (첫 시도 또는 재개)") +
                        "\n점프 뒤 재차지 간격은 다음 시도에서 판정하며, 이 완료 구간과 판정은 바뀌지 않습니다.";
                }
                // SharedAttackInput (one actual press served both attacks) takes precedence over
                // SharedAttackKey (both attacks are only configured on the same key).
                if (cycle.SharedAttackInput)
                {
                    tip += "\n매그넘·더블팡은 같은 키 한 번 누름으로 처리하며, 2단계 0ms는 함께 입력으로 통과합니다.";
                }
                else if (cycle.SharedAttackKey)
                {
                    tip += "\n매그넘·더블팡 공용키 설정입니다. 실제 한 번 누름으로 함께 처리된 입력에만 2단계 범위 제외를 적용합니다.";
                }
                if (!string.IsNullOrEmpty(cycle.FailureDetails)) tip += "\n실패 원인\n" + cycle.FailureDetails;
                if (cycle.StartMs < retainedStart) tip += "\n시작 쪽 원시 입력은 보관 범위를 지났습니다. 괄호의 왼쪽은 잘려 표시됩니다.";
                return tip;
            }

            /// <summary>
            /// Draws a translucent band per cycle over the plot and a bracket with a short label in
            /// the summary strip below. Iteration starts at the first cycle ending at or after the
            /// left edge and stops at the first one starting after the right edge. A cycle without
            /// EndMs is drawn up to the stream's newest time. Completed cycles get a stronger fill
            /// and solid edges; other cycles get a faint fill and dashed edges.
            /// </summary>
            private void DrawCycleGroups(Graphics g, RectangleF plot, RectangleF summary, long start, long finish)
            {
                LiveTimelineStream data = owner.stream;
                List<CycleVisual> visibleCycles = new List<CycleVisual>();
                HashSet<long> drawnCycles = new HashSet<long>();
                // One more than the plot width in pixels, so left column × scale + right column is
                // distinct for each pair of pixel columns inside the plot.
                long bucketScale = (long)Math.Ceiling(plot.Width) + 1;
                for (int i = data.FindFirstCycleEndingAtOrAfter(start); i < data.CycleCount; i++)
                {
                    LiveTimelineCycle cycle = data.GetCycle(i);
                    if (cycle.StartMs > finish) break;
                    long end = cycle.EndMs ?? data.EndMs;
                    if (end < start) continue;
                    float left = X(Math.Max(start, cycle.StartMs), plot, start);
                    float right = X(Math.Min(finish, end), plot, start);
                    // Cycles that share the same left and right pixel column and the same state
                    // produce the same signature and are drawn once. This keeps dense history at
                    // wide zoom from stacking hundreds of identical bands.
                    long signature = ((long)Math.Floor(left - plot.Left) * bucketScale + (long)Math.Floor(right - plot.Left)) * 4 + (int)cycle.State;
                    if (!drawnCycles.Add(signature)) continue;
                    // The parity of AttemptId picks the upper or lower half of the summary strip,
                    // so brackets of neighbouring attempts do not share a line.
                    CycleVisual visual = new CycleVisual { Cycle = cycle, End = end, Left = left, Right = right, Lane = (int)(cycle.AttemptId & 1) };
                    visibleCycles.Add(visual);
                    Color color = CycleColor(cycle);
                    using (Brush fill = new SolidBrush(Color.FromArgb(cycle.IsCompleted ? 29 : 12, color)))
                        if (right > left) g.FillRectangle(fill, left, plot.Top, right - left, plot.Height);
                    using (Pen edge = new Pen(Color.FromArgb(cycle.IsCompleted ? 170 : 105, color), 1f))
                    {
                        if (!cycle.IsCompleted) edge.DashStyle = DashStyle.Dash;
                        // Edge lines are drawn only where the real boundary is inside the window,
                        // so a clipped band reads as continuing past the plot edge.
                        if (cycle.StartMs >= start) g.DrawLine(edge, left, plot.Top, left, plot.Bottom);
                        if (end <= finish) g.DrawLine(edge, right, plot.Top, right, plot.Bottom);
                    }
                    Hit(new RectangleF(left, plot.Top, Math.Max(3, right - left), plot.Height), CycleTip(cycle, end, data.RetainedStartMs), null);
                }
                TextAt(g, "사이클", new RectangleF(8, summary.Top, plot.Left - 16, summary.Height / 2), Palette.Text, StringAlignment.Near);
                TextAt(g, "차지 → 점프", new RectangleF(8, summary.Top + summary.Height / 2, plot.Left - 16, summary.Height / 2), Palette.Muted, StringAlignment.Near);
                if (visibleCycles.Count == 0)
                {
                    TextAt(g, "이 구간에 사이클 요약 없음", summary, Palette.Muted, StringAlignment.Center);
                    return;
                }

                float laneHeight = summary.Height / 2;
                for (int i = 0; i < visibleCycles.Count; i++)
                {
                    CycleVisual v = visibleCycles[i];
                    float laneTop = summary.Top + v.Lane * laneHeight;
                    Color color = CycleColor(v.Cycle);
                    float y = laneTop + 2;
                    using (Pen pen = new Pen(color, 1.2f))
                    {
                        if (!v.Cycle.IsCompleted) pen.DashStyle = DashStyle.Dash;
                        g.DrawLine(pen, v.Left, y, v.Right, y);
                        // A bracket end gets a vertical tick when the real start or end is
                        // visible. It gets an arrowhead when the bracket is clipped by the window
                        // or the cycle has no end yet.
                        if (v.Cycle.StartMs >= start) g.DrawLine(pen, v.Left, y, v.Left, y + 4);
                        else g.DrawLines(pen, new[] { new PointF(v.Left + 4, y - 2), new PointF(v.Left, y), new PointF(v.Left + 4, y + 2) });
                        if (v.Cycle.EndMs.HasValue && v.End <= finish) g.DrawLine(pen, v.Right, y, v.Right, y + 4);
                        else g.DrawLines(pen, new[] { new PointF(v.Right - 4, y - 2), new PointF(v.Right, y), new PointF(v.Right - 4, y + 2) });
                    }
                    string tip = CycleTip(v.Cycle, v.End, data.RetainedStartMs);
                    Hit(new RectangleF(v.Left, laneTop, Math.Max(4, v.Right - v.Left), laneHeight), tip, null);

                    float center = (v.Left + v.Right) / 2;
                    float laneLeft = plot.Left, laneRight = plot.Right;
                    // A label may use the space up to halfway toward the centers of the nearest
                    // earlier and later brackets in the same lane, with 2 pixels of padding. For
                    // example, centers at 100 and 180 give a boundary at 140, so this label stops
                    // at 138.
                    for (int previous = i - 1; previous >= 0; previous--)
                        if (visibleCycles[previous].Lane == v.Lane) { laneLeft = (center + (visibleCycles[previous].Left + visibleCycles[previous].Right) / 2) / 2 + 2; break; }
                    for (int following = i + 1; following < visibleCycles.Count; following++)
                        if (visibleCycles[following].Lane == v.Lane) { laneRight = (center + (visibleCycles[following].Left + visibleCycles[following].Right) / 2) / 2 - 2; break; }
                    float labelSpace = laneRight - laneLeft;
                    if (labelSpace < 8) continue;
                    string state = CycleStateLabel(v.Cycle);
                    string jump = v.Cycle.JumpCompletionMs.HasValue ? v.Cycle.JumpCompletionMs.Value + "ms" : null;
                    string span = jump == null ? state : state + " · " + jump;
                    // Only failed cycles show their PrimaryTag as the reason line.
                    string pauseReason = v.Cycle.State == LiveTimelineCycleState.Failure ? v.Cycle.PrimaryTag : null;
                    string pausedSpan = string.IsNullOrEmpty(pauseReason) ? span : pauseReason + " · " + jump;
                    SizeF spanSize = g.MeasureString(span, Font);
                    float longest = Math.Max(spanSize.Width, string.IsNullOrEmpty(pauseReason) ? 0 : g.MeasureString(pauseReason, Font).Width);
                    float width = Math.Min(labelSpace, longest + 4);
                    // The label is centred on the bracket but pushed back inside its allowed lane
                    // space.
                    float x = Math.Max(laneLeft, Math.Min(laneRight - width, center - width / 2));
                    RectangleF labelBounds = new RectangleF(x, laneTop + 4, width, Math.Max(1, laneHeight - 4));
                    // Fallback chain, tried in order: a failure reason shown on two lines when the
                    // lane is at least 28 pixels tall; reason and time on one line; state and
                    // time; state over time on two lines; time alone; state alone. When none fits,
                    // no label is drawn and no label hover area is added.
                    if (!string.IsNullOrEmpty(pauseReason) && laneHeight >= 28)
                    {
                        SizeF detailSize = g.MeasureString(span, Font);
                        string detail = detailSize.Width <= labelSpace ? span : jump;
                        TextAt(g, detail, new RectangleF(labelBounds.Left, labelBounds.Top, labelBounds.Width, labelBounds.Height / 2), color, StringAlignment.Center);
                        TextAt(g, pauseReason, new RectangleF(labelBounds.Left, labelBounds.Top + labelBounds.Height / 2, labelBounds.Width, labelBounds.Height / 2), color, StringAlignment.Center);
                    }
                    else if (!string.IsNullOrEmpty(pauseReason) && g.MeasureString(pausedSpan, Font).Width <= labelSpace)
                    {
                        SizeF spanTextSize = g.MeasureString(pausedSpan, Font);
                        float pausedWidth = spanTextSize.Width + 2f;
                        labelBounds = new RectangleF(Math.Max(laneLeft, Math.Min(laneRight - pausedWidth, center - pausedWidth / 2)), labelBounds.Top, pausedWidth, labelBounds.Height);
                        TextAt(g, pausedSpan, labelBounds, color, StringAlignment.Center);
                    }
                    else if (longest <= labelSpace)
                    {
                        TextAt(g, span, labelBounds, color, StringAlignment.Center);
                    }
                    else if (jump != null && laneHeight >= 28 && g.MeasureString(jump, Font).Width <= labelSpace)
                    {
                        TextAt(g, state, new RectangleF(labelBounds.Left, labelBounds.Top, labelBounds.Width, labelBounds.Height / 2), color, StringAlignment.Center);
                        TextAt(g, jump, new RectangleF(labelBounds.Left, labelBounds.Top + labelBounds.Height / 2, labelBounds.Width, labelBounds.Height / 2), color, StringAlignment.Center);
                    }
                    else if (jump != null && g.MeasureString(jump, Font).Width <= labelSpace)
                    {
                        TextAt(g, jump, labelBounds, color, StringAlignment.Center);
                    }
                    else if (g.MeasureString(state, Font).Width <= labelSpace)
                    {
                        TextAt(g, state, labelBounds, color, StringAlignment.Center);
                    }
                    else
                    {
                        continue;
                    }
                    Hit(labelBounds, tip, null);
                }
            }

            private void DrawPauses(Graphics g, RectangleF plot, long start, long finish)
            {
                LiveTimelineStream data = owner.stream;
                // If measuring was off before the left edge, a pause is already running, so its
                // band starts at the window's left edge.
                bool open = !data.MeasuringBefore(start);
                long breakAt = start;
                for (int i = data.FindFirstAtOrAfter(start); i < data.Count; i++)
                {
                    LiveTimelineEvent item = data.GetEvent(i);
                    if (item.OffsetMs > finish) break;
                    // A Break opens a pause at its offset, and the next Resume closes it and draws
                    // the band. A pause still open after the loop runs to the newest time or the
                    // right edge, whichever comes first.
                    if (item.Kind == LiveTimelineEventKind.Break) { open = true; breakAt = item.OffsetMs; }
                    else if (item.Kind == LiveTimelineEventKind.Resume)
                    {
                        if (open) PauseBand(g, plot, start, breakAt, item.OffsetMs);
                        open = false;
                    }
                }
                if (open) PauseBand(g, plot, start, breakAt, Math.Min(finish, data.EndMs));
            }

            private void PauseBand(Graphics g, RectangleF plot, long start, long from, long to)
            {
                // Zero-length or reversed ranges draw nothing. The label is only drawn when the
                // band is wider than 85 pixels.
                if (to <= from) return;
                float left = X(from, plot, start), right = X(to, plot, start);
                using (Brush brush = new HatchBrush(HatchStyle.ForwardDiagonal, Color.FromArgb(32, Palette.Muted), Color.FromArgb(35, Palette.Background)))
                    g.FillRectangle(brush, left, plot.Top, right - left, plot.Height);
                if (right - left > 85) TextAt(g, "측정 중지", new RectangleF(left, plot.Top, right - left, 20), Palette.Muted, StringAlignment.Center);
                Hit(new RectangleF(left, plot.Top, right - left, plot.Height), "측정 중지 구간 · 화면 내 " + from + "~" + to + "ms\n이 구간의 실제 키 입력은 측정하지 않습니다. 키 유지를 이어서 추정하지 않습니다.", null);
            }

            /// <summary>
            /// Draws bars for charge keys held down. Keys already held before the left edge come
            /// from the HeldBefore bitmask, where bit n is skill n, and start at the left edge
            /// marked as carried. Any event other than an input ends every open bar at that moment
            /// with an open-end arrow, because holds are not carried across pauses. A Resume then
            /// reopens the keys in its HeldMaskAfter as carried.
            /// </summary>
            private void DrawHolds(Graphics g, RectangleF plot, long start, long finish)
            {
                LiveTimelineStream data = owner.stream;
                Dictionary<Skill, OpenHold> open = new Dictionary<Skill, OpenHold>();
                int carried = data.HeldBefore(start);
                for (int index = 0; index < 5; index++) if ((carried & (1 << index)) != 0) open[(Skill)index] = new OpenHold { Start = start, Carried = true };
                for (int i = data.FindFirstAtOrAfter(start); i < data.Count; i++)
                {
                    LiveTimelineEvent item = data.GetEvent(i);
                    if (item.OffsetMs > finish) break;
                    if (item.Kind != LiveTimelineEventKind.Input)
                    {
                        foreach (KeyValuePair<Skill, OpenHold> pair in open) Hold(g, plot, start, pair.Key, pair.Value, item.OffsetMs, true);
                        open.Clear();
                        if (item.Kind == LiveTimelineEventKind.Resume)
                            for (int index = 0; index < 5; index++)
                                if ((item.HeldMaskAfter & (1 << index)) != 0) open[(Skill)index] = new OpenHold { Start = item.OffsetMs, Carried = true };
                    }
                    else if (ChartMath.IsCharge(item.Skill))
                    {
                        OpenHold hold;
                        // A second press replaces an open bar of the same skill without drawing
                        // it. A release with no open bar is ignored.
                        if (item.IsDown) open[item.Skill] = new OpenHold { Start = item.OffsetMs, Key = item.KeyLabel };
                        else if (open.TryGetValue(item.Skill, out hold))
                        {
                            // A bar opened as carried has no key label of its own, so it takes the
                            // one from the release.
                            if (hold.Key == null) hold.Key = item.KeyLabel;
                            Hold(g, plot, start, item.Skill, hold, item.OffsetMs, false);
                            open.Remove(item.Skill);
                        }
                    }
                }
                // Bars still open when the loop ends run to the newest time or the right edge,
                // whichever comes first, and are marked as unreleased.
                foreach (KeyValuePair<Skill, OpenHold> pair in open) Hold(g, plot, start, pair.Key, pair.Value, Math.Min(finish, data.EndMs), true);
            }

            private void Hold(Graphics g, RectangleF plot, long viewportStart, Skill skill, OpenHold hold, long end, bool open)
            {
                if (end < hold.Start) return;
                float left = X(hold.Start, plot, viewportStart), right = X(end, plot, viewportStart), y = InputY(plot, skill);
                // Bars narrower than one pixel are drawn once per pixel column and skill. Later
                // ones in the same column are dropped, so a burst of taps does not overdraw.
                if (right - left < 1 && !shortHolds.Add((long)Math.Floor(left - plot.Left) * 5 + (int)skill)) return;
                Color color = InputColor(skill);
                // The bar is 2 pixels thick on rows under 20 pixels tall and 4 pixels otherwise,
                // semi-transparent so markers under it stay visible.
                using (Pen thick = new Pen(Color.FromArgb(120, color), plot.Height / 4f < 20 ? 2 : 4)) g.DrawLine(thick, left, y, right, y);
                using (Pen pen = new Pen(color, 1)) {
                    if (hold.Carried) g.DrawLines(pen, new[] { new PointF(left + 4, y - 4), new PointF(left, y), new PointF(left + 4, y + 4) });
                    if (open) g.DrawLines(pen, new[] { new PointF(right - 4, y - 4), new PointF(right, y), new PointF(right - 4, y + 4) });
                }
                Hit(new RectangleF(left, y - 5, Math.Max(5, right - left), 10), ChartMath.SkillName(skill) + (string.IsNullOrEmpty(hold.Key) ? "" : " [" + hold.Key + "]") + " 유지 · 표시 " + hold.Start + "~" + end + "ms" + (hold.Carried ? "\n왼쪽 경계 또는 측정 재개 시 이미 눌려 있던 키입니다. 누름 시각을 새로 만들지 않습니다." : "") + (open ? "\n이 구간 끝의 실제 뗌은 관측되지 않았습니다." : ""), null);
            }

            /// <summary>
            /// Collects visible press and release markers, draws their gap labels with the selected
            /// attempt's inputs first, and then draws every marker on top. Time errors are drawn as
            /// a dashed vertical line instead of a marker. Non-input events and inputs rejected by
            /// IsMeasuredInput are skipped.
            /// </summary>
            private void DrawInputs(Graphics g, RectangleF plot, long start, long finish)
            {
                LiveTimelineStream data = owner.stream;
                HashSet<long> drawn = new HashSet<long>();
                List<InputVisual> visibleInputs = new List<InputVisual>();
                float rowHeight = plot.Height / 4;
                long retainedStart = 0;
                // Despite its name, retainedStart receives the selected attempt's start offset,
                // and selectedEnd is that offset plus jump completion or elapsed time.
                bool hasSelection = owner.record != null && owner.record.Result != null && data.TryGetOffset(owner.record.Result.StartedAt, out retainedStart);
                decimal selectedEnd = hasSelection ? (decimal)retainedStart + (owner.record.Result.JumpCompletionMs ?? owner.record.Result.ElapsedMs) : 0;
                for (int i = data.FindFirstAtOrAfter(start); i < data.Count; i++)
                {
                    LiveTimelineEvent item = data.GetEvent(i);
                    if (item.OffsetMs > finish) break;
                    float x = X(item.OffsetMs, plot, start);
                    // The dedup key is the pixel column times 11. Slots 0 to 9 hold skill × 2 plus
                    // one for a release, and slot 10 holds time errors. So each pixel column draws
                    // at most one marker per skill, direction and time error.
                    long bucket = (long)Math.Floor(x - plot.Left) * 11;
                    if (item.Kind == LiveTimelineEventKind.TimeError)
                    {
                        if (drawn.Add(bucket + 10))
                        {
                            using (Pen pen = new Pen(ChartSurface.Early)) { pen.DashStyle = DashStyle.Dash; g.DrawLine(pen, x, plot.Top, x, plot.Bottom); }
                            Hit(new RectangleF(x - 5, plot.Top, 10, plot.Height), "시각 역행 · 정상 입력점 대신 경계를 표시합니다.\n" + ChartMath.SkillName(item.Skill) + (item.IsDown ? " 누름" : " 뗌") + " · 원시 tick " + item.AbsoluteTick + "\n첫 입력 tick " + data.OriginTick + " · 원시 상대 시각 " + ((decimal)item.AbsoluteTick - (decimal)data.OriginTick) + "ms", null);
                        }
                        continue;
                    }
                    if (item.Kind != LiveTimelineEventKind.Input || !ChartMath.IsMeasuredInput(item.Skill, item.IsDown)) continue;
                    if (!drawn.Add(bucket + (int)item.Skill * 2 + (item.IsDown ? 0 : 1))) continue;
                    float markerSize = plot.Height / 4f < 20 ? 2 : 3.5f;
                    float rowTop = RowY(plot, item.Skill) - plot.Height / 8f;
                    // Presses sit 2.5 pixels above their lane line and releases 3.5 pixels below
                    // it, clamped so the marker stays inside its row.
                    float y = InputY(plot, item.Skill) + (item.IsDown ? -2.5f : 3.5f);
                    y = Math.Max(rowTop + markerSize, Math.Min(rowTop + plot.Height / 4f - markerSize, y));
                    string tip = ChartMath.SkillName(item.Skill) + (string.IsNullOrEmpty(item.KeyLabel) ? "" : " [" + item.KeyLabel + "]") + (item.IsDown ? " 누름" : " 뗌") + " · 첫 입력부터 " + item.OffsetMs + "ms" +
                        "\n원시 tick " + item.AbsoluteTick + "\n" +
                        ChartMath.InputGapDescription(item.PreviousInputGapMs, item.PreviousInputSkill, item.PreviousInputIsDown);
                    // Inputs between the selected start and end count as selected. A charge press
                    // at exactly the end offset is excluded unless the attempt has zero length,
                    // because that press starts the next cycle.
                    bool selectedInput = hasSelection && item.OffsetMs >= retainedStart && item.OffsetMs <= selectedEnd && (!(item.OffsetMs == selectedEnd) || item.OffsetMs <= retainedStart || !item.IsDown || !ChartMath.IsCharge(item.Skill));
                    visibleInputs.Add(new InputVisual { Input = item, X = x, Y = y, RowTop = rowTop, Selected = selectedInput, Tip = tip });
                }

                List<RectangleF> occupiedLabelBounds = new List<RectangleF>();
                // Selected inputs go to InputLabel in the first pass and the rest in the second,
                // with the same occupiedLabelBounds list used for both passes. The final flag is
                // true only at the 2-second width with rows at least 35 pixels tall.
                for (int pass = 0; pass < 2; pass++)
                    foreach (InputVisual v in visibleInputs)
                        if (v.Selected == (pass == 0))
                            InputLabel(g, plot, v.X, v.RowTop, rowHeight, v.Input.IsDown, v.Input.PreviousInputGapMs, v.Input.OffsetMs, InputColor(v.Input.Skill), v.Tip, occupiedLabelBounds, owner.visibleDuration == 2000 && rowHeight >= 35);
                // Markers are drawn after all labels so no label covers them. Presses are filled
                // discs, and releases are rings filled with the card color.
                foreach (InputVisual v in visibleInputs)
                {
                    LiveTimelineEvent item = v.Input;
                    float markerSize = rowHeight < 20 ? 2 : 3.5f, x = v.X, y = v.Y;
                    Color color = InputColor(item.Skill);
                    using (Brush fill = new SolidBrush(item.IsDown ? color : Palette.Card)) using (Pen marker = new Pen(color, 1.3f))
                    {
                        g.FillEllipse(fill, x - markerSize, y - markerSize, markerSize * 2, markerSize * 2);
                        g.DrawEllipse(marker, x - markerSize, y - markerSize, markerSize * 2, markerSize * 2);
                    }
                    Hit(new RectangleF(x - 6, y - 6, 12, 12), v.Tip, null);
                }
            }

            /// <summary>
            /// A hold bar still waiting for its release. Carried means the key was already down at
            /// the left edge or at a Resume. Key is the key name taken from the press, or from the
            /// release for carried bars.
            /// </summary>
            private sealed class OpenHold
            {
                internal long Start;
                internal bool Carried;
                internal string Key;
            }

            /// <summary>
            /// Placement of one drawn cycle, kept for the summary strip. End is the stream's newest
            /// time for a cycle that is still open, and Lane is 0 or 1 from the parity of
            /// AttemptId.
            /// </summary>
            private sealed class CycleVisual
            {
                internal LiveTimelineCycle Cycle;
                internal long End;
                internal float Left;
                internal float Right;
                internal int Lane;
            }

            /// <summary>
            /// One visible marker with its precomputed position, row top, selection flag and hover
            /// text, so labels and markers can be drawn in separate loops.
            /// </summary>
            private sealed class InputVisual
            {
                internal LiveTimelineEvent Input;
                internal float X;
                internal float Y;
                internal float RowTop;
                internal bool Selected;
                internal string Tip;
            }
        }
    }
}
