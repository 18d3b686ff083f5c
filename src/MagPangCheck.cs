/*
 * Scores a timed key routine one cycle at a time: a charge key (Ducking or Sway) goes down, then
 * Magnum, then DoubleFang, then the charge key comes up, then Jump. Callers push timed down and up
 * events into TimingEngine through Feed, or through FeedSharedAttack when one key fires both
 * attacks. The engine keeps the set of held keys, a Stage state machine and a CycleProgress for
 * the running cycle, and records each broken rule as a CycleViolation. A jump raises JumpCompleted
 * with a provisional CycleResult. The final result goes out through CycleFinished when the next
 * charge starts or the cycle is aborted, and TrainingGoal scores it against a target.
 */
using System;
using System.Collections.Generic;

namespace MagPang
{
    /// <summary>한 번의 입력: 누르고 뗀 시각 포함</summary>
    public sealed class SkillInput
    {
        public Skill Skill;
        public bool IsDown;       // true=down, false=up
        /// <summary>
        /// Measured from the cycle's StartTime. An input that arrived with a time earlier than the
        /// previous event is still recorded with HasTimeError set, so the offset can be negative.
        /// </summary>
        public long OffsetMs;     // 차지 시작 시각으로부터의 경과
        public bool HasTimeError;
        /// <summary>
        /// All three Previous* fields are null when this is the first timed input since Reset or
        /// when this input or the one before it went back in time; otherwise they describe the last
        /// recorded down or charge-key up. Non-charge ups never count.
        /// </summary>
        public long? PreviousInputGapMs;
        public Skill? PreviousInputSkill;
        public bool? PreviousInputIsDown;
    }

    /// <summary>
    /// Immutable record of one broken rule; only TimingEngine creates it, through its internal
    /// constructor.
    /// </summary>
    public sealed class CycleViolation
    {
        public CycleViolationKind Kind { get; private set; }
        public string Stage { get; private set; }
        public string Label { get; private set; }
        public long? ActualMs { get; private set; }
        public long? MinimumMs { get; private set; }
        public long? MaximumMs { get; private set; }
        /// <summary>
        /// actual minus the bound that was crossed: negative when too early or short (actual 60,
        /// minimum 80 gives -20), positive when too late. Null for order, clock and missing-jump
        /// violations.
        /// </summary>
        public long? DeltaMs { get; private set; }
        public string Description { get; private set; }

        internal CycleViolation(CycleViolationKind kind, string stage, string label, long? actualMs, long? minimumMs, long? maximumMs, long? deltaMs, string description)
        {
            Kind = kind;
            Stage = stage;
            Label = label;
            ActualMs = actualMs;
            MinimumMs = minimumMs;
            MaximumMs = maximumMs;
            DeltaMs = deltaMs;
            Description = description;
        }
    }

    /// <summary>진행 중인 사이클의 측정 상태</summary>
    public sealed class CycleProgress
    {
        /// <summary>
        /// Every interval bound and the shared-key flag below are copied from the engine in
        /// StartCycle, so reconfiguring the engine mid-cycle leaves the running cycle on its
        /// original limits.
        /// </summary>
        public long AttemptId;
        public long MinDSCancelTime;
        public long MaxDSCancelTime;
        public bool SharedAttackKey;
        public bool SharedAttackInput;
        public Skill ChargeSkill;
        public long StartTime;
        public long? RestartGapMs;
        public long? MagnumAt;
        public long? DoubleAt;
        public long? ReleaseAt;
        public long? JumpAt;
        /// <summary>
        /// Set once more than the input cap has arrived; from then on the last slot holds only the
        /// newest input.
        /// </summary>
        public bool InputsTruncated;
        public long ChargeToMagnumMinMs = 80;
        public long ChargeToMagnumMaxMs = long.MaxValue;
        public long MagnumToDoubleMinMs = 180;
        public long MagnumToDoubleMaxMs = long.MaxValue;
        public long DoubleToReleaseMinMs = 150;
        public long DoubleToReleaseMaxMs = long.MaxValue;
        public List<SkillInput> Inputs = new List<SkillInput>();
        /// <summary>
        /// Keys other than the charge key that were already down when the cycle started, sorted by
        /// enum value.
        /// </summary>
        public List<Skill> HeldAtStart = new List<Skill>();
    }

    /// <summary>완료됐거나 완료 중인 한 사이클</summary>
    public sealed class CycleResult
    {
        /// <summary>
        /// Taken from the engine's running count; a result raised by JumpCompleted carries the
        /// number that the cycle's final result will later take.
        /// </summary>
        public int Number;
        public long AttemptId;
        public long MinDSCancelTime;
        public long MaxDSCancelTime;
        public bool SharedAttackKey;
        public bool SharedAttackInput;
        public Skill ChargeSkill;
        public long StartedAt;
        public long? RestartGapMs;
        /// <summary>
        /// Charge start to next charge start; null when the cycle ended without a following charge,
        /// such as on abort or in the jump-time preview.
        /// </summary>
        public long? CycleMs;
        public long ElapsedMs;
        public long? ToMagnumMs;
        public long? MagnumToDoubleMs;
        public long? DoubleToReleaseMs;
        public long? ChargeHoldMs;
        public long? ReleaseToJumpMs;
        /// <summary>
        /// Only set when a next charge followed: the time from the release or the jump, chosen by
        /// Basis, to that next charge.
        /// </summary>
        public long? RecoveryMs;
        public long? JumpCompletionMs; // 차지 시작 ~ 점프
        public bool JumpConditionsMet;
        public RecoveryBasis Basis;
        public bool InputsTruncated;

        /// <summary>
        /// Read-only copy; for a cycle that reached its jump it holds the list as it stood at the
        /// jump, so violations added later by an abort show up only in Errors.
        /// </summary>
        public IList<CycleViolation> Violations
        {
            get { return violations; }
            internal set { violations = value; }
        }
        /// <summary>
        /// Both conditions are needed because JumpConditionsMet is also computed at jump time and
        /// describes whether any violation existed by then.
        /// </summary>
        public bool IsValid
        {
            get { return JumpCompletionMs.HasValue && JumpConditionsMet; }
        }
        public long ChargeToMagnumMinMs = 80;
        public long ChargeToMagnumMaxMs = long.MaxValue;
        public long MagnumToDoubleMinMs = 180;
        public long MagnumToDoubleMaxMs = long.MaxValue;
        public long DoubleToReleaseMinMs = 150;
        public long DoubleToReleaseMaxMs = long.MaxValue;
        public List<string> Errors = new List<string>();
        public List<SkillInput> Inputs = new List<SkillInput>();
        public List<Skill> HeldAtStart = new List<Skill>();

        private IList<CycleViolation> violations = new List<CycleViolation>().AsReadOnly();
    }

    /// <summary>
    /// 맥팡 입력 사이클 판정 엔진.
    /// 실시간 신호 타임라인(down/up)을 feed해가며 한 사이클씩 판정한다.
    ///
    /// 정상 순서:
    ///   [대기] → 차지키 down                                [차지 시작]
    ///   → 매그넘 down → 더블팡 down → 차지키 up → 점프 down   [점프 완료 판정]
    ///   → 차지키 down                                       [이전 사이클 확정, 새 사이클 시작]
    ///
    /// 입력이 순서대로가 아니면 사이클을 중단하고 위반으로 기록한다.
    /// </summary>
    public sealed class TimingEngine
    {
        /// <summary>
        /// Cap on inputs stored per cycle; see RecordInput for how overflow is handled.
        /// </summary>
        private const int InputLimit = 512;

        /// <summary>
        /// Read when each result is built, not copied at cycle start, so changing it affects the
        /// next result of the running cycle too.
        /// </summary>
        public RecoveryBasis Basis { get; set; }
        public long MinDSCancelTime { get; private set; }
        public long MaxDSCancelTime { get; private set; }
        public long ChargeToMagnumMinMs { get; private set; }
        public long ChargeToMagnumMaxMs { get; private set; }
        public long MagnumToDoubleMinMs { get; private set; }
        public long MagnumToDoubleMaxMs { get; private set; }
        public long DoubleToReleaseMinMs { get; private set; }
        public long DoubleToReleaseMaxMs { get; private set; }
        /// <summary>
        /// Copied into each new cycle; when true, a DoubleFang fed by FeedSharedAttack at the same
        /// time as Magnum skips the Magnum-to-DoubleFang range check.
        /// </summary>
        public bool SharedAttackKey { get; set; }

        // ---------- 내부 상태기계 ----------
        public CycleStage Stage { get; private set; }
        /// <summary>사이클 진행 중인 컨텍스트</summary>
        public CycleProgress Progress { get; private set; }

        /// <summary>
        /// Copy of the violations taken at the jump; null until then, so BuildResult falls back to
        /// the live list.
        /// </summary>
        private IList<CycleViolation> completedViolations;
        private bool hasLastTime;
        private long lastTime;
        private int resultNumber;
        private long nextAttemptId;
        private bool jumpConditionsMet;
        /// <summary>
        /// Time of the last jump that completed a cycle; used for the next cycle's restart gap.
        /// Reset clears it, an abort does not.
        /// </summary>
        private long? lastCompletedJumpAt;
        private bool hasPreviousInput;
        private long previousInputAt;
        private Skill previousInputSkill;
        private bool previousInputIsDown;
        /// <summary>
        /// Previous-input details for the event being processed now, filled in by Feed before
        /// RecordInput reads them.
        /// </summary>
        private long? currentPreviousInputGapMs;
        private Skill? currentPreviousInputSkill;
        private bool? currentPreviousInputIsDown;
        /// <summary>
        /// True only while FeedSharedAttack is feeding its DoubleFang down; HandleDown reads it to
        /// tell a shared-key press from a separate one.
        /// </summary>
        private bool sharedAttackDispatch;

        /// <summary>
        /// Keys currently down. Feed uses it to drop repeated downs and ups of charge keys that are
        /// not down.
        /// </summary>
        private readonly HashSet<Skill> pressed = new HashSet<Skill>();
        /// <summary>
        /// Keys held when Reset was called; while any of them stays down the engine remains in
        /// Recovery and no cycle can start.
        /// </summary>
        private readonly HashSet<Skill> resetHeld = new HashSet<Skill>();
        private readonly List<string> errors = new List<string>();
        private readonly List<CycleViolation> violations = new List<CycleViolation>();

        /// <summary>
        /// Raised with a cycle's final, numbered result: when the next charge starts after the jump
        /// stage, or when the cycle is aborted.
        /// </summary>
        public event Action<CycleResult> CycleFinished;
        /// <summary>
        /// Raised synchronously inside Feed at the jump, before CycleFinished for the same cycle,
        /// with a preview that has no CycleMs or RecoveryMs.
        /// </summary>
        public event Action<CycleResult> JumpCompleted;

        /// <summary>
        /// Defaults: recovery measured from release, DS cancel 30 to 50 ms, and minimums of 80, 180
        /// and 150 ms for the three steps with no maximums.
        /// </summary>
        public TimingEngine()
        {
            Basis = RecoveryBasis.Release;
            ConfigureDSCancel(30, 50);
            ConfigureMinimumDelays(80, 180, 150);
            Reset();
        }

        /// <summary>
        /// Sets only minimums; every maximum becomes long.MaxValue, which CheckRange treats as
        /// unbounded.
        /// </summary>
        public void ConfigureMinimumDelays(long chargeToMagnum, long magnumToDouble, long doubleToRelease)
        {
            ConfigureDelayRanges(chargeToMagnum, long.MaxValue, magnumToDouble, long.MaxValue, doubleToRelease, long.MaxValue);
        }

        /// <summary>
        /// All six values are checked before any is stored, so a rejected call leaves the previous
        /// ranges intact. A minimum equal to its maximum is allowed and demands an exact interval.
        /// </summary>
        public void ConfigureDelayRanges(long chargeToMagnumMin, long chargeToMagnumMax, long magnumToDoubleMin, long magnumToDoubleMax, long doubleToReleaseMin, long doubleToReleaseMax)
        {
            if (chargeToMagnumMin < 0) throw new ArgumentOutOfRangeException("chargeToMagnumMin", "차지 → 매그넘 최소 시간은 0ms 이상이어야 합니다.");
            if (chargeToMagnumMax < chargeToMagnumMin) throw new ArgumentOutOfRangeException("chargeToMagnumMax", "차지 → 매그넘 최대 시간은 최소 시간 이상이어야 합니다.");
            if (magnumToDoubleMin < 0) throw new ArgumentOutOfRangeException("magnumToDoubleMin", "매그넘 → 더블팡 최소 시간은 0ms 이상이어야 합니다.");
            if (magnumToDoubleMax < magnumToDoubleMin) throw new ArgumentOutOfRangeException("magnumToDoubleMax", "매그넘 → 더블팡 최대 시간은 최소 시간 이상이어야 합니다.");
            if (doubleToReleaseMin < 0) throw new ArgumentOutOfRangeException("doubleToReleaseMin", "더블팡 → 차지 해제 최소 시간은 0ms 이상이어야 합니다.");
            if (doubleToReleaseMax < doubleToReleaseMin) throw new ArgumentOutOfRangeException("doubleToReleaseMax", "더블팡 → 차지 해제 최대 시간은 최소 시간 이상이어야 합니다.");
            ChargeToMagnumMinMs = chargeToMagnumMin;
            ChargeToMagnumMaxMs = chargeToMagnumMax;
            MagnumToDoubleMinMs = magnumToDoubleMin;
            MagnumToDoubleMaxMs = magnumToDoubleMax;
            DoubleToReleaseMinMs = doubleToReleaseMin;
            DoubleToReleaseMaxMs = doubleToReleaseMax;
        }

        /// <summary>
        /// Stored and copied into every cycle and result, but no check in this engine uses these
        /// values.
        /// </summary>
        public void ConfigureDSCancel(long min, long max)
        {
            if (min < 0) throw new ArgumentOutOfRangeException("min", "DS 캔슬 최소 시간은 0ms 이상이어야 합니다.");
            if (max < min) throw new ArgumentOutOfRangeException("max", "DS 캔슬 최대 시간은 최소 시간 이상이어야 합니다.");
            MinDSCancelTime = min;
            MaxDSCancelTime = max;
        }

        public void Reset()
        {
            Reset(null);
        }

        /// <summary>
        /// Drops the running cycle without raising any event. Keys passed in count as held: with
        /// any of them, the stage starts as Recovery and stays there until each is released and no
        /// charge key is down. The attempt counter is not reset.
        /// </summary>
        public void Reset(IEnumerable<Skill> initiallyHeld)
        {
            pressed.Clear();
            resetHeld.Clear();
            errors.Clear();
            violations.Clear();
            completedViolations = null;
            lastCompletedJumpAt = null;
            hasPreviousInput = false;
            previousInputAt = 0;
            currentPreviousInputGapMs = null;
            currentPreviousInputSkill = null;
            currentPreviousInputIsDown = null;
            sharedAttackDispatch = false;
            Progress = null;
            resultNumber = 0;
            jumpConditionsMet = false;
            hasLastTime = false;
            lastTime = 0;
            if (initiallyHeld != null)
            {
                foreach (Skill s in initiallyHeld)
                {
                    pressed.Add(s);
                    resetHeld.Add(s);
                }
            }
            Stage = resetHeld.Count == 0 ? CycleStage.Idle : CycleStage.Recovery;
        }

        // ---------- 공개: 입력 주입 ----------
        /// <summary>매그넘과 더블팡을 한 키로 입력하는 경우</summary>
        public void FeedSharedAttack(bool isDown, long timeMs)
        {
            // An up releases both attacks; Feed records no non-charge up, so this only updates
            // held keys and may end Recovery.
            if (!isDown)
            {
                Feed(Skill.Magnum, false, timeMs);
                Feed(Skill.DoubleFang, false, timeMs);
                return;
            }
            // If either attack is already held, the press is a repeat: both are marked held and
            // nothing is fed.
            if (pressed.Contains(Skill.Magnum) || pressed.Contains(Skill.DoubleFang))
            {
                pressed.Add(Skill.Magnum);
                pressed.Add(Skill.DoubleFang);
                return;
            }
            // The cycle and stage are captured before Feed, because feeding Magnum can abort the
            // cycle or move the stage.
            CycleProgress progress = Progress;
            bool awaitingMagnum = progress != null && Stage == CycleStage.AwaitMagnum;
            Feed(Skill.Magnum, true, timeMs);
            // DoubleFang is fed only when this same cycle took the Magnum as its step at this very
            // time; otherwise it is only marked held, so the second half of a single key press
            // cannot count as a second out-of-order input and abort the cycle.
            if (!awaitingMagnum || !ReferenceEquals(progress, Progress)
                || Stage != CycleStage.AwaitDouble || progress.MagnumAt != timeMs)
            {
                pressed.Add(Skill.DoubleFang);
                return;
            }
            // Restored in finally so the flag cannot stay set if a handler further down throws.
            bool previousDispatch = sharedAttackDispatch;
            sharedAttackDispatch = true;
            try
            {
                Feed(Skill.DoubleFang, true, timeMs);
            }
            finally
            {
                sharedAttackDispatch = previousDispatch;
            }
        }

        /// <param name="skill">스킬</param>
        /// <param name="isDown">누름/뗌</param>
        /// <param name="timeMs">이벤트 시각(ms)</param>
        public void Feed(Skill skill, bool isDown, long timeMs)
        {
            // Repeated downs of a held key, and ups of a charge key that is not held, are dropped
            // with no effect on time or state.
            bool wasPressed = pressed.Contains(skill);
            if (isDown && wasPressed || !isDown && IsCharge(skill) && !wasPressed)
                return;

            if (isDown)
            {
                pressed.Add(skill);
            }
            else
            {
                pressed.Remove(skill);
                resetHeld.Remove(skill);
            }

            // 차지 키만 감지 + 관련 없는 up은 무시
            if (!isDown && !(IsCharge(skill) && hasLastTime))
            {
                // Reaching here means a non-charge key came up, or a charge key came up before any
                // timed event. Such ups are not recorded and do not move the clock, but a release
                // may be the last one Recovery is waiting for.
                if (Stage == CycleStage.Recovery)
                {
                    TryFinishRecovery();
                }
                return;
            }

            // An event earlier than the last accepted one is a clock regression. The new time is
            // then adopted as the clock, so later events compare against it.
            bool regressed = hasLastTime && timeMs < lastTime;
            // After a regression, hasPreviousInput is cleared, so the next input after it also
            // gets null previous-input details.
            bool noPrevious = regressed || !hasPreviousInput;
            currentPreviousInputGapMs = noPrevious ? (long?)null : timeMs - previousInputAt;
            currentPreviousInputSkill = noPrevious ? (Skill?)null : previousInputSkill;
            currentPreviousInputIsDown = noPrevious ? (bool?)null : previousInputIsDown;
            if (regressed)
            {
                hasPreviousInput = false;
            }
            else
            {
                hasPreviousInput = true;
                previousInputAt = timeMs;
                previousInputSkill = skill;
                previousInputIsDown = isDown;
            }
            // The input is recorded before it is judged, so an input that triggers an abort still
            // appears in the aborted cycle's input list.
            if (Progress != null)
            {
                RecordInput(skill, isDown, timeMs, regressed);
            }

            CycleResult finished = null;
            if (regressed)
            {
                // The cycle ends at the last good time, not at the earlier new one, so its elapsed
                // time is not cut short.
                if (Progress != null) finished = AbortCycle(
                    lastTime,
                    "입력 시각 역행: " + lastTime + "ms 다음에 " + timeMs + "ms가 도착하여 측정을 중단했습니다.",
                    CycleViolationKind.Clock);
                else
                {
                    // With no cycle running, a regression still moves the stage to Recovery; it
                    // drops straight back to Idle unless a charge key or a key held since Reset is
                    // down.
                    Stage = CycleStage.Recovery;
                    TryFinishRecovery();
                }
                lastTime = timeMs;
                hasLastTime = true;
                Publish(finished);
                return;
            }
            lastTime = timeMs;
            hasLastTime = true;

            // In Recovery even a charge down does nothing but retry the exit; since that charge
            // key is now held, the stage stays Recovery until it is released and pressed again.
            if (Stage == CycleStage.Recovery)
            {
                TryFinishRecovery();
                return;
            }

            // wasPressed is always true for an up that gets this far, because charge ups that were
            // not held returned at the top.
            if (isDown) finished = HandleDown(skill, timeMs);
            else if (wasPressed)
                finished = HandleUp(skill, timeMs);

            Publish(finished);
        }

        // ---------- 상태별 처리 ----------
        /// <summary>down — 차지 시작 / 연계 입력 / 점프</summary>
        private CycleResult HandleDown(Skill skill, long timeMs)
        {
            if (IsCharge(skill))
            {
                // A second charge key pressed while the first is held aborts the cycle. Both must
                // then be released before Recovery ends.
                if (Progress != null && pressed.Contains(Skill.Ducking) && pressed.Contains(Skill.Sway))
                    return AbortCycle(timeMs, "차지 키 중첩: 더킹과 스웨이가 동시에 눌렸습니다. 두 차지 키를 모두 해제하세요.", CycleViolationKind.ChargeOverlap);
                if (Progress == null)
                {
                    StartCycle(skill, timeMs);
                    return null;
                }
                // A charge down after the release starts the next cycle. Example: charge 1000,
                // jump 1500, next charge 1600 gives CycleMs 600 for the finished cycle. Without a
                // jump it is still finished and numbered, but a MissingJump violation is added
                // first.
                if (Stage == CycleStage.AwaitJump || Stage == CycleStage.AwaitRestart)
                {
                    if (!Progress.JumpAt.HasValue)
                        AddViolation(new CycleViolation(CycleViolationKind.MissingJump, "3단계", "점프 누락",
                            null, null, null, null,
                            "점프 누락: 차지 해제 후 점프 없이 다음 차지를 시작했습니다."));
                    CycleResult previous = BuildResult(timeMs, true, true);
                    StartCycle(skill, timeMs);
                    return previous;
                }
                // Any charge down during the magnum, double or release stages breaks the order.
                return AbortCycle(timeMs, "차지 순서 오류: 이전 차지 연계가 끝나기 전에 새 차지를 입력했습니다.", CycleViolationKind.Sequence);
            }

            // Attack and jump downs between cycles are ignored.
            if (Progress == null)
                return null;

            if (skill == Skill.Magnum && Stage == CycleStage.AwaitMagnum)
            {
                Progress.MagnumAt = timeMs;
                // Example with defaults: charge at 1000, Magnum at 1060 gives 60 < 80, so a 1단계 빠름
                // violation with delta -20 is recorded; the cycle continues either way.
                CheckRange(CycleViolationKind.ChargeToMagnum, "1단계", "차지 → 매그넘", timeMs - Progress.StartTime, Progress.ChargeToMagnumMinMs, Progress.ChargeToMagnumMaxMs);
                Stage = CycleStage.AwaitDouble;
                return null;
            }
            if (skill == Skill.DoubleFang && Stage == CycleStage.AwaitDouble)
            {
                Progress.DoubleAt = timeMs;
                // All three are needed: the shared-key dispatch flag, the cycle's shared-key
                // setting and the same time as Magnum. Then the zero gap is not checked against
                // the Magnum-to-DoubleFang minimum.
                Progress.SharedAttackInput = sharedAttackDispatch
                    && Progress.SharedAttackKey
                    && Progress.MagnumAt == timeMs;
                if (!Progress.SharedAttackInput)
                    CheckRange(CycleViolationKind.MagnumToDouble, "2단계", "매그넘 → 더블팡", timeMs - Progress.MagnumAt.Value, Progress.MagnumToDoubleMinMs, Progress.MagnumToDoubleMaxMs);
                Stage = CycleStage.AwaitRelease;
                return null;
            }
            if (skill == Skill.Jump && Stage == CycleStage.AwaitJump)
            {
                Progress.JumpAt = timeMs;
                // Whether the cycle passes is fixed here: any violation recorded since the charge
                // started, including timing ones, makes it false.
                jumpConditionsMet = errors.Count == 0;
                // A frozen copy, so an abort after the jump cannot change the violations reported
                // for the completed jump.
                completedViolations = new List<CycleViolation>(violations).AsReadOnly();
                lastCompletedJumpAt = timeMs;   // 다음 사이클 시간 계산에는 마지막 점프 시각을 사용한다. 시각 역행 뒤에는 새 시계의 점프가 기준이 된다.
                Stage = CycleStage.AwaitRestart;
                // Built without consuming a result number; the final result for this cycle takes
                // the same number later.
                CycleResult result = BuildResult(timeMs, false, false);
                Action<CycleResult> completed = JumpCompleted;
                if (completed != null) completed(result);
                return null;
            }

            // Every other down, such as Jump before release or any attack after the jump, aborts
            // with a message naming the step that was expected.
            return AbortCycle(timeMs, "입력 순서 오류: " + ExpectedAction() + " 전에 " + SkillName(skill) + "을(를) 입력했습니다.", CycleViolationKind.Sequence);
        }

        /// <summary>up — 차지 키 해제</summary>
        private CycleResult HandleUp(Skill skill, long timeMs)
        {
            // Only the cycle's own charge key counts; releasing the other charge key is ignored.
            if (Progress == null || skill != Progress.ChargeSkill) return null;

            Progress.ReleaseAt = timeMs;
            // The release time is stored before this check, so an aborted result still shows
            // ChargeHoldMs and related gaps.
            if (Stage != CycleStage.AwaitRelease)
                return AbortCycle(timeMs, "차지 해제 순서 오류: 더블팡 입력까지 완료하기 전에 차지 키를 해제했습니다.", CycleViolationKind.Sequence);
            // Example: DoubleFang at 1300 and release at 1460 gives 160 against the default 150
            // minimum, so no violation.
            CheckRange(CycleViolationKind.DoubleToRelease, "3단계", "더블팡 → 차지 해제", timeMs - Progress.DoubleAt.Value, Progress.DoubleToReleaseMinMs, Progress.DoubleToReleaseMaxMs);
            // Separate from the step checks: the charge key must be held at least 300 ms from its
            // press, or a ChargeHold violation with the shortfall is recorded.
            CheckMinimum(CycleViolationKind.ChargeHold, "차지 유지", "차지 유지 부족", "차지 유지", timeMs - Progress.StartTime, 300);
            Stage = CycleStage.AwaitJump;
            return null;
        }

        // ---------- 사이클 시작/종료 ----------
        private void StartCycle(Skill chargeSkill, long timeMs)
        {
            // The error and violation lists are per cycle; they are cleared here rather than on
            // abort so the aborted result can still read them.
            errors.Clear();
            violations.Clear();
            completedViolations = null;
            jumpConditionsMet = false;
            // checked makes a wrap-around of the attempt counter throw OverflowException instead
            // of repeating ids.
            Progress = new CycleProgress
            {
                AttemptId = nextAttemptId = checked(nextAttemptId + 1),
                MinDSCancelTime = MinDSCancelTime,
                MaxDSCancelTime = MaxDSCancelTime,
                ChargeToMagnumMinMs = ChargeToMagnumMinMs,
                ChargeToMagnumMaxMs = ChargeToMagnumMaxMs,
                MagnumToDoubleMinMs = MagnumToDoubleMinMs,
                MagnumToDoubleMaxMs = MagnumToDoubleMaxMs,
                DoubleToReleaseMinMs = DoubleToReleaseMinMs,
                DoubleToReleaseMaxMs = DoubleToReleaseMaxMs,
                SharedAttackKey = SharedAttackKey,
                ChargeSkill = chargeSkill,
                StartTime = timeMs,
                RestartGapMs = lastCompletedJumpAt.HasValue ? timeMs - lastCompletedJumpAt.Value : (long?)null
            };
            // Example: last jump at 1500, charge at 1520 gives a 20 ms gap, below the 30 ms
            // minimum, so the new cycle starts with a RestartGap violation and its jump will not
            // meet the conditions.
            if (Progress.RestartGapMs.HasValue)
                CheckMinimum(CycleViolationKind.RestartGap, "시작 간격", "재시작 빠름", "이전 점프 → 차지", Progress.RestartGapMs.Value, 30);
            // 차지 시작 시점에 이미 눌려있던 키는 기록만
            foreach (var s in pressed)
            {
                // Only recorded; keys held at the start do not block or change the cycle.
                if (s != chargeSkill) Progress.HeldAtStart.Add(s);
            }
            Progress.HeldAtStart.Sort();  // 보기 좋게 정렬
            // Feed recorded nothing for this press when no cycle was running, and on a restart it
            // went into the old cycle, so it is added here as the new cycle's first input.
            RecordInput(chargeSkill, true, timeMs, false);
            Stage = CycleStage.AwaitMagnum;
        }

        /// <summary>
        /// Builds the entry from the previous-input details Feed prepared for the current event, so
        /// it must be called only while Feed is handling that event.
        /// </summary>
        private void RecordInput(Skill skill, bool isDown, long timeMs, bool hasTimeError)
        {
            var si = new SkillInput { Skill = skill, IsDown = isDown,
                OffsetMs = timeMs - Progress.StartTime,
                HasTimeError = hasTimeError,
                PreviousInputGapMs = currentPreviousInputGapMs,
                PreviousInputSkill = currentPreviousInputSkill,
                PreviousInputIsDown = currentPreviousInputIsDown };
            if (Progress.Inputs.Count < InputLimit)
            {
                Progress.Inputs.Add(si);
                return;
            }
            // Once full, the first 511 inputs are kept and the last slot is overwritten with each
            // newer input, so the list always ends with the most recent one.
            Progress.Inputs[InputLimit - 1] = si;
            Progress.InputsTruncated = true;
        }

        /// <summary>사이클 강제 중단(오류)</summary>
        private CycleResult AbortCycle(long timeMs, string reason, CycleViolationKind kind = CycleViolationKind.Sequence)
        {
            // Every violation from an abort is filed under the order stage; only the label tells
            // clock, overlap and order problems apart.
            string label = kind == CycleViolationKind.Clock ? "시각 역행"
                : kind == CycleViolationKind.ChargeOverlap ? "차지 중첩" : "입력 순서";
            AddViolation(new CycleViolation(kind, "입력 순서", label,
                null, null, null, null,
                reason));
            // Numbered but with no following charge, so CycleMs and RecoveryMs stay null.
            CycleResult r = BuildResult(timeMs, false, true);
            Progress = null;
            errors.Clear();
            // Recovery ends at once unless a charge key or a key held since Reset is still down.
            Stage = CycleStage.Recovery;
            TryFinishRecovery();
            return r;
        }

        /// <summary>
        /// Only non-charge keys held since Reset and either charge key block the return to Idle;
        /// other held keys do not.
        /// </summary>
        private void TryFinishRecovery()
        {
            if (resetHeld.Count == 0
                && !pressed.Contains(Skill.Ducking) && !pressed.Contains(Skill.Sway))
                Stage = CycleStage.Idle;
        }

        // ---------- 결과 조립 ----------
        private CycleResult BuildResult(long timeMs, bool hasNextStart, bool numberResult = true)
        {
            // Clamped so a result never shows negative elapsed time.
            long elapsed = Math.Max(0, timeMs - Progress.StartTime);
            // Each duration is null unless both of its ends were reached. Example: charge 1000,
            // Magnum 1100, DoubleFang 1300, release 1460, jump 1500 gives 100, 200, 160, hold 460,
            // release-to-jump 40 and completion 500.
            CycleResult r = new CycleResult
            {
                Number = numberResult ? ++resultNumber : resultNumber + 1,
                AttemptId = Progress.AttemptId,
                MinDSCancelTime = Progress.MinDSCancelTime,
                MaxDSCancelTime = Progress.MaxDSCancelTime,
                ChargeToMagnumMinMs = Progress.ChargeToMagnumMinMs,
                ChargeToMagnumMaxMs = Progress.ChargeToMagnumMaxMs,
                MagnumToDoubleMinMs = Progress.MagnumToDoubleMinMs,
                MagnumToDoubleMaxMs = Progress.MagnumToDoubleMaxMs,
                DoubleToReleaseMinMs = Progress.DoubleToReleaseMinMs,
                DoubleToReleaseMaxMs = Progress.DoubleToReleaseMaxMs,
                SharedAttackKey = Progress.SharedAttackKey,
                SharedAttackInput = Progress.SharedAttackInput,
                ChargeSkill = Progress.ChargeSkill, StartedAt = Progress.StartTime,
                RestartGapMs = Progress.RestartGapMs,
                CycleMs = hasNextStart ? (long?)elapsed : null,
                ElapsedMs = elapsed,
                ToMagnumMs = Difference(Progress.MagnumAt, Progress.StartTime),
                MagnumToDoubleMs = Difference(Progress.DoubleAt, Progress.MagnumAt),
                DoubleToReleaseMs = Difference(Progress.ReleaseAt, Progress.DoubleAt),
                ChargeHoldMs = Difference(Progress.ReleaseAt, Progress.StartTime),
                ReleaseToJumpMs = Difference(Progress.JumpAt, Progress.ReleaseAt),
                JumpCompletionMs = Difference(Progress.JumpAt, Progress.StartTime),
                JumpConditionsMet = Progress.JumpAt.HasValue && jumpConditionsMet,
                Basis = Basis,
                Errors = new List<string>(errors),
                Violations = new List<CycleViolation>(Progress.JumpAt.HasValue && completedViolations != null ? completedViolations : violations).AsReadOnly(),
                HeldAtStart = new List<Skill>(Progress.HeldAtStart),
                InputsTruncated = Progress.InputsTruncated
            };
            // Inputs are copied one by one, so a published result does not change as the engine
            // keeps recording. Recovery is then added only when a next charge exists: with the
            // next charge at 1600 after the example above, it is 140 from release or 100 from
            // jump.
            foreach (SkillInput input in Progress.Inputs)
                r.Inputs.Add(new SkillInput { Skill = input.Skill, IsDown = input.IsDown,
                    OffsetMs = input.OffsetMs, HasTimeError = input.HasTimeError,
                    PreviousInputGapMs = input.PreviousInputGapMs,
                    PreviousInputSkill = input.PreviousInputSkill,
                    PreviousInputIsDown = input.PreviousInputIsDown });
            // 회복: 기준에 따라 차지 해제 또는 점프부터 다음 차지까지
            if (hasNextStart)
                r.RecoveryMs = Difference(timeMs, Basis == RecoveryBasis.Release
                    ? Progress.ReleaseAt : Progress.JumpAt);
            return r;
        }

        /// <summary>
        /// Every violation also goes into errors as its description; the jump's pass check looks
        /// only at errors.
        /// </summary>
        private void AddViolation(CycleViolation violation)
        {
            violations.Add(violation);
            errors.Add(violation.Description);
        }

        private void CheckMinimum(CycleViolationKind kind, string stage, string label, string intervalName, long actual, long minimum)
        {
            // DeltaMs is negative here: actual 250 against minimum 300 gives -50, and the message
            // reports the 50 ms shortfall.
            if (actual < minimum)
                AddViolation(new CycleViolation(kind, stage, label, actual, minimum, null,
                    actual - minimum,
                    label + " · " + intervalName + ": " + actual + "ms / 최소 " + minimum + "ms (" + (minimum - actual) + "ms 부족)"));
        }

        private void CheckRange(CycleViolationKind kind, string stage, string intervalName, long actual, long minimum, long maximum)
        {
            // Both bounds are inclusive, so an interval equal to the minimum or maximum passes.
            if (actual >= minimum && actual <= maximum) return;
            bool early = actual < minimum;
            string label = stage + (early ? " 빠름" : " 늦음");
            // Early gives a negative delta against the minimum, late a positive one against the
            // maximum; the message prints the magnitude either way.
            long delta = early ? actual - minimum : actual - maximum;
            // long.MaxValue means no maximum, so it is left out of both the violation and the
            // message.
            long? shownMaximum = maximum != long.MaxValue ? maximum : (long?)null;
            string allowed = shownMaximum.HasValue
                ? "허용 " + minimum + "~" + maximum + "ms"
                : "최소 " + minimum + "ms";
            AddViolation(new CycleViolation(kind, stage, label, actual, minimum,
                shownMaximum, delta,
                label + " · " + intervalName + ": " + actual + "ms / " + allowed +
                    " (" + (early ? -delta : delta) + (early ? "ms 부족)" : "ms 초과)")));
        }

        /// <summary>
        /// Null unless both times are known.
        /// </summary>
        private static long? Difference(long? end, long? start)
        {
            return end.HasValue && start.HasValue ? end.Value - start.Value : (long?)null;
        }

        // ---------- 헬퍼 ----------
        private string ExpectedAction()
        {
            // Idle and Recovery fall through to the default; the message only needs a wording for
            // stages where a cycle can abort.
            switch (Stage)
            {
                case CycleStage.AwaitMagnum:
                    return "매그넘";
                case CycleStage.AwaitDouble:
                    return "더블팡";
                case CycleStage.AwaitRelease:
                    return "차지 해제";
                case CycleStage.AwaitJump:
                    return "점프";
                case CycleStage.AwaitRestart:
                    return "다음 차지";
                default:
                    return "차지 시작";
            }
        }

        private static bool IsCharge(Skill s)
        {
            return s == Skill.Ducking || s == Skill.Sway;
        }

        private static string SkillName(Skill s)
        {
            switch (s)
            {
                case Skill.Magnum:
                    return "매그넘";
                case Skill.DoubleFang:
                    return "더블팡";
                case Skill.Ducking:
                    return "더킹";
                case Skill.Sway:
                    return "스웨이";
                case Skill.Jump:
                    return "점프";
                default:
                    return "알 수 없는 스킬";
            }
        }

        /// <summary>
        /// The handler is copied to a local before the check, and a null result, meaning nothing
        /// finished, raises nothing.
        /// </summary>
        private void Publish(CycleResult result)
        {
            Action<CycleResult> callback = CycleFinished;
            if (result != null && callback != null) callback(result);
        }
    }

    /// <summary>
    /// 훈련 목표 판정 — 차지 시작 → 점프 완료 시간을 목표값 ± 허용 오차와 비교한다.
    /// </summary>
    public static class TrainingGoal
    {
        /// <summary>목표값 / ± 오차 기준</summary>
        public static long LowerBound(long target, long tolerance)
        {
            // Validation runs before any arithmetic, so a target below the minimum or a negative
            // tolerance throws.
            Validate(target, tolerance);
            // Never below TrainingOptions.MinimumCycleMs, even when the tolerance is larger than
            // the target's margin above it.
            return Math.Max(TrainingOptions.MinimumCycleMs, target - tolerance);
        }

        public static long UpperBound(long target, long tolerance)
        {
            Validate(target, tolerance);
            // Saturates at long.MaxValue instead of overflowing when target plus tolerance would
            // go past it.
            return tolerance > long.MaxValue - target ? long.MaxValue : target + tolerance;
        }

        /// <summary>
        /// Example: target 600 and tolerance 50 pass any valid result whose JumpCompletionMs is
        /// within 550 to 650, ends included.
        /// </summary>
        public static bool IsPass(CycleResult result, long target, long tolerance)
        {
            // Bounds are computed first, so bad arguments throw even when the result is null.
            long lo = LowerBound(target, tolerance);
            long hi = UpperBound(target, tolerance);
            // 점프 완료 조건을 만족한 결과만 판정한다.
            return result != null && result.JumpCompletionMs.HasValue
                && result.JumpConditionsMet
                && result.JumpCompletionMs.Value >= lo
                && result.JumpCompletionMs.Value <= hi;
        }

        private static void Validate(long target, long tolerance)
        {
            if (target < TrainingOptions.MinimumCycleMs) throw new ArgumentOutOfRangeException("target", "목표 시간은 440ms 이상이어야 합니다.");
            if (tolerance < 0) throw new ArgumentOutOfRangeException("tolerance", "허용 오차는 0ms 이상이어야 합니다.");
        }
    }
}
