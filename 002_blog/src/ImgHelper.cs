/*
 * Picture scaling for uploads: a copy of the source picture that fits inside width x height,
 * keeping its proportions, saved in the format its destination name asks for.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Web;

public class ImgHelper
{
    public static string MakeSmallImg(string srcVirtual, string destVirtual, double width, double height)
    {
        HttpServerUtility server = HttpContext.Current.Server;
        using (Image src = Image.FromFile(server.MapPath(srcVirtual)))
        {
            // The scale is capped at 1, so smaller pictures are never enlarged. Example: 1600x1200
            // into a 400x400 box gives min(1, min(0.25, 0.333)) = 0.25, which yields 400x300.
            double scale = System.Math.Min(1, System.Math.Min(width / src.Width, height / src.Height));
            // Truncating can make a side of a very thin picture 0, so each side is kept at least 1
            // pixel.
            int w = System.Math.Max(1, (int)(src.Width * scale));
            int h = System.Math.Max(1, (int)(src.Height * scale));
            using (Bitmap small = new Bitmap(w, h))
            {
                using (Graphics g = Graphics.FromImage(small))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, 0, 0, w, h);
                }
                // The format follows the destination's extension, not the source's, so a PNG saved
                // under a .jpg name is re-encoded as JPEG.
                small.Save(server.MapPath(destVirtual), FormatOf(destVirtual));
            }
        }
        return destVirtual;
    }

    private static ImageFormat FormatOf(string path)
    {
        // ToLower makes the extension match case-insensitive. Any other extension, or none, falls
        // to the JPEG default.
        switch (Path.GetExtension(path).ToLower())
        {
            case ".png": return ImageFormat.Png;
            case ".gif": return ImageFormat.Gif;
            case ".bmp": return ImageFormat.Bmp;
            default: return ImageFormat.Jpeg;
        }
    }
}
