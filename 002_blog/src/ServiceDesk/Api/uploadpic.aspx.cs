/*
 * Handles an upload posted to this API page. The first file in the request is saved through
 * AppHelper.SaveFile, and ImgHelper.MakeSmallImg is asked for a 250 by 250 copy at a new GUID .jpg
 * path in the monthly folder. Both paths are then inserted into the photo table with an empty
 * title. Any exception, including a request with no files, sets status 500.
 */
using Dotnet.Utilities;
using System;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace ServiceDesk.Api
{
    public partial class uploadpic :Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                System.Web.HttpPostedFile f = Request.Files[0];
                string savpath = AppHelper.SaveFile(f);
                string thumpath = AppHelper.GetFileSavePath() + "/" + Guid.NewGuid() + ".jpg";
                ImgHelper.MakeSmallImg(savpath, thumpath, 250, 250);
                string sql = " insert into photo (thumpath,opath,createdate,title) values (@thumpath,@opath,GETDATE(),''); ";
                SqlParameter[] spms = { new SqlParameter("@thumpath", thumpath), new SqlParameter("@opath", savpath) };
                DBHelper.Instance.ExeNonquery(sql, spms);

            }
            catch (Exception)
            {
                Response.StatusCode = 500;
            }
        }
    }
}
