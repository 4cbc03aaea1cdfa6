using System.Drawing;
using System.IO;

namespace BeltaDex.Helpers
{
    public static class ImageUtils
    {
        /// <summary>
        /// Decodes image bytes (PNG etc.) into an Image that no longer needs the stream. Null or
        /// empty bytes give null.
        /// </summary>
        public static Image ByteArrayToImage(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return null;

            using (var ms = new MemoryStream(bytes))
            using (var image = Image.FromStream(ms))
            {
                return new Bitmap(image);
            }
        }
    }
}
