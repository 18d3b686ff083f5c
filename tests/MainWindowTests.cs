/*
 * Drives the real MainForm end to end. Each test opens the window through Desktop, types keys, and
 * waits with Desktop.Until, which fails with the given message if the UI never reacts. The
 * constructor and Dispose both delete settings.xml, so every test starts from the default bindings
 * and leaves no file behind.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace MagPang.Tests
{
    /// <summary>
    /// The real main window: settings.xml beside the exe read, shown, hook installed, keys typed
    /// on the X display.
    /// </summary>
    public class MainWindowTests : IDisposable
    {
        public MainWindowTests() { File.Delete(Desktop.SettingsPath); }

        public void Dispose() { File.Delete(Desktop.SettingsPath); }

        [Fact]
        public void TypedCycleIsJudgedIntoTheHistoryAndF9ClearsIt()
        {
            using (MainForm form = Desktop.Open())
            {
                DataGridView history = Desktop.Find<DataGridView>(form)[0];
                Desktop.Type("key F8");
                Desktop.Until(() => Desktop.Shows(form, "측정 중"), "F8 to start measuring");
                // The sleeps between D going down and C sum to 0.1 + 0.2 + 0.2 + 0.02 = 0.52 s,
                // which sets the lower bound for the cycle cell below.
                Desktop.Type("keydown d sleep 0.1 key a sleep 0.2 key s sleep 0.2 keyup d sleep 0.02 key c");
                Desktop.Until(() => history.Rows.Count == 1, "one history row");
                DataGridViewCellCollection cells = history.Rows[0].Cells;
                Assert.Equal("더킹", cells[1].Value);
                // The cell holds the cycle in milliseconds as text. Its lower bound of 520 comes
                // from the typed sleeps, and 1500 leaves room for slow key delivery.
                Assert.InRange(int.Parse((string)cells[2].Value), 520, 1500);
                Desktop.Type("key F9");
                Desktop.Until(() => history.Rows.Count == 0, "F9 to clear the history");
            }
        }

        [Fact]
        public void KeyButtonRebindsToTheTypedKeyAndRefusesEscapeAndF8()
        {
            using (MainForm form = Desktop.Open())
            {
                Button magnum = Desktop.KeyButton(form, "A");
                magnum.PerformClick();
                Desktop.Type("key q");
                Desktop.Until(() => magnum.Text == "Q", "Q to be bound");
                // 81 is Q's key code, and the binding is already saved by the time the button
                // shows Q.
                Assert.Contains("skill=\"Magnum\" code=\"81\"", File.ReadAllText(Desktop.SettingsPath));

                Button jump = Desktop.KeyButton(form, "C");
                jump.PerformClick();
                Desktop.Type("key F8");
                Desktop.Until(() => Desktop.Shows(form, "F8/F9는 단축키"), "the F8 notice");
                // The button still waits for input after refusing F8. Escape then restores its
                // previous key C.
                Assert.Equal("입력…", jump.Text);
                Desktop.Type("key Escape");
                Desktop.Until(() => jump.Text == "C", "Escape to cancel");
                // 119 is F8's key code, so its absence shows that the refused key was never saved.
                Assert.DoesNotContain("code=\"119\"", File.ReadAllText(Desktop.SettingsPath));
            }
        }

        [Fact]
        public void AlwaysOnTopCheckboxKeepsTheWindowOnTop()
        {
            using (MainForm form = Desktop.Open())
            {
                CheckBox onTop = Desktop.Find<CheckBox>(form).Find(box => box.Text == "항상 위에 표시");
                onTop.Checked = true;
                Assert.True(form.TopMost);
                onTop.Checked = false;
                Assert.False(form.TopMost);
            }
        }

        [Fact]
        public void SettingsFileIsAppliedAtStartAndABrokenOneKeepsTheDefaults()
        {
            // The file binds Magnum to Q and Jump to Space (code 32). It also sets a 600 ms target
            // with 40 ms tolerance, which the jump label must show.
            File.WriteAllText(Desktop.SettingsPath, "<settings><key skill='Magnum' code='81' /><key skill='DoubleFang' code='87' />" +
                "<key skill='Ducking' code='68' /><key skill='Sway' code='70' /><key skill='Jump' code='32' />" +
                "<training targetCycleMs='600' toleranceMs='40' /></settings>");
            using (MainForm form = Desktop.Open())
            {
                Assert.NotNull(Desktop.KeyButton(form, "Q"));
                Assert.NotNull(Desktop.KeyButton(form, "Space"));
                Assert.True(Desktop.Shows(form, "점프 목표 600 ±40ms"));
            }

            // The element is left unclosed, so loading should fail and the default A and C buttons
            // should appear with the notice.
            File.WriteAllText(Desktop.SettingsPath, "<settings><key skill='Magnum' code='81'");
            using (MainForm form = Desktop.Open())
            {
                Assert.NotNull(Desktop.KeyButton(form, "A"));
                Assert.NotNull(Desktop.KeyButton(form, "C"));
                Assert.True(Desktop.Shows(form, "설정을 읽지 못해 기본 키를 사용합니다"));
            }
        }
    }
}
