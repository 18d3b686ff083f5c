/*
 * Turns a CycleResult into pass or fail reasons and per-stage timing feedback, and rebuilds 64-bit
 * times from 32-bit hook ticks. TrainingJudgement.Analyze copies the result's own violations, then
 * appends an order or abort entry and a goal-window entry, in that order; JumpVerdict relies on
 * this order when it shows only the first entry. TrainingFeedback.Analyze builds TrainingInterval
 * entries for the measured stages and totals their lateness and earliness. HookClock works on its
 * own, from a tick and the current uptime.
 */
using System;
using System.Collections.Generic;

namespace MagPang
{
    // 허용 범위·최소시간 위반의 표시 순서를 한곳에서 고정합니다.
    public sealed class TrainingInterval
    {
        /// <summary>
        /// TargetMs is the stage minimum and MaximumMs is its upper limit, which is long.MaxValue
        /// when open; a shared input always counts as within range.
        /// </summary>
        public string Name;
        public long ActualMs;
        public long TargetMs;
        public long MaximumMs = long.MaxValue;
        public bool SharedInput;
        public long DeltaMs { get { return ActualMs - TargetMs; } }
        public bool IsWithinRange { get { return SharedInput || (ActualMs >= TargetMs && ActualMs <= MaximumMs); } }
        /// <summary>
        /// Gives the signed distance outside the window: with a target of 100 and a maximum of 150,
        /// 80 gives -20 and 170 gives +20, while anything in between, or any shared input, gives 0.
        /// </summary>
        public long RangeDeltaMs
        {
            get
            {
                if (SharedInput || IsWithinRange) return 0;
                return ActualMs < TargetMs ? ActualMs - TargetMs : ActualMs - MaximumMs;
            }
        }
    }

    public static class TrainingJudgement
    {
        public static IList<CycleViolation> Analyze(CycleResult result, long target, long tolerance)
        {
            if (result == null) throw new ArgumentNullException("result");
            long lower = TrainingGoal.LowerBound(target, tolerance), upper = TrainingGoal.UpperBound(target, tolerance);
            // The result's violations are copied, so appending never changes result.Violations.
            List<CycleViolation> found = result.Violations == null ? new List<CycleViolation>() : new List<CycleViolation>(result.Violations);
            // The order or abort entry is added only when the result reports no violations of its
            // own and the jump is missing or its conditions are unmet; Errors, when present,
            // become its message.
            if (found.Count == 0 && (!result.JumpCompletionMs.HasValue || !result.JumpConditionsMet))
            {
                string actual = result.JumpCompletionMs.HasValue ? "연계 미충족" : "판정 전 중단";
                string message = result.Errors != null && result.Errors.Count > 0 ? string.Join(" / ", result.Errors.ToArray()) : result.JumpCompletionMs.HasValue ? "점프까지 연계 조건을 충족하지 못했습니다." : "차지 해제 후 점프 누름까지 완료되지 않았습니다.";
                found.Add(new CycleViolation(result.JumpCompletionMs.HasValue ? CycleViolationKind.Sequence : CycleViolationKind.Abort, "입력 순서", actual, null, null, null, null, message));
            }
            if (result.JumpCompletionMs.HasValue)
            {
                long actual = result.JumpCompletionMs.Value;
                // With bounds of 390 and 490, a jump at 380 gives a delta of -10 and a text saying
                // it is 10ms short, while a jump at 500 gives +10.
                if (actual < lower)
                    found.Add(new CycleViolation(CycleViolationKind.GoalTooEarly, "전체 목표", "목표보다 빠름", actual, lower, upper, actual - lower, "목표보다 빠름 · 차지 → 점프: " + actual + "ms / 허용 " + lower + "~" + upper + "ms (" + (lower - actual) + "ms 부족)"));
                else if (actual > upper)
                    found.Add(new CycleViolation(CycleViolationKind.GoalTooLate, "전체 목표", "목표 초과", actual, lower, upper, actual - upper, "목표 초과 · 차지 → 점프: " + actual + "ms / 허용 " + lower + "~" + upper + "ms (" + (actual - upper) + "ms 초과)"));
            }
            return found.AsReadOnly();
        }
    }

    public sealed class TrainingFeedback
    {
        public readonly List<TrainingInterval> Intervals = new List<TrainingInterval>();
        public TrainingInterval Slowest;
        public long? TotalDeltaMs;
        public long PositiveDelayMs;
        public long EarlyMs;
        public string JumpNote;

        public static TrainingFeedback Analyze(CycleResult result)
        {
            if (result == null) throw new ArgumentNullException("result", "분석할 사이클 기록이 필요합니다.");
            TrainingFeedback f = new TrainingFeedback();
            // Compares the whole jump time with TrainingOptions.MinimumCycleMs, and stays null
            // when no jump completed.
            f.TotalDeltaMs = result.JumpCompletionMs.HasValue ? result.JumpCompletionMs.Value - TrainingOptions.MinimumCycleMs : (long?)null;
            // Buffer/Super 최대 한계를 사람의 판단시간에 쓰지 않도록 분리해 표시합니다.
            f.AddInterval("차지 → 매그넘", result.ToMagnumMs, result.ChargeToMagnumMinMs, result.ChargeToMagnumMaxMs);
            f.AddInterval("매그넘 → 더블팡", result.MagnumToDoubleMs, result.MagnumToDoubleMinMs, result.MagnumToDoubleMaxMs, result.SharedAttackInput);
            f.AddInterval("더블팡 → 차지 해제", result.DoubleToReleaseMs, result.DoubleToReleaseMinMs, result.DoubleToReleaseMaxMs);
            if (result.ReleaseToJumpMs.HasValue)
                f.JumpNote = "해제→점프 " + result.ReleaseToJumpMs.Value + "ms (기준 없는 참고 대기, 개별 구간 지연 합산에서 제외)";
            else
                f.JumpNote = "해제→점프 측정값 없음";
            return f;
        }

        private void AddInterval(string name, long? actual, long target, long maximum, bool sharedInput = false)
        {
            // Unmeasured stages are left out of Intervals entirely.
            if (!actual.HasValue) return;
            TrainingInterval item = new TrainingInterval { Name = name, ActualMs = actual.Value, TargetMs = target, MaximumMs = maximum, SharedInput = sharedInput };
            Intervals.Add(item);
            // Shared-input stages appear in Intervals but add to neither total; because the
            // comparison is strict, Slowest keeps the first of several equal delays.
            if (!sharedInput && item.DeltaMs > 0)
            {
                PositiveDelayMs = AddNonNegativeSaturated(PositiveDelayMs, item.DeltaMs);
                if (Slowest == null || item.DeltaMs > Slowest.DeltaMs) Slowest = item;
            }
            else if (!sharedInput && item.DeltaMs < 0)
            {
                EarlyMs = AddNonNegativeSaturated(EarlyMs, -item.DeltaMs);
            }
        }
        /// <summary>
        /// Expects both arguments to be non-negative, and caps the sum at long.MaxValue instead of
        /// wrapping.
        /// </summary>
        private static long AddNonNegativeSaturated(long sum, long amount) { return amount <= long.MaxValue - sum ? sum + amount : long.MaxValue; }
    }

    public static class HookClock
    {
        /// <summary>
        /// Grafts the 32-bit tick onto the high bits of uptimeNow, then picks the 2^32 neighbour
        /// within half a wrap. With an uptime of 0x100000010 and a tick of 0xFFFFFFF0, the first
        /// guess 0x1FFFFFFF0 is too far ahead, so it becomes 0xFFFFFFF0, which is 32 ticks back.
        /// </summary>
        public static long Expand(uint inputTick, long uptimeNow)
        {
            if (uptimeNow < 0) throw new ArgumentOutOfRangeException("uptimeNow");
            long highBits = uptimeNow & ~0xFFFFFFFFL;
            long candidate = highBits + inputTick;
            // 이벤트는 지연·큐잉될 수 있으므로 가장 가까운 32비트 경계의 wrap을 복원합니다.
            if (candidate - uptimeNow > 0x80000000L) candidate -= 0x100000000L;
            else if (uptimeNow - candidate > 0x80000000L) candidate += 0x100000000L;
            // A candidate that falls below zero is clamped to zero.
            return Math.Max(0L, candidate);
        }
    }
}
