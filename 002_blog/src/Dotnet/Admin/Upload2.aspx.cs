/*
 * Second step of the picture upload. It crops the image stored at Session["orginFile"] to the
 * rectangle posted as x1, y1, x2 and y2, saves the crop under temp/, and shrinks it into a 200 by
 * 200 JPEG in the monthly uploads folder. It then sends script to the parent window that inserts
 * the original image into tinyMCE, puts the small image's path into the txt_avtor field and closes
 * the layer dialogs. Both output files share one millisecond timestamp, prefixed T and S.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Web;
using System.Web.UI;

namespace Dotnet.Admin
{
    public partial class Upload2 : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!Request.IsAuthenticated) Response.Redirect("../login.aspx");
        }


        protected void Button1_Click(object sender, EventArgs e)
        {
            // Coordinates arrive as decimal text; Convert.ToInt32 rounds the float to the nearest
            // integer, so "12.6" gives 13, and a missing field makes float.Parse throw.
            Int32 x1 = Convert.ToInt32(float.Parse(Request.Form["x1"]));
            Int32 x2 = Convert.ToInt32(float.Parse(Request.Form["x2"]));
            Int32 y1 = Convert.ToInt32(float.Parse(Request.Form["y1"]));
            Int32 y2 = Convert.ToInt32(float.Parse(Request.Form["y2"]));
            // Without the path left in the session by the first step, the click does nothing.
            if (Session["orginFile"] == null)
            { }
            else
            {
                string dir = AppHelper.GetAppPath() + "uploads/" + DateTime.Now.ToString("yyyy-MM") + "/";
                if(!System.IO.Directory.Exists(Server.MapPath(dir)))
                {
                    System.IO.Directory.CreateDirectory(Server.MapPath(dir));
                }

                string fn = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                string newfile = AppHelper.GetAppPath() + "temp/T" + fn + ".jpg";
                string smallimg = dir + "S" + fn + ".jpg";
                Bitmap img =new Bitmap(Server.MapPath(Session["orginFile"].ToString()));
                // x2 and y2 are exclusive edges. For an 800-pixel-wide image, x1 = 0 with x2 = 800
                // is accepted and x2 = 801 is refused; an empty or inverted rectangle is refused
                // too.
                if (x1 < 0 || y1 < 0 || x2 <= x1 || y2 <= y1 || x2 > img.Width || y2 > img.Height)
                {
                    img.Dispose();
                    Helper.Result(this, "请在图片范围内选出区域");
                    return;
                }
         


                // Copies pixel by pixel. With x1 = 10, y1 = 20, x2 = 110 and y2 = 70, the result
                // is 100 by 50, and its pixel (0, 0) is source pixel (10, 20).
                Bitmap result = new Bitmap(x2 - x1, y2 - y1);
                for (int x = 0; x < x2 - x1; x++)
                {
                    for (int y = 0; y < y2 - y1; y++)
                    {
                        result.SetPixel(x, y, img.GetPixel(x1 + x, y1 + y));
                    }
                }
                // The crop must be on disk before MakeSLT runs, because MakeSLT loads it from its
                // file path.
                result.Save(Server.MapPath(newfile), ImageFormat.Bmp);
                // Disposing the source Bitmap also releases the lock it holds on the original
                // file.
                img.Dispose();
                result.Dispose();
                MakeSLT(Server.MapPath(newfile), Server.MapPath(smallimg));


               string js = "parent.tinyMCE.execCommand('mceReplaceContent',false,'<img src=" + Session["orginFile"] + " style=\"max-width:750px;\" > '   ) ;    parent.document.getElementById('txt_avtor').value = '" + smallimg + "';    parent.layer.closeAll();         ";
                this.Page.RegisterStartupScript("uploads", "<script>" + js + "</script>");

            }
        }

        /// <summary>
        /// 按指定要求缩放文件   
        /// </summary>
        /// <param name="oldImagePath">原图路径</param>
        /// <param name="newImagePath">新图路径</param>
        private void MakeSLT(string oldImagePath, string newImagePath)
        {
            // GetThumbnailImage is given exactly 200 by 200, so images are stretched to a square
            // whatever their aspect ratio.
            int height = 200;
            int width = 200;
            int imageQuality = 100;
            System.Drawing.Image image = System.Drawing.Image.FromFile(oldImagePath);//服务器上图片的路径
            System.Drawing.Image thumbnail = image.GetThumbnailImage(width, height, new System.Drawing.Image.GetThumbnailImageAbort(ThumbnailCallback), new IntPtr());

            Bitmap myBitmap = new Bitmap(thumbnail);
                ImageCodecInfo myImageCodecInfo = null;
                ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();//获取关于当前可用的编码解码器的信息，结果存储在对象数组中
                // Picks the JPEG encoder so the small image is written as JPEG regardless of its
                // source format.
                foreach (ImageCodecInfo ici in encoders)
                {
                    if (ici.MimeType == "image/jpeg")
                        myImageCodecInfo = ici;
                }
                EncoderParameters myEncoderParameters = new EncoderParameters();//指明要转换的图片编码解码器的质量

                // Quality 100 is the top of the encoder's 0–100 scale; the int argument binds to
                // the long overload of EncoderParameter.
                myEncoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, imageQuality);
                myBitmap.Save(newImagePath, myImageCodecInfo, myEncoderParameters);//将更改后的图片文件保存到新的路径中
                myBitmap.Dispose();//释放对象资源
                thumbnail.Dispose();
                image.Dispose();
        }

        /// <summary>
        /// Abort callback handed to GetThumbnailImage; it always returns true.
        /// </summary>
        public bool ThumbnailCallback()
        {
            return true;
        }
    }
}
