/*
 * Builds a modal settings dialog that edits a TrainingOptions value: the overall goal time and
 * tolerance, the minimum and maximum time for each of three phases, the guide-sound toggles, and
 * the display order of skill rows and chart tabs. The constructor normalizes the incoming options
 * and seeds every control from that copy. While the user types, UpdateGoalPreview and
 * UpdateTimingFeasibility reparse the raw text of the numeric inputs and rewrite the preview
 * labels, but never change the inputs. Only Apply builds a new TrainingOptions, and it publishes
 * that object through SelectedOptions only if IsValid accepts it. When sharedAttackKey is set, the
 * second phase is locked out of editing and left out of the feasibility checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace MagPang
{
    /// <summary>
    /// The form owns both Font objects it creates and releases them in Dispose. Every other control
    /// is a child of the form's control tree.
    /// </summary>
    internal sealed class TrainingSettingsForm : Form
    {
        /// <summary>
        /// Goal time input. Its Minimum is TrainingOptions.MinimumCycleMs, so the spinner cannot go
        /// below the cycle floor.
        /// </summary>
        private readonly NumericUpDown targetInput;
        private readonly NumericUpDown toleranceInput;
        /// <summary>
        /// These three hold each phase's minimum time. The Max inputs below pair with them one to
        /// one, and each Max input can be overridden by its matching Unlimited checkbox.
        /// </summary>
        private readonly NumericUpDown chargeToMagnumInput;
        private readonly NumericUpDown magnumToDoubleInput;
        private readonly NumericUpDown doubleToReleaseInput;
        private readonly NumericUpDown chargeToMagnumMaxInput;
        private readonly NumericUpDown magnumToDoubleMaxInput;
        private readonly NumericUpDown doubleToReleaseMaxInput;
        /// <summary>
        /// When one of these is checked, the phase maximum is read and saved as long.MaxValue,
        /// which is the sentinel for no limit, instead of the Max input's value.
        /// </summary>
        private readonly CheckBox chargeToMagnumUnlimitedInput;
        private readonly CheckBox magnumToDoubleUnlimitedInput;
        private readonly CheckBox doubleToReleaseUnlimitedInput;
        /// <summary>
        /// Master guide-sound switch. UpdateGuideSoundEnabled enables or disables the five
        /// per-sound checkboxes below it to match this one.
        /// </summary>
        private readonly CheckBox guideSoundEnabledInput;
        private readonly CheckBox guideMagnumSoundEnabledInput;
        private readonly CheckBox guideDoubleFangSoundEnabledInput;
        private readonly CheckBox guideDuckingSoundEnabledInput;
        private readonly CheckBox guideSwaySoundEnabledInput;
        private readonly CheckBox guideJumpSoundEnabledInput;
        /// <summary>
        /// rangeLabel and rateLabel are rewritten by UpdateGoalPreview, and feasibilityLabel by
        /// UpdateTimingFeasibility. None of them has fixed text.
        /// </summary>
        private readonly Label rangeLabel;
        private readonly Label rateLabel;
        private readonly Label feasibilityLabel;
        /// <summary>
        /// The items are OrderItem instances. Their order in the list is the order Apply writes
        /// into SkillOrder and TabOrder.
        /// </summary>
        private readonly ListBox skillList;
        private readonly ListBox tabList;
        private readonly Font bodyFont;
        private readonly Font headingFont;
        /// <summary>
        /// This flag is fixed for the life of the form. When true, phase 2 is disabled, both
        /// feasibility checks skip phase 2, and different help text is chosen.
        /// </summary>
        private readonly bool sharedAttackKey;
        /// <summary>
        /// Starts as a separate clone of the normalized input, so a caller that reads it after
        /// Cancel gets the starting values. Apply replaces it only after validation passes.
        /// </summary>
        public TrainingOptions SelectedOptions { get; private set; }
        internal bool PreviewOnly { get; set; }
        /// <summary>
        /// When PreviewOnly is true, showing the form does not take focus away from the active
        /// window.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return PreviewOnly || base.ShowWithoutActivation; } }

        public TrainingSettingsForm(TrainingOptions options, bool sharedAttackKey = false)
        {
            this.sharedAttackKey = sharedAttackKey;
            // A null argument falls back to default options. Normalizing first matters because
            // these values go straight into NumericUpDown.Value and the unlimited checkboxes.
            TrainingOptions current = (options ?? new TrainingOptions()).NormalizedClone();
            SelectedOptions = current.Clone();

            Text = "훈련 설정";
            // MinimumSize is copied from Size right after ClientSize is set, so the window cannot
            // be shrunk below its initial outer size.
            ClientSize = new Size(840, 810);
            MinimumSize = Size;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            BackColor = Palette.Background;
            ForeColor = Palette.Text;
            AutoScaleMode = AutoScaleMode.Dpi;

            bodyFont = new Font("Malgun Gothic", 9.5f);
            headingFont = new Font("Malgun Gothic", 15f, FontStyle.Bold);
            Font = bodyFont;

            // The root has two rows. The first takes all remaining height for the scrolling
            // content, and the second is a fixed 46px strip for the footer buttons.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 2 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
            Controls.Add(root);
            Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = new Padding(0) };
            root.Controls.Add(scroll, 0, 0);

            // The content panel is docked to the top with a fixed height inside an AutoScroll
            // panel, so the scroll panel shows a scrollbar when the window is shorter than 1012px.
            // The fixed rows add up to 42+178+312+226+40 = 798px, which leaves about 214px for the
            // two order lists in the last row.
            TableLayoutPanel content = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 1012,
                ColumnCount = 1,
                RowCount = 6
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 178f));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 312f));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 226f));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            scroll.Controls.Add(content);

            Label heading = MakeLabel("훈련 목표와 표시 순서", Palette.Text);
            heading.Font = headingFont;
            content.Controls.Add(heading, 0, 0);

            TableLayoutPanel goalPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Palette.Card,
                Padding = new Padding(12, 8, 12, 8),
                ColumnCount = 2,
                RowCount = 5,
                Margin = new Padding(0, 0, 0, 8)
            };
            goalPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            goalPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            goalPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
            goalPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            goalPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            goalPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            goalPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            goalPanel.Controls.Add(MakeLabel("차지 시작 → 점프 목표 시간", Palette.Text), 0, 0);
            goalPanel.Controls.Add(MakeLabel("허용 오차 (±)", Palette.Text), 1, 0);
            // The tolerance input gets a Minimum of 0, while the goal input is floored at
            // MinimumCycleMs. TryReadTimeInput applies the same two floors when it parses the raw
            // text.
            targetInput = MakeTimeInput("targetCycleInput", "차지 시작부터 점프 누름까지 목표 시간 밀리초", TrainingOptions.MinimumCycleMs, current.TargetCycleMs);
            toleranceInput = MakeTimeInput("toleranceInput", "목표 시간의 허용 오차 밀리초", 0, current.ToleranceMs);
            goalPanel.Controls.Add(MakeTimeInputRow(targetInput), 0, 1);
            goalPanel.Controls.Add(MakeTimeInputRow(toleranceInput), 1, 1);
            rangeLabel = MakeLabel(string.Empty, Palette.Accent);
            rangeLabel.Name = "goalRangeLabel";
            goalPanel.Controls.Add(rangeLabel, 0, 2);
            goalPanel.SetColumnSpan(rangeLabel, 2);
            rateLabel = MakeLabel(string.Empty, Palette.Muted);
            goalPanel.Controls.Add(rateLabel, 0, 3);
            goalPanel.SetColumnSpan(rateLabel, 2);
            goalPanel.Controls.Add(MakeLabel("허용 범위의 하한은 440ms입니다. 오차는 목표 시간의 양쪽에 적용됩니다.\r\n440ms 미만 목표 입력은 440ms로, 음수 오차는 0ms로 보정됩니다.", Palette.Muted), 0, 4);
            // The help label created on the line above has no local variable, so it is fetched as
            // the last control added and made to span both columns.
            goalPanel.SetColumnSpan(goalPanel.Controls[goalPanel.Controls.Count - 1], 2);
            targetInput.ValueChanged += delegate { UpdateGoalPreview(); };
            toleranceInput.ValueChanged += delegate { UpdateGoalPreview(); };
            // TextChanged is handled along with ValueChanged because NumericUpDown updates Value
            // only once the text is committed. This keeps the preview in step with each keystroke.
            targetInput.TextChanged += delegate { UpdateGoalPreview(); };
            toleranceInput.TextChanged += delegate { UpdateGoalPreview(); };
            // Fills the range and rate labels once before the form is shown. It also calls
            // UpdateTimingFeasibility, which returns early here because feasibilityLabel has not
            // been created yet.
            UpdateGoalPreview();
            content.Controls.Add(goalPanel, 0, 1);

            TableLayoutPanel phasePanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Palette.Card,
                Padding = new Padding(12, 8, 12, 8),
                ColumnCount = 2,
                RowCount = 7,
                Margin = new Padding(0, 0, 0, 8)
            };
            phasePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            phasePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 450f));
            phasePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
            phasePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            phasePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            phasePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            phasePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            phasePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));
            phasePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Label phaseHeading = MakeLabel("단계별 허용 범위 · 최소 ~ 최대 시간 (양쪽 경계 포함)", Palette.Text);
            phasePanel.Controls.Add(phaseHeading, 0, 0);
            phasePanel.SetColumnSpan(phaseHeading, 2);
            phasePanel.Controls.Add(MakeLabel("1단계 · 차지 시작 → 매그넘 누름", Palette.Text), 0, 1);
            phasePanel.Controls.Add(MakeLabel("2단계 · 매그넘 누름 → 더블팡 누름", Palette.Text), 0, 2);
            phasePanel.Controls.Add(MakeLabel("3단계 · 더블팡 누름 → 차지키 해제", Palette.Text), 0, 3);
            chargeToMagnumInput = MakeTimeInput("chargeToMagnumMinInput", "차지 시작부터 매그넘 펀치를 누르기까지 최소 시간 밀리초", 0L, current.ChargeToMagnumMinMs);
            magnumToDoubleInput = MakeTimeInput("magnumToDoubleMinInput", "매그넘 펀치부터 더블팡을 누르기까지 최소 시간 밀리초", 0L, current.MagnumToDoubleMinMs);
            doubleToReleaseInput = MakeTimeInput("doubleToReleaseMinInput", "더블팡 누름부터 차지키 해제까지 최소 시간 밀리초", 0L, current.DoubleToReleaseMinMs);
            // The trailing numbers are fallback values shown in a Max input when the stored
            // maximum is unlimited. MakeMaximumTimeInput raises the fallback to at least the phase
            // minimum.
            chargeToMagnumMaxInput = MakeMaximumTimeInput("chargeToMagnumMaxInput", "차지 시작부터 매그넘 펀치를 누르기까지 최대 시간 밀리초", current.ChargeToMagnumMinMs, current.ChargeToMagnumMaxMs, 150L);
            magnumToDoubleMaxInput = MakeMaximumTimeInput("magnumToDoubleMaxInput", "매그넘 펀치부터 더블팡을 누르기까지 최대 시간 밀리초", current.MagnumToDoubleMinMs, current.MagnumToDoubleMaxMs, 300L);
            doubleToReleaseMaxInput = MakeMaximumTimeInput("doubleToReleaseMaxInput", "더블팡 누름부터 차지키 해제까지 최대 시간 밀리초", current.DoubleToReleaseMinMs, current.DoubleToReleaseMaxMs, 300L);
            chargeToMagnumUnlimitedInput = MakeUnlimitedInput("chargeToMagnumUnlimitedInput", current.ChargeToMagnumMaxMs);
            magnumToDoubleUnlimitedInput = MakeUnlimitedInput("magnumToDoubleUnlimitedInput", current.MagnumToDoubleMaxMs);
            doubleToReleaseUnlimitedInput = MakeUnlimitedInput("doubleToReleaseUnlimitedInput", current.DoubleToReleaseMaxMs);
            // MakeRangeInputRow also wires each Unlimited checkbox to enable or disable its Max
            // input and to rerun the feasibility check.
            phasePanel.Controls.Add(MakeRangeInputRow(chargeToMagnumInput, chargeToMagnumMaxInput, chargeToMagnumUnlimitedInput), 1, 1);
            phasePanel.Controls.Add(MakeRangeInputRow(magnumToDoubleInput, magnumToDoubleMaxInput, magnumToDoubleUnlimitedInput), 1, 2);
            phasePanel.Controls.Add(MakeRangeInputRow(doubleToReleaseInput, doubleToReleaseMaxInput, doubleToReleaseUnlimitedInput), 1, 3);
            // This runs after MakeRangeInputRow, so it overrides the Enabled state set there for
            // phase 2. In shared-key mode all three phase-2 controls stay disabled, although Apply
            // still saves their values.
            magnumToDoubleInput.Enabled = !sharedAttackKey;
            magnumToDoubleMaxInput.Enabled = !sharedAttackKey && !magnumToDoubleUnlimitedInput.Checked;
            magnumToDoubleUnlimitedInput.Enabled = !sharedAttackKey;
            Label attackModeLabel = MakeLabel(sharedAttackKey ? "공용키: 2단계는 함께 입력으로 통과" : "개별키: 세 단계의 최소·최대 시간을 각각 판정합니다.", sharedAttackKey ? Palette.Accent : Palette.Muted);
            attackModeLabel.Name = "sharedAttackModeLabel";
            phasePanel.Controls.Add(attackModeLabel, 0, 4);
            phasePanel.SetColumnSpan(attackModeLabel, 2);
            Label rulesLabel = MakeLabel("차지키는 더킹/스웨이입니다. 차지 유지 300ms · 점프→다음 차지 30ms는 고정입니다.\r\n" +
                (sharedAttackKey ? "공용키의 1·3단계는 최소 이상·최대 이하일 때 통과합니다. 최대만 '제한 없음'으로 바꿀 수 있습니다.\r\n"
                : "각 단계는 최소 이상·최대 이하일 때 통과합니다. '제한 없음'은 최대 시간만 해제합니다.\r\n") +
                "해제 후 점프 순서를 지키며 전체 목표 하한은 440ms입니다. 최대 시간은 최소 시간 이상이어야 합니다.", Palette.Muted);
            rulesLabel.Name = "fixedTimingRulesLabel";
            phasePanel.Controls.Add(rulesLabel, 0, 5);
            phasePanel.SetColumnSpan(rulesLabel, 2);
            feasibilityLabel = MakeLabel(string.Empty, Palette.Muted);
            feasibilityLabel.Name = "timingFeasibilityLabel";
            phasePanel.Controls.Add(feasibilityLabel, 0, 6);
            phasePanel.SetColumnSpan(feasibilityLabel, 2);
            // Both ValueChanged and TextChanged are handled for the same reason as for the goal
            // inputs, so the verdict updates while the user is still typing.
            foreach (NumericUpDown input in new[] { chargeToMagnumInput, magnumToDoubleInput, doubleToReleaseInput, chargeToMagnumMaxInput, magnumToDoubleMaxInput, doubleToReleaseMaxInput }) {
                input.ValueChanged += delegate { UpdateTimingFeasibility(); };
                input.TextChanged += delegate { UpdateTimingFeasibility(); };
            }
            // This is the first call that does real work, because feasibilityLabel now exists. The
            // call from UpdateGoalPreview earlier in the constructor returned at the null check.
            UpdateTimingFeasibility();
            content.Controls.Add(phasePanel, 0, 2);

            TableLayoutPanel guidePanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Palette.Card,
                Padding = new Padding(12, 8, 12, 8),
                ColumnCount = 2,
                RowCount = 6,
                Margin = new Padding(0, 0, 0, 8)
            };
            guidePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            guidePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            guidePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            guidePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            guidePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            guidePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            guidePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            guidePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // The master checkbox is built inline rather than through MakeGuideSoundCheckBox
            // because its AccessibleName differs from its visible text.
            guideSoundEnabledInput = new CheckBox {
                Name = "guideSoundEnabledInput",
                Text = "가이드 소리 사용",
                Checked = current.GuideSoundEnabled,
                Dock = DockStyle.Fill,
                ForeColor = Palette.Text,
                Margin = new Padding(0),
                AccessibleName = "측정 중 가이드 소리 사용"
            };
            guideMagnumSoundEnabledInput = MakeGuideSoundCheckBox("guideMagnumSoundEnabledInput", "매그넘 펀치 누름 안내", current.GuideMagnumSoundEnabled);
            guideDoubleFangSoundEnabledInput = MakeGuideSoundCheckBox("guideDoubleFangSoundEnabledInput", "더블팡 누름 안내", current.GuideDoubleFangSoundEnabled);
            guideDuckingSoundEnabledInput = MakeGuideSoundCheckBox("guideDuckingSoundEnabledInput", "더킹 차지 해제 안내", current.GuideDuckingSoundEnabled);
            guideSwaySoundEnabledInput = MakeGuideSoundCheckBox("guideSwaySoundEnabledInput", "스웨이 차지 해제 안내", current.GuideSwaySoundEnabled);
            guideJumpSoundEnabledInput = MakeGuideSoundCheckBox("guideJumpSoundEnabledInput", "점프 누름 안내", current.GuideJumpSoundEnabled);
            guideSoundEnabledInput.CheckedChanged += delegate { UpdateGuideSoundEnabled(); };
            guidePanel.Controls.Add(guideSoundEnabledInput, 0, 0);
            guidePanel.SetColumnSpan(guideSoundEnabledInput, 2);
            guidePanel.Controls.Add(guideMagnumSoundEnabledInput, 0, 1);
            guidePanel.Controls.Add(guideDoubleFangSoundEnabledInput, 1, 1);
            guidePanel.Controls.Add(guideDuckingSoundEnabledInput, 0, 2);
            guidePanel.Controls.Add(guideSwaySoundEnabledInput, 1, 2);
            guidePanel.Controls.Add(guideJumpSoundEnabledInput, 0, 3);
            // Sets the initial enabled state of the five sub-checkboxes. The CheckedChanged
            // handler above only covers later toggles.
            UpdateGuideSoundEnabled();
            Label guideSoundLabel = MakeLabel(sharedAttackKey
                ? "공용키: 매그넘·더블팡은 차지 시작 + 1단계 최소 시간에 함께 안내합니다.\r\n최대 시간은 안내 박자를 옮기지 않습니다. 더킹·스웨이 해제와 점프는 시작 + 목표 시간입니다."
                : "차지 시작 기준: 매그넘은 1단계 최소, 더블팡은 1+2단계 최소 시간에 안내합니다.\r\n최대 시간은 안내 박자를 옮기지 않습니다. 더킹·스웨이 해제와 점프는 시작 + 목표 시간입니다.", Palette.Accent);
            guideSoundLabel.Name = "guideSoundTimingLabel";
            guidePanel.Controls.Add(guideSoundLabel, 0, 4);
            guidePanel.SetColumnSpan(guideSoundLabel, 2);
            Label guideSoundDetailLabel = MakeLabel("더킹·스웨이는 현재 차지 중인 키의 해제음만 울립니다. 각 소리를 따로 켜거나 끌 수 있습니다.\r\n안내음은 입력을 대신하지 않습니다. 성공 판정은 점프 누름 기준입니다.", Palette.Muted);
            guidePanel.Controls.Add(guideSoundDetailLabel, 0, 5);
            guidePanel.SetColumnSpan(guideSoundDetailLabel, 2);
            content.Controls.Add(guidePanel, 0, 3);

            Label safetyLabel = MakeLabel("조기 재차지는 새 사이클의 실패이며 이전 완료 판정은 유지합니다.\r\n아래 순서는 표시만 바꿉니다. 더킹·스웨이의 실제 키 매핑은 각각 유지됩니다.", Palette.Muted);
            content.Controls.Add(safetyLabel, 0, 4);

            TableLayoutPanel lists = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0)
            };
            lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            lists.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            skillList = MakeList("스킬 행 표시 순서");
            // Each enum value is wrapped in an OrderItem so the list can display its label while
            // keeping the value to cast back in Apply.
            foreach (Skill skill in current.SkillOrder) skillList.Items.Add(new OrderItem { Value = skill, Label = SkillLabel(skill) });
            tabList = MakeList("탭 표시 순서");
            foreach (ChartTabKind tab in current.TabOrder) tabList.Items.Add(new OrderItem { Value = tab, Label = TabLabel(tab) });

            lists.Controls.Add(MakeOrderPanel("스킬 행 순서", skillList, new Padding(0, 0, 8, 0)), 0, 0);
            lists.Controls.Add(MakeOrderPanel("탭 순서", tabList, new Padding(8, 0, 0, 0)), 1, 0);
            content.Controls.Add(lists, 0, 5);

            FlowLayoutPanel footer = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 12, 0, 0), Margin = new Padding(0) };
            // Cancel closes the dialog through its DialogResult alone. Apply has no DialogResult,
            // so pressing it or Enter (it is the AcceptButton) leaves the form open until the
            // Apply handler validates and closes it.
            Button cancel = MakeButton("취소", 92); cancel.DialogResult = DialogResult.Cancel;
            Button apply = MakeButton("적용", 92); apply.BackColor = Palette.Accent; apply.ForeColor = Palette.Background; apply.Click += Apply;
            // The footer flows right to left, so Cancel, added first, sits at the far right and
            // Apply sits to its left.
            footer.Controls.Add(cancel); footer.Controls.Add(apply);
            root.Controls.Add(footer, 0, 1);
            AcceptButton = apply; CancelButton = cancel;
        }

        protected override void Dispose(bool disposing)
        {
            // The base class disposes the child controls first. After that nothing still uses the
            // two fonts, and they are released.
            base.Dispose(disposing);
            if (disposing)
            {
                if (headingFont != null) headingFont.Dispose();
                if (bodyFont != null) bodyFont.Dispose();
            }
        }

        /// <summary>
        /// Parses the raw text of the goal and tolerance inputs, then shows either a warning or the
        /// accepted range and the cycles-per-second figure. It always finishes by calling
        /// UpdateTimingFeasibility, because the feasibility verdict depends on the same two
        /// numbers.
        /// </summary>
        private void UpdateGoalPreview()
        {
            long target;
            long tolerance;
            // The parse uses the same floors as the spinners: MinimumCycleMs for the goal and 0
            // for the tolerance. Text that is fractional, below the floor or not a number takes
            // the warning path.
            if (!TryReadTimeInput(targetInput, TrainingOptions.MinimumCycleMs, out target)
                || !TryReadTimeInput(toleranceInput, 0L, out tolerance))
            {
                rangeLabel.Text = "목표는 440ms 이상, 허용 오차는 0ms 이상으로 입력하세요.";
                rangeLabel.ForeColor = Palette.Warning;
                rateLabel.Text = "사이클 시간 환산: — (다음 차지 대기 제외, 실제 CPS와 별도)";
                UpdateTimingFeasibility();
                return;
            }

            rangeLabel.ForeColor = Palette.Accent;
            // TrainingGoal computes the lower and upper bounds. The same UpperBound call is what
            // UpdateTimingFeasibility compares against.
            rangeLabel.Text = "허용 범위: " + TrainingGoal.LowerBound(target, tolerance)
                .ToString("N0", CultureInfo.CurrentCulture) + " ~ "
                + TrainingGoal.UpperBound(target, tolerance).ToString("N0", CultureInfo.CurrentCulture) + "ms";
            // The rate is 1000 divided by the goal in milliseconds. For example, a 500ms goal
            // gives 2, and 750ms gives 1.333.
            double perSecond = 1000.0 / target;
            // Below 0.001 the fixed "0.###" format would print 0. Scientific notation is used
            // instead; a 2,000,000ms goal gives 0.0005, shown as "5E-4".
            string format = perSecond >= 0.001 ? "0.###" : "0.###E+0";
            rateLabel.Text = "사이클 시간 환산: 약 " + perSecond.ToString(format, CultureInfo.CurrentCulture)
                + "회/초 · 1000 ÷ 목표(ms), 다음 차지 대기 제외";
            UpdateTimingFeasibility();
        }

        /// <summary>
        /// Checks whether the goal range can be reached given the phase limits. The checks run in a
        /// fixed order, and the first failure writes its warning and returns: unparsable input,
        /// then a maximum below its minimum, then a maximum total under 300ms, then a required
        /// minimum above the goal's upper bound. It only writes feasibilityLabel and never blocks
        /// Apply.
        /// </summary>
        private void UpdateTimingFeasibility()
        {
            // Returns early when called during construction before feasibilityLabel is assigned.
            // UpdateGoalPreview and the input change handlers can run that early.
            if (feasibilityLabel == null) return;
            long target;
            long tolerance;
            long chargeToMagnumMinimum;
            // The phase-2 values start at 0 because in shared-key mode they are never read. Zeros
            // leave the max-below-min comparison false and add nothing to either sum.
            long magnumToDoubleMinimum = 0;
            long doubleToReleaseMinimum;
            long chargeToMagnumMaximum;
            long magnumToDoubleMaximum = 0;
            long doubleToReleaseMaximum;
            if (!TryReadTimeInput(targetInput, TrainingOptions.MinimumCycleMs, out target)
                || !TryReadTimeInput(toleranceInput, 0L, out tolerance)
                || !TryReadTimeInput(chargeToMagnumInput, 0L, out chargeToMagnumMinimum)
                || (!sharedAttackKey && !TryReadTimeInput(magnumToDoubleInput, 0L, out magnumToDoubleMinimum))
                || !TryReadTimeInput(doubleToReleaseInput, 0L, out doubleToReleaseMinimum)
                || !TryReadMaximumInput(chargeToMagnumMaxInput, chargeToMagnumUnlimitedInput, out chargeToMagnumMaximum)
                || (!sharedAttackKey && !TryReadMaximumInput(magnumToDoubleMaxInput, magnumToDoubleUnlimitedInput, out magnumToDoubleMaximum))
                || !TryReadMaximumInput(doubleToReleaseMaxInput, doubleToReleaseUnlimitedInput, out doubleToReleaseMaximum))
            {
                feasibilityLabel.Text = "목표는 440ms 이상, 오차와 각 최소·최대 시간은 0ms 이상의 정수로 입력하세요.";
                feasibilityLabel.ForeColor = Palette.Warning;
                return;
            }
            if (chargeToMagnumMaximum < chargeToMagnumMinimum
                || magnumToDoubleMaximum < magnumToDoubleMinimum
                || doubleToReleaseMaximum < doubleToReleaseMinimum)
            {
                feasibilityLabel.Text = "각 단계의 최대 시간은 최소 시간 이상이어야 합니다.\r\n"
                    + "최대 시간을 늘리거나 제한 없음을 선택하세요. 입력값은 유지됩니다.";
                feasibilityLabel.ForeColor = Palette.Warning;
                return;
            }
            // The sum is done in decimal because up to three unlimited maximums of long.MaxValue
            // would overflow a long.
            decimal maximumPhaseTotal = (decimal)chargeToMagnumMaximum
                + magnumToDoubleMaximum
                + doubleToReleaseMaximum;
            // The phase maximums must together cover the fixed 300ms charge hold. For example,
            // maximums of 100, 100 and 90 give 290, which is reported as unreachable.
            if (maximumPhaseTotal < 300m)
            {
                feasibilityLabel.Text = "목표 통과 불가: 단계별 최대 합계 "
                    + maximumPhaseTotal.ToString("N0", CultureInfo.CurrentCulture)
                    + "ms < 차지 유지 300ms.\r\n"
                    + "최대 시간을 늘리거나 제한 없음을 선택하세요. 입력값은 유지됩니다.";
                feasibilityLabel.ForeColor = Palette.Warning;
                return;
            }
            // The shortest possible completion is the larger of the phase-minimum sum and the
            // 300ms hold, and never less than MinimumCycleMs. For example, minimums of 100, 50 and
            // 200 sum to 350, which beats 300 but is still floored at MinimumCycleMs if that is
            // higher.
            decimal requiredMinimum = Math.Max(TrainingOptions.MinimumCycleMs, Math.Max(300m, (decimal)chargeToMagnumMinimum
                + magnumToDoubleMinimum + doubleToReleaseMinimum));
            long upperBound = TrainingGoal.UpperBound(target, tolerance);
            if (requiredMinimum > upperBound)
            {
                feasibilityLabel.Text = "목표 통과 불가: 최소 완료 "
                    + requiredMinimum.ToString("N0", CultureInfo.CurrentCulture)
                    + "ms > 목표 상한 " + upperBound.ToString("N0", CultureInfo.CurrentCulture)
                    + "ms.\r\n목표·오차 또는 단계별 최소 시간을 조정하세요. 입력값은 유지됩니다.";
                feasibilityLabel.ForeColor = Palette.Warning;
                return;
            }
            feasibilityLabel.Text = "연계 최소 합계와 440ms 하한을 반영한 필요 시간: "
                + requiredMinimum.ToString("N0", CultureInfo.CurrentCulture) + "ms\r\n"
                + (sharedAttackKey ? "목표 범위에서 완료할 수 있습니다. 2단계는 제외하며 1·3단계 범위와 입력 순서를 검사합니다."
                                   : "목표 범위에서 완료할 수 있습니다. 각 단계의 최소·최대 시간과 입력 순서를 함께 검사합니다.");
            feasibilityLabel.ForeColor = Palette.Muted;
        }

        /// <summary>
        /// An Unlimited checkbox short-circuits the read, so value keeps long.MaxValue and the
        /// method returns true. Otherwise the Max input's text must parse as a whole number of at
        /// least 0.
        /// </summary>
        private static bool TryReadMaximumInput(NumericUpDown input, CheckBox unlimitedInput, out long value)
        {
            value = long.MaxValue;
            return unlimitedInput.Checked || TryReadTimeInput(input, 0L, out value);
        }

        /// <summary>
        /// Parses the input's visible text rather than its Value, so it sees typed but uncommitted
        /// edits. NumberStyles.Number with the current culture accepts the thousands separators the
        /// spinner displays; for example, "1,234" gives 1234. Text such as "12.5", text below the
        /// minimum, or text above long.MaxValue returns false, with value left at 0.
        /// </summary>
        private static bool TryReadTimeInput(NumericUpDown input, long minimum, out long value)
        {
            value = 0L;
            decimal parsed;
            if (!decimal.TryParse(input.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed)
                || parsed < minimum || parsed > long.MaxValue || decimal.Truncate(parsed) != parsed) return false;
            value = decimal.ToInt64(parsed);
            return true;
        }

        /// <summary>
        /// Reads the committed Value of each spinner, not its text, and maps each checked Unlimited
        /// box to long.MaxValue. If IsValid rejects the result, a warning box is shown and the
        /// dialog stays open with all edits kept. On success SelectedOptions is replaced, the
        /// result becomes OK, and the form closes.
        /// </summary>
        private void Apply(object sender, EventArgs e)
        {
            TrainingOptions options = new TrainingOptions
            {
                TargetCycleMs = decimal.ToInt64(targetInput.Value),
                ToleranceMs = decimal.ToInt64(toleranceInput.Value),
                ChargeToMagnumMinMs = decimal.ToInt64(chargeToMagnumInput.Value),
                ChargeToMagnumMaxMs = chargeToMagnumUnlimitedInput.Checked
                    ? long.MaxValue : decimal.ToInt64(chargeToMagnumMaxInput.Value),
                MagnumToDoubleMinMs = decimal.ToInt64(magnumToDoubleInput.Value),
                MagnumToDoubleMaxMs = magnumToDoubleUnlimitedInput.Checked
                    ? long.MaxValue : decimal.ToInt64(magnumToDoubleMaxInput.Value),
                DoubleToReleaseMinMs = decimal.ToInt64(doubleToReleaseInput.Value),
                DoubleToReleaseMaxMs = doubleToReleaseUnlimitedInput.Checked
                    ? long.MaxValue : decimal.ToInt64(doubleToReleaseMaxInput.Value),
                GuideSoundEnabled = guideSoundEnabledInput.Checked,
                GuideSoundTarget = SelectedOptions.GuideSoundTarget,
                GuideMagnumSoundEnabled = guideMagnumSoundEnabledInput.Checked,
                GuideDoubleFangSoundEnabled = guideDoubleFangSoundEnabledInput.Checked,
                GuideDuckingSoundEnabled = guideDuckingSoundEnabledInput.Checked,
                GuideSwaySoundEnabled = guideSwaySoundEnabledInput.Checked,
                GuideJumpSoundEnabled = guideJumpSoundEnabledInput.Checked,
                SkillOrder = new List<Skill>(), TabOrder = new List<ChartTabKind>()
            };
            // The list's current item order becomes the saved order. The boxed enum values are
            // cast back from each OrderItem.
            foreach (OrderItem item in skillList.Items) options.SkillOrder.Add((Skill)item.Value);
            foreach (OrderItem item in tabList.Items) options.TabOrder.Add((ChartTabKind)item.Value);
            string error;
            if (!options.IsValid(out error)) { MessageBox.Show(this, error, "설정 확인", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            SelectedOptions = options; DialogResult = DialogResult.OK; Close();
        }

        /// <summary>
        /// NumericUpDown requires the initial value to lie between Minimum and Maximum, so the
        /// values passed in must already be at least the given minimum. Maximum is set to
        /// long.MaxValue so the spinner can hold any non-negative long.
        /// </summary>
        private static NumericUpDown MakeTimeInput(string name, string accessibleName, long minimum, long value)
        {
            return new NumericUpDown {
                Name = name, Minimum = minimum, Maximum = long.MaxValue, Value = value,
                DecimalPlaces = 0, Increment = 10, ThousandsSeparator = true,
                BackColor = Palette.Inset, ForeColor = Palette.Text, BorderStyle = BorderStyle.FixedSingle,
                Width = 252, Anchor = AnchorStyles.Left,
                AccessibleName = accessibleName
            };
        }

        /// <summary>
        /// Enables or disables the five sub-checkboxes to match the master switch, without changing
        /// whether they are checked. Apply therefore still saves their checked state when the
        /// master is off.
        /// </summary>
        private void UpdateGuideSoundEnabled()
        {
            foreach (CheckBox input in new [] {
                guideMagnumSoundEnabledInput, guideDoubleFangSoundEnabledInput,
                guideDuckingSoundEnabledInput, guideSwaySoundEnabledInput,
                guideJumpSoundEnabledInput
            }) input.Enabled = guideSoundEnabledInput.Checked;
        }

        /// <summary>
        /// When the stored maximum is the long.MaxValue sentinel, the input shows max(minimum,
        /// fallback) instead. This gives a finite starting point if the user clears Unlimited; for
        /// example, a minimum of 200 with a fallback of 150 shows 200. The input's own floor is 0,
        /// not the phase minimum, so a maximum below the minimum is left for the feasibility check
        /// to flag.
        /// </summary>
        private static NumericUpDown MakeMaximumTimeInput(string name, string accessibleName, long minimum, long maximum, long fallback)
        {
            long value = maximum == long.MaxValue ? Math.Max(minimum, fallback) : maximum;
            return MakeTimeInput(name, accessibleName, 0L, value);
        }

        /// <summary>
        /// Starts checked exactly when the stored maximum is the long.MaxValue sentinel that Apply
        /// writes for an unlimited phase.
        /// </summary>
        private static CheckBox MakeUnlimitedInput(string name, long maximum)
        {
            return new CheckBox {
                Name = name, Text = "제한 없음", Checked = maximum == long.MaxValue,
                AutoSize = true, ForeColor = Palette.Text, Margin = new Padding(5, 4, 0, 0),
                AccessibleName = "단계 최대 시간 제한 없음"
            };
        }

        /// <summary>
        /// This is an instance method because its CheckedChanged handler calls
        /// UpdateTimingFeasibility. The Max input is editable only while Unlimited is unchecked and
        /// the checkbox itself is enabled.
        /// </summary>
        private Control MakeRangeInputRow(NumericUpDown minimum, NumericUpDown maximum, CheckBox unlimited)
        {
            FlowLayoutPanel row = new FlowLayoutPanel {
                Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0)
            };
            // Both widths are set here, overriding the 252px default from MakeTimeInput, so the
            // minimum, maximum and checkbox fit on one row of the 450px column.
            minimum.Width = 100;
            maximum.Width = 100;
            row.Controls.Add(MakeRangePartLabel("최소", new Padding(0, 6, 4, 0)));
            row.Controls.Add(minimum);
            row.Controls.Add(MakeRangePartLabel("~ 최대", new Padding(3, 6, 4, 0)));
            row.Controls.Add(maximum);
            row.Controls.Add(MakeRangePartLabel("ms", new Padding(2, 6, 0, 0)));
            row.Controls.Add(unlimited);
            maximum.Enabled = !unlimited.Checked && unlimited.Enabled;
            unlimited.CheckedChanged += delegate {
                maximum.Enabled = !unlimited.Checked && unlimited.Enabled;
                UpdateTimingFeasibility();
            };
            return row;
        }

        private static Label MakeRangePartLabel(string text, Padding margin)
        {
            return new Label { Text = text, AutoSize = true, ForeColor = Palette.Muted, Margin = margin };
        }

        private static CheckBox MakeGuideSoundCheckBox(string name, string text, bool isChecked)
        {
            return new CheckBox {
                Name = name, Text = text, Checked = isChecked, Dock = DockStyle.Fill,
                ForeColor = Palette.Text, Margin = new Padding(0), AccessibleName = text
            };
        }

        /// <summary>
        /// When prefix is null or empty, the row holds only the input and a trailing unit label.
        /// </summary>
        private static Control MakeTimeInputRow(NumericUpDown input, string prefix = null)
        {
            FlowLayoutPanel row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            if (!string.IsNullOrEmpty(prefix)) row.Controls.Add(new Label { Text = prefix, AutoSize = true, ForeColor = Palette.Text, Margin = new Padding(0, 6, 5, 0) });
            row.Controls.Add(input);
            row.Controls.Add(new Label { Text = "ms", AutoSize = true, ForeColor = Palette.Muted, Margin = new Padding(4, 6, 0, 0) });
            return row;
        }

        private static Label MakeLabel(string text, Color color)
        {
            return new Label { Text = text, ForeColor = color, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Margin = new Padding(0) };
        }

        /// <summary>
        /// The list is owner-drawn so each row shows its 1-based position before the item text,
        /// which the ListBox gets from OrderItem.ToString.
        /// </summary>
        private static ListBox MakeList(string accessibleName)
        {
            ListBox list = new ListBox
            {
                Dock = DockStyle.Fill, BackColor = Palette.Inset, ForeColor = Palette.Text,
                BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false,
                DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 32, Margin = new Padding(0),
                AccessibleName = accessibleName
            };
            list.DrawItem += delegate(object sender, DrawItemEventArgs e)
            {
                // DrawItem can be raised with an index outside the items, for example -1 for an
                // empty list, and such calls draw nothing.
                if (e.Index < 0 || e.Index >= list.Items.Count) return;
                bool selected = (e.State & DrawItemState.Selected) != 0;
                using (Brush background = new SolidBrush(selected ? Palette.Line : Palette.Inset))
                    e.Graphics.FillRectangle(background, e.Bounds);
                // The text area is inset 10px from the left and 8px from the right. Math.Max keeps
                // its width at least 1 when a very narrow list would make it zero or negative.
                Rectangle textBounds = new Rectangle(e.Bounds.X + 10, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 18), e.Bounds.Height);
                string text = (e.Index + 1).ToString(CultureInfo.CurrentCulture) + ". " + list.Items[e.Index];
                TextRenderer.DrawText(e.Graphics, text, list.Font, textBounds, selected ? Palette.Accent : Palette.Text,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                e.DrawFocusRectangle();
            };
            return list;
        }

        /// <summary>
        /// Up and Down move the selected item through MoveSelectedItem. Their Enabled states are
        /// recomputed on each selection change: Up needs an index above 0, and Down needs a
        /// selection that is not the last item.
        /// </summary>
        private static Control MakeOrderPanel(string title, ListBox list, Padding margin)
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Palette.Card, Padding = new Padding(10), Margin = margin, ColumnCount = 1, RowCount = 3 };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            panel.Controls.Add(MakeLabel(title, Palette.Text), 0, 0);
            panel.Controls.Add(list, 0, 1);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 8, 0, 0), Margin = new Padding(0) };
            Button up = MakeButton("위로", 80); Button down = MakeButton("아래로", 80);
            up.Click += delegate { MoveSelectedItem(list, -1); };
            down.Click += delegate { MoveSelectedItem(list, 1); };
            list.SelectedIndexChanged += delegate { up.Enabled = list.SelectedIndex > 0; down.Enabled = list.SelectedIndex >= 0 && list.SelectedIndex < list.Items.Count - 1; };
            buttons.Controls.Add(up); buttons.Controls.Add(down);
            panel.Controls.Add(buttons, 0, 2);
            // Selecting the first item raises SelectedIndexChanged, which sets the initial button
            // states. For an empty list no selection is made and both buttons stay enabled, but
            // MoveSelectedItem then does nothing.
            if (list.Items.Count > 0) list.SelectedIndex = 0;
            return panel;
        }

        private static Button MakeButton(string text, int width)
        {
            Button button = new Button { Text = text, Width = width, Height = 30, BackColor = Palette.Inset, ForeColor = Palette.Text, FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 8, 0), UseVisualStyleBackColor = false };
            button.FlatAppearance.BorderColor = Palette.Line;
            return button;
        }

        /// <summary>
        /// Moves the selected item one step by removing it and inserting it at the target index,
        /// then reselects it. A move past either end, or a call with no selection, returns without
        /// changes.
        /// </summary>
        private static void MoveSelectedItem(ListBox list, int step)
        {
            int index = list.SelectedIndex; int target = index + step;
            if (index < 0 || target < 0 || target >= list.Items.Count) return;
            object item = list.Items[index];
            list.BeginUpdate();
            // Setting SelectedIndex raises SelectedIndexChanged, which refreshes the Up and Down
            // states for the item's new position.
            try { list.Items.RemoveAt(index); list.Items.Insert(target, item); list.SelectedIndex = target; }
            finally { list.EndUpdate(); }
            // Both rows involved in the move change their number prefix, so the whole list is
            // redrawn.
            list.Invalidate();
        }

        private static string SkillLabel(Skill skill)
        {
            // Any value not matched here, including ones added to Skill later, gets the jump
            // label.
            switch (skill) { case Skill.Magnum: return "매그넘 펀치"; case Skill.DoubleFang: return "더블팡"; case Skill.Ducking: return "더킹 / 스웨이"; case Skill.Sway: return "더킹 / 스웨이"; default: return "점프"; }
        }

        private static string TabLabel(ChartTabKind tab)
        {
            // Any tab kind not matched here gets the record-table label.
            switch (tab) { case ChartTabKind.Timeline: return "입력 타임라인"; case ChartTabKind.Intervals: return "구간별 지연"; case ChartTabKind.Trend: return "점프 완료 추이"; default: return "기록 표"; }
        }

        /// <summary>
        /// Value holds the boxed enum value that Apply casts back. ToString returns Label, which is
        /// the text both the ListBox and the owner-draw handler display.
        /// </summary>
        private sealed class OrderItem
        {
            internal object Value;
            internal string Label;
            public override string ToString() { return Label; }
        }
    }
}
