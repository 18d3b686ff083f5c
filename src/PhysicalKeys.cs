using System;
using System.Windows.Forms;

namespace MagPang
{
    /// <summary>
    /// Turns key codes, hook fields and window messages into one left or right physical key, so
    /// a generic modifier and its side key share one binding and one held state.
    /// </summary>
    public static class PhysicalKeys
    {
        /// <summary>
        /// LLKHF_EXTENDED in the hook flags; bit 24 of a key message's lParam means the same.
        /// </summary>
        private const int ExtendedFlag = 0x01;

        /// <summary>
        /// Generic modifier codes and the bare modifier flags name the left key. Side keys and
        /// every other code stay as they are, so a chord such as A with Alt keeps its flags.
        /// </summary>
        public static Keys Normalize(Keys key)
        {
            switch (key)
            {
                case Keys.Menu: case Keys.Alt: return Keys.LMenu;
                case Keys.ShiftKey: case Keys.Shift: return Keys.LShiftKey;
                case Keys.ControlKey: case Keys.Control: return Keys.LControlKey;
                default: return key;
            }
        }

        /// <summary>
        /// Shift takes its side from the scan code, Alt and Control from the extended flag. The
        /// Alt context flag (0x20) says nothing about the side.
        /// </summary>
        public static int NormalizeHookKey(int vkCode, int scanCode, int flags)
        {
            return (int)Side((Keys)vkCode, scanCode, (flags & ExtendedFlag) != 0);
        }

        /// <summary>
        /// The modifier flags of keyData are dropped, so an attack key pressed during an Alt charge
        /// stays the attack key. The scan code sits in bits 16 to 23 of lParam.
        /// </summary>
        public static Keys FromMessage(Keys keyData, IntPtr lParam)
        {
            long bits = lParam.ToInt64();
            return Side(keyData & Keys.KeyCode, (int)((bits >> 16) & 0xFF), ((bits >> 24) & ExtendedFlag) != 0);
        }

        private static Keys Side(Keys key, int scanCode, bool extended)
        {
            switch (key)
            {
                case Keys.ShiftKey: return scanCode == 0x36 ? Keys.RShiftKey : Keys.LShiftKey;
                case Keys.ControlKey: return extended ? Keys.RControlKey : Keys.LControlKey;
                case Keys.Menu: return extended ? Keys.RMenu : Keys.LMenu;
                default: return key;
            }
        }
    }
}
