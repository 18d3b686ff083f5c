/*
 * Supplies per-attempt records, timing arithmetic and display text for training charts, plus a
 * base control that draws them and shows tooltips. ChartRecord snapshots an attempt's result with
 * the goal and key labels in force at the time. ChartMath turns such records into axis maxima,
 * verdict strings and violation lists through TrainingJudgement. ChartSurface keeps a list of hit
 * areas that OnPaint empties and drawing helpers such as InputLabel refill, so the tooltip and
 * hand cursor in OnMouseMove reflect only the latest paint. RefreshContent must be called after
 * the data changes so stale hits are dropped and the chart is repainted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace MagPang
{
    /// <summary>
    /// Attempt orders records in RecentRecords, and a null Result marks an attempt with nothing to
    /// plot there; the goal properties are recomputed from the stored target and tolerance on every
    /// read.
    /// </summary>
    sealed class ChartRecord
    {
        public int Attempt;
        public CycleResult Result;
        // 설정 저장 뒤에도 결과 문구가 당시 목표·허용 범위·키를 유지합니다.
        public long TargetCycleMs = 440, ToleranceMs = 50;
        public Dictionary<Skill, string> KeyLabels;
        /// <summary>
        /// When CycleMs is missing, this chooses between the stopped-before-next-charge note and
        /// the not-measured note in RecoveryDescription.
        /// </summary>
        public bool RecoveryFinalized;
        public bool GoalPassed { get { return TrainingGoal.IsPass(Result, TargetCycleMs, ToleranceMs); } }
        public long GoalLowerMs { get { return TrainingGoal.LowerBound(TargetCycleMs, ToleranceMs); } }
        public long GoalUpperMs { get { return TrainingGoal.UpperBound(TargetCycleMs, ToleranceMs); } }
        public override string ToString()
        {
            // Yields just "#n" without a result, the jump time with pass or fail when a jump
            // completed, or otherwise the elapsed time of an attempt that stopped before
            // judgement.
            return Result == null ? "#" + Attempt : "#" + Attempt + " · " + (Result.JumpCompletionMs.HasValue ? "점프 " + Result.JumpCompletionMs.Value + "ms · " + (GoalPassed ? "통과" : "실패") : "판정 전 중단 · " + Result.ElapsedMs + "ms");
        }
    }

    static class ChartMath
    {
        /// <summary>
        /// Rounds up to 1, 2 or 5 times a power of ten, and treats inputs below 1 as 1; for 437 the
        /// magnitude is 100, the normalized 4.37 becomes 5, and the result is 500.
        /// </summary>
        internal static double NiceMaximum(double value)
        {
            value = Math.Max(1, value);
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(value)));
            double normalized = value / magnitude;
            double nice = normalized <= 1 ? 1 : normalized <= 2 ? 2 : normalized <= 5 ? 5 : 10;
            return nice * magnitude;
        }
        /// <summary>
        /// Uses 440 as the target when none is given.
        /// </summary>
        internal static double TimelineMaximum(CycleResult result) { return TimelineMaximum(result, 440); }
        internal static double TimelineMaximum(CycleResult result, long targetCycleMs)
        {
            // The axis never starts below 450 or the target; it then widens to cover the minimum
            // release time, the cycle or elapsed time, the jump, and each measured input offset.
            double max = Math.Max(450, targetCycleMs);
            if (result != null)
            {
                max = Math.Max(max, (double)MinimumReleaseMs(result));
                max = Math.Max(max, result.CycleMs ?? result.ElapsedMs);
                if (result.JumpCompletionMs.HasValue) max = Math.Max(max, result.JumpCompletionMs.Value);
                if (result.Inputs != null)
                {
                    foreach (SkillInput input in result.Inputs)
                    {
                        // Skips key-up events of non-charge skills and inputs flagged with a time
                        // error, so their offsets never stretch the axis.
                        if (input == null || !IsMeasuredInput(input.Skill, input.IsDown) || input.HasTimeError) continue;
                        max = Math.Max(max, input.OffsetMs);
                    }
                }
            }
            // The 4% headroom keeps the furthest marker off the edge: a 480ms maximum becomes
            // 499.2, which rounds to 500.
            return NiceMaximum(max * 1.04);
        }
        /// <summary>
        /// Passes the upper goal bound as the target so that the whole allowed window fits on the
        /// axis.
        /// </summary>
        internal static double TimelineMaximum(CycleResult result, long targetCycleMs, long toleranceMs) { return TimelineMaximum(result, TrainingGoal.UpperBound(targetCycleMs, toleranceMs)); }
        internal static string GoalDescription(ChartRecord record) { return "당시 목표 " + record.TargetCycleMs + "ms ±" + record.ToleranceMs + "ms · 허용 " + record.GoalLowerMs + "~" + record.GoalUpperMs + "ms"; }
        internal static bool IsCharge(Skill skill) { return skill == Skill.Ducking || skill == Skill.Sway; }
        /// <summary>
        /// Charge skills count on both press and release; other skills count only on press.
        /// </summary>
        internal static bool IsMeasuredInput(Skill skill, bool down) { return down || IsCharge(skill); }
        /// <summary>
        /// The sum of the stage minimums is floored at 300. With minimums of 100, 50 and 150, a
        /// separate attack key gives 300, and a shared key gives 250, which is also raised to 300.
        /// </summary>
        internal static decimal MinimumReleaseMs(CycleResult result)
        {
            // 공용키 이벤트는 매그넘 기준 하나, 별도 공격키는 더블팡까지의 구간을 합산합니다.
            return Math.Max(300m, (decimal)result.ChargeToMagnumMinMs + (result.SharedAttackInput ? 0 : result.MagnumToDoubleMinMs) + result.DoubleToReleaseMinMs);
        }
        internal static string MinimumDescription(CycleResult result)
        {
            // A shared attack input has no magnum-to-double stage, so a fixed phrase fills that
            // slot.
            if (result.SharedAttackInput) return "연계 범위 " + StageRangeText(result.ChargeToMagnumMinMs, result.ChargeToMagnumMaxMs) + " / 공용키 함께 입력 / " + StageRangeText(result.DoubleToReleaseMinMs, result.DoubleToReleaseMaxMs);
            // long.MaxValue marks an open upper limit; ranges are listed when any stage has a real
            // maximum, and otherwise only the three minimums are shown.
            if (result.ChargeToMagnumMaxMs != long.MaxValue || result.MagnumToDoubleMaxMs != long.MaxValue || result.DoubleToReleaseMaxMs != long.MaxValue)
                return "연계 범위 " + StageRangeText(result.ChargeToMagnumMinMs, result.ChargeToMagnumMaxMs) + " / " + StageRangeText(result.MagnumToDoubleMinMs, result.MagnumToDoubleMaxMs) + " / " + StageRangeText(result.DoubleToReleaseMinMs, result.DoubleToReleaseMaxMs);
            return "연계 최소 " + result.ChargeToMagnumMinMs + " / " + result.MagnumToDoubleMinMs + " / " + result.DoubleToReleaseMinMs + "ms";
        }
        internal static string StageRangeText(long minimum, long maximum) { return maximum == long.MaxValue ? minimum + "ms 이상" : minimum + "~" + maximum + "ms"; }
        internal static string InputGapDescription(long? gap, Skill? previousSkill, bool? previousDown)
        {
            // A null gap covers the first input, a resume, or an input that follows a time error.
            if (!gap.HasValue) return "직전 입력 간격 없음 · 첫 입력, 재개 또는 시각 오류 이후";
            string action = previousSkill.HasValue ? SkillName(previousSkill.Value) + (previousDown == true ? " 누름" : " 뗌") : "직전 기록 입력";
            return "직전 입력 간격 " + gap.Value + "ms · " + action + " → 이 입력\n매그넘·더블팡·점프 뗌은 간격 계산에서 제외합니다. 사이클 경계는 간격을 유지합니다.";
        }
        internal static string JumpVerdict(ChartRecord record)
        {
            // The checks run in a fixed order: unfinished attempt, goal pass, first violation from
            // Analyze, unmet jump conditions, and lastly which side of the window the jump time
            // fell on.
            if (record.Result == null || !record.Result.JumpCompletionMs.HasValue) return "판정 전 중단";
            if (record.GoalPassed) return "통과";
            IList<CycleViolation> violations = TrainingJudgement.Analyze(record.Result, record.TargetCycleMs, record.ToleranceMs);
            // 실패는 허용 범위·최소시간 위반을 기록의 고정 순서대로 첫 원인으로 표시합니다.
            if (violations.Count > 0) return "실패 · " + violations[0].Label;
            if (!record.Result.JumpConditionsMet) return "실패 · 점프까지 연계 조건 미충족";
            return record.Result.JumpCompletionMs.Value < record.GoalLowerMs ? "실패 · 허용 시간보다 빠름" : "실패 · 허용 시간 초과";
        }
        internal static string RecoveryDescription(ChartRecord record)
        {
            if (record.Result == null) return "재차지 정보 없음";
            // RestartGapMs is missing for a first attempt or a resume; the 30ms in the text is
            // fixed wording and is not compared here.
            string start = record.Result.RestartGapMs.HasValue ? "이번 시작 전 간격 " + record.Result.RestartGapMs.Value + "ms / 최소 30ms" : "이번 시작 전 간격 없음 (첫 시도 또는 재개)";
            if (record.Result.CycleMs.HasValue) return start + "\n참고: 이번 차지부터 다음 차지까지 " + record.Result.CycleMs.Value + "ms · 점프 판정은 유지";
            return start + (record.RecoveryFinalized ? "\n참고: 다음 차지 전 중단 · 점프 판정은 유지" : "\n참고: 다음 차지 미측정");
        }
        internal static string FailureDescription(ChartRecord record)
        {
            if (record == null || record.Result == null) return "";
            // Returns one violation description per line and an empty string for a null record or
            // result; the list also includes the goal-window entries that Analyze appends.
            IList<CycleViolation> violations = TrainingJudgement.Analyze(record.Result, record.TargetCycleMs, record.ToleranceMs);
            List<string> lines = new List<string>();
            foreach (CycleViolation violation in violations) lines.Add(violation.Description);
            return string.Join("\n", lines.ToArray());
        }
        internal static List<ChartRecord> RecentRecords(IList<ChartRecord> source)
        {
            // 시도 순으로 정렬해 최대 200개만 최근 시도 차트에 씁니다.
            List<ChartRecord> records = new List<ChartRecord>();
            if (source != null) foreach (ChartRecord record in source) if (record != null && record.Result != null) records.Add(record);
            records.Sort(delegate(ChartRecord left, ChartRecord right) { return left.Attempt.CompareTo(right.Attempt); });
            // Dropping from the front after sorting keeps the highest attempt numbers.
            if (records.Count > 200) records.RemoveRange(0, records.Count - 200);
            return records;
        }
        /// <summary>
        /// Any skill not named above falls back to the jump label.
        /// </summary>
        internal static string SkillName(Skill skill) { switch (skill) { case Skill.Magnum: return "매그넘 펀치"; case Skill.DoubleFang: return "더블팡"; case Skill.Ducking: return "더킹"; case Skill.Sway: return "스웨이"; default: return "점프"; } }
        /// <summary>
        /// Positive values get an explicit plus sign; zero and negative values use the invariant
        /// format unchanged.
        /// </summary>
        internal static string Signed(long value) { return (value > 0 ? "+" : "") + value.ToString(CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// Record is null for plain label areas; HitAt prefers areas that carry a record.
    /// </summary>
    sealed class ChartHit { internal RectangleF Area; internal string Text; internal ChartRecord Record; }
    abstract class ChartSurface : Control
    {
        protected static readonly Color Early = Color.FromArgb(255, 132, 151), TrainingTarget = Color.FromArgb(112, 170, 255);
        private readonly ToolTip tooltip = new ToolTip();
        private readonly List<ChartHit> hits = new List<ChartHit>();
        private string activeTip;
        private readonly Font chartFont = new Font("Malgun Gothic", 8.5f);
        /// <summary>
        /// Double buffering and ResizeRedraw reduce flicker and redraw the whole chart on resize;
        /// the font is owned here and released in Dispose.
        /// </summary>
        protected ChartSurface() { DoubleBuffered = true; ResizeRedraw = true; Dock = DockStyle.Fill; Margin = new Padding(0); BackColor = Palette.Card; ForeColor = Palette.Text; Font = chartFont; tooltip.InitialDelay = 200; tooltip.ReshowDelay = 80; tooltip.AutoPopDelay = 15000; }
        /// <summary>
        /// Clears hits and the tooltip before invalidating, so no tooltip still refers to the
        /// previous content.
        /// </summary>
        protected void RefreshContent() { hits.Clear(); activeTip = null; tooltip.SetToolTip(this, null); Invalidate(); }
        /// <summary>
        /// Subclasses call this first: it empties the hit list, which their drawing then refills
        /// through Hit.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); hits.Clear(); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; }
        protected void Hit(RectangleF area, string text, ChartRecord record = null) { hits.Add(new ChartHit { Area = area, Text = text, Record = record }); }
        protected ChartHit HitAt(Point location)
        {
            ChartHit first = null, nearest = null;
            double best = double.MaxValue;
            // Walks backward from the last added area, so first is the area drawn last among those
            // that contain the point. Among areas with a record, the one whose centre is nearest
            // the pointer wins, and ties keep the earlier candidate in this walk.
            for (int i = hits.Count - 1; i >= 0; i--)
            {
                ChartHit item = hits[i];
                if (!item.Area.Contains(location)) continue;
                if (first == null) first = item;
                if (item.Record == null) continue;
                double dx = location.X - item.Area.Left - item.Area.Width / 2, dy = location.Y - item.Area.Top - item.Area.Height / 2, score = dx * dx + dy * dy;
                if (score < best) { best = score; nearest = item; }
            }
            return nearest ?? first;
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            ChartHit hit = HitAt(e.Location);
            string text = hit == null ? null : hit.Text;
            // SetToolTip is called only when the text changes, which avoids resetting the tooltip
            // on every mouse move.
            if (activeTip != text) { activeTip = text; tooltip.SetToolTip(this, text); }
            Cursor = hit != null && hit.Record != null ? Cursors.Hand : Cursors.Default;
        }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); activeTip = null; tooltip.SetToolTip(this, null); Cursor = Cursors.Default; }
        /// <summary>
        /// The tooltip is disposed before the base control, and the font after it.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) tooltip.Dispose(); base.Dispose(disposing); if (disposing) chartFont.Dispose(); }
        protected void TextAt(Graphics g, string text, RectangleF area, Color color, StringAlignment alignment)
        {
            // Empty or negative areas are skipped; otherwise text is centred vertically, kept on
            // one line and cut with an ellipsis.
            if (area.Width <= 0 || area.Height <= 0) return;
            using (Brush brush = new SolidBrush(color)) using (StringFormat format = new StringFormat())
            {
                format.Alignment = alignment; format.LineAlignment = StringAlignment.Center; format.Trimming = StringTrimming.EllipsisCharacter; format.FormatFlags = StringFormatFlags.NoWrap;
                g.DrawString(text, Font, brush, area, format);
            }
        }
        /// <summary>
        /// Sizes are clamped so that a very small control still gets a positive text area.
        /// </summary>
        protected void Empty(Graphics g, string message) { TextAt(g, message, new RectangleF(12, 20, Math.Max(1, Width - 24), Math.Max(30, Height - 40)), Palette.Muted, StringAlignment.Center); }
        /// <summary>
        /// Places a gap label beside an input marker without overlapping earlier labels, and
        /// returns false when the row is under 16 pixels high or no position fits.
        /// </summary>
        protected bool InputLabel(Graphics g, RectangleF plot, float x, float rowTop, float rowHeight, bool down, long? gap, long cumulative, Color color, string tip, List<RectangleF> occupied, bool includeCumulative)
        {
            if (rowHeight < 16) return false;
            string gapText = gap.HasValue ? "Δ" + gap.Value + "ms" : "Δ—", full = gapText + " · @" + cumulative + "ms";
            // With includeCumulative set, the full text is tried first and the shorter gap-only
            // text is the fallback.
            string[] variants = includeCumulative ? new[] { full, gapText } : new[] { gapText };
            float textHeight = Math.Min(rowHeight, Math.Max(16, Font.Height));
            // 시간은 부호가 생긴 아래 행의 눈금·마커와 겹치지 않게 연결선 바깥 행에 둡니다.
            float topY = rowTop, bottomY = rowTop + rowHeight - textHeight;
            // Press labels try the top of the row first, and release labels try the bottom first.
            float[] ys = down ? new[] { topY, bottomY } : new[] { bottomY, topY };
            foreach (string text in variants)
            {
                float width = g.MeasureString(text, Font).Width + 5;
                // Variants wider than the plot are skipped.
                if (width > plot.Width) continue;
                // 줄 폭만큼 행 안에서 우엔→좌엔→중앙 순으로 충돌 없는 자리를 고릅니다.
                float[] xs = new[] { x + 6, x - width - 6, Math.Max(plot.Left, Math.Min(plot.Right - width, x - width / 2)) };
                foreach (float y in ys) foreach (float candidateX in xs)
                {
                    if (candidateX < plot.Left || candidateX + width > plot.Right) continue;
                    RectangleF area = new RectangleF(candidateX, y, width, textHeight), guarded = area;
                    // The 2-pixel horizontal guard stops neighbouring labels from touching even
                    // when their rectangles only meet at an edge.
                    guarded.Inflate(2, 0);
                    bool collision = false; foreach (RectangleF used in occupied) if (guarded.IntersectsWith(used)) { collision = true; break; }
                    if (collision) continue;
                    using (Brush back = new SolidBrush(Color.FromArgb(220, Palette.Card))) g.FillRectangle(back, area);
                    TextAt(g, text, area, color, StringAlignment.Center);
                    // The placed area is added to occupied so later labels avoid it, and it is
                    // registered as a hit with no record.
                    occupied.Add(area); Hit(area, tip, null); return true;
                }
            }
            return false;
        }
        protected static float Map(double value, double minimum, double maximum, float start, float size)
        {
            // A zero or inverted range maps to the middle; other values are clamped into the
            // range, so 150 on a range of 0 to 100 lands at start + size.
            if (maximum <= minimum) return start + size / 2;
            double amount = (value - minimum) / (maximum - minimum); amount = Math.Max(0, Math.Min(1, amount));
            return start + (float)(amount * size);
        }
        /// <summary>
        /// Draws a square rotated 45° around (x, y) with its corners radius away from the centre,
        /// either filled or outlined.
        /// </summary>
        protected static void Diamond(Graphics g, float x, float y, float radius, Color color, bool fill)
        {
            PointF[] points = { new PointF(x, y - radius), new PointF(x + radius, y), new PointF(x, y + radius), new PointF(x - radius, y) };
            if (fill) using (Brush brush = new SolidBrush(color)) g.FillPolygon(brush, points);
            else using (Pen pen = new Pen(color, 1.2f)) g.DrawPolygon(pen, points);
        }
    }
}
