using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using AgentModel.Common;
using BeltaDex.Helpers;

namespace BeltaDex.CustomControls
{
    /// <summary>
    /// A radio button drawn as a circle and its text. It does not check itself when clicked: the
    /// owner sets Checked. Disabled greys it out while it still receives clicks, so the owner can
    /// ignore them.
    /// </summary>
    public class CustomRadio : RadioButton
    {
        private bool disabled;
        private int glyphSize = 16;

        public bool Disabled
        {
            get { return disabled; }
            set { disabled = value; Cursor = value ? Cursors.Default : Cursors.Hand; Invalidate(); }
        }

        public CustomRadio()
        {
            AutoCheck = false;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        /// <summary>Sets the circle to size unscaled pixels and fits the control to it and its text.</summary>
        public void UpdateSize(int size)
        {
            glyphSize = size;
            int glyph = DpiHelper.Scale(size);
            Size textSize = TextRenderer.MeasureText(Text ?? string.Empty, Font);
            Size = new Size(glyph + DpiHelper.Scale(6) + textSize.Width, Math.Max(glyph, textSize.Height) + DpiHelper.Scale(4));
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Parent?.BackColor ?? SystemColors.Control);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int glyph = DpiHelper.Scale(glyphSize);
            var circle = new Rectangle(1, (Height - glyph) / 2, glyph - 2, glyph - 2);
            Color ring = disabled ? PdColors.Ink300 : (Checked ? PdColors.Primary : PdColors.Ink700);
            using (var fill = new SolidBrush(disabled ? PdColors.Ink100 : Color.White))
            using (var pen = new Pen(ring, 1.5f))
            {
                g.FillEllipse(fill, circle);
                g.DrawEllipse(pen, circle);
            }
            if (Checked)
            {
                var dot = Rectangle.Inflate(circle, -glyph / 4, -glyph / 4);
                using (var brush = new SolidBrush(ring)) g.FillEllipse(brush, dot);
            }

            var textBounds = new Rectangle(glyph + DpiHelper.Scale(4), 0, Width - glyph - DpiHelper.Scale(4), Height);
            TextRenderer.DrawText(g, Text, Font, textBounds, disabled ? SystemColors.GrayText : PdColors.Ink900,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.SingleLine);
        }
    }
}
