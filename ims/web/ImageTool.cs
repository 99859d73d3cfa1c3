/*
 * Decodes an uploaded image with System.Drawing, chooses the output format from the destination
 * extension, turns CMYK or YCCK JPEGs into 24-bit RGB, shrinks the image to fit the given bounds
 * keeping its aspect ratio, and writes it to disk. When none of those steps changed anything, the
 * uploaded bytes are saved as they are. Otherwise the bitmap is re-encoded, and GIFs are first
 * passed through OctreeQuantizer. The CMYK check works by reading the names of the image flags.
 * Two helpers map an ImageFormat to a MIME type and pick the encoder for it.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using ImageQuantization;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace ims.web
{
    // 图像处理工具
    public static class ImageTool
    {

        #region // 选择图片保存格式

        /// <summary>
        /// 保存上传的图片并缩放
        /// </summary>
        /// <param name="postedFile">上传流</param>
        /// <param name="destFileName">需要保存的文件名</param>
        /// <param name="maxHeight">允许的图片最大高度</param>
        /// <param name="maxWidth">允许的图片最大宽度</param>
        /// <returns>保存成功后返回的文件名</returns>
        public static string SavePostedImage(HttpPostedFile postedFile, string destFileName, int maxHeight, int maxWidth)
        {
            System.Drawing.Bitmap bitmap;
            try
            {
                bitmap = new System.Drawing.Bitmap(postedFile.InputStream);
                // Mono's GDI+ finds an undecodable stream only when the image is first read.
                System.Drawing.Size size = bitmap.Size;
            }
            catch
            {
                // Any failure while decoding or reading Size ends up here. The original exception
                // is dropped, so the caller sees only this message.
                throw new Exception("无效的图片文件，或不支持的图片格式！");
            }
            System.Drawing.Imaging.ImageFormat imgFormat;
            // The extension alone picks the format. The content of the upload is not consulted for
            // this.
            string extName = System.IO.Path.GetExtension(destFileName).ToLower();
            bool needResave = false;
            switch (extName)
            {
                case ".jpg":
                case ".jpeg":
                    imgFormat = System.Drawing.Imaging.ImageFormat.Jpeg;
                    break;
                case ".gif":
                    imgFormat = System.Drawing.Imaging.ImageFormat.Gif;
                    break;
                case ".png":
                    imgFormat = System.Drawing.Imaging.ImageFormat.Png;
                    break;
                // Metafiles are rasterized by GDI+ and re-encoded as PNG under a .png name, so
                // re-saving is forced.
                case ".wmf":
                case ".emf":
                    imgFormat = ImageFormat.Png;
                    destFileName = System.IO.Path.ChangeExtension(destFileName, ".png");
                    needResave = true;
                    break;
                // Any other extension is re-encoded as JPEG under a .jpg name. For example,
                // "photo.bmp" is saved and returned as "photo.jpg".
                default:
                    imgFormat = System.Drawing.Imaging.ImageFormat.Jpeg;
                    destFileName = System.IO.Path.ChangeExtension(destFileName, ".jpg");
                    needResave = true;
                    break;
            }

            // 如果是CMYK图像，则转换为RGB格式
            if (imgFormat == ImageFormat.Jpeg && ImageTool.IsCMYK(bitmap))
            {
                // ConvertCMYK disposes the bitmap it is given, so the variable must take the
                // returned RGB copy.
                bitmap = ImageTool.ConvertCMYK(bitmap);
                needResave = true;
            }

            // 大小调整
            if (bitmap.Height > maxHeight || bitmap.Width > maxWidth)
            {
                // Both limits must be positive. With a zero or negative limit the outer test can
                // be true, but no resizing happens.
                if (maxHeight > 0 && maxWidth > 0)
                {                
                    double HRate = Convert.ToDouble(maxHeight) / Convert.ToDouble(bitmap.Height);
                    double WRate = Convert.ToDouble(maxWidth) / Convert.ToDouble(bitmap.Width);
                    // The smaller ratio is used so both sides fit. For a 3000x2000 image with
                    // maxWidth 800 and maxHeight 600, WRate is 0.2667 and HRate is 0.3, so rate is
                    // 0.2667 and the result is 800x533.
                    double rate = HRate > WRate ? WRate : HRate;
                    int hh = Convert.ToInt32(bitmap.Height * rate);
                    int WW = Convert.ToInt32(bitmap.Width * rate);
                    System.Drawing.Bitmap original = bitmap;
                    // This constructor draws a scaled copy, so the original can be disposed
                    // straight away.
                    bitmap = new System.Drawing.Bitmap(original, WW, hh);
                    original.Dispose();
                    needResave = true;
                }
            }

            if (needResave)
            {
                // Re-encoded GIFs are first quantized to a palette image, and the unquantized
                // bitmap is disposed once the new one exists.
                if (imgFormat == System.Drawing.Imaging.ImageFormat.Gif)
                {
                    // GIF图像特殊处理
                    OctreeQuantizer quantizer = new OctreeQuantizer(255, 8);
                    System.Drawing.Bitmap unquantized = bitmap;
                    bitmap = (System.Drawing.Bitmap)quantizer.Quantize(unquantized);
                    unquantized.Dispose();
                }
                // destFileName may already carry the replaced extension, so the file on disk
                // matches the format written.
                bitmap.Save(destFileName, imgFormat);
            }
            else
            {
                // No conversion or resize took place, so the raw upload is written, keeping its
                // original encoding and metadata.
                postedFile.SaveAs(destFileName);
            }

            // 释放资源
            bitmap.Dispose();
            // The stream is closed only on the success path. An exception from Save or SaveAs
            // skips both disposals.
            postedFile.InputStream.Close();

            // 这里是返回图片名称，而非完整的destFileName
            return System.IO.Path.GetFileName(destFileName);
        }

        /// <summary>
        /// 根据图像格式获取编码器信息
        /// </summary>
        /// <param name="imgFormat"></param>
        /// <returns></returns>
        public static ImageCodecInfo getCodecInfo(ImageFormat imgFormat)
        {
            // getMimeType returns lower-case strings, which is why each encoder's MimeType is
            // lowered before the comparison.
            string strMimeType = getMimeType(imgFormat);

            ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
            // When no encoder matches, the first installed encoder is returned. The loop does not
            // stop early, so the last match wins.
            ImageCodecInfo codecInfo = encoders[0];
            foreach (ImageCodecInfo ici in encoders)
            {
                if (ici.MimeType.ToLower() == strMimeType)
                {
                    codecInfo = ici;
                }
            }

            return codecInfo;

        }

        /// <summary>
        /// 根据枚举类型获取文件mimeType
        /// </summary>
        /// <param name="imgFormat"></param>
        /// <returns></returns>
        public static string getMimeType(ImageFormat imgFormat)
        {
            if (imgFormat == ImageFormat.Bmp)
            {
                return "image/bmp";
            }
            else  if (imgFormat == ImageFormat.Gif)
            {
                return "image/gif";
            }
            else  if (imgFormat == ImageFormat.Jpeg)
            {
                return "image/jpeg";
            }
            else  if (imgFormat == ImageFormat.Png)
            {
                return "image/png";
            } 
            else  if (imgFormat == ImageFormat.Tiff)
            {
                return "image/tiff";
            }
            else
            {
                // Formats not listed above, such as Icon or Emf, are reported as JPEG.
                return "image/jpeg";
            }
        }

        #endregion

        #region // 处理CMYK色彩图像

        /// <summary>
        /// 返回图像Flags（例如 Scanner,ColorSpaceCmyk 等）
        /// </summary>
        /// <param name="img"></param>
        /// <returns></returns>
        public static string GetImageFlags(System.Drawing.Image img)
        {
            // img.Flags is an int, so ToString gives digits, and Enum.Parse accepts a numeric
            // string. The result prints as comma-separated flag names, for example
            // "ColorSpaceYcck, HasRealDpi".
            System.Drawing.Imaging.ImageFlags ifl = (System.Drawing.Imaging.ImageFlags)System.Enum.Parse(typeof(System.Drawing.Imaging.ImageFlags), img.Flags.ToString());
            return ifl.ToString();
        }

        /// <summary>
        /// 根据Flags来判断图像文件是否是YCCK或CMYK格式
        /// </summary>
        /// <param name="img"></param>
        /// <returns></returns>
        public static bool IsCMYK(System.Drawing.Image img)
        {
            // A substring search on the names catches ColorSpaceYcck and ColorSpaceCmyk. The flag
            // string is built again for the second test.
            return GetImageFlags(img).IndexOf("Ycck") > -1 || GetImageFlags(img).IndexOf("Cmyk") > -1;
        }


        /// <summary>
        /// CMYK格式的图像不能使用GDI+处理，先将图像转换为RGB格式
        /// </summary>
        public static System.Drawing.Bitmap ConvertCMYK(System.Drawing.Bitmap bmp)
        {
            // A fresh 24bpp RGB canvas receives the drawing, and GDI+ does the colour conversion
            // as it draws.
            System.Drawing.Bitmap rgbBmp = new System.Drawing.Bitmap(bmp.Width, bmp.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            System.Drawing.Graphics graph = System.Drawing.Graphics.FromImage(rgbBmp);
            graph.CompositingQuality = CompositingQuality.HighQuality;
            graph.SmoothingMode = SmoothingMode.HighQuality;
            graph.InterpolationMode = InterpolationMode.HighQualityBicubic;
            System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height);
            // Drawing into an explicit rectangle keeps the exact pixel size, whereas drawing at a
            // point would scale by the image's DPI.
            graph.DrawImage(bmp, rect);
            graph.Dispose();
            // The input bitmap is disposed here, so callers must use only the returned bitmap
            // afterwards.
            bmp.Dispose();
            return rgbBmp;
        }

        #endregion
    }
}
