/*
 * Records skill key presses and releases into a fixed-size ring of timeline events, timed as
 * millisecond offsets from the first press that starts measuring, and keeps a parallel ring of
 * attempt cycles indexed by attempt id and start tick. Arm seeds the keys already held and enables
 * capture. Append drops repeated states and non-charge releases, turns out-of-order ticks into
 * TimeError events, inserts a Resume event when measuring restarts, then stores an Input event.
 * Append, Advance and Pause move EndMs forward, and Trim drops whatever falls behind the retention
 * window. DropFirst carries the dropped event's held mask and measuring flag into retained state,
 * so queries before the oldest kept event still answer. BeginCycle opens a running cycle,
 * RecordCycle finalizes it, and EndPendingCycle aborts it.
 */
using System;
using System.Collections.Generic;

namespace MagPang
{
    /// <summary>Bounded history of physical skill input and attempt cycles for the live timeline UI.</summary>
    public sealed class LiveTimelineStream
    {
        /// <summary>
        /// Default and upper limit for both ring sizes; the constructor rejects anything larger.
        /// </summary>
        public const int DefaultCapacity = 100000;
        /// <summary>
        /// Thirty minutes, which is also the largest retention the constructor accepts.
        /// </summary>
        public const long DefaultRetentionMs = 1800000L;
        /// <summary>
        /// Binary 01100 selects skill values 2 and 3: only these record releases and appear in
        /// visibleMask.
        /// </summary>
        private const int ChargeMask = 12;

        /// <summary>
        /// Ring of events: head is the oldest slot, count is the number kept, and logical index i
        /// lives at (head + i) % Length.
        /// </summary>
        private readonly LiveTimelineEvent[] buffer;
        private readonly long retentionMs;
        /// <summary>
        /// physicalMask tracks every key down even when not measuring; visibleMask holds only
        /// charge bits and is stamped into each event; retainedMask is the held state before the
        /// oldest kept event.
        /// </summary>
        private int head, count, physicalMask, visibleMask, retainedMask;
        private readonly LiveTimelineCycle[] cycles;
        /// <summary>
        /// Lets RecordCycle find the cycle BeginCycle opened for the same attempt; DropCycle
        /// removes entries as cycles leave the ring.
        /// </summary>
        private readonly Dictionary<CycleIdentity, LiveTimelineCycle> cycleLookup = new Dictionary<CycleIdentity, LiveTimelineCycle>();
        private int cycleHead, cycleCount;
        private LiveTimelineCycle pendingCycle;
        private bool retainedMeasuring;
        /// <summary>
        /// Tick of the last accepted input or pause; later inputs earlier than this count as time
        /// errors.
        /// </summary>
        private long lastInputTick;
        /// <summary>
        /// The three previous-input fields feed the gap on the next Input event and are cleared
        /// whenever continuity breaks.
        /// </summary>
        private long? previousInputTick;
        private Skill? previousInputSkill;
        private bool? previousInputIsDown;

        public LiveTimelineStream() : this(DefaultCapacity, DefaultRetentionMs) { }

        public LiveTimelineStream(int capacity, long retentionMilliseconds)
        {
            // Capacity must lie in 8..100000, and retention in 1..1800000 ms.
            if (capacity < 8 || capacity > DefaultCapacity) throw new ArgumentOutOfRangeException("capacity");
            if (retentionMilliseconds < 1L || retentionMilliseconds > DefaultRetentionMs) throw new ArgumentOutOfRangeException("retentionMilliseconds");
            buffer = new LiveTimelineEvent[capacity];
            cycles = new LiveTimelineCycle[capacity];
            retentionMs = retentionMilliseconds;
        }

        public int Count { get { return count; } }
        public bool HasOrigin { get; private set; }
        public long OriginTick { get; private set; }
        public long EndMs { get; private set; }
        public long RetainedStartMs { get; private set; }
        public bool IsArmed { get; private set; }
        public bool IsMeasuring { get; private set; }
        public long DroppedEventCount { get; private set; }
        public long TimeErrorCount { get; private set; }
        public int CycleCount { get { return cycleCount; } }
        public long DroppedCycleCount { get; private set; }

        public void Reset()
        {
            Array.Clear(buffer, 0, buffer.Length);
            Array.Clear(cycles, 0, cycles.Length);
            cycleLookup.Clear();
            cycleHead = cycleCount = 0; pendingCycle = null; DroppedCycleCount = 0L;
            head = count = physicalMask = visibleMask = retainedMask = 0;
            retainedMeasuring = HasOrigin = IsArmed = IsMeasuring = false;
            OriginTick = EndMs = RetainedStartMs = lastInputTick = DroppedEventCount = TimeErrorCount = 0L;
            ClearPreviousInput();
        }

        public void Arm(IEnumerable<Skill> held)
        {
            // Arming mid-measurement first closes the span with a Break at the current end.
            if (IsMeasuring) Pause(OriginTick + EndMs);
            physicalMask = 0;
            // Seeding held keys means their next reported press matches physicalMask and is
            // ignored, so only fresh presses register.
            if (held != null) foreach (Skill skill in held) physicalMask |= Bit(skill);
            visibleMask = 0; IsArmed = true; IsMeasuring = false;
            ClearPreviousInput();
        }

        public void Append(Skill skill, bool isDown, long absoluteTick, string keyLabel = null)
        {
            if (!IsArmed) return;
            int bit = Bit(skill);
            bool currentlyDown = (physicalMask & bit) != 0;
            // Repeated states, such as key auto-repeat downs, stop here.
            if (isDown == currentlyDown) return;
            // The physical state updates before the time checks, so even a rejected event changes
            // which keys count as held.
            if (isDown) physicalMask |= bit; else physicalMask &= ~bit;
            // Releases of non-charge skills only update physicalMask and never create events.
            if (!isDown && (bit & ChargeMask) == 0) return;
            // Rejected ticks are negative, earlier than the last accepted input, or before the
            // retained window; before an origin exists, only negative ticks fail.
            if (absoluteTick < 0L || (HasOrigin && (absoluteTick < lastInputTick || absoluteTick - OriginTick < RetainedStartMs)))
            {
                TimeErrorCount++;
                ClearPreviousInput();
                if (HasOrigin)
                {
                    visibleMask = 0;
                    // The TimeError event reuses the last kept offset so the buffer stays sorted
                    // by OffsetMs, which both binary searches depend on.
                    Add(LiveTimelineEventKind.TimeError, skill, isDown, count == 0 ? RetainedStartMs : GetEvent(count - 1).OffsetMs, absoluteTick, keyLabel);
                }
                return;
            }

            if (!IsMeasuring)
            {
                // Only a press can resume measuring; a release while paused updates physicalMask
                // and nothing else.
                if (!isDown) return;
                // The origin is set once, so later resumes after a Pause continue on the same
                // offset axis.
                if (!HasOrigin) { HasOrigin = true; OriginTick = absoluteTick; }
                IsMeasuring = true;
                ClearPreviousInput();
                visibleMask = (physicalMask & ~bit) & ChargeMask;
                Add(LiveTimelineEventKind.Resume, skill, false, absoluteTick - OriginTick, absoluteTick, null);
            }

            lastInputTick = absoluteTick;
            long offset = absoluteTick - OriginTick;
            if ((bit & ChargeMask) != 0)
            {
                if (isDown) visibleMask |= bit; else visibleMask &= ~bit;
            }

            // Example: previous input at tick 1000 and this one at 1250 gives gap 250; after any
            // clearing the gap is null.
            long? gap = previousInputTick == null ? (long?)null : absoluteTick - previousInputTick.Value;
            Add(LiveTimelineEventKind.Input, skill, isDown, offset, absoluteTick, keyLabel, gap, previousInputSkill, previousInputIsDown);
            previousInputTick = absoluteTick;
            previousInputSkill = skill;
            previousInputIsDown = isDown;
            EndMs = Math.Max(EndMs, offset);
            Trim();
        }

        public void Advance(long now)
        {
            // Lets the end follow the clock while idle, so old events still expire without new
            // input.
            if (!IsMeasuring || !HasOrigin || now < OriginTick) return;
            EndMs = Math.Max(EndMs, now - OriginTick);
            Trim();
        }

        public void Pause(long time)
        {
            // Any running pending cycle is aborted even when not measuring.
            EndPendingCycle(time, "측정 중지");
            if (IsMeasuring && HasOrigin)
            {
                // A pause tick before the last input is counted as an error and clamped to
                // lastInputTick, so the Break cannot land before earlier events.
                if (time < lastInputTick) { TimeErrorCount++; visibleMask = 0; Add(LiveTimelineEventKind.TimeError, Skill.Ducking, false, count == 0 ? RetainedStartMs : GetEvent(count - 1).OffsetMs, time, null); time = lastInputTick; }
                // EndMs is set to the pause offset, floored at RetainedStartMs.
                EndMs = Math.Max(RetainedStartMs, time - OriginTick); lastInputTick = time; visibleMask = 0; IsMeasuring = false;
                Add(LiveTimelineEventKind.Break, Skill.Ducking, false, EndMs, time, null);
                Trim();
            }
            // After a Pause, Append ignores everything until Arm is called again.
            IsArmed = false; IsMeasuring = false; physicalMask = visibleMask = 0;
            ClearPreviousInput();
        }

        public bool TryGetOffset(long absoluteTick, out long offset)
        {
            offset = 0L;
            if (!HasOrigin || absoluteTick < OriginTick) return false;
            offset = absoluteTick - OriginTick;
            return true;
        }

        public LiveTimelineEvent GetEvent(int index)
        {
            if (index < 0 || index >= count) throw new ArgumentOutOfRangeException("index");
            // Maps the logical index onto the ring.
            return buffer[(head + index) % buffer.Length];
        }

        public LiveTimelineCycle GetCycle(int index)
        {
            if (index < 0 || index >= cycleCount) throw new ArgumentOutOfRangeException("index");
            return cycles[(cycleHead + index) % cycles.Length];
        }

        public void BeginCycle(CycleProgress progress)
        {
            // Progress that already has JumpAt set opens no cycle here.
            if (progress == null || progress.JumpAt != null) return;
            long start;
            // The start must lie inside the retained window and not beyond EndMs.
            if (!TryGetOffset(progress.StartTime, out start) || start > EndMs || start < RetainedStartMs) return;
            LiveTimelineCycle existing;
            if (cycleLookup.TryGetValue(new CycleIdentity(progress.AttemptId, progress.StartTime), out existing))
            {
                // A repeat call for a running cycle only ORs in the shared-attack flag.
                if (existing.State == LiveTimelineCycleState.Running) existing.SharedAttackInput |= progress.SharedAttackInput;
                return;
            }
            // The first check avoids aborting the pending cycle for a start that cannot be
            // appended anyway.
            if (!CanAppendCycleAt(start)) return;
            EndPendingCycle(progress.StartTime, "새 차지로 이전 시도 중단");
            // Aborting sets the previous cycle's end, which can now pass the start. Example:
            // pending cycle ends at offset 900, new start 800, so it is rejected.
            if (!CanAppendCycleAt(start)) return;
            LiveTimelineCycle cycle = AddCycle(progress.AttemptId, progress.StartTime, start, progress.ChargeSkill);
            cycle.RestartGapMs = progress.RestartGapMs;
            cycle.SharedAttackKey = progress.SharedAttackKey; cycle.SharedAttackInput = progress.SharedAttackInput;
            cycle.ChargeToMagnumMinMs = progress.ChargeToMagnumMinMs; cycle.ChargeToMagnumMaxMs = progress.ChargeToMagnumMaxMs;
            cycle.MagnumToDoubleMinMs = progress.MagnumToDoubleMinMs; cycle.MagnumToDoubleMaxMs = progress.MagnumToDoubleMaxMs;
            cycle.DoubleToReleaseMinMs = progress.DoubleToReleaseMinMs; cycle.DoubleToReleaseMaxMs = progress.DoubleToReleaseMaxMs;
            pendingCycle = cycle;
        }

        public void RecordCycle(CycleResult result, int attempt, long target, long tolerance)
        {
            if (result == null) throw new ArgumentNullException("result");
            LiveTimelineCycle cycle;
            bool existing = cycleLookup.TryGetValue(new CycleIdentity(result.AttemptId, result.StartedAt), out cycle);
            // Cycles that are already finished are never overwritten.
            if (existing && cycle.State != LiveTimelineCycleState.Running) return;
            long start; if (!TryGetOffset(result.StartedAt, out start)) return;
            long elapsed = result.JumpCompletionMs ?? result.ElapsedMs;
            // Guards against start + elapsed overflowing.
            if (elapsed < 0L || elapsed > long.MaxValue - start) return;
            long end = start + elapsed;
            // The end must fall inside the retained window and not after EndMs.
            if (end < RetainedStartMs || end > EndMs) return;
            if (!existing)
            {
                if (!CanAppendCycleAt(start)) return;
                EndPendingCycle(result.StartedAt, "새 시도로 이전 시도 중단");
                if (!CanAppendCycleAt(start)) return;
                cycle = AddCycle(result.AttemptId, result.StartedAt, start, result.ChargeSkill);
            }
            bool completed = result.JumpCompletionMs != null;
            bool passed = completed && TrainingGoal.IsPass(result, target, tolerance);
            cycle.Attempt = attempt; cycle.EndMs = end;
            cycle.JumpCompletionMs = completed ? result.JumpCompletionMs : (long?)null;
            // No jump completion means Aborted; otherwise TrainingGoal.IsPass decides Success or
            // Failure.
            cycle.State = !completed ? LiveTimelineCycleState.Aborted : (passed ? LiveTimelineCycleState.Success : LiveTimelineCycleState.Failure);
            cycle.TargetCycleMs = target; cycle.ToleranceMs = tolerance; cycle.RestartGapMs = result.RestartGapMs;
            cycle.SharedAttackKey = result.SharedAttackKey; cycle.SharedAttackInput = result.SharedAttackInput;
            cycle.ChargeToMagnumMinMs = result.ChargeToMagnumMinMs; cycle.ChargeToMagnumMaxMs = result.ChargeToMagnumMaxMs;
            cycle.MagnumToDoubleMinMs = result.MagnumToDoubleMinMs; cycle.MagnumToDoubleMaxMs = result.MagnumToDoubleMaxMs;
            cycle.DoubleToReleaseMinMs = result.DoubleToReleaseMinMs; cycle.DoubleToReleaseMaxMs = result.DoubleToReleaseMaxMs;
            cycle.CaptureFailures(TrainingJudgement.Analyze(result, target, tolerance));
            // Reason follows the state; a failure with jump conditions met is split by comparing
            // completion time with the tolerance's lower bound.
            cycle.Reason = !completed ? "점프 완료 전 중단"
                : passed ? "전체 목표와 점프까지 연계 조건 충족"
                : result.JumpConditionsMet ? (result.JumpCompletionMs.Value < TrainingGoal.LowerBound(target, tolerance)
                    ? "전체 목표 허용 시간보다 빠름" : "전체 목표 허용 시간 초과")
                : "점프까지 연계 조건 미충족";
            if (ReferenceEquals(pendingCycle, cycle)) pendingCycle = null;
            TrimCycles();
        }

        public void EndPendingCycle(long absoluteTick, string reason)
        {
            if (pendingCycle == null || pendingCycle.State != LiveTimelineCycleState.Running) return;
            // The aborted cycle ends at the later of the last input and the given tick, never
            // before its own start.
            long t = Math.Max(lastInputTick, absoluteTick); long offset;
            if (!TryGetOffset(t, out offset)) offset = pendingCycle.StartMs;
            pendingCycle.EndMs = Math.Max(pendingCycle.StartMs, offset);
            pendingCycle.State = LiveTimelineCycleState.Aborted;
            // Long reasons are cut to 240 characters plus an ellipsis; empty or null ones get the
            // default text.
            pendingCycle.Reason = string.IsNullOrEmpty(reason) ? "점프 완료 전 중단" : (reason.Length > 240 ? reason.Substring(0, 240) + "…" : reason);
            pendingCycle = null;
            TrimCycles();
        }

        public int FindFirstCycleEndingAtOrAfter(long time)
        {
            // Lower-bound binary search over cycle ends; a running cycle counts as ending at
            // EndMs. Returns cycleCount when none qualify.
            int low = 0, high = cycleCount;
            while (low < high)
            {
                int mid = low + ((high - low) / 2);
                LiveTimelineCycle cycle = GetCycle(mid);
                if ((cycle.EndMs ?? EndMs) < time) low = mid + 1; else high = mid;
            }
            return low;
        }

        private LiveTimelineCycle AddCycle(long attemptId, long startedAt, long start, Skill chargeSkill)
        {
            // Expired cycles are trimmed first, so a full ring only drops a live cycle when
            // nothing has expired.
            TrimCycles();
            if (cycleCount == cycles.Length) DropCycle();
            LiveTimelineCycle cycle = new LiveTimelineCycle { AttemptId = attemptId, StartedAt = startedAt, StartMs = start, ChargeSkill = chargeSkill, State = LiveTimelineCycleState.Running, Reason = "점프 입력 대기" };
            cycles[(cycleHead + cycleCount) % cycles.Length] = cycle;
            cycleCount++;
            // Dictionary.Add throws on a duplicate identity; both callers check the lookup
            // beforehand.
            cycleLookup.Add(new CycleIdentity(attemptId, startedAt), cycle);
            return cycle;
        }

        private bool CanAppendCycleAt(long start)
        {
            if (cycleCount == 0) return true;
            LiveTimelineCycle last = GetCycle(cycleCount - 1);
            // A new cycle may not start before the last one starts or ends, which keeps the ring
            // ordered and non-overlapping for FindFirstCycleEndingAtOrAfter.
            return start >= last.StartMs && (last.EndMs == null || start >= last.EndMs.Value);
        }

        private void DropCycle()
        {
            LiveTimelineCycle dropped = cycles[cycleHead];
            cycleLookup.Remove(new CycleIdentity(dropped.AttemptId, dropped.StartedAt));
            if (ReferenceEquals(pendingCycle, dropped)) pendingCycle = null;
            cycles[cycleHead] = null; cycleHead = (cycleHead + 1) % cycles.Length; cycleCount--; DroppedCycleCount++;
        }

        private void TrimCycles()
        {
            while (cycleCount > 0)
            {
                LiveTimelineCycle first = GetCycle(0);
                // A running cycle at the front stops trimming, so cycles behind it stay even if
                // they have expired.
                if (first.EndMs == null) break;
                if (first.EndMs.Value >= RetainedStartMs) break;
                DropCycle();
            }
        }

        /// <summary>
        /// Lower-bound binary search returning the first event with OffsetMs &gt;= time, or count
        /// when there is none.
        /// </summary>
        public int FindFirstAtOrAfter(long time)
        {
            int low = 0, high = count;
            while (low < high)
            {
                int mid = low + ((high - low) / 2);
                if (GetEvent(mid).OffsetMs < time) low = mid + 1; else high = mid;
            }
            return low;
        }

        public IList<Skill> CopyHeldAt(long time)
        {
            int index = FindFirstAtOrAfter(time);
            while (index < count && GetEvent(index).OffsetMs <= time) index++;
            // Times before the retained window report nothing held.
            int mask = time < RetainedStartMs ? 0 : (index == 0 ? retainedMask : GetEvent(index - 1).HeldMaskAfter);
            List<Skill> held = new List<Skill>();
            for (int skill = 0; skill < 5; skill++) if ((mask & (1 << skill)) != 0) held.Add((Skill)skill);
            return held.AsReadOnly();
        }

        internal int HeldBefore(long time)
        {
            int index = FindFirstAtOrAfter(time);
            // Unlike CopyHeldAt, events exactly at time are not included.
            return index == 0 ? retainedMask : GetEvent(index - 1).HeldMaskAfter;
        }

        internal bool MeasuringBefore(long time)
        {
            int index = FindFirstAtOrAfter(time);
            return index == 0 ? retainedMeasuring : GetEvent(index - 1).IsMeasuringAfter;
        }

        private static int Bit(Skill skill)
        {
            int index = (int)skill;
            // Only enum values 0..4 fit the five mask bits.
            if (index < 0 || index > 4) throw new ArgumentOutOfRangeException("skill");
            return 1 << index;
        }

        private void ClearPreviousInput()
        {
            previousInputTick = null;
            previousInputSkill = null;
            previousInputIsDown = null;
        }

        private void Add(LiveTimelineEventKind kind, Skill skill, bool down, long offset, long tick, string keyLabel,
            long? gap = null, Skill? previousSkill = null, bool? previousDown = null)
        {
            // A full ring discards its oldest event to make room.
            if (count == buffer.Length) DropFirst();
            // The offset is clamped to the retained start, and each event snapshots visibleMask
            // and IsMeasuring as the state after it.
            buffer[(head + count) % buffer.Length] = new LiveTimelineEvent(kind, skill, down, Math.Max(RetainedStartMs, offset), tick, keyLabel, visibleMask, IsMeasuring, gap, previousSkill, previousDown);
            count++;
        }

        private void DropFirst()
        {
            LiveTimelineEvent dropped = buffer[head];
            // The dropped event's after-state becomes the baseline for HeldBefore, MeasuringBefore
            // and CopyHeldAt.
            retainedMask = dropped.HeldMaskAfter; retainedMeasuring = dropped.IsMeasuringAfter;
            RetainedStartMs = Math.Max(RetainedStartMs, dropped.OffsetMs);
            buffer[head] = new LiveTimelineEvent();
            head = (head + 1) % buffer.Length; count--; DroppedEventCount++;
        }

        private void Trim()
        {
            // Example: EndMs 2,000,000 and retention 1,800,000 give cutoff 200,000, so earlier
            // events drop and RetainedStartMs rises to 200,000.
            long cutoff = Math.Max(0L, EndMs - retentionMs);
            while (count > 0 && GetEvent(0).OffsetMs < cutoff) DropFirst();
            RetainedStartMs = Math.Max(RetainedStartMs, cutoff);
            TrimCycles();
        }

        private struct CycleIdentity : IEquatable<CycleIdentity>
        {
            private readonly long attemptId, startedAt;
            internal CycleIdentity(long attemptId, long startedAt) { this.attemptId = attemptId; this.startedAt = startedAt; }
            public bool Equals(CycleIdentity other) { return attemptId == other.attemptId && startedAt == other.startedAt; }
            public override bool Equals(object value) { return value is CycleIdentity && Equals((CycleIdentity)value); }
            /// <summary>
            /// Combines both fields, so identities sharing an attempt id but with different start
            /// ticks hash apart.
            /// </summary>
            public override int GetHashCode() { return (attemptId.GetHashCode() * 397) ^ startedAt.GetHashCode(); }
        }
    }
}
