/*
 * Checks KeyboardHook against real key events typed on the X display, draining events one at a
 * time with TryRead. Only watched keys may arrive, stamped with tick counts that fall between
 * readings taken before and after typing. Configure with capture mode on then lets an unwatched
 * right Shift through.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace MagPang.Tests
{
    public class KeyboardHookTests
    {
        private static RawKeyEvent Read(KeyboardHook hook)
        {
            RawKeyEvent input;
            Stopwatch clock = Stopwatch.StartNew();
            while (!hook.TryRead(out input)) Assert.True(clock.ElapsedMilliseconds < 3000, "no key was read");
            return input;
        }

        [Fact]
        public void WatchedKeysAreReadWithTheirTimeAndCaptureModeReadsTheRest()
        {
            using (KeyboardHook hook = new KeyboardHook(new[] { (int)Keys.Q }))
            {
                long before = (long)KeyboardHook.GetTickCount64();
                Desktop.Type("key w key q");
                RawKeyEvent down = Read(hook), up = Read(hook);
                long after = (long)KeyboardHook.GetTickCount64();
                Assert.True(down.Key == (int)Keys.Q && down.IsDown && up.Key == (int)Keys.Q && !up.IsDown, down.Key + " then " + up.Key);
                Assert.InRange(down.Timestamp, before, up.Timestamp);
                Assert.InRange(up.Timestamp, down.Timestamp, after);
                RawKeyEvent none;
                // W was typed first but is not watched, so the queue must be empty after the Q
                // pair.
                Assert.False(hook.TryRead(out none));

                // Capture mode reads every key; 62 is the right Shift key's X keycode.
                hook.Configure(new[] { (int)Keys.Q }, true);
                using (Process held = Desktop.Start("keydown 62 sleep 0.5 keyup 62"))
                {
                    RawKeyEvent shift = Read(hook);
                    Assert.True(shift.Key == (int)Keys.RShiftKey && shift.IsDown, shift.Key.ToString());
                    // The key is held for 0.5 s, so the high bit is still set here and is clear
                    // after the process exits.
                    Assert.NotEqual(0, KeyboardHook.GetAsyncKeyState((int)Keys.RShiftKey) & 0x8000);
                    Assert.False(Read(hook).IsDown);
                    held.WaitForExit();
                }
                Assert.Equal(0, KeyboardHook.GetAsyncKeyState((int)Keys.RShiftKey) & 0x8000);
            }
        }
    }
}
