using System.Drawing;

namespace MagPang
{
    /// <summary>
    /// Colours of the dark theme shared by the main window, the charts and the settings dialog.
    /// </summary>
    internal static class Palette
    {
        public static readonly Color Background = Color.FromArgb(17, 23, 31);
        public static readonly Color Card = Color.FromArgb(27, 36, 48);
        public static readonly Color Inset = Color.FromArgb(12, 17, 24);
        public static readonly Color Line = Color.FromArgb(46, 61, 79);
        public static readonly Color Text = Color.FromArgb(228, 235, 242);
        public static readonly Color Muted = Color.FromArgb(138, 153, 170);
        public static readonly Color Accent = Color.FromArgb(72, 214, 163);
        public static readonly Color Warning = Color.FromArgb(255, 178, 76);
    }
}
