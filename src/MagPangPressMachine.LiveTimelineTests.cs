/*
 * Drives LiveTimelineStream, LiveTimelineView, TimingEngine, TrainingFeedback and ChartMath with
 * scripted inputs at hand-picked ticks, then asserts offsets, holds, ring and time retention,
 * cycle groups and frozen snapshots. Run zeroes a shared static counter, runs the stream scenarios
 * inline and then six helper scenarios in a fixed order, and returns how many checks passed. Every
 * assertion goes through Check, which throws InvalidOperationException on the first failure, so a
 * failing run never returns a count. The engine-driven scenarios pass each input to the stream
 * first and to the engine second, then mirror the engine's running progress as a cycle group.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace MagPang
{
    public static class LiveTimelineTests
    {
        /// <summary>
        /// Shared by every scenario through Check. Run zeroes it first, so a second call counts
        /// from zero.
        /// </summary>
        private static int checks;

        /// <summary>
        /// Returns the number of checks that passed. A failed check throws out of Run instead of
        /// returning.
        /// </summary>
        public static int Run()
        {
            checks = 0;
            // Capacity 8 events and a 10000 ms retention window. The small capacity lets the
            // twenty appends further down overflow the ring.
            LiveTimelineStream stream = new LiveTimelineStream(8, 10000L);
            // Arming Ducking marks it as already held. Its down at 900 is then a held repeat, and
            // its release at 950 comes before any new down, so neither may set the origin.
            stream.Arm(new Skill[] { Skill.Ducking });
            stream.Append(Skill.Ducking, true, 900L);
            stream.Append(Skill.Ducking, false, 950L);
            Check(!stream.HasOrigin, "A held repeat or release started the clock.");
            // The Magnum down at 1000 is the first new down. The check needs two events and origin
            // 1000 even after the repeat at 1001.
            stream.Append(Skill.Magnum, true, 1000L, "A");
            stream.Append(Skill.Magnum, true, 1001L, "A");
            Check(stream.Count == 2 && stream.OriginTick == 1000L,
                "The first down or repeat handling is incorrect.");
            // Attack releases, including the duplicate at 1081, must leave the count and end
            // unchanged. They only clear the physical hold, so nothing is held at offset 0.
            stream.Append(Skill.Magnum, false, 1080L, "A");
            stream.Append(Skill.Magnum, false, 1081L, "A");
            Check(stream.Count == 2
                && stream.EndMs == 0L
                && stream.GetEvent(1).KeyLabel == "A"
                && stream.CopyHeldAt(0L).Count == 0,
                "Attack releases must update physical state only.");
            // The Ducking down at 1100 is offset 100. Advance to 1150 stretches the end to 150
            // while the hold stays open.
            stream.Append(Skill.Ducking, true, 1100L, "D");
            stream.Advance(1150L);
            Check(stream.EndMs == 150L && stream.CopyHeldAt(150L).Contains(Skill.Ducking),
                "Open holds did not advance.");
            // Pause at 1200 freezes the end at 1200 - 1000 = 200 and closes the Ducking hold. The
            // later Advance to 5000 must not move the end.
            stream.Pause(1200L);
            stream.Advance(5000L);
            Check(stream.EndMs == 200L && stream.CopyHeldAt(200L).Count == 0,
                "Pause did not close/freeze the stream.");
            // Sway is armed as already held, so its down at 5000 is carryover, not a resume.
            // Advance to 5500 therefore leaves the end at 200 with measuring off.
            stream.Arm(new Skill[] { Skill.Sway });
            stream.Append(Skill.Sway, true, 5000L, "F");
            stream.Advance(5500L);
            Check(stream.EndMs == 200L && !stream.IsMeasuring,
                "Resume must await a new down.");
            // A new Jump down at 6000 resumes. The end becomes 6000 - 1000 = 5000, so the
            // 200..5000 pause gap stays in offsets, and the carried Sway counts as held at 5000.
            stream.Append(Skill.Jump, true, 6000L, "C");
            Check(stream.EndMs == 5000L && stream.CopyHeldAt(5000L).Contains(Skill.Sway),
                "Pause gaps or resume carryover were lost.");
            // Jump releases are ignored, so even an earlier tick of 5990 raises no timestamp
            // error.
            stream.Append(Skill.Jump, false, 5990L, "C");
            Check(stream.TimeErrorCount == 0L,
                "An ignored jump release triggered a timestamp error.");
            // This Sway release at 5990 is earlier than the accepted tick 6000. It records one
            // TimeError event and drops every hold instead of adding an Input at an earlier
            // offset.
            stream.Append(Skill.Sway, false, 5990L, "F");
            Check(stream.TimeErrorCount == 1L
                && stream.GetEvent(stream.Count - 1).Kind == LiveTimelineEventKind.TimeError
                && stream.CopyHeldAt(5000L).Count == 0,
                "Backward time must break holds without inventing a normal point.");
            // Twenty Magnum inputs at ticks 6100..6119 alternate down and up. They overflow the
            // 8-slot ring, so older events must be dropped and counted, and the retained start
            // must move past 0.
            for (int i = 0; i < 20; i++)
                stream.Append(Skill.Magnum, i % 2 == 0, 6100 + i, "S");
            Check(stream.Count == 8 && stream.DroppedEventCount > 0L
                && stream.RetainedStartMs > 0L, "The ring exceeded its capacity.");
            // After wraparound, indexes 0..Count-1 must still give non-decreasing offsets.
            for (int i = 1; i < stream.Count; i++)
                Check(stream.GetEvent(i - 1).OffsetMs <= stream.GetEvent(i).OffsetMs,
                    "Ring order is not monotonic.");
            // The oldest offset must map to index 0. A search beyond every offset must return
            // Count, the one-past-end index.
            long first = stream.GetEvent(0).OffsetMs;
            Check(stream.FindFirstAtOrAfter(first) == 0
                && stream.FindFirstAtOrAfter(long.MaxValue) == stream.Count,
                "Visible-range search is incorrect.");
            // Advance to 30000 gives an end of 29000. With the 10000 ms window the retained start
            // is 19000, which is past every event, so the ring empties without new input.
            stream.Advance(30000L);
            Check(stream.Count == 0 && stream.RetainedStartMs == 19000L,
                "Time retention failed while idle.");
            // Reset must clear the origin, the arming, the events and the end together.
            stream.Reset();
            Check(!stream.HasOrigin && !stream.IsArmed && stream.Count == 0
                && stream.EndMs == 0L, "Reset retained old input.");
            // Arm(null) carries no held keys, so the Ducking down at 10 counts as a new down.
            stream.Arm(null);
            stream.Append(Skill.Ducking, true, 10L);
            stream.Append(Skill.Sway, true, 20L);
            // Ducking and Sway may share a display row, but releasing Ducking must still leave
            // Sway physically held.
            stream.Append(Skill.Ducking, false, 30L);
            Check(stream.CopyHeldAt(30L).Count == 1
                && stream.CopyHeldAt(30L).Contains(Skill.Sway),
                "Merged display rows merged physical key states.");
            // Advance moves animation time to 100 while the queued Sway release still has tick 40.
            // The check requires that animation time not act as the backward-time bound.
            stream.Advance(100L);
            stream.Append(Skill.Sway, false, 40L);
            Check(stream.TimeErrorCount == 0L,
                "Animation time incorrectly rejected a queued input.");
            // Window of 1000 ms. The Ducking down at 0 is the origin, and Advance to 2000 puts the
            // retained start at 1000. That evicts the down event, but the hold must stay visible
            // from the boundary.
            LiveTimelineStream retained = new LiveTimelineStream(8, 1000L);
            retained.Arm(null);
            retained.Append(Skill.Ducking, true, 0L, "D");
            retained.Advance(2000L);
            Check(retained.Count == 0 && retained.CopyHeldAt(1000L).Contains(Skill.Ducking),
                "Eviction lost the hold at the retained boundary.");
            // The release at 2050 must be stored at its real offset of 2050 and close the hold
            // whose down event was already evicted.
            retained.Append(Skill.Ducking, false, 2050L, "D");
            Check(retained.CopyHeldAt(2050L).Count == 0
                && retained.GetEvent(0).OffsetMs == 2050L,
                "An evicted hold did not close at its real release.");
            // Pause at 2060, then a resuming down at 10000, gives an end of 10000 and a retained
            // start of 9000. Offset 9500 falls inside the pause gap, so it must not read as
            // measuring.
            retained.Pause(2060L);
            retained.Arm(null);
            retained.Append(Skill.Ducking, true, 10000L, "F");
            Check(retained.EndMs == 10000L
                && retained.RetainedStartMs == 9000L
                && !retained.MeasuringBefore(9500L),
                "A long pause lost its gap after retention.");
            // The millisecond offset must not be normalized by an absolute tick.
            LiveTimelineStream absolute = new LiveTimelineStream(8, 1000L);
            // The origin is long.MaxValue - 100. The Jump release one tick later must land at
            // offset 1, the Magnum down on that same tick keeps the end at 1, and TryGetOffset
            // must turn that absolute tick into 1.
            absolute.Arm(null);
            absolute.Append(Skill.Jump, true, 9223372036854775707L, "C");
            absolute.Append(Skill.Jump, false, 9223372036854775708L, "C");
            absolute.Append(Skill.Magnum, true, 9223372036854775708L, "A");
            Check(absolute.EndMs == 1L && absolute.TryGetOffset(9223372036854775708L,
                out long oneMillisecond) && oneMillisecond == 1L,
                "Large absolute ticks lost millisecond precision.");
            // The scrollbar starts with its default range of 100, narrower than the 5 s window.
            // The range must still come from the window width, so following puts the thumb at the
            // latest position 8000 - 5000 + 416 = 3416, at the right end of the track.
            LiveTimelineStream scrolled = new LiveTimelineStream(8, 10000L);
            scrolled.Arm(null);
            scrolled.Append(Skill.Ducking, true, 0L, "D");
            scrolled.Advance(8000L);
            // The view takes the stream through its initializer and is disposed when the using
            // block ends.
            using (LiveTimelineView view = new LiveTimelineView { Stream = scrolled })
            {
                ScrollBar bar = null;
                // Keeps the last ScrollBar among the view's direct child controls.
                foreach (Control control in view.Controls)
                    if (control is ScrollBar) bar = (ScrollBar)control;
                Check(bar.Value == 3416 && bar.Maximum == 3416 + 5000 - 1,
                    "The scrollbar range did not follow the window width.");
            }
            // Each helper builds its own streams, so no stream state passes between them. All of
            // them add to the same checks counter.
            TestCycleGroups();
            TestFailureSnapshots();
            TestInputIntervals();
            TestMinimumSnapshots();
            TestSharedAttackSnapshots();
            TestRangeFailureSnapshots();
            return checks;
        }

        /// <summary>
        /// Builds a running progress for the given attempt id and absolute start tick, charged by
        /// Ducking. Delay ranges stay at their defaults unless a caller sets them.
        /// </summary>
        private static CycleProgress Progress(long id, long absoluteStart)
        {
            return new CycleProgress
            {
                AttemptId = id,
                StartTime = absoluteStart,
                ChargeSkill = Skill.Ducking
            };
        }

        /// <summary>
        /// Builds a completed result whose jump completion and elapsed time both equal duration.
        /// JumpConditionsMet takes the conditions flag.
        /// </summary>
        private static CycleResult Result(long id, long absoluteStart,
            long duration, bool conditions)
        {
            CycleResult result = new CycleResult
            {
                AttemptId = id,
                StartedAt = absoluteStart,
                ChargeSkill = Skill.Ducking,
                JumpCompletionMs = duration,
                ElapsedMs = duration,
                JumpConditionsMet = conditions
            };
            // A failing result also gets one error text, so a failed cycle carries a detail
            // string.
            if (!conditions)
                result.Errors.Add("매그넘 → 더블팡: 179ms / 최소 180ms (1ms 빠름)");
            return result;
        }

        /// <summary>
        /// Covers cycle-group timing in offsets, verdicts against the target, immutability after
        /// finalizing, retention at the left edge, and refusal of group starts that go backward.
        /// </summary>
        private static void TestCycleGroups()
        {
            LiveTimelineStream timeline = new LiveTimelineStream(2048, 1800000L);
            timeline.Arm(null);
            // The Magnum down at 1000 sets the origin, so the charge at 1200 is offset 200.
            timeline.Append(Skill.Magnum, true, 1000L, "A");
            timeline.Append(Skill.Magnum, false, 1001L, "A");
            timeline.Append(Skill.Ducking, true, 1200L, "D");
            CycleProgress progress = Progress(1L, 1200L);
            // Beginning twice with the same progress must leave one running group with no end and
            // no completion.
            timeline.BeginCycle(progress);
            timeline.BeginCycle(progress);
            Check(timeline.CycleCount == 1
                && timeline.GetCycle(0).State == LiveTimelineCycleState.Running
                && timeline.GetCycle(0).EndMs == null
                && timeline.GetCycle(0).JumpCompletionMs == null,
                "A running cycle was duplicated or given a completion time.");
            timeline.Append(Skill.Ducking, false, 1610L, "D");
            timeline.Append(Skill.Jump, true, 1640L, "C");
            CycleResult result = Result(1L, 1200L, 440L, true);
            // A 440 ms result against a 440 ms target finalizes group 0 as passing, with an end of
            // 200 + 440 = 640.
            timeline.RecordCycle(result, 1, 440L, 50L);
            LiveTimelineCycle cycle = timeline.GetCycle(0);
            Check(cycle.StartMs == 200L && cycle.EndMs == 640L
                && cycle.JumpCompletionMs == 440L
                && cycle.GoalPassed,
                "Cycle timestamps mixed absolute ticks, session offsets and duration.");
            // Each of these must leave the finalized group and the count unchanged: mutating the
            // result and re-recording with attempt 99 and target 1000, ending a pending cycle when
            // none exists, and beginning the same attempt again.
            result.CycleMs = 999L;
            result.ElapsedMs = 999L;
            result.JumpConditionsMet = false;
            timeline.RecordCycle(result, 99, 1000L, 0L);
            timeline.EndPendingCycle(2000L, "later pause");
            timeline.BeginCycle(progress);
            Check(cycle.EndMs == 640L && cycle.GoalPassed && cycle.Attempt == 1
                && cycle.TargetCycleMs == 440L && timeline.CycleCount == 1,
                "A restart, mutable result or repeated begin changed a finalized group.");

            // A new charge at 1640 (offset 640) begins attempt 2 exactly at the previous end. It
            // must create a second, adjacent group.
            timeline.Append(Skill.Ducking, true, 1640L, "D");
            timeline.BeginCycle(Progress(2L, 1640L));
            Check(timeline.CycleCount == 2
                && timeline.GetCycle(1).StartMs == cycle.EndMs,
                "Same-tick next charge did not produce a distinct adjacent group.");
            timeline.Append(Skill.Jump, false, 1641L, "C");
            timeline.Append(Skill.Ducking, false, 2050L, "D");
            timeline.Append(Skill.Jump, true, 2080L, "C");
            // The same 440 ms result against a 600 ms target must be a Failure even though its
            // conditions were met.
            timeline.RecordCycle(Result(2L, 1640L, 440L, true), 2, 600L, 50L);
            Check(timeline.GetCycle(1).State == LiveTimelineCycleState.Failure
                && !timeline.GetCycle(1).GoalPassed,
                "A valid combo outside the goal range was marked successful.");

            timeline.Append(Skill.Jump, false, 2081L, "C");
            timeline.Append(Skill.Ducking, true, 2100L, "D");
            // The third group hits the 440 target but carries failed conditions, so it must also
            // be a Failure.
            timeline.BeginCycle(Progress(3L, 2100L));
            timeline.Append(Skill.Ducking, false, 2510L, "D");
            timeline.Append(Skill.Jump, true, 2540L, "C");
            timeline.RecordCycle(Result(3L, 2100L, 440L, false), 3, 440L, 50L);
            Check(timeline.GetCycle(2).State == LiveTimelineCycleState.Failure,
                "A group in the goal range ignored failed combo conditions.");

            // The charge at 2600 is offset 1600. Advance moves animation time to 1800, but ending
            // at tick 2750 and pausing there must give 1750, not 1800. The group must be Aborted
            // with the given reason and no completion time.
            timeline.Append(Skill.Ducking, true, 2600L, "D");
            timeline.BeginCycle(Progress(4L, 2600L));
            timeline.Advance(2800L);
            timeline.EndPendingCycle(2750L, "사용자 중지");
            timeline.Pause(2750L);
            LiveTimelineCycle aborted = timeline.GetCycle(3);
            Check(aborted.State == LiveTimelineCycleState.Aborted
                && aborted.EndMs == 1750L
                && aborted.JumpCompletionMs == null
                && aborted.Reason == "사용자 중지"
                && timeline.EndMs == 1750L,
                "Pause used animation time or invented a jump duration for an aborted group.");
            // Group 0 ends at 640 and counts as ending at or after 640. Group 1 ends at 640 + 440
            // = 1080, so a search from 641 lands on index 1.
            Check(timeline.FindFirstCycleEndingAtOrAfter(640L) == 0
                && timeline.FindFirstCycleEndingAtOrAfter(641L) == 1,
                "Group lookup excluded an exact end boundary.");

            // Capacity 2048 and a 1800000 ms window hold 205 cycles, one every 500 ms from origin
            // 0, each finalized at 440 ms. The count must pass 200 with no cap.
            LiveTimelineStream many = new LiveTimelineStream(2048, 1800000L);
            many.Arm(null);
            for (long i = 0L; i < 205L; i++)
            {
                long charge = i * 500L;
                many.Append(Skill.Ducking, true, charge, "D");
                many.BeginCycle(Progress(i + 1L, charge));
                many.Append(Skill.Ducking, false, charge + 410L, "D");
                many.Append(Skill.Jump, true, charge + 440L, "C");
                many.RecordCycle(Result(i + 1L, charge, 440L, true),
                    (int)(i + 1L), 440L, 50L);
                many.Append(Skill.Jump, false, charge + 441L, "C");
            }
            Check(many.CycleCount == 205
                && many.GetCycle(0).JumpCompletionMs == 440L,
                "Timeline groups were incorrectly limited to 200 detail records.");
            // Advance to 1800440 puts the retained start at 1800440 - 1800000 = 440, exactly group
            // 0's end, so the group stays. One more millisecond makes it 441, and group 0 is
            // dropped and counted.
            many.Advance(1800440L);
            Check(many.GetCycle(0).StartMs == 0L
                && many.GetCycle(0).EndMs == many.RetainedStartMs,
                "Retention removed a group touching the left edge.");
            many.Advance(1800441L);
            Check(many.CycleCount == 204
                && many.GetCycle(0).StartMs == 500L
                && many.DroppedCycleCount == 1L,
                "A group fully outside retained input was not removed.");

            // A 1000 ms window with group 0 finalized after Advance to 80, with no jump completion
            // and failed conditions.
            LiveTimelineStream backward = new LiveTimelineStream(8, 1000L);
            backward.Arm(null);
            backward.Append(Skill.Ducking, true, 0L);
            backward.BeginCycle(Progress(1L, 0L));
            backward.Advance(80L);
            CycleResult extended = Result(1L, 0L, 80L, false);
            extended.JumpCompletionMs = null;
            backward.RecordCycle(extended, 1, 440L, 50L);
            // Attempt 2 starts at 72, before group 0's end. It must not create a group, which
            // keeps group ends sorted for the end lookup.
            backward.BeginCycle(Progress(2L, 72L));
            backward.RecordCycle(Result(2L, 72L, 1L, false), 2, 440L, 50L);
            Check(backward.CycleCount == 1
                && backward.FindFirstCycleEndingAtOrAfter(79L) == 0,
                "Backward-time groups broke the sorted-end lookup invariant.");
            // A start at 80, the exact boundary, must be accepted as group 1.
            backward.BeginCycle(Progress(3L, 80L));
            Check(backward.CycleCount == 2
                && backward.GetCycle(1).StartMs == 80L,
                "A valid exact-time boundary was rejected with backward groups.");
            // Advance to 3000 puts the retained start at 2000. Finalized group 0 is dropped, but
            // running group 1, which started at 80, must survive across the left edge.
            backward.Advance(3000L);
            Check(backward.CycleCount == 1
                && backward.GetCycle(0).State == LiveTimelineCycleState.Running
                && backward.GetCycle(0).StartMs < backward.RetainedStartMs,
                "Retention lost a long running cycle crossing the left boundary.");
            // Reset must clear both the groups and the dropped-group counter.
            backward.Reset();
            Check(backward.CycleCount == 0 && backward.DroppedCycleCount == 0L,
                "Reset retained cycle summaries or their lookup keys.");

            // A Magnum input at 80 followed by a begin at 72 must close the running group as
            // Aborted with an end of 80. It must still refuse the new group that would start
            // before that end.
            LiveTimelineStream closing = new LiveTimelineStream(8, 1000L);
            closing.Arm(null);
            closing.Append(Skill.Ducking, true, 0L);
            closing.BeginCycle(Progress(1L, 0L));
            closing.Append(Skill.Magnum, true, 80L);
            closing.BeginCycle(Progress(2L, 72L));
            Check(closing.CycleCount == 1
                && closing.GetCycle(0).EndMs == 80L
                && closing.GetCycle(0).State == LiveTimelineCycleState.Aborted,
                "Closing a running group allowed a new group before its safe end.");
        }

        /// <summary>
        /// Runs TimingEngine and the stream side by side, checks the restart-gap and stage failure
        /// tags, and checks that captured tags are frozen and read-only.
        /// </summary>
        private static void TestFailureSnapshots()
        {
            LiveTimelineStream stream = new LiveTimelineStream(128, 10000L);
            TimingEngine engine = new TimingEngine();
            List<CycleResult> completed = new List<CycleResult>();
            stream.Arm(null);
            // Jump completion records each result with attempt = completed count. CycleFinished
            // records the same result again, which must not alter a group that is already final.
            engine.JumpCompleted += delegate(CycleResult result)
            {
                completed.Add(result);
                stream.RecordCycle(result, completed.Count, 440L, 50L);
            };
            engine.CycleFinished += delegate(CycleResult result)
            {
                stream.RecordCycle(result, completed.Count, 440L, 50L);
            };
            // Appends to the stream before the engine sees the input, then mirrors any running
            // progress that has no jump yet. The repeated BeginCycle calls for one attempt are
            // absorbed.
            Action<Skill, bool, long> feed = delegate(Skill skill, bool down, long tick)
            {
                stream.Append(skill, down, tick);
                engine.Feed(skill, down, tick);
                if (engine.Progress != null && !engine.Progress.JumpAt.HasValue)
                    stream.BeginCycle(engine.Progress);
            };
            // Cycle 1 from origin 1000 has stages of 80, 180 and 180 ms. Release and jump share
            // tick 1440, giving 0 ms release-to-jump and a 440 ms total.
            feed(Skill.Ducking, true, 1000L);
            feed(Skill.Magnum, true, 1080L);
            feed(Skill.Magnum, false, 1081L);
            feed(Skill.DoubleFang, true, 1260L);
            feed(Skill.DoubleFang, false, 1261L);
            feed(Skill.Ducking, false, 1440L);
            feed(Skill.Jump, true, 1440L);
            LiveTimelineCycle first = stream.GetCycle(0);
            Check(first.GoalPassed && first.FailureTags.Count == 0
                && completed[0].ReleaseToJumpMs == 0L,
                "Same-tick release then jump gained an obsolete delay failure.");
            feed(Skill.Jump, false, 1441L);
            // The next charge at 1469 is 29 ms after the jump down at 1440. It must not change
            // cycle 1, which ends at 1440 - 1000 = 440.
            feed(Skill.Ducking, true, 1469L);
            Check(first.GoalPassed && first.EndMs == 440L && first.FailureTags.Count == 0,
                "A fast restart changed the previous completed group's verdict or tags.");
            // Cycle 2 repeats the 80/180/180 stages and ends at 1909 for 440 ms. It still fails on
            // the 29 ms restart gap against a 30 ms minimum, a delta of 29 - 30 = -1.
            feed(Skill.Magnum, true, 1549L);
            feed(Skill.Magnum, false, 1550L);
            feed(Skill.DoubleFang, true, 1729L);
            feed(Skill.DoubleFang, false, 1730L);
            feed(Skill.Ducking, false, 1909L);
            feed(Skill.Jump, true, 1909L);
            LiveTimelineCycle second = stream.GetCycle(1);
            Check(second.State == LiveTimelineCycleState.Failure
                && second.JumpCompletionMs == 440L
                && second.RestartGapMs == 29L
                && second.FailureTags.Count == 1
                && second.FailureTags[0].Kind == CycleViolationKind.RestartGap
                && second.FailureTags[0].ActualMs == 29L
                && second.FailureTags[0].MinimumMs == 30L
                && second.FailureTags[0].DeltaMs == -1L
                && second.PrimaryTag == "재시작 빠름",
                "The new cycle did not retain its 29/30 ms restart violation.");
            feed(Skill.Jump, false, 1910L);
            // Cycle 3 starts at 1939, 30 ms after the jump at 1909. Magnum to DoubleFang is 2198 -
            // 2019 = 179 against 180, its only tag, and the jump at 2379 ends it at offset 1379.
            feed(Skill.Ducking, true, 1939L);
            feed(Skill.Magnum, true, 2019L);
            feed(Skill.Magnum, false, 2020L);
            feed(Skill.DoubleFang, true, 2198L);
            feed(Skill.DoubleFang, false, 2199L);
            feed(Skill.Ducking, false, 2348L);
            feed(Skill.Jump, true, 2379L);
            LiveTimelineCycle third = stream.GetCycle(2);
            Check(third.FailureTags.Count == 1
                && third.PrimaryTag == "2단계 빠름"
                && third.FailureTags[0].Kind == CycleViolationKind.MagnumToDouble
                && third.FailureTags[0].ActualMs == 179L
                && third.FailureTags[0].MinimumMs == 180L
                && third.FailureTags[0].DeltaMs == -1L
                && third.FailureDetails.Contains("179") && third.FailureDetails.Contains("180"),
                "Stage failure snapshots lost their measured values or bounds.");
            // Clearing the source result's violations, errors and verdict, then re-recording, must
            // leave the state, tag, details and end exactly as captured.
            string originalDetails = third.FailureDetails;
            completed[2].Violations = new System.Collections.ObjectModel.ReadOnlyCollection<CycleViolation>(
                new List<CycleViolation>());
            completed[2].Errors.Clear();
            completed[2].JumpConditionsMet = true;
            stream.RecordCycle(completed[2], 99, 1000L, 0L);
            Check(third.State == LiveTimelineCycleState.Failure
                && third.PrimaryTag == "2단계 빠름"
                && third.FailureTags.Count == 1
                && third.FailureDetails == originalDetails
                && third.EndMs == 1379L,
                "Changing source results changed a completed group's immutable tag snapshot.");
            bool readOnly = false;
            // FailureTags must reject Clear with NotSupportedException.
            try { third.FailureTags.Clear(); }
            catch (NotSupportedException) { readOnly = true; }
            Check(readOnly && third.FailureTags.Count == 1,
                "Timeline failure tags were externally mutable.");
        }

        /// <summary>
        /// Walks the ring from newest to oldest and returns the latest Input event, skipping
        /// TimeError entries. Throws if no input is retained.
        /// </summary>
        private static LiveTimelineEvent LastInput(LiveTimelineStream stream)
        {
            for (int i = stream.Count - 1; i >= 0; i--)
            {
                LiveTimelineEvent candidate = stream.GetEvent(i);
                if (candidate.Kind == LiveTimelineEventKind.Input) return candidate;
            }
            throw new InvalidOperationException("LiveTimeline: No measured input was found.");
        }

        /// <summary>
        /// Checks the previous-input interval stored on each input: which inputs set it, which are
        /// ignored, and how time errors, pauses, eviction and reset affect its anchor.
        /// </summary>
        private static void TestInputIntervals()
        {
            LiveTimelineStream timeline = new LiveTimelineStream(32, 10000L);
            // Magnum, Jump and Ducking are armed as held, so their releases come before any new
            // down. They must not start measuring or raise errors, even at long.MaxValue or at
            // negative ticks.
            timeline.Arm(new[] { Skill.Magnum, Skill.Jump, Skill.Ducking });
            timeline.Append(Skill.Magnum, false, long.MaxValue);
            timeline.Append(Skill.Jump, false, -9L);
            timeline.Append(Skill.Ducking, false, 950L);
            Check(!timeline.HasOrigin && timeline.Count == 0
                && timeline.TimeErrorCount == 0L,
                "Releases before a first new down started measurement or checked ignored timestamps.");

            // The Magnum down at 1000 is the first input and has no interval. The repeat at 999 is
            // earlier but is absorbed without an error, so both lookups must show the first down's
            // empty interval.
            timeline.Append(Skill.Magnum, true, 1000L, "A");
            timeline.Append(Skill.Magnum, true, 999L, "A");
            LiveTimelineEvent repeat = LastInput(timeline);
            LiveTimelineEvent firstDown = LastInput(timeline);
            Check(!repeat.PreviousInputGapMs.HasValue && firstDown.PreviousInputGapMs == null
                && firstDown.PreviousInputSkill == null
                && firstDown.PreviousInputIsDown == null && timeline.TimeErrorCount == 0L,
                "The first input or an auto-repeat acquired a previous interval.");

            // The release at long.MaxValue is ignored, so the down at 1080 measures 80 ms from the
            // down at 1000.
            timeline.Append(Skill.Magnum, false, long.MaxValue, "A");
            timeline.Append(Skill.Magnum, true, 1080L, "A");
            LiveTimelineEvent second = LastInput(timeline);
            Check(second.PreviousInputGapMs == 80L && second.PreviousInputSkill == Skill.Magnum
                && second.PreviousInputIsDown == true && timeline.TimeErrorCount == 0L,
                "An ignored future release moved the interval anchor or blocked a new down.");

            // The DoubleFang down at 1260 is 180 ms after 1080. Its release at -5 is ignored, so
            // the end stays 260 and nothing is held.
            timeline.Append(Skill.DoubleFang, true, 1260L, "S");
            timeline.Append(Skill.DoubleFang, false, -5L, "S");
            LiveTimelineEvent attackRelease = LastInput(timeline);
            Check(attackRelease.PreviousInputGapMs == 180L && timeline.EndMs == 260L
                && timeline.CopyHeldAt(260L).Count == 0,
                "Attack-up filtering changed time, gaps or visible holds.");

            // The charge on the same tick, 1260, gets a 0 ms gap from DoubleFang. Its release at
            // 1410 is a measured input with a 150 ms gap and clears the hold at offset 410.
            timeline.Append(Skill.Ducking, true, 1260L, "D");
            timeline.BeginCycle(Progress(1L, 1260L));
            LiveTimelineEvent charge = LastInput(timeline);
            Check(charge.PreviousInputGapMs == 0L
                && charge.PreviousInputSkill == Skill.DoubleFang,
                "Same-tick measured inputs lost their zero interval.");
            timeline.Append(Skill.Ducking, false, 1410L, "D");
            LiveTimelineEvent release = LastInput(timeline);
            Check(release.PreviousInputGapMs == 150L
                && release.PreviousInputSkill == Skill.Ducking
                && release.PreviousInputIsDown == true
                && timeline.CopyHeldAt(410L).Count == 0,
                "Charge release was not retained as a measured endpoint.");

            // The Jump at 1440 measures 30 ms from the charge release, so its previous input was
            // an up.
            timeline.Append(Skill.Jump, true, 1440L, "C");
            timeline.RecordCycle(Result(1L, 1260L, 180L, true), 1, 440L, 50L);
            LiveTimelineEvent jump = LastInput(timeline);
            Check(jump.PreviousInputGapMs == 30L && jump.PreviousInputIsDown == false,
                "A jump gap did not refer to the previous charge release.");

            // The Jump release is ignored. The next charge at 1470 measures 30 ms from the Jump
            // down, across the cycle boundary.
            timeline.Append(Skill.Jump, false, long.MaxValue, "C");
            timeline.Append(Skill.Ducking, true, 1470L, "D");
            timeline.BeginCycle(Progress(2L, 1470L));
            LiveTimelineEvent nextCharge = LastInput(timeline);
            Check(nextCharge.PreviousInputGapMs == 30L
                && nextCharge.PreviousInputSkill == Skill.Jump,
                "Cycle grouping reset the jump-to-next-charge interval.");

            // The Sway down at 1460 is earlier than the last tick, 1470. It becomes a TimeError
            // event with no interval data and takes the error count to 1.
            timeline.Append(Skill.Sway, true, 1460L, "F");
            LiveTimelineEvent oldTime = timeline.GetEvent(timeline.Count - 1);
            Check(oldTime.Kind == LiveTimelineEventKind.TimeError
                && !oldTime.PreviousInputGapMs.HasValue
                && oldTime.PreviousInputSkill == null
                && timeline.TimeErrorCount == 1L,
                "A timestamp error was stored as a normal interval.");
            // The Sway release at 1471 is accepted but, as the first input after the break, has no
            // interval. After the ignored Magnum release at -1, the Magnum down at 1472 measures 1
            // ms from that release.
            timeline.Append(Skill.Sway, false, 1471L, "F");
            LiveTimelineEvent recovered = LastInput(timeline);
            Check(!recovered.PreviousInputGapMs.HasValue && recovered.PreviousInputIsDown == null,
                "The first input after a time break retained the previous interval anchor.");
            timeline.Append(Skill.Magnum, false, -1L, "A");
            timeline.Append(Skill.Magnum, true, 1472L, "A");
            LiveTimelineEvent afterError = LastInput(timeline);
            Check(afterError.PreviousInputGapMs == 1L
                && afterError.PreviousInputSkill == Skill.Sway
                && afterError.PreviousInputIsDown == false,
                "A new valid interval did not recover after a time error.");

            // After the pause at 1480, rearming carries Ducking, Magnum and Jump as held. The
            // DoubleFang down at 2000 resumes with no interval, and its repeat at 1900 raises no
            // error. At offset 1000 only Ducking may be held.
            timeline.Pause(1480L);
            timeline.Arm(new[] { Skill.Ducking, Skill.Magnum, Skill.Jump });
            timeline.Append(Skill.Jump, false, long.MaxValue);
            timeline.Append(Skill.DoubleFang, true, 2000L, "S");
            timeline.Append(Skill.DoubleFang, true, 1900L, "S");
            LiveTimelineEvent resumed = LastInput(timeline);
            Check(!resumed.PreviousInputGapMs.HasValue && timeline.CopyHeldAt(1000L).Count == 1
                && timeline.CopyHeldAt(1000L).Contains(Skill.Ducking)
                && timeline.TimeErrorCount == 1L,
                "Resume carried a pause gap, an attack hold or a repeated-down error.");

            // No Magnum, DoubleFang or Jump release may remain as an Input event anywhere in the
            // ring.
            foreach (Skill releaseOnly in new[] { Skill.Magnum, Skill.DoubleFang, Skill.Jump })
            {
                for (int i = 0; i < timeline.Count; i++)
                {
                    LiveTimelineEvent candidate = timeline.GetEvent(i);
                    Check(candidate.Kind != LiveTimelineEventKind.Input
                        || candidate.Skill != releaseOnly || candidate.IsDown,
                        "An attack/jump release remained in visible raw input.");
                }
            }

            // Twelve Magnum downs at 0, 10, ..., 110 overflow 8 slots, so indexes 4..11 survive.
            // The first survivor sits at 40, keeps its 10 ms gap and keeps label A, since index 4
            // is below 6.
            LiveTimelineStream retained = new LiveTimelineStream(8, 10000L);
            retained.Arm(null);
            for (int i = 0; i < 12; i++)
            {
                // Eviction and aging must keep the cached label, not relabel it
                // from the current settings.
                retained.Append(Skill.Magnum, true, i * 10L * 1L,
                    i < 6 ? "A" : "Q");
                retained.Append(Skill.Magnum, false, i * 10L + 1L);
            }
            LiveTimelineEvent firstRetained = retained.GetEvent(0);
            Check(retained.Count == 8 && firstRetained.OffsetMs == 40L
                && firstRetained.PreviousInputGapMs == 10L
                && firstRetained.PreviousInputSkill == Skill.Magnum
                && firstRetained.KeyLabel == "A",
                "Ring eviction changed a surviving input's interval or historical key label.");
            // Advance to 20000 puts the retained start at 10000 and evicts every event. The anchor
            // at 110 survives, so a down at 20010 measures 20010 - 110 = 19900.
            retained.Advance(20000L);
            Check(retained.Count == 0, "Time retention did not evict old measured inputs.");
            retained.Append(Skill.Magnum, true, 20010L, "Q");
            LiveTimelineEvent retainedGap = LastInput(retained);
            Check(retainedGap.PreviousInputGapMs == 19900L
                && retainedGap.PreviousInputSkill == Skill.Magnum,
                "Retention incorrectly reset a still-active interval anchor.");
            // After Reset and rearming, a Jump down at 30000 becomes the new origin and has no
            // interval.
            retained.Reset();
            retained.Arm(null);
            retained.Append(Skill.Jump, true, 30000L);
            LiveTimelineEvent afterReset = LastInput(retained);
            Check(!afterReset.PreviousInputGapMs.HasValue
                && retained.OriginTick == 30000L,
                "Reset retained the old interval or origin.");
        }

        /// <summary>
        /// Checks the delay-range snapshots stored in groups, the TrainingFeedback intervals, and
        /// ChartMath bounds, including values that would overflow a long.
        /// </summary>
        private static void TestMinimumSnapshots()
        {
            LiveTimelineStream timeline = new LiveTimelineStream(32, 10000L);
            timeline.Arm(null);
            timeline.Append(Skill.Ducking, true, 1000L);
            CycleProgress progress = Progress(1L, 1000L);
            // The ranges are set before the group begins. Changing progress afterwards must not
            // reach the group's copy.
            progress.ChargeToMagnumMinMs = 60L;
            progress.ChargeToMagnumMaxMs = 80L;
            progress.MagnumToDoubleMinMs = 120L;
            progress.MagnumToDoubleMaxMs = 160L;
            progress.DoubleToReleaseMinMs = 100L;
            progress.DoubleToReleaseMaxMs = 140L;
            timeline.BeginCycle(progress);
            progress.ChargeToMagnumMinMs = 999L;
            progress.ChargeToMagnumMaxMs = progress.MagnumToDoubleMaxMs = progress.DoubleToReleaseMaxMs = 999L;
            Check(timeline.GetCycle(0).ChargeToMagnumMinMs == 60L
                && timeline.GetCycle(0).MagnumToDoubleMinMs == 120L
                && timeline.GetCycle(0).DoubleToReleaseMinMs == 100L
                && timeline.GetCycle(0).ChargeToMagnumMaxMs == 80L
                && timeline.GetCycle(0).MagnumToDoubleMaxMs == 160L
                && timeline.GetCycle(0).DoubleToReleaseMaxMs == 140L,
                "Running groups did not copy the starting delay ranges.");
            // The stages measure 60, 120 and 120 ms. The result's maxima of 70/150/130 differ from
            // the running group's 80/160/140 and must replace them when the group completes.
            timeline.Append(Skill.Magnum, true, 1060L);
            timeline.Append(Skill.DoubleFang, true, 1180L);
            timeline.Append(Skill.Ducking, false, 1300L);
            timeline.Append(Skill.Jump, true, 1440L);
            CycleResult result = Result(1L, 1000L, 440L, true);
            result.ChargeToMagnumMinMs = 60L;
            result.MagnumToDoubleMinMs = 120L;
            result.DoubleToReleaseMinMs = 100L;
            result.ChargeToMagnumMaxMs = 70L;
            result.MagnumToDoubleMaxMs = 150L;
            result.DoubleToReleaseMaxMs = 130L;
            result.ToMagnumMs = 60L;
            result.MagnumToDoubleMs = 120L;
            result.DoubleToReleaseMs = 120L;
            timeline.RecordCycle(result, 1, 440L, 50L);
            Check(timeline.GetCycle(0).ChargeToMagnumMaxMs == 70L
                && timeline.GetCycle(0).MagnumToDoubleMaxMs == 150L
                && timeline.GetCycle(0).DoubleToReleaseMaxMs == 130L
                && timeline.GetCycle(0).GoalPassed,
                "Completed groups did not copy the completed result's upper bounds or valid verdict.");
            // The third interval, 120, lies inside 100..130, so its delta from the minimum is 120
            // - 100 = 20 and its range delta is 0. MinimumReleaseMs is 300 even though the
            // minimums sum to 280, because it carries a separate charge-hold bound.
            TrainingFeedback feedback = TrainingFeedback.Analyze(result);
            Check(feedback.Intervals.Count == 3
                && feedback.Intervals[0].TargetMs == 60L
                && feedback.Intervals[1].TargetMs == 120L
                && feedback.Intervals[2].TargetMs == 100L
                && feedback.Intervals[0].MaximumMs == 70L
                && feedback.Intervals[1].MaximumMs == 150L
                && feedback.Intervals[2].MaximumMs == 130L
                && feedback.Intervals[2].IsWithinRange
                && feedback.Intervals[2].DeltaMs == 20L
                && feedback.Intervals[2].RangeDeltaMs == 0L
                && ChartMath.MinimumReleaseMs(result) == 300m,
                "Interval chart ranges ignored snapshots, a valid delay, or the separate 300 ms hold constraint.");
            // Zeroing the result's ranges and verdict and re-recording must leave the finalized
            // snapshot untouched, and MinimumReleaseMs must stay 300.
            result.ChargeToMagnumMinMs = result.MagnumToDoubleMinMs = result.DoubleToReleaseMinMs = 0L;
            result.ChargeToMagnumMaxMs = result.MagnumToDoubleMaxMs = result.DoubleToReleaseMaxMs = 0L;
            result.JumpConditionsMet = false;
            timeline.RecordCycle(result, 99, 500L, 50L);
            Check(timeline.GetCycle(0).ChargeToMagnumMinMs == 60L
                && timeline.GetCycle(0).MagnumToDoubleMinMs == 120L
                && timeline.GetCycle(0).DoubleToReleaseMinMs == 100L
                && timeline.GetCycle(0).GoalPassed
                && timeline.GetCycle(0).ChargeToMagnumMaxMs == 70L
                && timeline.GetCycle(0).MagnumToDoubleMaxMs == 150L
                && timeline.GetCycle(0).DoubleToReleaseMaxMs == 130L,
                "Later configuration or recovery updates changed a finalized group's range snapshot or verdict.");
            Check(ChartMath.MinimumReleaseMs(result) == 300m,
                "Zero custom minimums removed the independent charge-hold constraint.");
            // An attack-up input at long.MaxValue must not widen the chart axis, which stays at
            // 500.
            result.Inputs.Add(new SkillInput
            { Skill = Skill.Magnum, IsDown = false, OffsetMs = long.MaxValue });
            Check(ChartMath.TimelineMaximum(result) == 500d,
                "A legacy attack-up record expanded the snapshot timeline axis.");
            // Three long.MaxValue minimums add up to more than a long can hold. The expected value
            // is computed in decimal as 3 * long.MaxValue, and the double axis must reach at least
            // that.
            result.ChargeToMagnumMinMs = result.MagnumToDoubleMinMs = result.DoubleToReleaseMinMs = long.MaxValue;
            result.ChargeToMagnumMaxMs = result.MagnumToDoubleMaxMs = result.DoubleToReleaseMaxMs = long.MaxValue;
            decimal expectedMinimum = new decimal(3L) * long.MaxValue;
            Check(ChartMath.MinimumReleaseMs(result) == expectedMinimum
                && ChartMath.TimelineMaximum(result) >= (double)expectedMinimum,
                "Large custom minimums overflowed the cumulative reference markers or axis.");
        }

        /// <summary>
        /// SharedAttackKey is a setting copied when the group begins. SharedAttackInput marks an
        /// observed combined press and may be set on a running group but not cleared.
        /// </summary>
        private static void TestSharedAttackSnapshots()
        {
            LiveTimelineStream timeline = new LiveTimelineStream(32, 10000L);
            timeline.Arm(null);
            timeline.Append(Skill.Ducking, true, 1000L, "D");
            CycleProgress progress = Progress(1L, 1000L);
            progress.SharedAttackKey = true;
            progress.MagnumToDoubleMinMs = 180L;
            progress.MagnumToDoubleMaxMs = 200L;
            timeline.BeginCycle(progress);
            Check(timeline.GetCycle(0).SharedAttackKey
                && !timeline.GetCycle(0).SharedAttackInput,
                "A shared-key setting was incorrectly treated as an actual combined press.");
            // Magnum and DoubleFang on the same tick, 1080, give a 0 ms interval. Beginning again
            // with SharedAttackInput set updates the running group but keeps the 180 ms stage
            // minimum.
            timeline.Append(Skill.Magnum, true, 1080L, "A");
            timeline.Append(Skill.DoubleFang, true, 1080L, "A");
            progress.SharedAttackInput = true;
            timeline.BeginCycle(progress);
            Check(timeline.GetCycle(0).SharedAttackInput
                && timeline.GetCycle(0).MagnumToDoubleMinMs == 180L
                && LastInput(timeline).PreviousInputGapMs == 0L,
                "A running combined press lost its actual zero interval or changed the stored stage range.");

            // Clearing both flags on the source and beginning again must not erase them from the
            // group.
            progress.SharedAttackKey = false;
            progress.SharedAttackInput = false;
            timeline.BeginCycle(progress);
            Check(timeline.GetCycle(0).SharedAttackKey
                && timeline.GetCycle(0).SharedAttackInput,
                "A later source change erased the starting mode or an observed combined press.");
            timeline.Append(Skill.Ducking, false, 1300L, "D");
            timeline.Append(Skill.Jump, true, 1440L, "C");
            // The completed result has Magnum to DoubleFang at 0 ms, outside 180..200, but its
            // conditions are met. The group must pass and keep both flags and the range.
            CycleResult result = Result(1L, 1000L, 440L, true);
            result.SharedAttackKey = true;
            result.SharedAttackInput = true;
            result.ToMagnumMs = 80L;
            result.MagnumToDoubleMs = 0L;
            result.DoubleToReleaseMs = 220L;
            result.MagnumToDoubleMinMs = 180L;
            result.MagnumToDoubleMaxMs = 200L;
            timeline.RecordCycle(result, 1, 440L, 50L);
            LiveTimelineCycle cycle = timeline.GetCycle(0);
            Check(cycle.GoalPassed && cycle.SharedAttackKey && cycle.SharedAttackInput
                && cycle.MagnumToDoubleMinMs == 180L
                && cycle.MagnumToDoubleMaxMs == 200L,
                "A completed combined press lost its acceptance flag, range snapshot, or successful verdict.");
            // A later re-record with the flags and verdict cleared must leave the snapshot as it
            // was.
            result.SharedAttackKey = false;
            result.SharedAttackInput = false;
            result.JumpConditionsMet = false;
            timeline.RecordCycle(result, 99, 500L, 50L);
            Check(cycle.GoalPassed && cycle.SharedAttackKey && cycle.SharedAttackInput,
                "A later recovery update rewrote a completed shared-attack snapshot or verdict.");
        }

        /// <summary>
        /// Checks finite upper bounds: a default summary has none, an engine-configured maximum
        /// produces a late-stage failure, and later source changes must not rewrite that failure.
        /// </summary>
        private static void TestRangeFailureSnapshots()
        {
            // A group built directly must report long.MaxValue for every maximum, meaning no upper
            // limit.
            LiveTimelineCycle legacy = new LiveTimelineCycle();
            Check(legacy.ChargeToMagnumMaxMs == long.MaxValue
                && legacy.MagnumToDoubleMaxMs == long.MaxValue
                && legacy.DoubleToReleaseMaxMs == long.MaxValue,
                "A legacy cycle summary introduced an upper limit.");

            LiveTimelineStream stream = new LiveTimelineStream(32, 10000L);
            TimingEngine engine = new TimingEngine();
            // The checks below confirm that 150..160 applies to the DoubleFang-to-release stage.
            engine.ConfigureDelayRanges(80L, 100L, 180L, 200L, 150L, 160L);
            CycleResult completed = null;
            engine.JumpCompleted += delegate(CycleResult result)
            {
                completed = result;
                stream.RecordCycle(result, 1, 440L, 50L);
            };
            stream.Arm(null);
            Action<Skill, bool, long> feed = delegate(Skill skill, bool down, long tick)
            {
                stream.Append(skill, down, tick);
                engine.Feed(skill, down, tick);
                if (engine.Progress != null && !engine.Progress.JumpAt.HasValue)
                    stream.BeginCycle(engine.Progress);
            };
            // Charge to Magnum is 80 ms and Magnum to DoubleFang is 180 ms, both inside their
            // 80..100 and 180..200 ranges.
            feed(Skill.Ducking, true, 1000L);
            feed(Skill.Magnum, true, 1080L);
            feed(Skill.DoubleFang, true, 1260L);
            // The actual stage is 161 ms, inside 440 ms, but outside 150-160 ms.
            feed(Skill.Ducking, false, 1421L);
            feed(Skill.Jump, true, 1440L);
            LiveTimelineCycle cycle = stream.GetCycle(0);
            // The expected tag records 161 against 150..160 with a delta of 161 - 160 = +1,
            // measured from the maximum, not the minimum.
            Check(completed != null && cycle.State == LiveTimelineCycleState.Failure
                && cycle.JumpCompletionMs == 440L
                && cycle.DoubleToReleaseMaxMs == 160L
                && cycle.FailureTags.Count == 1
                && cycle.PrimaryTag == "3단계 늦음"
                && cycle.FailureTags[0].Kind == CycleViolationKind.DoubleToRelease
                && cycle.FailureTags[0].ActualMs == 161L
                && cycle.FailureTags[0].MinimumMs == 150L
                && cycle.FailureTags[0].MaximumMs == 160L
                && cycle.FailureTags[0].DeltaMs == 1L,
                "A cycle inside the total goal lost its finite upper-bound failure or range snapshot.");
            // Reconfiguring the engine, lifting the source maximum, flipping the verdict and
            // re-recording with a different attempt, target and last argument must not change the
            // captured failure.
            string details = cycle.FailureDetails;
            engine.ConfigureMinimumDelays(0L, 0L, 0L);
            completed.DoubleToReleaseMaxMs = long.MaxValue;
            completed.JumpConditionsMet = true;
            completed.Violations = new System.Collections.ObjectModel.ReadOnlyCollection<CycleViolation>(
                new List<CycleViolation>());
            stream.RecordCycle(completed, 99, 500L, 100L);
            Check(cycle.State == LiveTimelineCycleState.Failure
                && cycle.DoubleToReleaseMaxMs == 160L
                && cycle.PrimaryTag == "3단계 늦음"
                && cycle.FailureTags[0].MaximumMs == 160L
                && cycle.FailureDetails == details
                && cycle.TargetCycleMs == 440L,
                "Changing a source upper bound or verdict rewrote a completed range failure.");
        }

        /// <summary>
        /// Throws with the LiveTimeline prefix on the first false condition and counts only the
        /// checks that pass.
        /// </summary>
        private static void Check(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("LiveTimeline: " + message);
            checks++;
        }
    }
}
