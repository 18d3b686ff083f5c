using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MagPang.Tests
{
    /// <summary>
    /// Drives the program as a user does on the X display: runs MagPang.exe, types with xdotool,
    /// pumps the window's messages and reads what its controls show.
    /// </summary>
    internal static class Desktop
    {
        internal static readonly string ProgramPath = typeof(MainForm).Assembly.Location;
        internal static readonly string SettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml");

        internal static int Run(string arguments, out string output)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + ProgramPath + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                string error = process.StandardError.ReadToEndAsync().Result;
                output = process.StandardOutput.ReadToEnd() + error;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// xdotool on the display, e.g. "keydown d sleep 0.1 key a". A key held down is released
        /// when xdotool exits, so a held key and its release belong in one call.
        /// </summary>
        internal static Process Start(string arguments)
        {
            return Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false });
        }

        internal static void Type(string arguments)
        {
            using (Process process = Start(arguments)) process.WaitForExit();
        }

        /// <summary>
        /// Pumps messages until the condition holds, or fails after the timeout.
        /// </summary>
        internal static void Until(Func<bool> condition, string what, int timeoutMs = 5000)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < timeoutMs, "timed out waiting: " + what);
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Opens the main window as Program does and waits for OnShown to install the hook.
        /// </summary>
        internal static MainForm Open()
        {
            MainForm form = new MainForm();
            bool shown = false;
            form.Shown += delegate { shown = true; };
            form.Show();
            Until(() => shown, "the main window to be shown");
            Application.DoEvents();
            return form;
        }

        internal static List<T> Find<T>(Control root) where T : Control
        {
            List<T> found = new List<T>();
            foreach (Control child in root.Controls)
            {
                T match = child as T;
                if (match != null) found.Add(match);
                found.AddRange(Find<T>(child));
            }
            return found;
        }

        internal static Button KeyButton(Control root, string text)
        {
            return Find<Button>(root).Find(button => button.Text == text);
        }

        internal static bool Shows(Control root, string text)
        {
            return Find<Label>(root).Exists(label => label.Text.Contains(text));
        }
    }
}
