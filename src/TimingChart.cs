/*
 * Paints one recorded charge-and-jump cycle as a timeline, with one row per skill and time running
 * left to right from charge start. Setting Record or SkillOrder stores the value and calls
 * RefreshContent. OnPaint checks the record and the control size, lays out the plot, then draws
 * the goal grid, hold bars, reference diamonds, input dots, gap labels and a status footer. Every
 * helper maps milliseconds to x through the same plot rectangle and maximum, and places rows
 * through the shared rows list, so rows and record must stay unchanged during a paint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MagPang
{
    /// <summary>
    /// Each drawn element is paired with detail text through Hit on a rectangle around it.
    /// </summary>
    internal sealed class TimingChart : ChartSurface
    {
        /// <summary>
        /// Display order of the rows, top to bottom; it starts as a copy of DefaultRows so that
        /// replacing it never touches the static array.
        /// </summary>
        private List<Skill> rows = new List<Skill>(DefaultRows);
        /// <summary>
        /// Sway has no row of its own; RowY places it on the Ducking row, which is why the Ducking
        /// row label covers both keys.
        /// </summary>
        private static readonly Skill[] DefaultRows = new[] { Skill.Magnum, Skill.DoubleFang, Skill.Ducking, Skill.Jump };
        private static readonly Color SwayColor = Color.FromArgb(190, 155, 255);
        public TimingChart()
        {
        }

        private ChartRecord record;
        public ChartRecord Record { get { return record; } set { record = value; RefreshContent(); } }
        public IList<Skill> SkillOrder
        {
            get { return rows.AsReadOnly(); }
            // The new order is taken only after every entry passes the checks, so a rejected order
            // leaves the previous rows in place.
            set
            {
                // Exactly four entries are required, the same count as DefaultRows; a null value
                // fails here too.
                if (value == null || value.Count != DefaultRows.Length) throw new ArgumentException("표시 순서에는 매그넘, 더블팡, 더킹/스웨이, 점프의 4개 행이 각각 한 번씩 있어야 합니다.", "value");
                var seen = new HashSet<Skill>();
                var ordered = new List<Skill>();
                foreach (var skill in value)
                {
                    // Rejects any skill outside DefaultRows, Sway included, and any repeat, so the
                    // result is always a permutation of the four default rows.
                    if (Array.IndexOf(DefaultRows, skill) < 0 || !seen.Add(skill)) throw new ArgumentException("스킬 표시 순서에 중복되거나 알 수 없는 스킬이 있습니다.", "value");
                    ordered.Add(skill);
                }
                rows = ordered;
                RefreshContent();
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            // Every later step reads record.Result, so painting stops here when either is missing.
            if (record == null || record.Result == null) { Empty(g, "차지 후 점프를 누르면 완료 시각과 실제 키 입력을 표시합니다."); return; }
            var result = record.Result;
            // Below 250×130 pixels the plot is not drawn, and only a message is shown.
            if (Width < 250 || Height < 130) { Empty(g, "창을 넓혀 입력 시간축을 확인하세요."); return; }
            // The label column is 24% of the width with a cap of 143 px; a 400 px control gets a
            // 96 px column.
            float left = Math.Min(143f, Width * .24f);
            const float right = 25, top = 29, bottom = 43;
            // The height is floored at 50 so rows keep some size; the width only has to stay
            // positive.
            var plot = new RectangleF(left, top, Math.Max(1, Width - left - right), Math.Max(50, Height - top - bottom));
            // One shared time scale for the whole paint; each later Map call converts milliseconds
            // to x with this maximum.
            double maximum = ChartMath.TimelineMaximum(result, record.TargetCycleMs, record.ToleranceMs);
            // All four rows share the plot height equally; with a 200 px plot each row is 50 px.
            float rowHeight = plot.Height / rows.Count;
            TextAt(g, "Δ 입력 간격 · ○/━ 더킹·스웨이", new RectangleF(10, 2, Width * .43f - 10, 23), Palette.Muted, StringAlignment.Near);
            // Without a jump completion time, the status reports an aborted attempt instead of a
            // pass or fail.
            string status = result.JumpCompletionMs.HasValue ? "점프 " + result.JumpCompletionMs.Value + "ms · " + (record.GoalPassed ? "통과" : "실패") : "점프 판정 전 중단";
            status += " / 목표 " + record.TargetCycleMs + " ±" + record.ToleranceMs + "ms";
            var statusRect = new RectangleF(Width * .43f, 2, Width * .57f - 10, 23);
            TextAt(g, status, statusRect, record.GoalPassed ? Palette.Accent : Palette.Warning, StringAlignment.Far);
            // The status area carries four lines of detail: goal, jump verdict, failure cause and
            // recovery.
            Hit(statusRect, ChartMath.GoalDescription(record) + "\n" + ChartMath.JumpVerdict(record) + "\n" + ChartMath.FailureDescription(record) + "\n" + ChartMath.RecoveryDescription(record));
            DrawGrid(g, plot, maximum);
            for (int i = 0; i < rows.Count; i++)
            {
                float y = RowY(plot, rows[i]);
                using (var line = new Pen(Palette.Line)) g.DrawLine(line, plot.Left, y, plot.Right, y);
                // The Ducking row gets a split label: the title fills the upper half, and the
                // Ducking and Sway key labels sit side by side in the lower half.
                if (rows[i] == Skill.Ducking)
                {
                    TextAt(g, "더킹 / 스웨이", new RectangleF(8, y - rowHeight / 2, left - 15, rowHeight / 2), Palette.Text, StringAlignment.Near);
                    var kd = new RectangleF(8, y, (left - 17) / 2, rowHeight / 2);
                    var kw = new RectangleF(10 + (left - 17) / 2, y, (left - 17) / 2, rowHeight / 2);
                    TextAt(g, "[" + KeyLabel(Skill.Ducking) + "]", kd, Palette.Accent, StringAlignment.Near);
                    TextAt(g, "[" + KeyLabel(Skill.Sway) + "]", kw, SwayColor, StringAlignment.Near);
                    Hit(kd, "더킹 · " + KeyLabel(Skill.Ducking) + " 키 · 통합 행의 위쪽 유지선");
                    Hit(kw, "스웨이 · " + KeyLabel(Skill.Sway) + " 키 · 통합 행의 아래쪽 유지선");
                }
                else { TextAt(g, ChartMath.SkillName(rows[i]) + " [" + KeyLabel(rows[i]) + "]", new RectangleF(8, y - rowHeight / 2, left - 15, rowHeight), Palette.Text, StringAlignment.Near); }
            }
            // Holds go first so the reference diamonds and input dots paint over the bars.
            DrawHolds(g, plot, maximum, result); DrawIdeal(g, plot, maximum, result);
            var delayErrors = new List<string>();
            if (result.Inputs != null) foreach (var input in result.Inputs)
            {
                // Only inputs that ChartMath counts as measured are shown; null entries are
                // skipped.
                if (input == null || !ChartMath.IsMeasuredInput(input.Skill, input.IsDown)) continue;
                // Inputs with a time error or a negative offset are listed in the footer detail
                // instead of being placed on the axis.
                bool invalidTime = input.HasTimeError || input.OffsetMs < 0;
                if (invalidTime)
                {
                    delayErrors.Add(ChartMath.SkillName(input.Skill) + (input.IsDown ? " 누름" : " 뗌") + " · 원시 누적 시각 " + input.OffsetMs + "ms" + (input.HasTimeError ? " · 시각 역행" : " · 음수 시각"));
                    continue;
                }
                // A press dot sits 2.5 px above the input line and a release dot 3.5 px below it,
                // so a press and a release at the same time stay apart.
                float x = ChartSurface.Map(input.OffsetMs, 0, maximum, plot.Left, plot.Width), y = InputY(plot, input.Skill) + (input.IsDown ? -2.5f : 3.5f);
                Color color = InputColor(input.Skill);
                // Presses are filled with the skill colour; releases are hollow and filled with
                // the card colour.
                using (var pen = new Pen(color, 1.5f)) using (var brush = new SolidBrush(input.IsDown ? color : Palette.Card)) { g.FillEllipse(brush, x - 3.5f, y - 3.5f, 7, 7); g.DrawEllipse(pen, x - 3.5f, y - 3.5f, 7, 7); }
                string detail = ChartMath.SkillName(input.Skill) + " [" + KeyLabel(input.Skill) + "]" + (input.IsDown ? " 누름" : " 뗌") + " · " + input.OffsetMs + "ms\n" + ChartMath.InputGapDescription(input.PreviousInputGapMs, input.PreviousInputSkill, input.PreviousInputIsDown) + "\n차지 시작부터의 누적 시각입니다. 구간별 오차는 '구간 비교'에서 확인하세요.";
                Hit(new RectangleF(x - 7, y - 7, 14, 14), detail);
            }
            // Labels are drawn after all dots; the occupied list is shared across every label in
            // this paint, and the last flag is true only when rows are at least 35 px tall.
            DrawInputLabels(g, plot, maximum, result, rowHeight);
            // The footer shows the first case that applies, in this order: no inputs, time errors,
            // truncation, jump done, aborted attempt. With two time errors and truncation both
            // present, the footer reports the time errors.
            string footer = result.Inputs == null || result.Inputs.Count == 0 ? "실제 입력 기록 없음 · 기준 표시만 제공합니다."
                : delayErrors.Count > 0 ? "시간 오류 " + delayErrors.Count + "개: 축에서 제외 · 여기에 마우스를 올려 원시 시각 확인"
                : result.InputsTruncated ? "입력 보관 한도 초과 · 일부 입력만 표시합니다."
                : result.JumpCompletionMs.HasValue ? ChartMath.MinimumDescription(result) + " · 다음 차지는 점프 후 최소 30ms · 민트 더킹 / 보라 스웨이" : "판정 전 중단 · 관측한 입력만 표시합니다.  › 표시는 기록 끝에도 눌린 키입니다.";
            var footerRect = new RectangleF(10, Height - 22, Width - 20, 21);
            // The footer text uses the Early colour only when time errors exist.
            TextAt(g, footer, footerRect, delayErrors.Count > 0 ? ChartSurface.Early : Palette.Muted, StringAlignment.Near);
            // With time errors, the detail lists each raw entry instead of the general
            // explanation.
            string footerDetail = delayErrors.Count > 0
                ? "시간 오류 입력은 정상 시간축의 0ms에 표시하지 않습니다.\n" + string.Join("\n", delayErrors.ToArray())
                : "Δ는 직전 기록 입력부터의 간격, @는 차지 시작부터의 누적 시각입니다.\n"
                  + "매그넘·더블팡·점프는 누름만, 더킹·스웨이는 누름·뗌을 기록합니다. "
                  + "숫자가 겹치면 입력 점의 도움말로 확인할 수 있습니다.\n"
                  + ChartMath.GoalDescription(record) + "\n" + ChartMath.RecoveryDescription(record) + "\n"
                  + ChartMath.MinimumDescription(result) + " · 차지 유지 300ms를 포함한 최소 참고 시각은 " + ChartMath.MinimumReleaseMs(result) + "ms입니다. 전체 목표의 절대 허용하한 440ms와 구분합니다.\n차지 해제 후 점프는 입력 순서를 판정하며, 두 입력의 시각이 같아도 허용합니다. 차지는 최소 300ms 유지해야 합니다.\n"
                  + "이전 점프에서 이번 차지까지 최소 30ms가 필요하며, 부족하면 이번 시도의 실패 원인이 됩니다.\n"
                  + ChartMath.FailureDescription(record)
                  + "\n‹ 이전 사이클부터 누름 / › 이 기록 끝에도 누름. 더킹과 스웨이의 키 유지 상태는 각각 표시합니다.";
            if (result.InputsTruncated) footerDetail += "\n입력 보관 한도로 중간 입력 일부가 생략되었습니다. 누락 구간의 유지는 추정하지 않습니다.";
            Hit(footerRect, footerDetail);
        }
        /// <summary>
        /// Uses the same filter as the dots in OnPaint, so a label is drawn only for an input that
        /// also got a dot.
        /// </summary>
        private void DrawInputLabels(Graphics g, RectangleF plot, double maximum, CycleResult result, float rowHeight)
        {
            if (result.Inputs == null) return;
            var occupied = new List<RectangleF>();
            foreach (var input in result.Inputs)
            {
                if (input == null || !ChartMath.IsMeasuredInput(input.Skill, input.IsDown) || input.HasTimeError || input.OffsetMs < 0) continue;
                float x = ChartSurface.Map(input.OffsetMs, 0, maximum, plot.Left, plot.Width);
                string detail = ChartMath.SkillName(input.Skill) + (input.IsDown ? " 누름" : " 뗌") + " · 차지 시작부터 " + input.OffsetMs + "ms\n" + ChartMath.InputGapDescription(input.PreviousInputGapMs, input.PreviousInputSkill, input.PreviousInputIsDown);
                InputLabel(g, plot, x, RowY(plot, input.Skill) - rowHeight / 2, rowHeight, input.IsDown, input.PreviousInputGapMs, input.OffsetMs, InputColor(input.Skill), detail, occupied, rowHeight >= 35);
            }
        }
        /// <summary>
        /// Draws the goal band, the time gridlines, the minimum-release line and the target lines;
        /// record.Result must be non-null, which OnPaint ensures.
        /// </summary>
        private void DrawGrid(Graphics g, RectangleF plot, double maximum)
        {
            float lower = ChartSurface.Map(record.GoalLowerMs, 0, maximum, plot.Left, plot.Width), upper = ChartSurface.Map(record.GoalUpperMs, 0, maximum, plot.Left, plot.Width);
            // The band is filled only when upper is right of lower; a zero-width goal still gets a
            // hit area at least 3 px wide.
            using (var green = new SolidBrush(Color.FromArgb(32, ChartSurface.TrainingTarget))) if (upper > lower) g.FillRectangle(green, lower, plot.Top, upper - lower, plot.Height);
            Hit(new RectangleF(lower, plot.Top, Math.Max(3, upper - lower), plot.Height), ChartMath.GoalDescription(record) + "\n색 띠는 점프 완료 시간의 허용 범위입니다.");
            using (var grid = new Pen(Palette.Line)) using (var minimum = new Pen(Color.FromArgb(122, 154, 177))) {
            minimum.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
            // Six gridlines split the axis into fifths; a maximum of 800 gives the labels 0, 160,
            // 320, 480, 640 and 800.
            for (int i = 0; i <= 5; i++)
            {
                float x = plot.Left + plot.Width * i / 5f; g.DrawLine(grid, x, plot.Top, x, plot.Bottom);
                TextAt(g, (maximum * i / 5).ToString("0", System.Globalization.CultureInfo.InvariantCulture), new RectangleF(x - 34, plot.Bottom + 1, 68, 18), Palette.Muted, StringAlignment.Center);
            }
            decimal releaseMinimum = ChartMath.MinimumReleaseMs(record.Result);
            float minimumX = ChartSurface.Map((double)releaseMinimum, 0, maximum, plot.Left, plot.Width);
            g.DrawLine(minimum, minimumX, plot.Top, minimumX, plot.Bottom);
            Hit(new RectangleF(minimumX - 4, plot.Top, 8, plot.Height), "점프 최소 기준 " + releaseMinimum.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "ms · " + ChartMath.MinimumDescription(record.Result) + " · 차지 유지 최소 300ms\n차지 해제 다음에 점프를 눌렀다면 같은 시각도 허용합니다.\n훈련 통과는 전체 목표 허용 범위(절대 하한 440ms)와 각 연계 조건을 함께 판정합니다.");
            float target = ChartSurface.Map(record.TargetCycleMs, 0, maximum, plot.Left, plot.Width);
            using (var center = new Pen(ChartSurface.TrainingTarget, 1.5f)) using (var boundary = new Pen(Color.FromArgb(150, ChartSurface.TrainingTarget), 1)) {
                center.DashStyle = System.Drawing.Drawing2D.DashStyle.DashDot; boundary.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                g.DrawLine(center, target, plot.Top, target, plot.Bottom);
                // The dotted bounds are skipped when they coincide with the target, so a zero
                // tolerance shows only the dash-dot centre line.
                if (record.GoalLowerMs != record.TargetCycleMs) g.DrawLine(boundary, lower, plot.Top, lower, plot.Bottom);
                if (record.GoalUpperMs != record.TargetCycleMs) g.DrawLine(boundary, upper, plot.Top, upper, plot.Bottom);
            }
            Hit(new RectangleF(target - 5, plot.Top, 10, plot.Height), ChartMath.GoalDescription(record) + "\n차지 시작부터 점프 누름까지의 목표이며, 후속 재차지 시간은 참고 정보입니다.");
            }
        }
        /// <summary>
        /// Sway resolves to the Ducking row, and a skill not in rows falls back to the first row.
        /// With a top of 29, a height of 200 and index 2, the centre is 29 + 2.5 × 50 = 154.
        /// </summary>
        private float RowY(RectangleF plot, Skill skill) { int i = rows.IndexOf(skill == Skill.Sway ? Skill.Ducking : skill); return plot.Top + (Math.Max(0, i) + .5f) * plot.Height / rows.Count; }
        private float InputY(RectangleF plot, Skill skill)
        {
            float center = RowY(plot, skill);
            // The offset is half the row height minus 8, clamped to the range 2–7; a 50 px row
            // gives 7, and a 16 px row gives 2.
            float offset = Math.Min(7, Math.Max(2, plot.Height / rows.Count / 2 - 8));
            // Ducking sits above the row centre and Sway below it, so both hold lines fit in the
            // shared row.
            if (skill == Skill.Ducking) return center - offset;
            if (skill == Skill.Sway) return center + offset;
            return center;
        }
        private static Color InputColor(Skill skill) { return skill == Skill.Sway ? SwayColor : Palette.Accent; }
        /// <summary>
        /// Falls back to a dash when no label map exists or the skill has no entry.
        /// </summary>
        private string KeyLabel(Skill skill) { string label; return record.KeyLabels != null && record.KeyLabels.TryGetValue(skill, out label) ? label : "—"; }
        /// <summary>
        /// Diamonds mark the reference chain as cumulative times from charge start, not the user's
        /// actual inputs.
        /// </summary>
        private void DrawIdeal(Graphics g, RectangleF plot, double maximum, CycleResult result)
        {
            IdealMarker(g, plot, maximum, result.ChargeSkill, 0, "차지 시작");
            IdealMarker(g, plot, maximum, Skill.Magnum, result.ChargeToMagnumMinMs, "매그넘 누름");
            // With a shared attack key, the DoubleFang diamond sits at the Magnum time. For
            // example, a 120 ms charge-to-Magnum and a 90 ms Magnum-to-DoubleFang give 210, or 120
            // when the key is shared.
            IdealMarker(g, plot, maximum, Skill.DoubleFang, (decimal)result.ChargeToMagnumMinMs + (result.SharedAttackInput ? 0 : result.MagnumToDoubleMinMs), result.SharedAttackInput ? "더블팡 공용키 누름" : "더블팡 누름");
            // The charge release and the jump share one time, because a jump at the same instant
            // as the release is accepted.
            IdealMarker(g, plot, maximum, result.ChargeSkill, ChartMath.MinimumReleaseMs(result), "차지 해제");
            IdealMarker(g, plot, maximum, Skill.Jump, ChartMath.MinimumReleaseMs(result), "해제 후 점프 최소 참고");
        }
        private void IdealMarker(Graphics g, RectangleF plot, double maximum, Skill skill, decimal time, string action)
        {
            float x = ChartSurface.Map((double)time, 0, maximum, plot.Left, plot.Width);
            float rowTop = RowY(plot, skill) - plot.Height / rows.Count / 2;
            // The diamond sits 8 px above the input line but never closer than 4 px to the row's
            // top edge.
            float y = Math.Max(rowTop + 4, InputY(plot, skill) - 8);
            ChartSurface.Diamond(g, x, y, 3.2f, Palette.Muted, false);
            Hit(new RectangleF(x - 5, y - 5, 10, 10), "기준 " + action + " · " + time.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "ms\n차지 시작부터의 연계 예시 누적 시각이며, 앞 구간의 지연량을 뜻하지 않습니다.\n훈련 통과는 실제 점프 누름의 완료 시간으로 별도 판정합니다.");
        }
        /// <summary>
        /// Pairs each charge key's press with its next release to draw hold bars. The open
        /// dictionary holds the pending start for each skill.
        /// </summary>
        private void DrawHolds(Graphics g, RectangleF plot, double maximum, CycleResult result)
        {
            var open = new Dictionary<Skill, HoldStart>();
            // Charge keys already down when the cycle began open at 0 and are marked as carried.
            if (result.HeldAtStart != null) foreach (var skill in result.HeldAtStart) if (ChartMath.IsCharge(skill)) open[skill] = new HoldStart { Offset = 0, Carried = true };
            bool timeError = false;
            if (result.Inputs != null) for (int i = 0; i < result.Inputs.Count; i++)
            {
                if (result.InputsTruncated && i == result.Inputs.Count - 1) { open.Clear(); timeError = true; break; } // after dropped input is not continuous.
                var input = result.Inputs[i];
                if (input == null || !ChartMath.IsMeasuredInput(input.Skill, input.IsDown)) continue;
                // A time error discards all pending holds, and the flag makes the next line skip
                // every later charge input, so no bar spans the bad time.
                if (input.HasTimeError || input.OffsetMs < 0) { open.Clear(); timeError = true; continue; }
                if (timeError || !ChartMath.IsCharge(input.Skill)) continue;
                // A second press while a hold is open keeps the earlier start. A press at exactly
                // 0 on a carried hold clears the carried mark; the change reaches the stored entry
                // because HoldStart is a class.
                if (input.IsDown)
                {
                    HoldStart start;
                    if (!open.TryGetValue(input.Skill, out start)) open[input.Skill] = new HoldStart { Offset = input.OffsetMs };
                    else if (input.OffsetMs == 0) start.Carried = false;
                    continue;
                }
                HoldStart openStart;
                if (!open.TryGetValue(input.Skill, out openStart)) continue;
                // A release earlier than its start draws nothing, but the hold is still closed.
                if (input.OffsetMs >= openStart.Offset) Hold(g, plot, maximum, input.Skill, openStart, input.OffsetMs, false);
                open.Remove(input.Skill);
            }
            // The open-hold end uses CycleMs when present and otherwise ElapsedMs, floored at 0.
            long end = Math.Max(0, result.CycleMs ?? result.ElapsedMs);
            // Holds still open are drawn to the end with an open marker only when the sequence was
            // unbroken; after truncation or a time error they are dropped.
            if (!timeError && !result.InputsTruncated) foreach (var item in open)
            {
                if (end < item.Value.Offset) continue;
                Hold(g, plot, maximum, item.Key, item.Value, end, true);
            }
        }
        /// <summary>
        /// Draws a 110-alpha bar 4 px wide on the skill's input line. A ‹ at the start marks a
        /// carried hold and a › at the end marks an unreleased one.
        /// </summary>
        private void Hold(Graphics g, RectangleF plot, double maximum, Skill skill, HoldStart start, long end, bool open)
        {
            float x0 = ChartSurface.Map(start.Offset, 0, maximum, plot.Left, plot.Width), x1 = ChartSurface.Map(end, 0, maximum, plot.Left, plot.Width), y = InputY(plot, skill);
            Color color = InputColor(skill);
            using (var pen = new Pen(Color.FromArgb(110, color), 4)) g.DrawLine(pen, x0, y, x1, y);
            using (var tick = new Pen(color, 1.2f)) { if (start.Carried) g.DrawLines(tick, new[] { new PointF(x0 + 4, y - 4), new PointF(x0, y), new PointF(x0 + 4, y + 4) }); if (open) g.DrawLines(tick, new[] { new PointF(x1 - 4, y - 4), new PointF(x1, y), new PointF(x1 - 4, y + 4) }); }
            Hit(new RectangleF(x0, y - 5, Math.Max(5, x1 - x0), 10), ChartMath.SkillName(skill) + " [" + KeyLabel(skill) + "] 유지 · " + start.Offset + "~" + end + "ms" + (start.Carried ? "\n이 사이클 시작 전부터 눌려 있었습니다." : "") + (open ? "\n기록 종료 시에도 눌린 상태입니다. 실제 뗌 시각은 추정하지 않습니다." : ""));
        }

        /// <summary>
        /// A reference type, so changing a value obtained from the open dictionary updates the
        /// stored hold.
        /// </summary>
        private sealed class HoldStart { internal long Offset; internal bool Carried; }
    }
}
