/*
 * Draws two charts over recorded training cycles and defines the per-cycle and per-input records
 * they read. IntervalChart lays one cycle's measured gaps on a single shared millisecond axis,
 * with minimum and maximum markers per row. TrendChart plots jump completion times across recent
 * attempts, over each attempt's own goal band and target line. Both charts paint through the
 * inherited TextAt, Map and Hit helpers. A record passed to Hit during painting is what
 * TrendChart's click handler reads back through HitAt to raise RecordPicked. LiveTimelineCycle and
 * LiveTimelineEvent carry the live cycle outcome and each captured key event.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MagPang {
internal sealed class IntervalChart : ChartSurface {
  /// <summary>
  /// Assigning Record repaints at once through RefreshContent, so callers never need to invalidate
  /// the chart themselves.
  /// </summary>
  private ChartRecord record;
  public ChartRecord Record { get { return record; } set { record = value; RefreshContent(); } }
  protected override void OnPaint(PaintEventArgs e) {
    base.OnPaint(e);
    Graphics g = e.Graphics;
    // A record without a Result shows the prompt text instead of an empty axis.
    if (record == null || record.Result == null) { Empty(g, "점프를 누르면 구간별 실측과 기준을 비교합니다."); return; }
    if (Width < 300 || Height < 120) { Empty(g, "창을 넓혀 구간 비교를 확인하세요."); return; }
    CycleResult result = record.Result;
    TrainingFeedback f = TrainingFeedback.Analyze(result);
    System.Collections.Generic.List<TrainingInterval> all = new System.Collections.Generic.List<TrainingInterval>();
    // The pre-start gap row is always placed first, ahead of the feedback intervals, with a fixed
    // 30ms minimum. The release-to-jump row is appended last with target 0, so it is never judged
    // against a minimum.
    if (result.RestartGapMs.HasValue) all.Add(new TrainingInterval { Name = "이전 점프 → 차지", ActualMs = result.RestartGapMs.Value, TargetMs = 30 });
    all.AddRange(f.Intervals);
    if (result.ReleaseToJumpMs.HasValue) all.Add(new TrainingInterval { Name = "해제 → 점프 (참고)", ActualMs = result.ReleaseToJumpMs.Value, TargetMs = 0 });
    TextAt(g, "공통 눈금(ms) · 실측 ━ / 최소·최대 │ · 해제→점프는 참고 간격", new RectangleF(10, 0, Width - 20, 23), Palette.Muted, StringAlignment.Near);
    // The label column is capped at 183px or 30% of the width, and the value column at 160px or
    // 27%. The plot takes what is left, minus 24px padding, but never less than 30. For example,
    // width 600 gives label 180, value 160 and plot 236.
    float label = Math.Min(183, Width * 0.30f);
    float value = Math.Min(160, Width * 0.27f);
    float plotWidth = Math.Max(30, Width - label - value - 24);
    int n = all.Count;
    // Rows share the height left after the 42px header and the 48px footer, clamped to 13–46px.
    // For example, height 300 with 4 rows gives (300-90)/4 = 52.5, which is clamped to 46.
    float top = 42, row = n == 0 ? 25 : Math.Min(46, Math.Max(13, (Height - top - 48) / n));
    double max = 0;
    foreach (TrainingInterval item in all) {
      // Shared-input rows contribute only their actual value to the scale, because their limits
      // are never drawn. A maximum of long.MaxValue means unbounded and is also ignored.
      max = Math.Max(max, Math.Max(item.ActualMs, item.SharedInput ? 0 : item.TargetMs));
      if (item.MaximumMs != long.MaxValue && !item.SharedInput) max = Math.Max(max, item.MaximumMs);
    }
    // Adds 10% headroom, uses a floor of 50, and rounds up to a multiple of 50. For example, a
    // largest value of 183 becomes 201.3, which rounds up to 250.
    double axisMax = Math.Ceiling(Math.Max(50, max * 1.1) / 50.0) * 50.0;
    using (Pen guide = new Pen(Palette.Line)) {
      guide.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
      for (int step = 0; step <= 5; step++) {
        // Six ticks at fifths of the axis; every row uses this same scale, so bar lengths compare
        // directly.
        float x = label + plotWidth * step / 5f;
        TextAt(g, (axisMax * step / 5.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture), new RectangleF(x - 28, 23, 56, 18), Palette.Muted, StringAlignment.Center);
        if (n > 0) g.DrawLine(guide, x, top, x, top + n * row);
      }
      if (n == 0) TextAt(g, "아직 비교할 구간 측정값이 없습니다.", new RectangleF(12, top, Width - 24, Height - top - 48), Palette.Muted, StringAlignment.Center);
      for (int i = 0; i < n; i++) {
        TrainingInterval item = all[i];
        // ax is mapped from origin 0 because it is used as a bar width. tx is mapped from label
        // because it is an absolute x position for the marker.
        float y = top + i * row, ax = Map(item.ActualMs, 0, axisMax, 0, plotWidth),
          tx = Map(item.TargetMs, 0, axisMax, label, plotWidth);
        // These two rows are recognised only by their display names, so the strings here must
        // match the ones used when the rows were added.
        bool reference = item.Name == "해제 → 점프 (참고)", prestart = item.Name == "이전 점프 → 차지"; long delta = item.DeltaMs;
        // Reference rows are always grey; other rows are accent when within range and Early
        // otherwise.
        Color barColor = reference ? Palette.Muted : item.IsWithinRange ? Palette.Accent : Early;
        TextAt(g, item.Name, new RectangleF(10, y, label - 18, row), Palette.Text, StringAlignment.Near);
        float center = y + row / 2;
        using (Brush track = new SolidBrush(Palette.Inset), progress = new SolidBrush(barColor))
        using (Pen pen = new Pen(Palette.Text, 2f)) {
          g.FillRectangle(track, label, center - 4, plotWidth, 8);
          if (ax > 0) g.FillRectangle(progress, label, center - 4, ax, 8);
          // Reference and shared-input rows get no limit markers. Bounded rows get a second marker
          // at the maximum.
          if (!reference && !item.SharedInput) g.DrawLine(pen, tx, center - 7, tx, center + 7);
          if (!reference && !item.SharedInput && item.MaximumMs != long.MaxValue) {
            float mx = Map(item.MaximumMs, 0, axisMax, label, plotWidth);
            g.DrawLine(pen, mx, center - 7, mx, center + 7);
          }
        }
        bool bounded = item.MaximumMs != long.MaxValue;
        // Bounded rows report a range verdict from the sign of RangeDeltaMs (negative is early,
        // positive is late). Unbounded rows report the signed difference from the minimum.
        TextAt(g, item.ActualMs + "ms  (" + (reference ? "참고" : item.SharedInput ? "공용키 통과" : bounded ? (item.IsWithinRange ? "범위 충족" : item.RangeDeltaMs < 0 ? "빠름" : "늦음") : ChartMath.Signed(delta)) + ")", new RectangleF(label + plotWidth + 7, y, value, row), barColor, StringAlignment.Near);
        // Each explanation starts with "ms" because it is appended directly after the actual value
        // in the tooltip.
        string explanation = reference ? "ms · 최소/최대 시간 기준 없음 · 해제 뒤 점프 순서만 판정"
          : item.SharedInput ? "ms · 공용키 함께 입력으로 2단계 충족 · 시간 범위 검사 제외"
          : "ms / 허용 " + ChartMath.StageRangeText(item.TargetMs, item.MaximumMs) + " / " + (item.RangeDeltaMs < 0 ? (-(decimal)item.RangeDeltaMs) + "ms 빠름 · 조건 미충족" : item.RangeDeltaMs > 0 ? item.RangeDeltaMs + "ms 늦음 · 조건 미충족" : "범위 충족 · 최소 대비 " + ChartMath.Signed(delta) + "ms");
        Hit(new RectangleF(8, y, Width - 16, row), item.Name + "\n실측 " + item.ActualMs + explanation + (prestart ? "\n이번 차지 시작 전 간격입니다. 위반은 이번 시도에만 기록하며, 이번 완료시간이나 3단계 지연 합계에 더하지 않습니다." : "") + (reference ? "\n이 참고 대기시간은 3단계 지연 합계에서 제외합니다." : "") + "\n모든 행은 0~" + axisMax.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "ms의 공통 눈금을 사용합니다.", null);
      }
      // The charge hold is a separate 300ms check that overlaps the intervals, so it is shown as a
      // footer line rather than as a bar.
      string hold = result.ChargeHoldMs.HasValue ? "차지 유지 " + result.ChargeHoldMs.Value + "ms / 최소 300ms · " + (result.ChargeHoldMs.Value >= 300 ? "충족" : "부족") : "차지 유지 시간 미완료";
      // The warning colour is used only when a hold was measured and fell short; an unfinished
      // hold stays muted.
      TextAt(g, hold + " (다른 구간과 겹치는 충족 조건)", new RectangleF(10, Height - 47, Width - 20, 23), result.ChargeHoldMs.HasValue && result.ChargeHoldMs.Value < 300 ? Early : Palette.Muted, StringAlignment.Near);
      TextAt(g, f.JumpNote, new RectangleF(10, Height - 24, Width - 20, 23), Palette.Muted, StringAlignment.Near);
      // The footer tooltip covers the bottom 47px, which is the two text lines drawn just above.
      Hit(new RectangleF(8, Height - 47, Width - 16, 47), hold + "\n" + f.JumpNote + "\n누락된 구간은 0ms로 만들지 않으며, 실측된 구간만 표시합니다.", null);
    }
  }
}

internal sealed class TrendChart : ChartSurface {
  private System.Collections.Generic.IList<ChartRecord> records = new System.Collections.Generic.List<ChartRecord>();
  private ChartRecord selectedRecord;
  /// <summary>
  /// The setter stores the list already trimmed by RecentRecords and then repaints.
  /// </summary>
  public System.Collections.Generic.IList<ChartRecord> Records { get { return records; } set { records = ChartMath.RecentRecords(value); RefreshContent(); } }
  public ChartRecord SelectedRecord { get { return selectedRecord; } set { selectedRecord = value; RefreshContent(); } }
  public event Action<ChartRecord> RecordPicked;
  protected override void OnMouseClick(MouseEventArgs e) {
    base.OnMouseClick(e);
    if (e.Button != MouseButtons.Left) return;
    // The handler is copied to a local first, so an unsubscribe between the null check and the
    // call cannot cause a null invocation.
    ChartHit hit = HitAt(e.Location); Action<ChartRecord> handler = RecordPicked;
    if (hit != null && hit.Record != null && handler != null) handler(hit.Record);
  }
  protected override void OnPaint(PaintEventArgs e) {
    base.OnPaint(e);
    Graphics g = e.Graphics;
    var recent = ChartMath.RecentRecords(records);
    var displayed = new System.Collections.Generic.List<ChartRecord>();
    // recent may include cycles with no jump completion. Those still get bands and targets, but
    // only displayed gets points.
    foreach (ChartRecord item in recent) if (item.Result.JumpCompletionMs.HasValue) displayed.Add(item);
    // The empty check uses recent rather than displayed, so goals still draw when no cycle has
    // completed.
    if (recent.Count == 0) { Empty(g, "차지 후 점프를 누르면 점프 완료 시간의 추이가 표시됩니다."); return; }
    if (Width < 240 || Height < 130) { Empty(g, "창을 넓혀 주기 추이를 확인하세요."); return; }
    RectangleF plot = new RectangleF(65, 31, Math.Max(1, Width - 86), Math.Max(30, Height - 76));
    // Seeding the range with MinimumCycleMs keeps the minimum-cycle line drawn in DrawAxes inside
    // the plot.
    double min = TrainingOptions.MinimumCycleMs, max = TrainingOptions.MinimumCycleMs;
    foreach (ChartRecord item in displayed) { min = Math.Min(min, item.Result.JumpCompletionMs.Value); max = Math.Max(max, item.Result.JumpCompletionMs.Value); }
    foreach (ChartRecord item in recent) { min = Math.Min(min, item.GoalLowerMs); max = Math.Max(max, item.GoalUpperMs); }
    // The padding is at least 25ms or 13% of the span, and the lower bound never goes below 0. For
    // example, a range of 400–600 pads by 26 to become 374–626.
    double pad = Math.Max(25, (max - min) * .13); min = Math.Max(0, min - pad); max += pad;
    // The x axis runs from the first to the last attempt number in recent, so spacing follows
    // attempt numbers, not list positions.
    int first = recent[0].Attempt, last = recent[recent.Count - 1].Attempt;
    TextAt(g, "점프 완료 시간 · ● 통과  ◆ 실패 · 허용하한 440ms", new RectangleF(10, 1, Width * .64f, 25), Palette.Muted, StringAlignment.Near);
    TextAt(g, "┐ 목표 / 색 띠: 허용 범위", new RectangleF(Width * .66f, 1, Width * .34f - 10, 25), TrainingTarget, StringAlignment.Far);
    // Drawing order is layering: bands, then grid, then targets, with lines and points painted
    // last on top.
    DrawTrainingBands(g, plot, min, max, first, last, recent);
    DrawAxes(g, plot, min, max, first, last);
    DrawTrainingTargets(g, plot, min, max, first, last, recent);
    ChartRecord previous = null; PointF previousPoint = PointF.Empty;
    using (Pen line = new Pen(Color.FromArgb(93, Palette.Accent), 1.3f)) {
      foreach (ChartRecord item in recent) {
        // The connecting line breaks at any incomplete cycle and at any skipped attempt number.
        if (!item.Result.JumpCompletionMs.HasValue) { previous = null; continue; }
        PointF p = Point(item, plot, min, max, first, last);
        if (previous != null && item.Attempt == previous.Attempt + 1) g.DrawLine(line, previousPoint, p);
        previous = item; previousPoint = p;
      }
    }
    foreach (ChartRecord item in displayed) {
      PointF p = Point(item, plot, min, max, first, last);
      if (item.GoalPassed) using (Brush fill = new SolidBrush(Palette.Accent)) g.FillEllipse(fill, p.X - 3.5f, p.Y - 3.5f, 7, 7);
      else Diamond(g, p.X, p.Y, 4.3f, Palette.Warning, true);
      // A record also counts as selected when it wraps the same Result object as the selection,
      // even if it is a different ChartRecord instance.
      bool selected = object.ReferenceEquals(item, selectedRecord) || selectedRecord != null && object.ReferenceEquals(item.Result, selectedRecord.Result);
      if (selected) using (Pen pen = new Pen(Palette.Text, 1.5f)) g.DrawEllipse(pen, p.X - 7, p.Y - 7, 14, 14);
      // Passing item to Hit makes this point clickable; OnMouseClick raises RecordPicked with it.
      Hit(new RectangleF(p.X - 6, p.Y - 8, 12, 16), item + "\n" + ChartMath.GoalDescription(item) + "\n" + ChartMath.JumpVerdict(item) + "\n" + ChartMath.FailureDescription(item) + "\n" + ChartMath.RecoveryDescription(item) + "\n클릭하면 입력 타임라인·구간 비교·피드백에 이 기록을 고정합니다.", item);
    }
    string note = displayed.Count == 0 ? "점프 완료 기록 없음 · 목표와 허용 범위만 표시하며 중단을 0ms로 만들지 않습니다." : "최근 " + recent.Count + "개 중 점프 완료 " + displayed.Count + "개 · 다음 차지 주기는 점의 도움말로 확인";
    TextAt(g, note, new RectangleF(10, Height - 22, Width - 20, 21), Palette.Muted, StringAlignment.Near);
  }
  /// <summary>
  /// Each attempt's band spans from the midpoint with its previous neighbour to the midpoint with
  /// its next. The first and last bands extend to the plot edges. For example, with attempts 3, 4
  /// and 6, attempt 4's band runs from 3.5 to 5.
  /// </summary>
  private void DrawTrainingBands(Graphics g, RectangleF plot, double low, double high, int first, int last, System.Collections.Generic.IList<ChartRecord> recent) {
    using (Brush band = new SolidBrush(Color.FromArgb(28, TrainingTarget)))
      for (int i = 0; i < recent.Count; i++) {
        ChartRecord item = recent[i];
        float x = Map(item.Attempt, first, last, plot.Left, plot.Width), left = i == 0 ? plot.Left : (x + Map(recent[i - 1].Attempt, first, last, plot.Left, plot.Width)) / 2, right = i == recent.Count - 1 ? plot.Right : (x + Map(recent[i + 1].Attempt, first, last, plot.Left, plot.Width)) / 2;
        float y = plot.Bottom - Map(item.GoalUpperMs, low, high, 0, plot.Height), bottom = plot.Bottom - Map(item.GoalLowerMs, low, high, 0, plot.Height);
        // The band is filled only when the upper goal sits above the lower goal on screen, meaning
        // a positive height.
        if (bottom > y) g.FillRectangle(band, left, y, Math.Max(0, right - left), bottom - y);
        Hit(new RectangleF(left, y, Math.Max(3, right - left), Math.Max(3, bottom - y)), "시도 #" + item.Attempt + " · " + ChartMath.GoalDescription(item) + "\n점프 완료 시간과 점프까지의 연계 조건으로 통과를 판정합니다.", null);
      }
  }
  private void DrawTrainingTargets(Graphics g, RectangleF plot, double low, double high, int first, int last, System.Collections.Generic.IList<ChartRecord> recent) {
        using (Pen targetPen = new Pen(TrainingTarget, 1.6f), tolerancePen = new Pen(Color.FromArgb(150, TrainingTarget), 1)) {
          targetPen.DashStyle = System.Drawing.Drawing2D.DashStyle.DashDot; tolerancePen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
          for (int i = 0; i < recent.Count; i++) {
            ChartRecord item = recent[i]; long target = item.TargetCycleMs;
            float center = Map(item.Attempt, first, last, plot.Left, plot.Width), left = i == 0 ? plot.Left : (center + Map(recent[i - 1].Attempt, first, last, plot.Left, plot.Width)) / 2, right = i == recent.Count - 1 ? plot.Right : (center + Map(recent[i + 1].Attempt, first, last, plot.Left, plot.Width)) / 2;
            float ty = plot.Bottom - Map(target, low, high, 0, plot.Height);
            // A target equal to the minimum cycle is skipped because DrawAxes already draws that
            // line.
            if (target != TrainingOptions.MinimumCycleMs) {
            g.DrawLine(targetPen, left, ty, right, ty);
            Hit(new RectangleF(left, ty - 5, Math.Max(3, right - left), 10), "시도 #" + item.Attempt + " · " + ChartMath.GoalDescription(item) + "\n목표와 오차를 바꾸어도 이 기록의 기준은 유지됩니다.", null);
            }
            float lower = plot.Bottom - Map(item.GoalLowerMs, low, high, 0, plot.Height), upper = plot.Bottom - Map(item.GoalUpperMs, low, high, 0, plot.Height);
            // Tolerance lines are omitted where they would coincide with the target or the
            // minimum-cycle line.
            if (item.GoalLowerMs != target && item.GoalLowerMs != TrainingOptions.MinimumCycleMs) g.DrawLine(tolerancePen, left, lower, right, lower);
            if (item.GoalUpperMs != target && item.GoalUpperMs != TrainingOptions.MinimumCycleMs) g.DrawLine(tolerancePen, left, upper, right, upper);
            // When the target changes between consecutive records, a vertical joint at the segment
            // boundary turns the targets into a step line.
            if (i > 0) {
              long oldTarget = recent[i - 1].TargetCycleMs;
              if (oldTarget != target) {
                float oldY = plot.Bottom - Map(oldTarget, low, high, 0, plot.Height);
                g.DrawLine(targetPen, left, oldY, left, ty);
              }
            }
          }
        }
  }
  /// <summary>
  /// The caller must ensure JumpCompletionMs has a value; both call sites check this first.
  /// </summary>
  private static PointF Point(ChartRecord item, RectangleF plot, double low, double high, int first, int last) { return new PointF(Map(item.Attempt, first, last, plot.Left, plot.Width), plot.Bottom - Map(item.Result.JumpCompletionMs.Value, low, high, 0, plot.Height)); }
  private void DrawAxes(Graphics g, RectangleF plot, double low, double high, int first, int last) {
    using (Pen grid = new Pen(Palette.Line), goal = new Pen(Palette.Warning, 1.2f)) {
      goal.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
      for (int i = 0; i <= 4; i++) {
        // Five gridlines and labels at quarters of the padded range, bottom to top.
        double value = low + (high - low) * i / 4; float y = plot.Bottom - plot.Height * i / 4;
        g.DrawLine(grid, plot.Left, y, plot.Right, y);
        TextAt(g, value.ToString("0", System.Globalization.CultureInfo.InvariantCulture), new RectangleF(1, y - 9, plot.Left - 8, 18), Palette.Muted, StringAlignment.Far);
      }
      float gy = plot.Bottom - Map(TrainingOptions.MinimumCycleMs, low, high, 0, plot.Height); g.DrawLine(goal, plot.Left, gy, plot.Right, gy);
      Hit(new RectangleF(plot.Left, gy - 4, plot.Width, 8), "훈련 통과의 절대 허용하한 440ms\n각 기록의 실제 하한은 max(440, 목표-오차)입니다. 3단계 연계·차지 유지·입력 순서와 이번 시작 전 간격도 함께 충족해야 합니다.", null);
      // Shows at most five attempt labels, and only one when first equals last.
      int intervals = Math.Min(4, Math.Max(0, last - first));
      for (int i = 0; i <= intervals; i++) {
        // Positions are rounded attempt numbers, using Math.Round's default round-half-to-even.
        // For example, attempts 1–10 are labelled #1, #3, #5, #8 and #10, because 4.5 rounds to 4.
        int x = intervals == 0 ? first : first + (int)Math.Round((double)(last - first) * i / intervals); float px = Map(x, first, last, plot.Left, plot.Width);
        TextAt(g, "#" + x, new RectangleF(px - 34, plot.Bottom + 2, 68, 18), Palette.Muted, StringAlignment.Center);
      }
      TextAt(g, "ms", new RectangleF(8, plot.Top - 21, 45, 20), Palette.Muted, StringAlignment.Far);
    }
  }
}

public sealed class LiveTimelineCycle {
  /// <summary>
  /// A single shared empty read-only list serves every cycle that has no failures.
  /// </summary>
  private static readonly System.Collections.Generic.IList<CycleViolation> NoFailures = new System.Collections.Generic.List<CycleViolation>().AsReadOnly();
  public long AttemptId { get; internal set; } public long StartedAt { get; internal set; } public int Attempt { get; internal set; }
  public Skill ChargeSkill { get; internal set; } public bool SharedAttackKey { get; internal set; } public bool SharedAttackInput { get; internal set; }
  public long StartMs { get; internal set; } public long? EndMs { get; internal set; } public long? JumpCompletionMs { get; internal set; }
  public LiveTimelineCycleState State { get; internal set; } public long TargetCycleMs { get; internal set; } public long ToleranceMs { get; internal set; } public long? RestartGapMs { get; internal set; }
  public long ChargeToMagnumMinMs { get; internal set; } public long ChargeToMagnumMaxMs { get; internal set; }
  public long MagnumToDoubleMinMs { get; internal set; } public long MagnumToDoubleMaxMs { get; internal set; }
  public long DoubleToReleaseMinMs { get; internal set; } public long DoubleToReleaseMaxMs { get; internal set; }
  /// <summary>
  /// Maximum limits default to long.MaxValue, the same "unbounded" sentinel the interval chart
  /// checks.
  /// </summary>
  public LiveTimelineCycle() { ChargeToMagnumMaxMs = MagnumToDoubleMaxMs = DoubleToReleaseMaxMs = long.MaxValue; }
  private System.Collections.Generic.IList<CycleViolation> failureTags = NoFailures;
  public System.Collections.Generic.IList<CycleViolation> FailureTags { get { return failureTags; } }
  public string PrimaryTag { get; private set; } public string FailureDetails { get; private set; } public string Reason { get; internal set; }
  /// <summary>
  /// The incoming failures are copied into a new read-only list, so later changes to the caller's
  /// list do not alter this cycle. Null or empty input maps to NoFailures, leaving PrimaryTag null
  /// and FailureDetails an empty string.
  /// </summary>
  internal void CaptureFailures(System.Collections.Generic.IList<CycleViolation> failures) {
    failureTags = failures == null || failures.Count == 0 ? NoFailures : new System.Collections.Generic.List<CycleViolation>(failures).AsReadOnly();
    PrimaryTag = failureTags.Count == 0 ? null : failureTags[0].Label;
    System.Collections.Generic.List<string> details = new System.Collections.Generic.List<string>();
    foreach (CycleViolation item in failureTags) details.Add(item.Description);
    FailureDetails = string.Join("\n", details.ToArray());
  }
  /// <summary>
  /// Only Success counts as a pass, while both Success and Failure count as completed. Any other
  /// state is treated as still in progress.
  /// </summary>
  public bool GoalPassed { get { return State == LiveTimelineCycleState.Success; } }
  public bool IsCompleted { get { return State == LiveTimelineCycleState.Success || State == LiveTimelineCycleState.Failure; } }
}

/// <summary>
/// An immutable snapshot of one key transition. It records the held-key mask and the measuring flag
/// after the event, plus the gap, skill and direction of the previous input, which are null when
/// there was none.
/// </summary>
public struct LiveTimelineEvent {
  public LiveTimelineEventKind Kind { get; private set; }
  public Skill Skill { get; private set; }
  public bool IsDown { get; private set; }
  public long OffsetMs { get; private set; }
  public long AbsoluteTick { get; private set; }
  public string KeyLabel { get; private set; }
  public int HeldMaskAfter { get; private set; }
  public bool IsMeasuringAfter { get; private set; }
  public long? PreviousInputGapMs { get; private set; }
  public Skill? PreviousInputSkill { get; private set; }
  public bool? PreviousInputIsDown { get; private set; }
  /// <summary>
  /// Chaining to this() initialises the struct before its auto-properties are assigned, as older C#
  /// versions require.
  /// </summary>
  internal LiveTimelineEvent(LiveTimelineEventKind kind, Skill skill, bool down, long offset, long tick, string keyLabel, int heldMask, bool measuring, long? gap, Skill? previousSkill, bool? previousDown) : this() { Kind = kind; Skill = skill; IsDown = down; OffsetMs = offset; AbsoluteTick = tick; KeyLabel = keyLabel; HeldMaskAfter = heldMask; IsMeasuringAfter = measuring; PreviousInputGapMs = gap; PreviousInputSkill = previousSkill; PreviousInputIsDown = previousDown; }
}
}
