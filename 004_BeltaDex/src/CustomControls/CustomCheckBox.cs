using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using AgentModel.Common;
using BeltaDex.Helpers;

namespace BeltaDex.CustomControls
{
    /// <summary>
    /// A check box drawn as a rounded square and a label. A click toggles it and calls
    /// OnCheckedChanged with the new state; setting Checked in code does not call it.
    /// </summary>
    public class CustomCheckBox : UserControl
    {
        private bool isChecked;
        private string label = string.Empty;
        private int glyphSize = 16;

        public bool Checked
        {
            get { return isChecked; }
            set { isChecked = value; Invalidate(); }
        }

        public string Label
        {
            get { return label; }
            set { label = value ?? string.Empty; UpdateSize(glyphSize); }
        }

        public Action<bool> OnCheckedChanged { get; set; }

        public CustomCheckBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            Cursor = Cursors.Hand;
        }

        /// <summary>Sets the box to size unscaled pixels and fits the control to it and its label.</summary>
        public void UpdateSize(int size)
        {
            glyphSize = size;
            int glyph = DpiHelper.Scale(size);
            Size textSize = TextRenderer.MeasureText(label, Font);
            Size = new Size(glyph + DpiHelper.Scale(6) + textSize.Width, Math.Max(glyph, textSize.Height) + DpiHelper.Scale(4));
            Invalidate();
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (!Enabled) return;
            Checked = !Checked;
            OnCheckedChanged?.Invoke(Checked);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int glyph = DpiHelper.Scale(glyphSize);
            var box = new Rectangle(1, (Height - glyph) / 2, glyph - 2, glyph - 2);
            using (var path = new GraphicsPath())
            {
                int d = Math.Max(2, glyph / 4);
                path.AddArc(box.X, box.Y, d, d, 180, 90);
                path.AddArc(box.Right - d, box.Y, d, d, 270, 90);
                path.AddArc(box.Right - d, box.Bottom - d, d, d, 0, 90);
                path.AddArc(box.X, box.Bottom - d, d, d, 90, 90);
                path.CloseFigure();
                using (var fill = new SolidBrush(isChecked ? PdColors.Primary : Color.White))
                using (var pen = new Pen(isChecked ? PdColors.Primary : PdColors.Ink700, 1.5f))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(pen, path);
                }
            }
            if (isChecked)
            {
                LucideIcon.Draw(g, "M20 6L9 17L4 12", Rectangle.Inflate(box, -2, -2), Color.White, 3f, LineJoin.Round);
            }

            var textBounds = new Rectangle(glyph + DpiHelper.Scale(4), 0, Width - glyph - DpiHelper.Scale(4), Height);
            TextRenderer.DrawText(g, label, Font, textBounds, Enabled ? PdColors.Ink900 : SystemColors.GrayText,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.SingleLine);
        }
    }
}
