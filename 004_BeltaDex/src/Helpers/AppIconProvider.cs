using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using AgentModel.Common;

namespace BeltaDex.Helpers
{
    /// <summary>
    /// The app logo, drawn with GDI+: a capsule on a rounded blue square. Used by the title bar's
    /// picture box and as the window and tray icon.
    /// </summary>
    public static class AppIconProvider
    {
        /// <summary>Puts the logo, drawn at the picture box's size, into the picture box.</summary>
        public static void Fill(PictureBox pictureBox)
        {
            if (pictureBox == null) return;
            var old = pictureBox.Image;
            pictureBox.Image = Render(Math.Max(16, Math.Min(pictureBox.Width, pictureBox.Height)));
            old?.Dispose();
        }

        /// <summary>The logo as an icon; the system application icon when the platform cannot build one.</summary>
        public static Icon GetIcon()
        {
            try
            {
                using (var bitmap = (Bitmap)Render(32))
                {
                    return Icon.FromHandle(bitmap.GetHicon());
                }
            }
            catch (Exception)
            {
                return SystemIcons.Application;
            }
        }

        private static Image Render(int size)
        {
            var bitmap = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bitmap))
            using (var back = new SolidBrush(PdColors.Primary))
            using (var pen = new Pen(Color.White, Math.Max(1f, size / 12f)))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                float r = size / 4f;
                using (var box = new GraphicsPath())
                {
                    box.AddArc(0, 0, r * 2, r * 2, 180, 90);
                    box.AddArc(size - 1 - r * 2, 0, r * 2, r * 2, 270, 90);
                    box.AddArc(size - 1 - r * 2, size - 1 - r * 2, r * 2, r * 2, 0, 90);
                    box.AddArc(0, size - 1 - r * 2, r * 2, r * 2, 90, 90);
                    box.CloseFigure();
                    g.FillPath(back, box);
                }

                // A capsule lying at 45 degrees, split in the middle.
                g.TranslateTransform(size / 2f, size / 2f);
                g.RotateTransform(-45f);
                float w = size * 0.62f, h = size * 0.28f;
                using (var capsule = new GraphicsPath())
                {
                    capsule.AddArc(-w / 2, -h / 2, h, h, 90, 180);
                    capsule.AddArc(w / 2 - h, -h / 2, h, h, 270, 180);
                    capsule.CloseFigure();
                    g.DrawPath(pen, capsule);
                }
                g.DrawLine(pen, 0, -h / 2, 0, h / 2);
            }
            return bitmap;
        }
    }
}
