/*
 * Saves generated pictures through ImageTool.SavePostedImage into a temporary folder, then reads
 * the files back. The tests check scaling to the height and width limits, GIF palette reduction,
 * conversion of other formats to JPEG, the error for non-images, and the fallbacks of the MIME and
 * codec lookups.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using ims.web;
using Xunit;

namespace ims.Tests
{
    public class ImageTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test writes into its own GUID-named
        /// folder.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ims-img-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// A picture with a gradient and a red square, encoded in the format.
        /// </summary>
        static byte[] Picture(int width, int height, ImageFormat format)
        {
            // The left half holds a horizontal blue-to-yellow gradient, and the red square, a
            // quarter of the width and height, starts at the middle of the top edge; the rest
            // stays white. At 1600 by 400 the square covers x 800 to 1199 and y 0 to 99.
            using (Bitmap bmp = new Bitmap(width, height))
            using (MemoryStream ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.FillRectangle(new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, width, height), Color.Blue, Color.Yellow, 0f), 0, 0, width / 2, height);
                    g.FillRectangle(Brushes.Red, width / 2, 0, width / 4, height / 4);
                }
                bmp.Save(ms, format);
                return ms.ToArray();
            }
        }

        static HttpPostedFile Posted(byte[] data)
        {
            // HttpPostedFile has no public constructor, so its only non-public one is invoked;
            // Single throws if there is not exactly one. It receives a name, a content type, the
            // bytes as a stream, offset 0 and the full length.
            ConstructorInfo ctor = typeof(HttpPostedFile).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).Single();
            return (HttpPostedFile)ctor.Invoke(new object[] { "upload", "image/x", new MemoryStream(data), 0L, (long)data.Length });
        }

        string Save(byte[] data, string name, int maxHeight = 800, int maxWidth = 800)
        {
            return ImageTool.SavePostedImage(Posted(data), Path.Combine(dir, name), maxHeight, maxWidth);
        }

        [Fact]
        public void LargeJpegIsScaledToFitTheLimits()
        {
            // Width is the binding limit: 800 / 2000 = 0.4, so the height of 1000 becomes 400, and
            // the returned name keeps .jpg.
            Assert.Equal("big.jpg", Save(Picture(2000, 1000, ImageFormat.Jpeg), "big.jpg"));
            using (Image img = Image.FromFile(Path.Combine(dir, "big.jpg")))
            {
                Assert.Equal(new Size(800, 400), img.Size);
                Assert.Equal(ImageFormat.Jpeg, img.RawFormat);
            }
        }

        [Fact]
        public void ImageWithinTheLimitsOrWithoutLimitsIsSavedAsItCame()
        {
            byte[] png = Picture(100, 50, ImageFormat.Png);
            // An upload within 800 by 800 is written byte for byte, without being encoded again.
            Save(png, "small.png");
            Assert.Equal(png, File.ReadAllBytes(Path.Combine(dir, "small.png")));
            byte[] jpeg = Picture(1000, 900, ImageFormat.Jpeg);
            // A limit of 0 turns scaling off: the image is 1000 pixels wide, over the width limit
            // of 800, yet the file is kept unchanged.
            Save(jpeg, "free.jpg", 0, 800);
            Assert.Equal(jpeg, File.ReadAllBytes(Path.Combine(dir, "free.jpg")));
        }

        [Fact]
        public void GifIsScaledAndQuantizedToAPaletteOfTheSourceColours()
        {
            // The width limit halves 1600 by 400 to 800 by 200. The red square then lies at x 400
            // to 599 and y 0 to 49, blue is at the gradient's left edge and white at the bottom
            // right, and each checked pixel falls inside one of those areas.
            Save(Picture(1600, 400, ImageFormat.Gif), "anim.gif");
            using (Bitmap gif = new Bitmap(Path.Combine(dir, "anim.gif")))
            {
                Assert.Equal(ImageFormat.Gif, gif.RawFormat);
                Assert.Equal(new Size(800, 200), gif.Size);
                var colors = new System.Collections.Generic.HashSet<int>();
                // Every other pixel is sampled; the count of distinct colours must show a reduced
                // palette that still keeps shades of the gradient.
                for (int x = 0; x < 800; x += 2)
                    for (int y = 0; y < 200; y += 2)
                        colors.Add(gif.GetPixel(x, y).ToArgb());
                Assert.InRange(colors.Count, 20, 255);
                Color red = gif.GetPixel(500, 20), blue = gif.GetPixel(2, 100), white = gif.GetPixel(790, 190);
                Assert.True(red.R > 200 && red.G < 60 && red.B < 60, red.ToString());
                Assert.True(blue.B > 200 && blue.R < 60, blue.ToString());
                Assert.True(white.R > 240 && white.G > 240 && white.B > 240, white.ToString());
            }
        }

        [Fact]
        public void OtherExtensionsAreSavedAsJpeg()
        {
            // The .bmp name is replaced by .jpg both in the returned name and on disk, and no file
            // is written under the original name.
            Assert.Equal("scan.jpg", Save(Picture(100, 100, ImageFormat.Bmp), "scan.bmp"));
            using (Image img = Image.FromFile(Path.Combine(dir, "scan.jpg")))
                Assert.Equal(ImageFormat.Jpeg, img.RawFormat);
            Assert.False(File.Exists(Path.Combine(dir, "scan.bmp")));
        }

        [Fact]
        public void ANonImageIsRefused()
        {
            // Data that cannot be decoded as an image raises a plain Exception with this message.
            Exception ex = Assert.Throws<Exception>(() => Save(System.Text.Encoding.ASCII.GetBytes("plain text, not a picture"), "bad.jpg"));
            Assert.Equal("无效的图片文件，或不支持的图片格式！", ex.Message);
        }

        [Fact]
        public void EncodersAreFoundByMimeType()
        {
            Assert.Equal("image/gif", ImageTool.getMimeType(ImageFormat.Gif));
            // Formats without a match fall back to JPEG, for both the MIME type and the codec.
            Assert.Equal("image/jpeg", ImageTool.getMimeType(ImageFormat.Icon));
            Assert.Equal("image/png", ImageTool.getCodecInfo(ImageFormat.Png).MimeType);
            Assert.Equal("image/jpeg", ImageTool.getCodecInfo(ImageFormat.Emf).MimeType);
        }
    }
}
