/*
 * Runs the timing trainer's self-checks: Run calls each group of checks in turn, and every group
 * passes named delegates to Check. Check runs a delegate, adds one to the shared pass counter when
 * it returns, and records "name: message" when it throws. Most engine checks build a Session,
 * whose TimingEngine handlers append JumpCompleted results to Jumps and CycleFinished results to
 * References, then feed key downs and ups at chosen millisecond timestamps through Attempt,
 * Finish, Tap and FinishShared. Guide checks use GuideSession, which gives a TimingGuide a
 * hand-set clock, a playback gate and recording callbacks. The assertion helpers throw
 * InvalidOperationException, so a failed check never stops the checks after it, and Run throws
 * only after every group has run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
namespace MagPang {
/// <summary>
/// Every member except Run is private, and the class keeps no static state. Each call to Run
/// therefore builds fresh engines, meters and guides.
/// </summary>
public static class SelfTests {
    /// <summary>
    /// The pass counter is passed by ref through every group, so it ends as one running total, and
    /// the failures list collects messages from all groups. No group depends on another's results,
    /// because every check creates its own objects.
    /// </summary>
    public static string Run() {
        int passed = 0;
        List<string> failures = new List<string>();
        CheckSequences(ref passed, failures);
        CheckRestartRules(ref passed, failures);
        CheckSnapshots(ref passed, failures);
        CheckTrackedInputsAndMinimums(ref passed, failures);
        CheckAdditionalConfiguration(ref passed, failures);
        CheckDelayRanges(ref passed, failures);
        CheckSharedAttackKey(ref passed, failures);
        CheckPhysicalKeyNormalization(ref passed, failures);
        CheckViolations(ref passed, failures);
        CheckGoalsAndFeedback(ref passed, failures);
        CheckSessions(ref passed, failures);
        CheckSettingsAndCharts(ref passed, failures);
        CheckGuideScheduling(ref passed, failures);
        CheckGuideSettings(ref passed, failures);
        // When anything failed, the exception message gives both counts and then each failure on
        // its own CRLF-separated line, for example "Self-tests failed: 140 passed, 2 failed."
        // followed by two lines. No value is returned in that case.
        if (failures.Count > 0) throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
            "Self-tests failed: {0} passed, {1} failed.\r\n{2}", passed, failures.Count, string.Join("\r\n", failures.ToArray())));
        // The list of categories in the success text is fixed wording; only the pass count is
        // computed.
        return string.Format(CultureInfo.InvariantCulture,
            "PASS: {0} sequence, restart-gap, failure-tag, jump-completion, snapshot, goal, CPS, clock, guide and settings tests.", passed);
    }

    /// <summary>
    /// The sequence checks rely on the engine defaults that the expected values imply: inclusive
    /// minima of 80 ms from charge to Magnum, 180 ms from Magnum to Double and 150 ms from Double
    /// to release, plus a 300 ms charge hold. The standard attempt presses charge at 0, Magnum at
    /// 80 and Double at 260, releases at 410 and jumps at 440, which meets each minimum exactly.
    /// </summary>
    private static void CheckSequences(ref int passed, List<string> failures) {
        // The first jump in a session has no earlier jump to measure from. RestartGapMs must
        // therefore stay null instead of being computed against zero, and no restart violation may
        // appear.
        Check("the first attempt has no invented previous-jump interval", delegate() {
            Session session = Attempt(Skill.Ducking, 0, 80, 260, 410, 440);
            Require(!Jump(session).RestartGapMs.HasValue && Jump(session).Violations.Count == 0, "first attempt has no previous completion");
        }, ref passed, failures);
        // Traces the standard attempt: 80-0=80, 260-80=180, 410-260=150, a hold of 410-0=410, a
        // wait of 440-410=30 and a completion of 440. CycleMs and RecoveryMs need a following
        // charge, so they stay null, no reference is raised, and the engine waits in AwaitRestart.
        Check("normal 440 ms cycle completes at jump down", delegate() {
            Session session = Attempt(Skill.Ducking, 0, 80, 260, 410, 440);
            CycleResult result = Jump(session);
            Valid(result); Equal(result.JumpCompletionMs, 440, "completed duration"); Equal(result.ToMagnumMs, 80, "charge to Magnum"); Equal(result.MagnumToDoubleMs, 180, "Magnum to Double"); Equal(result.DoubleToReleaseMs, 150, "Double to release"); Equal(result.ChargeHoldMs, 410, "charge hold"); Equal(result.ReleaseToJumpMs, 30, "DS cancel");
            Require(!result.CycleMs.HasValue && !result.RecoveryMs.HasValue, "restart is not required for completion");
            Require(session.References.Count == 0, "jump must not fabricate a restart event");
            Require(session.Engine.Stage == CycleStage.AwaitRestart, "completed attempt awaits optional next start");
        }, ref passed, failures);
        // The second charge lands at 440, the same millisecond as the first jump. The reference
        // for attempt one gets CycleMs 440 (from 0 to 440) and keeps its own AttemptId and an
        // empty violation list. The new attempt starts with RestartGapMs 0 and later fails with
        // exactly one RestartGap violation, because 0 is below 30.
        Check("same-time restart preserves the previous completion and fails only the new attempt", delegate() {
            Session session = Attempt(Skill.Ducking, 0, 80, 260, 410, 440);
            session.Engine.Feed(Skill.Ducking, true, 440);
            CycleResult reference = Reference(session);
            Valid(reference); Equal(reference.CycleMs, 440, "reference cadence");
            Equal(reference.AttemptId, session.Jumps[0].AttemptId, "previous completion identity");
            Equal(session.Engine.Progress.RestartGapMs, 0, "new start gap");
            Finish(session, Skill.Ducking, 440, 80, 260, 410, 440);
            Require(session.Jumps.Count == 2, "early start remains measurable");
            Invalid(session.Jumps[1]); Require(session.Jumps[1].Violations.Count == 1 && session.Jumps[1].Violations[0].Kind == CycleViolationKind.RestartGap, "restart violation belongs only to the second attempt");
            Require(reference.Violations.Count == 0 && session.Jumps[0].Violations.Count == 0, "previous judgement stays frozen");
        }, ref passed, failures);
        // Starting at 1000, the first jump lands at 1440, so a charge at 1470 gives a gap of
        // exactly 30, which must pass. That second attempt jumps at 1910, and the charge at 1940
        // raises the second reference with Number 2, so numbering counts references rather than
        // charges.
        Check("consecutive cycles complete once each after the exact 30 ms restart gap", delegate() {
            Session session = Attempt(Skill.Ducking, 1000, 80, 260, 410, 440);
            session.Engine.Feed(Skill.Ducking, true, 1470);
            Finish(session, Skill.Ducking, 1470, 80, 260, 410, 440);
            Require(session.Jumps.Count == 2 && session.References.Count == 1, "second jump completes immediately");
            Valid(session.Jumps[0]); Valid(session.Jumps[1]); Equal(session.Jumps[1].RestartGapMs, 30, "exact restart minimum"); Equal(session.Jumps[1].StartedAt, 1470, "second start");
            session.Engine.Feed(Skill.Ducking, true, 1940);
            Require(session.References.Count == 2, "both cadence references remain available"); Equal(session.References[1].Number, 2, "reference result numbering");
        }, ref passed, failures);
        // Sway is the second charge skill. ChargeSkill must keep Sway even though the display
        // settings merge both charges into one row. The Ducking charge at 470 comes 30 ms after
        // the Sway jump at 440, so it passes the restart minimum as well.
        Check("Sway can complete a cycle and switch to Ducking", delegate() {
            Session session = Attempt(Skill.Sway, 0, 80, 260, 410, 440);
            Valid(Jump(session)); Require(Jump(session).ChargeSkill == Skill.Sway, "Sway identity must survive the merged display row");
            session.Engine.Feed(Skill.Ducking, true, 470);
            Finish(session, Skill.Ducking, 470, 80, 260, 410, 440);
            Require(session.Jumps.Count == 2 && session.Jumps[1].ChargeSkill == Skill.Ducking, "charge skill changes per attempt");
            Valid(session.Jumps[1]);
        }, ref passed, failures);

        // Each of these three checks moves one action a single millisecond earlier. Magnum at 79
        // gives 79 against 80, Double at 259 gives 259-80=179 against 180, and release at 409
        // gives 409-260=149 against 150. The measured value must still be reported in each case.
        Check("Magnum one millisecond early invalidates jump completion", delegate() {
            Session session = Attempt(Skill.Ducking, 0, 79, 260, 410, 440);
            Invalid(Jump(session)); Equal(Jump(session).ToMagnumMs, 79, "early Magnum interval");
        }, ref passed, failures);
        Check("Double one millisecond early invalidates jump completion", delegate() {
            Session session = Attempt(Skill.Ducking, 0, 80, 259, 410, 440);
            Invalid(Jump(session)); Equal(Jump(session).MagnumToDoubleMs, 179, "early Double interval");
        }, ref passed, failures);
        Check("charge release one millisecond early invalidates jump completion", delegate() {
            Session session = Attempt(Skill.Ducking, 0, 80, 260, 409, 440);
            Invalid(Jump(session)); Equal(Jump(session).DoubleToReleaseMs, 149, "early release interval");
        }, ref passed, failures);
        // Both attempts also fail stage three (299-260=39 and 300-260=40, against 150), so both
        // are invalid. The 299 ms hold adds exactly one error more than the 300 ms hold, which
        // shows that the hold limit is inclusive and counted apart from stage three.
        Check("charge hold has an independent inclusive 300 ms minimum", delegate() {
            CycleResult shortHold = Jump(Attempt(Skill.Ducking, 0, 80, 260, 299, 329));
            CycleResult exactHold = Jump(Attempt(Skill.Ducking, 0, 80, 260, 300, 330));
            Invalid(shortHold); Invalid(exactHold); Equal(shortHold.ChargeHoldMs, 299, "short hold"); Equal(exactHold.ChargeHoldMs, 300, "exact hold");
            Require(shortHold.Errors.Count == exactHold.Errors.Count + 1, "299 ms adds exactly one hold error");
        }, ref passed, failures);
        // Pressing Double straight after the charge skips Magnum. The engine is expected to abort
        // with exactly one reference and no jump, and neither the completion time nor the
        // Magnum-to-Double interval may be filled in.
        Check("Double before Magnum aborts without a completion", delegate() {
            Session session = new Session();
            session.Engine.Feed(Skill.Ducking, true, 0);
            Tap(session, Skill.DoubleFang, 80);
            Require(session.Jumps.Count == 0, "wrong order must not complete a jump");
            CycleResult result = Reference(session);
            Invalid(result); Require(!result.JumpCompletionMs.HasValue && !result.MagnumToDoubleMs.HasValue, "missing actions must not be invented");
        }, ref passed, failures);
        // Jump and charge release share timestamp 440 but are fed in the wrong order. Feed order
        // decides rather than the timestamp, so a jump before the release aborts the attempt.
        Check("jump before charge release aborts even at the same timestamp", delegate() {
            Session session = new Session();
            session.Engine.Feed(Skill.Ducking, true, 0);
            Tap(session, Skill.Magnum, 80); Tap(session, Skill.DoubleFang, 260); Tap(session, Skill.Jump, 440);
            session.Engine.Feed(Skill.Ducking, false, 440);
            Require(session.Jumps.Count == 0, "incorrect ordering cannot produce a jump completion");
            Invalid(Reference(session));
        }, ref passed, failures);
        // The release comes at 410, but Sway starts at 440 without a jump, so the reference
        // carries CycleMs 440 and no completion. The Sway press starts a new attempt that
        // completes normally; with no earlier jump, it has no restart gap that could fail.
        Check("missing jump followed by a new charge is incomplete", delegate() {
            Session session = new Session();
            session.Engine.Feed(Skill.Ducking, true, 0); Tap(session, Skill.Magnum, 80); Tap(session, Skill.DoubleFang, 260); session.Engine.Feed(Skill.Ducking, false, 410); session.Engine.Feed(Skill.Sway, true, 440);
            CycleResult result = Reference(session);
            Invalid(result); Require(session.Jumps.Count == 0 && !result.JumpCompletionMs.HasValue, "a cadence reference is not a completed cycle"); Equal(result.CycleMs, 440, "optional cadence reference on incomplete attempt");
            Finish(session, Skill.Sway, 440, 80, 260, 410, 440);
            Valid(Jump(session));
        }, ref passed, failures);
        // A second Ducking down at 440, while Ducking is still held, is a key repeat rather than a
        // release followed by a new charge. Nothing is emitted, and the stage stays AwaitRelease.
        Check("missing release cannot be replaced by repeated charge down", delegate() {
            Session session = new Session();
            session.Engine.Feed(Skill.Ducking, true, 0); Tap(session, Skill.Magnum, 80); Tap(session, Skill.DoubleFang, 260);
            session.Engine.Feed(Skill.Ducking, true, 440);
            Require(session.Jumps.Count == 0 && session.References.Count == 0, "held charge repeat cannot complete an attempt");
            Require(session.Engine.Stage == CycleStage.AwaitRelease, "actual key release remains necessary");
        }, ref passed, failures);
        // Pressing Sway at 10 while Ducking is held is an overlap, which aborts into Recovery.
        // Releasing Ducking at 20 is not enough; only when Sway is also released at 30 does the
        // engine return to Idle and accept the charge at 100.
        Check("overlapping charges recover only after both are released", delegate() {
            Session session = new Session();
            session.Engine.Feed(Skill.Ducking, true, 0); session.Engine.Feed(Skill.Sway, true, 10);
            Invalid(Reference(session)); Require(session.Engine.Stage == CycleStage.Recovery, "overlap enters recovery");
            session.Engine.Feed(Skill.Ducking, false, 20); Require(session.Engine.Stage == CycleStage.Recovery, "Sway remains held");
            session.Engine.Feed(Skill.Sway, false, 30); Require(session.Engine.Stage == CycleStage.Idle, "both charges released");
            session.Engine.Feed(Skill.Ducking, true, 100); Finish(session, Skill.Ducking, 100, 80, 260, 410, 440); Valid(Jump(session));
        }, ref passed, failures);
        // Reset can be given the keys that are already down, and the engine stays in Recovery
        // until each of them is released. A Ducking press and release in the meantime starts
        // nothing. Magnum's release at 20 finally gives Idle without producing any result.
        Check("reset waits for every initially held mapped key", delegate() {
            Session session = new Session();
            session.Engine.Reset(new Skill[] { Skill.Ducking, Skill.Magnum });
            session.Engine.Feed(Skill.Ducking, true, 0); session.Engine.Feed(Skill.Ducking, false, 10);
            Require(session.Engine.Stage == CycleStage.Recovery, "held Magnum still blocks restart");
            session.Engine.Feed(Skill.Magnum, false, 20);
            Require(session.Engine.Stage == CycleStage.Idle && session.Jumps.Count == 0, "initial releases do not complete a cycle");
            session.Engine.Feed(Skill.Sway, true, 100); Finish(session, Skill.Sway, 100, 80, 260, 410, 440); Valid(Jump(session));
        }, ref passed, failures);
        // Attempt IDs must keep rising across Reset: the completed attempt, then the partial one
        // started at 440, then the one started after Reset. Reference numbering, by contrast,
        // starts again at 1 after Reset, which the final equality on References[1] checks.
        Check("reset clears partial progress without reusing attempt identities", delegate() {
            Session session = Attempt(Skill.Ducking, 0, 80, 260, 410, 440);
            long firstId = Jump(session).AttemptId;
            session.Engine.Feed(Skill.Ducking, true, 440);
            long partialId = session.Engine.Progress.AttemptId;
            session.Engine.Reset();
            Require(session.Engine.Progress == null && session.Engine.Stage == CycleStage.Idle, "reset clears state");
            session.Engine.Feed(Skill.Sway, true, 0);
            Require(session.Engine.Progress.AttemptId > partialId && partialId > firstId, "attempt identity is never reused by reset");
            Finish(session, Skill.Sway, 0, 80, 260, 410, 440); session.Engine.Feed(Skill.Sway, true, 440); Equal(session.References[1].Number, 1, "reference numbering resets independently");
        }, ref passed, failures);
    }

    /// <summary>
    /// The restart checks measure from the previous jump down to the next charge down, against an
    /// inclusive 30 ms minimum.
    /// </summary>
    private static void CheckRestartRules(ref int passed, List<string> failures) {
        // The gaps 29, 30 and 31 sit on both sides of the 30 ms minimum. The loop value is copied
        // into a local, so each anonymous delegate holds its own value.
        foreach (long gap in new long[] { 29, 30, 31 }) {
            long restartGap = gap;
            Check("restart boundary " + restartGap + " ms", delegate() {
                Session session = Attempt(Skill.Ducking, 0, 80, 260, 410, 440);
                long restart = 440 + restartGap;
                session.Engine.Feed(Skill.Sway, true, restart);
                Finish(session, Skill.Sway, restart, 80, 260, 410, 440);
                CycleResult attempt = session.Jumps[1]; Equal(attempt.RestartGapMs, restartGap, "observed restart gap"); Require(attempt.IsValid == (restartGap >= 30), "inclusive restart minimum");
                Valid(session.Jumps[0]);
                // Only gap 29 reaches this branch, so the expected ActualMs is written as 29 and
                // DeltaMs as 29-30=-1. The label must match the engine's restart label text
                // exactly.
                if (restartGap < 30) { Require(attempt.Violations.Count == 1, "one restart violation"); CycleViolation violation = attempt.Violations[0]; Require(violation.Kind == CycleViolationKind.RestartGap && violation.Label == "재시작 빠름", "restart tag"); Equal(violation.ActualMs, 29, "restart actual"); Equal(violation.MinimumMs, 30, "restart minimum"); Equal(violation.DeltaMs, -1, "restart signed difference"); }
            }, ref passed, failures);
        }
        // A release and a jump both at 410 pass, giving ReleaseToJumpMs 0. The completion of 410
        // is below the 440 goal floor, however, so IsPass fails and Analyze returns a single
        // GoalTooEarly tag with no stage tags.
        Check("release followed by jump at the same timestamp is valid", delegate() {
            Session session = Attempt(Skill.Ducking, 0, 80, 260, 410, 410); Valid(Jump(session)); Equal(Jump(session).ReleaseToJumpMs, 0, "same-time release before jump");
            Require(!TrainingGoal.IsPass(Jump(session), 440, 50), "410 ms remains below the total-goal floor");
            IList<CycleViolation> tags = TrainingJudgement.Analyze(Jump(session), 440, 50); Require(tags.Count == 1 && tags[0].Kind == CycleViolationKind.GoalTooEarly, "the goal is the only failed condition");
        }, ref passed, failures);
        // Jumping at 1000 leaves a wait of 1000-410=590 ms. The engine sets no cap on that wait,
        // so the attempt stays valid and only the goal fails, since 1000 is above 440+50=490.
        Check("release-to-jump waiting has no independent maximum", delegate() {
            Session session = Attempt(Skill.Ducking, 0, 80, 260, 410, 1000); Valid(Jump(session)); Equal(Jump(session).ReleaseToJumpMs, 590, "actual wait remains available");
            IList<CycleViolation> tags = TrainingJudgement.Analyze(Jump(session), 440, 50); Require(tags.Count == 1 && tags[0].Kind == CycleViolationKind.GoalTooLate, "a long wait fails only the chosen total goal");
        }, ref passed, failures);
        // ConfigureDSCancel can still be called, but neither a 100..120 window, which a 0 ms wait
        // would miss, nor a 0..0 window, which a 590 ms wait would miss, may reject an attempt.
        // After Reset, the Sway attempt has no restart gap to judge.
        Check("legacy DS configuration is ignored by the current judgement", delegate() {
            Session session = new Session();
            session.Engine.ConfigureDSCancel(100, 120);
            session.Engine.Feed(Skill.Ducking, true, 0); Finish(session, Skill.Ducking, 0, 80, 260, 410, 410);
            Valid(Jump(session)); Require(Jump(session).Violations.Count == 0, "legacy DS bounds must not reject the same-time jump");
            session.Engine.Reset(); session.Engine.ConfigureDSCancel(0, 0);
            session.Engine.Feed(Skill.Sway, true, 1000); Finish(session, Skill.Sway, 1000, 80, 260, 410, 1000); Valid(session.Jumps[1]);
        }, ref passed, failures);
        // The first attempt fails because Magnum came at 79, but its jump at 440 still serves as
        // the anchor. The Sway charge at 469 therefore gives a 29 ms gap, and the second attempt
        // carries only the RestartGap violation, none of the first attempt's stage failure.
        Check("a failed completed jump still anchors the following restart interval", delegate() {
            Session session = Attempt(Skill.Ducking, 0, 79, 260, 410, 440);
            Invalid(Jump(session));
            session.Engine.Feed(Skill.Sway, true, 469);
            Finish(session, Skill.Sway, 469, 80, 260, 410, 440);
            Invalid(session.Jumps[1]); Equal(session.Jumps[1].RestartGapMs, 29, "failed previous jump still occurred");
            Require(session.Jumps[1].Violations.Count == 1 && session.Jumps[1].Violations[0].Kind == CycleViolationKind.RestartGap, "previous phase failure must not leak into the new attempt");
        }, ref passed, failures);
        // Magnum pressed at 450, after the jump, closes the progress (Progress null, stage Idle)
        // and raises a reference that stays valid. The jump at 440 must remain the anchor, so Sway
        // at 460 gets a 20 ms gap and fails, while the frozen violation lists stay empty.
        Check("post-jump abort does not forget the last completed jump", delegate() {
            Session session = Attempt(Skill.Ducking, 0, 80, 260, 410, 440);
            Tap(session, Skill.Magnum, 450);
            Require(session.Engine.Progress == null && session.Engine.Stage == CycleStage.Idle, "post-jump error closes progress");
            Valid(Reference(session));
            session.Engine.Feed(Skill.Sway, true, 460); Finish(session, Skill.Sway, 460, 80, 260, 410, 440);
            Invalid(session.Jumps[1]); Equal(session.Jumps[1].RestartGapMs, 20, "anchor survives post-jump abort");
            Require(session.Jumps[0].Violations.Count == 0 && session.References[0].Violations.Count == 0, "completed tag snapshot stays empty despite later raw errors");
        }, ref passed, failures);
        // After Reset the next attempt begins a new segment. It gets no restart gap at all, rather
        // than 100-440, while its AttemptId still exceeds the first attempt's.
        Check("reset starts a new measurement segment without a previous-jump condition", delegate() {
            Session session = Attempt(Skill.Ducking, 0, 80, 260, 410, 440);
            session.Engine.Reset(); session.Engine.Feed(Skill.Ducking, true, 100); Finish(session, Skill.Ducking, 100, 80, 260, 410, 440);
            Valid(session.Jumps[1]); Require(!session.Jumps[1].RestartGapMs.HasValue, "reset clears only the previous-segment anchor"); Require(session.Jumps[1].AttemptId > session.Jumps[0].AttemptId, "attempt IDs remain unique across reset");
        }, ref passed, failures);
        // Jump goes down at 440, repeats at 460 while held, and is released at 461. Only the fresh
        // press at 440 counts as the anchor, so Sway at 470 gives a gap of 30 and passes, rather
        // than 10 measured from the repeat.
        Check("jump repeat cannot move the restart anchor", delegate() {
            Session session = new Session();
            session.Engine.Feed(Skill.Ducking, true, 0); Tap(session, Skill.Magnum, 80); Tap(session, Skill.DoubleFang, 260); session.Engine.Feed(Skill.Ducking, false, 410);
            session.Engine.Feed(Skill.Jump, true, 440); session.Engine.Feed(Skill.Jump, true, 460); session.Engine.Feed(Skill.Jump, false, 461);
            session.Engine.Feed(Skill.Sway, true, 470); Finish(session, Skill.Sway, 470, 80, 260, 410, 440);
            Valid(session.Jumps[1]); Equal(session.Jumps[1].RestartGapMs, 30, "fresh jump down is the anchor");
        }, ref passed, failures);
        // Release at 410, jump at 490, Sway at 510: the release-to-start time is 100 ms but the
        // jump-to-start gap is 20, and the 20 decides the failure.
        Check("restart is measured from jump rather than charge release", delegate() {
            Session session = Attempt(Skill.Ducking, 0, 80, 260, 410, 490);
            Valid(Jump(session)); session.Engine.Feed(Skill.Sway, true, 510); Finish(session, Skill.Sway, 510, 80, 260, 410, 440);
            Invalid(session.Jumps[1]); Equal(session.Jumps[1].RestartGapMs, 20, "release-to-start 100 ms does not satisfy jump-to-start 30 ms");
        }, ref passed, failures);
        // The basis changes only the reference's RecoveryMs: the Release basis gives 470-410=60
        // and the Jump basis gives 470-440=30. In both cases the second attempt's RestartGapMs is
        // 30 and it passes.
        Check("legacy recovery basis changes only reference metadata", delegate() {
            foreach (RecoveryBasis basis in new RecoveryBasis[] { RecoveryBasis.Release, RecoveryBasis.Jump }) {
                Session session = new Session(); session.Engine.Basis = basis;
                session.Engine.Feed(Skill.Ducking, true, 0); Finish(session, Skill.Ducking, 0, 80, 260, 410, 440); session.Engine.Feed(Skill.Sway, true, 470);
                CycleResult reference = Reference(session); Valid(reference); Equal(reference.RecoveryMs, basis == RecoveryBasis.Release ? 60 : 30, "reference basis");
                Finish(session, Skill.Sway, 470, 80, 260, 410, 440); Valid(session.Jumps[1]); Equal(session.Jumps[1].RestartGapMs, 30, "restart condition does not depend on the legacy basis");
            }
        }, ref passed, failures);
        // Magnum at 430 arrives after the jump at 440, so the clock has gone backward; the
        // progress is closed and the reference is valid. Sway at 435 must still be measured from
        // 440, giving -5 and one RestartGap violation, rather than treating the earlier timestamp
        // as a new anchor.
        Check("clock reversal after completion cannot move the restart anchor backward", delegate() {
            Session session = Attempt(Skill.Ducking, 0, 80, 260, 410, 440);
            session.Engine.Feed(Skill.Magnum, true, 430); session.Engine.Feed(Skill.Magnum, false, 431); Valid(Reference(session));
            session.Engine.Feed(Skill.Sway, true, 435); Finish(session, Skill.Sway, 435, 80, 260, 410, 440);
            Invalid(session.Jumps[1]); Equal(session.Jumps[1].RestartGapMs, -5, "last real jump remains at 440 ms");
            Require(session.Jumps[1].Violations.Count == 1 && session.Jumps[1].Violations[0].Kind == CycleViolationKind.RestartGap, "clock resynchronization cannot invent a valid restart gap");
            Require(session.Jumps[0].Violations.Count == 0 && session.References[0].Violations.Count == 0, "the prior completed judgement remains frozen");
        }, ref passed, failures);
        Check("after a clock reversal the next jump becomes the restart anchor", delegate() {
            // The first attempt runs from 10000 and jumps at 10440; the Magnum tap at 0 then turns
            // the clock back.
            Session session = Attempt(Skill.Ducking, 10000, 80, 260, 410, 440);
            // The clock restarts near 0. The first attempt on it still meets the old 10440 ms
            // jump, but the one after it is measured from the new jump at 540: 600-540=60.
            Tap(session, Skill.Magnum, 0); session.Engine.Feed(Skill.Ducking, true, 100); Finish(session, Skill.Ducking, 100, 80, 260, 410, 440);
            // Jumps now holds three entries: the first run, the Ducking attempt on the new clock,
            // and this Sway attempt at index 2.
            session.Engine.Feed(Skill.Sway, true, 600); Finish(session, Skill.Sway, 600, 80, 260, 410, 440);
            Valid(session.Jumps[2]); Equal(session.Jumps[2].RestartGapMs, 60, "gap from the jump on the new clock");
        }, ref passed, failures);
    }

    /// <summary>
    /// The snapshot checks look at what each emitted result records in Inputs, and at whether
    /// results stay independent of the engine and of each other.
    /// </summary>
    private static void CheckSnapshots(ref int passed, List<string> failures) {
        // Only fresh downs and the charge release are recorded: Ducking at 0, Magnum at 80, Double
        // at 260, Ducking up at 410 and Jump at 440, five inputs in all. The repeats at 10, 81 and
        // 441, the Magnum up at 82 and the Jump up at 445 leave no trace. The JumpCompleted result
        // does not use up a reference number, so the first reference is number 1.
        Check("repeat notifications and jump key-up do not add completions", delegate() {
            Session session = new Session(); session.Engine.Feed(Skill.Ducking, true, 0); session.Engine.Feed(Skill.Ducking, true, 10);
            session.Engine.Feed(Skill.Magnum, true, 80); session.Engine.Feed(Skill.Magnum, true, 81); session.Engine.Feed(Skill.Magnum, false, 82);
            Tap(session, Skill.DoubleFang, 260); session.Engine.Feed(Skill.Ducking, false, 410);
            session.Engine.Feed(Skill.Jump, true, 440); session.Engine.Feed(Skill.Jump, true, 441); session.Engine.Feed(Skill.Jump, false, 445);
            Require(session.Jumps.Count == 1 && session.References.Count == 0, "only one jump-down completion");
            Require(Jump(session).Inputs.Count == 5, "repeats and later key-up are absent from the immediate snapshot");
            session.Engine.Feed(Skill.Ducking, true, 470); Equal(Reference(session).Number, 1, "immediate event does not consume reference numbering");
        }, ref passed, failures);
        // The jump key is still held when Ducking starts at 470, so the new progress lists Jump in
        // HeldAtStart without blocking the charge. Once Jump is released at 480, a fresh jump can
        // complete the second attempt. That attempt's Inputs keep the usual five entries, with
        // Magnum at offset 80.
        Check("jump key-up may be absent and held jump carries into the next attempt", delegate() {
            Session session = new Session(); session.Engine.Feed(Skill.Ducking, true, 0); Tap(session, Skill.Magnum, 80); Tap(session, Skill.DoubleFang, 260); session.Engine.Feed(Skill.Ducking, false, 410); session.Engine.Feed(Skill.Jump, true, 440);
            Valid(Jump(session)); session.Engine.Feed(Skill.Ducking, true, 470);
            Require(session.Engine.Progress.HeldAtStart.Count == 1 && session.Engine.Progress.HeldAtStart.Contains(Skill.Jump), "held jump crosses the boundary without blocking charge");
            session.Engine.Feed(Skill.Jump, false, 480); Finish(session, Skill.Ducking, 470, 80, 260, 410, 440);
            Require(session.Jumps.Count == 2, "later key-up permits the next fresh jump");
            Valid(session.Jumps[1]); Input(session.Jumps[1].Inputs[1], Skill.Magnum, true, 80, false); Require(session.Jumps[1].Inputs.Count == 5, "jump release is state-only, not a timeline input");
        }, ref passed, failures);

        // OffsetMs counts from the attempt's charge down, so with the start at 1000 the expected
        // offsets are 0, 80, 260, 410 and 440. The reference adds the next charge, Sway at 1470,
        // at offset 470, and the new progress records the same press at offset 0. Both records
        // carry a 30 ms gap back to the jump down.
        Check("tracked input order and shared boundary offsets remain exact", delegate() {
            Session session = Attempt(Skill.Ducking, 1000, 80, 260, 410, 440);
            CycleResult result = Jump(session);
            Require(result.Inputs.Count == 5, "three actions record only down events");
            Input(result.Inputs[0], Skill.Ducking, true, 0, false); Input(result.Inputs[1], Skill.Magnum, true, 80, false);
            Input(result.Inputs[2], Skill.DoubleFang, true, 260, false); Input(result.Inputs[3], Skill.Ducking, false, 410, false); Input(result.Inputs[4], Skill.Jump, true, 440, false);
            session.Engine.Feed(Skill.Sway, true, 1470);
            CycleResult reference = Reference(session);
            Require(reference.Inputs.Count == 6, "reference adds only the next charge boundary"); Input(reference.Inputs[5], Skill.Sway, true, 470, false);
            Input(session.Engine.Progress.Inputs[0], Skill.Sway, true, 0, false);
            Equal(reference.Inputs[5].PreviousInputGapMs, 30, "boundary gap in previous result"); Equal(session.Engine.Progress.Inputs[0].PreviousInputGapMs, 30, "same boundary gap in new progress"); Require(reference.Inputs[5].PreviousInputSkill == Skill.Jump && session.Engine.Progress.Inputs[0].PreviousInputIsDown == true, "previous jump identity");
            // The two boundary records must be separate objects, and writing 999 into the progress
            // copy must not change the reference's value of 30.
            Require(!object.ReferenceEquals(reference.Inputs[5], session.Engine.Progress.Inputs[0]), "boundary inputs belong to independent snapshots");
            session.Engine.Progress.Inputs[0].PreviousInputGapMs = 999; Equal(reference.Inputs[5].PreviousInputGapMs, 30, "gap metadata is deeply copied");
        }, ref passed, failures);
        // The handler runs inside Feed. When it runs, the stage must already be AwaitRestart and
        // Progress must still be the attempt that just completed, so a subscriber reading the
        // engine sees the finished state.
        Check("jump event is raised after state transition and before a next charge", delegate() {
            Session session = new Session();
            bool observedReadyStateWhenChargeStarted = false;
            session.Engine.JumpCompleted += delegate(CycleResult result) { observedReadyStateWhenChargeStarted = session.Engine.Stage == CycleStage.AwaitRestart && session.Engine.Progress.AttemptId == result.AttemptId; };
            session.Engine.Feed(Skill.Ducking, true, 0); Finish(session, Skill.Ducking, 0, 80, 260, 410, 440);
            Require(observedReadyStateWhenChargeStarted, "event consumers see a completed jump state");
        }, ref passed, failures);
        // Edits to the jump result (a changed offset, an added held key, an added error) must not
        // reach the reference raised later for the same attempt. Editing the engine's final
        // progress before Reset must not change that reference either.
        Check("jump and final snapshots are deeply independent", delegate() {
            Session session = Attempt(Skill.Ducking, 0, 80, 260, 410, 440);
            CycleResult jump = Jump(session); CycleProgress final = session.Engine.Progress;
            Require(!object.ReferenceEquals(jump.Inputs, final.Inputs) && !object.ReferenceEquals(jump.Inputs[1], final.Inputs[1]), "input snapshots must be deep copies");
            Require(!object.ReferenceEquals(jump.HeldAtStart, final.HeldAtStart), "held-state list must be copied");
            jump.Inputs[1].OffsetMs = 999; jump.HeldAtStart.Add(Skill.Sway); jump.Errors.Add("스냅샷 편집");
            session.Engine.Feed(Skill.Ducking, true, 440); CycleResult reference = Reference(session); Valid(reference);
            Input(reference.Inputs[1], Skill.Magnum, true, 80, false); Require(reference.HeldAtStart.Count == 0 && reference.Errors.Count == 0, "external snapshot edits cannot affect engine state");
            final.Inputs[1].OffsetMs = 777; session.Engine.Reset(); Input(reference.Inputs[1], Skill.Magnum, true, 80, false);
        }, ref passed, failures);
        // The Magnum press at 450, after completion, adds an error to the reference but no
        // CycleMs, since no next charge followed. The reference stays valid and passes the goal,
        // and the earlier jump result keeps zero errors.
        Check("post-completion errors do not revoke an already completed jump", delegate() {
            Session session = Attempt(Skill.Ducking, 0, 80, 260, 410, 440); session.Engine.Feed(Skill.Magnum, true, 450);
            CycleResult reference = Reference(session); Require(reference.Errors.Count > 0 && !reference.CycleMs.HasValue, "post-completion input may be logged separately"); Valid(reference);
            Require(reference.JumpConditionsMet && TrainingGoal.IsPass(reference, 440, 50), "completed judgement remains fixed"); Require(Jump(session).Errors.Count == 0, "later errors do not mutate the completion snapshot");
        }, ref passed, failures);
        // After Sway at 1000, the Double press at 1080 is out of order. The reference keeps it as
        // the second input at offset 80 and has no completion.
        Check("wrong-order abort retains the offending raw input", delegate() {
            Session session = new Session(); session.Engine.Feed(Skill.Sway, true, 1000); session.Engine.Feed(Skill.DoubleFang, true, 1080);
            CycleResult reference = Reference(session); Require(reference.Inputs.Count == 2, "offending key must remain in the record"); Input(reference.Inputs[1], Skill.DoubleFang, true, 80, false); Require(!reference.JumpCompletionMs.HasValue, "abort is not a completion");
        }, ref passed, failures);
        // Double at 90 comes before the charge at 100, so its offset is -10 and HasTimeError is
        // set. The attempt aborts with three inputs, and no gap is computed for the faulty entry.
        Check("clock reversal retains its real offset and aborts before completion", delegate() {
            Session session = new Session(); session.Engine.Feed(Skill.Ducking, true, 100); Tap(session, Skill.Magnum, 180); session.Engine.Feed(Skill.DoubleFang, true, 90);
            CycleResult reference = Reference(session); Invalid(reference); Require(session.Jumps.Count == 0 && reference.Inputs.Count == 3, "clock error cannot fabricate completion");
            Input(reference.Inputs[2], Skill.DoubleFang, true, -10, true); Require(!reference.Inputs[2].PreviousInputGapMs.HasValue, "a time error cannot fabricate an input gap");
        }, ref passed, failures);
        // Each of the 600 rounds feeds a Jump release far in the future and a Magnum release at
        // zero or a negative time, 1200 ignored releases in all. None may enter the record, set
        // InputsTruncated or shift a gap: Magnum's gap stays 80, and the next charge at 470 still
        // gets 30 from the jump.
        Check("ignored key releases cannot fill raw history or change input gaps", delegate() {
            Session session = new Session(); session.Engine.Feed(Skill.Ducking, true, 0);
            for (int i = 0; i < 600; i++) { session.Engine.Feed(Skill.Jump, false, 100000 + i); session.Engine.Feed(Skill.Magnum, false, -i); }
            Finish(session, Skill.Ducking, 0, 80, 260, 410, 440);
            Valid(Jump(session)); Require(!Jump(session).InputsTruncated && Jump(session).Inputs.Count == 5, "state-only releases do not consume raw history");
            Equal(Jump(session).Inputs[1].PreviousInputGapMs, 80, "ignored releases cannot move the gap anchor");
            session.Engine.Feed(Skill.Ducking, true, 470);
            Require(Reference(session).Inputs.Count == 6 && !Reference(session).InputsTruncated, "reference contains only tracked events");
            Equal(session.Engine.Progress.Inputs[0].PreviousInputGapMs, 30, "cycle boundary survives ignored releases");
        }, ref passed, failures);
        // Expand maps a 32-bit tick onto the 64-bit epoch nearest the given reference. With
        // reference uint.MaxValue-10+36 = 2^32+25, raw 2^32-11 is 36 ms behind and stays in the
        // old epoch. Raw 5 is 20 ms behind in the new epoch and becomes 2^32+5, which equals
        // uint.MaxValue+6.
        Check("hook timestamps expand across a 32-bit wrap", delegate() {
            Equal(HookClock.Expand(uint.MaxValue - 10, uint.MaxValue - 10 + 36L), uint.MaxValue - 10L, "before wrap");
            Equal(HookClock.Expand(5, uint.MaxValue - 10 + 36L), uint.MaxValue + 6L, "after wrap");
        }, ref passed, failures);
        // The reference 2*2^32+75 lies two wraps in. Raw 50 becomes 2*2^32+50, 25 ms behind. Raw
        // uint.MaxValue becomes 2*2^32-1, 76 ms behind in the previous epoch, which covers events
        // queued across a wrap.
        Check("hook timestamps retain multiple wraps and queued latency", delegate() {
            Equal(HookClock.Expand(50, 2 * ((long)uint.MaxValue + 1) + 75), 2 * ((long)uint.MaxValue + 1) + 50, "two wraps");
            Equal(HookClock.Expand(uint.MaxValue, 2 * ((long)uint.MaxValue + 1) + 75), 2 * ((long)uint.MaxValue + 1) - 1, "queued previous epoch");
        }, ref passed, failures);
        // Raw values a little ahead of the reference also resolve to the nearest epoch. Raw 105
        // against reference 100 stays 105, and raw 3 against 2^32-2 becomes 2^32+3 = 4294967299,
        // five ticks ahead across the wrap.
        Check("hook clock accepts a slightly future observation in the nearest epoch", delegate() {
            Equal(HookClock.Expand(105, 100), 105, "small future offset");
            Equal(HookClock.Expand(3, 4294967294L), 4294967299L, "future offset across wrap");
        }, ref passed, failures);
    }

    /// <summary>
    /// These checks fix which inputs count toward gaps and time, and how ConfigureMinimumDelays
    /// replaces the three stage minima.
    /// </summary>
    private static void CheckTrackedInputsAndMinimums(ref int passed, List<string> failures) {
        // With minima of 70, 100 and 120, presses at 1000, 1070 and 1170, a release at 1300 and a
        // jump at 1440 give gaps of 70, 100, 130 and 140, a 300 hold and a 440 completion. The
        // attack and jump releases at 50000, -100 and 100000 only change key state, so they cause
        // no clock abort and do not move the restart anchor: Sway at 1470 gets 30.
        Check("action releases ignore extreme timestamps and preserve the five tracked inputs", delegate() {
            Session session = new Session(); session.Engine.ConfigureMinimumDelays(70, 100, 120);
            session.Engine.Feed(Skill.Ducking, true, 1000); session.Engine.Feed(Skill.Magnum, true, 1070); session.Engine.Feed(Skill.Magnum, false, 50000);
            session.Engine.Feed(Skill.DoubleFang, true, 1170); session.Engine.Feed(Skill.DoubleFang, false, -100); session.Engine.Feed(Skill.Ducking, false, 1300); session.Engine.Feed(Skill.Jump, true, 1440); session.Engine.Feed(Skill.Jump, false, 100000);
            CycleResult result = Jump(session); Valid(result);
            Require(result.Inputs.Count == 5 && session.References.Count == 0, "ignored releases do not cause a clock abort");
            long[] expectedGaps = new long[] { 70, 100, 130, 140 };
            Require(!result.Inputs[0].PreviousInputGapMs.HasValue, "first tracked input has no predecessor");
            for (int i = 1; i < result.Inputs.Count; i++) Equal(result.Inputs[i].PreviousInputGapMs, expectedGaps[i - 1], "tracked input gap");
            Require(result.Inputs[4].PreviousInputSkill == Skill.Ducking && result.Inputs[4].PreviousInputIsDown == false, "jump follows charge release");
            session.Engine.Feed(Skill.Sway, true, 1470);
            Equal(session.Engine.Progress.RestartGapMs, 30, "ignored future jump release cannot alter restart time");
            Equal(session.Engine.Progress.Inputs[0].PreviousInputGapMs, 30, "gap continues from actual jump down");
        }, ref passed, failures);
        // The repeat downs at 90000 and 70000, a release of the unheld Sway at 80000 and a second
        // Ducking release at -100 are all dropped. The gaps stay 80 for Magnum, 180 for Double and
        // 30 for the jump after the real release at 1410.
        Check("duplicate down and duplicate charge-up notifications do not affect time or gaps", delegate() {
            Session session = new Session(); session.Engine.Feed(Skill.Ducking, true, 1000); session.Engine.Feed(Skill.Ducking, true, 90000); session.Engine.Feed(Skill.Sway, false, 80000);
            session.Engine.Feed(Skill.Magnum, true, 1080); session.Engine.Feed(Skill.Magnum, true, 70000); session.Engine.Feed(Skill.Magnum, false, 1081);
            Tap(session, Skill.DoubleFang, 1260); session.Engine.Feed(Skill.Ducking, false, 1410); session.Engine.Feed(Skill.Ducking, false, -100); Tap(session, Skill.Jump, 1440);
            Valid(Jump(session)); Require(Jump(session).Inputs.Count == 5, "duplicate state notifications are not recorded"); Equal(Jump(session).Inputs[1].PreviousInputGapMs, 80, "charge repeat ignored"); Equal(Jump(session).Inputs[2].PreviousInputGapMs, 180, "attack repeat ignored"); Equal(Jump(session).Inputs[4].PreviousInputGapMs, 30, "duplicate charge release ignored");
        }, ref passed, failures);
        // Pressing Magnum at 100 with no attempt running is not an error. The charge at 300 then
        // becomes offset 0 with a 200 ms gap back to that press, and the Magnum release at 99999
        // only changes key state, so it does not move the gap anchor.
        Check("first charge can reference an earlier out-of-order tracked press", delegate() {
            Session session = new Session(); session.Engine.Feed(Skill.Magnum, true, 100); session.Engine.Feed(Skill.Magnum, false, 99999); session.Engine.Feed(Skill.Ducking, true, 300);
            SkillInput input = session.Engine.Progress.Inputs[0]; Input(input, Skill.Ducking, true, 0, false); Equal(input.PreviousInputGapMs, 200, "gap across the beginning of the first cycle"); Require(input.PreviousInputSkill == Skill.Magnum && input.PreviousInputIsDown == true, "the previous tracked press may be outside the cycle");
            Finish(session, Skill.Ducking, 300, 80, 260, 410, 440); Valid(Jump(session));
        }, ref passed, failures);
        // Magnum at 430, after the jump at 440, is flagged with a time error, and its gap,
        // previous skill and previous direction are all unknown. The next charge at 470 then has
        // no gap, because the faulty timestamp cannot anchor one, and after Reset the next charge
        // also starts without a gap.
        Check("clock errors and reset clear gap history before the next tracked input", delegate() {
            Session session = Attempt(Skill.Ducking, 0, 80, 260, 410, 440);
            session.Engine.Feed(Skill.Magnum, true, 430); session.Engine.Feed(Skill.Magnum, false, 90000);
            CycleResult reference = Reference(session); SkillInput error = reference.Inputs[reference.Inputs.Count - 1];
            Require(error.HasTimeError && !error.PreviousInputGapMs.HasValue && !error.PreviousInputSkill.HasValue && !error.PreviousInputIsDown.HasValue, "clock-error gap is unknown");
            session.Engine.Feed(Skill.Sway, true, 470); Require(!session.Engine.Progress.Inputs[0].PreviousInputGapMs.HasValue, "first valid tracked event after a time error starts a new gap anchor");
            session.Engine.Reset(); session.Engine.Feed(Skill.Ducking, true, 1000);
            Require(!session.Engine.Progress.Inputs[0].PreviousInputGapMs.HasValue, "reset starts a new tracked input sequence");
        }, ref passed, failures);
        // Releases at long.MaxValue and -100 end the recovery for the two keys held at Reset
        // without counting as timed inputs. The first charge after Idle therefore has no previous
        // gap.
        Check("state-only key releases can finish reset recovery without contributing timestamps", delegate() {
            Session session = new Session(); session.Engine.Reset(new Skill[] { Skill.Magnum, Skill.Jump });
            session.Engine.Feed(Skill.Magnum, false, long.MaxValue); Require(session.Engine.Stage == CycleStage.Recovery, "the initially held jump still blocks recovery");
            session.Engine.Feed(Skill.Jump, false, -100); Require(session.Engine.Stage == CycleStage.Idle, "all initially held keys have been released");
            session.Engine.Feed(Skill.Ducking, true, 0); Finish(session, Skill.Ducking, 0, 80, 260, 410, 440); Valid(Jump(session));
            Require(!Jump(session).Inputs[0].PreviousInputGapMs.HasValue, "recovery-only releases leave no time anchor");
        }, ref passed, failures);
        // Each of the three negative values must throw ArgumentOutOfRangeException and leave all
        // three stored minima at 90, 200 and 160. Reset must keep them too.
        Check("minimum-delay configuration validates all fields before changing any", delegate() {
            TimingEngine engine = new TimingEngine();
            engine.ConfigureMinimumDelays(90, 200, 160);
            OutOfRange(delegate() { engine.ConfigureMinimumDelays(-1, 2, 3); }, "negative first minimum");
            OutOfRange(delegate() { engine.ConfigureMinimumDelays(1, -2, 3); }, "negative second minimum");
            OutOfRange(delegate() { engine.ConfigureMinimumDelays(1, 2, -3); }, "negative third minimum");
            Equal(engine.ChargeToMagnumMinMs, 90, "first value unchanged after rejected configuration"); Equal(engine.MagnumToDoubleMinMs, 200, "second value unchanged after rejected configuration"); Equal(engine.DoubleToReleaseMinMs, 160, "third value unchanged after rejected configuration");
            engine.Reset(); Equal(engine.MagnumToDoubleMinMs, 200, "reset retains configured minimums");
        }, ref passed, failures);
        // The minima change after the charge at 0, so that attempt keeps 80/180/150 and its
        // feedback target for stage two stays 180. The Sway attempt at 470 takes 100/200/170:
        // Magnum at 99 fails stage one by 1, while Double at 300 (201) and the release at 470
        // (170) both pass, so only ChargeToMagnum fails.
        Check("custom minimums are captured at cycle start for judgement feedback and tags", delegate() {
            Session session = new Session(); session.Engine.Feed(Skill.Ducking, true, 0); session.Engine.ConfigureMinimumDelays(100, 200, 170);
            Finish(session, Skill.Ducking, 0, 80, 260, 410, 440); Valid(Jump(session)); Equal(Jump(session).ChargeToMagnumMinMs, 80, "old cycle minimum snapshot"); Equal(TrainingFeedback.Analyze(Jump(session)).Intervals[1].TargetMs, 180, "old feedback snapshot");
            session.Engine.Feed(Skill.Sway, true, 470); Equal(session.Engine.Progress.DoubleToReleaseMinMs, 170, "new progress uses changed minimums");
            Finish(session, Skill.Sway, 470, 99, 300, 470, 470);
            CycleResult attempt = session.Jumps[1]; Invalid(attempt);
            Require(attempt.Violations.Count == 1 && attempt.Violations[0].Kind == CycleViolationKind.ChargeToMagnum, "custom first-stage minimum determines the failure");
            Equal(attempt.Violations[0].MinimumMs, 100, "snapshot minimum in the failure tag"); Equal(attempt.Violations[0].ActualMs, 99, "observed custom interval"); Equal(TrainingFeedback.Analyze(attempt).Intervals[2].TargetMs, 170, "new feedback snapshot");
            session.Engine.ConfigureMinimumDelays(0, 0, 0); Equal(attempt.MagnumToDoubleMinMs, 200, "later edits cannot change saved result thresholds");
        }, ref passed, failures);
        // With every minimum at 0, Magnum and Double can land on the charge's own timestamp with a
        // gap of 0. The 300 ms hold and the 440 ms goal floor still apply: a completion at 300
        // fails the goal, and a release at 299 gives one ChargeHold violation.
        Check("zero minima permit same-tick actions but never bypass fixed charge hold or goal", delegate() {
            Session session = new Session(); session.Engine.ConfigureMinimumDelays(0, 0, 0); session.Engine.Feed(Skill.Ducking, true, 0);
            Tap(session, Skill.Magnum, 0); Tap(session, Skill.DoubleFang, 0); session.Engine.Feed(Skill.Ducking, false, 300); Tap(session, Skill.Jump, 300);
            Valid(Jump(session)); Equal(Jump(session).Inputs[1].PreviousInputGapMs, 0, "same-tick first action"); Equal(Jump(session).Inputs[2].PreviousInputGapMs, 0, "same-tick second action");
            Require(!TrainingGoal.IsPass(Jump(session), 440, 50), "goal floor remains 440 ms");
            Session shortHold = new Session(); shortHold.Engine.ConfigureMinimumDelays(0, 0, 0);
            shortHold.Engine.Feed(Skill.Ducking, true, 0); Finish(shortHold, Skill.Ducking, 0, 0, 0, 299, 440);
            Require(Jump(shortHold).Violations.Count == 1 && Jump(shortHold).Violations[0].Kind == CycleViolationKind.ChargeHold, "fixed 300 ms physical hold remains independent of configurable stages");
        }, ref passed, failures);
        // With each minimum at long.MaxValue, every stage fails, and DeltaMs must be the exact
        // actual value minus the minimum: 80-long.MaxValue = -9223372036854775727 and
        // 150-long.MaxValue = -9223372036854775657. Adding the three shortfalls would overflow a
        // long, so feedback must stop EarlyMs at long.MaxValue. Goal analysis with maximal bounds
        // adds no fourth tag.
        Check("long-maximum minima preserve exact signed failure measurements without summing overflow", delegate() {
            Session session = new Session(); session.Engine.ConfigureMinimumDelays(long.MaxValue, long.MaxValue, long.MaxValue); session.Engine.Feed(Skill.Ducking, true, 0);
            Finish(session, Skill.Ducking, 0, 80, 260, 410, 440);
            CycleResult attempt = Jump(session); Invalid(attempt); Require(attempt.Violations.Count == 3, "each large minimum has its own violation");
            Equal(attempt.Violations[0].MinimumMs, long.MaxValue, "largest minimum snapshot"); Equal(attempt.Violations[0].DeltaMs, -9223372036854775727L, "exact signed first-stage shortfall");
            Equal(attempt.Violations[2].DeltaMs, -9223372036854775657L, "exact signed third-stage shortfall");
            Require(TrainingJudgement.Analyze(attempt, long.MaxValue, long.MaxValue).Count == 3, "large goal bounds do not invent an overflowed total tag");
            Equal(TrainingFeedback.Analyze(attempt).EarlyMs, long.MaxValue, "combined large shortfall saturates instead of wrapping");
        }, ref passed, failures);
    }

    /// <summary>
    /// Further configuration checks: anchors after reset recovery, each stage's own inclusive
    /// boundary, capped feedback sums and option parsing.
    /// </summary>
    private static void CheckAdditionalConfiguration(ref int passed, List<string> failures) {
        // Ducking, held at Reset, is released at a long.MaxValue timestamp. That ends Recovery but
        // does not become a gap anchor, so the Sway charge at 1000 has no previous gap or skill.
        Check("initially held charge releases do not anchor the first tracked press", delegate() {
            Session session = new Session(); session.Engine.Reset(new Skill[] { Skill.Ducking });
            session.Engine.Feed(Skill.Ducking, false, long.MaxValue); Require(session.Engine.Stage == CycleStage.Idle, "initial charge release ends recovery");
            session.Engine.Feed(Skill.Sway, true, 1000); Require(!session.Engine.Progress.Inputs[0].PreviousInputGapMs.HasValue && !session.Engine.Progress.Inputs[0].PreviousInputSkill.HasValue, "first new down has no prior recorded input");
            Finish(session, Skill.Sway, 1000, 80, 260, 410, 440); Valid(Jump(session));
        }, ref passed, failures);
        // With stageToEarly at -1, every stage lands exactly on its minimum; 0, 1 and 2 move only
        // that stage 1 ms early. For 1: Magnum at 100 and Double at 299 give 199 against 200, a
        // delta of -1, while the release at 470 still gives 171 against 170. For 2: the release at
        // 469 gives 169 against 170. The hold is at least 469, above 300.
        Check("each configurable minimum has an inclusive independent boundary", delegate() {
            for (int stageToEarly = -1; stageToEarly < 3; stageToEarly++) {
                Session session = new Session(); session.Engine.ConfigureMinimumDelays(100, 200, 170); session.Engine.Feed(Skill.Ducking, true, 0);
                long first = stageToEarly == 0 ? 99 : 100, second = stageToEarly == 1 ? 299 : 300, release = stageToEarly == 2 ? 469 : 470;
                Finish(session, Skill.Ducking, 0, first, second, release, 470);
                CycleResult result = Jump(session);
                if (stageToEarly < 0) Valid(result); else {
                    Invalid(result); Require(result.Violations.Count == 1, "one independently early stage");
                    Equal(result.Violations[0].MinimumMs, stageToEarly == 0 ? 100 : stageToEarly == 1 ? 200 : 170, "configured stage minimum");
                    Equal(result.Violations[0].DeltaMs, -1, "inclusive custom boundary");
                }
            }
        }, ref passed, failures);
        // A result built by hand with zero minima and three long.MaxValue intervals must give
        // PositiveDelayMs of long.MaxValue and EarlyMs of 0. The mirror case, long.MaxValue minima
        // with zero intervals, must give EarlyMs of long.MaxValue and PositiveDelayMs of 0.
        Check("feedback accumulation saturates both positive and early totals safely", delegate() {
            CycleResult positive = new CycleResult { ChargeToMagnumMinMs = 0, MagnumToDoubleMinMs = 0, DoubleToReleaseMinMs = 0, ToMagnumMs = long.MaxValue, MagnumToDoubleMs = long.MaxValue, DoubleToReleaseMs = long.MaxValue };
            TrainingFeedback positiveFeedback = TrainingFeedback.Analyze(positive); Equal(positiveFeedback.PositiveDelayMs, long.MaxValue, "large positive sum saturation"); Equal(positiveFeedback.EarlyMs, 0, "positive amounts never wrap into early counts");
            CycleResult early = new CycleResult { ChargeToMagnumMinMs = long.MaxValue, MagnumToDoubleMinMs = long.MaxValue, DoubleToReleaseMinMs = long.MaxValue, ToMagnumMs = 0, MagnumToDoubleMs = 0, DoubleToReleaseMs = 0 };
            TrainingFeedback earlyFeedback = TrainingFeedback.Analyze(early); Equal(earlyFeedback.EarlyMs, long.MaxValue, "large negative-magnitude sum saturation"); Equal(earlyFeedback.PositiveDelayMs, 0, "early amounts never wrap into positive counts");
        }, ref passed, failures);
        // Each minimum is checked for a negative value on its own, and zero is allowed. Three
        // long.MaxValue minima are valid even though their sum would overflow.
        Check("settings validate independent nonnegative minima including long maximum", delegate() {
            TrainingOptions options = new TrainingOptions(); options.ChargeToMagnumMinMs = -1; string error; Require(!options.IsValid(out error), "negative first setting");
            options.ChargeToMagnumMinMs = 0; options.MagnumToDoubleMinMs = -1; Require(!options.IsValid(out error), "negative second setting");
            options.MagnumToDoubleMinMs = 0; options.DoubleToReleaseMinMs = -1; Require(!options.IsValid(out error), "negative third setting");
            options.DoubleToReleaseMinMs = 0; Require(options.IsValid(out error), "zero settings are allowed");
            options.ChargeToMagnumMinMs = options.MagnumToDoubleMinMs = options.DoubleToReleaseMinMs = long.MaxValue; Require(options.IsValid(out error), "large individual settings do not require a summable long total");
        }, ref passed, failures);
        // Each attribute falls back to its own default when it fails to parse or is out of range:
        // 'bad' gives 80, 9223372036854775808 (long.MaxValue+1) gives 180, and -1 gives 150. Valid
        // neighbours are kept, including 0, long.MaxValue and targetCycleMs 600.
        Check("XML minima use independent fallback and keep valid neighboring values", delegate() {
            TrainingOptions invalid = TrainingOptions.Read(Element("<training targetCycleMs='600' chargeToMagnumMinMs='bad' magnumToDoubleMinMs='220' doubleToReleaseMinMs='0' />"));
            Equal(invalid.ChargeToMagnumMinMs, 80, "first malformed fallback"); Equal(invalid.MagnumToDoubleMinMs, 220, "valid second survives"); Equal(invalid.DoubleToReleaseMinMs, 0, "zero third survives"); Equal(invalid.TargetCycleMs, 600, "goal survives minimum fallback");
            TrainingOptions overflow = TrainingOptions.Read(Element("<training chargeToMagnumMinMs='90' magnumToDoubleMinMs='9223372036854775808' doubleToReleaseMinMs='160' />"));
            Equal(overflow.ChargeToMagnumMinMs, 90, "valid first survives"); Equal(overflow.MagnumToDoubleMinMs, 180, "second overflow fallback"); Equal(overflow.DoubleToReleaseMinMs, 160, "valid third survives");
            TrainingOptions boundaries = TrainingOptions.Read(Element("<training chargeToMagnumMinMs='9223372036854775807' magnumToDoubleMinMs='0' doubleToReleaseMinMs='-1' />"));
            Equal(boundaries.ChargeToMagnumMinMs, long.MaxValue, "largest first restored"); Equal(boundaries.MagnumToDoubleMinMs, 0, "zero second restored"); Equal(boundaries.DoubleToReleaseMinMs, 150, "negative third fallback");
        }, ref passed, failures);
    }

    /// <summary>
    /// The violation checks examine the structured CycleViolation records and the tags that
    /// TrainingJudgement.Analyze builds.
    /// </summary>
    private static void CheckViolations(ref int passed, List<string> failures) {
        // There is one attempt per stage, each a single millisecond short of 80, 180 or 150. Each
        // must hold exactly one violation with the matching Kind, a stage label built from the
        // stage number, ActualMs equal to the minimum minus 1, DeltaMs of -1 and no maximum. Its
        // description must include the 1 ms shortfall.
        Check("minimum-delay failures expose immutable structured measurements", delegate() {
            CycleResult[] attempts = new CycleResult[] { Jump(Attempt(Skill.Ducking, 0, 79, 260, 410, 440)), Jump(Attempt(Skill.Ducking, 0, 80, 259, 410, 440)), Jump(Attempt(Skill.Ducking, 0, 80, 260, 409, 440)) };
            CycleViolationKind[] expected = new CycleViolationKind[] { CycleViolationKind.ChargeToMagnum, CycleViolationKind.MagnumToDouble, CycleViolationKind.DoubleToRelease };
            long[] minimums = new long[] { 80, 180, 150 };
            for (int i = 0; i < attempts.Length; i++) {
                Require(attempts[i].Violations.Count == 1, "exactly one timing error");
                CycleViolation violation = attempts[i].Violations[0];
                Require(violation.Kind == expected[i] && violation.Stage == (i + 1) + "단계" && violation.Label == ((i + 1) + "단계 빠름"), "specific stage and label");
                Equal(violation.ActualMs, minimums[i] - 1, "observed interval"); Equal(violation.MinimumMs, minimums[i], "minimum interval"); Equal(violation.DeltaMs, -1, "signed early amount");
                Require(!violation.MaximumMs.HasValue && violation.Description.Contains("1ms 부족"), "minimum-only description");
            }
            // Violations must be a read-only collection: Clear must throw NotSupportedException
            // and leave the single entry in place.
            bool mutationRejected = false; try { attempts[0].Violations.Clear(); } catch (NotSupportedException) { mutationRejected = true; }
            Require(mutationRejected && attempts[0].Violations.Count == 1, "snapshot collection is read-only");
        }, ref passed, failures);
        // A release at 299 breaks two rules: Double to release is 39 against 150, and the hold is
        // 299 against 300. The expected order lists the stage violation first and ChargeHold
        // second.
        Check("charge hold and stage three failures remain separate", delegate() {
            CycleResult attempt = Jump(Attempt(Skill.Ducking, 0, 80, 260, 299, 440));
            Require(attempt.Violations.Count == 2, "release too early and hold too short both matter");
            CycleViolation hold = attempt.Violations[1];
            Require(hold.Kind == CycleViolationKind.ChargeHold, "hold error identity"); Equal(hold.ActualMs, 299, "hold actual"); Equal(hold.MinimumMs, 300, "hold physical minimum");
        }, ref passed, failures);
        // The Magnum tap at 450 adds one raw error to the reference. The reference's violations
        // must still hold only the ChargeToMagnum failure frozen at the jump, Analyze must agree,
        // and the two results must keep separate violation lists.
        Check("post-jump errors cannot alter already frozen failure tags", delegate() {
            Session session = Attempt(Skill.Ducking, 0, 79, 260, 410, 440); CycleResult jump = Jump(session);
            Tap(session, Skill.Magnum, 450); CycleResult final = Reference(session);
            Require(final.Errors.Count == jump.Errors.Count + 1, "later input error remains in raw compatibility diagnostics");
            Require(final.Violations.Count == 1 && final.Violations[0].Kind == CycleViolationKind.ChargeToMagnum, "completion tags exclude post-jump errors");
            Require(TrainingJudgement.Analyze(final, 440, 50).Count == 1, "common helper keeps the frozen verdict");
            Require(!object.ReferenceEquals(final.Violations, jump.Violations), "completed result lists are independent snapshots");
        }, ref passed, failures);
        // Analyze appends goal tags after the engine's own tags. A completion of 439 against
        // 440±50 gives GoalTooEarly with actual 439, bounds 440..490 and a delta of -1. A
        // hand-built completion of 491 gives one late-goal tag with a delta of +1, whose label
        // must match the engine's text and whose description names 491 and the 1 ms excess. The
        // attempt's own list stays at one entry.
        Check("goal tags include boundary measurements and preserve local failures", delegate() {
            CycleResult attempt = Jump(Attempt(Skill.Ducking, 0, 79, 260, 410, 439));
            IList<CycleViolation> tags = TrainingJudgement.Analyze(attempt, 440, 50);
            Require(tags.Count == 2 && tags[0].Kind == CycleViolationKind.ChargeToMagnum && tags[1].Kind == CycleViolationKind.GoalTooEarly, "local and total failures are both visible");
            Equal(tags[1].ActualMs, 439, "actual goal time"); Equal(tags[1].MinimumMs, 440, "goal lower boundary"); Equal(tags[1].MaximumMs, 490, "goal upper boundary"); Equal(tags[1].DeltaMs, -1, "goal early difference");
            IList<CycleViolation> late = TrainingJudgement.Analyze(Completion(1, 0, 491, true), 440, 50);
            Require(late.Count == 1 && late[0].Label == "목표 초과", "short late-goal label"); Equal(late[0].DeltaMs, 1, "goal late difference");
            Require(late[0].Description.Contains("491ms") && late[0].Description.Contains("1ms 초과"), "goal description includes time and excess");
            Require(attempt.Violations.Count == 1, "goal analysis does not mutate engine tags");
        }, ref passed, failures);
        // Completions of 440 and 490 both pass against 440±50, and a long.MaxValue completion
        // passes with long.MaxValue bounds. A goal of 439, below the 440 floor, and a tolerance of
        // -1 must both throw ArgumentOutOfRangeException.
        Check("goal tag analysis handles exact boundaries and saturated upper bounds", delegate() {
            Require(TrainingJudgement.Analyze(Completion(1, 0, 440, true), 440, 50).Count == 0, "lower edge");
            Require(TrainingJudgement.Analyze(Completion(2, 0, 490, true), 440, 50).Count == 0, "upper edge");
            Require(TrainingJudgement.Analyze(Completion(3, 0, long.MaxValue, true), long.MaxValue, long.MaxValue).Count == 0, "saturated bound");
            OutOfRange(delegate() { TrainingJudgement.Analyze(Completion(1, 0, 440, true), 439, 50); }, "invalid goal in analysis");
            OutOfRange(delegate() { TrainingJudgement.Analyze(Completion(1, 0, 440, true), 440, -1); }, "negative tolerance in analysis");
        }, ref passed, failures);
        // Completion(…, false) sets JumpConditionsMet to false and adds one fixture error but no
        // violations, and Analyze must still add one fallback tag with a readable description. A
        // valid completion with a later raw error gets no tag, and an empty CycleResult, which has
        // no completion at all, gets its own separate status label.
        Check("legacy failed fixtures get a fallback tag but post-jump errors never fabricate failure", delegate() {
            CycleResult legacyInvalid = Completion(1, 0, 440, false);
            IList<CycleViolation> legacyTags = TrainingJudgement.Analyze(legacyInvalid, 440, 50);
            Require(legacyTags.Count == 1 && legacyTags[0].Label == "연계 미충족" && legacyTags[0].Description.Contains("검증용"), "legacy diagnostics remain readable");
            CycleResult completedWithLaterError = Completion(2, 0, 440, true); completedWithLaterError.Errors.Add("완료 후 입력 순서 오류");
            Require(TrainingJudgement.Analyze(completedWithLaterError, 440, 50).Count == 0, "later raw errors do not create a completed-cycle tag");
            Require(TrainingJudgement.Analyze(new CycleResult(), 440, 50)[0].Label == "판정 전 중단", "incomplete legacy record has a distinct status");
        }, ref passed, failures);
        // Each abort cause maps to its own Kind. Double right after the charge is Sequence, a
        // second charge while one is held is ChargeOverlap, a new charge after a release without a
        // jump is MissingJump, and Magnum at 90 before the charge at 100 is Clock.
        Check("sequence overlap missing jump and clock errors expose distinct kinds", delegate() {
            Session sequenceError = new Session(); sequenceError.Engine.Feed(Skill.Ducking, true, 0); sequenceError.Engine.Feed(Skill.DoubleFang, true, 80);
            Require(Reference(sequenceError).Violations[0].Kind == CycleViolationKind.Sequence, "wrong order");
            Session overlap = new Session(); overlap.Engine.Feed(Skill.Ducking, true, 0); overlap.Engine.Feed(Skill.Sway, true, 10);
            Require(Reference(overlap).Violations[0].Kind == CycleViolationKind.ChargeOverlap, "overlapping charge");
            Session missing = new Session(); missing.Engine.Feed(Skill.Ducking, true, 0); Tap(missing, Skill.Magnum, 80); Tap(missing, Skill.DoubleFang, 260); missing.Engine.Feed(Skill.Ducking, false, 410); missing.Engine.Feed(Skill.Sway, true, 440);
            Require(Reference(missing).Violations[0].Kind == CycleViolationKind.MissingJump, "missing jump");
            Session clock = new Session(); clock.Engine.Feed(Skill.Ducking, true, 100); clock.Engine.Feed(Skill.Magnum, true, 90);
            Require(Reference(clock).Violations[0].Kind == CycleViolationKind.Clock, "clock reversal");
        }, ref passed, failures);
        // The list returned by Analyze must be read-only, so RemoveAt throws
        // NotSupportedException. It must also be separate from the attempt's own list: two tags
        // against one violation.
        Check("tag analysis returns a read-only result independent of engine lists", delegate() {
            CycleResult attempt = Jump(Attempt(Skill.Ducking, 0, 79, 260, 410, 439));
            IList<CycleViolation> tags = TrainingJudgement.Analyze(attempt, 440, 50);
            bool mutationRejected = false; try { tags.RemoveAt(0); } catch (NotSupportedException) { mutationRejected = true; }
            Require(mutationRejected && tags.Count == 2 && attempt.Violations.Count == 1, "read-only analyzed snapshot");
        }, ref passed, failures);
    }

    /// <summary>
    /// The goal and feedback checks expect these bounds: lower = max(440, target - tolerance) and
    /// upper = target + tolerance, capped at long.MaxValue.
    /// </summary>
    private static void CheckGoalsAndFeedback(ref int passed, List<string> failures) {
        // 410 and 439 fail, 440 and 490 pass, and 491 fails, so both edges are inclusive.
        Check("440 plus-or-minus 50 allows only 440 through 490 inclusive", delegate() {
            Equal(TrainingGoal.LowerBound(440, 50), 440, "lower goal floor"); Equal(TrainingGoal.UpperBound(440, 50), 490, "upper goal boundary");
            foreach (long duration in new long[] { 410, 439, 440, 490, 491 }) {
                CycleResult result = Completion(1, 0, duration, true);
                Require(TrainingGoal.IsPass(result, 440, 50) == (duration >= 440 && duration <= 490), "inclusive default goal range");
            }
        }, ref passed, failures);
        // 490-90=400 is raised to the 440 floor, so the band is 440..580. A completion of 439 can
        // never pass, whatever the target.
        Check("490 plus-or-minus 90 clamps to 440 through 580", delegate() {
            Equal(TrainingGoal.LowerBound(490, 90), 440, "clamped lower"); Equal(TrainingGoal.UpperBound(490, 90), 580, "upper");
            Require(TrainingGoal.IsPass(Completion(1, 0, 440, true), 490, 90), "lower edge passes");
            Require(TrainingGoal.IsPass(Completion(1, 0, 580, true), 490, 90), "upper edge passes");
            Require(!TrainingGoal.IsPass(Completion(1, 0, 581, true), 490, 90), "upper plus one fails");
            Require(!TrainingGoal.IsPass(Completion(1, 0, 439, true), 490, 90), "439 always fails");
        }, ref passed, failures);
        // A tolerance of zero narrows the band to the single value 500.
        Check("zero goal tolerance requires exact completion time", delegate() {
            Require(TrainingGoal.IsPass(Completion(1, 0, 500, true), 500, 0), "exact goal");
            Require(!TrainingGoal.IsPass(Completion(1, 0, 499, true), 500, 0), "early by one");
            Require(!TrainingGoal.IsPass(Completion(1, 0, 501, true), 500, 0), "late by one");
        }, ref passed, failures);
        // long.MaxValue minus long.MaxValue is 0, which is raised to 440, and the upper sum would
        // overflow, so it stops at long.MaxValue. For target long.MaxValue-5 with tolerance 10,
        // the lower bound is long.MaxValue-15 and the upper bound stops at long.MaxValue.
        Check("goal bounds saturate safely at long maximum", delegate() {
            Equal(TrainingGoal.LowerBound(long.MaxValue, long.MaxValue), 440, "large lower clamp"); Equal(TrainingGoal.UpperBound(long.MaxValue, long.MaxValue), long.MaxValue, "large upper saturation");
            Equal(TrainingGoal.LowerBound(long.MaxValue - 5, 10), long.MaxValue - 15, "large exact lower"); Equal(TrainingGoal.UpperBound(long.MaxValue - 5, 10), long.MaxValue, "near-overflow upper");
            Require(TrainingGoal.IsPass(Completion(1, 0, long.MaxValue, true), long.MaxValue, long.MaxValue), "saturated boundary passes");
        }, ref passed, failures);
        // Both bound helpers and IsPass must reject target 439 and tolerance -1 with
        // ArgumentOutOfRangeException. IsPass must do so before it examines its null result.
        Check("invalid goal arguments are rejected", delegate() {
            OutOfRange(delegate() { TrainingGoal.LowerBound(439, 50); }, "invalid target lower");
            OutOfRange(delegate() { TrainingGoal.UpperBound(439, 50); }, "invalid target upper");
            OutOfRange(delegate() { TrainingGoal.IsPass(null, 439, 50); }, "invalid target pass");
            OutOfRange(delegate() { TrainingGoal.LowerBound(440, -1); }, "negative tolerance lower");
            OutOfRange(delegate() { TrainingGoal.UpperBound(440, -1); }, "negative tolerance upper");
            OutOfRange(delegate() { TrainingGoal.IsPass(null, 440, -1); }, "negative tolerance pass");
        }, ref passed, failures);
        // IsPass needs a real jump completion in which every stage passed. A null result fails,
        // and CycleMs 440 on its own fails. Jumping at 461 passes because the release-to-jump wait
        // has no limit, while Magnum at 70 fails despite the 440 total.
        Check("goal range cannot override a missing jump or failed stage condition", delegate() {
            Require(!TrainingGoal.IsPass(null, 440, 50), "missing record");
            Require(!TrainingGoal.IsPass(new CycleResult { CycleMs = 440 }, 440, 50), "cadence cannot substitute for jump");
            CycleResult tooLateWithoutDsRange = Jump(Attempt(Skill.Ducking, 0, 80, 260, 410, 461));
            Require(TrainingGoal.IsPass(tooLateWithoutDsRange, 440, 50), "461 ms is allowed without an independent release-to-jump bound");
            CycleResult firstStageEarly = Jump(Attempt(Skill.Ducking, 0, 70, 260, 410, 440));
            Require(!TrainingGoal.IsPass(firstStageEarly, 440, 50), "early skill cannot be hidden by total duration");
        }, ref passed, failures);
        // Feedback has exactly three intervals, one per minimum. The standard attempt gives zero
        // delay, no slowest interval and a total delta of 0, and its 30 ms wait appears only in a
        // note. A reference closed by a charge at 1000 must not count the wait for that charge as
        // delay or add it to the total.
        Check("coaching analyzes only the three intervals that have individual minimums", delegate() {
            Session session = Attempt(Skill.Ducking, 0, 80, 260, 410, 440);
            TrainingFeedback normal = TrainingFeedback.Analyze(Jump(session));
            Require(normal.Intervals.Count == 3 && normal.Slowest == null, "three independently constrained intervals");
            Equal(normal.PositiveDelayMs, 0, "normal constrained interval delay"); Equal(normal.TotalDeltaMs, 0, "normal completion difference");
            Require(normal.JumpNote.Contains("30ms") && normal.JumpNote.Contains("참고"), "unconstrained wait is only a reference");
            session.Engine.Feed(Skill.Ducking, true, 1000);
            TrainingFeedback reference = TrainingFeedback.Analyze(Reference(session));
            Equal(reference.PositiveDelayMs, 0, "waiting for next charge is excluded");
            Equal(reference.TotalDeltaMs, 0, "completion difference ignores cadence");
        }, ref passed, failures);
        // Magnum at 115 is 35 ms past its 80 target, while 295-115=180 and 445-295=150 are exact.
        // The positive delay is therefore 35, the total delta is 475-440=35, and the slowest
        // interval is the charge-to-Magnum one.
        Check("coaching identifies a delayed Magnum within an otherwise valid cycle", delegate() {
            CycleResult attempt = Jump(Attempt(Skill.Ducking, 0, 115, 295, 445, 475));
            Valid(attempt); TrainingFeedback feedback = TrainingFeedback.Analyze(attempt);
            Equal(feedback.PositiveDelayMs, 35, "delayed Magnum"); Equal(feedback.TotalDeltaMs, 35, "completion difference");
            Require(feedback.Slowest != null && feedback.Slowest.Name == "차지 → 매그넘", "delayed Magnum label");
        }, ref passed, failures);
        // Jumping at 460 leaves a 50 ms wait. It adds nothing to interval delay, but the total
        // delta is 460-440=20, and the reference closed at 600 still shows the 50 ms wait in its
        // note.
        Check("release-to-jump reference wait is not mislabeled as a failed interval", delegate() {
            Session session = Attempt(Skill.Ducking, 0, 80, 260, 410, 460); Valid(Jump(session));
            TrainingFeedback feedback = TrainingFeedback.Analyze(Jump(session));
            Equal(feedback.PositiveDelayMs, 0, "unconstrained wait is excluded from interval delay"); Require(feedback.Slowest == null && feedback.Intervals.Count == 3, "no independent DS condition"); Equal(feedback.TotalDeltaMs, 20, "actual total-goal difference remains measurable");
            session.Engine.Feed(Skill.Ducking, true, 600); TrainingFeedback reference = TrainingFeedback.Analyze(Reference(session));
            Equal(reference.PositiveDelayMs, 0, "cadence remains excluded"); Require(reference.JumpNote.Contains("50ms") && reference.JumpNote.Contains("참고"), "actual wait is retained as a reference");
        }, ref passed, failures);
        // Magnum at 70 is 10 early, Double at 270 gives 200, which is 20 late, and the release at
        // 420 gives 150, on target. The delay of 20 and the early 10 are kept apart, their net is
        // the total delta of 450-440=10, and the slowest interval is Magnum to Double.
        Check("coaching keeps early and late intervals separate", delegate() {
            CycleResult attempt = Jump(Attempt(Skill.Ducking, 0, 70, 270, 420, 450)); Invalid(attempt);
            TrainingFeedback feedback = TrainingFeedback.Analyze(attempt);
            Equal(feedback.PositiveDelayMs, 20, "positive interval delay"); Equal(feedback.EarlyMs, 10, "early interval amount"); Equal(feedback.TotalDeltaMs, 10, "net completion difference"); Require(feedback.Slowest.Name == "매그넘 → 더블팡", "late Double label");
        }, ref passed, failures);
        // The jump at 150 aborts the attempt after only Magnum at 100 was measured. That leaves
        // one interval, 20 ms past its 80 target; no total delta is reported, and unmeasured
        // stages are not counted as early.
        Check("partial coaching excludes unmeasured intervals", delegate() {
            Session session = new Session(); session.Engine.Feed(Skill.Ducking, true, 0); Tap(session, Skill.Magnum, 100); Tap(session, Skill.Jump, 150);
            TrainingFeedback feedback = TrainingFeedback.Analyze(Reference(session));
            Require(feedback.Intervals.Count == 1 && !feedback.TotalDeltaMs.HasValue, "partial observations must not invent completion");
            Equal(feedback.PositiveDelayMs, 20, "known partial delay"); Equal(feedback.EarlyMs, 0, "missing intervals are not early");
        }, ref passed, failures);
        // A legacy 40..60 DS window with a 40 ms wait (450-410) must leave feedback at three
        // intervals with no delay. The note shows 40 ms without the old range text, and Analyze
        // returns no tags.
        Check("legacy DS settings cannot alter coaching or failure tags", delegate() {
            Session session = new Session(); session.Engine.ConfigureDSCancel(40, 60); session.Engine.Feed(Skill.Ducking, true, 0); Finish(session, Skill.Ducking, 0, 80, 260, 410, 450);
            TrainingFeedback feedback = TrainingFeedback.Analyze(Jump(session));
            Require(feedback.Intervals.Count == 3 && feedback.Slowest == null, "legacy DS settings do not create a fourth condition");
            Equal(feedback.PositiveDelayMs, 0, "no delay from a condition that no longer exists"); Require(feedback.JumpNote.Contains("40ms") && !feedback.JumpNote.Contains("40~60"), "no retired DS range in feedback");
            Require(TrainingJudgement.Analyze(Jump(session), 440, 50).Count == 0, "total goal and stages pass");
        }, ref passed, failures);
    }

    /// <summary>
    /// The session-meter checks: a meter moves from waiting to measuring on the first key down
    /// after Arm or Reset(true), counts each completed jump once per AttemptId, and divides its
    /// counts by active milliseconds.
    /// </summary>
    private static void CheckSessions(ref int passed, List<string> failures) {
        // A release at 100 does not start timing, so the snapshot at 900 shows 0 elapsed. The down
        // at 1000 starts it, and the completion recorded from 1000 lasting 440 gives 440 elapsed,
        // so both rates are 1/0.44, about 2.27 per second.
        Check("CPS starts on first down and counts the first 440 ms jump immediately", delegate() {
            TrainingSessionMeter meter = new TrainingSessionMeter(); meter.Arm();
            meter.ObserveInput(false, 100); TrainingSessionSnapshot waiting = meter.Snapshot(900);
            Require(waiting.WaitingForInput && !waiting.IsMeasuring, "release alone cannot start the clock"); Equal(waiting.ElapsedMs, 0, "pre-input time excluded");
            meter.ObserveInput(true, 1000); meter.Record(Completion(1, 1000, 440, true));
            TrainingSessionSnapshot snapshot = meter.Snapshot(1440);
            Equal(snapshot.CompletedCount, 1, "first jump count before a next charge"); Equal(snapshot.ValidCount, 1, "first valid jump count");
            Near(snapshot.CompletedPerSecond, 1d / 0.44d, "first jump CPS"); Near(snapshot.ValidPerSecond, 1d / 0.44d, "first valid CPS");
        }, ref passed, failures);
        // Reset(true) leaves the meter armed, as Arm does. Two 440 ms completions with the
        // snapshot at 1000 are divided by 1000 ms rather than 880, giving 2.0 per second.
        Check("two completed jumps at one second report 2.0 CPS", delegate() {
            TrainingSessionMeter meter = new TrainingSessionMeter(); meter.Reset(true); meter.ObserveInput(true, 0);
            meter.Record(Completion(1, 0, 440, true)); meter.Record(Completion(2, 440, 440, true));
            TrainingSessionSnapshot snapshot = meter.Snapshot(1000); Equal(snapshot.ElapsedMs, 1000, "active waiting time remains in denominator");
            Near(snapshot.CompletedPerSecond, 2, "raw CPS"); Near(snapshot.ValidPerSecond, 2, "valid CPS");
        }, ref passed, failures);
        // Completion 1 is invalid and completion 2 is valid. Both count in CompletedCount (2 in
        // one second), but only one counts in ValidCount (1 in one second).
        Check("invalid completed jump counts only toward raw CPS", delegate() {
            TrainingSessionMeter meter = new TrainingSessionMeter(); meter.Arm(); meter.ObserveInput(true, 0);
            meter.Record(Completion(1, 0, 439, false)); meter.Record(Completion(2, 439, 440, true));
            TrainingSessionSnapshot snapshot = meter.Snapshot(1000); Equal(snapshot.CompletedCount, 2, "two observed jump completions"); Equal(snapshot.ValidCount, 1, "one condition-valid jump");
            Near(snapshot.CompletedPerSecond, 2, "raw rate"); Near(snapshot.ValidPerSecond, 1, "valid rate");
        }, ref passed, failures);
        // A result with CycleMs but no JumpCompletionMs is not a completion. Time still runs up to
        // the snapshot at 440, so the rate is 0 rather than missing.
        Check("a missing jump cadence reference is not a CPS completion", delegate() {
            TrainingSessionMeter meter = new TrainingSessionMeter(); meter.Arm(); meter.ObserveInput(true, 0);
            meter.Record(new CycleResult { AttemptId = 1, StartedAt = 0, CycleMs = 440, ElapsedMs = 440 });
            TrainingSessionSnapshot snapshot = meter.Snapshot(440); Equal(snapshot.CompletedCount, 0, "reference without a jump is incomplete"); Equal(snapshot.ElapsedMs, 440, "failed attempt still consumes active time"); Near(snapshot.CompletedPerSecond, 0, "no completion yet");
        }, ref passed, failures);
        // Recording the same jump twice, and then a reference with the same AttemptId, a 2000 ms
        // cycle and an error, must leave one completion that is still valid. It must not push
        // elapsed time past the snapshot time of 440.
        Check("final cadence snapshot does not duplicate a counted jump or extend its observation time", delegate() {
            TrainingSessionMeter meter = new TrainingSessionMeter(); meter.Arm(); meter.ObserveInput(true, 0);
            CycleResult jump = Completion(1, 0, 440, true); meter.Record(jump); meter.Record(jump);
            CycleResult reference = Completion(1, 0, 440, true); reference.CycleMs = 2000; reference.ElapsedMs = 2000; reference.Errors.Add("완료 후 참고 오류"); meter.Record(reference);
            TrainingSessionSnapshot snapshot = meter.Snapshot(440); Equal(snapshot.CompletedCount, 1, "attempt-ID duplicate protection"); Equal(snapshot.ValidCount, 1, "later metadata does not change counted validity"); Equal(snapshot.ElapsedMs, 440, "recording uses jump time instead of cadence");
        }, ref passed, failures);
        // Subscribing Record to both events means two calls for the same attempt; de-duplication
        // by AttemptId keeps the count at one.
        Check("engine jump and reference subscriptions still produce one CPS completion", delegate() {
            Session session = new Session(); TrainingSessionMeter meter = new TrainingSessionMeter(); meter.Arm(); meter.ObserveInput(true, 0);
            session.Engine.JumpCompleted += meter.Record; session.Engine.CycleFinished += meter.Record;
            session.Engine.Feed(Skill.Ducking, true, 0); Finish(session, Skill.Ducking, 0, 80, 260, 410, 440);
            Equal(meter.Snapshot(440).CompletedCount, 1, "jump event counts immediately"); session.Engine.Feed(Skill.Ducking, true, 440); Equal(meter.Snapshot(440).CompletedCount, 1, "reference does not count again");
        }, ref passed, failures);
        // The second attempt starts at 469, 29 ms after the first jump, and fails; at 469 the
        // meter still shows one valid completion. That attempt jumps at 909, and a charge at 939
        // closes it. The snapshot at 1000 then shows 2 completed and 1 valid, at 2.0 and 1.0 per
        // second.
        Check("early restart changes only the next completed cycle in CPS counts", delegate() {
            Session session = new Session(); TrainingSessionMeter meter = new TrainingSessionMeter(); meter.Arm(); meter.ObserveInput(true, 0);
            session.Engine.JumpCompleted += meter.Record; session.Engine.CycleFinished += meter.Record;
            session.Engine.Feed(Skill.Ducking, true, 0); Finish(session, Skill.Ducking, 0, 80, 260, 410, 440);
            session.Engine.Feed(Skill.Sway, true, 469); Equal(meter.Snapshot(469).CompletedCount, 1, "new charge does not complete another cycle"); Equal(meter.Snapshot(469).ValidCount, 1, "early start does not revoke the previous cycle");
            Finish(session, Skill.Sway, 469, 80, 260, 410, 440); session.Engine.Feed(Skill.Ducking, true, 939);
            TrainingSessionSnapshot snapshot = meter.Snapshot(1000); Equal(snapshot.CompletedCount, 2, "both observed jumps complete once"); Equal(snapshot.ValidCount, 1, "only the early-started second cycle fails"); Near(snapshot.CompletedPerSecond, 2, "raw completion CPS"); Near(snapshot.ValidPerSecond, 1, "condition-valid CPS");
        }, ref passed, failures);
        // Timing starts with the down at 100. The partial attempt starts at 300 and lasts 150, so
        // it ends at 450, and the snapshot time of 440 is raised to that end, giving 350. A
        // completion from 500 lasting 440 ends at 940, giving 840.
        Check("incorrect first input and partial mistakes remain in active elapsed time", delegate() {
            TrainingSessionMeter meter = new TrainingSessionMeter(); meter.Arm(); meter.ObserveInput(true, 100);
            meter.Record(new CycleResult { AttemptId = 1, StartedAt = 300, ElapsedMs = 150 });
            Equal(meter.Snapshot(440).ElapsedMs, 350, "observed partial end clamps an older UI time"); Equal(meter.Snapshot(440).CompletedCount, 0, "partial mistake is not a completion");
            meter.Record(Completion(2, 500, 440, true)); Equal(meter.Snapshot(940).ElapsedMs, 840, "time begins at the incorrect first press");
        }, ref passed, failures);
        // The active time from 1000 to 1500 is kept at the first pause, and the second pause
        // changes nothing, so the rate stays 1/0.5=2 at any later time. After Arm, the release at
        // 5900 leaves the meter waiting; the down at 7000 resumes it, and the completion running
        // to 7440 adds 440, for 940 ms and 2/0.94 per second.
        Check("pause freezes counts and time while resume excludes paused and pre-input time", delegate() {
            TrainingSessionMeter meter = new TrainingSessionMeter(); meter.Arm(); meter.ObserveInput(true, 1000); meter.Record(Completion(1, 1000, 440, true));
            meter.Pause(1500); meter.Pause(2000); Equal(meter.Snapshot(5000).ElapsedMs, 500, "partial active time before pause remains"); Near(meter.Snapshot(5000).CompletedPerSecond, 2, "frozen rate");
            meter.Arm(); meter.ObserveInput(false, 5900); Require(meter.Snapshot(6000).WaitingForInput, "resume waits for a fresh down"); Equal(meter.Snapshot(6000).ElapsedMs, 500, "resume waiting time excluded");
            meter.ObserveInput(true, 7000); meter.Record(Completion(2, 7000, 440, true)); TrainingSessionSnapshot snapshot = meter.Snapshot(7440);
            Equal(snapshot.ElapsedMs, 940, "active segment sum"); Equal(snapshot.CompletedCount, 2, "completed jumps survive pause");
            Near(snapshot.CompletedPerSecond, 2.0 / 0.94, "resumed rate");
        }, ref passed, failures);
        // Pausing at the jump time keeps the completion and freezes elapsed time at 440.
        Check("pause immediately after jump retains its completion without any restart", delegate() {
            TrainingSessionMeter meter = new TrainingSessionMeter(); meter.Arm(); meter.ObserveInput(true, 0); meter.Record(Completion(1, 0, 440, true)); meter.Pause(440);
            Equal(meter.Snapshot(10000).CompletedCount, 1, "completed jump survives immediate stop"); Equal(meter.Snapshot(10000).ElapsedMs, 440, "clock stops at jump completion");
        }, ref passed, failures);
        // Reset(true) returns to waiting, with no count, no time and no rate, and forgets the
        // AttemptIds it has seen, so AttemptId 1 counts again. Reset(false) leaves the meter
        // stopped, and a down at 7000 does not start it.
        Check("reset clears counters timing and duplicate history", delegate() {
            TrainingSessionMeter meter = new TrainingSessionMeter(); meter.Arm(); meter.ObserveInput(true, 0); meter.Record(Completion(1, 0, 440, true));
            meter.Reset(true); TrainingSessionSnapshot reset = meter.Snapshot(5000);
            Require(reset.WaitingForInput && !reset.IsMeasuring && !reset.CompletedPerSecond.HasValue, "reset returns to first-input waiting"); Equal(reset.CompletedCount, 0, "reset counter"); Equal(reset.ElapsedMs, 0, "reset duration");
            meter.ObserveInput(true, 6000); meter.Record(Completion(1, 6000, 440, true)); Equal(meter.Snapshot(6440).CompletedCount, 1, "reset clears de-duplication state");
            meter.Reset(false); meter.ObserveInput(true, 7000); Equal(meter.Snapshot(8000).ElapsedMs, 0, "stopped reset ignores inputs");
        }, ref passed, failures);
        // With timing started at 105, a snapshot at 100 gives 0 and no rates rather than -5. The
        // latest observed input stays at 185 when a down at 150 follows, so the snapshot at 180
        // gives 185-105=80, and a pause at 160 cannot roll that back.
        Check("session clocks clamp future input and backward timestamps safely", delegate() {
            TrainingSessionMeter meter = new TrainingSessionMeter(); meter.Arm(); meter.ObserveInput(true, 105);
            TrainingSessionSnapshot beforeStart = meter.Snapshot(100); Equal(beforeStart.ElapsedMs, 0, "future first input cannot yield negative time"); Require(!beforeStart.CompletedPerSecond.HasValue && !beforeStart.ValidPerSecond.HasValue, "zero elapsed rates unavailable");
            meter.ObserveInput(false, 185); meter.ObserveInput(true, 150); Equal(meter.Snapshot(180).ElapsedMs, 80, "last observed input does not move backward");
            meter.Pause(160); Equal(meter.Snapshot(10000).ElapsedMs, 80, "pause cannot precede observed input");
        }, ref passed, failures);
        // Records are ignored before Arm and while the meter waits for its first down. Calling Arm
        // while already measuring keeps the origin at 1000, so elapsed is 440 at 1440. A record
        // after Pause is ignored, leaving one completion.
        Check("waiting and paused sessions ignore completions and active Arm is idempotent", delegate() {
            TrainingSessionMeter meter = new TrainingSessionMeter(); CycleResult completion = Completion(1, 0, 440, true); meter.Record(completion);
            meter.Arm(); meter.Record(completion); Equal(meter.Snapshot(1000).CompletedCount, 0, "unstarted records ignored");
            meter.ObserveInput(true, 1000); meter.Arm(); meter.Record(Completion(2, 1000, 440, true));
            Equal(meter.Snapshot(1440).ElapsedMs, 440, "duplicate Arm preserves origin");
            meter.Pause(1440); meter.Record(Completion(3, 1440, 440, true)); Equal(meter.Snapshot(3000).CompletedCount, 1, "paused records ignored");
        }, ref passed, failures);
    }


    /// <summary>
    /// Key normalization maps keyboard input to one physical key per binding, so left and right
    /// modifiers stay distinct.
    /// </summary>
    private static void CheckPhysicalKeyNormalization(ref int passed, List<string> failures) {
        // Keys.Alt, Keys.Shift and Keys.Control are modifier flags, while Keys.Menu, ShiftKey and
        // ControlKey are the keys with no side; each must map to its left-hand key. Keys that
        // already name a side, and ordinary keys, come back unchanged. A chord such as A with Alt
        // must not collapse into a standalone Alt binding.
        Check("generic and standalone modifier aliases normalize to canonical left physical keys", delegate() {
            Keys[] aliases = new Keys[] { Keys.Menu, Keys.Alt, Keys.ShiftKey, Keys.Shift, Keys.ControlKey, Keys.Control };
            Keys[] leftKeys = new Keys[] { Keys.LMenu, Keys.LMenu, Keys.LShiftKey, Keys.LShiftKey, Keys.LControlKey, Keys.LControlKey };
            for (int i = 0; i < aliases.Length; i++) Require(PhysicalKeys.Normalize(aliases[i]) == leftKeys[i], "standalone modifier alias " + aliases[i]);
            Keys[] physicalKeys = new Keys[] { Keys.LMenu, Keys.RMenu, Keys.LShiftKey, Keys.RShiftKey, Keys.LControlKey, Keys.RControlKey, Keys.A, Keys.Space };
            foreach (Keys key in physicalKeys) Require(PhysicalKeys.Normalize(key) == key, "canonical physical keys retain their side and identity");
            Require(PhysicalKeys.Normalize(Keys.A | Keys.Alt) != Keys.LMenu, "a chord cannot become a standalone Alt binding");
        }, ref passed, failures);
        // NormalizeHookKey takes a virtual key, a scan code and flags. As the labels state,
        // Shift's side comes from the scan code (0x2a left, 0x36 right), while Alt and Control
        // take the right-hand key from the low flag bit. 0x20 on its own, the Alt-down context
        // flag in the labels, must not make Alt right-handed. Keys that already name a side pass
        // through even with a zero scan code and zero flags.
        Check("hook scan and extended fields distinguish modifier sides without confusing the Alt context flag", delegate() {
            Equal(PhysicalKeys.NormalizeHookKey((int)Keys.ShiftKey, 0x2a, 0), (int)Keys.LShiftKey, "left Shift scan");
            Equal(PhysicalKeys.NormalizeHookKey((int)Keys.ShiftKey, 0x36, 0), (int)Keys.RShiftKey, "right Shift scan");
            Equal(PhysicalKeys.NormalizeHookKey((int)Keys.Menu, 0x38, 0x20), (int)Keys.LMenu, "Alt-down context does not imply right Alt");
            Equal(PhysicalKeys.NormalizeHookKey((int)Keys.Menu, 0x38, 0x21), (int)Keys.RMenu, "extended Alt with Alt-down context is right Alt");
            Equal(PhysicalKeys.NormalizeHookKey((int)Keys.ControlKey, 0x1d, 0), (int)Keys.LControlKey, "nonextended Control");
            Equal(PhysicalKeys.NormalizeHookKey((int)Keys.ControlKey, 0x1d, 1), (int)Keys.RControlKey, "extended Control");
            foreach (Keys key in new Keys[] { Keys.LMenu, Keys.RMenu, Keys.LShiftKey, Keys.RShiftKey, Keys.LControlKey, Keys.RControlKey, Keys.A })
                Equal(PhysicalKeys.NormalizeHookKey((int)key, 0, 0), (int)key, "explicit hook virtual key stays canonical");
        }, ref passed, failures);
        // Keys.RButton | Keys.ShiftKey has the same value as Keys.Menu, and Keys.LButton |
        // Keys.ShiftKey the same as Keys.ControlKey, so these arguments build side-less keys
        // together with modifier flags. The two Alt values differ only in bit 24, and both carry
        // 0x38 in bits 16-23 and set bit 29; the labels tie bit 24 to the right-hand key. An A key
        // pressed with Alt must stay A.
        Check("window-message normalization reads scan and extended bits while keeping ordinary Alt-held keys", delegate() {
            IntPtr rightMsgWParam = new IntPtr(0x21380000), leftMsgWParam = new IntPtr(0x20380000);
            Require(PhysicalKeys.FromMessage(Keys.RButton | Keys.ShiftKey | Keys.Alt, rightMsgWParam) == Keys.RMenu, "WM_SYSKEY right Alt resolves its physical side");
            Require(PhysicalKeys.FromMessage(Keys.RButton | Keys.ShiftKey | Keys.Alt, leftMsgWParam) == Keys.LMenu, "WM_SYSKEY left Alt stays left when the context bit is set");
            Require(PhysicalKeys.FromMessage(Keys.ShiftKey | Keys.Shift, new IntPtr(0x360000)) == Keys.RShiftKey, "message Shift uses its scan code");
            Require(PhysicalKeys.FromMessage(Keys.LButton | Keys.ShiftKey | Keys.Control, new IntPtr(0x1000000)) == Keys.RControlKey, "message Control uses its extended bit");
            Require(PhysicalKeys.FromMessage(Keys.A | Keys.Alt, new IntPtr(0x201E0000)) == Keys.A, "an attack key pressed during an Alt charge retains the attack key identity");
        }, ref passed, failures);
    }



    /// <summary>
    /// The shared-attack checks: with SharedAttackKey on, one physical press fed through
    /// FeedSharedAttack records Magnum and then Double at the same timestamp.
    /// </summary>
    private static void CheckSharedAttackKey(ref int passed, List<string> failures) {
        // The ranges are 80..100, 180..200 and 150..250. The shared press at 1080 gives Magnum 80
        // and Double 0 after it; the release at 1300 gives 220 with a hold of 300, and the jump at
        // 1440 gives 440. The 0 ms second stage is exempt only because both SharedAttackKey and
        // SharedAttackInput are set. The stored 180..200 range is kept, and feedback reports the
        // stage within range with no early amount.
        Check("an explicit shared attack press records both ordered attacks and accepts their zero gap", delegate() {
            Session session = new Session();
            session.Engine.SharedAttackKey = true;
            session.Engine.ConfigureDelayRanges(80, 100, 180, 200, 150, 250);
            session.Engine.Feed(Skill.Ducking, true, 1000);
            FinishShared(session, Skill.Ducking, 1000, 80, 300, 440);
            CycleResult attempt = Jump(session);
            Valid(attempt); Require(attempt.SharedAttackKey && attempt.SharedAttackInput, "the recorded mode and actual combined input are both explicit");
            Equal(attempt.ToMagnumMs, 80, "shared press first-stage measurement");
            Equal(attempt.MagnumToDoubleMs, 0, "shared press actual attack gap");
            Equal(attempt.MagnumToDoubleMinMs, 180, "the configured separate-key minimum remains stored");
            Equal(attempt.MagnumToDoubleMaxMs, 200, "the configured separate-key maximum remains stored");
            Require(attempt.Inputs.Count == 5, "one shared physical press produces exactly two measured attack records");
            Input(attempt.Inputs[1], Skill.Magnum, true, 80, false);
            Input(attempt.Inputs[2], Skill.DoubleFang, true, 80, false);
            Equal(attempt.Inputs[2].PreviousInputGapMs, 0, "second attack retains the same captured timestamp");
            TrainingFeedback feedback = TrainingFeedback.Analyze(attempt);
            Require(feedback.Intervals[1].SharedInput && feedback.Intervals[1].IsWithinRange, "feedback accepts the explicit shared input despite its configured positive minimum");
            Equal(feedback.Intervals[1].RangeDeltaMs, 0, "a combined press has no second-stage range failure");
            Equal(feedback.EarlyMs, 0, "the intentionally simultaneous attacks are not counted as an early input");
            Require(TrainingGoal.IsPass(attempt, 440, 0), "the original total-goal rule remains satisfied");
        }, ref passed, failures);
        // Feeding Magnum and Double separately in the same millisecond is never a shared press, in
        // either mode: the 0 ms gap misses the 180 minimum by 180. Calling FeedSharedAttack while
        // the mode is off earns no exemption either.
        Check("ordinary same-time attack feeds never bypass second-stage rules", delegate() {
            bool[] modes = new bool[] { false, true };
            foreach (bool shared in modes) {
                Session session = new Session();
                session.Engine.SharedAttackKey = shared;
                session.Engine.Feed(Skill.Sway, true, 0);
                Finish(session, Skill.Sway, 0, 80, 80, 300, 440);
                CycleResult attempt = Jump(session);
                Invalid(attempt);
                Require(attempt.SharedAttackKey == shared && !attempt.SharedAttackInput, "a configured shared mapping cannot disguise separately dispatched inputs");
                Require(attempt.Violations.Count == 1 && attempt.Violations[0].Kind == CycleViolationKind.MagnumToDouble, "separate zero-gap attacks retain their normal second-stage violation");
                Equal(attempt.Violations[0].DeltaMs, -180, "normal same-time attack shortage");
                Require(!TrainingFeedback.Analyze(attempt).Intervals[1].IsWithinRange, "feedback cannot mark separately dispatched attacks as a combined-key success");
            }
            Session unmarked = new Session();
            unmarked.Engine.Feed(Skill.Ducking, true, 0);
            FinishShared(unmarked, Skill.Ducking, 0, 80, 300, 440);
            Require(!Jump(unmarked).SharedAttackInput && Jump(unmarked).Violations.Count == 1 && Jump(unmarked).Violations[0].Kind == CycleViolationKind.MagnumToDouble, "the explicit dispatcher cannot enable shared-key exemption when the attempt was configured separately");
        }, ref passed, failures);
        // Holding the shared key repeats at 81 and 50000 without creating new pairs, so the
        // progress keeps three inputs and stays in AwaitRelease. The shared releases at -100 and
        // 60000 change only key state. One shared release frees both attack keys, so neither is
        // held when Sway starts at 470.
        Check("shared attack repeats and releases preserve one ordered pair and both key states", delegate() {
            Session session = new Session();
            session.Engine.SharedAttackKey = true;
            session.Engine.Feed(Skill.Ducking, true, 0);
            session.Engine.FeedSharedAttack(true, 80); session.Engine.FeedSharedAttack(true, 81); session.Engine.FeedSharedAttack(true, 50000);
            Require(session.Engine.Stage == CycleStage.AwaitRelease && session.Engine.Progress.Inputs.Count == 3, "holding the shared attack key cannot dispatch repeated pairs or advance the recorded clock");
            session.Engine.FeedSharedAttack(false, -100); session.Engine.FeedSharedAttack(false, 60000);
            session.Engine.Feed(Skill.Ducking, false, 300); Tap(session, Skill.Jump, 440);
            Valid(Jump(session)); Require(Jump(session).Inputs.Count == 5, "shared key-up events are state only");
            session.Engine.Feed(Skill.Sway, true, 470);
            Require(!session.Engine.Progress.HeldAtStart.Contains(Skill.Magnum) && !session.Engine.Progress.HeldAtStart.Contains(Skill.DoubleFang), "one shared key-up clears both attack held states");
            FinishShared(session, Skill.Sway, 470, 80, 300, 440); Require(session.Jumps.Count == 2 && session.Jumps[1].IsValid, "a released shared key can produce a fresh pair in the next attempt");
        }, ref passed, failures);
        // Releasing the shared key at 1081 and pressing it again at 1100 makes a second pair
        // within one attempt. That aborts the attempt with one Sequence violation and exactly one
        // reference. Releasing the attack key and the charge then returns the engine to Idle.
        Check("a second fresh shared attack press aborts once and can recover after release", delegate() {
            Session session = new Session();
            session.Engine.SharedAttackKey = true;
            session.Engine.Feed(Skill.Ducking, true, 1000);
            session.Engine.FeedSharedAttack(true, 1080);
            session.Engine.FeedSharedAttack(false, 1081);
            session.Engine.FeedSharedAttack(true, 1100);
            Require(session.Jumps.Count == 0 && session.References.Count == 1 && session.Engine.Progress == null, "a second attack pair cannot fabricate another completion or duplicate abort events");
            Require(Reference(session).Violations.Count == 1 && Reference(session).Violations[0].Kind == CycleViolationKind.Sequence, "repeating a fresh pair before release remains an order error");
            session.Engine.FeedSharedAttack(false, 1200); session.Engine.Feed(Skill.Ducking, false, 1300);
            Require(session.Engine.Stage == CycleStage.Idle, "all released inputs allow recovery from a shared-pair abort");
            session.Engine.Feed(Skill.Sway, true, 2000); FinishShared(session, Skill.Sway, 2000, 80, 300, 440); Valid(Jump(session));
        }, ref passed, failures);
        // Reset with both attacks held keeps the engine in Recovery, and a Ducking tap starts
        // nothing. One shared release clears both held attacks and gives Idle.
        Check("reset with a held shared key waits until both attack states are released", delegate() {
            Session session = new Session();
            session.Engine.SharedAttackKey = true;
            session.Engine.Reset(new Skill[] { Skill.Magnum, Skill.DoubleFang });
            session.Engine.Feed(Skill.Ducking, true, 0); session.Engine.Feed(Skill.Ducking, false, 10);
            Require(session.Engine.Stage == CycleStage.Recovery && session.Engine.Progress == null, "a held shared attack key cannot start an attempt during recovery");
            session.Engine.FeedSharedAttack(false, 20);
            Require(session.Engine.Stage == CycleStage.Idle && session.Jumps.Count == 0, "one physical release unblocks both reset-held attack states");
            session.Engine.Feed(Skill.Sway, true, 100); FinishShared(session, Skill.Sway, 100, 80, 300, 440); Valid(Jump(session));
        }, ref passed, failures);
        // A shared press at 999, before the charge at 1000, flags Magnum with a time error and
        // aborts with a Clock violation. No Double input follows, so the reference has just two
        // inputs.
        Check("an aborted first shared action cannot invent a second attack input", delegate() {
            Session session = new Session();
            session.Engine.SharedAttackKey = true;
            session.Engine.Feed(Skill.Ducking, true, 1000);
            session.Engine.FeedSharedAttack(true, 999);
            CycleResult reference = Reference(session);
            Require(session.Jumps.Count == 0 && reference.Inputs.Count == 2 && reference.Inputs[1].Skill == Skill.Magnum && reference.Inputs[1].HasTimeError && reference.Violations.Count == 1 && reference.Violations[0].Kind == CycleViolationKind.Clock, "a clock-invalid Magnum aborts the pair before any synthetic Double input is recorded");
            session.Engine.FeedSharedAttack(false, 1010); session.Engine.Feed(Skill.Ducking, false, 1020);
            Require(session.Engine.Stage == CycleStage.Idle, "releasing both attacks and charge recovers after the aborted pair");
        }, ref passed, failures);
        // The ranges are 80..100, 180..200 and 230..250, and each row gives the attack offset and
        // the wait until release. Offsets 79 and 101 break stage one; waits of 229 and 251 break
        // stage three. Every release lands between 309 and 331, past the 300 ms hold, so only the
        // intended stage fails.
        Check("shared input preserves first third charge-hold goal and restart requirements", delegate() {
            long[,] invalidAttemptTimes = new long[,] {
                { 79, 230 }, { 101, 230 }, { 80, 229 }, { 80, 251 }
            };
            for (int i = 0; i < invalidAttemptTimes.GetLength(0); i++) {
                Session session = new Session(); session.Engine.SharedAttackKey = true; session.Engine.ConfigureDelayRanges(80, 100, 180, 200, 230, 250);
                session.Engine.Feed(Skill.Ducking, true, 0); FinishShared(session, Skill.Ducking, 0, invalidAttemptTimes[i, 0], invalidAttemptTimes[i, 0] + invalidAttemptTimes[i, 1], 440);
                CycleResult attempt = Jump(session); Invalid(attempt); Require(attempt.Violations.Count == 1 && attempt.Violations[0].Kind == (i < 2 ? CycleViolationKind.ChargeToMagnum : CycleViolationKind.DoubleToRelease), "shared input only exempts the interval between the two attack commands");
            }
            // With the default minima, a release at 299 leaves stage three at 219, which passes,
            // so only the hold fails. A valid 440 completion fails a goal of 500±0, and Sway at
            // 469 comes 29 ms after the jump at 440, which is a RestartGap failure.
            Session holdFailure = new Session(); holdFailure.Engine.SharedAttackKey = true; holdFailure.Engine.Feed(Skill.Ducking, true, 0);
            FinishShared(holdFailure, Skill.Ducking, 0, 80, 299, 440);
            Require(Jump(holdFailure).Violations.Count == 1 && Jump(holdFailure).Violations[0].Kind == CycleViolationKind.ChargeHold, "shared attacks cannot bypass the physical 300 ms charge hold");
            Session totalGoal = new Session(); totalGoal.Engine.SharedAttackKey = true; totalGoal.Engine.Feed(Skill.Ducking, true, 0);
            FinishShared(totalGoal, Skill.Ducking, 0, 80, 300, 440);
            Require(!TrainingGoal.IsPass(Jump(totalGoal), 500, 0), "a shared-key success still needs to meet the selected total goal");
            totalGoal.Engine.Feed(Skill.Sway, true, 469); FinishShared(totalGoal, Skill.Sway, 469, 80, 300, 440);
            Require(totalGoal.Jumps[1].Violations.Count == 1 && totalGoal.Jumps[1].Violations[0].Kind == CycleViolationKind.RestartGap, "shared attacks retain the 30 ms restart-gap minimum");
        }, ref passed, failures);
        // The mode is captured when the charge starts, so turning SharedAttackKey off after the
        // Ducking press keeps it on for that attempt. Clearing both flags on the jump result must
        // not affect the later reference. The Sway attempt starts with the new separate-key mode
        // and follows the normal rules.
        Check("shared mode and actual combined input are independent immutable attempt snapshots", delegate() {
            Session session = new Session(); session.Engine.SharedAttackKey = true; session.Engine.Feed(Skill.Ducking, true, 0);
            session.Engine.SharedAttackKey = false; Require(session.Engine.Progress.SharedAttackKey && !session.Engine.Progress.SharedAttackInput, "changing the next mapping cannot rewrite the active mode or invent a combined press");
            FinishShared(session, Skill.Ducking, 0, 80, 300, 440);
            CycleResult attempt = Jump(session); Valid(attempt); Require(attempt.SharedAttackKey && attempt.SharedAttackInput, "the active attempt retains its original shared behavior");
            attempt.SharedAttackKey = attempt.SharedAttackInput = false;
            session.Engine.Feed(Skill.Sway, true, 470); CycleResult reference = Reference(session);
            Require(reference.SharedAttackKey && reference.SharedAttackInput && reference.IsValid, "external completion-snapshot edits cannot affect the final shared-input verdict");
            Require(!session.Engine.Progress.SharedAttackKey && !session.Engine.Progress.SharedAttackInput, "the next attempt snapshots the new separate mapping without inheriting shared input");
            Finish(session, Skill.Sway, 470, 80, 260, 410, 440);
            Require(session.Jumps.Count == 2 && session.Jumps[1].IsValid && !session.Jumps[1].SharedAttackKey && !session.Jumps[1].SharedAttackInput, "the next attempt follows the normal separate-key timing rules");
            Require(reference.SharedAttackKey && reference.SharedAttackInput && reference.MagnumToDoubleMinMs == 180, "later mapping changes preserve the original history mode and configured delay");
        }, ref passed, failures);
        // In each mask, bit 1 turns on the Magnum sound and bit 2 the Double sound. With
        // charge-to-Magnum at 90 and Magnum-to-Double at long.MaxValue, every enabled attack sound
        // falls due at 1000+90=1090 and plays as one mixed cue, while the jump cue stays at
        // 1000+500=1500. With mask 0 the next deadline is 1500 from the start. Observing the real
        // shared input at 1200 must not re-arm the cue already used.
        Check("shared attack sound toggles mix once at the first deadline and ignore the separate second delay", delegate() {
            for (int mask = 0; mask < 4; mask++) {
                using (GuideSession session = new GuideSession(1000)) {
                    session.Options.ChargeToMagnumMinMs = 90; session.Options.MagnumToDoubleMinMs = long.MaxValue;
                    session.Options.GuideMagnumSoundEnabled = (mask & 1) != 0; session.Options.GuideDoubleFangSoundEnabled = (mask & 2) != 0;
                    CycleProgress shared = GuideProgress(1, 1000); shared.SharedAttackKey = true;
                    session.Observe(shared); Equal(session.Guide.PendingDueAt, mask == 0 ? 1500 : 1090, "each enabled attack sound follows the same shared physical press deadline");
                    session.Now = 1090; session.Guide.CheckDue();
                    GuideCueTarget expected = (mask & 1) != 0 ? GuideCueTarget.Magnum : 0; if ((mask & 2) != 0) expected |= GuideCueTarget.DoubleFang;
                    Require(session.Played.Count == (mask == 0 ? 0 : 1), "simultaneous shared attack sounds are mixed once");
                    if (mask != 0) Require(session.Played[0] == expected, "each shared attack sound preference remains independent");
                    Equal(session.Guide.PendingDueAt, 1500, "the separate second delay cannot add a later shared-key cue");
                    shared.SharedAttackInput = true; shared.MagnumAt = shared.DoubleAt = 1090; session.Now = 1200; session.Observe(shared);
                    Equal(session.Guide.PendingDueAt, 1500, "observing actual combined input cannot rearm the consumed cue");
                    session.Now = 1500; session.Guide.CheckDue();
                    Require(session.Played.Count == (mask == 0 ? 1 : 2) && session.Played[session.Played.Count - 1] == GuideCueTarget.Jump, "the selected final cue continues independently after the shared attack beat");
                }
            }
        }, ref passed, failures);
    }
    /// <summary>
    /// Presses and releases the shared attack key at start+attack, releases the charge at
    /// start+release, then taps jump at start+jump. The attack offset is relative to start, like
    /// the other offsets.
    /// </summary>
    private static void FinishShared(Session session, Skill charge, long start, long attack, long release, long jump) {
        session.Engine.FeedSharedAttack(true, start + attack); session.Engine.FeedSharedAttack(false, start + attack);
        session.Engine.Feed(charge, false, start + release); Tap(session, Skill.Jump, start + jump);
    }

    /// <summary>
    /// The delay-range checks add upper bounds through ConfigureDelayRanges, which takes a minimum
    /// and a maximum per stage.
    /// </summary>
    private static void CheckDelayRanges(ref int passed, List<string> failures) {
        // Every stage has the range 30..150; the stage under test takes 29, 30, 150 or 151 and the
        // others take 150, and the jump falls at max(440, release). For stage 2 at 151: Magnum
        // 150, Double 300, release 451 and jump 451 give one DoubleToRelease violation with a
        // delta of +1. The earliest release is 329, so the hold never fails.
        Check("each phase accepts inclusive minimum and maximum boundaries independently", delegate() {
            CycleViolationKind[] expectedViolation = new CycleViolationKind[] {
                CycleViolationKind.ChargeToMagnum, CycleViolationKind.MagnumToDouble, CycleViolationKind.DoubleToRelease
            };
            for (int stage = 0; stage < 3; stage++) {
                foreach (long actual in new long[] { 29, 30, 150, 151 }) {
                    Session session = new Session();
                    session.Engine.ConfigureDelayRanges(30, 150, 30, 150, 30, 150);
                    long firstDelay = 150, secondDelay = 150, releaseDelay = 150;
                    if (stage == 0) firstDelay = actual; else if (stage == 1) secondDelay = actual; else releaseDelay = actual;
                    long magnum = firstDelay, doubleFang = firstDelay + secondDelay, release = doubleFang + releaseDelay, jump = Math.Max(440, release);
                    session.Engine.Feed(Skill.Ducking, true, 0);
                    Finish(session, Skill.Ducking, 0, magnum, doubleFang, release, jump);
                    CycleResult attempt = Jump(session);
                    bool inside = actual >= 30 && actual <= 150;
                    Require(attempt.IsValid == inside, "stage " + stage + " inclusive boundary " + actual);
                    TrainingInterval interval = TrainingFeedback.Analyze(attempt).Intervals[stage];
                    Require(interval.IsWithinRange == inside, "feedback uses both configured boundaries");
                    Equal(interval.MaximumMs, 150, "feedback retains the configured maximum");
                    Equal(interval.RangeDeltaMs, inside ? 0 : actual < 30 ? -1 : 1, "accepted intervals have no range violation despite exceeding the minimum");
                    if (inside) {
                        Require(attempt.Violations.Count == 0, "both endpoints pass without a phase violation");
                    } else {
                        Require(attempt.Violations.Count == 1 && attempt.Violations[0].Kind == expectedViolation[stage], "only the configured phase fails outside its range");
                        CycleViolation violation = attempt.Violations[0];
                        Equal(violation.ActualMs, actual, "recorded phase measurement"); Equal(violation.MinimumMs, 30, "recorded lower boundary"); Equal(violation.MaximumMs, 150, "recorded upper boundary");
                        Equal(violation.DeltaMs, actual < 30 ? -1 : 1, "signed nearest-boundary difference");
                        Require(violation.Description.Contains(actual < 30 ? "부족" : "초과"), "the phase failure distinguishes an early input from a late one");
                    }
                }
            }
        }, ref passed, failures);
        // One stage has the range 0..0 and an actual value of 0; the others have 0..150 and an
        // actual value of 150, with the release at 300. For stage 0, Magnum falls at 0 and Double
        // at 150, so stage three measures 150. For stage 2, Double and the release both fall at
        // 300. Each attempt is valid with a 300 ms hold.
        Check("a zero-width range including zero remains valid for each phase", delegate() {
            for (int stage = 0; stage < 3; stage++) {
                long[] minimums = new long[3], delays = new long[] { 150, 150, 150 }, actuals = new long[] { 150, 150, 150 };
                delays[stage] = actuals[stage] = 0;
                Session session = new Session(); session.Engine.ConfigureDelayRanges(minimums[0], delays[0], minimums[1], delays[1], minimums[2], delays[2]);
                session.Engine.Feed(Skill.Sway, true, 0);
                Finish(session, Skill.Sway, 0, actuals[0], actuals[0] + actuals[1], 300, 440);
                Valid(Jump(session));
                Equal(Jump(session).ChargeHoldMs, 300, "the independent physical hold minimum is still met");
            }
            TrainingOptions options = new TrainingOptions { ChargeToMagnumMinMs = 0, ChargeToMagnumMaxMs = 0, MagnumToDoubleMinMs = 0, MagnumToDoubleMaxMs = 0, DoubleToReleaseMinMs = 0, DoubleToReleaseMaxMs = 0 };
            string error; Require(options.IsValid(out error), "all three zero-width zero ranges can be configured");
        }, ref passed, failures);
        // Each bad argument, whether a negative minimum or a maximum below its minimum, must throw
        // and keep the earlier 30..150, 40..160 and 50..170, and Reset must keep them as well.
        // ConfigureMinimumDelays then sets all three maxima to long.MaxValue.
        Check("invalid delay ranges are rejected atomically and resets preserve valid ranges", delegate() {
            TimingEngine engine = new TimingEngine();
            engine.ConfigureDelayRanges(30, 150, 40, 160, 50, 170);
            OutOfRange(delegate() { engine.ConfigureDelayRanges(-1, 150, 40, 160, 50, 170); }, "negative first minimum");
            OutOfRange(delegate() { engine.ConfigureDelayRanges(30, 29, 40, 160, 50, 170); }, "first maximum below minimum");
            OutOfRange(delegate() { engine.ConfigureDelayRanges(30, 150, -1, 160, 50, 170); }, "negative second minimum");
            OutOfRange(delegate() { engine.ConfigureDelayRanges(30, 150, 40, 39, 50, 170); }, "second maximum below minimum");
            OutOfRange(delegate() { engine.ConfigureDelayRanges(30, 150, 40, 160, -1, 170); }, "negative third minimum");
            OutOfRange(delegate() { engine.ConfigureDelayRanges(30, 150, 40, 160, 50, 49); }, "third maximum below minimum");
            engine.Reset();
            Equal(engine.ChargeToMagnumMinMs, 30, "first minimum stays unchanged");
            Equal(engine.ChargeToMagnumMaxMs, 150, "first maximum stays unchanged");
            Equal(engine.MagnumToDoubleMinMs, 40, "second minimum stays unchanged");
            Equal(engine.MagnumToDoubleMaxMs, 160, "second maximum stays unchanged");
            Equal(engine.DoubleToReleaseMinMs, 50, "third minimum stays unchanged");
            Equal(engine.DoubleToReleaseMaxMs, 170, "third maximum stays unchanged");
            engine.ConfigureMinimumDelays(80, 180, 150);
            Equal(engine.ChargeToMagnumMaxMs, long.MaxValue, "legacy minimum configuration leaves first upper bound unlimited");
            Equal(engine.MagnumToDoubleMaxMs, long.MaxValue, "legacy minimum configuration leaves second upper bound unlimited");
            Equal(engine.DoubleToReleaseMaxMs, long.MaxValue, "legacy minimum configuration leaves third upper bound unlimited");
        }, ref passed, failures);
        // The charge at 1000 captures 30..150 for every stage, and the new ranges apply only from
        // the next attempt. With 150, 150 and 150 and a jump at 1450, Sway at 1480 comes 30 ms
        // later. The new attempt takes maxima of 100, 200 and 170, and its run of 80, 180, 150 and
        // 440 fits them and meets the goal of 440±0.
        Check("active and historical attempts preserve their full configured range snapshots", delegate() {
            Session session = new Session(); session.Engine.ConfigureDelayRanges(30, 150, 30, 150, 30, 150); session.Engine.Feed(Skill.Ducking, true, 1000);
            CycleProgress active = session.Engine.Progress;
            session.Engine.ConfigureDelayRanges(80, 100, 180, 200, 150, 170);
            Equal(active.ChargeToMagnumMaxMs, 150, "active first range upper bound"); Equal(active.MagnumToDoubleMaxMs, 150, "active second range upper bound"); Equal(active.DoubleToReleaseMaxMs, 150, "active third range upper bound");
            Finish(session, Skill.Ducking, 1000, 150, 300, 450, 450);
            CycleResult first = Jump(session); Valid(first);
            Equal(first.ChargeToMagnumMaxMs, 150, "completed first maximum snapshot"); Equal(first.MagnumToDoubleMaxMs, 150, "completed second maximum snapshot"); Equal(first.DoubleToReleaseMaxMs, 150, "completed third maximum snapshot");
            first.ChargeToMagnumMaxMs = 0;
            session.Engine.Feed(Skill.Sway, true, 1480); CycleResult reference = Reference(session); Valid(reference);
            Equal(reference.ChargeToMagnumMaxMs, 150, "external jump-snapshot edits cannot alter final reference ranges"); Equal(session.Engine.Progress.ChargeToMagnumMaxMs, 100, "next attempt first upper bound");
            Equal(session.Engine.Progress.MagnumToDoubleMaxMs, 200, "next attempt second upper bound"); Equal(session.Engine.Progress.DoubleToReleaseMaxMs, 170, "next attempt third upper bound");
            Finish(session, Skill.Sway, 1480, 80, 260, 410, 440); Valid(session.Jumps[1]);
            session.Engine.ConfigureMinimumDelays(0, 0, 0); Equal(session.Jumps[1].DoubleToReleaseMaxMs, 170, "later settings cannot rewrite a saved upper bound");
            Require(TrainingGoal.IsPass(session.Jumps[1], 440, 0), "range settings preserve the independent total-goal test");
        }, ref passed, failures);
        // Magnum at 151 is 1 ms over 150, with 150 and 150 after it. A goal of 451±0 still fails,
        // and widening the ranges before the next charge at 481 cannot erase the frozen violation,
        // with MaximumMs 150 and a delta of +1.
        Check("a late phase failure is frozen at jump completion despite a later restart", delegate() {
            Session session = new Session(); session.Engine.ConfigureDelayRanges(30, 150, 30, 150, 30, 150); session.Engine.Feed(Skill.Ducking, true, 0);
            Finish(session, Skill.Ducking, 0, 151, 301, 451, 451);
            CycleResult attempt = Jump(session); Invalid(attempt);
            Require(!TrainingGoal.IsPass(attempt, 451, 0), "meeting the total goal cannot conceal a phase above its maximum");
            session.Engine.ConfigureDelayRanges(0, long.MaxValue, 0, long.MaxValue, 0, long.MaxValue);
            session.Engine.Feed(Skill.Sway, true, 481); CycleResult reference = Reference(session); Invalid(reference);
            Require(reference.Violations.Count == 1 && reference.Violations[0].Kind == CycleViolationKind.ChargeToMagnum, "the later unrestricted configuration cannot revoke the original late-phase verdict");
            Equal(reference.Violations[0].MaximumMs, 150, "final reference retains the failed phase upper bound"); Equal(reference.Violations[0].DeltaMs, 1, "final reference retains the late-phase difference");
            Equal(attempt.JumpCompletionMs, 451, "the real jump completion time remains intact");
        }, ref passed, failures);
        // Clone must copy the maxima, so edits to the copy leave the original untouched, and Write
        // followed by Read must bring them back. IsValid rejects a maximum below its minimum or a
        // negative one. NormalizedClone fixes only the bad third maximum, setting it to
        // long.MaxValue.
        Check("delay maximum settings validate clone normalize and round trip independently", delegate() {
            TrainingOptions options = new TrainingOptions {
                ChargeToMagnumMinMs = 30, ChargeToMagnumMaxMs = 150,
                MagnumToDoubleMinMs = 30, MagnumToDoubleMaxMs = 160,
                DoubleToReleaseMinMs = 30, DoubleToReleaseMaxMs = 170
            };
            string error;
            Require(options.IsValid(out error), "finite inclusive ranges are valid settings");
            TrainingOptions clone = options.Clone();
            clone.ChargeToMagnumMaxMs = 200; clone.MagnumToDoubleMaxMs = 210; clone.DoubleToReleaseMaxMs = 220;
            Equal(options.ChargeToMagnumMaxMs, 150, "first cloned maximum is independent"); Equal(options.MagnumToDoubleMaxMs, 160, "second cloned maximum is independent"); Equal(options.DoubleToReleaseMaxMs, 170, "third cloned maximum is independent");
            StringBuilder xml = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true })) options.Write(writer);
            TrainingOptions loaded = TrainingOptions.Read(Element(xml.ToString()));
            Equal(loaded.ChargeToMagnumMaxMs, 150, "first upper bound round trip"); Equal(loaded.MagnumToDoubleMaxMs, 160, "second upper bound round trip"); Equal(loaded.DoubleToReleaseMaxMs, 170, "third upper bound round trip");
            clone.ChargeToMagnumMaxMs = 29; Require(!clone.IsValid(out error), "first reversed range is rejected");
            clone.ChargeToMagnumMaxMs = 200; clone.MagnumToDoubleMaxMs = -1; Require(!clone.IsValid(out error), "negative second maximum is rejected");
            clone.MagnumToDoubleMaxMs = 210; clone.DoubleToReleaseMaxMs = 29; Require(!clone.IsValid(out error), "third reversed range is rejected");
            TrainingOptions repaired = clone.NormalizedClone();
            Equal(repaired.ChargeToMagnumMaxMs, 200, "normalization preserves valid first maximum"); Equal(repaired.MagnumToDoubleMaxMs, 210, "normalization preserves valid second maximum"); Equal(repaired.DoubleToReleaseMaxMs, long.MaxValue, "normalization independently repairs an invalid third maximum");
        }, ref passed, failures);
        // A missing maximum becomes long.MaxValue. A bad value, whether unparseable, negative,
        // below its minimum (29 under 30) or beyond the range of a long, sets only that maximum to
        // long.MaxValue. A second maximum of 179, below the default minimum of 180, is dropped the
        // same way.
        Check("missing and malformed maximum XML falls back without discarding valid neighbors", delegate() {
            TrainingOptions oldDefaults = TrainingOptions.Read(Element("<training chargeToMagnumMinMs='30' />"));
            Equal(oldDefaults.ChargeToMagnumMaxMs, long.MaxValue, "legacy first maximum is unlimited"); Equal(oldDefaults.MagnumToDoubleMaxMs, long.MaxValue, "legacy second maximum is unlimited"); Equal(oldDefaults.DoubleToReleaseMaxMs, long.MaxValue, "legacy third maximum is unlimited");
            foreach (string badMaximum in new string[] { "bad", "-1", "29", "9223372036854775808" }) {
                TrainingOptions loaded = TrainingOptions.Read(Element("<training targetCycleMs='600' chargeToMagnumMinMs='30' chargeToMagnumMaxMs='" + badMaximum + "' magnumToDoubleMinMs='30' magnumToDoubleMaxMs='150' doubleToReleaseMinMs='30' doubleToReleaseMaxMs='160' />"));
                Equal(loaded.ChargeToMagnumMinMs, 30, "invalid first maximum preserves its minimum"); Equal(loaded.ChargeToMagnumMaxMs, long.MaxValue, "invalid first maximum independently becomes unlimited"); Equal(loaded.MagnumToDoubleMaxMs, 150, "valid second maximum survives malformed first maximum"); Equal(loaded.DoubleToReleaseMaxMs, 160, "valid third maximum survives malformed first maximum"); Equal(loaded.TargetCycleMs, 600, "valid total goal survives malformed maximum");
            }
            TrainingOptions lateLower = TrainingOptions.Read(Element("<training chargeToMagnumMaxMs='150' magnumToDoubleMaxMs='179' doubleToReleaseMaxMs='bad' />"));
            Equal(lateLower.ChargeToMagnumMaxMs, 150, "valid first maximum remains finite"); Equal(lateLower.MagnumToDoubleMaxMs, long.MaxValue, "second maximum below its default minimum becomes unlimited"); Equal(lateLower.DoubleToReleaseMaxMs, long.MaxValue, "malformed third maximum becomes unlimited");
        }, ref passed, failures);
        // Guide beats follow the minima, not the maxima: Magnum at 1000+30=1030 and Double at
        // 1030+80=1110. The finite maxima add no cues.
        Check("sound reference beats remain anchored to minimums when finite maxima are configured", delegate() {
            using (GuideSession session = new GuideSession(1000)) {
                session.Options.ChargeToMagnumMinMs = 30; session.Options.ChargeToMagnumMaxMs = 150;
                session.Options.MagnumToDoubleMinMs = 80; session.Options.MagnumToDoubleMaxMs = 300;
                session.Options.GuideMagnumSoundEnabled = true; session.Options.GuideDoubleFangSoundEnabled = true;
                session.Observe(GuideProgress(1, 1000)); Equal(session.Guide.PendingDueAt, 1030, "Magnum cue uses the lower boundary");
                session.Now = 1030; session.Guide.CheckDue(); Equal(session.Guide.PendingDueAt, 1110, "Double cue adds both lower boundaries");
                session.Now = 1110; session.Guide.CheckDue();
                Require(session.Played.Count == 2 && session.Played[0] == GuideCueTarget.Magnum && session.Played[1] == GuideCueTarget.DoubleFang, "finite upper bounds do not postpone or add sound cues");
            }
        }, ref passed, failures);
    }

    /// <summary>
    /// The guide scheduling checks use GuideSession's hand-set Now, calling CheckDue to run the
    /// guide at a chosen time.
    /// </summary>
    private static void CheckGuideScheduling(ref int passed, List<string> failures) {
        // Each of the 15 non-empty combinations of the four cue bits must produce a distinct WAV
        // byte array with the canonical 44-byte header: RIFF at 0 with size length-8 at 4, WAVE at
        // 8, format code 1 (PCM) at 20, 16 bits per sample at 34, and data at 36 with size
        // length-44 at 40. The largest sample magnitude must be above 0 and below short.MaxValue,
        // and SoundPlayer.Load must accept the stream without playing it. Target 0 and the unknown
        // bit 16 must throw.
        Check("all embedded cue waves load as distinct PCM audio without playback", delegate() {
            HashSet<string> distinctWaves = new HashSet<string>();
            for (int mask = 1; mask < 16; mask++) {
                GuideCueTarget target = (GuideCueTarget)mask;
                byte[] wave = GuideTonePlayer.CreateWave(target);
                Require(wave.Length > 44 && distinctWaves.Add(Convert.ToBase64String(wave)), "each selected key combination must have distinct nonempty wave data");
                Require(Encoding.ASCII.GetString(wave, 0, 4) == "RIFF" && Encoding.ASCII.GetString(wave, 8, 4) == "WAVE" && Encoding.ASCII.GetString(wave, 36, 4) == "data", "every mixed cue has a valid WAV container");
                Equal(BitConverter.ToInt32(wave, 4), wave.Length - 8, "RIFF length matches the generated data");
                Equal(BitConverter.ToInt32(wave, 40), wave.Length - 44, "PCM length matches the generated data");
                Equal(BitConverter.ToInt16(wave, 20), 1, "cue format is PCM"); Equal(BitConverter.ToInt16(wave, 34), 16, "cue samples are 16 bit");
                int peak = 0;
                for (int offset = 44; offset < wave.Length; offset += 2) peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(wave, offset)));
                Require(peak > 0 && peak < short.MaxValue, "mixed cues must contain audible samples without clipping");
                using (System.IO.MemoryStream stream = new System.IO.MemoryStream(wave, false))
                using (System.Media.SoundPlayer player = new System.Media.SoundPlayer(stream)) {
                    player.Load();
                    Require(player.IsLoadCompleted, "the embedded PCM wave must load before scheduling playback");
                }
            }
            OutOfRange(delegate() { GuideTonePlayer.CreateWave((GuideCueTarget)0); }, "an empty mixed cue");
            OutOfRange(delegate() { GuideTonePlayer.CreateWave((GuideCueTarget)16); }, "an unknown mixed cue bit");
        }, ref passed, failures);
        // Deadlines are fixed when the charge starts: Magnum at 1000+90=1090, Double at
        // 1090+220=1310 and the jump target at 1000+500=1500. Raising the minima to 500 or
        // pressing early does not move them. Each cue plays once, and after the third no deadline
        // is left.
        Check("each key cue uses configured phase offsets and snapshots them at charge start", delegate() {
            using (GuideSession session = new GuideSession(1000)) {
                session.Options.GuideMagnumSoundEnabled = true; session.Options.GuideDoubleFangSoundEnabled = true;
                session.Options.ChargeToMagnumMinMs = 90; session.Options.MagnumToDoubleMinMs = 220;
                CycleProgress progress = GuideProgress(1, 1000); session.Observe(progress);
                Equal(session.Guide.PendingDueAt, 1090, "first phase uses the configured charge-to-Magnum minimum");
                session.Now = 1089; session.Guide.CheckDue(); Require(session.Played.Count == 0, "Magnum is silent before its deadline");
                progress.MagnumAt = 1089; session.Options.ChargeToMagnumMinMs = 500; session.Options.MagnumToDoubleMinMs = 500; session.Observe(progress);
                Equal(session.Guide.PendingDueAt, 1090, "actual input and edited options do not move a scheduled cue");
                session.Now = 1090; session.Guide.CheckDue();
                Require(session.Played.Count == 1 && session.Played[0] == GuideCueTarget.Magnum, "Magnum cue plays exactly once");
                Equal(session.Guide.PendingDueAt, 1310, "Double uses charge start plus both configured minimums");
                progress.DoubleAt = 1200; session.Now = 1200; session.Observe(progress);
                session.Now = 1310; session.Guide.CheckDue();
                Require(session.Played.Count == 2 && session.Played[1] == GuideCueTarget.DoubleFang, "early Double input does not move its cue");
                Equal(session.Guide.PendingDueAt, 1500, "the final cue remains charge start plus target");
                session.Now = 1500; session.Guide.CheckDue(); session.Observe(progress); session.Guide.CheckDue();
                Require(session.Played.Count == 3 && session.Played[2] == GuideCueTarget.Jump && !session.Guide.PendingDueAt.HasValue, "one attempt consumes all selected cues without rearming");
            }
        }, ref passed, failures);
        // The mask bits are 1 Magnum, 2 Double, 4 Ducking release, 8 Sway release and 16 jump.
        // With the default minima, the attack cues fall at 1080 and 1260 and the final cue at
        // 1500. Only the release bit that matches the charge skill counts, and when both that bit
        // and jump are set, they share a single ChargeReleaseAndJump cue.
        Check("all per-key toggle combinations remain independent for Ducking and Sway", delegate() {
            Skill[] measuredSkills = new Skill[] { Skill.Ducking, Skill.Sway };
            foreach (Skill skill in measuredSkills)
            for (int mask = 0; mask < 32; mask++) {
                using (GuideSession session = new GuideSession(1000)) {
                    session.Options.GuideMagnumSoundEnabled = (mask & 1) != 0; session.Options.GuideDoubleFangSoundEnabled = (mask & 2) != 0;
                    session.Options.GuideDuckingSoundEnabled = (mask & 4) != 0; session.Options.GuideSwaySoundEnabled = (mask & 8) != 0; session.Options.GuideJumpSoundEnabled = (mask & 16) != 0;
                    CycleProgress progress = GuideProgress(1, 1000); progress.ChargeSkill = skill; session.Observe(progress);
                    List<GuideCueTarget> expected = new List<GuideCueTarget>();
                    if ((mask & 1) != 0) expected.Add(GuideCueTarget.Magnum);
                    if ((mask & 2) != 0) expected.Add(GuideCueTarget.DoubleFang);
                    bool chargeSelected = (mask & (skill == Skill.Ducking ? 4 : 8)) != 0, jumpSelected = (mask & 16) != 0;
                    if (chargeSelected || jumpSelected) expected.Add(chargeSelected && jumpSelected ? GuideCueTarget.ChargeReleaseAndJump : chargeSelected ? GuideCueTarget.ChargeRelease : GuideCueTarget.Jump);
                    foreach (long time in new long[] { 1080, 1260, 1500 }) { session.Now = time; session.Guide.CheckDue(); }
                    Require(session.Played.Count == expected.Count, "toggle mask " + mask + " count for " + skill);
                    for (int i = 0; i < expected.Count; i++) Require(session.Played[i] == expected[i], "toggle mask " + mask + " cue order for " + skill);
                    Require(!session.Guide.PendingDueAt.HasValue, "all selected deadlines are consumed");
                }
            }
        }, ref passed, failures);
        // Zero minima put both attack cues at the charge time of 1000. They play once as the
        // combined Magnum|DoubleFang value, and no deadline is left afterwards.
        Check("simultaneous configured phase cues mix into one playback", delegate() {
            using (GuideSession session = new GuideSession(1000)) {
                session.Options.GuideMagnumSoundEnabled = true; session.Options.GuideDoubleFangSoundEnabled = true; session.Options.GuideJumpSoundEnabled = false;
                session.Options.ChargeToMagnumMinMs = 0; session.Options.MagnumToDoubleMinMs = 0;
                session.Observe(GuideProgress(1, 1000)); Equal(session.Guide.PendingDueAt, 1000, "zero phase minimums schedule immediately");
                session.Guide.CheckDue();
                Require(session.Played.Count == 1 && session.Played[0] == (GuideCueTarget.Magnum | GuideCueTarget.DoubleFang), "equal deadlines are mixed once instead of replacing or replaying each other");
                session.Guide.CheckDue(); Require(session.Played.Count == 1 && !session.Guide.PendingDueAt.HasValue, "mixed playback is consumed once");
            }
        }, ref passed, failures);
        // The charge is first seen at 1100, after its Magnum deadline of 1080, so that cue is
        // skipped. Double at 1260 and the jump at 1500 still play.
        Check("late initial observation skips earlier phase cues and retains future cues", delegate() {
            using (GuideSession session = new GuideSession(1100)) {
                session.Options.GuideMagnumSoundEnabled = true; session.Options.GuideDoubleFangSoundEnabled = true;
                session.Observe(GuideProgress(1, 1000));
                Equal(session.Guide.PendingDueAt, 1260, "the stale initial Magnum deadline is omitted");
                session.Guide.CheckDue(); Require(session.Played.Count == 0, "a queued old charge does not play an already missed phase");
                session.Now = 1260; session.Guide.CheckDue(); session.Now = 1500; session.Guide.CheckDue();
                Require(session.Played.Count == 2 && session.Played[0] == GuideCueTarget.DoubleFang && session.Played[1] == GuideCueTarget.Jump, "later phases remain useful after stale earlier phases are omitted");
            }
        }, ref passed, failures);
        // With Magnum due at 1080 and Double at 1120, a callback at 1130 finds both due but plays
        // only Double, the newer one, and drops Magnum.
        Check("a delayed callback plays only the newest due phase without an audio burst", delegate() {
            using (GuideSession session = new GuideSession(1000)) {
                session.Options.GuideMagnumSoundEnabled = true; session.Options.GuideDoubleFangSoundEnabled = true;
                session.Options.MagnumToDoubleMinMs = 40; session.Observe(GuideProgress(1, 1000));
                session.Now = 1130; session.Guide.CheckDue();
                Require(session.Played.Count == 1 && session.Played[0] == GuideCueTarget.DoubleFang, "several due phases must not sound back-to-back after a delayed callback");
                Equal(session.Guide.PendingDueAt, 1500, "the final future phase remains scheduled");
                session.Now = 1500; session.Guide.CheckDue();
                Require(session.Played.Count == 2 && session.Played[1] == GuideCueTarget.Jump, "later playback continues normally");
            }
        }, ref passed, failures);
        // At 1181 the Magnum cue is 101 ms late, past the 100 ms allowance, so it is dropped,
        // while Double at 1260 stays scheduled.
        Check("a stale callback discards only the expired phase and continues later phases", delegate() {
            using (GuideSession session = new GuideSession(1000)) {
                session.Options.GuideMagnumSoundEnabled = true; session.Options.GuideDoubleFangSoundEnabled = true;
                session.Observe(GuideProgress(1, 1000)); session.Now = 1181; session.Guide.CheckDue();
                Require(session.Played.Count == 0, "a phase delayed by 101 ms is discarded");
                Equal(session.Guide.PendingDueAt, 1260, "a stale phase cannot cancel the following Double cue");
                session.Now = 1260; session.Guide.CheckDue();
                Require(session.Played.Count == 1 && session.Played[0] == GuideCueTarget.DoubleFang, "the next phase still plays");
            }
        }, ref passed, failures);
        // Each way of stopping at 1040 (Cancel, Observe with measuring false, Observe(null),
        // master switch off, or CheckDue with the playback gate closed) must clear every deadline.
        // No cue may play at 1080, 1260 or 1500, even after the gate reopens.
        Check("all queued phase cues are cancelled by reset pause abort master-off and playback gating", delegate() {
            string[] cancellations = new string[] { "reset", "pause", "abort", "master-off", "playback-gate" };
            for (int i = 0; i < cancellations.Length; i++) {
                string cancellation = cancellations[i];
                using (GuideSession session = new GuideSession(1000)) {
                    session.Options.GuideMagnumSoundEnabled = true; session.Options.GuideDoubleFangSoundEnabled = true;
                    CycleProgress progress = GuideProgress(1, 1000); session.Observe(progress); session.Now = 1040;
                    if (cancellation == "reset") session.Guide.Cancel();
                    else if (cancellation == "pause") session.Guide.Observe(progress, session.Options, false);
                    else if (cancellation == "abort") session.Observe(null);
                    else if (cancellation == "master-off") { session.Options.GuideSoundEnabled = false; session.Observe(progress); }
                    else { session.CanPlay = false; session.Guide.CheckDue(); session.CanPlay = true; }
                    foreach (long checkAt in new long[] { 1080, 1260, 1500 }) { session.Now = checkAt; session.Guide.CheckDue(); }
                    Require(session.Played.Count == 0 && !session.Guide.PendingDueAt.HasValue, cancellation + " removes every queued cue, including future phase callbacks");
                }
            }
        }, ref passed, failures);
        // A start at 10 puts Magnum at 20. Adding long.MaxValue for Double would overflow, so that
        // deadline must stop at long.MaxValue; it must not fire at long.MaxValue-1 and must fire
        // at long.MaxValue.
        Check("phase deadline sums saturate without wrapping and keep their cue identity", delegate() {
            using (GuideSession session = new GuideSession(10)) {
                session.Options.GuideMagnumSoundEnabled = true; session.Options.GuideDoubleFangSoundEnabled = true; session.Options.GuideJumpSoundEnabled = false;
                session.Options.ChargeToMagnumMinMs = 10; session.Options.MagnumToDoubleMinMs = long.MaxValue;
                session.Observe(GuideProgress(1, 10)); Equal(session.Guide.PendingDueAt, 20, "first phase before saturated sum");
                session.Now = 20; session.Guide.CheckDue();
                Require(session.Played.Count == 1 && session.Played[0] == GuideCueTarget.Magnum, "finite first phase plays normally");
                Equal(session.Guide.PendingDueAt, long.MaxValue, "second phase saturates its cumulative sum");
                session.Now = 9223372036854775806; session.Guide.CheckDue(); Require(session.Played.Count == 1, "saturated second phase cannot wrap into the past");
                session.Now = long.MaxValue; session.Guide.CheckDue();
                Require(session.Played.Count == 2 && session.Played[1] == GuideCueTarget.DoubleFang, "saturated second phase remains playable");
            }
        }, ref passed, failures);
        // The true fifth constructor argument, where GuideSession passes false, makes the guide
        // fire deadlines by itself. The clock reads 960, so the charge at 460 with target 500 is
        // due at once, and the jump cue must arrive within three seconds without any call to
        // CheckDue. A long.MaxValue target must be accepted as a deadline and then cancelled.
        Check("the automatic timer delivers a due cue without a UI tick", delegate() {
            using (ManualResetEvent signalled = new ManualResetEvent(false))
            using (TimingGuide guide = new TimingGuide(() => 960, delegate(GuideCueTarget target) { if (target == GuideCueTarget.Jump) signalled.Set(); }, delegate() { }, delegate() { }, true, () => true)) {
                guide.Observe(GuideProgress(1, 460), new TrainingOptions { TargetCycleMs = 500, GuideSoundEnabled = true, GuideMagnumSoundEnabled = false, GuideDoubleFangSoundEnabled = false }, true);
                Require(signalled.WaitOne(3000), "the worker timer must deliver the scheduled cue independently of UI updates");
                Require(!guide.PendingDueAt.HasValue, "the automatic timer consumes its one-shot cue");
            }
            using (TimingGuide guide = new TimingGuide(() => 460, delegate(GuideCueTarget target) { }, delegate() { }, delegate() { }, true, () => true)) {
                guide.Observe(GuideProgress(1, 460), new TrainingOptions { TargetCycleMs = long.MaxValue, GuideSoundEnabled = true, GuideMagnumSoundEnabled = false, GuideDoubleFangSoundEnabled = false }, true);
                Equal(guide.PendingDueAt, long.MaxValue, "the real timer accepts a bounded wait for a maximum target");
                guide.Cancel();
            }
        }, ref passed, failures);
        // Although the session is created at 493, the guide uses the charge's own timestamp:
        // 460+500=960, not 993. Nothing plays at 959, and the jump cue plays at 960.
        Check("guide uses the charge input timestamp rather than queue processing time", delegate() {
            using (GuideSession session = new GuideSession(493)) {
                session.Observe(GuideProgress(1, 460));
                Equal(session.Guide.PendingDueAt, 960, "460 ms charge plus 500 ms target");
                session.Now = 959; session.Guide.CheckDue(); Require(session.Played.Count == 0, "no sound before the exact target");
                session.Now = 960; session.Guide.CheckDue();
                Require(session.Played.Count == 1 && session.Played[0] == GuideCueTarget.Jump, "the exact target plays the selected jump cue");
                Require(!session.Guide.PendingDueAt.HasValue, "played cue is consumed");
            }
        }, ref passed, failures);
        // With only the Sway release sound on, a Sway charge at 460 plays ChargeRelease at 960.
        Check("charge-release guide uses the same target formula and the selected cue", delegate() {
            using (GuideSession session = new GuideSession(460)) {
                session.Options.GuideSwaySoundEnabled = true; session.Options.GuideJumpSoundEnabled = false;
                CycleProgress progress = GuideProgress(1, 460); progress.ChargeSkill = Skill.Sway;
                session.Observe(progress); Equal(session.Guide.PendingDueAt, 960, "release cue uses charge plus target");
                session.Now = 960; session.Guide.CheckDue();
                Require(session.Played.Count == 1 && session.Played[0] == GuideCueTarget.ChargeRelease, "the release cue works for Sway as well as Ducking");
            }
        }, ref passed, failures);
        // Further Observe calls for attempt 1 at 1250 and 1600, and repeated CheckDue calls at
        // 1500, neither move nor re-arm the deadline, so only one cue plays.
        Check("repeated observations do not move the deadline or replay a consumed cue", delegate() {
            using (GuideSession session = new GuideSession(1000)) {
                CycleProgress progress = GuideProgress(1, 1000); session.Observe(progress);
                session.Now = 1250; session.Observe(progress); Equal(session.Guide.PendingDueAt, 1500, "repeated input retains the original deadline");
                session.Now = 1500; session.Guide.CheckDue(); session.Guide.CheckDue(); session.Observe(progress); session.Guide.CheckDue();
                session.Now = 1600; session.Observe(progress); session.Guide.CheckDue();
                Require(session.Played.Count == 1 && !session.Guide.PendingDueAt.HasValue, "one attempt emits at most one guide cue");
            }
        }, ref passed, failures);
        // Tolerance does not affect the deadline. Target and cue choice are captured at the first
        // Observe, so changing the target to 900 and switching the cue later still leaves 1500 and
        // the jump cue.
        Check("pending guide snapshots the target and cue without using goal tolerance", delegate() {
            using (GuideSession session = new GuideSession(1000)) {
                CycleProgress progress = GuideProgress(1, 1000); session.Options.ToleranceMs = long.MaxValue; session.Observe(progress);
                session.Options.TargetCycleMs = 900; session.Options.GuideDuckingSoundEnabled = true; session.Options.GuideJumpSoundEnabled = false; session.Now = 1200; session.Observe(progress);
                Equal(session.Guide.PendingDueAt, 1500, "pending target is a charge-start snapshot");
                session.Now = 1500; session.Guide.CheckDue();
                Require(session.Played.Count == 1 && session.Played[0] == GuideCueTarget.Jump, "pending cue retains its selected action");
            }
        }, ref passed, failures);
        // The engine's attempt completes at 1440, before the 1500 guide deadline. The deadline
        // holds and the cue plays, and the guide leaves the engine's 440 completion and its
        // validity unchanged.
        Check("an early release and completed jump retain the target guide", delegate() {
            using (GuideSession session = new GuideSession(1000)) {
                Session engine = new Session();
                engine.Engine.Feed(Skill.Ducking, true, 1000); session.Observe(engine.Engine.Progress);
                Finish(engine, Skill.Ducking, 1000, 80, 260, 410, 440);
                session.Now = 1440; session.Observe(engine.Engine.Progress);
                Equal(session.Guide.PendingDueAt, 1500, "early completion keeps the reference beat");
                session.Now = 1500; session.Guide.CheckDue();
                Require(session.Played.Count == 1, "the original target cue still plays");
                Require(engine.Jumps.Count == 1 && engine.Jumps[0].IsValid, "the guide cannot change engine completion or judgement");
                Equal(engine.Jumps[0].JumpCompletionMs, 440, "real jump time remains unchanged");
            }
        }, ref passed, failures);
        // A new AttemptId replaces the pending deadline: the old 1500 is dropped, and the new one
        // is 1470+500=1970, with the cue chosen at that time, ChargeRelease.
        Check("a new charge replaces the previous pending guide without stale playback", delegate() {
            using (GuideSession session = new GuideSession(1000)) {
                session.Observe(GuideProgress(1, 1000)); session.Now = 1470; session.Options.GuideDuckingSoundEnabled = true; session.Options.GuideJumpSoundEnabled = false; session.Observe(GuideProgress(2, 1470));
                Equal(session.Guide.PendingDueAt, 1970, "new attempt deadline");
                session.Now = 1500; session.Guide.CheckDue(); Require(session.Played.Count == 0, "the previous deadline cannot play");
                session.Now = 1970; session.Guide.CheckDue();
                Require(session.Played.Count == 1 && session.Played[0] == GuideCueTarget.ChargeRelease, "only the new attempt and its cue play");
            }
        }, ref passed, failures);
        // Cancel clears the deadline and calls the stop callback. A later attempt at 1600 then
        // schedules 2100 and plays.
        Check("guide cancellation clears pending callbacks and permits a later attempt", delegate() {
            using (GuideSession session = new GuideSession(1000)) {
                session.Observe(GuideProgress(1, 1000));
                int stopsBeforeCancel = session.Stops; session.Guide.Cancel();
                Require(!session.Guide.PendingDueAt.HasValue && session.Stops > stopsBeforeCancel, "cancel clears the deadline and stops the sound output");
                session.Now = 1500; session.Guide.CheckDue(); Require(session.Played.Count == 0, "cancelled deadline stays silent");
                session.Now = 1600; session.Observe(GuideProgress(2, 1600));
                session.Now = 2100; session.Guide.CheckDue(); Require(session.Played.Count == 1, "a later measurement can schedule again");
            }
        }, ref passed, failures);
        // The Double press at 1080 aborts the engine attempt, so Progress becomes null, and
        // passing that null cancels the guide's deadline.
        Check("an aborted engine attempt cancels its guide", delegate() {
            using (GuideSession session = new GuideSession(1000)) {
                Session engine = new Session();
                engine.Engine.Feed(Skill.Ducking, true, 1000); session.Observe(engine.Engine.Progress);
                engine.Engine.Feed(Skill.DoubleFang, true, 1080); session.Now = 1080; session.Observe(engine.Engine.Progress);
                Require(engine.Engine.Progress == null && !session.Guide.PendingDueAt.HasValue, "wrong-order abort clears the pending target");
                session.Now = 1500; session.Guide.CheckDue(); Require(session.Played.Count == 0, "an aborted attempt has no stale cue");
            }
        }, ref passed, failures);
        // Turning the master switch off and observing again clears the deadline. Observe with
        // measuring false does the same for a later attempt.
        Check("disabled or paused measurements cannot retain a pending cue", delegate() {
            using (GuideSession session = new GuideSession(1000)) {
                CycleProgress progress = GuideProgress(1, 1000); session.Observe(progress);
                session.Options.GuideSoundEnabled = false; session.Observe(progress);
                long? afterDisable = session.Guide.PendingDueAt;
                Require(!afterDisable.HasValue, "turning off the guide cancels the deadline");
                session.Now = 1500; session.Guide.CheckDue(); session.Options.GuideSoundEnabled = true;
                session.Now = 2000; progress = GuideProgress(2, 2000); session.Observe(progress); session.Guide.Observe(progress, session.Options, false);
                Require(!session.Guide.PendingDueAt.HasValue, "measurement pause cancels the deadline");
                session.Now = 2500; session.Guide.CheckDue(); Require(session.Played.Count == 0, "off and paused states remain silent");
            }
        }, ref passed, failures);
        // With the gate closed, Observe schedules nothing. A deadline set while the gate was open
        // is cleared by CheckDue with the gate closed, and reopening the gate does not bring it
        // back.
        Check("the playback gate prevents scheduling and cancels an already pending cue", delegate() {
            using (GuideSession session = new GuideSession(1000)) {
                session.CanPlay = false; session.Observe(GuideProgress(1, 1000));
                long? blocked = session.Guide.PendingDueAt;
                Require(!blocked.HasValue, "a pending system pause blocks scheduling");
                session.CanPlay = true; session.Now = 2000; session.Observe(GuideProgress(2, 2000)); session.CanPlay = false; session.Now = 2500; session.Guide.CheckDue();
                Require(session.Played.Count == 0 && !session.Guide.PendingDueAt.HasValue, "a system pause before playback cancels the cue");
                session.CanPlay = true; session.Guide.CheckDue(); Require(session.Played.Count == 0, "returning from pause cannot revive the old deadline");
            }
        }, ref passed, failures);
        // Created at 1501, the guide finds the charge at 1000 already past its 1500 deadline and
        // drops it. A charge at 2000 first seen at 2500, exactly at its deadline, plays once.
        Check("stale queued charges are skipped but scheduling at the exact deadline is allowed", delegate() {
            using (GuideSession session = new GuideSession(1501)) {
                session.Observe(GuideProgress(1, 1000)); session.Guide.CheckDue();
                Require(session.Played.Count == 0 && !session.Guide.PendingDueAt.HasValue, "a charge first observed after its target cannot play late");
                session.Now = 2500; session.Observe(GuideProgress(2, 2000)); session.Guide.CheckDue();
                Require(session.Played.Count == 1, "an exactly due newly observed charge plays once");
            }
        }, ref passed, failures);
        // Playing at 1600 is 100 ms late and still allowed. The second attempt, checked at 2601,
        // is 101 ms late, so its cue is dropped and cleared.
        Check("timer lateness accepts 100 ms and discards older cues", delegate() {
            using (GuideSession session = new GuideSession(1000)) {
                session.Observe(GuideProgress(1, 1000)); session.Now = 1600; session.Guide.CheckDue(); Require(session.Played.Count == 1, "100 ms lateness remains inside the playback allowance");
                session.Now = 2000; session.Observe(GuideProgress(2, 2000)); session.Now = 2601; session.Guide.CheckDue();
                Require(session.Played.Count == 1 && !session.Guide.PendingDueAt.HasValue, "101 ms lateness discards the old cue rather than playing a burst");
            }
        }, ref passed, failures);
        // 460+long.MaxValue would overflow, so the deadline stops at long.MaxValue; it does not
        // fire one tick before and fires exactly at that value.
        Check("large guide targets saturate without overflowing into immediate playback", delegate() {
            using (GuideSession session = new GuideSession(460)) {
                session.Options.TargetCycleMs = long.MaxValue; session.Observe(GuideProgress(1, 460));
                Equal(session.Guide.PendingDueAt, long.MaxValue, "saturated deadline");
                session.Now = 9223372036854775806; session.Guide.CheckDue(); Require(session.Played.Count == 0, "large deadlines do not wrap into the past");
                session.Now = long.MaxValue; session.Guide.CheckDue(); Require(session.Played.Count == 1, "the saturated exact deadline is usable");
            }
        }, ref passed, failures);
        // A second Dispose must not dispose the sound output again. After disposal, neither the
        // old deadline nor a new attempt may schedule or play anything.
        Check("guide disposal is idempotent and cannot be rearmed by later input", delegate() {
            using (GuideSession session = new GuideSession(1000)) {
                session.Observe(GuideProgress(1, 1000)); int stopsBeforeDispose = session.Stops;
                session.Guide.Dispose(); session.Guide.Dispose(); Require(session.Stops > stopsBeforeDispose && session.SoundDisposals == 1, "disposal stops sound and disposes output exactly once");
                session.Now = 1500; session.Guide.CheckDue(); session.Observe(GuideProgress(2, 1500)); session.Now = 2000; session.Guide.CheckDue();
                Require(session.Played.Count == 0 && !session.Guide.PendingDueAt.HasValue, "disposal invalidates both old and new deadlines");
            }
        }, ref passed, failures);
        // When playback throws, CheckDue must catch the exception, set LastError and clear the
        // deadline. Observing the same attempt again with playback working must not play it.
        Check("audio playback errors are contained and never replay the failed attempt", delegate() {
            using (GuideSession session = new GuideSession(1000)) {
                CycleProgress progress = GuideProgress(1, 1000); session.FailPlayback = true; session.Observe(progress); session.Now = 1500; session.Guide.CheckDue();
                Require(!String.IsNullOrEmpty(session.Guide.LastError) && !session.Guide.PendingDueAt.HasValue, "playback failure is reported without escaping or retaining a deadline");
                session.FailPlayback = false; session.Observe(progress); session.Guide.CheckDue();
                Require(session.Played.Count == 0, "failed playback consumes the attempt once");
            }
        }, ref passed, failures);
    }
    /// <summary>
    /// Minimal progress for the guide checks: only the attempt identity, the start time and a
    /// Ducking charge are set.
    /// </summary>
    private static CycleProgress GuideProgress(long attemptId, long startedAt) {
        return new CycleProgress { AttemptId = attemptId, StartTime = startedAt, ChargeSkill = Skill.Ducking };
    }

    /// <summary>
    /// The guide settings checks cover defaults, per-key toggles, migration of the old single
    /// guideSoundTarget, and XML fallback.
    /// </summary>
    private static void CheckGuideSettings(ref int passed, List<string> failures) {
        // Defaults from a new object, from null XML, from an empty element and from an old element
        // with only goal attributes: master switch off, GuideSoundTarget Jump, the Magnum, Double
        // and jump sounds on, both charge-release sounds off, and the options valid.
        Check("missing and legacy XML keep the guide disabled with the jump default", delegate() {
            TrainingOptions[] sources = new TrainingOptions[] {
                new TrainingOptions(), TrainingOptions.Read(null), TrainingOptions.Read(Element("<training />")),
                TrainingOptions.Read(Element("<training targetCycleMs='600' toleranceMs='90' />"))
            };
            foreach (TrainingOptions source in sources) {
                Require(!source.GuideSoundEnabled && source.GuideSoundTarget == GuideCueTarget.Jump, "old settings must not introduce unexpected audio");
                Require(source.GuideMagnumSoundEnabled && source.GuideDoubleFangSoundEnabled && !source.GuideDuckingSoundEnabled && !source.GuideSwaySoundEnabled && source.GuideJumpSoundEnabled, "the first two phase cues and jump are selected behind the disabled master switch");
                string error; Require(source.IsValid(out error), "legacy guide defaults remain valid");
            }
        }, ref passed, failures);
        // For each of the 32 per-key combinations, Clone must give a separate copy and Write must
        // write all six attributes. Read must bring them back along with target and tolerance, and
        // NormalizedClone must keep them.
        Check("all per-key guide settings round trip and preserve independent clones", delegate() {
            for (int mask = 0; mask < 32; mask++) {
                TrainingOptions options = new TrainingOptions { TargetCycleMs = 600, ToleranceMs = 90, GuideSoundEnabled = true, GuideMagnumSoundEnabled = (mask & 1) != 0, GuideDoubleFangSoundEnabled = (mask & 2) != 0, GuideDuckingSoundEnabled = (mask & 4) != 0, GuideSwaySoundEnabled = (mask & 8) != 0, GuideJumpSoundEnabled = (mask & 16) != 0 };
                TrainingOptions clone = options.Clone();
                clone.GuideSoundEnabled = false; clone.GuideMagnumSoundEnabled = !clone.GuideMagnumSoundEnabled; clone.GuideDoubleFangSoundEnabled = !clone.GuideDoubleFangSoundEnabled; clone.GuideDuckingSoundEnabled = !clone.GuideDuckingSoundEnabled; clone.GuideSwaySoundEnabled = !clone.GuideSwaySoundEnabled; clone.GuideJumpSoundEnabled = !clone.GuideJumpSoundEnabled;
                Require(options.GuideSoundEnabled && options.GuideMagnumSoundEnabled == ((mask & 1) != 0) && options.GuideDoubleFangSoundEnabled == ((mask & 2) != 0) && options.GuideDuckingSoundEnabled == ((mask & 4) != 0) && options.GuideSwaySoundEnabled == ((mask & 8) != 0) && options.GuideJumpSoundEnabled == ((mask & 16) != 0), "clone edits preserve all original guide selections");
                StringBuilder xml = new StringBuilder();
                using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true })) options.Write(writer);
                TrainingOptions loaded = TrainingOptions.Read(Element(xml.ToString()));
                Require(loaded.GuideSoundEnabled && loaded.GuideMagnumSoundEnabled == options.GuideMagnumSoundEnabled && loaded.GuideDoubleFangSoundEnabled == options.GuideDoubleFangSoundEnabled && loaded.GuideDuckingSoundEnabled == options.GuideDuckingSoundEnabled && loaded.GuideSwaySoundEnabled == options.GuideSwaySoundEnabled && loaded.GuideJumpSoundEnabled == options.GuideJumpSoundEnabled, "every per-key selection survives XML round trip for mask " + mask);
                TrainingOptions normalized = options.NormalizedClone();
                Require(normalized.GuideMagnumSoundEnabled == options.GuideMagnumSoundEnabled && normalized.GuideDoubleFangSoundEnabled == options.GuideDoubleFangSoundEnabled && normalized.GuideDuckingSoundEnabled == options.GuideDuckingSoundEnabled && normalized.GuideSwaySoundEnabled == options.GuideSwaySoundEnabled && normalized.GuideJumpSoundEnabled == options.GuideJumpSoundEnabled, "normalization preserves all independent guide selections");
                Equal(loaded.TargetCycleMs, 600, "guide serialization preserves target"); Equal(loaded.ToleranceMs, 90, "guide serialization preserves tolerance");
                foreach (string attribute in new string[] { "guideSoundEnabled", "guideMagnumSoundEnabled", "guideDoubleFangSoundEnabled", "guideDuckingSoundEnabled", "guideSwaySoundEnabled", "guideJumpSoundEnabled" })
                    Require(xml.ToString().Contains(attribute), "guide preference " + attribute + " is written explicitly");
            }
        }, ref passed, failures);
        // The old target "Jump" or "0" keeps the jump sound and leaves both release sounds off;
        // "ChargeRelease" or "1" turns both release sounds on and the jump sound off. The attack
        // sounds keep their default of on, and explicit per-key attributes take precedence over
        // the old target.
        Check("legacy named and numeric guide targets migrate to independent release and jump preferences", delegate() {
            foreach (string legacyTarget in new string[] { "Jump", "0", "ChargeRelease", "1" }) {
                bool finalCue = legacyTarget == "ChargeRelease" || legacyTarget == "1";
                TrainingOptions migrated = TrainingOptions.Read(Element("<training guideSoundEnabled='true' guideSoundTarget='" + legacyTarget + "' />"));
                Require(migrated.GuideSoundEnabled && migrated.GuideDuckingSoundEnabled == finalCue && migrated.GuideSwaySoundEnabled == finalCue && migrated.GuideJumpSoundEnabled != finalCue, "legacy target " + legacyTarget + " preserves the former final cue");
                Require(migrated.GuideMagnumSoundEnabled && migrated.GuideDoubleFangSoundEnabled, "the new phase cues keep their selected defaults");
            }
            TrainingOptions explicitFlags = TrainingOptions.Read(Element("<training guideSoundTarget='ChargeRelease' guideMagnumSoundEnabled='false' guideDoubleFangSoundEnabled='false' guideDuckingSoundEnabled='false' guideSwaySoundEnabled='false' guideJumpSoundEnabled='true' />"));
            Require(!explicitFlags.GuideMagnumSoundEnabled && !explicitFlags.GuideDoubleFangSoundEnabled && !explicitFlags.GuideDuckingSoundEnabled && !explicitFlags.GuideSwaySoundEnabled && explicitFlags.GuideJumpSoundEnabled, "explicit per-key flags override the legacy target migration");
        }, ref passed, failures);
        // Each bad toggle falls back on its own: Magnum to its default of on, and Ducking and jump
        // to the values derived from the old ChargeRelease target (on and off). The valid false
        // values and the 600 target are kept.
        Check("malformed per-key guide preferences fall back independently", delegate() {
            TrainingOptions loaded = TrainingOptions.Read(Element("<training targetCycleMs='600' guideSoundEnabled='true' guideSoundTarget='ChargeRelease' guideMagnumSoundEnabled='bad' guideDoubleFangSoundEnabled='false' guideDuckingSoundEnabled='maybe' guideSwaySoundEnabled='false' guideJumpSoundEnabled='bad' />"));
            Require(loaded.GuideSoundEnabled && loaded.GuideMagnumSoundEnabled && !loaded.GuideDoubleFangSoundEnabled && loaded.GuideDuckingSoundEnabled && !loaded.GuideSwaySoundEnabled && !loaded.GuideJumpSoundEnabled, "one malformed toggle cannot discard valid neighboring preferences or legacy defaults");
            Equal(loaded.TargetCycleMs, 600, "valid goal survives malformed per-key guide preferences");
        }, ref passed, failures);
        // An invalid master value becomes off while the valid ChargeRelease target is kept. Each
        // invalid target (an unknown name, out-of-range numbers, an empty string) becomes Jump,
        // while the master switch and the tolerance are kept.
        Check("malformed guide XML falls back independently without discarding valid neighbors", delegate() {
            TrainingOptions invalidEnabled = TrainingOptions.Read(Element("<training guideSoundEnabled='maybe' guideSoundTarget='ChargeRelease' targetCycleMs='600' />"));
            Require(!invalidEnabled.GuideSoundEnabled && invalidEnabled.GuideSoundTarget == GuideCueTarget.ChargeRelease, "invalid enabled text preserves the valid release selection");
            Equal(invalidEnabled.TargetCycleMs, 600, "unrelated target survives malformed guide text");
            foreach (string invalidTarget in new string[] { "bad", "999", "-1", "" }) {
                TrainingOptions loaded = TrainingOptions.Read(Element("<training guideSoundEnabled='true' guideSoundTarget='" + invalidTarget + "' toleranceMs='90' />"));
                Require(loaded.GuideSoundEnabled && loaded.GuideSoundTarget == GuideCueTarget.Jump, "invalid target falls back without discarding enabled state");
                Equal(loaded.ToleranceMs, 90, "unrelated tolerance survives malformed guide target");
            }
        }, ref passed, failures);
        // The undefined target 999 is invalid, and Write must throw InvalidOperationException
        // before writing anything, leaving the buffer empty. NormalizedClone sets only that target
        // to Jump and keeps everything else.
        Check("invalid guide enums are rejected before writing and normalize independently", delegate() {
            TrainingOptions options = new TrainingOptions { TargetCycleMs = 600, GuideSoundEnabled = true, GuideSoundTarget = (GuideCueTarget)999 };
            string error; Require(!options.IsValid(out error), "unknown guide target is invalid even before serialization");
            StringBuilder xml = new StringBuilder(); bool rejected = false;
            using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true })) { try { options.Write(writer); } catch (InvalidOperationException) { rejected = true; } }
            Require(rejected && xml.Length == 0, "invalid guide settings must not produce partial XML");
            TrainingOptions normalized = options.NormalizedClone();
            Require(normalized.GuideSoundEnabled && normalized.GuideSoundTarget == GuideCueTarget.Jump, "normalization repairs only the invalid guide target");
            Equal(normalized.TargetCycleMs, 600, "normalization preserves valid timing configuration");
        }, ref passed, failures);
    }

    /// <summary>
    /// The settings and chart checks cover goal, tolerance, row order and tab order in
    /// TrainingOptions, and the helpers in ChartMath.
    /// </summary>
    private static void CheckSettingsAndCharts(ref int passed, List<string> failures) {
        // The defaults are goal 440, tolerance 50 and minima 80, 180 and 150. There are four rows,
        // with Ducking at index 2 standing for both charges and no Sway row, and four tabs with
        // Timeline first.
        Check("missing settings retain goal tolerance and four-row defaults", delegate() {
            TrainingOptions options = TrainingOptions.Read(null); TrainingOptions xmlFallback = TrainingOptions.Read(Element("<training />")); string error;
            Require(options.IsValid(out error) && xmlFallback.IsValid(out error), "default settings are valid");
            Equal(options.TargetCycleMs, 440, "default goal"); Equal(options.ToleranceMs, 50, "default goal tolerance");
            Equal(options.ChargeToMagnumMinMs, 80, "default first minimum");
            Equal(options.MagnumToDoubleMinMs, 180, "default second minimum");
            Equal(options.DoubleToReleaseMinMs, 150, "default third minimum");
            Require(options.SkillOrder.Count == 4 && options.SkillOrder[2] == Skill.Ducking && !options.SkillOrder.Contains(Skill.Sway), "merged charge-row default");
            Require(xmlFallback.TabOrder.Count == 4 && xmlFallback.TabOrder[0] == ChartTabKind.Timeline, "tab defaults");
        }, ref passed, failures);
        // The goal floor is 440 and the tolerance must be at least 0; both accept long.MaxValue.
        Check("settings validate goal floor and nonnegative tolerance without arbitrary upper limit", delegate() {
            TrainingOptions options = new TrainingOptions(); string error;
            options.TargetCycleMs = 439; Require(!options.IsValid(out error), "goal below floor rejected");
            options.TargetCycleMs = long.MaxValue; Require(options.IsValid(out error), "largest goal accepted");
            options.ToleranceMs = -1; Require(!options.IsValid(out error), "negative tolerance rejected");
            options.ToleranceMs = 0; Require(options.IsValid(out error), "zero tolerance accepted");
            options.ToleranceMs = long.MaxValue; Require(options.IsValid(out error), "largest tolerance accepted");
        }, ref passed, failures);
        // The retired minDSCancelTime and maxDSCancelTime attributes, even out of range, leave
        // target and tolerance intact, and they are not written back.
        Check("retired DS XML attributes are ignored without changing current settings", delegate() {
            TrainingOptions options = TrainingOptions.Read(Element("<training targetCycleMs='500' toleranceMs='75' minDSCancelTime='900' maxDSCancelTime='-1' />")); string error;
            Require(options.IsValid(out error), "retired bounds do not invalidate current options");
            Equal(options.TargetCycleMs, 500, "target survives retired attributes"); Equal(options.ToleranceMs, 75, "tolerance survives retired attributes");
            StringBuilder xml = new StringBuilder(); using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true })) options.Write(writer);
            Require(!xml.ToString().Contains("DSCancelTime"), "retired settings are no longer written");
        }, ref passed, failures);
        // Any order of the four default rows is valid. Duplicates, Sway in place of Ducking,
        // undefined values, only three rows or null are rejected.
        Check("skill display order must contain each of four canonical rows once", delegate() {
            TrainingOptions options = new TrainingOptions(); options.SkillOrder.Reverse(); string error;
            Require(options.IsValid(out error), "reordered complete rows accepted");
            options.SkillOrder[0] = options.SkillOrder[1]; Require(!options.IsValid(out error), "duplicate row rejected");
            options = new TrainingOptions(); options.SkillOrder[2] = Skill.Sway; Require(!options.IsValid(out error), "charge row uses the canonical Ducking representative");
            options.SkillOrder[2] = (Skill)999; Require(!options.IsValid(out error), "unknown row rejected");
            options.SkillOrder.RemoveAt(0); Require(!options.IsValid(out error), "missing row rejected");
            options.SkillOrder = null; Require(!options.IsValid(out error), "null rows rejected");
        }, ref passed, failures);
        // Any order of the four tabs is valid. Duplicates, undefined values, a missing tab or null
        // are rejected.
        Check("tab order must contain each known tab once", delegate() {
            TrainingOptions options = new TrainingOptions(); options.TabOrder.Reverse(); string error;
            Require(options.IsValid(out error), "reordered tabs accepted");
            options.TabOrder[0] = options.TabOrder[1]; Require(!options.IsValid(out error), "duplicate tabs rejected");
            options = new TrainingOptions(); options.TabOrder[0] = (ChartTabKind)999; Require(!options.IsValid(out error), "unknown tab rejected");
            options.TabOrder.RemoveAt(0); Require(!options.IsValid(out error), "missing tab rejected");
            options.TabOrder = null; Require(!options.IsValid(out error), "null tabs rejected");
        }, ref passed, failures);
        // Clone must copy the order lists too: reversing the copy's lists leaves the original
        // starting with Magnum and Timeline.
        Check("settings clones keep independent target tolerance and ordering", delegate() {
            TrainingOptions original = new TrainingOptions { TargetCycleMs = 500, ToleranceMs = 75, ChargeToMagnumMinMs = 90, MagnumToDoubleMinMs = 220, DoubleToReleaseMinMs = 160 };
            TrainingOptions clone = original.Clone(); clone.TargetCycleMs = 600; clone.ToleranceMs = 90;
            clone.ChargeToMagnumMinMs = 0; clone.MagnumToDoubleMinMs = 0; clone.DoubleToReleaseMinMs = 0;
            clone.SkillOrder.Reverse(); clone.TabOrder.Reverse();
            Equal(original.TargetCycleMs, 500, "original goal"); Equal(original.ToleranceMs, 75, "original tolerance");
            Equal(original.ChargeToMagnumMinMs, 90, "original first minimum"); Equal(original.MagnumToDoubleMinMs, 220, "original second minimum"); Equal(original.DoubleToReleaseMinMs, 160, "original third minimum");
            Require(original.SkillOrder[0] == Skill.Magnum && original.TabOrder[0] == ChartTabKind.Timeline, "editing a clone must not mutate original ordering");
        }, ref passed, failures);
        // Old five-row orders list Sway and Ducking separately. The first charge entry becomes the
        // Ducking row and the later one is dropped, so 'Sway,Jump,Magnum,Ducking,DoubleFang' reads
        // as Ducking, Jump, Magnum, DoubleFang and 'Magnum,Sway,DoubleFang,Ducking,Jump' reads as
        // Magnum, Ducking, DoubleFang, Jump.
        Check("legacy five-row settings merge at the first charge position", delegate() {
            TrainingOptions skillZero = TrainingOptions.Read(Element("<training skillOrder='Sway,Jump,Magnum,Ducking,DoubleFang' />"));
            Require(skillZero.SkillOrder.Count == 4 && skillZero.SkillOrder[0] == Skill.Ducking && skillZero.SkillOrder[1] == Skill.Jump && skillZero.SkillOrder[2] == Skill.Magnum && skillZero.SkillOrder[3] == Skill.DoubleFang, "legacy first-charge position");
            TrainingOptions skillOne = TrainingOptions.Read(Element("<training skillOrder='Magnum,Sway,DoubleFang,Ducking,Jump' />"));
            Require(skillOne.SkillOrder[0] == Skill.Magnum && skillOne.SkillOrder[1] == Skill.Ducking && skillOne.SkillOrder[2] == Skill.DoubleFang && skillOne.SkillOrder[3] == Skill.Jump, "non-charge order remains stable");
        }, ref passed, failures);
        // Each attribute falls back on its own. A target of 439 becomes 440 while tolerance 90 and
        // both orders are kept. A tolerance of -1 becomes 50, and the order listing Magnum twice
        // returns to the default (Magnum, then DoubleFang), while the valid tab order is kept.
        Check("invalid XML goal tolerance and orders fall back independently", delegate() {
            TrainingOptions fallback = TrainingOptions.Read(Element("<training targetCycleMs='439' toleranceMs='90' skillOrder='Jump,Sway,Ducking,DoubleFang,Magnum' tabOrder='History,Trend,Intervals,Timeline' />"));
            Equal(fallback.TargetCycleMs, 440, "invalid goal fallback"); Equal(fallback.ToleranceMs, 90, "valid tolerance survives"); Require(fallback.SkillOrder[0] == Skill.Jump && fallback.TabOrder[0] == ChartTabKind.History, "valid orders survive");
            TrainingOptions target = TrainingOptions.Read(Element("<training targetCycleMs='600' toleranceMs='-1' skillOrder='Magnum,Magnum,Ducking,Sway,Jump' tabOrder='History,Trend,Intervals,Timeline' />"));
            Equal(target.TargetCycleMs, 600, "valid goal survives"); Equal(target.ToleranceMs, 50, "negative tolerance fallback"); Require(target.SkillOrder[0] == Skill.Magnum && target.SkillOrder[1] == Skill.DoubleFang && target.TabOrder[0] == ChartTabKind.History, "malformed order restores only its own defaults");
        }, ref passed, failures);
        // A four-row order beginning with Jump is kept even though the retired attributes are
        // malformed and the target falls back to 440.
        Check("malformed retired settings do not interfere with independent XML fallback", delegate() {
            TrainingOptions options = TrainingOptions.Read(Element("<training targetCycleMs='439' toleranceMs='90' minDSCancelTime='bad' maxDSCancelTime='9223372036854775808' skillOrder='Jump,Ducking,DoubleFang,Magnum' />"));
            Equal(options.TargetCycleMs, 440, "invalid target still falls back"); Equal(options.ToleranceMs, 90, "valid tolerance survives"); Require(options.SkillOrder[0] == Skill.Jump && options.SkillOrder[3] == Skill.Magnum, "valid row order survives unknown attributes");
        }, ref passed, failures);
        // A target of long.MaxValue, tolerance 137, the three minima and both reversed orders must
        // come back unchanged after Write and Read, and no retired DS attribute may be written.
        Check("XML round trip preserves goal tolerance and ordering", delegate() {
            TrainingOptions original = new TrainingOptions { TargetCycleMs = long.MaxValue, ToleranceMs = 137, ChargeToMagnumMinMs = 90, MagnumToDoubleMinMs = 220, DoubleToReleaseMinMs = 160 };
            original.SkillOrder.Reverse(); original.TabOrder.Reverse(); StringBuilder xml = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true })) original.Write(writer);
            TrainingOptions loaded = TrainingOptions.Read(Element(xml.ToString()));
            Equal(loaded.TargetCycleMs, long.MaxValue, "target round trip"); Equal(loaded.ToleranceMs, 137, "tolerance round trip");
            Equal(loaded.ChargeToMagnumMinMs, 90, "first minimum round trip"); Equal(loaded.MagnumToDoubleMinMs, 220, "second minimum round trip"); Equal(loaded.DoubleToReleaseMinMs, 160, "third minimum round trip");
            Require(!xml.ToString().Contains("DSCancelTime"), "only current settings are persisted");
            for (int i = 0; i < original.SkillOrder.Count; i++) Require(loaded.SkillOrder[i] == original.SkillOrder[i], "row-order round trip");
            for (int i = 0; i < original.TabOrder.Count; i++) Require(loaded.TabOrder[i] == original.TabOrder[i], "tab-order round trip");
        }, ref passed, failures);
        // A target of 439 fails validation, so Write must throw InvalidOperationException before
        // writing anything, leaving the StringBuilder empty.
        Check("invalid settings are rejected before any XML is written", delegate() {
            TrainingOptions options = new TrainingOptions { TargetCycleMs = 439 };
            StringBuilder xml = new StringBuilder(); bool rejected = false;
            using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true })) { try { options.Write(writer); } catch (InvalidOperationException) { rejected = true; } }
            Require(rejected && xml.Length == 0, "invalid settings must not serialize partial XML");
        }, ref passed, failures);
        // TimelineMaximum must reach at least 900 when an input sits at offset 900. An input at
        // 100000 flagged with a time error is left out, which keeps the axis between 440 and 1000,
        // and a CycleMs of 900 counts as well.
        Check("timeline range includes real durations but ignores clock-error offsets", delegate() {
            CycleResult result = Completion(1, 0, 440, true);
            result.Inputs.Add(new SkillInput { Skill = Skill.Jump, IsDown = true, OffsetMs = 900 });
            Require(ChartMath.TimelineMaximum(result) >= 900d, "late actual input remains visible");
            result.Inputs[0].OffsetMs = 100000; result.Inputs[0].HasTimeError = true;
            double maximum = ChartMath.TimelineMaximum(result); Require(maximum >= 440 && maximum < 1000, "clock error must not stretch the axis");
            result.CycleMs = 900; Require(ChartMath.TimelineMaximum(result) >= 900d, "reference cadence remains in the timeline");
        }, ref passed, failures);
        // There are 201 records in descending order, and every third one is a partial result of
        // 150 ms. RecentRecords must keep the newest 200 (attempts 2 to 201) in ascending order,
        // keep the partial records without a completion time, and leave the source list untouched.
        Check("recent charts retain the latest 200 attempts without fabricating incomplete durations", delegate() {
            List<ChartRecord> source = new List<ChartRecord>();
            for (int attempt = 201; attempt >= 1; attempt--) {
                CycleResult result = attempt % 3 == 0 ? new CycleResult { AttemptId = attempt, ElapsedMs = 150 } : Completion(attempt, 0, 440 + attempt, true);
                source.Add(new ChartRecord { Attempt = attempt, Result = result });
            }
            List<ChartRecord> sorted = ChartMath.RecentRecords(source);
            Require(sorted.Count == 200 && sorted[0].Attempt == 2 && sorted[199].Attempt == 201, "latest attempts sorted by identity");
            foreach (ChartRecord record in sorted) if (record.Attempt % 3 == 0) Require(!record.Result.JumpCompletionMs.HasValue && record.Result.ElapsedMs == 150, "incomplete duration is not zero completion");
            Require(source.Count == 201 && source[0].Attempt == 201, "sorting does not mutate source history");
        }, ref passed, failures);
    }

    /// <summary>
    /// Creates a session, presses the charge at start, then runs the standard sequence at offsets
    /// from start.
    /// </summary>
    private static Session Attempt(Skill charge, long start, long magnum, long doubleFang, long release, long jump) {
        Session session = new Session(); session.Engine.Feed(charge, true, start);
        Finish(session, charge, start, magnum, doubleFang, release, jump); return session;
    }
    /// <summary>
    /// All four offsets are relative to start, not to each other. Magnum and Double are taps, the
    /// charge release is a single up, and the jump is a tap, so the jump's up follows its down at
    /// the same timestamp.
    /// </summary>
    private static void Finish(Session s, Skill charge, long start, long magnum, long doubleFang, long release, long jump) {
        Tap(s, Skill.Magnum, start + magnum); Tap(s, Skill.DoubleFang, start + doubleFang); s.Engine.Feed(charge, false, start + release); Tap(s, Skill.Jump, start + jump);
    }
    /// <summary>
    /// Feeds a down and then an up at one timestamp, a press lasting zero milliseconds.
    /// </summary>
    private static void Tap(Session s, Skill skill, long time) { s.Engine.Feed(skill, true, time); s.Engine.Feed(skill, false, time); }
    /// <summary>
    /// Both helpers demand exactly one entry, so any check that uses them fails when a result is
    /// extra or missing.
    /// </summary>
    private static CycleResult Jump(Session s) { Require(s.Jumps.Count == 1, "expected one completed jump, got " + s.Jumps.Count); return s.Jumps[0]; }
    private static CycleResult Reference(Session s) { Require(s.References.Count == 1, "expected one reference result, got " + s.References.Count); return s.References[0]; }
    /// <summary>
    /// Builds a result by hand for the goal, meter and chart checks. The DS fields are filled for
    /// legacy readers, and an invalid result gets one fixture error so that Invalid still finds an
    /// explanation.
    /// </summary>
    private static CycleResult Completion(long id, long start, long duration, bool valid) {
        return new CycleResult { AttemptId = id, StartedAt = start, JumpCompletionMs = duration, ElapsedMs = duration, JumpConditionsMet = valid, MinDSCancelTime = 30, MaxDSCancelTime = 50, Errors = valid ? new List<string>() : new List<string> { "검증용 조건 미충족" } };
    }
    /// <summary>
    /// Parses one XML fragment and returns its root element. Setting XmlResolver to null stops
    /// XmlDocument from fetching external entities or DTDs.
    /// </summary>
    private static System.Xml.XmlElement Element(string xml) { System.Xml.XmlDocument document = new System.Xml.XmlDocument(); document.XmlResolver = null; document.LoadXml(xml); return document.DocumentElement; }
    /// <summary>
    /// Any exception counts as a failure, not only the assertion helpers'
    /// InvalidOperationException.
    /// </summary>
    private static void Check(string name, Action test, ref int passed, List<string> failures) {
        try { test(); passed++; } catch (Exception ex) { failures.Add(name + ": " + ex.Message); }
    }
    /// <summary>
    /// Compares a recorded input's skill, direction, offset and time-error flag with the expected
    /// values.
    /// </summary>
    private static void Input(SkillInput input, Skill skill, bool down, long offset, bool timeError) {
        Require(input != null && input.Skill == skill && input.IsDown == down, "raw input identity");
        Equal(input.OffsetMs, offset, "raw input offset"); Require(input.HasTimeError == timeError, "raw input clock flag");
    }
    /// <summary>
    /// The failure message lists the result's errors, joined by "; ".
    /// </summary>
    private static void Valid(CycleResult result) { Require(result.IsValid && result.JumpConditionsMet && result.JumpCompletionMs.HasValue, "expected completed valid jump: " + string.Join("; ", result.Errors.ToArray())); }
    private static void Invalid(CycleResult result) { Require(!result.IsValid, "invalid attempt was accepted"); Require(result.Errors.Count > 0, "invalid attempt needs an explanation"); }
    /// <summary>
    /// Accepts any boxed integer, including long?. An empty long? boxes to null and is reported as
    /// missing rather than treated as 0.
    /// </summary>
    private static void Equal(object actual, long expected, string label) {
        Require(actual != null, label + " is missing"); long value = Convert.ToInt64(actual, CultureInfo.InvariantCulture);
        Require(value == expected, string.Format(CultureInfo.InvariantCulture, "{0}: expected {1}, got {2}", label, expected, value));
    }
    /// <summary>
    /// Uses an absolute tolerance of 0.000001, and a null rate fails.
    /// </summary>
    private static void Near(double? actual, double expected, string label) {
        Require(actual.HasValue && Math.Abs(actual.Value - expected) < 0.000001, string.Format(CultureInfo.InvariantCulture, "{0}: expected {1}, got {2}", label, expected, actual));
    }
    /// <summary>
    /// Only ArgumentOutOfRangeException counts as a rejection; any other exception passes through
    /// to Check and fails the check.
    /// </summary>
    private static void OutOfRange(Action action, string label) {
        bool rejected = false; try { action(); } catch (ArgumentOutOfRangeException) { rejected = true; }
        Require(rejected, label + " must throw ArgumentOutOfRangeException");
    }
    /// <summary>
    /// Every helper raises failures through this single exception type, which Check catches.
    /// </summary>
    private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    /// <summary>
    /// Wires one engine to two lists: JumpCompleted results go to Jumps and CycleFinished results
    /// go to References.
    /// </summary>
    private sealed class Session {
        internal readonly TimingEngine Engine = new TimingEngine();
        internal readonly List<CycleResult> Jumps = new List<CycleResult>();
        internal readonly List<CycleResult> References = new List<CycleResult>();
        internal Session() { Engine.JumpCompleted += delegate(CycleResult result) { Jumps.Add(result); }; Engine.CycleFinished += delegate(CycleResult result) { References.Add(result); }; }
    }
    /// <summary>
    /// Harness for the guide checks. The clock reads Now, the play callback records targets or
    /// throws while FailPlayback is set, the stop and dispose callbacks count their calls, and the
    /// gate reads CanPlay. The guide is built with a false fifth argument, whereas the
    /// automatic-timer check passes true. Options start with target 500, the master switch on and
    /// both attack sounds off.
    /// </summary>
    private sealed class GuideSession : IDisposable {
        internal long Now;
        internal bool CanPlay = true, FailPlayback;
        internal readonly TrainingOptions Options = new TrainingOptions { TargetCycleMs = 500, GuideSoundEnabled = true, GuideMagnumSoundEnabled = false, GuideDoubleFangSoundEnabled = false };
        internal readonly List<GuideCueTarget> Played = new List<GuideCueTarget>();
        internal int Stops, SoundDisposals;
        internal readonly TimingGuide Guide;
        internal GuideSession(long now) {
            Now = now;
            Guide = new TimingGuide(delegate() { return Now; }, delegate(GuideCueTarget target) { if (FailPlayback) throw new InvalidOperationException("Guide playback test failure."); Played.Add(target); }, delegate() { Stops++; }, delegate() { SoundDisposals++; }, false, delegate() { return CanPlay; });
        }
        /// <summary>
        /// Always observes with measuring set to true.
        /// </summary>
        internal void Observe(CycleProgress progress) { Guide.Observe(progress, Options, true); }
        /// <summary>
        /// Disposes the guide; one guide check calls Dispose twice before this runs.
        /// </summary>
        public void Dispose() { Guide.Dispose(); }
    }
}
}
