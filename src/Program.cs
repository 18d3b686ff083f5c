using System;
using System.IO;
using System.Windows.Forms;

namespace MagPang
{
    /// <summary>
    /// The start. No argument opens the main window; --self-test runs the built-in checks and
    /// --preview DIR writes preview images, both on preview forms that never install the hook.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 1 && args[0] == "--self-test") return RunSelfTests();
            if (args.Length == 2 && args[0] == "--preview") return RunPreview(args[1]);
            Application.Run(new MainForm());
            return 0;
        }

        /// <summary>
        /// Prints each check's result and a closing "N passed, M failed" line; exits 0 only when
        /// all pass.
        /// </summary>
        private static int RunSelfTests()
        {
            int passed = 0, failed = 0;
            Report("SelfTests", delegate { return SelfTests.Run(); }, ref passed, ref failed);
            Report("LiveTimelineTests", delegate { return "PASS: " + LiveTimelineTests.Run() + " live timeline checks."; }, ref passed, ref failed);
            Action<MainForm>[] checks =
            {
                form => { if (!form.ValidateView()) throw new InvalidOperationException("The main view is missing key rows, history columns or chart tabs."); },
                form => form.ValidateGraphs(),
                form => form.ValidateTrainingUI(),
                form => form.ValidateJumpJudgementUI(),
                form => form.ValidateCycleGroupsUI(),
                form => form.ValidateConfigurableInputUI(),
                form => form.ValidateModifierKeyUI(),
                form => form.ValidateSharedAttackKeyUI(),
                form => form.ValidateDelayRangeUI(),
                form => form.ValidateSettingsMinimumUI(),
                form => form.ValidateTimingGuideUI()
            };
            string[] names =
            {
                "ValidateView", "ValidateGraphs", "ValidateTrainingUI", "ValidateJumpJudgementUI", "ValidateCycleGroupsUI",
                "ValidateConfigurableInputUI", "ValidateModifierKeyUI", "ValidateSharedAttackKeyUI", "ValidateDelayRangeUI",
                "ValidateSettingsMinimumUI", "ValidateTimingGuideUI"
            };
            for (int i = 0; i < checks.Length; i++)
            {
                Action<MainForm> check = checks[i];
                // Each check gets its own preview form, so no state carries over between them.
                Report(names[i], delegate
                {
                    using (MainForm form = new MainForm(false)) check(form);
                    return "PASS";
                }, ref passed, ref failed);
            }
            Console.WriteLine("{0} passed, {1} failed", passed, failed);
            return failed == 0 ? 0 : 1;
        }

        private static void Report(string name, Func<string> check, ref int passed, ref int failed)
        {
            try
            {
                Console.WriteLine(name + ": " + check());
                passed++;
            }
            catch (Exception ex)
            {
                Console.WriteLine(name + ": FAIL: " + ex.Message);
                failed++;
            }
        }

        /// <summary>
        /// Writes the four tabs, the timeline at 2, 5 and 10 s and the settings dialog, plain and
        /// with a shared attack key, from the demo data; exits non-zero on any failure.
        /// </summary>
        private static int RunPreview(string directory)
        {
            try
            {
                Directory.CreateDirectory(directory);
                using (MainForm form = new MainForm(false))
                {
                    form.LoadDemoData();
                    if (!form.ValidateView()) throw new InvalidOperationException("The main view is missing key rows, history columns or chart tabs.");
                    string[] tabs = { "timeline.png", "intervals.png", "trend.png", "history.png" };
                    for (int tab = 0; tab < tabs.Length; tab++) Saved(directory, tabs[tab], () => form.SavePreview(directory, tab, tabs[tab]));
                    foreach (int seconds in new[] { 2, 5, 10 })
                    {
                        string file = "timeline-" + seconds + "s.png";
                        Saved(directory, file, () => form.SaveTimelinePreview(directory, seconds * 1000L, file));
                    }
                    Saved(directory, "training-settings.png", () => form.SaveTrainingSettingsPreview(directory));
                    Saved(directory, "training-settings-shared.png", () => form.SaveTrainingSettingsPreview(directory, true));
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Preview failed: " + ex.Message);
                return 1;
            }
        }

        private static void Saved(string directory, string file, Action save)
        {
            save();
            Console.WriteLine(Path.Combine(directory, file));
        }
    }
}
