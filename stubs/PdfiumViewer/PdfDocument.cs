// STAND-IN: replacement for PdfiumViewer (not served here), written from its callers (004's PdfUtils); PDFium via
// Docnet.Core does the rendering.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace PdfiumViewer
{
    [Flags]
    public enum PdfRenderFlags
    {
        Annotations = 0x01,
        ForPrinting = 0x800,
    }

    public class PdfDocument : IDisposable
    {
        // Sizes are read at 100 px per point and divided back, to keep two decimals of the page's size in points.
        private const double SizeScale = 100.0;

        private readonly byte[] _bytes;

        /// <summary>Page sizes in points (1/72 in).</summary>
        public IList<SizeF> PageSizes { get; }

        public int PageCount => PageSizes.Count;

        private PdfDocument(byte[] bytes)
        {
            _bytes = bytes;
            var sizes = new List<SizeF>();
            using (var reader = DocLib.Instance.GetDocReader(bytes, new PageDimensions(SizeScale)))
            {
                for (int i = 0; i < reader.GetPageCount(); i++)
                {
                    using var page = reader.GetPageReader(i);
                    sizes.Add(new SizeF((float)(page.GetPageWidth() / SizeScale), (float)(page.GetPageHeight() / SizeScale)));
                }
            }
            PageSizes = sizes.AsReadOnly();
        }

        public static PdfDocument Load(Stream stream)
        {
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return new PdfDocument(ms.ToArray());
        }

        /// <summary>A print job for this document; the caller's PrintPage handler draws each page with Render.</summary>
        public PrintDocument CreatePrintDocument()
        {
            return new PrintDocument();
        }

        /// <summary>The page fitted into width x height pixels on white, at the given resolution.</summary>
        public Image Render(int page, int width, int height, float dpiX, float dpiY, PdfRenderFlags flags)
        {
            var size = PageSizes[page];
            double scale = Math.Min(width / (double)size.Width, height / (double)size.Height);
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            bitmap.SetResolution(dpiX, dpiY);
            using (var rendered = RenderPage(page, scale, flags))
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                g.DrawImage(rendered, (width - rendered.Width) / 2, (height - rendered.Height) / 2, rendered.Width, rendered.Height);
            }
            return bitmap;
        }

        /// <summary>Draws the page into bounds, given in the device pixels of a graphics of dpiX x dpiY.</summary>
        public void Render(int page, Graphics graphics, float dpiX, float dpiY, Rectangle bounds, PdfRenderFlags flags)
        {
            using var image = Render(page, bounds.Width, bounds.Height, dpiX, dpiY, flags);
            var state = graphics.Save();
            graphics.PageUnit = GraphicsUnit.Pixel;
            graphics.DrawImage(image, bounds);
            graphics.Restore(state);
        }

        private Bitmap RenderPage(int page, double scale, PdfRenderFlags flags)
        {
            var renderFlags = default(RenderFlags);
            if ((flags & PdfRenderFlags.Annotations) != 0) renderFlags |= RenderFlags.RenderAnnotations;
            if ((flags & PdfRenderFlags.ForPrinting) != 0) renderFlags |= RenderFlags.RenderForPrinting;

            using var reader = DocLib.Instance.GetDocReader(_bytes, new PageDimensions(scale));
            using var pageReader = reader.GetPageReader(page);
            int w = pageReader.GetPageWidth(), h = pageReader.GetPageHeight();
            var bgra = pageReader.GetImage(renderFlags);
            var bitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < h; y++)
                Marshal.Copy(bgra, y * w * 4, data.Scan0 + y * data.Stride, w * 4);
            bitmap.UnlockBits(data);
            return bitmap;
        }

        public void Dispose()
        {
        }
    }
}
