using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace BeltaDex.Helpers
{
    /// <summary>
    /// Draws line icons given as SVG path data on a 24 x 24 grid (the Lucide icon grid). Sub-paths
    /// are separated by '|'; the commands M, L, H, V and Z are read, in upper case (absolute) and
    /// lower case (relative). Stroke widths are in grid units.
    /// </summary>
    public static class LucideIcon
    {
        private const float Grid = 24f;

        /// <summary>
        /// Stroke width in grid units for an icon drawn at sizePx pixels: the base width, widened
        /// so that the drawn line is at least minPx pixels thick.
        /// </summary>
        public static float StrokeFor(int sizePx, float baseStroke, float minPx)
        {
            if (sizePx <= 0) return baseStroke;
            return Math.Max(baseStroke, minPx * Grid / sizePx);
        }

        /// <summary>Renders the icon on a transparent bitmap of sizePx x sizePx.</summary>
        public static Image Render(string pathData, int sizePx, Color color, float strokeWidth, LineJoin lineJoin)
        {
            var bitmap = new Bitmap(Math.Max(1, sizePx), Math.Max(1, sizePx));
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                Draw(g, pathData, new Rectangle(0, 0, sizePx, sizePx), color, strokeWidth, lineJoin);
            }
            return bitmap;
        }

        /// <summary>Draws the icon scaled into bounds.</summary>
        public static void Draw(Graphics g, string pathData, Rectangle bounds, Color color, float strokeWidth, LineJoin lineJoin)
        {
            if (bounds.Width <= 0 || bounds.Height <= 0 || string.IsNullOrEmpty(pathData)) return;

            float scale = Math.Min(bounds.Width, bounds.Height) / Grid;
            using (var path = BuildPath(pathData))
            using (var matrix = new Matrix())
            using (var pen = new Pen(color, strokeWidth * scale))
            {
                matrix.Translate(bounds.X, bounds.Y);
                matrix.Scale(scale, scale);
                path.Transform(matrix);
                pen.LineJoin = lineJoin;
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                g.DrawPath(pen, path);
            }
        }

        private static GraphicsPath BuildPath(string pathData)
        {
            var path = new GraphicsPath();
            foreach (var sub in pathData.Split('|'))
            {
                var tokens = Tokenize(sub);
                var points = new List<PointF>();
                PointF current = PointF.Empty;
                PointF start = PointF.Empty;
                char command = 'M';
                int i = 0;

                void Flush(bool close)
                {
                    if (points.Count > 1)
                    {
                        path.StartFigure();
                        path.AddLines(points.ToArray());
                        if (close) path.CloseFigure();
                    }
                    points.Clear();
                }

                while (i < tokens.Count)
                {
                    if (char.IsLetter(tokens[i][0]))
                    {
                        command = tokens[i][0];
                        i++;
                        if (command == 'Z' || command == 'z')
                        {
                            Flush(true);
                            current = start;
                            points.Add(current);
                            continue;
                        }
                    }

                    bool relative = char.IsLower(command);
                    switch (char.ToUpperInvariant(command))
                    {
                        case 'M':
                            Flush(false);
                            current = Next(tokens, ref i, relative ? current : PointF.Empty);
                            start = current;
                            points.Add(current);
                            // Further pairs after a move are lines.
                            command = relative ? 'l' : 'L';
                            break;
                        case 'L':
                            current = Next(tokens, ref i, relative ? current : PointF.Empty);
                            points.Add(current);
                            break;
                        case 'H':
                            current = new PointF((relative ? current.X : 0) + Number(tokens[i++]), current.Y);
                            points.Add(current);
                            break;
                        case 'V':
                            current = new PointF(current.X, (relative ? current.Y : 0) + Number(tokens[i++]));
                            points.Add(current);
                            break;
                        default:
                            i++;
                            break;
                    }
                }
                Flush(false);
            }
            return path;
        }

        private static PointF Next(List<string> tokens, ref int i, PointF origin)
        {
            float x = Number(tokens[i++]);
            float y = Number(tokens[i++]);
            return new PointF(origin.X + x, origin.Y + y);
        }

        private static float Number(string token) => float.Parse(token, CultureInfo.InvariantCulture);

        private static List<string> Tokenize(string data)
        {
            var tokens = new List<string>();
            int i = 0;
            while (i < data.Length)
            {
                char c = data[i];
                if (char.IsLetter(c))
                {
                    tokens.Add(c.ToString());
                    i++;
                }
                else if (c == '-' || c == '.' || char.IsDigit(c))
                {
                    int start = i++;
                    bool dot = c == '.';
                    while (i < data.Length && (char.IsDigit(data[i]) || (data[i] == '.' && !dot)))
                    {
                        if (data[i] == '.') dot = true;
                        i++;
                    }
                    tokens.Add(data.Substring(start, i - start));
                }
                else
                {
                    i++;
                }
            }
            return tokens;
        }
    }
}
