using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BeltaDex.CustomControls
{
    /// <summary>
    /// A flat button with rounded corners, a border and its own text colour. HoverColor, when not
    /// Color.Empty, fills the button while the pointer is over it.
    /// </summary>
    public class CustomButton : Button
    {
        private Color backgroundColor = Color.White;
        private Color borderColor = Color.Gray;
        private Color hoverColor = Color.Empty;
        private Color textColor = Color.Black;
        private int borderRadius = 5;
        private int borderSize = 1;
        private bool isHovered;

        public Color BackgroundColor { get => backgroundColor; set { backgroundColor = value; Invalidate(); } }
        public Color BorderColor { get => borderColor; set { borderColor = value; Invalidate(); } }
        public Color HoverColor { get => hoverColor; set { hoverColor = value; Invalidate(); } }
        public Color TextColor { get => textColor; set { textColor = value; Invalidate(); } }
        public int BorderRadius { get => borderRadius; set { borderRadius = value; Invalidate(); } }
        public int BorderSize { get => borderSize; set { borderSize = value; Invalidate(); } }

        public CustomButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            isHovered = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            isHovered = false;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent?.BackColor ?? SystemColors.Control);

            var rect = new RectangleF(borderSize / 2f, borderSize / 2f, Width - borderSize - 1, Height - borderSize - 1);
            Color fill = isHovered && hoverColor != Color.Empty ? hoverColor : backgroundColor;
            if (!Enabled) fill = ControlPaint.Light(fill);

            using (var path = RoundedRect(rect, borderRadius))
            using (var brush = new SolidBrush(fill))
            {
                g.FillPath(brush, path);
                if (borderSize > 0)
                {
                    using (var pen = new Pen(borderColor, borderSize)) g.DrawPath(pen, path);
                }
            }

            TextRenderer.DrawText(g, Text, Font, ClientRectangle, Enabled ? textColor : SystemColors.GrayText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }

        private static GraphicsPath RoundedRect(RectangleF r, int radius)
        {
            var path = new GraphicsPath();
            float d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
            if (d <= 0)
            {
                path.AddRectangle(r);
                return path;
            }
            path.AddArc(r.X, r.Y, d, d, 180, 90);
            path.AddArc(r.Right - d, r.Y, d, d, 270, 90);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
            path.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
