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
        private const string IncompleteView = "The main view is missing key rows, history columns or chart tabs.";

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
            void Report(string name, Func<string> check)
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
            // Each check on a form gets its own preview form, so no state carries over between them.
            void OnPreviewForm(string name, Action<MainForm> check)
            {
                Report(name, delegate
                {
                    using (MainForm form = new MainForm(false)) check(form);
                    return "PASS";
                });
            }
            Report("SelfTests", SelfTests.Run);
            Report("LiveTimelineTests", delegate { return "PASS: " + LiveTimelineTests.Run() + " live timeline checks."; });
            OnPreviewForm("ValidateView", form => { if (!form.ValidateView()) throw new InvalidOperationException(IncompleteView); });
            OnPreviewForm("ValidateGraphs", form => form.ValidateGraphs());
            OnPreviewForm("ValidateTrainingUI", form => form.ValidateTrainingUI());
            OnPreviewForm("ValidateJumpJudgementUI", form => form.ValidateJumpJudgementUI());
            OnPreviewForm("ValidateCycleGroupsUI", form => form.ValidateCycleGroupsUI());
            OnPreviewForm("ValidateConfigurableInputUI", form => form.ValidateConfigurableInputUI());
            OnPreviewForm("ValidateModifierKeyUI", form => form.ValidateModifierKeyUI());
            OnPreviewForm("ValidateSharedAttackKeyUI", form => form.ValidateSharedAttackKeyUI());
            OnPreviewForm("ValidateDelayRangeUI", form => form.ValidateDelayRangeUI());
            OnPreviewForm("ValidateSettingsMinimumUI", form => form.ValidateSettingsMinimumUI());
            OnPreviewForm("ValidateTimingGuideUI", form => form.ValidateTimingGuideUI());
            Console.WriteLine("{0} passed, {1} failed", passed, failed);
            return failed == 0 ? 0 : 1;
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
                    if (!form.ValidateView()) throw new InvalidOperationException(IncompleteView);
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
