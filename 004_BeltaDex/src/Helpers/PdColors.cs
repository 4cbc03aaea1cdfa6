using System.Drawing;

namespace AgentModel.Common
{
    /// <summary>
    /// The agent's colour palette. Ink100 to Ink900 run from the lightest to the darkest grey;
    /// ShellBg is the window shell behind the rounded content panel.
    /// </summary>
    public static class PdColors
    {
        public static readonly Color Ink100 = Color.FromArgb(241, 243, 245);
        public static readonly Color Ink300 = Color.FromArgb(209, 213, 219);
        public static readonly Color Ink700 = Color.FromArgb(75, 85, 99);
        public static readonly Color Ink900 = Color.FromArgb(17, 24, 39);
        public static readonly Color ShellBg = Color.FromArgb(243, 244, 246);
        public static readonly Color Primary = Color.FromArgb(37, 99, 235);
        public static readonly Color Danger = Color.FromArgb(220, 38, 38);
        public static readonly Color SystemCloseHover = Color.FromArgb(232, 17, 35);
    }
}
