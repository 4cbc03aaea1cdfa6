using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using AgentModel.Common;

namespace BeltaDex.CustomControls
{
    /// <summary>
    /// Covers the content while the web views load: a spinning arc in the middle, animated only
    /// while the overlay is visible.
    /// </summary>
    public class LoadingOverlay : UserControl
    {
        private readonly Timer spinTimer = new Timer { Interval = 50 };
        private int angle;

        public LoadingOverlay()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            spinTimer.Tick += (s, e) =>
            {
                angle = (angle + 30) % 360;
                Invalidate();
            };
        }

        /// <summary>Uses the white background of the pages it covers, so the switch does not flash.</summary>
        public void ApplyLoadingBackground()
        {
            BackColor = Color.White;
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            spinTimer.Enabled = Visible;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int d = Helpers.DpiHelper.Scale(40);
            var rect = new Rectangle((Width - d) / 2, (Height - d) / 2, d, d);
            using (var track = new Pen(PdColors.Ink100, 4f))
            using (var arc = new Pen(PdColors.Primary, 4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.DrawEllipse(track, rect);
                g.DrawArc(arc, rect, angle, 90);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) spinTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
