/*
 * Measures a training session and holds its settings. TrainingSessionMeter turns a timeline of
 * inputs and CycleResult records into elapsed time, counts and per-second rates. It must be armed,
 * then started by a key-down, and it is stopped by Pause or Reset; Snapshot reads it at any time.
 * TrainingOptions carries the cycle and stage timing limits, guide sound switches and display
 * orders. Read loads these from an XML element and falls back to a default for each bad attribute.
 * Write refuses to save options that fail IsValid, and NormalizedClone repairs out-of-range values
 * instead of rejecting them.
 */
using System;
using System.Collections.Generic;

namespace MagPang
{
    /// <summary>
    /// Point-in-time copy of the meter's state; the per-second rates are null when no time has been
    /// measured yet.
    /// </summary>
    public sealed class TrainingSessionSnapshot
    {
        public long ElapsedMs;
        public long CompletedCount;
        public long ValidCount;
        public double? CompletedPerSecond;
        public double? ValidPerSecond;
        public bool WaitingForInput;
        public bool IsMeasuring;
    }
    /// <summary>
    /// Time accumulates across segments: each segment runs from the first key-down after Arm until
    /// Pause. Measuring is only ever true while armed is true, because only Pause and Reset clear
    /// measuring.
    /// </summary>
    public sealed class TrainingSessionMeter
    {
        /// <summary>
        /// Attempt ids already counted, so a result recorded twice for one attempt adds to the
        /// counts once; cleared only by Reset.
        /// </summary>
        private readonly HashSet<long> recordedAttempts = new HashSet<long>();
        private bool armed;
        private bool measuring;
        private long accumulatedMs;
        /// <summary>
        /// Start of the running segment and the latest time seen in it from inputs or results; the
        /// segment length uses whichever of lastObservedAt and the caller's time is later.
        /// </summary>
        private long segmentStartedAt;
        private long lastObservedAt;
        private long completedCount;
        private long validCount;

        /// <summary>
        /// Ignored while a segment is running, so arming cannot restart an active measurement.
        /// </summary>
        public void Arm()
        {
            if (measuring) return;
            armed = true;
        }
        /// <summary>
        /// Before the first key-down after Arm, inputs are ignored and key-ups do not start timing.
        /// Once measuring, every input only moves lastObservedAt forward, never back.
        /// </summary>
        public void ObserveInput(bool isDown, long timeMs)
        {
            if (!armed) return;
            if (!measuring)
            {
                if (!isDown) return;
                segmentStartedAt = timeMs;
                lastObservedAt = timeMs;
                measuring = true;
                return;
            }
            // Math.Max keeps lastObservedAt monotonic even if inputs arrive with an older
            // timestamp.
            lastObservedAt = Math.Max(lastObservedAt, timeMs);
        }
        /// <summary>
        /// Results that arrive while not measuring are dropped entirely, including their time span.
        /// </summary>
        public void Record(CycleResult result)
        {
            if (!measuring || result == null) return;
            // The span ends at the jump completion when there is one, otherwise at the result's
            // elapsed time. Example: StartedAt 5000 and JumpCompletionMs 450 push lastObservedAt
            // to at least 5450.
            long resultSpanMs = result.JumpCompletionMs.HasValue ? result.JumpCompletionMs.Value : result.ElapsedMs;
            lastObservedAt = Math.Max(lastObservedAt, result.StartedAt + Math.Max(0L, resultSpanMs));
            // Only attempts with a jump completion count, and HashSet.Add returns false for an id
            // already seen, so duplicates are skipped. An attempt is valid only if it was also
            // counted as completed.
            if (result.JumpCompletionMs.HasValue && recordedAttempts.Add(result.AttemptId))
            {
                completedCount += 1;
                if (result.JumpConditionsMet) validCount += 1;
            }
        }
        /// <summary>
        /// Closes the running segment into accumulatedMs and disarms, so Arm must be called again
        /// before the next key-down can resume timing.
        /// </summary>
        public void Pause(long timeMs)
        {
            if (!armed) return;
            if (measuring) accumulatedMs += CurrentSegmentMs(timeMs);
            measuring = false;
            armed = false;
        }
        /// <summary>
        /// The parameter shadows the field, hence this.armed. Passing true leaves the meter waiting
        /// for a key-down with all totals at zero.
        /// </summary>
        public void Reset(bool armed)
        {
            this.armed = armed; measuring = false;
            accumulatedMs = 0L; segmentStartedAt = 0L; lastObservedAt = 0L;
            completedCount = 0L; validCount = 0L;
            recordedAttempts.Clear();
        }
        /// <summary>
        /// Adds the running segment to the closed ones. Example: accumulatedMs 2000, segment
        /// started at 10000, Snapshot(10500) gives 2500 ms; with 5 completed that is 5 * 1000 /
        /// 2500 = 2.0 per second.
        /// </summary>
        public TrainingSessionSnapshot Snapshot(long timeMs)
        {
            long elapsedMs = accumulatedMs + (measuring ? CurrentSegmentMs(timeMs) : 0L);
            return new TrainingSessionSnapshot
            {
                ElapsedMs = elapsedMs,
                CompletedCount = completedCount,
                ValidCount = validCount,
                CompletedPerSecond = elapsedMs <= 0L ? (double?)null : completedCount * 1000.0 / elapsedMs,
                ValidPerSecond = elapsedMs <= 0L ? (double?)null : validCount * 1000.0 / elapsedMs,
                WaitingForInput = armed && !measuring,
                IsMeasuring = measuring
            };
        }
        /// <summary>
        /// Uses the later of the caller's time and the last observed time, so a result ending after
        /// timeMs still counts. Example: start 1000, lastObservedAt 1800, timeMs 1500 gives 800.
        /// Clamped to zero if the time precedes the start.
        /// </summary>
        private long CurrentSegmentMs(long timeMs) { return Math.Max(0L, Math.Max(timeMs, lastObservedAt) - segmentStartedAt); }
    }
    /// <summary>
    /// Plain mutable settings; IsValid reports bad values and nothing enforces them on assignment.
    /// </summary>
    public sealed class TrainingOptions
    {
        /// <summary>
        /// Lower bound for TargetCycleMs, shared by IsValid, Read and NormalizedClone.
        /// </summary>
        public const long MinimumCycleMs = 440L;
        public long TargetCycleMs = 440L;
        public long ToleranceMs = 50L;
        public long ChargeToMagnumMinMs = 80L;
        /// <summary>
        /// long.MaxValue is both the default and the fallback that Read and NormalizedClone use for
        /// each stage maximum.
        /// </summary>
        public long ChargeToMagnumMaxMs = long.MaxValue;
        public long MagnumToDoubleMinMs = 180L;
        public long MagnumToDoubleMaxMs = long.MaxValue;
        public long DoubleToReleaseMinMs = 150L;
        public long DoubleToReleaseMaxMs = long.MaxValue;
        public bool GuideSoundEnabled;
        public GuideCueTarget GuideSoundTarget = GuideCueTarget.Jump;
        public bool GuideMagnumSoundEnabled = true;
        public bool GuideDoubleFangSoundEnabled = true;
        public bool GuideDuckingSoundEnabled;
        public bool GuideSwaySoundEnabled;
        public bool GuideJumpSoundEnabled = true;
        public List<Skill> SkillOrder = new List<Skill> { Skill.Magnum, Skill.DoubleFang, Skill.Ducking, Skill.Jump };
        public List<ChartTabKind> TabOrder = new List<ChartTabKind> { ChartTabKind.Timeline, ChartTabKind.Intervals, ChartTabKind.Trend, ChartTabKind.History };

        /// <summary>
        /// LegacySkills has five rows with Ducking and Sway apart. AllSkills has the four rows that
        /// SkillOrder must hold after merging.
        /// </summary>
        private static readonly Skill[] AllSkills = { Skill.Magnum, Skill.DoubleFang, Skill.Ducking, Skill.Jump };
        private static readonly Skill[] LegacySkills = { Skill.Magnum, Skill.DoubleFang, Skill.Ducking, Skill.Sway, Skill.Jump };
        private static readonly ChartTabKind[] AllTabs = { ChartTabKind.Timeline, ChartTabKind.Intervals, ChartTabKind.Trend, ChartTabKind.History };

        /// <summary>
        /// The two order lists are copied into new lists, so editing the clone's lists leaves this
        /// instance untouched. A null list stays null, and nothing is validated.
        /// </summary>
        public TrainingOptions Clone()
        {
            return new TrainingOptions {
                TargetCycleMs = TargetCycleMs, ToleranceMs = ToleranceMs,
                ChargeToMagnumMinMs = ChargeToMagnumMinMs, ChargeToMagnumMaxMs = ChargeToMagnumMaxMs,
                MagnumToDoubleMinMs = MagnumToDoubleMinMs, MagnumToDoubleMaxMs = MagnumToDoubleMaxMs,
                DoubleToReleaseMinMs = DoubleToReleaseMinMs, DoubleToReleaseMaxMs = DoubleToReleaseMaxMs,
                GuideSoundEnabled = GuideSoundEnabled, GuideSoundTarget = GuideSoundTarget,
                GuideMagnumSoundEnabled = GuideMagnumSoundEnabled, GuideDoubleFangSoundEnabled = GuideDoubleFangSoundEnabled,
                GuideDuckingSoundEnabled = GuideDuckingSoundEnabled, GuideSwaySoundEnabled = GuideSwaySoundEnabled,
                GuideJumpSoundEnabled = GuideJumpSoundEnabled, SkillOrder = SkillOrder == null ? null : new List<Skill>(SkillOrder), TabOrder = TabOrder == null ? null : new List<ChartTabKind>(TabOrder)
            };
        }
        /// <summary>
        /// Checks run in a fixed order, and only the first failure's message is returned in error.
        /// On success error is null.
        /// </summary>
        public bool IsValid(out string error)
        {
            if (TargetCycleMs < MinimumCycleMs) { error = "차지 시작 → 점프 목표 시간은 " + MinimumCycleMs + "ms 이상이어야 합니다."; return false; }
            if (ToleranceMs < 0) { error = "허용 오차는 0ms 이상이어야 합니다."; return false; }
            if (ChargeToMagnumMinMs < 0 || MagnumToDoubleMinMs < 0 || DoubleToReleaseMinMs < 0) { error = "차지 시작→매그넘, 매그넘→더블팡, 더블팡→차지 해제의 최소 시간은 각각 0ms 이상이어야 합니다."; return false; }
            if (ChargeToMagnumMaxMs < ChargeToMagnumMinMs || MagnumToDoubleMaxMs < MagnumToDoubleMinMs || DoubleToReleaseMaxMs < DoubleToReleaseMinMs) { error = "각 단계의 최대 시간은 최소 시간 이상이어야 합니다. 최대 시간을 늘리거나 제한 없음을 선택하세요."; return false; }
            if (GuideSoundTarget != GuideCueTarget.Jump && GuideSoundTarget != GuideCueTarget.ChargeRelease) { error = "가이드 소리의 안내 대상은 점프 누름 또는 더킹/스웨이 차지 해제여야 합니다."; return false; }
            if (!IsPermutation(SkillOrder, AllSkills)) { error = "스킬 표시 순서에는 매그넘, 더블팡, 더킹 / 스웨이, 점프 네 행이 중복 없이 포함되어야 합니다."; return false; }
            if (!IsPermutation(TabOrder, AllTabs)) { error = "탭 표시 순서에는 네 탭이 중복 없이 한 번씩 포함되어야 합니다."; return false; }
            error = null; return true;
        }
        
        /// <summary>
        /// A null element yields all defaults. Each attribute that is missing, unparsable or out of
        /// range keeps its default rather than failing the whole read.
        /// </summary>
        public static TrainingOptions Read(System.Xml.XmlElement trainingElement)
        {
            var options = new TrainingOptions();
            if (trainingElement == null) return options;
            long cycleMs;
            // Numbers are parsed with the invariant culture, matching how Write formats them; a
            // target below MinimumCycleMs is ignored.
            if (long.TryParse(trainingElement.GetAttribute("targetCycleMs"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out cycleMs) && cycleMs >= MinimumCycleMs) options.TargetCycleMs = cycleMs;
            long tolerance;
            if (long.TryParse(trainingElement.GetAttribute("toleranceMs"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out tolerance) && tolerance >= 0) options.ToleranceMs = tolerance;
            options.ChargeToMagnumMinMs = ReadMinimum(trainingElement, "chargeToMagnumMinMs", 80);
            options.MagnumToDoubleMinMs = ReadMinimum(trainingElement, "magnumToDoubleMinMs", 180);
            options.DoubleToReleaseMinMs = ReadMinimum(trainingElement, "doubleToReleaseMinMs", 150);
            // Maxima are read after the minima because each must be at least its minimum. Example:
            // min "100" with max "90" leaves the maximum at long.MaxValue.
            options.ChargeToMagnumMaxMs = ReadMaximum(trainingElement, "chargeToMagnumMaxMs", options.ChargeToMagnumMinMs);
            options.MagnumToDoubleMaxMs = ReadMaximum(trainingElement, "magnumToDoubleMaxMs", options.MagnumToDoubleMinMs);
            options.DoubleToReleaseMaxMs = ReadMaximum(trainingElement, "doubleToReleaseMaxMs", options.DoubleToReleaseMinMs);
            bool legacyGuide;
            if (bool.TryParse(trainingElement.GetAttribute("guideSoundEnabled"), out legacyGuide)) options.GuideSoundEnabled = legacyGuide;
            // Accepts the enum name or "1" for ChargeRelease; anything else, including an empty
            // attribute, leaves Jump.
            string soundTarget = trainingElement.GetAttribute("guideSoundTarget").Trim();
            if (soundTarget == "ChargeRelease" || soundTarget == "1") options.GuideSoundTarget = GuideCueTarget.ChargeRelease;
            // When a per-cue flag is absent, its default follows the target: ducking and sway cues
            // default on for ChargeRelease, and the jump cue defaults on for Jump.
            bool chargeGuideDefault = options.GuideSoundTarget == GuideCueTarget.ChargeRelease;
            options.GuideMagnumSoundEnabled = ReadGuideEnabled(trainingElement, "guideMagnumSoundEnabled", true);
            options.GuideDoubleFangSoundEnabled = ReadGuideEnabled(trainingElement, "guideDoubleFangSoundEnabled", true);
            options.GuideDuckingSoundEnabled = ReadGuideEnabled(trainingElement, "guideDuckingSoundEnabled", chargeGuideDefault);
            options.GuideSwaySoundEnabled = ReadGuideEnabled(trainingElement, "guideSwaySoundEnabled", chargeGuideDefault);
            options.GuideJumpSoundEnabled = ReadGuideEnabled(trainingElement, "guideJumpSoundEnabled", !chargeGuideDefault);
            List<Skill> skillOrder = ParseOrder<Skill>(trainingElement.GetAttribute("skillOrder"));
            // A five-row order is merged first. Example: "Sway,Magnum,Ducking,DoubleFang,Jump"
            // becomes Ducking, Magnum, DoubleFang, Jump, which then passes the four-row check.
            if (IsPermutation(skillOrder, LegacySkills)) skillOrder = MergeLegacyChargeRows(skillOrder);
            if (IsPermutation(skillOrder, AllSkills)) options.SkillOrder = skillOrder;
            List<ChartTabKind> tabOrder = ParseOrder<ChartTabKind>(trainingElement.GetAttribute("tabOrder"));
            if (IsPermutation(tabOrder, AllTabs)) options.TabOrder = tabOrder;
            return options;
        }
        public void Write(System.Xml.XmlWriter writer)
        {
            if (writer == null) throw new ArgumentNullException("writer");
            string error;
            // Invalid options are never written; the exception carries IsValid's message. This
            // also guarantees both order lists are non-null for JoinOrder.
            if (!IsValid(out error)) throw new InvalidOperationException(error);
            writer.WriteStartElement("training");
            writer.WriteAttributeString("targetCycleMs", TargetCycleMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("toleranceMs", ToleranceMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("chargeToMagnumMinMs", ChargeToMagnumMinMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("chargeToMagnumMaxMs", ChargeToMagnumMaxMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("magnumToDoubleMinMs", MagnumToDoubleMinMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("magnumToDoubleMaxMs", MagnumToDoubleMaxMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("doubleToReleaseMinMs", DoubleToReleaseMinMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("doubleToReleaseMaxMs", DoubleToReleaseMaxMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("guideSoundEnabled", System.Xml.XmlConvert.ToString(GuideSoundEnabled));
            writer.WriteAttributeString("guideSoundTarget", GuideSoundTarget.ToString());
            writer.WriteAttributeString("guideMagnumSoundEnabled", System.Xml.XmlConvert.ToString(GuideMagnumSoundEnabled));
            writer.WriteAttributeString("guideDoubleFangSoundEnabled", System.Xml.XmlConvert.ToString(GuideDoubleFangSoundEnabled));
            writer.WriteAttributeString("guideDuckingSoundEnabled", System.Xml.XmlConvert.ToString(GuideDuckingSoundEnabled));
            writer.WriteAttributeString("guideSwaySoundEnabled", System.Xml.XmlConvert.ToString(GuideSwaySoundEnabled));
            writer.WriteAttributeString("guideJumpSoundEnabled", System.Xml.XmlConvert.ToString(GuideJumpSoundEnabled));
            writer.WriteAttributeString("skillOrder", JoinOrder(SkillOrder));
            writer.WriteAttributeString("tabOrder", JoinOrder(TabOrder));
            writer.WriteEndElement();
        }
        /// <summary>
        /// Builds fresh defaults and copies over only values that pass the same checks as IsValid.
        /// Each maximum is compared with the normalized minimum. Example: min -5 and max 50 give
        /// min 80, so 50 is rejected and the max stays long.MaxValue.
        /// </summary>
        internal TrainingOptions NormalizedClone()
        {
            var normalized = new TrainingOptions();
            if (TargetCycleMs >= MinimumCycleMs) normalized.TargetCycleMs = TargetCycleMs;
            if (ToleranceMs >= 0) normalized.ToleranceMs = ToleranceMs;
            if (ChargeToMagnumMinMs >= 0) normalized.ChargeToMagnumMinMs = ChargeToMagnumMinMs;
            if (MagnumToDoubleMinMs >= 0) normalized.MagnumToDoubleMinMs = MagnumToDoubleMinMs;
            if (DoubleToReleaseMinMs >= 0) normalized.DoubleToReleaseMinMs = DoubleToReleaseMinMs;
            if (ChargeToMagnumMaxMs >= normalized.ChargeToMagnumMinMs) normalized.ChargeToMagnumMaxMs = ChargeToMagnumMaxMs;
            if (MagnumToDoubleMaxMs >= normalized.MagnumToDoubleMinMs) normalized.MagnumToDoubleMaxMs = MagnumToDoubleMaxMs;
            if (DoubleToReleaseMaxMs >= normalized.DoubleToReleaseMinMs) normalized.DoubleToReleaseMaxMs = DoubleToReleaseMaxMs;
            normalized.GuideSoundEnabled = GuideSoundEnabled;
            // A target other than Jump or ChargeRelease falls back to the default Jump.
            if (IsLegacyGuideTarget(GuideSoundTarget)) normalized.GuideSoundTarget = GuideSoundTarget;
            normalized.GuideMagnumSoundEnabled = GuideMagnumSoundEnabled;
            normalized.GuideDoubleFangSoundEnabled = GuideDoubleFangSoundEnabled;
            normalized.GuideDuckingSoundEnabled = GuideDuckingSoundEnabled;
            normalized.GuideSwaySoundEnabled = GuideSwaySoundEnabled;
            normalized.GuideJumpSoundEnabled = GuideJumpSoundEnabled;
            if (IsPermutation(SkillOrder, AllSkills)) normalized.SkillOrder = new List<Skill>(SkillOrder);
            if (IsPermutation(TabOrder, AllTabs)) normalized.TabOrder = new List<ChartTabKind>(TabOrder);
            return normalized;
        }
        /// <summary>
        /// Negative or unparsable values give the fallback; zero is accepted.
        /// </summary>
        private static long ReadMinimum(System.Xml.XmlElement element, string attribute, long fallback)
        {
            long value;
            return long.TryParse(element.GetAttribute(attribute), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value) && value >= 0 ? value : fallback;
        }
        private static bool IsLegacyGuideTarget(GuideCueTarget target)
        { return target == GuideCueTarget.Jump || target == GuideCueTarget.ChargeRelease; }
        /// <summary>
        /// Anything missing, unparsable or below minimum becomes long.MaxValue rather than an
        /// error.
        /// </summary>
        private static long ReadMaximum(System.Xml.XmlElement element, string attribute, long minimum)
        {
            long value;
            return long.TryParse(element.GetAttribute(attribute), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value) && value >= minimum ? value : long.MaxValue;
        }
        /// <summary>
        /// An absent attribute parses as empty, which bool.TryParse rejects, so the fallback
        /// applies.
        /// </summary>
        private static bool ReadGuideEnabled(System.Xml.XmlElement element, string attribute, bool fallback)
        {
            bool value;
            return bool.TryParse(element.GetAttribute(attribute), out value) ? value : fallback;
        }
        /// <summary>
        /// Replaces whichever of Ducking or Sway comes first with a single Ducking entry and drops
        /// the other, keeping every other skill in place.
        /// </summary>
        private static List<Skill> MergeLegacyChargeRows(IEnumerable<Skill> legacy)
        {
            var merged = new List<Skill>();
            bool mergedChargeRow = false;
            foreach (Skill skill in legacy)
            {
                if (skill == Skill.Ducking || skill == Skill.Sway) { if (!mergedChargeRow) merged.Add(Skill.Ducking); mergedChargeRow = true; }
                else merged.Add(skill);
            }
            return merged;
        }
        /// <summary>
        /// Requires the same count, defined enum values and no duplicates, and every expected value
        /// present, which together make an exact reordering. A null list returns false.
        /// </summary>
        private static bool IsPermutation<T>(IList<T> values, T[] expected) where T : struct
        {
            if (values == null || values.Count != expected.Length) return false;
            var actual = new HashSet<T>();
            foreach (T value in values) { if (!Enum.IsDefined(typeof(T), value) || !actual.Add(value)) return false; }
            foreach (T value in expected) if (!actual.Contains(value)) return false;
            return true;
        }
        /// <summary>
        /// Returns null for blank text or if any token fails, so one bad entry discards the whole
        /// order. Parsing is case-sensitive, and IsDefined rejects numeric tokens that
        /// Enum.TryParse would otherwise accept.
        /// </summary>
        private static List<T> ParseOrder<T>(string text) where T : struct
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var result = new List<T>();
            foreach (string item in text.Split(',')) { T value; if (!Enum.TryParse(item.Trim(), false, out value) || !Enum.IsDefined(typeof(T), value)) return null; result.Add(value); }
            return result;
        }
        /// <summary>
        /// Comma-joined enum names, the format ParseOrder reads back.
        /// </summary>
        private static string JoinOrder<T>(IEnumerable<T> order)
        {
            var values = new List<string>(); foreach (T value in order) values.Add(value.ToString()); return string.Join(",", values.ToArray());
        }
    }
}
