using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using AgentModel.Common;

namespace BeltaDex.CustomControls
{
    /// <summary>A small round "i" icon; its owner shows a tooltip on hover.</summary>
    public class CustomIconTooltip : UserControl
    {
        public CustomIconTooltip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            Cursor = Cursors.Help;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int d = System.Math.Min(Width, Height) - 4;
            var circle = new Rectangle((Width - d) / 2, (Height - d) / 2, d, d);
            using (var pen = new Pen(PdColors.Ink700, 1.5f)) g.DrawEllipse(pen, circle);
            TextRenderer.DrawText(g, "i", Font, circle, PdColors.Ink700,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
